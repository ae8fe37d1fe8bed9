using System;
using ColossalFramework;

// The scenario is lost: the game stops.
public class LoseEffect : TriggerEffect
{
	public override void Activate()
	{
		Singleton<SimulationManager>.instance.m_metaData.m_scenarioWon = false;
		Singleton<SimulationManager>.instance.SimulationPaused = true;
	}
}
