/*
 * Handles clicks in the world when no other tool is active. OnToolLateUpdate stores the mouse ray,
 * SimulationStep casts it to find the hovered building, vehicle or citizen instance and the hit
 * point, and OnToolGUI acts on those results on left-button events. In the asset editor a press
 * picks up the hovered building and the release queues its move to the last hit point as a
 * simulation action.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// The tool in hand when no other is chosen: clicking a building, a vehicle or a walking citizen
// opens its info panel. In the asset editor a building can be dragged to another place.
public class DefaultTool : ToolBase
{
	// Called with the building after it was dragged to a new place.
	public Action<ushort> m_BuildingRelocated;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseRayValid;

	private Vector3 m_mousePosition;

	private ushort m_hoverBuilding;

	private InstanceID m_hoverInstance;

	private ushort m_dragBuilding;

	protected override void OnToolGUI(Event e)
	{
		// Only the left mouse button outside the UI is handled.
		if (m_toolController.IsInsideUI || e.button != 0)
		{
			return;
		}
		bool assetEditor = (m_toolController.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None;
		if (e.type == EventType.MouseDown)
		{
			if (assetEditor)
			{
				// The building under the cursor is kept even when a nearer vehicle or citizen is
				// the hover instance; 0 means the release moves nothing.
				m_dragBuilding = m_hoverBuilding;
			}
			else if (!m_hoverInstance.IsEmpty)
			{
				OpenWorldInfoPanel(m_hoverInstance, m_mousePosition);
			}
			else
			{
				WorldInfoPanel.HideAllWorldInfoPanels();
			}
		}
		else if (e.type == EventType.MouseUp && m_dragBuilding != 0)
		{
			// The move runs as a simulation action at the last hit point, keeping the building's
			// angle; the relocated callback fires after it.
			Singleton<SimulationManager>.instance.AddAction(MoveBuilding(m_dragBuilding, m_mousePosition));
			m_dragBuilding = 0;
		}
	}

	protected override void OnToolLateUpdate()
	{
		Camera camera = Camera.main;
		if ((object)camera != null)
		{
			m_mouseRay = camera.ScreenPointToRay(Input.mousePosition);
			m_mouseRayLength = camera.farClipPlane;
		}
		// SimulationStep only raycasts while the cursor is visible and off the UI; otherwise hover
		// is cleared.
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
	}

	public override void SimulationStep()
	{
		RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
		RaycastOutput output;
		if (!m_mouseRayValid || !RayCast(input, out output))
		{
			m_hoverBuilding = 0;
			m_hoverInstance = InstanceID.Empty;
			return;
		}
		m_mousePosition = output.m_hitPos;
		Vector3 hit;
		ushort building;
		ushort vehicle;
		ushort citizen;
		InstanceID hover = InstanceID.Empty;
		float nearest = float.MaxValue;
		if (Singleton<BuildingManager>.instance.RayCast(input.m_ray, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Layer.Default, Building.Flags.None, out hit, out building))
		{
			m_hoverBuilding = building;
			hover.Building = building;
			// Squared distances from the ray start give the same order as real distances without a
			// square root.
			nearest = Vector3.SqrMagnitude(hit - input.m_ray.a);
		}
		else
		{
			m_hoverBuilding = 0;
		}
		// A vehicle or a walking citizen nearer along the ray is picked instead.
		if (Singleton<VehicleManager>.instance.RayCast(input.m_ray, Vehicle.Flags.None, out hit, out vehicle) && Vector3.SqrMagnitude(hit - input.m_ray.a) < nearest)
		{
			hover.Vehicle = vehicle;
			nearest = Vector3.SqrMagnitude(hit - input.m_ray.a);
		}
		if (Singleton<CitizenManager>.instance.RayCast(input.m_ray, CitizenInstance.Flags.None, out hit, out citizen) && Vector3.SqrMagnitude(hit - input.m_ray.a) < nearest)
		{
			// A citizen wins only when nearer than whatever was picked before it, building or
			// vehicle.
			hover.CitizenInstance = citizen;
		}
		m_hoverInstance = hover;
	}

	private IEnumerator MoveBuilding(ushort building, Vector3 position)
	{
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		buildingManager.RelocateBuilding(building, position, buildingManager.m_buildings.m_buffer[building].m_angle);
		if (m_BuildingRelocated != null)
		{
			m_BuildingRelocated(building);
		}
		yield return 0;
	}

	// The other half of a segment that is built as a pair between the same two nodes (double
	// segments of wide bridges); 0 when it has none.
	public static ushort FindSecondarySegment(ushort segment)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
		ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
		// Only the start node's up to 8 segments are scanned; a pair joined in either direction
		// counts.
		for (int i = 0; i < 8; i++)
		{
			ushort other = netManager.m_nodes.m_buffer[startNode].GetSegment(i);
			if (other != 0 && other != segment)
			{
				ushort a = netManager.m_segments.m_buffer[other].m_startNode;
				ushort b = netManager.m_segments.m_buffer[other].m_endNode;
				if ((a == startNode && b == endNode) || (a == endNode && b == startNode))
				{
					return other;
				}
			}
		}
		return 0;
	}

	// Opens the info panel that fits the clicked object.
	public static void OpenWorldInfoPanel(InstanceID id, Vector3 position)
	{
		switch (id.Type)
		{
		case InstanceType.Building:
		{
			BuildingInfo info = Singleton<BuildingManager>.instance.m_buildings.m_buffer[id.Building].Info;
			if ((object)info == null)
			{
				break;
			}
			BuildingAI ai = info.m_buildingAI;
			// Building AIs not listed here open no panel.
			if (ai is ShelterAI)
			{
				WorldInfoPanel.Show<ShelterWorldInfoPanel>(position, id);
			}
			else if (ai is WarehouseAI)
			{
				WorldInfoPanel.Show<WarehouseWorldInfoPanel>(position, id);
			}
			else if (ai is PrivateBuildingAI)
			{
				WorldInfoPanel.Show<ZonedBuildingWorldInfoPanel>(position, id);
			}
			else if (ai is ParkGateAI || ai is ParkBuildingAI)
			{
				InstanceID park = InstanceID.Empty;
				// Park and industry buildings show the park at the building's position; with no
				// park there, no panel opens.
				park.Park = Singleton<DistrictManager>.instance.GetPark(Singleton<BuildingManager>.instance.m_buildings.m_buffer[id.Building].m_position);
				if (park.Park != 0)
				{
					WorldInfoPanel.Show<ParkWorldInfoPanel>(position, park);
				}
			}
			else if (ai is MainIndustryBuildingAI || ai is IndustryBuildingAI || ai is AuxiliaryBuildingAI)
			{
				InstanceID park = InstanceID.Empty;
				park.Park = Singleton<DistrictManager>.instance.GetPark(Singleton<BuildingManager>.instance.m_buildings.m_buffer[id.Building].m_position);
				if (park.Park != 0)
				{
					WorldInfoPanel.Show<IndustryWorldInfoPanel>(position, park);
				}
			}
			break;
		}
		case InstanceType.District:
			WorldInfoPanel.Show<DistrictWorldInfoPanel>(position, id);
			break;
		case InstanceType.Park:
			WorldInfoPanel.Show<ParkWorldInfoPanel>(position, id);
			break;
		case InstanceType.NetSegment:
			WorldInfoPanel.Show<RoadWorldInfoPanel>(position, id);
			break;
		case InstanceType.TransportLine:
			WorldInfoPanel.Show<PublicTransportWorldInfoPanel>(position, id);
			break;
		case InstanceType.Disaster:
			WorldInfoPanel.Show<DisasterWorldInfoPanel>(position, id);
			break;
		case InstanceType.CitizenInstance:
		{
			CitizenInfo info = Singleton<CitizenManager>.instance.m_instances.m_buffer[id.CitizenInstance].Info;
			if ((object)info == null)
			{
				break;
			}
			if (info.m_citizenAI.IsAnimal())
			{
				WorldInfoPanel.Show<AnimalWorldInfoPanel>(position, id);
			}
			else if (info.m_citizenAI is ServicePersonAI)
			{
				WorldInfoPanel.Show<ServicePersonWorldInfoPanel>(position, id);
			}
			else
			{
				// A resident or tourist: the panel shows the citizen walking here.
				InstanceID citizen = InstanceID.Empty;
				citizen.Citizen = Singleton<CitizenManager>.instance.m_instances.m_buffer[id.CitizenInstance].m_citizen;
				// Calls itself with the citizen id, which then picks the tourist or resident
				// panel.
				OpenWorldInfoPanel(citizen, position);
			}
			break;
		}
		case InstanceType.Citizen:
			if ((Singleton<CitizenManager>.instance.m_citizens.m_buffer[id.Citizen].m_flags & Citizen.Flags.Tourist) != Citizen.Flags.None)
			{
				WorldInfoPanel.Show<TouristWorldInfoPanel>(position, id);
			}
			else
			{
				WorldInfoPanel.Show<CitizenWorldInfoPanel>(position, id);
			}
			break;
		case InstanceType.Vehicle:
		{
			// A line's vehicle, a citizen's (a tourist's) own vehicle, or a service vehicle of the
			// building it belongs to.
			ushort first = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[id.Vehicle].GetFirstVehicle(id.Vehicle);
			VehicleInfo info = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[first].Info;
			if ((object)info == null)
			{
				break;
			}
			InstanceID owner = info.m_vehicleAI.GetOwnerID(first, ref Singleton<VehicleManager>.instance.m_vehicles.m_buffer[first]);
			if (Singleton<VehicleManager>.instance.m_vehicles.m_buffer[first].m_transportLine != 0)
			{
				WorldInfoPanel.Show<PublicTransportVehicleWorldInfoPanel>(position, id);
			}
			else if (owner.Citizen == 0)
			{
				WorldInfoPanel.Show<CityServiceVehicleWorldInfoPanel>(position, id);
			}
			else if ((Singleton<CitizenManager>.instance.m_citizens.m_buffer[owner.Citizen].m_flags & Citizen.Flags.Tourist) != Citizen.Flags.None)
			{
				WorldInfoPanel.Show<TouristVehicleWorldInfoPanel>(position, id);
			}
			else
			{
				WorldInfoPanel.Show<CitizenVehicleWorldInfoPanel>(position, id);
			}
			break;
		}
		}
	}
}
