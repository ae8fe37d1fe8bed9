/*
 * Posts m_message as a chirp from a random resident when the trigger fires. Nothing is posted when
 * the text is empty or no message manager exists. The text is saved and loaded with the trigger.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;

// A chirp posted by a random resident.
public class ChirpEffect : TriggerEffect
{
	public string m_message;

	public override void Activate()
	{
		if (string.IsNullOrEmpty(m_message) || !Singleton<MessageManager>.exists)
		{
			return;
		}
		MessageManager messageManager = Singleton<MessageManager>.instance;
		messageManager.QueueMessage(new CustomCitizenMessage(messageManager.GetRandomResidentID(), m_message, null));
	}

	public override void Serialize(DataSerializer s)
	{
		s.WriteUniqueString(m_message);
	}

	public override void Deserialize(DataSerializer s)
	{
		m_message = s.ReadUniqueString();
	}
}
