/*
 * Fills an info panel for a selected service vehicle. Start must run first: it finds the child
 * widgets, hooks the owner button to OnTargetClick, and resizes the type sprite whenever its name
 * changes. Each UpdateBindings call then reads the first vehicle of the selected vehicle's chain.
 * From that vehicle it sets the type icon and a button naming the owning building. It then shows
 * or hides the load label, percentage and bar, based on the buffer status reported by the vehicle
 * AI.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using UnityEngine;

public sealed class CityServiceVehicleWorldInfoPanel : VehicleWorldInfoPanel
{
    private ColossalFramework.UI.UIButton m_Owner;
    private ColossalFramework.UI.UILabel m_Load;
    private ColossalFramework.UI.UILabel m_LoadInfo;
    private ColossalFramework.UI.UIProgressBar m_LoadBar;
    private ColossalFramework.UI.UISprite m_VehicleType;
    protected override void Start()
    {
        base.Start();
        this.m_Owner = base.Find<ColossalFramework.UI.UIButton>("Owner");
        // The button's objectUserData, set in UpdateBindings, carries the owner InstanceID for
        // this click handler.
        this.m_Owner.eventClick += new ColossalFramework.UI.MouseEventHandler(this.OnTargetClick);
        this.m_Load = base.Find<ColossalFramework.UI.UILabel>("Load");
        this.m_LoadInfo = base.Find<ColossalFramework.UI.UILabel>("LoadInfo");
        this.m_LoadBar = base.Find<ColossalFramework.UI.UIProgressBar>("LoadBar");
        this.m_VehicleType = base.Find<ColossalFramework.UI.UISprite>("VehicleType");
        this.m_VehicleType.eventSpriteNameChanged += new ColossalFramework.UI.PropertyChangedEventHandler<string>(this.IconChanged);
    }
    private void IconChanged(ColossalFramework.UI.UIComponent comp, string text)
    {
        // If the atlas has no sprite with this name, the sprite keeps its previous size.
        ColossalFramework.UI.UITextureAtlas.SpriteInfo spriteInfo = this.m_VehicleType.atlas[text];
        if (spriteInfo != null)
        {
            this.m_VehicleType.size = spriteInfo.pixelSize;
        }
    }
    /// <summary>
    /// None uses the generic type icon. Disaster is treated as FireDepartment. A post sub-service
    /// gets a fixed icon, and other public transport uses that panel's type icon. Other services
    /// try "ToolbarIcon" plus the service name that Utils yields. If the atlas lacks that sprite,
    /// the type icon is used instead.
    /// </summary>
    string GetVehicleIcon(ItemClass.Service service, ItemClass.SubService subService, VehicleInfo.VehicleType type)
    {
        switch (service)
        {
            case ItemClass.Service.None:
                return GetVehicleTypeIcon(type);
            case ItemClass.Service.Disaster:
                service = ItemClass.Service.FireDepartment;
                break;
            case ItemClass.Service.PublicTransport:
                if (subService == ItemClass.SubService.PublicTransportPost)
                {
                    return "SubBarPublicTransportPost";
                }

                return PublicTransportVehicleWorldInfoPanel.GetVehicleTypeIcon(type);
        }
        string serviceName = Utils.GetNameByValue<ItemClass.Service>(service, "Game");
        string iconName = "ToolbarIcon" + serviceName;
        UITextureAtlas.SpriteInfo spriteInfo = this.m_VehicleType.atlas[iconName];
        if (spriteInfo != null)
        {
            return iconName;
        }
        return GetVehicleTypeIcon(type);
    }
    /// <summary>
    /// Ships get the cargo ship icon; every other vehicle type gets the generic service vehicle
    /// icon.
    /// </summary>
    static string GetVehicleTypeIcon(VehicleInfo.VehicleType type)
    {
        if (type == VehicleInfo.VehicleType.Ship)
        {
            return "IconCargoShip";
        }
        return "IconServiceVehicle";
    }
    protected override void UpdateBindings()
    {
        base.UpdateBindings();
        // When the panel is not on a nonzero vehicle, nothing is updated and widgets keep their
        // last content.
        if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
        {
            InstanceID id = m_InstanceID;
            ushort vehicle = m_InstanceID.Vehicle;
            // All data is read from the first vehicle of the chain, so selecting any trailer shows
            // the same owner and load. A zero result leaves the panel untouched.
            ushort firstVehicle = VehicleManager.instance.m_vehicles.m_buffer[vehicle].GetFirstVehicle(vehicle);
            if (firstVehicle != 0)
            {
                // id copies the panel's instance with the first vehicle swapped in; it is passed
                // to GetBuildingName.
                id.Vehicle = firstVehicle;
                VehicleInfo info = VehicleManager.instance.m_vehicles.m_buffer[firstVehicle].Info;
                this.m_VehicleType.spriteName = GetVehicleIcon(info.GetService(), info.GetSubService(), info.m_vehicleType);
                InstanceID ownerID = info.m_vehicleAI.GetOwnerID(firstVehicle, ref VehicleManager.instance.m_vehicles.m_buffer[firstVehicle]);
                if (ownerID.Building != 0)
                {
                    this.m_Owner.objectUserData = ownerID;
                    this.m_Owner.text = BuildingManager.instance.GetBuildingName(ownerID.Building, id);
                    // The button is clickable only when the owner building lacks the
                    // IncomingOutgoing flag.
                    this.m_Owner.isEnabled = (BuildingManager.instance.m_buildings.m_buffer[ownerID.Building].m_flags & Building.Flags.IncomingOutgoing) == Building.Flags.None;
                }
                else
                {
                    // Without an owner building, the ID is still stored, but the text is cleared
                    // and the button disabled.
                    this.m_Owner.objectUserData = ownerID;
                    this.m_Owner.text = string.Empty;
                    this.m_Owner.isEnabled = false;
                }
                // Runs after either branch sets the text, so the shown name fits the button's
                // parent.
                ShortenTextToFitParent(m_Owner);
                // The load widgets are optional, and each is null-checked separately; the buffer
                // is queried only if at least one exists.
                if (this.m_Load != null || this.m_LoadInfo != null || this.m_LoadBar != null)
                {
                    string bufferType;
                    int bufferAmount;
                    int bufferCapacity;
                    info.m_vehicleAI.GetBufferStatus(firstVehicle, ref VehicleManager.instance.m_vehicles.m_buffer[firstVehicle], out bufferType, out bufferAmount, out bufferCapacity);
                    // Zero or negative capacity hides the parent containers of the load widgets. A
                    // positive capacity shows them and fills them in.
                    if (bufferCapacity > 0)
                    {
                        int percentage = GetPercentage(bufferAmount, bufferCapacity);
                        if (this.m_Load != null)
                        {
                            this.m_Load.parent.isVisible = true;
                            this.m_Load.text = Locale.Get("VEHICLE_BUFFER", bufferType);
                        }
                        if (this.m_LoadInfo != null)
                        {
                            this.m_LoadInfo.parent.isVisible = true;
                            this.m_LoadInfo.text = StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), percentage);
                        }
                        if (this.m_LoadBar != null)
                        {
                            this.m_LoadBar.parent.isVisible = true;
                            // For example, 3 units of a 12 capacity set maxValue 12 and value 3,
                            // so the bar is a quarter full.
                            this.m_LoadBar.maxValue = (float)bufferCapacity;
                            this.m_LoadBar.value = (float)bufferAmount;
                        }
                    }
                    else
                    {
                        if (this.m_Load != null)
                        {
                            this.m_Load.parent.isVisible = false;
                        }
                        if (this.m_LoadInfo != null)
                        {
                            this.m_LoadInfo.parent.isVisible = false;
                        }
                        if (this.m_LoadBar != null)
                        {
                            this.m_LoadBar.parent.isVisible = false;
                        }
                    }
                }
            }
        }
    }
}
