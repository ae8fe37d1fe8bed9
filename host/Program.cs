// The start: does the engine's part of starting the game and no more. It creates the first scene's object (a
// GameObject holding Starter, with the fields the scene gives it), hands its arguments to the game's command
// line, runs the engine stand-in's frame loop, and creates the objects of each scene the game loads by name.
using System;
using System.Collections.Generic;
using ColossalFramework;
using UnityEngine;

public static class Host
{
	// Scenes the game loads by name. None of them holds a game class that the code looks up before the main
	// menu: their content is art, sound and UI prefabs, which the stand-ins don't make.
	private static readonly HashSet<string> s_scenes = new HashSet<string>
	{
		"LoadingAnimation", "IntroScreen", "IntroScreen2", "MainMenu"
	};

	private static volatile bool s_quitAsked;

	public static int Main(string[] args)
	{
		int frames = -1;
		List<string> gameArgs = new List<string>();
		foreach (string arg in args)
		{
			if (arg.StartsWith("--frames="))
			{
				frames = int.Parse(arg.Substring("--frames=".Length));
			}
			else
			{
				gameArgs.Add(arg);
			}
		}
		// Ctrl+C asks the game to quit, as closing its window would; the frame loop passes it on.
		Console.CancelKeyPress += delegate (object sender, ConsoleCancelEventArgs e)
		{
			e.Cancel = true;
			s_quitAsked = true;
		};
		Start(gameArgs.ToArray());
		return Run(frames) ? 0 : 1;
	}

	public static void Start(string[] gameArgs)
	{
		CommandLine.arguments = gameArgs;
		EngineHost.sceneLoader = LoadScene;
		GameObject starter = new GameObject("Starter");
		starter.SetActive(false);
		starter.AddComponent<Starter>().m_loadIntro = true;
		starter.SetActive(true);
	}

	// Runs frames until the game quits, or for the given number of frames; true when the game quit.
	public static bool Run(int frames)
	{
		for (int i = 0; frames < 0 || i < frames; i++)
		{
			if (s_quitAsked)
			{
				s_quitAsked = false;
				Application.Quit();
			}
			EngineHost.RunFrame();
			if (EngineHost.quitRequested)
			{
				return true;
			}
		}
		return false;
	}

	private static bool LoadScene(string name)
	{
		Debug.Log("Scene: " + name);
		return s_scenes.Contains(name);
	}
}
