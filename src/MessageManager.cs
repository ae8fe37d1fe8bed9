/*
 * Builds citizen chirper messages from a MessageInfo, or from a park's message and key, with a
 * sender citizen, and passes every message through QueueMessage. Under a lock on m_recentMessages,
 * QueueMessage drops any message similar to one still held and evicts the oldest once 64 are held.
 * New messages are announced through m_newMessages, and deletions and data updates through
 * m_messagesUpdated. Both are sent through ThreadHelper.dispatcher after the lock is released. The
 * nested Data container saves and restores the list, which Awake creates, so every lock on it
 * needs Awake to have run first.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Threading;
using ICities;
using UnityEngine;

// Keeps the chirper's messages: creates them from message prefabs with a citizen as sender, drops
// repeats of a recent one, keeps the latest ones, and tells the chirper about new and removed
// messages on the main thread.
public class MessageManager : SimulationManagerBase<MessageManager, MessageProperties>, ISimulationManager
{
	/// <summary>
	/// With 64 messages held, adding a 65th removes index 0, the oldest.
	/// </summary>
	public const int MAX_RECENT_MESSAGES = 64;

	// A message made from a message prefab's text, with the prefab's parameter filled in.
	public class CitizenMessage : MessageBase
	{
		public uint m_senderID;
		public string m_messageID;
		public string m_keyID;
		public string m_parameter;

		public override uint GetSenderID()
		{
			return m_senderID;
		}

		public override string GetSenderName()
		{
			// The name is looked up on each call; Serialize stores only the id.
			return Singleton<CitizenManager>.instance.GetCitizenName(m_senderID);
		}

		public override string GetText()
		{
			// The text is resolved from Locale when read, not when created. With m_keyID null or
			// empty it is Locale.Get(m_messageID); with m_parameter "X" the pattern is then
			// formatted with "X".
			string pattern = string.IsNullOrEmpty(m_keyID) ? Locale.Get(m_messageID) : Locale.Get(m_messageID, m_keyID);
			return (m_parameter != null) ? StringUtils.SafeFormat(pattern, m_parameter) : pattern;
		}

		public override void Serialize(DataSerializer s)
		{
			// Deserialize reads these four values in this same order, so the two must change
			// together.
			s.WriteUInt32(m_senderID);
			s.WriteSharedString(m_messageID);
			s.WriteSharedString(m_keyID);
			s.WriteSharedString(m_parameter);
		}

		public override void Deserialize(DataSerializer s)
		{
			m_senderID = s.ReadUInt32();
			m_messageID = s.ReadSharedString();
			m_keyID = s.ReadSharedString();
			m_parameter = s.ReadSharedString();
		}
	}

	/// <summary>
	/// Both events are raised through the dispatcher, not on the calling thread.
	/// </summary>
	public event Action<IChirperMessage> m_newMessages;

	public event Action m_messagesUpdated;

	/// <summary>
	/// The list is saved through Data instead, and the list object doubles as the lock for every
	/// access.
	/// </summary>
	[NonSerialized]
	public FastList<MessageBase> m_recentMessages;

	protected override void Awake()
	{
		base.Awake();
		m_recentMessages = new FastList<MessageBase>();
	}

	// A random citizen living in the city, or 0 when none is found in 100 tries.
	public uint GetRandomResidentID()
	{
		CitizenManager citizens = Singleton<CitizenManager>.instance;
		ref Randomizer randomizer = ref Singleton<SimulationManager>.instance.m_randomizer;
		for (int i = 0; i < 100; i++)
		{
			uint citizen = randomizer.UInt32(1u, CitizenManager.MAX_CITIZEN_COUNT);
			// Only Created with Tourist clear passes: a tourist's flags mask to Created|Tourist,
			// which is not equal to Created.
			if ((citizens.m_citizens.m_buffer[citizen].m_flags & (Citizen.Flags.Created | Citizen.Flags.Tourist)) == Citizen.Flags.Created)
			{
				return citizen;
			}
		}
		return 0u;
	}

	// A random citizen of the building's units of that kind (homes, jobs, ...), or 0.
	public uint GetRandomResidentID(ushort building, CitizenUnit.Flags flags)
	{
		CitizenManager citizens = Singleton<CitizenManager>.instance;
		List<uint> found = new List<uint>();
		uint unit = Singleton<BuildingManager>.instance.m_buildings.m_buffer[building].m_citizenUnits;
		int guard = 0;
		// The guard caps the walk along the m_nextUnit chain at MAX_UNIT_COUNT steps, so a looping
		// chain still ends.
		while (unit != 0 && guard++ < CitizenManager.MAX_UNIT_COUNT)
		{
			if ((citizens.m_units.m_buffer[unit].m_flags & flags) != 0)
			{
				for (int i = 0; i < CitizenManager.CITIZENS_PER_UNIT; i++)
				{
					uint citizen = citizens.m_units.m_buffer[unit].GetCitizen(i);
					if (citizen != 0)
					{
						found.Add(citizen);
					}
				}
			}
			unit = citizens.m_units.m_buffer[unit].m_nextUnit;
		}
		if (found.Count == 0)
		{
			return 0u;
		}
		return found[Singleton<SimulationManager>.instance.m_randomizer.Int32((uint)found.Count)];
	}

	public bool TryCreateMessage(MessageInfo info, uint senderID)
	{
		return TryCreateMessage(info, senderID, null);
	}

	public bool TryCreateMessage(MessageInfo info, uint senderID, string parameter)
	{
		// A sender of 0 is what GetRandomResidentID returns on failure, so its result can be
		// passed straight in.
		if (info == null || senderID == 0)
		{
			return false;
		}
		CitizenMessage message = new CitizenMessage();
		message.m_senderID = senderID;
		message.m_messageID = info.m_firstID1;
		message.m_keyID = info.m_firstID2;
		message.m_parameter = parameter;
		return QueueMessage(message);
	}

	// A message about a park, from a random citizen.
	public bool TryCreateParkMessage(string messageID, string keyID, byte park)
	{
		uint sender = GetRandomResidentID();
		if (sender == 0)
		{
			return false;
		}
		CitizenMessage message = new CitizenMessage();
		message.m_senderID = sender;
		message.m_messageID = messageID;
		message.m_keyID = keyID;
		message.m_parameter = Singleton<DistrictManager>.instance.GetParkName(park);
		return QueueMessage(message);
	}

	// Keeps the message unless a recent one is alike; the oldest goes when the list is full.
	public bool QueueMessage(MessageBase message)
	{
		// Each held message is compared, so a repeat stays blocked while its twin is among the
		// latest 64.
		lock (m_recentMessages)
		{
			for (int i = 0; i < m_recentMessages.m_size; i++)
			{
				if (m_recentMessages.m_buffer[i].IsSimilarMessage(message))
				{
					return false;
				}
			}
			if (m_recentMessages.m_size >= MAX_RECENT_MESSAGES)
			{
				m_recentMessages.RemoveAt(0);
			}
			m_recentMessages.Add(message);
		}
		// The handler is copied to a local before the null check, so an unsubscribe between the
		// check and the call cannot leave it null.
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			Action<IChirperMessage> handler = m_newMessages;
			if (handler != null)
			{
				handler(message);
			}
		});
		return true;
	}

	// A copy: FastList.ToArray hands out its own buffer, and null when empty.
	public MessageBase[] GetRecentMessages()
	{
		lock (m_recentMessages)
		{
			// With no messages this is an empty array, never null.
			MessageBase[] messages = new MessageBase[m_recentMessages.m_size];
			if (messages.Length != 0)
			{
				Array.Copy(m_recentMessages.m_buffer, messages, messages.Length);
			}
			return messages;
		}
	}

	public void DeleteMessage(IChirperMessage message)
	{
		bool removed = false;
		lock (m_recentMessages)
		{
			// Walking backwards keeps RemoveAt from shifting unchecked entries; matching is by
			// reference, and each copy is removed.
			for (int i = m_recentMessages.m_size - 1; i >= 0; i--)
			{
				if (m_recentMessages.m_buffer[i] == message)
				{
					m_recentMessages.RemoveAt(i);
					removed = true;
				}
			}
		}
		if (removed)
		{
			MessagesUpdated();
		}
	}

	private void MessagesUpdated()
	{
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			Action handler = m_messagesUpdated;
			if (handler != null)
			{
				handler();
			}
		});
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		// Only a new game from a map or scenario clears the list; other modes keep what
		// Data.Deserialize restored, and listeners are told in every mode.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario)
		{
			lock (m_recentMessages)
			{
				m_recentMessages.Clear();
			}
		}
		MessagesUpdated();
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
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "MessageManager");
			// The copy is taken under the lock, so writing it needs no lock.
			s.WriteObjectArray(Singleton<MessageManager>.instance.GetRecentMessages());
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "MessageManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "MessageManager");
			MessageManager instance = Singleton<MessageManager>.instance;
			MessageBase[] messages = s.ReadObjectArray<MessageBase>();
			lock (instance.m_recentMessages)
			{
				// The loaded array replaces the whole list, and a null array leaves it empty;
				// loaded messages are neither compared nor capped.
				instance.m_recentMessages.Clear();
				if (messages != null)
				{
					for (int i = 0; i < messages.Length; i++)
					{
						instance.m_recentMessages.Add(messages[i]);
					}
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "MessageManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}
}
