/*
 * Emits particles by hand into a Unity particle system, driven by effect instances rather than by
 * the system's own emission. CreateEffect clones this prefab's game object under a shared root,
 * turns off its emission module and hands the cloned systems to the clone's own component, whose
 * Update then ties playback to simulation speed. RenderEffect filters by camera distance, frustum,
 * building flags and time, and turns magnitude into a particles-per-area rate. EmitParticles then
 * picks one spawn shape in order: mesh triangles, discs at listed positions, a Bezier strip, or a
 * single disc. Each shape widens the ref min and max bounds over the parts it emitted from, and
 * DestroyEffect releases the clone.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class ParticleEffect : EffectInfo
{
    /// <summary>
    /// When true, Update copies the simulation speed into every cloned particle system and pauses
    /// them when that speed is near zero.
    /// </summary>
    public bool m_useSimulationTime = true;
    /// <summary>
    /// These three flags let EmitParticles pass over a spawn shape even when the area supplies it,
    /// falling through to the next shape in order.
    /// </summary>
    public bool m_canUseMeshData = true;
    public bool m_canUsePositions = true;
    public bool m_canUseBezier = true;
    /// <summary>
    /// Used both for the camera distance test in RenderEffect and as the value RenderDistance
    /// reports.
    /// </summary>
    public float m_maxVisibilityDistance = 1000f;
    /// <summary>
    /// Lifetime, start speed and spawn angle are each drawn uniformly between their min and max for
    /// every particle; the angles are in degrees from the spawn normal and are used only by the
    /// position and single-disc shapes.
    /// </summary>
    public float m_minLifeTime = 1f;
    public float m_maxLifeTime = 5f;
    public float m_minStartSpeed;
    public float m_maxStartSpeed;
    public float m_maxSpawnAngle = 90f;
    public float m_minSpawnAngle;
    /// <summary>
    /// Zero means a one-shot burst that RenderEffect emits only when timeOffset is exactly zero;
    /// otherwise emission lasts while timeOffset is within this duration, scaled by
    /// m_intensityCurve.
    /// </summary>
    public float m_renderDuration;
    /// <summary>
    /// Added to the half width only for the single-disc fallback.
    /// </summary>
    public float m_extraRadius;
    public AnimationCurve m_intensityCurve;
    /// <summary>
    /// None turns the check off; otherwise the building behind the id needs at least one of these
    /// flags for the effect to render.
    /// </summary>
    public Building.Flags m_buildingFlagRequired;

    /// <summary>
    /// Runtime-only references set in CreateEffect; the two particle fields are also copied onto
    /// the clone's component so its Update can drive them.
    /// </summary>
    [NonSerialized]
    protected GameObject m_effectObject;
    [NonSerialized]
    protected ParticleEffect m_effectComponent;
    [NonSerialized]
    protected ParticleSystem m_particleSystem;
    [NonSerialized]
    protected ParticleSystem[] m_particleSystems;

    private void Awake()
    {

    }

    public override void RenderEffect(InstanceID id, EffectInfo.SpawnArea area, Vector3 velocity, float acceleration, float magnitude, float timeOffset, float timeDelta, RenderManager.CameraInfo cameraInfo)
    {
        Vector3 vector = area.m_matrix.MultiplyPoint(Vector3.zero);
        // Frustum visibility is tested with a 100-unit sphere around the area's origin only, so a
        // large area whose origin is off-screen is skipped.
        if (!cameraInfo.CheckRenderDistance(vector, this.m_maxVisibilityDistance) || !cameraInfo.Intersect(vector, 100f))
        {
            return;
        }
        if (m_buildingFlagRequired != Building.Flags.None)
        {
            // An id that resolves to building zero skips the flag test and still renders.
            ushort building = EffectInfo.GetBuilding(id);
            if (building != 0)
            {
                if ((Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)building].m_flags & m_buildingFlagRequired) == Building.Flags.None)
                {
                    return;
                }
            }
        }
        // Bounds start inverted so the first Min and Max in any emitter replace them; RenderEffect
        // does not read them after the call.
        Vector3 a = new Vector3(100000f, 100000f, 100000f);
        Vector3 a2 = new Vector3(-100000f, -100000f, -100000f);
        float particlesPerSquare;
        // A negative timeOffset means continuous emission scaled by frame time; a non-negative one
        // counts time since the effect started.
        if (timeOffset >= 0f)
        {
            if (m_renderDuration != 0f)
            {
                if (timeOffset > m_renderDuration)
                {
                    return;
                }
                // Example: duration 2 and timeOffset 1 sample the curve at 0.5; with magnitude 10,
                // a curve value of 0.8 and timeDelta 0.02 the rate is 10 * 0.8 * 0.02 * 0.01 =
                // 0.0016 per square unit before the emission-rate multiplier.
                magnitude *= m_intensityCurve.Evaluate(timeOffset / m_renderDuration);
                particlesPerSquare = timeDelta * magnitude * 0.01f;
            }
            else
            {
                if (timeOffset != 0f)
                {
                    return;
                }
                // No timeDelta factor here, since the whole burst comes out in the single frame
                // where timeOffset is zero.
                particlesPerSquare = magnitude * 0.01f;
            }
        }
        else
        {
            particlesPerSquare = timeDelta * magnitude * 0.01f;
        }
        EmitParticles(id, area, velocity, particlesPerSquare, 100, ref a, ref a2);
    }

    public void EmitParticles(InstanceID id, EffectInfo.SpawnArea area, Vector3 velocity, float particlesPerSquare, int probability, ref Vector3 min, ref Vector3 max)
    {
        int particleCount = m_particleSystem.particleCount;
        // The fill ratio b throttles emission quadratically: half full cuts the rate to 75
        // percent, full cuts it to zero. The Max with 1 keeps a zero maxParticles from dividing by
        // zero.
        float b = Mathf.Clamp01((float)particleCount / (float)Mathf.Max(m_particleSystem.main.maxParticles, 1));
        particlesPerSquare *= 1f - b * b;
        if (m_canUseMeshData && area.m_meshData != null)
        {
            EmitParticles(id, area.m_matrix, area.m_meshData, velocity, particlesPerSquare, probability, ref min, ref max);
        }
        else if (m_canUsePositions && area.m_positions != null)
        {
            EmitParticles(id, area.m_matrix, area.m_positions, velocity, particlesPerSquare, probability, ref min, ref max);
        }
        else if (m_canUseBezier && area.m_bezier.d != area.m_bezier.a)
        {
            EmitParticles(id, area.m_bezier, area.m_halfWidth, area.m_halfHeight, velocity, particlesPerSquare, probability, ref min, ref max);
        }
        else
        {
            // Fallback disc centred on the area origin, with the area's forward axis as its
            // normal.
            Vector3 point = area.m_matrix.MultiplyPoint(Vector3.zero);
            Vector3 direction = area.m_matrix.MultiplyVector(Vector3.forward);
            EmitParticles(id, point, direction, area.m_halfWidth + m_extraRadius, area.m_halfHeight, velocity, particlesPerSquare, probability, ref min, ref max);
        }
    }

    public void EmitParticles(InstanceID id, Matrix4x4 matrix, RenderGroup.MeshData meshData, Vector3 velocity, float particlesPerSquare, int probability, ref Vector3 min, ref Vector3 max)
    {
        // Seeded from the instance id for the per-element probability gate, while per-particle
        // values come from UnityEngine.Random.
        Randomizer randomizer = new Randomizer(id.RawData);
        // The emission module is off after CreateEffect, but its constant rate still serves as a
        // multiplier on the requested density.
        particlesPerSquare *= m_particleSystem.emission.rateOverTime.constant;
        Vector3[] vertices = meshData.m_vertices;
        int[] triangles = meshData.m_triangles;
        if (triangles != null)
        {
            int num = triangles.Length;
            for (int i = 0; i < num; i += 3)
            {
                if (randomizer.Int32(100u) <= probability)
                {
                    Vector3 v0 = matrix.MultiplyPoint(vertices[triangles[i]]);
                    Vector3 v1 = matrix.MultiplyPoint(vertices[triangles[i + 1]]);
                    Vector3 v2 = matrix.MultiplyPoint(vertices[triangles[i + 2]]);
                    float num2 = Triangle3.Area(v0, v1, v2);
                    // Adding a random value from 0 to 1 before flooring turns the fraction into a
                    // chance: an expected 2.3 gives 3 particles about 30 percent of the time and 2
                    // otherwise.
                    int num3 = Mathf.FloorToInt(num2 * particlesPerSquare + UnityEngine.Random.value);
                    for (int j = 0; j < num3; j++)
                    {
                        ParticleSystem.EmitParams emitParams = default(ParticleSystem.EmitParams);
                        // The second barycentric weight is scaled by one minus the first, so their
                        // sum never exceeds 1 and the point stays inside the triangle.
                        float value = UnityEngine.Random.value;
                        float num4 = (1f - value) * UnityEngine.Random.value;
                        emitParams.position = v0 + (v1 - v0) * value + (v2 - v0) * num4;
                        emitParams.startSize = m_particleSystem.main.startSize.constant;
                        emitParams.startLifetime = m_minLifeTime + (m_maxLifeTime - m_minLifeTime) * UnityEngine.Random.value;
                        float num5 = m_minStartSpeed + (m_maxStartSpeed - m_minStartSpeed) * UnityEngine.Random.value;
                        emitParams.startColor = (Color32)m_particleSystem.main.startColor.color;
                        // Start speed is applied along the triangle normal, whose side follows the
                        // winding order of the three indices.
                        emitParams.velocity = velocity + Vector3.Cross(v1 - v0, v2 - v0).normalized * num5;
                        m_particleSystem.Emit(emitParams, 1);
                    }
                    // Only triangles that passed the gate widen the bounds, using their three
                    // corners.
                    min = Vector3.Min(min, v0);
                    max = Vector3.Max(max, v0);
                    min = Vector3.Min(min, v1);
                    max = Vector3.Max(max, v1);
                    min = Vector3.Min(min, v2);
                    max = Vector3.Max(max, v2);
                }
            }
        }
    }

    public void EmitParticles(InstanceID id, Matrix4x4 matrix, Vector4[] positions, Vector3 velocity, float particlesPerSquare, int probability, ref Vector3 min, ref Vector3 max)
    {
        Randomizer randomizer = new Randomizer(id.RawData);
        particlesPerSquare *= m_particleSystem.emission.rateOverTime.constant;
        int num = positions.Length;
        for (int i = 0; i < num; i++)
        {
            if (randomizer.Int32(100u) <= probability)
            {
                // The matrix transforms only xyz; w is read separately as the disc radius.
                Vector3 point = matrix.MultiplyPoint(positions[i]);
                float w = positions[i].w;
                // Every disc takes the matrix's right axis as its normal, so all discs share one
                // orientation; a2 and vector span the disc plane.
                Vector3 a = matrix.MultiplyVector(Vector3.right);
                Vector3 a2 = GetPerpedicular(a);
                Vector3 vector = Vector3.Cross(a, a2);
                // The area has a floor of 100 square units, so tiny or zero-radius discs still
                // emit; a radius of 10 gives about 314.
                float num2 = Mathf.Max(100f, 3.14159274f * w * w);
                int num3 = Mathf.FloorToInt(num2 * particlesPerSquare + UnityEngine.Random.value);
                for (int j = 0; j < num3; j++)
                {
                    ParticleSystem.EmitParams emitParams = default(ParticleSystem.EmitParams);
                    float num4 = UnityEngine.Random.value * 6.28318548f;
                    // Taking the square root of a uniform value spreads points evenly over the
                    // disc area instead of bunching them at the centre.
                    float num5 = Mathf.Sqrt(UnityEngine.Random.value);
                    float num6 = Mathf.Cos(num4);
                    float num7 = Mathf.Sin(num4);
                    emitParams.position = point + a2 * (num6 * num5 * w) + vector * (num7 * num5 * w);
                    emitParams.startSize = m_particleSystem.main.startSize.constant;
                    emitParams.startLifetime = m_minLifeTime + (m_maxLifeTime - m_minLifeTime) * UnityEngine.Random.value;
                    float num8 = m_minStartSpeed + (m_maxStartSpeed - m_minStartSpeed) * UnityEngine.Random.value;
                    float f = m_minSpawnAngle + (m_maxSpawnAngle - m_minSpawnAngle) * UnityEngine.Random.value;
                    float num9 = Mathf.Cos(f * 0.0174532924f);
                    float num10 = Mathf.Sin(f * 0.0174532924f);
                    emitParams.startColor = (Color32)m_particleSystem.main.startColor.color;
                    // The spawn angle tilts the direction from the normal toward the same radial
                    // direction as the spawn point, so 0 degrees fires along the normal and 90
                    // degrees outward in the disc plane.
                    Vector3 a3 = a * num9 + a2 * (num6 * num10) + vector * (num7 * num10);
                    emitParams.velocity = velocity + a3 * num8;
                    m_particleSystem.Emit(emitParams, 1);
                }
                // Bounds use a cube of half size w around each emitting disc's centre.
                min = Vector3.Min(min, point - new Vector3(w, w, w));
                max = Vector3.Max(max, point + new Vector3(w, w, w));
            }
        }
    }

    public void EmitParticles(InstanceID id, Bezier3 bezier, float halfWidth, float halfHeight, Vector3 velocity, float particlesPerSquare, int probability, ref Vector3 min, ref Vector3 max)
    {
        Randomizer randomizer = new Randomizer(id.RawData);
        particlesPerSquare *= m_particleSystem.emission.rateOverTime.constant;
        Vector3 a = bezier.a;
        // Side vector at the start comes from the a to b control segment, halfWidth long like the
        // per-sample side vectors that replace it after the first step.
        Vector3 a2 = new Vector3(bezier.b.z - bezier.a.z, 0f, bezier.a.x - bezier.b.x).normalized * halfWidth;
        // 32 steps of t = 1/32; each step treats the piece between the previous sample and this
        // one as a quad.
        for (int i = 1; i <= 32; i++)
        {
            float t = (float)i * 0.03125f;
            Vector3 vector = bezier.Position(t);
            Vector3 a3 = bezier.Tangent(t);
            // The tangent is rotated a quarter turn in the xz plane and scaled to halfWidth,
            // giving a horizontal side vector.
            a3 = new Vector3(a3.z, 0f, -a3.x).normalized * halfWidth;
            if (randomizer.Int32(100u) <= probability)
            {
                // Area is estimated as full width times the chord between samples; halfWidth 4 and
                // a 10-unit chord give 80.
                float num = halfWidth * 2f * Vector3.Distance(a, vector);
                int num2 = Mathf.FloorToInt(num * particlesPerSquare + UnityEngine.Random.value);
                for (int j = 0; j < num2; j++)
                {
                    ParticleSystem.EmitParams emitParams = default(ParticleSystem.EmitParams);
                    // One lateral offset is shared by both cross-sections and then lerped along
                    // the step, so particles land inside the quad.
                    float num3 = UnityEngine.Random.value * 2f - 1f;
                    float value = UnityEngine.Random.value;
                    Vector3 vector2 = a + a2 * num3;
                    Vector3 vector3 = vector + a3 * num3;
                    emitParams.position = vector2 + (vector3 - vector2) * value;
                    emitParams.startSize = m_particleSystem.main.startSize.constant;
                    emitParams.startLifetime = m_minLifeTime + (m_maxLifeTime - m_minLifeTime) * UnityEngine.Random.value;
                    float y = m_minStartSpeed + (m_maxStartSpeed - m_minStartSpeed) * UnityEngine.Random.value;
                    emitParams.startColor = (Color32)m_particleSystem.main.startColor.color;
                    // Start speed points straight up here; spawn angles are not used for this
                    // shape.
                    emitParams.velocity = velocity + new Vector3(0f, y, 0f);
                    m_particleSystem.Emit(emitParams, 1);
                }
                min = Vector3.Min(min, vector);
                max = Vector3.Max(max, vector);
                min = Vector3.Min(min, vector + a3);
                max = Vector3.Max(max, vector + a3);
                min = Vector3.Min(min, vector - a3);
                max = Vector3.Max(max, vector - a3);
            }
            // The sample advances even when the step failed its gate, so the next piece still
            // starts here.
            a = vector;
            a2 = a3;
        }
    }

    public void EmitParticles(InstanceID id, Vector3 point, Vector3 direction, float radius, float halfHeight, Vector3 velocity, float particlesPerSquare, int probability, ref Vector3 min, ref Vector3 max)
    {
        Randomizer randomizer = new Randomizer(id.RawData);
        particlesPerSquare *= m_particleSystem.emission.rateOverTime.constant;
        // A single gate decides whether the whole disc emits this call.
        if (randomizer.Int32(100u) <= probability)
        {
            Vector3 perpedicular = GetPerpedicular(direction);
            Vector3 vector = Vector3.Cross(direction, perpedicular);
            // Same 100-square-unit floor as the position shape, so a zero radius still emits.
            float num = Mathf.Max(100f, 3.14159274f * radius * radius);
            int num2 = Mathf.FloorToInt(num * particlesPerSquare + UnityEngine.Random.value);
            for (int i = 0; i < num2; i++)
            {
                ParticleSystem.EmitParams emitParams = default(ParticleSystem.EmitParams);
                float num3 = UnityEngine.Random.value * 6.28318548f;
                float num4 = Mathf.Sqrt(UnityEngine.Random.value);
                float num5 = Mathf.Cos(num3);
                float num6 = Mathf.Sin(num3);
                // Points are spread over a disc perpendicular to direction and lifted along it by
                // a random fraction of halfHeight.
                emitParams.position = point + perpedicular * (num5 * num4 * radius) + vector * (num6 * num4 * radius) + direction * (halfHeight * UnityEngine.Random.value);
                emitParams.startSize = m_particleSystem.main.startSize.constant;
                emitParams.startLifetime = m_minLifeTime + (m_maxLifeTime - m_minLifeTime) * UnityEngine.Random.value;
                float num7 = m_minStartSpeed + (m_maxStartSpeed - m_minStartSpeed) * UnityEngine.Random.value;
                float f = m_minSpawnAngle + (m_maxSpawnAngle - m_minSpawnAngle) * UnityEngine.Random.value;
                float num8 = Mathf.Cos(f * 0.0174532924f);
                float num9 = Mathf.Sin(f * 0.0174532924f);
                emitParams.startColor = (Color32)m_particleSystem.main.startColor.color;
                // Same tilt as the position shape: 0 degrees fires along direction, 90 outward in
                // the disc plane.
                Vector3 a = direction * num8 + perpedicular * (num5 * num9) + vector * (num6 * num9);
                emitParams.velocity = velocity + a * num7;
                m_particleSystem.Emit(emitParams, 1);
            }
            min = Vector3.Min(min, point - new Vector3(radius, radius, radius));
            max = Vector3.Max(max, point + new Vector3(radius, radius, radius));
        }
    }

    /// <summary>
    /// Returns an unnormalized vector perpendicular to v: (-y, x, 0) when x or y is nonzero, the up
    /// axis for vectors along z, and zero for the zero vector, which collapses a disc to its
    /// centre.
    /// </summary>
    private static Vector3 GetPerpedicular(Vector3 v)
    {
        if (v.x == 0f && v.y == 0f)
        {
            if (v.z == 0f)
            {
                return Vector3.zero;
            }
            return new Vector3(0f, 1f, 0f);
        }
        return new Vector3(-v.y, v.x, 0f);
    }

    private void Update()
    {
        if (this.m_useSimulationTime && this.m_particleSystems != null)
        {
            var simulationTimeSpeed = Singleton<SimulationManager>.instance.m_simulationTimeSpeed;
            for (int i = 0; i < this.m_particleSystems.Length; i++)
            {
                ParticleSystem particleSystem = this.m_particleSystems[i];
                // Below the threshold the systems are paused without their children; otherwise the
                // speed is copied in and a paused system resumes.
                if (simulationTimeSpeed < 0.00001f)
                {
                    particleSystem.Pause(false);
                }
                else
                {
                    ParticleSystem.MainModule mainModule = particleSystem.main;
                    mainModule.simulationSpeed = simulationTimeSpeed;
                    if (particleSystem.isPaused)
                    {
                        particleSystem.Play(false);
                    }
                }
            }
        }
    }

    protected override void CreateEffect()
    {
        base.CreateEffect();
        if (m_effectObject == null)
        {
            Transform effectRoot = GetEffectRoot();
            // Clones this prefab's own object, component included, so the clone carries the
            // particle systems that EmitParticles feeds.
            GameObject gameObject = GameObject.Instantiate(base.gameObject);
            gameObject.transform.parent = effectRoot;
            gameObject.name = base.gameObject.name;
            m_effectObject = gameObject;
            m_effectComponent = gameObject.GetComponent<ParticleEffect>();
            m_particleSystem = gameObject.GetComponent<ParticleSystem>();
            ParticleSystem.EmissionModule emissionModule = m_particleSystem.emission;
            // Emission is switched off so that only EmitParticles creates particles.
            emissionModule.enabled = false;
            m_particleSystems = gameObject.GetComponentsInChildren<ParticleSystem>();
            // The clone's component gets the same references so its Update drives these systems;
            // its own m_effectObject stays null.
            m_effectComponent.m_particleSystem = m_particleSystem;
            m_effectComponent.m_particleSystems = m_particleSystems;
        }
    }

    protected override void DestroyEffect()
    {
        // The clone's component goes away with its object, so only this side's references need
        // clearing.
        m_particleSystem = null;
        m_particleSystems = null;
        if (m_effectObject != null)
        {
            GameObject.Destroy(m_effectObject);
            m_effectObject = null;
        }
        base.DestroyEffect();
    }

    private static Transform GetEffectRoot()
    {
        // The shared root is found by name and created once, kept across scene loads, so clones
        // from every effect share one parent.
        GameObject gameObject = GameObject.Find("Particle Effects");
        if (gameObject == null)
        {
            gameObject = new GameObject("Particle Effects");
            GameObject.DontDestroyOnLoad(gameObject);
        }
        return gameObject.transform;
    }

    public static void ClearAll()
    {
        // Clears live particles in every system under the root without destroying them, and does
        // nothing before any effect has created the root.
        GameObject gameObject = GameObject.Find("Particle Effects");
        if (gameObject != null)
        {
            ParticleSystem[] componentsInChildren = gameObject.GetComponentsInChildren<ParticleSystem>();
            for (int i = 0; i < componentsInChildren.Length; i++)
            {
                componentsInChildren[i].Clear(false);
            }
        }
    }

    public override bool RequireRender()
    {
        return true;
    }

    public override float RenderDistance()
    {
        return m_maxVisibilityDistance;
    }

    public override float RenderDuration()
    {
        // The same duration that RenderEffect uses to stop emitting, zero for one-shot effects.
        return m_renderDuration;
    }
}
