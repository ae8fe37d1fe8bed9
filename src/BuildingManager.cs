/*
 * Keeps every building of the city in one fixed pool of 49152 slots, using id 0 as "none", and
 * links each live building into a fine and a coarse spatial grid, a list for its city service and,
 * when flagged, a list of outside connections. Creating, moving, re-prefabbing and releasing a
 * building follow one order: unlink from grids and lists while the old position and prefab still
 * hold, change the data, link again, then queue a simulation update, a road check, a render
 * refresh and a colour repaint. Colour repaints share a min-max slot range under a lock, which
 * UpdateBuildingColors widens and UpdateColorMap takes and empties before painting. Rendering
 * walks the grid chains of each rendered group, then draws the LOD batches of each prefab. Zoned
 * growth draws prefabs from lists filed by service, level, lot size and zoning mode, which
 * ApplyRefreshBuildings fills and GetRandomBuildingInfo reads.
 */
using UnityEngine;
using System;
using System.Runtime.CompilerServices;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.PlatformServices;

public partial class BuildingManager : SimulationManagerBase<BuildingManager, BuildingProperties>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
    /// <summary>
    /// Raised at the end of CreateBuilding, after the building is linked into the grids and lists
    /// and queued for its first update.
    /// </summary>
    public event BuildingCreatedHandler EventBuildingCreated;
    /// <summary>
    /// Raised by MoveBuilding once per moved building, so a relocation fires it for the building
    /// and again for each sub-building in its chain.
    /// </summary>
    public event BuildingRelocatedHandler EventBuildingRelocated;
    /// <summary>
    /// Raised once for each released slot, so releasing a building with sub-buildings fires it for
    /// every member of the chain.
    /// </summary>
    public event BuildingReleasedHandler EventBuildingReleased;

    /// <summary>
    /// Grid cell edge in world units. The grid is offset by 135 cells so the origin falls mid-grid:
    /// x = 0 gives column 135 and x = -8640 gives column 0. The same factor turns a height into
    /// m_buildWaterHeight.
    /// </summary>
    public const float BUILDINGGRID_CELL_SIZE = 64f;
    /// <summary>
    /// Cells per side of the fine grid; 270 / 6 = 45 gives the coarse grid and render-group side.
    /// </summary>
    public const int BUILDINGGRID_RESOLUTION = 270;
    /// <summary>
    /// Pool size. The update bitmask needs 49152 / 64 = 768 words, and every chain walk stops after
    /// this many steps because a longer chain can only be a cycle.
    /// </summary>
    public const int MAX_BUILDING_COUNT = 49152;
    public const int MAX_OUTSIDE_CONNECTIONS = 4;
    public const int MAX_MAP_BUILDINGS = 8192;
    public const int MAX_ASSET_BUILDINGS = 1024;

    /// <summary>
    /// Packs the prefab group, level, lot size and zoning mode into one index of m_areaBuildings,
    /// digit by digit: group, level (base 5), two sizes (base 4 each, stored minus 1), zoning bit
    /// (base 2). That gives 24 × 5 × 4 × 4 × 2 = 3840 slots, the size allocated in Awake. Example
    /// with group 2, level 1, width 2, length 3 and a zoning value of 0: 2 → 11 → 45 → 182 → 364.
    /// </summary>
    private static int GetAreaIndex(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, int width, int length, BuildingInfo.ZoningMode zoningMode)
    {
        // Groups for private sub-services are numbered from 8 up. A sub-service with no private
        // index falls back to its service's index.
        int num = ItemClass.GetPrivateSubServiceIndex(subService);
        if (num != -1)
        {
            num = 8 + num;
        }
        else
        {
            num = ItemClass.GetPrivateServiceIndex(service);
        }
        num = num * 5 + (int)level;
        // A CornerRight lot stores length before width and always takes zoning digit 1, so a 2 × 3
        // CornerRight lot lands where a 3 × 2 lot would, but on the other zoning digit.
        if (zoningMode == BuildingInfo.ZoningMode.CornerRight)
        {
            num = num * 4 + length - 1;
            num = num * 4 + width - 1;
            num = num * 2 + 1;
        }
        else
        {
            num = num * 4 + width - 1;
            num = num * 4 + length - 1;
            num = num * 2 + (int)zoningMode;
        }
        return num;
    }

    /// <summary>
    /// Allocates every container once, at full size, before any building is created or loaded. The
    /// loading hooks and the reserved pool slot are set up at the end.
    /// </summary>
    protected override void Awake()
    {
        base.Awake();
        m_buildings = new Array16<Building>(MAX_BUILDING_COUNT);
        // One bit per building slot marks it for the next simulation update; QueueBuildingUpdate
        // sets bits and ReleaseBuildingImpl clears them.
        m_updatedBuildings = new ulong[49152 / 64];
        // Head of the building chain for each of the 270 × 270 fine cells; 0 marks an empty cell.
        m_buildingGrid = new ushort[BUILDINGGRID_RESOLUTION * BUILDINGGRID_RESOLUTION];
        // Head of the chain for each of the 45 × 45 coarse cells, one per render group.
        m_buildingGrid2 = new ushort[45 * 45];
        // Slots start null and are filled only for area indices that some prefab reaches in
        // ApplyRefreshBuildings.
        m_areaBuildings = new FastList<ushort>[3840];
        // One list per public service index, the value returned by
        // ItemClass.GetPublicServiceIndex.
        m_serviceBuildings = new FastList<ushort>[13];
        for (int i = 0; i < m_serviceBuildings.Length; i++)
        {
            m_serviceBuildings[i] = new FastList<ushort>();
        }
        m_outsideConnections = new FastList<ushort>();
        m_roadCheckNeeded = new System.Collections.Generic.HashSet<ushort>();
        m_terrainHeightUpdateNeeded = new FastList<ushort>();
        m_materialBlock = new MaterialPropertyBlock();
        ID_BuildingState = Shader.PropertyToID("_BuildingState");
        ID_ObjectIndex = Shader.PropertyToID("_ObjectIndex");
        ID_Color = Shader.PropertyToID("_Color");
        ID_BuildingSize = Shader.PropertyToID("_BuildingSize");
        ID_MainTex = Shader.PropertyToID("_MainTex");
        ID_XYSMap = Shader.PropertyToID("_XYSMap");
        ID_ACIMap = Shader.PropertyToID("_ACIMap");
        ID_HeightMap = Shader.PropertyToID("_HeightMap");
        ID_HeightMapping = Shader.PropertyToID("_HeightMapping");
        ID_SurfaceMapping = Shader.PropertyToID("_SurfaceMapping");
        ID_WaterHeightMap = Shader.PropertyToID("_WaterHeightMap");
        ID_WaterHeightMapping = Shader.PropertyToID("_WaterHeightMapping");
        ID_WaterSurfaceMapping = Shader.PropertyToID("_WaterSurfaceMapping");
        ID_Speed = Animator.StringToHash("Speed");
        ID_State = Animator.StringToHash("State");
        ID_BuildingLocations = Shader.PropertyToID("_BuildingLocations");
        ID_BuildingStates = Shader.PropertyToID("_BuildingStates");
        ID_ObjectIndices = Shader.PropertyToID("_ObjectIndices");
        ID_BuildingColors = Shader.PropertyToID("_BuildingColors");
        m_buildingLayer = LayerMask.NameToLayer("Buildings");
        // Building sounds are mixed through a shared group whose volume follows the saved
        // effect-volume setting.
        m_audioGroup = new AudioGroup(3, new SavedFloat(Settings.effectAudioVolume, Settings.gameSettingsFile, DefaultSettings.effectAudioVolume, true));
        m_colorUpdateLock = new object();
        // Starting the repaint range at slot 0 only means the first UpdateColorMap call paints
        // pixel (0, 0) with its base colour.
        m_colorUpdateMin = 0;
        m_colorUpdateMax = 0;
        m_tempMonumentEffect = new MonumentAI.EffectData[16];
        m_finalMonumentEffect = new MonumentAI.EffectData[16];
        // The relay wrappers are made when a level's metadata is ready and dropped when the level
        // unloads.
        Singleton<LoadingManager>.instance.m_metaDataReady += new LoadingManager.MetaDataReadyHandler(CreateRelay);
        Singleton<LoadingManager>.instance.m_levelUnloaded += new LoadingManager.LevelUnloadedHandler(ReleaseRelay);
        // Takes one pool slot that is not a building. This is why every count update below stores
        // ItemCount() - 1.
        ushort b;
        this.m_buildings.CreateItem(out b);
    }

    /// <summary>
    /// Frees the Unity objects this manager created itself (highlight meshes and LOD atlases) and
    /// drops the relay wrappers. Each reference is nulled so a second teardown skips it.
    /// </summary>
    private void OnDestroy()
    {
        if (m_highlightMesh != null)
        {
            UnityEngine.Object.Destroy(m_highlightMesh);
            m_highlightMesh = null;
        }
        if (m_highlightMesh2 != null)
        {
            UnityEngine.Object.Destroy(m_highlightMesh2);
            m_highlightMesh2 = null;
        }
        if (m_lodRgbAtlas != null)
        {
            UnityEngine.Object.Destroy(m_lodRgbAtlas);
            m_lodRgbAtlas = null;
        }
        if (m_lodXysAtlas != null)
        {
            UnityEngine.Object.Destroy(m_lodXysAtlas);
            m_lodXysAtlas = null;
        }
        if (m_lodAciAtlas != null)
        {
            UnityEngine.Object.Destroy(m_lodAciAtlas);
            m_lodAciAtlas = null;
        }
        ReleaseRelay();
    }

    /// <summary>
    /// One dictionary per district style, keyed by area index. GetRandomBuildingInfo reads style s
    /// at position s - 1 and returns null while this array is still unset.
    /// </summary>
    public void InitializeStyleArray(int styleCount)
    {
        m_styleBuildings = new System.Collections.Generic.Dictionary<int, FastList<ushort>>[styleCount];
        for (int i = 0; i < styleCount; i++)
        {
            m_styleBuildings[i] = new System.Collections.Generic.Dictionary<int, FastList<ushort>>(64);
        }
    }

    /// <summary>
    /// Each wrapper is made only when absent, so repeated metadata events reuse the ones already
    /// made.
    /// </summary>
    private void CreateRelay()
    {
        if (m_LevelUpWrapper == null)
        {
            m_LevelUpWrapper = new LevelUpWrapper(this);
        }
        if (m_BuildingWrapper == null)
        {
            m_BuildingWrapper = new BuildingWrapper(this);
        }
    }
    
    /// <summary>
    /// Releases each wrapper before dropping its reference, so a later CreateRelay builds fresh
    /// ones.
    /// </summary>
    private void ReleaseRelay()
    {
        if (m_LevelUpWrapper != null)
        {
            m_LevelUpWrapper.Release();
            m_LevelUpWrapper = null;
        }
        if (m_BuildingWrapper != null)
        {
            m_BuildingWrapper.Release();
            m_BuildingWrapper = null;
        }
    }

    /// <summary>
    /// Prepares the shared building effects and highlight meshes once a properties object is bound,
    /// and hooks unlock refreshes to milestone updates.
    /// </summary>
    public override void InitializeProperties(BuildingProperties properties)
    {
        base.InitializeProperties(properties);
        if (m_properties.m_placementEffect != null)
        {
            m_properties.m_placementEffect.InitializeEffect();
        }
        if (m_properties.m_bulldozeEffect != null)
        {
            m_properties.m_bulldozeEffect.InitializeEffect();
        }
        if (m_properties.m_levelupEffect != null)
        {
            m_properties.m_levelupEffect.InitializeEffect();
        }
        if (m_properties.m_fireEffect != null)
        {
            m_properties.m_fireEffect.InitializeEffect();
        }
        if (m_properties.m_collapseEffect != null)
        {
            m_properties.m_collapseEffect.InitializeEffect();
        }
        if (m_properties.m_collapseFloodedEffect != null)
        {
            m_properties.m_collapseFloodedEffect.InitializeEffect();
        }
        if (m_properties.m_highlightMaterial != null)
        {
            // A private copy of the highlight material. DestroyProperties destroys this copy, not
            // the asset in the properties.
            m_highlightMaterial = new Material(m_properties.m_highlightMaterial);
        }
        if (m_highlightMesh == null)
        {
            CreateHighlightMesh();
        }
        if (m_highlightMesh2 == null)
        {
            CreateHighlightMeshCircular();
        }
        // Picks the city-name group that matches the map's environment.
        m_cityNameGroups = properties.m_cityNameGroups.FindGroup(Singleton<SimulationManager>.instance.m_metaData.m_environment);
        // The matching removal in DestroyProperties uses a new delegate for the same method and
        // target, which C# treats as equal, so this subscription is undone there.
        Singleton<UnlockManager>.instance.m_milestonesUpdated += new System.Action(RefreshUnlocks);
    }

    public override void DestroyProperties(BuildingProperties properties)
    {
        // Does nothing unless these are the properties currently bound, so releasing some other
        // properties object leaves the live effects alone.
        if (m_properties == properties)
        {
            if (m_audioGroup != null)
            {
                m_audioGroup.Reset();
            }
            if (m_properties.m_placementEffect != null)
            {
                m_properties.m_placementEffect.ReleaseEffect();
            }
            if (m_properties.m_bulldozeEffect != null)
            {
                m_properties.m_bulldozeEffect.ReleaseEffect();
            }
            if (m_properties.m_levelupEffect != null)
            {
                m_properties.m_levelupEffect.ReleaseEffect();
            }
            if (m_properties.m_fireEffect != null)
            {
                m_properties.m_fireEffect.ReleaseEffect();
            }
            if (m_properties.m_collapseEffect != null)
            {
                m_properties.m_collapseEffect.ReleaseEffect();
            }
            if (m_properties.m_collapseFloodedEffect != null)
            {
                m_properties.m_collapseFloodedEffect.ReleaseEffect();
            }
            if (m_highlightMaterial != null)
            {
                UnityEngine.Object.Destroy(m_highlightMaterial);
                m_highlightMaterial = null;
            }
            if (m_lodRgbAtlas != null)
            {
                UnityEngine.Object.Destroy(m_lodRgbAtlas);
                m_lodRgbAtlas = null;
            }
            if (m_lodXysAtlas != null)
            {
                UnityEngine.Object.Destroy(m_lodXysAtlas);
                m_lodXysAtlas = null;
            }
            if (m_lodAciAtlas != null)
            {
                UnityEngine.Object.Destroy(m_lodAciAtlas);
                m_lodAciAtlas = null;
            }
            m_cityNameGroups = null;
            Singleton<UnlockManager>.instance.m_milestonesUpdated -= new System.Action(RefreshUnlocks);
        }
        base.DestroyProperties(properties);
    }

    /// <summary>
    /// Only runs in game mode. It unlocks every loaded prefab whose milestone has been reached and
    /// has a saved flag still false. Prefabs without a saved flag neither count as locked nor get
    /// unlocked.
    /// </summary>
    private void RefreshUnlocks()
    {
        ToolController properties = Singleton<ToolManager>.instance.m_properties;
        if (properties != null && (properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None)
        {
            bool flag = true;
            int num = PrefabCollection<BuildingInfo>.LoadedCount();
            for (int i = 0; i < num; i++)
            {
                BuildingInfo loaded = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
                if ((object)loaded != null)
                {
                    SavedBool unlocked = loaded.m_unlocked;
                    if (unlocked != null && !unlocked.value)
                    {
                        if (Singleton<UnlockManager>.instance.Unlocked(loaded.GetUnlockMilestone()))
                        {
                            unlocked.value = true;
                            loaded.m_alreadyUnlocked = true;
                        }
                        else
                        {
                            // One prefab still locked is enough to withhold the achievement.
                            flag = false;
                        }
                    }
                }
            }
            // The achievement needs every tracked prefab unlocked and achievements not disabled
            // for this city. Checking the achieved state first skips a repeat unlock call.
            if (flag && Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True && !PlatformService.achievements["IWantItAll"].achieved)
            {
                PlatformService.achievements["IWantItAll"].Unlock();
            }
        }
    }

    /// <summary>
    /// Paints the pending slot range into the colour map. It returns false when nothing is pending
    /// or coverage data is still being computed, and true after painting.
    /// </summary>
    public bool UpdateColorMap(Texture2D colorMap)
    {
        // An empty range is stored as min > max, so this test fails until some
        // UpdateBuildingColors call has widened it.
        if (m_colorUpdateMax >= m_colorUpdateMin)
        {
            if (Singleton<CoverageManager>.instance.WaitingForIt())
            {
                return false;
            }
            int num;
            int num2;
            // Retries the timed lock until it is held. Only the range copy and reset run under it,
            // so buildings marked while painting go into the fresh range for the next call.
            while (!Monitor.TryEnter(m_colorUpdateLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
            {
            }
            try
            {
                num = m_colorUpdateMin;
                num2 = m_colorUpdateMax;
                // Resets to the empty range (min 49152, max -1) that UpdateBuildingColors widens
                // with Min and Max. Example: UpdateBuildingColors(10) gives 10..10, then
                // UpdateBuildingColors(5, 7) gives 5..10, so slots 8 and 9 are repainted too.
                m_colorUpdateMin = MAX_BUILDING_COUNT;
                m_colorUpdateMax = -1;
            }
            finally
            {
                Monitor.Exit(m_colorUpdateLock);
            }
            InfoManager.InfoMode currentMode = Singleton<InfoManager>.instance.CurrentMode;
            for (int i = num; i <= num2; i++)
            {
                // Empty slots inside the range are skipped and their pixels keep their last
                // colour.
                if (m_buildings.m_buffer[i].m_flags != Building.Flags.None)
                {
                    int num3;
                    int num4;
                    RenderManager.GetColorLocation((uint)i, out num3, out num4);
                    BuildingInfo info = m_buildings.m_buffer[i].Info;
                    // The colour comes from the building's AI for the current info view.
                    Color color = info.m_buildingAI.GetColor((ushort)i, ref m_buildings.m_buffer[i], currentMode);
                    colorMap.SetPixel(num3, num4, color);
                }
            }
            // When the range started at slot 0, pixel (0, 0) gets the neutral info colour, or
            // white outside info views.
            if (num == 0)
            {
                if (currentMode != InfoManager.InfoMode.None)
                {
                    colorMap.SetPixel(0, 0, Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                }
                else
                {
                    colorMap.SetPixel(0, 0, Color.white);
                }
            }
            return true;
        }
        return false;
    }

    /// <summary>
    /// Points the group material of the Buildings layer at the LOD atlases, setting only the
    /// texture properties that material declares.
    /// </summary>
    protected override void BeginRenderingImpl(RenderManager.CameraInfo cameraInfo)
    {
        Material material = Singleton<RenderManager>.instance.m_groupLayerMaterials[m_buildingLayer];
        if (material != null)
        {
            if (material.HasProperty(ID_MainTex))
            {
                material.SetTexture(ID_MainTex, m_lodRgbAtlas);
            }
            if (material.HasProperty(ID_XYSMap))
            {
                material.SetTexture(ID_XYSMap, m_lodXysAtlas);
            }
            if (material.HasProperty(ID_ACIMap))
            {
                material.SetTexture(ID_ACIMap, m_lodAciAtlas);
            }
        }
    }


    /// <summary>
    /// Draws each visible building for each rendered group, then the batched LOD meshes of every
    /// prefab and of the shared sub-infos.
    /// </summary>
    protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo)
    {
        FastList<RenderGroup> renderedGroups = Singleton<RenderManager>.instance.m_renderedGroups;
        for (int i = 0; i < renderedGroups.m_size; i++)
        {
            RenderGroup renderGroup = renderedGroups.m_buffer[i];
            // Notification icons are drawn from their own layer, so that layer's bit is never
            // passed to the per-building calls.
            int num = renderGroup.m_layersRendered & ~(1 << Singleton<NotificationManager>.instance.m_notificationLayer);
            // Layers in the instance mask are drawn by walking the group's fine cells. All other
            // layers come from the one coarse chain of the group.
            if (renderGroup.m_instanceMask != 0)
            {
                num &= ~renderGroup.m_instanceMask;
                // A group spans 270 / 45 = 6 fine cells per side. Example: group x = 2 covers
                // columns 12 to 17.
                int num2 = renderGroup.m_x * 270 / 45;
                int num3 = renderGroup.m_z * 270 / 45;
                int num4 = (renderGroup.m_x + 1) * 270 / 45 - 1;
                int num5 = (renderGroup.m_z + 1) * 270 / 45 - 1;
                for (int j = num3; j <= num5; j++)
                {
                    for (int k = num2; k <= num4; k++)
                    {
                        int num6 = j * 270 + k;
                        ushort num7 = m_buildingGrid[num6];
                        int num8 = 0;
                        while (num7 != 0)
                        {
                            m_buildings.m_buffer[num7].RenderInstance(cameraInfo, num7, num | renderGroup.m_instanceMask);
                            num7 = m_buildings.m_buffer[num7].m_nextGridBuilding;
                            // A chain with more links than the pool has slots must loop back on
                            // itself, so the walk logs and stops instead of running forever.
                            if (++num8 >= 49152)
                            {
                                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                                break;
                            }
                        }
                    }
                }
            }
            // Any layers left after removing the instance mask are drawn from the coarse cell,
            // whose index matches the render group's x and z.
            if (num != 0)
            {
                int num9 = renderGroup.m_z * 45 + renderGroup.m_x;
                ushort num10 = m_buildingGrid2[num9];
                int num11 = 0;
                while (num10 != 0)
                {
                    m_buildings.m_buffer[num10].RenderInstance(cameraInfo, num10, num);
                    num10 = m_buildings.m_buffer[num10].m_nextGridBuilding2;
                    if (++num11 >= 49152)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                        break;
                    }
                }
            }
        }
        int num12 = PrefabCollection<BuildingInfo>.PrefabCount();
        for (int l = 0; l < num12; l++)
        {
            BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint)l);
            if ((object)prefab == null)
            {
                continue;
            }
            // Instance updates run for every prefab, rendered or not, before any LOD batch is
            // drawn.
            prefab.UpdatePrefabInstances();
            if (prefab.m_rendered)
            {
                // Draws the prefab's queued LOD batch first, then those of its sub-meshes and
                // their sub-meshes, two levels deep.
                if (prefab.m_lodCount != 0)
                {
                    Building.RenderLod(cameraInfo, prefab);
                }
                if (prefab.m_subMeshes != null)
                {
                    for (int m = 0; m < prefab.m_subMeshes.Length; m++)
                    {
                        BuildingInfoSub buildingInfoSub = prefab.m_subMeshes[m].m_subInfo as BuildingInfoSub;
                        if (buildingInfoSub.m_rendered)
                        {
                            if (buildingInfoSub.m_lodCount != 0)
                            {
                                Building.RenderLod(cameraInfo, buildingInfoSub);
                            }
                            if (buildingInfoSub.m_subMeshes != null)
                            {
                                for (int n = 0; n < buildingInfoSub.m_subMeshes.Length; n++)
                                {
                                    BuildingInfoSub buildingInfoSub2 = buildingInfoSub.m_subMeshes[n].m_subInfo as BuildingInfoSub;
                                    if (buildingInfoSub2.m_lodCount != 0)
                                    {
                                        Building.RenderLod(cameraInfo, buildingInfoSub2);
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        // Shared sub-infos outside any single prefab get their LOD batches drawn here.
        if (m_common != null && m_common.m_subInfos != null)
        {
            for (int num13 = 0; num13 < m_common.m_subInfos.m_size; num13++)
            {
                BuildingInfoBase buildingInfoBase = m_common.m_subInfos.m_buffer[num13];
                if (buildingInfoBase.m_lodCount != 0)
                {
                    Building.RenderLod(cameraInfo, buildingInfoBase);
                }
            }
        }
    }

    /// <summary>
    /// Live buildings, not counting the reserved slot; refreshed after every create and release.
    /// </summary>
    public int m_buildingCount;
    public int m_infoCount;
    public bool m_abandonmentDisabled;
    public bool m_firesDisabled;
    /// <summary>
    /// The building pool, indexed by building id, with id 0 meaning none.
    /// </summary>
    [NonSerialized] public Array16<Building> m_buildings;
    /// <summary>
    /// Pending-update bitmask: bit (id &amp; 63) of word id &gt;&gt; 6.
    /// </summary>
    [NonSerialized] public ulong[] m_updatedBuildings;
    /// <summary>
    /// Set together with any bit in m_updatedBuildings, so the bitmask is only scanned when
    /// something was queued.
    /// </summary>
    [NonSerialized] public bool m_buildingsUpdated;
    /// <summary>
    /// Heads of the fine-cell chains, linked through each building's m_nextGridBuilding.
    /// </summary>
    [NonSerialized] public ushort[] m_buildingGrid;
    /// <summary>
    /// Heads of the coarse-cell chains, linked through m_nextGridBuilding2.
    /// </summary>
    [NonSerialized] public ushort[] m_buildingGrid2;
    [NonSerialized] public MaterialPropertyBlock m_materialBlock;
    /// <summary>
    /// Shader and animator property ids, looked up once in Awake so rendering does not hash the
    /// names each frame.
    /// </summary>
    [NonSerialized] public int ID_BuildingState;
    [NonSerialized] public int ID_ObjectIndex;
    [NonSerialized] public int ID_Color;
    [NonSerialized] public int ID_BuildingSize;
    [NonSerialized] public int ID_MainTex;
    [NonSerialized] public int ID_XYSMap;
    [NonSerialized] public int ID_ACIMap;
    [NonSerialized] public int ID_BuildingLocations;
    [NonSerialized] public int ID_BuildingStates;
    [NonSerialized] public int ID_ObjectIndices;
    [NonSerialized] public int ID_BuildingColors;
    [NonSerialized] public int ID_HeightMap;
    [NonSerialized] public int ID_HeightMapping;
    [NonSerialized] public int ID_SurfaceMapping;
    [NonSerialized] public int ID_WaterHeightMap;
    [NonSerialized] public int ID_WaterHeightMapping;
    [NonSerialized] public int ID_WaterSurfaceMapping;
    [NonSerialized] public int ID_Speed;
    [NonSerialized] public int ID_State;
    [NonSerialized] public AudioGroup m_audioGroup;
    [NonSerialized] public BuildingCommonCollection m_common;
    [NonSerialized] public BuildingInstanceGuide m_buildingAbandoned1;
    [NonSerialized] public BuildingInstanceGuide m_buildingAbandoned2;
    [NonSerialized] public BuildingOnFireGuide m_buildingOnFire;
    [NonSerialized] public BuildingInstanceGuide m_buildingBurned;
    [NonSerialized] public BuildingInstanceGuide m_buildingLevelUp;
    [NonSerialized] public GenericGuide m_buildNextToRoad;
    [NonSerialized] public GenericGuide m_buildNextToWater;
    [NonSerialized] public BuildingInstanceGuide m_landfillSiteFull;
    [NonSerialized] public BuildingInstanceGuide m_cemeteryFull;
    [NonSerialized] public BuildingInstanceGuide m_landfillSiteEmpty;
    [NonSerialized] public BuildingInstanceGuide m_cemeteryEmpty;
    [NonSerialized] public GenericGuide m_windTurbinePlacement;
    [NonSerialized] public GenericGuide m_harborPlacement;
    [NonSerialized] public GenericGuide m_heatingPlacement;
    [NonSerialized] public GenericGuide m_roadMaintenancePlacement;
    [NonSerialized] public GenericGuide m_tramDepotPlacement;
    [NonSerialized] public BuildingInstanceGuide m_depotNotConnected;
    [NonSerialized] public BuildingInstanceGuide m_snowDumpFull;
    [NonSerialized] public BuildingInstanceGuide m_buildingFlooded;
    [NonSerialized] public BuildingInstanceGuide m_buildingFlooded2;
    [NonSerialized] public BuildingInstanceGuide m_escapeRoutes;
    [NonSerialized] public BuildingInstanceGuide m_buildingDestroyed;
    [NonSerialized] public BuildingInstanceGuide m_buildingDestroyed2;
    [NonSerialized] public BuildingInstanceGuide m_waterOutletOnLand;
    [NonSerialized] public GenericGuide m_evacuationNotUsed;
    [NonSerialized] public BuildingInstanceGuide m_citizensInShelter;
    [NonSerialized] public BuildingInstanceGuide m_parkGatePlaced;
    [NonSerialized] public BuildingInstanceGuide m_parkBuildingInsideParkArea;
    [NonSerialized] public BuildingInstanceGuide m_parkBuildingOutsideParkArea;
    [NonSerialized] public BuildingInstanceGuide m_rocketLaunchSite;
    [NonSerialized] public GenericGuide m_mainBuildingPlaced;
    [NonSerialized] public GenericGuide m_extractorPlaced;
    [NonSerialized] public BuildingInstanceGuide m_industryBuildingOutsideIndustryArea;
    [NonSerialized] public BuildingTypeGuide m_uniqueFactoryNotUsed;
    [NonSerialized] public BuildingInstanceGuide m_warehouseNeeded;
    [NonSerialized] public BuildingTypeGuide m_postServiceNotUsed;
    [NonSerialized] public BuildingTypeGuide m_roadTollsNotUsed;
    [NonSerialized] public Notification.Problem m_lastBuildingProblems;
    /// <summary>
    /// Gathers problem bits that appear on any building; UpdateNotifications only ever adds bits
    /// here.
    /// </summary>
    [NonSerialized] public Notification.Problem m_currentBuildingProblems;
    [NonSerialized] public MonumentAI.EffectData[] m_tempMonumentEffect;
    [NonSerialized] public MonumentAI.EffectData[] m_finalMonumentEffect;
    [NonSerialized] public CityNameGroups.Environment m_cityNameGroups;
    [NonSerialized] public LevelUpWrapper m_LevelUpWrapper;
    [NonSerialized] public BuildingWrapper m_BuildingWrapper;

    /// <summary>
    /// LOD atlases bound to the Buildings layer material in BeginRenderingImpl; OnDestroy and
    /// DestroyProperties destroy them.
    /// </summary>
    public Texture2D m_lodRgbAtlas;
    public Texture2D m_lodXysAtlas;
    public Texture2D m_lodAciAtlas;

    /// <summary>
    /// Prefab indices per area index, read by GetRandomBuildingInfo; a slot may share its list
    /// object with a shorter lot's slot after the merge in ApplyRefreshBuildings.
    /// </summary>
    private FastList<ushort>[] m_areaBuildings;
    /// <summary>
    /// Per district style, the prefab lists for each area index; set up by InitializeStyleArray.
    /// </summary>
    private System.Collections.Generic.Dictionary<int, FastList<ushort>>[] m_styleBuildings;
    /// <summary>
    /// Live buildings per public service; may be rebuilt wholesale while m_serviceBuildingsPending
    /// is set.
    /// </summary>
    private FastList<ushort>[] m_serviceBuildings;
    /// <summary>
    /// Buildings flagged Incoming or Outgoing, held once each; every access locks this list object.
    /// </summary>
    private FastList<ushort> m_outsideConnections;
    /// <summary>
    /// Buildings waiting for a road-access check; a released building is taken out here.
    /// </summary>
    private System.Collections.Generic.HashSet<ushort> m_roadCheckNeeded;
    private FastList<ushort> m_terrainHeightUpdateNeeded;
    private Mesh m_highlightMesh;
    private Mesh m_highlightMesh2;
    private Material m_highlightMaterial;
    private int m_buildingLayer;
    /// <summary>
    /// Pending colour repaint range: inclusive slot bounds, empty while min &gt; max, guarded by
    /// m_colorUpdateLock.
    /// </summary>
    private int m_colorUpdateMin;
    private int m_colorUpdateMax;
    private object m_colorUpdateLock;
    /// <summary>
    /// Set once ApplyRefreshBuildings has filled the area lists; GetRandomBuildingInfo refuses to
    /// pick before that.
    /// </summary>
    private bool m_buildingsRefreshed;
    private bool m_updatingNotifications;
    // Set while some loaded building's prefab was not bound yet, so the service lists are built
    // again once it is.
    private bool m_serviceBuildingsPending;

    /// <summary>
    /// Returns false with building 0 when the prefab is null or the pool has no free slot.
    /// Otherwise it fills the slot, lets the AI set it up, links it and raises
    /// EventBuildingCreated.
    /// </summary>
    public bool CreateBuilding(out ushort building, ref Randomizer randomizer, BuildingInfo info, Vector3 position, float angle, int length, uint buildIndex)
    {
        if ((object)info == null || !m_buildings.CreateItem(out building, ref randomizer))
        {
            building = 0;
            return false;
        }
        // A length of 0 takes the prefab's own; a zoned lot may be deeper than the model.
        if (length <= 0)
        {
            length = info.m_cellLength;
        }
        // The data is built in a local and copied into the pool, and the AI then works on the
        // pooled copy by reference.
        Building data = default(Building);
        data.m_flags = Building.Flags.Created;
        if (info.m_fixedHeight)
        {
            data.m_flags |= Building.Flags.FixedHeight;
        }
        data.Info = info;
        data.m_position = position;
        data.m_angle = angle;
        data.Width = info.m_cellWidth;
        data.Length = length;
        data.m_buildIndex = buildIndex;
        // A negative class level is stored as 0.
        data.m_level = (byte)Mathf.Max(0, (int)info.m_class.m_level);
        // Stores the height × 64, rounded and clamped to 16 bits. Example: y = 40.3 gives 2579,
        // and y = 1100 gives 70400, stored as 65535.
        data.m_buildWaterHeight = (ushort)Mathf.Clamp(Mathf.RoundToInt(position.y * BUILDINGGRID_CELL_SIZE), 0, 65535);
        m_buildings.m_buffer[building] = data;
        info.m_buildingAI.CreateBuilding(building, ref m_buildings.m_buffer[building]);
        // Links into the grids and lists from the stored position and prefab, so this must follow
        // the copy into the pool.
        InitializeBuilding(building, ref m_buildings.m_buffer[building]);
        // The next simulation step fits the terrain to the lot and checks the road access.
        QueueBuildingUpdate(building);
        RoadCheckNeeded(building);
        UpdateBuildingRenderer(building, true);
        UpdateBuildingColors(building);
        // ItemCount still includes the reserved slot, hence the -1.
        m_buildingCount = (int)(m_buildings.ItemCount() - 1);
        if (EventBuildingCreated != null)
        {
            EventBuildingCreated(building);
        }
        return true;
    }

    /// <summary>
    /// Adds this manager's Data container to the ones the base class collects for saving and
    /// loading.
    /// </summary>
    public override void GetData(FastList<IDataContainer> data)
    {
        base.GetData(data);
        data.Add(new Data());
    }

    // Each guide is made anew for a new game or scenario from a map, and whenever the save held
    // none.
    public override void UpdateData(SimulationManager.UpdateMode mode)
    {
        // The profiler block brackets the whole data update, so EndLoading must stay the last
        // call.
        Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("BuildingManager.UpdateData");
        base.UpdateData(mode);
        // Scenarios updated from a map count as new games, so their guides are remade too.
        bool newGame = mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap;
        m_buildingAbandoned1 = Guide(m_buildingAbandoned1, newGame);
        m_buildingAbandoned2 = Guide(m_buildingAbandoned2, newGame);
        m_buildingOnFire = Guide(m_buildingOnFire, newGame);
        m_buildingBurned = Guide(m_buildingBurned, newGame);
        m_buildingLevelUp = Guide(m_buildingLevelUp, newGame);
        m_buildNextToRoad = Guide(m_buildNextToRoad, newGame);
        m_buildNextToWater = Guide(m_buildNextToWater, newGame);
        m_landfillSiteFull = Guide(m_landfillSiteFull, newGame);
        m_cemeteryFull = Guide(m_cemeteryFull, newGame);
        m_landfillSiteEmpty = Guide(m_landfillSiteEmpty, newGame);
        m_cemeteryEmpty = Guide(m_cemeteryEmpty, newGame);
        m_windTurbinePlacement = Guide(m_windTurbinePlacement, newGame);
        m_harborPlacement = Guide(m_harborPlacement, newGame);
        m_heatingPlacement = Guide(m_heatingPlacement, newGame);
        m_roadMaintenancePlacement = Guide(m_roadMaintenancePlacement, newGame);
        m_tramDepotPlacement = Guide(m_tramDepotPlacement, newGame);
        m_depotNotConnected = Guide(m_depotNotConnected, newGame);
        m_snowDumpFull = Guide(m_snowDumpFull, newGame);
        m_buildingFlooded = Guide(m_buildingFlooded, newGame);
        m_buildingFlooded2 = Guide(m_buildingFlooded2, newGame);
        m_escapeRoutes = Guide(m_escapeRoutes, newGame);
        m_buildingDestroyed = Guide(m_buildingDestroyed, newGame);
        m_buildingDestroyed2 = Guide(m_buildingDestroyed2, newGame);
        m_waterOutletOnLand = Guide(m_waterOutletOnLand, newGame);
        m_evacuationNotUsed = Guide(m_evacuationNotUsed, newGame);
        m_citizensInShelter = Guide(m_citizensInShelter, newGame);
        m_parkGatePlaced = Guide(m_parkGatePlaced, newGame);
        m_parkBuildingInsideParkArea = Guide(m_parkBuildingInsideParkArea, newGame);
        m_parkBuildingOutsideParkArea = Guide(m_parkBuildingOutsideParkArea, newGame);
        m_rocketLaunchSite = Guide(m_rocketLaunchSite, newGame);
        m_mainBuildingPlaced = Guide(m_mainBuildingPlaced, newGame);
        m_extractorPlaced = Guide(m_extractorPlaced, newGame);
        m_industryBuildingOutsideIndustryArea = Guide(m_industryBuildingOutsideIndustryArea, newGame);
        m_uniqueFactoryNotUsed = Guide(m_uniqueFactoryNotUsed, newGame);
        m_warehouseNeeded = Guide(m_warehouseNeeded, newGame);
        m_postServiceNotUsed = Guide(m_postServiceNotUsed, newGame);
        m_roadTollsNotUsed = Guide(m_roadTollsNotUsed, newGame);
        Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
    }

    // The guide as loaded, or a new one.
    private static T Guide<T>(T guide, bool newGame) where T : GuideTriggerBase, new()
    {
        return (newGame || guide == null) ? new T() : guide;
    }

    // Releases the building with its chain of sub-buildings, which stand only as parts of it.
    public void ReleaseBuilding(ushort building)
    {
        // Building 0 and empty slots are ignored, so a second release of the same id does nothing.
        if (building == 0 || m_buildings.m_buffer[building].m_flags == Building.Flags.None)
        {
            return;
        }
        ushort parent = m_buildings.m_buffer[building].m_parentBuilding;
        // The parent stops pointing at this building only when it is the parent's direct
        // sub-building, so the parent never keeps a link to a freed slot.
        if (parent != 0 && m_buildings.m_buffer[parent].m_subBuilding == building)
        {
            m_buildings.m_buffer[parent].m_subBuilding = 0;
        }
        ushort sub = m_buildings.m_buffer[building].m_subBuilding;
        ReleaseBuildingImpl(building);
        int count = 0;
        while (sub != 0)
        {
            // The next link is read before the release, because ReleaseBuildingImpl zeroes
            // m_subBuilding.
            ushort next = m_buildings.m_buffer[sub].m_subBuilding;
            ReleaseBuildingImpl(sub);
            sub = next;
            if (++count > MAX_BUILDING_COUNT)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }
    }

    private void ReleaseBuildingImpl(ushort building)
    {
        // A slot already emptied, for example by an earlier release in the same chain, is left
        // alone.
        if (m_buildings.m_buffer[building].m_flags == Building.Flags.None)
        {
            return;
        }
        // With Deleted set, every (Created | Deleted) == Created check, such as those in
        // OverlapQuad and the outside-connection count, already treats the building as gone during
        // the teardown calls below.
        m_buildings.m_buffer[building].m_flags |= Building.Flags.Deleted;
        // Listeners still see the building's data.
        if (EventBuildingReleased != null)
        {
            EventBuildingReleased(building);
        }
        BuildingInfo info = m_buildings.m_buffer[building].Info;
        if ((object)info != null)
        {
            // The AI releases what it holds for the building while the data is still intact.
            info.m_buildingAI.ReleaseBuilding(building, ref m_buildings.m_buffer[building]);
        }
        ReleaseNets(building);
        DetachInstances(building);
        InstanceID id = default(InstanceID);
        id.Building = building;
        Singleton<InstanceManager>.instance.ReleaseInstance(id);
        // This renderer update must run before the flags are cleared, because
        // UpdateBuildingRenderer ignores slots with no flags.
        UpdateBuildingRenderer(building, true);
        Singleton<RenderManager>.instance.ReleaseInstance(building);
        // Grid removal finds the cells from m_position, so the position must be unchanged at this
        // point.
        RemoveFromGrid(building, ref m_buildings.m_buffer[building]);
        RemoveFromServiceList(building, info);
        RemoveOutsideConnection(building);
        m_roadCheckNeeded.Remove(building);
        // C# masks a ulong shift count to its low 6 bits, so 1uL << building is bit building & 63.
        // Example: building 130 clears bit 2 of word 2.
        m_updatedBuildings[building >> 6] &= ~(1uL << building);
        // The terrain under the lot is rebuilt without the building.
        m_buildings.m_buffer[building].UpdateTerrain(true, (object)info == null || info.m_clipTerrain);
        // Clearing the flags and links last marks the slot empty for every check that tests for
        // Flags.None, before the pool takes the slot back.
        m_buildings.m_buffer[building].m_flags = Building.Flags.None;
        m_buildings.m_buffer[building].m_problems = Notification.Problem.None;
        m_buildings.m_buffer[building].m_parentBuilding = 0;
        m_buildings.m_buffer[building].m_subBuilding = 0;
        m_buildings.m_buffer[building].m_eventIndex = 0;
        m_buildings.ReleaseItem(building);
        m_buildingCount = (int)(m_buildings.ItemCount() - 1);
    }

    // Moves the building; its sub-buildings keep their place and turn relative to it. A collapsed
    // building is rebuilt where it is moved: its fallen sub-buildings go (the rebuild places new
    // ones) and it stands again.
    public void RelocateBuilding(ushort building, Vector3 position, float angle)
    {
        // Only a created, undeleted building moves; any other id returns without change.
        if (building == 0 || (m_buildings.m_buffer[building].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) != Building.Flags.Created)
        {
            return;
        }
        // The old position and angle are kept to place the sub-buildings by their offset from the
        // building.
        Vector3 oldPosition = m_buildings.m_buffer[building].m_position;
        float oldAngle = m_buildings.m_buffer[building].m_angle;
        ushort sub = m_buildings.m_buffer[building].m_subBuilding;
        if ((m_buildings.m_buffer[building].m_flags & Building.Flags.Collapsed) != Building.Flags.None)
        {
            if (sub != 0)
            {
                // Both links are cut before ReleaseBuilding, so releasing the fallen chain does
                // not touch the building's own data.
                m_buildings.m_buffer[building].m_subBuilding = 0;
                m_buildings.m_buffer[sub].m_parentBuilding = 0;
                ReleaseBuilding(sub);
                sub = 0;
            }
            Notification.Problem problems = m_buildings.m_buffer[building].m_problems;
            m_buildings.m_buffer[building].m_flags &= ~(Building.Flags.Collapsed | Building.Flags.Demolishing | Building.Flags.Flooded);
            m_buildings.m_buffer[building].m_problems = Notification.RemoveProblems(problems, Notification.Problem.StructureDamaged);
            m_buildings.m_buffer[building].m_levelUpProgress = 0;
            // The problems taken before the change are compared with the new ones, so the
            // notification group is redrawn only if the damage icon was actually shown.
            UpdateNotifications(building, problems, m_buildings.m_buffer[building].m_problems);
        }
        MoveBuilding(building, position, angle);
        // Turns by the change in angle, radians to degrees, about Vector3.down as the angles here
        // are measured. Example: old angle 0, new angle π/2, a sub 10 units along +x ends 10 units
        // along +z from the new position.
        Quaternion turn = Quaternion.AngleAxis((angle - oldAngle) * 57.29578f, Vector3.down);
        int count = 0;
        while (sub != 0)
        {
            // The offset is taken from the sub's position before it moves and from the building's
            // old position, so every sub-building keeps its place relative to the building, not to
            // the sub-building before it.
            Vector3 subPosition = position + turn * (m_buildings.m_buffer[sub].m_position - oldPosition);
            if ((m_buildings.m_buffer[sub].m_flags & Building.Flags.FixedHeight) == Building.Flags.None)
            {
                // A sub without fixed height is set onto the terrain at its new spot, replacing
                // the rotated height.
                subPosition.y = Singleton<TerrainManager>.instance.SampleDetailHeight(subPosition);
            }
            MoveBuilding(sub, subPosition, m_buildings.m_buffer[sub].m_angle + angle - oldAngle);
            sub = m_buildings.m_buffer[sub].m_subBuilding;
            if (++count > MAX_BUILDING_COUNT)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }
    }

    // The people and vehicles on their way from or to the building lose it; its own vehicles go
    // with it.
    private void DetachInstances(ushort building)
    {
        // The head of each list is read again on every pass, so a loop only advances as each call
        // takes the instance off the building's list. One counter caps all four loops together at
        // MAX_INSTANCE_COUNT.
        CitizenManager citizenManager = Singleton<CitizenManager>.instance;
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        int count = 0;
        ushort instance;
        while ((instance = m_buildings.m_buffer[building].m_sourceCitizens) != 0 && ++count < CitizenManager.MAX_INSTANCE_COUNT)
        {
            citizenManager.m_instances.m_buffer[instance].Info.m_citizenAI.SetSource(instance, ref citizenManager.m_instances.m_buffer[instance], 0);
        }
        while ((instance = m_buildings.m_buffer[building].m_targetCitizens) != 0 && ++count < CitizenManager.MAX_INSTANCE_COUNT)
        {
            citizenManager.m_instances.m_buffer[instance].Info.m_citizenAI.SetTarget(instance, ref citizenManager.m_instances.m_buffer[instance], 0, false);
        }
        ushort vehicle;
        // Own vehicles are released outright. Guest vehicles below only lose this building as
        // their target.
        while ((vehicle = m_buildings.m_buffer[building].m_ownVehicles) != 0 && ++count < CitizenManager.MAX_INSTANCE_COUNT)
        {
            vehicleManager.ReleaseVehicle(vehicle);
        }
        while ((vehicle = m_buildings.m_buffer[building].m_guestVehicles) != 0 && ++count < CitizenManager.MAX_INSTANCE_COUNT)
        {
            vehicleManager.m_vehicles.m_buffer[vehicle].Info.m_vehicleAI.SetTarget(vehicle, ref vehicleManager.m_vehicles.m_buffer[vehicle], 0);
        }
        if (count >= CitizenManager.MAX_INSTANCE_COUNT)
        {
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
        }
    }

    // Takes away the nets the building carries (its untouchable segments); a node of it that still
    // joins other nets stays as theirs.
    private void ReleaseNets(ushort building)
    {
        NetManager netManager = Singleton<NetManager>.instance;
        // The building's node link is cleared first, so the building holds no node even if the
        // walk stops early.
        ushort node = m_buildings.m_buffer[building].m_netNode;
        m_buildings.m_buffer[building].m_netNode = 0;
        int nodeCount = 0;
        while (node != 0)
        {
            // The next node is read before its link to this building is cleared.
            ushort nextNode = netManager.m_nodes.m_buffer[node].m_nextBuildingNode;
            netManager.m_nodes.m_buffer[node].m_nextBuildingNode = 0;
            // A node has up to 8 segment slots. Only untouchable segments, the ones the building
            // carries, are released.
            for (int i = 0; i < 8; i++)
            {
                ushort segment = netManager.m_nodes.m_buffer[node].GetSegment(i);
                if (segment != 0 && (netManager.m_segments.m_buffer[segment].m_flags & NetSegment.Flags.Untouchable) != NetSegment.Flags.None)
                {
                    netManager.ReleaseSegment(segment, true);
                }
            }
            if (netManager.m_nodes.m_buffer[node].CountSegments() == 0)
            {
                netManager.ReleaseNode(node);
            }
            else
            {
                netManager.m_nodes.m_buffer[node].m_flags &= ~(NetNode.Flags.Untouchable | NetNode.Flags.Disabled);
                netManager.UpdateNode(node);
            }
            node = nextNode;
            if (++nodeCount > NetManager.MAX_NODE_COUNT)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }
    }

    /// <summary>
    /// Moves one building with no regard to its sub-buildings, leaving them to RelocateBuilding.
    /// The AI is told before and after the move.
    /// </summary>
    private void MoveBuilding(ushort building, Vector3 position, float angle)
    {
        BuildingInfo info = m_buildings.m_buffer[building].Info;
        if ((object)info != null)
        {
            info.m_buildingAI.BeginRelocating(building, ref m_buildings.m_buffer[building]);
        }
        // Refreshing the renderer before the move updates the render group at the old place, and
        // the call after the move updates the new one.
        UpdateBuildingRenderer(building, true);
        // The nets the building carries are laid again at the new place.
        ReleaseNets(building);
        // Removal must precede the position change, since RemoveFromGrid finds the cells from
        // m_position.
        RemoveFromGrid(building, ref m_buildings.m_buffer[building]);
        // The terrain at the old place is rebuilt without the building.
        m_buildings.m_buffer[building].UpdateTerrain(true, (object)info == null || info.m_clipTerrain);
        m_buildings.m_buffer[building].m_position = position;
        m_buildings.m_buffer[building].m_angle = angle;
        // Same scaling as in CreateBuilding: height × 64, rounded and clamped to 0..65535.
        m_buildings.m_buffer[building].m_buildWaterHeight = (ushort)Mathf.Clamp(Mathf.RoundToInt(position.y * BUILDINGGRID_CELL_SIZE), 0, 65535);
        AddToGrid(building, ref m_buildings.m_buffer[building]);
        QueueBuildingUpdate(building);
        RoadCheckNeeded(building);
        if ((object)info != null)
        {
            // Paths are laid again for the new place before the AI finishes relocating.
            BuildingDecoration.LoadPaths(info, building, ref m_buildings.m_buffer[building], 0f);
            info.m_buildingAI.EndRelocating(building, ref m_buildings.m_buffer[building]);
        }
        UpdateBuildingRenderer(building, true);
        UpdateBuildingColors(building);
        if (EventBuildingRelocated != null)
        {
            EventBuildingRelocated(building);
        }
    }

    // Gives the building another prefab in place. The old AI lets go of what depends on its
    // prefab and the new one takes it up, as around a move; the people inside stay.
    public void UpdateBuildingInfo(ushort building, BuildingInfo info)
    {
        // Ignores building 0, a null prefab, an empty slot and a prefab equal to the current one.
        if (building == 0 || (object)info == null || m_buildings.m_buffer[building].m_flags == Building.Flags.None)
        {
            return;
        }
        BuildingInfo oldInfo = m_buildings.m_buffer[building].Info;
        if (oldInfo == info)
        {
            return;
        }
        if ((object)oldInfo != null)
        {
            oldInfo.m_buildingAI.BeginRelocating(building, ref m_buildings.m_buffer[building]);
        }
        UpdateBuildingRenderer(building, true);
        // A building that keeps its service keeps its place in the list, which a caller may be walking.
        bool otherService = (object)oldInfo == null || oldInfo.m_class.m_service != info.m_class.m_service;
        if (otherService)
        {
            RemoveFromServiceList(building, oldInfo);
        }
        m_buildings.m_buffer[building].Info = info;
        // The lot takes the new prefab's cell size, so a lot made deeper than its model at
        // creation shrinks back to the prefab's length.
        m_buildings.m_buffer[building].Width = info.m_cellWidth;
        m_buildings.m_buffer[building].Length = info.m_cellLength;
        m_buildings.m_buffer[building].m_level = (byte)Mathf.Max(0, (int)info.m_class.m_level);
        if (otherService)
        {
            AddToServiceList(building, info);
        }
        QueueBuildingUpdate(building);
        RoadCheckNeeded(building);
        info.m_buildingAI.EndRelocating(building, ref m_buildings.m_buffer[building]);
        // The render group layer comes from the prefab, so the group is refreshed once under the
        // old prefab and again under the new one.
        UpdateBuildingRenderer(building, true);
        UpdateBuildingColors(building);
    }

    // Turns the building into the prefab its AI offers as the next level. The player pays the
    // new prefab's construction cost (in game mode), unless payCost is false.
    public bool UpgradeBuilding(ushort building, bool payCost = true)
    {
        // Fails for building 0, empty or deleted slots, a building without prefab, or an AI
        // offering no upgrade or the same prefab.
        if (building == 0 || (m_buildings.m_buffer[building].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) != Building.Flags.Created)
        {
            return false;
        }
        BuildingInfo info = m_buildings.m_buffer[building].Info;
        if ((object)info == null)
        {
            return false;
        }
        BuildingInfo upgradeInfo = info.m_buildingAI.GetUpgradeInfo(building, ref m_buildings.m_buffer[building]);
        if ((object)upgradeInfo == null || upgradeInfo == info)
        {
            return false;
        }
        if (payCost && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None)
        {
            int cost = upgradeInfo.GetConstructionCost();
            // FetchResource yields the amount actually taken; anything short of the full cost
            // aborts the upgrade. A cost of 0 skips the charge.
            if (cost != 0 && Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Construction, cost, upgradeInfo.m_class) != cost)
            {
                return false;
            }
        }
        // The prefab change itself goes through UpdateBuildingInfo, with its relocation calls and
        // list moves.
        UpdateBuildingInfo(building, upgradeInfo);
        return true;
    }

    // Links a building whose data is in place (created or loaded) into the grids and the lists.
    public void InitializeBuilding(ushort building, ref Building data)
    {
        // Grid cells come from data.m_position, which must be final before this call.
        AddToGrid(building, ref data);
        BuildingInfo info = data.Info;
        if ((object)info != null)
        {
            AddToServiceList(building, info);
        }
        else
        {
            // A loaded building whose prefab is not bound yet is left out of the service lists;
            // GetServiceBuildings rebuilds them while this flag is set.
            m_serviceBuildingsPending = true;
        }
        // IncomingOutgoing is the mask of both flags, so a building with either one is listed.
        if ((data.m_flags & Building.Flags.IncomingOutgoing) != Building.Flags.None)
        {
            AddOutsideConnection(building);
        }
    }

    private void QueueBuildingUpdate(ushort building)
    {
        // Example: building 200 sets bit 8 of word 3, because 200 >> 6 = 3 and 200 & 63 = 8.
        m_updatedBuildings[building >> 6] |= 1uL << building;
        m_buildingsUpdated = true;
    }

    // The fine cell holds the building in a chain through m_nextGridBuilding; the coarse cell (6 x
    // 6 fine cells, one render group) in a chain through m_nextGridBuilding2.
    private void GetGridCells(Vector3 position, out int fineIndex, out int coarseIndex)
    {
        // Truncation after adding 135 rounds down for positions on the grid. Example: x = -100
        // gives 133.44, so column 133, and x = 1000 gives 150.6, so column 150, whose coarse
        // column is 25. Positions off the grid fall into the edge cells.
        int x = Mathf.Clamp((int)(position.x / BUILDINGGRID_CELL_SIZE + 135f), 0, BUILDINGGRID_RESOLUTION - 1);
        int z = Mathf.Clamp((int)(position.z / BUILDINGGRID_CELL_SIZE + 135f), 0, BUILDINGGRID_RESOLUTION - 1);
        fineIndex = z * BUILDINGGRID_RESOLUTION + x;
        coarseIndex = z / 6 * 45 + x / 6;
    }

    /// <summary>
    /// Pushes the building at the front of both cell chains. The chains are filed by position, so a
    /// linked building's position may change only between RemoveFromGrid and AddToGrid.
    /// </summary>
    private void AddToGrid(ushort building, ref Building data)
    {
        int fineIndex;
        int coarseIndex;
        GetGridCells(data.m_position, out fineIndex, out coarseIndex);
        data.m_nextGridBuilding = m_buildingGrid[fineIndex];
        m_buildingGrid[fineIndex] = building;
        data.m_nextGridBuilding2 = m_buildingGrid2[coarseIndex];
        m_buildingGrid2[coarseIndex] = building;
    }

    /// <summary>
    /// Unlinks the building from both chains by walking from the head with the previous link. When
    /// it is not found, the chains stay as they are; its own links are cleared either way.
    /// </summary>
    private void RemoveFromGrid(ushort building, ref Building data)
    {
        int fineIndex;
        int coarseIndex;
        GetGridCells(data.m_position, out fineIndex, out coarseIndex);
        ushort previous = 0;
        ushort current = m_buildingGrid[fineIndex];
        int count = 0;
        while (current != 0)
        {
            ushort next = m_buildings.m_buffer[current].m_nextGridBuilding;
            if (current == building)
            {
                if (previous == 0)
                {
                    m_buildingGrid[fineIndex] = next;
                }
                else
                {
                    m_buildings.m_buffer[previous].m_nextGridBuilding = next;
                }
                break;
            }
            previous = current;
            current = next;
            if (++count > MAX_BUILDING_COUNT)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }
        data.m_nextGridBuilding = 0;
        previous = 0;
        current = m_buildingGrid2[coarseIndex];
        count = 0;
        while (current != 0)
        {
            ushort next = m_buildings.m_buffer[current].m_nextGridBuilding2;
            if (current == building)
            {
                if (previous == 0)
                {
                    m_buildingGrid2[coarseIndex] = next;
                }
                else
                {
                    m_buildings.m_buffer[previous].m_nextGridBuilding2 = next;
                }
                break;
            }
            previous = current;
            current = next;
            if (++count > MAX_BUILDING_COUNT)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }
        data.m_nextGridBuilding2 = 0;
    }

    private void AddToServiceList(ushort building, BuildingInfo info)
    {
        int index = ItemClass.GetPublicServiceIndex(info.m_class.m_service);
        if (index != -1)
        {
            m_serviceBuildings[index].Add(building);
        }
    }

    // With no prefab known, the building is looked for in every list.
    private void RemoveFromServiceList(ushort building, BuildingInfo info)
    {
        // An index of -1 with a prefab matches no list, so buildings of services outside the
        // public range are never looked for.
        int index = ((object)info != null) ? ItemClass.GetPublicServiceIndex(info.m_class.m_service) : -1;
        for (int i = 0; i < m_serviceBuildings.Length; i++)
        {
            if (i == index || ((object)info == null))
            {
                m_serviceBuildings[i].Remove(building);
            }
        }
    }

    // The live buildings of a city service (Road to PlayerIndustry); null for any other service.
    public FastList<ushort> GetServiceBuildings(ItemClass.Service service)
    {
        // The list returned is the live one, not a copy, so it changes as buildings are added or
        // removed.
        int index = ItemClass.GetPublicServiceIndex(service);
        if (index == -1)
        {
            return null;
        }
        if (m_serviceBuildingsPending)
        {
            RefreshServiceBuildings();
        }
        return m_serviceBuildings[index];
    }

    // Builds the service lists again from the buffer. Until loading has finished, prefabs may still
    // be bound later, so the lists are built again on the next call.
    private void RefreshServiceBuildings()
    {
        // The flag is checked again under the lock, so when two callers race only the first
        // rebuilds and the second returns at once.
        lock (m_serviceBuildings)
        {
            if (!m_serviceBuildingsPending)
            {
                return;
            }
            for (int i = 0; i < m_serviceBuildings.Length; i++)
            {
                m_serviceBuildings[i].Clear();
            }
            for (int j = 1; j < MAX_BUILDING_COUNT; j++)
            {
                // Only created, undeleted buildings with a prefab are listed. Slot 0 is skipped as
                // the id for none.
                if ((m_buildings.m_buffer[j].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) == Building.Flags.Created)
                {
                    BuildingInfo info = m_buildings.m_buffer[j].Info;
                    if ((object)info != null)
                    {
                        AddToServiceList((ushort)j, info);
                    }
                }
            }
            // The flag stays set until simulation data has loaded, so each call during loading
            // rebuilds the lists and late-bound prefabs are picked up.
            m_serviceBuildingsPending = !Singleton<LoadingManager>.instance.m_simulationDataLoaded;
        }
    }

    private void AddOutsideConnection(ushort building)
    {
        // Spins on the timed lock until it is held. The duplicate scan below keeps one entry per
        // building, so an InitializeBuilding repeated for the same building does not list it
        // twice.
        while (!Monitor.TryEnter(m_outsideConnections, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            for (int i = 0; i < m_outsideConnections.m_size; i++)
            {
                if (m_outsideConnections.m_buffer[i] == building)
                {
                    return;
                }
            }
            m_outsideConnections.Add(building);
        }
        finally
        {
            Monitor.Exit(m_outsideConnections);
        }
    }

    /// <summary>
    /// Waits for the same lock as the add, so a removal never overlaps a scan of the list.
    /// </summary>
    private void RemoveOutsideConnection(ushort building)
    {
        while (!Monitor.TryEnter(m_outsideConnections, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            m_outsideConnections.Remove(building);
        }
        finally
        {
            Monitor.Exit(m_outsideConnections);
        }
    }

    // Counts the outside connections (buildings flagged Incoming and/or Outgoing) of the service;
    // a sub-service of None counts every sub-service.
    public void CalculateOutsideConnectionCount(ItemClass.Service service, ItemClass.SubService subService, out int incoming, out int outgoing)
    {
        incoming = 0;
        outgoing = 0;
        while (!Monitor.TryEnter(m_outsideConnections, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            for (int i = 0; i < m_outsideConnections.m_size; i++)
            {
                ushort building = m_outsideConnections.m_buffer[i];
                Building.Flags flags = m_buildings.m_buffer[building].m_flags;
                // Entries for buildings already deleted are skipped, which covers the teardown
                // before their removal from the list.
                if ((flags & (Building.Flags.Created | Building.Flags.Deleted)) != Building.Flags.Created)
                {
                    continue;
                }
                BuildingInfo info = m_buildings.m_buffer[building].Info;
                if ((object)info == null || info.m_class.m_service != service || (subService != ItemClass.SubService.None && info.m_class.m_subService != subService))
                {
                    continue;
                }
                // A building flagged both ways counts once on each side. Example: one two-way
                // building and one incoming-only one give incoming 2, outgoing 1.
                if ((flags & Building.Flags.Incoming) != Building.Flags.None)
                {
                    incoming++;
                }
                if ((flags & Building.Flags.Outgoing) != Building.Flags.None)
                {
                    outgoing++;
                }
            }
        }
        finally
        {
            Monitor.Exit(m_outsideConnections);
        }
    }

    // Marks the building's render instance for rebuilding and, with updateGroup, the render group
    // that holds it.
    public void UpdateBuildingRenderer(ushort building, bool updateGroup)
    {
        // Building 0 and empty slots are skipped, which is why release and move refresh the
        // renderer while the flags are still set.
        if (building == 0 || m_buildings.m_buffer[building].m_flags == Building.Flags.None)
        {
            return;
        }
        RenderManager renderManager = Singleton<RenderManager>.instance;
        renderManager.UpdateInstance(building);
        if (updateGroup)
        {
            BuildingInfo info = m_buildings.m_buffer[building].Info;
            if ((object)info != null)
            {
                int x;
                int z;
                GetRenderGroup(m_buildings.m_buffer[building].m_position, out x, out z);
                // Only the group layer of the building's prefab is rebuilt. Without a prefab, only
                // the instance is updated.
                renderManager.UpdateGroup(x, z, info.m_prefabDataLayer);
            }
        }
    }

    private static void GetRenderGroup(Vector3 position, out int x, out int z)
    {
        // Same mapping as GetGridCells but on the render-group grid: centred on the origin and
        // clamped to the edge groups.
        x = Mathf.Clamp((int)(position.x / RenderManager.GROUP_CELL_SIZE + RenderManager.GROUP_RESOLUTION * 0.5f), 0, RenderManager.GROUP_RESOLUTION - 1);
        z = Mathf.Clamp((int)(position.z / RenderManager.GROUP_CELL_SIZE + RenderManager.GROUP_RESOLUTION * 0.5f), 0, RenderManager.GROUP_RESOLUTION - 1);
    }

    // The colour map is repainted for the marked range by UpdateColorMap.
    public void UpdateBuildingColors()
    {
        // Marks every slot, 0 to 49151, for the next repaint.
        UpdateBuildingColors(0, MAX_BUILDING_COUNT - 1);
    }

    public void UpdateBuildingColors(ushort building)
    {
        UpdateBuildingColors(building, building);
    }

    /// <summary>
    /// Widens the pending range under the lock and never narrows it; UpdateColorMap takes the range
    /// and resets it.
    /// </summary>
    public void UpdateBuildingColors(ushort minBuilding, ushort maxBuilding)
    {
        while (!Monitor.TryEnter(m_colorUpdateLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            m_colorUpdateMin = Mathf.Min(m_colorUpdateMin, minBuilding);
            m_colorUpdateMax = Mathf.Max(m_colorUpdateMax, maxBuilding);
        }
        finally
        {
            Monitor.Exit(m_colorUpdateLock);
        }
    }

    // The problem icons are drawn in the notification layer of the building's render group, which
    // is rebuilt when they change. Problems that appear count for this cycle's summary at once.
    public void UpdateNotifications(ushort building, Notification.Problem oldProblems, Notification.Problem newProblems)
    {
        // Nothing happens when the problems are unchanged or the slot is empty or 0.
        if (oldProblems == newProblems || building == 0 || m_buildings.m_buffer[building].m_flags == Building.Flags.None)
        {
            return;
        }
        int x;
        int z;
        GetRenderGroup(m_buildings.m_buffer[building].m_position, out x, out z);
        Singleton<RenderManager>.instance.UpdateGroup(x, z, Singleton<NotificationManager>.instance.m_notificationLayer);
        // Only bits are added here, so a problem that clears stays in this summary until the
        // summary itself is reset.
        m_currentBuildingProblems |= newProblems;
    }

    // A sub-building is named after the building it belongs to.
    public string GetBuildingName(ushort building, InstanceID caller)
    {
        if (building == 0 || m_buildings.m_buffer[building].m_flags == Building.Flags.None)
        {
            return null;
        }
        // A root building yields 0 here and keeps its own id.
        ushort root = Building.FindParentBuilding(building);
        if (root != 0)
        {
            building = root;
        }
        if ((m_buildings.m_buffer[building].m_flags & Building.Flags.CustomName) != Building.Flags.None)
        {
            InstanceID id = default(InstanceID);
            id.Building = building;
            // A custom-name flag without a stored name falls back to the default title.
            string name = Singleton<InstanceManager>.instance.GetName(id);
            if (name != null)
            {
                return name;
            }
        }
        return GetDefaultBuildingName(building, caller);
    }

    // The title of the building's prefab.
    public string GetDefaultBuildingName(ushort building, InstanceID caller)
    {
        BuildingInfo info = m_buildings.m_buffer[building].Info;
        return ((object)info != null) ? info.GetLocalizedTitle() : null;
    }

    // Yields once: false for building 0 or an empty slot. A sub-building's name is its root's. An
    // empty name, or the default one, clears the custom name.
    public System.Collections.Generic.IEnumerator<bool> SetBuildingName(ushort building, string name)
    {
        // As an iterator, the body runs only when the caller enumerates it, so no name changes
        // until the first MoveNext.
        bool result = false;
        if (building != 0 && m_buildings.m_buffer[building].m_flags != Building.Flags.None)
        {
            ushort root = Building.FindParentBuilding(building);
            if (root != 0)
            {
                building = root;
            }
            InstanceID id = default(InstanceID);
            id.Building = building;
            // Setting the default title clears the flag and stores a null name, so the building
            // follows later changes of its prefab title.
            if (string.IsNullOrEmpty(name) || name == GetDefaultBuildingName(building, InstanceID.Empty))
            {
                m_buildings.m_buffer[building].m_flags &= ~Building.Flags.CustomName;
                Singleton<InstanceManager>.instance.SetName(id, null);
            }
            else
            {
                m_buildings.m_buffer[building].m_flags |= Building.Flags.CustomName;
                Singleton<InstanceManager>.instance.SetName(id, name);
            }
            result = true;
        }
        yield return result;
    }

    // The lot's corners in world space, in order round the lot.
    private Quad2 GetLotQuad(ref Building data)
    {
        // A cell is 8 units, so the half extents are cells × 4. Example: a 2 × 3 lot spans ±8 by
        // ±12, a 16 × 24 rectangle around the building's position.
        float halfWidth = (float)data.m_width * 4f;
        float halfLength = (float)data.m_length * 4f;
        return Quad2.XZ(data.CalculatePosition(new Vector3(0f - halfWidth, 0f, 0f - halfLength)), data.CalculatePosition(new Vector3(0f - halfWidth, 0f, halfLength)), data.CalculatePosition(new Vector3(halfWidth, 0f, halfLength)), data.CalculatePosition(new Vector3(halfWidth, 0f, 0f - halfLength)));
    }

    public bool OverlapQuad(Quad2 quad, float minY, float maxY, ItemClass.CollisionType collisionType, ItemClass.Layer layers, ushort ignoreBuilding, ushort ignoreNode1, ushort ignoreNode2)
    {
        // Without a mask the search stops at the first overlap found.
        return OverlapQuad(quad, minY, maxY, collisionType, layers, ignoreBuilding, ignoreNode1, ignoreNode2, null);
    }

    // True when a building of the given layers stands on the quad within the height range (a
    // building reaches from its base up to its collision height, or else its model's height).
    // Each one found is also marked in buildingMask (one bit a building) when a mask is given.
    // The ignored building and the buildings owning an ignored node don't count.
    public bool OverlapQuad(Quad2 quad, float minY, float maxY, ItemClass.CollisionType collisionType, ItemClass.Layer layers, ushort ignoreBuilding, ushort ignoreNode1, ushort ignoreNode2, ulong[] buildingMask)
    {
        Vector2 min = quad.Min();
        Vector2 max = quad.Max();
        // The cell range is widened by 72 units on each side, because a building is filed only by
        // its centre cell while its lot reaches out from it. Example: a quad between x = 0 and x =
        // 0 gives columns 133 to 136.
        int minX = Mathf.Max((int)((min.x - 72f) / 64f + 135f), 0);
        int minZ = Mathf.Max((int)((min.y - 72f) / 64f + 135f), 0);
        int maxX = Mathf.Min((int)((max.x + 72f) / 64f + 135f), 269);
        int maxZ = Mathf.Min((int)((max.y + 72f) / 64f + 135f), 269);
        bool result = false;
        for (int i = minZ; i <= maxZ; i++)
        {
            for (int j = minX; j <= maxX; j++)
            {
                ushort building = m_buildingGrid[i * 270 + j];
                int count = 0;
                while (building != 0)
                {
                    if (building != ignoreBuilding && (m_buildings.m_buffer[building].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) == Building.Flags.Created)
                    {
                        BuildingInfo info = m_buildings.m_buffer[building].Info;
                        if ((object)info != null && (info.m_class.m_layer & layers) != ItemClass.Layer.None && (ignoreNode1 == 0 || !m_buildings.m_buffer[building].ContainsNode(ignoreNode1)) && (ignoreNode2 == 0 || !m_buildings.m_buffer[building].ContainsNode(ignoreNode2)))
                        {
                            float baseY = m_buildings.m_buffer[building].m_position.y;
                            float height = (info.m_collisionHeight > 0f) ? info.m_collisionHeight : info.m_size.y;
                            // The height ranges overlap when the base is not above maxY and the
                            // top is not below minY. Only then is the more costly quad test run.
                            if (baseY <= maxY && baseY + height >= minY && GetLotQuad(ref m_buildings.m_buffer[building]).Intersect(quad))
                            {
                                if (buildingMask == null)
                                {
                                    return true;
                                }
                                // Same bit layout as m_updatedBuildings: word id >> 6, bit id &
                                // 63. The scan then carries on to find every overlapping building.
                                buildingMask[building >> 6] |= 1uL << building;
                                result = true;
                            }
                        }
                    }
                    building = m_buildings.m_buffer[building].m_nextGridBuilding;
                    if (++count >= MAX_BUILDING_COUNT)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                        break;
                    }
                }
            }
        }
        return result;
    }

    // The nearest building to the point within maxDistance (on the ground plane) with the service
    // and sub-service (None matches any) whose flags hold every required flag and no forbidden one;
    // 0 when there is none.
    public ushort FindBuilding(Vector3 pos, float maxDistance, ItemClass.Service service, ItemClass.SubService subService, Building.Flags flagsRequired, Building.Flags flagsForbidden)
    {
        // Scans the square of cells around the point that covers maxDistance; the circle itself is
        // checked by squared distance below.
        int minX = Mathf.Max((int)((pos.x - maxDistance) / 64f + 135f), 0);
        int minZ = Mathf.Max((int)((pos.z - maxDistance) / 64f + 135f), 0);
        int maxX = Mathf.Min((int)((pos.x + maxDistance) / 64f + 135f), 269);
        int maxZ = Mathf.Min((int)((pos.z + maxDistance) / 64f + 135f), 269);
        ushort result = 0;
        float bestDistance = maxDistance * maxDistance;
        for (int i = minZ; i <= maxZ; i++)
        {
            for (int j = minX; j <= maxX; j++)
            {
                ushort building = m_buildingGrid[i * 270 + j];
                int count = 0;
                while (building != 0)
                {
                    // Keeps a building only when every required flag is set and no forbidden one
                    // is. Example: required Created and forbidden Deleted accepts Created alone
                    // but rejects Created | Deleted.
                    if ((m_buildings.m_buffer[building].m_flags & (flagsRequired | flagsForbidden)) == flagsRequired)
                    {
                        BuildingInfo info = m_buildings.m_buffer[building].Info;
                        if ((object)info != null && (service == ItemClass.Service.None || info.m_class.m_service == service) && (subService == ItemClass.SubService.None || info.m_class.m_subService == subService))
                        {
                            float distance = VectorUtils.LengthSqrXZ(m_buildings.m_buffer[building].m_position - pos);
                            // Strictly smaller, so a building exactly at maxDistance is not found,
                            // and of two equally near buildings the first one met wins.
                            if (distance < bestDistance)
                            {
                                bestDistance = distance;
                                result = building;
                            }
                        }
                    }
                    building = m_buildings.m_buffer[building].m_nextGridBuilding;
                    if (++count >= MAX_BUILDING_COUNT)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                        break;
                    }
                }
            }
        }
        return result;
    }

    // The highest roof of the given layers under the point, lowered smoothly to nothing over 16
    // units outside the lot; 0 when there is none.
    public float SampleSmoothHeight(Vector3 worldPos, ItemClass.Layer layers)
    {
        float result = 0f;
        int minX = Mathf.Max((int)((worldPos.x - 72f) / 64f + 135f), 0);
        int minZ = Mathf.Max((int)((worldPos.z - 72f) / 64f + 135f), 0);
        int maxX = Mathf.Min((int)((worldPos.x + 72f) / 64f + 135f), 269);
        int maxZ = Mathf.Min((int)((worldPos.z + 72f) / 64f + 135f), 269);
        for (int i = minZ; i <= maxZ; i++)
        {
            for (int j = minX; j <= maxX; j++)
            {
                ushort building = m_buildingGrid[i * 270 + j];
                int count = 0;
                while (building != 0)
                {
                    // Hidden buildings are skipped along with deleted ones.
                    if ((m_buildings.m_buffer[building].m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Hidden)) == Building.Flags.Created)
                    {
                        BuildingInfo info = m_buildings.m_buffer[building].Info;
                        if ((object)info != null && (info.m_class.m_layer & layers) != ItemClass.Layer.None)
                        {
                            Vector3 position = m_buildings.m_buffer[building].m_position;
                            Quaternion rotation = Quaternion.AngleAxis(m_buildings.m_buffer[building].m_angle * 57.29578f, Vector3.down);
                            // Brings the point into the building's own frame with the inverse of
                            // the same rotation RelocateBuilding uses.
                            Vector3 local = Quaternion.Inverse(rotation) * (worldPos - position);
                            float outsideX = Mathf.Abs(local.x) - (float)m_buildings.m_buffer[building].m_width * 4f;
                            float outsideZ = Mathf.Abs(local.z) - (float)m_buildings.m_buffer[building].m_length * 4f;
                            // How far the point lies beyond the lot, measured along the axis where
                            // it is farthest out; 0 inside. Example: 2 × 2 lot (half 8), local x =
                            // 12 and z = 0 give 4.
                            float outside = Mathf.Max(Mathf.Max(outsideX, outsideZ), 0f);
                            if (outside < 16f)
                            {
                                // The height falls linearly with that distance. Example: a base of
                                // 10, a height of 20 and 4 units out give 10 + 20 × 0.75 = 25. The
                                // result starts at 0, so it never comes back below 0.
                                result = Mathf.Max(result, position.y + info.m_size.y * (1f - outside / 16f));
                            }
                        }
                    }
                    building = m_buildings.m_buffer[building].m_nextGridBuilding;
                    if (++count >= MAX_BUILDING_COUNT)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                        break;
                    }
                }
            }
        }
        return result;
    }

    // A car parked on the lot keeps its space only while the building stands and has parking;
    // otherwise it is taken away.
    public void UpdateParkingSpaces(ushort building, ref Building data)
    {
        BuildingInfo info = data.Info;
        // A standing building with parking keeps its cars, and the method returns at once.
        if ((data.m_flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Collapsed)) == Building.Flags.Created && (object)info != null && info.m_hasParkingSpaces != VehicleInfo.VehicleType.None)
        {
            return;
        }
        Quad2 lot = GetLotQuad(ref data);
        float minY = data.m_position.y - 16f;
        // The vertical band reaches 16 below the base and at least 16 above it, more if the prefab
        // is taller.
        float maxY = data.m_position.y + Mathf.Max(16f, ((object)info != null) ? info.m_size.y : 0f);
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        VehicleParked[] parked = vehicleManager.m_parkedVehicles.m_buffer;
        // Every parked-vehicle slot but the first is checked against the lot, whatever its place
        // on the map.
        for (int i = 1; i < parked.Length; i++)
        {
            if ((parked[i].m_flags & 3) == 1)
            {
                Vector3 position = parked[i].m_position;
                if (position.y >= minY && position.y <= maxY && lot.Intersect(VectorUtils.XZ(position)))
                {
                    vehicleManager.ReleaseParkedVehicle((ushort)i);
                }
            }
        }
    }

    // A random prefab for a zoned lot: style 0 draws from every prefab that spawns normally, a
    // district style (1-based) only from that style's prefabs. Null when none fits.
    public BuildingInfo GetRandomBuildingInfo(ref Randomizer r, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, int width, int length, BuildingInfo.ZoningMode zoningMode, int style)
    {
        // Before ApplyRefreshBuildings has run, the area lists are empty, so the call logs and
        // returns null.
        if (!m_buildingsRefreshed)
        {
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Random buildings not refreshed yet");
            return null;
        }
        // GetAreaIndex only holds lots of 1 to 4 cells each way and levels below 5.
        if (width < 1 || width > 4 || length < 1 || length > 4 || (int)level < 0 || (int)level > 4 || (ItemClass.GetPrivateSubServiceIndex(subService) == -1 && ItemClass.GetPrivateServiceIndex(service) == -1))
        {
            return null;
        }
        int areaIndex = GetAreaIndex(service, subService, level, width, length, zoningMode);
        FastList<ushort> list;
        if (style > 0)
        {
            // Styles are 1-based, so style s reads position s - 1. A style past the end, or with
            // no list for this area, gives null.
            if (m_styleBuildings == null || style > m_styleBuildings.Length || !m_styleBuildings[style - 1].TryGetValue(areaIndex, out list))
            {
                return null;
            }
        }
        else
        {
            list = m_areaBuildings[areaIndex];
        }
        if (list == null || list.m_size == 0)
        {
            return null;
        }
        // Every entry of the list is equally likely. Example: a list of 5 prefab indices picks one
        // with r.Int32(5).
        return PrefabCollection<BuildingInfo>.GetPrefab(list.m_buffer[r.Int32((uint)list.m_size)]);
    }

    // Fills the area lists from the prefabs as ApplyRefreshBuildingsStyles fills a style's: each
    // zoned prefab goes to its area, then each area also offers the prefabs one cell shorter.
    private void ApplyRefreshBuildings(BuildingInfo[] infos, ushort[] indices, int style)
    {
        for (int i = 0; i < infos.Length; i++)
        {
            BuildingInfo buildingInfo = infos[i];
            // Skipped: null prefabs, prefabs without service, non-automatic placement, and, for
            // style 0 only, prefabs marked not to spawn normally.
            if ((object)buildingInfo == null || buildingInfo.m_class.m_service == ItemClass.Service.None || buildingInfo.m_placementStyle != ItemClass.Placement.Automatic || (buildingInfo.m_dontSpawnNormally && style <= 0))
            {
                continue;
            }
            if (ItemClass.GetPrivateServiceIndex(buildingInfo.m_class.m_service) == -1)
            {
                continue;
            }
            if (buildingInfo.m_cellWidth < 1 || buildingInfo.m_cellWidth > 4 || buildingInfo.m_cellLength < 1 || buildingInfo.m_cellLength > 4)
            {
                // The message is handed to the dispatcher, since it reads the prefab's gameObject
                // name. The prefab is left out of every area list.
                ColossalFramework.Threading.ThreadHelper.dispatcher.Dispatch(new Action(delegate
                {
                    CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid size (" + buildingInfo.gameObject.name + "): " + buildingInfo.m_cellWidth + " x " + buildingInfo.m_cellLength, buildingInfo.gameObject);
                }));
                continue;
            }
            int areaIndex = GetAreaIndex(buildingInfo.m_class.m_service, buildingInfo.m_class.m_subService, buildingInfo.m_class.m_level, buildingInfo.m_cellWidth, buildingInfo.m_cellLength, buildingInfo.m_zoningMode);
            if (m_areaBuildings[areaIndex] == null)
            {
                m_areaBuildings[areaIndex] = new FastList<ushort>();
            }
            // indices runs parallel to infos: the prefab index stored for infos[i] is indices[i].
            m_areaBuildings[areaIndex].Add(indices[i]);
        }
        // Length runs upward, so the merged lists build up: length 4 ends up with lengths 1 to 4.
        for (int j = 0; j < 24; j++)
        {
            for (int k = 0; k < 5; k++)
            {
                for (int l = 0; l < 4; l++)
                {
                    for (int m = 1; m < 4; m++)
                    {
                        // The same digit order as GetAreaIndex, with m as length. Doubling picks
                        // zoning digit 0, so CornerRight lists are never merged. Index - 2 is the
                        // same area one cell shorter. Example: group 0, level 0, width 1, length 2
                        // gives index 2, with source 0 (length 1).
                        int index = ((j * 5 + k) * 4 + l) * 4 + m;
                        index *= 2;
                        FastList<ushort> source = m_areaBuildings[index - 2];
                        if (source == null)
                        {
                            continue;
                        }
                        if (m_areaBuildings[index] == null)
                        {
                            // An area with no prefabs of its own takes the shorter area's list
                            // object itself, not a copy.
                            m_areaBuildings[index] = source;
                            continue;
                        }
                        FastList<ushort> target = m_areaBuildings[index];
                        for (int n = 0; n < source.m_size; n++)
                        {
                            target.Add(source.m_buffer[n]);
                        }
                    }
                }
            }
        }
        // The area lists are ready; GetRandomBuildingInfo may pick from them from now on.
        m_buildingsRefreshed = true;
    }
}
