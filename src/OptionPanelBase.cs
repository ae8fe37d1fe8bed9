/*
 * Base for tool option panels. ShowPanel refreshes the panel before showing it, and the Hide
 * extension lets callers hide a panel reference that may be null.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework;

public class OptionPanelBase : ToolsModifierControl
{
    protected virtual void Refresh () {}

    public void ShowPanel () {
        Refresh();
        component.Show();
    }

    public void HidePanel () {
        component.Hide();
    }
}
public static class OptionPanelExtension
{
    public static void Hide(this OptionPanelBase panel)
    {
        if (panel != null)
        {
            panel.HidePanel();
        }
    }
}
