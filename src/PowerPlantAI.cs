/*
 * Reports a fixed electricity output and scales it by how hard the building runs.
 * GetElectricityRate estimates the current output from the stored production rate and the budget.
 * ProduceGoods puts the scaled amount into the grid and adds it to the district's capacity through
 * AddProductionCapacity.
 */
using System;
using ColossalFramework;
using UnityEngine;

// A building that feeds electricity into the grid at its position.
public class PowerPlantAI : PlayerBuildingAI
{
	[CustomizableProperty("Electricity Production", "Electricity")]
	public int m_electricityProduction = 100;

	public override void GetElectricityProduction(out int min, out int max)
	{
		min = m_electricityProduction;
		max = m_electricityProduction;
	}

	public override int GetElectricityRate(ushort buildingID, ref Building data)
	{
		int rate = data.m_productionRate;
		// Output is zero unless the building is Active and not Evacuating; the mask tests both
		// flags in one comparison.
		if ((data.m_flags & (Building.Flags.Evacuating | Building.Flags.Active)) != Building.Flags.Active)
		{
			return 0;
		}
		rate = GetProductionRate(rate, Singleton<EconomyManager>.instance.GetBudget(m_info.m_class));
		int min;
		int max;
		GetElectricityProduction(out min, out max);
		// Percent of the maximum, using integer division: a rate of 80 with a production of 100
		// gives 80.
		return rate * max / 100;
	}

	protected override void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
	{
		base.ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);
		int min;
		int max;
		GetElectricityProduction(out min, out max);
		int production = finalProductionRate * max / 100;
		// Integer division can round to zero: with a production of 50, a rate of 1 gives 1*50/100
		// = 0, which skips both the grid and the district capacity.
		if (production == 0)
		{
			return;
		}
		// What the plant makes goes into the grid at its position and counts toward the district's
		// capacity.
		Singleton<ElectricityManager>.instance.TryDumpElectricity(buildingData.m_position, production, production);
		DistrictManager districtManager = Singleton<DistrictManager>.instance;
		byte district = districtManager.GetDistrict(buildingData.m_position);
		AddProductionCapacity(ref districtManager.m_districts.m_buffer[district], production);
	}

	protected virtual void AddProductionCapacity(ref District districtData, int electricityProduction)
	{
		districtData.m_productionData.m_tempElectricityCapacity += (uint)electricityProduction;
	}
}
