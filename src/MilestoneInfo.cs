/*
 * Holds one unlock milestone's configured reward and display flags, plus a per-game Data record of
 * pass count and progress. Subclasses supply real progress, descriptions and pass logic through
 * the virtual Impl and CheckPassed methods, while the base only reports passed or not passed.
 * Loaded records enter through SetData. Reset zeroes the record and registers the milestone by
 * name in UnlockManager's shared table.
 */
using System;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

[Serializable]
public class MilestoneInfo : ScriptableObject
{
	/// <summary>
	/// Per-game state saved apart from the asset; m_isAssigned is never serialized and only lets
	/// SetData take each record once.
	/// </summary>
	public class Data : IDataContainer
	{
		public int m_passedCount;

		public long m_progress;

		public bool m_isAssigned;

		public virtual void Serialize(DataSerializer s)
		{
			s.WriteInt32(m_passedCount);
			s.WriteLong64(m_progress);
		}

		public virtual void Deserialize(DataSerializer s)
		{
			// Saves from version 146 on store an int pass count and a long progress. Older saves
			// stored only a passed flag, which becomes a count of 1 or 0 and is also used as
			// progress.
			if (s.version >= 146)
			{
				m_passedCount = s.ReadInt32();
				m_progress = s.ReadLong64();
			}
			else
			{
				m_passedCount = (s.ReadBool() ? 1 : 0);
				m_progress = m_passedCount;
				// Saves before version 128 carried a nested Data array, which is read and
				// discarded so the stream position stays aligned.
				if (s.version < 128)
				{
					s.ReadObjectArray<Data>();
				}
			}
			m_isAssigned = false;
		}

		public virtual void AfterDeserialize(DataSerializer s)
		{
		}
	}

	public struct ProgressInfo
	{
		public bool m_passed;

		public float m_min;

		public float m_max;

		public float m_current;

		public string m_description;

		public string m_progress;

		public FastList<PrefabInfo> m_prefabs;
	}

	/// <summary>
	/// Shared by every milestone; each progress query clears and refills them, overwriting earlier
	/// results.
	/// </summary>
	private static ProgressInfo m_totalProgress;

	private static FastList<ProgressInfo> m_subProgress = new FastList<ProgressInfo>();

	public MilestoneInfo m_prevMilestone;

	public MilestoneInfo m_nextMilestone;

	public int m_rewardCash;

	public MessageInfo m_reachMessage;

	public string m_steamAchievementName;

	public bool m_openUnlockPanel;

	public bool m_hidden;

	public bool m_canRelock;

	public bool m_isGlobal;

	[NonSerialized]
	public Data m_data;

	[NonSerialized]
	public bool m_written;

	[NonSerialized]
	public int m_maxPassCount;

	[NonSerialized]
	public bool m_directReference;

	[NonSerialized]
	public bool m_checkNeeded;

	[NonSerialized]
	public bool m_checkDisabled;

	[NonSerialized]
	public string m_name;

	private void OnEnable()
	{
		m_name = base.name;
	}

	public virtual string GetLocalizedName()
	{
		return Locale.Get("UNLOCK_MILESTONE_TITLE", m_name);
	}

	public ProgressInfo GetLocalizedProgress()
	{
		m_totalProgress.m_description = null;
		m_totalProgress.m_progress = null;
		if (m_totalProgress.m_prefabs != null)
		{
			m_totalProgress.m_prefabs.Clear();
		}
		m_subProgress.Clear();
		// Target count 1 asks subclasses for progress toward a single pass, and the base
		// implementation leaves both buffers empty. A recheck is then requested from UnlockManager
		// unless one is already pending or checks are disabled.
		GetLocalizedProgressImpl(1, ref m_totalProgress, m_subProgress);
		if (!m_checkNeeded && !m_checkDisabled && UnlockManager.exists)
		{
			UnlockManager.instance.MilestonCheckNeeded(this);
		}
		return m_totalProgress;
	}

	public ProgressInfo GetLocalizedProgress(out FastList<ProgressInfo> subProgress)
	{
		m_totalProgress.m_description = null;
		m_totalProgress.m_progress = null;
		if (m_totalProgress.m_prefabs != null)
		{
			m_totalProgress.m_prefabs.Clear();
		}
		m_subProgress.Clear();
		GetLocalizedProgressImpl(1, ref m_totalProgress, m_subProgress);
		// Hands out the static list itself, so its contents change on the next call to either
		// overload.
		subProgress = m_subProgress;
		if (!m_checkNeeded && !m_checkDisabled && UnlockManager.exists)
		{
			UnlockManager.instance.MilestonCheckNeeded(this);
		}
		return m_totalProgress;
	}

	public virtual void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress)
	{
	}

	public GeneratedString GetDescription()
	{
		return GetDescriptionImpl(1);
	}

	public virtual GeneratedString GetDescriptionImpl(int targetCount)
	{
		return new GeneratedString.Locale("UNLOCK_MILESTONE_TITLE", m_name);
	}

	public virtual int GetComparisonValue()
	{
		return -1;
	}

	/// <summary>
	/// Lazily creates a record already flagged as assigned, so a later SetData copies values into
	/// it instead of replacing it.
	/// </summary>
	public virtual Data GetData()
	{
		if (m_data == null)
		{
			m_data = new Data();
			m_data.m_isAssigned = true;
		}
		return m_data;
	}

	public virtual void SetData(Data data)
	{
		// Only unassigned records are taken. The first becomes m_data if none exists; otherwise
		// its counts are copied in. m_written then stops Reset(true) from zeroing the loaded
		// values.
		if (data != null && !data.m_isAssigned)
		{
			data.m_isAssigned = true;
			if (m_data == null)
			{
				m_data = data;
			}
			else
			{
				m_data.m_passedCount = data.m_passedCount;
				m_data.m_progress = data.m_progress;
			}
			m_written = true;
		}
	}

	public virtual Data CheckPassed(bool forceUnlock, bool forceRelock)
	{
		return GetData();
	}

	public virtual void ResetWrittenStatus()
	{
		m_written = false;
	}

	public void Reset(bool onlyUnwritten)
	{
		ResetImpl(1, true, onlyUnwritten);
	}

	public virtual void ResetImpl(int maxPassCount, bool directReference, bool onlyUnwritten)
	{
		// With onlyUnwritten, a record loaded through SetData keeps its counts. m_maxPassCount
		// only grows: calls with 3 and then 1 leave 3.
		if (!m_written || !onlyUnwritten)
		{
			Data data = GetData();
			data.m_passedCount = 0;
			data.m_progress = 0L;
		}
		m_maxPassCount = Mathf.Max(m_maxPassCount, maxPassCount);
		if (directReference)
		{
			m_directReference = true;
		}
		UnlockManager instance = UnlockManager.instance;
		// Retries TryEnter with the simulation timeout until the shared table is locked, then
		// stores this milestone under its name, replacing any earlier entry with that name.
		while (!Monitor.TryEnter(instance.m_allMilestones, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			instance.m_allMilestones[m_name] = this;
		}
		finally
		{
			Monitor.Exit(instance.m_allMilestones);
		}
	}

	public virtual void Serialize(DataSerializer s)
	{
		s.WriteInt32(m_rewardCash);
		s.WriteBool(m_openUnlockPanel);
		s.WriteBool(m_hidden);
		s.WriteBool(m_canRelock);
		s.WriteBool(m_isGlobal);
	}

	public virtual void Deserialize(DataSerializer s)
	{
		m_rewardCash = s.ReadInt32();
		m_openUnlockPanel = s.ReadBool();
		m_hidden = s.ReadBool();
		m_canRelock = s.ReadBool();
		m_isGlobal = s.ReadBool();
	}

	public virtual float GetProgress()
	{
		Data data = m_data;
		if (data == null)
		{
			return 0f;
		}
		return (data.m_progress != 0L) ? 1 : 0;
	}

	public bool IsPassed()
	{
		Data data = m_data;
		if (data == null)
		{
			return false;
		}
		return data.m_passedCount != 0;
	}
}
