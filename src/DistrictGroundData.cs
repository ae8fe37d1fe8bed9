/*
 * Averages land value and pollution over covered area. Add sums the weighted totals and the
 * coverage, Update divides the totals by coverage with rounding, and Reset clears the sums.
 */
using System;
using ColossalFramework.IO;

[Serializable]
public struct DistrictGroundData {
	public uint m_tempLandvalue;

	public uint m_tempPollution;

	public uint m_tempCoverage;

	public ushort m_finalLandvalue;

	public byte m_finalPollution;

	public void Add(ref DistrictGroundData data)
	{
		m_tempLandvalue += data.m_tempLandvalue;
		m_tempPollution += data.m_tempPollution;
		m_tempCoverage += data.m_tempCoverage;
	}

	public void Update()
	{
		if (m_tempCoverage != 0)
		{
			// Adding half the coverage rounds to nearest. For example, land value 1000 over
			// coverage 3 gives (1000 + 1) / 3 = 333.
			m_finalLandvalue = (ushort)((m_tempLandvalue + (m_tempCoverage >> 1)) / m_tempCoverage);
			m_finalPollution = (byte)((m_tempPollution + (m_tempCoverage >> 1)) / m_tempCoverage);
		}
		else
		{
			// Pollution is not assigned here, so it keeps its previous average when coverage is
			// zero.
			m_finalLandvalue = 0;
		}
	}

	public void Reset()
	{
		m_tempLandvalue = 0u;
		m_tempPollution = 0u;
		m_tempCoverage = 0u;
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt32(m_tempLandvalue);
		s.WriteUInt32(m_tempCoverage);
		s.WriteUInt16(m_finalLandvalue);
		s.WriteUInt32(m_tempPollution);
		s.WriteUInt8(m_finalPollution);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempLandvalue = s.ReadUInt32();
		m_tempCoverage = s.ReadUInt32();
		m_finalLandvalue = (ushort)s.ReadUInt16();
		if (s.version >= 108u)
		{
			m_tempPollution = s.ReadUInt32();
			m_finalPollution = (byte)s.ReadUInt8();
		}
		else
		{
			m_tempPollution = 0u;
			m_finalPollution = 0;
		}
	}
}
