/*
 * Fills the group panel with the default "Surface" group and accepts prefabs of every service.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public sealed class SurfaceGroupPanel : GeneratedGroupPanel
{
	protected override bool IsServiceValid(PrefabInfo info)
	{
		return true;
	}

	protected override bool CustomRefreshPanel()
	{		
		DefaultGroup("Surface");

		return true;
	}
}
