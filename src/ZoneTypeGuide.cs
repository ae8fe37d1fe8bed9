/*
 * Shows a guide about a zone type. The activation info formats each GuideInfo pattern with the
 * zone's enum name.
 */
using ColossalFramework;

public class ZoneTypeGuide : GuideTriggerBase {
	public class ZoneTypeActivationInfo : ActivationInfo {
		public ZoneTypeActivationInfo(GuideInfo guideInfo, ItemClass.Zone zone) : base(guideInfo) {
			m_zone = zone;
		}

		public override string GetName() {
			string pattern = m_guideInfo.m_name;
			string value = m_zone.ToString();
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string GetIcon() {
			string pattern = m_guideInfo.m_icon;
			string value = m_zone.ToString();
			return StringUtils.SafeFormat(pattern, value);
		}

		/// <summary>
		/// The text uses the ZONING_TITLE localization of the zone's enum name, while the name,
		/// icon and tag use the raw name.
		/// </summary>
		public override string FormatText(string pattern) {
			string value1 = m_zone.ToString();
			string value2 = ColossalFramework.Globalization.Locale.Get("ZONING_TITLE", value1);
			return StringUtils.SafeFormat(pattern, value2);
		}

		public override IUITag GetTag() {
			string text = m_guideInfo.m_tag;
			string value = m_zone.ToString();
			text = StringUtils.SafeFormat(text, value);
			return MonoTutorialTag.Find(text);
		}

		protected ItemClass.Zone m_zone;
	}
	/// <summary>
	/// None, Unzoned and Distant never activate, although CanActivate has already counted the
	/// event.
	/// </summary>
	public void Activate(GuideInfo guideInfo, ItemClass.Zone zone) {
		if (CanActivate(guideInfo) && zone != ItemClass.Zone.None && zone != ItemClass.Zone.Unzoned &&
			zone != ItemClass.Zone.Distant) {
			ActivationInfo activationInfo = new ZoneTypeActivationInfo(guideInfo, zone);
			Activate(guideInfo, activationInfo);
		}
	}
}
