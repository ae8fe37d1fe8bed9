using System;
using System.Collections.Generic;
using ColossalFramework;
using UnityEngine;
using Xunit;
using Lvl = ItemClass.Level;
using Resource = EconomyManager.Resource;
using Service = ItemClass.Service;
using Sub = ItemClass.SubService;

// Milestones and unlocking in a city in play: the unlock properties as a level's scene gives them, handed to the unlock
// manager by the loading queue, and a new game's milestones. The properties go again at the end.
public class ProgressTests : IDisposable
{
	private readonly CityFixture m_city = new CityFixture();

	private readonly GameObject m_go;

	private readonly UnlockProperties m_unlock;

	public ProgressTests()
	{
		m_go = new GameObject("Unlock Properties");
		m_go.SetActive(false);
		m_unlock = m_go.AddComponent<UnlockProperties>();
	}

	public void Dispose()
	{
		UnityEngine.Object.DestroyImmediate(m_go);
		m_city.Dispose();
	}

	internal static T Milestone<T>(string name) where T : MilestoneInfo
	{
		T milestone = ScriptableObject.CreateInstance<T>();
		milestone.name = name;
		milestone.m_name = name;
		return milestone;
	}

	private UnlockManager StartGame()
	{
		UnlockManager um = UnlockManager.instance;
		m_go.SetActive(true);
		Assert.True(TestSetup.RunUntil(() => um.m_properties == m_unlock, 5f));
		CityFixture.Sim(delegate
		{
			um.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
			um.LateUpdateData(SimulationManager.UpdateMode.NewGameFromMap);
		});
		return um;
	}

	// The unlock manager's step on the first frame of a slot, where it checks the current milestone.
	private static void Check(uint frames = 0)
	{
		CityFixture.Sim(delegate
		{
			SimulationManager sm = SimulationManager.instance;
			sm.m_currentFrameIndex = ((sm.m_currentFrameIndex + 255) & ~255u) + frames;
			UnlockManager.instance.SimulationStep(1);
			sm.m_currentFrameIndex++;
		});
	}

	// The progression: the current milestone is checked every slot; when it passes it pays its reward, unlocks its
	// feature and is announced, and the next one becomes current; once all have passed none is current and the
	// unlocking panel reads the progress as complete.
	[Fact]
	public void ProgressionMilestonesPassInTurn()
	{
		StatisticMilestone town = Milestone<StatisticMilestone>("Little Town");
		town.m_value = StatisticType.PlayerMoney;
		town.m_targetLatestInt = 1500000;
		town.m_rewardCash = 2000;
		TimeMilestone later = Milestone<TimeMilestone>("Later Town");
		later.m_targetGameWeeks = 1;
		town.m_nextMilestone = later;
		later.m_prevMilestone = town;
		m_unlock.m_progressionMilestones = new MilestoneInfo[] { town, later };
		m_unlock.m_FeatureMilestones = new MilestoneInfo[(int)UnlockManager.Feature.Count];
		m_unlock.m_FeatureMilestones[(int)UnlockManager.Feature.Loans] = town;
		UnlockManager um = StartGame();
		List<MilestoneInfo> unlocked = new List<MilestoneInfo>();
		UnlockManager.MilestoneUnlockedHandler handler = unlocked.Add;
		um.EventMilestoneUnlocked += handler;
		UnlockingPanel panel = new GameObject("UnlockingPanel").AddComponent<UnlockingPanel>();
		try
		{
			Check();
			Assert.Same(town, um.GetCurrentMilestone());
			Assert.False(um.Unlocked(UnlockManager.Feature.Loans));
			Assert.True(panel.milestoneProgress < 1f);
			EconomyManager em = m_city.m_economy;
			CityFixture.Sim(() => em.AddResource(Resource.PublicIncome, 600000, Service.Road, Sub.None, Lvl.None));
			CityFixture.EndSlot();
			Check();
			Assert.Equal(new MilestoneInfo[] { town }, unlocked);
			Assert.True(um.Unlocked(UnlockManager.Feature.Loans));
			Assert.Equal(1600000 + 200000, em.InternalCashAmount);
			Assert.Same(later, um.GetCurrentMilestone());
			Check();
			Check(4096);
			Assert.Equal(new MilestoneInfo[] { town, later }, unlocked);
			Assert.Null(um.GetCurrentMilestone());
			Assert.Equal(1f, panel.milestoneProgress);
		}
		finally
		{
			um.EventMilestoneUnlocked -= handler;
			UnityEngine.Object.DestroyImmediate(panel.gameObject);
		}
	}

	// A combined milestone passes once enough of its required milestones have passed and its forbidden ones haven't,
	// for its delay; a forbidden one passing starts the wait again. The required ones, passed by the game, are
	// announced as they pass.
	[Fact]
	public void CombinedMilestoneWaitsForItsRequirementsAndItsDelay()
	{
		ManualMilestone a = Milestone<ManualMilestone>("A");
		ManualMilestone b = Milestone<ManualMilestone>("B");
		ManualMilestone c = Milestone<ManualMilestone>("C");
		ManualMilestone forbidden = Milestone<ManualMilestone>("F");
		CombinedMilestone combined = Milestone<CombinedMilestone>("Two of three");
		combined.m_requirePassed = new MilestoneInfo[] { a, b, c };
		combined.m_requirePassedLimit = 2;
		combined.m_forbidPassed = new MilestoneInfo[] { forbidden };
		combined.m_delayWeeks = 1;
		m_unlock.m_progressionMilestones = new MilestoneInfo[] { combined };
		UnlockManager um = StartGame();
		List<MilestoneInfo> unlocked = new List<MilestoneInfo>();
		UnlockManager.MilestoneUnlockedHandler handler = unlocked.Add;
		um.EventMilestoneUnlocked += handler;
		try
		{
			CityFixture.Sim(delegate
			{
				a.Unlock();
				b.Unlock();
			});
			Assert.Equal(new MilestoneInfo[] { a, b }, unlocked);
			Check();
			Check(2048);
			Assert.False(combined.IsPassed());
			CityFixture.Sim(forbidden.Unlock);
			Check(2048);
			Assert.False(combined.IsPassed());
			CityFixture.Sim(forbidden.Relock);
			Check();
			Check(4096);
			Assert.True(combined.IsPassed());
			Assert.Contains(combined, unlocked);
		}
		finally
		{
			um.EventMilestoneUnlocked -= handler;
		}
	}

	// A tax milestone passes while every zone's rate is within its range; one that subtracts the residential rates
	// wants the others within its range of them.
	[Theory]
	[InlineData(0, 10, false, 9, true)]
	[InlineData(0, 10, false, 12, false)]
	[InlineData(-1, 1, true, 9, true)]
	[InlineData(-1, 1, true, 12, false)]
	public void TaxMilestoneChecksTheZonesRates(int min, int max, bool subtractResidential, int residentialRate, bool passed)
	{
		TaxMilestone taxes = Milestone<TaxMilestone>("Taxes");
		taxes.m_minTaxes = min;
		taxes.m_maxTaxes = max;
		taxes.m_subtractResidential = subtractResidential;
		taxes.m_residential = !subtractResidential;
		m_unlock.m_progressionMilestones = new MilestoneInfo[] { taxes };
		UnlockManager um = StartGame();
		m_city.m_economy.SetTaxRate(Service.Residential, Sub.None, Lvl.None, residentialRate);
		Check();
		Assert.Equal(passed, taxes.IsPassed());
	}

	// The mod API's milestones: a mod lists the milestones by name and unlocks one by its name, which pays its
	// reward; an unknown name changes nothing.
	[Fact]
	public void ModUnlocksAMilestoneByName()
	{
		StatisticMilestone town = Milestone<StatisticMilestone>("Mod Town");
		town.m_value = StatisticType.PlayerMoney;
		town.m_targetLatestInt = 100000000;
		town.m_rewardCash = 10;
		m_unlock.m_progressionMilestones = new MilestoneInfo[] { town };
		UnlockManager um = StartGame();
		ICities.IMilestones milestones = um.m_MilestonesWrapper;
		Assert.Contains("Mod Town", milestones.EnumerateMilestones());
		CityFixture.Sim(() => milestones.UnlockMilestone("No Such Town"));
		Assert.False(town.IsPassed());
		CityFixture.Sim(() => milestones.UnlockMilestone("Mod Town"));
		Assert.True(town.IsPassed());
		Assert.Equal(1000000 + 1000, m_city.m_economy.InternalCashAmount);
	}

	// A building count milestone of any service counts the city's service buildings, but not its parks.
	[Fact]
	public void BuildingCountMilestoneCountsServiceBuildings()
	{
		BuildingTests.EnsureManagers();
		BuildingCountMilestone count = Milestone<BuildingCountMilestone>("Two services");
		count.m_service = Service.None;
		count.m_targetCount = 2;
		m_unlock.m_progressionMilestones = new MilestoneInfo[] { count };
		StartGame();
		BuildingInfo clinic = BuildingTests.MakeBuilding<PlayerBuildingAI>(Service.HealthCare, 2, 2);
		BuildingInfo park = BuildingTests.MakeBuilding<PlayerBuildingAI>(Service.Beautification, 2, 2);
		List<ushort> built = new List<ushort>();
		try
		{
			built.Add(BuildingTests.Create(clinic, BuildingTests.Ground(-200f, 0f)));
			built.Add(BuildingTests.Create(park, BuildingTests.Ground(200f, 0f)));
			Check();
			Assert.Equal(1, count.GetData().m_progress);
			built.Add(BuildingTests.Create(clinic, BuildingTests.Ground(0f, 200f)));
			Check();
			Assert.True(count.IsPassed());
		}
		finally
		{
			built.ForEach(BuildingTests.Release);
			BuildingTests.Destroy(clinic);
			BuildingTests.Destroy(park);
		}
	}
}
