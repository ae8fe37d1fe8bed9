/*
 * Runs the map editor's save dialog. It shows the current map's resources and outside connections
 * as checkboxes, lists existing user map packages, and cycles through images in the snapshot
 * tool's folder. Showing the panel pauses the autosave timer, refreshes all of this and starts
 * file watchers on the snapshot folder; hiding it undoes both. A save first writes the level to a
 * uniquely named temporary file through the loading manager. A background task then packs that
 * file, the chosen snapshot and metadata into a package and deletes the temporary file. The static
 * m_IsSaving flag is shared with autosave and blocks overlapping saves.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public class SaveMapPanel : LoadSavePanelBase<MapMetaData>
{
	/// <summary>
	/// Size of the preview thumbnails; the resize calls below pass the same literal values.
	/// </summary>
	public const int kPreviewWidth = 400;

	public const int kPreviewHeight = 224;

	public Texture m_DefaultMapPreviewTexture;

	public UIComponent[] m_TabFocusList;

	/// <summary>
	/// Static, so it outlives one panel instance. It is written back into the name field each time
	/// the panel refreshes or is shown.
	/// </summary>
	private static string m_LastSaveName = "NewMap";

	private static string m_LastMapName = "New Map";

	/// <summary>
	/// Restored only while the publish checkbox is enabled; otherwise publish starts unchecked.
	/// </summary>
	private static bool m_LastPublished = false;

	/// <summary>
	/// One file watcher is created per entry, so m_FileSystemReporter is sized from this array.
	/// </summary>
	private static readonly string[] m_Extensions = Image.GetExtensions((Image.SupportedFileFormat)94);

	private UITextureSprite m_SnapShotSprite;

	private UILabel m_CurrentSnapShot;

	/// <summary>
	/// Index into m_SnapshotPaths. It is wrapped by modulo when stepping and reset to 0 whenever
	/// the list is rebuilt.
	/// </summary>
	private int m_CurrentSnapshot;

	private UIButton m_SaveButton;

	private UITextField m_MapName;

	private UICheckBox m_WaterTile0;

	private UICheckBox m_ShipConnections;

	private UICheckBox m_TrainConnections;

	private UICheckBox m_PlaneConnections;

	private UICheckBox m_RoadInConnections;

	private UICheckBox m_RoadOutConnections;

	private UICheckBox m_ResourceOil;

	private UICheckBox m_ResourceOre;

	private UICheckBox m_ResourceForest;

	private UICheckBox m_ResourceFertility;

	private UIListBox m_FileList;

	private UITextField m_SaveName;

	private UICheckBox m_Publish;

	/// <summary>
	/// The previous packaging task. A new save waits on it before replacing it, so two tasks never
	/// package at once.
	/// </summary>
	private Task m_PackageSaveTask;

	/// <summary>
	/// Set on the UI side and cleared inside the packaging task's finally block, which runs through
	/// Task.Run.
	/// </summary>
	private static volatile bool m_IsSaving;

	private List<string> m_SnapshotPaths = new List<string>();

	/// <summary>
	/// Entries are null while the panel is hidden and are recreated on each show.
	/// </summary>
	private FileSystemReporter[] m_FileSystemReporter = new FileSystemReporter[m_Extensions.Length];

	public static bool isSaving => m_IsSaving;

	/// <summary>
	/// Lets other code seed the remembered file name that the panel restores.
	/// </summary>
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

	/// <summary>
	/// Publish starts disabled with the requirements tooltip until UpdateRequirements finds the map
	/// qualifies. Save stays disabled until Update sees two valid names. The arrows subscribe to
	/// double clicks as well, so a fast second click still steps.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		m_IsSaving = false;
		OnLocaleChanged();
		m_MapName = Find<UITextField>("MapName");
		m_SaveName = Find<UITextField>("SaveName");
		m_Publish = Find<UICheckBox>("Publish");
		m_Publish.isEnabled = false;
		m_Publish.tooltip = Locale.Get("MAPEDITOR_UNFITREQUIREMENTS");
		m_SnapShotSprite = Find<UITextureSprite>("SnapShot");
		m_CurrentSnapShot = Find<UILabel>("CurrentSnapShot");
		m_FileList = Find<UIListBox>("SaveList");
		UIButton uIButton = Find<UIButton>("Previous");
		uIButton.eventClick += PreviousSnapshot;
		uIButton.eventDoubleClick += PreviousSnapshot;
		UIButton uIButton2 = Find<UIButton>("Next");
		uIButton2.eventClick += NextSnapshot;
		uIButton2.eventDoubleClick += NextSnapshot;
		m_WaterTile0 = Find<UICheckBox>("WaterTile0");
		m_ShipConnections = Find<UICheckBox>("ShipConnections");
		m_TrainConnections = Find<UICheckBox>("TrainConnections");
		m_PlaneConnections = Find<UICheckBox>("PlaneConnections");
		m_RoadInConnections = Find<UICheckBox>("RoadInConnections");
		m_RoadOutConnections = Find<UICheckBox>("RoadOutConnections");
		m_ResourceOil = Find<UICheckBox>("ResourceOil");
		m_ResourceOre = Find<UICheckBox>("ResourceOre");
		m_ResourceForest = Find<UICheckBox>("ResourceForest");
		m_ResourceFertility = Find<UICheckBox>("ResourceFertility");
		m_SaveButton = Find<UIButton>("Save");
		m_SaveButton.isEnabled = false;
		m_MapName.text = string.Empty;
	}

	/// <summary>
	/// Replaces the remembered names with localized defaults. A locale change therefore drops names
	/// kept from earlier saves.
	/// </summary>
	protected override void OnLocaleChanged()
	{
		m_LastSaveName = Locale.Get("DEFAULTSAVENAMES", "NewMap");
		m_LastMapName = Locale.Get("DEFAULTSAVENAMES", "New Map");
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			// The autosave timer stays paused while the dialog is open and resumes when it is
			// hidden.
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
			}
			Refresh();
			base.component.CenterToParent();
			SnapshotTool snapshotTool = ToolsModifierControl.GetTool<SnapshotTool>();
			if (snapshotTool != null)
			{
				string snapShotPath = snapshotTool.snapShotPath;
				if (!string.IsNullOrEmpty(snapShotPath))
				{
					for (int i = 0; i < m_Extensions.Length; i++)
					{
						// Each watcher calls Refresh(sender, e) on changes, which reloads the
						// snapshot list.
						m_FileSystemReporter[i] = new FileSystemReporter("*" + m_Extensions[i], snapShotPath, Refresh);
						if (m_FileSystemReporter[i] != null)
						{
							m_FileSystemReporter[i].Start();
						}
					}
				}
			}
			// A remembered publish choice only applies if UpdateRequirements, called from Refresh
			// above, left the checkbox enabled.
			if (m_Publish.isEnabled)
			{
				m_Publish.isChecked = m_LastPublished;
			}
			else
			{
				m_Publish.isChecked = false;
			}
			m_MapName.text = m_LastMapName;
			m_SaveName.text = m_LastSaveName;
			// Selects the listing entry matching the restored name, or none if FindIndexOf finds
			// no match.
			m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
			m_SaveName.SelectAll();
		}
		else
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
			}
			// Watchers are stopped, disposed and nulled, so the next show starts from an empty
			// array.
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
		if (p.gotFocus == base.component)
		{
			m_SaveName.Focus();
		}
	}

	/// <summary>
	/// Escape closes the panel, Return saves, and Tab moves focus through m_TabFocusList. A key
	/// already marked used by another handler is ignored.
	/// </summary>
	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used)
		{
			if (p.keycode == KeyCode.Escape)
			{
				OnClosed();
				p.Use();
			}
			else if (p.keycode == KeyCode.Return)
			{
				OnSave();
				p.Use();
			}
			else if (p.keycode == KeyCode.Tab)
			{
				UIComponent activeComponent = UIView.activeComponent;
				// Focus only moves when the active component is one of the listed ones; the Tab
				// key is consumed either way.
				int num = Array.IndexOf(m_TabFocusList, activeComponent);
				if (num != -1 && m_TabFocusList.Length > 0)
				{
					int num2 = 0;
					do
					{
						if (p.shift)
						{
							// C# remainder keeps the sign, so stepping back from index 0 gives -1;
							// adding the length wraps it. For example, with 4 entries, 0 becomes
							// -1 and then 3.
							num = (num - 1) % m_TabFocusList.Length;
							if (num < 0)
							{
								num += m_TabFocusList.Length;
							}
						}
						else
						{
							num = (num + 1) % m_TabFocusList.Length;
						}
					}
					while (!m_TabFocusList[num].isEnabled && ++num2 < m_TabFocusList.Length);
					m_TabFocusList[num].Focus();
				}
				p.Use();
			}
		}
	}

	/// <summary>
	/// Water is read for the start tile only, while the resource checkboxes use the resources
	/// across the unlockable area. Ship, train and plane count only incoming connections, and roads
	/// count both directions.
	/// </summary>
	private void UpdateRequirements()
	{
		GameAreaManager.instance.GetStartTile(out var tileX, out var tileZ);
		NaturalResourceManager.instance.GetTileResources(tileX, tileZ, out var oreAmount, out var oilAmount, out var forestAmount, out var fertileLandAmount, out var waterAmount);
		m_WaterTile0.isChecked = waterAmount != 0;
		BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, out var incoming, out var outgoing);
		m_ShipConnections.isChecked = incoming != 0;
		BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, out incoming, out outgoing);
		m_TrainConnections.isChecked = incoming != 0;
		BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out incoming, out outgoing);
		m_PlaneConnections.isChecked = incoming != 0;
		BuildingManager.instance.CalculateOutsideConnectionCount(ItemClass.Service.Road, ItemClass.SubService.None, out incoming, out outgoing);
		m_RoadInConnections.isChecked = incoming != 0;
		m_RoadOutConnections.isChecked = outgoing != 0;
		NaturalResourceManager.instance.CalculateUnlockableResources(out oreAmount, out oilAmount, out forestAmount, out fertileLandAmount, out waterAmount);
		m_ResourceOil.isChecked = oilAmount != 0;
		m_ResourceOre.isChecked = oreAmount != 0;
		m_ResourceFertility.isChecked = fertileLandAmount != 0;
		m_ResourceForest.isChecked = forestAmount != 0;
		// At this point, incoming and outgoing still hold the road counts from the last call.
		// Publishing is allowed only with unlockable water and road connections in both
		// directions.
		bool flag = waterAmount != 0 && incoming != 0 && outgoing != 0;
		if (!flag)
		{
			m_Publish.isChecked = false;
		}
		m_Publish.isEnabled = flag;
		m_Publish.tooltip = (flag ? string.Empty : Locale.Get("MAPEDITOR_UNFITREQUIREMENTS"));
	}

	private void Refresh(object sender, ReporterEventArgs e)
	{
		// The watcher callback hands the work to the dispatcher, so the list and sprite are
		// updated there rather than on the watcher's thread.
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			FetchSnapshots();
		});
	}

	/// <summary>
	/// Rebuilds the snapshot list while keeping the viewed image by path. If the third of five
	/// images is shown and a new file appears, the index moves to wherever that same path now sits;
	/// otherwise it falls back to 0.
	/// </summary>
	private void FetchSnapshots()
	{
		string text = ((m_SnapshotPaths.Count > 0) ? m_SnapshotPaths[m_CurrentSnapshot] : null);
		m_CurrentSnapshot = 0;
		m_SnapshotPaths.Clear();
		SnapshotTool snapshotTool = ToolsModifierControl.GetTool<SnapshotTool>();
		if (snapshotTool != null)
		{
			string snapShotPath = snapshotTool.snapShotPath;
			if (snapShotPath != null)
			{
				FileInfo[] fileInfo = SaveHelper.GetFileInfo(snapShotPath);
				if (fileInfo != null)
				{
					FileInfo[] array = fileInfo;
					foreach (FileInfo fileInfo2 in array)
					{
						// Only .png files are collected, compared case-insensitively.
						if (string.Compare(Path.GetExtension(fileInfo2.Name), ".png", StringComparison.OrdinalIgnoreCase) == 0)
						{
							m_SnapshotPaths.Add(fileInfo2.FullName);
							if (fileInfo2.FullName == text)
							{
								m_CurrentSnapshot = m_SnapshotPaths.Count - 1;
							}
						}
					}
				}
				// The arrows are enabled only when there is more than one snapshot to step
				// between.
				Find("Previous").isEnabled = (Find("Next").isEnabled = m_SnapshotPaths.Count > 1);
				RefreshSnapshot();
			}
		}
	}

	private void RefreshSnapshot()
	{
		// The previous texture is destroyed before it is replaced, so repeated stepping does not
		// pile up textures.
		if (m_SnapShotSprite.texture != null)
		{
			UnityEngine.Object.Destroy(m_SnapShotSprite.texture);
		}
		if (m_SnapshotPaths.Count > 0)
		{
			Image image = new Image(m_SnapshotPaths[m_CurrentSnapshot]);
			image.Resize(400, 224);
			m_SnapShotSprite.texture = image.CreateTexture();
			// Shows a one-based position, for example "2 / 5" for index 1 of five images.
			m_CurrentSnapShot.text = (m_CurrentSnapshot + 1) + " / " + m_SnapshotPaths.Count;
		}
		else
		{
			// The default preview is a copy, so destroying it on the next refresh leaves the
			// serialized texture intact.
			m_SnapShotSprite.texture = UnityEngine.Object.Instantiate(m_DefaultMapPreviewTexture) as Texture2D;
			m_CurrentSnapShot.text = Locale.Get("NO_SNAPSHOTS");
		}
	}

	private void PreviousSnapshot(UIComponent c, UIMouseEventParameter p)
	{
		// Wraps backwards the same way as Tab: index 0 with 5 images gives -1, which becomes 4.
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
	/// Refreshes in this order: requirement checkboxes, snapshots, then the package listing, and
	/// finally restores the remembered save name and its selection.
	/// </summary>
	protected override void Refresh()
	{
		if (base.component.isVisible)
		{
			base.component.Focus();
		}
		UpdateRequirements();
		FetchSnapshots();
		ClearListing();
		Package.Asset[] array = PackageManager.FilterAssets(UserAssetType.MapMetaData);
		foreach (Package.Asset asset in array)
		{
			// Null or disabled map assets are left out of the listing.
			if (asset == null || !asset.isEnabled)
			{
				continue;
			}
			try
			{
				MapMetaData mapMetaData = asset.Instantiate<MapMetaData>();
				// Built-in maps are never offered as save targets.
				if (!mapMetaData.IsBuiltinMap(asset.package.packagePath))
				{
					AddToListing(asset.name, mapMetaData.timeStamp, asset, mapMetaData, true);
				}
			}
			catch (Exception ex)
			{
				// A map whose metadata fails to load is logged and skipped, so one broken package
				// does not empty the list.
				CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + ex);
			}
		}
		m_FileList.items = GetListingItems();
		m_SaveName.text = m_LastSaveName;
		m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
		m_SaveName.SelectAll();
	}

	public void OnSaveNameChanged(UIComponent comp, string text)
	{
		m_FileList.selectedIndex = FindIndexOf(text);
	}

	public void OnSaveSelectionChanged(UIComponent comp, int index)
	{
		// Guards against the -1 index that is reported when nothing is selected.
		if (index >= 0 && index < m_FileList.items.Length)
		{
			m_SaveName.text = GetListingName(index);
			m_SaveName.MoveToEnd();
		}
	}

	/// <summary>
	/// Double-clicking saves straight to that entry's name. Because that package already exists,
	/// OnSave asks for overwrite confirmation.
	/// </summary>
	private void OnItemDoubleClick(UIComponent comp, int sel)
	{
		if (comp == m_FileList && sel != -1)
		{
			m_SaveName.text = GetListingName(sel);
			OnSave();
		}
	}

	private bool CheckValid()
	{
		// Both the file name and the map name must contain something other than whitespace.
		return !StringExtensions.IsNullOrWhiteSpace(m_SaveName.text) && !StringExtensions.IsNullOrWhiteSpace(m_MapName.text);
	}

	public void Update()
	{
		if (base.component.isVisible)
		{
			// Re-evaluated every frame while visible, so the Save button tracks typing
			// immediately.
			m_SaveButton.isEnabled = CheckValid();
		}
	}

	public void OnSave()
	{
		if (!CheckValid())
		{
			return;
		}
		string savePathName = GetSavePathName(m_SaveName.text);
		// Overwriting needs confirmation; a result of 1 from the modal means the user confirmed.
		if (File.Exists(savePathName))
		{
			ConfirmPanel.ShowModal("CONFIRM_SAVEOVERRIDE", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					// Publish is honoured only if the checkbox is both checked and enabled.
					SaveRoutine(m_SaveName.text, m_MapName.text, m_Publish.isChecked && m_Publish.isEnabled);
				}
			});
		}
		else
		{
			SaveRoutine(m_SaveName.text, m_MapName.text, m_Publish.isChecked && m_Publish.isEnabled);
		}
	}

	/// <summary>
	/// Drops the request while another save runs. Otherwise it remembers the names and publish
	/// choice before the coroutine starts, so the next show restores them.
	/// </summary>
	private void SaveRoutine(string fileName, string mapName, bool publish)
	{
		if (m_IsSaving)
		{
			CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring request");
			return;
		}
		m_LastSaveName = fileName;
		m_LastMapName = mapName;
		m_LastPublished = publish;
		StartCoroutine(SaveMap(fileName, mapName, publish));
	}

	/// <summary>
	/// Autosave is skipped during loading. It sets the busy flag itself before starting the
	/// coroutine, and falls back to a fixed map name when none is remembered.
	/// </summary>
	public void AutoSave(string savename)
	{
		if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			if (!m_IsSaving)
			{
				CODebugBase<LogChannel>.Log(LogChannel.Core, "Auto save requested");
				m_IsSaving = true;
				StartCoroutine(SaveMap(savename, (!string.IsNullOrEmpty(m_LastMapName)) ? m_LastMapName : "AutoSavedMap", publish: false));
			}
			else
			{
				CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring Auto save request");
			}
		}
	}

	/// <summary>
	/// Hides the panel, then takes one of two paths. The system-map path adds a built-in terrain
	/// asset to a shared package under the game content folder. The other path writes a user map
	/// package named after saveName.
	/// </summary>
	private IEnumerator SaveMap(string saveName, string mapName, bool publish)
	{
		UIView.library.Hide(GetType().Name, 1);
		if (!Singleton<LoadingManager>.exists || Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			yield break;
		}
		m_IsSaving = true;
		if (Singleton<SimulationManager>.exists && Singleton<SimulationManager>.instance.m_metaData.m_SystemMap)
		{
			string savePath3 = GetTempSavePath();
			if (!Directory.Exists(savePath3))
			{
				Directory.CreateDirectory(savePath3);
			}
			// A GUID file name keeps the temporary level from colliding with leftovers of earlier
			// failed saves.
			string filename3 = PathUtils.AddExtension(Path.Combine(savePath3, Guid.NewGuid().ToString()), SaveHelper.MapExtension);
			// The coroutine resumes only after the loading manager has finished writing the level.
			yield return Singleton<LoadingManager>.instance.SaveLevel(filename3);
			if (m_PackageSaveTask != null)
			{
				m_PackageSaveTask.Wait();
			}
			// If the level file was not produced, no package is built and the busy flag is cleared
			// at once.
			if (File.Exists(filename3))
			{
				// The snapshot path is captured now, before the task runs, because the list can be
				// rebuilt meanwhile by the watchers.
				string snapShot = null;
				if (m_CurrentSnapshot >= 0 && m_CurrentSnapshot < m_SnapshotPaths.Count)
				{
					snapShot = m_SnapshotPaths[m_CurrentSnapshot];
				}
				string packagePath = PathUtils.AddExtension(Path.Combine(Path.Combine(DataLocation.gameContentPath, "Maps"), "CO"), PackageManager.packageExtension);
				m_PackageSaveTask = Task.Create(delegate
				{
					// Marks the point from which a failure may have left a partly written package;
					// only then is the package file deleted in the catch block.
					bool writeStarted = false;
					try
					{
						// The asset name is built from the environment, or from a fixed key when
						// the map is a theme template.
						string text = Singleton<SimulationManager>.instance.m_metaData.m_environment;
						if (Singleton<SimulationManager>.instance.m_metaData.m_MapThemeTemplate)
						{
							text = "1aa5g6dfs748sf";
						}
						string text2 = $"BuiltinTerrainMap-{text}";
						// An existing package at this path is reused, so new assets are added to
						// it rather than starting an empty one.
						Package package = PackageManager.FindPackageAt(packagePath);
						if (package == null)
						{
							package = new Package("System");
						}
						SystemMapMetaData systemMapMetaData = new SystemMapMetaData();
						systemMapMetaData.environment = Singleton<SimulationManager>.instance.m_metaData.m_environment;
						systemMapMetaData.timeStamp = DateTime.Now;
						if (snapShot != null)
						{
							Image image = new Image(snapShot);
							image.Resize(400, 224);
							systemMapMetaData.imageRef = package.AddAsset(text2 + "_Snapshot", image);
						}
						systemMapMetaData.assetRef = package.AddFileAsset(text2 + "_Data", filename3);
						package.AddAsset(text2, systemMapMetaData, Singleton<SimulationManager>.instance.m_metaData.m_MapThemeTemplate ? UserAssetType.MapThemeMapMetaData : UserAssetType.SystemMapMetaData);
						writeStarted = true;
						package.Save(packagePath);
						// The temporary level is removed only after the package is saved. On
						// failure it stays behind, and the error message names its path as a
						// backup.
						File.Delete(filename3);
						if (Directory.Exists(savePath3))
						{
							DirectoryUtils.DeleteDirectory(savePath3);
						}
					}
					catch (Exception ex3)
					{
						if (writeStarted && File.Exists(packagePath))
						{
							File.Delete(packagePath);
						}
						string text3;
						// A full disk gets its own message. Both cases are logged and forwarded to
						// the UI as an IOException wrapping the original.
						if (ColossalFramework.IO.DiskUtils.IsFull(ex3))
						{
							text3 = "The disk is full." + Environment.NewLine + "Please free some space before saving.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, text3 + "\n" + ex3.GetType()?.ToString() + " " + ex3.Message + " " + ex3.StackTrace);
						}
						else
						{
							text3 = "An error occurred while packaging to the save file. " + Environment.NewLine + "A backup was created at " + filename3 + " and should still be loadable.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, text3 + "\n" + ex3.GetType()?.ToString() + " " + ex3.Message + " " + ex3.StackTrace);
						}
						UIView.ForwardException(new IOException(text3, ex3));
					}
					finally
					{
						// The busy flag is cleared whether packaging succeeded or failed.
						m_IsSaving = false;
					}
				});
				m_PackageSaveTask.Run();
				// Exposes the running task to the load/save status display under the name
				// "Packaging".
				LoadSaveStatus.activeTask = new AsyncTaskWrapper("Packaging", new Task[1] { m_PackageSaveTask });
			}
			else
			{
				m_IsSaving = false;
			}
		}
		else
		{
			string savePath2 = GetTempSavePath();
			if (!Directory.Exists(savePath2))
			{
				Directory.CreateDirectory(savePath2);
			}
			string filename = PathUtils.AddExtension(Path.Combine(savePath2, Guid.NewGuid().ToString()), SaveHelper.MapExtension);
			yield return Singleton<LoadingManager>.instance.SaveLevel(filename);
			if (m_PackageSaveTask != null)
			{
				m_PackageSaveTask.Wait();
			}
			if (File.Exists(filename))
			{
				string snapShot2 = null;
				if (m_CurrentSnapshot >= 0 && m_CurrentSnapshot < m_SnapshotPaths.Count)
				{
					snapShot2 = m_SnapshotPaths[m_CurrentSnapshot];
				}
				// The user package goes to the map folder under the escaped save name. The
				// temporary directory is only used for the level data file.
				string packagePath = GetSavePathName(saveName);
				m_PackageSaveTask = Task.Create(delegate
				{
					bool writeStarted = false;
					try
					{
						Package package = new Package(saveName);
						package.packageMainAsset = saveName;
						// A map already linked to a workshop item keeps that id as its package
						// name.
						if (Singleton<SimulationManager>.instance.m_metaData.m_WorkshopPublishedFileId != PublishedFileId.invalid)
						{
							package.packageName = Singleton<SimulationManager>.instance.m_metaData.m_WorkshopPublishedFileId.ToString();
						}
						bool builtinAsset = Singleton<SimulationManager>.instance.m_metaData.m_BuiltinAsset;
						// An author id is written only for non-built-in maps and only while the
						// platform service is active.
						if (!builtinAsset && PlatformService.active)
						{
							package.packageAuthor = "steamid:" + PlatformService.userID.AsUInt64;
						}
						MapMetaData mapMetaData = new MapMetaData();
						mapMetaData.mods = EmbedModInfo();
						mapMetaData.builtin = builtinAsset;
						mapMetaData.mapName = mapName;
						// Publishing is recorded as the hash of the map name; 0 means not
						// published.
						mapMetaData.publishedHash = (publish ? mapMetaData.mapName.GetHashCode() : 0);
						mapMetaData.timeStamp = DateTime.Now;
						if (Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData != null)
						{
							mapMetaData.mapThemeRef = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData.mapThemeRef;
						}
						if (snapShot2 != null)
						{
							Image image = new Image(snapShot2);
							// The preview is added from the image before it is resized, and the
							// thumbnail after the resize to preview size.
							mapMetaData.steamPreviewRef = package.AddAsset(mapMetaData.mapName + "_SteamPreview", image);
							image.Resize(400, 224);
							mapMetaData.imageRef = package.AddAsset(mapMetaData.mapName + "_Snapshot", image);
						}
						mapMetaData.assetRef = package.AddFileAsset(mapMetaData.mapName + "_Data", filename);
						Singleton<NaturalResourceManager>.instance.CalculateUnlockableResources(out var oreAmount, out var oilAmount, out var forestAmount, out var fertileLandAmount, out var waterAmount);
						mapMetaData.oreAmount = oreAmount;
						mapMetaData.oilAmount = oilAmount;
						mapMetaData.forestAmount = forestAmount;
						mapMetaData.fertileLandAmount = fertileLandAmount;
						mapMetaData.waterAmount = waterAmount;
						float num = 3686400f;
						float num2 = 1139.0625f;
						float num3 = num / num2 * 255f;
						// maxResourceAmount is a fixed value computed from these literals and does
						// not depend on the map.
						mapMetaData.maxResourceAmount = 25f * num3;
						Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, out var num4, out var num5);
						mapMetaData.incomingShipPath = num4;
						mapMetaData.outgoingShipPath = num5;
						Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, out num4, out num5);
						mapMetaData.incomingTrainTracks = num4;
						mapMetaData.outgoingTrainTracks = num5;
						Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out num4, out num5);
						mapMetaData.incomingPlanePath = num4;
						mapMetaData.outgoingPlanePath = num5;
						Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.Road, ItemClass.SubService.None, out num4, out num5);
						mapMetaData.incomingRoads = num4;
						mapMetaData.outgoingRoads = num5;
						float unlockableTerrainFlatness = Singleton<TerrainManager>.instance.GetUnlockableTerrainFlatness();
						// Flatness is scaled by the share of the maximum not taken by water. For
						// example, flatness 0.8 with water at a quarter of the maximum gives 0.8 *
						// 0.75 = 0.6, stored as 60. The value is then clamped to 0 to 100.
						float num6 = unlockableTerrainFlatness * (mapMetaData.maxResourceAmount - (float)waterAmount) / mapMetaData.maxResourceAmount;
						mapMetaData.buildableArea = Mathf.Max(0, Mathf.Min(Mathf.FloorToInt(num6 * 100f), 100));
						mapMetaData.environment = Singleton<SimulationManager>.instance.m_metaData.m_environment;
						Package.Asset asset = package.AddAsset(saveName, mapMetaData, UserAssetType.MapMetaData);
						// Records the saved asset's full name in the simulation metadata.
						Singleton<SimulationManager>.instance.m_metaData.m_mapEditorMapPackage = asset.fullName;
						writeStarted = true;
						package.Save(packagePath);
						File.Delete(filename);
						if (Directory.Exists(savePath2))
						{
							DirectoryUtils.DeleteDirectory(savePath2);
						}
						// Achievements are unlocked through the dispatcher instead of from the
						// packaging task. Winter maps also earn a second one.
						if (Singleton<SimulationManager>.instance.m_metaData.m_environment == "Winter")
						{
							ThreadHelper.dispatcher.Dispatch(delegate
							{
								if (!PlatformService.achievements["Terraformer"].achieved)
								{
									PlatformService.achievements["Terraformer"].Unlock();
								}
								if (!PlatformService.achievements["Brrr"].achieved)
								{
									PlatformService.achievements["Brrr"].Unlock();
								}
							});
						}
						else
						{
							ThreadHelper.dispatcher.Dispatch(delegate
							{
								if (!PlatformService.achievements["Terraformer"].achieved)
								{
									PlatformService.achievements["Terraformer"].Unlock();
								}
							});
						}
					}
					catch (Exception ex)
					{
						// The same rollback and reporting as the system-map branch, naming this
						// branch's temporary file as the backup.
						if (writeStarted && File.Exists(packagePath))
						{
							File.Delete(packagePath);
						}
						string text;
						if (ColossalFramework.IO.DiskUtils.IsFull(ex))
						{
							text = "The disk is full." + Environment.NewLine + "Please free some space before saving.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, text + "\n" + ex.GetType()?.ToString() + " " + ex.Message + " " + ex.StackTrace);
						}
						else
						{
							text = "An error occurred while packaging to the save file. " + Environment.NewLine + "A backup was created at " + filename + " and should still be loadable.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, text + "\n" + ex.GetType()?.ToString() + " " + ex.Message + " " + ex.StackTrace);
						}
						UIView.ForwardException(new IOException(text, ex));
					}
					finally
					{
						m_IsSaving = false;
					}
				});
				m_PackageSaveTask.Run();
				LoadSaveStatus.activeTask = new AsyncTaskWrapper("Packaging", new Task[1] { m_PackageSaveTask });
			}
			else
			{
				// No level file means nothing to package, so the flag set at the start is released
				// here.
				m_IsSaving = false;
			}
		}
	}

	public void OpenSnapshotFolders()
	{
		SnapshotTool snapshotTool = ToolsModifierControl.GetTool<SnapshotTool>();
		// Does nothing without a snapshot tool or a non-empty snapshot path.
		if (snapshotTool != null && !string.IsNullOrEmpty(snapshotTool.snapShotPath))
		{
			Utils.OpenInFileBrowser(snapshotTool.snapShotPath);
		}
	}

	private static string GetSavePathName(string saveName)
	{
		// The name is escaped and given the package extension. The result is placed directly in
		// the map folder, and the same path is used for the overwrite check and the save.
		string fileName = PathUtils.AddExtension(PathEscaper.Escape(saveName), PackageManager.packageExtension);
		return Path.Combine(DataLocation.mapLocation, fileName);
	}

	private static string GetTempSavePath()
	{
		// Shared working folder for both save branches. It is deleted after each successful
		// package save.
		return Path.Combine(DataLocation.mapLocation, "Temp");
	}
}
