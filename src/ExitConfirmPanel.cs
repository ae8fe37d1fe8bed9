/*
 * Confirmation panel shown modally through the UI library. ShowModal looks up the title and
 * message text for a locale id and binds them. Escape closes it without choosing. Return or the
 * ToMainMenu handler hides it with result 0, and the exit handler hides it with result 1.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework.DataBinding;

public class ExitConfirmPanel : MenuPanel
{
    public ExitConfirmPanel()
    {
    }

    protected override void Initialize()
    {
        base.Initialize();
        m_Binding = base.GetComponent<BindPropertyByKey>();
    }

    public static void ShowModal(string id, UIView.ModalPoppedReturnCallback callback)
    {
        var panel = UIView.library.ShowModal<ExitConfirmPanel>("ExitConfirmPanel", callback);
        // The same id is read twice, with the Title and Message keys.
        panel.SetMessage(Locale.Get(id, "Title"), Locale.Get(id, "Message"));
    }

    public void SetMessage(string title, string message)
    {
        if (m_Binding != null)
        {
            // Only two bound keys are set here: title and message.
            m_Binding.SetProperties(TooltipHelper.Format(new string[] { "title", title, "message", message }));
        }
    }

    protected virtual void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        // Focus reaching the panel itself is forwarded to the ToMainMenu button.
        if (p.gotFocus == component)
        {
            var button = Find<UIButton>("ToMainMenu");
            button.Focus();
        }
    }

    protected virtual void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            component.Focus();
        }
    }

    protected virtual void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            // Escape only closes the panel. Return counts as choosing the main menu, the same as
            // OnReturnMainMenu.
            if (p.keycode == KeyCode.Escape)
            {
                p.Use();
                OnClosed();
            }
            else if (p.keycode == KeyCode.Return)
            {
                p.Use();
                OnReturnMainMenu();
            }
        }
    }

    public virtual void OnReturnMainMenu()
    {
        // The panel is hidden under its runtime type name, so that name must match the one it was
        // shown under.
        UIView.library.Hide(GetType().Name, 0);
    }

    public virtual void OnExitGame()
    {
        UIView.library.Hide(GetType().Name, 1);
    }

    private BindPropertyByKey m_Binding;
}
