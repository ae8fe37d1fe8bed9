using System;
using ColossalFramework.Packaging;
using UnityEngine;

// The description saved beside a custom asset: its kind, class and size, its render statistics and
// the DLCs and mods it needs.
public class CustomAssetMetaData : MetaData
{
	public enum Type
	{
		Unknown,
		Building,
		Prop,
		Tree,
		Vehicle,
		Trailer,
		Citizen,
		Road,
		RoadElevation,
		Pillar,
		SubBuilding,
		PropVariation
	}

	public string name;

	public Type type;

	public ItemClass.Service service;

	public ItemClass.SubService subService;

	public ItemClass.Level level;

	public VehicleInfo.VehicleType vehicleType;

	// The lot in cells; a width below 1 marks an asset saved before sizes were kept.
	public int width;

	public int length;

	public int triangles;

	public int textureWidth;

	public int textureHeight;

	public int lodTriangles;

	public int lodTextureWidth;

	public int lodTextureHeight;

	public SteamHelper.DLC_BitMask dlcMask;

	public string guid;

	public string templateName;

	public DateTime timeStamp;

	public string[] steamTags;

	public ModInfo[] mods;

	public Package.Asset imageRef;

	public Package.Asset steamPreviewRef;

	public Package.Asset userDataRef;

	public override DateTime getTimeStamp
	{
		get
		{
			return timeStamp;
		}
	}

	public override string[] getTags
	{
		get
		{
			return steamTags ?? new string[0];
		}
	}
}
