/*
 * Stages a mod folder in a temporary directory and publishes it to the Workshop, either as a new
 * item or as an update to an existing one. SetAsset resets the panel, fills in default text and
 * builds the staging copy with a PNG preview, then starts watching that directory so an edited
 * preview image reloads. OnShare either asks the platform to create an item, whose OnItemCreated
 * callback stores the new id and calls UpdateItem, or calls UpdateItem directly. Update polls the
 * returned upload handle every frame to drive the progress display, and OnItemSubmitted closes the
 * panel on success, which stops the watchers and deletes the staging directory.
 */
using System;
using System.IO;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.PlatformServices;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using ColossalFramework.IO;
using ColossalFramework.Plugins;

public class WorkshopModUploadPanel : UICustomControl
{
	private const string kPreviewImage = "PreviewImage.png";

	public Texture m_DefaultModPreviewTexture;

	private UITextField m_Title;

	private UITextField m_Desc;

	private UITextField m_ChangeNote;

	private UITextureSprite m_SnapShot;

	private UIProgressBar m_UpdateBar;

	private UILabel m_UpdateText;

	private UIButton m_ShareButton;

	private UIButton m_LegalLink;

	private UIButton m_FolderSelect;

	private UICheckBox m_IncludeSource;

	private string m_TargetFolder;

	private string m_StagingPath;

	private string m_PreviewPath;

	private string m_ContentPath;

	/// <summary>
	/// PNG extensions; StartWatchingPath creates one file watcher per entry.
	/// </summary>
	private static readonly string[] m_Extensions = ColossalFramework.Importers.Image.GetExtensions (ColossalFramework.Importers.Image.SupportedFileFormat.PNG);

	/// <summary>
	/// Invalid while no upload is in flight, which makes Update skip polling.
	/// </summary>
	private UGCHandle m_CurrentHandle = UGCHandle.invalid;

	/// <summary>
	/// Invalid means OnShare must create a new item before uploading; any other value makes it
	/// update that item.
	/// </summary>
	private PublishedFileId m_PublishedFileId = PublishedFileId.invalid;

	/// <summary>
	/// Sized from m_Extensions so watcher i belongs to extension i.
	/// </summary>
	private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[WorkshopModUploadPanel.m_Extensions.Length];

	/// <summary>
	/// Finds child controls by name; Share starts disabled until SetAssetInternal enables it.
	/// </summary>
	private void Awake ()
	{
		this.m_ShareButton = base.Find<UIButton> ("Share");
		this.m_ShareButton.eventClick += new MouseEventHandler (this.OnShare);
		this.m_ShareButton.isEnabled = false;

		this.m_LegalLink = base.Find<UIButton> ("LegalLink");
		this.m_LegalLink.eventClick += new MouseEventHandler (this.OnLegalAgreement);

		this.m_FolderSelect = base.Find<UIButton> ("FolderSelect");
		this.m_FolderSelect.eventClick += new MouseEventHandler (this.OnFolderSelect);

		this.m_IncludeSource = base.Find<UICheckBox> ("IncludeSource");

		this.m_Title = base.Find<UITextField> ("Title");
		this.m_Desc = base.Find<UITextField> ("Desc");
		this.m_ChangeNote = base.Find<UITextField> ("ChangeNote");
		this.m_SnapShot = base.Find<UITextureSprite> ("SnapShot");
		this.m_UpdateBar = base.Find<UIProgressBar> ("UpdateBar");
		this.m_UpdateBar.Hide ();
		this.m_UpdateText = base.Find<UILabel> ("UpdateText");
		this.m_UpdateText.Hide ();
	}

	private void OnEnable ()
	{
		PlatformService.workshop.eventCreateItem += new Workshop.CreateItemResultHandler (this.OnItemCreated);
		PlatformService.workshop.eventSubmitItemUpdate += new Workshop.SubmitItemUpdateResultHandler (this.OnItemSubmitted);
	}

	private void OnDisable ()
	{
		PlatformService.workshop.eventCreateItem -= new Workshop.CreateItemResultHandler (this.OnItemCreated);
		PlatformService.workshop.eventSubmitItemUpdate -= new Workshop.SubmitItemUpdateResultHandler (this.OnItemSubmitted);
	}

	private void Update ()
	{
		if (this.component.isVisible && this.m_CurrentHandle != UGCHandle.invalid) {
			ItemUpdateStatus updateStatus = PlatformService.workshop.GetUpdateStatus (this.m_CurrentHandle);
			this.m_UpdateText.isVisible = (updateStatus != ItemUpdateStatus.Invalid);
			this.m_UpdateText.text = Locale.Get ("WORKSHOP_UPDATESTATUS", updateStatus.ToString ());
			float updateProgress = PlatformService.workshop.GetUpdateProgress (this.m_CurrentHandle);
			this.m_UpdateBar.isVisible = (updateStatus == ItemUpdateStatus.UploadingContent || updateStatus == ItemUpdateStatus.UploadingPreviewFile);
			this.m_UpdateBar.value = updateProgress;
			// Share is enabled only once the handle's status reads Invalid, so it cannot be
			// pressed again while an upload is in progress.
			this.m_ShareButton.isEnabled = (updateStatus == ItemUpdateStatus.Invalid);
		}
	}

	private void OnResolutionChanged (UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
	{
		this.component.CenterToParent ();
	}
	/// <summary>
	/// Reacts only to the file named PreviewImage.png, compared case-insensitively; other PNG files
	/// in the staging folder are ignored. The reload is passed to ThreadHelper.dispatcher rather
	/// than run inside the watcher callback, since it destroys and creates Unity textures.
	/// </summary>
	private void Refresh (object sender, ReporterEventArgs e)
	{
		string fullPath = ((FileSystemEventArgs)(object)e.arguments).FullPath;
		if (string.Compare (System.IO.Path.GetFileName (fullPath), kPreviewImage, StringComparison.OrdinalIgnoreCase) == 0)
		{
			ThreadHelper.dispatcher.Dispatch (delegate
				{
					this.ReloadPreviewImage ();
				});
		}
	}
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			this.component.CenterToParent();
			this.component.Focus();
		}
	}

	private void UpdateItem()
	{
		try
		{
			string title = m_Title.text;
			string description = m_Desc.text;
			string changenote = m_ChangeNote.text;
			// Lists every file under the staged Content folder, recursively.
			string[] contentFiles = Directory.GetFiles(m_ContentPath, "*.*", SearchOption.AllDirectories);


			// Only the staged copy loses its Source folder; m_TargetFolder is never touched. A
			// missing Source folder is treated as nothing to delete.
			if (!m_IncludeSource.isChecked)
			{
				try
				{
					DirectoryUtils.DeleteDirectory(Path.Combine(m_ContentPath, "Source"));
				}
				catch (DirectoryNotFoundException bug)
				{
					bug.HelpLink = string.Empty;
				}
				catch (Exception bug)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Failed to delete source for " + m_ContentPath + "\n" + bug);
				}
			}

			WorkshopHelper.VerifyAndFinalizeFiles(contentFiles, m_PublishedFileId.ToString());

			// The single tag depends on IsCameraScript; the returned handle starts the polling in
			// Update.
			m_CurrentHandle = PlatformService.workshop.UpdateItem(m_PublishedFileId, title, description, changenote, m_PreviewPath, m_ContentPath, new string[]{IsCameraScript()? "Cinematic Cameras" : "Mod"});
		}
		catch (Exception ex)
		{
			CODebugBase<LogChannel>.Error(LogChannel.Core, ex.GetType() + " " + ex.Message);
			UIView.ForwardException(new StagingException("Workshop Staging Failed", ex));
		}
	}

	public void OnLegalAgreement(UIComponent component, UIMouseEventParameter p)
	{
		PlatformService.ActivateGameOverlay(GameOverlayDialog.LegalAgreement);
	}

	public void OnFolderSelect(UIComponent component, UIMouseEventParameter p)
	{
		ColossalFramework.Utils.OpenInFileBrowser(m_StagingPath);
	}

	/// <summary>
	/// CreateItem only sends a request; with a new item, the upload continues in OnItemCreated.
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

	public void OnClosed()
	{
		// Watchers are stopped before the staging directory is deleted, so the deletion does not
		// reach Refresh.
		StopWatchingPath();

		try
		{
			DirectoryUtils.DeleteDirectory(m_StagingPath);
		}
		catch (Exception bug)
		{
			CODebugBase<LogChannel>.Error(LogChannel.Core, "Failed to delete " + m_StagingPath + "\n" + bug);
		}

		UIView.library.Hide(this.GetType().Name, -1);
	}

	private void OnItemSubmitted(SubmitItemUpdateResult res, bool ioError)
	{
		// Results are ignored when the panel is hidden or when this panel has started no upload.
		if (this.component.isVisible && m_CurrentHandle != UGCHandle.invalid)
		{
			if (res.result == Result.OK)
			{
				// Invoke workshop item page overlay after successfully upload changes.
				if (m_PublishedFileId != PublishedFileId.invalid)
				{
					PlatformService.ActivateGameOverlayToWorkshopItem(m_PublishedFileId);
				}
				OnClosed();
			}
			else
			{
				UIView.ForwardException(new WorkshopException("Error submitting workshop item:" + res.result, null));
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Error submitting workshop item [" + res.result + "]");
			}
		}
	}

	private void OnItemCreated(CreateItemResult res, bool ioError)
	{
		// Only a successful creation proceeds; failures are dropped here without a message. The
		// legal agreement overlay is opened, but the upload starts at once without waiting for it.
		if (this.component.isVisible && res.result == Result.OK)
		{
			if (res.userNeedsToAcceptWorkshopLegalAgreement)
			{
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
			// Each watcher covers one extension pattern, for example "*.png", over the whole
			// staging path.
			m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], m_StagingPath, new FileSystemReporter.ReporterEventHandler(this.Refresh));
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
				m_FileSystemReporter[i].Stop();
				m_FileSystemReporter[i].Dispose();
				m_FileSystemReporter[i] = null;
			}
		}
	}

	/// <summary>
	/// A fresh GUID folder gives each session its own directory, e.g.
	/// localApplicationData/WorkshopStagingArea/&lt;guid&gt;/ with PreviewImage.png and Content/
	/// inside it.
	/// </summary>
	private void PrepareStagingArea(Texture previewTexture)
	{
		string g = Guid.NewGuid().ToString();
		string base_dir = Path.Combine(DataLocation.localApplicationData, "WorkshopStagingArea");
		m_StagingPath = Path.Combine(base_dir, g);

		Directory.CreateDirectory(m_StagingPath);

		Texture2D previewTexture2d = previewTexture as Texture2D;
		// A null or non-Texture2D preview falls back to a copy of m_DefaultModPreviewTexture;
		// SetAssetInternal always passes null.
		if (previewTexture2d == null)
		{
			previewTexture2d = GameObject.Instantiate(m_DefaultModPreviewTexture) as Texture2D;
		}

		m_PreviewPath = Path.Combine(m_StagingPath, kPreviewImage);
		// The PNG must be on disk first, because ReloadPreviewImage reads it from m_PreviewPath.
		File.WriteAllBytes(m_PreviewPath, previewTexture2d.EncodeToPNG());
		ReloadPreviewImage();

		m_ContentPath = Path.Combine(m_StagingPath, "Content" + Path.DirectorySeparatorChar);
		Directory.CreateDirectory(m_ContentPath);
		// The mod folder is copied recursively into Content; watching starts only after the copy.
		WorkshopHelper.DirectoryCopy(m_TargetFolder, m_ContentPath, true);

		StartWatchingPath();
	}

	public void SetAsset(string folder, PublishedFileId id)
	{
		// Details are requested before SetAssetInternal fills in folder-name defaults; if they
		// arrive afterwards, OnDetailsReceived replaces the title and description.
		m_PublishedFileId = id;

		RequestDetails();
		m_ShareButton.localeID = (id != PublishedFileId.invalid ? "WORKSHOP_UPDATE" : "WORKSHOP_SHARE");
		SetAssetInternal(folder);
	}

	public void SetAsset(string folder)
	{
		m_PublishedFileId = PublishedFileId.invalid;
		m_ShareButton.localeID = "WORKSHOP_SHARE";
		SetAssetInternal(folder);
	}

	private void OnDetailsReceived(UGCDetails details, bool ioError)
	{
		// Details for other items are ignored and the handler stays subscribed; it unsubscribes
		// only on the matching id.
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
			// Removing before adding keeps repeated calls from subscribing the handler twice.
			PlatformService.workshop.eventUGCRequestUGCDetailsCompleted -= OnDetailsReceived;
			PlatformService.workshop.eventUGCRequestUGCDetailsCompleted += OnDetailsReceived;
			PlatformService.workshop.RequestItemDetails(m_PublishedFileId);
		}
	}

	private void OnDestroy()
	{
		// Unsubscribes in case the requested details never arrived.
		PlatformService.workshop.eventUGCRequestUGCDetailsCompleted -= OnDetailsReceived;
	}

	private void ReloadPreviewImage()
	{
		// The previous texture is destroyed before the new one is assigned, so repeated reloads do
		// not pile up textures.
		if (m_SnapShot.texture != null)
		{
			Destroy(m_SnapShot.texture);
		}

		Image image = new Image(m_PreviewPath);
		m_SnapShot.texture = image.CreateTexture();
		m_SnapShot.texture.wrapMode = TextureWrapMode.Clamp;
	}

	/// <summary>
	/// Clears the paths and the upload handle from the previous asset; the net effect on Share is
	/// enabled.
	/// </summary>
	private void SetAssetInternal(string folder)
	{
		m_StagingPath = null;
		m_PreviewPath = null;
		m_ContentPath = null;
		m_CurrentHandle = UGCHandle.invalid;

		m_ShareButton.isEnabled = false;

		m_TargetFolder = folder;
		m_UpdateText.isVisible = false;
		m_UpdateBar.isVisible = false;
		m_ShareButton.isEnabled = true;

		// The folder name becomes the default title and description: "C:/Mods/MyMod" gives
		// "MyMod", while a path ending in a separator gives an empty string.
		string assetName = System.IO.Path.GetFileNameWithoutExtension(folder);
		m_Title.text = assetName;
		m_Desc.text = assetName;
		m_ChangeNote.text = string.Empty;

		PrepareStagingArea(null);
	}

	/// <summary>
	/// Exact string match of m_TargetFolder against each camera plugin's modPath; a null or empty
	/// folder returns false.
	/// </summary>
	private bool IsCameraScript()
	{
		if (!string.IsNullOrEmpty(m_TargetFolder))
		{
			PluginManager.PluginInfo[] cameraPluginInfos = Singleton<PluginManager>.instance.GetCameraPluginInfos();
			foreach (PluginManager.PluginInfo cameraPluginInfo in cameraPluginInfos)
			{
				if (cameraPluginInfo.modPath == m_TargetFolder)
				{
					return true;
				}
			}
		}

		return false;
	}
}
