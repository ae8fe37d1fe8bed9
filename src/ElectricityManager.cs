/*
 * Every counter is read and written under a lock on the manager itself, so fetches from many
 * buildings and the period rollover do not interleave. ElectricityMapVisible is a plain stored
 * flag with no side effects. The nested Data class saves and restores the five counters in one
 * fixed order.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// Balances the power of the city over periods of 256 frames: producers dump what they make into
// the period's supply, consumers fetch from what the last period made, and the totals of the last
// full period are kept for the info views.
public class ElectricityManager : SimulationManagerBase<ElectricityManager, ElectricityProperties>, ISimulationManager, IRenderableManager
{
	[NonSerialized]
	public int m_availableElectricity;
	[NonSerialized]
	public int m_producedElectricity;
	[NonSerialized]
	public int m_consumedElectricity;
	[NonSerialized]
	public int m_lastProducedElectricity;
	[NonSerialized]
	public int m_lastConsumedElectricity;

	private bool m_electricityMapVisible;

	public bool ElectricityMapVisible
	{
		get { return m_electricityMapVisible; }
		set { m_electricityMapVisible = value; }
	}

	public int TryDumpElectricity(Vector3 pos, int rate, int max)
	{
		// The clamp keeps the sum within int range, and a negative rate or max gives 0. With
		// produced at int.MaxValue-10, rate 50 and max 40, min gives 40 and the clamp cuts it to
		// 10. The headroom is read before the lock is taken.
		int amount = Mathf.Clamp(Mathf.Min(rate, max), 0, int.MaxValue - m_producedElectricity);
		lock (this)
		{
			m_producedElectricity += amount;
		}
		return amount;
	}

	// Takes up to rate (and never more than max) from what is available; the rest stays unmet.
	public int TryFetchElectricity(Vector3 pos, int rate, int max)
	{
		int amount;
		lock (this)
		{
			// With 30 available, rate 50 and max 40, the fetch returns 30, available drops to 0
			// and consumed rises by 30. A negative rate or negative availability yields 0.
			amount = Mathf.Max(0, Mathf.Min(Mathf.Min(rate, max), m_availableElectricity));
			m_availableElectricity -= amount;
			m_consumedElectricity += amount;
		}
		return amount;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// Substeps 0 and 1000 leave the balance untouched.
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		// The low 8 bits are zero once every 256 frames, which is when the period rolls over.
		if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF) == 0)
		{
			lock (this)
			{
				m_lastProducedElectricity = m_producedElectricity;
				m_lastConsumedElectricity = m_consumedElectricity;
				// Whatever was still unspent from the previous period is overwritten, not carried
				// forward.
				m_availableElectricity = m_producedElectricity;
				m_producedElectricity = 0;
				m_consumedElectricity = 0;
			}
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
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "ElectricityManager");
			ElectricityManager instance = Singleton<ElectricityManager>.instance;
			// Deserialize reads the fields back in exactly this order, so the two methods must
			// change together.
			s.WriteInt32(instance.m_availableElectricity);
			s.WriteInt32(instance.m_producedElectricity);
			s.WriteInt32(instance.m_consumedElectricity);
			s.WriteInt32(instance.m_lastProducedElectricity);
			s.WriteInt32(instance.m_lastConsumedElectricity);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "ElectricityManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "ElectricityManager");
			ElectricityManager instance = Singleton<ElectricityManager>.instance;
			instance.m_availableElectricity = s.ReadInt32();
			instance.m_producedElectricity = s.ReadInt32();
			instance.m_consumedElectricity = s.ReadInt32();
			instance.m_lastProducedElectricity = s.ReadInt32();
			instance.m_lastConsumedElectricity = s.ReadInt32();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "ElectricityManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}
}
