using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// Keeps the short-lived notifications over the map: single pop-ups (a happy or sad face, a level
// up) and waves that spread from a point over a radius, each shown for a second or two and then
// dropped; also whether notifications are shown and whether they fade away.
public class NotificationManager : SimulationManagerBase<NotificationManager, NotificationProperties>, ISimulationManager, IRenderableManager
{
	public const float EVENT_DURATION = 1f;
	// A wave spreads at this many units a second.
	public const float WAVE_SPEED = 1000f;

	public struct Event
	{
		public NotificationEvent.Type m_type;
		public Vector3 m_position;
		public float m_scale;
		public float m_age;
	}

	public struct WaveEvent
	{
		public NotificationEvent.Type m_type;
		public ImmaterialResourceManager.Resource m_resource;
		public Vector3 m_position;
		public float m_amount;
		public float m_radius;
		public float m_age;
	}

	[NonSerialized]
	public int m_notificationLayer;
	[NonSerialized]
	public FastList<Event> m_events;
	[NonSerialized]
	public FastList<WaveEvent> m_waveEvents;

	private bool m_notificationsVisible = true;
	private bool m_fadeAwayNotifications;

	public bool NotificationsVisible
	{
		get { return m_notificationsVisible; }
		set { m_notificationsVisible = value; }
	}

	public bool FadeAwayNotifications
	{
		get { return m_fadeAwayNotifications; }
		set { m_fadeAwayNotifications = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		m_notificationLayer = LayerMask.NameToLayer("Notifications");
		m_events = new FastList<Event>();
		m_waveEvents = new FastList<WaveEvent>();
		m_fadeAwayNotifications = new SavedBool(Settings.fadeAwayNotifications, Settings.gameSettingsFile, DefaultSettings.fadeAwayNotifications, true).value;
	}

	public void AddEvent(NotificationEvent.Type type, Vector3 position, float scale)
	{
		Event item = default(Event);
		item.m_type = type;
		item.m_position = position;
		item.m_scale = scale;
		lock (m_events)
		{
			m_events.Add(item);
		}
	}

	public void AddWaveEvent(Vector3 position, NotificationEvent.Type type, ImmaterialResourceManager.Resource resource, float amount, float radius)
	{
		WaveEvent item = default(WaveEvent);
		item.m_type = type;
		item.m_resource = resource;
		item.m_position = position;
		item.m_amount = amount;
		item.m_radius = radius;
		lock (m_waveEvents)
		{
			m_waveEvents.Add(item);
		}
	}

	public void AddWaveEvent(Vector3 position, NotificationEvent.Type type, ImmaterialResourceManager.Resource resource, float amount, float radius, Vector3 position2, NotificationEvent.Type type2, ImmaterialResourceManager.Resource resource2, float amount2, float radius2)
	{
		AddWaveEvent(position, type, resource, amount, radius);
		AddWaveEvent(position2, type2, resource2, amount2, radius2);
	}

	protected override void BeginRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
		// Ages the notifications by the frame's time; pop-ups last EVENT_DURATION times their
		// scale, waves until they have spread over their radius.
		float delta = Time.deltaTime;
		lock (m_events)
		{
			for (int i = m_events.m_size - 1; i >= 0; i--)
			{
				m_events.m_buffer[i].m_age += delta;
				if (m_events.m_buffer[i].m_age >= EVENT_DURATION * m_events.m_buffer[i].m_scale)
				{
					m_events.RemoveAt(i);
				}
			}
		}
		lock (m_waveEvents)
		{
			for (int j = m_waveEvents.m_size - 1; j >= 0; j--)
			{
				m_waveEvents.m_buffer[j].m_age += delta;
				if (m_waveEvents.m_buffer[j].m_age * WAVE_SPEED >= m_waveEvents.m_buffer[j].m_radius)
				{
					m_waveEvents.RemoveAt(j);
				}
			}
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		lock (m_events)
		{
			m_events.Clear();
		}
		lock (m_waveEvents)
		{
			m_waveEvents.Clear();
		}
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
}
