// Replacement for the framework library: ValueAnimator, AnimatedFloat and EasingType (named animations advanced by the frame loop).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ColossalFramework
{
	public enum EasingType
	{
		Linear,
		QuadEaseIn,
		QuadEaseOut,
		QuadEaseInOut,
		CubicEaseIn,
		CubicEaseOut,
		CubicEaseInOut,
		QuartEaseIn,
		QuartEaseOut,
		QuartEaseInOut,
		SineEaseIn,
		SineEaseOut,
		SineEaseInOut,
		BackEaseOut,
		QuadraticEaseInOut = QuadEaseInOut,
		QuarticEaseOut = QuartEaseOut,
		QuarticEaseInOut = QuartEaseInOut,
		SinusoidalOut = SineEaseOut,
		BackOut = BackEaseOut
	}

	// A float going from start to end over time seconds along an easing curve.
	public class AnimatedFloat
	{
		private readonly float m_Start;

		private readonly float m_End;

		private readonly float m_Time;

		private readonly EasingType m_Easing;

		private float m_Elapsed;

		public AnimatedFloat(float start, float end, float time, EasingType? easing = null)
		{
			m_Start = start;
			m_End = end;
			m_Time = time;
			m_Easing = easing ?? EasingType.Linear;
		}

		public float value
		{
			get
			{
				float t = (m_Time > 0f) ? Mathf.Clamp01(m_Elapsed / m_Time) : 1f;
				return m_Start + (m_End - m_Start) * Ease(m_Easing, t);
			}
		}

		public bool isDone => m_Elapsed >= m_Time;

		internal bool SameAs(AnimatedFloat other)
		{
			return m_Start == other.m_Start && m_End == other.m_End && m_Time == other.m_Time && m_Easing == other.m_Easing;
		}

		public void Advance(float deltaTime)
		{
			m_Elapsed += deltaTime;
		}

		public static float Ease(EasingType easing, float t)
		{
			switch (easing)
			{
			case EasingType.QuadEaseIn:
				return t * t;
			case EasingType.QuadEaseOut:
				return t * (2f - t);
			case EasingType.QuadEaseInOut:
				return (t < 0.5f) ? (2f * t * t) : (1f - 2f * (1f - t) * (1f - t));
			case EasingType.CubicEaseIn:
				return t * t * t;
			case EasingType.CubicEaseOut:
				return 1f - (1f - t) * (1f - t) * (1f - t);
			case EasingType.CubicEaseInOut:
				return (t < 0.5f) ? (4f * t * t * t) : (1f - 4f * (1f - t) * (1f - t) * (1f - t));
			case EasingType.QuartEaseIn:
				return t * t * t * t;
			case EasingType.QuartEaseOut:
				return 1f - (1f - t) * (1f - t) * (1f - t) * (1f - t);
			case EasingType.QuartEaseInOut:
				return (t < 0.5f) ? (8f * t * t * t * t) : (1f - 8f * (1f - t) * (1f - t) * (1f - t) * (1f - t));
			case EasingType.SineEaseIn:
				return 1f - Mathf.Cos(t * Mathf.PI * 0.5f);
			case EasingType.SineEaseOut:
				return Mathf.Sin(t * Mathf.PI * 0.5f);
			case EasingType.SineEaseInOut:
				return 0.5f * (1f - Mathf.Cos(t * Mathf.PI));
			case EasingType.BackEaseOut:
			{
				const float s = 1.70158f;
				float u = t - 1f;
				return u * u * ((s + 1f) * u + s) + 1f;
			}
			default:
				return t;
			}
		}
	}

	// Named animations: starting one under a name replaces the one running under it. Each frame the value is
	// advanced and handed to the setter; at the end the setter gets the end value and then the completion runs.
	public static class ValueAnimator
	{
		private class Entry
		{
			public Action<float> setter;

			public AnimatedFloat value;

			public Action onComplete;
		}

		private class Runner : MonoBehaviour
		{
			private void Update()
			{
				Step(Time.deltaTime);
			}
		}

		private static readonly Dictionary<string, Entry> sRunning = new Dictionary<string, Entry>();

		private static Runner sRunner;

		public static void Animate(string name, Action<float> setter, AnimatedFloat value)
		{
			Animate(name, setter, value, null);
		}

		// Asked again with the same values while it runs (a caller repeating its request each frame), the animation goes
		// on where it is; other values take its place.
		public static void Animate(string name, Action<float> setter, AnimatedFloat value, Action onComplete)
		{
			EnsureRunner();
			if (sRunning.TryGetValue(name, out Entry running) && running.value.SameAs(value))
			{
				running.setter = setter;
				running.onComplete = onComplete;
				return;
			}
			sRunning[name] = new Entry
			{
				setter = setter,
				value = value,
				onComplete = onComplete
			};
			setter(value.value);
		}

		private static int sUnnamed;

		// An animation under a name of its own.
		public static void Animate(Action<float> setter, AnimatedFloat value)
		{
			Animate(setter, value, null);
		}

		public static void Animate(Action<float> setter, AnimatedFloat value, Action onComplete)
		{
			Animate("ValueAnimator#" + (++sUnnamed), setter, value, onComplete);
		}

		public static bool IsAnimating(string name)
		{
			return sRunning.ContainsKey(name);
		}

		public static void Cancel(string name)
		{
			sRunning.Remove(name);
		}

		private static void EnsureRunner()
		{
			if (sRunner == null)
			{
				GameObject gameObject = new GameObject("ValueAnimator");
				UnityEngine.Object.DontDestroyOnLoad(gameObject);
				sRunner = gameObject.AddComponent<Runner>();
			}
		}

		private static void Step(float deltaTime)
		{
			if (sRunning.Count == 0)
			{
				return;
			}
			foreach (KeyValuePair<string, Entry> kv in new List<KeyValuePair<string, Entry>>(sRunning))
			{
				Entry entry = kv.Value;
				if (!sRunning.TryGetValue(kv.Key, out Entry current) || current != entry)
				{
					continue;
				}
				entry.value.Advance(deltaTime);
				entry.setter(entry.value.value);
				if (entry.value.isDone)
				{
					if (sRunning.TryGetValue(kv.Key, out current) && current == entry)
					{
						sRunning.Remove(kv.Key);
					}
					entry.onComplete?.Invoke();
				}
			}
		}
	}
}
