/*
 * Lets the player start the scenario editor from either a map or a save game, each chosen in its
 * own embedded load panel. Both paths first ask for confirmation when the chosen item's map theme
 * is missing. They then build a SimulationMetaData and pass it, with the selected asset, to
 * LoadingManager.LoadLevel. The updateScenario flag decides between two modes. Update mode
 * refreshes the scenario being edited and carries over its city name, mod override and instance
 * identifier. New mode starts fresh and resets the names SaveScenarioPanel remembers. The flag is
 * cleared on close and before every load, so the next opening is in new-scenario mode unless it is
 * set again.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.Packaging;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class NewScenarioPanel : ToolsModifierControl
{
	public LoadPanel m_loadPanel;

	public LoadMapPanel m_loadMapPanel;

	private UITabstrip m_Tabstrip;

	private UILabel m_title;

	private bool m_updateScenario;

	/// <summary>
	/// Setting this also swaps the title text, so it depends on Awake having already found m_title.
	/// </summary>
	public bool updateScenario
	{
		get
		{
			return m_updateScenario;
		}
		set
		{
			m_updateScenario = value;
			m_title.text = ((!value) ? Locale.Get("NEWSCENARIO_TITLE") : Locale.Get("NEWSCENARIO_UPDATEMAPORSAVE"));
		}
	}

	private void Awake()
	{
		m_Tabstrip = Find<UITabstrip>("Tabstrip");
		m_Tabstrip.eventSelectedIndexChanged += OnTabIndexChanged;
		m_title = Find<UILabel>("Label");
	}

	private void OnTabIndexChanged(UIComponent comp, int sel)
	{
	}

	/// <summary>
	/// Centers and focuses the panel when it becomes visible; when it is hidden, focus goes back to
	/// the main menu.
	/// </summary>
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			base.component.CenterToParent();
			base.component.Focus();
		}
		else
		{
			MainMenu.SetFocus();
		}
	}

	public void OnClosed()
	{
		updateScenario = false;
		UIView.library.Hide(GetType().Name);
	}

	/// <summary>
	/// When the selected map's theme is missing, loading only goes ahead if the confirm dialog
	/// returns 1; any other result leaves the panel open and loads nothing.
	/// </summary>
	public void OnLoadMap()
	{
		if (m_loadMapPanel.showMissingThemeWarning)
		{
			ConfirmPanel.ShowModal("CONFIRM_MAPTHEME_MISSING", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					LoadFromMap();
				}
			});
		}
		else
		{
			LoadFromMap();
		}
	}

	private void LoadFromMap()
	{
		CloseEverything();
		UIView.library.Hide("NewScenarioPanel");
		UIView.library.Hide("PauseMenu");
		Package.Asset selectedAsset = m_loadMapPanel.selectedAsset;
		SimulationMetaData simulationMetaData = new SimulationMetaData();
		// Traffic direction comes from the InvertTraffic checkbox and is stored as an explicit
		// MetaBool True or False.
		simulationMetaData.m_invertTraffic = ((!Find<UICheckBox>("InvertTraffic").isChecked) ? SimulationMetaData.MetaBool.False : SimulationMetaData.MetaBool.True);
		// Update mode copies identity fields from the currently loaded metadata so the reloaded
		// scenario keeps them; new mode takes the city name from the map list and resets the names
		// SaveScenarioPanel will offer when saving.
		if (updateScenario)
		{
			simulationMetaData.m_updateMode = SimulationManager.UpdateMode.UpdateScenarioFromMap;
			simulationMetaData.m_CityName = Singleton<SimulationManager>.instance.m_metaData.m_CityName;
			simulationMetaData.m_modOverride = Singleton<SimulationManager>.instance.m_metaData.m_modOverride;
			simulationMetaData.m_gameInstanceIdentifier = Singleton<SimulationManager>.instance.m_metaData.m_gameInstanceIdentifier;
		}
		else
		{
			simulationMetaData.m_updateMode = SimulationManager.UpdateMode.NewScenarioFromMap;
			simulationMetaData.m_CityName = m_loadMapPanel.selectedCityName;
			SaveScenarioPanel.m_LastScenarioName = "New Scenario";
			SaveScenarioPanel.m_LastScenarioDescription = string.Empty;
			SaveScenarioPanel.m_LastSaveName = "NewScenario";
		}
		// With a null reference, or one FindAssetByName cannot resolve, m_MapThemeMetaData stays
		// unset; otherwise a fresh theme instance is created and given a reference to the asset it
		// came from.
		string selectedOverrideThemeRef = m_loadMapPanel.selectedOverrideThemeRef;
		if (selectedOverrideThemeRef != null)
		{
			Package.Asset asset = PackageManager.FindAssetByName(selectedOverrideThemeRef, UserAssetType.MapThemeMetaData);
			if (asset != null)
			{
				simulationMetaData.m_MapThemeMetaData = asset.Instantiate<MapThemeMetaData>();
				simulationMetaData.m_MapThemeMetaData.SetSelfRef(asset);
			}
		}
		// Cleared before LoadLevel so the flag never carries into a later opening of this panel.
		updateScenario = false;
		Singleton<LoadingManager>.instance.LoadLevel(selectedAsset, "ScenarioEditor", "InScenarioEditor", simulationMetaData, false);
	}

	/// <summary>
	/// Same confirm-then-load flow as OnLoadMap, but driven by the save-game panel's selection.
	/// </summary>
	public void OnLoadSaveGame()
	{
		if (m_loadPanel.showMissingThemeWarning)
		{
			ConfirmPanel.ShowModal("CONFIRM_MAPTHEME_MISSING", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					LoadFromSaveGame();
				}
			});
		}
		else
		{
			LoadFromSaveGame();
		}
	}

	/// <summary>
	/// Mirrors LoadFromMap, using m_loadPanel's selection and the FromGame update modes.
	/// </summary>
	private void LoadFromSaveGame()
	{
		CloseEverything();
		UIView.library.Hide("NewScenarioPanel");
		UIView.library.Hide("PauseMenu");
		Package.Asset selectedAsset = m_loadPanel.selectedAsset;
		SimulationMetaData simulationMetaData = new SimulationMetaData();
		if (updateScenario)
		{
			simulationMetaData.m_updateMode = SimulationManager.UpdateMode.UpdateScenarioFromGame;
			simulationMetaData.m_CityName = Singleton<SimulationManager>.instance.m_metaData.m_CityName;
			simulationMetaData.m_modOverride = Singleton<SimulationManager>.instance.m_metaData.m_modOverride;
			simulationMetaData.m_gameInstanceIdentifier = Singleton<SimulationManager>.instance.m_metaData.m_gameInstanceIdentifier;
		}
		else
		{
			simulationMetaData.m_updateMode = SimulationManager.UpdateMode.NewScenarioFromGame;
			simulationMetaData.m_CityName = m_loadPanel.selectedCityName;
			SaveScenarioPanel.m_LastScenarioName = "New Scenario";
			SaveScenarioPanel.m_LastScenarioDescription = string.Empty;
			SaveScenarioPanel.m_LastSaveName = "NewScenario";
		}
		string selectedOverrideThemeRef = m_loadPanel.selectedOverrideThemeRef;
		if (selectedOverrideThemeRef != null)
		{
			Package.Asset asset = PackageManager.FindAssetByName(selectedOverrideThemeRef, UserAssetType.MapThemeMetaData);
			if (asset != null)
			{
				simulationMetaData.m_MapThemeMetaData = asset.Instantiate<MapThemeMetaData>();
				simulationMetaData.m_MapThemeMetaData.SetSelfRef(asset);
			}
		}
		updateScenario = false;
		Singleton<LoadingManager>.instance.LoadLevel(selectedAsset, "ScenarioEditor", "InScenarioEditor", simulationMetaData, false);
	}

	/// <summary>
	/// Escape closes the panel only when no other handler has already marked the key event as used.
	/// </summary>
	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used && p.keycode == KeyCode.Escape)
		{
			OnClosed();
		}
	}
}
