/*
 * Lists assets, mods, camera scripts or subscribed workshop items in a scrollable panel; the
 * template name chooses the source. Only about a screenful of row components exists, and rows are
 * moved and rebound as the user scrolls. Initialize must be called once before Refresh, SetSearch
 * or SetActiveAll act. Refresh rebuilds the entries, may request workshop details, sorts, filters
 * by the search text, then sizes the scrollbar and binds the rows. Selection is stored on each
 * EntryData, and select-all, the count label and selectedWorkshopItems read only the filtered
 * list.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;

public class CategoryContentPanel : UICustomControl
{
    static readonly string kWorkshopEntryTemplate = "WorkshopEntryTemplate";
    static readonly string kModEntryTemplate = "ModEntryTemplate";
    static readonly string kCameraScriptEntryTemplate = "CameraScriptEntryTemplate";

    /// <summary>
    /// m_Assets holds every entry from the last refresh in sort order; m_VisibleAssets is the
    /// subset matching the search, in the same order.
    /// </summary>
    List<EntryData> m_Assets;
    List<EntryData> m_VisibleAssets;

    string m_TemplateName;
    Package.AssetType m_AssetType;

    UIScrollablePanel m_ScrollablePanel;
    bool m_OnlyMain;
    string m_Search;
    /// <summary>
    /// Row height drives all scroll math; its width is replaced by the panel width in
    /// OnSizeChanged.
    /// </summary>
    Vector2 m_TemplateSize;

    /// <summary>
    /// Maps each workshop id to every entry sharing it, so one details reply updates them all;
    /// RequestDetails replaces it.
    /// </summary>
    Dictionary<PublishedFileId, List<EntryData>> m_DetailsPending;
    bool m_DontRequestDetails;

    UIDropDown m_SortBy;
    Comparison<EntryData> m_SortImpl;
    /// <summary>
    /// Keys are the sort-by dropdown's localized item keys; an unknown key sets m_SortImpl to null,
    /// and SortEntries then leaves the order as it is.
    /// </summary>
    private static readonly Dictionary<string, Comparison<EntryData>> m_SortTypeToImplDict = new Dictionary<string, Comparison<EntryData>>
    {
        {"PANEL_SORT_NAME", EntryData.SortByName},
        {"PANEL_SORT_AUTHOR", EntryData.SortByAuthor},
        {"PANEL_SORT_ACTIVE", EntryData.SortByActive},
        {"PANEL_SORT_MODIFIED", EntryData.SortByUpdated},
        {"PANEL_SORT_SUBSCRIBED", EntryData.SortBySubscribed},
        {"PANEL_SORT_PATH", EntryData.SortByPath}
    };
    UIDropDown m_SortOrder;

    UIButton m_SelectAll;
    UIButton m_DeselectAll;
    UILabel m_SelectCountLabel;

    bool m_Initialized;

    /// <summary>
    /// Splits the search on commas and trims each token. Tokens starting with "t:" become filters
    /// (the rest, trimmed) and the others become search terms. For example "t:Building, park ,t:"
    /// gives filter "Building" and term "park"; the bare "t:" is dropped.
    /// </summary>
    public struct SearchTokens
    {
        public List<string> filters;
        public List<string> searchTerms;

        public SearchTokens(string search)
        {
            filters = new List<string>();
            searchTerms = new List<string>();

            if (!string.IsNullOrEmpty(search))
            {
                string[] tokens = search.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

                foreach (var token in tokens)
                {
                    string trimmedToken = token.Trim();

                    if (trimmedToken.StartsWith("t:")) // filter
                    {
                        if (trimmedToken.Length > 2)
                        {
                            string trimmedFilter = trimmedToken.Substring(2).Trim();

                            if (trimmedFilter.Length > 0)
                                filters.Add(trimmedFilter);
                        }
                    }
                    else if (trimmedToken.Length > 0)
                    {
                        searchTerms.Add(trimmedToken);
                    }
                }
            }
        }
    }

    public CategoryContentPanel()
    {
    }

    public bool DontRequestDetails
    {
        set { m_DontRequestDetails = value; }
    }

    /// <summary>
    /// A second call returns at once; assetType is only used by the generic asset source.
    /// </summary>
    public void Initialize(string templateName, Package.AssetType assetType = null, bool onlyMain = false)
    {
        if (m_Initialized)
        {
            return;
        }

        if (ContentManagerPanel.noWorkshop) {
            UIPanel panel = component.parent.parent.Find<UIPanel>("MoarGroup");

            if (panel) {
                panel.Hide();
            }
        }

        // The component must be a UIScrollablePanel or this cast throws; auto layout is off
        // because rows are positioned by hand.
        m_ScrollablePanel = (UIScrollablePanel)component;
        m_ScrollablePanel.autoLayout = false;
        m_ScrollablePanel.eventScrollPositionChanged += new PropertyChangedEventHandler<Vector2>(OnScrollPositionChanged);
        m_ScrollablePanel.eventSizeChanged += new PropertyChangedEventHandler<Vector2>(OnSizeChanged);

        m_TemplateName = templateName;
        m_AssetType = assetType;
        m_OnlyMain = onlyMain;
        m_Search = string.Empty;

        // Row size comes from the template, so its height sets the pool size and the scroll range.
        m_TemplateSize = UITemplateManager.Get<UIComponent>(m_TemplateName).size;

        m_Assets = new List<EntryData>();
        m_VisibleAssets = new List<EntryData>();
        m_DetailsPending = new Dictionary<PublishedFileId, List<EntryData>>();

        m_SortBy = component.parent.parent.Find<UIDropDown>("SortBy");

        if (m_SortBy != null)
        {
            m_SortBy.eventDropdownClose += OnSortSelectionChanged;
        }

        m_SortImpl = EntryData.SortByName;

        m_SortOrder = component.parent.parent.Find<UIDropDown>("SortOrder");

        if (m_SortOrder != null)
        {
            m_SortOrder.eventDropdownClose += OnSortSelectionChanged;
        }

        m_SelectAll = component.parent.parent.Find<UIButton>("SelectAll");

        if(m_SelectAll != null)
        {
            m_SelectAll.eventClick += delegate { SelectAllFiltered(true); };
        }

        m_DeselectAll = component.parent.parent.Find<UIButton>("DeselectAll");

        if(m_DeselectAll != null)
        {
            m_DeselectAll.eventClick += delegate { SelectAllFiltered(false); };
        }

        m_SelectCountLabel = component.parent.parent.Find<UILabel>("SelectCountLabel");

        if (m_SelectCountLabel != null)
        {
            m_SelectCountLabel.Hide();
        }

        m_Initialized = true;

        // The pool is built and bound while m_Assets is still empty, so every row is hidden until
        // Refresh.
        RefreshEntryComponents();
        RefreshEntries();
    }

    protected void OnEnable()
    {
        // Details replies are only handled while enabled; replies that arrive while disabled are
        // not applied to entries.
        PlatformService.workshop.eventUGCRequestUGCDetailsCompleted += OnDetailsReceived;
    }

    protected void OnDisable()
    {
        PlatformService.workshop.eventUGCRequestUGCDetailsCompleted -= OnDetailsReceived;
    }

    public void Refresh()
    {
        if (!m_Initialized)
        {
            return;
        }

        RefreshAssets();
    }

    void RefreshAssets()
    {
        // A new list drops the old entry objects, so selections made before the refresh are lost.
        m_Assets = new List<EntryData>();

        if (m_SelectCountLabel != null)
        {
            m_SelectCountLabel.Hide();
        }

        if (m_TemplateName == kModEntryTemplate)
        {
            RefreshAssetsModImpl();
        }
        else if (m_TemplateName == kCameraScriptEntryTemplate)
        {
            RefreshAssetsCameraScriptImpl();
        }
        else if (m_TemplateName == kWorkshopEntryTemplate)
        {
            RefreshAssetsWorkshopImpl();
        }
        else
        {
            RefreshAssetsImpl();
        }

        // Details are requested before sorting, and sorting uses whatever data the entries hold
        // now.
        if (!m_DontRequestDetails)
        {
            RequestDetails();
        } 

        SortEntries();
        RefreshVisibleAssets();
        UpdateScrollbar();
        RefreshEntries();
    }

    void RefreshAssetsImpl()
    {
        var assets = PackageManager.FilterAssets(m_AssetType);

        foreach (var asset in assets)
        {
            // Skips demo-mode saves, non-main assets when onlyMain is set, and the European
            // Suburbia style unless ModderPack3 is owned.
            if (m_AssetType == UserAssetType.SaveGameMetaData && PackageHelper.IsDemoModeSave(asset))
            {
                continue;
            }

            if (m_OnlyMain && !asset.isMainAsset)
            {
                continue;
            }

            if (m_AssetType == UserAssetType.DistrictStyleMetaData && asset.name == DistrictStyle.kEuropeanSuburbiaStyleName && !SteamHelper.IsDLCOwned(SteamHelper.DLC.ModderPack3))
            {
                continue;
            }

            // A failed entry is logged and its asset disabled instead of aborting the whole list.
            try
            {
                var entry = new EntryData(asset);
                m_Assets.Add(entry);
            }
            catch
            {
                Debug.LogError("Failed to create content manager entry for asset " + asset.name);

                asset.isEnabled = false;
            }
        }
    }

    void RefreshAssetsModImpl()
    {
        var availablePlugins = PluginManager.instance.GetPluginsInfo();

        foreach (var plugin in availablePlugins)
        {
            try
            {
                var entry = new EntryData(plugin);
                m_Assets.Add(entry);
            }
            catch
            {
                Debug.LogError("Failed to create content manager entry for mod " + plugin.name);

                plugin.isEnabled = false;
            }
        }
    }

    void RefreshAssetsCameraScriptImpl()
    {
        var availableCameraScripts = PluginManager.instance.GetCameraPluginInfos();

        foreach (var cameraScript in availableCameraScripts)
        {
            try
            {
                var entry = new EntryData(cameraScript);
                m_Assets.Add(entry);
            }
            catch
            {
                Debug.LogError("Failed to create content manager entry for camera mod " + cameraScript.name);

                cameraScript.isEnabled = false;
            }
        }
    }

    void RefreshAssetsWorkshopImpl()
    {
        // A null id array leaves the list empty; each entry starts from its id only.
        PublishedFileId[] ids = PlatformService.workshop.GetSubscribedItems();

        if (ids != null)
        {
            foreach (var id in ids)
            {
                var entry = new EntryData(id);
                m_Assets.Add(entry);
            }
        }
    }

    void RequestDetails()
    {
        // Entries with the invalid id are skipped and entries with the same id are grouped; three
        // assets from one workshop item give one key, a list of three and one request.
        m_DetailsPending = new Dictionary<PublishedFileId, List<EntryData>>();

        foreach(var asset in m_Assets)
        {
            var publishedFileId = asset.publishedFileId;

            if (publishedFileId == PublishedFileId.invalid)
            {
                continue;
            }

            List<EntryData> assetList;

            if (m_DetailsPending.TryGetValue(publishedFileId, out assetList))
            {
                assetList.Add(asset);
            }
            else
            {
                var newAssetList = new List<EntryData>();
                m_DetailsPending[publishedFileId] = newAssetList;
                newAssetList.Add(asset);
            }
        }

        // The coroutine sends one details request per frame.
        StartCoroutine(RequestDetailsCoroutine());
    }

    IEnumerator RequestDetailsCoroutine()
    {
        foreach (var id in m_DetailsPending.Keys)
        {
            PlatformService.workshop.RequestItemDetails(id);
            yield return 0;
        }
    }

    void OnDetailsReceived(UGCDetails details, bool ioError)
    {
        PublishedFileId id = details.publishedFileId;

        List<EntryData> assetList;

        // Replies for ids not in the current pending map are ignored.
        if (m_DetailsPending != null && id != PublishedFileId.invalid && m_DetailsPending.TryGetValue(id, out assetList))
        {
            foreach (var asset in assetList)
            {
                asset.OnDetailsReceived(details, ioError);
            }
        }
    }

    void RefreshVisibleAssets()
    {
        m_VisibleAssets = new List<EntryData>();

        var searchTokens = new SearchTokens(m_Search);

        foreach (var asset in m_Assets)
        {
            if (asset.IsMatch(searchTokens))
            {
                m_VisibleAssets.Add(asset);
            }
        }

        RefreshSelectCountLabel();
    }

    void UpdateScrollbar()
    {
        UIScrollbar scrollBar = m_ScrollablePanel.verticalScrollbar;
	    // The scroll range is row height times visible count, for example 40 × 25 = 1000; clamping
	    // keeps the position in range when the list shrinks.
	    scrollBar.maxValue = m_TemplateSize.y * m_VisibleAssets.Count;
	    scrollBar.value = Mathf.Clamp(scrollBar.value, 0, scrollBar.maxValue);
    }

    void RefreshEntryComponents()
    {
        // Template rows are added until the pool matches MaxVisibleComponents, and extras are
        // removed from the end.
        int maxComponents = MaxVisibleComponents();

        while (component.components.Count < maxComponents)
        {
            var newEntry = UITemplateManager.Get<PackageEntry>(m_TemplateName);
            m_ScrollablePanel.AttachUIComponent(newEntry.gameObject);
        }

        while (m_ScrollablePanel.components.Count > maxComponents)
        {
            var component = this.component.components[this.component.childCount - 1];
            UITemplateManager.RemoveInstance(m_TemplateName, component);
        }

        foreach (var component in this.component.components)
        {
            component.size = m_TemplateSize;
        }
    }

    void RefreshEntries()
    {
        // The first shown index is floor(scrollY / rowHeight) and the remainder is the offset.
        // With row height 40 and scrollY 130, rounded is 3 and the offset 10, so row i sits at i ×
        // 40 − 10 and shows entry 3 + i. Rows past the list end are reset and hidden.
        Vector2 scrollPos = m_ScrollablePanel.scrollPosition;
        int rounded = 0;
        if (m_TemplateSize.y != 0.0f) {
            rounded = Mathf.FloorToInt(scrollPos.y / m_TemplateSize.y);
        }
        Vector2 scrollOffset = new Vector2(scrollPos.x, scrollPos.y - rounded * m_TemplateSize.y);

        for (int i = 0, n = component.childCount; i < n; i++)
        {
            UIComponent entryComponent = component.components[i];
            PackageEntry entry = entryComponent.GetComponent<PackageEntry>();

            int idx = rounded + i;

            entryComponent.relativePosition = new Vector2(0, i * m_TemplateSize.y) - scrollOffset;

            if (idx < m_VisibleAssets.Count)
            {
                entryComponent.Show();

                EntryData data = m_VisibleAssets[idx];
                entry.SetEntry(data);
            }
            else
            {
                entry.Reset();
                entryComponent.Hide();
            }
        }
    }

	/// <summary>
	/// Runs on each scroll and only moves rows that have left the view rather than rebinding all.
	/// Rows below the bottom edge plus overdraw fill top slots counting up from 0; rows above
	/// −rowHeight fill bottom slots counting down from maxVisible − 1.
	/// </summary>
	void RecycleComponents()
	{
        float templateHeight = m_TemplateSize.y;
		Vector2 scrollPos = m_ScrollablePanel.scrollPosition;
        int rounded = 0;
        if (templateHeight != 0.0f) {
            rounded = Mathf.FloorToInt(scrollPos.y / templateHeight);
        }
        Vector2 scrollOffset = new Vector2(scrollPos.x, scrollPos.y - rounded * templateHeight);

        int maxVisible = MaxVisibleComponents();
        int shownTop = 0;
        int shownBottom = 0;

        float overdraw = 0.0f;
        if (templateHeight != 0.0f) {
            // Overdraw is how far the last partial row hangs past the panel; a 300-high panel with
            // 40-high rows gives ceil(7.5) × 40 − 300 = 20.
            overdraw = Mathf.CeilToInt(component.height / templateHeight) * templateHeight - component.size.y;
        }

        for (int i = 0, n = component.childCount; i < n; i++)
        {
            UIComponent entryComponent = component.components[i];
            PackageEntry entryScript = entryComponent.GetComponent<PackageEntry>();

            float componentOffset = 0.0f;
            int entryNumber = 0;
            bool shouldMove = false;

			if (entryComponent.relativePosition.y > component.size.y + overdraw)
			{
				componentOffset = shownTop * m_TemplateSize.y;
				entryNumber = rounded + shownTop;
				++shownTop;
				shouldMove = true;
			}
			else if (entryComponent.relativePosition.y < -templateHeight)
			{
				// With 9 pool rows, the first row to leave the top moves to slot 8 and shows entry
				// rounded + 8, the next goes to slot 7.
				componentOffset = (maxVisible - (shownBottom + 1)) * templateHeight;
				entryNumber = rounded + maxVisible - (shownBottom + 1);
				++shownBottom;
				shouldMove = true;
			}

			if (shouldMove)
			{
				entryComponent.relativePosition = new Vector2(0, componentOffset) - scrollOffset;

				if (entryNumber < m_VisibleAssets.Count)
				{
					entryComponent.Show();

					EntryData data = m_VisibleAssets[entryNumber];
					entryScript.SetEntry(data);
				}
				else
				{
					entryComponent.Hide();
					entryScript.Reset();
				}
			}
		}
	}

    public void SetSearch(string search)
    {
        if (!m_Initialized)
        {
            return;
        }

        // An unchanged search string skips the refilter.
        if (m_Search == search)
        {
            return;
        }

        m_Search = search;

        RefreshVisibleAssets();
        UpdateScrollbar();
        RefreshEntries();
    }

    /// <summary>
    /// If no visible entry is selected, the change applies to every visible entry; otherwise it
    /// applies only to the selected ones. Telemetry is buffered only for entries whose state
    /// changes and is pushed once at the end.
    /// </summary>
    public void SetActiveAll (bool enabled)
    {
        bool allUnselected = true;

        foreach (var entry in m_VisibleAssets)
        {
            if (entry.selected)
            {
                allUnselected = false;
                break;
            }
        }

        foreach (var entry in m_VisibleAssets)
        {
            if (allUnselected || entry.selected)
            {
                if (entry.IsActive() != enabled && Singleton<PopsManager>.exists)
                {
                    Singleton<PopsManager>.instance.BufferUGCManaged(entry.GetNameForTelemetry(), enabled);
                }

                entry.SetActive(enabled);
            }
        }

        if (Singleton<PopsManager>.exists)
        {
            Singleton<PopsManager>.instance.Push();
        }

        RefreshEntries();
    }

    /// <summary>
    /// Only the filtered entries change; selections on hidden entries stay as they are.
    /// </summary>
    void SelectAllFiltered(bool select)
    {
        foreach (EntryData entry in m_VisibleAssets)
        {
            SelectAsset(entry, select);
        }

        RefreshSelectCountLabel();
    }

    /// <summary>
    /// The label is refreshed only when the state changed and the caller asks; bulk callers pass
    /// false and refresh once at the end.
    /// </summary>
    public void SelectAsset(EntryData data, bool select, bool refresh=false)
    {
        bool changed = false;

        if (!data.selected && select)
        {
            changed = true;
            data.selected = true;
        }
        else if (data.selected && !select)
        {
            changed = true;
            data.selected = false;
        }

        if (refresh && changed)
        {
            RefreshSelectCountLabel();
        }
    }

    /// <summary>
    /// Counts selected entries among the visible ones only; at zero the label is hidden.
    /// </summary>
    void RefreshSelectCountLabel()
    {
        if (m_SelectCountLabel != null)
        {
            int selectedCount = 0;

            foreach (EntryData entry in m_VisibleAssets)
            {
                if (entry.selected)
                {
                    ++selectedCount;
                }
            }

            if (selectedCount > 0)
            {
                m_SelectCountLabel.text = StringUtils.SafeFormat(Locale.Get("CONTENT_SELECTED_COUNT"), selectedCount);
                m_SelectCountLabel.Show();
            }
            else
            {
                m_SelectCountLabel.Hide();
            }
        }
    }

    int MaxVisibleComponents()
    {
        int count = 0;

        if (m_TemplateSize.y != 0.0f)
        {
            // A 300-high panel with 40-high rows needs ceil(7.5) + 1 = 9 rows; the extra row
            // covers partial rows at both edges while scrolling. A zero row height gives 0.
            count = Mathf.CeilToInt(m_ScrollablePanel.height / m_TemplateSize.y) + 1;
        }

        return count;
    }

    void OnScrollPositionChanged(UIComponent comp, Vector2 pos)
    {
        RecycleComponents();
    }

    void OnSizeChanged(UIComponent comp, Vector2 size)
    {
        // Rows take the panel's new width but keep the template height; the pool is rebuilt only
        // when the row count needed changes.
        m_TemplateSize = new Vector2(size.x, m_TemplateSize.y);

        UpdateScrollbar();

        if (MaxVisibleComponents() != component.childCount)
        {
            RefreshEntryComponents();
            RefreshEntries();
        }
    }

    void SortEntries()
    {
        if (m_SortImpl != null)
        {
            // The comparison sorts ascending, and Reverse gives descending when the order
            // dropdown's localized key asks for it.
            m_Assets.Sort(m_SortImpl); // Sort ascending by default

            if (m_SortOrder != null && m_SortOrder.localizedItems[m_SortOrder.selectedIndex] == "PANEL_SORT_DESCENDING")
            {
                m_Assets.Reverse(); // Descending if set otherwise
            }
        }
    }

    protected void OnSortSelectionChanged(UIDropDown dropdown, UIListBox popup, ref bool overridden)
    {
        // Both dropdowns share this handler, and the criterion is always read from the sort-by
        // dropdown.
        string criterion = m_SortBy.localizedItems[m_SortBy.selectedIndex];

        if (!m_SortTypeToImplDict.TryGetValue(criterion, out m_SortImpl))
        {
            m_SortImpl = null;
        }

        SortEntries();
        RefreshVisibleAssets();
        RefreshEntries();
    }

    /// <summary>
    /// Returns the distinct valid ids of the selected visible entries in list order; several
    /// entries from one workshop item appear only once.
    /// </summary>
    public PublishedFileId[] selectedWorkshopItems
    {
        get
        {
            var ids = new List<PublishedFileId>();

            foreach (EntryData entry in m_VisibleAssets)
            {
                PublishedFileId id = entry.publishedFileId;

                if (entry.selected && id != PublishedFileId.invalid && !ids.Contains(id))
                {
                    ids.Add(id);
                }
            }

            return ids.ToArray();
        }
    }
}
