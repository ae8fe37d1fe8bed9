/*
 * Exposes the game's effect system through the IEffects modding interface. It indexes built-in
 * EffectInfo objects, particle materials and audio clips by name, plays or dispatches effects from
 * user parameters, and builds light, particle and sound effect components from Unity objects. The
 * name tables are empty until InitEffectCollection scans the loaded EffectInfo objects, and
 * Release empties them again, so lookups outside that window find nothing. Effects cross the
 * interface as object, so PlayEffect and DispatchEffect cast back to EffectInfo and log and return
 * when the cast fails.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;


public class EffectsWrapper : IEffects
{
	private EffectManager m_EffectManager;

	/// <summary>
	/// Keyed by Unity object name; when two objects share a name, the one scanned later replaces
	/// the earlier one.
	/// </summary>
	public Dictionary<string, EffectInfo> m_BuiltinEffects;
	public Dictionary<string, Material> m_BuiltinParticleMaterials;
	public Dictionary<string, AudioClip> m_BuiltinAudioClips;

	public EffectsWrapper(EffectManager effectManager)
	{
		m_EffectManager = effectManager;

		GetImplementations();

		// Args I don't care about params that are empty
		Singleton<PluginManager>.instance.eventPluginsChanged += GetImplementations;
		Singleton<PluginManager>.instance.eventPluginsStateChanged += GetImplementations;

		m_BuiltinEffects = new Dictionary<string, EffectInfo>();
		m_BuiltinParticleMaterials = new Dictionary<string, Material>();
		m_BuiltinAudioClips = new Dictionary<string, AudioClip>();
	}

	public void Release()
	{
		// Args I don't care about params that are empty
		Singleton<PluginManager>.instance.eventPluginsChanged -= new PluginManager.PluginsChangedHandler(this.GetImplementations);
		Singleton<PluginManager>.instance.eventPluginsStateChanged -= new PluginManager.PluginsChangedHandler(this.GetImplementations);

		OnEffectsExtensionsReleased();
		EmptyEffectCollection();
	}

	private void GetImplementations()
	{
	}

	private void OnEffectsExtensionsReleased()
	{
	}

	private void OnEffectsExtensionsCreated()
	{
	}

	public IManagers managers
	{
		get
		{
			return Singleton<SimulationManager>.instance.m_ManagersWrapper;
		}
	}

	/// <summary>
	/// Builds new dictionaries instead of clearing the old ones, so calling it again rebuilds the
	/// tables from scratch from whatever EffectInfo objects are loaded.
	/// </summary>
	public void InitEffectCollection()
	{
		m_BuiltinEffects = new Dictionary<string, EffectInfo>();
		m_BuiltinParticleMaterials = new Dictionary<string, Material>();
		m_BuiltinAudioClips = new Dictionary<string, AudioClip>();
		EffectInfo[] currentEffects = Resources.FindObjectsOfTypeAll<EffectInfo>() as EffectInfo[];
		foreach (EffectInfo info in currentEffects)
		{

			m_BuiltinEffects[info.name] = info;
			// This is an exact type comparison, so a subclass of ParticleEffect or SoundEffect is
			// indexed as an effect but contributes no material or clip.
			if (info.GetType() == typeof(ParticleEffect))
			{
				ParticleSystemRenderer renderer = info.GetComponent<ParticleSystemRenderer>();
				if (renderer != null)
				{
					Material mat = renderer.sharedMaterial;
					if (mat != null)
					{
						m_BuiltinParticleMaterials[mat.name] = mat;
					}
				}
			}

			if (info.GetType() == typeof(SoundEffect))
			{
				AudioClip clip = ((SoundEffect)info).m_audioInfo.m_clip;
				m_BuiltinAudioClips[clip.name] = clip;
			}
		}
	}

	/// <summary>
	/// Replaces the tables with empty ones, so later name lookups and lists come back empty.
	/// </summary>
	private void EmptyEffectCollection()
	{
		m_BuiltinEffects = new Dictionary<string, EffectInfo>();
		m_BuiltinParticleMaterials = new Dictionary<string, Material>();
		m_BuiltinAudioClips = new Dictionary<string, AudioClip>();
	}

	public string[] GetEffectList()
	{
		return m_BuiltinEffects.Keys.ToArray();
	}

	public string[] GetParticleList()
	{
		return m_BuiltinParticleMaterials.Keys.ToArray();
	}

	public string[] GetAudioList()
	{
		return m_BuiltinAudioClips.Keys.ToArray();
	}

	/// <summary>
	/// Returns null for any name not in the table, including every name before InitEffectCollection
	/// has run.
	/// </summary>
	public object GetBuiltinEffect(string name)
	{
		EffectInfo effect;
		if (m_BuiltinEffects.TryGetValue(name, out effect))
		{
			return effect;
		}
		return null;
	}

	public void PlayEffect(object effect, ref UserEffectParameters p)
	{
		EffectInfo info;
		// A wrong type throws InvalidCastException, which is caught here so the call ends after
		// logging.
		try { info = (EffectInfo)effect; }
		catch
		{
			Debug.Log("Invalid effect object");
			return;
		}

		// Rendering and audio are checked separately, so one effect can do both, either, or
		// neither.
		if (info.RequireRender())
		{
			RenderEffect(info, ref p);
		}

		if (info.RequirePlay())
		{
			PlayAudio(info, ref p);
		}
	}

	private void RenderEffect(EffectInfo info, ref UserEffectParameters p)
	{
		Vector3 position = new Vector3(p.positionX, p.positionY, p.positionZ);
		Vector3 velocity = new Vector3(p.velocityX, p.velocityY, p.velocityZ);
		// A spawn area of radius 0 at the given point with an up normal, tied to a default
		// InstanceID. DispatchEffect uses radius 1 instead.
		EffectInfo.SpawnArea spawnArea = new EffectInfo.SpawnArea(position, Vector3.up, 0.0f);
		InstanceID id = new InstanceID();
		// The render step uses the simulation's current time delta and the current camera.
		float dt = Singleton<SimulationManager>.instance.m_simulationTimeDelta;
		info.RenderEffect(id, spawnArea, velocity, p.acceleration, p.magnitude, 0.0f, dt, Singleton<RenderManager>.instance.CurrentCameraInfo);
	}

	private void PlayAudio(EffectInfo info, ref UserEffectParameters p)
	{
		Vector3 position = new Vector3(p.positionX, p.positionY, p.positionZ);
		Vector3 velocity = new Vector3(p.velocityX, p.velocityY, p.velocityZ);
		EffectInfo.SpawnArea spawnArea = new EffectInfo.SpawnArea(position, Vector3.up, 0.0f);
		InstanceID id = new InstanceID();
		// Plays through the current audio listener and the default audio group.
		info.PlayEffect(id, spawnArea, velocity, p.acceleration, p.magnitude, Singleton<AudioManager>.instance.CurrentListenerInfo, Singleton<AudioManager>.instance.DefaultGroup);
	}

	public bool DispatchEffect(object effect, ref UserEffectParameters p)
	{
		EffectInfo info;
		try { info = (EffectInfo)effect; }
		catch
		{
			Debug.Log("Invalid effect object");
			return false;
		}

		Vector3 position = new Vector3(p.positionX, p.positionY, p.positionZ);
		Vector3 velocity = new Vector3(p.velocityX, p.velocityY, p.velocityZ);
		EffectInfo.SpawnArea spawnArea = new EffectInfo.SpawnArea(position, Vector3.up, 1.0f);
		AudioGroup audioGroup = Singleton<AudioManager>.instance.DefaultGroup;
		// Hands the effect to EffectManager with the default audio group; true means only that the
		// cast succeeded.
		m_EffectManager.DispatchEffect(info, spawnArea, velocity, p.acceleration, p.magnitude, audioGroup, 0u);

		return true;
	}

	public object CreateLightEffect(Light light, ref UserLightSettings settings)
	{
		// Adds a LightEffect to the light's GameObject. InitializeEffect runs last, after every
		// field is copied from the settings, so initialization sees them.
		LightEffect effect = light.gameObject.AddComponent<LightEffect>();
		effect.m_batchedLight = false;
		effect.m_fadeStartDistance = settings.fadeStartDistance;
		effect.m_fadeEndDistance = settings.fadeEndDistance;
		// The off range packs offMin and offMax into one vector, x then y.
		Vector2 offRange = new Vector2(settings.offMin, settings.offMax);
		effect.m_offRange = offRange;
		effect.m_spotLeaking = settings.spotLeaking;
		effect.m_renderDuration = settings.renderDuration;
		effect.InitializeEffect();
		return effect;
	}

	public object CreateParticleEffect(string materialName, ParticleSystem particleSystem, ref UserParticleSettings settings)
	{
		Material playerMaterial;
		// The renderer is touched only when the name is non-empty and names a built-in material.
		// Otherwise any existing renderer keeps its settings.
		if ((materialName != string.Empty) && m_BuiltinParticleMaterials.TryGetValue(materialName, out playerMaterial))
		{
			ParticleSystemRenderer renderer = particleSystem.gameObject.GetComponent<ParticleSystemRenderer>();
			if (renderer == null)
			{
				// If the system has no renderer, one is added and then fetched again before use.
				particleSystem.gameObject.AddComponent<ParticleSystemRenderer>();
				renderer = particleSystem.gameObject.GetComponent<ParticleSystemRenderer>();
			}
			renderer.renderMode = ParticleSystemRenderMode.Billboard;
			renderer.material = playerMaterial;
			renderer.alignment = ParticleSystemRenderSpace.View;
		}

		// Added whether or not a material was applied, and initialized after all lifetime, speed,
		// angle and distance settings are copied in.
		ParticleEffect effect = particleSystem.gameObject.AddComponent<ParticleEffect>();
		effect.m_maxVisibilityDistance = settings.maxVisibilityDistance;
		effect.m_minLifeTime = settings.minLifetime;
		effect.m_maxLifeTime = settings.maxLifetime;
		effect.m_minStartSpeed = settings.minStartSpeed;
		effect.m_maxStartSpeed = settings.maxStartSpeed;
		effect.m_minSpawnAngle = settings.minSpawnAngle;
		effect.m_maxSpawnAngle = settings.maxSpawnAngle;
		effect.m_renderDuration = settings.renderDuration;
		effect.InitializeEffect();
		return effect;
	}

	public object CreateSoundEffect(string clipName, AudioClip userClip, ref UserAudioSettings settings)
	{
		AudioInfo info = new AudioInfo();

		info.m_clip = userClip;
		AudioClip clip;

		// A built-in clip found by name takes priority over userClip. An empty or unknown name
		// keeps userClip.
		if ((clipName != string.Empty) && m_BuiltinAudioClips.TryGetValue(clipName, out clip))
		{
			info.m_clip = clip;
		}

		info.m_volume = settings.volume;
		info.m_pitch = settings.pitch;
		info.m_fadeLength = settings.fadeLength;
		info.m_loop = settings.loop;
		info.m_is3D = settings.is3D;
		info.m_randomTime = settings.randomTime;
		// Each call makes a new GameObject to carry the SoundEffect, and the returned component is
		// the only reference handed back.
		GameObject gameObject = new GameObject();
		SoundEffect se = gameObject.AddComponent<SoundEffect>();
		se.m_audioInfo = info;
		se.m_range = settings.range;
		se.InitializeEffect();
		return se;
	}
}
