/*
 * OnToolGUI turns mouse presses into m_paint (1 to paint, -1 to clear, 0 to stop), and
 * OnToolLateUpdate stores the mouse ray and whether it may be used. Each SimulationStep casts that
 * ray, and while m_paint is set it calls Paint at the hit point. Paint walks the zone grid's block
 * lists around the brush. PaintBlock sets each free cell whose centre falls within m_brushSize,
 * and a block is refreshed only when a cell changed.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Paints zones on the zone cells along roads: holding the left button sets the chosen zone in
// the cells under the brush, the right button clears them.
public class ZoneTool : ToolBase
{
	public ItemClass.Zone m_zone;

	public float m_brushSize = 16f;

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
			// A press over the UI is ignored, while a release anywhere stops painting; buttons
			// other than left and right give 0.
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
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
	}

	protected override void OnDisable()
	{
		// Clears painting so that re-enabling the tool doesn't resume a stroke.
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
			Paint(m_hitPosition, (m_paint > 0) ? m_zone : ItemClass.Zone.Unzoned);
		}
	}

	// Sets the zone of every free cell whose centre lies within the brush.
	private void Paint(Vector3 position, ItemClass.Zone zone)
	{
		ZoneManager zoneManager = Singleton<ZoneManager>.instance;
		float radius = m_brushSize;
		// World positions map to the 150 by 150 zone grid at 64 units a cell, centred on the
		// origin, searched 46 units beyond the brush. Example: x = 0 with a brush of 16 spans
		// (-62/64 + 75) = 74 to (62/64 + 75) = 75.
		int minX = Mathf.Max((int)((position.x - radius - 46f) / 64f + 75f), 0);
		int minZ = Mathf.Max((int)((position.z - radius - 46f) / 64f + 75f), 0);
		int maxX = Mathf.Min((int)((position.x + radius + 46f) / 64f + 75f), 149);
		int maxZ = Mathf.Min((int)((position.z + radius + 46f) / 64f + 75f), 149);
		for (int gz = minZ; gz <= maxZ; gz++)
		{
			for (int gx = minX; gx <= maxX; gx++)
			{
				ushort block = zoneManager.m_zoneGrid[gz * 150 + gx];
				int guard = 0;
				while (block != 0)
				{
					if (PaintBlock(ref zoneManager.m_blocks.m_buffer[block], position, radius, zone))
					{
						// Only blocks in which a cell actually changed are refreshed.
						zoneManager.m_blocks.m_buffer[block].RefreshZoning(block);
					}
					block = zoneManager.m_blocks.m_buffer[block].m_nextGridBlock;
					// Stops a block chain that never ends and logs it.
					if (++guard >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	private static bool PaintBlock(ref ZoneBlock block, Vector3 position, float radius, ItemClass.Zone zone)
	{
		bool changed = false;
		// Cells are 8 units apart along the block's angle; rowDir is the perpendicular direction.
		Vector3 columnDir = new Vector3(Mathf.Cos(block.m_angle), 0f, Mathf.Sin(block.m_angle)) * 8f;
		Vector3 rowDir = new Vector3(columnDir.z, 0f, -columnDir.x);
		int rows = block.RowCount;
		for (int z = 0; z < rows; z++)
		{
			for (int x = 0; x < 4; x++)
			{
				// Each row takes 8 bits, of which only the first 4 columns are used: for example,
				// row 2 and column 3 give bit 19.
				ulong bit = 1UL << (z << 3 | x);
				// Cells that are not valid, or that are occupied, are never repainted.
				if ((block.m_valid & bit) == 0 || (block.m_occupied1 & bit) != 0)
				{
					continue;
				}
				Vector3 cell = block.m_position + (z - 3.5f) * rowDir + (x - 3.5f) * columnDir;
				// The comparison uses squared distances, so a brush of 16 reaches a centre at
				// squared distance 256.
				if (VectorUtils.LengthSqrXZ(cell - position) <= radius * radius)
				{
					// The SetZone results are OR-ed together, so a single changed cell makes the
					// block count as changed.
					changed |= block.SetZone(x, z, zone);
				}
			}
		}
		return changed;
	}
}
