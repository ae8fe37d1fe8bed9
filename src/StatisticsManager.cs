/*
 * Holds one StatisticBase record per StatisticType in an array indexed by the enum value. Acquire
 * fills the array lazily and Get reads it. The simulation step ticks every existing record once
 * per 4096 frames, and new games clear them all through ResetAll. The nested Data container saves
 * and restores the array slot by slot, writing a presence flag before each record.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// Keeps the city's statistics, one record per statistic type, created by whoever first reports to
// it; every 4096 frames each record closes its current sample.
public class StatisticsManager : SimulationManagerBase<StatisticsManager, StatisticsProperties>, ISimulationManager
{
	[NonSerialized]
	public StatisticBase[] m_statistics;

	protected override void Awake()
	{
		base.Awake();
		m_statistics = new StatisticBase[Enum.GetValues(typeof(StatisticType)).Length];
	}

	// The record of the type, made as a T the first time.
	public StatisticBase Acquire<T>(StatisticType type) where T : StatisticBase, new()
	{
		int index = (int)type;
		// A type whose value lies past the array end, e.g. 40 with 30 slots, grows the array to 41
		// slots; the new slots start null.
		if (index >= m_statistics.Length)
		{
			Array.Resize(ref m_statistics, index + 1);
		}
		StatisticBase statistic = m_statistics[index];
		// T only matters on first use: later calls return the stored record even when it is of
		// another StatisticBase type.
		if (statistic == null)
		{
			statistic = new T();
			m_statistics[index] = statistic;
		}
		return statistic;
	}

	// The record of the type, or null when nothing has reported to it yet.
	public StatisticBase Get(StatisticType type)
	{
		int index = (int)type;
		// Negative or past-the-end values give null instead of throwing.
		return (index >= 0 && index < m_statistics.Length) ? m_statistics[index] : null;
	}

	public void ResetAll()
	{
		for (int i = 0; i < m_statistics.Length; i++)
		{
			if (m_statistics[i] != null)
			{
				m_statistics[i].Reset();
			}
		}
	}

	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		// The mask keeps the low 12 bits, so this holds on frames 4095, 8191, 12287 and so on,
		// once per 4096 frames.
		if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 4095) == 4095)
		{
			for (int i = 0; i < m_statistics.Length; i++)
			{
				if (m_statistics[i] != null)
				{
					m_statistics[i].Tick();
				}
			}
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		// Only new games from a map or scenario clear the records; a loaded save keeps what
		// Data.Deserialize put in place.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario)
		{
			ResetAll();
		}
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "StatisticsManager");
			StatisticBase[] statistics = Singleton<StatisticsManager>.instance.m_statistics;
			s.WriteUInt16((uint)statistics.Length);
			for (int i = 0; i < statistics.Length; i++)
			{
				// A false flag stands for an empty slot and is followed by nothing.
				s.WriteBool(statistics[i] != null);
				if (statistics[i] != null)
				{
					s.WriteObject(statistics[i]);
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "StatisticsManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "StatisticsManager");
			StatisticsManager instance = Singleton<StatisticsManager>.instance;
			int count = (int)s.ReadUInt16();
			// The array only grows here; when the save holds fewer slots, the extra slots are set
			// to null below.
			if (count > instance.m_statistics.Length)
			{
				Array.Resize(ref instance.m_statistics, count);
			}
			for (int i = 0; i < instance.m_statistics.Length; i++)
			{
				// The && short-circuits, so a flag is read only for slots the save holds; e.g.
				// count 3 with 5 slots reads three flags and nulls slots 3 and 4.
				instance.m_statistics[i] = (i < count && s.ReadBool()) ? s.ReadObject<StatisticBase>() : null;
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "StatisticsManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}
}
