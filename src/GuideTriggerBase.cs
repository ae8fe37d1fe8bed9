/*
 * Tracks when a tutorial guide may be shown, and saves that state. A subclass calls CanActivate
 * for each event. Once it reports ready, the subclass builds an ActivationInfo and calls Activate,
 * which schedules the repeat and hands both to GuideManager. Deactivate clears the pending
 * schedule, Disable blocks all later activation, and Serialize and Deserialize write and read the
 * five fields in the same order.
 */
using System.Collections; // for IEnumerator
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;

public class GuideTriggerBase : IDataContainer {
	/// <summary>
	/// Supplies the name, icon, text and UI tag for an activated guide; these defaults return the
	/// GuideInfo values unchanged, and subclasses format them with their own subject.
	/// </summary>
	public class ActivationInfo {
		protected ActivationInfo(GuideInfo guideInfo) {
			m_guideInfo = guideInfo;
		}

		public virtual string GetName() {
			return m_guideInfo.m_name;
		}

		public virtual string GetIcon() {
			return m_guideInfo.m_icon;
		}

		public virtual string FormatText(string pattern) {
			return pattern;
		}

		public virtual IUITag GetTag() {
			return MonoTutorialTag.Find(m_guideInfo.m_tag);
		}

		protected GuideInfo m_guideInfo;
	}

	/// <summary>
	/// Once the early checks pass, every call counts one occurrence, capped at 255, even when the
	/// result is false. The due point only moves earlier and is never set before m_nextRepeat. With
	/// GameWeeks, a delay of 2 at frame 1000 gives 1000 + 2*4096 = 9192, which rises to 10000 if
	/// m_nextRepeat is 10000. The result is true once the current value reaches the due point, the
	/// display limit (0 means unlimited) is not hit, and GuideManager agrees.
	/// </summary>
	protected bool CanActivate(GuideInfo guideInfo) {
		if (guideInfo != null && !m_disabled) {
			if (!Singleton<LoadingManager>.instance.m_simulationDataLoaded) {
				return false;
			}

			if (Singleton<SimulationManager>.instance.ForcedSimulationPaused) {
				return false;
			}

			if (m_activationCount < 255) {
				m_activationCount++;
			}

			uint current;
			uint active;
			switch (guideInfo.m_delayType) {
				case GuideInfo.Delay.GameWeeks:
					current = Singleton<SimulationManager>.instance.m_currentFrameIndex;
					active = current + (uint)(guideInfo.m_displayDelay << 12);
					break;
				case GuideInfo.Delay.RealSeconds:
					current = Singleton<SimulationManager>.instance.m_currentTickIndex;
					active = current + (uint)(guideInfo.m_displayDelay * 60);
					break;
				case GuideInfo.Delay.OccurrenceCount:
					current = m_activationCount;
					active = current + (uint)guideInfo.m_displayDelay;
					break;
				default:
					current = 0;
					active = 1;
					break;
			}

			if (active < m_nextRepeat) {
				active = m_nextRepeat;
			}

			if (m_activationFrame == 0 || active < m_activationFrame) {
				m_activationFrame = active;
			}

			if (m_activationFrame <= current && (
				guideInfo.m_maxDisplayCount == 0 || m_displayCount < guideInfo.m_maxDisplayCount) && 
				Singleton<GuideManager>.instance.CanActivate(guideInfo)) {
				return true;
			}
		}
		return false;
	}
	protected void Activate(GuideInfo guideInfo, ActivationInfo activationInfo) {
		if (m_displayCount < 255) {
			m_displayCount++;
		}
		switch (guideInfo.m_delayType) {
			case GuideInfo.Delay.GameWeeks:
				// The repeat is measured from the scheduled frame rather than the current one; for
				// OccurrenceCount it is an absolute count, which matches the count reset below.
				m_nextRepeat = m_activationFrame + (uint)(guideInfo.m_repeatDelay << 12);
				break;
			case GuideInfo.Delay.RealSeconds:
				m_nextRepeat = m_activationFrame + (uint)(guideInfo.m_repeatDelay * 60);
				break;
			case GuideInfo.Delay.OccurrenceCount:
				m_nextRepeat = (uint)guideInfo.m_repeatDelay;
				break;
		}
		m_activationFrame = 0;
		m_activationCount = 0;
		Singleton<GuideManager>.instance.Activate(this, activationInfo);
	}
	public virtual void Deactivate() {
		m_activationFrame = 0;
		m_activationCount = 0;
		Singleton<GuideManager>.instance.Deactivate(this);
	}
	public virtual void Disable () {
		if (!m_disabled) {
			m_disabled = true;
			Singleton<GuideManager>.instance.Deactivate(this);
		}
	}

	/// <summary>Cause the owner GuideTrigger to be disabled.</summary>
	public IEnumerator Disable_Action () {
		Disable();
		yield return 0;
	}

	public uint m_nextRepeat;
	public uint m_activationFrame;
	public byte m_activationCount;
	public byte m_displayCount;
	public bool m_disabled;

	public virtual bool Validate() {
		return true;
	}
	/// <summary>
	/// Subclasses append their fields after these five, so the write order here must match
	/// Deserialize.
	/// </summary>
	public virtual void Serialize(DataSerializer s) {
		s.WriteUInt32(m_nextRepeat);
		s.WriteUInt32(m_activationFrame);
		s.WriteUInt8(m_activationCount);
		s.WriteUInt8(m_displayCount);
		s.WriteBool(m_disabled);
	}
	public virtual void Deserialize(DataSerializer s) {
		m_nextRepeat = s.ReadUInt32();
		m_activationFrame = s.ReadUInt32();
		m_activationCount = (byte)s.ReadUInt8();
		m_displayCount = (byte)s.ReadUInt8();
		m_disabled = s.ReadBool();
	}
	public virtual void AfterDeserialize(DataSerializer s) {
	}
}
