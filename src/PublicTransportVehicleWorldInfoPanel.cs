/*
 * Shows a world info panel for a public transport vehicle, with its owning building, line,
 * passenger load, trip progress and a type icon. Start looks up the child controls by name and
 * hooks up the owner click and the icon resize handler. OnSetTarget sets the line button
 * visibility once for each target, and UpdateBindings refreshes the labels. Each of these first
 * resolves the selected vehicle to the lead vehicle of its chain through GetFirstVehicle, then
 * reads that entry from the vehicle buffer. Trip progress is cached per vehicle, so the last known
 * figures stay on screen when the AI reports none.
 */
using System;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;


public sealed class PublicTransportVehicleWorldInfoPanel : VehicleWorldInfoPanel
{
    private UIButton m_Owner;
    private UISprite m_VehicleType;
    private UILabel m_Line;
    private UILabel m_Passengers;
    private UIProgressBar m_DistanceTraveled;
    private UILabel m_DistanceProgress;
    
    /// <summary>
    /// The last progress pair read for m_cachedProgressVehicle, reused by UpdateBindings when
    /// GetProgressStatus returns false for that same vehicle.
    /// </summary>
    private float m_cachedCurrentProgress;
    private float m_cachedTotalProgress;
    private ushort m_cachedProgressVehicle;

    private UIButton m_modifyLine;
    private UIButton m_linesOverview;

    /// <summary>
    /// The other methods use these fields directly, so they depend on Start having run and found
    /// every named child.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        this.m_Line = base.Find<UILabel>("Line");

        this.m_Owner = base.Find<UIButton>("Owner");
        this.m_Owner.eventClick += OnTargetClick;

        this.m_VehicleType = base.Find<UISprite>("VehicleType");
        // Every time a new sprite name is assigned, the icon is resized to match that sprite.
        this.m_VehicleType.eventSpriteNameChanged += IconChanged;

        this.m_Passengers = base.Find<UILabel>("Passengers");
        this.m_DistanceTraveled = base.Find<UIProgressBar>("DistanceTraveled");
        this.m_DistanceProgress = base.Find<UILabel>("DistanceProgress");
        
        this.m_modifyLine = base.Find<UIButton>("ModifyLine");
        this.m_linesOverview = base.Find<UIButton>("LinesOverview");
    }

    /// <summary>
    /// Looks the new name up in the icon's own atlas and copies that sprite's pixel size. A name
    /// the atlas lacks, such as the empty string the icon helpers can return, leaves the size
    /// unchanged.
    /// </summary>
    private void IconChanged(UIComponent comp, string text)
    {
        UITextureAtlas.SpriteInfo sprite = this.m_VehicleType.atlas[text];
        if (sprite != null)
        {
            this.m_VehicleType.size = sprite.pixelSize;
        }
    }

    /// <summary>
    /// Shows the Modify Line and Lines Overview buttons only when the lead vehicle belongs to a
    /// transport line. If the target is not a vehicle, or its lead vehicle is 0, their visibility
    /// is left as it was.
    /// </summary>
    protected override void OnSetTarget()
    {
        base.OnSetTarget();

        if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
        {
            InstanceID id = m_InstanceID;
            ushort vehicleID = m_InstanceID.Vehicle;
            // The lead vehicle of the chain is the one whose line, owner and passenger data are
            // read, not whichever car was clicked.
            ushort nextVehicle = VehicleManager.instance.m_vehicles.m_buffer[vehicleID].GetFirstVehicle(vehicleID);
            if(nextVehicle != 0)
            {
                id.Vehicle = nextVehicle;


                bool hasLine = VehicleManager.instance.m_vehicles.m_buffer[nextVehicle].m_transportLine != 0;

                this.m_modifyLine.isVisible = hasLine;
                this.m_linesOverview.isVisible = hasLine;

                
            }
            
        }
    }

    protected override void UpdateBindings()
    {
        base.UpdateBindings();

        if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
        {
            InstanceID id = m_InstanceID;
            ushort vehicleID = m_InstanceID.Vehicle;
            ushort nextVehicle = VehicleManager.instance.m_vehicles.m_buffer[vehicleID].GetFirstVehicle(vehicleID);
            if(nextVehicle != 0)
            {
                // This copy points at the lead vehicle and is passed to GetBuildingName below.
                id.Vehicle = nextVehicle;

                VehicleInfo info = VehicleManager.instance.m_vehicles.m_buffer[nextVehicle].Info;

                InstanceID owner = info.m_vehicleAI.GetOwnerID(nextVehicle, ref VehicleManager.instance.m_vehicles.m_buffer[nextVehicle]);
                // Building 0 means the vehicle has no owning building, so the whole owner row is
                // hidden.
                if (owner.Building != 0)
                {
                    this.m_Owner.parent.isVisible = true;
                    this.m_Owner.objectUserData = owner;
                    this.m_Owner.text = Singleton<BuildingManager>.instance.GetBuildingName(owner.Building, id);
                    this.ShortenTextToFitParent(this.m_Owner);
                    // The owner button can be clicked only when the building has no
                    // IncomingOutgoing flag.
                    this.m_Owner.isEnabled = ((Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)owner.Building].m_flags & Building.Flags.IncomingOutgoing) == Building.Flags.None);
                }
                else
                {
                    this.m_Owner.parent.isVisible = false;
                }

                string passengerText;
                int currentPassengerCount;
                int maxPassengers;
                // Only the counts are used; the returned text is ignored. A capacity of 0 hides
                // the passenger label.
                info.m_vehicleAI.GetBufferStatus(nextVehicle, ref VehicleManager.instance.m_vehicles.m_buffer[nextVehicle], out passengerText, out currentPassengerCount, out maxPassengers);
                if (maxPassengers != 0)
                {
                    this.m_Passengers.text = LocaleFormatter.FormatGeneric("VEHICLE_PASSENGERS", currentPassengerCount, maxPassengers);
                    this.m_Passengers.isVisible = true;
                }
                else
                {
                    this.m_Passengers.isVisible = false;
                }
                
                float currentProgress;
                float totalProgress;

                // Cached values are reused only when the AI reports no progress and the vehicle is
                // the same as last time. In every other case, including a false result for a newly
                // selected vehicle, whatever came back is stored as the new cache.
                if (!info.m_vehicleAI.GetProgressStatus(nextVehicle, ref VehicleManager.instance.m_vehicles.m_buffer[nextVehicle], out currentProgress, out totalProgress) && nextVehicle == this.m_cachedProgressVehicle)
                {
                    currentProgress = this.m_cachedCurrentProgress;
                    totalProgress = this.m_cachedTotalProgress;
                }
                else
                {
                    this.m_cachedCurrentProgress = currentProgress;
                    this.m_cachedTotalProgress = totalProgress;
                    this.m_cachedProgressVehicle = nextVehicle;
                }

                // A total of 0 hides both progress rows, which also prevents a division by zero.
                // For example, current 300 and total 1200 give progress 0.25, so the bar is set to
                // 0.25 and the label reads 25.
                if (totalProgress != 0f)
                {
                    this.m_DistanceTraveled.parent.Show();
                    this.m_DistanceProgress.parent.Show();
                    
                    float progress = currentProgress / totalProgress;
                    int percent = Mathf.RoundToInt(progress * 100f);
                    this.m_DistanceTraveled.value = progress;
                    this.m_DistanceProgress.text = LocaleFormatter.FormatPercentage(percent);
                }
                else
                {
                    this.m_DistanceTraveled.parent.Hide();
                    this.m_DistanceProgress.parent.Hide();
                }

                // Without a TransportManager, the line row and the icon keep their previous state.
                if (TransportManager.exists)
                {
                    ushort lineID = VehicleManager.instance.m_vehicles.m_buffer[nextVehicle].m_transportLine;
                    if (lineID != 0)
                    {
                        this.m_Line.parent.isVisible = true;
                        
                        this.m_Line.text = TransportManager.instance.GetLineName(lineID);
                        TransportInfo transportInfo = TransportManager.instance.m_lines.m_buffer[lineID].Info;
                        // For a vehicle on a line, the icon comes from the line's transport type,
                        // not from the vehicle's own class.
                        this.m_VehicleType.spriteName = PublicTransportWorldInfoPanel.GetVehicleTypeIcon(transportInfo.m_transportType);
                    }
                    else
                    {
                        // With no line, the icon is picked from the vehicle's service, sub-service
                        // and vehicle type.
                        this.m_VehicleType.spriteName = GetVehicleIcon(info.GetService(), info.GetSubService(), info.m_vehicleType);
                        this.m_Line.parent.isVisible = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Public transport sub-services map directly to their icon names. An unmatched public
    /// transport sub-service returns an empty string rather than falling through to the type
    /// lookup. Any other service falls back to GetVehicleTypeIcon.
    /// </summary>
    public static string GetVehicleIcon(ItemClass.Service service, ItemClass.SubService subService, VehicleInfo.VehicleType type)
    {
        if (service == ItemClass.Service.PublicTransport)
        {
            switch (subService)
            {
                case ItemClass.SubService.PublicTransportTaxi:
                    return "SubBarPublicTransportTaxi";
                case ItemClass.SubService.PublicTransportMetro:
                    return "SubBarPublicTransportMetro";
                case ItemClass.SubService.PublicTransportTrain:
                    return "SubBarPublicTransportTrain";
                case ItemClass.SubService.PublicTransportShip:
                    return "SubBarPublicTransportShip";
                case ItemClass.SubService.PublicTransportPlane:
                    return "SubBarPublicTransportPlane";
                case ItemClass.SubService.PublicTransportCableCar:
                    return "SubBarPublicTransportCableCar";
                case ItemClass.SubService.PublicTransportTours:
                    return "SubBarPublicTransportTours";
                default:
                    return string.Empty;
            }
        }

        return GetVehicleTypeIcon(type);
    }

    /// <summary>
    /// Maps by vehicle type alone. Ship and Ferry share the ship icon, Car gets the taxi icon, and
    /// any unlisted type gets an empty string.
    /// </summary>
    public static string GetVehicleTypeIcon(VehicleInfo.VehicleType type)
    {
        switch (type)
        {
            case VehicleInfo.VehicleType.Car:
                return "SubBarPublicTransportTaxi";
            case VehicleInfo.VehicleType.Metro:
                return "SubBarPublicTransportMetro";
            case VehicleInfo.VehicleType.Train:
                return "SubBarPublicTransportTrain";
            case VehicleInfo.VehicleType.Ship:
            case VehicleInfo.VehicleType.Ferry:
                return "SubBarPublicTransportShip";
            case VehicleInfo.VehicleType.Plane:
                return "SubBarPublicTransportPlane";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Opens the line panel for the lead vehicle's transport line, placed at the last world mouse
    /// position stored for this panel.
    /// </summary>
    public void OnModifyLineClicked()
    {
        if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
        {

            ushort vehicleID = m_InstanceID.Vehicle;
            ushort nextVehicle = VehicleManager.instance.m_vehicles.m_buffer[vehicleID].GetFirstVehicle(vehicleID);
            if (nextVehicle != 0)
            {
                ushort lineID = VehicleManager.instance.m_vehicles.m_buffer[nextVehicle].m_transportLine;
                InstanceID id = InstanceID.Empty;
                id.TransportLine = lineID;
                WorldInfoPanel.Show<PublicTransportWorldInfoPanel>(this.m_WorldMousePosition, id);
            }
        }
    }
    /// <summary>
    /// Opens the panel registered as PublicTransportDetailPanel, but only while a non-zero vehicle
    /// is targeted.
    /// </summary>
    public void OnLinesOverviewClicked()
    {
        if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
        {
            UIView.library.Show("PublicTransportDetailPanel", true, true);
        }
    }
}
