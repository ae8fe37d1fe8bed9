using System.IO;
using ColossalFramework.Plugins;
using UnityEngine.SceneManagement;
using Xunit;

public class StartTests
{
	// The start as the host runs it: Starter's set-up (a bad option is logged and passed over), the intro,
	// then the main menu scene, with the loading manager done and the settings kept in the data folder.
	[Fact]
	public void StartReachesTheMainMenu()
	{
		Host.Start(new[] { "-limitfps=notanumber", "-noWorkshop" });
		Assert.True(TestSetup.RunUntil(() => SceneManager.GetSceneByName("MainMenu").isLoaded && !LoadingManager.instance.m_currentlyLoading, 60f));
		Assert.True(PluginManager.noWorkshop);
		Assert.True(File.Exists(Path.Combine(TestSetup.dataPath, Settings.gameSettingsFile + ".cgs")));
	}
}
