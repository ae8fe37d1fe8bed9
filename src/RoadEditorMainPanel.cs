/*
 * Shows a tabbed editor for the net prefab being edited, and rebuilds it whenever the tool
 * controller reports a new edit prefab. OnEditPrefabChanged releases the previous road and shows
 * or hides the panel. Reset then clears the pooled UI template instances, and Initialize adds one
 * tab for each variant that exists (basic, elevated, bridge, slope, tunnel). Each tab hosts a
 * RoadEditorPanel. An edit reported by any tab starts a net refresh coroutine and refreshes every
 * tab. m_Info holds the current prefab that these steps share.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;

public class RoadEditorMainPanel : ToolsModifierControl
{
    public static readonly string kTabstripButton = "RoadEditorTabstripButton";
    public static readonly string kElevationPanel = "RoadEditorElevationPanel";

    #region UI references
    public UITabstrip m_ElevationsTabstrip = null;
    #endregion

    private NetInfo m_Info = null;

    public RoadEditorMainPanel()
        : base()
    {
    }

    private void Awake()
    {
        // Starts hidden, so the panel only appears once a net prefab is selected for editing.
        component.Hide();
    }

    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            // Re-docks on each show, so a change in screen resolution since the last show is
            // picked up.
            PositionComponentToRight();
        }
    }

    private void OnEnable()
    {
        // Paired with the removal in OnDisable, so a disabled panel stops reacting to prefab
        // changes.
        toolController.eventEditPrefabChanged += this.OnEditPrefabChanged;
    }

    private void OnDisable()
    {
        toolController.eventEditPrefabChanged -= this.OnEditPrefabChanged;
    }

    public void Reset(NetInfo info)
    {
        m_Info = info;

        // Clear must run before Initialize, so instances left from the previous prefab are
        // released before new tabs are built from the same templates.
        Clear();
        Initialize();
    }

    private void Clear()
    {
        // Covers every template that the tab panels and their side panels take from
        // UITemplateManager, plus the tab buttons and elevation pages created here.
        UITemplateManager.ClearInstances(RoadEditorPanel.kCollapsiblePanel);
        UITemplateManager.ClearInstances(RoadEditorPanel.kToggle);
        UITemplateManager.ClearInstances(RoadEditorPanel.kAddButton);
        UITemplateManager.ClearInstances(RoadEditorPanel.kBoolSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kFloatSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kEnumBitmaskSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kEnumSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kModelImport);
        UITemplateManager.ClearInstances(RoadEditorPanel.kRefSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kIntSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kVectorSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kModelCrossImportSet);
        UITemplateManager.ClearInstances(RoadEditorPanel.kSidePanel);

        UITemplateManager.ClearInstances(kTabstripButton);
        UITemplateManager.ClearInstances(kElevationPanel);
    }

    private void Initialize()
    {
        AddTab("Basic", m_Info);
        // These helpers can return null, and AddTab skips null, so a net with no bridge variant
        // simply gets no Bridge tab.
        AddTab("Elevated", AssetEditorRoadUtils.TryGetElevated(m_Info));
        AddTab("Bridge", AssetEditorRoadUtils.TryGetBridge(m_Info));
        AddTab("Slope", AssetEditorRoadUtils.TryGetSlope(m_Info));
        AddTab("Tunnel", AssetEditorRoadUtils.TryGetTunnel(m_Info));

        // Setting -1 first makes the assignment of 0 a real change even when 0 was already
        // selected, so the first tab is selected afresh after a rebuild.
        m_ElevationsTabstrip.selectedIndex = -1;
        m_ElevationsTabstrip.selectedIndex = 0;
    }

    private void Refresh()
    {
        foreach (UIComponent c in m_ElevationsTabstrip.tabs)
        {
            RoadEditorPanel panel = c.GetComponent<RoadEditorPanel>();
            if (panel != null)
            {
                panel.Refresh();
            }
        }
    }

    private void AddTab(string name, NetInfo info)
    {
        if (info != null)
        {
            UIComponent tab = m_ElevationsTabstrip.AddTab(name, UITemplateManager.GetAsGameObject(kTabstripButton), UITemplateManager.GetAsGameObject(kElevationPanel));
            (tab as UIButton).text = name;

            // Finds the tab's page by the tab name plus "Panel", for example "BridgePanel".
            RoadEditorPanel panel = m_ElevationsTabstrip.tabContainer.Find(name + "Panel").GetComponent<RoadEditorPanel>();
            panel.Initialize(info);
            panel.EventObjectModified += OnObjectModified;
            // The owner lets side panels opened from this page dock beside the main panel rather
            // than beside the page.
            panel.owner = this;
        }
    }

    private void PositionComponentToRight()
    {
        Vector2 resolution = component.GetUIView().GetScreenResolution();
        Vector2 size = component.size;
        // Docks 10 pixels from the right edge and centres vertically; for example, a 1920x1080
        // screen and a 400x600 panel give x = 1510 and y = 240.
        component.absolutePosition = new Vector3(resolution.x - size.x - 10, resolution.y / 2 - size.y / 2);
    }

    private void OnEditPrefabChanged(PrefabInfo info)
    {
        // The old road is released only when a different prefab is chosen; choosing the same one
        // again keeps it.
        if (m_Info != null && m_Info != info)
        {
            AssetEditorRoadUtils.ReleaseRoad(m_Info);
        }

        if (info != null && info is NetInfo)
        {
            component.Show();
            Reset(info as NetInfo);
        }
        else
        {
            component.Hide();
        }
    }

    private void OnObjectModified()
    {
        // Starts the refresh of nets in the world as a coroutine, then refreshes the controls in
        // every tab straight away.
        StartCoroutine(AssetEditorRoadUtils.RefreshNetsCoroutine(m_Info));
        Refresh();
    }
}
