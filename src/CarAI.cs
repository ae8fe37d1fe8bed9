using System;
using ColossalFramework;
using UnityEngine;

// A road vehicle: it finds its way over the car lanes to the road at its target building.
public class CarAI : VehicleAI
{
	public override void SetTarget(ushort vehicleID, ref Vehicle data, ushort targetBuilding)
	{
		base.SetTarget(vehicleID, ref data, targetBuilding);
		if (targetBuilding != 0)
		{
			StartPathFind(vehicleID, ref data);
		}
	}

	// Asks for the way from where the vehicle is to the lane nearest to its target building; false
	// when no lane is near either end or no path unit is free.
	protected virtual bool StartPathFind(ushort vehicleID, ref Vehicle data)
	{
		Vector3 startPos = data.GetLastFramePosition();
		Vector3 endPos = Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_targetBuilding].m_position;
		PathUnit.Position startPosA;
		PathUnit.Position startPosB;
		PathUnit.Position endPosA;
		PathUnit.Position endPosB;
		float distanceA;
		float distanceB;
		uint path;
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		if (!PathManager.FindPathPosition(startPos, ItemClass.Service.Road, NetInfo.LaneType.Vehicle, m_info.m_vehicleType, false, false, 32f, out startPosA, out startPosB, out distanceA, out distanceB) || !PathManager.FindPathPosition(endPos, ItemClass.Service.Road, NetInfo.LaneType.Vehicle, m_info.m_vehicleType, false, false, 32f, out endPosA, out endPosB, out distanceA, out distanceB) || !Singleton<PathManager>.instance.CreatePath(out path, ref simulation.m_randomizer, simulation.m_currentBuildIndex, startPosA, startPosB, endPosA, endPosB, NetInfo.LaneType.Vehicle, m_info.m_vehicleType, 0f))
		{
			return false;
		}
		if (data.m_path != 0)
		{
			Singleton<PathManager>.instance.ReleasePath(data.m_path);
		}
		data.m_path = path;
		data.m_pathPositionIndex = 0;
		data.m_lastPathOffset = startPosA.m_offset;
		return true;
	}
}
