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
		if (target.Building != 0 && target.Building == citizen.m_visitBuilding && citizen.CurrentLocation == Citizen.Location.Visit)
		{
			return Locale.Get("CITIZEN_STATUS_VISITING");
		}
		return status;
	}

	// A leisure offer (a park's place) taken by a resident at home: it takes the place as a visitor
	// and comes out of its home's door to go there.
	public override void StartTransfer(uint citizenID, ref Citizen data, TransferManager.TransferReason reason, TransferManager.TransferOffer offer)
	{
		bool leisure = reason == TransferManager.TransferReason.Entertainment || reason == TransferManager.TransferReason.EntertainmentB || reason == TransferManager.TransferReason.EntertainmentC || reason == TransferManager.TransferReason.EntertainmentD;
		if (!leisure || data.CurrentLocation != Citizen.Location.Home || data.m_instance != 0)
		{
			base.StartTransfer(citizenID, ref data, reason, offer);
			return;
		}
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		ushort instance;
		data.SetVisitplace(citizenID, offer.Building);
		if (data.m_visitBuilding == 0 || !citizenManager.CreateCitizenInstance(out instance, ref simulationManager.m_randomizer, m_info, citizenID))
		{
			return;
		}
		ushort home = data.m_homeBuilding;
		Vector3 position;
		Vector3 target;
		buildingManager.m_buildings.m_buffer[home].Info.m_buildingAI.CalculateSpawnPosition(home, ref buildingManager.m_buildings.m_buffer[home], ref simulationManager.m_randomizer, m_info, out position, out target);
		citizenManager.m_instances.m_buffer[instance].SetLastFrameData(new CitizenInstance.Frame { m_position = position, m_rotation = Quaternion.identity });
		data.CurrentLocation = Citizen.Location.Moving;
		SetSource(instance, ref citizenManager.m_instances.m_buffer[instance], home);
		SetTarget(instance, ref citizenManager.m_instances.m_buffer[instance], data.m_visitBuilding);
	}

	// At the building it visits the resident stays a while as a visitor there, then heads home; at
	// home it goes in.
	protected override bool ArriveAtTarget(ushort instanceID, ref CitizenInstance citizenData)
	{
		ref Citizen citizen = ref Singleton<CitizenManager>.instance.m_citizens.m_buffer[citizenData.m_citizen];
		ushort target = citizenData.m_targetBuilding;
		if ((citizenData.m_flags & CitizenInstance.Flags.TargetIsNode) != CitizenInstance.Flags.None || target == 0 || (target != citizen.m_visitBuilding && target != citizen.m_homeBuilding))
		{
			return base.ArriveAtTarget(instanceID, ref citizenData);
		}
		if (target == citizen.m_homeBuilding)
		{
			citizen.CurrentLocation = Citizen.Location.Home;
			return true;
		}
		citizen.CurrentLocation = Citizen.Location.Visit;
		// A visit lasts 64 steps of the instance (1024 frames).
		if (++citizenData.m_waitCounter < 64)
		{
			return false;
		}
		citizen.SetVisitplace(citizenData.m_citizen, 0);
		citizen.CurrentLocation = Citizen.Location.Moving;
		SetSource(instanceID, ref citizenData, target);
		SetTarget(instanceID, ref citizenData, citizen.m_homeBuilding);
		return false;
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
