/*
 * Walks the player through unread legal documents one at a time. When the panel becomes visible it
 * takes PopsManager's unread list and shows a page counter. The OK button stays disabled until the
 * current document's URL has been opened. Agreeing to the last document, or finding none, starts
 * telemetry and hides the panel. Changing language reloads the locale, waits until documents are
 * ready again and reinitializes, while m_IndexOffset keeps the counter continuing.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using PopsApi;
using System;
using System.Collections;
using System.Globalization;

using UnityEngine;

internal class LegalDisclaimerPanel : UICustomControl
{
    /// <summary>
    /// Static, so once any instance has initialized, ShouldShow returns false for the rest of the
    /// process.
    /// </summary>
    static bool sShown = false;
    static readonly string kDefaultLabelKey = "notice";

    [SerializeField]
    private UILabel m_InfoLabel;
    [SerializeField]
    private UIButton m_ShowButton;
    [SerializeField]
    private UISprite m_FillSprite;
    [SerializeField]
    private UILabel m_PageLabel;
    [SerializeField]
    private UIButton m_OkButton;
    [SerializeField]
    private UIButton m_ExitButton;
    [SerializeField]
    private UIDropDown m_LanguageDropdown;
    [SerializeField]
    private UIPanel m_ContainerPanel;
    [SerializeField]
    private UIPanel m_LoadingPanel;
    [SerializeField]
    private UISprite m_LoadingSprite;

    private PopsApiWrapper.LegalDocument[] m_Documents;
    private int m_Index;
    private int m_IndexOffset;
    [SerializeField]
    private float m_LoadingSpriteRotationSpeed = 1f;

    /// <summary>
    /// Saves the language picked here to the game settings file.
    /// </summary>
    SavedString m_LocaleID = new SavedString(Settings.localeID, Settings.gameSettingsFile, DefaultSettings.localeID, true);

    private void OnEnable()
    {
        m_ShowButton.eventClick += OnShowButton;
        m_OkButton.eventClick += OnOKButton;
        m_ExitButton.eventClick += OnExitButton;
        RefreshLanguageDropdown();
    }

    public static bool ShouldShow()
    {
        return !sShown
            && PopsManager.instance.LegalDocumentsReady
            && PopsManager.instance.UnreadLegalDocuments.Length > 0;
    }

    private void Initialize()
    {
        sShown = true;
        m_Documents = PopsManager.instance.UnreadLegalDocuments;
        m_Index = 0;
        m_LoadingPanel.isVisible = false;
        m_ContainerPanel.isVisible = true;

        // An empty list exits at once, which still starts telemetry.
        if (m_Documents.Length > 0)
        {
            Refresh();
        }
        else
        {
            Exit();
        }
    }

    private void Refresh()
    {
        // The info text is looked up by document type, falling back to the "notice" key when no
        // text exists for that type.
        if (Locale.Exists("LEGAL_DISCLAIMER_INFO", m_Documents[m_Index].Type))
        {
            m_InfoLabel.text = Locale.Get("LEGAL_DISCLAIMER_INFO", m_Documents[m_Index].Type);
        }
        else
        {
            m_InfoLabel.text = Locale.Get("LEGAL_DISCLAIMER_INFO", kDefaultLabelKey);
        }
        m_OkButton.Disable();
        m_OkButton.tooltipLocaleID = "LEGAL_AGREE_DISABLED_TOOLTIP";

        // The counter includes documents agreed before a language change. For example, an offset
        // of 2 with index 0 and 3 documents shows "3/5" and a fill of 0.6.
        m_FillSprite.fillAmount = (float)(m_Index + m_IndexOffset + 1) / (float)(m_Documents.Length + m_IndexOffset);
        m_PageLabel.text = (m_Index + m_IndexOffset + 1).ToString() + "/" + (m_Documents.Length + m_IndexOffset).ToString();
    }

    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            Initialize();
        }
    }

    private void OnShowButton(UIComponent component, UIMouseEventParameter eventParam)
    {
        // Opening the document is what enables agreeing to it.
        m_OkButton.Enable();
        m_OkButton.tooltipLocaleID = string.Empty;

        FileSystemUtils.OpenURLInOverlayOrBrowser(m_Documents[m_Index].Url);
    }

    private void OnOKButton(UIComponent component, UIMouseEventParameter eventParam)
    {
        PopsManager.instance.OnLegalDocumentAgreed(m_Documents[m_Index]);
        if (m_Index < m_Documents.Length - 1)
        {
            m_Index++;
            Refresh();
        }
        else
        {
            Exit();
        }
    }

    private void Exit()
    {
        // Resetting the offset makes a later showing count from 1 again.
        m_IndexOffset = 0;
        m_Documents = null;
        PopsManager.instance.BeginTelemetry();
        UIView.library.Hide("LegalDisclaimerPanel");
    }

    private void OnExitButton(UIComponent component, UIMouseEventParameter eventParam)
    {
        ConfirmPanel.ShowModal("MAINMENU_CONFIRM_EXITGAME", delegate (UIComponent comp, int ret)
        {

            if (ret == 1)
            {
                LoadingManager.instance.QuitApplication();
            }
            else
            {
                // On cancel, focus returns to the exit button captured by this handler.
                component.Focus();
            }
        });
    }

    private void RefreshLanguageDropdown()
    {
        m_LanguageDropdown.items = LocaleManager.instance.supportedLocales;
        m_LanguageDropdown.selectedIndex = LocaleManager.instance.GetLocaleIndex(LocaleManager.instance.language);
        m_LanguageDropdown.eventSelectedIndexChanged += OnLanguageChanged;
    }

    private void OnLanguageChanged(UIComponent comp, int sel)
    {
        LocaleManager.instance.LoadLocaleByIndex(sel);
        LocaleManager.cultureInfo = new CultureInfo(Locale.Get("MONEY_LOCALE"));
        LocaleManager.cultureInfo.NumberFormat.CurrencySymbol = Locale.Get("MONEY_CURRENCY");
        LocaleManager.cultureInfo.NumberFormat.CurrencyNegativePattern = 1;
        m_LocaleID.value = LocaleManager.instance.supportedLocaleIDs[sel];
        StartCoroutine(WaitLegalDocumentsCoroutine());
    }

    private IEnumerator WaitLegalDocumentsCoroutine()
    {
        m_ContainerPanel.isVisible = false;
        m_LoadingPanel.isVisible = true;
        // Adds the documents already agreed in this pass, so the counter continues rather than
        // restarting at 1 after Initialize resets m_Index.
        m_IndexOffset += m_Index;

        // Rotates the spinner each frame until documents are ready. Initialize then reloads the
        // unread list and starts at its first document.
        while (!PopsManager.instance.LegalDocumentsReady)
        {
            m_LoadingSprite.transform.Rotate(Vector3.back, m_LoadingSpriteRotationSpeed * Time.deltaTime);
            yield return null;
        }
        Initialize();
    }

}
