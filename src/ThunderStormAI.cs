/*
 * Runs a thunderstorm disaster that forces storm weather and queues lightning strikes around its
 * target. For self-triggered storms, StartDisaster schedules activation m_emergingDuration frames
 * ahead and marks the storm significant. From 1755 frames before activation, SimulationStep
 * detects significant storms and steers WeatherManager toward full rain and cloud. During the
 * active phase it keeps forcing that weather and queues a random batch of strikes on each step,
 * with the batch size following a ramp over the active window. DeactivateDisaster clears the rain
 * and cloud targets, and UpdateHazardMap paints a wind-weighted danger zone while the storm is
 * located.
 */
using ColossalFramework;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class ThunderStormAI : WeatherDisasterAI
{
    /// <summary>
    /// Base radius scaled by 0.25 + intensity * 0.0075: 500 at intensity 0 and 2000 at intensity
    /// 100.
    /// </summary>
    public float m_radius = 2000f;
    /// <summary>
    /// Frames from start to activation for self-triggered storms.
    /// </summary>
    public uint m_emergingDuration = 4096u;
    /// <summary>
    /// Length of the active phase in frames; it also bounds the ramp-down of strike strength.
    /// </summary>
    public uint m_activeDuration = 4096u;

    public override void UpdateHazardMap(ushort disasterID, ref DisasterData data, byte[] map)
    {
        if ((data.m_flags & DisasterData.Flags.Located) != DisasterData.Flags.None && (data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active)) != DisasterData.Flags.None)
        {
            // A fixed seed keeps the offset the same on every call; the zone centre shifts up to
            // 200 units on each of x and z.
            Randomizer randomizer = new Randomizer(data.m_randomSeed);
            Vector3 position = data.m_targetPosition;
            float offsetRange = 200f;
            Vector3 offset;
            offset.x = (float)randomizer.Int32(-1000, 1000) * 0.001f;
            offset.y = 0.0f;
            offset.z = (float)randomizer.Int32(-1000, 1000) * 0.001f;
            position += offset * offsetRange;
            float stormRadius = this.m_radius * (0.25f + data.m_intensity * 0.0075f);
            float innerRadius = stormRadius * 0.5f;
            // Hazard falls from the inner radius (half the storm radius) to zero at 400 units
            // beyond the storm radius.
            float outerRadius = stormRadius + offsetRange * 2f;
            float minX = position.x - outerRadius;
            float minZ = position.z - outerRadius;
            float maxX = position.x + outerRadius;
            float maxZ = position.z + outerRadius;
            // Same 256x256 grid of 38.4-unit cells as the hazard map, with the outer two rings
            // never written.
            int minCellX = Mathf.Max((int)(minX / 38.4f + 128f), 2);
            int minCellZ = Mathf.Max((int)(minZ / 38.4f + 128f), 2);
            int maxCellX = Mathf.Min((int)(maxX / 38.4f + 128f), 253);
            int maxCellZ = Mathf.Min((int)(maxZ / 38.4f + 128f), 253);
            WeatherManager instance = Singleton<WeatherManager>.instance;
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
                        // Distance hazard is capped at 0.6 before wind is applied.
                        float baseHazard = Mathf.Min(0.6f, 1f - (distance - innerRadius) / (outerRadius - innerRadius));
                        // Wind is sampled at the cell centre; a wind speed of 1 leaves the base
                        // unchanged and 0 subtracts 0.3, e.g. a base of 0.6 with wind 2 gives 0.9.
                        float hazard = Mathf.Min(1f, baseHazard + instance.GetWindSpeed(VectorUtils.XZ(cellOffset + position)) * 0.3f - 0.3f);
                        // Skipping non-positive values keeps the blend from lowering a cell, since
                        // a negative hazard would push the second factor above 255.
                        if (hazard > 0.0f)
                        {
                            int index = cellZ * 256 + cellX;
                            map[index] = (byte)((int)byte.MaxValue - ((int)byte.MaxValue - (int)map[index]) * ((int)byte.MaxValue - Mathf.RoundToInt(hazard * (float)byte.MaxValue)) / (int)byte.MaxValue);
                        }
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
            if (data.m_activationFrame == 0U)
                return;
            uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
            // Nothing happens until the current frame is within 1755 frames of activation.
            if (currentFrameIndex + 1755U < data.m_activationFrame)
                return;
            // Only significant storms, which StartDisaster marks for self-triggered storms, are
            // detected.
            if ((data.m_flags & DisasterData.Flags.Significant) != DisasterData.Flags.None)
                Singleton<DisasterManager>.instance.DetectDisaster(disasterID, false);
            if ((data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
                return;
            // Each step in the warning window sets these weather targets again: full rain and
            // cloud, no fog.
            Singleton<WeatherManager>.instance.m_forceWeatherOn = 2f;
            Singleton<WeatherManager>.instance.m_targetFog = 0.0f;
            Singleton<WeatherManager>.instance.m_targetRain = 1f;
            Singleton<WeatherManager>.instance.m_targetCloud = 1f;
        }
        else
        {
            // Weather forcing and strikes apply only to active, self-triggered storms.
            if ((data.m_flags & DisasterData.Flags.Active) == DisasterData.Flags.None || (data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
                return;
            Singleton<WeatherManager>.instance.m_forceWeatherOn = 2f;
            Singleton<WeatherManager>.instance.m_targetFog = 0.0f;
            Singleton<WeatherManager>.instance.m_targetRain = 1f;
            Singleton<WeatherManager>.instance.m_targetCloud = 1f;
            uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
            int strength = 100;
            // Ramps up at one point per 8 frames after activation and down over the last 800
            // frames, capped at 100; 400 frames in gives 50.
            strength = Mathf.Min(strength, (int)(currentFrameIndex - data.m_activationFrame >> 3));
            strength = Mathf.Min(strength, (int)(data.m_activationFrame + this.m_activeDuration - currentFrameIndex >> 3));
            // Scaled by intensity with rounding; strength 100 at intensity 50 gives 50.
            strength = (strength * data.m_intensity + 50) / 100;
            // Shifting the frame by 8 bits changes the seed only once every 256 frames.
            Randomizer randomizer = new Randomizer(data.m_randomSeed ^ currentFrameIndex >> 8);
            // Strength 50 gives bounds 2 and 6; at strength 0 both bounds are 1.
            int strikeCount = randomizer.Int32(Mathf.Max(1, strength / 20), Mathf.Max(1, 1 + strength / 10));
            float stormRadius = this.m_radius * (0.25f + data.m_intensity * 0.0075f);
            InstanceID id = new InstanceID();
            id.Disaster = disasterID;
            InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
            for (int i = 0; i < strikeCount; ++i)
            {
                // Maps 0..9999 onto 0..2π radians.
                float angle = (float)randomizer.Int32(10000U) * ((float)Math.PI / 5000f);
                // The square root spreads strikes evenly over the disk's area instead of
                // clustering them at the centre.
                float distance = Mathf.Sqrt((float)randomizer.Int32(10000U) * 0.0001f) * stormRadius;
                // Each strike is scheduled up to 256 frames ahead.
                uint strikeFrame = currentFrameIndex + randomizer.UInt32(256U);
                Vector3 pos = data.m_targetPosition;
                pos.x += Mathf.Cos(angle) * distance;
                pos.z += Mathf.Sin(angle) * distance;
                pos.y = Singleton<TerrainManager>.instance.SampleRawHeightSmoothWithWater(pos, false, 0.0f);
                Quaternion rot = Quaternion.AngleAxis((float)randomizer.Int32(360U), Vector3.up);
                // Random heading plus a tilt of up to 15 degrees either way.
                rot *= Quaternion.AngleAxis((float)randomizer.Int32(-15, 15), Vector3.right);
                Singleton<WeatherManager>.instance.QueueLightningStrike(strikeFrame, pos, rot, group);
            }
        }
    }

    protected override void StartDisaster(ushort disasterID, ref DisasterData data)
    {
        base.StartDisaster(disasterID, ref data);
        if ((data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
            return;
        data.m_targetPosition.y = Singleton<TerrainManager>.instance.SampleDetailHeight(data.m_targetPosition);
        // Activation is timed from the start frame; IsStillEmerging ends emerging at this frame.
        data.m_activationFrame = data.m_startFrame + this.m_emergingDuration;
        data.m_flags |= DisasterData.Flags.Significant;
        DisasterManager instance = Singleton<DisasterManager>.instance;
        instance.m_randomDisasterCooldown = 0;
    }

    protected override void ActivateDisaster(ushort disasterID, ref DisasterData data)
    {
        base.ActivateDisaster(disasterID, ref data);
        Singleton<DisasterManager>.instance.FollowDisaster(disasterID);
    }

    protected override void DeactivateDisaster(ushort disasterID, ref DisasterData data)
    {
        base.DeactivateDisaster(disasterID, ref data);
        // Undetects only significant storms, matching the detection in SimulationStep.
        if ((data.m_flags & DisasterData.Flags.Significant) != DisasterData.Flags.None)
            Singleton<DisasterManager>.instance.UnDetectDisaster(disasterID);
        if ((data.m_flags & DisasterData.Flags.SelfTrigger) == DisasterData.Flags.None)
            return;
        // For self-triggered storms, only the rain and cloud targets are reset here.
        Singleton<WeatherManager>.instance.m_targetRain = 0.0f;
        Singleton<WeatherManager>.instance.m_targetCloud = 0.0f;
    }

    protected override bool IsStillEmerging(ushort disasterID, ref DisasterData data)
    {
        if (base.IsStillEmerging(disasterID, ref data))
            return true;
        // With no activation frame the storm keeps emerging; once one is set, emerging ends at
        // that frame.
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
        uint elapsedFrames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
        // Active for m_activeDuration frames after activation, 4096 by default.
        return (long)elapsedFrames < (long)this.m_activeDuration;
    }

    public override int GetFireSpreadProbability(ushort disasterID, ref DisasterData data)
    {
        uint elapsedFrames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
        // Decays with elapsed frames / 1024: 187 at activation, 166 after 1024 frames and 125
        // after 4096.
        return 1500 / (8 + ((int)elapsedFrames >> 10));
    }

    public override bool CanSelfTrigger()
    {
        return true;
    }

    public override bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
    {
        // Reports the WaterPower sub-mode for this disaster's hazard view.
        subMode = InfoManager.SubInfoMode.WaterPower;
        return true;
    }
}
