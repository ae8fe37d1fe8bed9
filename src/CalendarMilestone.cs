/*
 * Passes a milestone while the current date lies inside configured day, month and year ranges. The
 * date comes from the system clock when m_realTime is set and from the simulation's date
 * otherwise. CheckPassed stores the checked date as ticks in the milestone data, and
 * GetProgressInfo turns those ticks back into a date for the display text. GetProgress reports
 * only all or nothing.
 */
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

public class CalendarMilestone : MilestoneInfo {
	public bool m_realTime;
	public int m_minYear;
	public int m_maxYear = 1000000000;
	public int m_minMonth = 1;
	public int m_maxMonth = 12;
	public int m_minDay = 1;
	public int m_maxDay = 31;

	public override void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress) {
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

		info.m_min = 0f;
		info.m_max = 1f;
		int year, month, day;
		if (data != null) {
			info.m_passed = data.m_passedCount != 0;
			info.m_current = info.m_passed ? 1f : 0f;
			var dateTime = new System.DateTime(data.m_progress);
			year = dateTime.Year;
			month = dateTime.Month;
			day = dateTime.Day;
		} else {
			info.m_passed = false;
			info.m_current = 0f;
			year = 0;
			month = 0;
			day = 0;
		}
		// A passed result shows the stored date clamped into the ranges.
		if (info.m_passed) {
			year = Mathf.Clamp(year, m_minYear, m_maxYear);
			month = Mathf.Clamp(month, m_minMonth, m_maxMonth);
			day = Mathf.Clamp(day, m_minDay, m_maxDay);
		}
		// The description lists the ranges as minDay-maxDay.minMonth-maxMonth.minYear-maxYear. The
		// progress text puts the stored day.month.year in front of the same ranges.
		info.m_description = StringUtils.SafeFormat("{0}-{1}.{2}-{3}.{4}-{5}", m_minDay, m_maxDay, m_minMonth, m_maxMonth, m_minYear, m_maxYear);
		info.m_progress = StringUtils.SafeFormat("{6}.{7}.{8}/{0}-{1}.{2}-{3}.{4}-{5}", m_minDay, m_maxDay, m_minMonth, m_maxMonth, m_minYear, m_maxYear, day, month, year);
		if (info.m_prefabs != null) {
			info.m_prefabs.Clear();
		}
	}

	public override Data CheckPassed(bool forceUnlock, bool forceRelock) {
		var info = GetData();

		if (info.m_passedCount != 0 && !m_canRelock) {
			return info;
		}
		System.DateTime dateTime;
		if (m_realTime) {
			dateTime = System.DateTime.Now;
		} else {
			dateTime = Singleton<SimulationManager>.instance.m_metaData.m_currentDateTime;
		}
		var year = dateTime.Year;
		var month = dateTime.Month;
		var day = dateTime.Day;
		if (forceUnlock) {
			// A forced unlock clamps the current date into the ranges, so the stored date is one
			// that would have passed.
			year = Mathf.Clamp(year, m_minYear, m_maxYear);
			month = Mathf.Clamp(month, m_minMonth, m_maxMonth);
			day = Mathf.Clamp(day, m_minDay, m_maxDay);
			info.m_progress = new System.DateTime(year, month, day).Ticks;
			info.m_passedCount = Mathf.Max(1, info.m_passedCount);
		} else if (forceRelock) {
			info.m_progress = 0L;
			info.m_passedCount = 0;
		} else if (year >= m_minYear && year <= m_maxYear && month >= m_minMonth && month <= m_maxMonth && day >= m_minDay && day <= m_maxDay) {
			info.m_progress = new System.DateTime(year, month, day).Ticks;
			info.m_passedCount = 1;
		} else {
			info.m_progress = new System.DateTime(year, month, day).Ticks;
			info.m_passedCount = 0;
		}
		return info;
	}

	public override float GetProgress() {
		var tp = m_data;
		if (tp == null) return 0f;
		if (tp.m_passedCount != 0) return 1f;
		return 0f;
	}
}
