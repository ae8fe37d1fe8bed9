using System;

// Thrown when a prefab is set up wrongly; names the prefab.
public class PrefabException : Exception
{
	public PrefabInfo m_prefabInfo;

	public PrefabException(PrefabInfo prefabInfo, string message) : base(message)
	{
		m_prefabInfo = prefabInfo;
	}
}
