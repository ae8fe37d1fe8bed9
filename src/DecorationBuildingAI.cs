/*
 * Places decorative buildings that raise attractiveness and are counted in the park they stand in.
 * Each building adds 100 to one of two park counters, chosen by m_ruin. Creating, loading and
 * EndRelocating add to the counter, while releasing and BeginRelocating subtract from it, and
 * ParkAreaChanged moves the 100 from the old park to the new one. These calls must stay paired to
 * keep the counters balanced. Demolition only sets a flag, and the next simulation step releases
 * the building.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class DecorationBuildingAI : BuildingAI
{
	/// <summary>
	/// Not saved; InitializePrefab computes it again from the prefab categories.
	/// </summary>
	[NonSerialized]
	private bool m_ruin;

	public bool m_allowOverlap = true;

	public override Color GetColor(ushort buildingID, ref Building data, InfoManager.InfoMode infoMode)
	{
		if (infoMode != InfoManager.InfoMode.Tours)
		{
			return base.GetColor(buildingID, ref data, infoMode);
		}
		// The Tours view shows the value 15, the same attractiveness that SimulationStep adds.
		return CommonBuildingAI.GetAttractivenessColor(15);
	}

	public override void InitializePrefab()
	{
		base.InitializePrefab();
		// The flag is false only when the category is LandscapingRocks and the map editor category
		// is EnvironmentRocks; any other mix makes it true.
		m_ruin = (m_info.category != "LandscapingRocks" || m_info.mapEditorCategory != "EnvironmentRocks");
	}

	public override void CreateBuilding(ushort buildingID, ref Building data)
	{
		base.CreateBuilding(buildingID, ref data);
		data.m_flags |= Building.Flags.Original;
		data.m_problems = Notification.Problem.None;
		DistrictManager instance = Singleton<DistrictManager>.instance;
		byte park = instance.GetPark(data.m_position);
		if (m_ruin)
		{
			instance.m_parks.m_buffer[park].m_decorationCount2 += 100u;
		}
		else
		{
			instance.m_parks.m_buffer[park].m_decorationCount += 100u;
		}
	}

	public override void ReleaseBuilding(ushort buildingID, ref Building data)
	{
		DistrictManager instance = Singleton<DistrictManager>.instance;
		byte park = instance.GetPark(data.m_position);
		if (m_ruin)
		{
			// Subtracts the 100 that CreateBuilding or BuildingLoaded added, and does so before
			// the base release runs.
			instance.m_parks.m_buffer[park].m_decorationCount2 -= 100u;
		}
		else
		{
			instance.m_parks.m_buffer[park].m_decorationCount -= 100u;
		}
		base.ReleaseBuilding(buildingID, ref data);
	}

	public override void BuildingLoaded(ushort buildingID, ref Building data, uint version)
	{
		base.BuildingLoaded(buildingID, ref data, version);
		data.m_flags |= Building.Flags.Original;
		data.m_problems = Notification.Problem.None;
		DistrictManager instance = Singleton<DistrictManager>.instance;
		byte park = instance.GetPark(data.m_position);
		if (m_ruin)
		{
			instance.m_parks.m_buffer[park].m_decorationCount2 += 100u;
		}
		else
		{
			instance.m_parks.m_buffer[park].m_decorationCount += 100u;
		}
	}

	public override void ParkAreaChanged(ushort buildingID, ref Building data, byte oldPark, byte newPark)
	{
		DistrictManager instance = Singleton<DistrictManager>.instance;
		if (m_ruin)
		{
			// Both counters are unsigned, so this relies on the old park having received the 100
			// earlier.
			instance.m_parks.m_buffer[oldPark].m_decorationCount2 -= 100u;
			instance.m_parks.m_buffer[newPark].m_decorationCount2 += 100u;
		}
		else
		{
			instance.m_parks.m_buffer[oldPark].m_decorationCount -= 100u;
			instance.m_parks.m_buffer[newPark].m_decorationCount += 100u;
		}
	}

	public override void BeginRelocating(ushort buildingID, ref Building data)
	{
		base.BeginRelocating(buildingID, ref data);
		DistrictManager instance = Singleton<DistrictManager>.instance;
		byte park = instance.GetPark(data.m_position);
		if (m_ruin)
		{
			// Removed from the current park while moving; EndRelocating adds it back at the new
			// position.
			instance.m_parks.m_buffer[park].m_decorationCount2 -= 100u;
		}
		else
		{
			instance.m_parks.m_buffer[park].m_decorationCount -= 100u;
		}
	}

	public override void EndRelocating(ushort buildingID, ref Building data)
	{
		base.EndRelocating(buildingID, ref data);
		DistrictManager instance = Singleton<DistrictManager>.instance;
		byte park = instance.GetPark(data.m_position);
		if (m_ruin)
		{
			instance.m_parks.m_buffer[park].m_decorationCount2 += 100u;
		}
		else
		{
			instance.m_parks.m_buffer[park].m_decorationCount += 100u;
		}
	}

	public override void SimulationStep(ushort buildingID, ref Building data)
	{
		base.SimulationStep(buildingID, ref data);
		if ((data.m_flags & Building.Flags.Demolishing) != 0)
		{
			// Completes the demolition that CollapseBuilding only flagged.
			Singleton<BuildingManager>.instance.ReleaseBuilding(buildingID);
		}
	}

	public override void SimulationStep(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
		base.SimulationStep(buildingID, ref buildingData, ref frameData);
		// The radius is 8 per cell of the larger side, so a 4x2 building reaches 32.
		float num = Mathf.Max(buildingData.Width, buildingData.Length) * 8f;
		Singleton<ImmaterialResourceManager>.instance.AddResource(ImmaterialResourceManager.Resource.Attractiveness, 15, buildingData.m_position, num);
	}

	public override bool CollapseBuilding(ushort buildingID, ref Building data, InstanceManager.Group group, bool testOnly, bool demolish, int burnAmount)
	{
		if (demolish)
		{
			// A test call reports that demolition is possible without setting the flag.
			if (!testOnly)
			{
				data.m_flags |= Building.Flags.Demolishing;
			}
			return true;
		}
		return false;
	}

	public override void GetTerrainLimits(ushort buildingID, ref Building data, Vector3 meshPosition, out float min, out float max)
	{
		// By default the ground may sit up to 255 below the mesh, with no real upper bound.
		min = meshPosition.y - 255f;
		max = 1000000f;
		if (m_info.m_requireHeightMap && (m_info.m_placementMode == BuildingInfo.PlacementMode.Roadside || m_info.m_placementMode == BuildingInfo.PlacementMode.OnGround || m_info.m_placementMode == BuildingInfo.PlacementMode.PathsideOrGround))
		{
			// Height-mapped ground, roadside and pathside placements are limited to
			// m_maxHeightOffset either way.
			min = meshPosition.y - m_info.m_maxHeightOffset;
			max = meshPosition.y + m_info.m_maxHeightOffset;
		}
		if ((data.m_flags & Building.Flags.FixedHeight) != 0)
		{
			// FixedHeight stops the terrain from rising above the mesh.
			max = meshPosition.y;
		}
	}

	public override int GetConstructionCost()
	{
		// The cost is 100000 when m_ruin is set and 10000 otherwise, before the economy wrapper
		// adjusts it.
		int cost = m_ruin ? 100000 : 10000;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
		return cost;
	}

	public override int GetRefundAmount(ushort buildingID, ref Building data)
	{
		// Removing a decoration never refunds money.
		return 0;
	}

	public override bool AllowOverlap(BuildingInfo other)
	{
		// Overlap is allowed only with Beautification buildings, and only while m_allowOverlap is
		// set.
		return m_allowOverlap && other.m_class.m_service == ItemClass.Service.Beautification;
	}
}
