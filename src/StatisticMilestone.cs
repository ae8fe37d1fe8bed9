/*
 * Turns game statistics into a milestone condition. The chosen statistic, or one element of it, is
 * divided by, added to and reduced by other statistics, shifted by an offset and compared with a
 * target. CheckPassed reads the live statistics and stores the result in the milestone's Data: a
 * raw integer, or for float targets a 0–100 percentage of the target. GetProgressInfo and
 * GetDescriptionImpl read that Data back, remove the offset, rescale with ModifyValue and format
 * localized text. GetTargetType decides which comparison all of them use, and Serialize and
 * Deserialize must keep the same field order.
 */
using System;
using System.Linq;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

public class StatisticMilestone : MilestoneInfo
{
    /// <summary>
    /// Kinds of comparison. Automatic defers to GetTargetType, which infers a kind from whichever
    /// target field is non-zero. Nothing makes CheckPassed mark the milestone passed whenever its
    /// main statistic exists. Total compares a statistic's total and Latest its latest value;
    /// Greater passes at or above the target, Less at or below it.
    /// </summary>
    public enum TargetType
    {
        Automatic,
        Nothing,
        TotalInt_Greater,
        LatestInt_Greater,
        LatestInt_Less,
        TotalFloat_Greater,
        LatestFloat_Greater,
        LatestFloat_Less
    }

    /// <summary>
    /// Suffixes that ModifyValueName appends for the building-type statistics, chosen by array
    /// index; index 2 yields ".Industrial". An index outside the array throws
    /// IndexOutOfRangeException.
    /// </summary>
    private static String[] m_buildingTypeStrings = { "Residential", "Commercial", "Industrial", "Office", "Player" };
    /// <summary>
    /// Suffix table for SpecializationArea, used the same way; index 0 yields ".Farming".
    /// </summary>
    private static String[] m_specializationTypeStrings = { "Farming", "Forestry", "Ore", "Oil", "Leisure", "Tourist", "Organic", "Selfsufficient", "Hightech" };

    /// <summary>
    /// Statistic whose value is tested. It also alone selects the integer unit scaling in
    /// ModifyValue.
    /// </summary>
    public StatisticType m_value = StatisticType.None;
    /// <summary>
    /// Optional terms, combined with m_value as ((value / divider) + add) - subtract. In the label
    /// a None term is left out; in CheckPassed a term is used whenever StatisticsManager returns a
    /// statistic for it.
    /// </summary>
    public StatisticType m_divider = StatisticType.None;
    public StatisticType m_add = StatisticType.None;
    public StatisticType m_subtract = StatisticType.None;
    /// <summary>
    /// Element index into the matching statistic; -1 uses the statistic as a whole.
    /// </summary>
    public Int32 m_arrayIndex = -1;
    public Int32 m_dividerIndex = -1;
    public Int32 m_addIndex = -1;
    public Int32 m_subtractIndex = -1;

    /// <summary>
    /// Added to the computed integer result before it is stored and compared with the raw targets,
    /// then subtracted again from both progress and target for display. Example: offset 100, target
    /// 1100 and statistic 500 store 600, which does not pass and shows as 500 of 1000.
    /// </summary>
    public Int32 m_resultOffsetInt;
    public Int32 m_targetTotalInt;
    public Int32 m_targetLatestInt;

    /// <summary>
    /// Added to the computed float result before comparison. Unlike the integer offset, it is never
    /// subtracted for display.
    /// </summary>
    public Single m_resultOffsetFloat;
    public Single m_targetTotalFloat;
    public Single m_targetLatestFloat;

    /// <summary>
    /// Fixed comparison kind. Automatic, the enum's zero value, lets GetTargetType infer one.
    /// </summary>
    public TargetType m_targetType;

    /// <summary>
    /// On the first call, detected by totalProgress having a null description, fills totalProgress;
    /// otherwise appends one entry to subProgress. Capacity is ensured before writing at m_size,
    /// and m_size is raised only after the entry is filled.
    /// </summary>
    public override void GetLocalizedProgressImpl(Int32 targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress)
    {
        if (totalProgress.m_description == null)
        {
            GetProgressInfo(ref totalProgress);
        }
        else
        {
            subProgress.EnsureCapacity(subProgress.m_size + 1);
            GetProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
            subProgress.m_size++;
        }
    }

    /// <summary>
    /// Builds a label in the same order CheckPassed evaluates the terms, such as
    /// "value.Suffix/divider+add-subtract", then formats into the localized description the target,
    /// minus the integer offset and rescaled by ModifyValue.
    /// </summary>
    public override GeneratedString GetDescriptionImpl(Int32 targetCount)
    {
        String name = m_value.ToString();

        if (m_arrayIndex != -1)
            ModifyValueName(ref name, m_value, m_arrayIndex);

        if (m_divider != StatisticType.None)
        {
            String name2 = m_divider.ToString();

            if (m_dividerIndex != -1)
                ModifyValueName(ref name2, m_divider, m_dividerIndex);

            name = "{0}/{1}".SafeFormat(name, name2);
        }

        if (m_add != StatisticType.None)
        {
            String name2 = m_add.ToString();

            if (m_addIndex != -1)
                ModifyValueName(ref name2, m_add, m_addIndex);

            name = "{0}+{1}".SafeFormat(name, name2);
        }

        if (m_subtract != StatisticType.None)
        {
            String name2 = m_subtract.ToString();

            if (m_subtractIndex != -1)
                ModifyValueName(ref name2, m_subtract, m_subtractIndex);

            name = "{0}-{1}".SafeFormat(name, name2);
        }

        switch (GetTargetType())
        {
            case TargetType.TotalInt_Greater:
                {
                    // The shown target excludes the offset, matching the progress that
                    // GetProgressInfo shows.
                    Int64 target = m_targetTotalInt - m_resultOffsetInt;
                    ModifyValue(ref target);

                    return new GeneratedString.Format(new GeneratedString.Locale("MILESTONE_STAT_TOTAL_DESC", name),
                        new GeneratedString.Long(target));
                }
            case TargetType.LatestInt_Greater:
                {
                    Int64 target = m_targetLatestInt - m_resultOffsetInt;
                    ModifyValue(ref target);

                    return new GeneratedString.Format(new GeneratedString.Locale("MILESTONE_STAT_LATEST_DESC", name),
                        new GeneratedString.Long(target));
                }
            case TargetType.LatestInt_Less:
                {
                    Int64 target = m_targetLatestInt - m_resultOffsetInt;
                    ModifyValue(ref target);

                    return new GeneratedString.Format(new GeneratedString.Locale("MILESTONE_STAT_LATEST_INV_DESC", name),
                        new GeneratedString.Long(target));
                }
            case TargetType.TotalFloat_Greater:
                {
                    // Float targets carry no offset; ModifyValue only scales them by 100 when a
                    // divider is set.
                    Single target = m_targetTotalFloat;
                    ModifyValue(ref target);

                    return new GeneratedString.Format(new GeneratedString.Locale("MILESTONE_STAT_TOTAL_DESC", name),
                        new GeneratedString.Float(target));
                }
            case TargetType.LatestFloat_Greater:
                {
                    Single target = m_targetLatestFloat;
                    ModifyValue(ref target);

                    return new GeneratedString.Format(new GeneratedString.Locale("MILESTONE_STAT_LATEST_DESC", name),
                        new GeneratedString.Float(target));
                }
            case TargetType.LatestFloat_Less:
                {
                    Single target = m_targetLatestFloat;
                    ModifyValue(ref target);

                    return new GeneratedString.Format(new GeneratedString.Locale("MILESTONE_STAT_LATEST_INV_DESC", name),
                        new GeneratedString.Float(target));
                }
        }

        // Reached for Nothing, which has no target to describe.
        return new GeneratedString.String(String.Empty);
    }

    /// <summary>
    /// Fills a progress entry from the stored Data. Integer kinds show the stored progress and the
    /// target, each minus the offset; float kinds rebuild a value from the stored percentage as
    /// percent × target / 100. Progress is clamped to the target unless m_checkDisabled, and a
    /// passed milestone shows exactly the target. m_min, m_max and m_current are set before
    /// ModifyValue runs, so they stay in unscaled units while the texts use scaled ones.
    /// </summary>
    private void GetProgressInfo(ref ProgressInfo info)
    {
        // m_data may be null; each branch then reports not passed, with current 0.
        Data data = m_data;
        String name = m_value.ToString();

        if (m_arrayIndex != -1)
            ModifyValueName(ref name, m_value, m_arrayIndex);

        if (m_divider != StatisticType.None)
        {
            String name2 = m_divider.ToString();

            if (m_dividerIndex != -1)
                ModifyValueName(ref name2, m_divider, m_dividerIndex);

            name = "{0}/{1}".SafeFormat(name, name2);
        }

        if (m_add != StatisticType.None)
        {
            String name2 = m_add.ToString();

            if (m_addIndex != -1)
                ModifyValueName(ref name2, m_add, m_addIndex);

            name = "{0}+{1}".SafeFormat(name, name2);
        }

        if (m_subtract != StatisticType.None)
        {
            String name2 = m_subtract.ToString();

            if (m_subtractIndex != -1)
                ModifyValueName(ref name2, m_subtract, m_subtractIndex);

            name = "{0}-{1}".SafeFormat(name, name2);
        }

        TargetType targetType = GetTargetType();

        switch (targetType)
        {
            case TargetType.TotalInt_Greater:
                {
                    Int64 targetTotalInt = m_targetTotalInt - m_resultOffsetInt;
                    info.m_min = 0;
                    info.m_max = targetTotalInt;

                    Int64 progress;

                    if (data != null)
                    {
                        info.m_passed = (data.m_passedCount != 0);
                        info.m_current = data.m_progress;
                        progress = data.m_progress - m_resultOffsetInt;
                    }
                    else
                    {
                        info.m_passed = false;
                        info.m_current = 0;
                        progress = -m_resultOffsetInt;
                    }

                    // Scaling runs after the offset is removed; for example, PlayerMoney progress
                    // 150000 becomes 1500.
                    ModifyValue(ref targetTotalInt);
                    ModifyValue(ref progress);

                    // Caps the shown number at the target, so an overshoot displays as target of
                    // target; with m_checkDisabled the real value shows.
                    if ((progress > targetTotalInt) && !m_checkDisabled)
                        progress = targetTotalInt;

                    // With a target of zero or below, the bar is left empty.
                    if (targetTotalInt <= 0)
                        info.m_current = 0;

                    // Once passed, the text and the bar both show completion whatever the stored
                    // value is.
                    if (info.m_passed)
                    {
                        progress = targetTotalInt;
                        info.m_current = info.m_max;
                    }

                    info.m_description = Locale.Get("MILESTONE_STAT_TOTAL_DESC", name)
                        .SafeFormat(targetTotalInt);
                    info.m_progress = Locale.Get("MILESTONE_STAT_TOTAL_PROG", name)
                        .SafeFormat(progress, targetTotalInt);
                    break;
                }
            case TargetType.LatestInt_Greater:
            case TargetType.LatestInt_Less:
                {
                    Int64 targetLatestInt = m_targetLatestInt - m_resultOffsetInt;
                    info.m_min = 0;
                    // The bar length is the target's magnitude and at least 1, so a zero target
                    // still has a non-zero range; a target of -5 gives 5.
                    info.m_max = Mathf.Max(1, Mathf.Abs(targetLatestInt));

                    Int64 progress;

                    if (data != null)
                    {
                        info.m_passed = (data.m_passedCount != 0);

                        // The bar fills only when the stored progress has the same sign as the
                        // target. With a target of -5, stored -3 gives current 3, while stored 2
                        // gives 0.
                        if ((targetLatestInt > 0) != (data.m_progress > 0))
                            info.m_current = 0;
                        else
                            info.m_current = Mathf.Abs(data.m_progress);

                        progress = data.m_progress - m_resultOffsetInt;
                    }
                    else
                    {
                        info.m_passed = false;
                        info.m_current = 0;
                        progress = -m_resultOffsetInt;
                    }

                    ModifyValue(ref targetLatestInt);
                    ModifyValue(ref progress);

                    if (targetType == TargetType.LatestInt_Greater)
                    {
                        if ((progress > targetLatestInt) && !m_checkDisabled)
                            progress = targetLatestInt;

                        if (targetLatestInt <= 0)
                            info.m_current = 0;

                        if (info.m_passed)
                        {
                            progress = targetLatestInt;
                            info.m_current = info.m_max;
                        }

                        info.m_description = Locale.Get("MILESTONE_STAT_LATEST_DESC", name)
                            .SafeFormat(targetLatestInt);
                        info.m_progress = Locale.Get("MILESTONE_STAT_LATEST_PROG", name)
                            .SafeFormat(progress, targetLatestInt);
                    }
                    else
                    {
                        // For Less the clamp works from below, so a value under the target shows
                        // as the target.
                        if ((progress < targetLatestInt) && !m_checkDisabled)
                            progress = targetLatestInt;

                        // For Less, a target of zero or above leaves the bar empty.
                        if (targetLatestInt >= 0)
                            info.m_current = 0;

                        if (info.m_passed)
                        {
                            progress = targetLatestInt;
                            info.m_current = info.m_max;
                        }

                        info.m_description = Locale.Get("MILESTONE_STAT_LATEST_INV_DESC", name)
                            .SafeFormat(targetLatestInt);
                        info.m_progress = Locale.Get("MILESTONE_STAT_LATEST_INV_PROG", name)
                            .SafeFormat(progress, targetLatestInt);
                    }
                    break;
                }
            case TargetType.TotalFloat_Greater:
                {
                    Single targetTotalFloat = m_targetTotalFloat;
                    info.m_min = 0;
                    info.m_max = targetTotalFloat;

                    Single progress;

                    if (data != null)
                    {
                        info.m_passed = (data.m_passedCount != 0);
                        // For float kinds the stored progress is a percentage of the target,
                        // turned back into a value here; 60 with a target of 0.5 gives 0.3.
                        info.m_current = (data.m_progress * targetTotalFloat / 100f);
                        progress = (data.m_progress * targetTotalFloat / 100f);
                    }
                    else
                    {
                        info.m_passed = false;
                        info.m_current = 0f;
                        progress = 0f;
                    }

                    // With a divider set, both values are multiplied by 100, so 0.3 of 0.5 shows
                    // as 30 of 50, while m_max and m_current keep 0.5 and 0.3.
                    ModifyValue(ref targetTotalFloat);
                    ModifyValue(ref progress);

                    if ((progress > targetTotalFloat) && !m_checkDisabled)
                        progress = targetTotalFloat;

                    if (targetTotalFloat <= 0)
                        info.m_current = 0;

                    if (info.m_passed)
                    {
                        progress = targetTotalFloat;
                        info.m_current = info.m_max;
                    }

                    info.m_description = Locale.Get("MILESTONE_STAT_TOTAL_DESC", name)
                        .SafeFormat(targetTotalFloat);
                    info.m_progress = Locale.Get("MILESTONE_STAT_TOTAL_PROG", name)
                        .SafeFormat(progress, targetTotalFloat);
                    break;
                }
            case TargetType.LatestFloat_Greater:
            case TargetType.LatestFloat_Less:
                {
                    Single targetLatestFloat = m_targetLatestFloat;
                    info.m_min = 0;
                    // The 0.01 floor keeps the bar range non-zero for a zero target.
                    info.m_max = Mathf.Max(0.01f, Mathf.Abs(targetLatestFloat));

                    Single progress;

                    if (data != null)
                    {
                        info.m_passed = (data.m_passedCount != 0);
                        info.m_current = Mathf.Abs(data.m_progress * targetLatestFloat / 100f);
                        // For a percentage between 0 and 100 as CheckPassed stores it, the rebuilt
                        // value lies between 0 and the target; stored 100 with a target of -0.5
                        // gives -0.5.
                        progress = (data.m_progress * targetLatestFloat / 100f);
                    }
                    else
                    {
                        info.m_passed = false;
                        info.m_current = 0f;
                        progress = 0f;
                    }

                    ModifyValue(ref targetLatestFloat);
                    ModifyValue(ref progress);

                    if (targetType == TargetType.LatestFloat_Greater)
                    {
                        if ((progress > targetLatestFloat) && !m_checkDisabled)
                            progress = targetLatestFloat;

                        if (targetLatestFloat <= 0)
                            info.m_current = 0;

                        if (info.m_passed)
                        {
                            progress = targetLatestFloat;
                            info.m_current = info.m_max;
                        }

                        info.m_description = Locale.Get("MILESTONE_STAT_LATEST_DESC", name)
                            .SafeFormat(targetLatestFloat);
                        info.m_progress = Locale.Get("MILESTONE_STAT_LATEST_PROG", name)
                            .SafeFormat(progress, targetLatestFloat);
                    }
                    else
                    {
                        if ((progress < targetLatestFloat) && !m_checkDisabled)
                            progress = targetLatestFloat;

                        if (targetLatestFloat >= 0)
                            info.m_current = 0;

                        if (info.m_passed)
                        {
                            progress = targetLatestFloat;
                            info.m_current = info.m_max;
                        }

                        info.m_description = Locale.Get("MILESTONE_STAT_LATEST_INV_DESC", name)
                            .SafeFormat(targetLatestFloat);
                        info.m_progress = Locale.Get("MILESTONE_STAT_LATEST_INV_PROG", name)
                            .SafeFormat(progress, targetLatestFloat);
                    }
                    break;
                }
        }

        // The entry lists no prefabs, so any already in a supplied list are removed.
        if (info.m_prefabs != null)
            info.m_prefabs.Clear();
    }

    /// <summary>
    /// Appends a readable suffix for the element that arrayIndex selects, taken from a string table
    /// or an enum name; statistics not listed keep their name. Example: StudentCount with index 0
    /// becomes "StudentCount.Level1".
    /// </summary>
    public static void ModifyValueName(ref String name, StatisticType type, Int32 arrayIndex)
    {
        switch (type)
        {
            case StatisticType.CitizenHealth:
            case StatisticType.CitizenHappiness:
            case StatisticType.AbandonedBuildings:
            case StatisticType.BuildingArea:
                name = "{0}.{1}".SafeFormat(name, m_buildingTypeStrings[arrayIndex]);
                break;

            case StatisticType.SpecializationArea:
                name = "{0}.{1}".SafeFormat(name, m_specializationTypeStrings[arrayIndex]);
                break;

            case StatisticType.ImmaterialResource:
                name = "{0}.{1}".SafeFormat(name, (ImmaterialResourceManager.Resource)arrayIndex);
                break;

            case StatisticType.ServiceIncome:
            case StatisticType.ServiceExpenses:
                // The index is shifted by one, so index 0 names the Service enum value 1.
                name = "{0}.{1}".SafeFormat(name, (ItemClass.Service)(arrayIndex + 1));
                break;

            case StatisticType.StudentCount:
                name = "{0}.Level{1}".SafeFormat(name, arrayIndex + 1);
                break;

            case StatisticType.EducatedCount:
            case StatisticType.Unemployed:
            case StatisticType.EligibleWorkers:
                name = "{0}.{1}".SafeFormat(name, (Citizen.Education)arrayIndex);
                break;

            case StatisticType.PassengerCount:
                name = "{0}.{1}".SafeFormat(name, (TransportInfo.TransportType)arrayIndex);
                break;
        }
    }

    /// <summary>
    /// Converts an integer to display units according to m_value alone, ignoring the other terms;
    /// statistics not listed pass through unchanged. Integer division truncates.
    /// </summary>
    private void ModifyValue(ref Int64 value)
    {
        switch (m_value)
        {
            // MONETARY
            case StatisticType.PlayerMoney:
            case StatisticType.PlayerDebt:
            case StatisticType.ServiceIncome:
            case StatisticType.ServiceExpenses:
            case StatisticType.CityValue:
                // For example, 150000 becomes 1500 and 199 becomes 1.
                value = value / 100;
                break;

            // ELECTRICITY
            case StatisticType.ElectricityCapacity:
            case StatisticType.RenewableElectricity:
            case StatisticType.PollutingElectricity:
                // Multiplying before dividing keeps precision: 500 becomes 8000 / 1000 = 8,
                // whereas 500 / 1000 * 16 would give 0.
                value = (value * 16) / 1000;
                break;

            case StatisticType.WaterCapacity:
            case StatisticType.SewageCapacity:
            case StatisticType.IncinerationCapacity:
                // For example, 10 becomes 160.
                value = (value * 16);
                break;
        }
    }

    /// <summary>
    /// Float values are rescaled only when a divider is set; 0.25 becomes 25.
    /// </summary>
    private void ModifyValue(ref Single value)
    {
        if (m_divider != StatisticType.None)
            value = value * 100;
    }

    /// <summary>
    /// Recomputes progress from the live statistics, stores it in the milestone's Data and returns
    /// that Data. An already-passed milestone is left untouched unless m_canRelock is set.
    /// forceUnlock and forceRelock replace the computation, and forceUnlock takes priority.
    /// </summary>
    public override Data CheckPassed(Boolean forceUnlock, Boolean forceRelock)
    {
        Data data = GetData();

        if ((data.m_passedCount != 0) && !m_canRelock)
            return data;

        if (forceUnlock)
        {
            // Stores this fixed progress and keeps an existing passed count, raising it to 1 if it
            // was 0.
            data.m_progress = 1000000000000000000L;
            data.m_passedCount = Mathf.Max(1, data.m_passedCount);
        }
        else if (forceRelock)
        {
            data.m_progress = 0;
            data.m_passedCount = 0;
        }
        else
        {
            StatisticBase value = StatisticsManager.instance.Get(m_value);
            StatisticBase divider = StatisticsManager.instance.Get(m_divider);
            StatisticBase add = StatisticsManager.instance.Get(m_add);
            StatisticBase subtract = StatisticsManager.instance.Get(m_subtract);

            // Elements are resolved only for statistics that exist; an index of -1 keeps the whole
            // statistic.
            if (value != null && m_arrayIndex != -1)
                value = value.Get(m_arrayIndex);

            if (divider != null && m_dividerIndex != -1)
                divider = divider.Get(m_dividerIndex);

            if (add != null && m_addIndex != -1)
                add = add.Get(m_addIndex);

            if (subtract != null && m_subtractIndex != -1)
                subtract = subtract.Get(m_subtractIndex);

            // Without the main statistic, the milestone is reset to not passed with zero progress.
            if (value != null)
            {
                TargetType targetType = GetTargetType();

                switch (targetType)
                {
                    case TargetType.TotalInt_Greater:
                        {
                            Int64 temp_value = value.GetTotalInt64();

                            // Integer division truncates (7 / 2 = 3). A divider that reads zero is
                            // skipped, leaving the value undivided rather than throwing
                            // DivideByZeroException.
                            if (divider != null)
                            {
                                Int64 temp_divider = divider.GetTotalInt64();

                                if (temp_divider != 0)
                                    temp_value /= temp_divider;
                            }

                            if (add != null)
                                temp_value += add.GetTotalInt64();

                            if (subtract != null)
                                temp_value -= subtract.GetTotalInt64();

                            // The offset is added last, and the comparison below uses the raw
                            // target; GetProgressInfo subtracts the offset from both for display.
                            temp_value += m_resultOffsetInt;

                            data.m_progress = temp_value;
                            // The pass flag is recomputed on each call, so a relockable milestone
                            // drops back to 0 when the value falls below the target.
                            data.m_passedCount = (temp_value >= m_targetTotalInt) ? 1 : 0;
                            break;
                        }
                    case TargetType.LatestInt_Greater:
                    case TargetType.LatestInt_Less:
                        {
                            Int64 temp_value = value.GetLatestInt64();

                            if (divider != null)
                            {
                                Int64 temp_divider = divider.GetLatestInt64();

                                if (temp_divider != 0)
                                    temp_value /= temp_divider;
                            }

                            if (add != null)
                                temp_value += add.GetLatestInt64();

                            if (subtract != null)
                                temp_value -= subtract.GetLatestInt64();

                            temp_value += m_resultOffsetInt;

                            data.m_progress = temp_value;

                            // Both comparisons are inclusive: Greater passes at or above the
                            // target, Less at or below it.
                            if (targetType == TargetType.LatestInt_Greater)
                                data.m_passedCount = (temp_value >= m_targetLatestInt) ? 1 : 0;
                            else
                                data.m_passedCount = (temp_value <= m_targetLatestInt) ? 1 : 0;

                            break;
                        }
                    case TargetType.TotalFloat_Greater:
                        {
                            Single temp_value = value.GetTotalFloat();

                            if (divider != null)
                            {
                                Single temp_divider = divider.GetTotalFloat();

                                if (temp_divider != 0f)
                                    temp_value /= temp_divider;
                            }

                            if (add != null)
                                temp_value += add.GetTotalFloat();

                            if (subtract != null)
                                temp_value -= subtract.GetTotalFloat();

                            temp_value += m_resultOffsetFloat;

                            // Float progress is stored as a whole percentage of the target,
                            // clamped to 0–100: 0.3 against 0.5 gives 60, and 0.7 against 0.5
                            // gives 100.
                            data.m_passedCount = (temp_value >= m_targetTotalFloat) ? 1 : 0;

                            // A zero target would divide by zero, so the stored progress becomes
                            // the pass flag, 0 or 1.
                            if (m_targetTotalFloat != 0)
                                data.m_progress = Mathf.FloorToInt(Mathf.Clamp01(temp_value / m_targetTotalFloat) * 100);
                            else
                                data.m_progress = data.m_passedCount;

                            break;
                        }
                    case TargetType.LatestFloat_Greater:
                    case TargetType.LatestFloat_Less:
                        {
                            Single temp_value = value.GetLatestFloat();

                            if (divider != null)
                            {
                                Single temp_divider = divider.GetLatestFloat();

                                if (temp_divider != 0f)
                                    temp_value /= temp_divider;
                            }

                            if (add != null)
                                temp_value += add.GetLatestFloat();

                            if (subtract != null)
                                temp_value -= subtract.GetLatestFloat();

                            temp_value += m_resultOffsetFloat;

                            if (targetType == TargetType.LatestFloat_Greater)
                                data.m_passedCount = (temp_value >= m_targetLatestFloat) ? 1 : 0;
                            else
                                data.m_passedCount = (temp_value <= m_targetLatestFloat) ? 1 : 0;

                            // A negative Less target gives a positive ratio while both values
                            // share a sign: -0.2 against -0.5 gives 40, and an opposite sign
                            // clamps to 0.
                            if (m_targetLatestFloat != 0f)
                                data.m_progress = Mathf.FloorToInt(Mathf.Clamp01(temp_value / m_targetLatestFloat) * 100);
                            else
                                data.m_progress = data.m_passedCount;

                            break;
                        }
                    // Handles Nothing: it passes whenever the main statistic exists, the same as
                    // forceUnlock.
                    default:
                        // TargetType.Nothing
                        data.m_progress = 1000000000000000000L;
                        data.m_passedCount = Mathf.Max(1, data.m_passedCount);
                        break;
                }
            }
            else
            {
                data.m_progress = 0;
                data.m_passedCount = 0;
            }
        }

        return data;
    }

    /// <summary>
    /// This field order is the stream format, and Deserialize reads in exactly this order. The add
    /// term and the target type come after the twelve older fields.
    /// </summary>
    public override void Serialize(DataSerializer s)
    {
        base.Serialize(s);
        s.WriteInt8((Int32)m_value);
        s.WriteInt8((Int32)m_divider);
        s.WriteInt8((Int32)m_subtract);
        s.WriteInt8(m_arrayIndex);
        s.WriteInt8(m_dividerIndex);
        s.WriteInt8(m_subtractIndex);
        s.WriteInt32(m_resultOffsetInt);
        s.WriteInt32(m_targetTotalInt);
        s.WriteInt32(m_targetLatestInt);
        s.WriteFloat(m_resultOffsetFloat);
        s.WriteFloat(m_targetTotalFloat);
        s.WriteFloat(m_targetLatestFloat);

        // Added Add
        s.WriteInt8((Int32)m_add);
        s.WriteInt8(m_addIndex);
        // Added TargetType
        s.WriteInt8((Int32)m_targetType);
    }

    /// <summary>
    /// Reads in Serialize's order. The add term is read only from streams of version 294 or later,
    /// and the target type only from version 278 or later.
    /// </summary>
    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);
        m_value = (StatisticType)s.ReadInt8();
        m_divider = (StatisticType)s.ReadInt8();
        m_subtract = (StatisticType)s.ReadInt8();
        m_arrayIndex = s.ReadInt8();
        m_dividerIndex = s.ReadInt8();
        m_subtractIndex = s.ReadInt8();
        m_resultOffsetInt = s.ReadInt32();
        m_targetTotalInt = s.ReadInt32();
        m_targetLatestInt = s.ReadInt32();
        m_resultOffsetFloat = s.ReadFloat();
        m_targetTotalFloat = s.ReadFloat();
        m_targetLatestFloat = s.ReadFloat();

        if (s.version >= 294U)
        {
            // Added Add
            m_add = (StatisticType)s.ReadInt8();
            m_addIndex = s.ReadInt8();
        }
        else
        {
            // Without a stored add term, the term is None with index -1, so the label and
            // calculation leave it out.
            m_add = StatisticType.None;
            m_addIndex = -1;
        }
        if (s.version >= 278U)
        {
            // Added TargetType
            m_targetType = (TargetType)s.ReadInt8();
        }
        else
        {
            // Streams below version 278 carry a boolean here, which is read and discarded so that
            // later reads stay aligned; Automatic then infers the kind from the targets.
            m_targetType = TargetType.Automatic;
            s.ReadBool();
        }
    }

    /// <summary>
    /// Returns a 0–1 fraction from the stored Data. It checks the target fields in the same order
    /// as automatic inference: integer targets divide the stored progress by the raw target, and
    /// float targets convert the stored percentage. Stored 600 with m_targetTotalInt 1100 gives
    /// about 0.55, and a stored 60 for a float target gives 0.6. Missing Data gives 0, passed Data
    /// gives 1, and with no target set the result is 1.
    /// </summary>
    public override Single GetProgress()
    {
        Data data = m_data;

        if (data == null)
            return 0f;

        if (data.m_passedCount != 0)
            return 1f;

        if (m_targetTotalInt != 0)
            return Mathf.Clamp01((Single)data.m_progress / (Single)m_targetTotalInt);

        if (m_targetLatestInt != 0)
            return Mathf.Clamp01((Single)data.m_progress / (Single)m_targetLatestInt);

        if (m_targetTotalFloat != 0f)
            return data.m_progress * 0.01f;

        if (m_targetLatestFloat != 0f)
            return data.m_progress * 0.01f;

        // TargetType.Nothing
        return 1f;
    }

    /// <summary>
    /// An explicit m_targetType wins. Otherwise the first non-zero target in this order decides,
    /// and the sign of a latest target picks the comparison; total 0 with latest -5 gives
    /// LatestInt_Less. When every target is zero the result is Nothing.
    /// </summary>
    private TargetType GetTargetType()
    {
        if (m_targetType != TargetType.Automatic)
            return m_targetType;

        if (m_targetTotalInt != 0)
            return TargetType.TotalInt_Greater;

        if (m_targetLatestInt > 0)
            return TargetType.LatestInt_Greater;

        if (m_targetLatestInt < 0)
            return TargetType.LatestInt_Less;

        if (m_targetTotalFloat != 0f)
            return TargetType.TotalFloat_Greater;

        if (m_targetLatestFloat > 0f)
            return TargetType.LatestFloat_Greater;

        if (m_targetLatestFloat < 0f)
            return TargetType.LatestFloat_Less;

        return TargetType.Nothing;
    }
}
