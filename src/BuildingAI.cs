/*
 * Each building prefab gets one of these objects, tied to its BuildingInfo through m_info, and the
 * building manager asks it about costs, colours, status text, placement, overlays, rendering and
 * sound for any building of that prefab. Nearly every answer is a neutral default built from
 * m_info, and subclasses override the hooks they need. Cost queries all pass through the protected
 * GetConstructionCost overload, which tells whether the path cost is added. Simulation goes
 * through the outer SimulationStep, which loads the last frame record, hands it to the inner
 * overload and stores it back. Every mesh and prop draw refills the one material block the
 * BuildingManager shares.
 */
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Base behaviour of every building: lifecycle hooks called by the building manager, costs,
// placement checks, colours, rendering and the per-step simulation entry. A plain building does
// nothing on its own; the subclasses add services, workers, consumption and so on.
public class BuildingAI : PrefabAI
{
	/// <summary>
	/// Most members read this without a null check, so it has to be set before any of them are
	/// called.
	/// </summary>
	[NonSerialized]
	public BuildingInfo m_info;

	public virtual void InitializePrefab()
	{
	}

	public virtual void DestroyPrefab()
	{
	}

	public override bool WorksAsBuilding()
	{
		return true;
	}

	public virtual Color GetColor(ushort buildingID, ref Building data, InfoManager.InfoMode infoMode)
	{
		// Any info view at all gives the neutral colour; the prefab's own colours show only in the
		// normal view.
		if (infoMode != InfoManager.InfoMode.None)
		{
			return Singleton<InfoManager>.instance.m_properties.m_neutralColor;
		}
		if (!m_info.m_useColorVariations)
		{
			return m_info.m_color0;
		}
		// The building's own seed picks one of the four colour variations, so it keeps its colour.
		Randomizer randomizer = new Randomizer((int)buildingID);
		// Randomizer.Int32(4u) gives 0 to 3, so the default branch is the fourth variation,
		// m_color3.
		switch (randomizer.Int32(4u))
		{
		case 0:
			return m_info.m_color0;
		case 1:
			return m_info.m_color1;
		case 2:
			return m_info.m_color2;
		default:
			return m_info.m_color3;
		}
	}

	/// <summary>
	/// The base shows no info view while placing; a subclass overrides this to switch one on.
	/// </summary>
	public virtual void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
	{
		mode = InfoManager.InfoMode.None;
		subMode = InfoManager.SubInfoMode.Default;
	}

	public override string GetLocalizedTooltip()
	{
		int maintenance = GetMaintenanceCost();
		// The upkeep flag is sent as the text of a bool, so a building whose maintenance is 0
		// sends "False".
		return TooltipHelper.Format(LocaleFormatter.Cost, LocaleFormatter.FormatCost(GetConstructionCost(), false), LocaleFormatter.Upkeep, LocaleFormatter.FormatUpkeep(maintenance, false), LocaleFormatter.IsUpkeepVisible, (maintenance != 0).ToString());
	}

	public virtual string GetLocalizedStatus(ushort buildingID, ref Building data)
	{
		// The checks run in order and the first match wins, so a collapsed building reads as
		// collapsed even when it is also unfinished or inactive.
		if ((data.m_flags & Building.Flags.Collapsed) != Building.Flags.None)
		{
			return ColossalFramework.Globalization.Locale.Get("BUILDING_STATUS_COLLAPSED");
		}
		if ((data.m_flags & Building.Flags.Completed) == Building.Flags.None)
		{
			return ColossalFramework.Globalization.Locale.Get("BUILDING_STATUS_UNDER_CONSTRUCTION");
		}
		if ((data.m_flags & Building.Flags.Active) == Building.Flags.None)
		{
			return ColossalFramework.Globalization.Locale.Get("BUILDING_STATUS_NOT_OPERATING");
		}
		return ColossalFramework.Globalization.Locale.Get("BUILDING_STATUS_DEFAULT");
	}

	public virtual string GetLocalizedStats(ushort buildingID, ref Building data)
	{
		return string.Empty;
	}

	public virtual string GetDebugString(ushort buildingID, ref Building data)
	{
		return StringUtils.SafeFormat("{0} #{1}\nFlags: {2}\nProblems: {3}", m_info.name, buildingID, data.m_flags, data.m_problems);
	}

	public virtual void CreateBuilding(ushort buildingID, ref Building data)
	{
	}

	public virtual void BuildingLoaded(ushort buildingID, ref Building data, uint version)
	{
	}

	public virtual void ReleaseBuilding(ushort buildingID, ref Building data)
	{
	}

	public virtual void BeginRelocating(ushort buildingID, ref Building data)
	{
	}

	public virtual void EndRelocating(ushort buildingID, ref Building data)
	{
	}

	public virtual void BuildingDeactivated(ushort buildingID, ref Building data)
	{
	}

	public virtual void ParkAreaChanged(ushort buildingID, ref Building data, byte oldPark, byte newPark)
	{
	}

	public virtual bool CanBeRelocated(ushort buildingID, ref Building data)
	{
		// Either flag alone is enough to block relocation.
		return (data.m_flags & (Building.Flags.Collapsed | Building.Flags.Untouchable)) == Building.Flags.None;
	}

	public virtual bool CanBeBuilt()
	{
		return true;
	}

	public virtual bool IsWonder()
	{
		return false;
	}

	public virtual bool SupportEvents(EventManager.EventType types, EventManager.EventGroup groups)
	{
		return false;
	}

	public virtual BuildingInfo GetUpgradeInfo(ushort buildingID, ref Building data)
	{
		return null;
	}

	// Runs every simulation step for the building; the frame data is the per-frame record that
	// the manager keeps four of (m_frame0..3).
	public virtual void SimulationStep(ushort buildingID, ref Building data)
	{
		// The inner overload works on this frame record, and the outer method then stores it under
		// the current frame index, so that the next step's GetLastFrameData can read it.
		Building.Frame frameData = data.GetLastFrameData();
		SimulationStep(buildingID, ref data, ref frameData);
		data.SetFrameData(Singleton<SimulationManager>.instance.m_currentFrameIndex, frameData);
	}

	/// <summary>
	/// Per-step work goes here in subclasses; the base leaves the frame record unchanged.
	/// </summary>
	public virtual void SimulationStep(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
	{
	}

	public virtual bool CollapseBuilding(ushort buildingID, ref Building data, InstanceManager.Group group, bool testOnly, bool demolish, int burnAmount)
	{
		// The base returns false for every input, testOnly included, and changes nothing.
		return false;
	}

	public virtual bool BurnBuilding(ushort buildingID, ref Building data, InstanceManager.Group group, bool testOnly)
	{
		return false;
	}

	public virtual bool GetFireParameters(ushort buildingID, ref Building buildingData, out int fireHazard, out int fireSize, out int fireTolerance)
	{
		fireHazard = 0;
		fireSize = 0;
		fireTolerance = 0;
		return false;
	}

	// The collapsed look used when the building falls: the first loaded collapse prefab whose
	// footprint is close to this one.
	public virtual BuildingInfo FindCollapsedInfo(out int rotations)
	{
		// With no matching prefab loaded, this returns null and rotations stays 0.
		rotations = 0;
		BuildingInfo best = null;
		int bestDiff = int.MaxValue;
		int count = PrefabCollection<BuildingInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			BuildingInfo info = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
			// Only Disaster prefabs of Level5 count as collapse candidates.
			if ((object)info == null || info.m_class == null || info.m_class.m_service != ItemClass.Service.Disaster || info.m_class.m_level != ItemClass.Level.Level5)
			{
				continue;
			}
			// Cell differences are compared twice: as placed, and with the candidate turned so
			// width and length swap. Example: this building is 2 by 4 and the candidate is 4 by 2,
			// so diff = 2 + 2 = 4 and diffRotated = 0 + 0 = 0; the candidate wins with rotations
			// 2.
			int diff = Mathf.Abs(info.m_cellWidth - m_info.m_cellWidth) + Mathf.Abs(info.m_cellLength - m_info.m_cellLength);
			int diffRotated = Mathf.Abs(info.m_cellLength - m_info.m_cellWidth) + Mathf.Abs(info.m_cellWidth - m_info.m_cellLength);
			// Both tests are strict, so on a tie the earlier prefab stays. When a candidate's two
			// figures are equal, rotations 1 is kept.
			if (diff < bestDiff)
			{
				best = info;
				bestDiff = diff;
				rotations = 1;
			}
			if (diffRotated < bestDiff)
			{
				best = info;
				bestDiff = diffRotated;
				rotations = 2;
			}
		}
		return best;
	}

	/// <summary>
	/// Example: a base cost of 1000 with includePaths true and paths costing 250 comes to 1250.
	/// </summary>
	public virtual int GetConstructionCost()
	{
		int baseCost;
		bool includePaths;
		GetConstructionCost(false, out baseCost, out includePaths);
		if (includePaths)
		{
			baseCost += GetPathConstructionCost();
		}
		return baseCost;
	}

	/// <summary>
	/// The base cost is 0, and paths are charged only on first placement, so in the base a
	/// relocation costs nothing.
	/// </summary>
	protected virtual void GetConstructionCost(bool relocating, out int baseCost, out bool includePaths)
	{
		baseCost = 0;
		includePaths = !relocating;
	}

	public virtual int GetRelocationCost()
	{
		int baseCost;
		bool includePaths;
		// The relocating flag is the only difference from GetConstructionCost, so each subclass
		// decides its move price in the shared overload.
		GetConstructionCost(true, out baseCost, out includePaths);
		if (includePaths)
		{
			baseCost += GetPathConstructionCost();
		}
		return baseCost;
	}

	// The cost of the nets the building carries inside it, segment by segment.
	protected int GetPathConstructionCost()
	{
		int cost = 0;
		if (m_info.m_paths == null)
		{
			// A prefab without paths adds nothing.
			return 0;
		}
		for (int i = 0; i < m_info.m_paths.Length; i++)
		{
			BuildingInfo.PathInfo path = m_info.m_paths[i];
			if ((object)path.m_finalNetInfo == null || path.m_nodes == null)
			{
				continue;
			}
			// Each pair of neighbouring nodes is charged as one segment, so a path with 4 nodes
			// pays for 3 segments and a path with one node pays nothing. The nodes' own y values
			// serve as the segment elevations.
			for (int n = 1; n < path.m_nodes.Length; n++)
			{
				Vector3 a = path.m_nodes[n - 1];
				Vector3 b = path.m_nodes[n];
				cost += path.m_finalNetInfo.m_netAI.GetConstructionCost(a, b, a.y, b.y);
			}
		}
		return cost;
	}

	public virtual int GetMaintenanceCost()
	{
		return 0;
	}

	public virtual int GetRefundAmount(ushort buildingID, ref Building data)
	{
		// A building bulldozed right after placement gives back what it cost.
		if ((data.m_flags & Building.Flags.Completed) == Building.Flags.None || Singleton<SimulationManager>.instance.m_currentBuildIndex - data.m_buildIndex < 16)
		{
			return GetConstructionCost();
		}
		return 0;
	}

	public virtual int GetResourceRate(ushort buildingID, ref Building data, EconomyManager.Resource resource)
	{
		// Maintenance is the only resource the base reports.
		if (resource == EconomyManager.Resource.Maintenance)
		{
			return GetMaintenanceCost();
		}
		return 0;
	}

	public virtual int GetElectricityConsumption()
	{
		return 0;
	}

	public virtual int GetWaterConsumption()
	{
		return 0;
	}

	public virtual void GetElectricityProduction(out int min, out int max)
	{
		min = 0;
		max = 0;
	}

	public virtual int GetElectricityRate(ushort buildingID, ref Building data)
	{
		return 0;
	}

	// Radius around the building that counts as connected to the power grid.
	public virtual float ElectricityGridRadius()
	{
		return 0f;
	}

	public virtual void GetPollutionAccumulation(out int ground, out int noise)
	{
		ground = 0;
		noise = 0;
	}

	public virtual void GetImmaterialResourceRadius(ushort buildingID, ref Building data, out ImmaterialResourceManager.Resource resource1, out float radius1, out ImmaterialResourceManager.Resource resource2, out float radius2)
	{
		resource1 = ImmaterialResourceManager.Resource.None;
		radius1 = 0f;
		resource2 = ImmaterialResourceManager.Resource.None;
		radius2 = 0f;
	}

	public virtual float GetCurrentRange(ushort buildingID, ref Building data)
	{
		ImmaterialResourceManager.Resource resource1;
		float radius1;
		ImmaterialResourceManager.Resource resource2;
		float radius2;
		GetImmaterialResourceRadius(buildingID, ref data, out resource1, out radius1, out resource2, out radius2);
		// With the base radii both 0, the range is 0. Otherwise it is whichever of the two radii
		// is larger.
		return Mathf.Max(radius1, radius2);
	}

	public virtual void ManualResourceChange(ushort buildingID, ref Building buildingData, ImmaterialResourceManager.Resource resource, int delta)
	{
	}

	public virtual void SetProductionRate(ushort buildingID, ref Building data, byte rate)
	{
	}

	public virtual void SetEmptying(ushort buildingID, ref Building data, bool emptying)
	{
	}

	public virtual void StartTransfer(ushort buildingID, ref Building data, TransferManager.TransferReason material, TransferManager.TransferOffer offer)
	{
	}

	public virtual void ModifyMaterialBuffer(ushort buildingID, ref Building data, TransferManager.TransferReason material, ref int amountDelta)
	{
		// Zeroing the delta tells the caller that nothing was moved into or out of the buffer.
		amountDelta = 0;
	}

	public virtual void GetMaterialAmount(ushort buildingID, ref Building data, TransferManager.TransferReason material, out int amount, out int max)
	{
		amount = 0;
		max = 0;
	}

	public virtual int GetGarbageAmount(ushort buildingID, ref Building data)
	{
		// The raw garbage buffer is the base answer; subclasses may report it another way.
		return data.m_garbageBuffer;
	}

	public virtual void EnterBuildingSegment(ushort buildingID, ref Building data, ushort segmentID, byte offset, InstanceID itemID)
	{
	}

	// Where a citizen appears when leaving the building: at the front door, heading to the
	// sidewalk.
	public virtual void CalculateSpawnPosition(ushort buildingID, ref Building data, ref Randomizer randomizer, CitizenInfo info, out Vector3 position, out Vector3 target)
	{
		// The draw runs from 0 to 999, so the factor runs from -0.5 to 0.499, and it is scaled by
		// the width (at least 1) times 4. Example: width 3 gives an offset between -6 and about 6.
		float offset = (randomizer.Int32(1000u) - 500) * 0.001f * Mathf.Max(1, data.Width) * 4f;
		// The start sits 1 unit inside z = Length * 4, and the target 2 units beyond it, so the
		// citizen walks outward.
		position = data.CalculatePosition(new Vector3(offset, 0f, data.Length * 4f - 1f));
		target = data.CalculatePosition(new Vector3(offset, 0f, data.Length * 4f + 2f));
	}

	public virtual void CalculateUnspawnPosition(ushort buildingID, ref Building data, ref Randomizer randomizer, CitizenInfo info, ushort ignoreInstance, out Vector3 position, out Vector3 target, out Vector2 direction, out CitizenInstance.Flags specialFlags)
	{
		float offset = (randomizer.Int32(1000u) - 500) * 0.001f * Mathf.Max(1, data.Width) * 4f;
		// This is the reverse of the spawn case: the citizen starts outside and heads 1 unit
		// inside.
		position = data.CalculatePosition(new Vector3(offset, 0f, data.Length * 4f + 2f));
		target = data.CalculatePosition(new Vector3(offset, 0f, data.Length * 4f - 1f));
		direction = VectorUtils.XZ(target - position);
		// A near-zero vector is left as it is rather than normalized, which keeps its length from
		// being divided by almost nothing.
		if (direction.sqrMagnitude > 0.0001f)
		{
			direction.Normalize();
		}
		specialFlags = CitizenInstance.Flags.HangAround;
	}

	/// <summary>
	/// The milestone is checked first so that Unlocked reads its state after that check.
	/// </summary>
	public virtual bool CheckUnlocking()
	{
		MilestoneInfo milestone = m_info.m_UnlockMilestone;
		if ((object)milestone != null)
		{
			Singleton<UnlockManager>.instance.CheckMilestone(milestone, false, false);
		}
		return Singleton<UnlockManager>.instance.Unlocked(milestone);
	}

	public virtual MilestoneInfo GetUnlockMilestone()
	{
		return m_info.m_UnlockMilestone;
	}

	public virtual void UpdateGuide(GuideController guideController)
	{
	}

	public virtual void PlacementSucceeded()
	{
	}

	public virtual bool RequireRoadAccess()
	{
		return false;
	}

	public virtual void CheckRoadAccess(ushort buildingID, ref Building data)
	{
		// A building that needs no road always counts as having access, so its flag and problem
		// are cleared here. The road search starts from the sidewalk point at (0, 4).
		bool accessible = !RequireRoadAccess() || FindRoadAccess(buildingID, ref data, data.CalculateSidewalkPosition(0f, 4f));
		Notification.Problem problems = data.m_problems;
		if (accessible)
		{
			data.m_flags &= ~Building.Flags.RoadAccessFailed;
			data.m_problems = Notification.RemoveProblems(data.m_problems, Notification.Problem.RoadNotConnected);
		}
		else
		{
			data.m_flags |= Building.Flags.RoadAccessFailed;
			data.m_problems = Notification.AddProblems(data.m_problems, Notification.Problem.RoadNotConnected);
		}
		// The manager is told only when the problem set really changed, and it gets both the old
		// and the new set.
		if (data.m_problems != problems)
		{
			Singleton<BuildingManager>.instance.UpdateNotifications(buildingID, problems, data.m_problems);
		}
	}

	// A road with pedestrian lanes within reach of the given sidewalk point.
	protected virtual bool FindRoadAccess(ushort buildingID, ref Building data, Vector3 position)
	{
		// Bounds takes its full size, so the box reaches 20 units each way from the point.
		Bounds bounds = new Bounds(position, new Vector3(40f, 40f, 40f));
		// The segment grid is 270 by 270 cells of 64 units with its centre at cell 135, and the
		// extra 64 adds one cell of margin on each side. Example: x = 0 gives min.x = -20 and cell
		// (int)133.69 = 133, and max.x = 20 gives (int)136.31 = 136. Clamping keeps the indices in
		// 0 to 269.
		int minX = Mathf.Max((int)((bounds.min.x - 64f) / 64f + 135f), 0);
		int minZ = Mathf.Max((int)((bounds.min.z - 64f) / 64f + 135f), 0);
		int maxX = Mathf.Min((int)((bounds.max.x + 64f) / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)((bounds.max.z + 64f) / 64f + 135f), 269);
		NetManager netManager = Singleton<NetManager>.instance;
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort segment = netManager.m_segmentGrid[z * 270 + x];
				int count = 0;
				// Each cell holds a linked list of segments, walked through m_nextGridSegment
				// until the id reaches 0.
				while (segment != 0)
				{
					NetInfo info = netManager.m_segments.m_buffer[segment].Info;
					// Only surface road or beautification nets with pedestrian lanes count.
					if ((object)info != null && info.m_hasPedestrianLanes && (info.m_class.m_service == ItemClass.Service.Road || info.m_class.m_service == ItemClass.Service.Beautification) && !info.m_netAI.IsUnderground())
					{
						Vector3 closest;
						Vector3 direction;
						netManager.m_segments.m_buffer[segment].GetClosestPositionAndDirection(position, out closest, out direction);
						// A squared distance under 64 means the nearest point of the segment is
						// within 8 units on the ground plane; height is ignored.
						if (VectorUtils.LengthSqrXZ(closest - position) < 64f)
						{
							return true;
						}
					}
					segment = netManager.m_segments.m_buffer[segment].m_nextGridSegment;
					// The walk stops after 36864 steps, so a list that loops ends with a logged
					// error instead of running forever.
					if (++count >= 36864)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return false;
	}

	public virtual bool ClearOccupiedZoning()
	{
		return false;
	}

	public virtual bool AllowOverlap(BuildingInfo other)
	{
		return false;
	}

	public virtual bool IgnoreBuildingCollision()
	{
		return false;
	}

	public virtual bool GetWaterStructureCollisionRange(out float min, out float max)
	{
		// The base has no water structure range and returns false.
		min = 0f;
		max = 0f;
		return false;
	}

	public virtual void GetElevationLimits(out int min, out int max)
	{
		min = 0;
		max = 0;
	}

	public virtual void GetWidthRange(out int minWidth, out int maxWidth)
	{
		// Asset editor sizes run from 1 to 16 cells in each direction.
		minWidth = 1;
		maxWidth = 16;
	}

	public virtual void GetLengthRange(out int minLength, out int maxLength)
	{
		minLength = 1;
		maxLength = 16;
	}

	// The decoration cells the asset editor lays around the building, and their LOD distance.
	public virtual void GetDecorationArea(out int width, out int length, out float offset)
	{
		width = m_info.m_cellWidth;
		length = m_info.m_cellLength;
		offset = 0f;
	}

	public virtual void GetDecorationDirections(out bool negX, out bool posX, out bool negZ, out bool posZ)
	{
		negX = false;
		posX = false;
		// By default, decoration goes only on the negative-Z side.
		negZ = true;
		posZ = false;
	}

	// How far the terrain under the building may rise or sink around the mesh position.
	public virtual void GetTerrainLimits(ushort buildingID, ref Building data, Vector3 meshPosition, out float min, out float max)
	{
		// Terrain may move up to m_maxHeightOffset either way from the mesh height.
		min = meshPosition.y - m_info.m_maxHeightOffset;
		max = meshPosition.y + m_info.m_maxHeightOffset;
		if ((data.m_flags & Building.Flags.FixedHeight) != Building.Flags.None)
		{
			// With FixedHeight, the top is pinned to the mesh height, so the terrain can only sink
			// below the building.
			max = meshPosition.y;
		}
	}

	// Placement check run on the simulation thread: the building must stand on land (or on the
	// shore when it wants water), inside the unlocked area.
	public virtual ToolBase.ToolErrors CheckBuildPosition(ushort relocateID, ref Vector3 position, ref float angle, float waterHeight, float elevation, ref Segment3 connectionSegment, out int productionRate, out int constructionCost)
	{
		// Errors pile up as flags, so one position can fail several checks at once.
		ToolBase.ToolErrors errors = ToolBase.ToolErrors.None;
		productionRate = 0;
		constructionCost = (relocateID != 0) ? GetRelocationCost() : GetConstructionCost();
		// Shoreline, OnWater and OnSurface prefabs skip the water test. For the others, water more
		// than 1 unit above the position fails. Example: y = 40 with water at 41.5 fails, and with
		// water at 40.8 it passes.
		if (m_info.m_placementMode != BuildingInfo.PlacementMode.Shoreline && m_info.m_placementMode != BuildingInfo.PlacementMode.OnWater && m_info.m_placementMode != BuildingInfo.PlacementMode.OnSurface && waterHeight > position.y + 1f)
		{
			errors |= ToolBase.ToolErrors.CannotBuildOnWater;
		}
		if (Singleton<GameAreaManager>.instance.PointOutOfArea(position))
		{
			errors |= ToolBase.ToolErrors.OutOfArea;
		}
		return errors;
	}

	/// <summary>
	/// The main-thread check finds no errors in the base and works out the cost the same way.
	/// </summary>
	public virtual ToolBase.ToolErrors CheckBuildPositionMainThread(ushort relocateID, ref Vector3 position, ref float angle, float waterHeight, float elevation, ref Segment3 connectionSegment, out int productionRate, out int constructionCost)
	{
		productionRate = 0;
		constructionCost = (relocateID != 0) ? GetRelocationCost() : GetConstructionCost();
		return ToolBase.ToolErrors.None;
	}

	public virtual void RenderBuildOverlay(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, float angle, Segment3 connectionSegment)
	{
		// The arrow is drawn only for buildings that need a road; the path lines are always drawn.
		if (RequireRoadAccess())
		{
			RenderRoadAccessArrow(cameraInfo, color, position, angle);
		}
		RenderPathOverlay(cameraInfo, color, position, angle);
	}

	public virtual void RenderNetOverlay(ushort buildingID, ref Building data, RenderManager.CameraInfo cameraInfo, NetInfo netInfo, Color color)
	{
	}

	// An arrow in front of the building pointing at the road it needs.
	protected void RenderRoadAccessArrow(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, float angle)
	{
		Vector3 forward = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
		// The right vector is the angle's direction turned a quarter turn on the ground plane, and
		// the arrow sits cellLength * 4 + 4 units along it.
		Vector3 right = new Vector3(forward.z, 0f, -forward.x);
		Vector3 front = position + right * (m_info.m_cellLength * 4f + 4f);
		Quad3 arrow = default(Quad3);
		arrow.a = front - forward * 2f;
		arrow.b = front + forward * 2f;
		// c and d are the same point, so the quad is drawn as a triangle with its tip 4 units
		// further out.
		arrow.c = front + right * 4f;
		arrow.d = front + right * 4f;
		ToolManager toolManager = Singleton<ToolManager>.instance;
		toolManager.m_drawCallData.m_overlayCalls++;
		// The height range of 100 either way keeps the overlay on sloped ground.
		Singleton<RenderManager>.instance.OverlayEffect.DrawQuad(cameraInfo, color, arrow, position.y - 100f, position.y + 100f, false, true);
	}

	// The building's own pedestrian paths, drawn as lines between their nodes.
	protected void RenderPathOverlay(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, float angle)
	{
		if (m_info.m_paths == null)
		{
			return;
		}
		// The angle is turned from radians to degrees, about the down axis, the same way props are
		// turned.
		Quaternion rotation = Quaternion.AngleAxis(angle * 57.29578f, Vector3.down);
		for (int i = 0; i < m_info.m_paths.Length; i++)
		{
			BuildingInfo.PathInfo path = m_info.m_paths[i];
			if ((object)path.m_finalNetInfo == null || path.m_nodes == null)
			{
				continue;
			}
			for (int n = 1; n < path.m_nodes.Length; n++)
			{
				Vector3 a = position + rotation * path.m_nodes[n - 1];
				Vector3 b = position + rotation * path.m_nodes[n];
				// The cross product with up gives a level vector across the segment, scaled to the
				// net's half width, so each quad is as wide as the net.
				Vector3 side = Vector3.Cross(b - a, Vector3.up).normalized * path.m_finalNetInfo.m_halfWidth;
				Quad3 quad = new Quad3(a - side, a + side, b + side, b - side);
				Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
				Singleton<RenderManager>.instance.OverlayEffect.DrawQuad(cameraInfo, color, quad, position.y - 100f, position.y + 100f, false, true);
			}
		}
	}

	public virtual bool CanUseGroupMesh(ushort buildingID, ref Building buildingData)
	{
		return true;
	}

	public virtual void SetRenderParameters(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, Vector3 position, Quaternion rotation, Vector4 buildingState, Vector4 objectIndex, Color color)
	{
		float activeState = ((data.m_flags & Building.Flags.Active) != Building.Flags.None) ? 1f : 0f;
		// The active state is passed as 1 or 0, and the colour is given twice.
		m_info.SetRenderParameters(buildingID, position, rotation, buildingState, objectIndex, activeState, -1000000, true, color, color);
	}

	public virtual void RenderMeshes(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, int layerMask, ref RenderManager.Instance instance)
	{
		// The prefab is marked as rendered even when it has no main mesh.
		m_info.m_rendered = true;
		if (m_info.m_mesh != null)
		{
			RenderMesh(cameraInfo, buildingID, ref data, m_info, ref instance);
		}
		if (m_info.m_subMeshes == null)
		{
			return;
		}
		for (int i = 0; i < m_info.m_subMeshes.Length; i++)
		{
			BuildingInfo.MeshInfo meshInfo = m_info.m_subMeshes[i];
			// A sub-mesh shows only while its required flags are set and its forbidden ones clear.
			if (((meshInfo.m_flagsRequired | meshInfo.m_flagsForbidden) & data.m_flags) != meshInfo.m_flagsRequired)
			{
				continue;
			}
			// Sub-meshes whose sub-info is not a BuildingInfoSub are skipped.
			BuildingInfoSub subInfo = meshInfo.m_subInfo as BuildingInfoSub;
			if ((object)subInfo == null)
			{
				continue;
			}
			subInfo.m_rendered = true;
			RenderMesh(cameraInfo, m_info, subInfo, meshInfo.m_matrix, ref instance);
		}
	}

	public virtual void RenderProps(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, int layerMask, ref RenderManager.Instance instance, bool renderFixed, bool renderNonfixed)
	{
		RenderProps(cameraInfo, buildingID, ref data, layerMask, ref instance, renderFixed, renderNonfixed, (data.m_flags & Building.Flags.Active) != Building.Flags.None);
	}

	// Draws the building's props and trees at their places on the building; the seed of each
	// prop decides whether it appears. Props are drawn lit only while the building is active.
	protected void RenderProps(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, int layerMask, ref RenderManager.Instance instance, bool renderFixed, bool renderNonfixed, bool isActive)
	{
		if (m_info.m_props == null)
		{
			return;
		}
		// Prop positions are local to the building, so they pass through the instance's position
		// and rotation.
		Matrix4x4 matrix = Matrix4x4.TRS(instance.m_position, instance.m_rotation, Vector3.one);
		for (int i = 0; i < m_info.m_props.Length; i++)
		{
			BuildingInfo.Prop prop = m_info.m_props[i];
			// Fixed-height props draw only when renderFixed is set, and the rest only when
			// renderNonfixed is set, so a caller can split them into two passes.
			if (!(prop.m_fixedHeight ? renderFixed : renderNonfixed))
			{
				continue;
			}
			// The seed joins the building id with the prop index in the low 6 bits, so one prop on
			// one building gets the same draws every frame. Example: a probability of 30 shows the
			// prop for draw values 0 to 29, 30 of the 100.
			Randomizer randomizer = new Randomizer((int)buildingID << 6 | prop.m_index);
			if (randomizer.Int32(100u) >= prop.m_probability)
			{
				continue;
			}
			Vector3 position = matrix.MultiplyPoint(prop.m_position);
			if ((object)prop.m_finalProp != null)
			{
				PropInfo propInfo = prop.m_finalProp;
				if (propInfo.m_mesh == null)
				{
					continue;
				}
				// The scale comes from the same randomizer after the probability draw, so changing
				// the order of draws changes each building's props.
				float scale = propInfo.m_minScale + randomizer.Int32(10000u) * (propInfo.m_maxScale - propInfo.m_minScale) * 0.0001f;
				Quaternion rotation = Quaternion.AngleAxis((data.m_angle + prop.m_radAngle) * 57.29578f, Vector3.down);
				BuildingManager manager = Singleton<BuildingManager>.instance;
				manager.m_materialBlock.Clear();
				// The third component carries the active state that turns the prop's lighting on
				// or off.
				manager.m_materialBlock.SetVector(manager.ID_BuildingState, new Vector4(0f, 1000f, isActive ? 1f : 0f, 0f));
				manager.m_drawCallData.m_defaultCalls++;
				Graphics.DrawMesh(propInfo.m_mesh, Matrix4x4.TRS(position, rotation, new Vector3(scale, scale, scale)), propInfo.m_material, propInfo.m_prefabDataLayer, null, 0, manager.m_materialBlock);
			}
			else if ((object)prop.m_finalTree != null)
			{
				// The tree variation, scale and brightness come from the same seeded sequence, in
				// that order.
				TreeInfo treeInfo = prop.m_finalTree.GetVariation(ref randomizer);
				float scale = treeInfo.m_minScale + randomizer.Int32(10000u) * (treeInfo.m_maxScale - treeInfo.m_minScale) * 0.0001f;
				float brightness = treeInfo.m_minBrightness + randomizer.Int32(10000u) * (treeInfo.m_maxBrightness - treeInfo.m_minBrightness) * 0.0001f;
				TreeInstance.RenderInstance(cameraInfo, treeInfo, position, scale, brightness, RenderManager.DefaultColorLocation);
			}
		}
	}

	public static void RenderMesh(RenderManager.CameraInfo cameraInfo, ushort buildingID, ref Building data, BuildingInfo info, ref RenderManager.Instance instance)
	{
		Matrix4x4 matrix = Matrix4x4.TRS(instance.m_position, instance.m_rotation, Vector3.one);
		// The main mesh uses the instance transform as it is.
		DrawMesh(cameraInfo, info, info, matrix, instance.m_position, ref instance);
	}

	public static void RenderMesh(RenderManager.CameraInfo cameraInfo, BuildingInfo info, BuildingInfoSub subInfo, Matrix4x4 matrix, ref RenderManager.Instance instance)
	{
		// The sub-mesh matrix is applied inside the instance transform, so it is a local offset.
		Matrix4x4 world = Matrix4x4.TRS(instance.m_position, instance.m_rotation, Vector3.one) * matrix;
		DrawMesh(cameraInfo, info, subInfo, world, instance.m_position, ref instance);
	}

	// Full mesh near the camera, LOD mesh beyond the prefab's LOD distance.
	private static void DrawMesh(RenderManager.CameraInfo cameraInfo, BuildingInfo info, BuildingInfoBase meshInfo, Matrix4x4 matrix, Vector3 position, ref RenderManager.Instance instance)
	{
		BuildingManager manager = Singleton<BuildingManager>.instance;
		// The material block is shared by every draw, so it is cleared and filled again for each
		// mesh.
		manager.m_materialBlock.Clear();
		manager.m_materialBlock.SetVector(manager.ID_BuildingState, instance.m_dataVector0);
		manager.m_materialBlock.SetVector(manager.ID_ObjectIndex, instance.m_dataVector3);
		manager.m_materialBlock.SetColor(manager.ID_Color, instance.m_dataColor0);
		// When the distance check passes, the full mesh is drawn; otherwise the LOD mesh is. If
		// the chosen mesh is missing, nothing is drawn.
		if (cameraInfo.CheckRenderDistance(position, meshInfo.m_minLodDistance))
		{
			if (meshInfo.m_mesh != null)
			{
				manager.m_drawCallData.m_defaultCalls++;
				Graphics.DrawMesh(meshInfo.m_mesh, matrix, meshInfo.m_material, info.m_prefabDataLayer, null, 0, manager.m_materialBlock);
			}
		}
		else if (meshInfo.m_lodMesh != null)
		{
			manager.m_drawCallData.m_lodCalls++;
			Graphics.DrawMesh(meshInfo.m_lodMesh, matrix, meshInfo.m_lodMaterial, info.m_prefabDataLayer, null, 0, manager.m_materialBlock);
		}
	}

	public virtual void PlayAudio(AudioManager.ListenerInfo listenerInfo, ushort buildingID, ref Building data)
	{
		// Inactive buildings make no sound; the pitch here is 1.
		if ((data.m_flags & Building.Flags.Active) != Building.Flags.None)
		{
			PlayAudio(listenerInfo, buildingID, ref data, 1f);
		}
	}

	// The building's loop sound: its own, else its sub-service's, else its service's.
	protected void PlayAudio(AudioManager.ListenerInfo listenerInfo, ushort buildingID, ref Building data, float pitch)
	{
		AudioInfo sound = m_info.m_customLoopSound;
		BuildingManager manager = Singleton<BuildingManager>.instance;
		// With no manager properties, the fallback is skipped and the building stays silent. The
		// sound arrays are indexed by the enum value.
		if ((object)sound == null && manager.m_properties != null)
		{
			if (m_info.m_class.m_subService != ItemClass.SubService.None)
			{
				sound = manager.m_properties.m_subServiceSounds[(int)m_info.m_class.m_subService];
			}
			else
			{
				sound = manager.m_properties.m_serviceSounds[(int)m_info.m_class.m_service];
			}
		}
		if ((object)sound != null)
		{
			// Example: a building 3 by 4 gives min(56, 100), so 106. The cap of 150 is reached
			// once width plus length is 13 or more.
			float volume = 50f + Mathf.Min((data.Width + data.Length) * 8, 100);
			PlayAudio(listenerInfo, buildingID, ref data, pitch, sound, volume);
		}
	}

	protected void PlayAudio(AudioManager.ListenerInfo listenerInfo, ushort buildingID, ref Building data, float pitch, AudioInfo sound, float volume)
	{
		InstanceID id = default(InstanceID);
		id.Building = buildingID;
		Vector3 position = data.m_position;
		// The sound is placed at half the prefab's height above the building's position.
		position.y += m_info.m_size.y * 0.5f;
		// The volume figure doubles as the hearing range, so bigger buildings are heard further.
		Singleton<AudioManager>.instance.EffectGroup.AddPlayer(listenerInfo, (int)id.RawData, sound, position, Vector3.zero, volume, 1f, pitch);
	}
}
