/*
 * Holds the inspector-set hint settings and hands itself to the guide manager as its properties
 * when created. Its Awake registers it and its OnDestroy withdraws it.
 */
using System;
using ColossalFramework;
using UnityEngine;

// The scene object holding the hints (guide infos) the game can show; the guide manager takes
// it as its properties.
public class GuideController : MonoBehaviour
{
	public GuideInfo m_zoningNotUsed1;

	public GuideInfo m_zoningNotUsed2;

	public GuideInfo m_zoningDemand;

	public GuideInfo m_generalDemand;

	public GuideInfo m_serviceNeeded;

	public GuideInfo m_serviceNeeded2;

	public GuideInfo m_districtsNotUsed;

	public GuideInfo m_policiesNotUsed;

	public GuideInfo m_economyNotUsed;

	public GuideInfo m_loanNeededGuide;

	public GuideInfo m_terrainToolNotUsed;

	public GuideInfo m_notEnoughDirt;

	public GuideInfo m_tooMuchDirt;

	public GuideInfo m_buildingFlooded;

	public GuideInfo m_buildingFlooded2;

	public GuideInfo m_roadTollsNotUsed;

	public GuideInfo m_rocketLaunchSite;

	public GuideInfo m_parkAreaCreated;

	public GuideInfo m_parkAreasNotUsed;

	public GuideInfo m_parkBuildingInsideParkArea;

	public GuideInfo m_parkBuildingOutsideParkArea;

	public GuideInfo m_industryAreaCreated;

	public GuideInfo m_industryAreasNotUsed;

	private void Awake()
	{
		Singleton<GuideManager>.instance.InitializeProperties(this);
	}

	private void OnDestroy()
	{
		// Checking exists first avoids touching the manager once it is already gone, such as
		// during shutdown.
		if (Singleton<GuideManager>.exists)
		{
			Singleton<GuideManager>.instance.DestroyProperties(this);
		}
	}
}
