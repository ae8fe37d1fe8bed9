/*
 * Shows a guide about a network prefab type rather than an instance. The activation info
 * substitutes the prefab's name, thumbnail or localized title into the GuideInfo patterns.
 */
using ColossalFramework;
using ColossalFramework.Globalization;

public class NetTypeGuide : GuideTriggerBase {
	public class NetTypeActivationInfo : ActivationInfo {
		public NetTypeActivationInfo(GuideInfo guideInfo, NetInfo netInfo) : base(guideInfo) {
			m_netInfo = netInfo;
		}

		public override string GetName() {
			string pattern = m_guideInfo.m_name;
			string value = PrefabCollection<NetInfo>.PrefabName((uint)m_netInfo.m_prefabDataIndex);
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string GetIcon() {
			string pattern = m_guideInfo.m_icon;
			string value = m_netInfo.m_Thumbnail;
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string FormatText(string pattern) {
			string value1 = PrefabCollection<NetInfo>.PrefabName((uint)m_netInfo.m_prefabDataIndex);
			string value2 = Locale.Get("NET_TITLE", value1);
			return StringUtils.SafeFormat(pattern, value2);
		}

		/// <summary>
		/// The tag name is the GuideInfo tag formatted with the prefab name before the lookup.
		/// </summary>
		public override IUITag GetTag() {
			string text = m_guideInfo.m_tag;
			string value = PrefabCollection<NetInfo>.PrefabName((uint)m_netInfo.m_prefabDataIndex);
			text = StringUtils.SafeFormat(text, value);
			return MonoTutorialTag.Find(text);
		}

		protected NetInfo m_netInfo;
	}
	/// <summary>
	/// CanActivate runs before the prefab index check, so an event with index -1 still counts
	/// toward the occurrence delay but never activates.
	/// </summary>
	public void Activate(GuideInfo guideInfo, NetInfo netInfo) {
		if (CanActivate(guideInfo) && netInfo.m_prefabDataIndex != -1) {
			ActivationInfo activationInfo = new NetTypeActivationInfo(guideInfo, netInfo);
			Activate(guideInfo, activationInfo);
		}
	}
}
