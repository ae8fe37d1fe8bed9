/*
 * Lists every prop asset, sorted with ItemsGenericSort, and then refreshes the DLC badges.
 * Clicking a button selects the prop tool and gives it the chosen prefab.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class PropsPanel : GeneratedScrollPanel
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

	public override void RefreshPanel()
	{
		base.RefreshPanel();

		PopulateAssets(AssetFilter.Prop, ItemsGenericSort);

		RefreshDLCBadges();
	}

	protected override void OnButtonClicked(UIComponent comp) {
		PrefabInfo info;
		// Only a resolved PropInfo reaches the prop tool; a button that holds any other prefab
		// type is ignored.
		if(GetInfo(comp, out info) && info is PropInfo)
		{
			PropTool propTool = ToolsModifierControl.SetTool<PropTool>();

			if(propTool != null)
			{
				propTool.m_prefab = (PropInfo)info;
			}
		}
	}
}
