using System;
using ColossalFramework;
using UnityEngine;

// Monorail track on pillars: a default pillar, one for bends, one for junctions, and one for
// straight middle nodes.
public class MonorailTrackAI : PlayerNetAI
{
	public BuildingInfo m_bridgePillarInfo;

	public BuildingInfo m_bridgePillarInfo2;

	public BuildingInfo m_bridgePillarInfo3;

	public BuildingInfo m_middlePillarInfo;

	public override void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
	{
		heightOffset = 0f;
		if ((data.m_flags & NetNode.Flags.Junction) != NetNode.Flags.None && (object)m_bridgePillarInfo3 != null)
		{
			building = m_bridgePillarInfo3;
		}
		else if ((data.m_flags & NetNode.Flags.Bend) != NetNode.Flags.None && (object)m_bridgePillarInfo2 != null)
		{
			building = m_bridgePillarInfo2;
		}
		else if ((data.m_flags & NetNode.Flags.Middle) != NetNode.Flags.None && (object)m_middlePillarInfo != null)
		{
			building = m_middlePillarInfo;
		}
		else
		{
			building = m_bridgePillarInfo;
		}
	}
}
