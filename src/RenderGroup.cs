using System;
using ColossalFramework;
using UnityEngine;

// One cell of the 45 x 45 render grid (384 m a side). For each render layer it keeps one mesh that
// combines the far versions of everything in the cell; the registered renderable managers fill
// it. Near the camera a layer is drawn instance by instance instead (m_instanceMask).
public class RenderGroup
{
	[Flags]
	public enum VertexArrays
	{
		Vertices = 1,
		Normals = 2,
		Tangents = 4,
		Uvs = 8,
		Uvs2 = 16,
		Uvs3 = 32,
		Uvs4 = 64,
		Colors = 128
	}

	// Mesh arrays that can be filled off the main thread and put into a Mesh later.
	public class MeshData
	{
		public Vector3[] m_vertices;

		public Vector3[] m_normals;

		public Vector4[] m_tangents;

		public Vector2[] m_uvs;

		public Vector2[] m_uvs2;

		public Vector2[] m_uvs3;

		public Vector2[] m_uvs4;

		public Color32[] m_colors;

		public int[] m_triangles;

		public Bounds m_bounds;

		public MeshData()
		{
		}

		public MeshData(Mesh mesh)
		{
			m_vertices = mesh.vertices;
			m_normals = mesh.normals;
			m_tangents = mesh.tangents;
			m_uvs = mesh.uv;
			m_uvs2 = mesh.uv2;
			m_uvs3 = mesh.uv3;
			m_colors = mesh.colors32;
			m_triangles = mesh.triangles;
			m_bounds = mesh.bounds;
		}

		// triangleCount is the number of triangle indices.
		public MeshData(VertexArrays arrays, int vertexCount, int triangleCount)
		{
			m_vertices = ((arrays & VertexArrays.Vertices) != 0) ? new Vector3[vertexCount] : null;
			m_normals = ((arrays & VertexArrays.Normals) != 0) ? new Vector3[vertexCount] : null;
			m_tangents = ((arrays & VertexArrays.Tangents) != 0) ? new Vector4[vertexCount] : null;
			m_uvs = ((arrays & VertexArrays.Uvs) != 0) ? new Vector2[vertexCount] : null;
			m_uvs2 = ((arrays & VertexArrays.Uvs2) != 0) ? new Vector2[vertexCount] : null;
			m_uvs3 = ((arrays & VertexArrays.Uvs3) != 0) ? new Vector2[vertexCount] : null;
			m_uvs4 = ((arrays & VertexArrays.Uvs4) != 0) ? new Vector2[vertexCount] : null;
			m_colors = ((arrays & VertexArrays.Colors) != 0) ? new Color32[vertexCount] : null;
			m_triangles = new int[triangleCount];
		}

		// The arrays this data has, counting only non-empty ones.
		public VertexArrays VertexArrayMask()
		{
			VertexArrays arrays = (VertexArrays)0;
			if (m_vertices != null && m_vertices.Length != 0)
			{
				arrays |= VertexArrays.Vertices;
			}
			if (m_normals != null && m_normals.Length != 0)
			{
				arrays |= VertexArrays.Normals;
			}
			if (m_tangents != null && m_tangents.Length != 0)
			{
				arrays |= VertexArrays.Tangents;
			}
			if (m_uvs != null && m_uvs.Length != 0)
			{
				arrays |= VertexArrays.Uvs;
			}
			if (m_uvs2 != null && m_uvs2.Length != 0)
			{
				arrays |= VertexArrays.Uvs2;
			}
			if (m_uvs3 != null && m_uvs3.Length != 0)
			{
				arrays |= VertexArrays.Uvs3;
			}
			if (m_uvs4 != null && m_uvs4.Length != 0)
			{
				arrays |= VertexArrays.Uvs4;
			}
			if (m_colors != null && m_colors.Length != 0)
			{
				arrays |= VertexArrays.Colors;
			}
			return arrays;
		}

		public void UpdateBounds()
		{
			if (m_vertices == null || m_vertices.Length == 0)
			{
				m_bounds = default(Bounds);
				return;
			}
			Vector3 min = m_vertices[0];
			Vector3 max = m_vertices[0];
			for (int i = 1; i < m_vertices.Length; i++)
			{
				min = Vector3.Min(min, m_vertices[i]);
				max = Vector3.Max(max, m_vertices[i]);
			}
			m_bounds.SetMinMax(min, max);
		}

		// Puts the arrays into the mesh; the engine stand-in's meshes have no fourth uv set, so
		// m_uvs4 stays with the data.
		public void PopulateMesh(Mesh mesh)
		{
			mesh.Clear();
			mesh.vertices = m_vertices;
			if (m_normals != null)
			{
				mesh.normals = m_normals;
			}
			if (m_tangents != null)
			{
				mesh.tangents = m_tangents;
			}
			if (m_uvs != null)
			{
				mesh.uv = m_uvs;
			}
			if (m_uvs2 != null)
			{
				mesh.uv2 = m_uvs2;
			}
			if (m_uvs3 != null)
			{
				mesh.uv3 = m_uvs3;
			}
			if (m_colors != null)
			{
				mesh.colors32 = m_colors;
			}
			mesh.triangles = m_triangles;
			mesh.bounds = m_bounds;
		}
	}

	// The combined mesh of one render layer of the cell. m_tempData is built on the simulation
	// thread and moved into m_mesh on the main thread by Refresh.
	public class MeshLayer
	{
		public int m_layer;

		public Mesh m_mesh;

		public MeshData m_tempData;

		public Bounds m_bounds;

		public float m_maxRenderDistance;

		public float m_maxInstanceDistance;

		public bool m_requireSurfaceMaps;

		public bool m_dataDirty;

		public bool m_meshDirty;
	}

	public int m_x;

	public int m_z;

	public Bounds m_bounds;

	// This frame: the layers that are visible, and of them the ones drawn instance by instance.
	public int m_layersRendered;

	public int m_instanceMask;

	private MeshLayer[] m_layers = new MeshLayer[32];

	private readonly object m_lock = new object();

	public RenderGroup(int x, int z)
	{
		m_x = x;
		m_z = z;
		Vector3 center = Position;
		float half = RenderManager.GROUP_CELL_SIZE * 0.5f;
		m_bounds.SetMinMax(new Vector3(center.x - half, -1024f, center.z - half), new Vector3(center.x + half, 1024f, center.z + half));
	}

	private Vector3 Position
	{
		get
		{
			return new Vector3(((float)m_x + 0.5f - RenderManager.GROUP_RESOLUTION * 0.5f) * RenderManager.GROUP_CELL_SIZE, 0f, ((float)m_z + 0.5f - RenderManager.GROUP_RESOLUTION * 0.5f) * RenderManager.GROUP_CELL_SIZE);
		}
	}

	public void SetLayerDataDirty(int layer)
	{
		SetLayerDataDirty(layer, true);
	}

	// createLayer: make the layer when the cell has none for it yet.
	public void SetLayerDataDirty(int layer, bool createLayer)
	{
		lock (m_lock)
		{
			if (m_layers[layer] == null)
			{
				if (!createLayer)
				{
					return;
				}
				m_layers[layer] = new MeshLayer { m_layer = layer };
			}
			m_layers[layer].m_dataDirty = true;
		}
	}

	public void SetAllLayersDirty()
	{
		lock (m_lock)
		{
			for (int i = 0; i < m_layers.Length; i++)
			{
				if (m_layers[i] != null)
				{
					m_layers[i].m_dataDirty = true;
				}
			}
		}
	}

	// Simulation thread: rebuilds the data of the dirty layers from the renderable managers.
	public void UpdateMeshData()
	{
		Vector3 position = Position;
		for (int layer = 0; layer < m_layers.Length; layer++)
		{
			MeshLayer meshLayer;
			lock (m_lock)
			{
				meshLayer = m_layers[layer];
				if (meshLayer == null || !meshLayer.m_dataDirty)
				{
					continue;
				}
				meshLayer.m_dataDirty = false;
			}
			int vertexCount = 0;
			int triangleCount = 0;
			int objectCount = 0;
			VertexArrays arrays = (VertexArrays)0;
			MeshData data = null;
			Vector3 min = new Vector3(100000f, 100000f, 100000f);
			Vector3 max = new Vector3(-100000f, -100000f, -100000f);
			float maxRenderDistance = 0f;
			float maxInstanceDistance = 0f;
			bool requireSurfaceMaps = false;
			if (RenderManager.Managers_CalculateGroupData(m_x, m_z, layer, ref vertexCount, ref triangleCount, ref objectCount, ref arrays) && vertexCount != 0)
			{
				data = new MeshData(arrays, vertexCount, triangleCount);
				int vertexIndex = 0;
				int triangleIndex = 0;
				RenderManager.Managers_PopulateGroupData(m_x, m_z, layer, ref vertexIndex, ref triangleIndex, position, data, ref min, ref max, ref maxRenderDistance, ref maxInstanceDistance, ref requireSurfaceMaps);
				data.UpdateBounds();
			}
			lock (m_lock)
			{
				meshLayer.m_tempData = data;
				if (data != null)
				{
					meshLayer.m_bounds.SetMinMax(min, max);
				}
				meshLayer.m_maxRenderDistance = maxRenderDistance;
				meshLayer.m_maxInstanceDistance = maxInstanceDistance;
				meshLayer.m_requireSurfaceMaps = requireSurfaceMaps;
				meshLayer.m_meshDirty = true;
			}
		}
	}

	// Main thread: puts the rebuilt data into the layer meshes.
	public void Refresh()
	{
		lock (m_lock)
		{
			for (int i = 0; i < m_layers.Length; i++)
			{
				MeshLayer meshLayer = m_layers[i];
				if (meshLayer == null || !meshLayer.m_meshDirty)
				{
					continue;
				}
				meshLayer.m_meshDirty = false;
				if (meshLayer.m_tempData != null)
				{
					if (meshLayer.m_mesh == null)
					{
						meshLayer.m_mesh = new Mesh();
					}
					meshLayer.m_tempData.PopulateMesh(meshLayer.m_mesh);
					meshLayer.m_tempData = null;
				}
				else if (meshLayer.m_mesh != null)
				{
					UnityEngine.Object.Destroy(meshLayer.m_mesh);
					meshLayer.m_mesh = null;
				}
			}
		}
	}

	// Decides what of the cell the camera sees: a layer is drawn as separate instances within its
	// instance distance and as the combined mesh within its render distance. True when anything is
	// visible.
	public bool Render(RenderManager.CameraInfo cameraInfo)
	{
		m_layersRendered = 0;
		m_instanceMask = 0;
		if (!cameraInfo.Intersect(m_bounds))
		{
			return false;
		}
		for (int i = 0; i < m_layers.Length; i++)
		{
			MeshLayer meshLayer = m_layers[i];
			if (meshLayer == null || (cameraInfo.m_layerMask & (1 << i)) == 0)
			{
				continue;
			}
			Vector3 closest = Vector3.Max(meshLayer.m_bounds.min, Vector3.Min(meshLayer.m_bounds.max, cameraInfo.m_position));
			float distance = Vector3.Distance(closest, cameraInfo.m_position);
			if (distance <= meshLayer.m_maxInstanceDistance)
			{
				m_instanceMask |= 1 << i;
				m_layersRendered |= 1 << i;
			}
			else if (meshLayer.m_mesh != null && distance <= meshLayer.m_maxRenderDistance)
			{
				m_layersRendered |= 1 << i;
			}
		}
		return m_layersRendered != 0;
	}

	// Draws the combined meshes of the visible layers in layerMask that are not drawn instance by
	// instance.
	public void Render(int layerMask)
	{
		RenderManager renderManager = Singleton<RenderManager>.instance;
		int layers = m_layersRendered & ~m_instanceMask & layerMask;
		for (int i = 0; i < m_layers.Length && layers != 0; i++)
		{
			if ((layers & (1 << i)) == 0)
			{
				continue;
			}
			MeshLayer meshLayer = m_layers[i];
			Material material = renderManager.m_groupLayerMaterials[i];
			if (meshLayer.m_mesh != null && material != null)
			{
				Graphics.DrawMesh(meshLayer.m_mesh, Matrix4x4.identity, material, i);
			}
		}
	}

	public void ReleaseGroup()
	{
		lock (m_lock)
		{
			for (int i = 0; i < m_layers.Length; i++)
			{
				if (m_layers[i] != null && m_layers[i].m_mesh != null)
				{
					UnityEngine.Object.Destroy(m_layers[i].m_mesh);
				}
				m_layers[i] = null;
			}
		}
	}
}
