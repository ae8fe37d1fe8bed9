using ColossalFramework.IO;
using UnityEngine;

// A place where water enters or leaves the water simulation: m_type 0 is a free slot, 1 a natural
// source (its water is reset each step), 2 and 3 facilities that take water in at m_inputPosition
// and let it out at m_outputPosition (3 also cleans it), up to m_target height.
public struct WaterSource
{
	public Vector3 m_inputPosition;
	public Vector3 m_outputPosition;
	public uint m_inputRate;
	public uint m_outputRate;
	public uint m_water;
	public uint m_pollution;
	public uint m_flow;
	public ushort m_target;
	public ushort m_type;

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt16(m_type);
		s.WriteVector3(m_inputPosition);
		s.WriteVector3(m_outputPosition);
		s.WriteUInt32(m_inputRate);
		s.WriteUInt32(m_outputRate);
		s.WriteUInt32(m_water);
		s.WriteUInt32(m_pollution);
		s.WriteUInt32(m_flow);
		s.WriteUInt16(m_target);
	}

	public void Deserialize(DataSerializer s)
	{
		m_type = (ushort)s.ReadUInt16();
		m_inputPosition = s.ReadVector3();
		m_outputPosition = s.ReadVector3();
		m_inputRate = s.ReadUInt32();
		m_outputRate = s.ReadUInt32();
		m_water = s.ReadUInt32();
		m_pollution = s.ReadUInt32();
		m_flow = s.ReadUInt32();
		m_target = (ushort)s.ReadUInt16();
	}
}
