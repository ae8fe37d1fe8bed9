/*
 * Drives the account-creation form. It fills the country and birth-date dropdowns, keeps the day
 * list matched to the chosen month and year, and enables the create button only while every
 * required field is filled and both agreement boxes are ticked. OnCreate turns the form into a
 * birth date and a lowercase country code and hands them to PopsManager. Its callback either
 * closes the panel and resets the inputs or shows a localized error. Enter submits, Escape closes
 * and Tab cycles through m_TabFocusList.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using UnityEngine;
using ColossalFramework;

public class ParadoxAccountCreate : ParadoxAccountModalPanelBase
{
    public static string emailTemplate;
    public static string landingUrl;

    /// <summary>
    /// True from submission until OnAccountCreated runs; Update checks it so that its per-frame
    /// validation does not re-enable the button during a request.
    /// </summary>
    public bool m_CreatingAccount = false;
    public UIComponent[] m_TabFocusList;
    public UITextField m_Email;
    public UITextField m_Password;
    public UIDropDown m_Country;
    public UIDropDown m_Day;
    public UIDropDown m_Month;
    public UIDropDown m_Year;
    public UICheckBox m_TermsOfUseCheckbox;
    public UICheckBox m_PrivacyPolicyCheckbox;
    public UICheckBox m_SubscribeNewsletter;
    public UIButton m_Privacy;
    public UIButton m_TermsOfUse;
    public UICheckBox m_RememberMeCheckbox;
    public UIButton m_Create;

    /// <summary>
    /// Persisted remember-me setting; the checkbox writes into it on change, and the checkbox is
    /// restored from it when the panel gains focus.
    /// </summary>
    private SavedBool m_RememberMe = new SavedBool(Settings.pdx_acc_rm, Settings.gameSettingsFile, true, true);

    protected override void Initialize()
    {
        InitializeInputs();
        m_Privacy.eventClick += OnPrivacyClick;
        m_TermsOfUse.eventClick += OnTermsOfUseClick;

        base.Initialize();
    }

    void OnDisable()
    {
        m_Privacy.eventClick -= OnPrivacyClick;
        m_TermsOfUse.eventClick -= OnTermsOfUseClick;
    }

    void InitializeInputs()
    {
        m_Email.text = string.Empty;
        m_Password.text = string.Empty;

        m_Day.selectedIndex = 0;
        m_Month.selectedIndex = 0;
        m_Year.selectedIndex = 0;

        m_Country.items = LocaleInfo.countries;
        m_Country.filteredItems = new int[] { 7 };
        // No country is preselected; ValidateForm rejects index -1, so the user must pick one.
        m_Country.selectedIndex = -1;

        m_RememberMeCheckbox.eventCheckChanged += OnRememberMeCheckChanged;

        m_TermsOfUseCheckbox.isChecked = true;
        m_PrivacyPolicyCheckbox.isChecked = false;
        m_SubscribeNewsletter.isChecked = false;

        InitializeDate();
    }

    void OnRememberMeCheckChanged(UIComponent component, bool value)
    {
        m_RememberMe.value = value;
    }

    void OnPrivacyClick(UIComponent component, UIMouseEventParameter eventParam)
    {
        FileSystemUtils.OpenURLInOverlayOrBrowser(Singleton<PopsManager>.instance.PrivacyURL);
    }

    void OnTermsOfUseClick(UIComponent component, UIMouseEventParameter eventParam)
    {
        FileSystemUtils.OpenURLInOverlayOrBrowser(Singleton<PopsManager>.instance.TermsOfUseURL);
    }

    void InitializeDate()
    {
        m_Month.eventSelectedIndexChanged += OnBirthDateChanged;
        m_Year.eventSelectedIndexChanged += OnBirthDateChanged;

        DateTime dateTime = DateTime.Now;

        // Index 0 of each list is an empty entry meaning not chosen; the years then run upward
        // from 1900 through the current year.
        List<string> years = new List<string>(dateTime.Year - 1900);
        years.Add(string.Empty);
        for (int currentYear = 1900; currentYear <= dateTime.Year; ++currentYear)
        {
            years.Add(currentYear.ToString());
        }

        List<string> months = new List<string>(12);
        months.Add(string.Empty);
        for (int currentMonth = 1; currentMonth <= 12; ++currentMonth)
        {
            months.Add(currentMonth.ToString("00"));
        }

        m_Year.items = years.ToArray();
        m_Month.items = months.ToArray();

        // Builds the first day list; with month and year still on their empty entries, it offers
        // 31 days.
        OnBirthDateChanged(null, 0);
    }

    void GetDaysInMonth()
    {
        List<string> days = new List<string>();
        days.Add(string.Empty);

        int year;
        if (!int.TryParse(m_Year.items[m_Year.selectedIndex], out year))
        {
            year = -1;
        }

        int month;
        if (!int.TryParse(m_Month.items[m_Month.selectedIndex], out month))
        {
            month = -1;
        }

        int daysInMonth;
        // If month or year is still the empty entry, TryParse fails and all 31 days are offered;
        // otherwise the real count applies, so month 02 in a leap year gives 29.
        if (month == -1 || year == -1)
        {
            daysInMonth = 31;
        }
        else
        {
            daysInMonth = DateTime.DaysInMonth(year, month);
        }

        for (int currentDay = 1; currentDay <= daysInMonth; ++currentDay)
        {
            days.Add(currentDay.ToString("00"));
        }

        m_Day.items = days.ToArray();
        // Clamps a selection that no longer exists: with day 31 chosen (index 31), switching to a
        // 30-day month leaves 31 items, so the index drops to 30, which is day 30.
        if (m_Day.selectedIndex >= m_Day.items.Length)
        {
            m_Day.selectedIndex = m_Day.items.Length - 1;
        }
    }

    void OnBirthDateChanged(UIComponent comp, int sel)
    {
        GetDaysInMonth();
    }

    public void OnCreate()
    {
        if (!ValidateForm())
        {
            return;
        }

        m_Create.isEnabled = false;
        m_CreatingAccount = true;

        // ValidateForm has already checked that each selected entry is non-empty, so int.Parse
        // gets numeric text; the ISO code is looked up by the same index as the country name.
        Singleton<PopsManager>.instance.CreateAccount(m_Email.text, m_Password.text, new DateTime(int.Parse(m_Year.items[m_Year.selectedIndex]), int.Parse(m_Month.items[m_Month.selectedIndex]), int.Parse(m_Day.items[m_Day.selectedIndex])), LocaleInfo.countriesISO[m_Country.selectedIndex].ToLower(), m_SubscribeNewsletter.isChecked, OnAccountCreated);
    }

    void OnAccountCreated(PopsManager.AccountActionResult result)
    {
        if (result.Success)
        {
            UIView.library.Hide(this.GetType().Name, 1);
            InitializeInputs();
        }
        else
        {
            string errorMessage = result.StatusMessage;
            // The status message is used as a locale key when one exists and is otherwise shown
            // unchanged.
            if (Locale.Exists("ERRORMESSAGE", result.StatusMessage))
            {
                errorMessage = Locale.Get("ERRORMESSAGE", result.StatusMessage);
            }

            UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel").SetMessage(Locale.Get("EXCEPTIONTITLE", "PdxAccountError"), StringUtils.SafeFormat(Locale.Get("PDXLOGIN_ERROR"), errorMessage), true);
        }

        // Runs on both outcomes, so the user can retry after a failure.
        m_Create.isEnabled = true;
        m_CreatingAccount = false;

    }

    protected override void OnKeyDown(ColossalFramework.UI.UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            if (p.keycode == KeyCode.Return)
            {
                OnCreate();
                p.Use();
            }
            else if (p.keycode == KeyCode.Escape)
            {
                OnClosed();
                p.Use();
            }
            else if (p.keycode == KeyCode.Tab)
            {
                UIComponent focusedComponent = UIView.activeComponent;
                int index = Array.IndexOf(m_TabFocusList, focusedComponent);
                // Tab moves focus only when the focused control is in the list; the key is
                // consumed either way.
                if (index != -1 && m_TabFocusList.Length > 0)
                {
                    int n = 0;
                    // Steps past disabled controls; n caps the search at one full cycle, so a list
                    // with every control disabled cannot loop forever.
                    do
                    {
                        if (p.shift)
                        {
                            // The C# remainder keeps its sign, so stepping back from index 0 gives
                            // -1, which is then wrapped to the last entry.
                            index = (index - 1) % m_TabFocusList.Length;
                            if (index < 0) index += m_TabFocusList.Length;
                        }
                        else
                        {
                            index = (index + 1) % m_TabFocusList.Length;
                        }
                    }
                    while (!m_TabFocusList[index].isEnabled && ++n < m_TabFocusList.Length);
                    m_TabFocusList[index].Focus();
                }
                p.Use();
            }
        }
    }

    bool ValidateForm()
    {
        // Requires a non-empty email and password, a selection other than the empty entry in every
        // dropdown, and both the terms and privacy boxes ticked; the newsletter box is optional.
        return !string.IsNullOrEmpty(m_Email.text) &&
            !string.IsNullOrEmpty(m_Password.text) &&
            m_Day.selectedIndex > -1 && m_Month.selectedIndex > -1 && m_Year.selectedIndex > -1 && m_Country.selectedIndex > -1 &&
            !string.IsNullOrEmpty(m_Day.items[m_Day.selectedIndex]) &&
            !string.IsNullOrEmpty(m_Month.items[m_Month.selectedIndex]) &&
            !string.IsNullOrEmpty(m_Year.items[m_Year.selectedIndex]) &&
            !string.IsNullOrEmpty(m_Country.items[m_Country.selectedIndex]) &&
            m_TermsOfUseCheckbox.isChecked &&
            m_PrivacyPolicyCheckbox.isChecked;
    }

    void Update()
    {
        // Runs every frame while the panel is visible, so the button follows the form as the user
        // types.
        if (component.isVisible && !m_CreatingAccount)
        {
            m_Create.isEnabled = ValidateForm();
        }
    }

    void OnEnterFocus(UIComponent comp, UIFocusEventParameter p)
    {
        // Only when the panel itself gains focus: focus moves to the email field, and the checkbox
        // is restored from the saved setting.
        if (p.gotFocus == component)
        {
            m_Email.Focus();
            m_RememberMeCheckbox.isChecked = m_RememberMe.value;
        }
    }
}
