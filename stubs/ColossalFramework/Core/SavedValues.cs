// Replacement for the framework library: SavedBool/Int/Float/String/InputKey (values kept in a settings file by name) and RebindableKeyAttribute.
using System;
using System.Globalization;
using ColossalFramework.Globalization;
using UnityEngine;

namespace ColossalFramework
{
	// Reads and writes go through the named settings file at each access; with forceUpdate, a missing entry
	// is written with the default as soon as the file is there, so the file lists the setting.
	public abstract class SavedValue
	{
		protected readonly string m_Name;

		protected readonly string m_FileName;

		protected readonly bool m_ForceUpdate;

		private bool m_Synced;

		protected SavedValue(string name, string fileName, bool forceUpdate)
		{
			m_Name = name;
			m_FileName = fileName;
			m_ForceUpdate = forceUpdate;
		}

		public string name => m_Name;

		public string fileName => m_FileName;

		public SettingsFile settingsFile => GameSettings.FindSettingsFileByName(m_FileName);

		public bool exists
		{
			get
			{
				SettingsFile file = settingsFile;
				return file != null && file.Contains(m_Name);
			}
		}

		public void Delete()
		{
			SettingsFile file = settingsFile;
			if (file != null)
			{
				file.DeleteEntry(m_Name);
			}
		}

		protected T Get<T>(T defaultValue)
		{
			SettingsFile file = settingsFile;
			if (file == null)
			{
				return defaultValue;
			}
			if (file.TryGet(m_Name, out T value))
			{
				return value;
			}
			Sync(file, defaultValue);
			return defaultValue;
		}

		// With forceUpdate, writes the default once if the file lacks the entry.
		protected void Sync(SettingsFile file, object defaultValue)
		{
			if (m_ForceUpdate && !m_Synced && file != null)
			{
				m_Synced = true;
				if (!file.Contains(m_Name))
				{
					file.Set(m_Name, defaultValue);
				}
			}
		}

		protected void Set(object value)
		{
			SettingsFile file = settingsFile;
			if (file == null)
			{
				throw new GameSettingsException("Settings file '" + m_FileName + "' not found for '" + m_Name + "'");
			}
			file.Set(m_Name, value);
		}
	}

	public class SavedBool : SavedValue
	{
		private readonly bool m_Default;

		public SavedBool(string name, string fileName) : this(name, fileName, false, false)
		{
		}

		public SavedBool(string name, string fileName, bool defaultValue) : this(name, fileName, defaultValue, false)
		{
		}

		public SavedBool(string name, string fileName, bool defaultValue, bool forceUpdate) : base(name, fileName, forceUpdate)
		{
			m_Default = defaultValue;
			Sync(settingsFile, defaultValue);
		}

		public bool value
		{
			get { return Get(m_Default); }
			set { Set(value); }
		}

		public static implicit operator bool(SavedBool s)
		{
			return s.value;
		}

		public override string ToString()
		{
			return value.ToString();
		}
	}

	public class SavedInt : SavedValue
	{
		private readonly int m_Default;

		public SavedInt(string name, string fileName) : this(name, fileName, 0, false)
		{
		}

		public SavedInt(string name, string fileName, int defaultValue) : this(name, fileName, defaultValue, false)
		{
		}

		public SavedInt(string name, string fileName, int defaultValue, bool forceUpdate) : base(name, fileName, forceUpdate)
		{
			m_Default = defaultValue;
			Sync(settingsFile, defaultValue);
		}

		public int value
		{
			get { return Get(m_Default); }
			set { Set(value); }
		}

		public static implicit operator int(SavedInt s)
		{
			return s.value;
		}

		public override string ToString()
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}

	public class SavedFloat : SavedValue
	{
		private readonly float m_Default;

		public SavedFloat(string name, string fileName, float defaultValue) : this(name, fileName, defaultValue, false)
		{
		}

		public SavedFloat(string name, string fileName, float defaultValue, bool forceUpdate) : base(name, fileName, forceUpdate)
		{
			m_Default = defaultValue;
			Sync(settingsFile, defaultValue);
		}

		public float value
		{
			get { return Get(m_Default); }
			set { Set(value); }
		}

		public static implicit operator float(SavedFloat s)
		{
			return s.value;
		}

		public override string ToString()
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
	}

	public class SavedString : SavedValue
	{
		private readonly string m_Default;

		public SavedString(string name, string fileName, string defaultValue) : this(name, fileName, defaultValue, false)
		{
		}

		public SavedString(string name, string fileName, string defaultValue, bool forceUpdate) : base(name, fileName, forceUpdate)
		{
			m_Default = defaultValue;
			Sync(settingsFile, defaultValue);
		}

		public string value
		{
			get { return Get(m_Default); }
			set { Set(value ?? string.Empty); }
		}

		public static implicit operator string(SavedString s)
		{
			return s.value;
		}

		public override string ToString()
		{
			return value;
		}
	}

	// Marks a settings-name field as a key binding the player may change: its category (the group it is shown
	// in) and the app id of the content it needs (0: none).
	[AttributeUsage(AttributeTargets.Field)]
	public class RebindableKeyAttribute : Attribute
	{
		public RebindableKeyAttribute(string category) : this(category, 0)
		{
		}

		public RebindableKeyAttribute(string category, int appID)
		{
			this.category = category;
			this.appID = appID;
		}

		public string category { get; }

		public int appID { get; }
	}

	// A key code with modifier flags: the code in the low bits, control, shift and alt in bits 30, 29 and 28.
	public enum InputKey
	{
	}

	public class SavedInputKey : SavedValue
	{
		private const int kControl = 1 << 30;

		private const int kShift = 1 << 29;

		private const int kAlt = 1 << 28;

		private const int kKeyMask = (1 << 28) - 1;

		public static readonly InputKey Empty = (InputKey)0;

		private readonly InputKey m_Default;

		public SavedInputKey(string name, string fileName, InputKey defaultValue, bool forceUpdate) : base(name, fileName, forceUpdate)
		{
			m_Default = defaultValue;
			Sync(settingsFile, defaultValue);
		}

		public InputKey value
		{
			get { return Get(m_Default); }
			set { Set(value); }
		}

		private static KeyCode KeyOf(InputKey v)
		{
			return (KeyCode)((int)v & kKeyMask);
		}

		public static InputKey Encode(KeyCode keyCode, bool control, bool shift, bool alt)
		{
			if (keyCode == KeyCode.None)
			{
				return Empty;
			}
			return (InputKey)((int)keyCode & kKeyMask | (control ? kControl : 0) | (shift ? kShift : 0) | (alt ? kAlt : 0));
		}

		// Held now: the key and exactly the saved modifiers.
		public bool IsPressed()
		{
			InputKey v = value;
			if (v == Empty)
			{
				return false;
			}
			return Input.GetKey(KeyOf(v)) && ModifiersHeld(v);
		}

		// Released this frame with the saved modifiers held.
		public bool IsKeyUp()
		{
			InputKey v = value;
			if (v == Empty)
			{
				return false;
			}
			return Input.GetKeyUp(KeyOf(v)) && ModifiersHeld(v);
		}

		public bool IsPressed(Event e)
		{
			return e != null && IsPressed(e.type, e.keyCode, e.modifiers);
		}

		public bool IsPressed(EventType type, KeyCode keyCode, EventModifiers modifiers)
		{
			InputKey v = value;
			if (v == Empty || type != EventType.KeyDown || keyCode != KeyOf(v))
			{
				return false;
			}
			return ((modifiers & EventModifiers.Control) != 0) == (((int)v & kControl) != 0)
				&& ((modifiers & EventModifiers.Shift) != 0) == (((int)v & kShift) != 0)
				&& ((modifiers & EventModifiers.Alt) != 0) == (((int)v & kAlt) != 0);
		}

		private static bool ModifiersHeld(InputKey v)
		{
			bool control = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
			bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
			bool alt = Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt);
			return control == (((int)v & kControl) != 0) && shift == (((int)v & kShift) != 0) && alt == (((int)v & kAlt) != 0);
		}

		public string ToLocalizedString(string localeID)
		{
			return ToLocalizedString(localeID, (int)value);
		}

		// The key's name and its modifiers from the locale identifier (e.g. KEYNAME), joined with " + ".
		public static string ToLocalizedString(string localeID, int inputKey)
		{
			if (inputKey == 0)
			{
				return Locale.Get(localeID, "None");
			}
			string text = Locale.Get(localeID, ((KeyCode)(inputKey & kKeyMask)).ToString());
			if ((inputKey & kAlt) != 0)
			{
				text = Locale.Get(localeID, "Alt") + " + " + text;
			}
			if ((inputKey & kShift) != 0)
			{
				text = Locale.Get(localeID, "Shift") + " + " + text;
			}
			if ((inputKey & kControl) != 0)
			{
				text = Locale.Get(localeID, "Control") + " + " + text;
			}
			return text;
		}

		public static bool operator ==(SavedInputKey a, SavedInputKey b)
		{
			if (ReferenceEquals(a, b))
			{
				return true;
			}
			if (a is null || b is null)
			{
				return false;
			}
			return a.m_Name == b.m_Name && a.m_FileName == b.m_FileName;
		}

		public static bool operator !=(SavedInputKey a, SavedInputKey b)
		{
			return !(a == b);
		}

		public override bool Equals(object obj)
		{
			return obj is SavedInputKey k && this == k;
		}

		public override int GetHashCode()
		{
			return (m_Name ?? string.Empty).GetHashCode() ^ (m_FileName ?? string.Empty).GetHashCode();
		}

		public override string ToString()
		{
			return ToLocalizedString("KEYNAME");
		}
	}
}
