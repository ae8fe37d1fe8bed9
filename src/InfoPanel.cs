/*
 * Runs the main in-game info bar. Awake looks up optional child controls by name. Every frame,
 * Update copies population, cash, demand, time and temperature from a Bindings component and
 * manager singletons into those controls. Play and speed buttons write user choices into Bindings,
 * while Update writes Bindings back into the buttons with their handlers detached. Demand tooltips
 * are localized text, rebuilt only when a demand value moves into another bucket or the locale
 * changes. The class also toggles the free camera tool and the city info popup, and in editor
 * modes it sets the time of day from a slider.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;
public class InfoPanel : ToolsModifierControl
{
	private UITextComponent m_MapName;

	private UISlider m_TimeControl;

	private UICheckBox m_SnowToggle;

	private UIButton m_Population;

	private UILabel m_ProjectedPopulation;

	private UIButton m_Income;

	private UILabel m_ProjectedIncome;

	private UISlider m_ResidentialDemand;

	private UISlider m_CommercialDemand;

	private UISlider m_IndustryOfficeDemand;

	private UIPanel m_TimePanel;

	private UISlicedSprite m_TimeBackground;

	private UIMultiStateButton m_TimePlayButton;

	private UIMultiStateButton m_TimeSpeedButton;

	private UISprite m_TimeSprite;

	private UILabel m_TimeLabel;

	private UISprite m_HappinessSprite;

	private UIButton m_HeatOMeter;

	/// <summary>
	/// Bindings component on the same UIView; source of the formatted values shown in Update.
	/// </summary>
	private Bindings m_Bindings;

	/// <summary>
	/// Tool and info modes saved when the free camera is turned on, and restored when it is turned
	/// off.
	/// </summary>
	private ToolBase m_LastTool;

	private InfoManager.InfoMode m_LastInfoMode;

	private InfoManager.SubInfoMode m_LastSubInfoMode;

	/// <summary>
	/// Last demand bucket seen for each zone type. -1 is never a bucket, so the first check while
	/// ZoneManager exists always rebuilds the tooltip.
	/// </summary>
	private int m_CachedResidentialDemandIndex = -1;

	private int m_CachedCommercialDemandIndex = -1;

	private int m_CachedWorkplaceDemandIndex = -1;

	/// <summary>
	/// Bucket names indexed by GetDemandIndexIndex (0 to 4) and inserted into the localized demand
	/// tooltips.
	/// </summary>
	private static readonly string[] sDemandIndexes = new string[5]
	{
		"None",
		"Low",
		"Medium",
		"High",
		"Critical"
	};

	private UIHappinessWrapper m_HappinessIcon = new UIHappinessWrapper(255);

	private void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		SetName();
	}

	private void SetName()
	{
		if (Singleton<SimulationManager>.exists)
		{
			string cityName = Singleton<SimulationManager>.instance.m_metaData.m_CityName;
			// A null city name leaves the label unchanged.
			if (cityName != null)
			{
				m_MapName.text = cityName;
			}
		}
	}

	private void Awake()
	{
		m_Bindings = base.component.GetUIView().GetComponent<Bindings>();
		m_MapName = Find<UITextComponent>("Name");
		m_TimeControl = Find<UISlider>("LightRotation");
		if (m_TimeControl != null)
		{
			// The time slider starts at hour 12.
			m_TimeControl.value = 12f;
		}
		m_SnowToggle = Find<UICheckBox>("SnowToggle");
		if (m_SnowToggle != null)
		{
			// The toggle is shown and checked only when the map or its theme metadata has the
			// "Winter" environment. The handler is attached only in that case, so otherwise the
			// toggle never touches the shader keyword.
			if (Singleton<SimulationManager>.instance.m_metaData.m_environment == "Winter" || (Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData != null && Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData.environment == "Winter"))
			{
				m_SnowToggle.isVisible = true;
				m_SnowToggle.isChecked = true;
				m_SnowToggle.eventCheckChanged += OnToggleSnow;
			}
			else
			{
				m_SnowToggle.isVisible = false;
			}
		}
		m_HeatOMeter = Find<UIButton>("Heat'o'meter");
		if (m_HeatOMeter != null)
		{
			// Visible only when the ExtraInsulation policy is loaded.
			m_HeatOMeter.isVisible = (Singleton<DistrictManager>.exists && Singleton<DistrictManager>.instance.IsPolicyLoaded(DistrictPolicies.Policies.ExtraInsulation));
		}
		m_Population = Find<UIButton>("PopulationPanel");
		if (m_Population != null)
		{
			m_ProjectedPopulation = m_Population.Find<UILabel>("ProjectedChange");
		}
		m_Income = Find<UIButton>("IncomePanel");
		if (m_Income != null)
		{
			m_ProjectedIncome = m_Income.Find<UILabel>("ProjectedIncome");
		}
		m_ResidentialDemand = Find<UISlider>("ResidentialDemand");
		m_CommercialDemand = Find<UISlider>("CommercialDemand");
		m_IndustryOfficeDemand = Find<UISlider>("IndustryOfficeDemand");
		m_TimePanel = Find<UIPanel>("PanelTime");
		if (m_TimePanel != null)
		{
			m_TimeBackground = m_TimePanel.Find<UISlicedSprite>("Background");
			m_TimePlayButton = m_TimePanel.Find<UIMultiStateButton>("Play");
			// Once PanelTime is found, Play, Speed, Sprite and Time are used without null checks.
			m_TimePlayButton.eventActiveStateIndexChanged += OnTimePlayButtonActiveIndex;
			m_TimeSpeedButton = m_TimePanel.Find<UIMultiStateButton>("Speed");
			m_TimeSpeedButton.eventActiveStateIndexChanged += OnTimeSpeedButtonActiveIndex;
			m_TimeSprite = m_TimePanel.Find<UISprite>("Sprite");
			m_TimeLabel = m_TimeSprite.Find<UILabel>("Time");
			// The happiness sprite is looked up on the panel root, but only when PanelTime exists.
			// Otherwise it stays null and Update skips it.
			m_HappinessSprite = Find<UISprite>("Happiness");
		}
	}

	private void OnTimePlayButtonActiveIndex(UIComponent comp, int index)
	{
		// The button's state index is stored as is, and Update reads it back from Bindings.
		m_Bindings.isSimulationPaused = index;
	}

	private void OnTimeSpeedButtonActiveIndex(UIComponent comp, int index)
	{
		m_Bindings.simulationSpeed = index;
	}

	private void OnToggleSnow(UIComponent c, bool enabled)
	{
		if (enabled)
		{
			// A global shader keyword, so it affects every material that checks it.
			Shader.EnableKeyword("SNOW_ON");
		}
		else
		{
			Shader.DisableKeyword("SNOW_ON");
		}
	}

	private void OnEnable()
	{
		if (Singleton<LoadingManager>.exists)
		{
			// Each subscription is removed in OnDisable, but only if its manager exists at that
			// moment.
			Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
		}
		if (SingletonLite<LocaleManager>.exists)
		{
			LocaleManager.eventLocaleChanged += OnLocaleChanged;
		}
	}

	private void OnDisable()
	{
		if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
		}
		if (SingletonLite<LocaleManager>.exists)
		{
			LocaleManager.eventLocaleChanged -= OnLocaleChanged;
		}
	}

	private void OnLocaleChanged()
	{
		// A locale change rebuilds all three tooltips regardless of the bucket cache.
		if (m_ResidentialDemand != null)
		{
			m_ResidentialDemand.tooltip = residentialDemandTooltip;
		}
		if (m_CommercialDemand != null)
		{
			m_CommercialDemand.tooltip = commercialDemandTooltip;
		}
		if (m_IndustryOfficeDemand != null)
		{
			m_IndustryOfficeDemand.tooltip = workplaceDemandTooltip;
		}
	}

	private void Update()
	{
		// Runs only in editor modes, and only when the time slider exists.
		if (Singleton<ToolManager>.exists && m_TimeControl != null && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Editors) != ItemClass.Availability.None)
		{
			// Example: slider at 18 while the current hour is 12 gives 0.75, and the target
			// becomes 0.75 × DAYTIME_FRAMES. The offset is that target minus the current frame,
			// masked with DAYTIME_FRAMES − 1. This mask works as a modulo only when DAYTIME_FRAMES
			// is a power of two; in that case uint wraparound still yields an offset below
			// DAYTIME_FRAMES.
			float num = Mathf.Clamp(m_TimeControl.value, 0f, 24f);
			if (num != (float)Singleton<SimulationManager>.instance.m_currentDayTimeHour)
			{
				num /= 24f;
				uint num2 = (uint)(num * (float)SimulationManager.DAYTIME_FRAMES);
				uint num3 = Singleton<SimulationManager>.instance.m_currentFrameIndex;
				Singleton<SimulationManager>.instance.m_dayTimeOffsetFrames = (num2 - num3 & SimulationManager.DAYTIME_FRAMES - 1);
			}
		}
		if (m_Population != null)
		{
			m_Population.text = m_Bindings.population;
			m_ProjectedPopulation.text = m_Bindings.populationDelta;
		}
		if (m_Income != null)
		{
			m_Income.text = m_Bindings.cash;
			m_ProjectedIncome.text = m_Bindings.cashDelta;
		}
		// Demand is shown only when all three sliders were found. The values are set every frame,
		// but each tooltip is rebuilt only when its bucket changes.
		if (m_ResidentialDemand != null && m_CommercialDemand != null && m_IndustryOfficeDemand != null)
		{
			m_ResidentialDemand.value = residentialDemand;
			if (NeedRebuildResidentialTooltip())
			{
				m_ResidentialDemand.tooltip = residentialDemandTooltip;
			}
			m_CommercialDemand.value = commercialDemand;
			if (NeedRebuildCommercialTooltip())
			{
				m_CommercialDemand.tooltip = commercialDemandTooltip;
			}
			m_IndustryOfficeDemand.value = workplaceDemand;
			if (NeedRebuildWorkplaceTooltip())
			{
				m_IndustryOfficeDemand.tooltip = workplaceDemandTooltip;
			}
		}
		if (m_TimePanel != null)
		{
			m_TimeBackground.isEnabled = m_Bindings.isTimeNotPaused;
			int isSimulationPaused = m_Bindings.isSimulationPaused;
			if (m_TimePlayButton.activeStateIndex != isSimulationPaused)
			{
				// The handler is detached while the state is set, so this sync does not echo the
				// same value back into Bindings.
				m_TimePlayButton.eventActiveStateIndexChanged -= OnTimePlayButtonActiveIndex;
				m_TimePlayButton.activeStateIndex = isSimulationPaused;
				m_TimePlayButton.eventActiveStateIndexChanged += OnTimePlayButtonActiveIndex;
			}
			// Same detach-and-reattach pattern as the play button.
			int simulationSpeed = m_Bindings.simulationSpeed;
			if (m_TimeSpeedButton.activeStateIndex != simulationSpeed)
			{
				m_TimeSpeedButton.eventActiveStateIndexChanged -= OnTimeSpeedButtonActiveIndex;
				m_TimeSpeedButton.activeStateIndex = simulationSpeed;
				m_TimeSpeedButton.eventActiveStateIndexChanged += OnTimeSpeedButtonActiveIndex;
			}
			m_TimeSprite.fillAmount = m_Bindings.timeOfDay;
			m_TimeSprite.color = m_Bindings.timeColor;
			m_TimeLabel.text = m_Bindings.gameTime;
		}
		if (m_HappinessSprite != null)
		{
			m_HappinessSprite.spriteName = happinessIcon;
		}
		if (m_HeatOMeter != null)
		{
			m_HeatOMeter.text = m_Bindings.temperature;
		}
	}

	/// <summary>
	/// Returns true once for each bucket change and stores the new bucket. Without ZoneManager it
	/// returns false, so the tooltip keeps its old text.
	/// </summary>
	private bool NeedRebuildResidentialTooltip()
	{
		if (Singleton<ZoneManager>.exists)
		{
			int demandIndexIndex = GetDemandIndexIndex(Singleton<ZoneManager>.instance.m_residentialDemand);
			if (demandIndexIndex != m_CachedResidentialDemandIndex)
			{
				m_CachedResidentialDemandIndex = demandIndexIndex;
				return true;
			}
		}
		return false;
	}

	private bool NeedRebuildCommercialTooltip()
	{
		if (Singleton<ZoneManager>.exists)
		{
			int demandIndexIndex = GetDemandIndexIndex(Singleton<ZoneManager>.instance.m_commercialDemand);
			if (demandIndexIndex != m_CachedCommercialDemandIndex)
			{
				m_CachedCommercialDemandIndex = demandIndexIndex;
				return true;
			}
		}
		return false;
	}

	private bool NeedRebuildWorkplaceTooltip()
	{
		if (Singleton<ZoneManager>.exists)
		{
			int demandIndexIndex = GetDemandIndexIndex(Singleton<ZoneManager>.instance.m_workplaceDemand);
			if (demandIndexIndex != m_CachedWorkplaceDemandIndex)
			{
				m_CachedWorkplaceDemandIndex = demandIndexIndex;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Buckets: up to 0 gives 0, 1–20 gives 1, 21–50 gives 2, 51–90 gives 3, above 90 gives 4. For
	/// example, 35 gives 2 ("Medium") and 91 gives 4 ("Critical").
	/// </summary>
	private int GetDemandIndexIndex(int demand)
	{
		if (demand <= 0)
		{
			return 0;
		}
		if (demand > 0 && demand <= 20)
		{
			return 1;
		}
		if (demand > 20 && demand <= 50)
		{
			return 2;
		}
		if (demand > 50 && demand <= 90)
		{
			return 3;
		}
		if (demand > 90)
		{
			return 4;
		}
		return 0;
	}

	private string GetDemandIndex(int demand)
	{
		return sDemandIndexes[GetDemandIndexIndex(demand)];
	}

	/// <summary>
	/// Without ZoneManager it returns fixed, unlocalized text.
	/// </summary>
	public string residentialDemandTooltip
	{
		get
		{
			if (Singleton<ZoneManager>.exists)
			{
				int residentialDemand = Singleton<ZoneManager>.instance.m_residentialDemand;
				return Locale.Get("MAIN_RESIDENTIAL_DEMAND", GetDemandIndex(residentialDemand));
			}
			return "Demand is not available";
		}
	}

	public string commercialDemandTooltip
	{
		get
		{
			if (Singleton<ZoneManager>.exists)
			{
				int commercialDemand = Singleton<ZoneManager>.instance.m_commercialDemand;
				return Locale.Get("MAIN_COMMERCIAL_DEMAND", GetDemandIndex(commercialDemand));
			}
			return "Demand is not available";
		}
	}

	public string workplaceDemandTooltip
	{
		get
		{
			if (Singleton<ZoneManager>.exists)
			{
				int workplaceDemand = Singleton<ZoneManager>.instance.m_workplaceDemand;
				return Locale.Get("MAIN_INDUSTRYOFFICE_DEMAND", GetDemandIndex(workplaceDemand));
			}
			return "Demand is not available";
		}
	}

	/// <summary>
	/// Raw demand used as the slider value; 0 when ZoneManager does not exist.
	/// </summary>
	public float residentialDemand
	{
		get
		{
			if (Singleton<ZoneManager>.exists)
			{
				return Singleton<ZoneManager>.instance.m_residentialDemand;
			}
			return 0f;
		}
	}

	public float commercialDemand
	{
		get
		{
			if (Singleton<ZoneManager>.exists)
			{
				return Singleton<ZoneManager>.instance.m_commercialDemand;
			}
			return 0f;
		}
	}

	public float workplaceDemand
	{
		get
		{
			if (Singleton<ZoneManager>.exists)
			{
				return Singleton<ZoneManager>.instance.m_workplaceDemand;
			}
			return 0f;
		}
	}

	/// <summary>
	/// Feeds m_finalHappiness of district slot 0 into the wrapper. Without DistrictManager it
	/// returns the wrapper's last result unchanged.
	/// </summary>
	public string happinessIcon
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				m_HappinessIcon.Check(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_finalHappiness);
			}
			return m_HappinessIcon.result;
		}
	}

	public void OnFreeCameraClick()
	{
		// The first click saves the current tool and pending info modes and switches to the camera
		// tool. The next click restores the saved tool, and reapplies the saved info modes only
		// when that tool is DefaultTool.
		if (ToolsModifierControl.GetCurrentTool<CameraTool>() == null)
		{
			m_LastTool = ToolsModifierControl.toolController.CurrentTool;
			m_LastInfoMode = Singleton<InfoManager>.instance.NextMode;
			m_LastSubInfoMode = Singleton<InfoManager>.instance.NextSubMode;
			ToolsModifierControl.SetTool<CameraTool>();
		}
		else
		{
			ToolsModifierControl.toolController.CurrentTool = m_LastTool;
			if (m_LastTool == ToolsModifierControl.GetTool<DefaultTool>())
			{
				Singleton<InfoManager>.instance.SetCurrentMode(m_LastInfoMode, m_LastSubInfoMode);
			}
		}
	}

	/// <summary>
	/// Toggles the popup. When opening, it moves the popup to the clicked component's position and
	/// registers SetName as the rename callback, so the name label refreshes after a rename.
	/// </summary>
	public void OnCityInfoClicked(UIComponent comp, UIMouseEventParameter p)
	{
		CityInfoPanel cityInfoPanel = UIView.library.Get<CityInfoPanel>("CityInfoPanel");
		if (cityInfoPanel.isVisible)
		{
			UIView.library.Hide("CityInfoPanel");
			return;
		}
		UIView.library.Show<CityInfoPanel>("CityInfoPanel");
		cityInfoPanel.transform.position = ((UIComponentEventParameter)p).source.transform.position;
		cityInfoPanel.SetRenameCallback(SetName);
	}
}
