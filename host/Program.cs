// The start: does the engine's part of starting the game and no more. It creates the first scene's object (a
// GameObject holding Starter, with the fields the scene gives it), hands its arguments to the game's command
// line, runs the engine stand-in's frame loop, and creates the objects of each scene the game loads by name.
using System;
using System.Collections.Generic;
using System.Linq;
using Cities.DemoMode;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public static class Host
{
	// Scenes the game loads by name. None of them holds a game class that the code looks up before the main
	// menu: their content is art, sound and UI prefabs, which the stand-ins don't make.
	private static readonly HashSet<string> s_scenes = new HashSet<string>
	{
		"LoadingAnimation", "IntroScreen", "IntroScreen2", "MainMenu"
	};

	// The player scenes of the game and of the editors, each with the mode its tool controller is in.
	private static readonly Dictionary<string, ItemClass.Availability> s_playerScenes = new Dictionary<string, ItemClass.Availability>
	{
		{ "Game", ItemClass.Availability.Game },
		{ "DemoMode", ItemClass.Availability.Game },
		{ "MapEditor", ItemClass.Availability.MapEditor },
		{ "AssetEditor", ItemClass.Availability.AssetEditor },
		{ "ThemeEditor", ItemClass.Availability.ThemeEditor },
		{ "ScenarioEditor", ItemClass.Availability.ScenarioEditor }
	};

	private static volatile bool s_quitAsked;

	public static int Main(string[] args)
	{
		int frames = -1;
		List<string> gameArgs = new List<string>();
		foreach (string arg in args)
		{
			if (arg.StartsWith("--frames="))
			{
				frames = int.Parse(arg.Substring("--frames=".Length));
			}
			else
			{
				gameArgs.Add(arg);
			}
		}
		// Ctrl+C asks the game to quit, as closing its window would; the frame loop passes it on.
		Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
		{
			e.Cancel = true;
			s_quitAsked = true;
		};
		Start(gameArgs.ToArray());
		int code = Run(frames) ? 0 : 1;
		// The engine ends the player's threads (the simulation's among them) when it stops.
		Environment.Exit(code);
		return code;
	}

	public static void Start(string[] gameArgs)
	{
		CommandLine.arguments = gameArgs;
		EngineHost.sceneLoader = LoadScene;
		GameObject starter = new GameObject("Starter");
		starter.SetActive(false);
		starter.AddComponent<Starter>().m_loadIntro = true;
		starter.SetActive(true);
	}

	// Runs frames until the game quits, or for the given number of frames; true when the game quit.
	public static bool Run(int frames)
	{
		for (int i = 0; frames < 0 || i < frames; i++)
		{
			if (s_quitAsked)
			{
				s_quitAsked = false;
				Application.Quit();
			}
			EngineHost.RunFrame();
			if (EngineHost.quitRequested)
			{
				return true;
			}
		}
		return false;
	}

	private static bool LoadScene(string name)
	{
		Debug.Log("Scene: " + name);
		// A level: the game's or an editor's player scene and the environment's properties scene hold game classes
		// the code looks up; its loading, prefab and UI ("In" and the player scene's name) scenes hold art and UI
		// prefabs only.
		ItemClass.Availability mode;
		if (s_playerScenes.TryGetValue(name, out mode))
		{
			CreateGameScene(mode);
			// The demo's game scene: the camera's temporal antialiasing, off until a demo runs, and its demo controller,
			// which the demo loader stops before each reload.
			if (name == "DemoMode")
			{
				Camera.main.gameObject.AddComponent<UnityStandardAssets.CinematicEffects.TemporalAntiAliasing>().enabled = false;
				Camera.main.gameObject.AddComponent<DemoController>();
			}
			return true;
		}
		if (name.EndsWith("Properties"))
		{
			CreatePropertiesScene();
			return true;
		}
		if ((name.StartsWith("In") && s_playerScenes.ContainsKey(name.Substring(2))) || name.EndsWith("Loading") || name.EndsWith("Loading2") || name.EndsWith("Prefabs"))
		{
			return true;
		}
		return s_scenes.Contains(name);
	}

	// The main camera with its controller and antialiasing (and the cinematic one with the effects it drives), the
	// underground camera and the sun, which the managers find by tag, and the GameController object: the
	// ToolController in the scene's mode with the game's tools, and the editors' own.
	private static void CreateGameScene(ItemClass.Availability mode)
	{
		GameObject camera = new GameObject("Main Camera");
		camera.tag = "MainCamera";
		camera.SetActive(false);
		camera.AddComponent<Camera>();
		CameraController cameraController = camera.AddComponent<CameraController>();
		// The scene's post-effect chains (image effects, which the stand-in doesn't make) are empty.
		cameraController.m_NormalPostChain = new MonoBehaviour[0];
		cameraController.m_InfoPostChain = new MonoBehaviour[0];
		camera.AddComponent<SMAA>();
		camera.AddComponent<FadeEffect>();
		camera.AddComponent<UnityStandardAssets.ImageEffects.DepthOfField>();
		camera.AddComponent<CinematicCameraController>();
		camera.SetActive(true);
		new GameObject("Underground View").AddComponent<Camera>().tag = "UndergroundView";
		new GameObject("Main Light").AddComponent<Light>().tag = "MainLight";
		// ToolController takes the tools beside it in its Awake, so they are added first.
		GameObject controller = new GameObject("Tool Controller");
		controller.tag = "GameController";
		controller.SetActive(false);
		foreach (Type tool in new[] { typeof(DefaultTool), typeof(NetTool), typeof(BuildingTool), typeof(ZoneTool), typeof(BulldozeTool), typeof(PropTool), typeof(TreeTool), typeof(TransportTool), typeof(DistrictTool), typeof(TerrainTool), typeof(GameAreaTool), typeof(DisasterTool), typeof(CameraTool), typeof(SnapshotTool), typeof(IdleTool) })
		{
			controller.AddComponent(tool);
		}
		if (mode != ItemClass.Availability.Game)
		{
			controller.AddComponent<ResourceTool>();
			controller.AddComponent<WaterTool>();
			controller.AddComponent<SurfaceTool>();
		}
		ToolController toolController = controller.AddComponent<ToolController>();
		toolController.m_mode = mode;
		// The scene gives the tools' brush material, which ToolController copies, and the brush textures.
		toolController.m_brushMaterial = new Material((Shader)null);
		toolController.m_brushes = new Texture2D[0];
		controller.SetActive(true);
		if (mode == ItemClass.Availability.Game)
		{
			// The game's: the chirper's container of the mods' chirper extensions, and the guide controller with the
			// scene's hints, each named and tagged as its field.
			new GameObject("Chirper").AddComponent<ChirperBehaviourContainer>();
			GuideController guides = new GameObject("Guide Controller").AddComponent<GuideController>();
			foreach (System.Reflection.FieldInfo field in typeof(GuideController).GetFields())
			{
				string name = char.ToUpperInvariant(field.Name[2]) + field.Name.Substring(3);
				field.SetValue(guides, new GuideInfo { m_name = name, m_tag = name });
			}
		}
	}

	// The renderer's properties (it takes the cameras when they come in), the sky's (the time of day), and those
	// whose managers' steps, tools and frames read them: the economy's (no banks), the milestones (none), the
	// districts' (their names' blank font, atlas and materials) and parks', the weather's, the info views', the
	// resource maps', the trees' and props' (no effects), the map tiles' (a base price) and those a map theme
	// holds, each with the class's own defaults.
	private static void CreatePropertiesScene()
	{
		GameObject properties = new GameObject("Properties");
		properties.SetActive(false);
		properties.AddComponent<RenderProperties>().m_groupLayerShaders = new Shader[0];
		// The scene's serialized ambient colours are the class's own defaults.
		properties.AddComponent<DayNightProperties>().m_AmbientColor = new DayNightProperties.AmbientColor();
		properties.AddComponent<EconomyProperties>().m_banks = new EconomyManager.Bank[0];
		properties.AddComponent<UnlockProperties>();
		// The parks' values: factors of 100, the deterioration, upkeep and maintenance the code takes without them, no
		// cap on attractiveness and no level up; no milestones.
		DistrictParkProperties parks = properties.AddComponent<DistrictParkProperties>();
		int parkTypes = Slots(typeof(DistrictPark.ParkType));
		parks.m_parkLevelMilestones = new ManualMilestone[parkTypes * 6];
		parks.m_parkLevelInfo = Enumerable.Repeat(new DistrictParkProperties.ParkLevelInfo { m_defaultTicketPrice = 10, m_visitorCapacityFactor = 100, m_entertainmentFactor = 100, m_attractivenessFactor = 100, m_visitorLevelupRequirement = int.MaxValue, m_entertainmentLevelupRequirement = int.MaxValue, m_maxAttractiveness = ushort.MaxValue }, parkTypes * 6).ToArray();
		parks.m_industryLevelInfo = Enumerable.Repeat(new DistrictParkProperties.IndustryLevelInfo { m_productionLevelupRequirement = int.MaxValue, m_workerLevelupRequirement = int.MaxValue, m_processingRateFactor = 100, m_pollutionFactor = 100 }, 6).ToArray();
		parks.m_parkAreaDeteriorationRate = new AnimationCurve(new Keyframe(0f, 75f));
		parks.m_parkAreaEntertainmentFactor = new AnimationCurve(new Keyframe(0f, 1f));
		parks.m_parkAreaUpkeepCost = Enumerable.Repeat(new AnimationCurve(new Keyframe(0f, 3f)), parkTypes).ToArray();
		parks.m_parkAreaMaxMaintenanceLevel = Enumerable.Repeat(new AnimationCurve(new Keyframe(0f, 3000f)), 6).ToArray();
		DistrictProperties districts = properties.AddComponent<DistrictProperties>();
		districts.m_areaMaterial = new Material((Shader)null);
		districts.m_areaNameFont = properties.AddComponent<UIDynamicFont>();
		districts.m_areaNameFont.material = new Material((Shader)null);
		districts.m_areaIconAtlas = ScriptableObject.CreateInstance<UITextureAtlas>();
		districts.m_areaIconAtlas.material = new Material((Shader)null);
		properties.AddComponent<WeatherProperties>();
		properties.AddComponent<ImmaterialResourceProperties>().m_resourceColors = new Color[ImmaterialResourceManager.RESOURCE_COUNT];
		properties.AddComponent<TreeProperties>();
		properties.AddComponent<PropProperties>();
		properties.AddComponent<GameAreaProperties>().m_baseAreaPrices = new[] { 500000 };
		// The terrain's, roads', buildings' and disasters' properties, which a map theme replaces and a theme saves,
		// with blank textures for their art.
		TerrainProperties terrain = properties.AddComponent<TerrainProperties>();
		terrain.m_grassDiffuse = terrain.m_ruinedDiffuse = terrain.m_pavementDiffuse = terrain.m_gravelDiffuse = terrain.m_cliffDiffuse = terrain.m_sandDiffuse = terrain.m_oilDiffuse = terrain.m_oreDiffuse = terrain.m_cliffSandNormal = terrain.m_waterFoam = terrain.m_waterNormal = new Texture2D(4, 4);
		NetProperties net = properties.AddComponent<NetProperties>();
		net.m_upwardDiffuse = net.m_downwardDiffuse = new Texture2D(4, 4);
		BuildingProperties buildings = properties.AddComponent<BuildingProperties>();
		buildings.m_floorDiffuse = buildings.m_baseDiffuse = buildings.m_baseNormal = buildings.m_burnedDiffuse = buildings.m_abandonedDiffuse = buildings.m_lightColorPalette = new Texture2D(4, 4);
		buildings.m_cityNameGroups = ScriptableObject.CreateInstance<CityNameGroups>();
		buildings.m_serviceSounds = new AudioInfo[Slots(typeof(ItemClass.Service))];
		buildings.m_subServiceSounds = new AudioInfo[Slots(typeof(ItemClass.SubService))];
		properties.AddComponent<DisasterProperties>().m_disasterSettings = new DisasterProperties.DisasterSettings[0];
		properties.GetComponent<DayNightProperties>().m_MoonTexture = new Texture2D(4, 4);
		// The info views' colours: one set a mode (the defaults) and one a kind of route.
		InfoProperties info = properties.AddComponent<InfoProperties>();
		info.m_modeProperties = new InfoProperties.ModeProperties[Slots(typeof(InfoManager.InfoMode))];
		for (int i = 0; i < info.m_modeProperties.Length; i++)
		{
			info.m_modeProperties[i] = new InfoProperties.ModeProperties();
		}
		info.m_routeColors = new Color[6];
		properties.SetActive(true);
	}

	// A slot for each value of the enum, as the scene's arrays indexed by it hold.
	private static int Slots(Type type)
	{
		return Enum.GetValues(type).Cast<object>().Max(v => Convert.ToInt32(v)) + 1;
	}
}
