using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// A unique landmark building. Its effect on the city is summed per step into the building
// manager's monument effect slots (one per landmark kind).
public class MonumentAI : PlayerBuildingAI
{
	public struct EffectData
	{
		// How many landmarks of the kind added to the slot, and the sum of their positions (the
		// average once divided by m_factor).
		public int m_factor;

		public Vector3 m_position;

		public void Serialize(DataSerializer s)
		{
			s.WriteInt32(m_factor);
			s.WriteFloat(m_position.x);
			s.WriteFloat(m_position.y);
			s.WriteFloat(m_position.z);
		}

		public void Deserialize(DataSerializer s)
		{
			m_factor = s.ReadInt32();
			m_position.x = s.ReadFloat();
			m_position.y = s.ReadFloat();
			m_position.z = s.ReadFloat();
		}
	}

	// Slot of the building manager's monument effects that this landmark adds to.
	public int m_effectIndex;

	// The next level's prefab (festival venues go from level 1 to 3), which the player upgrades to
	// for its cost once its milestone is passed.
	public BuildingInfo m_upgradeInfo;

	public override bool IsWonder()
	{
		return true;
	}

	public override BuildingInfo GetUpgradeInfo(ushort buildingID, ref Building data)
	{
		return m_upgradeInfo;
	}

	protected override void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
	{
		base.ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);
		if (finalProductionRate == 0 || m_effectIndex < 0 || m_effectIndex >= 16)
		{
			return;
		}
		BuildingManager manager = Singleton<BuildingManager>.instance;
		manager.m_tempMonumentEffect[m_effectIndex].m_factor++;
		manager.m_tempMonumentEffect[m_effectIndex].m_position += buildingData.m_position;
	}
}
