/*
 * Links one dropdown to one TriggerEffect on the trigger held by the owning EffectList. Awake
 * finds the dropdown, the three sub-editors and the cash field. Init or LoadEffect then sets the
 * row up empty or from an existing effect. Picking a new type first removes the old effect. Then
 * either a sub-editor sets its defaults and shows itself, or, for money, a RewardEffect or
 * FeeEffect is added straight to the trigger and the cash field is shown. Every method reads and
 * resets the shared state in m_currentEffectType and m_currentTriggerEffect.
 */
using System;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

// One effect row of the trigger editor: a dropdown of effect types and, under it, the part that
// edits an effect of the chosen type (a message, an outcome, a disaster, or an amount of money).
public class EffectItem : UICustomControl
{
	public enum EffectType
	{
		None,
		Disaster,
		CashReward,
		CashFine,
		Chirp,
		StoryMessage,
		Win,
		Lose
	}

	[HideInInspector]
	public EffectType m_currentEffectType;

	[NonSerialized]
	public TriggerEffect m_currentTriggerEffect;

	private EffectList m_effectList;

	private UIDropDown m_dropDown;

	private EffectItemMessage m_messageItem;

	private EffectItemWinLose m_winLoseItem;

	private EffectItemDisaster m_disasterItem;

	private NumberField m_cashField;

	private void Awake()
	{
		m_dropDown = Find<UIDropDown>("Dropdown");
		m_dropDown.eventSelectedIndexChanged += OnTypeSelected;
		// The options are rebuilt each time the dropdown gets focus, so they always show what the
		// EffectList offers at that moment.
		m_dropDown.eventEnterFocus += delegate
		{
			RefreshOptions();
		};
		m_messageItem = component.GetComponentInChildren<EffectItemMessage>();
		m_winLoseItem = component.GetComponentInChildren<EffectItemWinLose>();
		m_disasterItem = component.GetComponentInChildren<EffectItemDisaster>();
		UIPanel cashPanel = Find<UIPanel>("CashAmount");
		// Casting to object compares by reference and skips Unity's overloaded ==. A missing
		// CashAmount panel or NumberField leaves m_cashField null, and every money step then skips
		// the field.
		if ((object)cashPanel != null)
		{
			m_cashField = cashPanel.GetComponent<NumberField>();
			if ((object)m_cashField != null)
			{
				m_cashField.eventValueChanged += OnCashChanged;
			}
		}
	}

	// A new row starts without an effect until a type is picked.
	public void Init(EffectList effectList, bool isNew)
	{
		m_effectList = effectList;
		if (isNew)
		{
			m_currentEffectType = EffectType.None;
			m_currentTriggerEffect = null;
			HideAll();
		}
		RefreshOptions();
	}

	public void LoadEffect(TriggerEffect effect)
	{
		// An effect of none of the listed classes leaves m_currentEffectType as it was, while
		// m_currentTriggerEffect still points at that effect.
		HideAll();
		m_currentTriggerEffect = effect;
		if (effect is DisasterEffect)
		{
			m_currentEffectType = EffectType.Disaster;
			m_disasterItem.Load((DisasterEffect)effect);
		}
		else if (effect is RewardEffect || effect is FeeEffect)
		{
			m_currentEffectType = (effect is RewardEffect) ? EffectType.CashReward : EffectType.CashFine;
			ShowCash((effect is RewardEffect) ? ((RewardEffect)effect).m_moneyAmount : ((FeeEffect)effect).m_moneyAmount);
		}
		else if (effect is ChirpEffect)
		{
			m_currentEffectType = EffectType.Chirp;
			m_messageItem.Load((ChirpEffect)effect);
		}
		else if (effect is MessageEffect)
		{
			m_currentEffectType = EffectType.StoryMessage;
			m_messageItem.Load((MessageEffect)effect);
		}
		else if (effect is WinEffect)
		{
			m_currentEffectType = EffectType.Win;
			m_winLoseItem.Load((WinEffect)effect);
		}
		else if (effect is LoseEffect)
		{
			m_currentEffectType = EffectType.Lose;
			m_winLoseItem.Load((LoseEffect)effect);
		}
		RefreshOptions();
	}

	// Removes the row's effect from the trigger.
	public void DeleteEffect()
	{
		RemoveCurrentEffect();
		// Leaving the row at None makes a later RemoveCurrentEffect a no-op, because no case
		// matches None.
		m_currentEffectType = EffectType.None;
	}

	public void OnDeleteButtonClicked()
	{
		m_effectList.DeleteItem(this);
	}

	private void RefreshOptions()
	{
		if ((object)m_effectList == null)
		{
			return;
		}
		// The handler is detached while the items and index are set. Otherwise rebuilding the list
		// would fire OnTypeSelected and replace the current effect.
		m_dropDown.eventSelectedIndexChanged -= OnTypeSelected;
		m_dropDown.items = m_effectList.GetAvailableOptions(m_currentEffectType);
		// The index stays -1 when no item maps to the current type, as with None on a new row. If
		// several items match, the last one wins.
		m_dropDown.selectedIndex = -1;
		for (int i = 0; i < m_dropDown.items.Length; i++)
		{
			if (m_effectList.GetEffectTypeByDropdownIndex(i) == m_currentEffectType)
			{
				m_dropDown.selectedIndex = i;
			}
		}
		m_dropDown.eventSelectedIndexChanged += OnTypeSelected;
	}

	private void OnTypeSelected(UIComponent comp, int index)
	{
		// A negative index means nothing is selected, so there is no type to switch to.
		if (index < 0)
		{
			return;
		}
		EffectType type = m_effectList.GetEffectTypeByDropdownIndex(index);
		// Picking the type already shown keeps the effect and its values rather than recreating
		// them.
		if (type == m_currentEffectType)
		{
			return;
		}
		// The old effect must be removed first. RemoveCurrentEffect switches on
		// m_currentEffectType, so setting the new type before it would hide or remove the wrong
		// part.
		RemoveCurrentEffect();
		m_currentEffectType = type;
		switch (type)
		{
		case EffectType.Disaster:
			m_disasterItem.SetDefaultValues(type);
			m_disasterItem.Show(type);
			break;
		case EffectType.Chirp:
		case EffectType.StoryMessage:
			m_messageItem.SetDefaultValues(type);
			m_messageItem.Show(type);
			break;
		case EffectType.Win:
		case EffectType.Lose:
			m_winLoseItem.SetDefaultValues(type);
			m_winLoseItem.Show(type);
			break;
		case EffectType.CashReward:
			m_currentTriggerEffect = m_effectList.currentTrigger.AddEffect<RewardEffect>();
			ShowCash(0);
			break;
		case EffectType.CashFine:
			m_currentTriggerEffect = m_effectList.currentTrigger.AddEffect<FeeEffect>();
			ShowCash(0);
			break;
		}
	}

	// The shown part takes its effect off the trigger when hidden; a money effect is removed
	// here.
	private void RemoveCurrentEffect()
	{
		switch (m_currentEffectType)
		{
		case EffectType.Disaster:
			m_disasterItem.Hide();
			break;
		case EffectType.Chirp:
		case EffectType.StoryMessage:
			m_messageItem.Hide();
			break;
		case EffectType.Win:
		case EffectType.Lose:
			m_winLoseItem.Hide();
			break;
		case EffectType.CashReward:
		case EffectType.CashFine:
			if (m_currentTriggerEffect != null && (object)m_effectList != null && m_effectList.currentTrigger != null)
			{
				m_effectList.currentTrigger.RemoveEffect(m_currentTriggerEffect);
			}
			if ((object)m_cashField != null)
			{
				m_cashField.component.isVisible = false;
			}
			break;
		}
		// Cleared for every type, None included, so OnCashChanged cannot write into an effect that
		// has left the trigger.
		m_currentTriggerEffect = null;
	}

	private void HideAll()
	{
		if ((object)m_disasterItem != null)
		{
			m_disasterItem.component.isVisible = false;
		}
		if ((object)m_messageItem != null)
		{
			m_messageItem.component.isVisible = false;
		}
		if ((object)m_winLoseItem != null)
		{
			m_winLoseItem.component.isVisible = false;
		}
		if ((object)m_cashField != null)
		{
			m_cashField.component.isVisible = false;
		}
	}

	private void ShowCash(int amount)
	{
		if ((object)m_cashField != null)
		{
			m_cashField.component.isVisible = true;
			m_cashField.value = amount;
		}
	}

	private void OnCashChanged(int value)
	{
		// Both casts are tried in turn. For an effect that is neither a RewardEffect nor a
		// FeeEffect, such as a disaster, the new value is dropped.
		RewardEffect reward = m_currentTriggerEffect as RewardEffect;
		if (reward != null)
		{
			reward.m_moneyAmount = value;
		}
		FeeEffect fee = m_currentTriggerEffect as FeeEffect;
		if (fee != null)
		{
			fee.m_moneyAmount = value;
		}
	}
}
