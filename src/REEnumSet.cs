/*
 * Edits a single-valued enum field through a plain dropdown listing every enum name. Initialize
 * selects the name of the current value. When the dropdown closes, the selected name is parsed
 * back into the enum, written through SetValue, and shown on the trigger button.
 */
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;

public class REEnumSet : REPropertySet
{
    public UILabel m_Label;
    public UIDropDown m_DropDown;

    protected override void Initialize(System.Object target, FieldInfo targetField, String labelText)
    {
        component.Disable();
        m_Label.text = labelText;
        Type type = targetField.FieldType;
        m_DropDown.items = Enum.GetNames(type);
        // Enum.GetName returns null when the value matches no named member, for example a
        // combination of bits.
        m_DropDown.selectedValue = Enum.GetName(type, targetField.GetValue(target));
        this.UpdateButton();
        component.Enable();
    }


    protected override bool Validate(System.Object target, FieldInfo targetField)
    {
        return (target != null && targetField != null && targetField.FieldType.IsEnum);
    }

    void OnEnable()
    {
        if (m_DropDown != null)
        {
            m_DropDown.eventDropdownClose += DropdownClose;
        }
    }

    void OnDisable()
    {
        if (m_DropDown != null)
        {
            m_DropDown.eventDropdownClose -= DropdownClose;
        }
    }

    void DropdownClose(UIDropDown dropdown, UIListBox popup, ref bool overridden)
    {
        // The true argument makes the parse ignore case; the parsed value is boxed as the field's
        // enum type so SetValue can assign it by reflection.
        SetValue(Enum.Parse(m_TargetField.FieldType, m_DropDown.selectedValue, true));
        UpdateButton();
    }

    void UpdateButton()
    {
        ((UIButton)m_DropDown.triggerButton).text = m_DropDown.selectedValue;
    }
}
