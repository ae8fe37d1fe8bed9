using System;
using System.Reflection;

// The version of this build and the format version of its saved data. A version number packs,
// from the top bit down: major (5 bits), minor (5), build (5), release type (2), revision (7) and
// build type (8), so later versions compare greater.
public static class BuildConfig
{
	public enum ReleaseType
	{
		Prototype,
		Alpha,
		Beta,
		Final
	}

	public enum BuildType
	{
		Unknown
	}

	// The newest data format this code reads and writes.
	public const uint SAVE_DATA_FORMAT_VERSION = 111015u;

	// The version the game's saves and data location are stamped with.
	public const uint APPLICATION_VERSION = 180610064u;

	public static uint MakeVersionNumber(uint major, uint minor, uint build, ReleaseType releaseType, uint revision, BuildType buildType)
	{
		return ((major & 31u) << 27) | ((minor & 31u) << 22) | ((build & 31u) << 17) | (((uint)releaseType & 3u) << 15) | ((revision & 127u) << 8) | ((uint)buildType & 255u);
	}

	// For example 1.11.1-f100.
	public static string VersionToString(uint version, bool full)
	{
		string text = (version >> 27) + "." + ((version >> 22) & 31u) + "." + ((version >> 17) & 31u) + "-" + "pabf"[(int)((version >> 15) & 3u)] + ((version >> 8) & 127u);
		if (full)
		{
			text = text + " (" + (BuildType)(version & 255u) + ")";
		}
		return text;
	}

	public static string applicationVersion
	{
		get
		{
			return VersionToString(APPLICATION_VERSION, false);
		}
	}

	public static string applicationVersionFull
	{
		get
		{
			return VersionToString(APPLICATION_VERSION, true);
		}
	}

	// True when this build is the given version or newer; the build type is not compared.
	public static bool SupportsVersion(uint version)
	{
		return (APPLICATION_VERSION & ~255u) >= (version & ~255u);
	}

	// Saved data names its types as written by the build that saved it; a type of this game is
	// found here by its full name, whatever assembly name was saved with it.
	public static Type ResolveLegacyType(string typeName)
	{
		Type type = Type.GetType(typeName);
		if (type != null)
		{
			return type;
		}
		int comma = typeName.IndexOf(',');
		string name = (comma >= 0) ? typeName.Substring(0, comma).Trim() : typeName;
		return typeof(BuildConfig).Assembly.GetType(name);
	}

	// A type name asked for as an assembly resolves to the game when the game has that type; an
	// assembly asked for with other version details resolves to the loaded one of that simple name.
	public static Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
	{
		string name = args.Name;
		int comma = name.IndexOf(',');
		string simpleName = (comma >= 0) ? name.Substring(0, comma).Trim() : name;
		Assembly game = typeof(BuildConfig).Assembly;
		if (game.GetType(simpleName) != null)
		{
			return game;
		}
		foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
		{
			if (assembly.GetName().Name == simpleName)
			{
				return assembly;
			}
		}
		return null;
	}
}
