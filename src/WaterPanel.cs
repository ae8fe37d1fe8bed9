/*
 * Builds two water buttons, one for placing water and one for moving the sea level. Clicking a
 * button sets the water tool mode and shows the matching option panels. The reset panel is shown
 * for both modes, the water panel only for placing, and the sea-height panel only for moving the
 * sea level. OnHideOptionBars hides all three.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class WaterPanel : GeneratedScrollPanel
{
	private UIPanel m_OptionsWaterPanel;

	private UIPanel m_OptionsResetWaterPanel;

	private UIPanel m_OptionsSeaHeightPanel;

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
		ShowResetWaterPanel(false);
		ShowWaterPanel(false);
		ShowSeaHeightPanel(false);
	}

	protected override void Start()
	{
		if (m_OptionsBar != null)
		{
			if (m_OptionsWaterPanel == null)
			{
				m_OptionsWaterPanel = m_OptionsBar.Find<UIPanel>("WaterPanel");
			}

			if (m_OptionsResetWaterPanel == null)
			{
				m_OptionsResetWaterPanel = m_OptionsBar.Find<UIPanel>("ResetWaterPanel");
			}

			if (m_OptionsSeaHeightPanel == null)
			{
				m_OptionsSeaHeightPanel = m_OptionsBar.Find<UIPanel>("SeaHeightPanel");
			}
		}
		base.Start();
	}

	public override void RefreshPanel()
	{
		// Background
		base.RefreshPanel();

		SpawnEntry("PlaceWater", 0);
		SpawnEntry("MoveSeaLevel", 1);
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
		int index = comp.zOrder;

		WaterTool tool = ToolsModifierControl.SetTool<WaterTool>();
		if (tool != null)
		{
			// The button index is cast directly to WaterTool.Mode, so entry order in RefreshPanel
			// must match the enum's values.
			tool.m_mode = (WaterTool.Mode) index;
		}

		// The panels are toggled even when SetTool returns null. Any index other than 0 or 1
		// leaves them unchanged.
		if (index == 0)
		{
			ShowResetWaterPanel(true);
			ShowWaterPanel(true);
			ShowSeaHeightPanel(false);
		}
		else if (index == 1)
		{
			ShowResetWaterPanel(true);
			ShowWaterPanel(false);
			ShowSeaHeightPanel(true);
		}
	}

	private void ShowResetWaterPanel(bool show)
	{
		if (m_OptionsResetWaterPanel != null)
		{
			m_OptionsResetWaterPanel.isVisible = show; 
			// The reset and sea-height panels both use zOrder 1, and the water panel uses 0.
			m_OptionsResetWaterPanel.zOrder = 1;
		}
	}

	private void ShowWaterPanel(bool show)
	{
		if (m_OptionsWaterPanel != null)
		{
			m_OptionsWaterPanel.isVisible = show;
			m_OptionsWaterPanel.zOrder = 0;
		}
	}

	private void ShowSeaHeightPanel(bool show)
	{
		if (m_OptionsSeaHeightPanel != null)
		{
			m_OptionsSeaHeightPanel.isVisible = show;
			m_OptionsSeaHeightPanel.zOrder = 1;
		}
	}

	private UIButton SpawnEntry(string name, int index)
	{
		string tooltip = TooltipHelper.Format(
			"title", Locale.Get("WATER_TITLE", name),
			"sprite", name,
			"text", Locale.Get("WATER_DESC", name));

		return CreateButton(name, tooltip, "Water" + name, index, tooltipBox);
	}
}
