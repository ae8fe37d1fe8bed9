/*
 * Events live in one list whose slot 0 is a blank placeholder, so index 0 can mean no event. A
 * slot whose flags are None counts as free. CreateEvent reuses the first free slot or appends one.
 * ReleaseEvent clears a slot and trims free slots off the end. Custom names are kept by
 * InstanceManager under an InstanceID carrying the event index. Each simulation step hands every
 * created event to its prefab's EventAI. Data saves the list in three passes (flags, prefab
 * indices, then fields of used slots) and binds prefabs after loading.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the events held at buildings (concerts, matches, launches): their list (slot 0 reserved),
// their names, the schedule of the events a building will hold next, and each event's step.
public class EventManager : SimulationManagerBase<EventManager, EventProperties>, ISimulationManager
{
	/// <summary>
	/// The cap counts slot 0, so at most 255 events can be held at once.
	/// </summary>
	public const int MAX_EVENT_COUNT = 256;

	[Flags]
	public enum EventType
	{
		None = 0,
		Concert = 1,
		Football = 2,
		RocketLaunch = 4,
		VarsitySports = 8,
		All = -1
	}

	[Flags]
	public enum EventGroup
	{
		None = 0,
		Entertainment = 1,
		Sports = 2,
		Science = 4,
		All = -1
	}

	public struct FutureEvent
	{
		public EventInfo m_info;
		public uint m_startFrame;
		public DateTime m_startTime;
	}

	[NonSerialized]
	public FastList<EventData> m_events;
	[NonSerialized]
	public int m_eventCount;

	protected override void Awake()
	{
		base.Awake();
		m_events = new FastList<EventData>();
		// One extra slot over the cap means appending up to the limit never needs to grow the
		// buffer.
		m_events.EnsureCapacity(MAX_EVENT_COUNT + 1);
		m_events.Add(default(EventData));
	}

	public bool CreateEvent(out ushort eventIndex, ushort building, EventInfo info)
	{
		eventIndex = 0;
		if (info == null)
		{
			return false;
		}
		// The first free slot is reused before the list is grown.
		for (int i = 1; i < m_events.m_size; i++)
		{
			if (m_events.m_buffer[i].m_flags == EventData.Flags.None)
			{
				eventIndex = (ushort)i;
				break;
			}
		}
		if (eventIndex == 0)
		{
			// With m_size already 256 the request is refused, and eventIndex stays 0.
			if (m_events.m_size >= MAX_EVENT_COUNT)
			{
				return false;
			}
			eventIndex = (ushort)m_events.m_size;
			m_events.Add(default(EventData));
		}
		EventData data = default(EventData);
		data.m_flags = EventData.Flags.Created;
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.m_building = building;
		// The start is measured from the current frame (checkCurrentFrame true), so in the base AI
		// it lands PrepareFrames after now.
		data.m_startFrame = info.m_eventAI.CalculateStartFrame(Singleton<SimulationManager>.instance.m_currentFrameIndex, true);
		m_events.m_buffer[eventIndex] = data;
		// The slot is filled before the AI runs, so the AI edits the stored entry by ref; the base
		// AI sets the expire frame here when it is still 0.
		info.m_eventAI.CreateEvent(eventIndex, ref m_events.m_buffer[eventIndex]);
		m_eventCount++;
		return true;
	}

	public void ReleaseEvent(ushort eventIndex)
	{
		// Index 0, out-of-range and already free slots are ignored, so releasing twice does not
		// decrement m_eventCount twice.
		if (eventIndex == 0 || eventIndex >= m_events.m_size || m_events.m_buffer[eventIndex].m_flags == EventData.Flags.None)
		{
			return;
		}
		EventInfo info = m_events.m_buffer[eventIndex].Info;
		if (info != null)
		{
			info.m_eventAI.ReleaseEvent(eventIndex, ref m_events.m_buffer[eventIndex]);
		}
		InstanceID id = default(InstanceID);
		id.Event = eventIndex;
		// Releasing the instance drops any custom name bound to this event index.
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		m_events.m_buffer[eventIndex] = default(EventData);
		m_eventCount--;
		// For example, with size 5, releasing slot 4 while slot 3 is free shrinks size to 3. Slot
		// 0 is never trimmed.
		while (m_events.m_size > 1 && m_events.m_buffer[m_events.m_size - 1].m_flags == EventData.Flags.None)
		{
			m_events.m_size--;
		}
	}

	public void ClearAll()
	{
		// ReleaseEvent trims the tail itself; the size and count are reset afterwards anyway.
		for (int i = m_events.m_size - 1; i >= 1; i--)
		{
			ReleaseEvent((ushort)i);
		}
		m_events.m_size = 1;
		m_eventCount = 0;
	}

	public string GetEventName(ushort eventIndex)
	{
		if (eventIndex == 0 || eventIndex >= m_events.m_size)
		{
			return null;
		}
		InstanceID id = default(InstanceID);
		id.Event = eventIndex;
		// A custom name wins; otherwise the AI supplies a default, which is null in the base AI.
		string name = Singleton<InstanceManager>.instance.GetName(id);
		if (name != null)
		{
			return name;
		}
		EventInfo info = m_events.m_buffer[eventIndex].Info;
		return (info != null) ? info.m_eventAI.GetDefaultName(eventIndex, ref m_events.m_buffer[eventIndex]) : null;
	}

	/// <summary>
	/// As an iterator, nothing is renamed until the caller advances the enumerator.
	/// </summary>
	public IEnumerator<bool> SetEventName(ushort eventIndex, string name)
	{
		bool result = false;
		if (eventIndex != 0 && eventIndex < m_events.m_size && m_events.m_buffer[eventIndex].m_flags != EventData.Flags.None)
		{
			InstanceID id = default(InstanceID);
			id.Event = eventIndex;
			// An empty name is stored as null, which clears the custom name.
			Singleton<InstanceManager>.instance.SetName(id, string.IsNullOrEmpty(name) ? null : name);
			result = true;
		}
		yield return result;
	}

	// The colour the people at the event wear; a building with no event gives white.
	public Color32 GetEventCitizenColor(ushort eventIndex, uint citizen)
	{
		if (eventIndex == 0 || eventIndex >= m_events.m_size || m_events.m_buffer[eventIndex].m_flags == EventData.Flags.None)
		{
			return new Color32(255, 255, 255, 255);
		}
		return m_events.m_buffer[eventIndex].m_color;
	}

	// Fills the events the building holds after its current one: those already planned, then as
	// many more as asked for, each starting when its AI says after the one before it.
	public int GetFutureEvents(ushort building, FutureEvent[] events, int count)
	{
		int found = 0;
		ushort current = Singleton<BuildingManager>.instance.m_buildings.m_buffer[building].m_eventIndex;
		if (current == 0 || current >= m_events.m_size || m_events.m_buffer[current].m_flags == EventData.Flags.None)
		{
			return 0;
		}
		EventInfo info = m_events.m_buffer[current].Info;
		uint startFrame = m_events.m_buffer[current].m_startFrame;
		uint expireFrame = m_events.m_buffer[current].m_expireFrame;
		ushort next = m_events.m_buffer[current].m_nextBuildingEvent;
		int guard = 0;
		// The guard stops the walk after 256 links, so a looped chain cannot hang it.
		while (next != 0 && found < count && guard++ < MAX_EVENT_COUNT)
		{
			info = m_events.m_buffer[next].Info;
			startFrame = m_events.m_buffer[next].m_startFrame;
			expireFrame = m_events.m_buffer[next].m_expireFrame;
			events[found].m_info = info;
			events[found].m_startFrame = startFrame;
			events[found].m_startTime = Singleton<SimulationManager>.instance.FrameToTime(startFrame);
			found++;
			next = m_events.m_buffer[next].m_nextBuildingEvent;
		}
		// The last known event's length is reused for every extrapolated one; if its expire frame
		// is not after its start, the length is 0.
		uint duration = (expireFrame > startFrame) ? (expireFrame - startFrame) : 0u;
		// This repeats the last event's prefab. If the previous expire is 1000, PrepareFrames is
		// 200 and the length is 50, the next starts are 1200 and 1450. When nothing is planned,
		// the first repeat follows the current event.
		while (info != null && found < count)
		{
			startFrame = info.m_eventAI.CalculateStartFrame(expireFrame, false);
			expireFrame = startFrame + duration;
			events[found].m_info = info;
			events[found].m_startFrame = startFrame;
			events[found].m_startTime = Singleton<SimulationManager>.instance.FrameToTime(startFrame);
			found++;
		}
		return found;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// Substeps 0 and 1000 advance no event.
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		for (int i = 1; i < m_events.m_size; i++)
		{
			// Only slots flagged Created are stepped, so free slots and slot 0 are skipped.
			if ((m_events.m_buffer[i].m_flags & EventData.Flags.Created) != 0)
			{
				EventInfo info = m_events.m_buffer[i].Info;
				if (info != null)
				{
					info.m_eventAI.SimulationStep((ushort)i, ref m_events.m_buffer[i]);
				}
			}
		}
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "EventManager");
			EventManager instance = Singleton<EventManager>.instance;
			EventData[] events = instance.m_events.m_buffer;
			int size = instance.m_events.m_size;
			// The slot count fits a UInt16 because it never exceeds 256.
			s.WriteUInt16((uint)size);
			for (int i = 1; i < size; i++)
			{
				// Flags are written for every slot, including free ones, so the reader knows which
				// slots carry the later data.
				s.WriteInt32((int)events[i].m_flags);
			}
			// EndSerialize runs even if serializing a prefab index throws.
			try
			{
				PrefabCollection<EventInfo>.BeginSerialize(s);
				for (int i = 1; i < size; i++)
				{
					if (events[i].m_flags != EventData.Flags.None)
					{
						PrefabCollection<EventInfo>.Serialize(events[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<EventInfo>.EndSerialize(s);
			}
			for (int i = 1; i < size; i++)
			{
				if (events[i].m_flags == EventData.Flags.None)
				{
					continue;
				}
				// Only used slots are written here. Alpha is not stored and is restored as 255.
				s.WriteUInt16(events[i].m_building);
				s.WriteUInt16(events[i].m_nextBuildingEvent);
				s.WriteUInt32(events[i].m_startFrame);
				s.WriteUInt32(events[i].m_expireFrame);
				s.WriteUInt8(events[i].m_color.r);
				s.WriteUInt8(events[i].m_color.g);
				s.WriteUInt8(events[i].m_color.b);
				s.WriteUInt16(events[i].m_successCount);
				s.WriteUInt16(events[i].m_failureCount);
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "EventManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "EventManager");
			EventManager instance = Singleton<EventManager>.instance;
			// At least one slot is kept, so slot 0 exists even if a count of 0 is read.
			int size = Mathf.Max(1, (int)s.ReadUInt16());
			instance.m_events.Clear();
			instance.m_events.EnsureCapacity(Mathf.Max(size, MAX_EVENT_COUNT) + 1);
			for (int i = 0; i < size; i++)
			{
				instance.m_events.Add(default(EventData));
			}
			EventData[] events = instance.m_events.m_buffer;
			// The count is rebuilt from the loaded flags, not read from the stream.
			instance.m_eventCount = 0;
			for (int i = 1; i < size; i++)
			{
				events[i].m_flags = (EventData.Flags)s.ReadInt32();
				if (events[i].m_flags != EventData.Flags.None)
				{
					instance.m_eventCount++;
				}
			}
			PrefabCollection<EventInfo>.BeginDeserialize(s);
			for (int i = 1; i < size; i++)
			{
				if (events[i].m_flags != EventData.Flags.None)
				{
					events[i].m_infoIndex = (ushort)PrefabCollection<EventInfo>.Deserialize(true);
				}
			}
			PrefabCollection<EventInfo>.EndDeserialize(s);
			for (int i = 1; i < size; i++)
			{
				if (events[i].m_flags == EventData.Flags.None)
				{
					continue;
				}
				events[i].m_building = (ushort)s.ReadUInt16();
				events[i].m_nextBuildingEvent = (ushort)s.ReadUInt16();
				events[i].m_startFrame = s.ReadUInt32();
				events[i].m_expireFrame = s.ReadUInt32();
				byte r = (byte)s.ReadUInt8();
				byte g = (byte)s.ReadUInt8();
				byte b = (byte)s.ReadUInt8();
				events[i].m_color = new Color32(r, g, b, 255);
				events[i].m_successCount = (ushort)s.ReadUInt16();
				events[i].m_failureCount = (ushort)s.ReadUInt16();
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "EventManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "EventManager");
			// Prefab indices read in Deserialize are bound only after essential scenes have
			// finished loading.
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			PrefabCollection<EventInfo>.BindPrefabs();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "EventManager");
		}
	}
}
