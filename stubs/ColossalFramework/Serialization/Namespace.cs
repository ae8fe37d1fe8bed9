// Replacement for the framework library: the namespace ColossalFramework.Serialization, which a game file imports but takes no type from; it needs a type to exist.
namespace ColossalFramework.Serialization
{
	internal static class NamespaceAnchor
	{
	}
}
