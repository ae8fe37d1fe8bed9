/*
 * Adds an overridable activation-frame estimate, defaulting to the stored frame.
 */
using ColossalFramework;

public class WeatherDisasterAI : DisasterAI
{
	public virtual uint GetEstimatedActivationFrame(ushort disasterID, ref DisasterData data)
	{
		return data.m_activationFrame;
	}
}
