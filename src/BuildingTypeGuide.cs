/*
 * Ties a guide hint to one building prefab. The nested activation info puts the prefab's name into
 * the guide's name and tag patterns, its thumbnail into the icon pattern, and its localized title
 * into text patterns. Activate wraps the building in that info and passes it to the base Activate,
 * but only when a building is given and CanActivate allows it.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;

// A hint about a kind of building (one not used yet, say); the building's name fills the texts.
public class BuildingTypeGuide : GuideTriggerBase
{
	public class BuildingTypeActivationInfo : ActivationInfo
	{
		protected BuildingInfo m_buildingInfo;

		public BuildingTypeActivationInfo(GuideInfo guideInfo, BuildingInfo buildingInfo) : base(guideInfo)
		{
			m_buildingInfo = buildingInfo;
		}

		public override string GetName()
		{
			return StringUtils.SafeFormat(m_guideInfo.m_name, PrefabCollection<BuildingInfo>.PrefabName((uint)m_buildingInfo.m_prefabDataIndex));
		}

		public override string GetIcon()
		{
			return StringUtils.SafeFormat(m_guideInfo.m_icon, m_buildingInfo.m_Thumbnail);
		}

		public override string FormatText(string pattern)
		{
			string name = PrefabCollection<BuildingInfo>.PrefabName((uint)m_buildingInfo.m_prefabDataIndex);
			// Unlike GetName and GetTag, text patterns get the localized BUILDING_TITLE of the
			// prefab name rather than the raw name.
			return StringUtils.SafeFormat(pattern, Locale.Get("BUILDING_TITLE", name));
		}

		public override IUITag GetTag()
		{
			string tag = StringUtils.SafeFormat(m_guideInfo.m_tag, PrefabCollection<BuildingInfo>.PrefabName((uint)m_buildingInfo.m_prefabDataIndex));
			return MonoTutorialTag.Find(tag);
		}
	}

	public void Activate(GuideInfo guideInfo, BuildingInfo buildingInfo)
	{
		if ((object)buildingInfo != null && CanActivate(guideInfo))
		{
			Activate(guideInfo, new BuildingTypeActivationInfo(guideInfo, buildingInfo));
		}
	}
}
