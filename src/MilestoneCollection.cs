using System.Collections.Generic;
using UnityEngine;

// A set of milestones placed in a scene; while it exists its milestones are known to the game.
public class MilestoneCollection : MonoBehaviour
{
	public MilestoneInfo[] m_milestones;

	private static List<MilestoneInfo> m_all = new List<MilestoneInfo>();

	// The manual milestones of one type, in the order their collections were loaded.
	public static IEnumerable<MilestoneInfo> GetManualMilestones(ManualMilestone.Type type)
	{
		for (int i = 0; i < m_all.Count; i++)
		{
			ManualMilestone manual = m_all[i] as ManualMilestone;
			if (manual != null && manual.m_type == type)
			{
				yield return manual;
			}
		}
	}

	private void Awake()
	{
		if (m_milestones != null)
		{
			for (int i = 0; i < m_milestones.Length; i++)
			{
				if (m_milestones[i] != null && !m_all.Contains(m_milestones[i]))
				{
					m_all.Add(m_milestones[i]);
				}
			}
		}
	}

	private void OnDestroy()
	{
		if (m_milestones != null)
		{
			for (int i = 0; i < m_milestones.Length; i++)
			{
				m_all.Remove(m_milestones[i]);
			}
		}
	}
}
