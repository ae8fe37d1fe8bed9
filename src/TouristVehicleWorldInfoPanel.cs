/*
 * Shows a tourist's vehicle, moving or parked, with a nested tourist panel pointed at the
 * vehicle's owner and an icon that follows the vehicle type. Start finds the nested panel and the
 * icon sprite, then hooks sprite-name changes so the sprite is resized from its atlas. OnSetTarget
 * resolves the owner, and UpdateBindings picks the icon name on each refresh from the same vehicle
 * info.
 */
using ColossalFramework;
using ColossalFramework.UI;
using System;
using UnityEngine;

public sealed class TouristVehicleWorldInfoPanel
  : VehicleWorldInfoPanel
{
    TouristWorldInfoPanel m_TouristOwner;
    UISprite m_VehicleType;

    protected override
    void Start()
    {
        base.Start();

        // The owner panel is looked up among this panel's children, and both OnSetTarget branches
        // forward their owner to it.
        m_TouristOwner = GetComponentInChildren<TouristWorldInfoPanel>();
        m_VehicleType = Find<UISprite>("VehicleType");

        // The handler is attached only after the sprite is found, so icon names set later in
        // UpdateBindings reach IconChanged.
        m_VehicleType.eventSpriteNameChanged += IconChanged;
    }

    void
    IconChanged(UIComponent comp, string text)
    {
        // The atlas is indexed by the new sprite name; if the atlas has no such entry the result
        // is null and the current size is kept.
        var info = m_VehicleType.atlas[text];
        if (info != null)
        {
            m_VehicleType.size = info.pixelSize;
        }
    }

    static
    string
    GetVehicleTypeIcon(VehicleInfo.VehicleType type)
    {
        // Only Car and Bicycle get tourist-specific icons; every other vehicle type falls back to
        // the citizen vehicle icon.
        switch(type)
        {
        case VehicleInfo.VehicleType.Car:
            return "IconTouristVehicle";
        case VehicleInfo.VehicleType.Bicycle:
            return "IconTouristBicycleVehicle";
        default:
            return "IconCitizenVehicle";
        }
    }


    protected override
    void OnSetTarget()
    {
        base.OnSetTarget();

        if (m_InstanceID.Type == InstanceType.Vehicle
            && m_InstanceID.Vehicle != 0)
        {
            var vid = m_InstanceID.Vehicle;
            // Owner and info are read from the vehicle GetFirstVehicle returns rather than from
            // vid itself; a zero result skips the update.
            var firstVid
                = VehicleManager.instance.m_vehicles.m_buffer[vid].GetFirstVehicle(vid);

            if (firstVid != 0)
            {
                var vehicleInfo
                    = VehicleManager.instance.m_vehicles.m_buffer[firstVid].Info;

                var instanceID
                    = vehicleInfo.m_vehicleAI
                    .GetOwnerID(
                            firstVid,
                            ref VehicleManager.instance.m_vehicles.m_buffer[firstVid]);

                m_TouristOwner.SetTarget(instanceID);
            }
        }
        else
            if (m_InstanceID.Type == InstanceType.ParkedVehicle
                    && m_InstanceID.ParkedVehicle != 0)
            {
                var parkedVehicle
                    = VehicleManager.instance.m_parkedVehicles.m_buffer
                    [m_InstanceID.ParkedVehicle];

                // A parked vehicle stores its owner as a citizen id, so a Citizen-type InstanceID
                // is built for the nested panel.
                InstanceID instanceID = new InstanceID();
                instanceID.Citizen = parkedVehicle.m_ownerCitizen;

                m_TouristOwner.SetTarget(instanceID);
            }
    }

    protected override
    void UpdateBindings()
    {
        base.UpdateBindings();

        if (m_InstanceID.Type == InstanceType.Vehicle
            && m_InstanceID.Vehicle != 0)
        {
            var vid = m_InstanceID.Vehicle;
            var firstVid
                = VehicleManager.instance.m_vehicles.m_buffer[vid].GetFirstVehicle(vid);

            if (firstVid != 0)
            {
                var vehicleInfo
                    = VehicleManager.instance.m_vehicles.m_buffer[firstVid].Info;

                // Reassigned on every binding update, using the same first-vehicle lookup as
                // OnSetTarget.
                m_VehicleType.spriteName
                    = GetVehicleTypeIcon(vehicleInfo.m_vehicleType);
            }
        }
        else
            if (m_InstanceID.Type == InstanceType.ParkedVehicle
                    && m_InstanceID.ParkedVehicle != 0)
            {
                var parkedVehicle
                    = VehicleManager.instance.m_parkedVehicles.m_buffer
                    [m_InstanceID.ParkedVehicle];

                m_VehicleType.spriteName
                    = GetVehicleTypeIcon(parkedVehicle.Info.m_vehicleType);
            }
    }

}
