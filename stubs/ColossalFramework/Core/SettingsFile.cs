// Replacement for the framework library: SettingsFile, GameSettings and GameSettingsException (settings kept in files under the data folder).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ColossalFramework.IO;

namespace ColossalFramework
{
	public class GameSettingsException : Exception
	{
		public GameSettingsException(string message) : base(message)
		{
		}

		public GameSettingsException(string message, Exception inner) : base(message, inner)
		{
		}
	}

	// One settings file: typed values by name, read when added to GameSettings and written on every change.
	// Lines are "type<TAB>name<TAB>value"; type is b, i, f, s or k (an InputKey).
	public class SettingsFile
	{
		public const string kExtension = ".cgs";

		private readonly Dictionary<string, object> m_Values = new Dictionary<string, object>();

		private string m_FileName;

		private string m_SystemFileName;

		private string m_CloudName;

		public string fileName
		{
			get { return m_FileName; }
			set { m_FileName = value; }
		}

		// A file shared by all the maker's products: kept in the System folder of the data root.
		public string systemFileName
		{
			get { return m_SystemFileName; }
			set { m_SystemFileName = value; }
		}

		// A file the platform would keep in its cloud: kept in the Cloud folder of the data root.
		public string cloudName
		{
			get { return m_CloudName; }
			set { m_CloudName = value; }
		}

		public string name => m_FileName ?? m_SystemFileName ?? m_CloudName;

		public string pathName
		{
			get
			{
				if (m_FileName != null)
				{
					return Path.Combine(DataLocation.localApplicationData, m_FileName + kExtension);
				}
				if (m_SystemFileName != null)
				{
					return Path.Combine(Path.Combine(DataLocation.localApplicationData, "System"), m_SystemFileName + kExtension);
				}
				return Path.Combine(Path.Combine(DataLocation.localApplicationData, "Cloud"), m_CloudName + kExtension);
			}
		}

		public bool Contains(string key)
		{
			lock (m_Values)
			{
				return m_Values.ContainsKey(key);
			}
		}

		public bool TryGet<T>(string key, out T value)
		{
			lock (m_Values)
			{
				if (m_Values.TryGetValue(key, out object obj) && obj is T)
				{
					value = (T)obj;
					return true;
				}
			}
			value = default(T);
			return false;
		}

		public void Set(string key, object value)
		{
			lock (m_Values)
			{
				if (m_Values.TryGetValue(key, out object old) && object.Equals(old, value))
				{
					return;
				}
				m_Values[key] = value;
				Save();
			}
		}

		public void DeleteEntry(string key)
		{
			lock (m_Values)
			{
				if (m_Values.Remove(key))
				{
					Save();
				}
			}
		}

		public void Clear()
		{
			lock (m_Values)
			{
				m_Values.Clear();
				Save();
			}
		}

		public void Load()
		{
			lock (m_Values)
			{
				m_Values.Clear();
				string path = pathName;
				if (!File.Exists(path))
				{
					return;
				}
				foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
				{
					string[] parts = line.Split('\t');
					if (parts.Length != 3)
					{
						continue;
					}
					string key = Unescape(parts[1]);
					string text = Unescape(parts[2]);
					CultureInfo inv = CultureInfo.InvariantCulture;
					switch (parts[0])
					{
					case "b":
						m_Values[key] = text == "1";
						break;
					case "i":
						m_Values[key] = int.Parse(text, inv);
						break;
					case "f":
						m_Values[key] = float.Parse(text, inv);
						break;
					case "s":
						m_Values[key] = text;
						break;
					case "k":
						m_Values[key] = (InputKey)int.Parse(text, inv);
						break;
					}
				}
			}
		}

		public void Save()
		{
			lock (m_Values)
			{
				StringBuilder sb = new StringBuilder();
				foreach (KeyValuePair<string, object> kv in m_Values)
				{
					string type;
					string text;
					object v = kv.Value;
					if (v is bool)
					{
						type = "b";
						text = ((bool)v) ? "1" : "0";
					}
					else if (v is int)
					{
						type = "i";
						text = ((int)v).ToString(CultureInfo.InvariantCulture);
					}
					else if (v is float)
					{
						type = "f";
						text = ((float)v).ToString("R", CultureInfo.InvariantCulture);
					}
					else if (v is InputKey)
					{
						type = "k";
						text = ((int)(InputKey)v).ToString(CultureInfo.InvariantCulture);
					}
					else
					{
						type = "s";
						text = (string)v ?? string.Empty;
					}
					sb.Append(type).Append('\t').Append(Escape(kv.Key)).Append('\t').Append(Escape(text)).Append('\n');
				}
				string path = pathName;
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				string temp = path + ".tmp";
				File.WriteAllText(temp, sb.ToString(), new UTF8Encoding(false));
				File.Move(temp, path, true);
			}
		}

		private static string Escape(string s)
		{
			return s.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
		}

		private static string Unescape(string s)
		{
			if (s.IndexOf('\\') < 0)
			{
				return s;
			}
			StringBuilder sb = new StringBuilder(s.Length);
			for (int i = 0; i < s.Length; i++)
			{
				char c = s[i];
				if (c == '\\' && i + 1 < s.Length)
				{
					char n = s[++i];
					sb.Append(n == 't' ? '\t' : n == 'n' ? '\n' : n == 'r' ? '\r' : n);
				}
				else
				{
					sb.Append(c);
				}
			}
			return sb.ToString();
		}
	}

	// The registry of settings files, found by the name they were added under.
	public static class GameSettings
	{
		private static readonly Dictionary<string, SettingsFile> sFiles = new Dictionary<string, SettingsFile>();

		public static void AddSettingsFile(params SettingsFile[] files)
		{
			foreach (SettingsFile file in files)
			{
				if (file.name == null)
				{
					throw new GameSettingsException("A settings file needs a name");
				}
				try
				{
					file.Load();
				}
				catch (Exception ex)
				{
					throw new GameSettingsException("Settings file '" + file.pathName + "' could not be read: " + ex.Message, ex);
				}
				lock (sFiles)
				{
					sFiles[file.name] = file;
				}
			}
		}

		public static SettingsFile FindSettingsFileByName(string name)
		{
			if (name == null)
			{
				return null;
			}
			lock (sFiles)
			{
				sFiles.TryGetValue(name, out SettingsFile file);
				return file;
			}
		}

		// Empties every settings file; with resetUnplayedMilestone false, the userGameState file keeps its entries.
		public static void ClearAll(bool resetUnplayedMilestone)
		{
			lock (sFiles)
			{
				foreach (SettingsFile file in sFiles.Values)
				{
					if (!resetUnplayedMilestone && file.name == "userGameState")
					{
						continue;
					}
					file.Clear();
				}
			}
		}
	}
}
