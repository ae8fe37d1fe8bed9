/*
 * Builds a vehicle asset from a template prefab on top of the shared lodded import flow.
 * InitializeObject prepares the imported object: it rebuilds the sub-mesh array, copies the
 * template's vehicle AI component, runs prefab initialization and puts the object on the Vehicles
 * layer. FinalizeLOD colors the LOD object and then calls CreateInfo, which copies the template's
 * VehicleInfo onto the object and computes fresh generated info.
 */
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using UnityEngine;

public class ImportAssetVehicle : ImportAssetLodded
{
    #region Constructor

    public ImportAssetVehicle(GameObject template, PreviewCamera camera) : base(template, camera)
    {
        // Customize parameters.
        m_LodTriangleTarget = 70;
    }

    #endregion

    #region Implementation

    protected override void InitializeObject()
    {
        VehicleInfo vehicleTemplate = m_TemplateObject.GetComponent<VehicleInfo>();
        VehicleInfo vehicleInfo = m_Object.GetComponent<VehicleInfo>();
        vehicleInfo.m_subMeshes = this.InstantiateSubMeshes(vehicleInfo.m_subMeshes);

        CopyComponent(vehicleTemplate.m_vehicleAI, m_Object);

        vehicleInfo.InitializePrefab();
        vehicleInfo.CheckReferences();
        vehicleInfo.m_prefabInitialized = true;

        m_Object.layer = LayerMask.NameToLayer("Vehicles");
    }

    protected override void CreateInfo()
    {
        VehicleInfo vehicleTemplate = m_TemplateObject.GetComponent<VehicleInfo>();
        VehicleInfo vehicleInfo = CopyComponent<VehicleInfo>(vehicleTemplate, m_Object);

        vehicleInfo.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
        vehicleInfo.m_generatedInfo.name = m_Object.name + " (GeneratedInfo)";
        vehicleInfo.m_lodObject = m_LODObject;

        // Atlas and thumbnail are cleared so the copied info carries none of the template's icon
        // data.
        vehicleInfo.m_Atlas = null;
        vehicleInfo.m_Thumbnail = string.Empty;

        vehicleInfo.CalculateGeneratedInfo();
    }

    protected override void FinalizeLOD()
    {
        // CreateInfo runs last, after the base step and the color pass, so m_lodObject is linked
        // to the LOD object as those steps leave it.
        base.FinalizeLOD();

        // This step is the same as for buildings.
        SetLODColors(m_Object);

        // Generate information.
        this.CreateInfo();
    }

    private VehicleInfo.MeshInfo[] InstantiateSubMeshes(VehicleInfo.MeshInfo[] template)
    {
        // Null and empty templates both yield an empty array, never null.
        if (template == null || template.Length == 0)
        {
            return new VehicleInfo.MeshInfo[0];
        }

        int numMeshes = template.Length;
        VehicleInfo.MeshInfo[] subMeshes = new VehicleInfo.MeshInfo[numMeshes];

        for (int i = 0; i < numMeshes; i++)
        {
            // Each entry gets a new MeshInfo built from the template's, and
            // EditorInstantiateProperties is run on that new entry.
            VehicleInfo.MeshInfo subMeshInfo = new VehicleInfo.MeshInfo(template[i]);
            subMeshInfo.EditorInstantiateProperties();

            subMeshes[i] = subMeshInfo;
        }

        return subMeshes;
    }
    #endregion
}
