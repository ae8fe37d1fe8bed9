/*
 * Runs a "what's new" dialog made of a tab container of slides and a scrolling row of logos that
 * follows the selected tab. Awake finds the child controls and starts both at index 0. OnNextPanel
 * and OnPrevPanel move the tab with wrap-around, pass the index to selectedLogoIndex to animate
 * the logos, and refresh m_currentWhatsNewPanel. Keyboard, wheel and AutoSelectNext use that panel
 * to step through its slides. Any user input sets m_hasBeenTouched, which stops auto-advance. A
 * saved setting compared with m_versionNumber decides whether the dialog and its "don't show
 * again" box appear.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class WhatsNewPanelPanel : UICustomControl
{
    private UICheckBox m_dontShowAgain;

    /// <summary>
    /// Set by a click, an arrow or A/D key, or a wheel step on the tabs; once true, AutoSelectNext
    /// stops advancing slides.
    /// </summary>
    private bool m_hasBeenTouched;

    /// <summary>
    /// Wheel input on the tabs adds up here until it reaches -1 or +1, then resets to 0.
    /// </summary>
    private float m_accumulatedMouseWheelDelta;

    private WhatsNewPanel m_currentWhatsNewPanel;

    private UITabContainer m_tabContainer;

    public int m_versionNumber = 5;

    public float m_timePerPage = 5.5f;

    /// <summary>
    /// Tab count taken once in Awake; OnNextPanel and OnPrevPanel wrap around with it.
    /// </summary>
    private int wnpCount;

    private UIScrollablePanel m_logoContainer;

    public float m_interpSpeed = 0.18f;

    private int m_selectedIndex;

    public Vector2 m_minSize = new Vector2(96f, 21f);

    public Vector2 m_maxSize = new Vector2(287f, 64f);

    private UIButton m_prevPanel;

    private UIButton m_nextPanel;

    private float m_accumulatedLogoScrollMouseWheelDelta;

    public int selectedLogoIndex
    {
        get { return m_selectedIndex; }
        set
        {
            // Setting the index it already has does nothing, so no animation restarts.
            if (m_selectedIndex != value)
            {
                // The old logo shrinks from max to min size; animation keys include the index, so
                // each logo animates on its own.
                var logo1 = m_selectedIndex >= 0 && m_selectedIndex < m_logoContainer.childCount ? m_logoContainer.components[m_selectedIndex] : null;
                if (logo1 != null)
                {
                    ValueAnimator.Animate("WNPLogo" + m_selectedIndex, (val =>
                    {
                        if (logo1 != null)
                            logo1.size = Vector2.Lerp(m_minSize, m_maxSize, val);
                    }), new AnimatedFloat(1, 0, m_interpSpeed));
                }

                // An out-of-range value leaves m_selectedIndex and the buttons unchanged, but the
                // scroll below still recentres on the current index.
                var logo2 = value >= 0 && value < m_logoContainer.childCount ? m_logoContainer.components[value] : null;
                if (logo2 != null)
                {
                    m_selectedIndex = value;
                    // Prev and next are enabled only when a neighbour exists; with 4 logos, index
                    // 3 disables next.
                    m_prevPanel.isEnabled = m_selectedIndex > 0;
                    m_nextPanel.isEnabled = m_selectedIndex < (m_logoContainer.childCount - 1);
                    ValueAnimator.Animate("WNPLogo" + m_selectedIndex, (val =>
                    {
                        if (logo2 != null)
                            logo2.size = Vector2.Lerp(m_minSize, m_maxSize, val);
                    }), new AnimatedFloat(0, 1, m_interpSpeed));
                }

                // Animates from the current scroll so the selected logo's centre ends up in the
                // middle of the container.
                ValueAnimator.Animate("Select", (val => { m_logoContainer.scrollPosition = new Vector2(val, 0); }), new AnimatedFloat(m_logoContainer.scrollPosition.x, CalculatePosition(m_selectedIndex) - m_logoContainer.size.x * 0.5f, m_interpSpeed));
            }
        }
    }

    /// <summary>
    /// Centre of the logo at index, taking the logos before it at min size and this one at max
    /// size. With zero padding, index 2 gives 96*2 + 287*0.5 = 335.5.
    /// </summary>
    private float CalculatePosition(int index)
    {
        return (m_minSize.x + m_logoContainer.autoLayoutPadding.horizontal) * index + ((m_maxSize.x + m_logoContainer.autoLayoutPadding.horizontal) * 0.5f);
    }

    /// <summary>
    /// Selects logo 0 at once, with no animation: every logo drops to min size, the first grows to
    /// max, the buttons update and the scroll jumps to centre it. m_prevPanel and m_nextPanel must
    /// already be set.
    /// </summary>
    public void InitCarousel()
    {
        foreach (var item in m_logoContainer.components)
        {
            item.size = m_minSize;
        }

        m_logoContainer.components[0].size = m_maxSize;

        int index = 0;

        if (m_selectedIndex != index)
        {
            var logo0 = m_selectedIndex >= 0 && m_selectedIndex < m_logoContainer.childCount ? m_logoContainer.components[m_selectedIndex] : null;
            if (logo0 != null)
            {
                logo0.size = m_minSize;
            }
        }

        var logo1 = index >= 0 && index < m_logoContainer.childCount ? m_logoContainer.components[index] : null;

        if (logo1 != null)
        {
            m_selectedIndex = index;
            m_prevPanel.isEnabled = m_selectedIndex > 0;
            m_nextPanel.isEnabled = m_selectedIndex < (m_logoContainer.childCount - 1);
            logo1.size = m_maxSize;
            m_logoContainer.scrollPosition = new Vector2(CalculatePosition(m_selectedIndex) - m_logoContainer.size.x * 0.5f, 0);
        }
    }

    public void OnContainerMouseWheel(UIComponent c, UIMouseEventParameter p)
    {
        // Negative delta (wheel down) moves to the next panel, positive to the previous one; -0.4
        // then -0.7 sums to -1.1, steps once and resets.
        m_accumulatedLogoScrollMouseWheelDelta += p.wheelDelta;
        if (m_accumulatedLogoScrollMouseWheelDelta <= -1f)
        {
            OnNextPanel();
            m_accumulatedLogoScrollMouseWheelDelta = 0f;
        }
        else if (m_accumulatedLogoScrollMouseWheelDelta >= 1f)
        {
            OnPrevPanel();
            m_accumulatedLogoScrollMouseWheelDelta = 0f;
        }
    }

    void Awake()
    {
        m_dontShowAgain = Find<UICheckBox>("StopBotheringMe");
        component.eventMouseDown += (c, e) => { m_hasBeenTouched = true; };

        m_tabContainer = Find<UITabContainer>("PanelsContainer");
        // Selecting tab 0 first lets GetCurrentWhatsNewPanel find the first slide set.
        m_tabContainer.selectedIndex = 0;

        wnpCount = m_tabContainer.components.Count;

        m_currentWhatsNewPanel = GetCurrentWhatsNewPanel();

        m_tabContainer.eventMouseWheel += OnMouseWheeled;

        m_logoContainer = Find<UIScrollablePanel>("CarouselContainer");
        m_logoContainer.eventMouseWheel += OnContainerMouseWheel;

        // The buttons must be found before InitCarousel, which sets their isEnabled.
        m_prevPanel = Find<UIButton>("PrevPanel");
        m_nextPanel = Find<UIButton>("NextPanel");

        InitCarousel();
    }

    /// <summary>
    /// Returns the WhatsNewPanel on the first visible tab child. It logs and returns null when that
    /// child has none or no child is visible.
    /// </summary>
    private WhatsNewPanel GetCurrentWhatsNewPanel()
    {
        if (m_tabContainer.selectedIndex == -1)
        {
            m_tabContainer.selectedIndex = 0;
        }

        foreach (UIComponent item in m_tabContainer.components)
        {
            if (item.isVisible)
            {
                var panel = item.GetComponent<WhatsNewPanel>();

                if (panel == null)
                {
                    Debug.LogError("Something went wrong with finding the What's New Panel.");
                }
                return panel;
            }
        }

        Debug.LogError("Could not find current What's New Panel.");

        return null;
    }

    private void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
    {
        if (!p.used)
        {
            // Escape closes without saving; Return goes through OnGotItButton, which may save the
            // version.
            if (p.keycode == KeyCode.Escape)
            {
                Hide(0.2f);
                p.Use();
            }
            else if (p.keycode == KeyCode.Return)
            {
                OnGotItButton();
                p.Use();
            }
            else if (p.keycode == KeyCode.RightArrow || p.keycode == KeyCode.D)
            {
                // Arrow keys or A/D step through slides inside the current panel, not from panel
                // to panel.
                m_currentWhatsNewPanel.SelectNextTab();
                p.Use();
                m_hasBeenTouched = true;
            }
            else if (p.keycode == KeyCode.LeftArrow || p.keycode == KeyCode.A)
            {
                m_currentWhatsNewPanel.SelectPreviousTab();
                p.Use();
                m_hasBeenTouched = true;
            }
        }
    }

    public void Show()
    {
        component.isVisible = true;
        // The opt-out box shows only while the saved version is below m_versionNumber.
        m_dontShowAgain.isVisible = ShouldShow();

        // Focus is given once the 0.2 s fade-in ends.
        ValueAnimator.Animate("WhatsNewPanelFadeIn", (val => { component.opacity = val; }), new AnimatedFloat(0, 1, 0.2f), () =>
        {
            component.Focus();
        });
    }

    public void Hide(float fadeTime = 0.2f)
    {
        // Fades from full opacity whatever the current value, and hides only at the end.
        ValueAnimator.Animate("WhatsNewPanelFadeOut", (val => { component.opacity = val; }), new AnimatedFloat(1, 0, fadeTime), () =>
        {
            component.isVisible = false;
        });
    }

    public void OnGotItButton()
    {
        // Stores m_versionNumber so ShouldShow returns false until m_versionNumber is raised; if
        // unchecked, nothing is saved.
        if (m_dontShowAgain.isChecked)
        {
            var savedCODPanelVersion = new SavedInt(Settings.latestSeenWhatsNewPanelVersion, Settings.gameSettingsFile, 0);
            savedCODPanelVersion.value = m_versionNumber;
        }
        Hide(0.2f);
    }

    public bool ShouldShow()
    {
        // The saved value defaults to 0, so a fresh settings file gives 0 < 5 and the dialog
        // shows.
        var savedCODPanelVersion = new SavedInt(Settings.latestSeenWhatsNewPanelVersion, Settings.gameSettingsFile, 0);
        return savedCODPanelVersion.value < m_versionNumber;
    }

    private void AutoSelectNext()
    {
        // CancelInvoke stops every pending Invoke on this behaviour, which ends auto-advance once
        // the dialog is hidden or touched.
        if (component.isVisible && !m_hasBeenTouched)
        {
            m_currentWhatsNewPanel.SelectNextTab();
        }
        else
        {
            CancelInvoke();
        }
    }

    public void OnMouseWheeled(UIComponent c, UIMouseEventParameter p)
    {
        // Uses the same ±1 build-up as the logo row, but steps slides inside the current panel and
        // marks the dialog touched.
        m_accumulatedMouseWheelDelta += p.wheelDelta;
        if (m_accumulatedMouseWheelDelta <= -1f)
        {
            m_currentWhatsNewPanel.SelectNextTab();
            m_hasBeenTouched = true;
            m_accumulatedMouseWheelDelta = 0f;
        }
        else if (m_accumulatedMouseWheelDelta >= 1f)
        {
            m_currentWhatsNewPanel.SelectPreviousTab();
            m_hasBeenTouched = true;
            m_accumulatedMouseWheelDelta = 0f;
        }
    }

    public void OnNextPanel()
    {
        // Wraps to the first panel after the last; with wnpCount 3, index 2 goes to 0.
        if (m_tabContainer.selectedIndex >= (wnpCount - 1))
        {
            m_tabContainer.selectedIndex = 0;
        }
        else
        {
            m_tabContainer.selectedIndex++;
        }

        // Keeps the logo row in step with the tab, then re-fetches the panel so later input
        // reaches the new one.
        selectedLogoIndex = m_tabContainer.selectedIndex;

        m_currentWhatsNewPanel = GetCurrentWhatsNewPanel();
    }

    public void OnPrevPanel()
    {
        if (m_tabContainer.selectedIndex <= 0)
        {
            // Wraps from the first panel to the last.
            m_tabContainer.selectedIndex = wnpCount - 1;
        }
        else
        {
            m_tabContainer.selectedIndex--;
        }

        selectedLogoIndex = m_tabContainer.selectedIndex;

        m_currentWhatsNewPanel = GetCurrentWhatsNewPanel();
    }
}
