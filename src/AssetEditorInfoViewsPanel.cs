/*
 * Lists the info view modes tagged for the asset editor as toolbar buttons and keeps the selection
 * in step with the InfoManager's next mode, caching the mode-to-index lookup so that it runs only
 * when the mode changes.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.PlatformServices;

public class AssetEditorInfoViewsPanel : InfoViewsPanel {
	/// <summary>
	/// Ordered info modes for the asset editor; a button's index is its position in this array.
	/// </summary>
	private static readonly PositionData<InfoManager.InfoMode>[] kResources = Utils.GetOrderedEnumData<InfoManager.InfoMode>("AssetEditor");
	private InfoManager.InfoMode m_cachedMode;
	/// <summary>
	/// Starts as the index of None until the first mode change is seen.
	/// </summary>
	private int m_cachedIndex = Utils.GetEnumIndexByValue<InfoManager.InfoMode>(InfoManager.InfoMode.None, "AssetEditor");
    public override void RefreshPanel() {
        base.RefreshPanel();
        for (int i = 0; i < AssetEditorInfoViewsPanel.kResources.Length; i++) {
			this.SpawnButtonEntry(AssetEditorInfoViewsPanel.kResources[i].enumName, "InfoIcon", "INFOVIEWS", i, true);
        }
    }
    protected override void ShowSelectedIndex() {
        if (Singleton<InfoManager>.exists) {
            if (Singleton<InfoManager>.instance.NextMode != this.m_cachedMode) {
                this.m_cachedMode = Singleton<InfoManager>.instance.NextMode;
				this.m_cachedIndex = Utils.GetEnumIndexByValue<InfoManager.InfoMode>(this.m_cachedMode, "AssetEditor");
            }
            base.selectedIndex = this.m_cachedIndex;
        }
        base.ShowSelectedIndex();
    }
    protected override void OnButtonClicked(int index) {
        // A valid index switches to that mode; any other index turns info views off by setting
        // None.
        if (index >= 0 && index < AssetEditorInfoViewsPanel.kResources.Length) {
            base.CloseToolbar();
            if (Singleton<InfoManager>.exists) {
				Singleton<InfoManager>.instance.SetCurrentMode(AssetEditorInfoViewsPanel.kResources[index].enumValue, InfoManager.SubInfoMode.Default);
            }
        } else {
            base.CloseToolbar();
			if (Singleton<InfoManager>.exists) {
				Singleton<InfoManager>.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
			}
        }
    }
}
