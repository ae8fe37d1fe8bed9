/*
 * Renders rain and lightning. OnEnable caches shader IDs, copies the rain spindle mesh and records
 * whether the map environment is winter. Each Update counts the strike timer down by simulation
 * time. It also accumulates camera yaw motion and reads the rain amount from WeatherManager. While
 * rain is above zero, Update may fire a lightning strike with a delayed thunder coroutine, then
 * sets the rain material values and draws the spindle. The camera transform and the lightning
 * animator are looked up by tag only when needed, then cached.
 */
using UnityEngine;
using System.Collections;
using ColossalFramework;

[ExecuteInEditMode]
public class RainProperties : MonoBehaviour
{
    private static int ID_RainIntensity;
    private static int ID_CameraMotionOffset;

    /// <summary>
    /// Half-width of the square where strikes land, so x and z fall in [-8640, 8640]; OnDrawGizmos
    /// outlines the same square.
    /// </summary>
    private static float kTerrainRange = 4320f * 2;
    /// <summary>
    /// Set only in OnEnable; winter suppresses lightning but not rain drawing.
    /// </summary>
    private bool m_IsWinter;

    [Range(0, 1)]
    public float m_RainControl;

    public int m_RainLayer = 29;
    
    [Header("Rain Settings"), Range(0, 1)]
    public float m_MaxRainIntensity = 0.6f;
    
    /// <summary>
    /// Lightning needs rain strictly above this value; with the default 0.8, a rain value of
    /// exactly 0.8 gives no strikes.
    /// </summary>
    public float m_LightningTreshold = 0.8f;
    /// <summary>
    /// x is the minimum and y the maximum number of simulation seconds between strikes.
    /// </summary>
    public Vector2 m_LightningMinMaxIntervals = new Vector2(10.0f, 300.0f);

    [Header("Rain Objects")]
    public Mesh m_RainSpindleBase;
    public Material m_RainMaterial;
    public AudioInfo m_ThunderSound;

    private Mesh m_RainSpindleMesh;

    private Animator m_LightningStrikeAnim;
    private Transform m_Camera;
    /// <summary>
    /// Camera yaw from the previous frame, in degrees, used as the DeltaAngle start.
    /// </summary>
    private float m_LastCameraY = 0.0f;
    /// <summary>
    /// Running sum of weighted yaw changes; it is never reset or wrapped.
    /// </summary>
    private float m_CameraMotionOffset = 0.0f;

    // DEBUG
    [Header("Debugging")]
    public float m_TimeToNextStrike;

    void OnEnable()
    {
        ID_RainIntensity = Shader.PropertyToID("_RainIntensity");
        ID_CameraMotionOffset = Shader.PropertyToID("_CameraMotionOffset");

        InitSpindle();

        if (Singleton<SimulationManager>.exists)
            m_IsWinter = Singleton<SimulationManager>.instance.m_metaData.m_environment == "Winter";
    }

    void OnDisable()
    {
        if (m_RainSpindleMesh)
        {
            DestroyImmediate(m_RainSpindleMesh);
            m_RainSpindleMesh = null;
        }
    }

    /// <summary>
    /// Copies the spindle mesh unscaled, including vertex colors, under the same bounds and
    /// DontSave rules as the rain draw needs.
    /// </summary>
    void InitSpindle()
    {
        if (m_RainSpindleBase != null)
        {
            Mesh mesh = new Mesh();
            Vector3[] vertices = m_RainSpindleBase.vertices;

            mesh.vertices = vertices;
            mesh.triangles = m_RainSpindleBase.triangles;
            mesh.normals = m_RainSpindleBase.normals;
            mesh.uv = m_RainSpindleBase.uv;
            mesh.uv2 = m_RainSpindleBase.uv2;
            mesh.colors = m_RainSpindleBase.colors;
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 2000000000.0f);

            mesh.hideFlags = HideFlags.DontSave;

            mesh.name = "SpindleMesh";

            m_RainSpindleMesh = mesh;
        }
        else
            enabled = false;
    }

    /// <summary>
    /// Searches by tag only while nothing is cached; if no tagged object exists, it returns null
    /// and every later access searches again.
    /// </summary>
    Animator lightningStrike
    { 
        get
        {
            if (m_LightningStrikeAnim == null)
            {
                GameObject go = GameObject.FindGameObjectWithTag("LightningStrikeLight");
                if (go != null)
                    m_LightningStrikeAnim = go.GetComponent<Animator>();
            }

            return m_LightningStrikeAnim;
        }
    }

    /// <summary>
    /// Falls back to the world origin when no MainCamera-tagged object is found.
    /// </summary>
    Vector3 cameraPosition
    { 
        get
        {
            if (m_Camera == null)
            {
                GameObject go = GameObject.FindGameObjectWithTag("MainCamera");
                if (go != null)
                    m_Camera = go.transform;
            }

            if (m_Camera != null)
                return m_Camera.position;

            return Vector3.zero;
        }
    }

    /// <summary>
    /// Yaw in degrees, in [0, 360) from eulerAngles; 0 when no camera is found.
    /// </summary>
    float cameraYRotation
    { 
        get
        {
            if (m_Camera == null)
            {
                GameObject go = GameObject.FindGameObjectWithTag("MainCamera");
                if (go != null)
                    m_Camera = go.transform;
            }

            if (m_Camera != null)
                return m_Camera.eulerAngles.y;

            return 0;
        }
    }

    /// <summary>
    /// The Vector3.forward fallback is horizontal, so the motion weight in Update stays at its full
    /// value of 1.
    /// </summary>
    Vector3 cameraForward
    { 
        get
        {
            if (m_Camera == null)
            {
                GameObject go = GameObject.FindGameObjectWithTag("MainCamera");
                if (go != null)
                    m_Camera = go.transform;
            }

            if (m_Camera != null)
                return m_Camera.forward;
            else
                return Vector3.forward;
        }
    }

    float cameraY
    { 
        get
        {
            if (m_Camera == null)
            {
                GameObject go = GameObject.FindGameObjectWithTag("MainCamera");
                if (go != null)
                    m_Camera = go.transform;
            }

            if (m_Camera != null)
                return m_Camera.position.y;

            return 0;
        }
    }

    void Update()
    {
        if (Singleton<SimulationManager>.exists)
            m_TimeToNextStrike -= Singleton<SimulationManager>.instance.m_simulationTimeDelta;

        // DeltaAngle gives the shortest signed turn, so going from 350 to 10 adds +20, not -340.
        // The weight drops to 0 looking straight up or down; for example, a forward vector with y
        // = -0.6 gives 0.4, so a 20 degree turn adds 8.
        m_CameraMotionOffset += Mathf.DeltaAngle(m_LastCameraY, cameraYRotation) * (1.0f - Mathf.Abs(Vector3.Dot(cameraForward, Vector3.up)));
        // Stored after the delta so the next frame measures only its own turn.
        m_LastCameraY = cameraYRotation;

        if (Singleton<WeatherManager>.exists)
            m_RainControl = Singleton<WeatherManager>.instance.m_currentRain;

        if (m_RainControl > 0)
        {
            // Ties the strike animation's playback speed to the simulation speed.
            if (Singleton<SimulationManager>.exists && lightningStrike != null)
                lightningStrike.speed = Singleton<SimulationManager>.instance.m_simulationTimeSpeed;

            if (m_IsWinter == false && lightningStrike != null && m_TimeToNextStrike <= 0 && m_RainControl > m_LightningTreshold)
            {
                // The timer is reset before striking, so the next strike waits a fresh random
                // interval.
                m_TimeToNextStrike = Random.Range(m_LightningMinMaxIntervals.x, m_LightningMinMaxIntervals.y);

                // The strike is placed at height 2048 above a random point in the square, then
                // turned to face the origin.
                Vector3 strikePosition = new Vector3(Random.Range(-kTerrainRange, kTerrainRange), 2048, Random.Range(-kTerrainRange, kTerrainRange));
                lightningStrike.transform.position = strikePosition;
                lightningStrike.transform.LookAt(Vector3.zero);
                // Layer 0 and normalized time 0 restart the Strike state from its beginning, even
                // mid-play.
                lightningStrike.Play("Strike", 0, 0);

                if (m_ThunderSound != null)
                    StartCoroutine(PlayThunderSound(strikePosition));
            }
            
            // Accumulated yaw is scaled by 0.005 and height by 0.05; for example, 200 degrees
            // gives 1.0 and a camera at y = 1000 gives 50.
            m_RainMaterial.SetVector(ID_CameraMotionOffset, new Vector4(m_CameraMotionOffset * 0.005f, cameraY * 0.05f, 0, 0));
            // Lerp clamps rain to [0, 1]; for example, rain 0.5 with the default maximum 0.6 gives
            // 0.3.
            m_RainMaterial.SetFloat(ID_RainIntensity, Mathf.Lerp(0, m_MaxRainIntensity, m_RainControl));

            Graphics.DrawMesh(m_RainSpindleMesh, Vector3.zero, Quaternion.identity, m_RainMaterial, m_RainLayer);
        }
    }

    /// <summary>
    /// Waits a random 0.1 to 3 seconds of scaled time, then reads the camera as it is at that
    /// moment.
    /// </summary>
    IEnumerator PlayThunderSound(Vector3 strikePosition)
    {
        yield return new WaitForSeconds(Random.Range(0.1f, 3.0f));

        // The sound is placed 50 units from the camera toward the strike, so it comes from the
        // strike's direction at a close, audible distance.
        Vector3 pos = m_Camera.transform.position + 50.0f * (strikePosition - m_Camera.position).normalized;
        Singleton<AudioManager>.instance.AddEvent(Singleton<AudioManager>.instance.AmbientGroup, m_ThunderSound, pos, Vector3.zero, 200.0f, 1.0f, 1.0f);
    }

    /// <summary>
    /// Draws the strike square in red at y = 0 as an editor gizmo.
    /// </summary>
    void OnDrawGizmos()
    {
        Gizmos.color = Color.red;
        Gizmos.DrawLine(new Vector3(-kTerrainRange, 0, -kTerrainRange), new Vector3(-kTerrainRange, 0, kTerrainRange));
        Gizmos.DrawLine(new Vector3(-kTerrainRange, 0, kTerrainRange), new Vector3(kTerrainRange, 0, kTerrainRange));
        Gizmos.DrawLine(new Vector3(kTerrainRange, 0, kTerrainRange), new Vector3(kTerrainRange, 0, -kTerrainRange));
        Gizmos.DrawLine(new Vector3(kTerrainRange, 0, -kTerrainRange), new Vector3(-kTerrainRange, 0, -kTerrainRange));
    }
}
