/*
 * Holds one age-group count as a temp total summed by Add and a final value copied from it by
 * Update. Reset clears only the temp total, so the final value survives until the next Update.
 */
using System;
using ColossalFramework.IO;

[Serializable]
public struct DistrictAgeData {
	public uint m_tempCount;

	public uint m_finalCount;

	public void Add(ref DistrictAgeData data)
	{
		m_tempCount += data.m_tempCount;
	}

	public void Update()
	{
		m_finalCount = m_tempCount;
	}

	public void Reset()
	{
		m_tempCount = 0u;
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt24(m_tempCount);
		s.WriteUInt24(m_finalCount);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempCount = s.ReadUInt24();
		m_finalCount = s.ReadUInt24();
	}
}
