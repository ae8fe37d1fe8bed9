/*
 * Exposes the net tool's snapping flags as static bool properties and keeps five checkboxes in
 * step with them. Each property reads or sets bits of m_netTool.m_snap, then looks up the panel by
 * name and calls EnsureCheckBoxes, so a change from code or from one checkbox shows on all of
 * them. The checkbox handlers just call the setters. EnsureCheckBoxes detaches a handler while it
 * writes that checkbox, so the write does not call the setter again. Awake must run before any
 * property is used, since all of them go through the static m_netTool.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class SnapSettingsPanel : ToolsModifierControl {

	[SerializeField]
	private UICheckBox m_SnapAngleCheckBox;

	[SerializeField]
	private UICheckBox m_SnapLengthCheckBox;

	[SerializeField]
	private UICheckBox m_SnapGridCheckBox;

	[SerializeField]
	private UICheckBox m_SnapGuidelinesCheckBox;

	[SerializeField]
	private UICheckBox m_SnapAllCheckBox;
	
	/// <summary>
	/// Static so the static properties can reach it; Awake sets it from GetTool.
	/// </summary>
	private static NetTool m_netTool;

	public static bool snapToAngles {
		get { return (m_netTool.m_snap & NetTool.Snapping.Angle) != 0; }
		set { 
			if (value) {
				m_netTool.m_snap |= NetTool.Snapping.Angle;
			} else {
				// Clears just this bit and leaves the other snapping flags untouched.
				m_netTool.m_snap &= ~NetTool.Snapping.Angle;
			}
			SnapSettingsPanel instance = SnapSettingsPanel.instance;
			if (instance != null) {
				instance.EnsureCheckBoxes();
			}
		}
	}
	
	public static bool snapToLength {
		get { return (m_netTool.m_snap & NetTool.Snapping.Length) != 0; }
		set { 
			if (value) {
				m_netTool.m_snap |= NetTool.Snapping.Length;
			} else {
				m_netTool.m_snap &= ~NetTool.Snapping.Length;
			}
			SnapSettingsPanel instance = SnapSettingsPanel.instance;
			if (instance != null) {
				instance.EnsureCheckBoxes();
			}
		}
	}
	
	public static bool snapToGrid {
		get { return (m_netTool.m_snap & NetTool.Snapping.Grid) != 0; }
		set { 
			if (value) {
				m_netTool.m_snap |= NetTool.Snapping.Grid;
			} else {
				m_netTool.m_snap &= ~NetTool.Snapping.Grid;
			}
			SnapSettingsPanel instance = SnapSettingsPanel.instance;
			if (instance != null) {
				instance.EnsureCheckBoxes();
			}
		}
	}

	public static bool snapToHelperLine {
		get { return (m_netTool.m_snap & NetTool.Snapping.HelperLine) != 0; }
		set {
			if (value) {
				m_netTool.m_snap |= NetTool.Snapping.HelperLine;
			} else {
				m_netTool.m_snap &= ~NetTool.Snapping.HelperLine;
			}
			SnapSettingsPanel instance = SnapSettingsPanel.instance;
			if (instance != null) {
				instance.EnsureCheckBoxes();
			}
		}
	}
	
	public static bool snapToAll {
		// True only when m_snap equals All exactly, so clearing any single flag makes it false.
		get { return m_netTool.m_snap == NetTool.Snapping.All; }
		set { 
			// Overwrites the whole mask: true sets All and false sets None, turning every
			// individual flag on or off together.
			if (value) {
				m_netTool.m_snap = NetTool.Snapping.All;
			} else {
				m_netTool.m_snap = NetTool.Snapping.None;
			}
			SnapSettingsPanel instance = SnapSettingsPanel.instance;
			if (instance != null) {
				instance.EnsureCheckBoxes();
			}
		}
	}
	
	private void EnsureCheckBoxes() {
		// Only boxes that disagree with the tool are touched. Example: with everything on,
		// unchecking Grid clears that bit and snapToAll becomes false. The All box is then
		// unchecked here without firing OnAllCheck, which would otherwise set None and clear every
		// flag.
		if (m_SnapAngleCheckBox.isChecked != snapToAngles) {
			m_SnapAngleCheckBox.eventCheckChanged -= OnAngleCheck;
			m_SnapAngleCheckBox.isChecked = snapToAngles;
			m_SnapAngleCheckBox.eventCheckChanged += OnAngleCheck;
		}
		if (m_SnapLengthCheckBox.isChecked != snapToLength) {
			m_SnapLengthCheckBox.eventCheckChanged -= OnLengthCheck;
			m_SnapLengthCheckBox.isChecked = snapToLength;
			m_SnapLengthCheckBox.eventCheckChanged += OnLengthCheck;
		}
		if (m_SnapGridCheckBox.isChecked != snapToGrid) {
			m_SnapGridCheckBox.eventCheckChanged -= OnGridCheck;
			m_SnapGridCheckBox.isChecked = snapToGrid;
			m_SnapGridCheckBox.eventCheckChanged += OnGridCheck;
		}
		if (m_SnapGuidelinesCheckBox.isChecked != snapToHelperLine) {
			m_SnapGuidelinesCheckBox.eventCheckChanged -= OnGuidelinesCheck;
			m_SnapGuidelinesCheckBox.isChecked = snapToHelperLine;
			m_SnapGuidelinesCheckBox.eventCheckChanged += OnGuidelinesCheck;
		}
		if (m_SnapAllCheckBox.isChecked != snapToAll) {
			m_SnapAllCheckBox.eventCheckChanged -= OnAllCheck;
			m_SnapAllCheckBox.isChecked = snapToAll;
			m_SnapAllCheckBox.eventCheckChanged += OnAllCheck;
		}
	}

	private void Awake() {
		m_netTool = GetTool<NetTool>();
	}
	
	/// <summary>
	/// Subscribed only while enabled, so a disabled panel does not reset snapping on load.
	/// </summary>
	private void OnEnable() {
		Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
	}
	
	private void OnDisable() {
		Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
	}

	private void OnLevelLoaded(SimulationManager.UpdateMode updateMode) {
		// Turns on four flags through the setters, and each setter also calls EnsureCheckBoxes.
		snapToAngles = true;
		snapToGrid = true;
		snapToLength = true;
		snapToHelperLine = true;
		// Checkboxes are set from the tool, and removing each handler before adding it keeps a
		// single subscription across repeated level loads.
		m_SnapAngleCheckBox.isChecked = snapToAngles;
		m_SnapAngleCheckBox.eventCheckChanged -= OnAngleCheck;
		m_SnapAngleCheckBox.eventCheckChanged += OnAngleCheck;
		m_SnapLengthCheckBox.isChecked = snapToLength;
		m_SnapLengthCheckBox.eventCheckChanged -= OnLengthCheck;
		m_SnapLengthCheckBox.eventCheckChanged += OnLengthCheck;
		m_SnapGridCheckBox.isChecked = snapToGrid;
		m_SnapGridCheckBox.eventCheckChanged -= OnGridCheck;
		m_SnapGridCheckBox.eventCheckChanged += OnGridCheck;
		m_SnapGuidelinesCheckBox.isChecked = snapToHelperLine;
		m_SnapGuidelinesCheckBox.eventCheckChanged -= OnGuidelinesCheck;
		m_SnapGuidelinesCheckBox.eventCheckChanged += OnGuidelinesCheck;
		m_SnapAllCheckBox.isChecked = snapToAll;
		m_SnapAllCheckBox.eventCheckChanged -= OnAllCheck;
		m_SnapAllCheckBox.eventCheckChanged += OnAllCheck;
	}

	private void OnAngleCheck(UIComponent comp, bool value) {
		snapToAngles = value;
	}

	private void OnLengthCheck(UIComponent comp, bool value) {
		snapToLength = value;
	}
	
	private void OnGridCheck(UIComponent comp, bool value) {
		snapToGrid = value;
	}

	private void OnGuidelinesCheck(UIComponent comp, bool value) {
		snapToHelperLine = value;
	}

	private void OnAllCheck(UIComponent comp, bool value) {
		snapToAll = value;
	}

	public static void ToggleVisibility(bool show) {
		if (show) {
			// Visibility is switched through the UIView library by the panel's name, so no
			// instance is needed.
			UIView.library.Show("SnapSettingsPanel");
		} else {
			UIView.library.Hide("SnapSettingsPanel");
		}
	}

	public static bool isVisible {
		get {
			SnapSettingsPanel instance = SnapSettingsPanel.instance;
			// False when the panel is not found in the library.
			if (instance != null) {
				return instance.component.isVisible;
			}
			return false;
		}
	}

	private static SnapSettingsPanel instance {
		get {
			// Looked up by name on every access; null when the library has no such component or
			// that component lacks this script.
			UIComponent comp = UIView.library.Get<UIComponent>("SnapSettingsPanel");
			if (comp != null) {
				return comp.GetComponent<SnapSettingsPanel>();
			} 
			return null;
		}
	}
}
