/*
 * Base for trigger-bound lists such as EffectList. Assigning currentTrigger stores the milestone
 * and immediately calls OnTriggerChanged so the subclass rebuilds. Assigning the same milestone
 * again still rebuilds.
 */
using ColossalFramework.UI;
using ColossalFramework.Globalization;

public abstract class TriggerPanelList : UICustomControl
{
	protected TriggerMilestone m_triggerMilestone;
	public TriggerMilestone currentTrigger
	{
		get { return m_triggerMilestone; }
		set
		{
			m_triggerMilestone = value;
			OnTriggerChanged();
		}
	}
	
	protected abstract void OnTriggerChanged();
}
