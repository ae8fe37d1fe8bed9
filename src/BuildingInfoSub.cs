/*
 * Reference-counted setup and teardown of a building sub-mesh prefab. InitializePrefab does real
 * work only on its first call. It checks the generated data and the renderer components, loads the
 * mesh, material and optional LOD, and ties the generated data to one mesh. It then initializes
 * each sub-mesh recursively and builds its placement matrix. DestroyPrefab undoes this when the
 * count drops back to zero, so calls to the two methods must be paired.
 */
using System;
using ColossalFramework;
using UnityEngine;

public class BuildingInfoSub : BuildingInfoBase
{
	public BuildingInfo.MeshInfo[] m_subMeshes;

	[NonSerialized]
	private int m_referenceCount;

	public override void InitializePrefab()
	{
		// Post-increment compares the old value, so only the call that moves the count from 0 to 1
		// runs setup.
		if (m_referenceCount++ == 0)
		{
			base.InitializePrefab();
			if (m_generatedInfo == null)
			{
				throw new PrefabException(this, "Generated info missing");
			}
			Renderer component = GetComponent<Renderer>();
			MeshFilter component2 = GetComponent<MeshFilter>();
			// A prefab with neither component skips all mesh setup and serves only as a holder for
			// sub-meshes; having just one of the two throws.
			if (component2 != null || component != null)
			{
				if (component2 == null)
				{
					throw new PrefabException(this, "MeshFilter missing");
				}
				if (component == null)
				{
					throw new PrefabException(this, "Renderer missing");
				}
				m_mesh = component2.sharedMesh;
				m_material = component.sharedMaterial;
				if (m_mesh == null)
				{
					throw new PrefabException(this, "Mesh missing");
				}
				if (m_material == null)
				{
					throw new PrefabException(this, "Material missing");
				}
				// The first info to initialize with this generated data claims it; any later one
				// with a different mesh throws.
				if (m_generatedInfo.m_buildingInfo != null)
				{
					if (m_generatedInfo.m_buildingInfo.m_mesh != m_mesh)
					{
						throw new PrefabException(this, "Same generated info but different mesh (" + m_generatedInfo.m_buildingInfo.gameObject.name + ")");
					}
				}
				else
				{
					m_generatedInfo.m_buildingInfo = this;
				}
				Texture2D texture2D = m_material.mainTexture as Texture2D;
				if (texture2D != null && texture2D.format == TextureFormat.DXT5)
				{
					CODebugBase<LogChannel>.Warn(LogChannel.Core, "Diffuse is DXT5: " + base.gameObject.name, base.gameObject);
				}
				// The LOD object is optional and its absence only warns, but if present it must
				// have a filter, renderer, mesh and material.
				if (m_lodObject != null)
				{
					component2 = m_lodObject.GetComponent<MeshFilter>();
					if (component2 == null)
					{
						throw new PrefabException(this, "LOD MeshFilter missing");
					}
					if (m_lodObject.GetComponent<Renderer>() == null)
					{
						throw new PrefabException(this, "LOD Renderer missing");
					}
					m_lodMesh = component2.sharedMesh;
					m_lodMaterial = m_lodObject.GetComponent<Renderer>().sharedMaterial;
					if (m_lodMesh == null)
					{
						throw new PrefabException(this, "LOD Mesh missing");
					}
					if (m_lodMaterial == null)
					{
						throw new PrefabException(this, "LOD Material missing");
					}
					if (m_lodMaterial.shader != m_material.shader && !m_lodHasDifferentShader)
					{
						CODebugBase<LogChannel>.Warn(LogChannel.Core, "LOD has different shader: " + base.gameObject.name, base.gameObject);
					}
				}
				else
				{
					CODebugBase<LogChannel>.Warn(LogChannel.Core, "LOD missing: " + base.gameObject.name, base.gameObject);
				}
				// Size comes from the generated bounds, e.g. min (-4,0,-4) and max (4,10,4) give
				// (8,10,8).
				InitMeshInfo(m_generatedInfo.m_max - m_generatedInfo.m_min);
				if (m_generatedInfo.m_baseArea == null || m_generatedInfo.m_baseArea.Length == 0)
				{
					m_noBase = true;
				}
			}
			if (m_subMeshes != null)
			{
				for (int i = 0; i < m_subMeshes.Length; i++)
				{
					if (!(m_subMeshes[i].m_subInfo is BuildingInfoSub))
					{
						throw new PrefabException(this, "Submesh (" + m_subMeshes[i].m_subInfo.gameObject.name + ") is not BuildingInfoSub");
					}
					m_subMeshes[i].m_subInfo.InitializePrefab();
					// Rotation is about Vector3.down, so a positive angle turns the opposite way
					// to the same angle about Vector3.up.
					m_subMeshes[i].m_matrix.SetTRS(m_subMeshes[i].m_position, Quaternion.AngleAxis(m_subMeshes[i].m_angle, Vector3.down), Vector3.one);
				}
			}
		}
	}

	public override void DestroyPrefab()
	{
		// Pre-decrement: teardown runs on the call that returns the count to zero, and sub-meshes
		// are released before the base.
		if (--m_referenceCount == 0)
		{
			DestroyMeshInfo();
			if (m_subMeshes != null)
			{
				for (int i = 0; i < m_subMeshes.Length; i++)
				{
					m_subMeshes[i].m_subInfo.DestroyPrefab();
				}
			}
			base.DestroyPrefab();
		}
	}

	public override void RefreshLevelOfDetail()
	{
		// Only a prefab that loaded its own mesh refreshes its own detail distances, but
		// sub-meshes are always visited.
		if (m_mesh != null)
		{
			RefreshLevelOfDetail(m_generatedInfo.m_max - m_generatedInfo.m_min);
		}
		if (m_subMeshes != null)
		{
			for (int i = 0; i < m_subMeshes.Length; i++)
			{
				m_subMeshes[i].m_subInfo.RefreshLevelOfDetail();
			}
		}
	}

	public override void EditorInstantiateProperties()
	{
		base.EditorInstantiateProperties();
		if (m_subMeshes != null)
		{
			for (int i = 0; i < m_subMeshes.Length; i++)
			{
				m_subMeshes[i] = new BuildingInfo.MeshInfo(m_subMeshes[i]);
				m_subMeshes[i].EditorInstantiateProperties();
			}
		}
		else
		{
			// A null list becomes an empty array.
			m_subMeshes = new BuildingInfo.MeshInfo[0];
		}
	}
}
