/*
 * Serves prefabs built from net paths, reading its unlock milestone, costs, elevation limits, size
 * and placement view from the node lists in m_info.m_paths. InitializePrefab picks the milestone,
 * and CheckUnlocking and GetUnlockMilestone read it back, so they depend on InitializePrefab
 * having run first. The Ensure methods fill the other caches from the paths on first use, with -1
 * marking a value not yet computed. The AI reports itself as a net rather than a building and
 * ignores building collision.
 */
using UnityEngine;
using ColossalFramework;

public class IntersectionAI : BuildingAI
{
    /// <summary>
    /// Caches are excluded from serialization and are rebuilt from m_info on demand.
    /// </summary>
    [System.NonSerialized]
    private MilestoneInfo m_cachedUnlockMilestone;
    /// <summary>
    /// Set together with m_cachedMaintenanceCost by EnsureCosts; a negative value triggers the
    /// computation.
    /// </summary>
    [System.NonSerialized]
    private int m_cachedConstructionCost = -1;
    [System.NonSerialized]
    private int m_cachedMaintenanceCost = -1;
    [System.NonSerialized]
    private int m_cachedMinElevation = -1;
    [System.NonSerialized]
    private int m_cachedMaxElevation = -1;
    /// <summary>
    /// Three states: -1 not scanned yet, 0 no underground path found, 1 at least one underground
    /// path.
    /// </summary>
    [System.NonSerialized]
    private int m_cachedHasTunnels = -1;
    public override void InitializePrefab()
    {
        base.InitializePrefab();

        // Starts from the prefab's own milestone; the -10000000 floor lets any path milestone win
        // when the prefab has none.
        MilestoneInfo milestoneInfo = m_info.m_UnlockMilestone;
        int max = -10000000;
        if (milestoneInfo != null)
        {
            max = milestoneInfo.GetComparisonValue();
        }

        if (m_info.m_paths != null)
        {
            for (int i = 0; i < m_info.m_paths.Length; i++)
            {
                BuildingInfo.PathInfo pathInfo = m_info.m_paths[i];
                // This scan checks m_netInfo, while the cost, elevation, tunnel and size scans
                // below check m_finalNetInfo.
                if (pathInfo.m_netInfo != null && pathInfo.m_nodes != null && pathInfo.m_nodes.Length != 0)
                {
                    MilestoneInfo milestone = pathInfo.m_netInfo.m_UnlockMilestone;
                    if (milestone != null)
                    {
                        int value = milestone.GetComparisonValue();
                        // Strict comparison keeps the earlier candidate on ties, so the prefab's
                        // own milestone wins over an equal path milestone; e.g. own value 3 and
                        // path values 5 and 2 select the path with 5.
                        if (value > max)
                        {
                            milestoneInfo = milestone;
                            max = value;
                        }
                    }
                }
            }
        }
        m_cachedUnlockMilestone = milestoneInfo;
    }

    private void EnsureHasTunnels()
    {
        if (m_cachedHasTunnels < 0)
        {
            // Set to 0 before scanning, so a prefab without paths is marked as having no tunnels
            // and is not scanned again.
            m_cachedHasTunnels = 0;

            if (m_info.m_paths != null)
            {
                for (int i = 0; i < m_info.m_paths.Length; i++)
                {
                    BuildingInfo.PathInfo pathInfo = m_info.m_paths[i];
                    if ((object)pathInfo.m_finalNetInfo != null && pathInfo.m_nodes != null && pathInfo.m_nodes.Length != 0)
                    {
                        // is tunnel
                        if (pathInfo.m_finalNetInfo.m_netAI.IsUnderground())
                        {
                            m_cachedHasTunnels = 1;
                        }
                    }
                }
            }
        }
    }

    public override void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
    {
        EnsureHasTunnels();

        // A prefab with any tunnel path always switches to the underground view, whatever the
        // placement elevation.
        if (elevation < -8f || m_cachedHasTunnels == 1)
        {
            mode = InfoManager.InfoMode.Underground;
            subMode = InfoManager.SubInfoMode.Default;
        }
        else
        {
            mode = InfoManager.InfoMode.None;
            subMode = InfoManager.SubInfoMode.Default;
        }
    }

    /// <summary>
    /// Intersects the elevation ranges of all paths: the lower bound is raised to the largest
    /// per-path minimum, and the upper bound is lowered to the smallest per-path maximum. Only a
    /// negative m_cachedMaxElevation triggers the computation.
    /// </summary>
    private void EnsureElevation()
    {
        if (m_cachedMaxElevation < 0)
        {
            m_cachedMinElevation = -1000;
            m_cachedMaxElevation = 1000;

            if (m_info.m_paths != null)
            {
                for (int i = 0; i < m_info.m_paths.Length; i++)
                {
                    BuildingInfo.PathInfo pathInfo = m_info.m_paths[i];
                    if ((object)pathInfo.m_finalNetInfo != null && pathInfo.m_nodes != null && pathInfo.m_nodes.Length != 0)
                    {
                        pathInfo.m_finalNetInfo.m_netAI.GetElevationLimits(out int elevIn, out int elevOut);

                        int min = 1000;
                        int max = -1000;

                        for (int n = 0; n < pathInfo.m_nodes.Length; n++)
                        {
                            Vector3 node = pathInfo.m_nodes[n];
                            // Node height is converted to elevation steps of 12 units, rounded;
                            // e.g. y = -24 gives -2.
                            int elev = Mathf.RoundToInt(node.y / 12f);
                            if (elev < min)
                            {
                                min = elev;
                            }
                            if (elev > max)
                            {
                                max = elev;
                            }
                        }

                        // Lower limit is shifted by the deepest node and capped at 0; e.g. net
                        // limit -3 with deepest node -2 gives Min(0, -1) = -1.
                        if (min < 0)
                        {
                            elevIn = Mathf.Min(0, elevIn - min);
                        }

                        // Upper limit is reduced by the highest node and floored at 0; e.g. net
                        // limit 5 with highest node 2 gives 3.
                        if (max > 0)
                        {
                            elevOut = Mathf.Max(0, elevOut - max);
                        }

                        if (elevIn > m_cachedMinElevation)
                        {
                            m_cachedMinElevation = elevIn;
                        }
                        if (elevOut < m_cachedMaxElevation)
                        {
                            m_cachedMaxElevation = elevOut;
                        }
                    }
                }
            }

            // Untouched sentinels mean no qualifying path, so both limits fall back to 0.
            if (m_cachedMinElevation == -1000)
            {
                m_cachedMinElevation = 0;
            }
            if (m_cachedMaxElevation == 1000)
            {
                m_cachedMaxElevation = 0;
            }
        }
    }

    protected override void GetConstructionCost(bool relocating, out int baseCost, out bool includePaths)
    {
        // No own cost; includePaths makes the price come from the paths, as summed in EnsureCosts.
        baseCost = 0;
        includePaths = true;
    }

    public override void GetElevationLimits(out int min, out int max)
    {
        EnsureElevation();

        min = m_cachedMinElevation;
        max = m_cachedMaxElevation;
    }

    public override bool CheckUnlocking()
    {
        // Requires the service to be unlocked first; CheckMilestone then updates the cached
        // milestone before Unlocked queries it.
        if (Singleton<UnlockManager>.instance.Unlocked(m_info.m_class.m_service))
        {
            MilestoneInfo tempUnlockMilestone = m_cachedUnlockMilestone;
            if ((object)tempUnlockMilestone != null)
            {
                Singleton<UnlockManager>.instance.CheckMilestone(tempUnlockMilestone, false, false);
            }
            if (Singleton<UnlockManager>.instance.Unlocked(tempUnlockMilestone))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Adds net construction and maintenance cost for each segment between consecutive nodes, so a
    /// path with 3 nodes contributes 2 segments and a single-node path contributes nothing.
    /// </summary>
    private void EnsureCosts()
    {
        if (m_cachedConstructionCost < 0)
        {
            m_cachedConstructionCost = 0;
            m_cachedMaintenanceCost = 0;

            if (m_info.m_paths != null)
            {
                for (int i = 0; i < m_info.m_paths.Length; i++)
                {
                    BuildingInfo.PathInfo pathInfo = m_info.m_paths[i];
                    if ((object)pathInfo.m_finalNetInfo != null && pathInfo.m_nodes != null && pathInfo.m_nodes.Length != 0)
                    {
                        for (int n = 1; n < pathInfo.m_nodes.Length; n++)
                        {
                            Vector3 a = pathInfo.m_nodes[n - 1];
                            Vector3 b = pathInfo.m_nodes[n];
                            m_cachedConstructionCost += pathInfo.m_finalNetInfo.m_netAI.GetConstructionCost(a, b, a.y, b.y);
                            m_cachedMaintenanceCost += pathInfo.m_finalNetInfo.m_netAI.GetMaintenanceCost(a, b);
                        }
                    }
                }
            }
        }
    }

    public override int GetConstructionCost()
    {
        EnsureCosts();

        return m_cachedConstructionCost;
    }

    public override int GetMaintenanceCost()
    {
        EnsureCosts();

        return m_cachedMaintenanceCost;
    }

    /// <summary>
    /// Measures the largest distance from the origin in 8-unit cells and doubles it to get the full
    /// footprint; e.g. a node at x = 20 gives ceil(2.5) = 3, so width is 6.
    /// </summary>
    public void GetActualSize(out int width, out int length)
    {
        width = 0;
        length = 0;

        if (m_info.m_paths != null)
        {
            for (int i = 0; i < m_info.m_paths.Length; i++)
            {
                BuildingInfo.PathInfo pathInfo = m_info.m_paths[i];
                if ((object)pathInfo.m_finalNetInfo != null && pathInfo.m_nodes != null && pathInfo.m_nodes.Length != 0)
                {
                    for (int n = 0; n < pathInfo.m_nodes.Length; n++)
                    {
                        Vector3 position = pathInfo.m_nodes[n];
                        width = System.Math.Max(width, Mathf.CeilToInt(Mathf.Abs(position.x) / 8f));
                        length = System.Math.Max(length, Mathf.CeilToInt(Mathf.Abs(position.z) / 8f));
                    }
                }
            }
        }

        if (m_info.m_props != null)
        {
            for (int i = 0; i < m_info.m_props.Length; i++)
            {
                PropInfo prop = m_info.m_props[i].m_prop;
                TreeInfo tree = m_info.m_props[i].m_tree;
                Vector3 position = m_info.m_props[i].m_position;
                Vector3 center;
                Vector3 extents;
                // Props and trees use their generated bounds, and both box edges are tested on
                // each axis; an entry with neither contributes a zero box at the origin.
                if (prop != null)
                {
                    center = position + prop.m_generatedInfo.m_center;
                    extents = 0.5f * prop.m_generatedInfo.m_size;
                }
                else if (tree != null)
                {
                    center = position + tree.m_generatedInfo.m_center;
                    extents = 0.5f * tree.m_generatedInfo.m_size;
                }
                else
                {
                    center = new Vector3(0f, 0f, 0f);
                    extents = new Vector3(0f, 0f, 0f);
                }
                width = System.Math.Max(width, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(center.x - extents.x) / 8f, Mathf.Abs(center.x + extents.x) / 8f)));
                length = System.Math.Max(length, Mathf.CeilToInt(Mathf.Max(Mathf.Abs(center.z - extents.z) / 8f, Mathf.Abs(center.z + extents.z) / 8f)));
            }
        }

        width *= 2;
        length *= 2;
    }

    public override void GetWidthRange(out int minWidth, out int maxWidth)
    {
        // A zero range leaves no width choice.
        minWidth = 0;
        maxWidth = 0;
    }

    public override void GetLengthRange(out int minLength, out int maxLength)
    {
        minLength = 0;
        maxLength = 0;
    }

    public override void GetDecorationArea(out int width, out int length, out float offset)
    {
        // Fixed 64 by 64 decoration area, centred with no offset.
        width = 64;
        length = 64;
        offset = 0f;
    }

    public override MilestoneInfo GetUnlockMilestone()
    {
        return m_cachedUnlockMilestone;
    }
    /// <summary>
    /// Placed and handled as a net, not as a building.
    /// </summary>
    public override bool WorksAsBuilding()
    {
        return false;
    }

    public override bool WorksAsNet()
    {
        return true;
    }

    /// <summary>
    /// Returning true lets the intersection be placed without being blocked by building collision.
    /// </summary>
    public override bool IgnoreBuildingCollision()
    {
        return true;
    }

}
