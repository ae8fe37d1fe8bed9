/*
 * Prepares an imported mesh as a prop: once LOD processing ends, a PropInfo copied from the
 * template gets fresh generated data, and the object is initialized and moved to the Props layer.
 */
using System.Runtime.Serialization.Formatters.Binary;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

public class ImportAssetProp : ImportAssetLodded
{
	public ImportAssetProp(GameObject template, PreviewCamera camera) : base(template, camera)
	{
		// Triangle count that the prop's LOD mesh is reduced toward.
		m_LodTriangleTarget = 70;
	}

	protected override void InitializeObject()
	{
		PropInfo propInfo = this.m_Object.GetComponent<PropInfo>();
		propInfo.InitializePrefab();
		propInfo.CheckReferences();
		propInfo.m_prefabInitialized = true;

		this.m_Object.layer = LayerMask.NameToLayer("Props");
	}

	protected override void CreateInfo()
	{
		PropInfo tPropInfo = this.m_TemplateObject.GetComponent<PropInfo>();

		PropInfo propInfo = ImportAsset.CopyComponent<PropInfo>(tPropInfo, this.m_Object);
		propInfo.m_generatedInfo = ScriptableObject.CreateInstance<PropInfoGen>();
		propInfo.m_generatedInfo.name = this.m_Object.name + " (GeneratedInfo)";
		// Takes m_LODObject as it stands at this point, since FinalizeLOD calls CreateInfo only
		// after base.FinalizeLOD.
		propInfo.m_lodObject = this.m_LODObject;
		propInfo.m_Atlas = null;
		// Atlas and thumbnail are cleared so the template's values are not carried over.
		propInfo.m_Thumbnail = string.Empty;
		propInfo.CalculateGeneratedInfo();
		propInfo.m_placementStyle = ItemClass.Placement.Manual;
	}

	protected override void FinalizeLOD()
	{
		base.FinalizeLOD();
		this.CreateInfo();
	}
}
