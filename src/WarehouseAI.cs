using System;
using ColossalFramework;
using UnityEngine;

// A storage building for the materials of industry areas.
public class WarehouseAI : PlayerBuildingAI
{
	// The next level's prefab, which the building turns into as its industry area reaches level 3 and 5.
	public BuildingInfo m_upgradeInfo;

	public override BuildingInfo GetUpgradeInfo(ushort buildingID, ref Building data)
	{
		return m_upgradeInfo;
	}
}
