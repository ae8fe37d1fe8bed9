/*
 * Drives the load-game dialog. Refresh gathers save games from the package manager, plus loose
 * saves found on disk, into the base listing. Selecting a row fills the detail labels, snapshot,
 * map theme override and achievement tooltip. Loading runs as a chain: OnLoad applies the chosen
 * theme override to the listing's metadata and may ask to confirm a missing theme,
 * CheckForDisasterActivation may ask once about random disasters, and LoadRoutine builds the
 * simulation settings and starts the level load. The static last-loaded name lets Refresh reselect
 * the same save the next time the panel is shown.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public class LoadPanel : LoadSavePanelBase<SaveGameMetaData>
{
	/// <summary>
	/// Shared across instances and set by LoadRoutine. Refresh uses it to preselect the save that
	/// was last loaded.
	/// </summary>
	private static string m_LastSaveName;

	private UIListBox m_SaveList;

	private UIButton m_LoadButton;

	private UITextureSprite m_SnapShotSprite;

	private UILabel m_CityName;

	private UILabel m_MapTheme;

	private UILabel m_MapThemeLabel;

	private UISprite m_AchNope;

	private UIComponent m_Ach;

	private UIComponent m_AchAvLabel;

	private UILabel m_Population;

	private UILabel m_PopulationLabel;

	private UILabel m_Cash;

	private UILabel m_CashLabel;

	/// <summary>
	/// Passed by LoadRoutine as the environment of the simulation settings; QuickLoad does not use
	/// it.
	/// </summary>
	public string m_forceEnvironment;

	/// <summary>
	/// When set, Escape and double-click are routed to this panel instead of closing or loading
	/// here.
	/// </summary>
	public NewScenarioPanel m_newScenarioPanel;

	/// <summary>
	/// Null while no row is selected, which the list reports as index -1.
	/// </summary>
	public Package.Asset selectedAsset
	{
		get
		{
			if (m_SaveList.selectedIndex != -1)
			{
				return GetListingData(m_SaveList.selectedIndex);
			}
			return null;
		}
	}

	public string selectedCityName
	{
		get
		{
			if (m_SaveList.selectedIndex != -1)
			{
				return GetListingMetaData(m_SaveList.selectedIndex).cityName;
			}
			return null;
		}
	}

	/// <summary>
	/// Dropdown row 0 stands for no override, so row i maps to entry i-1 of the theme list for the
	/// selected environment. The Count check keeps i-1 in range: row 2 with three themes returns
	/// entry 1. Returns null for row 0 or when any piece is missing.
	/// </summary>
	public string selectedOverrideThemeRef
	{
		get
		{
			if (m_ThemeOverrideDropDown != null && m_Themes != null && m_ThemeOverrideDropDown.items.Length > 0 && m_ThemeOverrideDropDown.selectedIndex > 0 && !string.IsNullOrEmpty(m_SelectedEnvironment) && m_Themes.ContainsKey(m_SelectedEnvironment) && m_Themes[m_SelectedEnvironment].Count >= m_ThemeOverrideDropDown.selectedIndex)
			{
				return m_Themes[m_SelectedEnvironment][m_ThemeOverrideDropDown.selectedIndex - 1].mapThemeRef;
			}
			return null;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		m_SaveList = Find<UIListBox>("SaveList");
		m_SaveList.eventSelectedIndexChanged += OnListingSelectionChanged;
		m_LoadButton = Find<UIButton>("Load");
		m_CityName = Find<UILabel>("CityName");
		m_MapTheme = Find<UILabel>("MapTheme");
		m_MapThemeLabel = Find<UILabel>("MapThemeLabel");
		m_SnapShotSprite = Find<UITextureSprite>("SnapShot");
		m_AchNope = Find<UISprite>("AchNope");
		m_Ach = Find("Ach");
		m_AchAvLabel = Find("AchAvLabel");
		m_Population = Find<UILabel>("Population");
		m_PopulationLabel = Find<UILabel>("PopulationLabel");
		m_Cash = Find<UILabel>("Money");
		m_CashLabel = Find<UILabel>("MoneyLabel");
		m_ThemeOverridePanel = Find<UIPanel>("OverridePanel");
		// Keyed by environment name and refilled by RebuildThemeDictionary during each Refresh.
		m_Themes = new Dictionary<string, List<MapThemeMetaData>>();
		m_ThemeOverrideDropDown = Find<UIDropDown>("OverrideMapTheme");
		SetSorting("PANEL_SORT_MODIFIED");
		// The details start empty until a row is selected.
		ClearInfo();
	}

	private void ClearInfo()
	{
		// Each selection creates a new snapshot texture through Instantiate, so the old one is
		// destroyed here and before every replacement rather than left alive.
		if (m_SnapShotSprite.texture != null)
		{
			UnityEngine.Object.Destroy(m_SnapShotSprite.texture);
		}
		m_CityName.text = "-";
		m_MapTheme.text = string.Empty;
		m_Ach.tooltip = string.Empty;
		m_AchAvLabel.tooltip = string.Empty;
	}

	private void OnListingSelectionChanged(UIComponent comp, int sel)
	{
		// sel is -1 when the selection is cleared, which resets the details instead.
		if (sel > -1)
		{
			SaveGameMetaData listingMetaData = GetListingMetaData(sel);
			m_CityName.text = (listingMetaData.cityName ?? "Unknown");
			// Population and cash are optional in the metadata; an empty value hides both the
			// value and its caption.
			string population = listingMetaData.population;
			if (!string.IsNullOrEmpty(population))
			{
				m_Population.Show();
				m_PopulationLabel.Show();
				m_Population.text = population;
			}
			else
			{
				m_Population.Hide();
				m_PopulationLabel.Hide();
			}
			string cash = listingMetaData.cash;
			if (!string.IsNullOrEmpty(cash))
			{
				m_Cash.Show();
				m_CashLabel.Show();
				m_Cash.text = cash;
			}
			else
			{
				m_Cash.Hide();
				m_CashLabel.Hide();
			}
			// A non-empty theme string means the save's environment is known. Only then is the
			// override dropdown refilled for that environment and set to the save's own theme.
			string themeString = GetThemeString(null, listingMetaData.environment, null);
			if (!string.IsNullOrEmpty(themeString))
			{
				m_MapTheme.Show();
				m_MapThemeLabel.Show();
				m_MapTheme.text = themeString;
				m_SelectedEnvironment = listingMetaData.environment;
				if (m_ThemeOverridePanel != null)
				{
					RefreshOverrideThemes();
					SelectThemeOverride(listingMetaData.mapThemeRef);
					m_ThemeOverridePanel.Show();
				}
			}
			else
			{
				m_MapThemeLabel.Hide();
				m_MapTheme.Hide();
				if (m_ThemeOverridePanel != null)
				{
					m_ThemeOverridePanel.Hide();
				}
			}
			if (m_SnapShotSprite.texture != null)
			{
				UnityEngine.Object.Destroy(m_SnapShotSprite.texture);
			}
			if (listingMetaData.imageRef != null)
			{
				m_SnapShotSprite.texture = listingMetaData.imageRef.Instantiate<Texture>();
				if (m_SnapShotSprite.texture != null)
				{
					m_SnapShotSprite.texture.wrapMode = TextureWrapMode.Clamp;
				}
			}
			else
			{
				m_SnapShotSprite.texture = null;
			}
			Package.Asset listingData = GetListingData(sel);
			SaveGameMetaData listingMetaData2 = GetListingMetaData(sel);
			int enabledModCountNoOverride = PluginManager.instance.enabledModCountNoOverride;
			// Achievements count as disabled if any mod is active, the save came from the
			// Workshop, or the save itself already had them disabled. The tooltip then lists each
			// reason that applies on its own line.
			bool flag = enabledModCountNoOverride > 0 || listingData.isWorkshopAsset || listingMetaData2.achievementsDisabled;
			m_AchNope.isVisible = flag;
			string text = string.Empty;
			if (flag)
			{
				text = Locale.Get("LOADPANEL_ACHSTATUS_DISABLED");
				text += "<color #50869a>";
				if (enabledModCountNoOverride > 0)
				{
					text += Environment.NewLine;
					text += LocaleFormatter.FormatGeneric("LOADPANEL_ACHSTATUS_MODSACTIVE", PluginManager.instance.enabledModCount);
				}
				if (listingData.isWorkshopAsset)
				{
					text += Environment.NewLine;
					text += Locale.Get("LOADPANEL_ACHSTATUS_WORKSHOP");
				}
				if (listingMetaData2.achievementsDisabled)
				{
					text += Environment.NewLine;
					text += Locale.Get("LOADPANEL_ACHSTATUS_PREVMAP");
				}
				text += "</color>";
			}
			else
			{
				text = Locale.Get("LOADPANEL_ACHSTATUS_ENABLED");
			}
			m_AchAvLabel.tooltip = text;
			m_Ach.tooltip = text;
		}
		else
		{
			ClearInfo();
		}
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			// The autosave timer stays paused while the dialog is open and resumes when it closes.
			// The exists check skips this when no loading manager is present.
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
			}
			// Rebuilds the list on each show so saves written since the last show appear.
			Refresh();
			base.component.CenterToParent();
			base.component.Focus();
		}
		else
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
			}
			MainMenu.SetFocus();
		}
	}

	private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
	{
		base.component.CenterToParent();
	}

	private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
	{
		// Focus given to the panel itself is passed on to the save list, so keyboard input goes to
		// the list.
		if (p.gotFocus == base.component)
		{
			m_SaveList.Focus();
		}
	}

	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		// Keys already used by another handler are ignored, and handled keys are marked used so
		// later handlers skip them.
		if (!p.used)
		{
			if (p.keycode == KeyCode.Escape)
			{
				if (m_newScenarioPanel == null)
				{
					OnClosed();
				}
				else
				{
					m_newScenarioPanel.OnClosed();
				}
				p.Use();
			}
			else if (p.keycode == KeyCode.Return)
			{
				// Return is consumed even when the load button is disabled, as with an empty list,
				// but it only loads when the button is enabled.
				p.Use();
				if (m_LoadButton.isEnabled)
				{
					OnLoad();
				}
			}
		}
	}

	private void OnItemDoubleClick(UIComponent comp, int sel)
	{
		if (comp == m_SaveList && sel != -1)
		{
			if (m_newScenarioPanel == null)
			{
				// Makes the double-clicked row the selection, because OnLoad reads selectedIndex.
				if (m_SaveList.selectedIndex != sel)
				{
					m_SaveList.selectedIndex = sel;
				}
				OnLoad();
			}
			else
			{
				m_newScenarioPanel.OnLoadSaveGame();
			}
		}
	}

	protected override void Refresh()
	{
		using (AutoProfile.Start("LoadPanel.Refresh()"))
		{
			ClearListing();
			// Demo-mode saves and null or disabled assets are skipped. A save whose metadata fails
			// to deserialize is logged and left out, so it does not abort the whole refresh.
			foreach (Package.Asset item in PackageManager.FilterAssets(UserAssetType.SaveGameMetaData))
			{
				if (PackageHelper.IsDemoModeSave(item))
				{
					continue;
				}
				if (item == null || !item.isEnabled)
				{
					continue;
				}
				try
				{
					SaveGameMetaData metaData = item.Instantiate<SaveGameMetaData>();
					AddToListing(item.name, metaData.timeStamp, item, metaData, addTimeStamp: true);
				}
				catch (Exception ex)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + item.name + "' failed to load.\n" + ex);
				}
			}
			// Saves found on disk are shown with a red name, and their metadata holds only the
			// asset reference.
			foreach (Package.Asset item2 in SaveHelper.GetSavesOnDisk())
			{
				SaveGameMetaData save = new SaveGameMetaData
				{
					assetRef = item2
				};
				AddToListing("<color red>" + item2.name + "</color>", item2, save);
			}
			RebuildThemeDictionary();
			m_SaveList.items = GetListingItems();
			if (m_SaveList.items.Length > 0)
			{
				// FindIndexOf gives -1 when the last loaded name is not listed, and then the first
				// row is selected instead.
				int selectedIndex = FindIndexOf(m_LastSaveName);
				m_SaveList.selectedIndex = ((selectedIndex != -1) ? selectedIndex : 0);
				m_LoadButton.isEnabled = true;
			}
			else
			{
				m_LoadButton.isEnabled = false;
			}
		}
	}

	public void QuickLoad()
	{
		// Loading is refused while a save is in progress, when no loading manager exists, or while
		// another load is running. LoadRoutine uses the same guard.
		if (!SavePanel.isSaving && Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			// Loads the most recent save without the dialog, with no theme override or forced
			// environment.
			Package.Asset latestSaveGame = SaveHelper.GetLatestSaveGame();
			SaveGameMetaData saveGameMetaData = (latestSaveGame != null) ? latestSaveGame.Instantiate<SaveGameMetaData>() : null;
			if (saveGameMetaData != null)
			{
				SimulationMetaData simulationMetaData = new SimulationMetaData
				{
					m_CityName = saveGameMetaData.cityName,
					m_updateMode = SimulationManager.UpdateMode.LoadGame
				};
				// A package with a valid published file ID marks a Workshop save, so achievements
				// are switched off for that session.
				if (latestSaveGame.package != null && latestSaveGame.package.GetPublishedFileID() != PublishedFileId.invalid)
				{
					simulationMetaData.m_disableAchievements = SimulationMetaData.MetaBool.True;
				}
				Singleton<LoadingManager>.instance.LoadLevel(saveGameMetaData.assetRef, "Game", "InGame", simulationMetaData, false);
			}
		}
	}

	public void OnLoad()
	{
		// The override is written straight into the listing's metadata object, and LoadRoutine
		// reads it back from there. Row 0 clears mapThemeRef. Any other state that fails the
		// checks leaves it untouched.
		SaveGameMetaData listingMetaData = GetListingMetaData(m_SaveList.selectedIndex);
		if (m_ThemeOverrideDropDown != null && m_Themes != null)
		{
			if (m_ThemeOverrideDropDown.items.Length > 0 && m_ThemeOverrideDropDown.selectedIndex > 0 && !string.IsNullOrEmpty(m_SelectedEnvironment) && m_Themes.ContainsKey(m_SelectedEnvironment) && m_Themes[m_SelectedEnvironment].Count >= m_ThemeOverrideDropDown.selectedIndex)
			{
				listingMetaData.mapThemeRef = m_Themes[m_SelectedEnvironment][m_ThemeOverrideDropDown.selectedIndex - 1].mapThemeRef;
			}
			else if (m_ThemeOverrideDropDown.selectedIndex == 0)
			{
				listingMetaData.mapThemeRef = null;
			}
		}
		// On the confirm dialog only result 1 continues; any other result abandons the load.
		if (showMissingThemeWarning)
		{
			ConfirmPanel.ShowModal("CONFIRM_MAPTHEME_MISSING", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					CheckForDisasterActivation();
				}
			});
		}
		else
		{
			CheckForDisasterActivation();
		}
	}

	private void CheckForDisasterActivation()
	{
		// This setting records whether the player has ever answered the disaster question. The
		// prompt therefore appears once, and only to owners of the disaster DLC.
		SavedBool hasSetDisastersOnOff = new SavedBool(Settings.hasSetDisastersOnOff, Settings.gameSettingsFile, defaultValue: false, forceUpdate: false);
		if (!hasSetDisastersOnOff.value && SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
		{
			ConfirmPanel.ShowModal("TEXTFORRANDOMDISASTERS", delegate(UIComponent c, int r)
			{
				// Results 0 and 1 both count as answers: the answer is stored and random disasters
				// are enabled only for 1. Any other result stores nothing and does not load.
				if (r == 0 || r == 1)
				{
					hasSetDisastersOnOff.value = true;
					new SavedBool(Settings.randomDisastersEnabled, Settings.gameSettingsFile, DefaultSettings.randomDisastersEnabled, forceUpdate: true).value = (r == 1);
					LoadRoutine();
				}
			});
		}
		else
		{
			LoadRoutine();
		}
	}

	protected void LoadRoutine()
	{
		if (!SavePanel.isSaving && Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			CloseEverything();
			// The remembered name is reused by Refresh and shared with SavePanel.
			m_LastSaveName = GetListingName(m_SaveList.selectedIndex);
			SavePanel.lastLoadedName = m_LastSaveName;
			SaveGameMetaData listingMetaData = GetListingMetaData(m_SaveList.selectedIndex);
			PrintModsInfo(listingMetaData.mods);
			Package.Asset listingData = GetListingData(m_SaveList.selectedIndex);
			// Records whether the save's package lives on a cloud path, for SavePanel.
			SavePanel.lastCloudSetting = (listingData.package != null && PackageManager.IsCloudPath(listingData.package.packagePath));
			SimulationMetaData simulationMetaData = new SimulationMetaData
			{
				m_CityName = listingMetaData.cityName,
				m_updateMode = SimulationManager.UpdateMode.LoadGame,
				m_environment = m_forceEnvironment
			};
			if (listingData.package != null && listingData.package.GetPublishedFileID() != PublishedFileId.invalid)
			{
				simulationMetaData.m_disableAchievements = SimulationMetaData.MetaBool.True;
			}
			// The theme ref is a package asset name. If no matching asset exists, the level loads
			// without a map theme in its settings.
			if (listingMetaData.mapThemeRef != null)
			{
				Package.Asset asset = PackageManager.FindAssetByName(listingMetaData.mapThemeRef, UserAssetType.MapThemeMetaData);
				if (asset != null)
				{
					simulationMetaData.m_MapThemeMetaData = asset.Instantiate<MapThemeMetaData>();
					simulationMetaData.m_MapThemeMetaData.SetSelfRef(asset);
				}
			}
			Singleton<LoadingManager>.instance.LoadLevel(listingData, "Game", "InGame", simulationMetaData, false);
			// Hides this panel once the load has been started.
			UIView.library.Hide(GetType().Name, 1);
		}
	}
}
