/*
 * Maps keyboard shortcuts and Steam Controller actions in the map editor to editor commands. Each
 * rebindable key is a SavedInputKey read from the input settings file, with a default.
 * OnProcessKeyEvent tests these keys in a fixed else-if order, and Update polls controller actions
 * each frame the same way, so one input runs at most one command. Most commands select a toolbar
 * button by name, flip a SnapSettingsPanel flag or call base-class helpers for pause, speed and
 * tool options. Awake caches two close buttons, and both escape paths use them to step back out of
 * the current UI state before doing anything else.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class MapEditorKeyShortcuts : KeyShortcuts
{
    /// <summary>
    /// Every binding pairs a settings name with its default in the same input settings file. Some
    /// bindings reuse settings named for shared or in-game shortcuts rather than map-editor ones.
    /// </summary>
    SavedInputKey m_ShortcutSimulationPause = new SavedInputKey(Settings.mapEditorSimulationPause, Settings.inputSettingsFile, DefaultSettings.mapEditorSimulationPause, true);
    SavedInputKey m_ShortcutSimulationSpeed1 = new SavedInputKey(Settings.mapEditorSimulationSpeed1, Settings.inputSettingsFile, DefaultSettings.mapEditorSimulationSpeed1, true);
    SavedInputKey m_ShortcutSimulationSpeed2 = new SavedInputKey(Settings.mapEditorSimulationSpeed2, Settings.inputSettingsFile, DefaultSettings.mapEditorSimulationSpeed2, true);
    SavedInputKey m_ShortcutSimulationSpeed3 = new SavedInputKey(Settings.mapEditorSimulationSpeed3, Settings.inputSettingsFile, DefaultSettings.mapEditorSimulationSpeed3, true);
    SavedInputKey m_ShortcutInGameShortcutFreeCameraMode = new SavedInputKey(Settings.inGameShortcutFreeCameraMode, Settings.inputSettingsFile, DefaultSettings.inGameShortcutFreeCameraMode, true);
    SavedInputKey m_ShortcutTerrainTool = new SavedInputKey(Settings.mapEditorTerrainTool, Settings.inputSettingsFile, DefaultSettings.mapEditorTerrainTool, true);
    SavedInputKey m_ShortcutImportHeightmap = new SavedInputKey(Settings.mapEditorImportHeightmap, Settings.inputSettingsFile, DefaultSettings.mapEditorImportHeightmap, true);
    SavedInputKey m_ShortcutExportHeightmap = new SavedInputKey(Settings.mapEditorExportHeightmap, Settings.inputSettingsFile, DefaultSettings.mapEditorExportHeightmap, true);
    SavedInputKey m_ShortcutWaterTool = new SavedInputKey(Settings.mapEditorWaterTool, Settings.inputSettingsFile, DefaultSettings.mapEditorWaterTool, true);
    SavedInputKey m_ShortcutNaturalResourcesTool = new SavedInputKey(Settings.mapEditorNaturalResourcesTool, Settings.inputSettingsFile, DefaultSettings.mapEditorNaturalResourcesTool, true);
    SavedInputKey m_ShortcutForestTool = new SavedInputKey(Settings.mapEditorForestTool, Settings.inputSettingsFile, DefaultSettings.mapEditorForestTool, true);
    SavedInputKey m_ShortcutOutsideConnections = new SavedInputKey(Settings.mapEditorOutsideConnections, Settings.inputSettingsFile, DefaultSettings.mapEditorOutsideConnections, true);
    SavedInputKey m_ShortcutEnvironment = new SavedInputKey(Settings.mapEditorEnvironment, Settings.inputSettingsFile, DefaultSettings.mapEditorEnvironment, true);
    SavedInputKey m_ShortcutSettings = new SavedInputKey(Settings.mapEditorSettings, Settings.inputSettingsFile, DefaultSettings.mapEditorSettings, true);
    SavedInputKey m_ShortcutBulldozer = new SavedInputKey(Settings.mapEditorShortcutBulldozer, Settings.inputSettingsFile, DefaultSettings.mapEditorShortcutBulldozer, true);
    SavedInputKey m_ShortcutBulldozerUnderground = new SavedInputKey(Settings.mapEditorShortcutBulldozerUnderground, Settings.inputSettingsFile, DefaultSettings.mapEditorShortcutBulldozerUnderground, true);
    SavedInputKey m_ShortcutToggleSnappingMenu = new SavedInputKey(Settings.sharedShortcutToggleSnappingMenu, Settings.inputSettingsFile, DefaultSettings.sharedShortcutToggleSnappingMenu, true);
    SavedInputKey m_ShortcutElevationStep = new SavedInputKey(Settings.sharedShortcutElevationStep, Settings.inputSettingsFile, DefaultSettings.sharedShortcutElevationStep, true);
    SavedInputKey m_ShortcutOptionButton1 = new SavedInputKey(Settings.sharedShortcutOptionsButton1, Settings.inputSettingsFile, DefaultSettings.sharedShortcutOptionsButton1, true);
    SavedInputKey m_ShortcutOptionButton2 = new SavedInputKey(Settings.sharedShortcutOptionsButton2, Settings.inputSettingsFile, DefaultSettings.sharedShortcutOptionsButton2, true);
    SavedInputKey m_ShortcutOptionButton3 = new SavedInputKey(Settings.sharedShortcutOptionsButton3, Settings.inputSettingsFile, DefaultSettings.sharedShortcutOptionsButton3, true);
    SavedInputKey m_ShortcutOptionButton4 = new SavedInputKey(Settings.sharedShortcutOptionsButton4, Settings.inputSettingsFile, DefaultSettings.sharedShortcutOptionsButton4, true);
    SavedInputKey m_ShortcutSnapToAngle = new SavedInputKey(Settings.inGameShortcutSnapToAngle, Settings.inputSettingsFile, DefaultSettings.inGameShortcutSnapToAngle, true);
    SavedInputKey m_ShortcutSnapToLength = new SavedInputKey(Settings.inGameShortcutSnapToLength, Settings.inputSettingsFile, DefaultSettings.inGameShortcutSnapToLength, true);
    SavedInputKey m_ShortcutSnapToGrid = new SavedInputKey(Settings.inGameShortcutSnapToGrid, Settings.inputSettingsFile, DefaultSettings.inGameShortcutSnapToGrid, true);
    SavedInputKey m_ShortcutSnapToHelperLines = new SavedInputKey(Settings.inGameShortcutSnapToHelperLines, Settings.inputSettingsFile, DefaultSettings.inGameShortcutSnapToHelperLines, true);
    SavedInputKey m_ShortcutSnapToAll = new SavedInputKey(Settings.inGameShortcutSnapToAll, Settings.inputSettingsFile, DefaultSettings.inGameShortcutSnapToAll, true);

    /// <summary>
    /// Set once in Awake and may be null; both escape handlers check for null before use.
    /// </summary>
    UIButton m_CloseToolbarButton;
    UIButton m_CloseInfoViews;

    /// <summary>
    /// Looks the buttons up once by their UI names, so escape handling does not search the view on
    /// each press.
    /// </summary>
    void Awake()
    {
        m_CloseToolbarButton = UIView.Find<UIButton>("TSCloseButton");
        m_CloseInfoViews = UIView.Find<UIPanel>("InfoViewsPanel").Find<UIButton>("CloseButton");
    }

    /// <summary>
    /// Controller counterpart of Escape with the same priority order, but without the pause-menu
    /// fallback, because the controller has its own PauseMenu action handled in Update. If none of
    /// the four cases holds, the press does nothing.
    /// </summary>
    void SteamEscape()
    {
        // The free camera case is checked first: while the camera tool is current, the free camera
        // button is selected before any panel is closed.
        if (ToolsModifierControl.GetCurrentTool<CameraTool>() != null)
        {
            SelectUIButton("FreeCamButton");
        }
        else if (m_CloseInfoViews != null && m_CloseInfoViews.isVisible)
        {
            m_CloseInfoViews.SimulateClick();
        }
        else if (ToolsModifierControl.GetCurrentTool<BulldozeTool>() != null)
        {
            SelectUIButton("Bulldozer");
        }
        else if (m_CloseToolbarButton != null && m_CloseToolbarButton.isVisible)
        {
            m_CloseToolbarButton.SimulateClick();
        }
    }

    /// <summary>
    /// Polls controller actions once per frame in this order, so if two actions fire in the same
    /// frame only the earlier one runs; for example, PauseMenu and Escape together open only the
    /// pause menu.
    /// </summary>
    protected void Update()
    {
        // Skipped while a modal is shown or a UI control holds input focus, so controller presses
        // do not act on the editor behind a dialog.
        if (!UIView.HasModalInput() && !UIView.HasInputFocus())
        {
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
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.Bulldoze))
            {
                SelectUIButton("Bulldozer");
            }
            else if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.InfoViews))
            {
                SelectUIButton("InfoPanel");
            }
        }
    }

    /// <summary>
    /// Called by the KeyShortcuts base for each key event. The chain stops at the first binding
    /// that matches, so a key bound to two shortcuts triggers only the earlier one; for example, a
    /// key bound to both SnapToGrid and ToggleSnappingMenu only toggles grid snapping.
    /// </summary>
    protected override void OnProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
    {
        // Same guard as Update: no shortcut fires while a modal is shown or a control has input
        // focus.
        if (!UIView.HasModalInput() && !UIView.HasInputFocus())
        {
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
                Escape();
            }
            else if (m_ShortcutTerrainTool.IsPressed(eventType, keyCode, modifiers))
            {
                // Tool shortcuts select a toolbar entry by name. Most of these names match entries
                // spawned in MapEditorMainToolbar.RefreshPanel, so renaming an entry there means
                // changing the string here too.
                SelectUIButton("Terrain");
            }
            else if (m_ShortcutImportHeightmap.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("ImportHeightmap");
            }
            else if (m_ShortcutExportHeightmap.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("ExportHeightmap");
            }
            else if (m_ShortcutWaterTool.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("Water");
            }
            else if (m_ShortcutNaturalResourcesTool.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("Resource");
            }
            else if (m_ShortcutForestTool.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("Forest");
            }
            else if (m_ShortcutOutsideConnections.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("Roads");
            }
            else if (m_ShortcutEnvironment.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("Environment");
            }
            else if (m_ShortcutSettings.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("MapSettings");
            }
            else if (m_ShortcutBulldozer.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("Bulldozer");
            }
            else if (m_ShortcutBulldozerUnderground.IsPressed(eventType, keyCode, modifiers))
            {
                // A separate binding from the plain bulldozer, selecting its own toggle button.
                SelectUIButton("BulldozerUndergroundToggle");
            }
            else if (m_ShortcutInGameShortcutFreeCameraMode.IsPressed(eventType, keyCode, modifiers))
            {
                SelectUIButton("FreeCamButton");
            }
            else if (m_ShortcutSnapToAngle.IsPressed(eventType, keyCode, modifiers))
            {
                // The snap shortcuts flip static flags on SnapSettingsPanel, so no panel instance
                // is needed; each press inverts the current value.
                SnapSettingsPanel.snapToAngles = !SnapSettingsPanel.snapToAngles;
            }
            else if (m_ShortcutSnapToLength.IsPressed(eventType, keyCode, modifiers))
            {
                SnapSettingsPanel.snapToLength = !SnapSettingsPanel.snapToLength;
            }
            else if (m_ShortcutSnapToGrid.IsPressed(eventType, keyCode, modifiers))
            {
                SnapSettingsPanel.snapToGrid = !SnapSettingsPanel.snapToGrid;
            }
            else if (m_ShortcutSnapToHelperLines.IsPressed(eventType, keyCode, modifiers))
            {
                SnapSettingsPanel.snapToHelperLine = !SnapSettingsPanel.snapToHelperLine;
            }
            else if (m_ShortcutSnapToAll.IsPressed(eventType, keyCode, modifiers))
            {
                SnapSettingsPanel.snapToAll = !SnapSettingsPanel.snapToAll;
            }
            else if (m_ShortcutToggleSnappingMenu.IsPressed(eventType, keyCode, modifiers))
            {
                // The snapping-menu and elevation-step shortcuts come after all the snap toggles,
                // so they only fire for keys that no toggle above already claimed.
                PressSnappingMenuButton();
            }
            else if (m_ShortcutElevationStep.IsPressed(eventType, keyCode, modifiers))
            {
                PressElevationStepButton();
            }
            else if (m_ShortcutOptionButton1.IsPressed(eventType, keyCode, modifiers))
            {
                // Option buttons 1 to 4 map to the zero-based tool mode indexes 0 to 3.
                PressToolModeButton(0);
            }
            else if (m_ShortcutOptionButton2.IsPressed(eventType, keyCode, modifiers))
            {
                PressToolModeButton(1);
            }
            else if (m_ShortcutOptionButton3.IsPressed(eventType, keyCode, modifiers))
            {
                PressToolModeButton(2);
            }
            else if (m_ShortcutOptionButton4.IsPressed(eventType, keyCode, modifiers))
            {
                PressToolModeButton(3);
            }
        }
    }

    /// <summary>
    /// Backs out one UI level per press in priority order: free camera, then open info views, then
    /// the bulldozer, then the open toolbar panel; only when none applies does it open the pause
    /// menu. For example, with the bulldozer active and an info view shown, the first press closes
    /// the info view and the second reselects the Bulldozer button.
    /// </summary>
    void Escape()
    {
        if (ToolsModifierControl.GetCurrentTool<CameraTool>() != null)
        {
            SelectUIButton("FreeCamButton");
        }
        else if (m_CloseInfoViews != null && m_CloseInfoViews.isVisible)
        {
            m_CloseInfoViews.SimulateClick();
        }
        else if (ToolsModifierControl.GetCurrentTool<BulldozeTool>() != null)
        {
            SelectUIButton("Bulldozer");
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
