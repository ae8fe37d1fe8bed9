using System;
using ColossalFramework;
using ColossalFramework.IO;

// A reward: the amount (in whole money units) is given to the city.
public class RewardEffect : TriggerEffect
{
	public int m_moneyAmount;

	public override void Activate()
	{
		Singleton<EconomyManager>.instance.AddResource(EconomyManager.Resource.RewardAmount, m_moneyAmount * 100, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None);
	}

	public override void Serialize(DataSerializer s)
	{
		s.WriteInt32(m_moneyAmount);
	}

	public override void Deserialize(DataSerializer s)
	{
		m_moneyAmount = s.ReadInt32();
	}
}
