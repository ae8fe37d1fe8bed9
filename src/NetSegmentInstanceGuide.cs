/*
 * Ties a guide to one network segment, recorded by ID and build index. Activate drops a segment
 * that no longer validates, then adopts the given one. The guide is shown only when the base
 * timing check passes and the segment's midpoint passes the simulation view test. The activation
 * info reads the segment's current prefab for the name, icon and text.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

public class NetSegmentInstanceGuide : GuideTriggerBase {
	public class NetSegmentInstanceActivationInfo : ActivationInfo {
		public NetSegmentInstanceActivationInfo(GuideInfo guideInfo, ushort segmentID) : base(guideInfo) {
			m_segmentID = segmentID;
		}

		/// <summary>
		/// Looks up the segment's Info on each call, so the name, icon and text follow its current
		/// prefab.
		/// </summary>
		public override string GetName() {
			NetInfo info = Singleton<NetManager>.instance.m_segments.m_buffer[m_segmentID].Info;
			string pattern = m_guideInfo.m_name;
			string value = PrefabCollection<NetInfo>.PrefabName((uint)info.m_prefabDataIndex);
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string GetIcon() {
			NetInfo info = Singleton<NetManager>.instance.m_segments.m_buffer[m_segmentID].Info;
			string pattern = m_guideInfo.m_icon;
			string value = info.m_Thumbnail;
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string FormatText(string pattern) {
			NetInfo info = Singleton<NetManager>.instance.m_segments.m_buffer[m_segmentID].Info;
			string value1 = PrefabCollection<NetInfo>.PrefabName((uint)info.m_prefabDataIndex);
			string value2 = Locale.Get("NET_TITLE", value1);
			return StringUtils.SafeFormat(pattern, value2);
		}

		public override IUITag GetTag() {
			return new NetSegmentTutorialTag(m_segmentID);
		}

		protected ushort m_segmentID;
	}
	public uint m_buildIndex;
	public ushort m_segmentID;

	/// <summary>
	/// A tracked segment that fails validation is dropped first; a different segment that still
	/// validates stays tracked unless ignoreID is set, in which case it is replaced.
	/// </summary>
	public void Activate(GuideInfo guideInfo, ushort segmentID, bool ignoreID) {
		if (m_segmentID != 0 && !Validate()) {
			Deactivate();
		}
		if (m_segmentID == 0 || m_segmentID == segmentID || ignoreID) {
			NetManager instance = Singleton<NetManager>.instance;
			m_segmentID = segmentID;
			m_buildIndex = instance.m_segments.m_buffer[m_segmentID].m_buildIndex;
			if (CanActivate(guideInfo)) {
				ushort startNode = instance.m_segments.m_buffer[m_segmentID].m_startNode;
				ushort endNode = instance.m_segments.m_buffer[m_segmentID].m_endNode;
				Vector3 position = instance.m_nodes.m_buffer[startNode].m_position;
				Vector3 position2 = instance.m_nodes.m_buffer[endNode].m_position;
				// The visibility test uses the midpoint of the two end nodes: a start of (0,0,0)
				// and an end of (100,0,40) give (50,0,20).
				Vector3 position3 = (position + position2) * 0.5f;
				if (Singleton<SimulationManager>.instance.m_simulationView.Intersect(position3, -10f)) {
					ActivationInfo activationInfo = new NetSegmentInstanceActivationInfo(guideInfo, segmentID);
					Activate(guideInfo, activationInfo);
				}
			}
		}
	}
	public override void Deactivate() {
		m_segmentID = 0;
		m_buildIndex = 0;
		base.Deactivate();
	}

	public override void Disable () {
		m_segmentID = 0;
		m_buildIndex = 0;
		base.Disable();
	}

	/// <summary>
	/// Fails for ID 0, an unused slot, or a build index that differs from the one recorded when the
	/// segment was adopted.
	/// </summary>
	public override bool Validate() {
		if (m_segmentID == 0) {
			return false;
		}
		NetManager instance = Singleton<NetManager>.instance;
		if (instance.m_segments.m_buffer[m_segmentID].m_flags == NetSegment.Flags.None) {
			return false;
		}
		if (instance.m_segments.m_buffer[m_segmentID].m_buildIndex != m_buildIndex) {
			return false;
		}
		return base.Validate();
	}
	/// <summary>
	/// Appends the build index and then the segment ID after the base fields; Deserialize must read
	/// them in the same order.
	/// </summary>
	public override void Serialize(DataSerializer s) {
		base.Serialize(s);

		s.WriteUInt32(m_buildIndex);
		s.WriteUInt16(m_segmentID);
	}
	public override void Deserialize(DataSerializer s) {
		base.Deserialize(s);

		m_buildIndex = s.ReadUInt32();
		m_segmentID = (ushort)s.ReadUInt16();
	}

	public override void AfterDeserialize(DataSerializer s) {
		base.AfterDeserialize(s);
	}
}
