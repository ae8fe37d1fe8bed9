/*
 * A single tax-rate row whose slider and label read and write the owning EconomyPanel's tax rate
 * for one service and subservice pair.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class TaxesItem : UICustomControl
{
    [SerializeField]
    UISlider m_Slider;

    [SerializeField]
    UILabel m_Percentage;

    [SerializeField]
    EconomyPanel m_Owner;

    ItemClass.Service m_Service;
    ItemClass.SubService m_SubService;

    public void Init(ItemClass.Service service, ItemClass.SubService subService)
    {
        m_Service = service;
        m_SubService = subService;
        // Detaching first means setting the slider from the current rate does not write back
        // through SetTaxRate. It also stops repeated Init calls from stacking handlers.
        m_Slider.eventValueChanged -= OnTaxSliderChange;
        m_Slider.value = m_Owner.GetTaxRate(m_Service, m_SubService, ItemClass.Level.None);
        m_Percentage.text = m_Slider.value.ToString();
        m_Slider.eventValueChanged += OnTaxSliderChange;
    }

    private void OnTaxSliderChange(UIComponent comp, float value)
    {
        // Each slider move is written straight through to the owner.
        m_Owner.SetTaxRate(m_Service, m_SubService, ItemClass.Level.None, value);
        m_Percentage.text = value.ToString();
    }
}
