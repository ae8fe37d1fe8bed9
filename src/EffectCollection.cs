/*
 * Keeps one static name-to-effect dictionary that every EffectCollection shares. Awake adds this
 * collection's non-null effects, and a later effect with the same name replaces the earlier one.
 * OnDestroy removes a name only while it still maps to this collection's own effect, so destroying
 * a replaced collection leaves the newer entry in place.
 */
using System.Collections.Generic;
using UnityEngine;

// A set of effect prefabs placed in a scene; while it exists its effects can be found by name.
public class EffectCollection : MonoBehaviour
{
	public EffectInfo[] m_effects;

	private static Dictionary<string, EffectInfo> m_dict = new Dictionary<string, EffectInfo>();

	public static IEnumerable<EffectInfo> Effects
	{
		get
		{
			return m_dict.Values;
		}
	}

	public static EffectInfo FindEffect(string name)
	{
		EffectInfo effect;
		// The null check comes first because Dictionary.TryGetValue throws on a null key. A null
		// name therefore returns null.
		if (name != null && m_dict.TryGetValue(name, out effect))
		{
			return effect;
		}
		return null;
	}

	private void Awake()
	{
		if (m_effects == null)
		{
			return;
		}
		for (int i = 0; i < m_effects.Length; i++)
		{
			if (m_effects[i] != null)
			{
				m_dict[m_effects[i].name] = m_effects[i];
			}
		}
	}

	private void OnDestroy()
	{
		if (m_effects == null)
		{
			return;
		}
		for (int i = 0; i < m_effects.Length; i++)
		{
			EffectInfo effect;
			if (m_effects[i] != null && m_dict.TryGetValue(m_effects[i].name, out effect) && effect == m_effects[i])
			{
				m_dict.Remove(m_effects[i].name);
			}
		}
	}
}
