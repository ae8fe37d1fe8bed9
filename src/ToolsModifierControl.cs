/*
 * Gives UI controls shared access to scene objects: static getters find each panel, camera or tool
 * controller by name or tag on first use and cache it, and the tool helpers build a type-to-tool
 * map from the ToolController's list to switch or query tools. Every cache except the close-button
 * one is static, so all subclass instances share them. A cached object that Unity has destroyed
 * compares equal to null and is looked up again. Unlock queries and mode flags fall back to fixed
 * defaults when their manager singleton does not exist.
 */
using ColossalFramework.UI;
using UnityEngine;
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Math;

public abstract class ToolsModifierControl : UICustomControl
{
	/// <summary>
	/// These fields are filled lazily by the static getters below; a getter whose lookup fails
	/// leaves its field null and searches again on the next access.
	/// </summary>
	private static CameraController m_CameraController;
	private static UnlockingPanel m_UnlockingPanel;
	private static TutorialAdvisorPanel m_AdvisorPanel;
	private static EconomyPanel m_EconomyPanel;
	private static PoliciesPanel m_PoliciesPanel;
	private static InfoViewsPanel m_InfoViewsPanel;
	private static MainToolbar m_MainToolbar;
	private static UIMultiStateButton m_BulldozerButton;
	private UIButton m_CloseToolbarButton;
	private static ToolController m_ToolController;
	private static Dictionary<Type, ToolBase> m_Tools;

	/// <summary>
	/// The Citizen.Happiness value, cast to int, selects a name here by position, so level 2 yields
	/// NotificationIconHappy; a value outside 0–4 throws IndexOutOfRangeException.
	/// </summary>
	private static readonly string[] sHappinessLevels = new string[]{"VeryUnhappy", "Unhappy", "Happy", "VeryHappy", "ExtremelyHappy"};
	internal static string GetHappinessString(Citizen.Happiness happinessLevel)
	{
		return "NotificationIcon"+sHappinessLevels[(int)happinessLevel];
	}
	
	public UIButton closeToolbarButton {
		get {
			if (m_CloseToolbarButton == null) {
				m_CloseToolbarButton = UIView.Find<UIButton> ("TSCloseButton");
			}
			return m_CloseToolbarButton;
		}
	}

	public static MainToolbar mainToolbar {
		get {
			if (m_MainToolbar == null) {
				m_MainToolbar = UIView.Find ("MainToolstrip").GetComponent<MainToolbar>();
			}
			return m_MainToolbar;
		}
	}

	public static UIMultiStateButton bulldozerButton {
		get {
			if (m_BulldozerButton == null) {
				m_BulldozerButton = UIView.Find<UIMultiStateButton>("BulldozerButton");
			}
			return m_BulldozerButton;
		}
	}

	public static ToolController toolController {
		get {
			if (m_ToolController == null) {
				// The controller is found by the GameController tag; while no such object exists
				// the getter returns null and tries again next time.
				GameObject gameController = GameObject.FindGameObjectWithTag ("GameController");
				if (gameController != null) {
					m_ToolController = gameController.GetComponent<ToolController> ();
				}
			}
			return m_ToolController;
		}
	}

	public bool isMapEditor {
		get {
			// Without a ToolManager both editor flags read false and isGame reads true.
			return Singleton<ToolManager>.exists ? Singleton<ToolManager>.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.MapEditor) : false;
		}
	}

	public bool isAssetEditor {
		get {
			return Singleton<ToolManager>.exists ? Singleton<ToolManager>.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.AssetEditor) : false;
		}
	}

	public bool isGame {
		get {
			return Singleton<ToolManager>.exists ? Singleton<ToolManager>.instance.m_properties.m_mode.IsFlagSet(ItemClass.Availability.Game) : true;
		}
	}

	public static EconomyPanel economyPanel {
		get {
			if (m_EconomyPanel == null) {
				UIComponent component = UIView.Find ("EconomyPanel");
				if (component != null) {
					m_EconomyPanel = component.GetComponent<EconomyPanel> ();
				}
			}
			return m_EconomyPanel;
		}
	}

	public static CameraController cameraController {
		get {
			if (m_CameraController == null) {
				GameObject mainCamera = GameObject.FindGameObjectWithTag ("MainCamera");
				if (mainCamera != null) {
					m_CameraController = mainCamera.GetComponent<CameraController> ();
				}
			}
			return m_CameraController;
		}
	}

	public static UnlockingPanel unlockingPanel {
		get {
			if (m_UnlockingPanel == null) {
				UIComponent component = UIView.Find ("UnlockingPanel");
				if (component != null) {
					m_UnlockingPanel = component.GetComponent<UnlockingPanel> ();
				}
			}
			return m_UnlockingPanel;
		}
	}

	public static TutorialAdvisorPanel advisorPanel {
		get {
			if (m_AdvisorPanel == null) {
				UIComponent component = UIView.Find ("TutorialAdvisorPanel");
				if (component != null) {
					m_AdvisorPanel = component.GetComponent<TutorialAdvisorPanel> ();
				}
			}
			return m_AdvisorPanel;
		}
	}

	public static PoliciesPanel policiesPanel {
		get {
			if (m_PoliciesPanel == null) {
				UIComponent component = UIView.Find ("PoliciesPanel");
				if (component != null) {
					m_PoliciesPanel = component.GetComponent<PoliciesPanel> ();
				}
			}
			return m_PoliciesPanel;
		}
	}

	public static InfoViewsPanel infoViewsPanel {
		get {
			if (m_InfoViewsPanel == null) {
				// This panel is searched as a UIPanel by type and name, unlike the plain name
				// lookups of the other panels.
				UIComponent component = UIView.Find<UIPanel>("InfoViewsPanel");
				if (component != null) {
					m_InfoViewsPanel = component.GetComponent<InfoViewsPanel> ();
				}
			}
			return m_InfoViewsPanel;
		}
	}

	public void CloseEverything () {
		CloseAllPanels ();
		CloseToolbar ();
		WorldInfoPanel.HideAllWorldInfoPanels ();
		UIView.library.Hide ("PublicTransportDetailPanel");
	}

	public void CloseAllPanels () {
		if (economyPanel != null) {
			economyPanel.Hide ();
		}
		if (policiesPanel != null) {
			policiesPanel.Hide ();
		}
	}

	public void CloseToolbar () {
		if (closeToolbarButton != null) {
			// The toolbar is closed through a simulated click, so whatever the button does on
			// click runs.
			closeToolbarButton.SimulateClick ();
		}
	}

	/// <summary>
	/// Builds a map from each tool's concrete type to its instance; two tools of the same type
	/// would make Add throw ArgumentException. If no ToolController is found, m_Tools stays as it
	/// was and the next call tries again; a destroyed controller (a level left) is collected anew.
	/// </summary>
	private static void CollectTools() {
		if (toolController != null) {
			m_Tools = new Dictionary<Type, ToolBase> ();
			for (int i = 0; i < toolController.Tools.Length; i++) {
				m_Tools.Add (toolController.Tools [i].GetType (), toolController.Tools [i]);
			}
		}
	}

	/// <summary>
	/// One-shot flag read by SetTool: setting it true spares the open world info panels on the next
	/// successful tool switch, after which SetTool clears it.
	/// </summary>
	public static bool keepThisWorldInfoPanel
	{
		get;set;
	}

	public static T SetTool<T>() where T : ToolBase {
		// This checks the field, not the property, so a controller Unity has destroyed reads as
		// null here and forces a fresh map from the current controller.
		if (m_Tools == null || m_ToolController == null) {
			CollectTools();
		}
		ToolBase tool;
		// Keys are exact runtime types, so T must be the tool's concrete class; asking for a base
		// class returns null even if a subclass instance is registered. On a miss nothing is
		// hidden and the flag stays set.
		if (toolController != null && m_Tools.TryGetValue(typeof(T), out tool)) {
			if (!keepThisWorldInfoPanel) {
				WorldInfoPanel.HideAllWorldInfoPanels();
			}
			GameAreaInfoPanel.Hide();
			keepThisWorldInfoPanel = false;
			// The tool is assigned only on change, so re-selecting the active tool leaves the
			// ToolController's current tool untouched.
			if (toolController.CurrentTool != tool) {
				toolController.CurrentTool = tool;
			}
			return tool as T;
		}
		return null;
	}

	public static T GetTool<T>() where T : ToolBase {
		if (m_Tools == null || m_ToolController == null) {
			CollectTools();
		}
		ToolBase tool;
		// Same lookup as SetTool, with no panel or flag side effects.
		if (toolController != null && m_Tools.TryGetValue(typeof(T), out tool)) {
			return tool as T;
		}
		return null;
	}

	public static T GetCurrentTool<T>() where T : ToolBase {
		if (m_Tools == null || m_ToolController == null) {
			CollectTools();
		}
		if (toolController != null) {
			// The as cast yields null when the active tool is not a T or subclass of T, and also
			// when no tool is active.
			return toolController.CurrentTool as T;
		}
		return null;
	}

	private void OnDestroy() {
		// Clearing the tool caches makes the next tool call rebuild the map; the panel caches rely
		// on Unity's destroyed-object null check instead.
		m_ToolController = null;
		m_Tools = null;
	}

	public static bool IsUnlocked(MilestoneInfo milestone)
	{
		// Every IsUnlocked overload treats a missing UnlockManager as unlocked.
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(milestone);
		}
		return true;
	}

	public static bool IsUnlocked(DistrictPolicies.Types policyType)
	{
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(policyType);
		}
		return true;
	}

	public static bool IsUnlocked(DistrictPolicies.Policies policy)
	{
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(policy);
		}
		return true;
	}

	public static bool GetUnlockingInfo(MilestoneInfo milestone, out string unlockDesc, out string currentValue, out string targetValue, out string progress, out string locked)
	{
		if (!IsUnlocked(milestone))
		{
			FastList<MilestoneInfo.ProgressInfo> array;
			// Starts from the overall progress returned here, then replaces it with the first step
			// not yet passed; with steps passed, passed, open, the third is reported.
			MilestoneInfo.ProgressInfo info = milestone.GetLocalizedProgress(out array);
			if (array.m_size > 0)
			{
				for (int i = 0; i < array.m_size; i++)
				{
					if (!array[i].m_passed)
					{
						info = array[i];
						break;
					}
				}
			}
			progress = info.m_progress;
			if (progress == null)
			{
				progress = "Progress missing";
			}
			currentValue = info.m_current.ToString();
			targetValue = info.m_max.ToString();
			// bool.ToString gives "True", so callers receive the lock state as text.
			locked = true.ToString();
			unlockDesc = info.m_description;
			return true;
		}
		progress = string.Empty;
		// Unlocked milestones report current 0 of target 1, empty texts and "False", and return
		// false.
		currentValue = ((uint)0).ToString();
		targetValue = ((uint)1).ToString();
		unlockDesc = string.Empty;
		locked = false.ToString();
		return false;
	}

	public static bool IsUnlocked(UnlockManager.Feature feature)
	{
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(feature);
		}
		return true;
	}

	public static bool IsUnlocked(ItemClass.Service service)
	{
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(service);
		}
		return true;
	}

	public static bool IsUnlocked(ItemClass.Zone zone)
	{
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(zone);
		}
		return true;
	}

	public static bool IsUnlocked(ItemClass.SubService subService)
	{
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(subService);
		}
		return true;
	}

	public static bool IsUnlocked(InfoManager.InfoMode mode)
	{
		if (Singleton<UnlockManager>.exists)
		{
			return Singleton<UnlockManager>.instance.Unlocked(mode);
		}
		return true;
	}
}
