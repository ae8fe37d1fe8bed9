/*
 * Builds the scenario editor's main toolbar and switches between the ordinary tool tabs and two
 * full panels, trigger editing and scenario settings. RefreshPanel adds the entries and records
 * the positions of the two panel buttons. ShowHideSpecialPanels is subscribed to the toolstrip
 * while the component is enabled, and it compares the selected index with those positions to
 * decide which panel or the tab container is visible. The simulation is force-paused when the
 * toolbar starts.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class ScenarioEditorMainToolbar : MainToolbar
{
    private static ScenarioSettingsPanel m_ScenarioSettingsPanel;

    private static TriggerPanel m_TriggerPanel;

    private int m_ScenarioSettingsIndex;

    private int m_TriggerPanelIndex;

    /// <summary>
    /// Found by name on first use and cached in a static field shared by all instances; it returns
    /// null while no such component exists and retries the lookup on the next call.
    /// </summary>
    public static ScenarioSettingsPanel scenarioSettingsPanel {
        get {
            if(m_ScenarioSettingsPanel == null) {
                var uiComponent = UIView.Find("ScenarioSettingsPanel");
                if(uiComponent != null) {
                    m_ScenarioSettingsPanel = uiComponent.GetComponent<ScenarioSettingsPanel>();
                }
            }
            return m_ScenarioSettingsPanel;
        }
    }

    public static TriggerPanel triggerPanel {
        get {
            if(m_TriggerPanel == null) {
                var uiComponent = UIView.Find("TriggerPanel");
                if(uiComponent != null) {
                    m_TriggerPanel = uiComponent.GetComponent<TriggerPanel>();
                }
            }
            return m_TriggerPanel;
        }
    }

    private void Start() => ForcePauseSimulation();

    private void ForcePauseSimulation() {
        if(Singleton<SimulationManager>.exists) {
            // The pause is queued as a simulation action rather than set directly; nothing is
            // queued if no SimulationManager exists yet.
            Singleton<SimulationManager>.instance.AddAction(delegate {
                Singleton<SimulationManager>.instance.ForcedSimulationPaused = true;
            });
        }
    }

    protected override void OnEnable() {
        base.OnEnable();
        var mainToolstrip = component.Find<UITabstrip>("MainToolstrip");
        // Subscribed here and removed in OnDisable, so repeated enabling never attaches the
        // handler twice.
        mainToolstrip.eventSelectedIndexChanged += ShowHideSpecialPanels;
    }

    protected override void OnDisable() {
        base.OnDisable();
        var mainToolstrip = component.Find<UITabstrip>("MainToolstrip");
        mainToolstrip.eventSelectedIndexChanged -= ShowHideSpecialPanels;
    }

    public override void RefreshPanel() {
        base.RefreshPanel();
        var mainToolstrip = component.Find<UITabstrip>("MainToolstrip");
        SpawnSubEntry(mainToolstrip, "Terrain", "MAPEDITOR_TOOL", null, "ToolbarIcon", true);
        SpawnSubEntry(mainToolstrip, "Forest", "MAPEDITOR_TOOL", null, "ToolbarIcon", true);
        SpawnSeparator(mainToolstrip);
        // The Disasters entry depends on DLC ownership, which shifts the position of every later
        // entry, so the Trigger and settings positions are read from zOrder instead of being
        // fixed.
        if(SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC)) {
            SpawnSubEntry(mainToolstrip, "Disasters", "SCENARIOEDITOR_TOOL", null, "ToolbarIcon", true);
        }
        var triggerButton = SpawnButtonEntry(mainToolstrip, "Trigger", "SCENARIOEDITOR_TOOL", "ToolbarIcon", true);
        m_TriggerPanelIndex = triggerButton.zOrder;
        SpawnSeparator(mainToolstrip);
        var settingsButton = SpawnButtonEntry(mainToolstrip, "ScenarioSettings", "SCENARIOEDITOR_TOOL", "ToolbarIcon", true);
        m_ScenarioSettingsIndex = settingsButton.zOrder;
    }

    private void ShowHideSpecialPanels(UIComponent comp, int index) {
        var mainToolstrip = comp as UITabstrip;
        // Choosing either special panel hides the other one, the tab container and both disaster
        // panels; any other tab hides both special panels and shows the tab container.
        if(index == m_ScenarioSettingsIndex) {
            scenarioSettingsPanel.Show();
            triggerPanel.Hide();
            mainToolstrip.tabContainer.Hide();
            AddingDisasterPanel.instance.Hide();
            SelectingDisasterPanel.instance.Hide();
        } else if(index == m_TriggerPanelIndex) {
            scenarioSettingsPanel.Hide();
            triggerPanel.Show();
            mainToolstrip.tabContainer.Hide();
            AddingDisasterPanel.instance.Hide();
            SelectingDisasterPanel.instance.Hide();
        } else {
            scenarioSettingsPanel.Hide();
            triggerPanel.Hide();
            mainToolstrip.tabContainer.Show();
        }
    }
}
