using System;
using ColossalFramework;
using ColossalFramework.IO;

// The hint about a burning building; it holds only while the building still burns.
public class BuildingOnFireGuide : BuildingInstanceGuide
{
	public override bool Validate()
	{
		if (!base.Validate())
		{
			return false;
		}
		return Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_buildingID].m_fireIntensity != 0;
	}
}
