using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

// Common part of roads, dams and road bridges: traffic rules and street names.
public class RoadBaseAI : PlayerNetAI
{
	[CustomizableProperty("Highway Rules", "Properties")]
	public bool m_highwayRules;

	[CustomizableProperty("Traffic Lights", "Properties")]
	public bool m_trafficLights;

	public override bool WorksAsNet()
	{
		return true;
	}

	public override void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
	{
		mode = InfoManager.InfoMode.Traffic;
		subMode = InfoManager.SubInfoMode.Default;
	}

	public override Color GetColor(ushort segmentID, ref NetSegment data, InfoManager.InfoMode infoMode)
	{
		if (infoMode == InfoManager.InfoMode.Traffic)
		{
			// Green to red as the traffic counted on the segment per metre grows.
			InfoProperties properties = Singleton<InfoManager>.instance.m_properties;
			float density = data.m_trafficBuffer / Mathf.Max(1f, data.m_averageLength);
			return Color.Lerp(properties.m_modeProperties[(int)infoMode].m_targetColor, properties.m_modeProperties[(int)infoMode].m_negativeColor, Mathf.Clamp01(density * 0.01f));
		}
		return base.GetColor(segmentID, ref data, infoMode);
	}

	public override void UpdateNodeFlags(ushort nodeID, ref NetNode data)
	{
		base.UpdateNodeFlags(nodeID, ref data);
		// Junctions of roads with traffic lights get them unless the player changed that.
		if ((data.m_flags & NetNode.Flags.CustomTrafficLights) == NetNode.Flags.None)
		{
			if ((data.m_flags & NetNode.Flags.Junction) != NetNode.Flags.None && m_trafficLights)
			{
				data.m_flags |= NetNode.Flags.TrafficLights;
			}
			else
			{
				data.m_flags &= ~NetNode.Flags.TrafficLights;
			}
		}
	}

	// A random street name from the localized list; the randomizer is seeded per segment so the
	// name stays the same.
	protected string GenerateStreetName(ref Randomizer randomizer)
	{
		uint count = Locale.Count("STREET_NAME");
		if (count == 0)
		{
			return string.Empty;
		}
		return Locale.Get("STREET_NAME", randomizer.Int32(count));
	}
}
