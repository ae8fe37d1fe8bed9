/*
 * Shows the road prefab currently being edited as a single button and turns a click on it into
 * road placement. RefreshPanel stores that prefab in the button's objectUserData, and
 * OnButtonClicked reads it back. Only when it is a NetInfo does the click open the road options
 * and hand the prefab to the net tool.
 */
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class EditRoadPlacementPanel : GeneratedScrollPanel
{
	protected override void OnButtonClicked(UIComponent comp)
	{
		NetInfo netInfo = comp.objectUserData as NetInfo;

		if (netInfo != null)
		{
			ShowRoadsOptionPanel();

			NetTool netTool = ToolsModifierControl.SetTool<NetTool>();

			if (netTool != null)
			{
				netTool.Prefab = netInfo;
			}
		}
	}

	public override ItemClass.Service service
	{
		get
		{
			return ItemClass.Service.None;
		}
	}

	public override void RefreshPanel()
	{
		base.RefreshPanel();

		PrefabInfo netInfo = ToolsModifierControl.toolController.m_editPrefabInfo;

		string tooltip = TooltipHelper.Format(
			LocaleFormatter.Title, Locale.Get("CUSTOM_ROAD_TOOLTIP_TITLE"),
			LocaleFormatter.Sprite, "Basic Road",
			LocaleFormatter.Text, Locale.Get("CUSTOM_ROAD_TOOLTIP_DESC"));

		UIComponent button = SpawnEntry(netInfo.name, tooltip, netInfo.m_Thumbnail, netInfo.m_Atlas, tooltipBox, true);

		button.objectUserData = netInfo;
	}
}
