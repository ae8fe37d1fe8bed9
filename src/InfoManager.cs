/*
 * Keeps track of which info view overlay is selected and configures the rendering and simulation
 * managers to show it. A mode is first requested through SetCurrentMode. That request goes to
 * SetMode, which stores it as the "next" mode and at once reconfigures CoverageManager.
 * UpdateInfoMode later applies it as the "actual" mode through SetActualMode, but only once
 * CoverageManager is no longer waiting; that step sets overlay flags on many managers and switches
 * global shader keywords and colours. ToggleModeUI swaps the matching UI panels. A 64-bit mask of
 * visited views is saved through the nested Data container and compared against the views
 * available for the owned DLC and map environment, to unlock an achievement.
 */
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using ColossalFramework.UI;
using System;
using UnityEngine;

public class InfoManager : SimulationManagerBase<InfoManager, InfoProperties>, ISimulationManager
{
	/// <summary>
	/// Each value's integer is used as a bit index in the 64-bit view masks (1L &lt;&lt; (int)mode)
	/// and as an index into m_properties.m_modeProperties. Reordering or inserting values therefore
	/// changes the meaning of saved visited bits, and the properties array must have an entry for
	/// every index.
	/// </summary>
	public enum InfoMode
	{
		/// <summary>
		/// SetActualMode treats None as "overlay off": the camera returns to normal view and all
		/// info colours are set to the neutral colour.
		/// </summary>
		None,
		[EnumPosition("Game", "Electricity", 0)]
		Electricity,
		[EnumPosition("MapEditor", "Water", 0)]
		[EnumPosition("Game", "Water", 1)]
		Water,
		[EnumPosition("Game", "Crime", 12)]
		CrimeRate,
		[EnumPosition("Game", "Health", 5)]
		Health,
		[EnumPosition("Game", "Happiness", 4)]
		Happiness,
		[EnumPosition("Game", "Population", 14)]
		Density,
		[EnumPosition("Game", "NoisePollution", 10)]
		NoisePollution,
		[EnumPosition("MapEditor", "PublicTransport", 3)]
		[EnumPosition("Game", "PublicTransport", 13)]
		Transport,
		[EnumPosition("Game", "Pollution", 9)]
		Pollution,
		[EnumPosition("MapEditor", "Resources", 1)]
		[EnumPosition("Game", "Resources", 17)]
		NaturalResources,
		[EnumPosition("Game", "LandValue", 16)]
		LandValue,
		[EnumPosition("Game", "Districts", 18)]
		Districts,
		[EnumPosition("Game", "OutsideConnections", 15)]
		Connections,
		[EnumPosition("Game", "TrafficCongestion", 8)]
		Traffic,
		[EnumPosition("MapEditor", "WindSpeed", 2)]
		[EnumPosition("Game", "WindSpeed", 7)]
		Wind,
		[EnumPosition("Game", "Garbage", 2)]
		Garbage,
		[EnumPosition("Game", "Level", 6)]
		BuildingLevel,
		[EnumPosition("Game", "FireSafety", 11)]
		FireSafety,
		[EnumPosition("Game", "Education", 3)]
		Education,
		[EnumPosition("Game", "Entertainment", 19)]
		Entertainment,
		[EnumPosition("MapEditor", "TerrainHeight", 4)]
		[EnumPosition("Game", "TerrainHeight", 20)]
		TerrainHeight,
		[EnumPosition("Game", "Heating", 21)]
		Heating,
		[EnumPosition("Game", "Maintenance", 22)]
		Maintenance,
		[EnumPosition("Game", "Snow", 23)]
		Snow,
		[EnumPosition("Game", "EscapeRoutes", 24)]
		EscapeRoutes,
		[EnumPosition("Game", "Radio", 25)]
		Radio,
		[EnumPosition("Game", "Destruction", 26)]
		Destruction,
		[EnumPosition("Game", "DisasterDetection", 27)]
		DisasterDetection,
		DisasterHazard,
		[EnumPosition("AssetEditor", "TrafficRoutes", 1)]
		[EnumPosition("Game", "TrafficRoutes", 28)]
		TrafficRoutes,
		Underground,
		[EnumPosition("Game", "Tours", 30)]
		Tours,
		[EnumPosition("Game", "ParkMaintenance", 31)]
		ParkMaintenance,
		[EnumPosition("Game", "Tourism", 29)]
		Tourism,
		[EnumPosition("Game", "Post", 33)]
		Post,
		[EnumPosition("Game", "Industry", 32)]
		Industry
	}

	/// <summary>
	/// A sub-mode is only an index that each mode reads in its own way, so many names share a
	/// value: WaterPower, FlowingWater, DeathCare and HighSchool are all 1. SetMode and
	/// SetActualMode compare against Default, WaterPower, WindPower and PipeWater to mean indices
	/// 0, 1, 2 and 3 for any mode.
	/// </summary>
	public enum SubInfoMode
	{
		/// <summary>
		/// -1 marks no sub-mode. It matches none of the comparisons against 0 to 3, so modes that
		/// branch on sub-mode fall through to their else or no-op branch.
		/// </summary>
		None = -1,
		Default = 0,
		NormalPower = 0,
		WaterPower = 1,
		WindPower = 2,
		NormalWater = 0,
		FlowingWater = 1,
		GroundWater = 2,
		PipeWater = 3,
		HealthCare = 0,
		DeathCare = 1,
		ElementarySchool = 0,
		HighSchool = 1,
		University = 2,
		Import = 0,
		Export = 1,
		Monuments = 0,
		Beautification = 1,
		ParkAreas = 2,
		NormalTransport = 0,
		WaterTransport = 1,
		Police = 0,
		Prisons = 1,
		MaintenanceDepots = 0,
		RoadCondition = 1,
		SnowDumps = 0,
		RoadSnow = 1,
		DisasterDetection = 0,
		TsunamiDetection = 1,
		EarthquakeDetection = 2,
		MeteorDetection = 3,
		WeatherDetection = 4,
		FloodHazard = 0,
		LightningHazard = 1,
		MeteorHazard = 2,
		SinkholeHazard = 3,
		TornadoHazard = 4,
		EarthquakeHazard = 5,
		ForestFireHazard = 6,
		Paths = 0,
		JunctionSettings = 1,
		AdjustRoad = 2,
		UndergroundTunnels = 0,
		UndergroundPipes = 1,
		NormalGarbage = 0,
		FlowingGarbage = 1,
		Tourists = 0,
		Attractiveness = 1,
		Forestry = 0,
		Farming = 1,
		Ore = 2,
		Oil = 3
	}

	/// <summary>
	/// Save-game container that persists only m_visitedInfoViews. GetData registers a fresh
	/// instance, and each method reads or writes the singleton manager, not fields of its own.
	/// </summary>
	public class Data : IDataContainer
	{
		/// <summary>
		/// Always writes the full 64-bit visited mask, bracketed by the loading profiler's
		/// serialize markers.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "InfoManager");
			InfoManager instance = Singleton<InfoManager>.instance;
			s.WriteULong64(instance.m_visitedInfoViews);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "InfoManager");
		}

		/// <summary>
		/// Restores m_visitedInfoViews, matching the width used by the save's format version.
		/// </summary>
		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "InfoManager");
			InfoManager instance = Singleton<InfoManager>.instance;
			// Saves older than format 110003 stored the mask as 32 bits. Those are widened here,
			// so bits 32 to 63 come back as zero.
			if (s.version >= 110003u)
			{
				instance.m_visitedInfoViews = s.ReadULong64();
			}
			else
			{
				instance.m_visitedInfoViews = s.ReadUInt32();
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "InfoManager");
		}

		/// <summary>
		/// Nothing needs recomputing after load; only the profiler markers are recorded.
		/// </summary>
		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "InfoManager");
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "InfoManager");
		}
	}

	/// <summary>
	/// Requested mode. SetMode writes it, NextMode exposes it, and ToggleModeUI reads it to know
	/// which panel to hide.
	/// </summary>
	private InfoMode m_currentMode;

	private SubInfoMode m_currentSubMode;

	/// <summary>
	/// Mode whose overlay is currently applied. SetActualMode writes it and CurrentMode exposes it.
	/// It lags m_currentMode until UpdateInfoMode catches up.
	/// </summary>
	private InfoMode m_actualMode;

	private SubInfoMode m_actualSubMode;

	/// <summary>
	/// Found by the MainCamera tag in InitializeProperties. It may stay null, so every use is
	/// null-checked.
	/// </summary>
	private CameraController m_cameraController;

	/// <summary>
	/// One bit per InfoMode index, set the first time SetActualMode applies that mode. It is
	/// serialized by Data and cleared by UpdateData when a new game starts from a map or scenario.
	/// </summary>
	private ulong m_visitedInfoViews;

	/// <summary>
	/// Bits of every mode that Awake finds has a non-empty "Game" name. It is computed once and
	/// used as the starting point for m_availableInfoViews.
	/// </summary>
	private ulong m_gameInfoViews;

	/// <summary>
	/// Game views minus those excluded by missing DLC or environment, rebuilt in OnMetaDataReady.
	/// It stays zero until then, so IsInfoModeAvailable returns false for every mode before
	/// metadata is ready.
	/// </summary>
	private ulong m_availableInfoViews;

	/// <summary>
	/// Returns the applied mode, not the requested one; use NextMode to see a pending request.
	/// </summary>
	public InfoMode CurrentMode => m_actualMode;

	public SubInfoMode CurrentSubMode => m_actualSubMode;

	public InfoMode NextMode => m_currentMode;

	public SubInfoMode NextSubMode => m_currentSubMode;

	/// <summary>
	/// Public entry point for switching views. ToggleModeUI must run before SetMode because it
	/// compares the new mode with m_currentMode to find the old panel to hide; reversing the order
	/// would leave the old panel open. The panel is shown even when the mode is unchanged. The
	/// shader and manager flags are applied later, by UpdateInfoMode.
	/// </summary>
	public void SetCurrentMode(InfoMode mode, SubInfoMode subMode)
	{
		ToggleModeUI(mode);
		if (m_currentMode != mode || m_currentSubMode != subMode)
		{
			SetMode(mode, subMode);
		}
	}

	/// <summary>
	/// Tests the mode's bit in the available mask. For example, Water has index 2, so the test is
	/// against bit value 4.
	/// </summary>
	public bool IsInfoModeAvailable(InfoMode mode)
	{
		return (m_availableInfoViews & (ulong)(1L << (int)mode)) != 0;
	}

	/// <summary>
	/// Builds the mask of game views by testing each InfoMode's "Game" name, then subscribes to the
	/// loading events that reset the mode and compute availability.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		m_gameInfoViews = 0uL;
		Array values = Enum.GetValues(typeof(InfoMode));
		foreach (InfoMode item in values)
		{
			if (!string.IsNullOrEmpty(item.Name("Game")))
			{
				m_gameInfoViews |= (ulong)(1L << (int)item);
			}
		}
		Singleton<LoadingManager>.instance.m_metaDataReady += OnMetaDataReady;
		Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
	}

	/// <summary>
	/// Detaches OnLevelLoaded, so later level loads no longer call into this manager.
	/// </summary>
	private void OnDestroy()
	{
		Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
	}

	/// <summary>
	/// Promotes the pending mode to the applied mode. If CoverageManager is still waiting, nothing
	/// happens and the switch is tried again on the next call. The applied overlay can therefore
	/// trail the request by several calls, and a request changed in between is skipped entirely.
	/// </summary>
	public void UpdateInfoMode()
	{
		if (m_currentMode != m_actualMode || m_currentSubMode != m_actualSubMode)
		{
			if (!Singleton<CoverageManager>.instance.WaitingForIt())
			{
				SetActualMode(m_currentMode, m_currentSubMode);
			}
		}
	}

	/// <summary>
	/// Finds the camera controller, then forces both the pending and applied modes to None, so
	/// shaders and managers start with every overlay off.
	/// </summary>
	public override void InitializeProperties(InfoProperties properties)
	{
		base.InitializeProperties(properties);
		GameObject gameObject = GameObject.FindGameObjectWithTag("MainCamera");
		if (gameObject != null)
		{
			m_cameraController = gameObject.GetComponent<CameraController>();
		}
		SetMode(InfoMode.None, SubInfoMode.Default);
		SetActualMode(InfoMode.None, SubInfoMode.Default);
		ToggleModeUI(InfoMode.None);
	}

	/// <summary>
	/// Drops the camera reference only when the properties being destroyed are the ones this
	/// manager is using; other instances are left untouched.
	/// </summary>
	public override void DestroyProperties(InfoProperties properties)
	{
		if (m_properties == properties)
		{
			m_cameraController = null;
		}
		base.DestroyProperties(properties);
	}

	/// <summary>
	/// A fresh level always starts with no overlay. SetCurrentMode hides any open panel and clears
	/// the request, and SetActualMode applies None at once without waiting for CoverageManager.
	/// </summary>
	private void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		SetCurrentMode(InfoMode.None, SubInfoMode.Default);
		SetActualMode(InfoMode.None, SubInfoMode.Default);
	}

	/// <summary>
	/// Rebuilds m_availableInfoViews from the game-view mask. Each check below ANDs in a constant
	/// that clears a fixed group of mode bits when a DLC is not owned or the map environment rules
	/// a view out. These bits decide both IsInfoModeAvailable and which views count toward the
	/// achievement.
	/// </summary>
	private void OnMetaDataReady()
	{
		bool snowFallDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
		bool naturalDisastersDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
		bool parksDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);
		bool industryDLC = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
		// An exact string comparison with the metadata environment; any other environment name
		// counts as not winter.
		bool isWinter = Singleton<SimulationManager>.instance.m_metaData.m_environment == "Winter";
		m_availableInfoViews = m_gameInfoViews;
		// Runs when either the map is not winter or the snow DLC is missing, so this group of
		// views needs both to stay available.
		if (!isWinter || !snowFallDLC)
		{
			m_availableInfoViews &= 18446744073692774399uL;
		}
		if (!snowFallDLC)
		{
			m_availableInfoViews &= 18446744073696968703uL;
		}
		if (!naturalDisastersDLC)
		{
			m_availableInfoViews &= 18446744073206235135uL;
		}
		if (!parksDLC)
		{
			m_availableInfoViews &= 18446744060824649727uL;
		}
		if (!industryDLC)
		{
			m_availableInfoViews &= 18446743970630336511uL;
		}
	}

	/// <summary>
	/// Does nothing when the UI library does not exist yet. Otherwise it hides the panel of the
	/// previously requested mode, only when the mode actually changes, and then shows the panel of
	/// the new mode. Modes with no case here, such as None, Districts and Underground, have no
	/// panel: switching to them only hides the old one. Panel names do not always follow mode
	/// names; for example, Density uses PopulationInfoViewPanel and BuildingLevel uses
	/// LevelsInfoViewPanel.
	/// </summary>
	private void ToggleModeUI(InfoMode mode)
	{
		if (UIView.library != null)
		{
			if (m_currentMode != mode)
			{
				switch (m_currentMode)
				{
				case InfoMode.Health:
					UIView.library.Hide("HealthInfoViewPanel");
					break;
				case InfoMode.Connections:
					UIView.library.Hide("OutsideConnectionsInfoViewPanel");
					break;
				case InfoMode.CrimeRate:
					UIView.library.Hide("CrimeInfoViewPanel");
					break;
				case InfoMode.Density:
					UIView.library.Hide("PopulationInfoViewPanel");
					break;
				case InfoMode.Water:
					UIView.library.Hide("WaterInfoViewPanel");
					break;
				case InfoMode.Heating:
					UIView.library.Hide("HeatingInfoViewPanel");
					break;
				case InfoMode.Pollution:
					UIView.library.Hide("PollutionInfoViewPanel");
					break;
				case InfoMode.NoisePollution:
					UIView.library.Hide("NoisePollutionInfoViewPanel");
					break;
				case InfoMode.Wind:
					UIView.library.Hide("WindInfoViewPanel");
					break;
				case InfoMode.Traffic:
					UIView.library.Hide("TrafficInfoViewPanel");
					break;
				case InfoMode.LandValue:
					UIView.library.Hide("LandValueInfoViewPanel");
					break;
				case InfoMode.NaturalResources:
					UIView.library.Hide("NaturalResourcesInfoViewPanel");
					break;
				case InfoMode.Transport:
					UIView.library.Hide("PublicTransportInfoViewPanel");
					break;
				case InfoMode.Electricity:
					UIView.library.Hide("ElectricityInfoViewPanel");
					break;
				case InfoMode.Happiness:
					UIView.library.Hide("HappinessInfoViewPanel");
					break;
				case InfoMode.Education:
					UIView.library.Hide("EducationInfoViewPanel");
					break;
				case InfoMode.Garbage:
					UIView.library.Hide("GarbageInfoViewPanel");
					break;
				case InfoMode.FireSafety:
					UIView.library.Hide("FireSafetyInfoViewPanel");
					break;
				case InfoMode.Entertainment:
					UIView.library.Hide("EntertainmentInfoViewPanel");
					break;
				case InfoMode.BuildingLevel:
					UIView.library.Hide("LevelsInfoViewPanel");
					break;
				case InfoMode.Maintenance:
					UIView.library.Hide("RoadMaintenanceInfoViewPanel");
					break;
				case InfoMode.Snow:
					UIView.library.Hide("RoadSnowInfoViewPanel");
					break;
				case InfoMode.EscapeRoutes:
					UIView.library.Hide("EscapeRoutesInfoViewPanel");
					break;
				case InfoMode.Radio:
					UIView.library.Hide("RadioInfoViewPanel");
					break;
				case InfoMode.Destruction:
					UIView.library.Hide("DestructionInfoViewPanel");
					break;
				case InfoMode.DisasterDetection:
					UIView.library.Hide("DisasterDetectionInfoViewPanel");
					break;
				case InfoMode.DisasterHazard:
					UIView.library.Hide("DisasterRiskInfoViewPanel");
					break;
				case InfoMode.TerrainHeight:
					UIView.library.Hide("TerrainHeightInfoViewPanel");
					break;
				case InfoMode.TrafficRoutes:
					UIView.library.Hide("TrafficRoutesInfoViewPanel");
					break;
				case InfoMode.Tours:
					UIView.library.Hide("ToursInfoViewPanel");
					break;
				case InfoMode.ParkMaintenance:
					UIView.library.Hide("ParkMaintenanceInfoViewPanel");
					break;
				case InfoMode.Tourism:
					UIView.library.Hide("TourismInfoViewPanel");
					break;
				case InfoMode.Industry:
					UIView.library.Hide("IndustryInfoViewPanel");
					break;
				case InfoMode.Post:
					UIView.library.Hide("PostInfoViewPanel");
					break;
				}
			}
			// Runs even when the mode is unchanged, so asking again for the current mode shows its
			// panel again.
			switch (mode)
			{
			case InfoMode.Health:
				UIView.library.Show("HealthInfoViewPanel", true, true);
				break;
			case InfoMode.Connections:
				UIView.library.Show("OutsideConnectionsInfoViewPanel", true, true);
				break;
			case InfoMode.CrimeRate:
				UIView.library.Show("CrimeInfoViewPanel", true, true);
				break;
			case InfoMode.Density:
				UIView.library.Show("PopulationInfoViewPanel", true, true);
				break;
			case InfoMode.Water:
				UIView.library.Show("WaterInfoViewPanel", true, true);
				break;
			case InfoMode.Heating:
				UIView.library.Show("HeatingInfoViewPanel", true, true);
				break;
			case InfoMode.Pollution:
				UIView.library.Show("PollutionInfoViewPanel", true, true);
				break;
			case InfoMode.NoisePollution:
				UIView.library.Show("NoisePollutionInfoViewPanel", true, true);
				break;
			case InfoMode.Wind:
				UIView.library.Show("WindInfoViewPanel", true, true);
				break;
			case InfoMode.Traffic:
				UIView.library.Show("TrafficInfoViewPanel", true, true);
				break;
			case InfoMode.LandValue:
				UIView.library.Show("LandValueInfoViewPanel", true, true);
				break;
			case InfoMode.NaturalResources:
				UIView.library.Show("NaturalResourcesInfoViewPanel", true, true);
				break;
			case InfoMode.Transport:
				UIView.library.Show("PublicTransportInfoViewPanel", true, true);
				break;
			case InfoMode.Electricity:
				UIView.library.Show("ElectricityInfoViewPanel", true, true);
				break;
			case InfoMode.Happiness:
				UIView.library.Show("HappinessInfoViewPanel", true, true);
				break;
			case InfoMode.Education:
				UIView.library.Show("EducationInfoViewPanel", true, true);
				break;
			case InfoMode.Garbage:
				UIView.library.Show("GarbageInfoViewPanel", true, true);
				break;
			case InfoMode.Entertainment:
				UIView.library.Show("EntertainmentInfoViewPanel", true, true);
				break;
			case InfoMode.FireSafety:
				UIView.library.Show("FireSafetyInfoViewPanel", true, true);
				break;
			case InfoMode.BuildingLevel:
				UIView.library.Show("LevelsInfoViewPanel", true, true);
				break;
			case InfoMode.Maintenance:
				UIView.library.Show("RoadMaintenanceInfoViewPanel", true, true);
				break;
			case InfoMode.Snow:
				UIView.library.Show("RoadSnowInfoViewPanel", true, true);
				break;
			case InfoMode.EscapeRoutes:
				UIView.library.Show("EscapeRoutesInfoViewPanel", true, true);
				break;
			case InfoMode.Radio:
				UIView.library.Show("RadioInfoViewPanel", true, true);
				break;
			case InfoMode.Destruction:
				UIView.library.Show("DestructionInfoViewPanel", true, true);
				break;
			case InfoMode.DisasterDetection:
				UIView.library.Show("DisasterDetectionInfoViewPanel", true, true);
				break;
			case InfoMode.DisasterHazard:
				UIView.library.Show("DisasterRiskInfoViewPanel", true, true);
				break;
			case InfoMode.TerrainHeight:
				UIView.library.Show("TerrainHeightInfoViewPanel", true, true);
				break;
			case InfoMode.TrafficRoutes:
				UIView.library.Show("TrafficRoutesInfoViewPanel");
				break;
			case InfoMode.Tours:
				UIView.library.Show("ToursInfoViewPanel");
				break;
			case InfoMode.ParkMaintenance:
				UIView.library.Show("ParkMaintenanceInfoViewPanel");
				break;
			case InfoMode.Tourism:
				UIView.library.Show("TourismInfoViewPanel");
				break;
			case InfoMode.Industry:
				UIView.library.Show("IndustryInfoViewPanel");
				break;
			case InfoMode.Post:
				UIView.library.Show("PostInfoViewPanel");
				break;
			}
		}
	}

	/// <summary>
	/// Records the requested mode and points CoverageManager at the matching service, sub-service
	/// and level, with a float argument of 300, 500 or 2000 and a transferOnly flag. Most modes
	/// pass Service.None with 300, which is the same call as the default branch. UpdateInfoMode
	/// then waits on CoverageManager.WaitingForIt before it applies the overlay.
	/// </summary>
	private void SetMode(InfoMode mode, SubInfoMode subMode)
	{
		m_currentMode = mode;
		m_currentSubMode = subMode;
		switch (mode)
		{
		case InfoMode.Electricity:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Water:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		// Sub-mode 0 shows police coverage; any other sub-mode uses the plain None configuration.
		case InfoMode.CrimeRate:
			if (subMode == SubInfoMode.Default)
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.PoliceDepartment, ItemClass.SubService.None, ItemClass.Level.Level1, 500f, transferOnly: false);
			}
			else
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			}
			break;
		// WaterPower is used here only as sub-mode index 1 (the same value as DeathCare),
		// selecting Level2. Every other sub-mode uses Level1.
		case InfoMode.Health:
			if (subMode == SubInfoMode.WaterPower)
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.HealthCare, ItemClass.SubService.None, ItemClass.Level.Level2, 500f, transferOnly: false);
			}
			else
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.HealthCare, ItemClass.SubService.None, ItemClass.Level.Level1, 500f, transferOnly: false);
			}
			break;
		case InfoMode.Connections:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Happiness:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Density:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Pollution:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.NoisePollution:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Transport:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.NaturalResources:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.LandValue:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Districts:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Wind:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.FireSafety:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.FireDepartment, ItemClass.SubService.None, ItemClass.Level.Level1, 500f, transferOnly: false);
			break;
		case InfoMode.Entertainment:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: true);
			break;
		// Index 1 selects Level2 and index 2 selects Level3; anything else, including Default and
		// None, selects Level1. All three pass transferOnly true.
		case InfoMode.Education:
			if (subMode == SubInfoMode.WaterPower)
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Education, ItemClass.SubService.None, ItemClass.Level.Level2, 500f, transferOnly: true);
			}
			else if (subMode == SubInfoMode.WindPower)
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Education, ItemClass.SubService.None, ItemClass.Level.Level3, 500f, transferOnly: true);
			}
			else
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Education, ItemClass.SubService.None, ItemClass.Level.Level1, 500f, transferOnly: true);
			}
			break;
		case InfoMode.BuildingLevel:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Traffic:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Garbage:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Garbage, ItemClass.SubService.None, ItemClass.Level.None, 2000f, transferOnly: false);
			break;
		case InfoMode.TerrainHeight:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Heating:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		// Maintenance and Snow both use the road service at 2000 for sub-mode 0, with Level2 and
		// Level4 respectively. Their other sub-modes fall back to the None configuration.
		case InfoMode.Maintenance:
			if (subMode == SubInfoMode.Default)
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Road, ItemClass.SubService.None, ItemClass.Level.Level2, 2000f, transferOnly: false);
			}
			else
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			}
			break;
		case InfoMode.Snow:
			if (subMode == SubInfoMode.Default)
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Road, ItemClass.SubService.None, ItemClass.Level.Level4, 2000f, transferOnly: false);
			}
			else
			{
				Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			}
			break;
		case InfoMode.EscapeRoutes:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Disaster, ItemClass.SubService.None, ItemClass.Level.Level4, 500f, transferOnly: true);
			break;
		case InfoMode.Radio:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Destruction:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Disaster, ItemClass.SubService.None, ItemClass.Level.Level2, 2000f, transferOnly: false);
			break;
		case InfoMode.DisasterDetection:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.DisasterHazard:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.TrafficRoutes:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Underground:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Tours:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.ParkMaintenance:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.Beautification, ItemClass.SubService.BeautificationParks, ItemClass.Level.Level2, 2000f, transferOnly: false);
			break;
		case InfoMode.Tourism:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		case InfoMode.Post:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPost, ItemClass.Level.Level2, 500f, transferOnly: false);
			break;
		case InfoMode.Industry:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		default:
			Singleton<CoverageManager>.instance.SetMode(ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None, 300f, transferOnly: false);
			break;
		}
	}

	/// <summary>
	/// Applies a mode to everything that renders overlays. Every flag starts off and only the
	/// chosen mode turns some on. All of them are then pushed to the managers and shader keywords
	/// unconditionally, so whatever the previous mode enabled is switched off. A new overlay needs
	/// a local here, a case that sets it, and a push or keyword block below.
	/// </summary>
	private void SetActualMode(InfoMode mode, SubInfoMode subMode)
	{
		m_actualMode = mode;
		m_actualSubMode = subMode;
		ImmaterialResourceManager.Resource resource = ImmaterialResourceManager.Resource.None;
		int hazardMask = 0;
		bool electricityMapVisible = false;
		bool waterMapVisible = false;
		bool heatingMapVisible = false;
		bool waterInfoVisible = false;
		bool waterSimulationVisible = false;
		bool flowingPollutionVisible = false;
		bool districtsInfoVisible = false;
		bool parksInfoVisible = false;
		int linesVisible = 0;
		bool tunnelsVisible = false;
		bool groundPollutionVisible = false;
		bool windMapVisible = false;
		int naturalResourceMask = 0;
		bool renderTopographyInfo = false;
		bool transparentWater = false;
		bool fireSafetyVisible = false;
		bool renderDirectionArrows = false;
		bool pathsVisible = false;
		bool pathVisible = false;
		// DayNightProperties.instance can be null, for example before the scene has one, so the
		// refresh is guarded.
		DayNightProperties instance = DayNightProperties.instance;
		if (instance != null)
		{
			instance.Refresh();
		}
		// The None branch puts the camera in normal view and sets all four info colours to the
		// neutral colour. The else branch uses the per-mode colours and records the visit.
		if (mode == InfoMode.None)
		{
			if (m_cameraController != null)
			{
				m_cameraController.SetViewMode(CameraController.ViewMode.Normal);
			}
			if (m_properties != null)
			{
				Shader.SetGlobalColor("_InfoCurrentColor", m_properties.m_neutralColor.linear);
				Shader.SetGlobalColor("_InfoCurrentColorB", m_properties.m_neutralColor.linear);
				Shader.SetGlobalColor("_InfoTargetColor", m_properties.m_neutralColor.linear);
				Shader.SetGlobalColor("_InfoNegativeColor", m_properties.m_neutralColor.linear);
			}
			Shader.EnableKeyword("INFOMODE_OFF");
			Shader.DisableKeyword("INFOMODE_ON");
		}
		else
		{
			if (m_cameraController != null)
			{
				m_cameraController.SetViewMode(CameraController.ViewMode.Info);
			}
			if (m_properties != null)
			{
				// Indexed by the enum's integer, so m_modeProperties must be at least as long as
				// the highest InfoMode value.
				Shader.SetGlobalColor("_InfoCurrentColor", m_properties.m_modeProperties[(int)mode].m_activeColor.linear);
				Shader.SetGlobalColor("_InfoCurrentColorB", m_properties.m_modeProperties[(int)mode].m_activeColorB.linear);
				Shader.SetGlobalColor("_InfoTargetColor", m_properties.m_modeProperties[(int)mode].m_targetColor.linear);
				Shader.SetGlobalColor("_InfoNegativeColor", m_properties.m_modeProperties[(int)mode].m_negativeColor.linear);
			}
			// Adds this mode's bit to the visited mask. The achievement is only checked when the
			// bit is new, which keeps this path cheap on repeat visits.
			ulong visitedInfoViews = m_visitedInfoViews | (ulong)(1L << (int)mode);
			if (m_visitedInfoViews != visitedInfoViews)
			{
				m_visitedInfoViews = visitedInfoViews;
				// Unlocks when every available view has been visited and achievements are enabled.
				// For example, with available bits {1, 2} and visited {1}, the AND gives {1},
				// which is not equal, so nothing happens. Visited bits outside the available set
				// are ignored.
				if ((visitedInfoViews & m_availableInfoViews) == m_availableInfoViews && Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True && !PlatformService.achievements["WellInformed"].achieved)
				{
					PlatformService.achievements["WellInformed"].Unlock();
				}
			}
			Shader.EnableKeyword("INFOMODE_ON");
			Shader.DisableKeyword("INFOMODE_OFF");
			switch (mode)
			{
			// Index 1 adds water flow and terrain topography, for the water-power keyword below.
			// Index 2 adds the wind map, for the wind-power keyword.
			case InfoMode.Electricity:
				electricityMapVisible = true;
				if (subMode == SubInfoMode.WaterPower)
				{
					waterSimulationVisible = true;
					renderTopographyInfo = true;
				}
				else if (subMode == SubInfoMode.WindPower)
				{
					windMapVisible = true;
				}
				break;
			// Index 1 adds flowing pollution, index 2 adds ground pollution, and index 0 adds
			// water flow. Index 3 shows only the water map.
			case InfoMode.Water:
				waterMapVisible = true;
				waterInfoVisible = true;
				if (subMode == SubInfoMode.WaterPower)
				{
					waterSimulationVisible = true;
					flowingPollutionVisible = true;
				}
				else if (subMode == SubInfoMode.WindPower)
				{
					groundPollutionVisible = true;
				}
				else if (subMode == SubInfoMode.Default)
				{
					waterSimulationVisible = true;
				}
				break;
			case InfoMode.Pollution:
				waterInfoVisible = true;
				groundPollutionVisible = true;
				flowingPollutionVisible = true;
				break;
			case InfoMode.NoisePollution:
				resource = ImmaterialResourceManager.Resource.NoisePollution;
				break;
			case InfoMode.Transport:
				// A bit mask forwarded as is to TransportManager.LinesVisible. Any nonzero value
				// also enables INFOMODE_TRANSPORT below.
				linesVisible = -3201;
				tunnelsVisible = true;
				renderDirectionArrows = true;
				if (subMode == SubInfoMode.WaterPower)
				{
					waterSimulationVisible = true;
				}
				break;
			case InfoMode.NaturalResources:
				// All four bits are set, so later each of x, y, z and w in _NaturalResourceMask
				// becomes 1.
				naturalResourceMask = 1 | 2 | 4 | 8;
				break;
			case InfoMode.LandValue:
				resource = ImmaterialResourceManager.Resource.LandValue;
				break;
			case InfoMode.Districts:
				districtsInfoVisible = true;
				break;
			case InfoMode.Wind:
				windMapVisible = true;
				break;
			// Also sets an immaterial resource, but fireSafetyVisible takes precedence in the
			// keyword block below, so INFOMODE_IMMATERIAL stays off for this mode.
			case InfoMode.FireSafety:
				resource = ImmaterialResourceManager.Resource.FirewatchCoverage;
				fireSafetyVisible = true;
				break;
			case InfoMode.Entertainment:
				if (subMode == SubInfoMode.WindPower)
				{
					parksInfoVisible = true;
				}
				break;
			case InfoMode.Traffic:
				tunnelsVisible = true;
				renderDirectionArrows = true;
				break;
			case InfoMode.Garbage:
				if (subMode == SubInfoMode.WaterPower)
				{
					waterSimulationVisible = true;
					flowingPollutionVisible = true;
				}
				break;
			case InfoMode.TerrainHeight:
				transparentWater = true;
				renderTopographyInfo = true;
				break;
			case InfoMode.Heating:
				heatingMapVisible = true;
				break;
			case InfoMode.EscapeRoutes:
				linesVisible = 128;
				tunnelsVisible = true;
				renderDirectionArrows = true;
				break;
			case InfoMode.Radio:
				resource = ImmaterialResourceManager.Resource.RadioCoverage;
				break;
			// Index 0 shows both water flow and earthquake coverage. Index 1 shows only water flow
			// and index 2 only earthquake coverage. Other indices show neither.
			case InfoMode.DisasterDetection:
				if (subMode == SubInfoMode.Default)
				{
					waterSimulationVisible = true;
					resource = ImmaterialResourceManager.Resource.EarthquakeCoverage;
				}
				else if (subMode == SubInfoMode.WaterPower)
				{
					waterSimulationVisible = true;
				}
				else if (subMode == SubInfoMode.WindPower)
				{
					resource = ImmaterialResourceManager.Resource.EarthquakeCoverage;
				}
				break;
			case InfoMode.DisasterHazard:
				// One bit per hazard sub-mode: FloodHazard (0) gives 1 and ForestFireHazard (6)
				// gives 64. C# masks an int shift count to five bits, so None (-1) shifts by 31
				// and gives a nonzero mask.
				hazardMask = 1 << (int)subMode;
				break;
			// Tunnels always show. Index 0 turns on the path visualizer, index 1 direction arrows,
			// and index 2 the single-path display of NetAdjust.
			case InfoMode.TrafficRoutes:
				tunnelsVisible = true;
				if (subMode == SubInfoMode.Default)
				{
					pathsVisible = true;
				}
				else if (subMode == SubInfoMode.WaterPower)
				{
					renderDirectionArrows = true;
				}
				else if (subMode == SubInfoMode.WindPower)
				{
					pathVisible = true;
				}
				break;
			case InfoMode.Underground:
				if (subMode == SubInfoMode.Default)
				{
					tunnelsVisible = true;
				}
				else if (subMode == SubInfoMode.WaterPower)
				{
					waterInfoVisible = true;
				}
				break;
			case InfoMode.Tours:
				resource = ImmaterialResourceManager.Resource.Attractiveness;
				linesVisible = 3072;
				tunnelsVisible = true;
				renderDirectionArrows = true;
				break;
			// Tourism and Post set no flags, so they show only the mode colours and INFOMODE_ON,
			// with every other overlay off.
			case InfoMode.Tourism:
				break;
			case InfoMode.Post:
				break;
			// The bit does not follow the index order: index 1 gives bit 1, index 0 gives bit 2,
			// index 2 gives bit 4 and index 3 gives bit 8. For example, Default sets only the
			// vector's y component. Park info is shown for every Industry sub-mode.
			case InfoMode.Industry:
				if (subMode == SubInfoMode.WaterPower)
				{
					naturalResourceMask = 1;
				}
				else if (subMode == SubInfoMode.Default)
				{
					naturalResourceMask = 2;
				}
				else if (subMode == SubInfoMode.WindPower)
				{
					naturalResourceMask = 4;
				}
				else if (subMode == SubInfoMode.PipeWater)
				{
					naturalResourceMask = 8;
				}
				parksInfoVisible = true;
				break;
			}
		}
		// Every manager flag is assigned on every call, including for None, so values left by the
		// previous mode are overwritten.
		Singleton<ImmaterialResourceManager>.instance.ResourceMapVisible = resource;
		Singleton<DisasterManager>.instance.HazardMapVisible = hazardMask;
		Singleton<ElectricityManager>.instance.ElectricityMapVisible = electricityMapVisible;
		// Water map and water info both drive the same manager flag. Pollution mode, for example,
		// shows it through waterInfoVisible alone.
		Singleton<WaterManager>.instance.WaterMapVisible = waterMapVisible || waterInfoVisible;
		Singleton<WaterManager>.instance.HeatingMapVisible = heatingMapVisible;
		Singleton<DistrictManager>.instance.DistrictsInfoVisible = districtsInfoVisible;
		Singleton<DistrictManager>.instance.ParksInfoVisible = parksInfoVisible;
		Singleton<TransportManager>.instance.TunnelsVisibleInfo = tunnelsVisible;
		Singleton<TransportManager>.instance.LinesVisible = linesVisible;
		Singleton<WeatherManager>.instance.WindMapVisible = windMapVisible;
		Singleton<TerrainManager>.instance.RenderTopographyInfo = renderTopographyInfo;
		Singleton<TerrainManager>.instance.TransparentWater = transparentWater;
		Singleton<NetManager>.instance.RenderDirectionArrowsInfo = renderDirectionArrows;
		Singleton<NetManager>.instance.PathVisualizer.PathsVisible = pathsVisible;
		Singleton<NetManager>.instance.NetAdjust.PathVisible = pathVisible;
		// These colour refreshes are called after every flag above has been assigned, on each
		// applied mode change.
		Singleton<BuildingManager>.instance.UpdateBuildingColors();
		Singleton<NetManager>.instance.UpdateSegmentColors();
		Singleton<NetManager>.instance.UpdateNodeColors();
		// Each keyword block enables or disables every keyword in its group on every branch, so no
		// keyword is left on from the previous mode. The wind-power keyword is on only when
		// electricity and wind are both shown (Electricity, index 2).
		if (electricityMapVisible && windMapVisible)
		{
			Shader.EnableKeyword("INFOMODE_ELECTRICITY");
			Shader.EnableKeyword("INFOMODE_WINDPOWER");
			Shader.EnableKeyword("INFOMODE_WIND");
		}
		else if (electricityMapVisible)
		{
			Shader.EnableKeyword("INFOMODE_ELECTRICITY");
			Shader.DisableKeyword("INFOMODE_WINDPOWER");
			Shader.DisableKeyword("INFOMODE_WIND");
		}
		else if (windMapVisible)
		{
			Shader.DisableKeyword("INFOMODE_ELECTRICITY");
			Shader.DisableKeyword("INFOMODE_WINDPOWER");
			Shader.EnableKeyword("INFOMODE_WIND");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_ELECTRICITY");
			Shader.DisableKeyword("INFOMODE_WINDPOWER");
			Shader.DisableKeyword("INFOMODE_WIND");
		}
		// On only for Electricity with index 1, the only case that sets both flags.
		if (electricityMapVisible && waterSimulationVisible)
		{
			Shader.EnableKeyword("INFOMODE_WATERPOWER");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_WATERPOWER");
		}
		// Ground water takes precedence when both it and the water map are set (Water, index 2).
		// The heating map reuses INFOMODE_WATER. Pollution alone, as in Pollution mode, enables
		// INFOMODE_POLLUTION.
		if (waterMapVisible && groundPollutionVisible)
		{
			Shader.EnableKeyword("INFOMODE_WATER");
			Shader.EnableKeyword("INFOMODE_GROUNDWATER");
			Shader.DisableKeyword("INFOMODE_POLLUTION");
		}
		else if (waterMapVisible || heatingMapVisible)
		{
			Shader.EnableKeyword("INFOMODE_WATER");
			Shader.DisableKeyword("INFOMODE_GROUNDWATER");
			Shader.DisableKeyword("INFOMODE_POLLUTION");
		}
		else if (groundPollutionVisible)
		{
			Shader.DisableKeyword("INFOMODE_WATER");
			Shader.DisableKeyword("INFOMODE_GROUNDWATER");
			Shader.EnableKeyword("INFOMODE_POLLUTION");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_WATER");
			Shader.DisableKeyword("INFOMODE_GROUNDWATER");
			Shader.DisableKeyword("INFOMODE_POLLUTION");
		}
		// Flowing pollution is only shown on top of water flow. flowingPollutionVisible without
		// waterSimulationVisible, as in Pollution mode, turns both keywords off.
		if (waterSimulationVisible && flowingPollutionVisible)
		{
			Shader.EnableKeyword("INFOMODE_FLOWING_WATER_POLLUTION");
			Shader.EnableKeyword("INFOMODE_FLOWING_WATER");
		}
		else if (waterSimulationVisible)
		{
			Shader.DisableKeyword("INFOMODE_FLOWING_WATER_POLLUTION");
			Shader.EnableKeyword("INFOMODE_FLOWING_WATER");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_FLOWING_WATER_POLLUTION");
			Shader.DisableKeyword("INFOMODE_FLOWING_WATER");
		}
		if (fireSafetyVisible)
		{
			Shader.EnableKeyword("INFOMODE_FIRE_SAFETY");
			Shader.DisableKeyword("INFOMODE_IMMATERIAL");
		}
		else if (resource != ImmaterialResourceManager.Resource.None)
		{
			Shader.DisableKeyword("INFOMODE_FIRE_SAFETY");
			Shader.EnableKeyword("INFOMODE_IMMATERIAL");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_FIRE_SAFETY");
			Shader.DisableKeyword("INFOMODE_IMMATERIAL");
		}
		if (districtsInfoVisible)
		{
			Shader.EnableKeyword("INFOMODE_DISTRICTS");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_DISTRICTS");
		}
		if (linesVisible != 0)
		{
			Shader.EnableKeyword("INFOMODE_TRANSPORT");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_TRANSPORT");
		}
		// The vector is only uploaded while the keyword is on. When the keyword is off the
		// previous vector stays set but is unused.
		if (naturalResourceMask != 0)
		{
			Shader.EnableKeyword("INFOMODE_NATURAL");
			Vector4 value = default(Vector4);
			value.x = (((naturalResourceMask & 1) == 0) ? 0f : 1f);
			value.y = (((naturalResourceMask & 2) == 0) ? 0f : 1f);
			value.z = (((naturalResourceMask & 4) == 0) ? 0f : 1f);
			value.w = (((naturalResourceMask & 8) == 0) ? 0f : 1f);
			Shader.SetGlobalVector("_NaturalResourceMask", value);
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_NATURAL");
		}
		if (renderTopographyInfo)
		{
			Shader.EnableKeyword("INFOMODE_TERRAIN");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_TERRAIN");
		}
		if (hazardMask != 0)
		{
			Shader.EnableKeyword("INFOMODE_DISASTER_HAZARD");
		}
		else
		{
			Shader.DisableKeyword("INFOMODE_DISASTER_HAZARD");
		}
	}

	/// <summary>
	/// Saved visited views survive ordinary loads. A new game started from a map or scenario clears
	/// them, so the achievement must be earned again in that city.
	/// </summary>
	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("InfoManager.UpdateData");
		base.UpdateData(mode);
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario)
		{
			m_visitedInfoViews = 0uL;
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	/// <summary>
	/// Registers the Data container so that m_visitedInfoViews is written and read with the save.
	/// </summary>
	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	/// <summary>
	/// The explicit ISimulationManager members only forward to the base class methods of the same
	/// names.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}
}
