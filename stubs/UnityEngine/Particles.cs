// Stand-in for the Unity engine: ParticleSystem. Nothing is simulated or drawn; it holds its settings, its
// play state and the count of emitted particles still alive (each lives its start lifetime).
using System.Collections.Generic;

namespace UnityEngine
{
	public enum ParticleSystemRenderMode
	{
		Billboard = 0,
		Stretch = 1,
		HorizontalBillboard = 2,
		VerticalBillboard = 3,
		Mesh = 4,
		None = 5
	}

	public enum ParticleSystemRenderSpace
	{
		View = 0,
		World = 1,
		Local = 2,
		Facing = 3,
		Velocity = 4
	}

	public sealed class ParticleSystem : Component
	{
		public struct MinMaxCurve
		{
			public float constant { get; set; }

			public MinMaxCurve(float constant)
			{
				this.constant = constant;
			}

			public static implicit operator MinMaxCurve(float constant) { return new MinMaxCurve(constant); }
		}

		public struct MinMaxGradient
		{
			public Color color { get; set; }

			public MinMaxGradient(Color color)
			{
				this.color = color;
			}

			public static implicit operator MinMaxGradient(Color color) { return new MinMaxGradient(color); }
		}

		// The modules write through to their particle system, as in the engine.
		public struct MainModule
		{
			private readonly ParticleSystem m_system;

			internal MainModule(ParticleSystem system)
			{
				m_system = system;
			}

			public MinMaxCurve startSize { get { return m_system.m_startSize; } set { m_system.m_startSize = value; } }
			public MinMaxGradient startColor { get { return m_system.m_startColor; } set { m_system.m_startColor = value; } }
			public int maxParticles { get { return m_system.m_maxParticles; } set { m_system.m_maxParticles = value; } }
			public float simulationSpeed { get { return m_system.m_simulationSpeed; } set { m_system.m_simulationSpeed = value; } }
		}

		public struct EmissionModule
		{
			private readonly ParticleSystem m_system;

			internal EmissionModule(ParticleSystem system)
			{
				m_system = system;
			}

			public bool enabled { get { return m_system.m_emissionEnabled; } set { m_system.m_emissionEnabled = value; } }
			public MinMaxCurve rateOverTime { get { return m_system.m_rateOverTime; } set { m_system.m_rateOverTime = value; } }
		}

		public struct EmitParams
		{
			public Vector3 position { get; set; }
			public Vector3 velocity { get; set; }
			public float startSize { get; set; }
			public float startLifetime { get; set; }
			public Color32 startColor { get; set; }
		}

		private MinMaxCurve m_startSize = 1f;
		private MinMaxGradient m_startColor = Color.white;
		private int m_maxParticles = 1000;
		private float m_simulationSpeed = 1f;
		private bool m_emissionEnabled = true;
		private MinMaxCurve m_rateOverTime = 10f;
		private bool m_playing = true;
		private bool m_paused;
		private List<float> m_deathTimes = new List<float>();

		public MainModule main { get { return new MainModule(this); } }
		public EmissionModule emission { get { return new EmissionModule(this); } }
		public bool isPlaying { get { return m_playing && !m_paused; } }
		public bool isPaused { get { return m_paused; } }
		/// <summary>
		/// Only particles added by Emit are counted, and they expire by Time.time alone. Unlike
		/// Unity, playing with emission enabled adds none at rateOverTime, and pausing or a lower
		/// simulationSpeed does not stop them from aging.
		/// </summary>
		public int particleCount
		{
			get
			{
				float now = Time.time;
				m_deathTimes.RemoveAll(t => t <= now);
				return m_deathTimes.Count;
			}
		}

		public void Play() { Play(true); }
		public void Play(bool withChildren)
		{
			foreach (ParticleSystem ps in Systems(withChildren))
			{
				ps.m_playing = true;
				ps.m_paused = false;
			}
		}
		public void Stop() { Stop(true); }
		public void Stop(bool withChildren)
		{
			foreach (ParticleSystem ps in Systems(withChildren))
			{
				ps.m_playing = false;
				ps.m_paused = false;
			}
		}
		public void Pause() { Pause(true); }
		public void Pause(bool withChildren)
		{
			foreach (ParticleSystem ps in Systems(withChildren))
				ps.m_paused = true;
		}
		public void Clear() { Clear(true); }
		public void Clear(bool withChildren)
		{
			foreach (ParticleSystem ps in Systems(withChildren))
				ps.m_deathTimes.Clear();
		}

		/// <summary>
		/// An EmitParams whose startLifetime is left unset holds 0 here, so each particle's death
		/// time is now and particleCount drops it at once. Unity instead falls back to the system's
		/// own start lifetime for fields that are not set. Unity also uses position, velocity, size
		/// and color, which this stub ignores.
		/// </summary>
		public void Emit(EmitParams emitParams, int count)
		{
			int room = m_maxParticles - particleCount;
			for (int i = 0; i < count && i < room; i++)
				m_deathTimes.Add(Time.time + emitParams.startLifetime);
		}

		private ParticleSystem[] Systems(bool withChildren)
		{
			return withChildren ? GetComponentsInChildren<ParticleSystem>(true) : new[] { this };
		}

		internal override void CopyFrom(Component source, Engine.CloneMap map)
		{
			base.CopyFrom(source, map);
			m_deathTimes = new List<float>();
		}
	}

	public sealed class ParticleSystemRenderer : Renderer
	{
		public ParticleSystemRenderMode renderMode { get; set; }
		public ParticleSystemRenderSpace alignment { get; set; }
	}
}
