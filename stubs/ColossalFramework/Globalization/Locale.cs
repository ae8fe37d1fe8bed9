// Replacement for the framework library: Locale (localized strings by identifier, key and index), LocaleID and LocaleAttribute.
using System;
using System.Collections.Generic;
using System.Linq;

namespace ColossalFramework.Globalization
{
	// A set of localized strings. Each identifier (with an optional key) holds a list of strings, the index
	// choosing one. The static lookups read the current language's locale, with LocaleOverride on top:
	// its lists replace the language's, or are added after them when appendOverride is set.
	// A lookup that finds nothing gives back the key: "ID", "ID[key]", with ":index" when the index is not 0.
	public class Locale
	{
		public struct Key : IEquatable<Key>
		{
			public string m_Identifier;

			public string m_Key;

			public int m_Index;

			public bool Equals(Key other)
			{
				return m_Identifier == other.m_Identifier && m_Key == other.m_Key && m_Index == other.m_Index;
			}

			public override bool Equals(object obj)
			{
				return obj is Key other && Equals(other);
			}

			public static bool operator ==(Key a, Key b)
			{
				return a.Equals(b);
			}

			public static bool operator !=(Key a, Key b)
			{
				return !a.Equals(b);
			}

			public override int GetHashCode()
			{
				return ((m_Identifier ?? string.Empty).GetHashCode() * 31 + (m_Key ?? string.Empty).GetHashCode()) * 31 + m_Index;
			}

			public override string ToString()
			{
				string text = m_Identifier;
				if (m_Key != null)
				{
					text = text + "[" + m_Key + "]";
				}
				if (m_Index != 0)
				{
					text = text + ":" + m_Index;
				}
				return text;
			}
		}

		private readonly Dictionary<(string, string), List<string>> m_Entries = new Dictionary<(string, string), List<string>>();

		public bool appendOverride;

		private static Locale sLocaleOverride;

		public Locale()
		{
		}

		public Locale(Locale other)
		{
			if (other != null)
			{
				appendOverride = other.appendOverride;
				foreach (KeyValuePair<(string, string), List<string>> kv in other.m_Entries)
				{
					m_Entries.Add(kv.Key, new List<string>(kv.Value));
				}
			}
		}

		public static Locale LocaleOverride
		{
			get { return sLocaleOverride; }
			set { sLocaleOverride = value; }
		}

		// Sets the string at the key's index; a list is filled with empty strings up to it.
		public void AddLocalizedString(Key key, string value)
		{
			List<string> list = GetOrCreate(key.m_Identifier, key.m_Key);
			while (list.Count <= key.m_Index)
			{
				list.Add(string.Empty);
			}
			list[key.m_Index] = value;
		}

		// Adds a string after those the identifier and key already hold.
		public void AppendLocalizedString(string id, string key, string value)
		{
			GetOrCreate(id, key).Add(value);
		}

		public void SetLocalizedStrings(string id, string key, string[] values)
		{
			m_Entries[(id, key)] = new List<string>(values ?? new string[0]);
		}

		public string[] GetLocalizedStrings(string id, string key)
		{
			return m_Entries.TryGetValue((id, key), out List<string> list) ? list.ToArray() : new string[0];
		}

		public IEnumerable<Key> keys => m_Entries.Keys.Select(k => new Key { m_Identifier = k.Item1, m_Key = k.Item2 });

		private List<string> GetOrCreate(string id, string key)
		{
			if (!m_Entries.TryGetValue((id, key), out List<string> list))
			{
				list = new List<string>();
				m_Entries.Add((id, key), list);
			}
			return list;
		}

		// The strings a lookup sees for id and key: the current language's, with the override applied.
		private static List<string> Lookup(string id, string key)
		{
			Locale current = SingletonLite<LocaleManager>.instance.current;
			List<string> list = null;
			current?.m_Entries.TryGetValue((id, key), out list);
			Locale over = sLocaleOverride;
			if (over != null && over.m_Entries.TryGetValue((id, key), out List<string> overList))
			{
				if (over.appendOverride && list != null)
				{
					List<string> joined = new List<string>(list);
					joined.AddRange(overList);
					return joined;
				}
				return overList;
			}
			return list;
		}

		public static bool GetUnchecked(string id, string key, int index, out string value)
		{
			List<string> list = Lookup(id, key);
			if (list != null && index >= 0 && index < list.Count)
			{
				value = list[index];
				return true;
			}
			value = null;
			return false;
		}

		public static bool GetUnchecked(string id, string key, out string value)
		{
			return GetUnchecked(id, key, 0, out value);
		}

		public static string GetUnchecked(string id, string key)
		{
			return Get(id, key, 0);
		}

		public static string GetUnchecked(string id)
		{
			return Get(id, null, 0);
		}

		public static string Get(Key key)
		{
			return Get(key.m_Identifier, key.m_Key, key.m_Index);
		}

		public static string Get(string id)
		{
			return Get(id, null, 0);
		}

		public static string Get(string id, string key)
		{
			return Get(id, key, 0);
		}

		public static string Get(string id, int index)
		{
			return Get(id, null, index);
		}

		public static string Get(string id, string key, int index)
		{
			if (GetUnchecked(id, key, index, out string value))
			{
				return value;
			}
			return new Key { m_Identifier = id, m_Key = key, m_Index = index }.ToString();
		}

		public static bool Exists(Key key)
		{
			List<string> list = Lookup(key.m_Identifier, key.m_Key);
			return list != null && key.m_Index >= 0 && key.m_Index < list.Count;
		}

		public static bool Exists(string id)
		{
			return Exists(new Key { m_Identifier = id });
		}

		public static bool Exists(string id, string key)
		{
			return Exists(new Key { m_Identifier = id, m_Key = key });
		}

		public static uint Count(string id)
		{
			return Count(id, null);
		}

		public static uint Count(string id, string key)
		{
			List<string> list = Lookup(id, key);
			return (list == null) ? 0u : (uint)list.Count;
		}

		public static uint CountUnchecked(string id, string key)
		{
			return Count(id, key);
		}

		public static string[] GetOverriddenLocalizedStrings(string id, string key)
		{
			return (sLocaleOverride == null) ? new string[0] : sLocaleOverride.GetLocalizedStrings(id, key);
		}

		public static void SetOverriddenLocalizedStrings(string id, string key, string[] values)
		{
			if (sLocaleOverride == null)
			{
				sLocaleOverride = new Locale();
			}
			sLocaleOverride.SetLocalizedStrings(id, key, values);
		}
	}

	// Names an identifier's category on a LocaleID field.
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class LocaleAttribute : Attribute
	{
		public LocaleAttribute(string category)
		{
			this.category = category;
		}

		public string category { get; }
	}

	public static class LocaleID
	{
		public const string UIFILTER = "UIFILTER";
	}
}
