using ColossalFramework.IO;
using ICities;

// A chirper message: who sent it and what it says; saved with the game and handed to mods.
public abstract class MessageBase : IDataContainer, IChirperMessage
{
	public uint senderID => GetSenderID();

	public string senderName => GetSenderName();

	public string text => GetText();

	public abstract uint GetSenderID();

	public abstract string GetSenderName();

	public abstract string GetText();

	// Two messages are alike when they come from the same sender with the same text.
	public virtual bool IsSimilarMessage(MessageBase other)
	{
		return other != null && other.GetSenderID() == GetSenderID() && other.GetText() == GetText();
	}

	public abstract void Serialize(DataSerializer s);

	public abstract void Deserialize(DataSerializer s);

	public virtual void AfterDeserialize(DataSerializer s)
	{
	}
}
