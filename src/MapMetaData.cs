using System;
using ColossalFramework.Packaging;
using UnityEngine;
using ColossalFramework.IO;

// The description saved beside a map: its name, look and resources, and the outside connections
// it offers.
public class MapMetaData : MetaData
{
	public string mapName;

	public string environment;

	public string mapThemeRef;

	public DateTime timeStamp;

	public Package.Asset imageRef;

	public Package.Asset steamPreviewRef;

	public bool builtin;

	// A non-zero hash (the name's, set as the map is saved) marks it as published.
	public bool isPublished
	{
		get { return publishedHash != 0; }
	}

	public int publishedHash;

	public ModInfo[] mods;

	// The share of the map that can be built on, in percent.
	public int buildableArea;

	public uint fertileLandAmount;

	public uint forestAmount;

	public uint oilAmount;

	public uint oreAmount;

	public uint waterAmount;

	public float maxResourceAmount;

	public int incomingRoads;

	public int outgoingRoads;

	public int incomingTrainTracks;

	public int outgoingTrainTracks;

	public int incomingShipPath;

	public int outgoingShipPath;

	public int incomingPlanePath;

	public int outgoingPlanePath;

	public override DateTime getTimeStamp
	{
		get
		{
			return timeStamp;
		}
	}

	public override int getBuildableArea
	{
		get
		{
			return buildableArea;
		}
	}

	public override string getEnvironment
	{
		get
		{
			return environment;
		}
	}

	public override bool getBuiltin
	{
		get
		{
			return builtin;
		}
	}

	public bool IsBuiltinMap(string packagePath)
	{
		return IsBuiltinPath(packagePath);
	}

	// Maps and scenarios that come with the game lie in the game's content folder.
	private static bool IsBuiltinPath(string packagePath)
	{
		return !string.IsNullOrEmpty(packagePath) && packagePath.StartsWith(DataLocation.gameContentPath, StringComparison.OrdinalIgnoreCase);
	}
}
