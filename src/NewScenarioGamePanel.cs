/*
 * Lists the scenario assets the player may start, shows details for the selected one, and launches
 * a new game from it. Awake looks up child controls by name, wires the list, tabstrip and
 * name-field events, then calls Refresh. Refresh rebuilds the listing from enabled, published
 * scenario assets that pass the DLC checks, and selects the first entry. Each selection change
 * goes through OnMapSelectionChanged, which refills the preview and restarts the resource-bar
 * animations under fixed ValueAnimator keys. OnStartNewGame applies the theme override, optionally
 * asks for confirmation, then StartNewGameRoutine builds SimulationMetaData and hands it to
 * LoadingManager.
 */
using UnityEngine;
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using ColossalFramework.Plugins;
using System.Linq;
public class NewScenarioGamePanel : LoadSavePanelBase<ScenarioMetaData> {
    /// <summary>
    /// Its selectedIndex is the listing index that every lookup in this class uses; -1 means
    /// nothing is selected.
    /// </summary>
    private UIListBox m_FileList;
    private UITextureSprite m_SnapShot;
    private UIButton m_StartButton;
    private UILabel m_Theme;
    /// <summary>
    /// Resource bars are reset to 0 on each selection and then animated to a target derived from
    /// the amount-to-maximum ratio.
    /// </summary>
    private UIProgressBar m_OilResources;
    private UIProgressBar m_OreResources;
    private UIProgressBar m_ForestryResources;
    private UIProgressBar m_FertilityResources;
    private UIProgressBar m_WaterResources;
    /// <summary>
    /// The "NoNoNo" child sprites are shown only when the matching amount is exactly zero.
    /// </summary>
    private UISprite m_OilNoResources;
    private UISprite m_OreNoResources;
    private UISprite m_ForestryNoResources;
    private UISprite m_FertilityNoResources;
    private UISprite m_WaterNoResources;
    /// <summary>
    /// Each transport sprite holds three children: "NoNoNo" for no connection, and "Incoming" and
    /// "Outgoing" arrows that are shown independently.
    /// </summary>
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
    private UITextField m_CityName;
    private UILabel m_Author;
    private UILabel m_ScenarioDescription;
    /// <summary>
    /// One label per deserialized condition; SetItemCount sizes the list and returns the labels to
    /// fill.
    /// </summary>
    UITemplateList<UILabel> m_winConditionsList;
    UITemplateList<UILabel> m_losingConditionsList;
    /// <summary>
    /// Supplies the per-environment name keys that GenerateMapName draws from when a scenario has
    /// no city name.
    /// </summary>
    public CityNameGroups m_CityNameGroups;
    /// <summary>
    /// Defines the cycle order for Tab and Shift+Tab in OnKeyDown; focus is moved only when the
    /// active component is in this array.
    /// </summary>
    public UIComponent[] m_TabFocusList;
    private UICheckBox m_leftHandTraffic;

    /// <summary>
    /// Sprite from m_atlas drawn behind condition rows whose text equals the localized "or"
    /// separator.
    /// </summary>
    [UISprite("m_atlas")]
    public string m_separatorBackgroundSprite;

	/// <summary>
	/// Exponent applied to oilAmount / maxResourceAmount before it becomes the bar target; 1 keeps
	/// it linear, while 0.5 turns a ratio of 0.25 into 0.5.
	/// </summary>
	public float m_OilExponent = 1f;

	public float m_OreExponent = 1f;

	public float m_ForestryExponent = 1f;

	public float m_FarmingExponent = 1f;

	public float m_WaterExponent = 1f;

	/// <summary>
	/// Duration given to every resource bar's AnimatedFloat; all five bars share it and the easing
	/// type below.
	/// </summary>
	public float m_InterpolationTime = 0.7f;

	public EasingType m_InterpolationEasingType = EasingType.BackEaseOut;

    /// <summary>
    /// The list and the tabstrip both route to OnMapSelectionChanged, so switching tabs also
    /// refreshes the preview for the current list selection. The theme dictionary and dropdown are
    /// assigned before Refresh, because Refresh rebuilds the themes and the selection handler reads
    /// them.
    /// </summary>
    protected override void Awake() {
        base.Awake();
        m_leftHandTraffic = this.Find<UICheckBox>("InvertTraffic");
        this.m_winConditionsList = new UITemplateList<UILabel>(this.Find<UIPanel>("WinConditionsContentPanel"), "WinConditionTemplate");
        this.m_losingConditionsList = new UITemplateList<UILabel>(this.Find<UIPanel>("LosingConditionsContentPanel"), "LosingConditionTemplate");
        m_ScenarioDescription = this.Find<UILabel>("ScenarioDescription");
        m_Author = this.Find<UILabel>("Author");
        m_FileList = this.Find<UIListBox>("MapList");
        m_FileList.eventSelectedIndexChanged += new PropertyChangedEventHandler<int>(OnMapSelectionChanged);
        UITabstrip tabstrip = this.Find<UITabstrip>("TabstripNewScenario");
        tabstrip.eventSelectedIndexChanged += new PropertyChangedEventHandler<int>(OnMapSelectionChanged);
        m_StartButton = this.Find<UIButton>("Start");
        m_CityName = this.Find<UITextField>("MapName");
        // Any edit to the city name re-checks IsValid, so clearing the field disables Start.
        m_CityName.eventTextChanged += delegate(UIComponent c, string t){
			m_StartButton.isEnabled = IsValid ();
		};
        m_SnapShot = this.Find<UITextureSprite>("SnapShot");
        m_BuildableArea = this.Find<UILabel>("BuildableArea");
        m_Theme = this.Find<UILabel>("MapTheme");
        m_OilResources = this.Find<UIProgressBar>("ResourceBarOil");
        m_OreResources = this.Find<UIProgressBar>("ResourceBarOre");
        m_ForestryResources = this.Find<UIProgressBar>("ResourceBarForestry");
        m_FertilityResources = this.Find<UIProgressBar>("ResourceBarFarming");
        m_WaterResources = this.Find<UIProgressBar>("ResourceBarWater");
        // The resource containers carry no typed fields of their own; only their "NoNoNo" child is
        // kept.
        m_OilNoResources = this.Find("ResourceOil").Find<UISprite>("NoNoNo");
        m_OreNoResources = this.Find("ResourceOre").Find<UISprite>("NoNoNo");
        m_ForestryNoResources = this.Find("ResourceForestry").Find<UISprite>("NoNoNo");
        m_FertilityNoResources = this.Find("ResourceFarming").Find<UISprite>("NoNoNo");
        m_WaterNoResources = this.Find("ResourceWater").Find<UISprite>("NoNoNo");
        m_Highway = this.Find<UISprite>("Highway");
        m_NoHighway = m_Highway.Find<UISprite>("NoNoNo");
        m_InHighway = m_Highway.Find<UISprite>("Incoming");
        m_OutHighway = m_Highway.Find<UISprite>("Outgoing");
        m_Train = this.Find<UISprite>("Train");
        m_NoTrain = m_Train.Find<UISprite>("NoNoNo");
        m_InTrain = m_Train.Find<UISprite>("Incoming");
        m_OutTrain = m_Train.Find<UISprite>("Outgoing");
        m_Ship = this.Find<UISprite>("Ship");
        m_NoShip = m_Ship.Find<UISprite>("NoNoNo");
        m_InShip = m_Ship.Find<UISprite>("Incoming");
        m_OutShip = m_Ship.Find<UISprite>("Outgoing");
        m_Plane = this.Find<UISprite>("Plane");
        m_NoPlane = m_Plane.Find<UISprite>("NoNoNo");
        m_InPlane = m_Plane.Find<UISprite>("Incoming");
        m_OutPlane = m_Plane.Find<UISprite>("Outgoing");
        m_ThemeOverridePanel = this.Find<UIPanel>("OverridePanel");
        m_Themes = new Dictionary<string, List<MapThemeMetaData>>();
        m_ThemeOverrideDropDown = this.Find<UIDropDown>("OverrideMapTheme");
        // Sets the listing's sort key before the first Refresh fills it.
        SetSorting("PANEL_SORT_THEME");
        Refresh();
    }

    /// <summary>
    /// Picks a random close-distance key from the environment's group, then a random pattern and a
    /// random name under that key, and fills the pattern with the name. Random.Range with int
    /// arguments excludes the upper bound, so with 3 keys it returns 0, 1 or 2. Each call can
    /// return a different name.
    /// </summary>
    private string GenerateMapName(string environment) {
        CityNameGroups.Environment cityNameGroup = m_CityNameGroups.FindGroup(environment);
        string closeDistance = cityNameGroup.m_closeDistance[UnityEngine.Random.Range(0, cityNameGroup.m_closeDistance.Length)];
        int patternCount = (int)Locale.Count("CONNECTIONS_PATTERN", closeDistance);
        string pattern = Locale.Get("CONNECTIONS_PATTERN", closeDistance, UnityEngine.Random.Range(0, patternCount));
        int nameCount = (int)Locale.Count("CONNECTIONS_NAME", closeDistance);
        string name = Locale.Get("CONNECTIONS_NAME", closeDistance, UnityEngine.Random.Range(0, nameCount));
        return StringUtils.SafeFormat(pattern, name);
    }

    /// <summary>
    /// Adapter for the event signature; it ignores both arguments and reads the list's own
    /// selectedIndex instead.
    /// </summary>
    private void OnMapSelectionChanged(UIComponent comp, int sel) {
        OnMapSelectionChanged();
    }

    /// <summary>
    /// With a selection, refills every preview element from the listing's asset and
    /// ScenarioMetaData. With no selection (index -1), it only clears the snapshot texture, and the
    /// other fields keep the previous scenario's values.
    /// </summary>
    public void OnMapSelectionChanged() {
        int index = m_FileList.selectedIndex;
        if (index > -1) {
            Package.Asset assetData = GetListingData(index);
            Package package = assetData.package;
            m_Author.isVisible = !string.IsNullOrEmpty(package.packageAuthor);
            if (m_Author.isVisible) {
                m_Author.text = LocaleFormatter.FormatGeneric("PACKAGEAUTHOR", new object[] { ResolveName(package.packageAuthor) });
            }
            ScenarioMetaData mapData = GetListingMetaData(index);
            // Each selection instantiates a fresh texture, so the previous one is destroyed first
            // to release it.
            if (m_SnapShot.texture != null) {
                UnityEngine.Object.Destroy(m_SnapShot.texture);
            }
            if (mapData.imageRef != null) {
                m_SnapShot.texture = mapData.imageRef.Instantiate<Texture>();
                if (m_SnapShot.texture != null) {
                    // Clamp keeps the preview's edges from sampling the opposite side of the
                    // texture.
                    m_SnapShot.texture.wrapMode = TextureWrapMode.Clamp;
                }
            }
            else {
                m_SnapShot.texture = null;
            }
            // A scenario without a stored city name gets a generated one, so selecting it again
            // can show a different name.
            m_CityName.text = string.IsNullOrEmpty(mapData.cityName) ? GenerateMapName(mapData.environment) : mapData.cityName;
            // Animations still running from an earlier selection are cancelled, so they cannot
            // keep writing into the bars after the reset below.
            ValueAnimator.Cancel("NewGameOil");
            ValueAnimator.Cancel("NewGameOre");
            ValueAnimator.Cancel("NewGameForest");
            ValueAnimator.Cancel("NewGameFertility");
            ValueAnimator.Cancel("NewGameWater");
            m_Theme.text = GetThemeString(null, mapData.environment, "NEWGAME_BASETHEME");
            // Stored for OnStartNewGame, which uses it as the key into m_Themes when it maps the
            // override dropdown.
            m_SelectedEnvironment = mapData.environment;
            if (m_ThemeOverridePanel != null) {
                RefreshOverrideThemes();
                SelectThemeOverride(mapData.mapThemeRef);
                m_ThemeOverridePanel.Show();
            }
            m_leftHandTraffic.isChecked = mapData.invertTraffic;
            // Bars start from zero so each animation grows from empty, matching the 0f start of
            // every AnimatedFloat below.
            m_OilResources.value = 0;
            m_OreResources.value = 0;
            m_ForestryResources.value = 0;
            m_FertilityResources.value = 0;
            m_WaterResources.value = 0;
            m_OilNoResources.isVisible = mapData.oilAmount == 0;
            m_OreNoResources.isVisible = mapData.oreAmount == 0;
            m_FertilityNoResources.isVisible = mapData.fertileLandAmount == 0;
            m_ForestryNoResources.isVisible = mapData.forestAmount == 0;
            m_WaterNoResources.isVisible = mapData.waterAmount == 0;
            // Nested formatting: the buildable percentage is formatted first and then placed into
            // the AREA_BUILDABLE text.
            m_BuildableArea.text = StringUtils.SafeFormat(Locale.Get("AREA_BUILDABLE"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), mapData.buildableArea));
            float maxAmount = mapData.maxResourceAmount;
            float oilTarget = 0f;
            float oreTarget = 0f;
            float forestTarget = 0f;
            float fertilityTarget = 0f;
            float waterTarget = 0f;
            // When maxResourceAmount is 0 every target stays 0, which avoids dividing by zero. For
            // example, oil 300 with a maximum of 1200 gives 0.25 at exponent 1, or 0.5 at exponent
            // 0.5.
            if (maxAmount > 0f) {
                oilTarget = (float)Mathf.Pow(mapData.oilAmount / maxAmount, this.m_OilExponent);
                oreTarget = (float)Mathf.Pow(mapData.oreAmount / maxAmount, this.m_OreExponent);
                forestTarget = (float)Mathf.Pow(mapData.forestAmount / maxAmount, this.m_ForestryExponent);
                fertilityTarget = (float)Mathf.Pow(mapData.fertileLandAmount / maxAmount, this.m_FarmingExponent);
                waterTarget = (float)Mathf.Pow(mapData.waterAmount / maxAmount, this.m_WaterExponent);
            }
            // Each animation writes its current value into its own bar through the closure; the
            // key string is what Cancel uses to stop it.
            ValueAnimator.Animate("NewGameOil", delegate(float val) {
                m_OilResources.value = val;
            },
            new AnimatedFloat(0f, oilTarget, this.m_InterpolationTime, this.m_InterpolationEasingType));
            ValueAnimator.Animate("NewGameOre", delegate(float val) {
                m_OreResources.value = val;
            },
            new AnimatedFloat(0f, oreTarget, this.m_InterpolationTime, this.m_InterpolationEasingType));
            ValueAnimator.Animate("NewGameForest", delegate(float val) {
                m_ForestryResources.value = val;
            },
            new AnimatedFloat(0f, forestTarget, this.m_InterpolationTime, this.m_InterpolationEasingType));
            ValueAnimator.Animate("NewGameFertility", delegate(float val) {
                m_FertilityResources.value = val;
            },
            new AnimatedFloat(0f, fertilityTarget, this.m_InterpolationTime, this.m_InterpolationEasingType));
            ValueAnimator.Animate("NewGameWater", delegate(float val) {
                m_WaterResources.value = val;
            },
            new AnimatedFloat(0f, waterTarget, this.m_InterpolationTime, this.m_InterpolationEasingType));
            // Equivalent to incoming == 0 && outgoing == 0. With incoming 2 and outgoing 0, the
            // "no" sprite is hidden and only the incoming arrow shows.
            bool noShip = mapData.incomingShipPath == 0 ? mapData.outgoingShipPath == 0 : false;
            m_Ship.tooltip = noShip ? Locale.Get("AREA_NO_SHIPCONNECTION") : Locale.Get("AREA_YES_SHIPCONNECTION");
            m_NoShip.isVisible = noShip;
            m_InShip.isVisible = mapData.incomingShipPath > 0;
            m_OutShip.isVisible = mapData.outgoingShipPath > 0;
            bool noTrain = mapData.incomingTrainTracks == 0 ? mapData.outgoingTrainTracks == 0 : false;
            m_Train.tooltip = noTrain ? Locale.Get("AREA_NO_TRAINCONNECTION") : Locale.Get("AREA_YES_TRAINCONNECTION");
            m_NoTrain.isVisible = noTrain;
            m_InTrain.isVisible = mapData.incomingTrainTracks > 0;
            m_OutTrain.isVisible = mapData.outgoingTrainTracks > 0;
            bool noPlane = mapData.incomingPlanePath == 0 ? mapData.outgoingPlanePath == 0 : false;
            m_Plane.tooltip = noPlane ? Locale.Get("AREA_NO_PLANECONNECTION") : Locale.Get("AREA_YES_PLANECONNECTION");
            m_NoPlane.isVisible = noPlane;
            m_InPlane.isVisible = mapData.incomingPlanePath > 0;
            m_OutPlane.isVisible = mapData.outgoingPlanePath > 0;
            bool noHighway = mapData.incomingRoads == 0 ? mapData.outgoingRoads == 0 : false;
            m_Highway.tooltip = noHighway ? Locale.Get("AREA_NO_HIGHWAYCONNECTION") : Locale.Get("AREA_YES_HIGHWAYCONNECTION");
            m_NoHighway.isVisible = noHighway;
            m_InHighway.isVisible = mapData.incomingRoads > 0;
            m_OutHighway.isVisible = mapData.outgoingRoads > 0;
            // Key of the form "packageName.assetName", the same form Refresh builds and
            // GetRequiredDLC matches.
            string assetkey = StringUtils.SafeFormat("{0}.{1}", new object[]
            {
                assetData.package.packageName,
                assetData.name
            });
            // A localized description under this key takes precedence over the text stored in the
            // metadata.
            if (Locale.Exists("SCENARIO_DESC", assetkey)) {
                m_ScenarioDescription.text = Locale.Get("SCENARIO_DESC", assetkey);
            }
            else {
                m_ScenarioDescription.text = mapData.scenarioDescription;
            }
            // Conditions are stored as a byte array of GeneratedString values; a null array
            // results in zero labels, which clears rows left from the last scenario.
            if (mapData.winConditions != null) {
                GeneratedString[] winDescriptions = GeneratedString.DeserializeArrayFromByteArray(mapData.winConditions);
                UILabel[] winDescriptionLabels = m_winConditionsList.SetItemCount(winDescriptions.Length);
                for (int index2 = 0; index2 < winDescriptions.Length; index2++) {
                    string localizedString = winDescriptions[index2].ToString();
                    // An entry whose text equals the localized "or" is drawn as a centred
                    // separator with the sprite. Every other entry becomes a left-aligned "- "
                    // bullet, and its background is set to null so it does not keep a separator
                    // sprite.
                    if (localizedString != Locale.Get("WINLOSECONDITIONS_OR")) {
                        localizedString = "- " + localizedString;
                        winDescriptionLabels[index2].textAlignment = UIHorizontalAlignment.Left;
                        winDescriptionLabels[index2].backgroundSprite = null;
                    }
                    else {
                        winDescriptionLabels[index2].textAlignment = UIHorizontalAlignment.Center;
                        winDescriptionLabels[index2].backgroundSprite = m_separatorBackgroundSprite;
                    }
                    winDescriptionLabels[index2].text = localizedString;
                }
            }
            else {
                m_winConditionsList.SetItemCount(0);
            }
            if (mapData.losingConditions != null) {
                // Losing conditions follow the same separator and bullet rules as the win
                // conditions above.
                GeneratedString[] loseDescriptions = GeneratedString.DeserializeArrayFromByteArray(mapData.losingConditions);
                UILabel[] loseDescriptionLabels = m_losingConditionsList.SetItemCount(loseDescriptions.Length);
                for (int index3 = 0; index3 < loseDescriptions.Length; index3++) {
                    string localizedString = loseDescriptions[index3].ToString();
                    if (localizedString != Locale.Get("WINLOSECONDITIONS_OR"))            
                    {
                        localizedString = "- " + localizedString;
                        loseDescriptionLabels[index3].textAlignment = UIHorizontalAlignment.Left;
                        loseDescriptionLabels[index3].backgroundSprite = null;                        
                    }
                    else
                    {
                        loseDescriptionLabels[index3].textAlignment = UIHorizontalAlignment.Center;
                        loseDescriptionLabels[index3].backgroundSprite = m_separatorBackgroundSprite;                        
                    }
                    loseDescriptionLabels[index3].text = localizedString;
                }
                
            }
            else {
                m_losingConditionsList.SetItemCount(0);
            }
            // Returns early so that the no-selection reset below runs only when index is -1.
            return;
        }
        m_SnapShot.texture = null;
    }

    /// <summary>
    /// Cancels the five keyed animations so none of them keeps writing into bars of a destroyed
    /// panel.
    /// </summary>
    void OnDestroy() {
        ValueAnimator.Cancel("NewGameOil");
        ValueAnimator.Cancel("NewGameOre");
        ValueAnimator.Cancel("NewGameForest");
        ValueAnimator.Cancel("NewGameFertility");
        ValueAnimator.Cancel("NewGameWater");
    }

    private void OnItemDoubleClick(UIComponent comp, int sel) {
        // Double-clicking a row starts the game, but only for events from the file list with a
        // real row.
        if (comp == m_FileList && sel != -1) {
            OnStartNewGame();
        }
    }

    private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution) {
        this.component.CenterToParent();
    }

    /// <summary>
    /// When the panel itself gains focus, focus is handed to the file list so the keyboard works at
    /// once.
    /// </summary>
    private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p) {
        if (p.gotFocus == this.component) {
            m_FileList.Focus();
        }
    }

    private void OnVisibilityChanged(UIComponent comp, bool visible) {
        // Showing the panel rebuilds the listing every time; hiding it sets the selection to -1,
        // so the next show relies on Refresh to pick index 0.
        if (visible) {
            Refresh();

            this.component.Focus();
        }
        else {
            m_FileList.selectedIndex = -1;
        }
    }

    /// <summary>
    /// The listing is cleared and refilled from all ScenarioMetaData assets, then handed to the
    /// list box. The first item is selected when there is one. The Start button state is recomputed
    /// last, so an empty listing leaves it disabled.
    /// </summary>
    protected override void Refresh() {
        using (AutoProfile.Start("NewGamePanel.Refresh()")) {
            ClearListing();
            // Scenarios whose environment is "winter" are listed only when this DLC is owned.
            bool ownsSnowFall = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
            Package.Asset[] array = PackageManager.FilterAssets(new Package.AssetType[] { UserAssetType.ScenarioMetaData });
            foreach (Package.Asset asset in array) {
                if (asset != null) {
                    if (asset.isEnabled) {
                        // The try block covers a single asset, so one asset that fails to
                        // instantiate is logged and skipped, and the rest are still listed.
                        try {
                            ScenarioMetaData mapData = asset.Instantiate<ScenarioMetaData>();
                            if (mapData.environment != "winter" || ownsSnowFall) {
                                if (mapData.isPublished) {
                                    string scenarioName = mapData.scenarioName;
                                    string packageName = StringUtils.SafeFormat("{0}.{1}", mapData.assetRef.package.packageName, mapData.assetRef.name);
                                    // Only built-in scenarios are hidden when their DLC is not
                                    // owned; other scenarios are listed even if their name matches
                                    // an entry in GetRequiredDLC.
                                    if (mapData.builtin && !IsOwnedAsset(packageName)) {
                                        continue;
                                    }
                                    SteamHelper.DLC requiredDLC = GetRequiredDLC(packageName);
                                    // GetRequiredDLC returns one value, so at most one icon prefix
                                    // is added, and only for built-in scenarios.
                                    bool isDisasters = mapData.builtin && requiredDLC == SteamHelper.DLC.NaturalDisastersDLC;
                                    bool isInMotion = mapData.builtin && requiredDLC == SteamHelper.DLC.InMotionDLC;
                                    bool isGreenCities = mapData.builtin && requiredDLC == SteamHelper.DLC.GreenCitiesDLC;
                                    // A localized name found under the asset key replaces the
                                    // stored scenarioName before any icon is prefixed.
                                    if (Locale.Exists("SCENARIO_NAME", packageName)) {
                                        scenarioName = Locale.Get("SCENARIO_NAME", packageName);
                                    }
                                    if (isDisasters) {
                                        scenarioName = "<sprite NaturalDisastersIcon> " + scenarioName;
                                    }
                                    if (isInMotion) {
                                        scenarioName = "<sprite MassTransitIcon> " + scenarioName;
                                    }
                                    if (isGreenCities) {
                                        scenarioName = "<sprite GreenCitiesIcon> " + scenarioName;
                                    }
                                    AddToListing(scenarioName, asset, mapData);
                                }
                            }
                        } catch (Exception ex) {
                            CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + ex.ToString());
                        }
                    }
                }
            }
            // Themes are rebuilt before the list is filled, so the selection handler fired below
            // sees the current ones on every panel refresh.
            RebuildThemeDictionary();
            // The item array comes from the listing just built, so list indices line up with
            // GetListingData and GetListingMetaData.
            m_FileList.items = GetListingItems();
            if (m_FileList.items.Length > 0) {
                m_FileList.selectedIndex = 0;
            }
            m_StartButton.isEnabled = IsValid();
        }
    }

    /// <summary>
    /// A name with no DLC requirement counts as owned; otherwise ownership is checked for the DLC
    /// that GetRequiredDLC returns.
    /// </summary>
    private bool IsOwnedAsset(string assetName) {
        if (GetRequiredDLC(assetName) == SteamHelper.DLC.None) {
            return true;
        }
        return SteamHelper.IsDLCOwned(GetRequiredDLC(assetName));
    }

    /// <summary>
    /// Exact, case-sensitive match on "packageName.assetName"; any key not listed returns None. For
    /// example, "Trains.Trains_Data" returns InMotionDLC.
    /// </summary>
    public static SteamHelper.DLC GetRequiredDLC(string assetName) {
        switch (assetName) {
            case "Alpine Villages.Alpine Villages_Data":
            case "Floodland.Floodland_Data":
            case "Tornado Country.Tornado Country_Data":
            case "Island Hopping.Island Hopping_Data":
            case "By The Dam.By The Dam_Data":
                return SteamHelper.DLC.NaturalDisastersDLC;
            case "Fix the Traffic.Fix the Traffic_Data":
            case "Trains.Trains_Data":
            case "Ferry Empire.Ferry Empire_Data":
                return SteamHelper.DLC.InMotionDLC;
            case "City of Gardens.City of Gardens_Data":
                return SteamHelper.DLC.GreenCitiesDLC;
            case "Green Power.Green Power_Data":
                return SteamHelper.DLC.GreenCitiesDLC;
            case "Clean Up Crew.Clean Up Crew_Data":
                return SteamHelper.DLC.GreenCitiesDLC;
        }
        return SteamHelper.DLC.None;
    }

    /// <summary>
    /// True only when the listing is non-empty and the city name is not empty; it does not check
    /// whether a row is selected.
    /// </summary>
    private bool IsValid() {
        return m_FileList.items.Length > 0 && this.m_CityName.text != "";
    }

    /// <summary>
    /// Dropdown index 0 means no override and clears mapThemeRef. Index n &gt; 0 maps to
    /// m_Themes[environment][n - 1], so index 2 picks element 1; the Count &gt;= index check keeps
    /// n - 1 in range. If those checks fail at index &gt; 0, mapThemeRef is left unchanged.
    /// StartNewGameRoutine reads the theme back through the same selected index.
    /// </summary>
    public void OnStartNewGame() {
        ScenarioMetaData mapData = GetListingMetaData(m_FileList.selectedIndex);
        if (m_ThemeOverrideDropDown != null && m_Themes != null) {
            if (m_ThemeOverrideDropDown.items.Length > 0 && m_ThemeOverrideDropDown.selectedIndex > 0 && !string.IsNullOrEmpty(m_SelectedEnvironment) && m_Themes.ContainsKey(m_SelectedEnvironment) && m_Themes[m_SelectedEnvironment].Count >= m_ThemeOverrideDropDown.selectedIndex) {
                mapData.mapThemeRef = m_Themes[m_SelectedEnvironment][m_ThemeOverrideDropDown.selectedIndex - 1].mapThemeRef;
            }
            else if (m_ThemeOverrideDropDown.selectedIndex == 0) {
                mapData.mapThemeRef = null;
            }
        }
        // With the warning active, the game starts only when the confirm dialog returns 1; any
        // other result cancels.
        if (showMissingThemeWarning) {
            ConfirmPanel.ShowModal("CONFIRM_MAPTHEME_MISSING", delegate(UIComponent comp, int ret) {
                if (ret == 1) {
                    StartNewGameRoutine();
                }
            });
        }
        else {
            StartNewGameRoutine();
        }
    }

    /// <summary>
    /// Builds the new game's settings from the selected asset, the edited city name and the traffic
    /// checkbox. Each game gets a fresh GUID, and both its start and current dates are set to now.
    /// A theme reference that cannot be found by name leaves m_MapThemeMetaData unset, and the
    /// level loads without it.
    /// </summary>
    private void StartNewGameRoutine() {
        Package.Asset listingData = GetListingData(m_FileList.selectedIndex);
        ScenarioMetaData listingMetaData = GetListingMetaData(m_FileList.selectedIndex);
        SimulationMetaData settings = new SimulationMetaData
        {
            m_CityName = m_CityName.text,
            m_gameInstanceIdentifier = Guid.NewGuid().ToString(),
            m_invertTraffic = m_leftHandTraffic.isChecked ? SimulationMetaData.MetaBool.True : SimulationMetaData.MetaBool.False,
            m_disableAchievements = SimulationMetaData.MetaBool.False,
            m_startingDateTime = DateTime.Now,
            m_currentDateTime = DateTime.Now,
            m_newGameAppVersion = 180610064u,
            m_updateMode = SimulationManager.UpdateMode.NewGameFromScenario,
            m_ScenarioAsset = StringUtils.SafeFormat("{0}.{1}", listingData.package.packageName, listingData.name),
            m_ScenarioName = listingMetaData.scenarioName,
            m_MapName = listingMetaData.scenarioName
        };
        if (listingMetaData.mapThemeRef != null) {
            Package.Asset mapThemeData = PackageManager.FindAssetByName(listingMetaData.mapThemeRef, UserAssetType.MapThemeMetaData);
            if (mapThemeData != null) {
                settings.m_MapThemeMetaData = mapThemeData.Instantiate<MapThemeMetaData>();
                // The instantiated theme is given a reference back to the asset it came from.
                settings.m_MapThemeMetaData.SetSelfRef(mapThemeData);
            }
        }
        LoadingManager.instance.LoadLevel(listingData, "Game", "InGame", settings, false);
        // The panel is hidden by its runtime type name once loading has been requested.
        UIView.library.Hide(base.GetType().Name, 1);
    }

    /// <summary>
    /// Closing is forwarded to the NewGamePanel in the UI library, when one is present.
    /// </summary>
    public override void OnClosed() {
        NewGameMainPanel mainPanel = UIView.library.Get<NewGameMainPanel>("NewGamePanel");
        if (mainPanel != null) {
            mainPanel.OnClosed();
        }
    }

    /// <summary>
    /// Tab moves focus to the next enabled entry of m_TabFocusList, and Shift+Tab to the previous
    /// one, skipping disabled entries. Return starts a game when a row is selected. Both keys are
    /// marked as used, even when focus did not move.
    /// </summary>
    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p) {
        if (!p.used) {
            if (p.keycode == KeyCode.Tab) {
                UIComponent activeComponent = UIView.activeComponent;
                int current = Array.IndexOf<UIComponent>(m_TabFocusList, activeComponent);
                if (current != -1) {
                    int attempts = 0;
                    while (m_TabFocusList.Length > 0) {
                        int next;
                        if (p.shift) {
                            // C# % can return a negative value: with 4 entries and current 0, (0 -
                            // 1) % 4 is -1, which the line below corrects to 3.
                            next = (current - 1) % m_TabFocusList.Length;
                            if (next < 0) {
                                next += m_TabFocusList.Length;
                            }
                        }
                        else {
                            next = (current + 1) % m_TabFocusList.Length;
                        }
                        // attempts bounds the search: after a full lap of disabled entries, the
                        // next entry is focused anyway and the loop ends.
                        if (m_TabFocusList[next].isEnabled || attempts >= m_TabFocusList.Length) {
                            m_TabFocusList[next].Focus();
                            break;
                        }
                        current = next;
                        attempts++;
                    }
                }
                p.Use();
            }
            else if (p.keycode == KeyCode.Return) {
                if (m_FileList.selectedIndex != -1) {
                    OnStartNewGame();
                }
                p.Use();
            }
        }
    }

	public UIScrollbar[] m_scrollbars;

	public UIComponent[] m_scrollableContents;

	/// <summary>
	/// Atlas that the UISprite attribute on m_separatorBackgroundSprite refers to.
	/// </summary>
	public UITextureAtlas m_atlas;
}
