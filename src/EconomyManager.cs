/*
 * Keeps the city's money: the real cash balance, per-class tax rates, day and night service
 * budgets, up to three loans and a rolling history of income and expenses. Game code moves money
 * through PeekResource, FetchResource and AddResource, which let the EconomyWrapper adjust amounts
 * and then book them to cash and to the current-slot accumulator of the matching class. On the
 * last frame of every 256-frame slot, SimulationStepImpl charges loan instalments, moves each
 * accumulator into one of 16 history slots, resyncs the shown balance and trend, eases the tax
 * multiplier toward a target and may offer a bailout. The nested Data class writes and reads this
 * state in one fixed order, filling gaps and migrating layouts for older save formats. The wrapper
 * is built when loading metadata is ready and released on unload, and the money paths call it
 * directly, so it must exist before they run.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;

/// <summary>
/// All class-indexed arrays share one numbering from ClassIndex: private classes take 0–119 and
/// public classes 120–149.
/// </summary>
public class EconomyManager : SimulationManagerBase<EconomyManager, EconomyProperties>, ISimulationManager
{
	/// <summary>
	/// Kinds of money movement; the same value can act differently in PeekResource, FetchResource
	/// and AddResource, for example ResourcePrice is an expense when fetched and income when added,
	/// and LoanAmount adds cash when a loan is taken but removes it when repaid through
	/// FetchResource.
	/// </summary>
	public enum Resource
	{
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
		FeePayment,
		ResourcePrice
	}

	/// <summary>
	/// Bank entry configured in EconomyProperties.m_banks and read by GetBankName and GetLoanInfo;
	/// its offers are listings, not active loans.
	/// </summary>
	[Serializable]
	public struct Bank
	{
		public string m_bankName;

		public LoanInfo[] m_loanOffers;
	}

	/// <summary>
	/// One slot of m_loans; a slot whose m_length is 0 counts as empty in GetLoan, CountLoans,
	/// TakeNewLoan and the payment loop.
	/// </summary>
	public struct Loan
	{
		/// <summary>
		/// Principal when the loan was taken; the instalment count divides by it, and when it is
		/// zero the step treats the loan as having one instalment left.
		/// </summary>
		public int m_amountTaken;

		/// <summary>
		/// Principal still owed; the slot is reset to default once this reaches zero or below.
		/// </summary>
		public int m_amountLeft;

		/// <summary>
		/// Interest in hundredths of a percent of m_amountTaken: total interest is (taken × rate +
		/// 5000) / 10000, so 100000 at rate 150 gives 1500.
		/// </summary>
		public int m_interestRate;

		/// <summary>
		/// Interest already paid; the step only charges the rest of the total interest, never less
		/// than zero.
		/// </summary>
		public int m_interestPaid;

		/// <summary>
		/// Term in cycles of 16 history slots, since the schedule counts length × 16 instalments;
		/// Data stores it, like the rate, as a 16-bit value.
		/// </summary>
		public int m_length;
	}

	/// <summary>
	/// Loan offer listed by a bank and handed out unchanged by GetLoanInfo.
	/// </summary>
	[Serializable]
	public struct LoanInfo
	{
		public int m_amount;

		public int m_interest;

		public int m_length;
	}

	/// <summary>
	/// Save container returned by GetData; it reads and writes the singleton's fields directly, so
	/// the write order in Serialize must match the read order in Deserialize exactly.
	/// </summary>
	public class Data : IDataContainer
	{
		/// <summary>
		/// Writes tax rates as bytes, day and night budgets as byte pairs, income plus totals as
		/// one long stream, the four expense arrays as another, raw loan fields, and finally cash
		/// values, multiplier, bailout state and both guides.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "EconomyManager");
			EconomyManager instance = Singleton<EconomyManager>.instance;
			int taxRateCount = instance.m_taxRates.Length;
			int budgetCount = instance.m_serviceBudgetDay.Length;
			int incomeCount = instance.m_income.Length;
			int expenseCount = instance.m_expenses.Length;
			int loanExpenseCount = instance.m_loanExpenses.Length;
			int policyExpenseCount = instance.m_policyExpenses.Length;
			int totalIncomeCount = instance.m_totalIncome.Length;
			int totalExpenseCount = instance.m_totalExpenses.Length;
			int loanCount = instance.m_loans.Length;
			// When built for an older data format only 24 budgets and 2448 history entries are
			// written, which is 144 classes of 17, the 120 private ones plus 24 public ones that
			// format reads back; the total arrays still follow at full length.
			if (BuildConfig.SAVE_DATA_FORMAT_VERSION < 111006u)
			{
				budgetCount = 24;
				incomeCount = 2448;
				expenseCount = 2448;
			}
			// Each rate is narrowed to a byte, so only values 0–255 survive the round trip.
			EncodedArray.Byte taxRateArray = EncodedArray.Byte.BeginWrite(s);
			for (int i = 0; i < taxRateCount; i++)
			{
				taxRateArray.Write((byte)instance.m_taxRates[i]);
			}
			taxRateArray.EndWrite();
			// Day and night values alternate per class; Deserialize reads them back in the same
			// pairs from format 214 on.
			EncodedArray.Byte budgetArray = EncodedArray.Byte.BeginWrite(s);
			for (int j = 0; j < budgetCount; j++)
			{
				budgetArray.Write((byte)instance.m_serviceBudgetDay[j]);
				budgetArray.Write((byte)instance.m_serviceBudgetNight[j]);
			}
			budgetArray.EndWrite();
			// One stream holds m_income followed by m_totalIncome; the reader splits it at the
			// same boundary.
			EncodedArray.Long incomeArray = EncodedArray.Long.BeginWrite(s);
			for (int k = 0; k < incomeCount; k++)
			{
				incomeArray.Write(instance.m_income[k]);
			}
			for (int l = 0; l < totalIncomeCount; l++)
			{
				incomeArray.Write(instance.m_totalIncome[l]);
			}
			incomeArray.EndWrite();
			// Class expenses, then loan, policy and total expenses share one stream in this order.
			EncodedArray.Long expenseArray = EncodedArray.Long.BeginWrite(s);
			for (int m = 0; m < expenseCount; m++)
			{
				expenseArray.Write(instance.m_expenses[m]);
			}
			for (int n = 0; n < loanExpenseCount; n++)
			{
				expenseArray.Write(instance.m_loanExpenses[n]);
			}
			for (int p = 0; p < policyExpenseCount; p++)
			{
				expenseArray.Write(instance.m_policyExpenses[p]);
			}
			for (int q = 0; q < totalExpenseCount; q++)
			{
				expenseArray.Write(instance.m_totalExpenses[q]);
			}
			expenseArray.EndWrite();
			// Rate and length go out as 16-bit values, and m_interestPaid comes last, matching
			// Deserialize, which reads it only from format 193 on.
			for (int r = 0; r < loanCount; r++)
			{
				s.WriteInt32(instance.m_loans[r].m_amountTaken);
				s.WriteInt32(instance.m_loans[r].m_amountLeft);
				s.WriteInt16(instance.m_loans[r].m_interestRate);
				s.WriteInt16(instance.m_loans[r].m_length);
				s.WriteInt32(instance.m_loans[r].m_interestPaid);
			}
			s.WriteLong64(instance.m_startMoney);
			s.WriteLong64(instance.m_cashAmount);
			s.WriteLong64(instance.m_cashDelta);
			s.WriteLong64(instance.m_lastCashAmount);
			s.WriteLong64(instance.m_lastCashDelta);
			s.WriteInt16(instance.m_taxMultiplier);
			s.WriteInt16(instance.m_bailoutAccepted);
			s.WriteUInt32(instance.m_lastBailoutFrame);
			s.WriteObject(instance.m_economyNotUsedGuide);
			s.WriteObject(instance.m_loanNeededGuide);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "EconomyManager");
		}

		/// <summary>
		/// Restores the singleton from any supported format: it first sets how much each array the
		/// save holds, fills the slots the save lacks with defaults, reads what is present, then
		/// migrates old layouts into the current class numbering.
		/// </summary>
		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "EconomyManager");
			EconomyManager instance = Singleton<EconomyManager>.instance;
			int taxRateCount = instance.m_taxRates.Length;
			int budgetCount = instance.m_serviceBudgetDay.Length;
			int loanExpenseCount = instance.m_loanExpenses.Length;
			int policyExpenseCount = instance.m_policyExpenses.Length;
			int totalIncomeCount = instance.m_totalIncome.Length;
			int totalExpenseCount = instance.m_totalExpenses.Length;
			int loanCount = instance.m_loans.Length;
			// Full sizes of the private and public history blocks, 120 × 17 = 2040 and 30 × 17 =
			// 510; the public block always starts at 2040 however many private entries were read.
			int privateEntryCount = 2040;
			int publicEntryCount = 510;
			int privateReadCount = 2040;
			int publicReadCount = 510;
			// Later checks with lower thresholds overwrite the same counts, so the oldest matching
			// format wins; a save at format 200 ends with 85 tax rates, 17 budgets, 1445 private
			// entries (85 × 17) and 289 public entries (17 × 17).
			if (s.version < 111006u)
			{
				budgetCount = 24;
				publicReadCount = 408;
			}
			if (s.version < 110010u)
			{
				budgetCount = 22;
				publicReadCount = 374;
			}
			if (s.version < 109000u)
			{
				taxRateCount = 95;
				privateReadCount = 1615;
			}
			if (s.version < 310u)
			{
				budgetCount = 20;
				publicReadCount = 340;
			}
			if (s.version < 213u)
			{
				taxRateCount = 85;
				privateReadCount = 1445;
			}
			if (s.version < 211u)
			{
				budgetCount = 17;
				publicReadCount = 289;
			}
			// A count of zero skips that array entirely in the streams read below.
			if (s.version < 102u)
			{
				totalIncomeCount = 0;
				totalExpenseCount = 0;
			}
			if (s.version < 101u)
			{
				loanExpenseCount = 0;
			}
			if (s.version < 150u)
			{
				policyExpenseCount = 0;
			}
			if (s.version < 79u)
			{
				budgetCount = 15;
				publicReadCount = 255;
			}
			if (s.version < 53u)
			{
				taxRateCount = 80;
				budgetCount = 9;
			}
			// Slots the save does not cover get defaults before reading: budgets 100, missing
			// history 0 and tax rates 9, the same values UpdateData gives a new map.
			for (int i = budgetCount; i < instance.m_serviceBudgetDay.Length; i++)
			{
				instance.m_serviceBudgetDay[i] = 100;
				instance.m_serviceBudgetNight[i] = 100;
			}
			for (int j = privateReadCount; j < privateEntryCount; j++)
			{
				instance.m_income[j] = 0L;
				instance.m_expenses[j] = 0L;
			}
			// Missing public history is cleared at 2040 + k, where the public block lives even
			// when fewer private entries were read.
			for (int k = publicReadCount; k < publicEntryCount; k++)
			{
				instance.m_income[privateEntryCount + k] = 0L;
				instance.m_expenses[privateEntryCount + k] = 0L;
			}
			for (int l = taxRateCount; l < instance.m_taxRates.Length; l++)
			{
				instance.m_taxRates[l] = 9;
			}
			EncodedArray.Byte taxRateArray = EncodedArray.Byte.BeginRead(s);
			for (int m = 0; m < taxRateCount; m++)
			{
				instance.m_taxRates[m] = taxRateArray.Read();
			}
			taxRateArray.EndRead();
			EncodedArray.Byte budgetArray = EncodedArray.Byte.BeginRead(s);
			// From format 214 day and night budgets come in pairs; older saves hold one value,
			// which is copied to both.
			if (s.version >= 214)
			{
				for (int n = 0; n < budgetCount; n++)
				{
					instance.m_serviceBudgetDay[n] = budgetArray.Read();
					instance.m_serviceBudgetNight[n] = budgetArray.Read();
				}
			}
			else
			{
				for (int p = 0; p < budgetCount; p++)
				{
					instance.m_serviceBudgetDay[p] = budgetArray.Read();
					instance.m_serviceBudgetNight[p] = instance.m_serviceBudgetDay[p];
				}
			}
			budgetArray.EndRead();
			// Saves before format 54 carry no history or loan data, so income, expenses and loans
			// are zeroed instead of read.
			if (s.version >= 54)
			{
				EncodedArray.Long incomeArray = EncodedArray.Long.BeginRead(s);
				// Private entries fill from index 0 and public ones land after the full 2040-entry
				// private block, so a 1615-entry private read leaves indices 1615–2039 at the
				// zeros set above.
				for (int q = 0; q < privateReadCount; q++)
				{
					instance.m_income[q] = incomeArray.Read();
				}
				for (int r = 0; r < publicReadCount; r++)
				{
					instance.m_income[privateEntryCount + r] = incomeArray.Read();
				}
				for (int t = 0; t < totalIncomeCount; t++)
				{
					instance.m_totalIncome[t] = incomeArray.Read();
				}
				incomeArray.EndRead();
			}
			else
			{
				for (int u = 0; u < privateEntryCount + publicEntryCount; u++)
				{
					instance.m_income[u] = 0L;
				}
			}
			if (s.version >= 54)
			{
				EncodedArray.Long expenseArray = EncodedArray.Long.BeginRead(s);
				for (int v = 0; v < privateReadCount; v++)
				{
					instance.m_expenses[v] = expenseArray.Read();
				}
				for (int w = 0; w < publicReadCount; w++)
				{
					instance.m_expenses[privateEntryCount + w] = expenseArray.Read();
				}
				for (int x = 0; x < loanExpenseCount; x++)
				{
					instance.m_loanExpenses[x] = expenseArray.Read();
				}
				for (int y = 0; y < policyExpenseCount; y++)
				{
					instance.m_policyExpenses[y] = expenseArray.Read();
				}
				for (int z = 0; z < totalExpenseCount; z++)
				{
					instance.m_totalExpenses[z] = expenseArray.Read();
				}
				expenseArray.EndRead();
			}
			else
			{
				for (int e = 0; e < privateEntryCount + publicEntryCount; e++)
				{
					instance.m_expenses[e] = 0L;
				}
			}
			if (s.version >= 54)
			{
				for (int loanIndex = 0; loanIndex < loanCount; loanIndex++)
				{
					instance.m_loans[loanIndex].m_amountTaken = s.ReadInt32();
					instance.m_loans[loanIndex].m_amountLeft = s.ReadInt32();
					instance.m_loans[loanIndex].m_interestRate = s.ReadInt16();
					instance.m_loans[loanIndex].m_length = s.ReadInt16();
					// From format 193 the interest paid is stored; before that it is estimated as
					// principal repaid times the rate, so 40000 repaid at rate 150 gives (6000000
					// + 5000) / 10000 = 600.
					if (s.version >= 193)
					{
						instance.m_loans[loanIndex].m_interestPaid = s.ReadInt32();
					}
					else
					{
						instance.m_loans[loanIndex].m_interestPaid = (int)(((long)(instance.m_loans[loanIndex].m_amountTaken - instance.m_loans[loanIndex].m_amountLeft) * (long)instance.m_loans[loanIndex].m_interestRate + 5000) / 10000);
					}
				}
			}
			else
			{
				for (int loanIndex = 0; loanIndex < loanCount; loanIndex++)
				{
					instance.m_loans[loanIndex] = default(Loan);
				}
			}
			// When a scenario is updated from a game or map, a stored start money is read and
			// dropped to keep the stream aligned while the current m_startMoney stays; in other
			// modes older saves without the field get 7000000.
			SimulationManager.UpdateMode updateMode = Singleton<SimulationManager>.instance.m_metaData.m_updateMode;
			if (updateMode != SimulationManager.UpdateMode.UpdateScenarioFromGame && updateMode != SimulationManager.UpdateMode.UpdateScenarioFromMap)
			{
				if (s.version >= 287)
				{
					instance.m_startMoney = s.ReadLong64();
				}
				else
				{
					instance.m_startMoney = 7000000L;
				}
			}
			else if (s.version >= 287)
			{
				s.ReadLong64();
			}
			instance.m_cashAmount = s.ReadLong64();
			instance.m_cashDelta = s.ReadLong64();
			instance.m_lastCashAmount = s.ReadLong64();
			instance.m_lastCashDelta = s.ReadLong64();
			// The multiplier is kept in ten-thousandths with 10000 as neutral; formats 106 to 195
			// stored it a hundred times smaller, so it is scaled by 100, and older saves start
			// neutral.
			if (s.version >= 196)
			{
				instance.m_taxMultiplier = s.ReadInt16();
			}
			else if (s.version >= 106)
			{
				instance.m_taxMultiplier = s.ReadInt16() * 100;
			}
			else
			{
				instance.m_taxMultiplier = 10000;
			}
			if (s.version >= 152)
			{
				instance.m_bailoutAccepted = s.ReadInt16();
			}
			else
			{
				instance.m_bailoutAccepted = 0;
			}
			if (s.version >= 159)
			{
				instance.m_lastBailoutFrame = s.ReadUInt32();
			}
			else
			{
				instance.m_lastBailoutFrame = 0u;
			}
			// Guides missing from old saves stay null here; UpdateData creates fresh ones when it
			// finds them null.
			if (s.version >= 94)
			{
				instance.m_economyNotUsedGuide = s.ReadObject<GenericGuide>();
			}
			else
			{
				instance.m_economyNotUsedGuide = null;
			}
			if (s.version >= 166)
			{
				instance.m_loanNeededGuide = s.ReadObject<GenericGuide>();
			}
			else
			{
				instance.m_loanNeededGuide = null;
			}
			// In saves before 109000 office data sits under the office group with no sub-service:
			// per level the rate and all 17 income entries move to OfficeGeneric, the rate is
			// copied to OfficeHightech, and commercial, low and high residential rates are copied
			// to their eco variants; each copy is skipped when either index is -1.
			if (s.version < 109000)
			{
				for (int level = 0; level < 5; level++)
				{
					int sourceIndex = PrivateClassIndex(ItemClass.Service.Office, ItemClass.SubService.None, (ItemClass.Level)level);
					int targetIndex = PrivateClassIndex(ItemClass.Service.Office, ItemClass.SubService.OfficeGeneric, (ItemClass.Level)level);
					if (sourceIndex != -1 && targetIndex != -1)
					{
						instance.m_taxRates[targetIndex] = instance.m_taxRates[sourceIndex];
						// Each history entry sits at classIndex × 17 + week, and the source is
						// zeroed so an office query that sums the group and its sub-services
						// counts it once.
						for (int week = 0; week < 17; week++)
						{
							instance.m_income[targetIndex * 17 + week] = instance.m_income[sourceIndex * 17 + week];
							instance.m_income[sourceIndex * 17 + week] = 0L;
						}
					}
					targetIndex = PrivateClassIndex(ItemClass.Service.Office, ItemClass.SubService.OfficeHightech, (ItemClass.Level)level);
					if (sourceIndex != -1 && targetIndex != -1)
					{
						instance.m_taxRates[targetIndex] = instance.m_taxRates[sourceIndex];
					}
					sourceIndex = PrivateClassIndex(ItemClass.Service.Commercial, ItemClass.SubService.None, (ItemClass.Level)level);
					targetIndex = PrivateClassIndex(ItemClass.Service.Commercial, ItemClass.SubService.CommercialEco, (ItemClass.Level)level);
					if (sourceIndex != -1 && targetIndex != -1)
					{
						instance.m_taxRates[targetIndex] = instance.m_taxRates[sourceIndex];
					}
					sourceIndex = PrivateClassIndex(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLow, (ItemClass.Level)level);
					targetIndex = PrivateClassIndex(ItemClass.Service.Residential, ItemClass.SubService.ResidentialLowEco, (ItemClass.Level)level);
					if (sourceIndex != -1 && targetIndex != -1)
					{
						instance.m_taxRates[targetIndex] = instance.m_taxRates[sourceIndex];
					}
					sourceIndex = PrivateClassIndex(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHigh, (ItemClass.Level)level);
					targetIndex = PrivateClassIndex(ItemClass.Service.Residential, ItemClass.SubService.ResidentialHighEco, (ItemClass.Level)level);
					if (sourceIndex != -1 && targetIndex != -1)
					{
						instance.m_taxRates[targetIndex] = instance.m_taxRates[sourceIndex];
					}
				}
			}
			// Saves before 110006 give parks the Beautification day and night budgets.
			if (s.version < 110006)
			{
				int beautificationIndex = PublicClassIndex(ItemClass.Service.Beautification, ItemClass.SubService.None);
				int parksIndex = PublicClassIndex(ItemClass.Service.Beautification, ItemClass.SubService.BeautificationParks);
				if (beautificationIndex != -1 && parksIndex != -1)
				{
					instance.m_serviceBudgetDay[parksIndex] = instance.m_serviceBudgetDay[beautificationIndex];
					instance.m_serviceBudgetNight[parksIndex] = instance.m_serviceBudgetNight[beautificationIndex];
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "EconomyManager");
		}

		/// <summary>
		/// Only brackets the loading profiler; no state is adjusted after loading here.
		/// </summary>
		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "EconomyManager");
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "EconomyManager");
		}
	}

	/// <summary>
	/// Tax-rate slots, five per group, matching the range PrivateClassIndex produces.
	/// </summary>
	public const int PrivateClassCount = 120;

	/// <summary>
	/// Public classes, one budget slot each, numbered 120–149 in the shared class index.
	/// </summary>
	public const int PublicClassCount = 30;

	/// <summary>
	/// Classes in the income and expense history; each owns 17 consecutive entries, so those arrays
	/// hold 2550.
	/// </summary>
	public const int TotalClassCount = 150;

	/// <summary>
	/// Loan slots; Awake sizes m_loans to the same 3.
	/// </summary>
	public const int MAX_LOANS = 3;

	/// <summary>
	/// Tax percent per private class, indexed by PrivateClassIndex; new maps start at 9.
	/// </summary>
	private int[] m_taxRates;

	/// <summary>
	/// Daytime budget per public class, default 100; night values sit at the same index in the
	/// parallel array.
	/// </summary>
	private int[] m_serviceBudgetDay;

	private int[] m_serviceBudgetNight;

	/// <summary>
	/// Global tax scale in ten-thousandths, 10000 meaning 1.0, applied in AddPrivateIncome and
	/// re-tuned at every slot rollover.
	/// </summary>
	private int m_taxMultiplier;

	/// <summary>
	/// Per-class expenses at ClassIndex × 17: entries 0–15 are closed history slots and entry 16
	/// collects the slot in progress.
	/// </summary>
	private long[] m_expenses;

	/// <summary>
	/// Loan payments with 16 history slots and the current one at index 16; the policy and total
	/// arrays use the same layout.
	/// </summary>
	private long[] m_loanExpenses;

	private long[] m_policyExpenses;

	/// <summary>
	/// Totals over every class except citizen and tourism, plus loan and policy costs, filled only
	/// when a slot rolls over.
	/// </summary>
	private long[] m_totalExpenses;

	/// <summary>
	/// Per-class income, same layout as m_expenses.
	/// </summary>
	private long[] m_income;

	private long[] m_totalIncome;

	private Loan[] m_loans;

	/// <summary>
	/// Cash given when UpdateData starts a new map, game or scenario.
	/// </summary>
	private long m_startMoney;

	/// <summary>
	/// Real balance; every fetch and every cash-moving add changes it at once.
	/// </summary>
	private long m_cashAmount;

	/// <summary>
	/// Net change since the last rollover; reset to zero at each one.
	/// </summary>
	private long m_cashDelta;

	/// <summary>
	/// Balance shown to callers after passing through the wrapper; resynced from m_cashAmount at
	/// each rollover, and between rollovers moved only by construction, loan, land, landscaping,
	/// fee, reward, bailout and refund transactions.
	/// </summary>
	private long m_lastCashAmount;

	/// <summary>
	/// Income minus expenses over the 16 closed slots, set at rollover.
	/// </summary>
	private long m_lastCashDelta;

	/// <summary>
	/// Frame of the last bailout offer, used for the repeat delay.
	/// </summary>
	private uint m_lastBailoutFrame;

	/// <summary>
	/// Bailouts accepted so far; any nonzero count disables achievements in UpdateData.
	/// </summary>
	private int m_bailoutAccepted;

	/// <summary>
	/// Set while the bailout panel is open so the step makes no second offer; cleared by accept or
	/// reject.
	/// </summary>
	private bool m_bailoutShowing;

	/// <summary>
	/// Hooks that may change or decide amounts; created by CreateRelay and released by
	/// ReleaseRelay.
	/// </summary>
	[NonSerialized]
	public EconomyWrapper m_EconomyWrapper;

	[NonSerialized]
	public GenericGuide m_economyNotUsedGuide;

	[NonSerialized]
	public GenericGuide m_loanNeededGuide;

	/// <summary>
	/// Empty string when properties are not loaded or the index is past the bank list.
	/// </summary>
	public string GetBankName(int index)
	{
		if ((UnityEngine.Object)m_properties != (UnityEngine.Object)null && index < m_properties.m_banks.Length)
		{
			return m_properties.m_banks[index].m_bankName;
		}
		return string.Empty;
	}

	/// <summary>
	/// Returns false with an empty array rather than null, so callers can loop over the result
	/// unchecked.
	/// </summary>
	public bool GetLoanInfo(int index, out LoanInfo[] infos)
	{
		if ((UnityEngine.Object)m_properties != (UnityEngine.Object)null && index < m_properties.m_banks.Length)
		{
			infos = m_properties.m_banks[index].m_loanOffers;
			return true;
		}
		infos = new LoanInfo[0];
		return false;
	}

	public long LastCashAmount => m_lastCashAmount;

	public long LastCashDelta => m_lastCashDelta;

	/// <summary>
	/// Allocates every array at its full size: 120 tax slots, 30 budgets, 150 × 17 = 2550 history
	/// entries, 17 entries for each summary array and three loans. Deserialize and UpdateData write
	/// into these arrays without resizing them. The wrapper's life is tied to loading: created when
	/// metadata is ready, released on level unload.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		Singleton<LoadingManager>.instance.m_metaDataReady += CreateRelay;
		Singleton<LoadingManager>.instance.m_levelUnloaded += ReleaseRelay;
		m_taxRates = new int[120];
		m_serviceBudgetDay = new int[30];
		m_serviceBudgetNight = new int[30];
		m_expenses = new long[2550];
		m_loanExpenses = new long[17];
		m_policyExpenses = new long[17];
		m_totalExpenses = new long[17];
		m_income = new long[2550];
		m_totalIncome = new long[17];
		m_loans = new Loan[3];
	}

	/// <summary>
	/// ReleaseRelay does nothing once the wrapper is gone, so running it after an unload only finds
	/// null.
	/// </summary>
	private void OnDestroy()
	{
		ReleaseRelay();
	}

	/// <summary>
	/// Creates the wrapper once; a repeated metadata event keeps the existing one.
	/// </summary>
	private void CreateRelay()
	{
		if (m_EconomyWrapper == null)
		{
			m_EconomyWrapper = new EconomyWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (m_EconomyWrapper != null)
		{
			m_EconomyWrapper.Release();
			m_EconomyWrapper = null;
		}
	}

	public override void InitializeProperties(EconomyProperties properties)
	{
		base.InitializeProperties(properties);
	}

	/// <summary>
	/// Called through ThreadHelper.dispatcher from the step; the panel's answer is queued as a
	/// simulation action, and the panel is shown the bailout amount divided by 100.
	/// </summary>
	private void ShowBailoutWindow()
	{
		BailoutPanel panel = UIView.library.ShowModal<BailoutPanel>("BailoutPanel", delegate(UIComponent comp, int ret)
		{
			if (ret == 1)
			{
				Singleton<SimulationManager>.instance.AddAction(AcceptBailout());
			}
			else
			{
				Singleton<SimulationManager>.instance.AddAction(RejectBailout());
			}
		});
		panel.SetAmount(m_properties.m_bailoutAmount / 100);
	}

	/// <summary>
	/// Real balance, unlike LastCashAmount, which passes through the wrapper and is only resynced
	/// at rollover.
	/// </summary>
	public long InternalCashAmount => m_cashAmount;

	/// <summary>
	/// Fails for an index past the array or an empty slot (m_length 0), handing back a default
	/// loan.
	/// </summary>
	public bool GetLoan(int index, out Loan loan)
	{
		if (index < m_loans.Length && m_loans[index].m_length != 0)
		{
			loan = m_loans[index];
			return true;
		}
		loan = default(Loan);
		return false;
	}

	public int CountLoans()
	{
		int count = 0;
		for (int i = 0; i < m_loans.Length; i++)
		{
			if (m_loans[i].m_length != 0)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Iterator that does its work when first advanced and yields one result, the form
	/// SimulationManager.AddAction takes as ShowBailoutWindow shows. The slot must be empty, the
	/// wrapper may change or zero the amount, and zero means no loan. m_loanNeededGuide must
	/// already exist, as UpdateData ensures.
	/// </summary>
	public IEnumerator<bool> TakeNewLoan(int index, int amount, int interest, int length)
	{
		bool ret = false;
		if (index < m_loans.Length && m_loans[index].m_length == 0)
		{
			// LoanAmount adds cash and raises the shown balance; the returned value is what gets
			// recorded as principal.
			amount = AddResource(Resource.LoanAmount, amount, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.Level1);
			if (amount != 0)
			{
				m_loans[index].m_amountTaken = amount;
				m_loans[index].m_amountLeft = amount;
				m_loans[index].m_interestRate = interest;
				m_loans[index].m_interestPaid = 0;
				m_loans[index].m_length = length;
				m_loanNeededGuide.Deactivate();
				ret = true;
			}
		}
		yield return ret;
	}

	/// <summary>
	/// Repays the whole remainder in one go. LoanAmount is all-or-nothing against cash in
	/// PeekResource, so with too little cash nothing is paid and the loan stays; the result is true
	/// only when the slot ends empty, which also holds for a slot that was already empty.
	/// </summary>
	public IEnumerator<bool> PayLoanNow(int index)
	{
		bool ret = false;
		if (index < m_loans.Length)
		{
			Loan loan = m_loans[index];
			int amount = m_loans[index].m_amountLeft;
			amount = FetchResource(Resource.LoanAmount, amount, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.Level1);
			if (amount > 0)
			{
				loan.m_amountLeft -= amount;
			}
			if (loan.m_amountLeft > 0)
			{
				m_loans[index] = loan;
			}
			else
			{
				m_loans[index] = default(Loan);
				ret = true;
			}
		}
		yield return ret;
	}

	/// <summary>
	/// Grants a bailout while fewer than m_maxBailoutCount have been taken; achievements are
	/// switched off the first time, with the milestone refresh sent through
	/// ThreadHelper.dispatcher, and the amount goes through AddResource so the shown balance rises
	/// at once.
	/// </summary>
	public IEnumerator<bool> AcceptBailout()
	{
		bool ret = false;
		if (m_bailoutAccepted < m_properties.m_maxBailoutCount)
		{
			m_bailoutAccepted++;
			if (Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements != SimulationMetaData.MetaBool.True)
			{
				Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements = SimulationMetaData.MetaBool.True;
				ThreadHelper.dispatcher.Dispatch(delegate
				{
					Singleton<UnlockManager>.instance.MilestonesUpdated();
				});
			}
			AddResource(Resource.BailoutAmount, m_properties.m_bailoutAmount, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.Level1);
			ret = true;
		}
		// Cleared whatever the outcome so a later slot can offer again.
		m_bailoutShowing = false;
		yield return ret;
	}

	/// <summary>
	/// Leaves money untouched; yields true only when a bailout was still available to refuse.
	/// </summary>
	public IEnumerator<bool> RejectBailout()
	{
		bool ret = false;
		if (m_bailoutAccepted < m_properties.m_maxBailoutCount)
		{
			ret = true;
		}
		m_bailoutShowing = false;
		yield return ret;
	}

	/// <summary>
	/// A service pair without a public index gives 0.
	/// </summary>
	public int GetBudget(ItemClass.Service service, ItemClass.SubService subService, bool night)
	{
		int index = PublicClassIndex(service, subService);
		if (index == -1)
		{
			return 0;
		}
		if (night)
		{
			return m_serviceBudgetNight[index];
		}
		return m_serviceBudgetDay[index];
	}

	/// <summary>
	/// Picks day or night from the simulation's current time of day.
	/// </summary>
	public int GetBudget(ItemClass itemClass)
	{
		return GetBudget(itemClass.m_service, itemClass.m_subService, Singleton<SimulationManager>.instance.m_isNightTime);
	}

	public int GetBudget(ItemClass itemClass, bool night)
	{
		return GetBudget(itemClass.m_service, itemClass.m_subService, night);
	}

	/// <summary>
	/// A service with SubService.None also pushes the value to its sub-services for public
	/// transport, beautification and player industry; those recursive calls carry a sub-service, so
	/// the cascade stops after one level, and other services set only their own slot.
	/// </summary>
	public void SetBudget(ItemClass.Service service, ItemClass.SubService subService, int budget, bool night)
	{
		int index = PublicClassIndex(service, subService);
		if (index != -1)
		{
			if (night)
			{
				m_serviceBudgetNight[index] = budget;
			}
			else
			{
				m_serviceBudgetDay[index] = budget;
			}
			if (subService == ItemClass.SubService.None)
			{
				switch (service)
				{
				case ItemClass.Service.PublicTransport:
					SetBudget(service, ItemClass.SubService.PublicTransportBus, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportMetro, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportTrain, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportShip, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportPlane, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportTaxi, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportTram, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportMonorail, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportCableCar, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportTours, budget, night);
					SetBudget(service, ItemClass.SubService.PublicTransportPost, budget, night);
					break;
				case ItemClass.Service.Beautification:
					SetBudget(service, ItemClass.SubService.BeautificationParks, budget, night);
					break;
				case ItemClass.Service.PlayerIndustry:
					SetBudget(service, ItemClass.SubService.PlayerIndustryForestry, budget, night);
					SetBudget(service, ItemClass.SubService.PlayerIndustryFarming, budget, night);
					SetBudget(service, ItemClass.SubService.PlayerIndustryOre, budget, night);
					SetBudget(service, ItemClass.SubService.PlayerIndustryOil, budget, night);
					break;
				}
			}
		}
	}

	public void SetBudget(ItemClass itemClass, int budget)
	{
		SetBudget(itemClass.m_service, itemClass.m_subService, budget, Singleton<SimulationManager>.instance.m_isNightTime);
	}

	public int GetTaxRate(ItemClass itemClass)
	{
		return GetTaxRate(itemClass.m_service, itemClass.m_subService, itemClass.m_level);
	}

	public int GetTaxRate(ItemClass itemClass, DistrictPolicies.Taxation taxationPolicies)
	{
		return GetTaxRate(itemClass.m_service, itemClass.m_subService, itemClass.m_level, taxationPolicies);
	}

	public int GetTaxRate(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		return GetTaxRate(service, subService, level, DistrictPolicies.Taxation.None);
	}

	/// <summary>
	/// Starts from the stored rate, applies each district policy flag as plus or minus two points,
	/// then clamps to 0–100; a stored 9 on ResidentialLowEco with TaxRaiseResLow gives 11, raise
	/// and lower together cancel, DontTaxLeisure sets leisure to 0, and unknown classes give 0.
	/// </summary>
	public int GetTaxRate(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, DistrictPolicies.Taxation taxationPolicies)
	{
		int index = PrivateClassIndex(service, subService, level);
		if (index == -1)
		{
			return 0;
		}
		int taxRate = m_taxRates[index];
		if (taxationPolicies != 0)
		{
			if (service == ItemClass.Service.Residential)
			{
				// Eco low-density residential shares the low-density flags; every other
				// residential sub-service uses the high-density ones.
				if (subService == ItemClass.SubService.ResidentialLow || subService == ItemClass.SubService.ResidentialLowEco)
				{
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxRaiseResLow) != 0)
					{
						taxRate += 2;
					}
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxLowerResLow) != 0)
					{
						taxRate -= 2;
					}
				}
				else
				{
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxRaiseResHigh) != 0)
					{
						taxRate += 2;
					}
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxLowerResHigh) != 0)
					{
						taxRate -= 2;
					}
				}
			}
			else if (service == ItemClass.Service.Commercial)
			{
				switch (subService)
				{
				case ItemClass.SubService.CommercialLow:
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxRaiseComLow) != 0)
					{
						taxRate += 2;
					}
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxLowerComLow) != 0)
					{
						taxRate -= 2;
					}
					break;
				case ItemClass.SubService.CommercialHigh:
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxRaiseComHigh) != 0)
					{
						taxRate += 2;
					}
					if ((taxationPolicies & DistrictPolicies.Taxation.TaxLowerComHigh) != 0)
					{
						taxRate -= 2;
					}
					break;
				case ItemClass.SubService.CommercialLeisure:
					if ((taxationPolicies & DistrictPolicies.Taxation.DontTaxLeisure) != 0)
					{
						taxRate = 0;
					}
					break;
				}
			}
			else if (service == ItemClass.Service.Office)
			{
				if ((taxationPolicies & DistrictPolicies.Taxation.TaxRaiseOffice) != 0)
				{
					taxRate += 2;
				}
				if ((taxationPolicies & DistrictPolicies.Taxation.TaxLowerOffice) != 0)
				{
					taxRate -= 2;
				}
			}
		}
		return Mathf.Clamp(taxRate, 0, 100);
	}

	/// <summary>
	/// Writes one slot and cascades: Level None fills each level, SubService None fills each
	/// sub-service. Residential/None/None at 12 writes the group slot, then each level, each of
	/// which fans out to the four residential sub-services, and finally the four sub-service
	/// level-None slots directly.
	/// </summary>
	public void SetTaxRate(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, int rate)
	{
		int index = PrivateClassIndex(service, subService, level);
		if (index == -1)
		{
			return;
		}
		m_taxRates[index] = rate;
		if (level == ItemClass.Level.None)
		{
			SetTaxRate(service, subService, ItemClass.Level.Level1, rate);
			SetTaxRate(service, subService, ItemClass.Level.Level2, rate);
			SetTaxRate(service, subService, ItemClass.Level.Level3, rate);
			SetTaxRate(service, subService, ItemClass.Level.Level4, rate);
			SetTaxRate(service, subService, ItemClass.Level.Level5, rate);
			if (subService == ItemClass.SubService.None)
			{
				switch (service)
				{
				case ItemClass.Service.Residential:
					// Indexed without a -1 check, so each listed sub-service must have a private
					// index.
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.ResidentialLow, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.ResidentialHigh, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.ResidentialLowEco, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.ResidentialHighEco, level)] = rate;
					break;
				case ItemClass.Service.Commercial:
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.CommercialLow, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.CommercialHigh, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.CommercialLeisure, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.CommercialTourist, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.CommercialEco, level)] = rate;
					break;
				case ItemClass.Service.Industrial:
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.IndustrialGeneric, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.IndustrialForestry, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.IndustrialFarming, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.IndustrialOil, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.IndustrialOre, level)] = rate;
					break;
				case ItemClass.Service.Office:
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.OfficeGeneric, level)] = rate;
					m_taxRates[PrivateClassIndex(service, ItemClass.SubService.OfficeHightech, level)] = rate;
					break;
				}
			}
		}
		else if (subService == ItemClass.SubService.None)
		{
			switch (service)
			{
			case ItemClass.Service.Residential:
				SetTaxRate(service, ItemClass.SubService.ResidentialLow, level, rate);
				SetTaxRate(service, ItemClass.SubService.ResidentialHigh, level, rate);
				SetTaxRate(service, ItemClass.SubService.ResidentialLowEco, level, rate);
				SetTaxRate(service, ItemClass.SubService.ResidentialHighEco, level, rate);
				break;
			case ItemClass.Service.Commercial:
				SetTaxRate(service, ItemClass.SubService.CommercialLow, level, rate);
				SetTaxRate(service, ItemClass.SubService.CommercialHigh, level, rate);
				SetTaxRate(service, ItemClass.SubService.CommercialLeisure, level, rate);
				SetTaxRate(service, ItemClass.SubService.CommercialTourist, level, rate);
				SetTaxRate(service, ItemClass.SubService.CommercialEco, level, rate);
				break;
			case ItemClass.Service.Industrial:
				SetTaxRate(service, ItemClass.SubService.IndustrialGeneric, level, rate);
				SetTaxRate(service, ItemClass.SubService.IndustrialForestry, level, rate);
				SetTaxRate(service, ItemClass.SubService.IndustrialFarming, level, rate);
				SetTaxRate(service, ItemClass.SubService.IndustrialOil, level, rate);
				SetTaxRate(service, ItemClass.SubService.IndustrialOre, level, rate);
				break;
			case ItemClass.Service.Office:
				SetTaxRate(service, ItemClass.SubService.OfficeGeneric, level, rate);
				SetTaxRate(service, ItemClass.SubService.OfficeHightech, level, rate);
				break;
			}
		}
	}

	public void SetTaxRate(ItemClass itemClass, int rate)
	{
		SetTaxRate(itemClass.m_service, itemClass.m_subService, itemClass.m_level, rate);
	}

	/// <summary>
	/// Sums closed history only, slots 0–15, never the slot in progress.
	/// </summary>
	public void GetIncomeAndExpenses(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, out long income, out long expenses)
	{
		income = 0L;
		expenses = 0L;
		GetIncomeAndExpensesImpl(service, subService, level, ref income, ref expenses);
	}

	public void GetIncomeAndExpenses(ItemClass itemClass, out long income, out long expenses)
	{
		income = 0L;
		expenses = 0L;
		GetIncomeAndExpensesImpl(itemClass.m_service, itemClass.m_subService, itemClass.m_level, ref income, ref expenses);
	}

	/// <summary>
	/// Sums the 16 closed slots; index 16, the slot in progress, is left out, as in
	/// GetPolicyExpenses.
	/// </summary>
	public long GetLoanExpenses()
	{
		long total = 0L;
		for (int i = 0; i < 16; i++)
		{
			total += m_loanExpenses[i];
		}
		return total;
	}

	public long GetPolicyExpenses()
	{
		long total = 0L;
		for (int i = 0; i < 16; i++)
		{
			total += m_policyExpenses[i];
		}
		return total;
	}

	/// <summary>
	/// Recursive sum over closed slots: service None returns the grand totals, a private service
	/// with Level None adds each level, otherwise the class's own 16 slots are added and a
	/// SubService None query also adds every listed sub-service. Commercial/None/None thus totals
	/// five levels, each with the group slot plus five sub-services.
	/// </summary>
	private void GetIncomeAndExpensesImpl(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, ref long income, ref long expenses)
	{
		int privateServiceIndex = ItemClass.GetPrivateServiceIndex(service);
		if (service == ItemClass.Service.None)
		{
			for (int i = 0; i < 16; i++)
			{
				income += m_totalIncome[i];
				expenses += m_totalExpenses[i];
			}
			return;
		}
		if (privateServiceIndex != -1 && level == ItemClass.Level.None)
		{
			GetIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level1, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level2, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level3, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level4, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level5, ref income, ref expenses);
			return;
		}
		// Public services ignore the level here, since PublicClassIndex takes none.
		int classIndex = ClassIndex(service, subService, level);
		if (classIndex == -1)
		{
			return;
		}
		for (int j = 0; j < 16; j++)
		{
			income += m_income[classIndex * 17 + j];
			expenses += m_expenses[classIndex * 17 + j];
		}
		if (subService != ItemClass.SubService.None)
		{
			return;
		}
		switch (service)
		{
		case ItemClass.Service.Residential:
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialLow, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialHigh, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialLowEco, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialHighEco, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Commercial:
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialLow, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialHigh, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialLeisure, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialTourist, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialEco, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Industrial:
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialGeneric, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialForestry, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialFarming, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialOil, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialOre, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Office:
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.OfficeGeneric, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.OfficeHightech, level, ref income, ref expenses);
			break;
		case ItemClass.Service.PublicTransport:
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportBus, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportMetro, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTrain, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportShip, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportPlane, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTaxi, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTram, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportMonorail, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportCableCar, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTours, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportPost, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Beautification:
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.BeautificationParks, level, ref income, ref expenses);
			break;
		case ItemClass.Service.PlayerIndustry:
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryForestry, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryFarming, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryOil, level, ref income, ref expenses);
			GetIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryOre, level, ref income, ref expenses);
			break;
		}
	}

	/// <summary>
	/// Same walk as GetIncomeAndExpensesImpl but reads only entry 16, the slot being collected; the
	/// step calls it just before rollover to post that slot's figures to statistics.
	/// </summary>
	private void GetCurrentIncomeAndExpensesImpl(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, ref long income, ref long expenses)
	{
		int privateServiceIndex = ItemClass.GetPrivateServiceIndex(service);
		if (service == ItemClass.Service.None)
		{
			income += m_totalIncome[16];
			expenses += m_totalExpenses[16];
			return;
		}
		if (privateServiceIndex != -1 && level == ItemClass.Level.None)
		{
			GetCurrentIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level1, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level2, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level3, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level4, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, subService, ItemClass.Level.Level5, ref income, ref expenses);
			return;
		}
		int classIndex = ClassIndex(service, subService, level);
		if (classIndex == -1)
		{
			return;
		}
		income += m_income[classIndex * 17 + 16];
		expenses += m_expenses[classIndex * 17 + 16];
		if (subService != 0)
		{
			return;
		}
		switch (service)
		{
		case ItemClass.Service.Residential:
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialLow, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialHigh, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialLowEco, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.ResidentialHighEco, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Commercial:
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialLow, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialHigh, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialLeisure, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialTourist, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.CommercialEco, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Industrial:
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialGeneric, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialForestry, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialFarming, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialOil, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.IndustrialOre, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Office:
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.OfficeGeneric, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.OfficeHightech, level, ref income, ref expenses);
			break;
		case ItemClass.Service.PublicTransport:
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportBus, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportMetro, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTrain, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportShip, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportPlane, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTaxi, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTram, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportMonorail, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportCableCar, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportTours, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PublicTransportPost, level, ref income, ref expenses);
			break;
		case ItemClass.Service.Beautification:
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.BeautificationParks, level, ref income, ref expenses);
			break;
		case ItemClass.Service.PlayerIndustry:
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryForestry, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryFarming, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryOil, level, ref income, ref expenses);
			GetCurrentIncomeAndExpensesImpl(service, ItemClass.SubService.PlayerIndustryOre, level, ref income, ref expenses);
			break;
		}
	}

	/// <summary>
	/// Tells how much of a request would be granted without moving money, unless the wrapper
	/// decides outright. Construction, loan repayment, land and landscaping are all-or-nothing
	/// against real cash: 5000 asked with 4000 cash gives 0. Running costs are always granted, even
	/// into debt, and income kinds give 0.
	/// </summary>
	public int PeekResource(Resource resource, int amount)
	{
		if (m_EconomyWrapper.OnPeekResource(resource, ref amount))
		{
			return amount;
		}
		switch (resource)
		{
		case Resource.Construction:
		case Resource.LoanAmount:
		case Resource.LandPrice:
		case Resource.Landscaping:
			return (m_cashAmount >= amount) ? amount : 0;
		case Resource.Maintenance:
		case Resource.LoanPayment:
		case Resource.PolicyCost:
		case Resource.FeePayment:
		case Resource.ResourcePrice:
			return amount;
		default:
			return 0;
		}
	}

	public int FetchResource(Resource resource, int amount, ItemClass itemClass)
	{
		return FetchResource(resource, amount, itemClass.m_service, itemClass.m_subService, itemClass.m_level);
	}

	/// <summary>
	/// Removes granted money and books it: construction, loan repayment, land, landscaping and fees
	/// also lower the shown balance at once, maintenance and resource costs go to the class's
	/// current-slot expenses, and loan and policy costs to their own current slots. It returns the
	/// peeked amount even if the wrapper changed what was booked.
	/// </summary>
	public int FetchResource(Resource resource, int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		int result = PeekResource(resource, amount);
		// Only what the peek grants is taken: a purchase refused for want of cash costs nothing.
		amount = result;
		m_EconomyWrapper.OnFetchResource(resource, ref amount, service, subService, level);
		switch (resource)
		{
		case Resource.Construction:
		case Resource.LoanAmount:
		case Resource.LandPrice:
		case Resource.Landscaping:
		case Resource.FeePayment:
			m_cashAmount -= amount;
			m_cashDelta -= amount;
			m_lastCashAmount = m_EconomyWrapper.OnUpdateMoneyAmount(m_lastCashAmount - amount);
			break;
		case Resource.Maintenance:
		case Resource.ResourcePrice:
		{
			// A class without an index still costs cash; only its history entry is skipped.
			int classIndex = ClassIndex(service, subService, level);
			if (classIndex != -1)
			{
				m_expenses[classIndex * 17 + 16] += amount;
			}
			m_cashAmount -= amount;
			m_cashDelta -= amount;
			break;
		}
		case Resource.LoanPayment:
			m_loanExpenses[16] += amount;
			m_cashAmount -= amount;
			m_cashDelta -= amount;
			break;
		case Resource.PolicyCost:
			m_policyExpenses[16] += amount;
			m_cashAmount -= amount;
			m_cashDelta -= amount;
			break;
		}
		return result;
	}

	public int AddResource(Resource resource, int amount, ItemClass itemClass)
	{
		return AddResource(resource, amount, itemClass.m_service, itemClass.m_subService, itemClass.m_level);
	}

	public int AddResource(Resource resource, int amount, ItemClass itemClass, DistrictPolicies.Taxation taxationPolicies)
	{
		return AddResource(resource, amount, itemClass.m_service, itemClass.m_subService, itemClass.m_level, taxationPolicies);
	}

	public int AddResource(Resource resource, int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		return AddResource(resource, amount, service, subService, level, DistrictPolicies.Taxation.None);
	}

	/// <summary>
	/// Routes income by kind: private income is taxed first; citizen and tourism income are
	/// recorded in history but add no cash; public income and resource sales add to cash and
	/// history; loans, rewards, bailouts and refunds add to cash and the shown balance. Every other
	/// kind only passes through the wrapper and moves no money.
	/// </summary>
	public int AddResource(Resource resource, int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, DistrictPolicies.Taxation taxationPolicies)
	{
		switch (resource)
		{
		default:
		{
			m_EconomyWrapper.OnAddResource(resource, ref amount, service, subService, level);
			return amount;
		}
		case Resource.PrivateIncome:
		{
			int taxRate = GetTaxRate(service, subService, level, taxationPolicies);
			return AddPrivateIncome(amount, service, subService, level, taxRate);
		}
		case Resource.CitizenIncome:
		{
			m_EconomyWrapper.OnAddResource(resource, ref amount, service, subService, level);
			// Recorded under the Citizen class for the given level; rollover leaves these classes
			// out of the totals, since this money never reached cash.
			int classIndex = ClassIndex(ItemClass.Service.Citizen, ItemClass.SubService.None, level);
			if (classIndex != -1)
			{
				m_income[classIndex * 17 + 16] += amount;
			}
			return amount;
		}
		case Resource.TourismIncome:
		{
			m_EconomyWrapper.OnAddResource(resource, ref amount, service, subService, level);
			int classIndex = ClassIndex(ItemClass.Service.Tourism, ItemClass.SubService.None, level);
			if (classIndex != -1)
			{
				m_income[classIndex * 17 + 16] += amount;
			}
			return amount;
		}
		case Resource.PublicIncome:
		case Resource.ResourcePrice:
		{
			m_EconomyWrapper.OnAddResource(resource, ref amount, service, subService, level);
			int classIndex = ClassIndex(service, subService, level);
			if (classIndex != -1)
			{
				m_income[classIndex * 17 + 16] += amount;
			}
			m_cashAmount += amount;
			m_cashDelta += amount;
			return amount;
		}
		case Resource.LoanAmount:
		case Resource.RewardAmount:
		case Resource.BailoutAmount:
		case Resource.RefundAmount:
			m_EconomyWrapper.OnAddResource(resource, ref amount, service, subService, level);
			m_cashAmount += amount;
			m_cashDelta += amount;
			m_lastCashAmount = m_EconomyWrapper.OnUpdateMoneyAmount(m_lastCashAmount + amount);
			return amount;
		}
	}

	/// <summary>
	/// Turns a taxable base into tax: base × rate percent × multiplier in ten-thousandths, divided
	/// by 1000000 and rounded up. Base 1001 at 9 percent with the neutral 10000 gives (90090000 +
	/// 999999) / 1000000 = 91. The wrapper sees the base before tax.
	/// </summary>
	public int AddPrivateIncome(int amount, ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, int taxRate)
	{
		m_EconomyWrapper.OnAddResource(Resource.PrivateIncome, ref amount, service, subService, level);
		amount = (int)(((long)amount * (long)taxRate * m_taxMultiplier + 999999) / 1000000);
		int classIndex = ClassIndex(service, subService, level);
		if (classIndex != -1)
		{
			m_income[classIndex * 17 + 16] += amount;
		}
		m_cashAmount += amount;
		m_cashDelta += amount;
		return amount;
	}

	/// <summary>
	/// The economy work runs on every substep except 0 and 1000 and only on the last frame of a
	/// slot; the guide checks at the end run on substeps up to 1.
	/// </summary>
	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep != 0 && subStep != 1000)
		{
			uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
			// Frames 0–255 form slot 0, 256–511 slot 1 and so on; the 16 slots cycle every 4096
			// frames, so each history entry is overwritten once per cycle.
			uint slot = (currentFrameIndex >> 8) & 0xFu;
			uint frameInSlot = currentFrameIndex & 0xFFu;
			// Frame 255 of a slot closes it: loans are charged, the current entries move into
			// history and the derived values are refreshed.
			if (frameInSlot == 255)
			{
				long totalDebt = 0L;
				for (int i = 0; i < m_loans.Length; i++)
				{
					Loan loan = m_loans[i];
					int paymentsLeft = 0;
					if (loan.m_length == 0)
					{
						continue;
					}
					if (loan.m_amountTaken != 0)
					{
						// Instalments left, rounded: principal left over principal taken, times
						// length × 16. Taken 100000, left 50000, length 10 gives (50000 × 160 +
						// 50000) / 100000 = 80.
						paymentsLeft = (int)(((long)loan.m_amountLeft * (long)(loan.m_length * 16) + (loan.m_amountTaken >> 1)) / loan.m_amountTaken);
					}
					// At least one instalment remains so the divisions below are defined.
					if (paymentsLeft == 0)
					{
						paymentsLeft = 1;
					}
					int totalInterest = (int)(((long)loan.m_amountTaken * (long)loan.m_interestRate + 5000) / 10000);
					int interestLeft = totalInterest - loan.m_interestPaid;
					if (interestLeft < 0)
					{
						interestLeft = 0;
					}
					// Spreads principal and unpaid interest over the instalments left; the extra
					// term (paymentsLeft × (slot + 1) >> 4) − 1 grows across a cycle and shifts
					// the rounding. With 50000 left, 750 interest, 80 instalments and slot 0 the
					// term is 4, so payment is 50754 / 80 = 634 and interest 754 / 80 = 9.
					int payment = (loan.m_amountLeft + interestLeft + Mathf.Max(0, (paymentsLeft * ((int)slot + 1) >> 4) - 1)) / paymentsLeft;
					int interestPayment = (interestLeft + Mathf.Max(0, (paymentsLeft * ((int)slot + 1) >> 4) - 1)) / paymentsLeft;
					// Charged as LoanPayment, which PeekResource grants in full unless the wrapper
					// says otherwise, so instalments can drive cash negative.
					payment = FetchResource(Resource.LoanPayment, payment, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.Level1);
					// Interest is taken first out of what was paid; only the rest lowers the
					// principal, here 634 − 9 = 625.
					if (payment < interestPayment)
					{
						interestPayment = payment;
					}
					int principalPayment = payment - interestPayment;
					if (principalPayment > 0)
					{
						loan.m_amountLeft -= principalPayment;
					}
					if (interestPayment > 0)
					{
						loan.m_interestPaid += interestPayment;
					}
					// A repaid loan resets to default and frees its slot; open loans add to the
					// debt statistic.
					if (loan.m_amountLeft > 0)
					{
						totalDebt += loan.m_amountLeft;
						m_loans[i] = loan;
					}
					else
					{
						m_loans[i] = default(Loan);
					}
				}
				int citizenFirst = ClassIndex(ItemClass.Service.Citizen, ItemClass.SubService.None, ItemClass.Level.Level1);
				int citizenLast = ClassIndex(ItemClass.Service.Citizen, ItemClass.SubService.None, ItemClass.Level.Level5);
				int tourismFirst = ClassIndex(ItemClass.Service.Tourism, ItemClass.SubService.None, ItemClass.Level.Level1);
				int tourismLast = ClassIndex(ItemClass.Service.Tourism, ItemClass.SubService.None, ItemClass.Level.Level5);
				StatisticsManager instance = Singleton<StatisticsManager>.instance;
				StatisticBase incomeStats = instance.Acquire<StatisticArray>(StatisticType.ServiceIncome);
				StatisticBase expenseStats = instance.Acquire<StatisticArray>(StatisticType.ServiceExpenses);
				// Posts each service's just-finished slot to statistics before the entries are
				// moved; services are numbered from 1, hence j + 1.
				int serviceCount = 21;
				for (int j = 0; j < serviceCount; j++)
				{
					long income = 0L;
					long expenses = 0L;
					GetCurrentIncomeAndExpensesImpl((ItemClass.Service)(j + 1), ItemClass.SubService.None, ItemClass.Level.None, ref income, ref expenses);
					incomeStats.Acquire<StatisticInt64>(j, serviceCount).Add(income);
					expenseStats.Acquire<StatisticInt64>(j, serviceCount).Add(expenses);
				}
				// Moves each class's current entry into this slot and zeroes it; citizen and
				// tourism classes, found as the index range from Level1 to Level5, stay out of the
				// totals because their income never reached cash.
				for (int k = 0; k < 150; k++)
				{
					if (k < citizenFirst || k > citizenLast)
					{
						if (k < tourismFirst || k > tourismLast)
						{
							m_totalIncome[16] += m_income[k * 17 + 16];
							m_totalExpenses[16] += m_expenses[k * 17 + 16];
						}
					}
					m_income[k * 17 + slot] = m_income[k * 17 + 16];
					m_income[k * 17 + 16] = 0L;
					m_expenses[k * 17 + slot] = m_expenses[k * 17 + 16];
					m_expenses[k * 17 + 16] = 0L;
				}
				// Loan and policy costs join total expenses and roll over the same way.
				m_totalExpenses[16] += m_loanExpenses[16];
				m_loanExpenses[slot] = m_loanExpenses[16];
				m_loanExpenses[16] = 0L;
				m_totalExpenses[16] += m_policyExpenses[16];
				m_policyExpenses[slot] = m_policyExpenses[16];
				m_policyExpenses[16] = 0L;
				m_totalIncome[slot] = m_totalIncome[16];
				m_totalIncome[16] = 0L;
				m_totalExpenses[slot] = m_totalExpenses[16];
				m_totalExpenses[16] = 0L;
				long totalIncome = 0L;
				long totalExpenses = 0L;
				for (int l = 0; l < 16; l++)
				{
					totalIncome += m_totalIncome[l];
					totalExpenses += m_totalExpenses[l];
				}
				// The shown balance is resynced to real cash here, and the trend is income minus
				// expenses over all 16 closed slots.
				m_lastCashAmount = m_EconomyWrapper.OnUpdateMoneyAmount(m_cashAmount);
				m_lastCashDelta = totalIncome - totalExpenses;
				m_cashDelta = 0L;
				// The ratio measures the trend's distance from 200000 against total expenses,
				// times 20000; a surplus pulls the target from 10000 toward 5000, a shortfall
				// toward 20000. Trend 1200000 with expenses 1000000 gives ratio 20000 and target
				// 5000 + 50000000 / 30000 = 6666.
				long multiplier;
				if (totalExpenses != 0)
				{
					long targetDelta = 200000L;
					long ratio = (m_lastCashDelta - targetDelta) * 20000 / totalExpenses;
					if (ratio > 0)
					{
						multiplier = 5000 + 50000000 / (ratio + 10000);
					}
					else if (ratio < 0)
					{
						multiplier = 20000 + 200000000 / (ratio - 20000);
					}
					else
					{
						multiplier = 10000L;
					}
					long cash = m_cashAmount;
					long population = (int)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_populationData.m_finalCount;
					if (cash < 0)
					{
						cash = 0L;
					}
					if (population < 0)
					{
						population = 0L;
					}
					// Large cash and population lower the target further: 1000000000 cash halves
					// it, as does a population of 1000000, and the result is kept within
					// 100–30000.
					multiplier = multiplier * 1000000000 / (1000000000 + cash);
					multiplier = multiplier * 1000000 / (1000000 + population);
					if (multiplier < 100)
					{
						multiplier = 100L;
					}
					else if (multiplier > 30000)
					{
						multiplier = 30000L;
					}
				}
				else
				{
					// With no expenses the target is neutral.
					multiplier = 10000L;
				}
				// Moves only 1 percent of the way toward the target per slot: from 10000 toward
				// 6666 gives (990000 + 6666) / 100 = 9966.
				multiplier = ((long)m_taxMultiplier * 99L + multiplier) / 100;
				m_taxMultiplier = (int)multiplier;
				StatisticBase moneyStats = instance.Acquire<StatisticInt64>(StatisticType.PlayerMoney);
				moneyStats.Set(m_lastCashAmount);
				StatisticBase debtStats = instance.Acquire<StatisticInt64>(StatisticType.PlayerDebt);
				debtStats.Set(totalDebt);
				// A bailout is offered in game mode when the shown balance is at or below the
				// limit, the trend is negative, offers remain, none is showing and
				// m_bailoutRepeatWeeks × 4096 frames, one full slot cycle each, have passed since
				// the last offer.
				if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) != 0 && m_lastCashAmount <= m_properties.m_bailoutLimit && totalIncome < totalExpenses && m_bailoutAccepted < m_properties.m_maxBailoutCount && !m_bailoutShowing && (long)m_lastBailoutFrame + (m_properties.m_bailoutRepeatWeeks << 12) < currentFrameIndex)
				{
					m_lastBailoutFrame = currentFrameIndex;
					m_bailoutShowing = true;
					// The flag set above blocks a second offer until accept or reject clears it.
					ThreadHelper.dispatcher.Dispatch(delegate
					{
						ShowBailoutWindow();
					});
				}
			}
		}
		// Each guide case fires once per 256 ticks.
		GuideController properties = Singleton<GuideManager>.instance.m_properties;
		if (subStep <= 1 && properties != null)
		{
			switch ((int)Singleton<SimulationManager>.instance.m_currentTickIndex & 0xFF)
			{
			case 130:
				if (Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.Economy))
				{
					m_economyNotUsedGuide.Activate(properties.m_economyNotUsed);
				}
				break;
			case 236:
				if (Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.Loans))
				{
					// A loan is suggested when the shown balance is -100000 or lower and another
					// slot is open: always with no loans, with one only if SecondLoan is unlocked,
					// with two only if ThirdLoan is, never with three.
					bool loanNeeded = m_lastCashAmount <= -100000;
					if (loanNeeded)
					{
						int loanCount = CountLoans();
						if (loanCount >= 3)
						{
							loanNeeded = false;
						}
						else if (loanCount == 2)
						{
							loanNeeded = Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.ThirdLoan);
						}
						else if (loanCount == 1)
						{
							loanNeeded = Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.SecondLoan);
						}
					}
					if (loanNeeded)
					{
						m_loanNeededGuide.Activate(properties.m_loanNeededGuide);
					}
					else
					{
						m_loanNeededGuide.Deactivate();
					}
				}
				break;
			}
		}
	}

	/// <summary>
	/// Adds the container whose Serialize and Deserialize save and load this manager.
	/// </summary>
	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	/// <summary>
	/// New maps, new games or scenarios from a map, and new assets start from scratch with start
	/// money, 9 percent taxes, full budgets, empty history, no loans and a neutral multiplier. A
	/// new game from a scenario keeps loaded rates and history and only resets cash to the start
	/// money, recording it as the money statistic.
	/// </summary>
	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("EconomyManager.UpdateData");
		base.UpdateData(mode);
		if (mode == SimulationManager.UpdateMode.NewMap || mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || mode == SimulationManager.UpdateMode.NewAsset)
		{
			m_cashAmount = m_startMoney;
			m_cashDelta = 0L;
			m_lastCashAmount = m_EconomyWrapper.OnUpdateMoneyAmount(m_cashAmount);
			m_lastCashDelta = m_cashDelta;
			for (int i = 0; i < m_taxRates.Length; i++)
			{
				m_taxRates[i] = 9;
			}
			for (int j = 0; j < m_serviceBudgetDay.Length; j++)
			{
				m_serviceBudgetDay[j] = 100;
				m_serviceBudgetNight[j] = 100;
			}
			for (int k = 0; k < m_expenses.Length; k++)
			{
				m_expenses[k] = 0L;
			}
			for (int l = 0; l < m_loanExpenses.Length; l++)
			{
				m_loanExpenses[l] = 0L;
			}
			for (int m = 0; m < m_policyExpenses.Length; m++)
			{
				m_policyExpenses[m] = 0L;
			}
			for (int n = 0; n < m_totalExpenses.Length; n++)
			{
				m_totalExpenses[n] = 0L;
			}
			for (int p = 0; p < m_income.Length; p++)
			{
				m_income[p] = 0L;
			}
			for (int q = 0; q < m_totalIncome.Length; q++)
			{
				m_totalIncome[q] = 0L;
			}
			for (int r = 0; r < m_loans.Length; r++)
			{
				m_loans[r] = default(Loan);
			}
			m_taxMultiplier = 10000;
		}
		else if (mode == SimulationManager.UpdateMode.NewGameFromScenario)
		{
			m_cashAmount = m_startMoney;
			m_lastCashAmount = m_EconomyWrapper.OnUpdateMoneyAmount(m_cashAmount);
			StatisticsManager instance = Singleton<StatisticsManager>.instance;
			StatisticBase moneyStats = instance.Acquire<StatisticInt64>(StatisticType.PlayerMoney);
			moneyStats.Set(m_lastCashAmount);
		}
		// Guides are recreated for fresh games and scenarios from maps and whenever loading left
		// them null, so later Activate and Deactivate calls find an object.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_economyNotUsedGuide == null)
		{
			m_economyNotUsedGuide = new GenericGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || m_loanNeededGuide == null)
		{
			m_loanNeededGuide = new GenericGuide();
		}
		// A save with an accepted bailout keeps achievements disabled.
		if (m_bailoutAccepted != 0)
		{
			Singleton<SimulationManager>.instance.m_metaData.m_disableAchievements = SimulationMetaData.MetaBool.True;
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	private static int PrivateClassIndex(ItemClass itemClass)
	{
		return PrivateClassIndex(itemClass.m_service, itemClass.m_subService, itemClass.m_level);
	}

	/// <summary>
	/// Five slots per group: a sub-service group is 8 + its sub-service index, otherwise the
	/// service index is used, and the level's numeric value is added unless it is None. A
	/// sub-service at index 2 with a level valued 3 gives (8 + 2) × 5 + 3 = 53; a service that is
	/// not private gives -1.
	/// </summary>
	private static int PrivateClassIndex(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		int serviceIndex = ItemClass.GetPrivateServiceIndex(service);
		int subServiceIndex = ItemClass.GetPrivateSubServiceIndex(subService);
		if (serviceIndex == -1)
		{
			return -1;
		}
		int index;
		if (subServiceIndex != -1)
		{
			index = 8 + subServiceIndex;
		}
		else
		{
			index = serviceIndex;
		}
		index *= 5;
		if (level != ItemClass.Level.None)
		{
			index += (int)level;
		}
		return index;
	}

	private static int PublicClassIndex(ItemClass itemClass)
	{
		return PublicClassIndex(itemClass.m_service, itemClass.m_subService);
	}

	/// <summary>
	/// Sub-services are placed after 13 service slots, so a sub-service at index 4 maps to 17;
	/// otherwise the service index is used, and a service that is not public gives -1.
	/// </summary>
	private static int PublicClassIndex(ItemClass.Service service, ItemClass.SubService subService)
	{
		int serviceIndex = ItemClass.GetPublicServiceIndex(service);
		int subServiceIndex = ItemClass.GetPublicSubServiceIndex(subService);
		if (serviceIndex == -1)
		{
			return -1;
		}
		int index;
		if (subServiceIndex != -1)
		{
			index = 13 + subServiceIndex;
		}
		else
		{
			index = serviceIndex;
		}
		return index;
	}

	private static int ClassIndex(ItemClass itemClass)
	{
		return ClassIndex(itemClass.m_service, itemClass.m_subService, itemClass.m_level);
	}

	/// <summary>
	/// Private services go through PrivateClassIndex and keep their 0–119 index.
	/// </summary>
	private static int ClassIndex(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level)
	{
		int privateServiceIndex = ItemClass.GetPrivateServiceIndex(service);
		if (privateServiceIndex != -1)
		{
			return PrivateClassIndex(service, subService, level);
		}
		// Public classes follow the 120 private ones in the shared 150-class history. A -1 from
		// the public lookup stays -1 here.
		int publicIndex = PublicClassIndex(service, subService);
		if (publicIndex == -1)
		{
			return -1;
		}
		return publicIndex + 120;
	}

	/// <summary>
	/// Read by UpdateData for new maps, games and scenarios; changing it later leaves the current
	/// balance alone.
	/// </summary>
	public long StartMoney
	{
		get
		{
			return m_startMoney;
		}
		set
		{
			m_startMoney = value;
		}
	}

	/// <summary>
	/// The explicit interface members forward to the base class's implementations.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}
}
