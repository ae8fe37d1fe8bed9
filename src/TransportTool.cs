using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// Draws public transport lines: each click on a suitable net adds a stop to the line being
// edited; a line can belong to a building (the evacuation routes of a shelter).
public class TransportTool : ToolBase
{
	public TransportInfo m_prefab;

	// The building whose line is edited; 0 for ordinary lines.
	public ushort m_building;

	public CursorInfo m_cursor;

	private ushort m_line;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseRayValid;

	private bool m_hitValid;

	private Vector3 m_hitPosition;

	protected override void OnEnable()
	{
		base.OnEnable();
		m_line = 0;
		ToolCursor = m_cursor;
	}

	protected override void OnDisable()
	{
		ToolCursor = null;
		m_line = 0;
		base.OnDisable();
	}

	// The line that belongs to the building, or 0.
	public static ushort FindBuildingLine(ushort building)
	{
		if (building == 0)
		{
			return 0;
		}
		TransportManager transportManager = Singleton<TransportManager>.instance;
		TransportLine[] lines = transportManager.m_lines.m_buffer;
		for (int i = 1; i < lines.Length; i++)
		{
			if ((lines[i].m_flags & (TransportLine.Flags.Created | TransportLine.Flags.Deleted)) == TransportLine.Flags.Created && lines[i].m_building == building)
			{
				return (ushort)i;
			}
		}
		return 0;
	}

	// Starts editing the line of the building; the next stop placed starts it when it has none.
	public void StartEditingBuildingLine(TransportInfo info, ushort building)
	{
		m_prefab = info;
		m_building = building;
		m_line = FindBuildingLine(building);
	}

	protected override void OnToolGUI(Event e)
	{
		if (!m_toolController.IsInsideUI && e.type == EventType.MouseDown && e.button == 0 && m_hitValid && (object)m_prefab != null)
		{
			Singleton<SimulationManager>.instance.AddAction(AddStop(m_hitPosition));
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
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
		if ((object)m_prefab != null)
		{
			ForceInfoMode(m_prefab.m_infoMode, m_prefab.m_subInfoMode);
		}
	}

	public override void SimulationStep()
	{
		TransportInfo prefab = m_prefab;
		if ((object)prefab == null || !m_mouseRayValid)
		{
			m_hitValid = false;
			return;
		}
		RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
		input.m_netService = new RaycastService(prefab.m_netService, prefab.m_netSubService, prefab.m_netLayer);
		RaycastOutput output;
		// Set once, at the end: the main thread reads the hit between two steps.
		bool hitValid = RayCast(input, out output) && (output.m_netSegment != 0 || output.m_netNode != 0);
		if (hitValid)
		{
			m_hitPosition = output.m_hitPos;
		}
		m_hitValid = hitValid;
	}

	private IEnumerator AddStop(Vector3 position)
	{
		TransportManager transportManager = Singleton<TransportManager>.instance;
		if (m_line == 0)
		{
			ushort line;
			if (transportManager.CreateLine(out line, ref Singleton<SimulationManager>.instance.m_randomizer, m_prefab, true))
			{
				m_line = line;
				transportManager.m_lines.m_buffer[line].m_building = m_building;
			}
		}
		if (m_line != 0)
		{
			int stops = transportManager.m_lines.m_buffer[m_line].CountStops(m_line);
			transportManager.m_lines.m_buffer[m_line].AddStop(m_line, stops, position, false);
			// A line closed on its first stop is done: the next stop starts a new one.
			if ((transportManager.m_lines.m_buffer[m_line].m_flags & TransportLine.Flags.Complete) != 0)
			{
				m_line = 0;
			}
		}
		yield return 0;
	}

	public override void RenderOverlay(RenderManager.CameraInfo cameraInfo)
	{
		if (m_hitValid)
		{
			Color color = GetToolColor(false, false);
			Singleton<RenderManager>.instance.OverlayEffect.DrawCircle(cameraInfo, color, m_hitPosition, 16f, m_hitPosition.y - 100f, m_hitPosition.y + 100f, false, true);
		}
		base.RenderOverlay(cameraInfo);
	}
}
