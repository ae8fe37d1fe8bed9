/*
 * Supplies the Beautification service's build-menu tab. It decides which net, prop and tree
 * prefabs appear under each category button, rebuilds the button list, and turns a button click
 * into an active placement tool. The category checks add extra rules on top of the base panel's
 * own tests, several of them only while the tool controller is in game mode. The click handler
 * picks the tool from the type of prefab stored on the button.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public sealed class BeautificationPanel : GeneratedScrollPanel
{
    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.Beautification;
        }
    }

    public override UIVerticalAlignment buttonsAlignment
    {
        get
        {
            return UIVerticalAlignment.Middle;
        }
    }

    /// <summary>
    /// Accepts a net whenever the base test does. Otherwise pedestrian or bicycle nets are accepted
    /// only under LandscapingPaths and decoration walls only under LandscapingFences, and any other
    /// net is rejected. So a footpath that fails the base test still shows, but in the paths tab
    /// only.
    /// </summary>
    protected override bool IsCategoryValid(NetInfo info, bool ignoreCategories)
    {
        if (base.IsCategoryValid(info, ignoreCategories))
        {
            return true;
        }
        if (info.m_hasPedestrianLanes || (info.m_vehicleTypes & VehicleInfo.VehicleType.Bicycle) != VehicleInfo.VehicleType.None)
        {
            return this.category == "LandscapingPaths";
        }
        if (info.m_netAI is DecorationWallAI)
        {
            return this.category == "LandscapingFences";
        }
        return false;
    }

    /// <summary>
    /// In game mode, props from the four park categories are moved into the BeautificationProps tab
    /// when the Parks DLC is not owned, so they stay reachable without their own tabs. With the
    /// DLC, outside game mode, or on any other tab, the base rule decides.
    /// </summary>
    protected override bool IsCategoryValid(PropInfo info, bool ignore)
    {
        if (ToolsModifierControl.toolController.m_mode.IsFlagSet(ItemClass.Availability.Game))
        {
            switch (info.category)
            {
                case "BeautificationCityPark":
                case "BeautificationAmusementPark":
                case "BeautificationZoo":
                case "BeautificationNatureReserve":
                    if (this.category == "BeautificationProps" && !SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC))
                    {
                        return true;
                    }
                    break;
            }
        }

        return base.IsCategoryValid(info, ignore);
    }

    /// <summary>
    /// In game mode every tree is listed under LandscapingTrees and nowhere else, ignoring the base
    /// rule; other modes defer to it.
    /// </summary>
    protected override bool IsCategoryValid(TreeInfo info, bool ignore)
    {
        if (ToolsModifierControl.toolController.m_mode.IsFlagSet(ItemClass.Availability.Game))
        {
            return this.category == "LandscapingTrees";
        }
        return base.IsCategoryValid(info, ignore);
    }

    /// <summary>
    /// In game mode a prop whose category is BeautificationProps counts as part of this service
    /// even if the base check would refuse it; every other case defers to the base check.
    /// </summary>
    protected override bool IsServiceValid(PropInfo info)
    {
        if (ToolsModifierControl.toolController.m_mode.IsFlagSet(ItemClass.Availability.Game))
        {
            switch (info.category)
            {
                case "BeautificationProps":
                    return true;
            }
        }
        return base.IsServiceValid(info);
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();
        // Rebuilds the buttons with no filter after the base refresh, so the item list reflects
        // the category rules above.
        this.PopulateAssets(GeneratedScrollPanel.AssetFilter.All);

        // Refresh DLC badges if in AssetEditor mode.
        if (ToolsModifierControl.toolController.m_mode.IsFlagSet(ItemClass.Availability.AssetEditor))
        {
            RefreshDLCBadges();
        }
    }

    /// <summary>
    /// The button's objectUserData holds the prefab, and each prefab type is tested separately. If
    /// SetTool returns null, that branch does nothing.
    /// </summary>
    protected override void OnButtonClicked(UIComponent comp)
    {
        object objectUserData = comp.objectUserData;
        BuildingInfo buildingInfo = objectUserData as BuildingInfo;
        NetInfo netInfo = objectUserData as NetInfo;
        TransportInfo transportInfo = objectUserData as TransportInfo;
        TreeInfo treeInfo = objectUserData as TreeInfo;
        PropInfo propInfo = objectUserData as PropInfo;
        if (buildingInfo != null)
        {
            BuildingTool buildingTool = ToolsModifierControl.SetTool<BuildingTool>();
            if (buildingTool != null)
            {
                this.HideAllOptionPanels();
                buildingTool.m_prefab = buildingInfo;
                buildingTool.m_relocate = 0;
            }
        }
        if (netInfo != null)
        {
            NetTool netTool = ToolsModifierControl.SetTool<NetTool>();
            if (netTool != null)
            {
                // The option panel follows the net: park paths get the paths panel, level-3 nets
                // the floodwalls panel, level-4 nets the quays panel, and any other net the canals
                // panel.
                if (netInfo.GetSubService() == ItemClass.SubService.BeautificationParks)
                {
                    this.ShowPathsOptionPanel();
                }
                else if (netInfo.GetClassLevel() == ItemClass.Level.Level3)
                {
                    this.ShowFloodwallsOptionPanel();
                }
                else if (netInfo.GetClassLevel() == ItemClass.Level.Level4)
                {
                    this.ShowQuaysOptionPanel();
                }
                else
                {
                    this.ShowCanalsOptionPanel();
                }
                netTool.Prefab = netInfo;
            }
        }
        if (transportInfo != null)
        {
            TransportTool transportTool = ToolsModifierControl.SetTool<TransportTool>();
            if (transportTool != null)
            {
                this.HideAllOptionPanels();
                transportTool.m_prefab = transportInfo;
                transportTool.m_building = 0;
            }
        }
        if (treeInfo != null)
        {
            TreeTool treeTool = ToolsModifierControl.SetTool<TreeTool>();
            if (treeTool != null)
            {
                this.HideAllOptionPanels();
                treeTool.m_prefab = treeInfo;
                // The mode is set explicitly on each click, so whatever mode the shared tool had
                // before is overridden; the prop branch below does the same.
                treeTool.m_mode = TreeTool.Mode.Single;
            }
        }
        if (propInfo != null)
        {
            PropTool propTool = ToolsModifierControl.SetTool<PropTool>();
            if (propTool != null)
            {
                this.HideAllOptionPanels();
                propTool.m_prefab = propInfo;
                propTool.m_mode = PropTool.Mode.Single;
            }
        }
    }
}
