using System.Diagnostics;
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

	// The program as it is started: it ends by itself after its frames (1: the game didn't quit), and after a quit
	// asked at the main menu (Ctrl+C; 0), the simulation's thread with it.
	[Fact]
	public void FramesAndAQuitEndTheProgram()
	{
		Assert.Equal(1, RunHost(null, "--frames=100"));
		Assert.Equal(0, RunHost("Scene: MainMenu"));
	}

	// Runs the host in its own process with its own data folder, asking it to quit once it logs the line.
	private static int RunHost(string quitAt, params string[] args)
	{
		// Started with Ctrl+C's signal as a terminal gives it, also when this run ignores it (as a background job does).
		ProcessStartInfo start = new ProcessStartInfo("env", new[] { "--default-signal=INT", "dotnet", typeof(Host).Assembly.Location, "-noWorkshop", "-limitfps=1000" }) { RedirectStandardOutput = true };
		foreach (string arg in args)
		{
			start.ArgumentList.Add(arg);
		}
		start.Environment["GAME_DATA_PATH"] = Path.Combine(TestSetup.dataPath, "Host");
		using (Process host = Process.Start(start))
		{
			host.OutputDataReceived += delegate (object sender, DataReceivedEventArgs e)
			{
				if (e.Data == quitAt)
				{
					Process.Start("kill", "-INT " + host.Id).WaitForExit();
				}
			};
			host.BeginOutputReadLine();
			try
			{
				Assert.True(host.WaitForExit(60000));
				return host.ExitCode;
			}
			finally
			{
				if (!host.HasExited)
				{
					host.Kill(true);
				}
			}
		}
	}
}
