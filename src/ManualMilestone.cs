using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

// A milestone passed by the game itself when something happens (a building of the kind was
// built, a transport line completed, a park reached a level), not by checking a figure. Unlock
// counts one pass; Relock takes it back.
public class ManualMilestone : MilestoneInfo
{
	public enum Type
	{
		Create,
		Complete,
		Level,
		Custom
	}

	public Type m_type;

	// The prefab the milestone is about (the building or net to be built).
	[NonSerialized]
	public PrefabInfo m_prefab;

	public void SetPrefab(PrefabInfo prefab)
	{
		m_prefab = prefab;
	}

	// Passes counted by Unlock that the next check adds, so the unlock manager sees the milestone pass.
	[NonSerialized]
	private int m_pendingPasses;

	public void Unlock()
	{
		m_pendingPasses++;
		if (UnlockManager.exists)
		{
			UnlockManager.instance.CheckMilestone(this, false, false);
		}
		else
		{
			CheckPassed(false, false);
		}
	}

	public void Relock()
	{
		if (UnlockManager.exists)
		{
			UnlockManager.instance.CheckMilestone(this, false, true);
		}
		else
		{
			CheckPassed(false, true);
		}
	}

	public int GetPassCount()
	{
		return (m_data != null) ? m_data.m_passedCount : 0;
	}

	public override string GetLocalizedName()
	{
		if ((object)m_prefab != null)
		{
			return m_prefab.GetLocalizedTitle();
		}
		return base.GetLocalizedName();
	}

	public override Data CheckPassed(bool forceUnlock, bool forceRelock)
	{
		Data data = GetData();
		if (forceUnlock)
		{
			data.m_passedCount = Mathf.Max(1, data.m_passedCount);
			data.m_progress = data.m_passedCount;
		}
		else if (forceRelock)
		{
			data.m_passedCount = 0;
			data.m_progress = 0L;
			m_pendingPasses = 0;
		}
		if (m_pendingPasses != 0)
		{
			data.m_passedCount += m_pendingPasses;
			data.m_progress = data.m_passedCount;
			m_pendingPasses = 0;
		}
		return data;
	}

	public override void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress)
	{
		if (totalProgress.m_description == null)
		{
			GetProgressInfo(targetCount, ref totalProgress);
		}
		else
		{
			subProgress.EnsureCapacity(subProgress.m_size + 1);
			GetProgressInfo(targetCount, ref subProgress.m_buffer[subProgress.m_size]);
			subProgress.m_size++;
		}
	}

	private void GetProgressInfo(int targetCount, ref ProgressInfo info)
	{
		int passed = GetPassCount();
		info.m_min = 0f;
		info.m_max = targetCount;
		info.m_current = Mathf.Min(passed, targetCount);
		info.m_passed = passed >= targetCount;
		info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_MANUAL_DESC", m_type.ToString()), GetLocalizedName(), targetCount);
		info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_MANUAL_PROG", m_type.ToString()), Mathf.Min(passed, targetCount), targetCount);
		if (info.m_prefabs != null)
		{
			info.m_prefabs.Clear();
			if ((object)m_prefab != null)
			{
				info.m_prefabs.Add(m_prefab);
			}
		}
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		s.WriteInt32((int)m_type);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_type = (Type)s.ReadInt32();
	}
}
