/*
 * Keeps a milestone's disaster effect linked to one disaster and shows that disaster's name. The
 * two buttons each switch the active tool and open a panel, passing this item along.
 * OnDisasterSelected is the public entry point that stores a chosen disaster ID in the current
 * effect and relabels the row. SetDefaultValuesImpl adds a fresh effect to the milestone, and
 * HideImpl removes it again.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

// Editor row part for a disaster effect: the disaster is placed new with the disaster tool, or
// an existing one is picked on the map; its name is shown.
public class EffectItemDisaster : EffectSubItem
{
	private UILabel m_label;

	private void Awake()
	{
		m_label = Find<UILabel>("Label");
		UIButton add = Find<UIButton>("ButtonAdd");
		// When a child button is not found, that action is simply left unwired instead of
		// throwing.
		if ((object)add != null)
		{
			add.eventClicked += delegate
			{
				ToolsModifierControl.SetTool<DisasterTool>();
				AddingDisasterPanel.instance.Show(this);
			};
		}
		UIButton select = Find<UIButton>("ButtonSelect");
		if ((object)select != null)
		{
			select.eventClicked += delegate
			{
				ToolsModifierControl.SetTool<DefaultTool>();
				SelectingDisasterPanel.instance.Show(this);
			};
		}
	}

	public void OnDisasterSelected(ushort disasterID)
	{
		// If the current effect is not a DisasterEffect, the ID is dropped, but the label is still
		// refreshed.
		DisasterEffect effect = currentTriggerEffect as DisasterEffect;
		if (effect != null)
		{
			effect.SetDisaster(disasterID);
		}
		RefreshLabel();
	}

	public void Load(DisasterEffect disasterEffect)
	{
		currentTriggerEffect = disasterEffect;
		m_currentEffectType = EffectItem.EffectType.Disaster;
		Show(EffectItem.EffectType.Disaster);
	}

	private void RefreshLabel()
	{
		DisasterEffect effect = currentTriggerEffect as DisasterEffect;
		// ID 0 means no disaster. The localized fallback text is also used whenever no
		// DisasterManager exists, even for a nonzero ID.
		ushort disaster = (effect != null) ? effect.GetDisaster() : (ushort)0;
		m_label.text = (disaster != 0 && Singleton<DisasterManager>.exists) ? Singleton<DisasterManager>.instance.GetDisasterName(disaster) : Locale.Get("TRIGGERPANEL_NODISASTER");
	}

	protected override void SetDefaultValuesImpl()
	{
		currentTriggerEffect = currentTriggerMilestone.AddEffect<DisasterEffect>();
	}

	protected override void ShowImpl()
	{
		RefreshLabel();
	}

	protected override void HideImpl()
	{
		// Hiding is not only visual: it takes the effect out of the milestone.
		currentTriggerMilestone.RemoveEffect(currentTriggerEffect);
	}
}
