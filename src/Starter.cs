/*
 * Boots the game from a single scene object: on the first Awake it configures platform services,
 * parses command-line options, registers settings files, applies resolution and logging, registers
 * achievements, loads mods, sets the locale, and registers the simulation managers. It then starts
 * either the intro or a new level and destroys its own game object. The static constructor runs
 * first and sets framework-wide resolvers and configuration. The static m_started flag is shared
 * across instances, so only the first Starter performs this work and any later copy removes
 * itself. Each stage has its own try/catch, so a failure is logged and the next stage still runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.PlatformServices;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;

public class Starter : MonoBehaviour
{
	public bool m_autoLoad;

	public bool m_loadIntro;

	public SimulationManager.UpdateMode m_loadMode = SimulationManager.UpdateMode.NewGameFromMap;

	public string m_mainScene = "Game";

	public string m_environment = "Sunny";

	[NonSerialized]
	public static bool m_started;

	public string m_uiScene = "InGame";
	
	private static readonly string format = "Machine ID: {0}\r\nModel: {1}\r\nOS: {6}\r\nLanguage: {7}\r\nCPU: {8} ({9} core(s))\r\nSystem Memory: {10}\r\nGfx Device: {2}\r\nGfx Version: {3}\r\nGfx Memory: {4}\r\nGfx Shader Model: {5}\r\nGame Version: {11}\r\n";

	/// <summary>
	/// Runs once before the first Starter instance exists, so before any Awake. It hooks type and
	/// assembly resolution and sets static configuration on framework classes. It also registers
	/// package serializer and deserializer handlers and the default legacy type resolver.
	/// </summary>
	static Starter()
	{
		AppDomain.CurrentDomain.TypeResolve += BuildConfig.CurrentDomain_AssemblyResolve;
		AppDomain.CurrentDomain.AssemblyResolve += BuildConfig.CurrentDomain_AssemblyResolve;
		NewsFeedPanel.steamNewsFeedURL = "https://news.example/feeds/content";
		ParadoxAccountCreate.emailTemplate = string.Empty;
		ParadoxAccountCreate.landingUrl = "http://auth.example/cas";
		DataLocation.isEditor = false;
		DataLocation.productName = "Cities_Skylines";
		DataLocation.productVersion = 180610064u;
		DataLocation.migrateProductFrom = "Cities";
		PackageManager.assetStateSettingsFile = Settings.userGameState;
		PluginManager.assetStateSettingsFile = Settings.userGameState;
		PackageSerializer.SetCustomSerializer(PackageHelper.CustomSerialize);
		PackageDeserializer.SetCustomDeserializer(PackageHelper.CustomDeserialize);
		PackageDeserializer.SetUnknownTypeHandler(PackageHelper.UnknownTypeHandler);
		PackageDeserializer.SetResolveLegacyTypeHandler(PackageHelper.ResolveLegacyTypeHandler);
		PackageDeserializer.SetResolveLegacyMemberHandler(PackageHelper.ResolveLegacyMemberHandler);
		DataSerializer.SetDefaultLegacyResolver(BuildConfig.ResolveLegacyType);
	}

	/// <summary>
	/// Saved width and height default to the current monitor resolution. When the windowed flag is
	/// set, or both sizes are saved, the saved size is applied, and the windowed flag also forces
	/// fullscreen off. For example, with nothing saved and no windowed flag, the game goes
	/// fullscreen at the current Screen.width and Screen.height.
	/// </summary>
	private void SetStartupResolution(bool windowed)
	{
		SavedInt savedInt = new SavedInt(Settings.screenWidth, Settings.gameSettingsFile, Screen.currentResolution.width);
		SavedInt savedInt2 = new SavedInt(Settings.screenHeight, Settings.gameSettingsFile, Screen.currentResolution.height);
		SavedBool savedBool = new SavedBool(Settings.fullscreen, Settings.gameSettingsFile, true);
		if (windowed || (savedInt.exists && savedInt2.exists))
		{
			if (windowed)
			{
				savedBool.value = false;
			}
			CODebugBase<LogChannel>.Log(LogChannel.Core, $"Setting initial resolution to {savedInt} {savedInt2} {savedBool}");
			Screen.SetResolution(savedInt, savedInt2, savedBool);
		}
		else if (!windowed)
		{
			Screen.SetResolution(Screen.width, Screen.height, true);
		}
		// Uses the last quality level; the same number is stored under UnityGraphicsQuality.
		int num = QualitySettings.names.Length - 1;
		QualitySettings.SetQualityLevel(num);
		PlayerPrefs.SetInt("UnityGraphicsQuality", num);
		// Vsync comes from the game settings file, falling back to DefaultSettings.vsync, and is
		// applied after the quality level is chosen.
		SavedInt savedInt3 = new SavedInt(Settings.vsync, Settings.gameSettingsFile, DefaultSettings.vsync, true);
		CODebugBase<LogChannel>.Log(LogChannel.Core, "Setting vsync to " + savedInt3.value);
		QualitySettings.vSyncCount = savedInt3.value;
	}

	/// <summary>
	/// The placeholder numbers in format do not follow the array order. For example, {6} (OS) takes
	/// the seventh element, operatingSystem, and {11} takes the application version.
	/// </summary>
	private string ReportSystemInfo()
	{
		string text = StringUtils.SafeFormat(Starter.format, new object[12]
		{
			SystemInfo.deviceUniqueIdentifier,
			SystemInfo.deviceModel,
			SystemInfo.graphicsDeviceName,
			SystemInfo.graphicsDeviceVersion,
			SystemInfo.graphicsMemorySize,
			SystemInfo.graphicsShaderLevel,
			SystemInfo.operatingSystem,
			Application.systemLanguage,
			SystemInfo.processorType,
			SystemInfo.processorCount,
			SystemInfo.systemMemorySize,
			BuildConfig.applicationVersionFull
		});
		return text;
	}

	/// <summary>
	/// Copies recursively and overwrites any existing file with the same name. It throws
	/// DirectoryNotFoundException when the source is missing. The destination is created even if
	/// the source has no files.
	/// </summary>
	public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
	{
		DirectoryInfo directoryInfo = new DirectoryInfo(sourceDirName);
		if (!directoryInfo.Exists)
		{
			throw new DirectoryNotFoundException("Source directory does not exist or could not be found: " + sourceDirName);
		}
		// The subdirectory list is read before the destination is created. Because of this, a
		// destination nested inside the source is not copied into itself at this level.
		DirectoryInfo[] directories = directoryInfo.GetDirectories();
		if (!Directory.Exists(destDirName))
		{
			Directory.CreateDirectory(destDirName);
		}
		FileInfo[] files = directoryInfo.GetFiles();
		foreach (FileInfo fileInfo in files)
		{
			string destFileName = Path.Combine(destDirName, fileInfo.Name);
			fileInfo.CopyTo(destFileName, true);
		}
		if (copySubDirs)
		{
			foreach (DirectoryInfo directoryInfo2 in directories)
			{
				string destDirName2 = Path.Combine(destDirName, directoryInfo2.Name);
				Starter.DirectoryCopy(directoryInfo2.FullName, destDirName2, copySubDirs);
			}
		}
	}

	/// <summary>
	/// Only sets static flags, so calling it twice, from -noWorkshop and again when the workshop is
	/// unavailable, has the same effect as calling it once.
	/// </summary>
	private void DisableWorkshop()
	{
		WorkshopAdPanel.dontInitialize = true;
		PluginManager.noWorkshop = true;
		PackageManager.noWorkshop = true;
		ContentManagerPanel.noWorkshop = true;
	}
	
	/// <summary>
	/// Runs when the platform raises its controller-init event, hooked in Awake. The loops stop at
	/// Length - 1, so every enum name except the last is registered before the action set is
	/// activated.
	/// </summary>
	private void InitSteamController()
	{
		string[] names = Enum.GetNames(typeof(SteamController.DigitalInput));
		for (int i = 0; i < names.Length - 1; i++)
		{
			PlatformService.RegisterDigitalInput(names[i]);
		}
		string[] names2 = Enum.GetNames(typeof(SteamController.AnalogInput));
		for (int j = 0; j < names2.Length - 1; j++)
		{
			PlatformService.RegisterAnalogInput(names2[j]);
		}
		PlatformService.ActivateActionSet("InGameControls");
	}

	/// <summary>
	/// Hooked in Awake and called when the platform asks to shut down; quitting goes through
	/// LoadingManager.
	/// </summary>
	private void OnPlatformShutdown()
	{
		UnityEngine.Debug.Log("Shuting down on Platform request... BAI!");
		LoadingManager.instance.QuitApplication();
	}

	private void Awake()
	{
		Input.imeCompositionMode = IMECompositionMode.Off;
		// m_started is static, so a second Starter, for example in a reloaded scene, destroys
		// itself before doing any setup.
		if (Starter.m_started)
		{
			UnityEngine.Object.Destroy(base.gameObject);
			return;
		}
		Starter.m_started = true;
		try
		{
			// The app ID and both platform event hooks are set before Preload, and the system
			// report is logged at this point too.
			PlatformService.desiredAppID = 255710u;
			UnityEngine.Debug.Log(this.ReportSystemInfo());
			PlatformService.eventSteamControllerInit += InitSteamController;
			PlatformService.eventPlatformServiceShutdown += OnPlatformShutdown;
			try
			{
				// A Preload failure is only logged; the platform check below decides whether
				// startup continues.
				BootStrapper.Preload();
			}
			catch (Exception ex)
			{
				UnityEngine.Debug.LogException(ex);
			}
			// This return leaves Awake entirely. It skips the error, locale and manager setup and
			// the Destroy call at the end, and m_started stays true.
			if (!PlatformService.active || PlatformService.IsForceQuitting())
			{
				return;
			}
			bool disableMods = false;
			bool generateDevConf = false;
			bool verboseLog = false;
			bool windowed = false;
			bool runInBackground = true;
			int targetfps = -1;
			OptionSet optionSet;
			// Names with "|" are aliases, and a trailing "=" marks an option that takes a value.
			// The three screen options have empty handlers, so they are recognised but nothing
			// here acts on them.
			OptionSet optionSet2 = new OptionSet
			{
				{
					"v|verboseLog",
					"Verbose Log",
					delegate (string v)
					{
						verboseLog = (v != null);
					}
				},
				{
					"w|windowed",
					"Windowed mode",
					delegate (string v)
					{
						windowed = (v != null);
					}
				},
				{
					"b|disableInBG",
					"Don't run in background",
					delegate (string v)
					{
						// The flag is inverted: passing -b or -disableInBG turns background
						// running off.
						runInBackground = (v == null);
					}
				},
				{
					"generateDevConf",
					"Generate a developer configuration file",
					delegate (string v)
					{
						generateDevConf = (v != null);
					}
				},
				{
					"disableMods",
					"Disable mods",
					delegate (string v)
					{
						disableMods = (v != null);
					}
				},
				{
					"screen-fullscreen=",
					"Unity force fullscreen",
					delegate (string v)
					{
					}
				},
				{
					"screen-height=",
					"Unity force height",
					delegate (string v)
					{
					}
				},
				{
					"screen-width=",
					"Unity force width",
					delegate (string v)
					{
					}
				},
				{
					"limitfps=",
					"Set target framerate (disables vsync)",
					delegate (int v)
					{
						// The value arrives as an int. A non-numeric value makes Parse throw, and
						// the exception is handled below.
						targetfps = v;
					}
				},
				{
					"noWorkshop",
					"Disable Steam workshop",
					delegate (string v)
					{
						if (v != null)
						{
							this.DisableWorkshop();
						}
					}
				}
			};
			optionSet = optionSet2;
			try
			{
				// If Parse throws, the exception is logged and forwarded to the UI. Options
				// handled before the failure keep their values, and the rest stay at the defaults
				// declared above.
				optionSet.Parse(CommandLine.arguments);
			}
			catch (Exception ex2)
			{
				UnityEngine.Debug.LogException(ex2);
				UIView.ForwardException(ex2);
			}
			Application.runInBackground = runInBackground;
			// The default of -1, or any value of 0 or less, leaves vsync and the frame rate
			// untouched. For example, -limitfps=30 sets vSyncCount to 0 and the target frame rate
			// to 30.
			if (targetfps > 0)
			{
				QualitySettings.vSyncCount = 0;
				Application.targetFrameRate = targetfps;
			}
			// The developer settings file must be registered before the SavedBool and SavedInt
			// values below are bound to it.
			GameSettings.AddSettingsFile(new SettingsFile[]
			{
				new SettingsFile
				{
					fileName = Settings.devGameSettingsFile
				}
			});
			SavedBool savedBool = new SavedBool(Settings.gameLogVerbose, Settings.devGameSettingsFile, false);
			SavedInt savedInt = new SavedInt(Settings.gameLogChannels, Settings.devGameSettingsFile, 127);
			SavedBool savedBool2 = new SavedBool(Settings.frameworkLogVerbose, Settings.devGameSettingsFile, false);
			// The framework channel mask defaults to 32767, and in the editor the 32768 bit is
			// added to give 65535.
			InternalLogChannel internalLogChannel = (InternalLogChannel)32767;
			if (UnityEngine.Application.isEditor)
			{
				internalLogChannel |= (InternalLogChannel)32768;
			}
			SavedInt savedInt2 = new SavedInt(Settings.frameworkLogChannels, Settings.devGameSettingsFile, (int)internalLogChannel);
			// With -generateDevConf, all four developer log values are set to their widest
			// settings: both verbose flags true, game channels 127 and framework channels 65535.
			if (generateDevConf)
			{
				savedBool.value = true;
				savedBool2.value = true;
				savedInt.value = 127;
				savedInt2.value = 65535;
			}
			// Game-log verbosity comes only from the -v option, while the enabled channels come
			// from the saved game channel mask.
			CODebugBase<LogChannel>.verbose = verboseLog;
			CODebugBase<LogChannel>.EnableChannels((LogChannel)savedInt.value);
			GameSettings.AddSettingsFile(new SettingsFile[]
			{
				new SettingsFile
				{
					cloudName = Settings.sharedSettings
				}
			});
			GameSettings.AddSettingsFile(new SettingsFile[]
			{
				new SettingsFile
				{
					fileName = Settings.gameSettingsFile
				}
			});
			GameSettings.AddSettingsFile(new SettingsFile[]
			{
				new SettingsFile
				{
					systemFileName = Settings.colossal
				}
			});
			// Called after the game settings file is registered, because the screen and vsync
			// values are read from it.
			this.SetStartupResolution(windowed);
			UIMarkupTokenizer.settingsLocaleID = "KEYNAME";
			UIMarkupTokenizer.settingsFile = Settings.inputSettingsFile;
			UIMarkupTokenizer.settingsClass = typeof(DefaultSettings);
			UIMarkupTokenizer.settingsColor = new Color32(10, 33, 64, 255);
			// Boot receives the framework channel mask and verbose setting read from the developer
			// settings file.
			BootStrapper.Boot((InternalLogChannel)savedInt2.value, savedBool2);
			GameSettings.AddSettingsFile(new SettingsFile[]
			{
				new SettingsFile
				{
					fileName = "userGameState"
				}
			});
			// Maps achievement IDs to display names. A duplicate key would make Dictionary.Add
			// throw, and the outer catch would then skip registration and all mod loading.
			Achievements achievements = PlatformService.achievements;
			Dictionary<string, string> dictionary = new Dictionary<string, string>();
			dictionary.Add("Pioneer", "Pioneer");
			dictionary.Add("Decorator", "Decorator");
			dictionary.Add("Terraformer", "Terraformer");
			dictionary.Add("WellInformed", "Well Informed");
			dictionary.Add("CityPlanner", "City Planner");
			dictionary.Add("Lawmaker", "Lawmaker");
			dictionary.Add("PowerAtYourFingertips", "Power at Your Fingertips");
			dictionary.Add("HeavenlyCity", "Heavenly City");
			dictionary.Add("Medic", "Medic!");
			dictionary.Add("AHugeHadron", "A Huge Hadron");
			dictionary.Add("BeamMeUp", "Beam Me Up");
			dictionary.Add("NewEden", "New Eden");
			dictionary.Add("ShortFuse", "Short Fuse");
			dictionary.Add("IWantItAll", "I Want It All");
			dictionary.Add("Metropolis", "Metropolis");
			dictionary.Add("Distroy", "Distroy");
			dictionary.Add("CityInMotion", "City in Motion");
			dictionary.Add("CityInMotion2", "City in Motion 2");
			dictionary.Add("ClimbingTheSocialLadder", "Climbing the Social Ladder");
			dictionary.Add("UnpopularMayor", "Unpopular Mayor");
			dictionary.Add("RollingInDough", "Rolling in Dough");
			dictionary.Add("FreneticPlayer", "Frenetic Player");
			dictionary.Add("HappyTown", "Happy Town");
			dictionary.Add("ToughCity", "Tough City");
			dictionary.Add("FireWatch", "Fire Watch");
			dictionary.Add("TheSafestTown", "The Safest Town");
			dictionary.Add("ProfessionalDumper", "Professional Dumper");
			dictionary.Add("EarthlovingCity", "Earthloving City");
			dictionary.Add("HigherEducation", "Higher Education");
			dictionary.Add("SIMulatedCity", "SIMulated City");
			dictionary.Add("SafeCity", "Safe City");
			dictionary.Add("PowerToThePeople", "Power to the People");
			dictionary.Add("MakeThemPay", "Make Them Pay");
			dictionary.Add("LeisureSuites", "Leisure Suites");
			dictionary.Add("PlayingWithTheBoys", "Playing With The Boys");
			dictionary.Add("PrisonBreak", "Prison Break");
			dictionary.Add("1001Nights", "1001 Nights");
			dictionary.Add("DoesMyBumLookBigInThis", "Does My Bum Look Big In This?");
			dictionary.Add("SingingInThe", "Singing In The-");
			dictionary.Add("FoggyWeather", "Foggy Weather");
			dictionary.Add("Brrr", "Brrr!");
			dictionary.Add("GetYourSnowshoesReady", "Get Your Snowshoes Ready!");
			dictionary.Add("HeresATram", "Here's A Tram");
			dictionary.Add("ILoveTrams", "I Love Trams!");
			dictionary.Add("AreTheyNakedInThere", "Are They Naked In There?");
			dictionary.Add("ItsWintertime", "It's Wintertime!");
			dictionary.Add("Speedup", "Speed up!");
			dictionary.Add("ThePlowmaster", "The Plowmaster");
			dictionary.Add("QuayKing", "Quay-King");
			dictionary.Add("WithCanalsYouCan", "With Canals You Can!");
			dictionary.Add("WeNeedSnorkels", "We need snorkels!");
			dictionary.Add("ShakeItUp", "Shake It Up!");
			dictionary.Add("ItsHeadingRightForUs", "It's heading right for us!");
			dictionary.Add("DropTheBase", "Drop the Base");
			dictionary.Add("RunBambi", "Run, Bambi!");
			dictionary.Add("ThunderAndLightning", "Thunder and Lightning");
			dictionary.Add("TwistAndShout", "Twist and shout");
			dictionary.Add("WhatThe", "What the...?");
			dictionary.Add("EternalCity", "Eternal City");
			dictionary.Add("Creator", "Creator");
			dictionary.Add("WeHaveAWinner", "We Have A Winner!");
			dictionary.Add("TheUnderdog", "The Underdog");
			dictionary.Add("RejoiceAndBeFerry", "Rejoice And Be Ferry");
			dictionary.Add("FerryFaerie", "Ferry Faerie");
			dictionary.Add("Triorail", "Triorail");
			dictionary.Add("NotSoMono", "Not So Mono");
			dictionary.Add("ClarkCable", "Clark Cable");
			dictionary.Add("CablesGalore", "Cables Galore");
			dictionary.Add("BlimpBlimp", "Blimp? Blimp.");
			dictionary.Add("PutSomeBlimpInYourBlimp", "Put Some Blimp In Your Blimp");
			dictionary.Add("ComboBreaker", "Combo Breaker!");
			dictionary.Add("NomenEstOmen", "Nomen Est Omen");
			dictionary.Add("Centurion", "Centurion");
			dictionary.Add("ItsCalledSteve", "It's Called Steve");
			dictionary.Add("TotallyInMotion", "Totally In Motion");
			dictionary.Add("Reporting", "Reporting!");
			dictionary.Add("SuperSelfSufficient", "Super Self-Sufficient");
			dictionary.Add("IToTheT", "I to the T");
			dictionary.Add("Organistic", "Organistic");
			dictionary.Add("GreenEnergy", "Green Energy");
			dictionary.Add("FriendlyTeaching", "Friendly Teaching");
			dictionary.Add("GreenestCity", "Greenest City");
			dictionary.Add("TheParkToRuleAllParks", "The Park To Rule All Parks");
			dictionary.Add("ParkingNotForbidden", "Parking Not Forbidden");
			dictionary.Add("Z00", "Z00");
			dictionary.Add("Ambulare", "Ambulare");
			dictionary.Add("MaintainThatPark", "Maintain That Park");
			dictionary.Add("CoasterTycoon", "Coaster Tycoon");
			dictionary.Add("Naturally", "Naturally");
			dictionary.Add("SightsToBeSeen", "Sights To Be Seen");
			dictionary.Add("FullCapacity", "Full Capacity");
			dictionary.Add("SerialInvestor", "Serial Investor");
			dictionary.Add("OffshoreAssets", "Offshore Assets");
			dictionary.Add("IndustryTycoon", "Industry Tycoon");
			dictionary.Add("Postman", "Postman");
			dictionary.Add("JustTolling", "Just Tolling");
			dictionary.Add("ScalingUp", "Scaling Up");
			achievements.Register(dictionary);
			// Mod loading has its own catch, so a failing mod is logged as an error and setup
			// continues.
			try
			{
				if (!disableMods)
				{
					// The mod interface types and extra assembly locations are set before
					// CompileScripts, then plugins are loaded and validated. With -disableMods the
					// plugin manager is only disabled.
					PluginManager.userModType = typeof(IUserMod);
					PluginManager.cameraScriptType = typeof(ICameraExtension);
					PluginManager.eventLogMessage += DebugOutputPanel.AddMessage;
					PluginManager.SetAdditionalAssemblies(new string[]
					{
						typeof(IUserMod).Assembly.Location,
						typeof(PluginManager).Assembly.Location,
						typeof(Starter).Assembly.Location
					});
					PluginManager.CompileScripts();
					PluginManager.instance.LoadPlugins();
					PluginHelper.ValidatePlugins();
				}
				else
				{
					PluginManager.instance.enabled = false;
				}
			}
			catch (Exception ex3)
			{
				UnityEngine.Debug.LogError(ex3.ToString());
			}
		}
		catch (GameSettingsException ex4)
		{
			CODebugBase<LogChannel>.Error(LogChannel.Core, ex4.GetType() + ": Game Settings error " + ex4.Message);
		}
		catch (Exception ex5)
		{
			CODebugBase<LogChannel>.Error(LogChannel.Core, ex5.ToString());
			UIView.ForwardException(ex5);
		}
		ErrorManager.Ensure();
		try
		{
			// The language falls back to DefaultSettings.localeID. The substitution handler is
			// attached before Ensure so it is in place when the locale loads.
			SavedString savedString = new SavedString(Settings.localeID, Settings.gameSettingsFile, DefaultSettings.localeID);
			LocaleManager.eventLocaleNeedsSubsitution += LocaleSubstitution.SubstitutionRules;
			LocaleManager.defaultLanguage = savedString;
			LocaleManager.Ensure();
			// The culture name and currency symbol come from locale strings. An unknown culture
			// name makes the constructor throw, and the catch below logs the error and continues.
			// Negative pattern 1 puts the sign before the symbol, as in -$5.
			LocaleManager.cultureInfo = new CultureInfo(Locale.Get("MONEY_LOCALE"));
			LocaleManager.cultureInfo.NumberFormat.CurrencySymbol = Locale.Get("MONEY_CURRENCY");
			LocaleManager.cultureInfo.NumberFormat.CurrencyNegativePattern = 1;
		}
		catch (Exception ex6)
		{
			CODebugBase<LogChannel>.Error(LogChannel.Core, ex6.ToString());
			UIView.ForwardException(ex6);
		}
		// Every manager below is registered with the simulation before the intro or a level is
		// started at the end of Awake.
		LoadingManager.Ensure();
		SimulationManager.Ensure();
		SimulationManager.RegisterManager(ToolManager.instance);
		SimulationManager.RegisterManager(GameAreaManager.instance);
		SimulationManager.RegisterManager(TerrainManager.instance);
		SimulationManager.RegisterManager(InstanceManager.instance);
		SimulationManager.RegisterManager(PathManager.instance);
		SimulationManager.RegisterManager(NetManager.instance);
		SimulationManager.RegisterManager(BuildingManager.instance);
		SimulationManager.RegisterManager(CitizenManager.instance);
		SimulationManager.RegisterManager(TransferManager.instance);
		SimulationManager.RegisterManager(NaturalResourceManager.instance);
		SimulationManager.RegisterManager(ImmaterialResourceManager.instance);
		SimulationManager.RegisterManager(CoverageManager.instance);
		SimulationManager.RegisterManager(ElectricityManager.instance);
		SimulationManager.RegisterManager(WaterManager.instance);
		SimulationManager.RegisterManager(ZoneManager.instance);
		SimulationManager.RegisterManager(PropManager.instance);
		SimulationManager.RegisterManager(TreeManager.instance);
		SimulationManager.RegisterManager(WeatherManager.instance);
		SimulationManager.RegisterManager(VehicleManager.instance);
		SimulationManager.RegisterManager(TransportManager.instance);
		SimulationManager.RegisterManager(EconomyManager.instance);
		SimulationManager.RegisterManager(NotificationManager.instance);
		SimulationManager.RegisterManager(DistrictManager.instance);
		SimulationManager.RegisterManager(EventManager.instance);
		SimulationManager.RegisterManager(DisasterManager.instance);
		SimulationManager.RegisterManager(InfoManager.instance);
		SimulationManager.RegisterManager(RenderManager.instance);
		SimulationManager.RegisterManager(AudioManager.instance);
		SimulationManager.RegisterManager(StatisticsManager.instance);
		SimulationManager.RegisterManager(UnlockManager.instance);
		SimulationManager.RegisterManager(MessageManager.instance);
		SimulationManager.RegisterManager(GuideManager.instance);
		SimulationManager.RegisterManager(EffectManager.instance);
		PopsManager.Ensure();
		// An unavailable workshop disables it exactly as the -noWorkshop option does.
		if (!PlatformService.workshop.IsAvailable())
		{
			this.DisableWorkshop();
		}
		// The intro takes precedence over auto-load. Either one is started only when nothing is
		// loading and no simulation data is loaded yet.
		if (this.m_loadIntro)
		{
			if (!LoadingManager.instance.m_currentlyLoading && !LoadingManager.instance.m_simulationDataLoaded)
			{
				LoadingManager.instance.LoadIntro();
			}
		}
		else if (this.m_autoLoad && !LoadingManager.instance.m_currentlyLoading && !LoadingManager.instance.m_simulationDataLoaded)
		{
			// A new game gets a fresh GUID, the local time, and the environment and update mode
			// from the inspector fields.
			SimulationMetaData simulationMetaData = new SimulationMetaData();
			simulationMetaData.m_environment = this.m_environment;
			simulationMetaData.m_gameInstanceIdentifier = Guid.NewGuid().ToString();
			simulationMetaData.m_currentDateTime = DateTime.Now;
			simulationMetaData.m_updateMode = this.m_loadMode;
			LoadingManager.instance.LoadLevel(null, this.m_mainScene, this.m_uiScene, simulationMetaData);
		}
		// After a full startup the Starter object removes itself. The m_started flag keeps later
		// copies from repeating the boot.
		UnityEngine.Object.Destroy(base.gameObject);
	}
}
