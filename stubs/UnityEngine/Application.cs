// Stand-in for the Unity engine: Application, PlayerPrefs (kept in a file), Screen and SystemInfo of this machine.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
	public enum RuntimePlatform
	{
		OSXEditor = 0,
		OSXPlayer = 1,
		WindowsPlayer = 2,
		WindowsEditor = 7,
		LinuxPlayer = 13,
		LinuxEditor = 16
	}

	public enum SystemLanguage
	{
		Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian,
		Faroese, Finnish, French, German, Greek, Hebrew, Hungarian, Icelandic, Indonesian, Italian, Japanese, Korean,
		Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
		Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
	}

	public static class Application
	{
		public delegate void LogCallback(string condition, string stackTrace, LogType type);

		public static event LogCallback logMessageReceivedThreaded;

		public static bool isPlaying { get { return true; } }
		public static bool isEditor { get { return false; } }
		public static bool runInBackground { get; set; }
		public static int targetFrameRate { get; set; } = -1;

		public static RuntimePlatform platform
		{
			get
			{
				if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
					return RuntimePlatform.WindowsPlayer;
				if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
					return RuntimePlatform.OSXPlayer;
				return RuntimePlatform.LinuxPlayer;
			}
		}

		/// <summary>
		/// Unlike Unity, which asks the operating system, this reads the UI culture: en-US climbs
		/// to neutral en, whose English name English matches a value; a name matching no value
		/// gives Unknown.
		/// </summary>
		public static SystemLanguage systemLanguage
		{
			get
			{
				CultureInfo c = CultureInfo.CurrentUICulture;
				while (!c.IsNeutralCulture && !Equals(c.Parent, CultureInfo.InvariantCulture))
					c = c.Parent;
				return Enum.TryParse(c.EnglishName, out SystemLanguage l) ? l : SystemLanguage.Unknown;
			}
		}

		// GAME_DATA_PATH if set, else <LocalApplicationData>/CityGame.
		public static string persistentDataPath
		{
			get
			{
				string path = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
				if (string.IsNullOrEmpty(path))
					path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CityGame");
				return path;
			}
		}
		/// <summary>
		/// The program's base folder without a trailing separator, whereas a Unity player's data
		/// path is its _Data folder.
		/// </summary>
		public static string dataPath
		{
			get { return AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar); }
		}

		// The quit takes place at the end of the frame, after OnApplicationQuit (which may cancel it).
		public static void Quit() { Engine.RequestQuit(); }
		public static void CancelQuit() { Engine.s_quitCancelled = true; }

		// No browser here: the request is logged only.
		public static void OpenURL(string url) { Debug.Log("OpenURL: " + url); }

		// Nothing is rendered, so there is no picture to capture.
		public static void CaptureScreenshot(string filename, int superSize) { Debug.LogWarning("CaptureScreenshot: nothing is rendered, " + filename + " not written"); }
		public static void CaptureScreenshot(string filename) { CaptureScreenshot(filename, 1); }

		internal static void RaiseLog(string condition, string stackTrace, LogType type)
		{
			logMessageReceivedThreaded?.Invoke(condition, stackTrace, type);
		}
	}

	// Kept in a file (PlayerPrefs.txt, one "type key value" per line) under persistentDataPath.
	public static class PlayerPrefs
	{
		private static Dictionary<string, object> s_values;

		private static string FilePath { get { return Path.Combine(Application.persistentDataPath, "PlayerPrefs.txt"); } }

		private static Dictionary<string, object> Values
		{
			get
			{
				if (s_values == null)
				{
					s_values = new Dictionary<string, object>();
					if (File.Exists(FilePath))
					{
						foreach (string line in File.ReadAllLines(FilePath))
						{
							string[] p = line.Split(new[] { '\t' }, 3);
							if (p.Length < 3)
								continue;
							string key = Uri.UnescapeDataString(p[1]);
							if (p[0] == "i")
								s_values[key] = int.Parse(p[2], CultureInfo.InvariantCulture);
							else if (p[0] == "f")
								s_values[key] = float.Parse(p[2], CultureInfo.InvariantCulture);
							else
								s_values[key] = Uri.UnescapeDataString(p[2]);
						}
					}
				}
				return s_values;
			}
		}

		/// <summary>
		/// Writes the whole file on each call, where Unity keeps the change in memory until Save or
		/// quit.
		/// </summary>
		public static void SetInt(string key, int value) { lock (typeof(PlayerPrefs)) { Values[key] = value; Save(); } }

		public static void Save()
		{
			lock (typeof(PlayerPrefs))
			{
				List<string> lines = new List<string>();
				foreach (KeyValuePair<string, object> p in Values)
				{
					string type = p.Value is int ? "i" : p.Value is float ? "f" : "s";
					string value = p.Value is string s ? Uri.EscapeDataString(s) : Convert.ToString(p.Value, CultureInfo.InvariantCulture);
					lines.Add(type + "\t" + Uri.EscapeDataString(p.Key) + "\t" + value);
				}
				Directory.CreateDirectory(Application.persistentDataPath);
				File.WriteAllLines(FilePath, lines);
			}
		}
	}

	public struct Resolution
	{
		public int width;
		public int height;
		public int refreshRate;
	}

	// There is no display: a fixed 1920x1080 desktop, whose window size follows SetResolution.
	public static class Screen
	{
		private static int s_width = 1920;
		private static int s_height = 1080;

		public static int width { get { return s_width; } }
		public static int height { get { return s_height; } }
		public static bool fullScreen { get; set; } = true;
		public static Resolution currentResolution { get { return new Resolution { width = 1920, height = 1080, refreshRate = 60 }; } }

		public static void SetResolution(int width, int height, bool fullscreen)
		{
			s_width = width;
			s_height = height;
			fullScreen = fullscreen;
		}
	}

	// This machine; the graphics device is the engine's null device (no rendering) that accepts every feature.
	public static class SystemInfo
	{
		public static int processorCount { get { return Environment.ProcessorCount; } }
		public static string processorType { get { return RuntimeInformation.ProcessArchitecture.ToString(); } }
		/// <summary>
		/// Memory the .NET runtime may use, in megabytes; a process memory limit can make it
		/// smaller than the machine's RAM, which Unity reports.
		/// </summary>
		public static int systemMemorySize { get { return (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024)); } }
		public static string operatingSystem { get { return RuntimeInformation.OSDescription; } }
		public static string deviceModel { get { return Environment.MachineName; } }
		/// <summary>
		/// Unity derives this from the hardware; here it is the lowercase hex SHA-1 of machine name
		/// and user name, so it changes when either does.
		/// </summary>
		public static string deviceUniqueIdentifier
		{
			get
			{
				byte[] hash = System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(Environment.MachineName + "/" + Environment.UserName));
				return Convert.ToHexString(hash).ToLowerInvariant();
			}
		}
		public static string graphicsDeviceName { get { return "Null Device"; } }
		public static string graphicsDeviceVersion { get { return "NULL 1.0 [1.0]"; } }
		public static int graphicsMemorySize { get { return 0; } }
		public static int graphicsShaderLevel { get { return 50; } }
		public static bool supportsImageEffects { get { return true; } }
		public static bool SupportsRenderTextureFormat(RenderTextureFormat format) { return true; }
	}
}
