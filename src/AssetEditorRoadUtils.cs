/*
 * Collects the DLC requirements and pillar buildings of a road prefab and of its elevated, bridge,
 * slope and tunnel variants, which it reaches by reading public fields of the prefab's AI through
 * reflection. It can also make a deep copy of a road prefab: it instantiates the NetInfo, gives it
 * new lane, segment, node and lane-prop entries and its own meshes, materials and textures, copies
 * the variants the same way, and registers the copy under a new name. A coroutine re-initializes
 * an edited prefab, updates every node and segment through the simulation manager, and lists any
 * variants that failed in a modal panel. ReleaseRoad destroys what such a copy owns, and the array
 * helpers grow or shrink arrays that are found by reflection.
 */
using ColossalFramework;
using ColossalFramework.Importers;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using System;
using System.Collections;
using System.Reflection;
using System.Text;
using System.Collections.Generic;
using UnityEngine;

public static class AssetEditorRoadUtils
{
    /// <summary>
    /// ORs together the DLC flags of the road, of each variant that exists, of the props and trees
    /// on their lanes, and of every pillar building from GetPillars, so the result is zero only
    /// when none of these requires a DLC.
    /// </summary>
    public static SteamHelper.DLC_BitMask GetDLCMask (NetInfo info) {
        SteamHelper.DLC_BitMask mask = (SteamHelper.DLC_BitMask)0;
        mask |= GetElevationDLCMask(info);
        NetInfo elevatedInfo = TryGetElevated(info);
        if (elevatedInfo != null) {
            mask |= GetElevationDLCMask(elevatedInfo);
        }
        NetInfo bridgeInfo = TryGetBridge(info);
        if (bridgeInfo != null) {
            mask |= GetElevationDLCMask(bridgeInfo);
        }
        NetInfo slopeInfo = TryGetSlope(info);
        if (slopeInfo != null) {
            mask |= GetElevationDLCMask(slopeInfo);
        }
        NetInfo tunnelInfo = TryGetTunnel(info);
        if (tunnelInfo != null) {
            mask |= GetElevationDLCMask(tunnelInfo);
        }

        HashSet<BuildingInfo> pillars = GetPillars(info);
        foreach(BuildingInfo pillar in pillars) {
            mask |= pillar.m_dlcRequired;
        }

        return mask;
    }

    /// <summary>
    /// The mask starts from the prefab's own flag and adds every prop and tree on its lanes. A lane
    /// with no NetLaneProps or no props array adds nothing, and so does a prop entry with no prop
    /// or tree.
    /// </summary>
    private static SteamHelper.DLC_BitMask GetElevationDLCMask (NetInfo info) {
        SteamHelper.DLC_BitMask mask = (SteamHelper.DLC_BitMask)0;
        mask |= info.m_dlcRequired;

        if (info.m_lanes != null) {
            foreach (NetInfo.Lane lane in info.m_lanes) {
                if (lane.m_laneProps != null && lane.m_laneProps.m_props != null) {
                    foreach (NetLaneProps.Prop prop in lane.m_laneProps.m_props) {
                        PropInfo propInfo = prop.m_prop;
                        if (propInfo != null) {
                            mask |= propInfo.m_dlcRequired;
                        }

                        TreeInfo treeInfo = prop.m_tree;
                        if (treeInfo != null) {
                            mask |= treeInfo.m_dlcRequired;
                        }
                    }
                }
            }
        }

        return mask;
    }

    /// <summary>
    /// A set is used because the road and its variants can refer to the same pillar, and duplicates
    /// collapse into one entry.
    /// </summary>
    public static HashSet<BuildingInfo> GetPillars(NetInfo info) {
        HashSet<BuildingInfo> pillars = new HashSet<BuildingInfo>();

        AddElevationPillars(info, pillars);

        NetInfo elevatedInfo = TryGetElevated(info);
        if (elevatedInfo != null) {
            AddElevationPillars(elevatedInfo, pillars);
        }
        NetInfo bridgeInfo = TryGetBridge(info);
        if (bridgeInfo != null) {
            AddElevationPillars(bridgeInfo, pillars);
        }
        NetInfo slopeInfo = TryGetSlope(info);
        if (slopeInfo != null) {
            AddElevationPillars(slopeInfo, pillars);
        }
        NetInfo tunnelInfo = TryGetTunnel(info);
        if (tunnelInfo != null) {
            AddElevationPillars(tunnelInfo, pillars);
        }

        return pillars;
    }

    /// <summary>
    /// Each name is looked up on the AI's runtime type, so an AI class without one of these fields
    /// contributes nothing for it.
    /// </summary>
    private static void AddElevationPillars(NetInfo info, HashSet<BuildingInfo> pillars) {
        NetAI ai = info.m_netAI;
        if (ai != null) {
            TryAddPillarToList(ai, "m_bridgePillarInfo", pillars);
            TryAddPillarToList(ai, "m_middlePillarInfo", pillars);
            TryAddPillarToList(ai, "m_bridgePillarInfo2", pillars);
            TryAddPillarToList(ai, "m_bridgePillarInfo3", pillars);
            TryAddPillarToList(ai, "m_pylonInfo", pillars);
            TryAddPillarToList(ai, "m_powerPoleInfo", pillars);
            TryAddPillarToList(ai, "m_powerHouse", pillars);
            TryAddPillarToList(ai, "m_nodeBuilding", pillars);
        }
    }

    private static void TryAddPillarToList(System.Object target, string fieldName, HashSet<BuildingInfo> pillars) {
        // GetField with no binding flags searches only public fields.
        FieldInfo field = target.GetType().GetField(fieldName);
        if (field != null) {
            System.Object value = field.GetValue(target);
            if(value != null) {
                Type type = value.GetType();
                // The type must match exactly, so a value whose runtime type is a subclass of
                // BuildingInfo is skipped.
                if (type == typeof(BuildingInfo)) {
                    pillars.Add((BuildingInfo)value);
                }
                else if(type.IsArray) {
                    // Only arrays whose element type is exactly BuildingInfo are used, and each of
                    // their elements is added as it is.
                    if(type.GetElementType() == typeof(BuildingInfo)) {
                        Array values = (Array)value;
                        foreach(System.Object subValue in values) {
                            pillars.Add((BuildingInfo)subValue);
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// Reflection names of the mesh and material fields that appear on both NetInfo.Segment and
    /// NetInfo.Node.
    /// </summary>
    public static readonly string kMeshField = "m_mesh";
    public static readonly string kLodMeshField = "m_lodMesh";
    public static readonly string kMaterialField = "m_material";
    public static readonly string kLodMaterialField = "m_lodMaterial";

    /// <summary>
    /// When the mesh is missing or has no name, a placeholder label is returned instead. Any type
    /// other than a segment or a node gives an empty string.
    /// </summary>
    public static string GetMeshName(System.Object obj) {
        if (obj is NetInfo.Segment) {
            NetInfo.Segment segment = obj as NetInfo.Segment;
            return segment.m_mesh != null && !string.IsNullOrEmpty(segment.m_mesh.name) ? segment.m_mesh.name : "New segment";
        }
        if (obj is NetInfo.Node) {
            NetInfo.Node node = obj as NetInfo.Node;
            return node.m_mesh != null && !string.IsNullOrEmpty(node.m_mesh.name) ? node.m_mesh.name : "New node";
        }
        return string.Empty;
    }
    public static string GetShaderName(System.Object obj) {
        if (obj is NetInfo.Segment) {
            NetInfo.Segment segment = obj as NetInfo.Segment;
            if (segment.m_material != null && segment.m_material.shader != null) {
                return segment.m_material.shader.name;
            }
        } else if (obj is NetInfo.Node) {
            NetInfo.Node node = obj as NetInfo.Node;
            if (node.m_material != null && node.m_material.shader != null) {
                return node.m_material.shader.name;
            }
        }
        return string.Empty;
    }
    /// <summary>
    /// Returns only the main material, not the LOD material, and returns null for any type other
    /// than a segment or a node.
    /// </summary>
    public static Material GetMaterial(System.Object obj) {
        if (obj is NetInfo.Segment) {
            return (obj as NetInfo.Segment).m_material;
        } else if (obj is NetInfo.Node) {
            return (obj as NetInfo.Node).m_material;
        }
        return null;
    }
    /// <summary>
    /// Makes a plural label by appending an s, so a type named Segment gives Segments.
    /// </summary>
    public static string FormatCollapsibleLabel(Type type) {
        return type.Name + "s";
    }

    /// <summary>
    /// Makes an editable copy of template. Instantiate deep-copies and registers the road.
    /// CopyAIProperties then puts fresh copies of the variants into the new AI, so the copy does
    /// not share them with the template. BindPrefabs and RebuildLods run last, after all the new
    /// prefabs exist.
    /// </summary>
    public static NetInfo InstantiatePrefab(NetInfo template) {
        NetInfo net = Instantiate(template);
        // The Game flag is ORed in, so any availability modes the template already had are kept.
        net.m_availableIn |= ItemClass.Availability.Game;

        CopyAIProperties(template, net);

        PrefabCollection<NetInfo>.BindPrefabs();
        Singleton<NetManager>.instance.RebuildLods();

        return net;
    }

    public static NetInfo TryGetElevated(NetInfo info) {
        return TryGetElevation(info, "m_elevatedInfo");
    }
    public static NetInfo TryGetBridge(NetInfo info) {
        return TryGetElevation(info, "m_bridgeInfo");
    }
    public static NetInfo TryGetSlope(NetInfo info) {
        return TryGetElevation(info, "m_slopeInfo");
    }
    public static NetInfo TryGetTunnel(NetInfo info) {
        return TryGetElevation(info, "m_tunnelInfo");
    }

    /// <summary>
    /// Reads the AI with GetComponent and then a public instance field by name. A missing AI, a
    /// missing field, a null value or a value that is not a NetInfo all give null.
    /// </summary>
    private static NetInfo TryGetElevation(NetInfo info, string fieldName) {
        if (info != null) {
            NetAI netAI = info.GetComponent<NetAI>();
            if (netAI != null) {
                FieldInfo field = netAI.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);
                if (field != null) {
                    System.Object value = field.GetValue(netAI);
                    if (value != null && value is NetInfo) {
                        return value as NetInfo;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Replaces the array in field with a new array one element longer. The old elements keep their
    /// order and newObject goes last. When no object is passed, CustomCreateDummyInstance supplies
    /// lanes, segments and nodes, and any other type is built with its parameterless constructor.
    /// Returns the appended object, or null if the field is not an array.
    /// </summary>
    public static System.Object AddArrayElement(System.Object target, FieldInfo field, System.Object newObject = null) {
        if (field.FieldType.IsArray) {
            Type type = field.FieldType;
            Type baseType = type.GetElementType();
            Array imageArray = (Array)field.GetValue(target);
            // For example, a field holding [a, b] ends up holding a new three-element array [a, b,
            // newObject].
            Array newImageArray = Array.CreateInstance(baseType, imageArray.Length + 1);
            for (int i = 0; i < imageArray.Length; i++) {
                newImageArray.SetValue(imageArray.GetValue(i), i);
            }

            if (newObject == null) {
                if (!CustomCreateDummyInstance(baseType, out newObject)) {
                    newObject = Activator.CreateInstance(baseType);
                }
            }

            newImageArray.SetValue(newObject, newImageArray.Length - 1);
            field.SetValue(target, newImageArray);

            return newObject;
        }
        return null;
    }

    /// <summary>
    /// Builds blank entries whose sub-objects are filled in rather than left null. A lane gets a
    /// NetLaneProps with an empty props array. Segments and nodes get empty meshes, and materials
    /// using the shader found by name, at both detail levels.
    /// </summary>
    private static bool CustomCreateDummyInstance(Type type, out System.Object obj) {
        if (type == typeof(NetInfo.Lane)) {
            NetInfo.Lane lane = new NetInfo.Lane();
            lane.m_laneProps = ScriptableObject.CreateInstance<NetLaneProps>();
            lane.m_laneProps.m_props = new NetLaneProps.Prop[0];
            obj = lane;
            return true;
        }
        Shader shader = Shader.Find("Custom/Net/Road");
        if (type == typeof(NetInfo.Segment)) {
            NetInfo.Segment s = new NetInfo.Segment();
            s.m_mesh = new Mesh();
            s.m_material = new Material(shader);
            s.m_lodMesh = new Mesh();
            s.m_lodMaterial = new Material(shader);
            obj = s;
            return true;
        }
        if (type == typeof(NetInfo.Node)) {
            NetInfo.Node n = new NetInfo.Node();
            n.m_mesh = new Mesh();
            n.m_material = new Material(shader);
            n.m_lodMesh = new Mesh();
            n.m_lodMaterial = new Material(shader);
            obj = n;
            return true;
        }
        obj = null;
        return false;
    }

    /// <summary>
    /// Builds an array one shorter and copies, in order, every element that is not reference-equal
    /// to element. For example, removing b from [a, b, c] gives [a, c].
    /// </summary>
    public static void RemoveArrayElement(System.Object element, System.Object target, FieldInfo field) {
        Array imageArray = field.GetValue(target) as Array;
        Array newImageArray = Array.CreateInstance(imageArray.GetType().GetElementType(), imageArray.Length - 1);

        int i = 0;
        foreach (System.Object o in imageArray) {
            if (o != element) {
                newImageArray.SetValue(o, i);
                i++;
            }
        }
        field.SetValue(target, newImageArray);
    }

    public static IEnumerator RefreshNetsCoroutine(NetInfo info) {
        ElevationErrors errors = ElevationErrors.None;
        if (info != null) {
            Debug.Log("Refreshing nets for " + info.gameObject.name);

            // register road and elevations
            errors |= (SafeInitializePrefab(info) ? ElevationErrors.None : ElevationErrors.Basic);
            // Each prefab that throws sets its own flag, and a variant that does not exist is
            // skipped. Several failures combine in one value.
            NetInfo elevated = TryGetElevated(info);
            if (elevated != null) {
                errors |= (SafeInitializePrefab(elevated) ? ElevationErrors.None : ElevationErrors.Elevated);
            }
            NetInfo bridge = TryGetBridge(info);
            if (bridge != null) {
                errors |= (SafeInitializePrefab(bridge) ? ElevationErrors.None : ElevationErrors.Bridge);
            }
            NetInfo slope = TryGetSlope(info);
            if (slope != null) {
                errors |= (SafeInitializePrefab(slope) ? ElevationErrors.None : ElevationErrors.Slope);
            }
            NetInfo tunnel = TryGetTunnel(info);
            if (tunnel != null) {
                errors |= (SafeInitializePrefab(tunnel) ? ElevationErrors.None : ElevationErrors.Tunnel);
            }

            // update netmanager
            NetManager netManager = Singleton<NetManager>.instance;
            // Yielding the enumerator means the coroutine continues only after the LOD rebuild has
            // run.
            yield return netManager.RebuildLods();

            // This is computed once, outside the action, so the closure captures it. Zone blocks
            // are redone only when the prefab's AI is a RoadAI.
            RoadAI roadAI = info.GetAI() is RoadAI ? info.GetAI() as RoadAI : null;

            // The queued action updates every node and segment slot up to m_size. For each created
            // segment of this road, it releases the four zone blocks, zeroes their ids, and
            // rebuilds them if the AI enables zoning. It then updates terrain from -500 to 500 on
            // both axes.
            AsyncAction action = Singleton<SimulationManager>.instance.AddAction(() => {
                for (ushort i = 0; i < netManager.m_nodes.m_size; i++) {
                    netManager.UpdateNode(i);
                }
                for (ushort i = 0; i < netManager.m_segments.m_size; i++) {
                    // This is a copy of the struct, so the flags and block ids read from it are
                    // the values from before UpdateSegment. All writes go through the buffer
                    // element instead.
                    NetSegment segment = netManager.m_segments.m_buffer[i];
                    netManager.UpdateSegment(i);
                    if(roadAI != null && (segment.m_flags & NetSegment.Flags.Created) != NetSegment.Flags.None && segment.Info == info) {
                        ZoneManager zoneManager = Singleton<ZoneManager>.instance;
                        Singleton<ZoneManager>.instance.ReleaseBlock(segment.m_blockStartLeft);
                        Singleton<ZoneManager>.instance.ReleaseBlock(segment.m_blockStartRight);
                        Singleton<ZoneManager>.instance.ReleaseBlock(segment.m_blockEndLeft);
                        Singleton<ZoneManager>.instance.ReleaseBlock(segment.m_blockEndRight);
                        // The ids are zeroed in the buffer itself, because segment is only a copy.
                        netManager.m_segments.m_buffer[i].m_blockStartLeft = 0;
                        netManager.m_segments.m_buffer[i].m_blockStartRight = 0;
                        netManager.m_segments.m_buffer[i].m_blockEndLeft = 0;
                        netManager.m_segments.m_buffer[i].m_blockEndRight = 0;
                        if (roadAI.m_enableZoning) {
                            // The buffer element is passed by ref, so whatever the call writes
                            // lands on the real segment.
                            roadAI.CreateZoneBlocks(i, ref netManager.m_segments.m_buffer[i]);
                        }
                    }
                }
                TerrainModify.UpdateArea(-500f, -500f, 500f, 500f, true, true, true);
                return;
            });
            // Polls once per frame until the action completes or fails. Colors are refreshed only
            // after that.
            while (!action.completedOrFailed) {
                yield return null;
            }

            netManager.UpdateNodeColors();
            netManager.UpdateSegmentColors();
        }

        // This also runs when info is null. In that case errors is None and no panel is shown.
        HandleErrors(errors);

        yield break;
    }

    /// <summary>
    /// One bit for each prefab that can fail. RefreshNetsCoroutine does not set Unknown, and
    /// HandleErrors ignores it.
    /// </summary>
    [Flags]
    public enum ElevationErrors {
        None  = 0,
        Basic = 1 << 0,
        Elevated = 1 << 1,
        Bridge = 1 << 2,
        Slope = 1 << 3,
        Tunnel = 1 << 4,
        Unknown = 1 << 5,
    }

    private static void HandleErrors(ElevationErrors errors) {
        // Any flag other than Unknown opens the panel. For example, Basic | Tunnel lists basic and
        // tunnel, each on its own line.
        if ((errors & ~ElevationErrors.Unknown) != ElevationErrors.None) {
            List<string> errorList = new List<string>();
            if (errors.IsFlagSet(ElevationErrors.Basic)) {
                errorList.Add("basic");
            }
            if (errors.IsFlagSet(ElevationErrors.Elevated)) {
                errorList.Add("elevated");
            }
            if (errors.IsFlagSet(ElevationErrors.Bridge)) {
                errorList.Add("bridge");
            }
            if (errors.IsFlagSet(ElevationErrors.Slope)) {
                errorList.Add("slope");
            }
            if (errors.IsFlagSet(ElevationErrors.Tunnel)) {
                errorList.Add("tunnel");
            }

            StringBuilder sb = new StringBuilder();
            sb.Append("Something in the following elevation(s) is preventing road from being initialized:");
            sb.Append("\n");

            foreach (string error in errorList) {
                sb.Append("- ");
                sb.Append(error);
                sb.Append("\n");
            }

            sb.Append("This will prevent the road from working properly. Try undoing your last changes to these elevations.");

            UIView.library.ShowModal<ExceptionPanel>("ExceptionPanel").SetMessage("Uh oh! Something went wrong.", ((object)sb).ToString(), true);
        }
    }

    /// <summary>
    /// Returns false only when one of the three calls throws, after logging the exception. A null
    /// info counts as success, so callers can pass a variant without checking it first.
    /// </summary>
    private static bool SafeInitializePrefab(NetInfo info) {
        if (info != null) {
            try {
                info.InitializePrefab();
                info.CheckReferences();
                info.RefreshLevelOfDetail();
                return true;
            }
            catch (Exception e) {
                Debug.LogException(e);
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Copies only when both prefabs have a PlayerNetAI of the same runtime type, so a field found
    /// on the template's AI also exists on the target's AI.
    /// </summary>
    private static void CopyAIProperties(NetInfo template, NetInfo target) {
        PlayerNetAI tAI = template.GetComponent<PlayerNetAI>();
        PlayerNetAI tgAI = target.GetComponent<PlayerNetAI>();

        if(tAI != null && tgAI != null) {
            if(tAI.GetType() == tgAI.GetType()) {
                CopyElevation(tAI, tgAI, "m_elevatedInfo");
                CopyElevation(tAI, tgAI, "m_bridgeInfo");
                CopyElevation(tAI, tgAI, "m_slopeInfo");
                CopyElevation(tAI, tgAI, "m_tunnelInfo");
            }
        }
    }

    /// <summary>
    /// Replaces the target's reference with a fresh deep copy of the template's variant, so later
    /// edits to the copy leave the template's variant unchanged. The copy's two atlas fields are
    /// then cleared.
    /// </summary>
    private static void CopyElevation(PlayerNetAI template, PlayerNetAI target, string fieldName) {
        FieldInfo field = template.GetType().GetField(fieldName, BindingFlags.Public | BindingFlags.Instance);
        if (field != null) {
            System.Object value = field.GetValue(template);
            if (value != null && value is NetInfo) {
                NetInfo elevatedInfo = Instantiate(value as NetInfo);
                field.SetValue(target, elevatedInfo);

                elevatedInfo.m_Atlas = null;
                elevatedInfo.m_InfoTooltipAtlas = null;

            }
        }
    }

    /// <summary>
    /// Replaces the lane, segment and node entries with new objects before InstantiateModel runs,
    /// so the copied meshes and materials are set on the copy's own entries. The copy is then
    /// deactivated, renamed and registered under the Custom Assets category.
    /// </summary>
    private static NetInfo Instantiate(NetInfo template) {
        NetInfo info = UnityEngine.Object.Instantiate<NetInfo>(template);
        // Unity's Instantiate adds a (Clone) suffix to the name, so the template's name is
        // restored here. The GameObject gets a unique name below.
        info.name = template.name;

        InstantiateLanes(info);
        InstantiateSegments(info);
        InstantiateNodes(info);
        InstantiateModel(info);

        info.gameObject.SetActive(false);
        info.gameObject.name = GetUniqueNetInfoName(info.gameObject.name);
        info.m_prefabInitialized = false;

        PrefabCollection<NetInfo>.InitializePrefabs("Custom Assets", info, null);
        info.CheckReferences();
        info.RefreshLevelOfDetail();

        return info;
    }

    /// <summary>
    /// Strips the name with PackageHelper.StripName and drops any trailing digits. It then appends
    /// the first counter k, starting at 0, for which no loaded prefab has that name. For example,
    /// Road12 becomes Road, and if Road0 and Road1 exist the result is Road2. The loop stops before
    /// index 0, so a name made only of digits keeps its first character.
    /// </summary>
    private static string GetUniqueNetInfoName(string name) {
        name = PackageHelper.StripName(name);

        // remove trailing numbers
        int z = 0;
        for (int i = name.Length - 1; i > 0; i--) {
            int parsed;
            if (Int32.TryParse(name[i].ToString(), out parsed)) {
                z = i;
            }
            else {
                break;
            }
        }
        if(z > 0) {
            name = name.Substring(0, z);
        }

        int k = 0;
        while (PrefabCollection<NetInfo>.LoadedExists(name + k)) {
            k++;
        }
        return name + k;
    }

    /// <summary>
    /// Each lane becomes a new Lane with its public fields copied shallowly, and then gets its own
    /// NetLaneProps whose entries are new Prop objects. A lane without props gets an empty
    /// NetLaneProps, so every lane of the copy has one.
    /// </summary>
    private static void InstantiateLanes(NetInfo info) {

        int numLanes = info.m_lanes != null ? info.m_lanes.Length : 0;
        NetInfo.Lane[] lanes = info.m_lanes;
        info.m_lanes = new NetInfo.Lane[numLanes];

        for (int i = 0; i < numLanes; i++) {
            info.m_lanes[i] = new NetInfo.Lane();
            CopyProperties(info.m_lanes[i], lanes[i]);

            NetLaneProps props = info.m_lanes[i].m_laneProps;
            if(props != null) {
                // Each entry of the instantiated props is replaced by a new Prop carrying the same
                // field values, so the copy does not hold the template's Prop objects.
                NetLaneProps newprops = UnityEngine.Object.Instantiate<NetLaneProps>(props);
                info.m_lanes[i].m_laneProps = newprops;
                int numLaneProps = props.m_props.Length;
                for (int j = 0; j < numLaneProps; j++) {
                    info.m_lanes[i].m_laneProps.m_props[j] = new NetLaneProps.Prop();
                    CopyProperties(info.m_lanes[i].m_laneProps.m_props[j], props.m_props[j]);
                }
            } else {
                info.m_lanes[i].m_laneProps = ScriptableObject.CreateInstance<NetLaneProps>();
                info.m_lanes[i].m_laneProps.m_props = new NetLaneProps.Prop[0];
            }
        }

    }

    /// <summary>
    /// Uses the same shallow per-entry copy as the lanes. Mesh and material references still point
    /// at the template's objects until InstantiateModel replaces them.
    /// </summary>
    private static void InstantiateNodes(NetInfo info) {
        int numNodes = info.m_nodes != null ? info.m_nodes.Length : 0;
        NetInfo.Node[] nodes = info.m_nodes;
        info.m_nodes = new NetInfo.Node[numNodes];

        for (int i = 0; i < numNodes; i++) {
            info.m_nodes[i] = new NetInfo.Node();
            CopyProperties(info.m_nodes[i], nodes[i]);
        }
    }

    private static void InstantiateSegments(NetInfo info) {
        int numSegments = info.m_segments != null ? info.m_segments.Length : 0;
        NetInfo.Segment[] segments = info.m_segments;
        info.m_segments = new NetInfo.Segment[numSegments];

        for (int i = 0; i < numSegments; i++) {
            info.m_segments[i] = new NetInfo.Segment();
            CopyProperties(info.m_segments[i], segments[i]);
        }
    }
    
    /// <summary>
    /// Copies every public instance field of target's type from origin by reference, so nested
    /// objects are shared rather than duplicated. This works here because target and origin are
    /// always the same type.
    /// </summary>
    private static void CopyProperties(System.Object target, System.Object origin) {
        FieldInfo[] fields = target.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
        foreach (FieldInfo field in fields) {
            field.SetValue(target, field.GetValue(origin));
        }
    }

    private static void InstantiateModel(NetInfo info) {
        if (info != null) {
            NetInfo.Segment[] segments = info.m_segments;
            NetInfo.Node[] nodes = info.m_nodes;

            if (segments != null) {
                foreach (NetInfo.Segment segment in segments) {
                    InstantiateModel(segment);
                }
            }
            if (nodes != null) {
                foreach (NetInfo.Node node in nodes) {
                    InstantiateModel(node);
                }
            }
        }
    }

    private static void InstantiateModel(NetInfo.Segment segment) {
        segment.m_mesh = CopyMesh(segment.m_mesh);
        segment.m_material = CopyMaterial(segment.m_material);

        segment.m_lodMesh = CopyMesh(segment.m_lodMesh);
        segment.m_lodMaterial = CopyMaterial(segment.m_lodMaterial);
    }
    private static void InstantiateModel(NetInfo.Node node) {
        node.m_mesh = CopyMesh(node.m_mesh);
        node.m_material = CopyMaterial(node.m_material);

        node.m_lodMesh = CopyMesh(node.m_lodMesh);
        node.m_lodMaterial = CopyMaterial(node.m_lodMaterial);
    }

    /// <summary>
    /// Keeps the source name so the copy is not renamed with a (Clone) suffix. A null mesh gives
    /// null.
    /// </summary>
    public static Mesh CopyMesh(Mesh mesh) {
        if (mesh != null) {
            Mesh meshCopy = UnityEngine.Object.Instantiate(mesh);
            meshCopy.name = mesh.name;

            return meshCopy;
        }
        return null;
    }
    /// <summary>
    /// Copies the material and gives each of the three texture slots that the shader declares its
    /// own copy of the texture. Releasing or editing the copy then leaves the source's textures
    /// untouched.
    /// </summary>
    public static Material CopyMaterial(Material material) {
        if (material != null) {
            Material materialCopy = UnityEngine.Object.Instantiate<Material>(material);
            materialCopy.name = material.name;
            if (materialCopy.HasProperty("_MainTex")) {
                InstantiateTexture(materialCopy, "_MainTex");
            }
            if (materialCopy.HasProperty("_XYSMap")) {
                InstantiateTexture(materialCopy, "_XYSMap");
            }
            if (materialCopy.HasProperty("_APRMap")) {
                InstantiateTexture(materialCopy, "_APRMap");
            }
            return materialCopy;
        }
        return null;
    }
    private static void InstantiateTexture(Material material, string sampler) {
        Texture original = material.GetTexture(sampler);
        if (original != null) {
            // Copies the texture through an Image. The flag passed to CreateTexture is true for
            // every slot except _MainTex.
            Texture copy = (new Image(original)).CreateTexture(sampler != "_MainTex");
            copy.anisoLevel = original.anisoLevel;
            material.SetTexture(sampler, copy);
        }
    }

    /// <summary>
    /// Destroys the meshes, materials and three textures of each segment and node. On a prefab
    /// built by Instantiate, CopyMesh and CopyMaterial created these objects for that copy alone.
    /// </summary>
    public static void ReleaseModel(NetInfo info) {
        if (info != null) {
            NetInfo.Segment[] segments = info.m_segments;
            NetInfo.Node[] nodes = info.m_nodes;

            if (segments != null) {
                foreach (NetInfo.Segment segment in segments) {
                    ReleaseModel(segment);
                }
            }
            if (nodes != null) {
                foreach (NetInfo.Node node in nodes) {
                    ReleaseModel(node);
                }
            }
        }
    }
    public static void ReleaseModel(NetInfo.Node node) {
        if (node != null) {
            ReleaseMesh(node.m_mesh);
            ReleaseMesh(node.m_lodMesh);

            ReleaseMaterial(node.m_material);
            ReleaseMaterial(node.m_lodMaterial);
        }
    }
    public static void ReleaseModel(NetInfo.Segment segment) {
        if (segment != null) {
            ReleaseMesh(segment.m_mesh);
            ReleaseMesh(segment.m_lodMesh);

            ReleaseMaterial(segment.m_material);
            ReleaseMaterial(segment.m_lodMaterial);
        }
    }
    private static void ReleaseMesh(Mesh mesh) {
        if (mesh != null) {
            UnityEngine.Object.Destroy((UnityEngine.Object)mesh);
        }
    }
    /// <summary>
    /// The textures are destroyed before the material, while they can still be read from it.
    /// </summary>
    public static void ReleaseMaterial(Material material) {
        if (material != null) {
            if (material.HasProperty("_MainTex")) {
                ReleaseTexture(material, "_MainTex");
            }
            if (material.HasProperty("_XYSMap")) {
                ReleaseTexture(material, "_XYSMap");
            }
            if (material.HasProperty("_APRMap")) {
                ReleaseTexture(material, "_APRMap");
            }
            UnityEngine.Object.Destroy(material);
        }
    }
    private static void ReleaseTexture(Material material, string textureName) {
        if (material != null) {
            Texture texture = material.GetTexture(textureName);
            if (texture != null) {
                UnityEngine.Object.Destroy(texture);
            }
        }
    }

    /// <summary>
    /// Reads the variants from the road's AI before anything is destroyed. Models are destroyed
    /// first. Then the road and its variants are removed from the prefab collection in one call and
    /// the prefabs are rebound. Only after that are their GameObjects destroyed and the LODs
    /// rebuilt.
    /// </summary>
    public static void ReleaseRoad(NetInfo info) {
        if (info != null) {
            List<NetInfo> releaseInfoList = new List<NetInfo>();
            releaseInfoList.Add(info);

            ReleaseModel(info);

            NetInfo elevated = TryGetElevated(info);
            NetInfo bridge = TryGetBridge(info);
            NetInfo slope = TryGetSlope(info);
            NetInfo tunnel = TryGetTunnel(info);

            if (elevated != null) {
                releaseInfoList.Add(elevated);
                ReleaseModel(elevated);
            }
            if (bridge != null) {
                releaseInfoList.Add(bridge);
                ReleaseModel(bridge);
            }
            if (slope != null) {
                releaseInfoList.Add(slope);
                ReleaseModel(slope);
            }
            if (tunnel != null) {
                releaseInfoList.Add(tunnel);
                ReleaseModel(tunnel);
            }

            PrefabCollection<NetInfo>.DestroyPrefabs("Custom assets", releaseInfoList.ToArray(), null);
            PrefabCollection<NetInfo>.BindPrefabs();

            UnityEngine.Object.Destroy(info.gameObject);

            if (elevated != null) {
                UnityEngine.Object.Destroy(elevated.gameObject);
            }
            if (bridge != null) {
                UnityEngine.Object.Destroy(bridge.gameObject);
            }
            if (slope != null) {
                UnityEngine.Object.Destroy(slope.gameObject);
            }
            if (tunnel != null) {
                UnityEngine.Object.Destroy(tunnel.gameObject);
            }

            Singleton<NetManager>.instance.RebuildLods();
        }
    }
}
