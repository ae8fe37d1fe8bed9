// Mod API stand-in: version and expansion queries a mod makes of the game.
namespace ICities
{
	public interface IApplication
	{
		IManagers managers { get; }

		string currentVersion { get; }

		bool SupportsVersion(int a, int b, int c);

		bool SupportsExpansion(Expansion expansion);
	}

	// Each value but All is the game's expansion slot it names (the index into its support array).
	public enum Expansion
	{
		NaturalDisasters = 2,
		Parks = 5,
		Industry = 6,
		All = 7
	}
}
