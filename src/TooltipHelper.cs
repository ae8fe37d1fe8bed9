using System;
using System.Collections.Generic;
using System.Text;
using ColossalFramework.DataBinding;

// Tooltips are written as key/value pairs ("title", the title, "cost", the price...) in one
// string, the way the tooltip boxes' property bindings read them.
public static class TooltipHelper
{
	private static readonly char kSeparator = BindPropertyByKey.kSeparator;

	public static string Format(params string[] keysAndValues)
	{
		StringBuilder builder = new StringBuilder();
		for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
		{
			if (builder.Length != 0)
			{
				builder.Append(kSeparator);
			}
			builder.Append(keysAndValues[i]).Append(kSeparator).Append(keysAndValues[i + 1] ?? string.Empty);
		}
		return builder.ToString();
	}

	public static string Append(string tooltip, string other)
	{
		if (string.IsNullOrEmpty(tooltip))
		{
			return other ?? string.Empty;
		}
		if (string.IsNullOrEmpty(other))
		{
			return tooltip;
		}
		return tooltip + kSeparator + other;
	}

	// Sets the given keys to new values; keys not in the tooltip yet are added.
	public static string Replace(string tooltip, params string[] keysAndValues)
	{
		List<string> parts = new List<string>(string.IsNullOrEmpty(tooltip) ? new string[0] : tooltip.Split(kSeparator));
		for (int i = 0; i + 1 < keysAndValues.Length; i += 2)
		{
			bool found = false;
			for (int j = 0; j + 1 < parts.Count; j += 2)
			{
				if (parts[j] == keysAndValues[i])
				{
					parts[j + 1] = keysAndValues[i + 1] ?? string.Empty;
					found = true;
				}
			}
			if (!found)
			{
				parts.Add(keysAndValues[i]);
				parts.Add(keysAndValues[i + 1] ?? string.Empty);
			}
		}
		return string.Join(kSeparator.ToString(), parts.ToArray());
	}

	// A code for the tooltip's layout (which keys it has), so tooltips with the same keys can
	// share one tooltip box.
	public static int GetHashCode(string tooltip)
	{
		int hash = 17;
		if (string.IsNullOrEmpty(tooltip))
		{
			return hash;
		}
		string[] parts = tooltip.Split(kSeparator);
		for (int i = 0; i < parts.Length; i += 2)
		{
			foreach (char c in parts[i])
			{
				hash = hash * 31 + c;
			}
			hash = hash * 31 + '|';
		}
		return hash;
	}
}
