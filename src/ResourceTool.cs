/*
 * Button state and the mouse ray are gathered in the frame callbacks, and the painting itself
 * happens in SimulationStep. OnToolGUI sets m_paint to the sign of the stroke. OnToolLateUpdate
 * stores the ray and draws the brush at the last hit. SimulationStep casts that stored ray, keeps
 * the hit for the next brush draw, and calls Paint at the hit on every step while a button is
 * held, so a held stroke keeps adding.
 */
using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// Map editor brush for natural resources: holding the left button paints the chosen resource,
// the right button erases it.
public class ResourceTool : ToolBase
{
	public NaturalResourceManager.Resource m_resource;

	public float m_brushSize = 100f;

	public float m_strength = 0.5f;

	public Texture2D m_brush;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseRayValid;

	private bool m_hitValid;

	private Vector3 m_hitPosition;

	private int m_paint;

	protected override void OnToolGUI(Event e)
	{
		if (e.type == EventType.MouseDown && !m_toolController.IsInsideUI)
		{
			// The value is the sign Paint uses: +1 for the left button, -1 for the right, and 0
			// for other buttons, which stops painting. A press over the UI leaves m_paint
			// unchanged.
			m_paint = (e.button == 0) ? 1 : (e.button == 1 ? -1 : 0);
		}
		else if (e.type == EventType.MouseUp)
		{
			m_paint = 0;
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
		// With the pointer over the UI or the cursor hidden, the ray counts as invalid.
		// SimulationStep then clears the hit, and the brush is hidden on the next frame.
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
		// The brush drawn here uses the hit from the last SimulationStep, not the ray just taken.
		m_toolController.SetBrush(m_hitValid ? m_brush : null, m_hitPosition, m_brushSize);
		ForceInfoMode(InfoManager.InfoMode.NaturalResources, InfoManager.SubInfoMode.Default);
	}

	protected override void OnDisable()
	{
		// Disabling the tool hides the brush and drops any held stroke, so enabling it again does
		// not resume painting.
		m_toolController.SetBrush(null, Vector3.zero, 1f);
		m_paint = 0;
		base.OnDisable();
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
		if (m_paint != 0)
		{
			Paint(m_hitPosition, m_paint);
		}
	}

	// Raises (or lowers) the resource in the cells under the brush, most at the centre.
	private void Paint(Vector3 position, int sign)
	{
		NaturalResourceManager manager = Singleton<NaturalResourceManager>.instance;
		float cellSize = NaturalResourceManager.RESOURCEGRID_CELL_SIZE;
		int resolution = NaturalResourceManager.RESOURCEGRID_RESOLUTION;
		float radius = m_brushSize * 0.5f;
		// The grid is centred on the world origin, so adding half the resolution turns a signed
		// cell offset into an index. For example, 2.5 cells past the origin gives index
		// resolution/2 + 2. Indices are clamped to the grid.
		int minX = Mathf.Max((int)((position.x - radius) / cellSize + resolution * 0.5f), 0);
		int minZ = Mathf.Max((int)((position.z - radius) / cellSize + resolution * 0.5f), 0);
		int maxX = Mathf.Min((int)((position.x + radius) / cellSize + resolution * 0.5f), resolution - 1);
		int maxZ = Mathf.Min((int)((position.z + radius) / cellSize + resolution * 0.5f), resolution - 1);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				// This is the world centre of cell (x, z), the inverse of the index mapping plus
				// half a cell.
				Vector3 cell = new Vector3((x - resolution * 0.5f + 0.5f) * cellSize, 0f, (z - resolution * 0.5f + 0.5f) * cellSize);
				float distance = Vector2.Distance(new Vector2(cell.x, cell.z), new Vector2(position.x, position.z));
				if (distance >= radius)
				{
					continue;
				}
				// With m_strength 0.5, a cell at the centre changes by 32, one halfway out by 16,
				// and one near the rim by 0 after rounding.
				int delta = sign * Mathf.RoundToInt(m_strength * 64f * (1f - distance / radius));
				NaturalResourceManager.ResourceCell data = manager.m_naturalResources[z * resolution + x];
				switch (m_resource)
				{
				case NaturalResourceManager.Resource.Ore:
					// The clamp keeps the value in byte range, so erasing stops at 0 and painting
					// stops at 255.
					data.m_ore = (byte)Mathf.Clamp(data.m_ore + delta, 0, 255);
					break;
				case NaturalResourceManager.Resource.Oil:
					data.m_oil = (byte)Mathf.Clamp(data.m_oil + delta, 0, 255);
					break;
				case NaturalResourceManager.Resource.Sand:
					data.m_sand = (byte)Mathf.Clamp(data.m_sand + delta, 0, 255);
					break;
				case NaturalResourceManager.Resource.Fertility:
					data.m_fertility = (byte)Mathf.Clamp(data.m_fertility + delta, 0, 255);
					break;
				}
				manager.m_naturalResources[z * resolution + x] = data;
			}
		}
		// The whole clamped index rectangle is reported, including corner cells outside the
		// circle.
		manager.AreaModified(minX, minZ, maxX, maxZ);
	}
}
