/*
 * Tracks which of the 25 map tiles the city owns, answers whether a point or shape lies on
 * playable ground, and prices and unlocks further tiles. m_areaGrid holds 0 for a locked tile and,
 * for an owned one, the order in which it was gained (start tile 1, next 2 and so on), so
 * m_areaCount equals the largest such number. UnlockArea and SetStartTile change the grid at run
 * time, and Data.Deserialize replaces it on load. An AreasWrapper relay, created when metadata is
 * ready and released on unload or destroy, gets the last word on unlock checks and prices. The
 * border and area overlays fade toward their visibility flags once per rendered frame.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Threading;
using UnityEngine;

// Owns the 5 x 5 grid of buyable tiles (1920 units each, centred on the map): which are unlocked
// and in what order, the start tile, how many may be owned, and their prices. In the game only the
// unlocked tiles are playable; in the editors the whole map is.
public class GameAreaManager : SimulationManagerBase<GameAreaManager, GameAreaProperties>, ISimulationManager, IRenderableManager
{
	/// <summary>
	/// Side of one tile in world units; five of them span 9600 units centred on the origin, so tile
	/// column 0 covers x from -4800 to -2880.
	/// </summary>
	public const float AREAGRID_CELL_SIZE = 1920f;
	/// <summary>
	/// Tiles are indexed row by row as z * 5 + x, giving 25 slots; the default start tile 12 is the
	/// centre tile (2, 2).
	/// </summary>
	public const int AREAGRID_RESOLUTION = 5;
	// Largest resource amount a tile can report: tile area over resource cell area, times 255.
	public const float MAX_TILE_RESOURCE = 3.6864e+06f / 1139.0625f * 255f;

	/// <summary>
	/// Saved by the Data container rather than by field serialization; 0 is locked, any other value
	/// is the order the tile was owned in.
	/// </summary>
	[NonSerialized]
	public int[] m_areaGrid;
	/// <summary>
	/// Owned tile count; also used, minus one, to pick the milestone and base price for the next
	/// tile.
	/// </summary>
	[NonSerialized]
	public int m_areaCount;
	/// <summary>
	/// Upper bound on owned tiles checked by CanUnlock; saved and loaded as a single byte.
	/// </summary>
	[NonSerialized]
	public int m_maxAreaCount = 9;
	[NonSerialized]
	public int m_startTile = 12;
	/// <summary>
	/// Null until CreateRelay runs; every use below checks for null first.
	/// </summary>
	[NonSerialized]
	public AreasWrapper m_AreasWrapper;

	private int m_highlightAreaIndex = -1;
	private bool m_bordersVisible = true;
	private bool m_areasVisible;
	private bool m_thumbnailMode;
	/// <summary>
	/// Current opacities from 0 to 1, moved toward 1 or 0 by BeginRenderingImpl and snapped by
	/// SkipFading.
	/// </summary>
	private float m_borderAlpha;
	private float m_areaAlpha;

	public int MaxAreaCount => m_maxAreaCount;

	public int HighlightAreaIndex
	{
		get { return m_highlightAreaIndex; }
		set { m_highlightAreaIndex = value; }
	}

	public bool BordersVisible
	{
		get { return m_bordersVisible; }
		set { m_bordersVisible = value; }
	}

	public bool AreasVisible
	{
		get { return m_areasVisible; }
		set { m_areasVisible = value; }
	}

	public bool ThumbnailMode
	{
		get { return m_thumbnailMode; }
		set { m_thumbnailMode = value; }
	}

	/// <summary>
	/// A fresh manager owns only the centre tile with order 1, and hooks the relay to loading
	/// events so it exists once metadata is ready and is dropped on level unload.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		m_areaGrid = new int[AREAGRID_RESOLUTION * AREAGRID_RESOLUTION];
		m_areaGrid[m_startTile] = 1;
		m_areaCount = 1;
		Singleton<LoadingManager>.instance.m_metaDataReady += CreateRelay;
		Singleton<LoadingManager>.instance.m_levelUnloaded += ReleaseRelay;
	}

	private void OnDestroy()
	{
		// ReleaseRelay does nothing when the relay is already null, so running it here and on
		// level unload is harmless.
		ReleaseRelay();
	}

	private void CreateRelay()
	{
		// Both the metadata event and every UpdateData call come here; the null check keeps a
		// single relay.
		if (m_AreasWrapper == null)
		{
			m_AreasWrapper = new AreasWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (m_AreasWrapper != null)
		{
			m_AreasWrapper.Release();
			m_AreasWrapper = null;
		}
	}

	/// <summary>
	/// With no tool properties yet this reports not in game, so the whole terrain counts as
	/// playable.
	/// </summary>
	private static bool InGame()
	{
		ToolController tools = Singleton<ToolManager>.instance.m_properties;
		return tools != null && (tools.m_mode & ItemClass.Availability.Game) != 0;
	}

	public int GetTileIndex(int x, int z)
	{
		// No bounds check: (3, 1) gives 8, but an out-of-range pair gives an index that may be
		// outside the grid or a different tile.
		return z * AREAGRID_RESOLUTION + x;
	}

	public void GetTileXZ(int index, out int x, out int z)
	{
		// Inverse of GetTileIndex: 8 gives x = 3, z = 1.
		x = index % AREAGRID_RESOLUTION;
		z = index / AREAGRID_RESOLUTION;
	}

	public void GetTileXZ(Vector3 position, out int x, out int z)
	{
		// Shifting by 2.5 tiles maps the origin into tile 2: x = 0 gives floor(2.5) = 2, while x =
		// -5000 gives floor(-0.104) = -1, outside the grid.
		x = Mathf.FloorToInt(position.x / AREAGRID_CELL_SIZE + AREAGRID_RESOLUTION * 0.5f);
		z = Mathf.FloorToInt(position.z / AREAGRID_CELL_SIZE + AREAGRID_RESOLUTION * 0.5f);
	}

	// The tile under the position, or -1 outside the 5 x 5 grid.
	public int GetAreaIndex(Vector3 position)
	{
		int x;
		int z;
		GetTileXZ(position, out x, out z);
		if (x < 0 || z < 0 || x >= AREAGRID_RESOLUTION || z >= AREAGRID_RESOLUTION)
		{
			return -1;
		}
		return GetTileIndex(x, z);
	}

	public bool IsUnlocked(int x, int z)
	{
		// Positions off the grid count as locked, which lets CanUnlock probe neighbours of edge
		// tiles without an index error.
		if (x < 0 || z < 0 || x >= AREAGRID_RESOLUTION || z >= AREAGRID_RESOLUTION)
		{
			return false;
		}
		return m_areaGrid[GetTileIndex(x, z)] != 0;
	}

	// A locked tile beside an owned one, while the count allows another and the next area's milestone
	// has passed; mods may veto.
	public bool CanUnlock(int x, int z)
	{
		if (x < 0 || z < 0 || x >= AREAGRID_RESOLUTION || z >= AREAGRID_RESOLUTION || IsUnlocked(x, z) || m_areaCount >= m_maxAreaCount)
		{
			return false;
		}
		// Only the four edge neighbours count; a tile touching owned ground only at a corner is
		// not eligible.
		bool result = IsUnlocked(x - 1, z) || IsUnlocked(x + 1, z) || IsUnlocked(x, z - 1) || IsUnlocked(x, z + 1);
		UnlockProperties unlockProperties = Singleton<UnlockManager>.instance.m_properties;
		if (result && unlockProperties != null && unlockProperties.m_AreaMilestones != null && unlockProperties.m_AreaMilestones.Length != 0)
		{
			// The milestone for the next tile sits at m_areaCount - 1, clamped: with 1 tile owned
			// milestone 0 applies, and once the count passes the array's length the last entry
			// keeps applying. It is only consulted when the tile is adjacent.
			MilestoneInfo milestone = unlockProperties.m_AreaMilestones[Mathf.Clamp(m_areaCount - 1, 0, unlockProperties.m_AreaMilestones.Length - 1)];
			result = Singleton<UnlockManager>.instance.Unlocked(milestone);
		}
		if (m_AreasWrapper != null)
		{
			// The relay receives the computed answer by reference and may overturn it either way.
			m_AreasWrapper.OnCanUnlockArea(x, z, ref result);
		}
		return result;
	}

	public void UnlockArea(int index)
	{
		// Out-of-range or already owned tiles are ignored; adjacency, the tile cap and milestones
		// are not checked here but in CanUnlock.
		if (index < 0 || index >= m_areaGrid.Length || m_areaGrid[index] != 0)
		{
			return;
		}
		// Pre-increment gives the new tile the new count: with 3 tiles owned it stores 4 and
		// m_areaCount becomes 4.
		m_areaGrid[index] = ++m_areaCount;
		int x;
		int z;
		GetTileXZ(index, out x, out z);
		// Centres the area grid inside the terrain patch grid, so tile (x, z) maps to patch (x +
		// offset, z + offset).
		int offset = (TerrainManager.PATCH_RESOLUTION - AREAGRID_RESOLUTION) / 2;
		Singleton<TerrainManager>.instance.SetDetailedPatch(x + offset, z + offset);
		if (m_AreasWrapper != null)
		{
			m_AreasWrapper.OnUnlockArea(x, z);
		}
		// Queued on the dispatcher rather than run inline, so milestones that read m_areaCount are
		// rechecked after the grid change.
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			Singleton<UnlockManager>.instance.MilestonesUpdated();
		});
	}

	// In the map editor the start tile is the one owned tile a new game begins with.
	public void SetStartTile(int index)
	{
		// An invalid index leaves the grid and counters untouched.
		if (index < 0 || index >= m_areaGrid.Length)
		{
			return;
		}
		// Clears every tile first, so any other owned tiles are lost and the counter restarts at
		// 1.
		for (int i = 0; i < m_areaGrid.Length; i++)
		{
			m_areaGrid[i] = 0;
		}
		m_startTile = index;
		m_areaGrid[index] = 1;
		m_areaCount = 1;
	}

	public void GetStartTile(out int x, out int z)
	{
		GetTileXZ(m_startTile, out x, out z);
	}

	public Vector3 GetAreaPositionSmooth(int x, int z)
	{
		// Tile centre: column 0 gives (0 - 2.5 + 0.5) * 1920 = -3840; the height is then taken
		// from the terrain there.
		Vector3 position = new Vector3((x - AREAGRID_RESOLUTION * 0.5f + 0.5f) * AREAGRID_CELL_SIZE, 0f, (z - AREAGRID_RESOLUTION * 0.5f + 0.5f) * AREAGRID_CELL_SIZE);
		position.y = Singleton<TerrainManager>.instance.SampleRawHeightSmooth(position);
		return position;
	}

	public int CalculateTilePrice(int index)
	{
		int x;
		int z;
		GetTileXZ(index, out x, out z);
		uint ore;
		uint oil;
		uint forest;
		uint fertility;
		uint water;
		Singleton<NaturalResourceManager>.instance.GetTileResources(x, z, out ore, out oil, out forest, out fertility, out water);
		bool road = HasConnection(x, z, ItemClass.Service.Road, ItemClass.SubService.None);
		bool train = HasConnection(x, z, ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain);
		bool ship = HasConnection(x, z, ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip);
		int planeIn;
		int planeOut;
		Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, out planeIn, out planeOut);
		// Unlike road, train and ship, a plane connection anywhere on the map counts for every
		// tile, with no per-tile node check.
		bool plane = planeIn != 0 || planeOut != 0;
		float flatness = Singleton<TerrainManager>.instance.GetTileFlatness(x, z);
		return CalculateTilePrice(ore, oil, forest, fertility, water, road, train, ship, plane, flatness);
	}

	private bool HasConnection(int x, int z, ItemClass.Service service, ItemClass.SubService subService)
	{
		int incoming;
		int outgoing;
		Singleton<BuildingManager>.instance.CalculateOutsideConnectionCount(service, subService, out incoming, out outgoing);
		// A connection counts only when an outside connection of that kind exists and the tile
		// holds at least one network node of the same service and sub-service.
		return (incoming != 0 || outgoing != 0) && Singleton<NetManager>.instance.GetTileNodeCount(x, z, service, subService) != 0;
	}

	// The base price for the next tile, plus each connection, plus each resource at its share of a
	// full tile, plus the buildable (flat, dry) share; mods may change the result.
	public int CalculateTilePrice(uint ore, uint oil, uint forest, uint fertility, uint water, bool road, bool train, bool ship, bool plane, float landFlatness)
	{
		int price = 0;
		GameAreaProperties properties = m_properties;
		if (properties != null)
		{
			if (properties.m_baseAreaPrices != null && properties.m_baseAreaPrices.Length != 0)
			{
				// The base price depends on how many tiles are owned, not on which tile is priced:
				// the same clamped m_areaCount - 1 index as the milestones.
				price += properties.m_baseAreaPrices[Mathf.Clamp(m_areaCount - 1, 0, properties.m_baseAreaPrices.Length - 1)];
			}
			if (road)
			{
				price += properties.m_roadConnectionPrice;
			}
			if (train)
			{
				price += properties.m_trainConnectionPrice;
			}
			if (ship)
			{
				price += properties.m_shipConnectionPrice;
			}
			if (plane)
			{
				price += properties.m_planeConnectionPrice;
			}
			// Each resource adds its price scaled by its share of a full tile: ore at half of
			// MAX_TILE_RESOURCE adds half of m_oreResourcePrice, rounded.
			price += Mathf.RoundToInt(properties.m_oreResourcePrice * (ore / MAX_TILE_RESOURCE));
			price += Mathf.RoundToInt(properties.m_oilResourcePrice * (oil / MAX_TILE_RESOURCE));
			price += Mathf.RoundToInt(properties.m_forestResourcePrice * (forest / MAX_TILE_RESOURCE));
			price += Mathf.RoundToInt(properties.m_fertilityResourcePrice * (fertility / MAX_TILE_RESOURCE));
			price += Mathf.RoundToInt(properties.m_waterAreaPrice * (water / MAX_TILE_RESOURCE));
			// Flat and dry share, clamped to 0..1: flatness 0.8 with water at a quarter of the
			// maximum gives 0.8 * 0.75 = 0.6.
			float buildable = Mathf.Clamp01(landFlatness * (MAX_TILE_RESOURCE - water) / MAX_TILE_RESOURCE);
			price += Mathf.RoundToInt(properties.m_buildableAreaPrice * buildable);
		}
		if (m_AreasWrapper != null)
		{
			// Runs even when properties are null, in which case the relay starts from a price of
			// 0.
			m_AreasWrapper.OnGetAreaPrice(ore, oil, forest, fertility, water, road, train, ship, plane, landFlatness, ref price);
		}
		return price;
	}

	// Outside the game the playable area is the whole map.
	private bool OutOfArea(float x, float z)
	{
		if (!InGame())
		{
			float half = TerrainManager.TERRAIN_SIZE * 0.5f;
			return x < -half || z < -half || x > half || z > half;
		}
		// Same world-to-tile conversion as GetTileXZ; IsUnlocked treats anything off the grid as
		// locked.
		int tileX = Mathf.FloorToInt(x / AREAGRID_CELL_SIZE + AREAGRID_RESOLUTION * 0.5f);
		int tileZ = Mathf.FloorToInt(z / AREAGRID_CELL_SIZE + AREAGRID_RESOLUTION * 0.5f);
		return !IsUnlocked(tileX, tileZ);
	}

	public bool PointOutOfArea(Vector3 p)
	{
		return OutOfArea(p.x, p.z);
	}

	// True when any point within the margin of p is outside.
	public bool PointOutOfArea(Vector3 p, float margin)
	{
		// Only the four corners of the square around p are tested.
		return OutOfArea(p.x - margin, p.z - margin) || OutOfArea(p.x + margin, p.z - margin) || OutOfArea(p.x - margin, p.z + margin) || OutOfArea(p.x + margin, p.z + margin);
	}

	public bool QuadOutOfArea(Quad2 quad)
	{
		// The quad's y components hold world z; only its four corners are tested.
		return OutOfArea(quad.a.x, quad.a.y) || OutOfArea(quad.b.x, quad.b.y) || OutOfArea(quad.c.x, quad.c.y) || OutOfArea(quad.d.x, quad.d.y);
	}

	// Moves the point into the rectangle around the playable tiles; false when there is no playable
	// tile to move it to.
	public bool ClampPoint(ref Vector3 point)
	{
		if (!OutOfArea(point.x, point.z))
		{
			return true;
		}
		float minX;
		float minZ;
		float maxX;
		float maxZ;
		if (!InGame())
		{
			minX = minZ = -TerrainManager.TERRAIN_SIZE * 0.5f;
			maxX = maxZ = TerrainManager.TERRAIN_SIZE * 0.5f;
		}
		else
		{
			// The bounds start inverted so the first owned tile sets them.
			minX = minZ = float.MaxValue;
			maxX = maxZ = float.MinValue;
			for (int z = 0; z < AREAGRID_RESOLUTION; z++)
			{
				for (int x = 0; x < AREAGRID_RESOLUTION; x++)
				{
					if (m_areaGrid[GetTileIndex(x, z)] != 0)
					{
						// Tile column x spans (x - 2.5) * 1920 to (x - 1.5) * 1920; the centre
						// tile gives -960 to 960.
						minX = Mathf.Min(minX, (x - AREAGRID_RESOLUTION * 0.5f) * AREAGRID_CELL_SIZE);
						minZ = Mathf.Min(minZ, (z - AREAGRID_RESOLUTION * 0.5f) * AREAGRID_CELL_SIZE);
						maxX = Mathf.Max(maxX, (x + 1 - AREAGRID_RESOLUTION * 0.5f) * AREAGRID_CELL_SIZE);
						maxZ = Mathf.Max(maxZ, (z + 1 - AREAGRID_RESOLUTION * 0.5f) * AREAGRID_CELL_SIZE);
					}
				}
			}
			// Bounds still inverted means no tile is owned, so there is nothing to clamp to and
			// the point is left as it was.
			if (minX > maxX)
			{
				return false;
			}
		}
		point.x = Mathf.Clamp(point.x, minX, maxX);
		point.z = Mathf.Clamp(point.z, minZ, maxZ);
		return true;
	}

	// The borders jump straight to their target look instead of fading.
	public void SkipFading()
	{
		m_borderAlpha = m_bordersVisible ? 1f : 0f;
		m_areaAlpha = m_areasVisible ? 1f : 0f;
	}

	protected override void BeginRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
		// Opacities move at 2 per second, so a full fade takes half a second; at 60 frames per
		// second each step is about 0.033.
		float step = Time.deltaTime * 2f;
		m_borderAlpha = Mathf.MoveTowards(m_borderAlpha, m_bordersVisible ? 1f : 0f, step);
		m_areaAlpha = Mathf.MoveTowards(m_areaAlpha, m_areasVisible ? 1f : 0f, step);
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		// Makes sure the relay exists whenever data is (re)initialised, even without the metadata
		// event.
		CreateRelay();
		if (mode == SimulationManager.UpdateMode.NewMap)
		{
			// A new map starts owning only the centre tile.
			SetStartTile(12);
		}
		else if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap)
		{
			// A game begins owning the map's start tile only.
			SetStartTile(m_startTile);
		}
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		// Registers the Data container so this manager's grid is written to and read from save
		// files.
		data.Add(new Data());
	}

	/// <summary>
	/// These explicit interface members only forward to the base class.
	/// </summary>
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

	/// <summary>
	/// Layout: 25 grid bytes in index order, then count, maximum and start tile, one byte each;
	/// Deserialize must read in this same order.
	/// </summary>
	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "GameAreaManager");
			GameAreaManager instance = Singleton<GameAreaManager>.instance;
			for (int i = 0; i < instance.m_areaGrid.Length; i++)
			{
				// Each value is cast to one byte, so only values from 0 to 255 survive the round
				// trip.
				s.WriteUInt8((uint)instance.m_areaGrid[i]);
			}
			s.WriteUInt8((uint)instance.m_areaCount);
			s.WriteUInt8((uint)instance.m_maxAreaCount);
			s.WriteUInt8((uint)instance.m_startTile);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "GameAreaManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "GameAreaManager");
			GameAreaManager instance = Singleton<GameAreaManager>.instance;
			for (int i = 0; i < instance.m_areaGrid.Length; i++)
			{
				// Fills the existing 25-slot array in place, so the saved grid must have been
				// written with the same resolution.
				instance.m_areaGrid[i] = (int)s.ReadUInt8();
			}
			instance.m_areaCount = (int)s.ReadUInt8();
			instance.m_maxAreaCount = (int)s.ReadUInt8();
			instance.m_startTile = (int)s.ReadUInt8();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "GameAreaManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			// Nothing is done after loading; only the profiler markers are recorded.
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "GameAreaManager");
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "GameAreaManager");
		}
	}
}
