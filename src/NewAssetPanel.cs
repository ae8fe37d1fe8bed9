/*
 * Hosts the new-asset dialog's built-in and user theme panels, forwarding the update mode to both
 * and exposing the invert-traffic checkbox they read when creating. It closes on Escape and
 * recenters itself when shown or when the resolution changes.
 */
using ColossalFramework.UI;
using UnityEngine;

public class NewAssetPanel : UICustomControl
{
    public UICheckBox m_InvertTrafficCheckBox;

    /// <summary>
    /// Read at creation time by both child panels' OnCreate.
    /// </summary>
    public bool InvertTraffic
    {
        get { return m_InvertTrafficCheckBox.isChecked; }
    }

    /// <summary>
    /// Each child container is looked up by name; a missing container or component is skipped.
    /// </summary>
    public void SetMode(SimulationManager.UpdateMode mode)
    {
        var panel = Find<UIPanel>("BuiltinContainer");

        if (panel != null)
        {
            var builtinPanel = panel.GetComponent<NewAssetBuiltinThemePanel>();
            if (builtinPanel != null)
            {
                builtinPanel.SetMode(mode);
            }
        }

        panel = Find<UIPanel>("UserContainer");

        if (panel != null)
        {
            var userPanel = panel.GetComponent<NewAssetUserThemePanel>();

            if (userPanel != null)
            {
                userPanel.SetMode(mode);
            }
        }
    }

    void Awake()
    {
        // A selected index of -1 leaves no tab selected at start.
        Find<UITabstrip>("Tabstrip").selectedIndex = -1;
    }

    public void OnClosed()
    {
        UIView.library.Hide(GetType().Name);
    }

    void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            component.CenterToParent();
            component.Focus();
        }
        else
        {
            // On hide, focus returns to the tools menu.
            ToolsMenu.SetFocus();
        }
    }

    void OnResolutionChanged(UIComponent comp, Vector2 previousResolution, Vector2 currentResolution)
    {
        component.CenterToParent();
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used && p.keycode == KeyCode.Escape)
        {
            OnClosed(); // Close this popup
            p.Use();
        }
    }
}
