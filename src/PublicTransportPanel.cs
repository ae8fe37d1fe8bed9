/*
 * Lists public transport buildings, networks and transport lines in one scroll panel. A network
 * passes only when its service is public transport or road and it matches the current category.
 * Most categories match a vehicle-type flag, while buses need a transport-vehicle lane.
 * RefreshPanel populates all three asset kinds sorted by ItemsTypeReverseSort. A click picks the
 * building, transport or net tool by the type of the button's data. For networks, it also shows
 * the option panel matching the subservice.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.UI;

public sealed class PublicTransportPanel : GeneratedScrollPanel
{
    private static Dictionary<string, int> defaultCategoryOrder = new Dictionary<string, int>()
    {
        {"PublicTransportBus", 0},
        {"PublicTransportMetro", 1},
        {"PublicTransportTrain", 2},
        {"PublicTransportTram", 3},
        {"PublicTransportShip", 4},
        {"PublicTransportPlane", 5},
        {"PublicTransportMonorail", 6},
        {"PublicTransportCableCar", 7}
    };

    public override ItemClass.Service service
    {
        get
        {
            return ItemClass.Service.PublicTransport;
        }
    }

    /// <summary>
    /// The answer depends on the selected category as well as the network. For example, a network
    /// with the Train flag passes in PublicTransportTrain but fails in PublicTransportMetro, and an
    /// unknown category always yields false.
    /// </summary>
    private bool IsRoadEligibleToPublicTransport(NetInfo info)
    {
        switch(this.category)
        {
            case "PublicTransportTrain":
                return (info.m_vehicleTypes & VehicleInfo.VehicleType.Train) != VehicleInfo.VehicleType.None;
            case "PublicTransportMetro":
                return (info.m_vehicleTypes & VehicleInfo.VehicleType.Metro) != VehicleInfo.VehicleType.None;
            case "PublicTransportBus":
                // Buses test lane types instead of vehicle types: any lane of type
                // TransportVehicle qualifies the road.
                return (info.m_laneTypes & NetInfo.LaneType.TransportVehicle) != NetInfo.LaneType.None;
            case "PublicTransportTram":
                return (info.m_vehicleTypes & VehicleInfo.VehicleType.Tram) != VehicleInfo.VehicleType.None;
            case "PublicTransportShip":
                return (info.m_vehicleTypes & VehicleInfo.VehicleType.Ferry) != VehicleInfo.VehicleType.None;
            case "PublicTransportPlane":
                // The plane category matches networks carrying the Blimp vehicle type.
                return (info.m_vehicleTypes & VehicleInfo.VehicleType.Blimp) != VehicleInfo.VehicleType.None;
            case "PublicTransportMonorail":
                return (info.m_vehicleTypes & VehicleInfo.VehicleType.Monorail) != VehicleInfo.VehicleType.None;
            case "PublicTransportCableCar":
                return (info.m_vehicleTypes & VehicleInfo.VehicleType.CableCar) != VehicleInfo.VehicleType.None;
        }
        return false;
    }

    protected override bool IsCategoryValid(NetInfo info, bool ignoreCategories)
    {
        // ignoreCategories has no effect; validity is the same per-category eligibility test.
        return this.IsRoadEligibleToPublicTransport(info);
    }

    protected override bool IsServiceValid(NetInfo info)
    {
        // Road-service networks are accepted too. For example, an ordinary road with a
        // TransportVehicle lane passes both checks in the bus tab.
        bool flag = info.GetService() == this.service || info.GetService() == ItemClass.Service.Road;
        return flag && this.IsRoadEligibleToPublicTransport(info);
    }

    public override void RefreshPanel()
    {
        base.RefreshPanel();
        this.PopulateAssets(AssetFilter.Building | AssetFilter.Net | AssetFilter.Transport, new Comparison<PrefabInfo>(this.ItemsTypeReverseSort));
    }

    protected override void OnButtonClicked(UIComponent comp)
    {
        var data = comp.objectUserData;
        var buildingInfo = data as BuildingInfo;
        var netInfo = data as NetInfo;
        var transportInfo = data as TransportInfo;
        if (buildingInfo != null)
        {
            BuildingTool buildingTool = ToolsModifierControl.SetTool<BuildingTool>();
            if (buildingTool != null)
            {
                // Buildings and transport lines hide every option panel; networks show one
                // instead.
                HideAllOptionPanels();
                buildingTool.m_prefab = buildingInfo;
                buildingTool.m_relocate = 0;
            }
        }
        if (transportInfo != null)
        {
            TransportTool transportTool = ToolsModifierControl.SetTool<TransportTool>();
            if (transportTool != null)
            {
                HideAllOptionPanels();
                transportTool.m_prefab = transportInfo;
                transportTool.m_building = 0;
            }
        }
        if (netInfo != null)
        {
            var tool = ToolsModifierControl.SetTool<NetTool>();
            if (tool != null)
            {
                // Subservice selects the panel: metro shows tunnels; train, tram and monorail show
                // tracks; ship and plane show quays; cable car shows power lines. Anything else,
                // such as a road-service bus road, shows roads.
                var subService = netInfo.GetSubService();
                if (subService == ItemClass.SubService.PublicTransportMetro)
                {
                    ShowTunnelsOptionPanel();
                }
                else if (subService == ItemClass.SubService.PublicTransportTrain ||
                    subService == ItemClass.SubService.PublicTransportTram ||
                    subService == ItemClass.SubService.PublicTransportMonorail
                )
                {
                    ShowTracksOptionPanel();
                }
                else if (subService == ItemClass.SubService.PublicTransportShip || subService == ItemClass.SubService.PublicTransportPlane)
                {
                    ShowQuaysOptionPanel();
                }
                else if (subService == ItemClass.SubService.PublicTransportCableCar)
                {
                    ShowPowerLinesOptionPanel();
                }
                else
                {
                    ShowRoadsOptionPanel();
                }
                // The prefab is handed to the net tool after the option panel has been chosen.
                tool.Prefab = netInfo;
            }
        }
    }
}
