/// <summary>
/// Groups healthcare building prefabs into tabs. "HealthcareDefault" sorts first (0), then
/// "MonumentModderPack" (1). Any other category name gets int.MaxValue and sorts last.
/// </summary>
public class HealthcareGroupPanel : GeneratedGroupPanel
{
    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.HealthCare;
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
            case "HealthcareDefault": return 0;
            case "MonumentModderPack": return 1;
            default: return int.MaxValue;
        }
    }
}
