/*
 * Turns a self-triggered fire disaster into a fire at the nearest building that can still catch
 * fire. StartDisaster searches the building grid outward from the target and calls BurnBuilding on
 * the chosen building. It then moves the disaster to that building and activates the disaster at
 * once. Once active, the disaster lasts (intensity + 20) × 256 frames. Over that span, the fire
 * spread probability it reports decays from 1600.
 */
using ColossalFramework;
using System;
using UnityEngine;

public class StructureFireAI : DisasterAI
{
    public override void CreateDisaster(ushort disasterID, ref DisasterData data)
    {
        base.CreateDisaster(disasterID, ref data);
    }

    protected override void StartDisaster(ushort disasterID, ref DisasterData data)
    {
        base.StartDisaster(disasterID, ref data);
        // Only self-triggered disasters choose their own building.
        if ((data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
            return;
        InstanceID id = new InstanceID();
        id.Disaster = disasterID;
        InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
        ushort buildingID = StructureFireAI.FindClosestBuilding(data.m_targetPosition);
        if (buildingID == (ushort)0)
            return;
        BuildingManager instance = Singleton<BuildingManager>.instance;
        BuildingInfo info = instance.m_buildings.m_buffer[(int)buildingID].Info;
        // The target moves and activation happens only when BurnBuilding returns true.
        if (info.m_buildingAI.BurnBuilding(buildingID, ref instance.m_buildings.m_buffer[(int)buildingID], group, false))
        {
            data.m_targetPosition = instance.m_buildings.m_buffer[(int)buildingID].m_position;
            this.ActivateNow(disasterID, ref data);
        }
    }

    protected override bool IsStillActive(ushort disasterID, ref DisasterData data)
    {
        if (base.IsStillActive(disasterID, ref data))
            return true;
        // Shift binds after addition, so the duration is (intensity + 20) * 256: 5120 frames at
        // intensity 0 and 17920 at intensity 50.
        uint duration = (uint)data.m_intensity + 20U << 8;
        uint elapsedFrames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
        return (long)elapsedFrames < (long)duration;
    }

    public override int GetFireSpreadProbability(ushort disasterID, ref DisasterData data)
    {
        uint duration = (uint)data.m_intensity + 20U << 8;
        uint elapsedFrames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
        // The divisor is duration / 16, so at intensity 50 the value is 1600 at activation, 800
        // after 1120 frames and about 94 at the end. Mathf.Max keeps the divisor at least 1.
        return 1600 / (1 + (int)elapsedFrames / Mathf.Max(1, (int)duration >> 4));
    }

    /// <summary>
    /// Same outward ring search over the 270x270 grid of 64-unit cells as for collapse, but it
    /// selects by whether BurnBuilding accepts a building; returns 0 when none qualifies.
    /// </summary>
    private static ushort FindClosestBuilding(Vector3 pos)
    {
        BuildingManager instance = Singleton<BuildingManager>.instance;
        int minX = Mathf.Max((int)(pos.x / 64f + 135f), 0);
        int minZ = Mathf.Max((int)(pos.z / 64f + 135f), 0);
        int maxX = Mathf.Min((int)(pos.x / 64f + 135f), 269);
        int maxZ = Mathf.Min((int)(pos.z / 64f + 135f), 269);
        // The previous box starts inverted, so the first pass scans the start cell and the loop is
        // entered.
        int prevMinX = minX + 1;
        int prevMinZ = minZ + 1;
        int prevMaxX = maxX - 1;
        int prevMaxZ = maxZ - 1;
        ushort closestBuilding = 0;
        float closestDistanceSqr = 1E+12f;
        float searchRadius = 0.0f;
        while (minX != prevMinX || minZ != prevMinZ || maxX != prevMaxX || maxZ != prevMaxZ)
        {
            for (int cellZ = minZ; cellZ <= maxZ; ++cellZ)
            {
                for (int cellX = minX; cellX <= maxX; ++cellX)
                {
                    if (cellX >= prevMinX && cellZ >= prevMinZ && cellX <= prevMaxX && cellZ <= prevMaxZ)
                    {
                        // Skips the columns already scanned in earlier rings.
                        cellX = prevMaxX;
                    }
                    else
                    {
                        ushort buildingID = instance.m_buildingGrid[cellZ * 270 + cellX];
                        int count = 0;
                        while (buildingID != (ushort)0)
                        {
                            // Besides the Created-only flag test, a candidate must have zero fire
                            // intensity and zero fire damage in its last frame data.
                            if ((instance.m_buildings.m_buffer[(int)buildingID].m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Untouchable | Building.Flags.Collapsed)) == Building.Flags.Created && instance.m_buildings.m_buffer[(int)buildingID].m_fireIntensity == (byte)0 && (int)instance.m_buildings.m_buffer[(int)buildingID].GetLastFrameData().m_fireDamage == 0)
                            {
                                BuildingInfo info = instance.m_buildings.m_buffer[(int)buildingID].Info;
                                // Counted only if BurnBuilding, called with a null group and true
                                // as the last argument, returns true.
                                if (info.m_buildingAI.BurnBuilding(buildingID, ref instance.m_buildings.m_buffer[(int)buildingID], (InstanceManager.Group)null, true))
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
                            // After 49152 chain links, logs an error and stops walking this cell.
                            if (++count >= 49152)
                            {
                                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                                break;
                            }
                        }
                    }
                }
            }
            // A hit within 64 units per completed expansion cannot be beaten by an unscanned cell;
            // otherwise the box grows by one cell on each side.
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
}
