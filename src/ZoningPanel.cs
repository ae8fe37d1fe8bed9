/*
 * Builds one button per zone type, in the order of the ordered enum data, each with a tooltip
 * showing its lock state and milestone progress. On click, the button's z-order selects the zone
 * for the zone tool; its user data holds the same index so the tooltip can be refreshed on hover.
 * IsZoningPossible lets callers check whether the zoning feature and at least one zone are
 * unlocked.
 */
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.UI;

public sealed class ZoningPanel : GeneratedScrollPanel
{
	public override ItemClass.Service service { get { return ItemClass.Service.None; } }

	public override UIVerticalAlignment buttonsAlignment { get { return UIVerticalAlignment.Bottom; } }

	/// <summary>
	/// A position in this array is the button index used throughout the panel.
	/// </summary>
	static readonly PositionData<ItemClass.Zone>[] kZones = Utils.GetOrderedEnumData<ItemClass.Zone>();

	public static bool IsZoningPossible()
	{
		// True only when the zoning feature is unlocked and at least one zone is; otherwise false.
		if (ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Zoning)) {
			for (int i = 0; i < kZones.Length; i++) {
				if (ToolsModifierControl.IsUnlocked(kZones[i].enumValue)) {
					return true;
				}
			}
		}

		return false;
	}

	public override void RefreshPanel()
	{
		base.RefreshPanel();

		for (int i = 0; i < kZones.Length; i++) {
			SpawnEntry(kZones[i].enumName, i);
		}
	}

	protected override void OnButtonClicked(UIComponent comp)
	{
		var tool = ToolsModifierControl.SetTool<ZoneTool>();
		if (tool != null) {
			ShowZoningOptionPanel();
			// Relies on each button's z-order equalling its spawn index in kZones; for example,
			// the third button spawned (zOrder 2) selects kZones[2].
			tool.m_zone = kZones[comp.zOrder].enumValue;
		}
	}

	void SpawnEntry(string name, int index)
	{
		bool status = ToolsModifierControl.IsUnlocked(kZones[index].enumValue);
		string text = TooltipHelper.Format(
			LocaleFormatter.Title, kZones[index].GetLocalizedName(),
			LocaleFormatter.Sprite, name,
			LocaleFormatter.Text, kZones[index].GetLocalizedDescription(),
			LocaleFormatter.Locked, (!status).ToString());
		// Milestone details are added only when an UnlockManager exists; otherwise the tooltip has
		// just the title, sprite, description and lock flag.
		if (Singleton<UnlockManager>.exists) {
			var milestone = Singleton<UnlockManager>.instance.m_properties.m_ZoneMilestones[(int)kZones[index].enumValue];
			string targetName, lockedText, progressTarget, progressCurrent, progressText;
			ToolsModifierControl.GetUnlockingInfo(milestone, out targetName, out progressCurrent, out progressTarget, out progressText, out lockedText);
			string lockedInfo = TooltipHelper.Format(LocaleFormatter.LockedInfo, lockedText,
				LocaleFormatter.UnlockDesc, targetName,
				LocaleFormatter.UnlockPopulationProgressText, progressText,
				LocaleFormatter.UnlockPopulationTarget, progressTarget,
				LocaleFormatter.UnlockPopulationCurrent, progressCurrent);
			text = TooltipHelper.Append(text, lockedInfo);
		}

		// The icon sprite name is the zone name with "Zoning" in front.
		var button = SpawnEntry(name, text, "Zoning" + name, null, GeneratedPanel.tooltipBox, status);
		// Stores the kZones index, which OnTooltipHover reads back as an int.
		button.objectUserData = index;
	}

	public override void OnTooltipHover(UIComponent comp, UIMouseEventParameter p)
	{
		if (Singleton<UnlockManager>.exists) {
			var button = p.source as UIButton;
			// Unlock progress is recomputed only while this button's tooltip is visible, so the
			// values shown are current at hover time.
			if (button != null && button.tooltipBox.isVisible) {
				int zoneIndex = (int)button.objectUserData;
				var milestone = Singleton<UnlockManager>.instance.m_properties.m_ZoneMilestones[(int)kZones[zoneIndex].enumValue];
				string targetName, lockedText, progressTarget, progressCurrent, progressText;
				ToolsModifierControl.GetUnlockingInfo(milestone, out targetName, out progressCurrent, out progressTarget, out progressText, out lockedText);
				button.tooltip = TooltipHelper.Replace(button.tooltip,
					LocaleFormatter.UnlockDesc, targetName,
					LocaleFormatter.Locked, lockedText,
					LocaleFormatter.LockedInfo, lockedText,
					LocaleFormatter.UnlockPopulationProgressText, progressText,
					LocaleFormatter.UnlockPopulationCurrent, progressCurrent);
				button.RefreshTooltip();
			}
		}
	}
}
