using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

/// <summary>
/// Sits on the UI view's object and gives the panels the simulation's figures as they are shown:
/// play and speed button states, population, cash, the clock and the temperature.
/// </summary>
public class Bindings : MonoBehaviour
{
	private const string kPosPrefix = "<color #006400>+";

	private const string kNegPrefix = "<color #800000>-";

	private const string kNeutralPrefix = "<color #ff4500>";

	private static readonly Color32 kDayColor = new Color32(255, 255, 255, 255);

	private static readonly Color32 kNightColor = new Color32(110, 140, 220, 255);

	private UIPopulationWrapper m_Population = new UIPopulationWrapper(uint.MaxValue);

	private UICurrencyWrapper m_Cash = new UICurrencyWrapper(long.MinValue);

	private UICurrencyDeltaWrapper m_CashDelta = new UICurrencyDeltaWrapper(long.MinValue);

	private UIDateTimeWrapper m_GameTime = new UIDateTimeWrapper(System.DateTime.MinValue);

	private UITemperaturWrapper m_Temperature = new UITemperaturWrapper(-1000f);

	private int m_LastPopulationDelta = int.MinValue;

	private string m_PopulationDelta = string.Empty;

	// State index of the play button: 1 while the player has paused the simulation.
	public int isSimulationPaused
	{
		get
		{
			return (Singleton<SimulationManager>.exists && Singleton<SimulationManager>.instance.SimulationPaused) ? 1 : 0;
		}
		set
		{
			if (Singleton<SimulationManager>.exists)
			{
				Singleton<SimulationManager>.instance.SimulationPaused = value != 0;
			}
		}
	}

	// State index of the speed button: speeds 1 to 3 are states 0 to 2.
	public int simulationSpeed
	{
		get
		{
			return Singleton<SimulationManager>.exists ? (Singleton<SimulationManager>.instance.SelectedSimulationSpeed - 1) : 0;
		}
		set
		{
			if (Singleton<SimulationManager>.exists)
			{
				Singleton<SimulationManager>.instance.SelectedSimulationSpeed = Mathf.Clamp(value + 1, 1, 3);
			}
		}
	}

	// Paused by the player or forced by the game.
	public bool isTimePaused
	{
		get
		{
			return Singleton<SimulationManager>.exists && (Singleton<SimulationManager>.instance.SimulationPaused || Singleton<SimulationManager>.instance.ForcedSimulationPaused);
		}
	}

	public bool isTimeNotPaused
	{
		get
		{
			return !isTimePaused;
		}
	}

	// District 0 is the whole city.
	public string population
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				m_Population.Check(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_populationData.m_finalCount);
			}
			return m_Population.result;
		}
	}

	// The change over the last sixteen periods, coloured like the cash change.
	public string populationDelta
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				int delta = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_populationData.GetWeeklyDelta();
				if (delta != m_LastPopulationDelta)
				{
					m_LastPopulationDelta = delta;
					string prefix = (delta > 0) ? kPosPrefix : ((delta < 0) ? kNegPrefix : kNeutralPrefix);
					m_PopulationDelta = StringUtils.SafeFormat("{1}{0}</color>", System.Math.Abs(delta).ToString("N0", LocaleManager.cultureInfo), prefix);
				}
			}
			return m_PopulationDelta;
		}
	}

	public string cash
	{
		get
		{
			if (Singleton<EconomyManager>.exists)
			{
				m_Cash.Check(Singleton<EconomyManager>.instance.LastCashAmount, Settings.moneyFormatNoCents);
			}
			return m_Cash.result;
		}
	}

	public string cashDelta
	{
		get
		{
			if (Singleton<EconomyManager>.exists)
			{
				m_CashDelta.Check(Singleton<EconomyManager>.instance.LastCashDelta);
			}
			return m_CashDelta.result;
		}
	}

	// The day's progress, 0 at midnight and 1 at the next.
	public float timeOfDay
	{
		get
		{
			return Singleton<SimulationManager>.exists ? (Singleton<SimulationManager>.instance.m_currentDayTimeHour / 24f) : 0f;
		}
	}

	public Color32 timeColor
	{
		get
		{
			return (Singleton<SimulationManager>.exists && Singleton<SimulationManager>.instance.m_isNightTime) ? kNightColor : kDayColor;
		}
	}

	public string gameTime
	{
		get
		{
			if (Singleton<SimulationManager>.exists)
			{
				m_GameTime.Check(Singleton<SimulationManager>.instance.m_currentGameTime);
			}
			return m_GameTime.result;
		}
	}

	public string temperature
	{
		get
		{
			if (Singleton<WeatherManager>.exists)
			{
				m_Temperature.Check(Singleton<WeatherManager>.instance.m_currentTemperature);
			}
			return m_Temperature.result;
		}
	}
}
