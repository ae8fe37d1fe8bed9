using ColossalFramework.Globalization;

/// <summary>
/// custom class based around GeneratedGroupPanel
/// Modified From GeneratedGroupPanel
/// </summary>
public sealed class ResourceGroupPanel : GeneratedGroupPanel
{
    protected override bool IsServiceValid(PrefabInfo info)
    {
        // Accepts every prefab; the grouping does the filtering.
        return true;
    }

    // Default grouping
    protected override bool CustomRefreshPanel()
    {
        // Everything is placed in a single group named "Resource".
        this.DefaultGroup("Resource");
        return true;
    }
}
