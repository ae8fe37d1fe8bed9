/*
 * Keeps one district's policy bit sets and its period statistics, and derives the figures shown
 * for it. Two fields exist per policy group: one holds the policies set, and the other holds marks
 * that are wiped at the end of each period. SimulationStep runs per data record in a fixed order:
 * first its share is passed to district 0, then it is finalised, then it is cleared. Happiness and
 * crime rate are worked out between the finalising and the clearing. The Get methods read only
 * finalised figures, so they show the last completed period. The demand offsets read only the set
 * tax and specialization policies.
 */
using System;
using ColossalFramework;
using UnityEngine;

// One district slot. Buildings add their figures to the temp fields of their district's data during
// a period; SimulationStep (once per 256 frames) adds a district's temp figures to district 0, which
// holds the city-wide totals, and then moves temp to final.
public struct District
{
	/// <summary>
	/// Each member is its own bit, so values combine with bitwise operators; None is the empty set.
	/// </summary>
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1,
		CustomName = 2
	}

	public Flags m_flags;

	/// <summary>
	/// IsPolicySet and the demand offsets read only the fields without the Effect suffix. The
	/// Effect fields are only cleared here, at the end of SimulationStep.
	/// </summary>
	public DistrictPolicies.Specialization m_specializationPolicies;
	public DistrictPolicies.Specialization m_specializationPoliciesEffect;
	public DistrictPolicies.Services m_servicePolicies;
	public DistrictPolicies.Services m_servicePoliciesEffect;
	public DistrictPolicies.Taxation m_taxationPolicies;
	public DistrictPolicies.Taxation m_taxationPoliciesEffect;
	public DistrictPolicies.CityPlanning m_cityPlanningPolicies;
	public DistrictPolicies.CityPlanning m_cityPlanningPoliciesEffect;
	public DistrictPolicies.Special m_specialPolicies;
	public DistrictPolicies.Special m_specialPoliciesEffect;
	public DistrictPolicies.Event m_eventPolicies;
	public DistrictPolicies.Event m_eventPoliciesEffect;

	public Vector3 m_nameLocation;
	public Vector2 m_nameSize;
	public ulong m_randomSeed;
	public uint m_totalAlpha;

	// One-based index into DistrictManager.m_Styles; 0 is the default style.
	public ushort m_Style;

	/// <summary>
	/// Rounded averages over the zoned groups, set in SimulationStep. Both are 0 when those groups
	/// report no homes or workplaces.
	/// </summary>
	public byte m_finalHappiness;
	public byte m_finalCrimeRate;

	/// <summary>
	/// Every record here appears in all three lists in SimulationStep: Add, Update and Reset. A new
	/// record left out of a list would not reach district 0's totals, would not be finalised, or
	/// would keep growing from period to period.
	/// </summary>
	public DistrictPopulationData m_populationData;
	public DistrictAgeData m_childData;
	public DistrictAgeData m_teenData;
	public DistrictAgeData m_youngData;
	public DistrictAgeData m_adultData;
	public DistrictAgeData m_seniorData;
	public DistrictAgeData m_birthData;
	public DistrictAgeData m_deathData;
	public DistrictAgeData m_education1Data;
	public DistrictAgeData m_education2Data;
	public DistrictAgeData m_education3Data;
	public DistrictAgeData m_student1Data;
	public DistrictAgeData m_student2Data;
	public DistrictAgeData m_student3Data;
	public DistrictPrivateData m_residentialData;
	public DistrictPrivateData m_commercialData;
	public DistrictPrivateData m_visitorData;
	public DistrictPrivateData m_industrialData;
	public DistrictPrivateData m_officeData;
	public DistrictPrivateData m_playerData;
	public DistrictSpecializationData m_farmingData;
	public DistrictSpecializationData m_forestryData;
	public DistrictSpecializationData m_oreData;
	public DistrictSpecializationData m_oilData;
	public DistrictSpecializationData m_leisureData;
	public DistrictSpecializationData m_touristData;
	public DistrictSpecializationData m_organicData;
	public DistrictSpecializationData m_selfsufficientData;
	public DistrictSpecializationData m_hightechData;
	public DistrictEducationData m_educated0Data;
	public DistrictEducationData m_educated1Data;
	public DistrictEducationData m_educated2Data;
	public DistrictEducationData m_educated3Data;
	public DistrictProductionData m_productionData;
	public DistrictConsumptionData m_playerConsumption;
	public DistrictConsumptionData m_residentialConsumption;
	public DistrictConsumptionData m_commercialConsumption;
	public DistrictConsumptionData m_industrialConsumption;
	public DistrictConsumptionData m_officeConsumption;
	public DistrictUsageData m_usageData;
	public DistrictGroundData m_groundData;
	public DistrictResourceData m_importData;
	public DistrictResourceData m_exportData;
	public DistrictTouristData m_tourist1Data;
	public DistrictTouristData m_tourist2Data;
	public DistrictTouristData m_tourist3Data;
	public DistrictSubCultureData m_hippieData;
	public DistrictSubCultureData m_hipsterData;
	public DistrictSubCultureData m_redneckData;
	public DistrictSubCultureData m_gangstaData;

	/// <summary>
	/// A policy value packs its group into the bits above the low five and a bit index into the low
	/// five. For example, 37 gives group 37 &gt;&gt; 5 = 1 and mask 1 &lt;&lt; 5 = 32, tested
	/// against the group whose Types value is 1. None and groups with no case give false.
	/// </summary>
	public bool IsPolicySet(DistrictPolicies.Policies policy)
	{
		if (policy == DistrictPolicies.Policies.None)
		{
			return false;
		}
		// Masking with 31 keeps the shift in 0..31, so the bit fits the int that each policy field
		// is cast to.
		int mask = 1 << ((int)policy & 31);
		switch ((DistrictPolicies.Types)((int)policy >> 5))
		{
		case DistrictPolicies.Types.Specialization:
			return ((int)m_specializationPolicies & mask) != 0;
		case DistrictPolicies.Types.Services:
			return ((int)m_servicePolicies & mask) != 0;
		case DistrictPolicies.Types.Taxation:
			return ((int)m_taxationPolicies & mask) != 0;
		case DistrictPolicies.Types.CityPlanning:
			return ((int)m_cityPlanningPolicies & mask) != 0;
		case DistrictPolicies.Types.Special:
			return ((int)m_specialPolicies & mask) != 0;
		case DistrictPolicies.Types.Event:
			return ((int)m_eventPolicies & mask) != 0;
		default:
			return false;
		}
	}

	public void SimulationStep(byte districtID)
	{
		// District 0 holds the totals and so is not added to itself. Its own Update and Reset
		// still run below.
		if (districtID != 0)
		{
			// District 0 is stepped first in each cycle, so these sums are finalised there in the
			// next cycle.
			ref District city = ref Singleton<DistrictManager>.instance.m_districts.m_buffer[0];
			city.m_populationData.Add(ref m_populationData);
			city.m_childData.Add(ref m_childData);
			city.m_teenData.Add(ref m_teenData);
			city.m_youngData.Add(ref m_youngData);
			city.m_adultData.Add(ref m_adultData);
			city.m_seniorData.Add(ref m_seniorData);
			city.m_birthData.Add(ref m_birthData);
			city.m_deathData.Add(ref m_deathData);
			city.m_education1Data.Add(ref m_education1Data);
			city.m_education2Data.Add(ref m_education2Data);
			city.m_education3Data.Add(ref m_education3Data);
			city.m_student1Data.Add(ref m_student1Data);
			city.m_student2Data.Add(ref m_student2Data);
			city.m_student3Data.Add(ref m_student3Data);
			city.m_residentialData.Add(ref m_residentialData);
			city.m_commercialData.Add(ref m_commercialData);
			city.m_visitorData.Add(ref m_visitorData);
			city.m_industrialData.Add(ref m_industrialData);
			city.m_officeData.Add(ref m_officeData);
			city.m_playerData.Add(ref m_playerData);
			city.m_farmingData.Add(ref m_farmingData);
			city.m_forestryData.Add(ref m_forestryData);
			city.m_oreData.Add(ref m_oreData);
			city.m_oilData.Add(ref m_oilData);
			city.m_leisureData.Add(ref m_leisureData);
			city.m_touristData.Add(ref m_touristData);
			city.m_organicData.Add(ref m_organicData);
			city.m_selfsufficientData.Add(ref m_selfsufficientData);
			city.m_hightechData.Add(ref m_hightechData);
			city.m_educated0Data.Add(ref m_educated0Data);
			city.m_educated1Data.Add(ref m_educated1Data);
			city.m_educated2Data.Add(ref m_educated2Data);
			city.m_educated3Data.Add(ref m_educated3Data);
			city.m_productionData.Add(ref m_productionData);
			city.m_playerConsumption.Add(ref m_playerConsumption);
			city.m_residentialConsumption.Add(ref m_residentialConsumption);
			city.m_commercialConsumption.Add(ref m_commercialConsumption);
			city.m_industrialConsumption.Add(ref m_industrialConsumption);
			city.m_officeConsumption.Add(ref m_officeConsumption);
			city.m_usageData.Add(ref m_usageData);
			city.m_groundData.Add(ref m_groundData);
			city.m_importData.Add(ref m_importData);
			city.m_exportData.Add(ref m_exportData);
			city.m_tourist1Data.Add(ref m_tourist1Data);
			city.m_tourist2Data.Add(ref m_tourist2Data);
			city.m_tourist3Data.Add(ref m_tourist3Data);
			city.m_hippieData.Add(ref m_hippieData);
			city.m_hipsterData.Add(ref m_hipsterData);
			city.m_redneckData.Add(ref m_redneckData);
			city.m_gangstaData.Add(ref m_gangstaData);
		}
		// These calls come after the Add calls and before Reset, so the temp figures are still
		// present when they are copied to district 0. Reset after this point starts the next
		// period empty.
		m_populationData.Update();
		m_childData.Update();
		m_teenData.Update();
		m_youngData.Update();
		m_adultData.Update();
		m_seniorData.Update();
		m_birthData.Update();
		m_deathData.Update();
		m_education1Data.Update();
		m_education2Data.Update();
		m_education3Data.Update();
		m_student1Data.Update();
		m_student2Data.Update();
		m_student3Data.Update();
		m_residentialData.Update();
		m_commercialData.Update();
		m_visitorData.Update();
		m_industrialData.Update();
		m_officeData.Update();
		m_playerData.Update();
		m_farmingData.Update();
		m_forestryData.Update();
		m_oreData.Update();
		m_oilData.Update();
		m_leisureData.Update();
		m_touristData.Update();
		m_organicData.Update();
		m_selfsufficientData.Update();
		m_hightechData.Update();
		m_educated0Data.Update();
		m_educated1Data.Update();
		m_educated2Data.Update();
		m_educated3Data.Update();
		m_productionData.Update();
		m_playerConsumption.Update();
		m_residentialConsumption.Update();
		m_commercialConsumption.Update();
		m_industrialConsumption.Update();
		m_officeConsumption.Update();
		m_usageData.Update();
		m_groundData.Update();
		m_importData.Update();
		m_exportData.Update();
		m_tourist1Data.Update();
		m_tourist2Data.Update();
		m_tourist3Data.Update();
		m_hippieData.Update();
		m_hipsterData.Update();
		m_redneckData.Update();
		m_gangstaData.Update();
		// Happiness and crime rate are the averages of the zoned building groups, weighted by
		// their homes and workplaces.
		ulong weight = 0;
		ulong happiness = 0;
		ulong crime = 0;
		// Only the residential, commercial, industrial and office groups count. Visitor and player
		// data are left out. The calls use the final figures that Update has just set, so moving
		// them above the Update calls would average the previous period.
		AddAverage(ref m_residentialData, ref weight, ref happiness, ref crime);
		AddAverage(ref m_commercialData, ref weight, ref happiness, ref crime);
		AddAverage(ref m_industrialData, ref weight, ref happiness, ref crime);
		AddAverage(ref m_officeData, ref weight, ref happiness, ref crime);
		// Adding half the weight rounds to nearest. For example, 100 homes at happiness 80 and 50
		// workplaces at 50 give weight 150 and sum 10500, and (10500 + 75) / 150 = 70.
		m_finalHappiness = (byte)((weight != 0) ? ((happiness + (weight >> 1)) / weight) : 0);
		m_finalCrimeRate = (byte)((weight != 0) ? ((crime + (weight >> 1)) / weight) : 0);
		// Clears the temp sums so buildings can add the next period's figures.
		m_populationData.Reset();
		m_childData.Reset();
		m_teenData.Reset();
		m_youngData.Reset();
		m_adultData.Reset();
		m_seniorData.Reset();
		m_birthData.Reset();
		m_deathData.Reset();
		m_education1Data.Reset();
		m_education2Data.Reset();
		m_education3Data.Reset();
		m_student1Data.Reset();
		m_student2Data.Reset();
		m_student3Data.Reset();
		m_residentialData.Reset();
		m_commercialData.Reset();
		m_visitorData.Reset();
		m_industrialData.Reset();
		m_officeData.Reset();
		m_playerData.Reset();
		m_farmingData.Reset();
		m_forestryData.Reset();
		m_oreData.Reset();
		m_oilData.Reset();
		m_leisureData.Reset();
		m_touristData.Reset();
		m_organicData.Reset();
		m_selfsufficientData.Reset();
		m_hightechData.Reset();
		m_educated0Data.Reset();
		m_educated1Data.Reset();
		m_educated2Data.Reset();
		m_educated3Data.Reset();
		m_productionData.Reset();
		m_playerConsumption.Reset();
		m_residentialConsumption.Reset();
		m_commercialConsumption.Reset();
		m_industrialConsumption.Reset();
		m_officeConsumption.Reset();
		m_usageData.Reset();
		m_groundData.Reset();
		m_importData.Reset();
		m_exportData.Reset();
		m_tourist1Data.Reset();
		m_tourist2Data.Reset();
		m_tourist3Data.Reset();
		m_hippieData.Reset();
		m_hipsterData.Reset();
		m_redneckData.Reset();
		m_gangstaData.Reset();
		// Buildings mark the policies that took effect during a period; the marks cover one period.
		m_specializationPoliciesEffect = DistrictPolicies.Specialization.None;
		m_servicePoliciesEffect = DistrictPolicies.Services.None;
		m_taxationPoliciesEffect = DistrictPolicies.Taxation.None;
		m_cityPlanningPoliciesEffect = DistrictPolicies.CityPlanning.None;
		m_specialPoliciesEffect = DistrictPolicies.Special.None;
		m_eventPoliciesEffect = DistrictPolicies.Event.None;
	}

	/// <summary>
	/// Weights a group's final happiness and crime rate by its home or workplace count. The
	/// products are formed in ulong and collected into the caller's running sums.
	/// </summary>
	private static void AddAverage(ref DistrictPrivateData data, ref ulong weight, ref ulong happiness, ref ulong crime)
	{
		weight += data.m_finalHomeOrWorkCount;
		happiness += (ulong)data.m_finalHappiness * data.m_finalHomeOrWorkCount;
		crime += (ulong)data.m_finalCrimeRate * data.m_finalHomeOrWorkCount;
	}

	// Coverage weights each cell's land value and pollution, so the final values are averages.
	public void AddGroundData(int landValue, int pollution, int coverage)
	{
		// Stores coverage-weighted sums and the coverage total. For example, land value 40 with
		// coverage 3 adds 120 to the land sum and 3 to the coverage. A coverage of 0 adds nothing.
		m_groundData.m_tempLandvalue += (uint)(landValue * coverage);
		m_groundData.m_tempPollution += (uint)(pollution * coverage);
		m_groundData.m_tempCoverage += (uint)coverage;
	}

	/// <summary>
	/// Adds one contributor's usage to the temp sums of the current period. Nothing is final until
	/// SimulationStep runs.
	/// </summary>
	public void AddUsageData(int electricity, int heating, int water, int sewage)
	{
		m_usageData.m_tempElectricityUsage += (uint)electricity;
		m_usageData.m_tempHeatingUsage += (uint)heating;
		m_usageData.m_tempWaterUsage += (uint)water;
		m_usageData.m_tempSewageUsage += (uint)sewage;
	}

	/// <summary>
	/// These getters return the finalised figures of the last completed period, not the sums still
	/// building up.
	/// </summary>
	public int GetLandValue()
	{
		return m_groundData.m_finalLandvalue;
	}

	public int GetGroundPollution()
	{
		return m_groundData.m_finalPollution;
	}

	public int GetWaterPollution()
	{
		// Averages water pollution over the five consumption groups, weighting each by its
		// building count, and returns 0 when there are no buildings.
		int buildings = m_playerConsumption.m_finalBuildingCount + m_residentialConsumption.m_finalBuildingCount + m_commercialConsumption.m_finalBuildingCount + m_industrialConsumption.m_finalBuildingCount + m_officeConsumption.m_finalBuildingCount;
		if (buildings == 0)
		{
			return 0;
		}
		int sum = m_playerConsumption.m_finalWaterPollution * m_playerConsumption.m_finalBuildingCount + m_residentialConsumption.m_finalWaterPollution * m_residentialConsumption.m_finalBuildingCount + m_commercialConsumption.m_finalWaterPollution * m_commercialConsumption.m_finalBuildingCount + m_industrialConsumption.m_finalWaterPollution * m_industrialConsumption.m_finalBuildingCount + m_officeConsumption.m_finalWaterPollution * m_officeConsumption.m_finalBuildingCount;
		// This rounds to nearest. For example, 10 residential buildings at 20 and 5 industrial
		// buildings at 50 give sum 450 over 15 buildings, and (450 + 7) / 15 = 30.
		return (sum + (buildings >> 1)) / buildings;
	}

	public int GetElectricityCapacity()
	{
		// Capacities come from the production data, while the matching consumption getters add up
		// all five consumption groups.
		return (int)m_productionData.m_finalElectricityCapacity;
	}

	public int GetElectricityConsumption()
	{
		// Totals consumption over the player, residential, commercial, industrial and office
		// groups; visitor data has no consumption record here.
		return (int)(m_playerConsumption.m_finalElectricityConsumption + m_residentialConsumption.m_finalElectricityConsumption + m_commercialConsumption.m_finalElectricityConsumption + m_industrialConsumption.m_finalElectricityConsumption + m_officeConsumption.m_finalElectricityConsumption);
	}

	public int GetHeatingCapacity()
	{
		return (int)m_productionData.m_finalHeatingCapacity;
	}

	public int GetHeatingConsumption()
	{
		return (int)(m_playerConsumption.m_finalHeatingConsumption + m_residentialConsumption.m_finalHeatingConsumption + m_commercialConsumption.m_finalHeatingConsumption + m_industrialConsumption.m_finalHeatingConsumption + m_officeConsumption.m_finalHeatingConsumption);
	}

	public int GetWaterCapacity()
	{
		return (int)m_productionData.m_finalWaterCapacity;
	}

	public int GetWaterConsumption()
	{
		return (int)(m_playerConsumption.m_finalWaterConsumption + m_residentialConsumption.m_finalWaterConsumption + m_commercialConsumption.m_finalWaterConsumption + m_industrialConsumption.m_finalWaterConsumption + m_officeConsumption.m_finalWaterConsumption);
	}

	public int GetSewageCapacity()
	{
		return (int)m_productionData.m_finalSewageCapacity;
	}

	public int GetSewageAccumulation()
	{
		return (int)(m_playerConsumption.m_finalSewageAccumulation + m_residentialConsumption.m_finalSewageAccumulation + m_commercialConsumption.m_finalSewageAccumulation + m_industrialConsumption.m_finalSewageAccumulation + m_officeConsumption.m_finalSewageAccumulation);
	}

	public int GetWaterStorageCapacity()
	{
		return (int)m_productionData.m_finalWaterStorageCapacity;
	}

	public int GetWaterStorageAmount()
	{
		return (int)m_productionData.m_finalWaterStorageAmount;
	}

	public int GetGarbageCapacity()
	{
		return (int)m_productionData.m_finalGarbageCapacity;
	}

	public int GetGarbageAmount()
	{
		return (int)m_productionData.m_finalGarbageAmount;
	}

	public int GetIncinerationCapacity()
	{
		return (int)m_productionData.m_finalIncinerationCapacity;
	}

	public int GetGarbageAccumulation()
	{
		// Garbage accumulation is summed over the consumption groups, while the amount held and
		// the capacities come from the production data.
		return (int)(m_playerConsumption.m_finalGarbageAccumulation + m_residentialConsumption.m_finalGarbageAccumulation + m_commercialConsumption.m_finalGarbageAccumulation + m_industrialConsumption.m_finalGarbageAccumulation + m_officeConsumption.m_finalGarbageAccumulation);
	}

	public int GetHealCapacity()
	{
		return (int)m_productionData.m_finalHealCapacity;
	}

	public int GetSickCount()
	{
		// The count of sick citizens is summed over the five consumption groups, which makes it
		// comparable to GetHealCapacity.
		return (int)(m_playerConsumption.m_finalSickCount + m_residentialConsumption.m_finalSickCount + m_commercialConsumption.m_finalSickCount + m_industrialConsumption.m_finalSickCount + m_officeConsumption.m_finalSickCount);
	}

	public int GetDeadCapacity()
	{
		return (int)m_productionData.m_finalDeadCapacity;
	}

	public int GetDeadAmount()
	{
		return (int)m_productionData.m_finalDeadAmount;
	}

	public int GetCremateCapacity()
	{
		return (int)m_productionData.m_finalCremateCapacity;
	}

	public int GetDeadCount()
	{
		// The dead count is summed the same way. GetDeadAmount and the capacities read the
		// production data instead.
		return (int)(m_playerConsumption.m_finalDeadCount + m_residentialConsumption.m_finalDeadCount + m_commercialConsumption.m_finalDeadCount + m_industrialConsumption.m_finalDeadCount + m_officeConsumption.m_finalDeadCount);
	}

	public int GetCriminalCapacity()
	{
		return (int)m_productionData.m_finalCriminalCapacity;
	}

	public int GetCriminalAmount()
	{
		return (int)m_productionData.m_finalCriminalAmount;
	}

	public int GetExtraCriminals()
	{
		return (int)m_productionData.m_finalCriminalExtra;
	}

	public int GetEducation1Capacity()
	{
		return (int)m_productionData.m_finalEducation1Capacity;
	}

	public int GetEducation2Capacity()
	{
		return (int)m_productionData.m_finalEducation2Capacity;
	}

	public int GetEducation3Capacity()
	{
		return (int)m_productionData.m_finalEducation3Capacity;
	}

	// The citizens at the age of each school level.
	public int GetEducation1Need()
	{
		return (int)m_education1Data.m_finalCount;
	}

	public int GetEducation2Need()
	{
		return (int)m_education2Data.m_finalCount;
	}

	public int GetEducation3Need()
	{
		return (int)m_education3Data.m_finalCount;
	}

	// The share, in percent, of citizens who have at least the school level.
	public int GetEducation1Rate()
	{
		// Each rate counts the citizens at its level and at every higher level. That makes level 1
		// the widest share and level 3 the narrowest.
		return EducatedRate(m_educated1Data.m_finalCount + m_educated2Data.m_finalCount + m_educated3Data.m_finalCount);
	}

	public int GetEducation2Rate()
	{
		return EducatedRate(m_educated2Data.m_finalCount + m_educated3Data.m_finalCount);
	}

	public int GetEducation3Rate()
	{
		return EducatedRate(m_educated3Data.m_finalCount);
	}

	/// <summary>
	/// Divides by all four educated records, level 0 included, rounds to nearest and returns 0 when
	/// there are no citizens. For example, 3 of 8 gives (300 + 4) / 8 = 38.
	/// </summary>
	private int EducatedRate(uint educated)
	{
		uint total = m_educated0Data.m_finalCount + m_educated1Data.m_finalCount + m_educated2Data.m_finalCount + m_educated3Data.m_finalCount;
		if (total == 0)
		{
			return 0;
		}
		// The ulong widening keeps educated * 100 from wrapping in uint arithmetic.
		return (int)(((ulong)educated * 100 + (total >> 1)) / total);
	}

	public int GetWorkerCount()
	{
		// Workers are the eligible citizens minus the unemployed ones, summed over all education
		// levels. The subtraction is done in long and clamped at 0, so it cannot wrap below zero.
		uint eligible = m_educated0Data.m_finalEligibleWorkers + m_educated1Data.m_finalEligibleWorkers + m_educated2Data.m_finalEligibleWorkers + m_educated3Data.m_finalEligibleWorkers;
		uint unemployed = m_educated0Data.m_finalUnemployed + m_educated1Data.m_finalUnemployed + m_educated2Data.m_finalUnemployed + m_educated3Data.m_finalUnemployed;
		return (int)Math.Max(0L, (long)eligible - (long)unemployed);
	}

	public int GetWorkplaceCount()
	{
		// Homes are left out because the residential group is not counted. Player buildings are
		// counted as workplaces.
		return (int)(m_commercialData.m_finalHomeOrWorkCount + m_industrialData.m_finalHomeOrWorkCount + m_officeData.m_finalHomeOrWorkCount + m_playerData.m_finalHomeOrWorkCount);
	}

	// Percent of the citizens eligible to work who have no job.
	public int GetUnemployment()
	{
		uint eligible = m_educated0Data.m_finalEligibleWorkers + m_educated1Data.m_finalEligibleWorkers + m_educated2Data.m_finalEligibleWorkers + m_educated3Data.m_finalEligibleWorkers;
		uint unemployed = m_educated0Data.m_finalUnemployed + m_educated1Data.m_finalUnemployed + m_educated2Data.m_finalUnemployed + m_educated3Data.m_finalUnemployed;
		if (eligible == 0)
		{
			return 0;
		}
		// Rounded to nearest in ulong. For example, 7 unemployed of 40 eligible gives (700 + 20) /
		// 40 = 18.
		return (int)(((ulong)unemployed * 100 + (eligible >> 1)) / eligible);
	}

	// Demand offsets: a lowered tax raises the zone's demand and a raised tax lowers it, by
	// kTaxDemandStep for each policy; a specialization of the zone in the district adds
	// kSpecializationDemand.
	private const int kTaxDemandStep = 10;

	private const int kSpecializationDemand = 5;

	/// <summary>
	/// A raise policy takes a step off and a lower policy adds one. If both are set they cancel to
	/// 0; if neither is set the result is also 0.
	/// </summary>
	private int TaxOffset(DistrictPolicies.Taxation raise, DistrictPolicies.Taxation lower)
	{
		int offset = 0;
		if ((m_taxationPolicies & raise) != DistrictPolicies.Taxation.None)
		{
			offset -= kTaxDemandStep;
		}
		if ((m_taxationPolicies & lower) != DistrictPolicies.Taxation.None)
		{
			offset += kTaxDemandStep;
		}
		return offset;
	}

	/// <summary>
	/// Any overlap with the given specializations gives the bonus once, however many of them are
	/// set.
	/// </summary>
	private int SpecializationOffset(DistrictPolicies.Specialization specializations)
	{
		return ((m_specializationPolicies & specializations) != DistrictPolicies.Specialization.None) ? kSpecializationDemand : 0;
	}

	public int CalculateResidentialLowDemandOffset()
	{
		// For example, lowered low-density residential tax plus the Selfsufficient specialization
		// gives 10 + 5 = 15, and a raised tax alone gives -10.
		return TaxOffset(DistrictPolicies.Taxation.TaxRaiseResLow, DistrictPolicies.Taxation.TaxLowerResLow) + SpecializationOffset(DistrictPolicies.Specialization.Selfsufficient);
	}

	public int CalculateResidentialHighDemandOffset()
	{
		// High-density zones get only the tax offset; no specialization is checked for them.
		return TaxOffset(DistrictPolicies.Taxation.TaxRaiseResHigh, DistrictPolicies.Taxation.TaxLowerResHigh);
	}

	public int CalculateCommercialLowDemandOffset()
	{
		// Any one of the Leisure, Tourist or Organic specializations adds the bonus on top of the
		// low-density commercial tax offset.
		return TaxOffset(DistrictPolicies.Taxation.TaxRaiseComLow, DistrictPolicies.Taxation.TaxLowerComLow) + SpecializationOffset(DistrictPolicies.Specialization.Leisure | DistrictPolicies.Specialization.Tourist | DistrictPolicies.Specialization.Organic);
	}

	public int CalculateCommercialHighDemandOffset()
	{
		return TaxOffset(DistrictPolicies.Taxation.TaxRaiseComHigh, DistrictPolicies.Taxation.TaxLowerComHigh);
	}

	public int CalculateIndustrialDemandOffset()
	{
		// Industry has no tax policies in this check, so its offset is either 0 or
		// kSpecializationDemand.
		return SpecializationOffset(DistrictPolicies.Specialization.Forest | DistrictPolicies.Specialization.Farming | DistrictPolicies.Specialization.Oil | DistrictPolicies.Specialization.Ore);
	}

	public int CalculateOfficeDemandOffset()
	{
		return TaxOffset(DistrictPolicies.Taxation.TaxRaiseOffice, DistrictPolicies.Taxation.TaxLowerOffice) + SpecializationOffset(DistrictPolicies.Specialization.Hightech);
	}

	// The zone-wide offsets are the averages of their zones' offsets.
	public int CalculateResidentialDemandOffset()
	{
		// Integer division truncates toward zero. For example, (15 + -10) / 2 = 2 and (-5 + 0) / 2
		// = -2.
		return (CalculateResidentialLowDemandOffset() + CalculateResidentialHighDemandOffset()) / 2;
	}

	public int CalculateCommercialDemandOffset()
	{
		return (CalculateCommercialLowDemandOffset() + CalculateCommercialHighDemandOffset()) / 2;
	}

	public int CalculateWorkplaceDemandOffset()
	{
		// Workplace demand averages the industrial and office offsets in the same way; commercial
		// is not included.
		return (CalculateIndustrialDemandOffset() + CalculateOfficeDemandOffset()) / 2;
	}
}
