/*
 * Runs the dialog that saves the current terrain, water, sky, weather, disaster and building look
 * as a map-theme package. When the panel is shown, it pauses the autosave timer, watches the
 * snapshot folder for image changes and lists the existing theme assets. When it is hidden, it
 * stops watching and resumes the timer. A save goes from OnSave, through an optional overwrite
 * confirmation, to SaveRoutine and then the SaveMap coroutine, which hides the panel, waits for
 * any earlier package task and then builds and writes the package inside a Task. The static
 * m_IsSaving flag is shared with AutoSave so that an autosave is refused while a save runs, and
 * the static last-used values carry over between openings.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class SaveThemePanel : LoadSavePanelBase<MapThemeMetaData>
{
	/// <summary>
	/// Thumbnail size of a snapshot; RefreshSnapshot and SaveMap resize to the same 400 by 224 as
	/// literals, so keep them in step if this changes.
	/// </summary>
	public const int kPreviewWidth = 400;

	public const int kPreviewHeight = 224;

	/// <summary>
	/// Used through Instantiate when no snapshot exists, so RefreshSnapshot can later Destroy the
	/// sprite texture without destroying this shared asset.
	/// </summary>
	public Texture m_DefaultThemePreviewTexture;

	/// <summary>
	/// Tab cycle order; entries are matched against UIView.activeComponent, so Tab only moves focus
	/// when the focused control is in this array.
	/// </summary>
	public UIComponent[] m_TabFocusList;

	/// <summary>
	/// Static, so the value outlives the panel instance; it is written by SaveRoutine, the setters
	/// below and OnLocaleChanged, and read when the panel is shown.
	/// </summary>
	private static string m_LastSaveName = "NewTheme";

	private static string m_LastMapName = "New Theme";

	private static bool m_LastPublished = false;

	private UITextureSprite m_SnapShotSprite;

	private UILabel m_CurrentSnapShot;

	/// <summary>
	/// One watcher per supported image extension, indexed like m_Extensions; each is created when
	/// the panel is shown and is stopped, disposed and nulled when it is hidden.
	/// </summary>
	private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

	/// <summary>
	/// Full paths of the .png files in the snapshot folder, in the order SaveHelper.GetFileInfo
	/// returns them; m_CurrentSnapshot indexes into this list.
	/// </summary>
	private List<string> m_SnapshotPaths = new List<string>();

	private int m_CurrentSnapshot = 0;

	private UIButton m_SaveButton;

	private UITextField m_MapName;

	private UIListBox m_FileList;

	private UITextField m_SaveName;

	private UICheckBox m_Publish;

	/// <summary>
	/// Extensions of the image formats picked by the flag value, used only to build the watch
	/// patterns for the snapshot folder.
	/// </summary>
	private static readonly string[] m_Extensions = Image.GetExtensions((Image.SupportedFileFormat)94);

	/// <summary>
	/// Most recent package-writing task; SaveMap waits for it before starting another and passes it
	/// to LoadSaveStatus.
	/// </summary>
	private Task m_PackageSaveTask;

	/// <summary>
	/// Volatile because the save task clears it in its finally block while AutoSave and isSaving
	/// read it from the game loop.
	/// </summary>
	private static volatile bool m_IsSaving;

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
			m_LastMapName = value;
		}
	}

	public static bool lastPublished
	{
		set
		{
			m_LastPublished = value;
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// The flag is static, so this clears any value left over from an earlier instance.
		m_IsSaving = false;
		OnLocaleChanged();
		m_MapName = Find<UITextField>("MapName");
		m_SaveName = Find<UITextField>("SaveName");
		m_Publish = Find<UICheckBox>("Publish");
		m_SnapShotSprite = Find<UITextureSprite>("SnapShot");
		m_CurrentSnapShot = Find<UILabel>("CurrentSnapShot");
		m_FileList = Find<UIListBox>("SaveList");
		UIButton previousButton = Find<UIButton>("Previous");
		// Double-click is wired as well, so a fast second click also steps one snapshot.
		previousButton.eventClick += (MouseEventHandler)PreviousSnapshot;
		previousButton.eventDoubleClick += (MouseEventHandler)PreviousSnapshot;
		UIButton nextButton = Find<UIButton>("Next");
		nextButton.eventClick += (MouseEventHandler)NextSnapshot;
		nextButton.eventDoubleClick += (MouseEventHandler)NextSnapshot;
		m_SaveButton = Find<UIButton>("Save");
		// Stays disabled until Update finds both name fields non-blank.
		m_SaveButton.isEnabled = false;
		m_MapName.text = string.Empty;
	}

	protected override void OnLocaleChanged()
	{
		// Replaces the remembered names with the localized defaults each time the locale changes.
		m_LastSaveName = Locale.Get("DEFAULTSAVENAMES", "NewTheme");
		m_LastMapName = Locale.Get("DEFAULTSAVENAMES", "New Theme");
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			if (Singleton<LoadingManager>.exists)
			{
				// Paused while the dialog is open; the UnPause in the hidden branch balances it.
				Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
			}
			// Refresh also runs FetchSnapshots, so the preview is current before the watchers
			// start.
			Refresh();
			base.component.CenterToParent();
			SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
			if (tool != null)
			{
				string snapShotPath = tool.snapShotPath;
				if (!string.IsNullOrEmpty(snapShotPath))
				{
					for (int i = 0; i < m_Extensions.Length; i++)
					{
						// The pattern is "*" followed by the extension; each reporter calls
						// Refresh(object, ReporterEventArgs) when a matching file in the snapshot
						// folder changes.
						m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], snapShotPath, Refresh);
						if (m_FileSystemReporter[i] != null)
						{
							m_FileSystemReporter[i].Start();
						}
					}
				}
			}
			// Restores the last used values; the map name and publish box are set only here, while
			// the save name and selection repeat what Refresh just did.
			m_Publish.isChecked = m_LastPublished;
			m_MapName.text = m_LastMapName;
			m_SaveName.text = m_LastSaveName;
			m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
			m_SaveName.SelectAll();
		}
		else
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
			}
			// Each slot is stopped, disposed and nulled, so a second hide does nothing and the
			// next show creates fresh reporters.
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

	private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
	{
		// Focus moves to the save name box only when the panel itself gains focus, not one of its
		// children.
		if (p.gotFocus == base.component)
		{
			m_SaveName.Focus();
		}
	}

	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used)
		{
			// Escape closes and Return saves; both mark the event as used so no other handler acts
			// on it.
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
				// IndexOf returns -1 when focus is outside the list; Tab is then consumed without
				// moving focus.
				int index = Array.IndexOf(m_TabFocusList, activeComponent);
				if (index != -1 && m_TabFocusList.Length > 0)
				{
					// Skips disabled controls. The attempts counter limits the loop to one full
					// cycle, so if every control is disabled, focus wraps back to the control that
					// had it. For example, with 3 controls and index 0 it tries 1, 2 and then 0.
					int attempts = 0;
					while (true)
					{
						if (p.shift)
						{
							// C# % keeps the sign of the left operand, so with 3 controls (0 - 1)
							// % 3 is -1, and adding the length wraps it to 2.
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
						if (m_TabFocusList[index].isEnabled)
						{
							break;
						}
						if (++attempts >= m_TabFocusList.Length)
						{
							break;
						}
					}
					m_TabFocusList[index].Focus();
				}
				p.Use();
			}
		}
	}

	private void Refresh(object sender, ReporterEventArgs e)
	{
		// Routed through the dispatcher because FetchSnapshots changes UI components and creates
		// textures.
		ThreadHelper.dispatcher.Dispatch((Action)delegate
		{
			FetchSnapshots();
		});
	}

	private void FetchSnapshots()
	{
		// Remembers the shown file by path so the same image stays selected after the list is
		// rebuilt; if that file is gone, the index stays 0.
		string selectedPath = (m_SnapshotPaths.Count <= 0) ? null : m_SnapshotPaths[m_CurrentSnapshot];
		m_CurrentSnapshot = 0;
		m_SnapshotPaths.Clear();
		SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
		if (tool != null)
		{
			string snapShotPath = tool.snapShotPath;
			if (snapShotPath != null)
			{
				FileInfo[] files = SaveHelper.GetFileInfo(snapShotPath);
				if (files != null)
				{
					foreach (FileInfo file in files)
					{
						// Only .png files count, whatever extensions the watchers react to.
						if (string.Compare(Path.GetExtension(file.Name), ".png", StringComparison.OrdinalIgnoreCase) == 0)
						{
							m_SnapshotPaths.Add(file.FullName);
							if (file.FullName == selectedPath)
							{
								// For example, if the remembered file is the third png found, the
								// index becomes 2.
								m_CurrentSnapshot = m_SnapshotPaths.Count - 1;
							}
						}
					}
				}
				// The arrows are enabled only with two or more snapshots, which also keeps
				// PreviousSnapshot and NextSnapshot from taking % of an empty count.
				Find("Previous").isEnabled = (Find("Next").isEnabled = (m_SnapshotPaths.Count > 1));
				RefreshSnapshot();
			}
		}
	}

	private void RefreshSnapshot()
	{
		if (m_SnapShotSprite.texture != null)
		{
			// Every refresh makes a new texture, so the previous one is destroyed first rather
			// than left alive.
			UnityEngine.Object.Destroy(m_SnapShotSprite.texture);
		}
		if (m_SnapshotPaths.Count > 0)
		{
			Image image = new Image(m_SnapshotPaths[m_CurrentSnapshot]);
			image.Resize(400, 224);
			m_SnapShotSprite.texture = image.CreateTexture();
			// Shown one-based, so index 0 of 5 reads "1 / 5".
			m_CurrentSnapShot.text = m_CurrentSnapshot + 1 + " / " + m_SnapshotPaths.Count;
		}
		else
		{
			// A copy, so the Destroy at the top of the next refresh never hits the shared default
			// texture.
			m_SnapShotSprite.texture = (UnityEngine.Object.Instantiate(m_DefaultThemePreviewTexture) as Texture2D);
			m_CurrentSnapShot.text = Locale.Get("NO_SNAPSHOTS");
		}
	}

	private void PreviousSnapshot(UIComponent c, UIMouseEventParameter p)
	{
		// Wraps backwards: from 0 with 4 snapshots, -1 % 4 is -1, and adding 4 gives 3.
		m_CurrentSnapshot = (m_CurrentSnapshot - 1) % m_SnapshotPaths.Count;
		if (m_CurrentSnapshot < 0)
		{
			m_CurrentSnapshot += m_SnapshotPaths.Count;
		}
		RefreshSnapshot();
	}

	private void NextSnapshot(UIComponent c, UIMouseEventParameter p)
	{
		// Wraps forwards: from 3 with 4 snapshots, 4 % 4 gives 0.
		m_CurrentSnapshot = (m_CurrentSnapshot + 1) % m_SnapshotPaths.Count;
		RefreshSnapshot();
	}

	protected override void Refresh()
	{
		if (base.component.isVisible)
		{
			base.component.Focus();
		}
		FetchSnapshots();
		ClearListing();
		// Rebuilds the listing from every enabled theme asset; an asset that fails to instantiate
		// is logged and skipped, so one bad package does not stop the rest from listing.
		Package.Asset[] assets = PackageManager.FilterAssets(UserAssetType.MapThemeMetaData);
		foreach (Package.Asset asset in assets)
		{
			if (asset != null && asset.isEnabled)
			{
				try
				{
					MapThemeMetaData mapThemeMetaData = asset.Instantiate<MapThemeMetaData>();
					mapThemeMetaData.SetSelfRef(asset);
					AddToListing(asset.name, mapThemeMetaData.timeStamp, asset, mapThemeMetaData, true);
				}
				catch (Exception ex)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + ex);
				}
			}
		}
		m_FileList.items = GetListingItems();
		// Resets the typed save name to the remembered one and selects the matching entry, if any.
		m_SaveName.text = m_LastSaveName;
		m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
		m_SaveName.SelectAll();
	}

	public void OnSaveNameChanged(UIComponent comp, string text)
	{
		// The list selection follows the typed name, so typing an existing theme name highlights
		// the entry that would be overwritten.
		m_FileList.selectedIndex = FindIndexOf(text);
	}

	public void OnSaveSelectionChanged(UIComponent comp, int index)
	{
		// Ignores out-of-range indices such as -1, which leave the typed name untouched.
		if (index >= 0 && index < m_FileList.items.Length)
		{
			m_SaveName.text = GetListingName(index);
			m_SaveName.MoveToEnd();
		}
	}

	private void OnItemDoubleClick(UIComponent comp, int sel)
	{
		// -1 means no item was under the cursor.
		if (comp == m_FileList && sel != -1)
		{
			m_SaveName.text = GetListingName(sel);
			OnSave();
		}
	}

	private bool CheckValid()
	{
		// Both the file name and the display name must contain something other than whitespace.
		return !m_SaveName.text.IsNullOrWhiteSpace() && !m_MapName.text.IsNullOrWhiteSpace();
	}

	public void Update()
	{
		if (base.component.isVisible)
		{
			// Re-checked every frame while the panel is visible, so the button follows each edit.
			m_SaveButton.isEnabled = CheckValid();
		}
	}

	public void OnSave()
	{
		if (!CheckValid())
		{
			return;
		}
		// Built from the escaped name, so the existence check looks at the same file that SaveMap
		// will write.
		string savePathName = GetSavePathName(m_SaveName.text);
		if (File.Exists(savePathName))
		{
			// Saves only when the answer is 1; any other answer leaves the panel and the
			// remembered values unchanged.
			ConfirmPanel.ShowModal("CONFIRM_SAVEOVERRIDE", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					// The fields are read when the dialog answers, not when it opened; publish
					// needs the box to be both checked and enabled.
					SaveRoutine(m_SaveName.text, m_MapName.text, m_Publish.isChecked && m_Publish.isEnabled);
				}
			});
		}
		else
		{
			SaveRoutine(m_SaveName.text, m_MapName.text, m_Publish.isChecked && m_Publish.isEnabled);
		}
	}

	private void SaveRoutine(string fileName, string mapName, bool publish)
	{
		// Stored before the coroutine starts, so the names are kept even if the save later fails.
		m_LastSaveName = fileName;
		m_LastMapName = mapName;
		m_LastPublished = publish;
		StartCoroutine(SaveMap(fileName, mapName, publish));
	}

	public void AutoSave(string savename)
	{
		// Ignored when there is no loading manager or a level is loading.
		if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			if (!m_IsSaving)
			{
				CODebugBase<LogChannel>.Log(LogChannel.Core, "Auto save requested");
				// Set before the coroutine runs, so a second request in the same frame is refused;
				// the save task's finally block clears it.
				m_IsSaving = true;
				// Falls back to "AutoSavedMap" when no display name is remembered, and never
				// publishes.
				StartCoroutine(SaveMap(savename, (!string.IsNullOrEmpty(m_LastMapName)) ? m_LastMapName : "AutoSavedMap", false));
			}
			else
			{
				CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring Auto save request");
			}
		}
	}

	private Task<Package.Asset>[] SaveTextures(Package p)
	{
		// Each AddAsset call goes through ThreadHelper.dispatcher and returns a task. SaveMap
		// waits on all of them and reads the results by slot, so slot 0 must stay grass diffuse
		// and slot 19 the light palette, matching the assignments there.
		Task<Package.Asset>[] tasks = new Task<Package.Asset>[20];
		tasks[0] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("GrassDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_grassDiffuse, false));
		tasks[1] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("RuinedDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_ruinedDiffuse, false));
		tasks[2] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("PavementDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_pavementDiffuse, false));
		tasks[3] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("GravelDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_gravelDiffuse, false));
		tasks[4] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("CliffDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_cliffDiffuse, false));
		tasks[5] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("SandDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_sandDiffuse, false));
		tasks[6] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("OilDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_oilDiffuse, false));
		tasks[7] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("OreDiffuseTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_oreDiffuse, false));
		// The normal maps in slots 8, 10 and 16 use the longer AddAsset overload with a buffer
		// format and two extra flags; the other slots use the short form.
		tasks[8] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("CliffSandNormalTexture", (Texture)Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormal, false, (Image.BufferFileFormat)4, true, true));
		tasks[9] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("WaterFoam", (Texture)Singleton<TerrainManager>.instance.m_properties.m_waterFoam, false));
		tasks[10] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("WaterNormal", (Texture)Singleton<TerrainManager>.instance.m_properties.m_waterNormal, false, (Image.BufferFileFormat)4, true, true));
		tasks[11] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("MoonTexture", DayNightProperties.instance.m_MoonTexture, false));
		tasks[12] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("UpwardRoadDiffuse", Singleton<NetManager>.instance.m_properties.m_upwardDiffuse, false));
		tasks[13] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("DownwardRoadDiffuse", Singleton<NetManager>.instance.m_properties.m_downwardDiffuse, false));
		tasks[14] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("FloorDiffuse", Singleton<BuildingManager>.instance.m_properties.m_floorDiffuse, false));
		tasks[15] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("BaseDiffuse", Singleton<BuildingManager>.instance.m_properties.m_baseDiffuse, false));
		tasks[16] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("BaseNormal", Singleton<BuildingManager>.instance.m_properties.m_baseNormal, false, (Image.BufferFileFormat)4, true, true));
		tasks[17] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("BurntDiffuse", Singleton<BuildingManager>.instance.m_properties.m_burnedDiffuse, false));
		tasks[18] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("AbandonedDiffuse", Singleton<BuildingManager>.instance.m_properties.m_abandonedDiffuse, false));
		tasks[19] = ThreadHelper.dispatcher.Dispatch(() => p.AddAsset("LightColorPalette", Singleton<BuildingManager>.instance.m_properties.m_lightColorPalette, false));
		return tasks;
	}

	private IEnumerator SaveMap(string saveName, string mapName, bool publish)
	{
		// Hides this panel by its type name and then yields one frame before the save starts.
		UIView.library.Hide(GetType().Name, 1);
		yield return 0;
		// The whole save is skipped while a level is loading; no task is made and the status is
		// not changed.
		if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			m_IsSaving = true;
			// Only one package save runs at a time: a new save waits here, frame by frame, until the
			// previous task finishes, so two writes never race on the same file or on m_PackageSaveTask.
			if (m_PackageSaveTask != null)
			{
				// Polls once per frame and does not block the main loop.
				while (!m_PackageSaveTask.hasEnded)
				{
					yield return 0;
				}
			}
			{
				// Read on the main thread before the task starts, since watcher events can rebuild
				// the list; an out-of-range index means no preview images are stored.
				string snapShot = (m_CurrentSnapshot < 0 || m_CurrentSnapshot >= m_SnapshotPaths.Count) ? null : m_SnapshotPaths[m_CurrentSnapshot];
				string packagePath = GetSavePathName(saveName);
				m_PackageSaveTask = Task.Create(delegate
				{
					// Set to true only right before Package.Save, so a failure while gathering
					// data leaves an existing file of the same name in place.
					bool writeStarted = false;
					try
					{
						// The escaped name names the package and its file, while the plain
						// saveName is the main asset name.
						string escapedName = PathEscaper.Escape(saveName);
						Package package = new Package(escapedName);
						package.packageMainAsset = saveName;
						// When the map already has a published id, that id becomes the package
						// name.
						if (Singleton<SimulationManager>.instance.m_metaData.m_WorkshopPublishedFileId != PublishedFileId.invalid)
						{
							package.packageName = Singleton<SimulationManager>.instance.m_metaData.m_WorkshopPublishedFileId.ToString();
						}
						// The author is tagged with the platform user id only when the platform
						// service is active.
						if (PlatformService.active)
						{
							package.packageAuthor = "steamid:" + PlatformService.userID.AsUInt64.ToString();
						}
						MapThemeMetaData mapThemeMetaData = new MapThemeMetaData();
						// The reference is the escaped package name, a dot, then the main asset
						// name set on the package above.
						mapThemeMetaData.mapThemeRef = escapedName + "." + saveName;
						mapThemeMetaData.name = mapName;
						mapThemeMetaData.mods = EmbedModInfo();
						// Publishing is stored as the hash of the display name, or 0 when not
						// publishing.
						mapThemeMetaData.publishedHash = (publish ? mapThemeMetaData.name.GetHashCode() : 0);
						mapThemeMetaData.timeStamp = DateTime.Now;
						if (snapShot != null)
						{
							// The full-size image is stored first as the preview. The same Image
							// is then resized in place to 400 by 224 for the thumbnail, so these
							// two adds must stay in this order.
							Image image = new Image(snapShot);
							mapThemeMetaData.steamPreviewRef = package.AddAsset(mapThemeMetaData.name + "_SteamPreview", image, false, (Image.BufferFileFormat)0, false, false);
							image.Resize(400, 224);
							mapThemeMetaData.imageRef = package.AddAsset(mapThemeMetaData.name + "_Snapshot", image, false, (Image.BufferFileFormat)0, false, false);
						}
						string environment = Singleton<SimulationManager>.instance.m_metaData.m_environment;
						mapThemeMetaData.environment = environment;
						Task<Package.Asset>[] textureTasks = SaveTextures(package);
						// Blocks this task until every dispatched AddAsset has finished, so each
						// result read below is ready.
						textureTasks.WaitAll();
						mapThemeMetaData.grassDiffuseAsset = textureTasks[0].result;
						mapThemeMetaData.ruinedDiffuseAsset = textureTasks[1].result;
						mapThemeMetaData.pavementDiffuseAsset = textureTasks[2].result;
						mapThemeMetaData.gravelDiffuseAsset = textureTasks[3].result;
						mapThemeMetaData.cliffDiffuseAsset = textureTasks[4].result;
						mapThemeMetaData.sandDiffuseAsset = textureTasks[5].result;
						mapThemeMetaData.oilDiffuseAsset = textureTasks[6].result;
						mapThemeMetaData.oreDiffuseAsset = textureTasks[7].result;
						mapThemeMetaData.cliffSandNormalAsset = textureTasks[8].result;
						mapThemeMetaData.waterFoamAsset = textureTasks[9].result;
						mapThemeMetaData.waterNormalAsset = textureTasks[10].result;
						mapThemeMetaData.moonTexture = textureTasks[11].result;
						mapThemeMetaData.upwardRoadDiffuse = textureTasks[12].result;
						mapThemeMetaData.downwardRoadDiffuse = textureTasks[13].result;
						mapThemeMetaData.buildingFloorDiffuse = textureTasks[14].result;
						mapThemeMetaData.buildingBaseDiffuse = textureTasks[15].result;
						mapThemeMetaData.buildingBaseNormal = textureTasks[16].result;
						mapThemeMetaData.buildingBurntDiffuse = textureTasks[17].result;
						mapThemeMetaData.buildingAbandonedDiffuse = textureTasks[18].result;
						mapThemeMetaData.lightColorPalette = textureTasks[19].result;
						// Drops the array once the results have been copied into the metadata.
						textureTasks = null;
						mapThemeMetaData.grassTiling = Singleton<TerrainManager>.instance.m_properties.m_grassTiling;
						mapThemeMetaData.ruinedTiling = Singleton<TerrainManager>.instance.m_properties.m_ruinedTiling;
						mapThemeMetaData.pavementTiling = Singleton<TerrainManager>.instance.m_properties.m_pavementTiling;
						mapThemeMetaData.gravelTiling = Singleton<TerrainManager>.instance.m_properties.m_gravelTiling;
						mapThemeMetaData.cliffDiffuseTiling = Singleton<TerrainManager>.instance.m_properties.m_cliffTiling;
						mapThemeMetaData.sandDiffuseTiling = Singleton<TerrainManager>.instance.m_properties.m_sandTiling;
						mapThemeMetaData.oilTiling = Singleton<TerrainManager>.instance.m_properties.m_oilTiling;
						mapThemeMetaData.oreTiling = Singleton<TerrainManager>.instance.m_properties.m_oreTiling;
						mapThemeMetaData.cliffSandNormalTiling = Singleton<TerrainManager>.instance.m_properties.m_cliffSandNormalTiling;
						mapThemeMetaData.grassDetailEnabled = Singleton<TerrainManager>.instance.m_properties.m_useGrassDecorations;
						mapThemeMetaData.fertileDetailEnabled = Singleton<TerrainManager>.instance.m_properties.m_useFertileDecorations;
						mapThemeMetaData.rocksDetailEnabled = Singleton<TerrainManager>.instance.m_properties.m_useCliffDecorations;
						mapThemeMetaData.grassPollutionColorOffset = Singleton<TerrainManager>.instance.m_properties.m_grassPollutionColorOffset;
						mapThemeMetaData.grassFieldColorOffset = Singleton<TerrainManager>.instance.m_properties.m_grassFieldColorOffset;
						mapThemeMetaData.grassFertilityColorOffset = Singleton<TerrainManager>.instance.m_properties.m_grassFertilityColorOffset;
						mapThemeMetaData.grassForestColorOffset = Singleton<TerrainManager>.instance.m_properties.m_grassForestColorOffset;
						mapThemeMetaData.waterClean = Singleton<TerrainManager>.instance.m_properties.m_waterColorClean;
						mapThemeMetaData.waterDirty = Singleton<TerrainManager>.instance.m_properties.m_waterColorDirty;
						mapThemeMetaData.waterUnder = Singleton<TerrainManager>.instance.m_properties.m_waterColorUnder;
						mapThemeMetaData.longitude = DayNightProperties.instance.m_Longitude;
						mapThemeMetaData.latitude = DayNightProperties.instance.m_Latitude;
						mapThemeMetaData.sunSize = DayNightProperties.instance.m_SunSize;
						mapThemeMetaData.sunAnisotropy = DayNightProperties.instance.m_SunAnisotropyFactor;
						mapThemeMetaData.moonSize = DayNightProperties.instance.m_MoonSize;
						mapThemeMetaData.moonInnerCorona = DayNightProperties.instance.m_MoonInnerCorona;
						mapThemeMetaData.moonOuterCorona = DayNightProperties.instance.m_MoonOuterCorona;
						mapThemeMetaData.rayleight = DayNightProperties.instance.m_RayleighScattering;
						mapThemeMetaData.mie = DayNightProperties.instance.m_MieScattering;
						mapThemeMetaData.exposure = DayNightProperties.instance.m_Exposure;
						mapThemeMetaData.starsIntensity = DayNightProperties.instance.m_StarsIntensity;
						mapThemeMetaData.outerSpaceIntensity = DayNightProperties.instance.m_OuterSpaceIntensity;
						mapThemeMetaData.skyTint = DayNightProperties.instance.m_SkyTint;
						mapThemeMetaData.nightHorizonColor = DayNightProperties.instance.m_NightHorizonColor;
						// Only colour keys 2 and 3 of the night zenith gradient are kept, as early
						// and late night colours. A gradient with fewer than four keys throws
						// here, which lands in the catch below.
						mapThemeMetaData.earlyNightZenithColor = DayNightProperties.instance.m_NightZenithColor.colorKeys[2].color;
						mapThemeMetaData.lateNightZenithColor = DayNightProperties.instance.m_NightZenithColor.colorKeys[3].color;
						mapThemeMetaData.minTemperatureDay = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureDay;
						mapThemeMetaData.maxTemperatureDay = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureDay;
						mapThemeMetaData.minTemperatureNight = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureNight;
						mapThemeMetaData.maxTemperatureNight = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureNight;
						mapThemeMetaData.minTemperatureRain = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureRain;
						mapThemeMetaData.maxTemperatureRain = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureRain;
						mapThemeMetaData.minTemperatureFog = Singleton<WeatherManager>.instance.m_properties.m_minTemperatureFog;
						mapThemeMetaData.maxTemperatureFog = Singleton<WeatherManager>.instance.m_properties.m_maxTemperatureFog;
						mapThemeMetaData.rainProbabilityDay = Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityDay;
						mapThemeMetaData.rainProbabilityNight = Singleton<WeatherManager>.instance.m_properties.m_rainProbabilityNight;
						mapThemeMetaData.fogProbabilityDay = Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityDay;
						mapThemeMetaData.fogProbabilityNight = Singleton<WeatherManager>.instance.m_properties.m_fogProbabilityNight;
						mapThemeMetaData.northernLightsProbability = Singleton<WeatherManager>.instance.m_properties.m_northernLightsProbability;
						mapThemeMetaData.disasterSettings = Singleton<DisasterManager>.instance.m_properties.m_disasterSettings;
						// Added before the metadata asset, because the metadata stores this
						// reference and those of all the textures.
						Package.Asset asset = package.AddAsset("LocaleOverride", Locale.LocaleOverride, false, true);
						mapThemeMetaData.localeOverrideRef = asset;
						package.AddAsset(saveName, (object)mapThemeMetaData, UserAssetType.MapThemeMetaData, false);
						// Everything is in the package before this point; from here on, a failure
						// may leave a partial file.
						writeStarted = true;
						package.Save(packagePath, false);
					}
					catch (Exception ex)
					{
						// A partly written package is removed so a failed save leaves no broken
						// file that would later show up in the listing; a file not yet written to
						// is left untouched.
						if (writeStarted && File.Exists(packagePath))
						{
							File.Delete(packagePath);
						}
						string message;
						// Disk-full errors get their own message; both branches log the exception
						// type, message and stack trace.
						if (DiskUtils.IsFull(ex))
						{
							message = "The disk is full." + Environment.NewLine + "Please free some space before saving.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, message + "\n" + ex.GetType() + " " + ex.Message + " " + ex.StackTrace);
						}
						else
						{
							message = "An error occurred while packaging to the theme file.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, message + "\n" + ex.GetType() + " " + ex.Message + " " + ex.StackTrace);
						}
						// The original exception is wrapped as the inner exception of an
						// IOException carrying the chosen message.
						UIView.ForwardException(new IOException(message, ex));
					}
					finally
					{
						// Cleared whether the task succeeds or fails, so isSaving and AutoSave see
						// when the save ends.
						m_IsSaving = false;
					}
				});
				// Started only after being stored in the field, so a later SaveMap waits on this
				// task.
				m_PackageSaveTask.Run();
			}
			// Registers the task with the save status display under the label "Packaging".
			LoadSaveStatus.activeTask = new AsyncTaskWrapper("Packaging", new Task[1]
			{
				m_PackageSaveTask
			});
		}
	}

	public void OpenSnapshotFolders()
	{
		SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
		// Opens the folder only when the snapshot tool exists and has a path.
		if (tool != null && !string.IsNullOrEmpty(tool.snapShotPath))
		{
			Utils.OpenInFileBrowser(tool.snapShotPath);
		}
	}

	private static string GetSavePathName(string saveName)
	{
		// The escaped name gets the package extension and is placed under the map themes folder,
		// so two names that escape to the same string share one file.
		string fileName = PathUtils.AddExtension(PathEscaper.Escape(saveName), PackageManager.packageExtension);
		return Path.Combine(DataLocation.mapThemesPath, fileName);
	}

	private static string GetTempSavePath()
	{
		// A "Temp" folder under the map themes folder.
		return Path.Combine(DataLocation.mapThemesPath, "Temp");
	}
}
