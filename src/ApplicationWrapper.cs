/*
 * Answers mod queries about the running application: the shared managers object, the full version
 * string, and which versions and expansions are supported.
 */
using ColossalFramework;

public class ApplicationWrapper : ICities.IApplication
{
	public ICities.IManagers managers
	{
		get
		{
			return Singleton<SimulationManager>.instance.m_ManagersWrapper;
		}
	}

	public string currentVersion
	{
		get
		{
			return BuildConfig.applicationVersionFull;
		}
	}

	public bool SupportsVersion(int a, int b, int c)
	{
		return BuildConfig.SupportsVersion(BuildConfig.MakeVersionNumber((uint)a, (uint)b, (uint)c, BuildConfig.ReleaseType.Final, 1u, BuildConfig.BuildType.Unknown));
	}

	public bool SupportsExpansion(ICities.Expansion expansion)
	{
		// All is reported as supported without a lookup; any other value indexes the loading
		// manager's flag array by its integer value.
		if (expansion == ICities.Expansion.All)
		{
			return true;
		}
		return Singleton<LoadingManager>.instance.m_supportsExpansion[(int)expansion];
	}
}
