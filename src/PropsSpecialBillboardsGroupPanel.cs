/*
 * Builds the special billboard categories as six groups: random logos, random small, medium and
 * large billboards, 3D billboards and animated billboards. Each is tagged "Props" with the
 * PROPS_CATEGORY key and shown under the prop filter for any prefab service.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class PropsSpecialBillboardsGroupPanel : GeneratedGroupPanel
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
		CreateGroupItem(new GroupInfo("PropsBillboardsRandomLogo", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsSpecialBillboardsRandomSmallBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsSpecialBillboardsRandomMediumBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsSpecialBillboardsRandomLargeBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsSpecialBillboards3DBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsSpecialBillboardsAnimatedBillboard", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");

		return true;
	}

	/// <summary>
	/// Maps each special billboard group name to a rank, with random medium at 2, random large at
	/// 3, 3D at 4 and animated at 5; a name not listed returns int.MaxValue, above every listed
	/// rank.
	/// </summary>
	protected override int GetCategoryOrder(string name)
	{
		switch(name)
		{
			case "PropsBillboardsRandomLogo":
				return 1;

			case "PropsSpecialBillboardsRandomSmallBillboard":
				return 1;

			case "PropsSpecialBillboardsRandomMediumBillboard":
				return 2;

			case "PropsSpecialBillboardsRandomLargeBillboard":
				return 3;

			case "PropsSpecialBillboards3DBillboard":
				return 4;

			case "PropsSpecialBillboardsAnimatedBillboard":
				return 5;

			default:
				return int.MaxValue;
		}
	}
}
