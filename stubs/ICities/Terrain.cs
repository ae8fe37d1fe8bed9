// Mod API stand-in: the terrain heights a mod reads and writes, and the extension told of changes.
namespace ICities
{
	public interface ITerrain
	{
		IManagers managers { get; }

		int heightMapResolution { get; }

		float cellSize { get; }

		float RawToHeight(ushort rawHeight);

		ushort HeightToRaw(float height);

		void PositionToHeightMapCoord(float x, float z, out int heightX, out int heightZ);

		void HeightMapCoordToPosition(int heightX, int heightZ, out float x, out float z);

		void GetHeights(int heightX, int heightZ, int heightWidth, int heightLength, ushort[] rawHeights);

		void SetHeights(int heightX, int heightZ, int heightWidth, int heightLength, ushort[] rawHeights);

		float SampleTerrainHeight(float x, float z);

		float SampleWaterHeight(float x, float z);
	}

	public interface ITerrainExtension
	{
		void OnCreated(ITerrain terrain);

		void OnReleased();

		void OnAfterHeightsModified(float minX, float minZ, float maxX, float maxZ);
	}
}
