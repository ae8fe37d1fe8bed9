using System;
using ColossalFramework;
using ColossalFramework.IO;

// What a scenario trigger does when it fires. The effects are saved with the trigger.
public class TriggerEffect : IDataContainer
{
	public virtual void Activate()
	{
	}

	public virtual void Serialize(DataSerializer s)
	{
	}

	public virtual void Deserialize(DataSerializer s)
	{
	}

	public virtual void AfterDeserialize(DataSerializer s)
	{
	}
}
