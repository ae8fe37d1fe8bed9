using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

// A bus of a public transport line: at each stop its passengers get off and those waiting get on,
// then it takes the line's way to the next stop.
public class BusAI : CarAI
{
	public int m_passengerCapacity = 30;

	public override void GetSize(ushort vehicleID, ref Vehicle data, out int size, out int max)
	{
		size = data.m_transferSize;
		max = m_passengerCapacity;
	}

	public override void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
	{
		if (data.m_path == 0 && data.m_transportLine != 0)
		{
			AtStop(vehicleID, ref data);
		}
		base.SimulationStep(vehicleID, ref data, physicsLodRefPos);
	}

	// A line's bus heads for its next stop, a net node, not a building.
	public override string GetLocalizedStatus(ushort vehicleID, ref Vehicle data, out InstanceID target)
	{
		if (data.m_transportLine == 0)
		{
			return base.GetLocalizedStatus(vehicleID, ref data, out target);
		}
		target = InstanceID.Empty;
		target.NetNode = data.m_targetBuilding;
		return Locale.Get("VEHICLE_STATUS_GOINGTO");
	}

	// A line's bus stays at the stop it reached.
	protected override bool ArriveAtTarget(ushort vehicleID, ref Vehicle data)
	{
		return data.m_transportLine == 0;
	}

	// At the stop m_targetBuilding: once the line's way on from there is found, the citizens who came
	// to the stop itself get on as long as there is room (their trip ends there), and it sets off along
	// the way. Riders on their way get on and off by themselves while it stands there.
	private void AtStop(ushort vehicleID, ref Vehicle data)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		PathManager pathManager = Singleton<PathManager>.instance;
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		ushort stop = data.m_targetBuilding;
		ushort segment = 0;
		for (int i = 0; i < 8 && segment == 0; i++)
		{
			segment = netManager.m_nodes.m_buffer[stop].GetSegment(i);
			if (segment != 0 && netManager.m_segments.m_buffer[segment].m_startNode != stop)
			{
				segment = 0;
			}
		}
		uint path = netManager.m_segments.m_buffer[segment].m_path;
		if (segment == 0 || path == 0 || (pathManager.m_pathUnits.m_buffer[path].m_pathFindFlags & PathManager.FLAG_READY) == 0 || !pathManager.AddPathReference(path))
		{
			return;
		}
		ushort instance = netManager.m_nodes.m_buffer[stop].m_targetCitizens;
		int count = 0;
		while (instance != 0 && data.m_transferSize < m_passengerCapacity && ++count < 65536)
		{
			ushort next = citizenManager.m_instances.m_buffer[instance].m_nextTargetInstance;
			if ((citizenManager.m_instances.m_buffer[instance].m_flags & CitizenInstance.Flags.WaitingTransport) != CitizenInstance.Flags.None)
			{
				uint citizen = citizenManager.m_instances.m_buffer[instance].m_citizen;
				if (citizen != 0)
				{
					Singleton<TransportManager>.instance.m_lines.m_buffer[data.m_transportLine].AddPassenger(ref citizenManager.m_citizens.m_buffer[citizen]);
				}
				citizenManager.ReleaseCitizenInstance(instance);
			}
			instance = next;
		}
		PathUnit.Position first;
		pathManager.m_pathUnits.m_buffer[path].GetPosition(0, out first);
		data.m_path = path;
		data.m_pathPositionIndex = 0;
		data.m_lastPathOffset = first.m_offset;
		data.m_targetBuilding = netManager.m_segments.m_buffer[segment].m_endNode;
	}
}
