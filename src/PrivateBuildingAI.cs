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
		int workPlaceCount = CalculateWorkplaceCount(ref buildingData);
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
		ref DistrictPrivateData districtData = ref GetDistrictData(Singleton<DistrictManager>.instance.GetDistrict(buildingData.m_position));
		districtData.m_tempHomeOrWorkCount += (uint)workPlaceCount;
		districtData.m_tempAliveCount += (uint)aliveWorkerCount;
		districtData.m_tempEmptyCount += (uint)free;
		districtData.m_tempBuildingCount++;
	}
}
