using UnityEngine;

public class ImportAssetVehicleSubMesh : ImportAssetLodded
{
    #region Constructor

    public ImportAssetVehicleSubMesh(GameObject template, PreviewCamera camera) : base(template, camera)
    {
        // Customize parameters.
        m_LodTriangleTarget = 150;
    }

    #endregion

    #region Implementation
    /// <summary>
    /// Nothing in this class reads this flag.
    /// </summary>
    protected bool m_LoadExistingDecoration;

    protected override void InitializeObject()
    {
        // There are some tasks we need to perform on the fresh copy of the prefab.
        VehicleInfoSub subInfo = m_Object.GetComponent<VehicleInfoSub>();
        subInfo.InitializePrefab();
        subInfo.m_prefabInitialized = true;

        // Allows the AssetEditor selection tool to find the part.
        m_Object.layer = LayerMask.NameToLayer("Vehicles");
    }

    /// <summary>
    /// Same steps as the vehicle importer, minus clearing the atlas and thumbnail.
    /// </summary>
    protected override void CreateInfo()
    {
        VehicleInfoSub templateSubInfo = m_TemplateObject.GetComponent<VehicleInfoSub>();
        VehicleInfoSub subInfo = CopyComponent<VehicleInfoSub>(templateSubInfo, m_Object);

        subInfo.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
        subInfo.m_generatedInfo.name = m_Object.name + " (GeneratedInfo)";
        subInfo.m_lodObject = m_LODObject;
        // Runs after m_lodObject is assigned.
        subInfo.CalculateGeneratedInfo();
    }
    #endregion
}
