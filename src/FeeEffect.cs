using System;
using ColossalFramework;
using ColossalFramework.IO;

// A fine: the amount (in whole money units) is taken from the city.
public class FeeEffect : TriggerEffect
{
	public int m_moneyAmount;

	public override void Activate()
	{
		Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.FeePayment, m_moneyAmount * 100, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None);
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
