/*
 * Builds the garbage service's group tabs for buildings and networks. Besides garbage prefabs, it
 * also accepts player industry and beautification prefabs. Tabs are ordered from a fixed table,
 * and unknown names sort last. CustomRefreshPanel always adds a "Default" main category, and adds
 * six industry categories only when the Industries DLC is owned. Those six use the nested
 * PTGroupInfo, which ties each tab's lock state and unlock text to an UnlockManager feature.
 * Switching tabs records the index on the main toolbar and then refreshes its advisor.
 */
using System.Collections.Generic;
using ColossalFramework.UI;
using ColossalFramework;

public class GarbageGroupPanel : GeneratedGroupPanel
{
    /// <summary>
    /// Lower numbers sort earlier, so "Default" at 0 comes before every industry tab.
    /// </summary>
    private static Dictionary<string, int> defaultCategoryOrder = new Dictionary<string, int>()
    {
        {"Default", 0},
        {"IndustryForestry", 1},
        {"IndustryFarming", 2},
        {"IndustryOre", 3},
        {"IndustryOil", 4},
        {"IndustryWarehouses", 5},
        {"IndustryUniqueFactory", 6},
    };

    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.Garbage;
        }
    }

    protected override bool IsServiceValid(PrefabInfo info)
    {
        // A prefab passes if the base check accepts it or if its service is PlayerIndustry or
        // Beautification.
        return base.IsServiceValid(info) || info.GetService() == ItemClass.Service.PlayerIndustry || info.GetService() == ItemClass.Service.Beautification;
    }

    public override GroupFilter groupFilter
    {
        get
        {
            return GroupFilter.Building | GroupFilter.Net;
        }
    }

    protected override int GetCategoryOrder(string name)
    {
        int result;
        if (defaultCategoryOrder.TryGetValue(name, out result))
        {
            return result;
        }
        // Names missing from the table get int.MaxValue, so an unlisted category such as "Foo"
        // sorts after IndustryUniqueFactory (6).
        return int.MaxValue;
    }

    protected override bool CustomRefreshPanel()
    {
        CreateGroupItem(new GroupInfo("Default", GetCategoryOrder("Default"), "Garbage"), "MAIN_CATEGORY");

        // Without the DLC, the panel shows only the Default group.
        if (SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC))
        {
            CreateGroupItem(new PTGroupInfo("IndustryForestry", GetCategoryOrder("IndustryForestry"), UnlockManager.Feature.IndustryAreas, "Garbage"), "MAIN_CATEGORY");
            CreateGroupItem(new PTGroupInfo("IndustryFarming", GetCategoryOrder("IndustryFarming"), UnlockManager.Feature.IndustryAreas, "Garbage"), "MAIN_CATEGORY");
            // Ore and Oil are gated by their own features; the other four industry tabs share
            // IndustryAreas.
            CreateGroupItem(new PTGroupInfo("IndustryOre", GetCategoryOrder("IndustryOre"), UnlockManager.Feature.IndustryAreasOre, "Garbage"), "MAIN_CATEGORY");
            CreateGroupItem(new PTGroupInfo("IndustryOil", GetCategoryOrder("IndustryOil"), UnlockManager.Feature.IndustryAreasOil, "Garbage"), "MAIN_CATEGORY");
            CreateGroupItem(new PTGroupInfo("IndustryWarehouses", GetCategoryOrder("IndustryWarehouses"), UnlockManager.Feature.IndustryAreas, "Garbage"), "MAIN_CATEGORY");
            CreateGroupItem(new PTGroupInfo("IndustryUniqueFactory", GetCategoryOrder("IndustryUniqueFactory"), UnlockManager.Feature.IndustryAreas, "Garbage"), "MAIN_CATEGORY");
        }
        return true;
    }

    protected override void OnTabIndexChangedImpl(UIComponent component, int value)
    {
        GameMainToolbar.instance.m_currentSubTabIndex = value;
        GameMainToolbar.instance.UpdateAdvisor();
    }

    #region PT Groups
    public class PTGroupInfo : GroupInfo
    {
        /// <summary>
        /// Feature that gates this tab; None means lock state falls back to the base GroupInfo.
        /// </summary>
        private UnlockManager.Feature m_Feature;

        public PTGroupInfo(string name, int order, UnlockManager.Feature feature, string subPanelType) : base (name, order, subPanelType)
        {
            this.m_Feature = feature;
        }

        public override string unlockText
        {
            get
            {
                // An ungated tab has no unlock text, so null is returned.
                if(this.m_Feature == UnlockManager.Feature.None)
                {
                    return null;
                }
                return GetUnlockText(this.m_Feature);
            }
        }

        public override bool isUnlocked
        {
            get
            {
                // Gated tabs ignore the base lock state and ask ToolsModifierControl about the
                // feature.
                if(this.m_Feature == UnlockManager.Feature.None)
                {
                    return base.isUnlocked;
                }
                return ToolsModifierControl.IsUnlocked(this.m_Feature);
            }
        }
    }
    #endregion
}
