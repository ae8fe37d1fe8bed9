using System;
using ColossalFramework;
using UnityEngine;

// The pole a power line stands on; it carries power to the buildings around it.
public class PowerPoleAI : PlayerBuildingAI
{
	public override float ElectricityGridRadius()
	{
		return 0f;
	}
}
