/*
 * Shows a meteor as a vehicle info panel with type, target city, speed and an editable name. Start
 * binds the labels and hooks the name field's submit event. UpdateBindings rewrites the labels on
 * each refresh. Name lookup and renaming share one priority order. A disaster owning the target's
 * instance group comes first, then the lead vehicle of a vehicle chain, then a parked vehicle.
 * SetName queues the change on the simulation side, waits for the task, and reads the name back.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System.Collections;

public sealed class MeteorWorldInfoPanel : WorldInfoPanel
{
    private UILabel m_type;
    private UILabel m_targetCity;
    private UILabel m_speed;
    private UITextField m_NameField;

    public MeteorWorldInfoPanel()
    {
    }

    protected override void Start()
    {
        base.Start();
        m_type = Find<UILabel>("Type");
        m_speed = Find<UILabel>("Speed");
        m_targetCity = Find<UILabel>("TargetCity");
        m_NameField = Find<UITextField>("VehicleName");
        m_NameField.eventTextSubmitted += OnRename;
    }
    protected override void OnSetTarget()
    {
        // The name is refreshed for the new target first, then the base class performs its own
        // target handling.
        m_NameField.text = GetName();
        base.OnSetTarget();
    }

    protected override void UpdateBindings()
    {
        base.UpdateBindings();

        m_type.text = Locale.Get("VEHICLE_TITLE", "Meteor");
        // The target city is the player's own city name from the simulation metadata, prefixed by
        // a localized heading. It does not depend on the selected meteor.
        m_targetCity.text = Locale.Get("VEHICLE_STATUS_TAXI_HEADING") + " " + Singleton<SimulationManager>.instance.m_metaData.m_CityName;

        if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
        {
            ushort vehicle = m_InstanceID.Vehicle;
            Vehicle vehicleData = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicle];
            // The smoothed velocity magnitude is multiplied by 3.6 to convert per-second speed
            // into km/h. For example, a magnitude of 25 gives 90 km/h.
            string text = StringUtils.SafeFormat(Locale.Get("METEORINFOVIEWPANEL_SPEED") + ": {0} km/h", UnityEngine.Mathf.RoundToInt(vehicleData.GetSmoothVelocity(vehicle).magnitude * 3.6f));
            m_speed.text = text;
        }
    }

    private void OnRename(UIComponent comp, string text)
    {
        StartCoroutine(SetName(text));
    }

    private IEnumerator SetName(string newName)
    {
        if (Singleton<SimulationManager>.exists)
        {
            ushort disaster = 0;
            // The group's owner instance links the meteor to its disaster. With no group, or no
            // disaster owner, disaster stays 0 and vehicle naming is used instead.
            InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(m_InstanceID);
            if (group != null)
            {
                disaster = group.m_ownerInstance.Disaster;
            }
            if (disaster != 0)
            {
                AsyncTask<bool> task = Singleton<SimulationManager>.instance.
                    AddAction(Singleton<DisasterManager>.instance.SetDisasterName(disaster, newName));
                yield return task.WaitTaskCompleted(this);
            }
            else
            {
                if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
                {
                    ushort vehicleID = m_InstanceID.Vehicle;
                    // Renames the first vehicle of the chain the selected vehicle belongs to,
                    // which is the same vehicle GetName reads from.
                    ushort firstVehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicleID].GetFirstVehicle(vehicleID);
                    if (firstVehicle != 0)
                    {
                        AsyncTask<bool> task = Singleton<SimulationManager>.instance.
                            AddAction(Singleton<VehicleManager>.instance.SetVehicleName(firstVehicle, newName));
                        yield return task.WaitTaskCompleted(this);
                    }
                }
                else
                {
                    if (m_InstanceID.Type == InstanceType.ParkedVehicle && m_InstanceID.ParkedVehicle != 0)
                    {
                        ushort parkedVehicleID = m_InstanceID.ParkedVehicle;
                        AsyncTask<bool> task = Singleton<SimulationManager>.instance.
                            AddAction(Singleton<VehicleManager>.instance.SetParkedVehicleName(parkedVehicleID, newName));
                        yield return task.WaitTaskCompleted(this);
                    }
                }
            }
            // Runs whichever branch was taken, so the field always ends up showing the stored
            // name.
            m_NameField.text = GetName();
        }
    }

    private string GetName()
    {
        // Must follow the same priority as SetName, so that the text shown after a rename belongs
        // to the object that was renamed.
        ushort disaster = 0;
        InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(m_InstanceID);
        if (group != null)
        {
            disaster = group.m_ownerInstance.Disaster;
        }
        if (disaster != 0)
        {
            return Singleton<DisasterManager>.instance.GetDisasterName(disaster);
        }
        if (m_InstanceID.Type == InstanceType.Vehicle && m_InstanceID.Vehicle != 0)
        {
            ushort vehicle = m_InstanceID.Vehicle;
            ushort firstVehicle = Singleton<VehicleManager>.instance.m_vehicles.m_buffer[vehicle].GetFirstVehicle(vehicle);
            if (firstVehicle != 0)
            {
                return Singleton<VehicleManager>.instance.GetVehicleName(firstVehicle);
            }
        }
        else
        {
            if (m_InstanceID.Type == InstanceType.ParkedVehicle && m_InstanceID.ParkedVehicle != 0)
            {
                var parkedVehicle = m_InstanceID.ParkedVehicle;
                return Singleton<VehicleManager>.instance.GetParkedVehicleName(parkedVehicle);
            }
        }
        // Reached when the target matches no branch, or when a vehicle has no first vehicle.
        return string.Empty;
    }

}
