/*
 * Pops up a notice when a milestone unlocks a park or industry area level, listing the buildings
 * and props it unlocks and offering a button that opens the matching area's info panel. OnEnable
 * subscribes OnMilestoneUnlocked to UnlockManager and OnDisable removes it. The handler sets
 * m_isPark, fills the item list and park button, then pauses the simulation and fades the panel
 * in. m_isPark later decides which hide option the checkbox writes and which world info panel the
 * button opens.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public class ParkAreaUnlockingPanel : ToolsModifierControl
{
	[SerializeField]
	public float m_ShowHideTime = 0.15f;

	private UILabel m_levelBonusLabel;

	/// <summary>
	/// Substrings matched against milestone names; any one match makes the name a park-area
	/// milestone.
	/// </summary>
	private readonly string[] kParkAreaKeyWords = new string[4] { "Amusement Park Requirements", "City Park Requirements", "Zoo Requirements", "Nature Reserve Requirements" };

	/// <summary>
	/// Same test as above, for industry-area milestones.
	/// </summary>
	private readonly string[] kIndustryAreaKeyWords = new string[4] { "Ore Requirements", "Forestry Requirements", "Farming Requirements", "Oil Requirements" };

	private UITemplateList<UIComponent> m_UnlockedItems;

	private UIButton m_ParkButton;

	private UILabel m_ParkLabel;

	private UICheckBox m_DontShowAgain;

	/// <summary>
	/// True for a park-area notice and false for an industry one; set by OnMilestoneUnlocked before
	/// the panel is shown.
	/// </summary>
	private bool m_isPark;

	private UISprite m_parkTitleImage;

	private UISprite m_industryTitleImage;

	private UILabel m_dontNotifyLabel;

	/// <summary>
	/// While true, OnMilestoneUnlocked returns at once and no notice is shown.
	/// </summary>
	private bool m_unlockAllIsEnabled;

	private OptionsGameplayPanel m_OptionsGameplayPanel;

	/// <summary>
	/// Looked up lazily from the UI library's OptionsPanel on first use and cached, so that panel
	/// must exist by the time a milestone or checkbox event arrives.
	/// </summary>
	private OptionsGameplayPanel optionsGameplayPanel
	{
		get
		{
			if ((UnityEngine.Object)m_OptionsGameplayPanel == (UnityEngine.Object)null)
			{
				OptionsMainPanel optionsMainPanel = UIView.library.Get<OptionsMainPanel>("OptionsPanel");
				m_OptionsGameplayPanel = optionsMainPanel.GetComponentInChildren<OptionsGameplayPanel>();
			}
			return m_OptionsGameplayPanel;
		}
	}

	private void Awake()
	{
		m_levelBonusLabel = Find<UILabel>("LevelBonusLabel");
		m_UnlockedItems = new UITemplateList<UIComponent>(Find<UIScrollablePanel>("UnlockedItemsContainer"), "UnlockedParkAreaItemTemplate");
		m_ParkButton = Find<UIButton>("ParkButton");
		m_ParkButton.eventClick += OnParkButtonClicked;
		m_ParkLabel = Find<UILabel>("ParkButtonLabel");
		m_DontShowAgain = Find<UICheckBox>("StopBotheringMe");
		m_DontShowAgain.eventCheckChanged += OnCheckChanged;
		m_parkTitleImage = Find<UISprite>("ImageParklife");
		m_industryTitleImage = Find<UISprite>("ImageIndustry");
		m_dontNotifyLabel = Find<UILabel>("DontNotifyLabel");
	}

	/// <summary>
	/// Stores the checkbox value in the park or the industry hide option, chosen by the mode of the
	/// notice currently shown.
	/// </summary>
	private void OnCheckChanged(UIComponent component, bool value)
	{
		if (m_isPark)
		{
			optionsGameplayPanel.hideParkAreaUnlockingNotifications = value;
		}
		else
		{
			optionsGameplayPanel.hideIndustryAreaUnlockingNotifications = value;
		}
	}

	private void OnParkButtonClicked(UIComponent component, UIMouseEventParameter eventParam)
	{
		// RefreshUnlockingPark stores the park slot as a byte in objectUserData; the same slot
		// indexes the park buffer for the name location passed to the info panel.
		byte parkId = (byte)component.objectUserData;
		InstanceID instanceId = default(InstanceID);
		instanceId.Park = parkId;
		Vector3 nameLocation = Singleton<DistrictManager>.instance.m_parks.m_buffer[parkId].m_nameLocation;
		if (m_isPark)
		{
			WorldInfoPanel.Show<ParkWorldInfoPanel>(nameLocation, instanceId);
		}
		else
		{
			WorldInfoPanel.Show<IndustryWorldInfoPanel>(nameLocation, instanceId);
		}
	}

	private void OnEnable()
	{
		if (Singleton<UnlockManager>.exists)
		{
			Singleton<UnlockManager>.instance.EventMilestoneUnlocked += OnMilestoneUnlocked;
		}
		// Reset before the scan, so the flag reflects the plugin list at each enable.
		m_unlockAllIsEnabled = false;
		foreach (PluginManager.PluginInfo pluginInfo in Singleton<PluginManager>.instance.GetPluginsInfo())
		{
			if (pluginInfo.isBuiltin && pluginInfo.isEnabled && pluginInfo.name == "UnlockAll")
			{
				m_unlockAllIsEnabled = true;
			}
		}
	}

	private void OnDisable()
	{
		if (Singleton<UnlockManager>.exists)
		{
			Singleton<UnlockManager>.instance.EventMilestoneUnlocked -= OnMilestoneUnlocked;
		}
	}

	private void OnMilestoneUnlocked(MilestoneInfo info)
	{
		if (m_unlockAllIsEnabled)
		{
			return;
		}
		// Park keywords are tried first; a non-park name, or a park name whose notices are hidden,
		// falls through to the industry check and returns if that fails too.
		if (!optionsGameplayPanel.hideParkAreaUnlockingNotifications && IsParkAreaMileStone(info.name))
		{
			m_isPark = true;
			m_dontNotifyLabel.text = Locale.Get("PAUNLOCKINGPANEL_DONTSHOWAGAIN");
		}
		else
		{
			if (optionsGameplayPanel.hideIndustryAreaUnlockingNotifications || !IsIndustryAreaMileStone(info.name))
			{
				return;
			}
			m_isPark = false;
			m_dontNotifyLabel.text = Locale.Get("PAUNLOCKINGPANEL_DONTSHOWAGAIN_INDUSTRY");
		}
		// Exactly one title image is visible, matching the chosen mode.
		m_parkTitleImage.isVisible = m_isPark;
		m_industryTitleImage.isVisible = !m_isPark;
		RefreshUnlockedItems(info);
		RefreshUnlockingPark(info);
		Show();
	}

	private void RefreshUnlockingPark(MilestoneInfo currentMilestone)
	{
		// Type and level both come from m_name: for example "City Park 2" gives ParkType.Generic
		// and the level with value 2.
		DistrictPark.ParkType parkType = GetParkType(currentMilestone.m_name);
		DistrictPark.ParkLevel parkLevel = GetParkLevel(currentMilestone.m_name);
		// Scans park slots 1 to 127 for an in-use park (non-zero flags) of that type and level;
		// slot 0 is skipped, and when several match the last one found fills the button.
		for (int i = 1; i < 128; i++)
		{
			if ((int)Singleton<DistrictManager>.instance.m_parks.m_buffer[i].m_flags != 0 && Singleton<DistrictManager>.instance.m_parks.m_buffer[i].m_parkLevel == parkLevel && Singleton<DistrictManager>.instance.m_parks.m_buffer[i].m_parkType == parkType)
			{
				m_ParkButton.objectUserData = (byte)i;
				m_ParkButton.text = Singleton<DistrictManager>.instance.GetParkName(i) + " ";
				UILabel parkLabel = m_ParkLabel;
				string format = Locale.Get("PAUNLOCKINGPANEL_PARKBUTTONLABEL");
				int level = (byte)parkLevel;
				parkLabel.text = StringUtils.SafeFormat(format, level.ToString());
				Singleton<DistrictManager>.instance.m_parks.m_buffer[i].GetProductionFactors(out int efficiency, out int pollution);
				// The bonus line is only for industry areas above Level1.
				bool isVisible = !m_isPark && parkLevel != DistrictPark.ParkLevel.Level1;
				m_levelBonusLabel.isVisible = isVisible;
				if (isVisible)
				{
					// Factors are shown as offsets from 100: efficiency 115 gives -(100-115) = 15,
					// printed "+15", and 90 prints "-10"; pollution 80 gives -20.
					string efficiencyText = StringUtils.SafeFormat(Locale.Get("INDUSTRYPANEL_EFFICIENCY"), (-(100 - efficiency)).ToString("+0;-#"));
					string pollutionText = StringUtils.SafeFormat(Locale.Get("INDUSTRYPANEL_POLLUTION"), -(100 - pollution));
					m_levelBonusLabel.text = StringUtils.SafeFormat(Locale.Get("INDUSTRYUNLOCKINGPANEL_AREABONUSES"), new object[2] { efficiencyText, pollutionText });
				}
			}
		}
	}

	private DistrictPark.ParkLevel GetParkLevel(string milestoneName)
	{
		// Only the final character is read, so levels are single digits; a non-digit ending yields
		// ParkLevel.None.
		char lastChar = milestoneName[milestoneName.Length - 1];
		int result = -1;
		if (int.TryParse(lastChar.ToString(), out result))
		{
			return (DistrictPark.ParkLevel)(byte)result;
		}
		return DistrictPark.ParkLevel.None;
	}

	private DistrictPark.ParkType GetParkType(string milestoneName)
	{
		// Prefixes are tried in this order; a name with none of them maps to ParkType.None.
		if (milestoneName.StartsWith("City Park"))
		{
			return DistrictPark.ParkType.Generic;
		}
		if (milestoneName.StartsWith("Nature Reserve"))
		{
			return DistrictPark.ParkType.NatureReserve;
		}
		if (milestoneName.StartsWith("Amusement Park"))
		{
			return DistrictPark.ParkType.AmusementPark;
		}
		if (milestoneName.StartsWith("Zoo"))
		{
			return DistrictPark.ParkType.Zoo;
		}
		if (milestoneName.StartsWith("Farming"))
		{
			return DistrictPark.ParkType.Farming;
		}
		if (milestoneName.StartsWith("Forestry"))
		{
			return DistrictPark.ParkType.Forestry;
		}
		if (milestoneName.StartsWith("Ore"))
		{
			return DistrictPark.ParkType.Ore;
		}
		if (milestoneName.StartsWith("Oil"))
		{
			return DistrictPark.ParkType.Oil;
		}
		return DistrictPark.ParkType.None;
	}

	/// <summary>
	/// A building counts as unlocked by currentMilestone when its unlock milestone is that
	/// milestone itself, or a hidden CombinedMilestone whose single required milestone is exactly
	/// it.
	/// </summary>
	private bool IsSameMilestone(MilestoneInfo unlockMilestone, MilestoneInfo currentMilestone)
	{
		if ((UnityEngine.Object)unlockMilestone == (UnityEngine.Object)currentMilestone)
		{
			return true;
		}
		CombinedMilestone combinedMilestone = unlockMilestone as CombinedMilestone;
		if ((UnityEngine.Object)combinedMilestone == (UnityEngine.Object)null)
		{
			return false;
		}
		if (!combinedMilestone.m_hidden)
		{
			return false;
		}
		if (combinedMilestone.m_requirePassed == null || combinedMilestone.m_requirePassed.Length != 1)
		{
			return false;
		}
		return (UnityEngine.Object)combinedMilestone.m_requirePassed[0] == (UnityEngine.Object)currentMilestone;
	}

	private void RefreshUnlockedItems(MilestoneInfo currentMilestone)
	{
		// Collects manually placed buildings that pass IsSameMilestone, then props whose unlock
		// milestone is currentMilestone directly; buildings come first in the list.
		System.Collections.Generic.List<PrefabInfo> list = new System.Collections.Generic.List<PrefabInfo>();
		int buildingCount = PrefabCollection<BuildingInfo>.LoadedCount();
		for (uint buildingIndex = 0u; buildingIndex < buildingCount; buildingIndex++)
		{
			BuildingInfo building = PrefabCollection<BuildingInfo>.GetLoaded(buildingIndex);
			if ((UnityEngine.Object)building != (UnityEngine.Object)null && building.m_placementStyle == ItemClass.Placement.Manual && IsSameMilestone(building.GetUnlockMilestone(), currentMilestone))
			{
				list.Add(building);
			}
		}
		int propCount = PrefabCollection<PropInfo>.LoadedCount();
		for (uint propIndex = 0u; propIndex < propCount; propIndex++)
		{
			PropInfo prop = PrefabCollection<PropInfo>.GetLoaded(propIndex);
			if ((UnityEngine.Object)prop != (UnityEngine.Object)null && (UnityEngine.Object)prop.GetUnlockMilestone() == (UnityEngine.Object)currentMilestone)
			{
				list.Add(prop);
			}
		}
		// Sizing the template list first makes items[itemIndex] valid for every entry of list.
		m_UnlockedItems.SetItemCount(list.Count);
		int itemIndex = 0;
		foreach (PrefabInfo item in list)
		{
			string thumbnail = item.m_Thumbnail;
			UITextureAtlas atlas = item.m_Atlas;
			UISprite thumbnailSprite = m_UnlockedItems.items[itemIndex].Find<UISprite>("Thumbnail");
			// The item's atlas replaces the sprite's only when it holds the thumbnail; otherwise
			// the sprite keeps its current atlas, and a name that is empty or missing there falls
			// back to ThumbnailBuildingDefault.
			if ((UnityEngine.Object)atlas != (UnityEngine.Object)null && atlas[thumbnail] != null && !string.IsNullOrEmpty(thumbnail))
			{
				thumbnailSprite.atlas = atlas;
			}
			if (string.IsNullOrEmpty(thumbnail) || thumbnailSprite.atlas[thumbnail] == null)
			{
				thumbnail = "ThumbnailBuildingDefault";
			}
			thumbnailSprite.spriteName = thumbnail;
			m_UnlockedItems.items[itemIndex].Find<UILabel>("Name").text = item.GetLocalizedTitle();
			itemIndex++;
		}
	}

	private bool IsParkAreaMileStone(string name)
	{
		string[] array = kParkAreaKeyWords;
		foreach (string value in array)
		{
			if (name.Contains(value))
			{
				return true;
			}
		}
		return false;
	}

	private bool IsIndustryAreaMileStone(string name)
	{
		string[] array = kIndustryAreaKeyWords;
		foreach (string value in array)
		{
			if (name.Contains(value))
			{
				return true;
			}
		}
		return false;
	}

	private void Show()
	{
		// Returns only when the panel is already visible at full opacity; a hidden panel or one
		// partway through a fade is shown again and the fade restarts from 0.
		if ((!(base.component.opacity != 1f) || !base.component.isVisible) && base.component.isVisible)
		{
			return;
		}
		if (Singleton<SimulationManager>.exists)
		{
			// The pause is requested through AddAction instead of being set here directly; Hide
			// clears it the same way.
			Singleton<SimulationManager>.instance.AddAction(delegate
			{
				Singleton<SimulationManager>.instance.ForcedSimulationPaused = true;
			});
		}
		// Each new notice starts with the checkbox unticked.
		m_DontShowAgain.isChecked = false;
		base.component.CenterToParent();
		base.component.Show();
		base.component.Focus();
		ValueAnimator.Animate("ParkAreaUnlockingPanel", delegate(float val)
		{
			base.component.opacity = val;
		}, new AnimatedFloat(0f, 1f, m_ShowHideTime));
	}

	public void Hide()
	{
		if (!base.component.isVisible)
		{
			return;
		}
		if (Singleton<SimulationManager>.exists)
		{
			Singleton<SimulationManager>.instance.AddAction(delegate
			{
				Singleton<SimulationManager>.instance.ForcedSimulationPaused = false;
			});
		}
		// The component is hidden only in the completion callback, after the fade to 0 ends.
		ValueAnimator.Animate("ParkAreaUnlockingPanel", delegate(float val)
		{
			base.component.opacity = val;
		}, new AnimatedFloat(1f, 0f, m_ShowHideTime), delegate
		{
			base.component.Hide();
		});
	}
}
