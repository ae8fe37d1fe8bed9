/*
 * Describes one vehicle prefab: type flags, motion tuning, doors, trailers, sub-meshes and
 * effects, plus runtime data derived from them. InitializePrefab requires a class and generated
 * info. It takes the mesh and material from the object's components and derives the large-vehicle
 * flag, four variation colors and render distances. It then initializes sub-meshes, effects and
 * the AI. DestroyPrefab releases these and calls the base last, while RefreshLevelOfDetail
 * reapplies the same distance caps. Editor helpers clone sub-mesh infos and draw gizmos for tyres,
 * doors and attach points; the NonSerialized fields are derived at runtime rather than saved.
 */
using ColossalFramework;
using System;
using UnityEngine;

public class VehicleInfo : VehicleInfoBase
{
    /// <summary>
    /// Each member is a distinct power of two, so a vehicle can combine types; All is 65535, which
    /// sets all 16 low bits and so covers every listed type up to Rocket (32768).
    /// </summary>
    [Flags]
    public enum VehicleType
    {
        None = 0,
        Car = 1,
        Metro = 2,
        Train = 4,
        Ship = 8,
        Plane = 16,
        Bicycle = 32,
        Tram = 64,
        Helicopter = 128,
        Meteor = 256,
        Vortex = 512,
        Ferry = 1024,
        Monorail = 2048,
        CableCar = 4096,
        Blimp = 8192,
        Balloon = 16384,
        Rocket = 32768,
        All = 65535
    }

    [Serializable]
    public class MeshInfo
    {
        public MeshInfo()
        {
        }

        /// <summary>
        /// Copies field by field, so m_subInfo still references the same sub-info object until
        /// EditorInstantiateProperties swaps it for a clone.
        /// </summary>
        public MeshInfo(MeshInfo other)
        {
            m_subInfo = other.m_subInfo;
            m_vehicleFlagsRequired = other.m_vehicleFlagsRequired;
            m_vehicleFlagsForbidden = other.m_vehicleFlagsForbidden;
            m_parkedFlagsRequired = other.m_parkedFlagsRequired;
            m_parkedFlagsForbidden = other.m_parkedFlagsForbidden;
            m_variationMask = other.m_variationMask;
        }

        /// <summary>
        /// Instantiates the sub-info's GameObject and repoints m_subInfo at the clone's component,
        /// so later edits act on the copy.
        /// </summary>
        public void EditorInstantiateProperties()
        {
            if (m_subInfo != null)
            {
                GameObject gameObject = UnityEngine.Object.Instantiate(m_subInfo.gameObject);
                VehicleInfoBase subInfo = gameObject.GetComponent<VehicleInfoBase>();
                subInfo.EditorInstantiateProperties();
                m_subInfo = subInfo;
            }
        }

        public VehicleInfoBase m_subInfo;

        [BitMask]
        public Vehicle.Flags m_vehicleFlagsRequired;

        [BitMask]
        public Vehicle.Flags m_vehicleFlagsForbidden;

        [BitMask]
        public VehicleParked.Flags m_parkedFlagsRequired;

        [BitMask]
        public VehicleParked.Flags m_parkedFlagsForbidden;

        public int m_variationMask;
    }

    [Serializable]
    public struct Effect
    {
        public EffectInfo m_effect;

        [BitMask]
        public Vehicle.Flags m_vehicleFlagsRequired;

        [BitMask]
        public Vehicle.Flags m_vehicleFlagsForbidden;

        [BitMask]
        public VehicleParked.Flags m_parkedFlagsRequired;

        [BitMask]
        public VehicleParked.Flags m_parkedFlagsForbidden;
    }

    /// <summary>
    /// Both equals Enter | Exit (1 + 2), while Load is a separate bit (16) that can be added to
    /// either.
    /// </summary>
    [Flags]
    public enum DoorType
    {
        Enter = 1,
        Exit = 2,
        Both = 3,
        Load = 16
    }

    [Serializable]
    public struct VehicleDoor
    {
        public DoorType m_type;

        public Vector3 m_location;
    }

    [Serializable]
    public struct VehicleTrailer
    {
        public VehicleInfo m_info;

        public int m_probability;

        public int m_invertProbability;
    }

    public override void InitializePrefab()
    {
        base.InitializePrefab();
        // A missing class or generated info throws PrefabException before any mesh or color state
        // is read.
        if (m_class == null)
        {
            throw new PrefabException(this, "Class missing");
        }
        if (m_generatedInfo == null)
        {
            throw new PrefabException(this, "Generated info missing");
        }
        // True when any listed type bit is set; e.g. Car | Plane is large through the Plane bit,
        // while Car or Train alone is not. Large vehicles skip the 2000 render-distance cap below.
        m_isLargeVehicle = ((m_vehicleType & (VehicleType.Ship | VehicleType.Plane | VehicleType.Helicopter | VehicleType.Meteor | VehicleType.Vortex | VehicleType.Ferry | VehicleType.Blimp | VehicleType.Balloon | VehicleType.Rocket)) != VehicleType.None);
        // Records whether the main material supplied colors; if not, the first sub-mesh with a
        // sub-info provides them.
        bool colorSet = false;
        MeshFilter meshFilter = GetComponent<MeshFilter>();
        if (meshFilter != null && meshFilter.sharedMesh != null)
        {
            m_mesh = meshFilter.sharedMesh;
            m_material = GetComponent<Renderer>().sharedMaterial;
            if (m_material == null)
            {
                throw new PrefabException(this, "Material missing");
            }
            // The "Effect" render type suppresses the DXT5 and missing-LOD warnings below.
            string tag = m_material.GetTag("RenderType", false);
            if (m_generatedInfo.m_size == Vector3.zero)
            {
                throw new PrefabException(this, "Generated info has zero size");
            }
            // The first prefab initialized with a generated info claims it; any later prefab
            // sharing that info must use the identical mesh object or initialization throws.
            if (m_generatedInfo.m_vehicleInfo != null)
            {
                if (m_generatedInfo.m_vehicleInfo.m_mesh != m_mesh)
                {
                    throw new PrefabException(this, "Same generated info but different mesh (" + m_generatedInfo.m_vehicleInfo.gameObject.name + ")");
                }
            }
            else
            {
                m_generatedInfo.m_vehicleInfo = this;
            }
            if (m_generatedInfo.m_tyres == null || m_generatedInfo.m_tyres.Length == 0)
            {
                CODebugBase<LogChannel>.Warn(LogChannel.Core, "Tyre array is null or zero size: " + gameObject.name, gameObject);
                // Replaces missing tyres with one entry at the origin; w is the radius drawn by
                // the gizmo code, here 1.
                m_generatedInfo.m_tyres = new Vector4[]
                {
                    new Vector4(0f, 0f, 0f, 1f)
                };
            }
            Texture2D diffuse = m_material.mainTexture as Texture2D;
            // Only warns; a DXT5 diffuse does not stop initialization.
            if (diffuse != null && diffuse.format == TextureFormat.DXT5 && tag != "Effect")
            {
                CODebugBase<LogChannel>.Warn(LogChannel.Core, "Diffuse is DXT5: " + gameObject.name, gameObject);
            }
            if (m_lodObject != null)
            {
                meshFilter = m_lodObject.GetComponent<MeshFilter>();
                m_lodMesh = meshFilter.sharedMesh;
                m_lodMaterial = m_lodObject.GetComponent<Renderer>().sharedMaterial;
                // A shader mismatch between LOD and main material is reported but tolerated.
                if (m_lodMaterial.shader != m_material.shader)
                {
                    CODebugBase<LogChannel>.Warn(LogChannel.Core, "LOD has different shader: " + gameObject.name, gameObject);
                }
            }
            else if (tag != "Effect")
            {
                CODebugBase<LogChannel>.Warn(LogChannel.Core, "LOD missing: " + gameObject.name, gameObject);
            }
            InitMeshInfo(m_generatedInfo.m_size);
            // With variations the four colors come from the _ColorV0 to _ColorV3 material
            // properties; otherwise all four equal the main color, so any variation index yields
            // the same tint.
            if (m_useColorVariations)
            {
                m_color0 = m_material.GetColor("_ColorV0");
                m_color1 = m_material.GetColor("_ColorV1");
                m_color2 = m_material.GetColor("_ColorV2");
                m_color3 = m_material.GetColor("_ColorV3");
            }
            else
            {
                m_color0 = m_material.color;
                m_color1 = m_material.color;
                m_color2 = m_material.color;
                m_color3 = m_material.color;
            }
            colorSet = true;
        }
        else
        {
            // Without a main mesh the colors start white and colorSet stays false, letting a
            // sub-mesh material override them.
            m_color0 = Color.white;
            m_color1 = Color.white;
            m_color2 = Color.white;
            m_color3 = Color.white;
        }
        if (m_subMeshes != null)
        {
            for (int i = 0; i < m_subMeshes.Length; i++)
            {
                // Casting to object compares the plain reference, bypassing UnityEngine.Object's
                // overloaded equality that also treats destroyed objects as null.
                if ((object)m_subMeshes[i].m_subInfo != null)
                {
                    if (!(m_subMeshes[i].m_subInfo is VehicleInfoSub))
                    {
                        throw new PrefabException(this, "Submesh (" + m_subMeshes[i].m_subInfo.gameObject.name + ") is not VehicleInfoSub");
                    }
                    m_subMeshes[i].m_subInfo.InitializePrefab();
                    // Runs after the sub-info's own initialization, so its computed distance is
                    // available; the parent keeps the larger of the two.
                    m_maxRenderDistance = Mathf.Max(m_maxRenderDistance, m_subMeshes[i].m_subInfo.m_maxRenderDistance);
                    if (!colorSet)
                    {
                        // Only the first sub-mesh that reaches here sets the colors, because
                        // colorSet is then true.
                        m_color0 = m_subMeshes[i].m_subInfo.m_material.color;
                        m_color1 = m_subMeshes[i].m_subInfo.m_material.color;
                        m_color2 = m_subMeshes[i].m_subInfo.m_material.color;
                        m_color3 = m_subMeshes[i].m_subInfo.m_material.color;
                        colorSet = true;
                    }
                }
            }
        }
        if (m_effects != null)
        {
            for (int j = 0; j < m_effects.Length; j++)
            {
                if (m_effects[j].m_effect != null)
                {
                    m_effects[j].m_effect.InitializeEffect();
                }
            }
        }
        // Non-large vehicles are capped at 2000 even if a sub-mesh raised the distance above it.
        if (!m_isLargeVehicle)
        {
            m_maxRenderDistance = Mathf.Min(m_maxRenderDistance, 2000f);
        }
        // With a LOD mesh the switch happens at 20% of max distance, capped at 1000: max 2000
        // gives 400, max 6000 gives 1200 which is capped to 1000. Without one, the full mesh is
        // used up to the max distance.
        if (m_lodMesh != null)
        {
            m_lodRenderDistance = Mathf.Min(m_maxRenderDistance * 0.2f, 1000f);
        }
        else
        {
            m_lodRenderDistance = m_maxRenderDistance;
        }
        // The AI is fetched only when not already set, and m_info is assigned before InitializeAI
        // so the AI sees its prefab during setup.
        if (m_vehicleAI == null)
        {
            m_vehicleAI = GetComponent<VehicleAI>();
            m_vehicleAI.m_info = this;
            m_vehicleAI.InitializeAI();
        }
    }

    public override void DestroyPrefab()
    {
        // Releases the parts that InitializePrefab set up (mesh info, sub-meshes, effects, AI)
        // before the base teardown.
        DestroyMeshInfo();
        if (m_subMeshes != null)
        {
            for (int i = 0; i < m_subMeshes.Length; i++)
            {
                if ((object)m_subMeshes[i].m_subInfo != null)
                {
                    m_subMeshes[i].m_subInfo.DestroyPrefab();
                }
            }
        }
        if (m_effects != null)
        {
            for (int j = 0; j < m_effects.Length; j++)
            {
                if (m_effects[j].m_effect != null)
                {
                    m_effects[j].m_effect.ReleaseEffect();
                }
            }
        }
        if (m_vehicleAI != null)
        {
            m_vehicleAI.ReleaseAI();
            // Clearing the reference lets a later InitializePrefab fetch and initialize the AI
            // again through its null check.
            m_vehicleAI = null;
        }
        base.DestroyPrefab();
    }

    public override void RefreshLevelOfDetail()
    {
        // Without a main mesh there is no size-based refresh; the caps below still apply to the
        // current distance.
        if (m_mesh != null)
        {
            RefreshLevelOfDetail(m_generatedInfo.m_size);
        }
        if (!m_isLargeVehicle)
        {
            m_maxRenderDistance = Mathf.Min(m_maxRenderDistance, 2000f);
        }
        if (m_lodMesh != null)
        {
            m_lodRenderDistance = Mathf.Min(m_maxRenderDistance * 0.2f, 1000f);
        }
        else
        {
            m_lodRenderDistance = m_maxRenderDistance;
        }
        // Sub-meshes are refreshed last, and here their distances are not merged into this
        // prefab's.
        if (m_subMeshes != null)
        {
            for (int i = 0; i < m_subMeshes.Length; i++)
            {
                if (m_subMeshes[i].m_subInfo != null)
                {
                    m_subMeshes[i].m_subInfo.RefreshLevelOfDetail();
                }
            }
        }
    }

    private void OnDrawGizmosSelected()
    {
        // Draws in the prefab's local space, so tyre, door and attach positions are relative to
        // the vehicle.
        Gizmos.matrix = transform.localToWorldMatrix;
        if (m_generatedInfo != null && m_generatedInfo.m_tyres != null)
        {
            Gizmos.color = new Color(1f, 0.2f, 1f, 0.75f);
            for (int i = 0; i < m_generatedInfo.m_tyres.Length; i++)
            {
                Gizmos.DrawSphere(m_generatedInfo.m_tyres[i], m_generatedInfo.m_tyres[i].w);
            }
        }
        if (m_doors != null)
        {
            for (int j = 0; j < m_doors.Length; j++)
            {
                // Matches exact values only, so Load or combinations such as Enter | Load (17)
                // fall to the white default.
                switch (m_doors[j].m_type)
                {
                    case DoorType.Enter:
                        Gizmos.color = new Color(0f, 1f, 0f, 0.75f);
                        break;
                    case DoorType.Exit:
                        Gizmos.color = new Color(1f, 0f, 0f, 0.75f);
                        break;
                    case DoorType.Both:
                        Gizmos.color = new Color(1f, 1f, 0f, 0.75f);
                        break;
                    default:
                        Gizmos.color = new Color(1f, 1f, 1f, 0.75f);
                        break;
                }
                Vector3 pos = m_doors[j].m_location;
                // Raising the 2-unit-tall cube by 1 puts its bottom at the door location's height.
                pos.y += 1f;
                Gizmos.DrawCube(pos, new Vector3(0.5f, 2f, 1f));
            }
        }
        if (m_generatedInfo != null)
        {
            Gizmos.color = new Color(0f, 1f, 1f, 0.75f);
            // Cyan posts mark the attach points: the front one sits at half the length minus
            // m_attachOffsetFront, the back one at minus half the length plus m_attachOffsetBack;
            // e.g. length 10 and front offset 1 place the front post at z = 4.
            Gizmos.DrawCube(new Vector3(0f, m_generatedInfo.m_size.y * 0.5f, m_generatedInfo.m_size.z * 0.5f - m_attachOffsetFront), new Vector3(0.25f, m_generatedInfo.m_size.y, 0.25f));
            Gizmos.DrawCube(new Vector3(0f, m_generatedInfo.m_size.y * 0.5f, m_attachOffsetBack - m_generatedInfo.m_size.z * 0.5f), new Vector3(0.25f, m_generatedInfo.m_size.y, 0.25f));
        }
    }

    public override PrefabAI GetAI()
    {
        return m_vehicleAI;
    }

    public override void RenderMesh(RenderManager.CameraInfo cameraInfo)
    {
        // Uses the AI's editor vertical offset when an AI exists, otherwise renders with no lift.
        float verticalOffset = 0f;
        if (m_vehicleAI != null)
        {
            verticalOffset = m_vehicleAI.GetEditorVerticalOffset();
        }
        RenderMesh(cameraInfo, new Vector3(0f, verticalOffset, 0f));
    }

    public void RenderMesh(RenderManager.CameraInfo cameraInfo, Vector3 offset)
    {
        // LOD mesh data is built on first render and cached; it is skipped when there is no LOD
        // mesh or it has no vertices.
        if (m_lodMeshData == null && m_lodMesh != null && m_lodMesh.vertexCount > 0)
        {
            m_lodMeshData = new RenderGroup.MeshData(m_lodMesh);
            m_lodMeshData.UpdateBounds();
        }
        // The preview sits 60 units up plus the offset with identity rotation; origin is then
        // reset to zero and reused as a later zero-vector argument.
        Vector3 origin = default(Vector3);
        origin.y = 60f;
        Vector3 position = origin + offset;
        origin = Vector3.zero;
        Vehicle.RenderInstance(cameraInfo, this, position, Quaternion.identity, origin, Vector4.zero, Vector4.zero, Vector3.zero, 0f, m_color0, Vehicle.Flags.Spawned | Vehicle.Flags.Created, -1, InstanceID.Empty, false, true);
    }

    public override void EditorInstantiateProperties()
    {
        base.EditorInstantiateProperties();
        if (m_subMeshes != null)
        {
            for (int i = 0; i < m_subMeshes.Length; i++)
            {
                // Each element is replaced by a copy before instantiation, so the swap of
                // m_subInfo to a clone writes into the new MeshInfo rather than the one the array
                // held before.
                m_subMeshes[i] = new MeshInfo(m_subMeshes[i]);
                m_subMeshes[i].EditorInstantiateProperties();
            }
        }
        else
        {
            // A null array becomes empty, so later loops can index it without a null check.
            m_subMeshes = new MeshInfo[0];
        }
    }

    public override string GetUncheckedLocalizedTitle()
    {
        // Prefers the VEHICLE_TITLE entry keyed by the object name and falls back to the base
        // title when none exists.
        if (ColossalFramework.Globalization.Locale.Exists("VEHICLE_TITLE", gameObject.name))
        {
            return ColossalFramework.Globalization.Locale.Get("VEHICLE_TITLE", gameObject.name);
        }
        return base.GetUncheckedLocalizedTitle();
    }

    public override ItemClass.Service GetService()
    {
        // Uses the class's service when an ItemClass reference is set, otherwise the base value;
        // the two methods below follow the same rule.
        return ((object)m_class != null) ? m_class.m_service : base.GetService();
    }

    public override ItemClass.SubService GetSubService()
    {
        return ((object)m_class != null) ? m_class.m_subService : base.GetSubService();
    }

    public override ItemClass.Level GetClassLevel()
    {
        return ((object)m_class != null) ? m_class.m_level : base.GetClassLevel();
    }

    public ItemClass.Availability m_availableIn = ItemClass.Availability.All;

    public ItemClass m_class;

    public ItemClass.Placement m_placementStyle;

    public VehicleType m_vehicleType;

    public float m_attachOffsetFront;

    public float m_attachOffsetBack;

    public int m_maxTrailerCount;

    public float m_acceleration = 1f;

    public float m_braking = 2f;

    public float m_turning = 0.2f;

    [CustomizableProperty("Max speed")]
    public float m_maxSpeed = 20f;

    public float m_springs = 0.9f;

    public float m_dampers = 0.5f;

    public float m_nodMultiplier = 1f;

    public float m_leanMultiplier = 1f;

    [CustomizableProperty("Position", "Lights")]
    public Vector3[] m_lightPositions;

    public VehicleDoor[] m_doors;

    [NonSerialized]
    public VehicleAI m_vehicleAI;

    [CustomizableProperty("Use color variations", "Vehicle general")]
    public bool m_useColorVariations = true;

    [NonSerialized]
    public Color m_color0;

    [NonSerialized]
    public Color m_color1;

    [NonSerialized]
    public Color m_color2;

    [NonSerialized]
    public Color m_color3;

    public VehicleTrailer[] m_trailers;

    public MeshInfo[] m_subMeshes;

    public Effect[] m_effects;

    [NonSerialized]
    public bool m_isLargeVehicle;
}
