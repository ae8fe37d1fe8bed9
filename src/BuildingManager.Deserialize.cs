/*
 * Restores the building manager's state from a save stream. It first empties the spatial grids,
 * the service lists and the outside-connection set. It then reads per-building data one column at
 * a time, followed by this container's guide and milestone arrays, the manager's guide objects,
 * problem notifications, and a fixed record for each used building. Every field is gated on the
 * stream's format version, so an older save skips a field, reads a legacy layout that is
 * converted, or gets a default. Most per-building columns hold a value only for slots whose flags
 * are non-zero, so the flags column controls how much every later column consumes. Reads must
 * follow the written order exactly, because each one continues where the previous one stopped.
 */
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using System;
using System.Threading;
using UnityEngine;
using ICities;

public partial class BuildingManager : SimulationManagerBase<BuildingManager, BuildingProperties>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
    public partial class Data : IDataContainer
    {
        /// <summary>
        /// Fills the BuildingManager singleton and this container's guide and milestone arrays from
        /// the stream. Slot 0 of the building buffer is never read or reset here, because every
        /// per-building loop starts at index 1. Any field read in the wrong order or skipped shifts
        /// all later reads, so version gates must match the writer exactly.
        /// </summary>
        public void Deserialize(DataSerializer s)
        {
            // Paired with EndDeserialize at the end of the method, so the loading profiler
            // measures the whole building section under the "BuildingManager" label.
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "BuildingManager");
            BuildingManager instance = Singleton<BuildingManager>.instance;
            // Local aliases to the manager's live arrays. Every loop below writes through them, so
            // the loaded values land directly in the manager.
            Building[] buffer = instance.m_buildings.m_buffer;
            ushort[] buildingGrid = instance.m_buildingGrid;
            ushort[] buildingGrid2 = instance.m_buildingGrid2;
            // The lengths are captured once and bound all loops. From version 222 a save must hold
            // exactly one flags entry for each slot from 1 to bufferLength-1.
            int bufferLength = buffer.Length;
            int gridLength = buildingGrid.Length;
            int grid2Length = buildingGrid2.Length;
            // Called before any slot is filled. The final loop separately passes each slot that
            // stays empty to ReleaseItem.
            instance.m_buildings.ClearUnused();
            // Both building grids are zeroed so no cell still refers to a building from an earlier
            // session. Grid contents are not part of this stream.
            for (int i = 0; i < gridLength; i++)
            {
                buildingGrid[i] = 0;
            }
            for (int j = 0; j < grid2Length; j++)
            {
                buildingGrid2[j] = 0;
            }
            // Each of the 13 service building lists is emptied. Nothing in this method reads their
            // contents from the stream.
            for (int k = 0; k < 13; k++)
            {
                instance.m_serviceBuildings[k].Clear();
            }
            // Retries TryEnter, each attempt waiting up to SYNCHRONIZE_TIMEOUT, until the lock on
            // m_outsideConnections is taken. Any thread holding that lock therefore finishes
            // before the set is cleared.
            while (!Monitor.TryEnter(instance.m_outsideConnections, SimulationManager.SYNCHRONIZE_TIMEOUT))
            {
            }
            // The try/finally makes sure Monitor.Exit runs even if Clear throws, so the lock is
            // always released.
            try
            {
                instance.m_outsideConnections.Clear();
            }
            finally
            {
                Monitor.Exit(instance.m_outsideConnections);
            }
            // From version 222 the flags column covers every slot of the current buffer. Later
            // columns check these flags to decide whether a slot has a stored value, so this
            // column must be read first.
            if (s.version >= 222u)
            {
                EncodedArray.UInt flagsArray = EncodedArray.UInt.BeginRead(s);
                // There is no flag check in this loop. Every slot consumes one entry, and an empty
                // slot's entry is simply 0.
                for (int l = 1; l < bufferLength; l++)
                {
                    // The unsigned value is cast straight to Building.Flags, so any bit pattern in
                    // the save is kept as stored.
                    buffer[l].m_flags = (Building.Flags)flagsArray.Read();
                }
                flagsArray.EndRead();
            }
            else
            {
                // Saves before version 222 store flags only for slots 1 through 32767. Any slot
                // past that in a larger buffer is set to None, so it reads nothing from later
                // columns and is released in the final loop.
                EncodedArray.UInt legacyFlags = EncodedArray.UInt.BeginRead(s);
                for (int m = 1; m < 32768; m++)
                {
                    // Each of the 32767 entries is consumed even when the value is 0, which keeps
                    // the stream aligned for EndRead.
                    buffer[m].m_flags = (Building.Flags)legacyFlags.Read();
                }
                for (int n = 32768; n < bufferLength; n++)
                {
                    buffer[n].m_flags = Building.Flags.None;
                }
                legacyFlags.EndRead();
            }
            // Both counts default to 0 for saves that predate the lists. Every later loop over
            // guides or milestones then runs zero times and the arrays are left as they were.
            uint guideCount = 0u;
            uint milestoneCount = 0u;
            if (s.version >= 82u)
            {
                // The guide count is a 16-bit value, so it can be at most 65535. The index array
                // and the object array are allocated together and stay parallel: entry i of
                // m_guideInfoIndex belongs to entry i of m_buildingNotUsedGuides.
                guideCount = s.ReadUInt16();
                m_guideInfoIndex = new uint[guideCount];
                m_buildingNotUsedGuides = new BuildingTypeGuide[guideCount];
            }
            if (s.version >= 128u)
            {
                // From version 128 the milestone count is read the same way, and its two arrays
                // are allocated with the same length and stay parallel.
                milestoneCount = s.ReadUInt16();
                m_milestoneInfoIndex = new uint[milestoneCount];
                m_UnlockMilestones = new MilestoneInfo.Data[milestoneCount];
            }
            if (s.version >= 18u)
            {
                // Prefab references are read inside one BeginDeserialize/EndDeserialize bracket in
                // a fixed order: one per used building, then all guide indices, then all milestone
                // indices.
                PrefabCollection<BuildingInfo>.BeginDeserialize(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    // Only used slots (non-zero flags) have a stored prefab reference in this
                    // block.
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        // The call is made with true and its result is narrowed to ushort for
                        // m_infoIndex. The guide and milestone indices below are read with false
                        // and keep the full uint.
                        buffer[i].m_infoIndex = (ushort)PrefabCollection<BuildingInfo>.Deserialize(true);
                    }
                }
                // This loop runs guideCount times and fills the index array allocated above, one
                // entry per guide.
                for (uint i = 0u; i < guideCount; i += 1u)
                {
                    m_guideInfoIndex[i] = PrefabCollection<BuildingInfo>.Deserialize(false);
                }
                // The milestone indices follow the guide indices directly, still inside the prefab
                // bracket.
                for (uint i = 0u; i < milestoneCount; i += 1u)
                {
                    m_milestoneInfoIndex[i] = PrefabCollection<BuildingInfo>.Deserialize(false);
                }
                PrefabCollection<BuildingInfo>.EndDeserialize(s);
            }
            // The guide objects come after the prefab block in the stream, even though their count
            // was read before it. For a save without counts this loop and the next do nothing.
            for (uint i = 0u; i < guideCount; i += 1u)
            {
                m_buildingNotUsedGuides[i] = s.ReadObject<BuildingTypeGuide>();
            }
            // The milestone data objects are read in the same order as their indices, so position
            // i in both arrays refers to the same milestone.
            for (uint i = 0u; i < milestoneCount; i += 1u)
            {
                m_UnlockMilestones[i] = s.ReadObject<MilestoneInfo.Data>();
            }
            // Each manager guide exists only in saves from the version that introduced it, and
            // older saves set it to null. The ReadObject calls follow the stream's order, which is
            // not sorted by version gate.
            if (s.version >= 82u)
            {
                // Three BuildingInstanceGuide objects are read in a fixed order: two abandonment
                // guides, then the burned guide.
                instance.m_buildingAbandoned1 = s.ReadObject<BuildingInstanceGuide>();
                instance.m_buildingAbandoned2 = s.ReadObject<BuildingInstanceGuide>();
                instance.m_buildingBurned = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_buildingAbandoned1 = null;
                instance.m_buildingAbandoned2 = null;
                instance.m_buildingBurned = null;
            }
            // The level-up guide is a separate block from version 198, placed after the version 82
            // block in the stream.
            if (s.version >= 198u)
            {
                instance.m_buildingLevelUp = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_buildingLevelUp = null;
            }
            // From version 87 one BuildingOnFireGuide is read, followed by two GenericGuide
            // objects. Each ReadObject type must match what was written at that position.
            if (s.version >= 87u)
            {
                instance.m_buildingOnFire = s.ReadObject<BuildingOnFireGuide>();
                instance.m_buildNextToRoad = s.ReadObject<GenericGuide>();
                instance.m_buildNextToWater = s.ReadObject<GenericGuide>();
            }
            else
            {
                instance.m_buildingOnFire = null;
                instance.m_buildNextToRoad = null;
                instance.m_buildNextToWater = null;
            }
            // From version 156 the landfill-full instance guide is read, followed by the wind
            // turbine placement guide.
            if (s.version >= 156u)
            {
                instance.m_landfillSiteFull = s.ReadObject<BuildingInstanceGuide>();
                instance.m_windTurbinePlacement = s.ReadObject<GenericGuide>();
            }
            else
            {
                instance.m_landfillSiteFull = null;
                instance.m_windTurbinePlacement = null;
            }
            // The cemetery-full guide is read before the harbor guide even though its version gate
            // (166) is higher than the harbor's (160). Swapping these blocks would shift every
            // later read for saves that contain both.
            if (s.version >= 166u)
            {
                instance.m_cemeteryFull = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_cemeteryFull = null;
            }
            if (s.version >= 160u)
            {
                instance.m_harborPlacement = s.ReadObject<GenericGuide>();
            }
            else
            {
                instance.m_harborPlacement = null;
            }
            // From version 188 the two "empty" guides follow, landfill first, then cemetery.
            if (s.version >= 188u)
            {
                instance.m_landfillSiteEmpty = s.ReadObject<BuildingInstanceGuide>();
                instance.m_cemeteryEmpty = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_landfillSiteEmpty = null;
                instance.m_cemeteryEmpty = null;
            }
            // Six guides are present from version 237, three GenericGuide objects and then three
            // BuildingInstanceGuide objects. All six are set to null for older saves.
            if (s.version >= 237u)
            {
                instance.m_heatingPlacement = s.ReadObject<GenericGuide>();
                instance.m_roadMaintenancePlacement = s.ReadObject<GenericGuide>();
                instance.m_tramDepotPlacement = s.ReadObject<GenericGuide>();
                instance.m_depotNotConnected = s.ReadObject<BuildingInstanceGuide>();
                instance.m_snowDumpFull = s.ReadObject<BuildingInstanceGuide>();
                instance.m_buildingFlooded = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_heatingPlacement = null;
                instance.m_roadMaintenancePlacement = null;
                instance.m_tramDepotPlacement = null;
                instance.m_depotNotConnected = null;
                instance.m_snowDumpFull = null;
                instance.m_buildingFlooded = null;
            }
            // Five more guides are present from version 295. The last of them is a GenericGuide,
            // not an instance guide.
            if (s.version >= 295u)
            {
                instance.m_buildingFlooded2 = s.ReadObject<BuildingInstanceGuide>();
                instance.m_escapeRoutes = s.ReadObject<BuildingInstanceGuide>();
                instance.m_buildingDestroyed = s.ReadObject<BuildingInstanceGuide>();
                instance.m_waterOutletOnLand = s.ReadObject<BuildingInstanceGuide>();
                instance.m_evacuationNotUsed = s.ReadObject<GenericGuide>();
            }
            else
            {
                instance.m_buildingFlooded2 = null;
                instance.m_escapeRoutes = null;
                instance.m_buildingDestroyed = null;
                instance.m_waterOutletOnLand = null;
                instance.m_evacuationNotUsed = null;
            }
            // The shelter guide is read on its own from version 304, and the second
            // destroyed-building guide from version 309.
            if (s.version >= 304u)
            {
                instance.m_citizensInShelter = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_citizensInShelter = null;
            }
            if (s.version >= 309u)
            {
                instance.m_buildingDestroyed2 = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_buildingDestroyed2 = null;
            }
            // Three park-related instance guides are read from version 110022.
            if (s.version >= 110022u)
            {
                instance.m_parkGatePlaced = s.ReadObject<BuildingInstanceGuide>();
                instance.m_parkBuildingInsideParkArea = s.ReadObject<BuildingInstanceGuide>();
                instance.m_parkBuildingOutsideParkArea = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_parkGatePlaced = null;
                instance.m_parkBuildingInsideParkArea = null;
                instance.m_parkBuildingOutsideParkArea = null;
            }
            // The rocket launch guide is present in three separate version ranges: 109012 to
            // 109999, 110025 to 110999, and 111002 onward. A save whose version falls in a gap
            // between these ranges holds no entry and gets null.
            if ((s.version >= 109012u && s.version < 110000u) || (s.version >= 110025u && s.version < 111000u) || s.version >= 111002u)
            {
                instance.m_rocketLaunchSite = s.ReadObject<BuildingInstanceGuide>();
            }
            else
            {
                instance.m_rocketLaunchSite = null;
            }
            // From version 111008 seven guides are read, mixing GenericGuide,
            // BuildingInstanceGuide and BuildingTypeGuide. Their order and types must match the
            // writer one for one.
            if (s.version >= 111008u)
            {
                instance.m_mainBuildingPlaced = s.ReadObject<GenericGuide>();
                instance.m_extractorPlaced = s.ReadObject<GenericGuide>();
                instance.m_industryBuildingOutsideIndustryArea = s.ReadObject<BuildingInstanceGuide>();
                instance.m_uniqueFactoryNotUsed = s.ReadObject<BuildingTypeGuide>();
                instance.m_warehouseNeeded = s.ReadObject<BuildingInstanceGuide>();
                instance.m_postServiceNotUsed = s.ReadObject<BuildingTypeGuide>();
                instance.m_roadTollsNotUsed = s.ReadObject<BuildingTypeGuide>();
            }
            else
            {
                instance.m_mainBuildingPlaced = null;
                instance.m_extractorPlaced = null;
                instance.m_industryBuildingOutsideIndustryArea = null;
                instance.m_uniqueFactoryNotUsed = null;
                instance.m_warehouseNeeded = null;
                instance.m_postServiceNotUsed = null;
                instance.m_roadTollsNotUsed = null;
            }
            // The two global problem sets are stored as 32-bit values and widened to 64 bits, so
            // this read only restores the low 32 bits of Notification.Problem. Saves before
            // version 134 start with no problems.
            if (s.version >= 134u)
            {
                instance.m_lastBuildingProblems = (Notification.Problem)((ulong)s.ReadUInt32());
                instance.m_currentBuildingProblems = (Notification.Problem)((ulong)s.ReadUInt32());
            }
            else
            {
                instance.m_lastBuildingProblems = Notification.Problem.None;
                instance.m_currentBuildingProblems = Notification.Problem.None;
            }
            // The 64-bit per-building column is used only when the format version is at least 221
            // and the save's application version is at least 1.3.0 prototype 1. Any other save
            // from version 39 onward falls back to the 32-bit column below.
            if (s.version >= 221u && Singleton<SimulationManager>.instance.m_metaData.m_saveAppVersion >= BuildConfig.MakeVersionNumber(1u, 3u, 0u, BuildConfig.ReleaseType.Prototype, 1u, BuildConfig.BuildType.Unknown))
            {
                EncodedArray.ULong problemsArray = EncodedArray.ULong.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    // An empty slot reads nothing and gets None, so the stream and the buffer stay
                    // in step.
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_problems = (Notification.Problem)problemsArray.Read();
                    }
                    else
                    {
                        buffer[i].m_problems = Notification.Problem.None;
                    }
                }
                problemsArray.EndRead();
            }
            else if (s.version >= 39u)
            {
                // This legacy column stores one 32-bit problem value per used slot, which is moved
                // into the 64-bit layout before it is stored.
                EncodedArray.UInt legacyProblems = EncodedArray.UInt.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        ulong problems = legacyProblems.Read();
                        // Moves the top two bits (mask 3221225472, which is 0xC0000000) up by 32
                        // to bits 62 and 63, and keeps the low 30 bits (mask 1073741823, which is
                        // 0x3FFFFFFF) in place. Example: a stored 0xC0000005 becomes
                        // 0xC000000000000005.
                        problems = ((problems & 3221225472uL) << 32 | (problems & 1073741823uL));
                        buffer[i].m_problems = (Notification.Problem)problems;
                    }
                    else
                    {
                        buffer[i].m_problems = Notification.Problem.None;
                    }
                }
                legacyProblems.EndRead();
            }
            else
            {
                // Saves before version 39 carry no per-building problems, so every slot starts
                // with None.
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_problems = Notification.Problem.None;
                }
            }
            // The net node column uses the same pattern as the others: one value per used slot,
            // and 0 for an empty slot. There is no else branch, and saves before version 29 supply
            // m_netNode in the per-building record at the end instead.
            if (s.version >= 33u)
            {
                EncodedArray.UShort netNodes = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_netNode = netNodes.Read();
                    }
                    else
                    {
                        buffer[i].m_netNode = 0;
                    }
                }
                netNodes.EndRead();
            }
            // Sub-building links are present from version 208. Older saves get 0 for every slot,
            // whether it is used or not.
            if (s.version >= 208u)
            {
                EncodedArray.UShort subBuildings = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_subBuilding = subBuildings.Read();
                    }
                    else
                    {
                        buffer[i].m_subBuilding = 0;
                    }
                }
                subBuildings.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_subBuilding = 0;
                }
            }
            // The water source column follows the sub-building column. For saves before version
            // 29, m_waterSource is set later from the per-building record.
            if (s.version >= 33u)
            {
                EncodedArray.UShort waterSources = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_waterSource = waterSources.Read();
                    }
                    else
                    {
                        buffer[i].m_waterSource = 0;
                    }
                }
                waterSources.EndRead();
            }
            // Saves from version 95 up to 183 contain an extra water source column that is not
            // kept. Each non-zero id is passed to ReleaseWaterSource on the terrain manager's
            // water simulation, and the m_waterSource read just above is left unchanged.
            if (s.version >= 95u && s.version < 184u)
            {
                EncodedArray.UShort oldWaterSources = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        // The value is read for every used slot, even when it is 0, so the column
                        // stays aligned. Only non-zero ids are released.
                        ushort waterSource = oldWaterSources.Read();
                        if (waterSource != 0)
                        {
                            Singleton<TerrainManager>.instance.WaterSimulation.ReleaseWaterSource(waterSource);
                        }
                    }
                }
                oldWaterSources.EndRead();
            }
            // The electricity, water and sewage buffers are 16-bit columns present from version
            // 33. They are read in this fixed order, each gated the same way.
            if (s.version >= 33u)
            {
                EncodedArray.UShort electricityBuffers = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_electricityBuffer = electricityBuffers.Read();
                    }
                    else
                    {
                        buffer[i].m_electricityBuffer = 0;
                    }
                }
                electricityBuffers.EndRead();
            }
            if (s.version >= 33u)
            {
                EncodedArray.UShort waterBuffers = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_waterBuffer = waterBuffers.Read();
                    }
                    else
                    {
                        buffer[i].m_waterBuffer = 0;
                    }
                }
                waterBuffers.EndRead();
            }
            if (s.version >= 33u)
            {
                EncodedArray.UShort sewageBuffers = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_sewageBuffer = sewageBuffers.Read();
                    }
                    else
                    {
                        buffer[i].m_sewageBuffer = 0;
                    }
                }
                sewageBuffers.EndRead();
            }
            // The heating buffer column exists from version 227 and sits between sewage and
            // garbage in the stream. Older saves zero it for every slot.
            if (s.version >= 227u)
            {
                EncodedArray.UShort heatingBuffers = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_heatingBuffer = heatingBuffers.Read();
                    }
                    else
                    {
                        buffer[i].m_heatingBuffer = 0;
                    }
                }
                heatingBuffers.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_heatingBuffer = 0;
                }
            }
            // Garbage and crime are 16-bit columns from version 33. Saves before version 29 get
            // m_garbageBuffer from the scaled byte in the final record instead.
            if (s.version >= 33u)
            {
                EncodedArray.UShort garbageBuffers = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_garbageBuffer = garbageBuffers.Read();
                    }
                    else
                    {
                        buffer[i].m_garbageBuffer = 0;
                    }
                }
                garbageBuffers.EndRead();
            }
            if (s.version >= 33u)
            {
                EncodedArray.UShort crimeBuffers = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_crimeBuffer = crimeBuffers.Read();
                    }
                    else
                    {
                        buffer[i].m_crimeBuffer = 0;
                    }
                }
                crimeBuffers.EndRead();
            }
            // The mail buffer is present only from version 111003. Older saves zero it for every
            // slot.
            if (s.version >= 111003u)
            {
                EncodedArray.UShort mailBuffers = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_mailBuffer = mailBuffers.Read();
                    }
                    else
                    {
                        buffer[i].m_mailBuffer = 0;
                    }
                }
                mailBuffers.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_mailBuffer = 0;
                }
            }
            // Custom buffer 1 is present from version 33 with no fallback here. Custom buffer 2
            // follows from version 66 and is zeroed for older saves.
            if (s.version >= 33u)
            {
                EncodedArray.UShort customBuffers1 = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_customBuffer1 = customBuffers1.Read();
                    }
                    else
                    {
                        buffer[i].m_customBuffer1 = 0;
                    }
                }
                customBuffers1.EndRead();
            }
            if (s.version >= 66u)
            {
                EncodedArray.UShort customBuffers2 = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_customBuffer2 = customBuffers2.Read();
                    }
                    else
                    {
                        buffer[i].m_customBuffer2 = 0;
                    }
                }
                customBuffers2.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_customBuffer2 = 0;
                }
            }
            // The building water height is stored from version 308. Older saves get 0 here, and
            // the final loop derives the value from the loaded position.
            if (s.version >= 308u)
            {
                EncodedArray.UShort waterHeights = EncodedArray.UShort.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_buildWaterHeight = waterHeights.Read();
                    }
                    else
                    {
                        buffer[i].m_buildWaterHeight = 0;
                    }
                }
                waterHeights.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_buildWaterHeight = 0;
                }
            }
            // The byte columns start here: production rate, water pollution and construct state,
            // each present from version 33.
            if (s.version >= 33u)
            {
                EncodedArray.Byte productionRates = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_productionRate = productionRates.Read();
                    }
                    else
                    {
                        buffer[i].m_productionRate = 0;
                    }
                }
                productionRates.EndRead();
            }
            if (s.version >= 33u)
            {
                EncodedArray.Byte waterPollutions = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_waterPollution = waterPollutions.Read();
                    }
                    else
                    {
                        buffer[i].m_waterPollution = 0;
                    }
                }
                waterPollutions.EndRead();
            }
            if (s.version >= 33u)
            {
                // Construct state, fire damage and production state are written into m_frame0
                // only. For used buildings the final loop copies frame0 into frames 1 through 3.
                EncodedArray.Byte constructStates = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_frame0.m_constructState = constructStates.Read();
                    }
                    else
                    {
                        buffer[i].m_frame0.m_constructState = 0;
                    }
                }
                constructStates.EndRead();
            }
            // Fire intensity and fire damage are byte columns added at version 35, read in that
            // order.
            if (s.version >= 35u)
            {
                EncodedArray.Byte fireIntensities = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_fireIntensity = fireIntensities.Read();
                    }
                    else
                    {
                        buffer[i].m_fireIntensity = 0;
                    }
                }
                fireIntensities.EndRead();
            }
            if (s.version >= 35u)
            {
                EncodedArray.Byte fireDamages = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_frame0.m_fireDamage = fireDamages.Read();
                    }
                    else
                    {
                        buffer[i].m_frame0.m_fireDamage = 0;
                    }
                }
                fireDamages.EndRead();
            }
            // The production state column is present from version 81 and, like construct state,
            // goes into m_frame0.
            if (s.version >= 81u)
            {
                EncodedArray.Byte productionStates = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_frame0.m_productionState = productionStates.Read();
                    }
                    else
                    {
                        buffer[i].m_frame0.m_productionState = 0;
                    }
                }
                productionStates.EndRead();
            }
            // Health, happiness and citizen count are byte columns from version 55, one value per
            // used slot.
            if (s.version >= 55u)
            {
                EncodedArray.Byte healths = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_health = healths.Read();
                    }
                    else
                    {
                        buffer[i].m_health = 0;
                    }
                }
                healths.EndRead();
            }
            if (s.version >= 55u)
            {
                EncodedArray.Byte happiness = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_happiness = happiness.Read();
                    }
                    else
                    {
                        buffer[i].m_happiness = 0;
                    }
                }
                happiness.EndRead();
            }
            if (s.version >= 55u)
            {
                EncodedArray.Byte citizenCounts = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_citizenCount = citizenCounts.Read();
                    }
                    else
                    {
                        buffer[i].m_citizenCount = 0;
                    }
                }
                citizenCounts.EndRead();
            }
            // The four import and export bytes exist from version 72, in this order: tempImport,
            // tempExport, finalImport, finalExport.
            if (s.version >= 72u)
            {
                EncodedArray.Byte tempImports = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_tempImport = tempImports.Read();
                    }
                    else
                    {
                        buffer[i].m_tempImport = 0;
                    }
                }
                tempImports.EndRead();
            }
            if (s.version >= 72u)
            {
                EncodedArray.Byte tempExports = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_tempExport = tempExports.Read();
                    }
                    else
                    {
                        buffer[i].m_tempExport = 0;
                    }
                }
                tempExports.EndRead();
            }
            if (s.version >= 72u)
            {
                EncodedArray.Byte finalImports = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_finalImport = finalImports.Read();
                    }
                    else
                    {
                        buffer[i].m_finalImport = 0;
                    }
                }
                finalImports.EndRead();
            }
            if (s.version >= 72u)
            {
                EncodedArray.Byte finalExports = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_finalExport = finalExports.Read();
                    }
                    else
                    {
                        buffer[i].m_finalExport = 0;
                    }
                }
                finalExports.EndRead();
            }
            // A single encoded byte array holds all problem timers back to back, with one run per
            // timer over the used slots. The runs must be consumed in exactly this order before
            // the single EndRead.
            if (s.version >= 78u)
            {
                EncodedArray.Byte problemTimers = EncodedArray.Byte.BeginRead(s);
                if (s.version >= 132u)
                {
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_electricityProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_electricityProblemTimer = 0;
                        }
                    }
                    for (int i = 1; i < bufferLength; i++)
                    {
                        // For saves from version 132 to 230 there is no heating run. The version
                        // test fails for every slot, so nothing is consumed, every heating timer
                        // becomes 0, and the water run that follows still lines up.
                        if (buffer[i].m_flags != Building.Flags.None && s.version >= 231u)
                        {
                            buffer[i].m_heatingProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_heatingProblemTimer = 0;
                        }
                    }
                    // The water, worker, incoming, outgoing, health, death and service timer runs
                    // follow in this order. Each run consumes one byte per used slot.
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_waterProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_waterProblemTimer = 0;
                        }
                    }
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_workerProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_workerProblemTimer = 0;
                        }
                    }
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_incomingProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_incomingProblemTimer = 0;
                        }
                    }
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_outgoingProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_outgoingProblemTimer = 0;
                        }
                    }
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_healthProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_healthProblemTimer = 0;
                        }
                    }
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_deathProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_deathProblemTimer = 0;
                        }
                    }
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_serviceProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_serviceProblemTimer = 0;
                        }
                    }
                }
                else
                {
                    // Saves from version 78 to 131 store none of these runs, so these timers are
                    // zeroed. The next data in the array is then the major timer run, because the
                    // tax run needs version 172.
                    for (int i = 1; i < bufferLength; i++)
                    {
                        buffer[i].m_electricityProblemTimer = 0;
                        buffer[i].m_waterProblemTimer = 0;
                        buffer[i].m_workerProblemTimer = 0;
                        buffer[i].m_incomingProblemTimer = 0;
                        buffer[i].m_outgoingProblemTimer = 0;
                        buffer[i].m_healthProblemTimer = 0;
                        buffer[i].m_deathProblemTimer = 0;
                        buffer[i].m_serviceProblemTimer = 0;
                    }
                }
                // The tax timer run is present from version 172, after the service run. Older
                // saves zero the tax timer for every slot.
                if (s.version >= 172u)
                {
                    for (int i = 1; i < bufferLength; i++)
                    {
                        if (buffer[i].m_flags != Building.Flags.None)
                        {
                            buffer[i].m_taxProblemTimer = problemTimers.Read();
                        }
                        else
                        {
                            buffer[i].m_taxProblemTimer = 0;
                        }
                    }
                }
                else
                {
                    for (int i = 1; i < bufferLength; i++)
                    {
                        buffer[i].m_taxProblemTimer = 0;
                    }
                }
                // The major problem timer is the last run in the array whenever the array exists,
                // so it is read regardless of which earlier runs were present.
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_majorProblemTimer = problemTimers.Read();
                    }
                    else
                    {
                        buffer[i].m_majorProblemTimer = 0;
                    }
                }
                problemTimers.EndRead();
            }
            // Level-up progress is stored from version 170. Older saves zero it for every slot.
            if (s.version >= 170u)
            {
                EncodedArray.Byte levelUpProgress = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_levelUpProgress = levelUpProgress.Read();
                    }
                    else
                    {
                        buffer[i].m_levelUpProgress = 0;
                    }
                }
                levelUpProgress.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_levelUpProgress = 0;
                }
            }
            // Width and length have their own byte columns from version 78.
            if (s.version >= 78u)
            {
                EncodedArray.Byte widths = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_width = widths.Read();
                    }
                    else
                    {
                        buffer[i].m_width = 0;
                    }
                }
                widths.EndRead();
            }
            else
            {
                // Before version 78, width and length were packed into the flags. This loop also
                // runs for empty slots: with flags 0 they get width 1 and their flags stay 0.
                for (int i = 1; i < bufferLength; i++)
                {
                    uint flags = (uint)buffer[i].m_flags;
                    // Width is taken from flag bits 8 to 11 (mask 3840, which is 0xF00) plus 1,
                    // giving a range of 1 to 16. The mask 4294963455 (0xFFFFF0FF) then clears
                    // those bits. Example: flags 0x301 give width 4 and leave flags 0x001.
                    buffer[i].m_width = (byte)(((flags & 3840u) >> 8) + 1u);
                    flags &= 4294963455u;
                    buffer[i].m_flags = (Building.Flags)flags;
                }
            }
            if (s.version >= 78u)
            {
                EncodedArray.Byte lengths = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_length = lengths.Read();
                    }
                    else
                    {
                        buffer[i].m_length = 0;
                    }
                }
                lengths.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    uint flags2 = (uint)buffer[i].m_flags;
                    // Length is taken from flag bits 12 to 15 (mask 61440, which is 0xF000) plus
                    // 1, and the mask 4294905855 (0xFFFF0FFF) clears them. Example: flags 0x2001
                    // give length 3 and leave flags 0x0001.
                    buffer[i].m_length = (byte)(((flags2 & 61440u) >> 12) + 1u);
                    flags2 &= 4294905855u;
                    buffer[i].m_flags = (Building.Flags)flags2;
                }
            }
            // Seven byte columns from version 98 follow in a fixed order: education levels 1 to 3,
            // then teens, youngs, adults and seniors.
            if (s.version >= 98u)
            {
                EncodedArray.Byte education1 = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_education1 = education1.Read();
                    }
                    else
                    {
                        buffer[i].m_education1 = 0;
                    }
                }
                education1.EndRead();
            }
            if (s.version >= 98u)
            {
                EncodedArray.Byte education2 = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_education2 = education2.Read();
                    }
                    else
                    {
                        buffer[i].m_education2 = 0;
                    }
                }
                education2.EndRead();
            }
            if (s.version >= 98u)
            {
                EncodedArray.Byte education3 = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_education3 = education3.Read();
                    }
                    else
                    {
                        buffer[i].m_education3 = 0;
                    }
                }
                education3.EndRead();
            }
            if (s.version >= 98u)
            {
                EncodedArray.Byte teens = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_teens = teens.Read();
                    }
                    else
                    {
                        buffer[i].m_teens = 0;
                    }
                }
                teens.EndRead();
            }
            if (s.version >= 98u)
            {
                EncodedArray.Byte youngs = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_youngs = youngs.Read();
                    }
                    else
                    {
                        buffer[i].m_youngs = 0;
                    }
                }
                youngs.EndRead();
            }
            if (s.version >= 98u)
            {
                EncodedArray.Byte adults = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_adults = adults.Read();
                    }
                    else
                    {
                        buffer[i].m_adults = 0;
                    }
                }
                adults.EndRead();
            }
            if (s.version >= 98u)
            {
                EncodedArray.Byte seniors = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_seniors = seniors.Read();
                    }
                    else
                    {
                        buffer[i].m_seniors = 0;
                    }
                }
                seniors.EndRead();
            }
            // Fire hazard has its own byte column from version 175, with no fallback in this
            // block.
            if (s.version >= 175u)
            {
                EncodedArray.Byte fireHazards = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_fireHazard = fireHazards.Read();
                    }
                    else
                    {
                        buffer[i].m_fireHazard = 0;
                    }
                }
                fireHazards.EndRead();
            }
            // From version 111005 the level column is kept as stored.
            if (s.version >= 111005u)
            {
                EncodedArray.Byte levels = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        buffer[i].m_level = levels.Read();
                    }
                    else
                    {
                        buffer[i].m_level = 0;
                    }
                }
                levels.EndRead();
            }
            else if (s.version >= 207u)
            {
                // Saves from version 207 to 111004 hold an older level column. It is consumed for
                // every used slot and discarded, and all levels start at 0.
                EncodedArray.Byte oldLevels = EncodedArray.Byte.BeginRead(s);
                for (int i = 1; i < bufferLength; i++)
                {
                    if (buffer[i].m_flags != Building.Flags.None)
                    {
                        oldLevels.Read();
                    }
                    buffer[i].m_level = 0;
                }
                oldLevels.EndRead();
            }
            else
            {
                for (int i = 1; i < bufferLength; i++)
                {
                    buffer[i].m_level = 0;
                }
            }
            // In this final pass, every slot has its runtime link fields zeroed. Used slots then
            // read their fixed record and are initialized, while empty slots are fully reset and
            // released.
            for (int i = 1; i < bufferLength; i++)
            {
                // These eight fields are not in the stream, so zeroing them ensures no link from
                // an earlier session survives. The grids were cleared at the start, so chains
                // through m_nextGridBuilding also start empty.
                buffer[i].m_eventIndex = 0;
                buffer[i].m_nextGridBuilding = 0;
                buffer[i].m_ownVehicles = 0;
                buffer[i].m_guestVehicles = 0;
                buffer[i].m_sourceCitizens = 0;
                buffer[i].m_targetCitizens = 0;
                buffer[i].m_lastFrame = 0;
                buffer[i].m_parentBuilding = 0;
                if (buffer[i].m_flags != Building.Flags.None)
                {
                    // From version 29 the record holds the build index, position, angle and base
                    // height, then a 24-bit citizen unit id from version 33.
                    if (s.version >= 29u)
                    {
                        buffer[i].m_buildIndex = s.ReadUInt32();
                        buffer[i].m_position = s.ReadVector3();
                        buffer[i].m_angle = s.ReadFloat();
                        buffer[i].m_baseHeight = (byte)s.ReadUInt8();
                        if (s.version >= 33u)
                        {
                            buffer[i].m_citizenUnits = s.ReadUInt24();
                        }
                        else
                        {
                            buffer[i].m_citizenUnits = 0u;
                        }
                        // Saves at versions 29 and 30 carry five extra 32-bit values per building.
                        // They are read and dropped so the next building's record starts in the
                        // right place.
                        if (s.version < 31u)
                        {
                            s.ReadUInt32();
                            s.ReadUInt32();
                            s.ReadUInt32();
                            s.ReadUInt32();
                            s.ReadUInt32();
                        }
                    }
                    else
                    {
                        // The layout before version 29 has a different field order. It carries
                        // values that newer saves store as separate columns: net node, water
                        // source, water pollution, garbage, production rate and construct state.
                        buffer[i].m_buildIndex = s.ReadUInt32();
                        if (s.version >= 12u)
                        {
                            buffer[i].m_citizenUnits = s.ReadUInt24();
                        }
                        else
                        {
                            buffer[i].m_citizenUnits = 0u;
                        }
                        buffer[i].m_position = s.ReadVector3();
                        buffer[i].m_angle = s.ReadFloat();
                        // A 16-bit value stored at this position is read and discarded.
                        s.ReadUInt16();
                        if (s.version >= 15u)
                        {
                            buffer[i].m_netNode = (ushort)s.ReadUInt16();
                        }
                        else
                        {
                            buffer[i].m_netNode = 0;
                        }
                        if (s.version >= 15u)
                        {
                            buffer[i].m_waterSource = (ushort)s.ReadUInt16();
                        }
                        else
                        {
                            buffer[i].m_waterSource = 0;
                        }
                        buffer[i].m_waterPollution = (byte)s.ReadUInt8();
                        if (s.version >= 25u)
                        {
                            // Garbage was stored as a single byte scaled by 100. For example, a
                            // stored 7 becomes 700, and the result cannot exceed 25500.
                            buffer[i].m_garbageBuffer = (ushort)(s.ReadUInt8() * 100u);
                        }
                        else
                        {
                            buffer[i].m_garbageBuffer = 0;
                        }
                        buffer[i].m_baseHeight = (byte)s.ReadUInt8();
                        if (s.version >= 11u)
                        {
                            buffer[i].m_productionRate = (byte)s.ReadUInt8();
                        }
                        else
                        {
                            // Saves before version 11 have no production rate, so 100 is used.
                            buffer[i].m_productionRate = 100;
                        }
                        if (s.version >= 14u)
                        {
                            buffer[i].m_frame0.m_constructState = (byte)s.ReadUInt8();
                        }
                        else
                        {
                            // Saves before version 14 have no construct state, so the building is
                            // treated as finished: state 255 and the Completed flag set.
                            buffer[i].m_frame0.m_constructState = 255;
                            buffer[i].m_flags |= Building.Flags.Completed;
                        }
                    }
                    // Frames 1 through 3 become copies of frame0, so all four frames hold the
                    // loaded construct state, fire damage and production state.
                    buffer[i].m_frame1 = buffer[i].m_frame0;
                    buffer[i].m_frame2 = buffer[i].m_frame0;
                    buffer[i].m_frame3 = buffer[i].m_frame0;
                    if (s.version < 308u)
                    {
                        // Without a stored water height, the value is position.y times
                        // BUILDINGGRID_CELL_SIZE, rounded to the nearest integer and clamped to 0
                        // to 65535. A negative height gives 0, and an oversized one gives 65535.
                        buffer[i].m_buildWaterHeight = (ushort)Mathf.Clamp(Mathf.RoundToInt(buffer[i].m_position.y * BUILDINGGRID_CELL_SIZE), 0, 65535);
                    }
                    // InitializeBuilding is called only after every column and this record have
                    // been applied, so it sees the building's complete loaded state.
                    instance.InitializeBuilding((ushort)i, ref buffer[i]);
                }
                else
                {
                    // An empty slot has all four frames and its location fields reset before
                    // ReleaseItem hands the slot back to m_buildings.
                    buffer[i].m_frame0 = default(Building.Frame);
                    buffer[i].m_frame1 = default(Building.Frame);
                    buffer[i].m_frame2 = default(Building.Frame);
                    buffer[i].m_frame3 = default(Building.Frame);
                    buffer[i].m_buildIndex = 0u;
                    buffer[i].m_position = Vector3.zero;
                    buffer[i].m_angle = 0f;
                    buffer[i].m_baseHeight = 0;
                    buffer[i].m_netNode = 0;
                    buffer[i].m_waterSource = 0;
                    buffer[i].m_garbageBuffer = 0;
                    buffer[i].m_productionRate = 0;
                    buffer[i].m_citizenUnits = 0u;
                    instance.m_buildings.ReleaseItem((ushort)i);
                }
            }
            // There are 16 monument effect entries. From version 110016 each index reads its temp
            // effect and then its final effect, interleaved. Older saves read none of them.
            int monumentCount = 16;
            if (s.version < 110016u)
            {
                monumentCount = 0;
            }
            for (int i = 0; i < monumentCount; i++)
            {
                // Each EffectData reads its own fields from the stream, so the temp then final
                // order per index must match how the data was written.
                instance.m_tempMonumentEffect[i].Deserialize(s);
                instance.m_finalMonumentEffect[i].Deserialize(s);
            }
            // Any entry not read, which is all 16 for older saves, is reset to default so no value
            // from an earlier session remains.
            for (int i = monumentCount; i < 16; i++)
            {
                instance.m_tempMonumentEffect[i] = default(MonumentAI.EffectData);
                instance.m_finalMonumentEffect[i] = default(MonumentAI.EffectData);
            }
            // Closes the profiler bracket opened at the start under the same "BuildingManager"
            // label.
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "BuildingManager");
        }
    }
}
