using System;
using ColossalFramework;
using UnityEngine;

// The statistics a scenario goal can be set on, with the value ranges the editor offers for
// each (a scene object the condition list refers to).
public class ScenarioGoalPresets : MonoBehaviour
{
	[Serializable]
	public class StatisticPreset
	{
		// Locale key of the option's name.
		public string m_name;

		public StatisticType m_value = StatisticType.None;

		public StatisticType m_divider = StatisticType.None;

		public int m_arrayIndex = -1;

		public int m_dividerIndex = -1;

		public StatisticMilestone.TargetType m_targetType;

		public int m_minTotalInt;

		public int m_maxTotalInt = 100000;

		public int m_minLatestInt;

		public int m_maxLatestInt = 100000;

		public float m_minTotalFloat;

		public float m_maxTotalFloat = 1f;

		public float m_minLatestFloat;

		public float m_maxLatestFloat = 1f;
	}

	public StatisticPreset[] m_statisticPresets;
}
