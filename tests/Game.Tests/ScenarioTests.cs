using System;
using System.IO;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

public class ScenarioTests
{
	private static readonly string[] kGamePanelChildren = { "InvertTraffic:UICheckBox", "WinConditionsContentPanel:UIPanel", "LosingConditionsContentPanel:UIPanel", "ScenarioDescription:UILabel", "Author:UILabel", "MapList:UIListBox", "TabstripNewScenario:UITabstrip", "Start:UIButton", "MapName:UITextField", "SnapShot:UITextureSprite", "BuildableArea:UILabel", "MapTheme:UILabel", "ResourceBarOil:UIProgressBar", "ResourceBarOre:UIProgressBar", "ResourceBarForestry:UIProgressBar", "ResourceBarFarming:UIProgressBar", "ResourceBarWater:UIProgressBar", "ResourceOil:UIPanel", "ResourceOre:UIPanel", "ResourceForestry:UIPanel", "ResourceFarming:UIPanel", "ResourceWater:UIPanel", "Highway:UISprite", "Train:UISprite", "Ship:UISprite", "Plane:UISprite", "OverridePanel:UIPanel", "OverrideMapTheme:UIDropDown", "SortBy:UIDropDown" };

	// The scenario games panel's sort list, and the marks on its resource and connection icons.
	private static void AddMarks(UIPanel panel)
	{
		UIDropDown sort = panel.transform.Find("SortBy").GetComponent<UIDropDown>();
		sort.items = new[] { Locale.Get("PANEL_SORT_NAME"), Locale.Get("PANEL_SORT_THEME") };
		sort.selectedIndex = 0;
		foreach (string resource in new[] { "ResourceOil", "ResourceOre", "ResourceForestry", "ResourceFarming", "ResourceWater" })
		{
			ModTests.AddChild(panel.transform.Find(resource).gameObject, typeof(UISprite), "NoNoNo");
		}
		foreach (string link in new[] { "Highway", "Train", "Ship", "Plane" })
		{
			foreach (string mark in new[] { "NoNoNo", "Incoming", "Outgoing" })
			{
				ModTests.AddChild(panel.transform.Find(link).gameObject, typeof(UISprite), mark);
			}
		}
	}

	private static GameObject Templates()
	{
		GameObject templates = new GameObject("Scenario Templates");
		templates.AddComponent<UITemplateManager>();
		return templates;
	}

	// A scenario as the editor makes it: the new-scenario panel starts the scenario editor from a map (none chosen),
	// the settings panel sets the start money, one trigger is given a one-week time limit and another waits for it
	// and wins (as the trigger panel's rows add them), and the save panel packs it with its win conditions. The
	// scenario games panel lists it with those conditions and starts a game from it: the start money and the triggers
	// come back, and the scenario is won once a week has passed, not before.
	[Fact]
	public void ScenarioMadeInTheEditorIsSavedAndItsTriggerWinsTheGameStartedFromIt()
	{
		GameLevel.ToMainMenu();
		string package = Path.Combine(DataLocation.scenarioLocation, "Weekwin" + PackageManager.packageExtension);
		EconomyManager economy = Singleton<EconomyManager>.instance;
		UnlockManager unlock = Singleton<UnlockManager>.instance;
		long startMoney = economy.StartMoney;
		TriggerMilestone[] triggers = unlock.m_scenarioTriggers;
		SimulationMetaData metaData = SimulationManager.instance.m_metaData;
		GameObject templates = null;
		MonoBehaviour[] panels = new MonoBehaviour[5];
		try
		{
			LoadMapPanel maps = ModTests.BuildPanel<LoadMapPanel>("SaveList:UIListBox", "MapTheme:UILabel", "MapName:UILabel", "SnapShot:UITextureSprite", "Load:UIButton", "OverridePanel:UIPanel", "OverrideMapTheme:UIDropDown");
			panels[0] = maps;
			NewScenarioPanel newScenario = ModTests.BuildPanel<NewScenarioPanel>(p => p.GetComponent<NewScenarioPanel>().m_loadMapPanel = maps, "Tabstrip:UITabstrip", "Label:UILabel", "InvertTraffic:UICheckBox");
			panels[1] = newScenario;
			newScenario.OnLoadMap();
			Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			Assert.Equal("ScenarioEditor", SceneManager.GetActiveScene().name);
			Assert.Equal(ItemClass.Availability.ScenarioEditor, ToolManager.instance.m_properties.m_mode);
			Assert.Equal(SimulationManager.UpdateMode.NewScenarioFromMap, SimulationManager.instance.m_metaData.m_updateMode);

			// The panels' row templates, in the scene they are used in.
			templates = Templates();
			GameObject mod = ModTests.AddChild(templates, typeof(UIPanel), "BuiltinModTemplate").gameObject;
			ModTests.AddChild(mod, typeof(UICheckBox), "Checkbox");
			ModTests.AddChild(mod, typeof(UILabel), "Label");
			ScenarioSettingsPanel settings = ModTests.BuildPanel<ScenarioSettingsPanel>(delegate(UIPanel p)
			{
				GameObject field = p.transform.Find("NumberFieldMoney").gameObject;
				ModTests.AddChild(field, typeof(UIButton), "UpArrow");
				ModTests.AddChild(field, typeof(UIButton), "DownArrow");
				ModTests.AddChild(field, typeof(UITextField), "TextField");
				ModTests.AddChild(field, typeof(UILabel), "Label");
				field.AddComponent<NumberField>().m_maxValue = 1000000;
			}, "NumberFieldMoney:UIPanel", "BuiltinModsPanel:UIPanel");
			panels[2] = settings;
			NumberField money = settings.Find<UIPanel>("NumberFieldMoney").GetComponent<NumberField>();
			// The panel takes the field's changes from its Start on.
			Assert.True(TestSetup.RunUntil(delegate { money.value = 123456; return economy.StartMoney == 12345600L; }, 5f));

			// The first trigger waits a week; the second waits for the first and wins.
			unlock.AddScenarioTrigger();
			unlock.AddScenarioTrigger();
			TriggerMilestone week = unlock.m_scenarioTriggers[0];
			TriggerMilestone win = unlock.m_scenarioTriggers[1];
			week.AddCondition<TimeMilestone>().m_targetGameWeeks = 1;
			Assert.True(win.AddCondition(week));
			win.AddEffect<WinEffect>();

			SaveScenarioPanel save = ModTests.BuildPanel<SaveScenarioPanel>("SaveName:UITextField", "SaveList:UIListBox", "SnapShot:UITextureSprite", "CurrentSnapShot:UILabel", "Save:UIButton", "Publish:UICheckBox", "ScenarioName:UITextField", "ScenarioDescr:UITextField", "CityName:UITextField", "Previous:UIButton", "Next:UIButton");
			panels[3] = save;
			save.Find<UITextField>("SaveName").text = "Weekwin";
			save.Find<UITextField>("ScenarioName").text = "Win in a week";
			save.Find<UITextField>("CityName").text = "Weekville";
			save.Find<UICheckBox>("Publish").isChecked = true;
			save.OnSave();
			Assert.True(TestSetup.RunUntil(() => SaveScenarioPanel.isSaving, 5f));
			Assert.True(TestSetup.RunUntil(() => !SaveScenarioPanel.isSaving, 20f));
			Assert.True(File.Exists(package));
			GameLevel.ToMainMenu();

			templates = Templates();
			ModTests.AddChild(templates, typeof(UILabel), "WinConditionTemplate");
			ModTests.AddChild(templates, typeof(UILabel), "LosingConditionTemplate");
			NewScenarioGamePanel games = ModTests.BuildPanel<NewScenarioGamePanel>(AddMarks, kGamePanelChildren);
			panels[4] = games;
			UIListBox list = games.Find<UIListBox>("MapList");
			int index = Array.IndexOf(list.items, "Win in a week");
			Assert.NotEqual(-1, index);
			list.selectedIndex = index;
			Assert.Equal("Weekville", games.Find<UITextField>("MapName").text);
			UIComponent wins = games.Find<UIPanel>("WinConditionsContentPanel");
			Assert.Single(wins.components);
			Assert.Contains("MILESTONE_TIME_DESC", ((UILabel)wins.components[0]).text);

			LoadingManager.LevelLoadedHandler pause = delegate { SimulationManager.instance.SimulationPaused = true; };
			LoadingManager.instance.m_levelLoaded += pause;
			try
			{
				games.OnStartNewGame();
				Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			}
			finally
			{
				LoadingManager.instance.m_levelLoaded -= pause;
			}
			SimulationMetaData meta = SimulationManager.instance.m_metaData;
			Assert.Equal(SimulationManager.UpdateMode.NewGameFromScenario, meta.m_updateMode);
			Assert.Equal("Weekville", meta.m_CityName);
			Assert.Equal("Win in a week", meta.m_ScenarioName);
			Assert.Equal(ItemClass.Availability.Game, ToolManager.instance.m_properties.m_mode);
			Assert.Equal(12345600L, economy.LastCashAmount);
			Assert.Equal(2, unlock.m_scenarioTriggers.Length);
			Assert.Same(unlock.m_scenarioTriggers[0], Assert.Single(unlock.m_scenarioTriggers[1].m_conditions));
			Assert.IsType<WinEffect>(Assert.Single(unlock.m_scenarioTriggers[1].m_effects));

			// The unlock manager's steps test the triggers every 256 frames; the terrain's steps keep the water with
			// them, as the level would otherwise wait for its water to catch up before it unloads.
			TerrainManager terrain = Singleton<TerrainManager>.instance;
			TerrainTestKit.Simulate(4096, unlock, terrain);
			Assert.False(meta.m_scenarioWon);
			TerrainTestKit.Simulate(1024, unlock, terrain);
			Assert.True(meta.m_scenarioWon);
		}
		finally
		{
			foreach (MonoBehaviour panel in panels)
			{
				if (panel != null)
				{
					panel.gameObject.SetActive(false);
					UnityEngine.Object.Destroy(panel.gameObject);
				}
			}
			if (templates != null)
			{
				UnityEngine.Object.Destroy(templates);
			}
			GameLevel.ToMainMenu();
			economy.StartMoney = startMoney;
			unlock.m_scenarioTriggers = triggers;
			SimulationManager.instance.m_metaData = metaData;
			File.Delete(package);
			PackageManager.Update(package);
		}
	}

	// A trigger's condition row as the trigger panel adds it: it starts with the list's first kind; picking
	// another kind in its dropdown swaps the trigger's condition for one of that kind.
	[Fact]
	public void ConditionKindIsChangedInItsRow()
	{
		GameObject templates = Templates();
		GameObject row = new GameObject("ConditionItem");
		row.SetActive(false);
		row.transform.SetParent(templates.transform, false);
		row.AddComponent<UIPanel>();
		foreach (string child in new[] { "Dropdown:UIDropDown", "TriggerDropdown:UIDropDown", "BuildingDropdown:UIDropDown", "BuildingAmountLabel:UILabel", "AmountInfo:UIPanel", "TriggerInfo:UIPanel", "BuildingInfo:UIPanel", "ArrowSwitchUp:UIButton", "ArrowSwitchDown:UIButton" })
		{
			string[] parts = child.Split(':');
			GameObject go = ModTests.AddChild(row, typeof(UIPanel).Assembly.GetType("ColossalFramework.UI." + parts[1]), parts[0]).gameObject;
			if (parts[0].EndsWith("Info"))
			{
				ModTests.AddChild(go, typeof(UIButton), "UpArrow");
				ModTests.AddChild(go, typeof(UIButton), "DownArrow");
				ModTests.AddChild(go, typeof(UITextField), "TextField");
				ModTests.AddChild(go, typeof(UILabel), "Label");
			}
		}
		row.AddComponent<ConditionItem>();
		ConditionList list = ModTests.BuildPanel<ConditionList>("ScrollablePanel:UIScrollablePanel", "PanelAddItem:UIPanel");
		TriggerMilestone trigger = ScriptableObject.CreateInstance<TriggerMilestone>();
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				list.currentTrigger = trigger;
				list.OnAddItemClicked();
				Assert.IsType<BuildingCountMilestone>(Assert.Single(trigger.m_conditions));
				UIDropDown kind = list.GetComponentInChildren<ConditionItem>().Find<UIDropDown>("Dropdown");
				kind.selectedIndex = Array.IndexOf(kind.items, Locale.Get("GOALSPANEL_TIMELIMIT"));
				Assert.IsType<TimeMilestone>(Assert.Single(trigger.m_conditions));
			}));
		}
		finally
		{
			UnityEngine.Object.Destroy(list.gameObject);
			UnityEngine.Object.Destroy(templates);
			UnityEngine.Object.Destroy(trigger);
		}
	}
}
