/*
 * Builds a panel with two buttons, one selecting the game-area tool and one the snapshot tool.
 * Each button's tooltip title and text are localized using the button's name as the key.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public sealed class MapSettingsPanel : GeneratedScrollPanel
{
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

	public override void RefreshPanel()
	{
		// Background
		base.RefreshPanel();

		SpawnEntry("StartTile", 0);
		SpawnEntry("Snapshot", 1);
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
		// The button's zOrder serves as its index and matches the index passed to SpawnEntry. Any
		// other value does nothing.
		int index = comp.zOrder;

		switch (index)
		{
			case 0:
				ToolsModifierControl.SetTool<GameAreaTool>();
				break;
			case 1:
				ToolsModifierControl.SetTool<SnapshotTool>();
				break;
		}
	}

	private UIButton SpawnEntry(string name, int index)
	{
		string tooltip = TooltipHelper.Format(
			"title", Locale.Get("MAPSETTINGS_TITLE", name),
			"sprite", name,
			"text", Locale.Get("MAPSETTINGS_DESC", name));

		return CreateButton(name, tooltip, "MapSettings" + name, index, tooltipBox);
	}
}
