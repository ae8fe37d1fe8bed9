using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;

public sealed class FireDepartmentPanel : GeneratedScrollPanel
{
	public FireDepartmentPanel()
	{
	}

	public override ItemClass.Service service
	{
		get { return ItemClass.Service.FireDepartment; }
	}

	protected override bool IsServiceValid(PrefabInfo info)
	{
		var services = info.GetService();
		return services == service || services == ItemClass.Service.Disaster;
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
public class FireDepartmentGroupPanel : GeneratedGroupPanel
{
    public FireDepartmentGroupPanel()
    {
    }

    public override ItemClass.Service service
    {
        get { return ItemClass.Service.FireDepartment; }
    }

    protected override bool IsServiceValid(PrefabInfo info)
    {
        var services = info.GetService();
        return services == service || services == ItemClass.Service.Disaster;
    }

    public override GroupFilter groupFilter
    {
        get { return GroupFilter.Building; }
    }

    protected override int GetCategoryOrder(string name)
    {
        switch (name)
        {
            case "FireDepartmentFire":
                return 0;
            case "FireDepartmentDisaster":
                return 1;
            default:
                return int.MaxValue;
        }
    }
}
#endif
