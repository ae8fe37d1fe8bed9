/*
 * Tracks a milestone that passes once a set number of elapsed time units has gone by since it was
 * first checked, measuring elapsed simulation frames in blocks of 4096. GetData lazily creates a
 * TimeData that holds the start frame. CheckPassed records that start frame on its first regular
 * call and turns later frame counts into progress capped at m_targetGameWeeks. SetData merges
 * loaded data into the existing object, while GetProgress and the progress-info methods read the
 * same data for display. Serialize and Deserialize store the target alongside the base milestone
 * fields.
 */
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.Threading;
using ColossalFramework.UI;
using UnityEngine;

public class TimeMilestone : MilestoneInfo {
    /// <summary>
    /// Target number of 4096-frame blocks; it is also the maximum of the progress display and the
    /// value GetComparisonValue returns.
    /// </summary>
    public int m_targetGameWeeks = 10;

    /// <summary>
    /// The first caller passes an empty total entry, which this fills. Once that entry has a
    /// description, each further call appends its own entry to subProgress instead, growing the
    /// buffer by one first.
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
        int gameWeeks = m_targetGameWeeks;
        return new GeneratedString.Format(
            new GeneratedString.Locale("MILESTONE_TIME_DESC"),
            new GeneratedString.Long(gameWeeks)
        );
    }

    /// <summary>
    /// m_current keeps the raw stored progress, while the formatted text uses a copy clamped to the
    /// target, so 12 with a target of 10 shows as 10/10. Without data the milestone shows as not
    /// passed with zero progress.
    /// </summary>
    private void GetProgressInfo(ref MilestoneInfo.ProgressInfo info) {
        MilestoneInfo.Data data = m_data;
        long current = 0;
        int targetGameWeeks = m_targetGameWeeks;
        info.m_min = 0;
        info.m_max = targetGameWeeks;
        if (data != null) {
            info.m_passed = data.m_passedCount != 0;
            info.m_current = data.m_progress;
            current = data.m_progress;
        } else {
            info.m_passed = false;
            info.m_current = 0;
            current = 0;
        }
        if (current > targetGameWeeks) {
            current = targetGameWeeks;
        }
        info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_TIME_DESC"), targetGameWeeks);
        info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_TIME_PROG"), current, targetGameWeeks);
        // The list is emptied because this milestone lists no prefabs.
        if (info.m_prefabs != null) {
            info.m_prefabs.Clear();
        }
    }

    public override int GetComparisonValue()
    {
        return m_targetGameWeeks;
    }

    /// <summary>
    /// Created on demand with start frame 0, which CheckPassed reads as not yet started. Marking it
    /// assigned keeps SetData from applying this object again.
    /// </summary>
    public override MilestoneInfo.Data GetData() {
        if (m_data == null) {
            TimeData data = new TimeData();
            data.m_startFrame = 0u;
            m_data = data;
            m_data.m_isAssigned = true;
        }
        return m_data;
    }

    public override void SetData(MilestoneInfo.Data data) {
        // Data already marked assigned is ignored, so one object is applied at most once.
        if ((data == null) || data.m_isAssigned) {
            return;
        }
        data.m_isAssigned = true;
        TimeData timeData = data as TimeData;
        // A matching TimeData is adopted directly when none exists. Otherwise its counts and start
        // frame are copied into the existing object, so references to that object stay valid.
        if (timeData != null) {
            if (m_data == null) {
                m_data = timeData;
            } else {
                m_data.m_passedCount = timeData.m_passedCount;
                m_data.m_progress = timeData.m_progress;
                TimeData m_timeData = m_data as TimeData;
                if (m_timeData != null) {
                    m_timeData.m_startFrame = timeData.m_startFrame;
                }
            }
            m_written = true;
        } else if(data != null) {
            MilestoneInfo.Data m_data = GetData();
            m_data.m_passedCount = data.m_passedCount;
            m_data.m_progress = data.m_progress;
            m_written = true;
        }
    }

    public override MilestoneInfo.Data CheckPassed(bool forceUnlock, bool forceRelock) {
        MilestoneInfo.Data data = GetData();
        // A passed milestone is left frozen unless it may relock.
        if ((data.m_passedCount != 0) && !m_canRelock) {
            return data;
        }
        int targetGameWeeks = m_targetGameWeeks;
        // Forced unlock and forced relock both clear the start frame, so timing restarts from the
        // next regular check.
        if (forceUnlock) {
            data.m_progress = targetGameWeeks;
            data.m_passedCount = Mathf.Max(1, data.m_passedCount);
            TimeData timeData = data as TimeData;
            if (timeData != null) {
                timeData.m_startFrame = 0u;
            }
        } else if (forceRelock) {
            data.m_progress = 0;
            data.m_passedCount = 0;
            TimeData timeData = data as TimeData;
            if (timeData != null) {
                timeData.m_startFrame = 0u;
            }
        } else {
            uint frame = 0;
            TimeData timeData = data as TimeData;
            if (timeData != null) {
                uint currentFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
                // Frame 0 marks the timer as unstarted, so the first regular check starts it at
                // the current frame.
                if (timeData.m_startFrame == 0u) {
                    timeData.m_startFrame = currentFrame;
                }
                if (currentFrame > timeData.m_startFrame) {
                    // Each unit of progress is 4096 frames: starting at frame 8192 and checking at
                    // frame 49152 gives 40960 >> 12 = 10, which passes a target of 10.
                    frame = (currentFrame - timeData.m_startFrame) >> 12;
                }
            }
            data.m_progress = Mathf.Min(targetGameWeeks, (int)frame);
            // The pass count is recomputed on every check rather than accumulated.
            data.m_passedCount = data.m_progress == targetGameWeeks ? 1 : 0;
        }
        return data;
    }

    public override void Serialize(DataSerializer s) {
        base.Serialize(s);

        s.WriteInt32(m_targetGameWeeks);
    }

    public override void Deserialize(DataSerializer s)
    {
        base.Deserialize(s);

        // Streams older than version 279 hold no target, which then becomes 0.
        if (s.version >= 279u)
        {
            m_targetGameWeeks = s.ReadInt32();
        }
        else
        {
            m_targetGameWeeks = 0;
        }
    }

    public override float GetProgress() {
        Data data = m_data;
        if (data == null)
        {
            return 0f;
        }
        if (data.m_passedCount != 0)
        {
            return 1f;
        }
        // With a target of 0, an unpassed milestone reports full progress. Otherwise progress is
        // the stored count over the target, clamped to 0..1.
        float num = 1f;
        int targetGameWeeks = m_targetGameWeeks;
        if (targetGameWeeks != 0)
        {
            num = Mathf.Min(num, Mathf.Clamp01((float)data.m_progress / (float)targetGameWeeks));
        }
        return num;
    }

    /// <summary>
    /// Per-save state holding the frame at which timing began.
    /// </summary>
    public class TimeData : Data {
        public uint m_startFrame = 0u;

        public override void Serialize(DataSerializer s)
        {
            base.Serialize(s);
            s.WriteUInt32(m_startFrame);
        }

        public override void Deserialize(DataSerializer s)
        {
            base.Deserialize(s);
            m_startFrame = s.ReadUInt32();
            // The start frame is always read to keep the stream aligned, but for versions below
            // 302 it is discarded so timing restarts.
            if (s.version < 302u) {
                m_startFrame = 0u;
            }
        }

        public override void AfterDeserialize(DataSerializer s)
        {
            base.AfterDeserialize(s);
        }
    }

}
