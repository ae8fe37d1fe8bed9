/*
 * Builds the garbage service scroll panel from building and network assets. Clicking a button
 * selects BuildingTool or NetTool according to the asset type stored in that button.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;

public sealed class GarbagePanel : GeneratedScrollPanel
{
	public GarbagePanel()
	{
	}

	public override ItemClass.Service service
	{
		get { return ItemClass.Service.Garbage; }
	}

	/// <summary>
	/// Widens the base filter so that player-industry and beautification assets appear alongside
	/// garbage ones.
	/// </summary>
	protected override bool IsServiceValid(PrefabInfo info)
	{
		return base.IsServiceValid(info)
			|| info.GetService() == ItemClass.Service.PlayerIndustry
			|| info.GetService() == ItemClass.Service.Beautification;
	}

	public override void RefreshPanel()
	{
		base.RefreshPanel();
		PopulateAssets(AssetFilter.Net | AssetFilter.Building);
	}

    protected override void OnButtonClicked(UIComponent comp)
    {
        var obj = comp.objectUserData;
        BuildingInfo info;
        NetInfo info2;

        // Both type checks run in turn. An asset matching neither type leaves the current tool
        // unchanged.
        info = obj as BuildingInfo;
        if (info != null)
        {
            var tool = ToolsModifierControl.SetTool<BuildingTool>();
            if (tool != null)
            {
                tool.m_prefab = info;
                tool.m_relocate = 0;
            }
        }
        info2 = obj as NetInfo;
        if (info2 != null)
        {
            var tool = ToolsModifierControl.SetTool<NetTool>();
            if (tool != null)
            {
                // The canals option panel opens only when a NetTool was obtained.
                ShowCanalsOptionPanel();
                tool.Prefab = info2;
            }
        }
    }
}
