// Mod API stand-in: the extension that may change the zone demand the game computes.
namespace ICities
{
	public interface IDemand
	{
		IManagers managers { get; }
	}

	public interface IDemandExtension
	{
		void OnCreated(IDemand demand);

		void OnReleased();

		int OnCalculateResidentialDemand(int originalDemand);

		int OnCalculateCommercialDemand(int originalDemand);

		int OnCalculateWorkplaceDemand(int originalDemand);

		int OnUpdateDemand(int lastDemand, int nextDemand, int targetDemand);
	}
}
