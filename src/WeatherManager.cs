/*
 * Each simulation step eases rain, fog, cloud and northern lights toward their targets, and the
 * temperature toward its own target. The weather targets are redrawn every 4096 frames unless a
 * forced spell is counting down; the temperature target and the wind drift are redrawn every 256
 * frames. QueueLightningStrike adds strikes to a list, and the step takes them off once their
 * frame is reached, each one possibly setting a tree alight through Strike; both sides hold the
 * list's lock. The Sample and Get methods turn the current values into rain, temperature, wind and
 * aurora strength for a place or hour. The nested Data container saves and loads the state.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the weather: rain, fog, cloud and northern lights each ease toward a target that is drawn
// from the properties' day and night probabilities (or forced by a storm), the temperature that
// follows them and the time of day, the wind direction, and lightning strikes queued by storms.
public class WeatherManager : SimulationManagerBase<WeatherManager, WeatherProperties>, ISimulationManager, IRenderableManager, IAudibleManager
{
	/// <summary>
	/// A strike waiting in m_lightningStrikes until the simulation frame reaches m_frame; m_group
	/// is handed on to the tree burn.
	/// </summary>
	public struct LightningStrike
	{
		public uint m_frame;
		public Vector3 m_position;
		public Quaternion m_rotation;
		public InstanceManager.Group m_group;
	}

	[NonSerialized]
	public float m_currentRain;
	[NonSerialized]
	public float m_targetRain;
	[NonSerialized]
	public float m_currentFog;
	[NonSerialized]
	public float m_targetFog;
	[NonSerialized]
	public float m_currentCloud;
	[NonSerialized]
	public float m_targetCloud;
	[NonSerialized]
	public float m_currentNorthernLights;
	[NonSerialized]
	public float m_targetNorthernLights;
	[NonSerialized]
	public float m_currentTemperature = 20f;
	[NonSerialized]
	public float m_targetTemperature = 20f;
	[NonSerialized]
	public float m_windDirection;
	/// <summary>
	/// While above zero, SimulationStepImpl skips drawing new targets and only counts this down, so
	/// a value of 2 holds the current targets for 120 steps.
	/// </summary>
	[NonSerialized]
	public float m_forceWeatherOn;
	/// <summary>
	/// When false, every 4096-frame draw sets all four targets to zero, so the weather eases to
	/// clear instead of changing.
	/// </summary>
	[NonSerialized]
	public bool m_enableWeather = true;
	/// <summary>
	/// Created in Awake and kept in no frame order; entries are removed by SimulationStepImpl once
	/// due, and every entry is dropped by UpdateData.
	/// </summary>
	[NonSerialized]
	public FastList<LightningStrike> m_lightningStrikes;
	/// <summary>
	/// Set by Strike to the frame of the latest strike it applied.
	/// </summary>
	[NonSerialized]
	public uint m_lastStrikeFrame;

	private bool m_windMapVisible;

	public bool WindMapVisible
	{
		get { return m_windMapVisible; }
		set { m_windMapVisible = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		m_lightningStrikes = new FastList<LightningStrike>();
		// The initial value comes from the game settings file, falling back to
		// DefaultSettings.enableWeather.
		m_enableWeather = new SavedBool(Settings.enableWeather, Settings.gameSettingsFile, DefaultSettings.enableWeather, true).value;
	}

	public float GetNorthernLightsVisibility()
	{
		// Only the dark hours show them: full strength from 21:00 to 3:00, fading in and out over
		// two hours on either side.
		float hour = Singleton<SimulationManager>.instance.m_currentDayTimeHour;
		// Worked values: at 20:00 this gives max(0.5, -7.5) = 0.5; at 22:00 it gives 1.5, clamped
		// to 1; at noon both terms are -3.5, clamped to 0. Full cloud cover then multiplies the
		// result to zero.
		float night = Mathf.Clamp01(Mathf.Max((hour - 19f) * 0.5f, (5f - hour) * 0.5f));
		return m_currentNorthernLights * night * (1f - m_currentCloud);
	}

	// Rain falls evenly over the map; as snow it wets nothing.
	public float SampleRainIntensity(Vector3 position, bool interpolate)
	{
		// Snow gives 0 whatever m_currentRain is; neither position nor interpolate changes the
		// result.
		if (m_properties != null && m_properties.m_rainIsSnow)
		{
			return 0f;
		}
		return m_currentRain;
	}

	// The weather's temperature, 6.5 degrees colder per 1000 units above sea level.
	public float SampleTemperature(Vector3 position, bool interpolate)
	{
		float seaLevel = Singleton<TerrainManager>.instance.WaterSimulation.m_currentSeaLevel;
		// Example: at 20 degrees, a point 1000 units above the sea level is 20 - 6.5 = 13.5;
		// points below the sea level get no warming, because of the Max with 0.
		return m_currentTemperature - Mathf.Max(0f, position.y - seaLevel) * 0.0065f;
	}

	// 0..1: stronger on ground that stands above its surroundings and on high ground.
	public float GetWindSpeed(Vector2 position)
	{
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		// Compares the height here with the mean of four samples 256 units east, north, west and
		// south (angles 0, 90, 180 and 270 degrees).
		float height = terrain.SampleRawHeightSmooth(new Vector3(position.x, 0f, position.y));
		float around = 0f;
		for (int i = 0; i < 4; i++)
		{
			float angle = i * (float)Math.PI * 0.5f;
			around += terrain.SampleRawHeightSmooth(new Vector3(position.x + Mathf.Cos(angle) * 256f, 0f, position.y + Mathf.Sin(angle) * 256f));
		}
		around *= 0.25f;
		float seaLevel = terrain.WaterSimulation.m_currentSeaLevel;
		// Example: height 100, surrounding mean 80 and sea level 40 give 0.5 + 0.2 + 0.03 = 0.73.
		return Mathf.Clamp01(0.5f + (height - around) * 0.01f + (height - seaLevel) * 0.0005f);
	}

	public void QueueLightningStrike(uint frame, Vector3 position, Quaternion rotation, InstanceManager.Group group)
	{
		LightningStrike strike = default(LightningStrike);
		strike.m_frame = frame;
		strike.m_position = position;
		strike.m_rotation = rotation;
		strike.m_group = group;
		// The same lock is held while SimulationStepImpl drains the list, so an add can't
		// interleave with a RemoveAt.
		lock (m_lightningStrikes)
		{
			m_lightningStrikes.Add(strike);
		}
	}

	// A strike sets the nearest grown tree within 32 units alight.
	private void Strike(LightningStrike strike)
	{
		m_lastStrikeFrame = strike.m_frame;
		TreeManager trees = Singleton<TreeManager>.instance;
		// Converts the world position to a tree grid cell by dividing by the cell size and
		// shifting by half the resolution, clamped to the grid; the loops below then search that
		// cell and its eight neighbours.
		int gx = Mathf.Clamp((int)(strike.m_position.x / TreeManager.TREEGRID_CELL_SIZE + TreeManager.TREEGRID_RESOLUTION * 0.5f), 0, TreeManager.TREEGRID_RESOLUTION - 1);
		int gz = Mathf.Clamp((int)(strike.m_position.z / TreeManager.TREEGRID_CELL_SIZE + TreeManager.TREEGRID_RESOLUTION * 0.5f), 0, TreeManager.TREEGRID_RESOLUTION - 1);
		uint best = 0u;
		// A squared distance: 1024 is 32 squared, which gives the 32-unit reach, and a tree must
		// be strictly nearer than that.
		float bestDistance = 1024f;
		for (int z = Mathf.Max(gz - 1, 0); z <= Mathf.Min(gz + 1, TreeManager.TREEGRID_RESOLUTION - 1); z++)
		{
			for (int x = Mathf.Max(gx - 1, 0); x <= Mathf.Min(gx + 1, TreeManager.TREEGRID_RESOLUTION - 1); x++)
			{
				uint tree = trees.m_treeGrid[z * TreeManager.TREEGRID_RESOLUTION + x];
				int count = 0;
				while (tree != 0)
				{
					float distance = VectorUtils.LengthSqrXZ(trees.m_trees.m_buffer[tree].Position - strike.m_position);
					// Trees with GrowState 0 are passed over, even when nearest.
					if (distance < bestDistance && trees.m_trees.m_buffer[tree].GrowState != 0)
					{
						bestDistance = distance;
						best = tree;
					}
					tree = trees.m_trees.m_buffer[tree].m_nextGridTree;
					// Stops a chain that never ends, so a looped list can't hang the step.
					if (++count > TreeManager.MAX_TREE_COUNT)
					{
						break;
					}
				}
			}
		}
		if (best != 0)
		{
			trees.BurnTree(best, strike.m_group, 255);
		}
	}

	// Draws new targets from the properties' probabilities for the time of day.
	private void ChooseTargets(ref Randomizer randomizer)
	{
		WeatherProperties properties = m_properties;
		bool night = Singleton<SimulationManager>.instance.m_isNightTime;
		int rainChance = night ? properties.m_rainProbabilityNight : properties.m_rainProbabilityDay;
		int fogChance = night ? properties.m_fogProbabilityNight : properties.m_fogProbabilityDay;
		int cloudChance = night ? properties.m_cloudProbabilityNight : properties.m_cloudProbabilityDay;
		// Rain gets a random strength of at least 0.2 when the percentage roll succeeds. Fog is
		// only rolled when no rain was chosen, any rain forces full cloud, and northern lights can
		// only be chosen at night.
		m_targetRain = (randomizer.Int32(100u) < rainChance) ? (randomizer.Int32(20, 100) * 0.01f) : 0f;
		m_targetFog = (m_targetRain == 0f && randomizer.Int32(100u) < fogChance) ? (randomizer.Int32(20, 100) * 0.01f) : 0f;
		m_targetCloud = (m_targetRain != 0f) ? 1f : ((randomizer.Int32(100u) < cloudChance) ? (randomizer.Int32(20, 100) * 0.01f) : 0f);
		m_targetNorthernLights = (night && randomizer.Int32(100u) < properties.m_northernLightsProbability) ? 1f : 0f;
	}

	private float TargetTemperature(ref Randomizer randomizer)
	{
		WeatherProperties properties = m_properties;
		float min;
		float max;
		if (m_currentRain > 0.1f)
		{
			min = properties.m_minTemperatureRain;
			max = properties.m_maxTemperatureRain;
		}
		else if (m_currentFog > 0.1f)
		{
			min = properties.m_minTemperatureFog;
			max = properties.m_maxTemperatureFog;
		}
		else if (Singleton<SimulationManager>.instance.m_isNightTime)
		{
			min = properties.m_minTemperatureNight;
			max = properties.m_maxTemperatureNight;
		}
		else
		{
			min = properties.m_minTemperatureDay;
			max = properties.m_maxTemperatureDay;
		}
		// Rain takes precedence over fog, and fog over night, in picking the range.
		// Randomizer.Int32(1000) gives thousandths, so a range of 10 to 20 with a draw of 500
		// gives 15.
		return min + (max - min) * randomizer.Int32(1000u) * 0.001f;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// These calls also leave queued strikes waiting and the values unchanged.
		if (subStep == 0 || subStep == 1000 || m_properties == null)
		{
			return;
		}
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		uint frame = simulation.m_currentFrameIndex;
		if (m_forceWeatherOn > 0f)
		{
			// Storms keep renewing this; it runs out one 60th a frame once they stop.
			m_forceWeatherOn = Mathf.Max(0f, m_forceWeatherOn - 1f / 60f);
		}
		else if ((frame & 0xFFF) == 0)
		{
			if (m_enableWeather)
			{
				ChooseTargets(ref simulation.m_randomizer);
			}
			else
			{
				m_targetRain = 0f;
				m_targetFog = 0f;
				m_targetCloud = 0f;
				m_targetNorthernLights = 0f;
			}
		}
		if ((frame & 0xFF) == 0)
		{
			m_targetTemperature = TargetTemperature(ref simulation.m_randomizer);
			// Drifts by -5 to 5 degrees; the added 360 keeps the modulo positive, so 2 - 5 gives
			// 357.
			m_windDirection = (m_windDirection + simulation.m_randomizer.Int32(-5, 5) + 360f) % 360f;
		}
		// Each value moves at most 1/1024 a frame, so a full change takes about 17 seconds.
		float step = 1f / 1024f;
		m_currentRain = Mathf.MoveTowards(m_currentRain, m_targetRain, step);
		m_currentFog = Mathf.MoveTowards(m_currentFog, m_targetFog, step);
		m_currentCloud = Mathf.MoveTowards(m_currentCloud, m_targetCloud, step);
		m_currentNorthernLights = Mathf.MoveTowards(m_currentNorthernLights, m_targetNorthernLights, step);
		// The temperature moves 0.01 degrees a frame, so closing a 5-degree gap takes 500 frames.
		m_currentTemperature = Mathf.MoveTowards(m_currentTemperature, m_targetTemperature, 0.01f);
		lock (m_lightningStrikes)
		{
			// Walks backward so that RemoveAt doesn't shift an entry that hasn't been checked yet.
			// Strikes whose frame is later stay queued, and Strike runs while the lock is held.
			for (int i = m_lightningStrikes.m_size - 1; i >= 0; i--)
			{
				if (m_lightningStrikes.m_buffer[i].m_frame <= frame)
				{
					LightningStrike strike = m_lightningStrikes.m_buffer[i];
					m_lightningStrikes.RemoveAt(i);
					Strike(strike);
				}
			}
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		base.UpdateData(mode);
		// Only fresh games and maps start clear, with the temperature at the middle of the day
		// range; loaded saves keep their deserialized values. Queued strikes are cleared in every
		// mode.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap)
		{
			m_currentRain = m_targetRain = 0f;
			m_currentFog = m_targetFog = 0f;
			m_currentCloud = m_targetCloud = 0f;
			m_currentNorthernLights = m_targetNorthernLights = 0f;
			if (m_properties != null)
			{
				m_currentTemperature = m_targetTemperature = (m_properties.m_minTemperatureDay + m_properties.m_maxTemperatureDay) * 0.5f;
			}
		}
		lock (m_lightningStrikes)
		{
			m_lightningStrikes.Clear();
		}
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		// Registers the weather's save container alongside the base class's data.
		data.Add(new Data());
	}

	/// <summary>
	/// Explicit interface members that only forward to the base class's methods of the same names.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	/// <summary>
	/// Writes and reads the same twelve floats in the same order, so a change to one side must be
	/// matched in the other. m_enableWeather, the strike queue and m_lastStrikeFrame are not saved.
	/// </summary>
	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "WeatherManager");
			WeatherManager instance = Singleton<WeatherManager>.instance;
			s.WriteFloat(instance.m_currentRain);
			s.WriteFloat(instance.m_targetRain);
			s.WriteFloat(instance.m_currentFog);
			s.WriteFloat(instance.m_targetFog);
			s.WriteFloat(instance.m_currentCloud);
			s.WriteFloat(instance.m_targetCloud);
			s.WriteFloat(instance.m_currentNorthernLights);
			s.WriteFloat(instance.m_targetNorthernLights);
			s.WriteFloat(instance.m_currentTemperature);
			s.WriteFloat(instance.m_targetTemperature);
			s.WriteFloat(instance.m_windDirection);
			s.WriteFloat(instance.m_forceWeatherOn);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "WeatherManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "WeatherManager");
			WeatherManager instance = Singleton<WeatherManager>.instance;
			instance.m_currentRain = s.ReadFloat();
			instance.m_targetRain = s.ReadFloat();
			instance.m_currentFog = s.ReadFloat();
			instance.m_targetFog = s.ReadFloat();
			instance.m_currentCloud = s.ReadFloat();
			instance.m_targetCloud = s.ReadFloat();
			instance.m_currentNorthernLights = s.ReadFloat();
			instance.m_targetNorthernLights = s.ReadFloat();
			instance.m_currentTemperature = s.ReadFloat();
			instance.m_targetTemperature = s.ReadFloat();
			instance.m_windDirection = s.ReadFloat();
			instance.m_forceWeatherOn = s.ReadFloat();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "WeatherManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
		}
	}
}
