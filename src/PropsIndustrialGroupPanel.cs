/*
 * Builds the industrial prop categories as three groups: containers, construction materials and
 * structures. Each is tagged "Props" with the PROPS_CATEGORY key and shown under the prop filter
 * for any service.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class PropsIndustrialGroupPanel : GeneratedGroupPanel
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
		CreateGroupItem(new GroupInfo("PropsIndustrialContainers", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsIndustrialConstructionMaterials", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");
		CreateGroupItem(new GroupInfo("PropsIndustrialStructures", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");

		return true;
	}

	/// <summary>
	/// Ranks containers 0, construction materials 1 and structures 2; any other name, such as a
	/// misspelled group, falls to int.MaxValue.
	/// </summary>
	protected override int GetCategoryOrder(string name)
	{
		switch(name)
		{
			case "PropsIndustrialContainers":
				return 0;

			case "PropsIndustrialConstructionMaterials":
				return 1;

			case "PropsIndustrialStructures":
				return 2;

			default:
				return int.MaxValue;
		}
	}
}
