/*
 * Writes the building simulation's state into a save stream and forwards the overlay and audio
 * interface calls to the manager's own methods. Serialize reads the building buffer and the prefab
 * collection held by the singleton managers and writes a fixed sequence of sections. The sequence
 * is: the flags of every slot, guide and milestone counts, prefab indices, guide objects, problem
 * summaries, then per-building columns and the monument effects. A slot whose flags are None is
 * skipped in every section except the flags column, so the flags column tells a reader which slots
 * the later columns describe. Each stream write appends at the current position, so the order of
 * the sections is the layout of the saved data.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using UnityEngine;
public partial class BuildingManager : SimulationManagerBase<BuildingManager, BuildingProperties>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
	/// <summary>
	/// Explicit interface implementations route each call to the manager's method of the same name
	/// and pass the camera or listener argument through unchanged.
	/// </summary>
	void IRenderableManager.BeginOverlay(RenderManager.CameraInfo cameraInfo)
	{
		BeginOverlay(cameraInfo);
	}
	void IRenderableManager.EndOverlay(RenderManager.CameraInfo cameraInfo)
	{
		EndOverlay(cameraInfo);
	}
	void IRenderableManager.UndergroundOverlay(RenderManager.CameraInfo cameraInfo)
	{
		UndergroundOverlay(cameraInfo);
	}
	void IAudibleManager.PlayAudio(AudioManager.ListenerInfo listenerInfo)
	{
		PlayAudio(listenerInfo);
	}

	public partial class Data : IDataContainer
	{
		private uint[] m_guideInfoIndex;
		private uint[] m_milestoneInfoIndex;
		private BuildingTypeGuide[] m_buildingNotUsedGuides;
		private MilestoneInfo.Data[] m_UnlockMilestones;
		/// <summary>
		/// Writes every section in one pass, reading live manager state, so the buffers should not
		/// change while it runs. Loops over building slots start at index 1, so slot 0 is never
		/// written in any section. Each encoded column is opened with BeginWrite and closed with
		/// EndWrite before the next one opens, and no other stream write happens between them.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			// Opens a profiler span named "BuildingManager". The matching EndSerialize call is the
			// last statement, so both use the same label.
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "BuildingManager");
			ToolManager toolManager = Singleton<ToolManager>.instance;
			BuildingManager buildingManager = Singleton<BuildingManager>.instance;
			Building[] buffer = buildingManager.m_buildings.m_buffer;
			// The buffer length sets the loop bound for every per-slot section. A reader therefore
			// has to use a buffer of the same size to line the columns up.
			int bufferLength = buffer.Length;
			// The flags are written for all slots, including free ones with flags None. With a
			// buffer of 4 slots this column holds 3 values, for slots 1, 2 and 3, whatever their
			// state.
			EncodedArray.UInt flagArray = EncodedArray.UInt.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				flagArray.Write((uint)buffer[i].m_flags);
			}
			flagArray.EndWrite();
			// prefabCount bounds the scans that find prefabs with a not-used guide or an unlock
			// milestone. The same filter is repeated in each later scan, so the counts match the
			// entries that follow.
			int prefabCount = PrefabCollection<BuildingInfo>.PrefabCount();
			uint guideCount = 0u;
			uint milestoneCount = 0u;
			// The counts are gathered only when the tool mode includes the Game availability bit.
			// Otherwise both stay 0, and the later guide and milestone sections write nothing. All
			// three Game-mode checks test the same bit, so the written counts always agree with
			// the entries after them.
			if ((toolManager.m_properties.m_mode & ItemClass.Availability.Game) != 0)
			{
				for (int i = 0; i < prefabCount; i++)
				{
					BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint)i);
					// Casting to object turns the null test into a plain reference check instead
					// of any overloaded equality. A prefab is counted only if it also has a prefab
					// data index other than -1.
					if ((object)prefab != null && prefab.m_notUsedGuide != null && prefab.m_prefabDataIndex != -1)
					{
						guideCount += 1u;
					}
					if ((object)prefab != null && (object)prefab.m_UnlockMilestone != null && prefab.m_prefabDataIndex != -1)
					{
						milestoneCount += 1u;
					}
				}
			}
			// Both counts are written as 16-bit values ahead of the sections they describe, so a
			// reader knows how many guide and milestone entries to expect.
			s.WriteUInt16(guideCount);
			s.WriteUInt16(milestoneCount);
			// Prefab indices are written between BeginSerialize and EndSerialize. The finally
			// block makes sure EndSerialize still runs if a write throws partway.
			try
			{
				PrefabCollection<BuildingInfo>.BeginSerialize(s);
				for (int i = 1; i < bufferLength; i++)
				{
					if (buffer[i].m_flags != Building.Flags.None)
					{
						// One info index is written per used slot, in slot order, matching the
						// used-slot sequence that the flags column implies.
						PrefabCollection<BuildingInfo>.Serialize(buffer[i].m_infoIndex);
					}
				}
				if ((toolManager.m_properties.m_mode & ItemClass.Availability.Game) != 0)
				{
					// The not-used-guide indices come first and then the milestone indices. Each
					// list uses the same filter as the counting loop, so if guideCount is 3
					// exactly three guide indices are written here.
					for (int i = 0; i < prefabCount; i++)
					{
						BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint)i);
						if ((object)prefab != null && prefab.m_notUsedGuide != null && prefab.m_prefabDataIndex != -1)
						{
							// m_prefabDataIndex is cast to uint only after the -1 check, so the
							// sentinel value is never written as an index.
							PrefabCollection<BuildingInfo>.Serialize((uint)prefab.m_prefabDataIndex);
						}
					}
					for (int i = 0; i < prefabCount; i++)
					{
						BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint)i);
						if ((object)prefab != null && (object)prefab.m_UnlockMilestone != null && prefab.m_prefabDataIndex != -1)
						{
							PrefabCollection<BuildingInfo>.Serialize((uint)prefab.m_prefabDataIndex);
						}
					}
				}
			}
			finally
			{
				PrefabCollection<BuildingInfo>.EndSerialize(s);
			}
			if ((toolManager.m_properties.m_mode & ItemClass.Availability.Game) != 0)
			{
				// The guide objects and milestone data are written after the prefab index section
				// has closed. They follow the same order as the indices, so the n-th object
				// belongs to the n-th index.
				for (int i = 0; i < prefabCount; i++)
				{
					BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint)i);
					if ((object)prefab != null && prefab.m_notUsedGuide != null && prefab.m_prefabDataIndex != -1)
					{
						s.WriteObject<BuildingTypeGuide>(prefab.m_notUsedGuide);
					}
				}
				for (int i = 0; i < prefabCount; i++)
				{
					BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint)i);
					if ((object)prefab != null && (object)prefab.m_UnlockMilestone != null && prefab.m_prefabDataIndex != -1)
					{
						// For each milestone, the data object returned by GetData is written
						// rather than the milestone itself.
						s.WriteObject<MilestoneInfo.Data>(prefab.m_UnlockMilestone.GetData());
					}
				}
			}
			// The manager-wide guides follow as a fixed list with no count or tags. Their position
			// in the list is the only thing that identifies each one, so adding or reordering
			// entries changes the layout.
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingAbandoned1);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingAbandoned2);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingBurned);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingLevelUp);
			s.WriteObject<BuildingOnFireGuide>(buildingManager.m_buildingOnFire);
			s.WriteObject<GenericGuide>(buildingManager.m_buildNextToRoad);
			s.WriteObject<GenericGuide>(buildingManager.m_buildNextToWater);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_landfillSiteFull);
			s.WriteObject<GenericGuide>(buildingManager.m_windTurbinePlacement);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_cemeteryFull);
			s.WriteObject<GenericGuide>(buildingManager.m_harborPlacement);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_landfillSiteEmpty);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_cemeteryEmpty);
			s.WriteObject<GenericGuide>(buildingManager.m_heatingPlacement);
			s.WriteObject<GenericGuide>(buildingManager.m_roadMaintenancePlacement);
			s.WriteObject<GenericGuide>(buildingManager.m_tramDepotPlacement);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_depotNotConnected);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_snowDumpFull);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingFlooded);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingFlooded2);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_escapeRoutes);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingDestroyed);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_waterOutletOnLand);
			s.WriteObject<GenericGuide>(buildingManager.m_evacuationNotUsed);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_citizensInShelter);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_buildingDestroyed2);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_parkGatePlaced);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_parkBuildingInsideParkArea);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_parkBuildingOutsideParkArea);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_rocketLaunchSite);
			s.WriteObject<GenericGuide>(buildingManager.m_mainBuildingPlaced);
			s.WriteObject<GenericGuide>(buildingManager.m_extractorPlaced);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_industryBuildingOutsideIndustryArea);
			s.WriteObject<BuildingTypeGuide>(buildingManager.m_uniqueFactoryNotUsed);
			s.WriteObject<BuildingInstanceGuide>(buildingManager.m_warehouseNeeded);
			s.WriteObject<BuildingTypeGuide>(buildingManager.m_postServiceNotUsed);
			s.WriteObject<BuildingTypeGuide>(buildingManager.m_roadTollsNotUsed);
			// The last and current building-problem summaries are written as 32-bit values after a
			// cast to uint.
			s.WriteUInt32((uint)buildingManager.m_lastBuildingProblems);
			s.WriteUInt32((uint)buildingManager.m_currentBuildingProblems);
			// Per-building problems are written as 64-bit values, one for each used slot. This is
			// the first of many columns that skip slots whose flags are None.
			EncodedArray.ULong problemArray = EncodedArray.ULong.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemArray.Write((ulong)buffer[i].m_problems);
				}
			}
			problemArray.EndWrite();
			EncodedArray.UShort netNodeArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					netNodeArray.Write(buffer[i].m_netNode);
				}
			}
			netNodeArray.EndWrite();
			EncodedArray.UShort subBuildingArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					subBuildingArray.Write(buffer[i].m_subBuilding);
				}
			}
			subBuildingArray.EndWrite();
			EncodedArray.UShort waterSourceArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					waterSourceArray.Write(buffer[i].m_waterSource);
				}
			}
			waterSourceArray.EndWrite();
			EncodedArray.UShort electricityArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					electricityArray.Write(buffer[i].m_electricityBuffer);
				}
			}
			electricityArray.EndWrite();
			EncodedArray.UShort waterArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					waterArray.Write(buffer[i].m_waterBuffer);
				}
			}
			waterArray.EndWrite();
			EncodedArray.UShort sewageArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					sewageArray.Write(buffer[i].m_sewageBuffer);
				}
			}
			sewageArray.EndWrite();
			EncodedArray.UShort heatingArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					heatingArray.Write(buffer[i].m_heatingBuffer);
				}
			}
			heatingArray.EndWrite();
			EncodedArray.UShort garbageArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					garbageArray.Write(buffer[i].m_garbageBuffer);
				}
			}
			garbageArray.EndWrite();
			EncodedArray.UShort crimeArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					crimeArray.Write(buffer[i].m_crimeBuffer);
				}
			}
			crimeArray.EndWrite();
			// The mail column is written only when the save-format version constant is at least
			// 111003. Below that value the column is absent, and the custom buffer columns follow
			// the crime column directly.
			if (BuildConfig.SAVE_DATA_FORMAT_VERSION >= 111003)
			{
				EncodedArray.UShort mailArray = EncodedArray.UShort.BeginWrite(s);
				for (int i = 1; i < bufferLength; i++)
				{
					if (buffer[i].m_flags != Building.Flags.None)
					{
						mailArray.Write(buffer[i].m_mailBuffer);
					}
				}
				mailArray.EndWrite();
			}
			EncodedArray.UShort customArray1 = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					customArray1.Write(buffer[i].m_customBuffer1);
				}
			}
			customArray1.EndWrite();
			EncodedArray.UShort customArray2 = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					customArray2.Write(buffer[i].m_customBuffer2);
				}
			}
			customArray2.EndWrite();
			EncodedArray.UShort waterHeightArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					waterHeightArray.Write(buffer[i].m_buildWaterHeight);
				}
			}
			waterHeightArray.EndWrite();
			// From here the columns are single bytes. Values that need a cast, such as production
			// rate, fire intensity, fire damage, production state and level, are stored as one
			// byte each.
			EncodedArray.Byte productionRateArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					productionRateArray.Write((byte)buffer[i].m_productionRate);
				}
			}
			productionRateArray.EndWrite();
			EncodedArray.Byte waterPollutionArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					waterPollutionArray.Write(buffer[i].m_waterPollution);
				}
			}
			waterPollutionArray.EndWrite();
			EncodedArray.Byte constructStateArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					// Construction state, fire damage and production state come from the
					// building's last frame data rather than from fields on the building itself.
					Building.Frame lastFrameData = buffer[i].GetLastFrameData();
					constructStateArray.Write(lastFrameData.m_constructState);
				}
			}
			constructStateArray.EndWrite();
			EncodedArray.Byte fireIntensityArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					fireIntensityArray.Write((byte)buffer[i].m_fireIntensity);
				}
			}
			fireIntensityArray.EndWrite();
			EncodedArray.Byte fireDamageArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					Building.Frame lastFrameData = buffer[i].GetLastFrameData();
					fireDamageArray.Write((byte)lastFrameData.m_fireDamage);
				}
			}
			fireDamageArray.EndWrite();
			EncodedArray.Byte productionStateArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					Building.Frame lastFrameData = buffer[i].GetLastFrameData();
					productionStateArray.Write((byte)lastFrameData.m_productionState);
				}
			}
			productionStateArray.EndWrite();
			EncodedArray.Byte healthArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					healthArray.Write(buffer[i].m_health);
				}
			}
			healthArray.EndWrite();
			EncodedArray.Byte happinessArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					happinessArray.Write(buffer[i].m_happiness);
				}
			}
			happinessArray.EndWrite();
			EncodedArray.Byte citizenCountArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					citizenCountArray.Write(buffer[i].m_citizenCount);
				}
			}
			citizenCountArray.EndWrite();
			EncodedArray.Byte tempImportArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					tempImportArray.Write(buffer[i].m_tempImport);
				}
			}
			tempImportArray.EndWrite();
			EncodedArray.Byte tempExportArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					tempExportArray.Write(buffer[i].m_tempExport);
				}
			}
			tempExportArray.EndWrite();
			EncodedArray.Byte finalImportArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					finalImportArray.Write(buffer[i].m_finalImport);
				}
			}
			finalImportArray.EndWrite();
			EncodedArray.Byte finalExportArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					finalExportArray.Write(buffer[i].m_finalExport);
				}
			}
			finalExportArray.EndWrite();
			// All eleven problem timers share one byte column, written as eleven consecutive
			// passes over the used slots. The passes are electricity, heating, water, worker,
			// incoming, outgoing, health, death, service, tax and major. With 2 used buildings the
			// column holds 22 bytes: both electricity timers first, then both heating timers, and
			// so on. EndWrite is called only after the last pass.
			EncodedArray.Byte problemTimerArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_electricityProblemTimer);
				}
			}
			// Heating timers start right after the last electricity timer. The order of these
			// passes fixes where each timer sits in the column.
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_heatingProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_waterProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_workerProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_incomingProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_outgoingProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_healthProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_deathProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_serviceProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_taxProblemTimer);
				}
			}
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					problemTimerArray.Write(buffer[i].m_majorProblemTimer);
				}
			}
			// The shared timer column closes here, after all eleven passes.
			problemTimerArray.EndWrite();
			EncodedArray.Byte levelUpProgressArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					levelUpProgressArray.Write(buffer[i].m_levelUpProgress);
				}
			}
			levelUpProgressArray.EndWrite();
			// Width and length are written as separate single-byte columns, width first.
			EncodedArray.Byte widthArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					widthArray.Write(buffer[i].m_width);
				}
			}
			widthArray.EndWrite();
			EncodedArray.Byte lengthArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					lengthArray.Write(buffer[i].m_length);
				}
			}
			lengthArray.EndWrite();
			// The three education counts, then the teen, young, adult and senior counts, each take
			// their own byte column in that order.
			EncodedArray.Byte education1Array = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					education1Array.Write(buffer[i].m_education1);
				}
			}
			education1Array.EndWrite();
			EncodedArray.Byte education2Array = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					education2Array.Write(buffer[i].m_education2);
				}
			}
			education2Array.EndWrite();
			EncodedArray.Byte education3Array = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					education3Array.Write(buffer[i].m_education3);
				}
			}
			education3Array.EndWrite();
			EncodedArray.Byte teensArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					teensArray.Write(buffer[i].m_teens);
				}
			}
			teensArray.EndWrite();
			EncodedArray.Byte youngsArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					youngsArray.Write(buffer[i].m_youngs);
				}
			}
			youngsArray.EndWrite();
			EncodedArray.Byte adultsArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					adultsArray.Write(buffer[i].m_adults);
				}
			}
			adultsArray.EndWrite();
			EncodedArray.Byte seniorsArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					seniorsArray.Write(buffer[i].m_seniors);
				}
			}
			seniorsArray.EndWrite();
			EncodedArray.Byte fireHazardArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					fireHazardArray.Write(buffer[i].m_fireHazard);
				}
			}
			fireHazardArray.EndWrite();
			// Level is cast to a byte, so each building's level takes a single byte in this
			// column.
			EncodedArray.Byte levelArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					levelArray.Write((byte)buffer[i].m_level);
				}
			}
			levelArray.EndWrite();
			// These fields are written record by record instead of column by column. Each used
			// building writes a 32-bit build index, a Vector3 position, a float angle, a base
			// height as one byte, and a citizen-unit reference in 24 bits. A reference must fit in
			// 24 bits, so it has to be below 16,777,216.
			for (int i = 1; i < bufferLength; i++)
			{
				if (buffer[i].m_flags != Building.Flags.None)
				{
					s.WriteUInt32(buffer[i].m_buildIndex);
					s.WriteVector3(buffer[i].m_position);
					s.WriteFloat(buffer[i].m_angle);
					s.WriteUInt8((uint)buffer[i].m_baseHeight);
					s.WriteUInt24(buffer[i].m_citizenUnits);
				}
			}
			// Exactly 16 monument effect pairs are written, each a temporary effect followed by
			// its final effect. Both arrays must hold at least 16 entries, or indexing fails.
			for (int i = 0; i < 16; i++)
			{
				buildingManager.m_tempMonumentEffect[i].Serialize(s);
				buildingManager.m_finalMonumentEffect[i].Serialize(s);
			}
			// Closes the profiler span opened at the start. It is not in a finally block, so an
			// exception earlier in the method leaves the span open.
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "BuildingManager");
		}
	}
}
