/*
 * Lists wonder buildings under no service, and clicking one switches to the building tool with
 * that building as the prefab to place.
 */
using ColossalFramework.UI;

public sealed class WondersPanel : GeneratedScrollPanel
{
	public override ItemClass.Service service { get { return ItemClass.Service.None; } }

	public override void RefreshPanel()
	{
		base.RefreshPanel();

		PopulateAssets(AssetFilter.Wonder);
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
		var o = comp.objectUserData;
		var buildingInfo = o as BuildingInfo;

		if (buildingInfo != null) {
			var tool = ToolsModifierControl.SetTool<BuildingTool>();
			if (tool != null) {
				tool.m_prefab = buildingInfo;
				tool.m_relocate = 0;
			}
		}
	}
}
