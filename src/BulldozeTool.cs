/*
 * Picks a target by raycast and removes it on click. OnToolLateUpdate captures the mouse ray and
 * whether it may be used. SimulationStep raycasts with that ray and sets either the hovered
 * building or the hovered segment. A left click outside the UI queues Bulldoze as a simulation
 * action, which removes whichever of the two is set. RenderOverlay outlines the hovered item in
 * the error colour. The hover fields are the state these methods share, and a building hit ends
 * the search before segments are tried.
 */
using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// Removes the building or net piece under the cursor on click; what it cost comes back while
// the building is new.
public class BulldozeTool : ToolBase
{
	// Which nets it picks: those above ground, tunnels, or pipes.
	public enum Layer
	{
		Default,
		Underground,
		Pipes
	}

	// Called with the building before it is removed.
	public Action<ushort> m_BuildingDeleted;

	public CursorInfo m_cursor;

	private Layer m_layer;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseRayValid;

	private ushort m_hoverBuilding;

	private ushort m_hoverSegment;

	public Layer BulldozeLayer
	{
		get { return m_layer; }
		set { m_layer = value; }
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		ToolCursor = m_cursor;
	}

	protected override void OnDisable()
	{
		ToolCursor = null;
		base.OnDisable();
	}

	protected override void OnToolGUI(Event e)
	{
		if (!m_toolController.IsInsideUI && e.type == EventType.MouseDown && e.button == 0)
		{
			Singleton<SimulationManager>.instance.AddAction(Bulldoze());
		}
	}

	protected override void OnToolLateUpdate()
	{
		Camera camera = Camera.main;
		if ((object)camera != null)
		{
			// If there is no main camera, the previous ray and length are kept.
			m_mouseRay = camera.ScreenPointToRay(Input.mousePosition);
			m_mouseRayLength = camera.farClipPlane;
		}
		// The ray is unusable over the UI or with the cursor hidden; SimulationStep then leaves
		// both hover fields cleared.
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
		// The Pipes and Underground layers force the water or underground view so those nets can
		// be seen while picking.
		if (m_layer == Layer.Pipes)
		{
			ForceInfoMode(InfoManager.InfoMode.Water, InfoManager.SubInfoMode.Default);
		}
		else if (m_layer == Layer.Underground)
		{
			ForceInfoMode(InfoManager.InfoMode.Underground, InfoManager.SubInfoMode.Default);
		}
	}

	public override void SimulationStep()
	{
		// Both hovers are reset on every step, so a missed ray never leaves an old id behind for a
		// click or the overlay.
		m_hoverBuilding = 0;
		m_hoverSegment = 0;
		RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
		if (!m_mouseRayValid)
		{
			return;
		}
		Vector3 hit;
		ushort building;
		// Buildings are only tried on the Default layer, and those flagged Untouchable are
		// skipped.
		if (m_layer == Layer.Default && Singleton<BuildingManager>.instance.RayCast(input.m_ray, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Layer.Default, Building.Flags.Untouchable, out hit, out building))
		{
			m_hoverBuilding = building;
			return;
		}
		// Pipes searches water-pipe segments; Default and Underground both search road segments.
		input.m_netService = (m_layer == Layer.Pipes) ? new RaycastService(ItemClass.Service.Water, ItemClass.SubService.None, ItemClass.Layer.WaterPipes) : new RaycastService(ItemClass.Service.Road, ItemClass.SubService.None, ItemClass.Layer.Default);
		input.m_ignoreSegmentFlags = NetSegment.Flags.Untouchable;
		RaycastOutput output;
		if (RayCast(input, out output))
		{
			m_hoverSegment = output.m_netSegment;
		}
	}

	private IEnumerator Bulldoze()
	{
		if (m_hoverBuilding != 0)
		{
			ushort building = m_hoverBuilding;
			BuildingManager buildingManager = Singleton<BuildingManager>.instance;
			BuildingInfo info = buildingManager.m_buildings.m_buffer[building].Info;
			// The refund, the callback and the removal effect all read the building before
			// ReleaseBuilding is called on it.
			int refund = info.m_buildingAI.GetRefundAmount(building, ref buildingManager.m_buildings.m_buffer[building]);
			if (m_BuildingDeleted != null)
			{
				m_BuildingDeleted(building);
			}
			BuildingTool.DispatchPlacementEffect(info, building, buildingManager.m_buildings.m_buffer[building].m_position, buildingManager.m_buildings.m_buffer[building].m_angle, info.m_cellWidth, info.m_cellLength, true, false);
			buildingManager.ReleaseBuilding(building);
			// A zero refund adds nothing to the economy.
			if (refund != 0)
			{
				Singleton<EconomyManager>.instance.AddResource(EconomyManager.Resource.RefundAmount, refund, info.m_class);
			}
			// The overlay stops outlining the removed building before the next SimulationStep
			// picks again.
			m_hoverBuilding = 0;
		}
		else if (m_hoverSegment != 0)
		{
			ushort segment = m_hoverSegment;
			NetManager netManager = Singleton<NetManager>.instance;
			NetInfo info = netManager.m_segments.m_buffer[segment].Info;
			info.m_netAI.CollapseSegment(segment, ref netManager.m_segments.m_buffer[segment], null, true);
			m_hoverSegment = 0;
		}
		// Yielding once makes the whole removal run as a single queued step.
		yield return 0;
	}

	public override void RenderOverlay(RenderManager.CameraInfo cameraInfo)
	{
		if (m_hoverBuilding != 0)
		{
			BuildingTool.RenderOverlay(cameraInfo, ref Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_hoverBuilding], m_toolController.m_errorColor, m_toolController.m_errorColor);
		}
		else if (m_hoverSegment != 0)
		{
			NetTool.RenderOverlay(cameraInfo, ref Singleton<NetManager>.instance.m_segments.m_buffer[m_hoverSegment], m_toolController.m_errorColor, m_toolController.m_errorColor);
		}
		base.RenderOverlay(cameraInfo);
	}
}
