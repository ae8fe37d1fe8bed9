/*
 * Abstract base for keyboard shortcut handlers, which act by simulating clicks on existing UI
 * controls or by queuing changes on the simulation. Each public shortcut first reports its tag to
 * PopsManager when that singleton exists. Tool-option shortcuts use the visible child of the
 * OptionsBar panel, cached until it is hidden, and search it for buttons by name or zOrder.
 * Simulation shortcuts enqueue lambdas through AddAction, so pause and speed change in a queued
 * action rather than directly in the key handler.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public abstract class KeyShortcuts : UIKeyShortcuts
{

    private UIPanel m_optionsBar;
    private UIComponent m_currentlyVisibleOptionPanel;

    protected KeyShortcuts()
    {
    }

    /// <summary>
    /// This finds the tutorial tag for tagString and, on each pass, clicks the tag's current
    /// target. It stops after clicking finalTarget, or when a clicked intermediate control is
    /// disabled. If the target does not change between passes, the same control is clicked on every
    /// pass until the limit of 100 ends the loop.
    /// </summary>
    protected void SelectUIButton(string tagString)
    {
        if (Singleton<PopsManager>.exists)
        {
            Singleton<PopsManager>.instance.ShortcutPressed(tagString);
        }
        var controlByTagString = MonoTutorialTag.Find(tagString) as TutorialUITag;
        if ((controlByTagString != null) && (controlByTagString.finalTarget != null))
        {
            var maxAttempts = 100;   // to prevent infinite recursion

            for (; maxAttempts > 0; --maxAttempts)
            {
                if (controlByTagString.target == controlByTagString.finalTarget)
                {
                    // we have reached the end, press the final target button
                    controlByTagString.target.SimulateClick();
                    return;
                }
                else
                {
                    controlByTagString.target.SimulateClick();
                    // A disabled intermediate control ends the chain without reaching finalTarget.
                    if (controlByTagString.target.isEnabled == false)
                    {
                        return;
                    }
                }
            }
            // This is reached only after 100 passes without meeting finalTarget or a disabled
            // control.
            CODebugBase<LogChannel>.Error(LogChannel.CommandLine, "SelectUIButton() was terminated to prevent an infinite loop. This might be some kind of bug... :D");
        }
    }

    protected void SimulationPause()
    {
        if (Singleton<PopsManager>.exists)
        {
            Singleton<PopsManager>.instance.ShortcutPressed("simulation_pause");
        }
        if (Singleton<SimulationManager>.exists)
        {
            Singleton<SimulationManager>.instance.AddAction(() =>
            {
                // The flag is read when the queued action runs, not when the key is pressed, so
                // two quick presses toggle it twice and cancel out.
                Singleton<SimulationManager>.instance.SimulationPaused = !Singleton<SimulationManager>.instance.SimulationPaused;
            });
        }
    }

    protected void SimulationSpeed1()
    {
        if (Singleton<PopsManager>.exists)
        {
            Singleton<PopsManager>.instance.ShortcutPressed("simulation_speed_1");
        }
        if (Singleton<SimulationManager>.exists)
        {
            Singleton<SimulationManager>.instance.AddAction(() =>
            {
                Singleton<SimulationManager>.instance.SelectedSimulationSpeed = 1;
            });
        }
    }

    protected void SimulationSpeed2()
    {
        if (Singleton<PopsManager>.exists)
        {
            Singleton<PopsManager>.instance.ShortcutPressed("simulation_speed_2");
        }
        if (Singleton<SimulationManager>.exists)
        {
            Singleton<SimulationManager>.instance.AddAction(() =>
            {
                Singleton<SimulationManager>.instance.SelectedSimulationSpeed = 2;
            });
        }
    }

    protected void SimulationSpeed3()
    {
        if (Singleton<PopsManager>.exists)
        {
            Singleton<PopsManager>.instance.ShortcutPressed("simulation_speed_3");
        }
        if (Singleton<SimulationManager>.exists)
        {
            Singleton<SimulationManager>.instance.AddAction(() =>
            {
                Singleton<SimulationManager>.instance.SelectedSimulationSpeed = 3;
            });
        }
    }

    /// <summary>
    /// This first looks for a UIButton in the ToolMode child whose zOrder equals index. Only if
    /// there is none does it fall back to named buttons. For example, index 3 without a ToolMode
    /// match gives BrushLarge on the zoning panel, but clicks nothing on other panels, whose
    /// mapping stops at 2.
    /// </summary>
    protected void PressToolModeButton(int index)
    {
        var panel = this.currentlyVisibleOptionPanel;
        if (panel != null)
        {
            var toolModePanel = panel.Find<UIComponent>("ToolMode");
            if (toolModePanel != null)
            {
                foreach (var child in toolModePanel.components)
                {
                    if (child.zOrder == index)
                    {
                        var button = child as UIButton;
                        if (button != null)
                        {
                            button.SimulateClick();
                            return;
                        }
                    }
                }
            }


            if (panel.name == "ZoningOptionPanel")
            {
                PressZoningToolButton(index);
            }
            else
            {
                PressBrushSizeButton(index);
            }
            
        }
    }

    private void PressZoningToolButton(int index)
    {
        var panel = this.currentlyVisibleOptionPanel;
        if (panel != null)
        {
            UIButton button = null;
            // Zoning maps 0 to Fill, 1 to Marquee, 2 to BrushSmall and 3 to BrushLarge. Any other
            // index leaves button null, so nothing is clicked.
            switch (index)
            {
                case 0:
                    button = panel.Find<UIButton>("Fill");
                    break;
                case 1:
                    button = panel.Find<UIButton>("Marquee");
                    break;
                case 2:
                    button = panel.Find<UIButton>("BrushSmall");
                    break;
                case 3:
                    button = panel.Find<UIButton>("BrushLarge");
                    break;
            }
            if (button != null)
            {
                button.SimulateClick();
            }
        }
    }

    private void PressBrushSizeButton(int index)
    {
        var panel = this.currentlyVisibleOptionPanel;
        if (panel != null) {
            UIButton button = null;
            // Other panels map 0 to 2 onto small, medium and large brushes. Any other index clicks
            // nothing.
            switch (index)
            {
                case 0:
                    button = panel.Find<UIButton>("BrushSmall");
                    break;
                case 1:
                    button = panel.Find<UIButton>("BrushMedium");
                    break;
                case 2:
                    button = panel.Find<UIButton>("BrushLarge");
                    break;
            }
            if (button != null)
            {
                button.SimulateClick();
            }
        }
    }

    protected void PressSnappingMenuButton()
    {
        var panel = this.currentlyVisibleOptionPanel;
        if (panel != null)
        {
            var snappingButton = panel.Find<UIComponent>("SnappingToggle");
            if (snappingButton != null)
            {
                snappingButton.SimulateClick();
            }
        }
    }

    /// <summary>
    /// ElevationStep is preferred. BrushStrength is clicked only when the panel has no
    /// ElevationStep control, so one key serves both kinds of panel.
    /// </summary>
    protected void PressElevationStepButton()
    {
        var panel = this.currentlyVisibleOptionPanel;
        if (panel != null)
        {
            var snappingMenuButton = panel.Find<UIComponent>("ElevationStep");
            if (snappingMenuButton != null)
            {
                snappingMenuButton.SimulateClick();
            }
            else
            {
                var strengthMenuButton = panel.Find<UIComponent>("BrushStrength");
                if (strengthMenuButton != null)
                {
                    strengthMenuButton.SimulateClick();
                }
            }
        }
    }

    private UIPanel optionsBar
    {
        get
        {
            // The lookup is retried on each access until it finds OptionsBar; after that, the
            // found panel is reused.
            if (m_optionsBar == null)
            {
                m_optionsBar = UIView.Find<UIPanel>("OptionsBar");
            }
            return m_optionsBar;
        }
    }

    private UIComponent currentlyVisibleOptionPanel
    {
        get
        {
            // The cached panel is reused while it stays visible. Otherwise the first visible child
            // of OptionsBar replaces it, and if no child is visible the previous value is returned
            // unchanged.
            if ((m_currentlyVisibleOptionPanel == null) || (m_currentlyVisibleOptionPanel.isVisible == false))
            {
                foreach (var p in this.optionsBar.components)
                {
                    if (p.isVisible)
                    {
                        m_currentlyVisibleOptionPanel = p;
                        break;
                    }
                }
            }
            return m_currentlyVisibleOptionPanel;
        }
    }
}
