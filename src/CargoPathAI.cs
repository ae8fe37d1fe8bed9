/*
 * Links each node of this net to the closest vehicle lane it can find and keeps that link current
 * as nearby lanes change. UpdateLaneConnection searches up to two configured services for the
 * nearest lane position and then moves the node between per-lane node lists. Those lists are
 * singly linked: a lane's m_nodes is the head and each node's m_nextLaneNode points to the next
 * node. AddLaneConnection and RemoveLaneConnection splice the node in and out, and ReleaseNode
 * unlinks it before the base release. When this net's segment lanes are rebuilt outside loading,
 * UpdateLanes asks nearby nodes to refresh their own links through NearbyLanesUpdated.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;
using UnityEngine;

public class CargoPathAI : PlayerNetAI
{
	/// <summary>
	/// First service searched for a lane to attach to; setting it to None skips that search.
	/// </summary>
	public ItemClass.Service m_connectService1;

	/// <summary>
	/// Second service searched; its lane is used only when strictly closer than the one found for
	/// the first service.
	/// </summary>
	public ItemClass.Service m_connectService2;

	public CargoPathAI()
	{
		m_connectService1 = ItemClass.Service.Road;
		m_connectService2 = ItemClass.Service.PublicTransport;
	}

	public override Color GetColor(ushort segmentID, ref NetSegment data, InfoManager.InfoMode infoMode)
	{
		return base.GetColor(segmentID, ref data, infoMode);
	}

	public override Color GetColor(ushort nodeID, ref NetNode data, InfoManager.InfoMode infoMode)
	{
		return base.GetColor(nodeID, ref data, infoMode);
	}

	public override void NodeLoaded(ushort nodeID, ref NetNode data, uint version)
	{
		base.NodeLoaded(nodeID, ref data, version);
		// Nodes loaded from data whose version is below 108000 are queued for an update, so they
		// get a lane link through the normal update path.
		if (version < 108000)
		{
			Singleton<NetManager>.instance.UpdateNode(nodeID, 0, 10);
		}
	}

	public override void ReleaseNode(ushort nodeID, ref NetNode data)
	{
		// A node holding a lane must leave that lane's node list before release, or the list would
		// keep a node that no longer exists.
		if (data.m_lane != 0)
		{
			RemoveLaneConnection(nodeID, ref data);
		}
		base.ReleaseNode(nodeID, ref data);
	}

	public override void SimulationStep(ushort nodeID, ref NetNode data)
	{
		base.SimulationStep(nodeID, ref data);
	}

	/// <summary>
	/// Only queues a node update rather than relinking here, so the lane search runs later through
	/// the usual update.
	/// </summary>
	public override void NearbyLanesUpdated(ushort nodeID, ref NetNode data)
	{
		Singleton<NetManager>.instance.UpdateNode(nodeID, 0, 10);
	}

	public override void UpdateLaneConnection(ushort nodeID, ref NetNode data)
	{
		PathUnit.Position pathPos;
		PathUnit.Position position;
		float distanceA;
		float distanceB;

		// Temporary nodes and nodes flagged ForbidLaneConnection keep whatever link they already
		// have.
		if ((data.m_flags & (NetNode.Flags.Temporary | NetNode.Flags.ForbidLaneConnection)) != NetNode.Flags.None)
		{
			return;
		}
		uint laneID = 0;
		byte laneOffset = 0;
		// Start value is far above any search result, so the first successful search always sets
		// the candidate.
		float minDistance = 10000000000f;
		// Search radius is 32 units over vehicle and transport-vehicle lanes of every listed
		// vehicle type; only the first distance output is compared.
		if (this.m_connectService1 != ItemClass.Service.None && PathManager.FindPathPosition(data.m_position, this.m_connectService1, NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle, VehicleInfo.VehicleType.Car | VehicleInfo.VehicleType.Metro | VehicleInfo.VehicleType.Train | VehicleInfo.VehicleType.Ship | VehicleInfo.VehicleType.Plane | VehicleInfo.VehicleType.Tram | VehicleInfo.VehicleType.Helicopter | VehicleInfo.VehicleType.Meteor | VehicleInfo.VehicleType.Vortex | VehicleInfo.VehicleType.Ferry | VehicleInfo.VehicleType.Monorail | VehicleInfo.VehicleType.CableCar | VehicleInfo.VehicleType.Blimp | VehicleInfo.VehicleType.Balloon | VehicleInfo.VehicleType.Rocket, false, true, 32f, out pathPos, out position, out distanceA, out distanceB) && distanceA < minDistance)
		{
			minDistance = distanceA;
			laneID = PathManager.GetLaneID(pathPos);
			laneOffset = pathPos.m_offset;
		}
		if (this.m_connectService2 != ItemClass.Service.None && PathManager.FindPathPosition(data.m_position, this.m_connectService2, NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle, VehicleInfo.VehicleType.Car | VehicleInfo.VehicleType.Metro | VehicleInfo.VehicleType.Train | VehicleInfo.VehicleType.Ship | VehicleInfo.VehicleType.Plane | VehicleInfo.VehicleType.Tram | VehicleInfo.VehicleType.Helicopter | VehicleInfo.VehicleType.Meteor | VehicleInfo.VehicleType.Vortex | VehicleInfo.VehicleType.Ferry | VehicleInfo.VehicleType.Monorail | VehicleInfo.VehicleType.CableCar | VehicleInfo.VehicleType.Blimp | VehicleInfo.VehicleType.Balloon | VehicleInfo.VehicleType.Rocket, false, true, 32f, out pathPos, out position, out distanceA, out distanceB) && distanceA < minDistance)
		{
			minDistance = distanceA;
			laneID = PathManager.GetLaneID(pathPos);
			laneOffset = pathPos.m_offset;
		}
		// If the nearest lane equals the current one, nothing changes. If no lane was found,
		// laneID stays 0, so an existing link is removed and none is added.
		if (laneID != data.m_lane)
		{
			if (data.m_lane != 0)
			{
				this.RemoveLaneConnection(nodeID, ref data);
			}
			if (laneID != 0)
			{
				this.AddLaneConnection(nodeID, ref data, laneID, laneOffset);
			}
		}
	}

	/// <summary>
	/// Pushes the node onto the head of the lane's node list. The node must not already be in a
	/// list, which UpdateLaneConnection and the m_lane check ensure.
	/// </summary>
	private void AddLaneConnection(ushort nodeID, ref NetNode data, uint laneID, byte offset)
	{
		NetManager instance = Singleton<NetManager>.instance;
		data.m_lane = laneID;
		data.m_laneOffset = offset;
		data.m_nextLaneNode = instance.m_lanes.m_buffer[data.m_lane].m_nodes;
		instance.m_lanes.m_buffer[data.m_lane].m_nodes = nodeID;
	}

	/// <summary>
	/// Walks the lane's node list to find this node and bridges its predecessor, or the head, to
	/// this node's successor. The node's lane fields are cleared even if it was not found.
	/// </summary>
	private void RemoveLaneConnection(ushort nodeID, ref NetNode data)
	{
		NetManager instance = Singleton<NetManager>.instance;
		ushort previous = 0;
		ushort current = instance.m_lanes.m_buffer[data.m_lane].m_nodes;
		int count = 0;
		while (current != 0)
		{
			if (current == nodeID)
			{
				if (previous == 0)
				{
					instance.m_lanes.m_buffer[data.m_lane].m_nodes = data.m_nextLaneNode;
				}
				else
				{
					instance.m_nodes.m_buffer[(int)previous].m_nextLaneNode = data.m_nextLaneNode;
				}
				break;
			}
			else
			{
				previous = current;
				current = instance.m_nodes.m_buffer[(int)current].m_nextLaneNode;
				// Stops after 32768 steps so a looped list cannot hang the simulation; the error
				// is logged and the walk ends.
				if (++count > 32768)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, string.Concat("Invalid list detected!\n", Environment.StackTrace));
					break;
				}
			}
		}
		data.m_lane = 0;
		data.m_laneOffset = 0;
		data.m_nextLaneNode = 0;
	}

	public override void UpdateLanes(ushort segmentID, ref NetSegment data, bool loading)
	{
		base.UpdateLanes(segmentID, ref data, loading);
		if (!loading)
		{
			NetManager instance = Singleton<NetManager>.instance;
			// Maps the segment bounds, grown by 16 units, to cells of the 270 by 270 node grid, 64
			// units per cell, offset by 135. For example, x = 100 gives (84 / 64) + 135 = 136.3,
			// so cell 136; results are clamped to 0 through 269.
			int minX = Mathf.Max((int)((data.m_bounds.min.x - 16f) / 64f + 135f), 0);
			int minZ = Mathf.Max((int)((data.m_bounds.min.z - 16f) / 64f + 135f), 0);
			int maxX = Mathf.Min((int)((data.m_bounds.max.x + 16f) / 64f + 135f), 269);
			int maxZ = Mathf.Min((int)((data.m_bounds.max.z + 16f) / 64f + 135f), 269);
			for (int i = minZ; i <= maxZ; i++)
			{
				for (int j = minX; j <= maxX; j++)
				{
					ushort node = instance.m_nodeGrid[i * 270 + j];
					int count = 0;
					while (node != 0)
					{
						NetInfo info = instance.m_nodes.m_buffer[(int)node].Info;
						Vector3 position = instance.m_nodes.m_buffer[(int)node].m_position;
						// Distance is negative only when the node lies strictly inside the bounds
						// grown by 16 units on each side, which filters out nodes that share a
						// cell but lie outside that box.
						float distance = Mathf.Max(Mathf.Max(data.m_bounds.min.x - 16f - position.x, data.m_bounds.min.z - 16f - position.z), Mathf.Max(position.x - data.m_bounds.max.x - 16f, position.z - data.m_bounds.max.z - 16f));
						if (distance < 0f)
						{
							info.m_netAI.NearbyLanesUpdated(node, ref instance.m_nodes.m_buffer[(int)node]);
						}
						node = instance.m_nodes.m_buffer[(int)node].m_nextGridNode;
						if (++count >= 32768)
						{
							CODebugBase<LogChannel>.Error(LogChannel.Core, string.Concat("Invalid list detected!\n", Environment.StackTrace));
							break;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Reports zero heights for every ray cast bound of these segments.
	/// </summary>
	public override void GetRayCastHeights(ushort segmentID, ref NetSegment data, out float leftMin, out float rightMin, out float max)
	{
		leftMin = 0f;
		rightMin = 0f;
		max = 0f;
	}
}
