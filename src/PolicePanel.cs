/*
 * Scroll panel of police buildings. RefreshPanel runs the base refresh and then populates building
 * assets. Clicking a button whose user data is a BuildingInfo switches to the building tool with
 * that prefab as a new placement.
 */
using ColossalFramework;
using ColossalFramework.UI;

public sealed class PolicePanel : GeneratedScrollPanel
{
    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.PoliceDepartment;
        }
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();
        this.PopulateAssets(AssetFilter.Building);
    }

    protected override void OnButtonClicked(UIComponent comp)
    {
        var data = comp.objectUserData;
        // Buttons whose data is not a BuildingInfo do nothing.
        var buildingInfo = data as BuildingInfo;
        if (buildingInfo != null)
        {
            BuildingTool buildingTool = ToolsModifierControl.SetTool<BuildingTool>();
            if (buildingTool != null)
            {
                buildingTool.m_prefab = buildingInfo;
                buildingTool.m_relocate = 0;
            }
        }
    }
}
