// Mod API stand-in: the hub that hands a mod every other mod interface of the running game.
namespace ICities
{
	public interface IManagers
	{
		IApplication application { get; }

		IAreas areas { get; }

		IDemand demand { get; }

		IEconomy economy { get; }

		ILevelUp levelUp { get; }

		IMilestones milestones { get; }

		ISerializableData serializableData { get; }

		ITerrain terrain { get; }

		IThreading threading { get; }

		ILoading loading { get; }

		IDisaster disaster { get; }

		IEffects effects { get; }

		IBuilding building { get; }

		IResource resource { get; }

		ICamera camera { get; }

		IAssetData assetData { get; }
	}
}
