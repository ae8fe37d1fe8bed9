using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.PlatformServices;
using ColossalFramework.Plugins;
using ColossalFramework.Security;
using ColossalFramework.UI;
using ICities;
using PopsApi;
using UnityEngine;
using Xunit;

// The chirper extension of a mod: the emitted mod assembly derives a concrete type from it, so the plugin manager
// finds it in the mod.
public abstract class TestChirperBase : IChirperExtension
{
	public static readonly List<string> calls = new List<string>();

	public static IChirper chirper;

	public void OnCreated(IChirper c) { chirper = c; calls.Add("created"); }

	public void OnReleased() { calls.Add("released"); }

	public void OnMessagesUpdated() { calls.Add("updated"); }

	public void OnNewMessage(IChirperMessage message) { calls.Add("new " + ((MessageBase)message).senderID + " " + ((MessageBase)message).text); }

	public void OnUpdate() { }
}

public class ServiceTests
{
	// What Starter sets up, for tests that run without it: the settings files, and the managers the simulation
	// thread reads made on this thread before it starts.
	internal static void EnsureStarted()
	{
		RuntimeHelpers.RunClassConstructor(typeof(Starter).TypeHandle);
		foreach (SettingsFile file in new[] { new SettingsFile { fileName = Settings.gameSettingsFile }, new SettingsFile { systemFileName = Settings.colossal }, new SettingsFile { fileName = Settings.userGameState } })
		{
			if (GameSettings.FindSettingsFileByName(file.name) == null)
			{
				GameSettings.AddSettingsFile(file);
			}
		}
		LoadingManager.Ensure();
		TerrainManager.Ensure();
		SimulationManager.Ensure();
	}

	// A new PopsManager (telemetry not begun, legal list reloaded), as at a fresh start.
	private static PopsManager FreshPopsManager()
	{
		EnsureStarted();
		QualitySettings.vSyncCount = 0;
		if (PopsManager.exists)
		{
			UnityEngine.Object.DestroyImmediate(PopsManager.instance.gameObject);
		}
		PopsManager pops = PopsManager.instance;
		Assert.True(TestSetup.RunUntil(() => pops.LegalDocumentsReady, 10f));
		return pops;
	}

	// A control as its prefab gives it: a UIPanel named after it under the view, its UI fields filled with child
	// components named after them (without "m_"), more children as "Name" (a button) or "Name:UIType"; Awake and
	// OnEnable run when it is activated.
	internal static T BuildPanel<T>(params string[] children) where T : MonoBehaviour
	{
		return (T)BuildPanel(typeof(T), children);
	}

	internal static MonoBehaviour BuildPanel(Type controlType, params string[] children)
	{
		GameObject go = new GameObject(controlType.Name);
		go.SetActive(false);
		go.transform.SetParent(UIView.GetAView().transform, false);
		go.AddComponent<UIPanel>();
		MonoBehaviour control = (MonoBehaviour)go.AddComponent(controlType);
		for (Type type = controlType; type != typeof(MonoBehaviour); type = type.BaseType)
		{
			foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
			{
				if (typeof(UIComponent).IsAssignableFrom(field.FieldType) && (field.IsPublic || field.IsDefined(typeof(SerializeField))))
				{
					field.SetValue(control, AddChild(go, field.FieldType, field.Name.StartsWith("m_") ? field.Name.Substring(2) : field.Name));
				}
			}
		}
		foreach (string child in children)
		{
			string[] parts = child.Split(':');
			AddChild(go, parts.Length > 1 ? typeof(UIPanel).Assembly.GetType("ColossalFramework.UI." + parts[1]) : typeof(UIButton), parts[0]);
		}
		go.SetActive(true);
		return control;
	}

	// Calls a method the prefab binds to an event, or an internal class's member, as the program does.
	internal static object Invoke(object target, string method, params object[] args)
	{
		Type type = target as Type ?? target.GetType();
		return type.GetMethod(method, BindingFlags.Static | BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target is Type ? null : target, args);
	}

	private static UIComponent AddChild(GameObject parent, Type type, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.SetParent(parent.transform, false);
		UIComponent component = (UIComponent)child.AddComponent(type);
		if (component is UITextComponent text)
		{
			text.font = parent.GetComponent<UIFont>() ?? parent.AddComponent<UIFont>();
		}
		return component;
	}

	// What the service stand-in logs through the game's log callback while this lives: refusals, and each telemetry
	// event it is handed ("telemetry name {key=value, ...} not sent (offline)").
	private sealed class ServiceLog : IDisposable
	{
		public readonly List<string> lines = new List<string>();

		public ServiceLog()
		{
			Application.logMessageReceivedThreaded += OnLog;
		}

		public List<string> telemetry
		{
			get { return Find("telemetry ").ConvertAll(e => e.Substring("telemetry ".Length)); }
		}

		public List<string> Find(string start)
		{
			lock (lines)
			{
				return lines.FindAll(e => e.StartsWith(start));
			}
		}

		private void OnLog(string text, string stack, LogType type)
		{
			if (text.StartsWith("PopsApi: "))
			{
				lock (lines)
				{
					lines.Add(text.Substring("PopsApi: ".Length));
				}
			}
		}

		public void Dispose()
		{
			Application.logMessageReceivedThreaded -= OnLog;
		}
	}

	// Events are dropped before BeginTelemetry; it then hands over the start-up batch once (a DLC event only for
	// owned content), and a shortcut is reported once a session.
	[Fact]
	public void TelemetryBeginsOnceAndHandsEventsToTheService()
	{
		PopsManager pops = FreshPopsManager();
		SimulationMetaData metaData = SimulationManager.instance.m_metaData;
		SimulationManager.instance.m_metaData = new SimulationMetaData { m_gameInstanceIdentifier = "game-1", m_updateMode = SimulationManager.UpdateMode.NewGameFromMap };
		PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.AfterDarkDLC, true);
		try
		{
			using (ServiceLog log = new ServiceLog())
			{
				pops.ShortcutPressed("before_begin");
				pops.BeginTelemetry();
				pops.BeginTelemetry();
				pops.ShortcutPressed("simulation_pause");
				pops.ShortcutPressed("simulation_pause");
				Assert.Equal(new[] { "hardware_report", "dlc", "game_language", "shortcut_used" }, log.telemetry.ConvertAll(e => e.Substring(0, e.IndexOf(' '))));
				Assert.Contains("dlc=AfterDarkDLC, dlc_id=369150, owned=true", log.telemetry[1]);
				Assert.Contains("game_id=game-1, game_mode=NewGameFromMap, shortcut=simulation_pause", log.telemetry[3]);
			}
		}
		finally
		{
			SimulationManager.instance.m_metaData = metaData;
			PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.AfterDarkDLC, false);
		}
	}

	// The options slider reports the disaster probability after a second's calm (a burst is one event), and
	// only for an owner of the disasters DLC.
	[Fact]
	public void DisasterProbabilityIsReportedOnceAfterABurstAndOnlyWithTheDlc()
	{
		PopsManager pops = FreshPopsManager();
		pops.BeginTelemetry();
		DisasterManager disasters = DisasterManager.instance;
		float live = disasters.m_randomDisastersProbability;
		GameObject go = new GameObject("OptionsGameplayPanel");
		go.SetActive(false);
		OptionsGameplayPanel options = go.AddComponent<OptionsGameplayPanel>();
		float probability = options.randomDisastersProbability;
		bool enabled = options.randomDisastersEnabled;
		try
		{
			options.randomDisastersEnabled = true;
			using (ServiceLog log = new ServiceLog())
			{
				options.randomDisastersProbability = 0.25f;
				TestSetup.RunUntil(() => false, 1.3f);
				Assert.Empty(log.Find("telemetry disaster_probability"));
				PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.NaturalDisastersDLC, true);
				options.randomDisastersProbability = 0.25f;
				options.randomDisastersProbability = 0.5f;
				options.randomDisastersProbability = 0.75f;
				TestSetup.RunUntil(() => false, 0.5f);
				Assert.Empty(log.Find("telemetry disaster_probability"));
				TestSetup.RunUntil(() => false, 1f);
				Assert.Equal(new[] { "telemetry disaster_probability {probability=0.75} not sent (offline)" }, log.Find("telemetry disaster_probability"));
			}
		}
		finally
		{
			PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.NaturalDisastersDLC, false);
			options.randomDisastersProbability = probability;
			options.randomDisastersEnabled = enabled;
			disasters.m_randomDisastersProbability = live;
			UnityEngine.Object.DestroyImmediate(go);
		}
	}

	// Unread documents come from the data folder (one missing in the player's language is left out), notices first;
	// the disclaimer opens each, counts pages, records each agreement, and starts telemetry after the last.
	[Fact]
	public void LegalDisclaimerShowsUnreadLocalDocumentsAndRecordsAgreement()
	{
		string legal = Path.Combine(TestSetup.dataPath, "Legal");
		string language = ColossalFramework.Globalization.LocaleManager.instance.language;
		foreach (string doc in new[] { "terms-of-use/Terms 2", "eula/Licence", "privacy/Privacy 3", "notice/Data notice" })
		{
			Directory.CreateDirectory(Path.Combine(legal, doc));
			File.WriteAllText(Path.Combine(legal, doc, language + ".txt"), doc);
		}
		Directory.CreateDirectory(Path.Combine(legal, "privacy", "Elsewhere"));
		File.WriteAllText(Path.Combine(legal, "privacy", "Elsewhere", "xx.txt"), "another language");
		Type panelType = typeof(PopsManager).Assembly.GetType("LegalDisclaimerPanel");
		MonoBehaviour panel = null;
		try
		{
			PopsManager pops = FreshPopsManager();
			Assert.Equal(new[] { "notice", "privacy", "terms-of-use", "eula" }, Array.ConvertAll(pops.UnreadLegalDocuments, d => d.Type));
			Assert.EndsWith("/Legal/privacy/Privacy%203/" + language + ".txt", pops.PrivacyURL);
			Assert.True((bool)Invoke(panelType, "ShouldShow"));
			panel = BuildPanel(panelType);
			panel.GetComponent<UIPanel>().Hide();
			panel.GetComponent<UIPanel>().eventVisibilityChanged += delegate (UIComponent c, bool visible) { Invoke(panel, "OnVisibilityChanged", c, visible); };
			UIView.library.ShowModal("LegalDisclaimerPanel");
			UILabel page = panel.GetComponent<UIPanel>().Find<UILabel>("PageLabel");
			UIButton ok = panel.GetComponent<UIPanel>().Find<UIButton>("OkButton");
			using (ServiceLog log = new ServiceLog())
			{
				for (int i = 1; i <= 4; i++)
				{
					Assert.Equal(i + "/4", page.text);
					ok.SimulateClick();
					Assert.Equal(i + "/4", page.text);
					panel.GetComponent<UIPanel>().Find<UIButton>("ShowButton").SimulateClick();
					ok.SimulateClick();
				}
				Assert.False(panel.GetComponent<UIPanel>().isVisible);
				Assert.NotEmpty(log.Find("telemetry hardware_report"));
			}
			Assert.False((bool)Invoke(panelType, "ShouldShow"));
			pops.ReloadLegalAgreements();
			Assert.True(TestSetup.RunUntil(() => pops.LegalDocumentsReady, 10f));
			Assert.Empty(pops.UnreadLegalDocuments);
			Assert.True(new SavedBool("legal.privacy.Privacy 3", Settings.colossal).value);
		}
		finally
		{
			foreach (string key in new[] { "terms-of-use.Terms 2", "eula.Licence", "privacy.Privacy 3", "notice.Data notice" })
			{
				new SavedBool("legal." + key, Settings.colossal).Delete();
			}
			Directory.Delete(legal, true);
			if (panel != null)
			{
				UnityEngine.Object.DestroyImmediate(panel.gameObject);
			}
			FreshPopsManager();
		}
	}

	// The panel's remembered sign-in (an encrypted token) is tried at start and refused, which empties the password;
	// a different platform user first drops what the last one saved.
	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void AccountPanelTriesTheRememberedSignInOfTheSameUserOnly(bool sameUser)
	{
		FreshPopsManager();
		SavedString lastUser = new SavedString(Settings.pdx_acc_lsid, Settings.userGameState, string.Empty);
		SavedBool loginUsed = new SavedBool(Settings.pdxLoginUsed, Settings.userGameState, false);
		SavedString name = new SavedString(Settings.pdx_acc_nm, Settings.gameSettingsFile, string.Empty);
		SavedString password = new SavedString(Settings.pdx_acc_ps, Settings.gameSettingsFile, string.Empty);
		lastUser.value = sameUser ? PlatformService.userID.ToString() : "1";
		loginUsed.value = true;
		name.value = "player@example.org";
		password.value = new SimpleAES().Encrypt("session-token");
		ParadoxAccountPanel panel = null;
		try
		{
			panel = BuildPanel<ParadoxAccountPanel>("CaptionButton");
			UITextField passwordField = panel.Find<UITextField>("PasswordField");
			Assert.False(PopsManager.instance.LoggedIn);
			Assert.Equal(PlatformService.userID.ToString(), lastUser.value);
			Assert.Equal(sameUser, name.exists && password.exists);
			Assert.Equal(sameUser ? string.Empty : "password", passwordField.text);
			Assert.Equal(sameUser, loginUsed.value);
		}
		finally
		{
			if (panel != null)
			{
				UnityEngine.Object.DestroyImmediate(panel.gameObject);
			}
			foreach (SavedValue value in new SavedValue[] { lastUser, loginUsed, name, password, new SavedBool(Settings.pdx_acc_rm, Settings.gameSettingsFile), new SavedBool(Settings.pdx_acc_isLinked, Settings.userGameState), new SavedBool(Settings.pdx_acc_hasPromptedLink, Settings.userGameState) })
			{
				value.Delete();
			}
		}
	}

	// Signing in with typed details and creating an account are refused by the signed-out service: the error is
	// shown, nothing is remembered and no one is signed in; empty details fail without asking the service.
	[Fact]
	public void SignInAndAccountCreationAreRefused()
	{
		FreshPopsManager();
		new SavedString(Settings.pdx_acc_lsid, Settings.userGameState, string.Empty).value = PlatformService.userID.ToString();
		new SavedBool(Settings.pdxLoginUsed, Settings.userGameState, false).value = true;
		ExceptionPanel error = BuildPanel<ExceptionPanel>();
		ParadoxAccountPanel account = BuildPanel<ParadoxAccountPanel>("CaptionButton");
		ParadoxAccountCreate create = BuildPanel<ParadoxAccountCreate>();
		EngineHost.RunFrame();
		try
		{
			using (ServiceLog log = new ServiceLog())
			{
				account.Find<UITextField>("UsernameField").text = "player@example.org";
				account.Find<UITextField>("PasswordField").text = string.Empty;
				account.OnLogin();
				Assert.True(error.component.isVisible);
				Assert.Empty(log.lines);
				UIView.library.Hide("ExceptionPanel");
				account.Find<UITextField>("PasswordField").text = "secret";
				account.OnLogin();
				Assert.True(error.component.isVisible);
				Assert.Single(log.Find("sign-in is refused"));
				Assert.False(new SavedString(Settings.pdx_acc_ps, Settings.gameSettingsFile, string.Empty).exists);
				UIView.library.Hide("ExceptionPanel");

				create.m_Email.text = "player@example.org";
				create.m_Password.text = "secret";
				create.m_Year.selectedIndex = 90;
				create.m_Month.selectedIndex = 2;
				create.m_Day.selectedIndex = 28;
				create.m_Country.selectedIndex = 0;
				create.m_PrivacyPolicyCheckbox.isChecked = true;
				create.OnCreate();
				Assert.True(error.component.isVisible);
				Assert.Single(log.Find("account creation is refused"));
				Assert.True(create.m_Create.isEnabled);
				Assert.False(PopsManager.instance.LoggedIn);
			}
		}
		finally
		{
			UIView.library.Hide("ExceptionPanel");
			foreach (MonoBehaviour panel in new MonoBehaviour[] { error, account, create })
			{
				UnityEngine.Object.DestroyImmediate(panel.gameObject);
			}
			new SavedString(Settings.pdx_acc_lsid, Settings.userGameState, string.Empty).Delete();
			new SavedBool(Settings.pdxLoginUsed, Settings.userGameState).Delete();
			new SavedBool(Settings.pdx_acc_rm, Settings.gameSettingsFile).Delete();
		}
	}

	// The menu's DLC panel shows a pack as owned (and hides its buy button) only when the platform says so, and
	// follows a change of ownership; the stadiums label shows for any stadium pack.
	[Fact]
	public void DlcPanelShowsOnlyOwnedPacksAndFollowsOwnership()
	{
		QualitySettings.vSyncCount = 0;
		List<string> children = new List<string> { "Stadiums" };
		foreach (string pack in new[] { "DeluxeEdition", "AfterDark", "WinterWonderland", "MatchDay", "ArtDeco", "NaturalDisasters", "HighTech", "RelaxationStation", "OrientalBuildings", "MassTransit", "RockStation", "Concerts", "GreenCities", "EuroContentPack", "Christmas", "Jazz", "ParkLife", "CountryRoad", "Industries", "SyntheticDawn" })
		{
			children.Add(pack);
			children.Add("Buy" + pack);
		}
		DLCPanel panel = BuildPanel<DLCPanel>(children.ToArray());
		try
		{
			foreach (string child in children)
			{
				Assert.Equal(child.StartsWith("Buy"), panel.Find(child).isVisible);
			}
			PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.Football3, true);
			PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.ParksDLC, true);
			EngineHost.RunFrame();
			Assert.True(panel.Find("Stadiums").isVisible);
			Assert.False(panel.Find("MatchDay").isVisible);
			Assert.True(panel.Find("ParkLife").isVisible);
			Assert.False(panel.Find("BuyParkLife").isVisible);
			Assert.True(panel.Find("BuyIndustries").isVisible);
		}
		finally
		{
			PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.Football3, false);
			PlatformService.SetOwnedForTests((uint)SteamHelper.DLC.ParksDLC, false);
			UnityEngine.Object.DestroyImmediate(panel.gameObject);
		}
	}

	// A mod (a folder in the mods folder) with a chirper extension, in a new game: the game scene's chirper container
	// creates it; a message the game sends (a chirp effect) shows in the chirper panel and reaches the extension once (a
	// repeat of a recent one is dropped); it is told when a message it deletes is gone, and released with the level.
	[Fact]
	public void GameMessagesShowInTheChirperAndReachAModsChirperExtension()
	{
		EnsureStarted();
		QualitySettings.vSyncCount = 0;
		string name = "ChirperMod" + Guid.NewGuid().ToString("N");
		PersistedAssemblyBuilder assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
		TypeBuilder type = assembly.DefineDynamicModule(name).DefineType(name + ".TestChirper", TypeAttributes.Public | TypeAttributes.Class, typeof(TestChirperBase));
		type.DefineDefaultConstructor(MethodAttributes.Public);
		type.CreateType();
		string folder = Path.Combine(ColossalFramework.IO.DataLocation.modsPath, "ChirperMod");
		Directory.CreateDirectory(folder);
		assembly.Save(Path.Combine(folder, name + ".dll"));
		PluginManager.instance.LoadPlugins();
		PluginManager.PluginInfo mod = PluginManager.instance.GetPluginsInfo().Single(p => p.name == "ChirperMod");
		mod.isEnabled = true;
		ChirpPanel panel = null;
		ChirpEffect effect = new ChirpEffect { m_message = "Nice park!" };
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				TestChirperBase.calls.Clear();
				GameLevel.NewGame("Chirpville");
				panel = BuildPanel<ChirpPanel>();
				panel.component.Hide();
				Assert.Equal("created", TestChirperBase.calls.First());
				TestChirperBase.calls.Clear();
				SimulationManager.instance.AddAction(effect.Activate);
				SimulationManager.instance.AddAction(effect.Activate);
				Assert.True(TestSetup.RunUntil(() => TestChirperBase.calls.Count > 0, 5f));
				GameLevel.Run(10);
				List<IChirperMessage> shown = ModTests.Field<List<IChirperMessage>>(panel, "m_messages");
				Assert.Equal("Nice park!", ((MessageBase)shown.Single()).text);
				Assert.True(panel.component.isVisible);
				TestChirperBase.chirper.DeleteMessage(shown[0]);
				Assert.True(TestSetup.RunUntil(() => TestChirperBase.calls.Count > 1, 5f));
				Assert.Equal(new[] { "new 0 Nice park!", "updated" }, TestChirperBase.calls);
				GameLevel.ToMainMenu();
				Assert.Equal("released", TestChirperBase.calls.Last());
			}));
		}
		finally
		{
			GameLevel.ToMainMenu();
			mod.isEnabled = false;
			Directory.Delete(folder, true);
			PluginManager.instance.LoadPlugins();
		}
	}

	// A park area's hint, from the park's guide update as the district simulation runs it: attempts count while
	// hints are off, it shows once its delay is met and hints are on, and after the player closes it, it is done.
	[Fact]
	public void ParkAreaHintShowsAfterItsDelayOnlyWhenHintsAreOn()
	{
		EnsureStarted();
		LoadingManager loading = LoadingManager.instance;
		bool loaded = loading.m_simulationDataLoaded;
		GuideManager guides = GuideManager.instance;
		DistrictManager districts = DistrictManager.instance;
		GenericGuide guide = new GenericGuide();
		GenericGuide parkAreaCreated = districts.m_parkAreaCreated;
		GameObject go = new GameObject("GuideController");
		GuideController controller = go.AddComponent<GuideController>();
		controller.m_parkAreaCreated = new GuideInfo { m_name = "ParkAreaCreated", m_delayType = GuideInfo.Delay.OccurrenceCount, m_displayDelay = 2, m_maxDisplayCount = 1 };
		SavedBool hints = new SavedBool(Settings.tutorialMessages, Settings.gameSettingsFile, DefaultSettings.tutorialMessages);
		DistrictPark park = new DistrictPark { m_parkType = DistrictPark.ParkType.Zoo };
		try
		{
			// No hint of a game played before is left active.
			guides.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
			loading.m_simulationDataLoaded = true;
			districts.m_parkAreaCreated = guide;
			hints.value = false;
			for (int i = 0; i < 3; i++)
			{
				park.UpdateGuide(guides.m_properties);
			}
			Assert.Null(guides.m_activeGuide);
			hints.value = true;
			park.UpdateGuide(guides.m_properties);
			Assert.Same(guide, guides.m_activeGuide);
			Assert.Equal("ParkAreaCreated", guides.m_activeInfo.GetName());
			guide.Deactivate();
			Assert.Null(guides.m_activeGuide);
			for (int i = 0; i < 4; i++)
			{
				park.UpdateGuide(guides.m_properties);
			}
			Assert.Null(guides.m_activeGuide);
		}
		finally
		{
			hints.Delete();
			loading.m_simulationDataLoaded = loaded;
			districts.m_parkAreaCreated = parkAreaCreated;
			UnityEngine.Object.DestroyImmediate(go);
			guides.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
		}
	}

	// A park placed with the building tool in a new game (whose guide controller gives the hints their texts) and
	// stepped logs no error: the hints the park raises are the building manager's, made with the game.
	[Fact]
	public void ParkPlacedInANewGameLogsNoError()
	{
		List<string> errors = null;
		try
		{
			errors = TestSetup.ErrorsDuring(delegate
			{
				GameLevel.NewGame("Parkville");
				// A road along the lot's front; the new city's empty purse pays for neither.
				NetInfo road = CityObjectTests.MakeRoad(false);
				road.GetComponent<RoadAI>().m_constructionCost = 0;
				CityObjectTests.LayRoad(road, CityObjectTests.Ground(260f, -182f), CityObjectTests.Ground(340f, -182f));
				BuildingTool tool = CityObjectTests.UseTool<BuildingTool>();
				tool.m_prefab = CityObjectTests.MakeBuilding<ParkBuildingAI>(ItemClass.Service.Beautification, 2, 2, b => b.GetComponent<ParkBuildingAI>().m_constructionCost = 0);
				ushort placed = 0;
				tool.m_placementCompleted = b => placed = b;
				Assert.Equal(ToolBase.ToolErrors.None, AssetTests.Click(tool, 300f, -200f));
				Assert.NotEqual(0, placed);
				CityObjectTests.Step(placed);
			});
		}
		finally
		{
			CityObjectTests.UseTool<DefaultTool>();
			CityFixture.Sim(CityObjectTests.ReleaseAll);
			CityObjectTests.DestroyMade();
			GameLevel.ToMainMenu();
		}
		Assert.Empty(errors);
	}

	// A park placed with no road in reach, outside any park area, cannot connect; the park area's error is not told.
	[Fact]
	public void ParkWithNoRoadOutsideAParkCannotConnect()
	{
		try
		{
			GameLevel.NewGame("Parkville");
			BuildingTool tool = CityObjectTests.UseTool<BuildingTool>();
			tool.m_prefab = CityObjectTests.MakeBuilding<ParkBuildingAI>(ItemClass.Service.Beautification, 2, 2, b => b.GetComponent<ParkBuildingAI>().m_constructionCost = 0);
			ToolBase.ToolErrors errors = AssetTests.Click(tool, 300f, -200f);
			Assert.Equal(ToolBase.ToolErrors.CannotConnect, errors & (ToolBase.ToolErrors.CannotConnect | ToolBase.ToolErrors.ParkInaccessible | ToolBase.ToolErrors.CampusInaccessible));
		}
		finally
		{
			CityObjectTests.UseTool<DefaultTool>();
			CityFixture.Sim(CityObjectTests.ReleaseAll);
			CityObjectTests.DestroyMade();
			GameLevel.ToMainMenu();
		}
	}

	// A hint the game activates (the economy's check, with the game scene's guide controller) shows in the tutorial
	// panel at its tag with its text, and goes when the player closes it (not straight back) or when the economy panel
	// switches it off; with hints off none shows.
	[Fact]
	public void GuideShowsInTheTutorialPanel()
	{
		EnsureStarted();
		SavedBool hints = new SavedBool(Settings.tutorialMessages, Settings.gameSettingsFile, DefaultSettings.tutorialMessages);
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				hints.value = false;
				GameLevel.NewGame("Guideville");
				TutorialPanel panel = ModTests.BuildPanel<TutorialPanel>(delegate (UIPanel p)
				{
					BindPropertyByKey binding = p.gameObject.AddComponent<BindPropertyByKey>();
					binding.m_Bindings.Add(new BindPropertyByKey.BindingInfo { key = "text", component = p.Find<UILabel>("Label"), memberName = "text" });
				}, "HighLight:UISlicedSprite", "BackgroundSprite:UISlicedSprite", "Label:UILabel");
				panel.component.Hide();
				UIComponent button = AddChild(UIView.GetAView().gameObject, typeof(UIButton), "EconomyButton");
				button.gameObject.AddComponent<TutorialUITag>().tutorialTag = "EconomyNotUsed";
				// Only the economy's hint, so that no other hint of the scene comes first.
				foreach (FieldInfo field in typeof(GuideController).GetFields())
				{
					if (field.Name != "m_economyNotUsed")
					{
						field.SetValue(GuideManager.instance.m_properties, null);
					}
				}
				GameLevel.Run(600);
				Assert.False(panel.isVisible);
				hints.value = true;
				SimulationManager.instance.SelectedSimulationSpeed = 3;
				Assert.True(TestSetup.RunUntil(() => panel.isVisible, 30f));
				Assert.Equal("TUTORIAL_TEXT[EconomyNotUsed]", panel.Find<UILabel>("Label").text);
				Assert.Equal(button.transform.position, panel.transform.position);
				panel.OnClose();
				Assert.True(TestSetup.RunUntil(() => !panel.isVisible && GuideManager.instance.m_activeGuide == null, 10f));
				GameLevel.Run(300);
				Assert.False(panel.isVisible);
				SimulationManager.instance.SelectedSimulationSpeed = 3;
				Assert.True(TestSetup.RunUntil(() => panel.isVisible, 30f));
				SimulationManager.instance.AddAction(EconomyManager.instance.m_economyNotUsedGuide.Disable);
				Assert.True(TestSetup.RunUntil(() => !panel.isVisible, 10f));
			}));
		}
		finally
		{
			hints.Delete();
			GameLevel.ToMainMenu();
		}
	}

	private static T MakePrefab<T>(string name) where T : PrefabInfo
	{
		T info = new GameObject(name).AddComponent<T>();
		UnityEngine.Object.DontDestroyOnLoad(info.gameObject);
		PrefabCollection<T>.InitializePrefabs("Test", info);
		return info;
	}

	// With two stations loaded, each with a track, a new game starts on one and the radio panel names its track;
	// choosing the other station from the panel's list plays the other's track. The content changes reach the
	// panel on the main thread.
	[Fact]
	public void RadioPlaysTheStationsContent()
	{
		EnsureStarted();
		GameLevel.ToMainMenu();
		SavedBool warned = new SavedBool(Settings.hasSeenStreamingWarningGoldFM, Settings.gameSettingsFile, false);
		warned.value = true;
		RadioChannelInfo[] stations = { MakePrefab<RadioChannelInfo>("Station A"), MakePrefab<RadioChannelInfo>("Station B") };
		RadioContentInfo[] tracks = { MakePrefab<RadioContentInfo>("Track A"), MakePrefab<RadioContentInfo>("Track B") };
		for (int i = 0; i < 2; i++)
		{
			stations[i].m_Thumbnail = stations[i].name;
			tracks[i].m_radioChannels = new[] { stations[i] };
			tracks[i].m_clip = AudioClip.Create(tracks[i].name, 44100 * 600, 2, 44100, false);
		}
		RadioPanel panel = null;
		// The game's UI, with the radio panel, comes in with the level's scenes.
		LoadingManager.SimulationDataReadyHandler ui = delegate
		{
			AddChild(new GameObject("Templates", typeof(UITemplateManager)), typeof(UIButton), "RadioStationButtonTemplate");
			panel = BuildPanel<RadioPanel>("RadioButton", "RadioPlayingPanel:UIPanel", "TextScroller:UIScrollablePanel", "RadioText:UILabel", "RadioDropDownButton", "StationsList:UIPanel", "MuteButton:UIMultiStateButton");
		};
		LoadingManager.instance.m_simulationDataReady += ui;
		System.Threading.Thread main = System.Threading.Thread.CurrentThread;
		bool offMain = false;
		Action changed = delegate { offMain |= System.Threading.Thread.CurrentThread != main; };
		AudioManager.instance.m_radioContentChanged += changed;
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				GameLevel.Load(null, GameLevel.NewGameMetaData("Radioville"));
				panel.ShowRadio();
				UILabel text = panel.Find<UILabel>("RadioText");
				Assert.True(TestSetup.RunUntil(() => text.text == tracks[0].GetLocalizedTitle(), 5f));
				Assert.Same(stations[0], AudioManager.instance.GetActiveRadioChannelInfo());
				panel.Find<UIButton>("RadioDropDownButton").SimulateClick();
				((UIButton)panel.Find("StationsList").components[0]).SimulateClick();
				Assert.True(TestSetup.RunUntil(() => text.text == tracks[1].GetLocalizedTitle(), 5f));
				Assert.Same(stations[1], AudioManager.instance.GetActiveRadioChannelInfo());
			}));
			Assert.False(offMain);
		}
		finally
		{
			AudioManager.instance.m_radioContentChanged -= changed;
			LoadingManager.instance.m_simulationDataReady -= ui;
			warned.Delete();
			GameLevel.ToMainMenu();
			foreach (PrefabInfo info in new PrefabInfo[] { stations[0], stations[1], tracks[0], tracks[1] })
			{
				UnityEngine.Object.DestroyImmediate(info.gameObject);
			}
		}
	}

	// Offline the menu's news feed gets no reply: the entry shows the error text and stays disabled, and browsing
	// or clicking does nothing (no feed entry is reported), also after a language change refreshes it.
	[Fact]
	public void NewsFeedShowsTheErrorOffline()
	{
		EnsureStarted();
		NewsFeedPanel panel = BuildPanel<NewsFeedPanel>("Entry", "Prev", "Next", "Image:UIUriSprite");
		try
		{
			UIButton entry = panel.Find<UIButton>("Entry");
			for (int i = 0; i < 2; i++)
			{
				Assert.Equal("NEWSFEED_ERROR", entry.localeID);
				Assert.False(entry.isEnabled);
				using (ServiceLog log = new ServiceLog())
				{
					panel.Find<UIButton>("Next").SimulateClick();
					panel.Find<UIButton>("Prev").SimulateClick();
					entry.isEnabled = true;
					entry.SimulateClick();
					Assert.Empty(log.lines);
				}
				entry.isEnabled = false;
				entry.localeID = "NEWSFEED_REFRESHING";
				ColossalFramework.Globalization.LocaleManager.instance.LoadLocaleByIndex(0);
			}
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(panel.gameObject);
		}
	}

	// The advisor (as the info views and toolbar reach it) shows a tip's title, text and icon by its id, goes
	// after its timeout, falls back to the default tip, and closes on Escape.
	[Fact]
	public void AdvisorShowsATipByIdAndHidesAfterItsTimeout()
	{
		QualitySettings.vSyncCount = 0;
		UIComponent bar = UIView.GetAView().AddUIComponent(typeof(UIPanel));
		bar.name = "TSBar";
		bar.AddUIComponent<UIPanel>().name = "TSContainer";
		bar.AddUIComponent<UIMultiStateButton>().name = "AdvisorButton";
		TutorialAdvisorPanel panel = BuildPanel<TutorialAdvisorPanel>("Title:UILabel", "Icon:UISprite", "Text:UILabel", "Sprite:UISprite");
		try
		{
			panel.m_LocationHelperOthers = panel.m_LocationHelper169 = bar.transform;
			EngineHost.RunFrame();
			TutorialAdvisorPanel advisor = ToolsModifierControl.advisorPanel;
			Assert.Same(panel, advisor);
			Assert.False(advisor.isVisible);
			advisor.Show("InfoViewElectricity", "InfoIconElectricity", "InfoViewElectricityAdvisor", 0.5f, false, false);
			Assert.True(advisor.isOpen);
			Assert.Equal("TUTORIAL_ADVISER_TITLE[InfoViewElectricity]", panel.Find<UILabel>("Title").text);
			Assert.Equal("TUTORIAL_ADVISER[InfoViewElectricity]", panel.Find<UILabel>("Text").text);
			Assert.Equal("InfoIconElectricity", panel.Find<UISprite>("Icon").spriteName);
			Assert.True(TestSetup.RunUntil(() => !advisor.isVisible, 3f));
			advisor.Refresh(null);
			Assert.Equal("TUTORIAL_ADVISER[Default]", panel.Find<UILabel>("Text").text);
			advisor.Show("Default", "ToolbarIconZoomOutGlobe", string.Empty, 0f);
			Invoke(advisor, "OnKeyDown", advisor.component, new UIKeyEventParameter(advisor.component, KeyCode.Escape, EventModifiers.None));
			Assert.False(advisor.isOpen);
			Assert.True(TestSetup.RunUntil(() => !advisor.isVisible, 3f));
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(panel.gameObject);
			UnityEngine.Object.DestroyImmediate(bar.gameObject);
		}
	}

	// The main menu's credits, as its Credits item starts them: the menu fades out, the credits scroll up from below
	// the screen line by line, and once the last line has left the top they close by themselves and the menu is back.
	[Fact]
	public void CreditsScrollToTheirEndAndCloseByThemselves()
	{
		QualitySettings.vSyncCount = 0;
		GameObject templates = new GameObject("Menu Templates");
		templates.AddComponent<UITemplateManager>();
		ModTests.AddChild(templates, typeof(UIButton), "MainMenuButtonTemplate").gameObject.SetActive(false);
		GameObject account = new GameObject("ParadoxAccountPanel");
		account.SetActive(false);
		account.AddComponent<UIPanel>();
		UIScrollablePanel credits = (UIScrollablePanel)UIView.GetAView().AddUIComponent(typeof(UIScrollablePanel));
		credits.size = new Vector2(400f, 300f);
		CreditsScroller scroller = credits.gameObject.AddComponent<CreditsScroller>();
		scroller.m_ScrollSpeed = 1000f;
		scroller.m_DefaultTag = new CreditsScroller.TagInfo { m_Font = credits.gameObject.AddComponent<UIDynamicFont>(), m_FontSize = 16 };
		scroller.m_Tags = new[] { new CreditsScroller.TagInfo { tagName = "screenspace", m_TagType = CreditsScroller.TagType.Space, m_FixedHeight = true, m_Height = 0 } };
		MainMenu menu = ModTests.BuildPanel<MainMenu>(delegate (UIPanel p)
		{
			MainMenu m = p.GetComponent<MainMenu>();
			m.m_MenuItems = new List<string> { "Continue", "Credits" };
			m.m_MenuContainer = ModTests.AddChild(p.gameObject, typeof(UIPanel), "MenuContainer");
			foreach (string child in new[] { "Group", "NewsFeedPanel", "WorkshopAdPanel", "Mods" })
			{
				ModTests.AddChild(m.m_MenuContainer.gameObject, typeof(UIPanel), child);
			}
			m.m_CreditsScroller = credits;
			m.m_ParadoxPanel = account.AddComponent<ParadoxAccountPanel>();
			m.m_BackgroundImage = (UITextureSprite)ModTests.AddChild(p.gameObject, typeof(UITextureSprite), "Background");
			scroller.m_MainMenu = m;
		}, "DLCPanel:UIPanel", "VersionNumber:UILabel");
		menu.component.eventClick += delegate (UIComponent c, UIMouseEventParameter e) { Invoke(menu, "OnClick", c, e); };
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				menu.Find<UIButton>("Credits").SimulateClick();
				Assert.True(TestSetup.RunUntil(() => credits.isVisible, 5f));
				Assert.False(menu.m_MenuContainer.Find("Group").isVisible);
				Assert.True(TestSetup.RunUntil(() => credits.childCount > 0, 5f));
				Assert.True(TestSetup.RunUntil(() => !credits.isVisible, 10f));
				Assert.Equal(0, credits.childCount);
				Assert.True(menu.m_MenuContainer.Find("Group").isVisible);
			}));
		}
		finally
		{
			UnityEngine.Object.Destroy(menu.gameObject);
			UnityEngine.Object.Destroy(credits.gameObject);
			UnityEngine.Object.Destroy(account);
			UnityEngine.Object.Destroy(templates);
		}
	}
}
