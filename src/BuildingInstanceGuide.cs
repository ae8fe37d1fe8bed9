/*
 * Keeps a guide hint tied to one building instance. Activate records the building's ID and build
 * index, Validate checks that both still match a live building, and the nested ActivationInfo
 * builds the hint's name, icon and text from that building's prefab. Deactivate and Disable clear
 * the stored pair, and Serialize and Deserialize carry it in saves.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using UnityEngine;

// A hint about one building; it holds the building's build index to notice when the building is
// gone or replaced.
public class BuildingInstanceGuide : GuideTriggerBase
{
	/// <summary>
	/// Looks up the building's prefab on every call, so the name, icon and text follow whatever
	/// building currently occupies the stored slot.
	/// </summary>
	public class BuildingInstanceActivationInfo : ActivationInfo
	{
		protected ushort m_buildingID;

		public BuildingInstanceActivationInfo(GuideInfo guideInfo, ushort buildingID) : base(guideInfo)
		{
			m_buildingID = buildingID;
		}

		public override string GetName()
		{
			BuildingInfo info = Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_buildingID].Info;
			return StringUtils.SafeFormat(m_guideInfo.m_name, PrefabCollection<BuildingInfo>.PrefabName((uint)info.m_prefabDataIndex));
		}

		public override string GetIcon()
		{
			BuildingInfo info = Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_buildingID].Info;
			return StringUtils.SafeFormat(m_guideInfo.m_icon, info.m_Thumbnail);
		}

		public override string FormatText(string pattern)
		{
			BuildingInfo info = Singleton<BuildingManager>.instance.m_buildings.m_buffer[m_buildingID].Info;
			string name = PrefabCollection<BuildingInfo>.PrefabName((uint)info.m_prefabDataIndex);
			// The pattern gets the localized title, while GetName passes the raw prefab name.
			return StringUtils.SafeFormat(pattern, Locale.Get("BUILDING_TITLE", name));
		}

		public override IUITag GetTag()
		{
			return new BuildingTutorialTag(m_buildingID);
		}
	}

	public uint m_buildIndex;

	public ushort m_buildingID;

	public void Activate(GuideInfo guideInfo, ushort buildingID)
	{
		// A stored building that is gone makes room for a new one.
		if (m_buildingID != 0 && !Validate())
		{
			Deactivate();
		}
		// A still-valid hint about another building wins, so this call is ignored rather than
		// moving the hint.
		if (m_buildingID != 0 && m_buildingID != buildingID)
		{
			return;
		}
		// The ID and build index are stored even when the hint is not shown yet, so a later call
		// for the same building can still show it.
		m_buildingID = buildingID;
		m_buildIndex = Singleton<BuildingManager>.instance.m_buildings.m_buffer[buildingID].m_buildIndex;
		if (CanActivate(guideInfo))
		{
			Vector3 position = Singleton<BuildingManager>.instance.m_buildings.m_buffer[buildingID].m_position;
			// The hint is shown only while the building's position intersects the current
			// simulation view.
			if (Singleton<SimulationManager>.instance.m_simulationView.Intersect(position, -10f))
			{
				Activate(guideInfo, CreateActivationInfo(guideInfo, buildingID));
			}
		}
	}

	protected virtual ActivationInfo CreateActivationInfo(GuideInfo guideInfo, ushort buildingID)
	{
		return new BuildingInstanceActivationInfo(guideInfo, buildingID);
	}

	// Takes the hint back when it is about this building (or, with anyBuilding, whatever it is
	// about).
	public void Deactivate(ushort buildingID, bool anyBuilding)
	{
		if (anyBuilding || m_buildingID == buildingID)
		{
			Deactivate();
		}
	}

	public override void Deactivate()
	{
		m_buildingID = 0;
		m_buildIndex = 0u;
		base.Deactivate();
	}

	public override void Disable()
	{
		m_buildingID = 0;
		m_buildIndex = 0u;
		base.Disable();
	}

	public override bool Validate()
	{
		if (m_buildingID == 0)
		{
			return false;
		}
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		// The slot must have Created set and Deleted clear.
		if ((buildingManager.m_buildings.m_buffer[m_buildingID].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) != Building.Flags.Created)
		{
			return false;
		}
		// A freed slot can be reused by a new building, and a different build index reveals that,
		// so the hint does not pass to the newcomer.
		if (buildingManager.m_buildings.m_buffer[m_buildingID].m_buildIndex != m_buildIndex)
		{
			return false;
		}
		return base.Validate();
	}

	public override void Serialize(DataSerializer s)
	{
		base.Serialize(s);
		// The order must match Deserialize: base data, then the build index, then the ID.
		s.WriteUInt32(m_buildIndex);
		s.WriteUInt16(m_buildingID);
	}

	public override void Deserialize(DataSerializer s)
	{
		base.Deserialize(s);
		m_buildIndex = s.ReadUInt32();
		m_buildingID = (ushort)s.ReadUInt16();
	}
}
