using System;
using ColossalFramework;
using UnityEngine;

// A light (street lamp, window glow, flashing beacon) on the Light component beside it. It fades
// out between the fade distances from the camera and is off during the hours of m_offRange.
public class LightEffect : EffectInfo
{
	// Batched lights are drawn by the light system in bulk; others drive their own Light.
	public bool m_batchedLight = true;

	public float m_fadeStartDistance = 200f;

	public float m_fadeEndDistance = 300f;

	// Hours of the day (from, to) when the light is off; equal values keep it always on.
	public Vector2 m_offRange;

	// How much of a spot light spills sideways.
	public float m_spotLeaking;

	// Seconds a one-off flash lasts; 0 for a light that stays on.
	public float m_renderDuration;

	// Which of the effect positions of the prop the light sits at; negative for its own place.
	public int m_positionIndex = -1;

	[NonSerialized]
	private Light m_light;

	[NonSerialized]
	private float m_baseIntensity;

	protected override void CreateEffect()
	{
		base.CreateEffect();
		m_light = GetComponent<Light>();
		if ((object)m_light != null)
		{
			m_baseIntensity = m_light.intensity;
		}
	}

	protected override void DestroyEffect()
	{
		m_light = null;
		base.DestroyEffect();
	}

	public override bool RequireRender()
	{
		return true;
	}

	public override float RenderDistance()
	{
		return m_fadeEndDistance;
	}

	public override float RenderDuration()
	{
		return m_renderDuration;
	}

	// Whether the light is on at the given hour of the day.
	private bool IsOn(float hour)
	{
		if (m_offRange.x == m_offRange.y)
		{
			return true;
		}
		if (m_offRange.x < m_offRange.y)
		{
			return hour < m_offRange.x || hour >= m_offRange.y;
		}
		return hour < m_offRange.x && hour >= m_offRange.y;
	}

	public override void RenderEffect(InstanceID id, EffectInfo.SpawnArea area, Vector3 velocity, float acceleration, float magnitude, float timeOffset, float timeDelta, RenderManager.CameraInfo cameraInfo)
	{
		if ((object)m_light == null || m_batchedLight)
		{
			return;
		}
		Vector3 position = area.m_matrix.MultiplyPoint(Vector3.zero);
		float distance = Vector3.Distance(position, cameraInfo.m_position);
		float fade = 1f - Mathf.Clamp01((distance - m_fadeStartDistance) / Mathf.Max(0.01f, m_fadeEndDistance - m_fadeStartDistance));
		if (m_renderDuration > 0f && timeOffset >= 0f)
		{
			fade *= 1f - Mathf.Clamp01(timeOffset / m_renderDuration);
		}
		float hour = Singleton<SimulationManager>.instance.m_currentDayTimeHour;
		m_light.transform.position = position;
		m_light.intensity = IsOn(hour) ? m_baseIntensity * fade * magnitude : 0f;
	}
}
