using System;
using System.Collections.Generic;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

// A city in play (CityFixture: game mode, a new game's economy, the simulation paused) with the managers a level
// makes, prefabs registered as the loading code registers them, and the player's clicks. Whatever a test makes goes
// again when it ends.
public abstract class CityObjectTests : IDisposable
{
	private static int s_count;

	protected readonly CityFixture m_city = new CityFixture();

	// The prefabs made and not destroyed yet.
	private static readonly List<PrefabInfo> s_prefabs = new List<PrefabInfo>();

	private readonly List<GameObject> m_objects = new List<GameObject>();

	protected CityObjectTests()
	{
		EnsureManagers();
	}

	// The managers are made on the main thread, as a level's load makes them, before the simulation touches them.
	internal static void EnsureManagers()
	{
		foreach (Type type in typeof(BuildingManager).Assembly.GetTypes())
		{
			Type singleton = type.BaseType;
			if (!type.IsGenericType && singleton != null && singleton.IsGenericType && singleton.GetGenericTypeDefinition() == typeof(SimulationManagerBase<,>))
			{
				singleton.GetMethod("Ensure", BindingFlags.Public | BindingFlags.Static | BindingFlags.FlattenHierarchy).Invoke(null, null);
			}
		}
		// The relay a level's metadata makes, which terrain updates call.
		if (TerrainManager.instance.m_TerrainWrapper == null)
		{
			TerrainManager.instance.m_TerrainWrapper = new TerrainWrapper(TerrainManager.instance);
		}
	}

	public void Dispose()
	{
		ToolController controller = Singleton<ToolManager>.instance.m_properties;
		controller.CurrentTool = controller.GetComponent<DefaultTool>();
		CityFixture.Sim(ReleaseAll);
		foreach (GameObject go in m_objects)
		{
			UnityEngine.Object.DestroyImmediate(go);
		}
		DestroyMade();
		m_city.Dispose();
	}

	// Takes the prefabs made out of their collections.
	internal static void DestroyMade()
	{
		foreach (PrefabInfo info in s_prefabs.ToArray())
		{
			Destroy(info);
		}
	}

	internal static void Destroy(PrefabInfo info)
	{
		Array prefabs = Array.CreateInstance(info.GetType(), 1);
		prefabs.SetValue(info, 0);
		typeof(PrefabCollection<>).MakeGenericType(info.GetType()).GetMethod("DestroyPrefabs").Invoke(null, new object[] { "Test", prefabs, null });
		s_prefabs.Remove(info);
	}

	internal static void ReleaseAll()
	{
		BuildingManager bm = Singleton<BuildingManager>.instance;
		NetManager nm = Singleton<NetManager>.instance;
		TreeManager tm = Singleton<TreeManager>.instance;
		PropManager pm = Singleton<PropManager>.instance;
		CitizenManager cm = Singleton<CitizenManager>.instance;
		VehicleManager vm = Singleton<VehicleManager>.instance;
		DisasterManager dm = Singleton<DisasterManager>.instance;
		ReleaseMade(bm.m_buildings.m_size, i => bm.m_buildings.m_buffer[i].m_flags != 0 ? bm.m_buildings.m_buffer[i].Info : null, i => bm.ReleaseBuilding((ushort)i));
		ReleaseMade(nm.m_nodes.m_size, i => nm.m_nodes.m_buffer[i].m_flags != 0 ? nm.m_nodes.m_buffer[i].Info : null, i => nm.ReleaseNode((ushort)i));
		ReleaseMade(tm.m_trees.m_size, i => tm.m_trees.m_buffer[i].m_flags != 0 ? tm.m_trees.m_buffer[i].Info : null, i => tm.ReleaseTree((uint)i));
		ReleaseMade(pm.m_props.m_size, i => pm.m_props.m_buffer[i].m_flags != 0 ? pm.m_props.m_buffer[i].Info : null, i => pm.ReleaseProp((ushort)i));
		ReleaseMade(vm.m_vehicles.m_size, i => vm.m_vehicles.m_buffer[i].m_flags != 0 ? vm.m_vehicles.m_buffer[i].Info : null, i => vm.ReleaseVehicle((ushort)i));
		ReleaseMade(cm.m_instances.m_size, i => cm.m_instances.m_buffer[i].m_flags != 0 ? cm.m_instances.m_buffer[i].Info : null, delegate (int i)
		{
			uint citizen = cm.m_instances.m_buffer[i].m_citizen;
			cm.ReleaseCitizenInstance((ushort)i);
			cm.ReleaseCitizen(citizen);
		});
		ReleaseMade(dm.m_disasters.m_size, i => dm.m_disasters.m_buffer[i].Info, i => dm.ReleaseDisaster((ushort)i));
	}

	// Releases, from the last slot down, the live items of the prefabs made here.
	private static void ReleaseMade(long size, Func<int, PrefabInfo> info, Action<int> release)
	{
		for (int i = (int)size - 1; i > 0; i--)
		{
			if (s_prefabs.Contains(info(i)))
			{
				release(i);
			}
		}
	}

	// A prefab, set up by the test, registered as the loading code registers its kind.
	internal static T Make<T>(Action<T> prepare) where T : PrefabInfo
	{
		GameObject go = new GameObject("Test" + typeof(T).Name + (++s_count));
		go.SetActive(false);
		T info = go.AddComponent<T>();
		prepare(info);
		Type collection = typeof(PrefabCollection<>).MakeGenericType(typeof(T));
		collection.GetMethod("InitializePrefabs", new[] { typeof(string), typeof(T), typeof(string) }).Invoke(null, new object[] { "Test", info, null });
		collection.GetMethod("BindPrefabs").Invoke(null, null);
		s_prefabs.Add(info);
		return info;
	}

	internal static ItemClass Class(ItemClass.Service service)
	{
		ItemClass itemClass = ScriptableObject.CreateInstance<ItemClass>();
		itemClass.m_service = service;
		return itemClass;
	}

	internal static BuildingInfo MakeBuilding<TAI>(ItemClass.Service service, int width, int length, Action<BuildingInfo> prepare = null) where TAI : BuildingAI
	{
		return Make<BuildingInfo>(delegate (BuildingInfo b)
		{
			b.m_class = Class(service);
			b.m_generatedInfo = ScriptableObject.CreateInstance<BuildingInfoGen>();
			b.m_generatedInfo.m_size = new Vector3(width * 8f, 10f, length * 8f);
			b.m_generatedInfo.m_min = new Vector3(width * -4f, 0f, length * -4f);
			b.m_generatedInfo.m_max = new Vector3(width * 4f, 10f, length * 4f);
			b.m_cellWidth = width;
			b.m_cellLength = length;
			b.gameObject.AddComponent<TAI>();
			if (prepare != null)
			{
				prepare(b);
			}
		});
	}

	// A two-way road with sidewalks.
	internal static NetInfo MakeRoad(bool zoning)
	{
		return Make<NetInfo>(delegate (NetInfo n)
		{
			n.m_class = Class(ItemClass.Service.Road);
			n.m_lanes = new[]
			{
				new NetInfo.Lane { m_position = -6f, m_laneType = NetInfo.LaneType.Pedestrian, m_direction = NetInfo.Direction.Both },
				new NetInfo.Lane { m_position = -2f, m_laneType = NetInfo.LaneType.Vehicle, m_vehicleType = VehicleInfo.VehicleType.Car, m_direction = NetInfo.Direction.Backward },
				new NetInfo.Lane { m_position = 2f, m_laneType = NetInfo.LaneType.Vehicle, m_vehicleType = VehicleInfo.VehicleType.Car, m_direction = NetInfo.Direction.Forward },
				new NetInfo.Lane { m_position = 6f, m_laneType = NetInfo.LaneType.Pedestrian, m_direction = NetInfo.Direction.Both }
			};
			n.gameObject.AddComponent<RoadAI>().m_enableZoning = zoning;
		});
	}

	// The properties a game scene gives a manager, handed over through the loading queue.
	protected void Properties<T>(Func<T, bool> taken) where T : MonoBehaviour
	{
		GameObject go = new GameObject(typeof(T).Name);
		m_objects.Add(go);
		T properties = go.AddComponent<T>();
		Assert.True(TestSetup.RunUntil(() => taken(properties), 5f));
	}

	internal static Vector3 Ground(float x, float z)
	{
		Vector3 position = new Vector3(x, 0f, z);
		position.y = Singleton<TerrainManager>.instance.SampleRawHeightSmooth(position);
		return position;
	}

	internal static ushort Create(BuildingInfo info, Vector3 position)
	{
		ushort id = 0;
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			Assert.True(Singleton<BuildingManager>.instance.CreateBuilding(out id, ref sm.m_randomizer, info, position, 0f, 0, sm.m_currentBuildIndex++));
		});
		return id;
	}

	// The building manager's step on the frame that holds the building (192 buildings a frame); the city's frame is
	// kept.
	internal static void Step(ushort id)
	{
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			uint frame = sm.m_currentFrameIndex;
			sm.m_currentFrameIndex = (frame & ~255u) | (uint)(id / 192);
			Singleton<BuildingManager>.instance.SimulationStep(1);
			sm.m_currentFrameIndex = frame;
		});
	}

	// The district manager's step on the frame that closes the city's period (district 0); the city's frame is kept.
	internal static District CloseCityPeriod()
	{
		District city = default(District);
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			uint frame = sm.m_currentFrameIndex;
			sm.m_currentFrameIndex = (frame & ~255u) | 1u;
			Singleton<DistrictManager>.instance.SimulationStep(1);
			sm.m_currentFrameIndex = frame;
			city = Singleton<DistrictManager>.instance.m_districts.m_buffer[0];
		});
		return city;
	}

	internal static void Release(ushort id)
	{
		CityFixture.Sim(delegate { Singleton<BuildingManager>.instance.ReleaseBuilding(id); });
	}

	// A straight piece of road as the net tool lays it; with maxSegments 1 in one segment however long, as a building's
	// path is laid.
	internal static ushort LayRoad(NetInfo road, Vector3 a, Vector3 b, int maxSegments = 1000)
	{
		ushort segment = 0;
		CityFixture.Sim(delegate
		{
			Vector3 direction = VectorUtils.NormalizeXZ(b - a);
			NetTool.ControlPoint start = new NetTool.ControlPoint { m_position = a };
			NetTool.ControlPoint end = new NetTool.ControlPoint { m_position = b, m_direction = direction };
			NetTool.ControlPoint middle = new NetTool.ControlPoint { m_position = (a + b) * 0.5f, m_direction = direction };
			ushort node;
			int cost;
			int rate;
			Assert.Equal(ToolBase.ToolErrors.None, NetTool.CreateNode(road, start, middle, end, NetTool.m_nodePositionsSimulation, maxSegments, false, false, true, true, false, false, 0, out node, out segment, out cost, out rate));
		});
		return segment;
	}

	internal static T UseTool<T>() where T : ToolBase
	{
		ToolController controller = Singleton<ToolManager>.instance.m_properties;
		T tool = controller.GetComponent<T>() ?? controller.gameObject.AddComponent<T>();
		controller.CurrentTool = tool;
		return tool;
	}

	// The engine's part of a click: the mouse points straight down at (x, z) from the main camera put above it (the
	// engine stand-in's mouse rests at the screen's centre), a frame passes, the tool takes its simulation step, then the
	// engine hands the tool the button's down and up events and the simulation runs what the tool queued.
	internal static ToolBase.ToolErrors Click(ToolBase tool, float x, float z, int button = 0)
	{
		Camera camera = Camera.main;
		GameObject made = null;
		if (camera == null)
		{
			made = new GameObject("Main Camera");
			made.tag = "MainCamera";
			camera = made.AddComponent<Camera>();
		}
		bool orthographic = camera.orthographic;
		float orthographicSize = camera.orthographicSize;
		float farClipPlane = camera.farClipPlane;
		Vector3 position = camera.transform.position;
		Quaternion rotation = camera.transform.rotation;
		camera.orthographic = true;
		camera.orthographicSize = 0.001f;
		camera.farClipPlane = 1000f;
		camera.transform.position = new Vector3(x, 500f, z);
		camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
		try
		{
			EngineHost.RunFrame();
			CityFixture.Sim(tool.SimulationStep);
			ToolBase.ToolErrors errors = tool.GetErrors();
			MethodInfo onGUI = typeof(ToolBase).GetMethod("OnGUI", BindingFlags.NonPublic | BindingFlags.Instance);
			Event.current = new Event { type = EventType.MouseDown, button = button };
			onGUI.Invoke(tool, null);
			Event.current = new Event { type = EventType.MouseUp, button = button };
			onGUI.Invoke(tool, null);
			CityFixture.Sim(delegate { });
			return errors;
		}
		finally
		{
			camera.orthographic = orthographic;
			camera.orthographicSize = orthographicSize;
			camera.farClipPlane = farClipPlane;
			camera.transform.position = position;
			camera.transform.rotation = rotation;
			UnityEngine.Object.DestroyImmediate(made);
		}
	}
}

public class BuildingTests : CityObjectTests
{
	// Placing: the building tool puts the prefab where the player clicks and charges its cost; a click that would
	// overlap it places nothing.
	[Fact]
	public void BuildingToolPlacesThePrefabWhereClickedAndChargesItsCost()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		BuildingTool tool = UseTool<BuildingTool>();
		tool.m_prefab = info;
		ushort placed = 0;
		tool.m_placementCompleted = delegate (ushort b) { placed = b; };
		long cash = m_city.m_economy.LastCashAmount;
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, 300f, -200f));
		Assert.Equal(info, bm.m_buildings.m_buffer[placed].Info);
		Assert.Equal(300f, bm.m_buildings.m_buffer[placed].m_position.x, 1f);
		Assert.Equal(-200f, bm.m_buildings.m_buffer[placed].m_position.z, 1f);
		int count = bm.m_buildingCount;
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(tool, 310f, -200f));
		Assert.Equal(count, bm.m_buildingCount);
		CityFixture.EndSlot();
		Assert.Equal(cash - info.m_buildingAI.GetConstructionCost(), m_city.m_economy.LastCashAmount);
	}

	// A service building's steps: with workplaces it needs a road, reports the lack of one and loses the report once
	// a road passes its front; it runs and pays its upkeep; its workplaces are citizen units that go with it.
	[Fact]
	public void ServiceBuildingNeedsARoadPaysUpkeepAndTakesItsUnitsAlong()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2, b => b.GetComponent<PlayerBuildingAI>().m_workPlaceCount0 = 10);
		NetInfo road = MakeRoad(false);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		CitizenManager cm = Singleton<CitizenManager>.instance;
		ushort id = Create(info, Ground(100f, 200f));
		uint unit = bm.m_buildings.m_buffer[id].m_citizenUnits;
		Assert.Equal(CitizenUnit.Flags.Created | CitizenUnit.Flags.Work, cm.m_units.m_buffer[unit].m_flags);
		Assert.Equal(id, cm.m_units.m_buffer[unit].m_building);
		Assert.NotEqual(0u, cm.m_units.m_buffer[unit].m_nextUnit);
		Step(id);
		Assert.Equal(Building.Flags.RoadAccessFailed | Building.Flags.Active, bm.m_buildings.m_buffer[id].m_flags & (Building.Flags.RoadAccessFailed | Building.Flags.Active));
		Assert.NotEqual(Notification.Problem.None, bm.m_buildings.m_buffer[id].m_problems & Notification.Problem.RoadNotConnected);
		// The sidewalk in front of the lot is at z = 212; the road runs six units beyond it.
		LayRoad(road, Ground(60f, 218f), Ground(140f, 218f));
		Step(id);
		Assert.Equal(Building.Flags.None, bm.m_buildings.m_buffer[id].m_flags & Building.Flags.RoadAccessFailed);
		Assert.Equal(Notification.Problem.None, bm.m_buildings.m_buffer[id].m_problems & Notification.Problem.RoadNotConnected);
		CityFixture.EndSlot();
		long income;
		long expenses;
		m_city.m_economy.GetIncomeAndExpenses(ItemClass.Service.FireDepartment, ItemClass.SubService.None, ItemClass.Level.None, out income, out expenses);
		// No worker has come yet, so the building runs at a fifth and pays a fifth of its upkeep each step.
		Assert.Equal(2 * info.m_buildingAI.GetMaintenanceCost() / 100 / 5, expenses);
		Release(id);
		Assert.Equal(CitizenUnit.Flags.None, cm.m_units.m_buffer[unit].m_flags);
	}

	// Consumption: what a service building uses in a step goes into the city's figures that the electricity and water
	// info views read, once the city's period of 256 frames closes.
	[Fact]
	public void ServiceBuildingsUseReachesTheCitysFigures()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		ushort id = Create(info, Ground(100f, 200f));
		CloseCityPeriod();
		Step(id);
		District city = CloseCityPeriod();
		Assert.True(city.GetElectricityConsumption() > 0);
		Assert.True(city.GetWaterConsumption() > 0);
		Assert.True(city.GetSewageAccumulation() > 0);
	}

	// A water main laid with the net tool beside a building joins the water grid: with water pumped into it for two
	// cycles of the water manager's steps (the second shows what the first spread), the building beside it draws
	// water. Once the pipe goes, it serves no more.
	[Fact]
	public void PipeLaidBesideABuildingTakesWaterToIt()
	{
		NetInfo pipe = Make<NetInfo>(delegate (NetInfo n)
		{
			n.m_class = Class(ItemClass.Service.Water);
			n.m_class.m_level = ItemClass.Level.Level1;
			n.m_lanes = new NetInfo.Lane[0];
			n.gameObject.AddComponent<PlayerNetAI>();
		});
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		NetManager nm = Singleton<NetManager>.instance;
		WaterManager wm = Singleton<WaterManager>.instance;
		ushort id = Create(info, Ground(100f, 200f));
		ushort segment = LayRoad(pipe, Ground(60f, 230f), Ground(140f, 230f));
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			uint frame = sm.m_currentFrameIndex & ~255u;
			for (uint f = 0; f < 512; f++)
			{
				sm.m_currentFrameIndex = frame + f;
				// The pumping station's part.
				wm.TryDumpWater(nm.m_segments.m_buffer[segment].m_startNode, 1000, 1000, 0);
				wm.SimulationStep(1);
			}
		});
		// Without the pipe the building would be a step short of water.
		Step(id);
		Assert.Equal(0, bm.m_buildings.m_buffer[id].m_waterProblemTimer);
		int fetched = -1;
		CityFixture.Sim(delegate
		{
			nm.ReleaseSegment(segment, false);
			byte pollution = 0;
			fetched = wm.TryFetchWater(bm.m_buildings.m_buffer[id].m_position, 10, 10, ref pollution);
		});
		Assert.Equal(0, fetched);
	}

	// Bulldozing: a click of the bulldozer on a building placed moments ago removes it and gives its cost back.
	[Fact]
	public void BulldozerRemovesTheBuildingClickedAndRefundsANewOne()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		ushort id = Create(info, Ground(-300f, 300f));
		long cash = m_city.m_economy.LastCashAmount;
		Click(UseTool<BulldozeTool>(), -300f, 300f);
		Assert.Equal(Building.Flags.None, Singleton<BuildingManager>.instance.m_buildings.m_buffer[id].m_flags);
		CityFixture.EndSlot();
		Assert.Equal(cash + info.m_buildingAI.GetConstructionCost(), m_city.m_economy.LastCashAmount);
	}

	// Moving: the building tool with a building to relocate moves it where clicked (the grid finds it there, not at
	// the old place) and charges a fifth of its cost.
	[Fact]
	public void BuildingToolMovesTheBuildingAndChargesTheRelocationCost()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		ushort id = Create(info, Ground(-500f, -500f));
		BuildingTool tool = UseTool<BuildingTool>();
		tool.m_relocate = id;
		InstanceID moved = InstanceID.Empty;
		tool.m_relocateCompleted = delegate (InstanceID i) { moved = i; };
		long cash = m_city.m_economy.LastCashAmount;
		Assert.Equal(ToolBase.ToolErrors.None, Click(tool, -200f, -500f));
		Assert.Equal(id, moved.Building);
		Assert.Equal(0, tool.m_relocate);
		Assert.Equal(id, bm.FindBuilding(Ground(-200f, -500f), 20f, ItemClass.Service.None, ItemClass.SubService.None, Building.Flags.Created, Building.Flags.Deleted));
		Assert.Equal(0, bm.FindBuilding(Ground(-500f, -500f), 20f, ItemClass.Service.None, ItemClass.SubService.None, Building.Flags.Created, Building.Flags.Deleted));
		CityFixture.EndSlot();
		Assert.Equal(cash - info.m_buildingAI.GetConstructionCost() / 5, m_city.m_economy.LastCashAmount);
	}

	private ushort SelfTrigger<TAI>(Vector3 position) where TAI : DisasterAI
	{
		return SelfTrigger(Make<DisasterInfo>(d => d.gameObject.AddComponent<TAI>()), position);
	}

	// A disaster that starts by itself at a place, as the disaster manager starts a random one.
	internal static ushort SelfTrigger(DisasterInfo info, Vector3 position)
	{
		ushort disaster = 0;
		CityFixture.Sim(delegate
		{
			DisasterManager dm = Singleton<DisasterManager>.instance;
			Assert.True(dm.CreateDisaster(out disaster, info));
			dm.m_disasters.m_buffer[disaster].m_targetPosition = position;
			dm.m_disasters.m_buffer[disaster].m_intensity = 50;
			dm.m_disasters.m_buffer[disaster].m_flags |= DisasterData.Flags.SelfTrigger;
			info.m_disasterAI.StartNow(disaster, ref dm.m_disasters.m_buffer[disaster]);
		});
		return disaster;
	}

	// A structure fire sets the building nearest to it on fire and strikes there; the fire grows each step until the
	// building falls, out of work. A structure collapse brings the building nearest to it down; moved, the fallen
	// building is rebuilt where it goes and works again.
	[Fact]
	public void StructureFireAndCollapseFellTheNearestBuilding()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2, b => b.GetComponent<PlayerBuildingAI>().m_fireTolerance = 0);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		ushort burning = Create(info, Ground(800f, -800f));
		ushort falling = Create(info, Ground(700f, -800f));
		ushort fire = SelfTrigger<StructureFireAI>(Ground(830f, -800f));
		Assert.NotEqual(0, bm.m_buildings.m_buffer[burning].m_fireIntensity);
		Assert.Equal(0, bm.m_buildings.m_buffer[falling].m_fireIntensity);
		DisasterData data = Singleton<DisasterManager>.instance.m_disasters.m_buffer[fire];
		Assert.NotEqual(DisasterData.Flags.None, data.m_flags & DisasterData.Flags.Active);
		Assert.Equal(bm.m_buildings.m_buffer[burning].m_position, data.m_targetPosition);
		for (int i = 0; i < 64 && (bm.m_buildings.m_buffer[burning].m_flags & Building.Flags.Collapsed) == Building.Flags.None; i++)
		{
			Step(burning);
		}
		Assert.Equal(Building.Flags.Collapsed, bm.m_buildings.m_buffer[burning].m_flags & (Building.Flags.Collapsed | Building.Flags.Active));
		Assert.Equal(0, bm.m_buildings.m_buffer[burning].m_fireIntensity);
		Assert.NotEqual(Notification.Problem.None, bm.m_buildings.m_buffer[burning].m_problems & Notification.Problem.StructureDamaged);
		SelfTrigger<StructureCollapseAI>(Ground(690f, -800f));
		Assert.NotEqual(Building.Flags.None, bm.m_buildings.m_buffer[falling].m_flags & Building.Flags.Collapsed);
		CityFixture.Sim(delegate { bm.RelocateBuilding(falling, Ground(700f, -600f), 0f); });
		Assert.Equal(Building.Flags.None, bm.m_buildings.m_buffer[falling].m_flags & Building.Flags.Collapsed);
		Assert.Equal(Notification.Problem.None, bm.m_buildings.m_buffer[falling].m_problems & Notification.Problem.StructureDamaged);
		Step(falling);
		Assert.NotEqual(Building.Flags.None, bm.m_buildings.m_buffer[falling].m_flags & Building.Flags.Active);
	}

	// An earthquake fells the buildings about its epicentre as its shaking spreads, and what it felled is counted on
	// it for its report.
	[Fact]
	public void EarthquakeCountsTheBuildingsItFells()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		DisasterManager dm = Singleton<DisasterManager>.instance;
		ushort near = Create(info, Ground(-800f, 800f));
		ushort next = Create(info, Ground(-770f, 800f));
		ushort far = Create(info, Ground(-300f, 800f));
		ushort quake = SelfTrigger<EarthquakeAI>(Ground(-785f, 800f));
		CityFixture.Sim(delegate
		{
			// The warning is over, then the shaking has spread for half its time.
			SimulationManager sm = Singleton<SimulationManager>.instance;
			sm.m_currentFrameIndex = dm.m_disasters.m_buffer[quake].m_activationFrame;
			dm.SimulationStep(1);
			sm.m_currentFrameIndex += 512;
			dm.SimulationStep(1);
		});
		Assert.NotEqual(Building.Flags.None, bm.m_buildings.m_buffer[near].m_flags & Building.Flags.Collapsed);
		Assert.NotEqual(Building.Flags.None, bm.m_buildings.m_buffer[next].m_flags & Building.Flags.Collapsed);
		Assert.Equal(Building.Flags.None, bm.m_buildings.m_buffer[far].m_flags & Building.Flags.Collapsed);
		Assert.Equal(2, dm.m_disasters.m_buffer[quake].m_collapsedCount);
	}

	// A mascot comes out of its park building and walks about it while the building works; once the building is
	// bulldozed the mascot leaves, and its citizen with it; the building's own vehicle goes and a vehicle heading
	// there loses its target.
	[Fact]
	public void MascotAndVehiclesLeaveWhenTheirBuildingGoes()
	{
		VehicleInfo car = Make<VehicleInfo>(delegate (VehicleInfo v)
		{
			v.m_class = Class(ItemClass.Service.Beautification);
			v.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
			v.gameObject.AddComponent<VehicleAI>();
		});
		VehicleManager vm = Singleton<VehicleManager>.instance;
		ushort own = 0;
		ushort guest = 0;
		BuildingInfo park = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.Beautification, 2, 2);
		CitizenInfo mascot = Make<CitizenInfo>(delegate (CitizenInfo c)
		{
			c.m_class = Class(ItemClass.Service.Beautification);
			c.gameObject.AddComponent<MascotAI>();
		});
		BuildingManager bm = Singleton<BuildingManager>.instance;
		CitizenManager cm = Singleton<CitizenManager>.instance;
		ushort home = Create(park, Ground(1200f, 0f));
		uint citizen = 0;
		ushort instance = 0;
		Step(home);
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			Assert.True(cm.CreateCitizen(out citizen, 30, 0, ref sm.m_randomizer));
			Assert.True(cm.CreateCitizenInstance(out instance, ref sm.m_randomizer, mascot, citizen));
			mascot.m_citizenAI.SetSource(instance, ref cm.m_instances.m_buffer[instance], home);
			mascot.m_citizenAI.SetTarget(instance, ref cm.m_instances.m_buffer[instance], home, false);
			Assert.True(vm.CreateVehicle(out own, ref sm.m_randomizer, car, Ground(1200f, 0f), TransferManager.TransferReason.Garbage, false, false));
			car.m_vehicleAI.SetSource(own, ref vm.m_vehicles.m_buffer[own], home);
			Assert.True(vm.CreateVehicle(out guest, ref sm.m_randomizer, car, Ground(1100f, 0f), TransferManager.TransferReason.Garbage, false, true));
			car.m_vehicleAI.SetTarget(guest, ref vm.m_vehicles.m_buffer[guest], home);
		});
		Assert.Equal(own, bm.m_buildings.m_buffer[home].m_ownVehicles);
		Assert.Equal(guest, bm.m_buildings.m_buffer[home].m_guestVehicles);
		Assert.Equal(instance, bm.m_buildings.m_buffer[home].m_sourceCitizens);
		Assert.Equal(instance, cm.m_citizens.m_buffer[citizen].m_instance);
		StepCitizen(instance);
		Assert.Equal(CitizenInstance.Flags.Created, cm.m_instances.m_buffer[instance].m_flags & CitizenInstance.Flags.Created);
		Release(home);
		Assert.Equal(0, cm.m_instances.m_buffer[instance].m_sourceBuilding);
		Assert.Equal((Vehicle.Flags)0, vm.m_vehicles.m_buffer[own].m_flags);
		Assert.Equal(0, vm.m_vehicles.m_buffer[guest].m_targetBuilding);
		StepCitizen(instance);
		Assert.Equal(CitizenInstance.Flags.None, cm.m_instances.m_buffer[instance].m_flags);
		Assert.Equal(Citizen.Flags.None, cm.m_citizens.m_buffer[citizen].m_flags);
	}

	// Picking: a click of the default tool on a service vehicle out in the world opens the service vehicle panel, and
	// one on a walking resident the citizen panel; each panel's status tells where it goes, with the building linked.
	[Fact]
	public void ClickedVehicleAndCitizenShowWhereTheyGo()
	{
		VehicleInfo car = Make<VehicleInfo>(delegate (VehicleInfo v)
		{
			v.m_class = Class(ItemClass.Service.Garbage);
			v.m_generatedInfo = ScriptableObject.CreateInstance<VehicleInfoGen>();
			v.m_generatedInfo.m_size = new Vector3(3f, 3f, 8f);
			v.gameObject.AddComponent<VehicleAI>();
		});
		CitizenInfo resident = Make<CitizenInfo>(delegate (CitizenInfo c)
		{
			c.m_class = Class(ItemClass.Service.Residential);
			c.m_agePhase = Citizen.AgePhase.Adult0;
			c.gameObject.AddComponent<ResidentAI>();
		});
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.Garbage, 2, 2);
		ushort depot = Create(info, Ground(-1200f, 1200f));
		ushort target = Create(info, Ground(-1300f, 1200f));
		VehicleManager vm = Singleton<VehicleManager>.instance;
		CitizenManager cm = Singleton<CitizenManager>.instance;
		ushort vehicle = 0;
		ushort instance = 0;
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			Assert.True(vm.CreateVehicle(out vehicle, ref sm.m_randomizer, car, Ground(-1100f, 1200f), TransferManager.TransferReason.Garbage, false, true));
			car.m_vehicleAI.SetSource(vehicle, ref vm.m_vehicles.m_buffer[vehicle], depot);
			car.m_vehicleAI.SetTarget(vehicle, ref vm.m_vehicles.m_buffer[vehicle], target);
			vm.m_vehicles.m_buffer[vehicle].m_flags |= Vehicle.Flags.Spawned;
			vm.AddToGrid(vehicle, ref vm.m_vehicles.m_buffer[vehicle]);
			uint citizen;
			Assert.True(cm.CreateCitizen(out citizen, 100, 0, ref sm.m_randomizer));
			resident.m_gender = Citizen.GetGender(citizen);
			Assert.True(cm.CreateCitizenInstance(out instance, ref sm.m_randomizer, resident, citizen));
			resident.m_citizenAI.SetTarget(instance, ref cm.m_instances.m_buffer[instance], target, false);
			cm.m_instances.m_buffer[instance].SetLastFrameData(new CitizenInstance.Frame { m_position = Ground(-1100f, 1260f) });
			cm.m_instances.m_buffer[instance].Spawn(instance);
		});
		GameObject container = new GameObject("FullScreenContainer");
		container.transform.SetParent(UIView.GetAView().transform, false);
		container.AddComponent<UIPanel>();
		CityServiceVehicleWorldInfoPanel vehiclePanel = ModTests.BuildPanel<CityServiceVehicleWorldInfoPanel>(p => p.Find<UISprite>("VehicleType").atlas = ScriptableObject.CreateInstance<UITextureAtlas>(), "VehicleName:UITextField", "Status:UILabel", "Target:UIButton", "Type:UILabel", "Owner:UIButton", "VehicleType:UISprite");
		CitizenWorldInfoPanel citizenPanel = ModTests.BuildPanel<CitizenWorldInfoPanel>(p => ModTests.AddChild(ModTests.AddChild(p.gameObject, typeof(UIPanel), "ResidenceRow").gameObject, typeof(UIButton), "Residence"), "PersonName:UITextField", "Status:UILabel", "Target:UIButton", "Occupation:UILabel", "Workplace:UIButton", "Happiness:UISprite", "AgeEducation:UILabel", "Home:UILabel");
		try
		{
			DefaultTool tool = UseTool<DefaultTool>();
			Assert.Empty(TestSetup.ErrorsDuring(delegate
			{
				Click(tool, -1100f, 1200f);
				Assert.True(vehiclePanel.component.isVisible);
				Assert.Equal(Locale.Get("VEHICLE_STATUS_GOINGTO"), vehiclePanel.Find<UILabel>("Status").text);
				Assert.Equal(new InstanceID { Building = target }, vehiclePanel.Find<UIButton>("Target").objectUserData);
				Click(tool, -1100f, 1260f);
				Assert.True(citizenPanel.component.isVisible);
				Assert.Equal(Locale.Get("CITIZEN_STATUS_GOINGTO"), citizenPanel.Find<UILabel>("Status").text);
				Assert.Equal(new InstanceID { Building = target }, citizenPanel.Find<UIButton>("Target").objectUserData);
			}));
		}
		finally
		{
			WorldInfoPanel.HideAllWorldInfoPanels();
			UnityEngine.Object.DestroyImmediate(container);
		}
	}

	// The citizen manager's step on the frame that holds the instance (4096 instances a frame, 16 frames a round).
	private static void StepCitizen(ushort instance)
	{
		CityFixture.Sim(delegate
		{
			SimulationManager sm = Singleton<SimulationManager>.instance;
			sm.m_currentFrameIndex = (sm.m_currentFrameIndex & ~15u) | (uint)(instance >> 12);
			Singleton<CitizenManager>.instance.SimulationStep(1);
		});
	}

	// Naming: the name the building's info panel submits (queued on the simulation as the panel queues it) is kept for
	// the building, an empty one brings the prefab's title back; the selected building is found where it stands,
	// and once bulldozed it is no longer selected, its name is gone and the listeners (the camera) hear of it.
	[Fact]
	public void BuildingNameAndSelectionLastUntilItIsBulldozed()
	{
		BuildingInfo info = MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		InstanceManager im = Singleton<InstanceManager>.instance;
		ushort id = Create(info, Ground(0f, -1200f));
		InstanceID building = default(InstanceID);
		building.Building = id;
		InstanceID changed = building;
		InstanceManager.ChangeAction listener = delegate (InstanceID oldID, InstanceID newID) { if (oldID == building) { changed = newID; } };
		im.m_instanceChanged += listener;
		try
		{
			string title = bm.GetBuildingName(id, InstanceID.Empty);
			Assert.True(Rename(id, "Station One"));
			Assert.Equal("Station One", bm.GetBuildingName(id, InstanceID.Empty));
			Assert.True(Rename(id, ""));
			Assert.Equal(title, bm.GetBuildingName(id, InstanceID.Empty));
			Assert.True(Rename(id, "Station Two"));
			Assert.True(im.SelectInstance(building));
			Vector3 position;
			Quaternion rotation;
			Vector3 size;
			Assert.True(InstanceManager.GetPosition(im.GetSelectedInstance(), out position, out rotation, out size));
			Assert.Equal(bm.m_buildings.m_buffer[id].m_position, position);
			Assert.Equal(new Vector3(16f, 10f, 16f), size);
			Release(id);
			Assert.True(TestSetup.RunUntil(() => changed.IsEmpty, 5f));
			Assert.True(im.GetSelectedInstance().IsEmpty);
			Assert.Null(im.GetName(building));
			Assert.False(Rename(id, "Station Three"));
		}
		finally
		{
			im.m_instanceChanged -= listener;
		}
	}

	private static bool Rename(ushort id, string name)
	{
		AsyncTask<bool> task = Singleton<SimulationManager>.instance.AddAction(Singleton<BuildingManager>.instance.SetBuildingName(id, name));
		Assert.True(TestSetup.RunUntil(() => task.completed, 10f));
		return task.returnValue;
	}

	// Trees and props: the tree tool plants a tree where clicked and charges for it; a click on that tree, on a
	// building or on a road, even at the far end of a long road piece, plants nothing. The prop tool sets a prop down where clicked, turned as the tool is, but
	// not on the tree.
	[Fact]
	public void TreeAndPropToolsPlantWhereNothingStands()
	{
		TreeInfo tree = Make<TreeInfo>(delegate (TreeInfo t)
		{
			t.m_class = Class(ItemClass.Service.Beautification);
			t.m_generatedInfo = ScriptableObject.CreateInstance<TreeInfoGen>();
			t.m_generatedInfo.m_size = new Vector3(4f, 10f, 4f);
			WithMesh(t.gameObject);
		});
		PropInfo prop = Make<PropInfo>(delegate (PropInfo p)
		{
			p.m_class = Class(ItemClass.Service.Beautification);
			p.m_generatedInfo = ScriptableObject.CreateInstance<PropInfoGen>();
			p.m_generatedInfo.m_size = new Vector3(1f, 2f, 1f);
			WithMesh(p.gameObject);
		});
		Properties<TreeProperties>(p => Singleton<TreeManager>.instance.m_properties == p);
		Properties<PropProperties>(p => Singleton<PropManager>.instance.m_properties == p);
		Create(MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2), Ground(600f, -650f));
		LayRoad(MakeRoad(false), Ground(700f, -700f), Ground(700f, -600f));
		LayRoad(MakeRoad(false), Ground(800f, -950f), Ground(800f, -350f), 1);
		TreeManager tm = Singleton<TreeManager>.instance;
		PropManager pm = Singleton<PropManager>.instance;
		TreeTool treeTool = UseTool<TreeTool>();
		treeTool.m_prefab = tree;
		treeTool.m_mode = TreeTool.Mode.Single;
		int trees = tm.m_treeCount;
		int props = pm.m_propCount;
		long cash = m_city.m_economy.LastCashAmount;
		Assert.Equal(ToolBase.ToolErrors.None, Click(treeTool, 650f, -650f));
		Assert.Equal(trees + 1, tm.m_treeCount);
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(treeTool, 650f, -650f));
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(treeTool, 602f, -650f));
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(treeTool, 702f, -650f));
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(treeTool, 802f, -650f));
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(treeTool, 802f, -930f));
		Assert.Equal(trees + 1, tm.m_treeCount);
		CityFixture.EndSlot();
		Assert.Equal(cash - tree.GetConstructionCost(), m_city.m_economy.LastCashAmount);
		PropTool propTool = UseTool<PropTool>();
		propTool.m_prefab = prop;
		propTool.m_mode = PropTool.Mode.Single;
		propTool.m_angle = 90f;
		Assert.Equal(ToolBase.ToolErrors.ObjectCollision, Click(propTool, 650f, -650f));
		Assert.Equal(ToolBase.ToolErrors.None, Click(propTool, 650f, -680f));
		Assert.Equal(props + 1, pm.m_propCount);
		ushort placed = 0;
		for (int i = 1; i < pm.m_props.m_size; i++)
		{
			if (pm.m_props.m_buffer[i].m_flags != 0 && pm.m_props.m_buffer[i].Info == prop)
			{
				placed = (ushort)i;
			}
		}
		Assert.Equal(-680f, pm.m_props.m_buffer[placed].Position.z, 1f);
		Assert.Equal(Mathf.PI / 2f, pm.m_props.m_buffer[placed].Angle, 2);
	}

	internal static void WithMesh(GameObject go)
	{
		go.AddComponent<MeshFilter>().sharedMesh = new Mesh();
		go.AddComponent<MeshRenderer>().sharedMaterial = new Material((Shader)null);
	}
}
