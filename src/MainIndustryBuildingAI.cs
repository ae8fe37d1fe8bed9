using System;
using ColossalFramework;
using UnityEngine;

// The main building of an industry area, which the area's checks treat as its gate.
public class MainIndustryBuildingAI : PlayerBuildingAI
{
	public DistrictPark.ParkType m_industryType = DistrictPark.ParkType.Industry;

	// The next level's prefab, which the building turns into as its industry area reaches level 3 and 5.
	public BuildingInfo m_upgradeInfo;

	public override BuildingInfo GetUpgradeInfo(ushort buildingID, ref Building data)
	{
		return m_upgradeInfo;
	}
}
