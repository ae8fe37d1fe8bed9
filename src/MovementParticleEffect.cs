using System;
using ColossalFramework;
using UnityEngine;

// Particles whose strength follows how fast (and how hard) the thing carrying them moves, like a
// wake or dust behind a vehicle. They stream continuously while shown.
public class MovementParticleEffect : ParticleEffect
{
	public float m_minMagnitude;

	public float m_magnitudeSpeedMultiplier = 1f;

	public float m_magnitudeAccelerationMultiplier;

	public override void RenderEffect(InstanceID id, EffectInfo.SpawnArea area, Vector3 velocity, float acceleration, float magnitude, float timeOffset, float timeDelta, RenderManager.CameraInfo cameraInfo)
	{
		Vector3 origin = area.m_matrix.MultiplyPoint(Vector3.zero);
		if (!cameraInfo.CheckRenderDistance(origin, m_maxVisibilityDistance) || !cameraInfo.Intersect(origin, 100f))
		{
			return;
		}
		Vector3 min = new Vector3(100000f, 100000f, 100000f);
		Vector3 max = new Vector3(-100000f, -100000f, -100000f);
		magnitude = Mathf.Min(magnitude, m_minMagnitude + velocity.magnitude * m_magnitudeSpeedMultiplier + Mathf.Abs(acceleration) * m_magnitudeAccelerationMultiplier);
		EmitParticles(id, area, velocity, timeDelta * magnitude * 0.01f, 100, ref min, ref max);
	}
}
