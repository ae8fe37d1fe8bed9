// A short-lived notification that pops up over the map (a happy or sad face, a level up, ...).
public struct NotificationEvent
{
	public enum Type
	{
		Happy,
		Sad,
		GainHappiness,
		LoseHappiness,
		PlayerLevelUp
	}
}
