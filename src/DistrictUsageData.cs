/*
 * Uses the same two-stage scheme as the production record, for four usages. Add sums the temp
 * fields, Update copies each temp into its final, and Reset zeroes the temps only. Serialize
 * writes the four temps and then the four finals, and Deserialize must read them back in that
 * order.
 */
using ColossalFramework.IO;

// The service amounts that a district's buildings took from their own stores in a period.
public struct DistrictUsageData
{
	public uint m_tempElectricityUsage;

	public uint m_tempHeatingUsage;

	public uint m_tempWaterUsage;

	public uint m_tempSewageUsage;

	public uint m_finalElectricityUsage;

	public uint m_finalHeatingUsage;

	public uint m_finalWaterUsage;

	public uint m_finalSewageUsage;

	public void Add(ref DistrictUsageData data)
	{
		m_tempElectricityUsage += data.m_tempElectricityUsage;
		m_tempHeatingUsage += data.m_tempHeatingUsage;
		m_tempWaterUsage += data.m_tempWaterUsage;
		m_tempSewageUsage += data.m_tempSewageUsage;
	}

	/// <summary>
	/// Must come before Reset in a period. Reversing the two would copy cleared temps and leave
	/// every final at 0.
	/// </summary>
	public void Update()
	{
		m_finalElectricityUsage = m_tempElectricityUsage;
		m_finalHeatingUsage = m_tempHeatingUsage;
		m_finalWaterUsage = m_tempWaterUsage;
		m_finalSewageUsage = m_tempSewageUsage;
	}

	public void Reset()
	{
		m_tempElectricityUsage = 0u;
		m_tempHeatingUsage = 0u;
		m_tempWaterUsage = 0u;
		m_tempSewageUsage = 0u;
	}

	// Field order is the file format and must match Deserialize.
	public void Serialize(DataSerializer s)
	{
		s.WriteUInt32(m_tempElectricityUsage);
		s.WriteUInt32(m_tempHeatingUsage);
		s.WriteUInt32(m_tempWaterUsage);
		s.WriteUInt32(m_tempSewageUsage);
		s.WriteUInt32(m_finalElectricityUsage);
		s.WriteUInt32(m_finalHeatingUsage);
		s.WriteUInt32(m_finalWaterUsage);
		s.WriteUInt32(m_finalSewageUsage);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempElectricityUsage = s.ReadUInt32();
		m_tempHeatingUsage = s.ReadUInt32();
		m_tempWaterUsage = s.ReadUInt32();
		m_tempSewageUsage = s.ReadUInt32();
		m_finalElectricityUsage = s.ReadUInt32();
		m_finalHeatingUsage = s.ReadUInt32();
		m_finalWaterUsage = s.ReadUInt32();
		m_finalSewageUsage = s.ReadUInt32();
	}
}
