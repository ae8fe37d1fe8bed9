using System;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

// The info panel of a building that grew on zoned land.
public class ZonedBuildingWorldInfoPanel : BuildingWorldInfoPanel
{
	// The highest level buildings of the zone reach among the loaded prefabs (at least 1).
	public static int GetMaxLevel(ItemClass.Zone zone)
	{
		ItemClass.Service service;
		switch (zone)
		{
		case ItemClass.Zone.ResidentialLow:
		case ItemClass.Zone.ResidentialHigh:
			service = ItemClass.Service.Residential;
			break;
		case ItemClass.Zone.CommercialLow:
		case ItemClass.Zone.CommercialHigh:
			service = ItemClass.Service.Commercial;
			break;
		case ItemClass.Zone.Industrial:
			service = ItemClass.Service.Industrial;
			break;
		case ItemClass.Zone.Office:
			service = ItemClass.Service.Office;
			break;
		default:
			return 1;
		}
		int maxLevel = 1;
		int count = PrefabCollection<BuildingInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			BuildingInfo info = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
			if ((object)info != null && info.m_class != null && info.m_class.m_service == service)
			{
				maxLevel = Mathf.Max(maxLevel, (int)info.m_class.m_level + 1);
			}
		}
		return maxLevel;
	}
}
