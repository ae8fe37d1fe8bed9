// Replacement for the framework library: OptionSet, a small command-line option parser ("a|b" names, "x=" options taking a value).
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;

namespace ColossalFramework
{
	public class OptionException : Exception
	{
		public OptionException(string message, string optionName) : base(message)
		{
			this.optionName = optionName;
		}

		public OptionException(string message, string optionName, Exception inner) : base(message, inner)
		{
			this.optionName = optionName;
		}

		public string optionName { get; }
	}

	// An argument names an option as -name, --name or /name; a value follows after '=' or ':' or as the next
	// argument. A flag's action gets its name when given (or name+), null for name-. Parse returns what it didn't know.
	public class OptionSet : IEnumerable
	{
		private class Option
		{
			public string[] names;

			public string description;

			public bool takesValue;

			public Action<string> action;
		}

		private readonly List<Option> m_Options = new List<Option>();

		private readonly Dictionary<string, Option> m_ByName = new Dictionary<string, Option>();

		public void Add(string prototype, string description, Action<string> action)
		{
			bool takesValue = prototype.EndsWith("=") || prototype.EndsWith(":");
			string names = takesValue ? prototype.Substring(0, prototype.Length - 1) : prototype;
			Option option = new Option
			{
				names = names.Split('|'),
				description = description,
				takesValue = takesValue,
				action = action
			};
			foreach (string name in option.names)
			{
				if (m_ByName.ContainsKey(name))
				{
					throw new ArgumentException("Option '" + name + "' is defined twice", nameof(prototype));
				}
				m_ByName.Add(name, option);
			}
			m_Options.Add(option);
		}

		public void Add<T>(string prototype, string description, Action<T> action)
		{
			string name = prototype.TrimEnd('=', ':').Split('|')[0];
			Add(prototype, description, delegate(string v)
			{
				T value;
				try
				{
					value = v == null ? default(T) : (T)TypeDescriptor.GetConverter(typeof(T)).ConvertFromString(null, CultureInfo.InvariantCulture, v);
				}
				catch (Exception ex)
				{
					throw new OptionException("Could not convert '" + v + "' to " + typeof(T).Name + " for option '" + name + "'", name, ex);
				}
				action(value);
			});
		}

		public List<string> Parse(IEnumerable<string> arguments)
		{
			List<string> unknown = new List<string>();
			if (arguments == null)
			{
				return unknown;
			}
			List<string> args = new List<string>(arguments);
			for (int i = 0; i < args.Count; i++)
			{
				string arg = args[i];
				if (arg == "--")
				{
					unknown.AddRange(args.GetRange(i + 1, args.Count - i - 1));
					break;
				}
				string body = StripPrefix(arg);
				if (body == null)
				{
					unknown.Add(arg);
					continue;
				}
				string value = null;
				int sep = body.IndexOfAny(new char[] { '=', ':' });
				string name = sep >= 0 ? body.Substring(0, sep) : body;
				if (sep >= 0)
				{
					value = body.Substring(sep + 1);
				}
				if (m_ByName.TryGetValue(name, out Option option))
				{
					if (option.takesValue)
					{
						if (value == null)
						{
							if (i + 1 >= args.Count)
							{
								throw new OptionException("Missing value for option '" + name + "'", name);
							}
							value = args[++i];
						}
						option.action(value);
					}
					else
					{
						if (value != null)
						{
							throw new OptionException("Option '" + name + "' takes no value", name);
						}
						option.action(name);
					}
					continue;
				}
				if (value == null && name.Length > 1 && (name.EndsWith("+") || name.EndsWith("-")) && m_ByName.TryGetValue(name.Substring(0, name.Length - 1), out option) && !option.takesValue)
				{
					option.action(name.EndsWith("+") ? name.Substring(0, name.Length - 1) : null);
					continue;
				}
				unknown.Add(arg);
			}
			return unknown;
		}

		private static string StripPrefix(string arg)
		{
			if (arg.StartsWith("--") && arg.Length > 2)
			{
				return arg.Substring(2);
			}
			if ((arg.StartsWith("-") || arg.StartsWith("/")) && arg.Length > 1)
			{
				return arg.Substring(1);
			}
			return null;
		}

		public IEnumerator GetEnumerator()
		{
			return m_Options.GetEnumerator();
		}
	}
}
