/*
 * Accumulates per-district consumption and service tallies. Add sums another record's temp fields,
 * and Update publishes them as final values, turning garbage piles and water pollution into
 * per-building averages. Reset zeroes only the temp fields, so readers see the last completed
 * totals while new ones build up. Serialize and Deserialize share one field order, with dead and
 * sick counts, import and export, and heating gated on stream versions 108, 110 and 234.
 */
using System;
using ColossalFramework.IO;

[Serializable]
public struct DistrictConsumptionData {
	public uint m_tempElectricityConsumption;

	public uint m_tempHeatingConsumption;

	public uint m_tempWaterConsumption;

	public uint m_tempSewageAccumulation;

	public uint m_tempGarbageAccumulation;

	public uint m_tempIncomeAccumulation;

	public uint m_tempWaterPollution;

	public uint m_tempGarbagePiles;

	public uint m_tempDeadCount;

	public uint m_tempSickCount;

	public uint m_tempExportAmount;

	public uint m_tempImportAmount;

	public uint m_finalElectricityConsumption;

	public uint m_finalHeatingConsumption;

	public uint m_finalWaterConsumption;

	public uint m_finalSewageAccumulation;

	public uint m_finalGarbageAccumulation;

	public uint m_finalIncomeAccumulation;

	public uint m_finalDeadCount;

	public uint m_finalSickCount;

	public uint m_finalExportAmount;

	public uint m_finalImportAmount;

	/// <summary>
	/// Sixteen bits wide, matching its two-byte field in Serialize; Update divides the pile and
	/// pollution totals by it.
	/// </summary>
	public ushort m_tempBuildingCount;

	public ushort m_finalBuildingCount;

	/// <summary>
	/// Stored as bytes because Update puts per-building averages here, not totals.
	/// </summary>
	public byte m_finalGarbagePiles;

	public byte m_finalWaterPollution;

	public void Add(ref DistrictConsumptionData data)
	{
		m_tempBuildingCount += data.m_tempBuildingCount;
		m_tempElectricityConsumption += data.m_tempElectricityConsumption;
		m_tempHeatingConsumption += data.m_tempHeatingConsumption;
		m_tempWaterConsumption += data.m_tempWaterConsumption;
		m_tempSewageAccumulation += data.m_tempSewageAccumulation;
		m_tempGarbageAccumulation += data.m_tempGarbageAccumulation;
		m_tempIncomeAccumulation += data.m_tempIncomeAccumulation;
		m_tempWaterPollution += data.m_tempWaterPollution;
		m_tempGarbagePiles += data.m_tempGarbagePiles;
		m_tempDeadCount += data.m_tempDeadCount;
		m_tempSickCount += data.m_tempSickCount;
		m_tempExportAmount += data.m_tempExportAmount;
		m_tempImportAmount += data.m_tempImportAmount;
	}

	public void Update()
	{
		m_finalBuildingCount = m_tempBuildingCount;
		if (m_tempBuildingCount != 0)
		{
			// Adding half the building count before dividing rounds to nearest. For example, 7
			// piles over 4 buildings gives (7 + 2) / 4 = 2. A result over 255 keeps only its low
			// eight bits after the byte cast.
			m_finalGarbagePiles = (byte)((m_tempGarbagePiles + (m_tempBuildingCount >> 1)) / m_tempBuildingCount);
			m_finalWaterPollution = (byte)((m_tempWaterPollution + (m_tempBuildingCount >> 1)) / m_tempBuildingCount);
		}
		else
		{
			// With no buildings there is nothing to average, and dividing by zero would throw, so
			// both averages are zero.
			m_finalGarbagePiles = 0;
			m_finalWaterPollution = 0;
		}
		m_finalElectricityConsumption = m_tempElectricityConsumption;
		m_finalHeatingConsumption = m_tempHeatingConsumption;
		m_finalWaterConsumption = m_tempWaterConsumption;
		m_finalSewageAccumulation = m_tempSewageAccumulation;
		m_finalGarbageAccumulation = m_tempGarbageAccumulation;
		m_finalIncomeAccumulation = m_tempIncomeAccumulation;
		m_finalDeadCount = m_tempDeadCount;
		m_finalSickCount = m_tempSickCount;
		m_finalExportAmount = m_tempExportAmount;
		m_finalImportAmount = m_tempImportAmount;
	}

	public void Reset()
	{
		m_tempBuildingCount = 0;
		m_tempElectricityConsumption = 0u;
		m_tempHeatingConsumption = 0u;
		m_tempWaterConsumption = 0u;
		m_tempSewageAccumulation = 0u;
		m_tempGarbageAccumulation = 0u;
		m_tempIncomeAccumulation = 0u;
		m_tempWaterPollution = 0u;
		m_tempGarbagePiles = 0u;
		m_tempDeadCount = 0u;
		m_tempSickCount = 0u;
		m_tempExportAmount = 0u;
		m_tempImportAmount = 0u;
	}

	public void Serialize(DataSerializer s)
	{
		// The 24-bit fields hold values up to 16777215, while income, import and export take 32
		// bits.
		s.WriteUInt24(m_tempElectricityConsumption);
		s.WriteUInt24(m_tempWaterConsumption);
		s.WriteUInt24(m_tempSewageAccumulation);
		s.WriteUInt24(m_tempGarbageAccumulation);
		s.WriteUInt32(m_tempIncomeAccumulation);
		s.WriteUInt16(m_tempBuildingCount);
		s.WriteUInt24(m_tempGarbagePiles);
		s.WriteUInt24(m_tempWaterPollution);
		s.WriteUInt24(m_tempDeadCount);
		s.WriteUInt24(m_tempSickCount);
		s.WriteUInt24(m_finalDeadCount);
		s.WriteUInt24(m_finalSickCount);
		s.WriteUInt32(m_tempExportAmount);
		s.WriteUInt32(m_tempImportAmount);
		s.WriteUInt32(m_finalExportAmount);
		s.WriteUInt32(m_finalImportAmount);
		// The final values follow the temp block, and heating is appended after the final garbage
		// and pollution bytes, matching the read order in Deserialize.
		s.WriteUInt24(m_finalElectricityConsumption);
		s.WriteUInt24(m_finalWaterConsumption);
		s.WriteUInt24(m_finalSewageAccumulation);
		s.WriteUInt24(m_finalGarbageAccumulation);
		s.WriteUInt32(m_finalIncomeAccumulation);
		s.WriteUInt16(m_finalBuildingCount);
		s.WriteUInt8(m_finalGarbagePiles);
		s.WriteUInt8(m_finalWaterPollution);
		s.WriteUInt24(m_tempHeatingConsumption);
		s.WriteUInt24(m_finalHeatingConsumption);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempElectricityConsumption = s.ReadUInt24();
		m_tempWaterConsumption = s.ReadUInt24();
		m_tempSewageAccumulation = s.ReadUInt24();
		m_tempGarbageAccumulation = s.ReadUInt24();
		m_tempIncomeAccumulation = s.ReadUInt32();
		// The cast narrows the read value back to the ushort field.
		m_tempBuildingCount = (ushort)s.ReadUInt16();
		m_tempGarbagePiles = s.ReadUInt24();
		m_tempWaterPollution = s.ReadUInt24();
		// Each version gate mirrors a block of Serialize. Streams older than the gate hold no
		// bytes for that block, so its fields are zeroed and reading continues with the next
		// block.
		if (s.version >= 108u)
		{
			m_tempDeadCount = s.ReadUInt24();
			m_tempSickCount = s.ReadUInt24();
		}
		else
		{
			m_tempDeadCount = 0u;
			m_tempSickCount = 0u;
		}
		if (s.version >= 110u)
		{
			m_finalDeadCount = s.ReadUInt24();
			m_finalSickCount = s.ReadUInt24();
			m_tempExportAmount = s.ReadUInt32();
			m_tempImportAmount = s.ReadUInt32();
			m_finalExportAmount = s.ReadUInt32();
			m_finalImportAmount = s.ReadUInt32();
		}
		else
		{
			m_finalDeadCount = 0u;
			m_finalSickCount = 0u;
			m_tempExportAmount = 0u;
			m_tempImportAmount = 0u;
			m_finalExportAmount = 0u;
			m_finalImportAmount = 0u;
		}
		m_finalElectricityConsumption = s.ReadUInt24();
		m_finalWaterConsumption = s.ReadUInt24();
		m_finalSewageAccumulation = s.ReadUInt24();
		m_finalGarbageAccumulation = s.ReadUInt24();
		m_finalIncomeAccumulation = s.ReadUInt32();
		m_finalBuildingCount = (ushort)s.ReadUInt16();
		// Read as single bytes, matching the averages written by Serialize.
		m_finalGarbagePiles = (byte)s.ReadUInt8();
		m_finalWaterPollution = (byte)s.ReadUInt8();
		// Streams below version 234 have no heating values, so both start at zero.
		if (s.version >= 234u)
		{
			m_tempHeatingConsumption = s.ReadUInt24();
			m_finalHeatingConsumption = s.ReadUInt24();
		}
		else
		{
			m_tempHeatingConsumption = 0u;
			m_finalHeatingConsumption = 0u;
		}
	}
}
