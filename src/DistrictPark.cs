/*
 * Simulates one park or industry area of a district. Each area collects counters in temp fields
 * through its Add methods; SimulationStep is the single entry point, and it moves those totals
 * into the final fields, charges upkeep and policy costs, emits entertainment and attractiveness,
 * and checks whether the area can level up. Entry 0 of DistrictManager.m_parks is used as a
 * city-wide total: every step of a nonzero park adds its visitor counts, capacities and resource
 * data into that entry's temp fields. Tuning values come from DistrictManager.m_properties, and
 * hardcoded fallbacks apply when that is null.
 */
using System;
using ColossalFramework.Globalization;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

public struct DistrictPark
{
    /// <summary>
    /// Equals the number of ParkType values other than None. No code in this struct reads it.
    /// </summary>
    public const int PARK_TYPE_COUNT = 9;
    /// <summary>
    /// Divisor applied to the entertainment level-up requirement in ParkSimulationStep. It is used
    /// together with the factor of 3 that GetEffectFactors multiplies into entertainment.
    /// </summary>
    public const int HACKED_PARK_ENTERTAINMENTBOOST_FACTOR = 3;
    
    /// <summary>
    /// Each of these thirteen resource records gets consumption, production, import, export and
    /// buffer figures from the Add methods. The simulation steps then run Update and Reset on them
    /// at the end of each 4096-frame cycle.
    /// </summary>
    public DistrictAreaResourceData m_grainData;

    public DistrictAreaResourceData m_logsData;

    public DistrictAreaResourceData m_oreData;

    public DistrictAreaResourceData m_oilData;

    public DistrictAreaResourceData m_animalProductsData;

    public DistrictAreaResourceData m_floursData;

    public DistrictAreaResourceData m_paperData;

    public DistrictAreaResourceData m_planedTimberData;

    public DistrictAreaResourceData m_petroleumData;

    public DistrictAreaResourceData m_plasticsData;

    public DistrictAreaResourceData m_glassData;

    public DistrictAreaResourceData m_metalsData;

    public DistrictAreaResourceData m_luxuryProductsData;

    public Vector3 m_nameLocation;

    public Vector2 m_nameSize;

    public ulong m_randomSeed;

    /// <summary>
    /// Bit set from the Flags enum. ParkSimulationStep sets and clears NightMode and SpecialMode,
    /// and it clears Preferred after charging for it.
    /// </summary>
    public DistrictPark.Flags m_flags;

    /// <summary>
    /// Policy bits the player has enabled, with one bit per park policy. These bits are tested by
    /// IsPolicySet, SetPolicy and UnsetPolicy.
    /// </summary>
    public DistrictPolicies.Park m_parkPolicies;

    /// <summary>
    /// Policy bits that actually took effect during the current step. ParkSimulationStep sets them,
    /// and CheckPolicies reads them and then clears them to None on every call.
    /// </summary>
    public DistrictPolicies.Park m_parkPoliciesEffect;

    /// <summary>
    /// Raw area measure that sizeInCells scales into cells.
    /// </summary>
    public uint m_totalAlpha;

    /// <summary>
    /// Running visitor total that never resets. It equals m_lastVisitorCount plus the visitors of
    /// the current period.
    /// </summary>
    public uint m_totalVisitorCount;

    /// <summary>
    /// Snapshot of m_totalVisitorCount, taken when a period closes. It serves as the base for the
    /// next period's total.
    /// </summary>
    public uint m_lastVisitorCount;

    /// <summary>
    /// Ticket income of the current period, copied into m_finalTicketIncome at the period boundary
    /// and then zeroed.
    /// </summary>
    public uint m_tempTicketIncome;

    public uint m_finalTicketIncome;

    public uint m_treeCount;

    public uint m_decorationCount;

    public uint m_decorationCount2;

    /// <summary>
    /// Lifetime production counter that feeds the industry level-up check. AddProductionAmount
    /// increases it only while the main gate building exists and is Active.
    /// </summary>
    public ulong m_totalProductionAmount;

    /// <summary>
    /// The fields named temp and final come in pairs. The temp field collects values during a step
    /// or period, and the final field holds the last completed value that the rest of the code
    /// reads.
    /// </summary>
    public ushort m_tempEntertainmentAccumulation;

    public ushort m_finalEntertainmentAccumulation;

    public ushort m_tempAttractivenessAccumulation;

    public ushort m_finalAttractivenessAccumulation;

    public ushort m_mainGate;

    public ushort m_randomGate;

    /// <summary>
    /// Maintenance level. ParkSimulationStep lowers it by a deterioration amount each step,
    /// SetMaintenanceLevel clamps it to the ushort range, and GetMaintenanceLevel caps what it
    /// reports at the per-level maximum.
    /// </summary>
    public ushort m_condition;

    /// <summary>
    /// Multiplier in tenths applied to the level's default ticket price by GetTicketPrice.
    /// </summary>
    public ushort m_ticketPrice;

    public ushort m_tempResidentCount;

    public ushort m_finalResidentCount;

    public ushort m_tempTouristCount;

    public ushort m_finalTouristCount;

    public ushort m_tempVisitorCapacity;

    public ushort m_finalVisitorCapacity;

    public ushort m_tempMainCapacity;

    public ushort m_finalMainCapacity;

    public ushort m_tempWorkerCount;

    public ushort m_finalWorkerCount;

    public ushort m_propCount;

    public DistrictPark.ParkType m_parkType;

    public DistrictPark.ParkLevel m_parkLevel;

    public byte m_tempGateCount;

    public byte m_finalGateCount;

    /// <summary>
    /// Counts the nights since the last special night, capped at 7. ParkSimulationStep uses it to
    /// turn on SpecialMode.
    /// </summary>
    public byte m_dayNightCount;

    /// <summary>
    /// Percentage scale for the entertainment this park emits. ParkSimulationStep recomputes it
    /// each step from the ratio of local to spread-out entertainment, and clamps it to 1..255.
    /// </summary>
    public byte m_areaFactor;

    /// <summary>
    /// Bonus percentages. GetProductionFactors uses the final work efficiency delta.
    /// </summary>
    public byte m_tempWorkEfficiencyDelta;

    public byte m_tempStorageDelta;

    public byte m_finalWorkEfficiencyDelta;

    public byte m_finalStorageDelta;

    /// <summary>
    /// The policy value's bits above the low five select the policy group. C# masks an int shift
    /// count to its low five bits, so 1 &lt;&lt; policy selects bit (policy &amp; 31). Policies
    /// from any other group read as not set.
    /// </summary>
    public bool IsPolicySet(DistrictPolicies.Policies policy)
    {
        if ((DistrictPolicies.Types)((int)policy >> 5) != DistrictPolicies.Types.Park)
        {
            return false;
        }
        return (this.m_parkPolicies & (DistrictPolicies.Park)(1 << (int)policy)) != DistrictPolicies.Park.None;
    }

    /// <summary>
    /// Sets the policy bit only if it was clear. Turning on ParkAdvertisement also asks the manager
    /// to refresh hidden policies, so that call happens only on a real change.
    /// </summary>
    public void SetPolicy(DistrictPolicies.Policies policy)
    {
        if ((DistrictPolicies.Types)((int)policy >> 5) != DistrictPolicies.Types.Park)
        {
            return;
        }
        DistrictPolicies.Park park = (DistrictPolicies.Park)(1 << (int)policy);
        if ((this.m_parkPolicies & park) == DistrictPolicies.Park.None)
        {
            this.m_parkPolicies |= park;
            if (park == DistrictPolicies.Park.ParkAdvertisement)
            {
                Singleton<DistrictManager>.instance.RefreshHiddenPolicies();
            }
        }
    }

    /// <summary>
    /// Mirror of SetPolicy: it clears the bit only if it was set, and it refreshes hidden policies
    /// when ParkAdvertisement is actually removed.
    /// </summary>
    public void UnsetPolicy(DistrictPolicies.Policies policy)
    {
        if ((DistrictPolicies.Types)((int)policy >> 5) != DistrictPolicies.Types.Park)
        {
            return;
        }
        DistrictPolicies.Park park = (DistrictPolicies.Park)(1 << (int)policy);
        if ((this.m_parkPolicies & park) != DistrictPolicies.Park.None)
        {
            this.m_parkPolicies &= ~park;
            if (park == DistrictPolicies.Park.ParkAdvertisement)
            {
                Singleton<DistrictManager>.instance.RefreshHiddenPolicies();
            }
        }
    }

    /// <summary>
    /// Returns a deterioration rate and an upkeep cost, both from curves over sizeInCells.
    /// ParkSimulationStep subtracts the rate from m_condition and charges the cost as maintenance.
    /// </summary>
    public void CalculateUpkeep(out int deteriorationRate, out int upkeepCost)
    {
        DistrictManager instance = Singleton<DistrictManager>.instance;
        if (instance.m_properties != null)
        {
            float sizeInCells = this.sizeInCells;
            deteriorationRate = Mathf.RoundToInt(instance.m_properties.m_parkProperties.m_parkAreaDeteriorationRate.Evaluate(sizeInCells));
            // The upkeep curve is chosen by park type, multiplied by the size, and then scaled by
            // 6.25.
            upkeepCost = Mathf.RoundToInt(sizeInCells * instance.m_properties.m_parkProperties.m_parkAreaUpkeepCost[(int)this.m_parkType].Evaluate(sizeInCells) * 6.25f);
        }
        else
        {
            float sizeInCells2 = this.sizeInCells;
            // Fallback with no properties: a fixed rate of 75, and upkeep of 18.75 per cell. For
            // example, 20 cells gives an upkeep of 375.
            deteriorationRate = 75;
            upkeepCost = Mathf.RoundToInt(sizeInCells2 * 18.75f);
        }
    }

    public float sizeInCells
    {
        get
        {
            // Linear scale of m_totalAlpha. For example, 1000 gives about 22.59 cells.
            return (float)this.m_totalAlpha * 0.022588236f;
        }
    }

    public int currentWeeklyVisitors
    {
        get
        {
            // Sum of the residents and tourists from the last completed period.
            return (int)(this.m_finalResidentCount + this.m_finalTouristCount);
        }
    }

    /// <summary>
    /// Dispatches on park type. Type None gets only the basic counter rollover. Parks and
    /// industries run their own step followed by CheckPolicies, so the effect bits set during the
    /// step are seen before CheckPolicies clears them.
    /// </summary>
    public void SimulationStep(byte parkID)
    {
        switch (this.m_parkType)
        {
        case DistrictPark.ParkType.None: {
            this.BaseSimulationStep(parkID);
        }
        break;

        case DistrictPark.ParkType.Generic:
        case DistrictPark.ParkType.AmusementPark:
        case DistrictPark.ParkType.Zoo:
        case DistrictPark.ParkType.NatureReserve: {
            this.ParkSimulationStep(parkID);
            this.CheckPolicies(parkID);
        }
            break;

        case DistrictPark.ParkType.Industry:
        case DistrictPark.ParkType.Farming:
        case DistrictPark.ParkType.Forestry:
        case DistrictPark.ParkType.Ore:
        case DistrictPark.ParkType.Oil: {
            this.IndustrySimulationStep(parkID);
            this.CheckPolicies(parkID);
        }
        break;
        }
    }

    /// <summary>
    /// Posts at most one policy chirp per call. The next-message frame lives on the DistrictManager
    /// and is shared by every park, and once one bit fires it is pushed 5000 to 10000 frames ahead,
    /// so the remaining bits fail the check.
    /// </summary>
    private void CheckPolicies(byte parkID)
    {
        SimulationManager instance = Singleton<SimulationManager>.instance;
        DistrictManager instance2 = Singleton<DistrictManager>.instance;
        // Only policies that are both enabled and took effect this step count toward a message.
        DistrictPolicies.Park parkPolicies = this.m_parkPolicies & this.m_parkPoliciesEffect;
        // Cleared before the early return, so the effect bits never carry over into the next step.
        this.m_parkPoliciesEffect = DistrictPolicies.Park.None;
        // No message when no policy acted, or when the park had no residents, tourists or workers
        // in the last period.
        if (parkPolicies == DistrictPolicies.Park.None || (int)(this.m_finalResidentCount + this.m_finalTouristCount + this.m_finalWorkerCount) == 0)
        {
            return;
        }
        // Scans the low 11 policy bits, and passes the name of each active bit as the message key.
        for (int i = 0; i < 11; i++)
        {
            DistrictPolicies.Park rhs = (DistrictPolicies.Park)(1 << i);
            if ((parkPolicies & rhs) != DistrictPolicies.Park.None)
            {
                uint currentFrameIndex = instance.m_currentFrameIndex;
                if (instance2.m_nextPolicyMessageFrame1 <= currentFrameIndex)
                {
                    instance2.m_nextPolicyMessageFrame1 = currentFrameIndex + instance.m_randomizer.UInt32(5000U, 10000U);
                    Singleton<MessageManager>.instance.TryCreateParkMessage("CHIRP_POLICY", rhs.ToString(), parkID);
                }
            }
        }
    }

    /// <summary>
    /// Minimal step used for type None. It rolls the capacities every step, and it rolls the
    /// visitor counts and resource data only at the period boundary.
    /// </summary>
    private void BaseSimulationStep(byte parkID)
    {
        SimulationManager instance = Singleton<SimulationManager>.instance;
        this.m_finalVisitorCapacity = this.m_tempVisitorCapacity;
        this.m_finalMainCapacity = this.m_tempMainCapacity;
        this.m_tempVisitorCapacity = 0;
        this.m_tempMainCapacity = 0;
        // Keeps the total cumulative. For example, if last is 500 and this period has 30 residents
        // and 20 tourists, the total is 550. At the boundary, last becomes 550 and the temps go to
        // zero.
        this.m_totalVisitorCount = this.m_lastVisitorCount + (uint)this.m_tempResidentCount + (uint)this.m_tempTouristCount;
        // True for frames whose low 12 bits fall in 3840..4095, that is, the last 256 frames of
        // every 4096-frame cycle.
        if ((instance.m_currentFrameIndex & 4095u) >= 3840u)
        {
            this.m_finalResidentCount = this.m_tempResidentCount;
            this.m_finalTouristCount = this.m_tempTouristCount;
            this.m_tempResidentCount = 0;
            this.m_tempTouristCount = 0;
            this.m_lastVisitorCount = this.m_totalVisitorCount;
            this.m_grainData.Update();
            this.m_logsData.Update();
            this.m_oreData.Update();
            this.m_oilData.Update();
            this.m_animalProductsData.Update();
            this.m_floursData.Update();
            this.m_paperData.Update();
            this.m_planedTimberData.Update();
            this.m_petroleumData.Update();
            this.m_plasticsData.Update();
            this.m_glassData.Update();
            this.m_metalsData.Update();
            this.m_luxuryProductsData.Update();
            this.m_grainData.Reset();
            this.m_logsData.Reset();
            this.m_oreData.Reset();
            this.m_oilData.Reset();
            this.m_animalProductsData.Reset();
            this.m_floursData.Reset();
            this.m_paperData.Reset();
            this.m_planedTimberData.Reset();
            this.m_petroleumData.Reset();
            this.m_plasticsData.Reset();
            this.m_glassData.Reset();
            this.m_metalsData.Reset();
            this.m_luxuryProductsData.Reset();
        }
    }

    /// <summary>
    /// Main step for leisure parks. In order, it builds entertainment and attractiveness from the
    /// props, trees and decorations, moves the temp values into the final ones, applies
    /// deterioration, updates the night and fireworks state, charges costs, emits entertainment and
    /// attractiveness into the world, checks for a level-up, and adds its capacities into entry 0.
    /// </summary>
    private void ParkSimulationStep(byte parkID)
    {
        SimulationManager instance = Singleton<SimulationManager>.instance;
        DistrictManager instance2 = Singleton<DistrictManager>.instance;
        int num;
        int num2;
        int num3;
        // The factors are percentages for this park's type and level. The visitor capacity factor
        // is not used here.
        this.GetEffectFactors(this.m_parkType, out num, out num2, out num3);
        // Props count double, capped at 150, which is reached at 75 props, and the result is
        // scaled by a rounded percentage. For example, 40 props with a factor of 300 gives
        // (80*300+50)/100 = 240.
        this.AddEntertainment((Mathf.Clamp(this.m_propCount * 2, 0, 150) * num + 50) / 100, 0f);
        // Trees count one each, capped at 60.
        this.AddEntertainment((Mathf.Clamp((int)this.m_treeCount, 0, 60) * num + 50) / 100, 0f);
        // Decorations add 5 each, capped at 15000, then scaled by factor/10000. They count far
        // less per item than props or trees.
        this.AddEntertainment((Mathf.Clamp((int)this.m_decorationCount * 5, 0, 15000) * num + 5000) / 10000, 0f);
        this.AddEntertainment((Mathf.Clamp((int)this.m_decorationCount2 * 10, 0, 10000) * num + 5000) / 10000, 0f);
        // Second decoration count also drives attractiveness, capped at 300 items and scaled by
        // the attractiveness percentage.
        this.AddAttractiveness((Mathf.Clamp((int)this.m_decorationCount2, 0, 300) * num2 + 50) / 100);
        if (instance2.m_properties != null)
        {
            float sizeInCells = this.sizeInCells;
            // Final entertainment is the accumulated temp amount multiplied by a size curve.
            this.m_finalEntertainmentAccumulation = (ushort)Mathf.RoundToInt(instance2.m_properties.m_parkProperties.m_parkAreaEntertainmentFactor.Evaluate(sizeInCells) * this.m_tempEntertainmentAccumulation);
            // Attractiveness is capped at the maximum for the level. The level table holds 6
            // entries per type, matching ParkLevel None..Level5, hence the index type*6+level.
            this.m_finalAttractivenessAccumulation = (ushort)Mathf.Min((int)this.m_tempAttractivenessAccumulation, (int)instance2.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_maxAttractiveness);
        }
        else
        {
            this.m_finalEntertainmentAccumulation = this.m_tempEntertainmentAccumulation;
            this.m_finalAttractivenessAccumulation = this.m_tempAttractivenessAccumulation;
        }
        // Gate count and capacities roll over every step, unlike the visitor counts, which roll
        // over only at the period boundary.
        this.m_finalGateCount = this.m_tempGateCount;
        this.m_finalVisitorCapacity = this.m_tempVisitorCapacity;
        this.m_finalMainCapacity = this.m_tempMainCapacity;
        this.m_tempEntertainmentAccumulation = 0;
        this.m_tempAttractivenessAccumulation = 0;
        this.m_tempGateCount = 0;
        this.m_tempVisitorCapacity = 0;
        this.m_tempMainCapacity = 0;
        this.m_totalVisitorCount = this.m_lastVisitorCount + (uint)this.m_tempResidentCount + (uint)this.m_tempTouristCount;
        // At the period boundary, the counts and ticket income are published and the temps are
        // zeroed, so the next period starts fresh.
        if ((instance.m_currentFrameIndex & 4095u) >= 3840u)
        {
            this.m_finalResidentCount = this.m_tempResidentCount;
            this.m_finalTouristCount = this.m_tempTouristCount;
            this.m_finalTicketIncome = this.m_tempTicketIncome;
            this.m_tempResidentCount = 0;
            this.m_tempTouristCount = 0;
            this.m_tempTicketIncome = 0u;
            this.m_lastVisitorCount = this.m_totalVisitorCount;
            // Nonzero parks add their period visitors into entry 0's temp counts, saturating at
            // 65535 instead of wrapping.
            if (parkID != 0)
            {
                int num4 = (int)instance2.m_parks.m_buffer[0].m_tempResidentCount + (int)this.m_finalResidentCount;
                int num5 = (int)instance2.m_parks.m_buffer[0].m_tempTouristCount + (int)this.m_finalTouristCount;
                instance2.m_parks.m_buffer[0].m_tempResidentCount = (ushort)Mathf.Min(65535, num4);
                instance2.m_parks.m_buffer[0].m_tempTouristCount = (ushort)Mathf.Min(65535, num5);
            }
        }

        int num6;
        int num7;
        this.CalculateUpkeep(out num6, out num7);
        int currentmaintenancelevel;
        int maxmaintenancelevel;
        this.GetMaintenanceLevel(out currentmaintenancelevel, out maxmaintenancelevel);
        // Deterioration is taken as 7/16 of the rate, rounded. With the fallback rate of 75 this
        // gives (525+8)/16 = 33 lost per step. The starting value has already been capped at the
        // level maximum.
        int num8 = currentmaintenancelevel - ((num6 * 7 + 8) / 16);
        this.SetMaintenanceLevel(num8);
        if (Singleton<SimulationManager>.instance.m_isNightTime)
        {
            // NightMode marks the first step of each night, so m_dayNightCount goes up once per
            // night, to a maximum of 7.
            if ((this.m_flags & DistrictPark.Flags.NightMode) == DistrictPark.Flags.None)
            {
                if (this.m_dayNightCount < 7)
                {
                    this.m_dayNightCount += 1;
                }
                this.m_flags |= DistrictPark.Flags.NightMode;
            }
            // FireworksBan suppresses the special night and records that the policy acted, which
            // lets CheckPolicies react to it.
            if ((this.m_parkPolicies & DistrictPolicies.Park.FireworksBan) != DistrictPolicies.Park.None)
            {
                this.m_parkPoliciesEffect |= DistrictPolicies.Park.FireworksBan;
                this.m_flags &= ~DistrictPark.Flags.SpecialMode;
            }
            else if ((this.m_parkPolicies & DistrictPolicies.Park.FireworksBoost) != DistrictPolicies.Park.None)
            {
                // FireworksBoost makes every night special and restarts the night counter.
                this.m_parkPoliciesEffect |= DistrictPolicies.Park.FireworksBoost;
                this.m_dayNightCount = 0;
                this.m_flags |= DistrictPark.Flags.SpecialMode;
            }
            else if ((this.m_flags & DistrictPark.Flags.SpecialMode) == DistrictPark.Flags.None && this.m_dayNightCount >= 7)
            {
                // Without either policy, a special night happens once the counter reaches 7, after
                // which the count restarts.
                this.m_dayNightCount = 0;
                this.m_flags |= DistrictPark.Flags.SpecialMode;
            }
        }
        else
        {
            // Daytime clears both night flags, so the next night counts again.
            this.m_flags &= ~(DistrictPark.Flags.NightMode | DistrictPark.Flags.SpecialMode);
        }
        // Costs, world effects and aggregation apply only to real parks. Entry 0 is the aggregate.
        if (parkID != 0)
        {
            // Preferred is charged 625 once, and the flag is then cleared.
            if ((this.m_flags & DistrictPark.Flags.Preferred) != DistrictPark.Flags.None)
            {
                Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 625, ItemClass.Service.Beautification, ItemClass.SubService.BeautificationParks, ItemClass.Level.None);
                this.m_flags &= ~DistrictPark.Flags.Preferred;
            }
            // ParkAdvertisement costs 1250 on every step.
            if ((this.m_parkPolicies & DistrictPolicies.Park.ParkAdvertisement) != DistrictPolicies.Park.None)
            {
                Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 1250, ItemClass.Service.Beautification, ItemClass.SubService.BeautificationParks, ItemClass.Level.None);
            }
            if ((this.m_parkPolicies & DistrictPolicies.Park.NightTours) != DistrictPolicies.Park.None)
            {
                // Bit 8 of the frame index flips every 256 frames, so the charge alternates
                // between 313 and 312 and averages 312.5, half of 625.
                if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 256u) != 0u)
                {
                    Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 312 + 1, ItemClass.Service.Beautification, ItemClass.SubService.BeautificationParks, ItemClass.Level.None);
                }
                else
                {
                    Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.PolicyCost, 312, ItemClass.Service.Beautification, ItemClass.SubService.BeautificationParks, ItemClass.Level.None);
                }
            }
            // Upkeep from CalculateUpkeep is charged as maintenance, skipped when it rounds to
            // zero.
            if (num7 != 0)
            {
                Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Maintenance, num7, ItemClass.Service.Beautification, ItemClass.SubService.BeautificationParks, ItemClass.Level.None);
            }
            if ((int)this.m_finalEntertainmentAccumulation > 0)
            {
                int num9 = (int)this.m_finalEntertainmentAccumulation;
                float num10 = this.GetEntertainmentRadius();
                // Condition adds up to a 15% boost to entertainment and a 21% boost to radius.
                // num11 is the ceiling of condition*111/max, capped at 100. For example, 1500 of
                // 3000 gives 56, which turns 1000 entertainment into 1084 and raises the radius by
                // about 11.8%.
                if (maxmaintenancelevel > 0)
                {
                    int num11 = Mathf.Min(100, (num8 * 111 + maxmaintenancelevel - 1) / maxmaintenancelevel);
                    num9 += (num9 * num11 * 15 + 9999) / 10000;
                    num10 += num10 * (float)num11 * 0.0021f;
                }
                // Product of a radius-squared term and the entertainment amount. It is compared
                // against what the immaterial resource manager reports for the area.
                int num12 = Mathf.RoundToInt(num10 * num10 * 0.00053263217f) * num9;                             
                
                if (num12 != 0)
                {
                    // Both values are scaled by the area factor from the previous step, so the
                    // factor feeds back into itself over time.
                    num12 = (num12 * (int)this.m_areaFactor + 50) / 100;
                    num9 = (num9 * (int)this.m_areaFactor + 50) / 100;
                    
                    int num13 = Singleton<ImmaterialResourceManager>.instance.AddParkResource(ImmaterialResourceManager.Resource.Entertainment, num9, parkID, num10);
                    // Floor of 100 keeps the division below small and prevents a division by zero.
                    if (num13 < 100)
                    {
                        num13 = 100;
                    }
                    // New area factor is the rounded percentage of num12 over num13. For example,
                    // 300 over 200 gives 150. The lower clamp of 1 stops the factor from staying
                    // at zero.
                    this.m_areaFactor = (byte)Mathf.Clamp((num12 * 100 + (num13 >> 1)) / num13, 1, 255);
                }
            }
            // Attractiveness is emitted in units of 100, rounded. For example, 149 gives 1, and 49
            // gives nothing.
            int num14 = (int)(this.m_finalAttractivenessAccumulation + 50) / 100;
            if (num14 != 0)
            {
                Singleton<ImmaterialResourceManager>.instance.AddResource(ImmaterialResourceManager.Resource.Attractiveness, num14);
            }
            // Level5 is the top level. A level-up needs both the cumulative visitor count and the
            // final entertainment to reach the table values for this level.
            if ((byte)this.m_parkLevel < 5 && instance2.m_properties != null)
            {
                int visitorLevelupRequirement = instance2.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_visitorLevelupRequirement;
                int entertainmentLevelupRequirement = instance2.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_entertainmentLevelupRequirement;
                // Entertainment threshold is divided by 3, matching the tripled entertainment
                // factor from GetEffectFactors.
                entertainmentLevelupRequirement /= HACKED_PARK_ENTERTAINMENTBOOST_FACTOR;
                if (this.m_totalVisitorCount >= visitorLevelupRequirement && this.m_finalEntertainmentAccumulation >= entertainmentLevelupRequirement)
                {
                    this.LevelUp(parkID);
                }
            }
            // Capacities are added into entry 0 on every step, saturating at 65535.
            int num15 = (int)instance2.m_parks.m_buffer[0].m_tempVisitorCapacity + (int)this.m_finalVisitorCapacity;
            int num16 = (int)instance2.m_parks.m_buffer[0].m_tempMainCapacity + (int)this.m_finalMainCapacity;
            instance2.m_parks.m_buffer[0].m_tempVisitorCapacity = (ushort)Mathf.Min(65535, num15);
            instance2.m_parks.m_buffer[0].m_tempMainCapacity = (ushort)Mathf.Min(65535, num16);
        }
    }

    /// <summary>
    /// Step for industry areas. It rolls the gate count, worker count and bonus deltas every step,
    /// pushes the resource data into entry 0 at the period boundary, and levels up when production,
    /// workers and an active main gate all meet the level table.
    /// </summary>
    private void IndustrySimulationStep(byte parkID)
    {
        DistrictManager instance = Singleton<DistrictManager>.instance;
        this.m_finalGateCount = this.m_tempGateCount;
        // Worker count is published only while the main gate building exists and is Active.
        // Otherwise the previous final value stays in place.
        if (this.m_mainGate != 0 && (Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)this.m_mainGate].m_flags & Building.Flags.Active) != Building.Flags.None)
        {
            this.m_finalWorkerCount = this.m_tempWorkerCount;
        }
        this.m_tempGateCount = 0;
        this.m_tempWorkerCount = 0;
        this.m_finalWorkEfficiencyDelta = this.m_tempWorkEfficiencyDelta;
        this.m_finalStorageDelta = this.m_tempStorageDelta;
        this.m_tempWorkEfficiencyDelta = 0;
        this.m_tempStorageDelta = 0;
        if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 4095u) >= 3840u)
        {
            // Each record is added into entry 0 before this park's own Update and Reset run on it.
            instance.m_parks.m_buffer[0].m_grainData.Add(ref this.m_grainData);
            instance.m_parks.m_buffer[0].m_logsData.Add(ref this.m_logsData);
            instance.m_parks.m_buffer[0].m_oreData.Add(ref this.m_oreData);
            instance.m_parks.m_buffer[0].m_oilData.Add(ref this.m_oilData);
            instance.m_parks.m_buffer[0].m_animalProductsData.Add(ref this.m_animalProductsData);
            instance.m_parks.m_buffer[0].m_floursData.Add(ref this.m_floursData);
            instance.m_parks.m_buffer[0].m_paperData.Add(ref this.m_paperData);
            instance.m_parks.m_buffer[0].m_planedTimberData.Add(ref this.m_planedTimberData);
            instance.m_parks.m_buffer[0].m_petroleumData.Add(ref this.m_petroleumData);
            instance.m_parks.m_buffer[0].m_plasticsData.Add(ref this.m_plasticsData);
            instance.m_parks.m_buffer[0].m_glassData.Add(ref this.m_glassData);
            instance.m_parks.m_buffer[0].m_metalsData.Add(ref this.m_metalsData);
            instance.m_parks.m_buffer[0].m_luxuryProductsData.Add(ref this.m_luxuryProductsData);
            this.m_grainData.Update();
            this.m_logsData.Update();
            this.m_oreData.Update();
            this.m_oilData.Update();
            this.m_animalProductsData.Update();
            this.m_floursData.Update();
            this.m_paperData.Update();
            this.m_planedTimberData.Update();
            this.m_petroleumData.Update();
            this.m_plasticsData.Update();
            this.m_glassData.Update();
            this.m_metalsData.Update();
            this.m_luxuryProductsData.Update();
            this.m_grainData.Reset();
            this.m_logsData.Reset();
            this.m_oreData.Reset();
            this.m_oilData.Reset();
            this.m_animalProductsData.Reset();
            this.m_floursData.Reset();
            this.m_paperData.Reset();
            this.m_planedTimberData.Reset();
            this.m_petroleumData.Reset();
            this.m_plasticsData.Reset();
            this.m_glassData.Reset();
            this.m_metalsData.Reset();
            this.m_luxuryProductsData.Reset();
        }
        else
        {
            // Outside the period boundary, only ResetBuffers runs on each record.
            this.m_grainData.ResetBuffers();
            this.m_logsData.ResetBuffers();
            this.m_oreData.ResetBuffers();
            this.m_oilData.ResetBuffers();
            this.m_animalProductsData.ResetBuffers();
            this.m_floursData.ResetBuffers();
            this.m_paperData.ResetBuffers();
            this.m_planedTimberData.ResetBuffers();
            this.m_petroleumData.ResetBuffers();
            this.m_plasticsData.ResetBuffers();
            this.m_glassData.ResetBuffers();
            this.m_metalsData.ResetBuffers();
            this.m_luxuryProductsData.ResetBuffers();
        }
        if ((byte)this.m_parkLevel < 5 && instance.m_properties != null)
        {
            // Industry level data is indexed by level alone, not by type.
            int productionLevelupRequirement = instance.m_properties.m_parkProperties.m_industryLevelInfo[(int)((byte)this.m_parkLevel)].m_productionLevelupRequirement;
            int workerLevelupRequirement = instance.m_properties.m_parkProperties.m_industryLevelInfo[(int)((byte)this.m_parkLevel)].m_workerLevelupRequirement;
            // All three conditions must hold, and the main gate must be active at the time of the
            // check.
            if (this.m_totalProductionAmount >= (ulong)((uint)productionLevelupRequirement) && (int)this.m_finalWorkerCount >= workerLevelupRequirement && this.m_mainGate != 0 && (Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)this.m_mainGate].m_flags & Building.Flags.Active) != Building.Flags.None)
            {
                this.LevelUp(parkID);
            }
        }
    }

    /// <summary>
    /// Activates the guide notice that matches the area kind. Type None activates nothing.
    /// </summary>
    public void UpdateGuide(GuideController guideController)
    {
        switch (this.m_parkType)
        {
        case DistrictPark.ParkType.Generic:
        case DistrictPark.ParkType.AmusementPark:
        case DistrictPark.ParkType.Zoo:
        case DistrictPark.ParkType.NatureReserve: {
            Singleton<DistrictManager>.instance.m_parkAreaCreated.Activate(guideController.m_parkAreaCreated);
            break;
        }

        case DistrictPark.ParkType.Industry:
        case DistrictPark.ParkType.Farming:
        case DistrictPark.ParkType.Forestry:
        case DistrictPark.ParkType.Ore:
        case DistrictPark.ParkType.Oil: {
            Singleton<DistrictManager>.instance.m_industryAreaCreated.Activate(guideController.m_industryAreaCreated);
            break;
        }
        }
    }

    /// <summary>
    /// Max comes from a per-level curve over size, or 3000 without properties. Current is
    /// m_condition capped at max, so a stored condition above the cap reads as the cap.
    /// </summary>
    public void GetMaintenanceLevel(out int current, out int max)
    {
        DistrictManager instance = Singleton<DistrictManager>.instance;
        if (instance.m_properties != null)
        {
            float sizeInCells = this.sizeInCells;
            max = Mathf.RoundToInt(instance.m_properties.m_parkProperties.m_parkAreaMaxMaintenanceLevel[(int)this.m_parkLevel].Evaluate(sizeInCells));
        }
        else
        {
            max = 3000;
        }
        current = Mathf.Min((int)this.m_condition, max);
    }

    /// <summary>
    /// Returns 0 when there are no properties, and ParkSimulationStep then computes a zero radius
    /// term.
    /// </summary>
    public float GetEntertainmentRadius()
    {
        DistrictManager instance = Singleton<DistrictManager>.instance;
        if (instance.m_properties != null)
        {
            return instance.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_entertainmentRange;
        }
        return 0f;
    }

    /// <summary>
    /// m_ticketPrice is in tenths of the level's default price. For example, a default of 20 with
    /// m_ticketPrice 15 gives (300+5)/10 = 30. Without properties, the raw field is returned.
    /// </summary>
    public int GetTicketPrice()
    {
        DistrictManager instance = Singleton<DistrictManager>.instance;
        if (instance.m_properties != null)
        {
            int defaultTicketPrice = instance.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_defaultTicketPrice;
            return (defaultTicketPrice * (int)this.m_ticketPrice + 5) / 10;
        }
        return (int)this.m_ticketPrice;
    }

    /// <summary>
    /// Returns table factors only when the requested type matches this park's type and properties
    /// exist. In every other case all three factors are 100, which means no change.
    /// </summary>
    public void GetEffectFactors(DistrictPark.ParkType type, out int entertainmentFactor, out int attractivenessFactor, out int visitorCapacityFactor)
    {
        DistrictManager instance = Singleton<DistrictManager>.instance;
        if (type == this.m_parkType && instance.m_properties != null)
        {
            // Entertainment factor is tripled here. The level-up check divides its threshold by 3
            // to match.
            entertainmentFactor = instance.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_entertainmentFactor * 3;
            attractivenessFactor = instance.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_attractivenessFactor;
            visitorCapacityFactor = instance.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.m_parkType * 6 + (int)this.m_parkLevel].m_visitorCapacityFactor;
        }
        else
        {
            entertainmentFactor = 100;
            attractivenessFactor = 100;
            visitorCapacityFactor = 100;
        }
    }

    /// <summary>
    /// Processing and pollution percentages for the industry area. The table values apply only when
    /// the main gate exists and is Active; otherwise they are 100. The processing percentage is
    /// then scaled by the work efficiency bonus.
    /// </summary>
    public void GetProductionFactors(out int processingFactor, out int pollutionFactor)
    {
        DistrictManager instance = Singleton<DistrictManager>.instance;
        if (instance.m_properties != null)
        {
            if (this.m_mainGate != 0)
            {
                Building.Flags flags = Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)this.m_mainGate].m_flags;
                if ((flags & Building.Flags.Active) != Building.Flags.None)
                {
                    if ((flags & Building.Flags.RateReduced) != Building.Flags.None)
                    {
                        processingFactor = instance.m_properties.m_parkProperties.m_industryLevelInfo[(int)((byte)this.m_parkLevel)].m_processingRateFactor;
                        // RateReduced halves the distance to 100. For example, a processing factor
                        // of 150 becomes 125, and a pollution factor of 80 becomes 90.
                        processingFactor = (100 + processingFactor) / 2;
                        pollutionFactor = instance.m_properties.m_parkProperties.m_industryLevelInfo[(int)((byte)this.m_parkLevel)].m_pollutionFactor;
                        pollutionFactor = (100 + pollutionFactor) / 2;
                    }
                    else
                    {
                        processingFactor = instance.m_properties.m_parkProperties.m_industryLevelInfo[(int)((byte)this.m_parkLevel)].m_processingRateFactor;
                        pollutionFactor = instance.m_properties.m_parkProperties.m_industryLevelInfo[(int)((byte)this.m_parkLevel)].m_pollutionFactor;
                    }
                }
                else
                {
                    processingFactor = 100;
                    pollutionFactor = 100;
                }
            }
            else
            {
                processingFactor = 100;
                pollutionFactor = 100;
            }
        }
        else
        {
            processingFactor = 100;
            pollutionFactor = 100;
        }
        // Work efficiency delta is applied as a percentage increase. For example, 120 with a delta
        // of 10 gives (120*110+50)/100 = 132.
        processingFactor = (processingFactor * (100 + this.m_finalWorkEfficiencyDelta) + 50) / 100;
    }

    /// <summary>
    /// Does nothing at Level5. Otherwise it raises the level through the manager, shows a
    /// notification above each matching building inside this park's area, plays the level-up
    /// effect, and marks the park names as modified.
    /// </summary>
    public void LevelUp(byte parkID)
    {
        if ((byte)this.m_parkLevel < 5)
        {
            DistrictManager instance = Singleton<DistrictManager>.instance;
            instance.SetParkTypeLevel(parkID, this.m_parkType, this.m_parkLevel + 1);
            BuildingManager instance2 = Singleton<BuildingManager>.instance;
            if (this.IsPark)
            {
                FastList<ushort> serviceBuildings = instance2.GetServiceBuildings(ItemClass.Service.Beautification);
                for (int i = 0; i < serviceBuildings.m_size; i++)
                {
                    ushort num = serviceBuildings.m_buffer[i];
                    // Buildings are matched to this park by looking up the park at their position,
                    // not by a stored link.
                    byte park2 = instance.GetPark(instance2.m_buildings.m_buffer[(int)num].m_position);
                    if (park2 == parkID)
                    {
                        BuildingInfo info = instance2.m_buildings.m_buffer[(int)num].Info;
                        if (info != null)
                        {
                            // Only gate and park-building AIs get the notification. Other
                            // beautification buildings in the area are skipped.
                            if (info.m_buildingAI is ParkGateAI || info.m_buildingAI is ParkBuildingAI)
                            {
                                Vector3 position = instance2.m_buildings.m_buffer[(int)num].m_position;
                                position.y += info.m_size.y;
                                Singleton<NotificationManager>.instance.AddEvent(NotificationEvent.Type.PlayerLevelUp, position, 1f);
                            }
                        }
                    }
                }
            }
            else if (this.IsIndustry)
            {
                FastList<ushort> serviceBuildings2 = instance2.GetServiceBuildings(ItemClass.Service.PlayerIndustry);
                for (int j = 0; j < serviceBuildings2.m_size; j++)
                {
                    ushort num2 = serviceBuildings2.m_buffer[j];
                    byte park3 = instance.GetPark(instance2.m_buildings.m_buffer[(int)num2].m_position);
                    if (park3 == parkID)
                    {
                        BuildingInfo info2 = instance2.m_buildings.m_buffer[(int)num2].Info;
                        if (info2 != null)
                        {
                            if (info2.m_buildingAI is MainIndustryBuildingAI || info2.m_buildingAI is IndustryBuildingAI || info2.m_buildingAI is WarehouseAI)
                            {
                                // This check reads m_parkLevel after SetParkTypeLevel has run.
                                // Industry buildings are upgraded only when the level reads Level3
                                // or Level5.
                                if (this.m_parkLevel == DistrictPark.ParkLevel.Level3 || this.m_parkLevel == DistrictPark.ParkLevel.Level5)
                                {
                                    if (instance2.UpgradeBuilding(num2, false))
                                    {
                                        // A successful upgrade can replace the building's info, so
                                        // it is read again before its size sets the notification
                                        // height.
                                        info2 = instance2.m_buildings.m_buffer[(int)num2].Info;
                                    }
                                }
                                Vector3 position2 = instance2.m_buildings.m_buffer[(int)num2].m_position;
                                position2.y += info2.m_size.y;
                                Singleton<NotificationManager>.instance.AddEvent(NotificationEvent.Type.PlayerLevelUp, position2, 1f);
                            }
                        }
                    }
                }
            }
            if (instance.m_properties != null)
            {
                // Industry and park areas use different effects, and no effect plays when the
                // chosen one is null.
                EffectInfo effectInfo = this.IsIndustry ? instance.m_properties.m_industryLevelupEffect : instance.m_properties.m_parkLevelupEffect;
                if (effectInfo != null)
                {
                    InstanceID instance3 = default(InstanceID);
                    instance3.Park = parkID;
                    // Effect spawns around the park's name location, with a radius of 100.
                    EffectInfo.SpawnArea area = new EffectInfo.SpawnArea(this.m_nameLocation, Vector3.up, 100f);
                    Singleton<EffectManager>.instance.DispatchEffect(effectInfo, instance3, area, Vector3.zero, 0f, 1f, Singleton<AudioManager>.instance.DefaultGroup);
                }
            }
            instance.ParkNamesModified();
        }
    }

    /// <summary>
    /// Clamps to the ushort range before storing, so negative results of deterioration become 0.
    /// </summary>
    public void SetMaintenanceLevel(int current)
    {
        current = Mathf.Clamp(current, 0, 65535);
        this.m_condition = (ushort)current;
    }

    /// <summary>
    /// Saturates at 65535 instead of wrapping. For example, with 65000 accumulated, adding 1000
    /// adds only 535. The radius argument is ignored.
    /// </summary>
    public void AddEntertainment(int amount, float radius)
    {
        amount = Mathf.Min(amount, 65535 - (int)this.m_tempEntertainmentAccumulation);
        this.m_tempEntertainmentAccumulation += (ushort)amount;
    }

    /// <summary>
    /// Same saturation rule as AddEntertainment, applied to attractiveness.
    /// </summary>
    public void AddAttractiveness(int amount)
    {
        amount = Mathf.Min(amount, 65535 - (int)this.m_tempAttractivenessAccumulation);
        this.m_tempAttractivenessAccumulation += (ushort)amount;
    }

    /// <summary>
    /// Same saturation rule, applied to the worker count that IndustrySimulationStep publishes.
    /// </summary>
    public void AddWorkers(int number)
    {
        number = Mathf.Min(number, 65535 - (int)this.m_tempWorkerCount);
        this.m_tempWorkerCount += (ushort)number;
    }

    /// <summary>
    /// Routes the amount to the matching resource record. Materials not listed are ignored. The
    /// amount is cast to uint, with no saturation.
    /// </summary>
    public void AddConsumptionAmount(TransferManager.TransferReason material, int amount)
    {
        switch (material)
        {
        case TransferManager.TransferReason.Grain: {
            this.m_grainData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Logs: {
            this.m_logsData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Ore: {
            this.m_oreData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Oil: {
            this.m_oilData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.AnimalProducts: {
            this.m_animalProductsData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Flours: {
            this.m_floursData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Paper: {
            this.m_paperData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.PlanedTimber: {
            this.m_planedTimberData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Petroleum: {
            this.m_petroleumData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Plastics: {
            this.m_plasticsData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Glass: {
            this.m_glassData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Metals: {
            this.m_metalsData.m_tempConsumption += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.LuxuryProducts: {
            this.m_luxuryProductsData.m_tempConsumption += (uint)amount;
            break;
        }
        }
    }

    public void AddProductionAmount(TransferManager.TransferReason material, int amount)
    {
        // Only the lifetime total that the level-up check relies on depends on an active main
        // gate. The per-material counts below are always updated.
        if (this.m_mainGate != 0 && (Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)this.m_mainGate].m_flags & Building.Flags.Active) != Building.Flags.None)
        {
            this.m_totalProductionAmount += (ulong)((uint)amount);
        }
        switch (material)
        {
        case TransferManager.TransferReason.Grain: {
            this.m_grainData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Logs: {
            this.m_logsData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Ore: {
            this.m_oreData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Oil: {
            this.m_oilData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.AnimalProducts: {
            this.m_animalProductsData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Flours: {
            this.m_floursData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Paper: {
            this.m_paperData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.PlanedTimber: {
            this.m_planedTimberData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Petroleum: {
            this.m_petroleumData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Plastics: {
            this.m_plasticsData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Glass: {
            this.m_glassData.m_tempProduction += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Metals: {
            this.m_metalsData.m_tempProduction += (uint)amount;            
            break;
        }

        case TransferManager.TransferReason.LuxuryProducts: {
            this.m_luxuryProductsData.m_tempProduction += (uint)amount;
            break;
        }
        }
    }

    /// <summary>
    /// Forwards the buffer amount, incoming amount and capacity to the matching resource record's
    /// Add. Unlisted materials are ignored.
    /// </summary>
    public void AddBufferStatus(TransferManager.TransferReason material, int amount, int incoming, int capacity)
    {
        switch (material)
        {
        case TransferManager.TransferReason.Grain: {
            this.m_grainData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Logs: {
            this.m_logsData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Ore: {
            this.m_oreData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Oil: {
            this.m_oilData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.AnimalProducts: {
            this.m_animalProductsData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Flours: {
            this.m_floursData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Paper: {
            this.m_paperData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.PlanedTimber: {
            this.m_planedTimberData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Petroleum: {
            this.m_petroleumData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Plastics: {
            this.m_plasticsData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Glass: {
            this.m_glassData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.Metals: {
            this.m_metalsData.Add(amount, incoming, capacity);
            break;
        }

        case TransferManager.TransferReason.LuxuryProducts: {
            this.m_luxuryProductsData.Add(amount, incoming, capacity);
            break;
        }
        }
    }

    /// <summary>
    /// Import amounts per material. The switch follows the same rules as AddConsumptionAmount.
    /// </summary>
    public void AddImportAmount(TransferManager.TransferReason material, int amount)
    {
        switch (material)
        {
        case TransferManager.TransferReason.Grain: {
            this.m_grainData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Logs: {
            this.m_logsData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Ore: {
            this.m_oreData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Oil: {
            this.m_oilData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.AnimalProducts: {
            this.m_animalProductsData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Flours: {
            this.m_floursData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Paper: {
            this.m_paperData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.PlanedTimber: {
            this.m_planedTimberData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Petroleum: {
            this.m_petroleumData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Plastics: {
            this.m_plasticsData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Glass: {
            this.m_glassData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Metals: {
            this.m_metalsData.m_tempImport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.LuxuryProducts: {
            this.m_luxuryProductsData.m_tempImport += (uint)amount;
            break;
        }
        }
    }

    /// <summary>
    /// Export amounts per material. The switch follows the same rules as AddConsumptionAmount.
    /// </summary>
    public void AddExportAmount(TransferManager.TransferReason material, int amount)
    {
        switch (material)
        {
        case TransferManager.TransferReason.Grain: {
            this.m_grainData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Logs: {
            this.m_logsData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Ore: {
            this.m_oreData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Oil: {
            this.m_oilData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.AnimalProducts: {
            this.m_animalProductsData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Flours: {
            this.m_floursData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Paper: {
            this.m_paperData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.PlanedTimber: {
            this.m_planedTimberData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Petroleum: {
            this.m_petroleumData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Plastics: {
            this.m_plasticsData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Glass: {
            this.m_glassData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.Metals: {
            this.m_metalsData.m_tempExport += (uint)amount;
            break;
        }

        case TransferManager.TransferReason.LuxuryProducts: {
            this.m_luxuryProductsData.m_tempExport += (uint)amount;
            break;
        }
        }
    }

    public bool IsPark
    {
        get
        {
            return DistrictPark.IsParkType(this.m_parkType);
        }
    }

    /// <summary>
    /// True for the four leisure park types, and false for None and the industry types.
    /// </summary>
    public static bool IsParkType(DistrictPark.ParkType type)
    {
        switch (type)
        {
        case DistrictPark.ParkType.Generic:
        case DistrictPark.ParkType.AmusementPark:
        case DistrictPark.ParkType.Zoo:
        case DistrictPark.ParkType.NatureReserve: {
            return true;
        }
        }
        return false;
    }

    public bool IsIndustry
    {
        get
        {
            return DistrictPark.IsIndustryType(this.m_parkType);
        }
    }

    /// <summary>
    /// True for the five industry types, and false for None and the park types. No type is both a
    /// park type and an industry type.
    /// </summary>
    public static bool IsIndustryType(DistrictPark.ParkType type)
    {
        switch (type)
        {
        case DistrictPark.ParkType.Industry:
        case DistrictPark.ParkType.Farming:
        case DistrictPark.ParkType.Forestry:
        case DistrictPark.ParkType.Ore:
        case DistrictPark.ParkType.Oil: {
            return true;
        }
        }
        return false;
    }

    /// <summary>
    /// Bits stored in m_flags.
    /// </summary>
    [Flags]
    public enum Flags
    {
        None = 0,
        Created = 1,
        CustomName = 4,
        Invalid = 8,
        Preferred = 256,
        NightMode = 512,
        SpecialMode = 1024,
        All = -1
    }

    /// <summary>
    /// Level index, used in the type*6+level lookups in the tables. The code treats Level5, value
    /// 5, as the cap.
    /// </summary>
    public enum ParkLevel : byte
    {
        None,
        Level1,
        Level2,
        Level3,
        Level4,
        Level5
    }

    /// <summary>
    /// Area type. The switches group Generic through NatureReserve as parks, and Industry through
    /// Oil as industries.
    /// </summary>
    public enum ParkType : byte
    {
        None,
        Generic,
        AmusementPark,
        Zoo,
        NatureReserve,
        Industry,
        Farming,
        Forestry,
        Ore,
        Oil
    }
}
