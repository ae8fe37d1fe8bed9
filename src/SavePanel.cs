/*
 * Drives the save-game dialog and the quick, auto and scripted saves, all of which end in the
 * SaveGame coroutine. Opening the panel pauses the autosave timer, lists existing saves and starts
 * Snapshot. Snapshot renders the main camera offscreen and hands the pixels to a worker task that
 * builds the preview images. SaveGame writes the level to a temporary file, waits for any earlier
 * packaging and snapshot tasks, then packages data, images and metadata on a worker task under
 * m_ImagesLock. The static m_IsSaving flag rejects overlapping saves and is cleared only when
 * packaging finishes or the temporary file is missing.
 */
using System;
using System.Collections;
using System.IO;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using ColossalFramework.Threading;

public class SavePanel : LoadSavePanelBase<SaveGameMetaData> {
  
  /// <summary>
  /// Preview size in pixels, the same 400 by 224 that Snapshot resizes the preview image to.
  /// </summary>
  public const int kPreviewWidth = 400;
  public const int kPreviewHeight = 224;
  
  /// <summary>
  /// Static, so the name outlives the panel instance; Refresh copies it into the name field each
  /// time the panel is shown.
  /// </summary>
  public static string lastLoadedName {
    set {
      m_LastSaveName = value;
    }
  }
  
  /// <summary>
  /// True from the moment any save is accepted until the packaging task's finally block clears it,
  /// about a second after packaging ends.
  /// </summary>
  public static bool isSaving {
    get {
      return m_IsSaving;
    }
  }
  
  /// <summary>
  /// Refresh restores this into the cloud checkbox; SaveRoutine overwrites it with the choice used
  /// for each manual save.
  /// </summary>
  public static bool lastCloudSetting {
    set {
      m_LastCloudSetting = value;
    }
  }

  protected override void Awake() {
    base.Awake();
    m_IsSaving = false;

    // Runs here so m_LastSaveName holds the localized default when no name has been remembered
    // yet.
    this.OnLocaleChanged();

    m_UseCloud = base.Find<UICheckBox>("UseCloud");
    // On the stub platform the cloud option is hidden; Update still sets its enabled and checked
    // state.
    if (PlatformService.platformType == PlatformType.Stub) {
      m_UseCloud.Hide();
    }

    m_SaveName = base.Find<UITextField>("SaveName");
    m_FileList = base.Find<UIListBox>("SaveList");
    m_CityName = base.Find<UILabel>("CityName");
    m_SnapShotSprite = base.Find<UITextureSprite>("SnapShot");
    m_SaveButton = base.Find<UIButton>("Save");
    // Stays disabled until Update sees a non-blank name.
    m_SaveButton.isEnabled = false;
  }
  
  protected override void OnLocaleChanged() {
    // Only fills an empty name, so a remembered name survives a locale change.
    if (string.IsNullOrEmpty(m_LastSaveName)) {
      m_LastSaveName = Locale.Get("DEFAULTSAVENAMES", "NewSave");
    }
  }
  
  private void OnVisibilityChanged(UIComponent comp, bool visible) {
    if (visible) {
      // The autosave timer is paused while the dialog is open and resumed when it is hidden.
      if (Singleton<LoadingManager>.exists) {
        Singleton<LoadingManager>.instance.autoSaveTimer.Pause();
      }
      Refresh();
      base.component.CenterToParent();
      string text = Singleton<SimulationManager>.instance.m_metaData.m_CityName;
      m_CityName.text = ((text != null) ? text :  "Unknown");
      // A fresh snapshot is taken on every opening, and manual saves package that one.
      StartCoroutine(this.Snapshot(644, 360));
    } else if (Singleton<LoadingManager>.exists) {
      Singleton<LoadingManager>.instance.autoSaveTimer.UnPause();
    }
  }
  
  /// <summary>
  /// Captures at four times the requested size: for 644 by 360 the camera renders 2576 by 1440. The
  /// main camera draws into a half-float HDR target, which is blitted to an LDR target and read
  /// back into a Texture2D. A worker task then resizes the pixels into the 400 by 224 preview and a
  /// second image of width by height.
  /// </summary>
  private IEnumerator Snapshot(int width, int height) {
    // The old preview is hidden and its texture destroyed first, so the sprite stays blank until
    // the new one fades in.
    this.m_SnapShotSprite.opacity = 0f;
    if (this.m_SnapShotSprite.texture != null) {
      UnityEngine.Object.Destroy(this.m_SnapShotSprite.texture);
      this.m_SnapShotSprite.texture = null;
    }
    yield return 0;
    yield return new WaitForEndOfFrame();

    int upscaleWidth = width*4;
    int upscaleHeight = height * 4;

    // Forces the render aspect to 2576/1440, about 1.79, for one frame, then resets it to 0 before
    // the offscreen render.
    Singleton<RenderManager>.instance.RequiredAspect = (float)upscaleWidth / (float)upscaleHeight;
    yield return new WaitForEndOfFrame();
    Singleton<RenderManager>.instance.RequiredAspect = 0f;

    RenderTexture rtHDR = new RenderTexture(upscaleWidth, upscaleHeight, 32, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
    RenderTexture rtLDR = new RenderTexture(upscaleWidth, upscaleHeight, 0);
    // The camera rect and target are saved here and restored after the render; otherwise the
    // camera would go on rendering into rtHDR.
    Rect oldRect = Camera.main.rect;
    Camera.main.targetTexture = rtHDR;
    Camera.main.rect = new Rect(0f, 0f, 1f, 1f);
    Texture2D screenShot = new Texture2D(upscaleWidth, upscaleHeight, TextureFormat.RGB24, false);
    bool smaaEnabled = false;
    // SMAA is switched off only for this render, and its earlier enabled state is put back
    // afterwards.
    SMAA component = Camera.main.GetComponent<SMAA>();
    if (component != null) {
      smaaEnabled = component.enabled;
      component.enabled = false;
    }
    Singleton<RenderManager>.instance.UpdateCameraInfo();
    Camera.main.Render();
    if (component != null) {
      component.enabled = smaaEnabled;
    }
    Graphics.Blit(rtHDR, rtLDR);
    Camera.main.targetTexture = null;
    Camera.main.rect = oldRect;
    RenderTexture.active = null;
    yield return 0;
    // ReadPixels reads from RenderTexture.active, so rtLDR is made active only for the copy and
    // cleared again.
    RenderTexture.active = rtLDR;
    screenShot.ReadPixels(new Rect(0f, 0f, (float)upscaleWidth, (float)upscaleHeight), 0, 0);
    RenderTexture.active = null;
    UnityEngine.Object.Destroy(rtHDR);
    UnityEngine.Object.Destroy(rtLDR);
    yield return 0;
    // Size, format and pixels are copied into locals because the worker task builds Images from
    // these values rather than from the Texture2D.
    int sw = screenShot.width;
    int sh = screenShot.height;
    TextureFormat sf = screenShot.format;
    Color32[] sc = screenShot.GetPixels32();
    // Waits for the previous snapshot task so that only one worker writes the two image fields at
    // a time.
    if (this.m_SnapshotImageTask != null) {
      this.m_SnapshotImageTask.Wait();
    }
    this.m_SnapshotImageTask = ThreadHelper.taskDistributor.Dispatch(delegate {
      object imagesLock = this.m_ImagesLock;
      // The same lock is held by the packaging task in SaveGame, so a package never reads an image
      // while it is being rebuilt.
      lock (imagesLock) {
        this.m_SnapshotImage = new Image(sw, sh, sf, sc);
        this.m_SnapshotImage.Resize(400, 224);
        // Texture creation, the fade animation and destroying screenShot are passed to
        // ThreadHelper.dispatcher instead of running inside the worker task.
        ThreadHelper.dispatcher.Dispatch(delegate {
          ValueAnimator.Animate("SaveGamePreviewFade", delegate (float val) {
            this.m_SnapShotSprite.opacity = val;
          }, new AnimatedFloat(0f, 1f, 0.4f, EasingType.SinusoidalOut));
          this.m_SnapShotSprite.texture = this.m_SnapshotImage.CreateTexture();
          UnityEngine.Object.Destroy(screenShot);
        });
        // Second image from the same pixels at the requested size, 644 by 360 for every caller
        // here; SaveGame packages it as the second preview asset.
        this.m_SnapshotSteamImage = new Image(sw, sh, sf, sc);
        this.m_SnapshotSteamImage.Resize(width, height);
      }
    });
    yield break;
  }

  private void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution) {
    base.component.CenterToParent();
  }
  
  private void OnEnterFocus(UIComponent comp, UIFocusEventParameter p) {
    if (p.gotFocus == base.component) {
      m_SaveName.Focus();
    }
  }
  
  public void OnKeyDown(UIComponent comp, UIKeyEventParameter p) {
    // Keys already consumed by another handler are ignored.
    if (p.used) {
      return;
    }
    switch (p.keycode) {
      case KeyCode.Escape:
        this.OnClosed();
        p.Use();
        break;
      case KeyCode.Return:
        this.OnSave();
        p.Use();
        break;
      // Tab moves focus forward through m_TabFocusList and Shift+Tab backward, skipping disabled
      // entries. C# % keeps the sign, so stepping back from index 0 in a list of 3 gives -1,
      // corrected to 2. The counter stops after Length steps, so if every entry is disabled focus
      // returns to the start. If the active control is not in the list nothing is focused, but the
      // key is still consumed.
      case KeyCode.Tab: {
          UIComponent uiComponent = UIView.activeComponent as UIComponent;
          int num = Array.IndexOf<UIComponent>(this.m_TabFocusList, uiComponent);
          if (num != -1 && this.m_TabFocusList.Length > 0) {
            int num2 = 0;
            do {
              num2++;
              if (p.shift) {
                num = (num - 1) % this.m_TabFocusList.Length;
                if (num < 0) {
                  num += this.m_TabFocusList.Length;
                }
              }
              else {
                num = (num + 1) % this.m_TabFocusList.Length;
              }
            }
            while (!this.m_TabFocusList[num].isEnabled && num2 < this.m_TabFocusList.Length);
            this.m_TabFocusList[num].Focus();
          }
          p.Use();
          break;
        }
    }
  }
  
  /// <summary>
  /// Rebuilds the listing from the package manager's save metadata assets, then restores the
  /// remembered name and cloud choice.
  /// </summary>
  protected override void Refresh() {
    if (base.component.isVisible) {
      base.component.Focus();
    }
    this.ClearListing();
    Package.Asset[] array = PackageManager.FilterAssets(new Package.AssetType[] {
      UserAssetType.SaveGameMetaData
    });
    foreach (Package.Asset current in array) {
      // Demo-mode saves, null entries and disabled assets are left out of the list.
      if (PackageHelper.IsDemoModeSave(current)) continue;
      if (current == null) continue;
      if (!current.isEnabled) continue;
      // A save whose metadata fails to instantiate is logged and skipped, so one bad file does not
      // empty the list.
      try {
        SaveGameMetaData asNew = current.Instantiate<SaveGameMetaData>();
        AddToListing(current.name, asNew.timeStamp, current, asNew, true);
      } catch (Exception e) {
        CODebugBase<LogChannel>.Error(LogChannel.Serialization, "'" + current.name + "' failed to load.\n" + e.ToString());
      }
    }
    m_FileList.items = GetListingItems();
    m_SaveName.text = m_LastSaveName;
    m_UseCloud.isChecked = m_LastCloudSetting;
    m_FileList.selectedIndex = FindIndexOf(m_SaveName.text);
    // The name is pre-selected so typing replaces it.
    m_SaveName.SelectAll();
  }
  
  public void OnSaveNameChanged(UIComponent comp, string text) {
    // Keeps the list selection in step with the typed name.
    m_FileList.selectedIndex = FindIndexOf(text);
  }

  public void OnSaveSelectionChanged(UIComponent comp, int index) {
    // The range check ignores -1, meaning no selection, and indices past the current items.
    if (index >= 0 && index < m_FileList.items.Length) {
      m_SaveName.text = GetListingName(index);
      m_SaveName.MoveToEnd();
    }
  }
  
  private void OnItemDoubleClick(UIComponent comp, int sel) {
    // A double-click saves under the clicked name, through the same overwrite confirmation as the
    // Save button.
    if (comp == m_FileList && sel != -1) {
      m_SaveName.text = GetListingName(sel);
      OnSave();
    }
  }
  
  /// <summary>
  /// Appends a timestamp, so each quick save gets a new name. Unlike OnSave it skips the overwrite
  /// check, always saves locally and leaves m_LastSaveName unchanged.
  /// </summary>
  public void QuickSave(string savename) {
    if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading) {
      if (!m_IsSaving) {
        CODebugBase<LogChannel>.Log(LogChannel.Core, "Quick save requested");
        m_IsSaving = true;
        savename = PathUtils.AddTimeStamp(savename);
        StartCoroutine(this.Snapshot(644, 360));
        StartCoroutine(this.SaveGame(savename, false));
      } else {
        CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring Quick save request");
      }
    }
  }

  /// <summary>
  /// Same as QuickSave but keeps the given name, so repeated autosaves under one name overwrite
  /// each other without asking.
  /// </summary>
  public void AutoSave(string savename) {
    if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading) {
      if (!m_IsSaving) {
        CODebugBase<LogChannel>.Log(LogChannel.Core, "Auto save requested");
        m_IsSaving = true;
        StartCoroutine(this.Snapshot(644, 360));
        StartCoroutine(this.SaveGame(savename, false));
      } else {
        CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring Auto save request");
      }
    }
  }

  /// <summary>
  /// Returns true only when a save was started. It returns false while a level is loading, when no
  /// LoadingManager exists, or while another save is running.
  /// </summary>
  public bool SaveGame(string savename) {
    if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading) {
      if (!m_IsSaving) {
        CODebugBase<LogChannel>.Log(LogChannel.Core, "Save requested");
        m_IsSaving = true;
        StartCoroutine(this.Snapshot(644, 360));
        StartCoroutine(this.SaveGame(savename, false));
        return true;
      } else {
        CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring request");
      }
    }
    return false;
  }
  
  private bool CheckValid() {
    // A name needs at least one non-whitespace character.
    return !m_SaveName.text.IsNullOrWhiteSpace();
  }
  public void Update() {
    if (base.component.isVisible) {
      // Checked every frame while visible, so losing the cloud service unchecks and disables the
      // option at once.
      if (!PlatformService.active || !PlatformService.cloud.enabled) {
        m_UseCloud.tooltipLocaleID = "SAVEGAME_CLOUDUNSUPPORTED";
        m_UseCloud.isChecked = (m_UseCloud.isEnabled = false);
      }
      else {
        m_UseCloud.isEnabled = true;
        m_UseCloud.tooltipLocaleID = string.Empty;
      }
      m_SaveButton.isEnabled = CheckValid();
    }
  }
  
  public void OnSave() {
    if (!CheckValid()) {
      return;
    }
    // Cloud is used only when the box is checked and the service is still active and enabled.
    bool useCloud = m_UseCloud.isChecked && PlatformService.active && PlatformService.cloud.enabled;
    string savePathName = GetSavePathName(m_SaveName.text, useCloud);
    // An existing file or cloud entry triggers a confirmation modal, and the save goes ahead only
    // when it returns 1.
    bool flag = useCloud ? PlatformService.cloud.Exists(savePathName) : File.Exists(savePathName);
    if (!flag) {
      SaveRoutine(m_SaveName.text, useCloud);
    } else {
      ConfirmPanel.ShowModal("CONFIRM_SAVEOVERRIDE", delegate (UIComponent comp, int ret) {
        if (ret == 1) {
          SaveRoutine(m_SaveName.text, useCloud);
        }
      });
    }
  }
  
  /// <summary>
  /// Manual saves start no snapshot here; they package the one taken when the panel opened. The
  /// name and cloud choice are remembered only once a save is accepted.
  /// </summary>
  private void SaveRoutine(string fileName, bool useCloud) {
    if (m_IsSaving) {
      CODebugBase<LogChannel>.Warn(LogChannel.Core, "Save already in progress. Ignoring request");
      return;
    }
    m_LastSaveName = fileName;
    m_LastCloudSetting = useCloud;
    StartCoroutine(this.SaveGame(fileName, useCloud));
  }
  
  private IEnumerator SaveGame(string saveName, bool useCloud) {
    // Hides this panel before the level is written.
    UIView.library.Hide(base.GetType().Name, 1);
    if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_currentlyLoading) {
      m_IsSaving = true;
      string savePath = GetTempSavePath();
      if (!Directory.Exists(savePath)) {
        Directory.CreateDirectory(savePath);
      }
      // The level goes to a unique temporary file named by a new GUID inside the Temp folder of
      // the save location.
      string filename = PathUtils.AddExtension(Path.Combine(savePath, Guid.NewGuid().ToString()), SaveHelper.SaveExtension);
      yield return Singleton<LoadingManager>.instance.SaveLevel(filename);
      // The earlier packaging task is finished first. The snapshot task must finish before the
      // image fields are read.
      if (this.m_PackageSaveTask != null) {
        this.m_PackageSaveTask.Wait();
      }
      if (this.m_SnapshotImageTask != null) {
        this.m_SnapshotImageTask.Wait();
      }
      string packagePathName = GetSavePathName(saveName, useCloud);
      // If SaveLevel produced no file, no package is built and the flag is cleared at once.
      if (File.Exists(filename)) {
        this.m_PackageSaveTask = Task.Create(delegate {
          // Set just before the package write, so failures before that point delete no existing
          // save.
          bool writeStarted = false;
          try {
            object imagesLock = m_ImagesLock;
            lock (imagesLock) {
              Package package = new Package(saveName);
              package.packageMainAsset = saveName;
              SaveGameMetaData mainAsset = new SaveGameMetaData();
              mainAsset.mods = EmbedModInfo();
              mainAsset.assets = EmbedAssetInfo();
              mainAsset.timeStamp = DateTime.Now;
              if (Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData != null) {
                mainAsset.mapThemeRef = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData.mapThemeRef;
              }
              mainAsset.cityName = Singleton<SimulationManager>.instance.m_metaData.m_CityName;
              mainAsset.environment = Singleton<SimulationManager>.instance.m_metaData.m_environment;
              // Population and cash go through the UI wrappers, and their result values are
              // stored.
              UIPopulationWrapper uIPopulationWrapper = new UIPopulationWrapper(4294967295u);
              uIPopulationWrapper.Check(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_populationData.m_finalCount);
              mainAsset.population = uIPopulationWrapper.result;
              UICurrencyWrapper uICurrencyWrapper = new UICurrencyWrapper(0L);
              uICurrencyWrapper.Check(Singleton<EconomyManager>.instance.LastCashAmount);
              mainAsset.cash = uICurrencyWrapper.result;
              mainAsset.achievementsDisabled = ((Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements == SimulationMetaData.MetaBool.True) ? true : false);
              mainAsset.assetRef = package.AddFileAsset(saveName + "_Data", filename, Package.AssetType.Data, false);
              mainAsset.steamPreviewRef = package.AddAsset(saveName + "_SteamPreview", this.m_SnapshotSteamImage, false, Image.BufferFileFormat.PNG, false, false);
              mainAsset.imageRef = package.AddAsset(saveName + "_Snapshot", this.m_SnapshotImage, false, Image.BufferFileFormat.PNG, false, false);
              package.AddAsset(saveName, mainAsset, UserAssetType.SaveGameMetaData, false);
              writeStarted = true;
              if (useCloud) {
                package.SaveToCloud(packagePathName, false);
              }
              else {
                package.Save(packagePathName, false);
              }
              // The temporary file and folder are removed only after a successful write; on
              // failure they stay as the backup named in the error message.
              File.Delete(filename);
              if (Directory.Exists(savePath)) {
                DirectoryUtils.DeleteDirectory(savePath);
              }
            }
          }
          catch (Exception e) {
            // A partly written package is deleted, but only once the write has started and the
            // target exists.
            if (useCloud) {
              if (writeStarted && PlatformService.cloud.Exists(packagePathName)) {
                PlatformService.cloud.Delete(packagePathName);
              }
            }
            else if (writeStarted && File.Exists(packagePathName)) {
              File.Delete(packagePathName);
            }
            string errorMsg;
            if (DiskUtils.IsFull(e)) {
              errorMsg = "The disk is full." + Environment.NewLine + "Please free some space before saving.";
              CODebugBase<LogChannel>.Error(LogChannel.Core, errorMsg + "\n" + e.GetType() + " " + e.Message  + " " + e.StackTrace);
            }
            else if (e is PlatformServiceIOException && PlatformService.cloud.availableQuota < 20000000) {
              errorMsg = "The Steam cloud is full." + Environment.NewLine + "Please delete save games from the Content Manager before saving.";
              CODebugBase<LogChannel>.Error(LogChannel.Core, errorMsg + "\n" + e.GetType() + " " + e.Message  + " " + e.StackTrace);
            }
            else {
              errorMsg = "An error occurred while packaging to the save file. " + Environment.NewLine + "A backup was created at " + filename + " and should still be loadable.";
              CODebugBase<LogChannel>.Error(LogChannel.Core, errorMsg + "\n" + e.GetType() + " " + e.Message + " " + e.StackTrace);
            }
            // The error reaches the UI wrapped in an IOException carrying the chosen message.
            UIView.ForwardException(new IOException(errorMsg, e));
          }
          finally {
            // Success or failure, the flag stays set for one more second before new saves are
            // accepted.
            System.Threading.Thread.Sleep(1000);
            m_IsSaving = false;
          }
        });
        m_PackageSaveTask.Run();
        // Publishes the packaging task as the active task under the name "Packaging".
        LoadSaveStatus.activeTask = new AsyncTaskWrapper("Packaging", new Task[] {
          this.m_PackageSaveTask
        });
      } else {
        m_IsSaving = false;
      }
    }
  }

  private static string GetSavePathName(string saveName, bool useCloud) {
    // The name is escaped and given the package extension. Cloud saves use this bare file name,
    // and local saves join it to the save location.
    string fileName = PathUtils.AddExtension(PathEscaper.Escape(saveName), PackageManager.packageExtension);
    if (useCloud) {
      return fileName;
    }
    return Path.Combine(DataLocation.saveLocation, fileName);
  }
  
  private static string GetTempSavePath() {
    return Path.Combine(DataLocation.saveLocation, "Temp");
  }
  
  /// <summary>
  /// Guards m_SnapshotImage and m_SnapshotSteamImage between the snapshot and packaging tasks.
  /// </summary>
  private object m_ImagesLock = new object();
  private UIListBox m_FileList;
  private UITextField m_SaveName;
  private UITextureSprite m_SnapShotSprite;
  private UILabel m_CityName;
  private UICheckBox m_UseCloud;
  private UIButton m_SaveButton;
  private Task m_PackageSaveTask;
  private Task m_SnapshotImageTask;
  private Image m_SnapshotImage;
  private Image m_SnapshotSteamImage;
  public UIComponent[] m_TabFocusList;
  private static string m_LastSaveName = string.Empty;
  private static bool m_LastCloudSetting;
  /// <summary>
  /// Volatile because the packaging task's finally block clears it on a worker thread while the
  /// save methods read it.
  /// </summary>
  private static volatile bool m_IsSaving;
}
