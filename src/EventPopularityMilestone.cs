/*
 * Tracks the highest popularity among event prefabs whose type and group match the configured bit
 * masks, and passes once it reaches m_targetPopularity. CheckPassed computes that value and stores
 * it capped at the target. GetProgressInfo and GetProgress only read the stored result.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

public class EventPopularityMilestone : MilestoneInfo {
	/// <summary>
	/// With the default empty masks no prefab matches, so progress stays 0.
	/// </summary>
	[BitMask]
	public EventManager.EventType m_supportEvents = 0;
	[BitMask]
	public EventManager.EventGroup m_supportGroups = 0;
	public int m_targetPopularity = 100;
	public string m_localizationKey;

	public override void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress) {
		// The first entry fills totalProgress; later calls append to subProgress.
		if (totalProgress.m_description == null) {
			GetProgressInfo(ref totalProgress);
		} else {
			subProgress.EnsureCapacity(subProgress.m_size + 1);
			GetProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
			subProgress.m_size++;
		}
	}

	private void GetProgressInfo(ref ProgressInfo info) {
		var data = m_data;
		var progress = 0L;

		info.m_min = 0f;
		info.m_max = m_targetPopularity;
		if (data != null) {
			info.m_passed = data.m_passedCount != 0;
			info.m_current = data.m_progress;
			progress = data.m_progress;
		} else {
			info.m_passed = false;
			info.m_current = 0f;
			progress = 0L;
		}
		// The displayed value is capped at the target; m_current is not.
		if (progress > m_targetPopularity) {
			progress = m_targetPopularity;
		}
		info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_EVENT_POPULARITY_DESC", m_localizationKey), m_targetPopularity);
		info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_EVENT_POPULARITY_PROG", m_localizationKey), progress, m_targetPopularity);
		if (info.m_prefabs != null) {
			info.m_prefabs.Clear();
		}
	}

	public override Data CheckPassed(bool forceUnlock, bool forceRelock) {
		var info = GetData();
		
		if (info.m_passedCount != 0 && !m_canRelock) {
			return info;
		}
		if (forceUnlock) {
			info.m_progress = m_targetPopularity;
			info.m_passedCount = Mathf.Max(1, info.m_passedCount);
		} else if (forceRelock) {
			info.m_progress = 0;
			info.m_passedCount = 0;
		} else {
			var eventManager = Singleton<EventManager>.instance;
			int popularity = 0;
			for (int i = 0, num = PrefabCollection<EventInfo>.PrefabCount(); i < num; i++) {
				var info2 = PrefabCollection<EventInfo>.GetPrefab((uint)i);
				// A prefab counts when its prefab data index is not -1 and it shares at least one
				// bit with each mask. The best single prefab from ConcertAI.GetPopularity decides
				// the result; values are not summed.
				if (info2 != null && info2.m_prefabDataIndex != -1 && (m_supportEvents & info2.m_type) != 0 && (m_supportGroups & info2.m_group) != 0) {
					popularity = Mathf.Max(popularity, ConcertAI.GetPopularity(info2));
				}
			}
			// Example: a target of 100 with a best popularity of 120 stores 100 and passes, while
			// 80 stores 80 and does not.
			info.m_progress = Mathf.Min(m_targetPopularity, popularity);
			info.m_passedCount = info.m_progress == m_targetPopularity ? 1 : 0;
		}
		return info;
	}

	public override float GetProgress() {
		var tp = m_data;
		if (tp == null) return 0f;
		if (tp.m_passedCount != 0) return 1f;
		var progress = 1f;
		// A zero target makes existing unpassed data read as complete.
		if (m_targetPopularity != 0) {
			progress = Mathf.Min(progress, Mathf.Clamp01((float)tp.m_progress / (float)m_targetPopularity));
		}
		return progress;
	}
}
