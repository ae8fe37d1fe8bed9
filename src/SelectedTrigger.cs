/*
 * Edits the selected trigger milestone: its name, a repeat toggle with repeat count and cooldown,
 * and the condition order. SelectTrigger stores the milestone and hands it to the condition and
 * effect lists, which rebuild through their currentTrigger setters. Refresh then copies the
 * milestone's values into the controls. Control events write changes back into m_triggerMilestone,
 * and a rename also refreshes the trigger list in TriggerPanel.
 */
using System;
using ColossalFramework.UI;
using UnityEngine;
using ColossalFramework.Globalization;

public class SelectedTrigger : ToolsModifierControl
{
	public TriggerPanel m_triggerPanel;

	private static SelectedTrigger m_instance;
	public static SelectedTrigger instance
	{
		get
		{
			if (m_instance == null)
			{
				m_instance = UIView.Find<UIPanel>("TriggerPanel").GetComponent<SelectedTrigger>();
			}
			return m_instance;
		}
	}

	public ConditionList m_conditionList;
	public EffectList m_effectList;
	[HideInInspector]
	public TriggerMilestone m_triggerMilestone;

	UITextField m_triggerName;
	NumberField m_repeatCount;
	NumberField m_cooldown;
	UIDropDown m_conditionOrderDropDown;
	UICheckBox m_canRepeat;
	UIPanel m_repeatCountPanel;
	UIPanel m_cooldownPanel;

	bool m_canRepeatIsChecked;
	/// <summary>
	/// Setting this also shows or hides the count and cooldown fields and rewrites m_maxRepeatCount
	/// through OnCanRepeatChanged.
	/// </summary>
	public bool canRepeatIsChecked
	{
		get
		{
			return m_canRepeatIsChecked;
		}
		set
		{
			m_canRepeatIsChecked = value;
			OnCanRepeatChanged(value);
		}
	}

	void Awake()
	{
		m_triggerName = Find<UITextField>("TextFieldTriggerName");
		m_triggerName.eventTextSubmitted += OnNameChanged;

		m_repeatCount = Find<UIPanel>("NumberFieldRepeatCount").GetComponent<NumberField>();
		m_repeatCount.eventValueChanged += OnRepeatCountChanged;

		m_cooldown = Find<UIPanel>("NumberFieldCooldown").GetComponent<NumberField>();
		m_cooldown.eventValueChanged += OnCooldownChanged;

		m_conditionOrderDropDown = Find<UIDropDown>("DropdownConditionOrder");
		m_conditionOrderDropDown.eventSelectedIndexChanged += OnConditionOrderIndexChanged;

		// These are the same panels whose NumberField components were taken above; the panels
		// themselves are kept for toggling visibility.
		m_repeatCountPanel = Find<UIPanel>("NumberFieldRepeatCount");
		m_cooldownPanel = Find<UIPanel>("NumberFieldCooldown");

		LocalizeConditionOrderDropdown();

		// This is a static event, so the handler is removed in OnDestroy; otherwise it would keep
		// calling into a destroyed control.
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}
	
	void OnDestroy()
	{
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
	}

	void OnLocaleChanged()
	{
		LocalizeConditionOrderDropdown();
	}

	void LocalizeConditionOrderDropdown()
	{
		// Options follow enum order, so the selectedIndex assignment in Refresh and the cast in
		// OnConditionOrderIndexChanged both need enum values equal to their positions.
		TriggerMilestone.ConditionOrder[] conditionOrders = (TriggerMilestone.ConditionOrder[])Enum.GetValues(typeof(TriggerMilestone.ConditionOrder));
		string[] localizedOptions = new string[conditionOrders.Length];
		for (int i = 0; i < localizedOptions.Length; i++)
		{
			localizedOptions[i] = Locale.Get("CONDITIONORDER", conditionOrders[i].ToString());
		}
		m_conditionOrderDropDown.items = localizedOptions;
	}
	
	public void SelectTrigger(TriggerMilestone triggerMilestone)
	{
		m_triggerMilestone = triggerMilestone;
		// The lists are updated before Refresh so that every part of the panel shows the same
		// milestone.
		m_conditionList.currentTrigger = triggerMilestone;
		m_effectList.currentTrigger = triggerMilestone;
		Refresh();
	}
	
	void Refresh()
	{
		m_triggerName.text = m_triggerMilestone.GetLocalizedName();
		m_repeatCount.value = m_triggerMilestone.m_maxRepeatCount;
		// Checked state is derived from the count; e.g. 3 gives checked with both fields visible,
		// and the count is rewritten as 3, while 0 gives unchecked with both fields hidden.
		canRepeatIsChecked = m_repeatCount.value > 0;
		m_cooldown.value = m_triggerMilestone.m_repeatCooldown;
		m_conditionOrderDropDown.selectedIndex = (int)m_triggerMilestone.m_conditionOrder;
	}
	
	void OnNameChanged(UIComponent comp, string newName)
	{
		m_triggerMilestone.SetName(newName);
		Refresh();
		m_triggerPanel.RefreshTriggerList();
	}
	
    void OnRepeatCountChanged(int count)
	{
		m_triggerMilestone.m_maxRepeatCount = count;
	}
	
	void OnCooldownChanged(int cooldown)
	{
		// A null check here lets the event fire before any trigger has been selected.
		if (m_triggerMilestone != null)
		{
			m_triggerMilestone.m_repeatCooldown = cooldown;
		}
	}
	
	void OnConditionOrderIndexChanged(UIComponent comp, int index)
	{
		m_triggerMilestone.m_conditionOrder = (TriggerMilestone.ConditionOrder)index;
	}
	
	void OnCanRepeatChanged(bool isChecked)
	{
		if (m_triggerMilestone != null)
		{
			m_repeatCountPanel.isVisible = isChecked;
			m_cooldownPanel.isVisible = isChecked;

			if (isChecked)
			{
				// Re-checking restores the value still held in the number field, so a count
				// entered earlier survives unchecking.
				m_triggerMilestone.m_maxRepeatCount = m_repeatCount.value;
			}
			else
			{
				m_triggerMilestone.m_maxRepeatCount = 0;
			}
		}
	}
}
