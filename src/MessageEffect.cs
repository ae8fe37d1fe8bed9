using System;
using ColossalFramework;
using ColossalFramework.IO;

// A story message; the story panel shows it when the trigger fires.
public class MessageEffect : TriggerEffect
{
	public string m_message;

	public override void Serialize(DataSerializer s)
	{
		s.WriteUniqueString(m_message);
	}

	public override void Deserialize(DataSerializer s)
	{
		m_message = s.ReadUniqueString();
	}
}
