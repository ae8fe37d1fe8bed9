/*
 * Edits a float field through a text field. Initialize shows the field's current value as text,
 * and submitted text is parsed and written through SetValue. Text that does not parse is ignored,
 * so the field keeps its old value while the input still shows what was typed.
 */
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;

public class REFloatSet : REPropertySet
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
            // Removing a new delegate instance works because delegates compare equal when their
            // target and method match.
            m_Input.eventTextSubmitted -= new PropertyChangedEventHandler<string>(TextSubmitted);
        }
    }

    void TextSubmitted(UIComponent component, string value)
    {
        float newValue;

        // This TryParse overload uses the current culture's number format, so the accepted decimal
        // separator depends on system settings.
        if (float.TryParse(value, out newValue))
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
        return (target != null && targetField != null && targetField.FieldType == typeof(float));
    }
}
