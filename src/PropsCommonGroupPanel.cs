/*
 * Builds the common prop categories as five groups: accessories, garbage, communications, streets
 * and lights. Each is tagged "Props" with the PROPS_CATEGORY key and shown under the prop filter,
 * with every prefab service accepted.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class PropsCommonGroupPanel : GeneratedGroupPanel
{
	public override ItemClass.Service service
	{
		get
		{
			return ItemClass.Service.None;
		}
	}

	protected override bool IsServiceValid(PrefabInfo info)
	{
		return true;
	}

	public override GroupFilter groupFilter
	{
		get
		{
			return GroupFilter.Prop;
		}
	}

	protected override bool CustomRefreshPanel()
	{		
		CreateGroupItem(new GroupInfo("PropsCommonAccessories", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsCommonGarbage", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsCommonCommunications", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsCommonStreets", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsCommonLights", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");

		return true;
	}

	/// <summary>
	/// Maps each common group name to a rank, from accessories at 0 through lights at 4, in the
	/// order CustomRefreshPanel creates them; a name that matches none of them gets int.MaxValue,
	/// higher than any listed rank.
	/// </summary>
	protected override int GetCategoryOrder(string name)
	{
		switch(name)
		{
			case "PropsCommonAccessories":
				return 0;

			case "PropsCommonGarbage":
				return 1;

			case "PropsCommonCommunications":
				return 2;

			case "PropsCommonStreets":
				return 3;

			case "PropsCommonLights":
				return 4;

			default:
				return int.MaxValue;
		}
	}
}
