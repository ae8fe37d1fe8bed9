/*
 * Lets the player choose which traveller groups the net manager's path visualizer draws, and
 * switches the traffic routes tabs. The six show properties read and write PathVisualizer
 * directly, so the panel holds no copy of its own. Start sets all six to true, hooks the tab
 * strip, publishes the static instance, and calls InitCheckBoxes to check the matching boxes and
 * subscribe their handlers. On level load the panel records whether an asset editor mode is
 * active, disables two buttons there, and colours each checkbox swatch. UpdatePanel syncs the tab
 * with InfoManager and, in the asset editor, forces tab 1.
 */
using ColossalFramework;
using ColossalFramework.UI;

public class TrafficRoutesInfoViewPanel : InfoViewPanel
{
	/// <summary>
	/// A pass-through to PathVisualizer, shared with any other code using it. Each property getter
	/// and setter needs NetManager's instance.
	/// </summary>
	public bool showPedestrians
	{
		get
		{
			return Singleton<NetManager>.instance.PathVisualizer.showPedestrians;
		}
		set
		{
			Singleton<NetManager>.instance.PathVisualizer.showPedestrians = value;
		}
	}
	public bool showCyclists
	{
		get
		{
			return Singleton<NetManager>.instance.PathVisualizer.showCyclists;
		}
		set
		{
			Singleton<NetManager>.instance.PathVisualizer.showCyclists = value;
		}
	}
	public bool showPrivateVehicles
	{
		get
		{
			return Singleton<NetManager>.instance.PathVisualizer.showPrivateVehicles;
		}
		set
		{
			Singleton<NetManager>.instance.PathVisualizer.showPrivateVehicles = value;
		}
	}
	public bool showPublicTransport
	{
		get
		{
			return Singleton<NetManager>.instance.PathVisualizer.showPublicTransport;
		}
		set
		{
			Singleton<NetManager>.instance.PathVisualizer.showPublicTransport = value;
		}
	}
	public bool showTrucks
	{
		get
		{
			return Singleton<NetManager>.instance.PathVisualizer.showTrucks;
		}
		set
		{
			Singleton<NetManager>.instance.PathVisualizer.showTrucks = value;
		}
	}
	public bool showCityServiceVehicles
	{
		get
		{
			return Singleton<NetManager>.instance.PathVisualizer.showCityServiceVehicles;
		}
		set
		{
			Singleton<NetManager>.instance.PathVisualizer.showCityServiceVehicles = value;
		}
	}
	protected override void Start()
	{
		base.Start();
		// All flags start on, matching the boxes InitCheckBoxes checks, so the view and the
		// checkboxes agree at start.
		this.showPedestrians = true;
		this.showCyclists = true;
		this.showPrivateVehicles = true;
		this.showPublicTransport = true;
		this.showCityServiceVehicles = true;
		this.showTrucks = true;
		// Same tab handler as the tourism panel. The pending NextMode is kept and only the
		// sub-mode changes, with OverrideInfoMode raised when it differs.
		this.m_Tabstrip.eventSelectedIndexChanged += delegate(UIComponent sender, int id)
		{
			if (Singleton<InfoManager>.exists)
			{
				if ((int)Singleton<InfoManager>.instance.NextSubMode != id)
				{
					ToolBase.OverrideInfoMode = true;
				}
				Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
			}
		};
		// The static instance is null until Start runs. If several panels start, the last one is
		// kept.
		TrafficRoutesInfoViewPanel.m_instance = this;
		this.InitCheckBoxes();
	}
	private void InitCheckBoxes()
	{
		this.m_PedestrianCheckBox = base.Find<UICheckBox>("CheckboxPedestrians");
		this.m_CyclistCheckBox = base.Find<UICheckBox>("CheckboxCyclists");
		this.m_PrivateVehicleCheckBox = base.Find<UICheckBox>("CheckboxPirateVehicles");
		this.m_PublicTransportCheckBox = base.Find<UICheckBox>("CheckboxPublicTransport");
		this.m_TrucksCheckBox = base.Find<UICheckBox>("CheckboxTrucks");
		this.m_CityServiceCheckBox = base.Find<UICheckBox>("CheckboxCityServiceVehicles");
		// The cyclist box is visible only if the After Dark DLC is owned. It is still checked and
		// hooked either way, and showCyclists stays true.
		this.m_CyclistCheckBox.isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC);
		// Boxes are checked before the handlers are attached below, so these assignments do not
		// call the handlers.
		this.m_PedestrianCheckBox.isChecked = true;
		this.m_CyclistCheckBox.isChecked = true;
		this.m_PrivateVehicleCheckBox.isChecked = true;
		this.m_PublicTransportCheckBox.isChecked = true;
		this.m_TrucksCheckBox.isChecked = true;
		this.m_CityServiceCheckBox.isChecked = true;
		this.m_PedestrianCheckBox.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnPedestrianCheck);
		this.m_CyclistCheckBox.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnCyclistCheck);
		this.m_PrivateVehicleCheckBox.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnPrivateVehicleCheck);
		this.m_PublicTransportCheckBox.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnPublicTransportCheck);
		this.m_TrucksCheckBox.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnTrucksCheck);
		this.m_CityServiceCheckBox.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnCityServiceCheck);
	}
	/// <summary>
	/// Each check handler copies the new box state into its matching visualizer flag.
	/// </summary>
	private void OnPedestrianCheck(UIComponent comp, bool value)
	{
		this.showPedestrians = value;
	}
	private void OnCyclistCheck(UIComponent comp, bool value)
	{
		this.showCyclists = value;
	}
	private void OnPrivateVehicleCheck(UIComponent comp, bool value)
	{
		this.showPrivateVehicles = value;
	}
	private void OnPublicTransportCheck(UIComponent comp, bool value)
	{
		this.showPublicTransport = value;
	}
	private void OnTrucksCheck(UIComponent comp, bool value)
	{
		this.showTrucks = value;
	}
	private void OnCityServiceCheck(UIComponent comp, bool value)
	{
		this.showCityServiceVehicles = value;
	}
	protected override void UpdatePanel()
	{
		if (Singleton<InfoManager>.exists)
		{
			this.m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
			// In the asset editor, any tab other than index 1 makes the code reset the mode to
			// TrafficRoutes with sub-mode WaterPower.
			if (this.m_isAssetEditor && this.m_Tabstrip.selectedIndex != 1)
			{
				Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.TrafficRoutes, InfoManager.SubInfoMode.WaterPower);
			}
		}
	}
	private void OnEnable()
	{
		// Removal in OnDisable works with a new delegate, because delegates to the same method and
		// target compare equal.
		Singleton<LoadingManager>.instance.m_levelLoaded += new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
	}
	private void OnDisable()
	{
		Singleton<LoadingManager>.instance.m_levelLoaded -= new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
	}
	/// <summary>
	/// This needs Start to have run first, since it uses the checkbox fields InitCheckBoxes fills.
	/// m_isAssetEditor is true only for NewAsset and LoadAsset.
	/// </summary>
	protected override void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
	{
		base.OnLevelLoaded(updateMode);
		this.m_isAssetEditor = (updateMode == SimulationManager.UpdateMode.NewAsset || updateMode == SimulationManager.UpdateMode.LoadAsset);
		base.Find<UIButton>("Routes").isEnabled = !this.m_isAssetEditor;
		base.Find<UIButton>("AdjustRoadFeature").isEnabled = !this.m_isAssetEditor;
		// Route colours 0–5 follow the checkbox order: pedestrians, cyclists, private vehicles,
		// public transport, trucks, city service.
		this.m_PedestrianCheckBox.Find<UISprite>("Color").color = Singleton<InfoManager>.instance.m_properties.m_routeColors[0];
		this.m_CyclistCheckBox.Find<UISprite>("Color").color = Singleton<InfoManager>.instance.m_properties.m_routeColors[1];
		this.m_PrivateVehicleCheckBox.Find<UISprite>("Color").color = Singleton<InfoManager>.instance.m_properties.m_routeColors[2];
		this.m_PublicTransportCheckBox.Find<UISprite>("Color").color = Singleton<InfoManager>.instance.m_properties.m_routeColors[3];
		this.m_TrucksCheckBox.Find<UISprite>("Color").color = Singleton<InfoManager>.instance.m_properties.m_routeColors[4];
		this.m_CityServiceCheckBox.Find<UISprite>("Color").color = Singleton<InfoManager>.instance.m_properties.m_routeColors[5];
	}
	/// <summary>
	/// Returns the panel saved in Start, or null if no panel has started yet.
	/// </summary>
	public static TrafficRoutesInfoViewPanel instance
	{
		get
		{
			return TrafficRoutesInfoViewPanel.m_instance;
		}
	}
	private bool m_isAssetEditor;
	private UICheckBox m_PedestrianCheckBox;
	private UICheckBox m_CyclistCheckBox;
	private UICheckBox m_PrivateVehicleCheckBox;
	private UICheckBox m_PublicTransportCheckBox;
	private UICheckBox m_TrucksCheckBox;
	private UICheckBox m_CityServiceCheckBox;
	private static TrafficRoutesInfoViewPanel m_instance;
}
