/*
 * Groups child statistics under integer indices and answers every query by adding up the children.
 * Callers get a child through Acquire, which grows the backing array and creates the child on
 * first use. Tick, Reset and the read methods then walk all non-null slots. The scalar Add and Set
 * methods throw, so values must be recorded on the children. Serialize and Deserialize store the
 * slot count followed by each slot as an object.
 */
using System;

using ColossalFramework;
using ColossalFramework.IO;

public class StatisticArray : StatisticBase
{
    /// <summary>
    /// Slots stay null until acquired or loaded, and the array is only ever replaced by a longer
    /// one.
    /// </summary>
    private StatisticBase[] m_array;

    public StatisticArray()
    {
    }

    public override void Reset()
    {
        if (m_array != null)
        {
            for (int i = 0; i < m_array.Length; i++)
            {
                if (m_array[i] != null)
                {
                    m_array[i].Reset();
                }
            }
        }
    }

    /// <summary>
    /// Grows the array to exactly count slots when it is shorter, copying existing children across.
    /// It then returns the child at index, creating a T there if the slot is empty. T only matters
    /// on creation: an existing child of another type is returned as it is. Index must be below the
    /// resulting length. For example, with 3 slots, Acquire&lt;StatisticInt32&gt;(4, 6) makes a
    /// 6-slot array, keeps slots 0 to 2 and fills slot 4.
    /// </summary>
    public override StatisticBase Acquire<T>(int index, int count)
    {
        if (m_array == null)
        {
            m_array = new StatisticBase[count];
        }
        else if (m_array.Length < count)
        {
            StatisticBase[] array = new StatisticBase[count];
            for (int i = 0; i < m_array.Length; i++)
            {
                array[i] = m_array[i];
            }
            m_array = array;
        }

        StatisticBase element = m_array[index];
        if (element == null)
        {
            element = new T();
            m_array[index] = element;
        }
        return element;
    }

    public override void Add(int delta)
    {
        throw new Exception("Method not supported");
    }

    public override void Set(int value)
    {
        throw new Exception("Method not supported");
    }

    public override void Add(long delta)
    {
        throw new Exception("Method not supported");
    }

    public override void Set(long value)
    {
        throw new Exception("Method not supported");
    }

    public override void Add(float delta)
    {
        throw new Exception("Method not supported");
    }

    public override void Set(float value)
    {
        throw new Exception("Method not supported");
    }

    public override void Tick()
    {
        if (m_array != null)
        {
            for (int i = 0; i < m_array.Length; i++)
            {
                if (m_array[i] != null)
                {
                    m_array[i].Tick();
                }
            }
        }
    }

    /// <summary>
    /// Writes the length as a 16-bit count, then each slot in index order, so children keep their
    /// positions on reading.
    /// </summary>
    public override void Serialize(DataSerializer s)
    {
        if (m_array != null)
        {
            s.WriteUInt16((uint)m_array.Length);
            for (int i = 0; i < m_array.Length; i++)
            {
                s.WriteObject(m_array[i]);
            }
        }
        else
        {
            s.WriteUInt16(0);
        }
    }

    /// <summary>
    /// Keeps the array when it is long enough and replaces it only when it is shorter, which drops
    /// the children it held. The first count slots are overwritten from the stream, and slots past
    /// count keep their children but are reset. For example, a 5-slot array loading a count of 3
    /// replaces slots 0 to 2 and resets 3 and 4. A count of 0 resets all five.
    /// </summary>
    public override void Deserialize(DataSerializer s)
    {
        int count = (int)s.ReadUInt16();
        if (count != 0)
        {
            if (m_array == null || m_array.Length < count)
            {
                m_array = new StatisticBase[count];
            }
            for (int i = 0; i < count; i++)
            {
                m_array[i] = s.ReadObject<StatisticBase>();
            }
        }
        if (m_array != null)
        {
            for (int i = count; i < m_array.Length; i++)
            {
                if (m_array[i] != null)
                {
                    m_array[i].Reset();
                }
            }
        }
    }

    public override void AfterDeserialize(DataSerializer s)
    {
    }

    /// <summary>
    /// Returns null both for an empty slot and for an index at or past the end.
    /// </summary>
    public override StatisticBase Get(int index)
    {
        // Reads m_array into a local once, here and in the other read methods, so each loop works
        // on one array even if Acquire or Deserialize replaces the field meanwhile.
        StatisticBase[] array = m_array;
        if (array != null && array.Length > index)
        {
            return array[index];
        }
        return null;
    }

    /// <summary>
    /// Each GetLatest and GetTotal method sums the same method over all non-null children, and
    /// returns 0 when there are none.
    /// </summary>
    public override int GetLatestInt32()
    {
        int result = 0;
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    result += element.GetLatestInt32();
                }
            }
        }
        return result;
    }

    public override int GetTotalInt32()
    {
        int result = 0;
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    result += element.GetTotalInt32();
                }
            }
        }
        return result;
    }

    public override long GetLatestInt64()
    {
        long result = 0;
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    result += element.GetLatestInt64();
                }
            }
        }
        return result;
    }

    public override long GetTotalInt64()
    {
        long result = 0;
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    result += element.GetTotalInt64();
                }
            }
        }
        return result;
    }

    public override float GetLatestFloat()
    {
        float result = 0;
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    result += element.GetLatestFloat();
                }
            }
        }
        return result;
    }

    public override float GetTotalFloat()
    {
        float result = 0;
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    result += element.GetTotalFloat();
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Clears the caller's buffer and the out values, then lets each child add its series, so the
    /// buffer ends as the element-wise sum of all children. count, startTime and endTime end up as
    /// set by the last non-null child, because each child's AddValues assigns them.
    /// </summary>
    public override void GetValues(double[] buffer, out int count, out DateTime startTime, out DateTime endTime)
    {
        for (int i = 0; i < buffer.Length; i++)
        {
            buffer[i] = 0;
        }
        count = 0;
        startTime = new DateTime();
        endTime = new DateTime();
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    element.AddValues(buffer, ref count, ref startTime, ref endTime);
                }
            }
        }
    }

    /// <summary>
    /// Accumulates the same way without clearing, so an array nested inside another adds its
    /// children into the outer buffer.
    /// </summary>
    public override void AddValues(double[] buffer, ref int count, ref DateTime startTime, ref DateTime endTime)
    {
        StatisticBase[] array = m_array;
        if (array != null)
        {
            for (int i = 0; i < array.Length; i++)
            {
                StatisticBase element = array[i];
                if (element != null)
                {
                    element.AddValues(buffer, ref count, ref startTime, ref endTime);
                }
            }
        }
    }
}
