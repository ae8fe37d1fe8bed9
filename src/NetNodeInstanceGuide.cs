/*
 * Ties a guide to one network node, recorded by ID, build index and a problem mask. Activate first
 * drops a node that no longer validates, then adopts the given one. The guide is shown only when
 * the base timing check passes and the node's position passes the simulation view test. The
 * activation info then reads the node's current prefab for the name, icon and text.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

public class NetNodeInstanceGuide : GuideTriggerBase {
	public class NetNodeInstanceActivationInfo : ActivationInfo {
		public NetNodeInstanceActivationInfo(GuideInfo guideInfo, ushort nodeID) : base(guideInfo) {
			m_nodeID = nodeID;
		}

		/// <summary>
		/// Reads the node's Info on every call, so the result follows the node's current prefab,
		/// not the one it had at activation.
		/// </summary>
		public override string GetName() {
			NetInfo info = Singleton<NetManager>.instance.m_nodes.m_buffer[m_nodeID].Info;
			string pattern = m_guideInfo.m_name;
			string value = PrefabCollection<NetInfo>.PrefabName((uint)info.m_prefabDataIndex);
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string GetIcon() {
			NetInfo info = Singleton<NetManager>.instance.m_nodes.m_buffer[m_nodeID].Info;
			string pattern = m_guideInfo.m_icon;
			string value = info.m_Thumbnail;
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string FormatText(string pattern) {
			NetInfo info = Singleton<NetManager>.instance.m_nodes.m_buffer[m_nodeID].Info;
			string value1 = PrefabCollection<NetInfo>.PrefabName((uint)info.m_prefabDataIndex);
			string value2 = Locale.GetUnchecked("NET_TITLE", value1);
			return StringUtils.SafeFormat(pattern, value2);
		}

		public override IUITag GetTag() {
			return new NetNodeTutorialTag(m_nodeID);
		}

		protected ushort m_nodeID;
	}
	public Notification.Problem m_problems;
	public uint m_buildIndex;
	public ushort m_nodeID;

	/// <summary>
	/// A tracked node that still validates is kept unless ignoreID is set; a different nodeID then
	/// changes nothing, not even the base counters.
	/// </summary>
	public void Activate(GuideInfo guideInfo, ushort nodeID, Notification.Problem problems, bool ignoreID) {
		if (m_nodeID != 0 && !Validate()) {
			Deactivate();
		}
		if (m_nodeID == 0 || m_nodeID == nodeID || ignoreID) {
			NetManager instance = Singleton<NetManager>.instance;
			m_nodeID = nodeID;
			m_buildIndex = instance.m_nodes.m_buffer[m_nodeID].m_buildIndex;
			m_problems = problems;
			if (CanActivate(guideInfo)) {
				Vector3 position = instance.m_nodes.m_buffer[m_nodeID].m_position;
				if (Singleton<SimulationManager>.instance.m_simulationView.Intersect(position, -10f)) {
					ActivationInfo activationInfo = new NetNodeInstanceActivationInfo(guideInfo, nodeID);
					Activate(guideInfo, activationInfo);
				}
			}
		}
	}
	public override void Deactivate() {
		m_nodeID = 0;
		m_buildIndex = 0;
		m_problems = Notification.Problem.None;
		base.Deactivate();
	}

	public override void Disable () {
		m_nodeID = 0;
		m_buildIndex = 0;
		m_problems = Notification.Problem.None;
		base.Disable();
	}

	/// <summary>
	/// The node slot must be in use, have the recorded build index and still carry every recorded
	/// problem bit. With m_problems A|B and the node showing only A, the mask gives A, which
	/// differs, so validation fails.
	/// </summary>
	public override bool Validate() {
		if (m_nodeID == 0) {
			return false;
		}
		NetManager instance = Singleton<NetManager>.instance;
		if (instance.m_nodes.m_buffer[m_nodeID].m_flags == NetNode.Flags.None) {
			return false;
		}
		if (instance.m_nodes.m_buffer[m_nodeID].m_buildIndex != m_buildIndex) {
			return false;
		}
		if ((instance.m_nodes.m_buffer[m_nodeID].m_problems & m_problems) != m_problems) {
			return false;
		}
		return base.Validate();
	}
	public override void Serialize(DataSerializer s) {
		base.Serialize(s);

		s.WriteULong64((ulong)m_problems);
		s.WriteUInt32(m_buildIndex);
		s.WriteUInt16(m_nodeID);
	}
	public override void Deserialize(DataSerializer s) {
		base.Deserialize(s);

		if (s.version >= 221 &&
			Singleton<SimulationManager>.instance.m_metaData.m_saveAppVersion >=
			BuildConfig.MakeVersionNumber(1, 3, 0, BuildConfig.ReleaseType.Prototype, 1,
				BuildConfig.BuildType.Unknown)) {
			m_problems = (Notification.Problem) s.ReadULong64();
		} else {
			// Older data stores problems in 32 bits. Bits 30 and 31 move to 62 and 63 and the rest
			// stay in place, so 0xC0000005 becomes 0xC000000000000005.
			ulong uint32 = s.ReadUInt32();
			uint32 = ((uint32 & 0xC0000000UL) << 32) | (uint32 & 0x3FFFFFFFUL);
			m_problems = (Notification.Problem) uint32;
		}
		m_buildIndex = s.ReadUInt32();
		m_nodeID = (ushort)s.ReadUInt16();
	}

	public override void AfterDeserialize(DataSerializer s) {
		base.AfterDeserialize(s);
	}
}
