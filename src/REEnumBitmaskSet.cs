/*
 * Edits a flags enum field through a checkbox dropdown that has one item per single-bit enum
 * value. Initialize builds the items from the enum and stores each bit as the item's user data.
 * When the dropdown closes, GetFlags ORs the checked bits together, SetValue writes the result to
 * the field, and the trigger button text is recomputed. For Building.Flags and Vehicle.Flags,
 * items are filtered and labelled through EditorUserFlagAttribute, checked against the AI type of
 * the prefab being edited. The close handler is attached in OnEnable and removed in OnDisable.
 */
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class REEnumBitmaskSet : REPropertySet
{
    public UILabel m_Label;
    public UICheckboxDropDown m_DropDown;

    protected override void Initialize(System.Object target, FieldInfo targetField, String labelText)
    {
        component.Disable();

        if (m_Label != null && labelText != null)
        {
            m_Label.text = labelText;
        }

        m_DropDown.Clear();
        Type type = targetField.FieldType;
        // Unboxing to int requires the enum's underlying type to be int, which also holds for the
        // foreach below.
        int currentFlags = (int)targetField.GetValue(target);
        bool needsUserFlags = RequiresUserFlag(type);

        foreach (int flag in Enum.GetValues(type))
        {
            // Skip multi-bit entries e.g. NoVehicles = Car | Train ...
            if (!IsUniqueFlag(flag))
            {
                continue;
            }

            // Skip unsupported user flags, but always show what's currently used
            if (needsUserFlags && !UserFlagSupported(flag, type) && ((currentFlags & flag) == 0))
            {
                continue;
            }

            string label;

            if (needsUserFlags)
            {
                label = GetUserFlagName(flag);
            }
            else
            {
                label = Enum.GetName(type, flag);
            }

            // The checked state comes from the field's current bits; for example, currentFlags 6
            // checks the items for 2 and 4 and leaves 1 unchecked.
            m_DropDown.AddItem(label, (currentFlags & flag) != 0);
            // The bit is stored as user data so GetFlags can rebuild the mask from checked items
            // without mapping labels back to enum values.
            m_DropDown.SetItemUserData(m_DropDown.GetIndex(label), flag);
        }

        UpdateDropdownButton();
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
            m_DropDown.eventAfterDropdownClose += DropdownClose;
        }
    }

    void OnDisable()
    {
        if (m_DropDown != null)
        {
            m_DropDown.eventAfterDropdownClose -= DropdownClose;
        }
    }

    void DropdownClose(UICheckboxDropDown checkboxdropdown)
    {
        // Set value and update button text
        SetValue(GetFlags());
        UpdateDropdownButton();
    }

    bool IsUniqueFlag(int flag)
    {
        // flag & (flag - 1) clears the lowest set bit, so the result is zero only when exactly one
        // bit is set: 4 & 3 = 0 passes, 6 & 5 = 4 fails, and zero is excluded explicitly.
        return flag != 0 && (flag & (flag - 1)) == 0;
    }

    /// <summary>
    /// Only these two enum types use attribute-based filtering and display names; every other enum
    /// shows its raw member names.
    /// </summary>
    bool RequiresUserFlag(Type type)
    {
        if (type == typeof(Building.Flags) || type == typeof(Vehicle.Flags))
        {
            return true;
        }

        return false;
    }

    bool UserFlagSupported(int flag, Type type)
    {
        string flagName = Enum.GetName(type, flag);
        MemberInfo[] flagField = type.GetMember(flagName);
        // flagField[0] assumes the value's name resolves to a member, which holds because the flag
        // came from Enum.GetValues and has a name.
        object[] attrs = flagField[0].GetCustomAttributes(typeof(EditorUserFlagAttribute), false);

        if (attrs.Length > 0)
        {
            // Returns true only when the member has EditorUserFlagAttribute and isAllowed accepts
            // the runtime type of the PrefabAI on the edited prefab; with no edited prefab or no
            // AI component the flag is unsupported.
            PrefabInfo editPrefabInfo = ToolManager.instance.m_properties.m_editPrefabInfo;
            PrefabAI currentPrefabAI = editPrefabInfo != null ? editPrefabInfo.GetComponent<PrefabAI>() : null;
            Type currentPrefabType = currentPrefabAI != null ? currentPrefabAI.GetType() : null;

            return currentPrefabType == null ? false : ((EditorUserFlagAttribute)attrs[0]).isAllowed(currentPrefabType);
        }

        return false;
    }

    string GetUserFlagName(int flag)
    {
        // Reads m_TargetField, so it only works after SetTarget has stored the field, which it
        // does before calling Initialize.
        Type type = m_TargetField.FieldType;
        string flagName = Enum.GetName(type, flag);
        MemberInfo[] flagField = type.GetMember(flagName);
        object[] attrs = flagField[0].GetCustomAttributes(typeof(EditorUserFlagAttribute), false);

        if (attrs.Length > 0)
        {
            return ((EditorUserFlagAttribute)attrs[0]).displayName;
        }

        return Enum.GetName(type, flag);
    }

    /// <summary>
    /// ORs the user-data bit of every checked item; if nothing is checked, or there are no items,
    /// the result is 0.
    /// </summary>
    int GetFlags()
    {
        int flags = 0;
        Type targetType = m_TargetField.FieldType;

        for (int i = 0, length = m_DropDown.items.Length; i < length; i++)
        {
            if (m_DropDown.GetChecked(i))
            {
                flags |= (int)m_DropDown.GetItemUserData(i);
            }
        }

        return flags;
    }

    /// <summary>
    /// Updates the dropdown button text
    /// </summary>
    void UpdateDropdownButton()
    {
        int flags = GetFlags();
        UIButton button = (UIButton)m_DropDown.triggerButton;

        // Button text is "None" for 0, the single flag's label for one bit, and "Mixed" for
        // several bits, for example 2 | 4 = 6.
        if (flags == 0)
        {
            button.text = "None";
        }
        else if (IsUniqueFlag(flags))
        {
            Type type = m_TargetField.FieldType;

            if (RequiresUserFlag(type))
            {
                button.text = GetUserFlagName(flags);
            }
            else
            {
                button.text = Enum.GetName(m_TargetField.FieldType, flags);
            }
        }
        else
        {
            button.text = "Mixed";
        }
    }
}
