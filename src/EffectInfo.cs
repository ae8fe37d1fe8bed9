using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// The base of the effect prefabs (particles, sounds, ...). Users share one effect: each user calls
// InitializeEffect once and ReleaseEffect once, and the effect creates its run-time objects on the
// first use and destroys them after the last.
public class EffectInfo : MonoBehaviour
{
	// Where an effect spawns: around the point and up-direction in m_matrix within m_halfWidth, or
	// on a mesh, a point set or a curve when one is given.
	public struct SpawnArea
	{
		public Matrix4x4 m_matrix;

		public RenderGroup.MeshData m_meshData;

		public Vector4[] m_positions;

		public Bezier3 m_bezier;

		public float m_halfWidth;

		public float m_halfHeight;

		public SpawnArea(Vector3 position, Vector3 normal, float radius)
		{
			m_matrix = Matrix4x4.TRS(position, Quaternion.FromToRotation(Vector3.up, normal), Vector3.one);
			m_meshData = null;
			m_positions = null;
			m_bezier = default(Bezier3);
			m_halfWidth = radius;
			m_halfHeight = 0f;
		}
	}

	[NonSerialized]
	private int m_referenceCount;

	public void InitializeEffect()
	{
		if (m_referenceCount++ == 0)
		{
			CreateEffect();
		}
	}

	public void ReleaseEffect()
	{
		if (m_referenceCount > 0 && --m_referenceCount == 0)
		{
			DestroyEffect();
		}
	}

	protected virtual void CreateEffect()
	{
	}

	protected virtual void DestroyEffect()
	{
	}

	// Drawn effects: RenderEffect runs each frame while the effect is shown.
	public virtual bool RequireRender()
	{
		return false;
	}

	public virtual float RenderDistance()
	{
		return 0f;
	}

	public virtual float RenderDuration()
	{
		return 0f;
	}

	public virtual void RenderEffect(InstanceID id, SpawnArea area, Vector3 velocity, float acceleration, float magnitude, float timeOffset, float timeDelta, RenderManager.CameraInfo cameraInfo)
	{
	}

	// Audible effects: PlayEffect runs while the effect is heard.
	public virtual bool RequirePlay()
	{
		return false;
	}

	public virtual void PlayEffect(InstanceID id, SpawnArea area, Vector3 velocity, float acceleration, float magnitude, AudioManager.ListenerInfo listenerInfo, AudioGroup audioGroup)
	{
	}

	// The building an effect belongs to: the instance itself when it is a building, else 0.
	public static ushort GetBuilding(InstanceID id)
	{
		return id.Building;
	}
}
