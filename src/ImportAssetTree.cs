/*
 * Prepares an imported mesh as a tree with no LOD stage. Its textures are loaded as an RGB map and
 * an XYCA map. A TreeInfo copied from the template gets newly generated data, and the object is
 * initialized on the Trees layer. CompressTextures fills the first row of m_Tasks with one task
 * per texture.
 */
using ColossalFramework;
using ColossalFramework.Math;
using ColossalFramework.Packaging;
using UnityEngine;
using System.Runtime.Serialization.Formatters.Binary;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using AssetImporters;
using ColossalFramework.Plugins;

public class ImportAssetTree : ImportAsset
{
	public ImportAssetTree(GameObject template, PreviewCamera camera) : base(template, camera)
	{
	}

	protected override AssetImporterTextureLoader.ResultType[] textureTypes
	{
		get
		{
			// Builds a new two-element array on each call.
			return new AssetImporterTextureLoader.ResultType[]
			{
				AssetImporterTextureLoader.ResultType.RGB,
				AssetImporterTextureLoader.ResultType.XYCA
			};
		}
	}

	protected override void InitializeObject()
	{
		TreeInfo treeInfo = this.m_Object.GetComponent<TreeInfo>();
		treeInfo.InitializePrefab();
		treeInfo.CheckReferences();
		treeInfo.m_prefabInitialized = true;

		this.m_Object.layer = LayerMask.NameToLayer("Trees");
	}

	protected override void CreateInfo()
	{
		TreeInfo tTreeInfo = this.m_TemplateObject.GetComponent<TreeInfo>();

		TreeInfo treeInfo = ImportAsset.CopyComponent<TreeInfo>(tTreeInfo, this.m_Object);
		// Generated info is created new, not shared with the template, and is named after the
		// imported object.
		treeInfo.m_generatedInfo = ScriptableObject.CreateInstance<TreeInfoGen>();
		treeInfo.m_generatedInfo.name = this.m_Object.name + " (GeneratedInfo)";
		treeInfo.m_Atlas = null;
		treeInfo.m_Thumbnail = string.Empty;
		treeInfo.CalculateGeneratedInfo();
	}

	protected override void CompressTextures()
	{
		// Renderer.material returns the renderer's own material instance, so both compressions act
		// on that instance.
		Material sharedMaterial = this.m_Object.GetComponent<Renderer>().material;
		this.m_Tasks[0][0] = AssetImporterTextureLoader.CompressTexture(sharedMaterial, "_MainTex", false);
		// The _XYCAMap call passes true where _MainTex passes false.
		this.m_Tasks[0][1] = AssetImporterTextureLoader.CompressTexture(sharedMaterial, "_XYCAMap", true);
		// The third task slot stays null, since only two textures are compressed.
		this.m_Tasks[0][2] = null;
	}
}
