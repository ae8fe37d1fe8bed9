using System;
using ColossalFramework;
using UnityEngine;

// A trailer towed behind a car; it has no will of its own and reports what its leading vehicle
// is doing.
public class CarTrailerAI : VehicleAI
{
	public override string GetLocalizedStatus(ushort vehicleID, ref Vehicle data, out InstanceID target)
	{
		ushort leader = data.m_leadingVehicle;
		if (leader != 0)
		{
			Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
			return vehicles[leader].Info.m_vehicleAI.GetLocalizedStatus(leader, ref vehicles[leader], out target);
		}
		return base.GetLocalizedStatus(vehicleID, ref data, out target);
	}
}
