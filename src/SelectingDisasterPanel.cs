/*
 * Shows a prompt while a disaster effect item waits for the user to pick a disaster, then hands
 * the picked disaster back to that item. Show stores the item and names the selected trigger's
 * milestone in the label. SelectDisaster forwards the choice and closes the prompt. Update cancels
 * the wait once the default tool is no longer active.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System;
using UnityEngine;

public class SelectingDisasterPanel : ToolsModifierControl
{
	private static SelectingDisasterPanel m_instance;

	private UILabel m_label;

	[UnityEngine.HideInInspector]
	public EffectItemDisaster m_currentEffectItem;

	/// <summary>
	/// Gets the instance.
	/// </summary>
	public static SelectingDisasterPanel instance {
		get {
			if((UnityEngine.Object)SelectingDisasterPanel.m_instance == (UnityEngine.Object)null) {
				// Resolved by panel name when unset; Awake also sets it, so this path runs only
				// before Awake or after the instance is destroyed.
				SelectingDisasterPanel.m_instance = UIView.Find<UIPanel>("SelectingDisasterPanel").GetComponent<SelectingDisasterPanel>();
			}
			return m_instance;
		}
	}

	/// <summary>
	/// Awake this instance.
	/// </summary>
	private void Awake() {
		SelectingDisasterPanel.m_instance = UIView.Find<UIPanel>("SelectingDisasterPanel").GetComponent<SelectingDisasterPanel>();
		m_label = base.Find<UILabel>("SelectingDisasterLabel");
		// Starts hidden with no pending item.
		Hide();
	}

	/// <summary>
	/// Selects the disaster.
	/// </summary>
	/// <param name="id">Identifier.</param>
	public void SelectDisaster(InstanceID id) {
		m_currentEffectItem.OnDisasterSelected(id.Disaster);
		Hide();
	}

	/// <summary>
	/// Show the specified effectItem.
	/// </summary>
	/// <param name="effectItem">Effect item.</param>
	public void Show(EffectItemDisaster effectItem) {
		m_label.text = LocaleFormatter.FormatGeneric("SCENARIOEDITOR_SELECTINGDISASTERFOR", new object[] { SelectedTrigger.instance.m_triggerMilestone.GetLocalizedName() });

		base.component.isVisible = true;
		m_currentEffectItem = effectItem;
	}

	/// <summary>
	/// Hide this instance.
	/// </summary>
	public void Hide() {
		base.component.isVisible = false;
		// Clearing the item ends the pending selection, so Update stops checking the tool.
		m_currentEffectItem = null;
	}

	/// <summary>
	/// Update this instance.
	/// </summary>
	private void Update() {
		if(m_currentEffectItem != null) {
			DefaultTool currentTool = ToolsModifierControl.GetCurrentTool<DefaultTool>();
			// Switching to any other tool abandons the selection and hides the prompt.
			if(currentTool == null) {
				Hide();
			}
		}
	}
}
