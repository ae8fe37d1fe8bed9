/*
 * Turns a self-triggered collapse disaster into the collapse of the nearest building that accepts
 * it. StartDisaster searches the building grid outward from the target position and collapses the
 * building it finds. It then moves the disaster's target to that building and activates the
 * disaster at once. If no building is found or the collapse call returns false, the disaster keeps
 * its original target and is not activated here. Intensity is reported as unsupported.
 */
using ColossalFramework;
using System;
using UnityEngine;

public class StructureCollapseAI : DisasterAI
{
    public override void CreateDisaster(ushort disasterID, ref DisasterData data)
    {
        base.CreateDisaster(disasterID, ref data);
    }

    protected override void StartDisaster(ushort disasterID, ref DisasterData data)
    {
        base.StartDisaster(disasterID, ref data);
        // Only self-triggered disasters pick their own building.
        if ((data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
            return;
        InstanceID id = new InstanceID();
        id.Disaster = disasterID;
        InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
        ushort buildingID = StructureCollapseAI.FindClosestBuilding(data.m_targetPosition);
        if (buildingID == (ushort)0)
            return;
        BuildingManager instance = Singleton<BuildingManager>.instance;
        BuildingInfo info = instance.m_buildings.m_buffer[(int)buildingID].Info;
        // The target moves and activation happens only when CollapseBuilding returns true.
        if (info.m_buildingAI.CollapseBuilding(buildingID, ref instance.m_buildings.m_buffer[(int)buildingID], group, false, false, 0))
        {
            data.m_targetPosition = instance.m_buildings.m_buffer[(int)buildingID].m_position;
            this.ActivateNow(disasterID, ref data);
        }
    }

    /// <summary>
    /// Searches outward, ring by ring, over a 270x270 grid of 64-unit cells, where a cell index is
    /// coordinate / 64 + 135. Returns 0 when no building qualifies.
    /// </summary>
    private static ushort FindClosestBuilding(Vector3 pos)
    {
        BuildingManager instance = Singleton<BuildingManager>.instance;
        int minX = Mathf.Max((int)(pos.x / 64f + 135f), 0);
        int minZ = Mathf.Max((int)(pos.z / 64f + 135f), 0);
        int maxX = Mathf.Min((int)(pos.x / 64f + 135f), 269);
        int maxZ = Mathf.Min((int)(pos.z / 64f + 135f), 269);
        // The previous box starts inverted (min above max), so it holds no cells; the first pass
        // scans the start cell and the loop condition holds.
        int prevMinX = minX + 1;
        int prevMinZ = minZ + 1;
        int prevMaxX = maxX - 1;
        int prevMaxZ = maxZ - 1;
        ushort closestBuilding = 0;
        float closestDistanceSqr = 1E+12f;
        float searchRadius = 0.0f;
        // The loop stops once clamping to 0..269 stops the box from growing, by which time the
        // whole grid has been scanned.
        while (minX != prevMinX || minZ != prevMinZ || maxX != prevMaxX || maxZ != prevMaxZ)
        {
            for (int cellZ = minZ; cellZ <= maxZ; ++cellZ)
            {
                for (int cellX = minX; cellX <= maxX; ++cellX)
                {
                    if (cellX >= prevMinX && cellZ >= prevMinZ && cellX <= prevMaxX && cellZ <= prevMaxZ)
                    {
                        // Jumping to prevMaxX skips the cells scanned in earlier rings; the loop
                        // increment then moves past them.
                        cellX = prevMaxX;
                    }
                    else
                    {
                        ushort buildingID = instance.m_buildingGrid[cellZ * 270 + cellX];
                        int count = 0;
                        while (buildingID != (ushort)0)
                        {
                            // A candidate must be Created and none of Deleted, Untouchable or
                            // Collapsed.
                            if ((instance.m_buildings.m_buffer[(int)buildingID].m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Untouchable | Building.Flags.Collapsed)) == Building.Flags.Created)
                            {
                                BuildingInfo info = instance.m_buildings.m_buffer[(int)buildingID].Info;
                                // A building counts only if CollapseBuilding, called with a null
                                // group and true as the fourth argument, returns true.
                                if (info.m_buildingAI.CollapseBuilding(buildingID, ref instance.m_buildings.m_buffer[(int)buildingID], (InstanceManager.Group)null, true, false, 0))
                                {
                                    Vector3 position = instance.m_buildings.m_buffer[(int)buildingID].m_position;
                                    float sqrMagnitude = Vector3.SqrMagnitude(position - pos);
                                    if (sqrMagnitude < closestDistanceSqr)
                                    {
                                        closestBuilding = buildingID;
                                        closestDistanceSqr = sqrMagnitude;
                                    }
                                }
                            }
                            buildingID = instance.m_buildings.m_buffer[(int)buildingID].m_nextGridBuilding;
                            // Guards against a cyclic grid chain: after 49152 links it logs an
                            // error and leaves this cell.
                            if (++count >= 49152)
                            {
                                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                                break;
                            }
                        }
                    }
                }
            }
            // After k expansions the scanned box reaches at least 64k units from pos in every
            // direction, so a hit within searchRadius cannot be beaten by an unscanned cell. On
            // the first pass the radius is 0, so only a building exactly at pos is returned
            // immediately.
            if (closestBuilding != (ushort)0 && closestDistanceSqr <= searchRadius * searchRadius)
                return closestBuilding;
            searchRadius += 64f;
            prevMinX = minX;
            prevMinZ = minZ;
            prevMaxX = maxX;
            prevMaxZ = maxZ;
            minX = Mathf.Max(minX - 1, 0);
            minZ = Mathf.Max(minZ - 1, 0);
            maxX = Mathf.Min(maxX + 1, 269);
            maxZ = Mathf.Min(maxZ + 1, 269);
        }
        return closestBuilding;
    }

    public override bool CanSelfTrigger()
    {
        return true;
    }

    public override bool SupportIntensity()
    {
        return false;
    }
}
