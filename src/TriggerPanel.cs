/*
 * Main scenario trigger panel. It lists the UnlockManager's scenario triggers plus a final "add
 * trigger" entry, and forwards the selected trigger to SelectedTrigger. Refreshing an empty list,
 * or deleting the last trigger, creates a new trigger. After a level loads it refreshes and
 * selects the first trigger. When a new scenario is made from a game, it first removes all
 * triggers and created disasters. A locale change refreshes the names and reselects a trigger.
 * Show and Hide slide the panel vertically against the parent's bottom edge.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class TriggerPanel : ToolsModifierControl
{
	SelectedTrigger m_selectedTriggerScript;
	UIListBox m_triggerListBox;

    /// <summary>
    /// The hidden panel rests this far below the parent's bottom edge.
    /// </summary>
    public float m_SafeMargin = 20f;
    public float m_ShowHideTime = 0.3f;
    public EasingType m_ShowEasingType = EasingType.QuarticEaseOut;
    public EasingType m_HideEasingType = EasingType.QuarticEaseOut;

	private static TriggerPanel m_instance;
	public static TriggerPanel instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = UIView.Find<UIPanel>("TriggerPanel").GetComponent<TriggerPanel>();
			}
			return m_instance;
		}
	}

	void Awake()
	{
		m_triggerListBox = Find<UIListBox>("TriggerListBox");
		m_triggerListBox.eventItemClicked += OnTriggerClicked;
		m_selectedTriggerScript = GetComponentInChildren<SelectedTrigger>();
		LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	void OnDestroy()
	{
		LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
	}

	void OnLocaleChanged()
	{
		RefreshTriggerList();

		if (Singleton<UnlockManager>.instance.m_scenarioTriggers.Length > 0)
		{
			// Keeps the current selection when there is one, otherwise falls back to the first
			// trigger.
			if (m_triggerListBox.selectedIndex != -1)
			{
				SelectTrigger(m_triggerListBox.selectedIndex);
			}
			else
			{
				SelectTrigger(0);
			}
		}
	}

	void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
	{
		if (updateMode == SimulationManager.UpdateMode.NewScenarioFromGame)
		{
			DeleteAllTriggersAndDisasters();
		}

		RefreshTriggerList();
		SelectTrigger(0);
	}
	
	int triggerCount
	{
		get
		{
			// A null trigger array counts as zero triggers.
			if (Singleton<UnlockManager>.instance.m_scenarioTriggers != null)
			{
				return Singleton<UnlockManager>.instance.m_scenarioTriggers.Length;
			}
			return 0;
		}
	}

	void DeleteAllTriggersAndDisasters()
	{
		// Runs from the last index to the first, so each index passed stays below the count even
		// if each removal shortens the array.
		for (int i = triggerCount - 1; i >= 0; i--)
		{
			Singleton<UnlockManager>.instance.RemoveScenarioTrigger(i);
		}

		// Disaster release is queued as an action on the simulation manager instead of running at
		// once.
		Singleton<SimulationManager>.instance.AddAction(() => 
		{
			DisasterManager disasterManager = Singleton<DisasterManager>.instance;

			int num = disasterManager.m_disasters.m_size;
			// Guards against a negative size, so a negative value gives an empty loop.
			if (num < 0)
			{
				num = 0;
			}
			// Walks from m_size - 1 down to 1; index 0 is never visited. The ushort cast on release
			// truncates indices above 65535.
			for (int j = num - 1; j > 0; j -= 1)
			{
				if ((disasterManager.m_disasters.m_buffer[j].m_flags & DisasterData.Flags.Created) != DisasterData.Flags.None)
				{
					disasterManager.ReleaseDisaster((ushort)j);
				}
			}

			return;
		});
	}
	
	public void RefreshTriggerList()
	{
		List<string> listBoxItems = new List<string>();

		if (Singleton<UnlockManager>.instance.m_scenarioTriggers != null)
		{
			foreach (TriggerMilestone trigger in Singleton<UnlockManager>.instance.m_scenarioTriggers)
			{
				listBoxItems.Add(trigger.GetLocalizedName());
			}
		}

		if (listBoxItems.Count == 0)
		{
			// AddTrigger calls RefreshTriggerList again, now with one trigger, and that nested
			// call fills the list box; this call stops here.
			AddTrigger();
			return;
		}
		
		// The add entry always sits at index triggerCount; e.g. with 3 triggers, items 0–2 are
		// triggers and item 3 adds one.
		listBoxItems.Add(Locale.Get("TRIGGERPANEL_ADDTRIGGER"));
		m_triggerListBox.items = listBoxItems.ToArray();
	}
	
	void OnTriggerClicked(UIComponent comp, int index)
	{
		if (index == triggerCount)
		{
			AddTrigger();
		}
		else
		{
			SelectTrigger(index);
		}
	}
	
	void AddTrigger()
	{
		Singleton<UnlockManager>.instance.AddScenarioTrigger();
		RefreshTriggerList();
		// The newly added trigger is expected at the end of the array, so it is selected there.
		SelectTrigger(triggerCount - 1);
	}
	
	public void SelectTrigger(int index)
	{
		m_triggerListBox.selectedIndex = index;
		// The index must be below triggerCount; the add entry's index is handled separately by
		// OnTriggerClicked.
		m_selectedTriggerScript.SelectTrigger(Singleton<UnlockManager>.instance.m_scenarioTriggers[index]);
	}
	
	public void DeleteSelectedTrigger()
	{
		int index = m_triggerListBox.selectedIndex;
		Singleton<UnlockManager>.instance.RemoveScenarioTrigger(index);
		if (triggerCount == 0)
		{
			AddTrigger();
		}
		else
		{
			// Selects the preceding trigger; e.g. deleting index 2 selects 1, and deleting index 0
			// selects the new first trigger at 0.
			index--;
			if (index < 0)
			{
				index = 0;
			}
			RefreshTriggerList();
			SelectTrigger(index);
		}
	}

    /// <summary>
    /// Slides from parentBottom + m_SafeMargin up to parentBottom - height; e.g. a parent at y 0
    /// that is 1080 tall, a 400-high panel and a margin of 20 animate y from 1100 to 680 over
    /// m_ShowHideTime.
    /// </summary>
    public void Show()
    {
        // Show only if not already shown
        if (!this.component.isVisible)
        {
            // Get the parents bottom edge
            float parentBottom = (this.component.parent.relativePosition.y + this.component.parent.size.y);
            // Show the panel
            this.component.Show();
            // Animate the panel to slide up into view
            ValueAnimator.Animate(this.GetType().ToString(), (val) =>
                {
                    Vector3 position = this.component.relativePosition;
                    position.y = val;
                    this.component.relativePosition = position;
                }, new AnimatedFloat(parentBottom + m_SafeMargin, parentBottom - this.component.size.y, m_ShowHideTime, m_ShowEasingType));
        }
    }
    /// <summary>
    /// Hides the panel
    /// </summary>
    public void Hide()
    {
        // The component is hidden only in the completion callback, so the panel stays visible
        // while it slides out.
        if(this.component.isVisible)
        {
            // Get the parents bottom edge
            float parentBottom = (this.component.parent.relativePosition.y + this.component.parent.size.y);
            // Animate the panel to slide down out of view
            ValueAnimator.Animate(this.GetType().ToString(), (val) =>
                {
                    Vector3 position = this.component.relativePosition;
                    position.y = val;
                    this.component.relativePosition = position;
                },
                new AnimatedFloat(parentBottom - this.component.size.y, parentBottom + m_SafeMargin, m_ShowHideTime, m_HideEasingType),
                () => this.component.Hide());
        }
    }

	public void OnCloseButton()
	{
		// Closing is passed to CloseToolbar, inherited from ToolsModifierControl.
		CloseToolbar();
	}
}
