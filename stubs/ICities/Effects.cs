// Mod API stand-in: the game's effects a mod lists, plays and creates, and the settings it passes.
using UnityEngine;

namespace ICities
{
	public interface IEffects
	{
		IManagers managers { get; }

		string[] GetEffectList();

		string[] GetParticleList();

		string[] GetAudioList();

		object GetBuiltinEffect(string name);

		void PlayEffect(object effect, ref UserEffectParameters parameters);

		bool DispatchEffect(object effect, ref UserEffectParameters parameters);

		object CreateLightEffect(Light light, ref UserLightSettings settings);

		object CreateParticleEffect(string materialName, ParticleSystem particleSystem, ref UserParticleSettings settings);

		object CreateSoundEffect(string clipName, AudioClip userClip, ref UserAudioSettings settings);
	}

	public struct UserEffectParameters
	{
		public float positionX;

		public float positionY;

		public float positionZ;

		public float velocityX;

		public float velocityY;

		public float velocityZ;

		public float acceleration;

		public float magnitude;
	}

	public struct UserLightSettings
	{
		public float fadeStartDistance;

		public float fadeEndDistance;

		public float offMin;

		public float offMax;

		public float spotLeaking;

		public float renderDuration;
	}

	public struct UserParticleSettings
	{
		public float maxVisibilityDistance;

		public float minLifetime;

		public float maxLifetime;

		public float minStartSpeed;

		public float maxStartSpeed;

		public float minSpawnAngle;

		public float maxSpawnAngle;

		public float renderDuration;
	}

	public struct UserAudioSettings
	{
		public float volume;

		public float pitch;

		public float fadeLength;

		public bool loop;

		public bool is3D;

		public bool randomTime;

		public float range;
	}
}
