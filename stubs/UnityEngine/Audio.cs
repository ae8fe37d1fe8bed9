// Stand-in for the Unity engine: audio. Nothing is heard; clips hold their length, sources their settings and
// whether they are still playing (by the clip's length and the time since Play).
namespace UnityEngine
{
	public enum AudioDataLoadState
	{
		Unloaded,
		Loading,
		Loaded,
		Failed
	}

	public enum AudioRolloffMode
	{
		Logarithmic,
		Linear,
		Custom
	}

	public sealed class AudioClip : Object
	{
		private int m_samples;
		private int m_channels;
		private int m_frequency;

		private AudioClip()
		{
		}

		/// <summary>
		/// The stream flag is ignored and no sample data is kept, only the counts the length is
		/// computed from.
		/// </summary>
		public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
		{
			return new AudioClip { name = name, m_samples = lengthSamples, m_channels = channels, m_frequency = frequency };
		}

		public float length { get { return m_frequency > 0 ? (float)m_samples / m_frequency : 0f; } }
		public int samples { get { return m_samples; } }
		public int channels { get { return m_channels; } }
		public int frequency { get { return m_frequency; } }
		/// <summary>
		/// Always Loaded, since a clip here holds no data to load; in Unity it may still be
		/// Unloaded or Loading.
		/// </summary>
		public AudioDataLoadState loadState { get { return AudioDataLoadState.Loaded; } }
	}

	public sealed class AudioListener : Behaviour
	{
		public static float volume { get; set; } = 1f;
	}

	public sealed class AudioSource : Behaviour
	{
		private bool m_playing;
		private float m_startTime;
		private float m_startOffset;

		public AudioClip clip { get; set; }
		public float volume { get; set; } = 1f;
		public float pitch { get; set; } = 1f;
		public bool loop { get; set; }
		public int priority { get; set; } = 128;
		public float dopplerLevel { get; set; } = 1f;
		public float spatialBlend { get; set; }
		public float minDistance { get; set; } = 1f;
		public float maxDistance { get; set; } = 500f;
		public AudioRolloffMode rolloffMode { get; set; }
		public float reverbZoneMix { get; set; } = 1f;
		public float time
		{
			get { return m_playing ? m_startOffset + (Time.unscaledTime - m_startTime) * pitch : m_startOffset; }
			set
			{
				m_startOffset = value;
				m_startTime = Time.unscaledTime;
			}
		}
		public bool isPlaying
		{
			get
			{
				if (!m_playing || clip == null)
					return false;
				if (!loop && time >= clip.length)
					m_playing = false;
				return m_playing;
			}
		}

		public void Play()
		{
			m_playing = true;
			m_startTime = Time.unscaledTime;
		}
		// A one-shot sound over what the source plays: nothing is heard.
		public void PlayOneShot(AudioClip clip, float volumeScale)
		{
		}
		public void Stop()
		{
			m_playing = false;
			m_startOffset = 0f;
		}
	}
}
