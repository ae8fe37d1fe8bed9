/*
 * Lists the water service's networks and buildings in a scroll panel. Clicking a network picks the
 * net tool and shows pipe options; clicking a building picks the building tool with every option
 * panel hidden.
 */
using ColossalFramework.UI;

public sealed class WaterAndSewagePanel : GeneratedScrollPanel
{
	public override ItemClass.Service service { get { return ItemClass.Service.Water; } }

	public override void RefreshPanel()
	{
		base.RefreshPanel();

		PopulateAssets(AssetFilter.Net | AssetFilter.Building);
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
		object o = comp.objectUserData;
		var netInfo = o as NetInfo;
		var buildingInfo = o as BuildingInfo;

		// The clicked button's user data decides which tool is picked; an entry that is neither
		// type does nothing.
		if (netInfo != null) {
			var tool = ToolsModifierControl.SetTool<NetTool>();
			if (tool != null) {
				ShowPipesOptionPanel();
				tool.Prefab = netInfo;
			}
		}

		if (buildingInfo != null) {
			var tool = ToolsModifierControl.SetTool<BuildingTool>();
			if (tool != null) {
				HideAllOptionPanels();
				tool.m_prefab = buildingInfo;
				tool.m_relocate = 0;
			}
		}
	}
}
