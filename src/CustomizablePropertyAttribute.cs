/*
 * Marks a field with a display name, an optional group and an integer priority, all readable and
 * writable through matching properties.
 */
using System;

[AttributeUsage(AttributeTargets.Field)]
public class CustomizablePropertyAttribute : Attribute
{
    private string m_Name;
    private string m_Group;
    private int m_Priority;

    /// <summary>
    /// With only a name, group stays null and priority keeps its default of zero.
    /// </summary>
    public CustomizablePropertyAttribute(string name)
    {
        this.m_Name = name;
    }

    public CustomizablePropertyAttribute(string name, string group)
    {
        this.m_Name = name;
        this.m_Group = group;
        // Setting zero here matches the default, so the two-argument form acts like passing
        // priority 0.
        this.m_Priority = 0;
    }

    public CustomizablePropertyAttribute(string name, string group, int priority)
    {
        this.m_Name = name;
        this.m_Group = group;
        this.m_Priority = priority;
    }

    public string name
    {
        get
        {
            return m_Name;
        }

        set
        {
            m_Name = value;
        }
    }

    public string group
    {
        get
        {
            return m_Group;
        }

        set
        {
            m_Group = value;
        }
    }

    public int priority
    {
        get
        {
            return m_Priority;
        }

        set
        {
            m_Priority = value;
        }
    }
}
