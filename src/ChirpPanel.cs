using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.UI;
using ICities;
using UnityEngine;

// The chirper: the citizens' messages, newest last. There is one in the game view.
public class ChirpPanel : UICustomControl
{
	private static ChirpPanel s_instance;

	// How many messages are kept.
	public int m_MessageBufferSize = 100;

	private readonly List<IChirperMessage> m_messages = new List<IChirperMessage>();

	public static ChirpPanel instance
	{
		get { return s_instance; }
	}

	private void Awake()
	{
		s_instance = this;
		Singleton<MessageManager>.instance.m_newMessages += OnNewMessage;
	}

	private void OnDestroy()
	{
		if (s_instance == this)
		{
			s_instance = null;
		}
		if (Singleton<MessageManager>.exists)
		{
			Singleton<MessageManager>.instance.m_newMessages -= OnNewMessage;
		}
	}

	// A message the game sends (the message manager has dropped repeats) opens the chirper.
	private void OnNewMessage(IChirperMessage message)
	{
		AddMessage(message, true);
	}

	// Keeps the message; with show the chirper opens to present it.
	public void AddMessage(IChirperMessage message, bool show)
	{
		if (message == null)
		{
			return;
		}
		m_messages.Add(message);
		if (m_messages.Count > m_MessageBufferSize)
		{
			m_messages.RemoveRange(0, m_messages.Count - m_MessageBufferSize);
		}
		if (show)
		{
			component.Show();
		}
	}
}
