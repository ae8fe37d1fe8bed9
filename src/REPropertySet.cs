/*
 * Base class for editor controls bound to one field of a target object. SetTarget asks the
 * subclass's Validate, stores the target and field, takes the label from
 * CustomizablePropertyAttribute, and calls Initialize. Subclasses then change the target through
 * SetValue, AddToArray or their own code followed by OnPropertyChanged, and each of these raises
 * EventPropertyChanged. The base Validate returns false, so a plain REPropertySet never binds.
 */
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;

public class REPropertySet : UICustomControl
{
    public delegate void PropertyChangedHandler();

    public event PropertyChangedHandler EventPropertyChanged;

    protected System.Object m_Target;
    protected FieldInfo m_TargetField;

    /// <summary>
    /// If Validate rejects the pair, the previous target and field stay bound and Initialize is not
    /// called.
    /// </summary>
    public void SetTarget(System.Object target, FieldInfo targetField)
    {
        if (Validate(target, targetField))
        {
            m_Target = target;
            m_TargetField = targetField;
            string label = string.Empty;

            // The true argument also searches inherited attributes; if the field has none, the
            // label becomes an error text instead.
            CustomizablePropertyAttribute[] attributes = targetField != null
                ? (CustomizablePropertyAttribute[])targetField.GetCustomAttributes(typeof(CustomizablePropertyAttribute), true)
                : new CustomizablePropertyAttribute[0];

            label = attributes.Length > 0 ? attributes[0].name : ("Error: property not supported");
            Initialize(target, targetField, label);
        }
    }

    protected virtual void Initialize(System.Object target, FieldInfo targetField, String labelText)
    {
    }

    protected virtual bool Validate(System.Object target, FieldInfo targetField)
    {
        return false;
    }

    protected void SetValue(System.Object value)
    {
        if (m_Target != null && m_TargetField != null && m_TargetField.GetValue(m_Target) != value)
        {
            // Listeners are notified only after the write, so they read the new value.
            m_TargetField.SetValue(m_Target, value);
            
            if (EventPropertyChanged != null)
            {
                EventPropertyChanged.Invoke();
            }
        }
    }

    protected void AddToArray(System.Object value)
    {
        // Checks the bound field, not m_Target, for being an array, so the target object may be
        // any type that holds an array field.
        if (m_Target != null && m_TargetField != null && m_TargetField.FieldType.IsArray)
        {
            AssetEditorRoadUtils.AddArrayElement(m_Target, m_TargetField, value);

            if (EventPropertyChanged != null)
            {
                EventPropertyChanged.Invoke();
            }
        }
    }

    /// <summary>
    /// Used by subclasses that change the target directly rather than through SetValue, such as the
    /// model cross import.
    /// </summary>
    protected void OnPropertyChanged()
    {
        if (EventPropertyChanged != null)
        {
            EventPropertyChanged.Invoke();
        }
    }
}
