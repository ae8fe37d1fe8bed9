/*
 * Sets up a vehicle's extra mesh from the components on its own object: it checks the mesh,
 * material and measured bounds, takes the optional low-detail mesh from m_lodObject, and derives
 * the drawing distances from the measured size.
 */
using System;
using UnityEngine;

// A mesh of a vehicle shown only in some of the vehicle's states (see VehicleInfo.MeshInfo).
public class VehicleInfoSub : VehicleInfoBase
{
	public override void InitializePrefab()
	{
		base.InitializePrefab();
		if (m_generatedInfo == null)
		{
			// The checks run in order, so an object missing several parts reports only the first
			// one.
			throw new PrefabException(this, "Generated info missing");
		}
		MeshFilter filter = GetComponent<MeshFilter>();
		Renderer renderer = GetComponent<Renderer>();
		if (filter == null || filter.sharedMesh == null)
		{
			throw new PrefabException(this, "Mesh missing");
		}
		if (renderer == null || renderer.sharedMaterial == null)
		{
			throw new PrefabException(this, "Material missing");
		}
		m_mesh = filter.sharedMesh;
		m_material = renderer.sharedMaterial;
		if (m_lodObject != null)
		{
			MeshFilter lodFilter = m_lodObject.GetComponent<MeshFilter>();
			Renderer lodRenderer = m_lodObject.GetComponent<Renderer>();
			m_lodMesh = (lodFilter != null) ? lodFilter.sharedMesh : null;
			m_lodMaterial = (lodRenderer != null) ? lodRenderer.sharedMaterial : null;
		}
		// Only the first info to initialize claims the shared bounds; DestroyMeshInfo releases
		// them only when they point back to this object.
		if (m_generatedInfo.m_vehicleInfo == null)
		{
			m_generatedInfo.m_vehicleInfo = this;
		}
		InitMeshInfo(m_generatedInfo.m_size);
		// This reads m_maxRenderDistance, so it must follow InitMeshInfo; a 380 maximum gives a
		// low-detail distance of 76.
		m_lodRenderDistance = (m_lodMesh != null) ? Mathf.Min(m_maxRenderDistance * 0.2f, 1000f) : m_maxRenderDistance;
	}

	public override void DestroyPrefab()
	{
		DestroyMeshInfo();
		base.DestroyPrefab();
	}

	public override void RefreshLevelOfDetail()
	{
		// m_mesh is set only after InitializePrefab has succeeded.
		if (m_mesh != null)
		{
			RefreshLevelOfDetail(m_generatedInfo.m_size);
		}
	}
}
