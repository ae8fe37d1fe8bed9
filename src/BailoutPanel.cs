/*
 * Shows a bailout offer with the amount in local money format and waits for a choice. While it is
 * visible, the simulation is held paused, the cursor is freed and the panel takes focus. Enter
 * accepts and Escape rejects, and each closes the panel through UIView.library with result 1 or 0.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class BailoutPanel : UICustomControl
{
    UILabel m_InfoLabel;

    void Awake()
    {
        m_InfoLabel = Find<UILabel>("InfoLabel");
    }

    public void SetAmount(int amount)
    {
        if(m_InfoLabel != null)
        {
            // The amount is formatted with the game's money format and current culture, then put
            // with the currency word into the localized template. FitChildren then resizes the
            // parent to fit the new text.
            m_InfoLabel.text = StringUtils.SafeFormat(Locale.Get("BAILOUT_DETAILS"), new object[] { amount.ToString(Settings.moneyFormat, LocaleManager.cultureInfo), Locale.Get("MONEY_CURRENCY") });

            m_InfoLabel.parent.FitChildren();
        }
    }

    void OnEnterFocus (UIComponent comp, UIFocusEventParameter p)
    {
        // Only when the panel itself gains focus is focus passed on to the Accept button.
        if (p.gotFocus == component)
        {
            UIButton acceptButton = Find<UIButton>("Accept");
            acceptButton.Focus();
        }
    }

    void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            if (Singleton<SimulationManager>.exists)
            {
                // The pause flag is queued through AddAction, so the simulation's action queue
                // sets it, not the UI code directly; hiding queues the matching clear.
                Singleton<SimulationManager>.instance.AddAction(() => Singleton<SimulationManager>.instance.ForcedSimulationPaused = true);
            }

            Cursor.visible = true;
            Cursor.lockState = CursorLockMode.None;

            component.Focus();
        }
        else
        {
            if (Singleton<SimulationManager>.exists)
            {
                Singleton<SimulationManager>.instance.AddAction(() => Singleton<SimulationManager>.instance.ForcedSimulationPaused = false);
            }
        }
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        // Keys already marked used elsewhere are ignored; Use() marks the handled key so later
        // handlers skip it.
        if (!p.used)
        {
            if (p.keycode == KeyCode.Return)
            {
                OnAccept();
                p.Use();
            }
            else if (p.keycode == KeyCode.Escape)
            {
                OnReject();
                p.Use();
            }
        }
    }

    public void OnAccept()
    {
        // The panel is found by its class name; 1 reports accept and 0 reports reject.
        UIView.library.Hide(GetType().Name, 1);
    }

    public void OnReject()
    {
        UIView.library.Hide(GetType().Name, 0);
    }
}
