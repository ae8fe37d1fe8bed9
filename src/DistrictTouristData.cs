using ColossalFramework.IO;

// The tourists of one wealth group in a district: temp counts collect during a period, Update moves
// them to final and folds them into a running average.
public struct DistrictTouristData
{
	public uint m_tempCount;

	public uint m_finalCount;

	public uint m_averageCount;

	public void Add(ref DistrictTouristData data)
	{
		m_tempCount += data.m_tempCount;
	}

	public void Update()
	{
		// Weights the old average 18/20 and the previous final and new temp 1/20 each, as the
		// resource averages do; the +18 rounds up.
		m_averageCount = (m_averageCount * 18u + m_finalCount + m_tempCount + 18u) / 20u;
		m_finalCount = m_tempCount;
	}

	public void Reset()
	{
		m_tempCount = 0u;
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt32(m_tempCount);
		s.WriteUInt32(m_finalCount);
		s.WriteUInt32(m_averageCount);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempCount = s.ReadUInt32();
		m_finalCount = s.ReadUInt32();
		m_averageCount = s.ReadUInt32();
	}
}
