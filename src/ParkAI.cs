/*
 * Spreads entertainment around a park building. Each production step adds entertainment scaled by
 * the final production rate, over a range that local tour coverage widens beyond the base radius.
 * GetImmaterialResourceRadius reports only the base radius, while ProduceGoods uses the widened
 * range from GetCurrentRange. Placing the building unlocks its milestone when one is set.
 */
using System;
using ColossalFramework;
using UnityEngine;

// A park building: entertainment around it, widened by the tours passing by.
public class ParkAI : PlayerBuildingAI
{
	[CustomizableProperty("Entertainment Accumulation", "Entertainment")]
	public int m_entertainmentAccumulation = 100;

	[CustomizableProperty("Entertainment Radius", "Entertainment")]
	public float m_entertainmentRadius = 400f;

	// Passed once the building has been placed, so one-of-a-kind parks can check it.
	public ManualMilestone m_createPassMilestone;

	// Tour coverage scaled with diminishing returns: each further unit counts less. For example,
	// 100 gives 100, 400 gives 200.
	public static float ScaleTourCoverage(int coverage)
	{
		// Negative coverage is clamped to 0 so the square root never gets a negative argument.
		return Mathf.Sqrt(Mathf.Max(0, coverage) * 100f);
	}

	public override void CreateBuilding(ushort buildingID, ref Building data)
	{
		base.CreateBuilding(buildingID, ref data);
		if ((object)m_createPassMilestone != null)
		{
			m_createPassMilestone.Unlock();
		}
	}

	public override bool CanBeBuilt()
	{
		return true;
	}

	public override bool IsWonder()
	{
		return false;
	}

	public override void GetImmaterialResourceRadius(ushort buildingID, ref Building data, out ImmaterialResourceManager.Resource resource1, out float radius1, out ImmaterialResourceManager.Resource resource2, out float radius2)
	{
		// An accumulation of 0 reports no resource and a radius of 0.
		resource1 = (m_entertainmentAccumulation != 0) ? ImmaterialResourceManager.Resource.Entertainment : ImmaterialResourceManager.Resource.None;
		radius1 = (m_entertainmentAccumulation != 0) ? m_entertainmentRadius : 0f;
		resource2 = ImmaterialResourceManager.Resource.None;
		radius2 = 0f;
	}

	public override float GetCurrentRange(ushort buildingID, ref Building data)
	{
		int coverage;
		Singleton<ImmaterialResourceManager>.instance.CheckLocalResource(ImmaterialResourceManager.Resource.TourCoverage, data.m_position, out coverage);
		// For example, coverage 400 scales to 200 and gives 1 + 200 × 0.00075 = 1.15, so the
		// default 400 radius becomes 460.
		return m_entertainmentRadius * (1f + ScaleTourCoverage(coverage) * 0.00075f);
	}

	protected override void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
	{
		base.ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);
		// Integer division rounded up: a rate of 1 with accumulation 50 gives (50 + 99) / 100 = 1,
		// so any positive product adds at least 1.
		int entertainment = (finalProductionRate * m_entertainmentAccumulation + 99) / 100;
		// Nothing is added when the result is 0.
		if (entertainment != 0)
		{
			Singleton<ImmaterialResourceManager>.instance.AddResource(ImmaterialResourceManager.Resource.Entertainment, entertainment, buildingData.m_position, GetCurrentRange(buildingID, ref buildingData));
		}
	}
}
