/*
 * Runs the asset editor's save dialog: it lists saved custom-asset packages, collects snapshot,
 * thumbnail and tooltip PNGs from the snapshot folder, and writes the edited prefab and its
 * sub-objects into a package file. When the panel is shown (OnVisibilityChanged), it refreshes the
 * listing, watches the snapshot folder and takes any missing compulsory shot by moving the camera
 * and running SnapshotTool, one shot at a time. The Save button stays disabled until CheckValid
 * passes. The chosen thumbnail and tooltip are mirrored as PNG files in a per-session staging
 * folder, and a second watcher reloads them when those files change. SaveAsset is a coroutine that
 * prepares the prefab and then builds the package in a Task that sends scene work through
 * ThreadHelper.dispatcher. The static m_IsSaving flag covers that whole save, and the staging
 * folder is deleted on close or save.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;

public class SaveAssetPanel : LoadSavePanelBase<CustomAssetMetaData>
{
	/// <summary>
	/// Holds the four atlas and thumbnail fields of a PrefabInfo; TempNullAtlas fills it and
	/// RestoreAtlas hands it back.
	/// </summary>
	public struct TempAtlasData
	{
		public UITextureAtlas m_Atlas;

		public UITextureAtlas m_InfoTooltipAtlas;

		public string m_Thumbnail;

		public string m_InfoTooltipThumbnail;
	}
	/// <summary>
	/// Every image extension the Image importer supports. Each entry gets its own
	/// FileSystemReporter on the snapshot folder, although FetchSnapshots only sorts .png files.
	/// </summary>
	private static readonly string[] m_Extensions = Image.GetExtensions(Image.SupportedFileFormat.Any);

	/// <summary>
	/// ReloadTooltip resizes every tooltip image to this size before building its one-sprite atlas.
	/// </summary>
	public static readonly int tooltipWidth = 492;

	public static readonly int tooltipHeight = 147;

	/// <summary>
	/// Size of the snapshot preview sprite, of a compulsory snapshot shot and of the _Snapshot
	/// image stored in the package.
	/// </summary>
	public const int kPreviewWidth = 400;

	public const int kPreviewHeight = 224;

	/// <summary>
	/// Static, so the last typed names survive between panel instances; SaveRoutine stores them and
	/// AutoSave reuses the asset name and description. Awake resets the two name fields through
	/// OnLocaleChanged.
	/// </summary>
	private static string m_LastSaveName = "NewAsset";

	private static string m_LastAssetName = "New Asset";

	private static string m_LastAssetDescription = string.Empty;

	public UITextureAtlas thumbnailAtlas;

	public Texture m_DefaultAssetPreviewTexture;

	public UIComponent[] m_TabFocusList;

	private UITextureSprite m_SnapShotSprite;

	private UILabel m_CurrentSnapShot;

	/// <summary>
	/// Index into m_SnapshotPaths; FetchSnapshots keeps it on the same file across rescans, and the
	/// selected file becomes the package preview.
	/// </summary>
	private int m_CurrentSnapshot;

	private UIPanel m_ThumbnailContainer;

	private UIButton m_Thumbnail;

	/// <summary>
	/// Index into m_ThumbshotPaths. The value m_ThumbshotPaths.Count means the prefab's original
	/// thumbnail rather than a shot file.
	/// </summary>
	private int m_CurrentThumbshot;

	private UILabel m_CurrentThumbshotLabel;

	private UIButton m_PrevThumb;

	private UIButton m_NextThumb;

	private UISprite m_TooltipImage;

	/// <summary>
	/// Uses the same scheme as m_CurrentThumbshot over m_TooltipPaths, plus -1 when there is
	/// neither an original tooltip nor any tooltip shot.
	/// </summary>
	private int m_CurrentTooltip;

	private UILabel m_CurrentTooltipLabel;

	private UILabel m_TooltipImageLabel;

	private UIButton m_PrevTooltip;

	private UIButton m_NextTooltip;

	private UIButton m_SaveButton;

	/// <summary>
	/// Set while TakeCompulsoryShot has the snapshot tool running; it stops another shot from
	/// starting and keeps CheckValid false.
	/// </summary>
	private bool m_CompulsoryShotBeingTaken;

	/// <summary>
	/// Camera pose saved before a compulsory shot and put back by OnCompulsoryShotFinished.
	/// </summary>
	private Vector3 m_StoredCamPos;

	private Quaternion m_StoredCamRot;

	/// <summary>
	/// Decoration save started when the panel opens on an intersection prefab; TakeCompulsoryShot
	/// waits for it before measuring the intersection.
	/// </summary>
	private AsyncTask m_intersectionDecorationTask;

	private UITextField m_AssetName;

	private UITextField m_AssetDesc;

	private UILabel m_AssetDescLabel;

	/// <summary>
	/// The prefab's own thumbnail atlas and sprite, shown as the extra last slot after the
	/// thumbnail shots. ReloadThumbnail replaces them when that slot is reloaded from the staging
	/// folder.
	/// </summary>
	private UITextureAtlas m_OriginalThumbnailAtlas;

	private string m_OriginalThumbnailSprite;

	/// <summary>
	/// Cache of atlases built per thumbnail shot, parallel to m_ThumbshotPaths.
	/// CheckCompulsoryShots reallocates it, which drops every cached entry.
	/// </summary>
	private UITextureAtlas[] m_ThumbshotAtlases;

	private UITextureAtlas m_OriginalTooltipAtlas;

	private string m_OriginalTooltipSprite;

	private UITextureAtlas[] m_TooltipShotAtlases;

	private UIListBox m_FileList;

	private UITextField m_SaveName;

	/// <summary>
	/// Package build started by the last SaveAsset.
	/// </summary>
	private Task m_PackageSaveTask;

	/// <summary>
	/// Per-session folder that holds asset_thumb*.png and asset_tooltip.png; null when it is not
	/// created yet or already deleted.
	/// </summary>
	private string m_StagingPath;

	private string m_ThumbPath;

	private string m_ThumbName;

	private FileSystemReporter m_ThumbReporter;

	/// <summary>
	/// Tick count before which RefreshStaging ignores watcher events. WriteThumbnail and
	/// WriteTooltip push it two seconds ahead so the panel's own writes do not trigger reloads.
	/// </summary>
	private long m_IgnoreChangesTimeStamp;

	/// <summary>
	/// Volatile because the package task clears it from its finally block while isSaving and
	/// AutoSave read it.
	/// </summary>
	private static volatile bool m_IsSaving;

	/// <summary>
	/// One slot per entry of m_Extensions. Slots are filled when the panel is shown and are
	/// stopped, disposed and nulled when it is hidden.
	/// </summary>
	private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

	/// <summary>
	/// Full paths of .png files found by FetchSnapshots, split by whether the file name contains
	/// "snapshot", "thumbnail" or "tooltip".
	/// </summary>
	private List<string> m_SnapshotPaths = new List<string>();

	private List<string> m_ThumbshotPaths = new List<string>();

	private List<string> m_TooltipPaths = new List<string>();

	public static bool isSaving
	{
		get
		{
			return m_IsSaving;
		}
	}

	public static string lastLoadedName
	{
		set
		{
			m_LastSaveName = value;
		}
	}

	public static string lastLoadedAsset
	{
		set
		{
			m_LastAssetName = value;
		}
	}

	public static string lastAssetDescription
	{
		set
		{
			m_LastAssetDescription = value;
		}
	}

	/// <summary>
	/// Looks up the child controls by name and wires the navigation buttons, with double clicks
	/// stepping too. Save starts disabled until Update finds CheckValid true.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		m_IsSaving = false;
		// Resets m_LastSaveName and m_LastAssetName to the localized defaults, overwriting
		// whatever the static fields held.
		OnLocaleChanged();
		m_AssetName = Find<UITextField>("AssetName");
		m_AssetDesc = Find<UITextField>("AssetDesc");
		m_AssetDescLabel = Find<UILabel>("AssetDescLabel");
		m_SaveName = Find<UITextField>("SaveName");
		m_TooltipImage = Find<UISprite>("TooltipImage");
		m_Thumbnail = Find<UIButton>("Thumbnail");
		m_ThumbnailContainer = Find<UIPanel>("ThumbnailContainer");
		m_CurrentThumbshotLabel = Find<UILabel>("CurrentThumb");
		m_CurrentTooltipLabel = Find<UILabel>("CurrentTooltip");
		m_SnapShotSprite = Find<UITextureSprite>("SnapShot");
		m_CurrentSnapShot = Find<UILabel>("CurrentSnapShot");
		m_FileList = Find<UIListBox>("SaveList");
		UIButton previousButton = Find<UIButton>("Previous");
		previousButton.eventClick += PreviousSnapshot;
		previousButton.eventDoubleClick += PreviousSnapshot;
		UIButton nextButton = Find<UIButton>("Next");
		nextButton.eventClick += NextSnapshot;
		nextButton.eventDoubleClick += NextSnapshot;
		m_PrevThumb = Find<UIButton>("PreviousThumb");
		m_PrevThumb.eventClick += PreviousThumb;
		m_PrevThumb.eventDoubleClick += PreviousThumb;
		m_NextThumb = Find<UIButton>("NextThumb");
		m_NextThumb.eventClick += NextThumb;
		m_NextThumb.eventDoubleClick += NextThumb;
		m_PrevTooltip = Find<UIButton>("PreviousTooltip");
		m_PrevTooltip.eventClick += PreviousTooltip;
		m_PrevTooltip.eventDoubleClick += PreviousTooltip;
		m_NextTooltip = Find<UIButton>("NextTooltip");
		m_NextTooltip.eventClick += NextTooltip;
		m_NextTooltip.eventDoubleClick += NextTooltip;
		m_TooltipImageLabel = Find<UILabel>("TooltipImageLabel");
		m_SaveButton = Find<UIButton>("Save");
		m_SaveButton.isEnabled = false;
		m_IgnoreChangesTimeStamp = DateTime.Now.Ticks;
	}

	/// <summary>
	/// Both names come from the DEFAULTSAVENAMES table, using the English text as the key.
	/// </summary>
	protected override void OnLocaleChanged()
	{
		m_LastSaveName = Locale.Get("DEFAULTSAVENAMES", "NewAsset");
		m_LastAssetName = Locale.Get("DEFAULTSAVENAMES", "New Asset");
	}

	/// <summary>
	/// After the staging folder is deleted here, the next InitializeThumbnails creates a fresh one.
	/// </summary>
	public override void OnClosed()
	{
		base.OnClosed();
		CleanStagingArea();
	}

	/// <summary>
	/// Picks which thumbnail and tooltip to show when the panel opens or a compulsory shot
	/// finishes. It hides the thumbnail area for prefab kinds that need no thumbnails.
	/// </summary>
	private void InitializeThumbnails()
	{
		if (AssetImporterThumbnails.NeedThumbnails(ToolsModifierControl.toolController.m_editPrefabInfo))
		{
			// The staging folder must exist before WriteCurrentTooltip and WriteCurrentThumbshot
			// write into it.
			if (m_StagingPath == null)
			{
				PrepareStagingArea();
			}
			m_OriginalTooltipAtlas = ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipAtlas;
			m_OriginalTooltipSprite = ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipThumbnail;
			m_OriginalThumbnailAtlas = ToolsModifierControl.toolController.m_editPrefabInfo.m_Atlas;
			m_OriginalThumbnailSprite = ToolsModifierControl.toolController.m_editPrefabInfo.m_Thumbnail;
			// With an original tooltip, the selection starts on its slot, index
			// m_TooltipPaths.Count; otherwise on the first shot, or -1 when there are none.
			// Example: two tooltip shots plus an original give index 2, shown as "1 / 3".
			if (m_OriginalTooltipAtlas != null)
			{
				m_CurrentTooltip = m_TooltipPaths.Count;
			}
			else if (m_TooltipPaths.Count > 0)
			{
				m_CurrentTooltip = 0;
			}
			else
			{
				m_CurrentTooltip = -1;
			}
			WriteCurrentTooltip();
			// Without an original thumbnail, index 0 is used even when there are no shots. Then 0
			// equals Count and WriteCurrentThumbshot hides the container.
			if (m_OriginalThumbnailAtlas != null)
			{
				m_CurrentThumbshot = m_ThumbshotPaths.Count;
			}
			else
			{
				m_CurrentThumbshot = 0;
			}
			WriteCurrentThumbshot();
		}
		else
		{
			m_ThumbnailContainer.isVisible = false;
		}
	}

	/// <summary>
	/// Showing the panel pauses auto-save, starts watching the snapshot folder and loads every
	/// list. Hiding it resumes auto-save and tears the watchers down.
	/// </summary>
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
			}
			m_CompulsoryShotBeingTaken = false;
			// Reset on each opening so a shot left over from an earlier opening cannot block new
			// shots.
			m_intersectionDecorationTask = null;
			if (ToolsModifierControl.toolController.m_editPrefabInfo != null)
			{
				IntersectionAI intersection = ToolsModifierControl.toolController.m_editPrefabInfo.GetComponent<IntersectionAI>();
				// Intersection decorations are saved through SimulationManager.AddAction first,
				// and TakeCompulsoryShot waits for this task before measuring.
				if (intersection != null)
				{
					m_intersectionDecorationTask = Singleton<SimulationManager>.instance.AddAction(ThreadSaveDecoration(ToolsModifierControl.toolController.m_editPrefabInfo));
				}
			}
			// Refresh must run before InitializeThumbnails, because it fills the path lists and
			// sizes the atlas caches that the thumbnail selection indexes.
			Refresh();
			InitializeThumbnails();
			base.component.CenterToParent();
			SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
			if (tool != null)
			{
				string snapShotPath = tool.snapShotPath;
				if (!string.IsNullOrEmpty(snapShotPath))
				{
					for (int i = 0; i < m_Extensions.Length; i++)
					{
						// A file of any supported image type added or changed in the snapshot
						// folder calls Refresh(object, ReporterEventArgs), which dispatches a
						// rescan.
						m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], snapShotPath, Refresh);
						if (m_FileSystemReporter[i] != null)
						{
							m_FileSystemReporter[i].Start();
						}
					}
				}
			}
			m_AssetName.text = m_LastAssetName;
			m_AssetDesc.text = m_LastAssetDescription;
			// Vehicle assets get no description field, and SaveAsset writes no description locale
			// entry for them either.
			if (ToolsModifierControl.toolController.m_editPrefabInfo is VehicleInfo)
			{
				m_AssetDesc.Hide();
				m_AssetDescLabel.Hide();
			}
			else
			{
				m_AssetDesc.Show();
				m_AssetDescLabel.Show();
			}
			m_SaveName.text = m_LastSaveName;
			// Selects the listing entry that FindIndexOf matches to the save name.
			m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
			m_SaveName.SelectAll();
		}
		else
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
			}
			// Each reporter is stopped and disposed, so the snapshot folder is not watched while
			// the panel is hidden.
			for (int j = 0; j < m_Extensions.Length; j++)
			{
				if (m_FileSystemReporter[j] != null)
				{
					m_FileSystemReporter[j].Stop();
					m_FileSystemReporter[j].Dispose();
					m_FileSystemReporter[j] = null;
				}
			}
		}
	}

	private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
	{
		base.component.CenterToParent();
	}

	/// <summary>
	/// Passes focus from the panel itself on to the save-name field.
	/// </summary>
	private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
	{
		if (p.gotFocus == base.component)
		{
			m_SaveName.Focus();
		}
	}

	/// <summary>
	/// Escape closes, Return saves and Tab cycles focus through m_TabFocusList; an event already
	/// marked used is left alone.
	/// </summary>
	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (p.used)
		{
			return;
		}
		if (p.keycode == KeyCode.Escape)
		{
			OnClosed();
			p.Use();
			return;
		}
		if (p.keycode == KeyCode.Return)
		{
			OnSave();
			p.Use();
			return;
		}
		if (p.keycode == KeyCode.Tab)
		{
			UIComponent activeComponent = UIView.activeComponent;
			// Tab only moves focus when the focused control is one of the list entries; the key is
			// consumed either way.
			int index = Array.IndexOf(m_TabFocusList, activeComponent);
			if (index != -1 && m_TabFocusList.Length > 0)
			{
				// Steps forward, or back with Shift, skipping disabled entries. attempts caps the
				// loop at one full round, so with every other entry disabled, focus lands back on
				// the entry it started from.
				int attempts = 0;
				do
				{
					if (p.shift)
					{
						// C# remainder keeps the sign, so index 0 with 4 entries gives -1 % 4 =
						// -1, which is corrected to 3.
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
				}
				while (!m_TabFocusList[index].isEnabled && ++attempts < m_TabFocusList.Length);
				m_TabFocusList[index].Focus();
			}
			p.Use();
		}
	}

	/// <summary>
	/// The rescan is sent through ThreadHelper.dispatcher instead of running inside the watcher
	/// callback.
	/// </summary>
	private void Refresh(object sender, ReporterEventArgs e)
	{
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			FetchSnapshots();
		});
	}

	/// <summary>
	/// Rescans the snapshot folder into the three path lists and redraws the snapshot preview.
	/// Thumbnail and tooltip indices are not adjusted here.
	/// </summary>
	private void FetchSnapshots()
	{
		// Remembers the selected snapshot by full path, so a rescan keeps it selected if the file
		// still exists; otherwise the selection falls back to 0.
		string previousSelection = ((m_SnapshotPaths.Count <= 0) ? null : m_SnapshotPaths[m_CurrentSnapshot]);
		m_CurrentSnapshot = 0;
		m_SnapshotPaths.Clear();
		m_ThumbshotPaths.Clear();
		m_TooltipPaths.Clear();
		SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
		if (!(tool != null))
		{
			return;
		}
		string snapShotPath = tool.snapShotPath;
		if (snapShotPath == null)
		{
			return;
		}
		FileInfo[] fileInfo = SaveHelper.GetFileInfo(snapShotPath);
		if (fileInfo != null)
		{
			foreach (FileInfo file in fileInfo)
			{
				// Only .png files count, compared without regard to case, so "shot.PNG" is
				// accepted.
				if (string.Compare(Path.GetExtension(file.Name), ".png", StringComparison.OrdinalIgnoreCase) != 0)
				{
					continue;
				}
				// The checks run in this order, so a name containing both "snapshot" and
				// "thumbnail" counts as a snapshot. A .png that matches none of them is ignored.
				if (Path.GetFileName(file.Name).Contains("snapshot"))
				{
					m_SnapshotPaths.Add(file.FullName);
					if (file.FullName == previousSelection)
					{
						m_CurrentSnapshot = m_SnapshotPaths.Count - 1;
					}
				}
				else if (Path.GetFileName(file.Name).Contains("thumbnail"))
				{
					m_ThumbshotPaths.Add(file.FullName);
				}
				else if (Path.GetFileName(file.Name).Contains("tooltip"))
				{
					m_TooltipPaths.Add(file.FullName);
				}
			}
		}
		// Snapshot navigation is enabled only with two or more snapshots.
		base.Find("Previous").isEnabled = (base.Find("Next").isEnabled = m_SnapshotPaths.Count > 1);
		RefreshSnapshot();
	}

	/// <summary>
	/// Starts at most one missing shot per call when an edited prefab exists. StartCoroutine runs
	/// TakeCompulsoryShot up to its first yield, and that code sets m_CompulsoryShotBeingTaken, so
	/// the later checks see the flag. OnCompulsoryShotFinished calls Refresh, which comes back here
	/// for the next missing kind, in the order thumbnail, tooltip, snapshot.
	/// </summary>
	private void CheckCompulsoryShots()
	{
		bool needThumbnails = AssetImporterThumbnails.NeedThumbnails(ToolsModifierControl.toolController.m_editPrefabInfo);
		if (needThumbnails && m_ThumbshotPaths.Count == 0 && !m_CompulsoryShotBeingTaken)
		{
			StartCoroutine(TakeCompulsoryShot(SnapshotTool.SnapshotMode.Thumbnail));
		}
		if (needThumbnails && m_TooltipPaths.Count == 0 && !m_CompulsoryShotBeingTaken)
		{
			StartCoroutine(TakeCompulsoryShot(SnapshotTool.SnapshotMode.Infotooltip));
		}
		if (m_SnapshotPaths.Count == 0 && !m_CompulsoryShotBeingTaken)
		{
			StartCoroutine(TakeCompulsoryShot(SnapshotTool.SnapshotMode.Snapshot));
		}
		// Reallocating drops every cached atlas, so each shot is read from disk again when it is
		// next selected.
		m_ThumbshotAtlases = new UITextureAtlas[m_ThumbshotPaths.Count];
		m_TooltipShotAtlases = new UITextureAtlas[m_TooltipPaths.Count];
	}

	/// <summary>
	/// Callback for SnapshotTool.StartShot. It returns to the default tool, puts the camera back
	/// where TakeCompulsoryShot found it, re-enables camera control and rescans so the new file is
	/// picked up.
	/// </summary>
	private void OnCompulsoryShotFinished()
	{
		ToolsModifierControl.SetTool<DefaultTool>();
		Singleton<GameAreaManager>.instance.SkipFading();
		Camera currentCamera = Singleton<RenderManager>.instance.CurrentCameraInfo.m_camera;
		currentCamera.transform.position = m_StoredCamPos;
		currentCamera.transform.rotation = m_StoredCamRot;
		GameObject cameraObject = GameObject.FindGameObjectWithTag("MainCamera");
		CameraController cameraController = null;
		if (cameraObject != null)
		{
			cameraController = cameraObject.GetComponent<CameraController>();
		}
		if (cameraController != null)
		{
			cameraController.enabled = true;
		}
		// Cleared before Refresh so CheckCompulsoryShots can start the next missing shot.
		m_CompulsoryShotBeingTaken = false;
		Refresh();
		InitializeThumbnails();
	}

	/// <summary>
	/// Frames the edited prefab and asks SnapshotTool for one shot of the given kind. The camera
	/// sits on the +z side, raised by lookdownangle through Sin and Cos, and looks back toward the
	/// prefab's centre line, at a distance that fits the model into the shot.
	/// </summary>
	private IEnumerator TakeCompulsoryShot(SnapshotTool.SnapshotMode mode)
	{
		if (ToolsModifierControl.toolController.m_editPrefabInfo != null)
		{
			m_CompulsoryShotBeingTaken = true;
			SnapshotTool tool = ToolsModifierControl.SetTool<SnapshotTool>();
			tool.Mode = mode;
			Singleton<GameAreaManager>.instance.SkipFading();
			int shotWidth;
			int shotHeight;
			// Each kind is shot at the size it is stored or shown at; snapshots use the 400 x 224
			// preview size.
			if (mode == SnapshotTool.SnapshotMode.Thumbnail)
			{
				shotWidth = AssetImporterThumbnails.thumbWidth;
				shotHeight = AssetImporterThumbnails.thumbHeight;
			}
			else if (mode == SnapshotTool.SnapshotMode.Infotooltip)
			{
				shotWidth = SnapshotTool.tooltipWidth;
				shotHeight = SnapshotTool.tooltipHeight;
			}
			else
			{
				shotWidth = kPreviewWidth;
				shotHeight = kPreviewHeight;
			}
			Camera cam = Singleton<RenderManager>.instance.CurrentCameraInfo.m_camera;
			m_StoredCamPos = cam.transform.position;
			m_StoredCamRot = cam.transform.rotation;
			// Camera control is switched off so input cannot move the camera during the shot;
			// OnCompulsoryShotFinished turns it back on.
			GameObject camgo = GameObject.FindGameObjectWithTag("MainCamera");
			CameraController camcontroller = null;
			if (camgo != null)
			{
				camcontroller = camgo.GetComponent<CameraController>();
			}
			if (camcontroller != null)
			{
				camcontroller.enabled = false;
			}
			float lookdownangle = 0.4886922f;
			IntersectionAI intersection = ToolsModifierControl.toolController.m_editPrefabInfo.GetComponent<IntersectionAI>();
			int xsize;
			int zsize;
			float distanceMultiplier;
			float heightTarget;
			float lengthMultiplier;
			// Intersections are measured by GetActualSize and framed closer and lower; all other
			// prefabs use their decoration area.
			if (intersection != null)
			{
				if (m_intersectionDecorationTask != null)
				{
					// Waits for the decoration save started in OnVisibilityChanged before reading
					// the intersection's size.
					yield return m_intersectionDecorationTask.WaitTaskCompleted(this);
					m_intersectionDecorationTask = null;
				}
				intersection.GetActualSize(out xsize, out zsize);
				distanceMultiplier = 1f;
				heightTarget = -0.2f;
				lengthMultiplier = 0.85f;
			}
			else
			{
				ToolsModifierControl.toolController.m_editPrefabInfo.GetDecorationArea(out xsize, out zsize, out var _);
				distanceMultiplier = 1.2f;
				heightTarget = 0.4f;
				lengthMultiplier = 1f;
			}
			float halfxsize;
			float halfzsize;
			// xsize and zsize are multiplied by 4 to give half extents, so xsize 8 gives 32.
			halfxsize = 4f * (float)xsize;
			halfzsize = 4f * (float)zsize;
			float height = 4f;
			float shotAspect = (float)shotWidth / (float)shotHeight;
			BuildingInfo buildingInfo = ToolsModifierControl.toolController.m_editPrefabInfo as BuildingInfo;
			VehicleInfo vehicleInfo = ToolsModifierControl.toolController.m_editPrefabInfo as VehicleInfo;
			PropInfo propInfo = ToolsModifierControl.toolController.m_editPrefabInfo as PropInfo;
			CitizenInfo citizenInfo = ToolsModifierControl.toolController.m_editPrefabInfo as CitizenInfo;
			// Generated mesh bounds can widen the frame beyond the decoration area but never
			// shrink it, because of the Max calls below.
			Vector3 meshSize = new Vector3(0f, 0f, 0f);
			if (buildingInfo != null && buildingInfo.m_generatedInfo != null)
			{
				meshSize = buildingInfo.m_generatedInfo.m_size;
			}
			if (vehicleInfo != null && vehicleInfo.m_generatedInfo != null)
			{
				meshSize = vehicleInfo.m_generatedInfo.m_size;
			}
			if (propInfo != null && propInfo.m_generatedInfo != null)
			{
				meshSize = propInfo.m_generatedInfo.m_size;
			}
			// Citizens use their skinned mesh vertices, scaled by 20 and made symmetric around the
			// origin: twice the larger of -min and max on x and z, plus the top y. Example: x from
			// -0.01 to 0.02 scales to -0.2..0.4, giving width 0.8.
			if (citizenInfo != null)
			{
				float minX = 0f;
				float maxX = 0f;
				float maxY = 0f;
				float minZ = 0f;
				float maxZ = 0f;
				Vector3[] vertices = citizenInfo.m_skinRenderer.sharedMesh.vertices;
				for (int k = 0; k < vertices.Length; k++)
				{
					minX = Mathf.Min(minX, vertices[k].x * 20f);
					maxX = Mathf.Max(maxX, vertices[k].x * 20f);
					maxY = Mathf.Max(maxY, vertices[k].y * 20f);
					minZ = Mathf.Min(minZ, vertices[k].z * 20f);
					maxZ = Mathf.Max(maxZ, vertices[k].z * 20f);
				}
				meshSize = new Vector3(Mathf.Max(0f - minX, maxX) * 2f, maxY, Mathf.Max(0f - minZ, maxZ) * 2f);
			}
			halfxsize = Mathf.Max(halfxsize, 0.5f * meshSize.x);
			halfzsize = Mathf.Max(halfzsize, 0.5f * meshSize.z);
			height = Mathf.Max(height, meshSize.y);
			// Takes the larger of the horizontal fit (half width over camera aspect) and the
			// vertical fit (half depth, or the part of the height above heightTarget). Each fit is
			// widened when the shot's aspect differs from the camera's.
			float modelhalfsize = Mathf.Max(halfxsize / cam.aspect * Mathf.Max(1f, cam.aspect / shotAspect), lengthMultiplier * Mathf.Max(halfzsize, (1f - heightTarget) * height) * Mathf.Max(1f, shotAspect / cam.aspect));
			// Distance = distanceMultiplier × modelhalfsize / sin(half the vertical field of
			// view). Example: a non-intersection prefab with xsize = zsize = 4 and no larger mesh
			// has half sizes 16 and height 4. For a 400 x 224 shot (aspect 1.786) on a 16:9
			// camera, the second term wins at 16 × 1.0045 ≈ 16.07. With a 45-degree field of view,
			// distance = 1.2 × 16.07 / 0.383 ≈ 50.4.
			float distance = distanceMultiplier * modelhalfsize / Mathf.Sin(Mathf.Deg2Rad * 0.5f * cam.fieldOfView);
			// The aim point is 60 units up plus heightTarget times the model height, and the
			// rotation below looks from the camera back at that point.
			cam.transform.position = new Vector3(0f, Mathf.Sin(lookdownangle) * distance + 60f + heightTarget * height, Mathf.Cos(lookdownangle) * distance);
			cam.transform.rotation = Quaternion.LookRotation(new Vector3(0f - cam.transform.position.x, 0f - (cam.transform.position.y - 60f - heightTarget * height), 0f - cam.transform.position.z));
			// Returns at once; the shot completes later through OnCompulsoryShotFinished.
			tool.StartShot(shotWidth, shotHeight, OnCompulsoryShotFinished);
		}
	}

	/// <summary>
	/// Destroys the previous preview texture before replacing it, so each redraw does not leave an
	/// old texture behind.
	/// </summary>
	private void RefreshSnapshot()
	{
		if (m_SnapShotSprite.texture != null)
		{
			UnityEngine.Object.Destroy(m_SnapShotSprite.texture);
		}
		if (m_SnapshotPaths.Count > 0)
		{
			Image image = new Image(m_SnapshotPaths[m_CurrentSnapshot]);
			image.Resize(kPreviewWidth, kPreviewHeight);
			m_SnapShotSprite.texture = image.CreateTexture();
			// Shows the 1-based position, for example "2 / 5" for index 1 of five snapshots.
			m_CurrentSnapShot.text = (m_CurrentSnapshot + 1) + " / " + m_SnapshotPaths.Count;
		}
		else
		{
			// A copy is assigned because the next call destroys whatever texture the sprite holds;
			// assigning m_DefaultAssetPreviewTexture directly would destroy the shared default.
			m_SnapShotSprite.texture = UnityEngine.Object.Instantiate(m_DefaultAssetPreviewTexture) as Texture2D;
			m_CurrentSnapShot.text = Locale.Get("NO_SNAPSHOTS");
		}
	}

	/// <summary>
	/// The original thumbnail, when present, counts as one extra slot: two shots plus an original
	/// give 3.
	/// </summary>
	private int GetThumbshotCount()
	{
		return (!(m_OriginalThumbnailAtlas != null)) ? m_ThumbshotPaths.Count : (m_ThumbshotPaths.Count + 1);
	}

	private int GetTooltipShotCount()
	{
		return (!(m_OriginalTooltipAtlas != null)) ? m_TooltipPaths.Count : (m_TooltipPaths.Count + 1);
	}

	/// <summary>
	/// Steps back with wrap-around: from 0 with 3 slots, -1 % 3 = -1 becomes 2.
	/// </summary>
	private void PreviousThumb(UIComponent c, UIMouseEventParameter p)
	{
		m_CurrentThumbshot = (m_CurrentThumbshot - 1) % GetThumbshotCount();
		if (m_CurrentThumbshot < 0)
		{
			m_CurrentThumbshot += GetThumbshotCount();
		}
		WriteCurrentThumbshot();
	}

	/// <summary>
	/// Example: index 2 of 3 slots becomes 0.
	/// </summary>
	private void NextThumb(UIComponent c, UIMouseEventParameter p)
	{
		m_CurrentThumbshot = (m_CurrentThumbshot + 1) % GetThumbshotCount();
		WriteCurrentThumbshot();
	}

	private void PreviousTooltip(UIComponent c, UIMouseEventParameter p)
	{
		m_CurrentTooltip = (m_CurrentTooltip - 1) % GetTooltipShotCount();
		if (m_CurrentTooltip < 0)
		{
			m_CurrentTooltip += GetTooltipShotCount();
		}
		WriteCurrentTooltip();
	}

	private void NextTooltip(UIComponent c, UIMouseEventParameter p)
	{
		m_CurrentTooltip = (m_CurrentTooltip + 1) % GetTooltipShotCount();
		WriteCurrentTooltip();
	}

	/// <summary>
	/// Same wrap-around as PreviousThumb over the snapshot list; these buttons are only enabled
	/// with two or more snapshots.
	/// </summary>
	private void PreviousSnapshot(UIComponent c, UIMouseEventParameter p)
	{
		m_CurrentSnapshot = (m_CurrentSnapshot - 1) % m_SnapshotPaths.Count;
		if (m_CurrentSnapshot < 0)
		{
			m_CurrentSnapshot += m_SnapshotPaths.Count;
		}
		RefreshSnapshot();
	}

	private void NextSnapshot(UIComponent c, UIMouseEventParameter p)
	{
		m_CurrentSnapshot = (m_CurrentSnapshot + 1) % m_SnapshotPaths.Count;
		RefreshSnapshot();
	}

	/// <summary>
	/// Rebuilds everything the panel shows: the snapshot lists, compulsory shots while visible, and
	/// the listing of saved assets. Then it reselects the last save name.
	/// </summary>
	protected override void Refresh()
	{
		if (base.component.isVisible)
		{
			base.component.Focus();
		}
		FetchSnapshots();
		if (base.component.isVisible)
		{
			CheckCompulsoryShots();
		}
		ClearListing();
		// Only enabled main assets of type CustomAssetMetaData are listed. One that fails to
		// deserialize is logged and skipped, so the rest still appear.
		foreach (global::ColossalFramework.Packaging.Package.Asset item in PackageManager.FilterAssets(UserAssetType.CustomAssetMetaData))
		{
			if (item == null || !item.isEnabled || !item.isMainAsset)
			{
				continue;
			}
			try
			{
				CustomAssetMetaData customAssetMetaData = item.Instantiate<CustomAssetMetaData>();
				AddToListing(item.name, customAssetMetaData.timeStamp, item, customAssetMetaData, true);
			}
			catch (Exception ex)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + item.name + "' failed to load.\n" + ex);
			}
		}
		m_FileList.items = GetListingItems();
		m_SaveName.text = m_LastSaveName;
		m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
		m_SaveName.SelectAll();
	}

	/// <summary>
	/// Keeps the list selection in step with the typed name.
	/// </summary>
	public void OnSaveNameChanged(UIComponent comp, string text)
	{
		m_FileList.selectedIndex = FindIndexOf(text);
	}

	/// <summary>
	/// Out-of-range indices, such as -1 when nothing is selected, leave the typed name unchanged.
	/// </summary>
	public void OnSaveSelectionChanged(UIComponent comp, int index)
	{
		if (index >= 0 && index < m_FileList.items.Length)
		{
			m_SaveName.text = GetListingName(index);
			m_SaveName.MoveToEnd();
		}
	}

	/// <summary>
	/// Double-clicking an entry saves over it, going through OnSave's overwrite confirmation.
	/// </summary>
	private void OnItemDoubleClick(UIComponent comp, int sel)
	{
		if (comp == m_FileList && sel != -1)
		{
			m_SaveName.text = GetListingName(sel);
			OnSave();
		}
	}

	/// <summary>
	/// Saving needs all of the following: a save name and an asset name that are not blank, no
	/// compulsory shot running, and at least one snapshot. Prefab kinds that need thumbnails also
	/// need at least one thumbnail shot and one tooltip shot.
	/// </summary>
	private bool CheckValid()
	{
		bool needThumbnails = AssetImporterThumbnails.NeedThumbnails(ToolsModifierControl.toolController.m_editPrefabInfo);
		return !m_SaveName.text.IsNullOrWhiteSpace() && !m_AssetName.text.IsNullOrWhiteSpace() && !m_CompulsoryShotBeingTaken && (!needThumbnails || (m_ThumbshotPaths.Count > 0 && m_TooltipPaths.Count > 0)) && m_SnapshotPaths.Count > 0;
	}

	/// <summary>
	/// Re-evaluated every frame while visible, so the button follows the text fields and the folder
	/// watchers.
	/// </summary>
	public void Update()
	{
		if (base.component.isVisible)
		{
			m_SaveButton.isEnabled = CheckValid();
		}
	}

	/// <summary>
	/// Return, the Save button and list double clicks all land here; an invalid state does nothing.
	/// </summary>
	public void OnSave()
	{
		if (CheckValid())
		{
			string savePathName = GetSavePathName(m_SaveName.text);
			// A new file is saved at once. An existing one needs the user to confirm, where 1
			// means yes.
			if (!File.Exists(savePathName))
			{
				SaveRoutine(m_SaveName.text, m_AssetName.text, m_AssetDesc.text);
				CleanStagingArea();
			}
			else
			{
				ConfirmPanel.ShowModal("CONFIRM_SAVEOVERRIDE", delegate(UIComponent comp, int ret)
				{
					if (ret == 1)
					{
						SaveRoutine(m_SaveName.text, m_AssetName.text, m_AssetDesc.text);
						// The staging folder is removed only once the overwrite is confirmed.
						CleanStagingArea();
					}
				});
			}
		}
	}

	/// <summary>
	/// Auto-save entry point. It is skipped while the game is loading and refused with a warning
	/// while another save runs. It reuses the last asset name and description, or fixed fallbacks
	/// when they are empty. It passes ignoreThumbnail, so the prefab's atlases are put back
	/// afterwards.
	/// </summary>
	public void AutoSave(string fileName)
	{
		if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			if (!m_IsSaving)
			{
				// Set here as well as in SaveAsset, so a second request in the same frame is
				// refused.
				m_IsSaving = true;
				CODebugBase<LogChannel>.Log(LogChannel.Core, "Auto save requested");
				StartCoroutine(SaveAsset(fileName, (!string.IsNullOrEmpty(m_LastAssetName)) ? m_LastAssetName : "AutoSavedAsset", (!string.IsNullOrEmpty(m_LastAssetDescription)) ? m_LastAssetDescription : "Autosave", ignoreThumbnail: true));
			}
			else
			{
				CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring Auto save request");
			}
		}
	}

	/// <summary>
	/// Remembers the three texts for the next opening and for AutoSave, then starts the save
	/// coroutine.
	/// </summary>
	private void SaveRoutine(string fileName, string mapName, string description)
	{
		m_LastSaveName = fileName;
		m_LastAssetName = mapName;
		m_LastAssetDescription = description;
		StartCoroutine(SaveAsset(fileName, mapName, description, ignoreThumbnail: false));
	}

	/// <summary>
	/// Queued through SimulationManager.AddAction; the single yield ends the action once the
	/// decorations are saved.
	/// </summary>
	private IEnumerator ThreadSaveDecoration(PrefabInfo newInfo)
	{
		newInfo?.SaveDecorations();
		yield return 0;
	}

	/// <summary>
	/// Coroutine that prepares the edited prefab and everything packaged with it, then starts
	/// m_PackageSaveTask to build and write the package. The task sends each step that touches
	/// scene objects through ThreadHelper.dispatcher and waits for it. Each sub-asset's metadata is
	/// added after its object so the metadata can reference the returned asset.
	/// </summary>
	private IEnumerator SaveAsset(string saveName, string assetName, string description, bool ignoreThumbnail)
	{
		m_IsSaving = true;
		// Hides this panel while the save runs.
		UIView.library.Hide(GetType().Name, 1);
		AsyncTask decorationTask = Singleton<SimulationManager>.instance.AddAction(ThreadSaveDecoration(ToolsModifierControl.toolController.m_editPrefabInfo));
		// Waits until the decoration save has completed or failed, so decorations are saved before
		// the prefab is packaged.
		while (!decorationTask.completedOrFailed)
		{
			yield return 0;
		}
		// Waits, frame by frame, until any earlier package save has finished, because it reads and
		// changes the same m_editPrefabInfo.
		if (m_PackageSaveTask != null)
		{
			while (!m_PackageSaveTask.hasEnded)
			{
				yield return 0;
			}
		}
		// The selected snapshot becomes the package preview; it is null when there are none, and
		// then no image is added.
		string textureName = null;
		if (m_CurrentSnapshot >= 0 && m_CurrentSnapshot < m_SnapshotPaths.Count)
		{
			textureName = m_SnapshotPaths[m_CurrentSnapshot];
		}
		// Kept so an auto-save can put the prefab's atlases back after packaging.
		UITextureAtlas tempThumbAtlas = ToolsModifierControl.toolController.m_editPrefabInfo.m_Atlas;
		UITextureAtlas tempInfoAtlas = ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipAtlas;
		// Builds a new atlas from the selected thumbnail's five button states, plus the tooltip
		// sprite as a sixth texture when one exists, and points the prefab at it. The tooltip
		// atlas is set to this same atlas once the data is packaged.
		if (!ignoreThumbnail && AssetImporterThumbnails.NeedThumbnails(ToolsModifierControl.toolController.m_editPrefabInfo) && m_Thumbnail != null && m_Thumbnail.atlas != null && m_Thumbnail.atlas[m_Thumbnail.normalFgSprite] != null)
		{
			bool tooltip = m_TooltipImage != null && m_TooltipImage.atlas != null && m_TooltipImage.atlas[m_TooltipImage.spriteName] != null;
			Texture2D[] thumbnail = new Texture2D[tooltip ? 6 : 5];
			thumbnail[0] = m_Thumbnail.atlas[m_Thumbnail.normalFgSprite].texture;
			thumbnail[1] = m_Thumbnail.atlas[m_Thumbnail.focusedFgSprite].texture;
			thumbnail[2] = m_Thumbnail.atlas[m_Thumbnail.hoveredFgSprite].texture;
			thumbnail[3] = m_Thumbnail.atlas[m_Thumbnail.pressedFgSprite].texture;
			thumbnail[4] = m_Thumbnail.atlas[m_Thumbnail.disabledFgSprite].texture;
			if (tooltip)
			{
				thumbnail[5] = m_TooltipImage.atlas[m_TooltipImage.spriteName].texture;
			}
			ToolsModifierControl.toolController.m_editPrefabInfo.m_Atlas = AssetImporterThumbnails.CreateThumbnailAtlas(thumbnail, ToolsModifierControl.toolController.m_editPrefabInfo.gameObject.name);
			ToolsModifierControl.toolController.m_editPrefabInfo.m_Thumbnail = m_Thumbnail.normalFgSprite;
			ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipAtlas = null;
			ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipThumbnail = m_TooltipImage.spriteName;
		}
		else
		{
			// With no new thumbnail, the prefab is packaged with neither atlas.
			ToolsModifierControl.toolController.m_editPrefabInfo.m_Atlas = null;
			ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipAtlas = null;
		}
		VehicleInfo vehicleInfo = ToolsModifierControl.toolController.m_editPrefabInfo as VehicleInfo;
		GameObject trailerObject = null;
		string trailerObjectName = null;
		// Only the first trailer is packaged. Its game object name loses everything up to the last
		// dot, so "Pack.Trailer" becomes "Trailer".
		if (vehicleInfo != null && vehicleInfo.m_trailers != null && vehicleInfo.m_trailers.Length > 0)
		{
			trailerObject = vehicleInfo.m_trailers[0].m_info.gameObject;
			int dotIndex = trailerObject.name.LastIndexOf(".");
			trailerObject.name = ((dotIndex < 0) ? trailerObject.name : trailerObject.name.Remove(0, dotIndex + 1));
			trailerObjectName = trailerObject.name;
		}
		int triangles = 0;
		int textureHeight = 0;
		int textureWidth = 0;
		// Mesh and texture statistics for the metadata and the warning. A missing component throws
		// and leaves the values at 0. Triangles are index count / 3, so 36 indices give 12.
		try
		{
			GameObject gameObject = ToolsModifierControl.toolController.m_editPrefabInfo.gameObject;
			triangles = gameObject.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3;
			Texture mainTexture = gameObject.GetComponent<MeshRenderer>().material.mainTexture;
			textureHeight = mainTexture.height;
			textureWidth = mainTexture.width;
		}
		catch
		{
		}
		int lodTriangles = 0;
		int lodTextureHeight = 0;
		int lodTextureWidth = 0;
		// Same for the LOD object; GetLODObject returns null for other prefab types, which also
		// leaves zeros.
		try
		{
			GameObject lodObject = GetLODObject();
			lodTriangles = lodObject.GetComponent<MeshFilter>().sharedMesh.triangles.Length / 3;
			Texture lodTexture = lodObject.GetComponent<MeshRenderer>().material.mainTexture;
			lodTextureHeight = lodTexture.height;
			lodTextureWidth = lodTexture.width;
		}
		catch
		{
		}
		// Can show a modal warning but does not stop the save.
		PerformanceWarning(triangles, textureHeight, textureWidth, lodTriangles, lodTextureHeight, lodTextureWidth);
		List<BuildingInfo.SubInfo> subBuildings = new List<BuildingInfo.SubInfo>();
		List<GameObject> subBuildingObjects = new List<GameObject>();
		// Sub-buildings are copied into new objects. subBuildingObjects keeps each distinct copy
		// once, because several SubInfo entries can share one building.
		if (ToolsModifierControl.toolController.m_editPrefabInfo is BuildingInfo)
		{
			subBuildings = InstantiateSubBuildings(saveName);
			foreach (BuildingInfo.SubInfo subInfo in subBuildings)
			{
				GameObject subBuildingObject = subInfo.m_buildingInfo.gameObject;
				if (!subBuildingObjects.Contains(subBuildingObject))
				{
					subBuildingObjects.Add(subBuildingObject);
				}
			}
		}
		PropInfo propInfo = ToolsModifierControl.toolController.m_editPrefabInfo as PropInfo;
		List<PropInfo.Variation> propVariations = new List<PropInfo.Variation>();
		// Drops variations without a prop, strips names to the part after the last dot and writes
		// the filtered array back to the prefab.
		if (propInfo != null)
		{
			PropInfo.Variation[] variations = propInfo.m_variations;
			foreach (PropInfo.Variation propVariation in variations)
			{
				if (propVariation.m_prop != null)
				{
					int dotIndex = propVariation.m_prop.gameObject.name.LastIndexOf(".");
					propVariation.m_prop.gameObject.name = ((dotIndex < 0) ? propVariation.m_prop.gameObject.name : propVariation.m_prop.gameObject.name.Remove(0, dotIndex + 1));
					propVariations.Add(propVariation);
				}
			}
			propInfo.m_variations = propVariations.ToArray();
		}
		TreeInfo treeInfo = ToolsModifierControl.toolController.m_editPrefabInfo as TreeInfo;
		List<TreeInfo.Variation> treeVariations = new List<TreeInfo.Variation>();
		if (treeInfo != null)
		{
			TreeInfo.Variation[] variations2 = treeInfo.m_variations;
			foreach (TreeInfo.Variation treeVariation in variations2)
			{
				if (treeVariation.m_tree != null)
				{
					int dotIndex = treeVariation.m_tree.gameObject.name.LastIndexOf(".");
					treeVariation.m_tree.gameObject.name = ((dotIndex < 0) ? treeVariation.m_tree.gameObject.name : treeVariation.m_tree.gameObject.name.Remove(0, dotIndex + 1));
					treeVariations.Add(treeVariation);
				}
			}
			treeInfo.m_variations = treeVariations.ToArray();
		}
		// For roads, collects the pillar buildings and whichever elevation variants exist, keyed
		// "elevated", "bridge", "slope" and "tunnel". It also gets the DLC mask that is merged
		// into the metadata later.
		HashSet<BuildingInfo> pillars = null;
		Dictionary<string, NetInfo> elevations = null;
		SteamHelper.DLC_BitMask roadDLCMask = (SteamHelper.DLC_BitMask)0;
		if (ToolsModifierControl.toolController.m_editPrefabInfo is NetInfo)
		{
			NetInfo netInfo = ToolsModifierControl.toolController.m_editPrefabInfo as NetInfo;
			pillars = AssetEditorRoadUtils.GetPillars(netInfo);
			NetInfo elevated = AssetEditorRoadUtils.TryGetElevated(netInfo);
			NetInfo bridge = AssetEditorRoadUtils.TryGetBridge(netInfo);
			NetInfo slope = AssetEditorRoadUtils.TryGetSlope(netInfo);
			NetInfo tunnel = AssetEditorRoadUtils.TryGetTunnel(netInfo);
			elevations = new Dictionary<string, NetInfo>();
			if (elevated != null)
			{
				elevations["elevated"] = elevated;
			}
			if (bridge != null)
			{
				elevations["bridge"] = bridge;
			}
			if (slope != null)
			{
				elevations["slope"] = slope;
			}
			if (tunnel != null)
			{
				elevations["tunnel"] = tunnel;
			}
			roadDLCMask = AssetEditorRoadUtils.GetDLCMask(netInfo);
		}
		// Captured here, before the task starts.
		string templateName = ((!(ToolsModifierControl.toolController.m_templatePrefabInfo != null)) ? null : ToolsModifierControl.toolController.m_templatePrefabInfo.name);
		// Runs as a separate task. The coroutine ends after starting it, and LoadSaveStatus
		// reports its progress.
		m_PackageSaveTask = Task.Create(delegate
		{
			try
			{
				string fileName = GetSavePathName(saveName);
				Package package = new Package(saveName);
				package.packageMainAsset = saveName;
				// A published file id, when present, becomes the package name.
				if (Singleton<SimulationManager>.instance.m_metaData.m_WorkshopPublishedFileId != PublishedFileId.invalid)
				{
					package.packageName = Singleton<SimulationManager>.instance.m_metaData.m_WorkshopPublishedFileId.ToString();
				}
				// The author is recorded as "steamid:" plus the platform user ID, except for
				// built-in assets or when the platform service is inactive.
				if (!Singleton<SimulationManager>.instance.m_metaData.m_BuiltinAsset && PlatformService.active)
				{
					package.packageAuthor = "steamid:" + PlatformService.user.userID.AsUInt64;
				}
				// Trailer: the object is added first through the dispatcher, then its metadata
				// named saveName + "_trailer" pointing at it, then a VEHICLE_TITLE locale entry
				// naming it.
				if (trailerObject != null)
				{
					CustomAssetMetaData trailerMetaData = new CustomAssetMetaData();
					trailerMetaData.mods = EmbedModInfo();
					trailerMetaData.name = assetName + "_trailer";
					trailerMetaData.timeStamp = DateTime.Now;
					Task<Package.Asset> trailerTask = ThreadHelper.dispatcher.Dispatch(() => package.AddAsset(trailerObjectName, trailerObject));
					trailerTask.Wait();
					trailerMetaData.assetRef = trailerTask.result;
					trailerMetaData.guid = Singleton<SimulationManager>.instance.m_metaData.m_gameInstanceIdentifier;
					trailerMetaData.type = CustomAssetMetaData.Type.Trailer;
					string trailerTitleKey = "VEHICLE_TITLE";
					package.AddAsset(saveName + "_trailer", trailerMetaData, UserAssetType.CustomAssetMetaData);
					if (trailerTitleKey != null)
					{
						Locale trailerLocale = new Locale();
						trailerLocale.AddLocalizedString(new Locale.Key
						{
							m_Identifier = trailerTitleKey,
							m_Key = assetName + "_trailer"
						}, assetName + "_trailer");
						package.AddAsset(assetName + "_trailer_locale", trailerLocale, enabled: false, atStart: false);
					}
				}
				// The prefab's sub-building list is replaced with the copies from
				// InstantiateSubBuildings before the main data is packaged, so it refers to the
				// copies added to this package.
				if (ToolsModifierControl.toolController.m_editPrefabInfo is BuildingInfo)
				{
					(ToolsModifierControl.toolController.m_editPrefabInfo as BuildingInfo).m_subBuildings = subBuildings.ToArray();
					int count = subBuildingObjects.Count;
					for (int i = 0; i < count; i++)
					{
						CustomAssetMetaData subBuildingMetaData = new CustomAssetMetaData();
						subBuildingMetaData.mods = EmbedModInfo();
						subBuildingMetaData.name = assetName + "_sub_building_" + i;
						subBuildingMetaData.timeStamp = DateTime.Now;
						// Per-iteration copy captured by the dispatched lambda.
						int index = i;
						Task<Package.Asset> task = ThreadHelper.dispatcher.Dispatch(() => package.AddAsset(subBuildingObjects[index].name, subBuildingObjects[index]));
						task.Wait();
						subBuildingMetaData.assetRef = task.result;
						// Metadata is added only when the object was packaged.
						if (subBuildingMetaData.assetRef != null)
						{
							subBuildingMetaData.type = CustomAssetMetaData.Type.SubBuilding;
							package.AddAsset(saveName + "_sub_building_" + i, subBuildingMetaData, UserAssetType.CustomAssetMetaData);
						}
					}
				}
				// Each variation is packaged with its atlas and thumbnail fields cleared, then
				// restored right after. Each gets metadata named saveName + "_variation_" + index,
				// counting from 0.
				if (ToolsModifierControl.toolController.m_editPrefabInfo is PropInfo)
				{
					PropInfo prop = ToolsModifierControl.toolController.m_editPrefabInfo as PropInfo;
					int variationIndex = 0;
					PropInfo.Variation[] variations2 = prop.m_variations;
					foreach (PropInfo.Variation variation in variations2)
					{
						CustomAssetMetaData variationMetaData = new CustomAssetMetaData();
						variationMetaData.mods = EmbedModInfo();
						variationMetaData.name = assetName + "_variation_" + variationIndex;
						variationMetaData.timeStamp = DateTime.Now;
						TempAtlasData tempAtlasData = TempNullAtlas(variation.m_prop);
						Task<Package.Asset> task2 = ThreadHelper.dispatcher.Dispatch(() => package.AddAsset(variation.m_prop.gameObject.name, variation.m_prop.gameObject));
						task2.Wait();
						RestoreAtlas(variation.m_prop, tempAtlasData);
						variationMetaData.assetRef = task2.result;
						variationMetaData.type = CustomAssetMetaData.Type.PropVariation;
						package.AddAsset(saveName + "_variation_" + variationIndex, variationMetaData, UserAssetType.CustomAssetMetaData);
						variationIndex++;
					}
				}
				// Trees follow the prop pattern, including the PropVariation metadata type.
				if (ToolsModifierControl.toolController.m_editPrefabInfo is TreeInfo)
				{
					TreeInfo tree = ToolsModifierControl.toolController.m_editPrefabInfo as TreeInfo;
					int variationIndex = 0;
					TreeInfo.Variation[] variations2 = tree.m_variations;
					foreach (TreeInfo.Variation variation2 in variations2)
					{
						CustomAssetMetaData variationMetaData = new CustomAssetMetaData();
						variationMetaData.mods = EmbedModInfo();
						variationMetaData.name = assetName + "_variation_" + variationIndex;
						variationMetaData.timeStamp = DateTime.Now;
						TempAtlasData tempAtlasData2 = TempNullAtlas(variation2.m_tree);
						Task<Package.Asset> task3 = ThreadHelper.dispatcher.Dispatch(() => package.AddAsset(variation2.m_tree.gameObject.name, variation2.m_tree.gameObject));
						task3.Wait();
						RestoreAtlas(variation2.m_tree, tempAtlasData2);
						variationMetaData.assetRef = task3.result;
						variationMetaData.type = CustomAssetMetaData.Type.PropVariation;
						package.AddAsset(saveName + "_variation_" + variationIndex, variationMetaData, UserAssetType.CustomAssetMetaData);
						variationIndex++;
					}
				}
				// Each pillar is packaged under its stripped name with atlases cleared, with
				// metadata named assetName + "_pillar_" + index + "_metadata". Only pillars with a
				// DamPowerHouseAI also get title and description locale entries.
				if (ToolsModifierControl.toolController.m_editPrefabInfo is NetInfo)
				{
					int pillarIndex = 0;
					foreach (BuildingInfo pillar in pillars)
					{
						CustomAssetMetaData pillarMetaData = new CustomAssetMetaData();
						pillarMetaData.mods = EmbedModInfo();
						pillarMetaData.name = assetName + "_pillar_" + pillarIndex;
						pillarMetaData.timeStamp = DateTime.Now;
						TempAtlasData tempAtlasData3 = TempNullAtlas(pillar);
						Task<Package.Asset> task4 = ThreadHelper.dispatcher.Dispatch(() => package.AddAsset(StripName(pillar.gameObject.name), pillar.gameObject));
						task4.Wait();
						RestoreAtlas(pillar, tempAtlasData3);
						pillarMetaData.assetRef = task4.result;
						pillarMetaData.type = CustomAssetMetaData.Type.Pillar;
						package.AddAsset(assetName + "_pillar_" + pillarIndex + "_metadata", pillarMetaData, UserAssetType.CustomAssetMetaData);
						ThreadHelper.dispatcher.Dispatch(delegate
						{
							if (PillarRequiresLocale(pillar))
							{
								Locale locale = new Locale();
								string pillarName = StripName(pillar.gameObject.name);
								locale.AddLocalizedString(new Locale.Key
								{
									m_Identifier = "BUILDING_TITLE",
									m_Key = pillarName
								}, assetName);
								locale.AddLocalizedString(new Locale.Key
								{
									m_Identifier = "BUILDING_DESC",
									m_Key = pillarName
								}, description);
								locale.AddLocalizedString(new Locale.Key
								{
									m_Identifier = "BUILDING_SHORT_DESC",
									m_Key = pillarName
								}, description);
								package.AddAsset(assetName + "_pillar_locale_" + pillarIndex, locale, enabled: false, atStart: false);
							}
						}).Wait();
						pillarIndex++;
					}
					// Each elevation variant is packaged under its stripped object name, with
					// metadata named after its dictionary key.
					foreach (KeyValuePair<string, NetInfo> item in elevations)
					{
						CustomAssetMetaData elevationMetaData = new CustomAssetMetaData();
						elevationMetaData.mods = EmbedModInfo();
						elevationMetaData.name = assetName + "_" + item.Key;
						elevationMetaData.timeStamp = DateTime.Now;
						Task<Package.Asset> task6 = ThreadHelper.dispatcher.Dispatch(() => package.AddAsset(StripName(item.Value.gameObject.name), item.Value.gameObject));
						task6.Wait();
						elevationMetaData.assetRef = task6.result;
						elevationMetaData.type = CustomAssetMetaData.Type.RoadElevation;
						package.AddAsset(assetName + "_" + item.Key + "_metadata", elevationMetaData, UserAssetType.CustomAssetMetaData);
					}
				}
				// Main metadata. Its DLC mask starts as the prefab's own and is widened below by
				// every building prop, tree and path net.
				CustomAssetMetaData metaData = new CustomAssetMetaData();
				metaData.mods = EmbedModInfo();
				metaData.name = assetName;
				metaData.timeStamp = DateTime.Now;
				metaData.dlcMask = ToolsModifierControl.toolController.m_editPrefabInfo.m_dlcRequired;
				BuildingInfo editBuilding = ToolsModifierControl.toolController.m_editPrefabInfo as BuildingInfo;
				if (editBuilding != null)
				{
					if (editBuilding.m_props != null)
					{
						BuildingInfo.Prop[] props = editBuilding.m_props;
						foreach (BuildingInfo.Prop buildingProp in props)
						{
							SteamHelper.DLC_BitMask propDlcMask = (SteamHelper.DLC_BitMask)0;
							if (buildingProp.m_prop != null)
							{
								propDlcMask = buildingProp.m_prop.m_dlcRequired;
							}
							else if (buildingProp.m_tree != null)
							{
								propDlcMask = buildingProp.m_tree.m_dlcRequired;
							}
							// ORing keeps every DLC bit that any part requires; a prop needing one
							// DLC and a path needing another set both bits.
							metaData.dlcMask |= propDlcMask;
						}
					}
					if (editBuilding.m_paths != null)
					{
						BuildingInfo.PathInfo[] paths = editBuilding.m_paths;
						foreach (BuildingInfo.PathInfo pathInfo in paths)
						{
							metaData.dlcMask |= pathInfo.m_netInfo.m_dlcRequired;
						}
					}
				}
				metaData.templateName = templateName;
				// The full-size image is added under _SteamPreview, then resized to 400 x 224 and
				// added under _Snapshot.
				if (textureName != null)
				{
					Image image = new Image(textureName);
					metaData.steamPreviewRef = package.AddAsset(metaData.name + "_SteamPreview", image);
					image.Resize(kPreviewWidth, kPreviewHeight);
					metaData.imageRef = package.AddAsset(metaData.name + "_Snapshot", image);
				}
				// The prefab itself is stored as assetName + "_Data"; the locale entries below use
				// the same name as their key.
				Task<Package.Asset> task7 = ThreadHelper.dispatcher.Dispatch(() => package.AddAsset(assetName + "_Data", ToolsModifierControl.toolController.m_editPrefabInfo.gameObject));
				task7.Wait();
				metaData.assetRef = task7.result;
				// User data from the asset data wrapper is stored under
				// LoadingManager.kUserAssetDataRef.
				Task<Package.Asset> task8 = ThreadHelper.dispatcher.Dispatch(delegate
				{
					AssetDataWrapper.UserAssetData asset = Singleton<LoadingManager>.instance.m_AssetDataWrapper.OnAssetSaved(metaData.name, ToolsModifierControl.toolController.m_editPrefabInfo);
					return package.AddAsset(LoadingManager.kUserAssetDataRef, asset, Package.AssetType.Object, false);
				});
				task8.Wait();
				metaData.userDataRef = task8.result;
				// The tooltip atlas shares the thumbnail atlas built before packaging.
				ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipAtlas = ToolsModifierControl.toolController.m_editPrefabInfo.m_Atlas;
				// Auto-saves put both original atlases back, leaving the prefab in the editor as
				// it was.
				if (ignoreThumbnail)
				{
					ToolsModifierControl.toolController.m_editPrefabInfo.m_Atlas = tempThumbAtlas;
					ToolsModifierControl.toolController.m_editPrefabInfo.m_InfoTooltipAtlas = tempInfoAtlas;
				}
				metaData.steamTags = SteamHelper.GetSteamTags(ToolsModifierControl.toolController.m_editPrefabInfo);
				metaData.guid = Singleton<SimulationManager>.instance.m_metaData.m_gameInstanceIdentifier;
				string titleKey = null;
				string descKey = null;
				string shortDescKey = null;
				// Fills type-specific metadata and picks the locale keys. Only buildings get a
				// short description. Vehicles, citizens and unknown types get no description, and
				// citizens get a title only with a ServicePersonAI.
				if (ToolsModifierControl.toolController.m_editPrefabInfo is BuildingInfo)
				{
					BuildingInfo building = ToolsModifierControl.toolController.m_editPrefabInfo as BuildingInfo;
					metaData.width = building.GetWidth();
					metaData.length = building.GetLength();
					if (building.m_class != null)
					{
						metaData.level = building.m_class.m_level;
						metaData.service = building.GetService();
						metaData.subService = building.GetSubService();
					}
					VehicleInfo.VehicleType vehicleType = VehicleInfo.VehicleType.None;
					if (building.m_paths != null)
					{
						// The vehicle type is the OR of every lane's vehicle type across all
						// paths.
						for (int pathIndex = 0; pathIndex < building.m_paths.Length; pathIndex++)
						{
							for (int laneIndex = 0; laneIndex < building.m_paths[pathIndex].m_netInfo.m_lanes.Length; laneIndex++)
							{
								vehicleType |= building.m_paths[pathIndex].m_netInfo.m_lanes[laneIndex].m_vehicleType;
							}
						}
					}
					metaData.vehicleType = vehicleType;
					metaData.type = CustomAssetMetaData.Type.Building;
					titleKey = "BUILDING_TITLE";
					descKey = "BUILDING_DESC";
					shortDescKey = "BUILDING_SHORT_DESC";
				}
				else if (ToolsModifierControl.toolController.m_editPrefabInfo is PropInfo)
				{
					metaData.type = CustomAssetMetaData.Type.Prop;
					titleKey = "PROPS_TITLE";
					descKey = "PROPS_DESC";
				}
				else if (ToolsModifierControl.toolController.m_editPrefabInfo is TreeInfo)
				{
					metaData.type = CustomAssetMetaData.Type.Tree;
					titleKey = "TREE_TITLE";
					descKey = "TREE_DESC";
				}
				else if (ToolsModifierControl.toolController.m_editPrefabInfo is VehicleInfo)
				{
					VehicleInfo vehicle = (VehicleInfo)ToolsModifierControl.toolController.m_editPrefabInfo;
					metaData.vehicleType = vehicle.m_vehicleType;
					metaData.type = CustomAssetMetaData.Type.Vehicle;
					titleKey = "VEHICLE_TITLE";
				}
				else if (ToolsModifierControl.toolController.m_editPrefabInfo is CitizenInfo)
				{
					metaData.type = CustomAssetMetaData.Type.Citizen;
					// Stores the bone hierarchy and the skinned renderer's object as separate
					// disabled assets. The renderer is detached from the prefab for the AddAsset
					// call and reattached after.
					ThreadHelper.dispatcher.Dispatch(delegate
					{
						SkinnedMeshRenderer skinRenderer = ToolsModifierControl.toolController.m_editPrefabInfo.GetComponentInChildren<SkinnedMeshRenderer>();
						BoneTransformHierarchy boneTransformHierarchy = ScriptableObject.CreateInstance<BoneTransformHierarchy>();
						boneTransformHierarchy.Init(skinRenderer.bones);
						package.AddAsset("BoneTransformHierarchy", boneTransformHierarchy, enabled: false);
					}).Wait();
					ThreadHelper.dispatcher.Dispatch(delegate
					{
						SkinnedMeshRenderer skinRenderer = ToolsModifierControl.toolController.m_editPrefabInfo.GetComponentInChildren<SkinnedMeshRenderer>();
						skinRenderer.transform.parent = null;
						package.AddAsset("SkinnedMeshRenderer", skinRenderer.gameObject, enabled: false);
						skinRenderer.transform.parent = ToolsModifierControl.toolController.m_editPrefabInfo.transform;
					}).Wait();
					PrefabAI ai = ToolsModifierControl.toolController.m_editPrefabInfo.GetAI();
					if (ai != null && ai is ServicePersonAI)
					{
						titleKey = "SERVICEPERSON_TITLE";
					}
				}
				else if (ToolsModifierControl.toolController.m_editPrefabInfo is NetInfo)
				{
					metaData.type = CustomAssetMetaData.Type.Road;
					titleKey = "NET_TITLE";
					descKey = "NET_DESC";
					metaData.dlcMask |= roadDLCMask;
				}
				else
				{
					metaData.type = CustomAssetMetaData.Type.Unknown;
				}
				metaData.triangles = triangles;
				metaData.textureHeight = textureHeight;
				metaData.textureWidth = textureWidth;
				metaData.lodTriangles = lodTriangles;
				metaData.lodTextureHeight = lodTextureHeight;
				metaData.lodTextureWidth = lodTextureWidth;
				package.AddAsset(saveName, metaData, UserAssetType.CustomAssetMetaData);
				// Locale entries are keyed by assetName + "_Data", matching the packaged prefab.
				if (titleKey != null)
				{
					Locale assetLocale = new Locale();
					assetLocale.AddLocalizedString(new Locale.Key
					{
						m_Identifier = titleKey,
						m_Key = assetName + "_Data"
					}, assetName);
					if (descKey != null)
					{
						assetLocale.AddLocalizedString(new Locale.Key
						{
							m_Identifier = descKey,
							m_Key = assetName + "_Data"
						}, description);
					}
					if (shortDescKey != null)
					{
						assetLocale.AddLocalizedString(new Locale.Key
						{
							m_Identifier = shortDescKey,
							m_Key = assetName + "_Data"
						}, description);
					}
					// Extracting facilities also get a FIELDVARIATION entry holding the asset
					// name.
					if (ToolsModifierControl.toolController.m_editPrefabInfo is BuildingInfo && (ToolsModifierControl.toolController.m_editPrefabInfo as BuildingInfo).GetAI() is ExtractingFacilityAI)
					{
						assetLocale.AddLocalizedString(new Locale.Key
						{
							m_Identifier = "FIELDVARIATION",
							m_Key = assetName + "_Data"
						}, assetName);
					}
					package.AddAsset(assetName + "_Locale", assetLocale, enabled: false, atStart: false);
				}
				package.Save(fileName);
				// After a successful write, the Decorator achievement is unlocked if it is not
				// achieved yet.
				ThreadHelper.dispatcher.Dispatch(delegate
				{
					if (!PlatformService.achievements["Decorator"].achieved)
					{
						PlatformService.achievements["Decorator"].Unlock();
					}
				});
			}
			catch (Exception ex)
			{
				// A full disk gets its own message. Either way the error is logged and shown to
				// the user as an IOException wrapping the cause.
				string errorMessage;
				if (DiskUtils.IsFull(ex))
				{
					errorMessage = "The disk is full." + Environment.NewLine + "Please free some space before saving.";
					CODebugBase<LogChannel>.Error(LogChannel.Core, errorMessage + "\n" + ex.GetType()?.ToString() + " " + ex.Message + " " + ex.StackTrace);
				}
				else
				{
					errorMessage = "An error occurred while packaging asset.";
					CODebugBase<LogChannel>.Error(LogChannel.Core, errorMessage + "\n" + ex.GetType()?.ToString() + " " + ex.Message + " " + ex.StackTrace);
				}
				UIView.ForwardException(new IOException(errorMessage, ex));
			}
			finally
			{
				// Keeps m_IsSaving set for one more second after the package is written or has
				// failed.
				Thread.Sleep(1000);
				m_IsSaving = false;
			}
		}).Run();
		LoadSaveStatus.activeTask = new AsyncTaskWrapper("Saving", m_PackageSaveTask);
	}

	/// <summary>
	/// True only when the pillar has a DamPowerHouseAI component.
	/// </summary>
	public bool PillarRequiresLocale(BuildingInfo bi)
	{
		DamPowerHouseAI component = bi.GetComponent<DamPowerHouseAI>();
		if (component != null)
		{
			return true;
		}
		return false;
	}

	/// <summary>
	/// Clears all four atlas and thumbnail fields and returns their old values, so the object is
	/// packaged without them; RestoreAtlas must follow.
	/// </summary>
	private TempAtlasData TempNullAtlas(PrefabInfo info)
	{
		TempAtlasData result = default(TempAtlasData);
		result.m_Atlas = info.m_Atlas;
		result.m_InfoTooltipAtlas = info.m_InfoTooltipAtlas;
		result.m_Thumbnail = info.m_Thumbnail;
		result.m_InfoTooltipThumbnail = info.m_InfoTooltipThumbnail;
		info.m_Atlas = null;
		info.m_InfoTooltipAtlas = null;
		info.m_Thumbnail = null;
		info.m_InfoTooltipThumbnail = null;
		return result;
	}

	private void RestoreAtlas(PrefabInfo info, TempAtlasData atlasData)
	{
		info.m_Atlas = atlasData.m_Atlas;
		info.m_InfoTooltipAtlas = atlasData.m_InfoTooltipAtlas;
		info.m_Thumbnail = atlasData.m_Thumbnail;
		info.m_InfoTooltipThumbnail = atlasData.m_InfoTooltipThumbnail;
	}

	/// <summary>
	/// Uses exact type comparison, so subclasses of these types return null.
	/// </summary>
	private GameObject GetLODObject()
	{
		PrefabInfo editPrefabInfo = ToolsModifierControl.toolController.m_editPrefabInfo;
		Type prefabType = editPrefabInfo.GetType();
		if (prefabType == typeof(BuildingInfo))
		{
			return (editPrefabInfo as BuildingInfo).m_lodObject;
		}
		if (prefabType == typeof(VehicleInfo))
		{
			return (editPrefabInfo as VehicleInfo).m_lodObject;
		}
		if (prefabType == typeof(PropInfo))
		{
			return (editPrefabInfo as PropInfo).m_lodObject;
		}
		return null;
	}

	/// <summary>
	/// Maps the prefab's exact type to a metadata type for AssetWarning; other types are checked as
	/// Unknown. A non-empty message appears in a modal ExceptionPanel.
	/// </summary>
	private void PerformanceWarning(int triangles, int textureHeight, int textureWidth, int lodTriangles, int lodTextureHeight, int lodTextureWidth)
	{
		CustomAssetMetaData.Type assetType = CustomAssetMetaData.Type.Unknown;
		Type type = ToolsModifierControl.toolController.m_editPrefabInfo.GetType();
		if (type == typeof(BuildingInfo))
		{
			assetType = CustomAssetMetaData.Type.Building;
		}
		if (type == typeof(VehicleInfo))
		{
			assetType = CustomAssetMetaData.Type.Vehicle;
		}
		if (type == typeof(PropInfo))
		{
			assetType = CustomAssetMetaData.Type.Prop;
		}
		if (type == typeof(TreeInfo))
		{
			assetType = CustomAssetMetaData.Type.Tree;
		}
		string warning = AssetWarning.WarningMessage(assetType, triangles, textureHeight, textureWidth, lodTriangles, lodTextureHeight, lodTextureWidth);
		if (warning != string.Empty)
		{
			UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel").SetMessage("Warning!", StringUtils.SafeFormat("{0}" + Locale.Get("ASSET_WARNING_SAVING"), warning), false);
		}
	}

	/// <summary>
	/// Escapes the save name, adds the package extension and places the file in the assets folder.
	/// OnSave checks this path to decide whether to ask before overwriting.
	/// </summary>
	private static string GetSavePathName(string saveName)
	{
		string fileName = PathUtils.AddExtension(PathEscaper.Escape(saveName), PackageManager.packageExtension);
		return Path.Combine(DataLocation.assetsPath, fileName);
	}

	/// <summary>
	/// Shows thumbnail slot m_CurrentThumbshot in one of three ways. The original atlas is used
	/// when the index equals m_ThumbshotPaths.Count, otherwise a cached shot atlas. Failing both,
	/// it copies the shot into the staging folder and builds its atlas through ReloadThumbnail.
	/// </summary>
	private void WriteCurrentThumbshot()
	{
		int thumbshotCount = GetThumbshotCount();
		if (m_CurrentThumbshot == m_ThumbshotPaths.Count)
		{
			if (m_OriginalThumbnailAtlas != null && m_OriginalThumbnailSprite != null)
			{
				m_Thumbnail.atlas = m_OriginalThumbnailAtlas;
				m_Thumbnail.normalFgSprite = m_OriginalThumbnailSprite;
				m_Thumbnail.focusedFgSprite = m_OriginalThumbnailSprite + "Focused";
				m_Thumbnail.hoveredFgSprite = m_OriginalThumbnailSprite + "Hovered";
				m_Thumbnail.pressedFgSprite = m_OriginalThumbnailSprite + "Pressed";
				m_Thumbnail.disabledFgSprite = m_OriginalThumbnailSprite + "Disabled";
				// The original always shows as position 1.
				m_CurrentThumbshotLabel.text = "1 / " + thumbshotCount;
				m_ThumbnailContainer.isVisible = true;
				m_NextThumb.isVisible = thumbshotCount > 1;
				m_PrevThumb.isVisible = thumbshotCount > 1;
				WriteThumbnail(writeNormal: true);
			}
			else
			{
				m_ThumbnailContainer.isVisible = false;
			}
		}
		else
		{
			if (m_CurrentThumbshot < 0 || m_CurrentThumbshot >= m_ThumbshotPaths.Count)
			{
				return;
			}
			// Shots are numbered from 2 when an original exists: with an original and two shots,
			// index 0 reads "2 / 3"; without one it reads "1 / 2".
			m_CurrentThumbshotLabel.text = ((!(m_OriginalThumbnailAtlas != null)) ? 1 : 2) + m_CurrentThumbshot + " / " + thumbshotCount;
			if (m_ThumbshotAtlases[m_CurrentThumbshot] != null)
			{
				m_Thumbnail.atlas = m_ThumbshotAtlases[m_CurrentThumbshot];
				m_Thumbnail.normalFgSprite = "thumb";
				m_Thumbnail.focusedFgSprite = "thumbFocused";
				m_Thumbnail.hoveredFgSprite = "thumbHovered";
				m_Thumbnail.pressedFgSprite = "thumbPressed";
				m_Thumbnail.disabledFgSprite = "thumbDisabled";
				m_ThumbnailContainer.isVisible = true;
				m_NextThumb.isVisible = thumbshotCount > 1;
				m_PrevThumb.isVisible = thumbshotCount > 1;
				WriteThumbnail(writeNormal: true);
				return;
			}
			// Images of zero width or height are not written, and ReloadThumbnail then rebuilds
			// from the staging folder as it stands.
			Image image = new Image(m_ThumbshotPaths[m_CurrentThumbshot]);
			if (image.width > 0 && image.height > 0)
			{
				byte[] bytes = image.GetFormattedImage();
				File.WriteAllBytes(m_ThumbPath + ".png", bytes);
			}
			ReloadThumbnail(true);
		}
	}

	/// <summary>
	/// Tooltip counterpart of WriteCurrentThumbshot, with a third case for index -1. That case
	/// shows the "no tooltip images" text and hides the image and arrows.
	/// </summary>
	private void WriteCurrentTooltip()
	{
		int tooltipShotCount = GetTooltipShotCount();
		if (m_CurrentTooltip == m_TooltipPaths.Count)
		{
			m_TooltipImage.atlas = m_OriginalTooltipAtlas;
			m_TooltipImage.spriteName = m_OriginalTooltipSprite;
			m_CurrentTooltipLabel.text = "1 / " + tooltipShotCount;
			WriteTooltip();
			m_TooltipImage.isVisible = true;
			m_TooltipImageLabel.isVisible = true;
			m_NextTooltip.isVisible = tooltipShotCount > 1;
			m_PrevTooltip.isVisible = tooltipShotCount > 1;
			m_CurrentTooltipLabel.isVisible = true;
		}
		else if (m_CurrentTooltip >= 0 && m_CurrentTooltip < m_TooltipPaths.Count)
		{
			// A cached atlas is written back to asset_tooltip.png; otherwise the shot file is
			// copied there. ReloadTooltip below then rebuilds and caches the atlas from that file.
			if (m_TooltipShotAtlases[m_CurrentTooltip] != null)
			{
				m_TooltipImage.atlas = m_TooltipShotAtlases[m_CurrentTooltip];
				m_TooltipImage.spriteName = "tooltip";
				WriteTooltip();
			}
			else
			{
				Image image = new Image(m_TooltipPaths[m_CurrentTooltip]);
				if (image.width > 0 && image.height > 0)
				{
					byte[] bytes = image.GetFormattedImage();
					File.WriteAllBytes(Path.Combine(m_StagingPath, "asset_tooltip.png"), bytes);
				}
			}
			m_CurrentTooltipLabel.text = ((!(m_OriginalTooltipAtlas != null)) ? 1 : 2) + m_CurrentTooltip + " / " + tooltipShotCount;
			m_TooltipImage.isVisible = true;
			m_TooltipImageLabel.isVisible = true;
			m_NextTooltip.isVisible = tooltipShotCount > 1;
			m_PrevTooltip.isVisible = tooltipShotCount > 1;
			m_CurrentTooltipLabel.isVisible = true;
			ReloadTooltip();
		}
		else
		{
			m_TooltipImageLabel.isVisible = true;
			m_CurrentTooltipLabel.isVisible = true;
			m_CurrentTooltipLabel.text = Locale.Get("NO_TOOLTIPIMAGES");
			m_TooltipImage.isVisible = false;
			m_NextTooltip.isVisible = false;
			m_PrevTooltip.isVisible = false;
		}
	}

	/// <summary>
	/// Exports the tooltip sprite as asset_tooltip.png in the staging folder.
	/// </summary>
	private void WriteTooltip()
	{
		if (m_TooltipImage != null && m_TooltipImage.atlas != null)
		{
			UITextureAtlas.SpriteInfo spriteInfo = m_TooltipImage.atlas[m_TooltipImage.spriteName];
			if (spriteInfo != null)
			{
				Texture2D texture = spriteInfo.texture;
				if (texture != null)
				{
					byte[] bytes = texture.EncodeToPNG();
					File.WriteAllBytes(Path.Combine(m_StagingPath, "asset_tooltip.png"), bytes);
				}
			}
		}
		// Two seconds is 20,000,000 ticks past now; until then RefreshStaging ignores the watcher
		// event caused by this write.
		m_IgnoreChangesTimeStamp = DateTime.Now.Ticks + TimeSpan.TicksPerSecond * 2;
	}

	/// <summary>
	/// Exports the five button states as asset_thumb.png, asset_thumb_focused.png and so on. With
	/// writeNormal false, the normal image is skipped; ReloadThumbnail uses this after generating
	/// the other four from it.
	/// </summary>
	private void WriteThumbnail(bool writeNormal)
	{
		if (m_Thumbnail != null && m_Thumbnail.atlas != null)
		{
			Texture2D texture = null;
			if (writeNormal)
			{
				texture = m_Thumbnail.atlas[m_Thumbnail.normalFgSprite].texture;
				if (texture != null)
				{
					byte[] bytes = texture.EncodeToPNG();
					File.WriteAllBytes(m_ThumbPath + ".png", bytes);
				}
			}
			texture = m_Thumbnail.atlas[m_Thumbnail.focusedFgSprite].texture;
			if (texture != null)
			{
				byte[] bytes = texture.EncodeToPNG();
				File.WriteAllBytes(m_ThumbPath + "_focused.png", bytes);
			}
			texture = m_Thumbnail.atlas[m_Thumbnail.hoveredFgSprite].texture;
			if (texture != null)
			{
				byte[] bytes = texture.EncodeToPNG();
				File.WriteAllBytes(m_ThumbPath + "_hovered.png", bytes);
			}
			texture = m_Thumbnail.atlas[m_Thumbnail.pressedFgSprite].texture;
			if (texture != null)
			{
				byte[] bytes = texture.EncodeToPNG();
				File.WriteAllBytes(m_ThumbPath + "_pressed.png", bytes);
			}
			texture = m_Thumbnail.atlas[m_Thumbnail.disabledFgSprite].texture;
			if (texture != null)
			{
				byte[] bytes = texture.EncodeToPNG();
				File.WriteAllBytes(m_ThumbPath + "_disabled.png", bytes);
			}
		}
		m_IgnoreChangesTimeStamp = DateTime.Now.Ticks + TimeSpan.TicksPerSecond * 2;
	}

	/// <summary>
	/// Creates a uniquely named folder under AssetStagingArea in the local application data folder
	/// and watches its PNG files with RefreshStaging.
	/// </summary>
	private void PrepareStagingArea()
	{
		string path = Guid.NewGuid().ToString();
		m_StagingPath = Path.Combine(Path.Combine(DataLocation.localApplicationData, "AssetStagingArea"), path);
		Directory.CreateDirectory(m_StagingPath);
		m_ThumbPath = Path.Combine(m_StagingPath, "asset_thumb");
		m_ThumbName = "thumb";
		m_ThumbReporter = new FileSystemReporter("*.png", m_StagingPath, RefreshStaging);
		if (m_ThumbReporter != null)
		{
			m_ThumbReporter.Start();
		}
	}

	/// <summary>
	/// Opens the staging folder in the file browser; edits saved there are picked up by
	/// RefreshStaging.
	/// </summary>
	public void OnOpenThumbnailFolder(UIComponent component, UIMouseEventParameter p)
	{
		Utils.OpenInFileBrowser(m_StagingPath);
	}

	/// <summary>
	/// Reloads when a PNG in the staging folder is created or changed outside the ignore window;
	/// deletions and renames are ignored. A name with "thumb" reloads the thumbnail. "asset_thumb"
	/// leaves an empty suffix and regenerates the variants from it, while "asset_thumb_hovered"
	/// leaves "_hovered" and loads all five files as they are. A name with "tooltip" reloads the
	/// tooltip.
	/// </summary>
	private void RefreshStaging(object sender, ReporterEventArgs e)
	{
		FileSystemEventArgs fileSystemEventArgs = e.arguments as FileSystemEventArgs;
		if (DateTime.Now.Ticks <= m_IgnoreChangesTimeStamp || (fileSystemEventArgs.ChangeType != WatcherChangeTypes.Changed && fileSystemEventArgs.ChangeType != WatcherChangeTypes.Created))
		{
			return;
		}
		string fullPath = fileSystemEventArgs.FullPath;
		fullPath = Path.GetFileNameWithoutExtension(fullPath);
		int thumbIndex = fullPath.IndexOf("thumb");
		int tooltipIndex = fullPath.IndexOf("tooltip");
		if (thumbIndex >= 0)
		{
			string type = fullPath.Substring(thumbIndex + "thumb".Length);
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				ReloadThumbnail(type.Equals(string.Empty));
			});
		}
		else if (tooltipIndex >= 0)
		{
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				ReloadTooltip();
			});
		}
	}

	/// <summary>
	/// Stops the staging watcher, then deletes the folder. On failure the error is logged and
	/// m_StagingPath keeps its value.
	/// </summary>
	private void CleanStagingArea()
	{
		if (m_ThumbReporter != null)
		{
			m_ThumbReporter.Stop();
			m_ThumbReporter.Dispose();
			m_ThumbReporter = null;
		}
		try
		{
			if (m_StagingPath != null && !m_StagingPath.Equals(string.Empty))
			{
				DirectoryUtils.DeleteDirectory(m_StagingPath);
				m_StagingPath = null;
			}
		}
		catch (Exception ex)
		{
			CODebugBase<LogChannel>.Error(LogChannel.Core, "Failed to delete " + m_StagingPath + "\n" + ex);
		}
	}

	/// <summary>
	/// Loads asset_tooltip.png, resizes it to 492 x 147 and builds a one-sprite atlas named
	/// "tooltip". It stores the atlas as the original slot's atlas or as the current shot's cached
	/// atlas, following how m_CurrentTooltip is read. A missing or empty file hides the image.
	/// </summary>
	private void ReloadTooltip()
	{
		string path = Path.Combine(m_StagingPath, "asset_tooltip.png");
		if (File.Exists(path))
		{
			Image image = new Image(path);
			if (image != null && image.width > 0 && image.height > 0)
			{
				image.Resize(tooltipWidth, tooltipHeight);
				Texture2D texture = image.CreateTexture();
				texture.name = "tooltip";
				m_TooltipImage.atlas = AssetImporterThumbnails.CreateThumbnailAtlas(new Texture2D[1] { texture }, "tooltip");
				m_TooltipImage.spriteName = "tooltip";
				m_TooltipImage.isVisible = true;
				if (m_CurrentTooltip == m_TooltipPaths.Count)
				{
					m_OriginalTooltipAtlas = m_TooltipImage.atlas;
					m_OriginalTooltipSprite = "tooltip";
				}
				else if (m_CurrentTooltip >= 0 && m_CurrentTooltip < m_TooltipPaths.Count)
				{
					m_TooltipShotAtlases[m_CurrentTooltip] = m_TooltipImage.atlas;
				}
			}
			else
			{
				m_TooltipImage.isVisible = false;
			}
		}
		else
		{
			m_TooltipImage.isVisible = false;
		}
	}

	/// <summary>
	/// Builds a five-state atlas from the staging folder. With regenerate, only the normal image is
	/// loaded; GenerateMissingThumbnailVariants fills the other four, which are then written back
	/// out.
	/// </summary>
	private void ReloadThumbnail(bool regenerate)
	{
		Texture2D normal = AssetImporterThumbnails.LoadThumbnail(string.Empty, Path.Combine(m_StagingPath, "asset"));
		normal.name = m_ThumbName;
		Texture2D focused = null;
		Texture2D hovered = null;
		Texture2D pressed = null;
		Texture2D disabled = null;
		if (!regenerate)
		{
			focused = AssetImporterThumbnails.LoadThumbnail("focused", Path.Combine(m_StagingPath, "asset"));
			focused.name = "thumbFocused";
			hovered = AssetImporterThumbnails.LoadThumbnail("hovered", Path.Combine(m_StagingPath, "asset"));
			hovered.name = "thumbHovered";
			pressed = AssetImporterThumbnails.LoadThumbnail("pressed", Path.Combine(m_StagingPath, "asset"));
			pressed.name = "thumbPressed";
			disabled = AssetImporterThumbnails.LoadThumbnail("disabled", Path.Combine(m_StagingPath, "asset"));
			disabled.name = "thumbDisabled";
		}
		Texture2D[] thumbnails = new Texture2D[5] { normal, focused, hovered, pressed, disabled };
		AssetImporterThumbnails.GenerateMissingThumbnailVariants(ref thumbnails);
		m_Thumbnail.atlas = AssetImporterThumbnails.CreateThumbnailAtlas(thumbnails, ToolsModifierControl.toolController.m_editPrefabInfo.name);
		m_Thumbnail.normalFgSprite = "thumb";
		m_Thumbnail.focusedFgSprite = "thumbFocused";
		m_Thumbnail.hoveredFgSprite = "thumbHovered";
		m_Thumbnail.pressedFgSprite = "thumbPressed";
		m_Thumbnail.disabledFgSprite = "thumbDisabled";
		// As in ReloadTooltip, the atlas replaces the original slot when that slot is selected;
		// otherwise it is cached for the current shot.
		if (m_CurrentThumbshot == m_ThumbshotPaths.Count)
		{
			m_OriginalThumbnailAtlas = m_Thumbnail.atlas;
			m_OriginalThumbnailSprite = m_ThumbName;
		}
		else
		{
			m_ThumbshotAtlases[m_CurrentThumbshot] = m_Thumbnail.atlas;
		}
		m_ThumbnailContainer.isVisible = true;
		int thumbshotCount = GetThumbshotCount();
		m_NextThumb.isVisible = thumbshotCount > 1;
		m_PrevThumb.isVisible = thumbshotCount > 1;
		if (regenerate)
		{
			WriteThumbnail(writeNormal: false);
		}
	}

	/// <summary>
	/// Opens the snapshot folder when the snapshot tool has a path set.
	/// </summary>
	public void OpenSnapshotFolders()
	{
		SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
		if (tool != null && !string.IsNullOrEmpty(tool.snapShotPath))
		{
			Utils.OpenInFileBrowser(tool.snapShotPath);
		}
	}

	/// <summary>
	/// Returns copies of the prefab's SubInfo entries that point at new instances. A building used
	/// by several entries is instantiated once, through the instantiated map, and shared.
	/// </summary>
	private List<BuildingInfo.SubInfo> InstantiateSubBuildings(string saveName)
	{
		List<BuildingInfo.SubInfo> list = new List<BuildingInfo.SubInfo>();
		Dictionary<BuildingInfo, BuildingInfo> instantiated = new Dictionary<BuildingInfo, BuildingInfo>();
		BuildingInfo buildingInfo = ToolsModifierControl.toolController.m_editPrefabInfo as BuildingInfo;
		if (buildingInfo != null)
		{
			foreach (BuildingInfo.SubInfo subInfo in buildingInfo.m_subBuildings)
			{
				if (subInfo.m_buildingInfo != null)
				{
					BuildingInfo.SubInfo copy = new BuildingInfo.SubInfo();
					if (!instantiated.ContainsKey(subInfo.m_buildingInfo))
					{
						GameObject gameObject = InstantiateSubBuilding(subInfo.m_buildingInfo.gameObject, saveName);
						copy.m_buildingInfo = gameObject.GetComponent<BuildingInfo>();
						instantiated[subInfo.m_buildingInfo] = copy.m_buildingInfo;
					}
					else
					{
						copy.m_buildingInfo = instantiated[subInfo.m_buildingInfo];
					}
					copy.m_position = subInfo.m_position;
					copy.m_angle = subInfo.m_angle;
					copy.m_fixedHeight = subInfo.m_fixedHeight;
					list.Add(copy);
				}
			}
		}
		return list;
	}

	/// <summary>
	/// Clones a sub-building template as an inactive object named after the part after the last
	/// dot. The clone gets fresh generated info, its own LOD clone, per-object materials, no
	/// sub-buildings and no atlases. It is initialised for procedural placement in game.
	/// </summary>
	private GameObject InstantiateSubBuilding(GameObject template, string saveName)
	{
		GameObject gameObject = UnityEngine.Object.Instantiate(template);
		int dotIndex = template.name.LastIndexOf(".");
		string strippedName = ((dotIndex < 0) ? template.name : template.name.Remove(0, dotIndex + 1));
		gameObject.name = strippedName;
		gameObject.SetActive(value: false);
		BuildingInfo info = gameObject.GetComponent<BuildingInfo>();
		info.m_generatedInfo = ScriptableObject.CreateInstance<BuildingInfoGen>();
		info.m_generatedInfo.name = gameObject.name + " (GeneratedInfo)";
		info.CalculateGeneratedInfo();
		GameObject lodObject = template.GetComponent<BuildingInfo>().m_lodObject;
		if (lodObject != null)
		{
			info.m_lodObject = UnityEngine.Object.Instantiate(lodObject);
			info.m_lodObject.name = lodObject.name;
			info.m_lodObject.SetActive(value: false);
			Renderer lodRenderer = info.m_lodObject.GetComponent<Renderer>();
			if (lodRenderer != null && lodRenderer.sharedMaterial != null)
			{
				// Reading .material gives the renderer its own material instance, which then
				// becomes the shared one.
				lodRenderer.sharedMaterial = lodRenderer.material;
			}
		}
		Renderer renderer = info.GetComponent<Renderer>();
		if (renderer != null && renderer.sharedMaterial != null)
		{
			renderer.sharedMaterial = renderer.material;
		}
		info.m_subBuildings = new BuildingInfo.SubInfo[0];
		info.m_placementStyle = ItemClass.Placement.Procedural;
		info.m_availableIn = ItemClass.Availability.Game;
		info.CheckReferences();
		info.InitializePrefab();
		info.m_prefabInitialized = true;
		info.m_InfoTooltipAtlas = null;
		info.m_InfoTooltipThumbnail = null;
		info.m_Atlas = null;
		info.m_Thumbnail = null;
		return info.gameObject;
	}

	/// <summary>
	/// Removes everything up to and including the last dot, so "Pkg.Road_Pillar" becomes
	/// "Road_Pillar"; names without a dot are returned unchanged.
	/// </summary>
	private string StripName(string name)
	{
		int dotIndex = name.LastIndexOf(".");
		if (dotIndex >= 0)
		{
			return name.Remove(0, dotIndex + 1);
		}
		return name;
	}
}
