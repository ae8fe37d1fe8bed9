using ColossalFramework;
using ColossalFramework.Threading;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public sealed class EducationPanel : GeneratedScrollPanel
{
	public EducationPanel()
	{
	}

	public override ItemClass.Service service
	{
		get { return ItemClass.Service.Education; }
	}

	public override void RefreshPanel()
	{
		base.RefreshPanel();
		PopulateAssets(AssetFilter.Building);
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
        var obj = comp.objectUserData;
        BuildingInfo info;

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
    }
}

#if ALLINONE
public class EducationGroupPanel : GeneratedGroupPanel
{
    public EducationGroupPanel()
    {
    }

    public override ItemClass.Service service
    {
        get { return ItemClass.Service.Education; }
    }

    public override GroupFilter groupFilter
    {
        get { return GroupFilter.Building; }
    }

    protected override int GetCategoryOrder(string name)
    {
        switch (name)
        {
            case "EducationDefault":
                return 0;
            case "MonumentModderPack":
                return 1;
            default:
                return int.MaxValue;
        }
    }
}
#endif
