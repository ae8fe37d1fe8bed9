/*
 * Holds one junction's position, flag bits, problem bits, prefab index and up to eight segment ids
 * kept in fixed fields. GetSegment maps an index 0..7 onto those fields, and CountSegments and
 * AfterTerrainUpdate walk the same eight slots, reading id 0 as an empty slot. When the terrain
 * changes, TerrainUpdated first resets the node's height, then AfterTerrainUpdate has each
 * attached segment rebuild its curve and bounds from the node positions; run in the other order,
 * segments would be shaped from the old heights.
 */
using System;
using ColossalFramework;
using UnityEngine;

// One node slot of NetManager.m_nodes: a point where up to eight segments meet.
public struct NetNode
{
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1 << 0,
		Deleted = 1 << 1,
		Original = 1 << 2,
		Disabled = 1 << 3,
		End = 1 << 4,
		Middle = 1 << 5,
		Bend = 1 << 6,
		Junction = 1 << 7,
		Moveable = 1 << 8,
		Untouchable = 1 << 9,
		Outside = 1 << 10,
		Temporary = 1 << 11,
		Double = 1 << 12,
		Fixed = 1 << 13,
		OnGround = 1 << 14,
		Ambiguous = 1 << 15,
		Water = 1 << 16,
		Sewage = 1 << 17,
		ForbidLaneConnection = 1 << 18,
		Underground = 1 << 19,
		Transition = 1 << 20,
		LevelCrossing = 1 << 21,
		OneWayOut = 1 << 22,
		TrafficLights = 1 << 23,
		OneWayIn = 1 << 24,
		Heating = 1 << 25,
		Electricity = 1 << 26,
		Collapsed = 1 << 27,
		DisableOnlyMiddle = 1 << 28,
		AsymForward = 1 << 29,
		AsymBackward = 1 << 30,
		CustomTrafficLights = 1 << 31
	}

	public Vector3 m_position;
	public Flags m_flags;
	public Notification.Problem m_problems;
	public uint m_buildIndex;
	// The lane the node is connected to, where along it (0..255), and the next node on that lane.
	public uint m_lane;
	public ushort m_nextLaneNode;
	public byte m_laneOffset;
	public ushort m_infoIndex;
	public ushort m_building;
	public ushort m_nextGridNode;
	public ushort m_nextBuildingNode;
	public ushort m_transportLine;
	public ushort m_targetCitizens;
	public ushort m_segment0;
	public ushort m_segment1;
	public ushort m_segment2;
	public ushort m_segment3;
	public ushort m_segment4;
	public ushort m_segment5;
	public ushort m_segment6;
	public ushort m_segment7;
	public byte m_elevation;

	public NetInfo Info
	{
		get
		{
			return PrefabCollection<NetInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			// The prefab index is clamped to fit the ushort field, so an index of 70000 would be
			// stored as 65535.
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	public ushort GetSegment(int index)
	{
		switch (index)
		{
		case 0:
			return m_segment0;
		case 1:
			return m_segment1;
		case 2:
			return m_segment2;
		case 3:
			return m_segment3;
		case 4:
			return m_segment4;
		case 5:
			return m_segment5;
		case 6:
			return m_segment6;
		case 7:
			return m_segment7;
		default:
			// An index outside 0..7 yields 0, the same as an empty slot.
			return 0;
		}
	}

	public int CountSegments()
	{
		int count = 0;
		for (int i = 0; i < 8; i++)
		{
			// Slots may have gaps: segments in slots 0 and 3 only still count as 2.
			if (GetSegment(i) != 0)
			{
				count++;
			}
		}
		return count;
	}

	// A node on the ground follows the terrain, kept m_elevation above it; fixed nodes stay.
	public void TerrainUpdated(ushort nodeID, float minX, float minZ, float maxX, float maxZ)
	{
		NetInfo info = Info;
		// The mask test needs Created set and Deleted clear: flags Created|Deleted mask to both
		// bits, which differs from Created alone, so the node is left as it is.
		if ((object)info == null || (m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created || (m_flags & (Flags.Fixed | Flags.Untouchable)) != Flags.None || info.m_useFixedHeight)
		{
			return;
		}
		if ((m_flags & Flags.Underground) == Flags.None)
		{
			// Underground nodes keep their height; any other node gets the sampled ground height
			// plus m_elevation, which is the water surface unless the net collides with Terrain.
			m_position.y = NetSegment.SampleTerrainHeight(info, m_position, false, (float)m_elevation);
		}
	}

	// Once every object has adjusted to the terrain, the node's segments take their new shape.
	public void AfterTerrainUpdate(ushort nodeID, float minX, float minZ, float maxX, float maxZ)
	{
		if ((m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created)
		{
			return;
		}
		NetManager instance = Singleton<NetManager>.instance;
		for (int i = 0; i < 8; i++)
		{
			ushort segment = GetSegment(i);
			if (segment != 0)
			{
				// The segment reads both end node positions to recompute its middle point and
				// bounds.
				instance.m_segments.m_buffer[segment].TerrainUpdated(segment, minX, minZ, maxX, maxZ);
			}
		}
	}
}
