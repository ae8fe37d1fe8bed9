using System;
using System.Collections.Generic;
using ColossalFramework.Globalization;

// A set of buildings that a district can be given to grow from. Built-in styles are named by the
// constants below; custom styles come from DistrictStyleMetaData assets.
public class DistrictStyle
{
	public const string kEuropeanStyleName = "European Style";

	public const string kEuropeanSuburbiaStyleName = "European Suburbia";

	private string m_name;

	private bool m_builtIn;

	private HashSet<BuildingInfo> m_infos = new HashSet<BuildingInfo>();

	public DistrictStyle(string name, bool builtIn)
	{
		m_name = name;
		m_builtIn = builtIn;
	}

	public string Name
	{
		get
		{
			return m_name;
		}
	}

	public bool BuiltIn
	{
		get
		{
			return m_builtIn;
		}
	}

	// Set for styles from a workshop package; the saved name of such a style includes it.
	public string PackageName { get; set; }

	public string FullName
	{
		get
		{
			return string.IsNullOrEmpty(PackageName) ? m_name : (PackageName + "." + m_name);
		}
	}

	public void Add(BuildingInfo info)
	{
		if (info != null)
		{
			m_infos.Add(info);
		}
	}

	public BuildingInfo[] GetBuildingInfos()
	{
		BuildingInfo[] infos = new BuildingInfo[m_infos.Count];
		m_infos.CopyTo(infos);
		return infos;
	}

	// The prefab indices of the infos, in the same order.
	public ushort[] GetBuildingIndices(BuildingInfo[] infos)
	{
		ushort[] indices = new ushort[infos.Length];
		for (int i = 0; i < infos.Length; i++)
		{
			indices[i] = (ushort)infos[i].m_prefabDataIndex;
		}
		return indices;
	}

	// Packs a service, sub-service and level into one index: ((service * 64) + subService) * 8 +
	// level + 1, so Level.None packs as 0 in the level part. InterpretServiceLevelIndex unpacks it.
	public static int GetServiceLevelIndex(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		return (((int)service * 64) + (int)subService) * 8 + ((int)level + 1);
	}

	public static void InterpretServiceLevelIndex(int index, out ItemClass.Service service, out ItemClass.SubService subService, out ItemClass.Level level)
	{
		level = (ItemClass.Level)((index & 7) - 1);
		subService = (ItemClass.SubService)((index >> 3) & 63);
		service = (ItemClass.Service)(index >> 9);
	}

	// For example "ResidentialLow - Level 2": the sub-service (or the service when it has none)
	// and the level, each through the locale.
	public static string ServiceLevelToLocalizedString(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		string name = Locale.Get("MAIN_TOOL", (subService != ItemClass.SubService.None) ? subService.ToString() : service.ToString());
		if (level == ItemClass.Level.None)
		{
			return name;
		}
		return name + " - " + Locale.Get("LEVEL", ((int)level + 1).ToString());
	}
}
