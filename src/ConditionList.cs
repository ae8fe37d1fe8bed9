/*
 * Builds the rows that make up the conditions of the trigger being edited, and the options a row's
 * dropdown may offer. Awake builds the option list once: statistic presets first, then each public
 * service, then the four fixed options, and that order decides both dropdown order and which
 * option is the default. GetAvailableOptions writes each option's m_dropDownIndex, and
 * FindOptionWithDropdownIndex reads it back, so the two must be called against the same state of
 * the trigger. Moving, adding and deleting rows change the trigger's m_conditions array, and
 * OnTriggerChanged rebuilds the rows from it.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

// The condition rows of the trigger being edited. Each row picks one option: a statistic goal,
// a count of service buildings, a time limit, another trigger, a number of map tiles, or a
// number of buildings of one kind.
public class ConditionList : TriggerPanelList
{
	internal enum OptionKind
	{
		Statistic,
		Service,
		TimeLimit,
		Trigger,
		GameArea,
		Buildings
	}

	public class Option
	{
		internal OptionKind m_kind;

		internal string m_name;

		// Position in the dropdown of the last GetAvailableOptions call; -1 when not offered.
		public int m_dropDownIndex = -1;

		public ScenarioGoalPresets.StatisticPreset m_statisticsPreset;

		public ItemClass.Service m_service;

		public List<TriggerMilestone> m_availableTriggers = new List<TriggerMilestone>();

		public List<MilestoneInfo> m_availableBuildingMilestones = new List<MilestoneInfo>();

		// Adds a new condition of this option to the trigger; index picks the trigger or the
		// building for those options.
		public MilestoneInfo AddToTrigger(TriggerMilestone trigger, int index)
		{
			switch (m_kind)
			{
			case OptionKind.Statistic:
			{
				// Only value, divider and arrayIndex are later used to match a milestone back to
				// its preset.
				StatisticMilestone milestone = trigger.AddCondition<StatisticMilestone>();
				milestone.m_value = m_statisticsPreset.m_value;
				milestone.m_divider = m_statisticsPreset.m_divider;
				milestone.m_arrayIndex = m_statisticsPreset.m_arrayIndex;
				milestone.m_dividerIndex = m_statisticsPreset.m_dividerIndex;
				milestone.m_targetType = m_statisticsPreset.m_targetType;
				return milestone;
			}
			case OptionKind.Service:
			{
				BuildingCountMilestone milestone = trigger.AddCondition<BuildingCountMilestone>();
				milestone.m_service = m_service;
				milestone.m_localizationKey = m_service.ToString();
				return milestone;
			}
			case OptionKind.TimeLimit:
				return trigger.AddCondition<TimeMilestone>();
			case OptionKind.Trigger:
			{
				if (index < 0 || index >= m_availableTriggers.Count)
				{
					return null;
				}
				TriggerMilestone other = m_availableTriggers[index];
				// AddCondition reports whether the trigger accepted the other trigger; when it
				// does not, nothing is returned so the row shows no condition.
				return trigger.AddCondition(other) ? other : null;
			}
			case OptionKind.GameArea:
				return trigger.AddCondition<GameAreaMilestone>();
			default:
			{
				WrapperMilestone milestone = trigger.AddCondition<WrapperMilestone>();
				if (index >= 0 && index < m_availableBuildingMilestones.Count)
				{
					milestone.m_requirePassed = m_availableBuildingMilestones[index];
				}
				return milestone;
			}
			}
		}

		public void RemoveFromTrigger(TriggerMilestone trigger, MilestoneInfo condition)
		{
			if ((object)trigger != null && (object)condition != null)
			{
				trigger.RemoveCondition(condition);
			}
		}
	}

	public ScenarioGoalPresets m_goalPresets;

	[NonSerialized]
	public Option m_timeLimitOption;

	[NonSerialized]
	public Option m_triggerOption;

	[NonSerialized]
	public Option m_gameAreaOption;

	[NonSerialized]
	public Option m_buildingsOption;

	private List<Option> m_options = new List<Option>();

	private UITemplateList<ConditionItem> m_conditionItems;

	private UIScrollablePanel m_container;

	private void Awake()
	{
		m_container = Find<UIScrollablePanel>("ScrollablePanel");
		m_conditionItems = new UITemplateList<ConditionItem>(m_container, "ConditionItem");
		// With no presets asset, no statistic options are added and the list starts with the
		// services.
		if ((object)m_goalPresets != null && m_goalPresets.m_statisticPresets != null)
		{
			foreach (ScenarioGoalPresets.StatisticPreset preset in m_goalPresets.m_statisticPresets)
			{
				m_options.Add(new Option { m_kind = OptionKind.Statistic, m_statisticsPreset = preset, m_name = Locale.Get("GOALSPANEL_STATISTIC", preset.m_name) });
			}
		}
		foreach (ItemClass.Service service in Enum.GetValues(typeof(ItemClass.Service)))
		{
			// Only services with a public service index get an option; the rest are skipped.
			if (ItemClass.GetPublicServiceIndex(service) != -1)
			{
				m_options.Add(new Option { m_kind = OptionKind.Service, m_service = service, m_name = Locale.Get("GOALSPANEL_SERVICE", service.ToString()) });
			}
		}
		// These four are kept in fields because GetAvailableOptions gates them by state and the
		// sub-lists are filled into the trigger and buildings options.
		m_timeLimitOption = new Option { m_kind = OptionKind.TimeLimit, m_name = Locale.Get("GOALSPANEL_TIMELIMIT") };
		m_triggerOption = new Option { m_kind = OptionKind.Trigger, m_name = Locale.Get("GOALSPANEL_TRIGGER") };
		m_gameAreaOption = new Option { m_kind = OptionKind.GameArea, m_name = Locale.Get("GOALSPANEL_MAPTILES") };
		m_buildingsOption = new Option { m_kind = OptionKind.Buildings, m_name = Locale.Get("GOALSPANEL_BUILDINGS") };
		m_options.Add(m_timeLimitOption);
		m_options.Add(m_triggerOption);
		m_options.Add(m_gameAreaOption);
		m_options.Add(m_buildingsOption);
	}

	protected override void OnTriggerChanged()
	{
		// The sub-lists are refreshed before the rows are assigned, so each row's dropdown sees
		// the triggers and buildings for the new trigger.
		RefreshSubLists();
		MilestoneInfo[] conditions = (currentTrigger != null) ? currentTrigger.m_conditions : null;
		if (conditions == null)
		{
			m_conditionItems.SetItemCount(0);
			return;
		}
		// One row per condition, in the trigger's order; row i shows condition i.
		ConditionItem[] items = m_conditionItems.SetItemCount(conditions.Length);
		for (int i = 0; i < items.Length; i++)
		{
			items[i].AssignExistingCondition(this, conditions[i]);
		}
		// Keeps the add-item panel as the last child so it stays below all rows.
		Find<UIPanel>("PanelAddItem").zOrder = m_container.childCount - 1;
	}

	// The triggers this one may wait for (not itself, nor ones waiting for it) and the buildings
	// that can be counted.
	private void RefreshSubLists()
	{
		m_triggerOption.m_availableTriggers.Clear();
		TriggerMilestone[] triggers = UnlockManager.exists ? UnlockManager.instance.m_scenarioTriggers : null;
		if (triggers != null && currentTrigger != null)
		{
			foreach (TriggerMilestone trigger in triggers)
			{
				if ((object)trigger != null && trigger != currentTrigger && currentTrigger.CanAddTrigger(trigger))
				{
					m_triggerOption.m_availableTriggers.Add(trigger);
				}
			}
		}
		m_buildingsOption.m_availableBuildingMilestones.Clear();
		// The building list does not depend on the trigger; it is rebuilt with the trigger list on
		// each change.
		foreach (MilestoneInfo milestone in MilestoneCollection.GetManualMilestones(ManualMilestone.Type.Create))
		{
			m_buildingsOption.m_availableBuildingMilestones.Add(milestone);
		}
	}

	public void OnAddItemClicked()
	{
		ConditionItem item = m_conditionItems.AddItem();
		item.Init(this);
		Find<UIPanel>("PanelAddItem").zOrder = m_container.childCount - 1;
		RefreshArrows();
	}

	public void DeleteItem(ConditionItem item)
	{
		// The condition is removed from the trigger before its row is dropped, while the row still
		// knows which condition it holds.
		item.DeleteSelectedCondition();
		m_conditionItems.RemoveItem(item);
		RefreshArrows();
	}

	private void RefreshArrows()
	{
		foreach (ConditionItem item in m_conditionItems.items)
		{
			item.RefreshSwitchArrows();
		}
	}

	// The option names for a row's dropdown: a time limit only once per trigger, triggers and
	// buildings only when there are any; the row's own option is always offered.
	public string[] GetAvailableOptions(Option current)
	{
		// A time limit already in the trigger hides the time-limit option from every other row,
		// while the row holding it still keeps it as its own.
		List<string> names = new List<string>();
		bool hasTimeLimit = false;
		if (currentTrigger != null && currentTrigger.m_conditions != null)
		{
			foreach (MilestoneInfo condition in currentTrigger.m_conditions)
			{
				hasTimeLimit |= condition is TimeMilestone;
			}
		}
		foreach (Option option in m_options)
		{
			bool offered = option == current;
			if (!offered)
			{
				switch (option.m_kind)
				{
				case OptionKind.TimeLimit:
					offered = !hasTimeLimit;
					break;
				case OptionKind.Trigger:
					offered = option.m_availableTriggers.Count != 0;
					break;
				case OptionKind.Buildings:
					offered = option.m_availableBuildingMilestones.Count != 0;
					break;
				default:
					offered = true;
					break;
				}
			}
			// Indices are dense over offered options; for example if the trigger option is hidden,
			// game area takes the index trigger would have had. Options not offered get -1 so
			// FindOptionWithDropdownIndex cannot match them.
			option.m_dropDownIndex = offered ? names.Count : -1;
			if (offered)
			{
				names.Add(option.m_name);
			}
		}
		return names.ToArray();
	}

	public Option GetCurrentDefaultOption()
	{
		// Passing null recomputes every m_dropDownIndex as for a new row, overwriting indices from
		// any earlier call; the first offered option in list order is returned.
		GetAvailableOptions(null);
		foreach (Option option in m_options)
		{
			if (option.m_dropDownIndex != -1)
			{
				return option;
			}
		}
		// Reached only when nothing is offered at all.
		return m_timeLimitOption;
	}

	public Option FindOptionWithDropdownIndex(int index)
	{
		foreach (Option option in m_options)
		{
			if (option.m_dropDownIndex == index)
			{
				return option;
			}
		}
		// An index no option holds falls back to the default option.
		return GetCurrentDefaultOption();
	}

	public Option FindOptionForStatisticMilestone(StatisticMilestone milestone)
	{
		foreach (Option option in m_options)
		{
			// The first statistic option whose preset matches on these three fields wins;
			// dividerIndex and targetType are not compared.
			if (option.m_kind == OptionKind.Statistic && option.m_statisticsPreset.m_value == milestone.m_value && option.m_statisticsPreset.m_divider == milestone.m_divider && option.m_statisticsPreset.m_arrayIndex == milestone.m_arrayIndex)
			{
				return option;
			}
		}
		return GetCurrentDefaultOption();
	}

	public Option FindOptionForServiceMilestone(BuildingCountMilestone milestone)
	{
		foreach (Option option in m_options)
		{
			if (option.m_kind == OptionKind.Service && option.m_service == milestone.m_service)
			{
				return option;
			}
		}
		return GetCurrentDefaultOption();
	}

	public void SwitchConditionUp(ConditionItem item)
	{
		SwapConditions(m_conditionItems.items.IndexOf(item), -1);
	}

	public void SwitchConditionDown(ConditionItem item)
	{
		SwapConditions(m_conditionItems.items.IndexOf(item), 1);
	}

	// Moves the condition one place up or down in the trigger; the rows are rebuilt in the new
	// order.
	private void SwapConditions(int index, int step)
	{
		MilestoneInfo[] conditions = (currentTrigger != null) ? currentTrigger.m_conditions : null;
		int other = index + step;
		// Moving the first row up or the last row down, or a row not in the list, does nothing;
		// for example index 0 with step -1 gives other -1 and returns.
		if (conditions == null || index < 0 || other < 0 || index >= conditions.Length || other >= conditions.Length)
		{
			return;
		}
		MilestoneInfo swap = conditions[index];
		conditions[index] = conditions[other];
		conditions[other] = swap;
		// The swap is done in the trigger's own array; the rows are then rebuilt from it rather
		// than moved.
		OnTriggerChanged();
	}

	public void GetArrowStates(ConditionItem item, out bool isFirst, out bool isLast)
	{
		int index = m_conditionItems.items.IndexOf(item);
		// A row not found in the list gets index -1 and counts as both first and last, so neither
		// arrow is offered.
		isFirst = index <= 0;
		isLast = index < 0 || index >= m_conditionItems.items.Count - 1;
	}
}
