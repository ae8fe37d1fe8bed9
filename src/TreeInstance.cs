using System;
using ColossalFramework;
using UnityEngine;

// One tree slot of TreeManager.m_trees. m_flags holds, besides Created (1) and Deleted (2),
// whether the tree keeps its height, whether it was placed alone, and its growth state in bits
// 8-11 (0 means not grown, as after a fire).
public struct TreeInstance
{
	private const ushort FLAG_FIXED_HEIGHT = 4;
	private const ushort FLAG_SINGLE = 8;
	private const int GROW_STATE_SHIFT = 8;
	private const ushort GROW_STATE_MASK = 0x0F00;

	private static MaterialPropertyBlock s_materialBlock;

	private Vector3 m_position;
	public uint m_nextGridTree;
	public ushort m_flags;
	public ushort m_infoIndex;

	public TreeInfo Info
	{
		get
		{
			return PrefabCollection<TreeInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	public Vector3 Position
	{
		get
		{
			return m_position;
		}
		set
		{
			m_position = value;
		}
	}

	public bool FixedHeight
	{
		get
		{
			return (m_flags & FLAG_FIXED_HEIGHT) != 0;
		}
		set
		{
			m_flags = value ? (ushort)(m_flags | FLAG_FIXED_HEIGHT) : (ushort)(m_flags & ~FLAG_FIXED_HEIGHT);
		}
	}

	public bool Single
	{
		get
		{
			return (m_flags & FLAG_SINGLE) != 0;
		}
		set
		{
			m_flags = value ? (ushort)(m_flags | FLAG_SINGLE) : (ushort)(m_flags & ~FLAG_SINGLE);
		}
	}

	public int GrowState
	{
		get
		{
			return (m_flags & GROW_STATE_MASK) >> GROW_STATE_SHIFT;
		}
		set
		{
			m_flags = (ushort)((m_flags & ~GROW_STATE_MASK) | ((value << GROW_STATE_SHIFT) & GROW_STATE_MASK));
		}
	}

	// Draws a tree: its mesh when near, its billboard among the far trees otherwise (the camera is
	// null for previews, which are always near).
	public static void RenderInstance(RenderManager.CameraInfo cameraInfo, TreeInfo info, Vector3 position, float scale, float brightness, Vector4 objectIndex)
	{
		if (info.m_mesh == null)
		{
			return;
		}
		if (cameraInfo == null || cameraInfo.CheckRenderDistance(position, info.m_lodRenderDistance))
		{
			if (s_materialBlock == null)
			{
				s_materialBlock = new MaterialPropertyBlock();
			}
			s_materialBlock.Clear();
			s_materialBlock.SetColor("_Color", info.m_defaultColor * brightness);
			s_materialBlock.SetVector("_ObjectIndex", objectIndex);
			Matrix4x4 matrix = Matrix4x4.TRS(position, Quaternion.identity, new Vector3(scale, scale, scale));
			Graphics.DrawMesh(info.m_mesh, matrix, info.m_material, info.m_prefabDataLayer, null, 0, s_materialBlock);
		}
		else if (info.m_lodLocations != null && info.m_lodCount < info.m_lodLocations.Length)
		{
			int index = info.m_lodCount++;
			info.m_lodLocations[index] = new Vector4(position.x, position.y, position.z, scale);
			info.m_lodColors[index] = info.m_defaultColor * brightness;
			info.m_lodObjectIndices[index] = objectIndex;
			info.m_lodMin = Vector3.Min(info.m_lodMin, position);
			info.m_lodMax = Vector3.Max(info.m_lodMax, position);
		}
	}

	// A tree in a render group is a billboard: one quad, 4 vertices and 6 triangle indices.
	public static void CalculateGroupData(ref int vertexCount, ref int triangleCount, ref int objectCount, ref RenderGroup.VertexArrays vertexArrays)
	{
		vertexCount += 4;
		triangleCount += 6;
		objectCount++;
		vertexArrays |= RenderGroup.VertexArrays.Vertices | RenderGroup.VertexArrays.Normals | RenderGroup.VertexArrays.Uvs | RenderGroup.VertexArrays.Uvs2 | RenderGroup.VertexArrays.Colors;
	}

	// Writes a tree's billboard at its place relative to the group: the corners' offsets go in
	// uvs2 (scaled), the atlas cell in uvs, brightness in the colour, and the tree's object index in
	// the normal.
	public static void PopulateGroupData(TreeInfo info, Vector3 position, float scale, float brightness, Vector4 objectIndex, ref int vertexIndex, ref int triangleIndex, Vector3 groupPosition, RenderGroup.MeshData data, ref Vector3 min, ref Vector3 max, ref float maxRenderDistance, ref float maxInstanceDistance)
	{
		Vector3 center = position - groupPosition;
		center.y += info.m_renderOffset * scale;
		Vector2[] corners = new Vector2[] { info.m_renderUv0B, info.m_renderUv1B, info.m_renderUv2B, info.m_renderUv3B };
		Vector2[] uvs = new Vector2[] { info.m_renderUv0, info.m_renderUv1, info.m_renderUv2, info.m_renderUv3 };
		byte light = (byte)Mathf.Clamp(Mathf.RoundToInt(brightness * 255f), 0, 255);
		int first = vertexIndex;
		for (int i = 0; i < 4; i++)
		{
			data.m_vertices[vertexIndex] = center;
			data.m_normals[vertexIndex] = new Vector3(objectIndex.x, objectIndex.y, objectIndex.z);
			data.m_uvs[vertexIndex] = uvs[i];
			data.m_uvs2[vertexIndex] = corners[i] * scale;
			data.m_colors[vertexIndex] = new Color32(light, light, light, 255);
			vertexIndex++;
		}
		data.m_triangles[triangleIndex++] = first;
		data.m_triangles[triangleIndex++] = first + 2;
		data.m_triangles[triangleIndex++] = first + 1;
		data.m_triangles[triangleIndex++] = first + 2;
		data.m_triangles[triangleIndex++] = first + 3;
		data.m_triangles[triangleIndex++] = first + 1;
		float radius = info.m_renderScale * scale * 0.5f;
		min = Vector3.Min(min, center - new Vector3(radius, radius, radius));
		max = Vector3.Max(max, center + new Vector3(radius, radius, radius));
		maxRenderDistance = Mathf.Max(maxRenderDistance, 100000f);
		maxInstanceDistance = Mathf.Max(maxInstanceDistance, info.m_lodRenderDistance);
	}

	// After the terrain changed under a tree, the render group holding it is rebuilt.
	public static void TerrainUpdated(TreeInfo info, Vector3 position)
	{
		int x = Mathf.Clamp((int)(position.x / RenderManager.GROUP_CELL_SIZE + RenderManager.GROUP_RESOLUTION * 0.5f), 0, RenderManager.GROUP_RESOLUTION - 1);
		int z = Mathf.Clamp((int)(position.z / RenderManager.GROUP_CELL_SIZE + RenderManager.GROUP_RESOLUTION * 0.5f), 0, RenderManager.GROUP_RESOLUTION - 1);
		Singleton<RenderManager>.instance.UpdateGroup(x, z, info.m_prefabDataLayer);
	}
}
