// Mod API stand-in: the extension that may change how far a zoned building is from its next level.
namespace ICities
{
	public interface ILevelUp
	{
		IManagers managers { get; }
	}

	public interface ILevelUpExtension
	{
		void OnCreated(ILevelUp levelUp);

		void OnReleased();

		ResidentialLevelUp OnCalculateResidentialLevelUp(ResidentialLevelUp levelUp, int averageEducation, int landValue, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel);

		CommercialLevelUp OnCalculateCommercialLevelUp(CommercialLevelUp levelUp, int averageWealth, int landValue, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel);

		IndustrialLevelUp OnCalculateIndustrialLevelUp(IndustrialLevelUp levelUp, int averageEducation, int serviceScore, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel);

		OfficeLevelUp OnCalculateOfficeLevelUp(OfficeLevelUp levelUp, int averageEducation, int serviceScore, ushort buildingID, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level currentLevel);
	}

	public struct ResidentialLevelUp
	{
		public ItemClass.Level targetLevel;

		public int educationProgress;

		public int landValueProgress;

		public bool landValueTooLow;
	}

	public struct CommercialLevelUp
	{
		public ItemClass.Level targetLevel;

		public int wealthProgress;

		public int landValueProgress;

		public bool landValueTooLow;
	}

	public struct IndustrialLevelUp
	{
		public ItemClass.Level targetLevel;

		public int educationProgress;

		public int serviceProgress;

		public bool tooFewServices;
	}

	public struct OfficeLevelUp
	{
		public ItemClass.Level targetLevel;

		public int educationProgress;

		public int serviceProgress;

		public bool tooFewServices;
	}
}
