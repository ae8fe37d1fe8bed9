using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class LevelHeightOptionPanel : ToolsModifierControl
{
	public LevelHeightOptionPanel()
	{
	}

	/// <summary>
	/// Step applied per key press to the slider value, in the slider's units.
	/// </summary>
	private static readonly float kLevelHeightInterval = 10.0f;

	private SavedInputKey m_RaiseLevelHeight;
	private SavedInputKey m_LowerLevelHeight;

	private UISlider m_HeightSlider;
	private UITextField m_HeightTextfield;

	public void Show()
	{
		component.Show();
	}

	public void Hide()
	{
		component.Hide();
	}

	/* this method adds an event to the input handler if the
	component is made visible */
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			// Key shortcuts are only listened to while the panel is visible. The handler is
			// subscribed on each show and removed on each hide.
			UIInput.eventProcessKeyEvent += ProcessKeyEvent;
		}
		else
		{
			UIInput.eventProcessKeyEvent -= ProcessKeyEvent;
		}
	}

	/* Change the height of the level by pressing a keyboard key
		which is maped for this functionality */
	private void ProcessKeyEvent(EventType eventType, KeyCode keyCode, EventModifiers modifiers)
	{
		if (eventType != EventType.KeyDown) return;
		if (m_RaiseLevelHeight.IsPressed(eventType, keyCode, modifiers))
		{
			// Setting the slider raises eventValueChanged, which updates the text field and the
			// tool height.
			m_HeightSlider.value += kLevelHeightInterval;
		}
		else if (m_LowerLevelHeight.IsPressed(eventType, keyCode, modifiers))
		{
			m_HeightSlider.value -= kLevelHeightInterval;
		}
	}

	private void SetHeight(float height)
	{
		TerrainTool tool = GetTool<TerrainTool>();
		if (tool != null)
		{
			tool.m_startPosition.y = height;
		}
	}

	/* This method updates the values of the slider and textfield based on the current
		height of the TerrainTool which allows the user to raise and lower
		the level, so the GUI needs to update with updated level */
	private void Update()
	{
		if (component.isVisible)
		{
			TerrainTool tool = GetTool<TerrainTool>();
			if (tool != null)
			{
				// Pulls the height back from the tool each frame, so changes made by the tool
				// itself show up in the UI. Writing the same value back through the slider keeps
				// the tool and the UI in sync.
				m_HeightSlider.value = tool.m_startPosition.y;
			}
		}
	}

	private void Awake()
	{
		m_RaiseLevelHeight = new SavedInputKey(Settings.mapEditorRaiseLevelHeight, Settings.inputSettingsFile
			, DefaultSettings.mapEditorRaiseLevelHeight, true);
		m_LowerLevelHeight = new SavedInputKey(Settings.mapEditorLowerLevelHeight, Settings.inputSettingsFile
			, DefaultSettings.mapEditorLowerLevelHeight, true);

		Hide();

		m_HeightSlider = Find<UISlider>("Height");
		// The slider and the text field are both looked up by the name "Height" but with different
		// component types.
		m_HeightTextfield = Find<UITextField>("Height");

		m_HeightTextfield.text = m_HeightSlider.value.ToString("0.00");

		m_HeightSlider.eventValueChanged += (UIComponent sender, float value) =>
		{
			m_HeightTextfield.text = value.ToString("0.00");
			SetHeight(value);
		};

		m_HeightTextfield.eventTextSubmitted += (UIComponent sender, string s) =>
		{
			float height;
			// Uses the current culture. Input that does not parse restores the text to the slider
			// value, shown with two decimals, for example 125.00.
			if (float.TryParse(s, out height))
			{
				m_HeightSlider.value = height;
				SetHeight(height);
			}
			else 
			{
				m_HeightTextfield.text = m_HeightSlider.value.ToString("0.00");
			}
		};

		m_HeightTextfield.eventTextCancelled += (UIComponent sender, string s) =>
		{
			m_HeightTextfield.text = m_HeightSlider.value.ToString("0.00");
		};
	}
}
