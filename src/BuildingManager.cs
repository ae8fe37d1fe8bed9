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
    public event BuildingCreatedHandler EventBuildingCreated;
    public event BuildingRelocatedHandler EventBuildingRelocated;
    public event BuildingReleasedHandler EventBuildingReleased;

    public const float BUILDINGGRID_CELL_SIZE = 64f;
    public const int BUILDINGGRID_RESOLUTION = 270;
    public const int MAX_BUILDING_COUNT = 49152;
    public const int MAX_OUTSIDE_CONNECTIONS = 4;
    public const int MAX_MAP_BUILDINGS = 8192;
    public const int MAX_ASSET_BUILDINGS = 1024;

    /// <summary>
    /// Packs the area key as a mixed-radix number: service slot, then level (5 values), then two
    /// footprint sides (1 to 4 each, so 4 values each), then one zoning bit. Private sub-services
    /// take slots from 8 up, and plain private services take the low slots. For example, slot 0,
    /// level 0, width 2, length 3 and zoning mode 0 gives ((0*4+1)*4+2)*2+0 = 12. Width and length
    /// must stay in 1..4, and level must stay below 5, or the key spills into the next slot's
    /// range.
    /// </summary>
    private static int GetAreaIndex(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, int width, int length, BuildingInfo.ZoningMode zoningMode)
    {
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
        if (zoningMode == BuildingInfo.ZoningMode.CornerRight)
        {
            // CornerRight swaps the order of the sides and forces the last bit to 1. A corner lot
            // of width w and length l therefore shares a key with an ordinary lot of width l and
            // length w whose zoning-mode bit is 1.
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

    protected override void Awake()
    {
        base.Awake();
        m_buildings = new Array16<Building>(MAX_BUILDING_COUNT);
        // One bit per building: 49152 / 64 = 768 ulongs.
        m_updatedBuildings = new ulong[49152 / 64];
        // Fine grid of 270 x 270 cells, each 64 units wide, covering 17280 units per side. Each
        // cell holds the head of a chain linked through m_nextGridBuilding.
        m_buildingGrid = new ushort[BUILDINGGRID_RESOLUTION * BUILDINGGRID_RESOLUTION];
        // Coarse grid with one cell per render group. 270 / 45 = 6, so each coarse cell covers 6 x
        // 6 fine cells. Its chains are linked through m_nextGridBuilding2.
        m_buildingGrid2 = new ushort[45 * 45];
        // 3840 = 24 service slots * 5 levels * 4 * 4 * 2, the full range GetAreaIndex can return.
        m_areaBuildings = new FastList<ushort>[3840];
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
        m_audioGroup = new AudioGroup(3, new SavedFloat(Settings.effectAudioVolume, Settings.gameSettingsFile, DefaultSettings.effectAudioVolume, true));
        m_colorUpdateLock = new object();
        // Min 0 and max 0 leave slot 0 pending, so the first UpdateColorMap call writes the
        // reserved pixel.
        m_colorUpdateMin = 0;
        m_colorUpdateMax = 0;
        m_tempMonumentEffect = new MonumentAI.EffectData[16];
        m_finalMonumentEffect = new MonumentAI.EffectData[16];
        Singleton<LoadingManager>.instance.m_metaDataReady += new LoadingManager.MetaDataReadyHandler(CreateRelay);
        Singleton<LoadingManager>.instance.m_levelUnloaded += new LoadingManager.LevelUnloadedHandler(ReleaseRelay);
        ushort b;
        // Slot 0 is taken once here and never handed out, so 0 can mean "no building" in the grids
        // and in the m_nextGridBuilding chains. The render loops stop on 0 for the same reason.
        this.m_buildings.CreateItem(out b);
    }

    /// <summary>
    /// The atlases may also be freed in DestroyProperties. Each field is set to null after it is
    /// destroyed, so whichever runs second skips it.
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
    /// Gives each style its own map from an int key to building lists, each created with room for
    /// 64 keys. It must run before anything indexes m_styleBuildings.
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
    /// Safe to call more than once: each wrapper is created only if it is missing. ReleaseRelay
    /// frees them again when a level is unloaded or this manager is destroyed.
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

    public override void InitializeProperties(BuildingProperties properties)
    {
        base.InitializeProperties(properties);
        // Each effect is optional. Every one set up here is released again in DestroyProperties.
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
            m_highlightMaterial = new Material(m_properties.m_highlightMaterial);
        }
        // The meshes are built only once and kept across property reloads. OnDestroy frees them.
        if (m_highlightMesh == null)
        {
            CreateHighlightMesh();
        }
        if (m_highlightMesh2 == null)
        {
            CreateHighlightMeshCircular();
        }
        m_cityNameGroups = properties.m_cityNameGroups.FindGroup(Singleton<SimulationManager>.instance.m_metaData.m_environment);
        Singleton<UnlockManager>.instance.m_milestonesUpdated += new System.Action(RefreshUnlocks);
    }

    /// <summary>
    /// Acts only when the given properties are the ones in use, so passing another instance
    /// releases nothing here but still reaches the base class.
    /// </summary>
    public override void DestroyProperties(BuildingProperties properties)
    {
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
            // Removes the same handler that InitializeProperties adds, so repeated loads don't
            // stack RefreshUnlocks calls.
            Singleton<UnlockManager>.instance.m_milestonesUpdated -= new System.Action(RefreshUnlocks);
        }
        base.DestroyProperties(properties);
    }

    /// <summary>
    /// Runs only when the tool controller is in game mode. Buildings with no m_unlocked setting are
    /// skipped and do not count toward the award.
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
                            // Any building still locked blocks the award on this pass. The award
                            // is checked again on the next milestone update.
                            flag = false;
                        }
                    }
                }
            }
            // Granted only when every tracked building is unlocked, achievements are not turned
            // off for this city, and the award has not already been earned.
            if (flag && Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True && !PlatformService.achievements["IWantItAll"].achieved)
            {
                PlatformService.achievements["IWantItAll"].Unlock();
            }
        }
    }

    /// <summary>
    /// Returns true only when it consumed a pending range. When the range is empty (max &lt; min)
    /// or coverage is still being computed, the range is left in place and the method returns
    /// false.
    /// </summary>
    public bool UpdateColorMap(Texture2D colorMap)
    {
        if (m_colorUpdateMax >= m_colorUpdateMin)
        {
            if (Singleton<CoverageManager>.instance.WaitingForIt())
            {
                return false;
            }
            int num;
            int num2;
            // Spins until the lock is taken. Each try waits at most SYNCHRONIZE_TIMEOUT, so the
            // loop keeps retrying rather than giving up.
            while (!Monitor.TryEnter(m_colorUpdateLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
            {
            }
            try
            {
                num = m_colorUpdateMin;
                num2 = m_colorUpdateMax;
                // Resets to an empty range (min = MAX_BUILDING_COUNT, max = -1), so the next
                // marked building sets both bounds on its own. The range is copied and cleared
                // under the lock, so marks made during the pixel loop below are kept for the next
                // call.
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
                // Unused slots, with no flags set, keep whatever pixel they already had.
                if (m_buildings.m_buffer[i].m_flags != Building.Flags.None)
                {
                    int num3;
                    int num4;
                    RenderManager.GetColorLocation((uint)i, out num3, out num4);
                    BuildingInfo info = m_buildings.m_buffer[i].Info;
                    Color color = info.m_buildingAI.GetColor((ushort)i, ref m_buildings.m_buffer[i], currentMode);
                    colorMap.SetPixel(num3, num4, color);
                }
            }
            // Slot 0 never holds a building, so its pixel is set by hand. It gets the neutral
            // colour inside an info view and white otherwise.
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
    /// Binds the shared atlases to the building layer material, for each property that material
    /// has. An atlas that is still null is bound as null.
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


    protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo)
    {
        FastList<RenderGroup> renderedGroups = Singleton<RenderManager>.instance.m_renderedGroups;
        for (int i = 0; i < renderedGroups.m_size; i++)
        {
            RenderGroup renderGroup = renderedGroups.m_buffer[i];
            // The notification layer is always removed here, so these loops never draw it.
            int num = renderGroup.m_layersRendered & ~(1 << Singleton<NotificationManager>.instance.m_notificationLayer);
            if (renderGroup.m_instanceMask != 0)
            {
                // Layers in the instance mask are drawn per building from the fine grid. Only the
                // layers left over come from the coarse grid, so no layer is drawn twice.
                num &= ~renderGroup.m_instanceMask;
                // Maps the render group to its fine-grid block. For example, m_x = 3 covers fine
                // columns 3*270/45 = 18 through 4*270/45 - 1 = 23.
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
                            // A chain longer than the building capacity must contain a cycle, so
                            // the walk stops and logs the error instead of looping forever.
                            if (++num8 >= 49152)
                            {
                                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                                break;
                            }
                        }
                    }
                }
            }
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
            // Runs for every loaded prefab before the m_rendered check, because that check reads
            // the state this call updates.
            prefab.UpdatePrefabInstances();
            if (prefab.m_rendered)
            {
                if (prefab.m_lodCount != 0)
                {
                    Building.RenderLod(cameraInfo, prefab);
                }
                if (prefab.m_subMeshes != null)
                {
                    // Walks sub-meshes two levels deep; deeper levels are not drawn here. Only the
                    // first level checks m_rendered.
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
        // Shared sub-infos are drawn at their low level of detail after all prefabs.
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

    public int m_buildingCount;
    public int m_infoCount;
    public bool m_abandonmentDisabled;
    public bool m_firesDisabled;
    [NonSerialized] public Array16<Building> m_buildings;
    [NonSerialized] public ulong[] m_updatedBuildings;
    [NonSerialized] public bool m_buildingsUpdated;
    [NonSerialized] public ushort[] m_buildingGrid;
    [NonSerialized] public ushort[] m_buildingGrid2;
    [NonSerialized] public MaterialPropertyBlock m_materialBlock;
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
    [NonSerialized] public Notification.Problem m_currentBuildingProblems;
    [NonSerialized] public MonumentAI.EffectData[] m_tempMonumentEffect;
    [NonSerialized] public MonumentAI.EffectData[] m_finalMonumentEffect;
    [NonSerialized] public CityNameGroups.Environment m_cityNameGroups;
    [NonSerialized] public LevelUpWrapper m_LevelUpWrapper;
    [NonSerialized] public BuildingWrapper m_BuildingWrapper;

    public Texture2D m_lodRgbAtlas;
    public Texture2D m_lodXysAtlas;
    public Texture2D m_lodAciAtlas;

    private FastList<ushort>[] m_areaBuildings;
    private System.Collections.Generic.Dictionary<int, FastList<ushort>>[] m_styleBuildings;
    private FastList<ushort>[] m_serviceBuildings;
    private FastList<ushort> m_outsideConnections;
    private System.Collections.Generic.HashSet<ushort> m_roadCheckNeeded;
    private FastList<ushort> m_terrainHeightUpdateNeeded;
    private Mesh m_highlightMesh;
    private Mesh m_highlightMesh2;
    private Material m_highlightMaterial;
    private int m_buildingLayer;
    private int m_colorUpdateMin;
    private int m_colorUpdateMax;
    private object m_colorUpdateLock;
    private bool m_buildingsRefreshed;
    private bool m_updatingNotifications;
}
