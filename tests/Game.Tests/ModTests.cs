using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Globalization;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using UnityEngine;
using Xunit;

// The mod's entry and extensions: the emitted mod assembly derives one concrete type from each, so the
// plugin manager finds them in the mod, not in the test assembly.
public abstract class TestModBase : IUserMod
{
	public string Name => "Test Mod";

	public string Description => "Made by a test";
}

public abstract class TestThreadingBase : IThreadingExtension
{
	public static int updates;

	public static int ticks;

	public void OnCreated(IThreading threading) { }

	public void OnReleased() { }

	public void OnUpdate(float realTimeDelta, float simulationTimeDelta) { updates++; }

	public void OnBeforeSimulationTick() { ticks++; }

	public void OnBeforeSimulationFrame() { }

	public void OnAfterSimulationFrame() { }

	public void OnAfterSimulationTick() { }
}

// Keeps the simulation frame it was saved at in the save, under the mod's own id.
public abstract class TestDataBase : ISerializableDataExtension
{
	public static byte[] loaded;

	private ISerializableData m_data;

	public void OnCreated(ISerializableData serializedData) { m_data = serializedData; }

	public void OnReleased() { }

	public void OnLoadData() { loaded = m_data.LoadData("TestMod"); }

	public void OnSaveData() { m_data.SaveData("TestMod", BitConverter.GetBytes(m_data.managers.threading.simulationFrame)); }
}

public class ModTests
{
	private static string s_modAssembly;

	// A mod assembly built once a run: a public type deriving from each base above.
	private static string ModAssembly()
	{
		if (s_modAssembly == null)
		{
			string name = "TestMod" + Guid.NewGuid().ToString("N");
			PersistedAssemblyBuilder ab = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
			ModuleBuilder mb = ab.DefineDynamicModule(name);
			foreach (Type baseType in new[] { typeof(TestModBase), typeof(TestThreadingBase), typeof(TestDataBase) })
			{
				TypeBuilder tb = mb.DefineType(name + "." + baseType.Name.Replace("Base", ""), TypeAttributes.Public | TypeAttributes.Class, baseType);
				tb.DefineDefaultConstructor(MethodAttributes.Public);
				tb.CreateType();
			}
			string path = Path.Combine(TestSetup.dataPath, name + ".dll");
			ab.Save(path);
			s_modAssembly = path;
		}
		return s_modAssembly;
	}

	// The settings files as Starter adds them, for tests that run without it; the main thread's dispatcher is
	// bound here, as the game's first frames do, not by whatever worker first asks for it.
	internal static void EnsureSettings()
	{
		RuntimeHelpers.RunClassConstructor(typeof(Starter).TypeHandle);
		ColossalFramework.Threading.ThreadHelper.BindMainThread();
		foreach (string file in new[] { Settings.gameSettingsFile, Settings.userGameState })
		{
			if (GameSettings.FindSettingsFileByName(file) == null)
			{
				GameSettings.AddSettingsFile(new SettingsFile { fileName = file });
			}
		}
	}

	private static void Reload(string file)
	{
		GameSettings.AddSettingsFile(new SettingsFile { fileName = file });
	}

	private static string InstallMod()
	{
		PluginManager.userModType = typeof(IUserMod);
		string folder = Path.Combine(ColossalFramework.IO.DataLocation.modsPath, "TestMod");
		Directory.CreateDirectory(folder);
		File.Copy(ModAssembly(), Path.Combine(folder, "TestMod.dll"), true);
		PluginManager.instance.LoadPlugins();
		return folder;
	}

	private static void RemoveMod(string folder)
	{
		Directory.Delete(folder, true);
		PluginManager.instance.LoadPlugins();
	}

	// A mod folder in the data root's mods folder: PluginManager loads it and finds its IUserMod, the content
	// manager's entry names it, the player's choice to enable it is kept in the settings file, and
	// ValidatePlugins leaves a mod that isn't deprecated on.
	[Fact]
	public void ModIsLoadedNamedAndEnabled()
	{
		EnsureSettings();
		string folder = InstallMod();
		SavedBool agreed = new SavedBool(Settings.agreedModsDisclaimer, Settings.gameSettingsFile, false);
		try
		{
			PluginManager.PluginInfo info = PluginManager.instance.GetPluginsInfo().Single(p => p.name == "TestMod");
			Assert.False(info.isBuiltin);
			Assert.False(info.isEnabled);
			EntryData entry = new EntryData(info);
			Assert.Equal("Test Mod - Made by a test", entry.entryName);
			agreed.value = true;
			entry.SetActive(true);
			Reload(Settings.userGameState);
			PluginManager.instance.LoadPlugins();
			PluginHelper.ValidatePlugins();
			info = PluginManager.instance.GetPluginsInfo().Single(p => p.name == "TestMod");
			Assert.True(info.isEnabled);
			Assert.Single(PluginManager.instance.GetImplementations<IUserMod>());
		}
		finally
		{
			agreed.Delete();
			new SavedBool("User/TestMod.enabled", Settings.userGameState).Delete();
			RemoveMod(folder);
		}
	}

	// An enabled mod in a game: the threading wrapper ticks its extension with the simulation, and the
	// serializable-data wrapper has its data saved with the game and hands it back when that save is loaded.
	[Fact]
	public void ModDataIsSavedWithTheGame()
	{
		GameLevel.ToMainMenu();
		string folder = InstallMod();
		PluginManager.instance.GetPluginsInfo().Single(p => p.name == "TestMod").isEnabled = true;
		string file = Path.Combine(TestSetup.dataPath, "modded.ccs");
		try
		{
			GameLevel.Load(null, GameLevel.NewGameMetaData("Modville"));
			Assert.Null(TestDataBase.loaded);
			TestThreadingBase.ticks = 0;
			GameLevel.Run(100);
			Assert.True(TestThreadingBase.ticks > 0 && TestThreadingBase.updates > 0);
			uint frame = SimulationManager.instance.m_currentFrameIndex;
			LoadingManager.instance.SaveLevel(file);
			Assert.True(TestSetup.RunUntil(() => File.Exists(file) && !LoadingManager.instance.m_currentlyLoading, 10f));
			GameLevel.Run(100);
			GameLevel.Load(new ColossalFramework.Packaging.Package.Asset(string.Empty, file, ColossalFramework.Packaging.Package.AssetType.Data, false), new SimulationMetaData { m_updateMode = SimulationManager.UpdateMode.LoadGame });
			Assert.Equal(BitConverter.GetBytes(frame), TestDataBase.loaded);
			Assert.Contains("TestMod", SimulationManager.instance.m_SerializableDataWrapper.EnumerateData());
		}
		finally
		{
			GameLevel.ToMainMenu();
			new SavedBool("User/TestMod.enabled", Settings.userGameState).Delete();
			RemoveMod(folder);
			File.Delete(file);
		}
	}

	// A panel as its prefab lays it out: its serialized UI fields filled with children of their names, and the
	// named children ("Name:Type") its Awake finds.
	internal static T BuildPanel<T>(params string[] children) where T : MonoBehaviour
	{
		return BuildPanel<T>(null, children);
	}

	internal static T BuildPanel<T>(Action<UIPanel> prepare, params string[] children) where T : MonoBehaviour
	{
		GameObject go = new GameObject(typeof(T).Name);
		go.SetActive(false);
		go.transform.SetParent(UIView.GetAView().transform, false);
		go.AddComponent<UIPanel>();
		T control = go.AddComponent<T>();
		foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
		{
			if (typeof(UIComponent).IsAssignableFrom(field.FieldType) && field.IsDefined(typeof(SerializeField)))
			{
				field.SetValue(control, AddChild(go, field.FieldType, field.Name.Substring(2)));
			}
		}
		foreach (string child in children)
		{
			string[] parts = child.Split(':');
			AddChild(go, typeof(UIPanel).Assembly.GetType("ColossalFramework.UI." + parts[1]), parts[0]);
		}
		prepare?.Invoke(go.GetComponent<UIPanel>());
		go.SetActive(true);
		return control;
	}

	internal static UIComponent AddChild(GameObject parent, Type type, string name)
	{
		GameObject child = new GameObject(name);
		child.transform.SetParent(parent.transform, false);
		return (UIComponent)child.AddComponent(type);
	}

	private static readonly string[] kGameplayChildren = { "Languages:UIDropDown", "AutoSaveInterval:UITextField", "EditorAutoSaveInterval:UITextField", "UnitsSettings:UIPanel", "Temperatures:UIDropDown", "RandomDisastersProbability:UIPanel", "RandomDisastersEnabled:UIPanel", "HideParkLevelUpNotifications:UIPanel" };

	internal static T Field<T>(object target, string name)
	{
		return (T)target.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(target);
	}

	// The options' controls write their Saved* values, which the game's readers find in the settings file after
	// it is read again.
	[Fact]
	public void OptionsAreKeptInTheSettingsFile()
	{
		EnsureSettings();
		SavedBool edgeScrolling = new SavedBool(Settings.edgeScrolling, Settings.gameSettingsFile, DefaultSettings.edgeScrolling);
		SavedFloat mainVolume = new SavedFloat(Settings.mainAudioVolume, Settings.gameSettingsFile, DefaultSettings.mainAudioVolume);
		bool oldEdge = edgeScrolling.value;
		float oldVolume = mainVolume.value;
		OptionsGameplayPanel gameplay = BuildPanel<OptionsGameplayPanel>(kGameplayChildren);
		OptionsAudioPanel audio = BuildPanel<OptionsAudioPanel>("Broadcast:UIPanel", "RadioLegalTitle:UILabel", "RadioLegalMessage:UILabel");
		try
		{
			UICheckBox edgeBox = Field<UICheckBox>(gameplay, "m_EdgeScrollCheckBox");
			Assert.Equal(oldEdge, edgeBox.isChecked);
			edgeBox.isChecked = !oldEdge;
			UISlider slider = Field<UISlider>(audio, "m_MainSlider");
			slider.maxValue = 1f;
			slider.stepSize = 0.05f;
			slider.value = 0.25f;
			Assert.Equal(0.25f, AudioListener.volume);
			Reload(Settings.gameSettingsFile);
			Assert.Equal(!oldEdge, edgeScrolling.value);
			Assert.Equal(0.25f, AudioManager.instance.MasterVolume);
		}
		finally
		{
			edgeScrolling.value = oldEdge;
			mainVolume.value = oldVolume;
			UnityEngine.Object.Destroy(gameplay.gameObject);
			UnityEngine.Object.Destroy(audio.gameObject);
		}
	}

	// The auto-save interval field as the prefab binds it: a number below 1 is saved as 1, text that isn't a
	// number puts the saved value back.
	[Theory]
	[InlineData("12", 12)]
	[InlineData("0", 1)]
	[InlineData("-5", 1)]
	[InlineData("abc", 7)]
	public void AutoSaveIntervalIsCheckedBeforeSaving(string text, int saved)
	{
		EnsureSettings();
		SavedInt interval = new SavedInt(Settings.autoSaveInterval, Settings.gameSettingsFile, DefaultSettings.autoSaveInterval);
		int old = interval.value;
		interval.value = 7;
		OptionsGameplayPanel gameplay = BuildPanel<OptionsGameplayPanel>(kGameplayChildren);
		try
		{
			UITextField field = gameplay.GetComponent<UIPanel>().Find<UITextField>("AutoSaveInterval");
			Assert.Equal("7", field.text);
			gameplay.OnApplyAutoSaveInterval(field, text);
			Assert.Equal(saved, interval.value);
			Assert.Equal(saved.ToString(), field.text);
		}
		finally
		{
			interval.value = old;
			UnityEngine.Object.Destroy(gameplay.gameObject);
		}
	}

	private static OptionsKeymappingPanel BuildKeymapping(out GameObject templates)
	{
		templates = new GameObject("Templates");
		templates.AddComponent<UITemplateManager>();
		GameObject row = new GameObject("KeyBindingTemplate");
		row.transform.SetParent(templates.transform, false);
		row.AddComponent<UIPanel>();
		AddChild(row, typeof(UILabel), "Name");
		AddChild(row, typeof(UIButton), "Binding");
		return BuildPanel<OptionsKeymappingPanel>("KeyMappingContainer:UITabContainer", "DropDown:UIDropDown", "SharedInputContainer:UIScrollablePanel", "GameInputContainer:UIScrollablePanel", "MapEditorInputContainer:UIScrollablePanel", "DecorationInputContainer:UIScrollablePanel", "ThemeEditorInputContainer:UIScrollablePanel", "ScenarioEditorInputContainer:UIScrollablePanel");
	}

	private static UIButton BindingButton(OptionsKeymappingPanel panel, string container, string setting)
	{
		foreach (UIComponent row in panel.GetComponent<UIPanel>().Find(container).components)
		{
			if (row.Find<UILabel>("Name").stringUserData == setting)
			{
				return row.Find<UIButton>("Binding");
			}
		}
		return null;
	}

	// A click on a binding's button, then a key, as the UI hands them on.
	private static void Rebind(UIButton button, KeyCode key, EventModifiers modifiers)
	{
		MouseEventHandler mouseDown = (MouseEventHandler)typeof(UIComponent).GetField("eventMouseDown", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(button);
		mouseDown(button, new UIMouseEventParameter(button, UIMouseButton.Left, 1, default(Ray), Vector2.zero, Vector2.zero, 0f));
		UIInput.ProcessKeyEvent(EventType.KeyDown, key, modifiers);
	}

	// The key mapping lists each rebindable key under its mode; a new key is kept in the settings file where the
	// mode's shortcuts read it. A key another binding of the mode holds is asked about first, and taken from it.
	[Fact]
	public void KeyBindingsAreRebound()
	{
		EnsureSettings();
		SavedInputKey terrainTool = new SavedInputKey(Settings.mapEditorTerrainTool, Settings.inputSettingsFile, DefaultSettings.mapEditorTerrainTool, false);
		SavedInputKey pause = new SavedInputKey(Settings.mapEditorSimulationPause, Settings.inputSettingsFile, DefaultSettings.mapEditorSimulationPause, false);
		OptionsKeymappingPanel panel = BuildKeymapping(out GameObject templates);
		ConfirmPanel confirm = BuildPanel<ConfirmPanel>();
		EngineHost.RunFrame();
		try
		{
			Assert.Null(BindingButton(panel, "GameInputContainer", Settings.mapEditorTerrainTool));
			UIButton button = BindingButton(panel, "MapEditorInputContainer", Settings.mapEditorTerrainTool);
			Rebind(button, KeyCode.K, EventModifiers.Control);
			Reload(Settings.gameSettingsFile);
			Assert.Equal(SavedInputKey.Encode(KeyCode.K, true, false, false), terrainTool.value);
			Assert.Equal(terrainTool.ToLocalizedString("KEYNAME"), button.text);
			Rebind(button, KeyCode.Space, EventModifiers.None);
			Assert.True(confirm.GetComponent<UIPanel>().isVisible);
			Assert.Equal(SavedInputKey.Encode(KeyCode.K, true, false, false), terrainTool.value);
			UIInput.ProcessKeyEvent(EventType.KeyDown, KeyCode.Return, EventModifiers.None);
			Assert.Equal(SavedInputKey.Encode(KeyCode.Space, false, false, false), terrainTool.value);
			Assert.Equal(SavedInputKey.Empty, pause.value);
		}
		finally
		{
			terrainTool.Delete();
			pause.Delete();
			UnityEngine.Object.Destroy(panel.gameObject);
			UnityEngine.Object.Destroy(confirm.gameObject);
			UnityEngine.Object.Destroy(templates);
		}
	}

	// The shipped locale is loaded and named; a text it lacks comes back as its key, and money is formatted as
	// the panels show it, with the culture Starter makes from the locale.
	[Fact]
	public void LocaleFormatsMoneyAndValues()
	{
		LocaleManager manager = LocaleManager.instance;
		Assert.Contains("English", manager.supportedLocales);
		Assert.Equal("English", Locale.Get("LOCALE_NAME"));
		Assert.Equal("MISSING_ID[key]", Locale.Get("MISSING_ID", "key"));
		CultureInfo oldCulture = LocaleManager.cultureInfo;
		Locale oldOverride = Locale.LocaleOverride;
		try
		{
			LocaleManager.cultureInfo = new CultureInfo(Locale.Get("MONEY_LOCALE"));
			LocaleManager.cultureInfo.NumberFormat.CurrencySymbol = Locale.Get("MONEY_CURRENCY");
			LocaleManager.cultureInfo.NumberFormat.CurrencyNegativePattern = 1;
			Assert.Equal("AIINFO_COST", LocaleFormatter.FormatCost(12345, false));
			Locale.SetOverriddenLocalizedStrings("AIINFO_COST", null, new[] { "Cost: {0}" });
			Locale.SetOverriddenLocalizedStrings("AIINFO_UPKEEP", null, new[] { "Upkeep: {0}/week" });
			Assert.Equal("Cost: ₡123", LocaleFormatter.FormatCost(12345, false));
			Assert.Equal("Upkeep: ₡1.60/week", LocaleFormatter.FormatUpkeep(-1000, false));
			Assert.Equal("Upkeep: ₡10/week", LocaleFormatter.FormatUpkeep(6250, false));
		}
		finally
		{
			LocaleManager.cultureInfo = oldCulture;
			Locale.LocaleOverride = oldOverride;
		}
	}

	// Updating a mod on the workshop from its upload panel while offline: the panel stages the mod's folder and
	// sends it; the failure comes back after the call, for the upload the panel holds, and is shown to the player.
	[Fact]
	public void ModUploadThatFailsOfflineIsReported()
	{
		EnsureSettings();
		string folder = InstallMod();
		ExceptionPanel error = BuildPanel<ExceptionPanel>();
		WorkshopModUploadPanel upload = BuildPanel<WorkshopModUploadPanel>(p => p.GetComponent<WorkshopModUploadPanel>().m_DefaultModPreviewTexture = new Texture2D(4, 4), "Share:UIButton", "LegalLink:UIButton", "FolderSelect:UIButton", "IncludeSource:UICheckBox", "Title:UITextField", "Desc:UITextField", "ChangeNote:UITextField", "SnapShot:UITextureSprite", "UpdateBar:UIProgressBar", "UpdateText:UILabel");
		try
		{
			List<string> errors = TestSetup.ErrorsDuring(delegate
			{
				upload.SetAsset(folder, new ColossalFramework.PlatformServices.PublishedFileId(12345uL));
				upload.OnShare(null, null);
				Assert.False(error.component.isVisible);
				Assert.True(TestSetup.RunUntil(() => error.component.isVisible, 5f));
			});
			Assert.NotEmpty(errors);
			Assert.All(errors, e => Assert.Contains("Error submitting workshop item", e));
		}
		finally
		{
			upload.OnClosed();
			UIView.library.Hide("ExceptionPanel");
			UnityEngine.Object.Destroy(upload.gameObject);
			UnityEngine.Object.Destroy(error.gameObject);
			RemoveMod(folder);
		}
	}
}
