/*
 * Tests the game's disaster system on a loaded map by driving the simulation through
 * TerrainTestKit and checking disaster flags, weather, terrain height, vehicles, mod callbacks and
 * UI panels. DisasterWorld is the shared entry point: the first time it runs it adds four test
 * disaster prefabs and three vehicle prefabs, and whenever the manager has no mod relay it makes
 * one. The helpers start a disaster as a random one would, find the vehicle in a disaster's group,
 * find the newest live disaster of a kind, and release a disaster together with that vehicle. Each
 * test restores what it changed in a finally block (time, heightmap, locale, options, mod folder,
 * UI objects), because the prefabs and singletons are shared by every test in the process.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using UnityEngine;
using Xunit;

// A mod's disaster extension: it keeps the disaster interface it is given and notes each stage it hears of. The
// mod assembly the test emits holds the concrete type, so the plugin manager finds it in the mod.
public abstract class T5DisasterExtension : IDisasterExtension
{
	/// <summary>
	/// Set by OnCreated and cleared by OnReleased. It is static so the test can reach the instance
	/// the plugin manager creates from the emitted mod type, which the test never constructs
	/// itself.
	/// </summary>
	public static IDisaster s_disaster;
	/// <summary>
	/// Entries are kept in call order, which the mod test compares exactly. Every add goes through
	/// Hear under a lock on the list itself.
	/// </summary>
	public static readonly List<string> s_heard = new List<string>();

	public void OnCreated(IDisaster disaster) { s_disaster = disaster; }
	public void OnReleased() { s_disaster = null; }
	public void OnDisasterCreated(ushort disasterID) { Hear("Created", disasterID); }
	public void OnDisasterStarted(ushort disasterID) { Hear("Started", disasterID); }
	public void OnDisasterDetected(ushort disasterID) { Hear("Detected", disasterID); }
	public void OnDisasterActivated(ushort disasterID) { Hear("Activated", disasterID); }
	public void OnDisasterDeactivated(ushort disasterID) { Hear("Deactivated", disasterID); }
	public void OnDisasterFinished(ushort disasterID) { Hear("Finished", disasterID); }

	/// <summary>
	/// A stage and an id become one entry, so stage Created for id 5 is stored as "Created 5". The
	/// test builds its expected strings the same way.
	/// </summary>
	private static void Hear(string stage, ushort disasterID)
	{
		lock (s_heard)
		{
			s_heard.Add(stage + " " + disasterID);
		}
	}
}

public class DisasterTests
{
	// The disaster prefabs as a loaded level has them, and the manager's mod relay.
	private static DisasterManager DisasterWorld()
	{
		// Every test needs a loaded level first, because the prefabs and the relay below belong to
		// one.
		TerrainTestKit.LoadedMap();
		// The sinkhole prefab is the marker: if it can be found, an earlier call already added all
		// four disasters, so they are added once per process.
		if (DisasterManager.FindDisasterInfo<SinkholeAI>() == null)
		{
			GameObject holder = new GameObject("T5 Disasters");
			// The holder stays inactive while the components are added and their m_prefabs arrays
			// are filled. Unity runs their Awake only when the holder is activated, so the
			// collections register with full arrays.
			holder.SetActive(false);
			// The prefabs must survive later level loads, because the guard above never adds them
			// again.
			UnityEngine.Object.DontDestroyOnLoad(holder);
			VehicleCollection vehicles = holder.AddComponent<VehicleCollection>();
			// The speeds matter later: the meteor test bounds the meteor's distance with 2500 * 5,
			// and the tornado test bounds the funnel's travel with steps of 30.
			vehicles.m_prefabs = new[] { VehiclePrefab<MeteorAI>(holder, "T5 Meteor", 2500f), VehiclePrefab<VortexAI>(holder, "T5 Vortex", 30f), VehiclePrefab<VehicleAI>(holder, "T5 Car", 10f) };
			DisasterCollection collection = holder.AddComponent<DisasterCollection>();
			DisasterInfo meteor = Prefab<MeteorStrikeAI>(holder, "T5 Meteor Strike");
			// One meteor prefab serves as both the small and the large meteor, so which one the
			// intensity picks makes no difference.
			meteor.GetComponent<MeteorStrikeAI>().m_meteorInfoSmall = vehicles.m_prefabs[0];
			meteor.GetComponent<MeteorStrikeAI>().m_meteorInfoLarge = vehicles.m_prefabs[0];
			DisasterInfo tornado = Prefab<TornadoAI>(holder, "T5 Tornado");
			tornado.GetComponent<TornadoAI>().m_vortexInfo = vehicles.m_prefabs[1];
			// The storm and sinkhole names must match the names MapOdds gives the map's disaster
			// settings.
			collection.m_prefabs = new[] { Prefab<ThunderStormAI>(holder, "T5 Thunderstorm"), Prefab<SinkholeAI>(holder, "T5 Sinkhole"), meteor, tornado };
			holder.SetActive(true);
			// Registration happens in a later frame, so the test waits up to 10 seconds for the
			// sinkhole to be findable.
			Assert.True(TestSetup.RunUntil(() => DisasterManager.FindDisasterInfo<SinkholeAI>() != null, 10f));
			TerrainTestKit.OnSimulation(PrefabCollection<VehicleInfo>.BindPrefabs);
			TerrainTestKit.OnSimulation(PrefabCollection<DisasterInfo>.BindPrefabs);
			// A relay made for an earlier level knows none of these prefabs; a level with them makes its own.
			if (Singleton<DisasterManager>.instance.m_DisasterWrapper != null)
			{
				Singleton<DisasterManager>.instance.m_DisasterWrapper.Release();
				Singleton<DisasterManager>.instance.m_DisasterWrapper = null;
			}
		}
		DisasterManager disasters = Singleton<DisasterManager>.instance;
		if (disasters.m_DisasterWrapper == null)
		{
			// Run for a new game from a map, UpdateData is how this setup gets a relay when the
			// level has none. Mods enabled later are told of disasters through that relay.
			TerrainTestKit.OnSimulation(delegate { disasters.UpdateData(SimulationManager.UpdateMode.NewGameFromMap); });
		}
		return disasters;
	}

	// The map's disaster properties, with the storm's and the sinkhole's odds.
	private static DisasterProperties MapOdds(int thunderstorm, int sinkhole)
	{
		GameObject map = new GameObject("T5 Disaster Properties");
		// The object is kept inactive until the settings are filled. When it is activated, the
		// tests wait for the manager to adopt these properties.
		map.SetActive(false);
		DisasterProperties properties = map.AddComponent<DisasterProperties>();
		properties.m_disasterSettings = new[]
		{
			new DisasterProperties.DisasterSettings { m_disasterName = "T5 Thunderstorm", m_randomProbability = thunderstorm },
			new DisasterProperties.DisasterSettings { m_disasterName = "T5 Sinkhole", m_randomProbability = sinkhole }
		};
		map.SetActive(true);
		return properties;
	}

	private static DisasterInfo Prefab<T>(GameObject holder, string name) where T : DisasterAI
	{
		GameObject prefab = new GameObject(name);
		// The prefab is parented to the inactive holder, so it does not wake until the holder is
		// activated.
		prefab.transform.SetParent(holder.transform, false);
		DisasterInfo info = prefab.AddComponent<DisasterInfo>();
		prefab.AddComponent<T>();
		return info;
	}

	private static VehicleInfo VehiclePrefab<T>(GameObject holder, string name, float speed) where T : VehicleAI
	{
		GameObject prefab = new GameObject(name);
		prefab.transform.SetParent(holder.transform, false);
		VehicleInfo info = prefab.AddComponent<VehicleInfo>();
		// Fresh empty ItemClass and VehicleInfoGen objects give the info non-null references where
		// the game expects them.
		info.m_class = ScriptableObject.CreateInstance<ItemClass>();
		info.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
		info.m_maxSpeed = speed;
		prefab.AddComponent<T>();
		return info;
	}

	// A disaster of that kind starting by itself at the target, as a random one does.
	private static ushort SelfTrigger<T>(DisasterManager disasters, byte intensity) where T : DisasterAI
	{
		// The id is set inside the delegate and returned after OnSimulation, so the delegate has
		// to have run by the time OnSimulation returns.
		ushort id = 0;
		TerrainTestKit.OnSimulation(delegate
		{
			Assert.True(disasters.CreateDisaster(out id, DisasterManager.FindDisasterInfo<T>()));
			disasters.m_disasters.m_buffer[id].m_targetPosition = TerrainTestKit.Target;
			disasters.m_disasters.m_buffer[id].m_intensity = intensity;
			// SelfTrigger marks the disaster as one that started by itself. The storm and
			// random-disaster tests expect the same flag on theirs.
			disasters.m_disasters.m_buffer[id].m_flags |= DisasterData.Flags.SelfTrigger;
			// The record is passed by ref into the buffer, so StartNow writes its start and
			// activation data into the stored disaster.
			disasters.m_disasters.m_buffer[id].Info.m_disasterAI.StartNow(id, ref disasters.m_disasters.m_buffer[id]);
		});
		return id;
	}

	// The vehicle in the disaster's group (its meteor or vortex), or 0.
	private static ushort GroupVehicle(ushort disaster)
	{
		InstanceID id = InstanceID.Empty;
		// An InstanceID that names only the disaster stands for the disaster's group.
		id.Disaster = disaster;
		FastList<InstanceID> members = new FastList<InstanceID>();
		InstanceManager.GetAllGroupInstances(id, members);
		for (int i = 0; i < members.m_size; i++)
		{
			// The first member that is a vehicle is taken. If the group holds no vehicle, the
			// result is 0, which is the case after a meteor has hit.
			if (members.m_buffer[i].Vehicle != 0)
			{
				return members.m_buffer[i].Vehicle;
			}
		}
		return 0;
	}

	// The live disaster of that kind created last.
	private static ushort Newest(DisasterManager disasters, DisasterInfo info)
	{
		// The scan runs from the top of the buffer down and stops before slot 0, so 0 can mean
		// "none found".
		for (int i = disasters.m_disasters.m_size - 1; i > 0; i--)
		{
			// A disaster is live when Created is set and Finished is not, so a finished storm from
			// an earlier case is skipped.
			if ((disasters.m_disasters.m_buffer[i].m_flags & (DisasterData.Flags.Created | DisasterData.Flags.Finished)) == DisasterData.Flags.Created && disasters.m_disasters.m_buffer[i].Info == info)
			{
				return (ushort)i;
			}
		}
		return 0;
	}

	private static void Release(DisasterManager disasters, ushort disaster)
	{
		TerrainTestKit.OnSimulation(delegate
		{
			// The group vehicle is looked up before the disaster is released, because the lookup
			// goes through the disaster's group.
			Singleton<VehicleManager>.instance.ReleaseVehicle(GroupVehicle(disaster));
			disasters.ReleaseDisaster(disaster);
		});
	}

	// Placed in the game with the disaster tool, a storm warns (the warning panel lists it as incoming), forces
	// rain, strikes lightning once active, and when it is over leaves the list and comes up in a report. Named by the
	// player, it is warned of by its name.
	[Theory]
	[InlineData(null)]
	[InlineData("Big Blow")]
	public void StormPlacedInTheGameWarnsRainsStrikesAndIsReportedWhenOver(string name)
	{
		DisasterManager disasters = DisasterWorld();
		WeatherManager weather = Singleton<WeatherManager>.instance;
		DisasterInfo storm = DisasterManager.FindDisasterInfo<ThunderStormAI>();
		// The time each case keeps goes back after it, so the storm an earlier case placed doesn't cool this one down.
		storm.m_lastSpawnFrame = 0;
		// The reports panel, the warning panel and their child controls are built under a fresh
		// UIView. The incoming-disaster button template is under a template manager.
		UIView view = new GameObject("T5 View").AddComponent<UIView>();
		GameObject templates = new GameObject("T5 Templates");
		templates.AddComponent<UITemplateManager>();
		GameObject button = new GameObject("IncomingDisasterButton");
		button.AddComponent<UIButton>();
		button.transform.SetParent(templates.transform, false);
		UIPanel reportUi = TerrainTestKit.Ui((UIPanel)view.AddUIComponent(typeof(UIPanel)), "DisasterReportPanel", "MessageText:UILabel", "OK:UIButton", "ReportListBox:UIListBox");
		DisasterReportPanel reports = reportUi.gameObject.AddComponent<DisasterReportPanel>();
		UIPanel warningUi = TerrainTestKit.Ui((UIPanel)view.AddUIComponent(typeof(UIPanel)), "WarningPhasePanel", "PanelOpenClose:UIPanel", "TickerAndInfoViews:UIPanel:PanelOpenClose", "TextScroller:UIScrollablePanel:TickerAndInfoViews", "TickerText:UILabel:TextScroller", "IncomingDisastersPanel:UIPanel:PanelOpenClose", "ReportsButtonPanel:UIPanel:PanelOpenClose", "EvacButton:UIButton:PanelOpenClose");
		warningUi.gameObject.AddComponent<WarningPhasePanel>();
		// The test expects the weather manager to have weather properties by the time it asserts
		// them not null.
		view.gameObject.AddComponent<WeatherProperties>();
		UILabel ticker = warningUi.Find<UILabel>("TickerText");
		UIPanel incoming = warningUi.Find<UIPanel>("IncomingDisastersPanel");
		// KeepTime puts the simulation time back when disposed in finally.
		TerrainTestKit.KeepTime time = new TerrainTestKit.KeepTime();
		// The named case overrides a localized string, so the locale override is saved here and
		// put back in finally.
		Locale localeOverride = Locale.LocaleOverride;
		ushort id = 0;
		try
		{
			// Disposing the tool after the click leaves the placed storm running without the tool.
			using (TerrainTestKit.EditorTool<DisasterTool> game = new TerrainTestKit.EditorTool<DisasterTool>(ItemClass.Availability.Game))
			{
				game.m_tool.m_prefab = storm;
				// Intensity 60 appears in the named ticker as "6.0", one tenth of the setting.
				game.m_tool.m_intensity = 60;
				game.Select();
				game.Aim(Vector3.zero);
				game.Mouse(EventType.MouseDown, 0);
			}
			Assert.NotNull(weather.m_properties);
			// The map's weather doesn't rain by itself, so the rain seen is the storm's whatever frame the test starts at.
			weather.m_properties.m_rainProbabilityDay = 0;
			weather.m_properties.m_rainProbabilityNight = 0;
			id = Newest(disasters, storm);
			Assert.NotEqual(0, id);
			Func<DisasterData> data = () => disasters.m_disasters.m_buffer[id];
			// A freshly placed storm must have exactly these four flags set among those checked,
			// with Active and Detected both still clear.
			DisasterData.Flags started = DisasterData.Flags.SelfTrigger | DisasterData.Flags.Emerging | DisasterData.Flags.Warning | DisasterData.Flags.Significant;
			Assert.Equal(started, data().m_flags & (started | DisasterData.Flags.Active | DisasterData.Flags.Detected));
			Assert.Equal(60, data().m_intensity);
			// The storm activates 4096 frames after it starts.
			Assert.Equal(data().m_startFrame + 4096u, data().m_activationFrame);
			if (name != null)
			{
				// With the format "{0} is coming ({1})", the name "Big Blow" and intensity 60, the
				// ticker should read "Big Blow is coming (6.0)", as asserted below.
				Locale.SetOverriddenLocalizedStrings("WARNINGPANEL_INCOMINGDISASTER_CUSTOMNAME", storm.gameObject.name, new[] { "{0} is coming ({1})" });
				// The rename is queued as a simulation action, so it takes effect when the
				// simulation runs.
				Singleton<SimulationManager>.instance.AddAction(disasters.SetDisasterName(id, name));
			}

			// Within the warning time before it strikes: detected, listed as incoming, raining.
			TerrainTestKit.Simulate((int)(data().m_activationFrame - Singleton<SimulationManager>.instance.m_currentFrameIndex) - 1700, disasters, weather);
			Assert.Equal(DisasterData.Flags.Detected | DisasterData.Flags.Warning, data().m_flags & (DisasterData.Flags.Detected | DisasterData.Flags.Warning | DisasterData.Flags.Active));
			Assert.True(TestSetup.RunUntil(() => name == null ? ticker.text.Contains("WARNINGPANEL_INCOMINGDISASTER") : ticker.text == name + " is coming (6.0)", 5f), ticker.text);
			// While the storm is only warned of, the incoming list holds one entry, disabled. Once
			// the storm is active, the same entry is enabled.
			Assert.Single(incoming.components);
			Assert.False(incoming.components[0].isEnabled);
			Assert.Equal(1f, weather.m_targetRain);

			// This runs past activation by 600 frames, which is long enough for a lightning strike
			// after the activation frame.
			TerrainTestKit.Simulate(1700 + 600, disasters, weather);
			Assert.Equal(DisasterData.Flags.Active | DisasterData.Flags.Located, data().m_flags & (DisasterData.Flags.Active | DisasterData.Flags.Located | DisasterData.Flags.Warning | DisasterData.Flags.Emerging));
			Assert.True(weather.m_lastStrikeFrame > data().m_activationFrame);
			Assert.True(TestSetup.RunUntil(() => ticker.text.Contains("DISASTERACTIVE"), 5f), ticker.text);
			Assert.True(incoming.components[0].isEnabled);

			// Another 4096 frames ends the storm. Its flags reduce to Finished, the forced rain
			// stops, and a report becomes available.
			TerrainTestKit.Simulate(4096, disasters, weather);
			Assert.Equal(DisasterData.Flags.Finished, data().m_flags & (DisasterData.Flags.Active | DisasterData.Flags.Clearing | DisasterData.Flags.Finished | DisasterData.Flags.Detected));
			Assert.Equal(0f, weather.m_targetRain);
			Assert.True(TestSetup.RunUntil(() => ticker.text == string.Empty && reports.reportsAvailable, 5f), ticker.text);
			Assert.Empty(incoming.components);
		}
		finally
		{
			// The id is nonzero only if the storm was found, so nothing is released when placing
			// it failed.
			if (id != 0)
			{
				Release(disasters, id);
			}
			time.Dispose();
			Locale.LocaleOverride = localeOverride;
			UnityEngine.Object.Destroy(view.gameObject);
			UnityEngine.Object.Destroy(templates);
			// Unity destroys objects at the end of a frame, so one frame is run to make the
			// cleanup take effect before the next test.
			EngineHost.RunFrame();
		}
	}

	// A mod creates a sinkhole through the disaster interface and hears of each stage; the hole it digs keeps
	// its depth while it is dug again step after step.
	[Fact]
	public void ModCreatesASinkholeAndHearsEachStage()
	{
		DisasterManager disasters = DisasterWorld();
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		// The sinkhole digs into the shared terrain, so the heightmap is saved here and restored
		// in finally.
		byte[] original = terrain.GetHeightmap();
		string folder = Path.Combine(DataLocation.modsPath, "T5DisasterMod");
		Directory.CreateDirectory(folder);
		// The emitted type derives from T5DisasterExtension, so the mod's assembly holds a public
		// concrete IDisasterExtension for the plugin manager to find.
		PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName("T5DisasterMod"), typeof(object).Assembly);
		TypeBuilder type = assembly.DefineDynamicModule("T5DisasterMod").DefineType("T5DisasterMod.Extension", TypeAttributes.Public | TypeAttributes.Class, typeof(T5DisasterExtension));
		// A public parameterless constructor lets the type be created without arguments.
		type.DefineDefaultConstructor(MethodAttributes.Public);
		type.CreateType();
		assembly.Save(Path.Combine(folder, "T5DisasterMod.dll"));
		PluginManager plugins = Singleton<PluginManager>.instance;
		// Loading plugins again picks up the new folder under the mods path.
		plugins.LoadPlugins();
		// Array.Find yields null if the mod was not found, which is why finally checks mod before
		// disabling it.
		PluginManager.PluginInfo mod = Array.Find(plugins.GetPluginsInfo(), p => p.name == "T5DisasterMod");
		TerrainTestKit.KeepTime time = new TerrainTestKit.KeepTime();
		ushort id = 0;
		try
		{
			Assert.Null(T5DisasterExtension.s_disaster);
			// Enabling the mod creates its extension, and OnCreated hands it the disaster
			// interface.
			mod.isEnabled = true;
			Assert.NotNull(T5DisasterExtension.s_disaster);
			// Entries from before this point are dropped, so the list holds only this sinkhole's
			// stages.
			T5DisasterExtension.s_heard.Clear();
			Vector3 target = TerrainTestKit.Target;
			float ground = TerrainTestKit.Height(target);
			TerrainTestKit.OnSimulation(delegate
			{
				id = T5DisasterExtension.s_disaster.CreateDisaster(new DisasterSettings { type = DisasterType.Sinkhole, targetX = target.x, targetZ = target.z, intensity = 50, name = "T5 Hole" });
			});
			Assert.NotEqual(0, id);
			// This runs 300 frames past the 4096-frame warning, into the dig.
			TerrainTestKit.Simulate(4096 + 300, disasters);
			// Intensity 50 digs 50 * 0.5 + 16 units deep.
			Assert.Equal(ground - 41f, TerrainTestKit.Height(target), 1);
			// Another 300 frames lets the sinkhole deactivate and finish, so all six stages have
			// been heard.
			TerrainTestKit.Simulate(300, disasters);
			DisasterSettings settings = T5DisasterExtension.s_disaster.GetDisasterSettings(id);
			Assert.Equal(DisasterType.Sinkhole, settings.type);
			Assert.Equal("T5 Hole", settings.name);
			// The settings report the ground height at the target from before the dig as targetY.
			Assert.Equal(ground, settings.targetY, 1);
			string[] stages = { "Created", "Started", "Detected", "Activated", "Deactivated", "Finished" };
			Assert.Equal(Array.ConvertAll(stages, s => s + " " + id), T5DisasterExtension.s_heard.ToArray());
		}
		finally
		{
			if (id != 0)
			{
				Release(disasters, id);
			}
			// The heightmap is restored through the simulation, like the other changes to game
			// state.
			TerrainTestKit.OnSimulation(delegate { terrain.SetHeightMap16(original); });
			time.Dispose();
			if (mod != null)
			{
				// Disabling releases the extension, and OnReleased clears s_disaster, which is
				// checked after the folder is deleted and plugins are reloaded.
				mod.isEnabled = false;
			}
			Directory.Delete(folder, true);
			plugins.LoadPlugins();
		}
		Assert.Null(T5DisasterExtension.s_disaster);
	}

	// With random disasters on in the options, a disaster starts by itself once the cooldown is over, picked
	// by the odds the map's disaster settings give; turning the option off stops them.
	[Fact]
	public void RandomDisasterStartsByTheOptionsAndTheMapsOdds()
	{
		DisasterManager disasters = DisasterWorld();
		DisasterInfo sinkhole = DisasterManager.FindDisasterInfo<SinkholeAI>();
		DisasterInfo storm = DisasterManager.FindDisasterInfo<ThunderStormAI>();
		// The odds are 0 for the storm and 100 for the sinkhole, so only a sinkhole can be picked.
		DisasterProperties properties = MapOdds(0, 100);
		GameObject map = properties.gameObject;
		GameObject optionsObject = new GameObject("Options");
		optionsObject.SetActive(false);
		OptionsGameplayPanel options = optionsObject.AddComponent<OptionsGameplayPanel>();
		TerrainTestKit.KeepTime time = new TerrainTestKit.KeepTime();
		ushort id = 0;
		try
		{
			// The manager adopts the map's properties in a later frame. Until then, the final odds
			// below are not set.
			Assert.True(TestSetup.RunUntil(() => disasters.m_properties == properties, 10f));
			Assert.Equal(100, sinkhole.m_finalRandomProbability);
			Assert.Equal(0, storm.m_finalRandomProbability);
			// The option setters write straight through to the manager, as the assertion after
			// them shows.
			options.randomDisastersEnabled = true;
			options.randomDisastersProbability = 1f;
			Assert.Equal(1f, disasters.m_randomDisastersProbability);
			using (new TerrainTestKit.EditorTool<DisasterTool>(ItemClass.Availability.Game))
			{
				int count = disasters.m_disasterCount;
				// Resetting the cooldown to its full length means a disaster can start only after
				// the whole cooldown has passed.
				disasters.m_randomDisasterCooldown = DisasterManager.RANDOM_DISASTER_COOLDOWN;
				// At most 500 batches of 4096 frames are run, stopping as soon as the disaster
				// count changes.
				for (int i = 0; i < 500 && disasters.m_disasterCount == count; i++)
				{
					TerrainTestKit.Simulate(4096, disasters);
				}
				id = Newest(disasters, sinkhole);
				Assert.NotEqual(0, id);
				DisasterData.Flags flags = DisasterData.Flags.SelfTrigger | DisasterData.Flags.Emerging;
				Assert.Equal(flags, disasters.m_disasters.m_buffer[id].m_flags & flags);
				Assert.True(disasters.m_randomDisasterCooldown < 4096);
				// The storm, with odds 0, was never picked.
				Assert.Equal(0, Newest(disasters, storm));

				// Turning the option off zeroes the manager's probability, while the option keeps
				// its own value of 1.
				options.randomDisastersEnabled = false;
				Assert.Equal(0f, disasters.m_randomDisastersProbability);
				Assert.Equal(1f, options.randomDisastersProbability);
			}
		}
		finally
		{
			if (id != 0)
			{
				Release(disasters, id);
			}
			// Both options are set back to their defaults, so later tests start with the usual
			// random-disaster settings.
			options.randomDisastersProbability = DefaultSettings.randomDisastersProbability;
			options.randomDisastersEnabled = DefaultSettings.randomDisastersEnabled;
			time.Dispose();
			UnityEngine.Object.Destroy(optionsObject);
			UnityEngine.Object.Destroy(map);
			EngineHost.RunFrame();
		}
		// Once the map's properties object is destroyed, the manager holds no properties.
		Assert.Null(disasters.m_properties);
	}

	// The map editor's odds sliders show a map's odds scaled so that the largest is 100; moving one writes its
	// odds back in the map's own scale, so the others keep their share.
	[Fact]
	public void MapEditorOddsSliderWritesBackInTheMapsScale()
	{
		DisasterManager disasters = DisasterWorld();
		// The largest odds, 400, show as 100, so the sinkhole's 200 shows as 50.
		DisasterProperties properties = MapOdds(400, 200);
		GameObject map = properties.gameObject;
		GameObject templates = new GameObject("T5 Templates");
		templates.AddComponent<UITemplateManager>();
		GameObject row = ModTests.AddChild(templates, typeof(UIPanel), "DisasterProbTemplate").gameObject;
		row.SetActive(false);
		ModTests.AddChild(row, typeof(UISlider), "Slider");
		ModTests.AddChild(row, typeof(UITextField), "Prob");
		ModTests.AddChild(row, typeof(UILabel), "Name");
		row.AddComponent<DisasterProbabilityPanel>();
		DisasterPropertiesPanel panel = ModTests.BuildPanel<DisasterPropertiesPanel>("ProbPanels:UIPanel", "Reset:UIButton");
		try
		{
			Assert.True(TestSetup.RunUntil(() => disasters.m_properties == properties, 10f));
			// The panel fills its rows when a level loads. Its private OnLevelLoaded handler is
			// called directly with LoadMap.
			typeof(DisasterPropertiesPanel).GetMethod("OnLevelLoaded", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(panel, new object[] { SimulationManager.UpdateMode.LoadMap });
			UISlider slider = null;
			foreach (UIComponent probability in panel.Find<UIPanel>("ProbPanels").components)
			{
				// Each row is tagged with its disaster's name, which is how the sinkhole's slider
				// is found.
				if (probability.stringUserData == "T5 Sinkhole")
				{
					slider = probability.Find<UISlider>("Slider");
				}
			}
			Assert.Equal(50f, slider.value);
			// 25 on the shown scale is 25 / 100 * 400 = 100 in the map's own scale, and the storm
			// keeps its 400.
			slider.value = 25f;
			Assert.Equal(100, properties.m_disasterSettings[1].m_randomProbability);
			Assert.Equal(400, properties.m_disasterSettings[0].m_randomProbability);
		}
		finally
		{
			UnityEngine.Object.Destroy(panel.gameObject);
			UnityEngine.Object.Destroy(templates);
			UnityEngine.Object.Destroy(map);
			EngineHost.RunFrame();
		}
	}

	// A meteor strike sends its meteor from 50 km away straight at the target; the strike activates when it hits,
	// at the frame it estimated, and the meteor is gone, leaving a crater.
	[Fact]
	public void MeteorFallsOnItsTargetAndStrikesWhenDue()
	{
		DisasterManager disasters = DisasterWorld();
		VehicleManager vehicles = Singleton<VehicleManager>.instance;
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		byte[] original = terrain.GetHeightmap();
		float ground = TerrainTestKit.Height(TerrainTestKit.Target);
		TerrainTestKit.KeepTime time = new TerrainTestKit.KeepTime();
		ushort id = 0;
		try
		{
			// The meteor is started at intensity 60 as a self-triggered disaster.
			id = SelfTrigger<MeteorStrikeAI>(disasters, 60);
			Func<DisasterData> data = () => disasters.m_disasters.m_buffer[id];
			ushort meteor = GroupVehicle(id);
			Assert.NotEqual(0, meteor);
			// The meteor starts 50000 units from the target, checked to 0 decimal places.
			Assert.Equal(50000f, Vector3.Distance(vehicles.m_vehicles.m_buffer[meteor].GetLastFramePosition(), data().m_targetPosition), 0);
			uint due = ((MeteorStrikeAI)data().Info.m_disasterAI).GetEstimatedActivationFrame(id, ref disasters.m_disasters.m_buffer[id]);
			// This stops 64 frames before the estimated activation frame. At that point the strike
			// must be detected but not yet active.
			TerrainTestKit.Simulate((int)(due - Singleton<SimulationManager>.instance.m_currentFrameIndex) - 64, disasters, vehicles);
			Assert.Equal(DisasterData.Flags.Emerging | DisasterData.Flags.Detected, data().m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Detected | DisasterData.Flags.Active));
			Assert.InRange(Vector3.Distance(vehicles.m_vehicles.m_buffer[meteor].GetLastFramePosition(), data().m_targetPosition), 1f, 2500f * 5);
			// These 128 frames carry the simulation 64 frames past the estimate.
			TerrainTestKit.Simulate(128, disasters, vehicles);
			Assert.Equal(DisasterData.Flags.Active, data().m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active));
			// The actual activation must fall between 16 frames before and 32 frames after the
			// estimate.
			Assert.InRange((int)(data().m_activationFrame - due), -16, 32);
			Assert.Equal(0, GroupVehicle(id));
			// Flags of None show the meteor's slot has been released.
			Assert.Equal(Vehicle.Flags.None, vehicles.m_vehicles.m_buffer[meteor].m_flags);
			// The crater must be more than 5 units below the ground height taken before the
			// strike.
			Assert.True(TerrainTestKit.Height(TerrainTestKit.Target) < ground - 5f);
		}
		finally
		{
			if (id != 0)
			{
				Release(disasters, id);
			}
			TerrainTestKit.OnSimulation(delegate { terrain.SetHeightMap16(original); });
			time.Dispose();
		}
	}

	// A tornado's funnel appears once it activates, crosses its path through the target, wrecks a car in its
	// way, and is gone at the end of it: the tornado is over and the storm it forced stops.
	[Fact]
	public void TornadoFunnelCrossesItsPathAndTheTornadoEndsWithIt()
	{
		DisasterManager disasters = DisasterWorld();
		VehicleManager vehicles = Singleton<VehicleManager>.instance;
		WeatherManager weather = Singleton<WeatherManager>.instance;
		TerrainTestKit.KeepTime time = new TerrainTestKit.KeepTime();
		ushort id = 0;
		ushort car = 0;
		try
		{
			id = SelfTrigger<TornadoAI>(disasters, 50);
			Func<DisasterData> data = () => disasters.m_disasters.m_buffer[id];
			TerrainTestKit.OnSimulation(delegate
			{
				// The car stands 300 units along z from the target, in the funnel's path.
				Vector3 inTheWay = TerrainTestKit.Target + new Vector3(0f, 0f, 300f);
				Assert.True(vehicles.CreateVehicle(out car, ref Singleton<SimulationManager>.instance.m_randomizer, PrefabCollection<VehicleInfo>.FindLoaded("T5 Car"), inTheWay, TransferManager.TransferReason.None, false, false));
				// The car is marked Spawned and added to the grid, as a vehicle in the world is.
				vehicles.m_vehicles.m_buffer[car].m_flags |= Vehicle.Flags.Spawned;
				vehicles.AddToGrid(car, ref vehicles.m_vehicles.m_buffer[car]);
			});
			// This runs to 160 frames after activation, by which time the funnel must exist.
			TerrainTestKit.Simulate((int)(data().m_activationFrame - Singleton<SimulationManager>.instance.m_currentFrameIndex) + 160, disasters, vehicles, weather);
			Assert.Equal(DisasterData.Flags.Active, data().m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active));
			ushort vortex = GroupVehicle(id);
			Assert.NotEqual(0, vortex);
			// The last frame index is shifted left by 4 to give the frame number that GetFrameData
			// expects.
			Vehicle.Frame frame = vehicles.m_vehicles.m_buffer[vortex].GetFrameData((uint)vehicles.m_vehicles.m_buffer[vortex].m_lastFrame << 4);
			// The funnel must be between 660 and 570 units short of the target on z. That fits a
			// path starting 900 units short and moving 8 to 11 steps of the vortex's speed of 30.
			Assert.InRange(frame.m_position.z - TerrainTestKit.Target.z, -900f + 30f * 8, -900f + 30f * 11);
			Assert.Equal(1f, frame.m_angleVelocity);
			Assert.Equal(1f, weather.m_targetRain);
			// 60 * 16 = 960 more frames carry the funnel to the end of its path.
			TerrainTestKit.Simulate(60 * 16, disasters, vehicles, weather);
			// Flags of None show the car was wrecked and released.
			Assert.Equal(Vehicle.Flags.None, vehicles.m_vehicles.m_buffer[car].m_flags);
			Assert.Equal(0, GroupVehicle(id));
			Assert.Equal(Vehicle.Flags.None, vehicles.m_vehicles.m_buffer[vortex].m_flags);
			Assert.Equal(DisasterData.Flags.Finished, data().m_flags & (DisasterData.Flags.Active | DisasterData.Flags.Clearing | DisasterData.Flags.Finished));
			Assert.Equal(0f, weather.m_targetRain);
		}
		finally
		{
			// The car is released in any case, even when it was never created and car is still 0.
			TerrainTestKit.OnSimulation(delegate { vehicles.ReleaseVehicle(car); });
			if (id != 0)
			{
				Release(disasters, id);
			}
			time.Dispose();
		}
	}

	// The info views panel the info view panels open beside; its buttons play no part here.
	private class T5InfoViews : InfoViewsPanel
	{
	}

	// The disaster info views of a level's UI, first updated while the level is still loading, colour their legend
	// with their mode's colours once it has loaded.
	[Theory]
	[InlineData(typeof(DisasterDetectionInfoViewPanel), "Gradient", InfoManager.InfoMode.DisasterDetection)]
	[InlineData(typeof(DestructionInfoViewPanel), "CoverageGradient", InfoManager.InfoMode.Destruction)]
	public void InfoViewFirstUpdatedWhileLoadingColoursItsLegendOnceLoaded(Type panelType, string gradient, InfoManager.InfoMode mode)
	{
		// Returning to the main menu first means the level load below starts from scratch.
		GameLevel.ToMainMenu();
		UIView view = null;
		UIPanel ui = null;
		try
		{
			// The whole load is run inside ErrorsDuring, so any error logged while the panels
			// update during loading fails the test.
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				Assert.NotNull(LoadingManager.instance.LoadLevel(null, "Game", "InGame", GameLevel.NewGameMetaData("T5 City"), false));
				Assert.True(TestSetup.RunUntil(() => ToolsModifierControl.toolController != null, 60f));
				view = new GameObject("T5 View").AddComponent<UIView>();
				TerrainTestKit.Ui((UIPanel)view.AddUIComponent(typeof(UIPanel)), "InfoViewsPanel").gameObject.AddComponent<T5InfoViews>();
				ui = TerrainTestKit.Ui((UIPanel)view.AddUIComponent(typeof(UIPanel)), panelType.Name, "Caption:UIPanel", "Close:UIButton:Caption", gradient + ":UITextureSprite", "Label:UILabel", "DestructionLabel:UILabel", "Building:UILabel", "ColorActive:UISprite", "ColorInactive:UISprite");
				// The gradient sprite gets a material, built here with a null shader, so the panel
				// has one to colour.
				ui.Find<UITextureSprite>(gradient).material = new Material((Shader)null);
				ui.gameObject.AddComponent(panelType);
				// One frame runs while the level is still loading, which is the early update this
				// test is about.
				EngineHost.RunFrame();
				Assert.False(LoadingManager.instance.m_loadingComplete);
				Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
				// One more frame after loading lets the panel update again with the loaded mode
				// properties.
				EngineHost.RunFrame();
			}));
			// The active-colour sprite must carry the info mode's active colour, converted to
			// Color32 for the comparison.
			Assert.Equal((Color32)InfoManager.instance.m_properties.m_modeProperties[(int)mode].m_activeColor, ui.Find<UISprite>("ColorActive").color);
		}
		finally
		{
			if (view != null)
			{
				UnityEngine.Object.Destroy(view.gameObject);
			}
			// Returning to the main menu leaves no loaded level behind for the next test.
			GameLevel.ToMainMenu();
		}
	}
}
