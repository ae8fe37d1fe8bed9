// Replacement for the framework library: LocaleManager (loads the locale files from the game's content folder, with the packages' locales) and LocaleInfo.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using ColossalFramework.IO;
using ColossalFramework.Packaging;

namespace ColossalFramework.Globalization
{
	// Languages are the files <gameContentPath>/Locale/<code>.txt. A file is UTF-8 text, an entry a line:
	// "ID = text" or "ID[key] = text"; the lines of one ID (and key) are its entries 0, 1, 2 ... in order.
	// Blank lines and lines starting with # are skipped; \n in a text is a line break, \\ a backslash.
	// The entry LOCALE_NAME, if present, is the language's shown name.
	public class LocaleManager : SingletonLite<LocaleManager>
	{
		public class SubstitutionSetting
		{
			public Locale.Key source;

			public Locale.Key target;
		}

		public delegate void LocaleChangedHandler();

		public delegate SubstitutionSetting[] LocaleNeedsSubstitutionHandler(string language);

		public const string kExtension = ".txt";

		public static string defaultLanguage = "en";

		public static CultureInfo cultureInfo = CultureInfo.InvariantCulture;

		public static event LocaleChangedHandler eventLocaleChanged;

		public static event LocaleNeedsSubstitutionHandler eventLocaleNeedsSubsitution;

		private string[] m_LocaleIDs;

		private string[] m_LocaleNames;

		public Locale current { get; private set; }

		public string language { get; private set; }

		public static string localesPath => Path.Combine(DataLocation.gameContentPath, "Locale");

		// Made on first use with the default language loaded; eventLocaleChanged is raised by later loads only.
		public LocaleManager()
		{
			ScanLocales();
			Load(defaultLanguage);
			PackageManager.eventPackagesChanged += delegate { Load(language); };
		}

		public string[] supportedLocaleIDs => (string[])m_LocaleIDs.Clone();

		public string[] supportedLocales => (string[])m_LocaleNames.Clone();

		public int GetLocaleIndex(string localeID)
		{
			return Array.IndexOf(m_LocaleIDs, localeID);
		}

		public void LoadLocaleByIndex(int index)
		{
			LoadLocale(m_LocaleIDs[index]);
		}

		public void LoadLocale(string localeID)
		{
			Load(localeID);
			eventLocaleChanged?.Invoke();
		}

		// Loads the language's file (the default language's, then the first found, if it has none).
		private void Load(string localeID)
		{
			string code = localeID;
			if (GetLocaleIndex(code) < 0)
			{
				code = (GetLocaleIndex(defaultLanguage) >= 0) ? defaultLanguage : (m_LocaleIDs.Length > 0 ? m_LocaleIDs[0] : localeID);
			}
			Locale locale = new Locale();
			string path = Path.Combine(localesPath, code + kExtension);
			if (File.Exists(path))
			{
				ReadFile(path, locale);
			}
			else
			{
				CODebugBase<InternalLogChannel>.Warn(InternalLogChannel.Locale, "No locale file for '" + localeID + "' in " + localesPath);
			}
			// The packages' locales (an asset's title and description), their keys under the package's name; a
			// theme saved with no locale override holds none.
			foreach (Package.Asset asset in PackageManager.FilterAssets(Package.AssetType.Locale))
			{
				Locale packageLocale = asset.Instantiate<Locale>();
				if (packageLocale != null)
				{
					foreach (Locale.Key key in packageLocale.keys)
					{
						locale.SetLocalizedStrings(key.m_Identifier, asset.package.packageName + "." + key.m_Key, packageLocale.GetLocalizedStrings(key.m_Identifier, key.m_Key));
					}
				}
			}
			ApplySubstitutions(code, locale);
			current = locale;
			language = code;
		}

		private static void ApplySubstitutions(string code, Locale locale)
		{
			if (eventLocaleNeedsSubsitution == null)
			{
				return;
			}
			foreach (LocaleNeedsSubstitutionHandler handler in eventLocaleNeedsSubsitution.GetInvocationList())
			{
				SubstitutionSetting[] settings = handler(code);
				if (settings == null)
				{
					continue;
				}
				foreach (SubstitutionSetting setting in settings)
				{
					string[] source = locale.GetLocalizedStrings(setting.source.m_Identifier, setting.source.m_Key);
					if (source.Length > setting.source.m_Index)
					{
						locale.AddLocalizedString(setting.target, source[setting.source.m_Index]);
					}
				}
			}
		}

		private void ScanLocales()
		{
			List<string> ids = new List<string>();
			List<string> names = new List<string>();
			if (Directory.Exists(localesPath))
			{
				string[] files = Directory.GetFiles(localesPath, "*" + kExtension);
				Array.Sort(files, StringComparer.Ordinal);
				foreach (string file in files)
				{
					string code = Path.GetFileNameWithoutExtension(file);
					Locale header = new Locale();
					ReadFile(file, header);
					string[] name = header.GetLocalizedStrings("LOCALE_NAME", null);
					ids.Add(code);
					names.Add((name.Length > 0) ? name[0] : code);
				}
			}
			m_LocaleIDs = ids.ToArray();
			m_LocaleNames = names.ToArray();
		}

		public static void ReadFile(string path, Locale locale)
		{
			int lineNumber = 0;
			foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
			{
				lineNumber++;
				string line = raw.Trim();
				if (line.Length == 0 || line[0] == '#')
				{
					continue;
				}
				int eq = line.IndexOf('=');
				if (eq <= 0)
				{
					CODebugBase<InternalLogChannel>.Warn(InternalLogChannel.Locale, path + ":" + lineNumber + ": no '=' in entry");
					continue;
				}
				string name = line.Substring(0, eq).Trim();
				string text = Unescape(line.Substring(eq + 1).Trim());
				string key = null;
				int open = name.IndexOf('[');
				if (open > 0 && name.EndsWith("]"))
				{
					key = name.Substring(open + 1, name.Length - open - 2);
					name = name.Substring(0, open);
				}
				locale.AppendLocalizedString(name, key, text);
			}
		}

		private static string Unescape(string text)
		{
			if (text.IndexOf('\\') < 0)
			{
				return text;
			}
			StringBuilder sb = new StringBuilder(text.Length);
			for (int i = 0; i < text.Length; i++)
			{
				if (text[i] == '\\' && i + 1 < text.Length)
				{
					char c = text[++i];
					sb.Append((c == 'n') ? '\n' : c);
				}
				else
				{
					sb.Append(text[i]);
				}
			}
			return sb.ToString();
		}
	}

	// Countries an account form offers: shown names and, at the same index, ISO 3166 codes.
	public static class LocaleInfo
	{
		public static readonly string[] countries = new string[]
		{
			"Australia", "Austria", "Belgium", "Brazil", "Canada", "China", "Czech Republic", "Denmark", "Finland", "France",
			"Germany", "India", "Ireland", "Italy", "Japan", "Mexico", "Netherlands", "New Zealand", "Norway", "Poland",
			"Portugal", "Russia", "South Korea", "Spain", "Sweden", "Switzerland", "United Kingdom", "United States"
		};

		public static readonly string[] countriesISO = new string[]
		{
			"AU", "AT", "BE", "BR", "CA", "CN", "CZ", "DK", "FI", "FR",
			"DE", "IN", "IE", "IT", "JP", "MX", "NL", "NZ", "NO", "PL",
			"PT", "RU", "KR", "ES", "SE", "CH", "GB", "US"
		};
	}
}
