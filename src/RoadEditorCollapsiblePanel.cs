/*
 * A collapsible section: the header button toggles the content panel and swaps its foreground
 * sprite, and every enable starts it closed. AddComponent attaches children to the panel and can
 * pin one of them after all the others.
 */
using ColossalFramework.UI;
using UnityEngine;

public class RoadEditorCollapsiblePanel : UICustomControl {
    public string m_ClosedSprite;
    public string m_OpenSprite;
    public UIButton m_Button;
    public UIPanel m_Panel;
    UIComponent m_KeepLast = null;

    public UIButton LabelButton {
        get {
            return m_Button;
        }
    }

    public UIPanel Container {
        get {
            return m_Panel;
        }
    }

    /// <summary>
    /// The keepLast component's zOrder is reapplied after every add so later children do not land
    /// after it. Only the latest component passed with keepLast is remembered.
    /// </summary>
    public void AddComponent(UIComponent comp, bool keepLast = false) {
        Container.AttachUIComponent(comp.gameObject);
        if(keepLast) {
            m_KeepLast = comp;
        }
        EnsureKeepLast();
    }

    private void EnsureKeepLast() {
        if(m_KeepLast != null) {
            m_KeepLast.zOrder = int.MaxValue;
        }
    }

    private void OnEnable() {
        m_Button.eventClick += OnButtonClick;
        m_Panel.Hide();

        m_Button.normalFgSprite = m_ClosedSprite;
    }

    private void OnDisable() {
        m_Button.eventClick -= OnButtonClick;
    }

    private void OnButtonClick(UIComponent component, UIMouseEventParameter eventParam) {
        Toggle();
    }

    private void Toggle() {
        if (m_Panel.isVisible) {
            m_Panel.Hide();
            m_Button.normalFgSprite = m_ClosedSprite;
        }
        else {
            m_Panel.Show();
            m_Button.normalFgSprite = m_OpenSprite;
        }
    }
}
