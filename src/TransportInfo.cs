/*
 * Defines one kind of public transport as a prefab: its item class, unlock milestone, line, path
 * and connection materials, the services and layers its stations and networks use, and default
 * costs and ticket price. InitializePrefab must run before the runtime fields are used. It rejects
 * a prefab with no class, makes working copies of the assigned materials, and derives whether
 * lines need a surface pass and which layer secondary lines go on. DestroyPrefab releases those
 * copies. Titles and descriptions are looked up by the game object's name, and service,
 * sub-service and level come from m_class when one is set.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

[System.Serializable]
public class TransportInfo : PrefabInfo {
    /// <summary>
    /// Most members carry an EnumPosition attribute numbered 0 to 8 in declaration order, but
    /// EvacuationBus, Pedestrian, TouristBus, HotAirBalloon and Post have none.
    /// </summary>
    public enum TransportType {
        [EnumPosition(0)]
        Bus,
        [EnumPosition(1)]
        Metro,
        [EnumPosition(2)]
        Train,
        [EnumPosition(3)]
        Ship,
        [EnumPosition(4)]
        Airplane,
        [EnumPosition(5)]
        Taxi,
        [EnumPosition(6)]
        Tram,
        EvacuationBus,
        [EnumPosition(7)]
        Monorail,
        [EnumPosition(8)]
        CableCar,
        Pedestrian,
        TouristBus,
        HotAirBalloon,
        Post
    }

    /// <summary>
    /// Matches the fourteen members of TransportType.
    /// </summary>
    public const int TRANSPORT_TYPE_COUNT = 14;
    public ItemClass m_class;
    public MilestoneInfo m_UnlockMilestone;
    public ManualMilestone m_completedPassMilestone;
    public ItemClass.Placement m_placementStyle;
    public InfoManager.InfoMode m_infoMode;
    public InfoManager.SubInfoMode m_subInfoMode;
    public NetInfo m_netInfo;
    public Material m_lineMaterial;
    public Material m_secondaryLineMaterial;
    public Material m_pathMaterial;
    public Material m_connectionMaterial;
    public bool m_usePathNodes;
    public ItemClass.Availability m_pathVisibility = ItemClass.Availability.MapEditor;
    public float m_pathHalfWidth = 12f;
    public float m_pathTiling = 48f;
    public float m_defaultVehicleDistance = 1000f;
    public ItemClass.Service m_stationService;
    public ItemClass.SubService m_stationSubService;
    public ItemClass.Layer m_stationLayer;
    public ItemClass.Service m_netService;
    public ItemClass.SubService m_netSubService;
    public ItemClass.Service m_secondaryNetService;
    public ItemClass.SubService m_secondaryNetSubService;
    public ItemClass.Layer m_netLayer;
    public int m_citizenPullRequirement = 20;
    public int m_maintenanceCostPerVehicle = 50;
    public int m_ticketPrice = 100;
    public VehicleInfo.VehicleType m_vehicleType = VehicleInfo.VehicleType.Car;
    public TransferManager.TransferReason m_vehicleReason = TransferManager.TransferReason.None;
    public TransferManager.TransferReason m_citizenReason = TransferManager.TransferReason.None;
    public NetLane.Flags m_stopFlag = NetLane.Flags.Stop;
    public bool m_avoidSameStopPlatform = true;
    public TransportType m_transportType;
    /// <summary>
    /// The fields from here on are not serialized. InitializePrefab sets them each time the prefab
    /// is initialized.
    /// </summary>
    [System.NonSerialized]
    public Material m_lineMaterial2;
    [System.NonSerialized]
    public Material m_secondaryLineMaterial2;
    [System.NonSerialized]
    public Material m_lineMaterial3;
    [System.NonSerialized]
    public Material m_pathMaterial2;
    [System.NonSerialized]
    public Material m_connectionMaterial2;
    [System.NonSerialized]
    public bool m_requireSurfaceLine;
    [System.NonSerialized]
    public int m_secondaryLayer;

    public override void InitializePrefab() {
        base.InitializePrefab();
        // Every later step and the class getters depend on m_class, so initialization stops here
        // with a PrefabException when it is missing.
        if(m_class == null) {
            throw new PrefabException(this, "Class missing");
        }
        if(m_lineMaterial != null) {
            // The copy can be changed at runtime without altering the shared material asset.
            m_lineMaterial2 = new Material(m_lineMaterial);
            // Passing false reads the LineType tag only from the material's own shader, without
            // fallback shaders. The flag is true only for the exact value "Surface" and stays
            // false when there is no line material.
            m_requireSurfaceLine = (m_lineMaterial.GetTag("LineType", searchFallbacks: false) == "Surface");
        }
        if(m_secondaryLineMaterial != null) {
            m_secondaryLineMaterial2 = new Material(m_secondaryLineMaterial);
            if(m_secondaryLineMaterial.GetTag("LineType", false) == "Underground") {
                // "Underground" secondary lines go on the transport manager's metro layer. Any
                // other tag, including none, uses this prefab's data layer.
                m_secondaryLayer = TransportManager.instance.m_metroLayer;
            } else {
                m_secondaryLayer = m_prefabDataLayer;
            }
        } else {
            // -1 marks that there is no secondary line material.
            m_secondaryLayer = -1;
        }
        if(m_pathMaterial != null) {
            m_pathMaterial2 = new Material(m_pathMaterial);
        }
        if(m_connectionMaterial != null) {
            m_connectionMaterial2 = new Material(m_connectionMaterial);
        }
        if(m_completedPassMilestone != null) {
            // Links the milestone back to this prefab.
            m_completedPassMilestone.SetPrefab(this);
        }
    }

    public override void DestroyPrefab() {
        // Each copy is destroyed and its field nulled, so a second call skips it. The base cleanup
        // runs last, after these copies are released.
        if(m_lineMaterial2 != null) {
            Object.Destroy(m_lineMaterial2);
            m_lineMaterial2 = null;
        }
        if(m_secondaryLineMaterial2 != null) {
            Object.Destroy(m_secondaryLineMaterial2);
            m_secondaryLineMaterial2 = null;
        }
        if(m_pathMaterial2 != null) {
            Object.Destroy(m_pathMaterial2);
            m_pathMaterial2 = null;
        }
        if(m_connectionMaterial2 != null) {
            Object.Destroy(m_connectionMaterial2);
            m_connectionMaterial2 = null;
        }
        base.DestroyPrefab();
    }

    public override string GetLocalizedTitle() {
        return Locale.Get("TRANSPORT_TITLE", base.gameObject.name);
    }

    public override GeneratedString GetGeneratedTitle() {
        return new GeneratedString.Locale("TRANSPORT_TITLE", base.gameObject.name);
    }

    public override string GetUncheckedLocalizedTitle() {
        // Checks for the entry first so that a missing translation falls back to the object name
        // split at its uppercase letters.
        if(Locale.Exists("TRANSPORT_TITLE", base.gameObject.name)) {
            return Locale.Get("TRANSPORT_TITLE", base.gameObject.name);
        }
        return StringExtensions.SplitUppercase(base.gameObject.name);
    }

    public override string GetLocalizedDescription() {
        return Locale.Get("TRANSPORT_DESC", base.gameObject.name);
    }

    public override string GetLocalizedDescriptionShort() {
        // The short description uses the same key as the full description.
        return Locale.Get("TRANSPORT_DESC", base.gameObject.name);
    }

    public override ItemClass.Service GetService() {
        // The cast to object makes this a plain reference check. Without a class, the base
        // implementation supplies the value, as in the two getters below.
        return (object)m_class != null ? m_class.m_service : base.GetService();
    }

    public override ItemClass.SubService GetSubService() {
        return (object)m_class != null ? m_class.m_subService : base.GetSubService();
    }

    public override ItemClass.Level GetClassLevel() {
        return (object)m_class != null ? m_class.m_level : base.GetClassLevel();
    }

    /// <summary>
    /// Returns the assigned milestone, which may be null.
    /// </summary>
    public override MilestoneInfo GetUnlockMilestone() {
        return m_UnlockMilestone;
    }
}
