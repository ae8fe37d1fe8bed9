/*
 * Keeps a 64-bit form of the bucketed series in StatisticInt32. Per-tick values from Add or Set go
 * into at most 256 buckets, and a full buffer is halved by averaging pairs so buckets widen over
 * time. Both int and long Add and Set are accepted, with the int forms widening into the long
 * fields. The float forms and the 32-bit getters throw. History is read through GetValues and
 * AddValues under the same instance lock that Tick takes when advancing.
 */
using System;

using ColossalFramework;
using ColossalFramework.IO;

public class StatisticInt64 : StatisticBase
{
    private const uint BUFFER_SIZE = 256u;

    private uint m_startFrame;
    private uint m_endFrame;
    /// <summary>
    /// m_temporary1 accumulates across the open bucket and m_temporary2 across one tick. A bucket
    /// is complete once m_count reaches 1 shifted left by m_shift, so at shift 3 a bucket spans 8
    /// ticks.
    /// </summary>
    private long m_temporary1;
    private long m_temporary2;
    private long m_latest;
    private long m_total;
    private long[] m_buffer;
    private uint m_count;
    private uint m_shift;
    private uint m_index;

    public StatisticInt64()
    {
        m_startFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        m_buffer = new long[BUFFER_SIZE];
    }

    /// <summary>
    /// Restarts the series at the current frame with every counter and slot zeroed. The buffer is
    /// created only if it is missing.
    /// </summary>
    public override void Reset()
    {
        m_startFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        m_temporary1 = 0L;
        m_temporary2 = 0L;
        m_latest = 0L;
        m_total = 0L;
        m_count = 0u;
        m_shift = 0u;
        m_index = 0u;
        if (m_buffer == null)
        {
            m_buffer = new long[BUFFER_SIZE];
        }
        for (uint i = 0u; i < BUFFER_SIZE; i++)
        {
            m_buffer[i] = 0;
        }
    }

    public override StatisticBase Acquire<T>(int index, int count)
    {
        throw new Exception("Method not supported");
    }

    public override void Add(int delta)
    {
        m_temporary1 += delta;
        m_temporary2 += delta;
        m_total += delta;
    }

    public override void Set(int value)
    {
        m_temporary1 = 0L;
        m_temporary2 = value;
        m_latest = value;
    }

    public override void Add(long delta)
    {
        m_temporary1 += delta;
        m_temporary2 += delta;
        m_total += delta;
    }

    public override void Set(long value)
    {
        m_temporary1 = 0L;
        m_temporary2 = value;
        m_latest = value;
    }

    public override void Add(float delta)
    {
        throw new Exception("Method not supported");
    }

    public override void Set(float value)
    {
        throw new Exception("Method not supported");
    }

    /// <summary>
    /// Stores the tick's value, or the open bucket's running sum divided by its tick count when
    /// m_temporary1 is non-zero, then publishes the tick into m_latest. For example, at shift 2,
    /// Add of 12, 0 and 6 over three ticks leaves 12, then 6, then 18 / 3 = 6 in the slot.
    /// </summary>
    public override void Tick()
    {
        if (m_temporary1 == 0L)
        {
            m_buffer[m_index] = m_temporary2;
            m_count++;
        }
        else
        {
            m_buffer[m_index] = m_temporary1 / ++m_count;
        }
        m_latest = m_temporary2;
        m_temporary2 = 0L;
        if (m_count == (1 << (int)m_shift))
        {
            while (!System.Threading.Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
            {
            }
            try
            {
                // Moves the end to the next multiple of 4096 above the current frame's block.
                // Frames 4096 and 8191 both give 8192.
                m_endFrame = (Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFFFFF000u) + 4096u;
                // After compaction m_index is 128 and m_shift is one higher, so each of the next
                // 128 buckets takes twice the ticks.
                if (++m_index == BUFFER_SIZE)
                {
                    m_shift++;
                    m_index = 128u;
                    for (uint i = 0u; i < m_index; i++)
                    {
                        m_buffer[i] = (m_buffer[i * 2u] + m_buffer[i * 2u + 1u]) / 2L;
                    }
                    for (uint i = m_index; i < BUFFER_SIZE; i++)
                    {
                        m_buffer[i] = 0;
                    }
                }
            }
            finally
            {
                System.Threading.Monitor.Exit(this);
            }
            // Both reset only when a bucket closes, so m_temporary1 keeps summing across the ticks
            // of an open bucket.
            m_temporary1 = 0L;
            m_count = 0u;
        }
    }
    

    public override void Serialize(DataSerializer s)
    {
        s.WriteUInt32(m_startFrame);
        s.WriteUInt32(m_endFrame);
        s.WriteLong64(m_temporary1);
        s.WriteLong64(m_temporary2);
        s.WriteLong64(m_latest);
        s.WriteLong64(m_total);
        s.WriteUInt16(m_count);
        s.WriteUInt8(m_shift);
        s.WriteUInt8(m_index);
        EncodedArray.Long.Write(s, m_buffer);
    }

    /// <summary>
    /// Reads in Serialize's order. The buffer is filled in place, so it is allocated first when
    /// missing.
    /// </summary>
    public override void Deserialize(DataSerializer s)
    {
        if (m_buffer == null)
        {
            m_buffer = new long[BUFFER_SIZE];
        }
        m_startFrame = s.ReadUInt32();
        if (s.version >= 189u)
        {
            m_endFrame = s.ReadUInt32();
        }
        else
        {
            m_endFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        }
        m_temporary1 = s.ReadLong64();
        m_temporary2 = s.ReadLong64();
        m_latest = s.ReadLong64();
        m_total = s.ReadLong64();
        m_count = s.ReadUInt16();
        m_shift = s.ReadUInt8();
        m_index = s.ReadUInt8();
        EncodedArray.Long.Read(s, m_buffer);
    }

    public override void AfterDeserialize(DataSerializer s)
    {
    }

    public override StatisticBase Get(int index)
    {
        throw new Exception("Method not supported");
    }

    public override int GetLatestInt32()
    {
        throw new Exception("Method not supported");
    }

    public override int GetTotalInt32()
    {
        throw new Exception("Method not supported");
    }

    public override long GetLatestInt64()
    {
        return m_latest;
    }

    public override long GetTotalInt64()
    {
        return m_total;
    }
    
    /// <summary>
    /// The float getters convert the long values, which loses precision for large magnitudes.
    /// </summary>
    public override float GetLatestFloat()
    {
        return m_latest;
    }

    public override float GetTotalFloat()
    {
        return m_total;
    }

    public override void GetValues(double[] buffer, out int count, out DateTime startTime, out DateTime endTime)
    {
        SimulationManager instance = Singleton<SimulationManager>.instance;
        while (!System.Threading.Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            count = (int)m_index;
            for (int i = 0; i < count; i++)
            {
                buffer[i] = m_buffer[i];
            }
            startTime = instance.FrameToTime(m_startFrame);
            endTime = instance.FrameToTime(m_endFrame);
        }
        finally
        {
            System.Threading.Monitor.Exit(this);
        }
    }

    /// <summary>
    /// Adds the finished buckets element-wise into the caller's buffer, and assigns count and both
    /// times rather than combining them.
    /// </summary>
    public override void AddValues(double[] buffer, ref int count, ref DateTime startTime, ref DateTime endTime)
    {
        SimulationManager instance = Singleton<SimulationManager>.instance;
        while (!System.Threading.Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            count = (int)m_index;
            for (int i = 0; i < count; i++)
            {
                buffer[i] += m_buffer[i];
            }
            startTime = instance.FrameToTime(m_startFrame);
            endTime = instance.FrameToTime(m_endFrame);
        }
        finally
        {
            System.Threading.Monitor.Exit(this);
        }
    }
}
