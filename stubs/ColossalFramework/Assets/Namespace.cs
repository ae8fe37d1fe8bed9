// Replacement for the framework library: the namespace ColossalFramework.Assets, which a game file imports but takes no type from; it needs a type to exist.
namespace ColossalFramework.Assets
{
	internal static class NamespaceAnchor
	{
	}
}
