/*
 * Runs a toll booth building: the toll price lives in data.m_education1 in steps of 10, and the
 * booth also emits noise pollution. UpdatePathCost copies the price onto the ticket cost of the
 * car lanes the building owns. It runs on create, load, relocation and deactivation, and on every
 * ProduceGoods call. EnterBuildingSegment charges each vehicle that enters while the booth is
 * active. Lane counts taken from the prefab paths drive the tooltip and the placement arrow. The
 * stats text shows m_customBuffer2, which SimulationStep refills from m_customBuffer1 late in each
 * 4096-frame cycle.
 */
using System;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Math;
using UnityEngine;

public class TollBoothAI : PlayerBuildingAI
{
    /// <summary>
    /// Set only by InitializePrefab from the prefab's paths, so they are recomputed rather than
    /// saved.
    /// </summary>
    [NonSerialized] private int m_forwardVehicleLaneCount;
    [NonSerialized] private int m_backwardVehicleLaneCount;
    [CustomizableProperty("Noise Accumulation", "Pollution")]
    public int m_noiseAccumulation = 50;
    [CustomizableProperty("Noise Radius", "Pollution")]
    public float m_noiseRadius = 100f;


    /// <summary>
    /// Each path that has at least one car lane overwrites both counts, so the last such path
    /// decides them. Paths without car lanes leave earlier values in place.
    /// </summary>
    public override void InitializePrefab()
    {
        base.InitializePrefab();
        this.m_forwardVehicleLaneCount = 0;
        this.m_backwardVehicleLaneCount = 0;
        if (this.m_info.m_paths != null)
        {
            for (int index1 = 0; index1 < this.m_info.m_paths.Length; ++index1)
            {
                int num1 = 0;
                int num2 = 0;
                NetInfo netInfo = this.m_info.m_paths[index1].m_netInfo;
                if ((UnityEngine.Object) netInfo != (UnityEngine.Object) null && netInfo.m_lanes != null)
                {
                    for (int index2 = 0; index2 < netInfo.m_lanes.Length; ++index2)
                    {
                        // A lane counts only if it is a vehicle or transport-vehicle lane and also
                        // carries cars. A lane open both ways adds to both counters.
                        if ((netInfo.m_lanes[index2].m_laneType & (NetInfo.LaneType.Vehicle | NetInfo.LaneType.TransportVehicle)) != NetInfo.LaneType.None && (netInfo.m_lanes[index2].m_vehicleType & VehicleInfo.VehicleType.Car) != VehicleInfo.VehicleType.None)
                        {
                            if ((netInfo.m_lanes[index2].m_direction & NetInfo.Direction.Forward) != NetInfo.Direction.None)
                            {
                                // An inverted path swaps the sides. For example, two forward lanes
                                // and one backward lane on an inverted path give forward 1 and
                                // backward 2.
                                if (!this.m_info.m_paths[index1].m_invertSegments)
                                    ++num1;
                                else
                                    ++num2;
                            }
                            if ((netInfo.m_lanes[index2].m_direction & NetInfo.Direction.Backward) != NetInfo.Direction.None)
                            {
                                if (!this.m_info.m_paths[index1].m_invertSegments)
                                    ++num2;
                                else
                                    ++num1;
                            }
                        }
                    }
                }
                if (num1 != 0 || num2 != 0)
                {
                    this.m_forwardVehicleLaneCount = num1;
                    this.m_backwardVehicleLaneCount = num2;
                }
            }
        }
    }

    /// <summary>
    /// Only noise has an area of effect, using m_noiseRadius; the second resource slot is empty.
    /// </summary>
    public override void GetImmaterialResourceRadius(ushort buildingID, ref Building data, out ImmaterialResourceManager.Resource resource1, out float radius1, out ImmaterialResourceManager.Resource resource2, out float radius2)
    {
        resource1 = ImmaterialResourceManager.Resource.NoisePollution;
        radius1 = this.m_noiseRadius;
        resource2 = ImmaterialResourceManager.Resource.None;
        radius2 = 0.0f;
    }

    public override Color GetColor(ushort buildingID, ref Building data, InfoManager.InfoMode infoMode)
    {
        if (infoMode != InfoManager.InfoMode.NoisePollution)
            return base.GetColor(buildingID, ref data, infoMode);
        // The noise view colours by the configured accumulation, not by the current production
        // rate.
        int m_noiseAccumulation = this.m_noiseAccumulation;
        return CommonBuildingAI.GetNoisePollutionColor(m_noiseAccumulation);
    }

    /// <summary>
    /// The path overlay is always drawn. The access arrow appears only when exactly one direction
    /// has lanes, meaning a one-way booth. With inverted traffic the arrow turns by pi.
    /// </summary>
    public override void RenderBuildOverlay(RenderManager.CameraInfo cameraInfo, Color color, Vector3 position, float angle, Segment3 connectionSegment)
    {
        this.RenderPathOverlay(cameraInfo, color, position, angle);
        if ((this.m_forwardVehicleLaneCount != 0) == (this.m_backwardVehicleLaneCount != 0))
            return;
        if (Singleton<SimulationManager>.instance.m_metaData.m_invertTraffic == SimulationMetaData.MetaBool.True)
            this.RenderRoadAccessArrow(cameraInfo, color, position, angle + 3.14159274f);
        else
            this.RenderRoadAccessArrow(cameraInfo, color, position, angle);
    }

    /// <summary>
    /// Left empty, so no net overlay is drawn for this building.
    /// </summary>
    public override void RenderNetOverlay(ushort buildingID, ref Building data, RenderManager.CameraInfo cameraInfo, NetInfo netInfo, Color color)
    {
    }

    public override void CreateBuilding(ushort buildingID, ref Building data)
    {
        base.CreateBuilding(buildingID, ref data);
        
        // The default stored value is 10, which GetTollPrice reports as 100.
        data.m_education1 = 10;
        
        this.UpdatePathCost(buildingID, ref data);
    }

    public override void BuildingLoaded(ushort buildingID, ref Building data, uint version)
    {
        base.BuildingLoaded(buildingID, ref data, version);

        // Data with a version below 111007 gets the same default price as a new booth.
        if (version < 111007)
        {
            data.m_education1 = 10;
        }

        this.UpdatePathCost(buildingID, ref data);
    }

    public override void ReleaseBuilding(ushort buildingID, ref Building data)
    {
        base.ReleaseBuilding(buildingID, ref data);
    }

    public override void EndRelocating(ushort buildingID, ref Building data)
    {
        base.EndRelocating(buildingID, ref data);
        this.UpdatePathCost(buildingID, ref data);
    }
    
    /// <summary>
    /// Sends a sad noise wave of +m_noiseAccumulation; it is skipped when the building makes no
    /// noise.
    /// </summary>
    protected override void ManualActivation(ushort buildingID, ref Building buildingData)
    {
        if (this.m_noiseAccumulation == 0)
            return;
        Singleton<NotificationManager>.instance.AddWaveEvent(buildingData.m_position, NotificationEvent.Type.Sad, ImmaterialResourceManager.Resource.NoisePollution, (float) this.m_noiseAccumulation, this.m_noiseRadius);
    }

    /// <summary>
    /// The matching happy wave uses the negated accumulation.
    /// </summary>
    protected override void ManualDeactivation(ushort buildingID, ref Building buildingData)
    {
        if (this.m_noiseAccumulation == 0)
            return;
        Singleton<NotificationManager>.instance.AddWaveEvent(buildingData.m_position, NotificationEvent.Type.Happy, ImmaterialResourceManager.Resource.NoisePollution, (float) -this.m_noiseAccumulation, this.m_noiseRadius);
    }

    public override void SimulationStep(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
    {
        base.SimulationStep(buildingID, ref buildingData, ref frameData);

        // The masked index falls in 3840..4095, the last 256 frames of each 4096-frame cycle.
        // Whenever a step lands there, the running value is moved into m_customBuffer2 for
        // GetLocalizedStats and the counter is cleared.
        if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 4095U) >= 3840U)
        {
            buildingData.m_customBuffer2 = buildingData.m_customBuffer1;
            buildingData.m_customBuffer1 = (ushort)0;
        }
    }

    protected override void SimulationStepActive(ushort buildingID, ref Building buildingData, ref Building.Frame frameData)
    {
        base.SimulationStepActive(buildingID, ref buildingData, ref frameData);
    }

    public override void BuildingDeactivated(ushort buildingID, ref Building data)
    {
        base.BuildingDeactivated(buildingID, ref data);
        this.UpdatePathCost(buildingID, ref data);
    }

    protected override void ProduceGoods(ushort buildingID, ref Building buildingData, ref Building.Frame frameData, int productionRate, int finalProductionRate, ref Citizen.BehaviourData behaviour, int aliveWorkerCount, int totalWorkerCount, int workPlaceCount, int aliveVisitorCount, int totalVisitorCount, int visitPlaceCount)
    {
        base.ProduceGoods(buildingID, ref buildingData, ref frameData, productionRate, finalProductionRate, ref behaviour, aliveWorkerCount, totalWorkerCount, workPlaceCount, aliveVisitorCount, totalVisitorCount, visitPlaceCount);

        // Lane costs are refreshed before the zero-rate return, so price edits and Active flag
        // changes reach the lanes even when the booth is idle.
        this.UpdatePathCost(buildingID, ref buildingData);

        if (finalProductionRate == 0)
            return;

        this.HandleDead(buildingID, ref buildingData, ref behaviour, totalVisitorCount);

        // Noise scales with the rate. A rate of 50 and accumulation of 50 give 25, while a rate of
        // 1 gives 0 and adds nothing.
        int num = finalProductionRate * this.m_noiseAccumulation / 100;
        if (num == 0)
            return;

        Singleton<ImmaterialResourceManager>.instance.AddResource(ImmaterialResourceManager.Resource.NoisePollution, num, buildingData.m_position, this.m_noiseRadius);
    }

    /// <summary>
    /// The lane ticket cost is ceil(cost/100) clamped to 1..255, where cost is 50*m_education1 when
    /// Active and 0 otherwise. For example, 10 gives 500, then (500+99)/100 = 5, and an inactive
    /// booth gets 1. The node walk follows m_nextBuildingNode.
    /// </summary>
    private void UpdatePathCost(ushort buildingID, ref Building data)
    {
        int num1 = 0;
        
        if ((data.m_flags & Building.Flags.Active) != Building.Flags.None)
            num1 = 50 * (int) data.m_education1;
        
        NetManager instance = Singleton<NetManager>.instance;
        ushort m_netNode = data.m_netNode;
        int num2 = 0;
        while (m_netNode != (ushort) 0)
        {
            for (int index1 = 0; index1 < 8; ++index1)
            {
                ushort segment = instance.m_nodes.m_buffer[(int) m_netNode].GetSegment(index1);
                // Only segments that start at this node and are flagged Untouchable are priced.
                // Each node is checked in all 8 segment slots.
                if (segment != (ushort) 0 && (int) instance.m_segments.m_buffer[(int) segment].m_startNode == (int) m_netNode && (instance.m_segments.m_buffer[(int) segment].m_flags & NetSegment.Flags.Untouchable) != NetSegment.Flags.None)
                {
                    NetInfo info = instance.m_segments.m_buffer[(int) segment].Info;
                    if ((info.m_vehicleTypes & VehicleInfo.VehicleType.Car) != VehicleInfo.VehicleType.None && info.m_lanes != null)
                    {
                        uint lane = instance.m_segments.m_buffer[(int) segment].m_lanes;
                        // The segment's lane chain runs parallel to info.m_lanes and stops at lane
                        // 0.
                        for (int index2 = 0; index2 < info.m_lanes.Length && (int) lane != 0; ++index2)
                        {
                            // Unlike the counting in InitializePrefab, cargo-vehicle lanes are
                            // priced here as well.
                            if (info.m_lanes[index2].CheckType(NetInfo.LaneType.Vehicle | NetInfo.LaneType.CargoVehicle | NetInfo.LaneType.TransportVehicle, VehicleInfo.VehicleType.Car))
                                instance.m_lanes.m_buffer[(int) lane].m_ticketCost = (byte) Mathf.Clamp((num1 + 99) / 100, 1, (int) byte.MaxValue);
                            lane = instance.m_lanes.m_buffer[(int) lane].m_nextLane;
                        }
                    }
                }
            }
            m_netNode = instance.m_nodes.m_buffer[(int) m_netNode].m_nextBuildingNode;
            // A cap of 32768 nodes stops the loop on a cyclic node list, logging an error and
            // leaving the remaining nodes unpriced.
            if (++num2 > 32768)
            {
                CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
                break;
            }
        }
    }

    public override void EnterBuildingSegment(ushort buildingID, ref Building data, ushort segmentID, byte offset, InstanceID itemID)
    {
        base.EnterBuildingSegment(buildingID, ref data, segmentID, offset, itemID);
        // Inactive booths charge nothing. Only vehicles are charged, since itemID.Vehicle is 0 for
        // anything else.
        if ((data.m_flags & Building.Flags.Active) == Building.Flags.None)
            return;
        ushort vehicle = itemID.Vehicle;

        if ((int) vehicle == 0)
            return;
        VehicleManager instance = Singleton<VehicleManager>.instance;
        VehicleInfo info = instance.m_vehicles.m_buffer[(int) vehicle].Info;
        // The charge is m_education1*10, the same value GetTollPrice returns.
        info.m_vehicleAI.EnterTollRoad(vehicle, ref instance.m_vehicles.m_buffer[(int) vehicle], buildingID, segmentID, data.m_education1 * 10);
    }

    /// <summary>
    /// The stored step is price/10 clamped to 0..255. For example, 125 becomes 12, which reads back
    /// as 120, and 5000 becomes 255, read back as 2550. Lane ticket costs are not updated here;
    /// they follow on the next UpdatePathCost call.
    /// </summary>
    public void SetTollPrice(ushort buildingID, ref Building data, int price)
    {
        data.m_education1 = (byte)Mathf.Clamp(price / 10, 0, 255);
    }

    public override void PlacementSucceeded()
    {
        // Placing a booth turns off the guide about unused road tolls.
        BuildingTypeGuide roadTollsNotUsed = Singleton<BuildingManager>.instance.m_roadTollsNotUsed;
        if (roadTollsNotUsed == null)
            return;
        roadTollsNotUsed.Disable();
    }

    /// <summary>
    /// Activates the same guide with this prefab before base guide handling runs.
    /// </summary>
    public override void UpdateGuide(GuideController guideController)
    {
        BuildingTypeGuide roadTollsNotUsed = Singleton<BuildingManager>.instance.m_roadTollsNotUsed;
        if (roadTollsNotUsed != null)
            roadTollsNotUsed.Activate(guideController.m_roadTollsNotUsed, this.m_info);
        base.UpdateGuide(guideController);
    }

    public override void GetPollutionAccumulation(out int ground, out int noise)
    {
        ground = 0;
        noise = this.m_noiseAccumulation;
    }

    public override string GetLocalizedTooltip()
    {
        // Consumption figures are multiplied by 16 for display.
        string str1 = LocaleFormatter.FormatGeneric("AIINFO_WATER_CONSUMPTION", (object) (this.GetWaterConsumption() * 16)) + Environment.NewLine + LocaleFormatter.FormatGeneric("AIINFO_ELECTRICITY_CONSUMPTION", (object) (this.GetElectricityConsumption() * 16));
        string str2;
        // Two figures are shown when both directions have lanes. Otherwise a single figure shows
        // the sum, which is 0 when no car lanes were found.
        if (this.m_forwardVehicleLaneCount != 0 && this.m_backwardVehicleLaneCount != 0)
            str2 = LocaleFormatter.FormatGeneric("AIINFO_TOLL_BOOTH_CAPACITY2", (object) this.m_forwardVehicleLaneCount, (object) this.m_backwardVehicleLaneCount);
        else
            str2 = LocaleFormatter.FormatGeneric("AIINFO_TOLL_BOOTH_CAPACITY", (object) (this.m_forwardVehicleLaneCount + this.m_backwardVehicleLaneCount));
        return TooltipHelper.Append(base.GetLocalizedTooltip(), TooltipHelper.Format(LocaleFormatter.Info1, str1, LocaleFormatter.Info2, str2));
    }

    /// <summary>
    /// Shows the value that SimulationStep last copied into m_customBuffer2.
    /// </summary>
    public override string GetLocalizedStats(ushort buildingID, ref Building data)
    {
        return LocaleFormatter.FormatGeneric("AIINFO_TOLL_BOOTH_VEHICLE_COUNT", (object) data.m_customBuffer2);
    }

    /// <summary>
    /// The inverse of SetTollPrice, so the result is always a multiple of 10 between 0 and 2550.
    /// </summary>
    public int GetTollPrice(ushort buildingID, ref Building data)
    {
        return data.m_education1 * 10;
    }
}
