/*
 * Gives each non-end node of a cable car path a pylon building from m_pylonInfo, with no height
 * offset.
 */
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// A cable car path, held up by pylons on its nodes.
public class CableCarPathAI : PlayerNetAI
{
	public BuildingInfo[] m_pylonInfo = new BuildingInfo[0];

	public override void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
	{
		heightOffset = 0f;
		if (m_pylonInfo == null || m_pylonInfo.Length == 0 || (data.m_flags & NetNode.Flags.End) != NetNode.Flags.None)
		{
			building = null;
			return;
		}
		// Seeding with the node id means a node gets the same pylon on every call.
		Randomizer randomizer = new Randomizer((int)nodeID);
		building = m_pylonInfo[randomizer.Int32((uint)m_pylonInfo.Length)];
	}
}
