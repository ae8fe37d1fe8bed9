/*
 * Builds one button per resource enum value. Clicking a button switches to the resource tool set
 * to that resource and shows the brush options. A button's index also serves as its position in
 * kResources.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class ResourcePanel : GeneratedScrollPanel
{
	private static readonly PositionData<NaturalResourceManager.Resource>[] kResources = Utils.GetOrderedEnumData<NaturalResourceManager.Resource>("Resource");

	private UIPanel m_OptionsBrushPanel;

	public override ItemClass.Service service
	{
		get
		{
			return ItemClass.Service.None;
		}
	}

	public override UIVerticalAlignment buttonsAlignment
	{
		get
		{
			return UIVerticalAlignment.Bottom;
		}
	}

	protected override void OnHideOptionBars()
	{
		if (m_OptionsBrushPanel != null)
		{
			m_OptionsBrushPanel.Hide();
		}
	}

	protected override void Start()
	{
		if (m_OptionsBar != null)
		{
			if (m_OptionsBrushPanel == null)
			{
				// Looked up once from the options bar. It stays null if the bar or the panel is
				// missing, and every later use checks for that.
				m_OptionsBrushPanel = m_OptionsBar.Find<UIPanel>("BrushPanel");
			}
		}
		base.Start();
	}

	public override void RefreshPanel()
	{
		// Background
		base.RefreshPanel();

		for (int index = 0; index < kResources.Length; index++)
		{
			SpawnEntry(kResources[index].enumName, index);
		}
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
		ResourceTool tool = ToolsModifierControl.SetTool<ResourceTool>();
		if (tool != null)
		{
			// The brush options are shown only when SetTool returned a tool.
			if (m_OptionsBrushPanel != null)
			{
				m_OptionsBrushPanel.isVisible = true;
			}
			// zOrder is the index given to SpawnEntry, so button order must follow kResources
			// order.
			int index = comp.zOrder;
			tool.m_resource = kResources[index].enumValue;
		}
	}

	private UIButton SpawnEntry(string name, int index)
	{
		string tooltip = TooltipHelper.Format(
			"title", Locale.Get("RESOURCE_TITLE", name),
			"sprite", name,
			"text", Locale.Get("RESOURCE_DESC", name));

		return CreateButton(name, tooltip, "Resource" + name, index, tooltipBox);
	}
}
