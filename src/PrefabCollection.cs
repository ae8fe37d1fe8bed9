using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using UnityEngine;

// The prefabs of one kind. Loaded prefabs are kept in load order (GetLoaded) and by name
// (FindLoaded; a prefab also answers to the names it replaces). Saved data refers to prefabs by
// prefab index (GetPrefab): a slot that keeps a prefab name for the whole session, so an index read
// from a save still means the same prefab once BindPrefabs has put the loaded prefabs into their
// slots. In a save the indices are written through a table of the names used.
public static class PrefabCollection<T> where T : PrefabInfo
{
	private class Slot
	{
		public string m_name;

		public T m_prefab;
	}

	private static readonly object m_lock = new object();

	private static List<T> m_loaded = new List<T>();

	private static Dictionary<string, T> m_loadedByName = new Dictionary<string, T>();

	private static List<Slot> m_slots = new List<Slot>();

	private static Dictionary<string, int> m_slotByName = new Dictionary<string, int>();

	private static List<uint> m_serializeIndices;

	private static Queue<uint> m_deserializeIndices;

	private static HashSet<string> m_missing;

	// Initializes the prefabs of a collection and adds them to the loaded prefabs; replaces[i]
	// lists (comma separated) the names that prefabs[i] stands in for.
	public static void InitializePrefabs(string collection, T[] prefabs, string[] replaces)
	{
		if (prefabs == null)
		{
			return;
		}
		for (int i = 0; i < prefabs.Length; i++)
		{
			string replace = (replaces != null && i < replaces.Length) ? replaces[i] : null;
			InitializePrefabs(collection, prefabs[i], replace);
		}
	}

	public static void InitializePrefabs(string collection, T prefab, string replace = null)
	{
		if ((object)prefab == null)
		{
			return;
		}
		string name = prefab.gameObject.name;
		lock (m_lock)
		{
			if (m_loadedByName.ContainsKey(name))
			{
				CODebugBase<LogChannel>.Warn(LogChannel.Core, "Duplicate prefab name: " + name + " (" + collection + ")");
				return;
			}
			m_loaded.Add(prefab);
			m_loadedByName[name] = prefab;
			if (!string.IsNullOrEmpty(replace))
			{
				foreach (string replaced in replace.Split(','))
				{
					string key = replaced.Trim();
					if (key.Length != 0 && !m_loadedByName.ContainsKey(key))
					{
						m_loadedByName[key] = prefab;
					}
				}
			}
		}
		prefab.m_prefabDataLayer = prefab.gameObject.layer;
		if (!prefab.m_prefabInitialized)
		{
			try
			{
				prefab.InitializePrefab();
				prefab.m_prefabInitialized = true;
			}
			catch (PrefabException ex)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, ex.m_prefabInfo.gameObject.name + ": " + ex.Message + "\n" + ex.StackTrace, ex.m_prefabInfo.gameObject);
				LoadingManager instance = Singleton<LoadingManager>.instance;
				instance.m_brokenAssets = instance.m_brokenAssets + "\n" + ex.m_prefabInfo.gameObject.name + ": " + ex.Message;
			}
		}
	}

	public static void DestroyPrefabs(string collection, T[] prefabs, string[] replaces)
	{
		if (prefabs == null)
		{
			return;
		}
		for (int i = 0; i < prefabs.Length; i++)
		{
			if ((object)prefabs[i] != null)
			{
				DestroyPrefab(prefabs[i]);
			}
		}
	}

	private static void DestroyPrefab(T prefab)
	{
		lock (m_lock)
		{
			m_loaded.Remove(prefab);
			List<string> names = new List<string>();
			foreach (KeyValuePair<string, T> pair in m_loadedByName)
			{
				if (pair.Value == prefab)
				{
					names.Add(pair.Key);
				}
			}
			foreach (string name in names)
			{
				m_loadedByName.Remove(name);
			}
			foreach (Slot slot in m_slots)
			{
				if (slot.m_prefab == prefab)
				{
					slot.m_prefab = null;
				}
			}
		}
		if (prefab.m_prefabInitialized)
		{
			prefab.DestroyPrefab();
			prefab.m_prefabInitialized = false;
		}
		prefab.m_prefabDataIndex = -1;
	}

	// Destroys every loaded prefab and forgets the prefab indices, for the next level.
	public static void DestroyAll()
	{
		T[] loaded;
		lock (m_lock)
		{
			loaded = m_loaded.ToArray();
		}
		for (int i = 0; i < loaded.Length; i++)
		{
			DestroyPrefab(loaded[i]);
		}
		lock (m_lock)
		{
			m_loaded.Clear();
			m_loadedByName.Clear();
			m_slots.Clear();
			m_slotByName.Clear();
		}
	}

	// Puts each loaded prefab into the slot of its name (or of a name it replaces), and gives a new
	// slot to loaded prefabs that have none yet.
	public static void BindPrefabs()
	{
		lock (m_lock)
		{
			for (int i = 0; i < m_slots.Count; i++)
			{
				T prefab;
				if ((object)m_slots[i].m_prefab == null && m_loadedByName.TryGetValue(m_slots[i].m_name, out prefab))
				{
					m_slots[i].m_prefab = prefab;
					if (prefab.m_prefabDataIndex == -1)
					{
						prefab.m_prefabDataIndex = i;
					}
				}
			}
			for (int i = 0; i < m_loaded.Count; i++)
			{
				T prefab = m_loaded[i];
				if (prefab.m_prefabDataIndex == -1)
				{
					int index = GetSlot(prefab.gameObject.name);
					m_slots[index].m_prefab = prefab;
					prefab.m_prefabDataIndex = index;
				}
			}
		}
	}

	// The slot of a name, made when the name has none yet.
	private static int GetSlot(string name)
	{
		int index;
		if (!m_slotByName.TryGetValue(name, out index))
		{
			index = m_slots.Count;
			m_slots.Add(new Slot { m_name = name });
			m_slotByName[name] = index;
		}
		return index;
	}

	public static int LoadedCount()
	{
		lock (m_lock)
		{
			return m_loaded.Count;
		}
	}

	public static T GetLoaded(uint index)
	{
		lock (m_lock)
		{
			return (index < (uint)m_loaded.Count) ? m_loaded[(int)index] : null;
		}
	}

	public static T FindLoaded(string name)
	{
		if (name == null)
		{
			return null;
		}
		lock (m_lock)
		{
			T prefab;
			return m_loadedByName.TryGetValue(name, out prefab) ? prefab : null;
		}
	}

	public static bool LoadedExists(string name)
	{
		return (object)FindLoaded(name) != null;
	}

	public static int PrefabCount()
	{
		lock (m_lock)
		{
			return m_slots.Count;
		}
	}

	// The prefab in a slot; null for an empty index or a slot whose prefab is not loaded.
	public static T GetPrefab(uint index)
	{
		lock (m_lock)
		{
			return (index < (uint)m_slots.Count) ? m_slots[(int)index].m_prefab : null;
		}
	}

	public static string PrefabName(uint index)
	{
		lock (m_lock)
		{
			return (index < (uint)m_slots.Count) ? m_slots[(int)index].m_name : null;
		}
	}

	public static void BeginSerialize(DataSerializer s)
	{
		m_serializeIndices = new List<uint>();
	}

	public static void Serialize(uint index)
	{
		m_serializeIndices.Add(index);
	}

	// Writes the names of the slots used, then each index as its position in that name table.
	public static void EndSerialize(DataSerializer s)
	{
		List<uint> indices = m_serializeIndices;
		m_serializeIndices = null;
		List<string> names = new List<string>();
		Dictionary<uint, int> local = new Dictionary<uint, int>();
		for (int i = 0; i < indices.Count; i++)
		{
			if (!local.ContainsKey(indices[i]))
			{
				local[indices[i]] = names.Count;
				names.Add(PrefabName(indices[i]) ?? string.Empty);
			}
		}
		s.WriteUInt32((uint)names.Count);
		for (int i = 0; i < names.Count; i++)
		{
			s.WriteUniqueString(names[i]);
		}
		s.WriteUInt32((uint)indices.Count);
		for (int i = 0; i < indices.Count; i++)
		{
			s.WriteUInt32((uint)local[indices[i]]);
		}
	}

	// Reads the name table and the indices; each name gets its slot in this session.
	public static void BeginDeserialize(DataSerializer s)
	{
		uint nameCount = s.ReadUInt32();
		uint[] slots = new uint[nameCount];
		lock (m_lock)
		{
			for (uint i = 0; i < nameCount; i++)
			{
				slots[i] = (uint)GetSlot(s.ReadUniqueString());
			}
		}
		uint count = s.ReadUInt32();
		m_deserializeIndices = new Queue<uint>((int)count);
		for (uint i = 0; i < count; i++)
		{
			uint local = s.ReadUInt32();
			m_deserializeIndices.Enqueue((local < nameCount) ? slots[local] : 0u);
		}
		m_missing = new HashSet<string>();
	}

	// The next prefab index read. An important index whose prefab is not loaded is reported at
	// EndDeserialize.
	public static uint Deserialize(bool important)
	{
		uint index = (m_deserializeIndices != null && m_deserializeIndices.Count != 0) ? m_deserializeIndices.Dequeue() : 0u;
		if (important)
		{
			string name = PrefabName(index);
			if (name != null && !LoadedExists(name))
			{
				m_missing.Add(name);
			}
		}
		return index;
	}

	public static void EndDeserialize(DataSerializer s)
	{
		if (m_missing != null)
		{
			foreach (string name in m_missing)
			{
				CODebugBase<LogChannel>.Warn(LogChannel.Serialization, typeof(T).Name + " not loaded: " + name);
			}
		}
		m_deserializeIndices = null;
		m_missing = null;
	}
}
