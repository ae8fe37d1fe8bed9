/// <summary>
/// Groups police building prefabs into tabs. "PoliceDefault" sorts first (0), then
/// "MonumentModderPack" (1). Any other category name gets int.MaxValue and sorts last.
/// </summary>
public sealed class PoliceGroupPanel : GeneratedGroupPanel
{
    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.PoliceDepartment;
        }
    }

    public override GroupFilter groupFilter
    {
        get
        {
            return GroupFilter.Building;
        }
    }

    protected override int GetCategoryOrder(string name)
    {
        switch(name)
        {
            case "PoliceDefault": return 0;
            case "MonumentModderPack": return 1;
            default: return int.MaxValue;
        }
    }
}
