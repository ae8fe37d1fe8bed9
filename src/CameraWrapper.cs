/*
 * Gives camera scripts a camera API made of plain float, ID and routine-handle calls, and forwards
 * each call to the CinematicCameraController passed to the constructor. Most calls convert floats
 * to Vector3 or Quaternion values, and some clamp them first. Long-running moves are built as
 * controller coroutines and started through StartCameraRoutine, and the returned integer ID is
 * what callers use to abort or wait. The class also keeps the list of ICameraExtension
 * implementations found by the plugin manager, plus one built-in extension. It reloads that list
 * whenever plugins change, calling OnReleased on the old extensions and OnCreated on the new ones.
 */
using System;
using ICities;
using ColossalFramework;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework.Plugins;
using System.Collections;

public class CameraWrapper : ICamera{

	/// <summary>
	/// Created on the first read of builtinCameraExtension and kept afterwards, so every reload
	/// appends this same instance, which then gets OnReleased and OnCreated again.
	/// </summary>
	private ICameraExtension m_BuiltinCameraExtension;
	private CinematicCameraController m_Controller;

	/// <summary>
	/// Replaced as a whole by GetImplementations and never edited in place, apart from appending
	/// the built-in extension.
	/// </summary>
	List<ICameraExtension> m_CameraExtensions = new List<ICameraExtension> ();

	/// <summary>
	/// Yields from the field as it stands when enumeration begins, which gives callers a read-only
	/// view; a reload swaps in a new list, so an enumeration already running carries on over the
	/// old one.
	/// </summary>
	public IEnumerable<ICameraExtension> cameraExtensions{
		get{ 
			foreach(ICameraExtension extension in m_CameraExtensions) yield return extension;
		}
	}

	public ICameraExtension builtinCameraExtension{
		get{ 
			if(m_BuiltinCameraExtension == null) m_BuiltinCameraExtension = new BuiltinCinematicCameraScript();
			return m_BuiltinCameraExtension;
		}
	}

  /// <summary>
  /// Loads the extensions at once and again on each plugin change or plugin state change; Release
  /// has to be called to detach these handlers.
  /// </summary>
  public CameraWrapper(CinematicCameraController controller){
		m_Controller = controller;
		GetImplementations();
		PluginManager.instance.eventPluginsChanged += GetImplementations;
		PluginManager.instance.eventPluginsStateChanged += GetImplementations;
		BindEvents ();
  }

	/// <summary>
	/// The old extensions are released before the list is replaced, so each one gets OnReleased
	/// before any new set gets OnCreated; the built-in extension goes last, after every plugin
	/// extension.
	/// </summary>
	void GetImplementations(){
		OnCameraExtensionsReleased();
		m_CameraExtensions = PluginManager.instance.GetImplementations<ICameraExtension>();
		m_CameraExtensions.Add(builtinCameraExtension);
		OnCameraExtensionsCreated();
	}

	/// <summary>
	/// Handlers are detached first so that no reload can recreate extensions after they have been
	/// released.
	/// </summary>
	public void Release(){
		PluginManager.instance.eventPluginsChanged -= GetImplementations;
		PluginManager.instance.eventPluginsStateChanged -= GetImplementations;
		UnBindEvents();
		OnCameraExtensionsReleased();
	}

	void BindEvents(){
		UnBindEvents();
	}

	void UnBindEvents(){
	}

	public IManagers managers { get { return SimulationManager.instance.m_ManagersWrapper; } }

	/// <summary>
	/// Each OnCreated call is caught on its own so that one failing extension does not stop the
	/// rest; the error names the plugin when the extension's assembly maps to one, and otherwise
	/// gets a generic message.
	/// </summary>
	void OnCameraExtensionsCreated(){
		for (int i = 0; i < m_CameraExtensions.Count; i++){
			try{
				m_CameraExtensions[i].OnCreated(this);
			}
			catch(Exception ex){
				var type = m_CameraExtensions[i].GetType();
				var plugin = PluginManager.instance.FindPluginInfo (type.Assembly);
				if (plugin != null) {
					var modException = new ModException ("The Mod " + plugin + " has caused an error", ex);
					ColossalFramework.UI.UIView.ForwardException (modException);
					Debug.LogException (modException);
				} else {
					Debug.LogException (ex);
					ColossalFramework.UI.UIView.ForwardException (new ModException("A Mod caused an error",ex));
				}
			}
		}
	}

	/// <summary>
	/// Same per-extension isolation as creation, so all extensions get OnReleased even if earlier
	/// ones throw.
	/// </summary>
	void OnCameraExtensionsReleased(){
		for (int i = 0; i < m_CameraExtensions.Count; i++){
			try{
				m_CameraExtensions[i].OnReleased();
			}
			catch(Exception ex){
				var type = m_CameraExtensions[i].GetType();
				var plugin = PluginManager.instance.FindPluginInfo (type.Assembly);
				if (plugin != null) {
					var modException = new ModException ("The Mod " + plugin + " has caused an error", ex);
					ColossalFramework.UI.UIView.ForwardException (modException);
					Debug.LogException (modException);
				} else {
					Debug.LogException (ex);
					ColossalFramework.UI.UIView.ForwardException (new ModException("A Mod caused an error",ex));
				}
			}
		}
	}

	public void SetPosition (float x, float y, float z, bool dodgeObjects = false){
		m_Controller.SetCameraPosition (new Vector3 (x, y, z), dodgeObjects);
	}

	/// <summary>
	/// Applies yaw about world up, then pitch about right, then roll about forward, which matches
	/// Quaternion.Euler(vertical, horizontal, tilt); these are the same axes that GetCameraAngle
	/// and RotateCamera use.
	/// </summary>
	public void SetRotation (float horizontal, float vertical, float tilt){
		var q = Quaternion.AngleAxis (horizontal, Vector3.up)
						* Quaternion.AngleAxis (vertical, Vector3.right)
						* Quaternion.AngleAxis (tilt, Vector3.forward);
		m_Controller.SetCameraRotation (q);
	}

	public void FaceTowards (float x, float y, float z){
		m_Controller.FaceCameraTowards (new Vector3 (x, y, z));
	}
		
	public void SetCameraTarget (float x, float y, float z, float distance, float verticalAngle, float horizontalAngle){
		// Negative distances become zero, e.g. -5 gives 0, while positive values pass through
		// unchanged.
		distance = Mathf.Max (0, distance);
		m_Controller.TargetCamera (new Vector3 (x, y, z), distance, verticalAngle, horizontalAngle);
	}

	public void SetFade (float amount){
		// Fade is limited to the range 0 to 1, e.g. 1.4 gives 1 and -0.2 gives 0.
		amount = Mathf.Clamp (amount, 0, 1);
		m_Controller.SetFade (amount);
	}

	public void SetFocusDistance (float distance){
		distance = Mathf.Max (0, distance);
		m_Controller.SetFocusDistance (distance);
	}

	/// <summary>
	/// The returned ID is the handle that AbortRoutine and WaitForRoutineToFinish accept.
	/// </summary>
	public int StartRoutine (IEnumerator script){
		return m_Controller.StartCameraRoutine (script);
	}

	public void AbortRoutine (int scriptID){
		m_Controller.AbortCameraRoutine (scriptID);
	}

	/// <summary>
	/// The result is meant to be yielded from a calling routine so that it resumes once the routine
	/// with this ID ends.
	/// </summary>
	public object WaitForRoutineToFinish (int scriptID){
		return m_Controller.SafeGetCoroutine (scriptID);
	}

	/// <summary>
	/// In a Unity coroutine, yielding null resumes the routine on the next frame.
	/// </summary>
	public object WaitForNextFrame(){
		return null;
	}

	public object Wait (float seconds){
		return m_Controller.Wait (seconds);
	}

	//BUILDING FOLLOWING
	public ushort GetRandomBuilding (Service service, SubService subService, Level level){
		// The casts convert by underlying integer value, so each ICities Service, SubService and
		// Level maps to the ItemClass member with the same number.
		return m_Controller.GetRandomBuilding ((ItemClass.Service)service, (ItemClass.SubService)subService, (ItemClass.Level)level);
	}

	public ushort GetBuildingWithName (string name){
		return m_Controller.GetBuildingWithName (name);
	}

	public ushort GetNearestBuilding (float x, float y, float z){
		return m_Controller.GetNearestBuilding (new Vector3 (x, y, z));
	}

	/// <summary>
	/// The out coordinates are copied from whatever position the controller wrote, even when it
	/// returns false.
	/// </summary>
	public bool GetBuildingPosition (ushort id, out float x, out float y, out float z, out float angle){
		Vector3 pos;
		bool success = m_Controller.GetBuildingPosition (id, out pos, out angle);
		x = pos.x;
		y = pos.y;
		z = pos.z;
		return success;
	}

	public int OrbitBuilding (ushort id, float speed, float duration, float distance, float verticalAngle, float horizontalAngle){
		// Builds the orbit coroutine and starts it like any script routine, so the returned ID can
		// be aborted or waited on.
		return m_Controller.StartCameraRoutine (m_Controller.OrbitBuildingCoroutine (id, speed, duration, distance, verticalAngle, horizontalAngle));
	}


	//CITIZEN FOLLOWING
	public uint GetRandomCitizen(){
		return m_Controller.GetRandomCitizen();
	}

	public uint GetCitizenWithName (string name){
		return m_Controller.GetCitizenWithName (name);
	}

	public uint GetNearestCitizen (float x, float y, float z){
		return m_Controller.GetNearestCitizen (new Vector3 (x, y, z));
	}

	public bool GetCitizenPosition (uint id, out float x, out float y, out float z, out float angle){
		var pos = new Vector3 ();
		bool success = m_Controller.GetCitizenPosition (id, out pos, out angle);
		x = pos.x;
		y = pos.y;
		z = pos.z;
		return success;
	}

	public int FollowCitizen (uint id, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle){
		return m_Controller.StartCameraRoutine (m_Controller.FollowCitizenCoroutine (id, duration, distance, verticalAngle, horizontalAngle, relativeAngle));
	}


	//VEHICLE FOLLOWING
	public ushort GetRandomVehicle (Service service, SubService subService, Level level){
		return m_Controller.GetRandomVehicle ((ItemClass.Service)service, (ItemClass.SubService)subService, (ItemClass.Level)level);
	}

	public ushort GetVehicleWithName (string name){
		return m_Controller.GetVehicleWithName (name);
	}

	public ushort GetNearestVehicle (float x, float y, float z){
		return m_Controller.GetNearestVehicle (new Vector3 (x, y, z));
	}

	public bool GetVehiclePosition (ushort id, out float x, out float y, out float z, out float angle){
		Vector3 pos;
		bool success = m_Controller.GetVehiclePosition (id, out pos, out angle);
		x = pos.x;
		y = pos.y;
		z = pos.z;
		return success;
	}

	public int FollowVehicle (ushort id, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle){
		return m_Controller.StartCameraRoutine (m_Controller.FollowVehicleCoroutine (id, duration, distance, verticalAngle, horizontalAngle, relativeAngle));
	}

	//ROAD FOLLOWING
	public ushort GetRandomRoad (){
		return m_Controller.GetRandomRoad();
	}

	public ushort GetRoadWithName (string name){
		return m_Controller.GetRoadWithName (name);
	}

	public int FollowRoad (ushort roadID, float speed, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle, RoadJunctionHandler junctionCallback){
		return m_Controller.StartCameraRoutine (m_Controller.FollowRoadCoroutine (roadID, speed, duration, distance, verticalAngle, horizontalAngle, relativeAngle, junctionCallback));
	}

	//CINEMATIC EFFECTS
	public int FadeIn (float seconds){
		return m_Controller.StartCameraRoutine (m_Controller.FadeIn (seconds));
	}

	public int FadeOut (float seconds){
		return m_Controller.StartCameraRoutine (m_Controller.FadeOut (seconds));
	}

	/// <summary>
	/// Seconds since the previous frame, taken from Unity's frame timer.
	/// </summary>
	public float timeDelta{ get { return Time.deltaTime; } }

	public void SetAperture (float aperture){
		m_Controller.SetAperture (aperture, true);
	}

	public int Dolly (float startX, float startY, float startZ, float endX, float endY, float endZ, float duration){
		return m_Controller.StartCameraRoutine (m_Controller
			.DollyCoroutine (new Vector3(startX, startY, startZ), new Vector3(endX, endY, endZ), duration));
	}

	public int SetApertureSmooth (float aperture, float speed){
		return m_Controller.StartCameraRoutine (m_Controller
			.SetApertureSmoothCoroutine (aperture, speed));
	}

	public int SetFocusDistanceSmooth (float focusDistance, float speed){
		return m_Controller.StartCameraRoutine (m_Controller
			.SetFocusDistanceSmoothCoroutine (focusDistance, speed));
	}

	public void GetCameraPosition (out float x, out float y, out float z){
		Vector3 position = m_Controller.Position;
		x = position.x;
		y = position.y;
		z = position.z;
	}

	public void GetCameraAngle (out float horizontal, out float vertical, out float tilt){
		Quaternion rotation = m_Controller.Rotation;
		// eulerAngles gives values from 0 to 360, so for example SetRotation(-30, 10, 0) reads
		// back here as horizontal 330 and vertical 10.
		horizontal = rotation.eulerAngles.y;
		vertical = rotation.eulerAngles.x;
		tilt = rotation.eulerAngles.z;
	}

	public void MoveCamera(float x, float y, float z, bool relativeAngle){
		Vector3 add = new Vector3 (x, y, z);
		// With relativeAngle set, the offset is taken in camera space; for example (0, 0, 10)
		// moves 10 units along the camera's view direction, not along world z.
		if(relativeAngle){
			add = m_Controller.Rotation * add;
		}
		m_Controller.SetCameraPosition (m_Controller.Position + add, false);
	}

	public void RotateCamera(float horizontal, float vertical, float tilt){
		// Adds the deltas to the current Euler angles using the x = vertical, y = horizontal, z =
		// tilt mapping that SetRotation uses, then rebuilds the rotation.
		m_Controller.SetCameraRotation (Quaternion.Euler (m_Controller.Rotation.eulerAngles + new Vector3 (vertical, horizontal, tilt)));
	}
}
