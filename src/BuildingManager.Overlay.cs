/*
 * Queues prefab reference checks and render-data setup as loading actions, and draws the info-view
 * highlight overlay for service buildings. The overlay pass maps the current info mode and
 * sub-mode to a service, an optional required or excluded sub-service, and a bitmask of allowed
 * levels. It then walks that service's building list. For each building that passes the filters,
 * it computes a footprint box widened by any chained sub-buildings, takes the highlight colour
 * from the building's AI, and draws a square or circular highlight mesh. Nothing is drawn while no
 * info mode is active or while the main highlight mesh or material is missing.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Packaging;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

public partial class BuildingManager : SimulationManagerBase<BuildingManager, BuildingProperties>, ISimulationManager, IRenderableManager, IAudibleManager, ITerrainManager
{
	/// <summary>
	/// Runs the base checks first, then puts the per-prefab checks on the loading manager's queue
	/// instead of running them here.
	/// </summary>
	public override void CheckReferences()
	{
		base.CheckReferences();
		Singleton<LoadingManager>.instance.QueueLoadingAction(CheckReferencesImpl());
	}

	/// <summary>
	/// Checks every loaded building prefab in one pass, between profiler begin and end markers. A
	/// PrefabException from one prefab is logged, and its name and message are added to the loading
	/// manager's broken-asset text. The loop then goes on with the remaining prefabs.
	/// </summary>
	private IEnumerator CheckReferencesImpl()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("BuildingManager.CheckReferences");
		int loadedCount = PrefabCollection<BuildingInfo>.LoadedCount();
		for (int i = 0; i < loadedCount; i++)
		{
			BuildingInfo loaded = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
			// Loaded slots can be null; those are skipped.
			if (!((object)loaded == null))
			{
				try
				{
					loaded.CheckReferences();
				}
				catch (PrefabException ex)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, ex.m_prefabInfo.gameObject.name + ": " + ex.Message + "\n" + ex.StackTrace, ex.m_prefabInfo.gameObject);
					LoadingManager instance = Singleton<LoadingManager>.instance;
					instance.m_brokenAssets = instance.m_brokenAssets + "\n" + ex.m_prefabInfo.gameObject.name + ": " + ex.Message;
				}
			}
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		// The whole loop runs before the first yield, so this action finishes in a single step.
		yield return 0;
	}

	/// <summary>
	/// Picks the filter for the active info view, then draws one highlight per matching building at
	/// that building's mesh position and rotation.
	/// </summary>
	protected override void BeginOverlayImpl(RenderManager.CameraInfo cameraInfo)
	{
		InfoManager.InfoMode currentMode = Singleton<InfoManager>.instance.CurrentMode;
		if (currentMode == InfoManager.InfoMode.None || m_highlightMesh == null || m_highlightMaterial == null)
		{
			return;
		}
		InfoManager.SubInfoMode currentSubMode = Singleton<InfoManager>.instance.CurrentSubMode;
		ItemClass.Service service = ItemClass.Service.None;
		ItemClass.SubService subService = ItemClass.SubService.None;
		ItemClass.SubService excludedSubService = ItemClass.SubService.None;
		// A levelMask of zero allows any level; otherwise bit n allows buildings whose level value
		// is n.
		int levelMask = 0;
		// When true, the sub-service must equal subService even while that is None, so only
		// buildings without a sub-service pass.
		bool matchSubService = false;
		switch (currentMode)
		{
		case InfoManager.InfoMode.CrimeRate:
			service = ItemClass.Service.PoliceDepartment;
			subService = ItemClass.SubService.None;
			levelMask = 0;
			break;
		case InfoManager.InfoMode.Education:
			service = ItemClass.Service.Education;
			subService = ItemClass.SubService.None;
			switch (currentSubMode)
			{
			case InfoManager.SubInfoMode.Default:
				// 17 sets bits 0 and 4, 18 sets bits 1 and 4, and 20 sets bits 2 and 4, so each
				// sub-mode allows two level values.
				levelMask = 17;
				break;
			case InfoManager.SubInfoMode.WaterPower:
				levelMask = 18;
				break;
			case InfoManager.SubInfoMode.WindPower:
				levelMask = 20;
				break;
			}
			break;
		case InfoManager.InfoMode.Electricity:
			service = ItemClass.Service.Electricity;
			subService = ItemClass.SubService.None;
			levelMask = 0;
			break;
		case InfoManager.InfoMode.FireSafety:
			service = ItemClass.Service.FireDepartment;
			subService = ItemClass.SubService.None;
			levelMask = 1;
			break;
		case InfoManager.InfoMode.Garbage:
			service = ItemClass.Service.Garbage;
			subService = ItemClass.SubService.None;
			levelMask = 3;
			break;
		case InfoManager.InfoMode.Health:
			service = ItemClass.Service.HealthCare;
			subService = ItemClass.SubService.None;
			switch (currentSubMode)
			{
			case InfoManager.SubInfoMode.Default:
				levelMask = 5;
				break;
			case InfoManager.SubInfoMode.WaterPower:
				levelMask = 2;
				break;
			}
			break;
		case InfoManager.InfoMode.Transport:
			service = ItemClass.Service.PublicTransport;
			subService = ItemClass.SubService.None;
			// Tour buildings are left out here; the Tours mode selects only them.
			excludedSubService = ItemClass.SubService.PublicTransportTours;
			levelMask = 0;
			break;
		case InfoManager.InfoMode.Water:
			service = ItemClass.Service.Water;
			subService = ItemClass.SubService.None;
			levelMask = 1;
			break;
		case InfoManager.InfoMode.Heating:
			service = ItemClass.Service.Water;
			subService = ItemClass.SubService.None;
			levelMask = 2;
			break;
		case InfoManager.InfoMode.Wind:
			service = ItemClass.Service.Electricity;
			subService = ItemClass.SubService.None;
			levelMask = 2;
			break;
		case InfoManager.InfoMode.Entertainment:
			// Sub-modes not listed leave service at None, so the method returns below and nothing
			// is drawn.
			switch (currentSubMode)
			{
			case InfoManager.SubInfoMode.Default:
				service = ItemClass.Service.Monument;
				subService = ItemClass.SubService.None;
				break;
			case InfoManager.SubInfoMode.WaterPower:
				service = ItemClass.Service.Beautification;
				subService = ItemClass.SubService.None;
				matchSubService = true;
				break;
			case InfoManager.SubInfoMode.WindPower:
				service = ItemClass.Service.Beautification;
				subService = ItemClass.SubService.BeautificationParks;
				break;
			}
			levelMask = 0;
			break;
		case InfoManager.InfoMode.Maintenance:
			service = ItemClass.Service.Road;
			subService = ItemClass.SubService.None;
			switch (currentSubMode)
			{
			case InfoManager.SubInfoMode.Default:
				levelMask = 2;
				break;
			case InfoManager.SubInfoMode.WaterPower:
				levelMask = 1;
				break;
			}
			break;
		case InfoManager.InfoMode.Snow:
			service = ItemClass.Service.Road;
			subService = ItemClass.SubService.None;
			switch (currentSubMode)
			{
			case InfoManager.SubInfoMode.Default:
				levelMask = 8;
				break;
			case InfoManager.SubInfoMode.WaterPower:
				levelMask = 1;
				break;
			}
			break;
		case InfoManager.InfoMode.EscapeRoutes:
			service = ItemClass.Service.Disaster;
			subService = ItemClass.SubService.None;
			levelMask = 8;
			break;
		case InfoManager.InfoMode.Radio:
			service = ItemClass.Service.Disaster;
			subService = ItemClass.SubService.None;
			levelMask = 16;
			break;
		case InfoManager.InfoMode.Destruction:
			service = ItemClass.Service.Disaster;
			subService = ItemClass.SubService.None;
			levelMask = 2;
			break;
		case InfoManager.InfoMode.DisasterDetection:
			service = ItemClass.Service.Disaster;
			subService = ItemClass.SubService.None;
			levelMask = 4;
			break;
		case InfoManager.InfoMode.DisasterHazard:
			service = ItemClass.Service.Disaster;
			subService = ItemClass.SubService.None;
			levelMask = 8;
			break;
		case InfoManager.InfoMode.Tours:
			service = ItemClass.Service.PublicTransport;
			subService = ItemClass.SubService.PublicTransportTours;
			levelMask = 0;
			break;
		case InfoManager.InfoMode.ParkMaintenance:
			service = ItemClass.Service.Beautification;
			subService = ItemClass.SubService.BeautificationParks;
			levelMask = 2;
			break;
		case InfoManager.InfoMode.Post:
			service = ItemClass.Service.PublicTransport;
			subService = ItemClass.SubService.PublicTransportPost;
			levelMask = 0;
			break;
		case InfoManager.InfoMode.Industry:
			service = ItemClass.Service.PlayerIndustry;
			switch (currentSubMode)
			{
			case InfoManager.SubInfoMode.Default:
				subService = ItemClass.SubService.PlayerIndustryForestry;
				break;
			case InfoManager.SubInfoMode.WindPower:
				subService = ItemClass.SubService.PlayerIndustryOre;
				break;
			case InfoManager.SubInfoMode.WaterPower:
				subService = ItemClass.SubService.PlayerIndustryFarming;
				break;
			case InfoManager.SubInfoMode.PipeWater:
				subService = ItemClass.SubService.PlayerIndustryOil;
				break;
			}
			break;
		}
		// Info modes without a case above also end up here with service at None.
		if (service == ItemClass.Service.None)
		{
			return;
		}
		FastList<ushort> serviceBuildings = GetServiceBuildings(service);
		if (serviceBuildings == null)
		{
			return;
		}
		for (int i = 0; i < serviceBuildings.m_size; i++)
		{
			ushort buildingID = serviceBuildings.m_buffer[i];
			BuildingInfo info = m_buildings.m_buffer[buildingID].Info;
			// Example: Entertainment with the WindPower sub-mode requires BeautificationParks, so
			// other beautification buildings are skipped.
			if ((subService != 0 || matchSubService) && info.m_class.m_subService != subService)
			{
				continue;
			}
			if (excludedSubService != 0 && info.m_class.m_subService == excludedSubService)
			{
				continue;
			}
			// Example: with levelMask 5 (bits 0 and 2), a building of level value 1 gives 5 & 2 =
			// 0 and is skipped.
			if (levelMask != 0 && (levelMask & (1 << (int)info.m_class.m_level)) == 0)
			{
				continue;
			}
			m_highlightMaterial.color = info.m_buildingAI.GetColor(buildingID, ref m_buildings.m_buffer[buildingID], currentMode);
			int width = m_buildings.m_buffer[buildingID].Width;
			int length = m_buildings.m_buffer[buildingID].Length;
			m_buildings.m_buffer[buildingID].CalculateMeshPosition(out var center, out var rotation);
			Vector3 max = info.m_generatedInfo.m_max;
			Vector3 min = info.m_generatedInfo.m_min;
			// This is half of width * 8, the lot extent used in the fallback box below. The mesh
			// bounds are clamped to this lot rectangle on x and z.
			float halfWidth = (float)width * 4f;
			float halfLength = (float)length * 4f;
			min = Vector3.Max(min, new Vector3(0f - halfWidth, 0f, 0f - halfLength));
			max = Vector3.Min(max, new Vector3(halfWidth, 0f, halfLength));
			ushort subBuildingID = m_buildings.m_buffer[buildingID].m_subBuilding;
			// Sub-buildings form a chain linked through m_subBuilding. Each one's clamped
			// footprint corners are moved into the main building's local frame, so the box grows
			// to cover them.
			if (subBuildingID != 0)
			{
				Quaternion inverseRotation = Quaternion.Inverse(rotation);
				for (int count = 0; subBuildingID != 0; subBuildingID = m_buildings.m_buffer[subBuildingID].m_subBuilding)
				{
					BuildingInfo subInfo = m_buildings.m_buffer[subBuildingID].Info;
					int subWidth = m_buildings.m_buffer[subBuildingID].Width;
					int subLength = m_buildings.m_buffer[subBuildingID].Length;
					m_buildings.m_buffer[subBuildingID].CalculateMeshPosition(out var subCenter, out var subRotation);
					Vector3 subMax = subInfo.m_generatedInfo.m_max;
					Vector3 subMin = subInfo.m_generatedInfo.m_min;
					float subHalfWidth = (float)subWidth * 4f;
					float subHalfLength = (float)subLength * 4f;
					subMin = Vector3.Max(subMin, new Vector3(0f - subHalfWidth, 0f, 0f - subHalfLength));
					subMax = Vector3.Min(subMax, new Vector3(subHalfWidth, 0f, subHalfLength));
					// The corner is taken in world space relative to the main center, then rotated
					// back by the main building's inverse rotation so it can be compared with min
					// and max in local axes.
					Vector3 corner1 = inverseRotation * (subCenter + subRotation * new Vector3(subMin.x, 0f, subMin.z) - center);
					Vector3 corner2 = inverseRotation * (subCenter + subRotation * new Vector3(subMin.x, 0f, subMax.z) - center);
					Vector3 corner3 = inverseRotation * (subCenter + subRotation * new Vector3(subMax.x, 0f, subMin.z) - center);
					Vector3 corner4 = inverseRotation * (subCenter + subRotation * new Vector3(subMax.x, 0f, subMax.z) - center);
					min = Vector3.Min(min, corner1);
					min = Vector3.Min(min, corner2);
					min = Vector3.Min(min, corner3);
					min = Vector3.Min(min, corner4);
					max = Vector3.Max(max, corner1);
					max = Vector3.Max(max, corner2);
					max = Vector3.Max(max, corner3);
					max = Vector3.Max(max, corner4);
					// Guards against a cyclic chain: after MAX_BUILDING_COUNT links it logs the
					// stack and stops widening the box.
					if (++count > MAX_BUILDING_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
			Vector4 size = max - min;
			// Circular buildings get a square box sized by the larger of the two horizontal
			// extents.
			if (info.m_circular)
			{
				size.x = Mathf.Max(size.x, size.z);
				size.z = size.x;
			}
			// The box midpoint is rotated into world space and added to the mesh position. Its y
			// is zeroed so only the horizontal placement moves.
			Vector3 offset = (max + min) * 0.5f;
			offset = rotation * offset;
			offset.y = 0f;
			center += offset;
			// This is the fallback when the box is tiny compared with the lot. For a 2 by 3 lot
			// the test is 36 > size.x * size.z, about 9% of the full 16 by 24 lot area. If it
			// holds, the highlight covers the whole lot at the building's position, using the
			// prefab's m_size.y as height.
			if ((float)(width * length) * 6f > size.x * size.z)
			{
				center = m_buildings.m_buffer[buildingID].m_position;
				size = new Vector4((float)width * 8f, info.m_size.y, (float)length * 8f);
			}
			// The w component tells the material whether the shape is circular (1) or rectangular
			// (0).
			size.w = (info.m_circular ? 1f : 0f);
			m_highlightMaterial.SetVector(ID_BuildingSize, size);
			// Draws only if the material's first pass is set up, and counts each draw as an
			// overlay call.
			if (m_highlightMaterial.SetPass(0))
			{
				Singleton<BuildingManager>.instance.m_drawCallData.m_overlayCalls++;
				if (info.m_circular)
				{
					Graphics.DrawMeshNow(m_highlightMesh2, center, rotation);
				}
				else
				{
					Graphics.DrawMeshNow(m_highlightMesh, center, rotation);
				}
			}
		}
	}

	/// <summary>
	/// Runs the base initialization, then queues the render-data setup as a loading action.
	/// </summary>
	public override void InitRenderData()
	{
		base.InitRenderData();
		Singleton<LoadingManager>.instance.QueueLoadingAction(InitRenderDataImpl());
	}
}
