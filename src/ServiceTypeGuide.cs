/*
 * Shows a guide about a city service type. The activation info formats every GuideInfo pattern
 * with the service's name.
 */
using ColossalFramework;
using ColossalFramework.Globalization;

public class ServiceTypeGuide : GuideTriggerBase {
	public class ServiceTypeActivationInfo : ActivationInfo {
		public ServiceTypeActivationInfo(GuideInfo guideInfo, ItemClass.Service service) : base(guideInfo) {
			m_service = service;
		}

		public override string GetName() {
			string pattern = m_guideInfo.m_name;
			string value = m_service.Name();
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string GetIcon() {
			string pattern = m_guideInfo.m_icon;
			string value = m_service.Name();
			return StringUtils.SafeFormat(pattern, value);
		}

		public override string FormatText(string pattern) {
			string value = m_service.Name();
			return StringUtils.SafeFormat(pattern, value);
		}

		/// <summary>
		/// All four members format their pattern with the service's Name(); only GetTag then looks
		/// the result up as a tag.
		/// </summary>
		public override IUITag GetTag() {
			string text = m_guideInfo.m_tag;
			string value = m_service.Name();
			text = StringUtils.SafeFormat(text, value);
			return MonoTutorialTag.Find(text);
		}

		protected ItemClass.Service m_service;
	}
	/// <summary>
	/// None is rejected only after CanActivate has already counted the event.
	/// </summary>
	public void Activate(GuideInfo guideInfo, ItemClass.Service service) {
		if (CanActivate(guideInfo) && service != ItemClass.Service.None) {
			ActivationInfo activationInfo = new ServiceTypeActivationInfo(guideInfo, service);
			Activate(guideInfo, activationInfo);
		}
	}
}
