using System;
using ColossalFramework;
using UnityEngine;

// Homes on residential zones. Households move in as the residential demand allows, their adults
// look for work, and the building levels up once its residents' education and the land value
// earn it.
public class ResidentialBuildingAI : PrivateBuildingAI
{
	public override int CalculateHomeCount(ref Building data)
	{
		return data.Width * data.Length * (data.m_level + 1);
	}

	public override int CalculateWorkplaceCount(ref Building data)
	{
		return 0;
	}

	protected override void SimulationStepActive(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		base.SimulationStepActive(buildingID, ref buildingData, ref frameData);
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		int households = 0;
		int residents = 0;
		int education = 0;
		int jobSeekers = 0;
		uint emptyHome = 0u;
		uint unit = buildingData.m_citizenUnits;
		int guard = 0;
		while (unit != 0)
		{
			if ((citizenManager.m_units.m_buffer[unit].m_flags & CitizenUnit.Flags.Home) != CitizenUnit.Flags.None)
			{
				int members = 0;
				for (int i = 0; i < CitizenUnit.CITIZEN_COUNT; i++)
				{
					uint citizen = citizenManager.m_units.m_buffer[unit].GetCitizen(i);
					if (citizen != 0 && !citizenManager.m_citizens.m_buffer[citizen].Dead)
					{
						members++;
						education += (int)citizenManager.m_citizens.m_buffer[citizen].EducationLevel;
						if (citizenManager.m_citizens.m_buffer[citizen].m_workBuilding == 0)
						{
							jobSeekers++;
						}
						// Now and then a resident at home asks for leisure, of one of the kinds the parks
						// offer; a park's offer of that kind sends it there.
						if (citizenManager.m_citizens.m_buffer[citizen].CurrentLocation == Citizen.Location.Home && Singleton<SimulationManager>.instance.m_randomizer.Int32(8u) == 0)
						{
							TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
							offer.Active = true;
							offer.Citizen = citizen;
							offer.Position = buildingData.m_position;
							offer.Amount = 1;
							int kind = Singleton<SimulationManager>.instance.m_randomizer.Int32(4u);
							Singleton<TransferManager>.instance.AddIncomingOffer((kind == 0) ? TransferManager.TransferReason.Entertainment : (TransferManager.TransferReason.EntertainmentB + kind - 1), offer);
						}
					}
				}
				if (members != 0)
				{
					households++;
					residents += members;
				}
				else if (emptyHome == 0)
				{
					emptyHome = unit;
				}
			}
			unit = citizenManager.m_units.m_buffer[unit].m_nextUnit;
			if (++guard > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		// A household of two adults moves into an empty home as often as the demand (in percent) says.
		if (emptyHome != 0 && Singleton<SimulationManager>.instance.m_randomizer.Int32(100u) < Singleton<ZoneManager>.instance.m_actualResidentialDemand)
		{
			int family = Singleton<SimulationManager>.instance.m_randomizer.Int32(256u);
			for (int j = 0; j < 2; j++)
			{
				uint citizen;
				if (citizenManager.CreateCitizen(out citizen, Citizen.AGE_LIMIT_YOUNG, family, ref Singleton<SimulationManager>.instance.m_randomizer))
				{
					citizenManager.m_citizens.m_buffer[citizen].m_homeBuilding = buildingID;
					citizenManager.m_citizens.m_buffer[citizen].AddToUnit(citizen, ref citizenManager.m_units.m_buffer[emptyHome]);
				}
			}
		}
		if (jobSeekers != 0)
		{
			// The seekers go to the work they find (the active side of the transfer).
			TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
			offer.Active = true;
			offer.Building = buildingID;
			offer.Position = buildingData.m_position;
			offer.Amount = jobSeekers;
			Singleton<TransferManager>.instance.AddOutgoingOffer(TransferManager.TransferReason.Worker0, offer);
		}
		int homeCount = CalculateHomeCount(ref buildingData);
		byte district = Singleton<DistrictManager>.instance.GetDistrict(buildingData.m_position);
		ref DistrictPrivateData districtData = ref GetDistrictData(district);
		districtData.m_tempHomeOrWorkCount += (uint)homeCount;
		districtData.m_tempAliveCount += (uint)households;
		districtData.m_tempEmptyCount += (uint)Mathf.Max(0, homeCount - households);
		districtData.m_tempBuildingCount++;
		Singleton<DistrictManager>.instance.m_districts.m_buffer[district].m_populationData.m_tempCount += (uint)residents;
		// Each level asks a fifth more of the residents' education (percent of three schools) and
		// of the land value; both earn the next level once they reach it.
		int averageEducation = (residents != 0) ? education * 100 / (residents * 3) : 0;
		int landValue;
		Singleton<ImmaterialResourceManager>.instance.CheckLocalResource(ImmaterialResourceManager.Resource.LandValue, buildingData.m_position, out landValue);
		int needed = (buildingData.m_level + 1) * 20;
		int educationProgress = Mathf.Clamp(averageEducation * 15 / needed, 0, 15);
		int landValueProgress = Mathf.Clamp(landValue * 15 / needed, 0, 15);
		bool landValueTooLow = landValue < buildingData.m_level * 20;
		ItemClass.Level level = (ItemClass.Level)buildingData.m_level;
		ItemClass.Level targetLevel = (educationProgress == 15 && landValueProgress == 15 && level < ItemClass.Level.Level5) ? level + 1 : level;
		Singleton<BuildingManager>.instance.m_LevelUpWrapper.OnCalculateResidentialLevelUp(ref targetLevel, ref educationProgress, ref landValueProgress, ref landValueTooLow, averageEducation, landValue, buildingID, m_info.m_class.m_service, m_info.m_class.m_subService, level);
		if (targetLevel > level)
		{
			LevelUp(buildingID, ref buildingData, targetLevel);
		}
	}

	// The offer of the home's job seekers goes with the home.
	public override void ReleaseBuilding(ushort buildingID, ref Building data)
	{
		TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
		offer.Building = buildingID;
		Singleton<TransferManager>.instance.RemoveOutgoingOffer(TransferManager.TransferReason.Worker0, offer);
		base.ReleaseBuilding(buildingID, ref data);
	}

	// A workplace matched with the job seekers of the homes: as many as were matched take its free
	// places.
	public override void StartTransfer(ushort buildingID, ref Building data, TransferManager.TransferReason material, TransferManager.TransferOffer offer)
	{
		if (material != TransferManager.TransferReason.Worker0)
		{
			base.StartTransfer(buildingID, ref data, material, offer);
			return;
		}
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		uint work = Singleton<BuildingManager>.instance.m_buildings.m_buffer[offer.Building].m_citizenUnits;
		int amount = offer.Amount;
		uint unit = data.m_citizenUnits;
		int guard = 0;
		while (unit != 0 && work != 0 && amount != 0)
		{
			for (int i = 0; i < CitizenUnit.CITIZEN_COUNT && work != 0 && amount != 0; i++)
			{
				uint citizen = citizenManager.m_units.m_buffer[unit].GetCitizen(i);
				if (citizen == 0 || citizenManager.m_citizens.m_buffer[citizen].m_workBuilding != 0 || (citizenManager.m_units.m_buffer[unit].m_flags & CitizenUnit.Flags.Home) == CitizenUnit.Flags.None)
				{
					continue;
				}
				// The first work unit of the workplace with room takes the worker.
				while (work != 0 && ((citizenManager.m_units.m_buffer[work].m_flags & CitizenUnit.Flags.Work) == CitizenUnit.Flags.None || !citizenManager.m_citizens.m_buffer[citizen].AddToUnit(citizen, ref citizenManager.m_units.m_buffer[work])))
				{
					work = citizenManager.m_units.m_buffer[work].m_nextUnit;
				}
				if (work != 0)
				{
					citizenManager.m_citizens.m_buffer[citizen].m_workBuilding = offer.Building;
					amount--;
				}
			}
			unit = citizenManager.m_units.m_buffer[unit].m_nextUnit;
			if (++guard > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	// Replaces the building with a prefab of the target level that fits the same lot, zone and
	// district style; nothing changes when no such prefab is loaded. The homes of the new level
	// come with it.
	public void LevelUp(ushort buildingID, ref Building data, ItemClass.Level targetLevel)
	{
		DistrictManager districtManager = Singleton<DistrictManager>.instance;
		byte district = districtManager.GetDistrict(data.m_position);
		ushort style = districtManager.m_districts.m_buffer[district].m_Style;
		BuildingInfo info = Singleton<BuildingManager>.instance.GetRandomBuildingInfo(ref Singleton<SimulationManager>.instance.m_randomizer, m_info.m_class.m_service, m_info.m_class.m_subService, targetLevel, data.Width, data.Length, m_info.m_zoningMode, style);
		if ((object)info == null)
		{
			return;
		}
		data.m_level = (byte)targetLevel;
		data.m_levelUpProgress = 0;
		data.m_flags |= Building.Flags.Upgrading;
		data.Info = info;
		EnsureCitizenUnits(buildingID, ref data, CalculateHomeCount(ref data), 0, 0, 0);
		Singleton<BuildingManager>.instance.UpdateBuildingRenderer(buildingID, true);
		Singleton<BuildingManager>.instance.UpdateBuildingColors(buildingID);
	}
}
