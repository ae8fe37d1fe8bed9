using System;
using ColossalFramework;

// The scenario is won.
public class WinEffect : TriggerEffect
{
	public override void Activate()
	{
		Singleton<SimulationManager>.instance.m_metaData.m_scenarioWon = true;
	}
}
