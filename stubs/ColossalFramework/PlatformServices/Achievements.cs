// Stand-in for the platform's achievements: kept locally, in a file of unlocked ids under the data folder.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace ColossalFramework.PlatformServices
{
	public class Achievement
	{
		private Achievements m_Owner;

		internal Achievement(Achievements owner, string id)
		{
			m_Owner = owner;
			this.id = id;
		}

		public string id { get; private set; }

		public bool achieved { get; internal set; }

		// The platform hands no icons to an offline game.
		public Texture2D icon
		{
			get
			{
				return null;
			}
		}

		public void Unlock()
		{
			if (!achieved)
			{
				achieved = true;
				m_Owner.Changed();
			}
		}
	}

	public class Achievements : IEnumerable<Achievement>
	{
		public delegate void RefreshHandler();

		private readonly List<Achievement> m_List = new List<Achievement>();

		private readonly Dictionary<string, Achievement> m_ById = new Dictionary<string, Achievement>();

		private readonly object m_Lock = new object();

		private bool m_Loaded;

		public event RefreshHandler eventRefresh;

		// One unlocked id a line.
		private static string filePath
		{
			get
			{
				return Path.Combine(Application.persistentDataPath, "Achievements.txt");
			}
		}

		public Achievement this[string id]
		{
			get
			{
				lock (m_Lock)
				{
					Load();
					return Get(id);
				}
			}
		}

		// Keys are the achievement ids (values, their display names, are not needed offline).
		public void Register(Dictionary<string, string> achievements)
		{
			lock (m_Lock)
			{
				Load();
				foreach (string id in achievements.Keys)
				{
					Get(id);
				}
			}
			Refresh();
		}

		public void ClearAll()
		{
			lock (m_Lock)
			{
				Load();
				foreach (Achievement achievement in m_List)
				{
					achievement.achieved = false;
				}
			}
			Changed();
		}

		public IEnumerator<Achievement> GetEnumerator()
		{
			lock (m_Lock)
			{
				Load();
				return new List<Achievement>(m_List).GetEnumerator();
			}
		}

		IEnumerator IEnumerable.GetEnumerator()
		{
			return GetEnumerator();
		}

		internal void Changed()
		{
			Save();
			Refresh();
		}

		private void Refresh()
		{
			if (eventRefresh != null)
			{
				eventRefresh();
			}
		}

		private Achievement Get(string id)
		{
			Achievement achievement;
			if (!m_ById.TryGetValue(id, out achievement))
			{
				achievement = new Achievement(this, id);
				m_ById.Add(id, achievement);
				m_List.Add(achievement);
			}
			return achievement;
		}

		private void Load()
		{
			if (m_Loaded)
			{
				return;
			}
			m_Loaded = true;
			try
			{
				if (File.Exists(filePath))
				{
					foreach (string line in File.ReadAllLines(filePath))
					{
						string id = line.Trim();
						if (id.Length > 0)
						{
							Get(id).achieved = true;
						}
					}
				}
			}
			catch (Exception e)
			{
				Debug.LogWarning("Could not read achievements: " + e.Message);
			}
		}

		private void Save()
		{
			List<string> unlocked = new List<string>();
			lock (m_Lock)
			{
				foreach (Achievement achievement in m_List)
				{
					if (achievement.achieved)
					{
						unlocked.Add(achievement.id);
					}
				}
			}
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(filePath));
				File.WriteAllLines(filePath, unlocked.ToArray());
			}
			catch (Exception e)
			{
				Debug.LogWarning("Could not write achievements: " + e.Message);
			}
		}
	}
}
