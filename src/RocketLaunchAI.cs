/*
 * Runs a rocket launch event at a building through production, preparation, a Ready state and
 * launch, with a Coal and Petrol stockpile that governs how fast production advances. The
 * stockpile lives in data.m_popularityDelta in units of ten resources and is capped at 100000:
 * ModifyMaterialBuffer fills it, and SimulationStep drains it, pushes the start and expire frames
 * back when it runs short, and requests more cargo. During preparation and the Ready state,
 * SimulationStep also spawns a crawler and a rocket coupled behind it, and toggles the Loading
 * flag and door effects as the crawler nears the door. BeginEvent must be reached twice: the first
 * call only turns Preparing into Ready, and the second one (from Activate or the base event cycle)
 * launches the rocket. CreateEvent, Cancel and SetColor keep success and failure counts and the
 * colour consistent with the event linked through m_nextBuildingEvent.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Threading;

public class RocketLaunchAI : EventAI
{
    /// <summary>
    /// Production length in in-game hours. CalculateStartFrame and GetProductionState turn it into
    /// frames with DAYTIME_HOUR_TO_FRAME and add the inherited m_prepareDuration, so both use the
    /// same total span.
    /// </summary>
    public float m_productionDuration = 96f;

    /// <summary>
    /// Resources used for each frame of production progress. Zero turns off consumption, the
    /// start-frame delays and the Coal/Petrol requests in SimulationStep.
    /// </summary>
    public int m_resourceConsumption = 2;

    /// <summary>
    /// Sent with the event name as a chirp from a random resident of the building: when a rocket
    /// with no predecessor is created, and from Expire for the building's follow-up event.
    /// </summary>
    public MessageInfo m_productionMessage;

    public MessageInfo m_preparationMessage;

    public MessageInfo m_launchMessage;

    /// <summary>
    /// Dispatched once per launch in BeginEvent at the launch position.
    /// </summary>
    public EffectInfo m_launchAlarmEffect;

    /// <summary>
    /// Door sounds play at m_doorPosition when SimulationStep sets or clears the Loading flag, and
    /// only for the event the building currently shows.
    /// </summary>
    public EffectInfo m_doorOpenEffect;

    public EffectInfo m_doorCloseEffect;

    public VehicleInfo m_crawlerVehicle;

    public VehicleInfo m_rocketVehicle;

    /// <summary>
    /// Building-local offset converted to world space with the building's CalculatePosition. Both
    /// the crawler and the rocket spawn here.
    /// </summary>
    public Vector3 m_rocketSpawnPosition;

    public Vector3 m_rocketLaunchPosition;

    /// <summary>
    /// Building-local door offset. SimulationStep compares the crawler against it with a 40-unit
    /// radius, and the door effects are placed here.
    /// </summary>
    public Vector3 m_doorPosition;

    /// <summary>
    /// Used when a rocket has no predecessor, or when the predecessor's colour alpha is not 255. As
    /// a Color32 it is (255, 0, 0, 255).
    /// </summary>
    public Color m_defaultRocketColor = Color.red;

    /// <summary>
    /// Prepares the three optional effects after the base AI. ReleaseAI undoes this in reverse
    /// order, releasing the effects before the base.
    /// </summary>
    public override void InitializeAI()
    {
        base.InitializeAI();
        if (m_launchAlarmEffect != null)
        {
            m_launchAlarmEffect.InitializeEffect();
        }
        if (m_doorOpenEffect != null)
        {
            m_doorOpenEffect.InitializeEffect();
        }
        if (m_doorCloseEffect != null)
        {
            m_doorCloseEffect.InitializeEffect();
        }
    }

    public override void ReleaseAI()
    {
        if (m_launchAlarmEffect != null)
        {
            m_launchAlarmEffect.ReleaseEffect();
        }
        if (m_doorOpenEffect != null)
        {
            m_doorOpenEffect.ReleaseEffect();
        }
        if (m_doorCloseEffect != null)
        {
            m_doorCloseEffect.ReleaseEffect();
        }
        base.ReleaseAI();
    }

    public override string GetDebugString(ushort eventID, ref EventData data)
    {
        string debugString = base.GetDebugString(eventID, ref data);
        // The extra lines appear only during production, meaning none of the listed phase flags is
        // set yet.
        if ((data.m_flags & (EventData.Flags.Active | EventData.Flags.Expired | EventData.Flags.Completed | EventData.Flags.Disorganizing | EventData.Flags.Cancelled)) == EventData.Flags.None)
        {
            int productionState = GetProductionState(eventID, ref data);
            // Stored resources are kept in tens, so a popularity delta of 450 shows as 4500.
            int resources = data.m_popularityDelta * 10;
            int incoming = 0;
            // Adds up the cargo of Coal and Petrol vehicles currently heading to the building.
            // This is the "(+n)" figure, not yet part of the stockpile.
            if (data.m_building != 0)
            {
                BuildingManager buildingManager = Singleton<BuildingManager>.instance;
                VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
                ushort vehicleID = buildingManager.m_buildings.m_buffer[data.m_building].m_guestVehicles;
                int count = 0;
                while (vehicleID != 0)
                {
                    switch ((TransferManager.TransferReason)vehicleManager.m_vehicles.m_buffer[vehicleID].m_transferType)
                    {
                        case TransferManager.TransferReason.Coal:
                        case TransferManager.TransferReason.Petrol:
                            {
                                VehicleInfo info = vehicleManager.m_vehicles.m_buffer[vehicleID].Info;
                                // Each load counts as the smaller of its current size and its
                                // maximum.
                                info.m_vehicleAI.GetSize(vehicleID, ref vehicleManager.m_vehicles.m_buffer[vehicleID], out int size, out int max);
                                incoming += Mathf.Min(size, max);
                                break;
                            }
                    }
                    vehicleID = vehicleManager.m_vehicles.m_buffer[vehicleID].m_nextGuestVehicle;
                    // Protects against a corrupted or circular guest-vehicle list by stopping
                    // after 16384 links.
                    if (++count > 16384)
                    {
                        CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + System.Environment.StackTrace);
                        break;
                    }
                }
            }
            debugString = StringUtils.SafeFormat("{0}\nProduction state: {1}%\nResources: {2} (+{3})", debugString, productionState, resources, incoming);
        }
        return debugString;
    }

    protected override string GetEventName(ushort eventID, ref EventData data)
    {
        string eventName = base.GetEventName(eventID, ref data);
        string customName = Singleton<EventManager>.instance.GetEventName(eventID);
        // The base name and the event's custom name appear on separate lines.
        return StringUtils.SafeFormat("{0}\n{1}", eventName, customName);
    }

    public override void GetAnimationState(ushort eventID, ref EventData data, ref float active, ref int state, ref bool playActiveState, ref Color color1, ref Color color2)
    {
        // The event colour is forced onto both building colours only when no info view is open, so
        // info views keep their own colouring.
        if (Singleton<InfoManager>.instance.CurrentMode == InfoManager.InfoMode.None)
        {
            color1 = data.m_color;
            color2 = color1;
        }
        // While the crawler sits at the door (Loading), the building plays its active animation
        // state 1. Otherwise it stays in state 0 with the active animation off.
        if ((data.m_flags & EventData.Flags.Loading) != EventData.Flags.None)
        {
            active = 1f;
            state = 1;
            playActiveState = true;
        }
        else
        {
            active = 1f;
            state = 0;
            playActiveState = false;
        }
    }

    public override void CreateEvent(ushort eventID, ref EventData data)
    {
        base.CreateEvent(eventID, ref data);
        EventManager instance = Singleton<EventManager>.instance;
        // A linked event is treated as this rocket's predecessor. Its counters carry forward, and
        // its own outcome is added. For example, 3 successes plus the Success flag give 4,
        // saturating at 65535.
        if (data.m_nextBuildingEvent != 0)
        {
            data.m_successCount = instance.m_events.m_buffer[data.m_nextBuildingEvent].m_successCount;
            data.m_failureCount = instance.m_events.m_buffer[data.m_nextBuildingEvent].m_failureCount;
            if ((instance.m_events.m_buffer[data.m_nextBuildingEvent].m_flags & EventData.Flags.Success) != 0)
            {
                data.m_successCount = (ushort)Mathf.Min(data.m_successCount + 1, 65535);
            }
            else if ((instance.m_events.m_buffer[data.m_nextBuildingEvent].m_flags & EventData.Flags.Failure) != 0)
            {
                data.m_failureCount = (ushort)Mathf.Min(data.m_failureCount + 1, 65535);
            }
            data.m_color = instance.m_events.m_buffer[data.m_nextBuildingEvent].m_color;
            // Alpha 255 marks a colour that was actually set. Any other alpha falls back to the
            // default, and the building's colours are refreshed.
            if (data.m_color.a != 255)
            {
                data.m_color = m_defaultRocketColor;
                if (data.m_building != 0)
                {
                    Singleton<BuildingManager>.instance.UpdateBuildingColors(data.m_building);
                }
            }
            // Carries over only the Loading flag, so a crawler still parked at the door keeps the
            // door state without replaying the open effect.
            data.m_flags |= instance.m_events.m_buffer[data.m_nextBuildingEvent].m_flags & EventData.Flags.Loading;
        }
        else
        {
            // A rocket with no predecessor gets the default colour and announces the start of
            // production.
            data.m_color = m_defaultRocketColor;
            if (data.m_building != 0)
            {
                Singleton<BuildingManager>.instance.UpdateBuildingColors(data.m_building);
            }
            string eventName = Singleton<EventManager>.instance.GetEventName(eventID);
            Singleton<MessageManager>.instance.TryCreateMessage(m_productionMessage, Singleton<MessageManager>.instance.GetRandomResidentID(data.m_building, CitizenUnit.Flags.Home), eventName);
        }
    }

    public override uint CalculateStartFrame(uint prevExpireFrame, bool checkCurrentFrame)
    {
        SimulationManager simulationManager = Singleton<SimulationManager>.instance;
        // Start is production plus preparation frames after the reference point. With
        // checkCurrentFrame that point is now; otherwise it is the previous event's expiry, so
        // rockets queue back to back.
        uint productionFrames = (uint)Mathf.RoundToInt(m_productionDuration * SimulationManager.DAYTIME_HOUR_TO_FRAME);
        uint prepareFrames = (uint)Mathf.RoundToInt(m_prepareDuration * SimulationManager.DAYTIME_HOUR_TO_FRAME);
        uint result;
        uint currentFrame = simulationManager.m_currentFrameIndex;
        result = ((!checkCurrentFrame) ? (prevExpireFrame + productionFrames + prepareFrames) : (currentFrame + productionFrames + prepareFrames));
        return result;
    }

    public override void ReleaseEvent(ushort eventID, ref EventData data)
    {
        base.ReleaseEvent(eventID, ref data);
    }

    public override void SimulationStep(ushort eventID, ref EventData data)
    {
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        BuildingManager buildingManager = Singleton<BuildingManager>.instance;
        EventManager eventManager = Singleton<EventManager>.instance;
        FindVehicles(eventID, ref data, out ushort crawler, out ushort rocket);
        bool noResources = false;
        // Resource use and vehicle spawning happen only before launch, while none of Active,
        // Expired, Completed, Disorganizing or Cancelled is set.
        if ((data.m_flags & (EventData.Flags.Active | EventData.Flags.Expired | EventData.Flags.Completed | EventData.Flags.Disorganizing | EventData.Flags.Cancelled)) == 0)
        {
            // After Ready is set, or when consumption is zero, no resources are drawn and the
            // start frame no longer moves.
            if ((data.m_flags & EventData.Flags.Ready) == EventData.Flags.None && m_resourceConsumption != 0)
            {
                int resources = data.m_popularityDelta * 10;
                // A step can use up to 256 units of progress. Each missing unit delays the start
                // and expire frames by one frame. With consumption 2 and 300 resources, 150 units
                // are used, the frames move by 106, and the stockpile drops to 0.
                int consumed = Mathf.Clamp(resources / m_resourceConsumption, 0, 256);
                data.m_startFrame += (uint)(256 - consumed);
                data.m_expireFrame += (uint)(256 - consumed);
                resources -= consumed * m_resourceConsumption;
                // The stockpile is written back in tens, so any remainder below ten is dropped
                // (493 is stored as 49, which reads back as 490).
                data.m_popularityDelta = (short)Mathf.Clamp(resources / 10, 0, 32767);
                int required = 0;
                uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
                if (data.m_startFrame > currentFrameIndex)
                {
                    // Resources still needed to reach the current start frame without further
                    // delay. The cargo below is only added to this local total for the decision
                    // and is never stored.
                    required = (int)(data.m_startFrame - currentFrameIndex) * m_resourceConsumption;
                }
                // Cargo already on its way is counted before deciding whether to request more and
                // whether to flag a shortage.
                if (data.m_building != 0 && required > resources)
                {
                    int maxResources = 100000;
                    ushort vehicleID = buildingManager.m_buildings.m_buffer[data.m_building].m_guestVehicles;
                    int count = 0;
                    while (vehicleID != 0)
                    {
                        switch ((TransferManager.TransferReason)vehicleManager.m_vehicles.m_buffer[vehicleID].m_transferType)
                        {
                            case TransferManager.TransferReason.Coal:
                            case TransferManager.TransferReason.Petrol:
                                {
                                    VehicleInfo info = vehicleManager.m_vehicles.m_buffer[vehicleID].Info;
                                    info.m_vehicleAI.GetSize(vehicleID, ref vehicleManager.m_vehicles.m_buffer[vehicleID], out int size, out int max);
                                    resources += Mathf.Min(size, max);
                                    break;
                                }
                        }
                        vehicleID = vehicleManager.m_vehicles.m_buffer[vehicleID].m_nextGuestVehicle;
                        if (++count > 16384)
                        {
                            CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + System.Environment.StackTrace);
                            break;
                        }
                    }
                    // A request is made only while at least 8000 of the 100000 capacity is free.
                    // Priority grows with the empty share: 20000 resources gives (80000 × 8) /
                    // 100000 = 6, and a nearly full stock still gets 1.
                    if (resources <= maxResources - 8000)
                    {
                        TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
                        offer.Priority = Mathf.Max(1, (maxResources - resources) * 8 / maxResources);
                        offer.Building = data.m_building;
                        offer.Position = buildingManager.m_buildings.m_buffer[data.m_building].m_position;
                        offer.Amount = 1;
                        offer.Active = false;
                        // Coal is requested during production and Petrol once Preparing is set.
                        // ModifyMaterialBuffer accepts both into the same stockpile.
                        Singleton<TransferManager>.instance.AddIncomingOffer(((data.m_flags & EventData.Flags.Preparing) == 0) ? TransferManager.TransferReason.Coal : TransferManager.TransferReason.Petrol, offer);
                    }
                    // Below 16000, counting incoming cargo, the step counts as short of resources
                    // for the notification logic below.
                    if (resources < 16000)
                    {
                        noResources = true;
                    }
                }
            }
            // Vehicles exist only during preparation and the Ready state. Each step recreates
            // whichever is missing, crawler first, because the rocket must be coupled behind it.
            if ((data.m_flags & (EventData.Flags.Preparing | EventData.Flags.Ready)) != 0 && data.m_building != 0)
            {
                if (crawler == 0 && m_crawlerVehicle != null)
                {
                    Vector3 position = buildingManager.m_buildings.m_buffer[data.m_building].CalculatePosition(m_rocketSpawnPosition);
                    if (vehicleManager.CreateVehicle(out crawler, ref Singleton<SimulationManager>.instance.m_randomizer, m_crawlerVehicle, position, TransferManager.TransferReason.None, false, false))
                    {
                        m_crawlerVehicle.m_vehicleAI.SetSource(crawler, ref vehicleManager.m_vehicles.m_buffer[crawler], data.m_building);
                        m_crawlerVehicle.m_vehicleAI.SetTarget(crawler, ref vehicleManager.m_vehicles.m_buffer[crawler], data.m_building);
                    }
                }
                if (crawler != 0 && rocket == 0 && m_rocketVehicle != null)
                {
                    Vector3 rocketPosition = buildingManager.m_buildings.m_buffer[data.m_building].CalculatePosition(m_rocketSpawnPosition);
                    if (vehicleManager.CreateVehicle(out rocket, ref Singleton<SimulationManager>.instance.m_randomizer, m_rocketVehicle, rocketPosition, TransferManager.TransferReason.None, false, false))
                    {
                        m_rocketVehicle.m_vehicleAI.SetSource(rocket, ref vehicleManager.m_vehicles.m_buffer[rocket], data.m_building);
                        m_rocketVehicle.m_vehicleAI.SetTarget(rocket, ref vehicleManager.m_vehicles.m_buffer[rocket], data.m_building);
                        // The rocket is attached behind the last vehicle of the crawler's chain,
                        // so it is carried along until BeginEvent uncouples it.
                        ushort lastVehicle = vehicleManager.m_vehicles.m_buffer[crawler].GetLastVehicle(crawler);
                        if (lastVehicle != 0)
                        {
                            vehicleManager.m_vehicles.m_buffer[rocket].m_leadingVehicle = lastVehicle;
                            vehicleManager.m_vehicles.m_buffer[lastVehicle].m_trailingVehicle = rocket;
                        }
                    }
                }
            }
        }
        if (data.m_building != 0)
        {
            ushort eventIndex = buildingManager.m_buildings.m_buffer[data.m_building].m_eventIndex;
            // Notifications and the launch-site guide are handled only by the event the building
            // currently shows, so queued events don't fight over them.
            if (eventIndex == eventID)
            {
                Notification.Problem problem = buildingManager.m_buildings.m_buffer[data.m_building].m_problems;
                Notification.Problem newProblem = Notification.RemoveProblems(problem, Notification.Problem.NoResources);
                if (noResources)
                {
                    // The NoResources icon shows only after four consecutive short steps (timer 4,
                    // capped at 255). A single step with enough resources resets the timer to 0.
                    buildingManager.m_buildings.m_buffer[data.m_building].m_incomingProblemTimer = (byte)Mathf.Min(255, buildingManager.m_buildings.m_buffer[data.m_building].m_incomingProblemTimer + 1);
                    if (buildingManager.m_buildings.m_buffer[data.m_building].m_incomingProblemTimer >= 4)
                    {
                        newProblem = Notification.AddProblems(newProblem, Notification.Problem.NoResources);
                    }
                }
                else
                {
                    buildingManager.m_buildings.m_buffer[data.m_building].m_incomingProblemTimer = 0;
                }
                // Notifications are rewritten only when the problem set actually changed.
                if (newProblem != problem)
                {
                    buildingManager.m_buildings.m_buffer[data.m_building].m_problems = newProblem;
                    Singleton<BuildingManager>.instance.UpdateNotifications(data.m_building, problem, newProblem);
                }
                GuideController properties = Singleton<GuideManager>.instance.m_properties;
                if (properties != null)
                {
                    Singleton<BuildingManager>.instance.m_rocketLaunchSite.Activate(properties.m_rocketLaunchSite, data.m_building);
                }
            }
            // If the building's current event hasn't reached any of the listed phases, the linked
            // next event is the one to compare against. The door effects below play only when that
            // resolves to this event.
            if (eventIndex != 0 && (eventManager.m_events.m_buffer[eventIndex].m_flags & (EventData.Flags.Preparing | EventData.Flags.Active | EventData.Flags.Completed | EventData.Flags.Cancelled | EventData.Flags.Ready)) == 0)
            {
                eventIndex = eventManager.m_events.m_buffer[eventIndex].m_nextBuildingEvent;
            }
            bool crawlerAtDoor = false;
            if (crawler != 0 && m_crawlerVehicle != null)
            {
                Vector3 doorPosition = buildingManager.m_buildings.m_buffer[data.m_building].CalculatePosition(m_doorPosition);
                Vector3 lastFramePosition = vehicleManager.m_vehicles.m_buffer[crawler].GetLastFramePosition();
                Vector3 targetPosition = vehicleManager.m_vehicles.m_buffer[crawler].m_targetPos0;
                // Predicts where the crawler is heading by moving its last position toward its
                // first target point by at most 16 × max speed. Within 40 units of the door, the
                // crawler counts as at the door.
                lastFramePosition += Vector3.ClampMagnitude(targetPosition - lastFramePosition, m_crawlerVehicle.m_maxSpeed * 16f);
                crawlerAtDoor = (Vector3.Distance(doorPosition, lastFramePosition) < 40f);
            }
            if (crawlerAtDoor)
            {
                // The open effect fires only on the transition into Loading, not on every step the
                // crawler stays at the door.
                if ((data.m_flags & EventData.Flags.Loading) == EventData.Flags.None)
                {
                    data.m_flags |= EventData.Flags.Loading;
                    if (m_doorOpenEffect != null && eventIndex == eventID)
                    {
                        InstanceID id = default(InstanceID);
                        id.Event = eventID;
                        Vector3 openPosition = Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_building].CalculatePosition(m_doorPosition);
                        EffectInfo.SpawnArea area = new EffectInfo.SpawnArea(openPosition, Vector3.up, 10f);
                        Singleton<EffectManager>.instance.DispatchEffect(m_doorOpenEffect, id, area, Vector3.zero, 0f, 1f, Singleton<AudioManager>.instance.DefaultGroup);
                    }
                }
            }
            else if ((data.m_flags & EventData.Flags.Loading) != EventData.Flags.None)
            {
                // Leaving the door clears Loading and plays the close effect once.
                data.m_flags &= ~EventData.Flags.Loading;
                if (m_doorCloseEffect != null && eventIndex == eventID)
                {
                    InstanceID closeID = default(InstanceID);
                    closeID.Event = eventID;
                    Vector3 closePosition = Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_building].CalculatePosition(m_doorPosition);
                    EffectInfo.SpawnArea closeArea = new EffectInfo.SpawnArea(closePosition, Vector3.up, 10f);
                    Singleton<EffectManager>.instance.DispatchEffect(m_doorCloseEffect, closeID, closeArea, Vector3.zero, 0f, 1f, Singleton<AudioManager>.instance.DefaultGroup);
                }
            }
        }
        // The base step runs last, so phase changes it makes see the flags and frames already
        // updated here.
        base.SimulationStep(eventID, ref data);
    }

    /// <summary>
    /// Walks the building's own-vehicle list and picks vehicles by prefab identity. If several
    /// match, the last one in the list is returned. Both outputs are 0 when the building or the
    /// vehicle is absent.
    /// </summary>
    private void FindVehicles(ushort eventID, ref EventData data, out ushort crawler, out ushort rocket)
    {
        crawler = 0;
        rocket = 0;
        if (data.m_building != 0)
        {
            BuildingManager buildingManager = Singleton<BuildingManager>.instance;
            VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
            ushort vehicleID = buildingManager.m_buildings.m_buffer[data.m_building].m_ownVehicles;
            int count = 0;
            while (vehicleID != 0)
            {
                VehicleInfo info = vehicleManager.m_vehicles.m_buffer[vehicleID].Info;
                if (info == m_crawlerVehicle)
                {
                    crawler = vehicleID;
                }
                else if (info == m_rocketVehicle)
                {
                    rocket = vehicleID;
                }
                vehicleID = vehicleManager.m_vehicles.m_buffer[vehicleID].m_nextOwnVehicle;
                // Same 16384-link guard against a broken own-vehicle list.
                if (++count > 16384)
                {
                    CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + System.Environment.StackTrace);
                    break;
                }
            }
        }
    }

    protected override void BeginPreparing(ushort eventID, ref EventData data)
    {
        base.BeginPreparing(eventID, ref data);
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        FindVehicles(eventID, ref data, out ushort crawler, out ushort rocket);
        // Sets the rocket's source to 0 and releases any crawler. The next SimulationStep spawns
        // missing vehicles again, since Preparing is now set.
        if (rocket != 0)
        {
            VehicleInfo info = vehicleManager.m_vehicles.m_buffer[rocket].Info;
            info.m_vehicleAI.SetSource(rocket, ref vehicleManager.m_vehicles.m_buffer[rocket], 0);
        }
        if (crawler != 0)
        {
            vehicleManager.ReleaseVehicle(crawler);
        }
        string eventName = Singleton<EventManager>.instance.GetEventName(eventID);
        Singleton<MessageManager>.instance.TryCreateMessage(m_preparationMessage, Singleton<MessageManager>.instance.GetRandomResidentID(data.m_building, CitizenUnit.Flags.Home), eventName);
    }

    protected override void BeginEvent(ushort eventID, ref EventData data)
    {
        // The first call only swaps Preparing for Ready and returns, so the rocket waits on the
        // pad. A second call, after Ready is set, performs the launch.
        if ((data.m_flags & EventData.Flags.Ready) == EventData.Flags.None)
        {
            data.m_flags = ((data.m_flags & ~EventData.Flags.Preparing) | EventData.Flags.Ready);
            return;
        }
        // Success is set before the base runs. If the launch is later cancelled, Cancel swaps it
        // for Failure.
        data.m_flags |= EventData.Flags.Success;
        base.BeginEvent(eventID, ref data);
        // The active phase restarts at the current frame, so an early launch from Activate gets
        // its full expire span.
        data.m_startFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        data.m_expireFrame = CalculateExpireFrame(data.m_startFrame);
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        FindVehicles(eventID, ref data, out ushort crawler, out ushort rocket);
        if (crawler != 0)
        {
            VehicleInfo info = vehicleManager.m_vehicles.m_buffer[crawler].Info;
            info.m_vehicleAI.SetTarget(crawler, ref vehicleManager.m_vehicles.m_buffer[crawler], 0);
        }
        if (rocket != 0)
        {
            // Uncouples the rocket from the crawler chain on both sides before each vehicle gets
            // its own target of 0.
            ushort leadingVehicle = vehicleManager.m_vehicles.m_buffer[rocket].m_leadingVehicle;
            if (leadingVehicle != 0)
            {
                vehicleManager.m_vehicles.m_buffer[leadingVehicle].m_trailingVehicle = 0;
                vehicleManager.m_vehicles.m_buffer[rocket].m_leadingVehicle = 0;
            }
            VehicleInfo rocketInfo = vehicleManager.m_vehicles.m_buffer[rocket].Info;
            rocketInfo.m_vehicleAI.SetTarget(rocket, ref vehicleManager.m_vehicles.m_buffer[rocket], 0);
        }
        if (m_launchAlarmEffect != null && data.m_building != 0)
        {
            InstanceID id = default(InstanceID);
            id.Event = eventID;
            Vector3 position = Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_building].CalculatePosition(m_rocketLaunchPosition);
            EffectInfo.SpawnArea area = new EffectInfo.SpawnArea(position, Vector3.up, 10f);
            Singleton<EffectManager>.instance.DispatchEffect(m_launchAlarmEffect, id, area, Vector3.zero, 0f, 1f, Singleton<AudioManager>.instance.DefaultGroup);
        }
        if (data.m_building != 0)
        {
            InstanceID buildingInstance = default(InstanceID);
            buildingInstance.Building = data.m_building;
            // Camera work uses Unity objects and is handed to the main thread through the
            // dispatcher. The speed change is then sent back to the simulation thread with
            // AddAction.
            ThreadHelper.dispatcher.Dispatch(delegate
            {
                GameObject gameObject = GameObject.FindGameObjectWithTag("MainCamera");
                CameraController cameraController = null;
                if (gameObject != null)
                {
                    cameraController = gameObject.GetComponent<CameraController>();
                }
                if (cameraController != null)
                {
                    cameraController.SetTarget(buildingInstance, cameraController.transform.position, true);
                    Singleton<SimulationManager>.instance.AddAction(delegate
                    {
                        // Drops to speed 1 so the launch is watched in real time, but leaves a
                        // paused game paused.
                        if (!Singleton<SimulationManager>.instance.SimulationPaused)
                        {
                            Singleton<SimulationManager>.instance.SelectedSimulationSpeed = 1;
                        }
                    });
                }
            });
        }
    }

    protected override void EndEvent(ushort eventID, ref EventData data)
    {
        string eventName = Singleton<EventManager>.instance.GetEventName(eventID);
        // Posts the launch chirp, then sends a happy wellbeing wave of 0.2 over a radius of 3000
        // from the building, all before the base ends the event.
        Singleton<MessageManager>.instance.TryCreateMessage(m_launchMessage, Singleton<MessageManager>.instance.GetRandomResidentID(data.m_building, CitizenUnit.Flags.Home), eventName);
        if (data.m_building != 0)
        {
            Vector3 position = Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_building].m_position;
            Singleton<NotificationManager>.instance.AddWaveEvent(position, NotificationEvent.Type.Happy, ImmaterialResourceManager.Resource.Wellbeing, 0.2f, 3000f);
        }
        base.EndEvent(eventID, ref data);
    }

    protected override void Expire(ushort eventID, ref EventData data)
    {
        base.Expire(eventID, ref data);
        if (data.m_building != 0)
        {
            ushort eventIndex = Singleton<BuildingManager>.instance.m_buildings.m_buffer[data.m_building].m_eventIndex;
            // When the building already shows a different, uncancelled event, the next rocket's
            // production is announced by that event's name.
            if (eventIndex != 0 && eventIndex != eventID && (Singleton<EventManager>.instance.m_events.m_buffer[eventIndex].m_flags & EventData.Flags.Cancelled) == EventData.Flags.None)
            {
                string eventName = Singleton<EventManager>.instance.GetEventName(eventIndex);
                Singleton<MessageManager>.instance.TryCreateMessage(m_productionMessage, Singleton<MessageManager>.instance.GetRandomResidentID(data.m_building, CitizenUnit.Flags.Home), eventName);
            }
        }
    }

    protected override void EndDisorganizing(ushort eventID, ref EventData data)
    {
        base.EndDisorganizing(eventID, ref data);
    }

    protected override void Cancel(ushort eventID, ref EventData data)
    {
        // Only a launch that hasn't completed or been cancelled becomes a failure. Its frames
        // collapse to now, and the next rocket's CreateEvent adds it to the failure count.
        if ((data.m_flags & (EventData.Flags.Completed | EventData.Flags.Cancelled)) == 0)
        {
            data.m_flags = ((data.m_flags & ~EventData.Flags.Success) | EventData.Flags.Failure);
            data.m_startFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
            data.m_expireFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        }
        base.Cancel(eventID, ref data);
    }

    public override bool ModifyMaterialBuffer(ushort eventID, ref EventData data, ushort buildingID, TransferManager.TransferReason material, ref int amountDelta)
    {
        // Coal and Petrol share one stockpile. amountDelta is trimmed to what fits, and the caller
        // reads back how much was accepted. With 99000 stored, a 5000 delivery becomes 1000, and
        // negative amounts become 0.
        if (material == TransferManager.TransferReason.Coal || material == TransferManager.TransferReason.Petrol)
        {
            int resources = data.m_popularityDelta * 10;
            int maxResources = 100000;
            amountDelta = Mathf.Clamp(amountDelta, 0, maxResources - resources);
            resources += amountDelta;
            // Stored in tens, like every other read and write of m_popularityDelta.
            data.m_popularityDelta = (short)Mathf.Clamp(resources / 10, 0, 32767);
            return true;
        }
        return base.ModifyMaterialBuffer(eventID, ref data, buildingID, material, ref amountDelta);
    }

    public override void BuildingDeactivated(ushort eventID, ref EventData data)
    {
        if (data.m_building != 0)
        {
            // Withdraws any pending Coal and Petrol requests for the building. Only the Building
            // field of the offer is filled in.
            TransferManager.TransferOffer offer = default(TransferManager.TransferOffer);
            offer.Building = data.m_building;
            Singleton<TransferManager>.instance.RemoveIncomingOffer(TransferManager.TransferReason.Coal, offer);
            Singleton<TransferManager>.instance.RemoveIncomingOffer(TransferManager.TransferReason.Petrol, offer);
        }
        VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
        FindVehicles(eventID, ref data, out ushort crawler, out ushort rocket);
        // A rocket that is taking off or flying is left alone. In that case the base deactivation
        // is skipped, so the event stays attached while the rocket is airborne.
        if (rocket != 0 && (vehicleManager.m_vehicles.m_buffer[rocket].m_flags & (Vehicle.Flags.TakingOff | Vehicle.Flags.Flying)) == 0)
        {
            vehicleManager.ReleaseVehicle(rocket);
            rocket = 0;
        }
        if (crawler != 0)
        {
            vehicleManager.ReleaseVehicle(crawler);
        }
        if (rocket == 0)
        {
            base.BuildingDeactivated(eventID, ref data);
        }
    }

    public override void SetColor(ushort eventID, ref EventData data, Color32 newColor)
    {
        // Only RGB is compared, so a change in alpha alone does nothing. A real change is copied
        // to the linked event, and the building's colours and renderer are refreshed.
        if (newColor.r != data.m_color.r || newColor.g != data.m_color.g || newColor.b != data.m_color.b)
        {
            base.SetColor(eventID, ref data, newColor);
            if (data.m_nextBuildingEvent != 0)
            {
                Singleton<EventManager>.instance.m_events.m_buffer[data.m_nextBuildingEvent].m_color = newColor;
            }
            if (data.m_building != 0)
            {
                Singleton<BuildingManager>.instance.UpdateBuildingColors(data.m_building);
                Singleton<BuildingManager>.instance.UpdateBuildingRenderer(data.m_building, false);
            }
        }
    }

    public override int GetEventPriority(int freeSpace, int maxSpace)
    {
        // Fixed priority of 8, whatever the free or maximum space.
        return 8;
    }

    public override Color32 GetBuildingColor(ushort eventID, ref EventData data)
    {
        return data.m_color;
    }

    public override void ModifyEntertainment(ushort eventID, ref EventData data, ref int accumulation, ref float range, ref int attractiveness)
    {
        if ((data.m_flags & (EventData.Flags.Preparing | EventData.Flags.Ready)) != EventData.Flags.None)
        {
            // Preparation and Ready raise attractiveness by about 1.5× with rounding (10 becomes
            // 15). Active and Disorganizing raise it by about 5/3 (10 becomes 17).
            attractiveness = (attractiveness * 3 + 1) / 2;
        }
        else if ((data.m_flags & (EventData.Flags.Active | EventData.Flags.Disorganizing)) != EventData.Flags.None)
        {
            attractiveness = (attractiveness * 5 + 2) / 3;
        }
    }

    public override void ModifyNoise(ushort eventID, ref EventData data, ref int accumulation, ref float range)
    {
        if ((data.m_flags & (EventData.Flags.Preparing | EventData.Flags.Ready)) != EventData.Flags.None)
        {
            // Noise rises by 1.25× over 1.5× the range before launch (100 becomes 125). It rises
            // by 1.5× over 2.8× the range once active.
            accumulation = (accumulation * 5 + 2) / 4;
            range *= 1.5f;
        }
        else if ((data.m_flags & (EventData.Flags.Active | EventData.Flags.Disorganizing)) != EventData.Flags.None)
        {
            accumulation = (accumulation * 3 + 1) / 2;
            range *= 2.8f;
        }
    }

    public override string GetDefaultName(ushort eventID, ref EventData data)
    {
        if (this.m_info.m_prefabDataIndex != -1)
        {
            // The number is one more than all earlier outcomes, so after 2 successes and 1 failure
            // the rocket is number 4. No name is returned when the prefab has no data index.
            return Locale.Get("CHIRPXPANEL_DEFAULTROCKETNAME") + " " + (data.m_successCount + data.m_failureCount + 1);
        }
        return null;
    }

    public int GetProductionState(ushort eventID, ref EventData data)
    {
        EventData.Flags flags = data.m_flags;
        // Ready and every post-launch phase count as fully produced. Cancelled counts as 0 only
        // when none of these is set.
        if ((flags & (EventData.Flags.Active | EventData.Flags.Expired | EventData.Flags.Completed | EventData.Flags.Disorganizing | EventData.Flags.Ready)) != 0)
        {
            return 100;
        }
        if ((flags & EventData.Flags.Cancelled) != 0)
        {
            return 0;
        }
        uint currentFrame = Singleton<SimulationManager>.instance.m_currentFrameIndex;
        uint startFrame = data.m_startFrame;
        if (currentFrame >= startFrame)
        {
            return 100;
        }
        uint productionFrames = (uint)Mathf.RoundToInt(m_productionDuration * SimulationManager.DAYTIME_HOUR_TO_FRAME);
        uint prepareFrames = (uint)Mathf.RoundToInt(m_prepareDuration * SimulationManager.DAYTIME_HOUR_TO_FRAME);
        uint totalFrames = productionFrames + prepareFrames;
        // A start frame at least one full production-plus-preparation span away, for example after
        // many resource delays, reads as 0.
        if (currentFrame + totalFrames <= startFrame)
        {
            return 0;
        }
        // Rounded percentage of the span already elapsed. With a span of 1000 frames and the start
        // 400 frames away, (600 × 100 + 500) / 1000 = 60.
        int state = (int)(((currentFrame + totalFrames - startFrame) * 100u + (totalFrames >> 1)) / totalFrames);
        // Preparation shows between 80 and 99, and production is held between 0 and 79. The
        // display therefore never reaches 100 before Ready, and never shows preparation progress
        // during production.
        if ((flags & EventData.Flags.Preparing) != EventData.Flags.None)
        {
            if (state < 80)
            {
                state = 80;
            }
            if (state > 99)
            {
                state = 99;
            }
        }
        else
        {
            if (state < 0)
            {
                state = 0;
            }
            if (state > 79)
            {
                state = 79;
            }
        }
        return state;
    }

    // The launch button: a rocket that is ready lifts off now instead of waiting for its start
    // frame. BeginEvent launches it, since Ready is already set.
    public void Activate(ushort eventID, ref EventData data)
    {
        // Acts only when Ready is set and none of Active, Completed, Cancelled or Expired is set.
        if ((data.m_flags & (EventData.Flags.Ready | EventData.Flags.Active | EventData.Flags.Completed | EventData.Flags.Cancelled | EventData.Flags.Expired)) == EventData.Flags.Ready)
        {
            BeginEvent(eventID, ref data);
        }
    }
}
