/*
 * Builds and maintains the in-game main toolbar. RefreshPanel rebuilds the tab strip from the
 * ordered service list, adding zoning, districts, wonders, landscaping, money and policies
 * entries, picking locale keys by owned DLC and adding unlock-progress tooltips to locked items.
 * Tab selection drives the advisor panel through SetAdvisorFocus and UpdateAdvisor. Visibility
 * changes on the policies and economy pages open or hide those panels, except while
 * GeneratedPanel.m_IsRefreshing is set during a rebuild. CleanPanel removes the handlers that
 * RefreshPanel attaches, and m_EventsRegistered keeps the two in step.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class GameMainToolbar : MainToolbar
{
	/// <summary>
	/// Tab index that was selected before a rebuild, so RefreshPanel can restore it; -1 means
	/// nothing to restore.
	/// </summary>
	private int m_LastSelection = -1;

	/// <summary>
	/// Services in the order RefreshPanel lays them out on the toolbar.
	/// </summary>
	private static readonly PositionData<ItemClass.Service>[] kServices = Utils.GetOrderedEnumData<ItemClass.Service>("Game");

	private UIComponent m_AdvisorFocus;

	/// <summary>
	/// zOrder of the policies button, recorded by RefreshPanel and used both as a tab index and as
	/// an index into tabPages.components.
	/// </summary>
	protected int m_PoliciesIndex;

	protected int m_EconomyIndex;

	/// <summary>
	/// True while the visibility handlers are attached to the policies and economy pages.
	/// </summary>
	bool m_EventsRegistered = false;

	/// <summary>
	/// Read by UpdateAdvisor: when it is non-zero, a Garbage focus is reported to the advisor as
	/// Industry.
	/// </summary>
	public int m_currentSubTabIndex;

	private static GameMainToolbar m_instance;

	protected override void OnEnable()
	{
		// The tool is reset to DefaultTool before the base class enables the toolbar.
		ToolsModifierControl.SetTool<DefaultTool>();
		base.OnEnable();
		var tabStrip = this.component as UITabstrip;
		tabStrip.eventSelectedIndexChanged += SetAdvisorFocus;
	}

	protected override void OnDisable()
	{
		base.OnDisable();
		var tabStrip = this.component as UITabstrip;
		tabStrip.eventSelectedIndexChanged -= SetAdvisorFocus;
	}

	public override void ShowPoliciesPanel(byte district)
	{
		var tabStrip = this.component as UITabstrip;
		// If selecting the tab makes its page visible, ShowHidePoliciesPanel opens the panel
		// before Set applies the district.
		tabStrip.selectedIndex = m_PoliciesIndex;
		ToolsModifierControl.policiesPanel.Set(district);
	}

	public override void ShowEconomyPanel(int tabIndex)
	{
		var tabStrip = this.component as UITabstrip;
		tabStrip.selectedIndex = m_EconomyIndex;
		ToolsModifierControl.economyPanel.Show(tabIndex);
	}

	private void ShowHidePoliciesPanel(UIComponent comp, bool visible)
	{
		// RefreshPanel clears and restores the selection, which toggles page visibility; this
		// guard keeps those changes from opening or closing the panel.
		if (!GeneratedPanel.m_IsRefreshing)
		{
			if (visible)
				ToolsModifierControl.policiesPanel.Show(0);
			else
				ToolsModifierControl.policiesPanel.Hide();
		}
	}

	private void ShowHideEconomyPanel(UIComponent comp, bool visible)
	{
		if (!GeneratedPanel.m_IsRefreshing)
		{
			if (visible)
				ToolsModifierControl.economyPanel.Show(-1);
			else
				ToolsModifierControl.economyPanel.Hide();
		}
	}

	public void SetAdvisorFocus(UIComponent component, int idx)
	{
		var tabStrip = component as UITabstrip;
		// A sender that is not a tab strip, or an index out of range such as the -1 set during a
		// rebuild, clears the focus.
		if (tabStrip != null && idx >= 0 && idx < tabStrip.tabCount)
		{
			this.m_AdvisorFocus = tabStrip.components[idx];
		}
		else
		{
			this.m_AdvisorFocus = null;
		}
		UpdateAdvisor();
	}

	public void UpdateAdvisor()
	{
		if (this.m_AdvisorFocus != null)
		{
			var focusID = this.m_AdvisorFocus.name;
			if (focusID == "Garbage" && this.m_currentSubTabIndex != 0)
				focusID = "Industry";
			// Fallback icon used when the focused tab is not a UIButton.
			var focusIcon = "ToolbarIconZoomOutCity";
			var buttonMultiState = this.m_AdvisorFocus as UIButton;
			if (buttonMultiState != null)
			{
				focusIcon = buttonMultiState.normalFgSprite;
			}
			// One saved flag per focus name, defaulting to true. The first visit shows the advisor
			// and clears the flag; later visits only refresh its content.
			var showAdvisor = new SavedBool(focusID, Settings.userGameState, defaultValue: true);
			var advisorTip = TutorialAdvisorPanel.GetSpriteName(focusID);
			if (showAdvisor)
			{
				ToolsModifierControl.advisorPanel.Show(focusID, focusIcon, advisorTip, 0f, false, true);
				showAdvisor.value = false;
			}
			else
			{
				ToolsModifierControl.advisorPanel.Refresh(focusID, focusIcon, advisorTip);
			}
		}
		else
		{
			// With no focus, the advisor is refreshed with a null topic.
			ToolsModifierControl.advisorPanel.Refresh((string)null);
		}
	}

	private string GetUnlockText(ItemClass.Service service)
	{
		if (Singleton<UnlockManager>.exists)
		{
			// Milestones are indexed by the service's integer value.
			MilestoneInfo milestoneInfo = Singleton<UnlockManager>.instance.m_properties.m_ServiceMilestones[(int)service];
			if (!ToolsModifierControl.IsUnlocked(milestoneInfo))
			{
				// Returns the coloured progress text only for locked items; it returns null when
				// the item is unlocked or no UnlockManager exists.
				return "<color #f4a755>" + milestoneInfo.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return null;
	}

	private string GetUnlockText(UnlockManager.Feature feature)
	{
		if (Singleton<UnlockManager>.exists)
		{
			// Same lookup as the service overload, but indexed by feature.
			MilestoneInfo milestoneInfo = Singleton<UnlockManager>.instance.m_properties.m_FeatureMilestones[(int)feature];
			if (!ToolsModifierControl.IsUnlocked(milestoneInfo))
			{
				return "<color #f4a755>" + milestoneInfo.GetLocalizedProgress().m_description + "</color>";
			}
		}
		return null;
	}

	public override void CleanPanel()
	{
		var tabStrip = ToolsModifierControl.mainToolbar.component as UITabstrip;
		// Handlers are removed only if they were added; tabPages and its components are
		// null-checked before indexing.
		if (m_EventsRegistered)
		{
			if (tabStrip.tabPages != null && tabStrip.tabPages.components != null)
			{
				tabStrip.tabPages.components[m_PoliciesIndex].eventVisibilityChanged -= ShowHidePoliciesPanel;
				tabStrip.tabPages.components[m_EconomyIndex].eventVisibilityChanged -= ShowHideEconomyPanel;
			}
			m_EventsRegistered = false;
		}
		base.CleanPanel();
	}

	public override void RefreshPanel()
	{
		// Set before any selection change, so the visibility handlers ignore the changes made
		// during the rebuild.
		GeneratedPanel.m_IsRefreshing = true;
		var tabStrip = ToolsModifierControl.mainToolbar.component as UITabstrip;
		m_LastSelection = tabStrip.selectedIndex;
		// The selection is cleared before the base class rebuilds the entries.
		tabStrip.selectedIndex = -1;
		base.RefreshPanel();
		bool DLC_DisasterTest1 = SteamHelper.IsDLCOwned(SteamHelper.DLC.SnowFallDLC);
		bool DLC_DisasterTest2 = SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC);
		bool DLC_UnderTest = SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC) || SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
		bool DLC_IndustryTest = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
		
		var bulldozerUnlockText = this.GetUnlockText(UnlockManager.Feature.Bulldozer);
		if (bulldozerUnlockText != null)
		{
			m_BulldozerButton.tooltip = Locale.Get("MAIN_TOOL", "Bulldozer") + " - " + bulldozerUnlockText;
		}
		
		// Group sizes between small separators. arr[0] is never read because arrayIndex starts at
		// 1. Traced: i=0 gets a full separator; count reaches 3 at i=3, 6 and 11 and 2 at i=8 and
		// 13, so small separators follow those services.
		var arr = new int[6] {3, 3, 3, 2, 3, 2};
		
		int arrayIndex = 1;
		int i = 0, count = 0;
		while (i < kServices.Length)
		{
			bool isUnlocked = ToolsModifierControl.IsUnlocked(kServices[i].enumValue);
			// The three DLC checks pick alternate locale prefixes for the Water, FireDepartment
			// and Garbage entries; every other service uses MAIN_TOOL.
			if (kServices[i].enumValue == ItemClass.Service.Water && DLC_DisasterTest1)
			{
				SpawnSubEntry(tabStrip, kServices[i].enumName, "MAIN_TOOL_WW", this.GetUnlockText(kServices[i].enumValue), "ToolbarIcon", isUnlocked);
			}
			else if (kServices[i].enumValue == ItemClass.Service.FireDepartment  && DLC_DisasterTest2)
			{
				SpawnSubEntry(tabStrip, kServices[i].enumName, "MAIN_TOOL_ND", this.GetUnlockText(kServices[i].enumValue), "ToolbarIcon", isUnlocked);
			}
			else if (kServices[i].enumValue == ItemClass.Service.Garbage && DLC_IndustryTest)
			{
				SpawnSubEntry(tabStrip, kServices[i].enumName, "MAIN_TOOL_IN", this.GetUnlockText(kServices[i].enumValue), "ToolbarIcon", isUnlocked);
			}
			else
			{
				SpawnSubEntry(tabStrip, kServices[i].enumName, "MAIN_TOOL", this.GetUnlockText(kServices[i].enumValue), "ToolbarIcon", isUnlocked);
			}
			
			// Only after the first service: Zoning and District are inserted, then a full
			// separator.
			if (i == 0)
			{
				SpawnSubEntry(tabStrip, "Zoning", "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Zoning), "ToolbarIcon", ZoningPanel.IsZoningPossible());
				if (DLC_UnderTest)
				{
					SpawnSubEntry(tabStrip, "District", "MAIN_TOOL_PA", this.GetUnlockText(UnlockManager.Feature.Districts), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Districts));
				}
				else
				{
					SpawnSubEntry(tabStrip, "District", "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Districts), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Districts));
				}
				SpawnSeparator(tabStrip);
			}
			else if (count % arr[arrayIndex] == 0)
			{
				SpawnSmallSeparator(tabStrip);
				arrayIndex++;
				count = 0;
			}

			i++;
			count++;
		}
		
		SpawnSubEntry(tabStrip, "Wonders", "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Wonders), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Wonders));
		SpawnSeparator(tabStrip);
		SpawnSubEntry(tabStrip, "Landscaping", DLC_DisasterTest2 ? "MAIN_TOOL_ND" : "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Landscaping), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Landscaping));
		SpawnSeparator(tabStrip);
		// Button order follows the policies panel's docking side. Each button's zOrder is kept as
		// its tab index so ShowPoliciesPanel and ShowEconomyPanel can select it.
		if (ToolsModifierControl.policiesPanel.m_DockingPosition == PoliciesPanel.DockingPosition.Left)
		{
			var buttonObject = SpawnButtonEntry(tabStrip, "Policies", "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Policies), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Policies));
			this.m_PoliciesIndex = buttonObject.zOrder;
			ToolsModifierControl.policiesPanel.SetParentButton(buttonObject);

			var buttonEconomy = SpawnButtonEntry(tabStrip, "Money", "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Economy), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Economy));
			this.m_EconomyIndex = buttonEconomy.zOrder;
			ToolsModifierControl.economyPanel.SetParentButton(buttonEconomy);
		}
		else
		{
			var buttonEconomy = SpawnButtonEntry(tabStrip, "Money", "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Economy), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Economy));
			this.m_EconomyIndex = buttonEconomy.zOrder;
			ToolsModifierControl.economyPanel.SetParentButton(buttonEconomy);

			var buttonObject = SpawnButtonEntry(tabStrip, "Policies", "MAIN_TOOL", this.GetUnlockText(UnlockManager.Feature.Policies), "ToolbarIcon", ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Policies));
			this.m_PoliciesIndex = buttonObject.zOrder;
			ToolsModifierControl.policiesPanel.SetParentButton(buttonObject);
		}

		// Handlers are attached only once across rebuilds; CleanPanel clears the flag when it
		// detaches them.
		if (!m_EventsRegistered)
		{
			tabStrip.tabPages.components[m_PoliciesIndex].eventVisibilityChanged += ShowHidePoliciesPanel;
			tabStrip.tabPages.components[m_EconomyIndex].eventVisibilityChanged += ShowHideEconomyPanel;
		}
		m_EventsRegistered = true;

		// Restores the tab saved before the rebuild, while the refreshing flag still suppresses
		// the visibility handlers.
		if (m_LastSelection != -1)
		{
			tabStrip.selectedIndex = m_LastSelection;
		}
		m_LastSelection = -1;
		GeneratedPanel.m_IsRefreshing = false;
	}
	
	public void ShowAdvisor(UIComponent comp, UIMouseEventParameter p)
	{
		// State 1 of the multi-state button shows the default advisor, state 0 hides it, and any
		// other state does nothing.
		var view = (p.source as UIMultiStateButton);
		if (view != null)
		{
			if (view.activeStateIndex == 1)
				ToolsModifierControl.advisorPanel.Show("Default", "ToolbarIconZoomOutGlobe", string.Empty, 0f, true, false);
			else if (view.activeStateIndex == 0)
				ToolsModifierControl.advisorPanel.Hide();
		}
	}

	public void ShowUnlockPanel()
	{
		// Each call flips the unlocking panel between shown and hidden.
		ToolsModifierControl.unlockingPanel.Toggle();
	}

	public static GameMainToolbar instance
	{
		get
		{
			// The component is looked up on the MainToolstrip tab strip once and then cached.
			if (m_instance == null)
			{
				m_instance = UIView.Find<UITabstrip>("MainToolstrip").GetComponent<GameMainToolbar>();
			}
			return m_instance;
		}
	}
}
