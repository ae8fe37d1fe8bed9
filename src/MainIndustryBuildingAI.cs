using System;
using ColossalFramework;
using UnityEngine;

// The main building of an industry area, which the area's checks treat as its gate.
public class MainIndustryBuildingAI : PlayerBuildingAI
{
	public DistrictPark.ParkType m_industryType = DistrictPark.ParkType.Industry;
}
