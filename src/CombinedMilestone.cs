/*
 * Combines other milestones. It passes when enough required milestones have passed, no forbidden
 * one blocks it, and, if m_delayWeeks is set, that state has lasted a number of simulation frames.
 * CheckPassed asks UnlockManager to check each child, then stores the requirement score plus
 * elapsed wait frames in m_progress. GetData and SetData build and restore a data tree that
 * mirrors the child arrays, and m_startFrame is copied into that tree so it is saved. Display code
 * splits the result into summary, per-child, custom and time entries.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

[System.Serializable]
public class CombinedMilestone : MilestoneInfo {
	public MilestoneInfo[] m_requirePassed;
	public MilestoneInfo[] m_forbidPassed;
	public int m_delayWeeks;
	public string m_customPassedID;

	public int m_maxPassedCount = 1;
	public int m_requirePassedLimit = 1;
	public int m_forbidPassedLimit = 1;

	/// <summary>
	/// Frame at which the requirement score was first met; 0 means the wait has not started. Each
	/// delay week is 4096 frames, a shift by 12.
	/// </summary>
	private uint m_startFrame;

	public override void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress) {
		// Counts the display entries this milestone contributes: one per visible required child,
		// or a single entry when m_customPassedID is set, plus one for the delay. A summary entry
		// comes first only when this milestone is visible and the count exceeds one.
		var passedCount = 0;

		if (m_requirePassed != null) {
			if (string.IsNullOrEmpty(m_customPassedID)) {
				for (int i = 0; i < m_requirePassed.Length; i++) {
					if (!m_requirePassed[i].m_hidden) {
						passedCount++;
					}
				}
			} else {
				passedCount++;
			}
		}
		if (!m_hidden && m_delayWeeks != 0) {
			passedCount++;
		}
		if (!m_hidden && passedCount > 1) {
			if (totalProgress.m_description == null) {
				GetPassedProgressInfo(ref totalProgress);
			} else {
				subProgress.EnsureCapacity(subProgress.m_size + 1);
				GetPassedProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
				subProgress.m_size++;
			}
		}
		if (m_requirePassed != null) {
			if (string.IsNullOrEmpty(m_customPassedID)) {
				for (var i = 0; i < m_requirePassed.Length; i++) {
					if (!m_requirePassed[i].m_hidden) {
						// Each visible child adds its own entries and receives m_maxPassedCount as
						// its target count.
						m_requirePassed[i].GetLocalizedProgressImpl(m_maxPassedCount, ref totalProgress, subProgress);
					}
				}
			} else {
				if (totalProgress.m_description == null) {
					GetCustomProgressInfo(ref totalProgress);
				} else {
					subProgress.EnsureCapacity(subProgress.m_size + 1);
					GetCustomProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
					subProgress.m_size++;
				}
			}
		}
		if (!m_hidden && m_delayWeeks != 0) {
			if (totalProgress.m_description == null) {
				GetTimeProgressInfo(ref totalProgress);
			} else {
				subProgress.EnsureCapacity(subProgress.m_size + 1);
				GetTimeProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
				subProgress.m_size++;
			}
		}
	}

	private void GetPassedProgressInfo(ref ProgressInfo info) {
		var data = m_data;
		var progress = 0L;
		// The target combines the required limit and the delay frames. For example, limit 2 with a
		// 3-week delay gives 2 + 12288, and a non-empty forbidden list adds m_forbidPassedLimit.
		var targetCount = m_requirePassedLimit + (m_delayWeeks << 12);

		if (m_forbidPassed != null && m_forbidPassed.Length != 0) {
			targetCount += m_forbidPassedLimit;
		}

		info.m_min = 0f;
		info.m_max = targetCount;
		if (data != null) {
			info.m_passed = data.m_passedCount != 0;
			info.m_current = data.m_progress;
			progress = data.m_progress;
		} else {
			info.m_passed = false;
			info.m_current = 0f;
			progress = 0L;
		}
		if (progress > targetCount) {
			progress = targetCount;
		}
		if (m_delayWeeks != 0) {
			info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_PASSED_TIME_DESC"), m_requirePassedLimit, m_delayWeeks);
			// With a delay, progress is shown as a percentage of the combined target.
			info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_PASSED_TIME_PROG"), progress * 100L / targetCount);
		} else {
			info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_PASSED_DESC"), targetCount);
			info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_PASSED_PROG"), progress, targetCount);
		}
		if (info.m_prefabs != null) {
			info.m_prefabs.Clear();
		}
	}

	private void GetCustomProgressInfo(ref ProgressInfo info) {
		var data = m_data;
		var progress = 0L;

		info.m_min = 0f;
		info.m_max = m_requirePassedLimit;
		if (data != null) {
			info.m_passed = data.m_passedCount != 0;
			info.m_current = data.m_progress;
			progress = data.m_progress;
		} else {
			info.m_passed = false;
			info.m_current = 0f;
			progress = 0L;
		}
		if (progress > m_requirePassedLimit) {
			progress = m_requirePassedLimit;
		}
		// An unpassed milestone never shows a full count: at 3 of 3 without a pass, the text reads
		// 2 of 3.
		if (!info.m_passed && progress == m_requirePassedLimit) {
			progress--;
			info.m_current--;
		}
		info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_CUSTOM_DESC", m_customPassedID), m_requirePassedLimit);
		info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_CUSTOM_PROG", m_customPassedID), progress, m_requirePassedLimit);
		if (info.m_prefabs != null) {
			info.m_prefabs.Clear();
		}
	}

	private void GetTimeProgressInfo(ref ProgressInfo info) {
		var data = m_data;
		var progress = 0;

		info.m_min = 0f;
		info.m_max = m_delayWeeks;
		if (data != null) {
			if (data.m_passedCount != 0) {
				info.m_passed = true;
				info.m_current = m_delayWeeks;
				progress = m_delayWeeks;
			} else if (m_startFrame != 0u) {
				// Whole weeks elapsed since m_startFrame, capped one below the total until the
				// pass is recorded. For example, 9000 frames after the start gives 2.
				progress = Mathf.Min(m_delayWeeks - 1, (int)((Singleton<SimulationManager>.instance.m_currentFrameIndex - m_startFrame) >> 12));
				info.m_passed = false;
				info.m_current = progress;
			} else {
				info.m_passed = false;
				info.m_current = 0f;
				progress = 0;
			}
		} else {
			info.m_passed = false;
			info.m_current = 0f;
			progress = 0;
		}
		info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_TIME_DESC"), m_delayWeeks);
		info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_COMBINED_TIME_PROG"), progress, m_delayWeeks);
		if (info.m_prefabs != null) {
			info.m_prefabs.Clear();
		}
	}

	public override int GetComparisonValue() {
		var result = 0;
		if (m_requirePassed != null) {
			for (int i = 0; i < m_requirePassed.Length; i++) {
				// The rank is the highest comparison value among the required children.
				result = Mathf.Max(result, m_requirePassed[i].GetComparisonValue());
			}
		}
		return result;
	}

	/// <summary>
	/// Builds the data tree lazily, with one entry per child taken from that child's own GetData,
	/// and marks it assigned. Every call copies m_startFrame into the data, so a save holds the
	/// current wait start.
	/// </summary>
	public override Data GetData() {
		if (m_data == null) {
			var data = new CombinedData();
			if (m_requirePassed != null && m_requirePassed.Length != 0) {
				data.m_requirePassed = new Data[m_requirePassed.Length];
				for (var i = 0; i < m_requirePassed.Length; i++) {
					data.m_requirePassed[i] = m_requirePassed[i].GetData();
				}
			}
			if (m_forbidPassed != null && m_forbidPassed.Length != 0) {
				data.m_forbidPassed = new Data[m_forbidPassed.Length];
				for (var i = 0; i < m_forbidPassed.Length; i++) {
					data.m_forbidPassed[i] = m_forbidPassed[i].GetData();
				}
			}
			m_data = data;
			m_data.m_isAssigned = true;
			data.m_startFrame = m_startFrame;
		} else {
			var data = m_data as CombinedData;
			if (data != null) {
				data.m_startFrame = m_startFrame;
			}
		}
		return m_data;
	}

	public override void SetData(Data data) {
		// Data already assigned to a milestone is ignored, so a data object reached twice in a
		// tree is applied only once.
		if (data == null || data.m_isAssigned) {
			return;
		}
		data.m_isAssigned = true;

		var milestoneData = data as CombinedData;
		if (milestoneData != null) {
			m_startFrame = milestoneData.m_startFrame;

			int num;
			if (m_requirePassed != null) {
				num = m_requirePassed.Length;
			} else {
				num = 0;
			}
			int num2;
			if (m_forbidPassed != null) {
				num2 = m_forbidPassed.Length;
			} else {
				num2 = 0;
			}
			int num3;
			if (milestoneData.m_requirePassed != null) {
				num3 = milestoneData.m_requirePassed.Length;
			} else {
				num3 = 0;
			}
			int num4;
			if (milestoneData.m_forbidPassed != null) {
				num4 = milestoneData.m_forbidPassed.Length;
			} else {
				num4 = 0;
			}

			// A data tree is restored in full only when its child counts match the configured
			// arrays; each child entry is then passed to its child milestone.
			if (num == num3 && num2 == num4) {
				if (m_data == null) {
					m_data = milestoneData;
				} else {
					m_data.m_passedCount = milestoneData.m_passedCount;
					m_data.m_progress = milestoneData.m_progress;
				}
				m_written = true;

				for (int i = 0; i < num; i++) {
					m_requirePassed[i].SetData(milestoneData.m_requirePassed[i]);

					// When the loaded object became this milestone's own data, its child slots are
					// replaced with the data objects the children now hold, keeping the tree and
					// the children in step.
					if (m_data == data) {
						milestoneData.m_requirePassed[i] = m_requirePassed[i].GetData();
					}
				}
				for (int j = 0; j < num2; j++) {
					m_forbidPassed[j].SetData(milestoneData.m_forbidPassed[j]);

					if (m_data == data) {
						milestoneData.m_forbidPassed[j] = m_forbidPassed[j].GetData();
					}
				}
				return;
			}
		}

		// A mismatched shape or a non-combined object keeps only the pass count and progress, and
		// the wait restarts.
		if (data != null) {
			m_startFrame = 0;

			var ownData = GetData();
			ownData.m_passedCount = data.m_passedCount;
			ownData.m_progress = data.m_progress;
			m_written = true;
		}
	}

	public override Data CheckPassed(bool forceUnlock, bool forceRelock) {
		var obj = GetData();
		if (obj.m_passedCount != 0 && !m_canRelock) {
			return obj;
		}
		var num = 0;
		var num2 = 0;
		if (m_requirePassed != null) {
			for (var i = 0; i < m_requirePassed.Length; i++) {
				// Required children are checked with the force flags passed on. Each one counts at
				// most m_maxPassedCount toward the score.
				num += Mathf.Min(m_maxPassedCount, Singleton<UnlockManager>.instance.CheckMilestone(m_requirePassed[i], forceUnlock, forceRelock));
			}
		}
		var num3 = 0;
		if (m_forbidPassed != null && m_forbidPassed.Length != 0) {
			for (int j = 0; j < m_forbidPassed.Length; j++) {
				// Forbidden children are always checked with both force flags false.
				num2 += Mathf.Min(m_maxPassedCount, Singleton<UnlockManager>.instance.CheckMilestone(m_forbidPassed[j], false, false));
			}
			// Example: 3 forbidden children with limit 1 give num3 = 3. The score reaches the
			// required limit plus 3 only while none of them has passed, and each forbidden pass
			// subtracts one.
			num3 = Mathf.Max(0, m_forbidPassed.Length - m_forbidPassedLimit + 1);
		}

		if (forceUnlock) {
			obj.m_progress = m_requirePassedLimit + num3 + (m_delayWeeks << 12);
			obj.m_passedCount = 1;
		} else if (forceRelock) {
			obj.m_progress = 0L;
			obj.m_passedCount = 0;
		} else {
			var num4 = 0L;
			if (m_requirePassedLimit > 0) {
				num4 += Mathf.Min(m_requirePassedLimit, num);
			}
			if (num3 > 0) {
				num4 += num3 - Mathf.Min(num3, num2);
			}
			// Example: required limit 2, two required passes, num3 = 3 and no forbidden passes
			// give 5, which meets the target. One forbidden pass gives 4, which is stored as
			// progress and clears the wait start.
			if (num4 < m_requirePassedLimit + num3) {
				m_startFrame = 0;
				obj.m_progress = num4;
				obj.m_passedCount = 0;
			} else {
				if (m_delayWeeks != 0) {
					var currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
					// The wait starts on the first check that meets the score, and later checks
					// keep that frame.
					if (m_startFrame == 0u) {
						m_startFrame = currentFrameIndex;
					}
					// Unsigned subtraction keeps the elapsed count correct when the frame counter
					// wraps around.
					if (currentFrameIndex - m_startFrame >= (uint)(m_delayWeeks << 12)) {
						obj.m_progress = m_requirePassedLimit + num3 + (m_delayWeeks << 12);
						obj.m_passedCount = 1;
					} else {
						// While waiting, progress is the score plus the frames elapsed, so it
						// rises steadily toward the value stored at the pass.
						num4 += currentFrameIndex - m_startFrame;
						obj.m_progress = num4;
						obj.m_passedCount = 0;
					}
				} else {
					obj.m_progress = num4;
					obj.m_passedCount = 1;
				}
			}
		}
		return obj;
	}

	public override void ResetWrittenStatus() {
		base.ResetWrittenStatus();
		if (m_requirePassed != null) {
			for (var i = 0; i < m_requirePassed.Length; i++) {
				m_requirePassed[i].ResetWrittenStatus();
			}
		}
		if (m_forbidPassed != null) {
			for (var i = 0; i < m_forbidPassed.Length; i++) {
				m_forbidPassed[i].ResetWrittenStatus();
			}
		}
	}

	public override void ResetImpl(int maxPassCount, bool directReference, bool onlyUnwritten) {
		base.ResetImpl(maxPassCount, directReference, onlyUnwritten);
		// m_startFrame is kept only when the reset is limited to unwritten data and this milestone
		// has been written.
		if (!m_written || !onlyUnwritten) {
			m_startFrame = 0;
		}

		if (m_requirePassed != null) {
			for (var i = 0; i < m_requirePassed.Length; i++) {
				m_requirePassed[i].ResetImpl(m_maxPassedCount, false, onlyUnwritten);
			}
		}
		if (m_forbidPassed != null) {
			for (var i = 0; i < m_forbidPassed.Length; i++) {
				m_forbidPassed[i].ResetImpl(m_maxPassedCount, false, onlyUnwritten);
			}
		}
	}

	public override float GetProgress() {
		var tp = m_data;
		if (tp == null) return 0f;
		if (tp.m_passedCount != 0) return 1f;
		// Averages the progress of the visible required children. Any visible forbidden child at
		// full progress drops the sum to 0.
		var progress = 0f;
		var count = 0f;
		if (m_requirePassed != null) {
			for (int i = 0; i < m_requirePassed.Length; i++) {
				if (!m_requirePassed[i].m_hidden) {
					progress += m_requirePassed[i].GetProgress();
					count++;
				}
			}
		}
		if (m_forbidPassed != null) {
			for (int i = 0; i < m_forbidPassed.Length; i++) {
				if (!m_forbidPassed[i].m_hidden && m_forbidPassed[i].GetProgress() == 1f) {
					progress = 0f;
				}
			}
		}
		if (count != 0f) {
			progress /= count;
		}
		if (m_delayWeeks != 0) {
			var f = m_startFrame;
			// With a delay, the result is capped by the fraction of the wait elapsed on the
			// reference frame. Before the wait starts, that fraction is 0.
			var currentFrameIndex = Singleton<SimulationManager>.instance.m_referenceFrameIndex;
			if (f == 0u) {
				f = currentFrameIndex;
			}
			var totalWait = (float)(currentFrameIndex - f) / (m_delayWeeks << 12);
			progress = Mathf.Min(progress, Mathf.Clamp01(totalWait));
		}
		return progress;
	}

	public class CombinedData : Data {
		public Data[] m_requirePassed;
		public Data[] m_forbidPassed;
		public uint m_startFrame;

		public override void Serialize(DataSerializer s) {
			base.Serialize(s);
			s.WriteObjectArray(m_requirePassed);
			s.WriteObjectArray(m_forbidPassed);
			s.WriteUInt32(m_startFrame);
		}

		public override void Deserialize(DataSerializer s) {
			base.Deserialize(s);
			m_requirePassed = s.ReadObjectArray<Data>();
			m_forbidPassed = s.ReadObjectArray<Data>();
			// Data written before serializer version 141 has no start frame, so it loads with the
			// wait not started.
			if (s.version >= 141u) {
				m_startFrame = s.ReadUInt32();
			} else {
				m_startFrame = 0;
			}
		}

		public override void AfterDeserialize(DataSerializer s) {
			base.AfterDeserialize(s);
		}
	}
}
