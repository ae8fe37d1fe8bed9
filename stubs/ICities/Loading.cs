// Mod API stand-in: the loading interface and the extension a mod writes to hear of levels loading.
namespace ICities
{
	public interface ILoading
	{
		IManagers managers { get; }

		bool loadingComplete { get; }

		AppMode currentMode { get; }

		string currentTheme { get; set; }
	}

	public interface ILoadingExtension
	{
		void OnCreated(ILoading loading);

		void OnReleased();

		void OnLevelLoaded(LoadMode mode);

		void OnLevelUnloading();
	}

	public enum AppMode
	{
		Game,
		MapEditor,
		AssetEditor,
		ThemeEditor,
		ScenarioEditor
	}

	// The same values as the simulation's update mode, so the game passes its mode over by a cast.
	public enum LoadMode
	{
		Undefined = -1,
		NewMap,
		LoadMap,
		NewGameFromMap,
		LoadGame,
		NewAsset,
		LoadAsset,
		NewTheme,
		LoadTheme,
		NewScenarioFromGame,
		NewScenarioFromMap,
		LoadScenario,
		NewGameFromScenario,
		UpdateScenarioFromGame,
		UpdateScenarioFromMap
	}
}
