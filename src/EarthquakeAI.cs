/*
 * Drives an earthquake through three timed stages on top of DisasterAI. A self-triggered quake has
 * its target set onto the terrain height, its activation set m_emergingDuration frames after the
 * start, and is marked Significant. IsStillEmerging holds it back until that activation frame, and
 * IsStillActive keeps it running for m_activeDuration frames after. On each active step a damage
 * radius grows from 0 and is passed to DisasterHelpers.DestroyStuff with the quake's seed and
 * instance group.
 */
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// An earthquake: after a warning period the ground shakes for a while, and buildings and roads
// around the epicentre fall, more of them the stronger the quake.
public class EarthquakeAI : DisasterAI
{
	public uint m_emergingDuration = 4096u;

	public uint m_activeDuration = 1024u;

	public float m_damageRadius = 500f;

	public AudioInfo m_loopSound;

	protected override void StartDisaster(ushort disasterID, ref DisasterData data)
	{
		base.StartDisaster(disasterID, ref data);
		if ((data.m_flags & DisasterData.Flags.SelfTrigger) != DisasterData.Flags.None)
		{
			data.m_targetPosition.y = Singleton<TerrainManager>.instance.SampleDetailHeight(data.m_targetPosition);
			data.m_activationFrame = data.m_startFrame + m_emergingDuration;
			data.m_flags |= DisasterData.Flags.Significant;
		}
	}

	protected override void ActivateDisaster(ushort disasterID, ref DisasterData data)
	{
		base.ActivateDisaster(disasterID, ref data);
		Singleton<DisasterManager>.instance.FollowDisaster(disasterID);
	}

	public override void SimulationStep(ushort disasterID, ref DisasterData data)
	{
		base.SimulationStep(disasterID, ref data);
		if ((data.m_flags & DisasterData.Flags.Active) == DisasterData.Flags.None)
		{
			return;
		}
		// The shaking spreads out from the epicentre over the active time.
		uint elapsed = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		// Mathf.Max(1u, ...) keeps the division defined when m_activeDuration is 0. In that case
		// progress is 1 from the first frame after activation.
		float progress = Mathf.Clamp01(elapsed / (float)Mathf.Max(1u, m_activeDuration));
		// Example: intensity 100 with the default radius of 500 gives 500 * (0.5 + 0.5) = 500 at
		// full progress and 250 halfway. At intensity 0 the radius tops out at 250.
		float radius = m_damageRadius * (0.5f + data.m_intensity * 0.005f) * progress;
		InstanceID id = default(InstanceID);
		id.Disaster = disasterID;
		InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
		DisasterHelpers.DestroyStuff((int)data.m_randomSeed, group, data.m_targetPosition, radius, radius, 0f, radius * 0.25f, radius, 0f, 0f);
	}

	protected override bool IsStillEmerging(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillEmerging(disasterID, ref data))
		{
			return true;
		}
		// An activation frame of 0 counts as not yet set, so the quake keeps emerging while
		// m_activationFrame is 0.
		return data.m_activationFrame == 0 || Singleton<SimulationManager>.instance.m_currentFrameIndex < data.m_activationFrame;
	}

	protected override bool IsStillActive(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillActive(disasterID, ref data))
		{
			return true;
		}
		return Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame < m_activeDuration;
	}

	protected override float GetMinimumEdgeDistance()
	{
		return m_damageRadius + 100f;
	}

	public override bool CanSelfTrigger()
	{
		return true;
	}

	public override bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
	{
		subMode = InfoManager.SubInfoMode.PipeWater;
		return true;
	}
}
