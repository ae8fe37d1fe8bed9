using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

// A citizen who lives in the city.
public class ResidentAI : HumanAI
{
	// Where a walking resident goes: home, to work, or elsewhere.
	public override string GetLocalizedStatus(ushort instanceID, ref CitizenInstance data, out InstanceID target)
	{
		string status = base.GetLocalizedStatus(instanceID, ref data, out target);
		Citizen citizen = Singleton<CitizenManager>.instance.m_citizens.m_buffer[data.m_citizen];
		if (target.Building != 0 && target.Building == citizen.m_homeBuilding)
		{
			return Locale.Get("CITIZEN_STATUS_GOINGHOME");
		}
		if (target.Building != 0 && target.Building == citizen.m_workBuilding)
		{
			return Locale.Get("CITIZEN_STATUS_GOINGTOWORK");
		}
		return status;
	}

	// A resident not out walking is at home, at work or visiting the building it is in.
	public override string GetLocalizedStatus(uint citizenID, ref Citizen data, out InstanceID target)
	{
		if (data.m_instance != 0)
		{
			return base.GetLocalizedStatus(citizenID, ref data, out target);
		}
		target = InstanceID.Empty;
		target.Building = data.GetBuildingByLocation();
		switch (data.CurrentLocation)
		{
		case Citizen.Location.Home:
			return Locale.Get("CITIZEN_STATUS_AT_HOME");
		case Citizen.Location.Work:
			return Locale.Get("CITIZEN_STATUS_AT_WORK");
		case Citizen.Location.Visit:
			return Locale.Get("CITIZEN_STATUS_VISITING");
		default:
			return Locale.Get("CITIZEN_STATUS_CONFUSED");
		}
	}
}
