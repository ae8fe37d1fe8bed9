using System;

// A chirper message of an event: its text keys, one picked at random.
[Serializable]
public class MessageInfo
{
	public string m_firstID1;

	public string m_firstID2;
}
