/*
 * Keeps one queue of DispatchedEffect entries, shared by the threads that dispatch effects, the
 * audio pass and the render pass. Every access takes a lock on m_dispatched. DispatchEffect stamps
 * each entry with a start frame. PlayAudioImpl plays each due entry once, ages it by frame time
 * and removes it once its render duration is used up. EndRenderingImpl only draws entries the
 * audio pass has already marked as played, so the audio pass drives both playing and expiry. The
 * relay object is created when metadata is ready or data is updated, and released on level unload
 * or destroy.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// Plays one-off effects that the simulation dispatches: each is queued with where and how strong
// it is, heard once on the next audio frame and drawn for as long as the effect lasts.
public class EffectManager : SimulationManagerBase<EffectManager, EffectProperties>, ISimulationManager, IRenderableManager, IAudibleManager
{
	/// <summary>
	/// When the queue is full, the oldest entry is dropped to make room: with 1024 waiting, a new
	/// dispatch removes index 0 first, so the count stays at 1024.
	/// </summary>
	public const int MAX_QUEUED_EFFECTS = 1024;

	public struct DispatchedEffect
	{
		public EffectInfo m_effect;
		public InstanceID m_instance;
		public EffectInfo.SpawnArea m_spawnArea;
		public Vector3 m_velocity;
		public float m_acceleration;
		public float m_magnitude;
		public AudioGroup m_audioGroup;
		/// <summary>
		/// m_startFrame is the simulation frame at which the entry becomes due. m_age adds up
		/// Time.deltaTime from then on. m_played is set on the first due audio pass.
		/// </summary>
		public uint m_startFrame;
		public float m_age;
		public bool m_played;
	}

	[NonSerialized]
	public FastList<DispatchedEffect> m_dispatched;
	[NonSerialized]
	public EffectsWrapper m_EffectsWrapper;

	protected override void Awake()
	{
		base.Awake();
		m_dispatched = new FastList<DispatchedEffect>();
		Singleton<LoadingManager>.instance.m_metaDataReady += CreateRelay;
		Singleton<LoadingManager>.instance.m_levelUnloaded += ReleaseRelay;
	}

	private void OnDestroy()
	{
		ReleaseRelay();
	}

	private void CreateRelay()
	{
		if (m_EffectsWrapper == null)
		{
			m_EffectsWrapper = new EffectsWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (m_EffectsWrapper != null)
		{
			m_EffectsWrapper.Release();
			m_EffectsWrapper = null;
		}
	}

	public void DispatchEffect(EffectInfo effect, InstanceID instance, EffectInfo.SpawnArea spawnArea, Vector3 velocity, float acceleration, float magnitude, AudioGroup audioGroup)
	{
		DispatchEffect(effect, instance, spawnArea, velocity, acceleration, magnitude, audioGroup, 0u, false);
	}

	// delayFrames puts the start that many simulation frames later; skipIfQueued drops the effect
	// when the same one is already waiting at the same spot.
	public void DispatchEffect(EffectInfo effect, EffectInfo.SpawnArea spawnArea, Vector3 velocity, float acceleration, float magnitude, AudioGroup audioGroup, uint delayFrames, bool skipIfQueued = false)
	{
		DispatchEffect(effect, InstanceID.Empty, spawnArea, velocity, acceleration, magnitude, audioGroup, delayFrames, skipIfQueued);
	}

	public void DispatchEffect(EffectInfo effect, InstanceID instance, EffectInfo.SpawnArea spawnArea, Vector3 velocity, float acceleration, float magnitude, AudioGroup audioGroup, uint delayFrames, bool skipIfQueued)
	{
		if (effect == null)
		{
			return;
		}
		DispatchedEffect item = default(DispatchedEffect);
		item.m_effect = effect;
		item.m_instance = instance;
		item.m_spawnArea = spawnArea;
		item.m_velocity = velocity;
		item.m_acceleration = acceleration;
		item.m_magnitude = magnitude;
		item.m_audioGroup = audioGroup;
		// The unsigned sum can wrap, but PlayAudioImpl compares frames through a signed
		// difference, so due-ness is still judged correctly across the wrap.
		item.m_startFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex + delayFrames;
		lock (m_dispatched)
		{
			if (skipIfQueued)
			{
				for (int i = 0; i < m_dispatched.m_size; i++)
				{
					// Only the effect and the translation column of the spawn matrix are compared.
					// Rotation, scale, instance and magnitude are ignored when deciding it is
					// already queued.
					if (m_dispatched.m_buffer[i].m_effect == effect && m_dispatched.m_buffer[i].m_spawnArea.m_matrix.GetColumn(3) == spawnArea.m_matrix.GetColumn(3))
					{
						return;
					}
				}
			}
			if (m_dispatched.m_size >= MAX_QUEUED_EFFECTS)
			{
				m_dispatched.RemoveAt(0);
			}
			m_dispatched.Add(item);
		}
	}

	protected override void PlayAudioImpl(AudioManager.ListenerInfo listenerInfo)
	{
		uint frame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		float delta = Time.deltaTime;
		lock (m_dispatched)
		{
			// Walking backwards lets RemoveAt(i) drop an entry without skipping the next one.
			for (int i = m_dispatched.m_size - 1; i >= 0; i--)
			{
				DispatchedEffect item = m_dispatched.m_buffer[i];
				// With frame 10 and start 12, the difference is 0xFFFFFFFE, which as an int is -2,
				// so the entry is not due yet.
				if ((int)(frame - item.m_startFrame) < 0)
				{
					continue;
				}
				// An effect with nothing to play is still marked as played below, so it can still
				// be rendered and aged.
				if (!item.m_played && item.m_effect.RequirePlay())
				{
					item.m_effect.PlayEffect(item.m_instance, item.m_spawnArea, item.m_velocity, item.m_acceleration, item.m_magnitude, listenerInfo, item.m_audioGroup);
				}
				item.m_played = true;
				item.m_age += delta;
				if (item.m_age >= item.m_effect.RenderDuration())
				{
					m_dispatched.RemoveAt(i);
				}
				else
				{
					// item is a copy of the struct, so the new age and played flag must be written
					// back into the buffer.
					m_dispatched.m_buffer[i] = item;
				}
			}
		}
	}

	protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
		float delta = Time.deltaTime;
		lock (m_dispatched)
		{
			for (int i = 0; i < m_dispatched.m_size; i++)
			{
				DispatchedEffect item = m_dispatched.m_buffer[i];
				// Entries waiting on a delay stay invisible until the audio pass has reached them.
				if (item.m_played && item.m_effect.RequireRender())
				{
					item.m_effect.RenderEffect(item.m_instance, item.m_spawnArea, item.m_velocity, item.m_acceleration, item.m_magnitude, item.m_age, delta, cameraInfo);
				}
			}
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		CreateRelay();
		lock (m_dispatched)
		{
			// Effects queued before a load or new level are thrown away.
			m_dispatched.Clear();
		}
	}

	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}
}
