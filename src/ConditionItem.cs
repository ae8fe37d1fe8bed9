using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System.Collections.Generic;
using UnityEngine;

public class ConditionItem : UICustomControl
{
	// When adding a new preset, look in TransportLinesOverview asset for correct value types
	public int m_minTimeLimit = 0;
	public int m_maxTimeLimit = 9999;
	public int m_defaultTimeLimit = 4;

	public int m_minMapTiles = 2;
	public int m_defaultMapTiles = 5;

	public int m_minBuildingAmount = 1;
	public int m_maxBuildingAmount = 99999;
	public int m_defaultBuildingAmount = 10;


	private ConditionList m_conditionList;

	private UIDropDown m_dropDown;
	private UIDropDown m_triggerDropDown;
	private UIDropDown m_buildingDropDown;
	private MilestoneInfo m_selectedCondition;
	private NumberField m_numberField;
	private NumberField m_buildingNumberField;
	private UILabel m_buildingAmountLabel; 

	public ConditionList.Option m_selectedOption;

	private UIPanel m_amountInfo;
	private UIPanel m_triggerInfo;
	private UIPanel m_buildingInfo;

	private UIButton m_switchUpArrow;
	private UIButton m_switchDownArrow;

	// Use this for initialization
	private void Awake()
	{
		m_dropDown = Find<UIDropDown>("Dropdown");
		m_dropDown.eventEnterFocus += OnDropDownEnterFocus;
		m_dropDown.eventSelectedIndexChanged += OnConditionIndexChanged;

		m_triggerDropDown = Find<UIDropDown>("TriggerDropdown");
		m_triggerDropDown.eventSelectedIndexChanged += OnTriggerIndexChanged;

		m_buildingDropDown = Find<UIDropDown>("BuildingDropdown");
		m_buildingDropDown.eventSelectedIndexChanged += OnBuildingIndexChanged;
		m_buildingAmountLabel = Find<UILabel>("BuildingAmountLabel");

		m_amountInfo = Find<UIPanel>("AmountInfo");
		m_triggerInfo = Find<UIPanel>("TriggerInfo");
		m_buildingInfo = Find<UIPanel>("BuildingInfo");

		// === Add NumberField ===
		m_numberField = m_amountInfo.gameObject.AddComponent<NumberField>();
		m_numberField.eventValueChanged += OnAmountValueChanged;

		m_buildingNumberField = m_buildingInfo.gameObject.AddComponent<NumberField>();
		// The building field's bounds and default are set only once here; refreshes later change
		// only its value.
		m_buildingNumberField.m_minValue = m_minBuildingAmount;
		m_buildingNumberField.m_maxValue = m_maxBuildingAmount;
		m_buildingNumberField.value = m_defaultBuildingAmount;
		m_buildingNumberField.eventValueChanged += OnBuildingAmountValueChanged;
		// =====================


		m_switchUpArrow = Find<UIButton>("ArrowSwitchUp");
		m_switchDownArrow = Find<UIButton>("ArrowSwitchDown");
	}

	public void Init(ConditionList conditionList)
	{
		m_conditionList = conditionList;

		// A new item takes the list's default option and adds its first entry to the current
		// trigger straight away. The caller therefore owns a live condition from this point on.
		m_selectedOption = m_conditionList.GetCurrentDefaultOption();

		m_selectedCondition = m_selectedOption.AddToTrigger(m_conditionList.currentTrigger, 0);

		RefreshItemsList();
		// alsoSetDefaultValue is true here because a new condition has no stored value yet.
		RefreshUIValues(alsoSetDefaultValue: true);
		RefreshSwitchArrows();
	}

	public void AssignExistingCondition(ConditionList conditionList, MilestoneInfo condition)
	{
		m_conditionList = conditionList;
		m_selectedCondition = condition;

		// Find Option that contains selectedCondition:
		StatisticMilestone statisticMilestone = m_selectedCondition as StatisticMilestone;
		TimeMilestone timeMilestone = m_selectedCondition as TimeMilestone;
		TriggerMilestone triggerMilestone = m_selectedCondition as TriggerMilestone;
		GameAreaMilestone gameAreaMilestone = m_selectedCondition as GameAreaMilestone;
		WrapperMilestone buildingMilestone = m_selectedCondition as WrapperMilestone;
		BuildingCountMilestone buildingCountMilestone = m_selectedCondition as BuildingCountMilestone;

		if (statisticMilestone != null)
		{
			m_selectedOption = m_conditionList.FindOptionForStatisticMilestone(statisticMilestone);

			// RefreshUIValues(false) sets the panel, the label and the bounds without overwriting
			// the value. The real value is read from the milestone afterwards, so this order
			// matters.
			RefreshUIValues(false);

			GetValueFromStatisticMilestone(statisticMilestone);
		}
		else if (timeMilestone != null)
		{
			m_selectedOption = m_conditionList.m_timeLimitOption;

			RefreshUIValues(false);

			m_numberField.value = timeMilestone.m_targetGameWeeks;
		}
		else if (triggerMilestone != null)
		{
			m_selectedOption = m_conditionList.m_triggerOption;

			RefreshUIValues(false);

			// set UI element selected index immediately with event disabled to avoid triggering the OnConditionIndexChanged
			m_triggerDropDown.eventSelectedIndexChanged -= OnTriggerIndexChanged;
			m_triggerDropDown.selectedIndex = GetCurrentTriggerIndex(triggerMilestone);
			m_triggerDropDown.eventSelectedIndexChanged += OnTriggerIndexChanged;
		}
		else if (gameAreaMilestone != null)
		{
			m_selectedOption = m_conditionList.m_gameAreaOption;

			RefreshUIValues(false);

			m_numberField.value = gameAreaMilestone.m_targetTiles;
		}
		else if (buildingMilestone != null)
		{
			m_selectedOption = m_conditionList.m_buildingsOption;

			RefreshUIValues(false);

			// set UI element selected index immediately with event disabled to avoid triggering the OnConditionIndexChanged
			m_buildingDropDown.eventSelectedIndexChanged -= OnBuildingIndexChanged;
			m_buildingDropDown.selectedIndex = GetCurrentBuildingIndex(buildingMilestone);
			m_buildingDropDown.eventSelectedIndexChanged += OnBuildingIndexChanged;

			// The value is set after the dropdown, while the handler is attached. Its change event
			// writes the count back into the same milestone, so the value is unchanged.
			m_buildingNumberField.value = buildingMilestone.m_targetCount;

			RefreshBuildingAmountLabel();
		}
		else if (buildingCountMilestone != null)
		{
			m_selectedOption = m_conditionList.FindOptionForServiceMilestone(buildingCountMilestone);

			RefreshUIValues(false);

			m_numberField.value = buildingCountMilestone.m_targetCount;
		}

		RefreshItemsList();
		RefreshSwitchArrows();
	}

	private int GetCurrentTriggerIndex(TriggerMilestone currentTrigger)
	{
		int index = 0;

		// This uses reference equality against the option's trigger list. It returns -1 when the
		// trigger is not in the list.
		foreach (TriggerMilestone triggerMilestone in m_selectedOption.m_availableTriggers)
		{
			if (triggerMilestone == currentTrigger)
			{
				return index;
			}
			index++;
		}

		Debug.LogError("Trigger index not found.");
		return -1;
	}

	private int GetCurrentBuildingIndex(WrapperMilestone wrapperMilestone)
	{
		int index = 0;

		foreach (MilestoneInfo milestoneInfo in m_selectedOption.m_availableBuildingMilestones)
		{
			// Buildings are matched by localized name, not by reference. The first entry with an
			// equal name wins, and -1 is returned if none matches.
			if (wrapperMilestone.m_requirePassed.GetLocalizedName() == milestoneInfo.GetLocalizedName())
			{
				return index;
			}
			index++;
		}

		Debug.LogError("Building index not found.");
		return -1;
	}

	private void DisplayInDropdown(string optionString)
	{
		string[] array = new string[] { optionString };

		// set dropdown index to a value that it will have after the dropdown has its new items assigned
		m_dropDown.eventSelectedIndexChanged -= OnConditionIndexChanged;
		m_dropDown.selectedIndex = 0;
		m_dropDown.items = array;
		m_dropDown.eventSelectedIndexChanged += OnConditionIndexChanged;
	}

	#region OnOptionSelected

	private void OnDropDownEnterFocus(UIComponent component, UIFocusEventParameter eventParam)
	{
		RefreshItemsList();
	}

	private void RefreshItemsList()
	{
		var displayList = new List<string>();

		displayList.AddRange(m_conditionList.GetAvailableOptions(m_selectedOption));

		m_dropDown.items = displayList.ToArray();

		// set dropdown index to a value that it will have after the dropdown has its new items assigned
		m_dropDown.eventSelectedIndexChanged -= OnConditionIndexChanged;
		// The handler is detached so that restoring the index does not count as a user choice,
		// which would remove and re-add the condition.
		m_dropDown.selectedIndex = m_selectedOption.m_dropDownIndex;
		m_dropDown.eventSelectedIndexChanged += OnConditionIndexChanged;
	}

	private void OnConditionIndexChanged(UIComponent comp, int index)
	{
		// First remove old condition from trigger, because index might be used twice in giant if statement below
		m_selectedOption.RemoveFromTrigger(m_conditionList.currentTrigger, m_selectedCondition);

		m_selectedOption = m_conditionList.FindOptionWithDropdownIndex(index);
		// A freshly chosen option always starts with its first entry (index 0).
		m_selectedCondition = m_selectedOption.AddToTrigger(m_conditionList.currentTrigger, 0);

		StatisticMilestone statisticMilestone = m_selectedCondition as StatisticMilestone;

		// Handle tooltip for City Value
		if (statisticMilestone != null && statisticMilestone.m_value == StatisticType.CityValue)
		{
			m_dropDown.tooltip = Locale.Get("CITYVALUETUTOOLTIP");
		}
		else
		{
			m_dropDown.tooltip = string.Empty;
			// Clearing the text alone can leave an open tooltip box showing the City Value hint,
			// so the box is hidden as well.
			m_dropDown.tooltipBox.Hide();
		}

		RefreshUIValues(alsoSetDefaultValue: true);
	}

	private void RefreshUIValues(bool alsoSetDefaultValue)
	{
		// Find Option that contains selectedCondition:
		StatisticMilestone statisticMilestone = m_selectedCondition as StatisticMilestone;
		TimeMilestone timeMilestone = m_selectedCondition as TimeMilestone;
		TriggerMilestone triggerMilestone = m_selectedCondition as TriggerMilestone;
		GameAreaMilestone gameAreaMilestone = m_selectedCondition as GameAreaMilestone;
		WrapperMilestone buildingMilestone = m_selectedCondition as WrapperMilestone;
		BuildingCountMilestone buildingCountMilestone = m_selectedCondition as BuildingCountMilestone;

		// StatisticMilestone Case
		if (statisticMilestone != null)
		{
			ShowNumberUI();

			// Get TargetType from statisticPreset 
			statisticMilestone.m_targetType = m_selectedOption.m_statisticsPreset.m_targetType;

			// This must run before CalcDefaultValue, because the default is derived from the
			// bounds set here.
			RefreshMinMaxFromPreset(m_selectedOption.m_statisticsPreset);

			int defaultValue = CalcDefaultValue();

			if (alsoSetDefaultValue)
			{
				m_numberField.value = defaultValue;
			}

			// Set arrow step
			RefreshArrowStep(defaultValue);

			// Set number unit	
			m_numberField.SetLabel(GetStatisticMilestoneUnit(statisticMilestone));
		}

		// TimeMilestone
		else if (timeMilestone != null)
		{
			ShowNumberUI();

			if (alsoSetDefaultValue)
			{
				m_numberField.value = m_defaultTimeLimit;
			}

			// The shared number field is reused by several condition types, so the bounds are set
			// again on every refresh instead of once in Awake.
			m_numberField.m_minValue = m_minTimeLimit;
			m_numberField.m_maxValue = m_maxTimeLimit;

			RefreshArrowStep(m_defaultTimeLimit);

			m_numberField.SetLabel(Locale.Get("DISASTERLIST_WEEKS"));
		}

		// TriggerMilestone
		else if (triggerMilestone != null)
		{
			ShowTriggerUI();

			var displayList = new List<string>();

			// Get TriggerOption
			foreach (TriggerMilestone t in m_selectedOption.m_availableTriggers)
			{
				displayList.Add(t.GetLocalizedName());
			}

			m_triggerDropDown.items = displayList.ToArray();

			if (alsoSetDefaultValue)
			{
				m_triggerDropDown.selectedIndex = 0;
			}
		}

		// GameAreaMilestone
		else if (gameAreaMilestone != null)
		{
			ShowNumberUI();

			if (alsoSetDefaultValue)
			{
				m_numberField.value = m_defaultMapTiles;
			}

			m_numberField.m_minValue = m_minMapTiles;
			// The upper bound follows the game area manager's maximum, not a field on this
			// component.
			m_numberField.m_maxValue = Singleton<GameAreaManager>.instance.MaxAreaCount;

			RefreshArrowStep(m_defaultMapTiles);

			m_numberField.SetLabel(Locale.Get("CONDITION_MAPTILES"));
		}

		// BuildingMilestone
		else if (buildingMilestone != null)
		{
			ShowBuildingUI();

			var displayList = new List<string>();

			// Get BuildingOption
			foreach (MilestoneInfo building in MilestoneCollection.GetManualMilestones(ManualMilestone.Type.Create))
			{
				displayList.Add(building.GetLocalizedName());
			}

			m_buildingDropDown.items = displayList.ToArray();

			if (alsoSetDefaultValue)
			{
				m_buildingDropDown.selectedIndex = 0;
				m_buildingNumberField.value = m_defaultBuildingAmount;
			}

			RefreshBuildingAmountLabel();
		}

		// Service
		else if (buildingCountMilestone != null)
		{
			ShowNumberUI();

			if (alsoSetDefaultValue)
			{
				m_numberField.value = m_defaultBuildingAmount;
			}

			m_numberField.m_minValue = m_minBuildingAmount;
			m_numberField.m_maxValue = m_maxBuildingAmount;

			RefreshArrowStep(m_defaultBuildingAmount);

			m_numberField.SetLabel(Locale.Get("GOALSPANEL_AMOUNT"));
		}
	}

	private string GetStatisticMilestoneUnit(StatisticMilestone statisticMilestone)
	{
		// Only money and electricity get a unit. Electricity is shown in MW only when the
		// statistic has no divider, matching the conversion rule.
		if (IsMoneyCondition(statisticMilestone.m_value))
		{
			return "₡";
		}
		// Put other types here as needed
		else if (statisticMilestone.m_divider == StatisticType.None && IsElectricityCondition(statisticMilestone.m_value))
		{
			return "MW";
		}
		// Default returns empty string
		return string.Empty;
	}

	private void RefreshArrowStep(int defaultValue)
	{
		// The arrow step should be one order of magnitude lower than the default value
		// Therefore we truncate it by one, making the assumption that the default value
		// is about half way on the slider

		// Get string and length of default value
		string valueString = defaultValue.ToString();
		// The minus sign counts as a place, so -50 gives 2 places and a step of 50.
		int numPlaces = valueString.Length - 1;

		// Calc arrow step
		int newStep = (int)Mathf.Round(0.5f * Mathf.Pow(10f, (float)numPlaces));
		if (newStep < 1)
		{
			newStep = 1; // Just to be safe from divide by 0 errors
		}
		m_numberField.m_arrowStep = newStep;
	}

	private void ShowTriggerUI()
	{
		m_amountInfo.isVisible = false;
		m_triggerInfo.isVisible = true;
		m_buildingInfo.isVisible = false;
	}

	private void ShowNumberUI()
	{
		m_amountInfo.isVisible = true;
		m_triggerInfo.isVisible = false;
		m_buildingInfo.isVisible = false;
	}

	private void ShowBuildingUI()
	{
		m_amountInfo.isVisible = false;
		m_triggerInfo.isVisible = false;
		m_buildingInfo.isVisible = true;
	}

	private void OnAmountValueChanged(int value)
	{
		StatisticMilestone statisticMilestone = m_selectedCondition as StatisticMilestone;
		TimeMilestone timeMilestone = m_selectedCondition as TimeMilestone;
		GameAreaMilestone gameAreaMilestone = m_selectedCondition as GameAreaMilestone;
		BuildingCountMilestone buildingCountMilestone = m_selectedCondition as BuildingCountMilestone;

		if (statisticMilestone != null)
		{
			SetValueToStatisticMilestone(statisticMilestone, value);
		}
		else if (timeMilestone != null)
		{
			timeMilestone.m_targetGameWeeks = value;
		}
		else if (gameAreaMilestone != null)
		{
			gameAreaMilestone.m_targetTiles = value;
		}
		else if (buildingCountMilestone != null)
		{
			buildingCountMilestone.m_targetCount = value;
		}
	}

	private void OnBuildingAmountValueChanged(int value)
	{
		WrapperMilestone wrapperMilestone = m_selectedCondition as WrapperMilestone;
		wrapperMilestone.m_targetCount = value;

		RefreshBuildingAmountLabel();
	}

	private void RefreshBuildingAmountLabel()
	{
		WrapperMilestone wrapperMilestone = m_selectedCondition as WrapperMilestone;

		// Change the label to segments if we're dealing with a road
		string textKey = "GOALSPANEL_AMOUNT"; // default value

		// Only manual milestones whose prefab is a NetInfo count segments. All other buildings
		// keep the plain amount label.
		ManualMilestone manualMilestone = wrapperMilestone.m_requirePassed as ManualMilestone;
		if (manualMilestone != null)
		{
			NetInfo roadInfo = manualMilestone.m_prefab as NetInfo;
			if (roadInfo != null)
			{
				textKey = "GOALSPANEL_SEGMENTS";
			}
		}

		m_buildingAmountLabel.text = Locale.Get(textKey);
	}

	private void OnBuildingIndexChanged(UIComponent comp, int index)
	{
		// A building change replaces the milestone instead of editing it. The new milestone starts
		// with its own count, so the count from the field is written back into it.
		DeleteSelectedCondition();
		m_selectedCondition = m_selectedOption.AddToTrigger(m_conditionList.currentTrigger, index);
		OnBuildingAmountValueChanged(m_buildingNumberField.value);
	}

	private void OnTriggerIndexChanged(UIComponent comp, int index)
	{
		DeleteSelectedCondition();
		// A trigger change swaps the milestone for the one at the chosen index in the option's
		// list.
		m_selectedCondition = m_selectedOption.AddToTrigger(m_conditionList.currentTrigger, index);
	}

	private void RefreshMinMaxFromPreset(ScenarioGoalPresets.StatisticPreset preset)
	{
		// This method sets the minimum and maximum values that the number field can be set to.
		// The code assumes that there are only four kind of targetTypes: the two floats 
		// and the two ints, as can be seen in the GetValueFromStatisticMilestone() method.

		switch (preset.m_targetType)
		{
			case StatisticMilestone.TargetType.LatestFloat_Greater:
			case StatisticMilestone.TargetType.LatestFloat_Less:
				// Float targets are held in the field as hundredths so it can stay integer, e.g. a
				// preset float of 0.35 becomes 35.
				m_numberField.m_minValue = (int)(m_selectedOption.m_statisticsPreset.m_minLatestFloat * 100f);
				m_numberField.m_maxValue = (int)(m_selectedOption.m_statisticsPreset.m_maxLatestFloat * 100f);
				break;

			case StatisticMilestone.TargetType.TotalFloat_Greater:
				m_numberField.m_minValue = (int)(m_selectedOption.m_statisticsPreset.m_minTotalFloat * 100f);
				m_numberField.m_maxValue = (int)(m_selectedOption.m_statisticsPreset.m_maxTotalFloat * 100f);
				break;

			case StatisticMilestone.TargetType.TotalInt_Greater:
				m_numberField.m_minValue = m_selectedOption.m_statisticsPreset.m_minTotalInt;
				m_numberField.m_maxValue = m_selectedOption.m_statisticsPreset.m_maxTotalInt;
				break;

			case StatisticMilestone.TargetType.LatestInt_Greater:
			case StatisticMilestone.TargetType.LatestInt_Less:
				m_numberField.m_minValue = m_selectedOption.m_statisticsPreset.m_minLatestInt;
				m_numberField.m_maxValue = m_selectedOption.m_statisticsPreset.m_maxLatestInt;
				break;

			default:
				Debug.LogError("Could not resolve target type " + preset.m_targetType + " for getting min an max values");
				break;
		}

		// Most money conditions are in the hundreds, therfore we want them to be in the hundreds place of NumberField
		if (IsMoneyCondition(preset.m_value))
		{
			m_numberField.m_minValue = m_numberField.m_minValue / 100;
			m_numberField.m_maxValue = m_numberField.m_maxValue / 100;
		}

		// Electricity conditions are in the 60 (keeps increasing with game) e.g. 84000 are 2829MW
		// Therefore we translate this value back to "2829"
		if (preset.m_divider == StatisticType.None && IsElectricityCondition(preset.m_value))
		{
			// X MW * 125 % 6 * 3600 Wh / 2 base = Y MW
			// OR Y * 2 / 125 = X
			m_numberField.m_minValue = m_numberField.m_minValue * 2 / 125;
			m_numberField.m_maxValue = m_numberField.m_maxValue * 2 / 125;
		}
	}

	private int CalcDefaultValue()
	{
		// This method takes the Mathf.Round value of 75% of the range of values that can be assigned
		// through the arrow buttons. This will create a round number that can hopefully be hit in 
		// just a few clicks by the player

		return Mathf.RoundToInt(m_numberField.m_minValue + ((m_numberField.m_maxValue - m_numberField.m_minValue) * 0.75f));
	}

	private void GetValueFromStatisticMilestone(StatisticMilestone statisticMilestone)
	{
		switch (statisticMilestone.m_targetType)
		{
			case StatisticMilestone.TargetType.LatestFloat_Greater:
			case StatisticMilestone.TargetType.LatestFloat_Less:
				m_numberField.m_minValue = (int)(m_selectedOption.m_statisticsPreset.m_minLatestFloat * 100f);
				m_numberField.m_maxValue = (int)(m_selectedOption.m_statisticsPreset.m_maxLatestFloat * 100f);
				// The stored float is truncated, not rounded, when scaled to hundredths, so 0.357
				// shows as 35.
				m_numberField.value = (int)(statisticMilestone.m_targetLatestFloat * 100f);
				break;

			case StatisticMilestone.TargetType.TotalFloat_Greater:
				m_numberField.m_minValue = (int)(m_selectedOption.m_statisticsPreset.m_minTotalFloat * 100f);
				m_numberField.m_maxValue = (int)(m_selectedOption.m_statisticsPreset.m_maxTotalFloat * 100f);
				m_numberField.value = (int)(statisticMilestone.m_targetTotalFloat * 100f);
				break;

			case StatisticMilestone.TargetType.TotalInt_Greater:
				m_numberField.m_minValue = m_selectedOption.m_statisticsPreset.m_minTotalInt;
				m_numberField.m_maxValue = m_selectedOption.m_statisticsPreset.m_maxTotalInt;
				m_numberField.value = statisticMilestone.m_targetTotalInt;
				break;

			case StatisticMilestone.TargetType.LatestInt_Greater:
			case StatisticMilestone.TargetType.LatestInt_Less:
				m_numberField.m_minValue = m_selectedOption.m_statisticsPreset.m_minLatestInt;
				m_numberField.m_maxValue = m_selectedOption.m_statisticsPreset.m_maxLatestInt;
				m_numberField.value = statisticMilestone.m_targetLatestInt;
				break;

			default:
				Debug.LogError("Could not resolve target type " + statisticMilestone.m_targetType + " for getting value");
				break;
		}

		// Most money conditions are in the hundreds, therfore we want them to be in the hundreds place of NumberField
		if (IsMoneyCondition(statisticMilestone.m_value))
		{
			m_numberField.m_minValue = m_numberField.m_minValue / 100;
			m_numberField.m_maxValue = m_numberField.m_maxValue / 100;
			// The integer division drops any remainder below one hundred, e.g. 12345 shows as 123.
			m_numberField.value = m_numberField.value / 100;
		}

		// Electricity conditions are in the 60 (keeps increasing with game) e.g. 84000 are 2829MW
		// Therefore we translate this value back to "2829"
		if (statisticMilestone.m_divider == StatisticType.None && IsElectricityCondition(statisticMilestone.m_value))
		{
			// X MW * 125 % 6 * 3600 Wh / 2 base = Y MW
			// OR Y * 2 / 125 = X
			m_numberField.m_minValue = m_numberField.m_minValue * 2 / 125;
			m_numberField.m_maxValue = m_numberField.m_maxValue * 2 / 125;
			// The integer division truncates, e.g. 84000 * 2 / 125 = 1344.
			m_numberField.value = m_numberField.value * 2 / 125;
		}
	}

	private void SetValueToStatisticMilestone(StatisticMilestone statisticMilestone, int value)
	{
		// The field shows money in hundreds, so the entered value is scaled back up before it is
		// stored, e.g. 500 in the field is stored as 50000. The money and electricity types do not
		// overlap, so at most one of these two scalings applies.
		if (IsMoneyCondition(statisticMilestone.m_value))
		{
			value = value * 100;
		}
		// Electricity conditions are shown in MW, so we translate the value back to the game's unit
		if (statisticMilestone.m_divider == StatisticType.None && IsElectricityCondition(statisticMilestone.m_value))
		{
			// X MW * 125 % 6 * 3600 Wh / 2 base = Y MW
			// OR Y * 2 / 125 = X
			value = (value * 125 + 1) / 2;
		}

		switch (statisticMilestone.m_targetType)
		{
			case StatisticMilestone.TargetType.LatestFloat_Greater:
			case StatisticMilestone.TargetType.LatestFloat_Less:
				// Undo the x100 scaling used for float targets, e.g. 35 is stored as 0.35.
				statisticMilestone.m_targetLatestFloat = (float)value / 100f;
				break;

			case StatisticMilestone.TargetType.TotalFloat_Greater:
				statisticMilestone.m_targetTotalFloat = (float)value / 100f;
				break;

			case StatisticMilestone.TargetType.TotalInt_Greater:
				statisticMilestone.m_targetTotalInt = value;
				break;

			case StatisticMilestone.TargetType.LatestInt_Greater:
			case StatisticMilestone.TargetType.LatestInt_Less:
				statisticMilestone.m_targetLatestInt = value;
				break;

			default:
				Debug.LogError("Could not resolve target type " + statisticMilestone.m_targetType + " for setting value");
				break;
		}
	}

	private bool IsMoneyCondition(StatisticType statistictype)
	{
		return statistictype == StatisticType.PlayerMoney
			|| statistictype == StatisticType.PlayerDebt
			|| statistictype == StatisticType.CityValue
			|| statistictype == StatisticType.ServiceExpenses
			|| statistictype == StatisticType.ServiceIncome;
	}

	private bool IsElectricityCondition(StatisticType statistictype)
	{
		return statistictype == StatisticType.ElectricityCapacity
			|| statistictype == StatisticType.RenewableElectricity
			|| statistictype == StatisticType.PollutingElectricity
			;
	}

	#endregion

	#region OnDeleteButtonClicked

	public void OnDeleteButtonPressed()
	{
		// The ConditionList will call DeleteSelectedCondition and then remove this Item
		m_conditionList.DeleteItem(this);
	}

	public void DeleteSelectedCondition()
	{
		// The condition is only removed from the trigger. The ConditionList is responsible for
		// removing this item.
		m_selectedOption.RemoveFromTrigger(m_conditionList.currentTrigger, m_selectedCondition);
	}

	#endregion

	#region SwitchPosition
	public void OnArrowSwitchUp()
	{
		m_conditionList.SwitchConditionUp(this);
	}

	public void OnArrowSwitchDown()
	{
		m_conditionList.SwitchConditionDown(this);
	}

	public void RefreshSwitchArrows()
	{
		bool isFirst;
		bool isLast;
		// A single item counts as both first and last, so both arrows are disabled.
		m_conditionList.GetArrowStates(this, out isFirst, out isLast);

		m_switchUpArrow.isEnabled = !isFirst;
		m_switchDownArrow.isEnabled = !isLast;
	}
	#endregion
}
