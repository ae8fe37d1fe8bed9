/*
 * Tracks education-group counts for a district: total, unemployed, eligible workers and homeless.
 * Each has a temp value summed by Add and a final value copied by Update, and Reset clears only
 * the temp values. Serialize writes eligible workers after the other six fields, so Deserialize
 * reads them only from version 140 streams and zeroes them otherwise.
 */
using System;
using ColossalFramework.IO;

[Serializable]
public struct DistrictEducationData {
	public uint m_tempCount;

	public uint m_tempUnemployed;

	public uint m_tempEligibleWorkers;

	public uint m_tempHomeless;

	public uint m_finalCount;

	public uint m_finalUnemployed;

	public uint m_finalEligibleWorkers;

	public uint m_finalHomeless;

	public void Add(ref DistrictEducationData data)
	{
		m_tempCount += data.m_tempCount;
		m_tempUnemployed += data.m_tempUnemployed;
		m_tempEligibleWorkers += data.m_tempEligibleWorkers;
		m_tempHomeless += data.m_tempHomeless;
	}

	public void Update()
	{
		m_finalCount = m_tempCount;
		m_finalUnemployed = m_tempUnemployed;
		m_finalEligibleWorkers = m_tempEligibleWorkers;
		m_finalHomeless = m_tempHomeless;
	}

	public void Reset()
	{
		m_tempCount = 0u;
		m_tempUnemployed = 0u;
		m_tempEligibleWorkers = 0u;
		m_tempHomeless = 0u;
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt24(m_tempCount);
		s.WriteUInt24(m_tempUnemployed);
		s.WriteUInt24(m_tempHomeless);
		s.WriteUInt24(m_finalCount);
		s.WriteUInt24(m_finalUnemployed);
		s.WriteUInt24(m_finalHomeless);
		// These fields are written last even though they are declared earlier, which keeps the
		// layout matching the version check in Deserialize.
		s.WriteUInt24(m_tempEligibleWorkers);
		s.WriteUInt24(m_finalEligibleWorkers);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempCount = s.ReadUInt24();
		m_tempUnemployed = s.ReadUInt24();
		m_tempHomeless = s.ReadUInt24();
		m_finalCount = s.ReadUInt24();
		m_finalUnemployed = s.ReadUInt24();
		m_finalHomeless = s.ReadUInt24();
		if (s.version >= 140u)
		{
			m_tempEligibleWorkers = s.ReadUInt24();
			m_finalEligibleWorkers = s.ReadUInt24();
		}
		else
		{
			m_tempEligibleWorkers = 0u;
			m_finalEligibleWorkers = 0u;
		}
	}
}
