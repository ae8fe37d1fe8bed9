/*
 * Drives animal-like citizen instances that wander around a target building, either walking on
 * terrain or swimming below the water surface. SetSource places an instance at a building's spawn
 * point. Each frame step then either moves a blown-away instance under gravity or steers it toward
 * m_targetPos, sometimes picking a new point from the target building's unspawn positions.
 * SetTarget and LoadInstance keep the building's target-citizen list matching m_targetBuilding.
 * AddWind switches an instance into the Blown state, which both the frame step and the status text
 * read. GetTargetY supplies the heights used for spawning, steering and landing, so m_swimming
 * changes all of them together.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;

public class LivestockAI : AnimalAI
{
    /// <summary>
    /// Denominator of the per-step chance of dispatching m_randomEffect. A value of 40 gives a 1 in
    /// 40 chance each frame step, and 0 falls back to 40.
    /// </summary>
    public int m_effectInterval = 40;

    /// <summary>
    /// Optional effect dispatched at random from the frame step. It is initialized and released
    /// together with the AI, and only when it is assigned.
    /// </summary>
    public EffectInfo m_randomEffect;

    /// <summary>
    /// Water mode. Heights come from the water level instead of the terrain, re-targeting near the
    /// goal is four times as likely, and the pitch of the facing is limited.
    /// </summary>
    public bool m_swimming = false;

    public override void InitializeAI()
    {
        base.InitializeAI();
        if ((UnityEngine.Object)m_randomEffect != (UnityEngine.Object)null)
            m_randomEffect.InitializeEffect();
    }

    public override void ReleaseAI()
    {
        if ((UnityEngine.Object)m_randomEffect != (UnityEngine.Object)null)
            m_randomEffect.ReleaseEffect();
        base.ReleaseAI();
    }

    public override Color GetColor(ushort instanceID, ref CitizenInstance data, InfoManager.InfoMode infoMode)
    {
        return base.GetColor(instanceID, ref data, infoMode);
    }

    public override string GetLocalizedStatus(ushort instanceID, ref CitizenInstance data, out InstanceID target)
    {
        // The checks run in order: Blown, then Floating, then speed. An airborne instance is
        // therefore never reported as eating or wandering.
        if ((data.m_flags & CitizenInstance.Flags.Blown) != CitizenInstance.Flags.None)
        {
            target = InstanceID.Empty;
            return Locale.Get("ANIMAL_STATUS_FLYING");
        }
        if ((data.m_flags & CitizenInstance.Flags.Floating) != CitizenInstance.Flags.None)
        {
            target = InstanceID.Empty;
            return Locale.Get("CITIZEN_STATUS_CONFUSED");
        }
        CitizenInstance.Frame lastFrameData = data.GetLastFrameData();
        // A speed below 0.1 (squared speed under 0.01) counts as standing still. The info name
        // then picks the animal or the worker wording.
        if ((double)lastFrameData.m_velocity.sqrMagnitude < 0.00999999977648258)
        {
            target = InstanceID.Empty;
            return AnimalWorldInfoPanel.IsAnimal(this.m_info.name) ? Locale.Get("ANIMAL_STATUS_EATING") : Locale.Get("WORKER_STATUS_WORKING");
        }
        target = InstanceID.Empty;
        return AnimalWorldInfoPanel.IsAnimal(this.m_info.name) ? Locale.Get("ANIMAL_STATUS_WANDERING") : Locale.Get("WORKER_STATUS_WALKING");
    }

    public override void CreateInstance(ushort instanceID, ref CitizenInstance data)
    {
        base.CreateInstance(instanceID, ref data);
    }

    public override void LoadInstance(ushort instanceID, ref CitizenInstance data)
    {
        base.LoadInstance(instanceID, ref data);
        // Re-registers the instance with its target building after loading, matching the
        // registration SetTarget makes. A zero index means no target, so nothing is added.
        if ((int)data.m_targetBuilding == 0)
            return;
        BuildingManager instance = Singleton<BuildingManager>.instance;
        instance.m_buildings.m_buffer[(int)data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
    }

    public override void SimulationStep(ushort instanceID, ref CitizenInstance data, Vector3 physicsLodRefPos)
    {
        base.SimulationStep(instanceID, ref data, physicsLodRefPos);
        // An instance that has a citizen gets that citizen released. Without one, the instance
        // itself is released when it has neither a target nor the Blown flag, or when it lacks the
        // Character flag.
        if ((int)data.m_citizen != 0)
            Singleton<CitizenManager>.instance.ReleaseCitizen(data.m_citizen);
        else if (((int)data.m_targetBuilding == 0 && (data.m_flags & CitizenInstance.Flags.Blown) == CitizenInstance.Flags.None) || (data.m_flags & CitizenInstance.Flags.Character) == CitizenInstance.Flags.None)
            Singleton<CitizenManager>.instance.ReleaseCitizenInstance(instanceID);
    }

    public override void SetSource(ushort instanceID, ref CitizenInstance data, ushort sourceBuilding)
    {
        // With no source building, nothing is unspawned, placed or spawned.
        if ((int)sourceBuilding == 0)
            return;
        BuildingManager instance = Singleton<BuildingManager>.instance;
        BuildingInfo info = instance.m_buildings.m_buffer[(int)sourceBuilding].Info;
        data.Unspawn(instanceID);
        Vector3 position;
        Vector3 target;
        // A nonzero m_targetSeed seeds a fresh Randomizer, so the same seed always yields the same
        // spawn point. A zero seed draws from the shared simulation randomizer instead.
        if (data.m_targetSeed != (byte)0)
        {
            Randomizer randomizer = new Randomizer((ulong)data.m_targetSeed);
            info.m_buildingAI.CalculateSpawnPosition(sourceBuilding, ref instance.m_buildings.m_buffer[(int)sourceBuilding], ref randomizer, this.m_info, out position, out target);
        }
        else
            info.m_buildingAI.CalculateSpawnPosition(sourceBuilding, ref instance.m_buildings.m_buffer[(int)sourceBuilding], ref Singleton<SimulationManager>.instance.m_randomizer, this.m_info, out position, out target);
        Quaternion quaternion = Quaternion.identity;
        Vector3 vector3 = target - position;
        // The instance faces from spawn point to target only when the two are more than 0.1 apart,
        // so LookRotation never gets a near-zero vector.
        if (vector3.sqrMagnitude > 0.00999999977648258)
            quaternion = Quaternion.LookRotation(vector3);
        position.y = this.GetTargetY(position);
        data.m_frame0.m_velocity = Vector3.zero;
        data.m_frame0.m_position = position;
        data.m_frame0.m_rotation = quaternion;
        // All four stored frames are set to the new state, so none of them keeps data from before
        // the Unspawn.
        data.m_frame1 = data.m_frame0;
        data.m_frame2 = data.m_frame0;
        data.m_frame3 = data.m_frame0;
        data.m_targetPos = (Vector4)target;
        data.Spawn(instanceID);
    }

    public override void SetTarget(ushort instanceID, ref CitizenInstance data, ushort targetIndex, bool targetIsNode)
    {
        // Node targets are turned into zero, which means no target building.
        if (targetIsNode)
            targetIndex = (ushort)0;
        if ((int)targetIndex == (int)data.m_targetBuilding)
            return;
        // The instance is unregistered from the old building before the new index is stored, so
        // each building's target list stays consistent with m_targetBuilding.
        if ((int)data.m_targetBuilding != 0)
        {
            BuildingManager instance = Singleton<BuildingManager>.instance;
            instance.m_buildings.m_buffer[(int)data.m_targetBuilding].RemoveTargetCitizen(instanceID, ref data);
        }
        data.m_targetBuilding = targetIndex;
        if ((int)data.m_targetBuilding == 0)
            return;
        BuildingManager instance1 = Singleton<BuildingManager>.instance;
        instance1.m_buildings.m_buffer[(int)data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
    }

    public override bool AddWind(ushort instanceID, ref CitizenInstance citizenData, Vector3 wind, InstanceManager.Group group)
    {
        // Only characters are pushed, and only if they are already blown or the upward wind
        // exceeds 19.62. Otherwise false is returned and the instance is untouched.
        if ((citizenData.m_flags & CitizenInstance.Flags.Character) != CitizenInstance.Flags.None && ((citizenData.m_flags & CitizenInstance.Flags.Blown) != CitizenInstance.Flags.None || (double)wind.y > 19.6200008392334))
        {
            CitizenInstance.Frame lastFrameData = citizenData.GetLastFrameData();
            // Velocity is blended as 7/8 old plus 1/8 wind. For example, velocity (0,0,0) with
            // wind (8,24,0) gives (1,3,0).
            lastFrameData.m_velocity = lastFrameData.m_velocity * 0.875f + wind * 0.125f;
            // Vertical wind is dropped, so the facing turns only horizontally, moving 10% toward
            // the wind direction per call.
            wind.y = 0.0f;
            if ((double)wind.sqrMagnitude > 0.00999999977648258)
                lastFrameData.m_rotation = Quaternion.Lerp(lastFrameData.m_rotation, Quaternion.LookRotation(wind), 0.1f);
            citizenData.SetLastFrameData(lastFrameData);
            // On first lift-off the target building is cleared, Blown is set and the landing
            // counter is reset, so the frame step takes the falling branch.
            if ((citizenData.m_flags & CitizenInstance.Flags.Blown) == CitizenInstance.Flags.None)
            {
                this.SetTarget(instanceID, ref citizenData, (ushort)0);
                citizenData.m_flags = citizenData.m_flags | CitizenInstance.Flags.Blown;
                citizenData.m_waitCounter = (byte)0;
            }
            InstanceID id = InstanceID.Empty;
            id.CitizenInstance = instanceID;
            Singleton<InstanceManager>.instance.SetGroup(id, group);
            return true;
        }
        return false;
    }

    public override void SimulationStep(ushort instanceID, ref CitizenInstance citizenData, ref CitizenInstance.Frame frameData, bool lodPhysics)
    {
        // Falling branch: a half-step of position, then gravity and a 1% damping on velocity, then
        // the other half-step using the updated velocity.
        if ((citizenData.m_flags & CitizenInstance.Flags.Blown) != CitizenInstance.Flags.None)
        {
            frameData.m_position += frameData.m_velocity * 0.5f;
            frameData.m_velocity.y -= 2.4525f;
            frameData.m_velocity *= 0.99f;
            frameData.m_position += frameData.m_velocity * 0.5f;
            float targetY = this.GetTargetY(frameData.m_position);
            // Below the ground or swim height the instance lands: velocity is zeroed, y is snapped
            // up, and the counter rises, saturating at 255. After 100 grounded steps the instance
            // is unspawned. Any airborne step resets the counter.
            if ((double)targetY > (double)frameData.m_position.y)
            {
                frameData.m_velocity = Vector3.zero;
                frameData.m_position.y = targetY;
                citizenData.m_waitCounter = (byte)Mathf.Min((int)citizenData.m_waitCounter + 1, (int)byte.MaxValue);
                if (citizenData.m_waitCounter >= (byte)100)
                {
                    citizenData.Unspawn(instanceID);
                    return;
                }
            }
            else
                citizenData.m_waitCounter = (byte)0;
        }
        else
        {
            // Walking branch. The first half-step of the current velocity is applied only when
            // speed is above 0.1.
            float sqrMagnitude1 = frameData.m_velocity.sqrMagnitude;
            if ((double)sqrMagnitude1 > 0.00999999977648258)
                frameData.m_position += frameData.m_velocity * 0.5f;
            Vector3 vector3_1 = (Vector3)citizenData.m_targetPos - frameData.m_position;
            double sqrMagnitude2 = (double)vector3_1.sqrMagnitude;
            // The near-target radius grows with speed, since squared distance must be below
            // max(3·v², 6). For example, speed 2 gives 12, about 3.46 units.
            double num1 = (double)Mathf.Max(sqrMagnitude1 * 3f, 6f);
            // Near the target, if a target building exists, there is a 1 in 40 chance (1 in 10
            // when swimming) of taking a new goal from that building's unspawn position. This
            // produces the wandering motion.
            if (sqrMagnitude2 < num1 && (int)Singleton<SimulationManager>.instance.m_randomizer.Int32((uint)(this.m_swimming ? 10 : 40)) == 0 && (int)citizenData.m_targetBuilding != 0)
            {
                BuildingManager instance1 = Singleton<BuildingManager>.instance;
                BuildingInfo info = instance1.m_buildings.m_buffer[(int)citizenData.m_targetBuilding].Info;
                Vector3 position;
                Vector3 unspawnPosition;
                Vector2 specialDirection;
                CitizenInstance.Flags specialFlags;
                if (citizenData.m_targetSeed != (byte)0)
                {
                    Randomizer randomizer = new Randomizer((ulong)citizenData.m_targetSeed);
                    info.m_buildingAI.CalculateUnspawnPosition(citizenData.m_targetBuilding, ref instance1.m_buildings.m_buffer[(int)citizenData.m_targetBuilding], ref randomizer, this.m_info, instanceID, out position, out unspawnPosition, out specialDirection, out specialFlags);
                }
                else
                    info.m_buildingAI.CalculateUnspawnPosition(citizenData.m_targetBuilding, ref instance1.m_buildings.m_buffer[(int)citizenData.m_targetBuilding], ref Singleton<SimulationManager>.instance.m_randomizer, this.m_info, instanceID, out position, out unspawnPosition, out specialDirection, out specialFlags);
                // The new goal's height comes from GetTargetY, so swimmers aim at their depth
                // below the water surface.
                position.y = this.GetTargetY(position);
                citizenData.m_targetPos = (Vector4)position;
                vector3_1 = (Vector3)citizenData.m_targetPos - frameData.m_position;
                sqrMagnitude2 = (double)vector3_1.sqrMagnitude;
            }
            float maxSpeed = this.m_info.m_walkSpeed;
            float num2 = 2f;
            Vector3 vector3_2;
            // Within 2 units (squared distance under 4) the desired velocity is zero, and the
            // instance brakes toward a stop.
            if (sqrMagnitude2 < 4.0)
            {
                vector3_2 = Vector3.zero;
            }
            else
            {
                float num3 = Mathf.Sqrt((float)sqrMagnitude2);
                // Speed is capped at half the remaining distance to ease the approach. At distance
                // 6, for example, a walk speed of 5 drops to 3.
                maxSpeed = Mathf.Min(maxSpeed, num3 * 0.5f);
                Quaternion quaternion = Quaternion.Inverse(frameData.m_rotation);
                vector3_2 = quaternion * vector3_1;
                // The direction is examined in local space. If the goal is not well ahead (forward
                // z below 5·|x|), the instance turns: sideways becomes at least 1, forward becomes
                // 5·|x|, and speed is at most min(0.5, distance·0.1).
                if ((double)vector3_2.z < (double)Mathf.Abs(vector3_2.x) * 5.0)
                {
                    if ((double)vector3_2.x >= 0.0)
                        vector3_2.x = Mathf.Max(1f, vector3_2.x);
                    else
                        vector3_2.x = Mathf.Min(-1f, vector3_2.x);
                    vector3_2.z = Mathf.Abs(vector3_2.x) * 5f;
                    maxSpeed = Mathf.Min(0.5f, num3 * 0.1f);
                }
                // The direction is rotated back to world space and clamped to the allowed speed.
                vector3_2 = Vector3.ClampMagnitude(frameData.m_rotation * vector3_2, maxSpeed);
            }
            Vector3 vector3_3 = vector3_2 - frameData.m_velocity;
            float magnitude = vector3_3.magnitude;
            // Velocity changes by at most 2 per step. A needed change of length 5 is scaled down
            // to 2, while one of length 1 is applied in full.
            Vector3 vector3_4 = vector3_3 * (num2 / Mathf.Max(magnitude, num2));
            frameData.m_velocity += vector3_4;
            // Vertical velocity is set to reach the surface height under the next position, so y
            // follows the ground or the swim depth instead of being integrated.
            citizenData.m_targetPos.y = this.GetTargetY(frameData.m_position + frameData.m_velocity);
            frameData.m_velocity.y = citizenData.m_targetPos.y - frameData.m_position.y;
            float sqrMagnitude3 = frameData.m_velocity.sqrMagnitude;
            if ((double)sqrMagnitude3 > 0.00999999977648258)
            {
                Vector3 velocity = frameData.m_velocity;
                // Collision avoidance runs only at full physics detail. CheckCollisions
                // accumulates a push and a weight sum; the averaged push is capped at half the
                // speed, added fully to the motion, but only a quarter of it goes into the facing
                // vector.
                if (!lodPhysics)
                {
                    Vector3 wallPos = Vector3.zero;
                    float maxSum = 0.0f;
                    this.CheckCollisions(instanceID, ref citizenData, frameData.m_position, frameData.m_position + frameData.m_velocity, citizenData.m_targetBuilding, ref wallPos, ref maxSum);
                    if ((double)maxSum > 0.00999999977648258)
                    {
                        wallPos *= 1f / maxSum;
                        wallPos = Vector3.ClampMagnitude(wallPos, Mathf.Sqrt(sqrMagnitude3) * 0.5f);
                        frameData.m_velocity += wallPos;
                        velocity += wallPos * 0.25f;
                    }
                }
                frameData.m_position += frameData.m_velocity * 0.5f;
                // Swimmers' facing pitch is clamped to 10% of their horizontal speed, keeping them
                // nearly level.
                if (this.m_swimming)
                {
                    float num3 = VectorUtils.LengthXZ(velocity) * 0.1f;
                    velocity.y = Mathf.Clamp(velocity.y, -num3, num3);
                }
                if ((double)velocity.sqrMagnitude > 0.00999999977648258)
                    frameData.m_rotation = Quaternion.LookRotation(velocity);
            }
        }
        // The effect roll runs after either branch, except when a landed instance was just
        // unspawned. The dispatched velocity is the instance velocity scaled by 3.75.
        if ((object)this.m_randomEffect != null)
        {
            uint num3 = this.m_effectInterval == 0 ? 40U : (uint)this.m_effectInterval;
            if (Singleton<SimulationManager>.instance.m_randomizer.Int32(num3) == 0)
            {
                InstanceID id = new InstanceID();
                id.CitizenInstance = instanceID;
                EffectInfo.SpawnArea area = new EffectInfo.SpawnArea(frameData.m_position, Vector3.up, 0.0f);
                float num4 = 3.75f;
                Singleton<EffectManager>.instance.DispatchEffect(this.m_randomEffect, id, area, frameData.m_velocity * num4, 0.0f, 1f, Singleton<CitizenManager>.instance.m_audioGroup);
            }
        }
    }

    private float GetTargetY(Vector3 position)
    {
        // The swimming height is the water surface at the XZ point, minus the model height and one
        // more unit. Otherwise the detailed terrain height is used.
        if (this.m_swimming)
        {
            return Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(position)) - m_info.m_height - 1f;
        }
        return Singleton<TerrainManager>.instance.SampleDetailHeight(position);
    }
    
    public override bool IsSwimming()
    {
        return this.m_swimming;
    }

}
