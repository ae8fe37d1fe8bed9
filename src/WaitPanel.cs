/*
 * Modal wait panel whose title and message are pushed into a BindPropertyByKey binding under the
 * keys "title" and "message". Static helpers show it from a locale id or from raw text, and hide
 * it by its type name.
 */
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class WaitPanel : MenuPanel
{
    private BindPropertyByKey m_Binding;

    protected override void Initialize()
    {
        base.Initialize();
        m_Binding = GetComponent<BindPropertyByKey>();
    }

    public static void ShowModal(string id)
    {
        ShowModal(Locale.Get(id, "Title"), Locale.Get(id, "Message"));
    }

    public static void ShowModal(string title, string message)
    {
        // The close callback is empty, so closing the panel starts nothing else.
        var waitPanel = UIView.library.ShowModal<WaitPanel>(typeof(WaitPanel).Name, (c, r) => { });
        waitPanel.SetMessage(title, message);
    }

    public static void Hide()
    {
        UIView.library.Hide(typeof(WaitPanel).Name, 0);
    }

    public virtual void SetMessage(string title, string message)
    {
        if (m_Binding != null)
            m_Binding.SetProperties(TooltipHelper.Format("title", title, "message", message));
    }
}
