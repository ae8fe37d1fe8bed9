/*
 * Shows one district style package in the content list and keeps its controls in step with the
 * style's metadata. Each time entry data changes, OnEntryDataChanged decides whether the name can
 * be edited, which preview image to show and which buttons to show, and it builds a helper tooltip
 * listing the service levels the style's buildings cover. The asset setter computes a staging
 * folder for the package. OnFolderSelect writes the preview there as a PNG and opens the folder.
 * FileSystemReporter watchers then react to a changed PreviewImage.png by re-saving the style with
 * that image through the dispatcher. ExpandSubAssets fills a shared static panel with one entry
 * per asset the style lists.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Importers;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using ColossalFramework.Packaging;

public class GroupedPackageEntry : PackageEntry
{
    /// <summary>
    /// Template name used to create new sub-asset entries when the shared panel has fewer children
    /// than the style has assets.
    /// </summary>
    static readonly string kStyleAssetEntryTemplate = "StyleAssetEntryTemplate";

    /// <summary>
    /// Extensions returned for the PNG format. Each one gets its own watcher slot in
    /// m_FileSystemReporter, at the same index.
    /// </summary>
    readonly static string[] m_Extensions = Image.GetExtensions(Image.SupportedFileFormat.PNG);

    private const string kPreviewImage = "PreviewImage.png";

    public Texture m_DefaultStylePreview;
    UIPanel m_MainPanel;
    UITextField m_NameField;
    UILabel m_NamePackage;
    UILabel m_AuthorNameLabel;
    UIButton m_ExpandButton;
    UIButton m_SubscribeAllButton;
    /// <summary>
    /// Looked up again by name on every ExpandSubAssets call, so all entries work with whichever
    /// panel that lookup returns.
    /// </summary>
    static UIScrollablePanel m_SubAssetContainer; // needed for associated styles panel callbacks
    UITextureSprite m_Helper;
    UIButton m_FolderSelect;
    string m_StagingPath;
    string m_PreviewPath;

    /// <summary>
    /// Holds one reporter per extension. A null slot means that extension is not being watched.
    /// </summary>
    FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

    public override Package.Asset asset
    {
        get
        {
            return m_EntryData != null ? m_EntryData.asset : null;
        }

        set
        {
            // The field is disabled first, so it stays disabled when there is no entry data to
            // read.
            m_NameField.isEnabled = false;
            if (asset != null)
            {
                DistrictStyleMetaData districtStyleMetaData = asset.Instantiate<DistrictStyleMetaData>();
                // The name can only be edited for styles that are neither built-in nor from the
                // workshop.
                m_NameField.isEnabled = !districtStyleMetaData.builtin && !asset.isWorkshopAsset;

                if (!districtStyleMetaData.builtin)
                {
                    m_NameField.text = asset.name;
                }

                m_NamePackage.text = Path.GetFileName(package.packagePath);
                // Any watchers on the previous staging folder are disposed before the path
                // changes, so they stop reporting for the old package.
                StopWatchingPath();
                m_StagingPath = Path.Combine(DataLocation.localApplicationData, "StylesStagingArea");
                // The folder name is the decimal text of the package path's hash code and can
                // start with a minus sign. The result is
                // localApplicationData/StylesStagingArea/<hash>, holding PreviewImage.png.
                m_StagingPath = Path.Combine(m_StagingPath, package.packagePath.GetHashCode().ToString());
                m_PreviewPath = Path.Combine(m_StagingPath, kPreviewImage);
                // Watching only resumes here if an earlier OnFolderSelect created the folder.
                // Otherwise PrepareStagingArea starts the watchers once the folder exists.
                if (Directory.Exists(m_StagingPath))
                {
                    StartWatchingPath();
                }
            }
        }
    }

    public override void SetNameLabel(string entryName, string authorName)
    {
        // Shows the label as "by <author>", or hides it when the author is null or empty.
        if (!string.IsNullOrEmpty(authorName))
        {
            m_AuthorNameLabel.Show();
            m_AuthorNameLabel.text = "by " + authorName;
        }
        else
        {
            m_AuthorNameLabel.Hide();
        }
    }

    /// <summary>
    /// Disposes the watchers so that a reset entry no longer re-saves a style when files change.
    /// </summary>
    public override void Reset()
    {
        base.Reset();
        StopWatchingPath();
    }

    protected override void Awake()
    {
        base.Awake();
        // FolderSelect, AuthorName and Name2 are used without null checks. The other looked-up
        // controls are checked before use.
        m_FolderSelect = Find<UIButton>("FolderSelect");
        m_FolderSelect.eventClick += OnFolderSelect;

        m_AuthorNameLabel = Find<UILabel>("AuthorName");
        m_AuthorNameLabel.Hide();
        m_NamePackage = Find<UILabel>("Name2");

        m_NameField = Find<UITextField>("Name");
        if (m_NameField != null)
        {
            m_NameField.eventTextSubmitted += (UIComponent c, string text) => OnNameChanged(c, text);
        }

        m_ExpandButton = Find<UIButton>("Expand");
        if (m_ExpandButton != null)
        {
            m_ExpandButton.eventClick += OnExpand;
        }

        m_SubscribeAllButton = Find<UIButton>("SubscribeAll");
        if (m_SubscribeAllButton != null)
        {
            // With the workshop unavailable, the button is hidden and the field set to null.
            // OnEntryDataChanged and OnSubscribeAll then skip it.
            if (ContentManagerPanel.noWorkshop)
            {
                m_SubscribeAllButton.isEnabled = m_SubscribeAllButton.isVisible = false;
                m_SubscribeAllButton = null;
            }
            else
            {
                m_SubscribeAllButton.eventClick += OnSubscribeAll;
            }
        }

        m_MainPanel = Find<UIPanel>("MainPanel");
        if (m_MainPanel != null)
        {
            // The entry's height is set to match its main panel.
            component.height = m_MainPanel.height;
        }

        m_Helper = Find<UITextureSprite>("Helper");
    }

    /// <summary>
    /// Creates the folder if needed and overwrites PreviewImage.png with the texture encoded as
    /// PNG. It then replaces any watchers with fresh ones on the now-existing folder.
    /// </summary>
    private void PrepareStagingArea(Texture2D previewTexture)
    {
        Directory.CreateDirectory(m_StagingPath);
        File.WriteAllBytes(m_PreviewPath, previewTexture.EncodeToPNG());
        StopWatchingPath();
        StartWatchingPath();
    }

    private void StartWatchingPath()
    {
        // StopWatchingPath must run before this loop, because it overwrites each slot without
        // disposing the reporter already there. Each filter is "*" followed by one extension, and
        // Refresh is the callback.
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], m_StagingPath, Refresh);
            if (m_FileSystemReporter[i] != null)
            {
                m_FileSystemReporter[i].Start();
            }
        }
    }

    /// <summary>
    /// Restarts the reporters kept by SuspendWatchingPath without recreating them. Slots that
    /// StopWatchingPath emptied stay empty.
    /// </summary>
    private void ResumeWatchingPath()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            if (m_FileSystemReporter[i] != null)
            {
                m_FileSystemReporter[i].Start();
            }
        }
    }

    /// <summary>
    /// Stops reporting but keeps the reporters, so ResumeWatchingPath can restart them.
    /// </summary>
    private void SuspendWatchingPath()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            if (m_FileSystemReporter[i] != null)
            {
                m_FileSystemReporter[i].Stop();
            }
        }
    }

    /// <summary>
    /// Stops, disposes and clears every slot, so StartWatchingPath can create new reporters.
    /// </summary>
    private void StopWatchingPath()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            if (m_FileSystemReporter[i] != null)
            {
                m_FileSystemReporter[i].Stop();
                m_FileSystemReporter[i].Dispose();
                m_FileSystemReporter[i] = null;
            }
        }
    }

    /// <summary>
    /// Runs through the dispatcher after Refresh. It saves the style under its current name using
    /// the staged preview file, then resumes the watchers that Refresh suspended.
    /// </summary>
    private void ReloadSavePackage()
    {
        DistrictStyleMetaData districtStyleMetaData = asset.Instantiate<DistrictStyleMetaData>();
        if (districtStyleMetaData != null)
        {
            StylesHelper.SaveStyle(districtStyleMetaData, asset.name, false, m_PreviewPath);
        }
        ResumeWatchingPath();
    }

    private void Refresh(object sender, ReporterEventArgs e)
    {
        FileSystemEventArgs fileSystemEventArgs = (FileSystemEventArgs)e.arguments;
        string text = fileSystemEventArgs.FullPath;

        // Only a file named PreviewImage.png, in any letter case, triggers a reload. Other
        // matching files are ignored.
        if (string.Compare(Path.GetFileName(text), kPreviewImage, StringComparison.OrdinalIgnoreCase) == 0)
        {
            // Suspending first stops further events from queuing more reloads until
            // ReloadSavePackage resumes the watchers.
            SuspendWatchingPath();
            ThreadHelper.dispatcher.Dispatch(() => ReloadSavePackage());
        }
    }

    public void OnFolderSelect(UIComponent component, UIMouseEventParameter p)
    {
        DistrictStyleMetaData districtStyleMetaData = asset.Instantiate<DistrictStyleMetaData>();
        if (districtStyleMetaData != null)
        {
            Texture2D texture2D = null;
            // The preview is chosen in this order: steamPreviewRef, then imageRef, then a copy of
            // the default texture. OnEntryDataChanged uses imageRef before steamPreviewRef.
            if (districtStyleMetaData.steamPreviewRef != null)
            {
                texture2D = districtStyleMetaData.steamPreviewRef.Instantiate<Texture2D>();
            }
            else if (districtStyleMetaData.imageRef != null)
            {
                texture2D = districtStyleMetaData.imageRef.Instantiate<Texture2D>();
            }
            else
            {
                texture2D = Instantiate(m_DefaultStylePreview) as Texture2D;
            }

            PrepareStagingArea(texture2D);

            Utils.OpenInFileBrowser(m_StagingPath);
        }
    }

    public void OnNameChanged(UIComponent c, string text)
    {
        // A blank or whitespace-only name cancels the edit and renames nothing.
        if (text.IsNullOrWhiteSpace())
        {
            m_NameField.Cancel();
            return;
        }
        // string.Equals is ordinal and case-sensitive, so changing only the letter case ("Style"
        // to "style") still renames.
        if (m_NameField.isEnabled && !asset.name.Equals(text))
        {
            StylesHelper.RenameStyle(asset, text);
        }
    }

    void OnExpand(UIComponent c, UIMouseEventParameter p)
    {
        ExpandSubAssets(asset);
    }

    void OnSubscribeAll(UIComponent c, UIMouseEventParameter p)
    {
        DistrictStyleMetaData districtStyleMetaData = asset.Instantiate<DistrictStyleMetaData>();
        // The button stays disabled after a click until OnEntryDataChanged sets it again.
        if (m_SubscribeAllButton != null)
        {
            m_SubscribeAllButton.isEnabled = false;
        }
        for (int i =0; i < districtStyleMetaData.assets.Length; i++)
        {
            // Asset names are read as "<id>.<rest>". For example, "123456.House_Data" gives the id
            // 123456. Names with no dot, names starting with a dot, and prefixes that are not
            // numeric are skipped.
            int index = districtStyleMetaData.assets[i].IndexOf(".");
            if (index > 0 && index < districtStyleMetaData.assets[i].Length)
            {
                string wid = districtStyleMetaData.assets[i].Substring(0, index);
                ulong id;
                if (UInt64.TryParse(wid, out id))
                {
                    PublishedFileId pfid = new PublishedFileId(id);
                    // Only ids other than PublishedFileId.invalid are sent to the workshop for
                    // subscription.
                    if (pfid != PublishedFileId.invalid)
                    {
                        PlatformService.workshop.Subscribe(pfid);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reuses the panel's existing children in order, creates entries from the template when there
    /// are too few, and destroys any extras. For example, 3 children and 5 assets reuse entries 0–2
    /// and create 3–4, while 5 children and 2 assets reuse 0–1 and destroy 2–4.
    /// </summary>
    public static void ExpandSubAssets(Package.Asset asset)
    {
        m_SubAssetContainer = UIView.Find<UIScrollablePanel>("SubAssetContent");

        // For a null asset or one that is not a district style, the panel is left as it is and not
        // shown.
        if (asset != null && asset.type == UserAssetType.DistrictStyleMetaData)
        {
            DistrictStyleMetaData districtStyleMetaData = asset.Instantiate<DistrictStyleMetaData>();
            if (districtStyleMetaData != null)
            {
                int i = 0;
                for (; i < districtStyleMetaData.assets.Length; ++i)
                {
                    StyleAssetEntry entry;
                    if (i >= m_SubAssetContainer.components.Count)
                    {
                        entry = UITemplateManager.Get<StyleAssetEntry>(kStyleAssetEntryTemplate);
                        m_SubAssetContainer.AttachUIComponent(entry.gameObject);
                    }
                    else
                    {
                        entry = m_SubAssetContainer.components[i].GetComponent<StyleAssetEntry>();
                    }
                    entry.entryName = districtStyleMetaData.assets[i];
                    // Every sub-entry points back to the parent style asset, not to the building
                    // it names.
                    entry.asset = asset;
                    // An image is set only when the named asset can be found by PackageManager and
                    // its metadata has an image reference.
                    Package.Asset metaAsset = PackageManager.FindAssetByName(districtStyleMetaData.assets[i]);
                    if (metaAsset != null)
                    {
                        CustomAssetMetaData customAssetMetaData = metaAsset.Instantiate<CustomAssetMetaData>();
                        if (customAssetMetaData != null && customAssetMetaData.imageRef != null)
                        {
                            entry.image = customAssetMetaData.imageRef.Instantiate<Texture2D>();                            
                        }
                    }
                    string wid = districtStyleMetaData.assets[i];
                    int index = wid.IndexOf(".");
                    // A name that starts with a dot gives an empty prefix, which fails to parse
                    // and so yields an invalid id.
                    if (index != -1)
                    {
                        wid = wid.Substring(0, index);
                        ulong id;
                        entry.publishedFileId = UInt64.TryParse(wid, out id) ? new PublishedFileId(id) : PublishedFileId.invalid;
                    }
                    else
                    {
                        entry.publishedFileId = PublishedFileId.invalid;
                    }

                    // Each entry gets half of (container width − 1). For example, a width of 401
                    // gives entries 200 wide.
                    entry.component.size = new Vector2((m_SubAssetContainer.size.x - 1) / 2, entry.component.size.y);
                }
                // The child at index i is always the one removed. Count shrinks each time, so the
                // loop ends when Count equals i.
                while (m_SubAssetContainer.components.Count > i)
                {
                    UIComponent c = m_SubAssetContainer.components[i];
                    m_SubAssetContainer.RemoveUIComponent(c);
                    UnityEngine.Object.Destroy(c.gameObject);
                }

                // With no assets, every child has been removed and the panel stays hidden.
                if (i > 0)
                {
                    UIComponent substylesPanel = m_SubAssetContainer.parent;
                    // The handler is removed before it is added, so repeated expands never
                    // register it more than once.
                    substylesPanel.Find<UIButton>("Back").eventClicked -= OnSubAssetPanelClosed;
                    substylesPanel.Find<UIButton>("Back").eventClicked += OnSubAssetPanelClosed;
                    substylesPanel.Show(true);
                }
            }
        }
    }

    private static void OnSubAssetPanelClosed(UIComponent c, UIMouseEventParameter p)
    {
        // Unregisters itself, so the handler is attached only while the panel is open.
        m_SubAssetContainer.parent.Find<UIButton>("Back").eventClicked -= OnSubAssetPanelClosed;
        m_SubAssetContainer.parent.Hide();
    }

    protected override void OnEntryDataChanged()
    {
        base.OnEntryDataChanged();

        if (asset != null && asset.type == UserAssetType.DistrictStyleMetaData)
        {
            DistrictStyleMetaData districtStyleMetaData = asset.Instantiate<DistrictStyleMetaData>();

            if (districtStyleMetaData != null)
            {
                if (m_NameField != null)
                {
                    m_NameField.isEnabled = !districtStyleMetaData.builtin && !asset.isWorkshopAsset;
                    m_NamePackage.isVisible = true;
                    if (districtStyleMetaData.builtin)
                    {
                       // The two built-in European styles get localized names and hide the package
                       // label. Other built-in styles keep whatever text the field already has.
                       if (districtStyleMetaData.name.Equals(DistrictStyle.kEuropeanStyleName))
                        {
                             m_NameField.text = Locale.Get("STYLES_EUROPEAN_NORMAL");
                             m_NamePackage.isVisible = false;
                        }
                        else if (districtStyleMetaData.name.Equals(DistrictStyle.kEuropeanSuburbiaStyleName))
                        {
                            m_NameField.text = Locale.Get("STYLES_EUROPEANSUBURBIA");
                            m_NamePackage.isVisible = false;
                        }
                    }
                }
                if (m_Image != null)
                {
                    if (m_Image.texture != null)
                    {
                        // The previous texture is destroyed before a new one is created, on every
                        // data change.
                        Destroy(m_Image.texture);
                    }
                    // The preview is chosen in this order: imageRef, then steamPreviewRef, then a
                    // copy of the default. Clamp mode stops the texture from repeating at its
                    // edges.
                    if (districtStyleMetaData.imageRef != null)
                    {                        
                        m_Image.texture = districtStyleMetaData.imageRef.Instantiate<Texture2D>();
                    }
                    else if (districtStyleMetaData.steamPreviewRef != null)
                    {                        
                        m_Image.texture = districtStyleMetaData.steamPreviewRef.Instantiate<Texture2D>();                        
                    }
                    else
                    {
                        m_Image.texture = Instantiate(m_DefaultStylePreview) as Texture2D;
                    }
                    if (m_Image.texture != null)
                    {
                        m_Image.texture.wrapMode = TextureWrapMode.Clamp;
                    }
                }
                if(m_DeleteButton != null)
                {
                    // Published items offer "unsubscribe" and local ones offer "delete". Built-in
                    // styles cannot be removed.
                    m_DeleteButton.tooltipLocaleID = publishedFileId == PublishedFileId.invalid ? "CONTENT_DELETE" : "CONTENT_UNSUBSCRIBE";
                    m_DeleteButton.isVisible = m_DeleteButton.isEnabled = !districtStyleMetaData.builtin;
                }
                if (m_ViewButton != null)
                {
                    m_ViewButton.isVisible = m_ViewButton.isEnabled = publishedFileId != PublishedFileId.invalid;
                    // The folder button appears exactly when the view button is disabled, which is
                    // when the item is unpublished.
                    m_FolderSelect.isVisible = !m_ViewButton.isEnabled;
                }
                if (m_ShareButton != null)
                {
                    m_ShareButton.isEnabled = !districtStyleMetaData.builtin;
                    m_ShareButton.localeID = publishedFileId == PublishedFileId.invalid ? "CONTENT_SHARE" : "CONTENT_UPDATE";
                    // Unpublished styles can be shared. Published styles hide the button while
                    // details are pending, then show it only when the current user is the item's
                    // creator.
                    if (!districtStyleMetaData.builtin)
                    {
                        if (publishedFileId == PublishedFileId.invalid)
                        {
                            m_ShareButton.Show();
                        }
                        else if (m_EntryData.detailsPending)
                        {
                            m_ShareButton.Hide();
                        }
                        else
                        {
                            m_ShareButton.isVisible = PlatformService.userID == m_WorkshopDetails.creatorID;
                        }
                    }
                    else
                    {
                        m_ShareButton.isVisible = m_ShareButton.isEnabled = false;
                    }
                }
                if (m_ExpandButton != null)
                {
                    m_ExpandButton.isVisible = districtStyleMetaData.assets.Length > 0 && !districtStyleMetaData.builtin;
                }
                // Each listed asset is sorted into one of three cases. An asset found locally with
                // a width below 1 marks the style as legacy. Other local assets record their
                // service level, but only until a legacy asset has been seen. An asset not found
                // locally but with a numeric prefix counts as a workshop asset that is not
                // installed.
                bool containsLegacyAssets = false;
                bool containsWVAssets = false;
                HashSet<int> serviceLevelsInStyle = new HashSet<int>();
                Dictionary<int, int> buildingVariationFrequencies = new Dictionary<int, int>();

                for (int i = 0; i < districtStyleMetaData.assets.Length; i++)
                {
                    Package.Asset metaAsset = PackageManager.FindAssetByName(districtStyleMetaData.assets[i]);
                    CustomAssetMetaData customAssetMetaData = metaAsset != null ? metaAsset.Instantiate<CustomAssetMetaData>() : null;
                    if (customAssetMetaData != null) // local asset
                    {
                        if (customAssetMetaData.width < 1)
                        {
                            containsLegacyAssets = true;
                        }
                        else if (!containsLegacyAssets)
                        {
                            int serviceLevel = DistrictStyle.GetServiceLevelIndex(customAssetMetaData.service, customAssetMetaData.subService, customAssetMetaData.level);
                            serviceLevelsInStyle.Add(serviceLevel);
                            // The key gives each service level four width slots. For example,
                            // service level 3 with width 2 gives 3*4+1 = 13.
                            int serviceLevelWidth = serviceLevel * 4 + (customAssetMetaData.width - 1);
                            if (buildingVariationFrequencies.ContainsKey(serviceLevelWidth))
                            {
                                buildingVariationFrequencies[serviceLevelWidth]++;
                            }
                            else
                            {
                                buildingVariationFrequencies[serviceLevelWidth] = 1;
                            }
                        }
                    }
                    else
                    {
                        int index = districtStyleMetaData.assets[i].IndexOf(".");
                        if (index > 0 && index < districtStyleMetaData.assets[i].Length)
                        {
                            string wid = districtStyleMetaData.assets[i].Substring(0, index);
                            ulong id;
                            if (UInt64.TryParse(wid, out id))
                            {
                                containsWVAssets = true;
                            }
                        }
                    }
                }
                if (m_Helper != null)
                {
                    // The helper tooltip has a header and then one localized line per service
                    // level. HashSet order decides the order of those lines. The legacy message
                    // takes the place of this list whenever any legacy asset was found.
                    if (!containsLegacyAssets && serviceLevelsInStyle.Count > 0)
                    {
                        ItemClass.Service service;
                        ItemClass.SubService subService;
                        ItemClass.Level level;
                        string tooltip = Locale.Get("CONTENTMANAGER_STYLEREPLACES") + "\n";
                        
                        foreach (int se in serviceLevelsInStyle)
                        {
                            DistrictStyle.InterpretServiceLevelIndex(se, out service, out subService, out level);
                            tooltip += DistrictStyle.ServiceLevelToLocalizedString(service, subService, level) + "\n";
                        }
                        m_Helper.isVisible = true;
                        m_Helper.tooltip = tooltip;
                    }
                    else if(containsLegacyAssets)
                    {
                        m_Helper.isVisible = true;
                        m_Helper.tooltip = Locale.Get("CONTENTMANAGER_STYLELEGACY");
                    }                    
                    else
                    {
                        m_Helper.isVisible = false;                        
                    }
                }
                if (m_SubscribeAllButton != null)
                {
                    // The button can only be used when the platform service is active and at least
                    // one listed workshop asset is missing locally. It is hidden for built-in
                    // styles.
                    m_SubscribeAllButton.isEnabled = PlatformService.active && containsWVAssets;
                    m_SubscribeAllButton.isVisible = !districtStyleMetaData.builtin;
                }
            }
        }
    }
}
