// Replacement for the framework library: SceneImporter, which turns a model file (Wavefront OBJ) into a game object with a mesh and a material per sub-mesh.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using ColossalFramework.Threading;
using UnityEngine;

namespace ColossalFramework.Importers
{
	// OBJ files are read (positions, texture coordinates, normals, polygon faces fanned into triangles, one
	// sub-mesh per material group); other model formats are reported as unsupported and give null.
	public class SceneImporter
	{
		private class ModelData
		{
			public string name;

			public List<Vector3> vertices = new List<Vector3>();

			public List<Vector2> uvs = new List<Vector2>();

			public List<Vector3> normals = new List<Vector3>();

			public List<List<int>> subMeshes = new List<List<int>>();

			public List<string> materials = new List<string>();

			public bool hasNormals;
		}

		public string filePath { get; set; }

		public bool importSkinMesh { get; set; }

		public GameObject Import()
		{
			ModelData data = Read();
			return (data != null) ? Build(data) : null;
		}

		// Reads the file on a worker, builds the object on the main thread and hands it to the callback there.
		public Task<GameObject> ImportAsync(Action<GameObject> callback)
		{
			return ThreadHelper.taskDistributor.Dispatch(delegate
			{
				ModelData data = Read();
				Task<GameObject> build = ThreadHelper.dispatcher.Dispatch(delegate
				{
					GameObject gameObject = (data != null) ? Build(data) : null;
					callback?.Invoke(gameObject);
					return gameObject;
				});
				return build.result;
			});
		}

		private ModelData Read()
		{
			try
			{
				if (!string.Equals(Path.GetExtension(filePath), ".obj", StringComparison.OrdinalIgnoreCase))
				{
					throw new NotSupportedException("Only OBJ models can be imported: " + filePath);
				}
				return ReadObj(filePath);
			}
			catch (Exception ex)
			{
				CODebugBase<InternalLogChannel>.Error(InternalLogChannel.Importers, "Model '" + filePath + "' not imported: " + ex.Message);
				return null;
			}
		}

		private static ModelData ReadObj(string path)
		{
			List<Vector3> positions = new List<Vector3>();
			List<Vector2> texcoords = new List<Vector2>();
			List<Vector3> normals = new List<Vector3>();
			Dictionary<string, int> corners = new Dictionary<string, int>();
			ModelData data = new ModelData { name = Path.GetFileNameWithoutExtension(path) };
			List<int> current = null;
			CultureInfo inv = CultureInfo.InvariantCulture;
			foreach (string raw in File.ReadAllLines(path))
			{
				string line = raw.Trim();
				if (line.Length == 0 || line[0] == '#')
				{
					continue;
				}
				string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
				switch (p[0])
				{
				case "v":
					// The file's right-handed x is mirrored into the engine's left-handed space.
					positions.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv)));
					break;
				case "vt":
					texcoords.Add(new Vector2(float.Parse(p[1], inv), float.Parse(p[2], inv)));
					break;
				case "vn":
					normals.Add(new Vector3(-float.Parse(p[1], inv), float.Parse(p[2], inv), float.Parse(p[3], inv)));
					break;
				case "usemtl":
					current = new List<int>();
					data.subMeshes.Add(current);
					data.materials.Add((p.Length > 1) ? p[1] : data.name);
					break;
				case "f":
				{
					if (current == null)
					{
						current = new List<int>();
						data.subMeshes.Add(current);
						data.materials.Add(data.name);
					}
					int[] face = new int[p.Length - 1];
					for (int i = 1; i < p.Length; i++)
					{
						if (!corners.TryGetValue(p[i], out int index))
						{
							string[] refs = p[i].Split('/');
							index = data.vertices.Count;
							data.vertices.Add(positions[Index(refs[0], positions.Count)]);
							data.uvs.Add((refs.Length > 1 && refs[1].Length > 0) ? texcoords[Index(refs[1], texcoords.Count)] : Vector2.zero);
							bool hasNormal = refs.Length > 2 && refs[2].Length > 0;
							data.normals.Add(hasNormal ? normals[Index(refs[2], normals.Count)] : Vector3.zero);
							data.hasNormals |= hasNormal;
							corners.Add(p[i], index);
						}
						face[i - 1] = index;
					}
					// Mirroring x flips the winding, so each fan triangle is written reversed.
					for (int i = 1; i + 1 < face.Length; i++)
					{
						current.Add(face[0]);
						current.Add(face[i + 1]);
						current.Add(face[i]);
					}
					break;
				}
				}
			}
			return data;
		}

		// OBJ indices count from 1, or back from the end when negative.
		private static int Index(string text, int count)
		{
			int i = int.Parse(text, CultureInfo.InvariantCulture);
			return (i < 0) ? count + i : i - 1;
		}

		private static GameObject Build(ModelData data)
		{
			Mesh mesh = new Mesh();
			mesh.name = data.name;
			mesh.vertices = data.vertices.ToArray();
			mesh.uv = data.uvs.ToArray();
			mesh.subMeshCount = System.Math.Max(1, data.subMeshes.Count);
			for (int i = 0; i < data.subMeshes.Count; i++)
			{
				mesh.SetTriangles(data.subMeshes[i].ToArray(), i);
			}
			if (data.hasNormals)
			{
				mesh.normals = data.normals.ToArray();
			}
			else
			{
				mesh.RecalculateNormals();
			}
			mesh.RecalculateBounds();
			GameObject gameObject = new GameObject(data.name);
			gameObject.AddComponent<MeshFilter>().sharedMesh = mesh;
			Material[] materials = new Material[data.materials.Count];
			for (int i = 0; i < materials.Length; i++)
			{
				materials[i] = new Material((Shader)null) { name = data.materials[i] };
			}
			gameObject.AddComponent<MeshRenderer>().sharedMaterials = materials;
			return gameObject;
		}
	}
}
