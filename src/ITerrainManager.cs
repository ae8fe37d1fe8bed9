// What TerrainManager calls on every registered manager when an area of the terrain changes.
public interface ITerrainManager
{
	void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea);

	void AfterTerrainUpdate(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea);
}
