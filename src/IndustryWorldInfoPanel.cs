using System;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

// The info panel of an industry area (a park of an industry type).
public class IndustryWorldInfoPanel : WorldInfoPanel
{
	// Fills the level bars of a panel: levels reached are full, the next one shows the progress
	// towards it.
	public class ProgressBarUpdater
	{
		private readonly UIProgressBar[] m_bars;

		public ProgressBarUpdater(UIPanel panel)
		{
			m_bars = panel.GetComponentsInChildren<UIProgressBar>();
		}

		public void Update(int parkIndex)
		{
			int level = (int)Singleton<DistrictManager>.instance.m_parks.m_buffer[parkIndex].m_parkLevel;
			float progress = ProgressToNextLevel(parkIndex);
			for (int i = 0; i < m_bars.Length; i++)
			{
				if (i < level)
				{
					m_bars[i].value = 1f;
				}
				else if (i == level && progress >= 0f)
				{
					m_bars[i].value = progress;
				}
				else
				{
					m_bars[i].value = 0f;
				}
			}
		}

		// How far (0..1) the area is towards its next level: the lesser of its production and its
		// workers against what the level asks. -1 at the top level.
		public static float ProgressToNextLevel(int parkIndex)
		{
			DistrictManager districtManager = Singleton<DistrictManager>.instance;
			int level = (int)districtManager.m_parks.m_buffer[parkIndex].m_parkLevel;
			if (level >= 5 || districtManager.m_properties == null)
			{
				return -1f;
			}
			DistrictParkProperties.IndustryLevelInfo info = districtManager.m_properties.m_parkProperties.m_industryLevelInfo[level];
			float production = (info.m_productionLevelupRequirement > 0) ? (float)districtManager.m_parks.m_buffer[parkIndex].m_totalProductionAmount / info.m_productionLevelupRequirement : 1f;
			float workers = (info.m_workerLevelupRequirement > 0) ? (float)districtManager.m_parks.m_buffer[parkIndex].m_finalWorkerCount / info.m_workerLevelupRequirement : 1f;
			return Mathf.Clamp01(Mathf.Min(production, workers));
		}
	}

	// The atlas sprite of a resource's icon (the warehouse version for storage).
	public static string ResourceSpriteName(TransferManager.TransferReason resource, bool isStorage)
	{
		return (isStorage ? "IconWarehouse" : "IconResource") + resource.ToString();
	}
}
