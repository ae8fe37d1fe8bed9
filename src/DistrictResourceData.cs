/*
 * Tracks per-district amounts of ore, oil, forestry, agricultural goods, goods and mail in three
 * stages. Reset clears the temp counters and Add sums other records into them. Update reads temp
 * to blend the previous final and the new temp into a running average, then copies temp into
 * final, so it must run before temp is cleared again. Serialize and Deserialize store all eighteen
 * counters in a fixed order, filling defaults for fields that older streams lack.
 */
using ColossalFramework.IO;

public struct DistrictResourceData
{
	public void Add(ref DistrictResourceData data)
	{
		m_tempOre += data.m_tempOre;
		m_tempOil += data.m_tempOil;
		m_tempForestry += data.m_tempForestry;
		m_tempAgricultural += data.m_tempAgricultural;
		m_tempGoods += data.m_tempGoods;
		m_tempMail += data.m_tempMail;
	}

	/// <summary>
	/// Each new average keeps 18/20 of the old one and adds 1/20 each of final and temp; the +18
	/// rounds upward, so a steady value is held. For example, average 0 with final and temp both 1
	/// gives (0+1+1+18)/20 = 1. Average 100, final 200, temp 300 gives 2318/20 = 115.
	/// </summary>
	public void Update()
	{
		m_averageOre = (m_averageOre * 18u + m_finalOre + m_tempOre + 18u) / 20u;
		m_averageOil = (m_averageOil * 18u + m_finalOil + m_tempOil + 18u) / 20u;
		m_averageForestry = (m_averageForestry * 18u + m_finalForestry + m_tempForestry + 18u) / 20u;
		m_averageAgricultural = (m_averageAgricultural * 18u + m_finalAgricultural + m_tempAgricultural + 18u) / 20u;
		m_averageGoods = (m_averageGoods * 18u + m_finalGoods + m_tempGoods + 18u) / 20u;
		m_averageMail = (m_averageMail * 18u + m_finalMail + m_tempMail + 18u) / 20u;
		m_finalOre = m_tempOre;
		m_finalOil = m_tempOil;
		m_finalForestry = m_tempForestry;
		m_finalAgricultural = m_tempAgricultural;
		m_finalGoods = m_tempGoods;
		m_finalMail = m_tempMail;
	}

	public void Reset()
	{
		m_tempOre = 0u;
		m_tempOil = 0u;
		m_tempForestry = 0u;
		m_tempAgricultural = 0u;
		m_tempGoods = 0u;
		m_tempMail = 0u;
	}

	/// <summary>
	/// Mail is written last, after the averages, so the version checks in Deserialize can skip it
	/// for older streams; the two orders must stay in step.
	/// </summary>
	public void Serialize(DataSerializer s)
	{
		s.WriteUInt32(m_tempOre);
		s.WriteUInt32(m_tempOil);
		s.WriteUInt32(m_tempForestry);
		s.WriteUInt32(m_tempAgricultural);
		s.WriteUInt32(m_tempGoods);
		s.WriteUInt32(m_finalOre);
		s.WriteUInt32(m_finalOil);
		s.WriteUInt32(m_finalForestry);
		s.WriteUInt32(m_finalAgricultural);
		s.WriteUInt32(m_finalGoods);
		s.WriteUInt32(m_averageOre);
		s.WriteUInt32(m_averageOil);
		s.WriteUInt32(m_averageForestry);
		s.WriteUInt32(m_averageAgricultural);
		s.WriteUInt32(m_averageGoods);
		s.WriteUInt32(m_tempMail);
		s.WriteUInt32(m_finalMail);
		s.WriteUInt32(m_averageMail);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempOre = s.ReadUInt32();
		m_tempOil = s.ReadUInt32();
		m_tempForestry = s.ReadUInt32();
		m_tempAgricultural = s.ReadUInt32();
		m_tempGoods = s.ReadUInt32();
		m_finalOre = s.ReadUInt32();
		m_finalOil = s.ReadUInt32();
		m_finalForestry = s.ReadUInt32();
		m_finalAgricultural = s.ReadUInt32();
		m_finalGoods = s.ReadUInt32();
		// Streams below version 122 carry no averages, so each average starts from the final value
		// instead of zero.
		if (s.version >= 122L)
		{
			m_averageOre = s.ReadUInt32();
			m_averageOil = s.ReadUInt32();
			m_averageForestry = s.ReadUInt32();
			m_averageAgricultural = s.ReadUInt32();
			m_averageGoods = s.ReadUInt32();
		}
		else
		{
			m_averageOre = m_finalOre;
			m_averageOil = m_finalOil;
			m_averageForestry = m_finalForestry;
			m_averageAgricultural = m_finalAgricultural;
			m_averageGoods = m_finalGoods;
		}
		// Mail counters exist only from version 111014 on; older streams leave all three at zero.
		if (s.version >= 111014L)
		{
			m_tempMail = s.ReadUInt32();
			m_finalMail = s.ReadUInt32();
			m_averageMail = s.ReadUInt32();
		}
		else
		{
			m_tempMail = 0u;
			m_finalMail = 0u;
			m_averageMail = 0u;
		}
	}

	public uint m_tempOre;

	public uint m_tempOil;

	public uint m_tempForestry;

	public uint m_tempAgricultural;

	public uint m_tempGoods;

	public uint m_tempMail;

	public uint m_finalOre;

	public uint m_finalOil;

	public uint m_finalForestry;

	public uint m_finalAgricultural;

	public uint m_finalGoods;

	public uint m_finalMail;

	public uint m_averageOre;

	public uint m_averageOil;

	public uint m_averageForestry;

	public uint m_averageAgricultural;

	public uint m_averageGoods;

	public uint m_averageMail;
}
