/*
 * Builds the prop billboard categories as four groups. Each is tagged with the "Props" category
 * and the PROPS_CATEGORY key, and is shown under the prop filter for any prefab service.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class PropsBillboardsGroupPanel : GeneratedGroupPanel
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
		CreateGroupItem(new GroupInfo("PropsBillboardsLogo", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsBillboardsSmallBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsBillboardsMediumBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsBillboardsLargeBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");

		return true;
	}

	/// <summary>
	/// Ranks the four billboard group names from logo (0) up to large billboard (3); any other name
	/// gets int.MaxValue, which is above every listed rank.
	/// </summary>
	protected override int GetCategoryOrder(string name)
	{
		switch(name)
		{
			case "PropsBillboardsLogo":
				return 0;

			case "PropsBillboardsSmallBillboard":
				return 1;

			case "PropsBillboardsMediumBillboard":
				return 2;

			case "PropsBillboardsLargeBillboard":
				return 3;

			default:
				return int.MaxValue;
		}
	}
}
