/*
 * Builds the map editor's info view buttons from an ordered enum table tagged "MapEditor" and ties
 * them to InfoManager's mode. A click sets the matching mode, and ShowSelectedIndex mirrors the
 * manager's next mode back onto the selected button.
 */
using ColossalFramework;

public class MapEditorInfoViewsPanel : InfoViewsPanel
{
	private InfoManager.InfoMode m_cachedMode;

	private int m_cachedIndex = Utils.GetEnumIndexByValue(InfoManager.InfoMode.None, "MapEditor");

	private static readonly PositionData<InfoManager.InfoMode>[] kResources = Utils.GetOrderedEnumData<InfoManager.InfoMode>("MapEditor");

	public override void RefreshPanel()
	{
		base.RefreshPanel();
		for (int i = 0; i < kResources.Length; i++)
		{
			SpawnButtonEntry(kResources[i].enumName, "InfoIcon", "MAPEDITOR_INFOVIEWS", i, ToolsModifierControl.IsUnlocked(kResources[i].enumValue));
		}
	}

	protected override void ShowSelectedIndex()
	{
		if (Singleton<InfoManager>.exists)
		{
			// The index lookup runs only when the next mode differs from the cached one, so
			// repeated calls reuse m_cachedIndex.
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
		// Any index outside the table, such as a negative one, closes the toolbar and switches the
		// mode to None.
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
