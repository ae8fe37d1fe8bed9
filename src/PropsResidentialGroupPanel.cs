/*
 * Builds the residential prop categories as four groups: home yard, ground tiles, rooftop access
 * and random rooftop access. Each is tagged "Props" with the PROPS_CATEGORY key and shown under
 * the prop filter.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class PropsResidentialGroupPanel : GeneratedGroupPanel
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
		CreateGroupItem(new GroupInfo("PropsResidentialHomeYard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsResidentialGroundTiles", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsResidentialRooftopAccess", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsResidentialRandomRooftopAccess", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");

		return true;
	}

	/// <summary>
	/// Ranks home yard 0, ground tiles 1, rooftop access 2 and random rooftop access 3; any other
	/// name yields int.MaxValue, which is above all of them.
	/// </summary>
	protected override int GetCategoryOrder(string name)
	{
		switch(name)
		{
			case "PropsResidentialHomeYard":
				return 0;

			case "PropsResidentialGroundTiles":
				return 1;

			case "PropsResidentialRooftopAccess":
				return 2;

			case "PropsResidentialRandomRooftopAccess":
				return 3;

			default:
				return int.MaxValue;
		}
	}
}
