/*
 * Edits an int field through a text field. Initialize shows the current value, and submitted text
 * is parsed and written through SetValue. Text that does not parse leaves the field unchanged.
 */
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;

public class REIntSet : REPropertySet
{
    public UILabel m_Label;
    public UITextField m_Input;

    void OnEnable()
    {
        if (m_Input != null)
        {
            m_Input.eventTextSubmitted += new PropertyChangedEventHandler<string>(TextSubmitted);
        }
    }

    void OnDisable()
    {
        if (m_Input != null)
        {
            // A fresh delegate still removes the one added in OnEnable, since delegate equality
            // compares target and method.
            m_Input.eventTextSubmitted -= new PropertyChangedEventHandler<string>(TextSubmitted);
        }
    }

    void TextSubmitted(UIComponent component, string value)
    {
        int newValue;

        // TryParse rejects decimals such as "1.5" and out-of-range input such as "3000000000", and
        // in those cases nothing is written.
        if (Int32.TryParse(value, out newValue))
        {
            SetValue(newValue);
        }
    }

    protected override void Initialize(System.Object target, FieldInfo targetField, String labelText)
    {
        component.Disable();

        if (m_Label != null)
        {
            m_Label.text = labelText;
        }

        if (m_Input != null)
        {
            m_Input.text = targetField.GetValue(target).ToString();
        }

        component.Enable();
    }

    protected override bool Validate(System.Object target, FieldInfo targetField)
    {
        return (target != null && targetField != null && targetField.FieldType == typeof(int));
    }
}
