/*
 * Lists map assets for loading into the map editor. Refresh gathers enabled map packages and maps
 * on disk, filters them by built-in status and owned DLC, and fills the list box. Selecting an
 * entry updates the name, theme label, snapshot and theme override choice. OnLoad applies the
 * chosen override theme to the selected map's metadata and may ask for confirmation, then
 * LoadRoutine builds simulation metadata and starts the level load. When a NewScenarioPanel is
 * attached, Escape and double-click are handed to it and entries show localized map names.
 */
using ColossalFramework.Packaging;
using System;
using System.Collections.Generic;
using ICities;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.PlatformServices;

public class LoadMapPanel : LoadSavePanelBase<MapMetaData>
{
    /// <summary>
    /// When non-empty, LoadRoutine copies this into the simulation metadata's environment; an empty
    /// or null value leaves that field unset.
    /// </summary>
    public string m_forceEnvironment;
	/// <summary>
	/// Static, so the last loaded listing name is shared by every instance and outlives the panel;
	/// Refresh uses it to reselect that entry.
	/// </summary>
	private static string m_LastSaveName;
	
	private UILabel m_MapName;
	private UITextureSprite m_SnapShot;
	private UIListBox m_SaveList;
    private UIButton m_LoadButton;
    private UILabel m_Theme;
    public NewScenarioPanel m_newScenarioPanel;
    /// <summary>
    /// When false, Refresh skips maps that MapMetaData.IsBuiltinMap reports as built in for their
    /// package path.
    /// </summary>
    public bool m_showBuiltinMaps;

    protected override void Awake()
    {
        base.Awake();
		m_SaveList = Find<UIListBox>("SaveList");
		// Only the selection event is hooked here; setting selectedIndex in Refresh raises it and
		// refreshes the preview.
		m_SaveList.eventSelectedIndexChanged += OnListingSelectionChanged;
        m_Theme = Find<UILabel>("MapTheme");
		m_MapName = Find<UILabel>("MapName");
		m_SnapShot = Find<UITextureSprite>("SnapShot");
		m_LoadButton = Find<UIButton>("Load");

        // UMM start

        m_ThemeOverridePanel = Find<UIPanel>("OverridePanel");
        m_Themes = new Dictionary<string, List<MapThemeMetaData>>();
	    m_ThemeOverrideDropDown = Find<UIDropDown>("OverrideMapTheme");

        // UMM end
    }

    /// <summary>
    /// A selection of -1 (nothing selected) leaves the labels, snapshot and override panel
    /// unchanged.
    /// </summary>
    private void OnListingSelectionChanged(UIComponent comp, int sel)
	{
		if (sel > -1)
		{
			MapMetaData listingMetaData = GetListingMetaData(sel);
			m_MapName.text = listingMetaData.mapName;
            m_Theme.text = GetThemeString(null, listingMetaData.environment, null);
            // m_SelectedEnvironment is updated only when the theme string is non-empty, so after a
            // map with no theme it keeps the previous map's environment while the override panel
            // is hidden.
            if (!string.IsNullOrEmpty(m_Theme.text))
            {
                m_Theme.Show();
                m_SelectedEnvironment = listingMetaData.environment;

                // UMM start
                if (m_ThemeOverridePanel != null)
                {
                    RefreshOverrideThemes();
                    // The override list is rebuilt for the new environment before the map's own
                    // theme reference is preselected in it.
                    SelectThemeOverride(listingMetaData.mapThemeRef);
                    m_ThemeOverridePanel.Show();
                }
                // UMM end
            }
            else
            {
                m_Theme.Hide();

                // UMM start
                if (m_ThemeOverridePanel != null)
                {
                    m_ThemeOverridePanel.Hide();
                }
                // UMM end
            }
            // The previous snapshot was created with Instantiate, so it is destroyed before being
            // replaced; Unity does not free such textures on its own.
            if (m_SnapShot.texture != null)
			{
				UnityEngine.Object.Destroy(m_SnapShot.texture);
			}
			if (listingMetaData.imageRef != null)
			{
				m_SnapShot.texture = listingMetaData.imageRef.Instantiate<Texture>();
				if (m_SnapShot.texture != null)
				{
					// Clamping stops the preview from wrapping pixels from the opposite edge at
					// its borders.
					m_SnapShot.texture.wrapMode = TextureWrapMode.Clamp;
				}
			}
			else
			{
				m_SnapShot.texture = null;
			}
		}
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		// The autosave timer is paused while the panel is open and resumed when it hides; the
		// LoadingManager singleton may not exist yet, hence the checks.
		if (visible)
		{
            if (Singleton<LoadingManager>.exists)
            {
                Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
            }

            Refresh();
			component.CenterToParent();
			component.Focus();
		}
		else
		{
            if (Singleton<LoadingManager>.exists)
            {
                Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
            }

			ToolsMenu.SetFocus();
		}
	}

	private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
	{
		component.CenterToParent();
	}

    private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        if (p.gotFocus == component)
        {
            m_SaveList.Focus();
        }
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used)
		{
            // Escape closes this panel, or the scenario panel when one is attached, and the event
            // is always consumed.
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
				// Return is consumed even when the Load button is disabled, so an empty list
				// swallows the key without loading.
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
            // Without a scenario panel the clicked row is selected first, because OnLoad and
            // LoadRoutine read m_SaveList.selectedIndex rather than sel.
            if (m_newScenarioPanel == null)
            {
                if (m_SaveList.selectedIndex != sel)
                {
                    m_SaveList.selectedIndex = sel;
                }
                OnLoad();
            }
            else
            {
                // With a scenario panel attached, loading is handed to it and this panel's
                // selection is not changed.
                m_newScenarioPanel.OnLoadMap();
            }
        }
	}

	protected override void Refresh()
	{
		using (AutoProfile.Start("LoadMapPanel.Refresh()"))
		{
			ClearListing();
			foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
			{
			    UserAssetType.MapMetaData
			}))
			{
				if (current != null && current.isEnabled)
				{
					// A map that throws while being instantiated or checked is logged and skipped,
					// so one bad package does not stop the listing.
					try
					{
						MapMetaData mapMetaData = current.Instantiate<MapMetaData>();
						bool isBuiltin = mapMetaData.IsBuiltinMap(current.package.packagePath);
                        if (!isBuiltin || m_showBuiltinMaps)
                        {
                            string mapName = mapMetaData.mapName;
                            bool isWinterScenario = mapMetaData.environment == "Winter";
                            bool isNaturalDisaster = NewGamePanel.HasNDScenarioMapName(mapName);
                            bool isMassTransit = NewGamePanel.HasMTScenarioMapName(mapName);
                            bool isGreenCity = NewGamePanel.HasGCScenarioMapName(mapName);
                            bool isParks = NewGamePanel.HasPezMapName(mapMetaData.mapName);
                            bool isIndustry = NewGamePanel.HasIBMapName(mapMetaData.mapName);
                            // Each map tagged for a DLC theme is listed only if that DLC is owned;
                            // untagged maps always pass.
                            if ((!isWinterScenario || SteamHelper.IsDLCOwned
                                (SteamHelper.DLC.SnowFallDLC)) && (!isNaturalDisaster ||
                                SteamHelper.IsDLCOwned
                                (SteamHelper.DLC.NaturalDisastersDLC)) && (!isMassTransit ||
                                SteamHelper.IsDLCOwned
                                (SteamHelper.DLC.InMotionDLC)) && (!isGreenCity ||
                                SteamHelper.IsDLCOwned
                                (SteamHelper.DLC.GreenCitiesDLC)) && (!isIndustry ||
                                SteamHelper.IsDLCOwned
                                (SteamHelper.DLC.IndustryDLC)) && (!isParks ||
                                SteamHelper.IsDLCOwned
                                (SteamHelper.DLC.ParksDLC)))

                            {
                                // Scenario mode shows the localized map name when a MAPNAME entry
                                // exists, otherwise the raw map name; plain mode shows the asset
                                // name.
                                if (m_newScenarioPanel != null)
                                {
                                    mapName = mapMetaData.mapName;
                                    if (Locale.Exists("MAPNAME", mapName))
                                    {
                                        mapName = Locale.Get("MAPNAME", mapName);
                                    }
                                }
                                else
                                {
                                    mapName = current.name;
                                }
                                // Icons are prepended in turn, so the last one added appears
                                // first: a winter map with a disaster scenario name shows as
                                // "<sprite NaturalDisastersIcon> <sprite WWIcon> name".
                                if (isWinterScenario)
                                {
                                    mapName = "<sprite WWIcon> " + mapName;
                                }
                                if (isNaturalDisaster)
                                {
                                    mapName = "<sprite NaturalDisastersIcon> " + mapName;
                                }
                                if (isMassTransit)
                                {
                                    mapName = "<sprite MassTransitIcon> " + mapName;
                                }
                                if (isGreenCity)
                                {
                                    mapName = "<sprite GreenCitiesIcon> " + mapName;
                                }
                                if (isParks)
                                {
                                    mapName = "<sprite ParkLifeIcon> " + mapName;
                                }
                                if (isIndustry)
                                {
                                    mapName = "<sprite IceBreakersIcon> " + mapName;
                                }
                                AddToListing(mapName, mapMetaData.timeStamp,
                                    current, mapMetaData, true);
							}
                        }
                    }
					catch (Exception ex)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Serialization, 
                            "'" + current.name + "' failed to load.\n" +
                            ex.ToString());
					}
				}
			}
			// Maps found on disk get minimal metadata holding only the name and asset reference,
			// and are shown in red to set them apart from packaged maps.
			foreach (Package.Asset current2 in SaveHelper.GetMapsOnDisk())
			{
				MapMetaData data = new MapMetaData
				{
					mapName = current2.name,
					assetRef = current2
				};
                AddToListing("<color red>" + current2.name + "</color>",
                    current2, data);
			}
			// Rebuilt before the selection below, whose handler picks the theme override from it.
			RebuildThemeDictionary();
			m_SaveList.items = GetListingItems();
			if (GetListingCount() > 0)
			{
				// Reselects the last loaded map if it is still listed, otherwise the first entry;
				// either assignment fires OnListingSelectionChanged.
				int num = FindIndexOf(m_LastSaveName);
				m_SaveList.selectedIndex = ((num != -1) ? num : 0);
				m_LoadButton.isEnabled = true;
			}
			else
			{
				// With no entries the Load button is disabled, which also blocks Return from
				// loading.
				m_LoadButton.isEnabled = false;
			}
        }
	}

	public void OnLoad()
	{
        MapMetaData listingMetaData =
		    GetListingMetaData(m_SaveList.selectedIndex);

        // UMM start

        if (m_ThemeOverrideDropDown != null && m_Themes != null)
        {
            // Dropdown index 0 means no override and index i picks m_Themes[env][i - 1]; with
            // selectedIndex 2 the count must be at least 2 so that element 1 exists.
            if (m_ThemeOverrideDropDown.items.Length > 0 &&
                m_ThemeOverrideDropDown.selectedIndex > 0 &&
                !string.IsNullOrEmpty(m_SelectedEnvironment) &&
                m_Themes.ContainsKey(m_SelectedEnvironment) &&
                m_Themes[m_SelectedEnvironment].Count >= 
                m_ThemeOverrideDropDown.selectedIndex)
            {
                listingMetaData.mapThemeRef = m_Themes[m_SelectedEnvironment]
                    [m_ThemeOverrideDropDown.selectedIndex - 1].mapThemeRef;
            }
            else if (m_ThemeOverrideDropDown.selectedIndex == 0)
            {
                listingMetaData.mapThemeRef = null;
            }
        }

        // UMM end

        if (showMissingThemeWarning)
        {
            ConfirmPanel.ShowModal("CONFIRM_MAPTHEME_MISSING",
                (comp, ret) =>
                {
                    // The load continues only when the confirmation returns 1; any other answer
                    // leaves the panel open and nothing is loaded.
                    if (ret == 1)
                    {
                        LoadRoutine();
                    }
                }

            );
        }
        else
        {
            LoadRoutine();
        }

	}

    private void LoadRoutine()
    {
        CloseEverything();
        // Stored both here and on SaveMapPanel so the next Refresh reselects this map and the save
        // panel knows what was loaded.
        m_LastSaveName = GetListingName(m_SaveList.selectedIndex);
        SaveMapPanel.lastLoadedName = m_LastSaveName;
        MapMetaData listingMetaData =
            GetListingMetaData(m_SaveList.selectedIndex);

        // UMM start

        PrintModsInfo(listingMetaData.mods);

        // UMM end

        SaveMapPanel.lastLoadedAsset = listingMetaData.mapName;
        SaveMapPanel.lastPublished = listingMetaData.isPublished;
        string listingPackageName = GetListingPackageName(
            m_SaveList.selectedIndex);
        PublishedFileId workshopPublishedFileId = PublishedFileId.invalid;
        ulong result;
        // A package name that parses as an unsigned number is used as the workshop item id; a name
        // like "123456" gives PublishedFileId(123456), while non-numeric names keep
        // PublishedFileId.invalid.
        if (ulong.TryParse(listingPackageName, out result))
        {
            workshopPublishedFileId = new PublishedFileId(result);
        }
        SimulationMetaData simulationMetaData = new SimulationMetaData();
        simulationMetaData.m_WorkshopPublishedFileId = 
            workshopPublishedFileId;
        simulationMetaData.m_updateMode = 
            SimulationManager.UpdateMode.LoadMap;
        if (!string.IsNullOrEmpty(m_forceEnvironment))
        {
            simulationMetaData.m_environment = m_forceEnvironment;
        }
        // The metadata is fetched again here, and its theme reference is resolved by asset name;
        // if no MapThemeMetaData asset matches, no theme metadata is set.
        if (listingMetaData.mapThemeRef != null)
        {
            var mapThemeMetaData = PackageManager.FindAssetByName(
                listingMetaData.mapThemeRef,
                UserAssetType.MapThemeMetaData
            );
            if (mapThemeMetaData != null)
            {
                simulationMetaData.m_MapThemeMetaData =
                    mapThemeMetaData.Instantiate<MapThemeMetaData>();
                // Links the instantiated theme metadata back to the asset it was created from.
                simulationMetaData.m_MapThemeMetaData.
                    SetSelfRef(mapThemeMetaData);
            } 
        }
        // Package name and listing name are joined with a dot, so package "123456" and map "Coast"
        // give "123456.Coast".
        simulationMetaData.m_mapEditorMapPackage = 
            listingPackageName + "." + GetListingName(m_SaveList.selectedIndex);
        // Starts loading the selected asset into the map editor scene with the prepared metadata,
        // then hides this panel through the UI library.
        Singleton<LoadingManager>.instance.LoadLevel(
            GetListingData(m_SaveList.selectedIndex), "MapEditor",
            "InMapEditor", simulationMetaData, false);
        UIView.library.Hide(GetType().Name, 1);
    }

    public Package.Asset selectedAsset
	{
		get
		{
			// Returns null when nothing is selected in the list.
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
                MapMetaData listingMetaData =
                GetListingMetaData(m_SaveList.selectedIndex);
                // Builds a city name by appending the localized SCENARIONAME_CITY suffix to the
                // raw map name; null when nothing is selected.
                return listingMetaData.mapName + " " + Locale.Get(
                    "SCENARIONAME_CITY");
                        
            }
            return null;
        }
	}

    public string selectedOverrideThemeRef
    {
        get
        {
            // Applies the same range check as OnLoad without changing any metadata; it returns
            // null for index 0 or when the dropdown and theme list disagree.
            if (m_ThemeOverrideDropDown != null && m_Themes != null &&
                m_ThemeOverrideDropDown.items.Length > 0 &&
                m_ThemeOverrideDropDown.selectedIndex > 0 &&
                !string.IsNullOrEmpty(m_SelectedEnvironment) &&
                m_Themes.ContainsKey(m_SelectedEnvironment) &&
                m_Themes[m_SelectedEnvironment].Count >= 
                m_ThemeOverrideDropDown.selectedIndex)
            {
                return m_Themes[m_SelectedEnvironment]
                    [m_ThemeOverrideDropDown.selectedIndex - 1].mapThemeRef;
            }

            return null;
        }
    }
}
