/// <summary>
/// Four draw call counters by category; Add sums another instance into this one field by field.
/// </summary>
public struct DrawCallData
{
    public int m_defaultCalls;
    public int m_lodCalls;
    public int m_batchedCalls;
    public int m_overlayCalls;

    public void Add(DrawCallData source)
    {
        m_defaultCalls += source.m_defaultCalls;
        m_lodCalls += source.m_lodCalls;
        m_batchedCalls += source.m_batchedCalls;
        m_overlayCalls += source.m_overlayCalls;
    }
}
