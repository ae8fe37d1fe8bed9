/*
 * Holds named groups of close, medium and far name lists and finds one by name.
 */
using System;
using UnityEngine;

public class CityNameGroups : ScriptableObject
{
  [Serializable]
	public class Environment
	{
		public string m_name;
		
		public string[] m_closeDistance;
		
		public string[] m_mediumDistance;
		
		public string[] m_farDistance;
	}

	public Environment[] m_environments;

	public Environment FindGroup(string name)
	{
		if (m_environments != null)
		{
			for (int i = 0; i < m_environments.Length; i++)
			{
				if (m_environments[i].m_name == name)
				{
					return m_environments[i];
				}
			}
			// No match falls back to the first group; null comes back only for a null or empty
			// array.
			if (m_environments.Length != 0)
			{
				return m_environments[0];
			}
		}
		return null;
	}
}
