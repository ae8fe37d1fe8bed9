using System;

// Marks a building or vehicle flag that the asset editor lets the player set: the name it is
// shown with, and the prefab AIs (or their subclasses) whose assets may use it.
[AttributeUsage(AttributeTargets.Field, AllowMultiple = false)]
public class EditorUserFlagAttribute : Attribute
{
	private readonly Type[] m_allowedAIs;

	public string displayName { get; private set; }

	public EditorUserFlagAttribute(string displayName, params Type[] allowedAIs)
	{
		this.displayName = displayName;
		m_allowedAIs = allowedAIs ?? new Type[0];
	}

	public bool isAllowed(Type prefabAIType)
	{
		if (prefabAIType == null)
		{
			return false;
		}
		for (int i = 0; i < m_allowedAIs.Length; i++)
		{
			if (m_allowedAIs[i] != null && m_allowedAIs[i].IsAssignableFrom(prefabAIType))
			{
				return true;
			}
		}
		return false;
	}
}
