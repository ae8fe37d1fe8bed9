/*
 * Lists the map assets a player may start a new city on, shows the selected map's preview,
 * resources, connections and theme, and launches the game. Refresh filters map metadata by
 * environment and by ownership of downloadable content, fills the list and selects the first
 * entry, which drives OnMapSelectionChanged to update the preview widgets and, while m_Virgin
 * holds, generate a random city name. Starting runs OnStartNewGame, then an optional missing-theme
 * confirmation, then CheckForDisasterActivation, then StartNewGameRoutine. Each step continues
 * only when its modal answer allows. The theme dictionary, override drop-down and listing storage
 * are inherited from LoadSavePanelBase.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using ColossalFramework.IO;
using UnityEngine;

public class NewGamePanel : LoadSavePanelBase<MapMetaData>
{
    /// <summary>
    /// Names of built-in maps grouped by content pack. A map counts as one of them only when its
    /// name matches exactly (case-sensitive ==) and IsBuiltinMap holds for its package path, so a
    /// user map that reuses one of these names is not gated or marked with an icon.
    /// </summary>
    private static readonly string[] kGCScenarioMaps = new string[3] { "Eden Valley", "Garden Rivers", "Lavender Lake" };
    private static readonly string[] kMTScenarioMaps = new string[3] { "Arid Plains", "Regal Hills", "Seven Lakes" };
    private static readonly string[] kNDScenarioMaps = new string[5] { "Prussian Peaks", "By The Dam", "Floodland", "The Archipelago", "The Dust Bowl" };
    /// <summary>
    /// Scenario names whose maps Refresh always hides. This check ignores whether the map is built
    /// in, so any published map with one of these names is left out as well.
    /// </summary>
    private static readonly string[] kUnplayableNDScenarioMaps = new string[2] { "By The Dam", "Floodland" };
    private static readonly string[] kPEZMaps = new string[5] { "Pine Rivers", "Honu Island", "Windfield", "Cavern Coast", "Mountain Meadows" };
    private static readonly string[] kIBMaps = new string[5] { "Green Peaks", "Marble Canyon", "Pearl Bay", "Twin Fjords", "Woodgarden" };

    public CityNameGroups m_CityNameGroups;
    /// <summary>
    /// Each exponent shapes one resource bar: fill = (amount / maxResourceAmount) ^ exponent. At 1
    /// the fill is linear, and values below 1 lift small amounts; for example, a ratio of 0.25 with
    /// exponent 0.5 fills half the bar.
    /// </summary>
    public float m_OilExponent = 1.0f;
    public float m_OreExponent = 1.0f;
    public float m_ForestryExponent = 1.0f;
    public float m_FarmingExponent = 1.0f;
    public float m_WaterExponent = 1.0f;
    /// <summary>
    /// Duration and easing shared by every resource bar animation, each of which runs from 0 to its
    /// target.
    /// </summary>
    public float m_InterpolationTime = 0.7f;
    public EasingType m_InterpolationEasingType = EasingType.CubicEaseOut;

    /// <summary>
    /// True while the city-name field holds a generated name. It is set when the panel is shown and
    /// cleared by any text change, and a selection change replaces the name only while it holds.
    /// </summary>
    public bool m_Virgin;
    /// <summary>
    /// Cycle order for Tab in OnKeyDown; cycling works only when the currently active component is
    /// one of these entries.
    /// </summary>
    public UIComponent[] m_TabFocusList;

    private UIListBox m_FileList;
    private UITextureSprite m_SnapShot;
    private UIButton m_StartButton;
    private UILabel m_Theme;
    private UIProgressBar m_OilResources;
    private UIProgressBar m_OreResources;
    private UIProgressBar m_ForestryResources;
    private UIProgressBar m_FertilityResources;
    private UIProgressBar m_WaterResources;
    private UISprite m_OilNoResources;
    private UISprite m_OreNoResources;
    private UISprite m_ForestryNoResources;
    private UISprite m_FertilityNoResources;
    private UISprite m_WaterNoResources;
    private UISprite m_Highway;
    private UISprite m_NoHighway;
    private UISprite m_InHighway;
    private UISprite m_OutHighway;
    private UISprite m_Train;
    private UISprite m_NoTrain;
    private UISprite m_InTrain;
    private UISprite m_OutTrain;
    private UISprite m_Ship;
    private UISprite m_NoShip;
    private UISprite m_InShip;
    private UISprite m_OutShip;
    private UISprite m_Plane;
    private UISprite m_NoPlane;
    private UISprite m_InPlane;
    private UISprite m_OutPlane;
    private UILabel m_BuildableArea;
    private UITextField m_MapName;
    private UILabel m_Author;

    protected override void Awake()
    {
        base.Awake();

        m_Author = Find<UILabel>("Author");
        m_FileList = Find<UIListBox>("MapList");
        // The list and the tab strip both route to the same handler, which ignores the event
        // arguments and reads the list's current selection.
        m_FileList.eventSelectedIndexChanged += OnMapSelectionChanged;

        UITabstrip tabStrip = Find<UITabstrip>("TabstripNewGame");
        tabStrip.eventSelectedIndexChanged += OnMapSelectionChanged;

        m_StartButton = Find<UIButton>("Start");

        m_MapName = Find<UITextField>("MapName");
        // Any text change marks the name as the player's own, so later selections keep it, and
        // re-checks IsValid so that an empty name disables Start.
        m_MapName.eventTextChanged += (c, t) =>
        {
            m_Virgin = false;
            m_StartButton.isEnabled = IsValid();
        };

        m_SnapShot = Find<UITextureSprite>("SnapShot");
        m_BuildableArea = Find<UILabel>("BuildableArea");
        m_Theme = Find<UILabel>("MapTheme");

        m_OilResources = Find<UIProgressBar>("ResourceBarOil");
        m_OreResources = Find<UIProgressBar>("ResourceBarOre");
        m_ForestryResources = Find<UIProgressBar>("ResourceBarForestry");
        m_FertilityResources = Find<UIProgressBar>("ResourceBarFarming");
        m_WaterResources = Find<UIProgressBar>("ResourceBarWater");

        // Each resource group has a child sprite named NoNoNo, shown when the map has none of that
        // resource.
        m_OilNoResources = Find("ResourceOil").Find<UISprite>("NoNoNo");
        m_OreNoResources = Find("ResourceOre").Find<UISprite>("NoNoNo");
        m_ForestryNoResources = Find("ResourceForestry").Find<UISprite>("NoNoNo");
        m_FertilityNoResources = Find("ResourceFarming").Find<UISprite>("NoNoNo");
        m_WaterNoResources = Find("ResourceWater").Find<UISprite>("NoNoNo");

        // Each transport icon carries three child markers: none, incoming and outgoing.
        m_Highway = Find<UISprite>("Highway");
        m_NoHighway = m_Highway.Find<UISprite>("NoNoNo");
        m_InHighway = m_Highway.Find<UISprite>("Incoming");
        m_OutHighway = m_Highway.Find<UISprite>("Outgoing");
        m_Train = Find<UISprite>("Train");
        m_NoTrain = m_Train.Find<UISprite>("NoNoNo");
        m_InTrain = m_Train.Find<UISprite>("Incoming");
        m_OutTrain = m_Train.Find<UISprite>("Outgoing");
        m_Ship = Find<UISprite>("Ship");
        m_NoShip = m_Ship.Find<UISprite>("NoNoNo");
        m_InShip = m_Ship.Find<UISprite>("Incoming");
        m_OutShip = m_Ship.Find<UISprite>("Outgoing");
        m_Plane = Find<UISprite>("Plane");
        m_NoPlane = m_Plane.Find<UISprite>("NoNoNo");
        m_InPlane = m_Plane.Find<UISprite>("Incoming");
        m_OutPlane = m_Plane.Find<UISprite>("Outgoing");

        m_ThemeOverridePanel = Find<UIPanel>("OverridePanel");
        m_Themes = new Dictionary<string, List<MapThemeMetaData>>();
        m_ThemeOverrideDropDown = Find<UIDropDown>("OverrideMapTheme");

        SetSorting("PANEL_SORT_THEME");
        // Refresh uses m_FileList and m_StartButton, and the selection it makes reaches every
        // preview widget, so all lookups must come before it.
        Refresh();
    }

    /// <summary>
    /// Builds a random city name for an environment. It picks a category from the environment
    /// group's m_closeDistance list, then a random pattern and a random name from that category's
    /// localized entries, and formats the name into the pattern. Random.Range with int arguments
    /// excludes the upper bound, so each index stays below its count.
    /// </summary>
    private string GenerateMapName(string environment)
    {
        CityNameGroups.Environment localizationGroup = m_CityNameGroups.FindGroup(environment);
        string category = localizationGroup.m_closeDistance[UnityEngine.Random.Range(0, localizationGroup.m_closeDistance.Length)];

        int patternCount = (int)Locale.Count("CONNECTIONS_PATTERN", category);
        string pattern = Locale.Get("CONNECTIONS_PATTERN", category, UnityEngine.Random.Range(0, patternCount));

        int nameCount = (int)Locale.Count("CONNECTIONS_NAME", category);
        string name = Locale.Get("CONNECTIONS_NAME", category, UnityEngine.Random.Range(0, nameCount));

        return StringUtils.SafeFormat(pattern, name);
    }

    /// <summary>
    /// Adapter matching the event signature of both the list and the tab strip.
    /// </summary>
    private void OnMapSelectionChanged(UIComponent comp, int sel)
    {
        OnMapSelectionChanged();
    }

    private void OnMapSelectionChanged()
    {
        int selectedIndex = m_FileList.selectedIndex;

        // -1 means nothing is selected, for example after the panel is hidden; in that case only
        // the preview image is cleared.
        if (selectedIndex > -1)
        {
            Package package = GetListingData(selectedIndex).package;
            // The author line is shown only when the package names an author.
            m_Author.isVisible = !string.IsNullOrEmpty(package.packageAuthor);
            if (m_Author.isVisible)
            {
                m_Author.text = LocaleFormatter.FormatGeneric("PACKAGEAUTHOR", new object[1] { LoadSavePanelBase<MapMetaData>.ResolveName(package.packageAuthor) });
            }
            MapMetaData listingMetaData = GetListingMetaData(selectedIndex);

            // Each selection instantiates a new texture, so the previous one is destroyed first;
            // otherwise every selection would leave one behind.
            if (m_SnapShot.texture != null)
            {
                UnityEngine.Object.Destroy(m_SnapShot.texture);
            }

            if (listingMetaData.imageRef != null)
            {
                m_SnapShot.texture = listingMetaData.imageRef.Instantiate<Texture>();

                if (m_SnapShot.texture != null)
                {
                    // Clamp stops the preview edges from sampling the opposite side of the image.
                    m_SnapShot.texture.wrapMode = TextureWrapMode.Clamp;
                }
            }
            else
            {
                m_SnapShot.texture = null;
            }

            if (m_Virgin)
            {
                m_MapName.text = GenerateMapName(listingMetaData.environment);
                // The text-changed handler from Awake clears m_Virgin whenever it runs. Restoring
                // the flag keeps the name counted as generated, so the next selection can replace
                // it.
                m_Virgin = true;
            }

            // Running bar animations are cancelled first, so an animation started by an earlier
            // selection cannot keep writing over the bars that are reset below.
            ValueAnimator.Cancel("NewGameOil");
            ValueAnimator.Cancel("NewGameOre");
            ValueAnimator.Cancel("NewGameForest");
            ValueAnimator.Cancel("NewGameFertility");
            ValueAnimator.Cancel("NewGameWater");

            m_Theme.text = LoadSavePanelBase<MapMetaData>.GetThemeString(null, listingMetaData.environment, "NEWGAME_BASETHEME");

            // Kept for OnStartNewGame, which looks up override themes by this environment.
            m_SelectedEnvironment = listingMetaData.environment;

            // The override list is rebuilt for this environment, and the map's own theme reference
            // is preselected.
            if (m_ThemeOverridePanel != null)
            {
                RefreshOverrideThemes();
                SelectThemeOverride(listingMetaData.mapThemeRef);
                m_ThemeOverridePanel.Show();
            }

            m_OilResources.value = 0f;
            m_OreResources.value = 0f;
            m_ForestryResources.value = 0f;
            m_FertilityResources.value = 0f;
            m_WaterResources.value = 0f;

            // A none marker appears only for an amount of exactly zero; a tiny nonzero amount
            // shows no marker and a nearly empty bar.
            m_OilNoResources.isVisible = listingMetaData.oilAmount == 0;
            m_OreNoResources.isVisible = listingMetaData.oreAmount == 0;
            m_FertilityNoResources.isVisible = listingMetaData.fertileLandAmount == 0;
            m_ForestryNoResources.isVisible = listingMetaData.forestAmount == 0;
            m_WaterNoResources.isVisible = listingMetaData.waterAmount == 0;

            m_BuildableArea.text = StringUtils.SafeFormat(Locale.Get("AREA_BUILDABLE"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), listingMetaData.buildableArea));

            float maxResourceAmount = listingMetaData.maxResourceAmount;

            float oilPercentage = 0f;
            float orePercentage = 0f;
            float forestryPercentage = 0f;
            float farmingPercentage = 0f;
            float waterPercentage = 0f;

            // When maxResourceAmount is 0, every target stays 0 and no division takes place. For
            // example, oil 30 out of a max of 120 with exponent 1 gives 0.25, a quarter bar.
            if (maxResourceAmount > 0f)
            {
                oilPercentage = Mathf.Pow(listingMetaData.oilAmount / maxResourceAmount, m_OilExponent);
                orePercentage = Mathf.Pow(listingMetaData.oreAmount / maxResourceAmount, m_OreExponent);
                forestryPercentage = Mathf.Pow(listingMetaData.forestAmount / maxResourceAmount, m_ForestryExponent);
                farmingPercentage = Mathf.Pow(listingMetaData.fertileLandAmount / maxResourceAmount, m_FarmingExponent);
                waterPercentage = Mathf.Pow(listingMetaData.waterAmount / maxResourceAmount, m_WaterExponent);
            }

            // Each bar animates from 0 to its target. The key string lets a later selection and
            // OnDestroy cancel it.
            ValueAnimator.Animate("NewGameOil",
                delegate(float val)
                {
                    m_OilResources.value = val;
                },
                new AnimatedFloat(0f, oilPercentage, m_InterpolationTime, m_InterpolationEasingType)
            );
            ValueAnimator.Animate("NewGameOre",
                delegate(float val)
                {
                    m_OreResources.value = val;
                },
                new AnimatedFloat(0f, orePercentage, m_InterpolationTime, m_InterpolationEasingType)
            );
            ValueAnimator.Animate("NewGameForest",
                delegate(float val)
                {
                    m_ForestryResources.value = val;
                },
                new AnimatedFloat(0f, forestryPercentage, m_InterpolationTime, m_InterpolationEasingType)
            );
            ValueAnimator.Animate("NewGameFertility",
                delegate(float val)
                {
                    m_FertilityResources.value = val;
                },
                new AnimatedFloat(0f, farmingPercentage, m_InterpolationTime, m_InterpolationEasingType)
            );
            ValueAnimator.Animate("NewGameWater",
                delegate(float val)
                {
                    m_WaterResources.value = val;
                },
                new AnimatedFloat(0f, waterPercentage, m_InterpolationTime, m_InterpolationEasingType)
            );

            // The same pattern applies to all four transport types. The none marker needs both
            // directions at zero, while each arrow shows for its own direction. For example, 2
            // incoming and 0 outgoing roads shows only the incoming arrow, plus the yes tooltip.
            bool noShip = listingMetaData.incomingShipPath == 0 && listingMetaData.outgoingShipPath == 0;
            m_Ship.tooltip = noShip ? Locale.Get("AREA_NO_SHIPCONNECTION") : Locale.Get("AREA_YES_SHIPCONNECTION");
            m_NoShip.isVisible = noShip;
            m_InShip.isVisible = listingMetaData.incomingShipPath > 0;
            m_OutShip.isVisible = listingMetaData.outgoingShipPath > 0;

            bool noTrain = listingMetaData.incomingTrainTracks == 0 && listingMetaData.outgoingTrainTracks == 0;
            m_Train.tooltip = noTrain ? Locale.Get("AREA_NO_TRAINCONNECTION") : Locale.Get("AREA_YES_TRAINCONNECTION");
            m_NoTrain.isVisible = noTrain;
            m_InTrain.isVisible = listingMetaData.incomingTrainTracks > 0;
            m_OutTrain.isVisible = listingMetaData.outgoingTrainTracks > 0;

            bool noPlane = listingMetaData.incomingPlanePath == 0 && listingMetaData.outgoingPlanePath == 0;
            m_Plane.tooltip = noPlane ? Locale.Get("AREA_NO_PLANECONNECTION") : Locale.Get("AREA_YES_PLANECONNECTION");
            m_NoPlane.isVisible = noPlane;
            m_InPlane.isVisible = listingMetaData.incomingPlanePath > 0;
            m_OutPlane.isVisible = listingMetaData.outgoingPlanePath > 0;

            bool noHighway = listingMetaData.incomingRoads == 0 && listingMetaData.outgoingRoads == 0;
            m_Highway.tooltip = noHighway ? Locale.Get("AREA_NO_HIGHWAYCONNECTION") : Locale.Get("AREA_YES_HIGHWAYCONNECTION");
            m_NoHighway.isVisible = noHighway;
            m_InHighway.isVisible = listingMetaData.incomingRoads > 0;
            m_OutHighway.isVisible = listingMetaData.outgoingRoads > 0;
        }
        else
        {
            // Only the image is cleared; the other widgets keep the last map's values.
            m_SnapShot.texture = null;
        }
    }

    /// <summary>
    /// Stops the five bar animations so their callbacks no longer write to the bars once the panel
    /// is destroyed.
    /// </summary>
    private void OnDestroy()
    {
        ValueAnimator.Cancel("NewGameOil");
        ValueAnimator.Cancel("NewGameOre");
        ValueAnimator.Cancel("NewGameForest");
        ValueAnimator.Cancel("NewGameFertility");
        ValueAnimator.Cancel("NewGameWater");
    }

    /// <summary>
    /// A double-click on a list entry starts the game; sel of -1 means the click selected nothing.
    /// </summary>
    private void OnItemDoubleClick(UIComponent comp, int sel)
    {
        if (comp == m_FileList)
        {
            if (sel != -1)
            {
                OnStartNewGame();
            }
        }
    }

    /// <summary>
    /// Keeps the panel centred when the screen resolution changes.
    /// </summary>
    private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
    {
        this.component.CenterToParent();
    }

    /// <summary>
    /// When the panel itself gains focus, focus moves on to the list so keyboard input acts on maps
    /// at once.
    /// </summary>
    private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        if (p.gotFocus == this.component)
        {
            m_FileList.Focus();
        }
    }

    /// <summary>
    /// Showing the panel resets m_Virgin before Refresh, so the selection Refresh makes generates a
    /// fresh name. Hiding it clears the selection, which runs the handler's no-selection branch and
    /// drops the preview image.
    /// </summary>
    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            m_Virgin = true;
            Refresh();
            component.Focus();
        }
        else
        {
            m_FileList.selectedIndex = -1;
        }
    }

    protected override void Refresh()
    {
        using (AutoProfile.Start("NewGamePanel.Refresh()"))
        {
            // Old entries are cleared first, so repeated refreshes do not duplicate maps.
            base.ClearListing();

            // Ownership is read once per refresh and applied to every asset below.
            bool snowFallDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
            bool naturalDisastersDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
            bool inMotionDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC);
            bool greenCitiesDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC);
            bool parksDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);
            bool industryDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);

            foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[1] { UserAssetType.MapMetaData }))
            {
                if (current != null && current.isEnabled)
                {
                    try
                    {
                        // If one asset fails to load, the catch below logs it and skips only that
                        // map.
                        MapMetaData mapMetaData = current.Instantiate<MapMetaData>();

                        // Winter maps need SnowFallDLC ownership whatever their source, and
                        // unpublished maps are never listed.
                        if (mapMetaData.environment != "Winter" || snowFallDLC)
                        {
                            if (mapMetaData.isPublished)
                            {
                                string mapName = mapMetaData.mapName;

                                // Pack membership needs both a listed name and a built-in package,
                                // so gating and icons apply only to built-in maps.
                                bool isBuiltInMap = mapMetaData.IsBuiltinMap(current.package.packagePath);
                                bool isIBMap = HasIBMapName(mapName) && isBuiltInMap;
                                bool isPEZMap = HasPezMapName(mapName) && isBuiltInMap;
                                bool isNDScenarioMap = HasNDScenarioMapName(mapName) && isBuiltInMap;
                                bool isMTScenarioMap = HasMTScenarioMapName(mapName) && isBuiltInMap;
                                bool isGCScenarioMap = HasGCScenarioMapName(mapName) && isBuiltInMap;
                                bool isWWMap = mapMetaData.environment == "Winter" && isBuiltInMap;

                                // Each gate passes when the matching content is owned or the map
                                // is not one of that pack's built-in maps. For example, a built-in
                                // map named in kPEZMaps is listed only when ParksDLC is owned.
                                if (industryDLC || !isIBMap)
                                {
                                    if (parksDLC || !isPEZMap)
                                    {
                                        if (inMotionDLC || !isMTScenarioMap)
                                        {
                                            if (naturalDisastersDLC || !isNDScenarioMap)
                                            {
                                                if (greenCitiesDLC || !isGCScenarioMap)
                                                {
                                                    // This check goes by name alone and comes after all
                                                    // ownership gates.
                                                    if (!IsUnplayableNDScenarioMap(mapName))
                                                    {
                                                        // The display name is localized when a MAPNAME entry
                                                        // exists; otherwise the raw name stays.
                                                        // StartNewGameRoutine later uses the metadata name,
                                                        // not this display text.
                                                        if (Locale.Exists("MAPNAME", mapName))
                                                        {
                                                            mapName = Locale.Get("MAPNAME", mapName);
                                                        }
                                                        // Each icon is prepended, so a later branch's icon
                                                        // appears first. A built-in Winter map whose name is
                                                        // also in a scenario list gets both icons, with the
                                                        // winter icon leading.
                                                        if (isGCScenarioMap)
                                                        {
                                                            mapName = "<sprite GreenCitiesIcon> " + mapName;
                                                        }
                                                        if (isNDScenarioMap)
                                                        {
                                                            mapName = "<sprite NaturalDisastersIcon> " + mapName;
                                                        }
                                                        if (isMTScenarioMap)
                                                        {
                                                            mapName = "<sprite MassTransitIcon> " + mapName;
                                                        }
                                                        if (isWWMap)
                                                        {
                                                            mapName = "<sprite WWIcon> " + mapName;
                                                        }
                                                        if (isPEZMap)
                                                        {
                                                            mapName = "<sprite ParkLifeIcon> " + mapName;
                                                        }
                                                        if (isIBMap)
                                                        {
                                                            mapName = "<sprite IceBreakersIcon> " + mapName;
                                                        }
                                                        AddToListing(mapName, current, mapMetaData);
                                                    }     
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + current.name + "' failed to load.\n" + ex.ToString());
                    }
                }
            }

            // The theme dictionary is rebuilt before the list is filled, so the selection handler
            // fired below sees the current themes.
            RebuildThemeDictionary();

            m_FileList.items = base.GetListingItems();

            // With zero items the selection is left untouched, and IsValid below then disables
            // Start.
            if (m_FileList.items.Length > 0)
            {
                m_FileList.selectedIndex = 0;
            }

            m_StartButton.isEnabled = IsValid();
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against kPEZMaps. The other Has methods and
    /// IsUnplayableNDScenarioMap work the same way on their own arrays.
    /// </summary>
    public static bool HasPezMapName(string mapName)
    {
        foreach (string map in kPEZMaps)
        {
            if (map == mapName)
            {
                return true;
            }
        }
        return false;
    }

    public static bool HasIBMapName(string mapName)
    {
        foreach (string map in kIBMaps)
        {
            if (map == mapName)
            {
                return true;
            }
        }
        return false;
    }
    public static bool HasGCScenarioMapName(string mapName)
    {
        foreach (string map in kGCScenarioMaps)
        {
            if (map == mapName)
            {
                return true;
            }
        }
        return false;
    }

    public static bool HasMTScenarioMapName(string mapName)
    {
        foreach (string map in kMTScenarioMaps)
        {
            if (map == mapName)
            {
                return true;
            }
        }
        return false;
    }

    public static bool HasNDScenarioMapName(string mapName)
    {
        foreach (string map in kNDScenarioMaps)
        {
            if (map == mapName)
            {
                return true;
            }
        }
        return false;
    }
    public static bool IsUnplayableNDScenarioMap(string mapName)
    {
        foreach (string map in kUnplayableNDScenarioMaps)
        {
            if (map == mapName)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Start is allowed when at least one map is listed and the city name is non-empty. It does not
    /// check for a selection, and a name made only of spaces passes.
    /// </summary>
    public bool IsValid()
    {
        return m_FileList.items.Length > 0 && m_MapName.text != string.Empty;
    }

    /// <summary>
    /// Writes the theme choice into the selected map's metadata, then asks about a missing theme
    /// when the base panel flags one, continuing to the disaster prompt only on answer 1.
    /// </summary>
    public void OnStartNewGame()
    {
        MapMetaData listingMetaData = GetListingMetaData(m_FileList.selectedIndex);

        if (m_ThemeOverrideDropDown != null && m_Themes != null)
        {
            // Drop-down index k above 0 maps to m_Themes[environment][k - 1]. Count >=
            // selectedIndex keeps k - 1 in range; for example, 3 themes allow indices 1 to 3.
            if (m_ThemeOverrideDropDown.items.Length > 0 && m_ThemeOverrideDropDown.selectedIndex > 0 && !string.IsNullOrEmpty(m_SelectedEnvironment) && m_Themes.ContainsKey(m_SelectedEnvironment) && m_Themes[m_SelectedEnvironment].Count >= m_ThemeOverrideDropDown.selectedIndex)
            {
                listingMetaData.mapThemeRef = m_Themes[m_SelectedEnvironment][m_ThemeOverrideDropDown.selectedIndex - 1].mapThemeRef;
            }
            else if (m_ThemeOverrideDropDown.selectedIndex == 0)
            {
                // Index 0 clears the theme reference. Any other index that fails the range checks
                // leaves the reference as it was.
                listingMetaData.mapThemeRef = null;
            }
        }

        if (showMissingThemeWarning)
        {
            ConfirmPanel.ShowModal("CONFIRM_MAPTHEME_MISSING", delegate (UIComponent comp, int ret) {
                if (ret == 1)
                {
                    this.CheckForDisasterActivation();
                }
            });
        }
        else
        {
            this.CheckForDisasterActivation();
        }
    }

    /// <summary>
    /// Asks once whether random disasters should run, but only for owners of the disasters content.
    /// The hasSetDisastersOnOff flag is saved to the settings file, so later starts skip the
    /// prompt.
    /// </summary>
    private void CheckForDisasterActivation()
    {
        SavedBool disastersToggle = new SavedBool(Settings.hasSetDisastersOnOff, Settings.gameSettingsFile, false);
        if (!disastersToggle.value && SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
        {
            ConfirmPanel.ShowModal("TEXTFORRANDOMDISASTERS", delegate (UIComponent c, int r) {
                // Only answers 0 and 1 proceed. Both mark the question as answered and set random
                // disasters to r == 1, while any other result changes no setting and starts
                // nothing.
                if (r == 0 || r == 1)
                {
                    disastersToggle.value = true;

                    SavedBool randomDisastersActive = new SavedBool(Settings.randomDisastersEnabled, Settings.gameSettingsFile, DefaultSettings.randomDisastersEnabled, true);
                    randomDisastersActive.value = r == 1;

                    this.StartNewGameRoutine();
                }
            });
        }
        else
        {
            this.StartNewGameRoutine();
        }
    }

    private void StartNewGameRoutine()
    {
        // A new GUID identifies this game instance, start and current date are both the local time
        // now, and invert traffic follows the InvertTraffic check box.
        SimulationMetaData ngs = new SimulationMetaData
        {
            m_CityName = m_MapName.text,
            m_gameInstanceIdentifier = Guid.NewGuid().ToString(),
            m_invertTraffic = ((!Find<UICheckBox>("InvertTraffic").isChecked) ? SimulationMetaData.MetaBool.False : SimulationMetaData.MetaBool.True),
            m_disableAchievements = SimulationMetaData.MetaBool.False,
            m_startingDateTime = DateTime.Now,
            m_currentDateTime = DateTime.Now,
            m_newGameAppVersion = 180610064u,
            m_updateMode = SimulationManager.UpdateMode.NewGameFromMap,
        };

        // This reads the same metadata object that OnStartNewGame may have changed, so the chosen
        // override theme arrives here.
        MapMetaData mapMetaData = GetListingMetaData(m_FileList.selectedIndex);

        ngs.m_MapName = mapMetaData.mapName;

        // The theme asset is looked up by name; if none is found, m_MapThemeMetaData stays unset.
        if (mapMetaData.mapThemeRef != null)
        {
            Package.Asset mapThemeRef = PackageManager.FindAssetByName(mapMetaData.mapThemeRef, UserAssetType.MapThemeMetaData);
            if (mapThemeRef != null)
            {
                ngs.m_MapThemeMetaData = mapThemeRef.Instantiate<MapThemeMetaData>();
                // Links the instantiated theme back to the asset it came from.
                ngs.m_MapThemeMetaData.SetSelfRef(mapThemeRef);
            }
        }

        LoadingManager.instance.LoadLevel(GetListingData(m_FileList.selectedIndex), "Game", "InGame", ngs, false);
        // Hides this panel, found by its type name, once loading has been requested.
        UIView.library.Hide(GetType().Name, 1);
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        // Events already used by another handler are ignored, and each key handled below is marked
        // used.
        if (p.used)
        {
            return;
        }

        if (p.keycode == KeyCode.Escape)
        {
            this.OnClosed();
            p.Use();
        }
        else if (p.keycode == KeyCode.Tab)
        {
            UIComponent activeComponent = UIView.activeComponent;
            int index = Array.IndexOf<UIComponent>(m_TabFocusList, activeComponent);
            // Tab cycling requires the active component to be in m_TabFocusList; otherwise Tab is
            // only consumed.
            if (index != -1 && m_TabFocusList.Length > 0)
            {
                int num = 0;
                do
                {
                    if (p.shift)
                    {
                        // C# % keeps the sign of the dividend, so with 4 entries, -1 % 4 is -1,
                        // and adding the length wraps it to 3, the last entry.
                        index = (index - 1) % m_TabFocusList.Length;
                        if (index < 0)
                        {
                            index += m_TabFocusList.Length;
                        }
                    }
                    else
                    {
                        index = (index + 1) % m_TabFocusList.Length;
                    }
                    num++;
                }
                while (!m_TabFocusList[index].isEnabled && num < m_TabFocusList.Length);
                // The loop skips disabled entries but stops after Length steps. If every entry is
                // disabled, it arrives back at the starting index and focuses that one.
                m_TabFocusList[index].Focus();
            }
            p.Use();
        }
        else if (p.keycode == KeyCode.Return)
        {
            // Enter needs only a selected map, not IsValid, unlike the Start button, which is
            // enabled only when IsValid holds.
            if (m_FileList.selectedIndex != -1)
            {
                this.OnStartNewGame();
            }
            p.Use();
        }
    }
}
