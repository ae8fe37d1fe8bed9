using System;
using UnityEngine;

// One slot of AudioManager.m_radioContents: a piece of radio content in use.
public struct RadioContentData
{
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1
	}

	public Flags m_flags;
	public ushort m_infoIndex;

	public RadioContentInfo Info
	{
		get
		{
			return PrefabCollection<RadioContentInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}
}
