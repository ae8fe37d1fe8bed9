/*
 * Drives how taxiway segments and nodes look and behave: it tints them by wetness or collapse
 * state, tracks a per-segment wetness value during simulation, and maintains node transition
 * flags. Each segment simulation step updates wetness from flooding and sampled rain, and the
 * GetColor overloads read that value back as color alpha. A node's color averages the wetness of
 * its connected segments. Lane updates notify nearby nodes, and the vertex-color methods encode
 * position along the mesh into the blue channel.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using System;
using System.Runtime.CompilerServices;
using UnityEngine;

public class TaxiwayAI : PlayerNetAI
{
  public TaxiwayAI()
  {

  }

  /// <summary>
  /// Without an info mode, the color comes from the net info and its alpha fades with wetness:
  /// wetness 0 gives alpha 1, wetness 255 gives alpha 0. In destruction mode, collapsed segments
  /// use the negative color and all others the neutral color.
  /// </summary>
  public override Color GetColor(ushort segmentID, ref NetSegment data, InfoManager.InfoMode infoMode)
  {
    switch (infoMode)
    {
      case InfoManager.InfoMode.None:
        Color color = this.m_info.m_color;
        color.a = (float) (byte.MaxValue - data.m_wetness) * 1f / (float) byte.MaxValue;
        return color;
      case InfoManager.InfoMode.Destruction:
        NetSegment.Flags flags = data.m_flags;
        return (flags & NetSegment.Flags.Collapsed) == (NetSegment.Flags) 0 ? Singleton<InfoManager>.instance.m_properties.m_neutralColor : Singleton<InfoManager>.instance.m_properties.m_modeProperties[(int) infoMode].m_negativeColor;
      default:
        return base.GetColor(segmentID, ref data, infoMode);
    }
  }

  /// <summary>
  /// Node version of the segment color: it uses the same alpha rule, fed by the average wetness of
  /// up to eight connected segments.
  /// </summary>
  public override Color GetColor(ushort nodeID, ref NetNode data, InfoManager.InfoMode infoMode)
  {
    switch (infoMode)
    {
      case InfoManager.InfoMode.None:
        int num = 0;
        NetManager instance1 = Singleton<NetManager>.instance;
        int num1 = 0;
        for (int index = 0; index < 8; ++index)
        {
          ushort segment = data.GetSegment(index);
          if (segment != (ushort) 0)
          {
            num += (int) instance1.m_segments.m_buffer[(int) segment].m_wetness;
            ++num1;
          }
        }
        // With no connected segments the sum stays 0, so alpha is 1. For example, wetness values
        // 100 and 200 average to 150, giving alpha 105/255.
        if (num1 > 0)
          num /= num1;
        Color color = this.m_info.m_color;
        color.a = (float) (byte.MaxValue - num) * 1f / (float) byte.MaxValue;
        return color;
      case InfoManager.InfoMode.Destruction:
        NetManager instance2 = Singleton<NetManager>.instance;
        // The node is shown as destroyed if any one of its connected segments is collapsed.
        bool flag = false;
        for (int index = 0; index < 8; ++index)
        {
          ushort segment = data.GetSegment(index);
          if (segment != (ushort) 0 && (instance2.m_segments.m_buffer[(int) segment].m_flags & NetSegment.Flags.Collapsed) != (NetSegment.Flags) 0)
            flag = true;
        }
        return flag ? Singleton<InfoManager>.instance.m_properties.m_modeProperties[(int) infoMode].m_negativeColor : Singleton<InfoManager>.instance.m_properties.m_neutralColor;
      default:
        return base.GetColor(nodeID, ref data, infoMode);
    }
  }

  public override void CreateSegment(ushort segmentID, ref NetSegment data)
  {
    base.CreateSegment(segmentID, ref data);
  }

  /// <summary>
  /// The priority equals the half width, so a 12-unit-wide taxiway info reports 6.
  /// </summary>
  public override float GetNodeInfoPriority(ushort segmentID, ref NetSegment data)
  {
    return this.m_info.m_halfWidth;
  }

  public override bool DisplayTempSegment()
  {
    return false;
  }

  public override void UpdateNodeFlags(ushort nodeID, ref NetNode data)
  {
    base.UpdateNodeFlags(nodeID, ref data);
    // The mask leaves out Transition, so that flag is cleared here. It is then set again only if a
    // connected segment still calls for it.
    NetNode.Flags flags = data.m_flags & (NetNode.Flags.Created | NetNode.Flags.Deleted | NetNode.Flags.Original | NetNode.Flags.Disabled | NetNode.Flags.End | NetNode.Flags.Middle | NetNode.Flags.Bend | NetNode.Flags.Junction | NetNode.Flags.Moveable | NetNode.Flags.Untouchable | NetNode.Flags.Outside | NetNode.Flags.Temporary | NetNode.Flags.Double | NetNode.Flags.Fixed | NetNode.Flags.OnGround | NetNode.Flags.Ambiguous | NetNode.Flags.Water | NetNode.Flags.Sewage | NetNode.Flags.ForbidLaneConnection | NetNode.Flags.Underground | NetNode.Flags.LevelCrossing | NetNode.Flags.OneWayOut | NetNode.Flags.TrafficLights | NetNode.Flags.OneWayIn | NetNode.Flags.Heating | NetNode.Flags.Electricity | NetNode.Flags.Collapsed | NetNode.Flags.DisableOnlyMiddle | NetNode.Flags.AsymForward | NetNode.Flags.AsymBackward | NetNode.Flags.CustomTrafficLights);
    NetManager instance = Singleton<NetManager>.instance;
    for (int index = 0; index < 8; ++index)
    {
      ushort segment = data.GetSegment(index);
      if (segment != (ushort) 0)
      {
        NetInfo info = instance.m_segments.m_buffer[(int) segment].Info;
        // A connected segment whose info creates no pavement marks this node as a transition.
        if ((object) info != null && !info.m_createPavement)
          flags |= NetNode.Flags.Transition;
      }
    }
    data.m_flags = flags;
  }

  /// <summary>
  /// After the base step, updates m_wetness from the water level and rain at the segment midpoint.
  /// It then triggers either a smooth color change or a global wetness refresh.
  /// </summary>
  public override void SimulationStep(ushort segmentID, ref NetSegment data)
  {
    base.SimulationStep(segmentID, ref data);
    NetManager instance = Singleton<NetManager>.instance;
    Vector3 position1 = instance.m_nodes.m_buffer[(int) data.m_startNode].m_position;
    Vector3 position2 = instance.m_nodes.m_buffer[(int) data.m_endNode].m_position;
    Vector3 position3 = (position1 + position2) * 0.5f;
    bool flag = false;
    // The segment counts as flooded when the terrain water level at the midpoint's XZ position
    // lies above the midpoint height.
    float num1 = Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(position3));
    if ((double) num1 > (double) position3.y)
      flag = true;
    int num2 = (int) data.m_wetness;
    // When wet is treated as snow, num2 keeps the current wetness, so the comparison below finds
    // no change.
    if (!instance.m_treatWetAsSnow)
    {
      if (flag)
      {
        num2 = (int) byte.MaxValue;
      }
      else
      {
        // Drying amount is (wetness + 63) >> 5. Wetness 255 dries by 9 per step, and wetness 0 by
        // 1, which the clamp then holds at 0.
        int int32 = -(num2 + 63 >> 5);
        float num3 = Singleton<WeatherManager>.instance.SampleRainIntensity(position3, false);
        if ((double) num3 != 0.0)
        {
          // Rain adds roughly intensity times 40 per step, capped near 10. Intensity 0.1 gives
          // num4 = 400, so a random value from 400 upward, divided by 100, adds about 4. At
          // wetness 100 that nets -5 + 4 = -1.
          int num4 = Mathf.RoundToInt(Mathf.Min(num3 * 4000f, 1000f));
          int32 += Singleton<SimulationManager>.instance.m_randomizer.Int32(num4, num4 + 99) / 100;
        }
        num2 = Mathf.Clamp(num2 + int32, 0, (int) byte.MaxValue);
      }
    }
    if (num2 != (int) data.m_wetness)
    {
      // Jumps larger than 10 queue smooth color transitions for the segment and both end nodes,
      // because node colors depend on segment wetness. Smaller changes only set m_wetnessChanged.
      if (Mathf.Abs((int) data.m_wetness - num2) > 10)
      {
        data.m_wetness = (byte) num2;
        InstanceID instance1 = InstanceID.Empty;
        instance1.NetSegment = segmentID;
        instance.AddSmoothColor(instance1);
        instance1.NetNode = data.m_startNode;
        instance.AddSmoothColor(instance1);
        instance1.NetNode = data.m_endNode;
        instance.AddSmoothColor(instance1);
      }
      else
      {
        data.m_wetness = (byte) num2;
        instance.m_wetnessChanged = 256;
      }
    }
  }

  public override void SimulationStep(ushort nodeID, ref NetNode data)
  {
    base.SimulationStep(nodeID, ref data);
  }

  /// <summary>
  /// On normal updates but not while loading, every node lying strictly within 16 units of the
  /// segment bounds is told that nearby lanes changed.
  /// </summary>
  public override void UpdateLanes(ushort segmentID, ref NetSegment data, bool loading)
  {
    base.UpdateLanes(segmentID, ref data, loading);
    if (loading)
      return;
    NetManager instance1 = Singleton<NetManager>.instance;
    // World coordinates map to a 270 by 270 grid of 64-unit cells centered on index 135, clamped
    // to 0..269. For example, min.x = 0 gives (0 - 16) / 64 + 135 = 134.75, which becomes cell
    // 134.
    int num1 = Mathf.Max((int) (((double) data.m_bounds.min.x - 16.0) / 64.0 + 135.0), 0);
    int num2 = Mathf.Max((int) (((double) data.m_bounds.min.z - 16.0) / 64.0 + 135.0), 0);
    int num3 = Mathf.Min((int) (((double) data.m_bounds.max.x + 16.0) / 64.0 + 135.0), 269);
    int num4 = Mathf.Min((int) (((double) data.m_bounds.max.z + 16.0) / 64.0 + 135.0), 269);
    for (int index1 = num2; index1 <= num4; ++index1)
    {
      for (int index2 = num1; index2 <= num3; ++index2)
      {
        ushort index3 = instance1.m_nodeGrid[index1 * 270 + index2];
        int num5 = 0;
        while (index3 != (ushort) 0)
        {
          NetInfo info = instance1.m_nodes.m_buffer[(int) index3].Info;
          Vector3 position = instance1.m_nodes.m_buffer[(int) index3].m_position;
          // The largest of the four signed distances is negative only when the node lies inside
          // the bounds grown by 16 on each side.
          if ((double) Mathf.Max(Mathf.Max(data.m_bounds.min.x - 16f - position.x, data.m_bounds.min.z - 16f - position.z), Mathf.Max(position.x - data.m_bounds.max.x - 16f, position.z - data.m_bounds.max.z - 16f)) < 0.0)
            info.m_netAI.NearbyLanesUpdated(index3, ref instance1.m_nodes.m_buffer[(int) index3]);
          index3 = instance1.m_nodes.m_buffer[(int) index3].m_nextGridNode;
          // Caps the walk of the per-cell linked list at 32768 nodes and logs an error, so a
          // cyclic list cannot loop forever.
          if (++num5 >= 32768)
          {
            CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
            break;
          }
        }
      }
    }
  }

  public override bool CollapseSegment(ushort segmentID, ref NetSegment data, InstanceManager.Group group, bool demolish)
  {
    // Returns false unless demolishing, in which case the base result is returned.
    return demolish && base.CollapseSegment(segmentID, ref data, group, demolish);
  }

  public override void ParentCollapsed(ushort segmentID, ref NetSegment data, InstanceManager.Group group)
  {
    // Proceeds only when the segment is created and neither deleted nor already collapsed. It then
    // marks the segment collapsed and refreshes its renderer and colors.
    if ((data.m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted | NetSegment.Flags.Collapsed)) != NetSegment.Flags.Created)
      return;
    data.m_flags |= NetSegment.Flags.Collapsed;
    Singleton<NetManager>.instance.UpdateSegmentRenderer(segmentID, true);
    Singleton<NetManager>.instance.UpdateSegmentColors(segmentID);
  }

  public override Color32 GetGroupVertexColor(NetInfo.Segment segmentInfo, int vertexIndex)
  {
    RenderGroup.MeshData data = segmentInfo.m_combinedLod.m_key.m_mesh.m_data;
    Vector3 vertex = data.m_vertices[vertexIndex];
    // Maps z from the range -length/2..length/2 onto 0..1. With a segment length of 64, z = 16
    // gives 0.75, which is stored as blue 191.
    vertex.x = vertex.x * 0.5f / this.m_info.m_halfWidth + 0.5f;
    vertex.z = vertex.z / this.m_info.m_segmentLength + 0.5f;
    Color32 color32;
    // Red comes from the mesh vertex color when one exists for this index, otherwise it is 255.
    // Green is forced to 0 and alpha to 255.
    if (data.m_colors != null && data.m_colors.Length > vertexIndex)
      color32 = data.m_colors[vertexIndex];
    else
      color32 = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
    color32.b = (byte) Mathf.RoundToInt(vertex.z * (float) byte.MaxValue);
    color32.g = (byte) 0;
    color32.a = (byte) 255;
    return color32;
  }

  public override Color32 GetGroupVertexColor(NetInfo.Node nodeInfo, int vertexIndex, float vOffset)
  {
    RenderGroup.MeshData data = nodeInfo.m_combinedLod.m_key.m_mesh.m_data;
    Color32 color32;
    if (data.m_colors != null && data.m_colors.Length > vertexIndex)
      color32 = data.m_colors[vertexIndex];
    else
      color32 = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
    // For nodes, blue carries vOffset scaled to 0..255 and clamped to that range.
    color32.b = (byte) Mathf.Clamp(Mathf.RoundToInt(vOffset * (float) byte.MaxValue), 0, (int) byte.MaxValue);
    color32.g = (byte) 0;
    color32.a = (byte) 255;
    return color32;
  }

  /// <summary>
  /// All three ray cast heights are reported as 0.
  /// </summary>
  public override void GetRayCastHeights(ushort segmentID, ref NetSegment data, out float leftMin, out float rightMin, out float max)
  {
    leftMin = 0.0f;
    rightMin = 0.0f;
    max = 0.0f;
  }
}
