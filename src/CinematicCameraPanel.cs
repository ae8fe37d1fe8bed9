/*
 * Builds a list of buttons, one for each camera extension the main camera's
 * CinematicCameraController exposes, lets the user choose one, and starts it when the main button
 * is clicked. Each list button carries its extension in objectUserData. The chosen extension is
 * kept in m_SelectedScript, which sets both the main button's tooltip and the highlight on the
 * matching item. Start reads the template's background sprite as the highlight sprite and selects
 * the built-in extension. A locale change re-applies the selection so the tooltip text is
 * refreshed.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ICities;

public class CinematicCameraPanel : UICustomControl
{
    [SerializeField]
    UIButton m_CinematicCameraButton;
    [SerializeField]
    UIPanel m_ButtonPanelTemplate;
    [SerializeField]
    UIScrollablePanel m_ButtonContainer;
    [SerializeField]
    UIButton m_PopupButton;
    [SerializeField]
    UIPanel m_PopupPanel;

    string m_ItemHilightSprite;
    CinematicCameraController m_CameraController;
    ICameraExtension m_SelectedScript;

    // Use this for initialization
    void Start()
    {
        // The template's own background serves as the highlight sprite; RefreshItemHilights clears
        // it on every item that is not selected.
        m_ItemHilightSprite = m_ButtonPanelTemplate.backgroundSprite;

        m_CameraController = GameObject.FindGameObjectWithTag("MainCamera").GetComponent<CinematicCameraController>();

        int numButtons = PopulateButtons();
        // The popup toggle is shown only when there is more than one extension to choose from.
        m_PopupButton.isVisible = numButtons > 1 ? true : false;
        m_PopupPanel.isVisible = false;
    }

    void OnEnable()
    {
        // Removing before adding keeps a single subscription even if OnEnable runs again without
        // OnDisable.
        LocaleManager.eventLocaleChanged -= OnLanguageChanged;
        LocaleManager.eventLocaleChanged += OnLanguageChanged;
    }

    void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= OnLanguageChanged;
    }

    void OnLanguageChanged()
    {
        // update UI text based on language
        SetSelectedScript(m_SelectedScript);
    }

    int PopulateButtons()
    {
        int numButtons = 0;
        foreach (ICameraExtension extension in m_CameraController.wrapper.cameraExtensions)
        {
            // add button
            m_ButtonContainer.AttachUIComponent(GenerateButton(extension));
            ++numButtons;
        }
        // After the list is built, the built-in extension is selected by default, so its item is
        // highlighted.
        SetSelectedScript(m_CameraController.wrapper.builtinCameraExtension);

        return numButtons;
    }

    GameObject GenerateButton(ICameraExtension extension)
    {
        var panel = UITemplateManager.Get<UIPanel>(m_ButtonPanelTemplate.name);
        // A null extension still yields a panel, but its button has no user data and so it is
        // never highlighted.
        if (extension != null)
        {
            panel.Find<UIButton>("Button").objectUserData = extension;
            panel.Find<UILabel>("Label").text = extension.Name();
        }
        return panel.gameObject;
    }

    void StartScript(ICameraExtension script)
    {
        m_PopupPanel.isVisible = false;

        if (script != null)
        {
            // The controller is enabled before the script starts; with a null selection the click
            // only closes the popup.
            m_CameraController.enabled = true;
            m_CameraController.StartScript(script);
        }
    }

    void SetSelectedScript(ICameraExtension script)
    {
        m_SelectedScript = script;

        if (script != null)
        {
            if (script == m_CameraController.wrapper.builtinCameraExtension)
                m_CinematicCameraButton.tooltip = Locale.Get("BUILTIN_CINEMATIC_CAMERA_NAME");
            else
                m_CinematicCameraButton.tooltip = script.Name();
        }
        else
            m_CinematicCameraButton.tooltip = string.Empty;

        RefreshItemHilights();
    }

    void RefreshItemHilights()
    {
        // go through all items and set/clear highlight
        foreach (UIPanel item in m_ButtonContainer.components)
        {
            UIButton button = item.Find<UIButton>("Button");
            // Items are matched to the selection by reference; any item with no button or no data
            // has its highlight cleared.
            if (m_SelectedScript == null || button == null || button.objectUserData == null || button.objectUserData != m_SelectedScript)
                item.backgroundSprite = null;
            else
                item.backgroundSprite = m_ItemHilightSprite;
        }
    }

    public void OnUserButton(UIComponent comp, UIMouseEventParameter e)
    {
        m_PopupPanel.isVisible = false;
        var data = comp.objectUserData;
        if (data != null && data is ICameraExtension)
        {
            ICameraExtension script = (ICameraExtension)data;
            SetSelectedScript(script);
        }
    }

    public void OnCinematicCameraButton(UIComponent comp, UIMouseEventParameter e)
    {
        StartScript(m_SelectedScript);
    }

    public void OnPopupButton(UIComponent comp, UIMouseEventParameter e)
    {
        m_PopupPanel.isVisible = !m_PopupPanel.isVisible;
    }

    public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        // Escape closes an open popup and marks the event used; when the popup is hidden, the key
        // passes through untouched.
        if (!p.used && p.keycode == KeyCode.Escape && m_PopupPanel.isVisible)
        {
            m_PopupPanel.isVisible = false;
            p.Use();
        }
    }
}
