/*
 * Loads the intro, loads and unloads levels, saves and quits, using coroutines on the main thread
 * while simulation data is read, bound and written by actions on SimulationManager's thread. The
 * two sides share volatile flags and a single lock, m_loadingLock, which guards the main-thread
 * action queue, the two progress halves and the readiness flags. LoadLevel starts
 * LoadLevelCoroutine, which hands LoadSimulationData to the simulation thread. That thread then
 * blocks in WaitUntilEssentialScenesLoaded until the main thread runs the queued
 * EssentialScenesLoaded action. Update drains the queue in 10 ms slices, and completion actions
 * clear m_currentlyLoading. The nested AutoSaveTimer runs its save coroutine only after a load has
 * completed.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Xml.Serialization;
using UnityEngine;
using UnityEngine.SceneManagement;

public class LoadingManager : Singleton<LoadingManager> {
	public delegate void IntroLoadedHandler();

	public delegate void LevelLoadedHandler(SimulationManager.UpdateMode updateMode);

	public delegate void LevelPreLoadedHandler();

	public delegate void LevelPreUnloadedHandler();

	public delegate void LevelUnloadedHandler();

	public delegate void MetaDataReadyHandler();

	public delegate void SimulationDataReadyHandler();

	/// <summary>
	/// Periodic autosave whose coroutine is hosted on the LoadingManager instance. Start and Stop
	/// replace or end that coroutine, and Pause/UnPause hold back a due save without cancelling it.
	/// </summary>
	public class AutoSaveTimer {
		private Coroutine m_AutoSaveCoroutine;

		private bool m_Running;

		/// <summary>
		/// Nesting count of Pause calls. A save that falls due waits until every Pause has been
		/// matched by an UnPause.
		/// </summary>
		private int m_Paused;

		/// <summary>
		/// These four settings are read from the game settings file. The intervals are in minutes
		/// and are converted to seconds in AutoSaveRoutine.
		/// </summary>
		private SavedBool m_AutoSave = new SavedBool(Settings.autoSave, Settings.gameSettingsFile, DefaultSettings.autoSave, true);

		private SavedInt m_AutoSaveInterval = new SavedInt(Settings.autoSaveInterval, Settings.gameSettingsFile, DefaultSettings.autoSaveInterval, true);

		private SavedBool m_EditorAutoSave = new SavedBool(Settings.editorAutoSave, Settings.gameSettingsFile, DefaultSettings.editorAutoSave, true);

		private SavedInt m_EditorAutoSaveInterval = new SavedInt(Settings.editorAutoSaveInterval, Settings.gameSettingsFile, DefaultSettings.editorAutoSaveInterval, true);

		/// <summary>
		/// Each cycle reads the tool mode and the matching interval afresh, so a changed interval
		/// applies from the next cycle. For example, an interval of 5 waits 5 * 60 = 300 seconds.
		/// After the wait and any pause, the save goes to the panel for the current mode. The loop
		/// ends once Stop clears m_Running or stops the coroutine.
		/// </summary>
		private IEnumerator AutoSaveRoutine() {
			while (m_Running) {
				if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.Game) {
					yield return new WaitForSeconds(m_AutoSaveInterval.value * 60);
				} else {
					yield return new WaitForSeconds(m_EditorAutoSaveInterval.value * 60);
				}
				// A pause does not skip a due save: the routine polls every frame and saves as
				// soon as the count returns to zero. The next interval is only timed after that
				// save.
				while (m_Paused > 0) {
					yield return 0;
				}
				// The coroutine can resume while a new level is loading, because LoadLevel clears
				// m_loadingComplete but does not stop the timer. In that case this cycle does
				// nothing and the loop simply waits again.
				if (Singleton<ToolManager>.exists && Singleton<LoadingManager>.exists && Singleton<LoadingManager>.instance.m_loadingComplete && Singleton<ToolManager>.instance.m_properties != null) {
					if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.Game) {
						// Each panel is looked up by its registered name. If the lookup finds
						// nothing, the save for that cycle is silently skipped.
						SavePanel savePanel = UIView.library.Get<SavePanel>("SavePanel");
						if (savePanel != null) {
							savePanel.AutoSave("AutoSave");
						}
					} else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.MapEditor) {
						SaveMapPanel saveMapPanel = UIView.library.Get<SaveMapPanel>("SaveMapPanel");
						if (saveMapPanel != null) {
							saveMapPanel.AutoSave("AutoSave");
						}
					} else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.AssetEditor) {
						SaveAssetPanel saveAssetPanel = UIView.library.Get<SaveAssetPanel>("SaveAssetPanel");
						if (saveAssetPanel != null) {
							saveAssetPanel.AutoSave("AutoSave");
						}
					} else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.ThemeEditor) {
						SaveThemePanel saveThemePanel = UIView.library.Get<SaveThemePanel>("SaveThemePanel");
						if (saveThemePanel != null) {
							saveThemePanel.AutoSave("AutoSave");
						}
					} else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.ScenarioEditor) {
						SaveScenarioPanel saveScenarioPanel = UIView.library.Get<SaveScenarioPanel>("SaveScenarioPanel");
						if (saveScenarioPanel != null) {
							// The scenario panel's AutoSave takes a second argument, which is
							// passed as null here.
							saveScenarioPanel.AutoSave("AutoSave", null);
						}
					}
				}
			}
		}

		public void Pause() {
			m_Paused++;
		}

		/// <summary>
		/// The count is clamped at zero, so surplus UnPause calls cannot cancel a later Pause. For
		/// example, Pause, UnPause, UnPause leaves 0, and the next Pause makes it 1 and blocks
		/// saving again.
		/// </summary>
		public void UnPause() {
			m_Paused--;
			if (m_Paused < 0) {
				m_Paused = 0;
			}
		}

		/// <summary>
		/// Stop runs first, so repeated Start calls leave at most one save coroutine on the
		/// manager. LoadLevelComplete calls this after setting m_loadingComplete, which the inner
		/// check requires.
		/// </summary>
		public void Start() {
			Stop();
			// Editors is a flag mask, so the bitwise test matches any editor mode and uses the
			// editor autosave setting. Game mode uses the game setting.
			if ((Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.Game && m_AutoSave.value) || ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Editors) != ItemClass.Availability.None && m_EditorAutoSave.value)) {
				if (Singleton<LoadingManager>.exists && Singleton<LoadingManager>.instance.m_loadingComplete) {
					m_Running = true;
					m_AutoSaveCoroutine = Singleton<LoadingManager>.instance.StartCoroutine(AutoSaveRoutine());
				}
			}
		}

		/// <summary>
		/// Does nothing when no coroutine was started. Nulling the handle lets the next Start begin
		/// a fresh one.
		/// </summary>
		public void Stop() {
			if (Singleton<LoadingManager>.exists && m_AutoSaveCoroutine != null) {
				m_Running = false;
				Singleton<LoadingManager>.instance.StopCoroutine(m_AutoSaveCoroutine);
				m_AutoSaveCoroutine = null;
			}
		}
	}

	/// <summary>
	/// Number of passes in LoadCustomContent; that method fills queue indices 0 to 6, so this must
	/// stay 7.
	/// </summary>
	private static readonly int kCustomAssetLoadOrderLevels = 7;

	public static readonly string kUserAssetDataRef = "UserAssetData";

	/// <summary>
	/// Set by the public load and unload entry points and cleared by the completion actions. While
	/// it is true, those entry points refuse to start another load and return null.
	/// </summary>
	public volatile bool m_currentlyLoading;

	/// <summary>
	/// Awaited by the simulation thread in WaitUntilRenderDataReady. It is set only by the queued
	/// RenderDataReady action.
	/// </summary>
	public volatile bool m_renderDataReady;

	/// <summary>
	/// Set by LoadSimulationData as soon as metadata exists, before the bulk data is read. This
	/// lets the main thread choose scenes in parallel.
	/// </summary>
	public volatile bool m_metaDataLoaded;

	public volatile bool m_simulationDataLoaded;

	/// <summary>
	/// True from LoadLevelComplete until the next load, unload or quit starts. The autosave timer
	/// and OnApplicationQuit test it.
	/// </summary>
	public volatile bool m_loadingComplete;

	/// <summary>
	/// Awaited by the simulation thread before it binds prefabs. It is set only by the queued
	/// EssentialScenesLoaded action.
	/// </summary>
	public volatile bool m_essentialScenesLoaded;

	public volatile bool m_applicationQuitting;

	/// <summary>
	/// Environment and map theme whose prefab scenes are loaded now, or null when none are loaded.
	/// LoadLevelCoroutine compares them to skip reloading scenes.
	/// </summary>
	public volatile string m_loadedEnvironment;

	public volatile string m_loadedMapTheme;

	public LoadingProfiler m_loadingProfilerMain;

	public LoadingProfiler m_loadingProfilerSimulation;

	public LoadingProfiler m_loadingProfilerScenes;

	public LoadingProfiler m_loadingProfilerCustomContent;

	public LoadingProfiler m_loadingProfilerCustomAsset;

	/// <summary>
	/// Reset to empty on each load. If it is non-empty when LoadLevelComplete runs, the text is
	/// reported through a BrokenAssetException.
	/// </summary>
	public string m_brokenAssets;

	/// <summary>
	/// Guards m_mainThreadQueue and the progress pair. It is also the monitor used by Wait/PulseAll
	/// for the readiness flags and m_terminated.
	/// </summary>
	private object m_loadingLock;

	/// <summary>
	/// Set in OnDestroy so the simulation thread's wait loops end even though the flags they wait
	/// for will never be set.
	/// </summary>
	private volatile bool m_terminated;

	/// <summary>
	/// Lets Update skip locking when there is no work. It is only written while m_loadingLock is
	/// held.
	/// </summary>
	private volatile bool m_hasQueuedActions;

	/// <summary>
	/// Scene and simulation progress are kept apart, and the bar shows whichever is smaller.
	/// </summary>
	private volatile float m_sceneProgress;

	private volatile float m_simulationProgress;

	/// <summary>
	/// Enumerators that Update steps on the main thread. The head runs to completion before the
	/// next one starts, so queued actions keep their order.
	/// </summary>
	private Queue<IEnumerator> m_mainThreadQueue;

	private Stopwatch m_stopWatch;

	[NonSerialized]
	public LoadingProfilerUI m_loadingProfilerUI;

	[NonSerialized]
	public LoadingWrapper m_LoadingWrapper;

	[NonSerialized]
	public AssetDataWrapper m_AssetDataWrapper;

	private LoadingAnimation m_loadingAnimation;

	/// <summary>
	/// One flag per expansion index read by SupportsExpansion. They are refreshed only when
	/// LoadLevelCoroutine takes its full scene-loading path.
	/// </summary>
	[NonSerialized]
	public bool[] m_supportsExpansion;

	/// <summary>
	/// Persisted in the user game state; GetLoadingScene flips it on every call to alternate
	/// loading scenes.
	/// </summary>
	private SavedInt m_LoadingImageIndex = new SavedInt(Settings.loadingImageIndex, Settings.userGameState, 0, false);

	private AutoSaveTimer m_AutoSaveTimer = new AutoSaveTimer();

	public AutoSaveTimer autoSaveTimer { get { return m_AutoSaveTimer; } }

	public event IntroLoadedHandler m_introLoaded;

	public event LevelLoadedHandler m_levelLoaded;

	public event LevelUnloadedHandler m_levelUnloaded;

	public event LevelPreLoadedHandler m_levelPreLoaded;

	public event LevelPreUnloadedHandler m_levelPreUnloaded;

	public event MetaDataReadyHandler m_metaDataReady;

	public event SimulationDataReadyHandler m_simulationDataReady;

	public LoadingAnimation LoadingAnimationComponent {
		get {
			return m_loadingAnimation;
		}
	}

	/// <summary>
	/// Creates the lock, queue and profilers before anything else can use them. It also adds a
	/// camera that culls every layer and clears to black at a very high depth. The metadata and
	/// unload events are wired here, so the wrappers exist from each level's metadata until that
	/// level is unloaded.
	/// </summary>
	private void Awake() {
		m_loadingLock = new object();
		m_loadingProfilerMain = new LoadingProfiler();
		m_loadingProfilerSimulation = new LoadingProfiler();
		m_loadingProfilerScenes = new LoadingProfiler();
		m_loadingProfilerCustomContent = new LoadingProfiler();
		m_loadingProfilerCustomAsset = new LoadingProfiler();
		m_mainThreadQueue = new Queue<IEnumerator>();
		m_stopWatch = new Stopwatch();
		Camera camera = base.gameObject.AddComponent<Camera>();
		camera.eventMask = 0;
		camera.backgroundColor = new Color(0f, 0f, 0f, 1f);
		camera.clearFlags = CameraClearFlags.SolidColor;
		camera.orthographic = true;
		camera.orthographicSize = 1f;
		camera.nearClipPlane = 1f;
		camera.farClipPlane = 100f;
		camera.cullingMask = 0;
		camera.renderingPath = RenderingPath.VertexLit;
		camera.useOcclusionCulling = false;
		camera.depth = 1000000f;
		m_loadingAnimation = base.gameObject.AddComponent<LoadingAnimation>();
		m_loadingAnimation.enabled = false;
		// Seven entries, matching the seven indices filled in LoadLevelCoroutine.
		m_supportsExpansion = new bool[7];
		m_metaDataReady += CreateRelay;
		m_levelUnloaded += ReleaseRelay;
	}

	/// <summary>
	/// Sets m_terminated under the lock and pulses, so a simulation thread blocked in
	/// WaitUntilEssentialScenesLoaded or WaitUntilRenderDataReady stops waiting and returns.
	/// </summary>
	private void OnDestroy() {
		ReleaseRelay();
		// Retries TryEnter in timeout-sized steps until the lock is held. This has the same effect
		// as a blocking enter, and the same pattern is used throughout.
		while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
		try {
			m_terminated = true;
			Monitor.PulseAll(m_loadingLock);
		} finally {
			Monitor.Exit(m_loadingLock);
		}
	}

	/// <summary>
	/// Runs on every m_metaDataReady event. The null checks keep existing wrappers, so repeated
	/// metadata events within one load do not create duplicates.
	/// </summary>
	private void CreateRelay() {
		if (m_LoadingWrapper == null) {
			m_LoadingWrapper = new LoadingWrapper(this);
		}
		if (m_AssetDataWrapper == null) {
			m_AssetDataWrapper = new AssetDataWrapper();
		}
	}

	/// <summary>
	/// Nulls each wrapper after releasing it, so a second call (for example OnDestroy after an
	/// unload) does nothing.
	/// </summary>
	private void ReleaseRelay() {
		if (m_LoadingWrapper != null) {
			m_LoadingWrapper.Release();
			m_LoadingWrapper = null;
		}
		if (m_AssetDataWrapper != null) {
			m_AssetDataWrapper.Release();
			m_AssetDataWrapper = null;
		}
	}

	/// <summary>
	/// When a level is loading or loaded, the engine's quit is cancelled and QuitApplication
	/// unloads simulation data first. Its coroutine clears both flags before calling
	/// Application.Quit, so the second quit is not cancelled here. At the main menu with neither
	/// flag set, the quit goes through at once.
	/// </summary>
	private void OnApplicationQuit() {
		m_loadingAnimation.enabled = true;
		if (m_currentlyLoading || m_loadingComplete) {
			QuitApplication();
			Application.CancelQuit();
		}
	}

	/// <summary>
	/// Runs queued main-thread actions within about 10 ms per frame. The head is peeked under the
	/// lock but stepped outside it, so the simulation thread can enqueue while an action runs.
	/// </summary>
	private void Update() {
		if (m_hasQueuedActions) {
			m_stopWatch.Reset();
			m_stopWatch.Start();
			do {
				while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
				IEnumerator action;
				try {
					action = m_mainThreadQueue.Peek();
				} finally {
					Monitor.Exit(m_loadingLock);
				}
				// The head always gets at least one step per frame, even if the budget is already
				// spent, so queued work keeps moving.
				bool moveNext = action.MoveNext();
				// For example, an enumerator that yields three times then ends returns true, true,
				// true, false. It is finished in one frame if 10 ms have not passed, and the next
				// action may start in the same frame.
				while (moveNext && m_stopWatch.ElapsedMilliseconds < 10) {
					moveNext = action.MoveNext();
				}
				// An unfinished action stays at the head and resumes next frame, holding back
				// every later action. This keeps, for example, LoadCustomContent ahead of
				// EssentialScenesLoaded.
				if (!moveNext) {
					while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
					try {
						m_mainThreadQueue.Dequeue();
						// Recomputed under the same lock as Enqueue, so a concurrent
						// QueueLoadingAction is never lost. It either adds to the count first or
						// sets the flag true afterwards.
						m_hasQueuedActions = (m_mainThreadQueue.Count > 0);
					} finally {
						Monitor.Exit(m_loadingLock);
					}
				}
			} while (m_hasQueuedActions && m_stopWatch.ElapsedMilliseconds < 10);
			m_stopWatch.Stop();
		}
	}

	/// <summary>
	/// The bar shows the smaller half, so it moves only as fast as the slower side. For example,
	/// scene 0.5 and simulation 0.3 shows 0.3.
	/// </summary>
	public void SetSceneProgress(float progress) {
		while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
		try {
			m_sceneProgress = progress;
			m_loadingAnimation.LoadingProgress = Mathf.Min(m_sceneProgress, m_simulationProgress);
		} finally {
			Monitor.Exit(m_loadingLock);
		}
	}

	/// <summary>
	/// Starts one frame later, loads the loading-animation scene once, then shows the first intro
	/// (replacing all scenes) and the second intro. It then waits for DLC state and legal documents
	/// and loads the main menu additively. Finally it queues LoadIntroComplete so the completion
	/// runs in queue order on Update.
	/// </summary>
	private IEnumerator LoadIntroCoroutine() {
		yield return 0;
		string introScene = "IntroScreen";
		string introScene2 = "IntroScreen2";
		string menuScene = "MainMenu";
		if (!m_loadingAnimation.AnimationLoaded) {
			m_loadingProfilerScenes.BeginLoading("LoadingAnimation");
			yield return SceneManager.LoadSceneAsync("LoadingAnimation", LoadSceneMode.Additive);
			m_loadingProfilerScenes.EndLoading();
		}
		// The clock starts before the intro scene loads, so load time counts toward the 4-second
		// minimum. Skipping fades the image and ends the wait early.
		float logoStartTime = Time.realtimeSinceStartup;
		if (!string.IsNullOrEmpty(introScene)) {
			m_loadingProfilerScenes.BeginLoading(introScene);
			yield return SceneManager.LoadSceneAsync(introScene, LoadSceneMode.Single);
			m_loadingProfilerScenes.EndLoading();
		}
		while (Time.realtimeSinceStartup - logoStartTime < 4f) {
			if (m_loadingAnimation.AnimationSkipped) {
				m_loadingAnimation.FadeImage();
				break;
			}
			yield return 0;
		}
		float logoStartTime2 = Time.realtimeSinceStartup;
		if (!string.IsNullOrEmpty(introScene2)) {
			m_loadingProfilerScenes.BeginLoading(introScene2);
			yield return SceneManager.LoadSceneAsync(introScene2, LoadSceneMode.Additive);
			m_loadingProfilerScenes.EndLoading();
		}
		while (Time.realtimeSinceStartup - logoStartTime2 < 1f) {
			yield return 0;
		}
		while (!PlatformService.IsDLCStateReady()) {
			// The limit is compared with time since application start, not since this wait began.
			// If startup has already passed 20 seconds, each wait ends after its first check.
			if (Time.realtimeSinceStartup > 20f) {
				break;
			}
			yield return 0;
		}
		while (!Singleton<PopsManager>.instance.LegalDocumentsReady) {
			if (Time.realtimeSinceStartup > 20f) {
				break;
			}
			yield return 0;
		}
		if (!string.IsNullOrEmpty(menuScene)) {
			m_loadingProfilerScenes.BeginLoading(menuScene);
			yield return SceneManager.LoadSceneAsync(menuScene, LoadSceneMode.Additive);
			m_loadingProfilerScenes.EndLoading();
		}
		// Still measured from logoStartTime2, so the earlier 1-second wait and the menu load count
		// toward these 4 seconds.
		while (Time.realtimeSinceStartup - logoStartTime2 < 4f) {
			if (m_loadingAnimation.AnimationSkipped) {
				m_loadingAnimation.FadeImage();
				break;
			}
			yield return 0;
		}
		QueueLoadingAction(LoadIntroComplete());
	}

	/// <summary>
	/// Returns null and changes nothing while another load is running or the application is
	/// quitting. Otherwise it resets the load flags and profilers before starting the intro
	/// coroutine.
	/// </summary>
	public Coroutine LoadIntro() {
		if (!m_currentlyLoading && !m_applicationQuitting) {
			if (m_LoadingWrapper != null) {
				m_LoadingWrapper.OnLevelUnloading();
			}
			m_loadingAnimation.enabled = true;
			m_currentlyLoading = true;
			m_metaDataLoaded = false;
			m_simulationDataLoaded = false;
			m_loadingComplete = false;
			m_brokenAssets = string.Empty;
			m_loadingProfilerMain.Reset();
			m_loadingProfilerSimulation.Reset();
			m_loadingProfilerScenes.Reset();
			return StartCoroutine(LoadIntroCoroutine());
		}
		return null;
	}

	public Coroutine LoadLevel(Package.Asset asset, string playerScene, string uiScene) {
		return LoadLevel(asset, playerScene, uiScene, null, false);
	}

	public Coroutine LoadLevel(string filename, string playerScene, string uiScene) {
		return LoadLevel(filename, playerScene, uiScene, null);
	}

	/// <summary>
	/// An empty or null filename gives a null asset, which LoadSimulationData treats as a new game
	/// with fresh metadata. A path is wrapped as a Data asset with an empty package name.
	/// </summary>
	public Coroutine LoadLevel(string filename, string playerScene, string uiScene, SimulationMetaData ngs) {
		Package.Asset asset = (!string.IsNullOrEmpty(filename)) ?
			new Package.Asset(string.Empty, filename, Package.AssetType.Data, false) : null;

		return LoadLevel(asset, playerScene, uiScene, ngs, false);
	}

	/// <summary>
	/// Clears every readiness flag and both progress halves before the coroutine starts. This makes
	/// the simulation thread's waits block until this load's scenes set them again. Returns null
	/// when busy or quitting.
	/// </summary>
	public Coroutine LoadLevel(Package.Asset asset, string playerScene, string uiScene, SimulationMetaData ngs, bool forceEnvironmentReload = false) {
		if (!m_currentlyLoading && !m_applicationQuitting) {
			if (m_LoadingWrapper != null) {
				m_LoadingWrapper.OnLevelUnloading();
			}
			m_loadingAnimation.enabled = true;
			m_currentlyLoading = true;
			m_metaDataLoaded = false;
			m_simulationDataLoaded = false;
			m_loadingComplete = false;
			m_renderDataReady = false;
			m_essentialScenesLoaded = false;
			m_brokenAssets = string.Empty;
			m_sceneProgress = 0f;
			m_simulationProgress = 0f;
			m_loadingProfilerMain.Reset();
			m_loadingProfilerSimulation.Reset();
			m_loadingProfilerScenes.Reset();
			return StartCoroutine(LoadLevelCoroutine(asset, playerScene, uiScene, ngs, forceEnvironmentReload));
		}
		return null;
	}

	/// <summary>
	/// Allowed only once simulation data has loaded. It does not touch the loading flags or the
	/// animation, and the returned coroutine ends when the save task completes or fails.
	/// </summary>
	public Coroutine SaveLevel(string filename) {
		if (m_simulationDataLoaded && !m_applicationQuitting) {
			m_loadingProfilerMain.Reset();
			m_loadingProfilerSimulation.Reset();
			m_loadingProfilerScenes.Reset();
			return StartCoroutine(SaveLevelCoroutine(filename));
		}
		return null;
	}

	/// <summary>
	/// Stops autosave before unloading, so no save fires while the level is being torn down.
	/// </summary>
	public Coroutine UnloadLevel() {
		if (!m_currentlyLoading && !m_applicationQuitting) {
			if (m_LoadingWrapper != null) {
				m_LoadingWrapper.OnLevelUnloading();
			}
			m_loadingAnimation.enabled = true;
			m_currentlyLoading = true;
			m_metaDataLoaded = false;
			m_simulationDataLoaded = false;
			m_loadingComplete = false;
			m_brokenAssets = string.Empty;
			autoSaveTimer.Stop();
			m_loadingProfilerMain.Reset();
			m_loadingProfilerSimulation.Reset();
			m_loadingProfilerScenes.Reset();
			return StartCoroutine(UnloadLevelCoroutine());
		}
		return null;
	}

	/// <summary>
	/// The event is raised inside a profiler section, and only when it has subscribers.
	/// </summary>
	private void PreLoadLevel() {
		if (m_levelPreLoaded != null) {
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("LevelPreLoaded");
			m_levelPreLoaded();
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}

	private void PreUnloadLevel() {
		if (m_levelPreUnloaded != null) {
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("LevelPreUnloaded");
			m_levelPreUnloaded();
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}

	/// <summary>
	/// The scene name is the environment plus "Loading". When the DLC check passes, each call flips
	/// the stored index between 0 and 1 and appends "2" for index 1. For example, stored 0 gives 1
	/// and "SunnyLoading2", and stored 1 wraps to 0 and gives "SunnyLoading". Every call writes the
	/// setting.
	/// </summary>
	private string GetLoadingScene() {
		string result = Singleton<SimulationManager>.instance.m_metaData.m_environment + "Loading";
		if (DLC(369150u)) {
			int num = m_LoadingImageIndex.value + 1;
			if (num >= 2) {
				num = 0;
			}
			m_LoadingImageIndex.value = num;
			if (num != 0) {
				result += (num + 1).ToString();
			}
		}
		return result;
	}

	/// <summary>
	/// Casts the numeric id to SteamHelper's DLC enum for the ownership check.
	/// </summary>
	private bool DLC(uint id) {
		return SteamHelper.IsDLCOwned((SteamHelper.DLC)id);
	}

	/// <summary>
	/// Reads a saved flag from the user game state, defaulting to false, through a new SavedBool on
	/// each call.
	/// </summary>
	private bool LoginUsed() {
		SavedBool savedBool = new SavedBool(Settings.pdxLoginUsed, Settings.userGameState, false);
		return savedBool.value;
	}

	private bool APP(uint id) {
		return SteamHelper.IsAppOwned(id);
	}

	/// <summary>
	/// Scene loading here runs in parallel with LoadSimulationData on the simulation thread. Prefab
	/// scenes are reused when the environment and theme match; otherwise everything is reloaded
	/// with weighted progress. Readiness actions are queued, and the coroutine waits for the task
	/// before queuing LoadLevelComplete.
	/// </summary>
	private IEnumerator LoadLevelCoroutine(Package.Asset asset, string playerScene, string uiScene, SimulationMetaData ngs, bool forceEnvironmentReload) {
		yield return 0;
		SetSceneProgress(0f);
		PreLoadLevel();
		// The task runs on the simulation thread. LoadSaveStatus exposes it to other code while it
		// runs.
		AsyncTask task = Singleton<SimulationManager>.instance.AddAction("Loading", LoadSimulationData(asset, ngs));
		LoadSaveStatus.activeTask = task;
		if (!m_loadingAnimation.AnimationLoaded) {
			m_loadingProfilerScenes.BeginLoading("LoadingAnimation");
			yield return SceneManager.LoadSceneAsync("LoadingAnimation", LoadSceneMode.Additive);
			m_loadingProfilerScenes.EndLoading();
		}
		// With scenes already loaded, the metadata is needed to decide whether they can be reused.
		// The coroutine waits for it, or for the task to end.
		if (m_loadedEnvironment != null) {
			while (!m_metaDataLoaded && !task.completedOrFailed) {
				yield return 0;
			}
			// If the task ended before creating metadata, Sunny defaults merged with ngs stand in,
			// so the code below always has metadata to read.
			if (Singleton<SimulationManager>.instance.m_metaData == null) {
				Singleton<SimulationManager>.instance.m_metaData = new SimulationMetaData();
				Singleton<SimulationManager>.instance.m_metaData.m_environment = "Sunny";
				Singleton<SimulationManager>.instance.m_metaData.Merge(ngs);
			}
			// When the reuse check below fails, MetaDataLoaded runs again on the full path. Its
			// effects, and CreateRelay's null checks, tolerate that repeat.
			MetaDataLoaded();
			string mapthemeName = (Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData != null) ? Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData.name : null;
			// When reusing, both readiness actions are queued at once so the simulation thread can
			// bind against the existing prefabs. Otherwise the prefabs are destroyed and the
			// loaded names cleared, which forces the full path below.
			if (Singleton<SimulationManager>.instance.m_metaData.m_environment == m_loadedEnvironment && mapthemeName == m_loadedMapTheme && !forceEnvironmentReload) {
				QueueLoadingAction(EssentialScenesLoaded());
				QueueLoadingAction(RenderDataReady());
			} else {
				DestroyAllPrefabs();
				m_loadedEnvironment = null;
				m_loadedMapTheme = null;
			}
		}
		if (m_loadedEnvironment == null) {
			if (!string.IsNullOrEmpty(playerScene)) {
				m_loadingProfilerScenes.BeginLoading(playerScene);
				// Single mode replaces every loaded scene, including the previous level's. This
				// load covers progress 0 to 0.1.
				AsyncOperation op = SceneManager.LoadSceneAsync(playerScene, LoadSceneMode.Single);
				while (!op.isDone) {
					SetSceneProgress(op.progress * 0.1f);
					yield return 0;
				}
				m_loadingProfilerScenes.EndLoading();
			}
			while (!m_metaDataLoaded && !task.completedOrFailed) {
				yield return 0;
			}
			if (Singleton<SimulationManager>.instance.m_metaData == null) {
				Singleton<SimulationManager>.instance.m_metaData = new SimulationMetaData();
				Singleton<SimulationManager>.instance.m_metaData.m_environment = "Sunny";
				Singleton<SimulationManager>.instance.m_metaData.Merge(ngs);
			}
			MetaDataLoaded();
			// These flags are refreshed only on this full path. A reused load keeps the values
			// from the load that built the scenes.
			m_supportsExpansion[0] = DLC(369150u);
			m_supportsExpansion[1] = DLC(420610u);
			m_supportsExpansion[2] = DLC(515191u);
			m_supportsExpansion[3] = DLC(547502u);
			m_supportsExpansion[4] = DLC(614580u);
			m_supportsExpansion[5] = DLC(715191u);
			m_supportsExpansion[6] = DLC(715194u);
			// The Winter environment depends on m_supportsExpansion[1]. Without it, the metadata
			// environment is rewritten to Sunny before any scene names are built from it.
			bool isWinter = Singleton<SimulationManager>.instance.m_metaData.m_environment == "Winter";
			if (isWinter && !m_supportsExpansion[1]) {
				Singleton<SimulationManager>.instance.m_metaData.m_environment = "Sunny";
				isWinter = false;
			}
			string loadingScene = GetLoadingScene();
			if (!string.IsNullOrEmpty(loadingScene)) {
				m_loadingProfilerScenes.BeginLoading(loadingScene);
				AsyncOperation op = SceneManager.LoadSceneAsync(loadingScene, LoadSceneMode.Additive);
				while (!op.isDone) {
					// The loading scene covers progress 0.1 to 0.11.
					SetSceneProgress(0.1f + op.progress * 0.01f);
					yield return 0;
				}
				m_loadingProfilerScenes.EndLoading();
			}
			// Each entry pairs a prefab scene with a weight. The weights only matter relative to
			// their total, which spreads 0.62 of the bar across this list.
			FastList<KeyValuePair<string, float>> prefabScenes = new FastList<KeyValuePair<string, float>>();

			prefabScenes.Add(new KeyValuePair<string, float>(Singleton<SimulationManager>.instance.m_metaData.m_environment + "Prefabs", 1.27f));
			if (LoginUsed()) {
				prefabScenes.Add(new KeyValuePair<string, float>(isWinter ? "WinterLoginPackPrefabs" : "LoginPackPrefabs", 0.01f));
			}
			prefabScenes.Add(new KeyValuePair<string, float>(isWinter ? "WinterPreorderPackPrefabs" : "PreorderPackPrefabs", 0.02f));
			prefabScenes.Add(new KeyValuePair<string, float>(isWinter ? "WinterSignupPackPrefabs" : "SignupPackPrefabs", 0.01f));
			if (DLC(346791u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("DeluxePackPrefabs", 0.02f));
			}
			if(APP(238370u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("MagickaPackPrefabs", 0.01f));
			}
			if (m_supportsExpansion[0]) {
				prefabScenes.Add(new KeyValuePair<string, float>(isWinter ? "WinterExpansion1Prefabs" : "Expansion1Prefabs", 0.17f));
			}
			if (m_supportsExpansion[1]) {
				prefabScenes.Add(new KeyValuePair<string, float>("Expansion2Prefabs", 0.04f));
			}
			if (m_supportsExpansion[2]) {
				prefabScenes.Add(new KeyValuePair<string, float>("Expansion3Prefabs", 0.04f));
			}
			if (m_supportsExpansion[3]) {
				prefabScenes.Add(new KeyValuePair<string, float>("Expansion4Prefabs", 0.04f));
			}
			if (m_supportsExpansion[4]) {
				prefabScenes.Add(new KeyValuePair<string, float>(isWinter ? "WinterExpansion5Prefabs" : "Expansion5Prefabs", 0.2f));
			}
			if (m_supportsExpansion[5]) {
				prefabScenes.Add(new KeyValuePair<string, float>(Singleton<SimulationManager>.instance.m_metaData.m_environment + "Expansion6Prefabs", 0.1f));
			}
			if (m_supportsExpansion[6]) {
				prefabScenes.Add(new KeyValuePair<string, float>(isWinter ? "WinterExpansion7Prefabs" : "Expansion7Prefabs", 0.1f));
			}
			if (DLC(456200u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("FootballPrefabs", 0.01f));
			}
			if (DLC(525940u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Football2Prefabs", 0.01f));
			}
			if (DLC(526610u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Football3Prefabs", 0.01f));
			}
			if (DLC(526611u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Football4Prefabs", 0.01f));
			}
			if (DLC(526612u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Football5Prefabs", 0.01f));
			}
			if (DLC(547501u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Station1Prefabs", 0.01f));
			}
			if (DLC(614582u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Station2Prefabs", 0.01f));
			}
			if (DLC(715193u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Station3Prefabs", 0.01f));
			}
			if (DLC(815380u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Station4Prefabs", 0.01f));
			}
			if (DLC(944070u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("Station5Prefabs", 0.01f));
			}
			if (DLC(614581u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("FestivalPrefabs", 0.01f));
			}
			if (DLC(715192u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("ChristmasPrefabs", 0.01f));
			}
			if (DLC(515190u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("ModderPack1Prefabs", 0.03f));
			}
			if (DLC(547500u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("ModderPack2Prefabs", 0.03f));
			}
			if (DLC(715190u)) {
				// This pack's scene is added only when its style asset is also present and
				// enabled, matching the style built in LoadCustomContent.
				Package.Asset modderPack3 = PackageManager.FindAssetByName("System." + DistrictStyle.kEuropeanSuburbiaStyleName);
				if (modderPack3 != null && modderPack3.isEnabled) {
					prefabScenes.Add(new KeyValuePair<string, float>("ModderPack3Prefabs", 0.03f));
				}
			}
			if (DLC(563850u)) {
				prefabScenes.Add(new KeyValuePair<string, float>("ChinaPackPrefabs", 0.02f));
			}
			// The European style scenes depend on that style asset being enabled. A Europe
			// environment gets the normal set and other environments get the style set.
			Package.Asset europeanStyles = PackageManager.FindAssetByName("System." + DistrictStyle.kEuropeanStyleName);
			if (europeanStyles != null && europeanStyles.isEnabled) {
				if (Singleton<SimulationManager>.instance.m_metaData.m_environment.Equals("Europe")) {
					prefabScenes.Add(new KeyValuePair<string, float>("EuropeNormalPrefabs", 0.13f));
				} else {
					prefabScenes.Add(new KeyValuePair<string, float>("EuropeStylePrefabs", 0.1f));
				}
			}
			// Example: with only base 1.27, preorder 0.02 and signup 0.01, the total is 1.30.
			// Halfway through the first scene, progress is 0.11 + (0 + 0.5 * 1.27) / 1.30 * 0.62,
			// which is about 0.413.
			float totalProgress = 0f;
			for (int i = 0; i < prefabScenes.m_size; i++) {
				totalProgress += prefabScenes.m_buffer[i].Value;
			}
			float currentProgress = 0f;
			for (int i = 0; i < prefabScenes.m_size; i++) {
				string prefabsScene = prefabScenes.m_buffer[i].Key;
				float progress = prefabScenes.m_buffer[i].Value;
				m_loadingProfilerScenes.BeginLoading(prefabsScene);
				AsyncOperation op = SceneManager.LoadSceneAsync(prefabsScene, LoadSceneMode.Additive);
				while (!op.isDone) {
					SetSceneProgress(0.11f + (currentProgress + op.progress * progress) / totalProgress * 0.62f);
					yield return 0;
				}
				m_loadingProfilerScenes.EndLoading();
				// Adding this scene's full weight after it finishes makes the next scene start
				// where this one ended. The last scene reaches 0.73.
				currentProgress += progress;
			}
			// LoadCustomContent is queued before EssentialScenesLoaded, and the queue finishes
			// each action in order. This means the simulation thread binds prefabs only after
			// custom assets are initialized. The two RenderManager calls run here at once, while
			// queued actions wait for Update.
			QueueLoadingAction(LoadCustomContent());
			RenderManager.Managers_CheckReferences();
			QueueLoadingAction(EssentialScenesLoaded());
			RenderManager.Managers_InitRenderData();
			QueueLoadingAction(RenderDataReady());
			// The properties scene covers 0.73 to 0.79, and the UI scene covers 0.79 to 0.99.
			string propertiesScene = Singleton<SimulationManager>.instance.m_metaData.m_environment + "Properties";
			if (!string.IsNullOrEmpty(propertiesScene)) {
				m_loadingProfilerScenes.BeginLoading(propertiesScene);
				AsyncOperation op = SceneManager.LoadSceneAsync(propertiesScene, LoadSceneMode.Additive);
				while (!op.isDone) {
					SetSceneProgress(0.73f + op.progress * 0.06f);
					yield return 0;
				}
				m_loadingProfilerScenes.EndLoading();
			}
			// UI SCENE
			if (!string.IsNullOrEmpty(uiScene)) {
				m_loadingProfilerScenes.BeginLoading(uiScene);
				AsyncOperation op = SceneManager.LoadSceneAsync(uiScene, LoadSceneMode.Additive);
				while (!op.isDone) {
					SetSceneProgress(0.79f + op.progress * 0.2f);
					yield return 0;
				}
				m_loadingProfilerScenes.EndLoading();
			}
			// Recorded only after every scene has loaded, so the next load's reuse check compares
			// against a complete set.
			m_loadedEnvironment = Singleton<SimulationManager>.instance.m_metaData.m_environment;
			m_loadedMapTheme = ((Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData != null) ? Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData.name : null);
		} else {
			// On the reuse path, only a fresh loading scene is added; the prefab scenes stay as
			// they are.
			string loadingScene = GetLoadingScene();
			if (!string.IsNullOrEmpty(loadingScene)) {
				m_loadingProfilerScenes.BeginLoading(loadingScene);
				yield return SceneManager.LoadSceneAsync(loadingScene, LoadSceneMode.Additive);
				m_loadingProfilerScenes.EndLoading();
			}
		}
		// Scene work is done, so from here the bar tracks simulation progress alone.
		SetSceneProgress(1f);
		while (!task.completedOrFailed) {
			yield return 0;
		}
		// If the task failed before metadata existed, this stays false, and SaveLevel refuses to
		// run.
		m_simulationDataLoaded = m_metaDataLoaded;
		if (m_simulationDataReady != null) {
			m_simulationDataReady();
		}
		// Undefined is used when no ngs was passed. LoadSimulationData chooses its update path the
		// same way.
		SimulationManager.UpdateMode mode = SimulationManager.UpdateMode.Undefined;
		if (ngs != null) {
			mode = ngs.m_updateMode;
		}
		// Queued behind any earlier actions, so the completion runs only after custom content and
		// the readiness actions have finished.
		QueueLoadingAction(LoadLevelComplete(mode));
		if (Singleton<PopsManager>.exists) {
			Singleton<PopsManager>.instance.Playthrough(mode, Singleton<SimulationManager>.instance.m_metaData.m_MapName);
			Singleton<PopsManager>.instance.DayNightCycleManaged();
			Singleton<PopsManager>.instance.DisasterProbabilityManaged(true);
			if (mode == SimulationManager.UpdateMode.NewGameFromScenario) {
				// The scenario's required DLC is looked up from the asset's full name and passed
				// along with its published file id.
				SteamHelper.DLC requiredDLC = NewScenarioGamePanel.GetRequiredDLC(asset.fullName);
				Singleton<PopsManager>.instance.ScenarioStart(Singleton<SimulationManager>.instance.m_metaData.m_ScenarioName, requiredDLC != SteamHelper.DLC.None, asset.package.GetPublishedFileID(), requiredDLC);
			}
		}
	}

	/// <summary>
	/// The serialization runs on the simulation thread. This coroutine only waits until that task
	/// completes or fails.
	/// </summary>
	private IEnumerator SaveLevelCoroutine(string filename) {
		yield return 0;
		AsyncTask task = Singleton<SimulationManager>.instance.AddAction("Saving", SaveSimulationData(filename));
		LoadSaveStatus.activeTask = task;
		while (!task.completedOrFailed) {
			yield return 0;
		}
	}

	/// <summary>
	/// Raises pre-unload, waits for the simulation thread to settle, then destroys prefabs and
	/// clears the loaded-scene state so the next LoadLevel takes the full path. Plugin and locale
	/// overrides set by MetaDataLoaded are reset. The main menu replaces all scenes before the
	/// completion is queued.
	/// </summary>
	private IEnumerator UnloadLevelCoroutine() {
		yield return 0;
		PreUnloadLevel();
		string menuScene = "MainMenu";
		AsyncTask task = Singleton<SimulationManager>.instance.AddAction("Unloading", UnloadSimulationData());
		if (!m_loadingAnimation.AnimationLoaded) {
			m_loadingProfilerScenes.BeginLoading("LoadingAnimation");
			yield return SceneManager.LoadSceneAsync("LoadingAnimation", LoadSceneMode.Additive);
			m_loadingProfilerScenes.EndLoading();
		}
		while (!task.completedOrFailed) {
			yield return 0;
		}
		DestroyAllPrefabs();
		m_renderDataReady = false;
		m_essentialScenesLoaded = false;
		m_loadedEnvironment = null;
		m_loadedMapTheme = null;
		foreach (PluginManager.PluginInfo current in Singleton<PluginManager>.instance.GetPluginsInfo()) {
			current.overrideState = PluginManager.OverrideState.Unchanged;
		}
		Locale.LocaleOverride = null;
		if (!string.IsNullOrEmpty(menuScene)) {
			m_loadingProfilerScenes.BeginLoading(menuScene);
			yield return SceneManager.LoadSceneAsync(menuScene, LoadSceneMode.Single);
			m_loadingProfilerScenes.EndLoading();
		}
		QueueLoadingAction(UnloadLevelComplete());
	}

	/// <summary>
	/// Destroys the same eleven prefab collections that LoadSimulationData binds. A new prefab type
	/// needs adding to both lists.
	/// </summary>
	private void DestroyAllPrefabs() {
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("DestroyPrefabs");
		PrefabCollection<NetInfo>.DestroyAll();
		PrefabCollection<BuildingInfo>.DestroyAll();
		PrefabCollection<PropInfo>.DestroyAll();
		PrefabCollection<TreeInfo>.DestroyAll();
		PrefabCollection<TransportInfo>.DestroyAll();
		PrefabCollection<VehicleInfo>.DestroyAll();
		PrefabCollection<CitizenInfo>.DestroyAll();
		PrefabCollection<EventInfo>.DestroyAll();
		PrefabCollection<DisasterInfo>.DestroyAll();
		PrefabCollection<RadioContentInfo>.DestroyAll();
		PrefabCollection<RadioChannelInfo>.DestroyAll();
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
	}

	/// <summary>
	/// m_applicationQuitting also makes LoadIntro, LoadLevel, UnloadLevel and SaveLevel return
	/// null, so no new work starts while quitting.
	/// </summary>
	public Coroutine QuitApplication() {
		if (!m_applicationQuitting) {
			if (m_LoadingWrapper != null) {
				m_LoadingWrapper.OnLevelUnloading();
			}
			m_loadingAnimation.enabled = true;
			m_applicationQuitting = true;
			return StartCoroutine(QuitApplicationCoroutine());
		}
		return null;
	}

	/// <summary>
	/// Clearing m_currentlyLoading and m_loadingComplete before Application.Quit lets
	/// OnApplicationQuit allow this quit instead of cancelling it again.
	/// </summary>
	private IEnumerator QuitApplicationCoroutine() {
		yield return 0;
		autoSaveTimer.Stop();
		CODebugBase<LogChannel>.Log(LogChannel.Core, "Waiting for simulation to quit...");
		AsyncTask task = Singleton<SimulationManager>.instance.AddAction("Unloading", UnloadSimulationData());
		while (!task.completedOrFailed) {
			yield return 0;
		}
		m_currentlyLoading = false;
		m_loadingComplete = false;
		m_applicationQuitting = false;
		Application.Quit();
	}

	/// <summary>
	/// Does nothing for a null object, which is what GameObject.Find returns when the scene lacks
	/// it. Inactive children are included. When spawnNormally is false, the buildings are flagged
	/// so they appear only through the style.
	/// </summary>
	private void AddChildrenToBuiltinStyle(GameObject obj, DistrictStyle style, bool spawnNormally) {
		if (obj == null || style == null) {
			return;
		}
		BuildingCollection[] componentsInChildren = obj.GetComponentsInChildren<BuildingCollection>(true);
		for (int i = 0; i < componentsInChildren.Length; i++) {
			BuildingInfo[] prefabs = componentsInChildren[i].m_prefabs;
			for (int j = 0; j < prefabs.Length; j++) {
				style.Add(prefabs[j]);
				prefabs[j].m_dontSpawnNormally = !spawnNormally;
			}
		}
	}

	/// <summary>
	/// Runs as a queued main-thread action in four steps. It collects built-in and user district
	/// styles, sorts enabled custom asset metadata into seven passes by type, and instantiates each
	/// pass in order. Finally it builds the user styles from the loaded buildings and publishes all
	/// styles to DistrictManager. Yields every 20 items let Update spread the work across frames.
	/// </summary>
	private IEnumerator LoadCustomContent() {
		m_loadingProfilerMain.BeginLoading("LoadCustomContent");
		int buildingsCount = 0;
		int propsCount = 0;
		int treeCount = 0;
		int vehicleCount = 0;
		int citizenCount = 0;
		int netCount = 0;
		m_loadingProfilerCustomContent.Reset();
		m_loadingProfilerCustomAsset.Reset();
		m_loadingProfilerCustomContent.BeginLoading("District Styles");
		// The per-asset profiler is paused while styles are scanned and resumed before assets
		// load.
		m_loadingProfilerCustomAsset.PauseLoading();
		List<DistrictStyle> styles = new List<DistrictStyle>();
		HashSet<string> styleBuildings = new HashSet<string>();
		FastList<DistrictStyleMetaData> cachedStyles = new FastList<DistrictStyleMetaData>();
		FastList<Package> cachedStylePackages = new FastList<Package>();
		Package.Asset europeanStyles = PackageManager.FindAssetByName("System." + DistrictStyle.kEuropeanStyleName);
		if (europeanStyles != null && europeanStyles.isEnabled) {
			DistrictStyle europeanStyle = new DistrictStyle(DistrictStyle.kEuropeanStyleName, true);
			GameObject europeanStyleNew = GameObject.Find("European Style new");
			AddChildrenToBuiltinStyle(europeanStyleNew, europeanStyle, false);
			europeanStyleNew = GameObject.Find("European Style others");
			AddChildrenToBuiltinStyle(europeanStyleNew, europeanStyle, true);
			styles.Add(europeanStyle);
		}
		if (DLC(715190u)) {
			Package.Asset modderPack3 = PackageManager.FindAssetByName("System." + DistrictStyle.kEuropeanSuburbiaStyleName);
			if (modderPack3 != null && modderPack3.isEnabled) {
				DistrictStyle europeanSuburbiaStyle = new DistrictStyle(DistrictStyle.kEuropeanSuburbiaStyleName, true);
				GameObject europeanSuburbiaStyleNew = GameObject.Find("Modder Pack 3");
				AddChildrenToBuiltinStyle(europeanSuburbiaStyleNew, europeanSuburbiaStyle, false);
				styles.Add(europeanSuburbiaStyle);
			}
		}
		// Only non-built-in user styles are cached. Their asset names go into styleBuildings so
		// that disabled assets a style needs still load in the passes below.
		foreach (Package.Asset current2 in PackageManager.FilterAssets(UserAssetType.DistrictStyleMetaData)) {
			try {
				if (current2 != null && current2.isEnabled) {
					DistrictStyleMetaData districtStyleMetaData = current2.Instantiate<DistrictStyleMetaData>();
					if (districtStyleMetaData != null && districtStyleMetaData.builtin == false) {
						cachedStyles.Add(districtStyleMetaData);
						cachedStylePackages.Add(current2.package);
						if (districtStyleMetaData.assets != null) {
							string[] assets = districtStyleMetaData.assets;
							for (int i = 0; i < assets.Length; i++) {
								string item = assets[i];
								styleBuildings.Add(item);
							}
						}
					}
				}
			} catch (Exception ex) {
				CODebugBase<LogChannel>.Warn(LogChannel.Modding, ex.GetType() + ": Loading custom district style failed[" + current2 + "]\n" + ex.Message);
			}
		}
		m_loadingProfilerCustomAsset.ContinueLoading();
		m_loadingProfilerCustomContent.EndLoading();
		List<CustomAssetMetaData>[] assetLoadQueue = new List<CustomAssetMetaData>[kCustomAssetLoadOrderLevels];
		for (int i = 0; i < kCustomAssetLoadOrderLevels; i++) {
			assetLoadQueue[i] = new List<CustomAssetMetaData>();
		}
		SteamHelper.DLC_BitMask ownedMask = SteamHelper.GetOwnedDLCMask();
		m_loadingProfilerCustomContent.BeginLoading("Calculating asset load order");
		foreach (Package.Asset current3 in PackageManager.FilterAssets(UserAssetType.CustomAssetMetaData)) {
			try {
				// An asset loads if it is enabled or named by a cached style. A disabled building
				// loaded this way is later flagged not to spawn normally, so it is reached only
				// through its style.
				if (current3 != null && (current3.isEnabled || styleBuildings.Contains(current3.fullName))) {
					CustomAssetMetaData customAssetMetaData = current3.Instantiate<CustomAssetMetaData>();
					if (customAssetMetaData == null) {
						continue;
					}
					SteamHelper.DLC_BitMask assetDLCMask = AssetImporterAssetTemplate.GetAssetDLCMask(customAssetMetaData);
					// Any DLC bit the asset needs that is missing from the owned mask skips the
					// asset.
					if ((assetDLCMask & (~ownedMask)) != 0) {
						continue;
					}
					// Pass order is: prop variations and citizens; props, trees and trailers;
					// pillars; road elevations; roads; sub-buildings; then every other type. Each
					// pass finishes before the next starts, so lower passes are initialized when
					// higher ones load.
					if (customAssetMetaData.type == CustomAssetMetaData.Type.PropVariation || customAssetMetaData.type == CustomAssetMetaData.Type.Citizen) {
						assetLoadQueue[0].Add(customAssetMetaData);
					} else if (customAssetMetaData.type == CustomAssetMetaData.Type.Prop || customAssetMetaData.type == CustomAssetMetaData.Type.Tree || customAssetMetaData.type == CustomAssetMetaData.Type.Trailer) {
						assetLoadQueue[1].Add(customAssetMetaData);
					} else if (customAssetMetaData.type == CustomAssetMetaData.Type.Pillar) {
						assetLoadQueue[2].Add(customAssetMetaData);
					} else if (customAssetMetaData.type == CustomAssetMetaData.Type.RoadElevation) {
						assetLoadQueue[3].Add(customAssetMetaData);
					} else if (customAssetMetaData.type == CustomAssetMetaData.Type.Road) {
						assetLoadQueue[4].Add(customAssetMetaData);
					} else if (customAssetMetaData.type == CustomAssetMetaData.Type.SubBuilding) {
						assetLoadQueue[5].Add(customAssetMetaData);
					} else {
						assetLoadQueue[6].Add(customAssetMetaData);
					}
				}
			} catch (Exception ex2) {
				CODebugBase<LogChannel>.Warn(LogChannel.Modding, ex2.GetType() + ": Loading custom asset failed: [" + current3 + "]\n" + ex2.Message);
			}
		}
		m_loadingProfilerCustomContent.EndLoading();
		for (int i = 0; i < kCustomAssetLoadOrderLevels; i++) {
			m_loadingProfilerCustomContent.BeginLoading("Loading Custom Assets Pass " + i);
			int count = assetLoadQueue[i].Count;
			for (int j = 0; j < count; j++) {
				// The yield also happens at j = 0, so every non-empty pass starts on a fresh step.
				if (j % 20 == 0) {
					yield return null;
				}
				CustomAssetMetaData metaData = assetLoadQueue[i][j];
				try {
					m_loadingProfilerCustomAsset.BeginLoading(metaData.assetRef.fullName);
					CODebugBase<LogChannel>.Log(LogChannel.Modding, "Loading custom asset " + metaData.assetRef.name + " from " + metaData.assetRef.package.packageName);
					GameObject gameObject = metaData.assetRef.Instantiate<GameObject>();
					// Names get the package name as a prefix. For pillars and elevations, the
					// stored name is first stripped by PackageHelper.StripName.
					if (metaData.type == CustomAssetMetaData.Type.RoadElevation || metaData.type == CustomAssetMetaData.Type.Pillar) {
						gameObject.name = metaData.assetRef.package.packageName + "." + PackageHelper.StripName(gameObject.name);
					} else {
						gameObject.name = metaData.assetRef.package.packageName + "." + gameObject.name;
					}
					gameObject.SetActive(false);
					PrefabInfo component = gameObject.GetComponent<PrefabInfo>();
					component.m_isCustomContent = true;
					// The tooltip atlas is switched only when the asset's own atlas actually holds
					// the tooltip sprite.
					if (component.m_Atlas != null && component.m_InfoTooltipThumbnail != null && component.m_InfoTooltipThumbnail != string.Empty && component.m_Atlas[component.m_InfoTooltipThumbnail] != null) {
						component.m_InfoTooltipAtlas = component.m_Atlas;
					}
					PropInfo component2 = gameObject.GetComponent<PropInfo>();
					TreeInfo component3 = gameObject.GetComponent<TreeInfo>();
					BuildingInfo component4 = gameObject.GetComponent<BuildingInfo>();
					VehicleInfo component5 = gameObject.GetComponent<VehicleInfo>();
					CitizenInfo component6 = gameObject.GetComponent<CitizenInfo>();
					NetInfo component7 = gameObject.GetComponent<NetInfo>();
					bool loaded = true;
					// The first matching component type decides how the object is initialized. An
					// object with none of them counts as not loaded and gets no user data.
					if (component2 != null) {
						if (component2.m_lodObject != null) {
							component2.m_lodObject.SetActive(false);
						}
						PrefabCollection<PropInfo>.InitializePrefabs("Custom Assets", component2);
						propsCount++;
					} else if (component3 != null) {
						PrefabCollection<TreeInfo>.InitializePrefabs("Custom Assets", component3);
						treeCount++;
					} else if (component4 != null) {
						if (component4.m_lodObject != null) {
							component4.m_lodObject.SetActive(false);
						}
						component4.m_dontSpawnNormally = !metaData.assetRef.isEnabled;
						PrefabCollection<BuildingInfo>.InitializePrefabs("Custom Assets", component4);
						buildingsCount++;
					} else if (component5 != null) {
						if (component5.m_lodObject != null) {
							component5.m_lodObject.SetActive(false);
						}
						PrefabCollection<VehicleInfo>.InitializePrefabs("Custom Assets", component5);
						vehicleCount++;
					} else if (component6 != null) {
						if (component6.m_lodObject != null) {
							component6.m_lodObject.SetActive(false);
						}
						// A citizen whose template cannot be set up is logged and left out, and no
						// user data is attached to it.
						if (component6.InitializeCustomPrefab(metaData)) {
							component6.gameObject.SetActive(true);
							PrefabCollection<CitizenInfo>.InitializePrefabs("Custom Assets", component6);
							citizenCount++;
						} else {
							CODebugBase<LogChannel>.Warn(LogChannel.Modding, "Custom citizen [" + metaData.assetRef.fullName + "] template not available in selected theme. Asset not added in game.");
							loaded = false;
						}
					} else if (component7 != null) {
						PrefabCollection<NetInfo>.InitializePrefabs("Custom Assets", component7);
						netCount++;
					} else {
						loaded = false;
					}
					if (loaded && metaData.userDataRef != null) {
						// If the stored data is missing or of another type, an empty UserAssetData
						// is used, so the wrapper always receives an object.
						AssetDataWrapper.UserAssetData userAssetData = metaData.userDataRef.Instantiate() as AssetDataWrapper.UserAssetData;
						if (userAssetData == null) {
							userAssetData = new AssetDataWrapper.UserAssetData();
						}
						m_AssetDataWrapper.OnAssetLoaded(metaData.name, component, userAssetData);
					}
				} catch (Exception ex3) {
					CODebugBase<LogChannel>.Warn(LogChannel.Modding, StringUtils.SafeFormat("{0}: Loading custom asset failed [{1}]\n{2}", new object[] {
						ex3.GetType(),
						(metaData.assetRef != null ? metaData.assetRef.fullName : metaData.name),
						ex3.Message
					}));
				}
			}
			m_loadingProfilerCustomContent.EndLoading();
		}
		// Each style entry is resolved by appending "_Data" to the stored asset name; for example,
		// "MyHouse" looks up "MyHouse_Data". Missing buildings are warned about and skipped. A
		// style is added only when its asset list is non-null.
		m_loadingProfilerCustomContent.BeginLoading("Finalizing District Styles");
		m_loadingProfilerCustomAsset.PauseLoading();
		for (int i = 0; i < cachedStyles.m_size; i++) {
			if (i % 20 == 0) {
				yield return null;
			}
			try {
				DistrictStyleMetaData data = cachedStyles.m_buffer[i];
				DistrictStyle districtStyle = new DistrictStyle(data.name, false);
				// The package name is kept only for packages with a valid published file id.
				if (cachedStylePackages.m_buffer[i].GetPublishedFileID() != PublishedFileId.invalid) {
					districtStyle.PackageName = cachedStylePackages.m_buffer[i].packageName;
				}
				if (data.assets != null) {
					for (int k = 0; k < data.assets.Length; k++) {
						string text = data.assets[k] + "_Data";
						BuildingInfo buildingInfo = PrefabCollection<BuildingInfo>.FindLoaded(text);
						if (buildingInfo != null) {
							districtStyle.Add(buildingInfo);
							if (data.builtin) {
								buildingInfo.m_dontSpawnNormally = !data.assetRef.isEnabled;
							}
						} else {
							CODebugBase<LogChannel>.Warn(LogChannel.Modding, "Warning: Missing asset (" + data.assets[k] + ") in style " + data.name);
						}
					}
					styles.Add(districtStyle);
				}
			} catch (Exception ex4) {
				CODebugBase<LogChannel>.Warn(LogChannel.Modding, ex4.GetType() + ": Loading district style failed\n" + ex4.Message);
			}
		}
		// The whole style array is replaced, built-in styles first. BuildingManager is sized to
		// the same count.
		Singleton<DistrictManager>.instance.m_Styles = styles.ToArray();
		if (Singleton<BuildingManager>.exists) {
			Singleton<BuildingManager>.instance.InitializeStyleArray(styles.Count);
		}
		m_loadingProfilerCustomAsset.ContinueLoading();
		m_loadingProfilerCustomContent.EndLoading();
		m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	/// <summary>
	/// Works under the metadata's own lock. It applies per-mod overrides keyed
	/// "Builtin/&lt;name&gt;" or "User/&lt;name&gt;", makes achievement disabling sticky, and picks
	/// the theme's locale override. m_metaDataReady is raised after the lock is released. For
	/// example, an entry "Builtin/UnlockAll" set to false gives that plugin OverrideState.Disabled,
	/// and plugins with no entry get Unchanged.
	/// </summary>
	private void MetaDataLoaded() {
		SimulationMetaData metaData = Singleton<SimulationManager>.instance.m_metaData;
		while (!Monitor.TryEnter(metaData, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
		try {
			foreach (PluginManager.PluginInfo current in Singleton<PluginManager>.instance.GetPluginsInfo()) {
				string key = StringUtils.SafeFormat("{0}/{1}", new object[] {
					current.isBuiltin ? "Builtin" : "User",
					current.name
				});
				bool overrideEnabled;
				if (metaData.m_modOverride != null && metaData.m_modOverride.TryGetValue(key, out overrideEnabled)) {
					current.overrideState = (overrideEnabled ? PluginManager.OverrideState.Enabled : PluginManager.OverrideState.Disabled);
				} else {
					current.overrideState = PluginManager.OverrideState.Unchanged;
				}
			}
			if (metaData.m_disableAchievements != SimulationMetaData.MetaBool.True) {
				// Once True, this stays True. Otherwise it becomes True when any mod is enabled
				// and False when none is.
				metaData.m_disableAchievements = ((Singleton<PluginManager>.instance.enabledModCount > 0) ? SimulationMetaData.MetaBool.True : SimulationMetaData.MetaBool.False);
			}
			if (metaData.m_MapThemeMetaData != null && metaData.m_MapThemeMetaData.localeOverrideRef != null) {
				Locale.LocaleOverride = metaData.m_MapThemeMetaData.localeOverrideRef.Instantiate<Locale>();
			} else {
				Locale.LocaleOverride = null;
			}
		} finally {
			Monitor.Exit(metaData);
		}
		if (m_metaDataReady != null) {
			m_metaDataReady();
		}
	}

	/// <summary>
	/// Sets the flag under the lock and wakes every waiter. Because it is queued, it runs only
	/// after the actions queued before it.
	/// </summary>
	private IEnumerator EssentialScenesLoaded() {
		while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
		try {
			m_essentialScenesLoaded = true;
			Monitor.PulseAll(m_loadingLock);
		} finally {
			Monitor.Exit(m_loadingLock);
		}
		yield return 0;
	}

	/// <summary>
	/// Works like EssentialScenesLoaded but releases WaitUntilRenderDataReady.
	/// </summary>
	private IEnumerator RenderDataReady() {
		while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
		try {
			m_renderDataReady = true;
			Monitor.PulseAll(m_loadingLock);
		} finally {
			Monitor.Exit(m_loadingLock);
		}
		yield return 0;
	}

	/// <summary>
	/// Clears m_currentlyLoading after intro listeners have run. A shader level below 30 shows a
	/// compatibility error panel.
	/// </summary>
	private IEnumerator LoadIntroComplete() {
		if (m_introLoaded != null) {
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("IntroLoaded");
			m_introLoaded();
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
		m_currentlyLoading = false;
		m_loadingAnimation.Complete();
		if (SystemInfo.graphicsShaderLevel < 30) {
			UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel").SetMessage(Locale.Get("EXCEPTIONTITLE", "CompatibilityError"), Locale.Get("EXCEPTIONMESSAGE", "CompatibilityError"), true);
		}
		yield return 0;
	}

	/// <summary>
	/// Runs level listeners, opens the asset editor's import or load panel for asset modes, and
	/// selects the input action set for the mode. Scenario editor mode selects none. It then marks
	/// loading complete, which AutoSaveTimer.Start requires, and reports any broken assets.
	/// </summary>
	private IEnumerator LoadLevelComplete(SimulationManager.UpdateMode mode) {
		if (m_levelLoaded != null) {
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("LevelLoaded");
			m_levelLoaded(mode);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
		if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.AssetEditor) {
			if (mode == SimulationManager.UpdateMode.NewAsset) {
				UIView.library.ShowModal("AssetImporterPanel");
			} else if (mode == SimulationManager.UpdateMode.LoadAsset) {
				UIView.library.ShowModal("LoadAssetPanel");
			}
		}
		if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.Game) {
			PlatformService.ActivateActionSet("InGameControls");
		} else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.MapEditor) {
			PlatformService.ActivateActionSet("MapEditorControls");
		} else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.AssetEditor) {
			PlatformService.ActivateActionSet("AssetEditorControls");
		} else if (Singleton<ToolManager>.instance.m_properties.m_mode == ItemClass.Availability.ThemeEditor) {
			PlatformService.ActivateActionSet("ThemeEditorControls");
		}
		m_loadingComplete = true;
		m_currentlyLoading = false;
		m_loadingAnimation.Complete();
		if (m_LoadingWrapper != null) {
			m_LoadingWrapper.OnLevelLoaded(mode);
		}
		autoSaveTimer.Start();
		if (!string.IsNullOrEmpty(m_brokenAssets)) {
			UIView.ForwardException(new BrokenAssetException("Broken assets:\n" + m_brokenAssets));
		}
		yield return 0;
	}

	/// <summary>
	/// m_levelUnloaded also runs ReleaseRelay, which was subscribed in Awake, so the wrappers are
	/// released here.
	/// </summary>
	private IEnumerator UnloadLevelComplete() {
		if (m_levelUnloaded != null) {
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("LevelUnloaded");
			m_levelUnloaded();
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
		m_currentlyLoading = false;
		m_loadingAnimation.Complete();
		yield return 0;
	}

	/// <summary>
	/// Runs on the simulation thread. It reads or creates metadata first and sets m_metaDataLoaded
	/// so the main thread can choose scenes while the bulk data deserializes. It then waits for
	/// essential scenes, binds prefabs and updates the managers. An exception thrown here ends the
	/// task, and the waits on completedOrFailed then return.
	/// </summary>
	private IEnumerator LoadSimulationData(Package.Asset asset, SimulationMetaData ngs) {
		SetSimulationProgress(0f);
		m_loadingProfilerSimulation.BeginLoading("Deserialize");
		m_loadingProfilerSimulation.PauseLoading();
		Singleton<PathManager>.instance.WaitForAllPaths();
		m_loadingProfilerSimulation.ContinueLoading();
		SimulationManager.Managers_EarlyUpdateData();
		if (asset == null) {
			Singleton<SimulationManager>.instance.m_metaData = new SimulationMetaData();
			Singleton<SimulationManager>.instance.m_metaData.m_environment = "Sunny";
			Singleton<SimulationManager>.instance.m_metaData.Merge(ngs);
			CheckMetaData(Singleton<SimulationManager>.instance.m_metaData);
			// No data is read to anchor the clock, so a date the metadata gives (a new map's or theme's gives none)
			// anchors it here as SimulationManager.Data does.
			if (Singleton<SimulationManager>.instance.m_metaData.m_currentDateTime.Ticks != 0) {
				Singleton<SimulationManager>.instance.m_timeOffsetTicks = Singleton<SimulationManager>.instance.m_metaData.m_currentDateTime.Ticks - Singleton<SimulationManager>.instance.m_currentFrameIndex * Singleton<SimulationManager>.instance.m_timePerFrame.Ticks;
			}
			m_metaDataLoaded = true;
		} else {
			Stream stream = asset.GetStream();
			if (stream != null) {
				CODebugBase<LogChannel>.Log(LogChannel.Serialization, "Loading simulation data from: " + asset.name);
				using (stream) {
					// The first four bytes form a big-endian version, and the position is restored
					// so the deserializer reads them again. For example, bytes 00 00 00 8B give
					// 139, which is new enough to contain metadata.
					long position = stream.Position;
					uint num = (uint)(stream.ReadByte() << 24);
					num |= (uint)(stream.ReadByte() << 16);
					num |= (uint)(stream.ReadByte() << 8);
					num |= (uint)stream.ReadByte();
					stream.Position = position;
					if (num > 111015u) {
						throw new Exception("File format version not supported (" + num + " > " + 111015u + ")!");
					}
					// Files older than version 139 carry no metadata section. They get Sunny
					// defaults and a new instance identifier instead.
					if (num < 139u) {
						Singleton<SimulationManager>.instance.m_metaData = new SimulationMetaData();
						Singleton<SimulationManager>.instance.m_metaData.m_environment = "Sunny";
						Singleton<SimulationManager>.instance.m_metaData.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
					} else {
						Singleton<SimulationManager>.instance.m_metaData = DataSerializer.Deserialize<SimulationMetaData>(stream, DataSerializer.Mode.File);
					}
					Singleton<SimulationManager>.instance.m_metaData.Merge(ngs);
					CheckMetaData(Singleton<SimulationManager>.instance.m_metaData);
					m_metaDataLoaded = true;
					SetSimulationProgress(0.5f);
					DataSerializer.Deserialize<SimulationManager.Data>(stream, DataSerializer.Mode.File);
				}
				CODebugBase<LogChannel>.Log(LogChannel.Serialization, "Loaded simulation data from: " + asset.name);
			} else {
				throw new Exception("Failed to get stream!");
			}
		}
		m_loadingProfilerSimulation.EndLoading();
		// Binding needs the prefab scenes, so this thread blocks until the main thread runs
		// EssentialScenesLoaded.
		SetSimulationProgress(0.73f);
		m_loadingProfilerSimulation.BeginLoading("BindPrefabs");
		WaitUntilEssentialScenesLoaded();
		PrefabCollection<NetInfo>.BindPrefabs();
		PrefabCollection<BuildingInfo>.BindPrefabs();
		PrefabCollection<PropInfo>.BindPrefabs();
		PrefabCollection<TreeInfo>.BindPrefabs();
		PrefabCollection<TransportInfo>.BindPrefabs();
		PrefabCollection<VehicleInfo>.BindPrefabs();
		PrefabCollection<CitizenInfo>.BindPrefabs();
		PrefabCollection<EventInfo>.BindPrefabs();
		PrefabCollection<DisasterInfo>.BindPrefabs();
		PrefabCollection<RadioChannelInfo>.BindPrefabs();
		PrefabCollection<RadioContentInfo>.BindPrefabs();
		m_loadingProfilerSimulation.EndLoading();
		SetSimulationProgress(0.74f);
		SimulationManager.UpdateMode mode = SimulationManager.UpdateMode.Undefined;
		if (ngs != null) {
			mode = ngs.m_updateMode;
		}
		// New games and scenarios built from a map use 0.74 to 0.9 for the main update and 0.9 to
		// 1 for the late update. All other modes use 0.74 to 0.95 and 0.95 to 1.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap) {
			SimulationManager.Managers_UpdateData(mode, 0.74f, 0.9f);
			SetSimulationProgress(0.9f);
			SimulationManager.Managers_LateUpdateData(mode, 0.9f, 1f);
		} else {
			SimulationManager.Managers_UpdateData(mode, 0.74f, 0.95f);
			SetSimulationProgress(0.95f);
			SimulationManager.Managers_LateUpdateData(mode, 0.95f, 1f);
		}
		SetSimulationProgress(1f);
		yield return 0;
	}

	/// <summary>
	/// Only scenario metadata is changed. Five built-in mods get an override of false unless one is
	/// already stored, and MetaDataLoaded then turns these into Disabled override states.
	/// </summary>
	private static void CheckMetaData(SimulationMetaData meta) {
		if (!string.IsNullOrEmpty(meta.m_ScenarioAsset)) {
			while (!Monitor.TryEnter(meta, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
			try {
				if (meta.m_modOverride == null) {
					meta.m_modOverride = new Dictionary<string, bool>();
				}
				if (!meta.m_modOverride.ContainsKey("Builtin/HardMode")) {
					meta.m_modOverride.Add("Builtin/HardMode", false);
				}
				if (!meta.m_modOverride.ContainsKey("Builtin/UnlimitedMoney")) {
					meta.m_modOverride.Add("Builtin/UnlimitedMoney", false);
				}
				if (!meta.m_modOverride.ContainsKey("Builtin/UnlockAll")) {
					meta.m_modOverride.Add("Builtin/UnlockAll", false);
				}
				if (!meta.m_modOverride.ContainsKey("Builtin/UnlimitedOilAndOre")) {
					meta.m_modOverride.Add("Builtin/UnlimitedOilAndOre", false);
				}
				if (!meta.m_modOverride.ContainsKey("Builtin/UnlimitedSoil")) {
					meta.m_modOverride.Add("Builtin/UnlimitedSoil", false);
				}
			} finally {
				Monitor.Exit(meta);
			}
		}
	}

	/// <summary>
	/// Writes the metadata, then the simulation data, in the order LoadSimulationData reads them.
	/// On a serialization failure, the partial file is closed and deleted before the exception is
	/// rethrown. An empty filename writes nothing.
	/// </summary>
	private IEnumerator SaveSimulationData(string filename) {
		m_loadingProfilerSimulation.BeginLoading("Serialize");
		if (!string.IsNullOrEmpty(filename)) {
			using (FileStream fileStream = new FileStream(filename, FileMode.Create)) {
				try {
					DataSerializer.Serialize(fileStream, DataSerializer.Mode.File, BuildConfig.SAVE_DATA_FORMAT_VERSION, Singleton<SimulationManager>.instance.m_metaData);
					DataSerializer.Serialize(fileStream, DataSerializer.Mode.File, BuildConfig.SAVE_DATA_FORMAT_VERSION, new SimulationManager.Data());
				} catch (Exception) {
					fileStream.Close();
					File.Delete(filename);
					throw;
				}
			}
			CODebugBase<LogChannel>.Log(LogChannel.Serialization, "Saved simulation data to: " + filename);
		}
		m_loadingProfilerSimulation.EndLoading();
		yield return 0;
	}

	/// <summary>
	/// Unloading only waits for pending paths; the profiler is paused while it waits.
	/// </summary>
	private IEnumerator UnloadSimulationData() {
		m_loadingProfilerSimulation.BeginLoading("Unload");
		m_loadingProfilerSimulation.PauseLoading();
		Singleton<PathManager>.instance.WaitForAllPaths();
		m_loadingProfilerSimulation.ContinueLoading();
		m_loadingProfilerSimulation.EndLoading();
		yield return 0;
	}

	/// <summary>
	/// Meant for the simulation thread. Calling it on the main thread would block Update, which is
	/// what runs the action that sets the flag. The one-millisecond timed waits recheck the flag
	/// even if a pulse is missed, and termination also ends the wait.
	/// </summary>
	public void WaitUntilEssentialScenesLoaded() {
		if (!m_essentialScenesLoaded) {
			m_loadingProfilerSimulation.PauseLoading();
			while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
			try {
				while (!m_essentialScenesLoaded && !m_terminated) {
					Monitor.Wait(m_loadingLock, 1);
				}
			} finally {
				Monitor.Exit(m_loadingLock);
			}
			m_loadingProfilerSimulation.ContinueLoading();
		}
	}

	/// <summary>
	/// Follows the same rules as WaitUntilEssentialScenesLoaded, for the render-data flag.
	/// </summary>
	public void WaitUntilRenderDataReady() {
		if (!m_renderDataReady) {
			m_loadingProfilerSimulation.PauseLoading();
			while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
			try {
				while (!m_renderDataReady && !m_terminated) {
					Monitor.Wait(m_loadingLock, 1);
				}
			} finally {
				Monitor.Exit(m_loadingLock);
			}
			m_loadingProfilerSimulation.ContinueLoading();
		}
	}

	/// <summary>
	/// Called from the simulation thread. The lock keeps the pair consistent with SetSceneProgress
	/// on the main thread.
	/// </summary>
	public void SetSimulationProgress(float progress) {
		while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
		try {
			m_simulationProgress = progress;
			m_loadingAnimation.LoadingProgress = Mathf.Min(m_sceneProgress, m_simulationProgress);
		} finally {
			Monitor.Exit(m_loadingLock);
		}
	}

	/// <summary>
	/// Safe to call from either thread. The action first runs on a later Update, after everything
	/// already queued.
	/// </summary>
	public void QueueLoadingAction(IEnumerator action) {
		while (!Monitor.TryEnter(m_loadingLock, SimulationManager.SYNCHRONIZE_TIMEOUT)) { }
		try {
			m_mainThreadQueue.Enqueue(action);
			m_hasQueuedActions = true;
		} finally {
			Monitor.Exit(m_loadingLock);
		}
	}

	/// <summary>
	/// Casts the expansion to an index into the seven flags, so only values 0 to 6 are valid. The
	/// result reflects the last full scene load.
	/// </summary>
	public bool SupportsExpansion(ICities.Expansion expansion) {
		return m_supportsExpansion[(int)expansion];
	}
}
