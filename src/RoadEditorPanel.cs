/*
 * Builds a property editor by reflection for a net prefab or one of its parts, such as a lane,
 * segment, node or lane prop. Initialize clears the panel first. Each public instance field marked
 * with CustomizablePropertyAttribute gets a control: scalar, enum and vector fields get a value
 * control, and array fields get a collapsible list. A NetInfo's AI gets the same treatment, and
 * type-specific controls follow, such as model import and pillar references. Clicking an array
 * element's toggle opens one nested RoadEditorPanel for that element, docked beside the owner.
 * Every change event leads to OnObjectModified, which refreshes this panel and raises
 * EventObjectModified.
 */
using UnityEngine;
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;

public class RoadEditorPanel : UICustomControl
{
    public static readonly string kCollapsiblePanel = "RoadEditorCollapsiblePanel";
    public static readonly string kToggle = "RoadEditorDynamicPropertyToggle";
    public static readonly string kAddButton = "REAddButton";
    public static readonly string kBoolSet = "REBoolSet";
    public static readonly string kFloatSet = "REFloatSet";
    public static readonly string kEnumBitmaskSet = "REEnumBitmaskSet";
    public static readonly string kEnumSet = "REEnumSet";
    public static readonly string kModelImport = "REModelImport";
    public static readonly string kRefSet = "RERefSet";
    public static readonly string kIntSet = "REIntSet";
    public static readonly string kVectorSet = "REVectorSet";
    public static readonly string kModelCrossImportSet = "REModelCrossImportSet";
    public static readonly string kSidePanel = "RoadEditorSidePanel";

    public delegate void ObjectModifiedHandler();
    /// <summary>
    /// Raised after any edit made in this panel, and after any edit made in its side panel, which
    /// forwards to this panel.
    /// </summary>
    public event ObjectModifiedHandler EventObjectModified;

    public delegate void PanelClosedHandler(RoadEditorPanel panel);
    /// <summary>
    /// Raised by Close once the panel has been cleared and hidden; a parent panel uses it to
    /// destroy its side panel.
    /// </summary>
    public event PanelClosedHandler EventPanelClosed;

    #region UI references
    public UIScrollablePanel m_Container = null;
    public UILabel m_Caption = null;
    #endregion

    /// <summary>
    /// The single nested panel for the selected array element; it is created on demand in OnToggle
    /// and discarded only through DestroySidePanel.
    /// </summary>
    private RoadEditorPanel m_SidePanel = null;
    /// <summary>
    /// The object being edited; Clear sets it back to null.
    /// </summary>
    private object m_Target = null;

    private RoadEditorMainPanel m_Owner = null;
    public RoadEditorMainPanel owner { get { return m_Owner; } set { m_Owner = value; } }

    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        // Highlighted toggles are reset on any visibility change, and hiding also destroys the
        // side panel so it does not outlive this panel.
        ResetToggleColors();

        if (!visible && m_SidePanel != null)
        {
            DestroySidePanel();
        }
    }

    public void Close(UIComponent c = null, UIMouseEventParameter e = null)
    {
        Clear();
        component.Hide();

        if (EventPanelClosed != null)
        {
            EventPanelClosed(this);
        }
    }

    public void Clear()
    {
        m_Target = null;

        // Removes the first child over and over until none are left, so the child list is never
        // changed while it is being enumerated.
        while (m_Container.childCount > 0)
        {
            var c = m_Container.components[0];
            m_Container.RemoveUIComponent(c);
            UnityEngine.Object.Destroy(c.gameObject);
        }

        // The side panel edits an element of the target that was just dropped, so it goes too.
        DestroySidePanel();
    }

    public void Refresh()
    {
        // Refreshes only the element toggles inside collapsible groups and the model import
        // controls at top level; other property sets are left as they are.
        foreach (UIComponent c in m_Container.components)
        {
            RoadEditorCollapsiblePanel collapsiblePanel = c.GetComponent<RoadEditorCollapsiblePanel>();

            if (collapsiblePanel != null)
            {
                foreach (UIComponent c1 in collapsiblePanel.Container.components)
                {
                    RoadEditorDynamicPropertyToggle toggle = c1.GetComponent<RoadEditorDynamicPropertyToggle>();

                    if (toggle != null)
                    {
                        toggle.Refresh();
                    }
                }
            }
            else
            {
                REModelImport import = c.GetComponent<REModelImport>();
                if (import != null)
                {
                    import.Refresh();
                }
            }
        }
    }

    public void Initialize(object obj)
    {
        // Clearing first lets the same panel be re-targeted, as the side panel is when another
        // element is clicked, without stacking up old controls.
        Clear();

        if (obj != null)
        {
            m_Target = obj;
            RefreshCaption();

            {
                // Passing true to GetCustomAttributes also finds the attribute when it is declared
                // through inheritance.
                FieldInfo[] fields = obj.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
                foreach (var field in fields)
                {
                    if (field.GetCustomAttributes(typeof(CustomizablePropertyAttribute), true).Length > 0)
                    {
                        CreateField(field, m_Target);
                    }
                }
            }

            // Controls for AI fields are bound to the AI object, so those edits are written to the
            // AI and not to the NetInfo.
            if (m_Target is NetInfo)
            {
                var ai = (m_Target as NetInfo).GetAI();
                if (ai != null)
                {
                    FieldInfo[] fields = ai.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance);
                    foreach (var field in fields)
                    {
                        if (field.GetCustomAttributes(typeof(CustomizablePropertyAttribute), true).Length > 0)
                        {
                            CreateField(field, ai);
                        }
                    }
                }
            }

            // Type-specific controls come after the reflected ones; building references join the
            // "Properties" group, which is created if no field used it.
            AddCustomFields();
        }
    }

    private void RefreshCaption()
    {
        if (m_Caption != null)
        {
            // Any other target type keeps the caption text it already had.
            if (m_Target is NetInfo)
            {
                m_Caption.text = "Road Properties";
            }
            else if (m_Target is NetInfo.Lane)
            {
                m_Caption.text = "Lane Properties";
            }
            else if (m_Target is NetInfo.Segment)
            {
                m_Caption.text = "Segment Properties";
            }
            else if (m_Target is NetInfo.Node)
            {
                m_Caption.text = "Node Properties";
            }
            else if (m_Target is NetLaneProps.Prop)
            {
                m_Caption.text = "Lane Prop Properties";
            }
        }
    }

    private void AddCustomFields()
    {
        var targetType = m_Target.GetType();

        // Types are compared exactly, so a subclass of these types gets none of these extra
        // controls.
        if (targetType == typeof(NetInfo.Segment))
        {
            AddCrossImportField();
            AddModelImportField();
        }
        else if (targetType == typeof(NetInfo.Node))
        {
            AddCrossImportField();
            // Node models are imported without the color field that segments show.
            AddModelImportField(false);
        }
        else if (targetType == typeof(NetInfo.Lane))
        {
            AddLanePropFields();
        }
        else if (targetType == typeof(NetLaneProps.Prop))
        {
            AddLanePropSelectField();
        }
        else if (targetType == typeof(NetInfo))
        {
            var ai = (m_Target as NetInfo).GetAI();
            if (ai != null)
            {
                Type type2 = ai.GetType();

                if (type2 == typeof(PedestrianBridgeAI))
                {
                    // A pedestrian bridge with an empty pillar array edits the single pillar
                    // field; otherwise it gets one control for each array entry.
                    if (((Array)type2.GetField("m_bridgePillarInfos").GetValue(ai)).Length == 0)
                    {
                        AddBuildingField(ai, "Pillar", "m_bridgePillarInfo", AssetImporterAssetTemplate.Filter.Pillars);
                    }
                    else
                    {
                        AddBuildingFieldArray(ai, "Pillar", "m_bridgePillarInfos", AssetImporterAssetTemplate.Filter.Pillars);
                    }
                }
                else if (type2 == typeof(RoadBridgeAI) || type2 == typeof(TrainTrackBridgeAI))
                {
                    AddBuildingField(ai, "Pillar", "m_bridgePillarInfo", AssetImporterAssetTemplate.Filter.Pillars);
                    AddBuildingField(ai, "Middle pillar", "m_middlePillarInfo", AssetImporterAssetTemplate.Filter.Pillars);
                }
                else if (type2 == typeof(MonorailTrackAI))
                {
                    AddBuildingField(ai, "Default pillar", "m_bridgePillarInfo", AssetImporterAssetTemplate.Filter.Pillars);
                    AddBuildingField(ai, "Corner pillar", "m_bridgePillarInfo2", AssetImporterAssetTemplate.Filter.Pillars);
                    AddBuildingField(ai, "Intersection pillar", "m_bridgePillarInfo3", AssetImporterAssetTemplate.Filter.Pillars);
                    AddBuildingField(ai, "Middle pillar", "m_middlePillarInfo", AssetImporterAssetTemplate.Filter.Pillars);
                }
                else if (type2 == typeof(DamAI))
                {
                    // Dam and power line pieces use the Buildings filter plus an AI type, unlike
                    // the pillar fields, which pass no AI type.
                    AddBuildingField(ai, "Power House", "m_powerHouse", AssetImporterAssetTemplate.Filter.Buildings, typeof(DamPowerHouseAI));
                    AddBuildingField(ai, "Node Building", "m_nodeBuilding", AssetImporterAssetTemplate.Filter.Buildings, typeof(PowerPoleAI));
                }
                else if (type2 == typeof(PowerLineAI))
                {
                    AddBuildingField(ai, "Power Pole", "m_powerPoleInfo", AssetImporterAssetTemplate.Filter.Buildings, typeof(PowerPoleAI));
                }
                else if (type2 == typeof(CableCarPathAI))
                {
                    // Pylons always use the array form, so an empty pylon array produces no
                    // control.
                    AddBuildingFieldArray(ai, "Pylon", "m_pylonInfo", AssetImporterAssetTemplate.Filter.Pillars);
                }
            }
        }
    }

    private void AddCrossImportField()
    {
        REModelCrossImportSet set = UITemplateManager.Get<REModelCrossImportSet>(kModelCrossImportSet);
        m_Container.AttachUIComponent(set.gameObject);
        FitToContainer(set.component);

        // The cross import control gets the whole target and no specific field.
        set.SetTarget(m_Target, null);
        set.EventPropertyChanged += OnObjectModified;
    }

    private void AddBuildingField(PrefabAI ai, string label, string field, AssetImporterAssetTemplate.Filter filter = AssetImporterAssetTemplate.Filter.Pillars, Type filterAI = null)
    {
        RERefSet refSet = UITemplateManager.Get<RERefSet>(kRefSet);
        RoadEditorCollapsiblePanel panel = GetGroupPanel("Properties");
        panel.Container.AttachUIComponent(refSet.gameObject);
        FitToContainer(refSet.component);

        // Index 0 is passed for a single field; the array form passes each element's index
        // instead.
        refSet.Initialize(label, ai, ai.GetType().GetField(field), filter, filterAI, 0);
        refSet.EventReferenceSelected += OnObjectModified;
    }

    private void AddBuildingFieldArray(PrefabAI ai, string label, string field, AssetImporterAssetTemplate.Filter filter = AssetImporterAssetTemplate.Filter.Pillars, Type filterAI = null)
    {
        FieldInfo fieldInfo = ai.GetType().GetField(field);
        Array array = fieldInfo.GetValue(ai) as Array;

        // Labels count from 1 while indices count from 0: a 3-entry pylon array gives "Pylon 1" to
        // "Pylon 3" for indices 0 to 2.
        for (var i = 0; i < array.Length; i++)
        {
            RERefSet refSet = UITemplateManager.Get<RERefSet>(kRefSet);
            RoadEditorCollapsiblePanel panel = GetGroupPanel("Properties");
            panel.Container.AttachUIComponent(refSet.gameObject);
            FitToContainer(refSet.component);

            refSet.Initialize(label + " " + (i + 1).ToString(), ai, ai.GetType().GetField(field), filter, filterAI, i);
            refSet.EventReferenceSelected += OnObjectModified;
        }
    }

    private void AddModelImportField(bool showColorField = true)
    {
        REModelImport import = UITemplateManager.Get<REModelImport>(kModelImport);
        m_Container.AttachUIComponent(import.gameObject);
        FitToContainer(import.component);

        import.Initialize("Model", m_Target, showColorField);
        import.EventModelChanged += OnObjectModified;
    }

    private void AddLanePropFields()
    {
        var field = typeof(NetLaneProps).GetField("m_props");
        // The group is named from the attribute on NetLaneProps.m_props, and the list is bound to
        // the lane's m_laneProps object, so additions and deletions act on that object.
        string groupName = GetCustomizablePropertyAttribute(field).name;
        CreateArrayField(groupName, field, (m_Target as NetInfo.Lane).m_laneProps);
    }

    private void AddLanePropSelectField()
    {
        RERefSet refSet = UITemplateManager.Get<RERefSet>(kRefSet);
        m_Container.AttachUIComponent(refSet.gameObject);
        FitToContainer(refSet.component);

        // With no field given, the chosen prop is applied to the lane prop target itself, limited
        // by the LaneProps filter.
        refSet.Initialize("Prop", m_Target, null, AssetImporterAssetTemplate.Filter.LaneProps, null, 0);
        refSet.EventReferenceSelected += OnObjectModified;
    }

    private void CreateField(FieldInfo field, object target)
    {
        CustomizablePropertyAttribute attribute = GetCustomizablePropertyAttribute(field);
        if (attribute != null)
        {
            Type type = field.FieldType;

            // Array fields are grouped under the attribute's name, and other fields under the
            // attribute's group.
            if (type.IsArray)
            {
                CreateArrayField(attribute.name, field, target);
            }
            else
            {
                CreateGenericField(attribute.group, field, target);
            }
        }
    }

    private void CreateArrayField(string name, FieldInfo field, object target)
    {
        // A null target falls back to this panel's target.
        if(target == null) target = m_Target;
        // Create Collapsable panel.
        RoadEditorCollapsiblePanel panel = GetGroupPanel(name);

        // Add new addition button.
        RoadEditorAddButton button = UITemplateManager.Get<RoadEditorAddButton>(kAddButton);
        button.target = target;
        button.field = field;
        panel.AddComponent(button.component, true);
        button.EventObjectAdded += OnAddArrayElement;

        // Create toggle button for each array item.
        CustomizablePropertyAttribute attribute = GetCustomizablePropertyAttribute(field);
        Array array = (Array)field.GetValue(target);
        string groupName = attribute.group;

        // Null entries and entries that CheckValid rejects get no toggle, but they stay in the
        // array.
        foreach (var item in array)
        {
            if (item != null && CheckValid(item))
            {
                AddToArrayField(panel, item, field, target);
            }
        }
    }

    private bool CheckValid(object obj)
    {
        // Segments and nodes whose material uses the "Custom/Net/Metro" shader are hidden from the
        // element lists.
        if(obj is NetInfo.Segment)
        {
            var segment = (NetInfo.Segment)obj;
            if(segment.m_material != null && segment.m_material.shader.name == "Custom/Net/Metro")
            {
                return false;
            }
        }
        if(obj is NetInfo.Node)
        {
            var node = (NetInfo.Node)obj;
            if (node.m_material != null && node.m_material.shader != null && node.m_material.shader.name == "Custom/Net/Metro")
            {
                return false;
            }
        }

        return true;
    }

    private void AddToArrayField(RoadEditorCollapsiblePanel panel, object element, FieldInfo field, object targetObject)
    {
        RoadEditorDynamicPropertyToggle toggle = UITemplateManager.Get<RoadEditorDynamicPropertyToggle>(kToggle);
        panel.AddComponent(toggle.component, false);
        FitToContainer(toggle.component);

        toggle.targetElement = element;
        toggle.field = field;
        // Deletion and side-panel editing work on targetObject, which falls back to this panel's
        // target when none is given.
        toggle.targetObject = targetObject != null ? targetObject : m_Target;
        toggle.EventDelete += OnDeleteArrayElement;
        toggle.EventToggle += OnToggle;
    }

    private void CreateGenericField(string groupName, FieldInfo field, object target)
    {
        UIComponent groupContainer = m_Container;

        // With no group name, the control goes straight into the scroll container and not into a
        // collapsible group.
        if (!String.IsNullOrEmpty(groupName))
        {
            groupContainer = GetGroupPanel(groupName).Container;
        }

        REPropertySet prop = CreateFieldComponent(field);
        if (prop != null)
        {
            groupContainer.AttachUIComponent(prop.gameObject);
            FitToContainer(prop.component);

            prop.SetTarget(target, field);
            prop.EventPropertyChanged += OnObjectModified;
        }
    }

    private REPropertySet CreateFieldComponent(FieldInfo field)
    {
        // Maps the exact field type to a template: bool, float, int, enum (bitmask when
        // BitMaskAttribute is present) or Vector3. Any other type, for example a string or a
        // double, returns null and gets no control.
        Type type = field.FieldType;
        string templateName = null;

        if (type == typeof(bool))
        {
            templateName = kBoolSet;
        }
        else if (type == typeof(float))
        {
            templateName = kFloatSet;
        }
        else if (type == typeof(int))
        {
            templateName = kIntSet;
        }
        else if (type.IsEnum)
        {
            if (field.GetCustomAttributes(typeof(BitMaskAttribute), true).Length > 0)
            {
                templateName = kEnumBitmaskSet;
            }
            else
            {
                templateName = kEnumSet;
            }
        }
        else if (type == typeof(Vector3))
        {
            templateName = kVectorSet;
        }

        if (templateName != null)
        {
            REPropertySet prop = UITemplateManager.Get<REPropertySet>(templateName);

            return prop;
        }

        return null;
    }

    private RoadEditorCollapsiblePanel GetGroupPanel(string name)
    {
        foreach (UIComponent c in m_Container.components)
        {
            RoadEditorCollapsiblePanel panel = c.GetComponent<RoadEditorCollapsiblePanel>();
            // Groups are matched by label text, so fields that share a group name share one panel,
            // and the first panel that matches wins.
            if (panel != null && panel.LabelButton.text == name)
            {
                return panel;
            }
        }

        RoadEditorCollapsiblePanel newPanel = UITemplateManager.Get<RoadEditorCollapsiblePanel>(kCollapsiblePanel);
        m_Container.AttachUIComponent(newPanel.gameObject);
        FitToContainer(newPanel.component);

        newPanel.LabelButton.text = name;

        return newPanel;
    }

    private CustomizablePropertyAttribute GetCustomizablePropertyAttribute(FieldInfo field)
    {
        // Only the first matching attribute is used; null means the field is not customizable.
        object[] attributes = field.GetCustomAttributes(typeof(CustomizablePropertyAttribute), true);
        if (attributes != null && attributes.Length > 0)
        {
            return (CustomizablePropertyAttribute)attributes[0];
        }

        return null;
    }

    private void OnAddArrayElement(RoadEditorAddButton button, object obj)
    {
        FieldInfo field = button.field;

        CustomizablePropertyAttribute attribute = GetCustomizablePropertyAttribute(field);
        // Looks the group up by the attribute name, the same key CreateArrayField used, so the new
        // toggle lands in the list its add button belongs to.
        RoadEditorCollapsiblePanel panel = GetGroupPanel(attribute.name);
        if (panel != null)
        {
            AddToArrayField(panel, obj, field, button.target);
        }

        OnObjectModified();
    }

    private void OnDeleteArrayElement(RoadEditorDynamicPropertyToggle toggle)
    {
        // A side panel that shows the deleted element is closed first, so it does not go on
        // editing a removed element.
        if (m_SidePanel != null && m_SidePanel.m_Target == toggle.targetElement)
        {
            DestroySidePanel();
        }

        // The element is removed from the data before its toggle is removed from the UI and
        // destroyed.
        AssetEditorRoadUtils.RemoveArrayElement(toggle.targetElement, toggle.targetObject, toggle.field);
        toggle.component.parent.RemoveUIComponent(toggle.component);
        UnityEngine.Object.Destroy(toggle.gameObject);

        OnObjectModified();
    }

    private void OnToggle(RoadEditorDynamicPropertyToggle toggle)
    {
        ResetToggleColors();

        if (m_SidePanel != null)
        {
            // Clicking the toggle of the element already open closes it; clicking another element
            // re-targets the existing side panel, which clears itself first.
            if (m_SidePanel.m_Target == toggle.targetElement)
            {
                DestroySidePanel();
            }
            else
            {
                m_SidePanel.Initialize(toggle.targetElement);
                toggle.ToggleColor(true);
            }
        }
        else
        {
            m_SidePanel = UITemplateManager.Get<RoadEditorPanel>(kSidePanel);
            // The side panel is attached to the "FullScreenContainer" view component and not to
            // this panel, so its position can be set independently.
            component.GetUIView().FindUIComponent<UIPanel>("FullScreenContainer").AttachUIComponent(m_SidePanel.gameObject);
            m_SidePanel.gameObject.SetActive(true);

            m_SidePanel.Initialize(toggle.targetElement);
            // The side panel reports closing and edits back to this panel, so nested edits reach
            // the main panel.
            m_SidePanel.EventPanelClosed += OnSidePanelClosed;
            m_SidePanel.EventObjectModified += OnObjectModified;

            // Docking happens after Initialize, so the panel is sized and placed once its content
            // exists.
            DockToThis(m_SidePanel.component);
            toggle.ToggleColor(true);
        }
    }

    private void ResetToggleColors()
    {
        foreach (UIComponent c in m_Container.components)
        {
            RoadEditorCollapsiblePanel collapsiblePanel = c.GetComponent<RoadEditorCollapsiblePanel>();

            if (collapsiblePanel != null)
            {
                foreach (UIComponent c1 in collapsiblePanel.Container.components)
                {
                    RoadEditorDynamicPropertyToggle toggle = c1.GetComponent<RoadEditorDynamicPropertyToggle>();

                    if (toggle != null)
                    {
                        toggle.ToggleColor(false);
                    }
                }
            }
        }
    }

    private void OnSidePanelClosed(RoadEditorPanel panel)
    {
        ResetToggleColors();

        // Only the current side panel is destroyed; a close event from any other panel only resets
        // the highlights.
        if (m_SidePanel == panel)
        {
            DestroySidePanel();
        }
    }

    private void DestroySidePanel()
    {
        if (m_SidePanel != null)
        {
            // Clear runs before Destroy, so a side panel's own nested side panel is destroyed
            // first, all the way down.
            m_SidePanel.Clear();
            UnityEngine.Object.Destroy(m_SidePanel.gameObject);
            m_SidePanel = null;
        }
    }

    private void DockToThis(UIComponent comp)
    {
        // Side panels created here have no owner, so a nested side panel docks beside the panel
        // that opened it rather than beside the main panel.
        var owner = this.owner != null ? this.owner.component : component;
        comp.size = new Vector2(owner.size.x, owner.size.y);
        // For example, an owner at x = 1510 that is 400 wide gives an offset of 408. Since 1510 >
        // 408, the offset flips and the panel goes left to x = 1102. An owner at x = 100 would put
        // it right, at x = 508.
        Vector3 offset = new Vector3(comp.size.x + 8, 0, 0);

        if (owner.absolutePosition.x > offset.x)
        {
            offset = -offset;
        }

        comp.absolutePosition = owner.absolutePosition + offset;
    }

    /// <summary>
    /// Sets the width to the parent's width minus its horizontal padding and keeps the height; for
    /// example, a parent 400 wide with padding of 5 on each side gives 390.
    /// </summary>
    private void FitToContainer(UIComponent comp)
    {
        float horPadding = 0;

        UIPanel panel = comp.parent as UIPanel;
        if (panel != null)
        {
            horPadding = panel.padding.horizontal;
        }

        UIScrollablePanel scrollpanel = comp.parent as UIScrollablePanel;
        if (scrollpanel != null)
        {
            // When the parent matches both checks, the scroll padding, assigned last, is the one
            // used.
            horPadding = scrollpanel.scrollPadding.horizontal;
        }

        comp.size = new Vector2(comp.parent.size.x - horPadding, comp.size.y);
    }

    private void OnObjectModified()
    {
        // Refreshes its own controls before telling listeners, so parent panels and the main panel
        // react after this panel is up to date.
        Refresh();

        if (EventObjectModified != null)
        {
            EventObjectModified();
        }
    }
}
