/*
 * Dummy building that, while being placed, snaps its position onto deposits of a configured
 * natural resource and predicts a production rate from the amount within the extract radius. Both
 * build-position checks first move the position and set the connection segment from the original
 * point to the snapped point, then run the base check.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class ExtractingDummyAI : DummyBuildingAI
{
	[System.NonSerialized]
	public NaturalResourceManager.Resource m_resourceType;
	[System.NonSerialized]
	public float m_extractRadius = 0;
	[System.NonSerialized]
	public int m_extractRate = 0;
	[System.NonSerialized]
	public int m_outputRate = 0;

	public override ToolBase.ToolErrors CheckBuildPositionMainThread(ushort relocateID, ref Vector3 position, ref float angle, float waterHeight, float elevation, ref Segment3 connectionSegment, out int productionRate, out int constructionCost)
	{
		UpdatePosition(ref position, ref angle, ref connectionSegment);
		
		return base.CheckBuildPositionMainThread(relocateID, ref position, ref angle, waterHeight, elevation, ref connectionSegment, out productionRate, out constructionCost);
	}
	
	public override ToolBase.ToolErrors CheckBuildPosition(ushort relocateID, ref Vector3 position, ref float angle, float waterHeight, float elevation, ref Segment3 connectionSegment, out int productionRate, out int constructionCost)
	{
		UpdatePosition(ref position, ref angle, ref connectionSegment);
		
		var result = base.CheckBuildPosition(relocateID, ref position, ref angle, waterHeight, elevation, ref connectionSegment, out productionRate, out constructionCost);
		
		// The production rate is overridden only when a resource type and a nonzero extract rate
		// are set.
		if (m_resourceType != NaturalResourceManager.Resource.None && m_extractRate != 0)
		{
			var amount = Singleton<NaturalResourceManager>.instance.CountResource(m_resourceType, position, m_extractRadius);
			
			if (amount == 0)
			{
				productionRate = 0;
			}
			else
			{
				// Clamped between a tenth of the amount, at least extractRate/100 rounded up, and
				// at most extractRate. With amount 500 and rate 200 the value is 50. That gives
				// (5000+199)/200 = 25 percent, combined by bitwise OR with the constant.
				var limitedAmount = Mathf.Clamp((amount + 9) / 10, (m_extractRate + 99) / 100, m_extractRate);
				
				productionRate = Mathf.Clamp((limitedAmount * 100 + m_extractRate - 1) / m_extractRate, 0, 100) | 268435456;
			}
		}
		
		return result;
	}

    /// <summary>
    /// Sweeps sideways from the position in steps of 33.75 to find the resource-weighted centre of
    /// the first deposit met. It then sweeps along the facing direction around that centre to
    /// centre the position again.
    /// </summary>
    private void UpdatePosition(ref Vector3 position, ref float angle, ref Segment3 connectionSegment)
	{
		if (m_resourceType != NaturalResourceManager.Resource.None)
		{
			var instance = Singleton<TerrainManager>.instance;
			var instance2 = Singleton<NaturalResourceManager>.instance;
			
			connectionSegment.a = position;
			
			var vector = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
			// Rotates the facing direction by 90 degrees to get the sideways sweep axis.
			var vector2 = new Vector3(vector.z, 0f, -vector.x);
			var vector3 = Vector3.zero;
			
			var iter = 0;
			var amount = 0;
			
			// Stops at the first empty sample after resource has been found, or on leaving water
			// for water placement, so only one contiguous deposit counts.
			while (iter < 64)
			{
				var vector4 = position + vector2 * (iter * 33.75f);
				
				if (this.m_info.m_placementMode == BuildingInfo.PlacementMode.OnWater && !instance.HasWater(VectorUtils.XZ(vector4)))
				{
					break;
				}
				
				var num3 = instance2.CountResource(m_resourceType, vector4, 33.75f);
				
				if (num3 != 0)
				{
					vector3 += vector4 * (float)num3;
					amount += num3;
				}
				else if (amount != 0)
				{
					break;
				}

				iter++;
			}
			
			var num4 = 1;
			
			if (amount != 0)
			{
				var vector5 = vector3 / (float)amount;
				
				// The second sweep is sized by how far the position moved. A shift of 200 gives
				// ceil(200/135) = 2, so offsets run from -2 to 1.
				num4 = Mathf.CeilToInt(Vector3.Distance(position, vector5) / 135f);
				position = vector5;
			}
			
			vector3 = Vector3.zero;
			amount = 0;
			
			for (int i = -num4; i < num4; i++)
			{
				var vector6 = position + vector * (i * 33.75f);
				
				if (this.m_info.m_placementMode == BuildingInfo.PlacementMode.OnWater && !instance.HasWater(VectorUtils.XZ(vector6)))
				{
					break;
				}
				
				int num6 = instance2.CountResource(m_resourceType, vector6, 33.75f);
				
				if (num6 != 0)
				{
					vector3 += vector6 * (float)num6;
					amount += num6;
				}
				else if (amount != 0)
				{
					break;
				}
			}
			
			if (amount != 0)
			{
				position = vector3 / (float)amount;
			}
			
			// The connection segment now runs from the position before snapping to the snapped
			// position.
			connectionSegment.b = position;
		}
	}
}
