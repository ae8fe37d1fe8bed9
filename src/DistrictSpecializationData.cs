/*
 * Counts homes or workplaces, alive and empty entries, and building area per district. Add sums
 * other records into the temp stage, Reset clears it, and Update copies temp into final unchanged,
 * with no averaging.
 */
using ColossalFramework.IO;

public struct DistrictSpecializationData
{
	public void Add(ref DistrictSpecializationData data)
	{
		m_tempHomeOrWorkCount += data.m_tempHomeOrWorkCount;
		m_tempAliveCount += data.m_tempAliveCount;
		m_tempEmptyCount += data.m_tempEmptyCount;
		m_tempBuildingArea += data.m_tempBuildingArea;
	}

	public void Update()
	{
		m_finalBuildingArea = m_tempBuildingArea;
		m_finalHomeOrWorkCount = m_tempHomeOrWorkCount;
		m_finalAliveCount = m_tempAliveCount;
		m_finalEmptyCount = m_tempEmptyCount;
	}

	public void Reset()
	{
		m_tempHomeOrWorkCount = 0u;
		m_tempAliveCount = 0u;
		m_tempEmptyCount = 0u;
		m_tempBuildingArea = 0u;
	}

	/// <summary>
	/// Each counter is stored in 24 bits, so only values up to 16,777,215 round-trip. Deserialize
	/// must read the fields in exactly this order.
	/// </summary>
	public void Serialize(DataSerializer s)
	{
		s.WriteUInt24(m_tempHomeOrWorkCount);
		s.WriteUInt24(m_tempEmptyCount);
		s.WriteUInt24(m_finalHomeOrWorkCount);
		s.WriteUInt24(m_finalEmptyCount);
		s.WriteUInt24(m_tempBuildingArea);
		s.WriteUInt24(m_finalBuildingArea);
		s.WriteUInt24(m_tempAliveCount);
		s.WriteUInt24(m_finalAliveCount);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempHomeOrWorkCount = s.ReadUInt24();
		m_tempEmptyCount = s.ReadUInt24();
		m_finalHomeOrWorkCount = s.ReadUInt24();
		m_finalEmptyCount = s.ReadUInt24();
		m_tempBuildingArea = s.ReadUInt24();
		m_finalBuildingArea = s.ReadUInt24();
		m_tempAliveCount = s.ReadUInt24();
		m_finalAliveCount = s.ReadUInt24();
	}

	public uint m_tempHomeOrWorkCount;

	public uint m_tempAliveCount;

	public uint m_tempEmptyCount;

	public uint m_tempBuildingArea;

	public uint m_finalHomeOrWorkCount;

	public uint m_finalAliveCount;

	public uint m_finalEmptyCount;

	public uint m_finalBuildingArea;
}
