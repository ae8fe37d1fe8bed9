/*
 * Defines a tree prefab. InitializePrefab validates the class and the generated info, and, if no
 * mesh is set yet, takes the mesh and material from the object's components and derives the render
 * values from the generated size. The first prefab to initialize with a TreeInfoGen claims it.
 * CheckReferences resolves variation trees to loaded prefabs, and GetVariation then picks among
 * them with a weighted random roll. CalculateGeneratedInfo measures the meshes to fill the
 * TreeInfoGen and writes normalized height into vertex alpha. SetRenderParameters places the tree
 * in a tiled atlas and then builds the LOD mesh data.
 */
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class TreeInfo : PrefabInfo
{
	/// <summary>
	/// One weighted choice: m_tree is the serialized reference, m_finalTree is the loaded prefab
	/// set by CheckReferences, and m_probability is subtracted from a roll of 0 to 99.
	/// </summary>
	[Serializable]
	public class Variation
	{
		public TreeInfo m_tree;

		[NonSerialized]
		public TreeInfo m_finalTree;

		public int m_probability = 100;
	}

	/// <summary>
	/// Prefabs may share one TreeInfoGen only if they share a mesh, which InitializePrefab
	/// enforces.
	/// </summary>
	public TreeInfoGen m_generatedInfo;

	[CustomizableProperty("Class", "Tree general")]
	public ItemClass m_class;

	public ItemClass.Placement m_placementStyle;

	[CustomizableProperty("Availability", "Tree general")]
	public ItemClass.Availability m_availableIn = ItemClass.Availability.All;

	public Variation[] m_variations;

	[NonSerialized]
	public Mesh m_mesh;

	[NonSerialized]
	public Material m_material;

	[NonSerialized]
	public Color m_defaultColor;

	[NonSerialized]
	public Material m_renderMaterial;

	/// <summary>
	/// Derived in InitializePrefab: scale is the largest extent, offset is the centre height, and
	/// clip is the larger horizontal extent divided by scale.
	/// </summary>
	[NonSerialized]
	public float m_renderScale;

	[NonSerialized]
	public float m_renderOffset;

	[NonSerialized]
	public float m_renderClip;

	/// <summary>
	/// The four UV corners of this tree's atlas cell; the B variants are the matching quad corners
	/// in model units, both set by SetRenderParameters.
	/// </summary>
	[NonSerialized]
	public Vector2 m_renderUv0;

	[NonSerialized]
	public Vector2 m_renderUv1;

	[NonSerialized]
	public Vector2 m_renderUv2;

	[NonSerialized]
	public Vector2 m_renderUv3;

	[NonSerialized]
	public Vector2 m_renderUv0B;

	[NonSerialized]
	public Vector2 m_renderUv1B;

	[NonSerialized]
	public Vector2 m_renderUv2B;

	[NonSerialized]
	public Vector2 m_renderUv3B;

	[CustomizableProperty("Min scale", "Variation")]
	public float m_minScale = 0.75f;

	[CustomizableProperty("Max scale", "Variation")]
	public float m_maxScale = 1.25f;

	[CustomizableProperty("Min brightness", "Variation")]
	public float m_minBrightness = 0.5f;

	[CustomizableProperty("Max brightness", "Variation")]
	public float m_maxBrightness = 1f;

	[NonSerialized]
	public float m_lodRenderDistance;

	/// <summary>
	/// Vertex data for groups of 1, 4, 8 and 16 copies, built by GenerateLodMesh.
	/// </summary>
	[NonSerialized]
	public RenderGroup.MeshData m_lodMeshData1;

	[NonSerialized]
	public RenderGroup.MeshData m_lodMeshData4;

	[NonSerialized]
	public RenderGroup.MeshData m_lodMeshData8;

	[NonSerialized]
	public RenderGroup.MeshData m_lodMeshData16;

	[NonSerialized]
	public Mesh m_lodMesh1;

	[NonSerialized]
	public Mesh m_lodMesh4;

	[NonSerialized]
	public Mesh m_lodMesh8;

	[NonSerialized]
	public Mesh m_lodMesh16;

	[NonSerialized]
	public Material m_lodMaterial;

	/// <summary>
	/// Allocated with 16 entries in InitializePrefab. The min and max bounds start inverted so that
	/// the first point recorded sets both.
	/// </summary>
	[NonSerialized]
	public Vector4[] m_lodLocations;

	[NonSerialized]
	public Vector4[] m_lodColors;

	[NonSerialized]
	public Vector4[] m_lodObjectIndices;

	[NonSerialized]
	public int m_lodCount;

	[NonSerialized]
	public Vector3 m_lodMin;

	[NonSerialized]
	public Vector3 m_lodMax;

	[CustomizableProperty("Create ruining", "Variation")]
	public bool m_createRuining = true;

	public override void InitializePrefab()
	{
		base.InitializePrefab();
		// The class and the generated info are checked before anything reads them.
		if ((UnityEngine.Object)m_class == (UnityEngine.Object)null)
		{
			throw new PrefabException(this, "Class missing");
		}
		if ((UnityEngine.Object)m_generatedInfo == (UnityEngine.Object)null)
		{
			throw new PrefabException(this, "Generated info missing");
		}
		// This block runs only when no mesh is assigned yet, so the LOD arrays and counters are
		// also left untouched when a mesh already exists.
		if ((UnityEngine.Object)m_mesh == (UnityEngine.Object)null)
		{
			MeshFilter component = GetComponent<MeshFilter>();
			m_mesh = component.sharedMesh;
			m_material = GetComponent<Renderer>().sharedMaterial;
			if ((UnityEngine.Object)m_mesh == (UnityEngine.Object)null)
			{
				throw new PrefabException(this, "Mesh missing");
			}
			if ((UnityEngine.Object)m_material == (UnityEngine.Object)null)
			{
				throw new PrefabException(this, "Material missing");
			}
			m_defaultColor = m_material.color;
			// Example: size (4, 10, 6) gives scale 10 and clip 6 / 10 = 0.6.
			m_renderScale = Mathf.Max(Mathf.Max(m_generatedInfo.m_size.x, m_generatedInfo.m_size.y), m_generatedInfo.m_size.z);
			m_renderOffset = m_generatedInfo.m_center.y;
			m_renderClip = Mathf.Max(m_generatedInfo.m_size.x, m_generatedInfo.m_size.z) / m_renderScale;
			m_lodLocations = new Vector4[16];
			m_lodColors = new Vector4[16];
			m_lodObjectIndices = new Vector4[16];
			m_lodCount = 0;
			m_lodMin = new Vector3(100000f, 100000f, 100000f);
			m_lodMax = new Vector3(-100000f, -100000f, -100000f);
		}
		if (m_generatedInfo.m_size == Vector3.zero)
		{
			throw new PrefabException(this, "Generated info has zero size");
		}
		// The first prefab to reach this point claims the shared info; any later one must use the
		// same mesh or loading fails.
		if ((UnityEngine.Object)m_generatedInfo.m_treeInfo != (UnityEngine.Object)null)
		{
			if ((UnityEngine.Object)m_generatedInfo.m_treeInfo.m_mesh != (UnityEngine.Object)m_mesh)
			{
				throw new PrefabException(this, "Same generated info but different mesh (" + m_generatedInfo.m_treeInfo.gameObject.name + ")");
			}
		}
		else
		{
			m_generatedInfo.m_treeInfo = this;
		}
		RefreshLevelOfDetail();
	}

	/// <summary>
	/// Destroys only the objects held in the render, LOD mesh and LOD material fields; the mesh and
	/// material taken from components are not destroyed. The shared info is unlinked only if this
	/// prefab claimed it.
	/// </summary>
	public override void DestroyPrefab()
	{
		if ((UnityEngine.Object)m_renderMaterial != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(m_renderMaterial);
			m_renderMaterial = null;
		}
		if ((UnityEngine.Object)m_lodMesh1 != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(m_lodMesh1);
			m_lodMesh1 = null;
		}
		if ((UnityEngine.Object)m_lodMesh4 != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(m_lodMesh4);
			m_lodMesh4 = null;
		}
		if ((UnityEngine.Object)m_lodMesh8 != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(m_lodMesh8);
			m_lodMesh8 = null;
		}
		if ((UnityEngine.Object)m_lodMesh16 != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(m_lodMesh16);
			m_lodMesh16 = null;
		}
		if ((UnityEngine.Object)m_lodMaterial != (UnityEngine.Object)null)
		{
			UnityEngine.Object.Destroy(m_lodMaterial);
			m_lodMaterial = null;
		}
		if ((UnityEngine.Object)m_generatedInfo != (UnityEngine.Object)null && (UnityEngine.Object)m_generatedInfo.m_treeInfo == (UnityEngine.Object)this)
		{
			m_generatedInfo.m_treeInfo = null;
		}
		base.DestroyPrefab();
	}

	public override void RefreshLevelOfDetail()
	{
		// Example: a factor of 1 gives a distance of 300.
		m_lodRenderDistance = RenderManager.LevelOfDetailFactor * 300f;
	}

	/// <summary>
	/// A variation whose prefab is already initialized is used directly; otherwise it is looked up
	/// by object name among loaded trees. A null m_tree leaves m_finalTree unchanged.
	/// </summary>
	public override void CheckReferences()
	{
		if (m_variations != null)
		{
			for (int i = 0; i < m_variations.Length; i++)
			{
				if ((UnityEngine.Object)m_variations[i].m_tree != (UnityEngine.Object)null)
				{
					if (m_variations[i].m_tree.m_prefabInitialized)
					{
						m_variations[i].m_finalTree = m_variations[i].m_tree;
					}
					else
					{
						m_variations[i].m_finalTree = PrefabCollection<TreeInfo>.FindLoaded(m_variations[i].m_tree.gameObject.name);
					}
					if ((UnityEngine.Object)m_variations[i].m_finalTree == (UnityEngine.Object)null)
					{
						throw new PrefabException(this, "Referenced tree is not loaded (" + m_variations[i].m_tree.gameObject.name + ")");
					}
				}
			}
		}
	}

	/// <summary>
	/// Example: with probabilities 30 and 70, a roll of 45 becomes 15, then -55, so the second tree
	/// is picked. If the probabilities sum below 100 and the roll exceeds them, this tree is
	/// returned. An entry without a final tree is skipped, and the next resolved entry wins because
	/// the count stays negative. The chosen tree recurses into its own variations using the same
	/// randomizer.
	/// </summary>
	public TreeInfo GetVariation(ref Randomizer r)
	{
		if (m_variations != null && m_variations.Length != 0)
		{
			int num = r.Int32(100u);
			for (int i = 0; i < m_variations.Length; i++)
			{
				num -= m_variations[i].m_probability;
				if (num < 0)
				{
					TreeInfo treeInfo = m_variations[i].m_finalTree;
					if ((object)treeInfo != null)
					{
						return treeInfo.GetVariation(ref r);
					}
				}
			}
		}
		return this;
	}

	public void CalculateGeneratedInfo()
	{
		// The true argument includes meshes on inactive children.
		MeshFilter[] componentsInChildren = GetComponentsInChildren<MeshFilter>(true);
		CalculateGeneratedInfo(componentsInChildren);
	}

	public void CalculateGeneratedInfo(MeshFilter[] filters)
	{
		// The bounds start at zero, so they always include the origin. Only the maximum height is
		// tracked, which treats y = 0 as the base.
		float num = 0f;
		float num2 = 0f;
		float num3 = 0f;
		float num4 = 0f;
		float num5 = 0f;
		for (int i = 0; i < filters.Length; i++)
		{
			Vector3[] vertices = filters[i].sharedMesh.vertices;
			for (int j = 0; j < vertices.Length; j++)
			{
				num = Mathf.Min(num, vertices[j].x);
				num2 = Mathf.Max(num2, vertices[j].x);
				num3 = Mathf.Max(num3, vertices[j].y);
				num4 = Mathf.Min(num4, vertices[j].z);
				num5 = Mathf.Max(num5, vertices[j].z);
			}
		}
		m_generatedInfo.m_center = new Vector3(0f, num3 * 0.5f, 0f);
		// Width and depth are made symmetric about the origin; for example, x from -2 to 3 gives
		// max(2, 3) × 2 = 6.
		m_generatedInfo.m_size = new Vector3(Mathf.Max(0f - num, num2) * 2f, num3, Mathf.Max(0f - num4, num5) * 2f);
		m_generatedInfo.m_triangleArea = 0f;
		m_generatedInfo.m_uvmapArea = 0f;
		// With zero height, the areas stay 0 and vertex colours are not touched, so nothing below
		// divides by zero.
		if (num3 == 0f)
		{
			return;
		}
		for (int k = 0; k < filters.Length; k++)
		{
			Vector3[] vertices2 = filters[k].sharedMesh.vertices;
			Vector2[] uv = filters[k].sharedMesh.uv;
			Color32[] array = filters[k].sharedMesh.colors32;
			int[] triangles = filters[k].sharedMesh.triangles;
			// A mesh without per-vertex colours gets a fresh array, leaving RGB at zero.
			if (array.Length != vertices2.Length)
			{
				array = new Color32[vertices2.Length];
			}
			for (int l = 0; l < vertices2.Length; l++)
			{
				// Example: y = 5 on a height of 10 gives alpha 128; vertices below ground clamp to
				// 0.
				array[l].a = (byte)Mathf.Clamp(Mathf.RoundToInt(vertices2[l].y * 255f / num3), 0, 255);
			}
			for (int m = 0; m < triangles.Length; m += 3)
			{
				int num6 = triangles[m];
				int num7 = triangles[m + 1];
				int num8 = triangles[m + 2];
				m_generatedInfo.m_triangleArea += Triangle3.Area(vertices2[num6], vertices2[num7], vertices2[num8]);
				m_generatedInfo.m_uvmapArea += Triangle2.Area(uv[num6], uv[num7], uv[num8]);
			}
			// This writes back to the shared mesh, so the change affects every user of that mesh.
			filters[k].sharedMesh.colors32 = array;
		}
	}

	public override void RenderMesh(RenderManager.CameraInfo cameraInfo)
	{
		// Renders at a fixed point 60 units above the origin, using the default colour location.
		Vector3 position = new Vector3(0f, 60f, 0f);
		TreeInstance.RenderInstance(cameraInfo, this, position, 1f, 1f, RenderManager.DefaultColorLocation);
	}

	public override string GetLocalizedTitle()
	{
		return Locale.Get("TREE_TITLE", base.gameObject.name);
	}

	public override GeneratedString GetGeneratedTitle()
	{
		return new GeneratedString.Locale("TREE_TITLE", base.gameObject.name);
	}

	public override string GetUncheckedLocalizedTitle()
	{
		if (Locale.Exists("TREE_TITLE", base.gameObject.name))
		{
			return Locale.Get("TREE_TITLE", base.gameObject.name);
		}
		// If no localized title exists, the object name is split at uppercase letters.
		return base.gameObject.name.SplitUppercase();
	}

	public override string GetLocalizedDescription()
	{
		return Locale.Get("TREE_DESC", base.gameObject.name);
	}

	public override string GetLocalizedDescriptionShort()
	{
		return Locale.Get("TREE_DESC", base.gameObject.name);
	}

	public override void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		Vector3 position = new Vector3(0f, 60f, 0f);
		TreeInstance.TerrainUpdated(this, position);
	}

	/// <summary>
	/// The cell width is the horizontal share of the largest extent, centred in its column; the
	/// cell height is the full row. Example: tiles 4, index 5 and size (4, 10, 6) with render scale
	/// 10 give column 1 and row 1, u from 0.3 to 0.45, v from 0.25 to 0.5, and B corners at x ±3
	/// and y ±5.
	/// </summary>
	public void SetRenderParameters(int index, int tiles)
	{
		float num = Mathf.Max(Mathf.Max(m_generatedInfo.m_size.x, m_generatedInfo.m_size.y), m_generatedInfo.m_size.z);
		float num2 = Mathf.Max(m_generatedInfo.m_size.x, m_generatedInfo.m_size.z) / m_renderScale;
		float num3 = m_generatedInfo.m_size.y / m_renderScale;
		float num4 = ((float)(index % tiles) + 0.5f - num2 * 0.5f) / (float)tiles;
		float num5 = num4 + num2 / (float)tiles;
		float num6 = (float)(index / tiles) / (float)tiles;
		float num7 = num6 + 1f / (float)tiles;
		m_renderUv0 = new Vector2(num4, num6);
		m_renderUv1 = new Vector2(num5, num6);
		m_renderUv2 = new Vector2(num4, num7);
		m_renderUv3 = new Vector2(num5, num7);
		num4 = -0.5f * num * num2;
		num5 = 0.5f * num * num2;
		num6 = -0.5f * num * num3;
		num7 = 0.5f * num * num3;
		m_renderUv0B = new Vector2(num4, num6);
		m_renderUv1B = new Vector2(num5, num6);
		m_renderUv2B = new Vector2(num4, num7);
		m_renderUv3B = new Vector2(num5, num7);
		GenerateLodMesh();
	}

	/// <summary>
	/// Gets the per-instance vertex and triangle counts from TreeInstance, allocates four buffers
	/// for 1, 4, 8 and 16 copies, and fills each one with copies placed at z = 0 to n-1.
	/// </summary>
	private void GenerateLodMesh()
	{
		RenderGroup.VertexArrays vertexArrays = (RenderGroup.VertexArrays)0;
		int vertexCount = 0;
		int triangleCount = 0;
		int objectCount = 0;
		TreeInstance.CalculateGroupData(ref vertexCount, ref triangleCount, ref objectCount, ref vertexArrays);
		RenderGroup.MeshData data = new RenderGroup.MeshData(vertexArrays, vertexCount, triangleCount);
		RenderGroup.MeshData data2 = new RenderGroup.MeshData(vertexArrays, vertexCount * 4, triangleCount * 4);
		RenderGroup.MeshData data3 = new RenderGroup.MeshData(vertexArrays, vertexCount * 8, triangleCount * 8);
		RenderGroup.MeshData data4 = new RenderGroup.MeshData(vertexArrays, vertexCount * 16, triangleCount * 16);
		Vector3 min = Vector3.zero;
		Vector3 max = Vector3.zero;
		float maxRenderDistance = 0f;
		float maxInstanceDistance = 0f;
		int index = 0;
		int index2 = 0;
		for (int i = 0; i < 1; i++)
		{
			Vector3 position = new Vector3(0f, 0f, i);
			TreeInstance.PopulateGroupData(this, position, 1f, 1f, RenderManager.DefaultColorLocation, ref index, ref index2, Vector3.zero, data, ref min, ref max, ref maxRenderDistance, ref maxInstanceDistance);
		}
		// The write positions are reset so that each buffer is filled from its start.
		index = (index2 = 0);
		for (int j = 0; j < 4; j++)
		{
			Vector3 position2 = new Vector3(0f, 0f, j);
			TreeInstance.PopulateGroupData(this, position2, 1f, 1f, RenderManager.DefaultColorLocation, ref index, ref index2, Vector3.zero, data2, ref min, ref max, ref maxRenderDistance, ref maxInstanceDistance);
		}
		index = (index2 = 0);
		for (int k = 0; k < 8; k++)
		{
			Vector3 position3 = new Vector3(0f, 0f, k);
			TreeInstance.PopulateGroupData(this, position3, 1f, 1f, RenderManager.DefaultColorLocation, ref index, ref index2, Vector3.zero, data3, ref min, ref max, ref maxRenderDistance, ref maxInstanceDistance);
		}
		index = (index2 = 0);
		for (int l = 0; l < 16; l++)
		{
			Vector3 position4 = new Vector3(0f, 0f, l);
			TreeInstance.PopulateGroupData(this, position4, 1f, 1f, RenderManager.DefaultColorLocation, ref index, ref index2, Vector3.zero, data4, ref min, ref max, ref maxRenderDistance, ref maxInstanceDistance);
		}
		m_lodMeshData1 = data;
		m_lodMeshData4 = data2;
		m_lodMeshData8 = data3;
		m_lodMeshData16 = data4;
	}

	public override ItemClass.Service GetService()
	{
		// The cast to object makes this a plain reference check; a null class falls back to the
		// base result.
		if ((object)m_class != null)
		{
			return m_class.m_service;
		}
		return base.GetService();
	}

	public override ItemClass.SubService GetSubService()
	{
		if ((object)m_class != null)
		{
			return m_class.m_subService;
		}
		return base.GetSubService();
	}

	public override ItemClass.Level GetClassLevel()
	{
		if ((object)m_class != null)
		{
			return m_class.m_level;
		}
		return base.GetClassLevel();
	}

	public override int GetConstructionCost()
	{
		// Starts from 1000, and the economy wrapper may adjust it. This dereferences m_class,
		// which InitializePrefab requires to be set.
		int cost = 1000;
		Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_class.m_service, m_class.m_subService, m_class.m_level);
		return cost;
	}

	public override int GetMaintenanceCost()
	{
		return 0;
	}

	public override string GetLocalizedTooltip()
	{
		string localizedTooltip = base.GetLocalizedTooltip();
		// Appends the formatted construction cost to the base tooltip.
		return TooltipHelper.Append(localizedTooltip, TooltipHelper.Format(LocaleFormatter.Cost, LocaleFormatter.FormatCost(GetConstructionCost(), false)));
	}
}
