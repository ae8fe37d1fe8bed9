/*
 * Implements the network behaviour for decorative wall pieces that are drawn like roads. It prices
 * walls by length and marks nodes where walls of different heights meet. That node mark becomes
 * bend and crossing flags on the adjacent segments. It also supplies per-vertex colours for the
 * combined render mesh and keeps each park's decoration counter in step as segments are created,
 * loaded, released or moved between parks. Build checks add a class-level match at both ends and
 * water sampling along the curve. Demolishing an untouchable wall also collapses the owning
 * building.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class DecorationWallAI : NetAI
{
  [CustomizableProperty("Construction Cost", "Properties")]
  public int m_constructionCost = 0x3e8;

  public override Color GetColor(ushort segmentID, ref NetSegment data, InfoManager.InfoMode infoMode) => 
    base.GetColor(segmentID, ref data, infoMode);

  public override Color GetColor(ushort nodeID, ref NetNode data, InfoManager.InfoMode infoMode) => 
    base.GetColor(nodeID, ref data, infoMode);

  public override int GetConstructionCost()
  {
    // The flat price is the unscaled base cost. The economy wrapper receives it by ref, so
    // registered hooks can change the returned value.
    int cost = m_constructionCost;
    Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
    return cost;
  }

  public override int GetConstructionCost(Vector3 startPos, Vector3 endPos, float startHeight, float endHeight)
  {
    float num = VectorUtils.LengthXZ(endPos - startPos);
    // Length is measured only in the horizontal XZ plane, so height difference does not add cost.
    // Adding 0.1 before rounding pushes exact halves up: a 20-unit wall gives 2.5 + 0.1 = 2.6,
    // which rounds to 3, for 3000. A wall under about 3.2 units rounds to 0 blocks and costs
    // nothing before the wrapper runs.
    int cost = m_constructionCost * Mathf.RoundToInt((num / 8f) + 0.1f);
    Singleton<EconomyManager>.instance.m_EconomyWrapper.OnGetConstructionCost(ref cost, m_info.m_class.m_service, m_info.m_class.m_subService, m_info.m_class.m_level);
    return cost;
  }

  /// <summary>
  /// Transition nodes are the ones UpdateNodeFlags marks where wall heights differ. Segments
  /// bending there get both crossing flags as well as Bend; at any other node only Bend is
  /// reported.
  /// </summary>
  public override NetSegment.Flags GetBendFlags(ushort nodeID, ref NetNode nodeData) => 
    (((nodeData.m_flags & NetNode.Flags.Transition) == ((NetNode.Flags)0)) ? NetSegment.Flags.Bend : (NetSegment.Flags.CrossingEnd | NetSegment.Flags.CrossingStart | NetSegment.Flags.Bend));

  public override ItemClass.CollisionType GetCollisionType() => 
    ItemClass.CollisionType.Terrain;

  public override Color32 GetGroupVertexColor(NetInfo.Segment segmentInfo, int vertexIndex)
  {
    RenderGroup.MeshData data = segmentInfo.m_combinedLod.m_key.m_mesh.m_data;
    Vector3 vector = data.m_vertices[vertexIndex];
    // Maps the vertex's local x from the range -halfWidth..+halfWidth onto 0..1. With a half width
    // of 4, x = -4 gives 0, x = 0 gives 0.5 and x = 4 gives 1.
    vector.x = ((vector.x * 0.5f) / m_info.m_halfWidth) + 0.5f;
    // Maps z across the segment length onto 0..1 in the same way. With a length of 64, z = 32
    // gives 1.
    vector.z = (vector.z / m_info.m_segmentLength) + 0.5f;
    // Meshes without a colour array, or with a shorter one, start from opaque white. Only the red
    // channel of that start value survives, because blue, green and alpha are overwritten below.
    Color32 item = ((data.m_colors == null) || (data.m_colors.Length <= vertexIndex)) ? new Color32(0xff, 0xff, 0xff, 0xff) : data.m_colors[vertexIndex];
    // A missing normal defaults to straight up. Its y of 1 passes the 0.8 test below, so such
    // vertices always get green 0.
    Vector3 vector2 = ((data.m_normals == null) || (data.m_normals.Length <= vertexIndex)) ? Vector3.up : data.m_normals[vertexIndex];
    // Blue carries the position along the segment. A vertex at normalized z 0.5 stores 128.
    item.b = (byte) Mathf.RoundToInt(vector.z * 255f);
    // Green is 0 for vertices low on the mesh (y at or below -0.31), for upward-facing vertices
    // (normal y at least 0.8) and for vertices on either side edge (normalized x within 0.01 of 0
    // or 1). Every other vertex gets 255.
    item.g = ((((vector.y <= -0.31f) || (vector2.y >= 0.8f)) || ((vector.x <= 0.01f) || (vector.x >= 0.99f))) ? (byte) 0 : (byte) 0xff);
    item.a = 0xff;
    return item;
  }

  public override Color32 GetGroupVertexColor(NetInfo.Node nodeInfo, int vertexIndex, float vOffset)
  {
    // Same colouring as the segment overload, except the length position is not taken from z. Blue
    // comes from the caller's vOffset instead.
    RenderGroup.MeshData data = nodeInfo.m_combinedLod.m_key.m_mesh.m_data;
    Vector3 vector = data.m_vertices[vertexIndex];
    vector.x = ((vector.x * 0.5f) / m_info.m_halfWidth) + 0.5f;
    Color32 item = ((data.m_colors == null) || (data.m_colors.Length <= vertexIndex)) ? new Color32(0xff, 0xff, 0xff, 0xff) : data.m_colors[vertexIndex];
    Vector3 vector2 = ((data.m_normals == null) || (data.m_normals.Length <= vertexIndex)) ? Vector3.up : data.m_normals[vertexIndex];
    // vOffset is clamped after scaling, so 1.2 becomes 306 and is stored as 255, and negative
    // offsets store 0.
    item.b = (byte) Mathf.Clamp(Mathf.RoundToInt(vOffset * 255f), 0, 0xff);
    item.g = ((((vector.y <= -0.31f) || (vector2.y >= 0.8f)) || ((vector.x <= 0.01f) || (vector.x >= 0.99f))) ? (byte) 0 : (byte) 0xff);
    item.a = 0xff;
    return item;
  }

  public override void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
  {
    base.GetNodeBuilding(nodeID, ref data, out building, out heightOffset);
  }

  /// <summary>
  /// The priority is the wall's half width plus its maximum height, raised by a constant 1000.
  /// </summary>
  public override float GetNodeInfoPriority(ushort segmentID, ref NetSegment data) => 
    ((m_info.m_halfWidth + m_info.m_maxHeight) + 1000f);

  /// <summary>
  /// Walls join any network that has no pedestrian lanes and refuse any network that has them.
  /// </summary>
  public override bool CanConnect(NetInfo other) => 
    !other.m_hasPedestrianLanes;

  public override NetInfo GetInfo(float minElevation, float maxElevation, float length, bool incoming, bool outgoing, bool curved, bool enableDouble, ref ToolBase.ToolErrors errors)
  {
    // Above 8 units of elevation the tool gets HeightTooHigh added to its errors. The same wall
    // info is still returned, because this AI has no elevated variant to switch to.
    if (maxElevation > 8f)
    {
      errors |= ToolBase.ToolErrors.HeightTooHigh;
    }
    return m_info;
  }

  public override void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
  {
    // Placing walls opens no info view.
    mode = InfoManager.InfoMode.None;
    subMode = InfoManager.SubInfoMode.Default;
  }

  public override bool CollapseSegment(ushort segmentID, ref NetSegment data, InstanceManager.Group group, bool demolish)
  {
    // Only demolition uses the custom path. Other collapse requests go to NetAI.
    if (demolish)
    {
      BuildingManager instance = Singleton<BuildingManager>.instance;
      ushort parentBuilding = 0;
      // Segments without the Untouchable flag keep parentBuilding at 0, so they are simply
      // released.
      if ((data.m_flags & NetSegment.Flags.Untouchable) != ((NetSegment.Flags)0))
      {
        // An untouchable segment belongs to a building; the owner is searched for within 363 units
        // of the segment.
        parentBuilding = NetSegment.FindOwnerBuilding(segmentID, 363f);
        int num2 = 0;
        // Climbs the parent chain while the current building is itself untouchable. The walk ends
        // at the first ancestor without that flag, or at 0 when the chain runs out.
        while ((parentBuilding != 0) && ((instance.m_buildings.m_buffer[parentBuilding].m_flags & Building.Flags.Untouchable) != Building.Flags.None))
        {
          parentBuilding = instance.m_buildings.m_buffer[parentBuilding].m_parentBuilding;
          // After 49152 steps the chain is treated as cyclic: an error is logged and the walk
          // stops at whatever building it reached.
          if (++num2 >= 0xc000)
          {
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
            break;
          }
        }
      }
      if (parentBuilding != 0)
      {
        BuildingInfo info = instance.m_buildings.m_buffer[parentBuilding].Info;
        // An owner that has not already collapsed is asked first with true in the fourth argument.
        // If that call returns false, the segment is left in place and the method reports failure.
        if (((instance.m_buildings.m_buffer[parentBuilding].m_flags & Building.Flags.Collapsed) == Building.Flags.None) && !info.m_buildingAI.CollapseBuilding(parentBuilding, ref instance.m_buildings.m_buffer[parentBuilding], group, true, false, 0))
        {
          return false;
        }
      }
      // The wall itself is released before the owner's second call, which passes false in the
      // fourth argument.
      Singleton<NetManager>.instance.ReleaseSegment(segmentID, false);
      if (parentBuilding != 0)
      {
        BuildingInfo info2 = instance.m_buildings.m_buffer[parentBuilding].Info;
        info2.m_buildingAI.CollapseBuilding(parentBuilding, ref instance.m_buildings.m_buffer[parentBuilding], group, false, false, 0);
      }
      return true;
    }
    return base.CollapseSegment(segmentID, ref data, group, demolish);
  }

  public override void SimulationStep(ushort segmentID, ref NetSegment data)
  {
    base.SimulationStep(segmentID, ref data);
  }

  public override void SimulationStep(ushort nodeID, ref NetNode data)
  {
    base.SimulationStep(nodeID, ref data);
  }

  public override bool UseMinHeight() => 
    false;

  public override void UpdateSegmentFlags(ushort segmentID, ref NetSegment data)
  {
    base.UpdateSegmentFlags(segmentID, ref data);
    NetManager instance = Singleton<NetManager>.instance;
    // Both end nodes' flags are read before any segment flag changes. The crossing and traffic
    // flags depend only on those node flags.
    NetNode.Flags flags = instance.m_nodes.m_buffer[data.m_startNode].m_flags;
    NetNode.Flags flags2 = instance.m_nodes.m_buffer[data.m_endNode].m_flags;
    // A Transition start node sets CrossingStart. Otherwise the mask, which leaves CrossingStart
    // out, clears it. This keeps the flag in step with the node each time flags are recomputed.
    if ((flags & NetNode.Flags.Transition) != ((NetNode.Flags)0))
    {
      data.m_flags |= NetSegment.Flags.CrossingStart;
    }
    else
    {
      data.m_flags &= NetSegment.Flags.WaitingPath | NetSegment.Flags.CarBan | NetSegment.Flags.YieldEnd | NetSegment.Flags.PathLength | NetSegment.Flags.PathFailed | NetSegment.Flags.YieldStart | NetSegment.Flags.StopRight | NetSegment.Flags.StopLeft | NetSegment.Flags.StopRight2 | NetSegment.Flags.CrossingEnd | NetSegment.Flags.Created | NetSegment.Flags.TrafficEnd | NetSegment.Flags.TrafficStart | NetSegment.Flags.StopLeft2 | NetSegment.Flags.HeavyBan | NetSegment.Flags.CustomName | NetSegment.Flags.NameVisible1 | NetSegment.Flags.AccessFailed | NetSegment.Flags.BikeBan | NetSegment.Flags.Invert | NetSegment.Flags.End | NetSegment.Flags.Untouchable | NetSegment.Flags.AsymBackward | NetSegment.Flags.AsymForward | NetSegment.Flags.Deleted | NetSegment.Flags.NameVisible2 | NetSegment.Flags.Collapsed | NetSegment.Flags.Original | NetSegment.Flags.Blocked | NetSegment.Flags.Flooded | NetSegment.Flags.Bend;
    }
    // Same rule for the end node with CrossingEnd; the mask here leaves CrossingEnd out.
    if ((flags2 & NetNode.Flags.Transition) != ((NetNode.Flags)0))
    {
      data.m_flags |= NetSegment.Flags.CrossingEnd;
    }
    else
    {
      data.m_flags &= NetSegment.Flags.WaitingPath | NetSegment.Flags.CarBan | NetSegment.Flags.YieldEnd | NetSegment.Flags.PathLength | NetSegment.Flags.PathFailed | NetSegment.Flags.YieldStart | NetSegment.Flags.StopRight | NetSegment.Flags.StopLeft | NetSegment.Flags.StopRight2 | NetSegment.Flags.StopLeft2 | NetSegment.Flags.Created | NetSegment.Flags.TrafficEnd | NetSegment.Flags.CrossingStart | NetSegment.Flags.TrafficStart | NetSegment.Flags.HeavyBan | NetSegment.Flags.CustomName | NetSegment.Flags.NameVisible1 | NetSegment.Flags.AccessFailed | NetSegment.Flags.BikeBan | NetSegment.Flags.Invert | NetSegment.Flags.End | NetSegment.Flags.Untouchable | NetSegment.Flags.AsymBackward | NetSegment.Flags.AsymForward | NetSegment.Flags.Deleted | NetSegment.Flags.NameVisible2 | NetSegment.Flags.Collapsed | NetSegment.Flags.Original | NetSegment.Flags.Blocked | NetSegment.Flags.Flooded | NetSegment.Flags.Bend;
    }
    // Only when both nodes carry End is this branch taken. Its mask leaves out both TrafficStart
    // and TrafficEnd, so an isolated wall with two dead ends gets neither.
    if (((flags & flags2) & NetNode.Flags.End) != ((NetNode.Flags)0))
    {
      data.m_flags &= NetSegment.Flags.WaitingPath | NetSegment.Flags.CarBan | NetSegment.Flags.YieldEnd | NetSegment.Flags.PathLength | NetSegment.Flags.PathFailed | NetSegment.Flags.YieldStart | NetSegment.Flags.StopRight | NetSegment.Flags.StopLeft | NetSegment.Flags.StopRight2 | NetSegment.Flags.CrossingEnd | NetSegment.Flags.Created | NetSegment.Flags.CrossingStart | NetSegment.Flags.StopLeft2 | NetSegment.Flags.HeavyBan | NetSegment.Flags.CustomName | NetSegment.Flags.NameVisible1 | NetSegment.Flags.AccessFailed | NetSegment.Flags.BikeBan | NetSegment.Flags.Invert | NetSegment.Flags.End | NetSegment.Flags.Untouchable | NetSegment.Flags.AsymBackward | NetSegment.Flags.AsymForward | NetSegment.Flags.Deleted | NetSegment.Flags.NameVisible2 | NetSegment.Flags.Collapsed | NetSegment.Flags.Original | NetSegment.Flags.Blocked | NetSegment.Flags.Flooded | NetSegment.Flags.Bend;
    }
    else
    {
      // With at most one dead end, TrafficStart follows the start node's End flag. The mask at 180
      // clears it otherwise.
      if ((flags & NetNode.Flags.End) != ((NetNode.Flags)0))
      {
        data.m_flags |= NetSegment.Flags.TrafficStart;
      }
      else
      {
        data.m_flags &= NetSegment.Flags.WaitingPath | NetSegment.Flags.CarBan | NetSegment.Flags.YieldEnd | NetSegment.Flags.PathLength | NetSegment.Flags.PathFailed | NetSegment.Flags.YieldStart | NetSegment.Flags.StopRight | NetSegment.Flags.StopLeft | NetSegment.Flags.StopRight2 | NetSegment.Flags.CrossingEnd | NetSegment.Flags.Created | NetSegment.Flags.TrafficEnd | NetSegment.Flags.CrossingStart | NetSegment.Flags.StopLeft2 | NetSegment.Flags.HeavyBan | NetSegment.Flags.CustomName | NetSegment.Flags.NameVisible1 | NetSegment.Flags.AccessFailed | NetSegment.Flags.BikeBan | NetSegment.Flags.Invert | NetSegment.Flags.End | NetSegment.Flags.Untouchable | NetSegment.Flags.AsymBackward | NetSegment.Flags.AsymForward | NetSegment.Flags.Deleted | NetSegment.Flags.NameVisible2 | NetSegment.Flags.Collapsed | NetSegment.Flags.Original | NetSegment.Flags.Blocked | NetSegment.Flags.Flooded | NetSegment.Flags.Bend;
      }
      // TrafficEnd follows the end node's End flag in the same way. The mask at 188 leaves
      // TrafficEnd out.
      if ((flags2 & NetNode.Flags.End) != ((NetNode.Flags)0))
      {
        data.m_flags |= NetSegment.Flags.TrafficEnd;
      }
      else
      {
        data.m_flags &= NetSegment.Flags.WaitingPath | NetSegment.Flags.CarBan | NetSegment.Flags.YieldEnd | NetSegment.Flags.PathLength | NetSegment.Flags.PathFailed | NetSegment.Flags.YieldStart | NetSegment.Flags.StopRight | NetSegment.Flags.StopLeft | NetSegment.Flags.StopRight2 | NetSegment.Flags.StopLeft2 | NetSegment.Flags.Created | NetSegment.Flags.TrafficStart | NetSegment.Flags.CrossingStart | NetSegment.Flags.CrossingEnd | NetSegment.Flags.HeavyBan | NetSegment.Flags.CustomName | NetSegment.Flags.NameVisible1 | NetSegment.Flags.AccessFailed | NetSegment.Flags.BikeBan | NetSegment.Flags.Invert | NetSegment.Flags.End | NetSegment.Flags.Untouchable | NetSegment.Flags.AsymBackward | NetSegment.Flags.AsymForward | NetSegment.Flags.Deleted | NetSegment.Flags.NameVisible2 | NetSegment.Flags.Collapsed | NetSegment.Flags.Original | NetSegment.Flags.Blocked | NetSegment.Flags.Flooded | NetSegment.Flags.Bend;
      }
    }
  }

  public override void UpdateNode(ushort nodeID, ref NetNode data)
  {
    base.UpdateNode(nodeID, ref data);
  }

  /// <summary>
  /// Left empty without calling the base, so no lane connection update runs for these nodes.
  /// </summary>
  public override void UpdateLaneConnection(ushort nodeID, ref NetNode data)
  {
  }

  public override void UpdateNodeFlags(ushort nodeID, ref NetNode data)
  {
    base.UpdateNodeFlags(nodeID, ref data);
    NetManager instance = Singleton<NetManager>.instance;
    bool flag = false;
    // Scans all 8 segment slots of the node. Empty slots hold 0 and are skipped.
    for (int i = 0; i < 8; i++)
    {
      ushort segment = data.GetSegment(i);
      if (segment != 0)
      {
        NetInfo info = instance.m_segments.m_buffer[segment].Info;
        // A neighbour whose info is null is ignored. One neighbour with a maximum height different
        // from this wall's is enough to mark the node.
        if ((info != null) && (info.m_maxHeight != m_info.m_maxHeight))
        {
          flag = true;
        }
      }
    }
    // The node's Transition flag is recomputed on every update. The mask in the else branch leaves
    // Transition out, so it is cleared once the height mismatch disappears. GetBendFlags and
    // UpdateSegmentFlags read this flag.
    if (flag)
    {
      data.m_flags |= NetNode.Flags.Transition;
    }
    else
    {
      data.m_flags &= NetNode.Flags.Disabled | NetNode.Flags.End | NetNode.Flags.Middle | NetNode.Flags.Bend | NetNode.Flags.Collapsed | NetNode.Flags.Sewage | NetNode.Flags.ForbidLaneConnection | NetNode.Flags.Underground | NetNode.Flags.LevelCrossing | NetNode.Flags.OneWayOut | NetNode.Flags.TrafficLights | NetNode.Flags.OneWayIn | NetNode.Flags.Heating | NetNode.Flags.Electricity | NetNode.Flags.Junction | NetNode.Flags.Moveable | NetNode.Flags.DisableOnlyMiddle | NetNode.Flags.AsymForward | NetNode.Flags.AsymBackward | NetNode.Flags.CustomTrafficLights | NetNode.Flags.OnGround | NetNode.Flags.Created | NetNode.Flags.Deleted | NetNode.Flags.Original | NetNode.Flags.Fixed | NetNode.Flags.Outside | NetNode.Flags.Temporary | NetNode.Flags.Untouchable | NetNode.Flags.Double | NetNode.Flags.Ambiguous | NetNode.Flags.Water;
    }
  }

  public override bool DisplayTempSegment() => 
    true;

  public override void CreateSegment(ushort segmentID, ref NetSegment data)
  {
    base.CreateSegment(segmentID, ref data);
    NetManager instance = Singleton<NetManager>.instance;
    Vector3 position = instance.m_nodes.m_buffer[data.m_startNode].m_position;
    Vector3 endPos = instance.m_nodes.m_buffer[data.m_endNode].m_position;
    // The park is looked up at the XZ-and-height midpoint between the two end nodes, so a wall
    // crossing a park boundary counts entirely toward the park holding its middle.
    Vector3 vector3 = (position + endPos) * 0.5f;
    float length = VectorUtils.LengthXZ(endPos - position);
    DistrictManager manager2 = Singleton<DistrictManager>.instance;
    byte park = manager2.GetPark(vector3);
    // Each full 8 units of horizontal length adds one to the park's count, rounded. A 40-unit wall
    // adds 5 and a 3-unit wall adds 0.
    manager2.m_parks.m_buffer[park].m_decorationCount2 += (uint)Mathf.RoundToInt(length * 0.125f);
  }

  public override void ReleaseSegment(ushort segmentID, ref NetSegment data)
  {
    NetManager instance = Singleton<NetManager>.instance;
    Vector3 position = instance.m_nodes.m_buffer[data.m_startNode].m_position;
    Vector3 endPos = instance.m_nodes.m_buffer[data.m_endNode].m_position;
    Vector3 vector3 = (position + endPos) * 0.5f;
    float length = VectorUtils.LengthXZ(endPos - position);
    DistrictManager manager2 = Singleton<DistrictManager>.instance;
    byte park = manager2.GetPark(vector3);
    // Removes the same rounded amount that creation or loading added, using the same midpoint and
    // length formula, so the totals balance while the node positions are unchanged. It runs before
    // the base release, while data still gives the segment's node indices.
    manager2.m_parks.m_buffer[park].m_decorationCount2 -= (uint)Mathf.RoundToInt(length * 0.125f);
    base.ReleaseSegment(segmentID, ref data);
  }

  public override void SegmentLoaded(ushort segmentID, ref NetSegment data, uint version)
  {
    // Loaded segments are counted again after the base load step. This rebuilds the park totals
    // from saved segments with the same formula CreateSegment uses.
    base.SegmentLoaded(segmentID, ref data, version);
    NetManager instance = Singleton<NetManager>.instance;
    Vector3 position = instance.m_nodes.m_buffer[data.m_startNode].m_position;
    Vector3 endPos = instance.m_nodes.m_buffer[data.m_endNode].m_position;
    Vector3 vector3 = (position + endPos) * 0.5f;
    float length = VectorUtils.LengthXZ(endPos - position);
    DistrictManager manager2 = Singleton<DistrictManager>.instance;
    byte park = manager2.GetPark(vector3);
    manager2.m_parks.m_buffer[park].m_decorationCount2 += (uint)Mathf.RoundToInt(length * 0.125f);
  }

  public override void ParkAreaChanged(ushort segmentID, ref NetSegment data, byte oldPark, byte newPark)
  {
    NetManager instance = Singleton<NetManager>.instance;
    Vector3 position = instance.m_nodes.m_buffer[data.m_startNode].m_position;
    Vector3 endPos = instance.m_nodes.m_buffer[data.m_endNode].m_position;
    // No midpoint lookup is needed here because the caller names both parks.
    float length = VectorUtils.LengthXZ(endPos - position);
    DistrictManager manager2 = Singleton<DistrictManager>.instance;
    // The amount is moved from the old park to the new one with the same rounding as creation, so
    // the combined total across parks is unchanged.
    manager2.m_parks.m_buffer[oldPark].m_decorationCount2 -= (uint)Mathf.RoundToInt(length * 0.125f);
    manager2.m_parks.m_buffer[newPark].m_decorationCount2 += (uint)Mathf.RoundToInt(length * 0.125f);
  }

  public override bool IgnoreWater() => 
    true;

  public override bool IsCombatible(NetInfo with) => 
    base.IsCombatible(with);

  public override ToolBase.ToolErrors CheckBuildPosition(bool test, bool visualize, bool overlay, bool autofix, ref NetTool.ControlPoint startPoint, ref NetTool.ControlPoint middlePoint, ref NetTool.ControlPoint endPoint, out BuildingInfo ownerBuilding, out Vector3 ownerPosition, out Vector3 ownerDirection, out int productionRate)
  {
    // Errors from the base check are kept, and the wall-specific checks below only add flags to
    // them.
    ToolBase.ToolErrors errors = base.CheckBuildPosition(test, visualize, overlay, autofix, ref startPoint, ref middlePoint, ref endPoint, out ownerBuilding, out ownerPosition, out ownerDirection, out productionRate);
    NetManager instance = Singleton<NetManager>.instance;
    TerrainManager terrainManager = Singleton<TerrainManager>.instance;
    // At each end, an existing node is checked if present, otherwise a segment being split. Either
    // must share this wall's class level, or InvalidShape is added.
    if (startPoint.m_node != 0)
    {
      NetInfo info = instance.m_nodes.m_buffer[startPoint.m_node].Info;
      if (info.m_class.m_level != m_info.m_class.m_level)
      {
        errors |= ToolBase.ToolErrors.InvalidShape;
      }
    }
    else if (startPoint.m_segment != 0)
    {
      NetInfo info2 = instance.m_segments.m_buffer[startPoint.m_segment].Info;
      if (info2.m_class.m_level != m_info.m_class.m_level)
      {
        errors |= ToolBase.ToolErrors.InvalidShape;
      }
    }
    if (endPoint.m_node != 0)
    {
      NetInfo info3 = instance.m_nodes.m_buffer[endPoint.m_node].Info;
      if (info3.m_class.m_level != m_info.m_class.m_level)
      {
        errors |= ToolBase.ToolErrors.InvalidShape;
      }
    }
    else if (endPoint.m_segment != 0)
    {
      NetInfo info4 = instance.m_segments.m_buffer[endPoint.m_segment].Info;
      if (info4.m_class.m_level != m_info.m_class.m_level)
      {
        errors |= ToolBase.ToolErrors.InvalidShape;
      }
    }
    Vector3 vector2;
    Vector3 vector3;
    // Rebuilds the planned curve's two inner control points from the start position, the middle
    // point's direction and the reversed end direction. The four points are flattened to XZ for
    // the water test.
    NetSegment.CalculateMiddlePoints(startPoint.m_position, middlePoint.m_direction, endPoint.m_position, -endPoint.m_direction, true, true, out vector2, out vector3);
    Bezier2 bezier = new Bezier2 {
      a = VectorUtils.XZ(startPoint.m_position),
      b = VectorUtils.XZ(vector2),
      c = VectorUtils.XZ(vector3),
      d = VectorUtils.XZ(endPoint.m_position)
    };
    // Sample count grows with the straight distance between the ends, not the curve length: ends
    // 300 apart give ceil(1.5) + 3 = 5 chords. Short walls still get at least 4 chords.
    int num = Mathf.CeilToInt(Vector2.Distance(bezier.a, bezier.d) * 0.005f) + 3;
    Segment2 segment = new Segment2 {
      a = bezier.a
    };
    // Walks the curve in equal parameter steps and tests each chord from the previous point to the
    // next. Chords share endpoints, so the path is covered without gaps.
    for (int i = 1; i <= num; i++)
    {
      segment.b = bezier.Position(i / ((float) num));
      // Each chord is tested for water with a 12-unit width, and any hit adds CannotBuildOnWater.
      // The loop keeps running, but further hits add nothing more.
      if (terrainManager.HasWater(segment, 12f, true))
      {
        errors |= ToolBase.ToolErrors.CannotBuildOnWater;
      }
      segment.a = segment.b;
    }
    return errors;
  }
}
