using System;
using ColossalFramework;
using UnityEngine;

// A building that grows on zoned land: it stands on its zone cells instead of clearing them. Its
// homes or workplaces come with it as citizen units; free workplaces are offered to the city's
// job seekers, and the figures go into its district's data.
public class PrivateBuildingAI : CommonBuildingAI
{
	public override bool ClearOccupiedZoning()
	{
		return false;
	}

	// Households the lot holds at the building's level; each level adds as many as the first.
	public virtual int CalculateHomeCount(ref Building data)
	{
		return 0;
	}

	// Jobs the lot holds at the building's level, two a cell at the first.
	public virtual int CalculateWorkplaceCount(ref Building data)
	{
		return data.Width * data.Length * (data.m_level + 1) * 2;
	}

	public override void CreateBuilding(ushort buildingID, ref Building data)
	{
		base.CreateBuilding(buildingID, ref data);
		EnsureCitizenUnits(buildingID, ref data, CalculateHomeCount(ref data), CalculateWorkplaceCount(ref data), 0, 0);
	}

	public override void BuildingLoaded(ushort buildingID, ref Building data, uint version)
	{
		base.BuildingLoaded(buildingID, ref data, version);
		EnsureCitizenUnits(buildingID, ref data, CalculateHomeCount(ref data), CalculateWorkplaceCount(ref data), 0, 0);
	}

	// The district figures of the building's kind of zone.
	protected ref DistrictPrivateData GetDistrictData(byte district)
	{
		District[] districts = Singleton<DistrictManager>.instance.m_districts.m_buffer;
		switch (m_info.m_class.m_service)
		{
		case ItemClass.Service.Residential:
			return ref districts[district].m_residentialData;
		case ItemClass.Service.Commercial:
			return ref districts[district].m_commercialData;
		case ItemClass.Service.Office:
			return ref districts[district].m_officeData;
		default:
			return ref districts[district].m_industrialData;
		}
	}

	protected override void SimulationStepActive(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		base.SimulationStepActive(buildingID, ref buildingData, ref frameData);
		// Each home or workplace draws a unit of electricity and water and puts out a unit of
		// sewage, garbage and mail a step; a lack shows as the building's problem.
		int workPlaceCount = CalculateWorkplaceCount(ref buildingData);
		int homeOrWorkCount = CalculateHomeCount(ref buildingData) + workPlaceCount;
		int electricityConsumption = homeOrWorkCount;
		int heatingConsumption = electricityConsumption;
		int waterConsumption = homeOrWorkCount;
		int sewageAccumulation = homeOrWorkCount;
		int garbageAccumulation = homeOrWorkCount;
		int mailAccumulation = homeOrWorkCount;
		byte district = Singleton<DistrictManager>.instance.GetDistrict(buildingData.m_position);
		ref District area = ref Singleton<DistrictManager>.instance.m_districts.m_buffer[district];
		HandleCommonConsumption(buildingID, ref buildingData, ref frameData, ref electricityConsumption, ref heatingConsumption, ref waterConsumption, ref sewageAccumulation, ref garbageAccumulation, ref mailAccumulation, (homeOrWorkCount + 1) * 50, area.m_servicePolicies);
		// What it used goes into the district's figures of its kind of zone, which the info views add up.
		ItemClass.Service service = m_info.m_class.m_service;
		ref DistrictConsumptionData consumption = ref (service == ItemClass.Service.Residential) ? ref area.m_residentialConsumption : ref (service == ItemClass.Service.Commercial) ? ref area.m_commercialConsumption : ref (service == ItemClass.Service.Office) ? ref area.m_officeConsumption : ref area.m_industrialConsumption;
		consumption.m_tempElectricityConsumption += (uint)electricityConsumption;
		consumption.m_tempHeatingConsumption += (uint)heatingConsumption;
		consumption.m_tempWaterConsumption += (uint)waterConsumption;
		consumption.m_tempSewageAccumulation += (uint)sewageAccumulation;
		consumption.m_tempGarbageAccumulation += (uint)garbageAccumulation;
		if (workPlaceCount == 0)
		{
			return;
		}
		Citizen.BehaviourData behaviour = default(Citizen.BehaviourData);
		int aliveWorkerCount = 0;
		int totalWorkerCount = 0;
		GetWorkBehaviour(buildingID, ref buildingData, ref behaviour, ref aliveWorkerCount, ref totalWorkerCount);
		int free = Mathf.Max(0, workPlaceCount - totalWorkerCount);
		if (free != 0)
		{
			// Any job seeker (priority 0) may take a free place.
			TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
			offer.Priority = 2;
			offer.Building = buildingID;
			offer.Position = buildingData.m_position;
			offer.Amount = free;
			Singleton<TransferManager>.instance.AddIncomingOffer(TransferManager.TransferReason.Worker0, offer);
		}
		ref DistrictPrivateData districtData = ref GetDistrictData(district);
		districtData.m_tempHomeOrWorkCount += (uint)workPlaceCount;
		districtData.m_tempAliveCount += (uint)aliveWorkerCount;
		districtData.m_tempEmptyCount += (uint)free;
		districtData.m_tempBuildingCount++;
	}
}
