/// <summary>
/// Concrete flood disaster that adds nothing to FloodBaseAI.
/// </summary>
public class GenericFloodAI : FloodBaseAI
{
	public GenericFloodAI()
	{
	}
}
