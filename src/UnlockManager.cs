/*
 * Each Unlocked overload turns its enum value into an index into one of the properties' milestone
 * arrays through Pick. A missing array, an out-of-range index, a null milestone, missing
 * properties or a mode outside the game all count as unlocked. Milestones are checked either on
 * request, through a locked queue that SimulationStepImpl drains, or by frame count.
 * CheckMilestone compares passed counts before and after the check to pay rewards and raise
 * events, and listener updates reach the main thread through QueueMilestonesUpdated. On load,
 * Data.Deserialize keeps name and data pairs, UpdateData applies them by name and resets, and
 * LateUpdateData then fills gaps in the progression.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Threading;
using UnityEngine;

// Decides what the player may use: every feature, service, zone, policy and info view has a
// milestone in the properties, and a thing is unlocked once its milestone has passed. Outside the
// game (editors) everything is unlocked. Keeps the name-to-milestone table, checks milestones that
// asked for it, pays their rewards and tells listeners when the set of unlocks changes.
public class UnlockManager : SimulationManagerBase<UnlockManager, UnlockProperties>, ISimulationManager
{
	/// <summary>
	/// The values index m_FeatureMilestones. None (-1) makes Pick return null, so it is always
	/// unlocked; Count is one past the last feature.
	/// </summary>
	public enum Feature
	{
		None = -1,
		Zoning,
		Bulldozer,
		Economy,
		Budget,
		Taxes,
		Loans,
		SecondLoan,
		ThirdLoan,
		Policies,
		Districts,
		Landscaping,
		Wonders,
		ResidentialSpecializations,
		CommercialSpecialization,
		CommercialSpecializationGC,
		IndustrySpecializations,
		OfficeSpecializations,
		DeathCare,
		WaterPumping,
		Ferry,
		Blimp,
		Concerts,
		Football,
		SightseeingBus,
		WalkingTour,
		ParkAreas,
		IndustryAreas,
		IndustryAreasOil,
		IndustryAreasOre,
		Count
	}

	public delegate void MilestoneUnlockedHandler(MilestoneInfo info);

	[NonSerialized]
	public Dictionary<string, MilestoneInfo> m_allMilestones;
	[NonSerialized]
	public TriggerMilestone[] m_scenarioTriggers;
	[NonSerialized]
	public GenericGuide m_milestonesNotUsedGuide;
	[NonSerialized]
	public MilestonesWrapper m_MilestonesWrapper;

	/// <summary>
	/// Raised by MilestonesUpdated, which QueueMilestonesUpdated runs on the main thread.
	/// </summary>
	public event Action m_milestonesUpdated;

	/// <summary>
	/// Raised from MilestoneUnlocked on whichever thread checked the milestone.
	/// </summary>
	public event MilestoneUnlockedHandler EventMilestoneUnlocked;

	/// <summary>
	/// Filled from any thread under its own lock; each milestone's m_checkNeeded keeps it in the
	/// queue at most once between checks.
	/// </summary>
	private FastList<MilestoneInfo> m_checkQueue;
	private UnlockingPanel m_unlockingPanel;
	/// <summary>
	/// Saved milestone data, held from Deserialize until UpdateData applies it by name.
	/// </summary>
	private List<KeyValuePair<string, MilestoneInfo.Data>> m_loadedData;

	protected override void Awake()
	{
		base.Awake();
		m_allMilestones = new Dictionary<string, MilestoneInfo>();
		m_scenarioTriggers = new TriggerMilestone[0];
		m_checkQueue = new FastList<MilestoneInfo>();
		// The relay follows the level: it is made when metadata is ready and released on unload.
		Singleton<LoadingManager>.instance.m_metaDataReady += CreateRelay;
		Singleton<LoadingManager>.instance.m_levelUnloaded += ReleaseRelay;
	}

	private void OnDestroy()
	{
		ReleaseRelay();
	}

	/// <summary>
	/// Does nothing when a relay already exists, so it can run from both the event and UpdateData.
	/// </summary>
	private void CreateRelay()
	{
		if (m_MilestonesWrapper == null)
		{
			m_MilestonesWrapper = new MilestonesWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (m_MilestonesWrapper != null)
		{
			m_MilestonesWrapper.Release();
			m_MilestonesWrapper = null;
		}
	}

	public void RegisterUnlockingPanel(UnlockingPanel panel)
	{
		m_unlockingPanel = panel;
	}

	private static bool InGame()
	{
		// Without tool properties the mode counts as not in game, which leaves everything
		// unlocked.
		ToolController tools = Singleton<ToolManager>.instance.m_properties;
		return tools != null && (tools.m_mode & ItemClass.Availability.Game) != 0;
	}

	private static MilestoneInfo Pick(MilestoneInfo[] milestones, int index)
	{
		// Returns null for a missing array or for an index outside it, including -1.
		if (milestones == null || index < 0 || index >= milestones.Length)
		{
			return null;
		}
		return milestones[index];
	}

	public bool Unlocked(MilestoneInfo milestone)
	{
		// A null milestone has nothing to wait for.
		return milestone == null || !InGame() || milestone.IsPassed();
	}

	public bool Unlocked(Feature feature)
	{
		return m_properties == null || Unlocked(Pick(m_properties.m_FeatureMilestones, (int)feature));
	}

	public bool Unlocked(ItemClass.Service service)
	{
		return m_properties == null || Unlocked(Pick(m_properties.m_ServiceMilestones, (int)service));
	}

	public bool Unlocked(ItemClass.SubService subService)
	{
		return m_properties == null || Unlocked(Pick(m_properties.m_SubServiceMilestones, (int)subService));
	}

	public bool Unlocked(ItemClass.Zone zone)
	{
		return m_properties == null || Unlocked(Pick(m_properties.m_ZoneMilestones, (int)zone));
	}

	public bool Unlocked(InfoManager.InfoMode mode)
	{
		return m_properties == null || Unlocked(Pick(m_properties.m_InfoModeMilestones, (int)mode));
	}

	public bool Unlocked(DistrictPolicies.Types type)
	{
		return m_properties == null || Unlocked(Pick(m_properties.m_PolicyTypeMilestones, (int)type));
	}

	public bool Unlocked(DistrictPolicies.Policies policy)
	{
		// Both the policy type's milestone and the policy's own milestone must be unlocked.
		return m_properties == null || (Unlocked((DistrictPolicies.Types)((int)policy >> 5)) && Unlocked(GetMilestone(policy)));
	}

	// The policy's own milestone: the group is in the bits above 5, the index in the low 5 bits.
	public MilestoneInfo GetMilestone(DistrictPolicies.Policies policy)
	{
		if (m_properties == null || policy == DistrictPolicies.Policies.None)
		{
			return null;
		}
		// For example, a policy value of 37 gives type 37 >> 5 = 1 and index 37 & 31 = 5.
		int index = (int)policy & 31;
		switch ((DistrictPolicies.Types)((int)policy >> 5))
		{
		case DistrictPolicies.Types.Specialization:
			return Pick(m_properties.m_SpecializationMilestones, index);
		case DistrictPolicies.Types.Services:
			return Pick(m_properties.m_ServicePolicyMilestones, index);
		case DistrictPolicies.Types.Taxation:
			return Pick(m_properties.m_TaxationPolicyMilestones, index);
		case DistrictPolicies.Types.CityPlanning:
			return Pick(m_properties.m_CityPlanningPolicyMilestones, index);
		case DistrictPolicies.Types.Special:
			return Pick(m_properties.m_SpecialPolicyMilestones, index);
		case DistrictPolicies.Types.Event:
			return Pick(m_properties.m_EventPolicyMilestones, index);
		case DistrictPolicies.Types.Park:
			return Pick(m_properties.m_ParkPolicyMilestones, index);
		// Unknown types have no milestone of their own, so only the type's milestone decides.
		default:
			return null;
		}
	}

	// The first progression milestone not yet passed, or null when all have passed.
	public MilestoneInfo GetCurrentMilestone()
	{
		if (m_properties == null || m_properties.m_progressionMilestones == null)
		{
			return null;
		}
		MilestoneInfo[] milestones = m_properties.m_progressionMilestones;
		for (int i = 0; i < milestones.Length; i++)
		{
			// Null entries are skipped rather than treated as the current milestone.
			if (milestones[i] != null && !milestones[i].IsPassed())
			{
				return milestones[i];
			}
		}
		return null;
	}

	// Checks the milestone now and returns how many times it has passed; a milestone that passes
	// for the first time pays its reward and is announced.
	public int CheckMilestone(MilestoneInfo info, bool forceUnlock = false, bool forceRelock = false)
	{
		if (info == null)
		{
			return 0;
		}
		// The passed counts before and after decide what changed: 0 to non-zero is an unlock,
		// non-zero to 0 is a relock, and a null result counts as 0.
		int before = info.GetData().m_passedCount;
		MilestoneInfo.Data data = info.CheckPassed(forceUnlock, forceRelock);
		// Cleared after the check so MilestonCheckNeeded can queue the milestone again.
		info.m_checkNeeded = false;
		int after = (data != null) ? data.m_passedCount : 0;
		// For example, before 0 and after 1 pays the reward and raises the events; before 2 and
		// after 3 changes nothing.
		if (before == 0 && after != 0)
		{
			MilestoneUnlocked(info);
		}
		else if (before != 0 && after == 0)
		{
			QueueMilestonesUpdated();
		}
		return after;
	}

	private void MilestoneUnlocked(MilestoneInfo info)
	{
		if (info.m_rewardCash != 0 && InGame())
		{
			// Paid only in game, with m_rewardCash multiplied by 100 first.
			Singleton<EconomyManager>.instance.AddResource(EconomyManager.Resource.RewardAmount, info.m_rewardCash * 100, ItemClass.Service.None, ItemClass.SubService.None, ItemClass.Level.None);
		}
		// Read once into a local, so a handler removed on another thread between the test and the
		// call can't leave it null.
		MilestoneUnlockedHandler handler = EventMilestoneUnlocked;
		if (handler != null)
		{
			handler(info);
		}
		// The registered unlocking panel celebrates the milestones that ask for it, on the main thread.
		UnlockingPanel panel = m_unlockingPanel;
		// The panel is captured before dispatch, so a later RegisterUnlockingPanel doesn't change
		// which panel opens.
		if (info.m_openUnlockPanel && panel != null && InGame())
		{
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				panel.ShowModal();
			});
		}
		// Listeners are told of the change whether or not a handler or panel ran.
		QueueMilestonesUpdated();
	}

	private void QueueMilestonesUpdated()
	{
		// On the main dispatcher's thread the update runs at once; from any other thread it is
		// queued there.
		if (Dispatcher.currentSafe == ThreadHelper.dispatcher)
		{
			MilestonesUpdated();
		}
		else
		{
			ThreadHelper.dispatcher.Dispatch(MilestonesUpdated);
		}
	}

	public void MilestonesUpdated()
	{
		if (m_MilestonesWrapper != null)
		{
			m_MilestonesWrapper.OnRefreshMilestones();
		}
		Action handler = m_milestonesUpdated;
		if (handler != null)
		{
			handler();
		}
	}

	// Asks for the milestone to be checked on the next simulation step.
	public void MilestonCheckNeeded(MilestoneInfo info)
	{
		if (info == null)
		{
			return;
		}
		// Locked because checks are requested from several threads; a milestone already waiting
		// isn't added again.
		lock (m_checkQueue)
		{
			if (!info.m_checkNeeded)
			{
				info.m_checkNeeded = true;
				m_checkQueue.Add(info);
			}
		}
	}

	public void AddScenarioTrigger()
	{
		TriggerMilestone trigger = ScriptableObject.CreateInstance<TriggerMilestone>();
		// Each trigger has its own index (from 1): its default name, and how triggers waiting for it are saved.
		trigger.m_triggerIndex = 1;
		for (int i = 0; i < m_scenarioTriggers.Length; i++)
		{
			// For example, triggers with indices 1 and 3 give the new one index 4, named Trigger
			// 4; a freed index below the highest isn't reused.
			trigger.m_triggerIndex = Math.Max(trigger.m_triggerIndex, m_scenarioTriggers[i].m_triggerIndex + 1);
		}
		trigger.m_name = "Trigger " + trigger.m_triggerIndex;
		// The array is replaced, not grown in place.
		TriggerMilestone[] triggers = new TriggerMilestone[m_scenarioTriggers.Length + 1];
		Array.Copy(m_scenarioTriggers, triggers, m_scenarioTriggers.Length);
		triggers[m_scenarioTriggers.Length] = trigger;
		m_scenarioTriggers = triggers;
	}

	public void RemoveScenarioTrigger(int index)
	{
		// Out-of-range indices are ignored.
		if (index < 0 || index >= m_scenarioTriggers.Length)
		{
			return;
		}
		TriggerMilestone[] triggers = new TriggerMilestone[m_scenarioTriggers.Length - 1];
		// Entries before the index stay where they are; those after it move down by one.
		Array.Copy(m_scenarioTriggers, 0, triggers, 0, index);
		Array.Copy(m_scenarioTriggers, index + 1, triggers, index, m_scenarioTriggers.Length - index - 1);
		m_scenarioTriggers = triggers;
	}

	// Every milestone the game knows: the properties' tables, the buildings' unlock milestones and
	// the scenario triggers.
	private void CollectMilestones(List<MilestoneInfo> result)
	{
		if (m_properties != null)
		{
			AddAll(result, m_properties.m_progressionMilestones);
			AddAll(result, m_properties.m_FeatureMilestones);
			AddAll(result, m_properties.m_ServiceMilestones);
			AddAll(result, m_properties.m_SubServiceMilestones);
			AddAll(result, m_properties.m_ZoneMilestones);
			AddAll(result, m_properties.m_InfoModeMilestones);
			AddAll(result, m_properties.m_PolicyTypeMilestones);
			AddAll(result, m_properties.m_SpecializationMilestones);
			AddAll(result, m_properties.m_ServicePolicyMilestones);
			AddAll(result, m_properties.m_TaxationPolicyMilestones);
			AddAll(result, m_properties.m_CityPlanningPolicyMilestones);
			AddAll(result, m_properties.m_SpecialPolicyMilestones);
			AddAll(result, m_properties.m_EventPolicyMilestones);
			AddAll(result, m_properties.m_ParkPolicyMilestones);
			AddAll(result, m_properties.m_AreaMilestones);
		}
		int count = PrefabCollection<BuildingInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			BuildingInfo info = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
			// A building milestone may repeat or already be listed, so Contains keeps each one
			// only once.
			if (info != null && info.m_UnlockMilestone != null && !result.Contains(info.m_UnlockMilestone))
			{
				result.Add(info.m_UnlockMilestone);
			}
		}
		// Triggers come last, after the properties' tables and the buildings.
		AddAll(result, m_scenarioTriggers);
	}

	private static void AddAll(List<MilestoneInfo> result, MilestoneInfo[] milestones)
	{
		// A null array adds nothing; null entries and milestones already in the list are skipped,
		// using a linear Contains.
		if (milestones == null)
		{
			return;
		}
		for (int i = 0; i < milestones.Length; i++)
		{
			if (milestones[i] != null && !result.Contains(milestones[i]))
			{
				result.Add(milestones[i]);
			}
		}
	}

	public void ResetWrittenStatus()
	{
		List<MilestoneInfo> milestones = new List<MilestoneInfo>();
		CollectMilestones(milestones);
		for (int i = 0; i < milestones.Count; i++)
		{
			milestones[i].ResetWrittenStatus();
		}
	}

	// Clears the milestones (or only those no save has written) and registers each one by name.
	public void ResetMilestones(bool onlyUnwritten)
	{
		List<MilestoneInfo> milestones = new List<MilestoneInfo>();
		CollectMilestones(milestones);
		// Retries the timed lock until it is held, then clears the table under it, because
		// Data.Serialize reads the table under the same lock.
		while (!Monitor.TryEnter(m_allMilestones, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			m_allMilestones.Clear();
		}
		finally
		{
			Monitor.Exit(m_allMilestones);
		}
		for (int i = 0; i < milestones.Count; i++)
		{
			// Each milestone's own Reset decides what onlyUnwritten keeps.
			milestones[i].Reset(onlyUnwritten);
		}
		QueueMilestonesUpdated();
	}

	// Progression milestones pass in order: every one before the highest passed is passed too.
	public void FixMilestones()
	{
		if (m_properties == null || m_properties.m_progressionMilestones == null)
		{
			return;
		}
		MilestoneInfo[] milestones = m_properties.m_progressionMilestones;
		// For example, with entries 0 and 3 passed, highest is 3 and entries 1 and 2 are forced
		// through CheckMilestone, which pays their rewards.
		int highest = -1;
		for (int i = 0; i < milestones.Length; i++)
		{
			if (milestones[i] != null && milestones[i].IsPassed())
			{
				highest = i;
			}
		}
		for (int j = 0; j < highest; j++)
		{
			if (milestones[j] != null && !milestones[j].IsPassed())
			{
				CheckMilestone(milestones[j], true, false);
			}
		}
	}

	public void UnlockAllProgressionMilestones()
	{
		if (m_properties != null && m_properties.m_progressionMilestones != null)
		{
			for (int i = 0; i < m_properties.m_progressionMilestones.Length; i++)
			{
				// Null entries are harmless here, because CheckMilestone returns 0 for them.
				CheckMilestone(m_properties.m_progressionMilestones[i], true, false);
			}
		}
	}

	// Landmarks are the monument-service buildings of level 1; wonders are the higher levels.
	public void UnlockAllMonumentMilestones()
	{
		UnlockBuildingMilestones(ItemClass.Service.Monument, false);
	}

	public void UnlockAllWonderMilestones()
	{
		if (m_properties != null)
		{
			// The Wonders feature milestone is forced too, together with the buildings.
			CheckMilestone(Pick(m_properties.m_FeatureMilestones, (int)Feature.Wonders), true, false);
		}
		UnlockBuildingMilestones(ItemClass.Service.Monument, true);
	}

	public void UnlockAllAreaBuildingMilestones()
	{
		if (m_properties != null && m_properties.m_AreaMilestones != null)
		{
			for (int i = 0; i < m_properties.m_AreaMilestones.Length; i++)
			{
				CheckMilestone(m_properties.m_AreaMilestones[i], true, false);
			}
		}
	}

	/// <summary>
	/// Picks buildings of the service whose level is Level1 when wonders is false, or any other
	/// level when it is true, and forces their unlock milestones.
	/// </summary>
	private void UnlockBuildingMilestones(ItemClass.Service service, bool wonders)
	{
		int count = PrefabCollection<BuildingInfo>.LoadedCount();
		for (int i = 0; i < count; i++)
		{
			BuildingInfo info = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
			if (info != null && info.m_class != null && info.m_class.m_service == service && (info.m_class.m_level != ItemClass.Level.Level1) == wonders)
			{
				CheckMilestone(info.m_UnlockMilestone, true, false);
			}
		}
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// Nothing is checked outside the game.
		if (subStep == 0 || subStep == 1000 || !InGame())
		{
			return;
		}
		MilestoneInfo[] pending = null;
		// The queue is swapped out under the lock and checked outside it, so milestones queued
		// during the checks wait for the next step.
		lock (m_checkQueue)
		{
			if (m_checkQueue.m_size != 0)
			{
				pending = m_checkQueue.ToArray();
				m_checkQueue.Clear();
			}
		}
		if (pending != null)
		{
			for (int i = 0; i < pending.Length; i++)
			{
				CheckMilestone(pending[i], false, false);
			}
		}
		// Every 256 frames the current progression milestone and the triggers are tested.
		if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 0xFF) == 0)
		{
			CheckMilestone(GetCurrentMilestone(), false, false);
			for (int j = 0; j < m_scenarioTriggers.Length; j++)
			{
				CheckMilestone(m_scenarioTriggers[j], false, false);
			}
		}
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("UnlockManager.UpdateData");
		base.UpdateData(mode);
		// Makes the relay if the metadata event hasn't made it yet.
		CreateRelay();
		if (m_loadedData != null)
		{
			// Saved data is matched to milestones by m_name, or by the object name when m_name is
			// null. On a name clash the later milestone wins, and saved names that aren't found
			// are dropped.
			List<MilestoneInfo> milestones = new List<MilestoneInfo>();
			CollectMilestones(milestones);
			Dictionary<string, MilestoneInfo> byName = new Dictionary<string, MilestoneInfo>();
			for (int i = 0; i < milestones.Count; i++)
			{
				byName[milestones[i].m_name ?? milestones[i].name] = milestones[i];
			}
			for (int j = 0; j < m_loadedData.Count; j++)
			{
				MilestoneInfo milestone;
				if (byName.TryGetValue(m_loadedData[j].Key, out milestone))
				{
					milestone.SetData(m_loadedData[j].Value);
				}
			}
			// Cleared so the loaded data is applied only once.
			m_loadedData = null;
		}
		bool newGame = mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario;
		// A new game from a map or scenario resets with onlyUnwritten false; any other mode passes
		// true.
		ResetMilestones(!newGame);
		if (newGame || m_milestonesNotUsedGuide == null)
		{
			m_milestonesNotUsedGuide = new GenericGuide();
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	public override void LateUpdateData(SimulationManager.UpdateMode mode)
	{
		base.LateUpdateData(mode);
		// Runs after UpdateData has applied the saved data and reset the milestones.
		FixMilestones();
		QueueMilestonesUpdated();
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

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

	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "UnlockManager");
			UnlockManager instance = Singleton<UnlockManager>.instance;
			List<KeyValuePair<string, MilestoneInfo>> milestones = new List<KeyValuePair<string, MilestoneInfo>>();
			// A snapshot is taken under the lock and written out without holding it.
			while (!Monitor.TryEnter(instance.m_allMilestones, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				milestones.AddRange(instance.m_allMilestones);
			}
			finally
			{
				Monitor.Exit(instance.m_allMilestones);
			}
			s.WriteUInt32((uint)milestones.Count);
			for (int i = 0; i < milestones.Count; i++)
			{
				// Writes the name, then the data, for each entry; Deserialize collects these pairs
				// into m_loadedData.
				s.WriteUniqueString(milestones[i].Key);
				s.WriteObject(milestones[i].Value.GetData());
			}
			// Trigger count as 16 bits, then each trigger's name and its own data; the guide
			// follows, matching Deserialize's order.
			s.WriteUInt16((uint)instance.m_scenarioTriggers.Length);
			for (int j = 0; j < instance.m_scenarioTriggers.Length; j++)
			{
				s.WriteUniqueString(instance.m_scenarioTriggers[j].m_name);
				instance.m_scenarioTriggers[j].Serialize(s);
			}
			s.WriteObject(instance.m_milestonesNotUsedGuide);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "UnlockManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "UnlockManager");
			UnlockManager instance = Singleton<UnlockManager>.instance;
			uint count = s.ReadUInt32();
			// Not applied here; UpdateData matches it to milestones by name.
			instance.m_loadedData = new List<KeyValuePair<string, MilestoneInfo.Data>>((int)count);
			for (uint i = 0; i < count; i++)
			{
				string name = s.ReadUniqueString();
				MilestoneInfo.Data data = s.ReadObject<MilestoneInfo.Data>();
				instance.m_loadedData.Add(new KeyValuePair<string, MilestoneInfo.Data>(name, data));
			}
			uint triggerCount = s.ReadUInt16();
			TriggerMilestone[] triggers = new TriggerMilestone[triggerCount];
			// Made on the main thread, as TriggerMilestone.Deserialize makes its conditions.
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				for (int j = 0; j < triggerCount; j++)
				{
					triggers[j] = ScriptableObject.CreateInstance<TriggerMilestone>();
				}
			}).Wait();
			// Triggers are keyed by their saved index; a later trigger with the same index
			// replaces an earlier one.
			Dictionary<int, TriggerMilestone> byIndex = new Dictionary<int, TriggerMilestone>();
			for (int j = 0; j < triggerCount; j++)
			{
				triggers[j].m_name = s.ReadUniqueString();
				triggers[j].Deserialize(s);
				byIndex[triggers[j].m_triggerIndex] = triggers[j];
			}
			// A trigger waiting for another was saved with the other's index.
			for (int j = 0; j < triggerCount; j++)
			{
				// Runs only after all triggers are read, so a trigger can refer to one that comes
				// later in the list.
				triggers[j].AssignTriggers(byIndex);
			}
			instance.m_scenarioTriggers = triggers;
			instance.m_milestonesNotUsedGuide = s.ReadObject<GenericGuide>();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "UnlockManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "UnlockManager");
			// Only waits for the essential scenes; the loaded data is applied in UpdateData.
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "UnlockManager");
		}
	}
}
