using System;
using ColossalFramework.Packaging;
using UnityEngine;

// A map theme asset: the textures, colours and tilings of the terrain, water and buildings, the sky
// and climate, and the disaster settings that replace a map's own.
public class MapThemeMetaData : MetaData
{
	public string name;

	public string environment;

	public string mapThemeRef;

	public DateTime timeStamp;

	// A non-zero hash (the name's, set as the theme is saved) marks it as published.
	public bool isPublished
	{
		get { return publishedHash != 0; }
	}

	public int publishedHash;

	public ModInfo[] mods;

	public Package.Asset imageRef;

	public Package.Asset steamPreviewRef;

	public Package.Asset localeOverrideRef;

	public Package.Asset buildingAbandonedDiffuse;

	public Package.Asset buildingBaseDiffuse;

	public Package.Asset buildingBaseNormal;

	public Package.Asset buildingBurntDiffuse;

	public Package.Asset buildingFloorDiffuse;

	public Package.Asset cliffDiffuseAsset;

	/// <summary>
	/// Each tiling value belongs to the texture asset declared just above it.
	/// </summary>
	public float cliffDiffuseTiling;

	public Package.Asset cliffSandNormalAsset;

	public float cliffSandNormalTiling;

	/// <summary>
	/// These settings replace the map's own disaster settings when the theme is used.
	/// </summary>
	public DisasterProperties.DisasterSettings[] disasterSettings;

	public Package.Asset downwardRoadDiffuse;

	public Color earlyNightZenithColor;

	public float exposure;

	public bool fertileDetailEnabled;

	public int fogProbabilityDay;

	public int fogProbabilityNight;

	public bool grassDetailEnabled;

	public Package.Asset grassDiffuseAsset;

	public Vector3 grassFertilityColorOffset;

	public Vector3 grassFieldColorOffset;

	public Vector3 grassForestColorOffset;

	public Vector3 grassPollutionColorOffset;

	public float grassTiling;

	public Package.Asset gravelDiffuseAsset;

	public float gravelTiling;

	public Color lateNightZenithColor;

	public float latitude;

	public Package.Asset lightColorPalette;

	public float longitude;

	/// <summary>
	/// Minimum and maximum temperatures are kept separately for day, night, rain and fog.
	/// </summary>
	public float maxTemperatureDay;

	public float maxTemperatureFog;

	public float maxTemperatureNight;

	public float maxTemperatureRain;

	public float mie;

	public float minTemperatureDay;

	public float minTemperatureFog;

	public float minTemperatureNight;

	public float minTemperatureRain;

	public Color moonInnerCorona;

	public Color moonOuterCorona;

	public float moonSize;

	public Package.Asset moonTexture;

	public Color nightHorizonColor;

	public int northernLightsProbability;

	public Package.Asset oilDiffuseAsset;

	public float oilTiling;

	public Package.Asset oreDiffuseAsset;

	public float oreTiling;

	public float outerSpaceIntensity;

	public Package.Asset pavementDiffuseAsset;

	public float pavementTiling;

	public int rainProbabilityDay;

	public int rainProbabilityNight;

	public float rayleight;

	public bool rocksDetailEnabled;

	public Package.Asset ruinedDiffuseAsset;

	public float ruinedTiling;

	public Package.Asset sandDiffuseAsset;

	public float sandDiffuseTiling;

	public Color skyTint;

	public float starsIntensity;

	public float sunAnisotropy;

	public float sunSize;

	public Package.Asset upwardRoadDiffuse;

	public Color waterClean;

	public Color waterDirty;

	public Package.Asset waterFoamAsset;

	public Package.Asset waterNormalAsset;

	public Color waterUnder;

	public override DateTime getTimeStamp
	{
		// Hands the stored fields to the base MetaData, which reads them through these getters.
		get
		{
			return timeStamp;
		}
	}

	public override string getEnvironment
	{
		get
		{
			return environment;
		}
	}

	// Remembers the asset the theme was read from, by the full name other descriptions refer to
	// it by.
	public void SetSelfRef(Package.Asset asset)
	{
		// A null asset clears the reference instead of keeping an older one.
		mapThemeRef = (asset != null) ? asset.fullName : null;
	}
}
