/*
 * Dialog for reusing a model from an existing network prefab. The user picks a road that is
 * available in the asset editor, then one of its segment or node models, and the mesh, LOD mesh,
 * materials and DLC mask are passed to a callback. ImportModel stores the callback, fills the road
 * list, fills the model list for the selected road and shows the dialog. Changing the road
 * selection rebuilds the model list. Continue invokes the callback with the selected pair and
 * hides the dialog. m_FilteredRoads and m_FilteredModels are indexed in step with their list
 * boxes' items.
 */
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using System;
using System.Xml.Serialization;
using UnityEngine;

public class RoadEditorCrossImportPanel : UICustomControl {
    /// <summary>
    /// Holds a segment or a node, never both, depending on the constructor. A default instance
    /// holds neither, and then every property returns null or an empty string.
    /// </summary>
    public struct ModelWrapper {
        public NetInfo.Segment Segment;
        public NetInfo.Node Node;

        public ModelWrapper(NetInfo.Segment segment) {
            Segment = segment;
            Node = null;
        }

        public ModelWrapper(NetInfo.Node node) {
            Segment = null;
            Node = node;
        }

        public Mesh Mesh {
            get {
                if (Segment != null) {
                    return Segment.m_mesh;
                }
                else if (Node != null) {
                    return Node.m_mesh;
                }
                else {
                    return null;
                }
            }
        }

        public Mesh LodMesh {
            get {
                if (Segment != null) {
                    return Segment.m_lodMesh;
                }
                else if (Node != null) {
                    return Node.m_lodMesh;
                }
                else {
                    return null;
                }
            }
        }

        public Material Material {
            get {
                if (Segment != null) {
                    return Segment.m_material;
                }
                else if (Node != null) {
                    return Node.m_material;
                }
                else {
                    return null;
                }
            }
        }

        public Material LodMaterial {
            get {
                if (Segment != null) {
                    return Segment.m_lodMaterial;
                }
                else if (Node != null) {
                    return Node.m_lodMaterial;
                }
                else {
                    return null;
                }
            }
        }

        /// <summary>
        /// The label text is taken from the full-detail mesh, so a model without one is listed with
        /// an empty name.
        /// </summary>
        public string Name {
            get {
                Mesh mesh = Mesh;
                return (mesh != null) ? mesh.name : string.Empty;
            }
        }

        public string Type {
            get {
                if (Segment != null) {
                    return "Segment";
                }
                else if (Node != null) {
                    return "Node";
                }
                else {
                    return string.Empty;
                }
            }
        }
    }

    public delegate void ModelImportHandler(Mesh mesh, Mesh lodMesh, Material material, Material lodMaterial, SteamHelper.DLC_BitMask dlcMask);

    ModelImportHandler m_ModelimportCallback;

    [SerializeField]
    UIListBox m_RoadListbox;
    [SerializeField]
    UIListBox m_ModelListbox;
    [SerializeField]
    UIButton m_ImportButton;

    NetInfo[] m_FilteredRoads;
    ModelWrapper[] m_FilteredModels;
    /// <summary>
    /// Models whose material uses this shader are left out both when choosing roads and when
    /// listing models.
    /// </summary>
    static Shader excludedMetroShader;

    void Awake() {
        component.Hide();
        excludedMetroShader = Shader.Find("Custom/Net/Metro");
    }

    private void OnEnable() {
        // we could be after the UIListBox on enable, so d/c any event listeners then re-attach
        m_RoadListbox.eventSelectedIndexChanged -= PopulateModelList;
        // PopulateRoadList also calls this directly, and removing first keeps the handler from
        // being attached twice.
        m_RoadListbox.eventSelectedIndexChanged += PopulateModelList;
    }

    private void OnDisable() {
        m_RoadListbox.eventSelectedIndexChanged -= PopulateModelList;
    }

    public void ImportModel(ModelImportHandler callback) {
        component.CenterToParent();
        m_ModelimportCallback = callback;
        PopulateRoadList();
        PopulateModelList();
        component.Show();
        component.BringToFront();
        component.BringToFront();
    }

    private void PopulateRoadList() {
        OnDisable(); // must disable to avoid event callbacks on items list change
        m_RoadListbox.items = new string[0];
        m_FilteredRoads = new NetInfo[0];
        // Visits every loaded prefab index from 0 to count - 1 and skips null entries. It keeps
        // those prefabs that are available in the asset editor and have at least one model not
        // using the excluded shader.
        int count = PrefabCollection<NetInfo>.LoadedCount();
        FastList<NetInfo> filteredList = new FastList<NetInfo>();
        filteredList.EnsureCapacity(count);
        for (int i = 0; i < count; i++) {
            NetInfo current = PrefabCollection<NetInfo>.GetLoaded((uint)i);
            if (current != null) {
                if(current.m_availableIn.IsFlagSet(ItemClass.Availability.AssetEditor)) {
                    if(HasModels(current)) {
                        filteredList.Add(current);
                    }
                }
            }
        }
        m_FilteredRoads = filteredList.ToArray();
        if (m_FilteredRoads == null) {
            m_FilteredRoads = new NetInfo[0];
        }
        int numLoaded = m_FilteredRoads.Length;
        m_RoadListbox.items = new string[numLoaded];
        for(int i = 0; i < numLoaded; i++) {
            var roadInfo = m_FilteredRoads[i];
            // The label carries the full width rounded to whole units, so a half width of 5.8
            // gives "(12)".
            m_RoadListbox.items[i] = roadInfo.name + " (" + Mathf.RoundToInt(roadInfo.m_halfWidth * 2) + ")";
        }
        // This is set while the handler is detached, so the model list is not rebuilt here;
        // ImportModel does that right after.
        m_RoadListbox.selectedIndex = 0;
        OnEnable();
    }

    private bool HasModels(NetInfo info) {
        foreach(var segment in info.m_segments) {
            if(segment.m_material.shader != excludedMetroShader) {
                return true;
            }
        }

        foreach(var node in info.m_nodes) {
            if(node.m_material.shader != excludedMetroShader) {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The event arguments are not used, and the road is read from the list box's current
    /// selection. Segments are listed before nodes, so a road with two segments and one node gives
    /// items 0 and 1 for the segments and 2 for the node.
    /// </summary>
    private void PopulateModelList(UIComponent comp = null, int index = 0) {
        m_ModelListbox.items = new string[0];
        var selectedRoad = m_FilteredRoads[m_RoadListbox.selectedIndex];
        var filteredList = new FastList<ModelWrapper>();
        filteredList.EnsureCapacity(selectedRoad.m_segments.Length + selectedRoad.m_nodes.Length);
        for(int i = 0; i < selectedRoad.m_segments.Length; i++) {
            var segment = selectedRoad.m_segments[i];
            if(segment.m_material.shader != excludedMetroShader) {
                filteredList.Add(new ModelWrapper(segment));
            }
        }

        for (int i = 0; i < selectedRoad.m_nodes.Length; i++) {
            var node = selectedRoad.m_nodes[i];
            if (node.m_material.shader != excludedMetroShader) {
                filteredList.Add(new ModelWrapper(node));
            }
        }

        m_FilteredModels = filteredList.ToArray();
        if (m_FilteredModels == null) {
            m_FilteredModels = new ModelWrapper[0];
        }

        m_ModelListbox.items = new string[m_FilteredModels.Length];
        for (int i = 0; i < m_ModelListbox.items.Length; i++) {
            m_ModelListbox.items[i] = m_FilteredModels[i].Name + " (" + m_FilteredModels[i].Type + ")";
        }

        // An empty list leaves no valid index to pass on, so the selection becomes -1 and import
        // is turned off.
        if (m_ModelListbox.items.Length == 0) {
            m_ModelListbox.selectedIndex = -1;
            m_ImportButton.Disable();
        }
        else {
            m_ModelListbox.selectedIndex = 0;
            m_ImportButton.Enable();
        }
    }

    /// <summary>
    /// This needs a callback set by ImportModel and a valid model selection. The road's
    /// m_dlcRequired goes along, so the caller learns which DLC the source prefab depends on. The
    /// dialog hides only after the callback returns.
    /// </summary>
    public void Continue(UIComponent c, UIMouseEventParameter e) {
        var selectedModel = m_FilteredModels[m_ModelListbox.selectedIndex];
        m_ModelimportCallback(AssetEditorRoadUtils.CopyMesh(selectedModel.Mesh), AssetEditorRoadUtils.CopyMesh(selectedModel.LodMesh), AssetEditorRoadUtils.CopyMaterial(selectedModel.Material), AssetEditorRoadUtils.CopyMaterial(selectedModel.LodMaterial), m_FilteredRoads[m_RoadListbox.selectedIndex].m_dlcRequired);
        component.Hide();
    }

    public void Cancel(UIComponent c, UIMouseEventParameter e) {
        component.Hide();
    }
}
