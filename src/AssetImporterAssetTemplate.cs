/*
 * Lists loaded game prefabs as templates in tabs grouped by service, lets the user pick one, and
 * hands the choice on. RefreshWithFilter stops any running refresh and starts one of two
 * coroutines. Each coroutine clears the template instances, collects and sorts the matching
 * prefabs, adds one tab per service or zoning sub-service, and fills each tab with item components
 * over several frames while a sprite spins. OnClick stores the clicked item in m_Selected and
 * m_SelectedPrefabInfo and enables Continue or Select. The Continue, Select, Cancel and Back
 * handlers and the Escape and Return keys then act on that shared selection. The search text hides
 * items in the current tab whose localized title does not contain it.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

/// <summary>
/// Template picker step of the importer. The selection state shared by all handlers is the item
/// button in m_Selected and its prefab in m_SelectedPrefabInfo. Reset clears both, and OnClick sets
/// both.
/// </summary>
public class AssetImporterAssetTemplate : AssetImporterPanelBase
{
    #region PUBLIC

    public delegate void ReferenceCallbackDelegate(PrefabInfo reference);
    /// <summary>
    /// Invoked by OnSelect with the current selection and by OnCancel with null, so a receiver must
    /// treat null as "no template chosen".
    /// </summary>
    public AssetImporterAssetTemplate.ReferenceCallbackDelegate ReferenceCallback;

    /// <summary>
    /// Picks which loaded prefabs a refresh lists. Buildings goes to RefreshBuildingsCoroutine and
    /// every other value to RefreshCoroutine. CustomProps and CustomTrees load the same lists as
    /// Props and Trees, but non-custom entries keep Service.None rather than their own service.
    /// Nothing yields an empty list, so every tab is created and then hidden.
    /// </summary>
    public enum Filter
    {
        Buildings,
        Vehicles,
        Citizens,
        CarTrailers,
        TrainCars,
        TramTrailer,
        HelicopterTrailer,
        Props,
        Trees,
        CustomProps,
        CustomTrees,
        Roads,
        Pillars,
        LaneProps,
        Nothing
    }

    /// <summary>
    /// NoPreview is the only mode that makes hasPreview false. Reset always returns the mode to
    /// Default.
    /// </summary>
    public enum TemplateMode
    {
        Default,
        NoPreview
    }

    /// <summary>
    /// Played by OnClick for a button selection, and only when an AudioManager exists and this clip
    /// is assigned.
    /// </summary>
    public AudioClip m_SelectionSound;
    /// <summary>
    /// Degrees per second for the loading sprite's spin in Update, scaled by the frame time. At 60
    /// frames per second, 280 gives about 4.7 degrees per frame.
    /// </summary>
    public float m_RotationSpeed = 280f;

    public BuildingInfoSub m_BuildingSubMeshTemplate;
    public VehicleInfoSub m_VehicleSubMeshTemplate;

    #endregion

    #region PRIVATE

    /// <summary>
    /// Names of the UITemplateManager templates that the refresh coroutines instantiate. The item
    /// template is used once per listed prefab, the group template once per tab button, the
    /// container template once per tab page, and the separator template once before the first
    /// zoning tab. CleanPanel clears the instances of all four.
    /// </summary>
    private static readonly string kImporterItemTemplate = "ImporterItemTemplate";
    private static readonly string kImporterContainerTemplate = "ImporterTabPanelTemplate";
    private static readonly string kImporterGroupTemplate = "ImporterGroupTemplate";
    private static readonly string kImporterGroupSeparatorTemplate = "ImporterGroupSeparatorTemplate";

    /// <summary>
    /// Ordered service list built once for the type. Each refresh walks it in this order, so tab
    /// order follows it, except for the trailing Wonders tab.
    /// </summary>
    private static readonly PositionData<ItemClass.Service>[] kServices = Utils.GetOrderedEnumData<ItemClass.Service>("AssetImporter");

    /// <summary>
    /// Awake looks each control up by its child name. Most handlers test for null before using one.
    /// </summary>
    private UIButton m_ContinueButton;
    private UIButton m_BackButton;
    private UIButton m_SelectButton;
    private UIButton m_CancelButton;
    private UITabstrip m_Groups;
    private UISprite m_LoadingProgress;
    private UICheckBox m_UseExistingDecoration;
    private UITextField m_Search;

    /// <summary>
    /// The item button drawn as selected. ShowSelection keeps it in the Focused state, and OnClick
    /// returns the previous one to Normal.
    /// </summary>
    protected UIButton m_Selected;
    protected PrefabInfo m_SelectedPrefabInfo;

    protected TemplateMode m_TemplateMode;

    /// <summary>
    /// Set once LoadingManager reports loading complete. Until then Update returns before
    /// ShowSelection, and once set it stays set.
    /// </summary>
    private bool m_Initialized;

    public TemplateMode templateMode
    {
        get
        {
            return m_TemplateMode;
        }

        internal set
        {
            m_TemplateMode = value;
        }
    }

    /// <summary>
    /// False only in NoPreview mode.
    /// </summary>
    public bool hasPreview
    {
        get
        {
            return m_TemplateMode != TemplateMode.NoPreview;
        }
    }

    public PrefabInfo selectedPrefabInfo
    {
        get
        {
            return m_SelectedPrefabInfo;
        }

        internal set
        {
            m_SelectedPrefabInfo = value;
        }
    }

    /// <summary>
    /// Reads the checkbox directly. RefreshBuildingsCoroutine shows it and RefreshCoroutine hides
    /// it, so it is only meaningful after a building refresh.
    /// </summary>
    public bool loadExistingDecoration => m_UseExistingDecoration.isChecked;

    /// <summary>
    /// Clears the selection and disables Continue and Select, so nothing can be confirmed until
    /// another item is clicked. It also empties the search box. Awake and OnBack both call it.
    /// </summary>
    public void Reset()
    {
        m_Selected = null;
        m_SelectedPrefabInfo = null;

        m_TemplateMode = TemplateMode.Default;

        if (m_ContinueButton != null)
        {
            m_ContinueButton.isEnabled = false;
        }
        if (m_SelectButton != null)
        {
            m_SelectButton.isEnabled = false;
        }

        if (m_Search != null)
        {
            m_Search.text = string.Empty;
        }
    }

    #region HANDLE EVENTS

    /// <summary>
    /// Binds the named child controls to their handlers. It ends with Reset, so the buttons start
    /// disabled and the selection starts empty.
    /// </summary>
    private void Awake()
    {
        m_LoadingProgress = Find<UISprite>("ProgressSprite");
        // Stays hidden until a refresh adds its first tab through UpdateProgress.
        m_LoadingProgress.Hide();

        m_Groups = Find<UITabstrip>("Groups");
        if (m_Groups != null)
        {
            // Switching tabs reapplies the current search text to the newly shown tab.
            m_Groups.eventSelectedIndexChanged += OnIndexChanged;
        }

        m_UseExistingDecoration = Find<UICheckBox>("PrevDecoration");

        m_ContinueButton = Find<UIButton>("Continue");
        if (m_ContinueButton != null)
        {
            m_ContinueButton.eventClick += OnContinue;
        }

        m_BackButton = Find<UIButton>("Back");
        if (m_BackButton != null)
        {
            m_BackButton.eventClick += OnBack;
        }

        m_SelectButton = Find<UIButton>("Select");
        if (m_SelectButton != null)
        {
            m_SelectButton.eventClick += OnSelect;
        }

        m_CancelButton = Find<UIButton>("Cancel");
        if (m_CancelButton != null)
        {
            m_CancelButton.eventClick += OnCancel;
        }

        m_Search = Find<UITextField>("Search");
        if (m_Search != null)
        {
            m_Search.eventTextChanged += OnSearchTextChanged;
        }

        Reset();
    }

    private UILabel m_NameTooltip;

    /// <summary>
    /// Looks the tooltip label up across the whole UI view. It makes the label fully transparent
    /// and hidden, and brings it in front of other components.
    /// </summary>
    private void OnEnable()
    {
        m_NameTooltip = UIView.Find<UILabel>("NameTooltip");
        if (m_NameTooltip != null)
        {
            m_NameTooltip.opacity = 0f;
            m_NameTooltip.isVisible = false;
            m_NameTooltip.BringToFront();
        }
    }

    private void OnDisable()
    {
    }

    private void OnSelect(UIComponent comp, UIMouseEventParameter p)
    {
        // Passes the stored prefab, which can be null if nothing was clicked since the last Reset.
        this.ReferenceCallback(m_SelectedPrefabInfo);
    }

    private void OnCancel(UIComponent comp, UIMouseEventParameter p)
    {
        this.ReferenceCallback(null);
    }

    /// <summary>
    /// Only road templates skip the import panel. Any other selection goes on to the owner's asset
    /// import panel.
    /// </summary>
    private void OnContinue(UIComponent comp, UIMouseEventParameter p)
    {
        // Continue to advanced panels for roads (crossings and lanes).
        if (selectedPrefabInfo is NetInfo)
        {
            // Instantiate the template road that user chose and set it to Tool Controller to make it editable for loading and editing its lanes and crossings.
            ToolsModifierControl.toolController.m_editPrefabInfo = AssetEditorRoadUtils.InstantiatePrefab((NetInfo)selectedPrefabInfo);
            // Remember the template in case user wants to re-use its lanes in the custom road.
            ToolsModifierControl.toolController.m_templatePrefabInfo = selectedPrefabInfo;

            // Ends the wizard here. The tool controller now holds both the editable copy and the
            // original template.
            owner.Complete();
        }
        else
        {
            // OnEnter runs before GoTo, so the import panel is prepared before it is shown.
            this.owner.assetImportPanel.OnEnter();
            this.owner.GoTo(this.owner.assetImportPanel);
        }
    }

    private void OnBack(UIComponent comp, UIMouseEventParameter p)
    {
        // Clearing before GoBack means a return to this step starts with no selection and an empty
        // search.
        Reset();

        this.owner.GoBack();
    }

    private void OnSearchTextChanged(UIComponent comp, string search)
    {
        PerformSearch(search);
    }

    /// <summary>
    /// Index -1 is set by each refresh before its tabs exist. That case is skipped, because no tab
    /// page can be looked up for it.
    /// </summary>
    private void OnIndexChanged(UIComponent comp, int i)
    {
        if (i >= 0 && m_Search != null)
        {
            PerformSearch(m_Search.text);
        }
    }

    /// <summary>
    /// Filters the visible tab only. It takes the page at the tabstrip's selected index, finds its
    /// "Container" scroll panel and toggles each child. Every child must carry a PrefabInfo in
    /// objectUserData, as the refresh coroutines set it. The search is trimmed, and an empty result
    /// shows all items. Otherwise the match is a case-insensitive substring test under the current
    /// culture. For example, " park " becomes "park" and matches a title "Parking Lot".
    /// </summary>
    private void PerformSearch(string search)
    {
        var container = (UIPanel)m_Groups.tabContainer.components[m_Groups.selectedIndex];
        var scroll = container.Find<UIScrollablePanel>("Container");

        search = search.Trim();

        foreach (var t in scroll.components)
        {
            if (search == string.Empty)
            {
                t.isVisible = true;
            }
            else
            {
                var title = ((PrefabInfo)t.objectUserData).GetUncheckedLocalizedTitle();
                t.isVisible = title.IndexOf(search, StringComparison.CurrentCultureIgnoreCase) != -1;
            }
        }
    }

    #endregion

    #region CUSTOM ASSET IMPORTER

    /// <summary>
    /// StopAllCoroutines runs first, so a half-finished refresh cannot keep attaching items to tabs
    /// that the new refresh clears. AIType is used only for Buildings.
    /// </summary>
    public void RefreshWithFilter(Filter filter, Type AIType = null)
    {
        StopAllCoroutines();

        switch (filter)
        {
            case Filter.Buildings:
                StartCoroutine(RefreshBuildingsCoroutine(AIType));
                break;

            default:
                StartCoroutine(RefreshCoroutine(filter));
                break;
        }
    }

    /// <summary>
    /// Returns true only for Residential, Commercial, Industrial and Office. For those it fills
    /// subServices with the sub-service tabs to build, which depend on DLC ownership and the
    /// filter. For example, Commercial with both DLC flags owned gives five entries, and with
    /// neither owned gives two. Residential gets the two eco entries when the green flag is owned,
    /// or always for Filter.Vehicles. Industrial always gets five.
    /// </summary>
    private bool IsZoningService(ItemClass.Service service, out ItemClass.SubService[] subServices, Filter filter)
    {
        // Ownership is queried on every call, which happens once per entry of kServices per
        // refresh.
        var ad = SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC);
        var green = SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC);

        var resi = (service == ItemClass.Service.Residential);
        var comm = (service == ItemClass.Service.Commercial);
        var ind = (service == ItemClass.Service.Industrial);
        var office = (service == ItemClass.Service.Office);

        if (resi)
        {
            if (green || (filter == Filter.Vehicles))
            {
                subServices = new[]
                {
                    ItemClass.SubService.ResidentialLow,
                    ItemClass.SubService.ResidentialHigh,
                    ItemClass.SubService.ResidentialLowEco,
                    ItemClass.SubService.ResidentialHighEco
                };
            }
            else
            {
                subServices = new[]
                {
                    ItemClass.SubService.ResidentialLow,
                    ItemClass.SubService.ResidentialHigh
                };
            }
        }
        else if (comm)
        {
            if (ad && green)
            {
                subServices = new[]
                {
                    ItemClass.SubService.CommercialLow,
                    ItemClass.SubService.CommercialHigh,
                    ItemClass.SubService.CommercialLeisure,
                    ItemClass.SubService.CommercialTourist,
                    ItemClass.SubService.CommercialEco,
                };
            }
            else if (ad)
            {
                subServices = new[]
                {
                    ItemClass.SubService.CommercialLow,
                    ItemClass.SubService.CommercialHigh,
                    ItemClass.SubService.CommercialLeisure,
                    ItemClass.SubService.CommercialTourist,
                };
            }
            else if (green)
            {
                subServices = new[]
                {
                    ItemClass.SubService.CommercialLow,
                    ItemClass.SubService.CommercialHigh,
                    ItemClass.SubService.CommercialEco,
                };
            }
            else
            {
                subServices = new[]
                {
                    ItemClass.SubService.CommercialLow,
                    ItemClass.SubService.CommercialHigh
                };
            }
        }
        else if (ind)
        {
            subServices = new[]
            {
                ItemClass.SubService.IndustrialGeneric,
                ItemClass.SubService.IndustrialFarming,
                ItemClass.SubService.IndustrialForestry,
                ItemClass.SubService.IndustrialOil,
                ItemClass.SubService.IndustrialOre
            };
        }
        else if (office)
        {
            if (green)
            {
                subServices = new[]
                {
                    ItemClass.SubService.OfficeGeneric,
                    ItemClass.SubService.OfficeHightech
                };
            }
            else
            {
                subServices = new[]
                {
                    ItemClass.SubService.OfficeGeneric
                };
            }
        }
        else
        {
            // One element holding the zero sub-service. Callers only loop over subServices when
            // the method returns true.
            subServices = new ItemClass.SubService[1];
        }

        return resi || comm || ind || office;
    }

    /// <summary>
    /// Called at the start of both refresh coroutines, before any new tab is added.
    /// </summary>
    public void CleanPanel()
    {
        UITemplateManager.ClearInstances(kImporterItemTemplate);
        UITemplateManager.ClearInstances(kImporterContainerTemplate);
        UITemplateManager.ClearInstances(kImporterGroupTemplate);
        UITemplateManager.ClearInstances(kImporterGroupSeparatorTemplate);
    }

    /// <summary>
    /// Runs after each tab is added. It keeps the spinner visible and in front, and regrows the
    /// tabstrip to cover its buttons.
    /// </summary>
    private void UpdateProgress()
    {
        m_LoadingProgress.Show();
        m_LoadingProgress.BringToFront();

        /* Resize the parent to fit children. */
        FitChildren(m_Groups);
    }

    /// <summary>
    /// Sizes comp to the bounding box of its children, measured from its own origin. Each child
    /// contributes relativePosition plus size. For example, children ending at (72,32) and (40,48)
    /// give (72,48). With no children the size becomes (0,0), and it never goes below zero on
    /// either axis.
    /// </summary>
    private static void FitChildren(UIComponent comp)
    {
        Vector2 minSize;
        minSize.x = 0;
        minSize.y = 0;

        foreach (var component in comp.components)
        {
            var size = component.relativePosition + (Vector3)component.size;

            if (size.x > minSize.x)
            {
                minSize.x = size.x;
            }
            if (size.y > minSize.y)
            {
                minSize.y = size.y;
            }
        }

        comp.size = minSize;
    }

    /// <summary>
    /// The spin runs whenever the sprite is visible, even while loading. Selection is only redrawn
    /// after loading completes. When no LoadingManager exists, the gate is skipped and
    /// ShowSelection runs every frame.
    /// </summary>
    private void Update()
    {
        if (m_LoadingProgress.isVisible)
        {
            m_LoadingProgress.transform.Rotate(Vector3.back, m_RotationSpeed * Time.deltaTime);
        }

        if (!m_Initialized && LoadingManager.exists)
        {
            if (LoadingManager.instance.m_loadingComplete)
            {
                m_Initialized = true;
            }
            else
            {
                return;
            }
        }

        ShowSelection();
    }

    /// <summary>
    /// On becoming visible, Continue and Select are enabled only when both a button and a prefab
    /// are selected.
    /// </summary>
    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            if (m_ContinueButton != null)
            {
                m_ContinueButton.isEnabled = (m_Selected != null && m_SelectedPrefabInfo != null);
            }
            if (m_SelectButton != null)
            {
                m_SelectButton.isEnabled = (m_Selected != null && m_SelectedPrefabInfo != null);
            }
        }
    }

    /// <summary>
    /// Walks every loaded prefab of type T. It keeps those that are a tree, vehicle, prop, citizen
    /// or net and whose availability includes AssetEditor. Null slots are skipped. A type outside
    /// those five, such as BuildingInfo, would yield an empty list, which is why buildings are
    /// collected by GetPillars and RefreshBuildingsCoroutine instead.
    /// </summary>
    private List<PrefabInfo> GetInfos<T>() where T : PrefabInfo
    {
        var items = new List<PrefabInfo>();

        for (uint i = 0; i < PrefabCollection<T>.LoadedCount(); i++)
        {
            var info = PrefabCollection<T>.GetLoaded(i);
            if (info == null)
                continue;

            var tree = info as TreeInfo;
            var vehicle = info as VehicleInfo;
            var prop = info as PropInfo;
            var citizen = info as CitizenInfo;
            var road = info as NetInfo;

            if (tree != null && (tree.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None ||
                vehicle != null && (vehicle.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None ||
                prop != null && (prop.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None ||
                citizen != null && (citizen.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None ||
                road != null && (road.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
            {
                items.Add(info);
            }
        }

        return items;
    }

    /// <summary>
    /// Keeps loaded buildings that are available in the asset editor and flagged as pillar
    /// templates.
    /// </summary>
    private List<PrefabInfo> GetPillars()
    {
        var items = new List<PrefabInfo>();
        for (uint i = 0; i < PrefabCollection<BuildingInfo>.LoadedCount(); i++)
        {
            var info = PrefabCollection<BuildingInfo>.GetLoaded(i);
            if (info == null)
                continue;
            if ((info.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None && info.m_AssetEditorPillarTemplate)
                items.Add(info);
        }

        return items;
    }

#pragma warning disable CS0660, CS0661
    /// <summary>
    /// Builds one vehicle-type mask before deciding. A vehicle contributes its own type, and a
    /// building contributes the OR of the vehicle types of every lane on each path's net. For
    /// example, a building with a bicycle lane on any path sets the Bicycle bit and is reported
    /// true.
    /// </summary>
    private static bool IsAfterDarkDLCType(PrefabInfo info)
    {
        VehicleInfo.VehicleType vtype = VehicleInfo.VehicleType.None;
        if (info is VehicleInfo)
            vtype = (info as VehicleInfo).m_vehicleType;

        if (info is BuildingInfo)
        {
            var building = info as BuildingInfo;
            if (building.m_paths != null)
                for (int n = 0; n < building.m_paths.Length; n++)
                    for (int l = 0; l < building.m_paths[n].m_netInfo.m_lanes.Length; l++)
                        vtype |= building.m_paths[n].m_netInfo.m_lanes[l].m_vehicleType;
        }

        return IsAfterDarkDLCType(info.GetService(), info.GetSubService(), vtype);
    }

    /// <summary>
    /// Same mask building as IsAfterDarkDLCType, tested against the tram rule instead.
    /// </summary>
    private static bool IsSnowfallDLCType(PrefabInfo info)
    {
        VehicleInfo.VehicleType vtype = VehicleInfo.VehicleType.None;
        if (info is VehicleInfo)
            vtype = (info as VehicleInfo).m_vehicleType;

        if (info is BuildingInfo)
        {
            var building = info as BuildingInfo;
            if (building.m_paths != null)
                for (int n = 0; n < building.m_paths.Length; n++)
                    for (int l = 0; l < building.m_paths[n].m_netInfo.m_lanes.Length; l++)
                        vtype |= building.m_paths[n].m_netInfo.m_lanes[l].m_vehicleType;
        }

        return IsSnowfallDLCType(info.GetService(), info.GetSubService(), vtype);
    }

    /// <summary>
    /// True for the taxi, leisure and tourist sub-services, or when any Bicycle bit is set in
    /// vtype.
    /// </summary>
    public static bool IsAfterDarkDLCType(ItemClass.Service service, ItemClass.SubService subService, VehicleInfo.VehicleType vtype)
    {
        return (subService == ItemClass.SubService.PublicTransportTaxi) || (subService == ItemClass.SubService.CommercialLeisure) || (subService == ItemClass.SubService.CommercialTourist) || ((vtype & VehicleInfo.VehicleType.Bicycle) != VehicleInfo.VehicleType.None);
    }

    /// <summary>
    /// True for the tram public-transport sub-service, or when any Tram bit is set in vtype.
    /// </summary>
    public static bool IsSnowfallDLCType(ItemClass.Service service, ItemClass.SubService subService, VehicleInfo.VehicleType vtype)
    {
        return (subService == ItemClass.SubService.PublicTransportTram) || ((vtype & VehicleInfo.VehicleType.Tram) != VehicleInfo.VehicleType.None);
    }

    /// <summary>
    /// Combines the flags derived from the prefab's type with its own m_dlcRequired bits. For
    /// example, a tram vehicle with no required bits yields the SnowFallDLC flag alone.
    /// </summary>
    public static SteamHelper.DLC_BitMask GetAssetDLCMask(PrefabInfo info)
    {
        SteamHelper.DLC_BitMask assetDLC = (SteamHelper.DLC_BitMask)0;

        if (IsAfterDarkDLCType(info))
            assetDLC |= SteamHelper.DLC_BitMask.AfterDarkDLC;

        if (IsSnowfallDLCType(info))
            assetDLC |= SteamHelper.DLC_BitMask.SnowFallDLC;

        assetDLC |= info.m_dlcRequired;

        return assetDLC;
    }

    /// <summary>
    /// Same combination as the prefab overload, taken from stored asset metadata fields instead of
    /// a loaded prefab.
    /// </summary>
    public static SteamHelper.DLC_BitMask GetAssetDLCMask(CustomAssetMetaData meta)
    {
        SteamHelper.DLC_BitMask assetDLC = (SteamHelper.DLC_BitMask)0;

        if (IsAfterDarkDLCType(meta.service, meta.subService, meta.vehicleType))
            assetDLC |= SteamHelper.DLC_BitMask.AfterDarkDLC;

        if (IsSnowfallDLCType(meta.service, meta.subService, meta.vehicleType))
            assetDLC |= SteamHelper.DLC_BitMask.SnowFallDLC;

        assetDLC |= meta.dlcMask;

        return assetDLC;
    }

#pragma warning restore CS0660, CS0661

    /// <summary>
    /// Asks DLCIconUtils for icons for the mask, passing 2, and fills two sprite slots. With two
    /// icons the order is reversed: the second goes to DLCSprite and the first to DLCSprite2. Any
    /// icon after the second is not shown. Each slot is visible only if it received a sprite name.
    /// </summary>
    private void SetDLCSprites(UIComponent comp, SteamHelper.DLC_BitMask dlcmask)
    {
        var dlcSprite = comp.Find<UISprite>("DLCSprite");
        var dlcSprite2 = comp.Find<UISprite>("DLCSprite2");

        var icons = DLCIconUtils.GetIcons(dlcmask, 2);

        if (icons.Count == 0)
        {
            dlcSprite.spriteName = null;
            dlcSprite2.spriteName = null;
        }
        else if (icons.Count == 1)
        {
            dlcSprite.spriteName = icons[0];
            dlcSprite2.spriteName = null;
        }
        else
        {
            dlcSprite.spriteName = icons[1];
            dlcSprite2.spriteName = icons[0];
        }

        dlcSprite.isVisible = !string.IsNullOrEmpty(dlcSprite.spriteName);
        dlcSprite2.isVisible = !string.IsNullOrEmpty(dlcSprite2.spriteName);
    }

    /// <summary>
    /// Rebuilds the tabs for a non-building filter. It hides the decoration checkbox, clears old
    /// instances, sets the selected index to -1 and yields one frame before collecting prefabs.
    /// Resetting the index lets the first non-empty tab claim the selection later.
    /// </summary>
    public IEnumerator RefreshCoroutine(Filter filter)
    {
        if (m_UseExistingDecoration != null)
        {
            m_UseExistingDecoration.Hide();
        }

        CleanPanel();

        m_Groups.selectedIndex = -1;

        yield return 0;

        List<PrefabInfo> infos = null;
        if (filter == Filter.Vehicles)
        {
            infos = GetInfos<VehicleInfo>();
        }
        else if (filter == Filter.Citizens)
        {
            infos = GetInfos<CitizenInfo>();

            // Keeps only citizens with exactly one skinned mesh renderer in their hierarchy.
            // Walking backwards means RemoveAt never shifts an entry that has not been checked
            // yet.
            for (var i = infos.Count - 1; i >= 0; i--)
            {
                if (infos[i].GetComponentsInChildren<SkinnedMeshRenderer>().Length != 1)
                {
                    infos.RemoveAt(i);
                }
            }
        }
        else if (filter == Filter.Props || filter == Filter.CustomProps)
        {
            infos = GetInfos<PropInfo>();
        }
        else if (filter == Filter.Trees || filter == Filter.CustomTrees)
        {
            infos = GetInfos<TreeInfo>();
        }
        else if (filter == Filter.CarTrailers || filter == Filter.TrainCars || filter == Filter.TramTrailer || filter == Filter.HelicopterTrailer)
        {
            infos = GetInfos<VehicleInfo>();

            // Forward removal pattern: after RemoveAt, i-- makes the loop revisit the index that
            // now holds the next entry.
            for (var i = 0; i < infos.Count; i++)
            {
                var vehicle = (infos[i] as VehicleInfo);
                var vehicleAI = (infos[i].GetAI() as VehicleAI);
                var trailerAI = (vehicleAI as CarTrailerAI);
                var trainAI = (vehicleAI as TrainAI);
                var tramAI = (vehicleAI as TramAI);
                var heliAI = (vehicleAI as HelicopterDanglingAI);

                // Keeps a vehicle only if its AI matches the filter and its placement is
                // Procedural. For example, TrainCars keeps an entry whose AI is a TrainAI with
                // Procedural placement and drops a Procedural one with a CarTrailerAI.
                if (vehicleAI == null || (filter == Filter.CarTrailers && trailerAI == null) || (filter == Filter.TrainCars && trainAI == null) || (filter == Filter.TramTrailer && tramAI == null) || (filter == Filter.HelicopterTrailer && heliAI == null) || vehicle == null || vehicle.m_placementStyle != ItemClass.Placement.Procedural)
                {
                    infos.RemoveAt(i);
                    i--;
                }
            }
        }
        else if (filter == Filter.Roads)
        {
            infos = GetInfos<NetInfo>();

            for (var i = 0; i < infos.Count; i++)
            {
                var road = (infos[i] as NetInfo);

                // Keeps manually placed nets and drops the net currently being edited, so it
                // cannot be offered as its own template.
                if (road.m_placementStyle != ItemClass.Placement.Manual || road == ToolsModifierControl.toolController.m_editPrefabInfo)
                {
                    infos.RemoveAt(i);
                    i--;
                }
            }
        }
        else if (filter == Filter.Pillars)
        {
            infos = GetPillars();
        }
        else if (filter == Filter.LaneProps)
        {
            // Props must pass CheckLaneProp. The trees appended afterwards are added without that
            // check.
            infos = GetInfos<PropInfo>();
            for (var i = 0; i < infos.Count; i++)
            {
                var prop = infos[i] as PropInfo;
                if (!CheckLaneProp(prop))
                {
                    infos.RemoveAt(i);
                    i--;
                }
            }
            infos.AddRange(GetInfos<TreeInfo>());
        }
        else if (filter == Filter.Nothing)
        {
            infos = new List<PrefabInfo>();
        }

        // RefreshWithFilter routes Buildings elsewhere, and every other Filter value assigns infos
        // above. The sort orders items within each tab by localized title.
        infos.Sort((a, b) => a.GetUncheckedLocalizedTitle().CompareTo(b.GetUncheckedLocalizedTitle()));

        // Ensures a single separator tab, added just before the first zoning sub-service tab in
        // kServices order.
        var separated = false;
        for (int i = 0; i < kServices.Length; i++)
        {
            ItemClass.SubService[] subServices;

            if (IsZoningService(kServices[i].enumValue, out subServices, filter))
            {
                for (int j = 0; j < subServices.Length; j++)
                {
                    // The zero sub-service uses the service's enum name, and any other uses the
                    // sub-service's Name("AssetImporter"). This one string becomes the tab text,
                    // the tooltip key, the "Zoning" sprite prefix and the page lookup name. For
                    // example, a name X gives sprites ZoningX and ZoningXFocused and the page
                    // "XPanel".
                    string serviceName = subServices[j] == 0 ? kServices[i].enumName : subServices[j].Name("AssetImporter");

                    if (!separated)
                    {
                        m_Groups.AddTab(name, UITemplateManager.GetAsGameObject(kImporterGroupSeparatorTemplate), UITemplateManager.GetAsGameObject(kImporterContainerTemplate));
                        UpdateProgress();

                        separated = true;
                    }

                    // The button starts disabled and is enabled by the first matching item.
                    var button = m_Groups.AddTab(serviceName, UITemplateManager.GetAsGameObject(kImporterGroupTemplate), UITemplateManager.GetAsGameObject(kImporterContainerTemplate)) as UIButton;
                    UpdateProgress();

                    button.name = serviceName;
                    button.tooltip = Locale.Get("ASSETIMPORTER_CATEGORY", serviceName);
                    button.isEnabled = false;

                    var foregroundSpriteFullBase = "Zoning" + serviceName;
                    button.normalFgSprite = foregroundSpriteFullBase;
                    button.focusedFgSprite = foregroundSpriteFullBase + "Focused";
                    button.hoveredFgSprite = foregroundSpriteFullBase + "Hovered";
                    button.pressedFgSprite = foregroundSpriteFullBase + "Pressed";
                    button.disabledFgSprite = foregroundSpriteFullBase + "Disabled";

                    // The lookup expects AddTab to name the tab page serviceName followed by
                    // "Panel", with a child called "Container".
                    var containerPanel = m_Groups.tabContainer.Find(serviceName + "Panel").Find("Container");

                    var count = 0;
                    for (int k = 0; k < infos.Count; k++)
                    {
                        ItemClass.Service service = ItemClass.Service.None;
                        ItemClass.SubService subService = ItemClass.SubService.None;

                        // Reads class data according to the filter. Entries that reach no branch,
                        // such as non-custom props under CustomProps, keep None for both service
                        // and sub-service.
                        if (filter == Filter.Vehicles || filter == Filter.TrainCars || filter == Filter.CarTrailers || filter == Filter.TramTrailer || filter == Filter.HelicopterTrailer)
                        {
                            var vehicle = (infos[k] as VehicleInfo);
                            service = vehicle.m_class.m_service;
                            subService = vehicle.m_class.m_subService;
                        }
                        else if (filter == Filter.Citizens)
                        {
                            var info = (infos[k] as CitizenInfo);
                            service = info.m_class.m_service;
                            subService = info.m_class.m_subService;
                        }
                        else if (filter == Filter.Props || (filter == Filter.CustomProps && infos[k].m_isCustomContent))
                        {
                            var info = (infos[k] as PropInfo);
                            service = info.m_class.m_service;
                            subService = info.m_class.m_subService;
                        }
                        else if (filter == Filter.Trees || (filter == Filter.CustomTrees && infos[k].m_isCustomContent))
                        {
                            var info = (infos[k] as TreeInfo);
                            service = info.m_class.m_service;
                            subService = info.m_class.m_subService;
                        }
                        else if (filter == Filter.Roads)
                        {
                            var info = (infos[k] as NetInfo);
                            service = info.m_class.m_service;
                            subService = info.m_class.m_subService;
                        }
                        else if (filter == Filter.Pillars)
                        {
                            var info = (infos[k] as BuildingInfo);
                            service = info.m_class.m_service;
                            subService = info.m_class.m_subService;
                        }
                        else if (filter == Filter.LaneProps)
                        {
                            var info1 = (infos[k] as PropInfo);
                            var info2 = (infos[k] as TreeInfo);

                            if (info1 != null)
                            {
                                service = info1.m_class.m_service;
                                subService = info1.m_class.m_subService;
                            }
                            if (info2 != null)
                            {
                                service = info2.m_class.m_service;
                                subService = info2.m_class.m_subService;
                            }
                        }

                        // A zoning tab needs both the service and the sub-service to match, so
                        // each item lands in at most one sub-service tab of its service.
                        if (service == kServices[i].enumValue && subService == subServices[j])
                        {
                            count++;

                            button.isEnabled = true;

                            // The prefab is stored in objectUserData, where PerformSearch and
                            // OnClick read it back.
                            var component = containerPanel.AttachUIComponent(UITemplateManager.GetAsGameObject(kImporterItemTemplate));

                            component.objectUserData = infos[k];
                            component.name = infos[k].name;

                            component.Find<UITextComponent>("Name").text = infos[k].GetUncheckedLocalizedTitle();
                            component.Find<UILabel>("Level").isVisible = false;

                            var thumb = component.Find<UISprite>("Thumbnail");

                            var dlcmask = GetAssetDLCMask(infos[k]);
                            SetDLCSprites(component, dlcmask);

                            var thumbnail = infos[k].m_Thumbnail;
                            var atlas = infos[k].m_Atlas;
                            // Falls back to the item template's own atlas when the prefab has
                            // none.
                            if (atlas == null)
                            {
                                atlas = thumb.atlas;
                            }
                            // An empty name or a sprite missing from the atlas shows the default
                            // building thumbnail.
                            if (string.IsNullOrEmpty(thumbnail) || atlas[thumbnail] == null)
                            {
                                thumbnail = "ThumbnailBuildingDefault";
                            }

                            thumb.atlas = atlas;
                            thumb.spriteName = thumbnail;

                            // Spreads the work across frames. It yields when j is a multiple of
                            // steps, which is every match while the page is visible and only every
                            // tenth value of j while it is hidden.
                            int steps = containerPanel.isVisible ? 1 : 10;
                            if (j % steps == 0)
                            {
                                yield return 0;
                            }
                        }
                    }

                    // Tabs with no items are hidden. The first tab that gets items becomes
                    // selected, using its zOrder as the tab index.
                    if (count == 0)
                    {
                        button.isVisible = false;
                    }
                    else if (m_Groups.selectedIndex == -1)
                    {
                        m_Groups.selectedIndex = button.zOrder;
                    }
                }
            }
            else
            {
                // Non-zoning services get a single tab named after the enum value, with the icon
                // sprite given by GetIconSpriteName.
                var serviceName = kServices[i].enumName;
                var button = m_Groups.AddTab(serviceName, UITemplateManager.GetAsGameObject(kImporterGroupTemplate), UITemplateManager.GetAsGameObject(kImporterContainerTemplate)) as UIButton;
                UpdateProgress();

                button.name = serviceName;
                button.tooltip = Locale.Get("ASSETIMPORTER_CATEGORY", serviceName);
                button.isEnabled = false;

                var foregroundSpriteFullBase = kServices[i].GetIconSpriteName();
                button.normalFgSprite = foregroundSpriteFullBase;
                button.focusedFgSprite = foregroundSpriteFullBase + "Focused";
                button.hoveredFgSprite = foregroundSpriteFullBase + "Hovered";
                button.pressedFgSprite = foregroundSpriteFullBase + "Pressed";
                button.disabledFgSprite = foregroundSpriteFullBase + "Disabled";

                var containerPanel = m_Groups.tabContainer.Find(serviceName + "Panel").Find("Container");

                var count = 0;
                for (int j = 0; j < infos.Count; j++)
                {
                    ItemClass.Service service = ItemClass.Service.None;

                    // Only the service is compared here, so the sub-service of an entry is ignored
                    // for these tabs.
                    if (filter == Filter.Vehicles || filter == Filter.TrainCars || filter == Filter.CarTrailers || filter == Filter.TramTrailer || filter == Filter.HelicopterTrailer)
                    {
                        var vehicle = (infos[j] as VehicleInfo);
                        service = vehicle.m_class.m_service;
                    }
                    else if (filter == Filter.Citizens)
                    {
                        var vehicle = (infos[j] as CitizenInfo);
                        service = vehicle.m_class.m_service;
                    }
                    else if (filter == Filter.Props || (filter == Filter.CustomProps && infos[j].m_isCustomContent))
                    {
                        var info = (infos[j] as PropInfo);
                        service = info.m_class.m_service;

                        // Props without a service are listed under the Beautification tab.
                        if (service == ItemClass.Service.None)
                            service = ItemClass.Service.Beautification;
                    }
                    else if (filter == Filter.Trees || (filter == Filter.CustomTrees && infos[j].m_isCustomContent))
                    {
                        var info = (infos[j] as TreeInfo);
                        service = info.m_class.m_service;

                        if (service == ItemClass.Service.None)
                            service = ItemClass.Service.Beautification;
                    }
                    else if (filter == Filter.Roads)
                    {
                        var info = (infos[j] as NetInfo);
                        service = info.m_class.m_service;
                    }
                    else if (filter == Filter.Pillars)
                    {
                        var info = (infos[j] as BuildingInfo);
                        service = info.m_class.m_service;
                    }
                    else if (filter == Filter.LaneProps)
                    {
                        var info1 = (infos[j] as PropInfo);
                        var info2 = (infos[j] as TreeInfo);

                        if (info1 != null)
                        {
                            service = info1.m_class.m_service;
                            if (service == ItemClass.Service.None)
                                service = ItemClass.Service.Beautification;
                        }

                        if (info2 != null)
                        {
                            service = info2.m_class.m_service;
                            if (service == ItemClass.Service.None)
                                service = ItemClass.Service.Beautification;
                        }
                    }

                    // Disaster entries are folded into the FireDepartment tab. No Disaster tab can
                    // receive items, because the comparison below uses the mapped value.
                    if (service == ItemClass.Service.Disaster)
                        service = ItemClass.Service.FireDepartment;

                    if (service == kServices[i].enumValue)
                    {
                        count++;

                        button.isEnabled = true;

                        var component = containerPanel.AttachUIComponent(UITemplateManager.GetAsGameObject(kImporterItemTemplate));

                        component.objectUserData = infos[j];
                        component.name = infos[j].name;

                        component.Find<UITextComponent>("Name").text = infos[j].GetUncheckedLocalizedTitle();
                        component.Find<UILabel>("Level").isVisible = false;

                        var thumb = component.Find<UISprite>("Thumbnail");

                        var dlcmask = GetAssetDLCMask(infos[j]);
                        SetDLCSprites(component, dlcmask);

                        var thumbnail = infos[j].m_Thumbnail;
                        var atlas = infos[j].m_Atlas;
                        if (atlas == null)
                        {
                            atlas = thumb.atlas;
                        }
                        if (string.IsNullOrEmpty(thumbnail) || atlas[thumbnail] == null)
                        {
                            thumbnail = "ThumbnailBuildingDefault";
                        }

                        thumb.atlas = atlas;
                        thumb.spriteName = thumbnail;

                        // Here j is the item index. With steps 10, yields happen only for matches
                        // at indices 0, 10, 20 and so on.
                        int steps = containerPanel.isVisible ? 1 : 10;
                        if (j % steps == 0)
                        {
                            yield return 0;
                        }
                    }
                }

                if (count == 0)
                {
                    button.isVisible = false;
                }
                else if (m_Groups.selectedIndex == -1)
                {
                    m_Groups.selectedIndex = button.zOrder;
                }
            }
        }

        // Reached only when the coroutine runs to its end. A refresh stopped by RefreshWithFilter
        // leaves hiding the spinner to the refresh that replaces it.
        m_LoadingProgress.Hide();
    }

    /// <summary>
    /// Rejects a prop that needs the height map without the water map, and any prop whose variation
    /// final props, followed recursively, include one like that. Null final props are skipped. The
    /// traversed set stops endless recursion on cyclic variations: a prop seen again returns only
    /// its own test. For example, a prop whose only variation fails the test is rejected even
    /// though the prop itself passes.
    /// </summary>
    private bool CheckLaneProp(PropInfo info, HashSet<PropInfo> traversed = null)
    {
        if (traversed == null)
        {
            traversed = new HashSet<PropInfo>();
        }

        if (traversed.Contains(info))
        {
            return !info.m_requireHeightMap || info.m_requireWaterMap;
        }

        traversed.Add(info);

        if (info.m_requireHeightMap && !info.m_requireWaterMap)
        {
            return false;
        }

        if (info.m_variations != null)
        {
            for (var i = 0; i < info.m_variations.Length; i++)
            {
                if (info.m_variations[i].m_finalProp != null && !CheckLaneProp(info.m_variations[i].m_finalProp, traversed))
                {
                    return false;
                }
            }
        }

        return true;
    }

    /// <summary>
    /// Rebuilds the tabs from building templates. It accepts a building only if it is an
    /// asset-editor template, has no Animator, is available in the asset editor and, when AIType is
    /// given, its PrefabAI component's type is AIType or derives from it. For example,
    /// typeof(PrefabAI) accepts every such building. The decoration checkbox is shown for this
    /// refresh only.
    /// </summary>
    public IEnumerator RefreshBuildingsCoroutine(Type AIType = null)
    {
        if (m_UseExistingDecoration != null)
        {
            m_UseExistingDecoration.Show();
        }

        CleanPanel();

        m_Groups.selectedIndex = -1;

        yield return 0;

        var buildingInfos = new List<BuildingInfo>();
        for (uint i = 0; i < PrefabCollection<BuildingInfo>.LoadedCount(); i++)
        {
            BuildingInfo info = PrefabCollection<BuildingInfo>.GetLoaded(i);

            if (info != null && info.m_AssetEditorTemplate && info.GetComponent<Animator>() == null && (info.m_availableIn & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
            {
                if (AIType == null || AIType.IsAssignableFrom(info.GetComponent<PrefabAI>().GetType()))
                {
                    buildingInfos.Add(info);
                }
            }
        }
        // Sorted once, so items stay in title order inside every tab, including Wonders.
        buildingInfos.Sort((a, b) => a.GetUncheckedLocalizedTitle().CompareTo(b.GetUncheckedLocalizedTitle()));

        var separated = false;
        for (int i = 0; i < kServices.Length; i++)
        {
            ItemClass.SubService[] subServices;
            // Uses Filter.Buildings, so the residential eco tabs appear only when the green flag
            // is owned.
            if (IsZoningService(kServices[i].enumValue, out subServices, Filter.Buildings))
            {
                for (int j = 0; j < subServices.Length; j++)
                {
                    string serviceName = subServices[j] == 0 ? kServices[i].enumName : subServices[j].Name("AssetImporter");

                    if (!separated)
                    {
                        m_Groups.AddTab(name, UITemplateManager.GetAsGameObject(kImporterGroupSeparatorTemplate), UITemplateManager.GetAsGameObject(kImporterContainerTemplate));
                        UpdateProgress();

                        separated = true;
                    }

                    // Unlike RefreshCoroutine, building tab buttons stay enabled, and zoning tabs
                    // never claim the selected index.
                    var button = m_Groups.AddTab(serviceName, UITemplateManager.GetAsGameObject(kImporterGroupTemplate), UITemplateManager.GetAsGameObject(kImporterContainerTemplate)) as UIButton;
                    UpdateProgress();

                    button.name = serviceName;
                    button.tooltip = Locale.Get("ASSETIMPORTER_CATEGORY", serviceName);

                    var foregroundSpriteFullBase = "Zoning" + serviceName;
                    button.normalFgSprite = foregroundSpriteFullBase;
                    button.focusedFgSprite = foregroundSpriteFullBase + "Focused";
                    button.hoveredFgSprite = foregroundSpriteFullBase + "Hovered";
                    button.pressedFgSprite = foregroundSpriteFullBase + "Pressed";
                    button.disabledFgSprite = foregroundSpriteFullBase + "Disabled";

                    var containerPanel = m_Groups.tabContainer.Find(serviceName + "Panel").Find("Container");
                    var count = 0;
                    for (int k = 0; k < buildingInfos.Count; k++)
                    {
                        // Wonders are kept out of the service tabs and are listed only in the
                        // Wonders tab below.
                        if (buildingInfos[k].m_class.m_service == kServices[i].enumValue && buildingInfos[k].m_class.m_subService == subServices[j] && !buildingInfos[k].m_buildingAI.IsWonder())
                        {
                            count++;

                            var component = containerPanel.AttachUIComponent(UITemplateManager.GetAsGameObject(kImporterItemTemplate));

                            component.objectUserData = buildingInfos[k];
                            component.name = buildingInfos[k].name;

                            component.Find<UITextComponent>("Name").text = buildingInfos[k].GetUncheckedLocalizedTitle();
                            // Specialized industry hides the level label. Every other zoning
                            // building shows the ToString of its m_level.
                            if (buildingInfos[k].m_class.m_service == ItemClass.Service.Industrial && buildingInfos[k].m_class.m_subService != ItemClass.SubService.IndustrialGeneric)
                            {
                                component.Find<UILabel>("Level").isVisible = false;
                            }
                            else
                            {
                                component.Find<UILabel>("Level").text = buildingInfos[k].m_class.m_level.ToString();
                            }

                            var dlcmask = GetAssetDLCMask(buildingInfos[k]);
                            SetDLCSprites(component, dlcmask);

                            var thumb = component.Find<UISprite>("Thumbnail");
                            var thumbnail = buildingInfos[k].m_Thumbnail;
                            var atlas = buildingInfos[k].m_Atlas;
                            if (atlas == null)
                            {
                                atlas = thumb.atlas;
                            }
                            if (string.IsNullOrEmpty(thumbnail) || atlas[thumbnail] == null)
                            {
                                thumbnail = "ThumbnailBuildingDefault";
                            }
                            thumb.atlas = atlas;
                            thumb.spriteName = thumbnail;

                            // Adds the pillar, sub-building or power-pole marker when one applies.
                            SetInfoIcon(buildingInfos[k], component.Find("InfoSprite"));

                            int steps = containerPanel.isVisible ? 1 : 10;
                            if (j % steps == 0)
                            {
                                yield return 0;
                            }
                        }
                    }

                    if (count == 0)
                    {
                        button.Hide();
                    }
                }
            }
            else
            {
                var serviceName = kServices[i].enumName;
                var button = m_Groups.AddTab(serviceName, UITemplateManager.GetAsGameObject(kImporterGroupTemplate), UITemplateManager.GetAsGameObject(kImporterContainerTemplate)) as UIButton;
                UpdateProgress();

                button.name = serviceName;
                button.tooltip = Locale.Get("ASSETIMPORTER_CATEGORY", serviceName);

                // The first non-zoning tab, empty or not, sets the selection to index 0. That is
                // whichever tab this refresh added first, which can be the separator or a zoning
                // tab when a zoning service comes earlier in kServices.
                if (m_Groups.selectedIndex == -1)
                    m_Groups.selectedIndex = 0;

                var foregroundSpriteFullBase = kServices[i].GetIconSpriteName();
                button.normalFgSprite = foregroundSpriteFullBase;
                button.focusedFgSprite = foregroundSpriteFullBase + "Focused";
                button.hoveredFgSprite = foregroundSpriteFullBase + "Hovered";
                button.pressedFgSprite = foregroundSpriteFullBase + "Pressed";
                button.disabledFgSprite = foregroundSpriteFullBase + "Disabled";

                var containerPanel = m_Groups.tabContainer.Find(serviceName + "Panel").Find("Container");
                var count = 0;
                for (int j = 0; j < buildingInfos.Count; j++)
                {
                    var service = buildingInfos[j].m_class.m_service;
                    if (service == ItemClass.Service.Disaster)
                        service = ItemClass.Service.FireDepartment;

                    // Same Disaster-to-FireDepartment mapping as RefreshCoroutine, with wonders
                    // excluded.
                    if (service == kServices[i].enumValue && !buildingInfos[j].m_buildingAI.IsWonder())
                    {
                        count++;

                        var component = containerPanel.AttachUIComponent(UITemplateManager.GetAsGameObject(kImporterItemTemplate));

                        component.objectUserData = buildingInfos[j];
                        component.name = buildingInfos[j].name;

                        component.Find<UITextComponent>("Name").text = buildingInfos[j].GetUncheckedLocalizedTitle();
                        component.Find<UILabel>("Level").isVisible = false;

                        var thumb = component.Find<UISprite>("Thumbnail");

                        var dlcmask = GetAssetDLCMask(buildingInfos[j]);
                        SetDLCSprites(component, dlcmask);

                        var thumbnail = buildingInfos[j].m_Thumbnail;
                        var atlas = buildingInfos[j].m_Atlas;
                        if (atlas == null)
                        {
                            atlas = thumb.atlas;
                        }
                        if (string.IsNullOrEmpty(thumbnail) || atlas[thumbnail] == null)
                        {
                            thumbnail = "ThumbnailBuildingDefault";
                        }

                        thumb.atlas = atlas;
                        thumb.spriteName = thumbnail;

                        SetInfoIcon(buildingInfos[j], component.Find("InfoSprite"));

                        int steps = containerPanel.isVisible ? 1 : 10;
                        if (j % steps == 0)
                        {
                            yield return 0;
                        }
                    }
                }

                if (count == 0)
                {
                    button.Hide();
                }
            }
        }

        // Add an extra 'Wonders' tab.
        {
            // The Wonders tab is always added and never hidden, even when empty. It collects every
            // wonder across all services.
            var serviceName = "Wonders";

            var button = m_Groups.AddTab(serviceName, UITemplateManager.GetAsGameObject(kImporterGroupTemplate), UITemplateManager.GetAsGameObject(kImporterContainerTemplate)) as UIButton;
            UpdateProgress();

            button.name = serviceName;
            button.tooltip = Locale.Get("ASSETIMPORTER_CATEGORY", serviceName);

            var foregroundSpriteFullBase = "ToolbarIconWonders";
            button.normalFgSprite = foregroundSpriteFullBase;
            button.focusedFgSprite = foregroundSpriteFullBase + "Focused";
            button.hoveredFgSprite = foregroundSpriteFullBase + "Hovered";
            button.pressedFgSprite = foregroundSpriteFullBase + "Pressed";
            button.disabledFgSprite = foregroundSpriteFullBase + "Disabled";

            var containerPanel = m_Groups.tabContainer.Find(serviceName + "Panel").Find("Container");
            {
                for (int j = 0; j < buildingInfos.Count; j++)
                {
                    if (buildingInfos[j].m_buildingAI.IsWonder())
                    {
                        var component = containerPanel.AttachUIComponent(UITemplateManager.GetAsGameObject(kImporterItemTemplate));

                        component.objectUserData = buildingInfos[j];
                        component.name = buildingInfos[j].name;

                        component.Find<UITextComponent>("Name").text = buildingInfos[j].GetUncheckedLocalizedTitle();
                        component.Find<UILabel>("Level").isVisible = false;

                        var thumb = component.Find<UISprite>("Thumbnail");

                        var dlcmask = GetAssetDLCMask(buildingInfos[j]);
                        SetDLCSprites(component, dlcmask);

                        var thumbnail = buildingInfos[j].m_Thumbnail;
                        var atlas = buildingInfos[j].m_Atlas;
                        if (atlas == null)
                        {
                            atlas = thumb.atlas;
                        }
                        if (string.IsNullOrEmpty(thumbnail) || atlas[thumbnail] == null)
                        {
                            thumbnail = "ThumbnailBuildingDefault";
                        }

                        thumb.atlas = atlas;
                        thumb.spriteName = thumbnail;

                        SetInfoIcon(buildingInfos[j], component.Find("InfoSprite"));

                        int steps = containerPanel.isVisible ? 1 : 10;
                        if (j % steps == 0)
                        {
                            yield return 0;
                        }
                    }
                }
            }
        }

        // All tabs are filled at this point, so the spinner stops.
        m_LoadingProgress.Hide();
    }

    /// <summary>
    /// Pillar templates take precedence over the AI checks. The AI test compares exact types, so a
    /// subclass of DummyBuildingAI or PowerPoleAI gets no marker. A null component leaves
    /// everything unchanged.
    /// </summary>
    private void SetInfoIcon(BuildingInfo info, UIComponent component)
    {
        if (component != null)
        {
            var ai = info.GetAI().GetType();
            if (info.m_AssetEditorPillarTemplate)
            {
                component.isVisible = true;
                component.tooltipLocaleID = "ASSETIMPORTER_INFO_PILLAR";
            }
            else if (ai == typeof(DummyBuildingAI))
            {
                component.isVisible = true;
                component.tooltipLocaleID = "ASSETIMPORTER_INFO_SUBBUILDING";
            }
            else if (ai == typeof(PowerPoleAI))
            {
                component.isVisible = true;
                component.tooltipLocaleID = "ASSETIMPORTER_INFO_POWERPOLE";
            }
            else
            {
                component.isVisible = false;
            }
        }
    }

    /// <summary>
    /// Ignores clicks whose source carries no prefab. The previous button goes back to Normal
    /// before the new one is stored. The sound plays only when the source is a UIButton. Continue
    /// is updated when it exists, and Select only when Continue is absent.
    /// </summary>
    public void OnClick(UIComponent comp, UIMouseEventParameter p)
    {
        if (p.source != null && p.source.objectUserData != null)
        {
            if (m_Selected != null)
                m_Selected.state = UIButton.ButtonState.Normal;

            m_Selected = p.source as UIButton;
            m_SelectedPrefabInfo = p.source.objectUserData as PrefabInfo;

            if (m_Selected != null && AudioManager.exists && m_SelectionSound != null)
            {
                AudioManager.instance.PlaySound(m_SelectionSound, 1f);
            }

            if (m_ContinueButton != null)
            {
                m_ContinueButton.isEnabled = (m_Selected != null && m_SelectedPrefabInfo != null);
            }
            else if (m_SelectButton != null)
            {
                m_SelectButton.isEnabled = (m_Selected != null && m_SelectedPrefabInfo != null);
            }
        }
    }

    /// <summary>
    /// When the selected item loses focus, the Focused look is put back.
    /// </summary>
    private void OnLostFocus(UIComponent comp, UIFocusEventParameter p)
    {
        if (p.lostFocus == m_Selected)
        {
            ShowSelection();
        }
    }

    /// <summary>
    /// Forces the Focused state except while the pointer is over the button, so its hover look can
    /// show.
    /// </summary>
    private void ShowSelection()
    {
        if (m_Selected != null && !m_Selected.containsMouse)
            m_Selected.state = UIButton.ButtonState.Focused;
    }

    /// <summary>
    /// Drops focus from a pressed component that is neither the selection nor under the pointer.
    /// For example, pressing an item, dragging off it and releasing leaves it unfocused.
    /// </summary>
    protected void OnMouseUp(UIComponent comp, UIMouseEventParameter p)
    {
        if (p.source != m_Selected && p.source != UIInput.hoveredComponent)
        {
            p.source.Unfocus();
        }
    }

    /// <summary>
    /// Escape clicks Back, or Cancel when there is no Back button. Return clicks Continue when it
    /// exists. Either key is marked used even when no button was clicked, so other handlers skip
    /// it.
    /// </summary>
    private void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.Escape)
            {
#pragma warning disable CS0252
                if (m_BackButton != null)
                {
                    m_BackButton.SimulateClick();
                }
                else
                {
                    m_CancelButton.SimulateClick();
                }
                p.Use();
            }
            else if (p.keycode == KeyCode.Return)
            {
                if (m_ContinueButton != null)
                {
                    m_ContinueButton.SimulateClick();
                }
                p.Use();
#pragma warning restore CS0252
            }
        }
    }

    #endregion

    #endregion
}
