/*
 * Fills the group panel with the single default group "EditRoadPlacement" when it refreshes.
 */
using UnityEngine;

using ColossalFramework;
using ColossalFramework.UI;

public class EditRoadPlacementGroupPanel : GeneratedGroupPanel
{
	protected override bool CustomRefreshPanel()
	{
		DefaultGroup("EditRoadPlacement");

		return true;
	}
}
