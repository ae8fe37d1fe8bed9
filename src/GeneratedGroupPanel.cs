/*
 * Builds the tab strip of category buttons for a build panel and fills each tab's scroll panel.
 * RefreshPanel rewinds the shared tab cursor m_ObjectIndex. It then lets a subclass take over, or
 * collects categories from loaded prefabs that match groupFilter and the service, or spawns one
 * default group. CollectAssets walks each prefab collection whose flag is set and keeps manually
 * placed prefabs that fit the current tool mode. It adds one GroupInfo per distinct category and
 * sorts the list. PopulateGroups turns each entry into a tab through SpawnButtonEntry, which
 * overwrites existing tabs in order before appending new ones, so Awake must have found the strip
 * first.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public abstract class GeneratedGroupPanel : ToolsModifierControl
{
	/// <summary>
	/// Bit flags that combine; All (0x7F) is the OR of the seven single flags 0x1 through 0x40.
	/// </summary>
	public enum GroupFilter
	{
		None = 0x0,
		Net = 0x1,
		Building = 0x2,
		Transport = 0x4,
		Tree = 0x8,
		Wonder = 0x10,
		Prop = 0x20,
		Disaster = 0x40,
		All = 0x7F
	}

	/// <summary>
	/// One tab entry: name is the category string, order feeds SortByOrder, and a non-blank
	/// subPanelType replaces the service name when CreateGroupItem picks the panel type.
	/// </summary>
	public class GroupInfo
	{
		private string m_Name;

		private int m_Order;

		private string m_SubPanelType;

		public string subPanelType => m_SubPanelType;

		public string name => m_Name;

		public virtual string serviceName => EnumExtensions.Name(ItemClass.Service.None);

		public virtual string unlockText => null;

		public virtual bool isUnlocked => true;

		public int order => m_Order;

		public GroupInfo(string name, int order, string subPanelType)
		{
			m_Name = name;
			m_Order = order;
			m_SubPanelType = subPanelType;
		}

		/// <summary>
		/// With no subPanelType, CreateGroupItem falls back to service.Name() for the panel type.
		/// </summary>
		public GroupInfo(string name, int order)
		{
			m_Name = name;
			m_Order = order;
			m_SubPanelType = null;
		}
	}

	/// <summary>
	/// Template names that UITemplateManager resolves when SpawnButtonEntry must append a new tab
	/// and its panel.
	/// </summary>
	private static readonly string kSubbarButtonTemplate = "SubbarButtonTemplate";

	private static readonly string kSubbarPanelTemplate = "SubbarPanelTemplate";

	/// <summary>
	/// Index of the next tab to fill in m_Strip; RefreshPanel sets it to 0 and each
	/// SpawnButtonEntry call advances it by one.
	/// </summary>
	private int m_ObjectIndex;

	/// <summary>
	/// Copied onto every GeneratedScrollPanel that SpawnButtonEntry finds, along with the tooltip
	/// atlas below.
	/// </summary>
	public UIComponent m_OptionsBar;

	public UITextureAtlas m_DefaultInfoTooltipAtlas;

	protected UITabstrip m_Strip;

	public virtual ItemClass.Service service => ItemClass.Service.None;

	public virtual string serviceName => null;

	public virtual GroupFilter groupFilter => GroupFilter.None;

	public virtual Comparison<GroupInfo> sortingMethod => SortByOrder;

	/// <summary>
	/// Maps older category names to current ones; "Default" is mapped only for the five services
	/// listed, and anything else comes back unchanged, e.g. (Electricity, "Default") gives
	/// "ElectricityDefault" while (Water, "Default") stays "Default".
	/// </summary>
	public static string ResolveLegacyCategoryName(ItemClass.Service service, string category)
	{
		if (category == "BeautificationParksnPlazas")
		{
			return "BeautificationParks";
		}
		if (category == "BeautificationPaths")
		{
			return "LandscapingPaths";
		}
		if (category == "Default")
		{
			if (service == ItemClass.Service.FireDepartment)
			{
				return "FireDepartmentFire";
			}
			if (service == ItemClass.Service.Electricity)
			{
				return "ElectricityDefault";
			}
			if (service == ItemClass.Service.HealthCare)
			{
				return "HealthcareDefault";
			}
			if (service == ItemClass.Service.PoliceDepartment)
			{
				return "PoliceDefault";
			}
			if (service == ItemClass.Service.Education)
			{
				return "EducationDefault";
			}
		}
		return category;
	}

	protected virtual bool IsServiceValid(PrefabInfo info)
	{
		return info.GetService() == service;
	}

	/// <summary>
	/// A prefab is relevant when it is placed manually and, if a ToolManager exists, its
	/// m_availableIn includes the current tool mode; without a ToolManager only the placement style
	/// is checked.
	/// </summary>
	private bool IsPlacementRelevant(NetInfo info)
	{
		bool result = true;
		if (Singleton<ToolManager>.exists)
		{
			result &= info.m_availableIn.IsFlagSet(Singleton<ToolManager>.instance.m_properties.m_mode);
		}
		return result && info.m_placementStyle == ItemClass.Placement.Manual;
	}

	private bool IsPlacementRelevant(BuildingInfo info)
	{
		bool result = true;
		if (Singleton<ToolManager>.exists)
		{
			result &= info.m_availableIn.IsFlagSet(Singleton<ToolManager>.instance.m_properties.m_mode);
		}
		return result && info.m_placementStyle == ItemClass.Placement.Manual;
	}

	/// <summary>
	/// Transport uses m_pathVisibility rather than m_availableIn for the mode check.
	/// </summary>
	private bool IsPlacementRelevant(TransportInfo info)
	{
		bool result = true;
		if (Singleton<ToolManager>.exists)
		{
			result &= info.m_pathVisibility.IsFlagSet(Singleton<ToolManager>.instance.m_properties.m_mode);
		}
		return result && info.m_placementStyle == ItemClass.Placement.Manual;
	}

	private bool IsPlacementRelevant(TreeInfo info)
	{
		bool result = true;
		if (Singleton<ToolManager>.exists)
		{
			result &= info.m_availableIn.IsFlagSet(Singleton<ToolManager>.instance.m_properties.m_mode);
		}
		return result && info.m_placementStyle == ItemClass.Placement.Manual;
	}

	private bool IsPlacementRelevant(PropInfo info)
	{
		bool result = true;
		if (Singleton<ToolManager>.exists)
		{
			result &= info.m_availableIn.IsFlagSet(Singleton<ToolManager>.instance.m_properties.m_mode);
		}
		return result && info.m_placementStyle == ItemClass.Placement.Manual;
	}

	/// <summary>
	/// Disasters ignore the tool mode and count only when their AI can trigger itself and placement
	/// is manual.
	/// </summary>
	private bool IsPlacementRelevant(DisasterInfo info)
	{
		bool result = info.m_disasterAI.CanSelfTrigger();
		return result && info.m_placementStyle == ItemClass.Placement.Manual;
	}

	/// <summary>
	/// The combined Building|Wonder check comes first so a filter naming both lets every building
	/// through; the single-flag checks then keep only wonders or only non-wonders.
	/// </summary>
	private bool FilterWonders(GroupFilter filter, BuildingInfo info)
	{
		if (filter.IsFlagSet(GroupFilter.Building | GroupFilter.Wonder))
		{
			return true;
		}
		if (filter.IsFlagSet(GroupFilter.Wonder))
		{
			return info.m_buildingAI.IsWonder();
		}
		if (filter.IsFlagSet(GroupFilter.Building))
		{
			return !info.m_buildingAI.IsWonder();
		}
		return false;
	}

	/// <summary>
	/// Ascending by GroupInfo.order; this is the default sortingMethod.
	/// </summary>
	protected int SortByOrder(GroupInfo a, GroupInfo b)
	{
		return a.order.CompareTo(b.order);
	}

	/// <summary>
	/// The order comes from GetCategoryOrder, which is 0 unless overridden, so by default every
	/// group has the same sort key.
	/// </summary>
	protected virtual GroupInfo CreateGroupInfo(string name, PrefabInfo info)
	{
		return new GroupInfo(name, GetCategoryOrder(name));
	}

	protected virtual int GetCategoryOrder(string name)
	{
		return 0;
	}

	/// <summary>
	/// Hook to drop categories before they become tabs; the base keeps all of them.
	/// </summary>
	protected virtual bool IsCategoryRelevant(string category)
	{
		return true;
	}

	/// <summary>
	/// Adds at most one GroupInfo per category name by scanning the entries already present, custom
	/// groups included, so a custom group with the same name suppresses the generated one.
	/// </summary>
	private void AddGroup(PoolList<GroupInfo> groupItems, PrefabInfo info)
	{
		bool flag = true;
		string category = info.category;
		if (IsCategoryRelevant(category))
		{
			for (int i = 0; i < groupItems.Count; i++)
			{
				if (groupItems[i].name == category)
				{
					flag = false;
				}
			}
			if (flag)
			{
				groupItems.Add(CreateGroupInfo(category, info));
			}
		}
	}

	protected virtual void AddCustomGroups(PoolList<GroupInfo> groupItems)
	{
	}

	/// <summary>
	/// Returns a pooled list that the caller must dispose; PopulateGroups does this with using.
	/// Custom groups go in first, then categories from each flagged prefab kind, and the list is
	/// sorted last.
	/// </summary>
	private PoolList<GroupInfo> CollectAssets(GroupFilter filter, Comparison<GroupInfo> comparison)
	{
		PoolList<GroupInfo> groupItems = PoolList<GroupInfo>.Obtain();
		AddCustomGroups(groupItems);
		if (filter.IsFlagSet(GroupFilter.Net))
		{
			for (uint num = 0u; num < PrefabCollection<NetInfo>.LoadedCount(); num++)
			{
				NetInfo loaded = PrefabCollection<NetInfo>.GetLoaded(num);
				// Skips empty collection slots, prefabs of another service and prefabs that cannot
				// be placed by hand in this mode.
				if (!(loaded == null) && IsServiceValid(loaded) && IsPlacementRelevant(loaded))
				{
					AddGroup(groupItems, loaded);
				}
			}
		}
		if (filter.IsFlagSet(GroupFilter.Building) || filter.IsFlagSet(GroupFilter.Wonder))
		{
			for (uint num2 = 0u; num2 < PrefabCollection<BuildingInfo>.LoadedCount(); num2++)
			{
				BuildingInfo loaded2 = PrefabCollection<BuildingInfo>.GetLoaded(num2);
				if (!(loaded2 == null) && FilterWonders(filter, loaded2) && IsServiceValid(loaded2) && IsPlacementRelevant(loaded2))
				{
					AddGroup(groupItems, loaded2);
				}
			}
		}
		if (filter.IsFlagSet(GroupFilter.Transport))
		{
			for (uint num3 = 0u; num3 < PrefabCollection<TransportInfo>.LoadedCount(); num3++)
			{
				TransportInfo loaded3 = PrefabCollection<TransportInfo>.GetLoaded(num3);
				if (!(loaded3 == null) && IsServiceValid(loaded3) && IsPlacementRelevant(loaded3))
				{
					AddGroup(groupItems, loaded3);
				}
			}
		}
		if (filter.IsFlagSet(GroupFilter.Tree))
		{
			for (uint num4 = 0u; num4 < PrefabCollection<TreeInfo>.LoadedCount(); num4++)
			{
				TreeInfo loaded4 = PrefabCollection<TreeInfo>.GetLoaded(num4);
				if (!(loaded4 == null) && IsServiceValid(loaded4) && IsPlacementRelevant(loaded4))
				{
					AddGroup(groupItems, loaded4);
				}
			}
		}
		if (filter.IsFlagSet(GroupFilter.Prop))
		{
			for (uint num5 = 0u; num5 < PrefabCollection<PropInfo>.LoadedCount(); num5++)
			{
				PropInfo loaded5 = PrefabCollection<PropInfo>.GetLoaded(num5);
				if (!(loaded5 == null) && IsServiceValid(loaded5) && IsPlacementRelevant(loaded5))
				{
					AddGroup(groupItems, loaded5);
				}
			}
		}
		if (filter.IsFlagSet(GroupFilter.Disaster))
		{
			for (uint num6 = 0u; num6 < PrefabCollection<DisasterInfo>.LoadedCount(); num6++)
			{
				DisasterInfo loaded6 = PrefabCollection<DisasterInfo>.GetLoaded(num6);
				// Disasters are not checked against the service.
				if (!(loaded6 == null) && IsPlacementRelevant(loaded6))
				{
					AddGroup(groupItems, loaded6);
				}
			}
		}
		groupItems.Sort(comparison);
		return groupItems;
	}

	public void PopulateGroups()
	{
		PopulateGroups(GroupFilter.All, SortByOrder);
	}

	public void PopulateGroups(GroupFilter filter)
	{
		PopulateGroups(filter, SortByOrder);
	}

	/// <summary>
	/// Each collected entry becomes one tab localized under "MAIN_CATEGORY"; disposing the list
	/// hands it back to the pool.
	/// </summary>
	public void PopulateGroups(GroupFilter filter, Comparison<GroupInfo> comparison)
	{
		using (PoolList<GroupInfo> node = CollectAssets(filter, comparison))
		{
			for (int i = 0; i < node.Count; i++)
			{
				CreateGroupItem(node[i], "MAIN_CATEGORY");
			}
		}
	}

	protected void CreateGroupItem(GroupInfo info, string localeID)
	{
		// The panel type name is subPanelType when it is non-blank, otherwise the service name;
		// SpawnButtonEntry appends "Panel" to it.
		SpawnButtonEntry(m_Strip, (!info.subPanelType.IsNullOrWhiteSpace()) ? info.subPanelType : service.Name(), info.name, isDefaultCategory: false, localeID, info.unlockText, "SubBar", info.isUnlocked, forceFillContainer: false);
	}

	/// <summary>
	/// Needs a child tab strip named "GroupToolstrip"; tab changes are routed to the overridable
	/// OnTabIndexChangedImpl.
	/// </summary>
	private void Awake()
	{
		m_Strip = Find<UITabstrip>("GroupToolstrip");
		m_Strip.eventSelectedIndexChanged += OnTabIndexChanged;
	}

	private void OnTabIndexChanged(UIComponent component, int value)
	{
		OnTabIndexChangedImpl(component, value);
	}

	protected virtual void OnTabIndexChangedImpl(UIComponent component, int value)
	{
	}

	/// <summary>
	/// Spawns one tab whose category is name + "Default"; isDefaultCategory gives its scroll panel
	/// an empty category. For "Electricity" that means panel type "ElectricityPanel" and category
	/// "ElectricityDefault".
	/// </summary>
	protected void DefaultGroup(string name)
	{
		SpawnButtonEntry(m_Strip, name, name + "Default", isDefaultCategory: true, null, "SubBar", enabled: true, forceFillContainer: false);
	}

	/// <summary>
	/// Returns the milestone's progress text wrapped in an orange color tag while it is still
	/// locked, and null when it is unlocked or no UnlockManager exists; the enum value indexes the
	/// milestone array.
	/// </summary>
	protected static string GetUnlockText(ItemClass.SubService service)
	{
		if (Singleton<UnlockManager>.exists)
		{
			MilestoneInfo milestoneInfo = Singleton<UnlockManager>.instance.m_properties.m_SubServiceMilestones[(int)service];
			if (!IsUnlocked(milestoneInfo))
			{
				return "<color #f4a755>" + milestoneInfo.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return null;
	}

	protected static string GetUnlockText(UnlockManager.Feature feature)
	{
		if (Singleton<UnlockManager>.exists)
		{
			MilestoneInfo milestoneInfo = Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[(int)feature];
			if (!IsUnlocked(milestoneInfo))
			{
				return "<color #f4a755>" + milestoneInfo.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return null;
	}

	/// <summary>
	/// Same as the full overload with no unlock text.
	/// </summary>
	protected UIButton SpawnButtonEntry(UITabstrip strip, string name, string category, bool isDefaultCategory, string localeID, string spriteBase, bool enabled, bool forceFillContainer)
	{
		return SpawnButtonEntry(strip, name, category, isDefaultCategory, localeID, null, spriteBase, enabled, forceFillContainer);
	}

	protected UIButton SpawnButtonEntry(UITabstrip strip, string name, string category, bool isDefaultCategory, string localeID, string unlockText, string spriteBase, bool enabled, bool forceFillContainer)
	{
		// The panel type is looked up as name + "Panel" and kept only if it derives from
		// GeneratedScrollPanel; otherwise the tab gets no typed panel.
		Type type = Type.GetType(name + "Panel");
		if (type != null && !type.IsSubclassOf(typeof(GeneratedScrollPanel)))
		{
			type = null;
		}
		UIButton uIButton;
		// Reuses the tab at the cursor from an earlier refresh, or appends a new one from the
		// templates, so every property below is rewritten on a reused button.
		if (strip.childCount > m_ObjectIndex)
		{
			uIButton = (strip.components[m_ObjectIndex] as UIButton);
		}
		else
		{
			GameObject asGameObject = UITemplateManager.GetAsGameObject(kSubbarButtonTemplate);
			GameObject asGameObject2 = UITemplateManager.GetAsGameObject(kSubbarPanelTemplate);
			uIButton = (strip.AddTab(category, asGameObject, asGameObject2, type) as UIButton);
		}
		uIButton.isEnabled = enabled;
		uIButton.gameObject.GetComponent<TutorialUITag>().tutorialTag = category + "Group";
		GeneratedScrollPanel generatedScrollPanel = strip.GetComponentInContainer(uIButton, type) as GeneratedScrollPanel;
		if (generatedScrollPanel != null)
		{
			generatedScrollPanel.component.isInteractive = true;
			generatedScrollPanel.m_OptionsBar = m_OptionsBar;
			generatedScrollPanel.m_DefaultInfoTooltipAtlas = m_DefaultInfoTooltipAtlas;
			// A tab's scroll panel is refreshed only when the tab is enabled or filling is forced;
			// a disabled tab keeps whatever it held before.
			if (forceFillContainer || enabled)
			{
				generatedScrollPanel.category = (isDefaultCategory ? string.Empty : category);
				generatedScrollPanel.RefreshPanel();
			}
		}
		// Sprite names are spriteBase + category plus a state suffix, e.g. "SubBar" +
		// "BeautificationParks" gives "SubBarBeautificationParksFocused".
		string text = spriteBase + category;
		uIButton.normalFgSprite = text;
		uIButton.focusedFgSprite = text + "Focused";
		uIButton.hoveredFgSprite = text + "Hovered";
		uIButton.pressedFgSprite = text + "Pressed";
		uIButton.disabledFgSprite = text + "Disabled";
		// The tooltip is the category localized under localeID, with " - " and the unlock text
		// added when both exist; with no localeID the tooltip is left as it was, which on a reused
		// button is the earlier one.
		if (!string.IsNullOrEmpty(localeID) && !string.IsNullOrEmpty(unlockText))
		{
			uIButton.tooltip = Locale.Get(localeID, category) + " - " + unlockText;
		}
		else if (!string.IsNullOrEmpty(localeID))
		{
			uIButton.tooltip = Locale.Get(localeID, category);
		}
		m_ObjectIndex++;
		return uIButton;
	}

	/// <summary>
	/// Rewinding the cursor first makes this pass overwrite tabs from the first one. An override of
	/// CustomRefreshPanel takes precedence, then a non-None groupFilter, then serviceName, then the
	/// service's own name.
	/// </summary>
	public void RefreshPanel()
	{
		m_ObjectIndex = 0;
		if (CustomRefreshPanel())
		{
			return;
		}
		if (groupFilter != GroupFilter.None)
		{
			PopulateGroups(groupFilter, sortingMethod);
		}
		else if (!string.IsNullOrEmpty(serviceName))
		{
			DefaultGroup(serviceName);
		}
		else
		{
			DefaultGroup(service.Name());
		}
	}

	protected virtual bool CustomRefreshPanel()
	{
		return false;
	}

	/// <summary>
	/// On show, the strip is visible only with more than one tab, and it selects the first tab when
	/// nothing is selected or the selected tab is disabled.
	/// </summary>
	protected void OnVisibilityChanged(UIComponent comp, bool isVisible)
	{
		if (isVisible)
		{
			m_Strip.isVisible = (m_Strip.childCount > 1);
			if (m_Strip.selectedIndex == -1)
			{
				m_Strip.selectedIndex = 0;
			}
			if (m_Strip.selectedIndex != 0 && m_Strip.childCount > m_Strip.selectedIndex && !m_Strip.components[m_Strip.selectedIndex].isEnabled)
			{
				m_Strip.selectedIndex = 0;
			}
		}
	}
}
