/*
 * Fills the group panel with the single default group "AssetEditorSettings" and accepts every
 * prefab, whatever its service.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class AssetEditorSettingsGroupPanel : GeneratedGroupPanel
{
	protected override bool IsServiceValid(PrefabInfo info)
	{
		return true;
	}

	protected override bool CustomRefreshPanel()
	{
		DefaultGroup("AssetEditorSettings");

		return true;
	}
}
