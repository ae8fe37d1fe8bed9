/*
 * Builds the milestone panel. When a level loads it caches the monument and wonder prefabs, then
 * fills scrollable containers with cards cloned from named UI templates. While the panel is
 * visible, each frame refreshes the progress bars and requirement checkmarks. The browsed
 * milestone is held in m_CurrentMilestone and moved along its prev/next chain, and each move
 * rebuilds the unlock list through RefreshMilestonesPanel. Monument categories live in two
 * parallel arrays indexed by m_CurrentMonumentCategory, which stays -1 until CacheLoadedAssets
 * runs. Show animates the panel out of the toolbar trigger button, ShowModal opens it as a paused,
 * modal celebration with fireworks, and Hide undoes either one.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using UnityEngine;
using System.Collections.Generic;
using System;
using ICities;

public class UnlockingPanel : ToolsModifierControl
{
    #region Monument categories
    /// <summary>
    /// Category names, sorted by MonumentCategorySort. The same index into
    /// m_MonumentsCategoryMilestoneInfo gives that category's gating milestone, so
    /// CacheLoadedAssets rebuilds both arrays together.
    /// </summary>
    string[] m_MonumentCategories = null;
    MilestoneInfo[] m_MonumentsCategoryMilestoneInfo = null;
    /// <summary>
    /// Index of the shown category. -1 means no level has been cached yet, and the readers guard
    /// against it before indexing either array.
    /// </summary>
    int m_CurrentMonumentCategory = -1;
    #endregion

    #region Panel options
    /// <summary>
    /// Ordered enum entries for each named group, built once per panel instance.
    /// RefreshMilestonesPanel walks these arrays front to back, so their order is the order in
    /// which entries are attached within each section.
    /// </summary>
    private readonly PositionData<UnlockManager.Feature>[] kFeatures = Utils.GetOrderedEnumData<UnlockManager.Feature>("General");
    private readonly PositionData<UnlockManager.Feature>[] kServiceFeatures = Utils.GetOrderedEnumData<UnlockManager.Feature>("Services");
    private readonly PositionData<ItemClass.Service>[] kServices = Utils.GetOrderedEnumData<ItemClass.Service>("Game");
    private readonly PositionData<ItemClass.SubService>[] kSubServices = Utils.GetOrderedEnumData<ItemClass.SubService>("Game");
    private readonly PositionData<ItemClass.Zone>[] kZones = Utils.GetOrderedEnumData<ItemClass.Zone>();
    private readonly PositionData<DistrictPolicies.Policies>[] kIndustryPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Industry");
    private readonly PositionData<DistrictPolicies.Policies>[] kCommercialPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Commercial");
    private readonly PositionData<DistrictPolicies.Policies>[] kResidentialPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Residential");
    private readonly PositionData<DistrictPolicies.Policies>[] kOfficePolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Office");
    private readonly PositionData<DistrictPolicies.Policies>[] kServicesPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Services");
    private readonly PositionData<DistrictPolicies.Policies>[] kTaxationPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Taxation");
    private readonly PositionData<DistrictPolicies.Policies>[] kCityPlanningPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("CityPlanning");
    private readonly PositionData<DistrictPolicies.Policies>[] kSpecialPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Special");
    private readonly PositionData<DistrictPolicies.Policies>[] kEventPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Event");
    private readonly PositionData<DistrictPolicies.Policies>[] kParkPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Park");
    private readonly PositionData<DistrictPolicies.Policies>[] kIndustryAreaPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("IndustryArea");
    /// <summary>
    /// Policy types are not grouped. RefreshMilestonesPanel lists one of them only when at least
    /// one of its policies is loaded.
    /// </summary>
    private readonly PositionData<DistrictPolicies.Types>[] kPolicyTypes = Utils.GetOrderedEnumData<DistrictPolicies.Types>();
    #endregion

    #region Caching of available items

    /// <summary>
    /// Filled by CacheLoadedAssets from the loaded building prefabs and read by
    /// RefreshMonumentsPanel and PopulateWonders. Both lists are cleared at the start of each cache
    /// run, so a second level load does not duplicate cards.
    /// </summary>
    List<BuildingInfo> m_Monuments = new List<BuildingInfo>();
    List<BuildingInfo> m_Wonders = new List<BuildingInfo>();

    #endregion

    #region Animation fields

    /// <summary>
    /// Duration handed to the AnimatedFloat that drives both the Show and the Hide animation.
    /// </summary>
    public float m_ShowHideTime = 0.15f;

    /// <summary>
    /// Captured in Awake while the panel sits at its laid-out place. Show and Hide lerp between the
    /// trigger button and these values, and ShowModal snaps straight back to them.
    /// </summary>
    Vector3 m_StartPosition;
    Vector2 m_StartSize;

    #endregion

    #region Fireworks

    /// <summary>
    /// Played by ShowModal and stopped by Show and Hide. Update keeps its render queue tied to the
    /// Congrats sprite while it plays.
    /// </summary>
    public ParticleSystem m_Fireworks = null;
    /// <summary>
    /// Subtracted from the Congrats sprite's render queue to get the fireworks queue. For example,
    /// a Congrats queue of 3000 with the default 1 gives 2999.
    /// </summary>
    public int m_RenderQueueOffset = 1;

    /// <summary>
    /// Per-renderer material instances collected in Awake, so that SetFireWorksRenderQueue can
    /// retarget all of them in one loop.
    /// </summary>
    Material[] m_FireworkMaterials;

    #endregion

    #region Overall milestone data

    /// <summary>
    /// Toolbar bar found by name in Awake. Only its "UnlockButton" child is used, as the origin and
    /// end point of the show/hide animation.
    /// </summary>
    protected UIComponent m_TSBar;
    UIButton m_Trigger;
    /// <summary>
    /// Milestone being browsed. It can differ from the UnlockManager's current milestone, because
    /// the prev/next buttons move only this field.
    /// </summary>
    MilestoneInfo m_CurrentMilestone;
    /// <summary>
    /// True from UIView.PushModal in ShowModal until the PopModal callback. It stops a second push,
    /// and it tells Hide whether to pop the modal and reset the simulation speed.
    /// </summary>
    bool m_IsModal = false;
    UIScrollablePanel m_MilestoneContainer;
    UIScrollablePanel m_MonumentsContainer;
    UIScrollablePanel m_WondersContainer;

    UIScrollablePanel m_AchievementsContainer;
    UIButton m_AchievementsTab;

    UITextureSprite m_Congrats;

    UIProgressBar m_MilestoneProgress;
    UILabel m_MilestoneProgressText;
    UILabel m_MilestoneTitle;
    UILabel m_MilestoneDesc;

    UIProgressBar m_MonumentProgress;
    UILabel m_MonumentProgressText;
    UILabel m_MonumentTitle;
    UILabel m_MonumentDesc;

    UITabstrip m_Tabstrip;

    /// <summary>
    /// Goals tab and its page. RefreshGoalsVisibility activates them only in scenario games.
    /// </summary>
    GameObject m_goalsTabGameObject;
    GameObject m_goalsContainerGameObject;
    UITabstrip m_tabstrip;

    UIButton m_NextMilestoneButton;
    UIButton m_PrevMilestoneButton;

    UIButton m_NextMonumentButton;
    UIButton m_PrevMonumentButton;

    /// <summary>
    /// Optional sprite whose fillAmount Update sets to milestoneProgress every frame, whether or
    /// not the panel is visible. It is left alone when unassigned.
    /// </summary>
    [SerializeField] private UISprite m_UnlockButtonProgress = null;
    #endregion

    #region Template names
    /// <summary>
    /// Template names used with UITemplateManager. The refresh methods clear the instances of the
    /// templates they use before creating new ones, so each name must match between GetAsGameObject
    /// and ClearInstances.
    /// </summary>
    static readonly string kWonderRequirementTemplate = "WonderRequirementTemplate";
    static readonly string kUnlockMonumentTemplate = "UnlockMonumentTemplate";
    static readonly string kMonumentRequirementTemplate = "MonumentRequirementTemplate";
    static readonly string kUnlockWonderTemplate = "UnlockWonderTemplate";
    static readonly string kUnlockItemTemplate = "UnlockItemTemplate";
    static readonly string kUnlockAchievementTemplate = "UnlockAchievementTemplate";
    static readonly string kUnlockServiceTemplate = "UnlockServiceTemplate";
    static readonly string kUnlockTitleTemplate = "UnlockTitleTemplate";
    #endregion

    /// <summary>
    /// Plain refresh without the just-unlocked shift, used after a level loads.
    /// </summary>
    private void SetCurrentMilestone() {
        SetCurrentMilestone(false);
    }

    /// <summary>
    /// Chooses the milestone to show. With justUnlocked, the manager's current milestone has
    /// already advanced, so its m_prevMilestone is the one just reached: if milestone 4 unlocks and
    /// the manager reports 5, the panel shows 4. If that predecessor is null, m_CurrentMilestone
    /// becomes null and RefreshMilestonesPanel blanks the title. The list is rebuilt only when the
    /// choice changes.
    /// </summary>
    private void SetCurrentMilestone(bool justUnlocked) {
        MilestoneInfo prevCurrent = m_CurrentMilestone;
        if (Singleton<UnlockManager>.exists)
        {
            MilestoneInfo existingCurrent = Singleton<UnlockManager>.instance.GetCurrentMilestone();
            if (existingCurrent != null)
            {
                m_CurrentMilestone = justUnlocked ? existingCurrent.m_prevMilestone : existingCurrent;
            }
            else
            {
                // A null current milestone is treated as the end of the chain, so the last entry
                // of m_progressionMilestones is shown.
                m_CurrentMilestone = Singleton<UnlockManager>.instance.m_properties.m_progressionMilestones[Singleton<UnlockManager>.instance.m_properties.m_progressionMilestones.Length - 1];
            }
        }
        if (m_CurrentMilestone != prevCurrent)
        {
            RefreshMilestonesPanel();
        }
    }

    /// <summary>
    /// Level-load handler. The order matters: the monument and wonder refreshes read the lists and
    /// category arrays that CacheLoadedAssets has just rebuilt, and the goals tab is toggled last.
    /// </summary>
    void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        CacheLoadedAssets();
        RefreshMonumentsPanel();
        PopulateWonders();
        SetCurrentMilestone();
        RefreshGoalsVisibility();
    }

    /// <summary>
    /// A game counts as a scenario when its metadata names a scenario asset. A null or empty name
    /// means free play.
    /// </summary>
    bool isScenarioGame {
        get {
            return !string.IsNullOrEmpty(SimulationManager.instance.m_metaData.m_ScenarioAsset);
        }
    }

    /// <summary>
    /// Scenario games open on the last tab and show the goals tab and page. Otherwise the first tab
    /// is selected and both goals objects are deactivated.
    /// </summary>
    protected void RefreshGoalsVisibility()
    {
        bool isScenarioGame = this.isScenarioGame;
        m_tabstrip.selectedIndex = isScenarioGame ? m_tabstrip.tabCount - 1 : 0;
        m_goalsTabGameObject.SetActive(isScenarioGame);
        m_goalsContainerGameObject.SetActive(isScenarioGame);
    }

    /// <summary>
    /// Returns the locked service's progress description wrapped in an orange color tag, for use as
    /// a tooltip. It returns null when the service is already unlocked or no UnlockManager exists.
    /// The service value indexes m_ServiceMilestones directly.
    /// </summary>
    protected static string GetUnlockText(ItemClass.Service service)
    {
        if (Singleton<UnlockManager>.exists)
        {
            MilestoneInfo info = Singleton<UnlockManager>.instance.m_properties.m_ServiceMilestones[(int)service];
            if(!IsUnlocked(info))
            {
                return "<color #f4a755>" + info.GetLocalizedProgress().m_description + "</color>";
            }
        }
        return null;
    }

    /// <summary>
    /// Same as the service overload, but the feature's enum value indexes m_FeatureMilestones.
    /// </summary>
    protected static string GetUnlockText(UnlockManager.Feature feature)
    {
        if (Singleton<UnlockManager>.exists)
        {
            MilestoneInfo info = Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[(int)feature];
            if (!IsUnlocked(info))
            {
                return "<color #f4a755>" + info.GetLocalizedProgress().m_description + "</color>";
            }
        }
        return null;
    }

    /// <summary>
    /// Runs on milestone changes and locale changes. The Monuments and Wonders tabs are enabled
    /// only once unlocked; while locked, their tooltip shows the unlock requirement, and the
    /// tooltip is cleared once they are enabled.
    /// </summary>
    private void MilestoneUpdated()
    {
        UIComponent monuments = m_Tabstrip.Find("Monuments");
        UIComponent wonders = m_Tabstrip.Find("Wonders");
        bool monumentsEnabled = UnlockingPanel.IsUnlocked(ItemClass.Service.Monument);
        bool wondersEnabled = UnlockingPanel.IsUnlocked(UnlockManager.Feature.Wonders);
        monuments.isEnabled = monumentsEnabled;
        wonders.isEnabled = wondersEnabled;
        monuments.tooltip = monumentsEnabled ? string.Empty : GetUnlockText(ItemClass.Service.Monument);
        wonders.tooltip = wondersEnabled ? string.Empty : GetUnlockText(UnlockManager.Feature.Wonders);

        if (Singleton<SimulationManager>.exists)
        {
            // Only an explicit True in the save metadata disables the achievements tab; any other
            // MetaBool value leaves it enabled.
            m_AchievementsTab.isEnabled = (SimulationManager.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True);
        }
    }

    /// <summary>
    /// Each subscription is paired with a removal in OnDisable, so a disabled panel stops reacting
    /// to locale, load, milestone and achievement events. A manager missing at this point is simply
    /// not subscribed. Removing a handler that was never added does nothing for C# events, so
    /// OnDisable still works if the manager appears later.
    /// </summary>
    void OnEnable()
    {
        LocaleManager.eventLocaleChanged += OnLocaleChanged;
        if(Singleton<LoadingManager>.exists)
        {
            Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
        }
        if (Singleton<UnlockManager>.exists)
        {
            Singleton<UnlockManager>.instance.m_milestonesUpdated += MilestoneUpdated;
        }
        PlatformService.achievements.eventRefresh += RefreshAchievements;
    }

    void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
        if (Singleton<LoadingManager>.exists)
        {
            Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
        }
        if (Singleton<UnlockManager>.exists)
        {
            Singleton<UnlockManager>.instance.m_milestonesUpdated -= MilestoneUpdated;
        }
        PlatformService.achievements.eventRefresh -= RefreshAchievements;
    }

    /// <summary>
    /// Every card takes its text from Locale, so a language change rebuilds all lists rather than
    /// patching labels.
    /// </summary>
    void OnLocaleChanged()
    {
        MilestoneUpdated();
        RefreshMonumentsPanel();
        PopulateWonders();
        RefreshMilestonesPanel();
        RefreshAchievements();
    }

	/// <summary>
	/// Runs once when the panel is created. It registers with the UnlockManager, caches child
	/// controls by name, wires the focus handlers, builds the achievements list and finally hides
	/// the panel. The start position and size must be read here, before any animation moves the
	/// panel, because every later animation lerps back to them.
	/// </summary>
	void Awake() {
        if(Singleton<UnlockManager>.exists)
        {
            Singleton<UnlockManager>.instance.RegisterUnlockingPanel(this);
        }

        m_StartPosition = component.transform.position;
        m_StartSize = component.size;

        m_TSBar = UIView.Find("TSBar");
        m_Trigger = m_TSBar.Find<UIButton>("UnlockButton");

        m_Tabstrip = Find<UITabstrip>("Tabstrip");

        m_Congrats = Find<UITextureSprite>("Congrats");

        // Reading Renderer.material gives each renderer its own material instance, so later
        // render-queue changes do not touch the shared material assets.
        var renderers = m_Fireworks.GetComponentsInChildren<Renderer>();
        m_FireworkMaterials = new Material[renderers.Length];
        for(int i = 0; i < renderers.Length; i++)
        {
            m_FireworkMaterials[i] = renderers[i].material;
        }

        m_MonumentsContainer = Find<UIScrollablePanel>("MonumentContainer");
        // Each list container takes focus when it becomes visible, so focus follows the page being
        // shown.
        m_MonumentsContainer.eventVisibilityChanged += OnMilestoneGroupChanged;
        m_WondersContainer = Find<UIScrollablePanel>("WonderContainer");
        m_WondersContainer.eventVisibilityChanged += OnMilestoneGroupChanged;

        m_MilestoneContainer = Find<UIScrollablePanel>("MilestoneContainer");
        m_MilestoneContainer.eventVisibilityChanged += OnMilestoneGroupChanged;

        // The milestone and monument overviews use the same child names, so the same lookups run
        // against two different parent panels.
        UIComponent overview;

        overview = Find("MilestoneOverview");
        m_MilestoneTitle = overview.Find<UILabel>("MilestoneTitle");
        m_MilestoneDesc = overview.Find<UILabel>("MilestoneDesc");
        m_MilestoneProgress = overview.Find<UIProgressBar>("MilestoneProgress");
        m_MilestoneProgressText = overview.Find<UILabel>("MilestoneProgressText");

        m_NextMilestoneButton = overview.Find<UIButton>("MilestoneNext");
        m_PrevMilestoneButton = overview.Find<UIButton>("MilestonePrev");

        overview = Find("MonumentsOverview");
        m_MonumentTitle = overview.Find<UILabel>("MilestoneTitle");
        m_MonumentDesc = overview.Find<UILabel>("MilestoneDesc");
        m_MonumentProgress = overview.Find<UIProgressBar>("MilestoneProgress");
        m_MonumentProgressText = overview.Find<UILabel>("MilestoneProgressText");

        m_NextMonumentButton = overview.Find<UIButton>("MilestoneNext");
        m_PrevMonumentButton = overview.Find<UIButton>("MilestonePrev");

        m_AchievementsTab = Find<UIButton>("Achievements");
        m_AchievementsContainer = Find<UIScrollablePanel>("AchievementContainer");
        m_AchievementsContainer.eventVisibilityChanged += OnMilestoneGroupChanged;

        // Whenever the whole panel becomes visible, the selected tab page gets focus.
        component.eventVisibilityChanged += OnMilestonePanelVisible;

        // Built here so the achievements tab has content before the first show. Later eventRefresh
        // callbacks update the same panels in place.
        RefreshAchievements();

        // The goals tab and page objects are cached so RefreshGoalsVisibility can switch them with
        // SetActive.
        m_tabstrip = Find<UITabstrip>("Tabstrip");
        var goalsTab = m_tabstrip.Find<UIComponent>("Goals");
        m_goalsTabGameObject = goalsTab.gameObject;
        var tabcontainer = Find<UITabContainer>("TabContainer");
        var goalsContainer = tabcontainer.Find<UIComponent>("Goals");
        m_goalsContainerGameObject = goalsContainer.gameObject;

        // Starts hidden; Show or ShowModal brings it up.
        component.Hide();
	}

    /// <summary>
    /// Focuses the page behind the selected tab; tabPages.selectedIndex picks which child of the
    /// page container receives focus.
    /// </summary>
    void OnMilestonePanelVisible(UIComponent comp, bool visible) {
        if(visible) {
            var tabc = m_Tabstrip.tabPages;
            tabc.components[tabc.selectedIndex].Focus();
        }
    }

    /// <summary>
    /// Shared by the monument, wonder, milestone and achievement containers. The container that
    /// just appeared takes focus.
    /// </summary>
    void OnMilestoneGroupChanged(UIComponent comp, bool visible) {
        if(visible) {
            comp.Focus();
        }
    }

    /// <summary>
    /// Recenters the panel in its parent after a resolution change.
    /// </summary>
    void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution) {
        component.CenterToParent();
    }

    /// <summary>
    /// Chooses between Hide and Show by the current visibility.
    /// </summary>
    public void Toggle() {
        if(component.isVisible) {
            Hide();
        } else {
            Show();
        }
    }

    /// <summary>
    /// True when there is a milestone before the shown one. Unlike canNextMilestone it does not
    /// require the UnlockManager, but PreviousMilestone checks that itself.
    /// </summary>
    public bool canPreviousMilestone {
        get {
            return (m_CurrentMilestone != null && m_CurrentMilestone.m_prevMilestone != null);
        }
    }

    public bool canNextMilestone
    {
        get
        {
            // Also feeds the next button's isEnabled at the end of RefreshMilestonesPanel.
            return (Singleton<UnlockManager>.exists && m_CurrentMilestone != null && m_CurrentMilestone.m_nextMilestone != null);
        }
    }

    /// <summary>
    /// Steps back one milestone and rebuilds the list. It does nothing at the first milestone or
    /// without an UnlockManager, and it never changes the manager's own current milestone.
    /// </summary>
    public void PreviousMilestone() {
        if(Singleton<UnlockManager>.exists && canPreviousMilestone) {
            if(m_CurrentMilestone != null && m_CurrentMilestone.m_prevMilestone != null) {
                m_CurrentMilestone = m_CurrentMilestone.m_prevMilestone;
                RefreshMilestonesPanel();
            }
        }
    }

    /// <summary>
    /// Steps forward one milestone and rebuilds the list. At the end of the chain m_nextMilestone
    /// is null and nothing happens.
    /// </summary>
    public void NextMilestone() {
        if(Singleton<UnlockManager>.exists && canNextMilestone) {
            if(m_CurrentMilestone != null && m_CurrentMilestone.m_nextMilestone != null) {
                m_CurrentMilestone = m_CurrentMilestone.m_nextMilestone;
                RefreshMilestonesPanel();
            }
        }
    }

    #region Monuments

    /// <summary>
    /// Sort keys for known category names; any unknown name gets -1 and sorts ahead of all known
    /// ones. For example, {"MonumentCategory2", "MonumentLandmarks", "X"} sorts to X (-1),
    /// MonumentLandmarks (0), MonumentCategory2 (101).
    /// </summary>
    int GetMonumentCategoryOrder(string name) {
        switch(name) {
            case "MonumentLandmarks": return 0;
            case "MonumentExpansion1": return 1;
            case "MonumentExpansion2": return 2;
            case "MonumentFootball": return 50;
            case "MonumentConcerts": return 80;
            case "MonumentCategory1": return 100;
            case "MonumentCategory2": return 101;
            case "MonumentCategory3": return 102;
            case "MonumentCategory4": return 103;
            case "MonumentCategory5": return 104;
            case "MonumentCategory6": return 105;
            case "MonumentModderPack": return 200;
            default: return -1;
        }
    }

    /// <summary>
    /// Milestone that gates each known category. Several categories share the Monument service
    /// milestone, and the rest read fixed entries of m_FeatureMilestones. Unknown names return
    /// null, which RefreshMonumentsPanel reports as an error. It reads UnlockManager.instance
    /// without checking that the manager exists.
    /// </summary>
    MilestoneInfo GetMonumentCategoryMilestone(string name) {
        switch(name) {
            case "MonumentLandmarks": return Singleton<UnlockManager>.instance.m_properties.m_ServiceMilestones[(int)ItemClass.Service.Monument];
            case "MonumentExpansion1": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[23];
            case "MonumentExpansion2": return Singleton<UnlockManager>.instance.m_properties.m_ServiceMilestones[(int)ItemClass.Service.Monument];
            case "MonumentFootball": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[26];
            case "MonumentConcerts": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[31];
            case "MonumentCategory1": return Singleton<UnlockManager>.instance.m_properties.m_ServiceMilestones[(int)ItemClass.Service.Monument];
            case "MonumentCategory2": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[14];
            case "MonumentCategory3": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[15];
            case "MonumentCategory4": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[16];
            case "MonumentCategory5": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[17];
            case "MonumentCategory6": return Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[18];
            case "MonumentModderPack": return Singleton<UnlockManager>.instance.m_properties.m_ServiceMilestones[(int)ItemClass.Service.Monument];
            default: return null;
        }
    }

    /// <summary>
    /// Comparison for Array.Sort. Two unknown names both compare as -1, and since Array.Sort is not
    /// stable, their relative order is not fixed.
    /// </summary>
    protected int MonumentCategorySort(string a, string b) {
        return GetMonumentCategoryOrder(a).CompareTo(GetMonumentCategoryOrder(b));
    }
    #endregion

    #region Cache Loading

    /// <summary>
    /// Rebuilds the monument and wonder lists and both category arrays from every loaded building
    /// prefab. Only manually placed prefabs count, and monuments also need an unlock milestone. The
    /// "Default" category is kept out of the category list, though such monuments stay in
    /// m_Monuments. The monument and wonder checks are independent, so one prefab can land in both
    /// lists.
    /// </summary>
    void CacheLoadedAssets() {
        HashSet<string> categories = new HashSet<string>();

        m_Monuments.Clear();
        m_Wonders.Clear();

        // Loaded prefab slots can be null, which the check below skips.
        for (uint i = 0; i < PrefabCollection<BuildingInfo>.LoadedCount(); i++)
        {
            BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetLoaded(i);
            if (prefab != null && prefab.m_placementStyle == ItemClass.Placement.Manual)
            {
                if (prefab.m_class.m_service == ItemClass.Service.Monument && prefab.m_UnlockMilestone != null)
                {
                    m_Monuments.Add(prefab);
                    // Each category is recorded once; ten monuments spread over two categories
                    // yield two entries.
                    if (!categories.Contains(prefab.category) && prefab.category != "Default")
                    {
                        categories.Add(prefab.category);
                    }
                }
                // Wonders are picked by their AI rather than by service. Those without an unlock
                // milestone are still cached but get no card in AddUnlockWonder.
                if (prefab.m_buildingAI.IsWonder())
                {
                    m_Wonders.Add(prefab);
                }
            }
        }

        // HashSet iteration order is undefined, so the names are copied out and sorted to get a
        // fixed display order.
        m_MonumentCategories = new string[categories.Count];
        int index = 0;
        foreach (string category in categories)
        {
            m_MonumentCategories[index++] = category;
        }

        Array.Sort(m_MonumentCategories, MonumentCategorySort);

        // The milestones are looked up after sorting, so index i in both arrays refers to the same
        // category.
        m_MonumentsCategoryMilestoneInfo = new MilestoneInfo[m_MonumentCategories.Length];
        for (int i = 0; i < m_MonumentCategories.Length; i++)
        {
            m_MonumentsCategoryMilestoneInfo[i] = GetMonumentCategoryMilestone(m_MonumentCategories[i]);
        }

        // Every cache run resets browsing to the first category.
        m_CurrentMonumentCategory = 0;
    }

    #endregion

    /// <summary>
    /// False at index 0 and also at -1, so it covers the not-yet-loaded state too.
    /// </summary>
    public bool canPreviousMonumentCategory {
        get {
            return m_CurrentMonumentCategory > 0;
        }
    }

    /// <summary>
    /// Needs a cached list and a following entry. With three categories, moving next is allowed
    /// from index 0 and 1 but not from 2.
    /// </summary>
    public bool canNextMonumentCategory {
        get {
            return (m_CurrentMonumentCategory != -1 && m_CurrentMonumentCategory < m_MonumentCategories.Length - 1);
        }
    }

    /// <summary>
    /// Moves one category back and rebuilds the cards; the guard keeps the index from dropping
    /// below 0.
    /// </summary>
    public void PreviousMonumentCategory() {
        if(canPreviousMonumentCategory) {
            m_CurrentMonumentCategory--;
            RefreshMonumentsPanel();
        }
    }

    public void NextMonumentCategory() {
        if(canNextMonumentCategory) {
            m_CurrentMonumentCategory++;
            RefreshMonumentsPanel();
        }
    }

    /// <summary>
    /// Rebuilds the monument cards for the current category. The title comes from
    /// "UNLOCK_MONUMENT_TITLE" with the category name, and only monuments whose category matches
    /// exactly are added. Each card gets the category milestone, so it can decide whether to reveal
    /// its requirements. Nothing happens before the first cache (-1). A null category milestone
    /// leaves the previous cards in place and only logs an error.
    /// </summary>
    private void RefreshMonumentsPanel()
    {
        if (m_CurrentMonumentCategory != -1)
        {
            MilestoneInfo info = m_MonumentsCategoryMilestoneInfo[m_CurrentMonumentCategory];
            if (info != null)
            {
                MilestoneInfo.ProgressInfo progress = info.GetLocalizedProgress();
                m_MonumentTitle.text = Locale.Get("UNLOCK_MONUMENT_TITLE", m_MonumentCategories[m_CurrentMonumentCategory]);
                m_MonumentDesc.text = progress.m_description;

                // Both templates are cleared because AddUnlockMonument creates the card and its
                // requirement rows.
                UITemplateManager.ClearInstances(kMonumentRequirementTemplate);
                UITemplateManager.ClearInstances(kUnlockMonumentTemplate);

                for (int i = 0; i < m_Monuments.Count; i++)
                {
                    BuildingInfo prefab = m_Monuments[i];
                    ItemClass itemClass = prefab.m_class;
                    if (m_MonumentCategories[m_CurrentMonumentCategory] == prefab.category)
                    {
                        // The service icon is "ToolbarIcon" plus the prefab's service name in the
                        // "Game" group, and the card is gated by the current category's milestone.
                        AddUnlockMonument(kUnlockMonumentTemplate, prefab.name, prefab.m_Atlas, prefab.m_Thumbnail, "ToolbarIcon" + Utils.GetNameByValue<ItemClass.Service>(itemClass.m_service, "Game"), prefab.m_UnlockMilestone, prefab.GetLocalizedDescription(), m_MonumentsCategoryMilestoneInfo[m_CurrentMonumentCategory]);
                    }
                }
            }
            else
            {
                CODebug.Error(LogChannel.Core, "Monument categories are incorrect. This may be caused by an old workshop asset.");
            }
        }
    }

    /// <summary>
    /// Rebuilds every wonder card from m_Wonders, clearing old cards and requirement checkboxes
    /// first.
    /// </summary>
    void PopulateWonders()
    {
        UITemplateManager.ClearInstances(kWonderRequirementTemplate);
        UITemplateManager.ClearInstances(kUnlockWonderTemplate);

        for (int i = 0; i < m_Wonders.Count; i++)
        {
            BuildingInfo prefab = m_Wonders[i];
            ItemClass itemClass = prefab.m_class;
            string serviceString = Utils.GetNameByValue<ItemClass.Service>(itemClass.m_service, "Game");
            // When the Disaster service has no name in the "Game" group, the name "FireDepartment"
            // is used instead, giving the icon "ToolbarIconFireDepartment".
            if (string.IsNullOrEmpty(serviceString) && itemClass.m_service == ItemClass.Service.Disaster)
            {
                serviceString = "FireDepartment";
            }
            AddUnlockWonder(kUnlockWonderTemplate, prefab.name, prefab.m_Atlas, prefab.m_Thumbnail, "ToolbarIcon" + serviceString, prefab.m_UnlockMilestone, null);
        }
    }

    /// <summary>
    /// Rebuilds the list of everything the shown milestone unlocks, in titled sections attached in
    /// a fixed order: areas, features, services, specializations, policies, zones, roads, pipes,
    /// canals, fences, buildings. A section writes its heading only when its first entry turns up;
    /// isTitleChosen stays true until then. Some consecutive loops skip the reset, so they share
    /// one heading. Without an UnlockManager nothing is touched, and the old entries stay.
    /// </summary>
    private void RefreshMilestonesPanel() {
        if(Singleton<UnlockManager>.exists) {
            if(m_CurrentMilestone != null) {
                MilestoneInfo.ProgressInfo progress = m_CurrentMilestone.GetLocalizedProgress();
                // A milestone without a description still gets visible placeholder text.
                string description = (progress.m_description ?? "Description missing");
                m_MilestoneTitle.text = m_CurrentMilestone.GetLocalizedName();
                m_MilestoneDesc.text = description;
            } else {
                m_MilestoneTitle.text = string.Empty;
                m_MilestoneDesc.text = string.Empty;
            }

            // The three templates used below are cleared first, so a rebuild replaces the old list
            // rather than adding to it.
            UITemplateManager.ClearInstances(kUnlockItemTemplate);
            UITemplateManager.ClearInstances(kUnlockServiceTemplate);
            UITemplateManager.ClearInstances(kUnlockTitleTemplate);

            // Collects, once, the manually placed building and net prefabs unlocked by this
            // milestone; the road, pipe, canal, fence and building sections all filter this list.
            // Buildings are matched with GetUnlockMilestone(), while nets read m_UnlockMilestone
            // directly. The capacity covers the case where every loaded prefab matches.
            int buildingAmount = PrefabCollection<BuildingInfo>.LoadedCount();
            int netAmount = PrefabCollection<NetInfo>.LoadedCount();
            List<PrefabInfo> options = new List<PrefabInfo>(buildingAmount + netAmount);
            for (uint i = 0; i < buildingAmount; i++) {
                BuildingInfo buildingInfo = PrefabCollection<BuildingInfo>.GetLoaded(i);
                if (buildingInfo != null && buildingInfo.m_placementStyle == ItemClass.Placement.Manual && buildingInfo.GetUnlockMilestone() == m_CurrentMilestone) {
                    options.Add(buildingInfo);
                }
            }
            for (uint i = 0; i < netAmount; i++) {
                NetInfo netInfo = PrefabCollection<NetInfo>.GetLoaded(i);
                if (netInfo != null && netInfo.m_placementStyle == ItemClass.Placement.Manual && netInfo.m_UnlockMilestone == m_CurrentMilestone) {
                    options.Add(netInfo);
                }
            }

            bool isTitleChosen = true;
            // Adds one entry per area whose milestone matches. Indexes past the end of
            // m_AreaMilestones are clamped to its last element: with 9 milestones and 25 areas,
            // areas 9 to 24 all read entry 8, so each of them adds an entry when that entry is the
            // shown milestone. The description index is clamped the same way against the number of
            // "AREA_DESC" strings.
            var areaCount = GameAreaManager.instance.MaxAreaCount;
            for(int i = 0; i < areaCount; ++i) {
                var milestone = Singleton<UnlockManager>.instance.m_properties.m_AreaMilestones;
                if(milestone[Mathf.Clamp(i, 0, milestone.Length - 1)] == m_CurrentMilestone) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_AREAS"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, "UnlockArea", Locale.Get("UNLOCK_AREA_TITLE"), component.GetUIView().defaultAtlas, "ToolbarIconZoomOutGlobe", Locale.Get("AREA_DESC", Mathf.Clamp(i, 0, (int)Locale.Count("AREA_DESC") - 1)));
                }
            }

            isTitleChosen = true;
            // Features gated by this milestone. ParkAreas and IndustryAreas appear only when their
            // DLC is owned, and IndustryAreasOil and IndustryAreasOre are never listed here.
            for (int i = 0; i < kFeatures.Length; i++)
            {
                PositionData<UnlockManager.Feature> current = kFeatures[i];
                if (Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[(int)current.enumValue] == m_CurrentMilestone)
                {
                    if (current.enumValue == UnlockManager.Feature.ParkAreas && !SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
                    {
                        continue;
                    }
                    else if (current.enumValue == UnlockManager.Feature.IndustryAreas && !SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC))
                    {
                        continue;
                    }
                    else if (current.enumValue == UnlockManager.Feature.IndustryAreasOil || current.enumValue == UnlockManager.Feature.IndustryAreasOre)
                    {
                        continue;
                    }
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_FEATURES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, current);
                }
            }

            // Policy types count only when DistrictManager has at least one of their policies
            // loaded. They continue under the features heading, so isTitleChosen is not reset
            // before this loop.
            for (int i = 0; i < kPolicyTypes.Length; i++)
            {
                PositionData<DistrictPolicies.Types> loaded = kPolicyTypes[i];
                if (DistrictManager.instance.IsAnyPolicyLoaded(loaded.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_PolicyTypeMilestones[(int)loaded.enumValue] == m_CurrentMilestone)
                {
                    if (isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_FEATURES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, loaded);
                }
            }

            isTitleChosen = true;
            // Services gated by this milestone; PlayerIndustry appears only when its DLC is owned.
            for (int i = 0; i < kServices.Length; i++) {
                PositionData<ItemClass.Service> current = kServices[i];
                if (Singleton<UnlockManager>.instance.m_properties.m_ServiceMilestones[(int)current.enumValue] == m_CurrentMilestone)
                {
                    if (current.enumValue == ItemClass.Service.PlayerIndustry && !SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC))
                    {
                        continue;
                    }
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_SERVICES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, current);
                }
            }
            // Service features continue under the services heading. Football needs the
            // MatchSecurity policy to be loaded, while Ferry, Blimp, Concerts, SightseeingBus and
            // WalkingTour each need their DLC.
            for (int i = 0; i < kServiceFeatures.Length; i++) {
                PositionData<UnlockManager.Feature> current = kServiceFeatures[i];
                if (Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[(int)current.enumValue] == m_CurrentMilestone)
                {
                    if (current.enumValue == UnlockManager.Feature.Football && !DistrictManager.instance.IsPolicyLoaded(DistrictPolicies.Policies.MatchSecurity))
                    {
                        continue;
                    }
                    else if ((current.enumValue == UnlockManager.Feature.Ferry || current.enumValue == UnlockManager.Feature.Blimp) && !SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC))
                    {
                        continue;
                    }
                    else if (current.enumValue == UnlockManager.Feature.Concerts && !SteamHelper.IsDLCOwned(SteamHelper.DLC.MusicFestival))
                    {
                        continue;
                    }
                    else if ((current.enumValue == UnlockManager.Feature.SightseeingBus || current.enumValue == UnlockManager.Feature.WalkingTour) && !SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
                    {
                        continue;
                    }
                    if (isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_SERVICES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, current);
                }
            }

            // Transport sub-services are listed only when TransportManager reports them loaded,
            // still under the services heading.
            for (int i = 0; i < kSubServices.Length; i++) {
                PositionData<ItemClass.SubService> current = kSubServices[i];
                if (TransportManager.instance.TransportServiceLoaded(current.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_SubServiceMilestones[(int)current.enumValue] == m_CurrentMilestone) {
                    if (isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_SERVICES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, current);
                }
            }

            isTitleChosen = true;
            // Industry specializations. The mask & 31 keeps the low five bits of the policy value
            // as the index into the milestone array, so a value of 37 reads entry 37 & 31 = 5. The
            // residential, office and commercial loops below use the same array and mask, each
            // under its own heading.
            for(int i = 0; i < kIndustryPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kIndustryPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_SpecializationMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_SPECIALIZATION"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            isTitleChosen = true;
            for(int i = 0; i < kResidentialPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kResidentialPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_SpecializationMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_SPECIALIZATION_RESIDENTIAL"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            isTitleChosen = true;
            for(int i = 0; i < kOfficePolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kOfficePolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_SpecializationMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_SPECIALIZATION_OFFICE"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            isTitleChosen = true;
            for(int i = 0; i < kCommercialPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kCommercialPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_SpecializationMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_SPECIALIZATION_COMMERCIAL"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            isTitleChosen = true;
            // The policy loops from here to the industry-area loop share the "UNLOCK_POLICIES"
            // heading, so only this first one resets isTitleChosen. Each loop indexes its
            // milestone array with the same five-bit mask.
            for(int i = 0; i < kServicesPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kServicesPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_ServicePolicyMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_POLICIES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            for(int i = 0; i < kTaxationPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kTaxationPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_TaxationPolicyMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_POLICIES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            for(int i = 0; i < kCityPlanningPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kCityPlanningPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_CityPlanningPolicyMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_POLICIES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            for(int i = 0; i < kSpecialPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kSpecialPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_SpecialPolicyMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_POLICIES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            for(int i = 0; i < kEventPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kEventPolicies[i];
                if((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_EventPolicyMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_POLICIES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            for (int i = 0; i < kParkPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kParkPolicies[i];
                if ((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_ParkPolicyMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if (isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_POLICIES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }
            for (int i = 0; i < kIndustryAreaPolicies.Length; ++i) {
                PositionData<DistrictPolicies.Policies> policy = kIndustryAreaPolicies[i];
                if ((DistrictManager.instance.IsPolicyLoaded(policy.enumValue) && Singleton<UnlockManager>.instance.m_properties.m_ParkPolicyMilestones[(int)policy.enumValue & 31] == m_CurrentMilestone)) {
                    if (isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_POLICIES"));
                    }
                    AddUnlockService(kUnlockServiceTemplate, policy);
                }
            }

            isTitleChosen = true;
            // Zones use the sprite "Zoning" plus the zone name and the zoning toolbar icon.
            // Because no atlas is passed, AddUnlockItem keeps the thumbnail sprite's current
            // atlas.
            for (int i = 0; i < kZones.Length; i++) {
                PositionData<ItemClass.Zone> current = kZones[i];
                if (Singleton<UnlockManager>.instance.m_properties.m_ZoneMilestones[(int)current.enumValue] == m_CurrentMilestone) {
                    if(isTitleChosen) {
                        isTitleChosen = false;
                        AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_ZONES"));
                    }
                    AddUnlockItem(kUnlockItemTemplate, current.enumName, current.GetLocalizedName(), null, "Zoning" + current.enumName, "ToolbarIconZoning", current.GetLocalizedDescription());
                }
            }

            isTitleChosen = true;
            // Roads. Nets available anywhere other than All, Game, GameAndAsset or GameAndMap are
            // skipped. Nets of any service except None, Water and Beautification count;
            // Beautification nets count only when their name contains "Path" and not "Propless".
            for (int i = 0; i < options.Count; i++) {
                PrefabInfo info = options[i];
                PrefabAI prefabAI = info.GetAI();
                NetInfo netInfo = info as NetInfo;
                // Only NetInfo entries are filtered by availability; building prefabs give a null
                // netInfo and pass through.
                if(netInfo != null && netInfo.m_availableIn != ItemClass.Availability.All && netInfo.m_availableIn != ItemClass.Availability.Game && netInfo.m_availableIn != ItemClass.Availability.GameAndAsset && netInfo.m_availableIn != ItemClass.Availability.GameAndMap) {
                    continue;
                }
                if (prefabAI.WorksAsNet()) {
                    var service = info.GetService();
                    if((service != ItemClass.Service.None && service != ItemClass.Service.Water && service != ItemClass.Service.Beautification) || (service == ItemClass.Service.Beautification && info.name.Contains("Path") && !info.name.Contains("Propless"))) {
                        if(isTitleChosen) {
                            isTitleChosen = false;
                            AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_ROADS"));
                        }
                        AddUnlockItem(kUnlockItemTemplate, info);
                    }
                }
            }

            isTitleChosen = true;
            for (int i = 0; i < options.Count; i++) {
                PrefabInfo info = options[i];
                PrefabAI prefabAI = info.GetAI();
                if (prefabAI.WorksAsNet()) {
                    var service = info.GetService();
                    // Pipes are Water-service nets at Level2 or below; higher-level water nets get
                    // no section here.
                    if(service == ItemClass.Service.Water && info.GetClassLevel() <= ItemClass.Level.Level2) {
                        if(isTitleChosen) {
                            isTitleChosen = false;
                            AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_PIPES"));
                        }
                        AddUnlockItem(kUnlockItemTemplate, info);
                    }
                }
            }

            isTitleChosen = true;
            for (int i = 0; i < options.Count; i++) {
                PrefabInfo info = options[i];
                PrefabAI prefabAI = info.GetAI();
                if (prefabAI.WorksAsNet()) {
                    var service = info.GetService();
                    // Canals are Beautification nets matched by their category string.
                    if(service == ItemClass.Service.Beautification && info.category == "LandscapingWaterStructures") {
                        if(isTitleChosen) {
                            isTitleChosen = false;
                            AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_CANALS"));
                        }
                        AddUnlockItem(kUnlockItemTemplate, info);
                    }
                }
            }

            isTitleChosen = true;
            for (int i = 0; i < options.Count; i++) {
                PrefabInfo info = options[i];
                PrefabAI prefabAI = info.GetAI();
                if (prefabAI.WorksAsNet()) {
                    var service = info.GetService();
                    // Fences are matched by editorCategory rather than category.
                    if (service == ItemClass.Service.Beautification && info.editorCategory == "LandscapingFences") {
                        if(isTitleChosen) {
                            isTitleChosen = false;
                            AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_FENCES"));
                        }
                        AddUnlockItem(kUnlockItemTemplate, info);
                    }
                }
            }
            
            isTitleChosen = true;
            for(int i = 0; i < options.Count; i++) {
                PrefabInfo info = options[i];
                PrefabAI prefabAI = info.GetAI();
                // Buildings are anything whose AI works as a building and has a service other than
                // None.
                if(prefabAI.WorksAsBuilding()) {
                    var service = info.GetService();
                    if(service != ItemClass.Service.None) {
                        if(isTitleChosen) {
                            isTitleChosen = false;
                            AddUnlockTitle(kUnlockTitleTemplate, Locale.Get("UNLOCK_BUILDINGS"));
                        }
                        AddUnlockItem(kUnlockItemTemplate, info);
                    }
                }
            }

            // The navigation buttons follow the can... properties, so they match the milestone
            // just shown.
            m_NextMilestoneButton.isEnabled = canNextMilestone;
            m_PrevMilestoneButton.isEnabled = canPreviousMilestone;
        }
    }


    /// <summary>
    /// Adds a section heading label, cloned from the title template, to the milestone list.
    /// </summary>
    private void AddUnlockTitle(string template, string title) {
        GameObject item = UITemplateManager.GetAsGameObject(template);
        item.name = name;
        UILabel attached = m_MilestoneContainer.AttachUIComponent(item) as UILabel;
        attached.text = title;
    }

    /// <summary>
    /// Builds a monument card in the monuments container and stores its milestone in objectUserData
    /// for RefreshMonumentsStatus. Requirement rows are visible only once the category milestone
    /// topLevelInfo is unlocked; otherwise the label shows the hidden-requirements text. No card is
    /// made when the monument has no milestone.
    /// </summary>
    void AddUnlockMonument(string template, string name, UITextureAtlas atlas, string thumbnail, string group, MilestoneInfo info, string tooltip, MilestoneInfo topLevelInfo) {
        if(info == null) {
            return;
        }
        GameObject item = UITemplateManager.GetAsGameObject(template);
        item.name = name;
        UIPanel panel = m_MonumentsContainer.AttachUIComponent(item) as UIPanel;
        panel.objectUserData = info;
        if(tooltip != null) {
            panel.tooltip = tooltip;
        }
        UILabel title = panel.Find<UILabel>("Name");
        UISprite service = panel.Find<UISprite>("Service");
        UISprite thumb = panel.Find<UISprite>("Thumbnail");
        UILabel description = panel.Find<UILabel>("Description");
        UIComponent require = panel.Find("Requirements");
        bool monumentUnlocked = IsUnlocked(topLevelInfo);
        require.isVisible = monumentUnlocked;
        panel.Find<UILabel>("ReqLabel").text = Locale.Get(require.isVisible ? "UNLOCK_REQUIREMENTS" : "UNLOCK_REQUIREMENTS_HIDDEN");

        // Whenever the requirements box refits to its children, the whole card refits vertically
        // around it with a padding value of 10.
        require.eventFitChildren += () => { panel.FitChildrenVertically(10); };

        FastList<MilestoneInfo.ProgressInfo> subRequirements;

        MilestoneInfo.ProgressInfo requirement = info.GetLocalizedProgress(out subRequirements);
        bool passed = info.IsPassed();

        // A milestone with no sub-requirements gets one row from its main progress; otherwise
        // there is one row per sub-requirement, named with its index. RefreshMonumentsStatus reads
        // rows back by the same positions (row 0, or row j), so the two must stay in step.
        if (subRequirements.m_size == 0) {
            GameObject requirementInserter = UITemplateManager.GetAsGameObject(kMonumentRequirementTemplate);
            requirementInserter.name = name + "Requirements";
            UIComponent comp = require.AttachUIComponent(requirementInserter);
            UILabel reqDesc = comp.Find<UILabel>("ReqDesc");
            UICheckBox reqPas = comp.Find<UICheckBox>("ReqPassed");
            UILabel reqProgT = comp.Find<UILabel>("ReqProgressText");
            UIProgressBar reqProg = comp.Find<UIProgressBar>("ReqProgress");
            reqDesc.text = requirement.m_description;
            reqPas.isChecked = passed;
            reqProgT.text = requirement.m_progress;
            // The bar and its text appear only for unpassed counting requirements. A max of 1 is a
            // yes/no condition and stays hidden, while a max of, say, 500 shows a bar from m_min
            // to 500.
            reqProg.isVisible = reqProgT.isVisible = !passed && !Mathf.Approximately(requirement.m_max, 1f) && requirement.m_max > 1f;
            reqProg.minValue = requirement.m_min;
            reqProg.maxValue = requirement.m_max;
            reqProg.value = requirement.m_current;
            comp.FitChildrenVertically();
        } else {
            for (int i = 0; i < subRequirements.m_size; i++) {
                GameObject requirementInserter = UITemplateManager.GetAsGameObject(kMonumentRequirementTemplate);
                requirementInserter.name = name + "Requirements" + i;
                UIComponent comp = require.AttachUIComponent(requirementInserter);
                UILabel reqDesc = comp.Find<UILabel>("ReqDesc");
                UICheckBox reqPas = comp.Find<UICheckBox>("ReqPassed");
                UILabel reqProgT = comp.Find<UILabel>("ReqProgressText");
                UIProgressBar reqProg = comp.Find<UIProgressBar>("ReqProgress");
                reqDesc.text = subRequirements[i].m_description;
                // A passed milestone ticks every row, even when a sub-requirement reports itself
                // unpassed.
                reqPas.isChecked = passed || subRequirements[i].m_passed;
                reqProgT.text = subRequirements[i].m_progress;
                reqProg.isVisible = reqProgT.isVisible = !passed && !Mathf.Approximately(subRequirements[i].m_max, 1f) && subRequirements[i].m_max > 1f;
                reqProg.minValue = subRequirements[i].m_min;
                reqProg.maxValue = subRequirements[i].m_max;
                reqProg.value = subRequirements[i].m_current;
                comp.FitChildrenVertically();
            }
        }

        // Title and description come from Locale, keyed by the prefab name.
        title.text = Locale.Get("BUILDING_TITLE", name);
        description.text = Locale.Get("BUILDING_DESC", name);
        if(service != null) {
            service.spriteName = group;
        }
        // The prefab's atlas is used only when it contains the thumbnail. A missing or empty
        // thumbnail falls back to "ThumbnailBuildingDefault" from whatever atlas the sprite has.
        if(atlas != null && atlas[thumbnail] != null && !string.IsNullOrEmpty(thumbnail)) {
            thumb.atlas = atlas;
        }
        if(string.IsNullOrEmpty(thumbnail) || thumb.atlas[thumbnail] == null) {
            thumbnail = "ThumbnailBuildingDefault";
        }
        thumb.spriteName = thumbnail;
    }

    /// <summary>
    /// Builds a wonder card with one checkbox per sub-requirement, using the icon of each
    /// sub-requirement's first prefab. That prefab is stored in the checkbox's objectUserData, so
    /// RefreshWondersStatus can find it with FindCheckbox. Checkboxes whose sub-requirement has no
    /// prefab carry no user data and are not updated afterwards.
    /// </summary>
    void AddUnlockWonder(string template, string name, UITextureAtlas atlas, string thumbnail, string group, MilestoneInfo info, string tooltip) {
        if(info == null) {
            return;
        }
        GameObject item = UITemplateManager.GetAsGameObject(template);
        item.name = name;
        UIPanel panel = m_WondersContainer.AttachUIComponent(item) as UIPanel;
        if(tooltip != null) {
            panel.tooltip = tooltip;
        }
        panel.objectUserData = info;
        UILabel title = panel.Find<UILabel>("Name");
        UILabel description = panel.Find<UILabel>("Description");
        UISprite service = panel.Find<UISprite>("Service");
        UISprite thumb = panel.Find<UISprite>("Thumbnail");
        UIPanel requirementPanel = panel.Find<UIPanel>("Requirements");

        FastList<MilestoneInfo.ProgressInfo> subRequirements;
        MilestoneInfo.ProgressInfo requirement = info.GetLocalizedProgress(out subRequirements);

        title.text = Locale.Get("BUILDING_TITLE", name);
        description.text = Locale.Get("BUILDING_DESC", name);
        if(service != null) {
            service.spriteName = group;
        }
        if(atlas != null && atlas[thumbnail] != null && !string.IsNullOrEmpty(thumbnail)) {
            thumb.atlas = atlas;
        }
        if(string.IsNullOrEmpty(thumbnail) || thumb.atlas[thumbnail] == null) {
            thumbnail = "ThumbnailBuildingDefault";
        }
        thumb.spriteName = thumbnail;
        for (int i = 0; i < subRequirements.m_size; i++) {
            GameObject requirementInserter = UITemplateManager.GetAsGameObject(kWonderRequirementTemplate);
            requirementInserter.name = name + "Requirements" + i;
            UICheckBox comp = requirementPanel.AttachUIComponent(requirementInserter) as UICheckBox;
            UISprite icon = comp.Find<UISprite>("Sprite");
            // The initial tick state; RefreshWondersStatus keeps it current while the wonders page
            // is visible.
            comp.isChecked = subRequirements[i].m_passed;
            if(subRequirements[i].m_prefabs.m_size > 0) {
                PrefabInfo prefab = subRequirements[i].m_prefabs[0];
                if(prefab != null) {
                    comp.objectUserData = prefab;
                    icon.atlas = prefab.m_Atlas;
                    icon.spriteName = prefab.m_Thumbnail;
                    icon.tooltip = subRequirements[i].m_description;
                }
            }
        }
    }

    /// <summary>
    /// Picks the service icon. Beautification prefabs in a category starting with "Landscaping" get
    /// the landscaping icon, the "FireDepartmentDisaster" category gets the fire department icon,
    /// and everything else gets "ToolbarIcon" plus the service name.
    /// </summary>
    void AddUnlockItem(string template, PrefabInfo prefabInfo) {
        string group;
        if (prefabInfo.GetService() == ItemClass.Service.Beautification && prefabInfo.category != null && prefabInfo.category.StartsWith("Landscaping"))
        {
            group = "ToolbarIconLandscaping";
        }
        else if(prefabInfo.category != null && prefabInfo.category == "FireDepartmentDisaster")
        {
            group = "ToolbarIconFireDepartment";
        }
        else
        {
            group = "ToolbarIcon" + Utils.GetNameByValue<ItemClass.Service>(prefabInfo.GetService(), "Game");
        }
        AddUnlockItem(template, prefabInfo.name, prefabInfo.GetLocalizedTitle(), prefabInfo.m_Atlas, prefabInfo.m_Thumbnail, group, prefabInfo.GetLocalizedDescription());
    }

    /// <summary>
    /// Policy entries use "IconPolicy" plus the policy name, the "POLICIES_DETAIL" string as
    /// tooltip, and the view's default atlas.
    /// </summary>
    void AddUnlockService(string template, PositionData<DistrictPolicies.Policies> policy)
    {
        AddUnlockService(template, policy.enumName, policy.GetLocalizedName(), component.GetUIView().defaultAtlas, "IconPolicy" + policy.enumName, Locale.Get("POLICIES_DETAIL", policy.enumName));
    }

    /// <summary>
    /// Policy types share the generic policies toolbar icon; only the name and the
    /// "POLICYTYPE_DESC" tooltip differ.
    /// </summary>
    void AddUnlockService(string template, PositionData<DistrictPolicies.Types> type)
    {
        AddUnlockService(template, type.enumName, type.GetLocalizedName(), component.GetUIView().defaultAtlas, "ToolbarIconPolicies", Locale.Get("POLICYTYPE_DESC", type.enumName));
    }

    /// <summary>
    /// Concerts uses "FeatureMonumentLevel2"; every other feature uses "Feature" plus its name.
    /// </summary>
    void AddUnlockService(string template, PositionData<UnlockManager.Feature> feature)
    {
        string featureIcon;
        if(feature.enumValue == UnlockManager.Feature.Concerts) {
            featureIcon = "FeatureMonumentLevel2";
        } else {
            featureIcon = "Feature" + feature.enumName;
        }
        AddUnlockService(template, feature.enumName, feature.GetLocalizedName(), component.GetUIView().defaultAtlas, featureIcon, Locale.Get("FEATURES_DESC", feature.enumName));
    }

    /// <summary>
    /// Services use "ToolbarIcon" plus their name, except Garbage without the Industry DLC, which
    /// switches to the "OldToolbarIcon" variant.
    /// </summary>
    void AddUnlockService(string template, PositionData<ItemClass.Service> service) {
        string spriteName = "ToolbarIcon" + service.enumName;

        if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC) && service.enumValue == ItemClass.Service.Garbage)
        {
            spriteName = "OldToolbarIcon" + service.enumName;
        }
        
        AddUnlockService(template, service.enumName, service.GetLocalizedName(), component.GetUIView().defaultAtlas, spriteName, Locale.Get("SERVICE_DESC", service.enumName));
    }

    /// <summary>
    /// Transport sub-services use "SubBarPublicTransport" plus their name as the thumbnail.
    /// </summary>
    void AddUnlockService(string template, PositionData<ItemClass.SubService> service) {
        AddUnlockService(template, service.enumName, service.GetLocalizedName(), component.GetUIView().defaultAtlas, "SubBarPublicTransport" + service.enumName, Locale.Get("SUBSERVICE_DESC", service.enumName));
    }

    /// <summary>
    /// Generic prefab or zone card in the milestone list. The same garbage icon swap as in the
    /// service overload is applied here, so garbage building cards match the garbage service entry.
    /// The thumbnail follows the same atlas check and default fallback as the monument and wonder
    /// cards.
    /// </summary>
    void AddUnlockItem(string template, string name, string localizedName, UITextureAtlas atlas, string thumbnail, string group, string tooltip) {
        GameObject item = UITemplateManager.GetAsGameObject(template);
        item.name = name;
        UIPanel panel = m_MilestoneContainer.AttachUIComponent(item) as UIPanel;
        if(tooltip != null) {
            panel.tooltip = tooltip;
        }
        UILabel title = panel.Find<UILabel>("Name");
        UISprite service = panel.Find<UISprite>("Service");
        UISprite thumb = panel.Find<UISprite>("Thumbnail");
        title.text = localizedName;

        if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC) && group == "ToolbarIconGarbage")
        {
            group = "OldToolbarIconGarbage";
        }

        if(service != null) {
            service.spriteName = group;
        }

        if(atlas != null && atlas[thumbnail] != null && !string.IsNullOrEmpty(thumbnail)) {
            thumb.atlas = atlas;
        }

        if (string.IsNullOrEmpty(thumbnail) || thumb.atlas[thumbnail] == null) {
            thumbnail = "ThumbnailBuildingDefault";
        }

        thumb.spriteName = thumbnail;
    }

    /// <summary>
    /// Like AddUnlockItem, but with no service icon and no default thumbnail. The sprite name is
    /// set even when the atlas lacks it, and the sprite is resized to the atlas sprite's pixel size
    /// only when that sprite exists.
    /// </summary>
    void AddUnlockService(string template, string name, string localizedName, UITextureAtlas atlas, string thumbnail, string tooltip) {
        GameObject item = UITemplateManager.GetAsGameObject(template);
        item.name = name;
        UIPanel panel = m_MilestoneContainer.AttachUIComponent(item) as UIPanel;
        if(tooltip != null) {
            panel.tooltip = tooltip;
        }
        UILabel title = panel.Find<UILabel>("Name");
        UISprite thumb = panel.Find<UISprite>("Thumbnail");
        title.text = localizedName;
        if(atlas != null && atlas[thumbnail] != null && !string.IsNullOrEmpty(thumbnail)) {
            thumb.atlas = atlas;
        }
        thumb.spriteName = thumbnail;
        var spriteInfo = thumb.atlas[thumbnail];
        if(spriteInfo != null) {
            thumb.size = thumb.atlas[thumbnail].pixelSize;
        }
    }

    /// <summary>
    /// Population read from entry 0 of the district buffer, with its unsigned final count cast to
    /// int; 0 when there is no DistrictManager.
    /// </summary>
    public int population {
        get {
            if(Singleton<DistrictManager>.exists) {
                return (int)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_populationData.m_finalCount;
            } else {
                return 0;
            }
        }
    }

    /// <summary>
    /// While visible, each frame keeps the fireworks queued just under the congrats image,
    /// refreshes the progress bars of the browsed milestone and the current category, and updates
    /// the monument and wonder checkmarks. Because progress is read every frame, the bars follow
    /// the city without needing an event.
    /// </summary>
    void Update() {
        if(component.isVisible) {
            if (m_Fireworks.isPlaying)
            {
                SetFireWorksRenderQueue(m_Congrats.renderMaterial.renderQueue - m_RenderQueueOffset);
            }
            if(m_CurrentMilestone != null) {
                MilestoneInfo.ProgressInfo progress = m_CurrentMilestone.GetLocalizedProgress();
                m_MilestoneProgressText.text = (progress.m_progress ?? "Progress missing");
                m_MilestoneProgress.minValue = progress.m_min;
                m_MilestoneProgress.maxValue = progress.m_max;
                m_MilestoneProgress.value = progress.m_current;
            }
            // The category bar is touched only after CacheLoadedAssets has set an index.
            if(m_CurrentMonumentCategory != -1)
            {
                if (m_MonumentsCategoryMilestoneInfo[m_CurrentMonumentCategory] != null)
                {
                    MilestoneInfo.ProgressInfo progress = m_MonumentsCategoryMilestoneInfo[m_CurrentMonumentCategory].GetLocalizedProgress();
                    m_MonumentProgressText.text = (progress.m_progress ?? "Progress missing");
                    m_MonumentProgress.minValue = progress.m_min;
                    m_MonumentProgress.maxValue = progress.m_max;
                    m_MonumentProgress.value = progress.m_current;
                }
                else
                {
                    // Without a category milestone the bar shows as full (value 1 on a 0 to 1
                    // range) with no text.
                    m_MonumentProgressText.text = string.Empty;
                    m_MonumentProgress.minValue = 0;
                    m_MonumentProgress.maxValue = 1;
                    m_MonumentProgress.value = 1;
                }
                // Whether the current category is unlocked decides if requirement rows are visible
                // on its cards.
                RefreshMonumentsStatus(IsUnlocked(m_MonumentsCategoryMilestoneInfo[m_CurrentMonumentCategory]));
            }
            RefreshWondersStatus();
        }

        if (m_UnlockButtonProgress != null)
        {
            m_UnlockButtonProgress.fillAmount = milestoneProgress;
        }
    }

    /// <summary>
    /// Returns the first component whose user data is exactly search (reference equality), cast to
    /// UICheckBox. It returns null when nothing matches or the match is not a checkbox.
    /// </summary>
    UICheckBox FindCheckbox(IList<UIComponent> components, PrefabInfo search) {
        for(int i = 0; i < components.Count; i++) {
            if(object.ReferenceEquals(components[i].objectUserData, search)) {
                return components[i] as UICheckBox;
            }
        }
        return null;
    }

    /// <summary>
    /// Updates monument cards in place instead of rebuilding them, and only while their container
    /// is visible. Progress visibility changes and refits happen only when the pass state flips: a
    /// row whose bar is showing hides it and refits once when passed, and is then left alone on
    /// later frames.
    /// </summary>
    void RefreshMonumentsStatus(bool unlocked) {
        if(m_MonumentsContainer.isVisible) {
            for (int i = 0; i < m_MonumentsContainer.childCount; i++)
            {
                UIComponent current = m_MonumentsContainer.components[i];
                // Cards hidden inside the scroll view are skipped, which keeps per-frame work to
                // the visible ones.
                if (current.IsVisibleInParent())
                {
                    MilestoneInfo info = current.objectUserData as MilestoneInfo;
                    UIComponent require = current.Find("Requirements");
                    current.Find<UILabel>("ReqLabel").text = Locale.Get(unlocked ? "UNLOCK_REQUIREMENTS" : "UNLOCK_REQUIREMENTS_HIDDEN");
                    require.isVisible = unlocked;
                    // Lock icon, ticks and progress are refreshed only on cards whose requirements
                    // are shown.
                    if (require.isVisible)
                    {
                        UISprite panel = current.Find<UISprite>("LockIcon");

                        FastList<MilestoneInfo.ProgressInfo> subRequirements;
                        MilestoneInfo.ProgressInfo requirement = info.GetLocalizedProgress(out subRequirements);
                        bool passed = info.IsPassed();
                        panel.isVisible = !passed;

                        if (subRequirements.m_size == 0)
                        {
                            // Assumes the single row created by AddUnlockMonument when there are
                            // no sub-requirements.
                            UIComponent comp = require.components[0];
                            comp.Find<UICheckBox>("ReqPassed").isChecked = passed;
                            UILabel reqProgT = comp.Find<UILabel>("ReqProgressText");
                            reqProgT.text = requirement.m_progress;
                            UIProgressBar reqProg = comp.Find<UIProgressBar>("ReqProgress");
                            reqProg.value = requirement.m_current;
                            if (reqProg.isVisible && passed)
                            {
                                reqProgT.isVisible = reqProg.isVisible = false;
                                comp.FitChildrenVertically();
                            }
                            else if (!reqProg.isVisible && !passed)
                            {
                                reqProgT.isVisible = reqProg.isVisible = true;
                                comp.FitChildrenVertically();
                            }
                        }
                        else
                        {
                            for (int j = 0; j < subRequirements.m_size; j++)
                            {
                                UIComponent comp = require.components[j];
                                comp.Find<UICheckBox>("ReqPassed").isChecked = passed || subRequirements[j].m_passed;
                                UILabel reqProgT = comp.Find<UILabel>("ReqProgressText");
                                reqProgT.text = subRequirements[j].m_progress;
                                UIProgressBar reqProg = comp.Find<UIProgressBar>("ReqProgress");
                                reqProg.value = subRequirements[j].m_current;
                                // A row hides its bar when either the sub-requirement or the whole
                                // milestone has passed, and shows it again only when neither has.
                                if (reqProg.isVisible && (subRequirements[j].m_passed || passed))
                                {
                                    reqProgT.isVisible = reqProg.isVisible = false;
                                    comp.FitChildrenVertically();
                                }
                                else if (!reqProg.isVisible && !subRequirements[j].m_passed && !passed)
                                {
                                    reqProgT.isVisible = reqProg.isVisible = true;
                                    comp.FitChildrenVertically();
                                }
                            }
                        }
                    }
                }
            }
            // Monument navigation buttons are updated here, while the container is visible, rather
            // than at category change.
            m_NextMonumentButton.isEnabled = canNextMonumentCategory;
            m_PrevMonumentButton.isEnabled = canPreviousMonumentCategory;
        }
    }

    /// <summary>
    /// Fills the achievements list, reusing existing panels by index and creating new ones only
    /// when the platform reports more achievements than there are panels; surplus panels are kept.
    /// The tab is hidden when the platform service is not active. On GOG, unearned icons are drawn
    /// almost transparent at 0.075 opacity.
    /// </summary>
    void RefreshAchievements() {
        bool active = PlatformService.active;
        m_AchievementsTab.isVisible = active;
        if(active) {
            var achievements = PlatformService.achievements;
            int index = 0;
            foreach(Achievement achievement in achievements) {
                UIPanel panel;
                if(m_AchievementsContainer.childCount > index) {
                    panel = m_AchievementsContainer.components[index] as UIPanel;
                } else {
                    GameObject item = UITemplateManager.GetAsGameObject(kUnlockAchievementTemplate);
                    item.name = name;
                    panel = m_AchievementsContainer.AttachUIComponent(item) as UIPanel;
                }
                panel.Find<UILabel>("Name").text = Locale.Get("ACH_TITLE", achievement.id);
                panel.Find<UILabel>("Description").text = Locale.Get("ACH_DESC", achievement.id);
                UITextureSprite thumb = panel.Find<UITextureSprite>("Image");
                thumb.texture = achievement.icon;
                
                if (PlatformService.platformType == PlatformType.GOG && !achievement.achieved) {
                    thumb.opacity = 0.075f;
                } else {
                    thumb.opacity = 1f;
                }
                index++;
            }
        }
    }

    /// <summary>
    /// Updates wonder cards while their container is visible. The lock icon follows the main
    /// requirement, and each sub-requirement's checkbox is found through its first prefab.
    /// </summary>
    void RefreshWondersStatus() {
        if(m_WondersContainer.isVisible) {
            for (int i = 0; i < m_WondersContainer.childCount; i++)
            {
                UIComponent current = m_WondersContainer.components[i];
                if (current.IsVisibleInParent())
                {
                    MilestoneInfo info = current.objectUserData as MilestoneInfo;
                    UIPanel panel = current.Find<UIPanel>("Requirements");
                    UISprite icon = current.Find<UISprite>("LockIcon");
                    FastList<MilestoneInfo.ProgressInfo> subRequirements;
                    MilestoneInfo.ProgressInfo requirement = info.GetLocalizedProgress(out subRequirements);
                    // The icon uses the main requirement's own pass flag, while the checkboxes
                    // below use each sub-requirement's flag.
                    icon.isVisible = !requirement.m_passed;
                    for (int j = 0; j < subRequirements.m_size; j++)
                    {
                        if (subRequirements[j].m_prefabs.m_size > 0)
                        {
                            PrefabInfo prefab = subRequirements[j].m_prefabs[0];
                            if (prefab != null)
                            {
                                UICheckBox check = FindCheckbox(panel.components, prefab);
                                if (check != null)
                                {
                                    check.isChecked = subRequirements[j].m_passed;
                                }
                            }
                        }
                    }
                }
            }
        }
    }


    /// <summary>
    /// Applies one render queue to every cached firework material.
    /// </summary>
    void SetFireWorksRenderQueue(int rdrq)
    {
        for (int i = 0; i < m_FireworkMaterials.Length; i++)
        {
            m_FireworkMaterials[i].renderQueue = rdrq;
        }
    }

    /// <summary>
    /// Opens the panel as a modal milestone celebration. It switches from the camera tool to the
    /// default tool, hides the tutorial, selects the milestone just reached, and pauses the
    /// simulation through a queued simulation action. The modal is pushed only once; m_IsModal
    /// blocks a second push until PopModal runs. Position, size and opacity are set directly to
    /// their resting values, so no show animation plays.
    /// </summary>
    public UIComponent ShowModal() {
        if (ToolsModifierControl.GetCurrentTool<CameraTool>() != null)
        {
            ToolsModifierControl.SetTool<DefaultTool>();
        }
        TutorialPanel.Hide();
        this.SetCurrentMilestone(true);
        if (this.component.isVisible)
        {
            this.component.Hide();
        }
        if (Singleton<SimulationManager>.exists)
        {
            // The pause is set through AddAction on the SimulationManager rather than assigned
            // here; Hide releases it the same way.
            Singleton<SimulationManager>.instance.AddAction(delegate
            {
                Singleton<SimulationManager>.instance.ForcedSimulationPaused = true;
            });
        }
        Cursor.visible = true;
        Cursor.lockState = CursorLockMode.None;
        // Always opens on the first tab, whatever tab was selected before.
        this.m_Tabstrip.selectedIndex = 0;
        this.m_Congrats.Show();
        this.SetFireWorksRenderQueue(this.m_Congrats.renderMaterial.renderQueue - this.m_RenderQueueOffset);
        this.m_Fireworks.Play(); component.Show(true);
        component.Focus();
        if (!this.m_IsModal)
        {
            // The shared modal backdrop is fitted and faded in (0 to 1 over 0.7) only when no
            // other modal input is active. In either case it is placed one z step below this
            // panel. The animation key is the same one Hide uses for the fade-out.
            UIComponent uicomponent = UIView.GetAView().panelsLibraryModalEffect;
            if (uicomponent != null)
            {
                uicomponent.FitTo(null);
                if (!UIView.HasModalInput())
                {
                    uicomponent.Show(false);
                    ValueAnimator.Animate("ModalEffect67419", delegate (float val)
                    {
                        uicomponent.opacity = val;
                    }, new AnimatedFloat(0f, 1f, 0.7f, EasingType.CubicEaseOut));
                }
                uicomponent.zOrder = this.component.zOrder - 1;
            }
            // The PopModal callback clears m_IsModal when this panel is removed from the modal
            // stack.
            UIView.PushModal(this.component, new UIView.ModalPoppedCallback(this.PopModal));
            this.m_IsModal = true;
        }
        base.transform.position = this.m_StartPosition;
        this.component.size = this.m_StartSize;
        this.component.opacity = 1f;
        return this.component;
    }

    void PopModal(UIComponent comp)
    {
        this.m_IsModal = false;
    }

    /// <summary>
    /// Regular open. It runs when the panel is hidden, or visible with opacity not at 1, so a click
    /// during Hide's fade reopens it. It clears leftover celebration visuals, grows the panel from
    /// the trigger button's position and size to the start values, and disables the
    /// milestones-not-used guide through a simulation action.
    /// </summary>
    public UIComponent Show() {
        if(component.opacity != 1 && component.isVisible || !component.isVisible) {
            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;
            m_Congrats.Hide();
            m_Fireworks.Stop();
            component.Show(true);
            component.Focus();

            // Uses the "UnlockingPanel" key, the same one Hide uses, and lerps from the button at
            // 0 to the start values at 1.
            ValueAnimator.Animate("UnlockingPanel", (float val) => {
                transform.position = Vector3.Lerp(m_Trigger.transform.position, m_StartPosition, val);
                component.size = Vector2.Lerp(m_Trigger.size, m_StartSize, val);
                component.opacity = val;
            }, new AnimatedFloat(0f, 1f, m_ShowHideTime));

            if(Singleton<UnlockManager>.exists) {
                var guide = Singleton<UnlockManager>.instance.m_milestonesNotUsedGuide;
                // The guide is disabled only once; after that m_disabled keeps later shows from
                // queuing the action again.
                if(guide != null && !guide.m_disabled) {
                    Singleton<SimulationManager>.instance.AddAction(() => { guide.Disable(); });
                }
            }
        }
        return component;
    }

    public bool isVisible {
        get {
            return component.isVisible;
        }
    }

    /// <summary>
    /// Stops the fireworks and releases the forced pause. After a modal, it also sets speed 1 when
    /// the player has not paused the game. The panel then animates back into the trigger button.
    /// Only in the animation's completion callback is the modal popped and the backdrop faded out;
    /// if another modal is still active, the backdrop moves under that one instead. Calling it on a
    /// hidden panel only stops the fireworks.
    /// </summary>
    public UIComponent Hide() {
        m_Fireworks.Stop();
        if(component.isVisible) {
            if(Singleton<SimulationManager>.exists) {
                if (m_IsModal)
                {
                    Singleton<SimulationManager>.instance.AddAction(() =>
                    {
                        Singleton<SimulationManager>.instance.ForcedSimulationPaused = false;
                        if (!Singleton<SimulationManager>.instance.SimulationPaused)
                        {
                            Singleton<SimulationManager>.instance.SelectedSimulationSpeed = 1;
                        }
                    });
                }
                else
                {
                    Singleton<SimulationManager>.instance.AddAction(() => { Singleton<SimulationManager>.instance.ForcedSimulationPaused = false; });
                }
            }

            // Same lerp as Show, run from 1 to 0, so the panel shrinks toward the button while
            // fading out.
            ValueAnimator.Animate("UnlockingPanel", (float val) => {
                transform.position = Vector3.Lerp(m_Trigger.transform.position, m_StartPosition, val);
                component.size = Vector2.Lerp(m_Trigger.size, m_StartSize, val);
                component.opacity = val;
            }, new AnimatedFloat(1f, 0f, m_ShowHideTime), () => {
                if (m_IsModal)
                {
                    UIView.PopModal();
                    UIComponent uicomponent = UIView.GetAView().panelsLibraryModalEffect;
                    if (uicomponent != null)
                    {
                        if (!UIView.HasModalInput())
                        {
                            ValueAnimator.Animate("ModalEffect67419", delegate (float val)
                            {
                                uicomponent.opacity = val;
                            }, new AnimatedFloat(1f, 0f, 0.7f, EasingType.CubicEaseOut), delegate ()
                            {
                                uicomponent.Hide();
                            });
                        }
                        else
                        {
                            uicomponent.zOrder = UIView.GetModalComponent().zOrder - 1;
                        }
                    }
                }
                // The panel is actually hidden only after the shrink animation ends.
                component.Hide();
            });
        }
        return component;
    }

    /// <summary>
    /// Progress of the UnlockManager's current milestone, not the one being browsed. It is 1 when
    /// there is no manager or no current milestone, so the toolbar fill reads as complete.
    /// </summary>
    public float milestoneProgress {
        get {
            if(Singleton<UnlockManager>.exists) {
                MilestoneInfo info = Singleton<UnlockManager>.instance.GetCurrentMilestone();
                if(info != null) {
                    return info.GetProgress();
                }
            }
            return 1f;
        }
    }
    
    /// <summary>
    /// Escape closes the panel. p.Use marks the event as handled, so handlers that check p.used
    /// ignore it.
    /// </summary>
    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p) {
        if (!p.used && p.keycode == KeyCode.Escape) {
            OnClosed();
            p.Use();
        }
    }

    /// <summary>
    /// Closing always goes through Hide, so the pause and modal state are released along with the
    /// panel.
    /// </summary>
    public void OnClosed() {
        Hide();
    }
}
