/*
 * Lets the user save the current map as a scenario package, optionally choosing a preview
 * snapshot, and tracks whether a save is in progress. Refresh lists existing non-builtin scenarios
 * and snapshot images. OnSave runs the chain CheckForDisastersWithoutTriggers, then SaveRoutine,
 * then the SaveGame coroutine, and ends in a background task that packages the level. The static
 * m_IsSaving flag covers the whole chain: it turns on before the level is written and only turns
 * off when the packaging task ends, so AutoSave and SaveRoutine drop requests that overlap.
 */
using UnityEngine;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using ColossalFramework.Importers;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;

public class SaveScenarioPanel : LoadSavePanelBase<ScenarioMetaData>
{
	/// <summary>
	/// Full paths of the .png snapshots found by FetchSnapshots; m_CurrentSnapshot indexes into
	/// this list.
	/// </summary>
	private List<string> m_SnapshotPaths = new List<string>();

	public const int kPreviewWidth = 400;

	public const int kPreviewHeight = 224;

	private UIListBox m_FileList;

	private UITextField m_SaveName;

	private UITextureSprite m_SnapShotSprite;

	private UILabel m_CurrentSnapShot;

	private int m_CurrentSnapshot;

	private UIButton m_SaveButton;

	public UIComponent[] m_TabFocusList;

	public Texture m_DefaultMapPreviewTexture;

	private Task m_PackageSaveTask;

	/// <summary>
	/// Held by the packaging task for its whole body, so two packaging runs cannot overlap.
	/// </summary>
	private object m_ImagesLock = new object();

	/// <summary>
	/// Static and volatile because the packaging task clears it on a worker thread while the main
	/// thread reads it.
	/// </summary>
	private static volatile bool m_IsSaving;

	private UICheckBox m_Publish;

	private UITextField m_ScenarioName;

	private UITextField m_ScenarioDescr;

	private UITextField m_CityName;

	/// <summary>
	/// Shared across panel instances so the last used names show again when the panel reopens;
	/// Refresh treats "NewScenario" as "nothing chosen yet".
	/// </summary>
	public static string m_LastSaveName = "NewScenario";

	public static string m_LastScenarioName = "New Scenario";

	public static string m_LastScenarioDescription = string.Empty;

	public static string lastLoadedName
	{
		set
		{
			m_LastSaveName = value;
		}
	}

	public static bool isSaving
	{
		get
		{
			return m_IsSaving;
		}
	}

	/// <summary>
	/// Caches the child controls and wires the snapshot arrows; the Save button starts disabled
	/// until Update finds the name fields valid.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		m_IsSaving = false;
		OnLocaleChanged();
		m_SaveName = Find<UITextField>("SaveName");
		m_FileList = Find<UIListBox>("SaveList");
		m_SnapShotSprite = Find<UITextureSprite>("SnapShot");
		m_CurrentSnapShot = Find<UILabel>("CurrentSnapShot");
		m_SaveButton = Find<UIButton>("Save");
		m_SaveButton.isEnabled = false;
		m_Publish = Find<UICheckBox>("Publish");
		m_ScenarioName = Find<UITextField>("ScenarioName");
		m_ScenarioDescr = Find<UITextField>("ScenarioDescr");
		m_CityName = Find<UITextField>("CityName");
		UIButton uIButton = Find<UIButton>("Previous");
		uIButton.eventClick += PreviousSnapshot;
		uIButton.eventDoubleClick += PreviousSnapshot;
		UIButton uIButton2 = Find<UIButton>("Next");
		uIButton2.eventClick += NextSnapshot;
		uIButton2.eventDoubleClick += NextSnapshot;
	}

	/// <summary>
	/// Replaces the save name only when it is empty; the initial "NewScenario" value is kept.
	/// </summary>
	protected override void OnLocaleChanged()
	{
		if (string.IsNullOrEmpty(m_LastSaveName))
		{
			m_LastSaveName = Locale.Get("DEFAULTSAVENAMES", "NewSave");
		}
	}

	/// <summary>
	/// Pauses the autosave timer while the panel is open and resumes it on close, so an autosave
	/// cannot begin while the user is choosing names.
	/// </summary>
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			if (Singleton<LoadingManager>.exists)
			{
				Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
			}
			Refresh();
			base.component.CenterToParent();
			m_CityName.text = (Singleton<SimulationManager>.instance.m_metaData.m_CityName ?? "Unknown");
		}
		else if (Singleton<LoadingManager>.exists)
		{
			Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
		}
	}

	/// <summary>
	/// Remembers the path of the current snapshot, rebuilds the list, and restores the selection if
	/// that same path is still there; otherwise the selection falls back to 0. If the tool's path
	/// is null it returns after clearing the list, without refreshing the sprite. The arrows are
	/// enabled only when there are two or more snapshots, so PreviousSnapshot and NextSnapshot
	/// never run on an empty list.
	/// </summary>
	private void FetchSnapshots()
	{
		string text = (m_SnapshotPaths.Count <= 0) ? null : m_SnapshotPaths[m_CurrentSnapshot];
		m_CurrentSnapshot = 0;
		m_SnapshotPaths.Clear();
		SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
		if (tool != null)
		{
			string snapShotPath = tool.snapShotPath;
			if (snapShotPath == null)
			{
				return;
			}
			FileInfo[] fileInfo = SaveHelper.GetFileInfo(snapShotPath);
			if (fileInfo != null)
			{
				FileInfo[] array = fileInfo;
				foreach (FileInfo fileInfo2 in array)
				{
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
			Find("Previous").isEnabled = (Find("Next").isEnabled = m_SnapshotPaths.Count > 1);
			RefreshSnapshot();
		}
	}

	/// <summary>
	/// Destroys the old sprite texture first so each refresh does not leak one. With no snapshots
	/// it shows a copy of the default texture, so destroying it later leaves the shared asset
	/// alone.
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
			image.Resize(400, 224);
			m_SnapShotSprite.texture = image.CreateTexture();
			// Shown one-based, for example "2 / 5" for index 1.
			m_CurrentSnapShot.text = (m_CurrentSnapshot + 1) + " / " + m_SnapshotPaths.Count;
		}
		else
		{
			m_SnapShotSprite.texture = UnityEngine.Object.Instantiate(m_DefaultMapPreviewTexture) as Texture2D;
			m_CurrentSnapShot.text = Locale.Get("NO_SNAPSHOTS");
		}
	}

	/// <summary>
	/// Wraps backwards. With 3 snapshots at index 0, (0 - 1) % 3 is -1 in C#, and adding 3 gives 2.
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

	public void OpenSnapshotFolders()
	{
		SnapshotTool tool = ToolsModifierControl.GetTool<SnapshotTool>();
		if (tool != null && !string.IsNullOrEmpty(tool.snapShotPath))
		{
			Utils.OpenInFileBrowser(tool.snapShotPath);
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
	/// Escape closes the panel and Return saves. Tab moves focus through m_TabFocusList, forwards
	/// or backwards with Shift, wrapping at both ends and skipping disabled entries. It tries at
	/// most Length steps, so if every entry is disabled it still lands somewhere. Tab is consumed
	/// even when the focused control is not in the list.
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
				int num = Array.IndexOf(m_TabFocusList, activeComponent);
				if (num != -1 && m_TabFocusList.Length > 0)
				{
					int num2 = 0;
					do
					{
						if (!p.shift)
						{
							num = (num + 1) % m_TabFocusList.Length;
							continue;
						}
						// Same negative-modulo wrap as PreviousSnapshot.
						num = (num - 1) % m_TabFocusList.Length;
						if (num < 0)
						{
							num += m_TabFocusList.Length;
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
	/// Rebuilds the snapshot list and the scenario listing. Builtin scenarios are filtered out and
	/// assets that throw are logged and skipped, so one bad asset does not empty the list. It then
	/// restores the last names. A non-default save name selects its listing entry and fills the
	/// fields from that scenario.
	/// </summary>
	protected override void Refresh()
	{
		if (base.component.isVisible)
		{
			base.component.Focus();
		}
		FetchSnapshots();
		ClearListing();
		Package.Asset[] array = PackageManager.FilterAssets(UserAssetType.ScenarioMetaData);
		for (int i = 0; i < array.Length; i++)
		{
			Package.Asset asset = array[i];
			if (asset != null && asset.isEnabled)
			{
				try
				{
					ScenarioMetaData metaData = asset.Instantiate<ScenarioMetaData>();
					if (!metaData.IsBuiltinScenario(asset.package.packagePath))
					{
						AddToListing(asset.name, metaData.timeStamp, asset, metaData, true);
					}
				}
				catch (Exception ex)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + asset.name + "' failed to load.\n" + ex);
				}
			}
		}
		m_FileList.items = GetListingItems();
		m_SaveName.text = m_LastSaveName;
		m_ScenarioName.text = m_LastScenarioName;
		m_ScenarioDescr.text = m_LastScenarioDescription;
		if (m_SaveName.text != "NewScenario")
		{
			m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
			m_SaveName.SelectAll();
			UpdateFromSelected(m_FileList.selectedIndex);
		}
	}

	public void OnSaveNameChanged(UIComponent comp, string text)
	{
		m_FileList.selectedIndex = FindIndexOf(text);
	}

	public void OnSaveSelectionChanged(UIComponent comp, int index)
	{
		UpdateFromSelected(index);
	}

	/// <summary>
	/// Ignores out-of-range indices, such as the -1 for no selection, so the typed fields stay as
	/// they are.
	/// </summary>
	private void UpdateFromSelected(int index)
	{
		if (index >= 0 && index < m_FileList.items.Length)
		{
			m_SaveName.text = GetListingName(index);
			m_SaveName.MoveToEnd();
			ScenarioMetaData listingMetaData = GetListingMetaData(index);
			m_ScenarioName.text = listingMetaData.scenarioName;
			m_ScenarioDescr.text = listingMetaData.scenarioDescription;
			m_CityName.text = listingMetaData.cityName;
			m_Publish.isChecked = listingMetaData.isPublished;
		}
	}

	/// <summary>
	/// Double-clicking an entry picks that name and saves at once, which still goes through the
	/// overwrite confirmation in OnSave.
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
	/// Saves under the last scenario name and description, never publishes, and passes null win and
	/// lose conditions. The flag is set before the coroutine starts so a second request in the same
	/// frame is refused.
	/// </summary>
	public void AutoSave(string savename, Action onSaved = null)
	{
		if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			if (!m_IsSaving)
			{
				CODebugBase<LogChannel>.Log(LogChannel.Core, "Auto save requested");
				m_IsSaving = true;
				StartCoroutine(SaveGame(savename, m_LastScenarioName, m_LastScenarioDescription, false, null, null, onSaved));
			}
			else
			{
				CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring Auto save request");
			}
		}
	}

	/// <summary>
	/// True only when both the save name and the scenario name contain non-whitespace text.
	/// </summary>
	private bool CheckValid()
	{
		if (!m_SaveName.text.IsNullOrWhiteSpace())
		{
			return !m_ScenarioName.text.IsNullOrWhiteSpace();
		}
		return false;
	}

	public void Update()
	{
		if (base.component.isVisible)
		{
			m_SaveButton.isEnabled = CheckValid();
		}
	}

	/// <summary>
	/// Asks for confirmation before overwriting an existing package; a result of 1 means confirmed.
	/// The follow-up is invoked by method name with a 0.1 second delay, so renaming
	/// CheckForDisastersWithoutTriggers would silently break it.
	/// </summary>
	public void OnSave()
	{
		if (!CheckValid())
		{
			return;
		}
		string savePathName = GetSavePathName(m_SaveName.text, false);
		bool flag = File.Exists(savePathName);
		if (!flag)
		{
			CheckForDisastersWithoutTriggers();
		}
		else
		{
			ConfirmPanel.ShowModal("CONFIRM_SAVEOVERRIDE", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					Invoke("CheckForDisastersWithoutTriggers", 0.1f);
				}
			});
		}
	}

	/// <summary>
	/// Warns only when publishing. The field values are read when the dialog is confirmed, not when
	/// it was opened.
	/// </summary>
	private void CheckForDisastersWithoutTriggers()
	{
		if (m_Publish.isChecked && DisastersWithoutTriggersExist())
		{
			ConfirmPanel.ShowModal("CONFIRM_TRIGGERWARNING", delegate(UIComponent comp, int ret)
			{
				if (ret == 1)
				{
					SaveRoutine(m_SaveName.text, m_ScenarioName.text, m_ScenarioDescr.text, m_Publish.isChecked);
				}
			});
		}
		else
		{
			SaveRoutine(m_SaveName.text, m_ScenarioName.text, m_ScenarioDescr.text, m_Publish.isChecked);
		}
	}

	/// <summary>
	/// Slot 0 of the disaster buffer is skipped. Any created disaster with zero triggers counts.
	/// </summary>
	private bool DisastersWithoutTriggersExist()
	{
		DisasterManager instance = Singleton<DisasterManager>.instance;
		for (ushort num = 1; num < instance.m_disasters.m_size; num = (ushort)(num + 1))
		{
			if ((instance.m_disasters.m_buffer[num].m_flags & DisasterData.Flags.Created) != 0 && DisasterWorldInfoPanel.CountTriggers(num) == 0)
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Stores the names as the new "last" values and turns the trigger win and lose conditions into
	/// bytes on the main thread, before the coroutine starts.
	/// </summary>
	private void SaveRoutine(string fileName, string scenarioName, string scenarioDescr, bool publish)
	{
		if (m_IsSaving)
		{
			CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring request");
			return;
		}
		m_LastSaveName = fileName;
		m_LastScenarioName = scenarioName;
		m_LastScenarioDescription = scenarioDescr;
		byte[] winConditions = GenerateConditions(true);
		byte[] losingConditions = GenerateConditions(false);
		StartCoroutine(SaveGame(fileName, scenarioName, scenarioDescr, publish, winConditions, losingConditions));
	}

	/// <summary>
	/// Hides the panel, then writes the level to a uniquely named temporary file under the scenario
	/// folder's Temp directory and yields until that finishes. It waits for any earlier packaging
	/// task so packages are written one at a time. Then it starts a background task that builds and
	/// writes the package. If the temporary file is missing, the flag is cleared right away and
	/// nothing is packaged.
	/// </summary>
	private IEnumerator SaveGame(string saveName, string scenarioName, string scenarioDescr, bool publish, byte[] winConditions, byte[] losingConditions, Action onSaved = null)
	{
		UIView.library.Hide(GetType().Name, 1);
		if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading)
		{
			m_IsSaving = true;
			string savePath = GetTempSavePath();
			if (!Directory.Exists(savePath))
			{
				Directory.CreateDirectory(savePath);
			}
			string filename = PathUtils.AddExtension(Path.Combine(savePath, Guid.NewGuid().ToString()), SaveHelper.SaveExtension);
			yield return Singleton<LoadingManager>.instance.SaveLevel(filename);
			if (m_PackageSaveTask != null)
			{
				m_PackageSaveTask.Wait();
			}
			string packagePathName = GetSavePathName(saveName, false);
			if (File.Exists(filename))
			{
				m_PackageSaveTask = Task.Create(delegate
				{
					// Set just before the package is written. A failure before this point leaves
					// any existing package at the target path untouched; a failure after it
					// deletes the partly written file.
					bool writeStarted = false;
					try
					{
						lock (m_ImagesLock)
						{
							Package package = new Package(saveName);
							package.packageMainAsset = saveName;
							bool builtinAsset = Singleton<SimulationManager>.instance.m_metaData.m_BuiltinAsset;
							if (!builtinAsset && PlatformService.active)
							{
								package.packageAuthor = "steamid:" + PlatformService.userID.AsUInt64;
							}
							ScenarioMetaData scenarioMetaData = new ScenarioMetaData();
							scenarioMetaData.mods = EmbedModInfo();
							scenarioMetaData.assets = EmbedAssetInfo();
							scenarioMetaData.builtin = builtinAsset;
							scenarioMetaData.timeStamp = DateTime.Now;
							if (Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData != null)
							{
								scenarioMetaData.mapThemeRef = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData.mapThemeRef;
							}
							scenarioMetaData.cityName = m_CityName.text;
							scenarioMetaData.environment = Singleton<SimulationManager>.instance.m_metaData.m_environment;
							UIPopulationWrapper uIPopulationWrapper = new UIPopulationWrapper(uint.MaxValue);
							uIPopulationWrapper.Check(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_populationData.m_finalCount);
							scenarioMetaData.population = uIPopulationWrapper.result;
							UICurrencyWrapper uICurrencyWrapper = new UICurrencyWrapper(0L);
							uICurrencyWrapper.Check(Singleton<EconomyManager>.instance.StartMoney);
							scenarioMetaData.cash = uICurrencyWrapper.result;
							scenarioMetaData.achievementsDisabled = false;
							// The raw level data is embedded as a data asset; the temporary file
							// itself is deleted only after the package saves.
							scenarioMetaData.assetRef = package.AddFileAsset(saveName + "_Data", filename, Package.AssetType.Data);
							string text = null;
							if (m_CurrentSnapshot >= 0 && m_CurrentSnapshot < m_SnapshotPaths.Count)
							{
								text = m_SnapshotPaths[m_CurrentSnapshot];
							}
							// The image is added at its original size first and then resized to
							// kPreviewWidth by kPreviewHeight for the thumbnail, so swapping these
							// steps would make both previews small.
							if (text != null)
							{
								Image image = new Image(text);
								scenarioMetaData.steamPreviewRef = package.AddAsset(saveName + "_SteamPreview", image);
								image.Resize(400, 224);
								scenarioMetaData.imageRef = package.AddAsset(saveName + "_Snapshot", image);
							}
							scenarioMetaData.isPublished = publish;
							scenarioMetaData.invertTraffic = ((Singleton<SimulationManager>.instance.m_metaData.m_invertTraffic == SimulationMetaData.MetaBool.True) ? true : false);
							scenarioMetaData.winConditions = winConditions;
							scenarioMetaData.losingConditions = losingConditions;
							scenarioMetaData.scenarioName = scenarioName;
							scenarioMetaData.scenarioDescription = scenarioDescr;
							uint oreCount, oilCount, forestCount, fertileCount, waterCount;
							Singleton<NaturalResourceManager>.instance.CalculateUnlockableResources(out oreCount, out oilCount, out forestCount, out fertileCount, out waterCount);
							scenarioMetaData.oreAmount = oreCount;
							scenarioMetaData.oilAmount = oilCount;
							scenarioMetaData.forestAmount = forestCount;
							scenarioMetaData.fertileLandAmount = fertileCount;
							scenarioMetaData.waterAmount = waterCount;
							// These constants give a fixed maximum of about 20.6 million: 3686400
							// / 1139.0625 * 255, multiplied by 25.
							float num = 3686400f;
							float num2 = 1139.0625f;
							float num3 = num / num2 * 255f;
							scenarioMetaData.maxResourceAmount = 25f * num3;
							int incomingConnectionCount, outgoingConnectionCount;
							Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, out incomingConnectionCount, out outgoingConnectionCount);
							scenarioMetaData.incomingShipPath = incomingConnectionCount;
							scenarioMetaData.outgoingShipPath = outgoingConnectionCount;
							Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, out incomingConnectionCount, out outgoingConnectionCount);
							scenarioMetaData.incomingTrainTracks = incomingConnectionCount;
							scenarioMetaData.outgoingTrainTracks = outgoingConnectionCount;
							Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out incomingConnectionCount, out outgoingConnectionCount);
							scenarioMetaData.incomingPlanePath = incomingConnectionCount;
							scenarioMetaData.outgoingPlanePath = outgoingConnectionCount;
							Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.Road, ItemClass.SubService.None, out incomingConnectionCount, out outgoingConnectionCount);
							scenarioMetaData.incomingRoads = incomingConnectionCount;
							scenarioMetaData.outgoingRoads = outgoingConnectionCount;
							float unlockableTerrainFlatness = Singleton<TerrainManager>.instance.GetUnlockableTerrainFlatness();
							// Scales flatness by the share of the maximum that is not water, then
							// clamps it to a percentage. For example, flatness 0.8 with no water
							// gives 80; water equal to the maximum gives 0.
							float num4 = unlockableTerrainFlatness * (scenarioMetaData.maxResourceAmount - (float)waterCount) / scenarioMetaData.maxResourceAmount;
							scenarioMetaData.buildableArea = Mathf.Max(0, Mathf.Min(Mathf.FloorToInt(num4 * 100f), 100));
							scenarioMetaData.environment = Singleton<SimulationManager>.instance.m_metaData.m_environment;
							package.AddAsset(saveName, scenarioMetaData, UserAssetType.ScenarioMetaData);
							writeStarted = true;
							package.Save(packagePathName);
							// Removes the whole Temp directory, not just this save's file.
							File.Delete(filename);
							if (Directory.Exists(savePath))
							{
								DirectoryUtils.DeleteDirectory(savePath);
							}
							// Counters are updated on the main thread. The first save of a given
							// asset name also bumps the unique-scenario counter. When that
							// counter's old value is 9, meaning this is the tenth unique scenario,
							// the "Creator" achievement is unlocked if it was not already.
							if (publish)
							{
								string assetName = StringUtils.SafeFormat("{0}.{1}", scenarioMetaData.assetRef.package.packageName, scenarioMetaData.assetRef.name);
								ThreadHelper.dispatcher.Dispatch(delegate
								{
									SavedInt savedInt = new SavedInt("ScenarioSaveCount[" + assetName + "]", Settings.userGameState);
									int num5 = savedInt.value++;
									if (num5 == 0)
									{
										savedInt = new SavedInt("ScenarioSaveCount[Unique Scenarios]", Settings.userGameState);
										num5 = savedInt.value++;
										if (num5 == 9 && !PlatformService.achievements["Creator"].achieved)
										{
											PlatformService.achievements["Creator"].Unlock();
										}
									}
								});
							}
							// The callback is marshalled to the main thread and runs only after a
							// successful package write.
							if (onSaved != null)
							{
								ThreadHelper.dispatcher.Dispatch(delegate
								{
									onSaved();
								});
							}
						}
					}
					catch (Exception ex2)
					{
						// On failure the temporary level file is kept, which the generic message
						// offers as a loadable backup.
						if (writeStarted && File.Exists(packagePathName))
						{
							File.Delete(packagePathName);
						}
						string text2;
						if (DiskUtils.IsFull(ex2))
						{
							text2 = "The disk is full." + Environment.NewLine + "Please free some space before saving.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, text2 + "\n" + ex2.GetType() + " " + ex2.Message + " " + ex2.StackTrace);
						}
						else if (ex2 is PlatformServiceIOException && PlatformService.cloud.availableQuota < 20000000)
						{
							text2 = "The Steam cloud is full." + Environment.NewLine + "Please delete save games from the Content Manager before saving.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, text2 + "\n" + ex2.GetType() + " " + ex2.Message + " " + ex2.StackTrace);
						}
						else
						{
							text2 = "An error occurred while packaging to the save file. " + Environment.NewLine + "A backup was created at " + filename + " and should still be loadable.";
							CODebugBase<LogChannel>.Error(LogChannel.Core, text2 + "\n" + ex2.GetType() + " " + ex2.Message + " " + ex2.StackTrace);
						}
						UIView.ForwardException(new IOException(text2, ex2));
					}
					finally
					{
						// The flag is cleared one second after the task ends, whether it succeeded
						// or failed, so no new save can start during that second.
						Thread.Sleep(1000);
						m_IsSaving = false;
					}
				}).Run();
				// Publishes the packaging task so the load/save status display can track it.
				LoadSaveStatus.activeTask = new AsyncTaskWrapper("Packaging", new Task[1] { m_PackageSaveTask });
			}
			else
			{
				m_IsSaving = false;
			}
		}
	}

	/// <summary>
	/// Escapes the name and adds the package extension. With useCloud the bare file name is
	/// returned; otherwise it is placed under the scenario folder. Every call shown here passes
	/// false.
	/// </summary>
	private static string GetSavePathName(string saveName, bool useCloud)
	{
		string filePath = PathUtils.AddExtension(PathEscaper.Escape(saveName), PackageManager.packageExtension);
		if (useCloud)
		{
			return filePath;
		}
		return Path.Combine(DataLocation.scenarioLocation, filePath);
	}

	private static string GetTempSavePath()
	{
		return Path.Combine(DataLocation.scenarioLocation, "Temp");
	}

	/// <summary>
	/// Gathers every trigger milestone that has a WinEffect (or a LoseEffect when winConditions is
	/// false). Each one's conditions are added to the list, with an "OR" entry between milestones.
	/// The list is then serialized; when no trigger matches, an empty array is serialized.
	/// </summary>
	private byte[] GenerateConditions(bool winConditions)
	{
		List<GeneratedString> list = new List<GeneratedString>();
		if (Singleton<UnlockManager>.instance.m_scenarioTriggers != null)
		{
			TriggerMilestone[] scenarioTriggers = Singleton<UnlockManager>.instance.m_scenarioTriggers;
			foreach (TriggerMilestone triggerMilestone in scenarioTriggers)
			{
				if (triggerMilestone.m_effects == null)
				{
					continue;
				}
				TriggerEffect[] effects = triggerMilestone.m_effects;
				foreach (TriggerEffect triggerEffect in effects)
				{
					bool flag = false;
					if (winConditions)
					{
						WinEffect winEffect = triggerEffect as WinEffect;
						if (winEffect != null)
						{
							flag = true;
						}
					}
					else
					{
						LoseEffect loseEffect = triggerEffect as LoseEffect;
						if (loseEffect != null)
						{
							flag = true;
						}
					}
					if (flag)
					{
						if (list.Count > 0)
						{
							list.Add(new GeneratedString.Locale("WINLOSECONDITIONS_OR"));
						}
						AddConditions(triggerMilestone, list);
					}
				}
			}
		}
		GeneratedString[] array = list.ToArray();
		return GeneratedString.SerializeArrayToByteArray(array);
	}

	/// <summary>
	/// Nested trigger milestones are flattened recursively into the same list. Conditions with no
	/// description are skipped.
	/// </summary>
	private void AddConditions(TriggerMilestone triggerMilestone, List<GeneratedString> description)
	{
		foreach (MilestoneInfo condition in triggerMilestone.m_conditions)
		{
			TriggerMilestone triggerMilestone2 = condition as TriggerMilestone;
			if (triggerMilestone2 != null)
			{
				AddConditions(triggerMilestone2, description);
				continue;
			}
			GeneratedString generatedString = condition.GetDescription();
			if (generatedString != null)
			{
				description.Add(generatedString);
			}
		}
	}
}
