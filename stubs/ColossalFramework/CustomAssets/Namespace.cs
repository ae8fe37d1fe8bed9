// Replacement for the framework library: the namespace ColossalFramework.CustomAssets, which a game file imports but takes no type from; it needs a type to exist.
namespace ColossalFramework.CustomAssets
{
	internal static class NamespaceAnchor
	{
	}
}
