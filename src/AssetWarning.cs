/// <summary>
/// Class to calculate and display a warning message for a specific asset.
/// </summary>
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;

/// <summary>
/// Compares an asset's triangle counts and texture sizes with fixed limits per asset type.
/// </summary>
public class AssetWarning
{
    // Dictionary with a list of the triangle cut-off point values indexed by metatype.
    public readonly static Dictionary<CustomAssetMetaData.Type, int> Triangles = new Dictionary<CustomAssetMetaData.Type, int>()
    {
        { CustomAssetMetaData.Type.Building, 15000 },
        { CustomAssetMetaData.Type.Vehicle, 7000 },
        { CustomAssetMetaData.Type.Prop, 1000 },
        { CustomAssetMetaData.Type.Tree, 1000 },
        { CustomAssetMetaData.Type.Trailer, 0 },
        { CustomAssetMetaData.Type.Unknown, 0 },
        { CustomAssetMetaData.Type.SubBuilding, 0 },
        { CustomAssetMetaData.Type.PropVariation, 0 },
        { CustomAssetMetaData.Type.Citizen, 0 }
    };

    // Dictionary with a list of the LOD triangle cut-off point values indexed by metatype.
    public static Dictionary<CustomAssetMetaData.Type, int> LODTriangles = new Dictionary<CustomAssetMetaData.Type, int>()
    {
        { CustomAssetMetaData.Type.Building, 300 },
        { CustomAssetMetaData.Type.Vehicle, 100 },
        { CustomAssetMetaData.Type.Prop, 100 },
        { CustomAssetMetaData.Type.Tree, 0 },
        { CustomAssetMetaData.Type.Trailer, 0 },
        { CustomAssetMetaData.Type.Unknown, 0 },
        { CustomAssetMetaData.Type.SubBuilding, 0 },
        { CustomAssetMetaData.Type.PropVariation, 0 },
        { CustomAssetMetaData.Type.Citizen, 0 }
    };

    // Values for maximum texture dimensions (height and width).
    public readonly static int TextureHeight = 4096;
    public readonly static int TextureWidth = 4096;

    // Values for LOD texture dimensions (height and width).
    public readonly static int LODTextureHeight = 512;
    public readonly static int LODTextureWidth = 512;

    // Calculates the warning message for this custom asset.
    public static string WarningMessage(CustomAssetMetaData meta)
    {
        // Unpacks the metadata fields in the parameter order the overload expects.
        return WarningMessage(meta.type, meta.triangles, meta.textureHeight, meta.textureWidth, meta.lodTriangles, meta.lodTextureHeight, meta.lodTextureWidth);
    }

    // Builds and returns an appropriate warning message based on the parameters.
    public static string WarningMessage(CustomAssetMetaData.Type type, int triangles, int textureHeight, int textureWidth, int lodTriangles, int lodTextureHeight, int lodTextureWidth)
    {
        string warningMessage = string.Empty;
        int numTriangles, numLODTriangles;

        // A type missing from either table yields no warning at all. A limit of 0 means any
        // positive count warns; for example, a Trailer with 1 triangle gets a triangle warning.
        if (!Triangles.TryGetValue(type, out numTriangles))
        {
            return string.Empty;
        }
        if (!LODTriangles.TryGetValue(type, out numLODTriangles))
        {
            return string.Empty;
        }

        // Check each variable against the corresponding limit and build the warning message based on the culprits.
        if (triangles > numTriangles)
        {
            warningMessage += StringUtils.SafeFormat(Locale.Get("ASSET_WARNING_TRIANGLE") + "\n", triangles, numTriangles);
        }
        if (lodTriangles > numLODTriangles)
        {
            warningMessage += StringUtils.SafeFormat(Locale.Get("ASSET_WARNING_LOD_TRIANGLE") + "\n", lodTriangles, numLODTriangles);
        }
        // Either dimension alone triggers the warning; for example, 2048 wide by 8192 high fails
        // because 8192 > 4096. The arguments are passed width first, then height.
        if (textureHeight > TextureHeight || textureWidth > TextureWidth)
        {
            warningMessage += StringUtils.SafeFormat(Locale.Get("ASSET_WARNING_TEXTURE") + "\n", textureWidth, textureHeight, TextureWidth, TextureHeight);
        }
        // The same rule applies with the 512 limits; for example, a 1024 by 256 LOD texture warns
        // on width.
        if (lodTextureHeight > LODTextureHeight || lodTextureWidth > LODTextureWidth)
        {
            warningMessage += StringUtils.SafeFormat(Locale.Get("ASSET_WARNING_LOD_TEXTURE") + "\n", lodTextureWidth, lodTextureHeight, LODTextureWidth, LODTextureHeight);
        }

        return warningMessage;
    }
}
