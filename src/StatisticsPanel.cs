/*
 * Builds the statistics chart panel, a list row for one asset inside a district style, and helpers
 * that save, rename and list district style packages. The panel maps each checkbox's user-data
 * name to one or more game statistics. It combines them into one series, resamples that series
 * onto the time range of the money statistic, and adds it to the graph as a named, colored curve;
 * unchecking removes the curve by the same key. The row shows a referenced asset's name and a
 * workshop view button, and its remove button rewrites the owning style through
 * StylesHelper.SaveStyle and then re-expands the style's sub-assets. StylesHelper writes each
 * style as a package file in a Styles folder under the addons path, choosing a numbered name when
 * a unique file is requested.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using UnityEngine;

public class StatisticsPanel : MenuPanel
{
	/// <summary>
	/// Found in Awake and cleared whenever the panel is shown or hidden; every curve is added to
	/// and removed from this graph by its stringUserData key.
	/// </summary>
	private UIGraph m_Graph;

	public float CheckboxSpacing = 50f;

	/// <summary>
	/// Indexed by position in two places: Awake colors label i with entry i, and OnCheckboxChanged
	/// uses its colorIndex (0 to 24). Both need these 25 slots to follow the order of
	/// StatisticsNames.
	/// </summary>
	public Color32[] StatisticsColors = new Color32[25];

	/// <summary>
	/// Each entry plus "Checkbox" must name a child checkbox, because Awake and OnVisibilityChanged
	/// call Find with that name and use the result without a null check. Reordering this array
	/// shifts which color each label gets in Awake.
	/// </summary>
	private string[] StatisticsNames = new string[]
	{
		"Treasury",
		"Budget",
		"Value",
		"Taxation",
		"Population",
		"Moving",
		"Birth",
		"Death",
		"Employment",
		"Jobs",
		"Education",
		"Students",
		"Tourist",
		"TouristIncome",
		"Happiness",
		"Residential",
		"Commercial",
		"Industry",
		"Office",
		"Prisoners",
		"Cyclists",
		"Disasters",
		"Casualties",
		"Collapsed",
		"DestroyedRoads"
	};

	/// <summary>
	/// Unchecks every listed checkbox, attaches the shared handler and colors its OnOff label. It
	/// then clears the graph and checks Population. m_Graph is assigned before that check because
	/// the handler, already attached, writes to the graph.
	/// </summary>
	protected override void Awake()
	{
		string[] statisticsNames = this.StatisticsNames;
		for (int i = 0; i < statisticsNames.Length; i++)
		{
			UICheckBox checkBox = base.Find<UICheckBox>(statisticsNames[i] + "Checkbox");
			checkBox.isChecked = false;
			checkBox.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnCheckboxChanged);
			UILabel label = checkBox.Find("OnOff") as UILabel;
			label.textColor = this.StatisticsColors[i];
		}
		this.m_Graph = base.Find<UIGraph>("StatisticsGraph");
		this.m_Graph.Clear();
		UICheckBox populationCheckBox = base.Find<UICheckBox>("PopulationCheckbox");
		populationCheckBox.isChecked = true;
		// Checkboxes for statistics that need downloadable content the user doesn't own are
		// hidden, not removed. They keep their handler, and OnVisibilityChanged still reads them.
		if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC))
		{
			UICheckBox cyclistsCheckBox = base.Find<UICheckBox>("CyclistsCheckbox");
			cyclistsCheckBox.isVisible = false;
		}
		if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
		{
			UICheckBox disastersCheckBox = base.Find<UICheckBox>("DisastersCheckbox");
			UICheckBox casualtiesCheckBox = base.Find<UICheckBox>("CasualtiesCheckbox");
			UICheckBox collapsedCheckBox = base.Find<UICheckBox>("CollapsedCheckbox");
			UICheckBox destroyedRoadsCheckBox = base.Find<UICheckBox>("DestroyedRoadsCheckbox");
			disastersCheckBox.isVisible = false;
			casualtiesCheckBox.isVisible = false;
			collapsedCheckBox.isVisible = false;
			destroyedRoadsCheckBox.isVisible = false;
		}
	}

	/// <summary>
	/// When the panel is shown, the graph is cleared and rebuilt by replaying the handler with true
	/// for each checked box, so curves are rebuilt from the current statistics. When hidden, the
	/// graph is only cleared, and the checkbox states carry over to the next showing.
	/// </summary>
	private void OnVisibilityChanged(UIComponent comp, bool visible)
	{
		if (visible)
		{
			base.component.Focus();
			this.m_Graph.Clear();
			string[] statisticsNames = this.StatisticsNames;
			for (int i = 0; i < statisticsNames.Length; i++)
			{
				UICheckBox checkBox = base.Find<UICheckBox>(statisticsNames[i] + "Checkbox");
				if (checkBox.isChecked)
				{
					this.OnCheckboxChanged(checkBox, true);
				}
			}
		}
		else
		{
			this.m_Graph.Clear();
		}
	}

	/// <summary>
	/// Escape closes the panel only if no earlier handler has used the key. Marking it used keeps
	/// later handlers from acting on the same press.
	/// </summary>
	public void OnKeyDown(UIComponent comp, UIKeyEventParameter p)
	{
		if (!p.used && p.keycode == KeyCode.Escape)
		{
			base.OnClosed();
			p.Use();
		}
	}

	/// <summary>
	/// stringUserData selects the statistic and is also the curve key, so it must match the strings
	/// tested below. The OnOff label's localeID becomes the curve's display name, or empty when the
	/// label is absent.
	/// </summary>
	private void OnCheckboxChanged(UIComponent comp, bool check)
	{
		string stringUserData = comp.stringUserData;
		UILabel component = comp.Find("OnOff") as UILabel;
		string name;
		if (component != null)
		{
			name = component.localeID;
		}
		else
		{
			name = string.Empty;
		}
		// Unchecking removes the curve by the same key that AddCurve used when it was checked.
		if (!check)
		{
			this.m_Graph.RemoveCurve(stringUserData);
			return;
		}
		// Every sample buffer in this method holds 256 doubles, and each GetValues call reports
		// how many of them it filled.
		double[] values = new double[256];
		int count = 0;
		int valueCount = 0;
		// These defaults remain only if the money statistic is missing. count then stays 0, so any
		// curve added has no points.
		DateTime startTime = new DateTime(2015, 1, 1);
		DateTime endTime = new DateTime(2015, 1, 2);
		DateTime valueStartTime = new DateTime(2015, 1, 1);
		DateTime valueEndTime = new DateTime(2015, 1, 2);
		int colorIndex = 0;
		// Only Happiness replaces this with a fixed 100; every other series passes negative
		// infinity to AddCurve.
		float maxValue = float.NegativeInfinity;
		// The money statistic fixes the reference timeline (count, startTime, endTime) that every
		// series is resampled onto and that the graph's time range is set to. The samples it
		// writes into values are overwritten by whichever series is selected below.
		StatisticBase reference = Singleton<StatisticsManager>.instance.Get(StatisticType.PlayerMoney);
		if (reference != null)
		{
			reference.GetValues(values, out count, out startTime, out endTime);
		}
		if (stringUserData.Equals("Treasury"))
		{
			colorIndex = 0;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.PlayerMoney);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
				for (int i = 0; i < valueCount; i++)
				{
					// Treasury, Budget, Value, Taxation and TouristIncome all scale their samples
					// by 0.01 before graphing.
					values[i] *= 0.01;
				}
			}
		}
		else if (stringUserData.Equals("Budget"))
		{
			colorIndex = 1;
			StatisticBase expenses = Singleton<StatisticsManager>.instance.Get(StatisticType.ServiceExpenses);
			if (expenses != null)
			{
				// Twelve sub-statistics, indexes 8 through 19, are summed. The sum is built only
				// if all twelve exist; otherwise valueCount stays 0 and no curve is added.
				StatisticBase expense1 = expenses.Get(8);
				StatisticBase expense2 = expenses.Get(9);
				StatisticBase expense3 = expenses.Get(10);
				StatisticBase expense4 = expenses.Get(11);
				StatisticBase expense5 = expenses.Get(12);
				StatisticBase expense6 = expenses.Get(13);
				StatisticBase expense7 = expenses.Get(14);
				StatisticBase expense8 = expenses.Get(15);
				StatisticBase expense9 = expenses.Get(16);
				StatisticBase expense10 = expenses.Get(17);
				StatisticBase expense11 = expenses.Get(18);
				StatisticBase expense12 = expenses.Get(19);
				if (expense1 != null && expense2 != null && expense3 != null && expense4 != null && expense5 != null && expense6 != null && expense7 != null && expense8 != null && expense9 != null && expense10 != null && expense11 != null && expense12 != null)
				{
					double[] buffer = new double[256];
					expense1.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
					int bufferCount;
					expense2.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					// ScaleBuffers shrinks whichever buffer is longer to the shorter length, so
					// the element-wise add pairs samples at matching relative positions. Each step
					// can lower valueCount, so the final sum has the length of the shortest
					// sub-statistic.
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense3.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense4.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense5.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense6.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense7.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense8.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense9.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense10.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense11.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					expense12.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					for (int i = 0; i < valueCount; i++)
					{
						values[i] *= 0.01;
					}
				}
			}
		}
		else if (stringUserData.Equals("Value"))
		{
			colorIndex = 2;
			StatisticBase money = Singleton<StatisticsManager>.instance.Get(StatisticType.PlayerMoney);
			StatisticBase debt = Singleton<StatisticsManager>.instance.Get(StatisticType.PlayerDebt);
			StatisticBase cityValue = Singleton<StatisticsManager>.instance.Get(StatisticType.CityValue);
			// Value is money minus debt plus city value, with each pair aligned by ScaleBuffers
			// before it is combined. Example: samples of 500, 200 and 1000 give 1300, then 13
			// after scaling by 0.01.
			if (money != null && debt != null && cityValue != null)
			{
				double[] buffer = new double[256];
				money.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
				int bufferCount;
				debt.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
				StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
				for (int i = 0; i < valueCount; i++)
				{
					values[i] -= buffer[i];
				}
				cityValue.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
				StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
				for (int i = 0; i < valueCount; i++)
				{
					values[i] += buffer[i];
				}
				for (int i = 0; i < valueCount; i++)
				{
					values[i] *= 0.01;
				}
			}
		}
		else if (stringUserData.Equals("Taxation"))
		{
			colorIndex = 3;
			StatisticBase income = Singleton<StatisticsManager>.instance.Get(StatisticType.ServiceIncome);
			if (income != null)
			{
				// Taxation sums sub-statistics 0, 1, 2 and 7 of service income, aligned one at a
				// time the same way as Budget.
				StatisticBase tax1 = income.Get(0);
				StatisticBase tax2 = income.Get(1);
				StatisticBase tax3 = income.Get(2);
				StatisticBase tax4 = income.Get(7);
				if (tax1 != null && tax2 != null && tax3 != null && tax4 != null)
				{
					double[] buffer = new double[256];
					tax1.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
					int bufferCount;
					tax2.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					tax3.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					tax4.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
					StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
					for (int i = 0; i < valueCount; i++)
					{
						values[i] += buffer[i];
					}
					for (int i = 0; i < valueCount; i++)
					{
						values[i] *= 0.01;
					}
				}
			}
		}
		else if (stringUserData.Equals("Population"))
		{
			colorIndex = 4;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.EducatedCount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Moving"))
		{
			colorIndex = 5;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.MoveRate);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Birth"))
		{
			colorIndex = 6;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.BirthRate);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Death"))
		{
			colorIndex = 7;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.DeathRate);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Employment"))
		{
			colorIndex = 8;
			StatisticBase unemployed = Singleton<StatisticsManager>.instance.Get(StatisticType.Unemployed);
			StatisticBase eligibleWorkers = Singleton<StatisticsManager>.instance.Get(StatisticType.EligibleWorkers);
			if (unemployed != null && eligibleWorkers != null)
			{
				double[] buffer = new double[256];
				unemployed.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
				int bufferCount;
				eligibleWorkers.GetValues(buffer, out bufferCount, out valueStartTime, out valueEndTime);
				// Employment is (1 - unemployed / eligible) * 100, clamped to 0..100, and set to 0
				// when there are no eligible workers. Example: 50 unemployed of 1000 eligible
				// gives 95.
				StatisticsPanel.ScaleBuffers(values, buffer, ref valueCount, ref bufferCount);
				for (int i = 0; i < valueCount; i++)
				{
					double eligible = buffer[i];
					if (eligible != 0.0)
					{
						double employment = (1.0 - values[i] / buffer[i]) * 100.0;
						if (employment < 0.0)
						{
							values[i] = 0.0;
						}
						else if (employment > 100.0)
						{
							values[i] = 100.0;
						}
						else
						{
							values[i] = employment;
						}
					}
					else
					{
						values[i] = 0.0;
					}
				}
			}
		}
		else if (stringUserData.Equals("Jobs"))
		{
			colorIndex = 9;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.WorkplaceCount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Education"))
		{
			colorIndex = 10;
			StatisticBase educated = Singleton<StatisticsManager>.instance.Get(StatisticType.EducatedCount);
			if (educated != null)
			{
				// Education graphs the average level across the four sub-statistics: (L1 + 2*L2 +
				// 3*L3) / (L0 + L1 + L2 + L3), or 0 when all are zero. Example: counts 10, 20, 30,
				// 40 give (20 + 60 + 120) / 100 = 2.0.
				StatisticBase level0 = educated.Get(0);
				StatisticBase level1 = educated.Get(1);
				StatisticBase level2 = educated.Get(2);
				StatisticBase level3 = educated.Get(3);
				if (level0 != null && level1 != null && level2 != null && level3 != null)
				{
					double[] level1Values = new double[256];
					double[] level2Values = new double[256];
					double[] level3Values = new double[256];
					level0.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
					int level1Count;
					level1.GetValues(level1Values, out level1Count, out valueStartTime, out valueEndTime);
					int level2Count;
					level2.GetValues(level2Values, out level2Count, out valueStartTime, out valueEndTime);
					int level3Count;
					level3.GetValues(level3Values, out level3Count, out valueStartTime, out valueEndTime);
					// These pairwise calls reduce the four counts before the loop reads all four
					// buffers at the same index up to valueCount.
					StatisticsPanel.ScaleBuffers(values, level1Values, ref valueCount, ref level1Count);
					StatisticsPanel.ScaleBuffers(level2Values, level3Values, ref level2Count, ref level3Count);
					StatisticsPanel.ScaleBuffers(values, level2Values, ref valueCount, ref level2Count);
					StatisticsPanel.ScaleBuffers(level1Values, level3Values, ref level1Count, ref level3Count);
					for (int i = 0; i < valueCount; i++)
					{
						double weighted = level1Values[i] + level2Values[i] * 2.0 + level3Values[i] * 3.0;
						double total = values[i] + level1Values[i] + level2Values[i] + level3Values[i];
						if (total != 0.0)
						{
							values[i] = weighted / total;
						}
						else
						{
							values[i] = 0.0;
						}
					}
				}
			}
		}
		else if (stringUserData.Equals("Students"))
		{
			colorIndex = 11;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.StudentCount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Tourist"))
		{
			colorIndex = 12;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.TouristVisits);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("TouristIncome"))
		{
			colorIndex = 13;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.ServiceIncome).Get(6);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
				for (int i = 0; i < valueCount; i++)
				{
					values[i] *= 0.01;
				}
			}
		}
		else if (stringUserData.Equals("Happiness"))
		{
			colorIndex = 14;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.CityHappiness);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
			maxValue = 100f;
		}
		else if (stringUserData.Equals("Residential"))
		{
			colorIndex = 15;
			// Residential, Commercial, Industry and Office read sub-statistics 0 through 3 of the
			// building-area statistic.
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.BuildingArea).Get(0);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Commercial"))
		{
			colorIndex = 16;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.BuildingArea).Get(1);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Industry"))
		{
			colorIndex = 17;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.BuildingArea).Get(2);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Office"))
		{
			colorIndex = 18;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.BuildingArea).Get(3);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Prisoners"))
		{
			colorIndex = 19;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.PrisonerAmount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Cyclists"))
		{
			colorIndex = 20;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.CyclistAmount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Disasters"))
		{
			colorIndex = 21;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.DisasterCount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
				for (int i = 0; i < valueCount; i++)
				{
					// Disasters and Collapsed divide their samples by 256 before graphing.
					values[i] /= 256.0;
				}
			}
		}
		else if (stringUserData.Equals("Casualties"))
		{
			colorIndex = 22;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.CasualtyCount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		else if (stringUserData.Equals("Collapsed"))
		{
			colorIndex = 23;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.CollapsedCount);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
				for (int i = 0; i < valueCount; i++)
				{
					values[i] /= 256.0;
				}
			}
		}
		else if (stringUserData.Equals("DestroyedRoads"))
		{
			colorIndex = 24;
			StatisticBase statistic = Singleton<StatisticsManager>.instance.Get(StatisticType.DestroyedLength);
			if (statistic != null)
			{
				statistic.GetValues(values, out valueCount, out valueStartTime, out valueEndTime);
			}
		}
		// A valueCount of 0 means the statistic was missing or empty. No curve is added, so a
		// checked box can show nothing.
		if (valueCount != 0)
		{
			Color32 color = this.StatisticsColors[colorIndex];
			// The curve always has the reference timeline's count of points, whatever the length
			// of the selected series.
			float[] curve = new float[count];
			// When the series shares the reference's time range and length, its samples are copied
			// directly.
			if (startTime == valueStartTime && endTime == valueEndTime && valueCount == count)
			{
				for (int i = 0; i < count; i++)
				{
					curve[i] = (float)values[i];
				}
			}
			else
			{
				// Otherwise each reference point maps to a position in the series. Spans are in
				// ticks, floored at 1 so the divisions below never divide by zero. offset is where
				// the reference start falls in the series range, as a fraction, and ratio scales
				// reference time into series time.
				float span = Mathf.Max(1f, (float)(endTime.Ticks - startTime.Ticks));
				float valueSpan = Mathf.Max(1f, (float)(valueEndTime.Ticks - valueStartTime.Ticks));
				float offset = (float)(startTime.Ticks - valueStartTime.Ticks) / valueSpan;
				float ratio = span / valueSpan;
				for (int i = 0; i < count; i++)
				{
					// Example: equal ranges (ratio 1, offset 0), count 100, valueCount 50: i = 10
					// gives position 5, so the point takes values[5]. If the reference starts
					// halfway through the series range, offset is 0.5, and i = 0 already maps to
					// position 25.
					float position = ((float)i / (float)count * ratio + offset) * (float)valueCount;
					int index = Mathf.FloorToInt(position);
					// Points before the series start read as 0, and points at or past its last
					// sample hold the last value. Only points strictly between two samples are
					// interpolated linearly.
					if (index < 0)
					{
						curve[i] = 0f;
					}
					else if (index >= valueCount - 1)
					{
						curve[i] = (float)values[valueCount - 1];
					}
					else
					{
						float fraction = Mathf.Clamp01(position - (float)index);
						double from = values[index];
						double to = values[index + 1];
						curve[i] = (float)(from + (to - from) * (double)fraction);
					}
				}
			}
			// The graph keeps a single time range, taken from the reference timeline, so each
			// added curve sets the same range.
			this.m_Graph.StartTime = startTime;
			this.m_Graph.EndTime = endTime;
			this.m_Graph.AddCurve(stringUserData, name, curve, 1f, color, maxValue);
		}
	}

	/// <summary>
	/// Brings two sample buffers to a common length by resampling the longer one in place with
	/// linear interpolation, then sets both counts to the minimum. If either count is 0, nothing is
	/// resampled and both counts become 0.
	/// </summary>
	private static void ScaleBuffers(double[] buffer1, double[] buffer2, ref int count1, ref int count2)
	{
		int count = Mathf.Min(count1, count2);
		if (count != 0)
		{
			if (count != count1)
			{
				float target = (float)count;
				float source = (float)count1;
				// Writing in place is possible because position = i * source / target is at least
				// i when source exceeds target, so each read index is at or beyond the slot being
				// written. Example: count1 8 shrunk to 4: i = 1 reads index 2, i = 3 reads index
				// 6.
				for (int i = 0; i < count; i++)
				{
					float position = (float)i * source / target;
					int index = Mathf.FloorToInt(position);
					float fraction = Mathf.Clamp01(position - (float)index);
					// At the last source sample there is no index + 1, so the value is held rather
					// than interpolated.
					if (index == count1 - 1)
					{
						buffer1[i] = buffer1[index];
					}
					else
					{
						double from = buffer1[index];
						double to = buffer1[index + 1];
						buffer1[i] = from + (to - from) * (double)fraction;
					}
				}
			}
			if (count != count2)
			{
				float target = (float)count;
				float source = (float)count2;
				for (int j = 0; j < count; j++)
				{
					float position = (float)j * source / target;
					int index = Mathf.FloorToInt(position);
					float fraction = Mathf.Clamp01(position - (float)index);
					if (index == count2 - 1)
					{
						buffer2[j] = buffer2[index];
					}
					else
					{
						double from = buffer2[index];
						double to = buffer2[index + 1];
						buffer2[j] = from + (to - from) * (double)fraction;
					}
				}
			}
		}
		count1 = count;
		count2 = count;
	}
}

public class StyleAssetEntry : UICustomControl
{
	private UIButton m_ViewButton;

	private UIButton m_RemoveButton;

	private UITextureSprite m_Image;

	private UILabel m_NameLabel;

	/// <summary>
	/// The full reference string as stored in the style's asset list. OnRemoveSubAsset matches
	/// entries against it, while the label shows only the text after its last dot.
	/// </summary>
	private string m_NameInMeta;

	private Package.Asset m_Asset;

	private PublishedFileId m_PublishedFileId = PublishedFileId.invalid;

	public virtual Package.Asset asset
	{
		get
		{
			return this.m_Asset;
		}
		set
		{
			this.m_Asset = value;
		}
	}

	/// <summary>
	/// The getter returns the label text, so it can include the MISSING or invalid markup rather
	/// than the stored reference.
	/// </summary>
	public string entryName
	{
		get
		{
			return this.m_NameLabel.text;
		}
		set
		{
			this.m_NameInMeta = value;
			// A reference without a dot is shown as invalid. Otherwise the label shows the text
			// after the last dot, for example "123.Shop" becomes "Shop", with a red MISSING prefix
			// when PackageManager can't find an asset by the full reference.
			int dotIndex = this.m_NameInMeta.LastIndexOf(".");
			if (dotIndex != -1)
			{
				if (PackageManager.FindAssetByName(value) == null)
				{
					this.m_NameLabel.text = "<color #FF3232>MISSING - </color>" + this.m_NameInMeta.Substring(dotIndex + 1);
				}
				else
				{
					this.m_NameLabel.text = this.m_NameInMeta.Substring(dotIndex + 1);
				}
			}
			else
			{
				this.m_NameLabel.text = "<color #FF3232>Invalid asset reference</color>";
			}
		}
	}

	public Texture image
	{
		get
		{
			return this.m_Image.texture;
		}
		set
		{
			this.m_Image.texture = value;
		}
	}

	public PublishedFileId publishedFileId
	{
		get
		{
			return this.m_PublishedFileId;
		}
		set
		{
			// The view button is shown and enabled only for a valid published id. If Awake nulled
			// the button because there is no workshop, the id is still stored but nothing is
			// shown.
			this.m_PublishedFileId = value;
			if (this.m_ViewButton != null)
			{
				UIComponent viewButton = this.m_ViewButton;
				bool hasPublishedFile = this.m_PublishedFileId != PublishedFileId.invalid;
				viewButton.isVisible = hasPublishedFile;
				viewButton.isEnabled = hasPublishedFile;
			}
		}
	}

	public void OpenSubItemWorkshopInSteam(UIComponent c, UIMouseEventParameter p)
	{
		// Does nothing unless the id is valid and the platform overlay is enabled.
		if (this.publishedFileId != PublishedFileId.invalid && PlatformService.IsOverlayEnabled())
		{
			PlatformService.ActivateGameOverlayToWorkshopItem(this.publishedFileId);
		}
	}

	/// <summary>
	/// Rewrites the owning style without this row's reference. The new array is one shorter than
	/// the old, so it is sized for exactly one matching entry being removed.
	/// </summary>
	public void OnRemoveSubAsset(UIComponent c, UIMouseEventParameter p)
	{
		DistrictStyleMetaData districtStyleMetaData = this.m_Asset.Instantiate<DistrictStyleMetaData>();
		string[] remaining = new string[districtStyleMetaData.assets.Length - 1];
		int index = 0;
		for (int i = 0; i < districtStyleMetaData.assets.Length; i++)
		{
			if (districtStyleMetaData.assets[i] != this.m_NameInMeta)
			{
				remaining[index++] = districtStyleMetaData.assets[i];
			}
		}
		districtStyleMetaData.assets = remaining;
		// uniqueFileName is the asset's isWorkshopAsset flag. A workshop style is therefore
		// written to a new local file, numbered if needed, while a local style overwrites its own
		// file. The sub-asset list is then expanded again from the asset.
		StylesHelper.SaveStyle(districtStyleMetaData, this.asset.name, this.asset.isWorkshopAsset, null);
		GroupedPackageEntry.ExpandSubAssets(this.m_Asset);
	}

	/// <summary>
	/// Children are looked up by name. When there is no workshop, the view button is hidden,
	/// disabled and dropped from m_ViewButton, so the publishedFileId setter can't show it again.
	/// </summary>
	private void Awake()
	{
		this.m_Image = base.Find<UITextureSprite>("ImageAsset");
		this.m_NameLabel = base.Find<UILabel>("NameAsset");
		this.m_ViewButton = base.Find<UIButton>("ViewAsset");
		if (this.m_ViewButton != null)
		{
			if (ContentManagerPanel.noWorkshop)
			{
				this.m_ViewButton.isEnabled = (this.m_ViewButton.isVisible = false);
				this.m_ViewButton = null;
			}
			else
			{
				this.m_ViewButton.eventClick += new MouseEventHandler(this.OpenSubItemWorkshopInSteam);
			}
		}
		this.m_RemoveButton = base.Find<UIButton>("RemoveAsset");
		if (this.m_RemoveButton != null)
		{
			this.m_RemoveButton.eventClick += new MouseEventHandler(this.OnRemoveSubAsset);
		}
	}

	private void Start()
	{
		UIPanel uIPanel = base.component as UIPanel;
		// The background sprite is removed on every other row of two entries (z-order % 4 is 0 or 3).
		if (base.component.zOrder % 4 == 0 || base.component.zOrder % 4 == 3)
		{
			uIPanel.backgroundSprite = string.Empty;
		}
	}

	/// <summary>
	/// Destroys whatever texture is assigned through image, so the row owns that texture; OnDestroy
	/// calls this when the row goes away.
	/// </summary>
	private void Reset()
	{
		if (this.m_Image.texture != null)
		{
			UnityEngine.Object.Destroy(this.m_Image.texture);
		}
		this.m_Image.texture = null;
	}

	private void OnDestroy()
	{
		this.Reset();
	}
}

public static class StylesHelper
{
	/// <summary>
	/// The name is set on a fresh copy of the metadata. A local style's package is unregistered and
	/// its file deleted before saving. A workshop style's package is left in place, and a renamed
	/// local copy is saved instead. The save always asks for a unique file name.
	/// </summary>
	public static void RenameStyle(Package.Asset asset, string name)
	{
		DistrictStyleMetaData districtStyleMetaData = asset.Instantiate<DistrictStyleMetaData>();
		districtStyleMetaData.name = name;
		if (!asset.isWorkshopAsset)
		{
			// Package manager events are disabled during the removal and file delete and
			// re-enabled afterwards.
			PackageManager.DisableEvents();
			PackageManager.Remove(asset.package, true);
			File.Delete(asset.package.packagePath);
			PackageManager.EnabledEvents();
		}
		StylesHelper.SaveStyle(districtStyleMetaData, name, true, null);
	}

	/// <summary>
	/// Builds the path as the escaped save name plus the package extension inside the Styles folder
	/// of the addons path. The folder is created on demand, so even StyleExists can create it.
	/// </summary>
	private static string GetStylePathName(string saveName)
	{
		string fileName = PathUtils.AddExtension(PathEscaper.Escape(saveName), PackageManager.packageExtension);
		string directory = Path.Combine(DataLocation.addonsPath, "Styles");
		if (!Directory.Exists(directory))
		{
			Directory.CreateDirectory(directory);
		}
		return Path.Combine(directory, fileName);
	}

	private static bool StyleExists(string name)
	{
		string stylePathName = StylesHelper.GetStylePathName(name);
		return File.Exists(stylePathName);
	}

	/// <summary>
	/// With uniqueFileName, "(1)", "(2)" and so on are appended to the original name until no file
	/// has that name. For example, if "Old Town" and "Old Town(1)" exist, the result is "Old
	/// Town(2)". style.name is updated to match only when a suffix is needed; otherwise the
	/// caller's style.name names the assets, even if it differs from name.
	/// </summary>
	public static void SaveStyle(DistrictStyleMetaData style, string name, bool uniqueFileName, string previewPath = null)
	{
		int suffix = 1;
		string styleName = name;
		while (uniqueFileName && StylesHelper.StyleExists(styleName))
		{
			styleName = name + "(" + suffix + ")";
			style.name = styleName;
			suffix++;
		}
		PackageManager.DisableEvents();
		string stylePathName = StylesHelper.GetStylePathName(styleName);
		Package package = new Package(styleName);
		package.packageMainAsset = style.name;
		if (PlatformService.active)
		{
			package.packageAuthor = "steamid:" + PlatformService.user.userID.AsUInt64.ToString();
		}
		// The metadata's timestamp is set to the save time.
		style.timeStamp = DateTime.Now;
		// A readable preview file is stored twice: at full size as the workshop preview, then
		// resized to 400x224 as the snapshot. Resizing comes after the first AddAsset call.
		if (previewPath != null && File.Exists(previewPath))
		{
			Image image = new Image(previewPath);
			style.steamPreviewRef = package.AddAsset(style.name + "_SteamPreview", image, false, Image.BufferFileFormat.PNG, false, false);
			image.Resize(400, 224);
			style.imageRef = package.AddAsset(style.name + "_Snapshot", image, false, Image.BufferFileFormat.PNG, false, false);
		}
		package.AddAsset(style.name, (object)style, UserAssetType.DistrictStyleMetaData, false);
		// Events are re-enabled before the package is written. Update then registers the saved
		// file with the package manager.
		PackageManager.EnabledEvents();
		package.Save(stylePathName, false);
		PackageManager.Update(stylePathName);
	}

	/// <summary>
	/// Returns the sorted display names of every style asset whose metadata instantiates.
	/// Duplicates are kept, and null assets or failed instantiations are skipped.
	/// </summary>
	public static List<string> GetStyles()
	{
		List<string> list = new List<string>();
		foreach (Package.Asset current in PackageManager.FilterAssets(new Package.AssetType[]
		{
			UserAssetType.DistrictStyleMetaData
		}))
		{
			if (current != null)
			{
				DistrictStyleMetaData districtStyleMetaData = current.Instantiate<DistrictStyleMetaData>();
				if (districtStyleMetaData != null)
				{
					list.Add(districtStyleMetaData.name);
				}
			}
		}
		list.Sort();
		return list;
	}
}
