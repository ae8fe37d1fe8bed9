/*
 * Places and removes trees under the mouse, either one at a time or by painting with a textured
 * brush. OnToolLateUpdate captures the mouse ray and publishes the last hit position for
 * rendering. SimulationStep raycasts, picks the tree variation and computes m_placementErrors. A
 * click in single mode queues CreateTree on the simulation, and it builds only when those errors
 * are None. Brush painting runs inside SimulationStep while exactly one mouse button is held.
 * Previews and CheckPlacementErrors derive scale from the next free tree id.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class TreeTool : ToolBase
{
	public enum Mode
	{
		Brush,
		Single
	}

	public TreeInfo m_prefab;

	public Mode m_mode;

	public float m_brushSize = 200f;

	public float m_strength = 0.1f;

	public Texture2D m_brush;

	public CursorInfo m_buildCursor;

	private TreeInfo m_wasPrefab;

	private TreeInfo m_treeInfo;

	private Vector3 m_mousePosition;

	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseLeftDown;

	private bool m_mouseRightDown;

	[NonSerialized]
	private ToolErrors m_placementErrors;

	private bool m_fixedHeight;

	private Vector3 m_cachedPosition;

	private bool m_mouseRayValid;

	private Randomizer m_randomizer;

	protected override void Awake()
	{
		base.Awake();
		// Seeded from the clock, so variations and brush scatter differ between sessions.
		m_randomizer = new Randomizer((int)DateTime.Now.Ticks);
	}

	protected override void OnToolGUI(Event e)
	{
		// Presses over UI are ignored, but releases are handled anywhere, so a drag that ends over
		// UI still clears the button flags.
		if (!m_toolController.IsInsideUI && e.type == EventType.MouseDown)
		{
			if (e.button == 0)
			{
				m_mouseLeftDown = true;
				if (m_mode == Mode.Single)
				{
					// Placement happens on the simulation thread; the queued coroutine reads the
					// errors that SimulationStep last computed.
					SimulationManager.instance.AddAction(CreateTree());
				}
			}
			else if (e.button == 1)
			{
				m_mouseRightDown = true;
			}
		}
		else if (e.type == EventType.MouseUp)
		{
			if (e.button == 0)
			{
				m_mouseLeftDown = false;
			}
			else if (e.button == 1)
			{
				m_mouseRightDown = false;
			}
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		base.ToolCursor = m_buildCursor;
		m_toolController.ClearColliding();
		m_placementErrors = ToolErrors.Pending;
		if (m_mode == Mode.Brush)
		{
			m_toolController.SetBrush(m_brush, m_mousePosition, m_brushSize);
		}
		else
		{
			m_toolController.SetBrush(null, Vector3.zero, 1f);
		}
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		base.ToolCursor = null;
		m_toolController.SetBrush(null, Vector3.zero, 1f);
		m_mouseLeftDown = false;
		m_mouseRightDown = false;
		m_placementErrors = ToolErrors.Pending;
		m_mouseRayValid = false;
	}

	public override void RenderGeometry(RenderManager.CameraInfo cameraInfo)
	{
		TreeInfo treeInfo = m_treeInfo;
		// The preview is drawn only when the last simulation step found no errors and the cursor
		// is over the world.
		if (m_mode == Mode.Single && treeInfo != null && m_placementErrors == ToolErrors.None && !m_toolController.IsInsideUI && Cursor.visible)
		{
			Randomizer randomizer = m_randomizer;
			// Peeks the next free tree id and seeds a second randomizer with it. Scale maps a draw
			// of 0..9999 into the min–max range: min 0.8, max 1.2 and a draw of 5000 give 1.0.
			// Brightness takes the next draw the same way.
			uint newID = TreeManager.instance.m_trees.NextFreeItem(ref randomizer);
			Randomizer randomizer2 = new Randomizer(newID);
			float scale = treeInfo.m_minScale + (float)randomizer2.Int32(10000u) * (treeInfo.m_maxScale - treeInfo.m_minScale) * 0.0001f;
			float brightness = treeInfo.m_minBrightness + (float)randomizer2.Int32(10000u) * (treeInfo.m_maxBrightness - treeInfo.m_minBrightness) * 0.0001f;
			TreeInstance.RenderInstance(null, treeInfo, m_cachedPosition, scale, brightness, RenderManager.DefaultColorLocation);
		}
		base.RenderGeometry(cameraInfo);
	}

	public override void RenderOverlay(RenderManager.CameraInfo cameraInfo)
	{
		TreeInfo treeInfo = m_treeInfo;
		if (m_mode == Mode.Single && treeInfo != null)
		{
			if (!m_toolController.IsInsideUI && Cursor.visible)
			{
				// Colliding segments and buildings are tinted with the tool color, which switches
				// to the error color when any placement error is set.
				Color toolColor = GetToolColor(false, m_placementErrors != 0);
				m_toolController.RenderColliding(cameraInfo, toolColor, toolColor, toolColor, toolColor, 0, 0);
				Randomizer randomizer = m_randomizer;
				uint newID = TreeManager.instance.m_trees.NextFreeItem(ref randomizer);
				Randomizer randomizer2 = new Randomizer(newID);
				float scale = treeInfo.m_minScale + (float)randomizer2.Int32(10000u) * (treeInfo.m_maxScale - treeInfo.m_minScale) * 0.0001f;
				RenderOverlay(cameraInfo, treeInfo, m_cachedPosition, scale, toolColor);
			}
		}
		base.RenderOverlay(cameraInfo);
	}

	/// <summary>
	/// Circle size is the larger horizontal extent of the tree mesh times scale, drawn across 100
	/// units above and below the position.
	/// </summary>
	public static void RenderOverlay(RenderManager.CameraInfo cameraInfo, TreeInfo info, Vector3 position, float scale, Color color)
	{
		if (!(info == null))
		{
			float size = Mathf.Max(info.m_generatedInfo.m_size.x, info.m_generatedInfo.m_size.z) * scale;
			ToolManager.instance.m_drawCallData.m_overlayCalls++;
			RenderManager.instance.OverlayEffect.DrawCircle(cameraInfo, color, position, size, position.y - 100f, position.y + 100f, false, true);
		}
	}

	/// <summary>
	/// Caps alpha at 2 divided by the square root of half the scaled extent, and radii up to 1
	/// leave the cap at 2. For radius 16 the cap is 0.5, so larger trees get fainter overlays.
	/// </summary>
	public static void CheckOverlayAlpha(TreeInfo info, float scale, ref float alpha)
	{
		if (!(info == null))
		{
			float radius = Mathf.Max(info.m_generatedInfo.m_size.x, info.m_generatedInfo.m_size.z) * scale * 0.5f;
			alpha = Mathf.Min(alpha, 2f / Mathf.Max(1f, Mathf.Sqrt(radius)));
		}
	}

	protected override void OnToolUpdate()
	{
		TreeInfo treeInfo = m_treeInfo;
		if ((object)treeInfo != null)
		{
			if (!m_toolController.IsInsideUI && Cursor.visible)
			{
				int constructionCost = treeInfo.GetConstructionCost();
				// Cost is shown only in game mode and only when nonzero, divided by 100 in integer
				// math: 2500 shows as 25.
				if ((m_toolController.m_mode & ItemClass.Availability.Game) != 0 && constructionCost != 0)
				{
					string text = StringUtils.SafeFormat(Locale.Get("TOOL_CONSTRUCTION_COST"), constructionCost / 100);
					ShowToolInfo(true, text, m_cachedPosition);
				}
				else
				{
					ShowToolInfo(true, null, m_cachedPosition);
				}
			}
			else
			{
				ShowToolInfo(false, null, m_cachedPosition);
			}
		}
	}

	protected override void OnToolLateUpdate()
	{
		Vector3 mousePosition = Input.mousePosition;
		// The ray and its validity are captured here and consumed by SimulationStep.
		// m_cachedPosition takes the position the simulation last hit, so rendering and tool info
		// use one value per frame.
		m_mouseRay = Camera.main.ScreenPointToRay(mousePosition);
		m_mouseRayLength = Camera.main.farClipPlane;
		m_mouseRayValid = (!m_toolController.IsInsideUI && Cursor.visible);
		if (m_mode == Mode.Brush)
		{
			m_toolController.SetBrush(m_brush, m_mousePosition, m_brushSize);
		}
		else
		{
			m_toolController.SetBrush(null, Vector3.zero, 1f);
		}
		m_cachedPosition = m_mousePosition;
		OverrideInfoMode = false;
	}

	private IEnumerator CreateTree()
	{
		// Runs on the simulation. In game mode the cost is withdrawn first, and placement goes
		// ahead only if FetchResource returns the full amount.
		if (m_placementErrors == ToolErrors.None)
		{
			bool checkFunds = true;
			if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None)
			{
				int constructionCost = m_treeInfo.GetConstructionCost();
				if (constructionCost != 0)
				{
					checkFunds = (constructionCost == EconomyManager.instance.FetchResource(EconomyManager.Resource.Construction, constructionCost, m_treeInfo.m_class));
				}
			}
			if (checkFunds && Singleton<TreeManager>.instance.CreateTree(out uint tree, ref m_randomizer, m_treeInfo, m_mousePosition, true))
			{
				// In the asset editor the new tree keeps a fixed height when it was placed on the
				// edited object. Elsewhere a fresh variation is picked for the next placement.
				if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
				{
					TreeManager.instance.m_trees.m_buffer[tree].FixedHeight = m_fixedHeight;
				}
				else
				{
					this.m_treeInfo = m_prefab.GetVariation(ref m_randomizer);
				}
				DispatchPlacementEffect(m_mousePosition, false);
			}
		}
		yield return 0;
	}

	public static void DispatchPlacementEffect(Vector3 pos, bool bulldozing)
	{
		EffectInfo effectInfo;
		if (bulldozing)
		{
			effectInfo = TreeManager.instance.m_properties.m_bulldozeEffect;
		}
		else
		{
			effectInfo = TreeManager.instance.m_properties.m_placementEffect;
		}
		// Nothing is spawned when TreeProperties left the chosen effect unset.
		if ((object)effectInfo != null)
		{
			EffectInfo.SpawnArea spawnArea = new EffectInfo.SpawnArea(pos, Vector3.up, 1f);
			EffectManager.instance.DispatchEffect(effectInfo, spawnArea, Vector3.zero, 0f, 1f, AudioManager.instance.DefaultGroup, 0u, true);
		}
	}

	public override void SimulationStep()
	{
		// m_wasPrefab remembers the prefab that m_treeInfo came from, so a new variation is chosen
		// only when the prefab changes or none is chosen yet. The asset editor uses the prefab
		// itself.
		if ((object)m_prefab == null)
		{
			m_wasPrefab = null;
			m_treeInfo = null;
		}
		else
		{
			if ((object)m_treeInfo == null || (object)m_wasPrefab != (object)m_prefab)
			{
				m_wasPrefab = m_prefab;
				if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
				{
					m_treeInfo = m_prefab;
				}
				else
				{
					m_treeInfo = m_prefab.GetVariation(ref m_randomizer);
				}
			}
			RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
			// In asset-editor single mode the raycast may hit the object being edited, which later
			// sets m_fixedHeight.
			if (m_mode == Mode.Single && (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
			{
				input.m_currentEditObject = true;
			}
			ulong[] collidingSegments;
			ulong[] collidingBuildings;
			// BeginColliding hands out the buffers the overlap checks receive. The finally block
			// pairs it with EndColliding even when a check throws.
			m_toolController.BeginColliding(out collidingSegments, out collidingBuildings);
			try
			{
				if (m_mouseRayValid && RayCast(input, out RaycastOutput output))
				{
					if (m_mode == Mode.Brush)
					{
						m_mousePosition = output.m_hitPos;
						if (Singleton<TreeManager>.instance.CheckLimits())
						{
							// Brush mode reports only the tree limit; per-tree collisions are
							// checked inside ApplyBrush.
							m_placementErrors = ToolErrors.Pending;
						}
						else
						{
							m_placementErrors = ToolErrors.TooManyObjects;
						}
						// Painting needs exactly one button: left plants, right removes, and both
						// together do nothing.
						if (m_mouseLeftDown != m_mouseRightDown)
						{
							ApplyBrush();
						}
					}
					else if (m_mode == Mode.Single)
					{
						if (!output.m_currentEditObject)
						{
							// Terrain hits snap to the detailed height, while hits on the edited
							// object keep their raycast height.
							output.m_hitPos.y = Singleton<TerrainManager>.instance.SampleDetailHeight(output.m_hitPos);
						}
						Randomizer randomizer = m_randomizer;
						uint newID = TreeManager.instance.m_trees.NextFreeItem(ref randomizer);
						ToolErrors toolErrors = CheckPlacementErrors(this.m_treeInfo, output.m_hitPos, output.m_currentEditObject, newID, collidingSegments, collidingBuildings);
						if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None)
						{
							int constructionCost = m_treeInfo.GetConstructionCost();
							// PeekResource checks the cost without spending it. A shortfall adds
							// NotEnoughMoney to the collision errors without replacing them.
							if (constructionCost != 0 && constructionCost != EconomyManager.instance.PeekResource(EconomyManager.Resource.Construction, constructionCost))
							{
								toolErrors |= ToolErrors.NotEnoughMoney;
							}
						}
						if (!Singleton<TreeManager>.instance.CheckLimits())
						{
							toolErrors |= ToolErrors.TooManyObjects;
						}
						m_mousePosition = output.m_hitPos;
						m_placementErrors = toolErrors;
						m_fixedHeight = output.m_currentEditObject;
					}
				}
				else
				{
					// A missed ray or a cursor over UI leaves RaycastFailed, which also blocks
					// CreateTree.
					m_placementErrors = ToolErrors.RaycastFailed;
				}
			}
			finally
			{
				m_toolController.EndColliding();
			}
		}
	}

	public static ToolErrors CheckPlacementErrors(TreeInfo info, Vector3 position, bool fixedHeight, uint id, ulong[] collidingSegmentBuffer, ulong[] collidingBuildingBuffer)
	{
		// Scale comes from the id just as in the previews, so the checked height matches the
		// preview. The footprint is a 0.6 by 0.6 square centred on the position, from the base up
		// to the scaled mesh height.
		Randomizer randomizer = new Randomizer(id);
		float scale = info.m_minScale + (float)randomizer.Int32(10000u) * (info.m_maxScale - info.m_minScale) * 0.0001f;
		float height = info.m_generatedInfo.m_size.y * scale;
		float halfSize = 0.3f;
		Vector2 vector = VectorUtils.XZ(position);
		Quad2 quad = default(Quad2);
		quad.a = vector + new Vector2(-halfSize, -halfSize);
		quad.b = vector + new Vector2(-halfSize, halfSize);
		quad.c = vector + new Vector2(halfSize, halfSize);
		quad.d = vector + new Vector2(halfSize, -halfSize);
		float minY = position.y;
		float maxY = position.y + height;
		ItemClass.CollisionType collisionType = ItemClass.CollisionType.Terrain;
		// Trees placed on the edited object collide as elevated items instead of terrain items.
		if (fixedHeight)
		{
			collisionType = ItemClass.CollisionType.Elevated;
		}
		ToolErrors toolErrors = ToolErrors.None;
		// A tool setting can switch off prop and tree overlaps. Network, water and area checks
		// always run, and building checks run outside the asset editor. Each hit ORs in a flag, so
		// several errors can be reported together.
		if (!Singleton<ToolManager>.instance.m_properties.m_disablePropCollisions)
		{
			if (Singleton<PropManager>.instance.OverlapQuad(quad, minY, maxY, collisionType, 0, 0))
			{
				toolErrors |= ToolErrors.ObjectCollision;
			}
			if (Singleton<TreeManager>.instance.OverlapQuad(quad, minY, maxY, collisionType, 0, 0u))
			{
				toolErrors |= ToolErrors.ObjectCollision;
			}
		}
		if (Singleton<NetManager>.instance.OverlapQuad(quad, minY, maxY, collisionType, info.m_class.m_layer, 0, 0, 0, collidingSegmentBuffer))
		{
			toolErrors |= ToolErrors.ObjectCollision;
		}
		if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) == ItemClass.Availability.None && Singleton<BuildingManager>.instance.OverlapQuad(quad, minY, maxY, collisionType, info.m_class.m_layer, 0, 0, 0, collidingBuildingBuffer))
		{
			toolErrors |= ToolErrors.ObjectCollision;
		}
		if (Singleton<TerrainManager>.instance.HasWater(vector))
		{
			toolErrors |= ToolErrors.CannotBuildOnWater;
		}
		if (Singleton<GameAreaManager>.instance.QuadOutOfArea(quad))
		{
			toolErrors |= ToolErrors.OutOfArea;
		}
		return toolErrors;
	}

	private void ApplyBrush()
	{
		// Walks every tree-grid cell touched by the brush square. With 540 cells of 32 units
		// centred on the origin, a 200-unit brush at x = 0 spans columns (int)(−100/32 + 270) =
		// 266 to (int)(100/32 + 270) = 273, clamped to 0..539.
		float[] brushData = m_toolController.BrushData;
		float halfSize = m_brushSize * 0.5f;
		float cellSize = 32f;
		int gridResolution = 540;
		TreeInstance[] buffer = TreeManager.instance.m_trees.m_buffer;
		uint[] treeGrid = TreeManager.instance.m_treeGrid;
		float strength = m_strength;
		Vector3 mousePosition = m_mousePosition;
		int minX = Mathf.Max((int)((mousePosition.x - halfSize) / cellSize + (float)gridResolution * 0.5f), 0);
		int minZ = Mathf.Max((int)((mousePosition.z - halfSize) / cellSize + (float)gridResolution * 0.5f), 0);
		int maxX = Mathf.Min((int)((mousePosition.x + halfSize) / cellSize + (float)gridResolution * 0.5f), gridResolution - 1);
		int maxZ = Mathf.Min((int)((mousePosition.z + halfSize) / cellSize + (float)gridResolution * 0.5f), gridResolution - 1);
		for (int i = minZ; i <= maxZ; i++)
		{
			// Maps the cell centre into the 64 by 64 brush texture and blends the four nearest
			// samples bilinearly. A cell centred under the mouse gives 31.5, which blends samples
			// 31 and 32 equally.
			float cellZ = ((float)i - (float)gridResolution * 0.5f + 0.5f) * cellSize;
			float brushZ = (cellZ - mousePosition.z + halfSize) / m_brushSize * 64f - 0.5f;
			int brushZ0 = Mathf.Clamp(Mathf.FloorToInt(brushZ), 0, 63);
			int brushZ1 = Mathf.Clamp(Mathf.CeilToInt(brushZ), 0, 63);
			for (int j = minX; j <= maxX; j++)
			{
				float cellX = ((float)j - (float)gridResolution * 0.5f + 0.5f) * cellSize;
				float brushX = (cellX - mousePosition.x + halfSize) / m_brushSize * 64f - 0.5f;
				int brushX0 = Mathf.Clamp(Mathf.FloorToInt(brushX), 0, 63);
				int brushX1 = Mathf.Clamp(Mathf.CeilToInt(brushX), 0, 63);
				float brush00 = brushData[brushZ0 * 64 + brushX0];
				float brush01 = brushData[brushZ0 * 64 + brushX1];
				float brush10 = brushData[brushZ1 * 64 + brushX0];
				float brush11 = brushData[brushZ1 * 64 + brushX1];
				float top = brush00 + (brush01 - brush00) * (brushX - (float)brushX0);
				float bottom = brush10 + (brush11 - brush10) * (brushX - (float)brushX0);
				float brushValue = top + (bottom - top) * (brushZ - (float)brushZ0);
				// The chance is compared with a draw against 10000. Strength 0.1 and brush value 1
				// give 1000, a 10 percent chance per cell per step. Brush values below 1/6 make
				// the chance negative.
				int chance = (int)(strength * (brushValue * 1.2f - 0.2f) * 10000f);
				if (m_mouseLeftDown && (object)m_prefab != null)
				{
					if (m_randomizer.Int32(10000u) < chance)
					{
						TreeInfo treeInfo;
						if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
						{
							treeInfo = m_prefab;
						}
						else
						{
							treeInfo = m_prefab.GetVariation(ref m_randomizer);
						}
						Vector3 position = default(Vector3);
						// The tree lands at a random point inside the cell's 32-unit square, not
						// at its centre.
						position.x = ((float)j - (float)gridResolution * 0.5f) * cellSize;
						position.z = ((float)i - (float)gridResolution * 0.5f) * cellSize;
						position.x += ((float)m_randomizer.Int32(10000u) + 0.5f) * (cellSize / 10000f);
						position.z += ((float)m_randomizer.Int32(10000u) + 0.5f) * (cellSize / 10000f);
						position.y = 0f;
						position.y = TerrainManager.instance.SampleDetailHeight(position, out float slopeX, out float slopeZ);
						// The slope must beat a random threshold of up to about 0.5, so steep
						// ground gets fewer trees; a slope of 0.25 passes roughly half the draws.
						if (Mathf.Max(Mathf.Abs(slopeX), Mathf.Abs(slopeZ)) < (float)m_randomizer.Int32(10000u) * 5E-05f)
						{
							Randomizer randomizer = m_randomizer;
							uint newID = TreeManager.instance.m_trees.NextFreeItem(ref randomizer);
							Randomizer randomizer2 = new Randomizer(newID);
							float scale = this.m_treeInfo.m_minScale + (float)randomizer2.Int32(10000u) * (this.m_treeInfo.m_maxScale - this.m_treeInfo.m_minScale) * 0.0001f;
							float height = this.m_treeInfo.m_generatedInfo.m_size.y * scale;
							// Planted trees need a clear 9 by 9 square against props, networks and
							// buildings and 16 by 16 against other trees. They must also avoid
							// water and stay inside the game area, and failures are skipped
							// silently.
							float quadSize = 4.5f;
							Vector2 vector = VectorUtils.XZ(position);
							Quad2 quad = default(Quad2);
							quad.a = vector + new Vector2(-quadSize, -quadSize);
							quad.b = vector + new Vector2(-quadSize, quadSize);
							quad.c = vector + new Vector2(quadSize, quadSize);
							quad.d = vector + new Vector2(quadSize, -quadSize);
							Quad2 treeQuad = default(Quad2);
							treeQuad.a = vector + new Vector2(-8f, -8f);
							treeQuad.b = vector + new Vector2(-8f, 8f);
							treeQuad.c = vector + new Vector2(8f, 8f);
							treeQuad.d = vector + new Vector2(8f, -8f);
							float minY = position.y;
							float maxY = position.y + height;
							ItemClass.CollisionType collisionType = ItemClass.CollisionType.Terrain;
							if (!Singleton<PropManager>.instance.OverlapQuad(quad, minY, maxY, collisionType, 0, 0) && !Singleton<TreeManager>.instance.OverlapQuad(treeQuad, minY, maxY, collisionType, 0, 0u) && !Singleton<NetManager>.instance.OverlapQuad(quad, minY, maxY, collisionType, treeInfo.m_class.m_layer, 0, 0, 0) && !Singleton<BuildingManager>.instance.OverlapQuad(quad, minY, maxY, collisionType, treeInfo.m_class.m_layer, 0, 0, 0) && !Singleton<TerrainManager>.instance.HasWater(vector) && !Singleton<GameAreaManager>.instance.QuadOutOfArea(quad))
							{
								Singleton<TreeManager>.instance.CreateTree(out uint _, ref m_randomizer, treeInfo, position, false);
							}
						}
					}
				}
				else if (m_mouseRightDown || (object)m_prefab == null)
				{
					// Walks the cell's linked list of trees, reading the next link before a
					// possible release, and removes each tree with the same chance used for
					// planting.
					uint treeID = treeGrid[i * gridResolution + j];
					int counter = 0;
					while (treeID != 0)
					{
						uint nextGridTree = buffer[treeID].m_nextGridTree;
						if (m_randomizer.Int32(10000u) < chance)
						{
							TreeManager.instance.ReleaseTree(treeID);
						}
						treeID = nextGridTree;
						// Stops after 262144 steps and logs an error, so a corrupted chain cannot
						// loop forever.
						if (++counter >= 262144)
						{
							CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
							break;
						}
					}
				}
			}
		}
	}

	public override ToolErrors GetErrors()
	{
		return m_placementErrors;
	}
}
