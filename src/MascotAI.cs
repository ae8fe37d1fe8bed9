/*
 * Controls mascot walkers that are bound to a source building and roam between active buildings
 * inside amusement-park or zoo park areas. SetSource and SetTarget keep each building's source and
 * target citizen lists consistent with m_sourceBuilding and m_targetBuilding, and LoadInstance
 * restores both registrations. Each simulation step releases a mascot with no source, and
 * re-targets or releases one whose target building is inactive. SwitchBuildingTargetPos either
 * hops to another park building chosen by FindTargetBuilding or walks to a new point of the same
 * building. Paths run from m_targetPos to an unspawn point drawn with an instanceID and
 * m_targetSeed randomizer.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class MascotAI : ServicePersonAI
{
    public override Color GetColor(ushort instanceID, ref CitizenInstance data, InfoManager.InfoMode infoMode)
    {
        // Outside the entertainment view, the base color is used. Inside it, the active color
        // appears only under the WaterPower submode, and the neutral color otherwise.
        if (infoMode != InfoManager.InfoMode.Entertainment)
            return base.GetColor(instanceID, ref data, infoMode);
        return Singleton<InfoManager>.instance.CurrentSubMode == InfoManager.SubInfoMode.WaterPower ? Singleton<InfoManager>.instance.m_properties.m_modeProperties[(int) infoMode].m_activeColor : Singleton<InfoManager>.instance.m_properties.m_neutralColor;
    }

    public override string GetLocalizedStatus(ushort instanceID, ref CitizenInstance data, out InstanceID target)
    {
        // A blown or floating mascot reads as confused, and any other state reports working.
        if ((data.m_flags & (CitizenInstance.Flags.Blown | CitizenInstance.Flags.Floating)) != CitizenInstance.Flags.None)
        {
            target = InstanceID.Empty;
            return Locale.Get("CITIZEN_STATUS_CONFUSED");
        }
        target = InstanceID.Empty;
        return Locale.Get("MASCOT_WORKING_STATUS");
    }

    public override void LoadInstance(ushort instanceID, ref CitizenInstance data)
    {
        base.LoadInstance(instanceID, ref data);
        // Both registrations are restored after loading. A zero index means no building and is
        // skipped.
        if ((int) data.m_sourceBuilding != 0)
        {
            BuildingManager instance = Singleton<BuildingManager>.instance;
            instance.m_buildings.m_buffer[(int) data.m_sourceBuilding].AddSourceCitizen(instanceID, ref data);
        }
        if ((int) data.m_targetBuilding == 0)
            return;
        BuildingManager instance1 = Singleton<BuildingManager>.instance;
        instance1.m_buildings.m_buffer[(int) data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
    }

    public override void ReleaseInstance(ushort instanceID, ref CitizenInstance data)
    {
        // The linked citizen's back-reference is cleared before that citizen is released, and the
        // link is zeroed, so the base call receives m_citizen as 0.
        if (data.m_citizen != 0U)
        {
            CitizenManager instance = Singleton<CitizenManager>.instance;
            instance.m_citizens.m_buffer[data.m_citizen].m_instance = (ushort) 0;
            instance.ReleaseCitizen(data.m_citizen);
            data.m_citizen = 0U;
        }
        base.ReleaseInstance(instanceID, ref data);
    }
    
    public override void SimulationStep (ushort instanceID, ref CitizenInstance data, Vector3 physicsLodRefPos)
    {
        CitizenManager instance1 = Singleton<CitizenManager>.instance;
        // With no source building, the instance is released and no further step runs.
        if (data.m_sourceBuilding == 0)
        {
            instance1.ReleaseCitizenInstance (instanceID);
        }
        else
        {
            if ((data.m_flags & (CitizenInstance.Flags.Blown | CitizenInstance.Flags.Floating)) == CitizenInstance.Flags.None)
            {
                BuildingManager instance2 = Singleton<BuildingManager>.instance;
                // While not blown or floating, an inactive target inside a park triggers a search
                // for another building in that park. If none is found, or the target is still
                // inactive, the instance is released and the base step is skipped.
                if ((int) data.m_targetBuilding != 0 && (instance2.m_buildings.m_buffer[(int) data.m_targetBuilding].m_flags & Building.Flags.Active) == Building.Flags.None)
                {
                    byte park = Singleton<DistrictManager>.instance.GetPark(instance2.m_buildings.m_buffer[(int) data.m_targetBuilding].m_position);
                    if ((int) park != 0)
                    {
                        ushort targetBuilding = this.FindTargetBuilding(park);
                        if ((int) targetBuilding != 0)
                            this.SetTarget(instanceID, ref data, targetBuilding);
                    }
                    if ((int) data.m_targetBuilding != 0 && (instance2.m_buildings.m_buffer[(int) data.m_targetBuilding].m_flags & Building.Flags.Active) == Building.Flags.None)
                    {
                        instance1.ReleaseCitizenInstance(instanceID);
                        return;
                    }
                }
            }
            base.SimulationStep(instanceID, ref data, physicsLodRefPos);
        }
    }
    
    public override void SetSource (ushort instanceID, ref CitizenInstance data, ushort sourceBuilding)
    {
        // Registration changes only when the index differs, removing from the old building before
        // adding to the new one. Placement below still runs when the source is unchanged.
        if ((int) sourceBuilding != (int) data.m_sourceBuilding)
        {
            if ((int) data.m_sourceBuilding != 0)
            {
                BuildingManager instance = Singleton<BuildingManager>.instance;
                instance.m_buildings.m_buffer[(int) data.m_sourceBuilding].RemoveSourceCitizen(instanceID, ref data);
            }
            data.m_sourceBuilding = sourceBuilding;
            if ((int) data.m_sourceBuilding != 0)
            {
                BuildingManager instance = Singleton<BuildingManager>.instance;
                instance.m_buildings.m_buffer[(int) data.m_sourceBuilding].AddSourceCitizen(instanceID, ref data);
            }
        }
        if ((int) sourceBuilding == 0)
            return;
        BuildingManager instance1 = Singleton<BuildingManager>.instance;
        BuildingInfo info = instance1.m_buildings.m_buffer[(int) sourceBuilding].Info;
        data.Unspawn (instanceID);
        // The spawn point is seeded from the instance ID, so a given instance always gets the same
        // spawn point at a given building.
        Randomizer randomizer = new Randomizer((int) instanceID);
        Vector3 position;
        Vector3 target;
        info.m_buildingAI.CalculateSpawnPosition (sourceBuilding, ref instance1.m_buildings.m_buffer[(int) sourceBuilding], ref randomizer, this.m_info, out position, out target);
        Quaternion quaternion = Quaternion.identity;
        Vector3 vector3 = target - position;
        if ((double) vector3.sqrMagnitude > 0.00999999977648258)
            quaternion = Quaternion.LookRotation (vector3);
        data.m_frame0.m_velocity = Vector3.zero;
        data.m_frame0.m_position = position;
        data.m_frame0.m_rotation = quaternion;
        data.m_frame1 = data.m_frame0;
        data.m_frame2 = data.m_frame0;
        data.m_frame3 = data.m_frame0;
        data.m_targetPos = new Vector4(target.x, target.y, target.z, 1f);
        // The event color is applied only when fully opaque (alpha 255). Any other alpha leaves
        // m_color and the CustomColor flag as they were.
        Color32 eventCitizenColor = Singleton<EventManager>.instance.GetEventCitizenColor(instance1.m_buildings.m_buffer[(int) sourceBuilding].m_eventIndex, data.m_citizen);
        if ((int) eventCitizenColor.a != (int) byte.MaxValue)
            return;
        data.m_color = eventCitizenColor;
        data.m_flags |= CitizenInstance.Flags.CustomColor;
    }
    
    public override void SetTarget (ushort instanceID, ref CitizenInstance data, ushort targetIndex, bool targetIsNode)
    {
        // Node targets become zero. The registration swap mirrors SetSource, and each new nonzero
        // target gets a fresh random seed from 0 to 255.
        if (targetIsNode)
            targetIndex = (ushort) 0;
        if ((int) targetIndex != (int) data.m_targetBuilding)
        {
            if ((int) data.m_targetBuilding != 0)
            {
                BuildingManager instance = Singleton<BuildingManager>.instance;
                instance.m_buildings.m_buffer[(int) data.m_targetBuilding].RemoveTargetCitizen(instanceID, ref data);
            }
            data.m_targetBuilding = targetIndex;
            if ((int) data.m_targetBuilding != 0)
            {
                BuildingManager instance = Singleton<BuildingManager>.instance;
                instance.m_buildings.m_buffer[(int) data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
                data.m_targetSeed = (byte) Singleton<SimulationManager>.instance.m_randomizer.Int32 (256U);
            }
        }
        // Path finding runs even when the target did not change. If it cannot start, the instance
        // is unspawned.
        if (this.StartPathFind (instanceID, ref data))
            return;
        data.Unspawn (instanceID);
    }
    
    public override void BuildingRelocated (ushort instanceID, ref CitizenInstance data, ushort building)
    {
        base.BuildingRelocated (instanceID, ref data, building);
        // Only a move of the target building invalidates the path.
        if ((int) building != (int) data.m_targetBuilding)
            return;
        this.InvalidPath (instanceID, ref data);
    }
    
    protected override bool ArriveAtTarget(ushort instanceID, ref CitizenInstance citizenData)
    {
        if ((citizenData.m_flags & CitizenInstance.Flags.HangAround) != CitizenInstance.Flags.None)
            return false;
        return true;
    }
    
    protected override void SwitchBuildingTargetPos (ushort instanceID, ref CitizenInstance citizenData)
    {
        // This acts only when no path is pending and a target exists. Half the time (a random 0
        // out of 2), it looks for another qualifying building in the same park; finding one
        // re-targets and ends the call.
        if (citizenData.m_path != 0U || (int) citizenData.m_targetBuilding == 0)
            return;
        BuildingManager instance = Singleton<BuildingManager>.instance;
        if ((int) Singleton<SimulationManager>.instance.m_randomizer.Int32 (2U) == 0)
        {
            byte park = Singleton<DistrictManager>.instance.GetPark (instance.m_buildings.m_buffer[(int) citizenData.m_targetBuilding].m_position);
            if ((int) park != 0)
            {
                ushort targetBuilding = this.FindTargetBuilding (park);
                if ((int) targetBuilding != 0)
                {
                    this.SetTarget (instanceID, ref citizenData, targetBuilding);
                    return;
                }
            }
        }
        BuildingInfo info = instance.m_buildings.m_buffer[(int) citizenData.m_targetBuilding].Info;
        // Without pedestrian paths, the current goal is kept.
        if (!info.m_hasPedestrianPaths)
            return;
        Vector3 position;
        Vector3 unspawnPosition;
        Vector2 specialDirection;
        // The seed combines instance ID and target seed: instance 3 with seed 5 gives 3·256+5 =
        // 773. A new seed from SetTarget therefore yields a different unspawn point.
        Randomizer randomizer = new Randomizer ((int) instanceID << 8 | (int) citizenData.m_targetSeed);
        CitizenInstance.Flags specialFlags;
        info.m_buildingAI.CalculateUnspawnPosition (citizenData.m_targetBuilding, ref instance.m_buildings.m_buffer[(int) citizenData.m_targetBuilding], ref randomizer, this.m_info, instanceID, out position, out unspawnPosition, out specialDirection, out specialFlags);
        float num = Vector3.Distance ((Vector3) citizenData.m_targetPos, unspawnPosition);
        // A new walk starts only if the unspawn point is more than 10 units from the current
        // target position.
        if ((double) num <= 10.0)
            return;
        this.StartPathFind (instanceID, ref citizenData, (Vector3) citizenData.m_targetPos, unspawnPosition, (VehicleInfo) null, false, true);
    }
    
    /// <summary>
    /// Picks one qualifying building uniformly at random in a single pass. The match counted as k
    /// (starting at 0) replaces the result with probability 1/(k+1). Returns 0 when nothing
    /// qualifies.
    /// </summary>
    private ushort FindTargetBuilding(byte park)
    {
        BuildingManager instance1 = Singleton<BuildingManager>.instance;
        DistrictManager instance2 = Singleton<DistrictManager>.instance;
        ushort result = 0;
        uint num1 = 0U;
        FastList<ushort> serviceBuildings = instance1.GetServiceBuildings(ItemClass.Service.Beautification);
        for (int index = 0; index < serviceBuildings.m_size; ++index)
        {
            ushort building = serviceBuildings.m_buffer[index];
            BuildingInfo info = instance1.m_buildings.m_buffer[(int) building].Info;
            // A building qualifies if it is a beautification service building with info, a
            // HangAround door mask and the Active flag. Its AI must also be a gate or park
            // building of amusement-park or zoo type, located in the same park.
            if (info != null && (info.m_doorMask & PropInfo.DoorType.HangAround) == PropInfo.DoorType.HangAround && (instance1.m_buildings.m_buffer[(int) building].m_flags & Building.Flags.Active) != Building.Flags.None)
            {
                ParkGateAI parkGateAI = info.m_buildingAI as ParkGateAI;
                ParkBuildingAI parkBuildingAI = info.m_buildingAI as ParkBuildingAI;
                if (parkGateAI != null && (parkGateAI.m_parkType == DistrictPark.ParkType.AmusementPark || parkGateAI.m_parkType == DistrictPark.ParkType.Zoo) && (int) park == (int) instance2.GetPark(instance1.m_buildings.m_buffer[(int) building].m_position))
                {
                    // With three matches the replacement chances are 1, 1/2 and 1/3, which leaves
                    // each with a final chance of 1/3.
                    if ((long) Singleton<SimulationManager>.instance.m_randomizer.Int32(num1 + 1U) == (long) num1)
                        result = building;
                    ++num1;
                }
                if (parkBuildingAI != null && (parkBuildingAI.m_parkType == DistrictPark.ParkType.AmusementPark || parkBuildingAI.m_parkType == DistrictPark.ParkType.Zoo) && (int) park == (int) instance2.GetPark(instance1.m_buildings.m_buffer[(int) building].m_position))
                {
                    if ((long) Singleton<SimulationManager>.instance.m_randomizer.Int32(num1 + 1U) == (long) num1)
                        result = building;
                    ++num1;
                }
            }
        }
        return result;
    }
    
    protected override bool StartPathFind (ushort instanceID, ref CitizenInstance citizenData)
    {
        if ((int) citizenData.m_targetBuilding != 0)
        {
            BuildingManager instance = Singleton<BuildingManager>.instance;
            BuildingInfo info = instance.m_buildings.m_buffer[(int) citizenData.m_targetBuilding].Info;
            Vector3 position;
            Vector3 unspawnPosition;
            Vector2 specialDirection;
            Randomizer randomizer = new Randomizer ((int) instanceID << 8 | (int) citizenData.m_targetSeed);
            CitizenInstance.Flags specialFlags;
            info.m_buildingAI.CalculateUnspawnPosition (citizenData.m_targetBuilding, ref instance.m_buildings.m_buffer[(int) citizenData.m_targetBuilding], ref randomizer, this.m_info, instanceID, out position, out unspawnPosition, out specialDirection, out specialFlags);
            // The path runs from the current target position to the building's unspawn point. With
            // no target building, no path is started and false is returned.
            return this.StartPathFind (instanceID, ref citizenData, (Vector3) citizenData.m_targetPos, unspawnPosition, (VehicleInfo) null, false, true);
        }
        return false;
    }
}
