/*
 * Drives the game simulation on its own background thread, paced by the engine's frame callbacks.
 * FixedUpdate on the main thread adds up to m_maxFramesBehind pending steps to m_updateCounter,
 * and SimulationThread takes one step at a time under m_simulationFrameLock, runs queued actions
 * and then advances every registered ISimulationManager once per simulation frame. Update runs on
 * the main thread and moves a smoothed reference clock that turns frame indices into game date,
 * hour of day and shader time globals. The nested Data class saves and loads the frame counters,
 * the build-index history, every manager's data and keyed byte blobs, in one fixed order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.PlatformServices;
using ColossalFramework.Steamworks;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;

public class SimulationManager : Singleton<SimulationManager>
{
	/// <summary>
	/// Timeout passed to every Monitor.TryEnter in this class; each call sits in an empty loop, so
	/// the caller keeps retrying until it holds the lock.
	/// </summary>
	public static int SYNCHRONIZE_TIMEOUT = 0;

	/// <summary>
	/// One day-night cycle spans this many frames; it is a power of two, so a frame is reduced to
	/// its place in the day with &amp; (DAYTIME_FRAMES - 1).
	/// </summary>
	public static uint DAYTIME_FRAMES = 65536u;

	public static float DAYTIME_FRAME_TO_HOUR = 24f / (float)DAYTIME_FRAMES;

	public static float DAYTIME_HOUR_TO_FRAME = (float)DAYTIME_FRAMES / 24f;

	/// <summary>
	/// Hours in [0, 24) before SUNRISE_HOUR or after SUNSET_HOUR count as night for m_isNightTime.
	/// </summary>
	public static float SUNRISE_HOUR = 5f;

	public static float SUNSET_HOUR = 20f;

	public static int RELATIVE_DAY_LENGTH = 5;

	public static int RELATIVE_NIGHT_LENGTH = 3;

	public static ThreadPriority SIMULATION_PRIORITY = ThreadPriority.Normal;

	/// <summary>
	/// Managers in registration order; Serialize, SimulationStep and the Managers_* methods all
	/// walk them in this order.
	/// </summary>
	private static FastList<ISimulationManager> m_managers = new FastList<ISimulationManager>();

	/// <summary>
	/// Camera view handed from the main thread to the simulation thread, as a position, a direction
	/// and six frustum planes.
	/// </summary>
	public struct ViewData
	{
		public Vector3 m_position;

		public Vector3 m_direction;

		public Plane m_planeA;

		public Plane m_planeB;

		public Plane m_planeC;

		public Plane m_planeD;

		public Plane m_planeE;

		public Plane m_planeF;

		/// <summary>
		/// True when a sphere with this center and radius lies at least partly inside the six
		/// planes, as decided by MathUtils.InsideFrustum.
		/// </summary>
		public bool Intersect(Vector3 point, float radius)
		{
			return MathUtils.InsideFrustum(point, radius, m_planeA, m_planeB, m_planeC, m_planeD, m_planeE, m_planeF);
		}
	}

	public enum UpdateMode
	{
		Undefined = -1,
		NewMap,
		LoadMap,
		NewGameFromMap,
		LoadGame,
		NewAsset,
		LoadAsset,
		NewTheme,
		LoadTheme,
		NewScenarioFromGame,
		NewScenarioFromMap,
		LoadScenario,
		NewGameFromScenario,
		UpdateScenarioFromGame,
		UpdateScenarioFromMap
	}

	public class Data : IDataContainer
	{
		/// <summary>
		/// Write order is tick, frame, build index, random seed, day offset, the 32 history
		/// entries, manager data, then the keyed blobs; Deserialize reads the same order, so both
		/// must change together.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			LoadingManager.instance.m_loadingProfilerSimulation.BeginSerialize(s, "SimulationManager");
			SimulationManager instance = Singleton<SimulationManager>.instance;
			instance.m_SerializableDataWrapper.OnSaveData();
			s.WriteUInt32(instance.m_currentTickIndex);
			s.WriteUInt32(instance.m_currentFrameIndex);
			s.WriteUInt32(instance.m_currentBuildIndex);
			s.WriteULong64(instance.m_randomizer.seed);
			s.WriteUInt32(instance.m_dayTimeOffsetFrames);
			for (int i = 0; i < instance.m_buildIndexHistory.Length; i++)
			{
				s.WriteUInt32(instance.m_buildIndexHistory[i]);
			}
			// Each manager adds its own containers to the list, so the array written here follows
			// m_managers order.
			FastList<IDataContainer> fastList = new FastList<IDataContainer>();
			for (int j = 0; j < SimulationManager.m_managers.m_size; j++)
			{
				SimulationManager.m_managers.m_buffer[j].GetData(fastList);
			}
			s.WriteObjectArray<IDataContainer>(fastList.ToArray());
			// The blob dictionary can be touched from other threads, so it stays locked while its
			// count and entries are written.
			while (!Monitor.TryEnter(instance.m_serializableDataStorage, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				s.WriteUInt32((uint)instance.m_serializableDataStorage.Count);
				foreach (KeyValuePair<string, byte[]> item in instance.m_serializableDataStorage)
				{
					s.WriteUniqueString(item.Key);
					s.WriteByteArray(item.Value);
				}
			}
			finally
			{
				Monitor.Exit(instance.m_serializableDataStorage);
			}
			LoadingManager.instance.m_loadingProfilerSimulation.EndSerialize(s, "SimulationManager");
		}

		/// <summary>
		/// Every field is gated on s.version; fields missing from older files get derived defaults,
		/// and files below version 37 are rejected by the exception.
		/// </summary>
		public void Deserialize(DataSerializer s)
		{
			LoadingManager.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "SimulationManager");
			SimulationManager instance = Singleton<SimulationManager>.instance;
			instance.m_simulationSpeed = 1;
			instance.m_simulationPaused = false;
			if (s.version < 37)
			{
				throw new Exception("File version " + s.version + " is no longer supported :(");
			}
			// Before version 84 no tick index was stored, so it restarts at zero.
			if (s.version >= 84)
			{
				instance.m_currentTickIndex = s.ReadUInt32();
			}
			else
			{
				instance.m_currentTickIndex = 0u;
			}
			if (s.version >= 5)
			{
				instance.m_currentFrameIndex = s.ReadUInt32();
			}
			if (s.version >= 13)
			{
				instance.m_currentBuildIndex = s.ReadUInt32();
			}
			else
			{
				// Files before version 13 have no separate build index, so it starts equal to the
				// frame index.
				instance.m_currentBuildIndex = instance.m_currentFrameIndex;
			}
			if (s.version >= 10)
			{
				instance.m_randomizer.seed = s.ReadULong64();
			}
			if (s.version >= 212)
			{
				instance.m_dayTimeOffsetFrames = s.ReadUInt32();
			}
			// With day-night turned off, or when no offset was saved, the offset is chosen so the
			// current frame maps to midday.
			if (!instance.m_enableDayNight || s.version < 212)
			{
				// Subtraction binds tighter than &, so this is (32768 - frame) & 65535; adding the
				// frame back gives 32768 modulo 65536, which is hour 12. For frame 100000 the
				// offset is 1632, and (100000 + 1632) & 65535 = 32768.
				instance.m_dayTimeOffsetFrames = DAYTIME_FRAMES / 2 - instance.m_currentFrameIndex & (DAYTIME_FRAMES - 1);
			}
			// Frame within the day; for example frame 32768 times DAYTIME_FRAME_TO_HOUR gives hour
			// 12, which is day.
			instance.m_dayTimeFrame = instance.m_currentFrameIndex + instance.m_dayTimeOffsetFrames & (DAYTIME_FRAMES - 1);
			float num = (float)instance.m_dayTimeFrame * DAYTIME_FRAME_TO_HOUR;
			instance.m_isNightTime = num < SUNRISE_HOUR || num > SUNSET_HOUR;
			// Versions 20 to 182 stored a date here; it is used only if the metadata has no date
			// yet, and otherwise read and thrown away so the stream stays aligned.
			if (s.version >= 20 && s.version < 183)
			{
				if (instance.m_metaData.m_currentDateTime.Ticks == 0)
				{
					instance.m_metaData.m_currentDateTime = new DateTime(s.ReadLong64());
				}
				else
				{
					s.ReadLong64();
				}
			}
			// Chosen so that FrameToTime(m_currentFrameIndex) returns the metadata date;
			// FrameToTime, TimeToFrame and Update all build on this offset.
			instance.m_timeOffsetTicks = instance.m_metaData.m_currentDateTime.Ticks - instance.m_currentFrameIndex * instance.m_timePerFrame.Ticks;
			if (s.version >= 164)
			{
				for (int i = 0; i < instance.m_buildIndexHistory.Length; i++)
				{
					instance.m_buildIndexHistory[i] = s.ReadUInt32();
				}
			}
			else
			{
				// Without a saved history every slot takes the current build index, so
				// IsRecentBuildIndex is true only for indices at or above it.
				for (int j = 0; j < instance.m_buildIndexHistory.Length; j++)
				{
					instance.m_buildIndexHistory[j] = instance.m_currentBuildIndex;
				}
			}
			// From version 41 the manager containers come as one object array; older files list
			// each manager's data by type, gated on the version that added it.
			if (s.version >= 41)
			{
				s.ReadObjectArray<IDataContainer>();
			}
			else
			{
				if (s.version >= 9)
				{
					s.ReadObject<ErrorManager.Data>();
				}
				s.ReadObject<TerrainManager.Data>();
				s.ReadObject<WaterSimulation.Data>();
				if (s.version >= 3)
				{
					s.ReadObject<TransferManager.Data>();
				}
				s.ReadObject<NaturalResourceManager.Data>();
				if (s.version >= 7)
				{
					s.ReadObject<ElectricityManager.Data>();
				}
				if (s.version >= 17)
				{
					s.ReadObject<WaterManager.Data>();
				}
				s.ReadObject<ZoneManager.Data>();
				if (s.version >= 34)
				{
					s.ReadObject<PropManager.Data>();
				}
				if (s.version >= 21)
				{
					s.ReadObject<TreeManager.Data>();
				}
				s.ReadObject<NetManager.Data>();
				if (s.version >= 28)
				{
					s.ReadObject<VehicleManager.Data>();
				}
				if (s.version >= 12)
				{
					s.ReadObject<CitizenManager.Data>();
				}
				if (s.version >= 3)
				{
					s.ReadObject<BuildingManager.Data>();
				}
				if (s.version >= 38)
				{
					s.ReadObject<DistrictManager.Data>();
				}
				if (s.version >= 40)
				{
					s.ReadObject<EconomyManager.Data>();
				}
			}
			// Older files carry no state for these managers, so each is cleared to keep nothing
			// left from an earlier session.
			if (s.version < 209)
			{
				Singleton<EventManager>.instance.ClearAll();
			}
			if (s.version < 257)
			{
				Singleton<DisasterManager>.instance.ClearAll();
			}
			if (s.version < 280)
			{
				Singleton<AudioManager>.instance.ClearAll();
			}
			while (!Monitor.TryEnter(instance.m_serializableDataStorage, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				// Cleared even when the file predates the blob section (version 186), so old saves
				// load with no blobs.
				instance.m_serializableDataStorage.Clear();
				if (s.version >= 186)
				{
					uint num4 = s.ReadUInt32();
					uint num2 = 0u;
					while (num2 < num4)
					{
						string key = s.ReadUniqueString();
						byte[] value = s.ReadByteArray();
						instance.m_serializableDataStorage.Add(key, value);
						num2++;
					}
				}
			}
			finally
			{
				Monitor.Exit(instance.m_serializableDataStorage);
			}
			LoadingManager.instance.m_loadingProfilerSimulation.EndDeserialize(s, "SimulationManager");
		}

		/// <summary>
		/// Runs after all containers are read; setting the reference frame to the loaded frame with
		/// a zero timer means Update's clock starts exactly at the loaded frame.
		/// </summary>
		public void AfterDeserialize(DataSerializer s)
		{
			LoadingManager.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "SimulationManager");
			LoadingManager.instance.SetSimulationProgress(0.7f);
			LoadingManager.instance.WaitUntilEssentialScenesLoaded();
			SimulationManager instance = Singleton<SimulationManager>.instance;
			instance.m_referenceFrameIndex = instance.m_currentFrameIndex;
			instance.m_referenceTimer = 0f;
			LoadingManager.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "SimulationManager");
		}
	}

	public SimulationMetaData m_metaData;

	private int m_simulationSpeed = 1;

	[NonSerialized]
	public ThreadProfiler m_simulationProfiler;

	[NonSerialized]
	public DateTime m_currentGameTime;

	[NonSerialized]
	public Randomizer m_randomizer;

	[NonSerialized]
	public uint m_currentTickIndex;

	[NonSerialized]
	public uint m_currentFrameIndex;

	[NonSerialized]
	public uint m_currentBuildIndex;

	[NonSerialized]
	public uint m_referenceFrameIndex;

	[NonSerialized]
	public float m_realTimer;

	[NonSerialized]
	public float m_simulationTimer;

	[NonSerialized]
	public float m_simulationTimer2;

	[NonSerialized]
	public float m_simulationTimeDelta;

	[NonSerialized]
	public float m_simulationTimeSpeed;

	[NonSerialized]
	public float m_referenceTimer;

	[NonSerialized]
	public ViewData m_simulationView;

	[NonSerialized]
	public Dictionary<string, byte[]> m_serializableDataStorage;

	[NonSerialized]
	public Thread m_simulationThread;

	[NonSerialized]
	public TimeSpan m_timePerFrame;

	[NonSerialized]
	public long m_timeOffsetTicks;

	[NonSerialized]
	public uint m_dayTimeOffsetFrames;

	[NonSerialized]
	public uint m_dayTimeFrame;

	[NonSerialized]
	public bool m_isNightTime;

	[NonSerialized]
	public float m_currentDayTimeHour;

	[NonSerialized]
	public bool m_enableDayNight;

	[NonSerialized]
	public ApplicationWrapper m_ApplicationWrapper;

	[NonSerialized]
	public ManagersWrapper m_ManagersWrapper;

	[NonSerialized]
	public SerializableDataWrapper m_SerializableDataWrapper;

	[NonSerialized]
	public ThreadingWrapper m_ThreadingWrapper;

	private bool m_simulationPaused;

	private bool m_forcedSimulationPause;

	/// <summary>
	/// Guards m_updateCounter and m_inSimulationStep, shared by FixedUpdate, SimulationThread and
	/// OnDestroy.
	/// </summary>
	private object m_simulationFrameLock;

	/// <summary>
	/// Steps the simulation thread still owes; FixedUpdate raises it up to m_maxFramesBehind, each
	/// step lowers it by one, and -1 tells the thread to stop.
	/// </summary>
	private int m_updateCounter;

	private bool m_inSimulationStep;

	private Queue<AsyncTaskBase> m_simulationActions;

	private bool m_hasActions;

	/// <summary>
	/// Caps pending steps in FixedUpdate and sets the limit of the arctangent smoothing in Update.
	/// </summary>
	private int m_maxFramesBehind = 14;

	private ViewData m_tempView;

	private object m_viewLock;

	private SavedInt m_nightCount = new SavedInt(Settings.nightPlayCount, Settings.userGameState, 0);

	/// <summary>
	/// 32 build indices, one per block of 256 frames, written in SimulationStep and read by
	/// IsRecentBuildIndex.
	/// </summary>
	private uint[] m_buildIndexHistory;

	private void Awake()
	{
		m_simulationProfiler = new ThreadProfiler();
		m_simulationFrameLock = new object();
		m_simulationActions = new Queue<AsyncTaskBase>();
		// Seeds from the clock, so each session starts a new random sequence until Deserialize
		// loads a saved seed.
		m_randomizer = new Randomizer((int)DateTime.Now.Ticks);
		m_currentGameTime = DateTime.Now;
		m_currentDayTimeHour = 12f;
		// Game time added by each simulation frame; m_timeOffsetTicks, FrameToTime, TimeToFrame
		// and Update all convert with it.
		m_timePerFrame = new TimeSpan(1476562500L);
		m_buildIndexHistory = new uint[32];
		m_viewLock = new object();
		m_serializableDataStorage = new Dictionary<string, byte[]>();
		SavedBool savedBool = new SavedBool(Settings.enableDayNight, Settings.gameSettingsFile, true);
		m_enableDayNight = savedBool.value;
		m_ApplicationWrapper = new ApplicationWrapper();
		m_ManagersWrapper = new ManagersWrapper();
		Singleton<LoadingManager>.instance.m_metaDataReady += CreateRelay;
		Singleton<LoadingManager>.instance.m_levelUnloaded += ReleaseRelay;
		// The thread starts as soon as the component wakes, but it runs nothing until FixedUpdate
		// has raised m_updateCounter.
		m_simulationThread = new Thread(SimulationThread);
		m_simulationThread.Name = "Simulation";
		m_simulationThread.Priority = SIMULATION_PRIORITY;
		m_simulationThread.Start();
		if (!m_simulationThread.IsAlive)
		{
			CODebugBase<LogChannel>.Error(LogChannel.Core, "Main simulation thread failed to start!");
		}
	}

	/// <summary>
	/// Stops the simulation thread before the wrappers are released, so no step can still be using
	/// them.
	/// </summary>
	private void OnDestroy()
	{
		if (m_updateCounter != -1)
		{
			while (!Monitor.TryEnter(m_simulationFrameLock, SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				// -1 ends the thread's wait loop, and SimulationThread then leaves through
				// Terminated.
				m_updateCounter = -1;
				Monitor.Pulse(m_simulationFrameLock);
				// Waits, releasing the lock for a millisecond at a time, until a step already
				// running on the simulation thread has finished.
				while (m_inSimulationStep)
				{
					Monitor.Wait(m_simulationFrameLock, 1);
				}
			}
			finally
			{
				Monitor.Exit(m_simulationFrameLock);
			}
		}
		ReleaseRelay();
	}

	private void CreateRelay()
	{
		if (m_SerializableDataWrapper == null)
		{
			m_SerializableDataWrapper = new SerializableDataWrapper(this);
		}
		if (m_ThreadingWrapper == null)
		{
			m_ThreadingWrapper = new ThreadingWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (m_SerializableDataWrapper != null)
		{
			m_SerializableDataWrapper.Release();
			m_SerializableDataWrapper = null;
		}
		if (m_ThreadingWrapper != null)
		{
			m_ThreadingWrapper.Release();
			m_ThreadingWrapper = null;
		}
	}

	/// <summary>
	/// Each interface cast gives null when the object does not implement it;
	/// RegisterSimulationManager skips null.
	/// </summary>
	public static void RegisterManager(UnityEngine.Object manager)
	{
		RegisterSimulationManager(manager as ISimulationManager);
		RenderManager.RegisterRenderableManager(manager as IRenderableManager);
		AudioManager.RegisterAudibleManager(manager as IAudibleManager);
		TerrainManager.RegisterTerrainManager(manager as ITerrainManager);
	}

	public static void RegisterSimulationManager(ISimulationManager manager)
	{
		if (manager != null)
		{
			m_managers.Add(manager);
		}
	}

	/// <summary>
	/// Returns the backing buffer itself, which can be longer than the registered count, so callers
	/// must stop at count.
	/// </summary>
	public static void GetManagers(out ISimulationManager[] managers, out int count)
	{
		if (m_managers != null)
		{
			managers = m_managers.m_buffer;
			count = m_managers.m_size;
		}
		else
		{
			managers = null;
			count = 0;
		}
	}

	/// <summary>
	/// Only stores the view; the simulation thread copies it into m_simulationView at the start of
	/// its next step.
	/// </summary>
	public void SetView(ViewData viewData)
	{
		while (!Monitor.TryEnter(m_viewLock, SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			m_tempView = viewData;
		}
		finally
		{
			Monitor.Exit(m_viewLock);
		}
	}

	/// <summary>
	/// Advances the main-thread clock, which runs between frames at fractional precision and is
	/// kept from getting too far ahead of the simulation thread.
	/// </summary>
	private void Update()
	{
		if (!Singleton<LoadingManager>.instance.m_loadingComplete)
		{
			return;
		}
		int finalSimulationSpeed = FinalSimulationSpeed;
		float referenceTimer = m_referenceTimer;
		m_referenceTimer += Time.deltaTime / Time.fixedDeltaTime * (float)finalSimulationSpeed;
		// Signed gap between the reference frame and the frame the simulation thread has reached;
		// the cast to int handles wraparound of the uint indices.
		float num = (int)(m_referenceFrameIndex - m_currentFrameIndex);
		float num2 = m_referenceTimer + num;
		// atan(x*k)/k with k = (π/2)/14 is almost x for small leads but never reaches 14. A lead
		// of 1 stays about 0.996, while a lead of 20 shrinks to about 10.26.
		float num3 = (float)Math.PI / 2f / (float)m_maxFramesBehind;
		num2 = Mathf.Atan(num2 * num3) / num3;
		if (finalSimulationSpeed != 0)
		{
			m_referenceTimer = num2 - num;
		}
		// The clock never runs backwards, even when the smoothing would pull it back.
		if (m_referenceTimer < referenceTimer)
		{
			m_referenceTimer = referenceTimer;
		}
		m_simulationTimeDelta = (m_referenceTimer - referenceTimer) * Time.fixedDeltaTime;
		m_simulationTimer += m_simulationTimeDelta;
		m_simulationTimer2 += m_simulationTimeDelta;
		// The two timers wrap at 60 and 3600 seconds, so shader inputs stay small and repeat in
		// cycles.
		if (m_simulationTimer >= 60f)
		{
			m_simulationTimer -= 60f;
		}
		if (m_simulationTimer2 >= 3600f)
		{
			m_simulationTimer2 -= 3600f;
		}
		m_realTimer += Time.deltaTime;
		if (m_realTimer >= 60f)
		{
			m_realTimer -= 60f;
		}
		if (Time.deltaTime != 0f)
		{
			m_simulationTimeSpeed = m_simulationTimeDelta / Time.deltaTime;
		}
		else
		{
			m_simulationTimeSpeed = 0f;
		}
		// The whole-frame part moves into m_referenceFrameIndex and only the fraction stays in the
		// timer, so the timer stays in [0, 1).
		int num4 = Mathf.FloorToInt(m_referenceTimer);
		m_referenceFrameIndex = (uint)((long)(ulong)m_referenceFrameIndex + num4);
		m_referenceTimer -= (float)num4;
		// Game date is reference frame plus fraction, times the frame length, plus the offset set
		// when the game loaded.
		long num5 = m_referenceFrameIndex * m_timePerFrame.Ticks;
		num5 += (long)(m_referenceTimer * m_timePerFrame.Ticks);
		num5 += m_timeOffsetTicks;
		m_currentGameTime = new DateTime(num5);
		// Place of the reference frame in the day plus its fraction, turned into hours; the check
		// below keeps it below 24.
		float num6 = (m_referenceFrameIndex + m_dayTimeOffsetFrames & DAYTIME_FRAMES - 1) + m_referenceTimer;
		num6 *= DAYTIME_FRAME_TO_HOUR;
		if (num6 >= 24f)
		{
			num6 -= 24f;
		}
		m_currentDayTimeHour = num6;
		// Remaps the hour through the cubic from Lagrange4 so hours 0, 5, 20 and 24 land on 0, 6,
		// 18 and 24 for the lighting.
		DayNightProperties.instance.m_TimeOfDay = Lagrange4(m_currentDayTimeHour, 0f, SUNRISE_HOUR, SUNSET_HOUR, 24f, 0f, 6f, 18f, 24f);
		Vector4 value = default(Vector4);
		value.x = m_simulationTimer;
		value.y = m_simulationTimer * (1f / 60f);
		value.z = m_simulationTimer * ((float)Math.PI * 2f);
		// 0.10471976 is 2π/60, so w goes once round a circle per 60-second cycle, like the
		// 3600-second and 24-hour vectors below.
		value.w = m_simulationTimer * 0.10471976f;
		Shader.SetGlobalVector("_SimulationTime", value);
		Vector4 value2 = default(Vector4);
		value2.x = m_simulationTimer2;
		value2.y = m_simulationTimer2 * (1f / 3600f);
		value2.z = m_simulationTimer2 * ((float)Math.PI * 2f);
		value2.w = m_simulationTimer2 * 0.0017453294f;
		Shader.SetGlobalVector("_SimulationTime2", value2);
		Vector4 value3 = default(Vector4);
		value3.x = num6;
		value3.y = num6 * (1f / 24f);
		value3.z = num6 * ((float)Math.PI * 2f);
		value3.w = num6 * 0.2617994f;
		Shader.SetGlobalVector("_DayNightTime", value3);
		m_ThreadingWrapper.OnUpdate(Time.deltaTime, m_simulationTimeDelta);
	}

	/// <summary>
	/// Cubic Lagrange interpolation through (x0,y0) to (x3,y3); each term vanishes at the other
	/// three nodes. With Update's values, x = 5 gives exactly 6 and x = 20 gives 18.
	/// </summary>
	public static float Lagrange4(float x, float x0, float x1, float x2, float x3, float y0, float y1, float y2, float y3)
	{
		float num = x - x0;
		float num2 = x - x1;
		float num3 = x - x2;
		float num4 = x - x3;
		float num5 = num * num2;
		float num6 = num3 * num4;
		float num7 = x0 - x1;
		float num8 = x0 - x2;
		float num9 = x0 - x3;
		float num10 = x1 - x2;
		float num11 = x1 - x3;
		float num12 = x2 - x3;
		return y0 * num2 * num6 / (num7 * num8 * num9) - y1 * num * num6 / (num7 * num10 * num11) + y2 * num5 * num4 / (num8 * num10 * num12) - y3 * num5 * num3 / (num9 * num11 * num12);
	}

	/// <summary>
	/// Reverse of TimeToFrame; the frame is widened to long before the multiply, so large frame
	/// counts do not overflow.
	/// </summary>
	public DateTime FrameToTime(uint frame)
	{
		return new DateTime(frame * m_timePerFrame.Ticks + m_timeOffsetTicks);
	}

	/// <summary>
	/// Integer division rounds toward zero, so a time inside a frame maps to that frame's start;
	/// the result is cast to uint.
	/// </summary>
	public uint TimeToFrame(DateTime time)
	{
		return (uint)((time.Ticks - m_timeOffsetTicks) / m_timePerFrame.Ticks);
	}

	/// <summary>
	/// Queues work for the simulation thread, which runs it at the start of its next step;
	/// m_hasActions lets that thread skip taking the lock when the queue is empty.
	/// </summary>
	public AsyncAction AddAction(string name, Action action)
	{
		while (!Monitor.TryEnter(m_simulationActions, SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			AsyncAction asyncAction = new AsyncAction(action, name);
			m_simulationActions.Enqueue(asyncAction);
			m_hasActions = true;
			return asyncAction;
		}
		finally
		{
			Monitor.Exit(m_simulationActions);
		}
	}

	public AsyncAction AddAction(Action action)
	{
		return AddAction(null, action);
	}

	public AsyncTask AddAction(string name, IEnumerator action)
	{
		while (!Monitor.TryEnter(m_simulationActions, SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			AsyncTask asyncTask = new AsyncTask(action, name);
			m_simulationActions.Enqueue(asyncTask);
			m_hasActions = true;
			return asyncTask;
		}
		finally
		{
			Monitor.Exit(m_simulationActions);
		}
	}

	public AsyncTask AddAction(IEnumerator action)
	{
		return AddAction(null, action);
	}

	public AsyncTask<T> AddAction<T>(string name, IEnumerator<T> action)
	{
		while (!Monitor.TryEnter(m_simulationActions, SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			AsyncTask<T> asyncTask = new AsyncTask<T>(action, name);
			m_simulationActions.Enqueue(asyncTask);
			m_hasActions = true;
			return asyncTask;
		}
		finally
		{
			Monitor.Exit(m_simulationActions);
		}
	}

	public AsyncTask<T> AddAction<T>(IEnumerator<T> action)
	{
		return AddAction(null, action);
	}

	/// <summary>
	/// Once per fixed engine tick, grants the simulation thread one more step, up to
	/// m_maxFramesBehind pending, and wakes it.
	/// </summary>
	private void FixedUpdate()
	{
		while (!Monitor.TryEnter(m_simulationFrameLock, SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			// Also keeps the -1 set by OnDestroy, since -1 is below the cap only until it is
			// raised; once it is raised to 0 the thread waits and never sees Terminated.
			if (m_updateCounter < m_maxFramesBehind)
			{
				m_updateCounter++;
				Monitor.Pulse(m_simulationFrameLock);
			}
		}
		finally
		{
			Monitor.Exit(m_simulationFrameLock);
		}
	}

	public bool Terminated
	{
		get
		{
			return m_updateCounter == -1;
		}
	}

	public bool SimulationPaused
	{
		get
		{
			return m_simulationPaused;
		}
		set
		{
			if (m_simulationPaused != value)
			{
				m_simulationPaused = value;
				if (value)
				{
					GenericGuide speedNotUsed = Singleton<GuideManager>.instance.m_speedNotUsed;
					if (speedNotUsed != null)
					{
						speedNotUsed.Disable();
					}
				}
				else
				{
					GenericGuide speedNotUsed2 = Singleton<GuideManager>.instance.m_speedNotUsed2;
					if (speedNotUsed2 != null)
					{
						speedNotUsed2.Deactivate();
					}
				}
			}
		}
	}

	public bool ForcedSimulationPaused
	{
		get
		{
			return m_forcedSimulationPause;
		}
		set
		{
			m_forcedSimulationPause = value;
		}
	}

	public int SelectedSimulationSpeed
	{
		get
		{
			return m_simulationSpeed;
		}
		// Setting any speed, even the current one, also ends a pause.
		set
		{
			if (m_simulationSpeed != value)
			{
				m_simulationSpeed = value;
				GenericGuide speedNotUsed = Singleton<GuideManager>.instance.m_speedNotUsed;
				if (speedNotUsed != null)
				{
					speedNotUsed.Disable();
				}
			}
			if (m_simulationPaused)
			{
				m_simulationPaused = false;
				GenericGuide speedNotUsed2 = Singleton<GuideManager>.instance.m_speedNotUsed2;
				if (speedNotUsed2 != null)
				{
					speedNotUsed2.Deactivate();
				}
			}
		}
	}

	/// <summary>
	/// 0 when paused, force-paused or still loading. In the map editor the chosen speeds 2 and 3
	/// become 3 and 9 frames per step; in other modes 3 becomes 4. Other speeds pass through
	/// unchanged.
	/// </summary>
	public int FinalSimulationSpeed
	{
		get
		{
			if (!m_simulationPaused && !m_forcedSimulationPause && Singleton<LoadingManager>.instance.m_loadingComplete)
			{
				if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.MapEditor) != 0)
				{
					if (m_simulationSpeed == 2)
					{
						return 3;
					}
					if (m_simulationSpeed == 3)
					{
						return 9;
					}
				}
				else if (m_simulationSpeed == 3)
				{
					return 4;
				}
				return m_simulationSpeed;
			}
			return 0;
		}
	}

	/// <summary>
	/// The slot for the current 256-frame block was last written one full cycle ago, about 7937 to
	/// 8192 frames back, so true means the index is at least the build index stored then.
	/// </summary>
	public bool IsRecentBuildIndex(uint buildIndex)
	{
		return m_buildIndexHistory[(int)((m_currentFrameIndex >> 8) & 0x1Fu)] <= buildIndex;
	}

	/// <summary>
	/// Loop of the background thread: wait for a granted step, run it outside the lock, repeat
	/// until m_updateCounter is -1.
	/// </summary>
	private void SimulationThread()
	{
		CODebugBase<LogChannel>.Log(LogChannel.Core, "Simulation started");
		while (true)
		{
			while (!Monitor.TryEnter(m_simulationFrameLock, SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				m_inSimulationStep = false;
				Monitor.Pulse(m_simulationFrameLock);
				// Pulse lets OnDestroy see that m_inSimulationStep is now false; the
				// one-millisecond wait rechecks the counter even if a pulse is missed.
				while (m_updateCounter == 0)
				{
					Monitor.Wait(m_simulationFrameLock, 1);
				}
				if (Terminated)
				{
					break;
				}
				m_updateCounter--;
				m_inSimulationStep = true;
			}
			finally
			{
				Monitor.Exit(m_simulationFrameLock);
			}
			// An exception is forwarded to the UI and logged, so a failing step does not end the
			// thread.
			try
			{
				m_simulationProfiler.BeginStep();
				try
				{
					SimulationStep();
				}
				finally
				{
					m_simulationProfiler.EndStep();
				}
			}
			catch (Exception ex)
			{
				UIView.ForwardException(ex);
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Simulation error: " + ex.Message + "\n" + ex.StackTrace);
			}
		}
		CODebugBase<LogChannel>.Log(LogChannel.Core, "Simulation terminated");
	}

	/// <summary>
	/// Runs queued actions, copies the view, then advances the simulation by FinalSimulationSpeed
	/// frames, wrapped in TerrainModify's begin and end update area calls.
	/// </summary>
	private void SimulationStep()
	{
		TerrainModify.BeginUpdateArea();
		try
		{
			// Each action is taken off under the lock but run outside it, so actions can queue
			// more actions, which this same loop then runs.
			while (m_hasActions)
			{
				while (!Monitor.TryEnter(m_simulationActions, SYNCHRONIZE_TIMEOUT))
				{
				}
				AsyncTaskBase asyncTaskBase;
				try
				{
					asyncTaskBase = m_simulationActions.Dequeue();
					m_hasActions = m_simulationActions.Count != 0;
				}
				finally
				{
					Monitor.Exit(m_simulationActions);
				}
				asyncTaskBase.Execute();
			}
			while (!Monitor.TryEnter(m_viewLock, SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				m_simulationView = m_tempView;
			}
			finally
			{
				Monitor.Exit(m_viewLock);
			}
			// Until simulation data has loaded, a step only runs actions and copies the view.
			if (!Singleton<LoadingManager>.instance.m_simulationDataLoaded)
			{
				return;
			}
			int finalSimulationSpeed = FinalSimulationSpeed;
			m_ThreadingWrapper.OnBeforeSimulationTick();
			if (Singleton<LoadingManager>.instance.m_loadingComplete)
			{
				m_currentTickIndex++;
			}
			// At speed 0 the loop runs once with i = 0, so managers are stepped with no frame
			// advance. At speed 3 it runs with i = 1, 2 and 3 and advances three frames.
			int num = ((finalSimulationSpeed != 0) ? 1 : 0);
			for (int i = num; i <= finalSimulationSpeed; i++)
			{
				if (i != 0)
				{
					// On the last frame of each 256-frame block, the build index is saved in that
					// block's slot of the 32-entry ring.
					if ((m_currentFrameIndex & 0xFF) == 255)
					{
						m_buildIndexHistory[(int)((m_currentFrameIndex >> 8) & 0x1Fu)] = m_currentBuildIndex;
					}
					m_ThreadingWrapper.OnBeforeSimulationFrame();
					m_currentFrameIndex++;
					m_metaData.m_currentDateTime += m_timePerFrame;
					// In game mode with day-night off, the offset is reset every frame so the day
					// frame stays at midday.
					if (!m_enableDayNight && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) != 0)
					{
						m_dayTimeOffsetFrames = DAYTIME_FRAMES / 2 - m_currentFrameIndex & (DAYTIME_FRAMES - 1);
					}
					m_dayTimeFrame = m_currentFrameIndex + m_dayTimeOffsetFrames & DAYTIME_FRAMES - 1;
					float num2 = (float)m_dayTimeFrame * DAYTIME_FRAME_TO_HOUR;
					m_metaData.m_currentDayHour = num2;
					// A change from night to day counts one night for the saved counter that the
					// 1001-night achievement checks.
					bool flag = num2 < SUNRISE_HOUR || num2 > SUNSET_HOUR;
					if (flag != m_isNightTime)
					{
						m_isNightTime = flag;
						if (!flag)
						{
							if (Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True)
							{
								// The counter update and unlock are handed to
								// ThreadHelper.dispatcher and not run on the simulation thread.
								ThreadHelper.dispatcher.Dispatch(delegate
								{
									if ((++m_nightCount.value == 1001) && (PlatformService.achievements["1001Nights"].achieved == false))
									{
										PlatformService.achievements["1001Nights"].Unlock();
									}
								});
							}
						}
					}
				}
				// Managers run once per loop pass, in registration order, with the pass number,
				// including the single pass at speed 0.
				for (int j = 0; j < m_managers.m_size; j++)
				{
					m_managers.m_buffer[j].SimulationStep(i);
				}
				if (i != 0)
				{
					m_ThreadingWrapper.OnAfterSimulationFrame();
				}
			}
			m_ThreadingWrapper.OnAfterSimulationTick();
		}
		finally
		{
			TerrainModify.EndUpdateArea();
		}
	}

	public static void Managers_EarlyUpdateData()
	{
		for (int i = 0; i < m_managers.m_size; i++)
		{
			m_managers.m_buffer[i].EarlyUpdateData();
		}
	}

	public static void Managers_UpdateData(UpdateMode mode, float minProgress, float maxProgress)
	{
		for (int i = 0; i < m_managers.m_size; i++)
		{
			// Progress moves linearly across managers; with 10 managers and a range from 0 to 1,
			// manager 3 reports 0.3 before its update.
			Singleton<LoadingManager>.instance.SetSimulationProgress(minProgress + (maxProgress - minProgress) * (float)i / (float)m_managers.m_size);
			m_managers.m_buffer[i].UpdateData(mode);
		}
	}

	public static void Managers_LateUpdateData(UpdateMode mode, float minProgress, float maxProgress)
	{
		for (int i = 0; i < m_managers.m_size; i++)
		{
			m_managers.m_buffer[i].LateUpdateData(mode);
		}
		// Managers' own late updates come first, then the blob load and any warm-up in this
		// class's LateUpdateData.
		Singleton<SimulationManager>.instance.LateUpdateData(mode, minProgress, maxProgress);
	}

	private void LateUpdateData(UpdateMode mode, float minProgress, float maxProgress)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("SimulationManager.LateUpdateData");
		m_SerializableDataWrapper.OnLoadData();
		// Games and scenarios newly started from a map first run 16384 warm-up frames, with each
		// manager stepped at SimulationStep(1000).
		if (mode == UpdateMode.NewGameFromMap || mode == UpdateMode.NewScenarioFromMap || mode == UpdateMode.UpdateScenarioFromMap)
		{
			int num = 16384;
			for (int i = 0; i < num; i++)
			{
				// Progress is reported only while bit 8 of i is clear, so in alternating runs of
				// 256 iterations.
				if ((i & 0x100) == 0)
				{
					Singleton<LoadingManager>.instance.SetSimulationProgress(minProgress + (maxProgress - minProgress) * (float)i / (float)num);
				}
				m_currentFrameIndex++;
				for (int j = 0; j < m_managers.m_size; j++)
				{
					m_managers.m_buffer[j].SimulationStep(1000);
				}
			}
			// Puts the frame index back where it was, so the warm-up leaves the starting frame
			// unchanged.
			m_currentFrameIndex -= (uint)num;
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}
}
