// Mod API stand-in: the map tiles a mod reads and unlocks, and the extension that vetoes and prices them.
namespace ICities
{
	public interface IAreas
	{
		IManagers managers { get; }

		int startTileX { get; }

		int startTileZ { get; }

		int unlockedAreaCount { get; }

		int maxAreaCount { get; set; }

		bool IsAreaUnlocked(int x, int z);

		bool CanUnlockArea(int x, int z);

		int GetAreaPrice(int x, int z);

		void UnlockArea(int x, int z, bool requireMoney);
	}

	public interface IAreasExtension
	{
		void OnCreated(IAreas areas);

		void OnReleased();

		bool OnCanUnlockArea(int x, int z, bool originalResult);

		int OnGetAreaPrice(uint ore, uint oil, uint forest, uint fertility, uint water, bool road, bool train, bool ship, bool plane, float landFlatness, int originalPrice);

		void OnUnlockArea(int x, int z);
	}
}
