using System;
using ColossalFramework;
using UnityEngine;

// The entrance building of a park area; the main gate names the park and sets its type.
public class ParkGateAI : PlayerBuildingAI
{
	public DistrictPark.ParkType m_parkType = DistrictPark.ParkType.Generic;

	public bool m_mainGate;
}
