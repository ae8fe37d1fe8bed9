using System;
using ColossalFramework;
using UnityEngine;

// Compiled into the mod API project (stubs/ICities), whose signatures take these enums: it may use engine and
// framework types only.
// The class of a prefab: its service, sub-service, level and layer. Services and sub-services have
// private (zoned, taxed) and public (city service) indices that the economy and building tables are
// laid out by: 8 private service slots and 16 private sub-service slots, 13 public services and 17
// public sub-services.
public class ItemClass : ScriptableObject
{
	// The values are those the code indexes by: the economy's statistics keep service n at n - 1 (Residential,
	// Commercial, Industrial and Office are the taxes, Tourism the tourists' income, Road to Disaster the budget),
	// and a building count of any service takes Road to Disaster less parks and monuments.
	public enum Service
	{
		None = 0,
		[EnumPosition("AssetImporter", null, 0)]
		Residential = 1,
		[EnumPosition("AssetImporter", null, 1)]
		Commercial = 2,
		[EnumPosition("AssetImporter", null, 2)]
		Industrial = 3,
		[EnumPosition("AssetImporter", null, 3)]
		Office = 8,
		Citizen = 6,
		Tourism = 7,
		[EnumPosition("Game", null, 0)]
		[EnumPosition("Budget", null, 0)]
		[EnumPosition("Budget2", null, 0)]
		[EnumPosition("MapEditor", null, 0)]
		[EnumPosition("AssetImporter", null, 4)]
		Road = 9,
		[EnumPosition("Game", null, 1)]
		[EnumPosition("Budget", null, 1)]
		[EnumPosition("AssetImporter", null, 5)]
		Electricity = 10,
		[EnumPosition("Game", null, 2)]
		[EnumPosition("Budget", null, 2)]
		[EnumPosition("AssetImporter", null, 6)]
		Water = 11,
		[EnumPosition("Game", null, 3)]
		[EnumPosition("Budget", null, 3)]
		[EnumPosition("AssetImporter", null, 7)]
		Garbage = 13,
		[EnumPosition("Game", null, 4)]
		[EnumPosition("Budget", null, 4)]
		[EnumPosition("AssetImporter", null, 8)]
		PlayerIndustry = 21,
		[EnumPosition("Game", null, 5)]
		[EnumPosition("Budget", null, 5)]
		[EnumPosition("AssetImporter", null, 9)]
		HealthCare = 14,
		[EnumPosition("Game", null, 6)]
		[EnumPosition("Budget", null, 6)]
		[EnumPosition("AssetImporter", null, 10)]
		FireDepartment = 15,
		[EnumPosition("Game", null, 7)]
		[EnumPosition("Budget", null, 7)]
		[EnumPosition("AssetImporter", null, 11)]
		Disaster = 20,
		[EnumPosition("Game", null, 8)]
		[EnumPosition("Budget", null, 8)]
		[EnumPosition("AssetImporter", null, 12)]
		PoliceDepartment = 16,
		[EnumPosition("Game", null, 9)]
		[EnumPosition("Budget", null, 9)]
		[EnumPosition("AssetImporter", null, 13)]
		Education = 18,
		[EnumPosition("Game", null, 10)]
		[EnumPosition("MapEditor", null, 1)]
		[EnumPosition("AssetImporter", null, 14)]
		PublicTransport = 19,
		[EnumPosition("Game", null, 11)]
		[EnumPosition("Budget", null, 10)]
		[EnumPosition("AssetImporter", null, 15)]
		Beautification = 12,
		[EnumPosition("Game", null, 12)]
		[EnumPosition("Budget", null, 11)]
		[EnumPosition("AssetImporter", null, 16)]
		Monument = 17,
		Vehicles = 4
	}

	public enum SubService
	{
		None = 0,
		[EnumPosition("AssetImporter", "ResidentialLow", 0)]
		ResidentialLow,
		[EnumPosition("AssetImporter", "ResidentialHigh", 1)]
		ResidentialHigh,
		[EnumPosition("AssetImporter", "ResidentialLowEco", 2)]
		ResidentialLowEco,
		[EnumPosition("AssetImporter", "ResidentialHighEco", 3)]
		ResidentialHighEco,
		[EnumPosition("AssetImporter", "CommercialLow", 4)]
		CommercialLow,
		[EnumPosition("AssetImporter", "CommercialHigh", 5)]
		CommercialHigh,
		[EnumPosition("AssetImporter", "CommercialLeisure", 6)]
		CommercialLeisure,
		[EnumPosition("AssetImporter", "CommercialTourist", 7)]
		CommercialTourist,
		[EnumPosition("AssetImporter", "CommercialEco", 8)]
		CommercialEco,
		[EnumPosition("AssetImporter", "IndustrialGeneric", 9)]
		IndustrialGeneric,
		[EnumPosition("AssetImporter", "IndustrialForestry", 10)]
		IndustrialForestry,
		[EnumPosition("AssetImporter", "IndustrialFarming", 11)]
		IndustrialFarming,
		[EnumPosition("AssetImporter", "IndustrialOil", 12)]
		IndustrialOil,
		[EnumPosition("AssetImporter", "IndustrialOre", 13)]
		IndustrialOre,
		[EnumPosition("AssetImporter", "OfficeGeneric", 14)]
		OfficeGeneric,
		[EnumPosition("AssetImporter", "OfficeHightech", 15)]
		OfficeHightech,
		PlayerIndustryForestry,
		PlayerIndustryFarming,
		PlayerIndustryOil,
		PlayerIndustryOre,
		[EnumPosition("Game", null, 0)]
		[EnumPosition("Budget", null, 0)]
		PublicTransportBus,
		[EnumPosition("Game", null, 1)]
		[EnumPosition("Budget", null, 1)]
		PublicTransportTram,
		[EnumPosition("Game", null, 2)]
		[EnumPosition("Budget", null, 2)]
		PublicTransportMetro,
		[EnumPosition("Game", null, 3)]
		[EnumPosition("Budget", null, 3)]
		PublicTransportTrain,
		[EnumPosition("Game", null, 4)]
		[EnumPosition("Budget", null, 4)]
		PublicTransportShip,
		[EnumPosition("Game", null, 5)]
		[EnumPosition("Budget", null, 5)]
		PublicTransportPlane,
		[EnumPosition("Game", null, 6)]
		[EnumPosition("Budget", null, 6)]
		PublicTransportTaxi,
		[EnumPosition("Game", null, 7)]
		[EnumPosition("Budget", null, 7)]
		PublicTransportMonorail,
		[EnumPosition("Game", null, 8)]
		[EnumPosition("Budget", null, 8)]
		PublicTransportCableCar,
		[EnumPosition("Game", null, 9)]
		[EnumPosition("Budget", null, 9)]
		PublicTransportTours,
		[EnumPosition("Game", null, 10)]
		[EnumPosition("Budget", null, 10)]
		PublicTransportPost,
		BeautificationParks
	}

	// Level1 is 0, so a level is also the 0..4 offset inside a class's block of five.
	public enum Level
	{
		None = -1,
		Level1 = 0,
		Level2 = 1,
		Level3 = 2,
		Level4 = 3,
		Level5 = 4
	}

	// Stored in four bits per zone cell; the eight values below 8 are the zone types (Unzoned and
	// Distant included) that per-zone tables are indexed by.
	public enum Zone
	{
		Unzoned = 0,
		Distant = 1,
		[EnumPosition(0)]
		[EnumPosition("Taxes", null, 0)]
		ResidentialLow = 2,
		[EnumPosition(1)]
		[EnumPosition("Taxes", null, 1)]
		ResidentialHigh = 3,
		[EnumPosition(2)]
		[EnumPosition("Taxes", null, 2)]
		CommercialLow = 4,
		[EnumPosition(3)]
		[EnumPosition("Taxes", null, 3)]
		CommercialHigh = 5,
		[EnumPosition(4)]
		[EnumPosition("Taxes", null, 4)]
		Industrial = 6,
		[EnumPosition(5)]
		[EnumPosition("Taxes", null, 5)]
		Office = 7,
		None = 15
	}

	public enum Placement
	{
		Manual,
		Automatic,
		Procedural
	}

	[Flags]
	public enum Availability
	{
		None = 0,
		Game = 1,
		MapEditor = 2,
		AssetEditor = 4,
		ScenarioEditor = 8,
		ThemeEditor = 16,
		GameAndMap = Game | MapEditor,
		GameAndAsset = Game | AssetEditor,
		Editors = MapEditor | AssetEditor | ScenarioEditor | ThemeEditor,
		All = Game | Editors
	}

	[Flags]
	public enum Layer
	{
		None = 0,
		Default = 1,
		MetroTunnels = 2,
		PublicTransport = 4,
		ShipPaths = 8,
		Markers = 16,
		WaterPipes = 32
	}

	public enum CollisionType
	{
		Undefined,
		Terrain,
		Elevated
	}

	public Service m_service;

	public SubService m_subService;

	public Level m_level = Level.None;

	public Layer m_layer = Layer.Default;

	// The services up to Office (the zones, and the citizens', tourists' and vehicles' income that the economy keeps
	// by level) take private slots 0..7; -1 for the others.
	public static int GetPrivateServiceIndex(Service service)
	{
		if (service >= Service.Residential && service <= Service.Office)
		{
			return service - Service.Residential;
		}
		return -1;
	}

	// The zoned sub-services take private sub-service slots 0..15; -1 for the others.
	public static int GetPrivateSubServiceIndex(SubService subService)
	{
		if (subService >= SubService.ResidentialLow && subService <= SubService.OfficeHightech)
		{
			return subService - SubService.ResidentialLow;
		}
		return -1;
	}

	// The city services take public slots 0..12 in the order Road..PlayerIndustry; -1 for the others.
	public static int GetPublicServiceIndex(Service service)
	{
		if (service >= Service.Road && service <= Service.PlayerIndustry)
		{
			return service - Service.Road;
		}
		return -1;
	}

	// The industry area, public transport and park sub-services take public sub-service slots
	// 0..16; -1 for the others.
	public static int GetPublicSubServiceIndex(SubService subService)
	{
		if (subService >= SubService.PlayerIndustryForestry && subService <= SubService.BeautificationParks)
		{
			return subService - SubService.PlayerIndustryForestry;
		}
		return -1;
	}
}
