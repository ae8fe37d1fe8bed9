using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// A net the player builds and pays for: construction cost per length, upkeep per length paid
// by each segment's simulation step.
public class PlayerNetAI : NetAI
{
	[CustomizableProperty("Construction Cost", "Properties")]
	public int m_constructionCost = 1000;

	[CustomizableProperty("Maintenance Cost", "Properties")]
	public int m_maintenanceCost = 100;

	public override int GetConstructionCost()
	{
		int cost = m_constructionCost;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return cost;
	}

	// Charged per started 8-unit cell of length.
	public override int GetConstructionCost(Vector3 startPos, Vector3 endPos, float startHeight, float endHeight)
	{
		float length = VectorUtils.LengthXZ(endPos - startPos);
		int cost = m_constructionCost * Mathf.RoundToInt(length / 8f + 0.1f);
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return cost;
	}

	public override int GetMaintenanceCost()
	{
		int cost = m_maintenanceCost;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetMaintenanceCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return cost;
	}

	public override int GetMaintenanceCost(Vector3 startPos, Vector3 endPos)
	{
		float length = VectorUtils.LengthXZ(endPos - startPos);
		int cost = m_maintenanceCost * Mathf.RoundToInt(length / 8f + 0.1f);
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetMaintenanceCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return cost;
	}

	protected virtual bool HasMaintenanceCost(ushort segmentID, ref NetSegment data)
	{
		// Pieces that came with the map or belong to a building cost nothing.
		return (data.m_flags & (NetSegment.Flags.Original | NetSegment.Flags.Untouchable)) == NetSegment.Flags.None;
	}

	public override void SimulationStep(ushort segmentID, ref NetSegment data)
	{
		base.SimulationStep(segmentID, ref data);
		if (!HasMaintenanceCost(segmentID, ref data))
		{
			return;
		}
		NetManager netManager = Singleton<NetManager>.instance;
		Vector3 startPos = netManager.m_nodes.m_buffer[data.m_startNode].m_position;
		Vector3 endPos = netManager.m_nodes.m_buffer[data.m_endNode].m_position;
		// Upkeep per step scaled by the service budget; the figure is in hundredths per step.
		int maintenance = GetMaintenanceCost(startPos, endPos) * Singleton<EconomyManager>.instance.GetBudget(m_info.m_class) / 100 / 100;
		if (maintenance != 0)
		{
			Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Maintenance, maintenance, m_info.m_class);
		}
	}

	public override bool CollapseSegment(ushort segmentID, ref NetSegment data, InstanceManager.Group group, bool demolish)
	{
		if (demolish)
		{
			return base.CollapseSegment(segmentID, ref data, group, demolish);
		}
		if ((data.m_flags & (NetSegment.Flags.Collapsed | NetSegment.Flags.Untouchable)) != NetSegment.Flags.None)
		{
			return false;
		}
		// A collapsed piece stays in place, broken, until it is rebuilt.
		data.m_flags |= NetSegment.Flags.Collapsed;
		InstanceID id = default(InstanceID);
		id.NetSegment = segmentID;
		Singleton<InstanceManager>.instance.SetGroup(id, group);
		Singleton<NetManager>.instance.UpdateSegment(segmentID);
		Singleton<NetManager>.instance.UpdateSegmentRenderer(segmentID, true);
		return true;
	}
}
