/*
 * Writes the district and park state held by the DistrictManager singleton into a save stream, in
 * a fixed sequence that defines the stream's layout. First come the flag words for every district
 * and park slot. Next come all policy bits in one boolean array, then full records only for slots
 * whose flags are set, then the district and park grids as byte planes. Last come the manager's
 * remaining objects and counters. The nested Data class only drives the writing and keeps no state
 * of its own.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

public partial class DistrictManager : SimulationManagerBase<DistrictManager, DistrictProperties>, ISimulationManager, IRenderableManager
{
    public partial class Data : IDataContainer
    {
        /// <summary>
        /// Emits every section in a fixed order, and that order is the stream format. Moving,
        /// adding or dropping a write shifts every field after it. Bracketed by BeginSerialize and
        /// EndSerialize with the same label, so any early exit between them would leave the
        /// profiler section open.
        /// </summary>
        public void Serialize(DataSerializer s)
        {
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "DistrictManager");
            var instance = Singleton<DistrictManager>.instance;
            var districtBuffer = instance.m_districts.m_buffer;
            var parkBuffer = instance.m_parks.m_buffer;
            var districtGridBuffer = instance.m_districtGrid;
            var parkGridBuffer = instance.m_parkGrid;
            // Lengths are read once, and every loop below is bounded by them. Each per-slot
            // section therefore has exactly as many entries as its buffer has slots.
            var districtLength = districtBuffer.Length;
            var parkLength = parkBuffer.Length;
            var districtGridLength = districtGridBuffer.Length;
            var parkGridLength = parkGridBuffer.Length;
            // Flags are written for every slot, used or not. Later sections skip slots whose flags
            // are None, so these values are what tell apart slots that have a full record from
            // those that don't.
            var districtFlagsWriter = EncodedArray.UInt.BeginWrite(s);
            for (var i = 0; i < districtLength; i++)
            {
                districtFlagsWriter.Write((uint)districtBuffer[i].m_flags);
            }
            districtFlagsWriter.EndWrite();
            // Same as the district flags but for the park buffer, written as its own encoded array
            // right after the district one.
            var parkFlagsWriter = EncodedArray.UInt.BeginWrite(s);
            for (var j = 0; j < parkLength; j++)
            {
                parkFlagsWriter.Write((uint)parkBuffer[j].m_flags);
            }
            parkFlagsWriter.EndWrite();
            // One boolean array holds every policy bit. It stores eleven district fields, each
            // expanded to 32 booleans per district, followed by two park fields of 32 booleans per
            // park. With a buffer of 128 districts, each district field takes 32 × 128 = 4096
            // entries.
            var districtBitsWriter = EncodedArray.Bool.BeginWrite(s);
            // The bit index is the outer loop, so bit 0 of every district is written before bit 1
            // of any district. The data is stored bit-plane by bit-plane, not district by
            // district.
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    // The shift binds tighter than the AND, so this tests value & (1 << bit); for
                    // bit 5 that is the 32s bit. At bit 31 the mask is int.MinValue, and the test
                    // still gives true whenever the top bit is set, because it only checks for
                    // nonzero.
                    districtBitsWriter.Write(((int)districtBuffer[index].m_specializationPolicies & 1 << bit) != 0);
                }
            }
            // The remaining policy and effect fields repeat the same 32-plane layout, one after
            // another in this fixed field order.
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_servicePolicies & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_taxationPolicies & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_cityPlanningPolicies & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_specialPolicies & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_specializationPoliciesEffect & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_servicePoliciesEffect & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_taxationPoliciesEffect & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_cityPlanningPoliciesEffect & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_specialPoliciesEffect & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_eventPolicies & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < districtLength; index++)
                {
                    districtBitsWriter.Write(((int)districtBuffer[index].m_eventPoliciesEffect & 1 << bit) != 0);
                }
            }
            // The park policy planes share the writer opened for the districts, so they continue
            // the same boolean array with parkLength entries per bit.
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < parkLength; index++)
                {
                    districtBitsWriter.Write(((int)parkBuffer[index].m_parkPolicies & 1 << bit) != 0);
                }
            }
            for (var bit = 0; bit < 32; bit++)
            {
                for (var index = 0; index < parkLength; index++)
                {
                    districtBitsWriter.Write(((int)parkBuffer[index].m_parkPoliciesEffect & 1 << bit) != 0);
                }
            }
            // Closes the single boolean array only after all thirteen fields have been written.
            districtBitsWriter.EndWrite();
            for (var index = 0; index < districtLength; index++)
            {
                // Only slots with flags other than None get a record here. The stream holds
                // nothing that marks where each record starts, so the flags written earlier are
                // the only way to tell which slots these records belong to.
                if (districtBuffer[index].m_flags != District.Flags.None)
                {
                    // The random seed, population data and the final happiness and crime bytes
                    // lead the record, followed by a long fixed run of statistic series, each
                    // serializing itself onto the same stream.
                    s.WriteULong64(districtBuffer[index].m_randomSeed);
                    districtBuffer[index].m_populationData.Serialize(s);
                    s.WriteUInt8(districtBuffer[index].m_finalHappiness);
                    s.WriteUInt8(districtBuffer[index].m_finalCrimeRate);
                    districtBuffer[index].m_childData.Serialize(s);
                    districtBuffer[index].m_teenData.Serialize(s);
                    districtBuffer[index].m_youngData.Serialize(s);
                    districtBuffer[index].m_adultData.Serialize(s);
                    districtBuffer[index].m_seniorData.Serialize(s);
                    districtBuffer[index].m_residentialData.Serialize(s);
                    districtBuffer[index].m_commercialData.Serialize(s);
                    districtBuffer[index].m_visitorData.Serialize(s);
                    districtBuffer[index].m_industrialData.Serialize(s);
                    districtBuffer[index].m_officeData.Serialize(s);
                    districtBuffer[index].m_playerData.Serialize(s);
                    districtBuffer[index].m_farmingData.Serialize(s);
                    districtBuffer[index].m_forestryData.Serialize(s);
                    districtBuffer[index].m_oreData.Serialize(s);
                    districtBuffer[index].m_oilData.Serialize(s);
                    districtBuffer[index].m_leisureData.Serialize(s);
                    districtBuffer[index].m_touristData.Serialize(s);
                    districtBuffer[index].m_organicData.Serialize(s);
                    districtBuffer[index].m_selfsufficientData.Serialize(s);
                    districtBuffer[index].m_hightechData.Serialize(s);
                    districtBuffer[index].m_birthData.Serialize(s);
                    districtBuffer[index].m_deathData.Serialize(s);
                    districtBuffer[index].m_educated0Data.Serialize(s);
                    districtBuffer[index].m_educated1Data.Serialize(s);
                    districtBuffer[index].m_educated2Data.Serialize(s);
                    districtBuffer[index].m_educated3Data.Serialize(s);
                    districtBuffer[index].m_education1Data.Serialize(s);
                    districtBuffer[index].m_education2Data.Serialize(s);
                    districtBuffer[index].m_education3Data.Serialize(s);
                    districtBuffer[index].m_student1Data.Serialize(s);
                    districtBuffer[index].m_student2Data.Serialize(s);
                    districtBuffer[index].m_student3Data.Serialize(s);
                    districtBuffer[index].m_productionData.Serialize(s);
                    districtBuffer[index].m_playerConsumption.Serialize(s);
                    districtBuffer[index].m_residentialConsumption.Serialize(s);
                    districtBuffer[index].m_commercialConsumption.Serialize(s);
                    districtBuffer[index].m_industrialConsumption.Serialize(s);
                    districtBuffer[index].m_officeConsumption.Serialize(s);
                    districtBuffer[index].m_usageData.Serialize(s);
                    districtBuffer[index].m_groundData.Serialize(s);
                    districtBuffer[index].m_importData.Serialize(s);
                    districtBuffer[index].m_exportData.Serialize(s);
                    districtBuffer[index].m_tourist1Data.Serialize(s);
                    districtBuffer[index].m_tourist2Data.Serialize(s);
                    districtBuffer[index].m_tourist3Data.Serialize(s);
                    districtBuffer[index].m_hippieData.Serialize(s);
                    districtBuffer[index].m_hipsterData.Serialize(s);
                    districtBuffer[index].m_redneckData.Serialize(s);
                    districtBuffer[index].m_gangstaData.Serialize(s);
                    // A style of 0 means no style. Any other value is a 1-based index into
                    // m_Styles, and the style's full name is written rather than the number. Style
                    // 3, for example, writes the name of m_Styles[2].
                    var style = districtBuffer[index].m_Style;
                    // This flag tells whether a name string follows, so a slot with style 0 adds
                    // only this one boolean.
                    s.WriteBool(style > 0);
                    if (style > 0)
                    {
                        // The bound check keeps an index past the end of m_Styles from throwing.
                        // Such a value is written as a fixed placeholder name instead.
                        if (style <= Singleton<DistrictManager>.instance.m_Styles.Length)
                        {
                            s.WriteUniqueString(Singleton<DistrictManager>.instance.m_Styles[style - 1].FullName);
                        }
                        else
                        {
                            s.WriteUniqueString("Unknown style");
                        }
                    }
                }
            }
            for (var index = 0; index < parkLength; index++)
            {
                // Parks follow the same rule: only slots with flags other than None produce a
                // record, matched to slots by the park flag array written earlier.
                if (parkBuffer[index].m_flags != DistrictPark.Flags.None)
                {
                    // Fields go out at fixed widths: 64-bit for the seed and production total,
                    // 32-bit for visitor counts and ticket income, 16-bit for most counts,
                    // capacities and accumulations, and 8-bit for the small deltas and counters.
                    s.WriteULong64(parkBuffer[index].m_randomSeed);
                    s.WriteUInt16(parkBuffer[index].m_mainGate);
                    s.WriteUInt16(parkBuffer[index].m_condition);
                    s.WriteUInt16(parkBuffer[index].m_tempEntertainmentAccumulation);
                    s.WriteUInt16(parkBuffer[index].m_finalEntertainmentAccumulation);
                    s.WriteUInt32(parkBuffer[index].m_lastVisitorCount);
                    s.WriteUInt32(parkBuffer[index].m_totalVisitorCount);
                    s.WriteUInt32(parkBuffer[index].m_tempTicketIncome);
                    s.WriteUInt32(parkBuffer[index].m_finalTicketIncome);
                    s.WriteUInt16(parkBuffer[index].m_ticketPrice);
                    s.WriteUInt16(parkBuffer[index].m_tempResidentCount);
                    s.WriteUInt16(parkBuffer[index].m_finalResidentCount);
                    s.WriteUInt16(parkBuffer[index].m_tempTouristCount);
                    s.WriteUInt16(parkBuffer[index].m_finalTouristCount);
                    // Park type and level are narrowed to one byte each through uint. Any enum
                    // value above 255 would not fit the byte written here.
                    s.WriteUInt8((uint)parkBuffer[index].m_parkType);
                    s.WriteUInt8((uint)parkBuffer[index].m_parkLevel);
                    s.WriteUInt16(parkBuffer[index].m_randomGate);
                    s.WriteUInt8(parkBuffer[index].m_tempGateCount);
                    s.WriteUInt8(parkBuffer[index].m_finalGateCount);
                    s.WriteUInt16(parkBuffer[index].m_tempVisitorCapacity);
                    s.WriteUInt16(parkBuffer[index].m_finalVisitorCapacity);
                    s.WriteUInt16(parkBuffer[index].m_tempMainCapacity);
                    s.WriteUInt16(parkBuffer[index].m_finalMainCapacity);
                    s.WriteUInt8(parkBuffer[index].m_dayNightCount);
                    s.WriteUInt16(parkBuffer[index].m_tempAttractivenessAccumulation);
                    s.WriteUInt16(parkBuffer[index].m_finalAttractivenessAccumulation);
                    s.WriteUInt8(parkBuffer[index].m_areaFactor);
                    s.WriteUInt8(parkBuffer[index].m_tempWorkEfficiencyDelta);
                    s.WriteUInt8(parkBuffer[index].m_tempStorageDelta);
                    s.WriteUInt8(parkBuffer[index].m_finalWorkEfficiencyDelta);
                    s.WriteUInt8(parkBuffer[index].m_finalStorageDelta);
                    s.WriteULong64(parkBuffer[index].m_totalProductionAmount);
                    s.WriteUInt16(parkBuffer[index].m_tempWorkerCount);
                    s.WriteUInt16(parkBuffer[index].m_finalWorkerCount);
                    // Only industry parks append these thirteen resource series. The length of a
                    // park record therefore depends on IsIndustry at write time.
                    if (parkBuffer[index].IsIndustry)
                    {
                        parkBuffer[index].m_grainData.Serialize(s);
                        parkBuffer[index].m_logsData.Serialize(s);
                        parkBuffer[index].m_oreData.Serialize(s);
                        parkBuffer[index].m_oilData.Serialize(s);
                        parkBuffer[index].m_animalProductsData.Serialize(s);
                        parkBuffer[index].m_floursData.Serialize(s);
                        parkBuffer[index].m_paperData.Serialize(s);
                        parkBuffer[index].m_planedTimberData.Serialize(s);
                        parkBuffer[index].m_petroleumData.Serialize(s);
                        parkBuffer[index].m_plasticsData.Serialize(s);
                        parkBuffer[index].m_glassData.Serialize(s);
                        parkBuffer[index].m_metalsData.Serialize(s);
                        parkBuffer[index].m_luxuryProductsData.Serialize(s);
                    }
                }
            }
            // The district grid goes out as eight byte planes in one encoded array: m_district1
            // for every cell, then m_district2, m_district3 and m_district4, then m_alpha1 to
            // m_alpha4. The array holds 8 × districtGridLength bytes.
            var byteWriter = EncodedArray.Byte.BeginWrite(s);
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_district1);
            }
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_district2);
            }
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_district3);
            }
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_district4);
            }
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_alpha1);
            }
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_alpha2);
            }
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_alpha3);
            }
            for (var cell = 0; cell < districtGridLength; cell++)
            {
                byteWriter.Write(districtGridBuffer[cell].m_alpha4);
            }
            byteWriter.EndWrite();
            // The park grid uses a second byte array with the same eight-plane layout, bounded by
            // its own length, so its size does not depend on the district grid.
            var byteWriter2 = EncodedArray.Byte.BeginWrite(s);
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_district1);
            }
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_district2);
            }
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_district3);
            }
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_district4);
            }
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_alpha1);
            }
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_alpha2);
            }
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_alpha3);
            }
            for (var cell = 0; cell < parkGridLength; cell++)
            {
                byteWriter2.Write(parkGridBuffer[cell].m_alpha4);
            }
            byteWriter2.EndWrite();
            // The manager-level objects are written in this fixed order after both grids, each
            // through WriteObject.
            s.WriteObject(instance.m_districtsNotUsed);
            s.WriteObject(instance.m_policiesNotUsed);
            s.WriteObject(instance.m_parkAreasNotUsed);
            s.WriteObject(instance.m_parkAreaCreated);
            s.WriteObject(instance.m_industryAreasNotUsed);
            s.WriteObject(instance.m_industryAreaCreated);
            // The two policy message frames and the policies-set value follow as raw 32-bit words,
            // the last data in the section.
            s.WriteUInt32(instance.m_nextPolicyMessageFrame1);
            s.WriteUInt32(instance.m_nextPolicyMessageFrame2);
            s.WriteUInt32(instance.m_districtPoliciesSet);
            // Closes the profiler section opened at the start, under the same "DistrictManager"
            // label.
            Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "DistrictManager");
        }
    }
}
