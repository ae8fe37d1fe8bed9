using System;

// The settings of one hint of the guide (advisor): its text key, icon and tag, and when it may be
// shown again.
[Serializable]
public class GuideInfo
{
	// What m_displayDelay and m_repeatDelay count.
	public enum Delay
	{
		GameWeeks,
		RealSeconds,
		OccurrenceCount
	}

	public string m_name;

	public string m_icon;

	public string m_tag;

	public Delay m_delayType;

	public int m_displayDelay;

	public int m_repeatDelay;

	// 0 shows the hint without limit.
	public int m_maxDisplayCount;
}
