/*
 * A confirmation modal for disconnecting the Steam account. Yes, Return or Y disables all three
 * buttons and asks PopsManager to disconnect, then re-enables the buttons when the result arrives.
 * On success the panel hides itself through the UI library with result 1. On failure it runs the
 * base close handler. Escape or N also runs the base close handler.
 */
using ColossalFramework;
using ColossalFramework.UI;
using System;
using UnityEngine;


public class ParadoxSteamConfirmOverwriteSteamPanel : ParadoxAccountModalPanelBase {
    [SerializeField]
    private UIButton m_YesButton;
    [SerializeField]
    private UIButton m_NoButton;
    [SerializeField]
    private UIButton m_CloseButton;

    /// <summary>
    /// Buttons stay disabled while the disconnect request is pending; UnlockUI restores them in the
    /// callback.
    /// </summary>
    private void LockUI() {
        bool flag1 = false;
        this.m_CloseButton.isEnabled = flag1;
        bool flag2 = flag1;
        this.m_NoButton.isEnabled = flag2;
        int num = flag2 ? 1 : 0;
        this.m_YesButton.isEnabled = num != 0;
    }

    private void UnlockUI() {
        bool flag1 = true;
        this.m_CloseButton.isEnabled = flag1;
        bool flag2 = flag1;
        this.m_NoButton.isEnabled = flag2;
        int num = flag2 ? 1 : 0;
        this.m_YesButton.isEnabled = num != 0;
    }

    public void OnYesButtonClick() {
        this.LockUI();
        Singleton<PopsManager>.instance.DisconnectSteamAccount(new Action<PopsManager.AccountActionResult>(this.OnSteamOverwriteLinkAttempted));
    }

    private void OnSteamOverwriteLinkAttempted(PopsManager.AccountActionResult result) {
        this.UnlockUI();
        if (result.Success)
            UIView.library.Hide(this.GetType().Name, 1);
        else
            this.OnClosed();
    }

    protected override void OnKeyDown(UIComponent comp, UIKeyEventParameter p) {
        if (!p.used) {
            if (p.keycode == KeyCode.Escape || p.keycode == KeyCode.N) {
                this.OnClosed();
                p.Use();
            }
            if (p.keycode == KeyCode.Return || p.keycode == KeyCode.Y) {
                this.OnYesButtonClick();
                p.Use();
            }
        }
    }
}
