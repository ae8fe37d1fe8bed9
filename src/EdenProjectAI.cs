/*
 * Park AI for a wonder that adds land value in proportion to production rate and, while producing,
 * raises the pollution disposal rates of natural resources and water.
 */
using UnityEngine;
using System.Runtime.CompilerServices;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;

public class EdenProjectAI : ParkAI
{
	public int m_landValueAccumulation = 50;
	
	protected override void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
    {
        base.ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);
       
	    // Rounds the land value up. With production 100 and accumulation 50 this gives 5009/10 =
	    // 500.
	    var landValue = (productionRate * m_landValueAccumulation + 9) / 10;
		
		if (landValue != 0)
		{
			Singleton<ImmaterialResourceManager>.instance.AddResource(ImmaterialResourceManager.Resource.LandValue, landValue);
		}
		
		if (finalProductionRate == 0)
		{
			return;
		}
		
		// The disposal rate rises by one with a chance of finalProductionRate percent, since the
		// random draw is 0 to 99.
		if (Singleton<SimulationManager>.instance.m_randomizer.Int32(100u) < finalProductionRate)
		{
			Singleton<NaturalResourceManager>.instance.AddPollutionDisposeRate(1);
		}

		// Rounds up, so any nonzero rate disposes at least 1. A rate of 100 gives 16, and a rate
		// of 1 gives 115/100 = 1.
		int waterPollution = (finalProductionRate * 16 + 99) / 100;
		
		if (waterPollution != 0)
		{
			Singleton<TerrainManager>.instance.WaterSimulation.AddPollutionDisposeRate(waterPollution);
		}
    }

	public override bool IsWonder()
	{
		return true;
	}
	
	public override bool CanBeBuilt()
	{
		// With a milestone set, the building can be built only while that milestone's pass count
		// is zero.
		if (m_createPassMilestone != null)
		{
			return m_createPassMilestone.GetPassCount() == 0;
		}
		else
		{
			return true;
		}
	}
}
