using ColossalFramework;
using ColossalFramework.Threading;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

#if ALLINONE
public sealed class DistrictGroupPanel : GeneratedGroupPanel
{
    public override string serviceName
    {
        get { return "District"; }
    }

    protected override bool CustomRefreshPanel()
    {
        bool caDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC);
        bool ggllcDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC);

        CreateGroupItem(new GroupInfo("DistrictSpecializationPaint", GetCategoryOrder("DistrictSpecializationPaint"), "District"), "DISTRICT_CATEGORY");

        CreateGroupItem(new PTGroupInfo("DistrictSpecializationIndustrial", GetCategoryOrder("DistrictSpecializationIndustrial"),
            UnlockManager.Feature.IndustrySpecializations, "District"), "DISTRICT_CATEGORY");

        if (ggllcDLC)
            CreateGroupItem(new PTGroupInfo("DistrictSpecializationCommercial", GetCategoryOrder("DistrictSpecializationCommercial"),
                UnlockManager.Feature.CommercialSpecializationGC, "District"), "DISTRICT_CATEGORY");
        else if (caDLC)
            CreateGroupItem(new PTGroupInfo("DistrictSpecializationCommercial", GetCategoryOrder("DistrictSpecializationCommercial"),
              UnlockManager.Feature.CommercialSpecialization, "District"), "DISTRICT_CATEGORY");

        if (ggllcDLC)
        {
            CreateGroupItem(new PTGroupInfo("DistrictSpecializationOffice", GetCategoryOrder("DistrictSpecializationOffice"),
                UnlockManager.Feature.OfficeSpecializations, "District"), "DISTRICT_CATEGORY");
            CreateGroupItem(new PTGroupInfo("DistrictSpecializationResidential", GetCategoryOrder("DistrictSpecializationResidential"),
                UnlockManager.Feature.ResidentialSpecializations, "District"), "DISTRICT_CATEGORY");
        }

        return true;
    }

    protected override int GetCategoryOrder(string name)
    {
        switch (name)
        {
            case "DistrictSpecializationPaint":
                return 0;
            case "DistrictSpecializationResidential":
                return 1;
            case "DistrictSpecializationCommercial":
                return 2;
            case "DistrictSpecializationIndustrial":
                return 3;
            case "DistrictSpecializationOffice":
                return 4;
            default:
                return int.MaxValue;
        }
    }

    public class PTGroupInfo : GroupInfo
    {
        private UnlockManager.Feature m_Feature;

        public PTGroupInfo(string name, int order, UnlockManager.Feature feature, string subPanelType) : base(name, order, subPanelType)
        {
            m_Feature = feature;
        }

        public override string unlockText
        {
            get
            {
                if (m_Feature == UnlockManager.Feature.None)
                    return null;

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
}
#endif
