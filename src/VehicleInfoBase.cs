using System;
using UnityEngine;

// The mesh part shared by vehicles and their sub-meshes: the meshes and materials, the measured
// bounds and the distances they are drawn at.
public class VehicleInfoBase : PrefabInfo
{
	public VehicleInfoGen m_generatedInfo;

	public GameObject m_lodObject;

	[NonSerialized]
	public Mesh m_mesh;

	[NonSerialized]
	public Material m_material;

	[NonSerialized]
	public Mesh m_lodMesh;

	[NonSerialized]
	public Material m_lodMaterial;

	[NonSerialized]
	public RenderGroup.MeshData m_lodMeshData;

	[NonSerialized]
	public float m_maxRenderDistance;

	[NonSerialized]
	public float m_lodRenderDistance;

	protected void InitMeshInfo(Vector3 size)
	{
		RefreshLevelOfDetail(size);
		m_lodMeshData = null;
	}

	// The drawing distance grows with the vehicle's size and the level-of-detail setting; for
	// example a 2 x 2 x 5 car at factor 1 is drawn up to about 380.
	public void RefreshLevelOfDetail(Vector3 size)
	{
		m_maxRenderDistance = (size.magnitude * 50f + 100f) * RenderManager.LevelOfDetailFactor;
	}

	protected void DestroyMeshInfo()
	{
		if (m_generatedInfo != null && m_generatedInfo.m_vehicleInfo == this)
		{
			m_generatedInfo.m_vehicleInfo = null;
		}
		m_mesh = null;
		m_material = null;
		m_lodMesh = null;
		m_lodMaterial = null;
		m_lodMeshData = null;
	}

	// The bounds of the meshes, symmetric about the vehicle's axes and measured from y = 0; the
	// tyres are not measured from the mesh and start empty.
	public void CalculateGeneratedInfo()
	{
		MeshFilter[] filters = GetComponentsInChildren<MeshFilter>(true);
		Vector3 extent = Vector3.zero;
		for (int i = 0; i < filters.Length; i++)
		{
			if (filters[i].sharedMesh == null || (m_lodObject != null && filters[i].gameObject == m_lodObject))
			{
				continue;
			}
			Vector3[] vertices = filters[i].sharedMesh.vertices;
			for (int j = 0; j < vertices.Length; j++)
			{
				extent.x = Mathf.Max(extent.x, Mathf.Abs(vertices[j].x));
				extent.y = Mathf.Max(extent.y, vertices[j].y);
				extent.z = Mathf.Max(extent.z, Mathf.Abs(vertices[j].z));
			}
		}
		m_generatedInfo.m_size = new Vector3(extent.x * 2f, extent.y, extent.z * 2f);
		if (m_generatedInfo.m_tyres == null)
		{
			m_generatedInfo.m_tyres = new Vector4[0];
		}
	}
}
