/*
 * Service coverage is a shortest-path walk over road nodes: nodes near each matching building are
 * seeded with their straight-line distance, a priority queue spreads the smallest road distance
 * outward, and each segment's value comes from its nearer end node. SetMode and CoverageUpdated
 * only mark the result stale; SimulationStepImpl does the work. m_nodeDistance is scratch space
 * reused by every calculation.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// Works out how well the road network is served by the buildings of one service, for the info view
// being shown: from every such building the roads are walked outward (shortest road distance) up
// to the mode's radius, and each segment gets 255 at a building falling to 0 at the radius.
public class CoverageManager : SimulationManagerBase<CoverageManager, CoverageProperties>, ISimulationManager, IRenderableManager
{
	[NonSerialized]
	public byte[] m_segmentCoverage;

	private ItemClass.Service m_service = ItemClass.Service.None;
	private ItemClass.SubService m_subService = ItemClass.SubService.None;
	private ItemClass.Level m_level = ItemClass.Level.None;
	private float m_radius = 300f;
	private bool m_transferOnly;
	/// <summary>
	/// Written by SetMode and CoverageUpdated and read and cleared in the simulation step, hence
	/// volatile.
	/// </summary>
	private volatile bool m_dirty;
	private float[] m_nodeDistance;

	protected override void Awake()
	{
		base.Awake();
		m_segmentCoverage = new byte[NetManager.MAX_SEGMENT_COUNT];
		m_nodeDistance = new float[NetManager.MAX_NODE_COUNT];
	}

	// Chooses what the coverage shows; a change is worked out on the next simulation step.
	public void SetMode(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, float radius, bool transferOnly)
	{
		if (service != m_service || subService != m_subService || level != m_level || radius != m_radius || transferOnly != m_transferOnly)
		{
			m_service = service;
			m_subService = subService;
			m_level = level;
			m_radius = radius;
			m_transferOnly = transferOnly;
			m_dirty = true;
		}
	}

	// A building of this kind changed: the coverage of the current mode is stale if it is that kind.
	public void CoverageUpdated(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		// SubService and level of None in the current mode act as wildcards, the same rule Matches
		// uses.
		if (service == m_service && (m_subService == ItemClass.SubService.None || subService == m_subService) && (m_level == ItemClass.Level.None || level == m_level))
		{
			m_dirty = true;
		}
	}

	// True while the shown coverage is not yet worked out.
	public bool WaitingForIt()
	{
		return m_dirty;
	}

	public byte GetSegmentCoverage(ushort segment)
	{
		return m_segmentCoverage[segment];
	}

	private bool Matches(BuildingInfo info)
	{
		if (info == null || info.m_class == null || info.m_class.m_service != m_service)
		{
			return false;
		}
		if (m_subService != ItemClass.SubService.None && info.m_class.m_subService != m_subService)
		{
			return false;
		}
		return m_level == ItemClass.Level.None || info.m_class.m_level == m_level;
	}

	private void CalculateCoverage()
	{
		// Cleared first so segments out of range, or every segment when no service is chosen, read
		// 0.
		Array.Clear(m_segmentCoverage, 0, m_segmentCoverage.Length);
		if (m_service == ItemClass.Service.None || m_radius <= 0f)
		{
			return;
		}
		NetManager nets = Singleton<NetManager>.instance;
		BuildingManager buildings = Singleton<BuildingManager>.instance;
		for (int i = 0; i < m_nodeDistance.Length; i++)
		{
			m_nodeDistance[i] = float.MaxValue;
		}
		PriorityQueue<ushort, float> queue = new PriorityQueue<ushort, float>();
		FastList<ushort> serviceBuildings = buildings.GetServiceBuildings(m_service);
		for (int b = 0; b < serviceBuildings.m_size; b++)
		{
			ushort building = serviceBuildings.m_buffer[b];
			Building data = buildings.m_buildings.m_buffer[building];
			// A building counts only when it is Created and Active and not Deleted, and its class
			// matches the mode.
			if ((data.m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Active)) != (Building.Flags.Created | Building.Flags.Active) || !Matches(data.Info))
			{
				continue;
			}
			// The walk starts at every node within 64 units of the building.
			SeedNodes(nets, data.m_position, queue);
		}
		while (queue.Count != 0)
		{
			ushort node;
			float distance;
			queue.TryDequeue(out node, out distance);
			// The queue can hold the same node more than once; an entry larger than the distance
			// already recorded is stale and is skipped.
			if (distance > m_nodeDistance[node])
			{
				continue;
			}
			for (int s = 0; s < 8; s++)
			{
				ushort segment = nets.m_nodes.m_buffer[node].GetSegment(s);
				if (segment == 0)
				{
					continue;
				}
				ushort other = nets.m_segments.m_buffer[segment].GetOtherNode(node);
				float next = distance + nets.m_segments.m_buffer[segment].m_averageLength;
				// Nodes farther than the radius are never recorded, which bounds the walk.
				if (next < m_nodeDistance[other] && next <= m_radius)
				{
					m_nodeDistance[other] = next;
					queue.Enqueue(other, next);
				}
			}
		}
		for (int i = 1; i < m_segmentCoverage.Length; i++)
		{
			if ((nets.m_segments.m_buffer[i].m_flags & NetSegment.Flags.Created) == 0)
			{
				continue;
			}
			// A segment takes the nearer of its two ends. With radius 300 and a nearer end at 75,
			// the value is 255 times 0.75, rounded to 191; a segment with both ends unreached
			// keeps MaxValue and stays 0.
			float distance = Mathf.Min(m_nodeDistance[nets.m_segments.m_buffer[i].m_startNode], m_nodeDistance[nets.m_segments.m_buffer[i].m_endNode]);
			if (distance < m_radius)
			{
				m_segmentCoverage[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(255f * (1f - distance / m_radius)), 0, 255);
			}
		}
	}

	private void SeedNodes(NetManager nets, Vector3 position, PriorityQueue<ushort, float> queue)
	{
		// Maps world x and z to node grid cells centred on the map; the 3 by 3 cells around the
		// building are searched.
		int gx = Mathf.Clamp((int)(position.x / NetManager.NODEGRID_CELL_SIZE + NetManager.NODEGRID_RESOLUTION * 0.5f), 0, NetManager.NODEGRID_RESOLUTION - 1);
		int gz = Mathf.Clamp((int)(position.z / NetManager.NODEGRID_CELL_SIZE + NetManager.NODEGRID_RESOLUTION * 0.5f), 0, NetManager.NODEGRID_RESOLUTION - 1);
		for (int z = Mathf.Max(gz - 1, 0); z <= Mathf.Min(gz + 1, NetManager.NODEGRID_RESOLUTION - 1); z++)
		{
			for (int x = Mathf.Max(gx - 1, 0); x <= Mathf.Min(gx + 1, NetManager.NODEGRID_RESOLUTION - 1); x++)
			{
				ushort node = nets.m_nodeGrid[z * NetManager.NODEGRID_RESOLUTION + x];
				int count = 0;
				while (node != 0)
				{
					float distance = Vector3.Distance(nets.m_nodes.m_buffer[node].m_position, position);
					if (distance <= 64f && distance < m_nodeDistance[node])
					{
						m_nodeDistance[node] = distance;
						queue.Enqueue(node, distance);
					}
					node = nets.m_nodes.m_buffer[node].m_nextGridNode;
					// Bounds the walk along a cell's linked node chain to the node count.
					if (++count > NetManager.MAX_NODE_COUNT)
					{
						break;
					}
				}
			}
		}
	}

	protected override void SimulationStepImpl(int subStep)
	{
		if (m_dirty)
		{
			// The flag is cleared before calculating; if it was set again meanwhile, colours are
			// not updated and the next step recalculates.
			m_dirty = false;
			CalculateCoverage();
			if (m_dirty)
			{
				return;
			}
			Singleton<NetManager>.instance.UpdateSegmentColors();
		}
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
}
