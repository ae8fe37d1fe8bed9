/*
 * Tests whether the current tax rates of the selected zones fall within a range. Residential and
 * commercial count as two subservices each and industrial and office as one, for at most six.
 * CheckPassed builds the range, either the configured bounds or bounds relative to the rates of
 * the subtracted zones, counts the subservices inside it and stores that count in Data.
 * GetProgressInfo and GetProgress report that count against the same total.
 */
using System;
using System.Linq;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework;
using UnityEngine;

public class TaxMilestone : MilestoneInfo
{
    /// <summary>
    /// Zones whose rates are tested and counted toward progress.
    /// </summary>
    public Boolean m_residential = true;
    public Boolean m_commercial = true;
    public Boolean m_industrial = true;
    public Boolean m_office = true;

    /// <summary>
    /// Zones whose current rates anchor the range; when any is set, m_minTaxes and m_maxTaxes act
    /// as offsets from those rates.
    /// </summary>
    public Boolean m_subtractResidential;
    public Boolean m_subtractCommercial;
    public Boolean m_subtractIndustrial;
    public Boolean m_subtractOffice;

    /// <summary>
    /// Inclusive bounds on a tax rate, or offsets from the subtracted zones' rates.
    /// </summary>
    public Int32 m_minTaxes;
    public Int32 m_maxTaxes;

    /// <summary>
    /// The first call, detected by a null description, fills totalProgress; later calls append one
    /// entry to subProgress after ensuring capacity.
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

    private void GetProgressInfo(ref ProgressInfo info)
    {
        Data data = m_data;

        Int64 progress = 0;
        Int32 count = 0;

        if (m_residential)
            count += 2;

        if (m_commercial)
            count += 2;

        if (m_industrial)
            count += 1;

        if (m_office)
            count += 1;

        info.m_min = 0;
        // The total matches CheckPassed's count: 2 + 2 + 1 + 1 = 6 with every zone selected.
        info.m_max = count;

        if (data != null)
        {
            info.m_passed = (data.m_passedCount != 0);
            info.m_current = data.m_progress;
            progress = data.m_progress;
        }
        else
        {
            info.m_passed = false;
            info.m_current = 0;
            progress = 0;
        }

        info.m_description = Locale.Get("MILESTONE_TAXES_MAX_DESC").SafeFormat(m_maxTaxes);
        info.m_progress = Locale.Get("MILESTONE_TAXES_MAX_PROG").SafeFormat(progress, count);

        // The entry lists no prefabs, so any already in a supplied list are removed.
        if (info.m_prefabs != null)
            info.m_prefabs.Clear();
    }

    public override Data CheckPassed(Boolean forceUnlock, Boolean forceRelock)
    {
        Data data = GetData();

        // An already-passed milestone is left as it is unless it can relock.
        if ((data.m_passedCount != 0) && !m_canRelock)
            return data;

        if (forceUnlock)
        {
            // 6 equals the count with every zone selected.
            data.m_progress = 6L;
            data.m_passedCount = Mathf.Max(1, data.m_passedCount);
        }
        else if (forceRelock)
        {
            data.m_progress = 0;
            data.m_passedCount = 0;
        }
        else
        {
            Int64 progress = 0;
            // The range is the configured bounds, or, when zones are subtracted, those bounds around
            // each subtracted zone's current rate, narrowed by each in turn.
            Boolean subtract = m_subtractResidential || m_subtractCommercial || m_subtractIndustrial || m_subtractOffice;
            Int32 minTaxes = subtract ? Int32.MinValue : m_minTaxes;
            Int32 maxTaxes = subtract ? Int32.MaxValue : m_maxTaxes;

            // Example: offsets -1 and 1, with residential low at 9 and high at 11, narrow the
            // range to [10, 10].
            if (m_subtractResidential)
            {
                CheckRate(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow, ref minTaxes, ref maxTaxes);
                CheckRate(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHigh, ref minTaxes, ref maxTaxes);
            }

            if (m_subtractCommercial)
            {
                CheckRate(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLow, ref minTaxes, ref maxTaxes);
                CheckRate(ItemClass.Service.Commercial, ItemClass.SubService.CommercialHigh, ref minTaxes, ref maxTaxes);
            }

            if (m_subtractIndustrial)
                CheckRate(ItemClass.Service.Industrial, ItemClass.SubService.None, ref minTaxes, ref maxTaxes);
            if (m_subtractOffice)
                CheckRate(ItemClass.Service.Office, ItemClass.SubService.None, ref minTaxes, ref maxTaxes);

            Int32 count = 0;

            if (m_residential)
            {
                if (CheckRate(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow, minTaxes, maxTaxes))
                    progress += 1;
                if (CheckRate(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHigh, minTaxes, maxTaxes))
                    progress += 1;
                count += 2;
            }

            if (m_commercial)
            {
                if (CheckRate(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLow, minTaxes, maxTaxes))
                    progress += 1;
                if (CheckRate(ItemClass.Service.Commercial, ItemClass.SubService.CommercialHigh, minTaxes, maxTaxes))
                    progress += 1;
                count += 2;
            }

            if (m_industrial)
            {
                if (CheckRate(ItemClass.Service.Industrial, ItemClass.SubService.None, minTaxes, maxTaxes))
                    progress += 1;
                count += 1;
            }

            if (m_office)
            {
                if (CheckRate(ItemClass.Service.Office, ItemClass.SubService.None, minTaxes, maxTaxes))
                    progress += 1;
                count += 1;
            }

            data.m_progress = progress;
            // Passes only when every selected subservice is in range; with no zone selected, count
            // and progress are both 0, so it passes.
            data.m_passedCount = (progress == count) ? 1 : 0;
        }

        return data;
    }

    /// <summary>
    /// Narrows the range to its intersection with [m_minTaxes + rate, m_maxTaxes + rate] for this
    /// subservice's current rate.
    /// </summary>
    private void CheckRate(ItemClass.Service service, ItemClass.SubService subService, ref Int32 minTaxes, ref Int32 maxTaxes)
    {
        Int32 taxes = EconomyManager.instance.GetTaxRate(service, subService, ItemClass.Level.None);

        if ((m_minTaxes + taxes) > minTaxes)
            minTaxes = m_minTaxes + taxes;

        if ((m_maxTaxes + taxes) < maxTaxes)
            maxTaxes = m_maxTaxes + taxes;
    }

    /// <summary>
    /// Both bounds are inclusive.
    /// </summary>
    private Boolean CheckRate(ItemClass.Service service, ItemClass.SubService subService, Int32 minTaxes, Int32 maxTaxes)
    {
        Int32 taxes = EconomyManager.instance.GetTaxRate(service, subService, ItemClass.Level.None);

        if (taxes < minTaxes)
            return false;

        if (taxes > maxTaxes)
            return false;

        return true;
    }

    /// <summary>
    /// Returns the fraction of selected subservices in range, for example about 0.67 for 4 of 6;
    /// passed Data returns 1 and missing Data returns 0.
    /// </summary>
    public override Single GetProgress()
    {
        Data data = m_data;

        if (data == null)
            return 0f;

        if (data.m_passedCount != 0)
            return 1f;

        Int32 count = 0;

        if (m_residential)
            count += 2;

        if (m_commercial)
            count += 2;

        if (m_industrial)
            count += 1;

        if (m_office)
            count += 1;

        return Mathf.Clamp01((Single)data.m_progress / (Single)count);
    }
}
