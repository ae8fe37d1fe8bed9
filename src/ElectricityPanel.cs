using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;

public sealed class ElectricityPanel : GeneratedScrollPanel
{
	public ElectricityPanel()
	{
	}

	public override ItemClass.Service service
	{
		get { return ItemClass.Service.Electricity; }
	}

	public override void RefreshPanel()
	{
		base.RefreshPanel();
		PopulateAssets(AssetFilter.Net | AssetFilter.Building);
	}

    protected override void OnButtonClicked(UIComponent comp)
    {
        var obj = comp.objectUserData;
        NetInfo info;
        BuildingInfo info2;

        info = obj as NetInfo;
        if (info != null)
        {
            ShowPowerLinesOptionPanel();
            var tool = ToolsModifierControl.SetTool<NetTool>();
            if (tool != null)
            {
                tool.Prefab = info;
            }
        }

        info2 = obj as BuildingInfo;
        if (info2 != null)
        {
            HidePowerLinesOptionPanel();
            var tool = ToolsModifierControl.SetTool<BuildingTool>();
            if (tool != null)
            {
                tool.m_prefab = info2;
                tool.m_relocate = 0;
            }
        }
    }
}

#if ALLINONE
public class ElectricityGroupPanel : GeneratedGroupPanel
{
    public ElectricityGroupPanel()
    {
    }

    public override ItemClass.Service service
    {
        get { return ItemClass.Service.Electricity; }
    }

    public override GroupFilter groupFilter
    {
        get { return GroupFilter.Building; }
    }

    protected override int GetCategoryOrder(string name)
    {
        switch (name)
        {
            case "ElectricityDefault":
                return 0;
            case "MonumentModderPack":
                return 1;
            default:
                return int.MaxValue;
        }
    }
}
#endif
