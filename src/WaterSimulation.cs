/*
 * Simulates water depth, flow, pollution and sea level on a 1081 × 1081 cell grid in a worker
 * thread named "Water", and turns the result into per-patch height and surface maps for terrain
 * rendering. The simulation thread moves a target frame through SimulationStep; the worker runs
 * one SimulateWater call per 64 frames and publishes its progress in m_waterFrameIndex. All
 * cross-thread state moves under m_simulationBufferLock using Wait and PulseAll. Two cell buffers
 * alternate as read and write targets, and three block bitmaps record where water was. The nested
 * Data class saves and restores the grid, sources and waves, using a handshake that parks the
 * worker while loading.
 */
using System;
using System.Threading;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.Math;
using ColossalFramework.UI;
using ColossalFramework.Importers;

/// <summary>
/// Lives as a Unity component. Awake allocates every buffer and starts the worker. Initialize must
/// hand over the terrain heights before any step reads them. OnDestroy sets Terminated so every
/// wait loop below exits.
/// </summary>
public class WaterSimulation: MonoBehaviour
{
	/// <summary>
	/// Save-game container for the water state. Serialize and Deserialize must write and read the
	/// same streams and values in the same order. AfterDeserialize then copies the loaded grid into
	/// the other buffer and rebuilds the water bitmaps; until EnableWaterFlow is called, the worker
	/// stays in ReadyForLoad.
	/// </summary>
	public class Data : IDataContainer
	{
		/// <summary>
		/// Writes the grid as four encoded streams (heights, pollution, X velocities, Z
		/// velocities), then the source and wave lists, sea level, both pollution dispose rates and
		/// the water frame index. Pollution and velocities are written only for cells where they
		/// can be nonzero, which Deserialize works out again from the heights it reads first.
		/// </summary>
		public void Serialize (DataSerializer s)
		{
			LoadingManager.instance.m_loadingProfilerSimulation.BeginSerialize (s, "WaterSimulation");
			var waterSimulation = Singleton<TerrainManager>.instance.WaterSimulation;

			// Every lock in this class is taken by spinning on a zero-timeout TryEnter rather than
			// a blocking Enter.
			while (!Monitor.TryEnter (waterSimulation.m_simulationBufferLock, 0)) {
			}
			try {
				// Asks the worker to catch up to the current simulation frame and waits until
				// m_waterFrameIndex reaches it, so the saved buffer belongs to that frame. If
				// either side terminates while it waits, the method returns before writing
				// anything.
				waterSimulation.m_simulationFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
				Monitor.PulseAll (waterSimulation.m_simulationBufferLock);

				while (waterSimulation.m_simulationFrameIndex > waterSimulation.m_waterFrameIndex && waterSimulation.m_simulationStatus != Status.Terminated) {
					Monitor.Wait (waterSimulation.m_simulationBufferLock, 1);
					if (Singleton<SimulationManager>.instance.Terminated ||
					    waterSimulation.m_simulationStatus == Status.Terminated) {
						return;
					}
				}
			} finally {
				Monitor.Exit (waterSimulation.m_simulationBufferLock);
			}

			int resolution = 1080;
			// BeginRead raises m_readLockCount, which stops SetCurrentWaterFrame from crossing a
			// 64-frame boundary and swapping buffers while this loop reads. EndRead in the finally
			// block releases the count even if writing throws.
			Cell[] buffer = waterSimulation.BeginRead ();
			try {
				int arrayLength = buffer.Length;
				var encodedHeights = EncodedArray.UShort.BeginWrite (s);
				for (int i = 0; i < arrayLength; i++) {
					encodedHeights.Write (buffer [i].m_height);
				}
				encodedHeights.EndWrite ();
				// Pollution is stored only for wet cells; a dry cell's pollution loads back as 0.
				var encodedPollution = EncodedArray.UShort.BeginWrite (s);
				for (int j = 0; j < arrayLength; j++) {
					Cell cell = buffer [j];
					if (cell.m_height != 0) {
						encodedPollution.Write (cell.m_pollution);
					}
				}
				encodedPollution.EndWrite ();
				// An X velocity sits on the edge between a cell and its right neighbour, so it is
				// kept when either side is wet. Example: in row 0, with column 4 dry and column 5
				// wet, entry 4 is written. The last column (l == 1080) has no right neighbour and
				// counts only itself.
				var encodedVelocityX = EncodedArray.Short.BeginWrite (s);
				for (int k = 0; k <= resolution; k++) {
					for (int l = 0; l <= resolution; l++) {
						int index = k * (resolution + 1) + l;
						Cell cell = buffer [index];
						if (cell.m_height != 0 || (l < resolution && buffer [index + 1].m_height != 0)) {
							encodedVelocityX.Write (cell.m_velocityX);
						}
					}
				}
				encodedVelocityX.EndWrite ();
				// Z velocities follow the same rule with the neighbour one row further on, at
				// index + 1081; the last row checks only itself.
				var encodedVelocityZ = EncodedArray.Short.BeginWrite (s);
				for (int m = 0; m <= resolution; m++) {
					for (int n = 0; n <= resolution; n++) {
						int index = m * (resolution + 1) + n;
						Cell cell = buffer [index];
						if (cell.m_height != 0 || (m < resolution && buffer [index + resolution + 1].m_height != 0)) {
							encodedVelocityZ.Write (cell.m_velocityZ);
						}
					}
				}
				encodedVelocityZ.EndWrite ();
				// List sizes are written as 16-bit counts. CreateWaterSource and CreateWaterWave
				// stop growing at 65535 entries, so the counts fit.
				s.WriteUInt16 ((uint)waterSimulation.m_waterSources.m_size);
				for (int sourceIndex = 0; sourceIndex < waterSimulation.m_waterSources.m_size; sourceIndex++) {
					waterSimulation.m_waterSources.m_buffer [sourceIndex].Serialize (s);
				}
				s.WriteUInt16 ((uint)waterSimulation.m_waterWaves.m_size);
				for (int waveIndex = 0; waveIndex < waterSimulation.m_waterWaves.m_size; waveIndex++) {
					waterSimulation.m_waterWaves.m_buffer [waveIndex].Serialize (s);
				}

			    // Deserialize reads each of these trailing values, in this same order, only when
			    // the save's version reaches that value's threshold.
			    s.WriteFloat (waterSimulation.m_currentSeaLevel);

			    s.WriteInt8 (waterSimulation.m_tempPollutionDisposeRate);
			    s.WriteInt8 (waterSimulation.m_finalPollutionDisposeRate);

				s.WriteUInt32 (waterSimulation.m_waterFrameIndex);
			} finally {
				waterSimulation.EndRead ();
			}
			LoadingManager.instance.m_loadingProfilerSimulation.EndSerialize (s, "WaterSimulation");
		}

		/// <summary>
		/// Parks the worker, then overwrites buffer 0 directly instead of going through BeginRead.
		/// Reading mirrors Serialize: heights come first, then pollution and velocities only where
		/// the heights show an entry was written. Version checks handle older formats, with
		/// defaults for values they lack.
		/// </summary>
		public void Deserialize (DataSerializer s)
		{
			LoadingManager.instance.m_loadingProfilerSimulation.BeginDeserialize (s, "WaterSimulation");

			var waterSimulation = Singleton<TerrainManager>.instance.WaterSimulation;
			while (!Monitor.TryEnter (waterSimulation.m_simulationBufferLock, 0)) {
			}
			try {
				// Handshake with WaterThread or SetCurrentWaterFrame. A running worker is set to
				// WaitingForLoad and answers with ReadyForLoad once it stops. A worker that is
				// neither running nor terminated is set to ReadyForLoad here directly. Either way,
				// the loop below returns only when the worker will not touch the buffers, or has
				// terminated.
				if (waterSimulation.m_simulationStatus == Status.Running) {
					waterSimulation.m_simulationStatus = Status.WaitingForLoad;
					Monitor.PulseAll (waterSimulation.m_simulationBufferLock);
				} else if (waterSimulation.m_simulationStatus != Status.Terminated) {
					waterSimulation.m_simulationStatus = Status.ReadyForLoad;
				}

				while (waterSimulation.m_simulationStatus != Status.ReadyForLoad && waterSimulation.m_simulationStatus != Status.Terminated) {
					Monitor.Wait (waterSimulation.m_simulationBufferLock, 1);
				}
			} finally {
				Monitor.Exit (waterSimulation.m_simulationBufferLock);
			}

			int resolution = 1080;
			// Only buffer 0 is filled here; AfterDeserialize copies it to the other buffer.
			Cell[] buffer = waterSimulation.m_waterBuffers [0];
			int arrayLength = buffer.Length;
			EncodedArray.UShort encodedHeights = EncodedArray.UShort.BeginRead (s);
			for (int i = 0; i < arrayLength; i++) {
				buffer [i].m_height = encodedHeights.Read ();
			}
			encodedHeights.EndRead ();
			EncodedArray.UShort encodedPollution = EncodedArray.UShort.BeginRead (s);
			for (int j = 0; j < arrayLength; j++) {
				if (buffer [j].m_height == 0) {
					buffer [j].m_pollution = 0;
				} else {
					buffer [j].m_pollution = encodedPollution.Read ();
				}
			}
			encodedPollution.EndRead ();
			// Saves below version 42 stored one velocity per wet cell, not one per edge with a wet
			// side. A dry cell next to water therefore loads with zero velocity.
			if (s.version >= 42u) {
				EncodedArray.Short encodedVelocityX = EncodedArray.Short.BeginRead (s);
				for (int k = 0; k <= resolution; k++) {
					for (int l = 0; l <= resolution; l++) {
						int index = k * (resolution + 1) + l;
						if (buffer [index].m_height != 0 || (l < resolution && buffer [index + 1].m_height != 0)) {
							buffer [index].m_velocityX = encodedVelocityX.Read ();
						} else {
							buffer [index].m_velocityX = 0;
						}
					}
				}
				encodedVelocityX.EndRead ();
			} else {
				EncodedArray.Short encodedVelocity = EncodedArray.Short.BeginRead (s);
				for (int m = 0; m < arrayLength; m++) {
					if (buffer [m].m_height == 0) {
						buffer [m].m_velocityX = 0;
					} else {
						buffer [m].m_velocityX = encodedVelocity.Read ();
					}
				}
				encodedVelocity.EndRead ();
			}
			if (s.version >= 42u) {
				EncodedArray.Short encodedVelocityZ = EncodedArray.Short.BeginRead (s);
				for (int n = 0; n <= resolution; n++) {
					for (int x = 0; x <= resolution; x++) {
						int index = n * (resolution + 1) + x;
						if (buffer [index].m_height != 0 || (n < resolution && buffer [index + resolution + 1].m_height != 0)) {
							buffer [index].m_velocityZ = encodedVelocityZ.Read ();
						} else {
							buffer [index].m_velocityZ = 0;
						}
					}
				}
				encodedVelocityZ.EndRead ();
			} else {
				EncodedArray.Short encodedVelocity2 = EncodedArray.Short.BeginRead (s);
				for (int cellIndex = 0; cellIndex < arrayLength; cellIndex++) {
					if (buffer [cellIndex].m_height == 0) {
						buffer [cellIndex].m_velocityZ = 0;
					} else {
						buffer [cellIndex].m_velocityZ = encodedVelocity2.Read ();
					}
				}
				encodedVelocity2.EndRead ();
			}
			// Source IDs are 1-based list positions, so entries are appended in saved order to
			// keep those IDs pointing at the same sources.
			uint count = s.ReadUInt16 ();
			waterSimulation.m_waterSources.Clear ();
			waterSimulation.m_waterSources.EnsureCapacity ((int)count);
			for (uint itemIndex = 0u; itemIndex < count; itemIndex += 1u) {
				WaterSource item = new WaterSource ();
				item.Deserialize (s);
				waterSimulation.m_waterSources.Add (item);
			}
			waterSimulation.m_waterWaves.Clear ();
			// Waves exist only in saves from version 259 on; older saves leave the list empty
			// after the Clear above.
			if (s.version >= 259u) {
				count = s.ReadUInt16 ();
				waterSimulation.m_waterWaves.EnsureCapacity ((int)count);
				for (uint itemIndex = 0u; itemIndex < count; itemIndex += 1u) {
					WaterWave item = new WaterWave ();
					item.Deserialize (s);
					waterSimulation.m_waterWaves.Add (item);
				}
			}

		    // Each value missing from an older save gets a default: sea level 40 and dispose rates
		    // 0. For saves before version 173, the water frame index is set in AfterDeserialize
		    // instead.
		    if (s.version >= 131u)
		    {
		        waterSimulation.m_currentSeaLevel = s.ReadFloat();
		    }
		    else
		    {
		        waterSimulation.m_currentSeaLevel = WaterSimulation.DEFAULT_SEA_LEVEL;
		    }

		    if (s.version >= 147u)
		    {
		        waterSimulation.m_tempPollutionDisposeRate = s.ReadInt8();
		        waterSimulation.m_finalPollutionDisposeRate = s.ReadInt8();
		    }
		    else
		    {
		        waterSimulation.m_tempPollutionDisposeRate = 0;
		        waterSimulation.m_finalPollutionDisposeRate = 0;
		    }

		    if (s.version >= 173u)
			{
				waterSimulation.m_waterFrameIndex = s.ReadUInt32();
				waterSimulation.m_waterFrameIndex2 = waterSimulation.m_waterFrameIndex;
			}

			// Setting the next level equal to the current one and clearing the reset flag means
			// the first SimulateWater after a load sees no sea-level change.
			waterSimulation.m_nextSeaLevel = waterSimulation.m_currentSeaLevel;
			waterSimulation.m_resetWater = false;
			LoadingManager.instance.m_loadingProfilerSimulation.EndDeserialize (s, "WaterSimulation");
		}

		/// <summary>
		/// Runs once essential scenes are loaded. It brings every buffer, frame index and bitmap
		/// into line with the freshly loaded grid in buffer 0.
		/// </summary>
		public void AfterDeserialize (DataSerializer s)
		{
			LoadingManager.instance.m_loadingProfilerSimulation.BeginAfterDeserialize (s, "WaterSimulation");

			LoadingManager.instance.WaitUntilEssentialScenesLoaded();
		    int resolution = 1080;
			var waterSimulation = Singleton<TerrainManager>.instance.WaterSimulation;
			Cell[] buffer = waterSimulation.m_waterBuffers [0];
			// All buffers start equal, so whichever one the first step reads holds the loaded
			// grid.
			for (int bufferIndex = 1; bufferIndex < waterSimulation.m_waterBuffers.Length; bufferIndex++) {
				Array.Copy (buffer, waterSimulation.m_waterBuffers [bufferIndex], buffer.Length);
			}
			waterSimulation.m_simulationFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
			// Saves before version 173 carry no water frame, so it is set to the start of the
			// current 64-frame period: frame 1000 becomes 1000 & ~63 = 960. SimulateWater derives
			// its start frame and buffer choice from this value.
			if (s.version < 173u)
			{
				waterSimulation.m_waterFrameIndex = (Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFFFFFFC0u);
				waterSimulation.m_waterFrameIndex2 = (Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFFFFFFC0u);
			}

			waterSimulation.m_renderingFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
			ulong[] waterExists = waterSimulation.m_waterExists1;
			ulong[] waterExists2 = waterSimulation.m_waterExists2;
			ulong[] waterExists3 = waterSimulation.m_waterExists3;
			// (1080 + 63) >> 6 = 17, the same block size as m_bitCells. Each bitmap entry covers
			// 17 grid rows and each bit covers 17 columns; 1081 / 17 rounds up to 64 blocks per
			// axis.
			int bitCells = (resolution + 63) >> 6;
			int cellIndex = 0;
			int currentRow = 0;
			ulong rowBits = 0uL;
			// Rows are scanned in order, and the bits gathered for one block row are flushed when
			// the block row changes. Example: a wet cell at row 35, column 100 sets bit 100 / 17 =
			// 5 of entry 35 / 17 = 2. All three bitmaps get the same value, so the rotation in
			// SimulateWater starts from a consistent state.
			for (int i = 0; i <= resolution; i++) {
				int row = i / bitCells;
				if (row != currentRow) {
					waterExists [currentRow] = rowBits;
					waterExists2 [currentRow] = rowBits;
					waterExists3 [currentRow] = rowBits;
					rowBits = 0uL;
					currentRow = row;
				}
				for (int j = 0; j <= resolution; j++) {
					Cell cell = buffer [cellIndex];
					if (cell.m_height != 0) {
						rowBits |= (1uL << (j / bitCells));
					}
					cellIndex++;
				}
			}
			// The loop never sees the block-row index change after the last block row, so that row
			// is flushed here.
			waterExists [currentRow] = rowBits;
			waterExists2 [currentRow] = rowBits;
			waterExists3 [currentRow] = rowBits;
			LoadingManager.instance.m_loadingProfilerSimulation.EndAfterDeserialize (s, "WaterSimulation");
		}
	}

	/// <summary>
	/// Worker state, guarded by m_simulationBufferLock. Running lets steps proceed. WaitingForLoad
	/// is a request from Deserialize, which the worker acknowledges by switching to ReadyForLoad;
	/// EnableWaterFlow turns that back into Running. Terminated, set by OnDestroy, ends every wait
	/// and the worker loop.
	/// </summary>
	public enum Status
	{
		None,
		Running,
		WaitingForLoad,
		ReadyForLoad,
		Terminated
	}

	/// <summary>
	/// One grid point. m_height is water depth added on top of the terrain height from
	/// m_heightBuffer, and each velocity is the amount of depth moved to a neighbour in one step,
	/// in the same units.
	/// </summary>
	public struct Cell
	{
		public ushort m_height;

		/// <summary>
		/// Pollution carried by the water. The velocity pass clamps it to m_height, and it moves in
		/// proportion to the share of depth that flows.
		/// </summary>
		public ushort m_pollution;

		/// <summary>
		/// A positive value moves water to the cell at x + 1; a negative value pulls water from
		/// that cell into this one. m_velocityZ does the same toward the next row (index + 1081).
		/// Both are kept within ±32766.
		/// </summary>
		public short m_velocityX;

		public short m_velocityZ;
	}
	
	/// <summary>
	/// In world height units. SimulateWater multiplies sea levels by 64 to get grid units, so 40
	/// becomes 2560.
	/// </summary>
	public const float DEFAULT_SEA_LEVEL = 40f;

	public const float MAX_SEA_LEVEL = 500f;

	public ThreadProfiler m_waterProfiler;

	/// <summary>
	/// Frame the simulation side wants the water to reach; set by SimulationStep and Serialize.
	/// </summary>
	private uint m_simulationFrameIndex;

	/// <summary>
	/// Last frame passed to EndTerrainUpdate. SetCurrentWaterFrame compares it with
	/// m_waterFrameIndex2 when asked to wait for rendering.
	/// </summary>
	private uint m_renderingFrameIndex;

	/// <summary>
	/// Worker progress in frames. Each SimulateWater call moves it from a multiple of 64 toward the
	/// next one, and bit 6 selects the buffer that readers get.
	/// </summary>
	private uint m_waterFrameIndex;

    /// <summary>
    /// Same progress, measured only by the patches refreshed out of 81 per step.
    /// </summary>
    private uint m_waterFrameIndex2;

	private Status m_simulationStatus;

	private Thread m_simulationThread;

	/// <summary>
	/// Guards the status, all frame indices and m_readLockCount, and is the object every Wait and
	/// PulseAll in this class uses.
	/// </summary>
	private object m_simulationBufferLock;

	/// <summary>
	/// Two full grids of 1081 × 1081 cells. During a step one is read and the other written, and
	/// they swap roles every 64 frames.
	/// </summary>
	[NonSerialized]
	private Cell[][] m_waterBuffers;

	/// <summary>
	/// Terrain height per grid cell, in the same units as Cell.m_height; handed in by Initialize
	/// and only read here.
	/// </summary>
	private ushort[] m_heightBuffer;

	/// <summary>
	/// Three bitmaps of where water exists, each 64 entries of 64 bits, with one bit per block of
	/// m_bitCells × m_bitCells cells. SimulateWater rotates their roles every step: one holds the
	/// last step's result and is read, one is cleared and rewritten, and one is two steps old.
	/// </summary>
	private ulong[] m_waterExists1;

	private ulong[] m_waterExists2;

	private ulong[] m_waterExists3;

	/// <summary>
	/// 81 patch maps for 9 × 9 patches of 120 cells. Each height map is 128 × 128 texels of 4
	/// bytes, and each surface map is 64 × 64 texels of 3 bytes.
	/// </summary>
	[NonSerialized]
	public byte[][] m_heightMaps;

	/// <summary>
	/// Per patch: x and y hold the previous, and z and w the current, minimum and maximum of the
	/// height map in world units.
	/// </summary>
	[NonSerialized]
	public Vector4[] m_heightBounds;

	[NonSerialized]
	public byte[][] m_surfaceMapsA;

	[NonSerialized]
	public byte[][] m_surfaceMapsB;

	[NonSerialized]
	public FastList<WaterSource> m_waterSources;

	[NonSerialized]
	public FastList<WaterWave> m_waterWaves;

	[NonSerialized]
	private FastList<WaterWave> m_tsunamiWaves;

	[NonSerialized]
	private FastList<WaterWave> m_impactWaves;

	[NonSerialized]
	public volatile float m_currentSeaLevel;

	[NonSerialized]
	public volatile float m_nextSeaLevel;

	[NonSerialized]
	public volatile bool m_resetWater;

	private int m_bitCells;

	/// <summary>
	/// Number of BeginRead calls without a matching EndRead.
	/// </summary>
	private int m_readLockCount;

	/// <summary>
	/// Counts steps. Its low bits choose evaporation, rounding direction and pollution decay, and
	/// it seeds the step's randomizer.
	/// </summary>
	private int m_stepIndex;

	/// <summary>
	/// AddPollutionDisposeRate accumulates into the temp value. Every 256 frames, SimulationStep
	/// copies it into the final value and resets the temp value to 1. The worker reads only the
	/// final value.
	/// </summary>
	private int m_tempPollutionDisposeRate;
	private int m_finalPollutionDisposeRate;

	/// <summary>
	/// Returns the buffer the current step reads, not the one it writes. Example: m_waterFrameIndex
	/// 130 gives 130 &gt;&gt; 6 = 2 and ~2 &amp; 1 = 1, so buffer 1, which SimulateWater with start
	/// frame 128 uses as readBuffer. Each call must be matched by EndRead, because the count blocks
	/// buffer swaps.
	/// </summary>
	public Cell[] BeginRead ()
	{
		while (!Monitor.TryEnter (m_simulationBufferLock, 0)) {
		}
		try {
			m_readLockCount++;
			return m_waterBuffers [~(m_waterFrameIndex >> 6) & 1u];
		} finally {
			Monitor.Exit (m_simulationBufferLock);
		}
	}

	/// <summary>
	/// When the last reader leaves, PulseAll wakes SetCurrentWaterFrame, which may be waiting to
	/// publish a 64-frame boundary.
	/// </summary>
	public void EndRead ()
	{
		while (!Monitor.TryEnter (m_simulationBufferLock, 0)) {
		}
		try {
			if (--m_readLockCount == 0) {
				Monitor.PulseAll (m_simulationBufferLock);
			}
		} finally {
			Monitor.Exit (m_simulationBufferLock);
		}
	}
	
	/// <summary>
	/// Allocates every buffer before starting the worker, because WaterThread reads the status and
	/// lock straight away. Status begins as Running, so steps start as soon as SimulationStep moves
	/// the target frame past the water frame.
	/// </summary>
	private void Awake ()
	{
		m_waterProfiler = new ThreadProfiler ();
		int resolution = 1080;
		m_waterBuffers = new Cell[2][];
		for (int i = 0; i < m_waterBuffers.Length; i++) {
			m_waterBuffers [i] = new Cell[(resolution + 1) * (resolution + 1)];
		}
		m_heightMaps = new byte[81][];
		m_surfaceMapsA = new byte[81][];
		m_surfaceMapsB = new byte[81][];
		for (int j = 0; j < m_heightMaps.Length; j++) {
			m_heightMaps [j] = new byte[65536];
			m_surfaceMapsA [j] = new byte[12288];
			m_surfaceMapsB [j] = new byte[12288];
		}
		m_heightBounds = new Vector4[81];
		m_waterSources = new FastList<WaterSource> ();
		m_waterWaves = new FastList<WaterWave> ();
		m_tsunamiWaves = new FastList<WaterWave> ();
		m_impactWaves = new FastList<WaterWave> ();

		m_currentSeaLevel = WaterSimulation.DEFAULT_SEA_LEVEL;
		m_nextSeaLevel = WaterSimulation.DEFAULT_SEA_LEVEL;
		m_resetWater = false;

		m_tempPollutionDisposeRate = 1;
		m_finalPollutionDisposeRate = 1;

		// 17 matches (1080 + 63) >> 6 in AfterDeserialize: 64 blocks of 17 cover the 1081 rows and
		// columns.
		m_bitCells = 17;
		m_waterExists1 = new ulong[64];
		m_waterExists2 = new ulong[64];
		m_waterExists3 = new ulong[64];
		m_simulationBufferLock = new object ();
		m_simulationStatus = Status.Running;
		m_simulationThread = new Thread (WaterThread);
		m_simulationThread.Name = "Water";
		m_simulationThread.Priority = SimulationManager.SIMULATION_PRIORITY;
		m_simulationThread.Start ();
		if (!m_simulationThread.IsAlive) {
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Water simulation thread failed to start!");
		}
	}
	
	/// <summary>
	/// Stores the terrain array by reference. It has to cover 1081 × 1081 cells, because every step
	/// and map fill indexes it with grid indices.
	/// </summary>
	public void Initialize (ushort[] heights)
	{
		m_heightBuffer = heights;
	}
	
	/// <summary>
	/// Setting Terminated and pulsing ends WaterThread's loop and makes SetCurrentWaterFrame abort
	/// a running step. It also releases Serialize, Deserialize and SimulationStep from their waits.
	/// </summary>
	private void OnDestroy ()
	{
		while (!Monitor.TryEnter (m_simulationBufferLock, 0)) {
		}
		try {
			m_simulationStatus = Status.Terminated;
			Monitor.PulseAll (m_simulationBufferLock);
		} finally {
			Monitor.Exit (m_simulationBufferLock);
		}
	}
	
	/// <summary>
	/// Tests a cell rectangle against all three bitmaps, widened by one cell below and two above
	/// before converting to blocks. Example: minX 0 and maxX 119 give blocks (−1) / 17 = 0 up to
	/// 121 / 17 = 7. ORing the three bitmaps covers water from the current and the two previous
	/// steps.
	/// </summary>
	public bool WaterExists (int minX, int minZ, int maxX, int maxZ)
	{
		minX = Mathf.Max ((minX - 1) / m_bitCells, 0);
		minZ = Mathf.Max ((minZ - 1) / m_bitCells, 0);
		maxX = Mathf.Min ((maxX + 2) / m_bitCells, 63);
		maxZ = Mathf.Min ((maxZ + 2) / m_bitCells, 63);
		// Keeps bits minX..maxX. Shifting all ones left by minX clears the low bits, and the
		// complement of ...FFFE shifted by maxX keeps bits 0..maxX. For maxX 63 the shifted value
		// is 0, so the whole upper range stays set.
		ulong mask = (ulong.MaxValue << minX) & ~(0xFFFFFFFFFFFFFFFEuL << maxX);
		for (int i = minZ; i <= maxZ; i++) {
			if (((m_waterExists1[i] | m_waterExists2[i] | m_waterExists3[i]) & mask) != 0uL) {
				return true;
			}
		}
		return false;
	}
	
	/// <summary>
	/// Point form with no margin: cell (100, 35) checks bit 100 / 17 = 5 of entry 35 / 17 = 2 in
	/// all three bitmaps.
	/// </summary>
	public bool WaterExists (int x, int z)
	{
		x /= m_bitCells;
		z /= m_bitCells;
		return ((m_waterExists1[z] | m_waterExists2[z] | m_waterExists3[z]) & (1uL << x)) != 0uL;
	}

	/// <summary>
	/// Gives the renderer the last frame it reported, plus a target 32 frames past the simulation's
	/// reference frame that is never earlier than the reported frame. EndTerrainUpdate stores the
	/// frame the renderer reached.
	/// </summary>
	public void BeginTerrainUpdate (out uint renderingFrameIndex, out uint targetFrameIndex)
	{
		renderingFrameIndex = m_renderingFrameIndex;
		targetFrameIndex = Singleton<SimulationManager>.instance.m_referenceFrameIndex + 0x20u;
		if (targetFrameIndex < renderingFrameIndex) {
			targetFrameIndex = renderingFrameIndex;
		}
	}
	
	/// <summary>
	/// Pulsing wakes SetCurrentWaterFrame if it is waiting for rendering to move past the patch
	/// frame.
	/// </summary>
	public void EndTerrainUpdate (uint renderingFrameIndex)
	{
		while (!Monitor.TryEnter (m_simulationBufferLock, 0)) {
		}
		try {
			m_renderingFrameIndex = renderingFrameIndex;
			Monitor.PulseAll (m_simulationBufferLock);
		} finally {
			Monitor.Exit (m_simulationBufferLock);
		}
	}
	
	/// <summary>
	/// Returns the entry for a 1-based ID while leaving the m_waterSources monitor held.
	/// UnlockWaterSource must follow on the same thread, since it stores the entry back and exits
	/// the monitor. SimulateWater takes the same monitor, so holding it stalls the source phase.
	/// </summary>
	public WaterSource LockWaterSource (ushort source)
	{
		while (!Monitor.TryEnter (m_waterSources, 0)) {
		}
		return m_waterSources.m_buffer [source - 1];
	}
	
	public void UnlockWaterSource (ushort source, WaterSource sourceData)
	{
		m_waterSources.m_buffer [source - 1] = sourceData;
		Monitor.Exit (m_waterSources);
	}
	
	/// <summary>
	/// Reuses the first slot whose m_type is 0 before appending, and returns the slot position plus
	/// one, so 0 is never a valid ID. It fails only when all 65535 slots are in use.
	/// </summary>
	public bool CreateWaterSource (out ushort source, WaterSource sourceData)
	{
		source = 0;
		while (!Monitor.TryEnter (m_waterSources, 0)) {
		}
		try {
			for (int i = 0; i < m_waterSources.m_size; i++) {
				if (m_waterSources.m_buffer [i].m_type == 0) {
					source = (ushort)(i + 1);
					m_waterSources.m_buffer [i] = sourceData;
					return true;
				}
			}
			if (source == 0 && m_waterSources.m_size < 65535) {
				source = (ushort)(m_waterSources.m_size + 1);
				m_waterSources.Add (sourceData);
				return true;
			}
		} finally {
			Monitor.Exit (m_waterSources);
		}
		return false;
	}
	
	/// <summary>
	/// Marks the slot free, then trims every free slot at the end of the list so that m_size ends
	/// at the last used slot. Example: with slots used, free, used, releasing ID 3 leaves m_size at
	/// 1.
	/// </summary>
	public void ReleaseWaterSource (ushort source)
	{
		while (!Monitor.TryEnter (m_waterSources, 0)) {
		}
		try {
			m_waterSources.m_buffer [(int)(source - 1)].m_type = 0;
			while (m_waterSources.m_size != 0 && m_waterSources.m_buffer [m_waterSources.m_size - 1].m_type == 0) {
				m_waterSources.m_size--;
			}
		} finally {
			Monitor.Exit (m_waterSources);
		}
	}
	
	/// <summary>
	/// Same slot scheme as CreateWaterSource, applied to waves.
	/// </summary>
	public bool CreateWaterWave (out ushort wave, WaterWave waveData)
	{
		wave = 0;
		while (!Monitor.TryEnter (m_waterWaves, 0)) {
		}
		try {
			for (int i = 0; i < m_waterWaves.m_size; i++) {
				if (m_waterWaves.m_buffer [i].m_type == 0) {
					wave = (ushort)(i + 1);
					m_waterWaves.m_buffer [i] = waveData;
					return true;
				}
			}
			if (wave == 0 && m_waterWaves.m_size < 65535) {
				wave = (ushort)(m_waterWaves.m_size + 1);
				m_waterWaves.Add (waveData);
				return true;
			}
		} finally {
			Monitor.Exit (m_waterWaves);
		}
		return false;
	}
	
	/// <summary>
	/// SimulateWater calls this while already holding the m_waterWaves monitor, which the same
	/// thread is allowed to re-enter.
	/// </summary>
	public void ReleaseWaterWave (ushort wave)
	{
		while (!Monitor.TryEnter (m_waterWaves, 0)) {
		}
		try {
			m_waterWaves.m_buffer [(int)(wave - 1)].m_type = 0;
			while (m_waterWaves.m_size != 0 && m_waterWaves.m_buffer [m_waterWaves.m_size - 1].m_type == 0) {
				m_waterWaves.m_size--;
			}
		} finally {
			Monitor.Exit (m_waterWaves);
		}
	}

    /// <summary>
    /// Adds to the rate being collected for the next 256-frame period, kept within 0..127. Example:
    /// starting from 1, three calls with +2 give 7; after the next latch, pollution decays on 7 of
    /// every 16 steps.
    /// </summary>
    public void AddPollutionDisposeRate(int delta)
    {
        m_tempPollutionDisposeRate = Mathf.Clamp(m_tempPollutionDisposeRate + delta, 0, 127);
    }

    /// <summary>
    /// Returns the rate latched at the last 256-frame boundary, not the one still being collected.
    /// </summary>
    public int GetPollutionDisposeRate()
    {
        return m_finalPollutionDisposeRate;
    }

    /// <summary>
    /// Called by the simulation side each frame. It moves the target frame and blocks until the
    /// worker is no more than one frame behind. A subStep of 1000 skips everything.
    /// </summary>
    public void SimulationStep(int subStep)
    {
        if (subStep != 1000)
        {
            while (!Monitor.TryEnter(m_simulationBufferLock, 0))
            {
            }
            try
            {
                m_simulationFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
                // Every 256 frames (low byte zero), the collected dispose rate becomes the one the
                // worker uses, and collection restarts at 1. A subStep of 0 never latches.
                if (subStep != 0 && (m_simulationFrameIndex & 0xFF) == 0)
                {
                    m_finalPollutionDisposeRate = m_tempPollutionDisposeRate;
                    m_tempPollutionDisposeRate = 1;
                }
                Monitor.PulseAll(m_simulationBufferLock);
                // Waits 1 ms at a time so that termination of either side ends the wait; the
                // return leaves the monitor through the finally block.
                while (m_simulationFrameIndex > m_waterFrameIndex + 1 &&
                       m_simulationStatus != Status.Terminated)
                {
                    Monitor.Wait(m_simulationBufferLock, 1);
                    if (Singleton<SimulationManager>.instance.Terminated || m_simulationStatus == Status.Terminated)
                    {
                        return;
                    }
                }
            }
            finally
            {
                Monitor.Exit(m_simulationBufferLock);
            }
        }
    }
	
	/// <summary>
	/// Rebuilds one patch's height and surface maps from buffer 0 and m_waterExists1, then flags
	/// the patch in TerrainManager. Example: x 2, z 1 is patch 11, covering cells 240..359. With
	/// the 4-cell border it fills cells 236..363, and xOffset −236 maps them to texels 0..127.
	/// </summary>
	public void UpdatePatch (int x, int z)
	{
		WaterSimulation.Cell[] buffer = m_waterBuffers[0];
		ulong[] waterExists = m_waterExists1;
		int patchSize = 120;
		int index = z * 9 + x;
		int minPatchX = patchSize * x;
		int maxPatchX = patchSize * (x + 1);
		int minPatchZ = patchSize * z;
		int maxPatchZ = patchSize * (z + 1);
		int border = (128 - patchSize >> 1);
		int xOffset = 64 - patchSize * x - (patchSize >> 1);
		int zOffset = 64 - patchSize * z - (patchSize >> 1);
		int minX = minPatchX - border;
		int maxX = maxPatchX + border - 1;
		int minZ = minPatchZ - border;
		int maxZ = maxPatchZ + border - 1;
		this.FillHeightMap(minX, minZ, maxX, maxZ, this.m_heightMaps[index], ref this.m_heightBounds[index], xOffset, zOffset, buffer, waterExists);
		this.FillHeightMap(minX, minZ, maxX, maxZ, this.m_heightMaps[index], ref this.m_heightBounds[index], xOffset, zOffset, buffer, waterExists);
		// Surface maps work at half resolution: border 2, cell range halved and clamped to 0..540,
		// and texel offset 32 − 60·x − 30.
		border = (64 - (patchSize >> 1) >> 1);
		xOffset = 32 - (patchSize >> 1) * x - (patchSize >> 2);
		zOffset = 32 - (patchSize >> 1) * z - (patchSize >> 2);
		minX = Mathf.Max((minPatchX >> 1) - border, 0);
		maxX = Mathf.Min((maxPatchX >> 1) + border - 1, 540);
		minZ = Mathf.Max((minPatchZ >> 1) - border, 0);
		maxZ = Mathf.Min((maxPatchZ >> 1) + border - 1, 540);
		this.FillSurfaceMap(minX, minZ, maxX, maxZ, this.m_surfaceMapsA[index], this.m_surfaceMapsB[index], xOffset, zOffset, buffer, waterExists);
		Singleton<TerrainManager>.instance.m_patches[index].m_waterInitialized = false;
		Singleton<TerrainManager>.instance.m_patches[index].m_waterExists = 0;
	}
	
	/// <summary>
	/// Restarts the worker only if it is parked in ReadyForLoad; in any other state it does
	/// nothing.
	/// </summary>
	public void EnableWaterFlow ()
	{
		while (!Monitor.TryEnter (m_simulationBufferLock, 0)) {
		}
		try {
			if (m_simulationStatus == Status.ReadyForLoad) {
				m_simulationStatus = Status.Running;
				Monitor.PulseAll (m_simulationBufferLock);
			}
		} finally {
			Monitor.Exit (m_simulationBufferLock);
		}
	}
	
	/// <summary>
	/// Worker loop. It waits under the lock until there is a frame to reach and the status is
	/// Running, copies the dispose rate, then runs one step outside the lock so other threads can
	/// take the lock meanwhile.
	/// </summary>
	private void WaterThread ()
	{
		while (true) {
			int pollutionDisposeRate = 0;
			while (!Monitor.TryEnter (m_simulationBufferLock, 0)) {
			}
			try {
				// While idle, it answers a load request by switching WaitingForLoad to
				// ReadyForLoad; the 1 ms waits keep it responsive to Terminated.
				while ((m_waterFrameIndex >= m_simulationFrameIndex || m_simulationStatus != Status.Running) && m_simulationStatus != Status.Terminated) {
					if (m_simulationStatus == Status.WaitingForLoad) {
						m_simulationStatus = Status.ReadyForLoad;
						Monitor.PulseAll (m_simulationBufferLock);
					}
					Monitor.Wait (m_simulationBufferLock, 1);
				}
				pollutionDisposeRate = this.m_finalPollutionDisposeRate;
				if (m_simulationStatus == Status.Terminated) {
					break;
				}
			} finally {
				Monitor.Exit (m_simulationBufferLock);
			}
			try {
				m_waterProfiler.BeginStep ();
				try {
					SimulateWater (pollutionDisposeRate);
				} finally {
					m_waterProfiler.EndStep ();
				}
			} catch (Exception ex) {
                UIView.ForwardException(ex);
                CODebugBase<LogChannel>.Error(LogChannel.Core, ex.Message + "\n" + ex.StackTrace);
			}
		}
	}
	
	/// <summary>
	/// Advances the grid by one step spread over 64 frames, publishing progress through
	/// SetCurrentWaterFrame and returning early when that reports a load or termination. In each
	/// row sweep, a velocity pass runs three rows ahead of a pass that moves water and pollution
	/// along those velocities and applies sea-level changes and the map edges. Patch maps are
	/// refreshed along the way, and water sources act at the end.
	/// </summary>
	private void SimulateWater (int pollutionDisposeRate)
	{
        // The sea-level and reset requests are taken once per step. The current level is updated
        // immediately, so a later change is measured from this target.
        float currentSeaLevel = m_currentSeaLevel;
        float nextSeaLevel = m_nextSeaLevel;
        bool resetWater = m_resetWater;
        m_currentSeaLevel = nextSeaLevel;
        m_resetWater = false;

		// Levels are converted to grid units by multiplying by 64 and truncating: 40.0 gives 2560.
		// A change too small to alter that integer is ignored unless a reset was requested.
		int currentLevel = (int)(currentSeaLevel * 64f);
		int nextLevel = (int)(nextSeaLevel * 64f);
		bool seaLevelChanged = nextLevel != currentLevel || resetWater;

		float cellSize = 16f;
		int resolution = 1080;
		int patchSize = 120;
		int halfResolution = 540;
		float worldSize = (float)resolution * cellSize;
		ushort[] heightBuffer = this.m_heightBuffer;
		// The step covers frames startFrame..startFrame + 63; frameIndex keeps the exact value at
		// entry.
		uint startFrame = m_waterFrameIndex & 0xFFFFFFC0u;
		uint frameIndex = m_waterFrameIndex;
		// Work estimate used to turn progress into frames: 200 given up front, 400 added after the
		// sweep, and 2 per row in each of the two passes (1081 × 4), plus the bit and patch terms
		// added below. The increments made during the step total this exactly, so the final
		// publish lands on startFrame + 64.
		uint maxProgress = (600u + (uint)(resolution + 1) * 4u);
		uint maxProgress2 = 81u;
		uint progress = 200u;
		uint progress2 = 0u;
		// The three bitmaps rotate by period n = startFrame >> 6. Bitmap n % 3 is cleared and
		// rewritten, (n + 2) % 3 holds the last step's result and is read, and (n + 1) % 3 is two
		// steps old. Example: n = 4 writes m_waterExists2, reads m_waterExists1 and keeps
		// m_waterExists3 as the older one.
		uint readIndex = ((startFrame >> 6) + 2u) % 3;
		uint writeIndex = (startFrame >> 6) % 3;
		uint extraIndex = ((startFrame >> 6) + 1u) % 3;
		ulong[] waterExists;
		if (readIndex == 0) {
			waterExists = m_waterExists1;
		}
		else if (readIndex == 1) {
			waterExists = m_waterExists2;
		} else {
			waterExists = m_waterExists3;
		}
		ulong[] waterExists2;
		if (writeIndex == 0) {
			waterExists2 = m_waterExists1;
		} else if (writeIndex == 1) {
			waterExists2 = m_waterExists2;
		} else {
			waterExists2 = m_waterExists3;
		}
		ulong[] waterExists3 = null;
		if (extraIndex == 0) {
			waterExists3 = m_waterExists1;
		}
		else if (extraIndex == 1) {
			waterExists3 = m_waterExists2;
		} else {
			waterExists3 = m_waterExists3;
		}
		// Clears the write bitmap and adds two passes' worth of work for each wet block. Example:
		// entry 63 covers rows 1071..1080, so cellCount is 10, and three set bits add 3 × 10 × 2 =
		// 60.
		for (int i = 0; i < 64; i++) {
			if (waterExists[i] != 0uL) {
				int cellCount = Mathf.Min(m_bitCells, resolution + 1 - i * m_bitCells);
				maxProgress += FixedMath.NumberOfSetBits (waterExists [i]) * (uint)cellCount * 2u;
			}
			waterExists2 [i] = 0uL;
		}
		for (int j = 0; j < 9; j++) {
			for (int k = 0; k < 9; k++) {
				int minX = patchSize * k;
				int maxX = patchSize * (k + 1);
				int minZ = patchSize * j;
				int maxZ = patchSize * (j + 1);
				maxProgress += CountWaterExists (minX, minZ, maxX, maxZ, waterExists) * (uint)m_bitCells + 2u;
			}
		}
		// Same buffer choice as BeginRead: readers see readBuffer while writeBuffer is being
		// built, and the two swap when m_waterFrameIndex crosses the next multiple of 64.
		Cell[] readBuffer = this.m_waterBuffers[(int)((startFrame >> 6 & 1u) ^ 1u)];
		Cell[] writeBuffer = this.m_waterBuffers[(int)(startFrame >> 6 & 1u)];
		// Each mask is all ones or zero, so (n − 1 & mask) adds n − 1 (rounding up) or 0
		// (truncating) in the scaling divisions below. The direction that rounds up rotates
		// through left, right, back and front over four steps, and pollution rounds up in two of
		// every four steps.
		int roundPrevX = (this.m_stepIndex & 3) == 0 ? 2147483647 : 0;
		int roundX = (this.m_stepIndex & 3) == 1	? 2147483647 : 0;
		int roundPrevZ = (this.m_stepIndex & 3) == 2 ? 2147483647 : 0;
		int roundZ = (this.m_stepIndex & 3) == 3	? 2147483647 : 0;
		int roundPollution = (this.m_stepIndex & 3) <= 1	? 2147483647 : 0;
		// One unit of depth evaporates from wet cells on every fourth step.
		ushort evaporation = (ushort)((this.m_stepIndex & 3) == 0 ? 1 : 0);
		// Pollution drops by one unit on rate-many of every 16 steps. With rate 4, steps whose low
		// four bits are 0..3 decay; any rate of 16 or more decays every step.
		ushort pollutionDecay = (ushort)((this.m_stepIndex & 0xF) < pollutionDisposeRate ? 1 : 0);
		// Seeded from the step counter, so a step's random rounding depends only on its index.
		Randomizer randomizer = new Randomizer (this.m_stepIndex);
		this.m_stepIndex++;
		// Damping multiplies velocity by 2047/2048 with random rounding. Example: velocity 100
		// gives (r + 204700) >> 11, which is 100 when r ≥ 100 and 99 otherwise.
		int dampingShift = 11;
		uint dampingRange = 1u << dampingShift;
		int dampingFactor = (int)dampingRange - 1;
		this.m_tsunamiWaves.Clear ();
		this.m_impactWaves.Clear ();
		// Copies type 1 waves into m_tsunamiWaves and type 2 waves into m_impactWaves for this
		// step, and advances each one's m_currentTime by 64, capped at 65535. Type 2 waves past
		// their m_duration are released, but the copy taken above still acts in this step.
		while (!Monitor.TryEnter (m_waterWaves, 0)) {
		}
		try {
			for (int l = 0; l < m_waterWaves.m_size; l++) {
				ushort type = m_waterWaves.m_buffer [l].m_type;
				if (type == 1) {
					m_tsunamiWaves.Add (m_waterWaves.m_buffer [l]);
					m_waterWaves.m_buffer [l].m_currentTime = (ushort)Mathf.Min (m_waterWaves.m_buffer [l].m_currentTime + 64, 65535);
				}
				else if (type == 2) {
					m_impactWaves.Add (m_waterWaves.m_buffer [l]);
					m_waterWaves.m_buffer [l].m_currentTime = (ushort)Mathf.Min (m_waterWaves.m_buffer [l].m_currentTime + 64, 65535);
					if (m_waterWaves.m_buffer [l].m_currentTime > m_waterWaves.m_buffer [l].m_duration) {
						ReleaseWaterWave ((ushort)(l + 1));
					}
				}
			}
		} finally {
			Monitor.Exit (m_waterWaves);
		}
		// One sweep over the rows with three cursors: patch rows at step = 120·z − 5 (step −5
		// gives patch row 0, 115 gives row 1, 955 gives row 8), the velocity pass at row step + 3,
		// and the water move at row step. The velocity pass reaches row 0 at step −3.
		for (int step = -5; step <= resolution; step++) {
			// z equals (step + 4 + 120) / 120 only when step + 5 is a multiple of 120. Step 1075
			// yields z 9, which the z < 9 test rejects.
			int z = (step + 5 + patchSize) / patchSize - 1;
			if (z == (step + 4 + patchSize) / patchSize && z < 9) {
				for (int patchX = 0; patchX < 9; patchX++) {
					// Passing true may block here until rendering has caught up. A true result
					// means the step is abandoned for a load or termination.
					if (SetCurrentWaterFrame (startFrame, progress, progress2, maxProgress, maxProgress2, true)) {
						return;
					}
					int patchIndex = z * 9 + patchX;
					int patchMinX = patchSize * patchX;
					int patchMaxX = patchSize * (patchX + 1);
					int patchMinZ = patchSize * z;
					int patchMaxZ = patchSize * (z + 1);
					progress += CountWaterExists (patchMinX, patchMinZ, patchMaxX, patchMaxZ, waterExists) * (uint)m_bitCells + 2u;
					progress2 += 1u;
					// Only patches with water near them in any of the three bitmaps are refilled
					// from readBuffer; other patches keep their last maps.
					if (WaterExists (patchMinX, patchMinZ, patchMaxX, patchMaxZ)) {
						int border = 128 - patchSize >> 1;
						int xOffset = 64 - patchSize * patchX - (patchSize >> 1);
						int zOffset = 64 - patchSize * z - (patchSize >> 1);
						int fillMinX = patchMinX - border;
						int fillMaxX = patchMaxX + border - 1;
						int fillMinZ = patchMinZ - border;
						int fillMaxZ = patchMaxZ + border - 1;

						FillHeightMap(fillMinX, fillMinZ, fillMaxX, fillMaxZ, m_heightMaps[patchIndex], ref m_heightBounds[patchIndex], xOffset, zOffset, readBuffer, waterExists);

						border = (64 - (patchSize >> 1) >> 1);
						xOffset = 32 - (patchSize >> 1) * patchX - (patchSize >> 2);
						zOffset = 32 - (patchSize >> 1) * z - (patchSize >> 2);
						fillMinX = Mathf.Max((patchMinX >> 1) - border, 0);
						fillMaxX = Mathf.Min((patchMaxX >> 1) + border - 1, halfResolution);
						fillMinZ = Mathf.Max((patchMinZ >> 1) - border, 0);
						fillMaxZ = Mathf.Min((patchMaxZ >> 1) + border - 1, halfResolution);

						FillSurfaceMap(fillMinX, fillMinZ, fillMaxX, fillMaxZ, m_surfaceMapsA[patchIndex], m_surfaceMapsB[patchIndex], xOffset, zOffset, readBuffer, waterExists);
					}
				}
			}
			// Velocity pass for row z = step + 3, reading readBuffer and writing writeBuffer.
			// Running three rows ahead means that when row step moves water, rows step + 1 onward
			// already hold this step's cells. The transfer's writes into row step + 1 are
			// therefore not later replaced by a copy from readBuffer, and the back-cell
			// corrections that row step + 1 makes to row step are already done.
			z = step + 3;
			if (z >= 0 && z <= resolution) {
				if (SetCurrentWaterFrame (startFrame, progress, progress2, maxProgress, maxProgress2, false)) {
					return;
				}
				progress += FixedMath.NumberOfSetBits (waterExists [z / m_bitCells]) + 2u;
				// Blocks are taken from rows z − 2 and z + 2 of both the last and the older
				// bitmap, so cells near water seen in either step get velocities.
				ulong rowBits = waterExists[Mathf.Max((z - 2) / m_bitCells, 0)] |
					waterExists[Mathf.Min((z + 2) / m_bitCells, 63)] |
					waterExists3[Mathf.Max((z - 2) / m_bitCells, 0)] |
					waterExists3[Mathf.Min((z + 2) / m_bitCells, 63)];
				// Walks the bitmap in 17-column blocks: clear bits are skipped, set bits extend
				// the run, and each run is widened by 2 cells on the left and 1 on the right.
				// Example: bits 1 and 2 set give runStart 17 and runEnd 51, so cells 15..52. The
				// next run starts past 1080, startX exceeds endX, and the loop stops.
				int runStart = 0;
				int runEnd = 0;
				while (runEnd < resolution) {
					runStart = runEnd;
					while (runStart <= resolution && (rowBits & 1uL) == 0uL) {
						rowBits >>= 1;
						runStart += m_bitCells;
					}
					runEnd = runStart;
					while (runEnd <= resolution && (rowBits & 1uL) != 0uL) {
						rowBits >>= 1;
						runEnd += m_bitCells;
					}
					int startX = Mathf.Max (runStart - 2, 0);
					int endX = Mathf.Min (runEnd + 1, resolution);
					if (startX > endX) {
						break;
					}
					int cellIndex = z * (resolution + 1) + startX;
					// prevCell is the left neighbour already processed in this row; at a run start
					// it is an empty cell and contributes nothing.
					WaterSimulation.Cell prevCell = new WaterSimulation.Cell();
					WaterSimulation.Cell cell = readBuffer [cellIndex];
					int height = heightBuffer [cellIndex];
					// Evaporation and pollution decay are applied to the values read, and
					// pollution is clamped to the depth, before any flow is computed.
					if (cell.m_height != 0) {
						cell.m_height -= evaporation;
					}
					if (cell.m_pollution != 0) {
						cell.m_pollution -= pollutionDecay;
					}
					if (cell.m_pollution > cell.m_height) {
						cell.m_pollution = cell.m_height;
					}
					for (int x = startX; x <= endX; x++) {
						WaterSimulation.Cell nextCell = new WaterSimulation.Cell();
						int nextHeight = 0;
						int impactX = 0;
						int impactZ = 0;
						// Impact waves add a radial bump centred on (m_origX, m_origZ), with
						// radius 1 plus the larger X distance from the origin to m_minX or m_maxX.
						// The X term is the bump at this cell minus the bump at x + 1, and the Z
						// term minus the bump at z + 1, so they act as extra slope. Example:
						// m_delta 100, radius 5, dx 1, dz 0 gives 96 here and 84 at x + 1, so
						// impactX = 12.
						for (int waveIndex = 0; waveIndex < this.m_impactWaves.m_size; waveIndex++) {
							if (x >= this.m_impactWaves.m_buffer [waveIndex].m_minX) {
								if (x <= this.m_impactWaves.m_buffer [waveIndex].m_maxX + 1) {
									if (z >= this.m_impactWaves.m_buffer [waveIndex].m_minZ) {
										if (z <= this.m_impactWaves.m_buffer [waveIndex].m_maxZ + 1) {
											int radiusSq = 1 + Mathf.Max (this.m_impactWaves.m_buffer [waveIndex].m_maxX - this.m_impactWaves.m_buffer [waveIndex].m_origX, this.m_impactWaves.m_buffer [waveIndex].m_origX - this.m_impactWaves.m_buffer [waveIndex].m_minX);
											radiusSq *= radiusSq;
											int dx = x - this.m_impactWaves.m_buffer [waveIndex].m_origX;
											int dz = z - this.m_impactWaves.m_buffer [waveIndex].m_origZ;
											int dx2 = dx + 1;
											int dz2 = dz + 1;
											int distSq = dx * dx + dz * dz;
											int distSqX = dx2 * dx2 + dz * dz;
											int distSqZ = dx * dx + dz2 * dz2;
											if (distSq < radiusSq) {
												int delta = this.m_impactWaves.m_buffer [waveIndex].m_delta;
												delta -= delta * distSq / radiusSq;
												impactX += delta;
												impactZ += delta;
											}
											if (distSqX < radiusSq) {
												int delta = this.m_impactWaves.m_buffer [waveIndex].m_delta;
												delta -= delta * distSqX / radiusSq;
												impactX -= delta;
											}
											if (distSqZ < radiusSq) {
												int delta = this.m_impactWaves.m_buffer [waveIndex].m_delta;
												delta -= delta * distSqZ / radiusSq;
												impactZ -= delta;
											}
										}
									}
								}
							}
						}
						// The last column has no right neighbour, so its X velocity is left as
						// read.
						if (x != resolution) {
							nextCell = readBuffer [cellIndex + 1];
							nextHeight = heightBuffer [cellIndex + 1];
							if (nextCell.m_height != 0) {
								nextCell.m_height -= evaporation;
							}
							if (nextCell.m_pollution != 0) {
								nextCell.m_pollution -= pollutionDecay;
							}
							if (nextCell.m_pollution > nextCell.m_height) {
								nextCell.m_pollution = nextCell.m_height;
							}
							// Difference in surface height (terrain + depth + impact term) toward
							// the right neighbour; a positive value pushes water to the right.
							int slope = height + impactX + cell.m_height - nextHeight - nextCell.m_height;
							int velocity = (int)cell.m_velocityX;
							if (velocity > 0) {
								velocity = (((int)randomizer.Int32 (dampingRange) + velocity * dampingFactor) >> dampingShift);
							}
							if (velocity < 0) {
								velocity = -(((int)randomizer.Int32 (dampingRange) - velocity * dampingFactor) >> dampingShift);
							}
							// A quarter of the slope is added with random rounding. For a negative
							// slope the same is done on its magnitude, so rounding is symmetric.
							if (slope > 0) {
								velocity += (slope + (int)randomizer.Int32 (4u)) >> 2;
							}
							else if (slope < 0) {
								velocity -= ((int)randomizer.Int32 (4u) - slope) >> 2;
							}
							// A cell cannot send more than its depth to the right, nor draw more
							// than the neighbour holds.
							if (velocity > (int)cell.m_height) {
								velocity = (int)cell.m_height;
							}
							if (velocity < -(int)nextCell.m_height) {
								velocity = -(int)nextCell.m_height;
							}
							cell.m_velocityX = (short)Mathf.Clamp (velocity, -32766, 32766);
						}
						// Same update toward the next row; the last row has no front neighbour.
						if (z != resolution) {
							WaterSimulation.Cell frontCell = readBuffer [cellIndex + resolution + 1];
							int frontHeight = heightBuffer [cellIndex + resolution + 1];
							if (frontCell.m_height != 0) {
								frontCell.m_height -= evaporation;
							}
							int slopeZ = height + impactZ + cell.m_height - frontHeight - frontCell.m_height;
							int velocityZ = (int)cell.m_velocityZ;
							if (velocityZ > 0) {
								velocityZ = ((int)randomizer.Int32 (dampingRange) + velocityZ * dampingFactor) >> dampingShift;
							}
							if (velocityZ < 0) {
								velocityZ = -(((int)randomizer.Int32 (dampingRange) - velocityZ * dampingFactor) >> dampingShift);
							}
							if (slopeZ > 0) {
								velocityZ += (slopeZ + (int)randomizer.Int32 (4u)) >> 2;
							}
							else if (slopeZ < 0) {
								velocityZ -= ((int)randomizer.Int32 (4u) - slopeZ) >> 2;
							}
							if (velocityZ > (int)cell.m_height) {
								velocityZ = (int)cell.m_height;
							}
							if (velocityZ < -(int)frontCell.m_height) {
								velocityZ = -(int)frontCell.m_height;
							}
							cell.m_velocityZ = (short)Mathf.Clamp (velocityZ, -32766, 32766);
						}
						// backCell is the cell one row back in writeBuffer, already processed by
						// the previous row's pass; row 0 has none.
						WaterSimulation.Cell backCell = new WaterSimulation.Cell();
						if (z != 0) {
							backCell = writeBuffer [cellIndex - resolution - 1];
						}
						// Sums what leaves the cell through its four edges and what enters through
						// them. The left and back edges carry the neighbours' velocities, and the
						// right and front edges carry the cell's own.
						int outflow = 0;
						int inflow = 0;
						if (prevCell.m_velocityX < 0) {
							outflow -= (int)prevCell.m_velocityX;
						}
						else {
							inflow += (int)prevCell.m_velocityX;
						}
						if (backCell.m_velocityZ < 0) {
							outflow -= (int)backCell.m_velocityZ;
						}
						else {
							inflow += (int)backCell.m_velocityZ;
						}
						if (cell.m_velocityX > 0) {
							outflow += (int)cell.m_velocityX;
						}
						else {
							inflow -= (int)cell.m_velocityX;
						}
						if (cell.m_velocityZ > 0) {
							outflow += (int)cell.m_velocityZ;
						}
						else {
							inflow -= (int)cell.m_velocityZ;
						}
						// If more would leave than the cell holds, each outgoing velocity is
						// scaled by depth / outflow. Example: depth 100, m_velocityX 80,
						// m_velocityZ 60 gives outflow 140; X becomes 8000 / 140 = 57, or 8139 /
						// 140 = 58 when rounding up, and Z becomes 42 or 43. Neighbours changed
						// this way are written back at once.
						if (outflow > (int)cell.m_height) {
							if (prevCell.m_velocityX < 0) {
								prevCell.m_velocityX = (short)(-(((outflow - 1 & roundPrevX) - prevCell.m_velocityX * (int)cell.m_height) / outflow));
								writeBuffer [cellIndex - 1] = prevCell;
							}
							if (backCell.m_velocityZ < 0) {
								backCell.m_velocityZ = (short)(-(((outflow - 1 & roundPrevZ) - backCell.m_velocityZ * (int)cell.m_height) / outflow));
								writeBuffer [cellIndex - resolution - 1] = backCell;
							}
							if (cell.m_velocityX > 0) {
								cell.m_velocityX = (short)(((outflow - 1 & roundX) + cell.m_velocityX * (int)cell.m_height) / outflow);
							}
							if (cell.m_velocityZ > 0) {
								cell.m_velocityZ = (short)(((outflow - 1 & roundZ) + cell.m_velocityZ * (int)cell.m_height) / outflow);
							}
						}
						// Likewise, incoming velocities are scaled so that depth plus inflow
						// cannot exceed 65535.
						if (inflow > 65535 - (int)cell.m_height) {
							if (prevCell.m_velocityX > 0) {
								prevCell.m_velocityX = (short)(((inflow - 1 & roundPrevX) + prevCell.m_velocityX * (65535 - (int)cell.m_height)) / inflow);
								writeBuffer [cellIndex - 1] = prevCell;
							}
							if (backCell.m_velocityZ > 0) {
								backCell.m_velocityZ = (short)(((inflow - 1 & roundPrevZ) + backCell.m_velocityZ * (65535 - (int)cell.m_height)) / inflow);
								writeBuffer [cellIndex - resolution - 1] = backCell;
							}
							if (cell.m_velocityX < 0) {
								cell.m_velocityX = (short)(-(((inflow - 1 & roundX) - cell.m_velocityX * (65535 - (int)cell.m_height)) / inflow));
							}
							if (cell.m_velocityZ < 0) {
								cell.m_velocityZ = (short)(-(((inflow - 1 & roundZ) - cell.m_velocityZ * (65535 - (int)cell.m_height)) / inflow));
							}
						}
						// The finished cell is stored and becomes prevCell, and the right
						// neighbour prepared above becomes the current cell.
						writeBuffer [cellIndex] = cell;
						prevCell = cell;
						cell = nextCell;
						height = nextHeight;
						cellIndex++;
					}
				}
			}
			// Transfer pass for row z = step. It moves depth and pollution along each cell's final
			// velocities in writeBuffer and records the resulting water in the write bitmap.
			z = step;
			if (z >= 0 && z <= resolution) {
				if (SetCurrentWaterFrame (startFrame, progress, progress2, maxProgress, maxProgress2, false)) {
					return;
				}
				progress += FixedMath.NumberOfSetBits (waterExists [z / m_bitCells]) + 2u;
				// Only the last bitmap is used, over rows z − 1 and z + 1, and runs are widened by
				// 1 cell on the left only.
				ulong rowBits = waterExists[Mathf.Max((z - 1) / m_bitCells, 0)] | waterExists[Mathf.Min((z + 1) / m_bitCells, 63)];
				int runStart = 0;
				int runEnd = 0;
				while (runEnd < resolution) {
					runStart = runEnd;
					while (runStart <= resolution && (rowBits & 1uL) == 0uL) {
						rowBits >>= 1;
						runStart += m_bitCells;
					}
					runEnd = runStart;
					while (runEnd <= resolution && (rowBits & 1uL) != 0uL) {
						rowBits >>= 1;
						runEnd += m_bitCells;
					}
					int startX = Mathf.Max (runStart - 1, 0);
					int endX = Mathf.Min (runEnd, resolution);
					if (startX > endX) {
						break;
					}
					int cellIndex = z * (resolution + 1) + startX;
					for (int x = startX; x <= endX; x++) {
						WaterSimulation.Cell cell = writeBuffer [cellIndex];
						if (x != resolution) {
							// A positive X velocity moves that much depth to the right neighbour,
							// kept within 0..65535, and the neighbour's block is marked wet.
							if (cell.m_velocityX > 0) {
								WaterSimulation.Cell neighbor = writeBuffer [cellIndex + 1];
								int flow = (int)cell.m_velocityX;
								if (cell.m_pollution != 0 && cell.m_height != 0) {
									// Pollution travels with the same share of the depth. Example:
									// flow 30, pollution 50, depth 100 gives (1500 + 0 or 99) /
									// 100 = 15 either way.
									int pollutionFlow = (flow * cell.m_pollution + (cell.m_height - 1 & roundPollution)) / cell.m_height;
									cell.m_pollution = (ushort)(cell.m_pollution - pollutionFlow);
									neighbor.m_pollution = (ushort)(neighbor.m_pollution + pollutionFlow);
								}
								cell.m_height = (ushort)Mathf.Max(cell.m_height - flow, 0);
								neighbor.m_height = (ushort)Mathf.Min(neighbor.m_height + flow, 65535);
								writeBuffer[cellIndex] = cell;
								writeBuffer [cellIndex + 1] = neighbor;
								waterExists2[z / m_bitCells] |= 1uL << (x + 1) / this.m_bitCells;
							}
							else if (cell.m_velocityX < 0) {
								WaterSimulation.Cell neighbor = writeBuffer [cellIndex + 1];
								int flow = -(int)cell.m_velocityX;
								if (neighbor.m_pollution != 0 && neighbor.m_height != 0) {
									int pollutionFlow = (flow * neighbor.m_pollution + (neighbor.m_height - 1 & roundPollution)) / neighbor.m_height;
									cell.m_pollution = (ushort)(cell.m_pollution + pollutionFlow);
									neighbor.m_pollution = (ushort)(neighbor.m_pollution - pollutionFlow);
								}
								cell.m_height = (ushort)Mathf.Min(cell.m_height + flow, 65535);
								neighbor.m_height = (ushort)Mathf.Max(neighbor.m_height - flow, 0);
								writeBuffer[cellIndex] = cell;
								writeBuffer [cellIndex + 1] = neighbor;
							}
						}
						if (z != resolution) {
							if (cell.m_velocityZ > 0) {
								WaterSimulation.Cell neighbor = writeBuffer [cellIndex + resolution + 1];
								int flow = (int)cell.m_velocityZ;
								if (cell.m_pollution != 0 && cell.m_height != 0) {
									int pollutionFlow = (flow * cell.m_pollution + (cell.m_height - 1 & roundPollution)) / cell.m_height;
									cell.m_pollution = (ushort)(cell.m_pollution - pollutionFlow);
									neighbor.m_pollution = (ushort)(neighbor.m_pollution + pollutionFlow);
								}
								cell.m_height = (ushort)Mathf.Max(cell.m_height - flow, 0);
								neighbor.m_height = (ushort)Mathf.Min(neighbor.m_height + flow, 65535);
								writeBuffer[cellIndex] = cell;
								writeBuffer [cellIndex + resolution + 1] = neighbor;
								waterExists2[(z + 1) / m_bitCells] |= 1uL << (x / this.m_bitCells);
							}
							else if (cell.m_velocityZ < 0) {
								WaterSimulation.Cell neighbor = writeBuffer [cellIndex + resolution + 1];
								int flow = -(int)cell.m_velocityZ;
								if (neighbor.m_pollution != 0 && neighbor.m_height != 0) {
									int pollutionFlow = (flow * neighbor.m_pollution + (neighbor.m_height - 1 & roundPollution)) / neighbor.m_height;
									cell.m_pollution = (ushort)(cell.m_pollution + pollutionFlow);
									neighbor.m_pollution = (ushort)(neighbor.m_pollution - pollutionFlow);
								}
								cell.m_height = (ushort)Mathf.Min(cell.m_height + flow, 65535);
								neighbor.m_height = (ushort)Mathf.Max(neighbor.m_height - flow, 0);
								writeBuffer[cellIndex] = cell;
								writeBuffer [cellIndex + resolution + 1] = neighbor;
							}
						}
						// Any cell that is still wet marks its own block in the write bitmap.
						if (cell.m_height != 0) {
							waterExists2[z / this.m_bitCells] |= 1uL << (x / this.m_bitCells);
						}
						cellIndex++;
					}
				}
				// On a sea-level change, every cell of the row is adjusted, not only runs that
				// hold water.
				if (seaLevelChanged) {
					int rowIndex = z * (resolution + 1);
					for (int x = 0; x <= resolution; x++) {
						WaterSimulation.Cell cell = writeBuffer [rowIndex];
						int terrainHeight = (int)heightBuffer [rowIndex];
						int surfaceHeight = terrainHeight + (int)cell.m_height;
						// Dry cells, and all cells on reset, are filled to the new level or
						// emptied. Example: level 2560 on terrain 2000 gives depth 560; terrain at
						// or above 2560 gives an empty cell.
						if (cell.m_height == 0 || resetWater) {
							int depth = nextLevel - terrainHeight;
							if (depth > 0) {
								cell.m_height = (ushort)Mathf.Min (depth, 65535);
								waterExists2 [z / this.m_bitCells] |= 1uL << x / this.m_bitCells;
							} else {
								cell = new WaterSimulation.Cell();
							}
						}
						else {
							// Wet cells move by the level change, but only water within 128 units
							// above the old level follows it fully. Example: old 2560, new 2624,
							// surface 2800 gives 2800 − 2560 − 128 = 112, which exceeds the +64
							// change, so nothing is added. A drop of 64 at surface 2720 shrinks to
							// −32.
							int change = nextLevel - currentLevel;
							if (surfaceHeight > currentLevel + 128) {
								if (change < 0) {
									change += surfaceHeight - currentLevel - 128;
									if (change > 0) {
										change = 0;
									}
								} else {
									change -= surfaceHeight - currentLevel - 128;
									if (change < 0) {
										change = 0;
									}
								}
							}
							int newHeight = (int)cell.m_height + change;
							if (newHeight > 0) {
								cell.m_height = (ushort)Mathf.Min (newHeight, 65535);
							} else {
								cell = new WaterSimulation.Cell();
							}
						}
						writeBuffer [rowIndex] = cell;
						rowIndex++;
					}
				}
				// Edge cells are every cell of rows 0 and 1080, and only columns 0 and 1080 of the
				// other rows (step 1080).
				int edgeIndex = z * (resolution + 1);
				int edgeStep = (z == 0 || z == resolution) ? 1 : resolution;
				int edgeX = 0;
				while (edgeX <= resolution) {
					// Tsunami waves may change the sea level seen at this edge cell; each wave
					// receives the previous wave's result.
					int seaLevel = nextLevel;
					for (int waveIndex = 0; waveIndex < this.m_tsunamiWaves.m_size; waveIndex++) {
						seaLevel = this.m_tsunamiWaves.m_buffer [waveIndex].GetSeaLevel (seaLevel, edgeX, z);
					}
					WaterSimulation.Cell edgeCell = writeBuffer [edgeIndex];
					// Edge cells act as the sea. Water above the level drains out, capped at the
					// cell's depth, taking a matching share of pollution; a surface below the
					// level, dry cells included, is topped up to it. Example: level 2560, terrain
					// 2500, depth 100 drains 40; terrain 2400, depth 100 becomes depth 160.
					int excess = (int)heightBuffer [edgeIndex] + (int)edgeCell.m_height - seaLevel;
					if (excess > 0 && edgeCell.m_height != 0) {
						if (excess > (int)edgeCell.m_height) {
							excess = (int)edgeCell.m_height;
						}
						if (edgeCell.m_pollution != 0) {
							int pollutionLoss = (excess * edgeCell.m_pollution + (edgeCell.m_height - 1 & roundPollution)) / edgeCell.m_height;
							edgeCell.m_pollution = (ushort)(edgeCell.m_pollution - pollutionLoss);
						}
						edgeCell.m_height = (ushort)(edgeCell.m_height - excess);
						writeBuffer[edgeIndex] = edgeCell;
					} else if (excess < 0) {
						edgeCell.m_height = (ushort)(edgeCell.m_height - excess);
						writeBuffer[edgeIndex] = edgeCell;
						waterExists2[z / this.m_bitCells] |= 1uL << edgeX / this.m_bitCells;
					}
					edgeIndex += edgeStep;
					edgeX += edgeStep;
				}
			}
		}
		// Publishes the end of the sweep; 400 units remain for the source phase.
		if (SetCurrentWaterFrame(startFrame, progress, progress2, maxProgress, maxProgress2, false)) {
			return;
		}
		progress += 400u;
		while (!Monitor.TryEnter(this.m_waterSources, 0))
		{
		}
		try
		{
			// The source phase holds the m_waterSources monitor throughout, so LockWaterSource
			// callers wait until it ends. Each active source draws water around m_inputPosition
			// down toward m_target and releases its stored water around m_outputPosition.
			for (int sourceIndex = 0; sourceIndex < this.m_waterSources.m_size; sourceIndex++)
			{
				WaterSource waterSource = this.m_waterSources[sourceIndex];
				if (waterSource.m_type != 0)
				{
					// Type 1 sources start every step with no stored water or pollution; other
					// types carry them over. m_flow restarts at 0 and ends as the amount released
					// this step.
					bool resetEachStep = waterSource.m_type == 1;
					waterSource.m_flow = 0u;
					if (resetEachStep)
					{
						waterSource.m_water = 0u;
						waterSource.m_pollution = 0u;
					}
					int inputRate = (int)waterSource.m_inputRate;
					if (inputRate > 0)
					{
						// The radius in world units grows with the square root of the rate: rate
						// 100 gives 14. Types 2 and 3 are capped at 50.
						float inputRadius = Mathf.Sqrt((float)inputRate) * 0.4f + 10f;
						if (waterSource.m_type == 2 || waterSource.m_type == 3)
						{
							inputRadius = Mathf.Min(50f, inputRadius);
						}
						// Converts world position to grid index. The grid spans 1080 × 16 = 17280
						// units centred on 0, so index = (position + 8640) / 16. Example: x 0 with
						// radius 50 gives columns ceil(536.875) = 537 to floor(543.125) = 543.
						int inMinX = Mathf.Max(Mathf.CeilToInt((waterSource.m_inputPosition.x - inputRadius + worldSize * 0.5f) / cellSize), 0);
						int inMinZ = Mathf.Max(Mathf.CeilToInt((waterSource.m_inputPosition.z - inputRadius + worldSize * 0.5f) / cellSize), 0);
						int inMaxX = Mathf.Min(Mathf.FloorToInt((waterSource.m_inputPosition.x + inputRadius + worldSize * 0.5f) / cellSize), resolution);
						int inMaxZ = Mathf.Min(Mathf.FloorToInt((waterSource.m_inputPosition.z + inputRadius + worldSize * 0.5f) / cellSize), resolution);
						int available = 0;
						for (int cz = inMinZ; cz <= inMaxZ; cz++)
						{
							float offsetZ = (float)cz * cellSize - worldSize * 0.5f - waterSource.m_inputPosition.z;
							for (int cx = inMinX; cx <= inMaxX; cx++)
							{
								float offsetX = (float)cx * cellSize - worldSize * 0.5f - waterSource.m_inputPosition.x;
								if (offsetZ * offsetZ + offsetX * offsetX < inputRadius * inputRadius)
								{
									int cellIndex = cz * (resolution + 1) + cx;
									WaterSimulation.Cell cell = writeBuffer[cellIndex];
									int terrainHeight = (int)heightBuffer[cellIndex];
									int targetHeight = Mathf.Max((int)waterSource.m_target, terrainHeight);
									// Adds up, over the circle, each cell's depth above
									// max(m_target, terrain), never more than the cell's depth.
									available += Mathf.Min(terrainHeight + (int)cell.m_height - targetHeight, (int)cell.m_height);
								}
							}
						}
						// The rate is capped by what is available, at half of it for type 1. A
						// positive capped rate implies available > 0, so the division in the loop
						// below never sees zero.
						if (resetEachStep)
						{
							inputRate = Mathf.Min(inputRate, available >> 1);
						}
						else
						{
							inputRate = Mathf.Min(inputRate, available);
						}
						if (inputRate > 0)
						{
							for (int cz = inMinZ; cz <= inMaxZ; cz++)
							{
								float offsetZ = (float)cz * cellSize - worldSize * 0.5f - waterSource.m_inputPosition.z;
								for (int cx = inMinX; cx <= inMaxX; cx++)
								{
									float offsetX = (float)cx * cellSize - worldSize * 0.5f - waterSource.m_inputPosition.x;
									if (offsetZ * offsetZ + offsetX * offsetX < inputRadius * inputRadius)
									{
										int cellIndex = cz * (resolution + 1) + cx;
										WaterSimulation.Cell cell = writeBuffer[cellIndex];
										int terrainHeight = (int)heightBuffer[cellIndex];
										int targetHeight = Mathf.Max((int)waterSource.m_target, terrainHeight);
										int amount = Mathf.Min(terrainHeight + (int)cell.m_height - targetHeight, (int)cell.m_height);
										// Each cell gives its share, rounded up. Example:
										// available 400, rate 100, a cell with 40 above target
										// gives (4000 + 399) / 400 = 10.
										amount = (amount * inputRate + available - 1) / available;
										if (amount > 0)
										{
											if (cell.m_pollution != 0 && cell.m_height != 0)
											{
												// The removed water takes its share of the cell's
												// pollution into the source.
												int pollutionAmount = (amount * cell.m_pollution + (cell.m_height - 1 & roundPollution)) / cell.m_height;
												cell.m_pollution = (ushort)(cell.m_pollution - pollutionAmount);
												waterSource.m_pollution += (uint)pollutionAmount;
											}
											waterSource.m_water += (uint)amount;
											cell.m_height = (ushort)(cell.m_height - amount);
											writeBuffer[cellIndex] = cell;
										}
									}
								}
							}
						}
					}
					// Type 3 removes stored pollution up to one eighth of the stored water: 800
					// water removes up to 100.
					if (waterSource.m_type == 3)
					{
						uint cleaned = waterSource.m_water >> 3;
						if (cleaned > waterSource.m_pollution)
						{
							cleaned = waterSource.m_pollution;
						}
						waterSource.m_pollution -= cleaned;
					}
					if (waterSource.m_pollution > waterSource.m_water)
					{
						waterSource.m_pollution = waterSource.m_water;
					}
					int outputRate;
					int outputPollution;
					// Type 1 releases its full output rate with no pollution. Other types release
					// at most their stored water, with pollution in proportion, computed in long
					// so the product cannot overflow. Example: water 1000, pollution 200 and rate
					// 300 give 60.
					if (resetEachStep)
					{
						outputRate = (int)waterSource.m_outputRate;
						outputPollution = 0;
					}
					else
					{
						outputRate = Mathf.Min((int)waterSource.m_outputRate, (int)waterSource.m_water);
						if (waterSource.m_water != 0u)
						{
							outputPollution = (int)((long)waterSource.m_pollution * outputRate / (long)waterSource.m_water);
						}
						else
						{
							outputPollution = 0;
						}
					}
					if (outputRate > 0)
					{
						float outputRadius;
						if (waterSource.m_type == 2 || waterSource.m_type == 3)
						{
							outputRadius = Mathf.Clamp(Mathf.Sqrt((float)outputRate) * 0.4f, 10f, 50f);
						}
						else
						{
							outputRadius = Mathf.Sqrt((float)outputRate) * 0.4f + 10f;
						}
						int outMinX = Mathf.Max(Mathf.CeilToInt((waterSource.m_outputPosition.x - outputRadius + worldSize * 0.5f) / cellSize), 0);
						int outMinZ = Mathf.Max(Mathf.CeilToInt((waterSource.m_outputPosition.z - outputRadius + worldSize * 0.5f) / cellSize), 0);
						int outMaxX = Mathf.Min(Mathf.FloorToInt((waterSource.m_outputPosition.x + outputRadius + worldSize * 0.5f) / cellSize), resolution);
						int outMaxZ = Mathf.Min(Mathf.FloorToInt((waterSource.m_outputPosition.z + outputRadius + worldSize * 0.5f) / cellSize), resolution);
						int capacity = 0;
						int targetCells = 0;
						for (int cz = outMinZ; cz <= outMaxZ; cz++)
						{
							float offsetZ = (float)cz * cellSize - worldSize * 0.5f - waterSource.m_outputPosition.z;
							for (int cx = outMinX; cx <= outMaxX; cx++)
							{
								float offsetX = (float)cx * cellSize - worldSize * 0.5f - waterSource.m_outputPosition.x;
								if (offsetZ * offsetZ + offsetX * offsetX < outputRadius * outputRadius)
								{
									int cellIndex = cz * (resolution + 1) + cx;
									WaterSimulation.Cell cell = writeBuffer[cellIndex];
									int terrainHeight = (int)heightBuffer[cellIndex];
									// Type 1 releases only onto cells whose terrain lies below
									// m_target; other types use every cell in the circle.
									if (!resetEachStep || terrainHeight < waterSource.m_target)
									{
										int targetHeight = Mathf.Max((int)waterSource.m_target, terrainHeight);
										capacity += Mathf.Min(terrainHeight + (int)cell.m_height - targetHeight, (int)cell.m_height);
										targetCells++;
									}
								}
							}
						}
						if (resetEachStep)
						{
							outputRate = Mathf.Min(outputRate, -(capacity >> 1));
						}
						// The targetCells > 0 check keeps the division below from dividing by
						// zero.
						if (outputRate > 0 && targetCells > 0)
						{
							for (int cz = outMinZ; cz <= outMaxZ; cz++)
							{
								float offsetZ = (float)cz * cellSize - worldSize * 0.5f - waterSource.m_outputPosition.z;
								for (int cx = outMinX; cx <= outMaxX; cx++)
								{
									float offsetX = (float)cx * cellSize - worldSize * 0.5f - waterSource.m_outputPosition.x;
									if (offsetZ * offsetZ + offsetX * offsetX < outputRadius * outputRadius)
									{
										int cellIndex = cz * (resolution + 1) + cx;
										WaterSimulation.Cell cell = writeBuffer[cellIndex];
										if (!resetEachStep || (int)heightBuffer[cellIndex] < waterSource.m_target)
										{
											// The rate is split evenly, rounded to nearest: 100
											// over 7 cells gives (100 + 3) / 7 = 14 each, capped
											// so depth stays within 65535.
											int amount = (outputRate + (targetCells >> 1)) / targetCells;
											if (amount > 65535 - (int)cell.m_height)
											{
												amount = 65535 - (int)cell.m_height;
											}
											if (amount > 0)
											{
												if (outputPollution != 0)
												{
													int pollutionAmount = (outputPollution + (targetCells >> 1)) / targetCells;
													cell.m_pollution = (ushort)Mathf.Min(65535, (int)cell.m_pollution + pollutionAmount);
													waterSource.m_pollution = (uint)Mathf.Max(0, (int)waterSource.m_pollution - pollutionAmount);
												}
												cell.m_height = (ushort)Mathf.Min(65535, (int)cell.m_height + amount);
												waterSource.m_water = (uint)Mathf.Max(0, (int)waterSource.m_water - amount);
												waterSource.m_flow += (uint)amount;
												writeBuffer[cellIndex] = cell;
												if (cell.m_height != 0)
												{
													waterExists2[cz / this.m_bitCells] |= 1uL << cx / this.m_bitCells;
												}
											}
										}
									}
								}
							}
						}
					}
					if (frameIndex < this.m_waterFrameIndex)
					{
						m_waterSources[sourceIndex] = waterSource;
					}
				}
			}
		}
		finally
		{
			Monitor.Exit(this.m_waterSources);
		}
		// Final publish, normally reaching startFrame + 64. Crossing that boundary swaps buffers
		// once no reader is active.
		SetCurrentWaterFrame(startFrame, progress, progress2, maxProgress, maxProgress2, false);
	}
	
	/// <summary>
	/// Converts both progress counters to frames, publishes them, and decides whether the step goes
	/// on. It returns true when the status is Terminated or ReadyForLoad, or after answering
	/// WaitingForLoad with ReadyForLoad; the caller then abandons the step.
	/// </summary>
	private bool SetCurrentWaterFrame (uint startFrame, uint waterProgress, uint waterProgress2, uint maxProgress, uint maxProgress2, bool waitRendering)
	{
		// Progress maps linearly onto the 64 frames. Half of maxProgress gives startFrame + 32,
		// and 41 of 81 patches gives 2624 / 81 = 32 frames.
		uint waterFrame = startFrame + (waterProgress << 6) / maxProgress;
		uint waterFrame2 = startFrame + (waterProgress2 << 6) / maxProgress2;
		// The cell frame is pulled forward to at most 28 frames behind the patch frame: a patch
		// frame of start + 60 and a cell frame of start + 20 give start + 32.
		if (waterFrame2 > waterFrame + 28u) {
			waterFrame = waterFrame2 - 28u;
		}
		while (!Monitor.TryEnter (m_simulationBufferLock, 0)) {
		}
		bool result;
		try {
			if (waterFrame != m_waterFrameIndex) {
				// Reaching a multiple of 64 flips the buffer that BeginRead returns, so it first
				// waits until no reader holds a buffer.
				if ((waterFrame & 63u) == 0u) {
					while (m_readLockCount != 0) {
						m_waterProfiler.PauseStep ();
						Monitor.Wait (m_simulationBufferLock, 1);
						m_waterProfiler.ContinueStep ();
					}
				}
				m_waterFrameIndex = waterFrame;
				Monitor.PulseAll (m_simulationBufferLock);
			}
			if (waterFrame2 != m_waterFrameIndex2) {
				m_waterFrameIndex2 = waterFrame2;
				Monitor.PulseAll (m_simulationBufferLock);
			}
			while (true) {
				if (m_simulationStatus == Status.Terminated
				    || m_simulationStatus == Status.ReadyForLoad) {
					result = true;
					break;
				}
				if (m_simulationStatus == Status.WaitingForLoad) {
					m_simulationStatus = Status.ReadyForLoad;
					Monitor.PulseAll (m_simulationBufferLock);
					result = true;
					break;
				}
				if (!waitRendering) {
					result = false;
					break;
				}
				// With waitRendering set, blocks until the frame rendering asks for is more than 4 frames
				// past the patch frame, so patch maps are not refilled faster than they are drawn.
				if (m_waterFrameIndex2 + 4u < m_renderingFrameIndex) {
					result = false;
					break;
				}
				m_waterProfiler.PauseStep ();
				Monitor.Wait (m_simulationBufferLock, 1);
				m_waterProfiler.ContinueStep ();
			}
		} finally {
			Monitor.Exit (m_simulationBufferLock);
		}
		return result;
	}
	
	/// <summary>
	/// Counts the set bits of one bitmap inside the same widened block rectangle as WaterExists;
	/// SimulateWater uses it to size progress per patch.
	/// </summary>
	private uint CountWaterExists (int minX, int minZ, int maxX, int maxZ, ulong[] waterExists)
	{
		minX = Mathf.Max ((minX - 1) / m_bitCells, 0);
		minZ = Mathf.Max ((minZ - 1) / m_bitCells, 0);
		maxX = Mathf.Min ((maxX + 2) / m_bitCells, 63);
		maxZ = Mathf.Min ((maxZ + 2) / m_bitCells, 63);
		ulong mask = (ulong.MaxValue << minX) & ~(0xFFFFFFFFFFFFFFFEuL << maxX);
		uint count = 0u;
		for (int i = minZ; i <= maxZ; i++) {
			ulong bits = waterExists [i] & mask;
			if (bits != 0uL) {
				count += FixedMath.NumberOfSetBits (bits);
			}
		}
		return count;
	}
	
	/// <summary>
	/// Writes one 128 × 128 patch height map from the buffer and the terrain heights. Each texel
	/// stores two 16-bit heights: the new one in bytes 0 (low) and 3 (high), and its previous value
	/// moved into bytes 2 and 1. Texel coordinates are cell x + xOffset and z + zOffset, and blocks
	/// with no water nearby get 0. A second pass fills zero texels on 2-, 4- and 8-cell lattices,
	/// and the bounds record the range of new heights.
	/// </summary>
	private void FillHeightMap (int minX, int minZ, int maxX, int maxZ, byte[] target, ref Vector4 heightBounds, int xOffset, int zOffset, Cell[] buffer, ulong[] waterExists)
	{
		int resolution = 1080;
		int mapSize = 128;
		int minHeight = 65535;
		int maxHeight = 0;
		for (int z = minZ; z <= maxZ; z++) {
			// Blocks from rows z − 2 and z + 3, together with the column mask below, decide
			// whether a texel needs computing.
			ulong rowBits = waterExists [Mathf.Max ((z - 2) / m_bitCells, 0)] | waterExists [Mathf.Min ((z + 3) / m_bitCells, 63)];
			int sampleX = Mathf.Clamp (minX, 0, resolution);
			int sampleZ = Mathf.Clamp (z, 0, resolution);
			int sampleZ1 = Mathf.Clamp (z - 1, 0, resolution);
			int sampleZ2 = Mathf.Clamp (z + 1, 0, resolution);
			int index = sampleZ * (resolution + 1) + sampleX;
			int terrainHeight = m_heightBuffer [index];
			WaterSimulation.Cell cell = buffer [index];
			int height = 0;
			int count = 0;
			// Surface sample for a column. A wet cell gives terrain + depth, marked by count −1.
			// Otherwise it takes the mean surface of the wet cells just above and below, never
			// above this cell's terrain, with count giving how many there were; 0 means bare
			// terrain height.
			if (cell.m_height != 0) {
				height = terrainHeight + (int)cell.m_height;
				count = -1;
			} else {
				index = sampleZ1 * (resolution + 1) + sampleX;
				cell = buffer [index];
				if (cell.m_height != 0) {
					height += m_heightBuffer [index] + cell.m_height;
					count++;
				}
				index = sampleZ2 * (resolution + 1) + sampleX;
				cell = buffer [index];
				if (cell.m_height != 0) {
					height += m_heightBuffer [index] + cell.m_height;
					count++;
				}
				if (count != 0) {
					height = Mathf.Min (terrainHeight, height / count);
				} else {
					height = terrainHeight;
				}
			}
			// Walks along the row keeping samples for x − 1, x and x + 1, so each column is
			// sampled once.
			int prevHeight = height;
			int prevCount = count;
			for (int x = minX; x <= maxX; x++) {
				ulong columnMask = (ulong.MaxValue << Mathf.Max ((x - 2) / m_bitCells, 0)) & ~(0xFFFFFFFFFFFFFFFEuL << Mathf.Min ((x + 3) / m_bitCells, 63));
				if ((columnMask & rowBits) != 0uL) {
					sampleX = Mathf.Clamp (x + 1, 0, resolution);
					index = sampleZ * (resolution + 1) + sampleX;
					int nextTerrainHeight = m_heightBuffer [index];
					cell = buffer [index];
					int nextHeight = 0;
					int nextCount = 0;
					if (cell.m_height != 0) {
						nextHeight = nextTerrainHeight + (int)cell.m_height;
						nextCount = -1;
					} else {
						index = sampleZ1 * (resolution + 1) + sampleX;
						cell = buffer [index];
						if (cell.m_height != 0) {
							nextHeight += (int)m_heightBuffer [index] + cell.m_height;
							nextCount++;
						}
						index = sampleZ2 * (resolution + 1) + sampleX;
						cell = buffer [index];
						if (cell.m_height != 0) {
							nextHeight += (int)m_heightBuffer [index] + cell.m_height;
							nextCount++;
						}
						if (nextCount != 0) {
							nextHeight = Mathf.Min (nextTerrainHeight, nextHeight / nextCount);
						} else {
							nextHeight = nextTerrainHeight;
						}
					}
					int value;
					bool valid;
					// A wet cell uses its own surface. A dry one averages the neighbouring samples
					// that had water, capped at its terrain; with none, the texel stays invalid
					// and is left out of the bounds.
					if (count == -1) {
						value = height;
						valid = true;
					} else {
						value = 0;
						int samples = 0;
						if (prevCount != 0) {
							value += prevHeight;
							samples++;
						}
						if (count != 0) {
							value += height;
							samples++;
						}
						if (nextCount != 0) {
							value += nextHeight;
							samples++;
						}
						if (samples != 0) {
							value = Mathf.Min (terrainHeight, value / samples);
							valid = true;
						} else {
							value = 0;
							valid = false;
						}
					}
					prevHeight = height;
					prevCount = count;
					height = nextHeight;
					terrainHeight = nextTerrainHeight;
					count = nextCount;
					// Stored heights are lowered by 20 units and clamped to 0..65535.
					value = Mathf.Clamp (value - 20, 0, 65535);
					if (valid) {
						if (value < minHeight) {
							minHeight = value;
						}
						if (value > maxHeight) {
							maxHeight = value;
						}
					}
					// The previous high byte moves to byte 1 and the low byte to byte 2 before the
					// new value is written.
					index = ((z + zOffset) * mapSize + x + xOffset << 2);
					target [index + 1] = target [index + 3];
					target [index + 2] = target [index];
					target [index + 3] = (byte)(value >> 8);
					target [index] = (byte)(value & 255);
				} else {
					// With no water nearby, the sample history resets and the new value is 0.
					prevHeight = height;
					prevCount = count;
					height = 0;
					count = 0;
					index = ((z + zOffset) * mapSize + x + xOffset << 2);
					target [index + 1] = target [index + 3];
					target [index + 2] = target [index];
					target [index + 3] = 0;
					target [index] = 0;
				}
			}
		}
		// For steps 2, 4 and 8, texels on that lattice whose new value is 0 get the mean surface
		// of the wet cells on the 3 × 3 lattice around them, capped at the terrain there. The
		// start and end are pulled in by one step when they would fall outside the map. Example:
		// patch 0 with minX −4, maxX 123, xOffset 4 and step 2 runs from −4 to 122.
		for (int step = 2; step <= 8; step <<= 1) {
			int mask = ~(step - 1);
			int startX = minX & mask;
			if (startX < -xOffset) {
				startX += step;
			}
			int endX = maxX + step - 1 & mask;
			if (endX >= mapSize - xOffset) {
				endX -= step;
			}
			int startZ = minZ & mask;
			if (startZ < -zOffset) {
				startZ += step;
			}
			int endZ = maxZ + step - 1 & mask;
			if (endZ >= mapSize - zOffset) {
				endZ -= step;
			}
			for (int z = startZ; z <= endZ; z += step) {
				for (int x = startX; x <= endX; x += step) {
					int targetIndex = (z + zOffset) * mapSize + x + xOffset << 2;
					if (target [targetIndex + 3] == 0 && target [targetIndex] == 0) {
						int sum = 0;
						int samples = 0;
						for (int sz = z - step; sz <= z + step; sz += step) {
							if (sz >= 0 && sz <= resolution) {
								for (int sx = x - step; sx <= x + step; sx += step) {
									if (sx >= 0 && sx <= resolution) {
										int sampleIndex = sz * (resolution + 1) + sx;
										int waterHeight = (int)buffer [sampleIndex].m_height;
										if (waterHeight != 0) {
											int sampleTerrainHeight = (int)m_heightBuffer [sampleIndex];
											sum += sampleTerrainHeight + waterHeight;
											samples++;
										}
									}
								}
							}
						}
						if (samples != 0) {
							sum /= samples;
							if (x >= 0 && x <= resolution && z >= 0 && z <= resolution) {
								sum = Mathf.Min (sum, (int)m_heightBuffer [z * (resolution + 1) + x]);
							} else {
								sum = Mathf.Min (sum, 65535);
							}
							target [targetIndex + 3] = (byte)(sum >> 8);
							target [targetIndex] = (byte)(sum & 255);
						}
					}
				}
			}
		}
		// The old z and w move to x and y, and the new minimum and maximum are scaled by 1/64 to
		// world units. With no valid texel they become 65535/64 and 0.
		heightBounds.x = heightBounds.z;
		heightBounds.y = heightBounds.w;
		heightBounds.z = (float)minHeight * 0.015625f;
		heightBounds.w = (float)maxHeight * 0.015625f;
	}
	
	/// <summary>
	/// Writes one pair of 64 × 64 patch surface maps at half resolution. Each texel blends the 3 ×
	/// 3 cells at 2x..2x+2 and 2z..2z+2 with weights 1 at the corners, 2 on the edges and 4 in the
	/// centre, counting only wet cells. Map A gets the X normal, pollution and Z normal; map B gets
	/// the X velocity, depth and Z velocity. Signed values are stored as bytes centred on 128.
	/// </summary>
	private void FillSurfaceMap (int minX, int minZ, int maxX, int maxZ, byte[] targetA, byte[] targetB, int xOffset, int zOffset, Cell[] buffer, ulong[] waterExists)
	{
		int resolution = 1080;
		int mapSize = 64;
		for (int z = minZ; z <= maxZ; z++) {
			// Same block test as FillHeightMap, on rows 2z − 2 and 2z + 3.
			ulong rowBits = waterExists [Mathf.Max ((z * 2 - 2) / m_bitCells, 0)] | waterExists [Mathf.Min ((z * 2 + 3) / m_bitCells, 63)];
			int z0 = Mathf.Max (0, z * 2);
			int z1 = Mathf.Min (resolution, z * 2 + 1);
			int z2 = Mathf.Min (resolution, z * 2 + 2);
			for (int x = minX; x <= maxX; x++) {
				ulong columnMask = (ulong.MaxValue << Mathf.Max ((x * 2 - 2) / m_bitCells, 0)) & ~(0xFFFFFFFFFFFFFFFEuL << Mathf.Min ((x * 2 + 3) / m_bitCells, 63));
				if ((columnMask & rowBits) != 0uL) {
					int sumX0 = 0;
					int sumX1 = 0;
					int sumX2 = 0;
					int countX0 = 0;
					int countX1 = 0;
					int countX2 = 0;
					int sumZ0 = 0;
					int sumZ1 = 0;
					int sumZ2 = 0;
					int countZ0 = 0;
					int countZ1 = 0;
					int countZ2 = 0;
					int depth = 0;
					int pollution = 0;
					int velocityX = 0;
					int velocityZ = 0;
					int weight = 0;
					// Indices are clamped to 1080, so the last texel reuses the edge cells. X
					// velocity comes only from columns x0 and x1, and Z velocity only from rows z0
					// and z1, each weighted 2, 4, 2 along the other axis.
					int x0 = Mathf.Max (0, x * 2);
					int x1 = Mathf.Min (resolution, x * 2 + 1);
					int x2 = Mathf.Min (resolution, x * 2 + 2);
					int index = z0 * (resolution + 1) + x0;
					WaterSimulation.Cell cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int surface = (int)m_heightBuffer [index] + waterHeight;
						sumX0 += surface;
						sumZ0 += surface;
						countX0++;
						countZ0++;
						// Depth is accumulated as min(1024, h) · weight · h, so dividing by 4 ·
						// total weight gives a depth-weighted mean of min(h, 1024) / 4.
						depth += Mathf.Min (1024, waterHeight) * waterHeight;
						pollution += (int)cell.m_pollution;
						velocityX += (int)cell.m_velocityX << 1;
						velocityZ += (int)cell.m_velocityZ << 1;
						weight += waterHeight;
					}
					index = z0 * (resolution + 1) + x1;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int weighted = waterHeight << 1;
						int surface = ((int)m_heightBuffer [index] << 1) + weighted;
						sumX1 += surface;
						sumZ0 += surface;
						countX1 += 2;
						countZ0 += 2;
						depth += Mathf.Min (1024, waterHeight) * weighted;
						pollution += (int)cell.m_pollution << 1;
						velocityX += (int)cell.m_velocityX << 1;
						velocityZ += (int)cell.m_velocityZ << 2;
						weight += weighted;
					}
					index = z0 * (resolution + 1) + x2;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int surface = (int)m_heightBuffer [index] + waterHeight;
						sumX2 += surface;
						sumZ0 += surface;
						countX2++;
						countZ0++;
						depth += Mathf.Min (1024, waterHeight) * waterHeight;
						pollution += (int)cell.m_pollution;
						velocityZ += (int)cell.m_velocityZ << 1;
						weight += waterHeight;
					}
					index = z1 * (resolution + 1) + x0;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int weighted = waterHeight << 1;
						int surface = ((int)m_heightBuffer [index] << 1) + weighted;
						sumX0 += surface;
						sumZ1 += surface;
						countX0 += 2;
						countZ1 += 2;
						depth += Mathf.Min (1024, waterHeight) * weighted;
						pollution += (int)cell.m_pollution << 1;
						velocityX += (int)cell.m_velocityX << 2;
						velocityZ += (int)cell.m_velocityZ << 1;
						weight += weighted;
					}
					index = z1 * (resolution + 1) + x1;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int weighted = waterHeight << 2;
						int surface = ((int)m_heightBuffer [index] << 2) + weighted;
						sumX1 += surface;
						sumZ1 += surface;
						countX1 += 4;
						countZ1 += 4;
						depth += Mathf.Min (1024, waterHeight) * weighted;
						pollution += (int)cell.m_pollution << 2;
						velocityX += (int)cell.m_velocityX << 2;
						velocityZ += (int)cell.m_velocityZ << 2;
						weight += weighted;
					}
					index = z1 * (resolution + 1) + x2;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int weighted = waterHeight << 1;
						int surface = ((int)m_heightBuffer [index] << 1) + weighted;
						sumX2 += surface;
						sumZ1 += surface;
						countX2 += 2;
						countZ1 += 2;
						depth += Mathf.Min (1024, waterHeight) * weighted;
						pollution += (int)cell.m_pollution << 1;
						velocityZ += (int)cell.m_velocityZ << 1;
						weight += weighted;
					}
					index = z2 * (resolution + 1) + x0;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int surface = (int)m_heightBuffer [index] + waterHeight;
						sumX0 += surface;
						sumZ2 += surface;
						countX0++;
						countZ2++;
						depth += Mathf.Min (1024, waterHeight) * waterHeight;
						pollution += (int)cell.m_pollution;
						velocityX += (int)cell.m_velocityX << 1;
						weight += waterHeight;
					}
					index = z2 * (resolution + 1) + x1;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int weighted = waterHeight << 1;
						int surface = ((int)m_heightBuffer [index] << 1) + weighted;
						sumX1 += surface;
						sumZ2 += surface;
						countX1 += 2;
						countZ2 += 2;
						depth += Mathf.Min (1024, waterHeight) * weighted;
						pollution += (int)cell.m_pollution << 1;
						velocityX += (int)cell.m_velocityX << 1;
						weight += weighted;
					}
					index = z2 * (resolution + 1) + x2;
					cell = buffer [index];
					if (cell.m_height != 0) {
						int waterHeight = (int)cell.m_height;
						int surface = (int)m_heightBuffer [index] + waterHeight;
						sumX2 += surface;
						sumZ2 += surface;
						countX2++;
						countZ2++;
						depth += Mathf.Min (1024, waterHeight) * waterHeight;
						pollution += (int)cell.m_pollution;
						weight += waterHeight;
					}
					// Slope per axis, taken from the mean surfaces of the outer columns (x0
					// against x2, shifted by 3) or, if one of them is dry, of two adjacent ones
					// (shifted by 2).
					int normalX = 0;
					int normalZ = 0;
					if (countX0 != 0 && countX2 != 0) {
						normalX = (sumX0 / countX0 - sumX2 / countX2) >> 3;
					} else if (countX0 != 0 && countX1 != 0) {
						normalX = (sumX0 / countX0 - sumX1 / countX1) >> 2;
					} else if (countX1 != 0 && countX2 != 0) {
						normalX = (sumX1 / countX1 - sumX2 / countX2) >> 2;
					}
					if (countZ0 != 0 && countZ2 != 0) {
						normalZ = (sumZ0 / countZ0 - sumZ2 / countZ2) >> 3;
					} else if (countZ0 != 0 && countZ1 != 0) {
						normalZ = (sumZ0 / countZ0 - sumZ1 / countZ1) >> 2;
					} else if (countZ1 != 0 && countZ2 != 0) {
						normalZ = (sumZ1 / countZ1 - sumZ2 / countZ2) >> 2;
					}
					// Normalised against a vertical of 255 (65025 = 255²) to length 127. Example:
					// normalX 10 and normalZ 0 give length 256, so normalX = 1270 / 256 = 4,
					// stored as 132.
					int length = (int)Mathf.Sqrt ((float)(normalX * normalX + 65025 + normalZ * normalZ));
					if (length != 0) {
						normalX = normalX * 127 / length;
						normalZ = normalZ * 127 / length;
					}
					// Weighted means. Example: with only the centre wet, depth 100, pollution 50
					// and X velocity 40 give depth 40000 / 1600 = 25, pollution 200 · 255 / 400 =
					// 127 and velocity 160 · 255 / 400 = 102.
					if (weight != 0) {
						depth = Mathf.Clamp (depth / (weight << 2), 0, 255);
						pollution = Mathf.Clamp (pollution * 255 / weight, 0, 255);
						velocityX = Mathf.Clamp (velocityX * 255 / weight, -127, 127);
						velocityZ = Mathf.Clamp (velocityZ * 255 / weight, -127, 127);
					}
					// Three bytes per texel, at texel (x + xOffset, z + zOffset).
					int targetIndex = ((z + zOffset) * mapSize + x + xOffset) * 3;
					targetA [targetIndex] = (byte)(normalX + 128);
					targetA [targetIndex + 1] = (byte)pollution;
					targetA [targetIndex + 2] = (byte)(normalZ + 128);
					targetB [targetIndex] = (byte)(velocityX + 128);
					targetB [targetIndex + 1] = (byte)depth;
					targetB [targetIndex + 2] = (byte)(velocityZ + 128);
				} else {
					int targetIndex = ((z + zOffset) * mapSize + x + xOffset) * 3;
					targetA [targetIndex] = 128;
					targetA [targetIndex + 1] = 0;
					targetA [targetIndex + 2] = 128;
					targetB [targetIndex] = 128;
					targetB [targetIndex + 1] = 0;
					targetB [targetIndex + 2] = 128;
				}
			}
		}
	}
}
