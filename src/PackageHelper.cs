using System;
using System.Reflection;
using Cities.DemoMode;
using ColossalFramework.Packaging;
using UnityEngine;

// The game's part in reading and writing asset packages (Starter installs the handlers): a loaded
// prefab that an asset refers to is written by name and found again by name on load, old or
// unknown type and field names are mapped to current ones, and names are cleaned of the
// decorations the engine and packages add.
public static class PackageHelper
{
	// A prefab that is loaded in the game (not the one being saved) is written as its name.
	public static bool CustomSerialize(Package package, object obj, PackageWriter writer)
	{
		PrefabInfo info = obj as PrefabInfo;
		if (info == null || FindLoaded(obj.GetType(), info.name) != info)
		{
			return false;
		}
		writer.Write(info.name);
		return true;
	}

	public static object CustomDeserialize(Package package, Type type, PackageReader reader)
	{
		if (!typeof(PrefabInfo).IsAssignableFrom(type))
		{
			return null;
		}
		string name = reader.ReadString();
		return FindLoaded(type, name);
	}

	private static PrefabInfo FindLoaded(Type type, string name)
	{
		if (typeof(BuildingInfo).IsAssignableFrom(type)) return PrefabCollection<BuildingInfo>.FindLoaded(name);
		if (typeof(PropInfo).IsAssignableFrom(type)) return PrefabCollection<PropInfo>.FindLoaded(name);
		if (typeof(TreeInfo).IsAssignableFrom(type)) return PrefabCollection<TreeInfo>.FindLoaded(name);
		if (typeof(NetInfo).IsAssignableFrom(type)) return PrefabCollection<NetInfo>.FindLoaded(name);
		if (typeof(VehicleInfo).IsAssignableFrom(type)) return PrefabCollection<VehicleInfo>.FindLoaded(name);
		if (typeof(CitizenInfo).IsAssignableFrom(type)) return PrefabCollection<CitizenInfo>.FindLoaded(name);
		if (typeof(TransportInfo).IsAssignableFrom(type)) return PrefabCollection<TransportInfo>.FindLoaded(name);
		if (typeof(EventInfo).IsAssignableFrom(type)) return PrefabCollection<EventInfo>.FindLoaded(name);
		if (typeof(DisasterInfo).IsAssignableFrom(type)) return PrefabCollection<DisasterInfo>.FindLoaded(name);
		return null;
	}

	// A type no longer (or not yet) known takes the plainest type of its kind, so the asset still
	// loads: an unknown building AI becomes a dummy building, other AIs their base.
	public static string UnknownTypeHandler(string typeName)
	{
		string name = StripTypeName(typeName);
		if (name.EndsWith("BuildingAI", StringComparison.Ordinal))
		{
			return typeof(DummyBuildingAI).FullName;
		}
		if (name.EndsWith("NetAI", StringComparison.Ordinal) || name.EndsWith("RoadAI", StringComparison.Ordinal))
		{
			return typeof(NetAI).FullName;
		}
		if (name.EndsWith("VehicleAI", StringComparison.Ordinal))
		{
			return typeof(VehicleAI).FullName;
		}
		if (name.EndsWith("CitizenAI", StringComparison.Ordinal))
		{
			return typeof(CitizenAI).FullName;
		}
		return null;
	}

	// Names saved with an assembly or an old namespace map to the game's own type of that name.
	public static string ResolveLegacyTypeHandler(string typeName)
	{
		string name = StripTypeName(typeName);
		return (name != typeName) ? name : null;
	}

	// A field saved under an older spelling: the same name in another case, or with or without the
	// m_ prefix.
	public static string ResolveLegacyMemberHandler(Type type, string memberName)
	{
		if (type == null || string.IsNullOrEmpty(memberName))
		{
			return null;
		}
		string bare = memberName.StartsWith("m_", StringComparison.Ordinal) ? memberName.Substring(2) : memberName;
		FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
		for (int i = 0; i < fields.Length; i++)
		{
			string field = fields[i].Name;
			string fieldBare = field.StartsWith("m_", StringComparison.Ordinal) ? field.Substring(2) : field;
			if (string.Equals(fieldBare, bare, StringComparison.OrdinalIgnoreCase))
			{
				return field;
			}
		}
		return null;
	}

	private static string StripTypeName(string typeName)
	{
		if (string.IsNullOrEmpty(typeName))
		{
			return typeName;
		}
		string name = typeName;
		int comma = name.IndexOf(',');
		if (comma >= 0)
		{
			name = name.Substring(0, comma).Trim();
		}
		int dot = name.LastIndexOf('.');
		if (dot >= 0)
		{
			name = name.Substring(dot + 1);
		}
		return name;
	}

	// The saves the demo mode plays, which the load and save lists leave out.
	public static bool IsDemoModeSave(Package.Asset asset)
	{
		if (asset == null)
		{
			return false;
		}
		DemoModeLoader loader = DemoModeLoader.instance;
		if (loader != null && (asset.name == loader.m_SaveGameName || asset.name == loader.m_WinterSaveGameName))
		{
			return true;
		}
		Package package = asset.package;
		return package != null && package.packageName != null && package.packageName.StartsWith("DemoMode", StringComparison.Ordinal);
	}

	// The name without a package prefix ("package.name") and without the engine's "(Clone)".
	public static string StripName(string name)
	{
		if (string.IsNullOrEmpty(name))
		{
			return name;
		}
		int dot = name.LastIndexOf('.');
		if (dot >= 0 && dot < name.Length - 1)
		{
			name = name.Substring(dot + 1);
		}
		return name.Replace("(Clone)", string.Empty).Trim();
	}
}
