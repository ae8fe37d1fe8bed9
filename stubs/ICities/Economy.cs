// Mod API stand-in: the city's money as a mod reads it, and the extension that may change each amount.
namespace ICities
{
	public interface IEconomy
	{
		IManagers managers { get; }

		long currentMoneyAmount { get; }

		long internalMoneyAmount { get; }
	}

	public interface IEconomyExtension
	{
		void OnCreated(IEconomy economy);

		void OnReleased();

		long OnUpdateMoneyAmount(long internalMoneyAmount);

		// True when the extension's OnPeekResource answer replaces the game's own.
		bool OverrideDefaultPeekResource { get; }

		int OnPeekResource(EconomyResource resource, int amount);

		int OnFetchResource(EconomyResource resource, int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level);

		int OnAddResource(EconomyResource resource, int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level);

		int OnGetConstructionCost(int originalConstructionCost, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level);

		int OnGetMaintenanceCost(int originalMaintenanceCost, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level);

		int OnGetRelocationCost(int constructionCost, int relocationCost, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level);

		int OnGetRefundAmount(int constructionCost, int refundAmount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level);
	}

	public enum EconomyResource
	{
		None,
		Construction,
		Maintenance,
		LoanAmount,
		LoanPayment,
		PrivateIncome,
		CitizenIncome,
		TourismIncome,
		PublicIncome,
		RewardAmount,
		PolicyCost,
		BailoutAmount,
		RefundAmount,
		LandPrice,
		Landscaping,
		FeePayment
	}
}
