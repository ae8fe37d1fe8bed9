/*
 * Builds the map editor's main toolbar and shows the import or export heightmap panel when its
 * button is selected. RefreshPanel spawns the entries in display order and records the zOrder of
 * the two heightmap buttons. The tabstrip handler, attached in OnEnable and removed in OnDisable,
 * compares the selected index with those values. That decides which panel to show and whether to
 * hide the tab container. Both panels are found by name on first use and then cached.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class MapEditorMainToolbar : MainToolbar
{
    /// <summary>
    /// Service entries for the map editor, ordered by the "MapEditor" data; computed once and
    /// shared by all instances.
    /// </summary>
    static readonly PositionData<ItemClass.Service>[] kServices = Utils.GetOrderedEnumData<ItemClass.Service>("MapEditor");

    /// <summary>
    /// Indexes of the heightmap buttons in the tabstrip, taken from their zOrder when the toolbar
    /// is built.
    /// </summary>
    int m_ImportHeightmapsIndex;
    int m_ExportHeightmapsIndex;

    ImportHeightmapPanel m_ImportHeightmapsPanel;
    ExportHeightmapPanel m_ExportHeightmapsPanel;

    /// <summary>
    /// Found by panel name on first access and cached, so later calls return the same component
    /// without searching again.
    /// </summary>
    public ImportHeightmapPanel importHeightmapsPanel
    {
        get
        {
            if (m_ImportHeightmapsPanel == null)
            {
                m_ImportHeightmapsPanel = UIView.Find<UIPanel>("ImportHeightmapPanel").GetComponent<ImportHeightmapPanel>();
            }
            return m_ImportHeightmapsPanel;
        }
    }

    public ExportHeightmapPanel exportHeightmapsPanel
    {
        get
        {
            if (m_ExportHeightmapsPanel == null)
            {
                m_ExportHeightmapsPanel = UIView.Find<UIPanel>("ExportHeightmapPanel").GetComponent<ExportHeightmapPanel>();
            }
            return m_ExportHeightmapsPanel;
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        var tabstrip = component.Find<UITabstrip>("MainToolstrip");
        // Subscribed here and removed in OnDisable with the same method, so disabling and
        // re-enabling leaves one handler, not two.
        tabstrip.eventSelectedIndexChanged += ShowHideHeightmapsPanels;
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        var tabstrip = component.Find<UITabstrip>("MainToolstrip");
        tabstrip.eventSelectedIndexChanged -= ShowHideHeightmapsPanels;
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();

        var mainToolstrip = component.Find<UITabstrip>("MainToolstrip");
        SpawnSubEntry(mainToolstrip, "Terrain", "MAPEDITOR_TOOL");
        // Import and export are spawned as button entries, not sub-entries. Their zOrder is kept
        // so ShowHideHeightmapsPanels can recognise them, which assumes zOrder equals the index
        // the tabstrip reports.
        var importHeightMapIcon = SpawnButtonEntry(mainToolstrip, "ImportHeightmap", "MAPEDITOR_TOOL");
        m_ImportHeightmapsIndex = importHeightMapIcon.zOrder;
        var exportHeightmapIcon = SpawnButtonEntry(mainToolstrip, "ExportHeightmap", "MAPEDITOR_TOOL");
        m_ExportHeightmapsIndex = exportHeightmapIcon.zOrder;
        SpawnSeparator(mainToolstrip);
        SpawnSubEntry(mainToolstrip, "Water", "MAPEDITOR_TOOL");
        SpawnSubEntry(mainToolstrip, "Resource", "MAPEDITOR_TOOL");
        SpawnSubEntry(mainToolstrip, "Forest", "MAPEDITOR_TOOL");
        // Each service becomes a MAIN_TOOL entry between the fixed map editor tools, in kServices
        // order.
        for (var i = 0; i < kServices.Length; i++)
        {
            SpawnSubEntry(mainToolstrip, kServices[i].enumName, "MAIN_TOOL");
        }
        SpawnSeparator(mainToolstrip);
        SpawnSubEntry(mainToolstrip, "Environment", "MAPEDITOR_TOOL");
        SpawnSeparator(mainToolstrip);
        SpawnSubEntry(mainToolstrip, "MapSettings", "MAPEDITOR_TOOL");
    }

    /// <summary>
    /// Runs on every tab change. Choosing a heightmap button shows its panel, hides the other one
    /// and hides the tab container; any other index hides both panels and shows the container
    /// again. For example, an index equal to m_ExportHeightmapsIndex leaves only the export panel
    /// visible.
    /// </summary>
    void ShowHideHeightmapsPanels(UIComponent comp, int index)
    {
        var tabstrip = comp as UITabstrip;
        if (index == m_ImportHeightmapsIndex)
        {
            importHeightmapsPanel.Show();
            exportHeightmapsPanel.Hide();
            // hide the previous tab selection
            tabstrip.tabContainer.Hide();
        }
        else if (index == m_ExportHeightmapsIndex)
        {
            importHeightmapsPanel.Hide();
            exportHeightmapsPanel.Show();
            // hide the previous tab selection
            tabstrip.tabContainer.Hide();
        }
        else
        {
            importHeightmapsPanel.Hide();
            exportHeightmapsPanel.Hide();
            // re-enable the previous tab selection
            tabstrip.tabContainer.Show();
        }
    }
}
