using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

// The schedule of an event held at a building: it is prepared before its start frame, runs
// until its expire frame, is cleared up (disorganizing) and then expires. The base moves the
// event along by frame; the subclasses add what happens in each phase.
public class EventAI : PrefabAI
{
	[NonSerialized]
	public EventInfo m_info;

	// Phase lengths in game hours.
	public float m_prepareDuration = 24f;

	public float m_eventDuration = 4f;

	public float m_disorganizeDuration = 2f;

	protected uint PrepareFrames
	{
		get { return (uint)Mathf.RoundToInt(m_prepareDuration * SimulationManager.DAYTIME_HOUR_TO_FRAME); }
	}

	public virtual void CreateEvent(ushort eventID, ref EventData data)
	{
		if (data.m_expireFrame == 0)
		{
			data.m_expireFrame = CalculateExpireFrame(data.m_startFrame);
		}
	}

	public virtual void ReleaseEvent(ushort eventID, ref EventData data)
	{
	}

	// The first start frame after the previous event, or after now.
	public virtual uint CalculateStartFrame(uint prevExpireFrame, bool checkCurrentFrame)
	{
		uint from = checkCurrentFrame ? Singleton<SimulationManager>.instance.m_currentFrameIndex : prevExpireFrame;
		return from + PrepareFrames;
	}

	protected uint CalculateExpireFrame(uint startFrame)
	{
		return startFrame + (uint)Mathf.RoundToInt(m_eventDuration * SimulationManager.DAYTIME_HOUR_TO_FRAME);
	}

	public virtual void SimulationStep(ushort eventID, ref EventData data)
	{
		EventData.Flags flags = data.m_flags;
		if ((flags & (EventData.Flags.Cancelled | EventData.Flags.Expired)) != EventData.Flags.None)
		{
			return;
		}
		uint now = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		if ((flags & (EventData.Flags.Preparing | EventData.Flags.Ready | EventData.Flags.Active | EventData.Flags.Disorganizing | EventData.Flags.Completed)) == EventData.Flags.None)
		{
			if (now + PrepareFrames >= data.m_startFrame)
			{
				BeginPreparing(eventID, ref data);
			}
		}
		else if ((flags & (EventData.Flags.Preparing | EventData.Flags.Ready)) != EventData.Flags.None)
		{
			if (now >= data.m_startFrame)
			{
				BeginEvent(eventID, ref data);
			}
		}
		else if ((flags & EventData.Flags.Active) != EventData.Flags.None)
		{
			if (now >= data.m_expireFrame)
			{
				EndEvent(eventID, ref data);
			}
		}
		else if ((flags & EventData.Flags.Disorganizing) != EventData.Flags.None)
		{
			if (now >= data.m_expireFrame + (uint)Mathf.RoundToInt(m_disorganizeDuration * SimulationManager.DAYTIME_HOUR_TO_FRAME))
			{
				EndDisorganizing(eventID, ref data);
			}
		}
		else if ((flags & EventData.Flags.Completed) != EventData.Flags.None)
		{
			Expire(eventID, ref data);
		}
	}

	// Moves the event straight to its next phase (a developer tool).
	public void SkipState_OnlyForDebugging(ushort eventID, ref EventData data)
	{
		uint now = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		EventData.Flags flags = data.m_flags;
		if ((flags & (EventData.Flags.Preparing | EventData.Flags.Ready | EventData.Flags.Active | EventData.Flags.Disorganizing | EventData.Flags.Completed)) == EventData.Flags.None)
		{
			data.m_startFrame = now + PrepareFrames;
			data.m_expireFrame = CalculateExpireFrame(data.m_startFrame);
		}
		else if ((flags & (EventData.Flags.Preparing | EventData.Flags.Ready)) != EventData.Flags.None)
		{
			data.m_startFrame = now;
			data.m_expireFrame = CalculateExpireFrame(now);
		}
		else if ((flags & EventData.Flags.Active) != EventData.Flags.None)
		{
			data.m_expireFrame = now;
		}
		SimulationStep(eventID, ref data);
	}

	protected virtual void BeginPreparing(ushort eventID, ref EventData data)
	{
		data.m_flags |= EventData.Flags.Preparing;
	}

	protected virtual void BeginEvent(ushort eventID, ref EventData data)
	{
		data.m_flags = (data.m_flags & ~(EventData.Flags.Preparing | EventData.Flags.Ready)) | EventData.Flags.Active;
	}

	protected virtual void EndEvent(ushort eventID, ref EventData data)
	{
		data.m_flags = (data.m_flags & ~EventData.Flags.Active) | EventData.Flags.Completed | EventData.Flags.Disorganizing;
		if ((data.m_flags & EventData.Flags.Failure) == EventData.Flags.None)
		{
			data.m_flags |= EventData.Flags.Success;
		}
	}

	protected virtual void EndDisorganizing(ushort eventID, ref EventData data)
	{
		data.m_flags &= ~EventData.Flags.Disorganizing;
	}

	protected virtual void Expire(ushort eventID, ref EventData data)
	{
		data.m_flags |= EventData.Flags.Expired;
	}

	protected virtual void Cancel(ushort eventID, ref EventData data)
	{
		data.m_flags = (data.m_flags & ~(EventData.Flags.Preparing | EventData.Flags.Ready | EventData.Flags.Active | EventData.Flags.Disorganizing)) | EventData.Flags.Cancelled;
		Expire(eventID, ref data);
	}

	// The building of the event stopped working: the event cannot go on.
	public virtual void BuildingDeactivated(ushort eventID, ref EventData data)
	{
		if ((data.m_flags & (EventData.Flags.Completed | EventData.Flags.Cancelled | EventData.Flags.Expired)) == EventData.Flags.None)
		{
			Cancel(eventID, ref data);
		}
	}

	protected virtual string GetEventName(ushort eventID, ref EventData data)
	{
		return m_info.GetLocalizedTitle();
	}

	public virtual string GetDefaultName(ushort eventID, ref EventData data)
	{
		return null;
	}

	public virtual string GetDebugString(ushort eventID, ref EventData data)
	{
		return StringUtils.SafeFormat("{0}\nFlags: {1}\nStart: {2}\nExpire: {3}", GetEventName(eventID, ref data), data.m_flags, data.m_startFrame, data.m_expireFrame);
	}

	// Higher numbers win when several events want the same building; the base prefers a
	// building with room to spare.
	public virtual int GetEventPriority(int freeSpace, int maxSpace)
	{
		return freeSpace * 7 / Mathf.Max(1, maxSpace);
	}

	// The citizens with a ticket: those already at the building, those on the way, and the
	// building's visitor capacity.
	public void CountVisitors(ushort eventID, ref EventData data, out int arrived, out int total, out int capacity)
	{
		arrived = 0;
		total = 0;
		capacity = 0;
		if (data.m_building == 0)
		{
			return;
		}
		Building[] buildings = Singleton<BuildingManager>.instance.m_buildings.m_buffer;
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		uint unit = buildings[data.m_building].m_citizenUnits;
		int guard = 0;
		while (unit != 0)
		{
			if ((citizenManager.m_units.m_buffer[unit].m_flags & CitizenUnit.Flags.Visit) != CitizenUnit.Flags.None)
			{
				capacity += 5;
				for (int i = 0; i < 5; i++)
				{
					uint citizen = citizenManager.m_units.m_buffer[unit].GetCitizen(i);
					if (citizen == 0)
					{
						continue;
					}
					total++;
					if (citizenManager.m_citizens.m_buffer[citizen].GetBuildingByLocation() == data.m_building)
					{
						arrived++;
					}
				}
			}
			unit = citizenManager.m_units.m_buffer[unit].m_nextUnit;
			if (++guard > 524288)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	// How the building looks and sounds while the event is on.
	public virtual void GetAnimationState(ushort eventID, ref EventData data, ref float active, ref int state, ref bool playActiveState, ref Color color1, ref Color color2)
	{
		if ((data.m_flags & EventData.Flags.Active) != EventData.Flags.None)
		{
			active = 1f;
			playActiveState = true;
		}
	}

	public virtual bool GetAudioState(ushort eventID, ref EventData data, ref float pitch, ref float volume, ref AudioInfo sound)
	{
		return (data.m_flags & EventData.Flags.Active) != EventData.Flags.None;
	}

	public virtual Color32 GetBuildingColor(ushort eventID, ref EventData data)
	{
		return data.m_color;
	}

	public virtual void SetColor(ushort eventID, ref EventData data, Color32 newColor)
	{
		data.m_color = newColor;
	}

	public virtual int GetCrimeAccumulation(ushort eventID, ref EventData data, int accumulation)
	{
		return accumulation;
	}

	// How citizens hang around the building during the event; the position and direction of
	// their spot may be changed.
	public virtual CitizenInstance.Flags GetHangAroundFlags(ushort eventID, ref EventData data, ushort buildingID, ref Vector3 position, ref Vector2 direction)
	{
		return CitizenInstance.Flags.HangAround;
	}

	// A delivery for the event's building; true when the event took it.
	public virtual bool ModifyMaterialBuffer(ushort eventID, ref EventData data, ushort buildingID, TransferManager.TransferReason material, ref int amountDelta)
	{
		return false;
	}

	public virtual void ModifyEntertainment(ushort eventID, ref EventData data, ref int accumulation, ref float range, ref int attractiveness)
	{
	}

	public virtual void ModifyNoise(ushort eventID, ref EventData data, ref int accumulation, ref float range)
	{
	}
}
