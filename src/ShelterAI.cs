/*
 * Reports each stored supply against its capacity and lets the building stockpile water and
 * electricity up to those capacities. Food has no stockpile override here.
 */
using System;
using ColossalFramework;
using UnityEngine;

// An emergency shelter. Its supplies are kept in the building's buffers: water in the water
// buffer, food in the first custom buffer, power in the electricity buffer.
public class ShelterAI : PlayerBuildingAI
{
	[CustomizableProperty("Water Capacity", "Shelter")]
	public int m_waterCapacity = 1000;

	[CustomizableProperty("Food Capacity", "Shelter")]
	public int m_foodCapacity = 1000;

	[CustomizableProperty("Electricity Capacity", "Shelter")]
	public int m_electricityCapacity = 1000;

	public void GetWaterStatus(ushort buildingID, ref Building data, out int amount, out int max)
	{
		max = m_waterCapacity;
		// The amount is capped at the capacity, so a buffer above it reads as exactly full.
		amount = Mathf.Min(data.m_waterBuffer, max);
	}

	public void GetFoodStatus(ushort buildingID, ref Building data, out int amount, out int max)
	{
		max = m_foodCapacity;
		amount = Mathf.Min(data.m_customBuffer1, max);
	}

	public void GetElectricityStatus(ushort buildingID, ref Building data, out int amount, out int max)
	{
		max = m_electricityCapacity;
		amount = Mathf.Min(data.m_electricityBuffer, max);
	}

	protected override bool CanStockpileWater(ushort buildingID, ref Building data, out int stockpileAmount, out int stockpileRate)
	{
		stockpileAmount = m_waterCapacity;
		// The rate is a sixteenth of the capacity and never below 1. The default 1000 gives 62,
		// and any capacity under 16 gives 1.
		stockpileRate = Mathf.Max(1, m_waterCapacity / 16);
		return true;
	}

	protected override bool CanStockpileElectricity(ushort buildingID, ref Building data, out int stockpileAmount, out int stockpileRate)
	{
		stockpileAmount = m_electricityCapacity;
		// Uses the same sixteenth-of-capacity rate as water.
		stockpileRate = Mathf.Max(1, m_electricityCapacity / 16);
		return true;
	}
}
