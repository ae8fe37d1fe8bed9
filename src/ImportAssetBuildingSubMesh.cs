/*
 * Imports sub-building meshes: CreateInfo copies the template's sub-building info, attaches fresh
 * generated info and the LOD object, and computes the info. InitializeObject initializes the
 * prefab and puts it on the buildings layer.
 */
using UnityEngine;

public class ImportAssetBuildingSubMesh : ImportAssetLodded
{
    protected bool m_LoadExistingDecoration;

    public ImportAssetBuildingSubMesh(GameObject template, PreviewCamera camera) : base(template, camera)
    {
        m_LodTriangleTarget = 150;
    }

    protected override void InitializeObject()
    {
        var info = m_Object.GetComponent<BuildingInfoSub>();

        info.InitializePrefab();

        info.m_prefabInitialized = true;

        m_Object.layer = LayerMask.NameToLayer("Buildings");
    }

    protected override void CreateInfo()
    {
        var template = m_TemplateObject.GetComponent<BuildingInfoSub>();

        var info = ImportAsset.CopyComponent(template, m_Object);

        // Generated info is created fresh so the copy does not share it with the template.
        info.m_generatedInfo = ScriptableObject.CreateInstance<BuildingInfoGen>();
        info.m_generatedInfo.name = m_Object.name + " (GeneratedInfo)";
        info.m_lodObject = m_LODObject;

        info.CalculateGeneratedInfo();
    }
}
