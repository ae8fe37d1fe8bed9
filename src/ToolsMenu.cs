/*
 * Editor menu panel. Each editor button shows its own options panel and hides the other three, and
 * the New and Load actions open the matching modal panel. A Load button is enabled only when
 * SaveHelper reports user content of that kind. This check runs again whenever the package manager
 * reports a change while the menu is enabled. A static reference to the live component lets other
 * code give the menu focus.
 */
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using UnityEngine;

public class ToolsMenu : MenuPanel
{
    /// <summary>
    /// Set in Awake and cleared in OnDestroy; SetFocus does nothing while it is null.
    /// </summary>
    public static UIComponent m_ToolsMenu;

    private UIPanel m_MapEditorOptions;
    private UIPanel m_AssetEditorOptions;
    private UIPanel m_ThemeEditorOptions;
    private UIPanel m_ScenarioEditorOptions;

    /// <summary>
    /// The options panels must be found before Refresh, which reads the Load button inside each of
    /// them.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        m_ToolsMenu = component;
        m_MapEditorOptions = Find<UIPanel>("MapEditorOptions");
        m_ThemeEditorOptions = Find<UIPanel>("ThemeEditorOptions");
        m_AssetEditorOptions = Find<UIPanel>("AssetEditorOptions");
        m_ScenarioEditorOptions = Find<UIPanel>("ScenarioEditorOptions");
        Refresh();
    }

    /// <summary>
    /// The package events are subscribed only while the component is enabled, so a disabled menu
    /// does not refresh.
    /// </summary>
    private void OnEnable()
    {
        PackageManager.eventPackagesChanged += OnPackagesChanged;
        PackageManager.eventAssetStateChanged += OnPackagesChanged;
    }

    private void OnDisable()
    {
        PackageManager.eventPackagesChanged -= OnPackagesChanged;
        PackageManager.eventAssetStateChanged -= OnPackagesChanged;
    }

    private void Refresh()
    {
        var button1 = m_MapEditorOptions.Find<UIButton>("Load");
        button1.isEnabled = SaveHelper.AreThereUserMaps();
        var button2 = m_AssetEditorOptions.Find<UIButton>("Load");
        button2.isEnabled = SaveHelper.AreThereUserAssets();
        var button3 = m_ThemeEditorOptions.Find<UIButton>("Load");
        button3.isEnabled = SaveHelper.AreThereUserThemes();
        var button4 = m_ScenarioEditorOptions.Find<UIButton>("Load");
        button4.isEnabled = SaveHelper.AreThereUserScenarios();
    }

    /// <summary>
    /// Bound to both package events; it rechecks every Load button and then gives keyboard focus
    /// back to the menu.
    /// </summary>
    private void OnPackagesChanged()
    {
        Refresh();
        component.Focus();
    }

    public static void SetFocus()
    {
        if(m_ToolsMenu != null)
        {
            m_ToolsMenu.Focus();
        }
    }

    void OnDestroy()
    {
        m_ToolsMenu = null;
    }

    /// <summary>
    /// All four options panels start hidden; one is shown only when its editor button is used.
    /// </summary>
    protected override void Initialize()
    {
        base.Initialize();
        m_MapEditorOptions.Hide();
        m_AssetEditorOptions.Hide();
        m_ThemeEditorOptions.Hide();
        m_ScenarioEditorOptions.Hide();
    }

    public void ThemeEditor()
    {
        m_ThemeEditorOptions.Show();
        m_AssetEditorOptions.Hide();
        m_MapEditorOptions.Hide();
        m_ScenarioEditorOptions.Hide();
    }

    public void ThemeEditorNew()
    {
        UIView.library.ShowModal("NewThemePanel");
    }

    public void ThemeEditorLoad()
    {
        UIView.library.ShowModal("LoadThemePanel");
    }

    public void MapEditor()
    {
        m_MapEditorOptions.Show();
        m_AssetEditorOptions.Hide();
        m_ThemeEditorOptions.Hide();
        m_ScenarioEditorOptions.Hide();
    }

    public void MapEditorNew()
    {
        UIView.library.ShowModal("NewMapPanel");
    }

    public void MapEditorLoad()
    {
        UIView.library.ShowModal("LoadMapPanel");
    }

    public void AssetEditor()
    {
        m_AssetEditorOptions.Show();
        m_MapEditorOptions.Hide();
        m_ThemeEditorOptions.Hide();
        m_ScenarioEditorOptions.Hide();
    }

    /// <summary>
    /// NewAsset and LoadAsset open the same panel and differ only in the mode passed to SetMode;
    /// nothing is set if ShowModal returns null.
    /// </summary>
    public void NewAsset()
    {
        var newAssetPanel = UIView.library.ShowModal<NewAssetPanel>("NewAssetPanel");
        if (newAssetPanel != null)
        {
            newAssetPanel.SetMode(SimulationManager.UpdateMode.NewAsset);
        }
    }

    public void LoadAsset()
    {
        var newAssetPanel = UIView.library.ShowModal<NewAssetPanel>("NewAssetPanel");
        if (newAssetPanel != null)
        {
            newAssetPanel.SetMode(SimulationManager.UpdateMode.LoadAsset);
        }
    }

    public void ScenarioEditor()
    {
        m_AssetEditorOptions.Hide();
        m_MapEditorOptions.Hide();
        m_ThemeEditorOptions.Hide();
        m_ScenarioEditorOptions.Show();
    }

    /// <summary>
    /// Unlike the map and theme panels, the scenario panels are given focus right after being
    /// shown.
    /// </summary>
    public void ScenarioEditorNew()
    {
        var panel = UIView.library.ShowModal("NewScenarioPanel");
        panel.Focus();
    }

    public void ScenarioEditorLoad()
    {
        var panel = UIView.library.ShowModal("LoadScenarioPanel");
        panel.Focus();
    }

    public void Back()
    {
        GoToMenu(MainMenu.m_MainMenu);
    }

    /// <summary>
    /// Escape returns to the main menu only if no earlier handler has used the key, then marks it
    /// used so it goes no further.
    /// </summary>
    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used && p.keycode == KeyCode.Escape)
        {
            Back();
            p.Use();
        }
    }
}
