using System;
using ColossalFramework;
using UnityEngine;

// The segments of a public transport line between two stops. They cost nothing themselves; the
// line they belong to is updated when one goes away.
public class TransportLineAI : NetAI
{
	// A new segment asks for the way between its two stops over the nets of its line's type.
	public override void CreateSegment(ushort segmentID, ref NetSegment data)
	{
		base.CreateSegment(segmentID, ref data);
		NetManager netManager = Singleton<NetManager>.instance;
		ushort line = netManager.m_nodes.m_buffer[data.m_startNode].m_transportLine;
		TransportInfo info = Singleton<TransportManager>.instance.m_lines.m_buffer[line].Info;
		NetInfo.LaneType laneTypes = NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle;
		PathUnit.Position startPosA;
		PathUnit.Position startPosB;
		PathUnit.Position endPosA;
		PathUnit.Position endPosB;
		float distanceA;
		float distanceB;
		uint path;
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		if (line != 0 && (object)info != null && PathManager.FindPathPosition(netManager.m_nodes.m_buffer[data.m_startNode].m_position, info.m_netService, laneTypes, info.m_vehicleType, false, false, 32f, out startPosA, out startPosB, out distanceA, out distanceB) && PathManager.FindPathPosition(netManager.m_nodes.m_buffer[data.m_endNode].m_position, info.m_netService, laneTypes, info.m_vehicleType, false, false, 32f, out endPosA, out endPosB, out distanceA, out distanceB) && Singleton<PathManager>.instance.CreatePath(out path, ref simulation.m_randomizer, simulation.m_currentBuildIndex, startPosA, startPosB, endPosA, endPosB, laneTypes, info.m_vehicleType, 0f))
		{
			data.m_path = path;
			data.m_flags |= NetSegment.Flags.WaitingPath;
		}
		else
		{
			data.m_flags |= NetSegment.Flags.PathFailed;
		}
	}

	// The segment's way is looked at once it is worked out: found, or failed.
	public override void SimulationStep(ushort segmentID, ref NetSegment data)
	{
		base.SimulationStep(segmentID, ref data);
		if ((data.m_flags & NetSegment.Flags.WaitingPath) == 0)
		{
			return;
		}
		byte flags = Singleton<PathManager>.instance.m_pathUnits.m_buffer[data.m_path].m_pathFindFlags;
		if ((flags & PathManager.FLAG_READY) != 0)
		{
			data.m_flags &= ~NetSegment.Flags.WaitingPath;
		}
		else if ((flags & PathManager.FLAG_FAILED) != 0)
		{
			data.m_flags = (data.m_flags & ~NetSegment.Flags.WaitingPath) | NetSegment.Flags.PathFailed;
		}
	}

	public override void ReleaseSegment(ushort segmentID, ref NetSegment data)
	{
		if (data.m_path != 0)
		{
			Singleton<PathManager>.instance.ReleasePath(data.m_path);
			data.m_path = 0u;
		}
		base.ReleaseSegment(segmentID, ref data);
	}

	public override bool DisplayTempSegment()
	{
		return false;
	}
}
