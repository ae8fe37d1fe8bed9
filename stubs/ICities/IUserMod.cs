// Mod API stand-in: the interface a mod's assembly implements so the plugin manager can name it.
namespace ICities
{
	public interface IUserMod
	{
		string Name { get; }

		string Description { get; }
	}
}
