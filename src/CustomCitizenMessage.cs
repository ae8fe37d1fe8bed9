using ColossalFramework;
using ColossalFramework.IO;

// A message with a fixed text from a citizen; the tag says what it is about (may be null).
public class CustomCitizenMessage : MessageBase
{
	public uint m_senderID;

	public string m_message;

	public string m_tag;

	public CustomCitizenMessage()
	{
	}

	public CustomCitizenMessage(uint senderID, string message, string tag)
	{
		m_senderID = senderID;
		m_message = message;
		m_tag = tag;
	}

	public override uint GetSenderID()
	{
		return m_senderID;
	}

	public override string GetSenderName()
	{
		return Singleton<CitizenManager>.instance.GetCitizenName(m_senderID);
	}

	public override string GetText()
	{
		return m_message;
	}

	public override void Serialize(DataSerializer s)
	{
		s.WriteUInt32(m_senderID);
		s.WriteSharedString(m_message);
		s.WriteSharedString(m_tag);
	}

	public override void Deserialize(DataSerializer s)
	{
		m_senderID = s.ReadUInt32();
		m_message = s.ReadSharedString();
		m_tag = s.ReadSharedString();
	}
}
