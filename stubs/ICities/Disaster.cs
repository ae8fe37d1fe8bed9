// Mod API stand-in: disasters a mod creates and steers, and the extension told of each stage.
namespace ICities
{
	public interface IDisaster
	{
		IManagers managers { get; }

		bool DisastersEnabled();

		ushort CreateDisaster(DisasterSettings settings);

		DisasterSettings GetDisasterSettings(ushort disasterID);

		void SetDisasterName(ushort disasterID, string name);

		void StartDisaster(ushort disasterID);

		void DetectDisaster(ushort disasterID);

		void ActivateDisaster(ushort disasterID);

		void DeactivateDisaster(ushort disasterID);

		void EndDisaster(ushort disasterID);

		void DestroyStuff(float positionX, float positionY, float positionZ, float removeRadius, float destructionRadiusMin, float destructionRadiusMax, float burnRadiusMin, float burnRadiusMax);
	}

	public interface IDisasterExtension
	{
		void OnCreated(IDisaster disaster);

		void OnReleased();

		void OnDisasterCreated(ushort disasterID);

		void OnDisasterStarted(ushort disasterID);

		void OnDisasterDetected(ushort disasterID);

		void OnDisasterActivated(ushort disasterID);

		void OnDisasterDeactivated(ushort disasterID);

		void OnDisasterFinished(ushort disasterID);
	}

	public enum DisasterType
	{
		Earthquake,
		ForestFire,
		MeteorStrike,
		ThunderStorm,
		Tornado,
		Tsunami,
		StructureCollapse,
		StructureFire,
		Sinkhole,
		Custom
	}

	public struct DisasterSettings
	{
		public DisasterType type;

		public string name;

		public float targetX;

		public float targetY;

		public float targetZ;

		public float angle;

		public byte intensity;
	}
}
