using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using Cities.DemoMode;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityStandardAssets.CinematicEffects;
using Xunit;

// A level as the menus start it: the game at its main menu (started once a run, as the host starts it, if no test
// did it yet), then LoadingManager.LoadLevel with the new-game panel's metadata.
public static class GameLevel
{
	public static bool atMainMenu
	{
		get { return SceneManager.GetSceneByName("MainMenu").isLoaded && !LoadingManager.instance.m_currentlyLoading && !LoadingManager.instance.m_loadingComplete; }
	}

	public static void ToMainMenu()
	{
		if (!Starter.m_started)
		{
			Host.Start(new[] { "-noWorkshop" });
		}
		QualitySettings.vSyncCount = 0;
		Assert.True(TestSetup.RunUntil(() => !LoadingManager.instance.m_currentlyLoading, 60f));
		// The level's relays are released when a level is left; one made outside a level goes the same way.
		if (!atMainMenu || LoadingManager.instance.m_LoadingWrapper != null)
		{
			Assert.NotNull(LoadingManager.instance.UnloadLevel());
			Assert.True(TestSetup.RunUntil(() => atMainMenu, 30f));
		}
	}

	// The new-game panel's metadata (NewGamePanel.StartNewGameRoutine), for a game without a map asset.
	public static SimulationMetaData NewGameMetaData(string cityName)
	{
		return new SimulationMetaData
		{
			m_CityName = cityName,
			m_gameInstanceIdentifier = Guid.NewGuid().ToString(),
			m_invertTraffic = SimulationMetaData.MetaBool.False,
			m_disableAchievements = SimulationMetaData.MetaBool.False,
			m_startingDateTime = DateTime.Now,
			m_currentDateTime = DateTime.Now,
			m_newGameAppVersion = 180610064u,
			m_updateMode = SimulationManager.UpdateMode.NewGameFromMap
		};
	}

	// Loads and waits; the simulation is paused as the level comes in, so only the test's own frames move it.
	public static void Load(Package.Asset asset, SimulationMetaData ngs)
	{
		LoadingManager.LevelLoadedHandler pause = delegate { SimulationManager.instance.SimulationPaused = true; };
		LoadingManager.instance.m_levelLoaded += pause;
		try
		{
			Assert.NotNull(LoadingManager.instance.LoadLevel(asset, "Game", "InGame", ngs, false));
			Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
		}
		finally
		{
			LoadingManager.instance.m_levelLoaded -= pause;
		}
	}

	public static void NewGame(string cityName)
	{
		ToMainMenu();
		Load(null, NewGameMetaData(cityName));
	}

	// Runs the simulation at the speed until it has advanced the frames, then pauses it (at the first speed) and
	// lets the running tick end.
	public static void Run(uint frames, int speed = 3)
	{
		SimulationManager sm = SimulationManager.instance;
		uint end = sm.m_currentFrameIndex + frames;
		sm.SelectedSimulationSpeed = speed;
		Assert.True(TestSetup.RunUntil(() => sm.m_currentFrameIndex >= end, 30f));
		sm.SelectedSimulationSpeed = 1;
		sm.SimulationPaused = true;
		uint tick = sm.m_currentTickIndex;
		Assert.True(TestSetup.RunUntil(() => sm.m_currentTickIndex > tick + 1, 10f));
	}
}

// Told by the loading wrapper; the mod assembly emitted below derives the concrete extension from it.
public abstract class LoadingProbeBase : ILoadingExtension
{
	public static readonly List<string> calls = new List<string>();

	public void OnCreated(ILoading loading) { calls.Add("created"); }

	public void OnReleased() { calls.Add("released"); }

	public void OnLevelLoaded(LoadMode mode) { calls.Add("loaded " + mode); }

	public void OnLevelUnloading() { calls.Add("unloading"); }
}

// Told by the serializable data wrapper when the level is saved and loaded, on the simulation thread.
public abstract class SaveProbeBase : ISerializableDataExtension
{
	public static Action onSave;

	public static Action onLoad;

	public void OnCreated(ISerializableData serializedData) { }

	public void OnReleased() { }

	public void OnLoadData() { onLoad?.Invoke(); }

	public void OnSaveData() { onSave?.Invoke(); }
}

// Asked by the level-up relay for each home's step: it counts the questions and, once due is set, has the home
// level up.
public abstract class LevelUpProbeBase : ILevelUpExtension
{
	public static int asked;

	public static bool due;

	public void OnCreated(ILevelUp levelUp) { }

	public void OnReleased() { }

	public ResidentialLevelUp OnCalculateResidentialLevelUp(ResidentialLevelUp levelUp, int averageEducation, int landValue, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel)
	{
		asked++;
		if (due)
		{
			levelUp.targetLevel = currentLevel + 1;
		}
		return levelUp;
	}

	public CommercialLevelUp OnCalculateCommercialLevelUp(CommercialLevelUp levelUp, int averageWealth, int landValue, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel) { return levelUp; }

	public IndustrialLevelUp OnCalculateIndustrialLevelUp(IndustrialLevelUp levelUp, int averageEducation, int serviceScore, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel) { return levelUp; }

	public OfficeLevelUp OnCalculateOfficeLevelUp(OfficeLevelUp levelUp, int averageEducation, int serviceScore, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel) { return levelUp; }
}

public class QuitProbe : MonoBehaviour
{
	public int m_quits;

	// Keeps the engine running for the tests after this one.
	private void OnApplicationQuit()
	{
		m_quits++;
		Application.CancelQuit();
	}
}

public class LoadingTests
{
	internal static void RemoveProbeMod(string folder)
	{
		Directory.Delete(folder, true);
		PluginManager.instance.LoadPlugins();
	}

	// A new game with the probe mod on for this city only.
	internal static void NewGameWithMod(string cityName, string mod)
	{
		SimulationMetaData ngs = GameLevel.NewGameMetaData(cityName);
		ngs.m_modOverride = new Dictionary<string, bool> { { "User/" + Path.GetFileName(mod), true } };
		GameLevel.ToMainMenu();
		GameLevel.Load(null, ngs);
	}

	// A user mod in the mods folder holding a loading, a serializable data and a level-up extension.
	internal static string InstallProbeMod()
	{
		string name = "Probe" + Guid.NewGuid().ToString("N");
		PersistedAssemblyBuilder ab = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
		ModuleBuilder mb = ab.DefineDynamicModule(name);
		foreach (Type baseType in new[] { typeof(LoadingProbeBase), typeof(SaveProbeBase), typeof(LevelUpProbeBase) })
		{
			TypeBuilder tb = mb.DefineType(name + "." + baseType.Name, TypeAttributes.Public | TypeAttributes.Class, baseType);
			tb.DefineDefaultConstructor(MethodAttributes.Public);
			tb.CreateType();
		}
		string folder = Path.Combine(DataLocation.modsPath, name);
		Directory.CreateDirectory(folder);
		ab.Save(Path.Combine(folder, name + ".dll"));
		PluginManager.instance.LoadPlugins();
		return folder;
	}

	// The save panel as its prefab lays it out: the children its Awake finds.
	private static SavePanel BuildSavePanel()
	{
		GameObject go = new GameObject("SavePanel");
		go.SetActive(false);
		go.transform.SetParent(UIView.GetAView().transform, false);
		go.AddComponent<UIPanel>();
		foreach (KeyValuePair<string, Type> child in new Dictionary<string, Type> { { "UseCloud", typeof(UICheckBox) }, { "SaveName", typeof(UITextField) }, { "SaveList", typeof(UIListBox) }, { "CityName", typeof(UILabel) }, { "SnapShot", typeof(UITextureSprite) }, { "Save", typeof(UIButton) } })
		{
			GameObject c = new GameObject(child.Key);
			c.transform.SetParent(go.transform, false);
			c.AddComponent(child.Value);
		}
		SavePanel panel = go.AddComponent<SavePanel>();
		go.SetActive(true);
		return panel;
	}

	// Every registered manager's data as the save writes it.
	private static Dictionary<string, byte[]> ManagerData()
	{
		Dictionary<string, byte[]> result = new Dictionary<string, byte[]>();
		SimulationManager.GetManagers(out ISimulationManager[] managers, out int count);
		for (int i = 0; i < count; i++)
		{
			FastList<IDataContainer> data = new FastList<IDataContainer>();
			managers[i].GetData(data);
			MemoryStream stream = new MemoryStream();
			DataSerializer.SerializeArray(stream, DataSerializer.Mode.Memory, BuildConfig.SAVE_DATA_FORMAT_VERSION, data.ToArray());
			result[managers[i].GetName()] = stream.ToArray();
		}
		return result;
	}

	// A new game from the new-game panel, with the player's mod on for this city: the game's scenes come in (the
	// tool controller and the cameras the managers take from them), the simulation data is made from the panel's
	// metadata, the mod's loading extension is made and told of the level, and a city with a mod in play earns no
	// achievements. Leaving the level tells the mod and releases it.
	[Fact]
	public void NewGameLoadsTheSceneAndTellsTheMods()
	{
		GameLevel.ToMainMenu();
		string mod = InstallProbeMod();
		LoadingProbeBase.calls.Clear();
		try
		{
			NewGameWithMod("Newville", mod);
			Assert.Equal("Game", SceneManager.GetActiveScene().name);
			Assert.True(LoadingManager.instance.m_simulationDataLoaded);
			Assert.Equal(ItemClass.Availability.Game, ToolManager.instance.m_properties.m_mode);
			Assert.IsType<DefaultTool>(ToolManager.instance.m_properties.CurrentTool);
			SimulationMetaData meta = SimulationManager.instance.m_metaData;
			Assert.Equal("Newville", meta.m_CityName);
			Assert.Equal("Sunny", meta.m_environment);
			Assert.Equal(SimulationManager.UpdateMode.NewGameFromMap, meta.m_updateMode);
			Assert.Equal(SimulationMetaData.MetaBool.True, meta.m_disableAchievements);
			Assert.Equal(new[] { "created", "loaded NewGameFromMap" }, LoadingProbeBase.calls);
			GameLevel.ToMainMenu();
			Assert.Equal(new[] { "created", "loaded NewGameFromMap", "unloading", "released" }, LoadingProbeBase.calls);
		}
		finally
		{
			GameLevel.ToMainMenu();
			RemoveProbeMod(mod);
		}
	}

	// The save panel's save of a new city: the level is written through the managers' data into a package in the
	// saves folder, with the city's metadata. The player plays on and leaves for the main menu, then continues the
	// saved game as the main menu does: every registered manager's data comes back as the save wrote it (the
	// player's choices among them; a mod of the city takes both when they are written and read), with the city's
	// frame, date, identity and mods.
	[Fact]
	public void SavedGameLoadsBackAsSaved()
	{
		string mod = InstallProbeMod();
		SimulationManager sm = SimulationManager.instance;
		Dictionary<string, byte[]> saved = null;
		Dictionary<string, byte[]> loaded = null;
		SaveProbeBase.onSave = delegate { saved = ManagerData(); };
		BuildingInfo info = null;
		try
		{
			NewGameWithMod("Saveville", mod);
			// A building of a prefab the level's collection holds (and registers again with the next level).
			info = CityObjectTests.MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2, b => UnityEngine.Object.DontDestroyOnLoad(b.gameObject));
			ushort building = CityObjectTests.Create(info, CityObjectTests.Ground(300f, -200f));
			// The player's choices of this city: a tax rate, a budget and a city-wide policy.
			EconomyManager.instance.SetTaxRate(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow, ItemClass.Level.Level1, 13);
			EconomyManager.instance.SetBudget(ItemClass.Service.Electricity, ItemClass.SubService.None, 120, false);
			DistrictManager.instance.SetCityPolicy(DistrictPolicies.Policies.PowerSaving);
			uint frame = sm.m_currentFrameIndex;
			DateTime date = sm.m_metaData.m_currentDateTime;
			string id = sm.m_metaData.m_gameInstanceIdentifier;
			SavePanel panel = BuildSavePanel();
			Assert.True(panel.SaveGame("Round Trip"));
			Assert.True(TestSetup.RunUntil(() => !SavePanel.isSaving, 20f));
			Assert.NotNull(saved);
			Assert.True(File.Exists(Path.Combine(DataLocation.saveLocation, "Round Trip" + PackageManager.packageExtension)));
			Assert.False(Directory.Exists(Path.Combine(DataLocation.saveLocation, "Temp")));

			// Played on after saving, then back to the main menu.
			EconomyManager.instance.SetTaxRate(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow, ItemClass.Level.Level1, 7);
			EconomyManager.instance.SetBudget(ItemClass.Service.Electricity, ItemClass.SubService.None, 80, false);
			DistrictManager.instance.UnsetCityPolicy(DistrictPolicies.Policies.PowerSaving);
			ushort later = CityObjectTests.Create(info, CityObjectTests.Ground(-300f, 200f));
			GameLevel.Run(100);
			GameLevel.ToMainMenu();
			// MainMenu.ContinueGame
			SaveGameMetaData save = SaveHelper.GetLatestSaveGame().Instantiate<SaveGameMetaData>();
			Assert.Equal("Saveville", save.cityName);
			Assert.Equal("Sunny", save.environment);
			Assert.Equal(Path.GetFileName(mod), Assert.Single(save.mods).modName);
			SaveProbeBase.onLoad = delegate { loaded = ManagerData(); };
			PrefabCollection<BuildingInfo>.InitializePrefabs("Test", info, null);
			GameLevel.Load(save.assetRef, new SimulationMetaData { m_CityName = save.cityName, m_updateMode = SimulationManager.UpdateMode.LoadGame });

			Assert.True(LoadingManager.instance.m_simulationDataLoaded);
			Assert.Equal(frame, sm.m_currentFrameIndex);
			Assert.Equal(date, sm.m_metaData.m_currentDateTime);
			Assert.Equal(date, sm.FrameToTime(frame));
			Assert.Equal(id, sm.m_metaData.m_gameInstanceIdentifier);
			Assert.Equal("Saveville", sm.m_metaData.m_CityName);
			Assert.Equal(SimulationManager.UpdateMode.LoadGame, sm.m_metaData.m_updateMode);
			Assert.Equal(13, EconomyManager.instance.GetTaxRate(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow, ItemClass.Level.Level1));
			Assert.Equal(120, EconomyManager.instance.GetBudget(ItemClass.Service.Electricity, ItemClass.SubService.None, false));
			Assert.True(DistrictManager.instance.IsCityPolicySet(DistrictPolicies.Policies.PowerSaving));
			Building[] buildings = BuildingManager.instance.m_buildings.m_buffer;
			Assert.Equal(info, buildings[building].Info);
			Assert.Equal(300f, buildings[building].m_position.x, 1f);
			Assert.Equal(Building.Flags.None, buildings[later].m_flags);
			Assert.Equal(1, BuildingManager.instance.m_buildingCount);
			Assert.NotNull(loaded);
			Assert.Equal(saved.Keys, loaded.Keys);
			foreach (string manager in saved.Keys)
			{
				Assert.True(saved[manager].AsSpan().SequenceEqual(loaded[manager]), manager + " data differs after loading");
			}
		}
		finally
		{
			SaveProbeBase.onSave = null;
			SaveProbeBase.onLoad = null;
			// The buildings go again, as the next level may start without data.
			CityFixture.Sim(CityObjectTests.ReleaseAll);
			GameLevel.ToMainMenu();
			if (info != null)
			{
				CityObjectTests.Destroy(info);
				UnityEngine.Object.DestroyImmediate(info.gameObject);
			}
			RemoveProbeMod(mod);
			File.Delete(Path.Combine(DataLocation.saveLocation, "Round Trip" + PackageManager.packageExtension));
		}
	}

	// A building that burned down and that the player moved, which rebuilds it, is saved standing; continued, the
	// saved game gives it back standing, not fallen again.
	[Fact]
	public void RebuiltBurnedBuildingLoadsBackStanding()
	{
		BuildingInfo info = null;
		try
		{
			GameLevel.NewGame("Burnville");
			info = CityObjectTests.MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2, delegate (BuildingInfo b)
			{
				UnityEngine.Object.DontDestroyOnLoad(b.gameObject);
				b.GetComponent<PlayerBuildingAI>().m_fireTolerance = 0;
			});
			ushort building = CityObjectTests.Create(info, CityObjectTests.Ground(300f, -200f));
			Building[] buildings = BuildingManager.instance.m_buildings.m_buffer;
			CityFixture.Sim(delegate { Assert.True(info.m_buildingAI.BurnBuilding(building, ref buildings[building], null, false)); });
			for (int i = 0; i < 64 && (buildings[building].m_flags & Building.Flags.Collapsed) == Building.Flags.None; i++)
			{
				CityObjectTests.Step(building);
			}
			Assert.Equal(255, buildings[building].GetLastFrameData().m_fireDamage);
			CityFixture.Sim(delegate { BuildingManager.instance.RelocateBuilding(building, CityObjectTests.Ground(300f, -100f), 0f); });
			Assert.Equal(Building.Flags.None, buildings[building].m_flags & Building.Flags.Collapsed);
			SavePanel panel = BuildSavePanel();
			Assert.True(panel.SaveGame("Rebuilt"));
			Assert.True(TestSetup.RunUntil(() => !SavePanel.isSaving, 20f));
			GameLevel.ToMainMenu();
			SaveGameMetaData save = SaveHelper.GetLatestSaveGame().Instantiate<SaveGameMetaData>();
			PrefabCollection<BuildingInfo>.InitializePrefabs("Test", info, null);
			GameLevel.Load(save.assetRef, new SimulationMetaData { m_CityName = save.cityName, m_updateMode = SimulationManager.UpdateMode.LoadGame });

			buildings = BuildingManager.instance.m_buildings.m_buffer;
			Assert.Equal(info, buildings[building].Info);
			Assert.Equal(Building.Flags.None, buildings[building].m_flags & Building.Flags.Collapsed);
		}
		finally
		{
			CityFixture.Sim(CityObjectTests.ReleaseAll);
			GameLevel.ToMainMenu();
			if (info != null)
			{
				CityObjectTests.Destroy(info);
				UnityEngine.Object.DestroyImmediate(info.gameObject);
			}
			File.Delete(Path.Combine(DataLocation.saveLocation, "Rebuilt" + PackageManager.packageExtension));
		}
	}

	// A building a structure collapse brought down is saved in the disaster's group; the scenario editor's update
	// of a scenario from that save keeps it in the group the disaster owns.
	[Fact]
	public void ScenarioUpdatedFromASaveKeepsTheDisastersGroup()
	{
		BuildingInfo info = null;
		DisasterInfo collapse = null;
		try
		{
			GameLevel.NewGame("Fallville");
			info = CityObjectTests.MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2, b => UnityEngine.Object.DontDestroyOnLoad(b.gameObject));
			collapse = CityObjectTests.Make<DisasterInfo>(delegate (DisasterInfo d) { UnityEngine.Object.DontDestroyOnLoad(d.gameObject); d.gameObject.AddComponent<StructureCollapseAI>(); });
			ushort building = CityObjectTests.Create(info, CityObjectTests.Ground(300f, -200f));
			ushort disaster = BuildingTests.SelfTrigger(collapse, CityObjectTests.Ground(310f, -200f));
			Assert.NotEqual(Building.Flags.None, BuildingManager.instance.m_buildings.m_buffer[building].m_flags & Building.Flags.Collapsed);
			Assert.True(BuildSavePanel().SaveGame("Fallen"));
			Assert.True(TestSetup.RunUntil(() => !SavePanel.isSaving, 20f));
			GameLevel.ToMainMenu();
			SaveGameMetaData save = SaveHelper.GetLatestSaveGame().Instantiate<SaveGameMetaData>();
			PrefabCollection<BuildingInfo>.InitializePrefabs("Test", info, null);
			PrefabCollection<DisasterInfo>.InitializePrefabs("Test", collapse, null);
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				// NewScenarioPanel.LoadFromSaveGame, updating the scenario.
				Assert.NotNull(LoadingManager.instance.LoadLevel(save.assetRef, "ScenarioEditor", "InScenarioEditor", new SimulationMetaData { m_CityName = save.cityName, m_updateMode = SimulationManager.UpdateMode.UpdateScenarioFromGame }, false));
				Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			}));

			InstanceID id = InstanceID.Empty;
			id.Building = building;
			InstanceManager.Group group = InstanceManager.instance.GetGroup(id);
			Assert.NotNull(group);
			Assert.Equal(disaster, group.m_ownerInstance.Disaster);
		}
		finally
		{
			CityFixture.Sim(CityObjectTests.ReleaseAll);
			GameLevel.ToMainMenu();
			foreach (PrefabInfo made in new PrefabInfo[] { info, collapse })
			{
				if (made != null)
				{
					CityObjectTests.Destroy(made);
					UnityEngine.Object.DestroyImmediate(made.gameObject);
				}
			}
			File.Delete(Path.Combine(DataLocation.saveLocation, "Fallen" + PackageManager.packageExtension));
		}
	}

	// Closing the window in a game: the first quit is held back while LoadingManager unloads the simulation, then
	// the game quits again, and that one goes through (here held back by the probe, so the engine lives on).
	[Fact]
	public void QuitInAGameUnloadsTheSimulationFirst()
	{
		GameLevel.NewGame("Quitville");
		QuitProbe probe = new GameObject("Quit Probe").AddComponent<QuitProbe>();
		try
		{
			Application.Quit();
			EngineHost.RunFrame();
			Assert.Equal(1, probe.m_quits);
			Assert.True(LoadingManager.instance.m_applicationQuitting);
			Assert.True(TestSetup.RunUntil(() => probe.m_quits == 2, 10f));
			Assert.False(LoadingManager.instance.m_applicationQuitting);
			Assert.False(LoadingManager.instance.m_loadingComplete);
			Assert.Equal(0, SimulationManager.instance.FinalSimulationSpeed);
			Assert.False(EngineHost.quitRequested);
		}
		finally
		{
			UnityEngine.Object.Destroy(probe.gameObject);
			GameLevel.ToMainMenu();
		}
	}

	// A demo build's loader loads its level in the demo scene: the level comes up with the game's tool controller and
	// the camera's demo controller. With its tour, the demo starts once the player is idle, on temporal antialiasing,
	// and stops back on the edge antialiasing, which then follows the option; nothing is logged as an error.
	[Fact]
	public void DemoModeLoadsItsLevel()
	{
		GameLevel.ToMainMenu();
		GameObject loader = new GameObject("Demo Mode Loader");
		SavedInt antialiasing = new SavedInt(Settings.antialiasing, Settings.gameSettingsFile, DefaultSettings.antialiasing, true);
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				loader.AddComponent<DemoModeLoader>();
				Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
				EngineHost.RunFrame();
				Assert.Equal("DemoMode", SceneManager.GetActiveScene().name);
				Assert.Equal(ItemClass.Availability.Game, ToolManager.instance.m_properties.m_mode);
				DemoController demo = Camera.main.GetComponent<DemoController>();
				SMAA smaa = Camera.main.GetComponent<SMAA>();
				TemporalAntiAliasing taa = Camera.main.GetComponent<TemporalAntiAliasing>();
				// The scene's tour, after a second of idling.
				demo.m_DemoScript = ScriptableObject.CreateInstance<MuseumDemo>();
				demo.m_TimeToDemo = 1f;
				demo.enabled = true;
				Assert.True(TestSetup.RunUntil(() => demo.isRunning, 5f));
				Assert.False(smaa.enabled);
				Assert.True(taa.enabled);
				demo.StopDemo();
				Assert.True(smaa.enabled);
				Assert.False(taa.enabled);
				antialiasing.value = 0;
				EngineHost.RunFrame();
				Assert.False(smaa.enabled);
			}));
		}
		finally
		{
			antialiasing.Delete();
			UnityEngine.Object.Destroy(loader);
			DemoModeLoader.instance = null;
			GameLevel.ToMainMenu();
		}
	}

	// A file of a newer format is refused: the level still comes in, but no simulation data is read, so the
	// simulation doesn't run and the level can't be saved over; a second load asked for meanwhile is ignored.
	[Fact]
	public void NewerSaveFormatIsRefused()
	{
		GameLevel.ToMainMenu();
		string file = Path.Combine(TestSetup.dataPath, "newer.ccs");
		uint version = BuildConfig.SAVE_DATA_FORMAT_VERSION + 1;
		File.WriteAllBytes(file, new byte[] { (byte)(version >> 24), (byte)(version >> 16), (byte)(version >> 8), (byte)version, 0, 0, 0, 0 });
		try
		{
			Assert.Null(LoadingManager.instance.SaveLevel(file + ".out"));
			Assert.NotNull(LoadingManager.instance.LoadLevel(file, "Game", "InGame", new SimulationMetaData { m_updateMode = SimulationManager.UpdateMode.LoadGame }));
			Assert.Null(LoadingManager.instance.LoadLevel((string)null, "Game", "InGame", GameLevel.NewGameMetaData("Ignored")));
			Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			Assert.False(LoadingManager.instance.m_simulationDataLoaded);
			Assert.Null(LoadingManager.instance.SaveLevel(file + ".out"));
			Assert.False(File.Exists(file + ".out"));
		}
		finally
		{
			GameLevel.ToMainMenu();
			File.Delete(file);
		}
	}
}
