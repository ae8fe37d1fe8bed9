using System;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

// Upgrading a building in place: the festival panel's buttons, and an industry area's level-up.
public class UpgradeTests : CityObjectTests
{
	// A chain of prefabs, level 1 first, each naming the next as its upgrade.
	private static BuildingInfo[] Chain<TAI>(ItemClass.Service service, Action<TAI, BuildingInfo> setUpgrade) where TAI : PlayerBuildingAI
	{
		BuildingInfo[] chain = new BuildingInfo[3];
		for (int i = 2; i >= 0; i--)
		{
			BuildingInfo next = (i < 2) ? chain[i + 1] : null;
			int level = i;
			chain[i] = MakeBuilding<TAI>(service, 2 + i, 2, delegate (BuildingInfo b)
			{
				b.m_class.m_level = (ItemClass.Level)level;
				TAI ai = b.GetComponent<TAI>();
				ai.m_constructionCost = 100 * (level + 1);
				setUpgrade(ai, next);
			});
		}
		return chain;
	}

	// The panel's two buttons queue the upgrade on the simulation thread: the venue becomes the next level's prefab
	// and the player pays that prefab's cost; at the last level there is nothing more to upgrade to.
	[Fact]
	public void FestivalUpgradeButtonsTurnTheVenueIntoTheNextLevelForItsCost()
	{
		BuildingInfo[] chain = Chain<MonumentAI>(ItemClass.Service.Monument, (ai, next) => ai.m_upgradeInfo = next);
		BuildingManager bm = Singleton<BuildingManager>.instance;
		ushort id = Create(chain[0], Ground(-300f, 300f));
		GameObject go = new GameObject("FestivalPanel");
		go.SetActive(false);
		try
		{
			FestivalPanel panel = go.AddComponent<FestivalPanel>();
			InstanceID target = InstanceID.Empty;
			target.Building = id;
			typeof(WorldInfoPanel).GetField("m_InstanceID", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, target);
			foreach (string name in new[] { "m_upgrade1", "m_upgrade2" })
			{
				UIButton button = go.AddComponent<UIButton>();
				button.tooltipBox = go.AddComponent<UIPanel>();
				typeof(FestivalPanel).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(panel, button);
			}
			long cash = m_city.m_economy.LastCashAmount;
			panel.UpgradeToLevel2();
			CityFixture.Sim(delegate { });
			Assert.Equal(chain[1], bm.m_buildings.m_buffer[id].Info);
			Assert.Equal(3, bm.m_buildings.m_buffer[id].Width);
			Assert.Equal(1, bm.m_buildings.m_buffer[id].m_level);
			Assert.Equal(cash - chain[1].GetConstructionCost(), m_city.m_economy.LastCashAmount);
			panel.UpgradeToLevel3();
			CityFixture.Sim(delegate { });
			Assert.Equal(chain[2], bm.m_buildings.m_buffer[id].Info);
			Assert.Equal(cash - chain[1].GetConstructionCost() - chain[2].GetConstructionCost(), m_city.m_economy.LastCashAmount);
			panel.UpgradeToLevel3();
			CityFixture.Sim(delegate { });
			Assert.Equal(chain[2], bm.m_buildings.m_buffer[id].Info);
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(go);
		}
	}

	// An industry area's buildings turn into their next level, free of charge, each once as the area reaches level 3
	// and again at 5, and at no other level.
	[Fact]
	public void IndustryBuildingsUpgradeOnceAsTheirAreaReachesLevelThreeAndFive()
	{
		BuildingInfo[] industry = Chain<IndustryBuildingAI>(ItemClass.Service.PlayerIndustry, (ai, next) => ai.m_upgradeInfo = next);
		BuildingInfo[] warehouse = Chain<WarehouseAI>(ItemClass.Service.PlayerIndustry, (ai, next) => ai.m_upgradeInfo = next);
		DistrictManager dm = Singleton<DistrictManager>.instance;
		BuildingManager bm = Singleton<BuildingManager>.instance;
		// The middle of a cell of the park grid (19.2 units a cell).
		Vector3 position = Ground(-585.6f, -585.6f);
		int x = (int)(position.x / 19.2f + 256f);
		int z = (int)(position.z / 19.2f + 256f);
		byte park = 0;
		CityFixture.Sim(delegate
		{
			// A loaded city's guides, which making an area disables.
			dm.UpdateData(SimulationManager.UpdateMode.LoadGame);
			Assert.True(dm.CreatePark(out park, DistrictPark.ParkType.Farming, DistrictPark.ParkLevel.Level1));
			dm.ModifyParkCell(x, z, new DistrictManager.Cell { m_district1 = park, m_alpha1 = 255 });
		});
		try
		{
			ushort a = Create(industry[0], position);
			ushort b = Create(warehouse[0], position + new Vector3(0f, 0f, 5f));
			long cash = m_city.m_economy.LastCashAmount;
			int[] expected = { 0, 0, 1, 1, 2 };
			for (int level = 2; level <= 5; level++)
			{
				CityFixture.Sim(() => dm.m_parks.m_buffer[park].LevelUp(park));
				Assert.Equal((DistrictPark.ParkLevel)level, dm.m_parks.m_buffer[park].m_parkLevel);
				Assert.Equal(industry[expected[level - 1]], bm.m_buildings.m_buffer[a].Info);
				Assert.Equal(warehouse[expected[level - 1]], bm.m_buildings.m_buffer[b].Info);
			}
			Assert.Equal(cash, m_city.m_economy.LastCashAmount);
		}
		finally
		{
			CityFixture.Sim(() => dm.ModifyParkCell(x, z, default(DistrictManager.Cell)));
		}
	}
}
