using System;
using UnityEngine;

// One slot of AudioManager.m_radioChannels: a radio channel in use and what it plays now.
public struct RadioChannelData
{
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1
	}

	public Flags m_flags;
	public ushort m_infoIndex;
	public ushort m_currentContent;

	public RadioChannelInfo Info
	{
		get
		{
			return PrefabCollection<RadioChannelInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}
}
