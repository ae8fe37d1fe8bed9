/*
 * Dam network segment that acts as a building rather than as a traversable net, can be built on
 * water, and borrows its figures from a power-house building. Construction cost combines segment
 * length and average elevation. The tooltip and the production estimate read electricity,
 * pollution, water and upkeep values from the power-house building's AI and give no text when that
 * AI is absent. Demolishing an untouchable segment also collapses its first owning ancestor
 * building that is not untouchable, but only after that building accepts a first collapse call.
 */
using System;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Threading;
using UnityEngine;

public class DamAI : RoadBaseAI
{
	public BuildingInfo m_powerHouse;

	public BuildingInfo m_nodeBuilding;

	/// <summary>
	/// Cost per elevation unit, where one unit is 4 units of average height.
	/// </summary>
	[CustomizableProperty("Elevation Cost", "Properties")]
	public int m_elevationCost = 2000;

	[CustomizableProperty("Power House Offset Bottom", "Properties")]
	public float m_powerHouseOffsetBottom;

	[CustomizableProperty("Power House Offset Top", "Properties")]
	public float m_powerHouseOffsetTop;

	public DamAI()
	{
	}

	public override string GetConstructionInfo(int productionRate)
	{
		string result;
		if ((object)this.m_powerHouse.m_buildingAI != null)
		{
			int minProduction = 0;
			int maxProduction = 0;
			this.m_powerHouse.m_buildingAI.GetElectricityProduction(out minProduction, out maxProduction);
			// Integer estimate: for example, maxProduction 1000 at productionRate 100 gives 1000 *
			// 100 * 16 / 100000 = 16. A power house without a building AI gives null.
			result = StringUtils.SafeFormat(Locale.Get("TOOL_ELECTRICITY_ESTIMATE"), maxProduction * productionRate * 16 / 100000);
		}
		else
		{
			result = null;
		}
		return result;
	}

	public override void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
	{
		mode = InfoManager.InfoMode.Electricity;
		subMode = InfoManager.SubInfoMode.WaterPower;
	}

	public override int GetConstructionCost(Vector3 startPos, Vector3 endPos, float startHeight, float endHeight)
	{
		// Both length and average height are turned into whole units by rounding after adding 0.1.
		// For example, length 100 gives 12.6, so 13 length units; heights 20 and 10 average 15,
		// giving 3.85, so 4 elevation units. Negative heights count as 0.
		float length = VectorUtils.LengthXZ(endPos - startPos);
		float elevation = (Mathf.Max(0f, startHeight) + Mathf.Max(0f, endHeight)) * 0.5f;
		int lengthUnits = Mathf.RoundToInt(length / 8f + 0.1f);
		int elevationUnits = Mathf.RoundToInt(elevation / 4f + 0.1f);
		int cost = this.m_constructionCost * lengthUnits + this.m_elevationCost * elevationUnits;
		// The economy wrapper may adjust the computed cost before it is returned.
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, this.m_info.m_class.m_service, this.m_info.m_class.m_subService, this.m_info.m_class.m_level);
		return cost;
	}

	public override float GetNodeInfoPriority(ushort segmentID, ref NetSegment data)
	{
		// Adding the half width ranks a wider dam above a narrower one.
		return 20000f + this.m_info.m_halfWidth;
	}

	public override bool DisplayTempSegment()
	{
		return true;
	}

	public override bool BuildOnWater()
	{
		return true;
	}

	public override bool LinearMiddleHeight()
	{
		return true;
	}

	public override NetInfo GetInfo(float minElevation, float maxElevation, float length, bool incoming, bool outgoing, bool curved, bool enableDouble, ref ToolBase.ToolErrors errors)
	{
		// Heights above 255 set an error flag, but this info is still returned, so the caller
		// decides what to do.
		if (maxElevation > 255f)
		{
			errors = errors | ToolBase.ToolErrors.HeightTooHigh;
		}
		return this.m_info;
	}

	public override void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
	{
		// Only nodes with the Middle flag get the node building; the height offset is -100 either
		// way.
		if ((data.m_flags & NetNode.Flags.Middle) == NetNode.Flags.None)
		{
			building = null;
			heightOffset = -100f;
		}
		else
		{
			building = this.m_nodeBuilding;
			heightOffset = -100f;
		}
	}

	public override void GetRayCastHeights(ushort segmentID, ref NetSegment data, out float leftMin, out float rightMin, out float max)
	{
		leftMin = this.m_info.m_minHeight;
		rightMin = this.m_info.m_minHeight;
		max = 0f;
	}

	protected override bool HasMaintenanceCost(ushort segmentID, ref NetSegment data)
	{
		// Segments flagged Original are exempt from maintenance; all others have it.
		return (data.m_flags & NetSegment.Flags.Original) == NetSegment.Flags.None;
	}

	public override bool CollapseSegment(ushort segmentID, ref NetSegment data, InstanceManager.Group group, bool demolish)
	{
		// Non-demolish collapses are refused, so the segment stays.
		if (!demolish)
		{
			return false;
		}
		BuildingManager instance = Singleton<BuildingManager>.instance;
		ushort buildingID = 0;
		if ((data.m_flags & NetSegment.Flags.Untouchable) != NetSegment.Flags.None)
		{
			// The owner search uses a 363 unit range, and the loop then climbs parent links while
			// the current building is untouchable. It ends on the first ancestor that is not
			// untouchable, or on 0.
			buildingID = NetSegment.FindOwnerBuilding(segmentID, 363f);
			int count = 0;
			while (buildingID != 0 && (instance.m_buildings.m_buffer[(int)buildingID].m_flags & Building.Flags.Untouchable) != Building.Flags.None)
			{
				buildingID = instance.m_buildings.m_buffer[(int)buildingID].m_parentBuilding;
				if (++count >= 49152)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, string.Concat("Invalid list detected!\n", Environment.StackTrace));
					break;
				}
			}
		}
		if (buildingID != 0)
		{
			BuildingInfo info = instance.m_buildings.m_buffer[(int)buildingID].Info;
			// A building that is not already demolishing gets a first collapse call; if that call
			// returns false, the segment is left as it is.
			if ((instance.m_buildings.m_buffer[(int)buildingID].m_flags & Building.Flags.Demolishing) == Building.Flags.None && !info.m_buildingAI.CollapseBuilding(buildingID, ref instance.m_buildings.m_buffer[(int)buildingID], group, true, true, 0))
			{
				return false;
			}
		}
		Singleton<NetManager>.instance.ReleaseSegment(segmentID, false);
		// The second collapse call happens after the segment is released, with the first boolean
		// argument now false.
		if (buildingID != 0)
		{
			BuildingInfo info2 = instance.m_buildings.m_buffer[(int)buildingID].Info;
			info2.m_buildingAI.CollapseBuilding(buildingID, ref instance.m_buildings.m_buffer[(int)buildingID], group, false, true, 0);
		}
		return true;
	}

	public override void ParentCollapsed(ushort segmentID, ref NetSegment data, InstanceManager.Group group)
	{
	}

	public override bool WorksAsBuilding()
	{
		return true;
	}

	public override bool WorksAsNet()
	{
		return false;
	}

	public override bool ShowTerrainTopography()
	{
		return true;
	}

	public override string GetLocalizedTooltip()
	{
		string productionText;
		if ((object)this.m_powerHouse.m_buildingAI != null)
		{
			int minProduction = 0;
			int maxProduction = 0;
			this.m_powerHouse.m_buildingAI.GetElectricityProduction(out minProduction, out maxProduction);
			if (maxProduction <= minProduction)
			{
				// Values are multiplied by 16 and rounded up to thousands: maxProduction 500 gives
				// (8000 + 999) / 1000 = 8. A single value appears when max does not exceed min;
				// otherwise a range is shown.
				productionText = LocaleFormatter.FormatGeneric("AIINFO_ELECTRICITY_PRODUCTION", new object[] { (maxProduction * 16 + 999) / 1000 });
			}
			else
			{
				productionText = LocaleFormatter.FormatGeneric("AIINFO_ELECTRICITY_PRODUCTION_RANGE", new object[] { (minProduction * 16 + 999) / 1000, (maxProduction * 16 + 999) / 1000 });
			}
			int groundPollution = 0;
			int noisePollution = 0;
			this.m_powerHouse.m_buildingAI.GetPollutionAccumulation(out groundPollution, out noisePollution);
			int maintenanceCost = this.m_powerHouse.m_buildingAI.GetMaintenanceCost();
			return TooltipHelper.Format(new string[] { LocaleFormatter.Info1, LocaleFormatter.FormatGeneric("AIINFO_WATER_CONSUMPTION", new object[] { this.m_powerHouse.m_buildingAI.GetWaterConsumption() * 16 }), LocaleFormatter.Info2, productionText, LocaleFormatter.Pollution, LocaleFormatter.FormatGeneric("AIINFO_POLLUTION", new object[] { groundPollution }), LocaleFormatter.NoisePollution, LocaleFormatter.FormatGeneric("AIINFO_NOISEPOLLUTION", new object[] { noisePollution }), LocaleFormatter.Cost, LocaleFormatter.FormatCost(this.GetConstructionCost(), true), LocaleFormatter.Upkeep, LocaleFormatter.FormatUpkeep(maintenanceCost, false), LocaleFormatter.IsUpkeepVisible, (maintenanceCost != 0).ToString() });
		}
		else
		{
			productionText = null;
		}
		return productionText;
	}

	public override string GenerateName(ushort segmentID, ref NetSegment data)
	{
		// Seeding from the segment's name seed makes the same segment always produce the same
		// pattern choice and street name.
		Randomizer randomizer = new Randomizer((int)data.m_nameSeed);
		string pattern;
		// Only dams whose vehicle types include Car get a name; all others get an empty string.
		if ((this.m_info.m_vehicleTypes & VehicleInfo.VehicleType.Car) != VehicleInfo.VehicleType.None)
		{
			pattern = "ROAD_NAME_PATTERN";
		}
		else
		{
			pattern = null;
		}
		if (pattern == null)
		{
			return string.Empty;
		}
		uint count = Locale.Count(pattern);
		string format = Locale.Get(pattern, randomizer.Int32(count));
		string streetName = base.GenerateStreetName(ref randomizer);
		return StringUtils.SafeFormat(format, streetName);
	}
}
