using System;
using ColossalFramework;
using UnityEngine;

// A train track bridge: stands on pillars, a middle pillar on straight middle nodes and the bridge pillar
// elsewhere.
public class TrainTrackBridgeAI : PlayerNetAI
{
	public BuildingInfo m_bridgePillarInfo;

	public BuildingInfo m_middlePillarInfo;

	public override void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
	{
		heightOffset = 0f;
		if ((data.m_flags & NetNode.Flags.Middle) != NetNode.Flags.None && (object)m_middlePillarInfo != null)
		{
			building = m_middlePillarInfo;
		}
		else if ((data.m_flags & NetNode.Flags.End) == NetNode.Flags.None)
		{
			building = m_bridgePillarInfo;
		}
		else
		{
			building = null;
		}
	}
}
