/*
 * Base for effect editors nested inside an EffectItem. SetDefaultValues, Show and Hide record the
 * effect type, then call the subclass hooks. The milestone and the edited effect are not stored
 * here. On first use they are found by searching parent objects for SelectedTrigger and
 * EffectItem, then cached, so the sub-item must sit beneath both.
 */
using UnityEngine;
using ColossalFramework.UI;

public abstract class EffectSubItem : UICustomControl
{
	SelectedTrigger m_selectedTrigger;
	EffectItem m_effectItem;

	/// <summary>
	/// Set before each hook runs, so SetDefaultValuesImpl and ShowImpl can branch on it.
	/// </summary>
	[HideInInspector]
	public EffectItem.EffectType m_currentEffectType;

	protected TriggerMilestone currentTriggerMilestone
	{
		get
		{
			if (m_selectedTrigger == null)
			{
				m_selectedTrigger = component.gameObject.GetComponentInParent<SelectedTrigger>();
			}

            return m_selectedTrigger.m_triggerMilestone;
		}
	}

	public TriggerEffect currentTriggerEffect
	{
		get
		{
			if (m_effectItem == null)
			{
				m_effectItem = component.GetComponentInParent<EffectItem>();
			}
			return m_effectItem.m_currentTriggerEffect;
		}
		set
		{
			if (m_effectItem == null)
			{
				m_effectItem = component.GetComponentInParent<EffectItem>();
			}

			m_effectItem.m_currentTriggerEffect = value;
		}
	}

	public void SetDefaultValues(EffectItem.EffectType effectType)
	{
		m_currentEffectType = effectType;
		SetDefaultValuesImpl();
	}

	public void Show(EffectItem.EffectType effectType)
	{
		component.isVisible = true;
		m_currentEffectType = effectType;
		ShowImpl();
	}

	/// <summary>
	/// The component is hidden before HideImpl; in the shown subclasses, that hook removes the
	/// effect from the milestone.
	/// </summary>
	public void Hide()
	{
		component.isVisible = false;
		HideImpl();
	}

	protected abstract void SetDefaultValuesImpl();
	protected abstract void ShowImpl();
	protected abstract void HideImpl();
}
