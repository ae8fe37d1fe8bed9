/*
 * Places props either one at a time (Single) or by painting with a brush texture (Brush), which
 * can also erase existing props. Per frame, OnToolLateUpdate captures the mouse ray and copies the
 * last simulated position and angle into cached fields for rendering, while OnToolGUI records
 * button state and queues placement and rotation actions on the simulation thread. SimulationStep
 * then raycasts with that ray, stores the hit position and placement errors, and in brush mode
 * calls ApplyBrush each step while exactly one mouse button is held. The render methods draw a
 * preview and footprint circle from the cached values. m_angle is kept in degrees and converted to
 * radians wherever a prop is placed or drawn.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;

/// <summary>
/// A tool component used to place props, either one at a time or with a brush.
/// </summary>
public class PropTool : ToolBase {
	/// <summary>
	/// The PropInfo for the prop that this instance of PropTool manages.
	/// </summary>
	public PropInfo m_prefab;
	/// <summary>
	/// Selects between single placement and brush painting; OnEnable and OnToolLateUpdate set the
	/// controller brush from it.
	/// </summary>
	public Mode m_mode;
	/// <summary>
	/// Rotation in degrees; DeltaAngle adds to it freely, while ToggleAngle wraps it back into the
	/// range 0 to below 360.
	/// </summary>
	public float m_angle;
	public Texture2D m_brush;
	public CursorInfo m_buildCursor;

    /// <summary>
    /// Maximum length of brush size. 
    /// </summary>
	public float m_brushSize = 200f;
    /// <summary>
    /// Scales the sampled brush value into a per-cell chance out of 10000 in ApplyBrush.
    /// </summary>
    public float m_strength = 0.1f; //strength for brushing. The larger this value is, the faster the brush density becomes high

    public enum Mode
    {
        Brush,
        Single
    }
    /// <summary>
    /// Contains old cache
    /// </summary>
    private PropInfo m_wasPrefab;

    /// <summary>
    /// variant property used for placing (null if not set)
    /// </summary>
    private PropInfo m_propInfo;

    /// <summary>
    /// mouse position
    /// </summary>
	private Vector3 m_mousePosition;

    /// <summary>
    /// mouse ray information
    /// </summary>
	private Ray m_mouseRay;

    /// <summary>
    /// Set to the camera's far clip plane so the raycast covers the whole visible depth.
    /// </summary>
    private float m_mouseRayLength;

    /// <summary>
    /// true if mouse left button down, false otherwise
    /// </summary>
	private bool m_mouseLeftDown;

    /// <summary>
    /// true if mouse right button down, false otherwise
    /// </summary>
	private bool m_mouseRightDown;

    /// <summary>
    /// current tool error information (during the last simulation step) 
    /// </summary>
	[NonSerialized]
    private ToolErrors m_placementErrors;

    /// <summary>
    /// true if the angle was changed by dragging while the right button was held.
    /// </summary>
    private bool m_angleChanged;

    /// <summary>
    /// true if the prop keeps a fixed height (placed on the edited object), false otherwise
    /// </summary>
	private bool m_fixedHeight;
	/// <summary>
	/// Copies of m_mousePosition and m_angle (in radians) taken in OnToolLateUpdate so rendering
	/// uses one consistent value per frame.
	/// </summary>
	private Vector3 m_cachedPosition;
	private float m_cachedAngle;
	private bool m_mouseRayValid;
	/// <summary>
	/// Shared by placement, variation choice and brush sampling; the preview code copies it so it
	/// can predict without advancing it.
	/// </summary>
	private Randomizer m_randomizer;

    /// <summary>
    /// Called when an instance of this script is created by the game and is awakening.
    /// </summary>
    protected override void Awake() {
		base.Awake ();
		// Seeded from the clock's ticks, so the random sequence differs between runs.
		this.m_randomizer = new Randomizer((int)DateTime.Now.Ticks);
	}

    /// <summary>
    /// Override for toolbase. Handles continues mouse events.
    /// </summary>
    /// <param name="e">information for current event</param>
    protected override void OnToolGUI(Event e) {
		// Any event inside the UI or other than a mouse press only updates release state here, so
		// clicks over UI never place props.
		if (m_toolController.IsInsideUI || e.type != EventType.MouseDown) {
			if (e.type == EventType.MouseUp) {
				if (e.button == 0) {
					m_mouseLeftDown = false;
				} else if (e.button == 1) {
					m_mouseRightDown = false;
					// A right click released without dragging rotates by one 45-degree step; a
					// drag already rotated the prop through DeltaAngle.
					if (m_mode == Mode.Single && !m_angleChanged) {
						SimulationManager.instance.AddAction(this.ToggleAngle());
					}
				}
			}
		} else if (e.button == 0) {
			this.m_mouseLeftDown = true;
			if (this.m_mode == Mode.Single) {
				// Queued on the simulation thread, where CreateProp checks the errors that
				// SimulationStep computed there.
				SimulationManager.instance.AddAction(this.CreateProp());
			}
		} else if (e.button == 1) {
			this.m_mouseRightDown = true;
			// Cleared on every right press so ToggleAngle fires on release only if no drag happens
			// in between.
			this.m_angleChanged = false;
		}
	}

	protected override void OnEnable() {
		base.OnEnable ();
		ToolCursor = m_buildCursor;
		m_toolController.ClearColliding();
		// Stays Pending until the next SimulationStep evaluates the placement.
		m_placementErrors = ToolErrors.Pending;
		if (m_mode == Mode.Brush) {
			m_toolController.SetBrush(m_brush, m_mousePosition, m_brushSize);
		} else {
			m_toolController.SetBrush(null, Vector3.zero, 1f);
		}
	}

	protected override void OnDisable() {
		base.OnDisable ();
		ToolCursor = null;
		m_toolController.SetBrush(null, Vector3.zero, 1f);
		m_mouseLeftDown = false;
		m_mouseRightDown = false;
		m_placementErrors = ToolErrors.Pending;
		// Blocks the raycast in SimulationStep until OnToolLateUpdate captures a fresh ray.
		m_mouseRayValid = false;
	}

	public override void RenderGeometry(RenderManager.CameraInfo cameraInfo) {
		PropInfo propInfo = this.m_propInfo;
		// The preview model is drawn only when placement is error-free and the cursor is visible
		// outside the UI.
		if (m_mode == Mode.Single && propInfo != null && m_placementErrors == ToolErrors.None && !m_toolController.IsInsideUI && Cursor.visible) {
			Randomizer randomizer = this.m_randomizer;
			// Works on a copy of the randomizer to predict the id the next prop will get, without
			// consuming values from m_randomizer.
			ushort num = PropManager.instance.m_props.NextFreeItem(ref randomizer);
			Randomizer randomizer2 = new Randomizer((int)num);
			// Scale seeded by that id; example: min 0.8, max 1.2 and a draw of 5000 give 0.8 +
			// 5000 × 0.4 × 0.0001 = 1.0.
			float scale = propInfo.m_minScale + (float)randomizer2.Int32(10000u) * (propInfo.m_maxScale - propInfo.m_minScale) * 0.0001f;
			Color color = propInfo.GetColor(ref randomizer2);
			InstanceID empty = new InstanceID();
			// Chooses the RenderInstance overload by what the prop needs: water and height maps,
			// only height maps, or neither.
			if (propInfo.m_requireWaterMap) {
				Texture heightMap, waterMap;
				Vector4 heightMapping, surfaceMapping;
				Vector4 waterMapping, waterSurfaceMapping;
				TerrainManager.instance.GetHeightMapping(m_cachedPosition, out heightMap, out heightMapping, out surfaceMapping);
				TerrainManager.instance.GetWaterMapping(m_cachedPosition, out waterMap, out waterMapping, out waterSurfaceMapping);
				PropInstance.RenderInstance(cameraInfo, propInfo, empty, m_cachedPosition, scale, m_cachedAngle, color, RenderManager.DefaultColorLocation, true, heightMap, heightMapping, surfaceMapping, waterMap, waterMapping, waterSurfaceMapping);
			} else if (propInfo.m_requireHeightMap) {
				Texture heightMap2;
				Vector4 heightMapping2, surfaceMapping2;
				TerrainManager.instance.GetHeightMapping(m_cachedPosition, out heightMap2, out heightMapping2, out surfaceMapping2);
				PropInstance.RenderInstance(cameraInfo, propInfo, empty, m_cachedPosition, scale, m_cachedAngle, color, RenderManager.DefaultColorLocation, true, heightMap2, heightMapping2, surfaceMapping2);
			} else {
				PropInstance.RenderInstance(cameraInfo, propInfo, empty, m_cachedPosition, scale, m_cachedAngle, color, RenderManager.DefaultColorLocation, true);
			}
		}
		base.RenderGeometry(cameraInfo);
	}

	public override void RenderOverlay(RenderManager.CameraInfo cameraInfo) {
		PropInfo propInfo = m_propInfo;
		if (m_mode == Mode.Single && propInfo != null && !m_toolController.IsInsideUI && Cursor.visible) {
			// Uses the error colour whenever any placement error is set, unlike RenderGeometry,
			// which draws nothing then.
			Color toolColor = GetToolColor(warning: false, m_placementErrors != ToolErrors.None);
			m_toolController.RenderColliding(cameraInfo, toolColor, toolColor, toolColor, toolColor, 0, 0);
			Randomizer randomizer = m_randomizer;
			ushort num = PropManager.instance.m_props.NextFreeItem(ref randomizer);
			Randomizer randomizer2 = new Randomizer(num);
			float scale = propInfo.m_minScale + (float)randomizer2.Int32(10000u) * (propInfo.m_maxScale - propInfo.m_minScale) * 0.0001f;
			PropTool.RenderOverlay(cameraInfo, propInfo, m_cachedPosition, scale, m_cachedAngle, toolColor);
		}
		base.RenderOverlay(cameraInfo);
	}

	public static void RenderOverlay(RenderManager.CameraInfo cameraInfo, PropInfo info, Vector3 position, float scale, float angle, Color color) {
		if (info == null) {
			return;
		}
		// Circle radius is the larger horizontal extent times scale, drawn across a vertical band
		// of 100 above and below the position.
		float num = Mathf.Max(info.m_generatedInfo.m_size.x, info.m_generatedInfo.m_size.z) * scale;
		ToolManager.instance.m_drawCallData.m_overlayCalls++;
		RenderManager.instance.OverlayEffect.DrawCircle(cameraInfo, color, position, num, position.y - 100f, position.y + 100f, false, true);
	}

	public static void CheckOverlayAlpha(PropInfo info, float scale, ref float alpha) {
		if (!(info == null)) {
			// Example: extent 8 at scale 1 gives 4, sqrt 2, cap 2/2 = 1; extent 32 gives 16, sqrt
			// 4, cap 0.5, so larger props fade the overlay more.
			float num = Mathf.Max(info.m_generatedInfo.m_size.x, info.m_generatedInfo.m_size.z) * scale * 0.5f;
			alpha = Mathf.Min(alpha, 2f / Mathf.Max(1f, Mathf.Sqrt(num)));
		}
	}

    /// <summary>
    /// Updates tool informations and reacts to user interactions
    /// </summary>
	protected override void OnToolUpdate() {
		PropInfo propInfo = this.m_propInfo;
		// Without a resolved variation there is nothing to describe, so the tool info is left as
		// it is.
		if ((object)propInfo == null) {
			return;
		}
		if (!m_toolController.IsInsideUI && Cursor.visible) {
			int constructionCost = propInfo.GetConstructionCost();
			if ((m_toolController.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None && constructionCost != 0) {
				// The cost is divided by 100 with integer division for display, so 1250 shows as
				// 12.
				string text = StringUtils.SafeFormat(Locale.Get("TOOL_CONSTRUCTION_COST"),constructionCost / 100);
				ShowToolInfo(show: true, text, m_cachedPosition);
			} else {
				ShowToolInfo(show: true, null, m_cachedPosition);
			}
		} else {
			ShowToolInfo(show: false, null, m_cachedPosition);
		}
		// Holding the right button and moving the mouse rotates by 10 degrees per unit of the
		// Mouse X axis, queued to the simulation thread.
		if (m_mode == Mode.Single && Input.GetKey(KeyCode.Mouse1)) {
			float axis = Input.GetAxis("Mouse X");
			if (axis != 0f) {
				m_angleChanged = true;
				SimulationManager.instance.AddAction(this.DeltaAngle(axis * 10f));
			}
		}
	}

    /// <summary>
    /// mouse ray and brush update
    /// </summary>
	protected override void OnToolLateUpdate() {
		Vector3 mousePosition = Input.mousePosition;
		// Captured here on the main thread because SimulationStep reads the ray on the simulation
		// thread.
		m_mouseRay = Camera.main.ScreenPointToRay(mousePosition);
		m_mouseRayLength = Camera.main.farClipPlane;
		// The ray is valid only when the cursor is visible and not over the UI; otherwise
		// SimulationStep reports RaycastFailed.
		m_mouseRayValid = (!m_toolController.IsInsideUI && Cursor.visible);
		if (m_mode == Mode.Brush) {
			m_toolController.SetBrush(m_brush, m_mousePosition, m_brushSize);
		} else {
			m_toolController.SetBrush(null, Vector3.zero, 1f);
		}
		m_cachedPosition = m_mousePosition;
		// Degrees to radians, since m_angle is stored in degrees.
		m_cachedAngle = m_angle * 0.0174532924f;
		ToolBase.OverrideInfoMode = false;
	}

	private System.Collections.IEnumerator CreateProp() {
		if (m_placementErrors == ToolErrors.None) {
			bool flag = true;
			// Money is only charged in game mode; editors place for free.
			bool flag2 = (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None;
			if (flag2) {
				int constructionCost = m_propInfo.GetConstructionCost();
				// FetchResource returns the amount actually taken, so placement proceeds only if
				// the full cost was paid or there is none.
				flag = (constructionCost == 0 || constructionCost == EconomyManager.instance.FetchResource(EconomyManager.Resource.Construction, constructionCost, m_propInfo.m_class));
			}
			ushort p;
			if (flag && PropManager.instance.CreateProp(out p, ref m_randomizer, m_propInfo, m_mousePosition, m_angle * 0.0174532924f, true)) {
				// In the asset editor the new prop keeps the fixed-height flag from the last
				// raycast; elsewhere a new variation is chosen for the next placement.
				if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None) {
					PropManager.instance.m_props.m_buffer[(int)p].FixedHeight = m_fixedHeight;
				} else {
					m_propInfo = m_prefab.GetVariation(ref m_randomizer);
				}
				PropTool.DispatchPlacementEffect(m_mousePosition, false);
			}
		}
		yield return 0;
	}

	public static void DispatchPlacementEffect(Vector3 pos, bool bulldozing) {
		EffectInfo effect;
		if (bulldozing) {
			effect = PropManager.instance.m_properties.m_bulldozeEffect;
		} else {
			effect = PropManager.instance.m_properties.m_placementEffect;
		}
		// Nothing is spawned when the properties hold no effect for this action.
		if ((object)effect != null) {
			EffectInfo.SpawnArea spawnArea = new EffectInfo.SpawnArea(pos, Vector3.up, 1f);
			EffectManager.instance.DispatchEffect(effect, spawnArea, Vector3.zero, 0f, 1f, AudioManager.instance.DefaultGroup, 0u, true);
		}
	}

	private System.Collections.IEnumerator DeltaAngle(float delta) {
		m_angle += delta;
		yield return 0;
	}

	private System.Collections.IEnumerator ToggleAngle() {
		// Steps back to the previous multiple of 45: 100 gives round(1.22) = 1, so 45; 0 gives -1,
		// so -45, wrapped to 315.
		m_angle = Mathf.Round(m_angle / 45f - 1f) * 45f;
		if (m_angle < 0f) {
			m_angle += 360f;
		}
		if (m_angle >= 360f) {
			m_angle -= 360f;
		}
		yield return 0;
	}

    /// <summary>
    /// This method is overloaded for tools only.
    /// Called on each simulation step; placement errors are checked here.
    /// </summary>
	public override void SimulationStep() {
		// With no prefab both cached infos are cleared, so RenderGeometry, RenderOverlay and
		// OnToolUpdate draw and show nothing.
		if ((object)m_prefab == null) {
			m_wasPrefab = null;
			m_propInfo = null;
			return;
		}
		// A new variation is picked only on first use or when the prefab changes, so the preview
		// stays stable between steps.
		if ((object)m_propInfo == null || (object)m_wasPrefab != (object)m_prefab) {
			m_wasPrefab = m_prefab;
			if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None) {
				m_propInfo = m_prefab;
			} else {
				m_propInfo = m_prefab.GetVariation(ref m_randomizer);
			}
		}
		RaycastInput input = new RaycastInput(m_mouseRay, m_mouseRayLength);
		if (this.m_mode == Mode.Single && (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None) {
			// In asset editor single mode the raycast may hit the object being edited, which also
			// sets the fixed-height flag below.
			input.m_currentEditObject = true;
		}
		ulong[] array;
		ulong[] array2;
		// EndColliding sits in a finally block so the controller leaves colliding state even if
		// the raycast or checks throw.
		m_toolController.BeginColliding(out array, out array2);
		try {
			ToolBase.RaycastOutput raycastOutput;
			if (m_mouseRayValid && ToolBase.RayCast(input, out raycastOutput)) {
				if (m_mode == Mode.Brush) {
					m_mousePosition = raycastOutput.m_hitPos;

					// Brush mode records only the object limit; per-prop collision checks happen
					// inside ApplyBrush.
					if (PropManager.instance.CheckLimits()) {
						m_placementErrors = ToolErrors.Pending;
					} else {
						m_placementErrors = ToolErrors.TooManyObjects;
					}
					// The brush runs only while exactly one button is down: left paints, right
					// erases.
					if (m_mouseLeftDown != m_mouseRightDown) {
						ApplyBrush();
					}
				} else if (this.m_mode == Mode.Single) {
					if (!raycastOutput.m_currentEditObject) {
						// Snaps to terrain detail height unless the hit is on the edited object,
						// which keeps its own height.
						raycastOutput.m_hitPos.y = TerrainManager.instance.SampleDetailHeight(raycastOutput.m_hitPos);
					}
					Randomizer randomizer = this.m_randomizer;
					// Predicts the next prop id the same way the render methods do, so the checked
					// scale matches the previewed one.
					ushort num = PropManager.instance.m_props.NextFreeItem(ref randomizer);

					ToolErrors toolErrors = PropTool.CheckPlacementErrors(this.m_propInfo, raycastOutput.m_hitPos, raycastOutput.m_currentEditObject, num, array, array2);
					
                    bool flag = (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None;
					if (flag) {
						int constructionCost = m_propInfo.GetConstructionCost();
						// PeekResource only checks funds without taking them; anything less than
						// the full cost flags NotEnoughMoney.
						if (constructionCost != 0 && constructionCost != EconomyManager.instance.PeekResource(EconomyManager.Resource.Construction, constructionCost)) {
							toolErrors |= ToolErrors.NotEnoughMoney;
						}
					}
					if (!PropManager.instance.CheckLimits()) {
						toolErrors |= ToolErrors.TooManyObjects;
					}
					this.m_mousePosition = raycastOutput.m_hitPos;
					this.m_placementErrors = toolErrors;
					// Carried to CreateProp, which stores it on the prop in the asset editor.
					this.m_fixedHeight = raycastOutput.m_currentEditObject;
				}//end else if main mode
			} else {
				// A hidden cursor, UI hover or missed ray all end here.
				m_placementErrors = ToolErrors.RaycastFailed;
			}
		} finally {
			m_toolController.EndColliding();
		}
	}

    /// <summary>
    /// check canonical placement errors
    /// </summary>
    /// <param name="info">The prop information component to place.</param>
    /// <param name="position">coordinate of prop</param>
    /// <param name="fixedHeight">If set to <c>true</c> fixed height.</param>
    /// <param name="id">prop id used to pick the scale</param>
    /// <param name="collidingSegmentBuffer">buffer receiving colliding segments</param>
    /// <param name="collidingBuildingBuffer">buffer receiving colliding buildings</param>
    /// <returns>list of placement error flags</returns>
    public static ToolErrors CheckPlacementErrors(PropInfo info, Vector3 position, bool fixedHeight, ushort id, ulong[] collidingSegmentBuffer, ulong[] collidingBuildingBuffer) {
		// Scale is derived from the prop id exactly as in the preview, so the collision height
		// matches what is drawn.
		Randomizer randomizer = new Randomizer((int)id);
		float num = info.m_minScale + (float)randomizer.Int32(10000u) * (info.m_maxScale - info.m_minScale) * 0.0001f;
		float num2 = info.m_generatedInfo.m_size.y * num;
		// Half-width of the footprint: a 0.6 by 0.6 square around the position.
		float num3 = 0.3f;
		Vector2 a = VectorUtils.XZ(position);
		Quad2 quad; quad = new Quad2();
		quad.a = a + new Vector2(-num3, -num3);
		quad.b = a + new Vector2(-num3, num3);
		quad.c = a + new Vector2(num3, num3);
		quad.d = a + new Vector2(num3, -num3);
		float minY = position.y;
		float maxY = position.y + num2;
		// Props on the edited object test as Elevated instead of Terrain.
		ItemClass.CollisionType collisionType = ItemClass.CollisionType.Terrain;
		if (fixedHeight) {
			collisionType = ItemClass.CollisionType.Elevated;
		}
		ToolErrors toolErrors = ToolErrors.None;
		// Prop and tree overlaps can be switched off, while network overlaps always count and
		// building overlaps count outside the asset editor.
		if (!ToolManager.instance.m_properties.m_disablePropCollisions) {
			if (PropManager.instance.OverlapQuad(quad, minY, maxY, collisionType, 0, 0)) {
				toolErrors |= ToolErrors.ObjectCollision;
			}
			if (TreeManager.instance.OverlapQuad(quad, minY, maxY, collisionType, 0, 0u)) {
				toolErrors |= ToolErrors.ObjectCollision;
			}
		}
		if (NetManager.instance.OverlapQuad(quad, minY, maxY, collisionType, info.m_class.m_layer, 0, 0, 0, collidingSegmentBuffer)) {
			toolErrors |= ToolErrors.ObjectCollision;
		}
		if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) == ItemClass.Availability.None && BuildingManager.instance.OverlapQuad(quad, minY, maxY, collisionType, info.m_class.m_layer, 0, 0, 0, collidingBuildingBuffer)) {
			toolErrors |= ToolErrors.ObjectCollision;
		}
		// Props that do not need the water map cannot be placed where there is water.
		if (!info.m_requireWaterMap && TerrainManager.instance.HasWater(a)) {
			toolErrors |= ToolErrors.CannotBuildOnWater;
		}
		if (GameAreaManager.instance.QuadOutOfArea(quad)) {
			toolErrors |= ToolErrors.OutOfArea;
		}
		return toolErrors;
	}

    /// <summary>
    /// Primary loop that apply brush to the current selector area. 
    /// Paste props for the selector 
    /// </summary>
    private void ApplyBrush() {
        //reference brush data
		float[] brushData = this.m_toolController.BrushData;

        //half of the brush size
        float spacing = this.m_brushSize * 0.5f;

        //size of a grid cell
        float gap = 64f;

        //count grid cells per row+column
		int num = 270;

        //current props buffer data
        PropInstance[] buffer = PropManager.instance.m_props.m_buffer;

        //grid for current props
        ushort[] propGrid = PropManager.instance.m_propGrid;

        //brush strength
        float strength = m_strength;

		Vector3 mousePosition = this.m_mousePosition;

		// Converts world coordinates to 64-unit cells on a 270-cell grid centred at the origin;
		// example: x 0 and half-size 100 give columns int(133.44) = 133 to int(136.56) = 136.
		int num2 = Mathf.Max((int)((mousePosition.x - spacing) / gap + (float)num * 0.5f), 0);
		int num3 = Mathf.Max((int)((mousePosition.z - spacing) / gap + (float)num * 0.5f), 0);
		int num4 = Mathf.Min((int)((mousePosition.x + spacing) / gap + (float)num * 0.5f), num - 1);
		int num5 = Mathf.Min((int)((mousePosition.z + spacing) / gap + (float)num * 0.5f), num - 1);
		for (int i = num3; i <= num5; i++) {
			// Distance from the brush's lower edge to the cell centre, then scaled into the
			// 64-sample brush texture (num7), clamped to 0–63 at both neighbours.
			float num6 = ((float)i - (float)num * 0.5f + 0.5f) * gap - mousePosition.z + spacing;
			float num7 = num6 / this.m_brushSize * 64f - 0.5f;
			int num8 = Mathf.Clamp(Mathf.FloorToInt(num7), 0, 63);
			int num9 = Mathf.Clamp(Mathf.CeilToInt(num7), 0, 63);
			for (int j = num2; j <= num4; j++) {
				float num10 = ((float)j - (float)num * 0.5f + 0.5f) * gap - mousePosition.x + spacing;
				float num11 = num10 / this.m_brushSize * 64f - 0.5f;
				int num12 = Mathf.Clamp(Mathf.FloorToInt(num11), 0, 63);
				int num13 = Mathf.Clamp(Mathf.CeilToInt(num11), 0, 63);
                // Bilinear sampling: the four surrounding brush texels are blended along x, then
                // along z.
                float num14 = brushData[num8*64+num12];
                float num15 = brushData[num8*64+num13];
                float num16 = brushData[num9*64+num12];
                float num17 = brushData[num9*64+num13];
                float num18 = num14 + (num15 - num14) * (num11 - (float)num12);
                float num19 = num16 + (num17 - num16) * (num11 - (float)num12);
                float num20 = num18 + (num19 - num18) * (num7 - (float)num8);
				// Chance out of 10000 for this cell; example: strength 0.1 and brush value 1 give
				// 0.1 × 1.0 × 10000 = 1000, so 10%; values at or below about 0.17 give zero or
				// less and never act.
				int num21 = (int)(strength * (num20 * 1.2f - 0.2f) * 10000f);
				if (m_mouseLeftDown && (object)this.m_prefab != null) {
					if (m_randomizer.Int32(10000u) < num21) {
						PropInfo propInfo;
						if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None) {
							propInfo = m_prefab;
						} else {
							propInfo = m_prefab.GetVariation(ref m_randomizer);
						}
						Vector3 vector;
						// Random point inside the cell, offset from the cell's lower corner by up
						// to 64 units on each axis.
						vector.x = ((float)j - (float)num * 0.5f) * gap;
						vector.z = ((float)i - (float)num * 0.5f) * gap;
						vector.x += ((float)m_randomizer.Int32(10000u) + 0.5f) * (gap / 10000f);
						vector.z += ((float)m_randomizer.Int32(10000u) + 0.5f) * (gap / 10000f);
						vector.y = 0f;
						float num22;
						float num23;
						vector.y = TerrainManager.instance.SampleDetailHeight(vector, out num22, out num23);
						// Random rotation from 0 to just under 2π radians.
						float num24 = (float)m_randomizer.Int32(10000u) * 0.0006283185f;
						// Rejects slopes steeper than a random threshold between 0 and 0.5, so
						// steeper ground gets fewer props.
						if (Mathf.Max(Mathf.Abs(num22), Mathf.Abs(num23)) < (float)m_randomizer.Int32(10000u) * 0.00005f) {
							Randomizer randomizer = this.m_randomizer;
							ushort id = PropManager.instance.m_props.NextFreeItem(ref randomizer);
							Randomizer randomizer2 = new Randomizer((int)id);
							float num25 = this.m_propInfo.m_minScale + (float)randomizer2.Int32(10000u) * (this.m_propInfo.m_maxScale - this.m_propInfo.m_minScale) * 0.0001f;
							float num26 = this.m_propInfo.m_generatedInfo.m_size.y * num25;
							// Half-size 4.5 for tree, network, building, water and area checks,
							// while existing props use a wider 8-unit half-size so brushed props
							// stay spread out.
							float num27 = 4.5f;
							Vector2 a = VectorUtils.XZ(vector);
							Quad2 quad; quad = new Quad2();
							quad.a = a + new Vector2(-num27, -num27);
							quad.b = a + new Vector2(-num27, num27);
							quad.c = a + new Vector2(num27, num27);
							quad.d = a + new Vector2(num27, -num27);
							Quad2 quad2; quad2 = new Quad2();
							quad2.a = a + new Vector2(-8f, -8f);
							quad2.b = a + new Vector2(-8f, 8f);
							quad2.c = a + new Vector2(8f, 8f);
							quad2.d = a + new Vector2(8f, -8f);
							float minY = vector.y;
							float maxY = vector.y + num26;
							ItemClass.CollisionType collisionType = ItemClass.CollisionType.Terrain;
							if (PropManager.instance.OverlapQuad(quad2, minY, maxY, collisionType, 0, 0)) {
								// Each failed check skips to the next cell in the row without
								// placing anything.
								continue;
							}
							if (TreeManager.instance.OverlapQuad(quad, minY, maxY, collisionType, 0, 0u)) {
								continue;
							}
							if (NetManager.instance.OverlapQuad(quad, minY, maxY, collisionType, propInfo.m_class.m_layer, 0, 0, 0)) {
								continue;
							}
							if (BuildingManager.instance.OverlapQuad(quad, minY, maxY, collisionType, propInfo.m_class.m_layer, 0, 0, 0)) {
								continue;
							}
							if (!propInfo.m_requireWaterMap && TerrainManager.instance.HasWater(a)) {
								continue;
							}
							if (GameAreaManager.instance.QuadOutOfArea(quad)) {
								continue;
							}
							ushort p;
							// Places with the random rotation; a failed create leaves the cell
							// empty.
							if (PropManager.instance.CreateProp(out p, ref this.m_randomizer, propInfo, vector, num24, false)) {
							}
						}
					}
				} else if (this.m_mouseRightDown || (object)this.m_prefab == null) {
					// Erases by walking this cell's linked list of props, reading the next link
					// before a release can change it.
					ushort num28 = propGrid[i * num + j];
					int num29 = 0;
					while (num28 != 0) {
						ushort nextGridProp = buffer[(int)num28].m_nextGridProp;
						if (m_randomizer.Int32(10000u) < num21) {
							PropManager.instance.ReleaseProp(num28);
						}
						num28 = nextGridProp;
						// Stops after 65536 steps so a corrupted, cyclic list cannot loop forever,
						// logging the stack.
						if (++num29 >= 65536) {
							CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
							break;
						}
					}
				}
			}//end for j
		}//end for i
	}

	/// <summary>
	/// Returns the errors from the last SimulationStep, including Pending before the first
	/// evaluation.
	/// </summary>
	public override ToolErrors GetErrors() {
		return this.m_placementErrors;
	}
}
