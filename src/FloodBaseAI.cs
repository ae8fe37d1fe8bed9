/// <summary>
/// Disaster base for floods; hazard view uses the default sub-mode.
/// </summary>
public class FloodBaseAI : DisasterAI
{
	public override bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
	{
		subMode = InfoManager.SubInfoMode.Default;
		return true;
	}
}
