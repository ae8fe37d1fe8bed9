/*
 * Simulation-side work of the building manager: ray picking, reacting to changed building flags,
 * the per-frame simulation step, passing terrain and zone changes to nearby buildings, and
 * rebuilding the per-style lookup tables of spawnable buildings. Buildings live in
 * m_buildings.m_buffer and are found spatially through m_buildingGrid, a 270×270 grid whose cells
 * hold the first building ID of a list chained by m_nextGridBuilding. SimulationStepImpl drains
 * the queues filled by RoadCheckNeeded, TerrainHeightUpdateNeeded and the m_updatedBuildings
 * bitset, then steps one slice of buildings. When a building's AI changes its flags during that
 * step, it calls UpdateFlags with the changed bits.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Threading;
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class BuildingManager : SimulationManagerBase<BuildingManager, BuildingProperties>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
	/// <summary>
	/// Walks the grid cell by cell along the ray's dominant horizontal axis and tests every
	/// building in a band of cells around the path. Buildings are filtered by flags, service,
	/// sub-service and layer, and the smallest hit parameter is kept. Returns true with the hit
	/// point and building ID, or false with zeroed outputs.
	/// </summary>
	public bool RayCast(Segment3 ray, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Layer itemLayers, Building.Flags ignoreFlags, out Vector3 hit, out ushort buildingIndex)
	{
		// The box spans ±8640 in x and z and -64..1088 in y; if the ray misses it entirely,
		// control falls through to the no-hit return.
		Bounds bounds = new Bounds(new Vector3(0f, 512f, 0f), new Vector3(17280f, 1152f, 17280f));
		if (ray.Clip(bounds))
		{
			Vector3 dir = ray.b - ray.a;
			// World coordinates become grid indices by dividing by the cell size and shifting by
			// 135, so world 0 lands in cell 135; the band bounds below are clamped to 0..269.
			int startX = (int)(ray.a.x / BUILDINGGRID_CELL_SIZE + 135f);
			int startZ = (int)(ray.a.z / BUILDINGGRID_CELL_SIZE + 135f);
			int endX = (int)(ray.b.x / BUILDINGGRID_CELL_SIZE + 135f);
			int endZ = (int)(ray.b.z / BUILDINGGRID_CELL_SIZE + 135f);
			int stepX;
			int stepZ;
			float absX = Mathf.Abs(dir.x);
			float absZ = Mathf.Abs(dir.z);
			// The dominant axis is the one stepped; dir is rescaled so that its major component is
			// exactly one cell, so each loop iteration advances one cell. A ray with no horizontal
			// length keeps a zero dir and steps x by -1.
			if (absX >= absZ)
			{
				stepX = ((!(dir.x > 0f)) ? (-1) : 1);
				stepZ = 0;
				if (absX != 0f)
				{
					dir *= BUILDINGGRID_CELL_SIZE / absX;
				}
			}
			else
			{
				stepX = 0;
				stepZ = ((!(dir.z > 0f)) ? (-1) : 1);
				if (absZ != 0f)
				{
					dir *= BUILDINGGRID_CELL_SIZE / absZ;
				}
			}
			// 2 serves as the "no hit" sentinel; any accepted t must be below it, and the check
			// after the loop compares against the same value.
			float minT = 2f;
			buildingIndex = 0;
			Vector3 prevPos = ray.a;
			Vector3 curPos = ray.a;
			int cellX = startX;
			int cellZ = startZ;
			while (true)
			{
				Vector3 nextPos = curPos + dir;
				int minX;
				int maxX;
				int minZ;
				int maxZ;
				if (stepX != 0)
				{
					// Along the stepped axis only the current column is scanned, except at the
					// ends of the walk, where the bound is taken from nextPos with the 72-unit
					// margin so that buildings overlapping from a neighbouring cell are still
					// reached.
					if ((cellX == startX && stepX > 0) || (cellX == endX && stepX < 0))
					{
						minX = Mathf.Max((int)((nextPos.x - 72f) / BUILDINGGRID_CELL_SIZE + 135f), 0);
					}
					else
					{
						minX = Mathf.Max(cellX, 0);
					}
					if ((cellX == startX && stepX < 0) || (cellX == endX && stepX > 0))
					{
						maxX = Mathf.Min((int)((nextPos.x + 72f) / BUILDINGGRID_CELL_SIZE + 135f), 269);
					}
					else
					{
						maxX = Mathf.Min(cellX, 269);
					}
					// Across the stepped axis, the band covers the span between the previous and
					// next positions, widened by 72 on each side and clamped to the grid.
					minZ = Mathf.Max((int)((Mathf.Min(prevPos.z, nextPos.z) - 72f) / BUILDINGGRID_CELL_SIZE + 135f), 0);
					maxZ = Mathf.Min((int)((Mathf.Max(prevPos.z, nextPos.z) + 72f) / BUILDINGGRID_CELL_SIZE + 135f), 269);
				}
				else
				{
					if ((cellZ == startZ && stepZ > 0) || (cellZ == endZ && stepZ < 0))
					{
						minZ = Mathf.Max((int)((nextPos.z - 72f) / BUILDINGGRID_CELL_SIZE + 135f), 0);
					}
					else
					{
						minZ = Mathf.Max(cellZ, 0);
					}
					if ((cellZ == startZ && stepZ < 0) || (cellZ == endZ && stepZ > 0))
					{
						maxZ = Mathf.Min((int)((nextPos.z + 72f) / BUILDINGGRID_CELL_SIZE + 135f), 269);
					}
					else
					{
						maxZ = Mathf.Min(cellZ, 269);
					}
					minX = Mathf.Max((int)((Mathf.Min(prevPos.x, nextPos.x) - 72f) / BUILDINGGRID_CELL_SIZE + 135f), 0);
					maxX = Mathf.Min((int)((Mathf.Max(prevPos.x, nextPos.x) + 72f) / BUILDINGGRID_CELL_SIZE + 135f), 269);
				}
				for (int i = minZ; i <= maxZ; i++)
				{
					for (int j = minX; j <= maxX; j++)
					{
						// Each grid cell holds the head of a building list; 0 ends the list.
						ushort buildingID = m_buildingGrid[i * 270 + j];
						int count = 0;
						while (buildingID != 0)
						{
							Building.Flags flags = m_buildings.m_buffer[(int)buildingID].m_flags;
							// A building is skipped if it has any of ignoreFlags. A None service,
							// sub-service or layer argument disables that filter, and layers match
							// on any shared bit.
							if ((flags & ignoreFlags) == Building.Flags.None)
							{
								BuildingInfo info = m_buildings.m_buffer[(int)buildingID].Info;
								if (service == ItemClass.Service.None || info.m_class.m_service == service)
								{
									if (subService == ItemClass.SubService.None || info.m_class.m_subService == subService)
									{
										if (itemLayers == ItemClass.Layer.None || (info.m_class.m_layer & itemLayers) != ItemClass.Layer.None)
										{
											float t;
											// Only hits closer than the best so far replace it, so
											// the nearest building along the ray wins regardless
											// of scan order.
											if (m_buildings.m_buffer[(int)buildingID].RayCast(buildingID, ray, out t) && t < minT)
											{
												minT = t;
												buildingIndex = buildingID;
											}
										}
									}
								}
							}
							buildingID = m_buildings.m_buffer[(int)buildingID].m_nextGridBuilding;
							// The counter caps the walk at the buffer size to escape a corrupted,
							// cyclic list; it logs an error and moves to the next cell.
							if (++count > 49152)
							{
								CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
								break;
							}
						}
					}
				}
				prevPos = curPos;
				curPos = nextPos;
				cellX += stepX;
				cellZ += stepZ;
				// The walk stops once the cell index passes the end cell in the stepping
				// direction, so the end cell itself is still scanned.
				if (cellX > endX && stepX > 0)
				{
					break;
				}
				if (cellX < endX && stepX < 0)
				{
					break;
				}
				if (cellZ > endZ && stepZ > 0)
				{
					break;
				}
				if (cellZ < endZ && stepZ < 0)
				{
					break;
				}
			}
			if (minT != 2f)
			{
				hit = ray.Position(minT);
				return true;
			}
		}
		hit = Vector3.zero;
		buildingIndex = 0;
		return false;
	}

	/// <summary>
	/// Applies the side effects of a change in a building's flags; changeMask holds the bits that
	/// changed (SimulationStepImpl passes old XOR new). A slot with no flags at all is treated as
	/// unused and ignored.
	/// </summary>
	public void UpdateFlags(ushort building, Building.Flags changeMask)
	{
		if (m_buildings.m_buffer[(int)building].m_flags == Building.Flags.None)
		{
			return;
		}
		BuildingInfo info = m_buildings.m_buffer[(int)building].Info;
		// On an Active change, walks the building's own net nodes through m_nextBuildingNode.
		// Activation clears Disabled by AND-ing with every other listed flag; deactivation sets
		// Disabled only on nodes whose info allows it.
		if ((changeMask & Building.Flags.Active) != Building.Flags.None)
		{
			NetManager instance = Singleton<NetManager>.instance;
			ushort nodeID = m_buildings.m_buffer[(int)building].m_netNode;
			bool active = (m_buildings.m_buffer[(int)building].m_flags & Building.Flags.Active) != Building.Flags.None;
			int count = 0;
			while (nodeID != 0)
			{
				if (active)
				{
					instance.m_nodes.m_buffer[(int)nodeID].m_flags &= (NetNode.Flags.Created | NetNode.Flags.Deleted | NetNode.Flags.Original | NetNode.Flags.End | NetNode.Flags.Middle | NetNode.Flags.Bend | NetNode.Flags.Junction | NetNode.Flags.Moveable | NetNode.Flags.Untouchable | NetNode.Flags.Outside | NetNode.Flags.Temporary | NetNode.Flags.Double | NetNode.Flags.Fixed | NetNode.Flags.OnGround | NetNode.Flags.Ambiguous | NetNode.Flags.Water | NetNode.Flags.Sewage | NetNode.Flags.ForbidLaneConnection | NetNode.Flags.Underground | NetNode.Flags.Transition | NetNode.Flags.LevelCrossing | NetNode.Flags.OneWayOut | NetNode.Flags.TrafficLights | NetNode.Flags.OneWayIn | NetNode.Flags.Heating | NetNode.Flags.Electricity | NetNode.Flags.Collapsed | NetNode.Flags.DisableOnlyMiddle | NetNode.Flags.AsymForward | NetNode.Flags.AsymBackward | NetNode.Flags.CustomTrafficLights);
				}
				else if (instance.m_nodes.m_buffer[(int)nodeID].Info.m_canDisable)
				{
					instance.m_nodes.m_buffer[(int)nodeID].m_flags |= NetNode.Flags.Disabled;
				}
				nodeID = instance.m_nodes.m_buffer[(int)nodeID].m_nextBuildingNode;
				// Caps the node walk at 32768 steps so that a cyclic node list cannot hang the
				// loop.
				if (++count > 32768)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
		}
		// A collapse change rebuilds the terrain under the building. Heights are updated when
		// generated height data exists, and clipping is done when the info clips terrain or any
		// cell surface carries the Clip bit.
		if ((changeMask & Building.Flags.Collapsed) != Building.Flags.None)
		{
			bool updateHeights = info.m_generatedInfo.m_heights != null && info.m_generatedInfo.m_heights.Length != 0;
			bool clipTerrain = info.m_clipTerrain;
			if (!clipTerrain && info.m_cellSurfaces != null)
			{
				for (int i = 0; i < info.m_cellSurfaces.Length; i++)
				{
					if ((info.m_cellSurfaces[i] & TerrainModify.Surface.Clip) != TerrainModify.Surface.None)
					{
						clipTerrain = true;
						break;
					}
				}
			}
			m_buildings.m_buffer[(int)building].UpdateTerrain(updateHeights, clipTerrain);
		}
		// Public service buildings refresh coverage on RateReduced, Active, Downgrading or
		// Collapsed changes and recolour on Active. Other buildings recolour only on Completed,
		// Abandoned or Collapsed changes.
		int publicServiceIndex = ItemClass.GetPublicServiceIndex(info.m_class.m_service);
		if (publicServiceIndex != -1)
		{
			if ((changeMask & (Building.Flags.RateReduced | Building.Flags.Active | Building.Flags.Downgrading | Building.Flags.Collapsed)) != Building.Flags.None)
			{
				Singleton<CoverageManager>.instance.CoverageUpdated(info.m_class.m_service, info.m_class.m_subService, info.m_class.m_level);
			}
			if ((changeMask & Building.Flags.Active) != Building.Flags.None)
			{
				UpdateBuildingColors(building);
			}
		}
		else if ((changeMask & (Building.Flags.Completed | Building.Flags.Abandoned | Building.Flags.Collapsed)) != Building.Flags.None)
		{
			UpdateBuildingColors(building);
		}
		if (info.m_subMeshes != null)
		{
			for (int j = 0; j < info.m_subMeshes.Length; j++)
			{
				BuildingInfo.MeshInfo meshInfo = info.m_subMeshes[j];
				// A sub-mesh whose required or forbidden flags include a changed bit may change
				// visibility, so the renderer is rebuilt once and the scan stops.
				if (((meshInfo.m_flagsRequired | meshInfo.m_flagsForbidden) & changeMask) != Building.Flags.None)
				{
					UpdateBuildingRenderer(building, true);
					break;
				}
				// A sub-mesh is currently shown when all of its required flags are set and none of
				// its forbidden flags are. For example, with required A and forbidden B, flags
				// holding A but not B give (A|B)&flags = A. Only shown sub-meshes have their
				// nested sub-info meshes checked.
				if (((meshInfo.m_flagsRequired | meshInfo.m_flagsForbidden) & m_buildings.m_buffer[(int)building].m_flags) == meshInfo.m_flagsRequired)
				{
					BuildingInfoSub buildingInfoSub = meshInfo.m_subInfo as BuildingInfoSub;
					if ((object)buildingInfoSub == null || buildingInfoSub.m_subMeshes == null)
					{
						continue;
					}
					for (int k = 0; k < buildingInfoSub.m_subMeshes.Length; k++)
					{
						meshInfo = buildingInfoSub.m_subMeshes[k];
						if (((meshInfo.m_flagsRequired | meshInfo.m_flagsForbidden) & changeMask) != Building.Flags.None)
						{
							UpdateBuildingRenderer(building, true);
							return;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Queues the building for a road-access check on the next simulation step.
	/// </summary>
	public void RoadCheckNeeded(ushort building)
	{
		m_roadCheckNeeded.Add(building);
	}

	/// <summary>
	/// Queues the building for a terrain-height update on the next simulation step.
	/// </summary>
	public void TerrainHeightUpdateNeeded(ushort building)
	{
		m_terrainHeightUpdateNeeded.Add(building);
	}

	/// <summary>
	/// Runs in this order: recalculate buildings marked dirty, run queued road checks and terrain
	/// updates, step one slice of buildings, finalise one monument-effect entry, and check one
	/// slice of prefabs for unlocking.
	/// </summary>
	protected override void SimulationStepImpl(int subStep)
	{
		if (m_buildingsUpdated)
		{
			// m_updatedBuildings is a bitset with 64 building IDs per word; word 3, bit 5 gives ID
			// 3<<6|5 = 197. CalculateBuilding runs for every marked building before any
			// UpdateBuilding, so all calculations finish first.
			int length = m_updatedBuildings.Length;
			for (int i = 0; i < length; i++)
			{
				ulong mask = m_updatedBuildings[i];
				if (mask == 0)
				{
					continue;
				}
				for (int j = 0; j < 64; j++)
				{
					if ((mask & (ulong)(1L << j)) != 0)
					{
						ushort buildingID = (ushort)(i << 6 | j);
						m_buildings.m_buffer[(int)buildingID].CalculateBuilding(buildingID);
					}
				}
			}
			// The flag is cleared before the second pass; each word is zeroed as it is consumed,
			// so marks set during UpdateBuilding in already-processed words are lost until marked
			// again.
			m_buildingsUpdated = false;
			for (int k = 0; k < length; k++)
			{
				ulong mask = m_updatedBuildings[k];
				if (mask == 0)
				{
					continue;
				}
				m_updatedBuildings[k] = 0uL;
				for (int l = 0; l < 64; l++)
				{
					if ((mask & (ulong)(1L << l)) != 0)
					{
						ushort buildingID = (ushort)(k << 6 | l);
						m_buildings.m_buffer[(int)buildingID].UpdateBuilding(buildingID);
						UpdateBuildingRenderer(buildingID, true);
					}
				}
			}
		}
		if (m_roadCheckNeeded.Count != 0)
		{
			foreach (ushort item in m_roadCheckNeeded)
			{
				Building.Flags flags = m_buildings.m_buffer[(int)item].m_flags;
				// Only buildings that are Created and not Deleted are checked; stale IDs are
				// simply dropped by the Clear below.
				if ((flags & (Building.Flags.Created | Building.Flags.Deleted)) == Building.Flags.Created)
				{
					BuildingInfo info = m_buildings.m_buffer[(int)item].Info;
					info.m_buildingAI.CheckRoadAccess(item, ref m_buildings.m_buffer[(int)item]);
				}
			}
			m_roadCheckNeeded.Clear();
		}
		if (m_terrainHeightUpdateNeeded.m_size != 0)
		{
			for (int m = 0; m < m_terrainHeightUpdateNeeded.m_size; m++)
			{
				ushort buildingID = m_terrainHeightUpdateNeeded.m_buffer[m];
				Building.Flags flags = m_buildings.m_buffer[(int)buildingID].m_flags;
				if ((flags & (Building.Flags.Created | Building.Flags.Deleted)) == Building.Flags.Created)
				{
					m_buildings.m_buffer[(int)buildingID].UpdateTerrain(true, false);
				}
			}
			m_terrainHeightUpdateNeeded.Clear();
		}
		if (subStep != 0)
		{
			// The low 8 bits of the frame select one of 256 slices of 192 buildings. Frame 0
			// covers IDs 0..191 and frame 255 covers 48960..49151, so all 49152 slots are stepped
			// once every 256 frames.
			int frameIndex = (int)(Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF);
			int startIndex = frameIndex * 192;
			int endIndex = (frameIndex + 1) * 192 - 1;
			bool updated = false;
			Notification.Problem problems = Notification.Problem.None;
			for (int n = startIndex; n <= endIndex; n++)
			{
				Building.Flags oldFlags = m_buildings.m_buffer[n].m_flags;
				if ((oldFlags & Building.Flags.Created) == Building.Flags.None)
				{
					continue;
				}
				Notification.Problem oldProblems = m_buildings.m_buffer[n].m_problems;
				BuildingInfo info = m_buildings.m_buffer[n].Info;
				// The AI step may change problems and flags. Comparing before and after drives
				// UpdateNotifications, and passes the XOR of old and new flags to UpdateFlags.
				info.m_buildingAI.SimulationStep((ushort)n, ref m_buildings.m_buffer[n]);
				Notification.Problem newProblems = m_buildings.m_buffer[n].m_problems;
				if (newProblems != oldProblems)
				{
					UpdateNotifications((ushort)n, oldProblems, newProblems);
				}
				problems |= newProblems;
				Building.Flags newFlags = m_buildings.m_buffer[n].m_flags;
				if (newFlags != oldFlags)
				{
					UpdateFlags((ushort)n, newFlags ^ oldFlags);
				}
				updated = true;
			}
			// Problems are gathered over frames 0..254 and published as m_lastBuildingProblems at
			// frame 255, and then the accumulator restarts.
			if (frameIndex == 255)
			{
				m_lastBuildingProblems = m_currentBuildingProblems;
				m_currentBuildingProblems = Notification.Problem.None;
			}
			else
			{
				m_currentBuildingProblems |= problems;
			}
			// Colours are refreshed only for this slice's ID range, and only in the info modes
			// listed below.
			if (updated)
			{
				switch (Singleton<InfoManager>.instance.CurrentMode)
				{
				case InfoManager.InfoMode.Electricity:
				case InfoManager.InfoMode.Water:
				case InfoManager.InfoMode.CrimeRate:
				case InfoManager.InfoMode.Health:
				case InfoManager.InfoMode.Happiness:
				case InfoManager.InfoMode.Density:
				case InfoManager.InfoMode.Transport:
				case InfoManager.InfoMode.Pollution:
				case InfoManager.InfoMode.Connections:
				case InfoManager.InfoMode.Wind:
				case InfoManager.InfoMode.Garbage:
				case InfoManager.InfoMode.BuildingLevel:
				case InfoManager.InfoMode.FireSafety:
				case InfoManager.InfoMode.Education:
				case InfoManager.InfoMode.Entertainment:
				case InfoManager.InfoMode.Heating:
				case InfoManager.InfoMode.EscapeRoutes:
				case InfoManager.InfoMode.Radio:
				case InfoManager.InfoMode.Destruction:
				case InfoManager.InfoMode.DisasterHazard:
				case InfoManager.InfoMode.Tours:
				case InfoManager.InfoMode.ParkMaintenance:
				case InfoManager.InfoMode.Tourism:
				case InfoManager.InfoMode.Post:
					UpdateBuildingColors((ushort)startIndex, (ushort)endIndex);
					break;
				}
			}
		}
		if (subStep != 0)
		{
			int frameIndex = (int)(Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF);
			// 16 effect entries spread over 256 frames. frame*16>>8 advances by one every 16
			// frames, so an entry is finalised only on frames 15, 31, …, 255; for example, frame
			// 15 gives the range 0..1 and handles entry 0.
			int startEffect = frameIndex * 16 >> 8;
			int endEffect = (frameIndex + 1) * 16 >> 8;
			for (int effect = startEffect; effect < endEffect; effect++)
			{
				int factor = m_tempMonumentEffect[effect].m_factor;
				if (factor != 0)
				{
					// The accumulated position is divided by m_factor before the entry is
					// published; entries with a zero factor are published unchanged. The temporary
					// entry is then reset for the next cycle.
					m_tempMonumentEffect[effect].m_position /= (float)factor;
				}
				m_finalMonumentEffect[effect] = m_tempMonumentEffect[effect];
				m_tempMonumentEffect[effect] = default(MonumentAI.EffectData);
			}
		}
		if (subStep <= 1)
		{
			GuideController properties = Singleton<GuideManager>.instance.m_properties;
			// The low 10 bits of the tick split the prefab list into 1024 slices. With 2000
			// prefabs, tick 0 checks 0..0 and tick 1 checks 1..2. CheckUnlocking runs even when
			// there is no guide controller, but the guide is updated only when both are present.
			int tickIndex = (int)(Singleton<SimulationManager>.instance.m_currentTickIndex & 0x3FF);
			int startPrefab = tickIndex * PrefabCollection<BuildingInfo>.PrefabCount() >> 10;
			int endPrefab = ((tickIndex + 1) * PrefabCollection<BuildingInfo>.PrefabCount() >> 10) - 1;
			for (int prefabIndex = startPrefab; prefabIndex <= endPrefab; prefabIndex++)
			{
				BuildingInfo prefab = PrefabCollection<BuildingInfo>.GetPrefab((uint)prefabIndex);
				if ((object)prefab != null && prefab.m_buildingAI.CheckUnlocking() && (object)properties != null)
				{
					prefab.m_buildingAI.UpdateGuide(properties);
				}
			}
		}
	}

	/// <summary>
	/// Runs CheckUnlocking on every loaded building prefab at once and ignores the results.
	/// </summary>
	public void CheckAllMilestones()
	{
		int count = PrefabCollection<BuildingInfo>.PrefabCount();
		for (int i = 0; i < count; i++)
		{
			var building = PrefabCollection<BuildingInfo>.GetPrefab((uint)i);
			if ((object)building != null)
			{
				building.m_buildingAI.CheckUnlocking();
			}
		}
	}

	/// <summary>
	/// After the base work, resets the written status of every prefab's unlock milestone, where a
	/// milestone exists.
	/// </summary>
	public override void EarlyUpdateData()
	{
		base.EarlyUpdateData();
		int count = PrefabCollection<BuildingInfo>.PrefabCount();
		for (int i = 0; i < count; i++)
		{
			var building = PrefabCollection<BuildingInfo>.GetPrefab((uint)i);
			if ((object)building != null)
			{
				var milestone = building.m_UnlockMilestone;
				if ((object)milestone != null)
				{
					milestone.ResetWrittenStatus();
				}
			}
		}
	}

	/// <summary>
	/// Notifies buildings near a changed area, using the union of the height and surface areas.
	/// Grid bounds are widened by 72 units; for example, minX 0 gives (0-72)/64+135 = 133.875,
	/// which is cell 133.
	/// </summary>
	public override void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		float minX = Mathf.Min(heightArea.m_min.x, surfaceArea.m_min.x);
		float minZ = Mathf.Min(heightArea.m_min.z, surfaceArea.m_min.z);
		float maxX = Mathf.Max(heightArea.m_max.x, surfaceArea.m_max.x);
		float maxZ = Mathf.Max(heightArea.m_max.z, surfaceArea.m_max.z);
		int startX = Mathf.Max((int)((minX - 72f) / 64f + 135f), 0);
		int startZ = Mathf.Max((int)((minZ - 72f) / 64f + 135f), 0);
		int endX = Mathf.Min((int)((maxX + 72f) / 64f + 135f), 269);
		int endZ = Mathf.Min((int)((maxZ + 72f) / 64f + 135f), 269);
		for (int i = startZ; i <= endZ; i++)
		{
			for (int j = startX; j <= endX; j++)
			{
				ushort buildingID = m_buildingGrid[i * 270 + j];
				int count = 0;
				while (buildingID != 0)
				{
					Vector3 position = m_buildings.m_buffer[(int)buildingID].m_position;
					int width = m_buildings.m_buffer[(int)buildingID].Width;
					int length = m_buildings.m_buffer[(int)buildingID].Length;
					// The margin scales with footprint size, capped at 72; a 4×4 building gets
					// (4+4)*4 = 32.
					float margin = Mathf.Min(72f, (float)((width + length) * 4));
					// distance is negative only when the building position lies strictly inside
					// the area grown by the margin on all four sides. For example, with minX 100,
					// maxX 200, x 90 and margin 32, the x terms are -22 and -142, so the building
					// qualifies if z is also inside.
					float distance = Mathf.Max(Mathf.Max(minX - margin - position.x, minZ - margin - position.z), Mathf.Max(position.x - maxX - margin, position.z - maxZ - margin));
					if (distance < 0f)
					{
						m_buildings.m_buffer[(int)buildingID].TerrainUpdated(buildingID, minX, minZ, maxX, maxZ);
					}
					buildingID = m_buildings.m_buffer[(int)buildingID].m_nextGridBuilding;
					if (++count >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Does nothing until simulation data has finished loading. It then uses only the height area
	/// and the same grid and margin test as TerrainUpdated to call AfterTerrainUpdated on nearby
	/// buildings.
	/// </summary>
	public override void AfterTerrainUpdate(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		if (!Singleton<LoadingManager>.instance.m_simulationDataLoaded)
		{
			return;
		}
		float minX = heightArea.m_min.x;
		float minZ = heightArea.m_min.z;
		float maxX = heightArea.m_max.x;
		float maxZ = heightArea.m_max.z;
		int startX = Mathf.Max((int)((minX - 72f) / 64f + 135f), 0);
		int startZ = Mathf.Max((int)((minZ - 72f) / 64f + 135f), 0);
		int endX = Mathf.Min((int)((maxX + 72f) / 64f + 135f), 269);
		int endZ = Mathf.Min((int)((maxZ + 72f) / 64f + 135f), 269);
		for (int i = startZ; i <= endZ; i++)
		{
			for (int j = startX; j <= endX; j++)
			{
				ushort buildingID = m_buildingGrid[i * 270 + j];
				int count = 0;
				while (buildingID != 0)
				{
					Vector3 position = m_buildings.m_buffer[(int)buildingID].m_position;
					int width = m_buildings.m_buffer[(int)buildingID].Width;
					int length = m_buildings.m_buffer[(int)buildingID].Length;
					float margin = Mathf.Min(72f, (float)((width + length) * 4));
					float distance = Mathf.Max(Mathf.Max(minX - margin - position.x, minZ - margin - position.z), Mathf.Max(position.x - maxX - margin, position.z - maxZ - margin));
					if (distance < 0f)
					{
						m_buildings.m_buffer[(int)buildingID].AfterTerrainUpdated(buildingID, minX, minZ, maxX, maxZ);
					}
					buildingID = m_buildings.m_buffer[(int)buildingID].m_nextGridBuilding;
					if (++count >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Marks buildings near the changed rectangle with ZonesUpdated, using the same grid range and
	/// margin test as TerrainUpdated; the flag is acted on elsewhere.
	/// </summary>
	public void ZonesUpdated(float minX, float minZ, float maxX, float maxZ)
	{
		int startX = Mathf.Max((int)((minX - 72f) / 64f + 135f), 0);
		int startZ = Mathf.Max((int)((minZ - 72f) / 64f + 135f), 0);
		int endX = Mathf.Min((int)((maxX + 72f) / 64f + 135f), 269);
		int endZ = Mathf.Min((int)((maxZ + 72f) / 64f + 135f), 269);
		for (int i = startZ; i <= endZ; i++)
		{
			for (int j = startX; j <= endX; j++)
			{
				ushort buildingID = m_buildingGrid[i * 270 + j];
				int count = 0;
				while (buildingID != 0)
				{
					Vector3 position = m_buildings.m_buffer[(int)buildingID].m_position;
					int width = m_buildings.m_buffer[(int)buildingID].Width;
					int length = m_buildings.m_buffer[(int)buildingID].Length;
					float margin = Mathf.Min(72f, (float)((width + length) * 4));
					float distance = Mathf.Max(Mathf.Max(minX - margin - position.x, minZ - margin - position.z), Mathf.Max(position.x - maxX - margin, position.z - maxZ - margin));
					if (distance < 0f)
					{
						m_buildings.m_buffer[(int)buildingID].m_flags |= Building.Flags.ZonesUpdated;
					}
					buildingID = m_buildings.m_buffer[(int)buildingID].m_nextGridBuilding;
					if (++count >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Clears every area entry, then passes all prefabs with their own indices to
	/// ApplyRefreshBuildings with style 0. Null prefabs are passed along as they are.
	/// </summary>
	private void RefreshAreaBuildings()
	{
		for (int i = 0; i < m_areaBuildings.Length; i++)
		{
			m_areaBuildings[i] = null;
		}
		int count = PrefabCollection<BuildingInfo>.PrefabCount();
		BuildingInfo[] infos = new BuildingInfo[count];
		ushort[] indices = new ushort[count];
		for (ushort index = 0; index < count; index++)
		{
			infos[(int)index] = PrefabCollection<BuildingInfo>.GetPrefab(index);
			indices[(int)index] = index;
		}
		ApplyRefreshBuildings(infos, indices, 0);
	}

	/// <summary>
	/// Rebuilds each district style's table from that style's building list. Styles are numbered
	/// from 1, so style s maps back to m_styleBuildings[s-1].
	/// </summary>
	private void RefreshStyleBuildings()
	{
		for (ushort styleIndex = 0; styleIndex < m_styleBuildings.Length; styleIndex = (ushort)(styleIndex + 1))
		{
			m_styleBuildings[(int)styleIndex].Clear();
			DistrictStyle districtStyle = Singleton<DistrictManager>.instance.m_Styles[(int)styleIndex];
			BuildingInfo[] buildingInfos = districtStyle.GetBuildingInfos();
			ushort[] buildingIndices = districtStyle.GetBuildingIndices(buildingInfos);
			ApplyRefreshBuildingsStyles(buildingInfos, buildingIndices, styleIndex + 1);
		}
	}

	/// <summary>
	/// Groups a style's usable buildings into lists keyed by area index. It then merges lists so
	/// that each key also holds the entries of the key two below it, and finally marks the tables
	/// as refreshed.
	/// </summary>
	private void ApplyRefreshBuildingsStyles(BuildingInfo[] infos, ushort[] indices, int style)
	{
		Dictionary<int, FastList<ushort>> areaBuildings = m_styleBuildings[style - 1];
		for (int i = 0; i < infos.Length; i++)
		{
			BuildingInfo buildingInfo = infos[i];
			// Keeps only non-null, automatically placed buildings with a service. Buildings
			// flagged not to spawn normally are skipped only when style is 0 or less, so every
			// style table keeps them.
			if ((object)buildingInfo == null || buildingInfo.m_class.m_service == ItemClass.Service.None || buildingInfo.m_placementStyle != ItemClass.Placement.Automatic || (buildingInfo.m_dontSpawnNormally && style <= 0))
			{
				continue;
			}
			int privateServiceIndex = ItemClass.GetPrivateServiceIndex(buildingInfo.m_class.m_service);
			if (privateServiceIndex == -1)
			{
				continue;
			}
			// Widths and lengths outside 1..4 are logged and skipped. The log call is dispatched
			// through the thread dispatcher rather than run here.
			if (buildingInfo.m_cellWidth < 1 || buildingInfo.m_cellWidth > 4)
			{
				ThreadHelper.dispatcher.Dispatch(new Action(delegate
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid width (" + buildingInfo.gameObject.name + "): " + buildingInfo.m_cellWidth, buildingInfo.gameObject);
				}));
				continue;
			}
			if (buildingInfo.m_cellLength < 1 || buildingInfo.m_cellLength > 4)
			{
				ThreadHelper.dispatcher.Dispatch(new Action(delegate
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid length (" + buildingInfo.gameObject.name + "): " + buildingInfo.m_cellLength, buildingInfo.gameObject);
				}));
				continue;
			}
			int areaIndex = GetAreaIndex(buildingInfo.m_class.m_service, buildingInfo.m_class.m_subService, buildingInfo.m_class.m_level, buildingInfo.m_cellWidth, buildingInfo.m_cellLength, buildingInfo.m_zoningMode);
			if (!areaBuildings.ContainsKey(areaIndex))
			{
				areaBuildings[areaIndex] = new FastList<ushort>();
			}
			areaBuildings[areaIndex].Add(indices[i]);
		}
		// For every key whose last component m is 1..3, entries from the key for m-1 (index - 2)
		// are appended. Because m ascends, lists accumulate: m=3 ends up holding m=0..3. For
		// example, j=k=l=0 and m=1 gives index 2 from key 0. Keys are always even here.
		int serviceCount = 24;
		for (int j = 0; j < serviceCount; j++)
		{
			for (int k = 0; k < 5; k++)
			{
				for (int l = 0; l < 4; l++)
				{
					for (int m = 1; m < 4; m++)
					{
						int index = j;
						index = index * 5 + k;
						index = index * 4 + l;
						index = index * 4 + m;
						index *= 2;
						if (!areaBuildings.ContainsKey(index - 2))
						{
							continue;
						}
						if (!areaBuildings.ContainsKey(index))
						{
							// An absent target key receives the same list instance as its source,
							// not a copy.
							areaBuildings[index] = areaBuildings[index - 2];
							continue;
						}
						FastList<ushort> target = areaBuildings[index];
						FastList<ushort> source = areaBuildings[index - 2];
						for (int n = 0; n < source.m_size; n++)
						{
							target.Add(source.m_buffer[n]);
						}
					}
				}
			}
		}
		// Set last, once every style list has been built and merged.
		m_buildingsRefreshed = true;
	}
}
