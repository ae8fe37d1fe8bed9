/*
 * Shows a labelled panel while the user picks a disaster for one effect item, passes the chosen
 * disaster ID back to that item, then hides. Show stores the item and Hide clears it, so a
 * non-null m_currentEffectItem marks the panel as in use and SelectDisaster must follow a Show.
 * Update hides the panel once the current tool is no longer a DisasterTool.
 */
using UnityEngine;
using ColossalFramework.UI;

public class AddingDisasterPanel : ToolsModifierControl
{
    private static AddingDisasterPanel m_instance;

    private UILabel m_label;

    [HideInInspector]
    public EffectItemDisaster m_currentEffectItem;

    public static AddingDisasterPanel instance
    {
        get
        {
            // The instance is resolved here on first access if Awake has not set it yet.
            if (m_instance == null)
            {
                m_instance = UIView.Find<UIPanel>("AddingDisasterPanel").GetComponent<AddingDisasterPanel>();
            }
            return m_instance;
        }
    }

    private void Awake()
    {
        m_instance = UIView.Find<UIPanel>("AddingDisasterPanel").GetComponent<AddingDisasterPanel>();
        m_label = Find<UILabel>("AddingDisasterLabel");
        Hide();
    }

    public void SelectDisaster(ushort disasterID)
    {
        m_currentEffectItem.OnDisasterSelected(disasterID);
        Hide();
    }

    public void Show(EffectItemDisaster effectItem)
    {
        m_label.text = LocaleFormatter.FormatGeneric("SCENARIOEDITOR_ADDINGDISASTERFOR", SelectedTrigger.instance.m_triggerMilestone.GetLocalizedName());
        component.isVisible = true;
        m_currentEffectItem = effectItem;
    }

    public void Hide()
    {
        component.isVisible = false;
        m_currentEffectItem = null;
    }

    private void Update()
    {
        // Switching to any tool other than a DisasterTool cancels the pick.
        if (m_currentEffectItem != null)
        {
            DisasterTool disasterTool = GetCurrentTool<DisasterTool>();
            if (disasterTool == null)
            {
                Hide();
            }
        }
    }
}
