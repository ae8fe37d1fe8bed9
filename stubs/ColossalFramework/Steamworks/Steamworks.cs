// Stand-in for the framework's Steamworks namespace: the game's files import it but call nothing in it, so it holds only a marker.
namespace ColossalFramework.Steamworks
{
	internal static class SteamworksNamespace
	{
	}
}
