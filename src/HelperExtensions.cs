/*
 * Extension methods that turn game enum values and their position data into locale strings and
 * sprite names, and that test or combine bits on several flag enums. Each method is a single
 * lookup or bitwise operation, and none of them shares state.
 */
using System.Runtime.CompilerServices;
using ColossalFramework;
using ColossalFramework.Globalization;


public static class HelperExtensions
{
	/// <summary>
	/// This uses the zone's Name() result as the key under ZONEDBUILDING_TITLE, while the
	/// PositionData overloads below use enumName as the key.
	/// </summary>
	public static string GetLocalizedBuildingType(this ItemClass.Zone zone)
	{
		return Locale.Get("ZONEDBUILDING_TITLE", zone.Name());
	}

	/// <summary>
	/// The sprite name is the enum name with a fixed prefix, so a service whose enumName is Water
	/// gives ToolbarIconWater.
	/// </summary>
	public static string GetIconSpriteName(this PositionData<ItemClass.Service> service)
	{
		return "ToolbarIcon" + service.enumName;
	}

	/// <summary>
	/// When the matching DLC is owned, Water and FireDepartment switch to the MAIN_TOOL_WW and
	/// MAIN_TOOL_ND locale ids. That means their displayed name depends on ownership. All other
	/// services, and these two without the DLC, use MAIN_TOOL.
	/// </summary>
	public static string GetLocalizedName(this PositionData<ItemClass.Service> service)
	{
		if (service.enumValue == ItemClass.Service.Water && SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC))
		{
			return Locale.Get("MAIN_TOOL_WW", service.enumName);
		}
		if (service.enumValue == ItemClass.Service.FireDepartment && SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
		{
			return Locale.Get("MAIN_TOOL_ND", service.enumName);
		}
		return Locale.Get("MAIN_TOOL", service.enumName);
	}

	public static string GetLocalizedName(this PositionData<ItemClass.SubService> service)
	{
		return Locale.Get("MAIN_TOOL", service.enumName);
	}

	/// <summary>
	/// Every sub-service gets the SubBarPublicTransport prefix, whatever its enum value.
	/// </summary>
	public static string GetIconSpriteName(this PositionData<ItemClass.SubService> service)
	{
		return "SubBarPublicTransport" + service.enumName;
	}

	public static string GetLocalizedName(this PositionData<UnlockManager.Feature> feature)
	{
		return Locale.Get("FEATURES", feature.enumName);
	}

	public static string GetLocalizedName(this PositionData<DistrictPolicies.Types> type)
	{
		return Locale.Get("POLICIES", type.enumName);
	}

	public static string GetLocalizedName(this PositionData<DistrictPolicies.Policies> type)
	{
		return Locale.Get("POLICIES", type.enumName);
	}

	public static string GetLocalizedName(this PositionData<ItemClass.Zone> type)
	{
		return Locale.Get("ZONING_TITLE", type.enumName);
	}

	public static string GetLocalizedDescription(this PositionData<ItemClass.Zone> type)
	{
		return Locale.Get("ZONING_DESC", type.enumName);
	}

	/// <summary>
	/// This returns true only when every bit of flag is also set in filter. A multi-bit flag needs
	/// all of its bits, and a zero flag always returns true.
	/// </summary>
	public static bool IsFlagSet(this GeneratedScrollPanel.AssetFilter filter, GeneratedScrollPanel.AssetFilter flag)
	{
		return (filter & flag) == flag;
	}

	public static bool IsFlagSet(this GeneratedGroupPanel.GroupFilter filter, GeneratedGroupPanel.GroupFilter flag)
	{
		return (filter & flag) == flag;
	}

	public static bool IsFlagSet(this ItemClass.Availability filter, ItemClass.Availability flag)
	{
		return (filter & flag) == flag;
	}

	/// <summary>
	/// Enums are values, so the caller must assign the returned value; the argument itself is not
	/// changed.
	/// </summary>
	public static ItemClass.Availability SetFlags(this ItemClass.Availability value, ItemClass.Availability flags)
	{
		return value | flags;
	}

	public static bool IsFlagSet(this AssetEditorRoadUtils.ElevationErrors errors, AssetEditorRoadUtils.ElevationErrors flag)
	{
		return (errors & flag) == flag;
	}

	public static bool IsFlagSet(this VehicleInfo.VehicleType types, VehicleInfo.VehicleType flag)
	{
		return (types & flag) == flag;
	}

	/// <summary>
	/// The category of the policy's [EnumPosition] attribute (Industry, Services, Park, ...), null
	/// when it has none.
	/// </summary>
	public static string Category(this DistrictPolicies.Policies policy)
	{
		// GetField looks for a field named after the value's ToString(). A combined or undefined
		// value has no such field, so the method falls through to null.
		System.Reflection.FieldInfo field = typeof(DistrictPolicies.Policies).GetField(policy.ToString());
		if (field != null)
		{
			// If more than one EnumPosition attribute is returned, the first one with a non-null
			// category wins.
			foreach (EnumPositionAttribute attribute in field.GetCustomAttributes(typeof(EnumPositionAttribute), false))
			{
				if (attribute.category != null)
				{
					return attribute.category;
				}
			}
		}
		return null;
	}
}
