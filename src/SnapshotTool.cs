/*
 * Renders the main camera into a PNG saved under a folder for the current game, at a size chosen
 * by the snapshot mode. While the tool is enabled it hides notifications, borders, district and
 * road names, markers, fog and the decoration panel. OnEnable caches the earlier values and
 * OnDisable restores them, and changing Mode runs OnDisable then OnEnable so the hidden state
 * follows the new mode. A left click outside the UI, or StartShot, starts a coroutine that renders
 * at four times the target size and reads the pixels. A worker task then resizes and writes the
 * file, and destroying the texture, the sound and the callback are dispatched back.
 */
using ColossalFramework;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using System;
using System.Collections;
using System.IO;
using UnityEngine;

public class SnapshotTool : ToolBase
{
	public enum SnapshotMode
	{
		Snapshot,
		Thumbnail,
		Infotooltip
	}

	public const int kSteamWidth = 644;

	public const int kSteamHeight = 360;

	public AudioClip m_shutterSound;

	public CursorInfo m_cursor;

	/// <summary>
	/// Saved flags by index: 0 notifications, 1 borders, 2 district names, 3 prop markers, 4
	/// thumbnail mode, 5 road names; filled in OnEnable and read in OnDisable.
	/// </summary>
	private bool[] m_UICache = new bool[6];

	private SnapshotTool.SnapshotMode m_mode;

	private string m_Path;

	private bool m_FogCache;

	/// <summary>
	/// Set in Awake as well, so clicks in the first second after Awake are ignored too.
	/// </summary>
	private float m_LastSnapshotTime;

	public static readonly int tooltipWidth = 492;

	public static readonly int tooltipHeight = 147;

	public SnapshotTool.SnapshotMode Mode
	{
		get
		{
			return this.m_mode;
		}
		set
		{
			// Runs only on a real change, so the hide and restore cycle re-runs with the new mode,
			// whose value sets ThumbnailMode and the overlay's tooltip mode.
			if (this.m_mode != value)
			{
				this.OnDisable();
				this.m_mode = value;
				this.OnEnable();
			}
		}
	}

	public string snapShotPath
	{
		get
		{
			if (Singleton<SimulationManager>.exists)
			{
				// The snapshots root joined with the game instance identifier; the directory is
				// created on every read. Null when no SimulationManager exists, and then the
				// worker saves nothing.
				string path = System.IO.Path.Combine(this.m_Path, Singleton<SimulationManager>.instance.m_metaData.m_gameInstanceIdentifier);
				System.IO.Directory.CreateDirectory(path);
				return path;
			}
			return null;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		this.m_Path = System.IO.Path.Combine(DataLocation.localApplicationData, "Snapshots");
		this.m_LastSnapshotTime = Time.realtimeSinceStartup;
		this.m_mode = SnapshotTool.SnapshotMode.Snapshot;
	}

	protected override void OnToolGUI(Event e)
	{
		if (this.m_toolController.IsInsideUI)
		{
			return;
		}
		// Only a left mouse-down more than one second after the last shot; the timestamp is
		// updated even if no mode matched.
		if (e.type == EventType.MouseDown && e.button == 0 && Time.realtimeSinceStartup - this.m_LastSnapshotTime > 1f)
		{
			if (this.m_mode == SnapshotTool.SnapshotMode.Snapshot)
			{
				this.Snapshot(644, 360);
			}
			else if (this.m_mode == SnapshotTool.SnapshotMode.Thumbnail)
			{
				this.Snapshot(AssetImporterThumbnails.thumbWidth, AssetImporterThumbnails.thumbHeight);
			}
			else if (this.m_mode == SnapshotTool.SnapshotMode.Infotooltip)
			{
				this.Snapshot(SnapshotTool.tooltipWidth, SnapshotTool.tooltipHeight);
			}
			this.m_LastSnapshotTime = Time.realtimeSinceStartup;
		}
	}

	/// <summary>
	/// Public path with effects false, so there is no shutter sound or overlay timestamp. The
	/// callback runs on the main thread only after the file is written.
	/// </summary>
	public void StartShot(int width, int height, Action callback)
	{
		base.StartCoroutine(this.Snapshot(width, height, callback, false));
	}

	private void Snapshot(int width, int height)
	{
		base.StartCoroutine(this.Snapshot(width, height, null, true));
	}

	private IEnumerator Snapshot(int width, int height, Action callback, bool effects)
	{
		yield return new WaitForEndOfFrame();
		// Renders at four times the size and resizes down later; 644x360 becomes 2576x1440.
		int upscaleWidth = width * 4;
		int upscaleHeight = height * 4;
		int skip = 0;
		// When the target is wider than the camera, the height grows to fit the width at the
		// camera aspect and skip rows are cropped from the top and bottom. Example at aspect 4/3:
		// height = 2576 / 1.333 = 1932, skip = (1932 - 1440) / 2 = 246.
		if ((float)width / (float)height > Camera.main.aspect)
		{
			upscaleHeight = Mathf.CeilToInt(upscaleWidth / Camera.main.aspect);
			skip = (upscaleHeight - 4 * height) / 2;
		}
		// The required aspect is held for one more frame, then cleared to 0 before the manual
		// render.
		Singleton<RenderManager>.instance.RequiredAspect = (float)upscaleWidth / (float)upscaleHeight;
		yield return new WaitForEndOfFrame();
		Singleton<RenderManager>.instance.RequiredAspect = 0f;
		// The camera renders into a half-float HDR target with depth, which is blitted into the
		// LDR texture that ReadPixels reads.
		RenderTexture rtHDR = new RenderTexture(upscaleWidth, upscaleHeight, 24, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
		RenderTexture rtLDR = new RenderTexture(upscaleWidth, upscaleHeight, 0);
		Camera.main.targetTexture = rtHDR;
		Rect originalCamRect = Camera.main.rect;
		Camera.main.rect = new Rect(0f, 0f, 1f, 1f);
		// The height leaves out the cropped rows, matching the ReadPixels rectangle.
		Texture2D screenShot = new Texture2D(upscaleWidth, upscaleHeight - 2 * skip, TextureFormat.ARGB32, false);
		// SMAA is switched off for this render and restored to its previous enabled state straight
		// after.
		bool smaaEnabled = false;
		SMAA smaa = Camera.main.GetComponent<SMAA>();
		if (smaa != null)
		{
			smaaEnabled = smaa.enabled;
			smaa.enabled = false;
		}
		OverlayEffect overlay = Camera.main.GetComponent<OverlayEffect>();
		// The overlay's thumbnail rendering is on only for Thumbnail and Infotooltip, and it is
		// cleared again after the render.
		if (this.m_mode == SnapshotTool.SnapshotMode.Thumbnail || this.m_mode == SnapshotTool.SnapshotMode.Infotooltip)
		{
			if (overlay != null)
			{
				overlay.m_thumbnailRendering = true;
			}
		}
		Singleton<RenderManager>.instance.UpdateCameraInfo();
		Camera.main.Render();
		if (smaa != null)
		{
			smaa.enabled = smaaEnabled;
		}
		if (overlay != null)
		{
			if (this.m_mode == SnapshotTool.SnapshotMode.Thumbnail || this.m_mode == SnapshotTool.SnapshotMode.Infotooltip)
			{
				overlay.m_thumbnailRendering = false;
			}
		}
		Graphics.Blit(rtHDR, rtLDR);
		RenderTexture.active = rtLDR;
		// Reads the middle band starting skip rows up into the texture origin; with skip 0 this is
		// the whole target.
		screenShot.ReadPixels(new Rect(0f, (float)skip, (float)upscaleWidth, (float)(upscaleHeight - 2 * skip)), 0, 0);
		// The camera target and rect are restored so normal rendering goes on as before.
		Camera.main.targetTexture = null;
		Camera.main.rect = originalCamRect;
		RenderTexture.active = null;
		UnityEngine.Object.Destroy(rtHDR);
		UnityEngine.Object.Destroy(rtLDR);
		int sw = screenShot.width;
		int sh = screenShot.height;
		// Only thumbnails keep alpha; snapshots and tooltips are RGB24.
		TextureFormat sf = (this.m_mode != SnapshotTool.SnapshotMode.Thumbnail) ? TextureFormat.RGB24 : TextureFormat.RGBA32;
		// Pixels are copied on the main thread; the worker delegate uses only this array, the
		// sizes and the format.
		Color32[] sc = screenShot.GetPixels32();
		ThreadHelper.taskDistributor.Dispatch(delegate
		{
			Image image = new Image(sw, sh, sf, sc);
			// Scales back to the requested size, for example 2576x1440 to 644x360.
			image.Resize(width, height);
			if (Singleton<SimulationManager>.exists)
			{
				// m_mode is read here when the task runs, so it picks the file name at that time.
				string mapSSPath = this.snapShotPath;
				if (mapSSPath != null)
				{
					System.IO.Directory.CreateDirectory(mapSSPath);
					byte[] bytes = image.GetFormattedImage(Image.BufferFileFormat.PNG);
					string fileName;
					if (this.m_mode == SnapshotTool.SnapshotMode.Snapshot)
					{
						fileName = "snapshot.png";
					}
					else if (this.m_mode == SnapshotTool.SnapshotMode.Thumbnail)
					{
						fileName = "thumbnail.png";
					}
					else
					{
						fileName = "tooltip.png";
					}
					System.IO.File.WriteAllBytes(PathUtils.MakeUniquePath(System.IO.Path.Combine(mapSSPath, fileName)), bytes);
					// Back on the main thread: the texture is destroyed, effects run, the callback
					// is called and the result is logged.
					ThreadHelper.dispatcher.Dispatch(delegate
					{
						UnityEngine.Object.Destroy(screenShot);
						// True only for shots started by a click through the private Snapshot
						// overload.
						if (effects)
						{
							if (overlay != null)
							{
								overlay.m_lastScreenshotTimestamp = DateTime.Now;
							}
							Singleton<AudioManager>.instance.PlaySound(this.m_shutterSound, 1f);
						}
						if (callback != null)
						{
							callback();
						}
						CODebugBase<LogChannel>.Log(LogChannel.Editor, "Snapshot completed at " + mapSSPath);
					});
				}
			}
		});
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		base.ToolCursor = this.m_cursor;
		// Current values are cached before anything is hidden, so OnDisable can put them back.
		this.m_UICache[0] = Singleton<NotificationManager>.instance.NotificationsVisible;
		this.m_UICache[1] = Singleton<GameAreaManager>.instance.BordersVisible;
		this.m_UICache[2] = Singleton<DistrictManager>.instance.NamesVisible;
		this.m_UICache[3] = Singleton<PropManager>.instance.MarkersVisible;
		this.m_UICache[4] = Singleton<GameAreaManager>.instance.ThumbnailMode;
		this.m_UICache[5] = Singleton<NetManager>.instance.RoadNamesVisible;
		Singleton<NotificationManager>.instance.NotificationsVisible = false;
		Singleton<GameAreaManager>.instance.BordersVisible = false;
		Singleton<DistrictManager>.instance.NamesVisible = false;
		Singleton<PropManager>.instance.MarkersVisible = false;
		Singleton<DisasterManager>.instance.MarkersVisible = false;
		Singleton<GameAreaManager>.instance.ThumbnailMode = (this.m_mode == SnapshotTool.SnapshotMode.Thumbnail);
		Singleton<NetManager>.instance.RoadNamesVisible = false;
		// Uses the RenderManager's current camera, not Camera.main, for the overlay and fog
		// changes.
		Camera main = Singleton<RenderManager>.instance.CurrentCameraInfo.m_camera;
		if (main != null)
		{
			OverlayEffect component = main.GetComponent<OverlayEffect>();
			if (component != null)
			{
				component.m_tooltipMode = (this.m_mode == SnapshotTool.SnapshotMode.Infotooltip);
			}
			FogEffect component2 = main.GetComponent<FogEffect>();
			if (component2 != null)
			{
				// Fog state is cached only when a FogEffect exists; otherwise m_FogCache keeps its
				// old value.
				this.m_FogCache = component2.enabled;
				component2.enabled = false;
			}
		}
		// In the asset editor with a prefab being edited, a citizen prefab's Animator is rebound
		// and disabled while the tool is active, and OnDisable enables it again.
		if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None && this.m_toolController.m_editPrefabInfo != null)
		{
			CitizenInfo component3 = this.m_toolController.m_editPrefabInfo.GetComponent<CitizenInfo>();
			if (component3 != null)
			{
				Animator component4 = component3.GetComponent<Animator>();
				component4.Rebind();
				component4.enabled = false;
			}
		}
		// The panel is hidden here; OnDisable asks the panel to refresh its visibility for the
		// edited prefab instead of showing it directly.
		UIPanel uIPanel = UIView.Find<UIPanel>("DecorationProperties");
		if (uIPanel != null)
		{
			uIPanel.isVisible = false;
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		base.ToolCursor = null;
		Singleton<NotificationManager>.instance.NotificationsVisible = this.m_UICache[0];
		Singleton<GameAreaManager>.instance.BordersVisible = this.m_UICache[1];
		Singleton<DistrictManager>.instance.NamesVisible = this.m_UICache[2];
		Singleton<PropManager>.instance.MarkersVisible = this.m_UICache[3];
		Singleton<GameAreaManager>.instance.ThumbnailMode = this.m_UICache[4];
		// Disaster markers are not cached; they are set to true whatever they were before.
		Singleton<DisasterManager>.instance.MarkersVisible = true;
		Singleton<NetManager>.instance.RoadNamesVisible = this.m_UICache[5];
		Camera main = Singleton<RenderManager>.instance.CurrentCameraInfo.m_camera;
		if (main != null)
		{
			OverlayEffect component = main.GetComponent<OverlayEffect>();
			if (component != null)
			{
				component.m_tooltipMode = false;
			}
			FogEffect component2 = main.GetComponent<FogEffect>();
			if (component2 != null)
			{
				component2.enabled = this.m_FogCache;
			}
		}
		if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None && this.m_toolController.m_editPrefabInfo != null)
		{
			CitizenInfo component3 = this.m_toolController.m_editPrefabInfo.GetComponent<CitizenInfo>();
			if (component3 != null)
			{
				component3.GetComponent<Animator>().enabled = true;
			}
		}
		UIPanel uIPanel = UIView.Find<UIPanel>("DecorationProperties");
		if (uIPanel != null)
		{
			uIPanel.GetComponent<DecorationPropertiesPanel>().RefreshVisibility(this.m_toolController.m_editPrefabInfo);
		}
	}

	protected override void OnToolLateUpdate()
	{
		base.OnToolLateUpdate();
		// Cleared after the base update on every late update, as IdleTool does.
		ToolBase.OverrideInfoMode = false;
	}
}
