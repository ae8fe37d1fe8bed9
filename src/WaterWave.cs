using ColossalFramework.IO;
using UnityEngine;

// A wave of the water simulation: m_type 0 is a free slot, 1 a tsunami that raises the sea level at
// the map edge as its front passes, 2 an impact wave. Coordinates are water cells; the front moves
// out from (m_origX, m_origZ) along (m_dirX, m_dirZ), 64 time units a step.
public struct WaterWave
{
	// Cells the front travels per time unit: one cell every 16 units, four a step.
	private const int kTimePerCell = 16;

	// How many cells behind the front the sea stays raised.
	private const int kWaveLength = 64;

	public short m_delta;
	public short m_dirX;
	public short m_dirZ;
	public ushort m_origX;
	public ushort m_origZ;
	public ushort m_minX;
	public ushort m_minZ;
	public ushort m_maxX;
	public ushort m_maxZ;
	public ushort m_duration;
	public ushort m_currentTime;
	public ushort m_type;

	// The sea level at an edge cell while the wave passes: raised by m_delta between the front and
	// the wave's length behind it, inside the wave's area and while it lasts.
	public int GetSeaLevel(int seaLevel, int x, int z)
	{
		if (m_currentTime > m_duration || x < m_minX || x > m_maxX || z < m_minZ || z > m_maxZ)
		{
			return seaLevel;
		}
		float length = Mathf.Sqrt(m_dirX * m_dirX + m_dirZ * m_dirZ);
		if (length == 0f)
		{
			return seaLevel;
		}
		float distance = ((x - m_origX) * m_dirX + (z - m_origZ) * m_dirZ) / length;
		float front = m_currentTime / (float)kTimePerCell;
		if (distance <= front && distance >= front - kWaveLength)
		{
			return seaLevel + m_delta;
		}
		return seaLevel;
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt16(m_type);
		s.WriteInt16(m_delta);
		s.WriteInt16(m_dirX);
		s.WriteInt16(m_dirZ);
		s.WriteUInt16(m_origX);
		s.WriteUInt16(m_origZ);
		s.WriteUInt16(m_minX);
		s.WriteUInt16(m_minZ);
		s.WriteUInt16(m_maxX);
		s.WriteUInt16(m_maxZ);
		s.WriteUInt16(m_duration);
		s.WriteUInt16(m_currentTime);
	}

	public void Deserialize(DataSerializer s)
	{
		m_type = (ushort)s.ReadUInt16();
		m_delta = (short)s.ReadInt16();
		m_dirX = (short)s.ReadInt16();
		m_dirZ = (short)s.ReadInt16();
		m_origX = (ushort)s.ReadUInt16();
		m_origZ = (ushort)s.ReadUInt16();
		m_minX = (ushort)s.ReadUInt16();
		m_minZ = (ushort)s.ReadUInt16();
		m_maxX = (ushort)s.ReadUInt16();
		m_maxZ = (ushort)s.ReadUInt16();
		m_duration = (ushort)s.ReadUInt16();
		m_currentTime = (ushort)s.ReadUInt16();
	}
}
