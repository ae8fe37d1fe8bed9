using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;
using Xunit;

// The engine stand-in's state is static (one engine a process), so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public static class TestSetup
{
	// A fresh data folder for the whole run, set before anything reads it.
	[ModuleInitializer]
	public static void Init()
	{
		string path = Path.Combine(Path.GetTempPath(), "game-tests-" + Guid.NewGuid().ToString("N"));
		Directory.CreateDirectory(path);
		Environment.SetEnvironmentVariable("GAME_DATA_PATH", path);
	}

	public static string dataPath
	{
		get { return Environment.GetEnvironmentVariable("GAME_DATA_PATH"); }
	}

	// The errors and exceptions logged while the action runs.
	public static List<string> ErrorsDuring(Action action)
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
		Application.logMessageReceivedThreaded += hook;
		try
		{
			action();
		}
		finally
		{
			Application.logMessageReceivedThreaded -= hook;
		}
		return errors;
	}

	// Runs frames until the condition holds; false if it doesn't within the time.
	public static bool RunUntil(Func<bool> condition, float seconds)
	{
		DateTime end = DateTime.UtcNow.AddSeconds(seconds);
		while (!condition())
		{
			if (DateTime.UtcNow > end)
			{
				return false;
			}
			EngineHost.RunFrame();
		}
		return true;
	}
}
