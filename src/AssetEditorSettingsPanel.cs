/*
 * Fills the asset editor settings panel with snapshot buttons. Snapshot is always present, and
 * Thumbshot and Infoshot appear only when the edited prefab needs thumbnails. Each click switches
 * to the snapshot tool in the matching mode.
 */
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.IO;
using ColossalFramework.UI;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;
using ColossalFramework.Globalization;
using UnityEngine;

public sealed class AssetEditorSettingsPanel : GeneratedScrollPanel {
    public override ItemClass.Service service {
        get {
            return ItemClass.Service.None;
        }
    }
    public override UIVerticalAlignment buttonsAlignment {
        get {
            return UIVerticalAlignment.Bottom;
        }
    }
    public override void RefreshPanel() {
        this.CleanPanel();
        this.SpawnEntry("Snapshot", 0);
        if (AssetImporterThumbnails.NeedThumbnails(ToolsModifierControl.toolController.m_editPrefabInfo)) {
            this.SpawnEntry("Thumbshot", 1);
            this.SpawnEntry("Infoshot", 2);
        }
        base.RefreshPanel();
    }
    protected override void OnButtonClicked(UIComponent comp) {
        // The button's zOrder picks the mode, so it must match the index SpawnEntry passes: 0
        // snapshot, 1 thumbnail, 2 info tooltip; other values do nothing.
        var index = comp.zOrder;
        if (index == 0) {
            SnapshotTool snapshotTool = ToolsModifierControl.SetTool<SnapshotTool>();
            snapshotTool.Mode = SnapshotTool.SnapshotMode.Snapshot;
        } else if (index == 1) {
            SnapshotTool snapshotTool = ToolsModifierControl.SetTool<SnapshotTool>();
            snapshotTool.Mode = SnapshotTool.SnapshotMode.Thumbnail;
        } else if (index == 2) {
            SnapshotTool snapshotTool = ToolsModifierControl.SetTool<SnapshotTool>();
            snapshotTool.Mode = SnapshotTool.SnapshotMode.Infotooltip;
        }
    }
    private UIButton SpawnEntry(string name, int index) {
		// Title and description are localized by entry name, and the sprite is named after it,
		// e.g. AssetEditorSettingsSnapshot.
		var text = TooltipHelper.Format(new string[] {
            "title", Locale.Get("DECORATIONSETTINGS_TITLE", name),
            "sprite", name,
            "text", Locale.Get("DECORATIONSETTINGS_DESC", name)
        });
        return this.CreateButton(name, text, "AssetEditorSettings" + name, index, GeneratedPanel.tooltipBox);
    }
}
