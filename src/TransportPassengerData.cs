// The passengers of a transport line (or of all lines of a type), by group: temp counts collect
// during a period, Update moves them to final and folds them into a running average.
public struct TransportPassengerData
{
	public struct Count
	{
		public uint m_tempCount;

		public uint m_finalCount;

		public uint m_averageCount;

		public void Add(ref Count data)
		{
			m_tempCount += data.m_tempCount;
			m_finalCount += data.m_finalCount;
			m_averageCount += data.m_averageCount;
		}

		public void Update()
		{
			// Weights the old average 18/20 and the previous final and new temp 1/20 each; the +18
			// rounds up.
			m_averageCount = (m_averageCount * 18u + m_finalCount + m_tempCount + 18u) / 20u;
			m_finalCount = m_tempCount;
			m_tempCount = 0u;
		}

		public void Reset()
		{
			m_tempCount = 0u;
			m_finalCount = 0u;
			m_averageCount = 0u;
		}
	}

	public Count m_residentPassengers;
	public Count m_touristPassengers;
	public Count m_childPassengers;
	public Count m_teenPassengers;
	public Count m_youngPassengers;
	public Count m_adultPassengers;
	public Count m_seniorPassengers;
	public Count m_carOwningPassengers;

	public void Add(ref TransportPassengerData data)
	{
		m_residentPassengers.Add(ref data.m_residentPassengers);
		m_touristPassengers.Add(ref data.m_touristPassengers);
		m_childPassengers.Add(ref data.m_childPassengers);
		m_teenPassengers.Add(ref data.m_teenPassengers);
		m_youngPassengers.Add(ref data.m_youngPassengers);
		m_adultPassengers.Add(ref data.m_adultPassengers);
		m_seniorPassengers.Add(ref data.m_seniorPassengers);
		m_carOwningPassengers.Add(ref data.m_carOwningPassengers);
	}

	public void Update()
	{
		m_residentPassengers.Update();
		m_touristPassengers.Update();
		m_childPassengers.Update();
		m_teenPassengers.Update();
		m_youngPassengers.Update();
		m_adultPassengers.Update();
		m_seniorPassengers.Update();
		m_carOwningPassengers.Update();
	}

	public void Reset()
	{
		m_residentPassengers.Reset();
		m_touristPassengers.Reset();
		m_childPassengers.Reset();
		m_teenPassengers.Reset();
		m_youngPassengers.Reset();
		m_adultPassengers.Reset();
		m_seniorPassengers.Reset();
		m_carOwningPassengers.Reset();
	}
}
