/*
 * Tabbed slide panel. Each time it becomes visible, it removes the slides whose WhatsNewPanelSlide
 * says they should not show, sizes the tabstrip to the tabs left and selects the first one. The
 * next and previous actions wrap around, and every tab change fades the container in.
 */
using ColossalFramework;
using ColossalFramework.UI;

public class WhatsNewPanel : UICustomControl
{
    private UITabstrip m_tabstrip;
    private UITabContainer m_tabcontainer;

    private void Awake()
    {
        m_tabstrip = Find<UITabstrip>("Tabstrip");
        m_tabcontainer = Find<UITabContainer>("TabContainer");

        m_tabstrip.eventSelectedIndexChanged += OnTabstripIndexChanged;
        component.eventVisibilityChanged += OnVisChanged;
    }

    private void OnVisChanged(UIComponent component, bool visible)
    {
        if (visible)
        {
            HideDLCSlides();
        }
    }

    private void OnTabstripIndexChanged(UIComponent component, int value)
    {
        // Animates the container's opacity from 0 to 1 over 0.3 seconds; the completion callback
        // sets it to exactly 1.
        ValueAnimator.Animate("WhatsNewPanelContainerFadeIn", val => { m_tabcontainer.opacity = val; },
            new AnimatedFloat(0f, 1f, 0.3f), () => { m_tabcontainer.opacity = 1f; });
    }

    private void HideDLCSlides()
    {
        m_tabstrip.selectedIndex = -1;

        int shownSlides = 0;
        float tabWidth = m_tabstrip.components[0].width;
        // Walking from the last index down keeps lower indices valid while items are removed. Tab
        // and page share an index, so both lists are trimmed together. Slides without the script
        // are kept but are not counted in shownSlides.
        for (int i = m_tabcontainer.components.Count - 1; i >= 0; i--)
        {
            var slideScript = m_tabcontainer.components[i].GetComponent<WhatsNewPanelSlide>();
            bool shouldShow = true;
            if (slideScript != null)
            {
                shouldShow = slideScript.shouldShow;
                if (!shouldShow)
                {
                    m_tabcontainer.RemoveUIComponent(m_tabcontainer.components[i]);
                    m_tabstrip.RemoveUIComponent(m_tabstrip.components[i]);
                }
                else
                {
                    shownSlides++;
                }
            }
            else
            {
                CODebugBase<LogChannel>.Warn(LogChannel.Core, "Missing WhatsNewPanelSlide script.");
            }
        }
        // Assumes every tab is as wide as the first; for example, 3 kept slides with 120-pixel
        // tabs give a 360-pixel strip. With fewer than two slides the strip is hidden.
        m_tabstrip.width = tabWidth * shownSlides;
        m_tabstrip.selectedIndex = 0;
        if (shownSlides < 2)
        {
            m_tabstrip.Hide();
        }
    }

    /// <summary>
    /// Moves past the last tab back to the first; SelectPreviousTab mirrors this at index 0.
    /// </summary>
    public void SelectNextTab()
    {
        if (m_tabstrip.selectedIndex >= m_tabstrip.tabCount - 1)
        {
            m_tabstrip.selectedIndex = 0;
        }
        else
        {
            m_tabstrip.selectedIndex++;
        }
        component.Focus();
    }

    public void SelectPreviousTab()
    {
        if (m_tabstrip.selectedIndex <= 0)
        {
            m_tabstrip.selectedIndex = m_tabstrip.tabCount - 1;
        }
        else
        {
            m_tabstrip.selectedIndex--;
        }
        component.Focus();
    }

}
