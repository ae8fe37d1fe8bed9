/*
 * Binds a checkbox to a bool field through the REPropertySet base class. Initialize shows the
 * label and the field's current value, and each change of the check calls SetValue with the new
 * state. Validate accepts only a non-null target with a non-null field whose declared type is
 * bool.
 */
using ColossalFramework.UI;

using System.Reflection;

using UnityEngine;

public class REBoolSet : REPropertySet {

    public UILabel m_Label;
    public UICheckBox m_Input;

    public REBoolSet() {

    }

    /// <summary>
    /// The handler is added on enable and removed on disable.
    /// </summary>
    private void OnEnable() {
        if (m_Input != null) {
            m_Input.eventCheckChanged += CheckChanged;
        }
    }
    private void OnDisable() {
        if (m_Input != null) {
            m_Input.eventCheckChanged -= CheckChanged;
        }
    }

    private void CheckChanged(UIComponent component, bool value) {
        SetValue(value);
    }

    protected override void Initialize(object target, FieldInfo targetField, string labelText) {
        component.Disable();
        if (m_Label != null) {
            m_Label.text = labelText;
        }
        if (m_Input != null) {
            m_Input.isChecked = (bool)targetField.GetValue(target);
        }
        component.Enable();
    }

    protected override bool Validate(object target, FieldInfo targetField) {
        return target != null && targetField != null && targetField.FieldType == typeof(bool);
    }
}
