/*
 * Drives a flying animal instance: it places the instance at a building's spawn point, steers it
 * toward its target position each frame, and sometimes emits an optional effect behind it. The
 * instance-level SimulationStep releases the linked citizen if there is one, or else releases the
 * instance itself when it has no target building or lacks the Character flag. SetTarget and
 * LoadInstance keep the target building's list of incoming citizens in step with m_targetBuilding.
 * The per-frame SimulationStep moves the position by half the velocity both before and after it
 * updates the velocity.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;

public class BirdAI : AnimalAI
{
    /// <summary>
    /// Optional effect dispatched at random from the frame step; InitializeAI and ReleaseAI set it
    /// up and tear it down only when it is assigned.
    /// </summary>
    public EffectInfo m_randomEffect;

    public override void InitializeAI()
    {
        base.InitializeAI();
        if (m_randomEffect != null)
        {
            m_randomEffect.InitializeEffect();
        }
    }

    public override void ReleaseAI()
    {
        if (m_randomEffect != null)
        {
            m_randomEffect.ReleaseEffect();
        }
        base.ReleaseAI();
    }

    public override Color GetColor(ushort instanceID, ref CitizenInstance data, InfoManager.InfoMode infoMode)
    {
        return base.GetColor(instanceID, ref data, infoMode);
    }

    public override string GetLocalizedStatus(ushort instanceID, ref CitizenInstance data, out InstanceID target)
    {
        target = InstanceID.Empty;
        return Locale.Get("ANIMAL_STATUS_FLYING");
    }

    public override void CreateInstance(ushort instanceID, ref CitizenInstance data)
    {
        base.CreateInstance(instanceID, ref data);
    }

    public override void LoadInstance(ushort instanceID, ref CitizenInstance data)
    {
        base.LoadInstance(instanceID, ref data);
        // Re-registers a loaded instance with its target building, matching the AddTargetCitizen
        // call that SetTarget makes when a target is assigned.
        if (data.m_targetBuilding != 0)
        {
            Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
        }
    }

    public override void SimulationStep(ushort instanceID, ref CitizenInstance data, Vector3 physicsLodRefPos)
    {
        base.SimulationStep(instanceID, ref data, physicsLodRefPos);
        // A linked citizen is released through CitizenManager instead of the instance; without
        // one, an instance lacking a target building or the Character flag is released outright.
        if (data.m_citizen != 0u)
        {
            Singleton<CitizenManager>.instance.ReleaseCitizen(data.m_citizen);
        }
        else if (data.m_targetBuilding == 0 || (data.m_flags & CitizenInstance.Flags.Character) == 0)
        {
            Singleton<CitizenManager>.instance.ReleaseCitizenInstance(instanceID);
        }
    }

    public override void SetSource(ushort instanceID, ref CitizenInstance data, ushort sourceBuilding)
    {
        if (sourceBuilding != 0)
        {
            BuildingManager buildingManager = Singleton<BuildingManager>.instance;
            BuildingInfo info = buildingManager.m_buildings.m_buffer[sourceBuilding].Info;
            // The instance is unspawned before its frames are rewritten, and it is spawned again
            // only after all four frames and the target position are set.
            data.Unspawn(instanceID);
            Vector3 position;
            Vector3 target;
            info.m_buildingAI.CalculateSpawnPosition(sourceBuilding, ref buildingManager.m_buildings.m_buffer[sourceBuilding], ref Singleton<SimulationManager>.instance.m_randomizer, m_info, out position, out target);
            Quaternion rotation = Quaternion.identity;
            Vector3 forward = target - position;
            // The spawn direction is used only when target and position are more than 0.1 units
            // apart, because a near-zero vector gives LookRotation no usable direction; otherwise
            // identity is kept.
            if (forward.sqrMagnitude > 0.01f)
            {
                rotation = Quaternion.LookRotation(forward);
            }
            data.m_frame0.m_velocity = Vector3.zero;
            data.m_frame0.m_position = position;
            data.m_frame0.m_rotation = rotation;
            // All four frames start identical: at rest, at the spawn position, with the same
            // heading.
            data.m_frame1 = data.m_frame0;
            data.m_frame2 = data.m_frame0;
            data.m_frame3 = data.m_frame0;
            data.m_targetPos = target;
            data.Spawn(instanceID);
        }
    }

    public override void SetTarget(ushort instanceID, ref CitizenInstance data, ushort targetIndex, bool targetIsNode)
    {
        // A node target counts as no building, so a node index is never stored in
        // m_targetBuilding.
        if (targetIsNode)
        {
            targetIndex = 0;
        }
        // An unchanged target is skipped; otherwise the old building drops this instance before
        // the new one registers it, which keeps the instance listed with one target building at
        // most.
        if (targetIndex != data.m_targetBuilding)
        {
            if (data.m_targetBuilding != 0)
            {
                Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_targetBuilding].RemoveTargetCitizen(instanceID, ref data);
            }
            data.m_targetBuilding = targetIndex;
            if (data.m_targetBuilding != 0)
            {
                Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
            }
        }
    }

    public override void SimulationStep(ushort instanceID, ref CitizenInstance citizenData, ref CitizenInstance.Frame frameData, bool lodPhysics)
    {
        // Half of the old velocity is applied before steering and half of the new velocity after
        // it; a squared speed of 0.01 or less (0.1 units) counts as stopped.
        float sqrVelocity = frameData.m_velocity.sqrMagnitude;
        if (sqrVelocity > 0.01f)
        {
            frameData.m_position += frameData.m_velocity * 0.5f;
        }

        Vector3 targetDelta = (Vector3)citizenData.m_targetPos - frameData.m_position;
        float sqrDistance = targetDelta.sqrMagnitude;
        // Compared against squared distance: at velocity 2 (squared 4) the threshold is 12, about
        // 3.46 units, while slow birds use the floor of 3, about 1.73 units.
        float arriveDistance = Mathf.Max(sqrVelocity * 3f, 3f);
        // Near a target building, the target position is replaced with the building's unspawn
        // position and the distance is recomputed; the direction and flags that come back are
        // ignored.
        if (sqrDistance < arriveDistance && citizenData.m_targetBuilding != 0)
        {
            BuildingManager buildingManager = Singleton<BuildingManager>.instance;
            BuildingInfo info = buildingManager.m_buildings.m_buffer[citizenData.m_targetBuilding].Info;
            Vector3 position;
            Vector3 target;
            Vector2 direction;
            CitizenInstance.Flags specialFlags;
            info.m_buildingAI.CalculateUnspawnPosition(citizenData.m_targetBuilding, ref buildingManager.m_buildings.m_buffer[citizenData.m_targetBuilding], ref Singleton<SimulationManager>.instance.m_randomizer, m_info, instanceID, out position, out target, out direction, out specialFlags);
            citizenData.m_targetPos = position;
            targetDelta = (Vector3)citizenData.m_targetPos - frameData.m_position;
            sqrDistance = targetDelta.sqrMagnitude;
        }

        float speed = m_info.m_walkSpeed;
        float acceleration = 2f;
        // Within 1 unit of the target, the desired velocity becomes zero, so the bird brakes to a
        // stop.
        if (sqrDistance < 1f)
        {
            targetDelta = Vector3.zero;
        }
        else
        {
            float distance = Mathf.Sqrt(sqrDistance);
            // Speed is capped at half the remaining distance, so at 6 units away it is at most 3
            // even when walk speed is higher.
            speed = Mathf.Min(speed, distance * 0.5f);
            // The offset is rotated into the bird's local frame, so z points forward and x
            // sideways; a target that is not well ahead (forward less than five times sideways)
            // triggers a turn.
            Quaternion inverseRotation = Quaternion.Inverse(frameData.m_rotation);
            targetDelta = inverseRotation * targetDelta;
            if (targetDelta.z < Mathf.Abs(targetDelta.x) * 5f)
            {
                // In a turn, the sideways part becomes at least 1 unit on its own side and forward
                // becomes five times that, so x=0.4, z=-2 turns into x=1, z=5, and speed drops to
                // min(3, a tenth of the distance).
                if (targetDelta.x >= 0f)
                    targetDelta.x = Mathf.Max(1f, targetDelta.x);
                else
                    targetDelta.x = Mathf.Min(-1f, targetDelta.x);
                targetDelta.z = Mathf.Abs(targetDelta.x) * 5f;
                speed = Mathf.Min(3f, distance * 0.1f);
            }
            // The local vector is rotated back to world space and clamped to speed, which gives
            // the desired velocity.
            targetDelta = Vector3.ClampMagnitude(frameData.m_rotation * targetDelta, speed);
        }

        // Velocity moves toward the desired velocity by at most 2 per step: a difference of length
        // 5 is scaled by 2/5, while a difference of 1.5 is applied in full because 2/max(1.5,2) is
        // 1.
        Vector3 velocityDelta = targetDelta - frameData.m_velocity;
        float velocityDeltaLength = velocityDelta.magnitude;
        velocityDelta *= acceleration / Mathf.Max(velocityDeltaLength, acceleration);
        frameData.m_velocity += velocityDelta;

        float newSqrVelocity = frameData.m_velocity.sqrMagnitude;
        if (newSqrVelocity > 0.01f)
        {
            frameData.m_position += frameData.m_velocity * 0.5f;
            // Heading follows only the horizontal velocity, so climbing or descending does not
            // pitch the rotation.
            frameData.m_rotation = Quaternion.LookRotation(new Vector3(frameData.m_velocity.x, 0f, frameData.m_velocity.z));
        }

        // About one step in 40 emits the effect, placed two velocity-lengths behind the bird and
        // moving at 3.75 times its velocity.
        if (!ReferenceEquals(m_randomEffect, null) && Singleton<SimulationManager>.instance.m_randomizer.Int32(40u) == 0)
        {
            InstanceID id = new InstanceID();
            id.CitizenInstance = instanceID;
            EffectInfo.SpawnArea spawnArea = new EffectInfo.SpawnArea(frameData.m_position - frameData.m_velocity * 2f, Vector3.up, 0f);
            float velocityScale = 3.75f;
            Singleton<EffectManager>.instance.DispatchEffect(m_randomEffect, id, spawnArea, frameData.m_velocity * velocityScale, 0f, 1f, Singleton<CitizenManager>.instance.m_audioGroup);
        }
    }
}
