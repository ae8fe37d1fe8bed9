// Stand-in for the Unity engine: AnimationCurve (Hermite keyframes) and Gradient (colour and alpha keys).
using System;

namespace UnityEngine
{
	[Serializable]
	public struct Keyframe
	{
		public float time;
		public float value;
		public float inTangent;
		public float outTangent;

		public Keyframe(float time, float value)
		{
			this.time = time;
			this.value = value;
			inTangent = 0f;
			outTangent = 0f;
		}
		public Keyframe(float time, float value, float inTangent, float outTangent)
		{
			this.time = time;
			this.value = value;
			this.inTangent = inTangent;
			this.outTangent = outTangent;
		}
	}

	[Serializable]
	public class AnimationCurve
	{
		private Keyframe[] m_keys;

		public AnimationCurve(params Keyframe[] keys)
		{
			this.keys = keys;
		}
		public AnimationCurve()
		{
			m_keys = new Keyframe[0];
		}

		// A copy, as in the engine; keys are kept sorted by time.
		public Keyframe[] keys
		{
			get { return (Keyframe[])m_keys.Clone(); }
			set
			{
				m_keys = value != null ? (Keyframe[])value.Clone() : new Keyframe[0];
				Array.Sort(m_keys, (a, b) => a.time.CompareTo(b.time));
			}
		}
		public int length { get { return m_keys.Length; } }

		public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
		{
			float slope = timeEnd != timeStart ? (valueEnd - valueStart) / (timeEnd - timeStart) : 0f;
			return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, slope), new Keyframe(timeEnd, valueEnd, slope, 0f));
		}

		// Outside the keys the curve holds the end values (clamp).
		public float Evaluate(float time)
		{
			int n = m_keys.Length;
			if (n == 0)
				return 0f;
			if (time <= m_keys[0].time)
				return m_keys[0].value;
			if (time >= m_keys[n - 1].time)
				return m_keys[n - 1].value;
			int i = 1;
			while (m_keys[i].time < time)
				i++;
			Keyframe k0 = m_keys[i - 1];
			Keyframe k1 = m_keys[i];
			float dt = k1.time - k0.time;
			if (dt <= 0f)
				return k1.value;
			if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent))
				return k0.value;
			float s = (time - k0.time) / dt;
			float s2 = s * s;
			float s3 = s2 * s;
			float m0 = k0.outTangent * dt;
			float m1 = k1.inTangent * dt;
			return (2f * s3 - 3f * s2 + 1f) * k0.value + (s3 - 2f * s2 + s) * m0 + (-2f * s3 + 3f * s2) * k1.value + (s3 - s2) * m1;
		}
	}

	[Serializable]
	public struct GradientColorKey
	{
		public Color color;
		public float time;

		public GradientColorKey(Color col, float time)
		{
			color = col;
			this.time = time;
		}
	}

	[Serializable]
	public struct GradientAlphaKey
	{
		public float alpha;
		public float time;

		public GradientAlphaKey(float alpha, float time)
		{
			this.alpha = alpha;
			this.time = time;
		}
	}

	[Serializable]
	public class Gradient
	{
		private GradientColorKey[] m_colorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
		private GradientAlphaKey[] m_alphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

		// Copies, as in the engine; changes take effect through the setters or SetKeys.
		public GradientColorKey[] colorKeys
		{
			get { return (GradientColorKey[])m_colorKeys.Clone(); }
			set
			{
				m_colorKeys = (GradientColorKey[])value.Clone();
				Array.Sort(m_colorKeys, (a, b) => a.time.CompareTo(b.time));
			}
		}
		public GradientAlphaKey[] alphaKeys
		{
			get { return (GradientAlphaKey[])m_alphaKeys.Clone(); }
			set
			{
				m_alphaKeys = (GradientAlphaKey[])value.Clone();
				Array.Sort(m_alphaKeys, (a, b) => a.time.CompareTo(b.time));
			}
		}

		public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
		{
			this.colorKeys = colorKeys;
			this.alphaKeys = alphaKeys;
		}

		/// <summary>
		/// Evaluate always blends between neighbouring keys; Unity's Gradient also has a Fixed
		/// mode, which holds each key's colour up to the next key.
		/// </summary>
		public Color Evaluate(float time)
		{
			Color c = Color.white;
			int n = m_colorKeys.Length;
			if (n > 0)
			{
				if (time <= m_colorKeys[0].time)
					c = m_colorKeys[0].color;
				else if (time >= m_colorKeys[n - 1].time)
					c = m_colorKeys[n - 1].color;
				else
				{
					int i = 1;
					while (m_colorKeys[i].time < time)
						i++;
					GradientColorKey a = m_colorKeys[i - 1], b = m_colorKeys[i];
					float dt = b.time - a.time;
					c = dt > 0f ? Color.Lerp(a.color, b.color, (time - a.time) / dt) : b.color;
				}
			}
			float alpha = 1f;
			n = m_alphaKeys.Length;
			if (n > 0)
			{
				if (time <= m_alphaKeys[0].time)
					alpha = m_alphaKeys[0].alpha;
				else if (time >= m_alphaKeys[n - 1].time)
					alpha = m_alphaKeys[n - 1].alpha;
				else
				{
					int i = 1;
					while (m_alphaKeys[i].time < time)
						i++;
					GradientAlphaKey a = m_alphaKeys[i - 1], b = m_alphaKeys[i];
					float dt = b.time - a.time;
					alpha = dt > 0f ? Mathf.Lerp(a.alpha, b.alpha, (time - a.time) / dt) : b.alpha;
				}
			}
			c.a = alpha;
			return c;
		}
	}
}
