/*
 * Lets the player or scenario editor pick a point on the terrain and spawn the selected disaster
 * there. OnToolLateUpdate captures the mouse ray and copies the latest simulation results into
 * cached fields. SimulationStep raycasts with that ray, collects placement errors, and picks the
 * angle and intensity. Clicks queue CreateDisaster, DeltaAngle or ToggleAngle as simulation
 * actions, while rendering reads only the cached position and angle. After a game-mode spawn,
 * m_targetAcceptTimer counts down from 1 to 0; during that time it freezes SimulationStep, blocks
 * new spawns and pulses the target overlay.
 */
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using System.Collections;
using System.Collections.Generic;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using UnityEngine;


	public class DisasterTool : ToolBase {
		public int m_intensity = 55;
		public DisasterInfo m_prefab;
		/// <summary>
		/// Rotation in degrees set by the player; it is only used outside game mode, where the
		/// angle is randomised instead.
		/// </summary>
		public float m_angle;
		public CursorInfo m_buildCursor;
		/// <summary>
		/// The position, angle and intensity fields are written by SimulationStep and read by
		/// CreateDisaster, while the ray fields go the other way: OnToolLateUpdate writes them and
		/// SimulationStep consumes them.
		/// </summary>
		private Vector3 m_mousePosition;
		private float m_mouseAngle;
		private int m_mouseIntensity;
		private Ray m_mouseRay;
		private float m_mouseRayLength;
		[NonSerialized]
		private ToolErrors m_placementErrors;
		private Vector3 m_cachedPosition;
		private float m_cachedAngle;
		private bool m_angleChanged;
		private bool m_mouseRayValid;
		private float m_targetAcceptTimer;

		protected override void Awake() {
			base.Awake();
		}

		protected override void OnDestroy() {
			base.OnDestroy();
		}

		protected override void OnToolGUI(UnityEngine.Event e) {
			if (m_toolController.IsInsideUI) {
				return;
			}
			// A left click spawns. A right press starts a possible drag-rotate, and a right
			// release with no drag in between snaps the angle instead.
			if (e.type == UnityEngine.EventType.MouseDown) {
				if (e.button == 0) {
					SimulationManager.instance.AddAction(CreateDisaster());
				}
				else if (e.button == 1) {
					m_angleChanged = false;
				}
			}
			else if (e.type == UnityEngine.EventType.MouseUp && e.button == 1 && !m_angleChanged) {
				SimulationManager.instance.AddAction(ToggleAngle());
			}
		}

		protected override void OnEnable() {
			base.OnEnable();
			base.ToolCursor = m_buildCursor;
			m_toolController.ClearColliding();
			// Pending keeps the marker and overlay hidden until SimulationStep reports a real
			// result.
			m_placementErrors = ToolErrors.Pending;
			m_targetAcceptTimer = 0f;
		}

		protected override void OnDisable() {
			base.OnDisable();
			base.ToolCursor = null;
			m_placementErrors = ToolErrors.Pending;
			m_mouseRayValid = false;
			m_targetAcceptTimer = 0f;
		}

		public override void RenderGeometry(RenderManager.CameraInfo cameraInfo) {
			DisasterInfo info = m_prefab;
			if ((m_toolController.m_mode & ItemClass.Availability.ScenarioEditor) != ItemClass.Availability.None && info != null && m_placementErrors != ToolErrors.Pending && m_placementErrors != ToolErrors.RaycastFailed && !m_toolController.IsInsideUI && UnityEngine.Cursor.visible) {
				DrawMarker(info, m_cachedPosition, m_cachedAngle);
			}
			base.RenderGeometry(cameraInfo);
		}

		public override void RenderOverlay(RenderManager.CameraInfo cameraInfo) {
			DisasterInfo info = m_prefab;
			// The overlay is also drawn while the accept timer runs, even if placement has become
			// invalid, so the pulse finishes at the frozen target.
			if ((info != null && m_placementErrors != ToolErrors.Pending && m_placementErrors != ToolErrors.RaycastFailed && !m_toolController.IsInsideUI && UnityEngine.Cursor.visible) || (m_targetAcceptTimer != 0f)) {
				Color toolColor = GetToolColor(false, m_placementErrors != ToolErrors.None);
				m_toolController.RenderColliding(cameraInfo, toolColor, toolColor, toolColor, toolColor, 0, 0);
				if ((m_toolController.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None) {
					// In game mode the colour becomes white with alpha cos(t·6π)·0.25+0.25, which
					// swings between 0 and 0.5. As the timer falls from 1 to 0 this gives three
					// pulses, and the alpha is 0.5 when idle at t = 0.
					float alpha = (Mathf.Cos(m_targetAcceptTimer * 18.849556f) * 0.25f) + 0.25f;
					toolColor = new Color(1f, 1f, 1f, alpha);
				}
				DisasterTool.RenderOverlay(cameraInfo, info, m_cachedPosition, m_cachedAngle, toolColor);
			}
			base.RenderOverlay(cameraInfo);
		}

		public static void RenderOverlay(RenderManager.CameraInfo cameraInfo, DisasterInfo info, Vector3 position, float angle, Color color) {
			if ((UnityEngine.Object)info == null) {
				return;
			}
			ToolManager.instance.m_drawCallData.m_overlayCalls++;
			if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.ScenarioEditor) != ItemClass.Availability.None) {
				// In the editor this is a circle of radius 100, with a y range from 100 below to
				// 100 above the point.
				RenderManager.instance.OverlayEffect.DrawCircle(cameraInfo, color, position, 100f, position.y - 100f, position.y + 100f, false, true);
			}
			else if ((ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None) {
				DisasterProperties properties = DisasterManager.instance.m_properties;
				if (properties != null && properties.m_targetTexture != null) {
					Quad3 quad;
					// In game mode this is a 400 by 400 square centred on the target, textured
					// with the target image.
					quad.a = new Vector3(position.x - 200f, 0f, position.z - 200f);
					quad.b = new Vector3(position.x + 200f, 0f, position.z - 200f);
					quad.c = new Vector3(position.x + 200f, 0f, position.z + 200f);
					quad.d = new Vector3(position.x - 200f, 0f, position.z + 200f);
					RenderManager.instance.OverlayEffect.DrawQuad(cameraInfo, properties.m_targetTexture, color, quad, -10f, 1034f, false, true);
				}
			}
		}

		public static void CheckOverlayAlpha(DisasterInfo info, ref float alpha) {
			if ((UnityEngine.Object)info == null) {
				return;
			}
			float markerSize = 50.0f;
			// With size 50 the cap is 2/√50 ≈ 0.28, so the caller's alpha never exceeds that while
			// a disaster is selected.
			alpha = Mathf.Min(alpha, 2f / Mathf.Max(1f, Mathf.Sqrt(markerSize)));
		}

		public static void DrawMarker(DisasterInfo info, Vector3 pos, float angle) {
			DisasterManager properties = DisasterManager.instance;
			if (properties.m_properties == null) {
				return;
			}
			properties.m_materialBlock.Clear();
			properties.m_materialBlock.SetColor(properties.ID_Color, info.m_markerColor);
			// The angle is in radians, and 57.29578 converts it to degrees for AngleAxis, which
			// turns around the downward axis.
			Quaternion rot = Quaternion.AngleAxis(angle * 57.29578f, Vector3.down);
			Mesh mesh = info.m_markerMesh;
			ToolManager.instance.m_drawCallData.m_defaultCalls++;
			Graphics.DrawMesh(mesh, pos, rot, properties.m_properties.m_markerMaterial, 0, null, 0, properties.m_materialBlock, false, false);
		}

		protected override void OnToolUpdate() {
			DisasterInfo prefab = m_prefab;
			if (prefab == null) {
				return;
			}
			if (!m_toolController.IsInsideUI && UnityEngine.Cursor.visible) {
				ShowToolInfo(true, null, m_cachedPosition);
			}
			else {
				ShowToolInfo(false, null, m_cachedPosition);
			}
			// While the right button is held, horizontal mouse movement rotates by ten degrees per
			// axis unit, queued as a simulation action like the other angle changes.
			if (Input.GetKey(KeyCode.Mouse1)) {
				float angleDelta = Input.GetAxis("Mouse X");
				if (angleDelta != 0f) {
					m_angleChanged = true;
					SimulationManager.instance.AddAction(DeltaAngle(angleDelta * 10f));
				}
			}
		}

		protected override void OnToolLateUpdate() {
			DisasterInfo prefab = m_prefab;
			if (prefab == null) {
				return;
			}
			UnityEngine.Vector3 mousePosition = Input.mousePosition;
			m_mouseRay = Camera.main.ScreenPointToRay(mousePosition);
			m_mouseRayLength = Camera.main.farClipPlane;
			m_mouseRayValid = (!m_toolController.IsInsideUI && UnityEngine.Cursor.visible);
			m_cachedPosition = m_mousePosition;
			m_cachedAngle = m_mouseAngle;
			// Counts down in real seconds and is clamped at 0; only an exact 0 re-enables
			// SimulationStep and CreateDisaster.
			if (m_targetAcceptTimer != 0f) {
				m_targetAcceptTimer = Mathf.Max(0f, m_targetAcceptTimer - Time.deltaTime);
			}
			OverrideInfoMode = false;
		}

		protected override string GetErrorString(ToolErrors e) {
			// Cooldown messages get a progress percentage capped at 99. For example, a 1000-frame
			// cooldown with a spawn 250 frames ago gives 25. Never spawned (frame 0) or fully
			// elapsed gives 99, and a last spawn at or after the current frame gives 0.
			if (e == ToolErrors.Cooldown) {
				DisasterInfo disasterInfo = m_prefab;
				int timeSinceLastSpawnPercent = 0;
				if (disasterInfo != null) {
					uint now = SimulationManager.instance.m_currentFrameIndex;
					uint lastSpawn = disasterInfo.m_lastSpawnFrame;
					if (lastSpawn == 0) {
						timeSinceLastSpawnPercent = 99;
					}
					else if (lastSpawn >= now) {
						timeSinceLastSpawnPercent = 0;
					}
					else {
						uint delta = now - lastSpawn;
						if (delta >= disasterInfo.m_cooldownFrames) {
							timeSinceLastSpawnPercent = 99;
						}
						else {
							timeSinceLastSpawnPercent = Mathf.Min(99, (int)(delta * 100) / disasterInfo.m_cooldownFrames);
						}
					}
				}
				return StringUtils.SafeFormat(Locale.Get("TOOL_ERROR", e.ToString()), timeSinceLastSpawnPercent, 100);
			}
			return base.GetErrorString(e);
		}

		private IEnumerator CreateDisaster() {
			DisasterInfo info = m_prefab;
			// Spawning needs a clean placement result and no running accept animation, so a click
			// during the pulse is ignored.
			if ((object)info != null && m_placementErrors == ToolErrors.None && m_targetAcceptTimer == 0f) {
				ushort disaster;
				DisasterManager disasterManager = DisasterManager.instance;
				if (disasterManager.CreateDisaster(out disaster, info)) {
					Vector3 snappedMousePosition = m_mousePosition;
					// Only game mode lets the disaster AI clamp the target; the editor keeps the
					// raw hit point.
					if ((m_toolController.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None) {
						info.m_disasterAI.ClampDisasterTarget(ref snappedMousePosition);
					}
					disasterManager.m_disasters.m_buffer[(int)disaster].m_targetPosition = snappedMousePosition;
					disasterManager.m_disasters.m_buffer[(int)disaster].m_angle = m_mouseAngle;
					disasterManager.m_disasters.m_buffer[(int)disaster].m_flags |= DisasterData.Flags.SelfTrigger;
					disasterManager.m_disasters.m_buffer[(int)disaster].m_intensity = (byte)m_mouseIntensity;
					if ((m_toolController.m_mode & ItemClass.Availability.ScenarioEditor) != ItemClass.Availability.None) {
						DisasterTool.DispatchPlacementEffect(m_mousePosition, false);
						if (AddingDisasterPanel.instance.m_currentEffectItem != null) {
							ThreadHelper.dispatcher.Dispatch(() => AddingDisasterPanel.instance.SelectDisaster(disaster));
						}
					}
					else if ((m_toolController.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None) {
						info.m_disasterAI.StartNow(disaster, ref disasterManager.m_disasters.m_buffer[disaster]);
						// Recording this frame starts the cooldown that SimulationStep and
						// GetErrorString measure against m_cooldownFrames.
						info.m_lastSpawnFrame = SimulationManager.instance.m_currentFrameIndex;
						m_targetAcceptTimer = 1f;
						DispatchTargetEffect();
					}
				}
			}
			yield return 0;
		}

		public static void DispatchPlacementEffect(Vector3 pos, bool bulldozing) {
			EffectInfo effect;
			if (bulldozing) {
				effect = PropManager.instance.m_properties.m_bulldozeEffect;
			}
			else {
				effect = PropManager.instance.m_properties.m_placementEffect;
			}
			if ((object)effect != null) {
				EffectInfo.SpawnArea area = new EffectInfo.SpawnArea(pos, Vector3.up, 50f);
				EffectManager.instance.DispatchEffect(effect, area, Vector3.zero, 0f, 1f, AudioManager.instance.DefaultGroup, 0u, true);
			}
		}

		private void DispatchTargetEffect() {
			ThreadHelper.dispatcher.Dispatch(() => {
				DisasterProperties properties = DisasterManager.instance.m_properties;
				if (AudioManager.exists && properties != null && properties.m_targetAcceptSound != null) {
					AudioManager.instance.PlaySound(properties.m_targetAcceptSound, 1f);
				}
			});
		}

		private IEnumerator DeltaAngle(float delta) {
			m_angle += delta;
			yield return 0;
		}

		private IEnumerator ToggleAngle() {
			// Moves one 45-degree step back from the nearest multiple of 45, then wraps the result
			// into [0, 360). For example, 100 gives round(1.22) = 1, so 45; 120 gives 90; and 0
			// gives -45, which wraps to 315.
			m_angle = Mathf.Round((m_angle / 45f) - 1f) * 45f;
			if (m_angle < 0f) {
				m_angle += 360f;
			}
			if (m_angle >= 360f) {
				m_angle -= 360f;
			}
			yield return 0;
		}

		public override void SimulationStep() {
			DisasterInfo info = m_prefab;
			// While the accept timer runs, position, angle and errors stay frozen at the spawn
			// that was just made.
			if ((object)info == null || m_targetAcceptTimer != 0f) {
				return;
			}
			ToolBase.RaycastInput input = new ToolBase.RaycastInput(m_mouseRay, m_mouseRayLength);
			ToolBase.RaycastOutput output;
			if (m_mouseRayValid && ToolBase.RayCast(input, out output)) {
				ToolBase.ToolErrors errors = ToolErrors.None;
				// The hit height is replaced by the terrain manager's smoothed height sample at
				// that point.
				output.m_hitPos.y = TerrainManager.instance.SampleRawHeightSmoothWithWater(output.m_hitPos, false, 0f);
				if (!DisasterManager.instance.CheckLimits()) {
					errors |= ToolErrors.TooManyObjects;
				}
				if ((m_toolController.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None) {
					if (GameAreaManager.instance.PointOutOfArea(output.m_hitPos, 50f)) {
						errors |= ToolErrors.OutOfArea;
					}
					// A last spawn frame of 0 means the disaster never spawned, so the cooldown
					// check is skipped. Otherwise a last spawn at or ahead of the current frame
					// also counts as cooling down.
					if (info.m_lastSpawnFrame != 0) {
						uint now = SimulationManager.instance.m_currentFrameIndex;
						uint lastSpawn = info.m_lastSpawnFrame;
						if (lastSpawn >= now) {
							errors |= ToolErrors.Cooldown;
						}
						else {
							uint delta = now - lastSpawn;
							if (delta < info.m_cooldownFrames) {
								errors |= ToolErrors.Cooldown;
							}
						}
					}
					// Game mode ignores m_angle. Int32(1000) gives 0 to 999, and multiplying by
					// 2π/1000 yields a random angle in [0, 2π) in steps of 0.36 degrees.
					m_mouseAngle = SimulationManager.instance.m_randomizer.Int32(1000u) * 0.00628318548f;
				}
				else {
					m_mouseAngle = m_angle * 0.0174532924f;
				}
				m_mouseIntensity = m_intensity;
				m_mousePosition = output.m_hitPos;
				m_placementErrors = errors;
			}
			else {
				// A miss or an invalid ray (pointer inside the UI or cursor hidden) hides the
				// marker and blocks spawning.
				m_placementErrors = ToolBase.ToolErrors.RaycastFailed;
			}
		}

		public override ToolBase.ToolErrors GetErrors() {
			return m_placementErrors;
		}
	}
