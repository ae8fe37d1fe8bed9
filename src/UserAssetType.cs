using ColossalFramework.Packaging;

// The kinds of package asset the game adds to the framework's own.
public static class UserAssetType
{
	public static readonly Package.AssetType SaveGameMetaData = (Package.AssetType)100;

	public static readonly Package.AssetType MapMetaData = (Package.AssetType)101;

	public static readonly Package.AssetType CustomAssetMetaData = (Package.AssetType)102;

	public static readonly Package.AssetType ColorCorrection = (Package.AssetType)103;

	public static readonly Package.AssetType DistrictStyleMetaData = (Package.AssetType)104;

	public static readonly Package.AssetType MapThemeMetaData = (Package.AssetType)105;

	public static readonly Package.AssetType SystemMapMetaData = (Package.AssetType)106;

	public static readonly Package.AssetType ScenarioMetaData = (Package.AssetType)107;

	// The map that a map theme shows in the theme editor.
	public static readonly Package.AssetType MapThemeMapMetaData = (Package.AssetType)108;
}
