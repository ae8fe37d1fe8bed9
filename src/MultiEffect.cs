using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Several effects played together (a sound with its particles, say); each one may start later
// than the others and may be left out by chance.
public class MultiEffect : EffectInfo
{
	[Serializable]
	public struct SubEffect
	{
		public EffectInfo m_effect;

		// Chance in percent that the part plays at all.
		public float m_probability;

		// Seconds after the start before the part begins.
		public float m_delay;
	}

	public SubEffect[] m_effects;

	protected override void CreateEffect()
	{
		base.CreateEffect();
		if (m_effects == null)
		{
			return;
		}
		for (int i = 0; i < m_effects.Length; i++)
		{
			if ((object)m_effects[i].m_effect != null)
			{
				m_effects[i].m_effect.InitializeEffect();
			}
		}
	}

	protected override void DestroyEffect()
	{
		if (m_effects != null)
		{
			for (int i = 0; i < m_effects.Length; i++)
			{
				if ((object)m_effects[i].m_effect != null)
				{
					m_effects[i].m_effect.ReleaseEffect();
				}
			}
		}
		base.DestroyEffect();
	}

	public override bool RequireRender()
	{
		for (int i = 0; m_effects != null && i < m_effects.Length; i++)
		{
			if ((object)m_effects[i].m_effect != null && m_effects[i].m_effect.RequireRender())
			{
				return true;
			}
		}
		return false;
	}

	public override bool RequirePlay()
	{
		for (int i = 0; m_effects != null && i < m_effects.Length; i++)
		{
			if ((object)m_effects[i].m_effect != null && m_effects[i].m_effect.RequirePlay())
			{
				return true;
			}
		}
		return false;
	}

	public override float RenderDistance()
	{
		float distance = 0f;
		for (int i = 0; m_effects != null && i < m_effects.Length; i++)
		{
			if ((object)m_effects[i].m_effect != null)
			{
				distance = Mathf.Max(distance, m_effects[i].m_effect.RenderDistance());
			}
		}
		return distance;
	}

	public override float RenderDuration()
	{
		float duration = 0f;
		for (int i = 0; m_effects != null && i < m_effects.Length; i++)
		{
			if ((object)m_effects[i].m_effect != null)
			{
				duration = Mathf.Max(duration, m_effects[i].m_delay + m_effects[i].m_effect.RenderDuration());
			}
		}
		return duration;
	}

	// The instance's own seed decides which parts play, so the choice stays the same while the
	// effect runs.
	private bool Plays(InstanceID id, int index)
	{
		Randomizer randomizer = new Randomizer(id.RawData + (uint)index);
		return randomizer.Int32(10000u) < m_effects[index].m_probability * 100f;
	}

	public override void RenderEffect(InstanceID id, EffectInfo.SpawnArea area, Vector3 velocity, float acceleration, float magnitude, float timeOffset, float timeDelta, RenderManager.CameraInfo cameraInfo)
	{
		for (int i = 0; m_effects != null && i < m_effects.Length; i++)
		{
			EffectInfo effect = m_effects[i].m_effect;
			if ((object)effect == null || !effect.RequireRender() || !Plays(id, i))
			{
				continue;
			}
			// A timed play starts each part at its delay; a continuous one (negative offset) runs
			// all parts at once.
			float offset = (timeOffset >= 0f) ? timeOffset - m_effects[i].m_delay : timeOffset;
			if (timeOffset >= 0f && offset < 0f)
			{
				continue;
			}
			effect.RenderEffect(id, area, velocity, acceleration, magnitude, offset, timeDelta, cameraInfo);
		}
	}

	public override void PlayEffect(InstanceID id, EffectInfo.SpawnArea area, Vector3 velocity, float acceleration, float magnitude, AudioManager.ListenerInfo listenerInfo, AudioGroup audioGroup)
	{
		for (int i = 0; m_effects != null && i < m_effects.Length; i++)
		{
			EffectInfo effect = m_effects[i].m_effect;
			if ((object)effect != null && effect.RequirePlay() && Plays(id, i))
			{
				effect.PlayEffect(id, area, velocity, acceleration, magnitude, listenerInfo, audioGroup);
			}
		}
	}
}
