/*
 * Keeps the network in fixed pools where slot 0 is reserved, so an index of 0 means none
 * throughout. The create and release methods keep the following in step: each node's eight segment
 * slots, the grid chains, the zoning blocks and the item counts. They also mark changed items in
 * bitsets. SimulationStepImpl later drains those bitsets into the net AI's update calls and steps
 * one slice of all items each frame. A colour change only widens a locked dirty range, which
 * UpdateColorMap then uses up. Saves keep nodes and segments but not lanes or grids, which
 * AfterDeserialize rebuilds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the road network: nodes, segments and their lanes, the 270 x 270 grids (64 units a cell) that
// find them near a point, the queues of items to update, segment names and the colours written into
// the shared object colour map (segments after the buildings' holders, then nodes).
public class NetManager : SimulationManagerBase<NetManager, NetProperties>, ISimulationManager, IRenderableManager, ITerrainManager
{
	public const int MAX_NODE_COUNT = 32768;
	public const int MAX_SEGMENT_COUNT = 36864;
	public const int MAX_LANE_COUNT = 262144;
	/// <summary>
	/// Node limit in the map editor, checked by CheckLimits. MAX_ASSET_NODES below is the limit in
	/// the asset editor.
	/// </summary>
	public const int MAX_MAP_NODES = 16384;
	public const int MAX_ASSET_NODES = 1000;
	public const float NODEGRID_CELL_SIZE = 64f;
	public const int NODEGRID_RESOLUTION = 270;
	/// <summary>
	/// Segment i takes colour slot 49152 + i. Node slots begin right after the segments, at 49152 +
	/// 36864 = 86016.
	/// </summary>
	public const int SEGMENT_COLOR_OFFSET = 49152;
	public const int NODE_COLOR_OFFSET = SEGMENT_COLOR_OFFSET + MAX_SEGMENT_COUNT;

	[NonSerialized]
	public Array16<NetNode> m_nodes;
	[NonSerialized]
	public Array16<NetSegment> m_segments;
	[NonSerialized]
	public Array32<NetLane> m_lanes;
	/// <summary>
	/// Each cell holds the first node of a chain linked through m_nextGridNode, and 0 marks an
	/// empty cell. The segment grid chains through m_nextGridSegment in the same way.
	/// </summary>
	[NonSerialized]
	public ushort[] m_nodeGrid;
	[NonSerialized]
	public ushort[] m_segmentGrid;
	// The widest a segment's bounds have been: each segment is filed under its middle's cell, so a search of the
	// grid widened by this finds a segment from anywhere along it.
	[NonSerialized]
	public float m_segmentGridReach;
	[NonSerialized]
	public int m_nodeCount;
	[NonSerialized]
	public int m_segmentCount;
	[NonSerialized]
	public int m_laneCount;
	/// <summary>
	/// One bit per item: bit node % 64 of word node &gt;&gt; 6. These are 512 words for nodes and
	/// 576 for segments.
	/// </summary>
	[NonSerialized]
	public ulong[] m_updatedNodes;
	[NonSerialized]
	public ulong[] m_updatedSegments;
	[NonSerialized]
	public bool m_nodesUpdated;
	[NonSerialized]
	public bool m_segmentsUpdated;
	/// <summary>
	/// Saved and loaded with the network, and cleared for a segment when it is released.
	/// </summary>
	[NonSerialized]
	public ulong[] m_adjustedSegments;
	[NonSerialized]
	public FastList<ushort> m_tempNodeBuffer;
	[NonSerialized]
	public FastList<ushort> m_tempSegmentBuffer;
	[NonSerialized]
	public HashSet<ushort> m_updateNameVisibility;
	[NonSerialized]
	public bool m_treatWetAsSnow;
	/// <summary>
	/// Counts down once per simulation step. When it reaches 0, every segment and node is
	/// recoloured.
	/// </summary>
	[NonSerialized]
	public int m_wetnessChanged;
	[NonSerialized]
	public bool m_roadNamesVisibleSetting = true;

	/// <summary>
	/// Shader property IDs, looked up once in Awake.
	/// </summary>
	[NonSerialized]
	public int ID_MainTex;
	[NonSerialized]
	public int ID_XYSMap;
	[NonSerialized]
	public int ID_APRMap;
	[NonSerialized]
	public int ID_Color;
	[NonSerialized]
	public int ID_ObjectIndex;
	[NonSerialized]
	public int ID_SurfaceTexA;
	[NonSerialized]
	public int ID_SurfaceTexB;
	[NonSerialized]
	public int ID_SurfaceMapping;

	private bool m_roadNamesVisible = true;
	private bool m_renderDirectionArrowsInfo;
	private NetAdjust m_netAdjust;
	private PathVisualizer m_pathVisualizer;
	private object m_colorUpdateLock = new object();
	/// <summary>
	/// Pending colour range, inclusive. Min above max means nothing is pending. Guarded by
	/// m_colorUpdateLock.
	/// </summary>
	private int m_segmentColorMin;
	private int m_segmentColorMax;
	private int m_nodeColorMin;
	private int m_nodeColorMax;

	public bool RoadNamesVisible
	{
		// Names show only when both the run-time switch and the saved game setting allow it.
		get { return m_roadNamesVisible && m_roadNamesVisibleSetting; }
		set { m_roadNamesVisible = value; }
	}

	public bool RenderDirectionArrowsInfo
	{
		get { return m_renderDirectionArrowsInfo; }
		set { m_renderDirectionArrowsInfo = value; }
	}

	public NetAdjust NetAdjust => m_netAdjust;

	public PathVisualizer PathVisualizer => m_pathVisualizer;

	protected override void Awake()
	{
		base.Awake();
		m_nodes = new Array16<NetNode>(MAX_NODE_COUNT);
		m_segments = new Array16<NetSegment>(MAX_SEGMENT_COUNT);
		m_lanes = new Array32<NetLane>(MAX_LANE_COUNT);
		m_nodeGrid = new ushort[NODEGRID_RESOLUTION * NODEGRID_RESOLUTION];
		m_segmentGrid = new ushort[NODEGRID_RESOLUTION * NODEGRID_RESOLUTION];
		m_updatedNodes = new ulong[MAX_NODE_COUNT >> 6];
		m_updatedSegments = new ulong[MAX_SEGMENT_COUNT >> 6];
		m_adjustedSegments = new ulong[MAX_SEGMENT_COUNT >> 6];
		m_tempNodeBuffer = new FastList<ushort>();
		m_tempSegmentBuffer = new FastList<ushort>();
		m_updateNameVisibility = new HashSet<ushort>();
		ID_MainTex = Shader.PropertyToID("_MainTex");
		ID_XYSMap = Shader.PropertyToID("_XYSMap");
		ID_APRMap = Shader.PropertyToID("_APRMap");
		ID_Color = Shader.PropertyToID("_Color");
		ID_ObjectIndex = Shader.PropertyToID("_ObjectIndex");
		ID_SurfaceTexA = Shader.PropertyToID("_SurfaceTexA");
		ID_SurfaceTexB = Shader.PropertyToID("_SurfaceTexB");
		ID_SurfaceMapping = Shader.PropertyToID("_SurfaceMapping");
		// The whole ranges start out pending, so the first UpdateColorMap writes every slot.
		m_segmentColorMin = 0;
		m_segmentColorMax = MAX_SEGMENT_COUNT - 1;
		m_nodeColorMin = 0;
		m_nodeColorMax = MAX_NODE_COUNT - 1;
		m_netAdjust = gameObject.AddComponent<NetAdjust>();
		m_pathVisualizer = gameObject.AddComponent<PathVisualizer>();
		m_roadNamesVisibleSetting = new SavedBool(Settings.roadNamesVisible, Settings.gameSettingsFile, DefaultSettings.roadNamesVisible, true).value;
		// Slot 0 of each buffer is reserved, so 0 always means "none".
		ushort reserved;
		m_nodes.CreateItem(out reserved);
		m_segments.CreateItem(out reserved);
		uint reservedLane;
		m_lanes.CreateItem(out reservedLane);
	}

	/// <summary>
	/// Maps a world coordinate to a cell on the 270-cell axis, with coordinate 0 at cell 135. For
	/// example, x = 100 gives 1.56 + 135 = 136. Anything at or below -8640 clamps to 0, and
	/// anything at or above 8640 clamps to 269. Points outside the grid therefore land in the edge
	/// cells.
	/// </summary>
	private static int GridIndex(float coord)
	{
		return Mathf.Clamp((int)(coord / NODEGRID_CELL_SIZE + NODEGRID_RESOLUTION * 0.5f), 0, NODEGRID_RESOLUTION - 1);
	}

	public bool CheckLimits()
	{
		// The editor modes have lower node caps. The game itself keeps five spare slots in each
		// pool.
		ItemClass.Availability mode = Singleton<ToolManager>.instance.m_properties.m_mode;
		if ((mode & ItemClass.Availability.MapEditor) != 0)
		{
			return m_nodeCount < MAX_MAP_NODES;
		}
		if ((mode & ItemClass.Availability.AssetEditor) != 0)
		{
			return m_nodeCount < MAX_ASSET_NODES;
		}
		return m_nodeCount < MAX_NODE_COUNT - 5 && m_segmentCount < MAX_SEGMENT_COUNT - 5;
	}

	/// <summary>
	/// On failure, node is 0 and nothing has been changed.
	/// </summary>
	public bool CreateNode(out ushort node, ref Randomizer randomizer, NetInfo info, Vector3 position, uint buildIndex)
	{
		if (!m_nodes.CreateItem(out node, ref randomizer))
		{
			node = 0;
			return false;
		}
		NetNode data = default(NetNode);
		data.m_flags = NetNode.Flags.Created;
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.m_position = position;
		data.m_buildIndex = buildIndex;
		m_nodes.m_buffer[node] = data;
		// The AI sees the node only after the data has been stored. Grid filing and the update
		// mark follow.
		info.m_netAI.CreateNode(node, ref m_nodes.m_buffer[node]);
		AddToNodeGrid(node);
		UpdateNode(node);
		// Minus the reserved slot 0.
		m_nodeCount = (int)(m_nodes.ItemCount() - 1);
		return true;
	}

	public void ReleaseNode(ushort node)
	{
		// A free slot has no flags, so releasing it a second time does nothing.
		if (m_nodes.m_buffer[node].m_flags == NetNode.Flags.None)
		{
			return;
		}
		NetInfo info = m_nodes.m_buffer[node].Info;
		if (info != null)
		{
			info.m_netAI.ReleaseNode(node, ref m_nodes.m_buffer[node]);
		}
		// Segments still using the node go with it; they keep their other nodes.
		for (int i = 0; i < 8; i++)
		{
			ushort segment = m_nodes.m_buffer[node].GetSegment(i);
			if (segment != 0)
			{
				// keepNodes is true here so that releasing the segment does not release this node
				// or its other end. It only queues updates.
				ReleaseSegment(segment, true);
			}
		}
		InstanceID id = default(InstanceID);
		id.NetNode = node;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		RemoveFromNodeGrid(node);
		m_nodes.m_buffer[node].m_flags = NetNode.Flags.None;
		// Drops any queued update of this node, including one set while its segments were being
		// released.
		m_updatedNodes[node >> 6] &= ~(1uL << node);
		m_nodes.ReleaseItem(node);
		m_nodeCount = (int)(m_nodes.ItemCount() - 1);
	}

	public bool CreateSegment(out ushort segment, ref Randomizer randomizer, NetInfo info, ushort startNode, ushort endNode, Vector3 startDirection, Vector3 endDirection, uint buildIndex, uint modifiedIndex, bool invert)
	{
		// Both nodes must be nonzero. On failure, segment is 0 and nothing has been changed.
		if (startNode == 0 || endNode == 0 || !m_segments.CreateItem(out segment, ref randomizer))
		{
			segment = 0;
			return false;
		}
		NetSegment data = default(NetSegment);
		data.m_flags = NetSegment.Flags.Created;
		if (invert)
		{
			data.m_flags |= NetSegment.Flags.Invert;
		}
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.m_startNode = startNode;
		data.m_endNode = endNode;
		data.m_startDirection = startDirection;
		data.m_endDirection = endDirection;
		data.m_buildIndex = buildIndex;
		data.m_modifiedIndex = modifiedIndex;
		m_segments.m_buffer[segment] = data;
		// The shape is computed first because the building check and the grid filing below read
		// the bounds and the middle point it produces.
		CalculateSegmentShape(segment);
		RoadCheckNearbyBuildings(segment);
		AddSegmentToNode(startNode, segment);
		AddSegmentToNode(endNode, segment);
		m_segments.m_buffer[segment].UpdateNameSeed(segment);
		info.m_netAI.CreateSegment(segment, ref m_segments.m_buffer[segment]);
		AddToSegmentGrid(segment);
		// A water pipe serves the cells of the water grid within 120 units of it.
		if (info.m_class.m_service == ItemClass.Service.Water)
		{
			Bounds bounds = m_segments.m_buffer[segment].m_bounds;
			Singleton<WaterManager>.instance.UpdateGrid(bounds.min.x - 120f, bounds.min.z - 120f, bounds.max.x + 120f, bounds.max.z + 120f);
		}
		UpdateSegment(segment);
		// With level 1, each end node is queued together with its other segments.
		UpdateNode(startNode, segment, 1);
		UpdateNode(endNode, segment, 1);
		m_segmentCount = (int)(m_segments.ItemCount() - 1);
		return true;
	}

	public void ReleaseSegment(ushort segment, bool keepNodes)
	{
		// A free slot has no flags, so a second release does nothing.
		if (m_segments.m_buffer[segment].m_flags == NetSegment.Flags.None)
		{
			return;
		}
		NetInfo info = m_segments.m_buffer[segment].Info;
		if (info != null)
		{
			info.m_netAI.ReleaseSegment(segment, ref m_segments.m_buffer[segment]);
		}
		// The zoning blocks along the segment go with it.
		ZoneManager zoneManager = Singleton<ZoneManager>.instance;
		zoneManager.ReleaseBlock(m_segments.m_buffer[segment].m_blockStartLeft);
		zoneManager.ReleaseBlock(m_segments.m_buffer[segment].m_blockStartRight);
		zoneManager.ReleaseBlock(m_segments.m_buffer[segment].m_blockEndLeft);
		zoneManager.ReleaseBlock(m_segments.m_buffer[segment].m_blockEndRight);
		m_segments.m_buffer[segment].m_blockStartLeft = 0;
		m_segments.m_buffer[segment].m_blockStartRight = 0;
		m_segments.m_buffer[segment].m_blockEndLeft = 0;
		m_segments.m_buffer[segment].m_blockEndRight = 0;
		// The node indices are kept, because the nodes are tidied only after the segment is gone.
		ushort startNode = m_segments.m_buffer[segment].m_startNode;
		ushort endNode = m_segments.m_buffer[segment].m_endNode;
		RemoveSegmentFromNode(startNode, segment);
		RemoveSegmentFromNode(endNode, segment);
		ReleaseLanes(m_segments.m_buffer[segment].m_lanes);
		m_segments.m_buffer[segment].m_lanes = 0;
		InstanceID id = default(InstanceID);
		id.NetSegment = segment;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		// Buildings near the released segment are checked while its bounds are still stored.
		RoadCheckNearbyBuildings(segment);
		RemoveFromSegmentGrid(segment);
		m_segments.m_buffer[segment].m_flags = NetSegment.Flags.None;
		m_updatedSegments[segment >> 6] &= ~(1uL << segment);
		// The segment is dropped from the update and adjusted sets so that the freed slot carries
		// no marks.
		m_adjustedSegments[segment >> 6] &= ~(1uL << segment);
		m_segments.ReleaseItem(segment);
		m_segmentCount = (int)(m_segments.ItemCount() - 1);
		if (info != null && info.m_class.m_service == ItemClass.Service.Water)
		{
			Bounds bounds = m_segments.m_buffer[segment].m_bounds;
			Singleton<WaterManager>.instance.UpdateGrid(bounds.min.x - 120f, bounds.min.z - 120f, bounds.max.x + 120f, bounds.max.z + 120f);
		}
		// With keepNodes false, an end left with no segments is released unless it is Untouchable.
		// Otherwise the end is queued for an update.
		ReleaseOrUpdateNode(startNode, keepNodes);
		ReleaseOrUpdateNode(endNode, keepNodes);
	}

	// The buildings near a segment that comes or goes check their road access again.
	private void RoadCheckNearbyBuildings(ushort segment)
	{
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		Bounds bounds = m_segments.m_buffer[segment].m_bounds;
		// The segment bounds, widened by 72 on each side, are mapped to building-grid cells and
		// clamped to that grid.
		int minX = Mathf.Max((int)((bounds.min.x - 72f) / BuildingManager.BUILDINGGRID_CELL_SIZE + 135f), 0);
		int minZ = Mathf.Max((int)((bounds.min.z - 72f) / BuildingManager.BUILDINGGRID_CELL_SIZE + 135f), 0);
		int maxX = Mathf.Min((int)((bounds.max.x + 72f) / BuildingManager.BUILDINGGRID_CELL_SIZE + 135f), BuildingManager.BUILDINGGRID_RESOLUTION - 1);
		int maxZ = Mathf.Min((int)((bounds.max.z + 72f) / BuildingManager.BUILDINGGRID_CELL_SIZE + 135f), BuildingManager.BUILDINGGRID_RESOLUTION - 1);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort building = buildingManager.m_buildingGrid[z * BuildingManager.BUILDINGGRID_RESOLUTION + x];
				int count = 0;
				while (building != 0)
				{
					buildingManager.RoadCheckNeeded(building);
					building = buildingManager.m_buildings.m_buffer[building].m_nextGridBuilding;
					// Stops after MAX_BUILDING_COUNT steps, so a broken chain cannot loop forever.
					// The other chain walks use the same guard.
					if (++count >= BuildingManager.MAX_BUILDING_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	private void ReleaseOrUpdateNode(ushort node, bool keepNodes)
	{
		if (node == 0 || m_nodes.m_buffer[node].m_flags == NetNode.Flags.None)
		{
			return;
		}
		if (!keepNodes && m_nodes.m_buffer[node].CountSegments() == 0 && (m_nodes.m_buffer[node].m_flags & NetNode.Flags.Untouchable) == 0)
		{
			ReleaseNode(node);
		}
		else
		{
			UpdateNode(node);
		}
	}

	private void AddSegmentToNode(ushort node, ushort segment)
	{
		// Takes the first empty slot of the eight. If all eight are full, the node is left
		// unchanged.
		if (m_nodes.m_buffer[node].m_segment0 == 0) m_nodes.m_buffer[node].m_segment0 = segment;
		else if (m_nodes.m_buffer[node].m_segment1 == 0) m_nodes.m_buffer[node].m_segment1 = segment;
		else if (m_nodes.m_buffer[node].m_segment2 == 0) m_nodes.m_buffer[node].m_segment2 = segment;
		else if (m_nodes.m_buffer[node].m_segment3 == 0) m_nodes.m_buffer[node].m_segment3 = segment;
		else if (m_nodes.m_buffer[node].m_segment4 == 0) m_nodes.m_buffer[node].m_segment4 = segment;
		else if (m_nodes.m_buffer[node].m_segment5 == 0) m_nodes.m_buffer[node].m_segment5 = segment;
		else if (m_nodes.m_buffer[node].m_segment6 == 0) m_nodes.m_buffer[node].m_segment6 = segment;
		else if (m_nodes.m_buffer[node].m_segment7 == 0) m_nodes.m_buffer[node].m_segment7 = segment;
	}

	private void RemoveSegmentFromNode(ushort node, ushort segment)
	{
		if (node == 0)
		{
			return;
		}
		// Every slot is tested, so a segment recorded twice is cleared from each slot.
		if (m_nodes.m_buffer[node].m_segment0 == segment) m_nodes.m_buffer[node].m_segment0 = 0;
		if (m_nodes.m_buffer[node].m_segment1 == segment) m_nodes.m_buffer[node].m_segment1 = 0;
		if (m_nodes.m_buffer[node].m_segment2 == segment) m_nodes.m_buffer[node].m_segment2 = 0;
		if (m_nodes.m_buffer[node].m_segment3 == segment) m_nodes.m_buffer[node].m_segment3 = 0;
		if (m_nodes.m_buffer[node].m_segment4 == segment) m_nodes.m_buffer[node].m_segment4 = 0;
		if (m_nodes.m_buffer[node].m_segment5 == segment) m_nodes.m_buffer[node].m_segment5 = 0;
		if (m_nodes.m_buffer[node].m_segment6 == segment) m_nodes.m_buffer[node].m_segment6 = 0;
		if (m_nodes.m_buffer[node].m_segment7 == segment) m_nodes.m_buffer[node].m_segment7 = 0;
	}

	// Middle point, mean length and bounds of the curve between the two nodes.
	private void CalculateSegmentShape(ushort segment)
	{
		Vector3 a = m_nodes.m_buffer[m_segments.m_buffer[segment].m_startNode].m_position;
		Vector3 d = m_nodes.m_buffer[m_segments.m_buffer[segment].m_endNode].m_position;
		Vector3 b;
		Vector3 c;
		// The curve as the segment's lanes and the net tool lay it.
		NetSegment.CalculateMiddlePoints(a, m_segments.m_buffer[segment].m_startDirection, d, m_segments.m_buffer[segment].m_endDirection, true, true, out b, out c);
		Bezier3 bezier = new Bezier3(a, b, c, d);
		m_segments.m_buffer[segment].m_middlePosition = bezier.Position(0.5f);
		// Length along eight straight pieces; the curve lies inside the box of its control points.
		m_segments.m_buffer[segment].m_averageLength = Mathf.Max(0.1f, bezier.Length(1f, 8));
		NetInfo info = m_segments.m_buffer[segment].Info;
		// Width 8 is used when the prefab is missing.
		float halfWidth = (info != null) ? info.m_halfWidth : 8f;
		Bounds bounds = new Bounds(a, Vector3.zero);
		bounds.Encapsulate(b);
		bounds.Encapsulate(c);
		bounds.Encapsulate(d);
		// The box of the control points is widened by the full width sideways and by 16 upwards
		// and downwards.
		bounds.Expand(new Vector3(halfWidth * 2f, 16f, halfWidth * 2f));
		m_segments.m_buffer[segment].m_bounds = bounds;
	}

	private void AddToNodeGrid(ushort node)
	{
		Vector3 position = m_nodes.m_buffer[node].m_position;
		int index = GridIndex(position.z) * NODEGRID_RESOLUTION + GridIndex(position.x);
		// New nodes are pushed onto the front of the cell's chain.
		m_nodes.m_buffer[node].m_nextGridNode = m_nodeGrid[index];
		m_nodeGrid[index] = node;
	}

	private void RemoveFromNodeGrid(ushort node)
	{
		// The cell comes from the current position. This holds because the node's position is not
		// changed while it is in the grid.
		Vector3 position = m_nodes.m_buffer[node].m_position;
		int index = GridIndex(position.z) * NODEGRID_RESOLUTION + GridIndex(position.x);
		ushort previous = 0;
		ushort current = m_nodeGrid[index];
		int count = 0;
		while (current != 0)
		{
			if (current == node)
			{
				// Removing the head of the chain rewrites the cell itself. Removing any later node
				// relinks the node before it.
				if (previous == 0)
				{
					m_nodeGrid[index] = m_nodes.m_buffer[node].m_nextGridNode;
				}
				else
				{
					m_nodes.m_buffer[previous].m_nextGridNode = m_nodes.m_buffer[node].m_nextGridNode;
				}
				break;
			}
			previous = current;
			current = m_nodes.m_buffer[current].m_nextGridNode;
			if (++count > MAX_NODE_COUNT)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		// Leaves the node unlinked, so it can be filed again.
		m_nodes.m_buffer[node].m_nextGridNode = 0;
	}

	private void AddToSegmentGrid(ushort segment)
	{
		Vector3 position = m_segments.m_buffer[segment].m_middlePosition;
		int index = GridIndex(position.z) * NODEGRID_RESOLUTION + GridIndex(position.x);
		Vector3 size = m_segments.m_buffer[segment].m_bounds.size;
		// Only grows, so the reach stays at the widest segment ever filed. Deserialize sets it
		// back to 0.
		m_segmentGridReach = Mathf.Max(m_segmentGridReach, Mathf.Max(size.x, size.z));
		m_segments.m_buffer[segment].m_nextGridSegment = m_segmentGrid[index];
		m_segmentGrid[index] = segment;
	}

	private void RemoveFromSegmentGrid(ushort segment)
	{
		// Scans the whole 72900-cell grid until the segment is found, so this costs more than
		// removing a node.
		for (int index = 0; index < m_segmentGrid.Length; index++)
		{
			// The middle point may have moved since the segment was added, so the cell is found by
			// searching rather than recomputed.
			ushort previous = 0;
			ushort current = m_segmentGrid[index];
			int count = 0;
			while (current != 0)
			{
				if (current == segment)
				{
					if (previous == 0)
					{
						m_segmentGrid[index] = m_segments.m_buffer[segment].m_nextGridSegment;
					}
					else
					{
						m_segments.m_buffer[previous].m_nextGridSegment = m_segments.m_buffer[segment].m_nextGridSegment;
					}
					m_segments.m_buffer[segment].m_nextGridSegment = 0;
					return;
				}
				previous = current;
				current = m_segments.m_buffer[current].m_nextGridSegment;
				if (++count > MAX_SEGMENT_COUNT)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
		}
	}

	public bool CreateLanes(out uint firstLane, ref Randomizer randomizer, ushort segment, int count)
	{
		// A count of 0 returns true with firstLane 0.
		firstLane = 0u;
		uint previous = 0u;
		for (int i = 0; i < count; i++)
		{
			uint lane;
			if (!m_lanes.CreateItem(out lane, ref randomizer))
			{
				// When the pool runs out partway, the lanes already made are released so no
				// partial chain is left behind.
				ReleaseLanes(firstLane);
				firstLane = 0u;
				return false;
			}
			NetLane data = default(NetLane);
			data.m_flags = (ushort)NetLane.Flags.Created;
			data.m_segment = segment;
			m_lanes.m_buffer[lane] = data;
			if (previous != 0)
			{
				m_lanes.m_buffer[previous].m_nextLane = lane;
			}
			else
			{
				firstLane = lane;
			}
			previous = lane;
		}
		m_laneCount = (int)(m_lanes.ItemCount() - 1);
		return true;
	}

	public void ReleaseLanes(uint firstLane)
	{
		int count = 0;
		while (firstLane != 0)
		{
			uint next = m_lanes.m_buffer[firstLane].m_nextLane;
			// Each slot is blanked before it is released, so its old m_nextLane cannot lead
			// anywhere.
			m_lanes.m_buffer[firstLane] = default(NetLane);
			m_lanes.ReleaseItem(firstLane);
			firstLane = next;
			if (++count > MAX_LANE_COUNT)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		m_laneCount = (int)(m_lanes.ItemCount() - 1);
	}

	public void UpdateNode(ushort node)
	{
		UpdateNode(node, 0, 0);
	}

	// Queues the node; with a level above 0 the update spreads that many steps along the network,
	// never back through fromSegment.
	public void UpdateNode(ushort node, ushort fromSegment, int level)
	{
		if (node == 0 || m_nodes.m_buffer[node].m_flags == NetNode.Flags.None)
		{
			return;
		}
		// The shift on a ulong uses only the low six bits, so node 130 sets bit 2 of word 2.
		m_updatedNodes[node >> 6] |= 1uL << node;
		m_nodesUpdated = true;
		if (level <= 0)
		{
			return;
		}
		for (int i = 0; i < 8; i++)
		{
			ushort segment = m_nodes.m_buffer[node].GetSegment(i);
			if (segment != 0 && segment != fromSegment)
			{
				UpdateSegment(segment, node, level - 1);
			}
		}
	}

	public void UpdateSegment(ushort segment)
	{
		UpdateSegment(segment, 0, 0);
	}

	/// <summary>
	/// The mirror of UpdateNode: it spreads to both end nodes, except the one it came from.
	/// </summary>
	public void UpdateSegment(ushort segment, ushort fromNode, int level)
	{
		if (segment == 0 || m_segments.m_buffer[segment].m_flags == NetSegment.Flags.None)
		{
			return;
		}
		m_updatedSegments[segment >> 6] |= 1uL << segment;
		m_segmentsUpdated = true;
		if (level <= 0)
		{
			return;
		}
		ushort startNode = m_segments.m_buffer[segment].m_startNode;
		ushort endNode = m_segments.m_buffer[segment].m_endNode;
		if (startNode != fromNode)
		{
			UpdateNode(startNode, segment, level - 1);
		}
		if (endNode != fromNode)
		{
			UpdateNode(endNode, segment, level - 1);
		}
	}

	/// <summary>
	/// Recolouring happens in every case. With update set, the segment is also queued for a full
	/// update.
	/// </summary>
	public void UpdateSegmentRenderer(ushort segment, bool update)
	{
		if (segment == 0 || m_segments.m_buffer[segment].m_flags == NetSegment.Flags.None)
		{
			return;
		}
		if (update)
		{
			UpdateSegment(segment);
		}
		UpdateSegmentColors(segment);
	}

	/// <summary>
	/// Marks every segment slot as pending.
	/// </summary>
	public void UpdateSegmentColors()
	{
		lock (m_colorUpdateLock)
		{
			m_segmentColorMin = 0;
			m_segmentColorMax = MAX_SEGMENT_COUNT - 1;
		}
	}

	public void UpdateSegmentColors(ushort segment)
	{
		lock (m_colorUpdateLock)
		{
			// Widens the range to take in the slot. For example, a pending range of 10..10
			// followed by slot 40 gives 10..40, and all 31 slots are rewritten.
			m_segmentColorMin = Mathf.Min(m_segmentColorMin, segment);
			m_segmentColorMax = Mathf.Max(m_segmentColorMax, segment);
		}
	}

	public void UpdateNodeColors()
	{
		lock (m_colorUpdateLock)
		{
			m_nodeColorMin = 0;
			m_nodeColorMax = MAX_NODE_COUNT - 1;
		}
	}

	public void UpdateNodeColors(ushort node)
	{
		lock (m_colorUpdateLock)
		{
			m_nodeColorMin = Mathf.Min(m_nodeColorMin, node);
			m_nodeColorMax = Mathf.Max(m_nodeColorMax, node);
		}
	}

	// A large change of a segment's or node's look (such as a flood) recolours it at once.
	public void AddSmoothColor(InstanceID id)
	{
		// A segment takes precedence when the ID carries both.
		if (id.NetSegment != 0)
		{
			UpdateSegmentColors(id.NetSegment);
		}
		else if (id.NetNode != 0)
		{
			UpdateNodeColors(id.NetNode);
		}
	}

	// Writes the pending segment and node colours into the object colour map; true when any were.
	public bool UpdateColorMap(Texture2D colorMap)
	{
		int segmentMin;
		int segmentMax;
		int nodeMin;
		int nodeMax;
		// The range is read and reset to empty under the same lock that the marking methods take.
		// A mark made during the write is then kept for the next call rather than lost.
		lock (m_colorUpdateLock)
		{
			segmentMin = m_segmentColorMin;
			segmentMax = m_segmentColorMax;
			nodeMin = m_nodeColorMin;
			nodeMax = m_nodeColorMax;
			m_segmentColorMin = MAX_SEGMENT_COUNT;
			m_segmentColorMax = -1;
			m_nodeColorMin = MAX_NODE_COUNT;
			m_nodeColorMax = -1;
		}
		if (segmentMax < segmentMin && nodeMax < nodeMin)
		{
			return false;
		}
		InfoManager.InfoMode mode = Singleton<InfoManager>.instance.CurrentMode;
		int x;
		int y;
		// Starts from at least 1, so the reserved slot 0 is never written. Free slots inside the
		// range are skipped.
		for (int i = Mathf.Max(segmentMin, 1); i <= segmentMax; i++)
		{
			if ((m_segments.m_buffer[i].m_flags & NetSegment.Flags.Created) != 0)
			{
				NetInfo info = m_segments.m_buffer[i].Info;
				if (info != null)
				{
					RenderManager.GetColorLocation((uint)(SEGMENT_COLOR_OFFSET + i), out x, out y);
					colorMap.SetPixel(x, y, info.m_netAI.GetColor((ushort)i, ref m_segments.m_buffer[i], mode));
				}
			}
		}
		for (int j = Mathf.Max(nodeMin, 1); j <= nodeMax; j++)
		{
			if ((m_nodes.m_buffer[j].m_flags & NetNode.Flags.Created) != 0)
			{
				NetInfo info = m_nodes.m_buffer[j].Info;
				if (info != null)
				{
					RenderManager.GetColorLocation((uint)(NODE_COLOR_OFFSET + j), out x, out y);
					colorMap.SetPixel(x, y, info.m_netAI.GetColor((ushort)j, ref m_nodes.m_buffer[j], mode));
				}
			}
		}
		return true;
	}

	public bool OverlapQuad(Quad2 quad, float minY, float maxY, ItemClass.CollisionType collisionType, ItemClass.Layer layers, ushort ignoreNode1, ushort ignoreNode2, ushort ignoreSegment)
	{
		return OverlapQuad(quad, minY, maxY, collisionType, layers, ignoreNode1, ignoreNode2, ignoreSegment, null);
	}

	// True when a segment of the given layers overlaps the quad; each one found is also marked in
	// segmentMask (one bit a segment) when a mask is given. The cells searched reach as far as the widest segment's middle can lie.
	public bool OverlapQuad(Quad2 quad, float minY, float maxY, ItemClass.CollisionType collisionType, ItemClass.Layer layers, ushort ignoreNode1, ushort ignoreNode2, ushort ignoreSegment, ulong[] segmentMask)
	{
		// The quad's min and max, widened by at least one cell, cover the cells where the middles
		// of overlapping segments can be filed.
		Vector2 min = quad.Min();
		Vector2 max = quad.Max();
		float reach = Mathf.Max(NODEGRID_CELL_SIZE, m_segmentGridReach);
		int minX = GridIndex(min.x - reach);
		int minZ = GridIndex(min.y - reach);
		int maxX = GridIndex(max.x + reach);
		int maxZ = GridIndex(max.y + reach);
		bool result = false;
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort segment = m_segmentGrid[z * NODEGRID_RESOLUTION + x];
				int count = 0;
				while (segment != 0)
				{
					NetInfo info = m_segments.m_buffer[segment].Info;
					ushort startNode = m_segments.m_buffer[segment].m_startNode;
					ushort endNode = m_segments.m_buffer[segment].m_endNode;
					// Skips segments of other layers, the ignored segment, and any segment
					// touching either ignored node. An ignore value of 0 matches no real node.
					if (segment != ignoreSegment && info != null && (info.m_class.m_layer & layers) != 0 && startNode != ignoreNode1 && startNode != ignoreNode2 && endNode != ignoreNode1 && endNode != ignoreNode2)
					{
						if (m_segments.m_buffer[segment].OverlapQuad(segment, quad, minY, maxY, collisionType))
						{
							if (segmentMask == null)
							{
								// Without a mask, the first hit ends the search. With a mask,
								// every hit is recorded.
								return true;
							}
							segmentMask[segment >> 6] |= 1uL << segment;
							result = true;
						}
					}
					segment = m_segments.m_buffer[segment].m_nextGridSegment;
					if (++count > MAX_SEGMENT_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return result;
	}

	// The highest road surface under the point, or 0 when there is none.
	public float SampleSmoothHeight(Vector3 worldPos)
	{
		float result = 0f;
		int gx = GridIndex(worldPos.x);
		int gz = GridIndex(worldPos.z);
		// Only the 3 x 3 cells around the point are searched, clamped at the grid edges.
		for (int z = Mathf.Max(gz - 1, 0); z <= Mathf.Min(gz + 1, NODEGRID_RESOLUTION - 1); z++)
		{
			for (int x = Mathf.Max(gx - 1, 0); x <= Mathf.Min(gx + 1, NODEGRID_RESOLUTION - 1); x++)
			{
				ushort segment = m_segmentGrid[z * NODEGRID_RESOLUTION + x];
				int count = 0;
				while (segment != 0)
				{
					NetInfo info = m_segments.m_buffer[segment].Info;
					// The containment test uses the bounds' own centre height, so only the
					// horizontal position is tested.
					if (info != null && m_segments.m_buffer[segment].m_bounds.Contains(new Vector3(worldPos.x, m_segments.m_buffer[segment].m_bounds.center.y, worldPos.z)))
					{
						Vector3 closest = m_segments.m_buffer[segment].GetClosestPosition(worldPos);
						float dx = closest.x - worldPos.x;
						float dz = closest.z - worldPos.z;
						// Counts only when the closest point of the curve is within half the net's
						// width of the point, measured flat.
						if (dx * dx + dz * dz <= info.m_halfWidth * info.m_halfWidth)
						{
							result = Mathf.Max(result, closest.y);
						}
					}
					segment = m_segments.m_buffer[segment].m_nextGridSegment;
					if (++count > MAX_SEGMENT_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return result;
	}

	// Nodes of the service inside the game area tile (0..4 each way).
	public int GetTileNodeCount(int x, int z, ItemClass.Service service, ItemClass.SubService subService)
	{
		float tileSize = 1920f;
		// Tile x runs from (x - 2.5) * 1920. For example, x = 2 covers -960 up to 960 and grid
		// cells 120 through 149.
		float minX = (x - 2.5f) * tileSize;
		float minZ = (z - 2.5f) * tileSize;
		int count = 0;
		for (int gz = GridIndex(minZ); gz <= GridIndex(minZ + tileSize - 1f); gz++)
		{
			for (int gx = GridIndex(minX); gx <= GridIndex(minX + tileSize - 1f); gx++)
			{
				ushort node = m_nodeGrid[gz * NODEGRID_RESOLUTION + gx];
				int loop = 0;
				while (node != 0)
				{
					Vector3 position = m_nodes.m_buffer[node].m_position;
					NetInfo info = m_nodes.m_buffer[node].Info;
					// Only nodes whose position lies inside the half-open tile count. A subService
					// of None accepts every sub-service of the service.
					if (info != null && position.x >= minX && position.x < minX + tileSize && position.z >= minZ && position.z < minZ + tileSize && info.m_class.m_service == service && (subService == ItemClass.SubService.None || info.m_class.m_subService == subService))
					{
						count++;
					}
					node = m_nodes.m_buffer[node].m_nextGridNode;
					if (++loop > MAX_NODE_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return count;
	}

	public bool IsPriorityRoad(ushort segment, out bool canToggle)
	{
		NetInfo info = m_segments.m_buffer[segment].Info;
		// Only created segments of the road service can be switched.
		canToggle = info != null && (m_segments.m_buffer[segment].m_flags & NetSegment.Flags.Created) != 0 && info.m_class.m_service == ItemClass.Service.Road;
		return (m_segments.m_buffer[segment].m_flags & NetSegment.Flags.PriorityRoad) != 0;
	}

	/// <summary>
	/// Yields one value: true when the flag changed. The segment and both end nodes are then queued
	/// for an update.
	/// </summary>
	public IEnumerator<bool> SetPriorityRoad(ushort segment, bool priority)
	{
		bool canToggle;
		bool current = IsPriorityRoad(segment, out canToggle);
		if (canToggle && current != priority)
		{
			if (priority)
			{
				m_segments.m_buffer[segment].m_flags |= NetSegment.Flags.PriorityRoad;
			}
			else
			{
				m_segments.m_buffer[segment].m_flags &= ~NetSegment.Flags.PriorityRoad;
			}
			UpdateSegment(segment);
			UpdateNode(m_segments.m_buffer[segment].m_startNode);
			UpdateNode(m_segments.m_buffer[segment].m_endNode);
			yield return true;
		}
		else
		{
			yield return false;
		}
	}

	public string GetSegmentName(ushort segment)
	{
		// A stored custom name wins. When none is stored, the name comes from the AI, and from no
		// source at all if the prefab is missing.
		if ((m_segments.m_buffer[segment].m_flags & NetSegment.Flags.CustomName) != 0)
		{
			InstanceID id = default(InstanceID);
			id.NetSegment = segment;
			string name = Singleton<InstanceManager>.instance.GetName(id);
			if (name != null)
			{
				return name;
			}
		}
		NetInfo info = m_segments.m_buffer[segment].Info;
		if (info == null)
		{
			return null;
		}
		return info.m_netAI.GenerateName(segment, ref m_segments.m_buffer[segment]);
	}

	public IEnumerator<bool> SetSegmentName(ushort segment, string name)
	{
		bool result = false;
		// Only created segments accept a name, and a segment that does is queued for a
		// name-visibility refresh.
		if (segment != 0 && (m_segments.m_buffer[segment].m_flags & NetSegment.Flags.Created) != 0)
		{
			SetSegmentNameImpl(segment, name);
			m_updateNameVisibility.Add(segment);
			result = true;
		}
		yield return result;
	}

	public void SetSegmentNameImpl(ushort segment, string name)
	{
		InstanceID id = default(InstanceID);
		id.NetSegment = segment;
		// An empty or null name clears the custom flag and the stored name, so the generated name
		// shows again.
		if (string.IsNullOrEmpty(name))
		{
			m_segments.m_buffer[segment].m_flags &= ~NetSegment.Flags.CustomName;
			Singleton<InstanceManager>.instance.SetName(id, null);
		}
		else
		{
			m_segments.m_buffer[segment].m_flags |= NetSegment.Flags.CustomName;
			Singleton<InstanceManager>.instance.SetName(id, name);
		}
	}

	public bool IsSameName(ushort segment1, ushort segment2)
	{
		bool custom1 = (m_segments.m_buffer[segment1].m_flags & NetSegment.Flags.CustomName) != 0;
		bool custom2 = (m_segments.m_buffer[segment2].m_flags & NetSegment.Flags.CustomName) != 0;
		// When either name is custom, both must be custom and equal. Otherwise both must share a
		// name seed and a prefab.
		if (custom1 || custom2)
		{
			return custom1 == custom2 && GetSegmentName(segment1) == GetSegmentName(segment2);
		}
		return m_segments.m_buffer[segment1].m_nameSeed == m_segments.m_buffer[segment2].m_nameSeed && m_segments.m_buffer[segment1].Info == m_segments.m_buffer[segment2].Info;
	}

	// Refreshes every prefab's level-of-detail meshes; done as a coroutine step so the asset editor
	// can wait on it.
	public IEnumerator RebuildLods()
	{
		int count = PrefabCollection<NetInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			NetInfo info = PrefabCollection<NetInfo>.GetLoaded((uint)i);
			if (info != null)
			{
				info.RefreshLevelOfDetail();
			}
		}
		UpdateSegmentColors();
		UpdateNodeColors();
		yield return 0;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		if (m_segmentsUpdated)
		{
			// The flag is cleared before the scan, so marks made while the scan runs raise it
			// again for a later step.
			m_segmentsUpdated = false;
			for (int i = 0; i < m_updatedSegments.Length; i++)
			{
				ulong bits = m_updatedSegments[i];
				if (bits == 0)
				{
					continue;
				}
				// Each word is cleared before its bits are handled, and bits the AI sets again
				// during handling stay queued.
				m_updatedSegments[i] = 0;
				for (int j = 0; j < 64; j++)
				{
					if ((bits & (1uL << j)) == 0)
					{
						continue;
					}
					// Rebuilds the index from its word and bit. For example, word 2 with bit 5
					// gives segment 133.
					ushort segment = (ushort)(i << 6 | j);
					NetInfo info = m_segments.m_buffer[segment].Info;
					if (info == null || (m_segments.m_buffer[segment].m_flags & NetSegment.Flags.Created) == 0)
					{
						continue;
					}
					// The grid is refiled around the shape update, because the cell depends on the
					// middle point.
					RemoveFromSegmentGrid(segment);
					CalculateSegmentShape(segment);
					AddToSegmentGrid(segment);
					info.m_netAI.UpdateSegmentFlags(segment, ref m_segments.m_buffer[segment]);
					info.m_netAI.UpdateLanes(segment, ref m_segments.m_buffer[segment], false);
					UpdateSegmentColors(segment);
				}
			}
		}
		// Nodes run after segments, so their update sees the segments' new shape and flags.
		if (m_nodesUpdated)
		{
			m_nodesUpdated = false;
			for (int i = 0; i < m_updatedNodes.Length; i++)
			{
				ulong bits = m_updatedNodes[i];
				if (bits == 0)
				{
					continue;
				}
				m_updatedNodes[i] = 0;
				for (int j = 0; j < 64; j++)
				{
					if ((bits & (1uL << j)) == 0)
					{
						continue;
					}
					ushort node = (ushort)(i << 6 | j);
					NetInfo info = m_nodes.m_buffer[node].Info;
					if (info == null || (m_nodes.m_buffer[node].m_flags & NetNode.Flags.Created) == 0)
					{
						continue;
					}
					info.m_netAI.UpdateNodeFlags(node, ref m_nodes.m_buffer[node]);
					info.m_netAI.UpdateNode(node, ref m_nodes.m_buffer[node]);
					info.m_netAI.UpdateLaneConnection(node, ref m_nodes.m_buffer[node]);
					UpdateNodeColors(node);
				}
			}
		}
		// For example, a count of 3 triggers the full recolour on the third step.
		if (m_wetnessChanged != 0 && --m_wetnessChanged == 0)
		{
			UpdateSegmentColors();
			UpdateNodeColors();
		}
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		// Each frame steps one 256th of the segments and nodes, so every item runs once in 256 frames.
		int frame = (int)(Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF);
		int segmentStep = MAX_SEGMENT_COUNT >> 8;
		for (int k = frame * segmentStep; k < (frame + 1) * segmentStep; k++)
		{
			// Only created segments that are not marked deleted are stepped. Nodes below follow
			// the same rule.
			if ((m_segments.m_buffer[k].m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted)) == NetSegment.Flags.Created)
			{
				NetInfo info = m_segments.m_buffer[k].Info;
				if (info != null)
				{
					info.m_netAI.SimulationStep((ushort)k, ref m_segments.m_buffer[k]);
				}
			}
		}
		int nodeStep = MAX_NODE_COUNT >> 8;
		for (int l = frame * nodeStep; l < (frame + 1) * nodeStep; l++)
		{
			if ((m_nodes.m_buffer[l].m_flags & (NetNode.Flags.Created | NetNode.Flags.Deleted)) == NetNode.Flags.Created)
			{
				NetInfo info = m_nodes.m_buffer[l].Info;
				if (info != null)
				{
					info.m_netAI.SimulationStep((ushort)l, ref m_nodes.m_buffer[l]);
				}
			}
		}
	}

	public override void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		// Uses the union of the height and surface areas. AfterTerrainUpdate passes the height
		// area alone.
		float minX = Mathf.Min(heightArea.m_min.x, surfaceArea.m_min.x);
		float minZ = Mathf.Min(heightArea.m_min.z, surfaceArea.m_min.z);
		float maxX = Mathf.Max(heightArea.m_max.x, surfaceArea.m_max.x);
		float maxZ = Mathf.Max(heightArea.m_max.z, surfaceArea.m_max.z);
		ForEachInArea(minX, minZ, maxX, maxZ, false);
	}

	public override void AfterTerrainUpdate(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		ForEachInArea(heightArea.m_min.x, heightArea.m_min.z, heightArea.m_max.x, heightArea.m_max.z, true);
	}

	private void ForEachInArea(float minX, float minZ, float maxX, float maxZ, bool after)
	{
		// The cells are widened by 128, two cells, so that segments filed at a middle point
		// outside the area are still reached.
		int startX = GridIndex(minX - 128f);
		int startZ = GridIndex(minZ - 128f);
		int endX = GridIndex(maxX + 128f);
		int endZ = GridIndex(maxZ + 128f);
		for (int z = startZ; z <= endZ; z++)
		{
			for (int x = startX; x <= endX; x++)
			{
				ushort segment = m_segmentGrid[z * NODEGRID_RESOLUTION + x];
				int count = 0;
				while (segment != 0)
				{
					Bounds bounds = m_segments.m_buffer[segment].m_bounds;
					// Segments are matched against the exact area by bounds. Nodes below are
					// matched against the area widened by 128.
					if (bounds.max.x >= minX && bounds.min.x <= maxX && bounds.max.z >= minZ && bounds.min.z <= maxZ)
					{
						if (after)
						{
							m_segments.m_buffer[segment].AfterTerrainUpdate(segment, minX, minZ, maxX, maxZ);
						}
						else
						{
							m_segments.m_buffer[segment].TerrainUpdated(segment, minX, minZ, maxX, maxZ);
						}
					}
					segment = m_segments.m_buffer[segment].m_nextGridSegment;
					if (++count > MAX_SEGMENT_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
				ushort node = m_nodeGrid[z * NODEGRID_RESOLUTION + x];
				count = 0;
				while (node != 0)
				{
					Vector3 position = m_nodes.m_buffer[node].m_position;
					if (position.x >= minX - 128f && position.x <= maxX + 128f && position.z >= minZ - 128f && position.z <= maxZ + 128f)
					{
						if (after)
						{
							m_nodes.m_buffer[node].AfterTerrainUpdate(node, minX, minZ, maxX, maxZ);
						}
						else
						{
							m_nodes.m_buffer[node].TerrainUpdated(node, minX, minZ, maxX, maxZ);
						}
					}
					node = m_nodes.m_buffer[node].m_nextGridNode;
					if (++count > MAX_NODE_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("NetManager.UpdateData");
		base.UpdateData(mode);
		// Starts at 1, which skips the reserved slot.
		for (int i = 1; i < MAX_SEGMENT_COUNT; i++)
		{
			if (m_segments.m_buffer[i].m_flags != NetSegment.Flags.None && m_segments.m_buffer[i].Info == null)
			{
				// The prefab is gone from this session: the segment cannot be simulated.
				ReleaseSegment((ushort)i, true);
			}
		}
		for (int j = 1; j < MAX_NODE_COUNT; j++)
		{
			if (m_nodes.m_buffer[j].m_flags != NetNode.Flags.None && m_nodes.m_buffer[j].Info == null)
			{
				// Runs after the segment pass, so a node whose segments were released above is
				// still handled here.
				ReleaseNode((ushort)j);
			}
		}
		UpdateSegmentColors();
		UpdateNodeColors();
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	/// <summary>
	/// The interface members below only forward to the base class.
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

	string IRenderableManager.GetName()
	{
		return GetName();
	}

	DrawCallData IRenderableManager.GetDrawCallData()
	{
		return GetDrawCallData();
	}

	void IRenderableManager.BeginRendering(RenderManager.CameraInfo cameraInfo)
	{
		BeginRendering(cameraInfo);
	}

	void IRenderableManager.EndRendering(RenderManager.CameraInfo cameraInfo)
	{
		EndRendering(cameraInfo);
	}

	void IRenderableManager.BeginOverlay(RenderManager.CameraInfo cameraInfo)
	{
		BeginOverlay(cameraInfo);
	}

	void IRenderableManager.EndOverlay(RenderManager.CameraInfo cameraInfo)
	{
		EndOverlay(cameraInfo);
	}

	void IRenderableManager.UndergroundOverlay(RenderManager.CameraInfo cameraInfo)
	{
		UndergroundOverlay(cameraInfo);
	}

	public class Data : IDataContainer
	{
		/// <summary>
		/// The field order written here must match the order Deserialize reads: node flags, segment
		/// flags, prefab indices, node fields, segment fields, then the adjusted bitset.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "NetManager");
			NetManager instance = Singleton<NetManager>.instance;
			NetNode[] nodes = instance.m_nodes.m_buffer;
			NetSegment[] segments = instance.m_segments.m_buffer;
			EncodedArray.UInt nodeFlags = EncodedArray.UInt.BeginWrite(s);
			for (int i = 1; i < nodes.Length; i++)
			{
				nodeFlags.Write((uint)nodes[i].m_flags);
			}
			nodeFlags.EndWrite();
			EncodedArray.UInt segmentFlags = EncodedArray.UInt.BeginWrite(s);
			for (int i = 1; i < segments.Length; i++)
			{
				segmentFlags.Write((uint)segments[i].m_flags);
			}
			segmentFlags.EndWrite();
			// EndSerialize runs even when writing a prefab index throws.
			try
			{
				PrefabCollection<NetInfo>.BeginSerialize(s);
				for (int i = 1; i < nodes.Length; i++)
				{
					// Only used slots get a prefab index and fields. Their count follows from the
					// flags written first.
					if (nodes[i].m_flags != NetNode.Flags.None)
					{
						PrefabCollection<NetInfo>.Serialize(nodes[i].m_infoIndex);
					}
				}
				for (int i = 1; i < segments.Length; i++)
				{
					if (segments[i].m_flags != NetSegment.Flags.None)
					{
						PrefabCollection<NetInfo>.Serialize(segments[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<NetInfo>.EndSerialize(s);
			}
			for (int i = 1; i < nodes.Length; i++)
			{
				if (nodes[i].m_flags != NetNode.Flags.None)
				{
					s.WriteVector3(nodes[i].m_position);
					s.WriteUInt32(nodes[i].m_buildIndex);
					s.WriteUInt16(nodes[i].m_building);
				}
			}
			for (int i = 1; i < segments.Length; i++)
			{
				if (segments[i].m_flags != NetSegment.Flags.None)
				{
					s.WriteUInt16(segments[i].m_startNode);
					s.WriteUInt16(segments[i].m_endNode);
					s.WriteVector3(segments[i].m_startDirection);
					s.WriteVector3(segments[i].m_endDirection);
					s.WriteUInt32(segments[i].m_buildIndex);
					s.WriteUInt32(segments[i].m_modifiedIndex);
					s.WriteUInt16(segments[i].m_nameSeed);
				}
			}
			EncodedArray.ULong adjusted = EncodedArray.ULong.BeginWrite(s);
			for (int i = 0; i < instance.m_adjustedSegments.Length; i++)
			{
				adjusted.Write(instance.m_adjustedSegments[i]);
			}
			adjusted.EndWrite();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "NetManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "NetManager");
			NetManager instance = Singleton<NetManager>.instance;
			NetNode[] nodes = instance.m_nodes.m_buffer;
			NetSegment[] segments = instance.m_segments.m_buffer;
			instance.m_nodes.ClearUnused();
			instance.m_segments.ClearUnused();
			// The grids are emptied because the chains will be relinked from the loaded items.
			Array.Clear(instance.m_nodeGrid, 0, instance.m_nodeGrid.Length);
			Array.Clear(instance.m_segmentGrid, 0, instance.m_segmentGrid.Length);
			instance.m_segmentGridReach = 0f;
			// Lanes are not saved: AfterDeserialize has every segment create its lanes again.
			instance.m_lanes.ClearUnused();
			// Every lane slot after the reserved one is blanked and freed.
			for (uint i = 1; i < instance.m_lanes.m_size; i++)
			{
				instance.m_lanes.m_buffer[i] = default(NetLane);
				instance.m_lanes.ReleaseItem(i);
			}
			EncodedArray.UInt nodeFlags = EncodedArray.UInt.BeginRead(s);
			for (int i = 1; i < nodes.Length; i++)
			{
				// Every slot is reset first, so no stale data is left in a free slot.
				nodes[i] = default(NetNode);
				nodes[i].m_flags = (NetNode.Flags)nodeFlags.Read();
			}
			nodeFlags.EndRead();
			EncodedArray.UInt segmentFlags = EncodedArray.UInt.BeginRead(s);
			for (int i = 1; i < segments.Length; i++)
			{
				segments[i] = default(NetSegment);
				segments[i].m_flags = (NetSegment.Flags)segmentFlags.Read();
			}
			segmentFlags.EndRead();
			PrefabCollection<NetInfo>.BeginDeserialize(s);
			for (int i = 1; i < nodes.Length; i++)
			{
				if (nodes[i].m_flags != NetNode.Flags.None)
				{
					// Same order as written: nodes first, then segments.
					nodes[i].m_infoIndex = (ushort)PrefabCollection<NetInfo>.Deserialize(true);
				}
			}
			for (int i = 1; i < segments.Length; i++)
			{
				if (segments[i].m_flags != NetSegment.Flags.None)
				{
					segments[i].m_infoIndex = (ushort)PrefabCollection<NetInfo>.Deserialize(true);
				}
			}
			PrefabCollection<NetInfo>.EndDeserialize(s);
			for (int i = 1; i < nodes.Length; i++)
			{
				if (nodes[i].m_flags != NetNode.Flags.None)
				{
					nodes[i].m_position = s.ReadVector3();
					nodes[i].m_buildIndex = s.ReadUInt32();
					nodes[i].m_building = (ushort)s.ReadUInt16();
				}
			}
			for (int i = 1; i < segments.Length; i++)
			{
				if (segments[i].m_flags != NetSegment.Flags.None)
				{
					segments[i].m_startNode = (ushort)s.ReadUInt16();
					segments[i].m_endNode = (ushort)s.ReadUInt16();
					segments[i].m_startDirection = s.ReadVector3();
					segments[i].m_endDirection = s.ReadVector3();
					segments[i].m_buildIndex = s.ReadUInt32();
					segments[i].m_modifiedIndex = s.ReadUInt32();
					segments[i].m_nameSeed = (ushort)s.ReadUInt16();
				}
			}
			EncodedArray.ULong adjusted = EncodedArray.ULong.BeginRead(s);
			for (int i = 0; i < instance.m_adjustedSegments.Length; i++)
			{
				instance.m_adjustedSegments[i] = adjusted.Read();
			}
			adjusted.EndRead();
			// The free lists are rebuilt from the flags: a slot with no flags is free.
			for (int i = 1; i < nodes.Length; i++)
			{
				// A loaded slot whose flags are None goes back to the pool.
				if (nodes[i].m_flags == NetNode.Flags.None)
				{
					instance.m_nodes.ReleaseItem((ushort)i);
				}
			}
			for (int i = 1; i < segments.Length; i++)
			{
				if (segments[i].m_flags == NetSegment.Flags.None)
				{
					instance.m_segments.ReleaseItem((ushort)i);
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "NetManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "NetManager");
			// Waits until the essential scenes have loaded, because the prefabs bound next must
			// exist so that Info can resolve.
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			PrefabCollection<NetInfo>.BindPrefabs();
			NetManager instance = Singleton<NetManager>.instance;
			NetNode[] nodes = instance.m_nodes.m_buffer;
			NetSegment[] segments = instance.m_segments.m_buffer;
			for (int i = 1; i < nodes.Length; i++)
			{
				if (nodes[i].m_flags != NetNode.Flags.None)
				{
					// The node grid is built first. Segments then fill their nodes' slots and
					// compute their shapes before they are filed.
					instance.AddToNodeGrid((ushort)i);
				}
			}
			for (int i = 1; i < segments.Length; i++)
			{
				if (segments[i].m_flags != NetSegment.Flags.None)
				{
					instance.AddSegmentToNode(segments[i].m_startNode, (ushort)i);
					instance.AddSegmentToNode(segments[i].m_endNode, (ushort)i);
					instance.CalculateSegmentShape((ushort)i);
					instance.AddToSegmentGrid((ushort)i);
				}
			}
			for (int i = 1; i < segments.Length; i++)
			{
				NetInfo info = segments[i].Info;
				if (segments[i].m_flags != NetSegment.Flags.None && info != null)
				{
					// Stores the index of the prefab loaded now, which can differ from the saved
					// one.
					segments[i].m_infoIndex = (ushort)info.m_prefabDataIndex;
					info.m_netAI.SegmentLoaded((ushort)i, ref segments[i], s.version);
					// Creates the segment's lanes again, because lanes are not saved.
					info.m_netAI.UpdateLanes((ushort)i, ref segments[i], true);
				}
			}
			for (int i = 1; i < nodes.Length; i++)
			{
				NetInfo info = nodes[i].Info;
				if (nodes[i].m_flags != NetNode.Flags.None && info != null)
				{
					nodes[i].m_infoIndex = (ushort)info.m_prefabDataIndex;
					// Nodes load after all segments, so their segment slots and lanes are already
					// in place.
					info.m_netAI.NodeLoaded((ushort)i, ref nodes[i], s.version);
				}
			}
			// All three counts exclude the reserved slot 0.
			instance.m_nodeCount = (int)(instance.m_nodes.ItemCount() - 1);
			instance.m_segmentCount = (int)(instance.m_segments.ItemCount() - 1);
			instance.m_laneCount = (int)(instance.m_lanes.ItemCount() - 1);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "NetManager");
		}
	}
}
