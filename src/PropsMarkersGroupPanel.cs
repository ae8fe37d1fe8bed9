/*
 * Builds a single "PropsMarkers" group tagged "Props" with the PROPS_CATEGORY key and lists it
 * under the prop filter. IsServiceValid accepts every prefab, and the service reported is None.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class PropsMarkersGroupPanel : GeneratedGroupPanel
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
		CreateGroupItem(new GroupInfo("PropsMarkers", GetCategoryOrder(this.name), "Props"), "PROPS_CATEGORY");

		return true;
	}
}
