/*
 * Turns a button click into a request to add an element to an array field. On click it calls
 * AssetEditorRoadUtils.AddArrayElement with the stored target and field and raises
 * EventObjectAdded with whatever comes back. Both target and field must be set before a click. If
 * either is missing, nothing is added but the event still fires with null.
 */
using ColossalFramework.UI;
using UnityEngine;

public class RoadEditorAddButton : UICustomControl {
    public delegate void ObjectAddedHandler(RoadEditorAddButton button, object obj);

    public event ObjectAddedHandler EventObjectAdded;

    /// <summary>
    /// This is null when the attached component is not a UIButton, and in that case the click
    /// handler is never attached.
    /// </summary>
    private UIButton button {
        get {
            if (component != null && component is UIButton) {
                return component as UIButton;
            }
            else {
                return null;
            }
        }
    }

    private void OnEnable() {
        if (button != null) {
            button.eventClick += OnAddButtonClick;
        }
    }

    private void OnDisable() {
        if (button != null) {
            button.eventClick -= OnAddButtonClick;
        }
    }

    private object m_TargetObject;

    public object target {
        get {
            return m_TargetObject;
        }
        set {
            m_TargetObject = value;
        }
    }

    private System.Reflection.FieldInfo m_Field;

    public System.Reflection.FieldInfo field {
        get {
            return m_Field;
        }
        set {
            m_Field = value;
        }
    }

    private void OnAddButtonClick(UIComponent c, UIMouseEventParameter e) {
        object newElement = null;
        if (m_TargetObject != null && m_Field != null) {
            newElement = AssetEditorRoadUtils.AddArrayElement(m_TargetObject, m_Field, null);
        }

        if (EventObjectAdded != null) {
            EventObjectAdded(this, newElement);
        }
    }
}
