// Stand-in for the Unity engine: Time, advanced once per frame by the real time elapsed (capped, scaled).
using System;
using System.Diagnostics;

namespace UnityEngine
{
	public static class Time
	{
		private static readonly Stopwatch s_clock = Stopwatch.StartNew();
		private static readonly double s_startOffset = StartOffset();
		private static double s_lastFrameReal = -1.0;
		private static float s_time;
		private static float s_deltaTime;
		private static float s_unscaledTime;
		private static float s_unscaledDeltaTime;
		private static float s_fixedTime;
		private static bool s_inFixedStep;

		public static float timeScale { get; set; } = 1f;
		public static float fixedDeltaTime { get; set; } = 0.02f;
		/// <summary>
		/// Unity exposes this as the settable Time.maximumDeltaTime, with the same default of a
		/// third of a second; in this stub it is a fixed constant that scripts cannot change.
		/// </summary>
		private const float maximumDeltaTime = 1f / 3f;
		public static int frameCount { get; private set; }

		public static float time { get { return s_inFixedStep ? s_fixedTime : s_time; } }
		public static float deltaTime { get { return s_inFixedStep ? fixedDeltaTime : s_deltaTime; } }
		public static float unscaledTime { get { return s_unscaledTime; } }
		public static float unscaledDeltaTime { get { return s_unscaledDeltaTime; } }
		public static float realtimeSinceStartup { get { return (float)(s_startOffset + s_clock.Elapsed.TotalSeconds); } }

		// Seconds between the process start and the first use of the clock.
		private static double StartOffset()
		{
			try
			{
				return Math.Max(0.0, (DateTime.Now - Process.GetCurrentProcess().StartTime).TotalSeconds);
			}
			catch (Exception)
			{
				return 0.0;
			}
		}

		internal static void BeginFrame()
		{
			double now = s_clock.Elapsed.TotalSeconds;
			double elapsed = s_lastFrameReal < 0.0 ? fixedDeltaTime : now - s_lastFrameReal;
			s_lastFrameReal = now;
			s_unscaledDeltaTime = (float)Math.Min(elapsed, maximumDeltaTime);
			s_deltaTime = s_unscaledDeltaTime * timeScale;
			s_unscaledTime += s_unscaledDeltaTime;
			s_time += s_deltaTime;
			frameCount++;
		}

		// The fixed steps this frame catches up on.
		internal static int FixedSteps()
		{
			if (fixedDeltaTime <= 0f)
				return 0;
			int n = 0;
			float t = s_fixedTime;
			while (t + fixedDeltaTime <= s_time)
			{
				t += fixedDeltaTime;
				n++;
			}
			return n;
		}

		internal static void BeginFixedStep()
		{
			s_fixedTime += fixedDeltaTime;
			s_inFixedStep = true;
		}

		internal static void EndFixedStep()
		{
			s_inFixedStep = false;
		}
	}
}
