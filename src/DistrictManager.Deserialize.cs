/*
 * Restores the district manager's districts, parks, both area grids and a few manager-wide values
 * from a save stream, and fills in defaults for anything the save's version does not carry.
 * Deserialize reads in a fixed order: flags for every district and park slot, then policy bit
 * planes, then a record for each slot whose flags are set, then the two grids, then guide objects
 * and counters. Each block is gated on s.version, and every read moves the same stream forward, so
 * the order and the gates must match what was written. The slot arrays are the manager's live
 * buffers and are filled in place. Empty slots other than index 0 are released back to their
 * pools.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Threading;
using UnityEngine;

public partial class DistrictManager : SimulationManagerBase<DistrictManager, DistrictProperties>, ISimulationManager, IRenderableManager
{
	public partial class Data : IDataContainer
	{
		/// <summary>
		/// Reads one save block straight into the DistrictManager singleton's buffers and grids. It
		/// keeps no return value; its results are the filled arrays, m_TempStyleMap and the manager
		/// fields. A read that is skipped or added under the wrong version gate shifts every later
		/// read, so the whole block decodes wrongly.
		/// </summary>
		public void Deserialize(DataSerializer s)
		{
			// Opens a profiler section named "DistrictManager". The EndDeserialize call at the end
			// of the method closes it with the same name.
			LoadingManager.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "DistrictManager");
			DistrictManager instance = Singleton<DistrictManager>.instance;
			// These are references to the manager's own buffers, not copies, so every assignment
			// below changes live manager state.
			District[] districts = instance.m_districts.m_buffer;
			DistrictPark[] parks = instance.m_parks.m_buffer;
			Cell[] districtGrid = instance.m_districtGrid;
			Cell[] parkGrid = instance.m_parkGrid;
			// The loop bounds come from the current buffer and grid lengths, not from the stream.
			// The save therefore has to hold exactly this many entries in each array.
			int districtCount = districts.Length;
			int parkCount = parks.Length;
			int districtGridSize = districtGrid.Length;
			int parkGridSize = parkGrid.Length;
			// Both pools drop their unused entries before the slot loops below release empty
			// slots. Those releases then start from an empty set.
			instance.m_districts.ClearUnused();
			instance.m_parks.ClearUnused();
			// A fresh map for each load. It maps a district index to the style string read for
			// that district, and it is filled only for saves at version 217 or later.
			this.m_TempStyleMap = new Dictionary<int, string>();
			// Saves before version 120 store district names inline. Those names are passed to
			// InstanceManager.SetName further down, so its data is reset first.
			if (s.version < 120u)
			{
				Singleton<InstanceManager>.instance.ResetData();
			}
			instance.m_parkBuildingCount.Clear();
			// Reads one flag word for every district slot, whether or not the slot is in use. Each
			// policy and effect mask is set to None here because the bit-plane loops below only OR
			// bits in, and stale bits from an earlier game would otherwise survive.
			EncodedArray.UInt districtFlags = EncodedArray.UInt.BeginRead(s);
			for (int i = 0; i < districtCount; i++)
			{
				districts[i].m_flags = (District.Flags)(int)districtFlags.Read();
				districts[i].m_specializationPolicies = DistrictPolicies.Specialization.None;
				districts[i].m_specializationPoliciesEffect = DistrictPolicies.Specialization.None;
				districts[i].m_servicePolicies = DistrictPolicies.Services.None;
				districts[i].m_servicePoliciesEffect = DistrictPolicies.Services.None;
				districts[i].m_taxationPolicies = DistrictPolicies.Taxation.None;
				districts[i].m_taxationPoliciesEffect = DistrictPolicies.Taxation.None;
				districts[i].m_cityPlanningPolicies = DistrictPolicies.CityPlanning.None;
				districts[i].m_cityPlanningPoliciesEffect = DistrictPolicies.CityPlanning.None;
				districts[i].m_specialPolicies = DistrictPolicies.Special.None;
				districts[i].m_specialPoliciesEffect = DistrictPolicies.Special.None;
				districts[i].m_eventPolicies = DistrictPolicies.Event.None;
				districts[i].m_eventPoliciesEffect = DistrictPolicies.Event.None;
			}
			districtFlags.EndRead();
			// Park data exists only from version 110001. Older saves carry no park flags, so every
			// park slot is cleared to its default and later counts as unused.
			if (s.version >= 110001u)
			{
				EncodedArray.UInt parkFlags = EncodedArray.UInt.BeginRead(s);
				for (int i = 0; i < parkCount; i++)
				{
					parks[i].m_flags = (DistrictPark.Flags)(int)parkFlags.Read();
					// Cleared for the same reason as the district masks. Saves from 110001 to
					// 110008 have no park policy bits, so these stay None.
					parks[i].m_parkPolicies = DistrictPolicies.Park.None;
					parks[i].m_parkPoliciesEffect = DistrictPolicies.Park.None;
				}
				parkFlags.EndRead();
			}
			else
			{
				for (int i = 0; i < parkCount; i++)
				{
					parks[i] = default(DistrictPark);
				}
			}
			if (s.version >= 70u)
			{
				// Policies are stored bit-major: for each of the 32 bits there is one bool per
				// slot. With 128 districts, for example, bit 3 of district 7 would be read at
				// position 3*128+7 = 391 of the specialization block, and each block holds 32*128
				// = 4096 bools.
				EncodedArray.Bool policyBits = EncodedArray.Bool.BeginRead(s);
				for (int bit = 0; bit < 32; bit++)
				{
					for (int d = 0; d < districtCount; d++)
					{
						if (policyBits.Read())
						{
							districts[d].m_specializationPolicies |= (DistrictPolicies.Specialization)(1 << bit);
						}
					}
				}
				for (int bit = 0; bit < 32; bit++)
				{
					for (int d = 0; d < districtCount; d++)
					{
						if (policyBits.Read())
						{
							districts[d].m_servicePolicies |= (DistrictPolicies.Services)(1 << bit);
						}
					}
				}
				for (int bit = 0; bit < 32; bit++)
				{
					for (int d = 0; d < districtCount; d++)
					{
						if (policyBits.Read())
						{
							districts[d].m_taxationPolicies |= (DistrictPolicies.Taxation)(1 << bit);
						}
					}
				}
				for (int bit = 0; bit < 32; bit++)
				{
					for (int d = 0; d < districtCount; d++)
					{
						if (policyBits.Read())
						{
							districts[d].m_cityPlanningPolicies |= (DistrictPolicies.CityPlanning)(1 << bit);
						}
					}
				}
				for (int bit = 0; bit < 32; bit++)
				{
					for (int d = 0; d < districtCount; d++)
					{
						if (policyBits.Read())
						{
							districts[d].m_specialPolicies |= (DistrictPolicies.Special)(1 << bit);
						}
					}
				}
				// Effect masks come from version 171 on. Older saves leave them at the None set
				// above.
				if (s.version >= 171u)
				{
					for (int bit = 0; bit < 32; bit++)
					{
						for (int d = 0; d < districtCount; d++)
						{
							if (policyBits.Read())
							{
								districts[d].m_specializationPoliciesEffect |= (DistrictPolicies.Specialization)(1 << bit);
							}
						}
					}
					for (int bit = 0; bit < 32; bit++)
					{
						for (int d = 0; d < districtCount; d++)
						{
							if (policyBits.Read())
							{
								districts[d].m_servicePoliciesEffect |= (DistrictPolicies.Services)(1 << bit);
							}
						}
					}
					for (int bit = 0; bit < 32; bit++)
					{
						for (int d = 0; d < districtCount; d++)
						{
							if (policyBits.Read())
							{
								districts[d].m_taxationPoliciesEffect |= (DistrictPolicies.Taxation)(1 << bit);
							}
						}
					}
					for (int bit = 0; bit < 32; bit++)
					{
						for (int d = 0; d < districtCount; d++)
						{
							if (policyBits.Read())
							{
								districts[d].m_cityPlanningPoliciesEffect |= (DistrictPolicies.CityPlanning)(1 << bit);
							}
						}
					}
					for (int bit = 0; bit < 32; bit++)
					{
						for (int d = 0; d < districtCount; d++)
						{
							if (policyBits.Read())
							{
								districts[d].m_specialPoliciesEffect |= (DistrictPolicies.Special)(1 << bit);
							}
						}
					}
				}
				// Event policy and event effect planes come from version 248 on.
				if (s.version >= 248u)
				{
					for (int bit = 0; bit < 32; bit++)
					{
						for (int d = 0; d < districtCount; d++)
						{
							if (policyBits.Read())
							{
								districts[d].m_eventPolicies |= (DistrictPolicies.Event)(1 << bit);
							}
						}
					}
					for (int bit = 0; bit < 32; bit++)
					{
						for (int d = 0; d < districtCount; d++)
						{
							if (policyBits.Read())
							{
								districts[d].m_eventPoliciesEffect |= (DistrictPolicies.Event)(1 << bit);
							}
						}
					}
				}
				// The park planes come last in the same bool stream and are indexed by park slot,
				// not by district. They are present from version 110009.
				if (s.version >= 110009u)
				{
					for (int bit = 0; bit < 32; bit++)
					{
						for (int p = 0; p < parkCount; p++)
						{
							if (policyBits.Read())
							{
								parks[p].m_parkPolicies |= (DistrictPolicies.Park)(1 << bit);
							}
						}
					}
					for (int bit = 0; bit < 32; bit++)
					{
						for (int p = 0; p < parkCount; p++)
						{
							if (policyBits.Read())
							{
								parks[p].m_parkPoliciesEffect |= (DistrictPolicies.Park)(1 << bit);
							}
						}
					}
				}
				// Closes the shared bool stream only after all planes for this version have been
				// read.
				policyBits.EndRead();
			}
			else if (s.version >= 43u)
			{
				// Saves from version 43 to 69 hold one older 32-bit plane per district. It is read
				// and discarded only to move the stream past it.
				EncodedArray.Bool oldPolicyBits = EncodedArray.Bool.BeginRead(s);
				for (int bit = 0; bit < 32; bit++)
				{
					for (int d = 0; d < districtCount; d++)
					{
						oldPolicyBits.Read();
					}
				}
				oldPolicyBits.EndRead();
			}
			// Total alpha and the name location and size are cleared for every slot, used or not,
			// and nothing in this method reads them back.
			for (int i = 0; i < districtCount; i++)
			{
				districts[i].m_totalAlpha = 0u;
				districts[i].m_nameLocation = Vector3.zero;
				districts[i].m_nameSize = Vector2.zero;
				// A nonzero flag word marks a slot in use. Only such slots have a record in the
				// stream, and the record is read field by field below.
				if (districts[i].m_flags != District.Flags.None)
				{
					if (s.version >= 56u)
					{
						districts[i].m_randomSeed = s.ReadULong64();
					}
					else
					{
						// Saves before version 56 have no stored seed, so a seed is drawn from the
						// simulation randomizer.
						districts[i].m_randomSeed = Singleton<SimulationManager>.instance.m_randomizer.ULong64();
					}
					if (s.version >= 62u)
					{
						districts[i].m_populationData.Deserialize(s);
						// Versions 62 and 63 wrote an extra 24-bit value after the population
						// data. It is read and thrown away to keep the stream aligned.
						if (s.version < 64u)
						{
							s.ReadUInt24();
						}
						districts[i].m_finalHappiness = (byte)s.ReadUInt8();
					}
					else
					{
						// Saves before version 62 get default population data, apart from
						// m_tempCount set to the value below, and zero happiness.
						districts[i].m_populationData = default(DistrictPopulationData);
						districts[i].m_populationData.m_tempCount = 10000000u;
						districts[i].m_finalHappiness = 0;
					}
					if (s.version >= 203u)
					{
						districts[i].m_finalCrimeRate = (byte)s.ReadUInt8();
					}
					else
					{
						districts[i].m_finalCrimeRate = 0;
					}
					if (s.version >= 63u)
					{
						districts[i].m_childData.Deserialize(s);
						districts[i].m_teenData.Deserialize(s);
						districts[i].m_youngData.Deserialize(s);
						districts[i].m_adultData.Deserialize(s);
						districts[i].m_seniorData.Deserialize(s);
						districts[i].m_residentialData.Deserialize(s);
						districts[i].m_commercialData.Deserialize(s);
						// Visitor data sits in the middle of the version-63 group, between
						// commercial and industrial. It is read only from version 71, so the gate
						// has to stay at this position in the sequence.
						if (s.version >= 71u)
						{
							districts[i].m_visitorData.Deserialize(s);
						}
						else
						{
							districts[i].m_visitorData = default(DistrictPrivateData);
						}
						districts[i].m_industrialData.Deserialize(s);
						districts[i].m_officeData.Deserialize(s);
					}
					else
					{
						districts[i].m_childData = default(DistrictAgeData);
						districts[i].m_teenData = default(DistrictAgeData);
						districts[i].m_youngData = default(DistrictAgeData);
						districts[i].m_adultData = default(DistrictAgeData);
						districts[i].m_seniorData = default(DistrictAgeData);
						districts[i].m_residentialData = default(DistrictPrivateData);
						districts[i].m_commercialData = default(DistrictPrivateData);
						districts[i].m_visitorData = default(DistrictPrivateData);
						districts[i].m_industrialData = default(DistrictPrivateData);
						districts[i].m_officeData = default(DistrictPrivateData);
					}
					if (s.version >= 144u)
					{
						districts[i].m_playerData.Deserialize(s);
					}
					else
					{
						districts[i].m_playerData = default(DistrictPrivateData);
					}
					if (s.version >= 218u)
					{
						districts[i].m_farmingData.Deserialize(s);
						districts[i].m_forestryData.Deserialize(s);
						districts[i].m_oreData.Deserialize(s);
						districts[i].m_oilData.Deserialize(s);
						districts[i].m_leisureData.Deserialize(s);
						districts[i].m_touristData.Deserialize(s);
					}
					else
					{
						districts[i].m_farmingData = default(DistrictSpecializationData);
						districts[i].m_forestryData = default(DistrictSpecializationData);
						districts[i].m_oreData = default(DistrictSpecializationData);
						districts[i].m_oilData = default(DistrictSpecializationData);
						districts[i].m_leisureData = default(DistrictSpecializationData);
						districts[i].m_touristData = default(DistrictSpecializationData);
					}
					// The organic, self-sufficient and high-tech records follow the six older
					// specialization records. They exist only from version 109006.
					if (s.version >= 109006u)
					{
						districts[i].m_organicData.Deserialize(s);
						districts[i].m_selfsufficientData.Deserialize(s);
						districts[i].m_hightechData.Deserialize(s);
					}
					else
					{
						districts[i].m_organicData = default(DistrictSpecializationData);
						districts[i].m_selfsufficientData = default(DistrictSpecializationData);
						districts[i].m_hightechData = default(DistrictSpecializationData);
					}
					if (s.version >= 167u)
					{
						districts[i].m_birthData.Deserialize(s);
						districts[i].m_deathData.Deserialize(s);
					}
					else
					{
						districts[i].m_birthData = default(DistrictAgeData);
						districts[i].m_deathData = default(DistrictAgeData);
					}
					// The four educated records come from version 67, and the three education
					// records that follow come from version 113. Each group has its own gate, and
					// they are read in this order.
					if (s.version >= 67u)
					{
						districts[i].m_educated0Data.Deserialize(s);
						districts[i].m_educated1Data.Deserialize(s);
						districts[i].m_educated2Data.Deserialize(s);
						districts[i].m_educated3Data.Deserialize(s);
					}
					else
					{
						districts[i].m_educated0Data = default(DistrictEducationData);
						districts[i].m_educated1Data = default(DistrictEducationData);
						districts[i].m_educated2Data = default(DistrictEducationData);
						districts[i].m_educated3Data = default(DistrictEducationData);
					}
					if (s.version >= 113u)
					{
						districts[i].m_education1Data.Deserialize(s);
						districts[i].m_education2Data.Deserialize(s);
						districts[i].m_education3Data.Deserialize(s);
					}
					else
					{
						districts[i].m_education1Data = default(DistrictAgeData);
						districts[i].m_education2Data = default(DistrictAgeData);
						districts[i].m_education3Data = default(DistrictAgeData);
					}
					if (s.version >= 143u)
					{
						districts[i].m_student1Data.Deserialize(s);
						districts[i].m_student2Data.Deserialize(s);
						districts[i].m_student3Data.Deserialize(s);
					}
					else
					{
						districts[i].m_student1Data = default(DistrictAgeData);
						districts[i].m_student2Data = default(DistrictAgeData);
						districts[i].m_student3Data = default(DistrictAgeData);
					}
					if (s.version >= 92u)
					{
						districts[i].m_productionData.Deserialize(s);
						districts[i].m_playerConsumption.Deserialize(s);
						districts[i].m_residentialConsumption.Deserialize(s);
						districts[i].m_commercialConsumption.Deserialize(s);
						districts[i].m_industrialConsumption.Deserialize(s);
						districts[i].m_officeConsumption.Deserialize(s);
					}
					else
					{
						districts[i].m_productionData = default(DistrictProductionData);
						districts[i].m_playerConsumption = default(DistrictConsumptionData);
						districts[i].m_residentialConsumption = default(DistrictConsumptionData);
						districts[i].m_commercialConsumption = default(DistrictConsumptionData);
						districts[i].m_industrialConsumption = default(DistrictConsumptionData);
						districts[i].m_officeConsumption = default(DistrictConsumptionData);
					}
					if (s.version >= 239u)
					{
						districts[i].m_usageData.Deserialize(s);
					}
					else
					{
						districts[i].m_usageData = default(DistrictUsageData);
					}
					if (s.version >= 97u)
					{
						districts[i].m_groundData.Deserialize(s);
					}
					else
					{
						districts[i].m_groundData = default(DistrictGroundData);
					}
					if (s.version >= 118u)
					{
						districts[i].m_importData.Deserialize(s);
						districts[i].m_exportData.Deserialize(s);
					}
					else
					{
						districts[i].m_importData = default(DistrictResourceData);
						districts[i].m_exportData = default(DistrictResourceData);
					}
					if (s.version >= 119u)
					{
						districts[i].m_tourist1Data.Deserialize(s);
						districts[i].m_tourist2Data.Deserialize(s);
						districts[i].m_tourist3Data.Deserialize(s);
					}
					else
					{
						districts[i].m_tourist1Data = default(DistrictTouristData);
						districts[i].m_tourist2Data = default(DistrictTouristData);
						districts[i].m_tourist3Data = default(DistrictTouristData);
					}
					if (s.version >= 207u)
					{
						districts[i].m_hippieData.Deserialize(s);
						districts[i].m_hipsterData.Deserialize(s);
						districts[i].m_redneckData.Deserialize(s);
						districts[i].m_gangstaData.Deserialize(s);
					}
					else
					{
						districts[i].m_hippieData = default(DistrictSubCultureData);
						districts[i].m_hipsterData = default(DistrictSubCultureData);
						districts[i].m_redneckData = default(DistrictSubCultureData);
						districts[i].m_gangstaData = default(DistrictSubCultureData);
					}
					// From version 217 a bool says whether a style string follows. The string is
					// only stored in m_TempStyleMap under index i, and m_Style is set to 0 on both
					// branches.
					if (s.version >= 217u)
					{
						bool hasStyle = s.ReadBool();
						if (hasStyle)
						{
							this.m_TempStyleMap.Add(i, s.ReadUniqueString());
						}
						districts[i].m_Style = 0;
					}
					else
					{
						districts[i].m_Style = 0;
					}
					// For saves before version 120 the name string ends the district record. It is
					// attached to an InstanceID whose District is set to i.
					if (s.version < 120u)
					{
						InstanceID id = default(InstanceID);
						id.District = (byte)i;
						Singleton<InstanceManager>.instance.SetName(id, s.ReadUniqueString());
					}
				}
				else if (i == 0)
				{
					districts[i].m_flags |= District.Flags.Created;
				}
				else
				{
					instance.m_districts.ReleaseItem((byte)i);
				}
			}
			for (int i = 0; i < parkCount; i++)
			{
				// Per-park counters are cleared for every slot, used or not, and this method never
				// reads them back.
				parks[i].m_totalAlpha = 0u;
				parks[i].m_nameLocation = Vector3.zero;
				parks[i].m_nameSize = Vector2.zero;
				parks[i].m_propCount = 0;
				parks[i].m_treeCount = 0u;
				parks[i].m_decorationCount = 0u;
				parks[i].m_decorationCount2 = 0u;
				if (parks[i].m_flags != DistrictPark.Flags.None)
				{
					// No version gate is needed here: saves before 110001 had every park cleared
					// to default, so their flags are None and this branch is never reached for
					// them.
					parks[i].m_randomSeed = s.ReadULong64();
					if (s.version >= 110002u)
					{
						parks[i].m_mainGate = (ushort)s.ReadUInt16();
					}
					else
					{
						parks[i].m_mainGate = 0;
					}
					if (s.version >= 110005u)
					{
						parks[i].m_condition = (ushort)s.ReadUInt16();
					}
					else
					{
						parks[i].m_condition = 0;
					}
					if (s.version >= 110014u)
					{
						parks[i].m_tempEntertainmentAccumulation = (ushort)s.ReadUInt16();
						parks[i].m_finalEntertainmentAccumulation = (ushort)s.ReadUInt16();
						parks[i].m_lastVisitorCount = s.ReadUInt32();
					}
					else if (s.version >= 110007u)
					{
						parks[i].m_tempEntertainmentAccumulation = (ushort)s.ReadUInt16();
						parks[i].m_finalEntertainmentAccumulation = parks[i].m_tempEntertainmentAccumulation;
						parks[i].m_lastVisitorCount = 0u;
						s.ReadFloat();
					}
					else
					{
						parks[i].m_tempEntertainmentAccumulation = 0;
						parks[i].m_finalEntertainmentAccumulation = 0;
						parks[i].m_lastVisitorCount = 0u;
					}
					if (s.version >= 110008u)
					{
						parks[i].m_totalVisitorCount = s.ReadUInt32();
						parks[i].m_tempTicketIncome = s.ReadUInt32();
						parks[i].m_finalTicketIncome = s.ReadUInt32();
						parks[i].m_ticketPrice = (ushort)s.ReadUInt16();
						parks[i].m_tempResidentCount = (ushort)s.ReadUInt16();
						parks[i].m_finalResidentCount = (ushort)s.ReadUInt16();
						parks[i].m_tempTouristCount = (ushort)s.ReadUInt16();
						parks[i].m_finalTouristCount = (ushort)s.ReadUInt16();
					}
					else
					{
						parks[i].m_totalVisitorCount = 0u;
						parks[i].m_tempTicketIncome = 0u;
						parks[i].m_finalTicketIncome = 0u;
						// Parks from saves before 110008 start with a ticket price of 1000, not 0.
						parks[i].m_ticketPrice = 1000;
						parks[i].m_tempResidentCount = 0;
						parks[i].m_finalResidentCount = 0;
						parks[i].m_tempTouristCount = 0;
						parks[i].m_finalTouristCount = 0;
					}
					if (s.version >= 110011u)
					{
						parks[i].m_parkType = (DistrictPark.ParkType)s.ReadUInt8();
						parks[i].m_parkLevel = (DistrictPark.ParkLevel)s.ReadUInt8();
					}
					else
					{
						// Older saves have no park type. Slot 0 gets None and any other used park
						// becomes a Level1 Generic park.
						parks[i].m_parkType = ((i != 0) ? DistrictPark.ParkType.Generic : DistrictPark.ParkType.None);
						parks[i].m_parkLevel = ((i != 0) ? DistrictPark.ParkLevel.Level1 : DistrictPark.ParkLevel.None);
					}
					if (s.version >= 110012u)
					{
						parks[i].m_randomGate = (ushort)s.ReadUInt16();
						parks[i].m_tempGateCount = (byte)s.ReadUInt8();
						parks[i].m_finalGateCount = (byte)s.ReadUInt8();
					}
					else
					{
						parks[i].m_randomGate = 0;
						parks[i].m_tempGateCount = 0;
						parks[i].m_finalGateCount = 0;
					}
					if (s.version >= 110018u)
					{
						parks[i].m_tempVisitorCapacity = (ushort)s.ReadUInt16();
						parks[i].m_finalVisitorCapacity = (ushort)s.ReadUInt16();
						parks[i].m_tempMainCapacity = (ushort)s.ReadUInt16();
						parks[i].m_finalMainCapacity = (ushort)s.ReadUInt16();
					}
					else
					{
						parks[i].m_tempVisitorCapacity = 0;
						parks[i].m_finalVisitorCapacity = 0;
						parks[i].m_tempMainCapacity = 0;
						parks[i].m_finalMainCapacity = 0;
					}
					if (s.version >= 110019u)
					{
						parks[i].m_dayNightCount = (byte)s.ReadUInt8();
					}
					else
					{
						parks[i].m_dayNightCount = 0;
					}
					if (s.version >= 110020u)
					{
						parks[i].m_tempAttractivenessAccumulation = (ushort)s.ReadUInt16();
						parks[i].m_finalAttractivenessAccumulation = (ushort)s.ReadUInt16();
					}
					else
					{
						parks[i].m_tempAttractivenessAccumulation = 0;
						parks[i].m_finalAttractivenessAccumulation = 0;
					}
					if (s.version >= 110024u)
					{
						parks[i].m_areaFactor = (byte)s.ReadUInt8();
					}
					else
					{
						parks[i].m_areaFactor = 0;
					}
					if (s.version >= 111011u)
					{
						parks[i].m_tempWorkEfficiencyDelta = (byte)s.ReadUInt8();
						parks[i].m_tempStorageDelta = (byte)s.ReadUInt8();
						parks[i].m_finalWorkEfficiencyDelta = (byte)s.ReadUInt8();
						parks[i].m_finalStorageDelta = (byte)s.ReadUInt8();
					}
					else
					{
						parks[i].m_tempWorkEfficiencyDelta = 0;
						parks[i].m_tempStorageDelta = 0;
						parks[i].m_finalWorkEfficiencyDelta = 0;
						parks[i].m_finalStorageDelta = 0;
					}
					// Saves from version 111009 on carry production and worker fields. Before
					// 111015 the production total was 32 bits, and it is widened to 64 here. Saves
					// before 111009 have no production fields, and they are reset to defaults
					// below.
					if (s.version >= 111009u)
					{
						// For example, a 111012 save stores the total as a 32-bit value that is
						// widened to ulong, while a 111015 save stores the full 64 bits.
						if (s.version >= 111015u)
						{
							parks[i].m_totalProductionAmount = s.ReadULong64();
						}
						else
						{
							parks[i].m_totalProductionAmount = (ulong)s.ReadUInt32();
						}
						parks[i].m_tempWorkerCount = (ushort)s.ReadUInt16();
						parks[i].m_finalWorkerCount = (ushort)s.ReadUInt16();
						if (parks[i].IsIndustry)
						{
							parks[i].m_grainData.Deserialize(s);
							parks[i].m_logsData.Deserialize(s);
							parks[i].m_oreData.Deserialize(s);
							parks[i].m_oilData.Deserialize(s);
							parks[i].m_animalProductsData.Deserialize(s);
							parks[i].m_floursData.Deserialize(s);
							parks[i].m_paperData.Deserialize(s);
							parks[i].m_planedTimberData.Deserialize(s);
							parks[i].m_petroleumData.Deserialize(s);
							parks[i].m_plasticsData.Deserialize(s);
							parks[i].m_glassData.Deserialize(s);
							parks[i].m_metalsData.Deserialize(s);
							parks[i].m_luxuryProductsData.Deserialize(s);
						}
						else
						{
							parks[i].m_grainData = default(DistrictAreaResourceData);
							parks[i].m_logsData = default(DistrictAreaResourceData);
							parks[i].m_oreData = default(DistrictAreaResourceData);
							parks[i].m_oilData = default(DistrictAreaResourceData);
							parks[i].m_animalProductsData = default(DistrictAreaResourceData);
							parks[i].m_floursData = default(DistrictAreaResourceData);
							parks[i].m_paperData = default(DistrictAreaResourceData);
							parks[i].m_planedTimberData = default(DistrictAreaResourceData);
							parks[i].m_petroleumData = default(DistrictAreaResourceData);
							parks[i].m_plasticsData = default(DistrictAreaResourceData);
							parks[i].m_glassData = default(DistrictAreaResourceData);
							parks[i].m_metalsData = default(DistrictAreaResourceData);
							parks[i].m_luxuryProductsData = default(DistrictAreaResourceData);
						}
					}
					else
					{
						parks[i].m_totalProductionAmount = 0uL;
						parks[i].m_tempWorkerCount = 0;
						parks[i].m_finalWorkerCount = 0;
						parks[i].m_grainData = default(DistrictAreaResourceData);
						parks[i].m_logsData = default(DistrictAreaResourceData);
						parks[i].m_oreData = default(DistrictAreaResourceData);
						parks[i].m_oilData = default(DistrictAreaResourceData);
						parks[i].m_animalProductsData = default(DistrictAreaResourceData);
						parks[i].m_floursData = default(DistrictAreaResourceData);
						parks[i].m_paperData = default(DistrictAreaResourceData);
						parks[i].m_planedTimberData = default(DistrictAreaResourceData);
						parks[i].m_petroleumData = default(DistrictAreaResourceData);
						parks[i].m_plasticsData = default(DistrictAreaResourceData);
						parks[i].m_glassData = default(DistrictAreaResourceData);
						parks[i].m_metalsData = default(DistrictAreaResourceData);
						parks[i].m_luxuryProductsData = default(DistrictAreaResourceData);
					}
				}
				else
				{
					parks[i].m_randomSeed = 0uL;
					parks[i].m_mainGate = 0;
					parks[i].m_condition = 0;
					parks[i].m_tempEntertainmentAccumulation = 0;
					parks[i].m_finalEntertainmentAccumulation = 0;
					parks[i].m_totalVisitorCount = 0u;
					parks[i].m_lastVisitorCount = 0u;
					parks[i].m_tempTicketIncome = 0u;
					parks[i].m_finalTicketIncome = 0u;
					parks[i].m_ticketPrice = 0;
					parks[i].m_tempResidentCount = 0;
					parks[i].m_finalResidentCount = 0;
					parks[i].m_tempTouristCount = 0;
					parks[i].m_finalTouristCount = 0;
					parks[i].m_parkType = DistrictPark.ParkType.None;
					parks[i].m_parkLevel = DistrictPark.ParkLevel.None;
					parks[i].m_randomGate = 0;
					parks[i].m_tempGateCount = 0;
					parks[i].m_finalGateCount = 0;
					parks[i].m_tempVisitorCapacity = 0;
					parks[i].m_finalVisitorCapacity = 0;
					parks[i].m_tempMainCapacity = 0;
					parks[i].m_finalMainCapacity = 0;
					parks[i].m_dayNightCount = 0;
					parks[i].m_tempAttractivenessAccumulation = 0;
					parks[i].m_finalAttractivenessAccumulation = 0;
					parks[i].m_areaFactor = 0;
					parks[i].m_tempWorkEfficiencyDelta = 0;
					parks[i].m_tempStorageDelta = 0;
					parks[i].m_finalWorkEfficiencyDelta = 0;
					parks[i].m_finalStorageDelta = 0;
					parks[i].m_totalProductionAmount = 0uL;
					parks[i].m_tempWorkerCount = 0;
					parks[i].m_finalWorkerCount = 0;
					parks[i].m_grainData = default(DistrictAreaResourceData);
					parks[i].m_logsData = default(DistrictAreaResourceData);
					parks[i].m_oreData = default(DistrictAreaResourceData);
					parks[i].m_oilData = default(DistrictAreaResourceData);
					parks[i].m_animalProductsData = default(DistrictAreaResourceData);
					parks[i].m_floursData = default(DistrictAreaResourceData);
					parks[i].m_paperData = default(DistrictAreaResourceData);
					parks[i].m_planedTimberData = default(DistrictAreaResourceData);
					parks[i].m_petroleumData = default(DistrictAreaResourceData);
					parks[i].m_plasticsData = default(DistrictAreaResourceData);
					parks[i].m_glassData = default(DistrictAreaResourceData);
					parks[i].m_metalsData = default(DistrictAreaResourceData);
					parks[i].m_luxuryProductsData = default(DistrictAreaResourceData);
					// As with districts, slot 0 is kept as Created and any other empty park slot
					// goes back to the pool.
					if (i == 0)
					{
						parks[i].m_flags |= DistrictPark.Flags.Created;
					}
					else
					{
						instance.m_parks.ReleaseItem((byte)i);
					}
				}
			}
			// The district grid is stored plane-major: the whole grid for m_district1, then
			// m_district2, and so on up to m_alpha4, eight planes in all. The m_alpha2 of cell k,
			// for example, is at position 5*gridSize+k.
			EncodedArray.Byte districtGridBytes = EncodedArray.Byte.BeginRead(s);
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_district1 = districtGridBytes.Read();
			}
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_district2 = districtGridBytes.Read();
			}
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_district3 = districtGridBytes.Read();
			}
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_district4 = districtGridBytes.Read();
			}
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_alpha1 = districtGridBytes.Read();
			}
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_alpha2 = districtGridBytes.Read();
			}
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_alpha3 = districtGridBytes.Read();
			}
			for (int i = 0; i < districtGridSize; i++)
			{
				districtGrid[i].m_alpha4 = districtGridBytes.Read();
			}
			districtGridBytes.EndRead();
			if (s.version >= 110001u)
			{
				// The park grid uses the same eight-plane layout as the district grid, with park
				// slot indices in the district fields.
				EncodedArray.Byte parkGridBytes = EncodedArray.Byte.BeginRead(s);
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_district1 = parkGridBytes.Read();
				}
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_district2 = parkGridBytes.Read();
				}
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_district3 = parkGridBytes.Read();
				}
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_district4 = parkGridBytes.Read();
				}
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_alpha1 = parkGridBytes.Read();
				}
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_alpha2 = parkGridBytes.Read();
				}
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_alpha3 = parkGridBytes.Read();
				}
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_alpha4 = parkGridBytes.Read();
				}
				parkGridBytes.EndRead();
			}
			else
			{
				// Saves with no park grid assign each cell fully to park slot 0: id 0 with alpha
				// 255, while ids 1 to 3 get alpha 0. Slot 0 is the entry the park loop keeps as
				// Created.
				for (int i = 0; i < parkGridSize; i++)
				{
					parkGrid[i].m_district1 = 0;
					parkGrid[i].m_district2 = 1;
					parkGrid[i].m_district3 = 2;
					parkGrid[i].m_district4 = 3;
					parkGrid[i].m_alpha1 = 255;
					parkGrid[i].m_alpha2 = 0;
					parkGrid[i].m_alpha3 = 0;
					parkGrid[i].m_alpha4 = 0;
				}
			}
			// These GenericGuide objects are read as serialized objects when the version has them,
			// and they are set to null otherwise.
			if (s.version >= 156u)
			{
				instance.m_districtsNotUsed = s.ReadObject<GenericGuide>();
				instance.m_policiesNotUsed = s.ReadObject<GenericGuide>();
			}
			else
			{
				instance.m_districtsNotUsed = null;
				instance.m_policiesNotUsed = null;
			}
			// The park-area guides come from version 110022 and the industry-area guides from
			// 111008. Each pair is read in this fixed order after the district guides.
			if (s.version >= 110022u)
			{
				instance.m_parkAreasNotUsed = s.ReadObject<GenericGuide>();
				instance.m_parkAreaCreated = s.ReadObject<GenericGuide>();
			}
			else
			{
				instance.m_parkAreasNotUsed = null;
				instance.m_parkAreaCreated = null;
			}
			if (s.version >= 111008u)
			{
				instance.m_industryAreasNotUsed = s.ReadObject<GenericGuide>();
				instance.m_industryAreaCreated = s.ReadObject<GenericGuide>();
			}
			else
			{
				instance.m_industryAreasNotUsed = null;
				instance.m_industryAreaCreated = null;
			}
			// Both frame values are zero for saves before version 148.
			if (s.version >= 148u)
			{
				instance.m_nextPolicyMessageFrame1 = s.ReadUInt32();
				instance.m_nextPolicyMessageFrame2 = s.ReadUInt32();
			}
			else
			{
				instance.m_nextPolicyMessageFrame1 = 0u;
				instance.m_nextPolicyMessageFrame2 = 0u;
			}
			// Saves before version 178 start with m_districtPoliciesSet at zero.
			if (s.version >= 178u)
			{
				instance.m_districtPoliciesSet = s.ReadUInt32();
			}
			else
			{
				instance.m_districtPoliciesSet = 0u;
			}
			// Closes the profiler section opened at the start. It is reached only if every read
			// above succeeded.
			LoadingManager.instance.m_loadingProfilerSimulation.EndDeserialize(s, "DistrictManager");
		}
	}
}
