// Stand-in for the Unity engine: Mesh (vertex arrays, triangles, bounds, normals, combining) and MeshFilter.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public struct BoneWeight
	{
		public int boneIndex0;
		public int boneIndex1;
		public int boneIndex2;
		public int boneIndex3;
		public float weight0;
		public float weight1;
		public float weight2;
		public float weight3;
	}

	public struct CombineInstance
	{
		public Mesh mesh { get; set; }
		public int subMeshIndex { get; set; }
		public Matrix4x4 transform { get; set; }
	}

	// The array properties hand out and take copies, as in the engine.
	public sealed class Mesh : Object
	{
		private Vector3[] m_vertices = new Vector3[0];
		private Vector3[] m_normals = new Vector3[0];
		private Vector4[] m_tangents = new Vector4[0];
		private Vector2[] m_uv = new Vector2[0];
		private Vector2[] m_uv2 = new Vector2[0];
		private Vector2[] m_uv3 = new Vector2[0];
		private Color32[] m_colors = new Color32[0];
		private BoneWeight[] m_boneWeights = new BoneWeight[0];
		private List<int[]> m_subMeshes = new List<int[]> { new int[0] };
		private Bounds m_bounds;

		public Mesh()
		{
		}

		public int vertexCount { get { return m_vertices.Length; } }
		public Vector3[] vertices { get { return (Vector3[])m_vertices.Clone(); } set { m_vertices = Copy(value); } }
		public Vector3[] normals { get { return (Vector3[])m_normals.Clone(); } set { m_normals = Copy(value); } }
		public Vector4[] tangents { get { return (Vector4[])m_tangents.Clone(); } set { m_tangents = Copy(value); } }
		public Vector2[] uv { get { return (Vector2[])m_uv.Clone(); } set { m_uv = Copy(value); } }
		public Vector2[] uv2 { get { return (Vector2[])m_uv2.Clone(); } set { m_uv2 = Copy(value); } }
		public Vector2[] uv3 { get { return (Vector2[])m_uv3.Clone(); } set { m_uv3 = Copy(value); } }
		public BoneWeight[] boneWeights { get { return (BoneWeight[])m_boneWeights.Clone(); } set { m_boneWeights = Copy(value); } }
		public Color32[] colors32 { get { return (Color32[])m_colors.Clone(); } set { m_colors = Copy(value); } }
		public Color[] colors
		{
			get
			{
				Color[] c = new Color[m_colors.Length];
				for (int i = 0; i < c.Length; i++)
					c[i] = m_colors[i];
				return c;
			}
			set
			{
				value = value ?? new Color[0];
				m_colors = new Color32[value.Length];
				for (int i = 0; i < value.Length; i++)
					m_colors[i] = value[i];
			}
		}
		// All sub-meshes' triangles; setting them makes one sub-mesh and recalculates the bounds, as in the engine.
		public int[] triangles
		{
			get
			{
				List<int> all = new List<int>();
				foreach (int[] t in m_subMeshes)
					all.AddRange(t);
				return all.ToArray();
			}
			set
			{
				int[] t = CheckIndices(value);
				m_subMeshes = new List<int[]> { t };
				RecalculateBounds();
			}
		}
		public int subMeshCount
		{
			get { return m_subMeshes.Count; }
			set
			{
				while (m_subMeshes.Count < value)
					m_subMeshes.Add(new int[0]);
				if (value >= 0 && m_subMeshes.Count > value)
					m_subMeshes.RemoveRange(value, m_subMeshes.Count - value);
			}
		}
		public int[] GetTriangles(int submesh) { return (int[])m_subMeshes[submesh].Clone(); }
		public void SetTriangles(int[] triangles, int submesh)
		{
			m_subMeshes[submesh] = CheckIndices(triangles);
			RecalculateBounds();
		}

		private int[] CheckIndices(int[] triangles)
		{
			int[] t = Copy(triangles);
			foreach (int i in t)
			{
				if (i < 0 || i >= m_vertices.Length)
					throw new ArgumentException("Mesh.triangles: some indices are referencing out of bounds vertices.");
			}
			return t;
		}

		public Bounds bounds { get { return m_bounds; } set { m_bounds = value; } }

		private static T[] Copy<T>(T[] a) { return a == null ? new T[0] : (T[])a.Clone(); }

		public void Clear() { Clear(true); }
		/// <summary>
		/// In this stub keepVertexLayout is ignored, and every attribute array is emptied either
		/// way, while Unity keeps the vertex layout when it is true.
		/// </summary>
		public void Clear(bool keepVertexLayout)
		{
			m_vertices = new Vector3[0];
			m_normals = new Vector3[0];
			m_tangents = new Vector4[0];
			m_uv = new Vector2[0];
			m_uv2 = new Vector2[0];
			m_uv3 = new Vector2[0];
			m_colors = new Color32[0];
			m_boneWeights = new BoneWeight[0];
			m_subMeshes = new List<int[]> { new int[0] };
			m_bounds = new Bounds();
		}

		public void RecalculateBounds()
		{
			if (m_vertices.Length == 0)
			{
				m_bounds = new Bounds();
				return;
			}
			Vector3 min = m_vertices[0], max = m_vertices[0];
			foreach (Vector3 v in m_vertices)
			{
				min = Vector3.Min(min, v);
				max = Vector3.Max(max, v);
			}
			m_bounds = new Bounds();
			m_bounds.SetMinMax(min, max);
		}

		// Area-weighted face normals summed at each vertex index.
		public void RecalculateNormals()
		{
			Vector3[] n = new Vector3[m_vertices.Length];
			int[] tris = triangles;
			for (int i = 0; i + 2 < tris.Length; i += 3)
			{
				int a = tris[i], b = tris[i + 1], c = tris[i + 2];
				Vector3 f = Vector3.Cross(m_vertices[b] - m_vertices[a], m_vertices[c] - m_vertices[a]);
				n[a] += f;
				n[b] += f;
				n[c] += f;
			}
			for (int i = 0; i < n.Length; i++)
				n[i] = n[i].normalized;
			m_normals = n;
		}

		// Sends the data to the graphics device (none here); markNoLongerReadable is not kept.
		public void UploadMeshData(bool markNoLongerReadable)
		{
		}

		public void CombineMeshes(CombineInstance[] combine) { CombineMeshes(combine, true, true); }
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) { CombineMeshes(combine, mergeSubMeshes, true); }
		public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices)
		{
			List<Vector3> vertices = new List<Vector3>();
			List<Vector3> normals = new List<Vector3>();
			List<Vector4> tangents = new List<Vector4>();
			List<Vector2> uv = new List<Vector2>(), uv2 = new List<Vector2>(), uv3 = new List<Vector2>();
			List<Color32> colors = new List<Color32>();
			List<int[]> subMeshes = new List<int[]>();
			List<int> merged = new List<int>();
			bool anyNormals = false, anyTangents = false, anyUv = false, anyUv2 = false, anyUv3 = false, anyColors = false;
			foreach (CombineInstance ci in combine)
				if (ci.mesh != null)
				{
					Mesh m = ci.mesh;
					anyNormals |= m.m_normals.Length > 0;
					anyTangents |= m.m_tangents.Length > 0;
					anyUv |= m.m_uv.Length > 0;
					anyUv2 |= m.m_uv2.Length > 0;
					anyUv3 |= m.m_uv3.Length > 0;
					anyColors |= m.m_colors.Length > 0;
				}
			foreach (CombineInstance ci in combine)
			{
				Mesh m = ci.mesh;
				if (m == null)
					continue;
				Matrix4x4 t = useMatrices ? ci.transform : Matrix4x4.identity;
				int offset = vertices.Count;
				int count = m.m_vertices.Length;
				for (int i = 0; i < count; i++)
				{
					vertices.Add(t.MultiplyPoint3x4(m.m_vertices[i]));
					if (anyNormals)
						normals.Add(i < m.m_normals.Length ? t.MultiplyVector(m.m_normals[i]).normalized : Vector3.zero);
					if (anyTangents)
					{
						Vector4 tg = i < m.m_tangents.Length ? m.m_tangents[i] : Vector4.zero;
						Vector3 d = t.MultiplyVector(tg).normalized;
						tangents.Add(new Vector4(d.x, d.y, d.z, tg.w));
					}
					if (anyUv)
						uv.Add(i < m.m_uv.Length ? m.m_uv[i] : Vector2.zero);
					if (anyUv2)
						uv2.Add(i < m.m_uv2.Length ? m.m_uv2[i] : Vector2.zero);
					if (anyUv3)
						uv3.Add(i < m.m_uv3.Length ? m.m_uv3[i] : Vector2.zero);
					if (anyColors)
						colors.Add(i < m.m_colors.Length ? m.m_colors[i] : new Color32(255, 255, 255, 255));
				}
				int[] source = m.m_subMeshes[Mathf.Clamp(ci.subMeshIndex, 0, m.m_subMeshes.Count - 1)];
				int[] shifted = new int[source.Length];
				for (int i = 0; i < source.Length; i++)
					shifted[i] = source[i] + offset;
				if (mergeSubMeshes)
					merged.AddRange(shifted);
				else
					subMeshes.Add(shifted);
			}
			if (mergeSubMeshes)
				subMeshes.Add(merged.ToArray());
			Clear();
			m_vertices = vertices.ToArray();
			m_normals = normals.ToArray();
			m_tangents = tangents.ToArray();
			m_uv = uv.ToArray();
			m_uv2 = uv2.ToArray();
			m_uv3 = uv3.ToArray();
			m_colors = colors.ToArray();
			m_subMeshes = subMeshes;
			RecalculateBounds();
		}

		internal override Object Clone()
		{
			Mesh copy = (Mesh)base.Clone();
			copy.m_vertices = Copy(m_vertices);
			copy.m_normals = Copy(m_normals);
			copy.m_tangents = Copy(m_tangents);
			copy.m_uv = Copy(m_uv);
			copy.m_uv2 = Copy(m_uv2);
			copy.m_uv3 = Copy(m_uv3);
			copy.m_colors = Copy(m_colors);
			copy.m_boneWeights = Copy(m_boneWeights);
			copy.m_subMeshes = m_subMeshes.ConvertAll(t => (int[])t.Clone());
			return copy;
		}
	}

	public sealed class MeshFilter : Component
	{
		[SerializeField]
		private Mesh m_mesh;
		private bool m_meshIsInstance;

		public Mesh sharedMesh
		{
			get { return m_mesh; }
			set
			{
				m_mesh = value;
				m_meshIsInstance = false;
			}
		}
		// The first access makes this filter's own copy of the shared mesh, as in the engine.
		public Mesh mesh
		{
			get
			{
				// With no mesh assigned, the getter returns null in this stub, unlike Unity, which
				// creates a new mesh and assigns it to the filter.
				if (m_mesh != null && !m_meshIsInstance)
				{
					string n = m_mesh.name;
					m_mesh = (Mesh)m_mesh.Clone();
					m_mesh.name = n + " Instance";
					m_meshIsInstance = true;
				}
				return m_mesh;
			}
			set
			{
				m_mesh = value;
				m_meshIsInstance = true;
			}
		}
	}
}
