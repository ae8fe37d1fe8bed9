/*
 * Shows a panel that slides up from the bottom of the screen so the user can sign in to an online
 * account, by email and password or by Steam token, and link or unlink that account with Steam.
 * Awake restores saved settings, picks one of three automatic login paths, computes three vertical
 * positions and schedules Show after a delay. Each button-started request locks the controls and
 * unlocks them in its PopsManager callback, then switches between the login, logged-in and
 * logged-out sub-panels. Persisted flags decide which prompts appear and which auto-login runs on
 * the next start. Show, Hide and Collapse animate under one shared key, and m_State records the
 * position they target.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;
using ColossalFramework.Security;
using ColossalFramework.UI;
using PopsApi;
using UnityEngine;

public class ParadoxAccountPanel : UICustomControl
{
    [SerializeField]
    private UIPanel m_LoginPanel;

    [SerializeField]
    private UIPanel m_LoggedInPanel;

    [SerializeField]
    private UIPanel m_LoggedOutPanel;

    [SerializeField]
    private UIPanel m_SteamAvatarPanel;

    [SerializeField]
    private UIPanel m_AccountsLinkedPanel;

    [SerializeField]
    private UIButton m_LinkAccountsButton;

    [SerializeField]
    private UIButton m_UnlinkAccountsButton;

    [SerializeField]
    public UICheckBox m_RememberMeBox;

    [SerializeField]
    private UIButton m_OpenLoginButton;

    [SerializeField]
    private UIButton m_LoginButton;

    [SerializeField]
    private UIButton m_LogoutButton;

    [SerializeField]
    private UILabel m_SteamUserLabel;

    [SerializeField]
    private UILabel m_ParadoxUserLabel;

    [SerializeField]
    private UIButton m_OpenCreateButton;

    [SerializeField]
    private UITextField m_UsernameField;

    [SerializeField]
    private UITextField m_PasswordField;

    [SerializeField]
    private UIButton m_SteamLoginButton;

    [SerializeField]
    private UIButton m_CloseButton;
    [SerializeField]
    private UITextureSprite m_AvatarSprite;
    /// <summary>
    /// Stored in the game settings file; after a successful login the password slot holds the
    /// encoded auth token from PopsManager, not the typed password (see OnLoginEnded and
    /// OnAutoLogin).
    /// </summary>
    private SavedString m_SavedUsername = new SavedString(Settings.pdx_acc_nm, Settings.gameSettingsFile, "email@email.com");
    private SavedString m_SavedPassword = new SavedString(Settings.pdx_acc_ps, Settings.gameSettingsFile, "password");
    private SavedBool m_RememberMe = new SavedBool(Settings.pdx_acc_rm, Settings.gameSettingsFile, true, true);
    /// <summary>
    /// Set true after the first successful login; while false, the thank-you panel shows and Awake
    /// may try the first-time Steam prompt.
    /// </summary>
    private SavedBool m_LoginUsed = new SavedBool(Settings.pdxLoginUsed, Settings.userGameState, false, true);
    /// <summary>
    /// Set once the Steam linking prompt has been answered, so the prompt is not offered again for
    /// this user.
    /// </summary>
    private SavedBool m_HasPromptedLinking = new SavedBool(Settings.pdx_acc_hasPromptedLink, Settings.userGameState, false);
    /// <summary>
    /// Local copy of the link state; manual logins refresh it from IsAccountSteamConnected, and
    /// link and unlink callbacks set it directly.
    /// </summary>
    private SavedBool m_IsLinked = new SavedBool(Settings.pdx_acc_isLinked, Settings.userGameState, false);
    /// <summary>
    /// Holds the Steam user ID whose token should be used at start-up. It is kept exclusive with
    /// the saved username and password: EnableAutoLoginSteam deletes those, and a remembered email
    /// login deletes this.
    /// </summary>
    private SavedString m_SteamAutologin = new SavedString(Settings.pdx_acc_sid, Settings.userGameState, string.Empty);
    /// <summary>
    /// Last Steam user ID seen; Awake compares it with the current ID to notice that a different
    /// Steam user is signed in.
    /// </summary>
    private SavedString m_LastSteamID = new SavedString(Settings.pdx_acc_lsid, Settings.userGameState, string.Empty);
    /// <summary>
    /// Starts as Hidden, the enum's first value, which matches the component.Hide() call in Awake.
    /// </summary>
    private State m_State;
    private Vector2 m_HiddenPosition;
    private Vector2 m_CollapsedPosition;
    private Vector2 m_NormalPosition;
    /// <summary>
    /// Seconds Awake waits before calling Show through Invoke.
    /// </summary>
    private float m_TimeToAppear = 2f;
    private float m_ShowHideTime = 0.8f;
    private EasingType m_ShowEasingType = EasingType.QuartEaseOut;
    /// <summary>
    /// Order in which Tab and Shift+Tab move focus on the login panel.
    /// </summary>
    public UIComponent[] m_TabFocusList;

    private enum State
    {
        Hidden,
        Collapsed,
        Normal,
    }

    private void Awake()
    {
        // The panel stays hidden until the delayed Show, or an earlier Show from a failed
        // auto-login, runs.
        component.Hide();

        // Labels
        this.m_ParadoxUserLabel.textScale = 26f / this.m_ParadoxUserLabel.font.size;
        // Scales text to render at 36 units whatever the font's own size; a font of size 18 gets a
        // scale of 2.
        this.m_SteamUserLabel.textScale = 36f / this.m_SteamUserLabel.font.size;

        // Read account info and remember-me setting
        this.m_SteamAutologin.value = this.m_SteamAutologin.value;
        // Until an auto-login finishes, the fields show the saved values or their defaults.
        this.m_UsernameField.text = this.m_SavedUsername.value;
        this.m_PasswordField.text = this.m_SavedPassword.value;
        // The checkbox mirrors the saved setting, and OnRememberMeCheckChanged writes every later
        // change straight back.
        this.m_RememberMeBox.isChecked = m_RememberMe.value;
        this.m_RememberMeBox.eventCheckChanged += OnRememberMeCheckChanged;

        if (IsPlatformSteam())
        {
            // A different Steam user than last time: the new ID is stored, all saved credentials
            // are cleared through OnLogout, and the first-login and linking-prompt flags are
            // reset, so the new user goes through the first-time path below.
            if (this.m_LastSteamID.value != PlatformService.userID.ToString())
            {
                this.m_LastSteamID.value = PlatformService.userID.ToString();
                this.OnLogout();
                this.m_LoginUsed.value = false;
                this.m_HasPromptedLinking.value = false;
            }
        }


        // Three auto-login paths, tried in this order: the first-time Steam prompt when nothing is
        // linked, prompted or used yet; a Steam token login when the saved ID matches the current
        // user; then an auth-token login when both saved strings exist. At most one of them runs.
        if (IsPlatformSteam() && this.m_IsLinked.value == false && this.m_HasPromptedLinking.value == false && this.m_LoginUsed.value == false)
        {
            PopsManager.instance.LoginWithSteamToken(new Action<PopsManager.AccountActionResult>(this.OnSteamAutoLoginFirstTime));
        }
        else if (IsPlatformSteam() && this.m_SteamAutologin.exists && this.m_SteamAutologin.value == PlatformService.userID.ToString())
        {
            PopsManager.instance.LoginWithSteamToken(new Action<PopsManager.AccountActionResult>(this.OnSteamAutoLogin));
        }
        else if (this.m_SavedUsername.exists && this.m_SavedPassword.exists)
        {
            // The saved password entry holds an encoded auth token, so it is decoded and used as a
            // token rather than as a password.
            PopsManager.instance.LogInWithAuthToken(Decode(this.m_SavedPassword), new Action<PopsManager.AccountActionResult>(this.OnAutoLogin));
        }
        Vector2 relativePosition = this.component.relativePosition;
        // With a fixed height of 1080, a panel height of 300 and a caption button 40 high: hidden
        // y is 1100, normal y is 780 and collapsed y is 1040, so only the caption shows.
        this.m_HiddenPosition = new Vector2(relativePosition.x, this.component.GetUIView().fixedHeight + 20);
        this.m_NormalPosition = new Vector2(relativePosition.x, this.component.GetUIView().fixedHeight - this.component.height);
        this.m_CollapsedPosition = new Vector2(relativePosition.x, this.component.GetUIView().fixedHeight - base.Find<UIButton>("CaptionButton").height);

        // This reflects a session that exists before the callbacks started above finish; those
        // callbacks switch the sub-panel again when they run.
        if (PopsManager.instance.LoggedIn)
        {
            this.ShowLoggedInPanel();
        }
        else
        {
            this.ShowLoggedOutPanel();
        }
        // Calls Show by name after m_TimeToAppear seconds. Hide and Collapse cancel this pending
        // call, and a Show that already ran makes it do nothing.
        this.Invoke("Show", this.m_TimeToAppear);
    }

    private void OnEnable()
    {
        // Paired with the removal in OnDisable.
        PopsManager.instance.EventLoginChanged += OnLoginChanged;
    }

    private void OnDisable()
    {
        this.m_RememberMeBox.eventCheckChanged -= OnRememberMeCheckChanged;
        PopsManager.instance.EventLoginChanged -= OnLoginChanged;
        // Stops any slide still running under this type's animation key.
        ValueAnimator.Cancel(GetType().ToString());
    }

    private void OnLoginChanged()
    {
        // Only the switch to logged out is handled here; successful logins reach the panel through
        // the login callbacks.
        if (!PopsManager.instance.LoggedIn)
        {
            this.OnLogout();
        }
    }

    public void OnLogin()
    {
        // Controls stay disabled until OnLoginEnded calls UnlockUI.
        this.LockUI();
        PopsManager.instance.Login(this.m_UsernameField.text, this.m_PasswordField.text, new Action<PopsManager.AccountActionResult>(this.OnLoginEnded));
    }

    private void OnLoginEnded(PopsManager.AccountActionResult result)
    {
        this.UnlockUI();
        if (result.Success)
        {
            // On the first successful login only, the thank-you panel shows. When it closes on
            // Steam, the linking prompt follows if this user has neither been prompted nor linked.
            if (!this.m_LoginUsed.value)
            {
                this.m_LoginUsed.value = true;
                UIView.library.ShowModal<ParadoxAccountThankYouPanelBase>("ParadoxAccountThankYouLoginPanel", delegate (UIComponent a, int b)
                {
                    if (IsPlatformSteam() && this.m_HasPromptedLinking.value == false && this.m_IsLinked.value == false)
                    {
                        UIView.library.ShowModal("ParadoxSteamLinkingPanel", delegate (UIComponent c, int r)
                        {
                            // A result of 1 is treated as a completed link; any other result
                            // leaves the link flag unchanged.
                            if (r == 1)
                            {
                                this.m_IsLinked.value = true;
                                UIView.library.ShowModal("ParadoxSteamSuccessPanel");
                            }
                            // Marked as prompted whatever the answer, so declining also stops
                            // later prompts.
                            this.m_HasPromptedLinking.value = true;
                            this.UpdateAccountsLinkedPanel();
                        });
                    }
                });
            }

            CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account successfully authenticated");
            // With remember-me on, the next start uses the token path: the email and encoded token
            // are saved, and the Steam ID is deleted so the Steam branch in Awake cannot match
            // first.
            if (this.m_RememberMe.value)
            {
                this.m_SavedUsername.value = this.m_UsernameField.text;
                this.m_SavedPassword.value = Encode(PopsManager.instance.AuthTokenRetrieve());
                this.m_SteamAutologin.Delete();
            }
            this.m_IsLinked.value = PopsManager.instance.IsAccountSteamConnected();
            this.ShowLoggedInPanel();
            return;
        }

        // Show message
        string message = result.StatusMessage;
        // Uses the localized text when the status message is a key under ERRORMESSAGE, otherwise
        // shows the raw status message.
        if (Locale.Exists("ERRORMESSAGE", result.StatusMessage))
            message = Locale.Get("ERRORMESSAGE", result.StatusMessage);

        UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel").SetMessage(Locale.Get("EXCEPTIONTITLE", "PdxAccountError"), StringUtils.SafeFormat(Locale.Get("PDXLOGIN_ERROR"), message), true);
    }

    private void OnAutoLogin(PopsManager.AccountActionResult result)
    {
        if (result.Success)
        {
            // The token is read again after the login and stored, so the saved value follows the
            // one the service now holds.
            string authToken = PopsManager.instance.AuthTokenRetrieve();
            this.m_LoginUsed.value = true;
            this.m_SavedPassword.value = Encode(authToken);
            this.ShowLoggedInPanel();
            CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account successfully authenticated!");
            return;
        }
        CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account session has expired!");

        // Clear password field
        this.m_PasswordField.text = string.Empty;
        this.m_PasswordField.Focus();
        this.Show();
    }

    /// <summary>
    /// Resets only local state: fields back to their defaults, inputs re-enabled, every saved
    /// credential and the Steam ID deleted, remember-me and link flags cleared. It does not call
    /// PopsManager.Logout; OnLogoutButtonClick does that before calling here.
    /// </summary>
    public void OnLogout()
    {
        // Reset fields
        this.m_UsernameField.text = "email@email.com";
        this.m_PasswordField.text = "password";
        this.m_RememberMeBox.isEnabled = true;
        this.m_LoginButton.isEnabled = true;
        this.m_OpenCreateButton.isEnabled = true;
        this.m_UsernameField.isEnabled = true;
        this.m_PasswordField.isEnabled = true;

        this.m_SavedUsername.Delete();
        this.m_SavedPassword.Delete();
        this.m_SteamAutologin.Delete();
        // After a logout nothing is remembered again until the user re-checks the box.
        this.m_RememberMe.value = false;
        this.m_RememberMeBox.isChecked = false;
        this.m_IsLinked.value = false;

        this.ShowLoggedOutPanel();
    }

    public void OnSteamLogin(UIComponent comp, UIMouseEventParameter e)
    {
        this.LockUI();
        // Controls stay disabled until OnSteamLoginEnded calls UnlockUI.
        PopsManager.instance.LoginWithSteamToken(new Action<PopsManager.AccountActionResult>(this.OnSteamLoginEnded));
    }

    private void OnSteamLoginEnded(PopsManager.AccountActionResult result)
    {
        this.UnlockUI();
        if (result.Success)
        {
            // Unlike the email path, only the thank-you panel shows here, with no linking prompt.
            if (!this.m_LoginUsed.value)
            {
                this.m_LoginUsed.value = true;
                UIView.library.ShowModal<ParadoxAccountThankYouPanelBase>("ParadoxAccountThankYouLoginPanel", true);
            }

            if (this.m_RememberMe.value)
            {
                // Switches the stored auto-login to the current Steam ID and drops any saved email
                // and token.
                this.EnableAutoLoginSteam();
            }
            this.m_IsLinked.value = PopsManager.instance.IsAccountSteamConnected();
            this.ShowLoggedInPanel();
            CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account successfully authenticated!");
            return;
        }

        // Show message
        string message = result.StatusMessage;
        // Steam errors are looked up in their own locale table, PDX_STEAM_ERRORMESSAGE.
        if (Locale.Exists("PDX_STEAM_ERRORMESSAGE", message))
            message = Locale.Get("PDX_STEAM_ERRORMESSAGE", result.StatusMessage);

        UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel").SetMessage(Locale.Get("EXCEPTIONTITLE", "PdxAccountError"), StringUtils.SafeFormat(Locale.Get("PDXLOGIN_ERROR"), message), true);
    }

    private void OnSteamAutoLogin(PopsManager.AccountActionResult result)
    {
        if (result.Success)
        {
            this.m_LoginUsed.value = true;
            this.ShowLoggedInPanel();
            CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account successfully authenticated!");
            return;
        }
        CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account Steam connection has expired!");

        // The saved Steam ID is deleted, so the next start does not retry this token and falls
        // back to the other branches.
        this.m_SteamAutologin.Delete();
        this.m_UsernameField.Focus();
        this.Show();
    }

    private void OnSteamAutoLoginFirstTime(PopsManager.AccountActionResult result)
    {
        if (result.Success)
        {
            CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account successfully authenticated!");
            // A result of 1 from this prompt signs out again; any other result is taken as
            // acceptance and marks the account as linked, used and remembered by Steam ID.
            UIView.library.ShowModal("ParadoxSteamLoginWithSteamFirstTimePanel", delegate (UIComponent c, int r)
            {
                if (r == 1)
                {
                    this.OnLogoutButtonClick();
                }
                else
                {
                    this.m_IsLinked.value = true;
                    this.m_LoginUsed.value = true;
                    this.m_RememberMe.value = true;
                    this.EnableAutoLoginSteam();
                    this.ShowLoggedInPanel();
                    UIView.library.ShowModal<ParadoxAccountThankYouPanelBase>("ParadoxAccountThankYouLoginPanel", true);
                }
            });
            return;
        }
        // Failure only logs. No flag changes, so the next start tries this first-time path again
        // while the conditions in Awake still hold.
        CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account not linked to current Steam user account.");
    }

    private void EnableAutoLoginSteam()
    {
        this.m_SavedUsername.Delete();
        this.m_SavedPassword.Delete();
        this.m_SteamAutologin.value = PlatformService.userID.ToString();
    }

    /// <summary>
    /// Both paths call UnlockUI to end the lock set by OnUnlinkAccountsButtonClick.
    /// </summary>
    private void OnSteamUnlinkAttempted(PopsManager.AccountActionResult result)
    {
        if (!result.Success)
        {
            // Show message
            string message = result.StatusMessage;
            if (Locale.Exists("PDX_STEAM_ERRORMESSAGE", message))
                message = Locale.Get("PDX_STEAM_ERRORMESSAGE", result.StatusMessage);

            UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel").SetMessage(Locale.Get("EXCEPTIONTITLE", "PdxAccountError"), StringUtils.SafeFormat(Locale.Get("PDXLOGIN_ERROR"), message), true);
            this.UnlockUI();
            return;
        }
        this.m_IsLinked.value = false;
        this.UpdateAccountsLinkedPanel();
        this.UnlockUI();
    }

    private void OnSteamLinkAttempted(PopsManager.AccountActionResult result)
    {
        if (result.Success)
        {
            this.m_IsLinked.value = true;
            if (this.m_RememberMe.value)
            {
                this.EnableAutoLoginSteam();
            }
            this.UpdateAccountsLinkedPanel();
            UIView.library.ShowModal("ParadoxSteamSuccessPanel");
            this.UnlockUI();
            return;
        }
        // When linking fails, the user is asked whether to overwrite. A result of 1 retries
        // ConnectSteamAccount with this same callback, and -1 unlocks the controls and hides the
        // library entry named after this component's type.
        UIView.library.ShowModal("ParadoxSteamConfirmOverwriteSteamPanel", delegate (UIComponent c, int r)
        {
            if (r == 1)
            {
                PopsManager.instance.ConnectSteamAccount(new Action<PopsManager.AccountActionResult>(this.OnSteamLinkAttempted));
            }
            else if (r == -1)
            {
                this.UnlockUI();
                UIView.library.Hide(base.GetType().Name, -1);
            }
        });
    }

    private void OnRememberMeCheckChanged(UIComponent component, bool value)
    {
        // The choice is saved at once, not at the next login.
        this.m_RememberMe.value = value;
    }

    public void OnCaptionClick(UIComponent comp, UIMouseEventParameter p)
    {
        comp.Unfocus();
        // The caption toggles between Normal and Collapsed; from Hidden or Collapsed it slides to
        // Normal.
        if (this.m_State == State.Normal)
        {
            this.Collapse();
            return;
        }
        this.Show();
    }

    public void OnTextFieldGotFocus(UIComponent comp, UIFocusEventParameter p)
    {
        UITextField uitextField = comp as UITextField;
        if (uitextField != null)
        {
            // Selecting all lets typing replace the default text in one go.
            uitextField.SelectAll();
        }
    }

    public void OnParadoxLabelTextChanged(UIComponent comp, string value)
    {
        // Starts from a 26-unit render size and lowers it one step of 1/26 at a time. comp.width
        // is read again on each pass, so the loop stops when the label fits within the panel width
        // minus 32, or after 2000 passes.
        this.m_ParadoxUserLabel.textScale = 26f / this.m_ParadoxUserLabel.font.size;
        for (int i = 0; i < 2000; i++)
        {
            if (comp.width <= this.component.width - 32f)
            {
                break;
            }
            this.m_ParadoxUserLabel.textScale = this.m_ParadoxUserLabel.textScale - 1f / 26f;
        }
    }

    public void OnSteamUserLabelTextChanged(UIComponent comp, string value)
    {
        this.m_SteamUserLabel.textScale = 36f / this.m_SteamUserLabel.font.size;
        for (int i = 0; i < 2000; i++)
        {
            // Allows the panel width minus 156 and stops at a scale of 0.625. With a font of size
            // 36 the scale starts at 1.0, and 14 steps of 1/36 reach about 0.611, so at most 14
            // reductions happen; the last one can take the scale slightly below 0.625.
            if (comp.width <= this.component.width - 156f || this.m_SteamUserLabel.textScale <= 0.625f)
            {
                break;
            }
            this.m_SteamUserLabel.textScale = this.m_SteamUserLabel.textScale - 1f / 36f;
        }
    }

    public void OnOpenLoginButtonClick()
    {
        this.ShowLoginPanel();
    }

    public void OnLinkAccountsButtonClick()
    {
        // Controls stay locked until the linking prompt closes; the prompt is then marked as shown
        // whatever the answer.
        this.LockUI();
        UIView.library.ShowModal("ParadoxSteamLinkingPanel", delegate (UIComponent d, int e)
        {
            if (e == 1)
            {
                this.m_IsLinked.value = true;
                UIView.library.ShowModal("ParadoxSteamSuccessPanel");
            }
            this.m_HasPromptedLinking.value = true;
            this.UnlockUI();
            this.UpdateAccountsLinkedPanel();
        });
    }

    public void OnUnlinkAccountsButtonClick()
    {
        this.LockUI();
        // OnSteamUnlinkAttempted releases the lock.
        PopsManager.instance.DisconnectSteamAccount(new Action<PopsManager.AccountActionResult>(this.OnSteamUnlinkAttempted));
    }

    public void OnCloseButtonClick()
    {
        // Returns from the login form to the logged-out view without signing in.
        this.ShowLoggedOutPanel();
    }

    public void OnLogoutButtonClick()
    {
        this.LockUI();
        // The service session ends first, then OnLogout clears the local state and stored
        // credentials.
        PopsManager.instance.Logout();
        CODebugBase<LogChannel>.Log(LogChannel.HTTP, "Paradox Account logged out.");
        this.OnLogout();
        this.UnlockUI();
    }

    public void OnOpenCreateButtonClick()
    {
        UIView.library.ShowModal("ParadoxAccountCreate", delegate (UIComponent c, int r)
        {
            // The checkbox is restored from the saved setting, since the create dialog may have
            // changed it.
            this.m_RememberMeBox.isChecked = this.m_RememberMe.value;
            if (r == 1)
            {
                ParadoxAccountCreate component = c.GetComponent<ParadoxAccountCreate>();
                this.m_UsernameField.text = component.m_Email.text;
                this.m_PasswordField.text = component.m_Password.text;
                // Setting the flag before OnLogin means OnLoginEnded skips the login thank-you
                // panel; the create thank-you panel shows instead.
                this.m_LoginUsed.value = true;
                this.OnLogin();
                UIView.library.ShowModal<ParadoxAccountThankYouPanelBase>("ParadoxAccountThankYouCreatePanel", delegate (UIComponent a, int b)
                {
                    // After an account is created, the linking prompt appears on Steam without
                    // checking the prompted or linked flags.
                    if (IsPlatformSteam())
                    {
                        UIView.library.ShowModal("ParadoxSteamLinkingPanel", delegate (UIComponent d, int e)
                        {
                            if (e == 1)
                            {
                                this.m_IsLinked.value = true;
                                UIView.library.ShowModal("ParadoxSteamSuccessPanel");
                            }
                            this.m_HasPromptedLinking.value = true;
                            this.UpdateAccountsLinkedPanel();
                        });
                    }
                });
            }
        });
    }

    protected void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (p.used)
        {
            return;
        }
        // Return starts a login only while the login form is visible.
        if (p.keycode == KeyCode.Return)
        {
            if (this.m_LoginPanel.isVisible)
            {
                this.OnLogin();
                p.Use();
                return;
            }
        }
        else if (p.keycode == KeyCode.Tab && this.m_LoginPanel.isVisible)
        {
            UIComponent activeComponent = UIView.activeComponent;
            // When the focused control is not in the list, nothing moves, but the key is still
            // consumed.
            int num = Array.IndexOf<UIComponent>(this.m_TabFocusList, activeComponent);
            if (num != -1 && this.m_TabFocusList.Length > 0)
            {
                int num2 = 0;
                do
                {
                    if (p.shift)
                    {
                        // In C#, % keeps the sign of the left operand, so a negative result is
                        // wrapped: with 4 entries, index 0 plus Shift gives -1 % 4 = -1, which
                        // becomes 3.
                        num = (num - 1) % this.m_TabFocusList.Length;
                        if (num < 0)
                        {
                            num += this.m_TabFocusList.Length;
                        }
                    }
                    else
                    {
                        num = (num + 1) % this.m_TabFocusList.Length;
                    }
                    num2++;
                }
                while (!this.m_TabFocusList[num].isEnabled && num2 < this.m_TabFocusList.Length);
                this.m_TabFocusList[num].Focus();
            }
            p.Use();
        }
    }

    /// <summary>
    /// Shows the linked panel and the unlink button only on Steam with a link, and the link button
    /// only on Steam without one; off Steam all three are hidden. Exactly one name label ends up
    /// visible: the Steam persona name when linked on Steam, otherwise the account email or "User"
    /// when it is null.
    /// </summary>
    private void UpdateAccountsLinkedPanel()
    {
        if (this.m_AccountsLinkedPanel != null)
        {
            this.m_AccountsLinkedPanel.isVisible = this.m_IsLinked.value && IsPlatformSteam();
        }
        if (this.m_UnlinkAccountsButton != null)
        {
            this.m_UnlinkAccountsButton.isVisible = this.m_IsLinked.value && IsPlatformSteam();
        }
        if (this.m_LinkAccountsButton != null)
        {
            this.m_LinkAccountsButton.isVisible = (!this.m_IsLinked.value && IsPlatformSteam());
        }
        if (IsPlatformSteam())
        {
            // The avatar sprite is looked up again only when it is missing or shows a different
            // texture than the current large avatar.
            if (this.m_AvatarSprite == null || m_AvatarSprite.texture != PlatformService.user.largeAvatar)
            {
                this.m_AvatarSprite = this.m_SteamAvatarPanel.Find<UITextureSprite>("UserAvatar");
                this.m_AvatarSprite.texture = PlatformService.user.largeAvatar;
            }
        }
        this.m_SteamUserLabel.isVisible = (this.m_ParadoxUserLabel.isVisible = false);
        if (IsPlatformSteam() && this.m_IsLinked.value && PlatformService.user != null)
        {
            this.m_SteamUserLabel.isVisible = true;
            this.m_SteamUserLabel.text = PlatformService.user.personaName;
            return;
        }
        this.m_ParadoxUserLabel.isVisible = true;
        this.m_ParadoxUserLabel.text = (PopsManager.instance.AccountDetails.Account.Email ?? "User");
    }

    private static bool IsPlatformSteam()
    {
        // True only when the platform service is active and its type is Steam.
        return PlatformService.active && PlatformService.platformType == PlatformType.Steam;
    }

    public void Show()
    {
        // The slide starts from the collapsed or hidden y, depending on the current state. The
        // state becomes Normal as soon as the slide starts, so a second call during the slide does
        // nothing.
        if (this.m_State != State.Normal)
        {
            if (this.component != null)
            {
                this.component.Show();
            }
            ValueAnimator.Animate(GetType().ToString(), delegate (float val)
            {
                if (this.component != null)
                {
                    Vector3 relativePosition = this.component.relativePosition;
                    relativePosition.y = val;
                    this.component.relativePosition = relativePosition;
                }
            }, new AnimatedFloat((this.m_State == State.Collapsed) ? this.m_CollapsedPosition.y : this.m_HiddenPosition.y, this.m_NormalPosition.y, this.m_ShowHideTime, this.m_ShowEasingType));
            this.m_State = State.Normal;
        }
    }

    public void Hide()
    {
        // A pending delayed Show is cancelled, so it cannot bring the panel back after it is
        // hidden.
        base.CancelInvoke("Show");
        if (this.m_State != State.Hidden)
        {
            ValueAnimator.Animate(GetType().ToString(), delegate (float val)
            {
                if (this.component != null)
                {
                    Vector3 relativePosition = this.component.relativePosition;
                    relativePosition.y = val;
                    this.component.relativePosition = relativePosition;
                }
            }, new AnimatedFloat((this.m_State == State.Collapsed) ? this.m_CollapsedPosition.y : this.m_NormalPosition.y, this.m_HiddenPosition.y, this.m_ShowHideTime, this.m_ShowEasingType), delegate
            {
                if (this.component != null)
                {
                    this.component.Hide();
                }
            });
            this.m_State = State.Hidden;
        }
    }

    public void Collapse()
    {
        base.CancelInvoke("Show");
        // Does nothing while the component is hidden. The slide always starts from the normal y.
        if (this.component.isVisible)
        {
            ValueAnimator.Animate(GetType().ToString(), delegate (float val)
            {
                if (this.component != null)
                {
                    Vector3 relativePosition = this.component.relativePosition;
                    relativePosition.y = val;
                    this.component.relativePosition = relativePosition;
                }
            }, new AnimatedFloat(this.m_NormalPosition.y, this.m_CollapsedPosition.y, this.m_ShowHideTime, this.m_ShowEasingType));
            this.m_State = State.Collapsed;
        }
    }

    /// <summary>
    /// Each of these three panel switches checks for null only on the sub-panel it is about to
    /// show.
    /// </summary>
    private void ShowLoginPanel()
    {
        if (this.m_LoginPanel != null)
        {
            this.m_LoggedInPanel.isVisible = false;
            this.m_LoggedOutPanel.isVisible = false;
            this.m_LoginPanel.isVisible = true;
            this.m_CloseButton.isVisible = true;
            this.m_SteamLoginButton.isVisible = IsPlatformSteam();
            this.m_RememberMeBox.isChecked = m_RememberMe.value;
            this.m_UsernameField.Focus();
        }
    }

    private void ShowLoggedInPanel()
    {
        if (this.m_LoggedInPanel != null)
        {
            this.m_LoginPanel.isVisible = false;
            this.m_LoggedOutPanel.isVisible = false;
            this.m_LoggedInPanel.isVisible = true;
            this.m_CloseButton.isVisible = false;
            // Refreshes the link controls and name labels every time the logged-in view appears.
            this.UpdateAccountsLinkedPanel();
        }
    }

    private void ShowLoggedOutPanel()
    {
        if (this.m_LoggedOutPanel != null)
        {
            this.m_LoginPanel.isVisible = false;
            this.m_LoggedInPanel.isVisible = false;
            this.m_LoggedOutPanel.isVisible = true;
            this.m_CloseButton.isVisible = false;
        }
    }

    /// <summary>
    /// Every input is disabled and the text fields fade to 40 percent opacity over 0.3 seconds.
    /// Each call must be matched by an UnlockUI, which reverses both.
    /// </summary>
    private void LockUI()
    {
        this.m_RememberMeBox.isEnabled = false;
        this.m_LoginButton.isEnabled = false;
        this.m_LogoutButton.isEnabled = false;
        this.m_CloseButton.isEnabled = false;
        this.m_SteamLoginButton.isEnabled = false;
        this.m_LinkAccountsButton.isEnabled = false;
        this.m_UnlinkAccountsButton.isEnabled = false;
        this.m_OpenLoginButton.isEnabled = false;
        this.m_OpenCreateButton.isEnabled = false;
        this.m_UsernameField.isEnabled = false;
        this.m_PasswordField.isEnabled = false;
        ValueAnimator.Animate("PdxLogin", delegate (float val)
        {
            this.m_UsernameField.opacity = val;
            this.m_PasswordField.opacity = val;
        }, new AnimatedFloat(1f, 0.4f, 0.3f));
    }

    private void UnlockUI()
    {
        this.m_RememberMeBox.isEnabled = true;
        this.m_LoginButton.isEnabled = true;
        this.m_LogoutButton.isEnabled = true;
        this.m_CloseButton.isEnabled = true;
        this.m_SteamLoginButton.isEnabled = true;
        this.m_LinkAccountsButton.isEnabled = true;
        this.m_UnlinkAccountsButton.isEnabled = true;
        this.m_OpenLoginButton.isEnabled = true;
        this.m_OpenCreateButton.isEnabled = true;
        this.m_UsernameField.isEnabled = true;
        this.m_PasswordField.isEnabled = true;
        ValueAnimator.Animate("PdxLogin", delegate (float val)
        {
            this.m_UsernameField.opacity = val;
            this.m_PasswordField.opacity = val;
        }, new AnimatedFloat(0.4f, 1f, 0.3f));
    }

    private static string Encode(string str)
    {
        // A null or empty string is returned unchanged, so an empty token is stored as is; any
        // other value goes through SimpleAES.
        if (string.IsNullOrEmpty(str))
        {
            return str;
        }
        SimpleAES simpleAES = new SimpleAES();
        return simpleAES.Encrypt(str);
    }

    private static string Decode(string str)
    {
        // Reverses Encode with a fresh SimpleAES; null or empty input is returned unchanged.
        if (string.IsNullOrEmpty(str))
        {
            return str;
        }
        SimpleAES simpleAES = new SimpleAES();
        return simpleAES.Decrypt(str);
    }
}
