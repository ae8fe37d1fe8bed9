using System;
using System.Collections.Generic;
using System.Linq;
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
		List<string> errors = new List<string>();
		Application.LogCallback hook = delegate (string condition, string stackTrace, LogType type)
		{
			if (type == LogType.Error || type == LogType.Exception || type == LogType.Assert)
			{
				lock (errors)
				{
					errors.Add(condition + "\n" + stackTrace);
				}
			}
		};
		Assert.InRange((m_sim.m_currentGameTime - m_sim.m_metaData.m_currentDateTime).Duration(), TimeSpan.Zero, TimeSpan.FromDays(1));
		Application.logMessageReceivedThreaded += hook;
		try
		{
			uint frame = m_sim.m_currentFrameIndex;
			GameLevel.Run(300);
			Assert.True(m_sim.m_currentFrameIndex >= frame + 300);
		}
		finally
		{
			Application.logMessageReceivedThreaded -= hook;
		}
		Assert.Empty(errors);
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
