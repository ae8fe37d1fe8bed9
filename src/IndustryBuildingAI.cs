using System;
using ColossalFramework;
using UnityEngine;

// A building of an industry area (farming, forestry, ore, oil); m_industryType says which.
public class IndustryBuildingAI : PlayerBuildingAI
{
	public DistrictPark.ParkType m_industryType = DistrictPark.ParkType.Industry;
}
