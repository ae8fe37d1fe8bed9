/*
 * Emits ship trail particles through the shared EmitParticles path, without the building-flag and
 * duration checks, and caps magnitude by a value that grows with speed and acceleration.
 */
using UnityEngine;

public class ShipTrailParticleEffect : MovementParticleEffect
{
    public override void RenderEffect(InstanceID id, EffectInfo.SpawnArea area, UnityEngine.Vector3 velocity, float acceleration, float magnitude, float timeOffset, float timeDelta, RenderManager.CameraInfo cameraInfo)
    {
        UnityEngine.Vector3 vector = area.m_matrix.MultiplyPoint(UnityEngine.Vector3.zero);
        if (cameraInfo.CheckRenderDistance(vector, this.m_maxVisibilityDistance) && cameraInfo.Intersect(vector, 100f))
        {
            UnityEngine.Vector3 min = new UnityEngine.Vector3(100000f, 100000f, 100000f);
            UnityEngine.Vector3 max = new UnityEngine.Vector3(-100000f, -100000f, -100000f);
            // Example: a minimum of 1, speed 5 with multiplier 2 and zero acceleration cap a
            // magnitude of 50 at 11.
            magnitude = Mathf.Min(magnitude, this.m_minMagnitude + velocity.magnitude * this.m_magnitudeSpeedMultiplier + acceleration * this.m_magnitudeAccelerationMultiplier);
            // timeOffset is not read, so every frame emits in proportion to timeDelta.
            float particlesPerSquare = timeDelta * magnitude * 0.01f;
            base.EmitParticles(id, area, velocity, particlesPerSquare, 100, ref min, ref max);
        }
    }
}
