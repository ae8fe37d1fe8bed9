/*
 * Progress is the owned tile count from GameAreaManager, capped at the target. CheckPassed
 * recomputes progress and pass state on each call unless overridden by the force flags, while the
 * progress text and fraction read the cached m_data.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

// Passed when the city owns at least m_targetTiles map tiles.
public class GameAreaMilestone : MilestoneInfo
{
	public int m_targetTiles = 5;

	public override Data CheckPassed(bool forceUnlock, bool forceRelock)
	{
		Data data = GetData();
		// Once passed, a milestone that may not relock keeps its data unchanged.
		if (data.m_passedCount != 0 && !m_canRelock)
		{
			return data;
		}
		if (forceUnlock)
		{
			data.m_progress = m_targetTiles;
			// Max keeps an existing pass count above 1 instead of lowering it.
			data.m_passedCount = Mathf.Max(1, data.m_passedCount);
		}
		else if (forceRelock)
		{
			data.m_progress = 0L;
			data.m_passedCount = 0;
		}
		else
		{
			// With a target of 5, owning 3 tiles gives progress 3 and no pass; owning 7 gives
			// progress 5 and a pass.
			data.m_progress = Mathf.Min(m_targetTiles, Singleton<GameAreaManager>.instance.m_areaCount);
			data.m_passedCount = (data.m_progress >= m_targetTiles) ? 1 : 0;
		}
		return data;
	}

	public override void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress)
	{
		if (totalProgress.m_description == null)
		{
			GetProgressInfo(ref totalProgress);
		}
		else
		{
			// Appends by growing the buffer, filling the slot at m_size, then counting it.
			subProgress.EnsureCapacity(subProgress.m_size + 1);
			GetProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
			subProgress.m_size++;
		}
	}

	public override GeneratedString GetDescriptionImpl(int targetCount)
	{
		return new GeneratedString.Format(new GeneratedString.Locale("MILESTONE_GAMEAREA_DESC"), new GeneratedString.Long(m_targetTiles));
	}

	private void GetProgressInfo(ref ProgressInfo info)
	{
		long progress = (m_data != null) ? m_data.m_progress : 0L;
		info.m_min = 0f;
		info.m_max = m_targetTiles;
		info.m_current = progress;
		info.m_passed = m_data != null && m_data.m_passedCount != 0;
		info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_GAMEAREA_DESC"), m_targetTiles);
		info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_GAMEAREA_PROG"), Mathf.Min(progress, m_targetTiles), m_targetTiles);
		if (info.m_prefabs != null)
		{
			info.m_prefabs.Clear();
		}
	}

	public override int GetComparisonValue()
	{
		return m_targetTiles;
	}

	public override float GetProgress()
	{
		if (m_data == null)
		{
			return 0f;
		}
		// A target of 0 counts as complete, which also avoids dividing by zero.
		if (m_data.m_passedCount != 0 || m_targetTiles == 0)
		{
			return 1f;
		}
		return Mathf.Clamp01((float)m_data.m_progress / m_targetTiles);
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		// The target follows the base data and is read back in the same order.
		s.WriteInt32(m_targetTiles);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_targetTiles = s.ReadInt32();
	}
}
