/*
 * Keeps a static map from tag strings to scene components, so tutorial code can look up a tag by
 * name through Find. A component is registered under its tag while it is enabled and whenever a
 * non-empty tag is assigned. It is removed on disable or when the tag is cleared. Subclasses
 * supply the position.
 */
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;

public abstract class MonoTutorialTag : MonoBehaviour, IUITag
{
	private static Dictionary<string, IUITag> m_TutorialTags = new Dictionary<string, IUITag>();

	public string m_Tag;

	public bool m_LocationLess;

	public virtual bool isDynamic { get { return false; } }

	public bool isValid { get { return true; } }

	public bool isRelative { get { return false; } }

	public bool locationLess { get { return m_LocationLess; } }

	public abstract Vector3 position { get; }

	public string tutorialTag
	{
		get
		{
			return m_Tag;
		}
		set
		{
			// A non-empty value adds or replaces the entry under that key; if the tag changes, the
			// entry under the previous key is left as it is.
			if (!string.IsNullOrEmpty(value))
			{
				m_TutorialTags[value] = this;
			}
			else if (!string.IsNullOrEmpty(m_Tag))
			{
				m_TutorialTags.Remove(m_Tag);
			}
			m_Tag = value;
		}
	}

	protected virtual void OnEnable()
	{
		if (!string.IsNullOrEmpty(m_Tag))
		{
			m_TutorialTags[m_Tag] = this;
		}
	}

	protected virtual void OnDisable()
	{
		if (!string.IsNullOrEmpty(m_Tag))
		{
			m_TutorialTags.Remove(m_Tag);
		}
	}

	public static IUITag Find(string tag)
	{
		IUITag value;
		// If two components share a tag, the one that registered last wins; an unknown tag logs a
		// warning and returns null.
		if (m_TutorialTags.TryGetValue(tag, out value))
		{
			return value;
		}
		CODebugBase<LogChannel>.Warn(LogChannel.Core, "Tutorial tag missing: " + tag);
		return null;
	}
}
