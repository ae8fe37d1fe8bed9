// Mod API stand-in: the cinematic camera a mod scripts, its extension, and the base class scripts derive from.
using System.Collections;

namespace ICities
{
	public interface ICamera
	{
		IManagers managers { get; }

		void SetPosition(float x, float y, float z, bool dodgeObjects = false);

		void SetRotation(float horizontal, float vertical, float tilt);

		void FaceTowards(float x, float y, float z);

		void SetCameraTarget(float x, float y, float z, float distance, float verticalAngle, float horizontalAngle);

		void SetFade(float amount);

		void SetFocusDistance(float distance);

		int StartRoutine(IEnumerator script);

		void AbortRoutine(int scriptID);

		object WaitForRoutineToFinish(int scriptID);

		object WaitForNextFrame();

		object Wait(float seconds);

		ushort GetRandomBuilding(Service service, SubService subService, Level level);

		ushort GetBuildingWithName(string name);

		ushort GetNearestBuilding(float x, float y, float z);

		bool GetBuildingPosition(ushort id, out float x, out float y, out float z, out float angle);

		int OrbitBuilding(ushort id, float speed, float duration, float distance, float verticalAngle, float horizontalAngle);

		uint GetRandomCitizen();

		uint GetCitizenWithName(string name);

		uint GetNearestCitizen(float x, float y, float z);

		bool GetCitizenPosition(uint id, out float x, out float y, out float z, out float angle);

		int FollowCitizen(uint id, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle);

		ushort GetRandomVehicle(Service service, SubService subService, Level level);

		ushort GetVehicleWithName(string name);

		ushort GetNearestVehicle(float x, float y, float z);

		bool GetVehiclePosition(ushort id, out float x, out float y, out float z, out float angle);

		int FollowVehicle(ushort id, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle);

		ushort GetRandomRoad();

		ushort GetRoadWithName(string name);

		int FollowRoad(ushort roadID, float speed, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle, RoadJunctionHandler junctionCallback);

		int FadeIn(float seconds);

		int FadeOut(float seconds);

		float timeDelta { get; }

		void SetAperture(float aperture);

		int Dolly(float startX, float startY, float startZ, float endX, float endY, float endZ, float duration);

		int SetApertureSmooth(float aperture, float speed);

		int SetFocusDistanceSmooth(float focusDistance, float speed);

		void GetCameraPosition(out float x, out float y, out float z);

		void GetCameraAngle(out float horizontal, out float vertical, out float tilt);

		void MoveCamera(float x, float y, float z, bool relativeAngle);

		void RotateCamera(float horizontal, float vertical, float tilt);
	}

	public interface ICameraExtension
	{
		void OnCreated(ICamera camera);

		void OnReleased();

		string Name();

		IEnumerator OnStart(ICamera camera);

		void OnAbort();
	}

	// Picks the road to follow at a junction from the roads leaving it.
	public delegate ushort RoadJunctionHandler(ushort[] roadIDs);

	// A camera script: keeps the camera it is created with and forwards its helpers to it.
	public abstract class CameraExtensionBase : ICameraExtension
	{
		private ICamera m_camera;

		public virtual void OnCreated(ICamera camera)
		{
			m_camera = camera;
		}

		public virtual void OnReleased()
		{
			m_camera = null;
		}

		public abstract string Name();

		public abstract IEnumerator OnStart(ICamera camera);

		// Called when the script is stopped before it ends.
		public virtual void OnAbort()
		{
		}

		public int StartRoutine(IEnumerator script)
		{
			return m_camera.StartRoutine(script);
		}

		public object WaitForRoutineToFinish(int scriptID)
		{
			return m_camera.WaitForRoutineToFinish(scriptID);
		}

		public object Wait(float seconds)
		{
			return m_camera.Wait(seconds);
		}

		public int FadeIn(float seconds)
		{
			return m_camera.FadeIn(seconds);
		}

		public int FadeOut(float seconds)
		{
			return m_camera.FadeOut(seconds);
		}

		public ushort GetRandomBuilding(Service service, SubService subService, Level level)
		{
			return m_camera.GetRandomBuilding(service, subService, level);
		}

		public int OrbitBuilding(ushort id, float speed, float duration, float distance, float verticalAngle, float horizontalAngle)
		{
			return m_camera.OrbitBuilding(id, speed, duration, distance, verticalAngle, horizontalAngle);
		}

		public uint GetRandomCitizen()
		{
			return m_camera.GetRandomCitizen();
		}

		public int FollowCitizen(uint id, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle)
		{
			return m_camera.FollowCitizen(id, duration, distance, verticalAngle, horizontalAngle, relativeAngle);
		}

		public ushort GetRandomVehicle(Service service, SubService subService, Level level)
		{
			return m_camera.GetRandomVehicle(service, subService, level);
		}

		public int FollowVehicle(ushort id, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle)
		{
			return m_camera.FollowVehicle(id, duration, distance, verticalAngle, horizontalAngle, relativeAngle);
		}

		public ushort GetRandomRoad()
		{
			return m_camera.GetRandomRoad();
		}

		public int FollowRoad(ushort roadID, float speed, float duration, float distance, float verticalAngle, float horizontalAngle, bool relativeAngle, RoadJunctionHandler junctionCallback)
		{
			return m_camera.FollowRoad(roadID, speed, duration, distance, verticalAngle, horizontalAngle, relativeAngle, junctionCallback);
		}
	}

	// Kinds a camera script picks things by; None matches any. The values are the game's item class values.
	public enum Service
	{
		/// <summary>
		/// This stub declares only None here and in SubService and Level; the public ICities enums
		/// also name the game's services, sub-services and levels.
		/// </summary>
		None = 0
	}

	public enum SubService
	{
		None = 0
	}

	public enum Level
	{
		None = -1
	}
}
