/*
 * Offers to link the Steam account through PopsManager, disabling the buttons while the request
 * runs. On success it re-enables them and hides itself with result 1. On failure it hides its
 * component and opens ParadoxSteamConfirmOverwriteSteamPanel as a modal. If that modal pops with
 * 1, the connect is retried with the same callback, so failure, confirm and retry can repeat. A
 * result of -1 re-enables the buttons and hides this panel with -1. Return starts linking and
 * Escape closes.
 */
using ColossalFramework;
using ColossalFramework.UI;
using System;
using UnityEngine;


public class ParadoxSteamLinkingPanel : ParadoxAccountModalPanelBase {
    [SerializeField]
    private UIButton m_LinkButton;
    [SerializeField]
    private UIButton m_SkipButton;
    [SerializeField]
    private UIButton m_CloseButton;

    public void OnLinkButtonClick() {
        this.LockUI();
        Singleton<PopsManager>.instance.ConnectSteamAccount(new Action<PopsManager.AccountActionResult>(this.OnSteamLinkAttempted));
    }

    private void LockUI() {
        bool flag1 = false;
        this.m_CloseButton.isEnabled = flag1;
        bool flag2 = flag1;
        this.m_SkipButton.isEnabled = flag2;
        int num = flag2 ? 1 : 0;
        this.m_LinkButton.isEnabled = num != 0;
    }

    private void UnlockUI() {
        bool flag1 = true;
        this.m_CloseButton.isEnabled = flag1;
        bool flag2 = flag1;
        this.m_SkipButton.isEnabled = flag2;
        int num = flag2 ? 1 : 0;
        this.m_LinkButton.isEnabled = num != 0;
        // Re-shows the component, which OnSteamLinkAttempted hides before opening the overwrite
        // confirmation.
        this.component.Show();
    }

    private void OnSteamLinkAttempted(PopsManager.AccountActionResult result) {
        if (result.Success) {
            this.UnlockUI();
            UIView.library.Hide(this.GetType().Name, 1);
        } else {
            this.component.Hide();
            UIView.library.ShowModal("ParadoxSteamConfirmOverwriteSteamPanel", (UIView.ModalPoppedReturnCallback)((c, r) => {
                if (r == 1) {
                    // UnlockUI is not called here, so the buttons stay disabled during the retry.
                    Singleton<PopsManager>.instance.ConnectSteamAccount(new Action<PopsManager.AccountActionResult>(this.OnSteamLinkAttempted));
                } else {
                    if (r != -1)
                        return;
                    this.UnlockUI();
                    UIView.library.Hide(this.GetType().Name, -1);
                }
            }));
        }
    }

    protected override void OnKeyDown(UIComponent comp, UIKeyEventParameter p) {
        if (!p.used) {
            if (p.keycode == KeyCode.Escape) {
                this.OnClosed();
                p.Use();
            }
            if (p.keycode == KeyCode.Return) {
                this.OnLinkButtonClick();
                p.Use();
            }
        }
    }
}
