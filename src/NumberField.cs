/*
 * Integer spinner that pairs a text field with up and down arrow buttons and keeps its value
 * clamped between m_minValue and m_maxValue. Arrow clicks, text submissions and the value setter
 * all pass through UpdateValue. UpdateValue clamps the value, refreshes the text and arrow states,
 * and raises both change events.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class NumberField : ToolsModifierControl
{
	public delegate void ValueChangedHandler(int value);

	public delegate void ValueChangedHandlerWithComponent(UIComponent comp, int value);

	public int m_defaultValue = 5;

	public int m_minValue;

	public int m_maxValue = 99;

	public int m_arrowStep = 1;

	private UIButton m_upArrow;

	private UIButton m_downArrow;

	private UITextField m_textField;

	private UILabel m_label;

	private int m_value;

	public int value
	{
		get
		{
			return m_value;
		}
		set
		{
			m_value = value;
			UpdateValue();
		}
	}

	public event ValueChangedHandler eventValueChanged;

	public event ValueChangedHandlerWithComponent eventValueChangedWithComponent;

	private void Awake()
	{
		m_upArrow = Find<UIButton>("UpArrow");
		m_upArrow.eventMouseDown += OnUpArrow;
		m_downArrow = Find<UIButton>("DownArrow");
		m_downArrow.eventMouseDown += OnDownArrow;
		m_textField = Find<UITextField>("TextField");
		m_textField.eventTextSubmitted += OnTextFieldSubmitted;
		m_label = Find<UILabel>("Label");
		// The initial default is displayed without raising change events.
		m_value = m_defaultValue;
		UpdateValue(triggerValueChangedEvent: false);
	}

	public void SetLabel(string labelText)
	{
		m_label.text = labelText;
	}

	/// <summary>
	/// Snaps to the nearest multiple of m_arrowStep without clamping; for example, 7 with step 5
	/// gives 1.4, which rounds to 1, so the result is 5.
	/// </summary>
	public void RoundToArrowStep()
	{
		float f = m_value;
		f /= (float)m_arrowStep;
		m_value = Mathf.RoundToInt(f) * m_arrowStep;
	}

	private void UpdateValue(bool triggerValueChangedEvent = true)
	{
		m_value = Mathf.Clamp(m_value, m_minValue, m_maxValue);
		m_textField.text = m_value.ToString();
		UpdateArrowsActive();
		if (triggerValueChangedEvent)
		{
			if (this.eventValueChanged != null)
			{
				this.eventValueChanged(m_value);
			}
			if (this.eventValueChangedWithComponent != null)
			{
				this.eventValueChangedWithComponent(base.component, m_value);
			}
		}
	}

	/// <summary>
	/// Snapping first makes the arrow land on the next multiple: from 7 with step 5 the snap gives
	/// 5, which is not above 7, so 5 is added for 10; from 8 the snap already gives 10, so no step
	/// is added.
	/// </summary>
	private void OnUpArrow(UIComponent c, UIMouseEventParameter m)
	{
		int value = m_value;
		RoundToArrowStep();
		if (m_value <= value)
		{
			m_value += m_arrowStep;
		}
		UpdateValue();
	}

	private void OnDownArrow(UIComponent c, UIMouseEventParameter m)
	{
		int value = m_value;
		RoundToArrowStep();
		if (m_value >= value)
		{
			m_value -= m_arrowStep;
		}
		UpdateValue();
	}

	/// <summary>
	/// Unparsable text keeps the previous value, but UpdateValue still rewrites the field with it
	/// and raises the change events.
	/// </summary>
	private void OnTextFieldSubmitted(UIComponent c, string s)
	{
		int result = 0;
		if (int.TryParse(s, out result))
		{
			m_value = result;
		}
		UpdateValue();
	}

	/// <summary>
	/// Exact equality is enough here because UpdateValue clamps before calling this.
	/// </summary>
	private void UpdateArrowsActive()
	{
		if (m_value == m_minValue)
		{
			DisableArrow(m_downArrow);
		}
		else
		{
			EnableArrow(m_downArrow);
		}
		if (m_value == m_maxValue)
		{
			DisableArrow(m_upArrow);
		}
		else
		{
			EnableArrow(m_upArrow);
		}
	}

	/// <summary>
	/// Checks the current state so opacity and Disable are only applied on a real change; disabled
	/// arrows are drawn at half opacity.
	/// </summary>
	private void DisableArrow(UIButton arrow)
	{
		if (arrow.isEnabled)
		{
			arrow.opacity = 0.5f;
			arrow.Disable();
		}
	}

	private void EnableArrow(UIButton arrow)
	{
		if (!arrow.isEnabled)
		{
			arrow.opacity = 1f;
			arrow.Enable();
		}
	}
}
