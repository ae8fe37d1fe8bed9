/*
 * Drives a sinkhole disaster through its emerging and active phases. For self-triggered disasters,
 * StartDisaster snaps the target to the terrain and schedules activation m_emergingDuration frames
 * later. While the disaster is emerging, SimulationStep raises detection once activation is close,
 * and ActivateDisaster does one destruction pass. For 256 frames after activation, each step
 * destroys objects, digs the crater and burns the ground. Across the m_activeDuration window,
 * RenderInstance and PlayInstance drive camera shake, a collapse effect and a looping sound. Hole
 * width and depth come from the same intensity formula in each method, and UpdateHazardMap paints
 * an offset danger zone while the disaster is located.
 */
using ColossalFramework;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class SinkholeAI : DisasterAI
{
    /// <summary>
    /// Looping sound for the active phase; when it is null, PlayInstance adds no player.
    /// </summary>
    public AudioInfo m_loopSound;
    /// <summary>
    /// Base hole width, scaled as m_holeWidth * intensity / 100 + 16, so intensity 50 gives 41
    /// units and intensity 100 gives 66.
    /// </summary>
    public float m_holeWidth = 50f;
    /// <summary>
    /// Base hole depth, scaled the same way as the width; with the default, intensity 100 gives a
    /// depth of 66.
    /// </summary>
    public float m_holeDepth = 50f;
    /// <summary>
    /// Frames between start and activation for self-triggered disasters, applied in StartDisaster.
    /// </summary>
    public uint m_emergingDuration = 4096u;
    /// <summary>
    /// Length of the active phase in frames; it ends IsStillActive and bounds the shake, effect and
    /// sound windows.
    /// </summary>
    public uint m_activeDuration = 512u;

    public override void RenderInstance(
        RenderManager.CameraInfo cameraInfo,
        ushort disasterID,
        ref DisasterData data,
        ref Vector3 shake)
    {
        if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None)
        {
            SimulationManager simulationManager = Singleton<SimulationManager>.instance;
            // Cast to signed int, so a reference frame before activation gives a value of zero or
            // less and the method returns.
            int elapsedFrames = (int)(simulationManager.m_referenceFrameIndex - data.m_activationFrame);
            if (elapsedFrames <= 0)
                return;
            if ((long)elapsedFrames >= (long)this.m_activeDuration)
                return;
            Vector3 localPosition = cameraInfo.m_camera.transform.InverseTransformPoint(data.m_targetPosition);
            // Quartering camera-space depth makes distance along the view direction count less
            // than sideways or vertical distance.
            localPosition.z *= 0.25f;
            // Falls off with distance: 0.2 at the camera, 0.1 at 200 units and about 0.067 at 400.
            float distanceFactor = 0.2f / (1f + localPosition.magnitude * 0.005f);
            float time = (float)elapsedFrames + simulationManager.m_referenceTimer;
            // Triangular envelope that is 0 at activation and at the end and peaks at 0.5 halfway;
            // with a duration of 512 and a time of 128 it gives 0.25, which is then scaled by
            // distance.
            float shakeStrength = distanceFactor * (0.5f - Mathf.Abs(((float)this.m_activeDuration - time) / (float)this.m_activeDuration - 0.5f));
            Vector3 shakeOffset;
            // Each axis sums two sines with unrelated frequencies, giving an irregular wobble in
            // the range -2..2.
            shakeOffset.x = Mathf.Sin(time * 0.53f) + Mathf.Sin(time * 0.17f);
            shakeOffset.y = Mathf.Sin(time * 0.31f) + Mathf.Sin(time * 0.73f);
            shakeOffset.z = Mathf.Sin(time * 0.19f) + Mathf.Sin(time * 0.49f);
            // Adds to the caller's shake rather than replacing it, so shakes from several
            // disasters add up.
            shake += shakeOffset * shakeStrength;
            BuildingProperties properties = Singleton<BuildingManager>.instance.m_properties;
            if ((object)properties != null)
            {
                EffectInfo collapseEffect = properties.m_collapseEffect;
                float holeWidth = this.m_holeWidth * (data.m_intensity * 0.01f) + 16f;
                float holeDepth = this.m_holeDepth * (data.m_intensity * 0.01f) + 16f;
                float simulationTimeDelta = Singleton<SimulationManager>.instance.m_simulationTimeDelta;
                float intensity = 1f;
                InstanceID id = new InstanceID();
                id.Disaster = disasterID;
                EffectInfo.SpawnArea area;
                // In the first half, the effect covers the full crater radius at the surface while
                // its intensity ramps up.
                if (time <= (float)this.m_activeDuration * 0.5f)
                {
                    float progress = time * 2f / (float)this.m_activeDuration;
                    area = new EffectInfo.SpawnArea(data.m_targetPosition, Vector3.up, holeWidth * 0.5f + 8f);
                    // Rises quadratically from 0 to 2 by the midpoint; at a quarter of the
                    // duration, progress is 0.5 and intensity 0.5.
                    intensity = progress * progress * 2f;
                }
                else
                {
                    // In the second half, the spawn area sinks by holeDepth while its radius
                    // shrinks; with width 66 it goes from 41 to 16.5, and intensity stays at 1.
                    float progress = (time - (float)this.m_activeDuration * 0.5f) * 2f / (float)this.m_activeDuration;
                    Vector3 position = data.m_targetPosition;
                    position.y -= holeDepth * progress;
                    float startRadius = holeWidth * 0.5f + 8f;
                    float endRadius = holeWidth * 0.25f;
                    float radius = startRadius + (endRadius - startRadius) * progress;
                    area = new EffectInfo.SpawnArea(position, Vector3.up, radius);
                }
                collapseEffect.RenderEffect(id, area, Vector3.zero, 0.0f, intensity, -1f, simulationTimeDelta, cameraInfo);
            }
        }
    }

    public override void PlayInstance(
        AudioManager.ListenerInfo listenerInfo,
        ushort disasterID,
        ref DisasterData data)
    {
        if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None && (UnityEngine.Object)this.m_loopSound != (UnityEngine.Object)null)
        {
            SimulationManager simulationManager = Singleton<SimulationManager>.instance;
            int elapsedFrames = (int)(simulationManager.m_referenceFrameIndex - data.m_activationFrame);
            if (elapsedFrames <= 0)
                return;
            if ((long)elapsedFrames >= (long)this.m_activeDuration)
                return;
            float time = (float)elapsedFrames + simulationManager.m_referenceTimer;
            // Same triangular envelope as the shake, from 0 at the ends to 0.5 at the midpoint.
            float fade = 0.5f - Mathf.Abs(((float)this.m_activeDuration - time) / (float)this.m_activeDuration - 0.5f);
            InstanceID id = InstanceID.Empty;
            id.Disaster = disasterID;
            Vector3 position = data.m_targetPosition;
            // Doubling maps fade to 0..1, and the square root makes the volume rise and fall
            // steeply near the ends, e.g. fade 0.25 gives 0.71. The result is scaled by 0.5 +
            // intensity * 0.005, reaching full volume at intensity 100.
            float volume = Mathf.Sqrt(Mathf.Clamp01(fade * 2f)) * (0.5f + data.m_intensity * 0.005f);
            // The player is keyed by the disaster's raw instance id.
            Singleton<AudioManager>.instance.EffectGroup.AddPlayer(listenerInfo, (int)id.RawData, this.m_loopSound, position, Vector3.zero, 5000f, volume, 1f);
        }
    }

    public override void UpdateHazardMap(ushort disasterID, ref DisasterData data, byte[] map)
    {
        // Paints only while the disaster is located and either emerging or active.
        if ((data.m_flags & DisasterData.Flags.Located) != DisasterData.Flags.None && (data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active)) != DisasterData.Flags.None)
        {
            // Seeding from m_randomSeed yields the same offset on every call. The painted zone
            // stays put but is centred up to 100 units from the real target on each of x and z.
            Randomizer randomizer = new Randomizer(data.m_randomSeed);
            Vector3 position = data.m_targetPosition;
            float offsetRange = 100f;
            Vector3 offset;
            offset.x = (float)randomizer.Int32(-1000, 1000) * 0.001f;
            offset.y = 0.0f;
            offset.z = (float)randomizer.Int32(-1000, 1000) * 0.001f;
            position += offset * offsetRange;
            float holeWidth = this.m_holeWidth * (data.m_intensity * 0.01f) + 16f;
            // Hazard is full inside the inner radius and falls linearly to zero at the outer
            // radius, which lies 200 units further out to cover the offset.
            float innerRadius = holeWidth * 0.5f;
            float outerRadius = holeWidth * 0.5f + offsetRange * 2f;
            float minX = position.x - outerRadius;
            float minZ = position.z - outerRadius;
            float maxX = position.x + outerRadius;
            float maxZ = position.z + outerRadius;
            // The map is a 256x256 grid of 38.4-unit cells centred on the world origin. Indices
            // are clamped to 2..253, so the two outermost rings of cells are never written.
            int minCellX = Mathf.Max((int)(minX / 38.4f + 128f), 2);
            int minCellZ = Mathf.Max((int)(minZ / 38.4f + 128f), 2);
            int maxCellX = Mathf.Min((int)(maxX / 38.4f + 128f), 253);
            int maxCellZ = Mathf.Min((int)(maxZ / 38.4f + 128f), 253);
            Vector3 cellOffset;
            cellOffset.y = 0.0f;
            for (int cellZ = minCellZ; cellZ <= maxCellZ; ++cellZ)
            {
                cellOffset.z = ((float)cellZ - 128f + 0.5f) * 38.4f - position.z;
                for (int cellX = minCellX; cellX <= maxCellX; ++cellX)
                {
                    cellOffset.x = ((float)cellX - 128f + 0.5f) * 38.4f - position.x;
                    float distance = cellOffset.magnitude;
                    if (distance < outerRadius)
                    {
                        // With width 66, the inner radius is 33 and the outer 233, so a cell 133
                        // units away gets 0.5; distances inside 33 are capped at 1.
                        float hazard = Mathf.Min(1f, 1f - (distance - innerRadius) / (outerRadius - innerRadius));
                        int index = cellZ * 256 + cellX;
                        // Blends as 255 - (255 - old)(255 - new)/255, which never lowers a cell
                        // and compounds overlapping hazards; old 128 with new 128 gives 192.
                        map[index] = (byte)((int)byte.MaxValue - ((int)byte.MaxValue - (int)map[index]) * ((int)byte.MaxValue - Mathf.RoundToInt(hazard * (float)byte.MaxValue)) / (int)byte.MaxValue);
                    }
                }
            }
        }
    }

    public override void CreateDisaster(ushort disasterID, ref DisasterData data)
    {
        base.CreateDisaster(disasterID, ref data);
    }

    public override void SimulationStep(ushort disasterID, ref DisasterData data)
    {
        base.SimulationStep(disasterID, ref data);
        if ((data.m_flags & DisasterData.Flags.Emerging) != DisasterData.Flags.None)
        {
            // Without a scheduled activation frame there is no lead time to measure, so nothing is
            // detected.
            if (data.m_activationFrame == 0U)
                return;
            uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
            int coverage;
            Singleton<ImmaterialResourceManager>.instance.CheckLocalResource(ImmaterialResourceManager.Resource.EarthquakeCoverage, data.m_targetPosition, out coverage);
            coverage = Mathf.Min(coverage, 100);
            // Warning lead grows with earthquake coverage: 1755 frames at 0, 8192 at 100, and 4973
            // at 50.
            uint warningFrames = (uint)(coverage * 6437) / 100U + 1755U;
            if (currentFrameIndex + warningFrames < data.m_activationFrame)
                return;
            // Runs on every step from the start of the warning window until activation; the second
            // argument is true only when the target has coverage.
            Singleton<DisasterManager>.instance.DetectDisaster(disasterID, coverage != 0);
        }
        else
        {
            if ((data.m_flags & DisasterData.Flags.Active) == DisasterData.Flags.None)
                return;
            // An active sinkhole that is not yet located is detected as soon as coverage reaches
            // its target.
            if ((data.m_flags & DisasterData.Flags.Located) == DisasterData.Flags.None)
            {
                int coverage;
                Singleton<ImmaterialResourceManager>.instance.CheckLocalResource(ImmaterialResourceManager.Resource.EarthquakeCoverage, data.m_targetPosition, out coverage);
                if (coverage != 0)
                    Singleton<DisasterManager>.instance.DetectDisaster(disasterID, true);
            }
            uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
            // Damage steps run only while the current frame is in activation+1 through
            // activation+256.
            if (currentFrameIndex <= data.m_activationFrame || currentFrameIndex > data.m_activationFrame + 256U)
                return;
            InstanceID id = new InstanceID();
            id.Disaster = disasterID;
            InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
            float holeWidth = this.m_holeWidth * (data.m_intensity * 0.01f) + 16f;
            float holeDepth = this.m_holeDepth * (data.m_intensity * 0.01f) + 16f;
            // Destruction reaches 8 units beyond the crater radius; width 66 gives 41.
            float destroyRadius = holeWidth * 0.5f + 8f;
            DisasterHelpers.DestroyStuff((int)data.m_randomSeed, group, data.m_targetPosition, destroyRadius, destroyRadius, destroyRadius, destroyRadius, destroyRadius, destroyRadius, destroyRadius);
            Vector2 position = VectorUtils.XZ(data.m_targetPosition);
            // The crater radius is half the hole width and its depth is the scaled hole depth.
            DisasterHelpers.MakeCrater(position, holeWidth * 0.5f, holeDepth, false);
            DisasterHelpers.BurnGround(position, holeWidth, 0.7f);
        }
    }

    protected override void StartDisaster(ushort disasterID, ref DisasterData data)
    {
        base.StartDisaster(disasterID, ref data);
        if ((data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
            return;
        data.m_targetPosition.y = Singleton<TerrainManager>.instance.SampleDetailHeight(data.m_targetPosition);
        // Activation is timed from the start frame; IsStillEmerging ends the emerging phase at
        // this frame.
        data.m_activationFrame = data.m_startFrame + this.m_emergingDuration;
        data.m_flags |= DisasterData.Flags.Significant;
        DisasterManager instance = Singleton<DisasterManager>.instance;
        // Clears the manager's random-disaster cooldown when a self-triggered sinkhole starts.
        instance.m_randomDisasterCooldown = 0;
    }

    protected override void ActivateDisaster(ushort disasterID, ref DisasterData data)
    {
        base.ActivateDisaster(disasterID, ref data);
        Singleton<DisasterManager>.instance.FollowDisaster(disasterID);
        InstanceID id = new InstanceID();
        id.Disaster = disasterID;
        InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
        float holeWidth = this.m_holeWidth * (data.m_intensity * 0.01f) + 16f;
        float destroyRadius = holeWidth * 0.5f + 8f;
        // One destruction pass at activation; unlike the per-step pass, the first radius argument
        // is 0.
        DisasterHelpers.DestroyStuff((int)data.m_randomSeed, group, data.m_targetPosition, 0.0f, destroyRadius, destroyRadius, destroyRadius, destroyRadius, destroyRadius, destroyRadius);
    }

    protected override void DeactivateDisaster(ushort disasterID, ref DisasterData data)
    {
        base.DeactivateDisaster(disasterID, ref data);
        Singleton<DisasterManager>.instance.UnDetectDisaster(disasterID);
    }

    protected override bool IsStillEmerging(ushort disasterID, ref DisasterData data)
    {
        if (base.IsStillEmerging(disasterID, ref data))
            return true;
        // With no activation frame set, the disaster keeps emerging; once one is set, emerging
        // ends at that frame.
        if ((long)data.m_activationFrame != 0L)
        {
            uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
            if ((long)currentFrameIndex >= (long)data.m_activationFrame)
                return false;
        }
        return true;
    }

    protected override bool IsStillActive(ushort disasterID, ref DisasterData data)
    {
        if (base.IsStillActive(disasterID, ref data))
            return true;
        // Unsigned elapsed frames; the disaster stays active for m_activeDuration frames after
        // activation, 512 by default.
        uint elapsedFrames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
        return (long)elapsedFrames < (long)this.m_activeDuration;
    }

    protected override float GetMinimumEdgeDistance()
    {
        // Uses the unscaled width, as at intensity 100: (50 + 16) / 2 + 8 = 41, plus 150 gives
        // 191.
        float holeWidth = m_holeWidth + 16f;
        float destroyRadius = holeWidth * 0.5f + 8f;
        return destroyRadius + 150f;
    }

    public override bool CanSelfTrigger()
    {
        return true;
    }

    public override bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
    {
        // Reports the PipeWater sub-mode for this disaster's hazard view.
        subMode = InfoManager.SubInfoMode.PipeWater;
        return true;
    }
}
