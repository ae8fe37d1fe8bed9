/*
 * Stages a user asset in a new per-session folder and publishes it as a workshop item, either
 * creating a new item or updating an existing one. SetAsset fills the title, description and tags
 * from the asset's metadata. PrepareStagingArea then writes the preview PNG, deploys the package
 * into a Content subfolder and starts file watchers. Share either requests a new item, whose
 * creation callback calls UpdateItem, or calls UpdateItem directly. Update polls the upload handle
 * each frame, and a successful submit closes the panel, which stops the watchers and deletes the
 * staging folder.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using ColossalFramework.Threading;
using System;
using System.IO;
using UnityEngine;

public class WorkshopAssetUploadPanel : UICustomControl
{
    /// <summary>
    /// Fallback preview for maps, and also for any preview that reaches PrepareStagingArea as
    /// something other than a Texture2D, such as a save game with no preview.
    /// </summary>
    public Texture m_DefaultMapPreviewTexture;

    public Texture m_DefaultAssetPreviewTexture;

    public Texture m_DefaultColorCorrectionPreviewTexture;

    public Texture m_DefaultStylePreviewTexture;

    /// <summary>
    /// Fallback preview for map themes, and also for scenarios that have no preview reference.
    /// </summary>
    public Texture m_DefaultMapThemePreviewTexture;

    private UILabel m_Caption;

    private UITextField m_Title;

    private UITextField m_Desc;

    private UITextField m_ChangeNote;

    private UITextureSprite m_SnapShot;

    private UIProgressBar m_UpdateBar;

    private UILabel m_UpdateText;

    private UIButton m_ShareButton;

    private UIButton m_LegalLink;

    private UIButton m_FolderSelect;

    /// <summary>
    /// Stays invalid until UpdateItem starts an upload; both Update polling and OnItemSubmitted
    /// ignore everything while it is invalid.
    /// </summary>
    private UGCHandle m_CurrentHandle = UGCHandle.invalid;

    private Package.Asset m_TargetAsset;

    /// <summary>
    /// A GUID-named folder under local application data, created per staged asset; null when the
    /// asset type is unsupported or its metadata fails to load.
    /// </summary>
    private string m_StagingPath;

    private const string kPreviewImage = "PreviewImage.png";

    private string m_PreviewPath;

    /// <summary>
    /// Ends with a directory separator and holds the deployed package; UpdateItem uploads its whole
    /// tree.
    /// </summary>
    private string m_ContentPath;

    /// <summary>
    /// Either a fixed single tag chosen by asset type or the metadata's own steamTags array.
    /// </summary>
    private string[] m_Tags;

    /// <summary>
    /// Invalid means Share must create a new item first; SetAsset(asset, id) or OnItemCreated
    /// supplies a real id.
    /// </summary>
    private PublishedFileId m_PublishedFileId = PublishedFileId.invalid;

    /// <summary>
    /// One watcher is kept per PNG extension the image importer reports, so both arrays always have
    /// the same length.
    /// </summary>
    private static readonly string[] m_Extensions = Image.GetExtensions(Image.SupportedFileFormat.PNG);

    /// <summary>
    /// Slots are null while nothing is being watched; StopWatchingPath resets them to null.
    /// </summary>
    private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

    private void Awake()
    {
        m_Caption = Find<UILabel>("CaptionLabel");
        m_ShareButton = Find<UIButton>("Share");
        m_ShareButton.eventClick += this.OnShare;
        // Share stays disabled until SetAssetInternal successfully reads metadata for a supported
        // asset type.
        m_ShareButton.isEnabled = false;
        m_LegalLink = Find<UIButton>("LegalLink");
        m_LegalLink.eventClick += this.OnLegalAgreement;
        m_FolderSelect = Find<UIButton>("FolderSelect");
        m_FolderSelect.eventClick += this.OnFolderSelect;
        m_Title = Find<UITextField>("Title");
        m_Desc = Find<UITextField>("Desc");
        m_ChangeNote = Find<UITextField>("ChangeNote");
        m_SnapShot = Find<UITextureSprite>("SnapShot");
        m_UpdateBar = Find<UIProgressBar>("UpdateBar");
        // The progress bar and status text stay hidden until an upload handle exists and Update
        // starts showing them.
        m_UpdateBar.Hide();
        m_UpdateText = Find<UILabel>("UpdateText");
        m_UpdateText.Hide();
    }

    private void OnEnable()
    {
        // Workshop events are subscribed only while the panel is enabled, so results that arrive
        // while it is disabled are never handled.
        PlatformService.workshop.eventCreateItem += OnItemCreated;
        PlatformService.workshop.eventSubmitItemUpdate += OnItemSubmitted;
    }

    private void OnDisable()
    {
        PlatformService.workshop.eventCreateItem -= OnItemCreated;
        PlatformService.workshop.eventSubmitItemUpdate -= OnItemSubmitted;
    }

    private void Update()
    {
        // Polling happens only while the panel is visible and an upload started by UpdateItem is
        // in progress.
        if (component.isVisible && m_CurrentHandle != UGCHandle.invalid)
        {
            ItemUpdateStatus updateStatus = PlatformService.workshop.GetUpdateStatus(m_CurrentHandle);
            m_UpdateText.isVisible = updateStatus != ItemUpdateStatus.Invalid;
            m_UpdateText.text = Locale.Get("WORKSHOP_UPDATESTATUS", updateStatus.ToString());
            float updateProgress = PlatformService.workshop.GetUpdateProgress(m_CurrentHandle);
            // The bar appears only during the two upload phases; other statuses show text only.
            m_UpdateBar.isVisible = updateStatus == ItemUpdateStatus.UploadingPreviewFile || updateStatus == ItemUpdateStatus.UploadingContent;
            m_UpdateBar.value = updateProgress;
            // Share is re-enabled only once the status returns to Invalid, so it stays disabled
            // during every reported phase, and a failed submit can be retried afterwards.
            m_ShareButton.isEnabled = updateStatus == ItemUpdateStatus.Invalid;
        }
    }

    private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
    {
        component.CenterToParent();
    }

    /// <summary>
    /// Called by the file watchers. Only a file named PreviewImage.png triggers a reload, compared
    /// without case, so "previewimage.PNG" matches and "Other.png" is ignored.
    /// </summary>
    private void Refresh(object sender, ReporterEventArgs e)
    {
        string fileName = e.arguments.FullPath;
        if (string.Compare(Path.GetFileName(fileName), kPreviewImage, StringComparison.OrdinalIgnoreCase) == 0)
        {
            // The reload is dispatched to the main thread because Unity textures can only be
            // created and destroyed there.
            ThreadHelper.dispatcher.Dispatch(delegate
            {
                ReloadPreviewImage();
            });
        }
    }

    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            component.CenterToParent();
            component.Focus();
        }
    }

    /// <summary>
    /// Reads the text fields at call time, so edits the user made after staging are what gets
    /// uploaded.
    /// </summary>
    private void UpdateItem()
    {
        try
        {
            string title = m_Title.text;
            string description = m_Desc.text;
            string changeNote = m_ChangeNote.text;
            // Every file under the content folder is passed in; WorkshopHelper re-saves only those
            // with the package extension, compared without case, using the published id string.
            string[] documentDirs = Directory.GetFiles(m_ContentPath, "*.*", SearchOption.AllDirectories);
            WorkshopHelper.VerifyAndFinalizeFiles(documentDirs, m_PublishedFileId.ToString());
            // The handle returned here switches on Update's progress display and lets
            // OnItemSubmitted act.
            m_CurrentHandle = PlatformService.workshop.UpdateItem(m_PublishedFileId, title, description, changeNote, m_PreviewPath, m_ContentPath, m_Tags);
        }
        catch (Exception e)
        {
            // On failure the handle keeps its previous value; the error is logged and forwarded to
            // the UI as a StagingException.
            CODebugBase<LogChannel>.Error(LogChannel.Core, e.GetType() + " " + e.Message);
            UIView.ForwardException(new StagingException("Workshop Staging Failed", e));
        }
    }

    public void OnLegalAgreement(UIComponent component, UIMouseEventParameter p)
    {
        PlatformService.ActivateGameOverlay(GameOverlayDialog.LegalAgreement);
    }

    public void OnFolderSelect(UIComponent component, UIMouseEventParameter p)
    {
        Utils.OpenInFileBrowser(m_StagingPath);
    }

    /// <summary>
    /// With no id, CreateItem only sends a request; the upload starts later in OnItemCreated. If
    /// the request fails to start, it is only logged.
    /// </summary>
    public void OnShare(UIComponent component, UIMouseEventParameter p)
    {
        if (m_PublishedFileId == PublishedFileId.invalid)
        {
            if (!PlatformService.workshop.CreateItem())
            {
                CODebugBase<LogChannel>.Log(LogChannel.Core, "An error occurred while creating a new workshop item");
            }
        }
        else
        {
            UpdateItem();
        }
    }

    /// <summary>
    /// Watchers are stopped before the folder is deleted so no change events fire for removed
    /// files.
    /// </summary>
    public void OnClosed()
    {
        StopWatchingPath();
        try
        {
            // When no staging area was created the path is null; any exception from the delete is
            // only logged.
            DirectoryUtils.DeleteDirectory(m_StagingPath);
        }
        catch (Exception e)
        {
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Failed to delete " + m_StagingPath + "\n" + e);
        }
        finally
        {
            // Runs in finally so the panel hides even when the delete fails.
            UIView.library.Hide(GetType().Name, -1);
        }
    }

    private void OnItemSubmitted(SubmitItemUpdateResult res, bool ioError)
    {
        // Ignores submit results while hidden or when this panel has not started an upload.
        if (component.isVisible && m_CurrentHandle != UGCHandle.invalid)
        {
            if (res.result == Result.OK)
            {
                if (m_PublishedFileId != PublishedFileId.invalid)
                {
                    PlatformService.ActivateGameOverlayToWorkshopItem(m_PublishedFileId);
                }
                // On success the workshop overlay opens on the item before the panel closes and
                // removes the staging folder.
                OnClosed();
            }
            else
            {
                // On failure the panel stays open with its staging folder, so Share can be pressed
                // again once Update sees the status return to Invalid.
                UIView.ForwardException(new WorkshopException("Error submitting workshop item:" + res.result, null));
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Error submitting workshop item [" + res.result + "]");
            }
        }
    }

    /// <summary>
    /// Failed creations are silently ignored; on success the new id is stored so later Share clicks
    /// go straight to UpdateItem.
    /// </summary>
    private void OnItemCreated(CreateItemResult res, bool ioError)
    {
        if (component.isVisible && res.result == Result.OK)
        {
            if (res.userNeedsToAcceptWorkshopLegalAgreement)
            {
                // The legal agreement overlay is only opened; the upload below starts without
                // waiting for it.
                PlatformService.ActivateGameOverlay(GameOverlayDialog.LegalAgreement);
            }
            m_PublishedFileId = res.publishedFileId;
            UpdateItem();
        }
    }

    private void StartWatchingPath()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            // The filter is "*" plus the extension, so ".png" gives "*.png"; each reporter calls
            // Refresh for matching files in the staging folder.
            m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], m_StagingPath, Refresh);
            if (m_FileSystemReporter[i] != null)
            {
                m_FileSystemReporter[i].Start();
            }
        }
    }

    private void StopWatchingPath()
    {
        for (int i = 0; i < m_Extensions.Length; i++)
        {
            if (m_FileSystemReporter[i] != null)
            {
                // Each reporter is stopped, disposed and nulled, so a repeated call does nothing.
                m_FileSystemReporter[i].Stop();
                m_FileSystemReporter[i].Dispose();
                m_FileSystemReporter[i] = null;
            }
        }
    }

    private void PrepareStagingArea(Texture previewTexture)
    {
        // The same GUID string names the staging folder and is passed as the first argument to
        // Deploy.
        string path = Guid.NewGuid().ToString();
        m_StagingPath = Path.Combine(Path.Combine(DataLocation.localApplicationData, "WorkshopStagingArea"), path);
        Directory.CreateDirectory(m_StagingPath);
        Texture2D previewImageInput = previewTexture as Texture2D;
        // Any preview that is null or not a Texture2D is replaced by a copy of the default map
        // preview.
        if (previewImageInput == null)
        {
            previewImageInput = UnityEngine.Object.Instantiate(m_DefaultMapPreviewTexture) as Texture2D;
        }
        m_PreviewPath = Path.Combine(m_StagingPath, kPreviewImage);
        // The preview is written to disk and then loaded back, so the sprite always shows the file
        // that will be uploaded.
        File.WriteAllBytes(m_PreviewPath, previewImageInput.EncodeToPNG());
        ReloadPreviewImage();
        m_ContentPath = Path.Combine(m_StagingPath, "Content" + Path.DirectorySeparatorChar);
        Directory.CreateDirectory(m_ContentPath);
        string folderName = Path.GetFileName(m_TargetAsset.package.packagePath);
        // If packagePath yields no file name, for example because it ends with a separator,
        // packageName is used instead; the package extension is then added to build the deployed
        // file name.
        string packageName = ((!string.IsNullOrEmpty(folderName)) ? folderName : m_TargetAsset.package.packageName);
        m_TargetAsset.package.Deploy(path, Path.Combine(m_ContentPath, PathUtils.AddExtension(packageName, PackageManager.packageExtension)), true);
        // Watchers start last, so writing the initial preview above does not trigger a reload.
        StartWatchingPath();
    }

    /// <summary>
    /// Used for an existing item: details are requested asynchronously, and if they arrive after
    /// SetAssetInternal they replace the default title and description it sets.
    /// </summary>
    public void SetAsset(Package.Asset asset, PublishedFileId id)
    {
        m_PublishedFileId = id;
        RequestDetails();
        m_ShareButton.localeID = ((id != PublishedFileId.invalid) ? "WORKSHOP_UPDATE" : "WORKSHOP_SHARE");
        SetAssetInternal(asset);
    }

    /// <summary>
    /// Used for a new item, so Share must create one before uploading.
    /// </summary>
    public void SetAsset(Package.Asset asset)
    {
        m_PublishedFileId = PublishedFileId.invalid;
        m_ShareButton.localeID = "WORKSHOP_SHARE";
        SetAssetInternal(asset);
    }

    private void OnDetailsReceived(UGCDetails details, bool ioError)
    {
        // The details event may carry other items, so only the id this panel is waiting for is
        // accepted; the handler unsubscribes after that first match.
        if (m_PublishedFileId == details.publishedFileId)
        {
            PlatformService.workshop.eventUGCRequestUGCDetailsCompleted -= OnDetailsReceived;
            m_Title.text = details.title;
            m_Desc.text = details.description;
        }
    }

    public void RequestDetails()
    {
        if (m_PublishedFileId != PublishedFileId.invalid)
        {
            // Removing before adding keeps exactly one subscription when details are requested
            // repeatedly.
            PlatformService.workshop.eventUGCRequestUGCDetailsCompleted -= OnDetailsReceived;
            PlatformService.workshop.eventUGCRequestUGCDetailsCompleted += OnDetailsReceived;
            PlatformService.workshop.RequestItemDetails(m_PublishedFileId);
        }
    }

    private void OnDestroy()
    {
        // Drops the details handler in case a response never arrived.
        PlatformService.workshop.eventUGCRequestUGCDetailsCompleted -= OnDetailsReceived;
    }

    private void ReloadPreviewImage()
    {
        // The previous sprite texture is destroyed so repeated reloads do not accumulate textures.
        if (m_SnapShot.texture != null)
        {
            UnityEngine.Object.Destroy(m_SnapShot.texture);
        }
        Image img = new Image(m_PreviewPath);
        // The image is read back from disk and scaled to a fixed 400 by 224 before display.
        img.Resize(400, 224);
        m_SnapShot.texture = img.CreateTexture();
        m_SnapShot.texture.wrapMode = TextureWrapMode.Clamp;
    }

    /// <summary>
    /// Clears the previous asset's paths, tags and handle and disables Share. Share is enabled
    /// again only if the asset is a supported type and its metadata instantiates.
    /// </summary>
    private void SetAssetInternal(Package.Asset asset)
    {
        m_StagingPath = null;
        m_PreviewPath = null;
        m_ContentPath = null;
        m_Tags = null;
        m_CurrentHandle = UGCHandle.invalid;
        m_ShareButton.isEnabled = false;
        m_UpdateBar.isVisible = false;
        m_UpdateText.isVisible = false;
        m_TargetAsset = asset;
        // Each type branch falls back to asset.name when the metadata name is null or empty, then
        // stages with a type-specific preview and tags.
        if (asset.type == UserAssetType.MapMetaData)
        {
            MapMetaData map = asset.Instantiate<MapMetaData>();
            if (map != null)
            {
                m_ShareButton.isEnabled = true;
                m_Caption.localeID = "WORKSHOP_PUBLISHMAP";
                string mapName = ((!string.IsNullOrEmpty(map.mapName)) ? map.mapName : asset.name);
                m_Title.text = mapName;
                m_Desc.text = mapName;
                m_ChangeNote.text = string.Empty;
                Texture previewTexture = null;
                if (map.steamPreviewRef != null)
                {
                    previewTexture = map.steamPreviewRef.Instantiate<Texture>();
                    if (previewTexture != null)
                    {
                        previewTexture.wrapMode = TextureWrapMode.Clamp;
                    }
                }
                else
                {
                    // A map whose preview reference exists but instantiates to null still works,
                    // because PrepareStagingArea substitutes the default map texture.
                    previewTexture = UnityEngine.Object.Instantiate(m_DefaultMapPreviewTexture) as Texture2D;
                }
                m_Tags = new string[1] { "Map" };
                PrepareStagingArea(previewTexture);
            }
        }
        else if (asset.type == UserAssetType.SaveGameMetaData)
        {
            SaveGameMetaData save = asset.Instantiate<SaveGameMetaData>();
            if (save != null)
            {
                m_ShareButton.isEnabled = true;
                m_Caption.localeID = "WORKSHOP_PUBLISHSAVE";
                string saveName = ((!string.IsNullOrEmpty(save.cityName)) ? save.cityName : asset.name);
                m_Title.text = saveName;
                // Save games, custom assets and district styles append " by " and the platform
                // user's persona name to the default description.
                m_Desc.text = saveName + " by " + PlatformService.user.personaName;
                m_ChangeNote.text = string.Empty;
                Texture previewTexture2 = null;
                if (save.steamPreviewRef != null)
                {
                    previewTexture2 = save.steamPreviewRef.Instantiate<Texture>();
                    if (previewTexture2 != null)
                    {
                        previewTexture2.wrapMode = TextureWrapMode.Clamp;
                    }
                }
                // There is no default for save games; a missing preview reaches PrepareStagingArea
                // as null and becomes the default map texture.
                m_Tags = new string[1] { "SaveGame" };
                PrepareStagingArea(previewTexture2);
            }
        }
        else if (asset.type == UserAssetType.CustomAssetMetaData)
        {
            CustomAssetMetaData assetMetaData = asset.Instantiate<CustomAssetMetaData>();
            if (assetMetaData != null)
            {
                m_ShareButton.isEnabled = true;
                m_Caption.localeID = "WORKSHOP_PUBLISHASSET";
                string assetName = ((!string.IsNullOrEmpty(assetMetaData.name)) ? assetMetaData.name : asset.name);
                m_Title.text = assetName;
                m_Desc.text = assetName + " by " + PlatformService.user.personaName;
                m_ChangeNote.text = string.Empty;
                Texture previewTexture3 = null;
                if (assetMetaData.steamPreviewRef != null)
                {
                    previewTexture3 = assetMetaData.steamPreviewRef.Instantiate<Texture>();
                    if (previewTexture3 != null)
                    {
                        previewTexture3.wrapMode = TextureWrapMode.Clamp;
                    }
                }
                else
                {
                    previewTexture3 = UnityEngine.Object.Instantiate(m_DefaultAssetPreviewTexture) as Texture2D;
                }
                // Custom asset tags come straight from the metadata, as with district styles.
                m_Tags = assetMetaData.steamTags;
                PrepareStagingArea(previewTexture3);
            }
        }
        else if (asset.type == UserAssetType.ColorCorrection)
        {
            ColorCorrectionMetaData assetMetaData2 = asset.Instantiate<ColorCorrectionMetaData>();
            if (assetMetaData2 != null)
            {
                m_ShareButton.isEnabled = true;
                m_Caption.localeID = "WORKSHOP_PUBLISHASSET";
                string assetName2 = ((!string.IsNullOrEmpty(assetMetaData2.name)) ? assetMetaData2.name : asset.name);
                m_Title.text = assetName2;
                m_Desc.text = assetName2;
                m_ChangeNote.text = string.Empty;
                // Colour corrections always use the default texture, since their metadata provides
                // no preview here.
                Texture previewTexture4 = UnityEngine.Object.Instantiate(m_DefaultColorCorrectionPreviewTexture) as Texture2D;
                m_Tags = new string[1] { "Color Correction LUT" };
                PrepareStagingArea(previewTexture4);
            }
        }
        else if (asset.type == UserAssetType.DistrictStyleMetaData)
        {
            DistrictStyleMetaData assetMetaData3 = asset.Instantiate<DistrictStyleMetaData>();
            if (assetMetaData3 != null)
            {
                m_ShareButton.isEnabled = true;
                m_Caption.localeID = "WORKSHOP_PUBLISHSTYLE";
                string assetName3 = ((!string.IsNullOrEmpty(assetMetaData3.name)) ? assetMetaData3.name : asset.name);
                m_Title.text = assetName3;
                m_Desc.text = assetName3 + " by " + PlatformService.user.personaName;
                m_ChangeNote.text = string.Empty;
                Texture previewTexture5 = null;
                if (assetMetaData3.steamPreviewRef != null)
                {
                    previewTexture5 = assetMetaData3.steamPreviewRef.Instantiate<Texture>();
                    if (previewTexture5 != null)
                    {
                        previewTexture5.wrapMode = TextureWrapMode.Clamp;
                    }
                }
                else
                {
                    previewTexture5 = UnityEngine.Object.Instantiate(m_DefaultStylePreviewTexture) as Texture2D;
                }
                m_Tags = assetMetaData3.steamTags;
                PrepareStagingArea(previewTexture5);
            }
        }
        else if (asset.type == UserAssetType.MapThemeMetaData)
        {
            MapThemeMetaData assetMetaData4 = asset.Instantiate<MapThemeMetaData>();
            if (assetMetaData4 != null)
            {
                m_ShareButton.isEnabled = true;
                m_Caption.localeID = "WORKSHOP_PUBLISHASSET";
                string assetName4 = ((!string.IsNullOrEmpty(assetMetaData4.name)) ? assetMetaData4.name : asset.name);
                m_Title.text = assetName4;
                m_Desc.text = assetName4;
                m_ChangeNote.text = string.Empty;
                Texture previewTexture6 = null;
                if (assetMetaData4.steamPreviewRef != null)
                {
                    previewTexture6 = assetMetaData4.steamPreviewRef.Instantiate<Texture>();
                    if (previewTexture6 != null)
                    {
                        previewTexture6.wrapMode = TextureWrapMode.Clamp;
                    }
                }
                else
                {
                    previewTexture6 = UnityEngine.Object.Instantiate(m_DefaultMapThemePreviewTexture) as Texture2D;
                }
                m_Tags = new string[1] { "Map Theme" };
                PrepareStagingArea(previewTexture6);
            }
        }
        else
        {
            // Any other asset type leaves the panel with Share disabled and nothing staged.
            if (asset.type != UserAssetType.ScenarioMetaData)
            {
                return;
            }
            ScenarioMetaData assetMetaData5 = asset.Instantiate<ScenarioMetaData>();
            if (assetMetaData5 != null)
            {
                m_ShareButton.isEnabled = true;
                m_Caption.localeID = "WORKSHOP_PUBLISHASSET";
                string assetName5 = ((!string.IsNullOrEmpty(assetMetaData5.scenarioName)) ? assetMetaData5.scenarioName : asset.name);
                m_Title.text = assetName5;
                // Scenarios take their description from the metadata instead of repeating the
                // name.
                m_Desc.text = assetMetaData5.scenarioDescription;
                m_ChangeNote.text = string.Empty;
                Texture previewTexture7 = null;
                if (assetMetaData5.steamPreviewRef != null)
                {
                    previewTexture7 = assetMetaData5.steamPreviewRef.Instantiate<Texture>();
                    if (previewTexture7 != null)
                    {
                        previewTexture7.wrapMode = TextureWrapMode.Clamp;
                    }
                }
                else
                {
                    // Scenarios without a preview reference use the map theme default texture.
                    previewTexture7 = UnityEngine.Object.Instantiate(m_DefaultMapThemePreviewTexture) as Texture2D;
                }
                m_Tags = new string[1] { "Scenario" };
                PrepareStagingArea(previewTexture7);
            }
        }
    }
}
