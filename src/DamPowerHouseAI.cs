/*
 * Runs a hydroelectric power house whose output follows the water flowing through it.
 * SimulationStep keeps a water source that moves water from the input offset to the output offset
 * toward a target level, reads its flow back, and multiplies that flow by the drop between the
 * target level and the water height at the output to set the frame's productionState (0–100).
 * GetElectricityRate and ProduceGoods then scale their rates by that state. The source handle
 * lives in data.m_waterSource, and the step that creates it reports zero flow. The refund is
 * counted from untouchable segments that start at the building's nodes.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class DamPowerHouseAI : PowerPlantAI
{
	public Vector3 m_inputOffset = Vector3.zero;

	public Vector3 m_outputOffset = Vector3.zero;

	public override int GetElectricityRate(ushort buildingID, ref Building data)
	{
		int num = data.m_productionRate;
		// Only a building that is Active and not Evacuating produces; any other flag mix yields 0.
		if ((data.m_flags & (Building.Flags.Evacuating | Building.Flags.Active)) == Building.Flags.Active)
		{
			int budget = Singleton<EconomyManager>.instance.GetBudget(m_info.m_class);
			num = num * budget / 100;
			// Adding 99 rounds up: rate 100 at a budget of 100 with state 37 gives (3700+99)/100 =
			// 37, and rate 50 gives (1850+99)/100 = 19.
			num = (num * data.GetLastFrameData().m_productionState + 99) / 100;
		}
		else
		{
			num = 0;
		}
		int min;
		int max;
		GetElectricityProduction(out min, out max);
		// num is a percentage, so the result is that share of m_electricityProduction.
		return num * max / 100;
	}

	public override void BuildingLoaded(ushort buildingID, ref Building data, uint version)
	{
		base.BuildingLoaded(buildingID, ref data, version);
	}

	public override void SimulationStep(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		Vector3 position = buildingData.CalculatePosition(m_outputOffset);
		float num = Singleton<TerrainManager>.instance.SampleRawHeightSmoothWithWater(position, false, 0f);
		// The target level starts 8 units below the building and is raised to 8 below the midpoint
		// of the attached electricity segment when that is higher.
		float num2 = buildingData.m_position.y - 8f;
		ushort num3 = buildingData.FindSegment(ItemClass.Service.Electricity, ItemClass.SubService.None, ItemClass.Layer.Default);
		if (num3 != 0)
		{
			NetManager instance = Singleton<NetManager>.instance;
			ushort startNode = instance.m_segments.m_buffer[num3].m_startNode;
			ushort endNode = instance.m_segments.m_buffer[num3].m_endNode;
			Vector3 position2 = instance.m_nodes.m_buffer[startNode].m_position;
			Vector3 position3 = instance.m_nodes.m_buffer[endNode].m_position;
			num2 = Mathf.Max(num2, position2.y * 0.5f + position3.y * 0.5f - 8f);
		}
		float position4 = num2;
		int num4 = HandleWaterSource(buildingID, ref buildingData, 20f, num2);
		// The head is the target level minus the water height at the output. For example, flow
		// 4000 with a head of 10 gives 4000*10*1e-5 = 0.4, which rounds up to 1. A negative head
		// clamps to 0.
		int num5 = Mathf.Clamp(Mathf.CeilToInt((float)num4 * (position4 - num) * 1E-05f), 0, 100);
		frameData.m_productionState = (byte)num5;
		base.SimulationStep(buildingID, ref buildingData, ref frameData);
	}

	protected override void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
	{
		// Scales the final rate by productionState, rounding up, so a state of 0 stops production.
		finalProductionRate = (finalProductionRate * frameData.m_productionState + 99) / 100;
		base.ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);
	}

	protected override void AddProductionCapacity(ref District districtData, int electricityProduction)
	{
		districtData.m_productionData.m_tempElectricityCapacity += (uint)electricityProduction;
		// All of this plant's output is counted as renewable as well as capacity.
		districtData.m_productionData.m_tempRenewableElectricity += (uint)electricityProduction;
	}

	protected override bool CanSufferFromFlood(out bool onlyCollapse)
	{
		// Floods never damage this building.
		onlyCollapse = false;
		return false;
	}

	public override bool CollapseBuilding(ushort buildingID, ref Building data, InstanceManager.Group group, bool testOnly, bool demolish, int burnAmount)
	{
		// Only a demolition goes to the base collapse; any other collapse is refused.
		if (demolish)
		{
			return base.CollapseBuilding(buildingID, ref data, group, testOnly, demolish, burnAmount);
		}
		return false;
	}

	private int HandleWaterSource(ushort buildingID, ref Building data, float radius, float target)
	{
		TerrainManager instance = Singleton<TerrainManager>.instance;
		WaterSimulation waterSimulation = instance.WaterSimulation;
		Vector3 vector = data.CalculatePosition(m_inputOffset);
		Vector3 vector2 = data.CalculatePosition(m_outputOffset);
		if (data.m_waterSource != 0)
		{
			// The source is locked while its fields are rewritten, and the finally block unlocks
			// it even though the value is returned from inside the try.
			WaterSource waterSource = waterSimulation.LockWaterSource(data.m_waterSource);
			try
			{
				waterSource.m_inputPosition = vector;
				waterSource.m_outputPosition = vector2;
				waterSource.m_inputRate = 10000000u;
				waterSource.m_outputRate = 10000000u;
				// The target is stored in 1/64 units and clamped to the ushort range.
				waterSource.m_target = (ushort)Mathf.Clamp(Mathf.RoundToInt(target * 64f), 0, 65535);
				// The flow is scaled by 4 here, before SimulationStep applies its 1e-5 factor.
				int result = (int)waterSource.m_flow * 4;
				return result;
			}
			finally
			{
				waterSimulation.UnlockWaterSource(data.m_waterSource, waterSource);
			}
		}
		// The heights are zeroed before the water search, and a source is created only when both
		// the input and the output find water within the radius.
		vector.y = 0f;
		vector2.y = 0f;
		if (instance.GetClosestWaterPos(ref vector, radius) && instance.GetClosestWaterPos(ref vector2, radius))
		{
			WaterSource waterSource2 = default(WaterSource);
			waterSource2.m_type = 2;
			waterSource2.m_inputPosition = vector;
			waterSource2.m_outputPosition = vector2;
			waterSource2.m_inputRate = 10000000u;
			waterSource2.m_outputRate = 10000000u;
			waterSource2.m_target = (ushort)Mathf.Clamp(Mathf.RoundToInt(target * 64f), 0, 65535);
			waterSimulation.CreateWaterSource(out data.m_waterSource, waterSource2);
		}
		// Returns 0 for the creating step and whenever no water was found, so production is 0 on
		// those frames.
		return 0;
	}

	public override void GetElectricityProduction(out int min, out int max)
	{
		min = 0;
		max = m_electricityProduction;
	}

	public override bool CanBeRelocated(ushort buildingID, ref Building data)
	{
		return false;
	}

	public override int GetRefundAmount(ushort buildingID, ref Building data)
	{
		int num = 0;
		NetManager instance = Singleton<NetManager>.instance;
		ushort node = data.m_netNode;
		int num2 = 0;
		// Walks the building's node chain through m_nextBuildingNode. The 32768 counter stops a
		// cyclic chain and logs an error.
		while (node != 0)
		{
			for (int i = 0; i < 8; i++)
			{
				ushort segment = instance.m_nodes.m_buffer[node].GetSegment(i);
				if (segment != 0)
				{
					ushort startNode = instance.m_segments.m_buffer[segment].m_startNode;
					// Matching on the start node counts each untouchable segment once, even when
					// both of its ends are building nodes.
					if (startNode == node && (instance.m_segments.m_buffer[segment].m_flags & NetSegment.Flags.Untouchable) != 0)
					{
						NetInfo info = instance.m_segments.m_buffer[segment].Info;
						ushort endNode = instance.m_segments.m_buffer[segment].m_endNode;
						Vector3 position = instance.m_nodes.m_buffer[startNode].m_position;
						Vector3 position2 = instance.m_nodes.m_buffer[endNode].m_position;
						float elevation = instance.m_nodes.m_buffer[startNode].m_elevation;
						float elevation2 = instance.m_nodes.m_buffer[endNode].m_elevation;
						num += info.m_netAI.GetConstructionCost(position, position2, elevation, elevation2);
					}
				}
			}
			node = instance.m_nodes.m_buffer[node].m_nextBuildingNode;
			if (++num2 > 32768)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		// The refund is three quarters of the cost (10000 gives 7500), which the economy wrapper
		// may then adjust.
		int refundRate = num * 3 / 4;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetRefundAmount(num, ref refundRate, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return refundRate;
	}
}
