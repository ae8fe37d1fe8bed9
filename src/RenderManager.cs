/*
 * Culls and draws a 45 by 45 grid of render groups, nested in a 9 by 9 grid of mega groups, and
 * hands out per-object instance slots to holders. Each LateUpdate rebuilds the frustum data in
 * CameraInfo and refreshes the shared object color map. It then brackets the drawing of visible
 * groups and their mega groups between every registered renderable manager's BeginRendering and
 * EndRendering. Mesh rebuilds are requested by setting bits that SimulationStepImpl consumes.
 * During loading, UpdateData queues one refresh action per group and waits on a lock-protected
 * counter whenever it is more than 128 groups ahead, and LateUpdateData waits until every queued
 * refresh has reported. Instance slots live in a growable ring array where each holder owns a
 * linked chain of slots, which can be reclaimed once unused for more than a frame.
 */
using System.Collections;
using System.Threading;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Math;
using ColossalFramework.IO;

public class RenderManager : SimulationManagerBase<RenderManager, RenderProperties>, ISimulationManager, IRenderableManager
{
    /// <summary>
    /// One slot in the instance ring. A holder's chain starts at the slot named in m_indices, whose
    /// m_instanceCount is the chain length. Following slots hold -1 there and are reached through
    /// m_nextInstance, with 65535 ending the chain. A count of 0 marks a released slot, and
    /// m_lastUse holds the frame in which the slot was last required.
    /// </summary>
    public struct Instance
    {
        public Vector3 m_position;
        public Quaternion m_rotation;
        public RenderInstanceData m_extraData;
        public Texture m_dataTexture0;
        public Texture m_dataTexture1;
        public InstanceManager.NameData m_nameData;
        public Matrix4x4 m_dataMatrix0;
        public Matrix4x4 m_dataMatrix1;
        public Matrix4x4 m_dataMatrix2;
        public Vector4 m_dataVector0;
        public Vector4 m_dataVector1;
        public Vector4 m_dataVector2;
        public Vector4 m_dataVector3;
        public Color m_dataColor0;
        public float m_dataFloat0;
        public int m_dataInt0;
        public int m_instanceCount;
        public uint m_lastUse;
        public uint m_holder;
        public ushort m_nextInstance;
        /// <summary>
        /// Set when RequireInstance assigns the slot or UpdateInstance flags its holder; assignment
        /// also clears m_initialized.
        /// </summary>
        public bool m_dirty;
        public bool m_initialized;
    }

    /// <summary>
    /// Snapshot of the main camera for the current frame, filled by UpdateCameraInfo: six frustum
    /// planes, four corner ray directions, a box around the frustum, a box around the near end, and
    /// the offset along the main light used to stretch culling tests for shadows.
    /// </summary>
    public class CameraInfo
    {
        public Camera m_camera;
        public int m_layerMask;
        public Quaternion m_rotation;
        public Quaternion m_shadowRotation; 
        public Vector3 m_position;
        public Vector3 m_right;
        public Vector3 m_up;
        public Vector3 m_forward;
        public Vector3 m_shadowOffset;
        public float m_near;
        public float m_far;
        public float m_height;
        public Bounds m_bounds;
        public Bounds m_nearBounds;
        public Plane m_planeA;
        public Plane m_planeB;
        public Plane m_planeC;
        public Plane m_planeD;
        public Plane m_planeE;
        public Plane m_planeF;
        public Vector3 m_directionA;
        public Vector3 m_directionB;
        public Vector3 m_directionC;
        public Vector3 m_directionD;

        /// <summary>
        /// Stretches the box along m_shadowOffset, so a box just outside the view whose shadow
        /// reaches into it still passes. The cheap axis-aligned test against m_bounds rejects most
        /// boxes before the six-plane frustum test. Example: an offset of (0, -50, 20) lowers min.y
        /// by 50 and raises max.z by 20.
        /// </summary>
        public bool Intersect(Bounds bounds)
        {
            Vector3 min = bounds.min;
            Vector3 max = bounds.max;

            if (m_shadowOffset.x > 0f)
            {
                max.x += m_shadowOffset.x;
            }
            else
            {
                min.x += m_shadowOffset.x;
            }
            if (m_shadowOffset.y > 0f)
            {
                max.y += m_shadowOffset.y;
            }
            else
            {
                min.y += m_shadowOffset.y;
            }
            if (m_shadowOffset.z > 0f)
            {
                max.z += m_shadowOffset.z;
            }
            else
            {
                min.z += m_shadowOffset.z;
            }

            Vector3 min2 = m_bounds.min;
            Vector3 max2 = m_bounds.max;

            if (min.x > max2.x || max.x < min2.x || min.y > max2.y || max.y < min2.y || min.z > max2.z || max.z < min2.z)
            {
                return false;
            }

            return MathUtils.InsideFrustum(min, max, m_planeA, m_planeB, m_planeC, m_planeD, m_planeE, m_planeF);
        }

        /// <summary>
        /// Same test as the box overload, applied to the cube that encloses a sphere of the given
        /// radius around point. A radius of 0 tests the point alone, stretched along the shadow
        /// offset.
        /// </summary>
        public bool Intersect(Vector3 point, float radius)
        {
            Vector3 min = new Vector3(point.x - radius, point.y - radius, point.z - radius);
            Vector3 max = new Vector3(point.x + radius, point.y + radius, point.z + radius);

            if (m_shadowOffset.x > 0f)
            {
                max.x += m_shadowOffset.x;
            }
            else
            {
                min.x += m_shadowOffset.x;
            }
            if (m_shadowOffset.y > 0f)
            {
                max.y += m_shadowOffset.y;
            }
            else
            {
                min.y += m_shadowOffset.y;
            }
            if (m_shadowOffset.z > 0f)
            {
                max.z += m_shadowOffset.z;
            }
            else
            {
                min.z += m_shadowOffset.z;
            }

            Vector3 min2 = m_bounds.min;
            Vector3 max2 = m_bounds.max;

            if (min.x > max2.x || max.x < min2.x || min.y > max2.y || max.y < min2.y || min.z > max2.z || max.z < min2.z)
            {
                return false;
            }

            return MathUtils.InsideFrustum(min, max, m_planeA, m_planeB, m_planeC, m_planeD, m_planeE, m_planeF);
        }

        /// <summary>
        /// Tests the point against a sphere of radius 0.55 × maxDistance whose centre lies 0.45 ×
        /// maxDistance ahead of the camera (0.3025 is 0.55 squared). The range therefore reaches
        /// maxDistance straight ahead but only 0.1 × maxDistance behind. Example: maxDistance 100
        /// puts the centre 45 ahead with radius 55. A point 90 ahead is 45 from the centre and
        /// passes, and a point 20 behind is 65 away and fails.
        /// </summary>
        public bool CheckRenderDistance(Vector3 point, float maxDistance)
        {
            Vector3 vector = point - m_position - m_forward * (maxDistance * 0.45f);
            return Vector3.SqrMagnitude(vector) < maxDistance * maxDistance * 0.3025f;
        }
    }

    /// <summary>
    /// The group grid spans 45 × 384 = 17280 units per side, centred on the origin. Each mega group
    /// covers 5 × 5 groups (1920 = 5 × 384), which gives the 9 × 9 mega grid.
    /// </summary>
    public const float GROUP_CELL_SIZE = 384f;
    public const int GROUP_RESOLUTION = 45;
    public const float MEGA_GROUP_CELL_SIZE = 1920f;
    public const int MEGA_GROUP_RESOLUTION = 9;
    /// <summary>
    /// Length of m_indices, so holder ids run from 0 to 118783. The object color map must also
    /// address this many texels.
    /// </summary>
    public const int MAX_INSTANCE_HOLDERS = 118784;

    /// <summary>
    /// Width comes from the square root of the holder count and height from the holders per row,
    /// each passed through FixedMath.GEqualPowerOf2. Holder h is then placed at column h mod width
    /// and row h div width, as GetColorLocation computes.
    /// </summary>
    public static int OBJECT_COLORMAP_WIDTH = FixedMath.GEqualPowerOf2(FixedMath.Sqrt(MAX_INSTANCE_HOLDERS));
    public static int OBJECT_COLORMAP_HEIGHT = FixedMath.GEqualPowerOf2(MAX_INSTANCE_HOLDERS / OBJECT_COLORMAP_WIDTH);
    /// <summary>
    /// Centre of texel (0, 0) with z = 0, whereas GetColorLocation returns z = 1 for a real holder.
    /// </summary>
    public static Vector4 DefaultColorLocation = new Vector4(0.5f / OBJECT_COLORMAP_WIDTH, 0.5f / OBJECT_COLORMAP_HEIGHT, 0f, 0f);

    /// <summary>
    /// Static, so it is shared across the whole process. It is filled by RegisterRenderableManager,
    /// and LateUpdate and the Managers_ methods call its entries in registration order.
    /// </summary>
    private static FastList<IRenderableManager> m_renderables = new FastList<IRenderableManager>();
    /// <summary>
    /// Both factors start at 1 and are only recomputed when LevelOfDetail is assigned, whichever
    /// level the default setting holds.
    /// </summary>
    private static int m_levelOfDetail = DefaultSettings.levelOfDetail;
    private static float m_levelOfDetailFactor = 1f;
    private static float m_levelOfDetailFactor2 = 1f;

    /// <summary>
    /// One bit per group index marks a pending mesh rebuild; 32 words × 64 bits = 2048 bits cover
    /// the 2025 groups. m_groupsUpdated1 tells SimulationStepImpl whether any bit may be set.
    /// </summary>
    [System.NonSerialized]
    public ulong[] m_updatedGroups1;
    [System.NonSerialized]
    public bool m_groupsUpdated1;
    /// <summary>
    /// Ring of instance slots; it starts at 2048 entries and ResizeInstanceBuffer doubles it up to
    /// 32768.
    /// </summary>
    [System.NonSerialized]
    public Instance[] m_instances;
    /// <summary>
    /// Maps a holder id to the first slot of its chain in m_instances, or to 65535 when the holder
    /// owns none.
    /// </summary>
    [System.NonSerialized]
    public ushort[] m_indices;
    /// <summary>
    /// Groups are created on first update and indexed z × 45 + x; null cells hold no content and
    /// every loop skips them.
    /// </summary>
    [System.NonSerialized]
    public RenderGroup[] m_groups;
    /// <summary>
    /// Mega groups are created on first update and indexed z × 9 + x.
    /// </summary>
    [System.NonSerialized]
    public MegaRenderGroup[] m_megaGroups;
    /// <summary>
    /// Rebuilt in each LateUpdate with the groups whose own Render check passed this frame.
    /// </summary>
    [System.NonSerialized]
    public FastList<RenderGroup> m_renderedGroups;
    [System.NonSerialized]
    public FastList<RenderGroup.MeshLayer> m_overlayGroupLayers;
    [System.NonSerialized]
    public FastList<MegaRenderGroup.MeshLayer> m_overlayMegaLayers;
    [System.NonSerialized]
    public Material[] m_groupLayerMaterials;
    /// <summary>
    /// Set once the ring is full and cannot grow. It makes later requests from holders without a
    /// chain fail at once in the same frame, and LateUpdate clears it at the start of each frame.
    /// </summary>
    [System.NonSerialized]
    public bool m_outOfInstances;
    [System.NonSerialized]
    public Texture2D m_objectColorMap;
    [System.NonSerialized]
    public UnityEngine.Rendering.CommandBuffer m_overlayBuffer;

    /// <summary>
    /// Frame stamp compared with Instance.m_lastUse. It starts at 2 so that slots with m_lastUse 0
    /// pass the reuse test, since 0 + 1 &gt;= 2 is false.
    /// </summary>
    private uint m_currentFrame;
    /// <summary>
    /// Position where the search for a reusable slot resumes; it wraps to 0 at the end of the ring.
    /// </summary>
    private uint m_currentInstance;
    /// <summary>
    /// m_lastUpdatedGroup holds the last group whose queued refresh finished, and
    /// m_requiredUpdatedGroup holds the last group queued. UpdateData and LateUpdateData compare
    /// the two under m_updateLock, and UpdateRenderGroup advances the first.
    /// </summary>
    private volatile int m_lastUpdatedGroup;
    private volatile int m_requiredUpdatedGroup;
    private object m_updateLock;

    /// <summary>
    /// Minimum aspect ratio the culling frustum must cover. UpdateCameraInfo widens the frustum
    /// when this exceeds the viewport's own aspect.
    /// </summary>
    private float m_requiredAspect;
    private float m_cameraHeight;
    private float m_shadowDistance;
    private Camera m_mainCamera;
    private Camera m_undergroundCamera;
    private CameraInfo m_cameraInfo;
    private LightSystem m_lightSystem;
    private Light m_mainLight;
    private OverlayEffect m_overlay;

    public OverlayEffect OverlayEffect
    {
        get
        {
            return m_overlay;
        }
    }

    public CameraInfo CurrentCameraInfo
    {
        get
        {
            return m_cameraInfo;
        }
    }

    public LightSystem lightSystem
    {
        get
        {
            return m_lightSystem;
        }
    }

    public float RequiredAspect
    {
        get { return m_requiredAspect; }
        set { m_requiredAspect = value; }
    }

    public float CameraHeight
    {
        get { return m_cameraHeight; }
        set { m_cameraHeight = value; }
    }

    public float ShadowDistance
    {
        get { return m_shadowDistance; }
        set { m_shadowDistance = value; }
    }

    public Light MainLight
    {
        get { return m_mainLight; }
        set { m_mainLight = value; }
    }

    /// <summary>
    /// Levels 0 to 3 are handled; any other value is stored but leaves both factors unchanged.
    /// m_levelOfDetailFactor steps by √2 per level (0.5, 0.707, 1, 1.414), and
    /// m_levelOfDetailFactor2 steps by the cube root of 4 (1, 1.587, 2.52, 4). Prefabs are
    /// refreshed only once the manager singleton exists.
    /// </summary>
    public static int LevelOfDetail
    {
        get
        {
            return m_levelOfDetail;
        }
        set
        {
            m_levelOfDetail = value;
            switch (m_levelOfDetail)
            {
                case 0:
                    m_levelOfDetailFactor = 0.5f;
                    break;
                case 1:
                    m_levelOfDetailFactor = 0.70710677f;
                    break;
                case 2:
                    m_levelOfDetailFactor = 1f;
                    break;
                case 3:
                    m_levelOfDetailFactor = 1.4142135f;
                    break;
            }
            switch (m_levelOfDetail)
            {
                case 0:
                    m_levelOfDetailFactor2 = 1f;
                    break;
                case 1:
                    m_levelOfDetailFactor2 = 1.587401f;
                    break;
                case 2:
                    m_levelOfDetailFactor2 = 2.5198421f;
                    break;
                case 3:
                    m_levelOfDetailFactor2 = 4f;
                    break;
            }
            if (Singleton<RenderManager>.exists)
            {
                Singleton<RenderManager>.instance.RefreshLevelOfDetail();
            }
        }
    }

    public static float LevelOfDetailFactor
    {
        get
        {
            return m_levelOfDetailFactor;
        }
    }

    public static float LevelOfDetailFactor2
    {
        get
        {
            return m_levelOfDetailFactor2;
        }
    }

    /// <summary>
    /// Sizes every table and fills every link and holder index with the 65535 sentinel, so no
    /// holder owns a slot at start. The color map uses point filtering so each holder's texel is
    /// read without blending into its neighbours, and it is bound for all shaders as
    /// _ObjectColorMap.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        m_instances = new Instance[2048];
        m_indices = new ushort[MAX_INSTANCE_HOLDERS];
        m_groups = new RenderGroup[2025];
        m_megaGroups = new MegaRenderGroup[81];
        m_renderedGroups = new FastList<RenderGroup>();
        m_cameraInfo = new CameraInfo();
        m_groupLayerMaterials = new Material[32];
        m_updatedGroups1 = new ulong[32];

        for (int i = 0; i < m_instances.Length; i++)
        {
            m_instances[i].m_nextInstance = 65535;
        }
        for (int j = 0; j < MAX_INSTANCE_HOLDERS; j++)
        {
            m_indices[j] = 65535;
        }
        m_currentFrame = 2u;
        m_updateLock = new object();

        m_objectColorMap = new Texture2D(OBJECT_COLORMAP_WIDTH, OBJECT_COLORMAP_HEIGHT, TextureFormat.ARGB32, false, false);
        m_objectColorMap.filterMode = FilterMode.Point;
        Shader.SetGlobalTexture("_ObjectColorMap", m_objectColorMap);

        m_lightSystem = gameObject.AddComponent<LightSystem>();

        m_overlayBuffer = new UnityEngine.Rendering.CommandBuffer();
        m_overlayBuffer.name = "Batched overlay";
    }

    /// <summary>
    /// Destroys the materials and the color map texture this manager created and releases every
    /// group and mega group before dropping both arrays.
    /// </summary>
    private void OnDestroy()
    {
        if (m_groupLayerMaterials != null)
        {
            for (int i = 0; i < m_groupLayerMaterials.Length; i++)
            {
                if (m_groupLayerMaterials[i] != null)
                {
                    Object.Destroy(m_groupLayerMaterials[i]);
                }
            }
        }
        if (m_objectColorMap != null)
        {
            Object.Destroy(m_objectColorMap);
            m_objectColorMap = null;
        }
        if (m_groups != null)
        {
            for (int j = 0; j < m_groups.Length; j++)
            {
                RenderGroup renderGroup = m_groups[j];
                if (renderGroup != null)
                {
                    renderGroup.ReleaseGroup();
                }
            }
            m_groups = null;
        }
        if (m_megaGroups != null)
        {
            for (int k = 0; k < m_megaGroups.Length; k++)
            {
                MegaRenderGroup megaRenderGroup = m_megaGroups[k];
                if (megaRenderGroup != null)
                {
                    megaRenderGroup.ReleaseGroup();
                }
            }
            m_megaGroups = null;
        }
    }

    /// <summary>
    /// Skipped while loading. Otherwise every loaded prefab of the six kinds recomputes its detail
    /// settings from the new factors.
    /// </summary>
    private void RefreshLevelOfDetail()
    {
        if (!Singleton<LoadingManager>.instance.m_currentlyLoading)
        {
            RefreshLevelOfDetail<BuildingInfo>();
            RefreshLevelOfDetail<NetInfo>();
            RefreshLevelOfDetail<PropInfo>();
            RefreshLevelOfDetail<TreeInfo>();
            RefreshLevelOfDetail<VehicleInfo>();
            RefreshLevelOfDetail<CitizenInfo>();
        }
    }

    private void RefreshLevelOfDetail<T>() where T : PrefabInfo
    {
        uint loadedCount = (uint)PrefabCollection<T>.LoadedCount();
        for (uint index = 0u; index < loadedCount; index += 1u)
        {
            T loaded = PrefabCollection<T>.GetLoaded(index);
            if (!(loaded == null))
            {
                loaded.RefreshLevelOfDetail();
            }
        }
    }

    /// <summary>
    /// Null is ignored, but duplicates are not checked, so a manager registered twice is called
    /// twice in every pass.
    /// </summary>
    public static void RegisterRenderableManager(IRenderableManager manager)
    {
        if (manager != null)
        {
            m_renderables.Add(manager);
        }
    }

    /// <summary>
    /// Returns the internal buffer itself, whose length may exceed count. Callers must read only
    /// the first count entries.
    /// </summary>
    public static void GetManagers(out IRenderableManager[] managers, out int count)
    {
        if (m_renderables != null)
        {
            managers = m_renderables.m_buffer;
            count = m_renderables.m_size;
        }
        else
        {
            managers = null;
            count = 0;
        }
    }

    /// <summary>
    /// Builds one material per shader slot, reusing an existing material by swapping its shader,
    /// and destroys the material of any slot that has no shader. Cameras are found by tag, so if
    /// the MainCamera or UndergroundView object is missing, the earlier reference stays in place.
    /// The light system is then set up with the main camera.
    /// </summary>
    public override void InitializeProperties(RenderProperties properties)
    {
        base.InitializeProperties(properties);
        for (int i = 0; i < properties.m_groupLayerShaders.Length; i++)
        {
            if (properties.m_groupLayerShaders[i] != null)
            {
                if (m_groupLayerMaterials[i] == null)
                {
                    m_groupLayerMaterials[i] = new Material(properties.m_groupLayerShaders[i]);
                }
                else
                {
                    m_groupLayerMaterials[i].shader = properties.m_groupLayerShaders[i];
                }
            }
            else
            {
                Object.Destroy(m_groupLayerMaterials[i]);
                m_groupLayerMaterials[i] = null;
            }
        }
        GameObject gameObject = GameObject.FindGameObjectWithTag("MainCamera");
        if (gameObject != null)
        {
            m_overlay = gameObject.GetComponent<OverlayEffect>();
            m_mainCamera = gameObject.GetComponent<Camera>();
        }
        gameObject = GameObject.FindGameObjectWithTag("UndergroundView");
        if (gameObject != null)
        {
            m_undergroundCamera = gameObject.GetComponent<Camera>();
        }

        m_lightSystem.InitializeProperties(properties, m_mainCamera);
    }

    /// <summary>
    /// Tears down only when the properties being destroyed are the active ones. It drops the
    /// texture and name references held in instance slots, plus the cached cameras, overlay and
    /// light. The base call runs in every case.
    /// </summary>
    public override void DestroyProperties(RenderProperties properties)
    {
        if (m_properties == properties)
        {
            m_lightSystem.DestroyProperties(properties, m_mainCamera);
            for (int i = 0; i < m_instances.Length; i++)
            {
                m_instances[i].m_dataTexture0 = null;
                m_instances[i].m_dataTexture1 = null;
                m_instances[i].m_nameData = null;
            }
            m_overlay = null;
            m_mainCamera = null;
            m_undergroundCamera = null;
            m_mainLight = null;
        }
        base.DestroyProperties(properties);
    }

    /// <summary>
    /// Loading action queued by UpdateData for one group. It refreshes the group, then under
    /// m_updateLock records the index as finished and wakes any waiter in UpdateData or
    /// LateUpdateData. TryEnter is retried until it succeeds, so the record is never skipped.
    /// </summary>
    IEnumerator UpdateRenderGroup(int index)
    {
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("UpdateRenderGroup");

        m_groups[index].Refresh();

        while (!Monitor.TryEnter(m_updateLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            m_lastUpdatedGroup = index;
            Monitor.PulseAll(m_updateLock);
        }
        finally
        {
            Monitor.Exit(m_updateLock);
        }

        Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();

        yield return 0;
    }

    /// <summary>
    /// Per-frame render pass. The frame counter advances first, so a slot required in the previous
    /// frame sits one frame behind and stays protected from reuse until the frame after. Buffers
    /// and the out-of-instances flag are reset before any renderer runs, and nothing is drawn until
    /// loading has completed.
    /// </summary>
    private void LateUpdate()
    {
        m_currentFrame += 1u;
        m_outOfInstances = false;
        PrefabPool.m_canCreateInstances = 1;
        m_lightSystem.m_lightBuffer.Clear();
        m_overlayBuffer.Clear();

        Singleton<InfoManager>.instance.UpdateInfoMode();

        if (Singleton<LoadingManager>.instance.m_loadingComplete)
        {
            UpdateCameraInfo();
            UpdateColorMap();

            for (int i = 0; i < m_renderables.m_size; i++)
            {
                m_renderables.m_buffer[i].BeginRendering(m_cameraInfo);
            }

            // Stretches the camera box against the shadow offset in x and z, so groups outside the
            // view whose shadows fall into it are still visited.
            Vector3 min = m_cameraInfo.m_bounds.min;
            Vector3 max = m_cameraInfo.m_bounds.max;
            if (m_cameraInfo.m_shadowOffset.x < 0f)
            {
                max.x -= m_cameraInfo.m_shadowOffset.x;
            }
            else
            {
                min.x -= m_cameraInfo.m_shadowOffset.x;
            }
            if (m_cameraInfo.m_shadowOffset.z < 0f)
            {
                max.z -= m_cameraInfo.m_shadowOffset.z;
            }
            else
            {
                min.z -= m_cameraInfo.m_shadowOffset.z;
            }
            // Converts the box to group cells with a 128-unit margin, shifting by half the grid so
            // that world 0 falls at cell 22.5, then clamps to 0..44. Example: min.x = -1000 gives
            // -1128 / 384 + 22.5 = 19.56, which is cell 19.
            int minX = Mathf.Max((int)((min.x - 128f) / GROUP_CELL_SIZE + GROUP_RESOLUTION * 0.5f), 0);
            int minZ = Mathf.Max((int)((min.z - 128f) / GROUP_CELL_SIZE + GROUP_RESOLUTION * 0.5f), 0);
            int maxX = Mathf.Min((int)((max.x + 128f) / GROUP_CELL_SIZE + GROUP_RESOLUTION * 0.5f), (GROUP_RESOLUTION - 1));
            int maxZ = Mathf.Min((int)((max.z + 128f) / GROUP_CELL_SIZE + GROUP_RESOLUTION * 0.5f), (GROUP_RESOLUTION - 1));

            // The mega bounds start inverted, so the mega loop below does nothing when no group
            // renders.
            int megaSize = 5;
            int megaMinX = 10000;
            int megaMinZ = 10000;
            int megaMaxX = -10000;
            int megaMaxZ = -10000;

            m_renderedGroups.Clear();

            // RenderGroup.Render decides for each group whether it is drawn, and each visible
            // group folds its layers into its mega group. m_layersRendered2 collects layers that
            // at least two visible groups in the same mega group share. Example: group A with
            // layers 011 sets layers1 to 011. Group B with 110 then adds 011 & 110 = 010 to
            // layers2, and layers1 becomes 111.
            for (int i = minZ; i <= maxZ; i++)
            {
                for (int j = minX; j <= maxX; j++)
                {
                    int groupIndex = i * GROUP_RESOLUTION + j;
                    RenderGroup renderGroup = m_groups[groupIndex];
                    if (renderGroup != null && renderGroup.Render(m_cameraInfo))
                    {
                        m_renderedGroups.Add(renderGroup);

                        int megaX = j / megaSize;
                        int megaZ = i / megaSize;
                        int megaIndex = megaZ * MEGA_GROUP_RESOLUTION + megaX;

                        MegaRenderGroup megaRenderGroup = m_megaGroups[megaIndex];
                        if (megaRenderGroup != null)
                        {
                            megaRenderGroup.m_layersRendered2 |= megaRenderGroup.m_layersRendered1 & renderGroup.m_layersRendered;
                            megaRenderGroup.m_layersRendered1 |= renderGroup.m_layersRendered;
                            megaRenderGroup.m_instanceMask |= renderGroup.m_instanceMask;
                            megaMinX = Mathf.Min(megaMinX, megaX);
                            megaMinZ = Mathf.Min(megaMinZ, megaZ);
                            megaMaxX = Mathf.Max(megaMaxX, megaX);
                            megaMaxZ = Mathf.Max(megaMaxZ, megaZ);
                        }
                    }
                }
            }

            // Only the rectangle of mega cells touched by visible groups is rendered.
            for (int k = megaMinZ; k <= megaMaxZ; k++)
            {
                for (int l = megaMinX; l <= megaMaxX; l++)
                {
                    int megaIndex = k * MEGA_GROUP_RESOLUTION + l;
                    MegaRenderGroup megaRenderGroup = m_megaGroups[megaIndex];
                    if (megaRenderGroup != null)
                    {
                        megaRenderGroup.Render();
                    }
                }
            }

            // Second pass for each visible group, using its mega group's m_groupMask; a zero mask
            // skips the call. It runs after every mega group's Render call in this frame.
            for (int m = 0; m < m_renderedGroups.m_size; m++)
            {
                RenderGroup renderGroup = m_renderedGroups.m_buffer[m];
                int megaX = renderGroup.m_x / megaSize;
                int megaZ = renderGroup.m_z / megaSize;
                int megaIndex = megaZ * MEGA_GROUP_RESOLUTION + megaX;
                MegaRenderGroup megaRenderGroup = m_megaGroups[megaIndex];
                if (megaRenderGroup != null && megaRenderGroup.m_groupMask != 0)
                {
                    renderGroup.Render(megaRenderGroup.m_groupMask);
                }
            }

            // Every renderable's EndRendering runs after all group drawing, and then the light
            // system finishes with the same camera data.
            for (int n = 0; n < m_renderables.m_size; n++)
            {
                m_renderables.m_buffer[n].EndRendering(m_cameraInfo);
            }

            m_lightSystem.EndRendering(m_cameraInfo);
        }
    }

    /// <summary>
    /// Fills the frame's CameraInfo from the main camera. Corner rays are forward ± up ± right: up
    /// is scaled by tan(half FOV), and right by that value times the larger of the viewport aspect
    /// and m_requiredAspect, so at distance 1 the rays hit the corners of the view rectangle.
    /// 0.0174532924 converts degrees to radians. Each side plane passes through a far corner, the
    /// matching near corner and the next far corner. Plane E is the near plane and plane F the far
    /// plane.
    /// </summary>
    public void UpdateCameraInfo()
    {
        m_cameraInfo.m_camera = m_mainCamera;
        Transform transform = m_mainCamera.transform;

        float halfFieldOfView = m_mainCamera.fieldOfView * 0.5f;
        float aspect = (float)m_mainCamera.pixelWidth / (float)m_mainCamera.pixelHeight;
        float maxAspect = Mathf.Max(m_requiredAspect, aspect);

        m_cameraInfo.m_near = m_mainCamera.nearClipPlane;
        m_cameraInfo.m_far = m_mainCamera.farClipPlane;
        m_cameraInfo.m_height = m_cameraHeight;
        // The mask merges both cameras' culling masks, so a layer visible to either camera counts.
        m_cameraInfo.m_layerMask = m_mainCamera.cullingMask | m_undergroundCamera.cullingMask;
        m_cameraInfo.m_rotation = transform.rotation;
        m_cameraInfo.m_position = transform.position;
        m_cameraInfo.m_forward = transform.forward;
        m_cameraInfo.m_right = transform.right;
        m_cameraInfo.m_up = transform.up;

        Vector3 forward = m_cameraInfo.m_forward;
        Vector3 right = m_cameraInfo.m_right * (Mathf.Tan(halfFieldOfView * 0.0174532924f) * maxAspect);
        // Unlike right, viewportRight uses only the real aspect; the shaders and the simulation
        // view get this narrower width.
        Vector3 viewportRight = m_cameraInfo.m_right * (Mathf.Tan(halfFieldOfView * 0.0174532924f) * aspect);
        Vector3 up = m_cameraInfo.m_up * Mathf.Tan(halfFieldOfView * 0.0174532924f);

        m_cameraInfo.m_directionA = forward + up - right;
        m_cameraInfo.m_directionB = forward + up + right;
        m_cameraInfo.m_directionC = forward - up + right;
        m_cameraInfo.m_directionD = forward - up - right;

        Vector3 nearA = m_cameraInfo.m_position + m_cameraInfo.m_directionA * m_cameraInfo.m_near;
        Vector3 nearB = m_cameraInfo.m_position + m_cameraInfo.m_directionB * m_cameraInfo.m_near;
        Vector3 nearC = m_cameraInfo.m_position + m_cameraInfo.m_directionC * m_cameraInfo.m_near;
        Vector3 nearD = m_cameraInfo.m_position + m_cameraInfo.m_directionD * m_cameraInfo.m_near;
        Vector3 farA = m_cameraInfo.m_position + m_cameraInfo.m_directionA * m_cameraInfo.m_far;
        Vector3 farB = m_cameraInfo.m_position + m_cameraInfo.m_directionB * m_cameraInfo.m_far;
        Vector3 farC = m_cameraInfo.m_position + m_cameraInfo.m_directionC * m_cameraInfo.m_far;
        Vector3 farD = m_cameraInfo.m_position + m_cameraInfo.m_directionD * m_cameraInfo.m_far;
        m_cameraInfo.m_planeA = new Plane(farA, nearA, farB);
        m_cameraInfo.m_planeB = new Plane(farB, nearB, farC);
        m_cameraInfo.m_planeC = new Plane(farC, nearC, farD);
        m_cameraInfo.m_planeD = new Plane(farD, nearD, farA);
        m_cameraInfo.m_planeE = new Plane(nearB, nearA, nearC);
        m_cameraInfo.m_planeF = new Plane(farB, farC, farA);

        // m_bounds encloses all eight frustum corners, while m_nearBounds encloses the four near
        // corners plus the camera position.
        Vector3 min = Vector3.Min(Vector3.Min(Vector3.Min(nearA, nearB), Vector3.Min(nearC, nearD)), Vector3.Min(Vector3.Min(farA, farB), Vector3.Min(farC, farD)));
        Vector3 max = Vector3.Max(Vector3.Max(Vector3.Max(nearA, nearB), Vector3.Max(nearC, nearD)), Vector3.Max(Vector3.Max(farA, farB), Vector3.Max(farC, farD)));
        m_cameraInfo.m_bounds.SetMinMax(min, max);

        Vector3 min2 = Vector3.Min(Vector3.Min(Vector3.Min(nearA, nearB), Vector3.Min(nearC, nearD)), m_cameraInfo.m_position);
        Vector3 max2 = Vector3.Max(Vector3.Max(Vector3.Max(nearA, nearB), Vector3.Max(nearC, nearD)), m_cameraInfo.m_position);
        m_cameraInfo.m_nearBounds.SetMinMax(min2, max2);

        // The simulation view always gets the real viewport frustum. When m_requiredAspect is
        // larger, the culling planes are wider, so the planes are rebuilt from viewportRight;
        // otherwise the culling planes are copied. Example: a 16:9 viewport (1.78) with a required
        // aspect of 2.0 takes the rebuild branch.
        SimulationManager.ViewData view;
        view.m_position = m_cameraInfo.m_position;
        view.m_direction = m_cameraInfo.m_forward;

        if (m_requiredAspect > aspect)
        {
            Vector3 viewDirectionA = forward + up - viewportRight;
            Vector3 viewDirectionB = forward + up + viewportRight;
            Vector3 viewDirectionC = forward - up + viewportRight;
            Vector3 viewDirectionD = forward - up - viewportRight;
            Vector3 viewNearA = m_cameraInfo.m_position + viewDirectionA * m_cameraInfo.m_near;
            Vector3 viewNearB = m_cameraInfo.m_position + viewDirectionB * m_cameraInfo.m_near;
            Vector3 viewNearC = m_cameraInfo.m_position + viewDirectionC * m_cameraInfo.m_near;
            Vector3 viewNearD = m_cameraInfo.m_position + viewDirectionD * m_cameraInfo.m_near;
            Vector3 viewFarA = m_cameraInfo.m_position + viewDirectionA * m_cameraInfo.m_far;
            Vector3 viewFarB = m_cameraInfo.m_position + viewDirectionB * m_cameraInfo.m_far;
            Vector3 viewFarC = m_cameraInfo.m_position + viewDirectionC * m_cameraInfo.m_far;
            Vector3 viewFarD = m_cameraInfo.m_position + viewDirectionD * m_cameraInfo.m_far;

            view.m_planeA = new Plane(viewFarA, viewNearA, viewFarB);
            view.m_planeB = new Plane(viewFarB, viewNearB, viewFarC);
            view.m_planeC = new Plane(viewFarC, viewNearC, viewFarD);
            view.m_planeD = new Plane(viewFarD, viewNearD, viewFarA);
            view.m_planeE = new Plane(viewNearB, viewNearA, viewNearC);
            view.m_planeF = new Plane(viewFarB, viewFarC, viewFarA);
        }
        else
        {
            view.m_planeA = m_cameraInfo.m_planeA;
            view.m_planeB = m_cameraInfo.m_planeB;
            view.m_planeC = m_cameraInfo.m_planeC;
            view.m_planeD = m_cameraInfo.m_planeD;
            view.m_planeE = m_cameraInfo.m_planeE;
            view.m_planeF = m_cameraInfo.m_planeF;
        }

        Singleton<SimulationManager>.instance.SetView(view);

        // Without a main light, _ShadowForward is straight down, while m_shadowRotation and
        // m_shadowOffset keep whatever values were last stored. The alpha of the ambient color
        // carries the light's shadow strength.
        Vector3 shadowForward = Vector3.down;
        Color ambientColor = RenderSettings.ambientSkyColor.linear;

        if (m_mainLight != null)
        {
            shadowForward = m_mainLight.transform.forward;
            m_cameraInfo.m_shadowRotation = Quaternion.LookRotation(shadowForward);
            m_cameraInfo.m_shadowOffset = shadowForward * m_shadowDistance;
            ambientColor.a = m_mainLight.shadowStrength;
        }

        Shader.SetGlobalVector("_CameraRight", m_cameraInfo.m_right);
        Shader.SetGlobalVector("_CameraUp", m_cameraInfo.m_up);
        Shader.SetGlobalVector("_CameraForward", m_cameraInfo.m_forward);
        Shader.SetGlobalVector("_ViewportRight", viewportRight);
        Shader.SetGlobalVector("_ViewportUp", up);
        Shader.SetGlobalVector("_ViewportForward", forward);
        Shader.SetGlobalVector("_ShadowRight", m_cameraInfo.m_shadowRotation * Vector3.right);
        Shader.SetGlobalVector("_ShadowUp", m_cameraInfo.m_shadowRotation * Vector3.up);
        Shader.SetGlobalVector("_ShadowForward", shadowForward);
        Shader.SetGlobalColor("_AmbientColor", ambientColor);
    }

    /// <summary>
    /// Runs the batched overlay command buffer between every renderable's BeginOverlay and
    /// EndOverlay, all with the same camera data. LateUpdate clears the buffer at the start of each
    /// frame.
    /// </summary>
    public static void Managers_RenderOverlay(CameraInfo cameraInfo)
    {
        for (int i = 0; i < m_renderables.m_size; i++)
        {
            m_renderables.m_buffer[i].BeginOverlay(cameraInfo);
        }
        Graphics.ExecuteCommandBuffer(Singleton<RenderManager>.instance.m_overlayBuffer);
        for (int j = 0; j < m_renderables.m_size; j++)
        {
            m_renderables.m_buffer[j].EndOverlay(cameraInfo);
        }
    }

    /// <summary>
    /// Forwards the underground overlay pass to each registered renderable in registration order.
    /// </summary>
    public static void Managers_UndergroundOverlay(CameraInfo cameraInfo)
    {
        for (int i = 0; i < m_renderables.m_size; i++)
        {
            m_renderables.m_buffer[i].UndergroundOverlay(cameraInfo);
        }
    }

    public static void Managers_CheckReferences()
    {
        for (int i = 0; i < m_renderables.m_size; i++)
        {
            m_renderables.m_buffer[i].CheckReferences();
        }
    }

    public static void Managers_InitRenderData()
    {
        for (int i = 0; i < m_renderables.m_size; i++)
        {
            m_renderables.m_buffer[i].InitRenderData();
        }
    }

    /// <summary>
    /// Both managers are always asked, even after the first reports a change. The texture is
    /// uploaded once, with Apply(false) skipping mipmap regeneration, and only when at least one of
    /// them changed.
    /// </summary>
    private void UpdateColorMap()
    {
        bool update = false;
        if (Singleton<BuildingManager>.instance.UpdateColorMap(m_objectColorMap))
        {
            update = true;
        }
        if (Singleton<NetManager>.instance.UpdateColorMap(m_objectColorMap))
        {
            update = true;
        }
        if (update)
        {
            m_objectColorMap.Apply(false);
        }
    }

    /// <summary>
    /// Returns the first slot of a chain of count slots for holder. An existing chain of the same
    /// length is reused and stamped with the current frame, while one of another length is released
    /// and rebuilt. A holder without a chain fails at once when the ring is already marked full. A
    /// count of 0 ends with true and instanceIndex 65535.
    /// </summary>
    public bool RequireInstance(uint holder, uint count, out uint instanceIndex)
    {
        instanceIndex = m_indices[holder];
        if (instanceIndex != 65535u)
        {
            if (count != m_instances[instanceIndex].m_instanceCount)
            {
                ReleaseInstance(holder);
                instanceIndex = 65535u;
            }
            else
            {
                m_instances[instanceIndex].m_lastUse = m_currentFrame;
                return true;
            }
        }
        else if (m_outOfInstances)
        {
            return false;
        }
        uint previous = 65535u;
        // Builds the chain one slot per pass. Example: for count 3 the slots s1, s2 and s3 are
        // claimed. s1 gets m_instanceCount 3 and goes into m_indices[holder]; s2 and s3 get -1 and
        // are linked s1 → s2 → s3 → 65535.
        while (count != 0u)
        {
            int tries = 0;
            // A slot is taken only if it was not required in this frame or the previous one
            // (m_lastUse + 1 < m_currentFrame) and it is not the tail of another chain; tails are
            // freed only through their head. Example: at frame 10, a slot last used at 9 is
            // skipped and one last used at 8 is taken.
            while (m_instances[m_currentInstance].m_lastUse + 1u >= m_currentFrame || m_instances[m_currentInstance].m_instanceCount == -1)
            {
                tries++;
                // After a full lap with no candidate, the ring is doubled, and the cursor moves on
                // until it reaches the new slots, whose zero stamp and count make them eligible.
                // If the ring cannot grow, any chain already begun for this holder is released and
                // the request fails.
                if (tries == m_instances.Length)
                {
                    if (!ResizeInstanceBuffer())
                    {
                        m_outOfInstances = true;
                        if (instanceIndex != 65535u)
                        {
                            ReleaseInstance(holder);
                            instanceIndex = 65535u;
                        }
                        return false;
                    }
                }
                if (++m_currentInstance == m_instances.Length)
                {
                    m_currentInstance = 0u;
                }
            }
            // Taking a slot evicts the whole chain of whichever holder it last recorded. That
            // holder's m_indices entry becomes 65535, and the holder must call RequireInstance
            // again.
            ReleaseInstance(m_instances[m_currentInstance].m_holder);
            m_instances[m_currentInstance].m_dirty = true;
            m_instances[m_currentInstance].m_initialized = false;
            m_instances[m_currentInstance].m_lastUse = m_currentFrame;
            m_instances[m_currentInstance].m_nextInstance = 65535;
            m_instances[m_currentInstance].m_holder = holder;
            // Only the first slot is entered in m_indices and carries the total count.
            if (previous != 65535u)
            {
                m_instances[m_currentInstance].m_instanceCount = -1;
                m_instances[previous].m_nextInstance = (ushort)m_currentInstance;
            }
            else
            {
                m_instances[m_currentInstance].m_instanceCount = (int)count;
                m_indices[holder] = (ushort)m_currentInstance;
                instanceIndex = m_currentInstance;
            }
            previous = m_currentInstance;
            count -= 1u;
        }
        return true;
    }

    /// <summary>
    /// Growth stops at 32768 slots, so every slot index stays below the 65535 end marker and fits a
    /// ushort. Existing slots keep their positions, so m_indices stays valid. New slots get the end
    /// marker and zero stamps, so they are reusable at once.
    /// </summary>
    private bool ResizeInstanceBuffer()
    {
        if (m_instances.Length >= 32768)
        {
            return false;
        }
        Instance[] array = new Instance[m_instances.Length * 2];
        for (int i = 0; i < m_instances.Length; i++)
        {
            array[i] = m_instances[i];
        }
        for (int j = m_instances.Length; j < array.Length; j++)
        {
            array[j].m_nextInstance = 65535;
        }
        m_instances = array;
        return true;
    }

    /// <summary>
    /// Walks the holder's chain and clears the link, stamp, count and holder of each slot, so every
    /// one is reusable at once. For a holder with no chain, only its entry is rewritten to 65535.
    /// </summary>
    public void ReleaseInstance(uint holder)
    {
        uint index = m_indices[holder];
        m_indices[holder] = 65535;
        while (index != 65535u)
        {
            ushort nextInstance = m_instances[index].m_nextInstance;
            m_instances[index].m_nextInstance = 65535;
            m_instances[index].m_lastUse = 0u;
            m_instances[index].m_instanceCount = 0;
            m_instances[index].m_holder = 0u;
            index = nextInstance;
        }
    }

    /// <summary>
    /// Creates the mega group on first use and marks one layer dirty; x and z are mega-grid cells
    /// in the range 0..8.
    /// </summary>
    public void UpdateMegaGroup(int x, int z, int layer)
    {
        int index = z * MEGA_GROUP_RESOLUTION + x;
        MegaRenderGroup megaRenderGroup = m_megaGroups[index];
        if (megaRenderGroup == null)
        {
            megaRenderGroup = new MegaRenderGroup(x, z);
            m_megaGroups[index] = megaRenderGroup;
        }
        megaRenderGroup.SetLayerDirty(layer);
    }

    /// <summary>
    /// Same as UpdateMegaGroup, but marks a set of layers at once.
    /// </summary>
    public void UpdateMegaGroupLayers(int x, int z, int layers)
    {
        int index = z * MEGA_GROUP_RESOLUTION + x;
        MegaRenderGroup megaRenderGroup = m_megaGroups[index];
        if (megaRenderGroup == null)
        {
            megaRenderGroup = new MegaRenderGroup(x, z);
            m_megaGroups[index] = megaRenderGroup;
        }
        megaRenderGroup.SetLayersDirty(layers);
    }

    /// <summary>
    /// Editor gizmo that outlines each group that rendered any layer and then zeroes its
    /// m_layersRendered, so drawing it also changes that state.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        Gizmos.color = Color.magenta;
        for (int i = 0; i < m_groups.Length; i++)
        {
            RenderGroup renderGroup = m_groups[i];
            if (renderGroup != null)
            {
                if (renderGroup.m_layersRendered != 0)
                {
                    Gizmos.DrawWireCube(renderGroup.m_bounds.center, renderGroup.m_bounds.size);
                }
                renderGroup.m_layersRendered = 0;
            }
        }
    }

    /// <summary>
    /// Flags only the head slot; holders without a chain are ignored.
    /// </summary>
    public void UpdateInstance(uint holder)
    {
        uint index = m_indices[holder];
        if (index != 65535u)
        {
            m_instances[index].m_dirty = true;
        }
    }

    public bool GetInstanceIndex(uint holder, out uint instanceIndex)
    {
        instanceIndex = m_indices[holder];
        return instanceIndex != 65535u;
    }

    /// <summary>
    /// Holder h maps to texel column h mod width and row h div width. Adding 0.5 before dividing
    /// samples the texel centre, which suits the point filtering set in Awake. z = 1 distinguishes
    /// this location from DefaultColorLocation.
    /// </summary>
    public static Vector4 GetColorLocation(uint instanceHolder)
    {
        Vector4 result;
        result.x = ((int)instanceHolder % OBJECT_COLORMAP_WIDTH + 0.5f) / (float)OBJECT_COLORMAP_WIDTH;
        result.y = ((int)instanceHolder / OBJECT_COLORMAP_WIDTH + 0.5f) / (float)OBJECT_COLORMAP_HEIGHT;
        result.z = 1f;
        result.w = 0f;
        return result;
    }

    /// <summary>
    /// Integer texel coordinates for the same mapping, naming the pixel that the Vector4 overload's
    /// UV points at.
    /// </summary>
    public static void GetColorLocation(uint instanceHolder, out int x, out int y)
    {
        x = (int)instanceHolder % OBJECT_COLORMAP_WIDTH;
        y = (int)instanceHolder / OBJECT_COLORMAP_WIDTH;
    }

    /// <summary>
    /// Creates the group on first use, marks the layer dirty and sets the group's bit for
    /// SimulationStepImpl. Example: x = 3 and z = 2 give index 93, which is word 93 &gt;&gt; 6 = 1
    /// and bit 93 &amp; 63 = 29.
    /// </summary>
    public void UpdateGroup(int x, int z, int layer)
    {
        int index = z * GROUP_RESOLUTION + x;
        RenderGroup renderGroup = m_groups[index];
        if (renderGroup == null)
        {
            renderGroup = new RenderGroup(x, z);
            m_groups[index] = renderGroup;
        }
        renderGroup.SetLayerDataDirty(layer);
        int word = index >> 6;
        m_updatedGroups1[word] |= 1uL << (index & 63);
        m_groupsUpdated1 = true;
    }

    /// <summary>
    /// Marks one layer on every existing group, passing false as the second argument, and queues
    /// all of them for rebuild; null cells are not created.
    /// </summary>
    public void UpdateGroups(int layer)
    {
        for (int i = 0; i < m_groups.Length; i++)
        {
            if (m_groups[i] != null)
            {
                m_groups[i].SetLayerDataDirty(layer, false);
                int word = i >> 6;
                m_updatedGroups1[word] |= 1uL << (i & 63);
            }
        }
        m_groupsUpdated1 = true;
    }

    /// <summary>
    /// Consumes the bitset. Each word is cleared before its bits are scanned, and bit j of word i
    /// rebuilds group i × 64 + j. The flag is cleared first, so a later UpdateGroup sets it again
    /// for the next step.
    /// </summary>
    protected override void SimulationStepImpl(int subStep)
    {
        if (m_groupsUpdated1)
        {
            m_groupsUpdated1 = false;
            int wordCount = m_updatedGroups1.Length;
            for (int i = 0; i < wordCount; i++)
            {
                ulong mask = m_updatedGroups1[i];
                m_updatedGroups1[i] = 0uL;
                if (mask != 0uL)
                {
                    for (int j = 0; j < 64; j++)
                    {
                        if ((mask & 1uL << (j & 63)) != 0uL)
                        {
                            int groupIndex = i << 6 | j;
                            if (m_groups[groupIndex] != null)
                            {
                                m_groups[groupIndex].UpdateMeshData();
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Discards pending rebuild bits and marks every layer of every group dirty. It then rebuilds
    /// each group's mesh data in index order and queues an UpdateRenderGroup action for it, with
    /// m_requiredUpdatedGroup recording the last queued index.
    /// </summary>
    public override void UpdateData(SimulationManager.UpdateMode mode)
    {
        Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("RenderManager.UpdateData");

        base.UpdateData(mode);
        int wordCount = m_updatedGroups1.Length;
        for (int i = 0; i < wordCount; i++)
        {
            m_updatedGroups1[i] = 0uL;
        }
        int groupCount = m_groups.Length;
        for (int j = 0; j < groupCount; j++)
        {
            if (m_groups[j] != null)
            {
                m_groups[j].SetAllLayersDirty();
            }
        }
        m_groupsUpdated1 = false;

        Singleton<LoadingManager>.instance.WaitUntilRenderDataReady();

        // Both counters start at -1, so LateUpdateData does not wait when no group exists.
        m_lastUpdatedGroup = -1;
        m_requiredUpdatedGroup = -1;

        for (int k = 0; k < groupCount; k++)
        {
            // When the last queued index is more than 128 past the last finished one, this waits
            // on m_updateLock in 1 ms slices. It stops when the queued actions catch up or the
            // simulation terminates. Example: queued up to 300 with 170 finished waits, because
            // 300 > 298.
            if (m_requiredUpdatedGroup > m_lastUpdatedGroup + 128)
            {
                Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.PauseLoading();

                while (!Monitor.TryEnter(m_updateLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
                {
                }

                try
                {
                    while (m_requiredUpdatedGroup > m_lastUpdatedGroup + 128 && !Singleton<SimulationManager>.instance.Terminated)
                    {
                        Monitor.Wait(m_updateLock, 1);
                    }
                }
                finally
                {
                    Monitor.Exit(m_updateLock);
                }

                Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.ContinueLoading();
            }

            if (m_groups[k] != null)
            {
                m_groups[k].SetAllLayersDirty();
                m_groups[k].UpdateMeshData();
                m_requiredUpdatedGroup = k;
                Singleton<LoadingManager>.instance.QueueLoadingAction(UpdateRenderGroup(k));
            }
        }

        Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
    }

    /// <summary>
    /// Blocks until the last queued group refresh has reported or the simulation terminates, so
    /// loading does not finish with group refreshes still pending.
    /// </summary>
    public override void LateUpdateData(SimulationManager.UpdateMode mode)
    {
        Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("RenderManager.LateUpdateData");

        base.LateUpdateData(mode);

        if (m_lastUpdatedGroup != m_requiredUpdatedGroup)
        {
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.PauseLoading();

            while (!Monitor.TryEnter(m_updateLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
            {
            }

            try
            {
                while (m_lastUpdatedGroup != m_requiredUpdatedGroup && !Singleton<SimulationManager>.instance.Terminated)
                {
                    Monitor.Wait(m_updateLock, 1);
                }
            }
            finally
            {
                Monitor.Exit(m_updateLock);
            }

            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.ContinueLoading();
        }

        Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
    }

    /// <summary>
    /// Every renderable is asked, with no early exit, so counts accumulate across managers through
    /// the ref parameters. Returns true if any of them reported data.
    /// </summary>
    public static bool Managers_CalculateGroupData(int groupX, int groupZ, int layer, ref int vertexCount, ref int triangleCount, ref int objectCount, ref RenderGroup.VertexArrays vertexArrays)
    {
        bool calculated = false;

        for (int i = 0; i < m_renderables.m_size; i++)
        {
            if (m_renderables.m_buffer[i].CalculateGroupData(groupX, groupZ, layer, ref vertexCount, ref triangleCount, ref objectCount, ref vertexArrays))
            {
                calculated = true;
            }
        }

        return calculated;
    }

    /// <summary>
    /// Each renderable appends after the previous one, continuing from the shared vertex and
    /// triangle indices and widening the shared bounds and distances.
    /// </summary>
    public static void Managers_PopulateGroupData(int groupX, int groupZ, int layer, ref int vertexIndex, ref int triangleIndex, Vector3 groupPosition, RenderGroup.MeshData data, ref Vector3 min, ref Vector3 max, ref float maxRenderDistance, ref float maxInstanceDistance, ref bool requireSurfaceMaps)
    {
        for (int i = 0; i < m_renderables.m_size; i++)
        {
            m_renderables.m_buffer[i].PopulateGroupData(groupX, groupZ, layer, ref vertexIndex, ref triangleIndex, groupPosition, data, ref min, ref max, ref maxRenderDistance, ref maxInstanceDistance, ref requireSurfaceMaps);
        }
    }
}
