/*
 * Aggregates building statistics for one district. Add sums another instance's temp counters into
 * this one, and Reset clears those counters. Update turns the temp sums into final values: it
 * copies the counts, averages health, happiness, crime rate and level per home-or-work unit with
 * rounding, and converts the five per-level tallies into whole percentages. Reset leaves the final
 * fields alone, so readers see the last completed pass while the next pass accumulates. Serialize
 * writes the fields in blocks, and Deserialize reads them back in the same order, zeroing any
 * block that an older format version lacks.
 */
using ColossalFramework.IO;
using UnityEngine;

public struct DistrictPrivateData
{
	/// <summary>
	/// Within this struct, temp fields are running sums changed by Add and Reset, while final
	/// fields are set only by Update and Deserialize.
	/// </summary>
	public uint m_tempHomeOrWorkCount;
	public uint m_tempAliveCount;
	public uint m_tempEmptyCount;
	public uint m_tempHealth;
	public uint m_tempHappiness;
	public uint m_tempCrimeRate;
	public uint m_tempLevel;
	public uint m_tempLevel1;
	public uint m_tempLevel2;
	public uint m_tempLevel3;
	public uint m_tempLevel4;
	public uint m_tempLevel5;
	public uint m_tempBuildingArea;
	public uint m_finalHomeOrWorkCount;
	public uint m_finalAliveCount;
	public uint m_finalEmptyCount;
	public uint m_finalBuildingArea;
	public ushort m_tempBuildingCount;
	public ushort m_tempAbandonedCount;
	public ushort m_tempBurnedCount;
	public ushort m_tempCollapsedCount;
	public ushort m_finalBuildingCount;
	public ushort m_finalAbandonedCount;
	public ushort m_finalBurnedCount;
	public ushort m_finalCollapsedCount;
	/// <summary>
	/// Final health, happiness, crime rate and level are rounded averages, while final levels 1 to
	/// 5 are percentage shares.
	/// </summary>
	public byte m_finalHealth;
	public byte m_finalHappiness;
	public byte m_finalCrimeRate;
	public byte m_finalLevel;
	public byte m_finalLevel1;
	public byte m_finalLevel2;
	public byte m_finalLevel3;
	public byte m_finalLevel4;
	public byte m_finalLevel5;

	/// <summary>
	/// Merges only the temp sums, so several sources can be combined before one Update. The final
	/// fields are left untouched.
	/// </summary>
	public void Add(ref DistrictPrivateData data)
	{
		m_tempHomeOrWorkCount += data.m_tempHomeOrWorkCount;
		m_tempAliveCount += data.m_tempAliveCount;
		m_tempEmptyCount += data.m_tempEmptyCount;
		m_tempHealth += data.m_tempHealth;
		m_tempHappiness += data.m_tempHappiness;
		m_tempCrimeRate += data.m_tempCrimeRate;
		m_tempLevel += data.m_tempLevel;
		m_tempLevel1 += data.m_tempLevel1;
		m_tempLevel2 += data.m_tempLevel2;
		m_tempLevel3 += data.m_tempLevel3;
		m_tempLevel4 += data.m_tempLevel4;
		m_tempLevel5 += data.m_tempLevel5;
		m_tempBuildingArea += data.m_tempBuildingArea;
		m_tempBuildingCount += data.m_tempBuildingCount;
		m_tempAbandonedCount += data.m_tempAbandonedCount;
		m_tempBurnedCount += data.m_tempBurnedCount;
		m_tempCollapsedCount += data.m_tempCollapsedCount;
	}

	public void Update()
	{
		// These counts are copied as they are, and only the four values below become averages.
		m_finalBuildingArea = m_tempBuildingArea;
		m_finalBuildingCount = m_tempBuildingCount;
		m_finalAbandonedCount = m_tempAbandonedCount;
		m_finalBurnedCount = m_tempBurnedCount;
		m_finalCollapsedCount = m_tempCollapsedCount;
		m_finalHomeOrWorkCount = m_tempHomeOrWorkCount;
		m_finalAliveCount = m_tempAliveCount;
		m_finalEmptyCount = m_tempEmptyCount;
		// With zero units the divisions would fail, so the averages fall back to 0.
		if (m_tempHomeOrWorkCount != 0)
		{
			// Adding half the divisor rounds to the nearest value. For example, a temp level of 30
			// over 20 units gives (1500 + 10) / 20 = 75, and a happiness sum of 1030 over 20 gives
			// (1030 + 10) / 20 = 52.
			m_finalLevel = (byte)((m_tempLevel * 50 + (m_tempHomeOrWorkCount >> 1)) / m_tempHomeOrWorkCount);
			m_finalHealth = (byte)((m_tempHealth + (m_tempHomeOrWorkCount >> 1)) / m_tempHomeOrWorkCount);
			m_finalHappiness = (byte)((m_tempHappiness + (m_tempHomeOrWorkCount >> 1)) / m_tempHomeOrWorkCount);
			m_finalCrimeRate = (byte)((m_tempCrimeRate + (m_tempHomeOrWorkCount >> 1)) / m_tempHomeOrWorkCount);
		}
		else
		{
			m_finalLevel = 0;
			m_finalHealth = 0;
			m_finalHappiness = 0;
			m_finalCrimeRate = 0;
		}
		// Each level takes its rounded share of the percentage still left, measured against the
		// units not yet assigned. Rounding error therefore moves to later levels, and the five
		// values sum to exactly 100. For temps 1,1,1,0,0 this gives (100 + 1) / 3 = 33, then (67 +
		// 1) / 2 = 34, then 33, then 0 and 0.
		uint num = m_tempLevel1 + m_tempLevel2 + m_tempLevel3 + m_tempLevel4 + m_tempLevel5;
		int num2 = 100;
		if (num != 0)
		{
			// The operands are widened to ulong so that tally × percent cannot overflow uint.
			m_finalLevel1 = (byte)(((ulong)m_tempLevel1 * (ulong)num2 + (num >> 1)) / num);
			num2 -= m_finalLevel1;
			num -= m_tempLevel1;
		}
		else
		{
			// When no units are counted, all 100 percent goes to level 1 so the shares still total
			// 100.
			m_finalLevel1 = (byte)num2;
			num2 = 0;
		}
		if (num != 0)
		{
			m_finalLevel2 = (byte)(((ulong)m_tempLevel2 * (ulong)num2 + (num >> 1)) / num);
			num2 -= m_finalLevel2;
			num -= m_tempLevel2;
		}
		else
		{
			m_finalLevel2 = 0;
		}
		if (num != 0)
		{
			m_finalLevel3 = (byte)(((ulong)m_tempLevel3 * (ulong)num2 + (num >> 1)) / num);
			num2 -= m_finalLevel3;
			num -= m_tempLevel3;
		}
		else
		{
			m_finalLevel3 = 0;
		}
		if (num != 0)
		{
			m_finalLevel4 = (byte)(((ulong)m_tempLevel4 * (ulong)num2 + (num >> 1)) / num);
			num2 -= m_finalLevel4;
			num -= m_tempLevel4;
		}
		else
		{
			m_finalLevel4 = 0;
		}
		if (num != 0)
		{
			m_finalLevel5 = (byte)(((ulong)m_tempLevel5 * (ulong)num2 + (num >> 1)) / num);
		}
		else
		{
			m_finalLevel5 = 0;
		}
	}

	/// <summary>
	/// Only the temp sums are cleared, so the final values stay readable until the next Update.
	/// </summary>
	public void Reset()
	{
		m_tempHomeOrWorkCount = 0u;
		m_tempAliveCount = 0u;
		m_tempEmptyCount = 0u;
		m_tempHealth = 0u;
		m_tempHappiness = 0u;
		m_tempCrimeRate = 0u;
		m_tempLevel = 0u;
		m_tempLevel1 = 0u;
		m_tempLevel2 = 0u;
		m_tempLevel3 = 0u;
		m_tempLevel4 = 0u;
		m_tempLevel5 = 0u;
		m_tempBuildingArea = 0u;
		m_tempBuildingCount = 0;
		m_tempAbandonedCount = 0;
		m_tempBurnedCount = 0;
		m_tempCollapsedCount = 0;
	}

	/// <summary>
	/// Copies as many of the five shares as the buffer holds, starting with level 1. Any buffer
	/// slots beyond five are left unchanged.
	/// </summary>
	public void GetLevelPercentages(int[] buffer)
	{
		int num = buffer.Length;
		if (num >= 1)
		{
			buffer[0] = m_finalLevel1;
		}
		if (num >= 2)
		{
			buffer[1] = m_finalLevel2;
		}
		if (num >= 3)
		{
			buffer[2] = m_finalLevel3;
		}
		if (num >= 4)
		{
			buffer[3] = m_finalLevel4;
		}
		if (num >= 5)
		{
			buffer[4] = m_finalLevel5;
		}
	}

	public void Serialize(DataSerializer s)
	{
		// The writes follow the same blocks and order as the version branches in Deserialize. A
		// change here needs a matching change there, or later fields will be read from the wrong
		// offsets.
		s.WriteUInt24(m_tempHomeOrWorkCount);
		s.WriteUInt24(m_tempEmptyCount);
		s.WriteUInt32(m_tempHappiness);
		s.WriteUInt24(m_tempLevel);
		s.WriteUInt24(m_finalHomeOrWorkCount);
		s.WriteUInt24(m_finalEmptyCount);
		s.WriteUInt8(m_finalHappiness);
		s.WriteUInt8(m_finalLevel);
		s.WriteUInt24(m_tempLevel1);
		s.WriteUInt24(m_tempLevel2);
		s.WriteUInt24(m_tempLevel3);
		s.WriteUInt24(m_tempLevel4);
		s.WriteUInt24(m_tempLevel5);
		s.WriteUInt8(m_finalLevel1);
		s.WriteUInt8(m_finalLevel2);
		s.WriteUInt8(m_finalLevel3);
		s.WriteUInt8(m_finalLevel4);
		s.WriteUInt8(m_finalLevel5);
		s.WriteUInt32(m_tempHealth);
		s.WriteUInt8(m_finalHealth);
		s.WriteUInt24(m_tempBuildingArea);
		s.WriteUInt24(m_finalBuildingArea);
		s.WriteUInt16(m_tempBuildingCount);
		s.WriteUInt16(m_tempAbandonedCount);
		s.WriteUInt16(m_tempBurnedCount);
		s.WriteUInt16(m_finalBuildingCount);
		s.WriteUInt16(m_finalAbandonedCount);
		s.WriteUInt16(m_finalBurnedCount);
		s.WriteUInt24(m_tempAliveCount);
		s.WriteUInt24(m_finalAliveCount);
		s.WriteUInt32(m_tempCrimeRate);
		s.WriteUInt8(m_finalCrimeRate);
		s.WriteUInt16(m_tempCollapsedCount);
		s.WriteUInt16(m_finalCollapsedCount);
	}

	public void Deserialize(DataSerializer s)
	{
		// Versions 65 and 66 have no empty-count fields, so both are zeroed there.
		if (s.version >= 67)
		{
			m_tempHomeOrWorkCount = s.ReadUInt24();
			m_tempEmptyCount = s.ReadUInt24();
			m_tempHappiness = s.ReadUInt32();
			m_tempLevel = s.ReadUInt24();
			m_finalHomeOrWorkCount = s.ReadUInt24();
			m_finalEmptyCount = s.ReadUInt24();
			m_finalHappiness = (byte)s.ReadUInt8();
			m_finalLevel = (byte)s.ReadUInt8();
		}
		else if (s.version >= 65)
		{
			m_tempHomeOrWorkCount = s.ReadUInt24();
			m_tempEmptyCount = 0u;
			m_tempHappiness = s.ReadUInt32();
			m_tempLevel = s.ReadUInt24();
			m_finalHomeOrWorkCount = s.ReadUInt24();
			m_finalEmptyCount = 0u;
			m_finalHappiness = (byte)s.ReadUInt8();
			m_finalLevel = (byte)s.ReadUInt8();
		}
		else
		{
			// Before version 65 the layout differs. Happiness, present only from version 64, comes
			// first, and every value, final bytes included, is stored as 24 bits.
			if (s.version >= 64)
			{
				m_tempHappiness = s.ReadUInt24();
				m_finalHappiness = (byte)s.ReadUInt24();
			}
			else
			{
				m_tempHappiness = 0u;
				m_finalHappiness = 0;
			}
			m_tempHomeOrWorkCount = s.ReadUInt24();
			m_finalHomeOrWorkCount = s.ReadUInt24();
			m_tempLevel = s.ReadUInt24();
			m_finalLevel = (byte)s.ReadUInt24();
			m_tempEmptyCount = 0u;
			m_finalEmptyCount = 0u;
		}
		// Each later block is read only if the save is at least the version that added it.
		// Otherwise its fields are zeroed, and the finals stay zero until an Update recomputes
		// them from the temp sums present at that time.
		if (s.version >= 117)
		{
			m_tempLevel1 = s.ReadUInt24();
			m_tempLevel2 = s.ReadUInt24();
			m_tempLevel3 = s.ReadUInt24();
			m_tempLevel4 = s.ReadUInt24();
			m_tempLevel5 = s.ReadUInt24();
			m_finalLevel1 = (byte)s.ReadUInt8();
			m_finalLevel2 = (byte)s.ReadUInt8();
			m_finalLevel3 = (byte)s.ReadUInt8();
			m_finalLevel4 = (byte)s.ReadUInt8();
			m_finalLevel5 = (byte)s.ReadUInt8();
		}
		else
		{
			m_tempLevel1 = 0u;
			m_tempLevel2 = 0u;
			m_tempLevel3 = 0u;
			m_tempLevel4 = 0u;
			m_tempLevel5 = 0u;
			m_finalLevel1 = 0;
			m_finalLevel2 = 0;
			m_finalLevel3 = 0;
			m_finalLevel4 = 0;
			m_finalLevel5 = 0;
		}
		if (s.version >= 142)
		{
			m_tempHealth = s.ReadUInt32();
			m_finalHealth = (byte)s.ReadUInt8();
		}
		else
		{
			m_tempHealth = 0u;
			m_finalHealth = 0;
		}
		if (s.version >= 143)
		{
			m_tempBuildingArea = s.ReadUInt24();
			m_finalBuildingArea = s.ReadUInt24();
			m_tempBuildingCount = (ushort)s.ReadUInt16();
			m_tempAbandonedCount = (ushort)s.ReadUInt16();
			m_tempBurnedCount = (ushort)s.ReadUInt16();
			m_finalBuildingCount = (ushort)s.ReadUInt16();
			m_finalAbandonedCount = (ushort)s.ReadUInt16();
			m_finalBurnedCount = (ushort)s.ReadUInt16();
		}
		else
		{
			m_tempBuildingArea = 0u;
			m_finalBuildingArea = 0u;
			m_tempBuildingCount = 0;
			m_tempAbandonedCount = 0;
			m_tempBurnedCount = 0;
			m_finalBuildingCount = 0;
			m_finalAbandonedCount = 0;
			m_finalBurnedCount = 0;
		}
		if (s.version >= 145)
		{
			m_tempAliveCount = s.ReadUInt24();
			m_finalAliveCount = s.ReadUInt24();
		}
		else
		{
			m_tempAliveCount = 0u;
			m_finalAliveCount = 0u;
		}
		if (s.version >= 181)
		{
			m_tempCrimeRate = s.ReadUInt32();
			m_finalCrimeRate = (byte)s.ReadUInt8();
		}
		else
		{
			m_tempCrimeRate = 0u;
			m_finalCrimeRate = 0;
		}
		if (s.version >= 256)
		{
			m_tempCollapsedCount = (ushort)s.ReadUInt16();
			m_finalCollapsedCount = (ushort)s.ReadUInt16();
		}
		else
		{
			m_tempCollapsedCount = 0;
			m_finalCollapsedCount = 0;
		}
	}
}
