/*
 * Holds one prop's state in a compact form: position, a 16-bit angle, a prefab index, flag bits
 * and a link to the next prop in the same PropManager grid cell. The bool properties each read or
 * write one bit of m_flags and leave the other bits alone. The two shorter RenderInstance
 * overloads pass null maps and zero mappings to the full one, which culls, fills a shared property
 * block and draws the mesh.
 */
using System;
using ColossalFramework;
using UnityEngine;

// One prop slot of PropManager.m_props. m_flags holds, besides Created (1) and Deleted (2), whether
// the prop keeps its height, was placed alone and is hidden by a building (Blocked); the angle is
// kept in 16 bits.
public struct PropInstance
{
	private const ushort FLAG_FIXED_HEIGHT = 4;
	private const ushort FLAG_SINGLE = 8;
	private const ushort FLAG_BLOCKED = 64;

	/// <summary>
	/// One block is reused by every call and cleared before each draw, so no property set for one
	/// prop is left over for the next.
	/// </summary>
	private static MaterialPropertyBlock s_materialBlock;

	private Vector3 m_position;
	public ushort m_flags;
	public ushort m_infoIndex;
	/// <summary>
	/// Next prop id in the same grid cell; 0 ends the list.
	/// </summary>
	public ushort m_nextGridProp;
	private ushort m_angle;

	public PropInfo Info
	{
		get
		{
			return PrefabCollection<PropInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			// The clamp keeps an out-of-range index at 0 or 65535 instead of letting it wrap; for
			// example, -1 becomes 0.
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

	// Radians, kept to 1/65536 of a turn.
	public float Angle
	{
		get
		{
			// For example, 16384 * (2π / 65536) gives π/2.
			return m_angle * ((float)Math.PI * 2f / 65536f);
		}
		set
		{
			// Repeat wraps negative and multi-turn values into [0, 2π) first, so -π/2 becomes 3π/2
			// and then 49152. A value just under 2π rounds to 65536, which the ushort cast turns
			// into 0, the same direction.
			m_angle = (ushort)Mathf.RoundToInt(Mathf.Repeat(value, (float)Math.PI * 2f) * (65536f / ((float)Math.PI * 2f)));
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

	public bool Blocked
	{
		get
		{
			return (m_flags & FLAG_BLOCKED) != 0;
		}
		set
		{
			m_flags = value ? (ushort)(m_flags | FLAG_BLOCKED) : (ushort)(m_flags & ~FLAG_BLOCKED);
		}
	}

	public static void RenderInstance(RenderManager.CameraInfo cameraInfo, PropInfo info, InstanceID id, Vector3 position, float scale, float angle, Color color, Vector4 objectIndex, bool active)
	{
		RenderInstance(cameraInfo, info, id, position, scale, angle, color, objectIndex, active, null, Vector4.zero, Vector4.zero, null, Vector4.zero, Vector4.zero);
	}

	public static void RenderInstance(RenderManager.CameraInfo cameraInfo, PropInfo info, InstanceID id, Vector3 position, float scale, float angle, Color color, Vector4 objectIndex, bool active, Texture heightMap, Vector4 heightMapping, Vector4 surfaceMapping)
	{
		RenderInstance(cameraInfo, info, id, position, scale, angle, color, objectIndex, active, heightMap, heightMapping, surfaceMapping, null, Vector4.zero, Vector4.zero);
	}

	// Draws a prop prefab turned by angle (radians) and scaled; props that follow the terrain or
	// float get the height and water maps. Inactive props are drawn unlit.
	public static void RenderInstance(RenderManager.CameraInfo cameraInfo, PropInfo info, InstanceID id, Vector3 position, float scale, float angle, Color color, Vector4 objectIndex, bool active, Texture heightMap, Vector4 heightMapping, Vector4 surfaceMapping, Texture waterHeightMap, Vector4 waterHeightMapping, Vector4 waterSurfaceMapping)
	{
		// The cull radius is the larger horizontal side of the measured size times scale; for
		// example, x 4, z 6 and scale 2 give 12. A null cameraInfo skips culling.
		if (info.m_mesh == null || (cameraInfo != null && !cameraInfo.Intersect(position, Mathf.Max(info.m_generatedInfo.m_size.x, info.m_generatedInfo.m_size.z) * scale)))
		{
			return;
		}
		if (s_materialBlock == null)
		{
			s_materialBlock = new MaterialPropertyBlock();
		}
		s_materialBlock.Clear();
		s_materialBlock.SetColor("_Color", color);
		s_materialBlock.SetVector("_ObjectIndex", objectIndex);
		s_materialBlock.SetFloat("_Active", active ? 1f : 0f);
		if (heightMap != null)
		{
			s_materialBlock.SetTexture("_HeightMap", heightMap);
			s_materialBlock.SetVector("_HeightMapping", heightMapping);
			s_materialBlock.SetVector("_SurfaceMapping", surfaceMapping);
		}
		if (waterHeightMap != null)
		{
			s_materialBlock.SetTexture("_WaterHeightMap", waterHeightMap);
			s_materialBlock.SetVector("_WaterHeightMapping", waterHeightMapping);
			s_materialBlock.SetVector("_WaterSurfaceMapping", waterSurfaceMapping);
		}
		// 57.29578 converts radians to degrees. The turn is about Vector3.down, so a positive
		// angle turns opposite to a rotation about up.
		Matrix4x4 matrix = Matrix4x4.TRS(position, Quaternion.AngleAxis(angle * 57.29578f, Vector3.down), new Vector3(scale, scale, scale));
		Graphics.DrawMesh(info.m_mesh, matrix, info.m_material, info.m_prefabDataLayer, null, 0, s_materialBlock);
	}
}
