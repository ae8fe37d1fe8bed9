/*
 * Answers height, slope, surface and water queries at world positions from grids of 1081 x 1081
 * points and per-patch detail maps. Edits come back through UpdateBounds, which copies accepted
 * raw heights over, refreshes the touched patches' height ranges and queues block-height rows.
 * Each simulation step first advances the water, then copies the queued rows from
 * m_blockHeightTargets into m_blockHeights. Detail maps go out in 1-based slots to patches of
 * unlocked game area tiles, every 256 frames and on load. Registered ITerrainManager objects hear
 * of updates through the static Managers_ methods, and Data saves only the raw heights, dirt stock
 * and three guides.
 */
using System;
using System.Threading;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the terrain: a 1081 x 1081 grid of heights (16 units a cell, 64 height units a world unit),
// the 9 x 9 patches of 120 cells with their optional detail maps (4 units a sample), the buffers
// TerrainModify resolves edits into, the dirt stock of the landscaping tool and the water simulation
// that flows over the block heights.
public class TerrainManager : SimulationManagerBase<TerrainManager, TerrainProperties>, ISimulationManager, IRenderableManager
{
	/// <summary>
	/// 1080 cells per side, so each height grid holds 1081 x 1081 points; 1080 x 16 units gives the
	/// 17280-unit TERRAIN_SIZE, and 9 patches of 120 cells cover the 1080.
	/// </summary>
	public const int RAW_RESOLUTION = 1080;
	public const float RAW_CELL_SIZE = 16f;
	public const int PATCH_RESOLUTION = 9;
	public const int PATCH_CELLS = 120;
	/// <summary>
	/// 480 = 120 x 4: a detail map splits each patch cell into 4 x 4 samples, 16 / 4 = 4 units
	/// apart.
	/// </summary>
	public const int DETAIL_RESOLUTION = 480;
	public const float DETAIL_CELL_SIZE = 4f;
	public const float TERRAIN_SIZE = 17280f;
	/// <summary>
	/// DirtBuffer keeps the landscaping dirt stock within 0..524288; new maps start at half,
	/// 262144.
	/// </summary>
	public const int MAX_DIRT_BUFFER = 524288;
	public const int TEMP_RESOLUTION = 513;

	/// <summary>
	/// Static, so it outlives any manager instance; Managers_TerrainUpdated and
	/// Managers_AfterTerrainUpdate call every entry in registration order.
	/// </summary>
	private static FastList<ITerrainManager> m_terrainManagers = new FastList<ITerrainManager>();

	public class TerrainPatch
	{
		public int m_x;
		public int m_z;
		/// <summary>
		/// Guards m_surfaceModified and m_zonesModified; BeginRenderingImpl takes it before
		/// resetting them.
		/// </summary>
		public object m_modifiedLock = new object();
		/// <summary>
		/// 0 means no detail map; otherwise this is the 1-based slot in m_detailHeights and the
		/// other detail arrays.
		/// </summary>
		public int m_simDetailIndex;
		public int m_tmpDetailIndex;
		public TerrainArea m_surfaceModified;
		public TerrainArea m_zonesModified;
		public bool m_waterInitialized;
		public int m_waterExists;
		/// <summary>
		/// Lowest and highest m_finalHeights value in the patch, in world units, kept up to date by
		/// UpdateBounds.
		/// </summary>
		public float m_minHeight;
		public float m_maxHeight;
		public Texture2D m_heightMap;
		public Texture2D m_surfaceMapA;
		public Texture2D m_surfaceMapB;
		public Texture2D m_waterHeight;
		public Texture2D m_waterSurface;

		public TerrainPatch(int x, int z)
		{
			m_x = x;
			m_z = z;
			m_surfaceModified = new TerrainArea(x * PATCH_CELLS, z * PATCH_CELLS, PATCH_CELLS + 1);
			m_zonesModified = new TerrainArea(x * PATCH_CELLS, z * PATCH_CELLS, PATCH_CELLS + 1);
		}
	}

	public struct SurfaceCell
	{
		public byte m_clipped;
		public byte m_ruined;
		public byte m_gravel;
		public byte m_field;
		public byte m_pavementA;
		public byte m_pavementB;
	}

	public struct ZoneCell
	{
		public byte m_angle;
		public byte m_zone;
		public sbyte m_offsetX;
		public sbyte m_offsetZ;
	}

	[NonSerialized]
	public TerrainPatch[] m_patches;
	[NonSerialized]
	public ushort[] m_detailHeights;
	[NonSerialized]
	public ushort[] m_detailHeights2;
	[NonSerialized]
	public SurfaceCell[] m_detailSurface;
	[NonSerialized]
	public ZoneCell[] m_detailZones;
	/// <summary>
	/// Number of detail slots handed out; SetDetailedPatch takes the next one, and EarlyUpdateData
	/// sets the count back to 0.
	/// </summary>
	[NonSerialized]
	public int m_detailPatchCount;
	[NonSerialized]
	public TerrainModify.HeightModification[] m_tempHeights;
	[NonSerialized]
	public SurfaceCell[] m_tempSurface;
	[NonSerialized]
	public TerrainModify.ZoneModification[] m_tempZones;
	[NonSerialized]
	public TerrainArea m_heightsModified;
	[NonSerialized]
	public TerrainArea m_surfaceModified;
	[NonSerialized]
	public TerrainArea m_zonesModified;
	[NonSerialized]
	public int m_modifyingLevel;
	[NonSerialized]
	public bool m_modifyingHeights;
	[NonSerialized]
	public bool m_modifyingSurface;
	[NonSerialized]
	public bool m_modifyingZones;
	/// <summary>
	/// Per grid row, the x range whose block heights wait to be copied from m_blockHeightTargets;
	/// min above max (1081 and -1 after ResetModifiedBlocks) means nothing waits in that row.
	/// </summary>
	[NonSerialized]
	public short[] m_modifiedBlockMinX;
	[NonSerialized]
	public short[] m_modifiedBlockMaxX;
	[NonSerialized]
	public Material m_decorationMaterial;
	[NonSerialized]
	public GenericGuide m_terrainToolNotUsed;
	[NonSerialized]
	public GenericGuide m_notEnoughDirt;
	[NonSerialized]
	public GenericGuide m_tooMuchDirt;
	[NonSerialized]
	public TerrainWrapper m_TerrainWrapper;

	[NonSerialized]
	public int ID_DecorationDiffuse;
	[NonSerialized]
	public int ID_DecorationXYCA;
	[NonSerialized]
	public int ID_WaterHeight;
	[NonSerialized]
	public int ID_WaterSurface;
	[NonSerialized]
	public int ID_WaterMapping;

	/// <summary>
	/// Of the seven grids below, six hold 1081 x 1081 points; m_undoBuffer is twice that size.
	/// </summary>
	private ushort[] m_rawHeights;
	private ushort[] m_rawHeights2;
	private ushort[] m_finalHeights;
	private ushort[] m_blockHeights;
	private ushort[] m_blockHeightTargets;
	private ushort[] m_backupHeights;
	private ushort[] m_undoBuffer;
	/// <summary>
	/// Unclamped: DirtBuffer clamps on both read and write, while Data.Deserialize stores the saved
	/// value as it is.
	/// </summary>
	private int m_dirtBuffer;
	private bool m_blockRowsModified;
	private bool m_renderTopography;
	private bool m_renderTopographyInfo;
	private bool m_transparentWater;
	private WaterSimulation m_waterSimulation;

	public ushort[] RawHeights => m_rawHeights;

	public ushort[] RawHeights2 => m_rawHeights2;

	public ushort[] FinalHeights => m_finalHeights;

	public ushort[] BlockHeights => m_blockHeights;

	public ushort[] BlockHeightTargets => m_blockHeightTargets;

	public ushort[] BackupHeights => m_backupHeights;

	public ushort[] UndoBuffer => m_undoBuffer;

	public WaterSimulation WaterSimulation => m_waterSimulation;

	/// <summary>
	/// The stored value as it is, which can lie outside the range DirtBuffer reports.
	/// </summary>
	public int RawDirtBuffer => m_dirtBuffer;

	public int DirtBuffer
	{
		get
		{
			return Mathf.Clamp(m_dirtBuffer, 0, MAX_DIRT_BUFFER);
		}
		set
		{
			m_dirtBuffer = Mathf.Clamp(value, 0, MAX_DIRT_BUFFER);
		}
	}

	public bool RenderTopography
	{
		get { return m_renderTopography; }
		set { m_renderTopography = value; }
	}

	public bool RenderTopographyInfo
	{
		get { return m_renderTopographyInfo; }
		set { m_renderTopographyInfo = value; }
	}

	public bool TransparentWater
	{
		get { return m_transparentWater; }
		set { m_transparentWater = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		int count = (RAW_RESOLUTION + 1) * (RAW_RESOLUTION + 1);
		m_rawHeights = new ushort[count];
		m_rawHeights2 = new ushort[count];
		m_finalHeights = new ushort[count];
		m_blockHeights = new ushort[count];
		m_blockHeightTargets = new ushort[count];
		m_backupHeights = new ushort[count];
		m_undoBuffer = new ushort[count * 2];
		// A new map starts flat at 60 units, above the default sea level of 40.
		for (int i = 0; i < count; i++)
		{
			m_rawHeights[i] = 3840;
		}
		// Every grid starts as a copy of the flat raw map, so all grids agree before any edit.
		Array.Copy(m_rawHeights, m_rawHeights2, count);
		Array.Copy(m_rawHeights, m_finalHeights, count);
		Array.Copy(m_rawHeights, m_blockHeights, count);
		Array.Copy(m_rawHeights, m_blockHeightTargets, count);
		Array.Copy(m_rawHeights, m_backupHeights, count);
		m_patches = new TerrainPatch[PATCH_RESOLUTION * PATCH_RESOLUTION];
		for (int z = 0; z < PATCH_RESOLUTION; z++)
		{
			for (int x = 0; x < PATCH_RESOLUTION; x++)
			{
				TerrainPatch patch = new TerrainPatch(x, z);
				// 60 = 3840 / 64, the flat start height in world units.
				patch.m_minHeight = 60f;
				patch.m_maxHeight = 60f;
				m_patches[z * PATCH_RESOLUTION + x] = patch;
			}
		}
		// Empty until SetDetailedPatch first grows them.
		m_detailHeights = new ushort[0];
		m_detailHeights2 = new ushort[0];
		m_detailSurface = new SurfaceCell[0];
		m_detailZones = new ZoneCell[0];
		m_tempHeights = new TerrainModify.HeightModification[TEMP_RESOLUTION * TEMP_RESOLUTION];
		m_tempSurface = new SurfaceCell[TEMP_RESOLUTION * TEMP_RESOLUTION];
		m_tempZones = new TerrainModify.ZoneModification[TEMP_RESOLUTION * TEMP_RESOLUTION];
		m_heightsModified = new TerrainArea(0, 0, RAW_RESOLUTION + 1);
		m_surfaceModified = new TerrainArea(0, 0, RAW_RESOLUTION + 1);
		m_zonesModified = new TerrainArea(0, 0, RAW_RESOLUTION + 1);
		m_modifiedBlockMinX = new short[RAW_RESOLUTION + 1];
		m_modifiedBlockMaxX = new short[RAW_RESOLUTION + 1];
		ResetModifiedBlocks();
		m_dirtBuffer = MAX_DIRT_BUFFER / 2;
		ID_DecorationDiffuse = Shader.PropertyToID("_DecorationDiffuse");
		ID_DecorationXYCA = Shader.PropertyToID("_DecorationXYCA");
		ID_WaterHeight = Shader.PropertyToID("_WaterHeight");
		ID_WaterSurface = Shader.PropertyToID("_WaterSurface");
		ID_WaterMapping = Shader.PropertyToID("_WaterMapping");
		// The water simulation is a component on the same GameObject and is handed the
		// block-height grid at start.
		m_waterSimulation = gameObject.AddComponent<WaterSimulation>();
		m_waterSimulation.Initialize(m_blockHeights);
		// The wrapper is built when the loading manager reports metadata ready and released when a
		// level unloads.
		Singleton<LoadingManager>.instance.m_metaDataReady += CreateRelay;
		Singleton<LoadingManager>.instance.m_levelUnloaded += ReleaseRelay;
	}

	private void OnDestroy()
	{
		ReleaseRelay();
		if (m_decorationMaterial != null)
		{
			UnityEngine.Object.Destroy(m_decorationMaterial);
			m_decorationMaterial = null;
		}
	}

	private void CreateRelay()
	{
		// Repeated calls keep the first wrapper, so CreateRelay can run from the loading event,
		// EarlyUpdateData and UpdateData alike.
		if (m_TerrainWrapper == null)
		{
			m_TerrainWrapper = new TerrainWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (m_TerrainWrapper != null)
		{
			m_TerrainWrapper.Release();
			m_TerrainWrapper = null;
		}
	}

	public override void InitializeProperties(TerrainProperties properties)
	{
		base.InitializeProperties(properties);
		if (properties.m_decorationShader != null)
		{
			// An existing material keeps its identity and only swaps its shader.
			if (m_decorationMaterial == null)
			{
				m_decorationMaterial = new Material(properties.m_decorationShader);
			}
			else
			{
				m_decorationMaterial.shader = properties.m_decorationShader;
			}
		}
	}

	public override void DestroyProperties(TerrainProperties properties)
	{
		// Only the properties object currently in use frees the material; destroying any other
		// leaves it alone.
		if (m_properties == properties && m_decorationMaterial != null)
		{
			UnityEngine.Object.Destroy(m_decorationMaterial);
			m_decorationMaterial = null;
		}
		base.DestroyProperties(properties);
	}

	public static void RegisterTerrainManager(ITerrainManager manager)
	{
		// Null is ignored; registering the same manager twice means it is called twice.
		if (manager != null)
		{
			m_terrainManagers.Add(manager);
		}
	}

	public static void Managers_TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		for (int i = 0; i < m_terrainManagers.m_size; i++)
		{
			m_terrainManagers.m_buffer[i].TerrainUpdated(heightArea, surfaceArea, zoneArea);
		}
	}

	public static void Managers_AfterTerrainUpdate(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		for (int i = 0; i < m_terrainManagers.m_size; i++)
		{
			m_terrainManagers.m_buffer[i].AfterTerrainUpdate(heightArea, surfaceArea, zoneArea);
		}
	}

	// Catmull-Rom through four evenly spaced samples; t in 0..1 runs from b to c.
	public static float SmoothSample(float a, float b, float c, float d, float t)
	{
		// At t = 0 the sum reduces to 2b / 2 = b and at t = 1 to 2c / 2 = c, so consecutive spans
		// meet at their shared samples.
		float t2 = t * t;
		float t3 = t2 * t;
		return 0.5f * (2f * b + (c - a) * t + (2f * a - 5f * b + 4f * c - d) * t2 + (3f * b - a - 3f * c + d) * t3);
	}

	private void ResetModifiedBlocks()
	{
		// 1081 lies past the last column and -1 before the first, so the first Min/Max in
		// UpdateBounds replaces them.
		for (int i = 0; i <= RAW_RESOLUTION; i++)
		{
			m_modifiedBlockMinX[i] = RAW_RESOLUTION + 1;
			m_modifiedBlockMaxX[i] = -1;
		}
		m_blockRowsModified = false;
	}

	// Called by TerrainModify after an area was resolved: raw-height writes become the raw map, the
	// touched patches get their new height range, and the block-height rows are queued for the water.
	public void UpdateBounds(int minX, int minZ, int maxX, int maxZ)
	{
		// An empty rectangle changes nothing and queues no row.
		if (minX > maxX || minZ > maxZ)
		{
			return;
		}
		minX = Mathf.Max(minX, 0);
		minZ = Mathf.Max(minZ, 0);
		maxX = Mathf.Min(maxX, RAW_RESOLUTION);
		maxZ = Mathf.Min(maxZ, RAW_RESOLUTION);
		// The accepted edits in m_rawHeights2 become the raw map over the clamped rectangle,
		// inclusive on all sides.
		for (int z = minZ; z <= maxZ; z++)
		{
			int row = z * (RAW_RESOLUTION + 1);
			for (int x = minX; x <= maxX; x++)
			{
				m_rawHeights[row + x] = m_rawHeights2[row + x];
			}
		}
		// Widened by one cell so that a patch touching the rectangle at its edge is refreshed too:
		// minX 120 gives 119 / 120 = 0, which takes in patch 0, whose points run 0..120; minX 0
		// gives -1 / 120, which truncates to 0.
		int minPatchX = Mathf.Max(0, (minX - 1) / PATCH_CELLS);
		int maxPatchX = Mathf.Min(PATCH_RESOLUTION - 1, (maxX + 1) / PATCH_CELLS);
		int minPatchZ = Mathf.Max(0, (minZ - 1) / PATCH_CELLS);
		int maxPatchZ = Mathf.Min(PATCH_RESOLUTION - 1, (maxZ + 1) / PATCH_CELLS);
		for (int pz = minPatchZ; pz <= maxPatchZ; pz++)
		{
			for (int px = minPatchX; px <= maxPatchX; px++)
			{
				ushort min = ushort.MaxValue;
				ushort max = 0;
				// Each patch scans its 121 x 121 points, shared edges included; the range comes
				// from m_finalHeights, not from the raw map.
				for (int z = pz * PATCH_CELLS; z <= (pz + 1) * PATCH_CELLS; z++)
				{
					int row = z * (RAW_RESOLUTION + 1);
					for (int x = px * PATCH_CELLS; x <= (px + 1) * PATCH_CELLS; x++)
					{
						ushort h = m_finalHeights[row + x];
						if (h < min)
						{
							min = h;
						}
						if (h > max)
						{
							max = h;
						}
					}
				}
				TerrainPatch patch = m_patches[pz * PATCH_RESOLUTION + px];
				// 0.015625 is 1 / 64 and turns height units into world units: 3840 gives 60.
				patch.m_minHeight = min * 0.015625f;
				patch.m_maxHeight = max * 0.015625f;
			}
		}
		for (int z = minZ; z <= maxZ; z++)
		{
			// Each row widens its queued x range; the copy into m_blockHeights waits for
			// SimulationStepImpl.
			m_modifiedBlockMinX[z] = (short)Mathf.Min(m_modifiedBlockMinX[z], minX);
			m_modifiedBlockMaxX[z] = (short)Mathf.Max(m_modifiedBlockMaxX[z], maxX);
		}
		m_blockRowsModified = true;
	}

	public int GetPatchIndex(Vector3 position)
	{
		// Adding 8640 shifts the centered world to 0..17280, and 1920 is one patch width: x = 0
		// gives 4.5, so patch 4, the middle one; points off the map clamp to the edge patch.
		int x = Mathf.Clamp((int)((position.x + TERRAIN_SIZE * 0.5f) / (PATCH_CELLS * RAW_CELL_SIZE)), 0, PATCH_RESOLUTION - 1);
		int z = Mathf.Clamp((int)((position.z + TERRAIN_SIZE * 0.5f) / (PATCH_CELLS * RAW_CELL_SIZE)), 0, PATCH_RESOLUTION - 1);
		return z * PATCH_RESOLUTION + x;
	}

	public bool HasDetailMapping(Vector3 position)
	{
		return m_patches[GetPatchIndex(position)].m_simDetailIndex != 0;
	}

	// Gives the patch a detail map seeded from the coarse heights, then lets every terrain manager
	// apply its shapes into it.
	public void SetDetailedPatch(int x, int z)
	{
		TerrainPatch patch = m_patches[z * PATCH_RESOLUTION + x];
		// A patch keeps its slot once given, so calling again does nothing.
		if (patch.m_simDetailIndex != 0)
		{
			return;
		}
		// Slots are 1-based: the first detailed patch gets slot 1 and uses the arrays from index
		// 0.
		int slot = ++m_detailPatchCount;
		int heightSize = (DETAIL_RESOLUTION + 1) * (DETAIL_RESOLUTION + 1);
		int cellSize = DETAIL_RESOLUTION * DETAIL_RESOLUTION;
		if (m_detailHeights.Length < slot * heightSize)
		{
			// Room for twice as many slots, so a growing set of detailed patches copies rarely.
			int capacity = Mathf.Max(slot, Mathf.Min(slot * 2, 25));
			Array.Resize(ref m_detailHeights, capacity * heightSize);
			Array.Resize(ref m_detailHeights2, capacity * heightSize);
			Array.Resize(ref m_detailSurface, capacity * cellSize);
			Array.Resize(ref m_detailZones, capacity * cellSize);
		}
		int baseIndex = (slot - 1) * heightSize;
		// 481 x 481 samples a quarter cell apart, bilinear from m_finalHeights; m_detailHeights2
		// starts as a copy.
		for (int i = 0; i <= DETAIL_RESOLUTION; i++)
		{
			for (int j = 0; j <= DETAIL_RESOLUTION; j++)
			{
				float h = SampleGrid(m_finalHeights, x * PATCH_CELLS + j * 0.25f, z * PATCH_CELLS + i * 0.25f);
				m_detailHeights[baseIndex + i * (DETAIL_RESOLUTION + 1) + j] = (ushort)Mathf.Clamp(Mathf.RoundToInt(h), 0, 65535);
				m_detailHeights2[baseIndex + i * (DETAIL_RESOLUTION + 1) + j] = m_detailHeights[baseIndex + i * (DETAIL_RESOLUTION + 1) + j];
			}
		}
		ZoneCell zoneCell = default(ZoneCell);
		// Every detail cell starts with a zeroed surface and a zone cell with m_zone 15 and zero
		// angle and offsets.
		zoneCell.m_zone = 15;
		int cellBase = (slot - 1) * cellSize;
		for (int k = 0; k < cellSize; k++)
		{
			m_detailSurface[cellBase + k] = default(SurfaceCell);
			m_detailZones[cellBase + k] = zoneCell;
		}
		patch.m_simDetailIndex = slot;
		TerrainModify.UpdateArea(x * PATCH_CELLS, z * PATCH_CELLS, (x + 1) * PATCH_CELLS, (z + 1) * PATCH_CELLS, true, true, true);
	}

	// Bilinear sample of a 1081 x 1081 grid at fractional cell coordinates, in raw height units.
	private static float SampleGrid(ushort[] grid, float fx, float fz)
	{
		// Clamped to the grid, with x0 and z0 stopping at 1079 so the +1 neighbours stay inside:
		// fx = 1080 gives x0 = 1079 and tx = 1, which is exactly the last point.
		fx = Mathf.Clamp(fx, 0f, RAW_RESOLUTION);
		fz = Mathf.Clamp(fz, 0f, RAW_RESOLUTION);
		int x0 = Mathf.Min((int)fx, RAW_RESOLUTION - 1);
		int z0 = Mathf.Min((int)fz, RAW_RESOLUTION - 1);
		float tx = fx - x0;
		float tz = fz - z0;
		int i = z0 * (RAW_RESOLUTION + 1) + x0;
		float a = grid[i] + (grid[i + 1] - grid[i]) * tx;
		float b = grid[i + RAW_RESOLUTION + 1] + (grid[i + RAW_RESOLUTION + 2] - grid[i + RAW_RESOLUTION + 1]) * tx;
		return a + (b - a) * tz;
	}

	private static float ToGridX(float worldX)
	{
		// World 0 maps to cell 540, -8640 to 0 and 8640 to 1080; z uses the same function.
		return worldX / RAW_CELL_SIZE + RAW_RESOLUTION * 0.5f;
	}

	public float SampleRawHeightSmooth(Vector3 worldPos)
	{
		// Reads the raw map, not m_finalHeights, and returns world units.
		return SampleGrid(m_rawHeights, ToGridX(worldPos.x), ToGridX(worldPos.z)) * 0.015625f;
	}

	public float SampleRawHeightSmoothWithWater(Vector3 worldPos, bool timeLerp, float waterOffset)
	{
		float height = SampleRawHeightSmooth(worldPos);
		float depth;
		float surface = SampleWater(ToGridX(worldPos.x), ToGridX(worldPos.z), out depth);
		// Only wet points lift the height, to the water surface plus waterOffset; dry land returns
		// the raw height.
		if (depth > 0f)
		{
			height = Mathf.Max(height, surface + waterOffset);
		}
		return height;
	}

	public float SampleDetailHeight(Vector3 worldPos)
	{
		float slopeX;
		float slopeZ;
		return SampleDetailHeight(worldPos, out slopeX, out slopeZ);
	}

	public float SampleDetailHeight(Vector3 worldPos, out float slopeX, out float slopeZ)
	{
		float fx = ToGridX(worldPos.x);
		float fz = ToGridX(worldPos.z);
		int px = Mathf.Clamp((int)(fx / PATCH_CELLS), 0, PATCH_RESOLUTION - 1);
		int pz = Mathf.Clamp((int)(fz / PATCH_CELLS), 0, PATCH_RESOLUTION - 1);
		// A patch with a detail map is read at 4-unit resolution from its slot; any other patch is
		// read from m_finalHeights at 16 units.
		int slot = m_patches[pz * PATCH_RESOLUTION + px].m_simDetailIndex;
		int res;
		float cellSize;
		float dx;
		float dz;
		int x0;
		int z0;
		int i;
		ushort[] grid;
		if (slot != 0)
		{
			res = DETAIL_RESOLUTION;
			cellSize = DETAIL_CELL_SIZE;
			grid = m_detailHeights;
			// Offset from the patch's first cell in quarter cells, so 0..480.
			dx = Mathf.Clamp((fx - px * PATCH_CELLS) * 4f, 0f, res);
			dz = Mathf.Clamp((fz - pz * PATCH_CELLS) * 4f, 0f, res);
			x0 = Mathf.Min((int)dx, res - 1);
			z0 = Mathf.Min((int)dz, res - 1);
			i = (slot - 1) * (res + 1) * (res + 1) + z0 * (res + 1) + x0;
		}
		else
		{
			res = RAW_RESOLUTION;
			cellSize = RAW_CELL_SIZE;
			grid = m_finalHeights;
			dx = Mathf.Clamp(fx, 0f, res);
			dz = Mathf.Clamp(fz, 0f, res);
			x0 = Mathf.Min((int)dx, res - 1);
			z0 = Mathf.Min((int)dz, res - 1);
			i = z0 * (res + 1) + x0;
		}
		float tx = dx - x0;
		float tz = dz - z0;
		float h00 = grid[i];
		float h10 = grid[i + 1];
		float h01 = grid[i + res + 1];
		float h11 = grid[i + res + 2];
		float a = h00 + (h10 - h00) * tx;
		float b = h01 + (h11 - h01) * tx;
		// Slopes are world height per world unit: h10 - h00 = 256 over a 16-unit raw cell gives 4
		// / 16 = 0.25. slopeX blends the two rows' x differences by tz, and slopeZ is the
		// difference between the two x-interpolated rows.
		slopeX = ((h10 - h00) * (1f - tz) + (h11 - h01) * tz) * 0.015625f / cellSize;
		slopeZ = (b - a) * 0.015625f / cellSize;
		return (a + (b - a) * tz) * 0.015625f;
	}

	public SurfaceCell SampleDetailSurface(Vector3 worldPos)
	{
		float fx = ToGridX(worldPos.x);
		float fz = ToGridX(worldPos.z);
		int px = Mathf.Clamp((int)(fx / PATCH_CELLS), 0, PATCH_RESOLUTION - 1);
		int pz = Mathf.Clamp((int)(fz / PATCH_CELLS), 0, PATCH_RESOLUTION - 1);
		int slot = m_patches[pz * PATCH_RESOLUTION + px].m_simDetailIndex;
		// A patch without a detail map reports an all-zero cell.
		if (slot == 0)
		{
			return default(SurfaceCell);
		}
		// A detail map has 480 cells, not 481 points, so the index stops at 479.
		int x = Mathf.Clamp((int)((fx - px * PATCH_CELLS) * 4f), 0, DETAIL_RESOLUTION - 1);
		int z = Mathf.Clamp((int)((fz - pz * PATCH_CELLS) * 4f), 0, DETAIL_RESOLUTION - 1);
		return m_detailSurface[(slot - 1) * DETAIL_RESOLUTION * DETAIL_RESOLUTION + z * DETAIL_RESOLUTION + x];
	}

	// Water surface (block height plus depth) at fractional cell coordinates, in world units; depth
	// is the interpolated water depth.
	private float SampleWater(float fx, float fz, out float depth)
	{
		fx = Mathf.Clamp(fx, 0f, RAW_RESOLUTION);
		fz = Mathf.Clamp(fz, 0f, RAW_RESOLUTION);
		int x0 = Mathf.Min((int)fx, RAW_RESOLUTION - 1);
		int z0 = Mathf.Min((int)fz, RAW_RESOLUTION - 1);
		float tx = fx - x0;
		float tz = fz - z0;
		int i = z0 * (RAW_RESOLUTION + 1) + x0;
		int stride = RAW_RESOLUTION + 1;
		// BeginRead and EndRead bracket every read of the cells, with EndRead in finally so that
		// an exception still ends the read.
		WaterSimulation.Cell[] water = m_waterSimulation.BeginRead();
		float d00;
		float d10;
		float d01;
		float d11;
		try
		{
			d00 = water[i].m_height;
			d10 = water[i + 1].m_height;
			d01 = water[i + stride].m_height;
			d11 = water[i + stride + 1].m_height;
		}
		finally
		{
			m_waterSimulation.EndRead();
		}
		// Water height is added to block height in the same units; the surface blends the four
		// summed corners, while depth blends the water heights alone.
		float s00 = m_blockHeights[i] + d00;
		float s10 = m_blockHeights[i + 1] + d10;
		float s01 = m_blockHeights[i + stride] + d01;
		float s11 = m_blockHeights[i + stride + 1] + d11;
		float a = d00 + (d10 - d00) * tx;
		float b = d01 + (d11 - d01) * tx;
		depth = (a + (b - a) * tz) * 0.015625f;
		a = s00 + (s10 - s00) * tx;
		b = s01 + (s11 - s01) * tx;
		return (a + (b - a) * tz) * 0.015625f;
	}

	public float WaterLevel(Vector2 position)
	{
		float depth;
		// position.y is the world z coordinate here.
		return SampleWater(ToGridX(position.x), ToGridX(position.y), out depth);
	}

	public bool HasWater(Vector2 position)
	{
		float depth;
		SampleWater(ToGridX(position.x), ToGridX(position.y), out depth);
		return depth > 0f;
	}

	// With precise set, each cell is tested against its distance to the segment; otherwise every cell
	// of the segment's box grown by the radius counts.
	public bool HasWater(Segment2 segment, float radius, bool precise)
	{
		// A box around the segment, grown by radius, in grid points and clamped to 0..1080.
		int minX = Mathf.Max(0, Mathf.FloorToInt(ToGridX(Mathf.Min(segment.a.x, segment.b.x) - radius)));
		int minZ = Mathf.Max(0, Mathf.FloorToInt(ToGridX(Mathf.Min(segment.a.y, segment.b.y) - radius)));
		int maxX = Mathf.Min(RAW_RESOLUTION, Mathf.CeilToInt(ToGridX(Mathf.Max(segment.a.x, segment.b.x) + radius)));
		int maxZ = Mathf.Min(RAW_RESOLUTION, Mathf.CeilToInt(ToGridX(Mathf.Max(segment.a.y, segment.b.y) + radius)));
		WaterSimulation.Cell[] water = m_waterSimulation.BeginRead();
		try
		{
			for (int z = minZ; z <= maxZ; z++)
			{
				for (int x = minX; x <= maxX; x++)
				{
					if (water[z * (RAW_RESOLUTION + 1) + x].m_height == 0)
					{
						continue;
					}
					if (!precise)
					{
						return true;
					}
					// Turns the grid point back into world x/z, the inverse of ToGridX.
					Vector2 p = new Vector2((x - RAW_RESOLUTION * 0.5f) * RAW_CELL_SIZE, (z - RAW_RESOLUTION * 0.5f) * RAW_CELL_SIZE);
					float u;
					if (segment.DistanceSqr(p, out u) <= radius * radius)
					{
						return true;
					}
				}
			}
		}
		finally
		{
			m_waterSimulation.EndRead();
		}
		return false;
	}

	public bool GetClosestWaterPos(ref Vector3 position, float radius)
	{
		float fx = ToGridX(position.x);
		float fz = ToGridX(position.z);
		// E.g. radius 40 gives 3 cells on either side; the box reaches one cell further on the
		// high side.
		int range = Mathf.CeilToInt(radius / RAW_CELL_SIZE);
		int minX = Mathf.Max(0, (int)fx - range);
		int minZ = Mathf.Max(0, (int)fz - range);
		int maxX = Mathf.Min(RAW_RESOLUTION, (int)fx + range + 1);
		int maxZ = Mathf.Min(RAW_RESOLUTION, (int)fz + range + 1);
		// Starting at radius squared keeps only wet points within the radius, and <= lets a later
		// point in scan order win a tie.
		float bestDistance = radius * radius;
		int best = -1;
		WaterSimulation.Cell[] water = m_waterSimulation.BeginRead();
		try
		{
			for (int z = minZ; z <= maxZ; z++)
			{
				for (int x = minX; x <= maxX; x++)
				{
					int i = z * (RAW_RESOLUTION + 1) + x;
					if (water[i].m_height == 0)
					{
						continue;
					}
					float dx = (x - fx) * RAW_CELL_SIZE;
					float dz = (z - fz) * RAW_CELL_SIZE;
					float d = dx * dx + dz * dz;
					if (d <= bestDistance)
					{
						bestDistance = d;
						best = i;
					}
				}
			}
			if (best < 0)
			{
				// When nothing is found, position is left as it was; finally still ends the read.
				return false;
			}
			int bx = best % (RAW_RESOLUTION + 1);
			int bz = best / (RAW_RESOLUTION + 1);
			// Snaps to the chosen wet grid point and sets y to its water surface in world units.
			position.x = (bx - RAW_RESOLUTION * 0.5f) * RAW_CELL_SIZE;
			position.z = (bz - RAW_RESOLUTION * 0.5f) * RAW_CELL_SIZE;
			position.y = (m_blockHeights[best] + water[best].m_height) * 0.015625f;
			return true;
		}
		finally
		{
			m_waterSimulation.EndRead();
		}
	}

	// Within the radius: the share of wet cells, of dry cells beside water, and the mean pollution of
	// the water, each 0..255.
	public void CountWaterCoverage(Vector3 position, float radius, out int water, out int shore, out int pollution)
	{
		float fx = ToGridX(position.x);
		float fz = ToGridX(position.z);
		int range = Mathf.CeilToInt(radius / RAW_CELL_SIZE);
		// The box stays within 1..1079, so the four neighbours read below never leave the grid.
		int minX = Mathf.Max(1, (int)fx - range);
		int minZ = Mathf.Max(1, (int)fz - range);
		int maxX = Mathf.Min(RAW_RESOLUTION - 1, (int)fx + range);
		int maxZ = Mathf.Min(RAW_RESOLUTION - 1, (int)fz + range);
		int stride = RAW_RESOLUTION + 1;
		int total = 0;
		int wet = 0;
		int dryShore = 0;
		long pollutionSum = 0;
		WaterSimulation.Cell[] cells = m_waterSimulation.BeginRead();
		try
		{
			for (int z = minZ; z <= maxZ; z++)
			{
				for (int x = minX; x <= maxX; x++)
				{
					int i = z * stride + x;
					total++;
					WaterSimulation.Cell cell = cells[i];
					if (cell.m_height != 0)
					{
						wet++;
						// Pollution per unit of water, capped at 255: pollution 50 in height 100
						// gives 127.
						pollutionSum += Mathf.Min(255, cell.m_pollution * 255 / cell.m_height);
					}
					else if (cells[i - 1].m_height != 0 || cells[i + 1].m_height != 0 || cells[i - stride].m_height != 0 || cells[i + stride].m_height != 0)
					{
						dryShore++;
					}
				}
			}
		}
		finally
		{
			m_waterSimulation.EndRead();
		}
		// An empty box, such as one far off the map, reports all zeros instead of dividing by
		// zero.
		if (total == 0)
		{
			water = 0;
			shore = 0;
			pollution = 0;
			return;
		}
		// E.g. 10 wet cells out of 40 gives 63; pollution averages over the wet cells only.
		water = wet * 255 / total;
		shore = Mathf.Min(255, dryShore * 255 / total);
		pollution = (wet == 0) ? 0 : (int)(pollutionSum / wet);
	}

	// Share of cells in the tile (0..4 each way, the 5 x 5 game area grid) whose steepest step to a
	// neighbour stays under 4 units, about 14 degrees.
	public float GetTileFlatness(int x, int z)
	{
		// (9 - 5) / 2 = 2, so tiles 0..4 map to patches 2..6, the middle of the 9 x 9.
		int px = x + (PATCH_RESOLUTION - 5) / 2;
		int pz = z + (PATCH_RESOLUTION - 5) / 2;
		if (px < 0 || pz < 0 || px >= PATCH_RESOLUTION || pz >= PATCH_RESOLUTION)
		{
			return 0f;
		}
		int flat = 0;
		int total = 0;
		int stride = RAW_RESOLUTION + 1;
		for (int cz = pz * PATCH_CELLS; cz < (pz + 1) * PATCH_CELLS; cz++)
		{
			for (int cx = px * PATCH_CELLS; cx < (px + 1) * PATCH_CELLS; cx++)
			{
				int i = cz * stride + cx;
				int h = m_rawHeights[i];
				// Only the +x and +z neighbours are checked, once for each of the patch's cells.
				int step = Mathf.Max(Mathf.Abs(m_rawHeights[i + 1] - h), Mathf.Abs(m_rawHeights[i + stride] - h));
				total++;
				if (step < 256)
				{
					flat++;
				}
			}
		}
		// total is always 120 x 120 = 14400 here, never zero.
		return (float)flat / total;
	}

	public float GetUnlockableTerrainFlatness()
	{
		float sum = 0f;
		for (int z = 0; z < 5; z++)
		{
			for (int x = 0; x < 5; x++)
			{
				sum += GetTileFlatness(x, z);
			}
		}
		// Every tile counts equally, whether locked or not.
		return sum / 25f;
	}

	public void GetHeightMapping(Vector3 worldPos, out Texture heightMap, out Vector4 heightMapping, out Vector4 surfaceMapping)
	{
		TerrainPatch patch = m_patches[GetPatchIndex(worldPos)];
		heightMap = patch.m_heightMap;
		heightMapping = GetPatchMapping(patch);
		// The surface mapping reuses the height mapping, since both span the patch.
		surfaceMapping = heightMapping;
	}

	public void GetWaterMapping(Vector3 worldPos, out Texture waterHeightMap, out Vector4 waterHeightMapping, out Vector4 waterSurfaceMapping)
	{
		TerrainPatch patch = m_patches[GetPatchIndex(worldPos)];
		waterHeightMap = patch.m_waterHeight;
		waterHeightMapping = GetPatchMapping(patch);
		waterSurfaceMapping = waterHeightMapping;
	}

	public void GetSurfaceMapping(Vector3 worldPos, out Texture gridA, out Texture gridB, out Vector4 mapping)
	{
		TerrainPatch patch = m_patches[GetPatchIndex(worldPos)];
		gridA = patch.m_surfaceMapA;
		gridB = patch.m_surfaceMapB;
		mapping = GetPatchMapping(patch);
	}

	// Maps world x/z to 0..1 over the patch: uv = xz * scale + offset.
	private static Vector4 GetPatchMapping(TerrainPatch patch)
	{
		float size = PATCH_CELLS * RAW_CELL_SIZE;
		float minX = patch.m_x * size - TERRAIN_SIZE * 0.5f;
		float minZ = patch.m_z * size - TERRAIN_SIZE * 0.5f;
		// E.g. patch 4: size 1920 and minX -960 give offset 0.5, so world x -960 maps to 0 and 960
		// to 1.
		return new Vector4(1f / size, 1f / size, -minX / size, -minZ / size);
	}

	public void SetWaterMaterialProperties(Vector3 worldPos, Material material)
	{
		if (material == null)
		{
			return;
		}
		TerrainPatch patch = m_patches[GetPatchIndex(worldPos)];
		// A patch without a texture leaves the material's current texture in place; the mapping is
		// set either way.
		if (patch.m_waterHeight != null)
		{
			material.SetTexture(ID_WaterHeight, patch.m_waterHeight);
		}
		if (patch.m_waterSurface != null)
		{
			material.SetTexture(ID_WaterSurface, patch.m_waterSurface);
		}
		material.SetVector(ID_WaterMapping, GetPatchMapping(patch));
	}

	// The raw heights as a 1081 x 1081 16-bit image, low byte first.
	public byte[] GetHeightmap()
	{
		// 1081 x 1081 x 2 = 2337122 bytes.
		byte[] data = new byte[m_rawHeights.Length * 2];
		for (int i = 0; i < m_rawHeights.Length; i++)
		{
			data[i * 2] = (byte)(m_rawHeights[i] & 0xFF);
			data[i * 2 + 1] = (byte)(m_rawHeights[i] >> 8);
		}
		return data;
	}

	public void SetHeightMap16(byte[] heightmap)
	{
		// Short input replaces only the leading heights and keeps the rest; extra bytes are
		// ignored.
		int count = Mathf.Min(m_rawHeights.Length, heightmap.Length / 2);
		for (int i = 0; i < count; i++)
		{
			m_rawHeights[i] = (ushort)(heightmap[i * 2] | heightmap[i * 2 + 1] << 8);
		}
		HeightsReplaced();
	}

	// scale is the height unit of one 8-bit step times 256: 65536 spreads 0..255 over the full range.
	public void SetHeightMap8(byte[] heightmap, int scale)
	{
		int count = Mathf.Min(m_rawHeights.Length, heightmap.Length);
		for (int i = 0; i < count; i++)
		{
			// The long product avoids int overflow before the shift; with scale 65536, byte 255
			// gives 255 x 65536 >> 8 = 65280.
			m_rawHeights[i] = (ushort)Mathf.Clamp((int)((long)heightmap[i] * scale >> 8), 0, 65535);
		}
		HeightsReplaced();
	}

	private void HeightsReplaced()
	{
		// The working and backup copies take the new map before RefreshAll resolves the patches.
		Array.Copy(m_rawHeights, m_rawHeights2, m_rawHeights.Length);
		Array.Copy(m_rawHeights, m_backupHeights, m_rawHeights.Length);
		RefreshAll();
	}

	// Resolves the whole map again, patch by patch, so every terrain manager reapplies its shapes.
	public void RefreshAll()
	{
		for (int z = 0; z < PATCH_RESOLUTION; z++)
		{
			for (int x = 0; x < PATCH_RESOLUTION; x++)
			{
				TerrainModify.UpdateArea(x * PATCH_CELLS, z * PATCH_CELLS, (x + 1) * PATCH_CELLS, (z + 1) * PATCH_CELLS, true, true, true);
			}
		}
		// All block heights take their targets at once instead of row by row in the next step, so
		// the row queue is cleared.
		Array.Copy(m_blockHeightTargets, m_blockHeights, m_blockHeights.Length);
		ResetModifiedBlocks();
	}

	// The patches of the unlocked game area tiles carry detail maps.
	private void UpdateDetailPatches()
	{
		GameAreaManager areas = Singleton<GameAreaManager>.instance;
		int offset = (PATCH_RESOLUTION - 5) / 2;
		for (int z = 0; z < 5; z++)
		{
			for (int x = 0; x < 5; x++)
			{
				// Only unlocked tiles whose patch has no slot yet get one; nothing here takes a
				// slot back.
				if (m_patches[(z + offset) * PATCH_RESOLUTION + x + offset].m_simDetailIndex == 0 && areas.IsUnlocked(x, z))
				{
					SetDetailedPatch(x + offset, z + offset);
				}
			}
		}
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// The water steps first, over the block heights as they stood; rows queued since the last
		// step are applied after it.
		m_waterSimulation.SimulationStep(subStep);
		if (m_blockRowsModified)
		{
			// Rows resolved since the last step take their new block heights, which the water then
			// flows over.
			for (int z = 0; z <= RAW_RESOLUTION; z++)
			{
				int min = m_modifiedBlockMinX[z];
				int max = m_modifiedBlockMaxX[z];
				if (min <= max)
				{
					// Only the queued span of each row is copied: max - min + 1 points from the
					// same index in both grids.
					Array.Copy(m_blockHeightTargets, z * (RAW_RESOLUTION + 1) + min, m_blockHeights, z * (RAW_RESOLUTION + 1) + min, max - min + 1);
				}
			}
			ResetModifiedBlocks();
		}
		// Runs every 256 frames (frames 0, 256, 512 and so on), except on sub-steps 0 and 1000.
		if (subStep != 0 && subStep != 1000 && (Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF) == 0)
		{
			UpdateDetailPatches();
		}
	}

	protected override void BeginRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
		// Nothing is drawn; the patches' pending texture areas are taken as done, and the water may
		// fill its patch maps up to the frame this rendering asks for.
		uint renderingFrame;
		uint targetFrame;
		m_waterSimulation.BeginTerrainUpdate(out renderingFrame, out targetFrame);
		for (int i = 0; i < m_patches.Length; i++)
		{
			TerrainPatch patch = m_patches[i];
			// Spins until the patch lock is held, each attempt waiting up to SYNCHRONIZE_TIMEOUT.
			while (!Monitor.TryEnter(patch.m_modifiedLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				patch.m_surfaceModified.Reset();
				patch.m_zonesModified.Reset();
			}
			finally
			{
				Monitor.Exit(patch.m_modifiedLock);
			}
		}
		m_waterSimulation.EndTerrainUpdate(targetFrame);
	}

	public override void EarlyUpdateData()
	{
		base.EarlyUpdateData();
		CreateRelay();
		// A new city gives out its detail maps afresh once its owned tiles are known.
		for (int i = 0; i < m_patches.Length; i++)
		{
			// Slots and the count go back to 0, but the detail arrays keep their size, so slot 1
			// reuses index 0.
			m_patches[i].m_simDetailIndex = 0;
			m_patches[i].m_tmpDetailIndex = 0;
		}
		m_detailPatchCount = 0;
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("TerrainManager.UpdateData");
		base.UpdateData(mode);
		CreateRelay();
		bool newGame = mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario;
		// New games get fresh guides; any other mode keeps the deserialized guides and creates
		// only missing ones.
		if (newGame || m_terrainToolNotUsed == null)
		{
			m_terrainToolNotUsed = new GenericGuide();
		}
		if (newGame || m_notEnoughDirt == null)
		{
			m_notEnoughDirt = new GenericGuide();
		}
		if (newGame || m_tooMuchDirt == null)
		{
			m_tooMuchDirt = new GenericGuide();
		}
		// The dirt stock resets only for NewGameFromMap and NewScenarioFromMap; other modes,
		// NewGameFromScenario among them, keep the value they had.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap)
		{
			m_dirtBuffer = MAX_DIRT_BUFFER / 2;
		}
		// RefreshAll runs before UpdateDetailPatches, so new detail maps are seeded after every
		// patch has been resolved again.
		RefreshAll();
		UpdateDetailPatches();
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	public override void LateUpdateData(SimulationManager.UpdateMode mode)
	{
		base.LateUpdateData(mode);
		// Water flow starts in the late stage, after UpdateData has refreshed the terrain.
		m_waterSimulation.EnableWaterFlow();
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
		// The water container follows the terrain one in the list.
		data.Add(new WaterSimulation.Data());
	}

	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "TerrainManager");
			TerrainManager instance = Singleton<TerrainManager>.instance;
			ushort[] rawHeights = instance.m_rawHeights;
			// Only the raw heights are stored; AfterDeserialize rebuilds every other grid from
			// them.
			EncodedArray.UShort heights = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < rawHeights.Length; i++)
			{
				heights.Write(rawHeights[i]);
			}
			heights.EndWrite();
			// Deserialize reads the fields after the heights in this same order.
			s.WriteInt32(instance.m_dirtBuffer);
			s.WriteObject(instance.m_terrainToolNotUsed);
			s.WriteObject(instance.m_notEnoughDirt);
			s.WriteObject(instance.m_tooMuchDirt);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "TerrainManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "TerrainManager");
			TerrainManager instance = Singleton<TerrainManager>.instance;
			ushort[] rawHeights = instance.m_rawHeights;
			EncodedArray.UShort heights = EncodedArray.UShort.BeginRead(s);
			// Exactly 1081 x 1081 values are read, the fixed grid size.
			for (int i = 0; i < rawHeights.Length; i++)
			{
				rawHeights[i] = heights.Read();
			}
			heights.EndRead();
			// Stored as saved, without clamping; DirtBuffer clamps when read.
			instance.m_dirtBuffer = s.ReadInt32();
			instance.m_terrainToolNotUsed = s.ReadObject<GenericGuide>();
			instance.m_notEnoughDirt = s.ReadObject<GenericGuide>();
			instance.m_tooMuchDirt = s.ReadObject<GenericGuide>();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "TerrainManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "TerrainManager");
			TerrainManager instance = Singleton<TerrainManager>.instance;
			// Every derived grid starts as the loaded raw map, before UpdateData's RefreshAll
			// resolves the patches again.
			Array.Copy(instance.m_rawHeights, instance.m_rawHeights2, instance.m_rawHeights.Length);
			Array.Copy(instance.m_rawHeights, instance.m_backupHeights, instance.m_rawHeights.Length);
			Array.Copy(instance.m_rawHeights, instance.m_finalHeights, instance.m_rawHeights.Length);
			Array.Copy(instance.m_rawHeights, instance.m_blockHeightTargets, instance.m_rawHeights.Length);
			Array.Copy(instance.m_rawHeights, instance.m_blockHeights, instance.m_rawHeights.Length);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "TerrainManager");
		}
	}
}
