/*
 * Builds the district tool's scroll panel for whichever category tab is active: painting modes, or
 * one of four specialization groups. RefreshPanel creates one button per entry through two
 * SpawnEntry overloads. Each overload stores either an UnlockManager.Feature or a
 * DistrictPolicies.Policies value in the button's objectUserData and composes a tooltip with
 * milestone unlock details. OnButtonClicked reads the same category string and that stored value
 * to switch to DistrictTool and set its layer, mode and specialization. OnTooltipHover reads the
 * stored value again to refresh unlock progress, so the value type stored for each category must
 * stay consistent across all three methods.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;

public sealed class DistrictPanel : GeneratedScrollPanel
{
    /// <summary>
    /// Mode entries in array order. OnButtonClicked maps a button back to an index here, so every
    /// painting block in RefreshPanel must iterate this whole array in this order.
    /// </summary>
    readonly PositionData<DistrictTool.Mode>[] kModes = Utils.GetOrderedEnumData<DistrictTool.Mode>();
    /// <summary>
    /// Each policy array is filtered by the group string passed to GetOrderedEnumData. RefreshPanel
    /// also skips any entry whose policy is not loaded in DistrictManager.
    /// </summary>
    readonly PositionData<DistrictPolicies.Policies>[] kIndustryPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Industry");
    readonly PositionData<DistrictPolicies.Policies>[] kCommercialPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Commercial");
    readonly PositionData<DistrictPolicies.Policies>[] kResidentialPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Residential");
    readonly PositionData<DistrictPolicies.Policies>[] kOfficePolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Office");

    public override ItemClass.Service service
    {
        get { return ItemClass.Service.None; }
    }

    public override UIVerticalAlignment buttonsAlignment
    {
        get { return UIVerticalAlignment.Bottom; }
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();

        // These category strings match the group names created by DistrictGroupPanel. An unmatched
        // category leaves only what base.RefreshPanel spawned.
        if (category == "DistrictSpecializationPaint")
        {
            // Base district painting entries. They are always spawned, enabled once the Districts
            // feature is unlocked, and each carries the Districts feature as user data.
            for (int i = 0; i < kModes.Length; i++)
                SpawnEntry(
                    kModes[i].enumName,
                    ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Districts),
                    UnlockManager.Feature.Districts);

            // The park-area and industry-area blocks repeat every mode with a name suffix, each
            // block kModes.Length long. The panel therefore holds one, two or three times
            // kModes.Length buttons, depending on which DLC is owned.
            if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
            {
                for (int i = 0; i < kModes.Length; i++)
                    SpawnEntry(
                        kModes[i].enumName + "Parks",
                        ToolsModifierControl.IsUnlocked(UnlockManager.Feature.ParkAreas),
                        UnlockManager.Feature.ParkAreas);
            }

            if (SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC))
            {
                for (int i = 0; i < kModes.Length; i++)
                    SpawnEntry(
                        kModes[i].enumName + "Industry",
                        ToolsModifierControl.IsUnlocked(UnlockManager.Feature.IndustryAreas),
                        UnlockManager.Feature.IndustryAreas);
            }
        }
        else if (category == "DistrictSpecializationIndustrial")
        {
            for (int i = 0; i < kIndustryPolicies.Length; i++)
            {
                // A policy that is not loaded gets no button. A spawned one is enabled only when
                // both the Specialization policy type and that policy itself are unlocked.
                if (Singleton<DistrictManager>.instance.IsPolicyLoaded(kIndustryPolicies[i].enumValue))
                    SpawnEntry(
                        "Specialization" + kIndustryPolicies[i].enumName,
                        ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization) && ToolsModifierControl.IsUnlocked(kIndustryPolicies[i].enumValue),
                        kIndustryPolicies[i].enumValue);
            }

            // The clearing entry is spawned after the loop regardless of which policies loaded,
            // and is gated only by the Specialization type unlock. OnButtonClicked turns its None
            // policy into Unspecialize.
            SpawnEntry(
                "SpecializationNone",
                ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization),
                DistrictPolicies.Policies.None);
        }
        else if (category == "DistrictSpecializationCommercial")
        {
            for (int i = 0; i < kCommercialPolicies.Length; i++)
            {
                if (Singleton<DistrictManager>.instance.IsPolicyLoaded(kCommercialPolicies[i].enumValue))
                    SpawnEntry(
                        "Specialization" + kCommercialPolicies[i].enumName,
                        ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization) && ToolsModifierControl.IsUnlocked(kCommercialPolicies[i].enumValue),
                        kCommercialPolicies[i].enumValue);
            }

            // Each specialization group has its own clearing entry name, so that entry's title,
            // description and sprite are looked up separately.
            SpawnEntry(
                "SpecializationCommercialNone",
                ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization),
                DistrictPolicies.Policies.None);
        }
        else if (category == "DistrictSpecializationResidential")
        {
            for (int i = 0; i < kResidentialPolicies.Length; i++)
            {
                if (Singleton<DistrictManager>.instance.IsPolicyLoaded(kResidentialPolicies[i].enumValue))
                    SpawnEntry(
                        "Specialization" + kResidentialPolicies[i].enumName,
                        ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization) && ToolsModifierControl.IsUnlocked(kResidentialPolicies[i].enumValue),
                        kResidentialPolicies[i].enumValue);
            }

            SpawnEntry(
                "SpecializationResidentialNone",
                ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization),
                DistrictPolicies.Policies.None);
        }
        else if (category == "DistrictSpecializationOffice")
        {
            for (int i = 0; i < kOfficePolicies.Length; i++)
            {
                if (Singleton<DistrictManager>.instance.IsPolicyLoaded(kOfficePolicies[i].enumValue))
                    SpawnEntry(
                        "Specialization" + kOfficePolicies[i].enumName,
                        ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization) && ToolsModifierControl.IsUnlocked(kOfficePolicies[i].enumValue),
                        kOfficePolicies[i].enumValue);
            }

            SpawnEntry(
                "SpecializationOfficeNone",
                ToolsModifierControl.IsUnlocked(DistrictPolicies.Types.Specialization),
                DistrictPolicies.Policies.None);
        }
    }

    /// <summary>
    /// Dispatches on the same category string as RefreshPanel. objectUserData is cast to Feature
    /// only in the painting category and to Policies otherwise, matching the overload that spawned
    /// the button.
    /// </summary>
    protected override void OnButtonClicked(UIComponent comp)
    {
        if (category == "DistrictSpecializationPaint")
        {
            var tool = ToolsModifierControl.SetTool<DistrictTool>();
            // SetTool may return null, in which case the click changes nothing, including the
            // option panel.
            if (tool != null)
            {
                ShowDistrictOptionPanel();

                // Each painting block holds kModes.Length buttons in array order, so the remainder
                // of the button's zOrder picks the mode in any block. With four modes, zOrder 6
                // gives 6 % 4 = 2, the third mode. This relies on zOrder following spawn order.
                tool.m_mode = kModes[comp.zOrder % kModes.Length].enumValue;

                var feature = (UnlockManager.Feature)comp.objectUserData;
                // The feature stored at spawn tells the blocks apart. Park areas and industry
                // areas both paint the Parks layer but with different park types, while the base
                // block paints Districts.
                if (feature == UnlockManager.Feature.ParkAreas)
                {
                    tool.m_layer = DistrictTool.Layer.Parks;
                    tool.m_parkType = DistrictPark.ParkType.Generic;
                }
                else if (feature == UnlockManager.Feature.IndustryAreas)
                {
                    tool.m_layer = DistrictTool.Layer.Parks;
                    tool.m_parkType = DistrictPark.ParkType.Industry;
                }
                else
                {
                    // This branch leaves m_parkType as it was.
                    tool.m_layer = DistrictTool.Layer.Districts;
                }
            }
        }
        else if (category == "DistrictSpecializationIndustrial")
        {
            var policy = (DistrictPolicies.Policies)comp.objectUserData;

            var tool = ToolsModifierControl.SetTool<DistrictTool>();
            if (tool != null)
            {
                // Specialization clicks hide the district option panel that the painting branch
                // shows.
                HideDistrictOptionPanel();

                tool.m_layer = DistrictTool.Layer.Districts;
                // A real policy selects Specialize with that policy. The None entry selects
                // Unspecialize, and m_specialization gets a fixed policy instead of None.
                if (policy != DistrictPolicies.Policies.None)
                {
                    tool.m_mode = DistrictTool.Mode.Specialize;
                    tool.m_specialization = policy;
                }
                else
                {
                    tool.m_mode = DistrictTool.Mode.Unspecialize;
                    tool.m_specialization = DistrictPolicies.Policies.Forest;
                }
            }
        }
        else if (category == "DistrictSpecializationCommercial")
        {
            var policy = (DistrictPolicies.Policies)comp.objectUserData;

            var tool = ToolsModifierControl.SetTool<DistrictTool>();
            if (tool != null)
            {
                HideDistrictOptionPanel();

                tool.m_layer = DistrictTool.Layer.Districts;
                if (policy != DistrictPolicies.Policies.None)
                {
                    tool.m_mode = DistrictTool.Mode.Specialize;
                    tool.m_specialization = policy;
                }
                else
                {
                    // Each group assigns its own fixed policy when unspecializing, just as the
                    // industrial branch does.
                    tool.m_mode = DistrictTool.Mode.Unspecialize;
                    tool.m_specialization = DistrictPolicies.Policies.Leisure;
                }
            }
        }
        else if (category == "DistrictSpecializationResidential")
        {
            var policy = (DistrictPolicies.Policies)comp.objectUserData;

            var tool = ToolsModifierControl.SetTool<DistrictTool>();
            if (tool != null)
            {
                HideDistrictOptionPanel();

                tool.m_layer = DistrictTool.Layer.Districts;
                if (policy != DistrictPolicies.Policies.None)
                {
                    tool.m_mode = DistrictTool.Mode.Specialize;
                    tool.m_specialization = policy;
                }
                else
                {
                    tool.m_mode = DistrictTool.Mode.Unspecialize;
                    tool.m_specialization = DistrictPolicies.Policies.Selfsufficient;
                }
            }
        }
        else if (category == "DistrictSpecializationOffice")
        {
            var policy = (DistrictPolicies.Policies)comp.objectUserData;

            var tool = ToolsModifierControl.SetTool<DistrictTool>();
            if (tool != null)
            {
                HideDistrictOptionPanel();

                tool.m_layer = DistrictTool.Layer.Districts;
                if (policy != DistrictPolicies.Policies.None)
                {
                    tool.m_mode = DistrictTool.Mode.Specialize;
                    tool.m_specialization = policy;
                }
                else
                {
                    tool.m_mode = DistrictTool.Mode.Unspecialize;
                    tool.m_specialization = DistrictPolicies.Policies.Hightech;
                }
            }
        }
    }

    /// <summary>
    /// Builds a painting-mode button. Title, sprite and description are localized by entry name,
    /// and the Locked field records whether the button starts disabled.
    /// </summary>
    void SpawnEntry(string name, bool enabled, UnlockManager.Feature feature)
    {
        var tooltip = TooltipHelper.Format(LocaleFormatter.Title, Locale.Get("DISTRICT_TITLE", name),
            LocaleFormatter.Sprite, name,
            LocaleFormatter.Text, Locale.Get("DISTRICT_DESC", name),
            LocaleFormatter.Locked, (!enabled).ToString());

        // Unlock details are appended only when UnlockManager exists. Otherwise the tooltip
        // carries just the basic fields.
        if (Singleton<UnlockManager>.exists)
        {
            MilestoneInfo feature_milestone = null;
            // Feature.None leaves the milestone null, and that null is still passed to
            // GetUnlockingInfo to fill the out strings.
            if (feature != UnlockManager.Feature.None)
                feature_milestone = Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[(int)feature];

            string unlockPopulationCurrent;
            string unlockPopulationProgressText;
            string unlockPopulationTarget;
            string unlockDesc;
            string lockedInfo;
            ToolsModifierControl.GetUnlockingInfo(feature_milestone, out unlockDesc, out unlockPopulationCurrent, out unlockPopulationTarget, out unlockPopulationProgressText, out lockedInfo);

            var tooltip_locked = TooltipHelper.Format(LocaleFormatter.LockedInfo, lockedInfo,
                LocaleFormatter.UnlockDesc, unlockDesc,
                LocaleFormatter.UnlockPopulationProgressText, unlockPopulationProgressText,
                LocaleFormatter.UnlockPopulationTarget, unlockPopulationTarget,
                LocaleFormatter.UnlockPopulationCurrent, unlockPopulationCurrent);
            tooltip = TooltipHelper.Append(tooltip, tooltip_locked);
        }

        // The base SpawnEntry returns the created component. Storing the feature in its
        // objectUserData lets OnButtonClicked and OnTooltipHover read it back. The sprite name is
        // the entry name prefixed with "District".
        SpawnEntry(name, tooltip, "District" + name, null, tooltipBox, enabled).objectUserData = feature;
    }

    /// <summary>
    /// Same layout as the feature overload, except that the milestone comes from the specialization
    /// table and the policy is stored as user data.
    /// </summary>
    void SpawnEntry(string name, bool enabled, DistrictPolicies.Policies policy)
    {
        var tooltip = TooltipHelper.Format(LocaleFormatter.Title, Locale.Get("DISTRICT_TITLE", name),
            LocaleFormatter.Sprite, name,
            LocaleFormatter.Text, Locale.Get("DISTRICT_DESC", name),
            LocaleFormatter.Locked, (!enabled).ToString());

        if (Singleton<UnlockManager>.exists)
        {
            MilestoneInfo policy_milestone = null;
            if (policy != DistrictPolicies.Policies.None)
                policy_milestone = Singleton<UnlockManager>.instance.m_properties.m_SpecializationMilestones[(int)policy & 31];

            string unlockPopulationCurrent;
            string unlockPopulationProgressText;
            string unlockPopulationTarget;
            string unlockDesc;
            string lockedInfo;
            ToolsModifierControl.GetUnlockingInfo(policy_milestone, out unlockDesc, out unlockPopulationCurrent, out unlockPopulationTarget, out unlockPopulationProgressText, out lockedInfo);

            var tooltip_locked = TooltipHelper.Format(LocaleFormatter.LockedInfo, lockedInfo,
                LocaleFormatter.UnlockDesc, unlockDesc,
                LocaleFormatter.UnlockPopulationProgressText, unlockPopulationProgressText,
                LocaleFormatter.UnlockPopulationTarget, unlockPopulationTarget,
                LocaleFormatter.UnlockPopulationCurrent, unlockPopulationCurrent);
            tooltip = TooltipHelper.Append(tooltip, tooltip_locked);
        }

        SpawnEntry(name, tooltip, "District" + name, null, tooltipBox, enabled).objectUserData = policy;
    }

    /// <summary>
    /// Recomputes unlock progress on each hover, so the tooltip reflects the current milestone
    /// state rather than the values captured when the button was spawned.
    /// </summary>
    public override void OnTooltipHover(UIComponent comp, UIMouseEventParameter p)
    {
        if (Singleton<UnlockManager>.exists)
        {
            var button = p.source as UIButton;
            // Nothing is updated unless the source is a button whose tooltip box is currently
            // showing.
            if (button != null && button.tooltipBox.isVisible)
            {
                MilestoneInfo milestone = null;
                // The category decides how objectUserData is cast, mirroring the spawn overloads:
                // features in the painting tab, policies everywhere else.
                if (category == "DistrictSpecializationPaint")
                {
                    var feature = (UnlockManager.Feature)button.objectUserData;
                    if (feature != UnlockManager.Feature.None)
                        milestone = Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[(int)feature];
                }
                else
                {
                    var policy = (DistrictPolicies.Policies)button.objectUserData;
                    if (policy != DistrictPolicies.Policies.None)
                        milestone = Singleton<UnlockManager>.instance.m_properties.m_SpecializationMilestones[(int)policy & 31];
                }

                string unlockPopulationCurrent;
                string unlockPopulationProgressText;
                string unlockPopulationTarget;
                string lockedInfo;
                string unlockDesc;
                ToolsModifierControl.GetUnlockingInfo(milestone, out unlockDesc, out unlockPopulationCurrent, out unlockPopulationTarget, out unlockPopulationProgressText, out lockedInfo);

                // Replace swaps only the named fields inside the existing tooltip string. Title,
                // sprite and description stay as they were formatted at spawn.
                button.tooltip = TooltipHelper.Replace(button.tooltip,
                    LocaleFormatter.UnlockDesc, unlockDesc,
                    LocaleFormatter.Locked, lockedInfo,
                    LocaleFormatter.LockedInfo, lockedInfo,
                    LocaleFormatter.UnlockPopulationProgressText, unlockPopulationProgressText,
                    LocaleFormatter.UnlockPopulationCurrent, unlockPopulationCurrent);
                // Makes the changed text show on the tooltip that is already visible.
                button.RefreshTooltip();
            }
        }
    }
}
