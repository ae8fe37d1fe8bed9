using System.Collections;
using System.Collections.Generic;
using System.IO;
using ColossalFramework;
using ColossalFramework.Packaging;
using UnityEngine;
using Xunit;

// The map's land: zoning, buying tiles, natural and immaterial resources, info views.
public class ZoneTests : System.IDisposable
{
	public void Dispose()
	{
		DistrictTests.Restore();
	}

	[Fact]
	public void ZoningPaintsTheCellsUnderTheBrush()
	{
		ZoneTool tool = DistrictTests.UseTool<ZoneTool>();
		ZoneManager zm = ZoneManager.instance;
		ushort block = 0;
		ushort edge = 0;
		// Blocks of four rows beside a road running along z, as the road AI lays them (angle 0: columns go along x
		// away from the road, rows along -z); the second lies across the start tile's edge at x = 960.
		Vector3 position = new Vector3(-200f, 0f, -300f);
		DistrictTests.Sim(delegate
		{
			Assert.True(zm.CreateBlock(out block, ref SimulationManager.instance.m_randomizer, position, 0f, 4, 8, SimulationManager.instance.m_currentBuildIndex));
			Assert.True(zm.CreateBlock(out edge, ref SimulationManager.instance.m_randomizer, new Vector3(980f, 0f, -300f), 0f, 4, 8, SimulationManager.instance.m_currentBuildIndex));
			zm.SimulationStep(0);
		});
		try
		{
			// The cells of four rows and four columns (a byte a row) that can be zoned: only the column within the
			// owned land on the second block.
			Assert.Equal(0x0F0F0F0FUL, zm.m_blocks.m_buffer[block].m_valid & 0x0F0F0F0FUL);
			Assert.Equal(0x01010101UL, zm.m_blocks.m_buffer[edge].m_valid & 0x0F0F0F0FUL);
			tool.m_zone = ItemClass.Zone.ResidentialLow;
			tool.m_brushSize = 6f;
			// The centre of cell (column 0, row 1).
			Vector3 cell = position + new Vector3(-3.5f * 8f, 0f, 2.5f * 8f);
			DistrictTests.PointAt(cell);
			DistrictTests.Step(tool);
			DistrictTests.Stroke(tool, 0);
			ZoneBlock data = zm.m_blocks.m_buffer[block];
			Assert.Equal(ItemClass.Zone.ResidentialLow, data.GetZone(0, 1));
			Assert.Equal(ItemClass.Zone.Unzoned, data.GetZone(3, 1));
			Assert.Equal(ItemClass.Zone.Unzoned, data.GetZone(0, 3));
			DistrictTests.Stroke(tool, 1);
			Assert.Equal(ItemClass.Zone.Unzoned, zm.m_blocks.m_buffer[block].GetZone(0, 1));
		}
		finally
		{
			DistrictTests.Sim(delegate
			{
				zm.ReleaseBlock(block);
				zm.ReleaseBlock(edge);
			});
		}
	}

	// A city continued from its save has the level's zoned prefabs in its growth lists. Zoned land along a road grows
	// a home on one side and a shop on the other as the demand allows, on lots that don't overlap; once built,
	// households move into the home, its adults take the shop's jobs, and the city's figures count them and what the
	// buildings draw. Each step of the home asks the mod's level-up extension, and the home levels up when the
	// extension says it is due. Bulldozed, it frees its cells.
	[Fact]
	public void ZonedLandGrowsHomesAndJobsThatFillAndLevelUp()
	{
		string mod = LoadingTests.InstallProbeMod();
		string file = Path.Combine(TestSetup.dataPath, "growville.ccs");
		ZoneManager zm = ZoneManager.instance;
		BuildingManager bm = BuildingManager.instance;
		List<BuildingInfo> prefabs = new List<BuildingInfo>();
		NetInfo road = null;
		List<string> errors = new List<string>();
		Application.LogCallback hook = delegate (string message, string stack, LogType type)
		{
			if (type == LogType.Error || type == LogType.Exception)
			{
				lock (errors)
				{
					errors.Add(message);
				}
			}
		};
		try
		{
			LoadingTests.NewGameWithMod("Growville", mod);
			// Saved on the simulation thread: an action queued once the file is begun runs after the save's.
			Assert.NotNull(LoadingManager.instance.SaveLevel(file));
			Assert.True(TestSetup.RunUntil(() => File.Exists(file), 10f));
			CityFixture.Sim(delegate { });
			GameLevel.ToMainMenu();
			// The level's zoned prefabs of 2 by 2 cells: homes of the first two levels and a shop.
			foreach (ItemClass.Level level in new[] { ItemClass.Level.Level1, ItemClass.Level.Level2 })
			{
				prefabs.Add(CityObjectTests.MakeBuilding<ResidentialBuildingAI>(ItemClass.Service.Residential, 2, 2, b => Zoned(b, ItemClass.SubService.ResidentialLow, level)));
			}
			prefabs.Add(CityObjectTests.MakeBuilding<PrivateBuildingAI>(ItemClass.Service.Commercial, 2, 2, b => Zoned(b, ItemClass.SubService.CommercialLow, ItemClass.Level.Level1)));
			GameLevel.Load(new Package.Asset(string.Empty, file, Package.AssetType.Data, false), new SimulationMetaData { m_CityName = "Growville", m_updateMode = SimulationManager.UpdateMode.LoadGame });
			Application.logMessageReceivedThreaded += hook;
			// The city's randomizer comes seeded from the clock; a fixed seed gives the same lots on each run, and so
			// the same buildings sharing the building manager's steps below.
			CityFixture.Sim(() => SimulationManager.instance.m_randomizer.seed = 1UL);
			// A road the city's empty purse pays for.
			road = CityObjectTests.MakeRoad(true);
			road.GetComponent<RoadAI>().m_constructionCost = 0;
			Object.DontDestroyOnLoad(road.gameObject);
			ushort segment = CityObjectTests.LayRoad(road, CityObjectTests.Ground(-100f, 0f), CityObjectTests.Ground(100f, 0f));
			// Service buildings at the road's ends bring the power lines that make the land near them a good place.
			prefabs.Add(CityObjectTests.MakeBuilding<PlayerBuildingAI>(ItemClass.Service.FireDepartment, 2, 2, b => Object.DontDestroyOnLoad(b.gameObject)));
			CityObjectTests.Create(prefabs[3], CityObjectTests.Ground(-124f, 0f));
			CityObjectTests.Create(prefabs[3], CityObjectTests.Ground(124f, 0f));
			ushort home = 0;
			ushort shop = 0;
			ushort[] blocks = null;
			CityFixture.Sim(delegate
			{
				NetSegment data = NetManager.instance.m_segments.m_buffer[segment];
				blocks = new[] { data.m_blockStartLeft, data.m_blockEndLeft, data.m_blockStartRight, data.m_blockEndRight };
				for (int i = 0; i < blocks.Length; i++)
				{
					for (int z = 0; z < zm.m_blocks.m_buffer[blocks[i]].RowCount; z++)
					{
						for (int x = 0; x < 4; x++)
						{
							zm.m_blocks.m_buffer[blocks[i]].SetZone(x, z, zm.m_blocks.m_buffer[blocks[i]].m_position.z > 0f ? ItemClass.Zone.ResidentialLow : ItemClass.Zone.CommercialLow);
						}
					}
					zm.m_blocks.m_buffer[blocks[i]].RefreshZoning(blocks[i]);
				}
				// The developer panel's full demand, taken up on the zone manager's demand update (each 256 frames):
				// before the land grows, and again once it has, as each building grown takes from it (households move
				// into a home as often as the demand says).
				zm.m_fullDemand = true;
				uint frame = SimulationManager.instance.m_currentFrameIndex;
				System.Action updateDemand = delegate
				{
					SimulationManager.instance.m_currentFrameIndex = frame & ~255u;
					zm.SimulationStep(1);
					SimulationManager.instance.m_currentFrameIndex = frame;
				};
				updateDemand();
				for (int step = 0; step < 100 && (home == 0 || shop == 0); step++)
				{
					// After a build the zone manager waits for the building and zone managers' updates, which take the
					// new lot's cells in the blocks under it.
					for (int i = 0; i < blocks.Length; i++)
					{
						zm.m_blocks.m_buffer[blocks[i]].SimulationStep(blocks[i]);
						bm.SimulationStep(0);
						zm.SimulationStep(0);
					}
					for (int b = 1; b < bm.m_buildings.m_size; b++)
					{
						if (bm.m_buildings.m_buffer[b].m_flags != Building.Flags.None && bm.m_buildings.m_buffer[b].Info == prefabs[0])
						{
							home = (ushort)b;
						}
						else if (bm.m_buildings.m_buffer[b].m_flags != Building.Flags.None && bm.m_buildings.m_buffer[b].Info == prefabs[2])
						{
							shop = (ushort)b;
						}
					}
				}
				updateDemand();
			});
			Assert.NotEqual(0, home);
			Assert.NotEqual(0, shop);
			// No lot grew on cells another holds.
			int taken;
			int lots;
			Cells(blocks, out taken, out lots);
			Assert.Equal(lots, taken);
			// Built over eight steps; on the next a household moves in, and on the one after its adults seek work.
			for (int i = 0; i < 10; i++)
			{
				CityObjectTests.Step(home);
				CityObjectTests.Step(shop);
			}
			Assert.NotEqual(Building.Flags.None, bm.m_buildings.m_buffer[home].m_flags & Building.Flags.Completed);
			// A period of the transfer manager matches the job seekers with the shop's free places.
			CityFixture.Sim(delegate
			{
				uint frame = SimulationManager.instance.m_currentFrameIndex;
				for (uint f = 0; f < 256; f++)
				{
					SimulationManager.instance.m_currentFrameIndex = (frame & ~255u) | f;
					TransferManager.instance.SimulationStep(1);
				}
				SimulationManager.instance.m_currentFrameIndex = frame;
			});
			CityObjectTests.CloseCityPeriod();
			CityObjectTests.Step(home);
			CityObjectTests.Step(shop);
			District city = CityObjectTests.CloseCityPeriod();
			Assert.True(city.m_populationData.m_finalCount > 0);
			Assert.True(city.m_residentialData.m_finalAliveCount > 0);
			Assert.Equal(2u, city.m_commercialData.m_finalAliveCount);
			// Homes and shops draw electricity and water, counted in the city's figures of their zones; with no power
			// plant or pumping station in the city, the home lacks both.
			Assert.True(city.m_residentialConsumption.m_finalElectricityConsumption > 0 && city.m_residentialConsumption.m_finalWaterConsumption > 0);
			Assert.True(city.m_commercialConsumption.m_finalElectricityConsumption > 0 && city.m_commercialConsumption.m_finalWaterConsumption > 0);
			Assert.Equal(Notification.Problem.Electricity | Notification.Problem.Water, bm.m_buildings.m_buffer[home].m_problems & (Notification.Problem.Electricity | Notification.Problem.Water));
			Assert.True(LevelUpProbeBase.asked > 0);
			LevelUpProbeBase.due = true;
			CityObjectTests.Step(home);
			Assert.Equal(prefabs[1], bm.m_buildings.m_buffer[home].Info);
			Assert.Equal(1, bm.m_buildings.m_buffer[home].m_level);
			// Bulldozed, the home frees its cells for the next building.
			AssetTests.Click(CityObjectTests.UseTool<BulldozeTool>(), bm.m_buildings.m_buffer[home].m_position.x, bm.m_buildings.m_buffer[home].m_position.z);
			CityFixture.Sim(delegate { });
			Assert.Equal(Building.Flags.None, bm.m_buildings.m_buffer[home].m_flags);
			Cells(blocks, out taken, out lots);
			Assert.Equal(lots, taken);
		}
		finally
		{
			Application.logMessageReceivedThreaded -= hook;
			LevelUpProbeBase.due = false;
			zm.m_fullDemand = false;
			// What the city grew goes again with its residents, as the next level may start without data.
			CityFixture.Sim(delegate
			{
				CitizenManager cm = CitizenManager.instance;
				for (uint i = 1; i < cm.m_citizens.m_size; i++)
				{
					if (cm.m_citizens.m_buffer[i].m_flags != Citizen.Flags.None && prefabs.Contains(bm.m_buildings.m_buffer[cm.m_citizens.m_buffer[i].m_homeBuilding].Info))
					{
						cm.ReleaseCitizen(i);
					}
				}
				CityObjectTests.ReleaseAll();
			});
			GameLevel.ToMainMenu();
			List<PrefabInfo> made = new List<PrefabInfo>(prefabs);
			if (road != null)
			{
				made.Add(road);
			}
			foreach (PrefabInfo info in made)
			{
				CityObjectTests.Destroy(info);
				Object.DestroyImmediate(info.gameObject);
			}
			LoadingTests.RemoveProbeMod(mod);
			File.Delete(file);
		}
		Assert.Empty(errors);
	}

	// The cells of the blocks that buildings take, and the cells of the lots grown there.
	private static void Cells(ushort[] blocks, out int taken, out int lots)
	{
		taken = 0;
		lots = 0;
		foreach (ushort block in blocks)
		{
			taken += System.Numerics.BitOperations.PopCount(ZoneManager.instance.m_blocks.m_buffer[block].m_occupied1);
		}
		BuildingManager bm = BuildingManager.instance;
		for (int b = 1; b < bm.m_buildings.m_size; b++)
		{
			if (bm.m_buildings.m_buffer[b].m_flags != Building.Flags.None && bm.m_buildings.m_buffer[b].Info.m_buildingAI is PrivateBuildingAI)
			{
				lots += bm.m_buildings.m_buffer[b].Width * bm.m_buildings.m_buffer[b].Length;
			}
		}
	}

	// A zoned prefab of the level, kept from level to level.
	private static void Zoned(BuildingInfo info, ItemClass.SubService subService, ItemClass.Level level)
	{
		info.m_class.m_subService = subService;
		info.m_class.m_level = level;
		info.m_placementStyle = ItemClass.Placement.Automatic;
		Object.DontDestroyOnLoad(info.gameObject);
	}

	[Fact]
	public void BuyingATileTakesItsPriceAndUnlocksIt()
	{
		DistrictTests.LevelReady();
		GameAreaManager gam = GameAreaManager.instance;
		EconomyManager em = EconomyManager.instance;
		GameAreaTool tool = DistrictTests.UseTool<GameAreaTool>();
		GameObject go = new GameObject("Game Area Properties");
		go.SetActive(false);
		GameAreaProperties properties = go.AddComponent<GameAreaProperties>();
		properties.m_baseAreaPrices = new[] { 400000, 600000 };
		properties.m_buildableAreaPrice = 100000;
		long price = 0;
		try
		{
			DistrictTests.Sim(delegate
			{
				gam.InitializeProperties(properties);
				gam.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
				price = gam.CalculateTilePrice(13);
				em.StartMoney = price - 1;
				em.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
			});
			Assert.InRange(price, 400000, 500000);
			Assert.True(gam.CanUnlock(3, 2));
			Assert.False(gam.CanUnlock(4, 2));
			// The tile panel's purchase button: the tool's UnlockArea on the simulation thread.
			Buy(tool, 13);
			Assert.False(gam.IsUnlocked(3, 2));
			Assert.Equal(price - 1, em.InternalCashAmount);

			DistrictTests.Sim(delegate
			{
				em.StartMoney = 2 * price;
				em.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
			});
			Buy(tool, 13);
			Assert.True(gam.IsUnlocked(3, 2));
			Assert.Equal(2, gam.m_areaCount);
			Assert.Equal(price, em.InternalCashAmount);
			Assert.True(gam.CanUnlock(4, 2));
			// The next tile costs the next base price.
			Assert.True(gam.CalculateTilePrice(14) > price);
		}
		finally
		{
			DistrictTests.Sim(delegate
			{
				gam.DestroyProperties(properties);
				gam.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
			});
			Object.Destroy(go);
		}
	}

	private static void Buy(GameAreaTool tool, int index)
	{
		AsyncTask task = SimulationManager.instance.AddAction(tool.UnlockArea(index));
		Assert.True(TestSetup.RunUntil(() => task.completedOrFailed, 10f));
		Assert.False(task.failed);
	}

	[Fact]
	public void NaturalResourcesAreCountedPerTileAndExtracted()
	{
		// A game in play: the tool controller in game mode.
		DistrictTests.UseTool<DefaultTool>();
		NaturalResourceManager nrm = NaturalResourceManager.instance;
		SimulationManager sm = SimulationManager.instance;
		Vector3 p = new Vector3(200f, 0f, 300f);
		uint oreBefore = 0;
		uint oreAfter = 0;
		int fetched = 0;
		int left = 0;
		uint frame = sm.m_currentFrameIndex;
		DistrictTests.Sim(delegate
		{
			// What an ore deposit puts in the map; the extractor takes from it.
			nrm.TryDumpResource(NaturalResourceManager.Resource.Ore, 2000, 2000, p, 40f);
			int placed = nrm.CountResource(NaturalResourceManager.Resource.Ore, p, 100f);
			fetched = nrm.TryFetchResource(NaturalResourceManager.Resource.Ore, 100, 100, p, 100f);
			left = placed - nrm.CountResource(NaturalResourceManager.Resource.Ore, p, 100f);
			// A full pass over the map (1024 frames) gathers each tile's amounts; the next pass publishes them.
			uint ore;
			uint oil;
			uint forest;
			uint fertility;
			uint water;
			nrm.GetTileResources(2, 2, out oreBefore, out oil, out forest, out fertility, out water);
			for (uint f = 0; f <= 1024; f++)
			{
				sm.m_currentFrameIndex = f;
				nrm.SimulationStep(1);
			}
			nrm.GetTileResources(2, 2, out oreAfter, out oil, out forest, out fertility, out water);
			sm.m_currentFrameIndex = frame;
			nrm.TryFetchResource(NaturalResourceManager.Resource.Ore, 100000, 100000, p, 200f);
		});
		Assert.True(fetched > 0);
		Assert.Equal(fetched, left);
		Assert.True(oreAfter > oreBefore);
	}

	[Fact]
	public void ImmaterialResourcesAreReadBackAfterTheirRowIsStepped()
	{
		DistrictTests.UseTool<DefaultTool>();
		ImmaterialResourceManager irm = ImmaterialResourceManager.instance;
		SimulationManager sm = SimulationManager.instance;
		// One row of the grid: p on the start tile, q on a tile not bought.
		Vector3 p = new Vector3(100f, 0f, 100f);
		Vector3 q = new Vector3(1500f, 0f, 100f);
		uint row = (uint)(p.z / ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE + 128f);
		uint frame = sm.m_currentFrameIndex;
		int health = 0;
		int landValue = 0;
		int outside = 0;
		int after = 0;
		DistrictTests.Sim(delegate
		{
			// The row's pass first takes what other sources added, so only the test's sources are read back.
			sm.m_currentFrameIndex = row;
			irm.SimulationStep(1);
			irm.AddResource(ImmaterialResourceManager.Resource.HealthCare, 100, p, 60f);
			irm.AddResource(ImmaterialResourceManager.Resource.HealthCare, 100, q, 60f);
			sm.m_currentFrameIndex = row + 256;
			irm.SimulationStep(1);
			irm.CheckLocalResource(ImmaterialResourceManager.Resource.HealthCare, p, out health);
			irm.CheckLocalResource(ImmaterialResourceManager.Resource.LandValue, p, out landValue);
			irm.CheckLocalResource(ImmaterialResourceManager.Resource.LandValue, q, out outside);
			// A source that doesn't add again before the next pass is gone from the map.
			sm.m_currentFrameIndex = row + 512;
			irm.SimulationStep(1);
			irm.CheckLocalResource(ImmaterialResourceManager.Resource.HealthCare, p, out after);
			sm.m_currentFrameIndex = frame;
		});
		Assert.Equal(100, health);
		Assert.Equal(5, landValue);
		Assert.Equal(0, outside);
		Assert.Equal(0, after);
	}

	[Fact]
	public void InfoViewsTurnTheirMapsOnAndOff()
	{
		DistrictTests.LevelReady();
		InfoManager im = InfoManager.instance;
		DistrictManager dm = DistrictManager.instance;
		ImmaterialResourceManager irm = ImmaterialResourceManager.instance;
		GameObject go = new GameObject("Immaterial Resource Properties");
		go.SetActive(false);
		ImmaterialResourceProperties properties = go.AddComponent<ImmaterialResourceProperties>();
		properties.m_resourceColors = new Color[ImmaterialResourceManager.RESOURCE_COUNT];
		irm.InitializeProperties(properties);
		// The info views panel: the player's choice, which the current tool then leaves alone.
		ToolBase.OverrideInfoMode = true;
		try
		{
			im.SetCurrentMode(InfoManager.InfoMode.Districts, InfoManager.SubInfoMode.Default);
			Assert.Equal(InfoManager.InfoMode.Districts, im.NextMode);
			DistrictTests.ApplyInfoMode();
			Assert.Equal(InfoManager.InfoMode.Districts, im.CurrentMode);
			Assert.True(dm.DistrictsInfoVisible);
			im.SetCurrentMode(InfoManager.InfoMode.LandValue, InfoManager.SubInfoMode.Default);
			DistrictTests.ApplyInfoMode();
			Assert.False(dm.DistrictsInfoVisible);
			Assert.Equal(ImmaterialResourceManager.Resource.LandValue, irm.ResourceMapVisible);
			im.SetCurrentMode(InfoManager.InfoMode.None, InfoManager.SubInfoMode.Default);
			DistrictTests.ApplyInfoMode();
			Assert.Equal(InfoManager.InfoMode.None, im.CurrentMode);
			Assert.Equal(ImmaterialResourceManager.Resource.None, irm.ResourceMapVisible);
		}
		finally
		{
			ToolBase.OverrideInfoMode = false;
			irm.DestroyProperties(properties);
			Object.Destroy(go);
		}
	}
}
