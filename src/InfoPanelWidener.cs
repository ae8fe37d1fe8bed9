/*
 * Widens the panel so an edited title fits. Every change, submit or cancel on the title field
 * measures the text with the field's font. The panel then grows by the amount the text exceeds the
 * field's original width, plus 10, or returns to its original width.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;

public class InfoPanelWidener : UICustomControl
{
    /// <summary>
    /// Baselines are captured once in Awake, so m_titleTextField must already be assigned at that
    /// point.
    /// </summary>
    float m_orgPanelWidth;
    float m_orgTextfieldWidth;
    public UITextField m_titleTextField;
        
    void Awake()
    {
        m_orgPanelWidth = this.component.width;
        m_titleTextField.eventTextChanged += OnTextChanged;
        m_titleTextField.eventTextSubmitted += OnTextSubmitted;
        m_titleTextField.eventTextCancelled += OnTextCancelled;

        // store initial title text field width
        m_orgTextfieldWidth = m_titleTextField.width;
    }

    void OnTextCancelled(UIComponent component, string value)
    {
        RefreshPanelWidth();

    }
    void OnTextSubmitted(UIComponent component, string value)
    {
        RefreshPanelWidth();
    }
	
	void OnTextChanged(UIComponent comp, string text)
	{
		RefreshPanelWidth();
	}
	
	private void RefreshPanelWidth()
	{
		using (var font = m_titleTextField.font.ObtainRenderer())
		{
			Vector2 sz = font.MeasureString(m_titleTextField.text);
			// Example: a 200-wide field and text measuring 230 give sub = 30, so the panel becomes
			// its original width plus 40.
			float sub = sz.x - m_orgTextfieldWidth;
			if (sub > 0)
				this.component.width = (float)(m_orgPanelWidth + sub + 10);
			else
				this.component.width = (float)(m_orgPanelWidth);
		}
	}
}
