/*
 * Ties the road option panel's controls to the net tool. A tab strip picks the drawing mode, an
 * elevation-step button sets the elevation divider, and a toggle shows or hides the snap settings
 * panel. Handlers are registered in Awake only if a net tool exists. Several of them listen to the
 * panel's visibility, so showing the panel reapplies the current button and tab state to the tool.
 * Without a tab strip, the tool is set to straight mode each time the panel is shown.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework;

public class RoadsOptionPanel : OptionPanelBase
{
    /// <summary>
    /// The tabs index this array directly, so the tab order must match the array order.
    /// </summary>
    public NetTool.Mode[] m_Modes = new NetTool.Mode[]
	{
        NetTool.Mode.Straight,
        NetTool.Mode.Curved,
        NetTool.Mode.Freeform,
        NetTool.Mode.Upgrade
	};

    private UIMultiStateButton m_ElevationStepButton;

    private void Awake()
    {
        this.HidePanel();

        NetTool netTool = GetTool<NetTool>();

        if (netTool != null)
        {
            m_ElevationStepButton = this.Find<UIMultiStateButton>("ElevationStep");

            if (m_ElevationStepButton != null)
            {
                // Reapplied on every show, so the tool's divider matches the button state at that
                // moment.
                this.component.eventVisibilityChanged += (UIComponent sender, bool visible) =>
                    {
                        if (visible)
                        {
                            UpdateElevationStep(netTool, m_ElevationStepButton.activeStateIndex);
                        }
                    };

                this.m_ElevationStepButton.eventActiveStateIndexChanged += (UIComponent c, int index) =>
                    {
                        UpdateElevationStep(netTool, index);
                    };
            }

            UITabstrip groupTabStrip = this.Find<UITabstrip>("ToolMode");

            if (groupTabStrip != null)
            {
                groupTabStrip.eventSelectedIndexChanged += delegate(UIComponent sender, int index)
                {
                    netTool.m_mode = m_Modes[index];
                };
                // Unlike hiding, showing forces a valid tab and pushes its mode to the tool.
                // Hiding the panel leaves the tool's mode as it is.
                this.component.eventVisibilityChanged += delegate(UIComponent sender, bool visible)
                {
                    if (visible)
                    {
                        if (groupTabStrip.selectedIndex == -1)
                        {
                            groupTabStrip.selectedIndex = 0;
                        }
                        netTool.m_mode = m_Modes[groupTabStrip.selectedIndex];
                    }
                };
            }
            else
            {
                this.component.eventVisibilityChanged += delegate(UIComponent sender, bool visible)
                {
                    if (visible)
                    {
                        netTool.m_mode = NetTool.Mode.Straight;
                    }
                };
            }

            UIMultiStateButton snappingToggle = this.Find<UIMultiStateButton>("SnappingToggle");

            if (snappingToggle != null)
            {
                snappingToggle.activeStateIndex = SnapSettingsPanel.isVisible ? 1 : 0;
                snappingToggle.eventActiveStateIndexChanged += delegate(UIComponent sender, int index)
                    {
                        bool isVisible = index == 1;
                        if (isVisible)
                        {
                            // The snap settings panel is placed at the toggle's position, shifted
                            // by the panel's own height along y. For example, a toggle at y 500
                            // and a panel 120 high give y 380.
                            UIComponent settingsPanel = UIView.library.Get<UIComponent>("SnapSettingsPanel");
                            Vector3 displacement = snappingToggle.absolutePosition;
                            displacement -= Vector3.up * settingsPanel.height;
                            settingsPanel.absolutePosition = displacement;
                        }
                        SnapSettingsPanel.ToggleVisibility(isVisible);
                    };


                component.eventVisibilityChanged += delegate(UIComponent sender, bool visible)
                {
                    // The snap panel follows this panel's visibility: it is hidden with it, and on
                    // show it is restored from the toggle state.
                    if (visible == false)
                    {
                        SnapSettingsPanel.ToggleVisibility(false);
                    }
                    else
                    {
                        SnapSettingsPanel.ToggleVisibility(snappingToggle.activeStateIndex == 1);
                    }
                };
            }
        }
    }

    /// <summary>
    /// The divider is two to the power of the button index: indices 0, 1 and 2 give dividers 1, 2
    /// and 4.
    /// </summary>
    private void UpdateElevationStep(NetTool netTool, int index)
    {
        netTool.m_elevationDivider = (int)Mathf.Pow(2f, (float)index);
    }
}
