/*
 * Records which cells of a square window of cells are covered by a union of rectangles. The window
 * is m_resolution cells wide and starts at (m_x, m_z). It keeps an overall inclusive cell bounding
 * box, plus the lowest and highest covered Z for each column and the lowest and highest covered X
 * for each row. Reset empties the box, and the AddArea overloads grow it by a rectangle or by
 * another area's stored profile, clipped to this window. GetLimitsX and GetLimitsZ read one row or
 * column back, and UpdateBounds turns the cell box into a world-space box.
 */
using UnityEngine;

public class TerrainArea
{
    /// <summary>
    /// First cell of the window; all m_limits indexes are taken relative to these.
    /// </summary>
    public int m_x;
    public int m_z;
    /// <summary>
    /// Cells per side of the window, and also the length of each of the four sections of m_limits.
    /// </summary>
    public int m_resolution;
    
    /// <summary>
    /// Inclusive cell bounds of everything added so far; the area counts as empty whenever a min is
    /// greater than its max.
    /// </summary>
    public int m_minX;
    public int m_maxX;
    public int m_minZ;
    public int m_maxZ;
    
    /// <summary>
    /// World-space box, written only by UpdateBounds, so it goes stale after AddArea or Reset until
    /// that is called again.
    /// </summary>
    public Vector3 m_min;
    public Vector3 m_max;
    
    /// <summary>
    /// Four sections of m_resolution entries each: the min Z and max Z per column (index x - m_x),
    /// then the min X and max X per row (index z - m_z). Entries are only meaningful for columns
    /// and rows inside the current bounds, and Reset does not clear them.
    /// </summary>
    public short[] m_limits;
    
    public TerrainArea(int x, int z, int resolution)
    {
        m_x = x;
        m_z = z;
        m_resolution = resolution;
        m_limits = new short[resolution * 4];
        Reset();
    }
    
    public void Reset()
    {
        // Setting min above max marks the area empty, so the next AddArea overwrites m_limits
        // instead of merging with leftovers.
        m_minX = 10000;
        m_minZ = 10000;
        m_maxX = -10000;
        m_maxZ = -10000;
    }
    
    public void UpdateBounds()
    {
        // Each cell is 16 units with an extra cell of padding on each side. For example, m_minX =
        // 540 and m_maxX = 541 give an x range of -16 to 32.
        m_min.x = (m_minX - 540f) * 16f - 16f;
        m_min.y = 0f;
        m_min.z = (m_minZ - 540f) * 16f - 16f;
        
        m_max.x = (m_maxX - 540f) * 16f + 16f;
        m_max.y = 1024f;
        m_max.z = (m_maxZ - 540f) * 16f + 16f;
    }
    
    public void GetLimitsX(int z, out int minX, out int maxX)
    {
        // Row z reads section three and section four at z - m_z. The z value must lie in the
        // window or the index leaves the array, and it should lie in m_minZ..m_maxZ for the values
        // to mean anything.
        int minOffset = m_resolution * 2 - m_z;
        int maxOffset = m_resolution * 3 - m_z;
        minX = (int)m_limits[z + minOffset];
        maxX = (int)m_limits[z + maxOffset];
    }
    
    public void GetLimitsZ(int x, out int minZ, out int maxZ)
    {
        int minOffset = -m_x;
        int maxOffset = m_resolution - m_x;
        minZ = (int)m_limits[x + minOffset];
        maxZ = (int)m_limits[x + maxOffset];
    }
    
    public void AddArea(int minX, int minZ, int maxX, int maxZ)
    {
        // Clip the rectangle to the window so that every index computed below stays inside
        // m_limits.
        if (minX < m_x)
        {
            minX = m_x;
        }
        if (minZ < m_z)
        {
            minZ = m_z;
        }
        if (maxX >= m_x + m_resolution)
        {
            maxX = m_x + m_resolution - 1;
        }
        if (maxZ >= m_z + m_resolution)
        {
            maxZ = m_z + m_resolution - 1;
        }
        // For example, a rectangle entirely left of the window has maxX < m_x, so minX is clipped
        // up to m_x, passes maxX, and nothing is added.
        if (minX > maxX || minZ > maxZ)
        {
            return;
        }
        
        int minZOffset = -m_x;
        int maxZOffset = m_resolution - m_x;
        int minXOffset = m_resolution * 2 - m_z;
        int maxXOffset = m_resolution * 3 - m_z;

        // When the area is empty, the rectangle's own limits are written directly and become the
        // bounds.
        if (m_minX > m_maxX || m_minZ > m_maxZ)
        {
            for (int x = minX; x <= maxX; x++)
            {
                m_limits[x + minZOffset] = (short)minZ;
                m_limits[x + maxZOffset] = (short)maxZ;
            }
            for (int z = minZ; z <= maxZ; z++)
            {
                m_limits[z + minXOffset] = (short)minX;
                m_limits[z + maxXOffset] = (short)maxX;
            }
            m_minX = minX;
            m_minZ = minZ;
            m_maxX = maxX;
            m_maxZ = maxZ;
        }
        else
        {
            // Only columns and rows already inside the bounds hold valid limits to merge with; the
            // parts of the rectangle outside them are filled by the growth loops below.
            int overlapMinX = Mathf.Max(minX, m_minX);
            int overlapMinZ = Mathf.Max(minZ, m_minZ);
            int overlapMaxX = Mathf.Min(maxX, m_maxX);
            int overlapMaxZ = Mathf.Min(maxZ, m_maxZ);
            
            for (int x = overlapMinX; x <= overlapMaxX; x++)
            {
                m_limits[x + minZOffset] = (short)Mathf.Min(m_limits[x + minZOffset], minZ);
                m_limits[x + maxZOffset] = (short)Mathf.Max(m_limits[x + maxZOffset], maxZ);
            }
            for (int z = overlapMinZ; z <= overlapMaxZ; z++)
            {
                m_limits[z + minXOffset] = (short)Mathf.Min(m_limits[z + minXOffset], minX);
                m_limits[z + maxXOffset] = (short)Mathf.Max(m_limits[z + maxXOffset], maxX);
            }
            // The bounds grow one column at a time. Columns lying between the old bounds and the
            // rectangle get an empty range (min m_z + m_resolution, max m_z - 1). For example,
            // with bounds X 5..6 and a rectangle at X 9..10, the maxX loop marks 7 and 8 empty and
            // gives 9 and 10 the rectangle's Z range.
            while (minX < m_minX)
            {
                m_minX--;
                if (m_minX > maxX)
                {
                    m_limits[m_minX + minZOffset] = (short)(m_z + m_resolution);
                    m_limits[m_minX + maxZOffset] = (short)(m_z - 1);
                }
                else
                {
                    m_limits[m_minX + minZOffset] = (short)minZ;
                    m_limits[m_minX + maxZOffset] = (short)maxZ;
                }
            }
            while (maxX > m_maxX)
            {
                m_maxX++;
                if (m_maxX < minX)
                {
                    m_limits[m_maxX + minZOffset] = (short)(m_z + m_resolution);
                    m_limits[m_maxX + maxZOffset] = (short)(m_z - 1);
                }
                else
                {
                    m_limits[m_maxX + minZOffset] = (short)minZ;
                    m_limits[m_maxX + maxZOffset] = (short)maxZ;
                }
            }
            // The same growth for rows, with the empty range using this window's X extent instead.
            while (minZ < m_minZ)
            {
                m_minZ--;
                if (m_minZ > maxZ)
                {
                    m_limits[m_minZ + minXOffset] = (short)(m_x + m_resolution);
                    m_limits[m_minZ + maxXOffset] = (short)(m_x - 1);
                }
                else
                {
                    m_limits[m_minZ + minXOffset] = (short)minX;
                    m_limits[m_minZ + maxXOffset] = (short)maxX;
                }
            }
            while (maxZ > m_maxZ)
            {
                m_maxZ++;
                if (m_maxZ < minZ)
                {
                    m_limits[m_maxZ + minXOffset] = (short)(m_x + m_resolution);
                    m_limits[m_maxZ + maxXOffset] = (short)(m_x - 1);
                }
                else
                {
                    m_limits[m_maxZ + minXOffset] = (short)minX;
                    m_limits[m_maxZ + maxXOffset] = (short)maxX;
                }
            }
        }
    }
    
    /// <summary>
    /// Merges another area using the same steps as the rectangle overload, but it takes that area's
    /// bounds and its per-column and per-row limits instead of constant ones. Limit values are
    /// copied as stored, not clipped to this window.
    /// </summary>
    public void AddArea(TerrainArea area)
    {
        int minX = area.m_minX;
        int maxX = area.m_maxX;
        int minZ = area.m_minZ;
        int maxZ = area.m_maxZ;
        
        if (minX < m_x)
        {
            minX = m_x;
        }
        if (minZ < m_z)
        {
            minZ = m_z;
        }
        if (maxX >= m_x + m_resolution)
        {
            maxX = m_x + m_resolution - 1;
        }
        if (maxZ >= m_z + m_resolution)
        {
            maxZ = m_z + m_resolution - 1;
        }
        // An empty source keeps its sentinel bounds (10000 and -10000), which stay min > max after
        // clipping, so nothing changes.
        if (minX > maxX || minZ > maxZ)
        {
            return;
        }
        
        int minZOffset = -m_x;
        int maxZOffset = m_resolution - m_x;
        int minXOffset = m_resolution * 2 - m_z;
        int maxXOffset = m_resolution * 3 - m_z;
        // The source is read through its own window origin and size, so the two areas may have
        // different windows. The clipped range lies inside the source's bounds, so these indexes
        // stay within its array.
        int areaMinZOffset = -area.m_x;
        int areaMaxZOffset = area.m_resolution - area.m_x;
        int areaMinXOffset = area.m_resolution * 2 - area.m_z;
        int areaMaxXOffset = area.m_resolution * 3 - area.m_z;

        if (m_minX > m_maxX || m_minZ > m_maxZ)
        {
            for (int x = minX; x <= maxX; x++)
            {
                m_limits[x + minZOffset] = area.m_limits[x + areaMinZOffset];
                m_limits[x + maxZOffset] = area.m_limits[x + areaMaxZOffset];
            }
            for (int z = minZ; z <= maxZ; z++)
            {
                m_limits[z + minXOffset] = area.m_limits[z + areaMinXOffset];
                m_limits[z + maxXOffset] = area.m_limits[z + areaMaxXOffset];
            }
            m_minX = minX;
            m_minZ = minZ;
            m_maxX = maxX;
            m_maxZ = maxZ;
        }
        else
        {
            int overlapMinX = Mathf.Max(minX, m_minX);
            int overlapMinZ = Mathf.Max(minZ, m_minZ);
            int overlapMaxX = Mathf.Min(maxX, m_maxX);
            int overlapMaxZ = Mathf.Min(maxZ, m_maxZ);
            
            for (int x = overlapMinX; x <= overlapMaxX; x++)
            {
                // Widen each shared column's Z range to cover both areas' ranges.
                m_limits[x + minZOffset] = (short)Mathf.Min(m_limits[x + minZOffset], area.m_limits[x + areaMinZOffset]);
                m_limits[x + maxZOffset] = (short)Mathf.Max(m_limits[x + maxZOffset], area.m_limits[x + areaMaxZOffset]);
            }
            for (int z = overlapMinZ; z <= overlapMaxZ; z++)
            {
                m_limits[z + minXOffset] = (short)Mathf.Min(m_limits[z + minXOffset], area.m_limits[z + areaMinXOffset]);
                m_limits[z + maxXOffset] = (short)Mathf.Max(m_limits[z + maxXOffset], area.m_limits[z + areaMaxXOffset]);
            }
            while (minX < m_minX)
            {
                m_minX--;
                if (m_minX > maxX)
                {
                    // A gap column between the old bounds and the source's bounds is marked empty,
                    // just as in the rectangle overload.
                    m_limits[m_minX + minZOffset] = (short)(m_z + m_resolution);
                    m_limits[m_minX + maxZOffset] = (short)(m_z - 1);
                }
                else
                {
                    m_limits[m_minX + minZOffset] = area.m_limits[m_minX + areaMinZOffset];
                    m_limits[m_minX + maxZOffset] = area.m_limits[m_minX + areaMaxZOffset];
                }
            }
            while (maxX > m_maxX)
            {
                m_maxX++;
                if (m_maxX < minX)
                {
                    m_limits[m_maxX + minZOffset] = (short)(m_z + m_resolution);
                    m_limits[m_maxX + maxZOffset] = (short)(m_z - 1);
                }
                else
                {
                    m_limits[m_maxX + minZOffset] = area.m_limits[m_maxX + areaMinZOffset];
                    m_limits[m_maxX + maxZOffset] = area.m_limits[m_maxX + areaMaxZOffset];
                }
            }
            while (minZ < m_minZ)
            {
                m_minZ--;
                if (m_minZ > maxZ)
                {
                    m_limits[m_minZ + minXOffset] = (short)(m_x + m_resolution);
                    m_limits[m_minZ + maxXOffset] = (short)(m_x - 1);
                }
                else
                {
                    // A row within the source's bounds takes the source's stored X range for that
                    // row unchanged.
                    m_limits[m_minZ + minXOffset] = area.m_limits[m_minZ + areaMinXOffset];
                    m_limits[m_minZ + maxXOffset] = area.m_limits[m_minZ + areaMaxXOffset];
                }
            }
            while (maxZ > m_maxZ)
            {
                m_maxZ++;
                if (m_maxZ < minZ)
                {
                    m_limits[m_maxZ + minXOffset] = (short)(m_x + m_resolution);
                    m_limits[m_maxZ + maxXOffset] = (short)(m_x - 1);
                }
                else
                {
                    m_limits[m_maxZ + minXOffset] = area.m_limits[m_maxZ + areaMinXOffset];
                    m_limits[m_maxZ + maxXOffset] = area.m_limits[m_maxZ + areaMaxXOffset];
                }
            }
        }
    }
}
