/*
 * Standalone panel, not derived from InfoViewPanel, that repeats the same position tracking: it
 * aligns with the info views panel and moves left by that panel's width when the info views panel
 * hides. Each frame while it is visible and enabled, it shows the terrain dirt buffer on a
 * progress bar.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class LandscapingInfoPanel : ToolsModifierControl
{
	UIProgressBar m_DirtMeter;
	
	private Vector2 m_DesiredPosition;
    private Vector2 m_ViewsPanelOffset;
	
	private void Start()
	{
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
		
		m_DirtMeter = this.Find<UIProgressBar>("DirtMeter");
	}
	
	/// <summary>
	/// Reapplies the offset rule when this panel becomes visible, based on whether the info views
	/// panel is currently shown.
	/// </summary>
	private void OnVisibilityChanged(UIComponent comp, bool visible)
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
	
	void Update()
	{
		if (component.isVisible && component.isEnabled)
		{
			// The dirt buffer is divided by 524288 to give the progress value; for example, a
			// buffer of 262144 fills the bar halfway (0.5).
			m_DirtMeter.value = Singleton<TerrainManager>.instance.DirtBuffer / 524288f;
		}
	}
	
	public void OnCloseButton()
    {
        UIView.library.Hide(this.GetType().Name);
    }
}
