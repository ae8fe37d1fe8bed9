/*
 * Accumulates resource figures for an area. Add sums the temp fields, either from another record
 * or from one buffer's amount, incoming transfer and capacity. Update copies every temp field into
 * its final twin. Reset and ResetBuffers clear temp fields while the finals keep the last
 * published values. Serialize and Deserialize must keep the same field order, and import and
 * export are read only from streams at version 111010 or later.
 */
using System;
using ColossalFramework.IO;

[Serializable]
public struct DistrictAreaResourceData {
	public uint m_tempConsumption;

	public uint m_tempProduction;

	public uint m_tempBufferAmount;

	public uint m_tempIncomingTransfer;

	public uint m_tempBufferCapacity;

	public uint m_tempImport;

	public uint m_tempExport;

	public uint m_finalConsumption;

	public uint m_finalProduction;

	public uint m_finalBufferAmount;

	public uint m_finalIncomingTransfer;

	public uint m_finalBufferCapacity;

	public uint m_finalImport;

	public uint m_finalExport;

	public void Add(ref DistrictAreaResourceData data)
	{
		m_tempConsumption += data.m_tempConsumption;
		m_tempProduction += data.m_tempProduction;
		m_tempBufferAmount += data.m_tempBufferAmount;
		m_tempIncomingTransfer += data.m_tempIncomingTransfer;
		m_tempBufferCapacity += data.m_tempBufferCapacity;
		m_tempImport += data.m_tempImport;
		m_tempExport += data.m_tempExport;
	}

	/// <summary>
	/// Each int is cast to uint, so a negative argument wraps to a large value; only the three
	/// buffer fields change, leaving consumption, production, import and export untouched.
	/// </summary>
	public void Add(int amount, int incoming, int capacity)
	{
		m_tempBufferAmount += (uint)amount;
		m_tempIncomingTransfer += (uint)incoming;
		m_tempBufferCapacity += (uint)capacity;
	}

	public void Update()
	{
		m_finalConsumption = m_tempConsumption;
		m_finalProduction = m_tempProduction;
		m_finalBufferAmount = m_tempBufferAmount;
		m_finalIncomingTransfer = m_tempIncomingTransfer;
		m_finalBufferCapacity = m_tempBufferCapacity;
		m_finalImport = m_tempImport;
		m_finalExport = m_tempExport;
	}

	public void Reset()
	{
		m_tempConsumption = 0u;
		m_tempProduction = 0u;
		m_tempBufferAmount = 0u;
		m_tempIncomingTransfer = 0u;
		m_tempBufferCapacity = 0u;
		m_tempImport = 0u;
		m_tempExport = 0u;
	}

	/// <summary>
	/// Clears only the buffer fields, so consumption, production, import and export totals keep
	/// accumulating.
	/// </summary>
	public void ResetBuffers()
	{
		m_tempBufferAmount = 0u;
		m_tempIncomingTransfer = 0u;
		m_tempBufferCapacity = 0u;
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt32(m_tempConsumption);
		s.WriteUInt32(m_tempProduction);
		s.WriteUInt32(m_tempBufferAmount);
		s.WriteUInt32(m_tempIncomingTransfer);
		s.WriteUInt32(m_tempBufferCapacity);
		s.WriteUInt32(m_finalConsumption);
		s.WriteUInt32(m_finalProduction);
		s.WriteUInt32(m_finalBufferAmount);
		s.WriteUInt32(m_finalIncomingTransfer);
		s.WriteUInt32(m_finalBufferCapacity);
		// Import and export are written last, matching Deserialize, which reads them only when the
		// stream version is at least 111010.
		s.WriteUInt32(m_tempImport);
		s.WriteUInt32(m_tempExport);
		s.WriteUInt32(m_finalImport);
		s.WriteUInt32(m_finalExport);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempConsumption = s.ReadUInt32();
		m_tempProduction = s.ReadUInt32();
		m_tempBufferAmount = s.ReadUInt32();
		m_tempIncomingTransfer = s.ReadUInt32();
		m_tempBufferCapacity = s.ReadUInt32();
		m_finalConsumption = s.ReadUInt32();
		m_finalProduction = s.ReadUInt32();
		m_finalBufferAmount = s.ReadUInt32();
		m_finalIncomingTransfer = s.ReadUInt32();
		m_finalBufferCapacity = s.ReadUInt32();
		if (s.version >= 111010u)
		{
			m_tempImport = s.ReadUInt32();
			m_tempExport = s.ReadUInt32();
			m_finalImport = s.ReadUInt32();
			m_finalExport = s.ReadUInt32();
		}
		else
		{
			// Streams below that version carry no import or export values, so nothing is read for
			// them and they start at zero.
			m_tempImport = 0u;
			m_tempExport = 0u;
			m_finalImport = 0u;
			m_finalExport = 0u;
		}
	}
}
