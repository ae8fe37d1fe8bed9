using System;
using ColossalFramework;
using UnityEngine;

// One event slot of EventManager.m_events: a concert, match or launch held at m_building between
// m_startFrame and m_expireFrame.
public struct EventData
{
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1,
		Preparing = 2,
		Ready = 4,
		Active = 8,
		Completed = 16,
		Cancelled = 32,
		Expired = 64,
		Disorganizing = 128,
		Loading = 256,
		Success = 512,
		Failure = 1024
	}

	public Flags m_flags;
	public uint m_startFrame;
	public uint m_expireFrame;
	// Money in cents.
	public int m_ticketMoney;
	public Color32 m_color;
	public ushort m_infoIndex;
	public ushort m_building;
	public ushort m_nextBuildingEvent;
	public ushort m_successCount;
	public ushort m_failureCount;
	public short m_popularityDelta;

	public EventInfo Info
	{
		get
		{
			return PrefabCollection<EventInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	public DateTime StartTime
	{
		get
		{
			return Singleton<SimulationManager>.instance.FrameToTime(m_startFrame);
		}
	}
}
