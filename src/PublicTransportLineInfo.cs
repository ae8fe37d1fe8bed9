using System;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

// One row of the public transport overview: a line's name, colour, stops, vehicles and
// passengers, and a checkbox that shows or hides the line. The row's children come from the
// "LineTemplate" template.
public class PublicTransportLineInfo : UICustomControl
{
	private ushort m_LineID;

	private UILabel m_LineName;

	private UIComponent m_LineColor;

	private UILabel m_LineStops;

	private UILabel m_LineVehicles;

	private UILabel m_LinePassengers;

	private UICheckBox m_LineIsVisible;

	private void Awake()
	{
		m_LineName = Find<UILabel>("LineName");
		m_LineColor = Find("LineColor");
		m_LineStops = Find<UILabel>("LineStops");
		m_LineVehicles = Find<UILabel>("LineVehicles");
		m_LinePassengers = Find<UILabel>("LinePassengers");
		m_LineIsVisible = Find<UICheckBox>("LineVisible");
		if (m_LineIsVisible != null)
		{
			m_LineIsVisible.eventCheckChanged += OnVisibleChanged;
		}
	}

	// The checkbox hides the line on the map when cleared.
	private void OnVisibleChanged(UIComponent c, bool visible)
	{
		if (m_LineID == 0 || !Singleton<TransportManager>.exists)
		{
			return;
		}
		TransportLine[] lines = Singleton<TransportManager>.instance.m_lines.m_buffer;
		if (visible)
		{
			lines[m_LineID].m_flags &= ~TransportLine.Flags.Hidden;
		}
		else
		{
			lines[m_LineID].m_flags |= TransportLine.Flags.Hidden;
		}
	}

	public ushort lineID
	{
		get
		{
			return m_LineID;
		}
		set
		{
			m_LineID = value;
		}
	}

	public string lineName
	{
		get
		{
			return Singleton<TransportManager>.instance.GetLineName(m_LineID);
		}
	}

	public string stopCounts
	{
		get
		{
			return Singleton<TransportManager>.instance.m_lines.m_buffer[m_LineID].CountStops(m_LineID).ToString();
		}
	}

	public string vehicleCounts
	{
		get
		{
			return Singleton<TransportManager>.instance.m_lines.m_buffer[m_LineID].CountVehicles(m_LineID).ToString();
		}
	}

	// Residents and tourists carried on average.
	public int passengerCountsInt
	{
		get
		{
			TransportLine[] lines = Singleton<TransportManager>.instance.m_lines.m_buffer;
			return (int)(lines[m_LineID].m_passengers.m_residentPassengers.m_averageCount + lines[m_LineID].m_passengers.m_touristPassengers.m_averageCount);
		}
	}

	// Runs by day only.
	public bool isDay
	{
		get
		{
			GetActive(out bool day, out bool night);
			return day && !night;
		}
	}

	// Runs by night only.
	public bool isNight
	{
		get
		{
			GetActive(out bool day, out bool night);
			return night && !day;
		}
	}

	public bool isDayAndNight
	{
		get
		{
			GetActive(out bool day, out bool night);
			return day && night;
		}
	}

	private void GetActive(out bool day, out bool night)
	{
		Singleton<TransportManager>.instance.m_lines.m_buffer[m_LineID].GetActive(out day, out night);
	}

	// Shows the line's current figures; the colour and the visibility checkbox are read again
	// only when asked.
	public void RefreshData(bool colorChanged, bool visibilityChanged)
	{
		if (m_LineID == 0 || !Singleton<TransportManager>.exists)
		{
			return;
		}
		TransportManager transportManager = Singleton<TransportManager>.instance;
		if (m_LineName != null)
		{
			m_LineName.text = lineName;
		}
		if (m_LineStops != null)
		{
			m_LineStops.text = stopCounts;
		}
		if (m_LineVehicles != null)
		{
			m_LineVehicles.text = vehicleCounts;
		}
		if (m_LinePassengers != null)
		{
			m_LinePassengers.text = passengerCountsInt.ToString();
		}
		if (colorChanged && m_LineColor != null)
		{
			m_LineColor.color = transportManager.GetLineColor(m_LineID);
		}
		if (visibilityChanged && m_LineIsVisible != null)
		{
			m_LineIsVisible.isChecked = (transportManager.m_lines.m_buffer[m_LineID].m_flags & TransportLine.Flags.Hidden) == 0;
		}
	}
}
