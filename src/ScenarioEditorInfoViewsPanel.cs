/*
 * Shows the scenario editor's info-view buttons, one for each "MapEditor" info mode. Each click
 * switches the InfoManager to that mode, and an out-of-range index resets it to None. The
 * highlighted button follows InfoManager.NextMode, and its index lookup is cached until that mode
 * changes.
 */
using UnityEngine;
using ColossalFramework;

public class ScenarioEditorInfoViewsPanel : InfoViewsPanel
{
	private static readonly PositionData<InfoManager.InfoMode>[] kResources = Utils.GetOrderedEnumData<InfoManager.InfoMode>("MapEditor");

	private InfoManager.InfoMode m_cachedMode;

	private int m_cachedIndex = Utils.GetEnumIndexByValue(InfoManager.InfoMode.None, "MapEditor");

	public override void RefreshPanel()
	{
		base.RefreshPanel();
		for (int i = 0; i < kResources.Length; i++)
		{
			SpawnButtonEntry(kResources[i].enumName, "InfoIcon", "MAPEDITOR_INFOVIEWS", i, true);
		}
	}

	/// <summary>
	/// The index lookup is redone only when NextMode changes, not on every refresh.
	/// </summary>
	protected override void ShowSelectedIndex()
	{
		if (Singleton<InfoManager>.exists)
		{
			if (Singleton<InfoManager>.instance.NextMode != m_cachedMode)
			{
				m_cachedMode = Singleton<InfoManager>.instance.NextMode;
				m_cachedIndex = Utils.GetEnumIndexByValue(m_cachedMode, "MapEditor");
			}
			selectedIndex = m_cachedIndex;
		}
		base.ShowSelectedIndex();
	}

	protected override void OnButtonClicked(int index)
	{
		if (index >= 0 && index < kResources.Length)
		{
			CloseToolbar();
			if (Singleton<InfoManager>.exists)
			{
				Singleton<InfoManager>.instance.SetCurrentMode(kResources[index].enumValue, InfoManager.SubInfoMode.Default);
			}
		}
		else
		{
			CloseToolbar();
			if (Singleton<InfoManager>.exists)
			{
				Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
			}
		}
	}
}
