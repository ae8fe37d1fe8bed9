using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.ExceptionServices;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using UnityEngine;
using Xunit;
using Lvl = ItemClass.Level;
using Resource = EconomyManager.Resource;
using Service = ItemClass.Service;
using Sub = ItemClass.SubService;

// A city in play for each test: the game's tool controller in game mode, the economy's properties as the game scene
// gives them, and a fresh economy and statistics as a new game from a map starts them. The simulation is paused so
// only the test's own steps move the economy; the properties go again at the end.
public class CityFixture : IDisposable
{
	private readonly GameObject m_properties;

	private readonly bool m_paused;

	private readonly bool m_madeMetaData;

	private readonly uint m_frame;

	public readonly EconomyManager m_economy;

	public CityFixture()
	{
		QualitySettings.vSyncCount = 0;
		// The main thread's dispatcher and the managers are made on the main thread, as the game's start makes them;
		// the simulation thread's first step opens a terrain update.
		ColossalFramework.Threading.ThreadHelper.BindMainThread();
		TerrainManager.Ensure();
		if (ToolManager.instance.m_properties == null)
		{
			GameObject go = new GameObject("Tool Controller");
			go.SetActive(false);
			ToolController controller = go.AddComponent<ToolController>();
			controller.m_brushMaterial = new Material((Shader)null);
			go.AddComponent<DefaultTool>();
			go.SetActive(true);
		}
		StatisticsManager.Ensure();
		UnlockManager.Ensure();
		GuideManager.Ensure();
		DistrictManager.Ensure();
		PluginManager.Ensure();
		m_economy = EconomyManager.instance;
		m_properties = new GameObject("Economy Properties");
		m_properties.SetActive(false);
		EconomyProperties properties = m_properties.AddComponent<EconomyProperties>();
		EconomyManager.LoanInfo[] offer = { new EconomyManager.LoanInfo { m_amount = 10000, m_interest = 5, m_length = 10 } };
		properties.m_banks = new[] { new EconomyManager.Bank { m_bankName = "First", m_loanOffers = offer } };
		properties.m_bailoutAmount = 500000;
		properties.m_bailoutLimit = 0;
		properties.m_maxBailoutCount = 1;
		m_properties.SetActive(true);
		Assert.True(TestSetup.RunUntil(() => m_economy.m_properties == properties, 5f));
		// A game's metadata, as a level's start gives it.
		if (SimulationManager.instance.m_metaData == null)
		{
			SimulationManager.instance.m_metaData = new SimulationMetaData { m_disableAchievements = SimulationMetaData.MetaBool.False };
			m_madeMetaData = true;
		}
		m_paused = SimulationManager.instance.SimulationPaused;
		SimulationManager.instance.SimulationPaused = true;
		m_frame = SimulationManager.instance.m_currentFrameIndex;
		NewGame(1000000);
	}

	public void NewGame(long money)
	{
		EconomyManager em = m_economy;
		Sim(delegate
		{
			if (em.m_EconomyWrapper == null)
			{
				em.m_EconomyWrapper = new EconomyWrapper(em);
			}
			em.StartMoney = money;
			em.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
			StatisticsManager.instance.UpdateData(SimulationManager.UpdateMode.NewGameFromMap);
		});
	}

	public void Dispose()
	{
		UnityEngine.Object.DestroyImmediate(m_properties);
		// The frame the tests moved goes back: a level started without data keeps it, and its water would be behind.
		Sim(() => SimulationManager.instance.m_currentFrameIndex = m_frame);
		SimulationManager.instance.SimulationPaused = m_paused;
		if (m_madeMetaData)
		{
			SimulationManager.instance.m_metaData = null;
		}
	}

	// Runs the action on the simulation thread, where the game runs its steps and panel actions, and waits for it.
	public static void Sim(Action action)
	{
		QualitySettings.vSyncCount = 0;
		Exception error = null;
		AsyncAction task = SimulationManager.instance.AddAction(delegate
		{
			try
			{
				action();
			}
			catch (Exception e)
			{
				error = e;
			}
		});
		Assert.True(TestSetup.RunUntil(() => task.completed, 10f));
		if (error != null)
		{
			ExceptionDispatchInfo.Capture(error).Throw();
		}
	}

	// Runs the economy's and statistics' steps on the last frame of the slot in progress (a week is 16 slots of 256
	// frames), in the order the game registers them, then moves on to the next frame.
	public static void EndSlot()
	{
		Sim(RunSlotEnd);
	}

	public static void EndWeek()
	{
		Sim(delegate
		{
			do
			{
				RunSlotEnd();
			}
			while ((SimulationManager.instance.m_currentFrameIndex & 4095) != 0);
		});
	}

	private static void RunSlotEnd()
	{
		SimulationManager sm = SimulationManager.instance;
		sm.m_currentFrameIndex |= 255;
		EconomyManager.instance.SimulationStep(1);
		StatisticsManager.instance.SimulationStep(1);
		sm.m_currentFrameIndex++;
	}
}

public class EconomyTests : IDisposable
{
	private readonly CityFixture m_city = new CityFixture();

	public void Dispose()
	{
		m_city.Dispose();
	}

	// Queues the economy's action on the simulation thread, as the economy panel does, and waits for its answer.
	private static bool Run(IEnumerator<bool> action)
	{
		AsyncTask<bool> task = SimulationManager.instance.AddAction(action);
		Assert.True(TestSetup.RunUntil(() => task.completed, 10f));
		return task.returnValue;
	}

	// Income and expenses of a slot go to their classes and the city totals; citizens' income is kept apart from the
	// city's; the week's totals reach the service statistics.
	[Fact]
	public void IncomeAndExpensesOfASlotAreKeptPerClassAndInTheStatistics()
	{
		EconomyManager em = m_city.m_economy;
		CityFixture.Sim(delegate
		{
			Assert.Equal(90, em.AddResource(Resource.PrivateIncome, 1000, Service.Residential, Sub.ResidentialLow, Lvl.Level1));
			Assert.Equal(18, em.AddResource(Resource.PrivateIncome, 200, Service.Office, Sub.OfficeHightech, Lvl.Level5));
			Assert.Equal(400, em.FetchResource(Resource.Maintenance, 400, Service.Road, Sub.None, Lvl.None));
			Assert.Equal(250, em.AddResource(Resource.PublicIncome, 250, Service.PublicTransport, Sub.PublicTransportBus, Lvl.Level1));
			Assert.Equal(70, em.AddResource(Resource.CitizenIncome, 70, Service.Residential, Sub.None, Lvl.Level2));
		});
		CityFixture.EndSlot();
		em.GetIncomeAndExpenses(Service.Residential, Sub.None, Lvl.None, out long income, out long expenses);
		Assert.Equal(90, income);
		em.GetIncomeAndExpenses(Service.Office, Sub.None, Lvl.None, out income, out expenses);
		Assert.Equal(18, income);
		em.GetIncomeAndExpenses(Service.Road, Sub.None, Lvl.None, out income, out expenses);
		Assert.Equal(400, expenses);
		em.GetIncomeAndExpenses(Service.PublicTransport, Sub.None, Lvl.None, out income, out expenses);
		Assert.Equal(250, income);
		em.GetIncomeAndExpenses(Service.Citizen, Sub.None, Lvl.None, out income, out expenses);
		Assert.Equal(70, income);
		em.GetIncomeAndExpenses(Service.None, Sub.None, Lvl.None, out income, out expenses);
		Assert.Equal(358, income);
		Assert.Equal(400, expenses);
		Assert.Equal(1000000 + 90 + 18 - 400 + 250, em.LastCashAmount);
		Assert.Equal(-42, em.LastCashDelta);
		Assert.Equal(em.LastCashAmount, StatisticsManager.instance.Get(StatisticType.PlayerMoney).GetLatestInt64());
		CityFixture.EndWeek();
		StatisticBase serviceIncome = StatisticsManager.instance.Get(StatisticType.ServiceIncome);
		Assert.Equal(90, serviceIncome.Get((int)Service.Residential - 1).GetLatestInt64());
		Assert.Equal(18, serviceIncome.Get((int)Service.Office - 1).GetLatestInt64());
		Assert.Equal(70, serviceIncome.Get((int)Service.Citizen - 1).GetLatestInt64());
		Assert.Equal(90 + 18 + 250 + 70, serviceIncome.GetLatestInt64());
		Assert.Equal(400, StatisticsManager.instance.Get(StatisticType.ServiceExpenses).GetLatestInt64());
	}

	// The tourism income takes from each transport's income its tourists' share: a tourist bus full of tourists
	// brings in the tours' income, not the buses' that carry only residents.
	[Fact]
	public void TourismIncomeTakesTheTouristsShareOfEachTransport()
	{
		EconomyManager em = m_city.m_economy;
		TransportManager.Ensure();
		TransportPassengerData[] passengers = TransportManager.instance.m_passengers;
		TransportPassengerData[] before = (TransportPassengerData[])passengers.Clone();
		try
		{
			passengers[(int)TransportInfo.TransportType.Bus].m_residentPassengers.m_averageCount = 30;
			passengers[(int)TransportInfo.TransportType.TouristBus].m_touristPassengers.m_averageCount = 20;
			CityFixture.Sim(delegate
			{
				em.AddResource(Resource.PublicIncome, 1000, Service.PublicTransport, Sub.PublicTransportBus, Lvl.Level1);
				em.AddResource(Resource.PublicIncome, 300, Service.PublicTransport, Sub.PublicTransportTours, Lvl.Level1);
			});
			CityFixture.EndSlot();
			Assert.Equal(300, EconomyPanel.PollPublicTransportTourismIncome());
		}
		finally
		{
			before.CopyTo(passengers, 0);
		}
	}

	// The economy panel that owns the rows, as its prefab gives it (not shown, so its own set-up doesn't run).
	private static EconomyPanel Owner()
	{
		GameObject go = new GameObject("EconomyPanel");
		go.SetActive(false);
		return go.AddComponent<EconomyPanel>();
	}

	private static T Row<T>(EconomyPanel owner) where T : MonoBehaviour
	{
		T row = ModTests.BuildPanel<T>();
		typeof(T).GetField("m_Owner", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(row, owner);
		return row;
	}

	// A zone row's tax slider sets the rate of every level of the zone (a residential row also its eco
	// sub-service); private income is taxed at it and a district's tax policy moves it by 2.
	[Fact]
	public void TaxSliderSetsTheRateThatIncomeIsTaxedAt()
	{
		EconomyManager em = m_city.m_economy;
		EconomyPanel owner = Owner();
		TaxesItem row = Row<TaxesItem>(owner);
		try
		{
			UISlider slider = ModTests.Field<UISlider>(row, "m_Slider");
			row.Init(Service.Residential, Sub.ResidentialLow);
			Assert.Equal(9f, slider.value);
			slider.value = 13f;
			Assert.Equal("13", ModTests.Field<UILabel>(row, "m_Percentage").text);
			Assert.Equal(13, em.GetTaxRate(Service.Residential, Sub.ResidentialLowEco, Lvl.Level4));
			Assert.Equal(9, em.GetTaxRate(Service.Residential, Sub.ResidentialHigh, Lvl.Level1));
			Assert.Equal(15, em.GetTaxRate(Service.Residential, Sub.ResidentialLow, Lvl.Level2, DistrictPolicies.Taxation.TaxRaiseResLow));
			CityFixture.Sim(() => Assert.Equal(130, em.AddResource(Resource.PrivateIncome, 1000, Service.Residential, Sub.ResidentialLow, Lvl.Level2)));
			row.Init(Service.Industrial, Sub.None);
			slider.value = 4f;
			Assert.Equal(4, em.GetTaxRate(Service.Industrial, Sub.IndustrialOre, Lvl.Level3));
			Assert.Equal(13, em.GetTaxRate(Service.Residential, Sub.ResidentialLow, Lvl.Level1));
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(row.gameObject);
			UnityEngine.Object.DestroyImmediate(owner.gameObject);
		}
	}

	// A service row's day and night sliders set the service's day and night budgets; the fire department's also set
	// the disaster service's.
	[Fact]
	public void BudgetSlidersSetDayAndNightBudgets()
	{
		EconomyManager em = m_city.m_economy;
		EconomyPanel owner = Owner();
		BudgetItem row = Row<BudgetItem>(owner);
		// Not shown: its Update reads the panel's expense polls, which the panel's own set-up makes.
		row.gameObject.SetActive(false);
		try
		{
			row.Init(Service.FireDepartment, Sub.None, 5);
			ModTests.Field<UISlider>(row, "m_DaySlider").value = 60f;
			ModTests.Field<UISlider>(row, "m_NightSlider").value = 80f;
			Assert.Equal(60, em.GetBudget(Service.FireDepartment, Sub.None, false));
			Assert.Equal(80, em.GetBudget(Service.FireDepartment, Sub.None, true));
			Assert.Equal(60, em.GetBudget(Service.Disaster, Sub.None, false));
			Assert.Equal(80, em.GetBudget(Service.Disaster, Sub.None, true));
			Assert.Equal(100, em.GetBudget(Service.PoliceDepartment, Sub.None, false));
		}
		finally
		{
			UnityEngine.Object.DestroyImmediate(row.gameObject);
			UnityEngine.Object.DestroyImmediate(owner.gameObject);
		}
	}

	// The bank's offer taken as the economy panel takes it (in cents, on the simulation thread) is paid back slot by
	// slot over its weeks with its interest, and the slot is free again.
	[Fact]
	public void LoanIsPaidBackOverItsLengthWithItsInterest()
	{
		EconomyManager em = m_city.m_economy;
		CityFixture.EndWeek();
		Assert.True(em.GetLoanInfo(0, out EconomyManager.LoanInfo[] offers));
		Assert.True(Run(em.TakeNewLoan(0, offers[0].m_amount * 100, offers[0].m_interest * 100, offers[0].m_length)));
		Assert.Equal(2000000, em.InternalCashAmount);
		for (int week = 1; week < 10; week++)
		{
			CityFixture.EndWeek();
			Assert.True(em.GetLoan(0, out EconomyManager.Loan loan));
			Assert.Equal(1000000 - 100000 * week, loan.m_amountLeft);
		}
		CityFixture.EndWeek();
		Assert.Equal(0, em.CountLoans());
		Assert.Equal(2000000 - 1050000, em.InternalCashAmount);
	}

	// Paying a loan off early takes all that is left; without the money for it the bank refuses and nothing is
	// taken.
	[Fact]
	public void LoanIsPaidOffEarlyOnlyWithTheMoneyForIt()
	{
		EconomyManager em = m_city.m_economy;
		Assert.True(Run(em.TakeNewLoan(0, 1000000, 500, 10)));
		CityFixture.Sim(() => em.FetchResource(Resource.Construction, 1500000, Service.Road, Sub.None, Lvl.None));
		Assert.False(Run(em.PayLoanNow(0)));
		Assert.Equal(500000, em.InternalCashAmount);
		Assert.True(em.GetLoan(0, out EconomyManager.Loan loan));
		Assert.Equal(1000000, loan.m_amountLeft);
		CityFixture.Sim(() => em.AddResource(Resource.RewardAmount, 600000, Service.None, Sub.None, Lvl.None));
		Assert.True(Run(em.PayLoanNow(0)));
		Assert.Equal(100000, em.InternalCashAmount);
		Assert.Equal(0, em.CountLoans());
	}

	// A city out of money and losing it is offered a bailout in the bailout panel; accepting it pays the amount and
	// marks the save as without achievements; once the bailouts are used up none is offered.
	[Fact]
	public void BailoutIsOfferedAndPaidWhenTheMoneyRunsOut()
	{
		EconomyManager em = m_city.m_economy;
		SimulationMetaData metaData = SimulationManager.instance.m_metaData;
		SimulationMetaData.MetaBool achievements = metaData.m_disableAchievements;
		BailoutPanel panel = ModTests.BuildPanel<BailoutPanel>("InfoLabel:UILabel");
		panel.component.Hide();
		try
		{
			m_city.NewGame(0);
			CityFixture.Sim(delegate
			{
				SimulationManager.instance.m_currentFrameIndex = Math.Max(SimulationManager.instance.m_currentFrameIndex, 1u << 16);
				em.FetchResource(Resource.Maintenance, 1000, Service.Road, Sub.None, Lvl.None);
			});
			CityFixture.EndSlot();
			Assert.True(TestSetup.RunUntil(() => panel.component.isVisible, 5f));
			panel.OnAccept();
			Assert.True(TestSetup.RunUntil(() => em.InternalCashAmount == 500000 - 1000, 5f));
			Assert.Equal(SimulationMetaData.MetaBool.True, metaData.m_disableAchievements);
			CityFixture.Sim(() => em.FetchResource(Resource.Maintenance, 600000, Service.Road, Sub.None, Lvl.None));
			CityFixture.Sim(() => SimulationManager.instance.m_currentFrameIndex += 1u << 16);
			CityFixture.EndSlot();
			for (int i = 0; i < 5; i++)
			{
				EngineHost.RunFrame();
			}
			Assert.False(panel.component.isVisible);
		}
		finally
		{
			metaData.m_disableAchievements = achievements;
			UnityEngine.Object.DestroyImmediate(panel.gameObject);
		}
	}

	// A mod's economy extension (IEconomyExtension) is made when the mod is on and its amounts are applied: rewards
	// doubled, construction at half price, and the money shown with its own change.
	[Fact]
	public void EconomyExtensionOfAModChangesTheAmounts()
	{
		EconomyManager em = m_city.m_economy;
		string folder = Path.Combine(ColossalFramework.IO.DataLocation.modsPath, "EconomyMod");
		Directory.CreateDirectory(folder);
		File.Copy(TestEconomyBase.ModAssembly(), Path.Combine(folder, "EconomyMod.dll"), true);
		try
		{
			PluginManager.instance.LoadPlugins();
			PluginManager.instance.GetPluginsInfo().Single(p => p.name == "EconomyMod").overrideState = PluginManager.OverrideState.Enabled;
			PluginManager.instance.ForcePluginsChanged();
			Assert.Same(em.m_EconomyWrapper, TestEconomyBase.economy);
			CityFixture.Sim(delegate
			{
				Assert.Equal(2000, em.AddResource(Resource.RewardAmount, 1000, Service.None, Sub.None, Lvl.None));
				Assert.Equal(1000, em.FetchResource(Resource.Construction, 1000, Service.Road, Sub.None, Lvl.None));
			});
			CityFixture.EndSlot();
			Assert.Equal(1001500, TestEconomyBase.economy.internalMoneyAmount);
			Assert.Equal(1001500 + 7, TestEconomyBase.economy.currentMoneyAmount);
		}
		finally
		{
			Directory.Delete(folder, true);
			PluginManager.instance.LoadPlugins();
		}
		Assert.Null(TestEconomyBase.economy);
	}

	// A statistic keeps a sample a week (the week's adds, averaged over its weeks); when its 256 samples are full,
	// pairs are averaged into 128 and each sample spans two weeks from then on.
	[Fact]
	public void StatisticKeepsAWeeklySeriesAndHalvesItWhenFull()
	{
		StatisticsManager sm = StatisticsManager.instance;
		StatisticBase cyclists = null;
		CityFixture.Sim(delegate
		{
			cyclists = sm.Acquire<StatisticInt32>(StatisticType.CyclistAmount);
			for (int week = 0; week < 300; week++)
			{
				cyclists.Add(week);
				cyclists.Add(week);
				SimulationManager.instance.m_currentFrameIndex |= 4095;
				sm.SimulationStep(1);
				SimulationManager.instance.m_currentFrameIndex++;
			}
		});
		Assert.Same(cyclists, sm.Get(StatisticType.CyclistAmount));
		double[] values = new double[256];
		cyclists.GetValues(values, out int count, out DateTime start, out DateTime end);
		Assert.Equal(150, count);
		Assert.Equal(1, values[0]);
		Assert.Equal(509, values[127]);
		Assert.Equal(513, values[128]);
		Assert.Equal(597, values[149]);
		Assert.Equal(598, cyclists.GetLatestInt32());
		Assert.Equal(89700, cyclists.GetTotalInt32());
		Assert.True(end > start);
	}

	public class TransferRecordingAI : BuildingAI
	{
		public static readonly List<TransferManager.TransferOffer> transfers = new List<TransferManager.TransferOffer>();

		public override void StartTransfer(ushort buildingID, ref Building data, TransferManager.TransferReason material, TransferManager.TransferOffer offer)
		{
			transfers.Add(offer);
		}
	}

	private static TransferManager.TransferOffer Offer(ushort building, int priority, int amount, float x, bool active)
	{
		TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
		offer.Building = building;
		offer.Priority = priority;
		offer.Amount = amount;
		offer.Position = new Vector3(x, 0f, 0f);
		offer.Active = active;
		return offer;
	}

	// On its material's frame the transfer manager matches the offers: the active side's building starts a transfer
	// for each partner, nearest first, splitting the amounts; two offers of the lowest priority don't match; what is
	// left is dropped after the pass.
	[Fact]
	public void TransferOffersAreMatchedOnTheirMaterialsFrame()
	{
		BuildingTests.EnsureManagers();
		BuildingInfo info = BuildingTests.MakeBuilding<TransferRecordingAI>(Service.Garbage, 2, 2);
		ushort depot = BuildingTests.Create(info, BuildingTests.Ground(0f, 0f));
		ushort dump = BuildingTests.Create(info, BuildingTests.Ground(0f, 500f));
		TransferRecordingAI.transfers.Clear();
		try
		{
			TransferManager tm = TransferManager.instance;
			CityFixture.Sim(delegate
			{
				tm.AddIncomingOffer(TransferManager.TransferReason.Garbage, Offer(depot, 1, 3, 0f, true));
				tm.AddOutgoingOffer(TransferManager.TransferReason.Garbage, Offer(1001, 1, 2, 2000f, false));
				tm.AddOutgoingOffer(TransferManager.TransferReason.Garbage, Offer(1002, 1, 2, 300f, false));
				tm.AddIncomingOffer(TransferManager.TransferReason.Garbage, Offer(dump, 0, 1, 0f, true));
				tm.AddOutgoingOffer(TransferManager.TransferReason.Garbage, Offer(1003, 0, 1, 10f, false));
				SimulationManager sim = SimulationManager.instance;
				// Frame 3 of each 256 is garbage's.
				sim.m_currentFrameIndex = (sim.m_currentFrameIndex & ~255u) + 256 + 3;
				tm.SimulationStep(1);
				tm.SimulationStep(1);
			});
			Assert.Equal(new ushort[] { 1002, 1001 }, TransferRecordingAI.transfers.Select(o => o.Building));
			Assert.Equal(new[] { 2, 1 }, TransferRecordingAI.transfers.Select(o => o.Amount));
		}
		finally
		{
			BuildingTests.Release(depot);
			BuildingTests.Release(dump);
			BuildingTests.Destroy(info);
		}
	}

	// Every 256 frames the zone demands move by at most 2 toward their targets from the city's homes, jobs and
	// people: 40 homes, 300 jobs of which 30 are free and 10 unemployed give residential 73, commercial 56 and
	// workplace 27.
	[Fact]
	public void ZoneDemandMovesTowardTheCitysNeeds()
	{
		ZoneManager zm = ZoneManager.instance;
		DistrictManager dm = DistrictManager.instance;
		District city = dm.m_districts.m_buffer[0];
		try
		{
			CityFixture.Sim(delegate
			{
				// The relay that a level's metadata makes, which the demand calculation calls.
				if (zm.m_DemandWrapper == null)
				{
					zm.m_DemandWrapper = new DemandWrapper(zm);
				}
				zm.m_fullDemand = false;
				zm.m_actualResidentialDemand = zm.m_actualCommercialDemand = zm.m_actualWorkplaceDemand = 0;
				zm.m_residentialDemand = zm.m_commercialDemand = zm.m_workplaceDemand = 0;
				ref District data = ref dm.m_districts.m_buffer[0];
				data = default(District);
				data.m_residentialData.m_finalHomeOrWorkCount = 40;
				data.m_industrialData.m_finalHomeOrWorkCount = 300;
				data.m_industrialData.m_finalEmptyCount = 30;
				data.m_educated1Data.m_finalUnemployed = 10;
			});
			int[] steps = { 1, 13, 40 };
			int[][] expected = { new[] { 2, 2, 2 }, new[] { 26, 26, 26 }, new[] { 73, 56, 27 } };
			int done = 0;
			for (int k = 0; k < steps.Length; k++)
			{
				CityFixture.Sim(delegate
				{
					SimulationManager sm = SimulationManager.instance;
					for (; done < steps[k]; done++)
					{
						sm.m_currentFrameIndex = (sm.m_currentFrameIndex + 256) & ~255u;
						zm.SimulationStep(1);
					}
				});
				Assert.Equal(expected[k], new[] { zm.m_actualResidentialDemand, zm.m_actualCommercialDemand, zm.m_actualWorkplaceDemand });
				Assert.Equal(expected[k], new[] { zm.m_residentialDemand, zm.m_commercialDemand, zm.m_workplaceDemand });
			}
		}
		finally
		{
			CityFixture.Sim(() => dm.m_districts.m_buffer[0] = city);
		}
	}

}

// The economy extension of a test mod: the emitted mod assembly derives a concrete type from it, so the plugin
// manager finds it in the mod.
public abstract class TestEconomyBase : IEconomyExtension
{
	private static string s_modAssembly;

	public static IEconomy economy;

	internal static string ModAssembly()
	{
		if (s_modAssembly == null)
		{
			string name = "EconomyMod" + Guid.NewGuid().ToString("N");
			PersistedAssemblyBuilder ab = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
			TypeBuilder tb = ab.DefineDynamicModule(name).DefineType(name + ".Economy", TypeAttributes.Public | TypeAttributes.Class, typeof(TestEconomyBase));
			tb.DefineDefaultConstructor(MethodAttributes.Public);
			tb.CreateType();
			s_modAssembly = Path.Combine(Path.GetTempPath(), name + ".dll");
			ab.Save(s_modAssembly);
		}
		return s_modAssembly;
	}

	public void OnCreated(IEconomy economy) { TestEconomyBase.economy = economy; }

	public void OnReleased() { economy = null; }

	public long OnUpdateMoneyAmount(long internalMoneyAmount) { return internalMoneyAmount + 7; }

	public bool OverrideDefaultPeekResource => false;

	public int OnPeekResource(EconomyResource resource, int amount) { return amount; }

	public int OnFetchResource(EconomyResource resource, int amount, Service service, Sub subService, Lvl level)
	{
		return resource == EconomyResource.Construction ? amount / 2 : amount;
	}

	public int OnAddResource(EconomyResource resource, int amount, Service service, Sub subService, Lvl level)
	{
		return resource == EconomyResource.RewardAmount ? amount * 2 : amount;
	}

	public int OnGetConstructionCost(int cost, Service service, Sub subService, Lvl level) { return cost; }

	public int OnGetMaintenanceCost(int cost, Service service, Sub subService, Lvl level) { return cost; }

	public int OnGetRelocationCost(int constructionCost, int cost, Service service, Sub subService, Lvl level) { return cost; }

	public int OnGetRefundAmount(int constructionCost, int amount, Service service, Sub subService, Lvl level) { return amount; }
}
