using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// One segment slot of NetManager.m_segments: a curve from m_startNode to m_endNode. The node
// directions point from each node into the segment, and the curve is the cubic bezier through the
// two middle points that CalculateMiddlePoints derives from them.
public struct NetSegment
{
	[Flags]
	public enum Flags : ulong
	{
		None = 0uL,
		Created = 1uL << 0,
		Deleted = 1uL << 1,
		Original = 1uL << 2,
		Collapsed = 1uL << 3,
		Invert = 1uL << 4,
		Untouchable = 1uL << 5,
		End = 1uL << 6,
		Bend = 1uL << 7,
		WaitingPath = 1uL << 8,
		PathFailed = 1uL << 9,
		PathLength = 1uL << 10,
		AccessFailed = 1uL << 11,
		TrafficStart = 1uL << 12,
		TrafficEnd = 1uL << 13,
		CrossingStart = 1uL << 14,
		CrossingEnd = 1uL << 15,
		StopRight = 1uL << 16,
		StopLeft = 1uL << 17,
		StopRight2 = 1uL << 18,
		StopLeft2 = 1uL << 19,
		HeavyBan = 1uL << 20,
		Blocked = 1uL << 21,
		Flooded = 1uL << 22,
		BikeBan = 1uL << 23,
		CarBan = 1uL << 24,
		AsymForward = 1uL << 25,
		AsymBackward = 1uL << 26,
		CustomName = 1uL << 27,
		NameVisible1 = 1uL << 28,
		NameVisible2 = 1uL << 29,
		YieldStart = 1uL << 30,
		YieldEnd = 1uL << 31,
		// Above the 32 bits kept with the segment flags in a save.
		PriorityRoad = 1uL << 32
	}

	public Bounds m_bounds;
	public Vector3 m_middlePosition;
	public Vector3 m_startDirection;
	public Vector3 m_endDirection;
	public Flags m_flags;
	public float m_averageLength;
	public uint m_buildIndex;
	public uint m_modifiedIndex;
	public uint m_lanes;
	public uint m_path;
	public ushort m_startNode;
	public ushort m_endNode;
	public ushort m_blockStartLeft;
	public ushort m_blockStartRight;
	public ushort m_blockEndLeft;
	public ushort m_blockEndRight;
	public ushort m_trafficBuffer;
	public ushort m_nextGridSegment;
	public ushort m_nameSeed;
	public ushort m_infoIndex;
	public byte m_wetness;

	public NetInfo Info
	{
		get
		{
			return PrefabCollection<NetInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	public ushort GetOtherNode(ushort nodeID)
	{
		return (nodeID == m_startNode) ? m_endNode : m_startNode;
	}

	// The node this segment shares with another one, or 0.
	public ushort GetSharedNode(ushort segmentID)
	{
		NetSegment other = Singleton<NetManager>.instance.m_segments.m_buffer[segmentID];
		if (m_startNode == other.m_startNode || m_startNode == other.m_endNode)
		{
			return m_startNode;
		}
		if (m_endNode == other.m_startNode || m_endNode == other.m_endNode)
		{
			return m_endNode;
		}
		return 0;
	}

	// The direction at a node of the segment, pointing into the segment.
	public Vector3 GetDirection(ushort nodeID)
	{
		if (nodeID == m_startNode)
		{
			return m_startDirection;
		}
		if (nodeID == m_endNode)
		{
			return m_endDirection;
		}
		return Vector3.zero;
	}

	private Bezier3 GetBezier()
	{
		NetManager instance = Singleton<NetManager>.instance;
		Bezier3 bezier = default(Bezier3);
		bezier.a = instance.m_nodes.m_buffer[m_startNode].m_position;
		bezier.d = instance.m_nodes.m_buffer[m_endNode].m_position;
		CalculateMiddlePoints(bezier.a, m_startDirection, bezier.d, m_endDirection, true, true, out bezier.b, out bezier.c);
		return bezier;
	}

	// The parameter t of the point of the curve nearest to a point: a coarse search refined by
	// narrowing the interval around the best sample.
	private static float ClosestT(Bezier3 bezier, Vector3 point)
	{
		float bestT = 0f;
		float bestDistance = float.MaxValue;
		for (int i = 0; i <= 16; i++)
		{
			float t = i / 16f;
			float distance = Vector3.SqrMagnitude(bezier.Position(t) - point);
			if (distance < bestDistance)
			{
				bestDistance = distance;
				bestT = t;
			}
		}
		float step = 1f / 16f;
		for (int i = 0; i < 8; i++)
		{
			step *= 0.5f;
			float t1 = Mathf.Max(0f, bestT - step);
			float t2 = Mathf.Min(1f, bestT + step);
			float d1 = Vector3.SqrMagnitude(bezier.Position(t1) - point);
			float d2 = Vector3.SqrMagnitude(bezier.Position(t2) - point);
			if (d1 < bestDistance)
			{
				bestDistance = d1;
				bestT = t1;
			}
			if (d2 < bestDistance)
			{
				bestDistance = d2;
				bestT = t2;
			}
		}
		return bestT;
	}

	public Vector3 GetClosestPosition(Vector3 point)
	{
		Bezier3 bezier = GetBezier();
		return bezier.Position(ClosestT(bezier, point));
	}

	public void GetClosestPositionAndDirection(Vector3 point, out Vector3 position, out Vector3 direction)
	{
		Bezier3 bezier = GetBezier();
		float t = ClosestT(bezier, point);
		position = bezier.Position(t);
		direction = bezier.Tangent(t).normalized;
	}

	// The two lanes of the given types nearest to the point (B is the second nearest): where on
	// each lane (offset 0..1 along it) and which lane of the net it is.
	public bool GetClosestLanePosition(Vector3 point, NetInfo.LaneType laneTypes, VehicleInfo.VehicleType vehicleTypes, VehicleInfo.VehicleType stopVehicleTypes, bool requireConnect, out Vector3 positionA, out int laneIndexA, out float laneOffsetA, out Vector3 positionB, out int laneIndexB, out float laneOffsetB)
	{
		positionA = point;
		laneIndexA = -1;
		laneOffsetA = 0f;
		positionB = point;
		laneIndexB = -1;
		laneOffsetB = 0f;
		NetInfo info = Info;
		if ((object)info == null || info.m_lanes == null || m_lanes == 0)
		{
			return false;
		}
		NetManager instance = Singleton<NetManager>.instance;
		float distanceA = float.MaxValue;
		float distanceB = float.MaxValue;
		uint lane = m_lanes;
		for (int i = 0; i < info.m_lanes.Length && lane != 0; i++)
		{
			NetInfo.Lane laneInfo = info.m_lanes[i];
			bool typeMatches = (laneInfo.m_laneType & laneTypes) != NetInfo.LaneType.None && (vehicleTypes == VehicleInfo.VehicleType.None || (laneInfo.m_vehicleType & (vehicleTypes | stopVehicleTypes)) != VehicleInfo.VehicleType.None);
			if (typeMatches && (!requireConnect || (instance.m_lanes.m_buffer[lane].m_flags & (ushort)NetLane.Flags.Created) != 0))
			{
				Bezier3 bezier = instance.m_lanes.m_buffer[lane].m_bezier;
				float t = ClosestT(bezier, point);
				Vector3 position = bezier.Position(t);
				float distance = Vector3.SqrMagnitude(position - point);
				if (distance < distanceA)
				{
					positionB = positionA;
					laneIndexB = laneIndexA;
					laneOffsetB = laneOffsetA;
					distanceB = distanceA;
					positionA = position;
					laneIndexA = i;
					laneOffsetA = t;
					distanceA = distance;
				}
				else if (distance < distanceB)
				{
					positionB = position;
					laneIndexB = i;
					laneOffsetB = t;
					distanceB = distance;
				}
			}
			lane = instance.m_lanes.m_buffer[lane].m_nextLane;
		}
		return laneIndexA != -1;
	}

	// Whether the segment's ground outline (its curve widened by the net's collision half width)
	// overlaps the quad within the height range, for nets that collide in the same way.
	public bool OverlapQuad(ushort segmentID, Quad2 quad, float minY, float maxY, ItemClass.CollisionType collisionType)
	{
		NetInfo info = Info;
		if ((object)info == null || !info.m_canCollide)
		{
			return false;
		}
		ItemClass.CollisionType ownType = info.m_netAI.GetCollisionType();
		if (ownType != collisionType && ownType != ItemClass.CollisionType.Undefined && collisionType != ItemClass.CollisionType.Undefined)
		{
			return false;
		}
		Bezier3 bezier = GetBezier();
		float halfWidth = info.m_netAI.GetCollisionHalfWidth();
		Vector3 previous = bezier.a;
		for (int i = 1; i <= 8; i++)
		{
			Vector3 next = bezier.Position(i / 8f);
			if (Mathf.Max(previous.y, next.y) + info.m_maxHeight >= minY && Mathf.Min(previous.y, next.y) + info.m_minHeight <= maxY)
			{
				Vector3 side = new Vector3(next.z - previous.z, 0f, previous.x - next.x).normalized * halfWidth;
				Quad2 piece = Quad2.XZ(previous - side, previous + side, next + side, next - side);
				if (piece.Intersect(quad))
				{
					return true;
				}
			}
			previous = next;
		}
		return false;
	}

	// After the terrain changed under the segment: its bounds and middle point follow the nodes.
	public void TerrainUpdated(ushort segmentID, float minX, float minZ, float maxX, float maxZ)
	{
		if ((m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created)
		{
			return;
		}
		Bezier3 bezier = GetBezier();
		m_middlePosition = bezier.Position(0.5f);
		NetInfo info = Info;
		float halfWidth = ((object)info != null) ? info.m_halfWidth : 0f;
		Vector3 min = bezier.Min() - new Vector3(halfWidth, 0f, halfWidth);
		Vector3 max = bezier.Max() + new Vector3(halfWidth, 0f, halfWidth);
		if ((object)info != null)
		{
			min.y += info.m_minHeight;
			max.y += info.m_maxHeight;
		}
		m_bounds.SetMinMax(min, max);
	}

	// Once every object has adjusted to the terrain, the segment's lanes follow the curve again.
	public void AfterTerrainUpdate(ushort segmentID, float minX, float minZ, float maxX, float maxZ)
	{
		NetInfo info = Info;
		if ((object)info == null || (m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created)
		{
			return;
		}
		info.m_netAI.UpdateLanes(segmentID, ref this, false);
	}

	// A segment continuing a road keeps the name of the road: it takes the seed of a neighbour of
	// the same net, else a new random seed.
	public void UpdateNameSeed(ushort segmentID)
	{
		NetManager instance = Singleton<NetManager>.instance;
		NetInfo info = Info;
		ushort[] nodes = new ushort[] { m_startNode, m_endNode };
		for (int n = 0; n < nodes.Length; n++)
		{
			for (int i = 0; i < 8; i++)
			{
				ushort other = instance.m_nodes.m_buffer[nodes[n]].GetSegment(i);
				if (other != 0 && other != segmentID && instance.m_segments.m_buffer[other].Info == info)
				{
					m_nameSeed = instance.m_segments.m_buffer[other].m_nameSeed;
					return;
				}
			}
		}
		m_nameSeed = (ushort)Singleton<SimulationManager>.instance.m_randomizer.UInt32(65536u);
	}

	// The two inner control points of the segment's curve. A smoothed end gets the full handle of a
	// third of the distance; an unsmoothed one half of that.
	public static void CalculateMiddlePoints(Vector3 startPos, Vector3 startDir, Vector3 endPos, Vector3 endDir, bool smoothStart, bool smoothEnd, out Vector3 middlePos1, out Vector3 middlePos2)
	{
		float length = VectorUtils.LengthXZ(endPos - startPos);
		float startHandle = length * (smoothStart ? (1f / 3f) : (1f / 6f));
		float endHandle = length * (smoothEnd ? (1f / 3f) : (1f / 6f));
		middlePos1 = startPos + startDir * startHandle;
		middlePos2 = endPos + endDir * endHandle;
		middlePos1.y = startPos.y + (endPos.y - startPos.y) * (1f / 3f);
		middlePos2.y = startPos.y + (endPos.y - startPos.y) * (2f / 3f);
	}

	// Straight when both node directions follow the line between the nodes.
	public static bool IsStraight(Vector3 startPos, Vector3 startDir, Vector3 endPos, Vector3 endDir)
	{
		Vector3 direction = VectorUtils.NormalizeXZ(endPos - startPos);
		return VectorUtils.DotXZ(startDir, direction) > 0.999f && VectorUtils.DotXZ(endDir, -direction) > 0.999f;
	}

	// The ground height at a point plus an elevation; nets on water stand on the water surface.
	public static float SampleTerrainHeight(NetInfo info, Vector3 position, bool timeLerp, float elevation)
	{
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		float height = (info.m_netAI.GetCollisionType() == ItemClass.CollisionType.Terrain) ? terrain.SampleRawHeightSmooth(position) : terrain.SampleRawHeightSmoothWithWater(position, timeLerp, 0f);
		return height + elevation;
	}

	// The building within maxDistance of the segment's middle whose own nodes include one of the
	// segment's nodes, or 0.
	public static ushort FindOwnerBuilding(ushort segmentID, float maxDistance)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		NetSegment segment = netManager.m_segments.m_buffer[segmentID];
		Vector3 middle = segment.m_middlePosition;
		int minX = Mathf.Max((int)((middle.x - maxDistance) / 64f + 135f), 0);
		int minZ = Mathf.Max((int)((middle.z - maxDistance) / 64f + 135f), 0);
		int maxX = Mathf.Min((int)((middle.x + maxDistance) / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)((middle.z + maxDistance) / 64f + 135f), 269);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort building = buildingManager.m_buildingGrid[z * 270 + x];
				int count = 0;
				while (building != 0)
				{
					if (VectorUtils.LengthXZ(buildingManager.m_buildings.m_buffer[building].m_position - middle) <= maxDistance && (buildingManager.m_buildings.m_buffer[building].ContainsNode(segment.m_startNode) || buildingManager.m_buildings.m_buffer[building].ContainsNode(segment.m_endNode)))
					{
						return building;
					}
					building = buildingManager.m_buildings.m_buffer[building].m_nextGridBuilding;
					if (++count >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return 0;
	}
}
