// Replacement for the framework library: Utils, StringUtils, StringExtensions, EnumExtensions, PositionData<T> and EnumPositionAttribute.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using System.Threading;
using UnityEngine;

namespace ColossalFramework
{
	// Places an enum member in an ordered list: a category (null for the uncategorized list), a shown name
	// (the member's own name if null) and a position. A member may carry one per category.
	[AttributeUsage(AttributeTargets.Field, AllowMultiple = true)]
	public class EnumPositionAttribute : Attribute
	{
		public string category { get; }

		public string name { get; }

		public int position { get; }

		public EnumPositionAttribute(int position) : this(null, null, position)
		{
		}

		public EnumPositionAttribute(string name, int position) : this(null, name, position)
		{
		}

		public EnumPositionAttribute(string category, string name, int position)
		{
			this.category = category;
			this.name = name;
			this.position = position;
		}
	}

	public struct PositionData<T>
	{
		public T enumValue;

		public string enumName;

		public int index;

		public override string ToString()
		{
			return enumName;
		}
	}

	public static class Utils
	{
		public static PositionData<T>[] GetOrderedEnumData<T>()
		{
			return GetOrderedEnumData<T>(null);
		}

		// The members of T that have a position in the category, ordered by position.
		public static PositionData<T>[] GetOrderedEnumData<T>(string category)
		{
			List<PositionData<T>> list = new List<PositionData<T>>();
			foreach (FieldInfo field in typeof(T).GetFields(BindingFlags.Public | BindingFlags.Static))
			{
				foreach (EnumPositionAttribute attr in field.GetCustomAttributes<EnumPositionAttribute>(false))
				{
					if (attr.category == category)
					{
						list.Add(new PositionData<T>
						{
							enumValue = (T)field.GetValue(null),
							enumName = attr.name ?? field.Name,
							index = attr.position
						});
					}
				}
			}
			list.Sort((a, b) => a.index.CompareTo(b.index));
			return list.ToArray();
		}

		// The index of value in the ordered list of the category, -1 if it has none.
		public static int GetEnumIndexByValue<T>(T value, string category)
		{
			PositionData<T>[] data = GetOrderedEnumData<T>(category);
			for (int i = 0; i < data.Length; i++)
			{
				if (EqualityComparer<T>.Default.Equals(data[i].enumValue, value))
				{
					return i;
				}
			}
			return -1;
		}

		// The shown name of value in the category, its own name if it has none there.
		public static string GetNameByValue<T>(T value, string category)
		{
			PositionData<T>[] data = GetOrderedEnumData<T>(category);
			for (int i = 0; i < data.Length; i++)
			{
				if (EqualityComparer<T>.Default.Equals(data[i].enumValue, value))
				{
					return data[i].enumName;
				}
			}
			return value.ToString();
		}

		public static void OpenInFileBrowser(string path)
		{
			Application.OpenURL(new Uri(System.IO.Path.GetFullPath(path)).AbsoluteUri);
		}

		public static void OpenUrlThreaded(string url)
		{
			new Thread(() => Application.OpenURL(url)) { IsBackground = true }.Start();
		}
	}

	public static class StringUtils
	{
		// string.Format that never throws: a bad format or missing argument gives the format text back.
		public static string SafeFormat(string format, params object[] args)
		{
			if (format == null)
			{
				return string.Empty;
			}
			try
			{
				return string.Format(format, args ?? new object[0]);
			}
			catch (FormatException)
			{
				return format;
			}
		}

		public static string SafeFormat(string format, object arg)
		{
			return SafeFormat(format, new object[] { arg });
		}
	}

	public static class StringExtensions
	{
		public static string SafeFormat(this string format, params object[] args)
		{
			return StringUtils.SafeFormat(format, args);
		}

		// The enum value of that name; an unknown name gives the enum's default.
		public static T GetEnumByName<T>(this string name) where T : struct, Enum
		{
			T value;
			return Enum.TryParse(name, out value) ? value : default(T);
		}

		public static bool IsNullOrWhiteSpace(this string s)
		{
			return string.IsNullOrWhiteSpace(s);
		}

		// "HeavyTraffic" -> "Heavy Traffic": a space before each capital that follows a lowercase letter.
		public static string SplitUppercase(this string s)
		{
			if (string.IsNullOrEmpty(s))
			{
				return s;
			}
			StringBuilder sb = new StringBuilder(s.Length + 8);
			for (int i = 0; i < s.Length; i++)
			{
				if (i > 0 && char.IsUpper(s[i]) && !char.IsUpper(s[i - 1]) && s[i - 1] != ' ')
				{
					sb.Append(' ');
				}
				sb.Append(s[i]);
			}
			return sb.ToString();
		}
	}

	public static class EnumExtensions
	{
		public static string Name<T>(this T value) where T : struct, Enum
		{
			return Enum.GetName(typeof(T), value) ?? value.ToString();
		}

		// The value's name in the category (its [EnumPosition] name there, else its own name); null when it
		// has no position in the category.
		public static string Name<T>(this T value, string category) where T : struct, Enum
		{
			foreach (PositionData<T> data in Utils.GetOrderedEnumData<T>(category))
			{
				if (EqualityComparer<T>.Default.Equals(data.enumValue, value))
				{
					return data.enumName;
				}
			}
			return null;
		}
	}
}
