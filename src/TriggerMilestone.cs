/*
 * Defines a scenario trigger: a milestone that passes when its conditions are met, then fires its
 * effects and can count repeats with a cooldown. Conditions are either plain milestones owned by
 * the trigger or other triggers shared by reference. The editing methods respect that split when
 * destroying replaced conditions, and they refuse additions that would make a trigger contain
 * itself. CheckPassed evaluates conditions in one of three orders and keeps per-condition state in
 * a TriggerData built by GetData. Sub-triggers are serialized only as their index, so after
 * Deserialize the caller must run AssignTriggers with a map of all triggers to restore those
 * links.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;

public class TriggerMilestone : MilestoneInfo {
    /// <summary>
    /// Number used in the generated name. It is also the key other triggers write to refer to this
    /// one when serialized.
    /// </summary>
    public int m_triggerIndex = 0;

    /// <summary>
    /// Null means the localized generated name is used.
    /// </summary>
    public string m_triggerName = null;

    /// <summary>
    /// How many passes may schedule a repeat; with 0, none do.
    /// </summary>
    public int m_maxRepeatCount = 0;

    /// <summary>
    /// Cooldown in blocks of 4096 frames; values below 1 are treated as 1.
    /// </summary>
    public int m_repeatCooldown = 5;

    public ConditionOrder m_conditionOrder = ConditionOrder.AnyOrder;

    public MilestoneInfo[] m_conditions = null;

    public TriggerEffect[] m_effects = null;

    /// <summary>
    /// Filled by Deserialize with the trigger index of each sub-trigger condition, or -1 for other
    /// slots, and consumed by AssignTriggers.
    /// </summary>
    private int[] m_subTriggerIndex = null;

    public override string GetLocalizedName() {
        if (string.IsNullOrEmpty(m_triggerName)) {
            return GenerateName();
        } else {
            return m_triggerName;
        }
    }

    private string GenerateName() {
        return StringUtils.SafeFormat(Locale.Get("MILESTONE_TRIGGER_DESC"), m_triggerIndex);
    }

    public void SetName(string name) {
        // A name equal to the generated one is stored as null, so the name keeps following
        // m_triggerIndex.
        if (string.IsNullOrEmpty(name) || (name == GenerateName())) {
            m_triggerName = null;
        } else {
            m_triggerName = name;
        }
    }

    /// <summary>
    /// Fills the total entry on the first call and appends to subProgress once that entry already
    /// has a description.
    /// </summary>
    public override void GetLocalizedProgressImpl(int targetCount, ref MilestoneInfo.ProgressInfo totalProgress, FastList<MilestoneInfo.ProgressInfo> subProgress) {
        if (totalProgress.m_description == null) {
            GetProgressInfo(ref totalProgress);
        } else {
            subProgress.EnsureCapacity(subProgress.m_size + 1);
            GetProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
            subProgress.m_size++;
        }
    }

    public override GeneratedString GetDescriptionImpl(int targetCount) {
        if (string.IsNullOrEmpty(m_triggerName)) {
            return new GeneratedString.Format(
                new GeneratedString.Locale("MILESTONE_TRIGGER_DESC"),
                new GeneratedString.Long(m_triggerIndex)
            );
        } else {
            return new GeneratedString.String(m_triggerName);
        }
    }

    /// <summary>
    /// The target is the number of conditions. Displayed progress is clamped to it while m_current
    /// keeps the stored value, and no prefabs are listed.
    /// </summary>
    private void GetProgressInfo(ref MilestoneInfo.ProgressInfo info) {
        MilestoneInfo.Data data = m_data;
        int current = 0;
        int targetCount = 0;
        if (m_conditions != null) {
            targetCount = m_conditions.Length;
        }
        info.m_min = 0;
        info.m_max = targetCount;
        if (data != null) {
            info.m_passed = data.m_passedCount != 0;
            info.m_current = data.m_progress;
            current = (int)data.m_progress;
        } else {
            info.m_passed = false;
            info.m_current = 0;
            current = 0;
        }
        if (current > targetCount)
        {
            current = targetCount;
        }
        info.m_description = GetLocalizedName();
        info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_TRIGGER_PROG"), current, targetCount);
        if (info.m_prefabs != null)
        {
            info.m_prefabs.Clear();
        }
    }

    /// <summary>
    /// The largest comparison value among the conditions, or 0 when there are none.
    /// </summary>
    public override int GetComparisonValue() {
        int num = 0;
        if (m_conditions != null) {
            for (int i = 0; i < m_conditions.Length; i++) {
                num = Mathf.Max(num, m_conditions[i].GetComparisonValue());
            }
        }
        return num;
    }

    /// <summary>
    /// Walks the candidate's nested trigger conditions and refuses it if this trigger appears
    /// anywhere among them, since that would make a trigger its own condition.
    /// </summary>
    public bool CanAddTrigger(TriggerMilestone info) {
        if (info == this) {
            return false;
        }
        if (info.m_conditions != null) {
            for (int i = 0; i < info.m_conditions.Length; i++) {
                TriggerMilestone tm = info.m_conditions[i] as TriggerMilestone;
                if ((tm != null) && !CanAddTrigger(tm)) {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Creates a new ScriptableObject condition owned by this trigger. It is appended by copying
    /// the array into one a slot larger.
    /// </summary>
    public T AddCondition<T> () where T : MilestoneInfo {
        T instance = ScriptableObject.CreateInstance<T>();
        int oldConditionCount = 0;
        if (m_conditions != null) {
            oldConditionCount = m_conditions.Length;
        }
        MilestoneInfo[] newConditions = new MilestoneInfo[oldConditionCount + 1];
        for (int i = 0; i < oldConditionCount; i++) {
            newConditions[i] = m_conditions[i];
        }
        newConditions[oldConditionCount] = instance;
        m_conditions = newConditions;
        return instance;
    }

    /// <summary>
    /// Shared triggers are appended by reference after the cycle check.
    /// </summary>
    public bool AddCondition(TriggerMilestone info) {
        if (!CanAddTrigger(info)) {
            return false;
        }
        int oldConditionCount = 0;
        if (m_conditions != null) {
            oldConditionCount = m_conditions.Length;
        }
        MilestoneInfo[] newConditions = new MilestoneInfo[oldConditionCount + 1];
        for (int i = 0; i < oldConditionCount; i++) {
            newConditions[i] = m_conditions[i];
        }
        newConditions[oldConditionCount] = info;
        m_conditions = newConditions;
        return true;
    }

    /// <summary>
    /// Returns null for a missing list or an out-of-range index. The replaced condition is
    /// destroyed only when it is not a trigger, because triggers are shared by reference.
    /// </summary>
    public T ReplaceCondition<T>(int index) where T : MilestoneInfo {
        if (m_conditions == null) {
            return null;
        }
        int oldConditionCount = m_conditions.Length;
        if ((index < 0) || (index >= oldConditionCount)) {
            return null;
        }
        MilestoneInfo info = m_conditions[index];
        T instance = ScriptableObject.CreateInstance<T>();
        m_conditions[index] = instance;
        if ((info != null) && !(info is TriggerMilestone)) {
            UnityEngine.Object.Destroy(info);
        }
        return instance;
    }

    /// <summary>
    /// Follows the same ownership rule as the generic overload, with the cycle check first; the new
    /// trigger is stored by reference.
    /// </summary>
    public bool ReplaceCondition(int index, TriggerMilestone info) {
        if (!CanAddTrigger(info)) {
            return false;
        }
        if (m_conditions == null) {
            return false;
        }
        int oldConditionCount = m_conditions.Length;
        if ((index < 0) || (index >= oldConditionCount)) {
            return false;
        }
        MilestoneInfo oldInfo = m_conditions[index];
        m_conditions[index] = info;
        if ((oldInfo != null) && !(oldInfo is TriggerMilestone)) {
            UnityEngine.Object.Destroy(oldInfo);
        }
        return true;
    }

    /// <summary>
    /// Removes the first slot holding this exact reference.
    /// </summary>
    public bool RemoveCondition(MilestoneInfo info) {
        if (m_conditions == null) {
            return false;
        }
        for (int i = 0; i < m_conditions.Length; i++) {
            if (m_conditions[i] == info) {
                return RemoveCondition(i);
            }
        }
        return false;
    }

    /// <summary>
    /// Copies every other slot, in order, into an array one shorter. A removed plain condition is
    /// destroyed; a removed trigger is not.
    /// </summary>
    public bool RemoveCondition(int index) {
        if (m_conditions == null) {
            return false;
        }
        int oldConditionCount = m_conditions.Length;
        if ((index < 0) || (index >= oldConditionCount)) {
            return false;
        }
        MilestoneInfo oldCondition = m_conditions[index];
        MilestoneInfo[] newConditions = new MilestoneInfo[oldConditionCount - 1];
        for (int i = 0; i < index; i++) {
            newConditions[i] = m_conditions[i];
        }
        for (int i = index + 1; i < oldConditionCount; i++) {
            newConditions[i - 1] = m_conditions[i];
        }
        m_conditions = newConditions;
        if((oldCondition != null) && !(oldCondition is TriggerMilestone))
        {
            UnityEngine.Object.Destroy(oldCondition);
        }
        return true;
    }

    /// <summary>
    /// Effects are plain objects created with new and appended the same way as conditions.
    /// </summary>
    public T AddEffect<T>() where T : TriggerEffect, new() {
        T instance = new T();
        int oldEffectCount = 0;
        if (m_effects != null) {
            oldEffectCount = m_effects.Length;
        }
        TriggerEffect[] newEffects = new TriggerEffect[oldEffectCount + 1];
        for (int i = 0; i < oldEffectCount; i++) {
            newEffects[i] = m_effects[i];
        }
        newEffects[oldEffectCount] = instance;
        m_effects = newEffects;
        return instance;
    }

    public bool RemoveEffect(TriggerEffect effect) {
        if (m_effects == null) {
            return false;
        }
        for(int i=0; i < m_effects.Length; i++) {
            if (m_effects[i] == effect) {
                return RemoveEffect(i);
            }
        }
        return false;
    }

    /// <summary>
    /// Removing an effect only drops it from the array.
    /// </summary>
    public bool RemoveEffect(int index) {
        if (m_effects == null) {
            return false;
        }
        int oldEffectCount = m_effects.Length;
        if((index < 0) || (index >= oldEffectCount)) {
            return false;
        }
        TriggerEffect[] newEffects = new TriggerEffect[oldEffectCount - 1];
        for (int i = 0; i < index; i++) {
            newEffects[i] = m_effects[i];
        }
        for (int i = index+1; i < oldEffectCount; i++) {
            newEffects[i-1] = m_effects[i];
        }
        m_effects = newEffects;
        return true;
    }

    /// <summary>
    /// Built on demand. The per-condition data array holds each condition's own data object, so a
    /// condition's progress is shared rather than copied. With no conditions, both arrays stay
    /// null.
    /// </summary>
    public override MilestoneInfo.Data GetData() {
        if (m_data == null) {
            TriggerData data = new TriggerData();
            if ((m_conditions != null) && (m_conditions.Length != 0)) {
                data.m_conditions = new MilestoneInfo.Data[m_conditions.Length];
                data.m_passedConditions = new bool[m_conditions.Length];
                for (int i = 0; i < m_conditions.Length; i++) {
                    data.m_conditions[i] = m_conditions[i].GetData();
                }
            }
            m_data = data;
            m_data.m_isAssigned = true;
        }
        return m_data;
    }

    public override void SetData(MilestoneInfo.Data data) {
        // Already-assigned data is skipped, so a sub-trigger reachable from several parents takes
        // its data only once.
        if ((data == null) || data.m_isAssigned) {
            return;
        }
        data.m_isAssigned = true;
        TriggerData triggerData = data as TriggerData;
        TriggerData m_triggerData = m_data as TriggerData;
        if (triggerData != null) {
            int m_conditionCount;
            if (m_conditions != null) {
                m_conditionCount = m_conditions.Length;
            } else {
                m_conditionCount = 0;
            }
            int dataConditionCount;
            if (triggerData.m_conditions != null) {
                dataConditionCount = triggerData.m_conditions.Length;
            } else {
                dataConditionCount = 0;
            }
            // Full state is restored only when the saved and current condition counts match.
            // Otherwise control falls through to the generic path, which keeps only the pass count
            // and progress.
            if (m_conditionCount == dataConditionCount) {
                // With no current data the loaded object is adopted; otherwise its fields are
                // copied into the existing object.
                if (m_triggerData == null) {
                    m_triggerData = triggerData;
                    m_data = triggerData;
                } else {
                    m_triggerData.m_passedCount = triggerData.m_passedCount;
                    m_triggerData.m_progress = triggerData.m_progress;
                    m_triggerData.m_conditionIndex = triggerData.m_conditionIndex;
                    m_triggerData.m_repeatCount = triggerData.m_repeatCount;
                    m_triggerData.m_repeatFrameIndex = triggerData.m_repeatFrameIndex;
                }
                m_written = true;
                for (int i = 0; i < m_conditionCount; i++) {
                    m_conditions[i].SetData(triggerData.m_conditions[i]);
                    // When the object was adopted, each slot is replaced with the condition's own
                    // data after SetData. This way the trigger and its conditions keep referring
                    // to the same objects.
                    if (m_triggerData == triggerData) {
                        triggerData.m_conditions[i] = m_conditions[i].GetData();
                    } else {
                        m_triggerData.m_passedConditions[i] = triggerData.m_passedConditions[i];
                    }
                }
                // In one-by-one order, plain conditions up to the current index have checking
                // enabled again, unless this trigger is itself disabled. Restored progress then
                // continues from where it stopped.
                if ((m_conditionOrder == ConditionOrder.OneByOne) && (m_conditions != null)) {
                    int conditionIndex = m_triggerData.m_conditionIndex;
                    if (!m_checkDisabled) {
                        for (int i = 0; (i < m_conditions.Length) && (i <= conditionIndex); i++) {
                            MilestoneInfo mi = m_conditions[i];
                            if (!(mi is TriggerMilestone)) {
                                mi.m_checkDisabled = false;
                            }
                        }
                    }
                }
                return;
            }
        }
        if (data != null) {
            m_triggerData = GetData() as TriggerData;
            m_triggerData.m_passedCount = data.m_passedCount;
            m_triggerData.m_progress = data.m_progress;
            m_written = true;
        }
    }

    public override MilestoneInfo.Data CheckPassed(bool forceUnlock, bool forceRelock) {
        TriggerData data = GetData() as TriggerData;
        // A passed trigger is left as is unless it may relock or a relock is forced.
        if ((data.m_passedCount != 0) && !m_canRelock && !forceRelock) {
            return data;
        }
        int newConditionIndex = data.m_conditionIndex;
        // Only one-by-one order limits evaluation to the stored index; other orders and forced
        // changes look at every condition.
        if ((m_conditionOrder != ConditionOrder.OneByOne) || forceUnlock || forceRelock) {
            if (m_conditions != null) {
                newConditionIndex = m_conditions.Length;
            }
        }
        int progress = 0;
        int targetProgress = 0;
        if(m_conditions != null) {
            targetProgress = m_conditions.Length;
            // The bound is re-read on each pass, so in one-by-one order a condition that passes
            // raises newConditionIndex and lets the next one be checked in the same call. For
            // example, index 0 with conditions 0 and 1 both passing gives progress 2 and index 2.
            for (int i = 0; (i < m_conditions.Length) && (i <= newConditionIndex); i++) {
                MilestoneInfo mi = m_conditions[i];
                if (mi is TriggerMilestone) { // We do not update non-main triggers
                    MilestoneInfo.Data condition = mi.GetData();
                    // Outside simultaneous order, a sub-trigger's pass is latched in
                    // m_passedConditions and stays counted after the sub-trigger relocks, until a
                    // forced relock clears it. In simultaneous order only its current state
                    // counts.
                    if ((data.m_passedConditions != null) && (data.m_passedConditions.Length > i) && (m_conditionOrder != ConditionOrder.Simultaneous)) {
                        if (condition.m_passedCount > 0 || forceUnlock) {
                            data.m_passedConditions[i] = true;
                        } else if( forceRelock ) {
                            data.m_passedConditions[i] = false;
                        }
                        if (data.m_passedConditions[i]) {
                            progress++;
                            newConditionIndex = Mathf.Max(newConditionIndex, i + 1);
                        }
                    } else if (condition.m_passedCount != 0 || forceUnlock) {
                        progress++;
                        newConditionIndex = Mathf.Max(newConditionIndex, i + 1);
                    }
                } else {
                    // Plain conditions are checked through the unlock manager; a forced relock
                    // first allows them to relock.
                    if (forceRelock) {
                        mi.m_canRelock = true;
                    }
                    if (Singleton<UnlockManager>.instance.CheckMilestone(mi, forceUnlock, forceRelock) > 0) {
                        progress++;
                        newConditionIndex = Mathf.Max(newConditionIndex, i + 1);
                    }
                    // Afterwards only simultaneous order lets plain conditions fall back, so their
                    // count can drop while others are met.
                    mi.m_canRelock = m_conditionOrder == ConditionOrder.Simultaneous;
                    mi.m_checkDisabled = false;
                }
            }
        }
        // The effects below run only on the change from not passed to passed.
        bool previousStatus = data.m_passedCount >= 1;
        if (forceUnlock) {
            data.m_progress = targetProgress;
            data.m_passedCount = 1;
        } else if (forceRelock) {
            data.m_progress = 0;
            data.m_passedCount = 0;
            data.m_repeatFrameIndex = 0u;
            // A forced relock also resets the one-by-one position and the repeat schedule.
            newConditionIndex = 0;
        } else {
            data.m_progress = Mathf.Min(targetProgress, progress);
            // The trigger passes when every condition counts.
            data.m_passedCount = data.m_progress >= targetProgress ? 1 : 0;
        }
        data.m_conditionIndex = newConditionIndex;
        if (data.m_passedCount >= 1 && !previousStatus)
        {
            // While under m_maxRepeatCount, each pass sets m_repeatFrameIndex to the current frame
            // plus the cooldown in 4096-frame blocks. At frame 100000 with a cooldown of 5 that is
            // 100000 + 20480 = 120480. Once the limit is reached, it is cleared to 0.
            if (data.m_repeatCount < m_maxRepeatCount)
            {
                 data.m_repeatCount += 1;
                 data.m_repeatFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex + (uint)((Mathf.Max(1, m_repeatCooldown) * 4096));
            }
            else
            {
                data.m_repeatFrameIndex = 0u;
            }
            if (m_effects != null)
            {
                // A non-empty scenario asset name means a scenario is running, so win and lose
                // effects also report the scenario end.
                string scenarioName = Singleton<SimulationManager>.instance.m_metaData.m_ScenarioAsset;
                for (int i = 0; i < m_effects.Length; i++)
                {
                    TriggerEffect effect = m_effects[i];
                    if (effect != null)
                    {
                        effect.Activate();
                        if (!string.IsNullOrEmpty(scenarioName))
                        {
                            if (effect is WinEffect)
                            {
                                // The report runs later through the dispatcher and checks then
                                // that the manager still exists.
                                ThreadHelper.dispatcher.Dispatch(() =>
                                {
                                    if (Singleton<PopsManager>.exists)
                                    {
                                        Singleton<PopsManager>.instance.ScenarioEnd(Singleton<SimulationManager>.instance.m_metaData.m_ScenarioName, true/*win*/, GetNameForTelemetry(), NewScenarioGamePanel.GetRequiredDLC(scenarioName));
                                    }
                                });

                            }
                            else if (effect is LoseEffect)
                            {
                                ThreadHelper.dispatcher.Dispatch(() =>
                                {
                                    if (Singleton<PopsManager>.exists)
                                    {
                                        Singleton<PopsManager>.instance.ScenarioEnd(Singleton<SimulationManager>.instance.m_metaData.m_ScenarioName, false/*lose*/, GetNameForTelemetry(), NewScenarioGamePanel.GetRequiredDLC(scenarioName));
                                    }
                                });

                            }
                        }
                    }
                 }
                // The message panel is updated through the dispatcher once per pass, after all
                // effects have run, and only when an effects array exists.
                ThreadHelper.dispatcher.Dispatch(delegate ()
                {
                    UIView.library.Get<StoryMessagePanel>("StoryMessagePanel").AddMilestoneToBuffer(this);
                });

            }
        }
        return data;
    }

    /// <summary>
    /// Falls back to a fixed label with the index rather than the localized name.
    /// </summary>
    private string GetNameForTelemetry()
    {
        if (string.IsNullOrEmpty(m_triggerName))
        {
            return "Trigger "+this.m_triggerIndex;
        } else
        {
            return this.m_triggerName;
        }
    }
    /// <summary>
    /// Also clears the written flag on every condition.
    /// </summary>
    public override void ResetWrittenStatus() {
        base.ResetWrittenStatus();
        if (m_conditions != null) {
            for (int i = 0; i < m_conditions.Length; i++) {
                m_conditions[i].ResetWrittenStatus();
            }
        }
    }

    /// <summary>
    /// Conditions are reset with a pass limit of 1 and not as a direct reference, whatever values
    /// this trigger received.
    /// </summary>
    public override void ResetImpl(int maxPassCount, bool directReference, bool onlyUnwritten) {
        base.ResetImpl(maxPassCount, directReference, onlyUnwritten);
        if (m_conditions != null) {
            for (int i = 0; i < m_conditions.Length; i++) {
                m_conditions[i].ResetImpl(1, false, onlyUnwritten);
            }
        }
    }

    /// <summary>
    /// AnyOrder counts conditions whenever they pass, OneByOne opens them in sequence, and
    /// Simultaneous counts only conditions that hold at the moment of the check.
    /// </summary>
    public enum ConditionOrder {
        AnyOrder,
        OneByOne,
        Simultaneous,
    }

    public class TriggerData : Data {
        /// <summary>
        /// One data object per condition, in condition order.
        /// </summary>
        public MilestoneInfo.Data[] m_conditions = null;

        /// <summary>
        /// Latched passes of sub-trigger conditions; when built by GetData it has the same length
        /// as m_conditions.
        /// </summary>
        public bool[] m_passedConditions = null;

        /// <summary>
        /// How far one-by-one evaluation may look.
        /// </summary>
        public int m_conditionIndex = 0;

        /// <summary>
        /// Number of repeats scheduled so far.
        /// </summary>
        public int m_repeatCount = 0;

        /// <summary>
        /// Frame set for the next repeat, or 0 when none is set.
        /// </summary>
        public uint m_repeatFrameIndex = 0;

        public override void Serialize(DataSerializer s) {
            base.Serialize(s);
            s.WriteObjectArray<MilestoneInfo.Data>(m_conditions);
            // One flag is written per condition, false where m_passedConditions is missing or
            // shorter, so the reader can size its array from the condition count.
            EncodedArray.Bool bData = EncodedArray.Bool.BeginWrite(s);
            if (m_conditions != null) {
                for (int i = 0; i < m_conditions.Length; i++) {
                    if ((m_passedConditions != null) && (i < m_passedConditions.Length)) {
                        bData.Write(m_passedConditions[i]);
                    } else {
                        bData.Write(false);
                    }
                }
            }
            bData.EndWrite();
            s.WriteInt32(m_conditionIndex);
            s.WriteInt32(m_repeatCount);
            s.WriteUInt32(m_repeatFrameIndex);
        }

        public override void Deserialize(DataSerializer s) {
            base.Deserialize(s);
            m_conditions = s.ReadObjectArray<MilestoneInfo.Data>();
            // The flag array is sized from the loaded data array, matching what Serialize wrote.
            if(m_conditions != null) {
                m_passedConditions = new bool[m_conditions.Length];
            } else {
                m_passedConditions = null;
            }
            // Streams before version 284 carry no flags or repeat state, which then start at 0.
            if (s.version >= 284u) {
                EncodedArray.Bool bData = EncodedArray.Bool.BeginRead(s);
                if (m_passedConditions != null) {
                    for (int i = 0; i < m_passedConditions.Length; i++) {
                        m_passedConditions[i] = bData.Read();
                    }
                }
                bData.EndRead();
            }
            if(s.version >= 284u) {
                m_conditionIndex = s.ReadInt32();
                m_repeatCount = s.ReadInt32();
                m_repeatFrameIndex = s.ReadUInt32();
            } else {
                m_conditionIndex = 0;
                m_repeatCount = 0;
                m_repeatFrameIndex = 0u;
            }
        }

        public override void AfterDeserialize(DataSerializer s)
        {
            base.AfterDeserialize(s);
        }
    }

    /// <summary>
    /// All condition types are written first and then each body, so the reader can create instances
    /// before reading bodies. Sub-triggers are written as their index only, since they are stored
    /// separately and shared.
    /// </summary>
    public override void Serialize(DataSerializer s) {
        base.Serialize(s);
        s.WriteInt32(m_triggerIndex);
        s.WriteUniqueString(m_triggerName);
        s.WriteInt32(m_maxRepeatCount);
        s.WriteInt32(m_repeatCooldown);
        s.WriteInt32((int)m_conditionOrder);
        if (m_conditions != null) {
            s.WriteInt32(m_conditions.Length);
            for (int i = 0; i < m_conditions.Length; i++) {
                MilestoneInfo info = m_conditions[i];
                if (info != null) {
                    s.WriteSharedType(info.GetType());
                } else {
                    s.WriteSharedType(null);
                }
            }
            for (int i = 0; i < m_conditions.Length; i++) {
                MilestoneInfo info = m_conditions[i];
                TriggerMilestone tInfo = info as TriggerMilestone;
                if (tInfo != null) {
                    s.WriteInt32(tInfo.m_triggerIndex);
                } else {
                    info.Serialize(s);
                }
            }
        } else {
            s.WriteInt32(0);
        }
        s.WriteObjectArray<TriggerEffect>(m_effects);
    }

    public override void Deserialize(DataSerializer s) {
        base.Deserialize(s);
        m_triggerIndex = s.ReadInt32();
        m_triggerName = s.ReadUniqueString();
        // Before version 283, the repeat settings and order take their defaults.
        if (s.version >= 283u) {
            m_maxRepeatCount = s.ReadInt32();
            m_repeatCooldown = s.ReadInt32();
            m_conditionOrder = (TriggerMilestone.ConditionOrder)s.ReadInt32();
        } else {
            m_maxRepeatCount = 0;
            m_repeatCooldown = 5;
            m_conditionOrder = TriggerMilestone.ConditionOrder.AnyOrder;
        }
        int count = s.ReadInt32();
        Type[] conditionTypes = new Type[count];
        m_subTriggerIndex = new int[count];
        for (int i = 0; i < count; i++) {
            conditionTypes[i] = s.ReadSharedType();
        }
        // Old conditions are destroyed and new instances created through the dispatcher. Wait
        // blocks until that is done, because the loop below deserializes into the new instances.
        // Slots for sub-triggers stay null here.
        if (((m_conditions != null) && (m_conditions.Length != 0)) || ((conditionTypes != null) && (conditionTypes.Length != 0))) {
            ThreadHelper.dispatcher.Dispatch(delegate () {
                if (m_conditions != null) {
                    for (int i = 0; i < m_conditions.Length; i++) {
                        if (m_conditions[i] != null) {
                            UnityEngine.Object.Destroy(m_conditions[i]);
                        }
                    }
                }
                m_conditions = new MilestoneInfo[count];
                for (int i = 0; i < count; i++) {
                    Type t = conditionTypes[i];
                    if ((t != null) && (t != typeof(TriggerMilestone))) {
                        m_conditions[i] = ScriptableObject.CreateInstance(t) as MilestoneInfo;
                    }
                }
            }).Wait();
        }
        for (int i = 0; i < count; i++) {
            Type t = conditionTypes[i];
            if (t != null) {
                // Sub-trigger slots read only the index; AssignTriggers fills them later.
                if (t == typeof(TriggerMilestone)) {
                    m_subTriggerIndex[i] = s.ReadInt32();
                } else {
                    m_subTriggerIndex[i] = -1;
                    m_conditions[i].Deserialize(s);
                    // Plain conditions can relock only in simultaneous order. They start disabled
                    // in one-by-one order or when this trigger is disabled, and CheckPassed and
                    // SetData re-enable them as the order allows.
                    m_conditions[i].m_canRelock = m_conditionOrder == ConditionOrder.Simultaneous;
                    m_conditions[i].m_checkDisabled = m_checkDisabled || m_conditionOrder == ConditionOrder.OneByOne;
                }
            } else {
                m_subTriggerIndex[i] = -1;
            }
        }

        m_effects = s.ReadObjectArray<TriggerEffect>();
    }

    /// <summary>
    /// Resolves the indexes saved by Deserialize against a map of triggers keyed by index, and
    /// indexes not found leave their slot unchanged. It must run after Deserialize for sub-trigger
    /// conditions to exist.
    /// </summary>
    public void AssignTriggers(Dictionary<int, TriggerMilestone> triggers) {
        if ((m_conditions != null) && (m_subTriggerIndex != null)) {
            for (int i = 0; i < m_subTriggerIndex.Length; i++) {
                TriggerMilestone value;
                if ((m_subTriggerIndex[i] != -1) && triggers.TryGetValue(m_subTriggerIndex[i], out value)) {
                    m_conditions[i] = value;
                }
            }
        }
    }

    /// <summary>
    /// Averages the progress of visible conditions; hidden ones count in neither sum. In one-by-one
    /// order only conditions up to the stored index add progress: four visible conditions, index 1,
    /// and progresses 1 and 0.5 give 1.5 / 4 = 0.375.
    /// </summary>
    public override float GetProgress() {
        TriggerData data = m_data as TriggerData;
        if (data == null) {
            return 0;
        }
        if (data.m_passedCount != 0) {
            return 1;
        }
        int targetConditionIndex = data.m_conditionIndex;
        if ((m_conditionOrder != ConditionOrder.OneByOne) && (m_conditions != null)) {
            targetConditionIndex = m_conditions.Length;
        }
        float progress = 0;
        float targetProgress = 0;
        if (m_conditions != null) {
            for (int i = 0; i < m_conditions.Length; i++) {
                if (!m_conditions[i].m_hidden) {
                    if (targetConditionIndex >= i) {
                        progress += m_conditions[i].GetProgress();
                    }
                    targetProgress++;
                }
            }
        }
        if (targetProgress != 0) {
            progress /= targetProgress;
        }
        return progress;
    }
}
