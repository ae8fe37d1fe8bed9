/*
 * Asks a yes/no question. No, Escape or N hides the panel through the UI library with result 1.
 * Yes, through Return or Y, runs the base close handler instead.
 */
using ColossalFramework.UI;
using UnityEngine;


public class ParadoxSteamLoginWithSteamFirstTimePanel : ParadoxAccountModalPanelBase {
    [SerializeField]
    private UIButton m_YesButton;
    [SerializeField]
    private UIButton m_NoButton;
    [SerializeField]
    private UIButton m_CloseButton;

    public void OnNoButtonClick() {
        UIView.library.Hide(this.GetType().Name, 1);
    }

    protected override void OnKeyDown(UIComponent comp, UIKeyEventParameter p) {
        if (!p.used) {
            if (p.keycode == KeyCode.Escape || p.keycode == KeyCode.N) {
                this.OnNoButtonClick();
                p.Use();
            }
            if (p.keycode == KeyCode.Return || p.keycode == KeyCode.Y) {
                this.OnClosed();
                p.Use();
            }
        }
    }
}
