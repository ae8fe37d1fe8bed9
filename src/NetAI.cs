using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Base behaviour of every net (roads, pipes, tracks, paths, lines): node and segment lifecycle
// hooks called by the net manager, node flags, lanes, costs, colours and the build checks of the
// net tool.
public class NetAI : PrefabAI
{
	[NonSerialized]
	public NetInfo m_info;

	public virtual void InitializePrefab()
	{
	}

	public virtual void DestroyPrefab()
	{
	}

	public override bool WorksAsNet()
	{
		return true;
	}

	public virtual Color GetColor(ushort segmentID, ref NetSegment data, InfoManager.InfoMode infoMode)
	{
		if (infoMode == InfoManager.InfoMode.None)
		{
			return m_info.m_color;
		}
		return Singleton<InfoManager>.instance.m_properties.m_neutralColor;
	}

	public virtual Color GetColor(ushort nodeID, ref NetNode data, InfoManager.InfoMode infoMode)
	{
		if (infoMode == InfoManager.InfoMode.None)
		{
			return m_info.m_color;
		}
		return Singleton<InfoManager>.instance.m_properties.m_neutralColor;
	}

	// Vertex colour baked into the grouped LOD mesh: blue holds the position along the segment.
	public virtual Color32 GetGroupVertexColor(NetInfo.Segment segmentInfo, int vertexIndex)
	{
		RenderGroup.MeshData data = segmentInfo.m_combinedLod.m_key.m_mesh.m_data;
		Color32 color = (data.m_colors == null || data.m_colors.Length <= vertexIndex) ? new Color32(255, 255, 255, 255) : data.m_colors[vertexIndex];
		float along = data.m_vertices[vertexIndex].z / Mathf.Max(1f, m_info.m_segmentLength) + 0.5f;
		color.b = (byte)Mathf.Clamp(Mathf.RoundToInt(along * 255f), 0, 255);
		color.a = 255;
		return color;
	}

	public virtual Color32 GetGroupVertexColor(NetInfo.Node nodeInfo, int vertexIndex, float vOffset)
	{
		RenderGroup.MeshData data = nodeInfo.m_combinedLod.m_key.m_mesh.m_data;
		Color32 color = (data.m_colors == null || data.m_colors.Length <= vertexIndex) ? new Color32(255, 255, 255, 255) : data.m_colors[vertexIndex];
		color.b = (byte)Mathf.Clamp(Mathf.RoundToInt(vOffset * 255f), 0, 255);
		color.a = 255;
		return color;
	}

	public virtual void GetPlacementInfoMode(out InfoManager.InfoMode mode, out InfoManager.SubInfoMode subMode, float elevation)
	{
		mode = InfoManager.InfoMode.None;
		subMode = InfoManager.SubInfoMode.Default;
	}

	public virtual string GetConstructionInfo(int productionRate)
	{
		return null;
	}

	public override string GetLocalizedTooltip()
	{
		int maintenance = GetMaintenanceCost();
		return TooltipHelper.Format(LocaleFormatter.Cost, LocaleFormatter.FormatCost(GetConstructionCost(), true), LocaleFormatter.Upkeep, LocaleFormatter.FormatUpkeep(maintenance, true), LocaleFormatter.IsUpkeepVisible, (maintenance != 0).ToString());
	}

	public virtual string GenerateName(ushort segmentID, ref NetSegment data)
	{
		return null;
	}

	public virtual void CreateNode(ushort nodeID, ref NetNode data)
	{
	}

	public virtual void ReleaseNode(ushort nodeID, ref NetNode data)
	{
	}

	public virtual void NodeLoaded(ushort nodeID, ref NetNode data, uint version)
	{
	}

	public virtual void CreateSegment(ushort segmentID, ref NetSegment data)
	{
	}

	public virtual void ReleaseSegment(ushort segmentID, ref NetSegment data)
	{
	}

	public virtual void SegmentLoaded(ushort segmentID, ref NetSegment data, uint version)
	{
	}

	// The path of a line segment was copied from another one (its lanes now follow the new path).
	public virtual void PathCopied(ushort segmentID, ref NetSegment data)
	{
	}

	public virtual void ParkAreaChanged(ushort segmentID, ref NetSegment data, byte oldPark, byte newPark)
	{
	}

	public virtual void SimulationStep(ushort segmentID, ref NetSegment data)
	{
	}

	public virtual void SimulationStep(ushort nodeID, ref NetNode data)
	{
	}

	// Node shape from the segments meeting there: an end, a middle (or bend when the two
	// segments do not continue straight), or a junction.
	public virtual void UpdateNodeFlags(ushort nodeID, ref NetNode data)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		int count = 0;
		Vector3 dir1 = Vector3.zero;
		Vector3 dir2 = Vector3.zero;
		for (int i = 0; i < 8; i++)
		{
			ushort segment = data.GetSegment(i);
			if (segment == 0)
			{
				continue;
			}
			Vector3 direction = (netManager.m_segments.m_buffer[segment].m_startNode == nodeID) ? netManager.m_segments.m_buffer[segment].m_startDirection : netManager.m_segments.m_buffer[segment].m_endDirection;
			if (count == 0)
			{
				dir1 = direction;
			}
			else if (count == 1)
			{
				dir2 = direction;
			}
			count++;
		}
		NetNode.Flags flags = data.m_flags & ~(NetNode.Flags.End | NetNode.Flags.Middle | NetNode.Flags.Bend | NetNode.Flags.Junction);
		if (count == 1)
		{
			flags |= NetNode.Flags.End;
		}
		else if (count == 2)
		{
			// Straight on when the two segments leave in nearly opposite directions.
			flags |= (VectorUtils.DotXZ(dir1, dir2) < -0.999f) ? NetNode.Flags.Middle : NetNode.Flags.Bend;
		}
		else if (count > 2)
		{
			flags |= NetNode.Flags.Junction;
		}
		data.m_flags = flags;
	}

	public virtual NetSegment.Flags GetBendFlags(ushort nodeID, ref NetNode nodeData)
	{
		return NetSegment.Flags.Bend;
	}

	public virtual void UpdateNode(ushort nodeID, ref NetNode data)
	{
	}

	public virtual void UpdateSegmentFlags(ushort segmentID, ref NetSegment data)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		NetNode.Flags startFlags = netManager.m_nodes.m_buffer[data.m_startNode].m_flags;
		NetNode.Flags endFlags = netManager.m_nodes.m_buffer[data.m_endNode].m_flags;
		// A segment with a dead end at either side is an end piece.
		if (((startFlags | endFlags) & NetNode.Flags.End) != NetNode.Flags.None)
		{
			data.m_flags |= NetSegment.Flags.End;
		}
		else
		{
			data.m_flags &= ~NetSegment.Flags.End;
		}
	}

	// Creates the segment's lanes when missing and lays each one along the segment at its
	// sideways offset.
	public virtual void UpdateLanes(ushort segmentID, ref NetSegment data, bool loading)
	{
		if (m_info.m_lanes == null || m_info.m_lanes.Length == 0)
		{
			return;
		}
		NetManager netManager = Singleton<NetManager>.instance;
		if (data.m_lanes == 0)
		{
			uint firstLane;
			if (!netManager.CreateLanes(out firstLane, ref Singleton<SimulationManager>.instance.m_randomizer, segmentID, m_info.m_lanes.Length))
			{
				return;
			}
			data.m_lanes = firstLane;
		}
		Vector3 startPos = netManager.m_nodes.m_buffer[data.m_startNode].m_position;
		Vector3 endPos = netManager.m_nodes.m_buffer[data.m_endNode].m_position;
		Vector3 middle1;
		Vector3 middle2;
		NetSegment.CalculateMiddlePoints(startPos, data.m_startDirection, endPos, data.m_endDirection, true, true, out middle1, out middle2);
		bool invert = (data.m_flags & NetSegment.Flags.Invert) != NetSegment.Flags.None;
		Vector3 startSide = new Vector3(data.m_startDirection.z, 0f, -data.m_startDirection.x).normalized;
		Vector3 endSide = new Vector3(-data.m_endDirection.z, 0f, data.m_endDirection.x).normalized;
		uint lane = data.m_lanes;
		for (int i = 0; i < m_info.m_lanes.Length && lane != 0; i++)
		{
			NetInfo.Lane laneInfo = m_info.m_lanes[i];
			float offset = invert ? -laneInfo.m_position : laneInfo.m_position;
			Bezier3 bezier = default(Bezier3);
			bezier.a = startPos + startSide * offset;
			bezier.b = middle1 + startSide * offset;
			bezier.c = middle2 + endSide * offset;
			bezier.d = endPos + endSide * offset;
			bezier.a.y += laneInfo.m_verticalOffset;
			bezier.b.y += laneInfo.m_verticalOffset;
			bezier.c.y += laneInfo.m_verticalOffset;
			bezier.d.y += laneInfo.m_verticalOffset;
			netManager.m_lanes.m_buffer[lane].m_bezier = bezier;
			netManager.m_lanes.m_buffer[lane].m_length = bezier.Length(1f, 8);
			lane = netManager.m_lanes.m_buffer[lane].m_nextLane;
		}
	}

	public virtual void UpdateLaneConnection(ushort nodeID, ref NetNode data)
	{
	}

	// Lanes of a nearby net changed; only nets whose nodes attach to other nets' lanes care.
	public virtual void NearbyLanesUpdated(ushort nodeID, ref NetNode data)
	{
	}

	public virtual bool CollapseSegment(ushort segmentID, ref NetSegment data, InstanceManager.Group group, bool demolish)
	{
		if (!demolish)
		{
			return false;
		}
		Singleton<NetManager>.instance.ReleaseSegment(segmentID, false);
		return true;
	}

	// The building the segment belongs to fell: the base has nothing to add to that.
	public virtual void ParentCollapsed(ushort segmentID, ref NetSegment data, InstanceManager.Group group)
	{
	}

	public virtual int GetConstructionCost()
	{
		return 0;
	}

	public virtual int GetConstructionCost(Vector3 startPos, Vector3 endPos, float startHeight, float endHeight)
	{
		return 0;
	}

	public virtual int GetMaintenanceCost()
	{
		return 0;
	}

	public virtual int GetMaintenanceCost(Vector3 startPos, Vector3 endPos)
	{
		return 0;
	}

	public virtual ItemClass.CollisionType GetCollisionType()
	{
		return ItemClass.CollisionType.Terrain;
	}

	public virtual float GetCollisionHalfWidth()
	{
		return m_info.m_halfWidth;
	}

	// Radius of the round end cap at a dead end.
	public virtual float GetEndRadius()
	{
		return m_info.m_halfWidth;
	}

	// How far to each side the terrain is levelled under the net.
	public virtual void GetTerrainModifyRange(out float start, out float end)
	{
		start = 0f;
		end = 1f;
	}

	public virtual void GetElevationLimits(out int min, out int max)
	{
		min = 0;
		max = 0;
	}

	public virtual void GetRayCastHeights(ushort segmentID, ref NetSegment data, out float leftMin, out float rightMin, out float max)
	{
		leftMin = m_info.m_minHeight;
		rightMin = m_info.m_minHeight;
		max = m_info.m_maxHeight;
	}

	public virtual float GetNodeInfoPriority(ushort segmentID, ref NetSegment data)
	{
		return m_info.m_halfWidth;
	}

	// The building (pillar, pole, pylon) standing on the node, and how far it is raised.
	public virtual void GetNodeBuilding(ushort nodeID, ref NetNode data, out BuildingInfo building, out float heightOffset)
	{
		building = null;
		heightOffset = 0f;
	}

	public virtual NetInfo GetInfo(float minElevation, float maxElevation, float length, bool incoming, bool outgoing, bool curved, bool enableDouble, ref ToolBase.ToolErrors errors)
	{
		return m_info;
	}

	public virtual bool IsUnderground()
	{
		return false;
	}

	public virtual bool SupportUnderground()
	{
		return false;
	}

	public virtual bool IgnoreWater()
	{
		return false;
	}

	public virtual bool BuildOnWater()
	{
		return false;
	}

	public virtual bool UseMinHeight()
	{
		return false;
	}

	public virtual bool LinearMiddleHeight()
	{
		return false;
	}

	public virtual bool ShowTerrainTopography()
	{
		return false;
	}

	public virtual bool RequireDoubleSegments()
	{
		return false;
	}

	public virtual bool DisplayTempSegment()
	{
		return true;
	}

	// Whether a node of this net may join a net of the other kind.
	public virtual bool CanConnect(NetInfo other)
	{
		return true;
	}

	// Whether the two nets may cross without a junction.
	public virtual bool CanIntersect(NetInfo with)
	{
		return false;
	}

	// Whether the two nets share one class and can replace each other.
	public virtual bool IsCombatible(NetInfo with)
	{
		return (object)with != null && with.m_class.m_service == m_info.m_class.m_service && with.m_class.m_subService == m_info.m_class.m_subService && with.m_class.m_layer == m_info.m_class.m_layer;
	}

	public virtual bool CanUpgradeTo(NetInfo info)
	{
		return (object)info != null && info != m_info && IsCombatible(info);
	}

	// Build check of the net tool for one piece from start over middle to end: inside the owned
	// area and, when tested, clear of buildings (those owning its end nodes aside).
	public virtual ToolBase.ToolErrors CheckBuildPosition(bool test, bool visualize, bool overlay, bool autofix, ref NetTool.ControlPoint startPoint, ref NetTool.ControlPoint middlePoint, ref NetTool.ControlPoint endPoint, out BuildingInfo ownerBuilding, out Vector3 ownerPosition, out Vector3 ownerDirection, out int productionRate)
	{
		ownerBuilding = null;
		ownerPosition = Vector3.zero;
		ownerDirection = Vector3.forward;
		productionRate = 0;
		ToolBase.ToolErrors errors = ToolBase.ToolErrors.None;
		GameAreaManager areaManager = Singleton<GameAreaManager>.instance;
		if (areaManager.PointOutOfArea(startPoint.m_position) || areaManager.PointOutOfArea(endPoint.m_position))
		{
			errors |= ToolBase.ToolErrors.OutOfArea;
		}
		if (test)
		{
			Bezier3 bezier = default(Bezier3);
			bezier.a = startPoint.m_position;
			bezier.d = endPoint.m_position;
			NetSegment.CalculateMiddlePoints(bezier.a, middlePoint.m_direction, bezier.d, -endPoint.m_direction, true, true, out bezier.b, out bezier.c);
			float halfWidth = GetCollisionHalfWidth();
			Vector3 previous = bezier.a;
			for (int i = 1; i <= 8; i++)
			{
				Vector3 next = bezier.Position(i / 8f);
				Vector3 side = new Vector3(next.z - previous.z, 0f, previous.x - next.x).normalized * halfWidth;
				if (Singleton<BuildingManager>.instance.OverlapQuad(Quad2.XZ(previous - side, previous + side, next + side, next - side), Mathf.Min(previous.y, next.y) + m_info.m_minHeight, Mathf.Max(previous.y, next.y) + m_info.m_maxHeight, GetCollisionType(), m_info.m_class.m_layer, 0, startPoint.m_node, endPoint.m_node))
				{
					errors |= ToolBase.ToolErrors.ObjectCollision;
				}
				previous = next;
			}
		}
		return errors;
	}
}
