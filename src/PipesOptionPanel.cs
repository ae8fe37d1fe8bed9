/*
 * Lets the user pick the net tool's pipe drawing mode through a tab strip and controls the snap
 * settings panel. Each tab maps by index into the array returned by the modes property, which adds
 * the upgrade mode only while the ExtraInsulation policy is loaded. Showing the panel reapplies
 * the selected mode and restores snapping from the toggle. Hiding it resets the tool to straight
 * mode and hides the snap settings.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework;

public class PipesOptionPanel : OptionPanelBase
{
    public NetTool.Mode[] m_WWModes = new NetTool.Mode[]
	{
        NetTool.Mode.Straight,
        NetTool.Mode.Upgrade
	};

	public NetTool.Mode[] m_Modes = new NetTool.Mode[]
	{
        NetTool.Mode.Straight
	};

    /// <summary>
    /// The array is chosen on every read, so a policy loaded after Awake takes effect the next time
    /// a tab is used or the panel is shown.
    /// </summary>
    private NetTool.Mode[] modes    {
        get    {
            if (DistrictManager.exists)
            {
                if (DistrictManager.instance.IsPolicyLoaded(DistrictPolicies.Policies.ExtraInsulation))
                {
                    return this.m_WWModes;
                }
            }
            return this.m_Modes;
        }
    }

    private void Awake()
    {
        this.HidePanel();
        NetTool netTool = GetTool<NetTool>();
        if (netTool != null)
        {
            UITabstrip groupTabStrip = this.Find<UITabstrip>("ToolMode");
            if (groupTabStrip != null)
            {
                groupTabStrip.eventSelectedIndexChanged += delegate(UIComponent sender, int index)
                {
                    // The tab index must lie within the current mode array; with the policy off,
                    // only index 0 is valid.
                    netTool.m_mode = modes[index];
                };
                this.component.eventVisibilityChanged += delegate(UIComponent sender, bool visible)
                {
                    if (visible)
                    {
                        // A tab strip with nothing selected starts on the first tab, so the mode
                        // lookup gets a valid index.
                        if (groupTabStrip.selectedIndex == -1)
                        {
                            groupTabStrip.selectedIndex = 0;
                        }
                        netTool.m_mode = modes[groupTabStrip.selectedIndex];
                        // The tab strip is shown only when there is more than one mode to choose
                        // from.
                        if (modes.Length > 1)
                        {
                            groupTabStrip.Show();
                        }
                        else
                        {
                            groupTabStrip.Hide();
                        }
                    }
                    else
                    {
                        netTool.m_mode = NetTool.Mode.Straight;
                    }
                };
            }
            UIMultiStateButton snappingToggle = this.Find<UIMultiStateButton>("SnappingToggle");
            if (snappingToggle != null)
            {
                // The toggle starts in the snap panel's current state, so the two agree from the
                // beginning.
                snappingToggle.activeStateIndex = SnapSettingsPanel.isVisible ? 1 : 0;
                snappingToggle.eventActiveStateIndexChanged += delegate(UIComponent sender, int index)
                {
                    SnapSettingsPanel.ToggleVisibility(index == 1);
                };

                component.eventVisibilityChanged += delegate(UIComponent sender, bool visible)
                {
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

    public void Show()
    {
        component.Show();
    }

    public void Hide()
    {
        component.Hide();
    }
}
