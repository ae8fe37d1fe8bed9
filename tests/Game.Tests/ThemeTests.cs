/*
 * Drives the theme editor, the load-map and load-theme panels and the world properties panel
 * through the engine host, as a player would. The tests that open the theme editor wrap
 * EngineHost.sceneLoader so that, once the "InThemeEditor" scene loads, a hand-built panel is
 * added where the UI scene would hold it. Each load goes through LoadingManager.LoadLevel and then
 * runs frames until loading is complete. Each finally block puts back the loader, destroys the
 * panels, returns to the main menu, and deletes any package files written, passing each deleted
 * path to PackageManager.Update.
 */
using System;
using System.IO;
using System.Reflection;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Packaging;
using ColossalFramework.UI;
using UnityEngine;
using Xunit;

public class ThemeTests
{
	// A theme made in the theme editor (as the new-theme panel starts it) has its clean water colour changed by the
	// water properties panel and the grass tiling by hand; the save-theme panel writes the theme package, published,
	// and a new map started on that theme (as the new-map panel's user themes start it) gets the theme's values.
	[Fact]
	public void ThemeMadeInTheEditorIsSavedAndANewMapTakesItsValues()
	{
		// Starts from the main menu so the theme editor load below begins from the same scene
		// whatever an earlier test left.
		GameLevel.ToMainMenu();
		// The UI scene's content the host doesn't make: the editor's water panel.
		WaterPropertiesPanel water = null;
		// Kept so the wrapper can chain to it and the finally block can put it back.
		Func<string, bool> loader = EngineHost.sceneLoader;
		EngineHost.sceneLoader = delegate (string name)
		{
			// The real loader runs first so the scene exists before the panel is built; for any
			// other scene the panel stays null.
			bool loaded = loader(name);
			if (name == "InThemeEditor")
			{
				water = BuildWaterPanel();
			}
			return loaded;
		};
		// The package the save panel writes under the theme's save name; deleted when the test
		// ends.
		string package = Path.Combine(DataLocation.mapThemesPath, "Bluetheme" + PackageManager.packageExtension);
		Color blue = new Color(0.1f, 0.2f, 0.9f, 1f);
		SaveThemePanel save = null;
		// Both are restored in the finally block, because the level loads replace the simulation's
		// metadata.
		Locale localeOverride = Locale.LocaleOverride;
		SimulationMetaData metaData = SimulationManager.instance.m_metaData;
		try
		{
			SimulationMetaData ngs = new SimulationMetaData { m_gameInstanceIdentifier = Guid.NewGuid().ToString(), m_newMapAppVersion = 180610064u, m_updateMode = SimulationManager.UpdateMode.NewTheme, m_environment = "Sunny" };
			Assert.NotNull(LoadingManager.instance.LoadLevel(null, "ThemeEditor", "InThemeEditor", ngs, false));
			// Loading counts as done only when it is complete and no longer in progress; both load
			// waits allow up to 60 seconds.
			Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			// The tool mode shows the load really reached the theme editor.
			Assert.Equal(ItemClass.Availability.ThemeEditor, ToolManager.instance.m_properties.m_mode);

			water.component.Find("WaterColorClean").Find<UIColorField>("Value").selectedColor = blue;
			Assert.Equal(blue, TerrainManager.instance.m_properties.m_waterColorClean);
			// The grass tiling has no field on the built panel, so it is set on the properties
			// directly.
			TerrainManager.instance.m_properties.m_grassTiling = 0.05f;
			// The save panel gets a small default preview texture from the build callback.
			save = ModTests.BuildPanel<SaveThemePanel>(p => p.GetComponent<SaveThemePanel>().m_DefaultThemePreviewTexture = new Texture2D(4, 4), "MapName:UITextField", "SaveName:UITextField", "Publish:UICheckBox", "SnapShot:UITextureSprite", "CurrentSnapShot:UILabel", "SaveList:UIListBox", "Previous:UIButton", "Next:UIButton", "Save:UIButton");
			save.Find<UITextField>("SaveName").text = "Bluetheme";
			save.Find<UITextField>("MapName").text = "Blue Water";
			save.Find<UICheckBox>("Publish").isChecked = true;
			save.OnSave();
			// Waits first for saving to begin; without this, the wait for it to end could pass
			// before it starts.
			Assert.True(TestSetup.RunUntil(() => SaveThemePanel.isSaving, 5f));
			Assert.True(TestSetup.RunUntil(() => !SaveThemePanel.isSaving, 20f));
			// Leaving the editor means the map below gets its values from the saved package, not
			// from the live properties.
			GameLevel.ToMainMenu();

			// As NewMapUserThemePanel lists it (published themes only) and CreateRoutine starts the map.
			Package.Asset asset = PackageManager.FindPackageAt(package).Find("Bluetheme");
			MapThemeMetaData theme = asset.Instantiate<MapThemeMetaData>();
			// Links the instantiated metadata back to its package asset, as the new-map panel
			// does.
			theme.SetSelfRef(asset);
			Assert.True(theme.isPublished);
			Assert.Equal("Sunny", theme.environment);
			Assert.NotNull(theme.grassDiffuseAsset);
			// No environment is set here, so the "Sunny" asserted above must come from the theme.
			SimulationMetaData ss = new SimulationMetaData { m_gameInstanceIdentifier = Guid.NewGuid().ToString(), m_newMapAppVersion = 180610064u, m_updateMode = SimulationManager.UpdateMode.NewMap, m_MapThemeMetaData = theme };
			Assert.NotNull(LoadingManager.instance.LoadLevel(null, "MapEditor", "InMapEditor", ss, false));
			Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			// The theme's name is the one typed into the save panel's MapName field.
			Assert.Equal("Blue Water", SimulationManager.instance.m_metaData.m_MapThemeMetaData.name);
			Assert.Equal(blue, TerrainManager.instance.m_properties.m_waterColorClean);
			Assert.Equal(0.05f, TerrainManager.instance.m_properties.m_grassTiling);
		}
		finally
		{
			// Put back before the return to the main menu, so that load goes through the original
			// loader.
			EngineHost.sceneLoader = loader;
			// Either panel may still be null if the test failed before building it.
			foreach (MonoBehaviour panel in new MonoBehaviour[] { water, save })
			{
				if (panel != null)
				{
					UnityEngine.Object.Destroy(panel.gameObject);
				}
			}
			GameLevel.ToMainMenu();
			Locale.LocaleOverride = localeOverride;
			SimulationManager.instance.m_metaData = metaData;
			File.Delete(package);
			PackageManager.Update(package);
		}
	}

	// A map saved with a theme override, as the save-map panel packs it, and that theme in the themes folder: the
	// load-map panel's first showing selects the map, and its override list offers the theme and has it chosen, with no
	// missing-theme warning.
	[Fact]
	public void LoadMapPanelShownFirstChoosesTheThemeAMapWasSavedWith()
	{
		ModTests.EnsureSettings();
		Package themePackage = new Package("Greentheme");
		// The theme asset's full name becomes the map's theme reference below; this is the link
		// the load-map panel has to resolve.
		Package.Asset themeAsset = themePackage.AddAsset("Greentheme", new MapThemeMetaData { name = "Green", environment = "Sunny", timeStamp = DateTime.Now, mods = new ModInfo[0] }, UserAssetType.MapThemeMetaData);
		string theme = Path.Combine(DataLocation.mapThemesPath, "Greentheme" + PackageManager.packageExtension);
		themePackage.Save(theme);
		Package mapPackage = new Package("Greenmap");
		mapPackage.AddAsset("Greenmap", new MapMetaData { mapName = "Green map", environment = "Sunny", mapThemeRef = themeAsset.fullName, timeStamp = DateTime.Now, mods = new ModInfo[0] }, UserAssetType.MapMetaData);
		string map = Path.Combine(DataLocation.mapLocation, "Greenmap" + PackageManager.packageExtension);
		mapPackage.Save(map);
		// Newest first, so the new map is the one the first showing selects whatever other maps are listed.
		LoadMapPanel panel = ModTests.BuildPanel<LoadMapPanel>(delegate (UIPanel p)
		{
			UIDropDown sortBy = p.Find<UIDropDown>("SortBy");
			sortBy.items = new[] { Locale.Get("PANEL_SORT_NAME"), Locale.Get("PANEL_SORT_MODIFIED") };
			// Index 1 is the sort by modification time.
			sortBy.selectedIndex = 1;
		}, "SortBy:UIDropDown", "SaveList:UIListBox", "MapTheme:UILabel", "MapName:UILabel", "SnapShot:UITextureSprite", "Load:UIButton", "OverridePanel:UIPanel", "OverrideMapTheme:UIDropDown");
		UIPanel component = panel.GetComponent<UIPanel>();
		try
		{
			// Hidden first so that Show raises a visibility change.
			component.Hide();
			// Wires the panel's private visibility handler to the event, as its prefab binds it.
			component.eventVisibilityChanged += delegate (UIComponent c, bool visible) { typeof(LoadMapPanel).GetMethod("OnVisibilityChanged", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, new object[] { c, visible }); };
			// The first showing must log no errors, exceptions or asserts.
			Assert.Empty(TestSetup.ErrorsDuring(component.Show));
			Assert.Equal("Green map", component.Find<UILabel>("MapName").text);
			Assert.Equal("Green", component.Find<UIDropDown>("OverrideMapTheme").selectedValue);
			Assert.False(panel.showMissingThemeWarning);
		}
		finally
		{
			panel.gameObject.SetActive(false);
			UnityEngine.Object.Destroy(panel.gameObject);
			File.Delete(theme);
			File.Delete(map);
			PackageManager.Update(theme);
			PackageManager.Update(map);
		}
	}

	// With no theme to list, the load-theme panel's Load is off, and Return on the panel loads nothing.
	[Fact]
	public void ReturnOnAnEmptyLoadThemePanelLoadsNothing()
	{
		GameLevel.ToMainMenu();
		LoadThemePanel panel = ModTests.BuildPanel<LoadThemePanel>("SaveList:UIListBox", "MapTheme:UILabel", "MapName:UILabel", "SnapShot:UITextureSprite", "Load:UIButton");
		try
		{
			// Fills the list from the themes folder, which holds no theme here, so the list is
			// empty.
			typeof(LoadThemePanel).GetMethod("Refresh", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, null);
			Assert.Empty(panel.Find<UIListBox>("SaveList").items);
			Assert.False(panel.Find<UIButton>("Load").isEnabled);
			// Return is sent with no modifier keys, as a plain key press.
			panel.OnKeyDown(panel.component, new UIKeyEventParameter(panel.component, KeyCode.Return, EventModifiers.None));
			// No level load may have started from the empty list.
			Assert.False(LoadingManager.instance.m_currentlyLoading);
		}
		finally
		{
			UnityEngine.Object.Destroy(panel.gameObject);
		}
	}

	// In the theme editor the world panel's day temperatures are edited (a minimum above the maximum) and reset.
	[Fact]
	public void WorldPanelTemperaturesReachTheWeatherAndResetToTheThemes()
	{
		GameLevel.ToMainMenu();
		WorldPropertiesPanel world = null;
		Func<string, bool> loader = EngineHost.sceneLoader;
		EngineHost.sceneLoader = delegate (string name)
		{
			bool loaded = loader(name);
			if (name == "InThemeEditor")
			{
				world = BuildWorldPanel();
			}
			return loaded;
		};
		try
		{
			SimulationMetaData ngs = new SimulationMetaData { m_gameInstanceIdentifier = Guid.NewGuid().ToString(), m_newMapAppVersion = 180610064u, m_updateMode = SimulationManager.UpdateMode.NewTheme, m_environment = "Sunny" };
			Assert.NotNull(LoadingManager.instance.LoadLevel(null, "ThemeEditor", "InThemeEditor", ngs, false));
			Assert.True(TestSetup.RunUntil(() => LoadingManager.instance.m_loadingComplete && !LoadingManager.instance.m_currentlyLoading, 60f));
			WeatherProperties weather = WeatherManager.instance.m_properties;
			// The theme's day range, recorded before editing so the reset can be checked against
			// it.
			float minDay = weather.m_minTemperatureDay;
			float maxDay = weather.m_maxTemperatureDay;
			UIComponent temperature = world.component.Find("Temperature");
			UITextField min = temperature.Find("TempDay").Find<UITextField>("ValueMin");
			// The value is entered as typing would enter it: focus, new text, then unfocus.
			min.Focus();
			min.text = (maxDay + 5f).ToString("0.0");
			min.Unfocus();
			// A minimum above the maximum lifts the maximum with it: with a maximum of 30 the
			// typed 35.0 makes both 35.
			Assert.Equal(maxDay + 5f, weather.m_minTemperatureDay);
			Assert.Equal(maxDay + 5f, weather.m_maxTemperatureDay);
			// Reset brings both day values back to the recorded ones.
			temperature.Find<UIButton>("Reset").SimulateClick();
			Assert.Equal(minDay, weather.m_minTemperatureDay);
			Assert.Equal(maxDay, weather.m_maxTemperatureDay);
		}
		finally
		{
			EngineHost.sceneLoader = loader;
			if (world != null)
			{
				UnityEngine.Object.Destroy(world.gameObject);
			}
			GameLevel.ToMainMenu();
		}
	}

	/// <summary>
	/// Builds a world panel with a Temperature group (Reset and four min/max field pairs) and a
	/// Weather group (Reset and five probability panels, each holding a slider named "Slider").
	/// </summary>
	private static WorldPropertiesPanel BuildWorldPanel()
	{
		return ModTests.BuildPanel<WorldPropertiesPanel>(delegate (UIPanel panel)
		{
			GameObject temperature = ModTests.AddChild(panel.gameObject, typeof(UIPanel), "Temperature").gameObject;
			ModTests.AddChild(temperature, typeof(UIButton), "Reset");
			foreach (string pair in new[] { "TempDay", "TempNight", "TempRain", "TempFog" })
			{
				GameObject fields = ModTests.AddChild(temperature, typeof(UIPanel), pair).gameObject;
				ModTests.AddChild(fields, typeof(UITextField), "ValueMin");
				ModTests.AddChild(fields, typeof(UITextField), "ValueMax");
			}
			GameObject probabilities = ModTests.AddChild(panel.gameObject, typeof(UIPanel), "Weather").gameObject;
			ModTests.AddChild(probabilities, typeof(UIButton), "Reset");
			foreach (string slider in new[] { "DayRainProb", "NightRainProb", "DayFogProb", "NightFogProb", "NorthernLightsProb" })
			{
				ModTests.AddChild(ModTests.AddChild(probabilities, typeof(UIPanel), slider).gameObject, typeof(UISlider), "Slider");
			}
		});
	}

	/// <summary>
	/// Builds a water panel with a Reset button and five groups; the three colour groups hold a
	/// UIColorField named "Value", and the foam and normal groups a UITextureSprite named
	/// "Texture".
	/// </summary>
	private static WaterPropertiesPanel BuildWaterPanel()
	{
		return ModTests.BuildPanel<WaterPropertiesPanel>(delegate (UIPanel panel)
		{
			ModTests.AddChild(panel.gameObject, typeof(UIButton), "Reset");
			foreach (string group in new[] { "WaterFoam", "WaterNormal", "WaterColorClean", "WaterColorDirty", "WaterColorUnder" })
			{
				bool colour = group.StartsWith("WaterColor");
				ModTests.AddChild(ModTests.AddChild(panel.gameObject, typeof(UIPanel), group).gameObject, colour ? typeof(UIColorField) : typeof(UITextureSprite), colour ? "Value" : "Texture");
			}
		});
	}
}
