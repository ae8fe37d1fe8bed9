/*
 * Builds the grouped tab strip for environment assets in the map editor. IsServiceValid admits
 * only prefabs whose map-editor category contains "Environment". CustomRefreshPanel creates six
 * fixed groups. GetCategoryOrder ranks those groups, and groupFilter names the four asset kinds
 * the groups draw from.
 */
using ColossalFramework.Globalization;
using System.Linq;
using UnityEngine;

/// <summary>
/// custom class based around GeneratedGroupPanel
/// Modified From GeneratedGroupPanel
/// </summary>
public sealed class EnvironmentGroupPanel : GeneratedGroupPanel
{
    protected override bool IsServiceValid(PrefabInfo info)
    {
        // This is a substring test, so any category containing "Environment" passes, for example
        // "EnvironmentRocks".
        return info.mapEditorCategory.Contains("Environment");
    }

    /// <summary>
    /// Gives the six known groups a fixed rank from 0 to 5. Any other name gets int.MaxValue, which
    /// places it after every listed group.
    /// </summary>
    protected override int GetCategoryOrder(string name)
    {
        if (name == "EnvironmentGeneral") return 0;
        if (name == "EnvironmentRocks") return 1;
        if (name == "EnvironmentAncient") return 2;
        if (name == "EnvironmentMedieval") return 3;
        if (name == "EnvironmentModern") return 4;
        if (name == "EnvironmentVehicles") return 5;

        return int.MaxValue;
    }

    protected override bool CustomRefreshPanel()
    {
        // Each group is registered under "Environment" with the "PROPS_CATEGORY" localisation key,
        // and the method returns true.
        CreateGroupItem(new GroupInfo("EnvironmentGeneral", GetCategoryOrder(base.name), "Environment"), "PROPS_CATEGORY");
        CreateGroupItem(new GroupInfo("EnvironmentRocks", GetCategoryOrder(base.name), "Environment"), "PROPS_CATEGORY");
        CreateGroupItem(new GroupInfo("EnvironmentAncient", GetCategoryOrder(base.name), "Environment"), "PROPS_CATEGORY");
        CreateGroupItem(new GroupInfo("EnvironmentMedieval", GetCategoryOrder(base.name), "Environment"), "PROPS_CATEGORY");
        CreateGroupItem(new GroupInfo("EnvironmentModern", GetCategoryOrder(base.name), "Environment"), "PROPS_CATEGORY");
        CreateGroupItem(new GroupInfo("EnvironmentVehicles", GetCategoryOrder(base.name), "Environment"), "PROPS_CATEGORY");

        return true;
    }

    public override GroupFilter groupFilter
    {
        // The flags combine, so the groups draw on props, trees, buildings and nets together.
        get { return GeneratedGroupPanel.GroupFilter.Prop | GeneratedGroupPanel.GroupFilter.Tree | GeneratedGroupPanel.GroupFilter.Building | GeneratedGroupPanel.GroupFilter.Net; }
    }
}
