using System;
using System.Collections.Generic;
using System.Linq;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

// One new game for the class's tests, as the new-game panel starts it; back to the main menu at the end.
public class NewGameFixture : IDisposable
{
	public NewGameFixture()
	{
		GameLevel.NewGame("Simville");
	}

	public void Dispose()
	{
		GameLevel.ToMainMenu();
	}
}

public class SimulationTests : IClassFixture<NewGameFixture>
{
	private readonly SimulationManager m_sim = SimulationManager.instance;

	// The time panel's play and speed buttons hand their states to the bindings: choosing a speed also unpauses,
	// frames advance, each frame adds its time to the city's date and the clock moves on, and every registered
	// manager is stepped; paused, the frames stand still.
	// A new city played at full speed: the engine's frames render the level while the simulation thread steps every
	// manager, and nothing is logged as an error or an exception; the clock starts at the city's date.
	[Fact]
	public void NewCityPlaysWithNoErrorLogged()
	{
		Assert.InRange((m_sim.m_currentGameTime - m_sim.m_metaData.m_currentDateTime).Duration(), TimeSpan.Zero, TimeSpan.FromDays(1));
		Assert.Empty(TestSetup.ErrorsDuring(delegate
		{
			uint frame = m_sim.m_currentFrameIndex;
			GameLevel.Run(300);
			Assert.True(m_sim.m_currentFrameIndex >= frame + 300);
		}));
	}

	// The tree and prop tools plant where clicked in the city, with the placement effect the scene's properties give.
	[Fact]
	public void TreeAndPropPlacedInTheCityLogNoError()
	{
		TreeInfo tree = CityObjectTests.Make<TreeInfo>(delegate (TreeInfo t)
		{
			t.m_class = CityObjectTests.Class(ItemClass.Service.Beautification);
			t.m_generatedInfo = ScriptableObject.CreateInstance<TreeInfoGen>();
			t.m_generatedInfo.m_size = new Vector3(4f, 10f, 4f);
			BuildingTests.WithMesh(t.gameObject);
		});
		PropInfo prop = CityObjectTests.Make<PropInfo>(delegate (PropInfo p)
		{
			p.m_class = CityObjectTests.Class(ItemClass.Service.Beautification);
			p.m_generatedInfo = ScriptableObject.CreateInstance<PropInfoGen>();
			p.m_generatedInfo.m_size = new Vector3(1f, 2f, 1f);
			BuildingTests.WithMesh(p.gameObject);
		});
		int trees = TreeManager.instance.m_treeCount;
		int props = PropManager.instance.m_propCount;
		Reward(1000000);
		// The camera stays where the clicks put it.
		CameraController camera = Camera.main.GetComponent<CameraController>();
		camera.enabled = false;
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				PropTool propTool = CityObjectTests.UseTool<PropTool>();
				propTool.m_prefab = prop;
				propTool.m_mode = PropTool.Mode.Single;
				Assert.Equal(ToolBase.ToolErrors.None, CityObjectTests.Click(propTool, 100f, 160f));
				TreeTool treeTool = CityObjectTests.UseTool<TreeTool>();
				treeTool.m_prefab = tree;
				treeTool.m_mode = TreeTool.Mode.Single;
				Assert.Equal(ToolBase.ToolErrors.None, CityObjectTests.Click(treeTool, 100f, 100f));
			}));
			Assert.Equal(trees + 1, TreeManager.instance.m_treeCount);
			Assert.Equal(props + 1, PropManager.instance.m_propCount);
		}
		finally
		{
			DistrictTests.Restore();
			CityFixture.Sim(CityObjectTests.ReleaseAll);
			CityObjectTests.Destroy(tree);
			CityObjectTests.Destroy(prop);
			camera.enabled = true;
		}
	}

	// The tile beside the start tile has the scene's base price. Return on the tile panel buys what its purchase
	// button would: nothing on the owned start tile, the tile beside it for that price.
	[Fact]
	public void TileHasItsPriceAndBuyingTakesIt()
	{
		GameAreaManager areas = GameAreaManager.instance;
		areas.GetStartTile(out int x, out int z);
		int tile = areas.GetTileIndex(x + 1, z);
		int price = areas.CalculateTilePrice(tile);
		Assert.True(price >= 500000);
		Reward(price);
		long cash = EconomyManager.instance.InternalCashAmount;
		// The tile panel as its prefab lays it out, each resource and connection with its markers.
		GameAreaInfoPanel panel = ServiceTests.BuildPanel<GameAreaInfoPanel>("Title:UILabel", "BuildableArea:UILabel", "Price:UILabel", "PurchasePanel:UIPanel", "ResourceBarOil:UIProgressBar", "ResourceBarOre:UIProgressBar", "ResourceBarForestry:UIProgressBar", "ResourceBarFarming:UIProgressBar");
		foreach (string name in new[] { "ResourceOil", "ResourceOre", "ResourceForestry", "ResourceFarming", "Water", "Highway", "Train", "Ship", "Plane" })
		{
			UISprite box = panel.component.AddUIComponent<UISprite>();
			box.name = name;
			box.AddUIComponent<UISprite>().name = "NoNoNo";
			box.AddUIComponent<UISprite>().name = "Incoming";
			box.AddUIComponent<UISprite>().name = "Outgoing";
		}
		try
		{
			Assert.True(areas.CanUnlock(x + 1, z));
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				EngineHost.RunFrame();
				PressReturn(panel, areas.m_startTile);
				CityFixture.Sim(delegate { });
				Assert.Equal(cash, EconomyManager.instance.InternalCashAmount);
				PressReturn(panel, tile);
				Assert.True(TestSetup.RunUntil(() => !panel.component.isVisible, 10f));
			}));
			Assert.True(areas.IsUnlocked(x + 1, z));
			Assert.Equal(cash - price, EconomyManager.instance.InternalCashAmount);
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(panel.gameObject);
			CityFixture.Sim(() => areas.SetStartTile(areas.GetTileIndex(x, z)));
		}
	}

	// The tile panel shown for the tile, as the tool's click shows it, then Return pressed on it.
	private static void PressReturn(GameAreaInfoPanel panel, int tile)
	{
		GameAreaInfoPanel.Show(tile);
		ServiceTests.Invoke(panel, "OnKeyDown", panel.component, new UIKeyEventParameter(panel.component, KeyCode.Return, EventModifiers.None));
	}

	// A park painted in the city and stepped: its milestones, factors and upkeep come from the scene's park properties.
	[Fact]
	public void ParkPaintedAndSteppedLogsNothing()
	{
		CameraController camera = Camera.main.GetComponent<CameraController>();
		camera.enabled = false;
		DistrictTool tool = DistrictTests.UseTool<DistrictTool>();
		tool.m_layer = DistrictTool.Layer.Parks;
		tool.m_mode = DistrictTool.Mode.Paint;
		tool.m_parkType = DistrictPark.ParkType.Generic;
		Vector3 p = new Vector3(-200f, 0f, 100f);
		byte park = 0;
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				DistrictTests.PointAt(p);
				DistrictTests.Step(tool);
				DistrictTests.Stroke(tool, 0);
				park = DistrictManager.instance.GetPark(p);
				GameLevel.Run(256);
			}));
			Assert.NotEqual(0, park);
			Assert.Equal(DistrictPark.ParkLevel.Level1, DistrictManager.instance.m_parks.m_buffer[park].m_parkLevel);
		}
		finally
		{
			tool.m_mode = DistrictTool.Mode.Erase;
			DistrictTests.Stroke(tool, 0);
			camera.enabled = true;
			DistrictTests.Restore();
		}
	}

	// A working service building beside the camera: its loop sound is looked up in the scene's service sounds.
	[Fact]
	public void ServiceBuildingNearTheCameraRunsWithNoErrorLogged()
	{
		BuildingInfo info = CityObjectTests.MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		CameraController camera = Camera.main.GetComponent<CameraController>();
		camera.enabled = false;
		ushort id = CityObjectTests.Create(info, CityObjectTests.Ground(camera.transform.position.x, camera.transform.position.z));
		try
		{
			CityFixture.Sim(() => BuildingManager.instance.m_buildings.m_buffer[id].m_flags |= Building.Flags.Active);
			Assert.Empty(TestSetup.ErrorsDuring(() => TestSetup.RunUntil(() => false, 0.5f)));
		}
		finally
		{
			camera.enabled = true;
			CityObjectTests.Release(id);
			CityObjectTests.Destroy(info);
		}
	}

	// The cinematic camera panel's start of the built-in script: the script takes the camera and fades out; its end
	// gives the camera back.
	[Fact]
	public void CinematicCameraRunsItsScript()
	{
		CinematicCameraController cinematic = Camera.main.GetComponent<CinematicCameraController>();
		Assert.Empty(TestSetup.ErrorsDuring(delegate
		{
			cinematic.enabled = true;
			cinematic.StartScript(cinematic.wrapper.builtinCameraExtension);
			Assert.False(Camera.main.GetComponent<CameraController>().enabled);
			Assert.True(TestSetup.RunUntil(() => Camera.main.GetComponent<FadeEffect>().amount == 1f, 5f));
			cinematic.AbortScript();
			cinematic.enabled = false;
		}));
		Assert.True(Camera.main.GetComponent<CameraController>().enabled);
	}

	// A world info panel's location button: the camera goes to the building it targets.
	[Fact]
	public void CameraReachesTheBuildingAPanelTargets()
	{
		BuildingInfo info = CityObjectTests.MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		Vector3 position = CityObjectTests.Ground(-300f, 250f);
		ushort id = CityObjectTests.Create(info, position);
		CameraController camera = ToolsModifierControl.cameraController;
		try
		{
			camera.SetTarget(new InstanceID { Building = id }, position, true);
			Assert.True(TestSetup.RunUntil(() => Vector3.Distance(camera.m_currentPosition, position) < 20f, 10f), camera.m_currentPosition.ToString());
		}
		finally
		{
			camera.ClearTarget();
			CityObjectTests.Release(id);
			CityObjectTests.Destroy(info);
		}
	}

	// The fire safety info view shows the fire coverage map in the colour the scene's resource properties give.
	[Fact]
	public void ResourceInfoViewShowsWithNoErrorLogged()
	{
		try
		{
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				InfoManager.instance.SetCurrentMode(InfoManager.InfoMode.FireSafety, InfoManager.SubInfoMode.Default);
				DistrictTests.ApplyInfoMode();
			}));
			Assert.NotEqual(ImmaterialResourceManager.Resource.None, ImmaterialResourceManager.instance.ResourceMapVisible);
		}
		finally
		{
			InfoManager.instance.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
			DistrictTests.ApplyInfoMode();
		}
	}

	// A new game without a map starts without money; a reward gives the city what a purchase costs.
	private static void Reward(int amount)
	{
		CityFixture.Sim(() => EconomyManager.instance.AddResource(EconomyManager.Resource.RewardAmount, amount, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None));
	}

	[Fact]
	public void SimulationRunsAtTheSpeedTheButtonsSet()
	{
		Bindings bindings = new GameObject("Bindings").AddComponent<Bindings>();
		try
		{
			bindings.isSimulationPaused = 1;
			bindings.simulationSpeed = 1;
			Assert.Equal(2, m_sim.SelectedSimulationSpeed);
			Assert.Equal(0, bindings.isSimulationPaused);
			bindings.isSimulationPaused = 1;
			uint frame = m_sim.m_currentFrameIndex;
			DateTime date = m_sim.m_metaData.m_currentDateTime;
			DateTime clock = m_sim.m_currentGameTime;
			GameLevel.Run(40, 2);
			uint frames = m_sim.m_currentFrameIndex - frame;
			Assert.InRange(frames, 40u, 200u);
			Assert.Equal(date + TimeSpan.FromTicks(m_sim.m_timePerFrame.Ticks * frames), m_sim.m_metaData.m_currentDateTime);
			Assert.True(m_sim.m_currentGameTime > clock);
			SimulationManager.GetManagers(out ISimulationManager[] managers, out int count);
			Assert.True(count >= 30);
			Assert.All(managers.Take(count), m => Assert.True(m.GetSimulationProfiler().m_lastStepDuration > 0, m.GetName()));
			frame = m_sim.m_currentFrameIndex;
			TestSetup.RunUntil(() => false, 0.3f);
			Assert.Equal(frame, m_sim.m_currentFrameIndex);
		}
		finally
		{
			UnityEngine.Object.Destroy(bindings.gameObject);
			m_sim.SelectedSimulationSpeed = 1;
			m_sim.SimulationPaused = true;
		}
	}

	// Frames a tick for each chosen speed: the game's third speed runs 4, the map editor's faster speeds 3 and 9;
	// a forced pause (a modal panel) stops any speed.
	[Theory]
	[InlineData(ItemClass.Availability.Game, 1, 1)]
	[InlineData(ItemClass.Availability.Game, 2, 2)]
	[InlineData(ItemClass.Availability.Game, 3, 4)]
	[InlineData(ItemClass.Availability.MapEditor, 2, 3)]
	[InlineData(ItemClass.Availability.MapEditor, 3, 9)]
	public void FramesPerTickFollowTheSpeedAndMode(ItemClass.Availability mode, int speed, int frames)
	{
		ToolController controller = ToolManager.instance.m_properties;
		m_sim.ForcedSimulationPaused = true;
		try
		{
			controller.m_mode = mode;
			m_sim.SelectedSimulationSpeed = speed;
			Assert.False(m_sim.SimulationPaused);
			Assert.Equal(0, m_sim.FinalSimulationSpeed);
			m_sim.ForcedSimulationPaused = false;
			Assert.Equal(frames, m_sim.FinalSimulationSpeed);
		}
		finally
		{
			m_sim.SimulationPaused = true;
			m_sim.ForcedSimulationPaused = false;
			controller.m_mode = ItemClass.Availability.Game;
			m_sim.SelectedSimulationSpeed = 1;
			m_sim.SimulationPaused = true;
		}
	}

	// The hour of the day follows the frames; with day and night turned off in the options, a game's clock stays
	// at noon.
	[Theory]
	[InlineData(true)]
	[InlineData(false)]
	public void HourFollowsTheFramesUnlessDayNightIsOff(bool dayNight)
	{
		bool old = m_sim.m_enableDayNight;
		m_sim.m_enableDayNight = dayNight;
		try
		{
			GameLevel.Run(100);
			float hour = dayNight ? ((m_sim.m_currentFrameIndex + m_sim.m_dayTimeOffsetFrames) & (SimulationManager.DAYTIME_FRAMES - 1)) * SimulationManager.DAYTIME_FRAME_TO_HOUR : 12f;
			Assert.Equal(hour, m_sim.m_metaData.m_currentDayHour);
			Assert.Equal(hour < SimulationManager.SUNRISE_HOUR || hour > SimulationManager.SUNSET_HOUR, m_sim.m_isNightTime);
		}
		finally
		{
			m_sim.m_enableDayNight = old;
		}
	}

	// The error log kept for the player: a repeat of the last error only counts, the first 16 errors are kept for
	// good and the later ones go round in the other 16 places.
	[Fact]
	public void ErrorsAreKeptFirstAndLatest()
	{
		ErrorManager errors = ErrorManager.instance;
		string tag = Guid.NewGuid().ToString("N");
		for (int i = 0; i < 2; i++)
		{
			Debug.LogError("repeated " + tag);
		}
		Assert.Equal("repeated " + tag, errors.m_errorMessages[errors.m_errorIndex]);
		Assert.Equal(1, errors.m_repeatCounts[errors.m_errorIndex]);
		List<string> logged = new List<string>();
		for (int i = 0; i < 40; i++)
		{
			logged.Add("error " + i + " " + tag);
			Debug.LogError(logged[i]);
		}
		string[] first = errors.m_errorMessages.Take(16).ToArray();
		for (int i = 40; i < 60; i++)
		{
			logged.Add("error " + i + " " + tag);
			Debug.LogError(logged[i]);
		}
		Assert.Equal(first, errors.m_errorMessages.Take(16));
		Assert.Equal(logged[59], errors.m_errorMessages[errors.m_errorIndex]);
		Assert.Equal(logged.Skip(44).OrderBy(s => s), errors.m_errorMessages.Skip(16).OrderBy(s => s));
	}
}
