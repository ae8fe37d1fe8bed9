/*
 * Draws an aurora skydome. OnEnable caches shader property IDs, builds a seeded Perlin noise
 * source with its 4D lookup tables, and makes a flattened, non-saved copy of the base dome mesh.
 * Each Update reads the aurora visibility from WeatherManager. While that value is above zero,
 * Update pushes the noise tables and tuning values to the sky material and queues the copied mesh
 * with Graphics.DrawMesh. OnDisable destroys the copy.
 */
using UnityEngine;
using ColossalFramework;

[ExecuteInEditMode]
public class AuroraBorealisProperties : MonoBehaviour
{
    /// <summary>
    /// These IDs are static, so every instance shares them, and each OnEnable resolves them again;
    /// Update depends on OnEnable having run first.
    /// </summary>
    private static int ID_PermTable1D;
    private static int ID_PermTable2D;
    private static int ID_Gradient4D;
    private static int ID_Frequency;
    private static int ID_Lacunarity;
    private static int ID_Gain;
    private static int ID_Speed;
    private static int ID_Power;
    private static int ID_Amount;

    /// <summary>
    /// When a WeatherManager exists, Update overwrites this every frame, so the inspector value
    /// only takes effect without one.
    /// </summary>
    [Range(0, 1)]
    public float m_Control;

    public int m_Seed;
    public float m_Speed;
    /// <summary>
    /// Render layer passed to Graphics.DrawMesh.
    /// </summary>
    public int m_SkyLayer = 29;
    public float m_Frequency = 10.0f;
    public float m_Lacunarity = 2.0f;
    public float m_Gain = 0.5f;
    public float m_Power = 3.4f;

    public Material m_SkyMaterial;
    public Mesh m_SkydomeBaseMesh;
    private Mesh m_SkydomeMesh;
    private ImprovedPerlinNoise m_Perlin;

    void OnEnable()
    {
        ID_PermTable1D = Shader.PropertyToID("_PermTable1D");
        ID_PermTable2D = Shader.PropertyToID("_PermTable2D");
        ID_Gradient4D = Shader.PropertyToID("_Gradient4D");
        ID_Frequency = Shader.PropertyToID("_Frequency");
        ID_Lacunarity = Shader.PropertyToID("_Lacunarity");
        ID_Gain = Shader.PropertyToID("_Gain");
        ID_Speed = Shader.PropertyToID("_Speed");
        ID_Power = Shader.PropertyToID("_Power");
        ID_Amount = Shader.PropertyToID("_Amount");

        // The seed is read only here, so changing m_Seed later has no effect until the component
        // is enabled again.
        m_Perlin = new ImprovedPerlinNoise(m_Seed);
        m_Perlin.LoadResourcesFor4DNoise();

        InitSkydomeMesh();
    }

    void OnDisable()
    {
        // Only the copy made by InitSkydomeMesh is destroyed, never the base mesh asset.
        if (m_SkydomeMesh)
        {
            // DestroyImmediate is used because the component also runs in edit mode, where Destroy
            // cannot be called.
            DestroyImmediate(m_SkydomeMesh);
            m_SkydomeMesh = null;
        }
    }

    /// <summary>
    /// Builds a separate mesh; Mesh.vertices returns a new array, so scaling it leaves
    /// m_SkydomeBaseMesh untouched.
    /// </summary>
    void InitSkydomeMesh()
    {
        if (m_SkydomeBaseMesh != null)
        {
            Mesh mesh = new Mesh();
            Vector3[] vertices = m_SkydomeBaseMesh.vertices;
            // Flattens the dome vertically; for example, a vertex at y = 100 ends at y = 85.
            for (int i = 0; i < vertices.Length; i++)
                vertices[i].y *= 0.85f;

            mesh.vertices = vertices;
            mesh.triangles = m_SkydomeBaseMesh.triangles;
            mesh.normals = m_SkydomeBaseMesh.normals;
            mesh.uv = m_SkydomeBaseMesh.uv;
            mesh.uv2 = m_SkydomeBaseMesh.uv2;
            // Oversized bounds keep the dome from being frustum-culled, wherever the camera is.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000000000.0f);

            // DontSave keeps this runtime mesh out of saved scenes and assets.
            mesh.hideFlags = HideFlags.DontSave;

            mesh.name = "SkydomeMesh";

            m_SkydomeMesh = mesh;
        }
        else
            enabled = false;
    }

    void Update()
    {
        if (Singleton<WeatherManager>.exists)
            m_Control = Singleton<WeatherManager>.instance.GetNorthernLightsVisibility();

        // At zero, no material values are set and nothing is drawn.
        if (m_Control > 0)
        {
            m_SkyMaterial.SetTexture(ID_PermTable1D, m_Perlin.GetPermutationTable1D());
            m_SkyMaterial.SetTexture(ID_PermTable2D, m_Perlin.GetPermutationTable2D());
            m_SkyMaterial.SetTexture(ID_Gradient4D, m_Perlin.GetGradient4D());
            m_SkyMaterial.SetFloat(ID_Amount, m_Control);
            m_SkyMaterial.SetFloat(ID_Frequency, m_Frequency);
            m_SkyMaterial.SetFloat(ID_Lacunarity, m_Lacunarity);
            m_SkyMaterial.SetFloat(ID_Gain, m_Gain);
            // Speed is the simulation timer times m_Speed; for example, a timer of 12 and m_Speed
            // 0.5 give 6. Without a SimulationManager, the material keeps whatever _Speed it
            // already had.
            if (Singleton<SimulationManager>.exists)
                m_SkyMaterial.SetFloat(ID_Speed, Singleton<SimulationManager>.instance.m_simulationTimer2 * m_Speed);
            m_SkyMaterial.SetFloat(ID_Power, m_Power);

            // DrawMesh queues the mesh for the current frame only, so it must be called in every
            // Update that should show the aurora.
            Graphics.DrawMesh(m_SkydomeMesh, Vector3.zero, Quaternion.identity, m_SkyMaterial, m_SkyLayer);
        }
    }
}
