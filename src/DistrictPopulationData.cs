/*
 * Tracks one district population count and a rolling record of its recent changes. m_tempCount
 * grows through Add and is cleared by Reset. Update compares it with the last final count, stores
 * the difference in one of sixteen delta slots and then makes the temp value final. The slot is
 * picked from the simulation frame index, so the slots fill in turn as the simulation runs.
 * GetWeeklyDelta sums the slots, and Serialize and Deserialize keep the whole state in one fixed
 * field order.
 */
using ColossalFramework.IO;
using UnityEngine;

public struct DistrictPopulationData
{
	public uint m_tempCount;
	public uint m_finalCount;
	public short m_delta0;
	public short m_delta1;
	public short m_delta2;
	public short m_delta3;
	public short m_delta4;
	public short m_delta5;
	public short m_delta6;
	public short m_delta7;
	public short m_delta8;
	public short m_delta9;
	public short m_delta10;
	public short m_delta11;
	public short m_delta12;
	public short m_delta13;
	public short m_delta14;
	public short m_delta15;

	public void Add(ref DistrictPopulationData data)
	{
		m_tempCount += data.m_tempCount;
	}

	public void Update()
	{
		uint currentFrameIndex = SimulationManager.instance.m_currentFrameIndex;
		// The subtraction happens in uint and the result is cast to int, so a drop comes out
		// negative: temp 90 and final 100 give -10. The clamp then fits the value into a short.
		short num = (short)Mathf.Clamp((int)(m_tempCount - m_finalCount), -32767, 32767);
		m_finalCount = m_tempCount;
		// Bits 8 to 11 of the frame index choose the slot, so the slot moves on every 256 frames
		// and wraps after 4096. For example, frame 0x1A37 gives (0x1A37 >> 8) & 0xF = 0xA, which
		// writes m_delta10. The value 15 lands in default.
		switch ((currentFrameIndex >> 8) & 0xF)
		{
		default:
			m_delta15 = num;
			break;
		case 0u:
			m_delta0 = num;
			break;
		case 1u:
			m_delta1 = num;
			break;
		case 2u:
			m_delta2 = num;
			break;
		case 3u:
			m_delta3 = num;
			break;
		case 4u:
			m_delta4 = num;
			break;
		case 5u:
			m_delta5 = num;
			break;
		case 6u:
			m_delta6 = num;
			break;
		case 7u:
			m_delta7 = num;
			break;
		case 8u:
			m_delta8 = num;
			break;
		case 9u:
			m_delta9 = num;
			break;
		case 10u:
			m_delta10 = num;
			break;
		case 11u:
			m_delta11 = num;
			break;
		case 12u:
			m_delta12 = num;
			break;
		case 13u:
			m_delta13 = num;
			break;
		case 14u:
			m_delta14 = num;
			break;
		}
	}

	public void Reset()
	{
		m_tempCount = 0u;
	}

	public int GetWeeklyDelta()
	{
		// Each short is promoted to int before adding, so the sum of sixteen slots, at most 16 ×
		// 32767, cannot overflow.
		return m_delta0 + m_delta1 + m_delta2 + m_delta3 + m_delta4 + m_delta5 + m_delta6 + m_delta7 + m_delta8 + m_delta9 + m_delta10 + m_delta11 + m_delta12 + m_delta13 + m_delta14 + m_delta15;
	}

	public void Serialize(DataSerializer s)
	{
		s.WriteUInt24(m_tempCount);
		s.WriteUInt24(m_finalCount);
		s.WriteInt16(m_delta0);
		s.WriteInt16(m_delta1);
		s.WriteInt16(m_delta2);
		s.WriteInt16(m_delta3);
		s.WriteInt16(m_delta4);
		s.WriteInt16(m_delta5);
		s.WriteInt16(m_delta6);
		s.WriteInt16(m_delta7);
		s.WriteInt16(m_delta8);
		s.WriteInt16(m_delta9);
		s.WriteInt16(m_delta10);
		s.WriteInt16(m_delta11);
		s.WriteInt16(m_delta12);
		s.WriteInt16(m_delta13);
		s.WriteInt16(m_delta14);
		s.WriteInt16(m_delta15);
	}

	public void Deserialize(DataSerializer s)
	{
		m_tempCount = s.ReadUInt24();
		m_finalCount = s.ReadUInt24();
		// Saves older than format version 158 hold no deltas. In that case every slot starts at
		// zero, and the weekly delta builds up again from later Update calls.
		if (s.version >= 158)
		{
			m_delta0 = (short)s.ReadInt16();
			m_delta1 = (short)s.ReadInt16();
			m_delta2 = (short)s.ReadInt16();
			m_delta3 = (short)s.ReadInt16();
			m_delta4 = (short)s.ReadInt16();
			m_delta5 = (short)s.ReadInt16();
			m_delta6 = (short)s.ReadInt16();
			m_delta7 = (short)s.ReadInt16();
			m_delta8 = (short)s.ReadInt16();
			m_delta9 = (short)s.ReadInt16();
			m_delta10 = (short)s.ReadInt16();
			m_delta11 = (short)s.ReadInt16();
			m_delta12 = (short)s.ReadInt16();
			m_delta13 = (short)s.ReadInt16();
			m_delta14 = (short)s.ReadInt16();
			m_delta15 = (short)s.ReadInt16();
			return;
		}
		m_delta0 = 0;
		m_delta1 = 0;
		m_delta2 = 0;
		m_delta3 = 0;
		m_delta4 = 0;
		m_delta5 = 0;
		m_delta6 = 0;
		m_delta7 = 0;
		m_delta8 = 0;
		m_delta9 = 0;
		m_delta10 = 0;
		m_delta11 = 0;
		m_delta12 = 0;
		m_delta13 = 0;
		m_delta14 = 0;
		m_delta15 = 0;
	}
}
