using System;
using ColossalFramework;
using UnityEngine;

// A building of an industry area (farming, forestry, ore, oil); m_industryType says which.
public class IndustryBuildingAI : PlayerBuildingAI
{
	public DistrictPark.ParkType m_industryType = DistrictPark.ParkType.Industry;

	// The next level's prefab, which the building turns into as its industry area reaches level 3 and 5.
	public BuildingInfo m_upgradeInfo;

	public override BuildingInfo GetUpgradeInfo(ushort buildingID, ref Building data)
	{
		return m_upgradeInfo;
	}
}
