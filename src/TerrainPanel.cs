/*
 * Builds one button per terrain tool mode. Clicking a button selects the terrain tool in that mode
 * and shows its option panels. The brush, level-height and undo panels are found once in Start.
 * Each gets a fixed zOrder whenever it is toggled, and OnHideOptionBars hides all three together.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class TerrainPanel : GeneratedScrollPanel
{
	private static readonly PositionData<TerrainTool.Mode>[] kTools = Utils.GetOrderedEnumData<TerrainTool.Mode>();

	private UIPanel m_OptionsUndoTerrainPanel;

	private UIPanel m_OptionsBrushPanel;

	private UIPanel m_OptionsLevelHeightPanel;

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
		ShowBrushOptionsPanel(false);
		ShowUndoTerrainOptionsPanel(false);
		ShowLevelHeightPanel(false);
	}

	protected override void Start()
	{
		if (m_OptionsBar != null)
		{
			if (m_OptionsBrushPanel == null)
			{
				// Each panel is looked up only while its field is null. A missing bar or panel
				// leaves the field null, and the Show helpers then do nothing.
				m_OptionsBrushPanel = m_OptionsBar.Find<UIPanel>("BrushPanel");
			}

			if (m_OptionsLevelHeightPanel == null)
			{
				m_OptionsLevelHeightPanel = m_OptionsBar.Find<UIPanel>("LevelHeightPanel");
			}

			if (m_OptionsUndoTerrainPanel == null)
			{
				m_OptionsUndoTerrainPanel = m_OptionsBar.Find<UIPanel>("UndoTerrainPanel");
			}
		}
		base.Start();
	}

	private void ShowUndoTerrainOptionsPanel(bool show)
	{
		if (m_OptionsUndoTerrainPanel != null)
		{
			m_OptionsUndoTerrainPanel.isVisible = show;
			// The zOrders are fixed per panel (level height 0, brush 1, undo 2) and reapplied on
			// every toggle, so the stacking order stays constant.
			m_OptionsUndoTerrainPanel.zOrder = 2;
		}
	}

	private void ShowBrushOptionsPanel(bool show)
	{
		if (m_OptionsBrushPanel != null)
		{
			m_OptionsBrushPanel.isVisible = show;
			m_OptionsBrushPanel.zOrder = 1;
		}
	}

	private void ShowLevelHeightPanel(bool show)
	{
		if (m_OptionsLevelHeightPanel != null)
		{
			m_OptionsLevelHeightPanel.isVisible = show;
			m_OptionsLevelHeightPanel.zOrder = 0;
		}
	}

	public override void RefreshPanel()
	{
		// Background
		base.RefreshPanel();

		for (int index = 0; index < kTools.Length; index++)
		{
			SpawnEntry(kTools[index].enumName, index);
		}
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
		int index = comp.zOrder;

		TerrainTool tool = ToolsModifierControl.SetTool<TerrainTool>();
		if (tool != null)
		{
			ShowUndoTerrainOptionsPanel(true);
			ShowBrushOptionsPanel(true);
			// Only entries 1 and 3 show the level-height panel, and these positions refer to
			// kTools order.
			if (index == 1 || index == 3)
			{
				ShowLevelHeightPanel(true);
			}
			else
			{
				ShowLevelHeightPanel(false);
			}

			// The mode comes from the same ordered list that created the buttons, so a button's
			// zOrder selects its own mode.
			tool.m_mode = kTools[index].enumValue;
		}
	}

	private UIButton SpawnEntry(string name, int index)
	{
		string tooltip = TooltipHelper.Format(
			"title", Locale.Get("TERRAIN_TITLE", name),
			"sprite", name,
			"text", Locale.Get("TERRAIN_DESC", name));

		return CreateButton(name, tooltip, "Terrain" + name, index, tooltipBox);
	}
}
