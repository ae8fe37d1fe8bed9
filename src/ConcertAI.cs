using System;
using System.Collections.Generic;
using ColossalFramework;
using UnityEngine;

// A concert of a band at a festival building. Ticket price is per band (prefab); the security
// budget is per concert; the band's popularity grows with each successful concert.
public class ConcertAI : EventAI
{
	// Default security budget per concert, in hundredths.
	public int m_securityBudget = 500;

	public int m_ticketPrice = 1500;

	[NonSerialized]
	public int m_popularity;

	private readonly Dictionary<ushort, int> m_securityBudgets = new Dictionary<ushort, int>();

	public static int GetPopularity(EventInfo info)
	{
		ConcertAI concertAI = info.m_eventAI as ConcertAI;
		return ((object)concertAI != null) ? concertAI.m_popularity : 0;
	}

	public int GetTicketPrice(ushort eventID, ref EventData data)
	{
		return m_ticketPrice;
	}

	public void SetTicketPrice(ushort eventID, ref EventData data, int price)
	{
		m_ticketPrice = Mathf.Max(0, price);
	}

	public int GetSecurityBudget(ushort eventID, ref EventData data)
	{
		int budget;
		return m_securityBudgets.TryGetValue(eventID, out budget) ? budget : m_securityBudget;
	}

	public void SetSecurityBudget(ushort eventID, ref EventData data, int budget)
	{
		m_securityBudgets[eventID] = Mathf.Clamp(budget, 0, m_securityBudget * 2);
	}

	public override void ReleaseEvent(ushort eventID, ref EventData data)
	{
		m_securityBudgets.Remove(eventID);
		base.ReleaseEvent(eventID, ref data);
	}

	// Security cuts the crime of the crowd: none at no budget, half at the default, all at twice.
	public override int GetCrimeAccumulation(ushort eventID, ref EventData data, int accumulation)
	{
		int budget = GetSecurityBudget(eventID, ref data);
		return accumulation * Mathf.Max(0, 2 * m_securityBudget - budget) / Mathf.Max(1, 2 * m_securityBudget);
	}

	protected override void EndEvent(ushort eventID, ref EventData data)
	{
		base.EndEvent(eventID, ref data);
		int arrived;
		int total;
		int capacity;
		CountVisitors(eventID, ref data, out arrived, out total, out capacity);
		// A full house raises the band's popularity, an empty one lowers it.
		int delta = (capacity != 0) ? (arrived * 20 / capacity - 10) : -10;
		data.m_popularityDelta = (short)delta;
		m_popularity = Mathf.Clamp(m_popularity + delta, 0, 100);
		if (data.m_building != 0)
		{
			BuildingInfo building = Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_building].Info;
			Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Maintenance, GetSecurityBudget(eventID, ref data), building.m_class);
		}
	}
}
