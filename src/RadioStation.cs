/*
 * Serializable holder of name, message and sprite-name strings, exposing name and message
 * read-only.
 */
using System;

[Serializable]
public class RadioStation {
	
	public string m_name;
	public string m_message;
	public string m_spriteName;
	
	public string message {
		get { return m_message; }
	}
	
	public string name {
		get { return m_name; }
	}
}
