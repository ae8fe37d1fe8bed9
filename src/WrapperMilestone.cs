/*
 * CheckPassed recomputes the progress on each call from the wrapped milestone's pass count, unless
 * this milestone is already passed and can't be relocked, or a force flag decides the result.
 * GetLocalizedProgressImpl fills the shared total entry, or appends a sub-entry, through
 * GetProgressInfo. ResetImpl makes the wrapped milestone count as far as m_targetCount. Serialize
 * saves the wrapped milestone by name, and Deserialize looks that name up in UnlockManager.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

// Passed when another milestone has been passed m_targetCount times (a kind of building built
// that many times, say). The wrapped milestone is a shared global one, saved by name.
public class WrapperMilestone : MilestoneInfo
{
	public MilestoneInfo m_requirePassed;

	public int m_targetCount = 1;

	public override Data CheckPassed(bool forceUnlock, bool forceRelock)
	{
		Data data = GetData();
		// Once passed, the data is returned as it stands unless m_canRelock is set.
		if (data.m_passedCount != 0 && !m_canRelock)
		{
			return data;
		}
		if (forceUnlock)
		{
			data.m_progress = m_targetCount;
			data.m_passedCount = Mathf.Max(1, data.m_passedCount);
		}
		else if (forceRelock)
		{
			data.m_progress = 0L;
			data.m_passedCount = 0;
		}
		else
		{
			int passed = 0;
			if ((object)m_requirePassed != null)
			{
				passed = m_requirePassed.GetData().m_passedCount;
			}
			// Example with a target of 3: a wrapped count of 5 gives progress 3 and passed 1, and
			// a count of 2 gives progress 2 and passed 0. With no wrapped milestone, only a target
			// of 0 passes.
			data.m_progress = Mathf.Min(m_targetCount, passed);
			data.m_passedCount = (data.m_progress >= m_targetCount) ? 1 : 0;
		}
		return data;
	}

	public override string GetLocalizedName()
	{
		return ((object)m_requirePassed != null) ? m_requirePassed.GetLocalizedName() : base.GetLocalizedName();
	}

	public override void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress)
	{
		// The first caller fills the total entry; later calls append their info as a sub-entry.
		if (totalProgress.m_description == null)
		{
			GetProgressInfo(ref totalProgress);
		}
		else
		{
			// Grows the buffer before writing into the slot at m_size, then counts that slot.
			subProgress.EnsureCapacity(subProgress.m_size + 1);
			GetProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
			subProgress.m_size++;
		}
	}

	private void GetProgressInfo(ref ProgressInfo info)
	{
		long progress = (m_data != null) ? m_data.m_progress : 0L;
		info.m_min = 0f;
		info.m_max = m_targetCount;
		info.m_current = progress;
		info.m_passed = m_data != null && m_data.m_passedCount != 0;
		info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_WRAPPER_DESC"), GetLocalizedName(), m_targetCount);
		// The shown progress is capped at the target.
		info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_WRAPPER_PROG"), Mathf.Min(progress, m_targetCount), m_targetCount);
		if (info.m_prefabs != null)
		{
			info.m_prefabs.Clear();
		}
	}

	public override int GetComparisonValue()
	{
		return m_targetCount;
	}

	public override void ResetImpl(int maxPassCount, bool directReference, bool onlyUnwritten)
	{
		base.ResetImpl(maxPassCount, directReference, onlyUnwritten);
		// The wrapped milestone must count up to the target, not just to one.
		if ((object)m_requirePassed != null)
		{
			m_requirePassed.ResetImpl(m_targetCount, false, onlyUnwritten);
		}
	}

	public override float GetProgress()
	{
		if (m_data == null)
		{
			return 0f;
		}
		// A target of 0 counts as complete, which also keeps the division below from dividing by
		// zero.
		if (m_data.m_passedCount != 0 || m_targetCount == 0)
		{
			return 1f;
		}
		return Mathf.Clamp01((float)m_data.m_progress / m_targetCount);
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteInt32(m_targetCount);
		s.WriteUniqueString(((object)m_requirePassed != null) ? m_requirePassed.m_name : null);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_targetCount = s.ReadInt32();
		string name = s.ReadUniqueString();
		// Cleared first, so an unknown name, an empty name or a missing UnlockManager leaves no
		// wrapped milestone.
		m_requirePassed = null;
		if (!string.IsNullOrEmpty(name) && UnlockManager.exists)
		{
			UnlockManager.instance.m_allMilestones.TryGetValue(name, out m_requirePassed);
		}
	}
}
