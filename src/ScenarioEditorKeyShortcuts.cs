/*
 * Maps keyboard shortcuts and Steam Controller actions in the scenario editor onto toolbar
 * actions, mostly by selecting a named UI button through SelectUIButton. Keyboard events arrive
 * through OnProcessKeyEvent, and controller actions are polled each frame in Update. Both do
 * nothing while a modal dialog or a text field holds input. Escape and SteamEscape share a
 * priority chain that backs out of the most specific open state first. Awake caches the two close
 * buttons that this chain clicks.
 */
using ColossalFramework.UI;
using UnityEngine;
using ColossalFramework;

public class ScenarioEditorKeyShortcuts : KeyShortcuts
{
	private UIButton m_CloseToolbarButton;

	private UIButton m_CloseInfoViews;

	/// <summary>
	/// Each binding is read from the input settings file under its own setting name and falls back
	/// to its default; the free camera binding uses the in-game setting rather than a scenario
	/// editor one.
	/// </summary>
	private ColossalFramework.SavedInputKey m_ShortcutInGameShortcutFreeCameraMode = new ColossalFramework.SavedInputKey(Settings.inGameShortcutFreeCameraMode, Settings.inputSettingsFile, DefaultSettings.inGameShortcutFreeCameraMode, true);

	private ColossalFramework.SavedInputKey m_ShortcutBulldozer = new ColossalFramework.SavedInputKey(Settings.scenarioEditorBulldozer, Settings.inputSettingsFile, DefaultSettings.scenarioEditorBulldozer, true);

	private ColossalFramework.SavedInputKey m_ShortcutBulldozerUnderground = new ColossalFramework.SavedInputKey(Settings.scenarioEditorBulldozerUnderground, Settings.inputSettingsFile, DefaultSettings.scenarioEditorBulldozerUnderground, true);

	private ColossalFramework.SavedInputKey m_ShortcutTerrainTool = new ColossalFramework.SavedInputKey(Settings.scenarioEditorTerrainTool, Settings.inputSettingsFile, DefaultSettings.scenarioEditorTerrainTool, true);

	private ColossalFramework.SavedInputKey m_ShortcutPlaceDisasters = new ColossalFramework.SavedInputKey(Settings.scenarioEditorPlaceDisasters, Settings.inputSettingsFile, DefaultSettings.scenarioEditorPlaceDisasters, true);

	private ColossalFramework.SavedInputKey m_ShortcutTriggerPanel = new ColossalFramework.SavedInputKey(Settings.scenarioEditorTriggerPanel, Settings.inputSettingsFile, DefaultSettings.scenarioEditorTriggerPanel, true);

	private ColossalFramework.SavedInputKey m_ShortcutSettings = new ColossalFramework.SavedInputKey(Settings.scenarioEditorSettings, Settings.inputSettingsFile, DefaultSettings.scenarioEditorSettings, true);

	private void Awake()
	{
		// Cached once by name; both escape chains check these for null and visibility before
		// simulating a click.
		m_CloseToolbarButton = UIView.Find<UIButton>("TSCloseButton");
		m_CloseInfoViews = UIView.Find<UIPanel>("InfoViewsPanel").Find<UIButton>("CloseButton");
	}

	private void SteamEscape()
	{
		// Only the first matching case runs, so leaving free camera takes precedence over closing
		// info views, which in turn precedes the bulldozer and closing the toolbar.
		if ((Object)ToolsModifierControl.GetCurrentTool<CameraTool>() != (Object)null)
		{
			SelectUIButton("FreeCamButton");
		}
		else if ((Object)m_CloseInfoViews != (Object)null && m_CloseInfoViews.isVisible)
		{
			m_CloseInfoViews.SimulateClick();
		}
		else if ((Object)ToolsModifierControl.GetCurrentTool<BulldozeTool>() != (Object)null)
		{
			SelectUIButton("Bulldozer");
		}
		else if (m_CloseToolbarButton != null && m_CloseToolbarButton.isVisible)
		{
			m_CloseToolbarButton.SimulateClick();
		}
	}

	protected void Update()
	{
		if (!UIView.HasModalInput() && !UIView.HasInputFocus())
		{
			// The else-if chain handles at most one controller action per frame.
			if (SteamController.GetDigitalActionDown(SteamController.DigitalInput.Escape))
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

	protected override void OnProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
	{
		if (UIView.HasModalInput() || UIView.HasInputFocus())
		{
			return;
		}
		// Escape is matched directly on KeyDown ahead of the configurable bindings, so a binding
		// set to Escape never fires here.
		if (eventType == EventType.KeyDown && keyCode == KeyCode.Escape)
		{
			Escape();
		}
		else if (m_ShortcutTerrainTool.IsPressed(eventType, keyCode, modifiers))
		{
			SelectUIButton("Terrain");
		}
		else if (m_ShortcutBulldozer.IsPressed(eventType, keyCode, modifiers))
		{
			SelectUIButton("Bulldozer");
		}
		else if (m_ShortcutBulldozerUnderground.IsPressed(eventType, keyCode, modifiers))
		{
			SelectUIButton("BulldozerUndergroundToggle");
		}
		else if (m_ShortcutInGameShortcutFreeCameraMode.IsPressed(eventType, keyCode, modifiers))
		{
			SelectUIButton("FreeCamButton");
		}
		else if (m_ShortcutPlaceDisasters.IsPressed(eventType, keyCode, modifiers))
		{
			SelectUIButton("Disasters");
		}
		else if (m_ShortcutTriggerPanel.IsPressed(eventType, keyCode, modifiers))
		{
			SelectUIButton("Trigger");
		}
		else if (m_ShortcutSettings.IsPressed(eventType, keyCode, modifiers))
		{
			SelectUIButton("ScenarioSettings");
		}
	}

	private void Escape()
	{
		// This is the same chain as SteamEscape, plus a step that closes any open world info
		// panel; when no case applies, Escape opens the pause menu as a modal.
		if ((Object)ToolsModifierControl.GetCurrentTool<CameraTool>() != (Object)null)
		{
			SelectUIButton("FreeCamButton");
		}
		else if (WorldInfoPanel.AnyWorldInfoPanelOpen())
		{
			WorldInfoPanel.HideAllWorldInfoPanels();
		}
		else if ((Object)m_CloseInfoViews != (Object)null && m_CloseInfoViews.isVisible)
		{
			m_CloseInfoViews.SimulateClick();
		}
		else if ((Object)ToolsModifierControl.GetCurrentTool<BulldozeTool>() != (Object)null)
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
