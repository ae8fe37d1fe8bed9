/*
 * Clicking on the map queues an Apply, which runs on the simulation thread. The cursor ray is
 * taken each frame in OnToolLateUpdate and cast during SimulationStep, and the hit found there
 * drives both the click and the overlay.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Map editor tool for water: places water sources of the set capacity, or moves the sea level
// to the height under the cursor.
public class WaterTool : ToolBase
{
	public enum Mode
	{
		PlaceWater,
		MoveSeaLevel
	}

	public Mode m_mode;

	// Flow of a new source.
	public float m_capacity = 10f;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseRayValid;

	private bool m_hitValid;

	private Vector3 m_hitPosition;

	protected override void OnToolGUI(Event e)
	{
		// The click uses the hit from the last simulation step, not a new cast.
		if (!m_toolController.IsInsideUI && e.type == EventType.MouseDown && e.button == 0 && m_hitValid)
		{
			Singleton<SimulationManager>.instance.AddAction(Apply(m_hitPosition));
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
		// The ray is marked unusable over the UI or while the cursor is hidden, which makes the
		// next step drop the hit.
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
	}

	public override void SimulationStep()
	{
		RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
		RaycastOutput output;
		if (!m_mouseRayValid || !RayCast(input, out output))
		{
			m_hitValid = false;
			return;
		}
		m_hitValid = true;
		m_hitPosition = output.m_hitPos;
	}

	private IEnumerator Apply(Vector3 position)
	{
		WaterSimulation water = Singleton<TerrainManager>.instance.WaterSimulation;
		if (m_mode == Mode.MoveSeaLevel)
		{
			// The sea level is clamped between 0 and MAX_SEA_LEVEL.
			water.m_nextSeaLevel = Mathf.Clamp(position.y, 0f, WaterSimulation.MAX_SEA_LEVEL);
		}
		else
		{
			// A source pours its capacity out until the water there stands 8 units deep.
			WaterSource source = default(WaterSource);
			source.m_type = 1;
			source.m_inputPosition = position;
			source.m_outputPosition = position;
			// A capacity of 10 gives a rate of 10000; a negative capacity gives 0.
			source.m_outputRate = (uint)Mathf.Max(0f, m_capacity * 1000f);
			source.m_inputRate = 0u;
			// Heights are stored in 1/64 units: y = 40 gives (40 + 8) * 64 = 3072, clamped to fit
			// a ushort.
			source.m_target = (ushort)Mathf.Clamp(Mathf.RoundToInt((position.y + 8f) * 64f), 0, 65535);
			ushort id;
			water.CreateWaterSource(out id, source);
		}
		yield return 0;
	}

	public override void RenderOverlay(RenderManager.CameraInfo cameraInfo)
	{
		if (m_hitValid)
		{
			// A 16-unit circle is drawn at the hit, covering 100 units above and below it.
			Singleton<RenderManager>.instance.OverlayEffect.DrawCircle(cameraInfo, GetToolColor(false, false), m_hitPosition, 16f, m_hitPosition.y - 100f, m_hitPosition.y + 100f, false, true);
		}
		base.RenderOverlay(cameraInfo);
	}
}
