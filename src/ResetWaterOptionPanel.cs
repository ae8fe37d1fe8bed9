/*
 * Holds the map editor's reset-sea-level shortcut and acts on it only while this panel is visible.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class ResetWaterOptionPanel : ToolsModifierControl
{
	private SavedInputKey m_ResetSeaLevel;

	private void Awake()
	{
		this.m_ResetSeaLevel = new SavedInputKey(Settings.mapEditorResetSeaLevel, Settings.inputSettingsFile, DefaultSettings.mapEditorResetSeaLevel, true);
		this.Hide();
	}

	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			// The global key hook is added on show and removed on hide, so the shortcut works only
			// while the panel is shown.
			UIInput.eventProcessKeyEvent += ProcessKeyEvent;
		}
		else
		{
			UIInput.eventProcessKeyEvent -= ProcessKeyEvent;
		}
	}

	private void ProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
	{
		// Acts on key release only.
		if (eventType != EventType.KeyUp)
		{
			return;
		}
		if (this.m_ResetSeaLevel.IsPressed(eventType, keyCode, modifiers))
		{
			this.ResetWater();
		}
	}

	public void Show()
	{
		base.component.Show();
	}

	public void Hide()
	{
		base.component.Hide();
	}

	public void ResetWater()
	{
		// Only raises the reset flag on the water simulation.
		Singleton<TerrainManager>.instance.WaterSimulation.m_resetWater = true;
	}
}
