using Xunit;

public class DrawCallDataTests
{
	[Fact]
	public void AddSumsEachCategory()
	{
		DrawCallData total = new DrawCallData { m_defaultCalls = 1, m_lodCalls = 2 };
		total.Add(new DrawCallData { m_defaultCalls = 3, m_batchedCalls = 4, m_overlayCalls = 5 });
		Assert.Equal(4, total.m_defaultCalls);
		Assert.Equal(2, total.m_lodCalls);
		Assert.Equal(4, total.m_batchedCalls);
		Assert.Equal(5, total.m_overlayCalls);
	}
}
