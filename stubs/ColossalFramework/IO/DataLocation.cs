// Replacement for the framework library: DataLocation, the data folders under one root (the engine's persistent data path unless moved).
using System.IO;
using UnityEngine;

namespace ColossalFramework.IO
{
	public static class DataLocation
	{
		private static string sLocalApplicationData;

		public static bool isEditor;

		public static string productName;

		public static uint productVersion;

		public static string migrateProductFrom;

		// The data root; a host or test may move it.
		public static string localApplicationData
		{
			get { return Ensure(sLocalApplicationData ?? Application.persistentDataPath); }
			set { sLocalApplicationData = value; }
		}

		// The game's own content shipped beside the program (maps, locales).
		public static string gameContentPath => Path.Combine(Application.dataPath, "Files");

		public static string addonsPath => Ensure(Path.Combine(localApplicationData, "Addons"));

		public static string modsPath => Ensure(Path.Combine(addonsPath, "Mods"));

		public static string assetsPath => Ensure(Path.Combine(addonsPath, "Assets"));

		public static string mapThemesPath => Ensure(Path.Combine(addonsPath, "MapThemes"));

		public static string mapLocation => Ensure(Path.Combine(localApplicationData, "Maps"));

		public static string saveLocation => Ensure(Path.Combine(localApplicationData, "Saves"));

		public static string scenarioLocation => Ensure(Path.Combine(localApplicationData, "Scenarios"));

		private static string Ensure(string path)
		{
			if (!Directory.Exists(path))
			{
				Directory.CreateDirectory(path);
			}
			return path;
		}
	}
}
