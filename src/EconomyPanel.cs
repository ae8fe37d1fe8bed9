/*
 * Runs the city economy panel: its taxes, budget and loans tabs, its income and expense labels,
 * and its bar and pie charts. Each frame, Update first finishes the layout once loading is
 * complete. While the panel is visible, it then calls UpdateIncomeExpenses, where
 * IncomeExpensesPoll objects read sums from EconomyManager, cache them as formatted strings and
 * write them into named labels. RefreshPanel rebuilds the budget and taxes rows when the panel is
 * enabled, when milestones change and when the locale changes. PopulateLoansTab runs on enable and
 * every frame the loans tab is visible. Slider and loan actions go to EconomyManager, and Show and
 * Hide slide the panel in and out with ValueAnimator.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class EconomyPanel : ToolsModifierControl
{
	/// <summary>
	/// Holds one cached income, expenses and profit reading for a service, a set of sub-services
	/// and an optional level. Poll recomputes the sums and reformats only the values that changed.
	/// Update looks up its labels by name on its first call and writes the cached strings on later
	/// calls. The same instance can be placed in several arrays, so one Poll refreshes every reader
	/// that shares it.
	/// </summary>
	private sealed class IncomeExpensesPoll
	{
		/// <summary>
		/// Starts at long.MaxValue rather than zero, so the first Poll sees a difference and
		/// formats a string even when the real value is zero.
		/// </summary>
		private long m_Income = long.MaxValue;

		private long m_Expenses = long.MaxValue;

		private long m_Profit = long.MaxValue;

		/// <summary>
		/// Shown in any bound label until a Poll has produced a formatted value.
		/// </summary>
		private string m_IncomeString = "N/A";

		private string m_ExpensesString = "N/A";

		private string m_ProfitString = "N/A";

		/// <summary>
		/// The primary service queried for every entry in m_SubService.
		/// </summary>
		private ItemClass.Service m_Service;

		/// <summary>
		/// When not None, this service is queried with the same sub-service and level, and its
		/// figures are added to the sums; for example, the industrial tab total also counts Office.
		/// </summary>
		private ItemClass.Service m_SecondService;

		/// <summary>
		/// Every entry is queried and the results are summed, so one poll can cover low and high
		/// density together. Single-sub-service constructors wrap their value in a one-element
		/// array, so the Poll loop runs exactly once.
		/// </summary>
		private ItemClass.SubService[] m_SubService;

		private ItemClass.Level m_Level;

		/// <summary>
		/// Set on the first Update call. Label lookups therefore happen only once per instance,
		/// against whichever root that first call passed.
		/// </summary>
		private bool m_Bound;

		/// <summary>
		/// A null or empty name is allowed. Update writes only to fields whose lookup returned a
		/// component.
		/// </summary>
		private string m_IncomeFieldName;

		private string m_ExpensesFieldName;

		private string m_ProfitFieldName;

		private UITextComponent m_IncomeField;

		private UITextComponent m_ExpensesField;

		private UITextComponent m_ProfitField;

		/// <summary>
		/// The locale used for the last formatting. A different locale forces all three strings to
		/// be rebuilt even if the numbers are unchanged.
		/// </summary>
		private CultureInfo m_CultureInfo;

		/// <summary>
		/// When set, Poll ignores m_SubService and m_Level and computes the PlayerIndustry
		/// remainder instead.
		/// </summary>
		private bool m_HackedForUniqueFactories;

		public string incomeString => m_IncomeString;

		public string expensesString => m_ExpensesString;

		/// <summary>
		/// Returns the raw stored amount as a double, without the division by 100 that the
		/// formatted strings apply.
		/// </summary>
		public double income => m_Income;

		public double expenses => m_Expenses;

		/// <summary>
		/// Used for whole-service totals. The sub-service array holds one default-valued entry, so
		/// Poll makes a single query per service. No profit label is bound.
		/// </summary>
		public IncomeExpensesPoll(ItemClass.Service service, string incomeFieldName, string expensesFieldName, ItemClass.Service secondService = ItemClass.Service.None)
		{
			m_Service = service;
			m_SecondService = secondService;
			m_SubService = new ItemClass.SubService[1];
			m_Level = ItemClass.Level.None;
			m_IncomeFieldName = incomeFieldName;
			m_ExpensesFieldName = expensesFieldName;
		}

		/// <summary>
		/// Single sub-service form. It is the only constructor that sets a profit label name or the
		/// hackedForUniqueFactories flag.
		/// </summary>
		public IncomeExpensesPoll(ItemClass.Service service, ItemClass.SubService subService, string incomeFieldName, string expensesFieldName, string profitFieldName = "", bool hackedForUniqueFactories = false)
		{
			m_Service = service;
			m_SubService = new ItemClass.SubService[1]
			{
				subService
			};
			m_Level = ItemClass.Level.None;
			m_IncomeFieldName = incomeFieldName;
			m_ExpensesFieldName = expensesFieldName;
			m_ProfitFieldName = profitFieldName;
			m_HackedForUniqueFactories = hackedForUniqueFactories;
		}

		/// <summary>
		/// Takes the caller's array as is. Poll sums across every element, and an empty array gives
		/// zero for the ordinary query path.
		/// </summary>
		public IncomeExpensesPoll(ItemClass.Service service, ItemClass.SubService[] subService, string incomeFieldName, string expensesFieldName)
		{
			m_Service = service;
			m_SubService = subService;
			m_Level = ItemClass.Level.None;
			m_IncomeFieldName = incomeFieldName;
			m_ExpensesFieldName = expensesFieldName;
		}

		/// <summary>
		/// Filters the single sub-service query to one building level; the detail tooltips use this
		/// to split totals per level.
		/// </summary>
		public IncomeExpensesPoll(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, string incomeFieldName, string expensesFieldName)
		{
			m_Service = service;
			m_SubService = new ItemClass.SubService[1]
			{
				subService
			};
			m_Level = level;
			m_IncomeFieldName = incomeFieldName;
			m_ExpensesFieldName = expensesFieldName;
		}

		/// <summary>
		/// Combines several sub-services with a level filter, so for example commercial low and
		/// high density are summed for one level.
		/// </summary>
		public IncomeExpensesPoll(ItemClass.Service service, ItemClass.SubService[] subService, ItemClass.Level level, string incomeFieldName, string expensesFieldName)
		{
			m_Service = service;
			m_SubService = subService;
			m_Level = level;
			m_IncomeFieldName = incomeFieldName;
			m_ExpensesFieldName = expensesFieldName;
		}

		/// <summary>
		/// Recomputes the sums from EconomyManager and stores them in hundredths of a currency
		/// unit, then rebuilds each display string whose value or locale changed. The format and
		/// locale are passed in by the caller, usually the current settings, so this class holds no
		/// global state.
		/// </summary>
		public void Poll(string moneyFormat, CultureInfo moneyLocale)
		{
			// The sums start at zero, so without an EconomyManager every value becomes zero and is
			// formatted as such rather than keeping stale numbers.
			long income = 0L;
			long expenses = 0L;
			long profit = 0L;

			if (EconomyManager.exists)
			{
				if (!m_HackedForUniqueFactories)
				{
					// Queries each listed sub-service with the primary service and level, and adds
					// it to the running totals.
					for (int i = 0; i < m_SubService.Length; i++)
					{
						long income2 = 0L;
						long expenses2 = 0L;
						EconomyManager.instance.GetIncomeAndExpenses(m_Service, m_SubService[i], m_Level, out income2, out expenses2);

						income += income2;
						expenses += expenses2;

						// The second service reuses the same sub-service and level for each entry,
						// so both services are filtered identically.
						if (m_SecondService != ItemClass.Service.None)
						{
							EconomyManager.instance.GetIncomeAndExpenses(m_SecondService, m_SubService[i], m_Level, out income2, out expenses2);

							income += income2;
							expenses += expenses2;
						}
					}
					// Fire department totals also fold in the Disaster service, queried with the
					// same sub-services and level.
					if (m_Service == ItemClass.Service.FireDepartment)
					{
						for (int i = 0; i < m_SubService.Length; i++)
						{
							long income3 = 0L;
							long expenses3 = 0L;
							EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.Disaster, m_SubService[i], m_Level, out income3, out expenses3);

							income += income3;
							expenses += expenses3;
						}
					}
					// special hack to add Tourism from PT and Parks
					if (m_Service == ItemClass.Service.Tourism)
					{
						// Tourism income also counts the tourist share of public transport income.
						// Only income is increased; expenses are untouched.
						income += PollPublicTransportTourismIncome();
						// The park share is added only when ParksDLC is owned, matching the
						// tourism bar that is added under the same condition in InitializePolls.
						if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
						{
							income += PollParkAreasTourismIncome();
						}
					}
				}
				else
				{
					long income4 = 0L;
					long expenses4 = 0L;
					// The out parameters overwrite the running sums with the PlayerIndustry total
					// at SubService.None. The four specialised sub-services are then subtracted,
					// leaving the remainder. For example, total income 5000 minus farming 1000,
					// forestry 800, ore 700 and oil 500 leaves 2000.
					EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.PlayerIndustry, ItemClass.SubService.None, ItemClass.Level.None, out income, out expenses);

					EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryFarming, ItemClass.Level.None, out income4, out expenses4);
					income -= income4;
					expenses -= expenses4;
					income4 = expenses4 = 0L;

					EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryForestry, ItemClass.Level.None, out income4, out expenses4);
					income -= income4;
					expenses -= expenses4;
					income4 = expenses4 = 0L;

					EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryOre, ItemClass.Level.None, out income4, out expenses4);
					income -= income4;
					expenses -= expenses4;
					income4 = expenses4 = 0L;

					EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryOil, ItemClass.Level.None, out income4, out expenses4);
					income -= income4;
					expenses -= expenses4;
				}
			}

			// Profit is taken after all branches have run, so it reflects the combined or
			// remainder sums. For example, income 150000 and expenses 90000 give profit 60000.
			profit = income - expenses;
			// Each value is reformatted only when it or the locale changed, so unchanged numbers
			// do not build a new string every frame.
			if (income != m_Income || m_CultureInfo != moneyLocale)
			{
				m_Income = income;
				// Values are held in hundredths, so 123456 is divided to 1234.56 before being
				// formatted with the caller's money format.
				m_IncomeString = ((double)m_Income / 100.0).ToString(moneyFormat, moneyLocale);
			}
			if (expenses != m_Expenses || m_CultureInfo != moneyLocale)
			{
				m_Expenses = expenses;
				m_ExpensesString = ((double)m_Expenses / 100.0).ToString(moneyFormat, moneyLocale);
			}
			if (profit != m_Profit || m_CultureInfo != moneyLocale)
			{
				m_Profit = profit;
				m_ProfitString = ((double)m_Profit / 100.0).ToString(moneyFormat, moneyLocale);
			}
			// The locale is stored only after all three comparisons, so a locale change rebuilds
			// income, expenses and profit in the same call.
			m_CultureInfo = moneyLocale;
		}

		/// <summary>
		/// The first call only binds labels and writes nothing, so a label shows its value from the
		/// second call onward. Later calls copy the cached strings and do no economy queries, so
		/// Poll must run first for fresh numbers.
		/// </summary>
		public void Update(UIComponent root)
		{
			if (!m_Bound)
			{
				m_Bound = true;
				m_IncomeField = root.Find<UITextComponent>(m_IncomeFieldName);
				m_ExpensesField = root.Find<UITextComponent>(m_ExpensesFieldName);
				m_ProfitField = root.Find<UITextComponent>(m_ProfitFieldName);
			}
			else
			{
				if (m_IncomeField != null)
				{
					// For the post sub-service, the income label always shows "-" instead of the
					// polled income. Expenses and profit are still written normally.
					if (m_Service == ItemClass.Service.PublicTransport && m_SubService[0] == ItemClass.SubService.PublicTransportPost) // This is so hacked!!!
					{
						m_IncomeField.text = "-";
					}
					else
					{
						m_IncomeField.text = incomeString;
					}
				}
				if (m_ExpensesField != null)
				{
					m_ExpensesField.text = expensesString;
				}
				if (m_ProfitField != null)
				{
					m_ProfitField.text = m_ProfitString;
				}
			}
		}
	}

	/// <summary>
	/// Returned by GetBudget when there is no EconomyManager.
	/// </summary>
	private static readonly int sDefaultBudget = 50;

	/// <summary>
	/// Returned by GetTaxRate when there is no EconomyManager.
	/// </summary>
	private static readonly int sDefaultTaxes = 15;

	/// <summary>
	/// Template name instantiated by AddEntry when the budget container has too few children.
	/// </summary>
	private static readonly string kBudgetItemTemplate = "BudgetItem";

	/// <summary>
	/// Template name instantiated by PopulateTaxesTab when the taxes container has too few
	/// children.
	/// </summary>
	private static readonly string kTaxesItemTemplate = "TaxesItem";

	/// <summary>
	/// Ordered service data for the "Budget2" group. PopulateBudgetTab uses only its first element,
	/// as the optional first sub-service row.
	/// </summary>
	private static readonly PositionData<ItemClass.Service>[] kRoadService = Utils.GetOrderedEnumData<ItemClass.Service>("Budget2");

	/// <summary>
	/// Ordered service rows for the services budget container; their indices become the row
	/// positions.
	/// </summary>
	private static readonly PositionData<ItemClass.Service>[] kServices = Utils.GetOrderedEnumData<ItemClass.Service>("Budget");

	/// <summary>
	/// Ordered sub-service rows for the sub-services budget container. Rows whose transport service
	/// is not loaded are skipped.
	/// </summary>
	private static readonly PositionData<ItemClass.SubService>[] kSubServices = Utils.GetOrderedEnumData<ItemClass.SubService>("Budget");

	/// <summary>
	/// Ordered zones for the taxes tab. Each index is the child position in the taxes container.
	/// </summary>
	private static readonly PositionData<ItemClass.Zone>[] kZones = Utils.GetOrderedEnumData<ItemClass.Zone>("Taxes");

	public AudioClip m_SwooshInSound;

	public AudioClip m_SwooshOutSound;

	public AudioClip m_BudgetSliderSound;

	public AudioClip m_TaxesSliderSound;

	public Color m_BackDividerColor = Color.white;

	public Color m_BackDividerAltColor = Color.white;

	public Color m_TakenLoanColor = Color.white;

	public Color m_AvailableLoanColor = Color.white;

	/// <summary>
	/// Extra distance below the parent's bottom edge where the slide animation starts when showing
	/// and ends when hiding.
	/// </summary>
	public float m_SafeMargin = 20f;

	/// <summary>
	/// Duration passed to AnimatedFloat for both the show and the hide slide.
	/// </summary>
	public float m_ShowHideTime = 0.3f;

	public EasingType m_ShowEasingType = (EasingType)13;

	public EasingType m_HideEasingType = (EasingType)13;

	/// <summary>
	/// Fed by the expensesLoansTotal getter, which hands it the current loan expenses and returns
	/// its result string.
	/// </summary>
	private UICurrencyWrapper m_ExpensesLoansTotal = new UICurrencyWrapper(long.MaxValue);

	private UICurrencyWrapper m_ExpensesPoliciesTotal = new UICurrencyWrapper(long.MaxValue);

	/// <summary>
	/// Stays false until Initialize runs after loading has completed. Update keeps retrying until
	/// then.
	/// </summary>
	private bool m_Initialized;

	private UITabContainer m_MainPanel;

	private UIComponent m_LoansTab;

	/// <summary>
	/// False from Awake until a level finishes loading, and reset on level pre-load and pre-unload.
	/// Slider and swoosh sounds play only while it is true.
	/// </summary>
	private bool m_EnableAudio;

	private UIComponent m_IncomeTooltipIndustrial;

	private UIComponent m_IncomeTooltipResidential;

	private UIComponent m_IncomeTooltipOffice;

	private UIComponent m_IncomeTooltipCommercialTotal;

	private UIComponent m_IncomeTooltipPublicTransport;

	private UITextComponent m_PoliciesExpenses;

	private UITextComponent m_LoansExpenses;

	private UIButton m_CloseButton;

	/// <summary>
	/// The absolute position of the toolbar close button, captured in Start. Show moves that button
	/// and Hide puts it back here.
	/// </summary>
	private Vector3 m_SavePosition;

	/// <summary>
	/// Service expense polls in budget index order 0 to 10. They are also referenced by
	/// budgetExpensesPolls.
	/// </summary>
	private IncomeExpensesPoll[] basicExpensesPolls;

	/// <summary>
	/// Whole-panel totals and per-tab totals, polled and written into the panel root each visible
	/// frame.
	/// </summary>
	private IncomeExpensesPoll[] basicIncomePolls;

	/// <summary>
	/// Residential income per building level, polled only when its tooltip is hovered.
	/// </summary>
	private IncomeExpensesPoll[] residentialDetailIncomePolls;

	private IncomeExpensesPoll[] publicTransportDetailIncomePolls;

	/// <summary>
	/// Per-transport expense polls. They are shared with budgetExpensesPolls at indices 11 to 21,
	/// and polled every frame so budget rows can read them.
	/// </summary>
	private IncomeExpensesPoll[] publicTransportDetailExpensesPolls;

	private IncomeExpensesPoll[] commercialDetailIncomePolls;

	private IncomeExpensesPoll[] industrialDetailIncomePolls;
	private IncomeExpensesPoll[] officeDetailIncomePolls;

	/// <summary>
	/// One slot per budget row index, built from shared instances, so GetExpenseStringByIndex needs
	/// no polling of its own.
	/// </summary>
	private IncomeExpensesPoll[] budgetExpensesPolls;

	/// <summary>
	/// Per-transport income, expenses and profit for the public transport tab.
	/// </summary>
	private IncomeExpensesPoll[] publicTransportTabPolls;

	/// <summary>
	/// Per-industry income, expenses and profit for the industry areas tab. The last entry is the
	/// remainder computed by the hacked flag.
	/// </summary>
	private IncomeExpensesPoll[] industryAreasTabPolls;

	public Color32 m_lowDensityResidentialBarColor;
	public Color32 m_highDensityResidentialBarColor;
	public Color32 m_lowDensityResidentialBarColorEco;
	public Color32 m_highDensityResidentialBarColorEco;
	public Color32 m_lowDensityCommercialBarColor;
	public Color32 m_highDensityCommercialBarColor;
	public Color32 m_specializationsCommercialBarColor;
	public Color32 m_industrialBarColor;
	public Color32 m_officeBarColor;
	public Color32 m_tourismBarColor;
	public Color32 m_tourismBarSightseeingBusColor;
	public Color32 m_roadTollsBarColor;

	/// <summary>
	/// Built once in InitializePolls and updated every visible frame from UpdateIncomeExpenses.
	/// </summary>
	private BarChart m_residentialBarChart;
	private BarChart m_commercialBarChart;
	private BarChart m_industrialBarChart;
	private BarChart m_tourismBarChart;
	private BarChart m_roadTollsBarChart;

	/// <summary>
	/// Pie charts are built once in InitializePolls and each is updated every visible frame.
	/// </summary>
	private IncomePercentagePieChart m_residentialIPC;
	private IncomePercentagePieChart m_commercialIPC;
	private IncomePercentagePieChart m_industrialIPC;
	private IncomePercentagePieChart m_pubTransIncomeIPC;
	private IncomePercentagePieChart m_pubTransExpensesIPC;
	private IncomePercentagePieChart m_tourismIncomeIPC;
	private IncomePercentagePieChart m_roadTollsIncomeIPC;
	private IncomePercentagePieChart m_industryAreasIncomeIPC;
	private IncomePercentagePieChart m_industryAreasExpensesIPC;

	/// <summary>
	/// Queues TakeNewLoan through SimulationManager.AddAction, waits on the returned task from this
	/// MonoBehaviour's coroutine, then logs the result. The loans tab text is not touched here; it
	/// catches up through PopulateLoansTab in Update while that tab is visible.
	/// </summary>
	private IEnumerator TakeLoanSim(int index, int amount, int interest, int length)
	{
		if (SimulationManager.exists)
		{
			AsyncTask<bool> loan = SimulationManager.instance.AddAction(EconomyManager.instance.TakeNewLoan(index, amount, interest, length));
			yield return loan.WaitTaskCompleted(this);
			if (loan.returnValue)
			{
				Debug.Log("Loan taken");
			}
			else
			{
				Debug.Log("Loan refused");
			}
		}
	}

	/// <summary>
	/// Queues an immediate payoff of the loan in the given slot and logs whether it succeeded. The
	/// displayed state refreshes later through PopulateLoansTab.
	/// </summary>
	private IEnumerator PayLoanNow(int index)
	{
		if (SimulationManager.exists)
		{
			AsyncTask<bool> loan = SimulationManager.instance.AddAction(EconomyManager.instance.PayLoanNow(index));
			yield return loan.WaitTaskCompleted(this);
			if (loan.returnValue)
			{
				Debug.Log("Loan paid");
			}
			else
			{
				Debug.Log("Loan payment failed");
			}
		}
	}

	/// <summary>
	/// One button per slot both takes and repays: if a loan already exists in the slot, it is paid
	/// off; otherwise the slot's current offer is taken. Nothing happens without an EconomyManager,
	/// or when neither a loan nor an offer exists.
	/// </summary>
	private void TakeLoan(int id)
	{
		if (EconomyManager.exists)
		{
			EconomyManager.Loan loan;
			if (EconomyManager.instance.GetLoan(id, out loan))
			{
				StartCoroutine(PayLoanNow(id));
			}
			else if (EconomyManager.instance.GetLoanInfo(id, out var info))
			{
				// The offer's amount and interest are multiplied by 100 before being queued, while
				// the length is passed unchanged. For example, an offer of 10000 at 5 becomes
				// 1000000 and 500.
				StartCoroutine(TakeLoanSim(id, info[0].m_amount * 100, info[0].m_interest * 100, info[0].m_length));
			}
		}
	}

	/// <summary>
	/// Public parameterless entry points for offer slots 0, 1 and 2.
	/// </summary>
	public void TakeLoan1()
	{
		TakeLoan(0);
	}

	public void TakeLoan2()
	{
		TakeLoan(1);
	}

	public void TakeLoan3()
	{
		TakeLoan(2);
	}

	/// <summary>
	/// Maps slots 0 to 2 to their unlock features. Any other index counts as locked.
	/// </summary>
	private bool IsLoanUnlocked(int i)
	{
		if (i == 0)
		{
			return IsUnlocked(UnlockManager.Feature.Loans);
		}
		if (i == 1)
		{
			return IsUnlocked(UnlockManager.Feature.SecondLoan);
		}
		if (i == 2)
		{
			return IsUnlocked(UnlockManager.Feature.ThirdLoan);
		}
		return false;
	}

	/// <summary>
	/// Caches the loans tab component, whose visibility Update checks before repopulating it each
	/// frame.
	/// </summary>
	private void InitializeLoansTab()
	{
		m_LoansTab = base.component.Find("EconomyContainer").Find("Loans");
	}

	/// <summary>
	/// Returns the coloured milestone progress text for a locked loan slot. It returns an empty
	/// string when the slot is unlocked, out of range, or there is no UnlockManager.
	/// </summary>
	private string GetUnlockText(int i)
	{
		if (UnlockManager.exists && i >= 0 && i < 3)
		{
			// Preset to Loans so the variable is assigned; the range check above guarantees one of
			// the three branches below replaces it.
			UnlockManager.Feature feature = UnlockManager.Feature.Loans;
			if (i == 0)
			{
				feature = UnlockManager.Feature.Loans;
			}
			if (i == 1)
			{
				feature = UnlockManager.Feature.SecondLoan;
			}
			if (i == 2)
			{
				feature = UnlockManager.Feature.ThirdLoan;
			}
			// The feature's enum value is used directly as the index into the milestone table.
			MilestoneInfo featureMilestone = UnlockManager.instance.m_properties.m_FeatureMilestones[(int)feature];
			if (!IsUnlocked(featureMilestone))
			{
				return "<color #f4a755>" + featureMilestone.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return string.Empty;
	}

	/// <summary>
	/// Rebuilds the three loan offer panels from EconomyManager. Each panel is enabled by its
	/// unlock feature, hidden when its bank has no name, and filled either with offer terms or with
	/// the taken loan's progress. It also runs every frame while the loans tab is visible, so
	/// changes from the queued loan actions show up there.
	/// </summary>
	private void PopulateLoansTab()
	{
		for (int i = 0; i < 3; i++)
		{
			UIPanel uIPanel = Find<UIPanel>("LoanOffer" + i);
			uIPanel.isEnabled = IsLoanUnlocked(i);
			uIPanel.tooltip = GetUnlockText(i);
			UIButton uIButton = uIPanel.Find<UIButton>("Action");
			UILabel uILabel = uIPanel.Find<UILabel>("BankLabel");
			if (EconomyManager.exists)
			{
				string bankName = EconomyManager.instance.GetBankName(i);
				// A slot with no bank name is hidden, and the rest of the filling is skipped for
				// it.
				uIPanel.isVisible = !string.IsNullOrEmpty(bankName);
				if (!string.IsNullOrEmpty(bankName))
				{
					uILabel.text = Locale.Get("BANKNAME", bankName);
					bool flag;
					// A taken loan switches the panel to pay mode, and the flag chooses which set
					// of rows is written below.
					if (EconomyManager.instance.GetLoan(i, out var loan))
					{
						flag = true;
						uIPanel.color = m_TakenLoanColor;
						uIButton.text = Locale.Get("LOAN_PAY");
						// Repaying is allowed only when PeekResource, asked for the full remaining
						// balance, returns that same amount.
						uIButton.isEnabled = EconomyManager.instance.PeekResource(EconomyManager.Resource.LoanAmount, loan.m_amountLeft) == loan.m_amountLeft;
					}
					else
					{
						flag = false;
						uIPanel.color = m_AvailableLoanColor;
						uIButton.text = Locale.Get("LOAN_TAKE");
						uIButton.isEnabled = true;
					}
					if (EconomyManager.instance.GetLoanInfo(i, out var loanInfo))
					{
						// Total repayment is the amount plus interest as a percentage. For
						// example, 10000 at 5 gives 10000 + 500 = 10500.
						float num = loanInfo[0].m_amount + loanInfo[0].m_amount * loanInfo[0].m_interest / 100f;
						// Weekly cost spreads the total over the length. For example, 10500 over
						// 52 weeks is about 201.92.
						float num2 = num / loanInfo[0].m_length;
						UIComponent uIComponent = uIPanel.Find("OfferInfoDesc");
						UIComponent uIComponent2 = uIPanel.Find("OfferInfo");
						// An offer shows five rows (amount, plan, interest, weekly cost, total)
						// and hides the sixth.
						if (!flag)
						{
							uIComponent.Find<UILabel>("Info1").text = Locale.Get("LOAN_AMOUNT");
							uIComponent2.Find<UILabel>("Info1").text = loanInfo[0].m_amount.ToString(Settings.moneyFormat, LocaleManager.cultureInfo);
							uIComponent.Find<UILabel>("Info2").text = Locale.Get("LOAN_PAYMENTPLAN");
							// Chooses the singular week label only for a length of exactly 1.
							uIComponent2.Find<UILabel>("Info2").text = StringUtils.SafeFormat(Locale.Get("LOAN_PAYMENTFORMAT"), loanInfo[0].m_length, (loanInfo[0].m_length != 1) ? Locale.Get("DATETIME_WEEKS") : Locale.Get("DATETIME_WEEK"));
							uIComponent.Find<UILabel>("Info3").text = Locale.Get("LOAN_INTEREST");
							uIComponent2.Find<UILabel>("Info3").text = StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), loanInfo[0].m_interest);
							uIComponent.Find<UILabel>("Info4").text = Locale.Get("LOAN_WEEKLYCOST");
							uIComponent2.Find<UILabel>("Info4").text = StringUtils.SafeFormat(num2.ToString(Settings.moneyFormat, LocaleManager.cultureInfo));
							uIComponent.Find<UILabel>("Info5").text = Locale.Get("LOAN_TOTAL");
							uIComponent2.Find<UILabel>("Info5").text = StringUtils.SafeFormat(num.ToString(Settings.moneyFormat, LocaleManager.cultureInfo));
							uIComponent.Find<UILabel>("Info6").isVisible = false;
							uIComponent2.Find<UILabel>("Info6").isVisible = false;
						}
						else
						{
							// The taken loan stores its rate and remaining balance scaled by 100,
							// as set up in TakeLoan, so both are divided back for display.
							float num3 = loan.m_interestRate / 100;
							float num4 = loan.m_amountLeft / 100f;
							// Weeks left is proportional to the remaining share of the borrowed
							// amount, rounded up. For example, 300000 left of 1000000 over 52
							// weeks gives 15.6, shown as 16.
							int num5 = Mathf.CeilToInt((float)loan.m_amountLeft / (float)loan.m_amountTaken * loan.m_length);
							uIComponent.Find<UILabel>("Info1").text = Locale.Get("LOAN_PAYMENTLEFT");
							uIComponent2.Find<UILabel>("Info1").text = num4.ToString(Settings.moneyFormat, LocaleManager.cultureInfo);
							uIComponent.Find<UILabel>("Info2").text = Locale.Get("LOAN_PAYMENTPLAN");
							uIComponent2.Find<UILabel>("Info2").text = StringUtils.SafeFormat(Locale.Get("LOAN_PAYMENTFORMAT"), loan.m_length, (loan.m_length != 1) ? Locale.Get("DATETIME_WEEKS") : Locale.Get("DATETIME_WEEK"));
							uIComponent.Find<UILabel>("Info3").text = Locale.Get("LOAN_INTEREST");
							uIComponent2.Find<UILabel>("Info3").text = StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), num3);
							uIComponent.Find<UILabel>("Info4").text = Locale.Get("LOAN_WEEKLYCOST");
							// In this branch the weekly cost and the total in rows 4 and 6 still
							// use num2 and num from the slot's offer info, not the taken loan's
							// fields.
							uIComponent2.Find<UILabel>("Info4").text = StringUtils.SafeFormat(num2.ToString(Settings.moneyFormat, LocaleManager.cultureInfo));
							uIComponent.Find<UILabel>("Info5").text = Locale.Get("LOAN_PAYMENTTIMELEFT");
							uIComponent2.Find<UILabel>("Info5").text = StringUtils.SafeFormat(Locale.Get("LOAN_PAYMENTFORMAT"), num5, (num5 != 1) ? Locale.Get("DATETIME_WEEKS") : Locale.Get("DATETIME_WEEK"));
							uIComponent.Find<UILabel>("Info6").isVisible = true;
							uIComponent2.Find<UILabel>("Info6").isVisible = true;
							uIComponent.Find<UILabel>("Info6").text = Locale.Get("LOAN_TOTAL");
							uIComponent2.Find<UILabel>("Info6").text = StringUtils.SafeFormat(num.ToString(Settings.moneyFormat, LocaleManager.cultureInfo));
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Creates or reuses one tax row per entry in kZones, in that order. Each row gets its icons,
	/// tooltip and unlock state, and its TaxesItem is pointed at the matching service and
	/// sub-service.
	/// </summary>
	private void PopulateTaxesTab()
	{
		UIComponent uIComponent = base.component.Find("TaxesItemContainer");
		for (int i = 0; i < kZones.Length; i++)
		{
			UIComponent uIComponent2;
			// Existing children are reused by position, so repeated calls only restyle rows. New
			// rows come from the template and are named after the zone.
			if (uIComponent.childCount > i)
			{
				uIComponent2 = uIComponent.components[i];
			}
			else
			{
				GameObject asGameObject = UITemplateManager.GetAsGameObject(kTaxesItemTemplate);
				asGameObject.name = kZones[i].enumName;
				uIComponent2 = uIComponent.AttachUIComponent(asGameObject);
			}
			// zOrder is set to the kZones index, so display order follows the ordered enum data
			// even for reused children.
			uIComponent2.isEnabled = IsUnlocked(kZones[i].enumValue);
			uIComponent2.zOrder = i;
			UISprite uISprite = uIComponent2.Find<UISprite>("Icon");
			uISprite.spriteName = "Zoning" + kZones[i].enumName;
			UISprite uISprite2 = uIComponent2.Find<UISprite>("Sprite");
			uISprite2.spriteName = kZones[i].enumName;
			uIComponent2.tooltip = kZones[i].GetLocalizedName();
			TaxesItem component = uIComponent2.GetComponent<TaxesItem>();
			string enumName = kZones[i].enumName;
			// Zone names are mapped to services here. Any zone not listed gets no Init call.
			if (enumName == nameof(ItemClass.Zone.ResidentialLow))
			{
				component.Init(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow);
			}
			else if (enumName == nameof(ItemClass.Zone.ResidentialHigh))
			{
				component.Init(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHigh);
			}
			else if (enumName == nameof(ItemClass.Zone.CommercialLow))
			{
				component.Init(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLow);
			}
			else if (enumName == nameof(ItemClass.Zone.CommercialHigh))
			{
				component.Init(ItemClass.Service.Commercial, ItemClass.SubService.CommercialHigh);
			}
			else if (enumName == nameof(ItemClass.Zone.Industrial))
			{
				component.Init(ItemClass.Service.Industrial, ItemClass.SubService.None);
			}
			else if (enumName == nameof(ItemClass.Zone.Office))
			{
				component.Init(ItemClass.Service.Office, ItemClass.SubService.None);
			}
		}
	}

	/// <summary>
	/// Reads the live rate, or falls back to sDefaultTaxes when there is no EconomyManager.
	/// </summary>
	public float GetTaxRate(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		if (EconomyManager.exists)
		{
			return EconomyManager.instance.GetTaxRate(service, subService, level);
		}
		return sDefaultTaxes;
	}

	/// <summary>
	/// Plays the slider sound when audio is enabled, then writes the rate truncated to an integer;
	/// for example, 12.9 becomes 12.
	/// </summary>
	public void SetTaxRate(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, float budget)
	{
		if (m_EnableAudio && m_TaxesSliderSound != null && AudioManager.exists)
		{
			AudioManager.instance.PlaySound(m_TaxesSliderSound, 1f, true);
		}
		if (EconomyManager.exists)
		{
			switch (subService)
			{
			// Residential low and high also set their eco variant to the same rate, so each eco
			// zone follows its base zone. All other sub-services are set alone.
			case ItemClass.SubService.ResidentialLow:
				EconomyManager.instance.SetTaxRate(service, ItemClass.SubService.ResidentialLow, level, (int)budget);
				EconomyManager.instance.SetTaxRate(service, ItemClass.SubService.ResidentialLowEco, level, (int)budget);
				break;
			case ItemClass.SubService.ResidentialHigh:
				EconomyManager.instance.SetTaxRate(service, ItemClass.SubService.ResidentialHigh, level, (int)budget);
				EconomyManager.instance.SetTaxRate(service, ItemClass.SubService.ResidentialHighEco, level, (int)budget);
				break;
			default:
				EconomyManager.instance.SetTaxRate(service, subService, level, (int)budget);
				break;
			}
		}
	}

	/// <summary>
	/// Creates or reuses the budget row at position i in the container, then styles it by index and
	/// unlock state. Its BudgetItem is bound to a service and sub-service chosen by name. Returns
	/// the row so callers could adjust it further.
	/// </summary>
	private UIComponent AddEntry(UIComponent container, int i, string name, string localizedName, string spriteName, bool isUnlocked, string tooltipLocaleID)
	{
		UIComponent uIComponent;
		// Children are reused by position. A new row is instantiated from kBudgetItemTemplate only
		// when the container has no child at i yet.
		if (container.childCount > i)
		{
			uIComponent = container.components[i];
		}
		else
		{
			GameObject asGameObject = UITemplateManager.GetAsGameObject(kBudgetItemTemplate);
			asGameObject.name = name;
			uIComponent = container.AttachUIComponent(asGameObject);
		}
		uIComponent.isEnabled = isUnlocked;
		uIComponent.zOrder = i;
		UISlicedSprite uISlicedSprite = uIComponent.Find<UISlicedSprite>("BackDivider");
		// Even indices use the main divider colour and odd indices the alternate one, giving
		// striped rows.
		if (i % 2 == 0)
		{
			uISlicedSprite.color = m_BackDividerColor;
		}
		else
		{
			uISlicedSprite.color = m_BackDividerAltColor;
		}
		UISprite uISprite = uIComponent.Find<UISprite>("Icon");
		// The garbage toolbar icon name is replaced with the info icon name before the Disabled
		// suffix is applied.
		if (spriteName == "ToolbarIconGarbage")
		{
			spriteName = "InfoIconGarbage";
		}
		// Locked rows use the sprite name with "Disabled" appended, for example
		// "InfoIconGarbageDisabled".
		uISprite.spriteName = (isUnlocked ? spriteName : (spriteName + "Disabled"));
		UITextureAtlas.SpriteInfo spriteInfo = uISprite.atlas[uISprite.spriteName];
		// The icon is resized to the sprite's pixel size only when the atlas has that sprite name.
		if (spriteInfo != null)
		{
			uISprite.size = spriteInfo.pixelSize;
		}
		BudgetItem budgetItem = uIComponent.GetComponent<BudgetItem>();
		// The third argument follows the order of budgetExpensesPolls: 0 to 10 are the basic
		// services and 11 to 21 the transport sub-services. GetExpenseStringByIndex reads that
		// array at the same index. A name not listed leaves the BudgetItem without an Init call
		// here.
		if (name == "Roads")
		{
			budgetItem.Init(ItemClass.Service.Road, ItemClass.SubService.None, 0);
		}
		else if (name == "Electricity")
		{
			budgetItem.Init(ItemClass.Service.Electricity, ItemClass.SubService.None, 1);
		}
		else if (name == "WaterAndSewage")
		{
			budgetItem.Init(ItemClass.Service.Water, ItemClass.SubService.None, 2);
		}
		else if (name == "Garbage")
		{
			budgetItem.Init(ItemClass.Service.Garbage, ItemClass.SubService.None, 3);
		}
		else if (name == "Healthcare")
		{
			budgetItem.Init(ItemClass.Service.HealthCare, ItemClass.SubService.None, 4);
		}
		else if (name == "FireDepartment")
		{
			budgetItem.Init(ItemClass.Service.FireDepartment, ItemClass.SubService.None, 5);
		}
		else if (name == "Police")
		{
			budgetItem.Init(ItemClass.Service.PoliceDepartment, ItemClass.SubService.None, 6);
		}
		else if (name == "Education")
		{
			budgetItem.Init(ItemClass.Service.Education, ItemClass.SubService.None, 7);
		}
		else if (name == "Monuments")
		{
			budgetItem.Init(ItemClass.Service.Monument, ItemClass.SubService.None, 8);
		}
		else if (name == "Beautification")
		{
			budgetItem.Init(ItemClass.Service.Beautification, ItemClass.SubService.None, 9);
		}
		else if (name == "PlayerIndustry")
		{
			budgetItem.Init(ItemClass.Service.PlayerIndustry, ItemClass.SubService.None, 10);
		}
		else if (name == "Bus")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportBus, 11);
		}
		else if (name == "Metro")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMetro, 12);
		}
		else if (name == "Train")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, 13);
		}
		else if (name == "Ship")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, 14);
		}
		else if (name == "Plane")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, 15);
		}
		else if (name == "Taxi")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTaxi, 16);
		}
		else if (name == "Tram")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTram, 17);
		}
		else if (name == "Monorail")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMonorail, 18);
		}
		else if (name == "CableCar")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportCableCar, 19);
		}
		else if (name == "Tours")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTours, 20);
		}
		else if (name == "Post")
		{
			budgetItem.Init(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPost, 21);
		}
		// The tooltip is the localized name, a line break, and the locale entry for
		// tooltipLocaleID keyed by the row name.
		uIComponent.tooltip = localizedName + "\n" + Locale.Get(tooltipLocaleID, name);
		return uIComponent;
	}

	/// <summary>
	/// Fills the services container and the sub-services container. Row choice and tooltip text
	/// depend on which DLC is owned and which transport services are loaded.
	/// </summary>
	private void PopulateBudgetTab()
	{
		bool snowFallOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
		bool naturalDisastersOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
		bool industryOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);

		UIComponent uIComponent = base.component.Find("ServicesBudgetContainer");
		// Service rows use the kServices index as their position, so a skipped PlayerIndustry row
		// does not shift the rows after it.
		for (int i = 0; i < kServices.Length; i++)
		{
			if (!industryOwned && kServices[i].enumValue == ItemClass.Service.PlayerIndustry)
			{
				continue;
			}
			// Water and the fire department get DLC-specific tooltip locale IDs when SnowFallDLC
			// or NaturalDisastersDLC is owned.
			if (kServices[i].enumValue == ItemClass.Service.Water && snowFallOwned)
			{
				AddEntry(uIComponent, i, kServices[i].enumName, kServices[i].GetLocalizedName(), kServices[i].GetIconSpriteName(), IsUnlocked(kServices[i].enumValue), "BUDGET_INFO_WW");
			}
			else if (kServices[i].enumValue == ItemClass.Service.FireDepartment && naturalDisastersOwned)
			{
				AddEntry(uIComponent, i, kServices[i].enumName, kServices[i].GetLocalizedName(), kServices[i].GetIconSpriteName(), IsUnlocked(kServices[i].enumValue), "BUDGET_INFO_ND");
			}
			else
			{
				AddEntry(uIComponent, i, kServices[i].enumName, kServices[i].GetLocalizedName(), kServices[i].GetIconSpriteName(), IsUnlocked(kServices[i].enumValue), "BUDGET_INFO");
			}
		}
		UIComponent uIComponent2 = base.component.Find("SubServicesBudgetContainer");
		int index = 0;
		// With SnowFallDLC the first ordered "Budget2" service takes position 0, and the transport
		// rows start at 1.
		if (snowFallOwned)
		{
			AddEntry(uIComponent2, index, kRoadService[0].enumName, kRoadService[0].GetLocalizedName(), kRoadService[0].GetIconSpriteName(), IsUnlocked(kRoadService[0].enumValue), "BUDGET_INFO");
			index++;
		}
		for (int i = 0; i < kSubServices.Length; i++)
		{
			// Transport sub-services that are not loaded are skipped without advancing index, so
			// the rows stay contiguous.
			if (!TransportManager.instance.TransportServiceLoaded(kSubServices[i].enumValue))
			{
				continue;
			}
			AddEntry(uIComponent2, index, kSubServices[i].enumName, kSubServices[i].GetLocalizedName(), kSubServices[i].GetIconSpriteName(), IsBudgetUnlocked(kSubServices[i].enumValue), "BUDGET_INFO");
			index++;
		}
	}

	/// <summary>
	/// Ship and plane rows unlock through the Ferry and Blimp features when InMotionDLC is owned.
	/// Otherwise, or for any other sub-service, the sub-service's own unlock decides.
	/// </summary>
	public bool IsBudgetUnlocked(ItemClass.SubService subService)
	{
		if (subService == ItemClass.SubService.PublicTransportShip)
		{
			if (SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC))
			{
				return IsUnlocked(UnlockManager.Feature.Ferry);
			}
		}
		else if (subService == ItemClass.SubService.PublicTransportPlane && SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC))
		{
			return IsUnlocked(UnlockManager.Feature.Blimp);
		}
		return IsUnlocked(subService);
	}

	/// <summary>
	/// Reads the day or night budget for the service, or falls back to sDefaultBudget without an
	/// EconomyManager.
	/// </summary>
	public float GetBudget(ItemClass.Service service, ItemClass.SubService subService, bool night)
	{
		if (EconomyManager.exists)
		{
			return EconomyManager.instance.GetBudget(service, subService, night);
		}
		return sDefaultBudget;
	}

	/// <summary>
	/// Plays the slider sound when audio is enabled, then writes the budget truncated to an integer
	/// for the day or night slot.
	/// </summary>
	public void SetBudget(ItemClass.Service service, ItemClass.SubService subService, float budget, bool night)
	{
		if (m_EnableAudio && m_BudgetSliderSound != null && AudioManager.exists)
		{
			AudioManager.instance.PlaySound(m_BudgetSliderSound, 1f, true);
		}
		if (EconomyManager.exists)
		{
			EconomyManager.instance.SetBudget(service, subService, (int)budget, night);
		}
	}

	/// <summary>
	/// Returns the cached expense string for a budget row index from 0 to 21; C# array indexing
	/// throws for any other index. The value is only as fresh as the last Poll of that shared
	/// instance.
	/// </summary>
	public string GetExpenseStringByIndex(int index)
	{
		return budgetExpensesPolls[index].expensesString;
	}

	/// <summary>
	/// Hands the current loan expenses to the currency wrapper and returns its string. Without an
	/// EconomyManager, the wrapper's previous result is returned.
	/// </summary>
	public string expensesLoansTotal
	{
		get
		{
			if (EconomyManager.exists)
			{
				m_ExpensesLoansTotal.Check(EconomyManager.instance.GetLoanExpenses());
			}
			return m_ExpensesLoansTotal.result;
		}
	}

	/// <summary>
	/// Same pattern as expensesLoansTotal, using policy expenses.
	/// </summary>
	public string expensesPoliciesTotal
	{
		get
		{
			if (EconomyManager.exists)
			{
				m_ExpensesPoliciesTotal.Check(EconomyManager.instance.GetPolicyExpenses());
			}
			return m_ExpensesPoliciesTotal.result;
		}
	}

	/// <summary>
	/// Residential detail polls are not in the per-frame loop, so they are polled when the tooltip
	/// is hovered. Update binds them to the tooltip on the first hover and writes text from later
	/// hovers.
	/// </summary>
	private void OnTooltipResidentialTotal(UIComponent comp, UIMouseEventParameter p)
	{
		for (int i = 0; i < residentialDetailIncomePolls.Length; i++)
		{
			residentialDetailIncomePolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			residentialDetailIncomePolls[i].Update(m_IncomeTooltipResidential);
		}
	}

	/// <summary>
	/// Polls per-transport income on hover and writes it into the public transport tooltip.
	/// </summary>
	private void OnTooltipPublicTransportIncome(UIComponent comp, UIMouseEventParameter p)
	{
		for (int i = 0; i < publicTransportDetailIncomePolls.Length; i++)
		{
			publicTransportDetailIncomePolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			publicTransportDetailIncomePolls[i].Update(m_IncomeTooltipPublicTransport);
		}
	}

	/// <summary>
	/// No Poll here: these instances are already polled every frame at the start of
	/// UpdateIncomeExpenses, so this handler only binds and writes them into the tooltip.
	/// </summary>
	private void OnTooltipPublicTransportExpenses(UIComponent comp, UIMouseEventParameter p)
	{
		for (int i = 0; i < publicTransportDetailExpensesPolls.Length; i++)
		{
			publicTransportDetailExpensesPolls[i].Update(m_IncomeTooltipPublicTransport);
		}
	}

	/// <summary>
	/// Polls the commercial level and specialisation breakdown on hover and writes it into the
	/// commercial tooltip.
	/// </summary>
	private void OnTooltipCommercialTotal(UIComponent comp, UIMouseEventParameter p)
	{
		for (int i = 0; i < commercialDetailIncomePolls.Length; i++)
		{
			commercialDetailIncomePolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			commercialDetailIncomePolls[i].Update(m_IncomeTooltipCommercialTotal);
		}
	}

	/// <summary>
	/// Polls the industrial level and specialisation breakdown on hover and writes it into the
	/// industrial tooltip.
	/// </summary>
	private void OnTooltipIndustrialTotal(UIComponent comp, UIMouseEventParameter p)
	{
		for (int i = 0; i < industrialDetailIncomePolls.Length; i++)
		{
			industrialDetailIncomePolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			industrialDetailIncomePolls[i].Update(m_IncomeTooltipIndustrial);
		}
	}

	/// <summary>
	/// Polls the office level and specialisation breakdown on hover and writes it into the office
	/// tooltip.
	/// </summary>
	private void OnTooltipOfficeTotal(UIComponent comp, UIMouseEventParameter p)
	{
		for (int i = 0; i < officeDetailIncomePolls.Length; i++)
		{
			officeDetailIncomePolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			officeDetailIncomePolls[i].Update(m_IncomeTooltipOffice);
		}
	}

	/// <summary>
	/// Builds every poll array, then the bar charts and pie charts. Some instances are shared
	/// between arrays, so the order of construction matters. DLC checks decide which bars are added
	/// and which legend labels and panels are hidden.
	/// </summary>
	private void InitializePolls()
	{
		// Expense-only polls in budget index order 0 to 10. The final PlayerIndustry poll binds no
		// label and exists for budgetExpensesPolls[10].
		basicExpensesPolls = new IncomeExpensesPoll[11]
		{
			new IncomeExpensesPoll(ItemClass.Service.Road, null, "RoadsTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Electricity, null, "ElectricityTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Water, null, "WaterTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Garbage, null, "GarbageTotal"),
			new IncomeExpensesPoll(ItemClass.Service.HealthCare, null, "HealthcareTotal"),
			new IncomeExpensesPoll(ItemClass.Service.FireDepartment, null, "FireDepartmentTotal"),
			new IncomeExpensesPoll(ItemClass.Service.PoliceDepartment, null, "PoliceDepartmentTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Education, null, "EducationTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Monument, null, "MonumentsTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Beautification, null, "ParksTotal"),
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, null, null)
		};
		// Panel and tab totals. The first entry writes both the overall income and expenses
		// labels. TotalOfIndustrialTab adds Office through the second service. The industry areas
		// and public transport tab totals bind only a profit label.
		basicIncomePolls = new IncomeExpensesPoll[24]
		{
			new IncomeExpensesPoll(ItemClass.Service.None, "IncomeTotal", "ExpensesTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Residential, "IncomeResidentialTotal", null),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, "IncomeCommercialTotal", null),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, "IncomeIndustrialTotal", null),
			new IncomeExpensesPoll(ItemClass.Service.Office, "IncomeOfficeTotal", null),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, "IncomePublicTransportTotal", "PublicTransportTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Beautification, "IncomeParkAreasTotal", string.Empty),
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, "IncomePlayerIndustryTotal", "PlayerIndustryTotal"),
			new IncomeExpensesPoll(ItemClass.Service.Vehicles, "IncomeRoadTollsTotal", string.Empty),
			new IncomeExpensesPoll(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow, "IncomeResidentialLow", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHigh, "IncomeResidentialHigh", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLow, "IncomeCommercialLow", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, ItemClass.SubService.CommercialHigh, "IncomeCommercialHigh", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, new ItemClass.SubService[2]
			{
				ItemClass.SubService.CommercialLeisure,
				ItemClass.SubService.CommercialTourist
			}, "IncomeCommercialSpecializations", null),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, new ItemClass.SubService[4]
			{
				ItemClass.SubService.IndustrialFarming,
				ItemClass.SubService.IndustrialForestry,
				ItemClass.SubService.IndustrialOre,
				ItemClass.SubService.IndustrialOil
			}, "IncomeIndustrialSpecializations", null),
			new IncomeExpensesPoll(ItemClass.Service.Tourism, "IncomeCommercialTourist", null),
			new IncomeExpensesPoll(ItemClass.Service.Citizen, "IncomeCommercialCitizen", null),
			new IncomeExpensesPoll(ItemClass.Service.Residential, "TotalOfResidentialTab", null),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, "TotalOfCommercialTab", null),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, "TotalOfIndustrialTab", null, ItemClass.Service.Office),
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, ItemClass.SubService.None, null, null, "TotalOfIndustryAreasTab", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.None, null, null, "TotalOfPublicTransportTab", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Tourism, "TotalOfTourismTab", null),
			new IncomeExpensesPoll(ItemClass.Service.Vehicles, "TotalOfRoadTollsTab", null)
		};
		// Residential income per building level 1 to 5, across all sub-services, for the
		// residential tooltip labels.
		residentialDetailIncomePolls = new IncomeExpensesPoll[5]
		{
			new IncomeExpensesPoll(ItemClass.Service.Residential, ItemClass.SubService.None, ItemClass.Level.Level1, "L1", null),
			new IncomeExpensesPoll(ItemClass.Service.Residential, ItemClass.SubService.None, ItemClass.Level.Level2, "L2", null),
			new IncomeExpensesPoll(ItemClass.Service.Residential, ItemClass.SubService.None, ItemClass.Level.Level3, "L3", null),
			new IncomeExpensesPoll(ItemClass.Service.Residential, ItemClass.SubService.None, ItemClass.Level.Level4, "L4", null),
			new IncomeExpensesPoll(ItemClass.Service.Residential, ItemClass.SubService.None, ItemClass.Level.Level5, "L5", null)
		};
		// Per-transport income for the public transport tooltip. The last label, for post, always
		// shows "-" through the special case in Update.
		publicTransportDetailIncomePolls = new IncomeExpensesPoll[11]
		{
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportBus, "L1", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMetro, "L2", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, "L3", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, "L4", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, "L5", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTaxi, "L6", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTram, "L7", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMonorail, "L8", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportCableCar, "L9", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTours, "L10", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPost, "L11", null, string.Empty, hackedForUniqueFactories: false)
		};
		// Per-transport expenses. These same instances fill budgetExpensesPolls 11 to 21.
		publicTransportDetailExpensesPolls = new IncomeExpensesPoll[11]
		{
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportBus, null, "L1", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMetro, null, "L2", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, null, "L3", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, null, "L4", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, null, "L5", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTaxi, null, "L6", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTram, null, "L7", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMonorail, null, "L8", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportCableCar, null, "L9", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTours, null, "L10", string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPost, null, "L11", string.Empty, hackedForUniqueFactories: false)
		};
		// The first three entries sum commercial low and high density for one level each. The last
		// three cover the leisure, tourist and eco specialisations at any level.
		commercialDetailIncomePolls = new IncomeExpensesPoll[6]
		{
			new IncomeExpensesPoll(ItemClass.Service.Commercial, new ItemClass.SubService[2]
			{
				ItemClass.SubService.CommercialLow,
				ItemClass.SubService.CommercialHigh
			}, ItemClass.Level.Level1, "L1", null),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, new ItemClass.SubService[2]
			{
				ItemClass.SubService.CommercialLow,
				ItemClass.SubService.CommercialHigh
			}, ItemClass.Level.Level2, "L2", null),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, new ItemClass.SubService[2]
			{
				ItemClass.SubService.CommercialLow,
				ItemClass.SubService.CommercialHigh
			}, ItemClass.Level.Level3, "L3", null),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLeisure, ItemClass.Level.None, "L4", null),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, ItemClass.SubService.CommercialTourist, ItemClass.Level.None, "L5", null),
			new IncomeExpensesPoll(ItemClass.Service.Commercial, ItemClass.SubService.CommercialEco, ItemClass.Level.None, "L6", null)
		};
		// Generic industry by level 1 to 3, then one entry per industrial specialisation.
		industrialDetailIncomePolls = new IncomeExpensesPoll[7]
		{
			new IncomeExpensesPoll(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialGeneric, ItemClass.Level.Level1, "L1", null),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialGeneric, ItemClass.Level.Level2, "L2", null),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialGeneric, ItemClass.Level.Level3, "L3", null),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialFarming, "L4", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialForestry, "L5", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialOil, "L6", null, string.Empty, hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialOre, "L7", null, string.Empty, hackedForUniqueFactories: false)
		};
		// Office levels 1 to 3, then the high-tech specialisation.
		officeDetailIncomePolls = new IncomeExpensesPoll[4]
		{
			new IncomeExpensesPoll(ItemClass.Service.Office, ItemClass.SubService.None, ItemClass.Level.Level1, "L1", null),
			new IncomeExpensesPoll(ItemClass.Service.Office, ItemClass.SubService.None, ItemClass.Level.Level2, "L2", null),
			new IncomeExpensesPoll(ItemClass.Service.Office, ItemClass.SubService.None, ItemClass.Level.Level3, "L3", null),
			new IncomeExpensesPoll(ItemClass.Service.Office, ItemClass.SubService.OfficeHightech, ItemClass.Level.None, "L4", null)
		};
		// Copies references rather than creating new polls, so a budget row reads exactly the
		// object that the frame loop polls.
		budgetExpensesPolls = new IncomeExpensesPoll[22];
		budgetExpensesPolls[0] = basicExpensesPolls[0];
		budgetExpensesPolls[1] = basicExpensesPolls[1];
		budgetExpensesPolls[2] = basicExpensesPolls[2];
		budgetExpensesPolls[3] = basicExpensesPolls[3];
		budgetExpensesPolls[4] = basicExpensesPolls[4];
		budgetExpensesPolls[5] = basicExpensesPolls[5];
		budgetExpensesPolls[6] = basicExpensesPolls[6];
		budgetExpensesPolls[7] = basicExpensesPolls[7];
		budgetExpensesPolls[8] = basicExpensesPolls[8];
		budgetExpensesPolls[9] = basicExpensesPolls[9];
		budgetExpensesPolls[10] = basicExpensesPolls[10];
		budgetExpensesPolls[11] = publicTransportDetailExpensesPolls[0];
		budgetExpensesPolls[12] = publicTransportDetailExpensesPolls[1];
		budgetExpensesPolls[13] = publicTransportDetailExpensesPolls[2];
		budgetExpensesPolls[14] = publicTransportDetailExpensesPolls[3];
		budgetExpensesPolls[15] = publicTransportDetailExpensesPolls[4];
		budgetExpensesPolls[16] = publicTransportDetailExpensesPolls[5];
		budgetExpensesPolls[17] = publicTransportDetailExpensesPolls[6];
		budgetExpensesPolls[18] = publicTransportDetailExpensesPolls[7];
		budgetExpensesPolls[19] = publicTransportDetailExpensesPolls[8];
		budgetExpensesPolls[20] = publicTransportDetailExpensesPolls[9];
		budgetExpensesPolls[21] = publicTransportDetailExpensesPolls[10];
		// Income, expenses and profit per transport type for the public transport tab. The post
		// income label shows "-".
		publicTransportTabPolls = new IncomeExpensesPoll[11]
		{
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportBus, "BusIncome", "BusExpenses", "BusTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTram, "TramIncome", "TramExpenses", "TramTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMetro, "MetroIncome", "MetroExpenses", "MetroTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTrain, "TrainIncome", "TrainExpenses", "TrainTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportShip, "ShipIncome", "ShipExpenses", "ShipTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPlane, "PlaneIncome", "PlaneExpenses", "PlaneTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTaxi, "TaxiIncome", "TaxiExpenses", "TaxiTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportMonorail, "MonorailIncome", "MonorailExpenses", "MonorailTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportCableCar, "CableCarIncome", "CableCarExpenses", "CableCarTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTours, "ToursIncome", "ToursExpenses", "ToursTotal", hackedForUniqueFactories: false),
			new IncomeExpensesPoll(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportPost, "PostIncome", "PostExpenses", "PostTotal", hackedForUniqueFactories: false)
		};
		// The first four entries each read one industry sub-service. The last, flagged true,
		// reports PlayerIndustry minus those four, so the five rows add up to the PlayerIndustry
		// total.
		industryAreasTabPolls = new IncomeExpensesPoll[5]
		{
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryForestry, "ForestryIncome", "ForestryExpenses", "ForestryTotal"),
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryFarming, "FarmingIncome", "FarmingExpenses", "FarmingTotal"),
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryOre, "OreIncome", "OreExpenses", "OreTotal"),
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, ItemClass.SubService.PlayerIndustryOil, "OilIncome", "OilExpenses", "OilTotal"),
			new IncomeExpensesPoll(ItemClass.Service.PlayerIndustry, ItemClass.SubService.None, "UFIncome", "UFExpenses", "UFTotal", hackedForUniqueFactories: true)
		};
		// Initialize Bar Charts and Income Percentage Pie Charts

		UIPanel rlow = Find<UIPanel>("ResidentialBarChartLowDensity");
		UIPanel rhigh = Find<UIPanel>("ResidentialBarChartHighDensity");
		UIPanel rlowEco = Find<UIPanel>("ResidentialBarChartLowDensityEco");
		UIPanel rhighEco = Find<UIPanel>("ResidentialBarChartHighDensityEco");
		List<BarChartBar> residentialBars = new List<BarChartBar>();
		// Base residential bars count each density together with its eco variant, one bar per
		// level in each density panel.
		residentialBars.AddRange(new BarChartBar[] {
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialLow, ItemClass.SubService.ResidentialLowEco }, ItemClass.Level.Level1, rlow, m_lowDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialLow, ItemClass.SubService.ResidentialLowEco }, ItemClass.Level.Level2, rlow, m_lowDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialLow, ItemClass.SubService.ResidentialLowEco }, ItemClass.Level.Level3, rlow, m_lowDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialLow, ItemClass.SubService.ResidentialLowEco }, ItemClass.Level.Level4, rlow, m_lowDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialLow, ItemClass.SubService.ResidentialLowEco }, ItemClass.Level.Level5, rlow, m_lowDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialHigh, ItemClass.SubService.ResidentialHighEco }, ItemClass.Level.Level1, rhigh, m_highDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialHigh, ItemClass.SubService.ResidentialHighEco }, ItemClass.Level.Level2, rhigh, m_highDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialHigh, ItemClass.SubService.ResidentialHighEco }, ItemClass.Level.Level3, rhigh, m_highDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialHigh, ItemClass.SubService.ResidentialHighEco }, ItemClass.Level.Level4, rhigh, m_highDensityResidentialBarColor, false),
			new BarChartBar(ItemClass.Service.Residential, new[] { ItemClass.SubService.ResidentialHigh, ItemClass.SubService.ResidentialHighEco }, ItemClass.Level.Level5, rhigh, m_highDensityResidentialBarColor, false),
		});
		// With GreenCitiesDLC, eco-only bars are added on their own panels with the final flag set
		// to true. Without it, the legend panel is hidden.
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC))
		{
			residentialBars.AddRange(new BarChartBar[] {
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLowEco, ItemClass.Level.Level1, rlowEco, m_lowDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLowEco, ItemClass.Level.Level2, rlowEco, m_lowDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLowEco, ItemClass.Level.Level3, rlowEco, m_lowDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLowEco, ItemClass.Level.Level4, rlowEco, m_lowDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLowEco, ItemClass.Level.Level5, rlowEco, m_lowDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHighEco, ItemClass.Level.Level1, rhighEco, m_highDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHighEco, ItemClass.Level.Level2, rhighEco, m_highDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHighEco, ItemClass.Level.Level3, rhighEco, m_highDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHighEco, ItemClass.Level.Level4, rhighEco, m_highDensityResidentialBarColorEco, true),
				new BarChartBar(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHighEco, ItemClass.Level.Level5, rhighEco, m_highDensityResidentialBarColorEco, true)
			});
		}
		else
		{
			Find<UIPanel>("ResidentialLegendPanel").Hide();
		}
		m_residentialBarChart = new BarChart(residentialBars.ToArray());

		UIPanel clow = Find<UIPanel>("CommercialBarChartLowDensity");
		UIPanel chigh = Find<UIPanel>("CommercialBarChartHighDensity");
		UIPanel cspecializations = Find<UIPanel>("CommercialBarChartSpecializations");
		List<BarChartBar> commercialBars = new List<BarChartBar>();
		List<BarChartBar> additionalCommercialBars = new List<BarChartBar>();
		// Low and high density commercial bars for levels 1 to 3.
		commercialBars.AddRange(new BarChartBar[] {
			new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLow, ItemClass.Level.Level1, clow, m_lowDensityCommercialBarColor, false),
			new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLow, ItemClass.Level.Level2, clow, m_lowDensityCommercialBarColor, false),
			new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLow, ItemClass.Level.Level3, clow, m_lowDensityCommercialBarColor, false),
			new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialHigh, ItemClass.Level.Level1, chigh, m_highDensityCommercialBarColor, false),
			new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialHigh, ItemClass.Level.Level2, chigh, m_highDensityCommercialBarColor, false),
			new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialHigh, ItemClass.Level.Level3, chigh, m_highDensityCommercialBarColor, false)
		});
		// Leisure and tourist bars are added only with AfterDarkDLC; otherwise their labels are
		// hidden.
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.AfterDarkDLC))
		{
			additionalCommercialBars.Add(new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialLeisure, ItemClass.Level.None, cspecializations, m_specializationsCommercialBarColor, false));
			additionalCommercialBars.Add(new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialTourist, ItemClass.Level.None, cspecializations, m_specializationsCommercialBarColor, false));
		}
		else
		{
			Find<UILabel>("LabelCommercialLeisure").Hide();
			Find<UILabel>("LabelCommercialTourism").Hide();
		}
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC))
		{
			additionalCommercialBars.Add(new BarChartBar(ItemClass.Service.Commercial, ItemClass.SubService.CommercialEco, ItemClass.Level.None, cspecializations, m_specializationsCommercialBarColor, false));
		}
		else
		{
			Find<UILabel>("LabelCommercialOrganic").Hide();
		}
		// The chart moves down 12 units for each missing extra bar. For example, 3 extra bars give
		// y = 30 and 0 extra bars give y = 30 + 36 = 66.
		Find<UIPanel>("CommercialBarChartPanel").relativePosition = new Vector2(18f, 30 + (3 - additionalCommercialBars.Count) * 12);
		// The specialisations panel grows 30 per extra bar plus 1. For example, 2 bars give a
		// height of 61.
		cspecializations.height = 30 * additionalCommercialBars.Count + 1;
		// With no extra bars, the empty specialisations panel and its lower labels are hidden.
		if (additionalCommercialBars.Count == 0)
		{
			cspecializations.Hide();
			Find<UIPanel>("CommercialLeftLabelsLower").Hide();
		}
		commercialBars.AddRange(additionalCommercialBars);
		m_commercialBarChart = new BarChart(commercialBars.ToArray());

		UIPanel ilevels = Find<UIPanel>("IndustryLevels");
		UIPanel ispecializations = Find<UIPanel>("IndustrySpecializations");
		UIPanel olevels = Find<UIPanel>("OfficeLevels");
		UIPanel ospecializations = Find<UIPanel>("OfficeSpecializations");
		List<BarChartBar> industrialAndOfficeBars = new List<BarChartBar>();
		// Industrial and office bars share one chart. Generic levels and specialisations each sit
		// on their own panel.
		industrialAndOfficeBars.AddRange(new BarChartBar[] {
			new BarChartBar(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialGeneric, ItemClass.Level.Level1, ilevels, m_industrialBarColor, false),
			new BarChartBar(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialGeneric, ItemClass.Level.Level2, ilevels, m_industrialBarColor, false),
			new BarChartBar(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialGeneric, ItemClass.Level.Level3, ilevels, m_industrialBarColor, false),
			new BarChartBar(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialFarming, ItemClass.Level.None, ispecializations, m_industrialBarColor, false),
			new BarChartBar(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialForestry, ItemClass.Level.None, ispecializations, m_industrialBarColor, false),
			new BarChartBar(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialOre, ItemClass.Level.None, ispecializations, m_industrialBarColor, false),
			new BarChartBar(ItemClass.Service.Industrial, ItemClass.SubService.IndustrialOil, ItemClass.Level.None, ispecializations, m_industrialBarColor, false),
			new BarChartBar(ItemClass.Service.Office, ItemClass.SubService.OfficeGeneric, ItemClass.Level.Level1, olevels, m_officeBarColor, false),
			new BarChartBar(ItemClass.Service.Office, ItemClass.SubService.OfficeGeneric, ItemClass.Level.Level2, olevels, m_officeBarColor, false),
			new BarChartBar(ItemClass.Service.Office, ItemClass.SubService.OfficeGeneric, ItemClass.Level.Level3, olevels, m_officeBarColor, false),
		});
		// The office high-tech bar exists only with GreenCitiesDLC. Otherwise its label and panel
		// are hidden.
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC))
		{
			industrialAndOfficeBars.Add(new BarChartBar(ItemClass.Service.Office, ItemClass.SubService.OfficeHightech, ItemClass.Level.None, ospecializations, m_officeBarColor, false));
		}
		else
		{
			Find<UILabel>("LabelITCluster").Hide();
			ospecializations.Hide();
		}
		m_industrialBarChart = new BarChart(industrialAndOfficeBars.ToArray());

		UIPanel tbaseChart = Find<UIPanel>("TourismBarChart");
		List<BarChartBar> tourismBars = new List<BarChartBar>();
		// The tourism chart starts with two bars on the base panel.
		tourismBars.AddRange(new BarChartBar[] {
			new BarChartBar(ItemClass.Service.Tourism, ItemClass.SubService.None, ItemClass.Level.None, tbaseChart, m_tourismBarColor, false),
			new BarChartBar(ItemClass.Service.PublicTransport, ItemClass.SubService.CommercialTourist, ItemClass.Level.None, tbaseChart, m_tourismBarColor, false)
		});
		// With ParksDLC, a park bar is added to the base panel and a sightseeing bar to the
		// overlay panel, with the final flag set to true.
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
		{
			tourismBars.Add(new BarChartBar(ItemClass.Service.Beautification, ItemClass.SubService.None, ItemClass.Level.None, tbaseChart, m_tourismBarColor, false));
			UIPanel tbaseChartOverlay = Find<UIPanel>("TourismBarChartOverlay");
			tourismBars.Add(new BarChartBar(ItemClass.Service.PublicTransport, ItemClass.SubService.PublicTransportTours, ItemClass.Level.None, tbaseChartOverlay, m_tourismBarSightseeingBusColor, true));
		}
		m_tourismBarChart = new BarChart(tourismBars.ToArray());

		UIPanel roadTollsBars = Find<UIPanel>("RoadTollsBarChart");
		List<BarChartBar> roadTollsBarsList = new List<BarChartBar>();
		// Road toll bars for vehicle levels 1 and 2.
		roadTollsBarsList.AddRange(new BarChartBar[] {
			new BarChartBar(ItemClass.Service.Vehicles, ItemClass.SubService.None, ItemClass.Level.Level1, roadTollsBars, m_roadTollsBarColor, false),
			new BarChartBar(ItemClass.Service.Vehicles, ItemClass.SubService.None, ItemClass.Level.Level2, roadTollsBars, m_roadTollsBarColor, false)
		});
		m_roadTollsBarChart = new BarChart(roadTollsBarsList.ToArray());

		// Pie Charts
		m_residentialIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("ResidentialIPC"), ItemClass.Service.Residential, "ECONOMYPANEL_IPC_RESIDENTIAL", true, ItemClass.Service.None);
		m_commercialIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("CommercialIPC"), ItemClass.Service.Commercial, "ECONOMYPANEL_IPC_COMMERCIAL", true, ItemClass.Service.None);
		// The work chart pairs Industrial with Office as its second service. The other charts pass
		// None.
		m_industrialIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("IndustrialIPC"), ItemClass.Service.Industrial, "ECONOMYPANEL_IPC_WORK", true, ItemClass.Service.Office);
		m_pubTransIncomeIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("PublicTransportIPCIncome"), ItemClass.Service.PublicTransport, "ECONOMYPANEL_IPC_PUBLICTRANSPORTINCOME", true, ItemClass.Service.None);
		// The boolean is true for the charts with income locale IDs and false for the two expenses
		// charts.
		m_pubTransExpensesIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("PublicTransportIPCExpenses"), ItemClass.Service.PublicTransport, "ECONOMYPANEL_IPC_PUBLICTRANSPORTEXPENSES", false, ItemClass.Service.None);
		m_tourismIncomeIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("TourismIPC"), ItemClass.Service.Tourism, "ECONOMYPANEL_IPC_TOURISMINCOME", true, ItemClass.Service.None);
		m_roadTollsIncomeIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("RoadTollsIPC"), ItemClass.Service.Vehicles, "ECONOMYPANEL_IPC_ROADTOLLSINCOME", true, ItemClass.Service.None);
		m_industryAreasIncomeIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("IndustryAreasIPC"), ItemClass.Service.PlayerIndustry, "ECONOMYPANEL_IPC_INDUSTRYAREASINCOME", true, ItemClass.Service.None);
		m_industryAreasExpensesIPC = new IncomePercentagePieChart(this.Find<UIRadialChart>("IndustryAreasExpensesIPC"), ItemClass.Service.PlayerIndustry, "ECONOMYPANEL_IPC_INDUSTRYAREASEXPENSES", false, ItemClass.Service.None);
	}

	/// <summary>
	/// Builds the polls and charts, caches and hides the five income tooltips, and wires their
	/// hover handlers to the total labels. It also finds the policy and loan expense labels and
	/// swaps in DLC-specific tooltip IDs for water and fire department expenses.
	/// </summary>
	private void InitializeIncomeExpenses()
	{
		InitializePolls();
		m_IncomeTooltipResidential = Find("IncomeTooltipResidential");
		m_IncomeTooltipOffice = Find("IncomeTooltipOffice");
		m_IncomeTooltipCommercialTotal = Find("IncomeTooltipCommercialTotal");
		m_IncomeTooltipIndustrial = Find("IncomeTooltipIndustrial");
		m_IncomeTooltipPublicTransport = Find("IncomeTooltipPublicTransport");
		// Refits the public transport tooltip each time it becomes visible, because Initialize may
		// hide some of its rows.
		m_IncomeTooltipPublicTransport.eventVisibilityChanged += OnIncomeTooltipPublicTransportVisChanged;
		// The tooltips start hidden. They are filled only by the hover handlers.
		m_IncomeTooltipResidential.Hide();
		m_IncomeTooltipOffice.Hide();
		m_IncomeTooltipPublicTransport.Hide();
		m_IncomeTooltipIndustrial.Hide();
		m_IncomeTooltipCommercialTotal.Hide();
		Find<UILabel>("IncomeResidentialTotal").eventTooltipHover += OnTooltipResidentialTotal;
		Find<UILabel>("IncomePublicTransportTotal").eventTooltipHover += OnTooltipPublicTransportIncome;
		Find<UILabel>("PublicTransportTotal").eventTooltipHover += OnTooltipPublicTransportExpenses;
		Find<UILabel>("IncomeCommercialTotal").eventTooltipHover += OnTooltipCommercialTotal;
		Find<UILabel>("IncomeIndustrialTotal").eventTooltipHover += OnTooltipIndustrialTotal;
		Find<UILabel>("IncomeOfficeTotal").eventTooltipHover += OnTooltipOfficeTotal;
		m_PoliciesExpenses = Find<UITextComponent>("PoliciesTotal");
		m_LoansExpenses = Find<UITextComponent>("LoansTotal");
		// With SnowFallDLC, both the water total label and its sibling icon use the alternate
		// tooltip ID.
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC))
		{
			UILabel uILabel = Find<UILabel>("WaterTotal");
			UISprite uISprite = uILabel.parent.Find<UISprite>("Icon");
			uILabel.tooltipLocaleID = "EXPENSES_TT_WATER_WW";
			uISprite.tooltipLocaleID = "EXPENSES_TT_WATER_WW";
		}
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
		{
			UILabel uILabel2 = Find<UILabel>("FireDepartmentTotal");
			UISprite uISprite2 = uILabel2.parent.Find<UISprite>("Icon");
			uILabel2.tooltipLocaleID = "EXPENSES_TT_FIRE_ND";
			uISprite2.tooltipLocaleID = "EXPENSES_TT_FIRE_ND";
		}
	}

	/// <summary>
	/// Only the show transition refits the tooltip, shrinking it around the rows still visible with
	/// 5 units of padding.
	/// </summary>
	private void OnIncomeTooltipPublicTransportVisChanged(UIComponent component, bool value)
	{
		if (value)
		{
			component.FitChildrenVertically(5f);
		}
	}

	/// <summary>
	/// Runs every visible frame. It polls the shared transport expense polls first, then polls and
	/// writes the panel-level arrays, the loan and policy totals, and every chart.
	/// </summary>
	private void UpdateIncomeExpenses()
	{
		// These are only polled here, not written. Their labels belong to the tooltip and are
		// bound in the hover handler, and budget rows read them through budgetExpensesPolls.
		for (int i = 0; i < publicTransportDetailExpensesPolls.Length; i++)
		{
			publicTransportDetailExpensesPolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
		}
		for (int i = 0; i < basicIncomePolls.Length; i++)
		{
			basicIncomePolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			// Binding uses the panel root. On the first visible frame each poll only finds its
			// labels, and values appear from the next frame.
			basicIncomePolls[i].Update(component);
		}
		for (int i = 0; i < basicExpensesPolls.Length; i++)
		{
			basicExpensesPolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			basicExpensesPolls[i].Update(component);
		}
		for (int i = 0; i < publicTransportTabPolls.Length; i++)
		{
			publicTransportTabPolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			publicTransportTabPolls[i].Update(component);
		}
		for (int i = 0; i < industryAreasTabPolls.Length; i++)
		{
			industryAreasTabPolls[i].Poll(Settings.moneyFormat, LocaleManager.cultureInfo);
			industryAreasTabPolls[i].Update(component);
		}
		// The property getters refresh their wrappers, so these labels are current each frame.
		m_PoliciesExpenses.text = expensesPoliciesTotal;
		m_LoansExpenses.text = expensesLoansTotal;

		// Bar Charts and Income Percentage Pie Charts
		m_residentialBarChart.Update();
		m_residentialIPC.Update();
		m_commercialBarChart.Update();
		m_commercialIPC.Update();
		m_industrialBarChart.Update();
		m_industrialIPC.Update();
		m_pubTransIncomeIPC.Update();
		m_pubTransExpensesIPC.Update();
		m_tourismBarChart.Update();
		m_tourismIncomeIPC.Update();
		m_roadTollsBarChart.Update();
		m_roadTollsIncomeIPC.Update();
		m_industryAreasIncomeIPC.Update();
		m_industryAreasExpensesIPC.Update();
	}

	/// <summary>
	/// Runs before Start and OnEnable. It finds the tab container and close button, caches the
	/// loans tab, builds all polls, tooltips and charts, and starts hidden with audio off.
	/// </summary>
	private void Awake()
	{
		m_EnableAudio = false;
		m_MainPanel = Find<UITabContainer>("EconomyContainer");
		m_CloseButton = base.Find<UIButton>("Close");
		InitializeLoansTab();
		InitializeIncomeExpenses();
		base.component.Hide();
	}

	/// <summary>
	/// Saves the toolbar close button's position before any Show moves it. Tabs and expense groups
	/// for industry areas are shown only when IndustryDLC is owned.
	/// </summary>
	private void Start()
	{
		m_SavePosition = closeToolbarButton.absolutePosition;
		Find<UIButton>("IndustryAreasTab").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
		Find<UIPanel>("IndustryAreasTab").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
		Find<UIPanel>("ServiceGroupPlayerIndustryExpenses").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
	}

	/// <summary>
	/// Enables the taxes, loans and budget tab buttons by unlock state and gives locked ones
	/// milestone tooltips. It moves the selection off a locked tab, then rebuilds the budget and
	/// taxes rows. It is subscribed to milestone and locale changes, so it must tolerate repeated
	/// calls.
	/// </summary>
	private void RefreshPanel()
	{
		UITabstrip uITabstrip = Find<UITabstrip>("EconomyTabstrip");
		UIButton uIButton = uITabstrip.Find<UIButton>("Taxes");
		UIButton uIButton2 = uITabstrip.Find<UIButton>("Loans");
		UIButton uIButton3 = uITabstrip.Find<UIButton>("Budget");
		uIButton.isEnabled = IsUnlocked(UnlockManager.Feature.Taxes);
		uIButton2.isEnabled = IsUnlocked(UnlockManager.Feature.Loans);
		uIButton3.isEnabled = IsUnlocked(UnlockManager.Feature.Budget);
		uIButton.tooltip = (uIButton.isEnabled ? string.Empty : GetUnlockText(UnlockManager.Feature.Taxes));
		uIButton2.tooltip = (uIButton2.isEnabled ? string.Empty : GetUnlockText(UnlockManager.Feature.Loans));
		uIButton3.tooltip = (uIButton3.isEnabled ? string.Empty : GetUnlockText(UnlockManager.Feature.Budget));
		// Selected index 0 is checked against Taxes and index 2 against Loans; a locked selection
		// falls back to index 1.
		if (uITabstrip.selectedIndex == 0 && !IsUnlocked(UnlockManager.Feature.Taxes) || uITabstrip.selectedIndex == 2 && !IsUnlocked(UnlockManager.Feature.Loans))
		{
			uITabstrip.selectedIndex = 1;
		}
		PopulateBudgetTab();
		PopulateTaxesTab();
	}

	/// <summary>
	/// Static counterpart of the per-slot version that takes a feature. It returns the coloured
	/// progress text when locked, and null, not an empty string, when unlocked or when there is no
	/// UnlockManager.
	/// </summary>
	protected static new string GetUnlockText(UnlockManager.Feature feature)
	{
		if (UnlockManager.exists)
		{
			MilestoneInfo featureMilestone = UnlockManager.instance.m_properties.m_FeatureMilestones[(int)feature];
			if (!IsUnlocked(featureMilestone))
			{
				return "<color #f4a755>" + featureMilestone.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return null;
	}

	/// <summary>
	/// Refreshes the panel and the loans tab, then subscribes to milestone, level and locale
	/// events. OnDisable removes the same handlers.
	/// </summary>
	private void OnEnable()
	{
		RefreshPanel();
		PopulateLoansTab();
		if (UnlockManager.exists)
		{
			UnlockManager.instance.m_milestonesUpdated += RefreshPanel;
		}
		if (LoadingManager.exists)
		{
			LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
			// Level pre-load and pre-unload both route to OnLevelUnloaded, so sounds stay off
			// until the next level has finished loading.
			LoadingManager.instance.m_levelPreLoaded += OnLevelUnloaded;
			LoadingManager.instance.m_levelPreUnloaded += OnLevelUnloaded;
		}
		LocaleManager.eventLocaleChanged += OnLocaleChanged;
	}

	/// <summary>
	/// Removes every handler added in OnEnable, so a re-enable does not register them twice.
	/// </summary>
	private void OnDisable()
	{
		LocaleManager.eventLocaleChanged -= OnLocaleChanged;
		if (UnlockManager.exists)
		{
			UnlockManager.instance.m_milestonesUpdated -= RefreshPanel;
		}
		if (LoadingManager.exists)
		{
			LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
			LoadingManager.instance.m_levelPreLoaded -= OnLevelUnloaded;
			LoadingManager.instance.m_levelPreUnloaded -= OnLevelUnloaded;
		}
	}

	private void OnLocaleChanged()
	{
		RefreshPanel();
	}

	/// <summary>
	/// Turns on slider and swoosh sounds once a level has loaded.
	/// </summary>
	private void OnLevelLoaded(SimulationManager.UpdateMode mode)
	{
		m_EnableAudio = true;
	}

	private void OnLevelUnloaded()
	{
		m_EnableAudio = false;
	}

	/// <summary>
	/// Makes the tutorial tags on the three tab buttons report the given button as their parent.
	/// </summary>
	public void SetParentButton(UIButton button)
	{
		Find<UIButton>("Taxes").GetComponent<TutorialUITag>().m_ParentOverride = button;
		Find<UIButton>("Loans").GetComponent<TutorialUITag>().m_ParentOverride = button;
		Find<UIButton>("Budget").GetComponent<TutorialUITag>().m_ParentOverride = button;
	}

	/// <summary>
	/// Reports the visibility of the panel's own component, which Show checks to decide whether to
	/// animate.
	/// </summary>
	public new bool isVisible => base.component.isVisible;

	/// <summary>
	/// Switches to the idle tool, optionally selects a tab, and slides the panel up if it is
	/// hidden. It also queues disabling of the economy guide if that guide is still enabled.
	/// </summary>
	internal void Show(int tabIndex)
	{
		ToolsModifierControl.SetTool<IdleTool>();
		// A tab index of -1 keeps the current selection.
		if (tabIndex != -1)
		{
			Find<UITabstrip>("EconomyTabstrip").selectedIndex = tabIndex;
		}
		if (!isVisible)
		{
			m_CloseButton.Hide();
			// The start height is the parent's bottom edge. For example, a parent at y 0 with
			// height 1000, a panel height of 400 and a margin of 20 slide from 1020 to 600.
			float floatInitialValue = base.component.parent.relativePosition.y + base.component.parent.size.y;
			base.component.Show();
			ValueAnimator.Animate(GetType().ToString(), delegate (float val)
			{
				Vector3 relativePosition = base.component.relativePosition;
				relativePosition.y = val;
				base.component.relativePosition = relativePosition;
				// Moves the toolbar close button to the panel's hidden close button on every
				// animation step, so it follows the panel.
				closeToolbarButton.absolutePosition = m_CloseButton.absolutePosition;
			}, new AnimatedFloat(floatInitialValue + m_SafeMargin, floatInitialValue - base.component.size.y, m_ShowHideTime, m_ShowEasingType));
			if (m_EnableAudio && AudioManager.exists && m_SwooshInSound != null)
			{
				AudioManager.instance.PlaySound(m_SwooshInSound, 1f);
			}
		}
		// The guide is disabled through SimulationManager.AddAction instead of being called
		// directly.
		if (EconomyManager.exists)
		{
			GenericGuide expenseGuide = EconomyManager.instance.m_economyNotUsedGuide;
			if (expenseGuide != null && !expenseGuide.m_disabled)
			{
				SimulationManager.instance.AddAction(delegate
				{
					expenseGuide.Disable();
				});
			}
		}
	}

	/// <summary>
	/// Slides the panel down past the parent's bottom edge by m_SafeMargin and hides the component
	/// only when the animation completes. The toolbar close button goes back to its saved position
	/// at once.
	/// </summary>
	internal void Hide()
	{
		float floatInitialValue = base.component.parent.relativePosition.y + base.component.parent.size.y;
		ValueAnimator.Animate(GetType().ToString(), delegate (float val)
		{
			Vector3 relativePosition = base.component.relativePosition;
			relativePosition.y = val;
			base.component.relativePosition = relativePosition;
		}, new AnimatedFloat(floatInitialValue - base.component.size.y, floatInitialValue + m_SafeMargin, m_ShowHideTime, m_HideEasingType), delegate
		{
			base.component.Hide();
		});
		m_CloseButton.Show();
		closeToolbarButton.absolutePosition = m_SavePosition;
		// Because the hide is deferred to the end of the animation, the panel is usually still
		// visible here. The swoosh therefore plays unless it was already hidden.
		if (base.component.isVisible && m_EnableAudio && AudioManager.exists && m_SwooshOutSound != null)
		{
			AudioManager.instance.PlaySound(m_SwooshOutSound, 1f);
		}
	}

	public void OnCloseButton()
	{
		CloseToolbar();
	}

	/// <summary>
	/// Runs from Update until loading has completed, then adapts the public transport, commercial,
	/// office, park, industry and tourism layouts to the loaded content and DLC. It sets
	/// m_Initialized so it runs only once.
	/// </summary>
	private void Initialize()
	{
		if (LoadingManager.exists && LoadingManager.instance.m_loadingComplete)
		{
			// Starts from the eleven transport rows and counts down one for each optional
			// transport type that is not loaded.
			int count = 11;
			if (!TransportManager.instance.TransportTypeLoaded(TransportInfo.TransportType.Taxi))
			{
				m_IncomeTooltipPublicTransport.Find("Taxi").Hide();
				Find<UIPanel>("TransportTypeTaxi").Hide();
				count--;
			}
			if (!TransportManager.instance.TransportTypeLoaded(TransportInfo.TransportType.Tram))
			{
				m_IncomeTooltipPublicTransport.Find("Tram").Hide();
				Find<UIPanel>("TransportTypeTram").Hide();
				count--;
			}
			if (!TransportManager.instance.TransportTypeLoaded(TransportInfo.TransportType.Monorail))
			{
				m_IncomeTooltipPublicTransport.Find("Monorail").Hide();
				Find<UIPanel>("TransportTypeMonorail").Hide();
				count--;
			}
			if (!TransportManager.instance.TransportTypeLoaded(TransportInfo.TransportType.CableCar))
			{
				m_IncomeTooltipPublicTransport.Find("CableCar").Hide();
				Find<UIPanel>("TransportTypeCableCar").Hide();
				count--;
			}
			if (!TransportManager.instance.TransportTypeLoaded(TransportInfo.TransportType.TouristBus))
			{
				m_IncomeTooltipPublicTransport.Find("Tours").Hide();
				Find<UIPanel>("TransportTypeTours").Hide();
				count--;
			}
			if (!TransportManager.instance.TransportTypeLoaded(TransportInfo.TransportType.Post))
			{
				m_IncomeTooltipPublicTransport.Find("Post").Hide();
				Find<UIPanel>("TransportTypePost").Hide();
				count--;
			}
			// With fewer than 7 rows, the second background and label column are hidden and the
			// first set is repositioned.
			if (count < 7)
			{
				Find<UISlicedSprite>("PublicTransportBackgroundSprite2").Hide();
				Find<UIPanel>("PublicTransportChartLabels2").Hide();
				Find<UISlicedSprite>("PublicTransportBackgroundSprite").relativePosition = new Vector2(155f, 53f);
				Find<UIPanel>("PublicTransportChartLabels").relativePosition = new Vector2(149f, 33f);
				Find<UIPanel>("PublicTransportLayoutContainer").relativePosition = new Vector2(115f, 60f);
			}
			else
			{
				// Otherwise the second background grows 31 per row beyond six. For example, 11
				// rows give (11 - 6) * 31 = 155.
				Find<UISlicedSprite>("PublicTransportBackgroundSprite2").height = (count - 6) * 31;
			}
			// The leisure row in the commercial tooltip is shown only when the Leisure district
			// policy is loaded.
			if (!DistrictManager.instance.IsPolicyLoaded(DistrictPolicies.Policies.Leisure))
			{
				m_IncomeTooltipCommercialTotal.Find("AfterDarkDLC").Hide();
			}
			else
			{
				m_IncomeTooltipCommercialTotal.Find("AfterDarkDLC").Show();
			}
			m_IncomeTooltipCommercialTotal.Find("GreenCitiesDLCCommercial").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC);
			// Both tooltips are refitted after toggling their DLC rows, so they keep no gaps.
			m_IncomeTooltipCommercialTotal.FitChildrenVertically(5f);
			m_IncomeTooltipOffice.Find("GreenCitiesDLCOffice").isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.GreenCitiesDLC);
			m_IncomeTooltipOffice.FitChildrenVertically(5f);
			if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
			{
				Find<UIPanel>("ParkAreasIncomeGroup").Hide();
			}
			if (!SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC))
			{
				Find<UIPanel>("PlayerIndustryIncomeGroup").Hide();
			}
			// With ParksDLC, the tourism chart panel is enlarged and its park label and legend are
			// shown.
			if (SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
			{
				Find<UIPanel>("TourismBarChartPanel").height = 136f;
				Find<UILabel>("LabelParks").isVisible = true;
				Find<UIPanel>("TourismLegendPanel").isVisible = true;
			}
			m_Initialized = true;
		}
	}

	/// <summary>
	/// Adds the tourist share of income for ten transport types. Post is not included. Poll calls
	/// this for the Tourism service.
	/// </summary>
	public static long PollPublicTransportTourismIncome()
	{
		long income = GetTouristIncome(TransportInfo.TransportType.Bus, ItemClass.SubService.PublicTransportBus) + GetTouristIncome(TransportInfo.TransportType.Tram, ItemClass.SubService.PublicTransportTram) + GetTouristIncome(TransportInfo.TransportType.Metro, ItemClass.SubService.PublicTransportMetro) + GetTouristIncome(TransportInfo.TransportType.Train, ItemClass.SubService.PublicTransportTrain) + GetTouristIncome(TransportInfo.TransportType.Ship, ItemClass.SubService.PublicTransportShip) + GetTouristIncome(TransportInfo.TransportType.Monorail, ItemClass.SubService.PublicTransportMonorail) + GetTouristIncome(TransportInfo.TransportType.CableCar, ItemClass.SubService.PublicTransportCableCar) + GetTouristIncome(TransportInfo.TransportType.Airplane, ItemClass.SubService.PublicTransportPlane) + GetTouristIncome(TransportInfo.TransportType.Taxi, ItemClass.SubService.PublicTransportTaxi) + GetTouristIncome(TransportInfo.TransportType.TouristBus, ItemClass.SubService.PublicTransportTours);

		return income;
	}

	/// <summary>
	/// Estimates the tourist share of Beautification income from the tourist and resident counts in
	/// park buffer entry 0. Returns zero without both managers.
	/// </summary>
	public static long PollParkAreasTourismIncome()
	{
		long num = 0L;
		if (EconomyManager.exists && DistrictManager.exists)
		{
			long num2 = 0L;
			long num3 = 0L;
			EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.Beautification, ItemClass.SubService.None, ItemClass.Level.None, out num2, out num3);
			num += num2;
			// Only buffer entry 0 is read.
			ushort finalTouristCount = DistrictManager.instance.m_parks.m_buffer[0].m_finalTouristCount;
			ushort finalResidentCount = DistrictManager.instance.m_parks.m_buffer[0].m_finalResidentCount;
			int num4 = finalTouristCount + finalResidentCount;
			// A zero total would divide by zero; it is replaced with 1. The result is then zero
			// anyway, because the tourist count is zero.
			if (num4 == 0)
			{
				num4 = 1;
			}
			// The income is divided before it is multiplied, in integer arithmetic. For example,
			// 1000 with 30 tourists and 70 residents gives 1000 / 100 = 10, then 10 * 30 = 300;
			// 999 gives 9 * 30 = 270.
			num /= num4;
			num *= finalTouristCount;
		}
		return num;
	}

	/// <summary>
	/// Multiplies a transport sub-service's income by the tourists' share of that type's average
	/// passengers, truncating to a long. Returns zero without both managers.
	/// </summary>
	private static long GetTouristIncome(TransportInfo.TransportType transportType, ItemClass.SubService subService)
	{
		long result = 0L;
		float num = 0f;
		if (TransportManager.exists && EconomyManager.exists)
		{
			uint averageCount = TransportManager.instance.m_passengers[(int)transportType].m_residentPassengers.m_averageCount;
			uint averageCount2 = TransportManager.instance.m_passengers[(int)transportType].m_touristPassengers.m_averageCount;
			float num2 = averageCount + averageCount2;
			// With no passengers at all, the share stays zero instead of dividing by zero.
			if (num2 != 0f)
			{
				num = (float)averageCount2 / num2;
			}
			long income = 0L;
			long expenses = 0L;
			EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.PublicTransport, subService, ItemClass.Level.None, out income, out expenses);
			// For example, 300 residents and 100 tourists give a 0.25 share, and an income of 8000
			// yields 2000.
			result = (long)((float)income * num);
		}
		return result;
	}

	/// <summary>
	/// Retries Initialize until it succeeds, then does nothing more while the panel is hidden or
	/// there is no EconomyManager. Otherwise it enables the tab container by the Economy unlock and
	/// refreshes all numbers and charts. It also rebuilds the loans tab while that tab is visible.
	/// </summary>
	private void Update()
	{
		if (!m_Initialized)
		{
			Initialize();
		}
		// Hidden panels skip all polling, so a newly shown panel needs one frame to bind labels
		// before values appear.
		if (!base.component.isVisible || !EconomyManager.exists)
		{
			return;
		}
		m_MainPanel.isEnabled = IsUnlocked(UnlockManager.Feature.Economy);
		UpdateIncomeExpenses();
		// Repopulating every frame lets results from the queued loan coroutines show up without a
		// separate notification.
		if (m_LoansTab.isVisible)
		{
			PopulateLoansTab();
		}
	}
}
