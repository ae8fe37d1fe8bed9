using System;
using ColossalFramework;
using UnityEngine;

// A building that grows on zoned land: it stands on its zone cells instead of clearing them.
public class PrivateBuildingAI : CommonBuildingAI
{
	public override bool ClearOccupiedZoning()
	{
		return false;
	}
}
