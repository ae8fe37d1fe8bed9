/*
 * Abstract base for info view panels. Start finds the close button and the tabstrip, aligns the
 * panel with the info views panel, and moves it left by that panel's width whenever the info views
 * panel hides. Update, while the panel is visible and enabled, shows the close button only under
 * the default tool and then calls UpdatePanel for subclasses. A percentage helper scales a
 * capacity/need ratio.
 */
using ColossalFramework.UI;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;

public abstract class InfoViewPanel : ToolsModifierControl
{
    private UIComponent m_CloseButton;
    protected UITabstrip m_Tabstrip;

    private Vector2 m_DesiredPosition;
    private Vector2 m_ViewsPanelOffset;
    
	protected virtual void Start()
    {
		m_CloseButton = this.Find("Caption").Find("Close");
		m_Tabstrip = Find<UITabstrip>("Tabstrip");

        // The world position is copied first, so m_DesiredPosition records the relative position
        // aligned with the info views panel.
        transform.position = infoViewsPanel.transform.position;
        m_DesiredPosition = component.relativePosition;
        m_ViewsPanelOffset = new Vector2(infoViewsPanel.component.size.x, 0);
        infoViewsPanel.component.eventVisibilityChanged += (c, v) => 
        { 
            if (v) 
            { 
                component.relativePosition = m_DesiredPosition; 
            } 
            else 
            { 
                component.relativePosition = m_DesiredPosition - m_ViewsPanelOffset; 
            } 
        };
    }

    void OnEnable()
    {
        if (LoadingManager.exists)
        {
            LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
        }
    }

    void OnDisable()
    {
        if (LoadingManager.exists)
        {
            LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
        }
    }

    protected virtual void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
    {
    }

	/// <summary>
	/// Applies the same offset rule as Start when the panel itself becomes visible, for subclasses
	/// to attach to their visibility event.
	/// </summary>
	protected void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            if (infoViewsPanel.isVisible)
            {
                component.relativePosition = m_DesiredPosition; 
            }
            else
            {
                component.relativePosition = m_DesiredPosition - m_ViewsPanelOffset; 
            }
        }
    }
	
	public void OnCloseButton()
    {
        UIView.library.Hide(this.GetType().Name);
    }

    protected int GetPercentage(int capacity, int need)
    {
        return GetPercentage(capacity, need, 45, 55);
    }
    /// <summary>
    /// The ratio is scaled by the integer midpoint of needMin and needMax. With the defaults of 45
    /// and 55 the midpoint is 50, so capacity 30 and need 60 give 0.5 * 50 = 25. Zero need yields 0
    /// for zero capacity and 100 otherwise.
    /// </summary>
    protected int GetPercentage(int capacity, int need, int needMin, int needMax)
    {
        if (need != 0)
        {
            int result;
            float rate = (float)capacity / (float)need;
            result = (int)(rate * ((needMin + needMax)/2));

            return result;

        }
        else
        {
            if (capacity == 0)
            {
                return 0;
            }
            else
            {
                return 100;
            }
        }
    }
    protected void Update()
    {
        if (component.isVisible && component.isEnabled)
        {
            // The close button is shown and enabled only while the default tool is active.
            bool current = (toolController.CurrentTool == GetTool<DefaultTool>());
            m_CloseButton.isVisible = m_CloseButton.isEnabled = current;

            UpdatePanel();
        }
    }

    protected virtual void UpdatePanel()
    {
    }
}
