/*
 * Ties a slider to the disaster tool's intensity. The slider starts at the tool's stored value.
 * Each change writes the value back truncated to an int and shows it divided by ten with one
 * decimal, so 55 reads "5.5". The panel hides itself once set up.
 */
using ColossalFramework.UI;
using ICities;
using UnityEngine;

public class DisastersOptionPanel : OptionPanelBase
{

    UISlider m_slider;
    UILabel m_label;

    DisasterTool m_disasterTool;

    void Awake()
    {
        m_slider = Find<UISlider>("Slider");
        m_slider.eventValueChanged += OnSliderValueChanged;

        m_label = Find<UILabel>("LabelIntensity");


        m_disasterTool = ToolsModifierControl.GetTool<DisasterTool>();
        m_slider.value = m_disasterTool.m_intensity;

        m_label.text = (m_disasterTool.m_intensity / 10f).ToString("F1");

        Hide();
    }

    void OnSliderValueChanged(UIComponent comp, float value)
    {
        m_label.text = (value / 10f).ToString("F1");
        if (m_disasterTool != null)
        {
            m_disasterTool.m_intensity = (int)value;
        }
    }

    public void Show()
    {
        component.Show();
    }
    public void Hide()
    {
        component.Hide();
    }
}
