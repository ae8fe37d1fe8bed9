/*
 * Builds the asset editor's main toolbar from the prefab being edited. Whenever the edited prefab
 * changes or the locale switches, RefreshTarget clears the tabs, adds a set chosen by prefab type
 * and then always ends with a separator and the settings tab. Awake has to find the sub-building
 * button and the reference selector panel before any refresh, because refreshes show or hide the
 * button and the button opens the selector. The width and length properties expose the edited
 * prefab's dimensions as text. The sub-building flow lets the user pick a building and place it
 * with the building tool.
 */
using ColossalFramework;
using ColossalFramework.UI;
using System;
using UnityEngine;
using ColossalFramework.Globalization;
using ColossalFramework.PlatformServices;

public class AssetEditorMainToolbar : MainToolbar {
	private UIButton m_SubBuildingButton;
	private UIPanel m_SelectRef;

	protected override void Awake() {
		base.Awake();
		m_SubBuildingButton = UIView.Find<UIButton>("SubBuildingButton");
		m_SubBuildingButton.eventClicked += new MouseEventHandler(OnSubBuildingClick);
		m_SubBuildingButton.Hide();

		m_SelectRef = GameObject.Find("SelectReference").GetComponent<UIPanel>();
		m_SelectRef.isVisible = false;
	}

	protected override void OnEnable() {
		base.OnEnable();
		if (ToolsModifierControl.toolController != null) {
			// Subscribed only while enabled; OnDisable removes the same handler, so a disabled
			// toolbar does not rebuild.
			ToolsModifierControl.toolController.eventEditPrefabChanged += RefreshTarget;
		}
	}

	protected override void OnDisable() {
		base.OnDisable();
		if (ToolsModifierControl.toolController != null) {
			ToolsModifierControl.toolController.eventEditPrefabChanged -= RefreshTarget;
		}
	}

	protected override void OnLocaleChanged() {
		base.OnLocaleChanged();
		RefreshTarget(ToolsModifierControl.toolController.m_editPrefabInfo);
	}

	void RefreshTarget(PrefabInfo info) {
		// The button is hidden up front, and only the propping branch shows it again. Prefab types
		// are tested separately, so a null or unmatched prefab leaves only the trailing separator
		// and settings tab.
		ResetPanel();
		m_SubBuildingButton.Hide();
		var building = info as BuildingInfo;
		if (building != null) {
			// A building whose AI is an intersection gets road and beautification tabs; any other
			// building also gets surface and prop tabs.
			if (building.GetAI() as IntersectionAI != null) {
				RefreshForIntersection();
			} else {
				RefreshForPropping();
			}
		}
		var tree = info as TreeInfo;
		if (tree != null) {
			RefreshForTree();
		}
		var road = info as NetInfo;
		if (road != null) {
			RefreshForRoad();
		}

		var tabstrip = ToolsModifierControl.mainToolbar.component as UITabstrip;
		SpawnSeparator(tabstrip);
		SpawnSubEntry(tabstrip, "AssetEditorSettings", "DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
	}

	void RefreshForRoad() {
		var tabstrip = ToolsModifierControl.mainToolbar.component as UITabstrip;
		// Each branch clears the tab selection before base.RefreshPanel rebuilds the common tabs.
		tabstrip.selectedIndex = -1;
		base.RefreshPanel();
		SpawnSubEntry(tabstrip, "EditRoadPlacement", "MAIN_TOOL", null, "ToolbarIcon", true);
		SpawnSeparator(tabstrip);
		SpawnSubEntry(tabstrip, "Roads", "MAIN_TOOL", null, "ToolbarIcon", true);
	}

	void RefreshForTree() {
		var tabstrip = ToolsModifierControl.mainToolbar.component as UITabstrip;
		tabstrip.selectedIndex = -1;
		base.RefreshPanel();
	}

	void RefreshForIntersection() {
		var tabstrip = ToolsModifierControl.mainToolbar.component as UITabstrip;
		tabstrip.selectedIndex = -1;
		base.RefreshPanel();
		SpawnSubEntry(tabstrip, "Roads", "MAIN_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(tabstrip, "Beautification", "DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
	}

	void RefreshForPropping() {
		var tabstrip = ToolsModifierControl.mainToolbar.component as UITabstrip;
		tabstrip.selectedIndex = -1;
		base.RefreshPanel();
		SpawnSubEntry(tabstrip, "Roads", "MAIN_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(tabstrip, "Beautification", "DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(tabstrip, "Surface", "DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSeparator(tabstrip);
		AddMainToolbarProps(tabstrip);
		m_SubBuildingButton.Show();
	}

	void AddMainToolbarProps(UITabstrip strip) {
		SpawnSubEntry(strip, "PropsBillboards",	"DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(strip, "PropsSpecialBillboards",	"DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(strip, "PropsIndustrial",	"DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(strip, "PropsParks",		"DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(strip, "PropsCommon",		"DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(strip, "PropsResidential",	"DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
		SpawnSubEntry(strip, "PropsMarkers",	"DECORATIONEDITOR_TOOL", null, "ToolbarIcon", true);
	}

	public string decorationWidth {
		get {
			if (ToolsModifierControl.toolController != null && ToolsModifierControl.toolController.m_editPrefabInfo != null) {
				return ToolsModifierControl.toolController.m_editPrefabInfo.GetWidth().ToString();
			} else {
				// Returned when there is no tool controller or nothing is being edited.
				return "N/A";
			}
		} set {
			if (ToolsModifierControl.toolController != null && ToolsModifierControl.toolController.m_editPrefabInfo != null) {
				// Unparseable text falls back to 1, and the result is clamped to the prefab's own
				// range; e.g. with a range of 2 to 8, "12" sets 8 and "abc" sets 2.
				var curValue = 1;
				int value2;
				if (Int32.TryParse(value, out value2)) {
					curValue = value2;
				}
				int minValue;
				int maxValue;
				ToolsModifierControl.toolController.m_editPrefabInfo.GetWidthRange(out minValue, out maxValue);
				ToolsModifierControl.toolController.m_editPrefabInfo.SetWidth(Mathf.Clamp(curValue, minValue, maxValue));
			}
		}
	}

	public string decorationLength {
		get {
			if (ToolsModifierControl.toolController != null && ToolsModifierControl.toolController.m_editPrefabInfo != null) {
				return ToolsModifierControl.toolController.m_editPrefabInfo.GetLength().ToString();
			} else {
				return "N/A";
			}
		}
		set {
			if (ToolsModifierControl.toolController != null && ToolsModifierControl.toolController.m_editPrefabInfo != null) {
				// Same parsing and clamping as the width, but using the length range.
				var curValue = 1;
				int value2;
				if (Int32.TryParse(value, out value2)) {
					curValue = value2;
				}
				int minValue;
				int maxValue;
				ToolsModifierControl.toolController.m_editPrefabInfo.GetLengthRange(out minValue, out maxValue);
				ToolsModifierControl.toolController.m_editPrefabInfo.SetLength(Mathf.Clamp(curValue, minValue, maxValue));
			}
		}
	}

	private void OnSubBuildingClick(UIComponent component, UIMouseEventParameter eventParam) {
		// Acts as a toggle. If the selector is open or the building tool is already active, both
		// are closed by returning to the default tool. Otherwise the selector is reset, filtered
		// to buildings, wired to OnConfirmReference, shown and focused.
		if (m_SelectRef.isVisible || ToolsModifierControl.toolController.CurrentTool == GetTool<BuildingTool>()) {
			m_SelectRef.isVisible = false;
			SetTool<DefaultTool>();
		} else {
			AssetImporterAssetTemplate template = m_SelectRef.GetComponent<AssetImporterAssetTemplate>();
			template.ReferenceCallback = OnConfirmReference;
			template.Reset();
			template.RefreshWithFilter(AssetImporterAssetTemplate.Filter.Buildings, null);
			m_SelectRef.isVisible = true;
			m_SelectRef.Focus();
		}
	}
	private void OnConfirmReference(PrefabInfo template) {
		// The selector closes on any choice, but only a building starts the building tool, with
		// the chosen prefab to place.
		m_SelectRef.isVisible = false;
		var building = template as BuildingInfo;
		if (building == null) {
			return;
		}
		var tool = SetTool<BuildingTool>();
		if (tool != null) {
			tool.m_prefab = building;
		}
	}
}
