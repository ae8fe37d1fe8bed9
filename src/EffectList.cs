/*
 * Lists the current trigger's effects as templated EffectItem rows in a scroll panel, with an
 * add-item panel kept after the last row. When the trigger changes, the rows are rebuilt so that
 * each row matches the effect at the same position. For an item's type dropdown,
 * GetAvailableOptions filters the effect types down to those that can still be added. It records
 * each offered type in m_effectItemIndices so that GetEffectTypeByDropdownIndex can map a dropdown
 * position back to a type. That mapping holds only until the next GetAvailableOptions call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ColossalFramework.UI;
using ColossalFramework.Globalization;

public class EffectList : TriggerPanelList
{
	UITemplateList<EffectItem> m_effectItems;
	UIScrollablePanel m_container;
	/// <summary>
	/// Maps a dropdown position to an enum index; e.g. if the first enum value is filtered out,
	/// position 0 holds 1.
	/// </summary>
	List<int> m_effectItemIndices;
	
	void Awake()
	{
		m_container = Find<UIScrollablePanel>("ScrollablePanel");
		m_effectItems = new UITemplateList<EffectItem>(m_container, "EffectItem");
		m_effectItemIndices = new List<int>();
	}
	
	protected override void OnTriggerChanged()
	{
		if (currentTrigger.m_effects != null)
		{
			// Rows and effects are paired by position i, so the row count must equal
			// m_effects.Length.
			EffectItem[] triggerItems = m_effectItems.SetItemCount(currentTrigger.m_effects.Length);
			
			int i = 0;
			foreach (EffectItem effectItem in triggerItems)
			{
				effectItem.Init(this, false);
				effectItem.LoadEffect(currentTrigger.m_effects[i]);
				i++;
			}
			
			// A z-order of childCount - 1 moves the add panel after every row; AddItem repeats
			// this after appending.
			Find<UIPanel>("PanelAddItem").zOrder = m_container.childCount - 1;
		}
		else
		{
			// A trigger with no effect array gets no rows.
			m_effectItems.SetItemCount(0);
		}
	}
	
	public void OnAddItemClicked()
	{
		AddItem();
	}
	
	public EffectItem AddItem()
	{
		EffectItem effectItem = m_effectItems.AddItem();
		effectItem.Init(this, true);
		
		Find<UIPanel>("PanelAddItem").zOrder = m_container.childCount - 1;
		
		return effectItem;
	}
	
	public void DeleteItem(EffectItem item)
	{
		// The effect is deleted while the row still exists, before the row is removed from the
		// template list.
		item.DeleteEffect();
		m_effectItems.RemoveItem(item);
	}
	
	public string[] GetAvailableOptions(EffectItem.EffectType originType)
	{
		m_effectItemIndices.Clear();

		List<string> availableOptions = new List<string>();
		// The array is used only for its length. Each position i is cast to an EffectType, so
		// positions and enum values coincide only while the enum runs 0, 1, 2 and so on.
		EffectItem.EffectType[] types = (EffectItem.EffectType[])Enum.GetValues( typeof( EffectItem.EffectType ) );
		for (int i = 0; i < types.Length; i++)
		{
			EffectItem.EffectType effectType = (EffectItem.EffectType)i;
			if (CanAddOption(effectType, originType))
			{
				availableOptions.Add(AddOption(effectType, i));
			}
		}
		
		return availableOptions.ToArray();
	}

	/// <summary>
	/// originType is the type of the row whose dropdown is being built. Types in its own group are
	/// always allowed, because m_effectItems.items includes that row. Each list can hold one cash
	/// effect, one win or lose effect, one chirp and one story message. Disaster needs the DLC,
	/// None is never offered, and other types are unlimited. Example: with a CashFine row present,
	/// a Chirp row is offered neither cash type, while the CashFine row is offered both.
	/// </summary>
	bool CanAddOption(EffectItem.EffectType effectType, EffectItem.EffectType originEffectType)
	{
		switch (effectType)
		{
			case EffectItem.EffectType.None:
				return false;
			case EffectItem.EffectType.Disaster:
				return SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
			case EffectItem.EffectType.CashReward:
			case EffectItem.EffectType.CashFine:
				if (originEffectType == EffectItem.EffectType.CashFine || originEffectType == EffectItem.EffectType.CashReward)
				{
					return true;
				}

				foreach (EffectItem item in m_effectItems.items)
				{
					if (item.m_currentEffectType == EffectItem.EffectType.CashFine || item.m_currentEffectType == EffectItem.EffectType.CashReward)
					{
						return false;
					}
				}

				return true;
			case EffectItem.EffectType.Chirp:
				if (originEffectType == EffectItem.EffectType.Chirp)
				{
					return true;
				}

				return !OptionOfTypeExists(EffectItem.EffectType.Chirp);
			case EffectItem.EffectType.StoryMessage:
				if (originEffectType == EffectItem.EffectType.StoryMessage)
				{
					return true;
				}

				return !OptionOfTypeExists(EffectItem.EffectType.StoryMessage);
			case EffectItem.EffectType.Win:
			case EffectItem.EffectType.Lose:
				if (originEffectType == EffectItem.EffectType.Win || originEffectType == EffectItem.EffectType.Lose)
				{
					return true;
				}

				foreach (EffectItem item in m_effectItems.items)
				{
					if (item.m_currentEffectType == EffectItem.EffectType.Lose || item.m_currentEffectType == EffectItem.EffectType.Win)
					{
						return false;
					}
				}

				return true;
			default:
				return true;
		}
	}

	bool OptionOfTypeExists(EffectItem.EffectType effectType)
	{
		foreach (EffectItem item in m_effectItems.items)
		{
			if (item.m_currentEffectType == effectType)
			{
				return true;
			}
		}

		return false;
	}

	string AddOption(EffectItem.EffectType effectType, int effectItemIndex)
	{
		m_effectItemIndices.Add(effectItemIndex);
		// The option label is the localized TRIGGEREFFECT entry keyed by the enum value's name.
		return Locale.Get("TRIGGEREFFECT", effectType.ToString());
	}

	public EffectItem.EffectType GetEffectTypeByDropdownIndex(int dropdownIndex)
	{
		// An index beyond the last recorded option throws from the List indexer.
		return (EffectItem.EffectType)m_effectItemIndices[dropdownIndex];
	}
}
