/*
 * Takes over the game camera to play scripted cinematic sequences. Awake caches the camera's
 * components and creates a CameraWrapper, then leaves the component disabled. Enabling it saves
 * the current tool and info mode, switches to the camera tool, hides the UI and unpauses the
 * simulation, and disabling it restores them. StartScript stores an ICameraExtension and runs its
 * OnStart enumerator as routine 0. Routines are tracked by list index so they can be stopped by
 * id, and AbortScript, which Update also calls on any non-shortcut key, stops them all. While a
 * script is set, the setters move, rotate, focus and fade the camera, and the building, citizen,
 * vehicle and road helpers scan the game's instance buffers for targets and drive the camera
 * toward them as coroutines.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityStandardAssets.ImageEffects;

public class CinematicCameraController : MonoBehaviour
{
	/// <summary>
	/// The relay handed to scripts in OnStart; it is null again after OnDestroy releases it.
	/// </summary>
	public CameraWrapper wrapper { get { return m_CameraWrapper; } }

	/// <summary>
	/// Non-null exactly while a script is running; every camera setter checks it and returns early
	/// when it is null, so calls made after an abort are ignored.
	/// </summary>
	private ICameraExtension m_CurrentScript;
	private CameraWrapper m_CameraWrapper;

	private CameraController m_CameraController;
	private Transform m_Transform;
	private FadeEffect m_FadeEffect;
	private DepthOfField m_DepthOfField;

	private ToolBase m_LastTool;
	private InfoManager.InfoMode m_LastInfoMode;
	private InfoManager.SubInfoMode m_LastSubInfoMode;

	/// <summary>
	/// A routine's id is its index in this list, so entries are only appended, and stopped routines
	/// keep their slot until AbortScript clears the whole list.
	/// </summary>
	private List<Coroutine> m_Coroutines = new List<Coroutine>();
	/// <summary>
	/// Key binding read from the input settings file; Update lets this key through without
	/// aborting.
	/// </summary>
	private SavedInputKey m_ShortcutInGameShortcutCinematicCameraMode = new SavedInputKey(Settings.inGameShortcutCinematicCameraMode, Settings.inputSettingsFile, DefaultSettings.inGameShortcutCinematicCameraMode, true);

	#region Lifecycle
	void Awake()
	{
		m_Transform = transform;
		m_CameraController = GetComponent<CameraController>();
		m_FadeEffect = GetComponent<FadeEffect>();
		m_DepthOfField = GetComponent<DepthOfField>();

		CreateRelay();
		// The component starts disabled, so Update and OnEnable run only once something enables
		// it.
		enabled = false;
	}

	void OnDestroy()
	{
		ReleaseRelay();
	}
	#endregion

	#region CameraRelay
	void CreateRelay()
	{
		if (m_CameraWrapper == null)
		{
			m_CameraWrapper = new CameraWrapper(this);
		}
	}

	void ReleaseRelay()
	{
		if (m_CameraWrapper != null)
		{
			m_CameraWrapper.Release();
			m_CameraWrapper = null;
		}
	}
	#endregion

	#region Event Handlers
	void Update()
	{
		// Any key other than the cinematic camera shortcut aborts the running script
		if (Input.anyKey && !m_ShortcutInGameShortcutCinematicCameraMode.IsPressed())
		{
            AbortScript();
            enabled = false;
		}
	}

	/// <summary>
	/// Records what the player had active before the camera tool replaces it; OnDisable puts it
	/// back.
	/// </summary>
	void OnEnable()
	{
		m_LastTool = ToolsModifierControl.toolController.CurrentTool;
		m_LastInfoMode = InfoManager.instance.NextMode;
		m_LastSubInfoMode = InfoManager.instance.NextSubMode;

		ToolsModifierControl.SetTool<CameraTool>();
		// The normal camera controller is turned off so it does not overwrite the transform that
		// the scripts set each frame.
		m_CameraController.enabled = false;

		// The unpause and the speed of 1 are queued through the simulation manager's AddAction
		// rather than set directly here.
		Singleton<SimulationManager>.instance.AddAction(() =>
		{
			Singleton<SimulationManager>.instance.ForcedSimulationPaused = false;
			Singleton<SimulationManager>.instance.SelectedSimulationSpeed = 1;
		});

		SetUIVisible(false);
		ResetEffects(true);
	}

	void OnDisable()
	{
		// Restoring only while the application is playing keeps game managers from being touched
		// when the component is disabled during shutdown.
		if (Application.isPlaying)
		{
			m_CameraController.enabled = true;

			if (m_LastTool != null)
			{
				ToolsModifierControl.toolController.CurrentTool = m_LastTool;
				// The info view mode is restored only when the previous tool was the default tool.
				if (m_LastTool == ToolsModifierControl.GetTool<DefaultTool>())
				{
					InfoManager.instance.SetCurrentMode(m_LastInfoMode, m_LastSubInfoMode);
				}
			}

			SetUIVisible(true);
			ResetEffects(false);
		}
	}

	/// <summary>
	/// Resets the fade to fully clear in both directions, and enables the fade effect only for
	/// cinematic mode. The near clip plane is set to 5 only on activation and is left as is on
	/// deactivation.
	/// </summary>
	public void ResetEffects(bool active)
	{
		if (m_FadeEffect != null)
		{
			m_FadeEffect.amount = 0;
			m_FadeEffect.enabled = active;
		}

		if (active)
		{
			Camera camera = GetComponent<Camera>();
			if (camera != null)
			{
				camera.nearClipPlane = 5f;
			}
		}
	}
	
	public void SetUIVisible(bool visible)
	{
		UIView.Show(visible);
		Singleton<NotificationManager>.instance.NotificationsVisible = visible;
		Singleton<GameAreaManager>.instance.BordersVisible = visible;
		Singleton<DistrictManager>.instance.NamesVisible = visible;
		Singleton<PropManager>.instance.MarkersVisible = visible;
		Singleton<GuideManager>.instance.TutorialDisabled = !visible;
		Singleton<DisasterManager>.instance.MarkersVisible = visible;
		Singleton<NetManager>.instance.RoadNamesVisible = visible;

		// With the UI shown, the camera rect leaves room for the menu bar; hidden, it fills the
		// whole screen.
		if (visible)
		{
			Camera.main.rect = CameraController.kFullScreenWithoutMenuBarRect;
		}
		else
		{
			Camera.main.rect = CameraController.kFullScreenRect;
		}
	}
	#endregion

	#region General functions
	/// <summary>
	/// Aborting first clears the routine list, so the OnStart enumerator always lands at index 0.
	/// AbortCameraRoutine treats that id as the whole script.
	/// </summary>
	public void StartScript(ICameraExtension script)
	{
		AbortScript();

		m_CurrentScript = script;
		// m_CurrentScript must be assigned before this call, because StartCameraRoutine refuses to
		// start anything while it is null.
		StartCameraRoutine(script.OnStart(m_CameraWrapper));
	}

	/// <summary>
	/// Stops every coroutine on this component, including Wait timers that are not in the list. It
	/// then notifies the script through OnAbort and clears it, which disables all the guarded
	/// setters.
	/// </summary>
	public void AbortScript()
	{
		StopAllCoroutines();
		if (m_Coroutines.Count > 0)
		{
			m_Coroutines.Clear();
		}

		if (m_CurrentScript != null)
		{
			m_CurrentScript.OnAbort();
			m_CurrentScript = null;
		}
	}

	/// <summary>
	/// Returns the new routine's id, or -1 when no script is running or the enumerator is null.
	/// Example: after StartScript, the first extra routine started gets id 1.
	/// </summary>
	public int StartCameraRoutine(IEnumerator script)
	{
		if (m_CurrentScript == null || script == null)
		{
			return -1;
		}

		Coroutine coroutine = StartCoroutine(CoroutineWrapper(script));
		m_Coroutines.Add(coroutine);
		return m_Coroutines.Count - 1;
	}

	public void AbortCameraRoutine(int id)
	{
		if (m_CurrentScript == null)
		{
			return;
		}

		// Stopping id 0 ends the whole script rather than a single routine.
		if (id == 0)
		{
			// This is the base script
			// Cleanup is done in it's OnAbort() method, called by AbortScript();
			AbortScript();

			// As it has been removed from the list, we new have to manually disable this component
			enabled = false;
		}
		else
		{
			// Ids outside the list, such as -1, give null and are ignored.
			Coroutine remote = SafeGetCoroutine(id);
			if (remote != null)
			{
				StopCoroutine(m_Coroutines[id]);
			}
		}
	}

	/// <summary>
	/// Yields one empty frame before the first step of the routine, then passes each yielded value
	/// on unchanged, so waits such as nested coroutines still work inside the wrapped routine.
	/// </summary>
	public IEnumerator CoroutineWrapper(IEnumerator routine)
	{
		yield return null;
		while (routine.MoveNext()) yield return routine.Current;
	}
	#endregion

	#region Effects and Rendering Settings
	public void SetFade(float amount)
	{
		if (m_FadeEffect != null && m_CurrentScript != null)
		{
			m_FadeEffect.amount = amount;
		}
	}

	/// <summary>
	/// Clamps the position into the camera's allowed area, then lifts it. With dodgeObjects it adds
	/// the controller's height offset; without it, y is raised to at least 5 above terrain or
	/// water. Example: a requested y of 30 over ground at 40 becomes 45.
	/// </summary>
	public void SetCameraPosition(Vector3 position, bool dodgeObjects = false)
	{
		if (m_CurrentScript == null)
		{
			return;
		}

		position = CameraController.ClampCameraPosition(position);

		if (dodgeObjects)
		{
			position.y += CameraController.CalculateCameraHeightOffset(position, 0f);
		}
		else
		{
			position.y = Mathf.Max(position.y, TerrainManager.instance.SampleRawHeightSmoothWithWater(position, true, 2f) + 5f);
		}

		m_Transform.position = position;
	}

	public void SetCameraRotation(Quaternion rotation)
	{
		if (m_CurrentScript == null)
		{
			return;
		}

		m_Transform.rotation = rotation;
	}

	public void FaceCameraTowards(Vector3 position)
	{
		if (m_CurrentScript == null)
		{
			return;
		}

		// After turning the camera, the focus is set to the straight-line distance to the point,
		// so the looked-at point is the one in focus.
		m_Transform.LookAt(position);
		SetFocusDistance((m_Transform.position - position).magnitude);
	}

	public void SetFocusDistance(float distance)
	{
		if (m_CurrentScript == null)
		{
			return;
		}

		if (m_DepthOfField != null)
		{
			m_DepthOfField.focalLength = distance;
		}
	}

	/// <summary>
	/// Sets both the depth of field effect's enabled state and its aperture in one call.
	/// </summary>
	public void SetAperture(float aperture, bool enabled = true)
	{
		if (m_CurrentScript == null)
		{
			return;
		}

		m_DepthOfField.enabled = enabled;
		m_DepthOfField.aperture = aperture;
	}

	/// <summary>
	/// Places the camera on a sphere around a point and makes it look at that point. Yaw around
	/// world up is applied after pitch around right, and the camera sits at -distance along its own
	/// forward axis. Example: target at the origin, distance 100, both angles 0 gives a camera at
	/// (0,0,-100) looking along +z, while a vertical angle of 90 gives (0,100,0) looking straight
	/// down.
	/// </summary>
	public void TargetCamera(Vector3 position, float distance, float verticalAngle, float horizontalAngle, bool dodgeObjects = false)
	{
		Quaternion rotation = Quaternion.AngleAxis(horizontalAngle, Vector3.up) * Quaternion.AngleAxis(verticalAngle, Vector3.right);
		Vector3 newPosition = position + rotation * new Vector3(0, 0, -distance);

		SetCameraPosition(newPosition, dodgeObjects);
		SetCameraRotation(rotation);
		SetFocusDistance(distance);
	}

	/// <summary>
	/// Fade amount runs down from about 1 toward 0 as the remaining time shrinks; the final call
	/// pins it to exactly 0 once time has run out. Like SetFade, it has no effect when no script is
	/// running.
	/// </summary>
	public IEnumerator FadeIn(float seconds)
	{
		float currentTime = seconds;
		while (currentTime >= 0)
		{
			currentTime -= Time.deltaTime;
			SetFade(currentTime / seconds);
			yield return 0;
		}

		SetFade(0);
	}

	/// <summary>
	/// The mirror of FadeIn: the amount rises toward 1 as time runs out, and the last call pins it
	/// at 1.
	/// </summary>
	public IEnumerator FadeOut(float seconds)
	{
		float currentTime = seconds;
		while (currentTime >= 0)
		{
			currentTime -= Time.deltaTime;
			SetFade(1 - (currentTime / seconds));
			yield return 0;
		}

		SetFade(1);
	}
	#endregion

	#region Coroutines
	/// <summary>
	/// Bounds-checked lookup used by AbortCameraRoutine; it returns null for negative or unknown
	/// ids.
	/// </summary>
	public Coroutine SafeGetCoroutine(int id)
	{
		return id >= 0 && id < m_Coroutines.Count ? m_Coroutines[id] : null;
	}

	/// <summary>
	/// Returns a Coroutine that scripts can yield to pause for the given number of seconds. It is
	/// not recorded in m_Coroutines, so it has no id, but AbortScript still stops it.
	/// </summary>
	public Coroutine Wait(float seconds)
	{
		return StartCoroutine(WaitCoroutine(seconds));
	}

	private IEnumerator WaitCoroutine(float seconds)
	{
		float currentTime = seconds;
		while (currentTime >= 0)
		{
			currentTime -= Time.deltaTime;
			yield return null;
		}
	}
	#endregion

	#region Buildings
	/// <summary>
	/// Angle is the yaw in degrees taken from the building's rotation; the bool result is whatever
	/// InstanceManager.GetPosition reports.
	/// </summary>
	public bool GetBuildingPosition(ushort id, out Vector3 position, out float angle)
	{
		Quaternion rotation;
		Vector3 size;
		bool returnValue = InstanceManager.GetPosition(new InstanceID() { Building = id }, out position, out rotation, out size);
		angle = rotation.eulerAngles.y;
		return returnValue;
	}

	/// <summary>
	/// Picks a random starting slot and walks forward through the building buffer, wrapping from
	/// 49152 back to 1 so that slot 0 is skipped, until a building matches. A None service,
	/// sub-service or level matches anything. The building must also lie on an unlocked tile.
	/// Returns 0 when no building qualifies.
	/// </summary>
	public ushort GetRandomBuilding(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;

		ushort randomID = (ushort)simulationManager.m_randomizer.UInt32(1, 49151);
		for (int i = 0; i < 49152; i++)
		{
			if (++randomID == 49152) randomID = 1;
			if (buildingManager.m_buildings.m_buffer[(int)randomID].m_flags != Building.Flags.None)
			{
				BuildingInfo info = buildingManager.m_buildings.m_buffer[(int)randomID].Info;
				if (info != null && info.m_placementStyle != ItemClass.Placement.Procedural && info.GetService() != ItemClass.Service.None && !typeof(DecorationBuildingAI).IsAssignableFrom(info.GetAI().GetType()) && info.m_class.m_layer != ItemClass.Layer.Markers)
					// Exclude procedurally generated buildings, buildings without a service and decoration buildings
				{
					if (service == ItemClass.Service.None || service == info.GetService())
					{
						if (subService == ItemClass.SubService.None || subService == info.GetSubService())
						{
							if (level == ItemClass.Level.None || level == info.GetClassLevel())
							{
								Vector3 position;
								Vector3 size;
								Quaternion rotation;
								if (InstanceManager.GetPosition(new InstanceID() { Building = randomID }, out position, out rotation, out size) && IsInsideCityLimits(position)) return randomID;
							}
						}
					}
				}
			}
		}

		return 0;
	}

	public ushort GetBuildingWithName(string name)
	{
		InstanceManager instanceManager = Singleton<InstanceManager>.instance;
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;

		// Scans in ID order and returns the first building with a custom name that matches,
		// ignoring case; 0 means no match.
		for (ushort i = 1; i < 49152; i++)
		{
			if ((buildingManager.m_buildings.m_buffer[(int)i].m_flags & Building.Flags.CustomName) != Building.Flags.None)
			{
				InstanceID instance = new InstanceID();
				instance.Building = i;

				if (instanceManager.GetName(instance).Equals(name, StringComparison.InvariantCultureIgnoreCase))
				{
					return i;
				}
			}
		}

		return 0;
	}

	/// <summary>
	/// Compares squared distances, which keeps the same order as real distances without a square
	/// root. It only considers buildings that are created and not deleted and pass the same filter
	/// as GetRandomBuilding. It does not check city limits. Returns 0 when nothing qualifies.
	/// </summary>
	public ushort GetNearestBuilding(Vector3 position)
	{
		float nearestDistance = float.MaxValue;
		ushort nearest = 0;

		BuildingManager buildingManager = Singleton<BuildingManager>.instance;

		for (ushort i = 1; i < 49152; i++)
		{
			if ((buildingManager.m_buildings.m_buffer[(int)i].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) == Building.Flags.Created)
			{
				BuildingInfo info = buildingManager.m_buildings.m_buffer[(int)i].Info;
				if (info != null && info.m_placementStyle != ItemClass.Placement.Procedural && info.GetService() != ItemClass.Service.None && !typeof(DecorationBuildingAI).IsAssignableFrom(info.GetAI().GetType()) && info.m_class.m_layer != ItemClass.Layer.Markers)
					// Exclude procedurally generated buildings, buildings without a service and decoration buildings
				{
					Vector3 buildingPosition;
					Vector3 size;
					Quaternion rotation;
					if (InstanceManager.GetPosition(new InstanceID() { Building = i }, out buildingPosition, out rotation, out size))
					{
						float buildingDistance = (buildingPosition - position).sqrMagnitude;
						if (buildingDistance < nearestDistance)
						{
							nearestDistance = buildingDistance;
							nearest = i;
						}
					}
				}
			}
		}

		return nearest;
	}

	/// <summary>
	/// The building's position and yaw are read once, so the orbit stays centred where the building
	/// was at the start. The building's yaw is added so the angles are relative to its facing. A
	/// duration of 0 or less orbits until the routine is stopped.
	/// </summary>
	public IEnumerator OrbitBuildingCoroutine(ushort id, float speed, float duration, float distance, float verticalAngle, float horizontalAngle)
	{
		Vector3 buildingPosition;
		float angle;
		if (GetBuildingPosition(id, out buildingPosition, out angle))
		{
			horizontalAngle += angle;
			float time = 0;
			while (duration <= 0 || time < duration)
			{
				TargetCamera(buildingPosition, distance, verticalAngle, horizontalAngle, true);
				yield return null;

				// Advances by speed degrees per second and wraps at 360. Example: speed 30 with a
				// 0.1 s frame adds 3 degrees.
				horizontalAngle = (horizontalAngle + Time.deltaTime * speed) % 360;
				time += Time.deltaTime;
			}
		}
	}
	#endregion

	#region Citizens
	/// <summary>
	/// Same random-start, wrapping scan as GetRandomBuilding, over the 1048576 citizen slots. It
	/// accepts only citizens whose spawned instance carries the Character flag and whose position
	/// is on an unlocked tile. Returns 0 when none is found.
	/// </summary>
	public uint GetRandomCitizen()
	{
		uint randomID = Singleton<SimulationManager>.instance.m_randomizer.UInt32(1, 1048575);
		for (uint i = 0; i < 1048576; i++)
		{
			if (++randomID == 1048576) randomID = 1;
			Citizen citizen = Singleton<CitizenManager>.instance.m_citizens.m_buffer[randomID];
			if (citizen.m_flags != Citizen.Flags.None && citizen.m_instance != 0 && (Singleton<CitizenManager>.instance.m_instances.m_buffer[citizen.m_instance].m_flags & CitizenInstance.Flags.Character) != CitizenInstance.Flags.None)
				// Exclude empty "citizens", non-spawned "citizens" and everything that is not a "proper" citizen
			{
				Vector3 position;
				Vector3 size;
				Quaternion rotation;
				if (InstanceManager.GetPosition(new InstanceID() { Citizen = randomID }, out position, out rotation, out size) && IsInsideCityLimits(position)) return randomID;
			}
		}

		return 0;
	}

	public uint GetCitizenWithName(string name)
	{
		CitizenManager citizenManager = Singleton<CitizenManager>.instance;
		for (uint i = 1; i < 1048576; i++)
		{
			if ((citizenManager.m_citizens.m_buffer[i].m_flags & Citizen.Flags.CustomName) == Citizen.Flags.CustomName)
			{
				InstanceID citizenInstance = new InstanceID();
				citizenInstance.Citizen = i;

				// Unlike the building and vehicle lookups, this comparison is exact and
				// case-sensitive.
				if (Singleton<InstanceManager>.instance.GetName(citizenInstance) == name)
				{
					return i;
				}
			}
		}

		return 0;
	}

	/// <summary>
	/// Uses the same citizen filter as GetRandomCitizen without the city-limits check, and picks
	/// the smallest squared distance; 0 means none was found.
	/// </summary>
	public uint GetNearestCitizen(Vector3 position)
	{
		float nearestDistance = float.MaxValue;
		uint nearest = 0;

		for (uint i = 1; i < 1048576; i++)
		{
			Citizen citizen = Singleton<CitizenManager>.instance.m_citizens.m_buffer[i];
			if (citizen.m_flags != Citizen.Flags.None && citizen.m_instance != 0 && (Singleton<CitizenManager>.instance.m_instances.m_buffer[citizen.m_instance].m_flags & CitizenInstance.Flags.Character) != CitizenInstance.Flags.None)
				// Exclude empty "citizens", non-spawned "citizens" and everything that is not a "proper" citizen
			{
				Vector3 citizenPosition;
				Vector3 size;
				Quaternion rotation;
				if (InstanceManager.GetPosition(new InstanceID() { Citizen = i }, out citizenPosition, out rotation, out size))
				{
					float citizenDistance = (position - citizenPosition).sqrMagnitude;
					if (citizenDistance < nearestDistance)
					{
						nearestDistance = citizenDistance;
						nearest = i;
					}
				}
			}
		}

		return nearest;
	}

	public bool GetCitizenPosition(uint id, out Vector3 position, out float angle)
	{
		Quaternion rotation;
		Vector3 size;
		bool returnValue = InstanceManager.GetPosition(new InstanceID() { Citizen = id }, out position, out rotation, out size);
		angle = rotation.eulerAngles.y;
		return returnValue;
	}

	/// <summary>
	/// Follows the citizen's live position each frame. The routine ends as soon as the position can
	/// no longer be read, or when the duration runs out (never, if it is 0 or less). With
	/// relativeAngle, the citizen's yaw is added so the camera keeps its place relative to the
	/// citizen's heading.
	/// </summary>
	public IEnumerator FollowCitizenCoroutine(uint citizenID, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle)
	{
		float time = 0;
		while (duration <= 0 || time < duration)
		{
			Vector3 position;
			float angle;
			if (GetCitizenPosition(citizenID, out position, out angle))
			{
				TargetCamera(position, distance, verticalAngle, horizontalAngle + (relativeAngle ? angle : 0), true);
			}
			else
			{
				break;
			}
			yield return null;

			time += Time.deltaTime;
		}
	}
	#endregion

	#region Vehicles
	/// <summary>
	/// Random-start wrapping scan over the vehicle buffer, skipping slot 0. None for service,
	/// sub-service or level matches anything. The vehicle must be on an unlocked tile. Returns 0
	/// when none qualifies.
	/// </summary>
	public ushort GetRandomVehicle(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		ushort randomID = (ushort)Singleton<SimulationManager>.instance.m_randomizer.Int32(1, 16383);
		for (int i = 1; i < 16384; i++)
		{
			if (++randomID == 16384) randomID = 1;
			Vehicle vehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[randomID];
			if (vehicle.m_flags != Vehicle.Flags.None)
			{
				VehicleInfo info = vehicle.Info;
				if (service == ItemClass.Service.None || info.GetService() == service)
				{
					if (subService == ItemClass.SubService.None || info.GetSubService() == subService)
					{
						if (level == ItemClass.Level.None || info.GetClassLevel() == level)
						{
							Vector3 position;
							Vector3 size;
							Quaternion rotation;
							if (InstanceManager.GetPosition(new InstanceID() { Vehicle = randomID }, out position, out rotation, out size) && IsInsideCityLimits(position)) return randomID;
						}
					}
				}
			}
		}

		return 0;
	}

	public ushort GetVehicleWithName(string name)
	{
		for (ushort i = 1; i < 16384; i++)
		{
			if ((Singleton<VehicleManager>.instance.m_vehicles.m_buffer[i].m_flags & Vehicle.Flags.CustomName) != Vehicle.Flags.None)
			{
				InstanceID instance = new InstanceID();
				instance.Vehicle = i;

				// Case-insensitive match on vehicles with a custom name; the first ID in order
				// wins.
				if (Singleton<InstanceManager>.instance.GetName(instance).Equals(name, StringComparison.InvariantCultureIgnoreCase))
				{
					return i;
				}
			}
		}

		return 0;
	}

	/// <summary>
	/// Only vehicles that are created and not deleted are considered; the closest by squared
	/// distance wins, and 0 is returned when none exists.
	/// </summary>
	public ushort GetNearestVehicle(Vector3 position)
	{
		float nearestDistance = float.MaxValue;
		ushort nearest = 0;

		for (ushort i = 1; i < 16384; i++)
		{
			Vehicle vehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[i];
			if ((vehicle.m_flags & (Vehicle.Flags.Created | Vehicle.Flags.Deleted)) == Vehicle.Flags.Created)
			{
				Vector3 vehiclePosition;
				Vector3 size;
				Quaternion rotation;
				if (InstanceManager.GetPosition(new InstanceID() { Vehicle = i }, out vehiclePosition, out rotation, out size))
				{
					float vehicleDistance = (position - vehiclePosition).sqrMagnitude;
					if (vehicleDistance < nearestDistance)
					{
						nearestDistance = vehicleDistance;
						nearest = i;
					}
				}
			}
		}

		return nearest;
	}

	public bool GetVehiclePosition(ushort id, out Vector3 position, out float angle)
	{
		Quaternion rotation;
		Vector3 size;
		bool returnValue = InstanceManager.GetPosition(new InstanceID() { Vehicle = id }, out position, out rotation, out size);
		angle = rotation.eulerAngles.y;
		return returnValue;
	}

	/// <summary>
	/// Unlike FollowCitizenCoroutine, a frame where the position cannot be read just leaves the
	/// camera where it is, and the loop continues until the duration ends.
	/// </summary>
	public IEnumerator FollowVehicleCoroutine(ushort id, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle)
	{
		float time = 0;
		while (duration <= 0 || time < duration)
		{
			Vector3 position;
			float angle;
			if (GetVehiclePosition(id, out position, out angle))
			{
				TargetCamera(position, distance, verticalAngle, horizontalAngle + (relativeAngle ? angle : 0), true);
			}
			yield return null;

			time += Time.deltaTime;
		}
	}
	#endregion

	#region Road
	/// <summary>
	/// Returns a node ID rather than a segment ID, so the result can be passed straight to
	/// FollowRoadCoroutine. The segment's start node is preferred when it is on an unlocked tile,
	/// otherwise the end node. Only default-layer segments outside the electricity and
	/// beautification services count.
	/// </summary>
	public ushort GetRandomRoad()
	{
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		NetManager netManager = Singleton<NetManager>.instance;

		ushort randomID = (ushort)simulationManager.m_randomizer.Int32(1, 36863);
		for (int i = 1; i < 36864; i++)
		{
			if (++randomID == 36864) randomID = 1;
			NetSegment segment = netManager.m_segments.m_buffer[randomID];
			if (segment.m_flags != NetSegment.Flags.None)
			{
				NetInfo info = netManager.m_segments.m_buffer[randomID].Info;
				if (info != null && info.m_class.m_service != ItemClass.Service.Electricity && info.m_class.m_service != ItemClass.Service.Beautification && info.m_class.m_layer == ItemClass.Layer.Default)
				// Exclude electricity and beautification "roads"
				{
					if (IsInsideCityLimits(netManager.m_nodes.m_buffer[segment.m_startNode].m_position)) return segment.m_startNode;
					if (IsInsideCityLimits(netManager.m_nodes.m_buffer[segment.m_endNode].m_position)) return segment.m_endNode;
				}
			}
		}

		return 0;
	}

	public ushort GetRoadWithName(string name)
	{
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		NetManager netManager = Singleton<NetManager>.instance;

		for (ushort i = 1; i < 36864; i++)
		{
			if ((netManager.m_segments.m_buffer[i].m_flags & NetSegment.Flags.CustomName) != NetSegment.Flags.None)
			{
				InstanceID segmentInstance = new InstanceID();
				segmentInstance.NetSegment = i;

				// Exact, case-sensitive name comparison; a match yields the segment's start node,
				// again in the form FollowRoadCoroutine expects.
				if (Singleton<InstanceManager>.instance.GetName(segmentInstance) == name)
				{
					return netManager.m_segments.m_buffer[i].m_startNode;
				}
			}
		}

		return 0;
	}

	/// <summary>Moves the camera along the road network starting at the given node, using the junction callback
	/// to choose which road to follow at each junction.</summary>
	/// <returns>Enumerator for use as a Coroutine.</returns>
	/// <param name="startNodeID">Node to start following from.</param>
	/// <param name="speed">Travel speed of the camera.</param>
	/// <param name="duration">Time, in seconds, to follow the road (or a value less than or equal to 0 to follow until the road ends).</param>
	/// <param name="distance">Distance between the camera and the followed point.</param>
	/// <param name="verticalAngle">Vertical angle of the camera, in degrees.</param>
	/// <param name="horizontalAngle">Horizontal angle of the camera, in degrees. If "relativeAngle" is true, the road direction is added to it.</param>
	/// <param name="relativeAngle">If true, the camera turns with the direction of the road.</param>
	/// <param name="junctionCallback">Callback that selects the next road at a junction; a random one is chosen when null.</param>
	public IEnumerator FollowRoadCoroutine(ushort startNodeID, float speed, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle, RoadJunctionHandler junctionCallback)
	{
		if (junctionCallback == null) junctionCallback = JunctionDefaultHandler;

		NetManager netManager = Singleton<NetManager>.instance;

		float time = 0;
		float remainder = 0;

		ushort nodeID = startNodeID;
		// Passing 0 as the previous segment means no connection is excluded at the starting node.
		ushort segmentID = GetNextSegment(nodeID, 0, junctionCallback);

		// The next node and the segment after it are worked out one step ahead, before the current
		// segment is travelled.
		ushort nextNodeID = netManager.m_segments.m_buffer[segmentID].GetOtherNode(nodeID);
		ushort nextSegmentID = GetNextSegment(nextNodeID, segmentID, junctionCallback);

		// Following stops when the segment ID is 0, which GetNextSegment returns at a dead choice
		// or a failed callback, or when the segment's flags are cleared, or when time runs out.
		while (segmentID != 0 && netManager.m_segments.m_buffer[segmentID].m_flags != NetSegment.Flags.None && (duration <= 0 || time < duration))
		{
			// The curve is oriented so that parameter 0 lies at the node being left.
			Bezier3 bezier = GetSegmentBezier(segmentID, nodeID);

			// Distance left over from the previous segment is spent at the start of this one, so
			// crossing a junction does not stall for a frame.
			float point = bezier.Travel(0, remainder);
			remainder -= (bezier.Position(0) - bezier.Position(point)).magnitude;

			while (point < 1f && (duration <= 0 || time < duration))
			{
				Vector3 position = bezier.Position(point);
				Vector3 tangent = bezier.Tangent(point);
				// Signed heading of the road's horizontal tangent. Example: a tangent along +x
				// gives 90, along -x gives -90, and along -z gives 180.
				float roadAngle = relativeAngle ? Vector3.Angle(Vector3.forward, new Vector3(tangent.x, 0, tangent.z)) * Mathf.Sign(tangent.x) : 0;

				TargetCamera(position, distance, verticalAngle, horizontalAngle + roadAngle, true);
				yield return null;

				time += Time.deltaTime;

				float travelDistance = speed * Time.deltaTime;
				point = bezier.Travel(point, travelDistance);
				// The leftover is the frame's travel distance minus the straight-line distance
				// actually moved. Example: speed 20 and a 0.5 s frame ask for 10 units; if only
				// about 4 remain on the curve, about 6 carry over to the next segment.
				remainder = travelDistance - (position - bezier.Position(point)).magnitude;
			}

			nodeID = nextNodeID;
			segmentID = nextSegmentID;

			nextNodeID = netManager.m_segments.m_buffer[segmentID].GetOtherNode(nodeID);
			nextSegmentID = GetNextSegment(nextNodeID, segmentID, junctionCallback);
		}
	}

	/// <summary>
	/// Collects the node's segments, of which up to 8 are examined. It drops the segment just
	/// arrived by and any whose far node is on a locked tile. With none left it returns the
	/// previous segment, so the camera turns back the way it came; with one it takes it; with
	/// several it asks the callback. Returns 0 for a node with no flags.
	/// </summary>
	private static ushort GetNextSegment(ushort nodeID, ushort lastSegmentID, RoadJunctionHandler junctionCallback)
	{
		NetManager netManager = Singleton<NetManager>.instance;

		NetNode node = netManager.m_nodes.m_buffer[nodeID];
		ushort nextSegment = 0;

		if (node.m_flags != NetNode.Flags.None)
		{
			using (PoolList<ushort> connectingSegments = PoolList<ushort>.Obtain())
			{
				for (int i = 0; i < 8; i++)
				{
					ushort segmentID = node.GetSegment(i);
					if (segmentID != 0 && segmentID != lastSegmentID && IsInsideCityLimits(netManager.m_nodes.m_buffer[netManager.m_segments.m_buffer[segmentID].GetOtherNode(nodeID)].m_position))
					{
						connectingSegments.Add(segmentID);
					}
				}

				if (connectingSegments.Count == 0)
				{
					nextSegment = lastSegmentID;
				}
				else
				{
					if (connectingSegments.Count == 1)
					{
						nextSegment = connectingSegments[0];
					}
					else
					{
						// The callback must return one of the connecting segments, otherwise following stops
						try
						{
							ushort nextSegmentID = junctionCallback.Invoke(connectingSegments.ToArray());

							if (connectingSegments.Contains(nextSegmentID))
							{
								nextSegment = nextSegmentID;
							}
							else
							{
								nextSegment = 0;
							}
						}
						catch (Exception e)
						{
							// A throwing callback is logged and ends the follow instead of
							// breaking the coroutine.
							Debug.LogException(e);
							nextSegment = 0;
						}
					}
				}
			}
		}

		return nextSegment;
	}

	/// <summary>
	/// Builds a cubic curve between the segment's two node positions. The inner control points come
	/// from the stored segment directions, smoothed at nodes flagged Middle. The curve is inverted
	/// when travel begins at the end node.
	/// </summary>
	private static Bezier3 GetSegmentBezier(ushort segmentID, ushort fromNodeID)
	{
		NetManager netManager = Singleton<NetManager>.instance;

		NetSegment segment = netManager.m_segments.m_buffer[segmentID];
		Bezier3 bezier = new Bezier3();

		bezier.a = netManager.m_nodes.m_buffer[segment.m_startNode].m_position;
		bezier.d = netManager.m_nodes.m_buffer[segment.m_endNode].m_position;

		bool smoothStart = (netManager.m_nodes.m_buffer[segment.m_startNode].m_flags & NetNode.Flags.Middle) != NetNode.Flags.None;
		bool smoothEnd = (netManager.m_nodes.m_buffer[segment.m_endNode].m_flags & NetNode.Flags.Middle) != NetNode.Flags.None;

		NetSegment.CalculateMiddlePoints(bezier.a, segment.m_startDirection, bezier.d, segment.m_endDirection, smoothStart, smoothEnd, out bezier.b, out bezier.c);

		if (fromNodeID != segment.m_startNode)
		{
			bezier = bezier.Invert();
		}

		return bezier;
	}

	/// <summary>
	/// Returns the direction stored for the given node when it is the segment's start node,
	/// otherwise the end direction.
	/// </summary>
	private static Vector3 GetStartDirection(ushort segmentID, ushort startNodeID)
	{
		NetManager netManager = Singleton<NetManager>.instance;

		NetSegment segment = netManager.m_segments.m_buffer[segmentID];

		if (segment.m_startNode == startNodeID)
		{
			return segment.m_startDirection;
		}

		return segment.m_endDirection;
	}

	/// <summary>
	/// Returns the negated end direction when the given node is the segment's end node, otherwise
	/// the negated start direction.
	/// </summary>
	private static Vector3 GetEndDirection(ushort segmentID, ushort endNodeID)
	{
		NetManager netManager = Singleton<NetManager>.instance;

		NetSegment segment = netManager.m_segments.m_buffer[segmentID];

		if (segment.m_endNode == endNodeID)
		{
			return -segment.m_endDirection;
		}

		return -segment.m_startDirection;
	}

	/// <summary>Default junction handler; picks a random road from the given ones.</summary>
	private static ushort JunctionDefaultHandler(ushort[] roadIDs)
	{
		if (roadIDs.Length == 0)
		{
			return 0;
		}

		// An index is drawn from the simulation's randomizer between 0 and Length - 1; the empty
		// case is handled above.
		int idx = Singleton<SimulationManager>.instance.m_randomizer.Int32(0, roadIDs.Length - 1);
		return roadIDs[idx];
	}

	private static bool IsInsideGameAreaLimits(Vector3 position)
	{
		// Evaluates to 4800, so the accepted area is the square from -4800 to 4800 on both x and
		// z.
		const float limit = 0.5f * 76800.0f / 8;

		if (position.x < -limit || position.x > limit ||
			position.z < -limit || position.z > limit) return false;

		return true;
	}

	/// <summary>
	/// A position counts as inside the city when the game-area tile containing it is unlocked;
	/// every random and junction choice in this class relies on this test.
	/// </summary>
	private static bool IsInsideCityLimits(Vector3 position)
	{
		int tileX, tileZ;
		Singleton<GameAreaManager>.instance.GetTileXZ(position, out tileX, out tileZ);
		return Singleton<GameAreaManager>.instance.IsUnlocked(tileX, tileZ);
	}
	#endregion

	#region Camera Access Methods
	public Vector3 Position { get { return m_Transform.position; } }

	public Quaternion Rotation { get { return m_Transform.rotation; } }

	/// <summary>
	/// Moves in a straight line by linear interpolation over the given duration. Example: with
	/// duration 2, at time 1 the camera is at the midpoint. Without dodgeObjects, each step is
	/// still held at least 5 above terrain or water.
	/// </summary>
	public IEnumerator DollyCoroutine(Vector3 start, Vector3 end, float duration)
	{
		float time = 0f;
		while (time < duration)
		{
			SetCameraPosition(Vector3.Lerp(start, end, time / duration));
			yield return null;
			time += Time.deltaTime;
		}
	}

	/// <summary>
	/// Moves the focus toward the target at speed units per second from the current focal length.
	/// The last call sets the target exactly. Example: from 100 to 50 at speed 25 takes about 2
	/// seconds.
	/// </summary>
	public IEnumerator SetFocusDistanceSmoothCoroutine(float focusDistance, float speed)
	{
		float currentDistance = m_DepthOfField.focalLength;
		float sign = Mathf.Sign(focusDistance - currentDistance);
		while (sign < 0 ? currentDistance > focusDistance : currentDistance < focusDistance)
		{
			SetFocusDistance(currentDistance);
			yield return null;
			currentDistance += sign * speed * Time.deltaTime;
		}

		SetFocusDistance(focusDistance);
	}

	/// <summary>
	/// Same stepping as the focus version, applied to the aperture. Each step also enables depth of
	/// field.
	/// </summary>
	public IEnumerator SetApertureSmoothCoroutine(float aperture, float speed)
	{
		float currentAperture = m_DepthOfField.aperture;
		float sign = Mathf.Sign(aperture - currentAperture);
		while (sign < 0 ? currentAperture > aperture : currentAperture < aperture)
		{
			SetAperture(currentAperture, enabled: true);
			yield return null;
			currentAperture += sign * speed * Time.deltaTime;
		}

		SetAperture(aperture, enabled: true);
	}

	#endregion
}
