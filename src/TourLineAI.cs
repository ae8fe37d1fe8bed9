/*
 * Runs a tour transport line: it spreads and withdraws tour coverage along each segment's path and
 * scores each segment from local attractiveness against existing coverage. It also tallies the
 * riders on tour at each stop node. PathCopied and ReleaseSegment add and remove coverage for
 * nearby buildings in matching amounts of +100 and -100. Each segment simulation step either flags
 * failed access or recomputes the segment's traffic buffer through CheckPullValue.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class TourLineAI : TransportLineAI
{
  /// <summary>
  /// Reach of coverage around each path point. Coverage steps are only taken when it is positive.
  /// </summary>
  public float m_tourRadius = 100f;

  public TourLineAI()
  {

  }

  /// <summary>
  /// A failed path sets AccessFailed and zeroes the traffic buffer. A path still waiting sets
  /// AccessFailed but keeps the buffer. Otherwise the pull value is recomputed.
  /// </summary>
  public override void SimulationStep(ushort segmentID, ref NetSegment data)
  {
    base.SimulationStep(segmentID, ref data);
    if ((data.m_flags & NetSegment.Flags.PathFailed) != (NetSegment.Flags) 0)
    {
      data.m_flags |= NetSegment.Flags.AccessFailed;
      data.m_trafficBuffer = (ushort) 0;
    }
    else if ((data.m_flags & NetSegment.Flags.WaitingPath) != (NetSegment.Flags) 0)
      data.m_flags |= NetSegment.Flags.AccessFailed;
    else
      this.CheckPullValue(segmentID, ref data);
  }

  public override void SimulationStep(ushort nodeID, ref NetNode data)
  {
    base.SimulationStep(nodeID, ref data);
    // Counts run only when the frame index modulo 4096 is at least 3840, that is, in the last 256
    // frames of each cycle.
    if (((int) Singleton<SimulationManager>.instance.m_currentFrameIndex & 4095) < 3840)
      return;
    ushort transportLine = data.m_transportLine;
    if (transportLine == (ushort) 0)
      return;
    TransportManager instance1 = Singleton<TransportManager>.instance;
    CitizenManager instance2 = Singleton<CitizenManager>.instance;
    ushort targetCitizen = data.m_targetCitizens;
    int num = 0;
    // Walks the node's target-citizen list, counting only instances flagged OnTour that have a
    // citizen. Each one adds a tourist or resident temp count plus one age-group count to the
    // line.
    while (targetCitizen != (ushort) 0)
    {
      if ((instance2.m_instances.m_buffer[(int) targetCitizen].m_flags & CitizenInstance.Flags.OnTour) != (CitizenInstance.Flags) 0)
      {
        uint citizen = instance2.m_instances.m_buffer[(int) targetCitizen].m_citizen;
        if (citizen != 0U)
        {
          if ((instance2.m_citizens.m_buffer[citizen].m_flags & Citizen.Flags.Tourist) != Citizen.Flags.None)
            ++instance1.m_lines.m_buffer[(int) transportLine].m_passengers.m_touristPassengers.m_tempCount;
          else
            ++instance1.m_lines.m_buffer[(int) transportLine].m_passengers.m_residentPassengers.m_tempCount;
          switch (Citizen.GetAgeGroup(instance2.m_citizens.m_buffer[citizen].Age))
          {
            case Citizen.AgeGroup.Child:
              ++instance1.m_lines.m_buffer[(int) transportLine].m_passengers.m_childPassengers.m_tempCount;
              break;
            case Citizen.AgeGroup.Teen:
              ++instance1.m_lines.m_buffer[(int) transportLine].m_passengers.m_teenPassengers.m_tempCount;
              break;
            case Citizen.AgeGroup.Young:
              ++instance1.m_lines.m_buffer[(int) transportLine].m_passengers.m_youngPassengers.m_tempCount;
              break;
            case Citizen.AgeGroup.Adult:
              ++instance1.m_lines.m_buffer[(int) transportLine].m_passengers.m_adultPassengers.m_tempCount;
              break;
            case Citizen.AgeGroup.Senior:
              ++instance1.m_lines.m_buffer[(int) transportLine].m_passengers.m_seniorPassengers.m_tempCount;
              break;
          }
        }
      }
      targetCitizen = instance2.m_instances.m_buffer[(int) targetCitizen].m_nextTargetInstance;
      // Stops after 65536 entries and logs an error if the list appears cyclic.
      if (++num > 65536)
      {
        CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
        break;
      }
    }
  }

  public override void PathCopied(ushort segmentID, ref NetSegment data)
  {
    this.TourCoverageChanged(segmentID, ref data, 100);
  }

  public override void ReleaseSegment(ushort segmentID, ref NetSegment data)
  {
    ushort transportLine = Singleton<NetManager>.instance.m_nodes.m_buffer[(int) data.m_startNode].m_transportLine;
    // Coverage is withdrawn only when the start node belongs to a line that is not temporary.
    if (transportLine != (ushort) 0 && (Singleton<TransportManager>.instance.m_lines.m_buffer[(int) transportLine].m_flags & TransportLine.Flags.Temporary) == TransportLine.Flags.None)
      this.TourCoverageChanged(segmentID, ref data, -100);
    base.ReleaseSegment(segmentID, ref data);
  }

  /// <summary>
  /// Walks every path position and takes the end node of each position's segment. It applies a
  /// coverage change there, scaled by the distance from the previous point and clamped to plus or
  /// minus |delta|. For example, with radius 100 and delta 100, a 40-unit step gives 40 and a
  /// 250-unit step gives 100.
  /// </summary>
  private void TourCoverageChanged(ushort segmentID, ref NetSegment data, int delta)
  {
    PathManager instance1 = Singleton<PathManager>.instance;
    NetManager instance2 = Singleton<NetManager>.instance;
    ImmaterialResourceManager instance3 = Singleton<ImmaterialResourceManager>.instance;
    uint path = (uint) data.m_path;
    Vector3 position1 = instance2.m_nodes.m_buffer[(int) data.m_startNode].m_position;
    while (path != 0U)
    {
      int positionCount = (int) instance1.m_pathUnits.m_buffer[(int) path].m_positionCount;
      for (int position2 = 0; position2 < positionCount; ++position2)
      {
        PathUnit.Position position3;
        if (instance1.m_pathUnits.m_buffer[(int) path].GetPosition(position2, out position3))
        {
          ushort endNode = instance2.m_segments.m_buffer[(int) position3.m_segment].m_endNode;
          Vector3 position4 = instance2.m_nodes.m_buffer[(int) endNode].m_position;
          float num1 = VectorUtils.LengthXZ(position4 - position1);
          if ((double) this.m_tourRadius > 0.0)
          {
            int num2 = Mathf.Clamp(Mathf.RoundToInt(num1 * (float) delta / this.m_tourRadius), -Mathf.Abs(delta), Mathf.Abs(delta));
            this.TourCoverageChanged(position4, num2);
          }
          position1 = position4;
        }
        else
          return;
      }
      path = instance1.m_pathUnits.m_buffer[(int) path].m_nextPathUnit;
    }
  }

  /// <summary>
  /// Changes TourCoverage on each building within m_tourRadius, using a linear falloff. With radius
  /// 100 and delta 40, a building 25 units away receives 40 × 75 / 100 = 30.
  /// </summary>
  private void TourCoverageChanged(Vector3 position, int delta)
  {
    BuildingManager instance = Singleton<BuildingManager>.instance;
    int num1 = Mathf.Max((int) (((double) position.x - (double) this.m_tourRadius) / 64.0 + 135.0), 0);
    int num2 = Mathf.Max((int) (((double) position.z - (double) this.m_tourRadius) / 64.0 + 135.0), 0);
    int num3 = Mathf.Min((int) (((double) position.x + (double) this.m_tourRadius) / 64.0 + 135.0), 269);
    int num4 = Mathf.Min((int) (((double) position.z + (double) this.m_tourRadius) / 64.0 + 135.0), 269);
    for (int index1 = num2; index1 <= num4; ++index1)
    {
      for (int index2 = num1; index2 <= num3; ++index2)
      {
        ushort index3 = instance.m_buildingGrid[index1 * 270 + index2];
        int num5 = 0;
        while (index3 != (ushort) 0)
        {
          Vector3 position1 = instance.m_buildings.m_buffer[(int) index3].m_position;
          float num6 = this.m_tourRadius - VectorUtils.LengthXZ(position1 - position);
          if ((double) num6 > 0.0)
          {
            int num7 = Mathf.RoundToInt((float) delta * num6 / this.m_tourRadius);
            BuildingInfo info = instance.m_buildings.m_buffer[(int) index3].Info;
            info.m_buildingAI.ManualResourceChange(index3, ref instance.m_buildings.m_buffer[(int) index3], ImmaterialResourceManager.Resource.TourCoverage, num7);
          }
          index3 = instance.m_buildings.m_buffer[(int) index3].m_nextGridBuilding;
          // Caps each grid cell's building list walk at 49152 entries.
          if (++num5 >= 49152)
          {
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
            break;
          }
        }
      }
    }
  }

  /// <summary>
  /// Sums, over path points, attractiveness divided by coverage (with coverage floored at 100),
  /// weighted by step length. It also adds tour coverage at each point.
  /// </summary>
  private void CheckPullValue(ushort segmentID, ref NetSegment data)
  {
    PathManager instance1 = Singleton<PathManager>.instance;
    NetManager instance2 = Singleton<NetManager>.instance;
    ImmaterialResourceManager instance3 = Singleton<ImmaterialResourceManager>.instance;
    uint path = (uint) data.m_path;
    int num = 0;
    Vector3 position1 = instance2.m_nodes.m_buffer[(int) data.m_startNode].m_position;
    while (path != 0U)
    {
      int positionCount = (int) instance1.m_pathUnits.m_buffer[(int) path].m_positionCount;
      for (int position2 = 0; position2 < positionCount; ++position2)
      {
        PathUnit.Position position3;
        if (instance1.m_pathUnits.m_buffer[(int) path].GetPosition(position2, out position3))
        {
          ushort endNode = instance2.m_segments.m_buffer[(int) position3.m_segment].m_endNode;
          Vector3 position4 = instance2.m_nodes.m_buffer[(int) endNode].m_position;
          float num1 = VectorUtils.LengthXZ(position4 - position1);
          int num2;
          instance3.CheckLocalResource(ImmaterialResourceManager.Resource.Attractiveness, position4, out num2);
          int num3;
          instance3.CheckLocalResource(ImmaterialResourceManager.Resource.TourCoverage, position4, out num3);
          // Attractiveness 50 with coverage 200 gives 25, while coverage below 100 counts as 100.
          int num4 = num2 * 100 / Mathf.Max(100, num3);
          num += num4 * Mathf.RoundToInt(num1);
          if ((double) this.m_tourRadius > 0.0)
          {
            // The coverage added rises with step length and is capped at 100. With radius 100, a
            // 30-unit step adds 30 within the radius.
            int num5 = Mathf.Min(100, Mathf.RoundToInt(num1 * 100f / this.m_tourRadius));
            instance3.AddResource(ImmaterialResourceManager.Resource.TourCoverage, num5, position4, this.m_tourRadius);
          }
          position1 = position4;
        }
        else
        {
          // An unreadable position marks access as failed and leaves the traffic buffer unchanged.
          data.m_flags |= NetSegment.Flags.AccessFailed;
          return;
        }
      }
      path = instance1.m_pathUnits.m_buffer[(int) path].m_nextPathUnit;
    }
    // If AccessFailed was set earlier, this mask drops it and this step leaves the buffer
    // untouched. Otherwise the buffer becomes the sum divided by 100 and rounded, so a sum of 1000
    // yields 10.
    if ((data.m_flags & NetSegment.Flags.AccessFailed) != (NetSegment.Flags) 0)
      data.m_flags &= NetSegment.Flags.Created | NetSegment.Flags.Deleted | NetSegment.Flags.Original | NetSegment.Flags.Collapsed | NetSegment.Flags.Invert | NetSegment.Flags.Untouchable | NetSegment.Flags.End | NetSegment.Flags.Bend | NetSegment.Flags.WaitingPath | NetSegment.Flags.PathFailed | NetSegment.Flags.PathLength | NetSegment.Flags.TrafficStart | NetSegment.Flags.TrafficEnd | NetSegment.Flags.CrossingStart | NetSegment.Flags.CrossingEnd | NetSegment.Flags.StopRight | NetSegment.Flags.StopLeft | NetSegment.Flags.StopRight2 | NetSegment.Flags.StopLeft2 | NetSegment.Flags.HeavyBan | NetSegment.Flags.Blocked | NetSegment.Flags.Flooded | NetSegment.Flags.BikeBan | NetSegment.Flags.CarBan | NetSegment.Flags.AsymForward | NetSegment.Flags.AsymBackward | NetSegment.Flags.CustomName | NetSegment.Flags.NameVisible1 | NetSegment.Flags.NameVisible2 | NetSegment.Flags.YieldStart | NetSegment.Flags.YieldEnd;
    else
      data.m_trafficBuffer = (ushort) Mathf.Clamp((num + 50) / 100, 0, (int) ushort.MaxValue);
  }
}
