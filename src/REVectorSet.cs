/*
 * Edits a Vector3 field through three text boxes. Initialize copies the field's current x, y and z
 * into the boxes. Submitting any box reparses all three and writes a new vector through the
 * inherited SetValue. Validate accepts only a non-null target and a field typed exactly as
 * Vector3.
 */
using ColossalFramework.UI;
using System.Reflection;
using UnityEngine;

public class REVectorSet : REPropertySet {

    public UILabel m_Label;
    public UITextField m_X;
    public UITextField m_Y;
    public UITextField m_Z;

    void OnEnable() {
        if (m_X != null) {
            m_X.eventTextSubmitted += TextSubmitted;
        }

        if (m_Y != null) {
            m_Y.eventTextSubmitted += TextSubmitted;
        }

        if (m_Z!= null) {
            m_Z.eventTextSubmitted += TextSubmitted;
        }
    }

    void OnDisable() {
        if (m_X != null) {
            m_X.eventTextSubmitted -= TextSubmitted;
        }

        if (m_Y != null) {
            m_Y.eventTextSubmitted -= TextSubmitted;
        }

        if (m_Z != null) {
            m_Z.eventTextSubmitted -= TextSubmitted;
        }
    }

    private void TextSubmitted(UIComponent component, string value) {
        float x;
        float y;
        float z;
        // All three boxes must parse. With "1.5", "abc" and "0" the chain stops at y, so the field
        // keeps its old value while the boxes keep the typed text.
        if (float.TryParse(m_X.text, out x) && float.TryParse(m_Y.text, out y) && float.TryParse(m_Z.text, out z)) {
            SetValue(new Vector3(x, y, z));
        }
    }

    protected override void Initialize(object target, FieldInfo targetField, string labelText) {
        component.Disable();

        if (m_Label != null) {
            m_Label.text = labelText;
        }

        Vector3 v = (Vector3)targetField.GetValue(target);
        if (m_X != null) {
            m_X.text = v.x.ToString();
        }
        if (m_Y != null) {
            m_Y.text = v.y.ToString();
        }
        if (m_Z != null) {
            m_Z.text = v.z.ToString();
        }

        component.Enable();
    }

    protected override bool Validate(object target, FieldInfo targetField) {
        return target != null && targetField != null && targetField.FieldType == typeof(Vector3);
    }
}
