/*
 * Shows a titled message with an error or warning icon by pushing title, message and icon name
 * into the key-bound property component that Initialize looks up. When the panel becomes visible
 * it takes focus, and focus landing on the panel itself is passed on to the Ok button. Escape or
 * Return closes it, OnCopy copies the Message label's text to the clipboard, and OnMessageChanged
 * calls Reset on the scrollable panel.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using ColossalFramework.DataBinding;

public class ExceptionPanel : MenuPanel
{
    public ExceptionPanel()
    {
    }

    protected override void Initialize()
    {
        base.Initialize();
        m_Binding = base.GetComponent<BindPropertyByKey>();
    }

    public void SetMessage(string title, string message, bool error)
    {
        // SetMessage does nothing until Initialize has found a BindPropertyByKey on this object.
        if (m_Binding != null)
        {
            string iconString = error ? "IconError" : "IconWarning";
            // The flat array alternates key and value: title, message, then img with the icon
            // sprite name.
            m_Binding.SetProperties(TooltipHelper.Format(new string[] { "title", title, "message", message, "img", iconString }));
        }
    }

    void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        if (p.gotFocus == this.component)
        {
            var okButton = Find<UIButton>("Ok");
            okButton.Focus();
        }
    }

    void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            component.Focus();
        }
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.Escape || p.keycode == KeyCode.Return)
            {
                OnClosed();
                // Marking the event used makes any later handler that checks used skip it.
                p.Use();
            }
        }
    }

    public void OnCopy()
    {
        var messageLabel = Find<UILabel>("Message");
        ColossalFramework.Clipboard.text = messageLabel.text;
    }

    public void OnMessageChanged()
    {
        var scrollablePanel = this.Find<UIScrollablePanel>("Scrollable Panel");
        if (scrollablePanel != null)
        {
            scrollablePanel.Reset();
        }
    }

    private BindPropertyByKey m_Binding;
}
