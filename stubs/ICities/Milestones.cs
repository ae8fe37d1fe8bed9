// Mod API stand-in: the milestones a mod lists and unlocks, and the extension that may move their targets.
namespace ICities
{
	public interface IMilestones
	{
		IManagers managers { get; }

		string[] EnumerateMilestones();

		void UnlockMilestone(string name);
	}

	public interface IMilestonesExtension
	{
		void OnCreated(IMilestones milestones);

		void OnReleased();

		void OnRefreshMilestones();

		int OnGetPopulationTarget(int originalTarget, int scaledTarget);
	}
}
