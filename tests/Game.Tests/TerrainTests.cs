using System;
using System.IO;
using System.Reflection;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

// What the terrain, water, weather and disaster tests share: a map as loading leaves it, a tool on the
// scene's tool object seen through a camera looking straight down, and simulation frames run on the
// simulation thread as SimulationManager runs them once a level is loaded.
public static class TerrainTestKit
{
	public static readonly Vector3 Target = new Vector3(320f, 0f, -480f);
	public static readonly Vector3 Flat = new Vector3(-400f, 0f, 400f);

	public static TerrainManager LoadedMap()
	{
		QualitySettings.vSyncCount = 0;
		ThreadHelper.BindMainThread();
		// The settings files Starter adds.
		if (GameSettings.FindSettingsFileByName(Settings.gameSettingsFile) == null)
		{
			GameSettings.AddSettingsFile(new SettingsFile { fileName = Settings.gameSettingsFile });
		}
		if (GameSettings.FindSettingsFileByName(Settings.userGameState) == null)
		{
			GameSettings.AddSettingsFile(new SettingsFile { fileName = Settings.userGameState });
		}
		PluginManager.assetStateSettingsFile = Settings.userGameState;
		// The managers the simulation thread reaches, made on the main thread as Starter makes them.
		foreach (Type manager in new[] { typeof(AudioManager), typeof(BuildingManager), typeof(CitizenManager), typeof(DisasterManager), typeof(DistrictManager), typeof(EconomyManager), typeof(EventManager), typeof(GameAreaManager), typeof(GuideManager), typeof(ImmaterialResourceManager), typeof(InstanceManager), typeof(NetManager), typeof(PathManager), typeof(PropManager), typeof(RenderManager), typeof(ToolManager), typeof(TransportManager), typeof(TreeManager), typeof(VehicleManager), typeof(WeatherManager) })
		{
			typeof(Singleton<>).MakeGenericType(manager).GetMethod("Ensure").Invoke(null, null);
		}
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		if (simulation.m_metaData == null)
		{
			simulation.m_metaData = new SimulationMetaData();
			simulation.m_metaData.m_environment = "Sunny";
		}
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		if (terrain.m_TerrainWrapper == null)
		{
			terrain.UpdateData(SimulationManager.UpdateMode.NewMap);
		}
		return terrain;
	}

	// Runs the action on the simulation thread, between steps, and passes on what it throws.
	public static void OnSimulation(Action action)
	{
		Exception error = null;
		AsyncAction task = Singleton<SimulationManager>.instance.AddAction(delegate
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
		Assert.True(TestSetup.RunUntil(() => task.completedOrFailed, 60f));
		if (error != null)
		{
			throw new InvalidOperationException("On the simulation thread: " + error.Message, error);
		}
	}

	// Frames advance one by one; each manager steps, then the terrain is rendered (which lets the water go on).
	public static void Simulate(int frames, params ISimulationManager[] managers)
	{
		OnSimulation(delegate
		{
			SimulationManager simulation = Singleton<SimulationManager>.instance;
			TerrainManager terrain = Singleton<TerrainManager>.instance;
			for (int i = 0; i < frames; i++)
			{
				simulation.m_currentFrameIndex++;
				simulation.m_referenceFrameIndex = simulation.m_currentFrameIndex;
				for (int j = 0; j < managers.Length; j++)
				{
					managers[j].SimulationStep(1);
				}
				terrain.BeginRendering(null);
			}
		});
	}

	// A panel with named children, as a prefab would hold them: "Name:Type" or "Name:Type:ParentName".
	public static UIPanel Ui(UIPanel panel, string name, params string[] children)
	{
		panel.cachedName = name;
		foreach (string child in children)
		{
			string[] parts = child.Split(':');
			UIComponent holder = parts.Length == 3 ? panel.Find(parts[2]) : panel;
			holder.AddUIComponent(typeof(UIComponent).Assembly.GetType("ColossalFramework.UI." + parts[1])).cachedName = parts[0];
		}
		return panel;
	}

	// Gives back the frames a test runs without the terrain: the water keeps pace with the frame index, so it
	// would otherwise have to catch up on them in a later test.
	public sealed class KeepTime : IDisposable
	{
		private readonly uint m_frame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		private readonly uint m_reference = Singleton<SimulationManager>.instance.m_referenceFrameIndex;

		public void Dispose()
		{
			OnSimulation(delegate
			{
				Singleton<SimulationManager>.instance.m_currentFrameIndex = m_frame;
				Singleton<SimulationManager>.instance.m_referenceFrameIndex = m_reference;
			});
		}
	}

	public static float Height(Vector3 position)
	{
		return Singleton<TerrainManager>.instance.SampleRawHeightSmooth(position);
	}

	public sealed class EditorTool<T> : IDisposable where T : ToolBase
	{
		public readonly ToolController m_controller;
		public readonly T m_tool;
		private readonly GameObject m_object;
		private readonly GameObject m_camera;

		public EditorTool(ItemClass.Availability mode)
		{
			LoadedMap();
			m_camera = new GameObject("Main Camera");
			m_camera.tag = "MainCamera";
			Camera camera = m_camera.AddComponent<Camera>();
			camera.orthographic = true;
			camera.orthographicSize = 0.01f;
			camera.farClipPlane = 5000f;
			m_camera.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
			m_object = new GameObject("Tool Controller");
			m_object.tag = "GameController";
			m_object.SetActive(false);
			m_controller = m_object.AddComponent<ToolController>();
			m_controller.m_mode = mode;
			m_controller.m_brushMaterial = new Material((Shader)null);
			m_tool = m_object.AddComponent<T>();
			m_object.SetActive(true);
		}

		public void Select()
		{
			m_controller.CurrentTool = m_tool;
			EngineHost.RunFrame();
		}

		// The mouse over a point: the camera moves above it, a frame passes, then a tool step casts the ray.
		public void Aim(Vector3 position)
		{
			m_camera.transform.position = new Vector3(position.x, 2000f, position.z);
			EngineHost.RunFrame();
			Step(1);
		}

		public void Step(int steps)
		{
			OnSimulation(delegate
			{
				for (int i = 0; i < steps; i++)
				{
					m_tool.SimulationStep();
				}
			});
		}

		// The engine hands a mouse event to the tool's OnGUI.
		public void Mouse(EventType type, int button)
		{
			Event.current = new Event { type = type, button = button };
			typeof(ToolBase).GetMethod("OnGUI", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(m_tool, null);
			Event.current = null;
			OnSimulation(delegate { });
		}

		public void Dispose()
		{
			UnityEngine.Object.Destroy(m_object);
			UnityEngine.Object.Destroy(m_camera);
			EngineHost.RunFrame();
			// The UI scene's controls would forget the destroyed tools as they go; here the cache is cleared.
			typeof(ToolsModifierControl).GetField("m_ToolController", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
			typeof(ToolsModifierControl).GetField("m_Tools", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);
		}
	}
}

public class TerrainTests
{
	private static readonly Vector3 Middle = (TerrainTestKit.Target + TerrainTestKit.Flat) * 0.5f;

	private static TerrainTestKit.EditorTool<TerrainTool> TerrainEditor()
	{
		TerrainTestKit.EditorTool<TerrainTool> editor = new TerrainTestKit.EditorTool<TerrainTool>(ItemClass.Availability.MapEditor);
		Texture2D brush = new Texture2D(64, 64);
		for (int y = 0; y < 64; y++)
		{
			for (int x = 0; x < 64; x++)
			{
				brush.SetPixel(x, y, new Color(1f, 1f, 1f, Mathf.Clamp01(1f - new Vector2(x - 31.5f, y - 31.5f).magnitude / 32f)));
			}
		}
		editor.m_tool.m_brush = brush;
		editor.m_tool.m_brushSize = 300f;
		editor.m_tool.m_strength = 1f;
		editor.Select();
		return editor;
	}

	// A stroke: the button goes down over one point, the brush paints over another for a few steps, the button comes up.
	private static void Stroke(TerrainTestKit.EditorTool<TerrainTool> editor, TerrainTool.Mode mode, int button, Vector3 press, Vector3 paint)
	{
		editor.m_tool.m_mode = mode;
		editor.Aim(press);
		editor.Mouse(EventType.MouseDown, button);
		editor.Aim(paint);
		editor.Step(2);
		editor.Mouse(EventType.MouseUp, button);
	}

	// A shift stroke raises a bump; over it the right button shifts down, Level flattens to the height picked with the
	// right button, Soften averages the bump away, and Slope ramps from the picked point to the pressed one.
	[Theory]
	[InlineData(TerrainTool.Mode.Shift, 1, false, false)]
	[InlineData(TerrainTool.Mode.Level, 0, true, false)]
	[InlineData(TerrainTool.Mode.Soften, 0, false, false)]
	[InlineData(TerrainTool.Mode.Slope, 0, false, true)]
	public void ShapingModesWorkTheBumpAndUndoRewindsBoth(TerrainTool.Mode mode, int button, bool pickFlat, bool slope)
	{
		using (TerrainTestKit.EditorTool<TerrainTool> editor = TerrainEditor())
		{
			Vector3 target = TerrainTestKit.Target;
			float flat = TerrainTestKit.Height(TerrainTestKit.Flat);
			float middle = TerrainTestKit.Height(Middle);
			float before = TerrainTestKit.Height(target);
			Stroke(editor, TerrainTool.Mode.Shift, 0, target, target);
			float bump = TerrainTestKit.Height(target);
			Assert.True(bump > before + 20f, before + " -> " + bump);
			// The detail map of the owned tile follows the raw heights.
			Assert.Equal(bump, Singleton<TerrainManager>.instance.SampleDetailHeight(target), 1);
			editor.m_tool.m_mode = mode;
			if (pickFlat || slope)
			{
				editor.Aim(pickFlat ? TerrainTestKit.Flat : target);
				editor.Mouse(EventType.MouseDown, 1);
				editor.Mouse(EventType.MouseUp, 1);
			}
			if (slope)
			{
				Stroke(editor, mode, button, TerrainTestKit.Flat, Middle);
				float ramp = TerrainTestKit.Height(Middle);
				Assert.True(ramp > middle + (bump - flat) * 0.25f && ramp < bump, middle + " -> " + ramp);
			}
			else
			{
				Stroke(editor, mode, button, target, target);
				float after = TerrainTestKit.Height(target);
				Assert.True(after < bump - 2f, bump + " -> " + after);
				if (pickFlat)
				{
					Assert.Equal(flat, after, 0);
				}
			}
			editor.m_tool.Undo();
			editor.m_tool.Undo();
			TerrainTestKit.OnSimulation(delegate { });
			Assert.Equal(before, TerrainTestKit.Height(target), 2);
			Assert.Equal(before, Singleton<TerrainManager>.instance.SampleDetailHeight(target), 1);
			Assert.Equal(middle, TerrainTestKit.Height(Middle), 2);
			Assert.False(editor.m_tool.IsUndoAvailable());
		}
	}

	// In the asset editor a drag with the surface tool paints the decoration cells it spans (kept mirrored on
	// the asset), and a drag with the right button clears them.
	[Fact]
	public void SurfaceToolPaintsAndErasesTheAssetsDecorationCells()
	{
		using (TerrainTestKit.EditorTool<SurfaceTool> editor = new TerrainTestKit.EditorTool<SurfaceTool>(ItemClass.Availability.AssetEditor))
		{
			GameObject asset = new GameObject("T5 Asset");
			asset.SetActive(false);
			BuildingInfo info = asset.AddComponent<BuildingInfo>();
			info.m_buildingAI = asset.AddComponent<BuildingAI>();
			info.m_buildingAI.m_info = info;
			info.m_cellWidth = 4;
			info.m_cellLength = 4;
			editor.m_controller.m_editPrefabInfo = info;
			editor.m_tool.m_surface = TerrainModify.Surface.Gravel;
			editor.Select();
			// Cells are 8 units, centred on the asset: cell (0, 0) at (-12, -12) to cell (2, 3) at (4, 12).
			editor.Aim(new Vector3(-13f, 0f, -11f));
			editor.Mouse(EventType.MouseDown, 0);
			editor.Aim(new Vector3(5f, 0f, 13f));
			editor.Mouse(EventType.MouseUp, 0);
			for (int z = 0; z < 4; z++)
			{
				for (int x = 0; x < 4; x++)
				{
					Assert.Equal(x < 3 ? TerrainModify.Surface.Gravel : TerrainModify.Surface.None, info.m_cellSurfaces[(3 - z) * 4 + 3 - x]);
				}
			}
			editor.Aim(new Vector3(-12f, 0f, -12f));
			editor.Mouse(EventType.MouseDown, 1);
			editor.Aim(new Vector3(12f, 0f, 12f));
			editor.Mouse(EventType.MouseUp, 1);
			Assert.All(info.m_cellSurfaces, surface => Assert.Equal(TerrainModify.Surface.None, surface));
			UnityEngine.Object.Destroy(asset);
		}
	}

	private static T HeightmapPanel<T>(params string[] children) where T : global::HeightmapPanel
	{
		UIPanel panel = TerrainTestKit.Ui(new GameObject("Heightmaps").AddComponent<UIPanel>().AddUIComponent<UIPanel>(), typeof(T).Name, children);
		T control = panel.gameObject.AddComponent<T>();
		EngineHost.RunFrame();
		// The panel's prefab binds its visibility to the control.
		MethodInfo handler = typeof(T).GetMethod("OnVisibilityChanged", BindingFlags.Instance | BindingFlags.NonPublic);
		panel.eventVisibilityChanged += (PropertyChangedEventHandler<bool>)Delegate.CreateDelegate(typeof(PropertyChangedEventHandler<bool>), control, handler);
		return control;
	}

	// The map editor's export writes the terrain as a 16-bit PNG; the import reads it back over changed ground.
	[Fact]
	public void ExportedHeightmapImportsBackOverChangedGround()
	{
		using (TerrainTestKit.EditorTool<TerrainTool> editor = TerrainEditor())
		{
			TerrainManager terrain = Singleton<TerrainManager>.instance;
			byte[] original = terrain.GetHeightmap();
			Vector3 target = TerrainTestKit.Target;
			float flat = TerrainTestKit.Height(target);
			Stroke(editor, TerrainTool.Mode.Shift, 0, target, target);
			float bump = TerrainTestKit.Height(target);
			ExportHeightmapPanel export = HeightmapPanel<ExportHeightmapPanel>("FileName:UITextField", "FormatDropdown:UIDropDown", "PrecisionDropdown:UIDropDown", "FileList:UIListBox", "Export:UIButton", "Preview:UITextureSprite", "LoadingLabel:UILabel", "ProgressSprite:UISprite:LoadingLabel");
			ImportHeightmapPanel import = null;
			string path = Path.Combine(global::HeightmapPanel.heightMapsPath, "t5-terrain.png");
			try
			{
				export.Show();
				Assert.True(TestSetup.RunUntil(() => export.Find<UITextureSprite>("Preview").texture != null, 10f));
				export.Find<UIDropDown>("FormatDropdown").items = new[] { "PNG", "RAW", "TIFF" };
				export.Find<UIDropDown>("FormatDropdown").selectedIndex = 0;
				export.Find<UIDropDown>("PrecisionDropdown").items = new[] { "16", "8" };
				export.Find<UIDropDown>("PrecisionDropdown").selectedIndex = 0;
				export.Find<UITextField>("FileName").text = "t5-terrain";
				export.OnApply();
				Assert.True(File.Exists(path));
				editor.m_tool.Undo();
				TerrainTestKit.OnSimulation(delegate { });
				Assert.Equal(flat, TerrainTestKit.Height(target), 2);

				import = HeightmapPanel<ImportHeightmapPanel>("BitsLabel:UILabel", "FileList:UIListBox", "Apply:UIButton", "Preview:UITextureSprite", "ErrorLabel:UILabel", "LoadingLabel:UILabel", "ProgressSprite:UISprite:LoadingLabel");
				UIListBox files = import.Find<UIListBox>("FileList");
				import.Show();
				files.selectedIndex = Array.IndexOf(files.items, "t5-terrain.png");
				import.LoadSelected();
				Assert.True(TestSetup.RunUntil(() => import.Find<UILabel>("BitsLabel").text == "16-bits map", 10f), import.Find<UILabel>("ErrorLabel").text);
				import.OnApply();
				TerrainTestKit.OnSimulation(delegate { });
				Assert.Equal(bump, TerrainTestKit.Height(target), 2);
			}
			finally
			{
				TerrainTestKit.OnSimulation(delegate { terrain.SetHeightMap16(original); });
				UnityEngine.Object.Destroy(export.component.parent.gameObject);
				if (import != null)
				{
					UnityEngine.Object.Destroy(import.component.parent.gameObject);
				}
				File.Delete(path);
			}
		}
	}

	// A source placed with the water tool pours water onto dry ground; resetting the water dries it again.
	[Fact]
	public void WaterToolSourceFloodsDryGroundUntilTheWaterIsReset()
	{
		using (TerrainTestKit.EditorTool<WaterTool> editor = new TerrainTestKit.EditorTool<WaterTool>(ItemClass.Availability.MapEditor))
		{
			TerrainManager terrain = Singleton<TerrainManager>.instance;
			WaterSimulation water = terrain.WaterSimulation;
			Vector3 target = TerrainTestKit.Target;
			Vector2 at = new Vector2(target.x, target.z);
			float ground = TerrainTestKit.Height(target);
			editor.m_tool.m_mode = WaterTool.Mode.PlaceWater;
			editor.Select();
			Assert.False(terrain.HasWater(at));
			editor.Aim(target);
			editor.Mouse(EventType.MouseDown, 0);
			ushort source = 0;
			for (int i = 0; i < water.m_waterSources.m_size; i++)
			{
				if (water.m_waterSources.m_buffer[i].m_type == 1 && Vector3.Distance(water.m_waterSources.m_buffer[i].m_outputPosition, new Vector3(target.x, ground, target.z)) < 1f)
				{
					source = (ushort)(i + 1);
				}
			}
			Assert.NotEqual(0, source);
			try
			{
				TerrainTestKit.Simulate(64 * 12, terrain);
				Assert.True(terrain.HasWater(at));
				float level = terrain.WaterLevel(at);
				Assert.True(level > ground + 0.5f && level <= ground + 8.5f, ground + " -> " + level);
				Assert.True(terrain.SampleRawHeightSmoothWithWater(target, false, 0f) > ground + 0.5f);
				Assert.True(water.LockWaterSource(source).m_flow > 0);
				water.UnlockWaterSource(source, water.m_waterSources.m_buffer[source - 1]);
			}
			finally
			{
				TerrainTestKit.OnSimulation(delegate { water.ReleaseWaterSource(source); });
				water.m_resetWater = true;
				TerrainTestKit.Simulate(64 * 3, terrain);
			}
			Assert.False(terrain.HasWater(at));
		}
	}

	// Rain and fog targets come from the map's probabilities at each 4096th frame and the current values ease
	// towards them, the temperature towards the rain's range; the rain effect reads the current rain. With the
	// weather option off the targets fall back to none.
	[Fact]
	public void WeatherEasesTowardsDrawnRainAndOffWhenTheOptionIsOff()
	{
		TerrainTestKit.LoadedMap();
		WeatherManager weather = Singleton<WeatherManager>.instance;
		GameObject world = new GameObject("Weather");
		world.SetActive(false);
		WeatherProperties properties = world.AddComponent<WeatherProperties>();
		properties.m_rainProbabilityDay = properties.m_rainProbabilityNight = 100;
		properties.m_fogProbabilityDay = properties.m_fogProbabilityNight = 100;
		RainProperties rain = world.AddComponent<RainProperties>();
		rain.m_RainSpindleBase = new Mesh();
		rain.m_RainMaterial = new Material((Shader)null);
		world.SetActive(true);
		GameObject optionsObject = new GameObject("Options");
		optionsObject.SetActive(false);
		OptionsGameplayPanel options = optionsObject.AddComponent<OptionsGameplayPanel>();
		TerrainTestKit.KeepTime time = new TerrainTestKit.KeepTime();
		try
		{
			Assert.True(TestSetup.RunUntil(() => weather.m_properties == properties, 10f));
			options.enableWeather = true;
			SimulationManager simulation = Singleton<SimulationManager>.instance;
			// Past any storm's hold on the weather, then to the frame after the next draw.
			TerrainTestKit.Simulate(200, weather);
			TerrainTestKit.Simulate((int)(4096 - (simulation.m_currentFrameIndex & 0xFFF)) + 1, weather);
			Assert.InRange(weather.m_targetRain, 20 * 0.01f, 1f);
			Assert.Equal(0f, weather.m_targetFog);
			Assert.Equal(1f, weather.m_targetCloud);
			float start = weather.m_currentRain;
			TerrainTestKit.Simulate(512, weather);
			Assert.Equal(Mathf.MoveTowards(start, weather.m_targetRain, 512f / 1024f), weather.m_currentRain, 3);
			Assert.InRange(weather.m_targetTemperature, properties.m_minTemperatureRain, properties.m_maxTemperatureRain);
			EngineHost.RunFrame();
			Assert.Equal(weather.m_currentRain, rain.m_RainControl);

			options.enableWeather = false;
			TerrainTestKit.Simulate((int)(4096 - (simulation.m_currentFrameIndex & 0xFFF)) + 1, weather);
			Assert.Equal(0f, weather.m_targetRain);
			float raining = weather.m_currentRain;
			TerrainTestKit.Simulate(100, weather);
			Assert.Equal(Mathf.MoveTowards(raining, 0f, 100f / 1024f), weather.m_currentRain, 3);
		}
		finally
		{
			options.enableWeather = true;
			time.Dispose();
			UnityEngine.Object.Destroy(optionsObject);
			UnityEngine.Object.Destroy(world);
			EngineHost.RunFrame();
		}
		Assert.Null(weather.m_properties);
	}
}
