using ColossalFramework;
using ColossalFramework.Threading;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

#if ALLINONE
public sealed class BeautificationGroupPanel : GeneratedGroupPanel
{
    public class PTGroupInfo : GroupInfo
    {
        private ItemClass.Service m_Service;
        private UnlockManager.Feature m_Feature;

        public PTGroupInfo(string name, int order, ItemClass.Service service, UnlockManager.Feature feature)
            : base(name, order)
        {
            m_Service = service;
            m_Feature = feature;
        }

        public override string serviceName
        {
            get { return m_Service.Name(); }
        }

        public override string unlockText
        {
            get
            {
                if (m_Feature == UnlockManager.Feature.None)
                    return base.unlockText;

                return GetUnlockText(m_Feature);
            }
        }

        public override bool isUnlocked
        {
            get
            {
                if (m_Feature == UnlockManager.Feature.None)
                    return base.isUnlocked;

                return ToolsModifierControl.IsUnlocked(m_Feature);
            }
        }
    }

    public override ItemClass.Service service
    {
        get { return ItemClass.Service.Beautification; }
    }

    public override GroupFilter groupFilter
    {
        get { return isAssetEditor ? GroupFilter.Net | GroupFilter.Tree | GroupFilter.Prop : GroupFilter.Building; }
    }

    protected override bool IsCategoryRelevant(string category)
    {
        switch (category)
        {
            case "LandscapingPaths":
            case "LandscapingFences":
            case "LandscapingTrees":
            case "PropsRocks":
                return isAssetEditor;

            case "BeautificationParksnPlazas":
            case "BeautificationParks":
            case "BeautificationPlazas":
            case "BeautificationOthers":
            case "BeautificationExpansion1":
            case "BeautificationExpansion2":
            case "BeautificationProps":
            case "BeautificationMaintenance":
            case "MonumentModderPack":
                return !isAssetEditor;

            case "BeautificationCityPark":
            case "BeautificationAmusementPark":
            case "BeautificationZoo":
            case "BeautificationNatureReserve":
                return !isAssetEditor && SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);
        }

        return false;
    }

    protected override int GetCategoryOrder(string name)
    {
        if (isAssetEditor)
        {
            switch (name)
            {
                case "LandscapingPaths":
                    return 0;
                case "LandscapingFences":
                    return 1;
                case "LandscapingTrees":
                    return 2;
                case "LandscapingRocks":
                    return 3;
                default:
                    return int.MaxValue;
            }
        }

        switch (name)
        {
            case "BeautificationParks":
                return 0;
            case "BeautificationPlazas":
                return 1;
            case "BeautificationOthers":
                return 2;
            case "BeautificationExpansion1":
                return 3;
            case "BeautificationExpansion2":
                return 4;
            case "BeautificationCityPark":
                return 5;
            case "BeautificationAmusementPark":
                return 6;
            case "BeautificationZoo":
                return 7;
            case "BeautificationNatureReserve":
                return 8;
            case "BeautificationProps":
                return 9;
            case "BeautificationMaintenance":
                return 10;
            case "MonumentModderPack":
                return 11;
            default:
                return int.MaxValue;
        }
    }

    private UnlockManager.Feature GetCategoryFeature(string name)
    {
        switch (name)
        {
            case "BeautificationExpansion1":
                return UnlockManager.Feature.CommercialSpecialization;
            default:
                return UnlockManager.Feature.None;
        }
    }

    protected override void AddCustomGroups(PoolList<GroupInfo> groupItems)
    {
        if (!ToolsModifierControl.toolController.m_mode.IsFlagSet(ItemClass.Availability.AssetEditor))
            groupItems.Add(CreateGroupInfo("BeautificationProps", null));
    }

    protected override GroupInfo CreateGroupInfo(string name, PrefabInfo info)
    {
        if (isAssetEditor || info == null)
            return new GroupInfo(name, GetCategoryOrder(name));

        return new PTGroupInfo(name, GetCategoryOrder(name), info.GetService(), GetCategoryFeature(name));
    }
}
#endif
