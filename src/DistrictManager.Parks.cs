/*
 * Manages park and industry areas within districts. The Check* methods re-evaluate one building
 * against the area that contains its position: they set or clear warning problems, or ask the
 * building manager for a new road check. SetParkTypeLevel and RefreshHiddenPolicies keep
 * milestones and the city-wide advertisement event policies in step with each park's type and
 * level. AddParkBuilding and RemoveParkBuilding keep m_parkBuildingCount, which counts buildings
 * per park and prefab and distinct prefabs per park and type. The remaining methods handle
 * loading, naming, expense totals and policy queries, and forward interface calls.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.PlatformServices;
using ColossalFramework.Threading;
using UnityEngine;

public partial class DistrictManager : SimulationManagerBase<DistrictManager, DistrictProperties>, ISimulationManager, IRenderableManager
{
	public partial class Data : IDataContainer
	{
		private Dictionary<int, string> m_TempStyleMap;

		public Data()
		{
		}
	}

	private void CheckParkGate(ushort buildingID, ref Building buildingData, DistrictPark.ParkType type, bool isMainGate, ref bool namesUpdated)
	{
		// Only buildings that are Created and not Deleted are evaluated; any other flag state
		// returns with no change to problems or notifications.
		if ((buildingData.m_flags & (Building.Flags.Created | Building.Flags.Deleted)) != Building.Flags.Created)
		{
			return;
		}
		byte park = GetPark(buildingData.m_position);
		ushort mainGate = 0;
		// A gate of a park type only counts inside a park area, and an industry gate only inside
		// an industry area. On a mismatch the building is treated as standing outside any area.
		if (park != 0 && DistrictPark.IsParkType(type) != m_parks.m_buffer[park].IsPark)
		{
			park = 0;
		}
		if (park != 0)
		{
			mainGate = m_parks.m_buffer[park].m_mainGate;
			if (isMainGate)
			{
				// The first main gate in a park claims the slot, and the gate that already holds
				// it keeps it. A second main gate in the same park is treated as having no park,
				// so it gets the NoPark warning below.
				if (mainGate == 0 || mainGate == buildingID)
				{
					mainGate = buildingID;
					// namesUpdated is raised when the park's main-gate slot goes from empty to
					// filled. Park names are generated from the park type, so a change of type
					// raises it too.
					if ((m_parks.m_buffer[park].m_mainGate != 0) != (buildingID != 0))
					{
						namesUpdated = true;
					}
					m_parks.m_buffer[park].m_mainGate = buildingID;
					if (m_parks.m_buffer[park].m_parkType != type)
					{
						namesUpdated = true;
						// The park takes its type from its main gate and keeps its current level.
						SetParkTypeLevel(park, type, m_parks.m_buffer[park].m_parkLevel);
					}
				}
				else if (mainGate != buildingID)
				{
					park = 0;
				}
			}
		}
		Notification.Problem problems = buildingData.m_problems;
		// Park-type gates report NoPark or NoMainGate, and each branch clears the other one.
		// Industry gates report only NotInIndustryArea.
		if (DistrictPark.IsParkType(type))
		{
			if (park != 0 && mainGate != 0)
			{
				buildingData.m_problems = Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.NoPark | Notification.Problem.NoMainGate);
			}
			else if (park != 0)
			{
				buildingData.m_problems = Notification.AddProblems(Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.NoPark), Notification.Problem.NoMainGate);
			}
			else
			{
				buildingData.m_problems = Notification.AddProblems(Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.NoMainGate), Notification.Problem.NoPark);
			}
		}
		else if (park != 0)
		{
			buildingData.m_problems = Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.NotInIndustryArea);
		}
		else
		{
			buildingData.m_problems = Notification.AddProblems(buildingData.m_problems, Notification.Problem.NotInIndustryArea);
		}
		// The building manager is only notified when the problem set changed, and it receives both
		// the old and the new set.
		if (buildingData.m_problems != problems)
		{
			Singleton<BuildingManager>.instance.UpdateNotifications(buildingID, problems, buildingData.m_problems);
		}
	}

	private void CheckParkBuilding(ushort buildingID, ref Building buildingData)
	{
		byte park = GetPark(buildingData.m_position);
		// Only park areas count here. A building inside an industry area is treated as outside any
		// park.
		if (park != 0 && !m_parks.m_buffer[park].IsPark)
		{
			park = 0;
		}
		// A road check is requested only where the connection state may be stale. With no road,
		// that happens only inside a park. With no path, it happens outside a park or when the
		// park has a gate to connect through. When connected, it happens when there is no gate,
		// either outside a park or in a gateless park.
		if ((buildingData.m_problems & Notification.Problem.RoadNotConnected) != Notification.Problem.None)
		{
			if (park != 0)
			{
				Singleton<BuildingManager>.instance.RoadCheckNeeded(buildingID);
			}
		}
		else if ((buildingData.m_problems & Notification.Problem.PathNotConnected) != Notification.Problem.None)
		{
			ushort connectBuilding = 0;
			if (park != 0)
			{
				// A random gate is preferred as the connection target, and the main gate is the
				// fallback. A value of 0 means the park has no gate to connect through.
				connectBuilding = m_parks.m_buffer[park].m_randomGate;
				if (connectBuilding == 0)
				{
					connectBuilding = m_parks.m_buffer[park].m_mainGate;
				}
			}
			if (park == 0 || connectBuilding != 0)
			{
				Singleton<BuildingManager>.instance.RoadCheckNeeded(buildingID);
			}
		}
		else
		{
			ushort connectBuilding2 = 0;
			if (park != 0)
			{
				connectBuilding2 = m_parks.m_buffer[park].m_randomGate;
				if (connectBuilding2 == 0)
				{
					connectBuilding2 = m_parks.m_buffer[park].m_mainGate;
				}
			}
			if (connectBuilding2 == 0)
			{
				Singleton<BuildingManager>.instance.RoadCheckNeeded(buildingID);
			}
		}
	}

	private void CheckIndustryBuilding(ushort buildingID, ref Building buildingData, DistrictPark.ParkType type)
	{
		byte park = GetPark(buildingData.m_position);
		if (park != 0 && !m_parks.m_buffer[park].IsIndustry)
		{
			park = 0;
		}
		Notification.Problem problems = buildingData.m_problems;
		// WrongAreaType is set only inside an industry area of a different type. Buildings whose
		// own type is the generic Industry fit any industry area. Outside an area the warning is
		// cleared.
		if (park != 0 && type != DistrictPark.ParkType.Industry && type != m_parks.m_buffer[park].m_parkType)
		{
			buildingData.m_problems = Notification.AddProblems(buildingData.m_problems, Notification.Problem.WrongAreaType);
		}
		else
		{
			buildingData.m_problems = Notification.RemoveProblems(buildingData.m_problems, Notification.Problem.WrongAreaType);
		}
		if (buildingData.m_problems != problems)
		{
			Singleton<BuildingManager>.instance.UpdateNotifications(buildingID, problems, buildingData.m_problems);
		}
	}

	public void SetParkTypeLevel(byte park, DistrictPark.ParkType newType, DistrictPark.ParkLevel newLevel)
	{
		DistrictPark.ParkType parkType = m_parks.m_buffer[park].m_parkType;
		DistrictPark.ParkLevel parkLevel = m_parks.m_buffer[park].m_parkLevel;
		// A park with no main gate has its visitor, ticket and production statistics zeroed, even
		// if type and level stay the same.
		if (m_parks.m_buffer[park].m_mainGate == 0)
		{
			m_parks.m_buffer[park].m_tempResidentCount = 0;
			m_parks.m_buffer[park].m_finalResidentCount = 0;
			m_parks.m_buffer[park].m_tempTouristCount = 0;
			m_parks.m_buffer[park].m_finalTouristCount = 0;
			m_parks.m_buffer[park].m_totalVisitorCount = 0u;
			m_parks.m_buffer[park].m_lastVisitorCount = 0u;
			m_parks.m_buffer[park].m_tempTicketIncome = 0u;
			m_parks.m_buffer[park].m_finalTicketIncome = 0u;
			m_parks.m_buffer[park].m_totalProductionAmount = 0uL;
		}
		if (parkType != newType || parkLevel != newLevel)
		{
			if (m_properties != null)
			{
				// Milestones are indexed as type * 6 + level; for example, type 2 at level 3 reads
				// slot 15. The old pair is relocked before the new pair is unlocked, so only the
				// current combination stays unlocked.
				ManualMilestone manualMilestone = m_properties.m_parkProperties.m_parkLevelMilestones[(byte)parkType * 6 + (byte)parkLevel];
				if (manualMilestone != null)
				{
					manualMilestone.Relock();
				}
			}
			m_parks.m_buffer[park].m_parkType = newType;
			m_parks.m_buffer[park].m_parkLevel = newLevel;
			if (m_properties != null)
			{
				ManualMilestone manualMilestone2 = m_properties.m_parkProperties.m_parkLevelMilestones[(byte)newType * 6 + (byte)newLevel];
				if (manualMilestone2 != null)
				{
					manualMilestone2.Unlock();
				}
			}
			// A park's type decides which advertisement event it feeds, so a type change can alter
			// the city-wide ad policies.
			RefreshHiddenPolicies();
		}
	}

	public void RefreshHiddenPolicies()
	{
		DistrictPolicies.Event @event = DistrictPolicies.Event.None;
		// Builds the set of ad events that at least one created park with the ParkAdvertisement
		// policy calls for, with one bit per park type.
		for (int i = 0; i < 128; i++)
		{
			if ((m_parks.m_buffer[i].m_flags & DistrictPark.Flags.Created) != DistrictPark.Flags.None && (m_parks.m_buffer[i].m_parkPolicies & DistrictPolicies.Park.ParkAdvertisement) != DistrictPolicies.Park.None)
			{
				switch (m_parks.m_buffer[i].m_parkType)
				{
				case DistrictPark.ParkType.Generic:
					@event |= DistrictPolicies.Event.CityParkAd;
					break;
				case DistrictPark.ParkType.AmusementPark:
					@event |= DistrictPolicies.Event.AmusementParkAd;
					break;
				case DistrictPark.ParkType.NatureReserve:
					@event |= DistrictPolicies.Event.NatureReserveAd;
					break;
				case DistrictPark.ParkType.Zoo:
					@event |= DistrictPolicies.Event.ZooAd;
					break;
				}
			}
		}
		// District 0 carries the city-wide event policies. Only the four ad bits are compared, and
		// nothing changes while they already match.
		if (@event != (m_districts.m_buffer[0].m_eventPolicies & (DistrictPolicies.Event.CityParkAd | DistrictPolicies.Event.AmusementParkAd | DistrictPolicies.Event.NatureReserveAd | DistrictPolicies.Event.ZooAd)))
		{
			// Walks the first nine event bits and skips every bit that is not an ad flag. For ad
			// flags it sets policies that are newly needed and unsets those no park needs any
			// more.
			for (int j = 0; j < 9; j++)
			{
				DistrictPolicies.Event event2 = (DistrictPolicies.Event)(1 << j);
				if ((event2 & (DistrictPolicies.Event.CityParkAd | DistrictPolicies.Event.AmusementParkAd | DistrictPolicies.Event.NatureReserveAd | DistrictPolicies.Event.ZooAd)) == 0)
				{
					continue;
				}
				if ((@event & event2) != DistrictPolicies.Event.None && (m_districts.m_buffer[0].m_eventPolicies & event2) == DistrictPolicies.Event.None)
				{
					// The policy id puts group 5 in the bits above 5 and the bit index j in the
					// low five bits. With j = 2 the id is 162, and 162 >> 5 = 5 in IsPolicyLoaded.
					SetCityPolicy((DistrictPolicies.Policies)(5 * 32 + j));
				}
				else if ((@event & event2) == DistrictPolicies.Event.None && (m_districts.m_buffer[0].m_eventPolicies & event2) != 0)
				{
					UnsetCityPolicy((DistrictPolicies.Policies)(5 * 32 + j));
				}
			}
		}
	}

	public bool AddParkBuilding(byte park, BuildingInfo info, DistrictPark.ParkType type)
	{
		if (info != null && info.m_prefabDataIndex >= 0)
		{
			// The per-prefab key places the park in bits 16 and up and the prefab index below
			// them. For park 3 and prefab 42 the key is 0x3002A.
			uint key = (uint)((int)park << 16 | info.m_prefabDataIndex);
			if (m_parkBuildingCount.TryGetValue(key, out var value))
			{
				m_parkBuildingCount[key] = value + 1;
			}
			else
			{
				m_parkBuildingCount.Add(key, 1);
				// The per-type counter is only incremented when a prefab appears in the park for
				// the first time, so it counts distinct prefabs rather than buildings. Bit 24
				// marks these keys; for park 3 and type 2 the key is 0x1030002.
				key = 0x1000000u | ((uint)park << 16) | (byte)type;
				if (m_parkBuildingCount.TryGetValue(key, out value))
				{
					m_parkBuildingCount[key] = ++value;
				}
				else
				{
					value = 1;
					m_parkBuildingCount.Add(key, value);
				}
				// The achievement fires once, when the count of distinct prefabs reaches
				// m_parkBuildingTypeCount for the type. It is not awarded when achievements
				// are disabled for this save.
				if (value == m_parkBuildingTypeCount[(int)(byte)type] && Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True)
				{
					string achievementName = null;
					switch (type)
					{
					case DistrictPark.ParkType.Zoo:
						achievementName = "Z00";
						break;
					case DistrictPark.ParkType.AmusementPark:
						achievementName = "CoasterTycoon";
						break;
					case DistrictPark.ParkType.NatureReserve:
						achievementName = "Naturally";
						break;
					}
					if (achievementName != null)
					{
						// The unlock is dispatched through ThreadHelper.dispatcher instead of
						// being called directly. The achieved check avoids unlocking twice.
						ThreadHelper.dispatcher.Dispatch(delegate
						{
							if (!PlatformService.achievements[achievementName].achieved)
							{
								PlatformService.achievements[achievementName].Unlock();
							}
						});
					}
				}
			}
			// Returns true for every building with a valid prefab index, whether or not a counter
			// changed.
			return true;
		}
		return false;
	}

	public bool RemoveParkBuilding(byte park, BuildingInfo info, DistrictPark.ParkType type)
	{
		if (info != null && info.m_prefabDataIndex >= 0)
		{
			// Mirrors AddParkBuilding. The per-type counter drops only when the last building of a
			// prefab leaves the park, and a key is removed once its count would reach 0.
			uint key = (uint)((int)park << 16 | info.m_prefabDataIndex);
			if (m_parkBuildingCount.TryGetValue(key, out var value))
			{
				if (value > 1)
				{
					m_parkBuildingCount[key] = value - 1;
				}
				else
				{
					m_parkBuildingCount.Remove(key);
					key = 0x1000000u | ((uint)park << 16) | (byte)type;
					if (m_parkBuildingCount.TryGetValue(key, out value))
					{
						if (value > 1)
						{
							m_parkBuildingCount[key] = value - 1;
						}
						else
						{
							m_parkBuildingCount.Remove(key);
						}
					}
				}
				// Returns false when the prefab had no counter in this park, as well as for a null
				// or unindexed info.
				return true;
			}
		}
		return false;
	}

	public int GetParkBuildingCount(byte park, BuildingInfo info)
	{
		if (info != null && info.m_prefabDataIndex >= 0)
		{
			uint key = (uint)((int)park << 16 | info.m_prefabDataIndex);
			if (m_parkBuildingCount.TryGetValue(key, out var value))
			{
				return value;
			}
		}
		return 0;
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("DistrictManager.UpdateData");
		base.UpdateData(mode);
		// Each guide is created fresh when a new game or scenario is started from a map, or when a
		// scenario is updated from a map. In other modes it is created only if it is still null.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_districtsNotUsed == null)
		{
			m_districtsNotUsed = new GenericGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_policiesNotUsed == null)
		{
			m_policiesNotUsed = new GenericGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_parkAreasNotUsed == null)
		{
			m_parkAreasNotUsed = new GenericGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_parkAreaCreated == null)
		{
			m_parkAreaCreated = new GenericGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_industryAreasNotUsed == null)
		{
			m_industryAreasNotUsed = new GenericGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_industryAreaCreated == null)
		{
			m_industryAreaCreated = new GenericGuide();
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	public override void LateUpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("DistrictManager.LateUpdateData");
		base.LateUpdateData(mode);
		// Parks flagged Invalid are released after loading. Slot 0 is skipped.
		for (int i = 1; i < 128; i++)
		{
			if ((m_parks.m_buffer[i].m_flags & DistrictPark.Flags.Invalid) != DistrictPark.Flags.None)
			{
				ReleasePark((byte)i);
			}
		}
		// For data saved with a format number below 110013, each created park's type and level are
		// cleared and then reapplied. Because the stored pair is now None, SetParkTypeLevel sees a
		// change and runs the milestone unlock and the policy refresh.
		if (Singleton<SimulationManager>.instance.m_metaData.m_dataFormatVersion < 110013)
		{
			for (int j = 0; j < 128; j++)
			{
				if ((m_parks.m_buffer[j].m_flags & DistrictPark.Flags.Created) != DistrictPark.Flags.None)
				{
					DistrictPark.ParkType parkType = m_parks.m_buffer[j].m_parkType;
					DistrictPark.ParkLevel parkLevel = m_parks.m_buffer[j].m_parkLevel;
					m_parks.m_buffer[j].m_parkType = DistrictPark.ParkType.None;
					m_parks.m_buffer[j].m_parkLevel = DistrictPark.ParkLevel.None;
					SetParkTypeLevel((byte)j, parkType, parkLevel);
				}
			}
		}
		// Names are refreshed last, after released and re-typed parks have settled.
		NamesModified();
		ParkNamesModified();
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	public string GetDistrictName(int district)
	{
		// A slot with no flags returns null. Otherwise a custom name from InstanceManager is used
		// if present, and the generated name is the fallback.
		if (m_districts.m_buffer[district].m_flags != District.Flags.None)
		{
			string text = null;
			if ((m_districts.m_buffer[district].m_flags & District.Flags.CustomName) != District.Flags.None)
			{
				InstanceID id = default(InstanceID);
				id.District = (byte)district;
				text = Singleton<InstanceManager>.instance.GetName(id);
			}
			if (text == null)
			{
				text = GenerateName(district);
			}
			return text;
		}
		return null;
	}

	public string GetParkName(int park)
	{
		if (m_parks.m_buffer[park].m_flags != DistrictPark.Flags.None)
		{
			string text = null;
			if ((m_parks.m_buffer[park].m_flags & DistrictPark.Flags.CustomName) != DistrictPark.Flags.None)
			{
				InstanceID id = default(InstanceID);
				id.Park = (byte)park;
				text = Singleton<InstanceManager>.instance.GetName(id);
			}
			if (text == null)
			{
				text = GenerateParkName(park);
			}
			return text;
		}
		return null;
	}

	private string GenerateName(int district)
	{
		// The randomizer is seeded from the district's stored seed, so every call yields the same
		// name. The pattern is drawn before the name, so reordering the draws would rename
		// existing districts.
		Randomizer randomizer = new Randomizer(m_districts.m_buffer[district].m_randomSeed);
		string format = Locale.Get("DISTRICT_PATTERN", randomizer.Int32(Locale.Count("DISTRICT_PATTERN")));
		string arg = Locale.Get("DISTRICT_NAME", randomizer.Int32(Locale.Count("DISTRICT_NAME")));
		return StringUtils.SafeFormat(format, arg);
	}

	private string GenerateParkName(int park)
	{
		Randomizer randomizer = new Randomizer(m_parks.m_buffer[park].m_randomSeed);
		// The park type's enum name selects the localized pattern and area-name sets, so changing
		// a park's type changes its generated name.
		string text = m_parks.m_buffer[park].m_parkType.ToString();
		string format = Locale.Get("AREA_PATTERN", text, randomizer.Int32(Locale.Count("AREA_PATTERN", text)));
		uint num = Locale.CountUnchecked("AREA_NAME", text);
		// In about one draw in three the randomizer returns 0, and an area-specific name is used
		// if the type has any. Otherwise, or when the type has no area names, a district name is
		// used. CountUnchecked allows that count to be 0.
		string arg = ((randomizer.Int32(3u) != 0 || num == 0) ? Locale.Get("DISTRICT_NAME", randomizer.Int32(Locale.Count("DISTRICT_NAME"))) : Locale.Get("AREA_NAME", text, randomizer.Int32(num)));
		return StringUtils.SafeFormat(format, arg);
	}

	public int GetParkExpenses(int park)
	{
		BuildingManager instance = Singleton<BuildingManager>.instance;
		int num = 0;
		FastList<ushort> serviceBuildings = instance.GetServiceBuildings(ItemClass.Service.Beautification);
		ushort[] buffer = serviceBuildings.m_buffer;
		// The loop bound is clamped to the buffer length, and a null buffer gives zero iterations.
		int num2 = serviceBuildings.m_size;
		if (buffer == null)
		{
			num2 = 0;
		}
		else
		{
			num2 = Mathf.Min(num2, buffer.Length);
		}
		for (int i = 0; i < num2; i++)
		{
			ushort num3 = buffer[i];
			BuildingInfo info = instance.m_buildings.m_buffer[num3].Info;
			// Only gates and park buildings among the Beautification buildings are counted, and
			// only those whose position lies in the requested park. Their maintenance rates are
			// summed.
			if (info != null && (info.m_buildingAI is ParkGateAI || info.m_buildingAI is ParkBuildingAI) && GetPark(instance.m_buildings.m_buffer[num3].m_position) == park)
			{
				num += info.m_buildingAI.GetResourceRate(num3, ref instance.m_buildings.m_buffer[num3], EconomyManager.Resource.Maintenance);
			}
		}
		return num;
	}

	public bool IsAnyPolicyLoaded(DistrictPolicies.Types type)
	{
		switch (type)
		{
		case DistrictPolicies.Types.Specialization:
			return m_industryPoliciesLoaded != DistrictPolicies.Specialization.None;
		case DistrictPolicies.Types.Services:
			return m_servicePoliciesLoaded != DistrictPolicies.Services.None;
		case DistrictPolicies.Types.Taxation:
			return m_taxationPoliciesLoaded != DistrictPolicies.Taxation.None;
		case DistrictPolicies.Types.CityPlanning:
			return m_cityPlanningPoliciesLoaded != DistrictPolicies.CityPlanning.None;
		case DistrictPolicies.Types.Special:
			return m_specialPoliciesLoaded != DistrictPolicies.Special.None;
		case DistrictPolicies.Types.Event:
			return m_eventPoliciesLoaded != DistrictPolicies.Event.None;
		case DistrictPolicies.Types.Park:
			return m_parkPoliciesLoaded != DistrictPolicies.Park.None;
		default:
			return false;
		}
	}

	public bool IsPolicyLoaded(DistrictPolicies.Policies policy)
	{
		// The bits above 5 select the policy group. C# masks an int shift count to five bits, so 1
		// << policy uses policy % 32; policy 37 gives group 1 and bit 32.
		switch ((DistrictPolicies.Types)((int)policy >> 5))
		{
		case DistrictPolicies.Types.Specialization:
			return (m_industryPoliciesLoaded & (DistrictPolicies.Specialization)(1 << (int)policy)) != 0;
		case DistrictPolicies.Types.Services:
			return (m_servicePoliciesLoaded & (DistrictPolicies.Services)(1 << (int)policy)) != 0;
		case DistrictPolicies.Types.Taxation:
			return (m_taxationPoliciesLoaded & (DistrictPolicies.Taxation)(1 << (int)policy)) != 0;
		case DistrictPolicies.Types.CityPlanning:
			return (m_cityPlanningPoliciesLoaded & (DistrictPolicies.CityPlanning)(1 << (int)policy)) != 0;
		case DistrictPolicies.Types.Special:
			return (m_specialPoliciesLoaded & (DistrictPolicies.Special)(1 << (int)policy)) != 0;
		case DistrictPolicies.Types.Event:
			return (m_eventPoliciesLoaded & (DistrictPolicies.Event)(1 << (int)policy)) != 0;
		case DistrictPolicies.Types.Park:
			return (m_parkPoliciesLoaded & (DistrictPolicies.Park)(1 << (int)policy)) != 0;
		default:
			return false;
		}
	}

	public bool IsPolicyLoaded(DistrictPolicies.Event policy)
	{
		// These overloads test a flag value directly, and a value with several bits is true if any
		// one of them is loaded.
		if ((m_eventPoliciesLoaded & policy) == DistrictPolicies.Event.None)
		{
			return false;
		}
		return true;
	}

	public bool IsPolicyLoaded(DistrictPolicies.Park policy)
	{
		if ((m_parkPoliciesLoaded & policy) == DistrictPolicies.Park.None)
		{
			return false;
		}
		return true;
	}

	public bool IsPolicyLoaded(DistrictPolicies.Services policy)
	{
		if ((m_servicePoliciesLoaded & policy) == DistrictPolicies.Services.None)
		{
			return false;
		}
		return true;
	}

	public bool IsPolicyLoaded(DistrictPolicies.CityPlanning policy)
	{
		if ((m_cityPlanningPoliciesLoaded & policy) == DistrictPolicies.CityPlanning.None)
		{
			return false;
		}
		return true;
	}

	/// <summary>
	/// The explicit interface members forward to the manager's own methods of the same name.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	string IRenderableManager.GetName()
	{
		return GetName();
	}

	DrawCallData IRenderableManager.GetDrawCallData()
	{
		return GetDrawCallData();
	}

	void IRenderableManager.BeginRendering(RenderManager.CameraInfo cameraInfo)
	{
		BeginRendering(cameraInfo);
	}

	void IRenderableManager.EndRendering(RenderManager.CameraInfo cameraInfo)
	{
		EndRendering(cameraInfo);
	}

	void IRenderableManager.BeginOverlay(RenderManager.CameraInfo cameraInfo)
	{
		BeginOverlay(cameraInfo);
	}

	void IRenderableManager.EndOverlay(RenderManager.CameraInfo cameraInfo)
	{
		EndOverlay(cameraInfo);
	}

	void IRenderableManager.UndergroundOverlay(RenderManager.CameraInfo cameraInfo)
	{
		UndergroundOverlay(cameraInfo);
	}
}
