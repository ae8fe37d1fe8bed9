/*
 * Sets up the landscaping tabs for buildings, networks, props and trees. A fixed set of categories
 * is admitted, two of them only when their DLC is owned. Tabs sort by a table, with unknown names
 * last. The disasters group uses the "Disasters" sub-panel type. Parks DLC owners also get
 * explicit paths and fences groups. CustomRefreshPanel adds a single "Landscaping" group at order
 * 0.
 */
using ColossalFramework;
using System.Collections.Generic;

public class LandscapingGroupPanel : GeneratedGroupPanel
{
    /// <summary>
    /// Orders start at 1 because CustomRefreshPanel creates the "Landscaping" group at order 0.
    /// </summary>
    private static Dictionary<string, int> m_CategoryOrder = new Dictionary<string, int>()
    {
        {"LandscapingPaths", 1},
        {"LandscapingFences", 2},
        {"LandscapingTrees", 3},
        {"LandscapingVegetation", 4},
        {"LandscapingRocks", 5},
        {"LandscapingWaterStructures", 6},
        {"LandscapingDisasters", 7},
    };

    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.Beautification;
        }
    }

    public override GroupFilter groupFilter
    {
        get
        {
            return GroupFilter.Building | GroupFilter.Net | GroupFilter.Prop | GroupFilter.Tree;
        }
    }

    protected override bool IsCategoryRelevant(string category)
    {
        switch(category)
        {
            // "BeautificationPaths" is relevant but missing from the order table, so it sorts last
            // with int.MaxValue.
            case "BeautificationPaths":
            case "LandscapingPaths":
            case "LandscapingTrees":
            case "LandscapingVegetation":
            case "LandscapingRocks":
            case "LandscapingWaterStructures":
                {
                    return true;
                }
            case "LandscapingDisasters":
                {
                    return SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
                }
            case "LandscapingFences":
                {
                    return SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);
                }
        }
        // Any category not listed above is hidden from this panel.
        return false;
    }

    protected override int GetCategoryOrder(string name)
    {
        int result;
        if (m_CategoryOrder.TryGetValue(name, out result))
        {
            return result;
        }
        // Unknown names get int.MaxValue and sort after every table entry.
        return int.MaxValue;
    }

    protected override GroupInfo CreateGroupInfo(string name, PrefabInfo info)
    {
        if (name == "LandscapingDisasters")
        {
            // Only the disasters group gets its own sub-panel type; every other name is handled by
            // the base.
            return new GroupInfo(name, GetCategoryOrder(name), "Disasters");
        }
        return base.CreateGroupInfo(name, info);
    }

    protected override void AddCustomGroups(PoolList<GroupInfo> groupItems)
    {
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
        {
            // No prefab is passed; for these names the override forwards null to the base
            // CreateGroupInfo.
            groupItems.Add(CreateGroupInfo("LandscapingPaths", null));
            groupItems.Add(CreateGroupInfo("LandscapingFences", null));
        }
    }

    protected override bool CustomRefreshPanel()
    {
        CreateGroupItem(new GroupInfo("Landscaping", 0, "Landscaping"), "LANDSCAPING_CATEGORY");
        return false;
    }
}
