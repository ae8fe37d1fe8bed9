/*
 * Counts how many buildings of a chosen service, sub-service and level exist, and turns that count
 * into a milestone result and display text. A sub-service or level of None accepts any value.
 * CheckPassed scans the building manager's per-service lists and stores the count, capped at
 * m_targetCount, in the milestone data. GetProgressInfo and GetProgress only read that stored
 * value and never recount. Serialize and Deserialize persist the configuration fields in one fixed
 * order.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using System.Collections.Generic;
using UnityEngine;

public class BuildingCountMilestone : MilestoneInfo {
	public ItemClass.Service m_service = ItemClass.Service.Beautification;
	public ItemClass.SubService m_subService;
	public ItemClass.Level m_level = ItemClass.Level.None;
	public bool m_requireDifferentBuildings;
	public int m_targetCount;
	public string m_localizationKey;
	/// <summary>
	/// Scratch set of prefab indices shared by every instance. It is created on first need and
	/// emptied at the end of each count, so one count never sees entries left by another.
	/// </summary>
	public static HashSet<int> m_tempBuildingInfoIndex;

	/// <summary>
	/// The first entry fills totalProgress while its description is still null. A later call
	/// appends a new slot to subProgress instead, growing the buffer first so the write at m_size
	/// stays in bounds.
	/// </summary>
	public override void GetLocalizedProgressImpl(int targetCount, ref ProgressInfo totalProgress, FastList<ProgressInfo> subProgress) {
		if (totalProgress.m_description == null) {
			GetProgressInfo(ref totalProgress);
		} else {
			subProgress.EnsureCapacity(subProgress.m_size + 1);
			GetProgressInfo(ref subProgress.m_buffer[subProgress.m_size]);
			subProgress.m_size++;
		}
	}

	public override GeneratedString GetDescriptionImpl(int targetCount) {
		return new GeneratedString.Format(
			new GeneratedString.Locale("MILESTONE_BUILDING_COUNT_DESC", m_localizationKey),
			new GeneratedString.Long(m_targetCount));
	}

	private void GetProgressInfo(ref ProgressInfo info) {
		var data = m_data;
		var progress = 0L;

		info.m_min = 0f;
		info.m_max = m_targetCount;
		if (data != null) {
			info.m_passed = data.m_passedCount != 0;
			info.m_current = data.m_progress;
			progress = data.m_progress;
		} else {
			info.m_passed = false;
			info.m_current = 0f;
			progress = 0L;
		}
		// Only the displayed number is capped; m_current keeps the stored value.
		if (progress > m_targetCount) {
			progress = m_targetCount;
		}
		info.m_description = StringUtils.SafeFormat(Locale.Get("MILESTONE_BUILDING_COUNT_DESC", m_localizationKey), m_targetCount);
		info.m_progress = StringUtils.SafeFormat(Locale.Get("MILESTONE_BUILDING_COUNT_PROG", m_localizationKey), progress, m_targetCount);
		if (info.m_prefabs != null) {
			info.m_prefabs.Clear();
		}
	}

	public override Data CheckPassed(bool forceUnlock, bool forceRelock) {
		var info = GetData();

		// Once this milestone has passed, it keeps its stored result and skips the scan unless it
		// can relock.
		if (info.m_passedCount != 0 && !m_canRelock) {
			return info;
		}
		if (forceUnlock) {
			info.m_progress = m_targetCount;
			// Max keeps an existing pass count that is above one rather than lowering it.
			info.m_passedCount = Mathf.Max(1, info.m_passedCount);
		} else if (forceRelock) {
			info.m_progress = 0;
			info.m_passedCount = 0;
		} else {
			var buildingManager = Singleton<BuildingManager>.instance;
			var num = 0;

			if (m_requireDifferentBuildings && m_tempBuildingInfoIndex == null) {
				m_tempBuildingInfoIndex = new HashSet<int>();
			}
			ItemClass.Service serviceFrom;
			ItemClass.Service serviceTo;
			uint serviceMask;
			// Service None scans every service from Road to Disaster whose bit is set in the fixed
			// mask. Any other service sets only its own bit, so the loop visits just that service.
			if (m_service == ItemClass.Service.None) {
				serviceFrom = ItemClass.Service.Road;
				serviceTo = ItemClass.Service.Disaster;
				serviceMask = 1961472u;
			} else {
				serviceFrom = m_service;
				serviceTo = m_service;
				serviceMask = 1u << (int)m_service;
			}
			for (var serviceIndex = serviceFrom; serviceIndex <= serviceTo; serviceIndex++) {
				if ((serviceMask & (1u << (int)serviceIndex)) != 0) {
					var serviceBuildings = buildingManager.GetServiceBuildings(serviceIndex);
					for (var i = 0; i < serviceBuildings.m_size; i++) {
						var buildingId = serviceBuildings.m_buffer[i];
						var info2 = buildingManager.m_buildings.m_buffer[buildingId].Info;
						// Buildings that have a parent building are skipped, so only top-level
						// buildings count.
						if (info2 != null && buildingManager.m_buildings.m_buffer[buildingId].m_parentBuilding == 0) {
							if (m_subService == ItemClass.SubService.None || info2.m_class.m_subService == m_subService) {
								if (m_level == ItemClass.Level.None || buildingManager.m_buildings.m_buffer[buildingId].m_level == (int)m_level) {
									// With m_requireDifferentBuildings, a second building of an
									// already counted prefab adds nothing. For example, two copies
									// of one prefab plus one other prefab count 2, not 3.
									if (!m_requireDifferentBuildings || !m_tempBuildingInfoIndex.Contains(info2.m_prefabDataIndex)) {
										num++;
										if (m_requireDifferentBuildings) {
											m_tempBuildingInfoIndex.Add(info2.m_prefabDataIndex);
										}
									}
								}
							}
						}
					}
				}
			}
			if (m_requireDifferentBuildings) {
				m_tempBuildingInfoIndex.Clear();
			}
			// Example: a target of 10 with 13 matching buildings stores progress 10 and pass count
			// 1, while 7 buildings store 7 and 0. A target of 0 passes on any normal check, since
			// min(0, n) is 0.
			info.m_progress = Mathf.Min(m_targetCount, num);
			info.m_passedCount = info.m_progress == m_targetCount ? 1 : 0;
		}
		return info;
	}

	/// <summary>
	/// Deserialize must read these fields after the base fields, in exactly this order and with the
	/// same types.
	/// </summary>
	public override void Serialize(DataSerializer s) {
		base.Serialize(s);
		s.WriteInt32((int)m_service);
		s.WriteInt32((int)m_subService);
		s.WriteInt32((int)m_level);
		s.WriteBool(m_requireDifferentBuildings);
		s.WriteInt32(m_targetCount);
		s.WriteUniqueString(m_localizationKey);
	}

	public override void Deserialize(DataSerializer s) {
		base.Deserialize(s);
		m_service = (ItemClass.Service)s.ReadInt32();
		m_subService = (ItemClass.SubService)s.ReadInt32();
		m_level = (ItemClass.Level)s.ReadInt32();
		m_requireDifferentBuildings = s.ReadBool();
		m_targetCount = s.ReadInt32();
		m_localizationKey = s.ReadUniqueString();
	}

	public override float GetProgress() {
		var tp = m_data;
		if (tp == null) return 0f;
		if (tp.m_passedCount != 0) return 1f;
		var progress = 1f;
		// With a zero target, existing unpassed data reads as complete.
		if (m_targetCount != 0) {
			progress = Mathf.Min(progress, Mathf.Clamp01((float)tp.m_progress / (float)m_targetCount));
		}
		return progress;
	}
}
