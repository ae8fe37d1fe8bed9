/*
 * Makes a collapsible section: a multi-state button switches the component between a collapsed
 * height (the button alone) and an expanded height (button plus content), animating the change.
 * Awake finds the two children, subscribes to their events, then collapses at once. The last
 * expanded height is shared state: Expand and OnContentSizeChanged set it, and Collapse animates
 * down from it.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class ExpandableItem : UICustomControl
{
	UIMultiStateButton m_button;
	UIPanel m_contentPanel;
	public ExpandableItem m_parentExpandableItem;

	/// <summary>
	/// Starts at 0, so the instant collapse in Awake runs from 0 up to the button height.
	/// </summary>
	float m_expandedHeight;
	bool isExpanded;

    public bool isEnabled
    {
        get
        {
            return m_button.isEnabled;
        }
        set
        {
            m_button.isEnabled = value;
        }
    }

	void Awake()
	{
		m_button = Find<UIMultiStateButton>("ExpandButton");
		m_button.eventActiveStateIndexChanged += OnButtonStateIndexChanged;

		m_contentPanel = Find<UIPanel>("ContentPanel");
		m_contentPanel.eventFitChildren += OnContentSizeChanged;

        ForceCollapse();
	}

	public void OnContentSizeChanged()
	{
		// Content resizes while collapsed are ignored; Expand measures again when it opens.
		// Example: button 30 and content 120 give a height of 150.
		if (isExpanded)
		{
			m_expandedHeight = m_button.height + m_contentPanel.height;
			component.height = m_expandedHeight;
		}
	}

	void OnButtonStateIndexChanged(UIComponent component, int index)
	{
		// State 0 is the collapsed state; any other index expands, over 0.2 seconds.
		if (index == 0)
		{
			Collapse(0.2f);
		}
		else
		{
			Expand(0.2f);
		}
	}

	private void Expand(float time)
	{
		m_expandedHeight = m_button.height + m_contentPanel.height;
		isExpanded = true;

		ValueAnimator.Animate(delegate (float val)
		{
			component.height = val;
		}, new AnimatedFloat(m_button.height, m_expandedHeight, time), delegate ()
		{
			component.height = m_expandedHeight;
		});
	}

	private void Collapse(float time)
	{
		isExpanded = false;

		ValueAnimator.Animate(delegate (float val)
		{
			component.height = val;
		}, new AnimatedFloat(m_expandedHeight, m_button.height, time), delegate ()
		{
			component.height = m_button.height;
		});
	}

	public void ForceCollapse(float time = 0f)
	{
		Collapse(time);
		// Keeps the button's state in line with the height just set.
		m_button.activeStateIndex = 0;
	}

	public void ForceExpand(float time = 0f)
	{
		Expand(time);
		m_button.activeStateIndex = 1;
	}

	public void RemoveTitle()
	{
		// After unsubscribing, later content resizes no longer change the height, and the
		// component shows only the content.
		m_contentPanel.eventFitChildren -= OnContentSizeChanged;
		m_button.isVisible = false;
		component.height = m_contentPanel.height;
	}
}
