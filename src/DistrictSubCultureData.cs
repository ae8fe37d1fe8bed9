/// <summary>
/// Accumulates a head count and count-weighted happiness in the temp fields during a pass; Update
/// publishes the count and rounded average, and Reset clears only the temp fields, so final values
/// persist between passes.
/// </summary>
public struct DistrictSubCultureData {
    public uint m_tempCount;
    public uint m_tempHappiness;
    public uint m_finalCount;
    public byte m_finalHappiness;

    public void Add(ref DistrictSubCultureData data) {
        m_tempCount += data.m_tempCount;
        m_tempHappiness += data.m_tempHappiness;
    }

    public void Add(int count, int happiness) {
        m_tempCount += (uint)count;
        m_tempHappiness += (uint)(happiness * count);
    }

    public void Update() {
        m_finalCount = m_tempCount;
        if (m_tempCount != 0U) {
            // Rounds to nearest, e.g. 250 over 4 gives (250+2)/4 = 63.
            m_finalHappiness = (byte)((m_tempHappiness + (m_tempCount >> 1)) / m_tempCount);
        } else {
            m_finalHappiness = 0;
        }
    }

    public void Reset() {
        m_tempCount = 0U;
        m_tempHappiness = 0U;
    }

    public void Serialize(ColossalFramework.IO.DataSerializer s) {
        // Deserialize reads these fields back in this same order and widths.
        s.WriteUInt24(m_tempCount);
        s.WriteUInt32(m_tempHappiness);
        s.WriteUInt24(m_finalCount);
        s.WriteUInt8((uint)m_finalHappiness);
    }

    public void Deserialize(ColossalFramework.IO.DataSerializer s) {
        m_tempCount = s.ReadUInt24();
        m_tempHappiness = s.ReadUInt32();
        m_finalCount = s.ReadUInt24();
        m_finalHappiness = (byte)s.ReadUInt8();
    }
}
