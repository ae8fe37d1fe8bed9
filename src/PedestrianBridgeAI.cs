using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// A footbridge: one pillar kind, or a set of them chosen per node.
public class PedestrianBridgeAI : PlayerNetAI
{
	public BuildingInfo m_bridgePillarInfo;

	public BuildingInfo[] m_bridgePillarInfos = new BuildingInfo[0];

	public override void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
	{
		heightOffset = 0f;
		if ((data.m_flags & NetNode.Flags.End) != NetNode.Flags.None)
		{
			building = null;
		}
		else if (m_bridgePillarInfos != null && m_bridgePillarInfos.Length != 0)
		{
			// The node's own seed picks the pillar, so it stays the same.
			Randomizer randomizer = new Randomizer((int)nodeID);
			building = m_bridgePillarInfos[randomizer.Int32((uint)m_bridgePillarInfos.Length)];
		}
		else
		{
			building = m_bridgePillarInfo;
		}
	}
}
