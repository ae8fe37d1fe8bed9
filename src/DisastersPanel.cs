/*
 * Lists disaster prefabs as buttons in a scroll panel, and on a click activates the disaster tool
 * with the clicked prefab. No building passes the service check, so the disaster asset filter
 * alone fills the list.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework;

public sealed class DisastersPanel : GeneratedScrollPanel
{
    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.None;
        }
    }

    protected override bool IsServiceValid(BuildingInfo info)
    {
        return false;
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();
        base.PopulateAssets(GeneratedScrollPanel.AssetFilter.Disaster);
    }

    protected override void OnButtonClicked(UIComponent comp)
    {
        object objectUserData = comp.objectUserData;

        DisasterInfo disasterPrefab = objectUserData as DisasterInfo;

        if (disasterPrefab != null)
        {
            DisasterTool disasterTool = ToolsModifierControl.SetTool<DisasterTool>();
            if (disasterTool != null)
            {
                disasterTool.m_prefab = disasterPrefab ;
            }
            // The options panel is shown only for disasters whose AI supports intensity, and only
            // while the tool manager mode includes game availability; in every other case all
            // option panels are hidden.
            if (disasterPrefab.m_disasterAI.SupportIntensity() && ToolManager.exists && (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None)
            {
                ShowDisastersOptionPanel();
            }
            else
            {
                HideAllOptionPanels();
            }
        }
    }
}
