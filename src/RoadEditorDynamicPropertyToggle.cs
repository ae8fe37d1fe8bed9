/*
 * One entry in a list of array elements. Its button shows a label for the element, which may be a
 * lane, a lane prop or an item with a mesh. Its select and delete clicks only raise EventToggle or
 * EventDelete with itself, leaving selection and removal to subscribers. ToggleColor switches the
 * button between highlighted and default colors. targetObject and field are stored for
 * subscribers, and only setting targetElement refreshes the label.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

internal class RoadEditorDynamicPropertyToggle : UICustomControl {

    public delegate void DynamicPropertyToggleHandle(RoadEditorDynamicPropertyToggle toggle);

    public event DynamicPropertyToggleHandle EventToggle;
    public event DynamicPropertyToggleHandle EventDelete;

    public UIButton m_SelectButton;
    public UIButton m_DeleteButton;

    private object m_TargetObject;
    
    private System.Reflection.FieldInfo m_Field;
    
    private object m_TargetElement;
    
    public Color m_SelectedColor;
    private Color m_DefaultColor;

    /// <summary>
    /// The default color is captured before any ToggleColor call changes the button. Rebuilding
    /// m_SelectedColor with the three-argument Color constructor sets its alpha to 1.
    /// </summary>
    private void Awake() {
        m_DefaultColor = m_SelectButton.color;
        m_SelectedColor = new Color(m_SelectedColor.r, m_SelectedColor.g, m_SelectedColor.b);
    }

    public void ToggleColor(bool selected) {
        Color c;
        if(selected) {
            c = m_SelectedColor;
        }
        else {
            c = m_DefaultColor;
        }
        // All state colors are set alike, so hovering, focusing or pressing does not change the
        // highlight.
        m_SelectButton.color = c;

        m_SelectButton.focusedColor = c;
        m_SelectButton.hoveredColor = c;
        m_SelectButton.pressedColor = c;
        m_SelectButton.disabledColor = c;
    }

    public object targetObject {
        get {
            return m_TargetObject;
        }
        set {
            m_TargetObject = value;
        }
    }

    public System.Reflection.FieldInfo field {
        get {
            return m_Field;
        }
        set {
            m_Field = value;
        }
    }

    public object targetElement {
        get {
            return m_TargetElement;
        }
        set {
            m_TargetElement = value;
            Refresh();
        }
    }

    public void Refresh() {
        if (m_TargetElement != null) {
            if (m_TargetElement is NetInfo.Lane) {
                NetInfo.Lane lane = m_TargetElement as NetInfo.Lane;
                // Lane labels read lane type, vehicle type and position, so a position of -1.5
                // ends the text with "-1.5".
                m_SelectButton.text = StringUtils.SafeFormat("{0}, {1}, {2}", lane.m_laneType.ToString(), lane.m_vehicleType.ToString(), lane.m_position);
            }
            else if (m_TargetElement is NetLaneProps.Prop) {
                NetLaneProps.Prop prop = m_TargetElement as NetLaneProps.Prop;
                // As in the reference row, a prop takes precedence over a tree when both are set.
                if (prop.m_prop != null) {
                    m_SelectButton.text = prop.m_prop.name;
                }
                else if (prop.m_tree != null) {
                    m_SelectButton.text = prop.m_tree.name;
                }
                else {
                    m_SelectButton.text = "New prop";
                }
            }
            else {
                // Anything else is labelled by its mesh name, and a null or empty name marks it as
                // unsupported.
                var meshName = AssetEditorRoadUtils.GetMeshName(m_TargetElement);
                if (!string.IsNullOrEmpty(meshName)) {
                    m_SelectButton.text = meshName;
                }
                else {
                    m_SelectButton.text = "Unsupported format";
                }
            }
        }
        else {
            m_SelectButton.text = "Null";
        }
    }

    private void OnEnable() {
        m_SelectButton.eventClick += OnSelectButtonClick;
        m_DeleteButton.eventClick += OnDeleteButtonClick;
    }

    private void OnDisable() {
        m_SelectButton.eventClick -= OnSelectButtonClick;
        m_DeleteButton.eventClick -= OnDeleteButtonClick;
    }

    private void OnSelectButtonClick(UIComponent c, UIMouseEventParameter e) {
        if (EventToggle != null) {
            EventToggle(this);
        }
    }

    private void OnDeleteButtonClick(UIComponent c, UIMouseEventParameter e) {
        if(EventDelete != null) {
            EventDelete(this);
        }
    }
}
