/*
 * Describes a playable sound: a clip with volume, pitch, looping, 3D and fade settings, plus
 * weighted variations chosen by GetVariation.
 */
using System;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using UnityEngine;

public class AudioInfo : ScriptableObject
{
	[Serializable]
	public struct Variation
	{
		public AudioInfo m_sound;

		public int m_probability;
	}

	public AudioClip m_clip;

	public float m_volume = 1f;

	public float m_pitch = 1f;

	public bool m_loop;

	public bool m_is3D;

	public float m_fadeLength = 0.1f;

	public bool m_randomTime;

	public Variation[] m_variations;

	public AudioClip ObtainClip()
	{
		return this.m_clip;
	}

	public float GetLength()
	{
		return this.m_clip.length;
	}

	public void ReleaseClip()
	{
	}

	/// <summary>
	/// Subtracts each probability from a roll of r.Int32(100u) until the roll goes negative, then
	/// recurses into that variation; with weights 30 and 50, a roll of 60 picks the second and a
	/// roll of 90 keeps this asset.
	/// </summary>
	public AudioInfo GetVariation(ref ColossalFramework.Math.Randomizer r)
	{
		if (this.m_variations != null && this.m_variations.Length != 0)
		{
			int num = r.Int32(100u);
			for (int i = 0; i < this.m_variations.Length; i++)
			{
				num -= this.m_variations[i].m_probability;
				if (num < 0)
				{
					return this.m_variations[i].m_sound.GetVariation(ref r);
				}
			}
		}
		return this;
	}
}
