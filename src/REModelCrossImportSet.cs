/*
 * Provides a button that cross-imports a model onto a NetInfo.Segment or NetInfo.Node target. A
 * click asks the RoadEditorCrossImportPanel to import. Its callback assigns the mesh, LOD mesh and
 * both materials directly on the target, ORs the required DLC mask into the edited net prefab, and
 * raises the property-changed event. No single field is edited, so Validate checks only the
 * target's type.
 */
using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class REModelCrossImportSet : REPropertySet
{
    [SerializeField]
    UIButton m_Button;

    void OnEnable()
    {
        // Removing before adding leaves exactly one subscription even if OnEnable runs twice,
        // because removing an absent handler does nothing.
        m_Button.eventClick -= OnImportClick;
        m_Button.eventClick += OnImportClick;
    }

    void OnDisable()
    {
        m_Button.eventClick -= OnImportClick;

    }

    void OnImportClick(UIComponent c, UIMouseEventParameter e)
    {
        // The Find result is dereferenced directly, so a panel with that name must exist in the
        // view.
        RoadEditorCrossImportPanel panel = UIView.Find("RoadEditorCrossImportPanel").GetComponent<RoadEditorCrossImportPanel>();
        panel.ImportModel(OnImportFinished);
    }


    void OnImportFinished(Mesh mesh, Mesh lodMesh, Material material, Material lodMaterial, SteamHelper.DLC_BitMask dlcRequired)
    {
        // The type is compared exactly, so a subclass of Segment or Node matches neither branch
        // and gets no meshes.
        Type typeT = m_Target.GetType();

        if (typeT == typeof(NetInfo.Segment))
        {
            NetInfo.Segment segment = (NetInfo.Segment)m_Target;

            segment.m_mesh = mesh;
            segment.m_lodMesh = lodMesh;
            segment.m_material = material;
            segment.m_lodMaterial = lodMaterial;
        }
        else if (typeT == typeof(NetInfo.Node))
        {
            NetInfo.Node node = (NetInfo.Node)m_Target;

            node.m_mesh = mesh;
            node.m_lodMesh = lodMesh;
            node.m_material = material;
            node.m_lodMaterial = lodMaterial;
        }

        if (ToolManager.exists && ToolManager.instance.m_properties != null)
        {
            var editPrefabInfo = ToolManager.instance.m_properties.m_editPrefabInfo;

            if (editPrefabInfo != null && editPrefabInfo is NetInfo)
            {
                // Only ever need to add, never remove. Means we can overlap middle part of npack with tracks pack and middle part will require it whereas other parts won't
                editPrefabInfo.m_dlcRequired |= dlcRequired;
            }
        }

        // The target's fields were set directly rather than through SetValue, so listeners are
        // notified explicitly here.
        OnPropertyChanged();
    }


    protected override bool Validate(System.Object target, FieldInfo targetField)
    {
        return (target != null && (target.GetType() == typeof(NetInfo.Segment) || target.GetType() == typeof(NetInfo.Node)));
    }
}
