/// <summary>
/// Group panel that accepts every prefab and shows the "ThemeSettings" default group.
/// </summary>
public sealed class ThemeSettingsGroupPanel : GeneratedGroupPanel
{
	protected override bool IsServiceValid(PrefabInfo info)
	{
		return true;
	}

	protected override bool CustomRefreshPanel()
	{
		DefaultGroup("ThemeSettings");

		return true;
	}

}
