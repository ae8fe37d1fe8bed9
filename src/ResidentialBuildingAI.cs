using System;
using ColossalFramework;
using UnityEngine;

// Homes on residential zones.
public class ResidentialBuildingAI : PrivateBuildingAI
{
	// Replaces the building with a prefab of the target level that fits the same lot, zone and
	// district style; nothing changes when no such prefab is loaded.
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
		Singleton<BuildingManager>.instance.UpdateBuildingRenderer(buildingID, true);
		Singleton<BuildingManager>.instance.UpdateBuildingColors(buildingID);
	}
}
