using System;
using ColossalFramework.Globalization;
using UnityEngine;

// An event prefab (a concert, a match, a launch): its kind and group and the AI that runs it.
public class EventInfo : PrefabInfo
{
	public EventManager.EventType m_type;

	public EventManager.EventGroup m_group;

	[NonSerialized]
	public EventAI m_eventAI;

	public override void InitializePrefab()
	{
		base.InitializePrefab();
		m_eventAI = GetComponent<EventAI>();
		if (m_eventAI == null)
		{
			throw new PrefabException(this, "EventAI missing");
		}
		m_eventAI.m_info = this;
		m_eventAI.InitializeAI();
	}

	public override void DestroyPrefab()
	{
		if (m_eventAI != null)
		{
			m_eventAI.ReleaseAI();
			m_eventAI = null;
		}
		base.DestroyPrefab();
	}

	public override PrefabAI GetAI()
	{
		return m_eventAI;
	}

	public override string GetLocalizedTitle()
	{
		return Locale.Get("EVENT_TITLE", base.gameObject.name);
	}
}
