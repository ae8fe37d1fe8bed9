using System;
using ColossalFramework;
using UnityEngine;

// A power line, carried by a pole on every node.
public class PowerLineAI : PlayerNetAI
{
	public BuildingInfo m_powerPoleInfo;

	public override void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
	{
		building = m_powerPoleInfo;
		heightOffset = 0f;
	}

	public override void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
	{
		mode = InfoManager.InfoMode.Electricity;
		subMode = InfoManager.SubInfoMode.Default;
	}

	public override bool CanIntersect(NetInfo with)
	{
		// The wires hang above everything else.
		return with.m_class.m_service != ItemClass.Service.Electricity;
	}
}
