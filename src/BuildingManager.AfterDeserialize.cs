/*
 * Restores building state after a saved city's building data has been read. It rebinds building
 * prefabs and then puts back each prefab's not-used guide and unlock milestone from parallel
 * arrays saved with the data. Next it walks every building slot to refresh its prefab index,
 * notify its AI, update rendering, relink sub-buildings to their parents and reattach its citizen
 * units. Building colors and the live building count are recomputed last. The prefab lookups
 * depend on the scene wait and the BindPrefabs call that come first.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Packaging;
using ColossalFramework.Importers;

using UnityEngine;

public partial class BuildingManager : SimulationManagerBase<BuildingManager, BuildingProperties>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
    public partial class Data : ColossalFramework.IO.IDataContainer
    {
        public void AfterDeserialize(ColossalFramework.IO.DataSerializer s) {

            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize (s, "BuildingManager");

            var cm = Singleton<CitizenManager>.instance;
            var bm = Singleton<BuildingManager>.instance;

            // Blocks until the essential scenes are loaded, because the prefab binding and lookups
            // below go through the prefab collection.
            Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded ();

            PrefabCollection<BuildingInfo>.BindPrefabs ();
            bm.RefreshAreaBuildings ();
            bm.RefreshStyleBuildings ();
            var buildings = bm.m_buildings.m_buffer;
            int length = buildings.Length;

            int prefabCount = PrefabCollection<BuildingInfo>.PrefabCount ();
            // Clears every prefab's guide first, so only prefabs named in the saved guide index
            // end up with one.
            for (int i = 0; i < prefabCount; i++) {
                var prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint) i);
                if (prefab != null && prefab.m_notUsedGuide != null) {
                    prefab.m_notUsedGuide = null;
                }
            }

            // m_guideInfoIndex and m_buildingNotUsedGuides are parallel: entry j of the index is
            // the prefab that receives guide j. A null index restores no guides.
            if (m_guideInfoIndex != null) {
                int guideCount = m_guideInfoIndex.Length;
                for (int j = 0; j < guideCount; j++) {
                    var prefab2 = PrefabCollection<BuildingInfo>.GetPrefab(m_guideInfoIndex[j]);
                    if (prefab2 != null) {
                        prefab2.m_notUsedGuide = m_buildingNotUsedGuides[j];
                    }
                }
            }

            // Uses the same parallel-array scheme: m_UnlockMilestones[k] is loaded into the
            // milestone of the prefab at m_milestoneInfoIndex[k]. Prefabs that have no milestone
            // are skipped.
            if (m_milestoneInfoIndex != null) {
                int milestoneCount = m_milestoneInfoIndex.Length;
                for (int k = 0; k < milestoneCount; k++) {
                    var prefab3 = PrefabCollection<BuildingInfo>.GetPrefab(m_milestoneInfoIndex[k]);
                    if (prefab3 != null) {
                        var milestoneInfo = prefab3.m_UnlockMilestone;
                        if (milestoneInfo != null) {
                            milestoneInfo.SetData(m_UnlockMilestones[k]);
                        }
                    }
                }
            }

            // Slot 0 is never visited, and slots whose flags are None count as empty.
            for (int buildingID = 1; buildingID < length; buildingID++)
            {
                if (buildings[buildingID].m_flags != Building.Flags.None)
                {
                    BuildingInfo info = buildings[buildingID].Info;
                    if (info != null) {
                        // Rewrites the stored index with the bound prefab's current data index
                        // before the AI sees the building.
                        buildings[buildingID].m_infoIndex = (ushort) info.m_prefabDataIndex;
                        info.m_buildingAI.BuildingLoaded ((ushort) buildingID, ref buildings [buildingID], s.version);
                    }

                    bm.UpdateBuildingRenderer ((ushort) buildingID, true);
                    if (buildings[buildingID].m_subBuilding != 0)
                    {
                        // The child's parent link is rebuilt from the parent's m_subBuilding
                        // field.
                        buildings[(int)buildings[buildingID].m_subBuilding].m_parentBuilding = (ushort) buildingID;
                    }
                    uint unit = buildings[buildingID].m_citizenUnits;
                    int counter = 0;
                    while (unit != 0u)
                    {
                        cm.m_units.m_buffer[(int)((UIntPtr)unit)].SetBuildingAfterLoading(unit, (ushort) buildingID, s.version);
                        unit = cm.m_units.m_buffer[(int)((UIntPtr)unit)].m_nextUnit;
                        // Caps the unit chain at 524288 steps, so a cyclic or corrupt list is
                        // logged and cut off instead of looping forever.
                        if (++counter > 524288)
                        {
                            CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                            break;
                        }
                    }
                }
            }
            bm.UpdateBuildingColors ();

            // Subtracts one from the buffer's item count, so an ItemCount of 101 gives 100
            // buildings.
            bm.m_buildingCount = ((int)bm.m_buildings.ItemCount () - 1);

            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize (s, "BuildingManager");
        }
    }

    public delegate void BuildingCreatedHandler(ushort building);

    public delegate void BuildingReleasedHandler(ushort building);

    public delegate void BuildingRelocatedHandler(ushort building);
}
