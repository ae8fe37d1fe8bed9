using System;
using System.Reflection;
using ColossalFramework;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

public class DistrictTests : IDisposable
{
	// The default tool is made current again after each test, so no test's tool forces its info view on others.
	public void Dispose()
	{
		Restore();
	}

	internal static void Restore()
	{
		ToolController controller = ToolManager.instance.m_properties;
		if (controller != null)
		{
			controller.CurrentTool = controller.GetComponent<DefaultTool>();
		}
		if (s_camera != null)
		{
			Object.DestroyImmediate(s_camera.gameObject);
			s_camera = null;
		}
	}

	private static Camera s_camera;

	// The managers the start makes on the main thread (the engine's objects are made there only).
	internal static void Managers()
	{
		// The first thread to ask for the dispatcher is taken as the main thread.
		Assert.NotNull(ColossalFramework.Threading.ThreadHelper.dispatcher);
		LoadingManager.Ensure();
		SimulationManager.Ensure();
		ToolManager.Ensure();
		GameAreaManager.Ensure();
		TerrainManager.Ensure();
		InstanceManager.Ensure();
		PathManager.Ensure();
		NetManager.Ensure();
		BuildingManager.Ensure();
		CitizenManager.Ensure();
		TransferManager.Ensure();
		NaturalResourceManager.Ensure();
		ImmaterialResourceManager.Ensure();
		CoverageManager.Ensure();
		ElectricityManager.Ensure();
		WaterManager.Ensure();
		ZoneManager.Ensure();
		PropManager.Ensure();
		TreeManager.Ensure();
		WeatherManager.Ensure();
		VehicleManager.Ensure();
		TransportManager.Ensure();
		EconomyManager.Ensure();
		NotificationManager.Ensure();
		DistrictManager.Ensure();
		EventManager.Ensure();
		DisasterManager.Ensure();
		InfoManager.Ensure();
		RenderManager.Ensure();
		AudioManager.Ensure();
		StatisticsManager.Ensure();
		UnlockManager.Ensure();
		MessageManager.Ensure();
		GuideManager.Ensure();
		EffectManager.Ensure();
		// The guides a level load makes (LoadingManager runs each manager's UpdateData).
		if (DistrictManager.instance.m_districtsNotUsed == null)
		{
			DistrictManager.instance.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
		}
		if (GuideManager.instance.m_renameNotUsed == null)
		{
			GuideManager.instance.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
		}
	}

	// What the loading manager does once a level's metadata is read: each manager makes its mod API relay.
	internal static void LevelReady()
	{
		Managers();
		// A test that made the metadata may take it away again, and leave the relays made with it.
		if (SimulationManager.instance.m_metaData == null)
		{
			SimulationManager.instance.m_metaData = new SimulationMetaData();
		}
		if (NaturalResourceManager.instance.m_ResourceWrapper == null)
		{
			typeof(LoadingManager).GetMethod("MetaDataLoaded", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(LoadingManager.instance, null);
		}
	}

	// Runs the action on the simulation thread, where the game runs tool and panel actions, and waits for it.
	internal static void Sim(Action action)
	{
		QualitySettings.vSyncCount = 0;
		AsyncAction task = SimulationManager.instance.AddAction(action);
		Assert.True(TestSetup.RunUntil(() => task.completedOrFailed, 10f));
		Assert.False(task.failed);
	}

	// A game in play with the tool made current, as ToolsModifierControl.SetTool does.
	internal static T UseTool<T>() where T : ToolBase
	{
		LevelReady();
		MainCamera();
		// The land of a new game: the start tile only.
		Sim(() => GameAreaManager.instance.UpdateData(SimulationManager.UpdateMode.NewGameFromMap));
		ToolController controller = ToolManager.instance.m_properties;
		if (controller == null)
		{
			GameObject go = new GameObject("Tool Controller");
			go.SetActive(false);
			controller = go.AddComponent<ToolController>();
			controller.m_brushMaterial = new Material((Shader)null);
			go.AddComponent<DefaultTool>();
			go.SetActive(true);
		}
		T tool = controller.GetComponent<T>();
		if (tool == null)
		{
			tool = controller.gameObject.AddComponent<T>();
		}
		controller.CurrentTool = tool;
		return tool;
	}

	// Points the main camera straight down at the position, so the engine's mouse (at the screen's centre) is over it.
	internal static void PointAt(Vector3 position)
	{
		Camera camera = MainCamera();
		camera.orthographic = true;
		camera.orthographicSize = 0.001f;
		camera.farClipPlane = 4000f;
		camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
		camera.transform.position = new Vector3(position.x, 2000f, position.z);
	}

	// The game scene's main camera; one made here goes after the test.
	internal static Camera MainCamera()
	{
		Camera camera = Camera.main;
		if (camera == null)
		{
			GameObject go = new GameObject("Main Camera");
			go.tag = "MainCamera";
			camera = s_camera = go.AddComponent<Camera>();
		}
		return camera;
	}

	// A mouse press or release as the engine hands it to the tool's OnGUI.
	internal static void Click(ToolBase tool, EventType type, int button)
	{
		Event.current = new Event { type = type, button = button };
		typeof(ToolBase).GetMethod("OnGUI", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(tool, null);
		Event.current = null;
	}

	// One frame for the tool's LateUpdate (the mouse ray), then its simulation step (the hit and the brush).
	internal static void Step(ToolBase tool)
	{
		QualitySettings.vSyncCount = 0;
		EngineHost.RunFrame();
		Sim(tool.SimulationStep);
	}

	[Fact]
	public void PaintingAndErasingMakeAndReleaseADistrict()
	{
		DistrictManager dm = DistrictManager.instance;
		DistrictTool tool = UseTool<DistrictTool>();
		tool.m_layer = DistrictTool.Layer.Districts;
		tool.m_mode = DistrictTool.Mode.Paint;
		Vector3 p = new Vector3(300f, 0f, -200f);
		PointAt(p);
		Step(tool);
		int before = dm.m_districtCount;
		Stroke(tool, 0);
		byte district = dm.GetDistrict(p);
		Assert.NotEqual(0, district);
		Assert.Equal(district, dm.SampleDistrict(p));
		Assert.Equal(before + 1, dm.m_districtCount);
		Assert.True(Vector3.Distance(dm.m_districts.m_buffer[district].m_nameLocation, p) < 100f);
		string generated = dm.GetDistrictName(district);
		Assert.False(string.IsNullOrEmpty(generated));
		// The district panel's rename, then a rename to nothing, which gives the made-up name back.
		Assert.True(Rename(district, "Harbour"));
		Assert.Equal("Harbour", dm.GetDistrictName(district));
		Assert.True(Rename(district, ""));
		Assert.Equal(generated, dm.GetDistrictName(district));
		// The right button erases while painting.
		Stroke(tool, 1);
		Assert.Equal(0, dm.GetDistrict(p));
		Assert.Equal(District.Flags.None, dm.m_districts.m_buffer[district].m_flags);
		Assert.Equal(before, dm.m_districtCount);
	}

	// The chosen info view takes effect: the simulation works out its coverage, then the render manager's late
	// update applies it.
	internal static void ApplyInfoMode()
	{
		Sim(() => CoverageManager.instance.SimulationStep(0));
		EngineHost.RunFrame();
	}

	// A press and release of a mouse button with the tool, each followed by a step, as a short stroke.
	internal static void Stroke(ToolBase tool, int button)
	{
		Click(tool, EventType.MouseDown, button);
		Step(tool);
		Click(tool, EventType.MouseUp, button);
		Step(tool);
	}

	private static bool Rename(byte district, string name)
	{
		AsyncTask<bool> task = SimulationManager.instance.AddAction<bool>(DistrictManager.instance.SetDistrictName(district, name));
		Assert.True(TestSetup.RunUntil(() => task.completedOrFailed, 10f));
		Assert.False(task.failed);
		return task.returnValue;
	}

	// What the grid holds of the district, which its total must match.
	private static uint GridAlpha(byte district)
	{
		uint total = 0;
		foreach (DistrictManager.Cell cell in DistrictManager.instance.m_districtGrid)
		{
			total += (cell.m_district1 == district) ? cell.m_alpha1 : 0u;
			total += (cell.m_district2 == district) ? cell.m_alpha2 : 0u;
			total += (cell.m_district3 == district) ? cell.m_alpha3 : 0u;
			total += (cell.m_district4 == district) ? cell.m_alpha4 : 0u;
		}
		return total;
	}

	[Fact]
	public void PaintingFromADistrictExtendsItAndNeighboursShareTheirEdge()
	{
		DistrictManager dm = DistrictManager.instance;
		DistrictTool tool = UseTool<DistrictTool>();
		tool.m_layer = DistrictTool.Layer.Districts;
		tool.m_mode = DistrictTool.Mode.Paint;
		Vector3 p = new Vector3(-700f, 0f, -700f);
		Vector3 q = p + new Vector3(200f, 0f, 0f);
		PointAt(p);
		Step(tool);
		int before = dm.m_districtCount;
		Stroke(tool, 0);
		byte a = dm.GetDistrict(p);
		// A stroke begun on the district paints more of it.
		PointAt(p + new Vector3(60f, 0f, 0f));
		Step(tool);
		Stroke(tool, 0);
		Assert.Equal(a, dm.GetDistrict(p + new Vector3(120f, 0f, 0f)));
		Assert.Equal(before + 1, dm.m_districtCount);
		// One begun off it makes a new district, which takes over where the brushes overlap.
		PointAt(q);
		Step(tool);
		Stroke(tool, 0);
		byte b = dm.GetDistrict(q);
		Assert.NotEqual(0, b);
		Assert.NotEqual(a, b);
		Assert.Equal(a, dm.GetDistrict(p));
		Assert.Equal(b, dm.GetDistrict(q - new Vector3(40f, 0f, 0f)));
		Assert.Equal(GridAlpha(a), dm.m_districts.m_buffer[a].m_totalAlpha);
		Assert.Equal(GridAlpha(b), dm.m_districts.m_buffer[b].m_totalAlpha);

		tool.m_mode = DistrictTool.Mode.Erase;
		foreach (Vector3 at in new[] { p, p + new Vector3(60f, 0f, 0f), q })
		{
			PointAt(at);
			Step(tool);
			Stroke(tool, 0);
		}
		Assert.Equal(District.Flags.None, dm.m_districts.m_buffer[a].m_flags);
		Assert.Equal(District.Flags.None, dm.m_districts.m_buffer[b].m_flags);
		Assert.Equal(before, dm.m_districtCount);
	}

	[Fact]
	public void PaintingFadesOutAtTheEdgeOfTheOwnedLand()
	{
		DistrictManager dm = DistrictManager.instance;
		DistrictTool tool = UseTool<DistrictTool>();
		tool.m_layer = DistrictTool.Layer.Districts;
		tool.m_mode = DistrictTool.Mode.Paint;
		// The start tile ends at x = 960; the brush reaches about 90 beyond the stroke.
		Vector3 p = new Vector3(930f, 0f, -600f);
		PointAt(p);
		Step(tool);
		Stroke(tool, 0);
		byte district = dm.GetDistrict(p);
		Assert.NotEqual(0, district);
		// Less than a cell beyond the edge the district still holds; two cells beyond, nothing is painted.
		Assert.Equal(district, dm.GetDistrict(new Vector3(965f, 0f, -600f)));
		Assert.Equal(0, dm.GetDistrict(new Vector3(1000f, 0f, -600f)));
		tool.m_mode = DistrictTool.Mode.Erase;
		Stroke(tool, 0);
		Assert.Equal(District.Flags.None, dm.m_districts.m_buffer[district].m_flags);
	}

	[Fact]
	public void PaintingAParkMakesAParkOfTheChosenType()
	{
		DistrictManager dm = DistrictManager.instance;
		DistrictTool tool = UseTool<DistrictTool>();
		tool.m_layer = DistrictTool.Layer.Parks;
		tool.m_mode = DistrictTool.Mode.Paint;
		tool.m_parkType = DistrictPark.ParkType.Generic;
		ToolBase.OverrideInfoMode = false;
		Vector3 p = new Vector3(-500f, 0f, 400f);
		PointAt(p);
		Step(tool);
		ApplyInfoMode();
		// Painting parks shows the parks view.
		Assert.Equal(InfoManager.InfoMode.Entertainment, InfoManager.instance.CurrentMode);
		Assert.True(dm.ParksInfoVisible);
		Stroke(tool, 0);
		byte park = dm.GetPark(p);
		Assert.NotEqual(0, park);
		Assert.Equal(park, dm.SamplePark(p));
		Assert.Equal(0, dm.GetDistrict(p));
		Assert.Equal(DistrictPark.ParkType.Generic, dm.m_parks.m_buffer[park].m_parkType);
		Assert.Equal(DistrictPark.ParkLevel.Level1, dm.m_parks.m_buffer[park].m_parkLevel);
		Assert.False(string.IsNullOrEmpty(dm.GetParkName(park)));

		tool.m_mode = DistrictTool.Mode.Erase;
		Stroke(tool, 0);
		Assert.Equal(0, dm.GetPark(p));
		Assert.Equal(DistrictPark.Flags.None, dm.m_parks.m_buffer[park].m_flags);
	}

	[Fact]
	public void SpecializingKeepsOneSpecializationOfEachZone()
	{
		DistrictManager dm = DistrictManager.instance;
		DistrictTool tool = UseTool<DistrictTool>();
		tool.m_layer = DistrictTool.Layer.Districts;
		tool.m_mode = DistrictTool.Mode.Paint;
		Vector3 p = new Vector3(600f, 0f, 600f);
		PointAt(p);
		Step(tool);
		Stroke(tool, 0);
		byte district = dm.GetDistrict(p);
		Assert.NotEqual(0, district);

		tool.m_mode = DistrictTool.Mode.Specialize;
		foreach (DistrictPolicies.Policies policy in new[] { DistrictPolicies.Policies.Oil, DistrictPolicies.Policies.Farming, DistrictPolicies.Policies.Leisure })
		{
			tool.m_specialization = policy;
			Stroke(tool, 0);
		}
		Assert.False(dm.IsDistrictPolicySet(DistrictPolicies.Policies.Oil, district));
		Assert.True(dm.IsDistrictPolicySet(DistrictPolicies.Policies.Farming, district));
		Assert.True(dm.IsDistrictPolicySet(DistrictPolicies.Policies.Leisure, district));
		Assert.False(dm.IsCityPolicySet(DistrictPolicies.Policies.Farming));
		// Buildings growing on the district's zones take its specializations.
		ItemClass.SubService subService;
		ItemClass.Level level;
		ZoneBlock.GetIndustryType(p, out subService, out level);
		Assert.Equal(ItemClass.SubService.IndustrialFarming, subService);
		ZoneBlock.GetCommercialType(p, ItemClass.Zone.CommercialLow, 2, 2, out subService, out level);
		Assert.Equal(ItemClass.SubService.CommercialLeisure, subService);

		// Taking off any industry specialization gives the district generic industry again.
		tool.m_mode = DistrictTool.Mode.Unspecialize;
		tool.m_specialization = DistrictPolicies.Policies.Ore;
		Stroke(tool, 0);
		Assert.False(dm.IsDistrictPolicySet(DistrictPolicies.Policies.Farming, district));
		Assert.True(dm.IsDistrictPolicySet(DistrictPolicies.Policies.Leisure, district));
		ZoneBlock.GetIndustryType(p, out subService, out level);
		Assert.Equal(ItemClass.SubService.IndustrialGeneric, subService);
		tool.m_mode = DistrictTool.Mode.Erase;
		Stroke(tool, 0);
		Assert.Equal(District.Flags.None, dm.m_districts.m_buffer[district].m_flags);
	}

	[Fact]
	public void DistrictFiguresAddUpIntoTheCity()
	{
		Managers();
		DistrictManager dm = DistrictManager.instance;
		SimulationManager sm = SimulationManager.instance;
		byte district = 0;
		uint frame = sm.m_currentFrameIndex;
		District city = default(District);
		District own = default(District);
		Sim(delegate
		{
			Assert.True(dm.CreateDistrict(out district));
			// What the buildings of the district and of no district report during a period.
			dm.m_districts.m_buffer[district].m_populationData.m_tempCount = 30;
			dm.m_districts.m_buffer[district].m_residentialData.m_tempHomeOrWorkCount = 10;
			dm.m_districts.m_buffer[district].m_residentialData.m_tempHappiness = 800;
			dm.m_districts.m_buffer[district].AddUsageData(5, 0, 7, 0);
			dm.m_districts.m_buffer[0].m_populationData.m_tempCount = 12;
			// One period of 256 frames steps every district once, the city (district 0) first, then the next frame
			// begins the next period.
			for (uint f = 1; f <= 257; f++)
			{
				sm.m_currentFrameIndex = f;
				dm.SimulationStep(1);
				if (f == 1)
				{
					Assert.Equal(12u, dm.m_districts.m_buffer[0].m_populationData.m_finalCount);
				}
			}
			city = dm.m_districts.m_buffer[0];
			own = dm.m_districts.m_buffer[district];
			sm.m_currentFrameIndex = frame;
			dm.ReleaseDistrict(district);
		});
		Assert.Equal(30u, own.m_populationData.m_finalCount);
		Assert.Equal(0u, own.m_populationData.m_tempCount);
		Assert.Equal(80, own.m_finalHappiness);
		Assert.Equal(7u, own.m_usageData.m_finalWaterUsage);
		Assert.Equal(30u, city.m_populationData.m_finalCount);
		Assert.Equal(10u, city.m_residentialData.m_finalHomeOrWorkCount);
		Assert.Equal(80, city.m_finalHappiness);
		Assert.Equal(5u, city.m_usageData.m_finalElectricityUsage);
	}

	// The zoo achievement is awarded when every zoo prefab stands in one park.
	[Fact]
	public void EveryZooPrefabInOneParkAwardsTheZooAchievement()
	{
		LevelReady();
		ColossalFramework.Threading.ThreadHelper.BindMainThread();
		DistrictManager dm = DistrictManager.instance;
		BuildingInfo[] zoo = new BuildingInfo[2];
		for (int i = 0; i < zoo.Length; i++)
		{
			zoo[i] = BuildingTests.MakeBuilding<ParkBuildingAI>(ItemClass.Service.Beautification, 2, 2, b => b.GetComponent<ParkBuildingAI>().m_parkType = DistrictPark.ParkType.Zoo);
		}
		Assert.Equal(zoo.Length, dm.m_parkBuildingTypeCount[(int)DistrictPark.ParkType.Zoo]);
		SimulationMetaData meta = SimulationManager.instance.m_metaData;
		SimulationMetaData.MetaBool disabled = meta.m_disableAchievements;
		meta.m_disableAchievements = SimulationMetaData.MetaBool.False;
		byte park = 0;
		Sim(delegate
		{
			dm.CreatePark(out park, DistrictPark.ParkType.Zoo, DistrictPark.ParkLevel.Level1);
			foreach (BuildingInfo info in zoo)
			{
				dm.AddParkBuilding(park, info, DistrictPark.ParkType.Zoo);
			}
		});
		Assert.True(TestSetup.RunUntil(() => ColossalFramework.PlatformServices.PlatformService.achievements["Z00"].achieved, 5f));
		Sim(delegate
		{
			foreach (BuildingInfo info in zoo)
			{
				dm.RemoveParkBuilding(park, info, DistrictPark.ParkType.Zoo);
			}
			dm.ReleasePark(park);
		});
		meta.m_disableAchievements = disabled;
	}

	[Fact]
	public void CityDistrictAndParkPoliciesAreKeptApart()
	{
		Managers();
		DistrictManager dm = DistrictManager.instance;
		byte district = 0;
		byte park = 0;
		Sim(delegate
		{
			dm.CreateDistrict(out district);
			dm.CreatePark(out park, DistrictPark.ParkType.Generic, DistrictPark.ParkLevel.Level1);
			// The policies panel sets city policies with no district chosen, district policies with one.
			dm.SetCityPolicy(DistrictPolicies.Policies.PowerSaving);
			dm.SetDistrictPolicy(DistrictPolicies.Policies.TaxLowerResLow, district);
			// The park panel's toggle; advertising a city park is a hidden city-wide event.
			dm.SetParkPolicy(DistrictPolicies.Policies.ParkAdvertisement, park);
		});
		try
		{
			Assert.True(dm.IsCityPolicySet(DistrictPolicies.Policies.PowerSaving));
			Assert.False(dm.IsDistrictPolicySet(DistrictPolicies.Policies.PowerSaving, district));
			Assert.True(dm.IsDistrictPolicySet(DistrictPolicies.Policies.TaxLowerResLow, district));
			Assert.False(dm.IsCityPolicySet(DistrictPolicies.Policies.TaxLowerResLow));
			Assert.Equal(10, dm.m_districts.m_buffer[district].CalculateResidentialLowDemandOffset());
			Assert.True(dm.IsParkPolicySet(DistrictPolicies.Policies.ParkAdvertisement, park));
			Assert.False(dm.IsDistrictPolicySet(DistrictPolicies.Policies.ParkAdvertisement, district));
			Assert.NotEqual(DistrictPolicies.Event.None, dm.m_districts.m_buffer[0].m_eventPolicies & DistrictPolicies.Event.CityParkAd);
		}
		finally
		{
			Sim(delegate
			{
				dm.UnsetCityPolicy(DistrictPolicies.Policies.PowerSaving);
				dm.ReleaseDistrict(district);
				dm.ReleasePark(park);
			});
		}
		Assert.False(dm.IsCityPolicySet(DistrictPolicies.Policies.PowerSaving));
		// The released park no longer advertises.
		Assert.Equal(DistrictPolicies.Event.None, dm.m_districts.m_buffer[0].m_eventPolicies & DistrictPolicies.Event.CityParkAd);
	}
}
