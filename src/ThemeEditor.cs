/*
 * Routes keyboard and Steam Controller input for the theme editor to simulation-speed controls and
 * named toolbar buttons, keeps a name-keyed value store, and drives the editor's main toolbar.
 * RefreshPanel spawns the property tabs and records each button's zOrder. ShowHidePanels,
 * subscribed in OnEnable, compares the selected tab index against those recorded values and shows
 * exactly one property panel. The button names that the shortcut class passes to SelectUIButton,
 * such as "TerrainProperties", are the same names RefreshPanel spawns. The static tiling helpers
 * convert between a linear range and a square-root-shaped range so small values get finer slider
 * control.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using System.Collections.Generic;

public class ThemeEditorKeyShortcuts : KeyShortcuts
{
    /// <summary>
    /// Looked up once in Awake; it may be null if no "TSCloseButton" exists, so every use checks it
    /// first.
    /// </summary>
    private UIButton m_CloseToolbarButton;

    /// <summary>
    /// Each key is built from a settings name, the shared input settings file and a default
    /// binding. All except the free-camera key use theme-editor-specific settings names.
    /// </summary>
    private SavedInputKey m_ShortcutSimulationPause = new SavedInputKey(Settings.themeEditorSimulationPause, Settings.inputSettingsFile, DefaultSettings.themeEditorSimulationPause, true);
    private SavedInputKey m_ShortcutSimulationSpeed1 = new SavedInputKey(Settings.themeEditorSimulationSpeed1, Settings.inputSettingsFile, DefaultSettings.themeEditorSimulationSpeed1, true);
    private SavedInputKey m_ShortcutSimulationSpeed2 = new SavedInputKey(Settings.themeEditorSimulationSpeed2, Settings.inputSettingsFile, DefaultSettings.themeEditorSimulationSpeed2, true);
    private SavedInputKey m_ShortcutSimulationSpeed3 = new SavedInputKey(Settings.themeEditorSimulationSpeed3, Settings.inputSettingsFile, DefaultSettings.themeEditorSimulationSpeed3, true);
    /// <summary>
    /// Uses the in-game free camera setting rather than a theme-editor one, so the same binding
    /// applies in both places.
    /// </summary>
    private SavedInputKey m_ShortcutInGameShortcutFreeCameraMode = new SavedInputKey(Settings.inGameShortcutFreeCameraMode, Settings.inputSettingsFile, DefaultSettings.inGameShortcutFreeCameraMode, true);
    private SavedInputKey m_ShortcutTerrainProperties = new SavedInputKey(Settings.themeEditorTerrainProperties, Settings.inputSettingsFile, DefaultSettings.themeEditorTerrainProperties, true);
    private SavedInputKey m_ShortcutWaterProperties = new SavedInputKey(Settings.themeEditorWaterProperties, Settings.inputSettingsFile, DefaultSettings.themeEditorWaterProperties, true);
    private SavedInputKey m_ShortcutAtmosphereProperties = new SavedInputKey(Settings.themeEditorAtmosphereProperties, Settings.inputSettingsFile, DefaultSettings.themeEditorAtmosphereProperties, true);
    private SavedInputKey m_ShortcutWorldProperties = new SavedInputKey(Settings.themeEditorWorldProperties, Settings.inputSettingsFile, DefaultSettings.themeEditorWorldProperties, true);
    private SavedInputKey m_ShortcutStructuresProperties = new SavedInputKey(Settings.themeEditorStructuresProperties, Settings.inputSettingsFile, DefaultSettings.themeEditorStructuresProperties, true);
    private SavedInputKey m_ShortcutDisasterProperties = new SavedInputKey(Settings.themeEditorDisasterProperties, Settings.inputSettingsFile, DefaultSettings.themeEditorDisasterProperties, true);
    private SavedInputKey m_ShortcutSettings = new SavedInputKey(Settings.themeEditorSettings, Settings.inputSettingsFile, DefaultSettings.themeEditorSettings, true);

    private void Awake()
    {
        m_CloseToolbarButton = UIView.Find<UIButton>("TSCloseButton");
    }

    /// <summary>
    /// Controller version of Escape: leave the camera tool, else close a visible toolbar panel.
    /// Unlike Escape it never opens the pause menu, because the controller has its own PauseMenu
    /// action checked earlier in Update.
    /// </summary>
    private void SteamEscape()
    {
        if (ToolsModifierControl.GetCurrentTool<CameraTool>() != null)
        {
            SelectUIButton("FreeCamButton");
        }
        else if (m_CloseToolbarButton != null && m_CloseToolbarButton.isVisible)
        {
            m_CloseToolbarButton.SimulateClick();
        }
    }

    /// <summary>
    /// Polled every frame for controller actions. The else-if chain handles at most one action per
    /// frame, in the listed order.
    /// </summary>
    protected void Update()
    {
        // Skipped while a modal is open or a control has keyboard focus, so typing into a text
        // field cannot trigger editor shortcuts.
        if (!UIView.HasModalInput() && !UIView.HasInputFocus())
        {
            // Steam Controller
            if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.PauseMenu))
            {
                UIView.library.ShowModal("PauseMenu");
            }
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.PauseSimulation))
            {
                SimulationPause();
            }
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.NormalSimSpeed))
            {
                SimulationSpeed1();
            }
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.MediumSimSpeed))
            {
                SimulationSpeed2();
            }
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.FastSimSpeed))
            {
                SimulationSpeed3();
            }
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.Escape))
            {
                SteamEscape();
            }
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.FreeCamera))
            {
                SelectUIButton("FreeCamButton");
            }
        }
    }

    /// <summary>
    /// Handles keyboard events in priority order: the first matching branch wins, so if two
    /// bindings share a key, only the earlier one fires.
    /// </summary>
    protected override void OnProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
    {
        if (!UIView.HasModalInput() && !UIView.HasInputFocus())
        {
            // Same modal and focus guard as Update, so shortcuts stay inert while dialogs or text
            // fields own input.
            if (m_ShortcutSimulationPause.IsPressed(eventType, keyCode, modifiers))
            {
                SimulationPause();
            }
            else if (m_ShortcutSimulationSpeed1.IsPressed(eventType, keyCode, modifiers))
            {
                SimulationSpeed1();
            }
            else if (m_ShortcutSimulationSpeed2.IsPressed(eventType, keyCode, modifiers))
            {
                SimulationSpeed2();
            }
            else if (m_ShortcutSimulationSpeed3.IsPressed(eventType, keyCode, modifiers))
            {
                SimulationSpeed3();
            }
            else if (eventType == EventType.KeyDown && keyCode == KeyCode.Escape)
            {
                // Escape key
                Escape();
            }
            else if (m_ShortcutTerrainProperties.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("TerrainProperties");
            }
            else if (m_ShortcutWaterProperties.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("WaterProperties");
            }
            else if (m_ShortcutAtmosphereProperties.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("AtmosphereProperties");
            }
            else if (m_ShortcutWorldProperties.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("WorldProperties");
            }
            else if (m_ShortcutStructuresProperties.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("StructuresProperties");
            }
            else if (m_ShortcutDisasterProperties.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("DisasterProperties");
            }
            else if (m_ShortcutSettings.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("ThemeSettings");
            }
            else if (m_ShortcutInGameShortcutFreeCameraMode.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("FreeCamButton");
            }
        }
    }

    /// <summary>
    /// Unwinds one layer per press. With the camera tool active, pressing the free camera button
    /// leaves it. Otherwise a visible close button is clicked to collapse the open toolbar. Only
    /// when neither applies does the pause menu open.
    /// </summary>
    private void Escape()
    {
        if (ToolsModifierControl.GetCurrentTool<CameraTool>() != null)
        {
            SelectUIButton("FreeCamButton");
        }
        else if (m_CloseToolbarButton != null && m_CloseToolbarButton.isVisible)
        {
            m_CloseToolbarButton.SimulateClick();
        }
        else
        {
            UIView.library.ShowModal("PauseMenu");
        }
    }
}

//////////////////////////////////////////////////////////////

public class ValueStorage
{
    /// <summary>
    /// Holds values boxed as object, so Get must request the same type that was stored.
    /// </summary>
    private Dictionary<string, object> m_Values;

    public ValueStorage()
    {
        m_Values = new Dictionary<string, object>();
    }

    /// <summary>
    /// Overwrites any existing entry with the same name instead of throwing. A null name throws
    /// from the Dictionary.
    /// </summary>
    public void Store<T>(string name, T value)
    {
        m_Values[name] = value;
    }

    /// <summary>
    /// A missing name logs a warning and returns default(T), such as 0, false or null, so callers
    /// cannot tell a missing value from a stored default. The cast unboxes exactly, so storing an
    /// int and reading a float throws InvalidCastException.
    /// </summary>
    public T Get<T>(string name)
    {
        if (m_Values.ContainsKey(name))
        {
            return (T)m_Values[name];
        }
        else
        {
            Debug.Log("Warning: getting invalid value from valuestorage: " + name);
            return default(T);
        }
    }
}

//////////////////////////////////////////////////////////////

public class ThemeEditorMainToolbar : MainToolbar
{
    /// <summary>
    /// The zOrder of each spawned tab button, compared against the tabstrip's selected index in
    /// ShowHidePanels. Until RefreshPanel assigns them, all seven are 0.
    /// </summary>
    private int m_TerrainPropertiesIndex;
    private int m_AtmospherePropertiesIndex;
    private int m_WaterPropertiesIndex;
    private int m_StructuresPropertiesIndex;
    private int m_WorldPropertiesIndex;
    private int m_DisasterPropertiesIndex;
    private int m_NamePropertiesIndex;

    /// <summary>
    /// Cached panel components. They are filled only by the lazy properties below and are null
    /// until each property is first read.
    /// </summary>
    private TerrainPropertiesPanel m_TerrainPropertiesPanel;
    private AtmospherePropertiesPanel m_AtmospherePropertiesPanel;
    private WaterPropertiesPanel m_WaterPropertiesPanel;
    private StructuresPropertiesPanel m_StructuresPropertiesPanel;
    private WorldPropertiesPanel m_WorldPropertiesPanel;
    private DisasterPropertiesPanel m_DisasterPropertiesPanel;
    private NamePropertiesPanel m_NamePropertiesPanel;

    /// <summary>
    /// Range of the linear tiling value. It maps onto the nonlinear range below, min to min and max
    /// to max.
    /// </summary>
    public static readonly float TilingLinearMin = 0.0005f;
    public static readonly float TilingLinearMax = 0.1f;

    public static readonly float TilingNonlinearMin = 0.001f;
    public static readonly float TilingNonlinearMax = 0.08f;

    /// <summary>
    /// Finds the panel by name on first access and caches the component; later reads return the
    /// cached field without searching.
    /// </summary>
    public TerrainPropertiesPanel terrainPropertiesPanel
    {
        get
        {
            if (m_TerrainPropertiesPanel == null)
            {
                m_TerrainPropertiesPanel = UIView.Find<UIPanel>("TerrainPropertiesPanel").GetComponent<TerrainPropertiesPanel>();
            }
            return m_TerrainPropertiesPanel;
        }
    }

    public AtmospherePropertiesPanel atmospherePropertiesPanel
    {
        get
        {
            if (m_AtmospherePropertiesPanel == null)
            {
                m_AtmospherePropertiesPanel = UIView.Find<UIPanel>("AtmospherePropertiesPanel").GetComponent<AtmospherePropertiesPanel>();
            }
            return m_AtmospherePropertiesPanel;
        }
    }

    public WaterPropertiesPanel waterPropertiesPanel
    {
        get
        {
            if (m_WaterPropertiesPanel == null)
            {
                m_WaterPropertiesPanel = UIView.Find<UIPanel>("WaterPropertiesPanel").GetComponent<WaterPropertiesPanel>();
            }
            return m_WaterPropertiesPanel;
        }
    }

    public StructuresPropertiesPanel structuresPropertiesPanel
    {
        get
        {
            if (m_StructuresPropertiesPanel == null)
            {
                m_StructuresPropertiesPanel = UIView.Find<UIPanel>("StructuresPropertiesPanel").GetComponent<StructuresPropertiesPanel>();
            }
            return m_StructuresPropertiesPanel;
        }
    }

    public WorldPropertiesPanel worldPropertiesPanel
    {
        get
        {
            if (m_WorldPropertiesPanel == null)
            {
                m_WorldPropertiesPanel = UIView.Find<UIPanel>("WorldPropertiesPanel").GetComponent<WorldPropertiesPanel>();
            }
            return m_WorldPropertiesPanel;
        }
    }

    public DisasterPropertiesPanel disasterPropertiesPanel
    {
        get
        {
            if (m_DisasterPropertiesPanel == null)
            {
                m_DisasterPropertiesPanel = UIView.Find<UIPanel>("DisasterPropertiesPanel").GetComponent<DisasterPropertiesPanel>();
            }
            return m_DisasterPropertiesPanel;
        }
    }

    public NamePropertiesPanel namePropertiesPanel
    {
        get
        {
            if (m_NamePropertiesPanel == null)
            {
                m_NamePropertiesPanel = UIView.Find<UIPanel>("NamePropertiesPanel").GetComponent<NamePropertiesPanel>();
            }
            return m_NamePropertiesPanel;
        }
    }

    // nonlinear values are good for editing, because editing nonlinear values with a little mouse move becomes more precise close to zero
    // but visually a linear increase is better

    public static float TilingNonlinearize(float linear)
    {
        float percentage = (linear - TilingLinearMin) / (TilingLinearMax - TilingLinearMin);
        return Mathf.Sqrt(percentage) * (TilingNonlinearMax - TilingNonlinearMin) + TilingNonlinearMin;
    }

    /// <summary>
    /// Inverse of TilingNonlinearize: normalise, square, rescale. Example: 0.0405 gives (0.0405 -
    /// 0.001) / 0.079 = 0.5, squared 0.25, and 0.25 * 0.0995 + 0.0005 = 0.025375, the value that
    /// produced it. Input below TilingNonlinearMin squares to a positive percentage, so it maps
    /// above TilingLinearMin rather than below it.
    /// </summary>
    public static float TilingLinearize(float nonlinear)
    {
        float percentage = (nonlinear - TilingNonlinearMin) / (TilingNonlinearMax - TilingNonlinearMin);
        float square = percentage * percentage;
        return square * (TilingLinearMax - TilingLinearMin) + TilingLinearMin;
    }

    /// <summary>
    /// Uses the cached fields, not the lazy properties, so every panel must already have been
    /// looked up. Any call to ShowHidePanels reads all seven properties and so fills every field.
    /// </summary>
    public void ResetToDefaults()
    {
        m_TerrainPropertiesPanel.ResetAll();
        m_WaterPropertiesPanel.ResetAll();
        m_WorldPropertiesPanel.ResetAll();
        m_AtmospherePropertiesPanel.ResetAll();
        m_StructuresPropertiesPanel.ResetAll();
        m_DisasterPropertiesPanel.ResetAll();
        m_NamePropertiesPanel.ResetAll();
    }

    /// <summary>
    /// Subscribes ShowHidePanels to tab selection. OnDisable removes the same handler, so repeated
    /// enable and disable cycles never leave duplicate subscriptions.
    /// </summary>
    protected override void OnEnable()
    {
        base.OnEnable();

        var tabStrip = component.Find<UITabstrip>("MainToolstrip");

        tabStrip.eventSelectedIndexChanged += ShowHidePanels;
    }

    protected override void OnDisable()
    {
        base.OnDisable();

        var tabStrip = component.Find<UITabstrip>("MainToolstrip");

        tabStrip.eventSelectedIndexChanged -= ShowHidePanels;
    }

    /// <summary>
    /// Spawns the seven property tabs after the base toolbar and records each button's zOrder.
    /// ShowHidePanels relies on those values matching the indices the tabstrip reports.
    /// </summary>
    public override void RefreshPanel()
    {
        base.RefreshPanel();

        var tabstrip = component.Find<UITabstrip>("MainToolstrip");

        var b1 = SpawnButtonEntry(tabstrip, "TerrainProperties", "THEMEEDITOR_TOOL", "ToolbarIcon", true);
        m_TerrainPropertiesIndex = b1.zOrder;

        var b2 = SpawnButtonEntry(tabstrip, "WaterProperties", "THEMEEDITOR_TOOL", "ToolbarIcon", true);
        m_WaterPropertiesIndex = b2.zOrder;

        var b3 = SpawnButtonEntry(tabstrip, "AtmosphereProperties", "THEMEEDITOR_TOOL", "ToolbarIcon", true);
        m_AtmospherePropertiesIndex = b3.zOrder;

        var b4 = SpawnButtonEntry(tabstrip, "StructuresProperties", "THEMEEDITOR_TOOL", "ToolbarIcon", true);
        m_StructuresPropertiesIndex = b4.zOrder;

        var b5 = SpawnButtonEntry(tabstrip, "WorldProperties", "THEMEEDITOR_TOOL", "ToolbarIcon", true);
        m_WorldPropertiesIndex = b5.zOrder;

        // The disaster tab's enabled flag follows DLC ownership. When the DLC is missing, the
        // button gets a localized tooltip naming the required content.
        var b6 = SpawnButtonEntry(tabstrip, "DisasterProperties", "THEMEEDITOR_TOOL", "ToolbarIcon", SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC));
        if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
        {
            b6.tooltip = Locale.Get("CONTENT_REQUIRED", SteamHelper.DLC.NaturalDisastersDLC.ToString());
        }
        m_DisasterPropertiesIndex = b6.zOrder;

        var b7 = SpawnButtonEntry(tabstrip, "NameProperties", "THEMEEDITOR_TOOL", "ToolbarIcon", true);
        m_NamePropertiesIndex = b7.zOrder;

        // Spawned as a sub-entry and its index is not recorded, so selecting it falls through to
        // the final branch of ShowHidePanels.
        SpawnSubEntry(tabstrip, "ThemeSettings", "THEMEEDITOR_TOOL", null, "ToolbarIcon", true);
    }

    /// <summary>
    /// Shows the one panel whose recorded index matches and hides the other six and the tabstrip's
    /// tab container. Any other index hides all seven panels and shows the tab container instead.
    /// </summary>
    private void ShowHidePanels(UIComponent comp, int index)
    {
        // The cast yields null if the sender is not a UITabstrip; the tabContainer calls below
        // assume the event comes from the main toolstrip.
        var tabStrip = comp as UITabstrip;

        if (index == m_TerrainPropertiesIndex)
        {
            terrainPropertiesPanel.Show();
            atmospherePropertiesPanel.Hide();
            waterPropertiesPanel.Hide();
            worldPropertiesPanel.Hide();
            structuresPropertiesPanel.Hide();
            disasterPropertiesPanel.Hide();
            namePropertiesPanel.Hide();
            tabStrip.tabContainer.Hide();
        }
        else if (index == m_AtmospherePropertiesIndex)
        {
            terrainPropertiesPanel.Hide();
            waterPropertiesPanel.Hide();
            atmospherePropertiesPanel.Show();
            worldPropertiesPanel.Hide();
            structuresPropertiesPanel.Hide();
            disasterPropertiesPanel.Hide();
            namePropertiesPanel.Hide();
            tabStrip.tabContainer.Hide();
        }
        else if (index == m_WaterPropertiesIndex)
        {
            terrainPropertiesPanel.Hide();
            waterPropertiesPanel.Show();
            atmospherePropertiesPanel.Hide();
            worldPropertiesPanel.Hide();
            structuresPropertiesPanel.Hide();
            disasterPropertiesPanel.Hide();
            namePropertiesPanel.Hide();
            tabStrip.tabContainer.Hide();
        }
        else if (index == m_WorldPropertiesIndex)
        {
            terrainPropertiesPanel.Hide();
            waterPropertiesPanel.Hide();
            atmospherePropertiesPanel.Hide();
            worldPropertiesPanel.Show();
            structuresPropertiesPanel.Hide();
            disasterPropertiesPanel.Hide();
            namePropertiesPanel.Hide();
            tabStrip.tabContainer.Hide();
        }
        else if (index == m_StructuresPropertiesIndex)
        {
            terrainPropertiesPanel.Hide();
            waterPropertiesPanel.Hide();
            atmospherePropertiesPanel.Hide();
            worldPropertiesPanel.Hide();
            structuresPropertiesPanel.Show();
            disasterPropertiesPanel.Hide();
            namePropertiesPanel.Hide();
            tabStrip.tabContainer.Hide();
        }
        else if (index == m_DisasterPropertiesIndex)
        {
            terrainPropertiesPanel.Hide();
            waterPropertiesPanel.Hide();
            atmospherePropertiesPanel.Hide();
            worldPropertiesPanel.Hide();
            structuresPropertiesPanel.Hide();
            disasterPropertiesPanel.Show();
            namePropertiesPanel.Hide();
            tabStrip.tabContainer.Hide();
        }
        else if (index == m_NamePropertiesIndex)
        {
            terrainPropertiesPanel.Hide();
            waterPropertiesPanel.Hide();
            atmospherePropertiesPanel.Hide();
            worldPropertiesPanel.Hide();
            structuresPropertiesPanel.Hide();
            disasterPropertiesPanel.Hide();
            namePropertiesPanel.Show();
            tabStrip.tabContainer.Hide();
        }
        else
        {
            terrainPropertiesPanel.Hide();
            atmospherePropertiesPanel.Hide();
            waterPropertiesPanel.Hide();
            worldPropertiesPanel.Hide();
            structuresPropertiesPanel.Hide();
            disasterPropertiesPanel.Hide();
            namePropertiesPanel.Hide();
            tabStrip.tabContainer.Show();
        }
    }
}
