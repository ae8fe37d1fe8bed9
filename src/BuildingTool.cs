/*
 * Lets the player place a building prefab or move an existing one. Once per frame,
 * OnToolLateUpdate captures the mouse ray. SimulationStep raycasts that ray, lets the building's
 * AI adjust the position and angle, and gathers errors for cost, object limit and lot overlap.
 * When a left click finds no visible error, OnToolGUI queues CreateBuilding or Relocate on the
 * simulation. Results land in m_mousePosition and m_mouseAngle and are copied into the cached
 * fields used to draw the footprint and the cost. The static helpers draw lot outlines, bulldoze
 * marks and placement effects for other callers, and SnapToCanal searches for a water edge.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Places a building prefab where the player clicks, or moves an existing building (m_relocate)
// there. The mouse wheel with the right button held turns it.
public class BuildingTool : ToolBase
{
	public BuildingInfo m_prefab;

	// The building being moved; 0 when placing new ones.
	public int m_relocate;

	public CursorInfo m_buildCursor;

	// Called with the new building after each placement, and with the moved building after a
	// relocation.
	public Action<ushort> m_placementCompleted;

	public Action<InstanceID> m_relocateCompleted;

	private Vector3 m_mousePosition;

	private float m_mouseAngle;

	private Vector3 m_cachedPosition;

	private float m_cachedAngle;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseRayValid;

	private ToolErrors m_placementErrors;

	private int m_constructionCost;

	/// <summary>
	/// While a building is being moved, its prefab comes from the building buffer, so m_prefab is
	/// ignored until m_relocate returns to 0.
	/// </summary>
	private BuildingInfo CurrentInfo
	{
		get
		{
			if (m_relocate != 0)
			{
				return Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_relocate].Info;
			}
			return m_prefab;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		// Pending blocks clicks in OnToolGUI until SimulationStep has produced a first result.
		m_placementErrors = ToolErrors.Pending;
		ToolCursor = m_buildCursor;
	}

	protected override void OnDisable()
	{
		ToolCursor = null;
		// Leaving the tool drops any relocation in progress.
		m_relocate = 0;
		base.OnDisable();
	}

	// Stops moving a building: it stays where it was.
	public void CancelRelocate()
	{
		m_relocate = 0;
		ToolsModifierControl.SetTool<DefaultTool>();
	}

	protected override void OnToolGUI(Event e)
	{
		if (m_toolController.IsInsideUI || e.type != EventType.MouseDown || (object)CurrentInfo == null)
		{
			return;
		}
		// A left click acts only when there are no visible errors and at least one check has run;
		// the queued coroutine then requires the errors to be exactly None.
		if (e.button == 0 && (m_placementErrors & ToolErrors.VisibleErrors) == ToolErrors.None && m_placementErrors != ToolErrors.Pending)
		{
			Singleton<SimulationManager>.instance.AddAction(m_relocate != 0 ? Relocate() : CreateBuilding());
		}
		else if (e.button == 1 && m_relocate != 0)
		{
			CancelRelocate();
		}
	}

	protected override void OnToolUpdate()
	{
		if ((object)CurrentInfo == null)
		{
			return;
		}
		string text = null;
		// The cost label appears only in game mode and only when the last check found a nonzero
		// cost.
		if (m_constructionCost != 0 && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None)
		{
			text = LocaleFormatter.FormatCost(m_constructionCost, false);
		}
		ShowToolInfo(!m_toolController.IsInsideUI && Cursor.visible, text, m_cachedPosition);
	}

	protected override void OnToolLateUpdate()
	{
		BuildingInfo info = CurrentInfo;
		if ((object)info == null)
		{
			return;
		}
		Camera camera = Camera.main;
		if ((object)camera != null)
		{
			m_mouseRay = camera.ScreenPointToRay(Input.mousePosition);
			m_mouseRayLength = camera.farClipPlane;
		}
		// A ray over the UI or with a hidden cursor is marked invalid, and SimulationStep then
		// reports RaycastFailed.
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
		// The overlay and the tool info read this per-frame snapshot instead of the fields that
		// SimulationStep keeps rewriting.
		m_cachedPosition = m_mousePosition;
		m_cachedAngle = m_mouseAngle;
		InfoManager.InfoMode mode;
		InfoManager.SubInfoMode subMode;
		// The building's AI chooses which info view is forced while placing.
		info.m_buildingAI.GetPlacementInfoMode(out mode, out subMode, 0f);
		ForceInfoMode(mode, subMode);
	}

	public override void SimulationStep()
	{
		BuildingInfo info = CurrentInfo;
		if ((object)info == null)
		{
			return;
		}
		RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
		RaycastOutput output;
		if (!m_mouseRayValid || !RayCast(input, out output))
		{
			m_placementErrors = ToolErrors.RaycastFailed;
			return;
		}
		Vector3 position = output.m_hitPos;
		// The previous angle is fed back in, so the player's turn carries over between steps;
		// CheckBuildPosition may change both the position and the angle through ref.
		float angle = m_mouseAngle;
		float waterHeight = Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(position));
		Segment3 connection = default(Segment3);
		int productionRate;
		int cost;
		ToolErrors errors = info.m_buildingAI.CheckBuildPosition((ushort)m_relocate, ref position, ref angle, waterHeight, 0f, ref connection, out productionRate, out cost);
		// PeekResource checks the balance without spending it, and anything short of the full cost
		// counts as NotEnoughMoney. Outside game mode no money is checked.
		if (cost != 0 && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None && Singleton<EconomyManager>.instance.PeekResource(EconomyManager.Resource.Construction, cost) != cost)
		{
			errors |= ToolErrors.NotEnoughMoney;
		}
		// The object limit applies only to new buildings; moving one does not add to the count.
		if (m_relocate == 0 && !info.m_buildingAI.CanBeBuilt())
		{
			errors |= ToolErrors.TooManyObjects;
		}
		// The lot may not overlap another building.
		Quad3 lot = GetLotQuad(position, angle, info.m_cellWidth, info.m_cellLength);
		// The checked volume rises from the position by the building's height. Passing m_relocate
		// as the ignored building keeps a moved building from colliding with itself.
		if (!info.m_buildingAI.IgnoreBuildingCollision() && Singleton<BuildingManager>.instance.OverlapQuad(Quad2.XZ(lot), position.y, position.y + info.m_size.y, ItemClass.CollisionType.Terrain, info.m_class.m_layer, (ushort)m_relocate, 0, 0))
		{
			errors |= ToolErrors.ObjectCollision;
		}
		// Results are stored only after every check, so a failed raycast leaves the last good
		// position and angle in place.
		m_mousePosition = position;
		m_mouseAngle = angle;
		m_constructionCost = cost;
		m_placementErrors = errors;
	}

	public override ToolErrors GetErrors()
	{
		return m_placementErrors;
	}

	private IEnumerator CreateBuilding()
	{
		BuildingInfo info = m_prefab;
		// The action runs later on the simulation, so the errors are tested again here.
		if ((object)info != null && m_placementErrors == ToolErrors.None)
		{
			int cost = info.m_buildingAI.GetConstructionCost();
			// Placement is free when the cost is zero or outside game mode; otherwise
			// FetchResource must hand over the full amount, or nothing is built.
			bool paid = cost == 0 || (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) == ItemClass.Availability.None || Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Construction, cost, info.m_class) == cost;
			ushort building = 0;
			if (paid && Singleton<BuildingManager>.instance.CreateBuilding(out building, ref Singleton<SimulationManager>.instance.m_randomizer, info, m_mousePosition, m_mouseAngle, 0, Singleton<SimulationManager>.instance.m_currentBuildIndex))
			{
				// The new building took the current build index, which is bumped so the next
				// building gets a different one.
				Singleton<SimulationManager>.instance.m_currentBuildIndex++;
				// The nets the building carries are laid with it; a piece that is only nets (an
				// intersection) leaves them behind and goes.
				BuildingManager buildingManager = Singleton<BuildingManager>.instance;
				bool works = info.m_buildingAI.WorksAsBuilding();
				BuildingDecoration.LoadPaths(info, works ? building : (ushort)0, ref buildingManager.m_buildings.m_buffer[building], 0f);
				if (!works)
				{
					buildingManager.ReleaseBuilding(building);
				}
				info.m_buildingAI.PlacementSucceeded();
				DispatchPlacementEffect(info, building, m_mousePosition, m_mouseAngle, info.m_cellWidth, info.m_cellLength, false, false);
				if (m_placementCompleted != null)
				{
					m_placementCompleted(building);
				}
			}
		}
		yield return 0;
	}

	private IEnumerator Relocate()
	{
		ushort building = (ushort)m_relocate;
		if (building != 0 && m_placementErrors == ToolErrors.None)
		{
			BuildingInfo info = Singleton<BuildingManager>.instance.m_buildings.m_buffer[building].Info;
			// Moving uses the AI's relocation cost, under the same payment rules as
			// CreateBuilding.
			int cost = info.m_buildingAI.GetRelocationCost();
			bool paid = cost == 0 || (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) == ItemClass.Availability.None || Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Construction, cost, info.m_class) == cost;
			if (paid)
			{
				Singleton<BuildingManager>.instance.RelocateBuilding(building, m_mousePosition, m_mouseAngle);
				DispatchPlacementEffect(info, building, m_mousePosition, m_mouseAngle, info.m_cellWidth, info.m_cellLength, false, false);
				// Clearing m_relocate returns the tool to placing m_prefab; if payment fails, the
				// relocation stays active for another try.
				m_relocate = 0;
				if (m_relocateCompleted != null)
				{
					InstanceID id = default(InstanceID);
					id.Building = building;
					m_relocateCompleted(id);
				}
			}
		}
		yield return 0;
	}

	public override void RenderOverlay(RenderManager.CameraInfo cameraInfo)
	{
		BuildingInfo info = CurrentInfo;
		// Nothing is drawn without a hit, and visible errors switch the tool colour.
		if ((object)info != null && m_placementErrors != ToolErrors.RaycastFailed)
		{
			Color color = GetToolColor(false, (m_placementErrors & ToolErrors.VisibleErrors) != ToolErrors.None);
			DrawFootprint(cameraInfo, color, m_cachedPosition, m_cachedAngle, info.m_cellWidth, info.m_cellLength);
			info.m_buildingAI.RenderBuildOverlay(cameraInfo, color, m_cachedPosition, m_cachedAngle, default(Segment3));
		}
		base.RenderOverlay(cameraInfo);
	}

	private static Quad3 GetLotQuad(Vector3 position, float angle, int width, int length)
	{
		// The lot is centred on position, with cells 8 units wide: the half-extents are width*4
		// along the angle's direction (in radians) and length*4 across it. For width 2, length 3
		// and angle 0, xDir = (8,0,0) and zDir = (0,0,-8)/8*12 = (0,0,-12), which gives a 16 by 24
		// quad.
		Vector3 xDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (width * 4f);
		// zDir turns xDir a quarter turn and rescales it to length*4; the Max(1, ...) keeps the
		// division defined for a zero width.
		Vector3 zDir = new Vector3(xDir.z, 0f, -xDir.x) / Mathf.Max(1f, width * 4f) * (length * 4f);
		return new Quad3(position - xDir - zDir, position + xDir - zDir, position + xDir + zDir, position - xDir + zDir);
	}

	private static void DrawFootprint(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, float angle, int width, int length)
	{
		Quad3 quad = GetLotQuad(position, angle, width, length);
		Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
		// The height range of 100 above and below lets the quad cover terrain that is higher or
		// lower than position.y.
		Singleton<RenderManager>.instance.OverlayEffect.DrawQuad(cameraInfo, color, quad, position.y - 100f, position.y + 100f, false, true);
	}

	// Outlines a building: ones the current action changes in the first colour.
	public static void RenderOverlay(RenderManager.CameraInfo cameraInfo, ref Building data, Color importantColor, Color nonImportantColor)
	{
		BuildingInfo info = data.Info;
		if ((object)info == null)
		{
			return;
		}
		Color color = ((data.m_flags & Building.Flags.Untouchable) == Building.Flags.None) ? importantColor : nonImportantColor;
		DrawFootprint(cameraInfo, color, data.m_position, data.m_angle, data.Width, data.Length);
	}

	// Marks a building that the current action would remove.
	public static void RenderBulldozeNotification(RenderManager.CameraInfo cameraInfo, ref Building data)
	{
		BuildingInfo info = data.Info;
		if ((object)info == null || !Singleton<ToolManager>.exists)
		{
			return;
		}
		Vector3 position = data.m_position;
		position.y += info.m_size.y;
		Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
		// The circle sits at roof height, and its radius is half the longer lot side: a 3 by 4 lot
		// gives 4*4 = 16.
		Singleton<RenderManager>.instance.OverlayEffect.DrawCircle(cameraInfo, Singleton<ToolManager>.instance.m_properties.m_errorColor, position, Mathf.Max(data.Width, data.Length) * 4f, position.y - 100f, position.y + 100f, false, true);
	}

	// The dust and sound of a building going up (or, bulldozing, coming down).
	public static void DispatchPlacementEffect(BuildingInfo info, ushort buildingID, Vector3 pos, float angle, int width, int length, bool bulldozing, bool collapsed)
	{
		BuildingProperties properties = Singleton<BuildingManager>.instance.m_properties;
		if ((object)properties == null)
		{
			return;
		}
		EffectInfo effect = bulldozing ? properties.m_bulldozeEffect : properties.m_placementEffect;
		if ((object)effect == null)
		{
			return;
		}
		InstanceID id = default(InstanceID);
		id.Building = buildingID;
		// The effect spreads over the same radius, half the longer side of the lot.
		EffectInfo.SpawnArea area = new EffectInfo.SpawnArea(pos, Vector3.up, Mathf.Max(width, length) * 4f);
		// A collapsed building comes down with less noise.
		float magnitude = collapsed ? 0.5f : 1f;
		Singleton<EffectManager>.instance.DispatchEffect(effect, id, area, Vector3.zero, 0f, magnitude, Singleton<AudioManager>.instance.DefaultGroup);
	}

	// Finds the water's edge (a canal or the shore) within maxDistance of pos: the point on the
	// land side of the edge and the direction from it towards the water. hasWater tells whether
	// the water there is deep enough to hold water now; center snaps to the middle of a narrow
	// canal instead.
	public static bool SnapToCanal(Vector3 pos, out Vector3 result, out Vector3 dir, out bool hasWater, float maxDistance, bool center)
	{
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		result = pos;
		dir = Vector3.forward;
		hasWater = false;
		float best = float.MaxValue;
		// Sixteen directions, stepping outwards four units at a time.
		for (int i = 0; i < 16; i++)
		{
			float a = i * (Mathf.PI / 8f);
			Vector3 d = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
			for (float r = 0f; r <= maxDistance; r += 4f)
			{
				Vector3 p = pos + d * r;
				// The first water hit along each ray ends that ray, and only the nearest hit over
				// all rays is kept.
				if (terrain.HasWater(VectorUtils.XZ(p)))
				{
					if (r < best)
					{
						best = r;
						dir = d;
						// The result backs off one 4-unit step so it stays on land: a hit at r =
						// 12 puts it 8 units out, and a hit at r = 0 leaves it at pos.
						result = pos + d * Mathf.Max(0f, r - 4f);
					}
					break;
				}
			}
		}
		// No ray reached water within maxDistance.
		if (best == float.MaxValue)
		{
			return false;
		}
		if (center)
		{
			// Across a canal the far bank is found the same way; the middle lies halfway.
			for (float r = best; r <= best + maxDistance; r += 4f)
			{
				if (!terrain.HasWater(VectorUtils.XZ(pos + dir * r)))
				{
					// With the near edge at 12 and land again at 28, the middle lies at (12+28)/2
					// = 20 along dir; if no land is found, result keeps the bank point.
					result = pos + dir * ((best + r) * 0.5f);
					break;
				}
			}
		}
		// The water test samples one step past the near edge, where the water level must clear the
		// smoothed terrain by more than 1.
		hasWater = terrain.WaterLevel(VectorUtils.XZ(pos + dir * (best + 4f))) > terrain.SampleRawHeightSmooth(pos + dir * (best + 4f)) + 1f;
		// The result is dropped onto the terrain surface.
		result.y = terrain.SampleRawHeightSmooth(result);
		return true;
	}
}
