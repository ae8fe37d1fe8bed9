/*
 * Moves a building prefab's decorations (paths, props, trees) between its BuildingInfo arrays and
 * live net, prop and tree objects in the game managers, and draws the prefab together with a
 * chosen set of sub-meshes. LoadDecorations and SaveDecorations place the building at a fixed spot
 * (0, 60, 0) with angle 0 and building ID 0, so saved positions are stored relative to that spot
 * and loaded positions are rebuilt from it. SavePaths and SaveProps read whole manager buffers and
 * replace info.m_paths and info.m_props outright. ClearDecorations releases every live segment,
 * node, prop and tree. A shared static set of sub-mesh prefabs decides which sub-meshes
 * RenderBuildingMesh draws; ResetSubMeshPreviews fills it from the prefab being edited, and
 * IsMainMeshRendered reads it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;

public static class BuildingDecoration
{
	/// <summary>
	/// Adds the sub-mesh to the rendered set if it is absent, or removes it if present, so two
	/// calls in a row leave the set as it was. A null argument is ignored.
	/// </summary>
	public static void ToggleSubMeshRendering(PrefabInfo subMesh)
	{
		if (subMesh != null)
		{
			if (m_RenderedSubMeshes.Contains(subMesh))
			{
				m_RenderedSubMeshes.Remove(subMesh);
			}
			else
			{
				m_RenderedSubMeshes.Add(subMesh);
			}
		}
	}

	/// <summary>
	/// A null sub-mesh counts as rendered, so callers that test a sub-mesh entry with no sub-info
	/// still get true.
	/// </summary>
	public static bool IsSubMeshRendered(PrefabInfo subMesh)
	{
		if (subMesh != null)
		{
			return m_RenderedSubMeshes.Contains(subMesh);
		}
		return true;
	}

	public static void DontRenderSubMesh(PrefabInfo subMesh)
	{
		if (subMesh != null)
		{
			m_RenderedSubMeshes.Remove(subMesh);
		}
	}

	public static void DoRenderSubMesh(PrefabInfo subMesh)
	{
		if (subMesh != null)
		{
			m_RenderedSubMeshes.Add(subMesh);
		}
	}

	public static void ResetSubMeshPreviews()
	{
		m_RenderedSubMeshes.Clear();
		// Reads the prefab currently being edited from the tool properties; if it is neither a
		// BuildingInfo nor a VehicleInfo, the set is only cleared.
		PrefabInfo editPrefabInfo = Singleton<ToolManager>.instance.m_properties.m_editPrefabInfo;
		if (editPrefabInfo is BuildingInfo)
		{
			BuildingInfo buildingInfo = editPrefabInfo as BuildingInfo;
			// For a building, every sub-mesh entry is added; DoRenderSubMesh skips null sub-infos,
			// so entries without one add nothing.
			int num = 0;
			while (true)
			{
				if (num < buildingInfo.m_subMeshes.Length)
				{
					BuildingInfo.MeshInfo meshInfo = buildingInfo.m_subMeshes[num];
					DoRenderSubMesh(meshInfo.m_subInfo);
					num++;
					continue;
				}
				return;
			}
		}
		if (!(editPrefabInfo is VehicleInfo))
		{
			return;
		}
		VehicleInfo vehicleInfo = editPrefabInfo as VehicleInfo;
		// First pass: OR together the forbidden flags of every vehicle sub-mesh entry that has no
		// sub-info. The result decides which sub-meshes are shown by default.
		Vehicle.Flags flags = 0;
		int num2 = 0;
		while (true)
		{
			if (num2 < vehicleInfo.m_subMeshes.Length)
			{
				VehicleInfo.MeshInfo meshInfo2 = vehicleInfo.m_subMeshes[num2];
				if (meshInfo2.m_subInfo == null)
				{
					flags |= meshInfo2.m_vehicleFlagsForbidden;
				}
				num2++;
				continue;
			}
			int num3 = 0;
			while (true)
			{
				if (num3 < vehicleInfo.m_subMeshes.Length)
				{
					VehicleInfo.MeshInfo meshInfo3 = vehicleInfo.m_subMeshes[num3];
					// A sub-mesh is shown unless the collected flags are nonzero and its required
					// flags contain all of them. Example: collected A|B; an entry requiring A|B|C
					// gives (A|B|C & A|B) == A|B and stays hidden, while one requiring only A
					// gives A != A|B and is shown.
					if (flags == 0 || (meshInfo3.m_vehicleFlagsRequired & flags) != flags)
					{
						DoRenderSubMesh(meshInfo3.m_subInfo);
					}
					num3++;
					continue;
				}
				return;
			}
		}
	}

	/// <summary>
	/// Returns false only for a vehicle prefab where at least one rendered sub-mesh requires all
	/// the flags collected from the entries without sub-info; buildings and other prefabs always
	/// report true.
	/// </summary>
	public static bool IsMainMeshRendered()
	{
		PrefabInfo editPrefabInfo = Singleton<ToolManager>.instance.m_properties.m_editPrefabInfo;
		if (editPrefabInfo is VehicleInfo)
		{
			VehicleInfo vehicleInfo = editPrefabInfo as VehicleInfo;
			Vehicle.Flags flags = 0;
			int num = 0;
			int num2;
			while (true)
			{
				if (num < vehicleInfo.m_subMeshes.Length)
				{
					VehicleInfo.MeshInfo meshInfo = vehicleInfo.m_subMeshes[num];
					if (meshInfo.m_subInfo == null)
					{
						flags |= meshInfo.m_vehicleFlagsForbidden;
					}
					num++;
					continue;
				}
				// With no collected flags no sub-mesh can meet the test below, so the main mesh is
				// reported as rendered straight away.
				if (flags == 0)
				{
					return true;
				}
				num2 = 0;
				break;
			}
			while (num2 < vehicleInfo.m_subMeshes.Length)
			{
				VehicleInfo.MeshInfo meshInfo2 = vehicleInfo.m_subMeshes[num2];
				if (meshInfo2.m_subInfo != null)
				{
					if ((meshInfo2.m_vehicleFlagsRequired & flags) == flags && m_RenderedSubMeshes.Contains(meshInfo2.m_subInfo))
					{
						return false;
					}
				}
				num2++;
			}
		}
		return true;
	}

	public static void LoadDecorations(BuildingInfo source)
	{
		// A default Building placed at (0, 60, 0) with angle 0 and the prefab's cell size acts as
		// the frame that stored local positions are converted from; SaveDecorations uses the same
		// frame so a save followed by a load puts objects back where they were.
		Building data = default(Building);
		data.m_position = new Vector3(0f, 60f, 0f);
		data.Width = source.m_cellWidth;
		data.Length = source.m_cellLength;
		// Building ID 0 means LoadPaths neither marks the new nodes and segments untouchable nor
		// links them into the building's node list, so they stay editable.
		LoadPaths(source, 0, ref data, 0f);
		LoadProps(source, 0, ref data);
	}

	public static void SaveDecorations(BuildingInfo target)
	{
		Building data = default(Building);
		data.m_position = new Vector3(0f, 60f, 0f);
		data.Width = target.m_cellWidth;
		data.Length = target.m_cellLength;
		SavePaths(target, 0, ref data);
		SaveProps(target, 0, ref data);
	}

	public static void ClearDecorations()
	{
		NetManager instance = Singleton<NetManager>.instance;
		// Index 0 is skipped here and in the loops below; each slot with any flag set is released.
		// Segments go first with keepNodes true, and their nodes are released by the node loop
		// that follows.
		for (int i = 1; i < 36864; i++)
		{
			if (instance.m_segments.m_buffer[i].m_flags != NetSegment.Flags.None)
			{
				instance.ReleaseSegment((ushort)i, keepNodes: true);
			}
		}
		for (int j = 1; j < 32768; j++)
		{
			if (instance.m_nodes.m_buffer[j].m_flags != NetNode.Flags.None)
			{
				instance.ReleaseNode((ushort)j);
			}
		}
		PropManager instance2 = Singleton<PropManager>.instance;
		for (int k = 1; k < 65536; k++)
		{
			if (instance2.m_props.m_buffer[k].m_flags != 0)
			{
				instance2.ReleaseProp((ushort)k);
			}
		}
		TreeManager instance3 = Singleton<TreeManager>.instance;
		for (int l = 1; l < 262144; l++)
		{
			if (instance3.m_trees.m_buffer[l].m_flags != 0)
			{
				instance3.ReleaseTree((uint)l);
			}
		}
	}

	/// <summary>
	/// Creates a live prop or tree for each entry in info.m_props, transforming its local position
	/// by the building's position and angle. buildingID is not read.
	/// </summary>
	public static void LoadProps(BuildingInfo info, ushort buildingID, ref Building data)
	{
		Vector3 position = data.m_position;
		// The building angle is in radians; 57.29578 converts it to degrees for AngleAxis.
		// Rotating about Vector3.down keeps the sign convention that SaveProps undoes with the
		// inverse matrix.
		Quaternion rotation = Quaternion.AngleAxis(data.m_angle * 57.29578f, Vector3.down);
		Matrix4x4 matrix4x = default(Matrix4x4);
		matrix4x.SetTRS(position, rotation, Vector3.one);
		PropManager instance = Singleton<PropManager>.instance;
		TreeManager instance2 = Singleton<TreeManager>.instance;
		while (true)
		{
			if (info.m_props != null)
			{
				for (int i = 0; i < info.m_props.Length; i++)
				{
					// Entries are resolved through their final prop or tree; an entry with a final
					// prop never falls through to the tree branch, and entries whose prefab has no
					// data index (-1) are skipped.
					PropInfo finalProp = info.m_props[i].m_finalProp;
					TreeInfo finalTree = info.m_props[i].m_finalTree;
					if ((object)finalProp != null)
					{
						if (finalProp.m_prefabDataIndex != -1)
						{
							Vector3 vector = matrix4x.MultiplyPoint(info.m_props[i].m_position);
							// Stored prop angles are in degrees and are converted to radians
							// before being added to the building angle. Example: building angle 0
							// and prop angle 90 give about 1.5708.
							float angle = data.m_angle + (float)Math.PI / 180f * info.m_props[i].m_angle;
							// Props that are not fixed-height are not placed where the terrain
							// reports water at their XZ position; fixed-height ones are placed
							// regardless.
							if (!info.m_props[i].m_fixedHeight && Singleton<TerrainManager>.instance.HasWater(VectorUtils.XZ(vector)))
							{
								continue;
							}
							ushort prop;
							if (instance.CreateProp(out prop, ref Singleton<SimulationManager>.instance.m_randomizer, finalProp, vector, angle, single: true))
							{
								// The fixed-height setting is copied only when creation succeeds;
								// a failed CreateProp silently drops that entry.
								instance.m_props.m_buffer[prop].FixedHeight = info.m_props[i].m_fixedHeight;
							}
						}
					}
					else if ((object)finalTree != null && finalTree.m_prefabDataIndex != -1)
					{
						Vector3 vector2 = matrix4x.MultiplyPoint(info.m_props[i].m_position);
						if (!info.m_props[i].m_fixedHeight && Singleton<TerrainManager>.instance.HasWater(VectorUtils.XZ(vector2)))
						{
							continue;
						}
						uint tree;
						if (instance2.CreateTree(out tree, ref Singleton<SimulationManager>.instance.m_randomizer, finalTree, vector2, single: true))
						{
							instance2.m_trees.m_buffer[tree].FixedHeight = info.m_props[i].m_fixedHeight;
						}
					}
				}
				return;
			}
			return;
		}
	}

	/// <summary>
	/// Rebuilds info.m_props from every qualifying live prop and tree in the managers, storing
	/// positions and angles relative to the building frame. Everything previously in info.m_props
	/// is replaced.
	/// </summary>
	public static void SaveProps(BuildingInfo info, ushort buildingID, ref Building data)
	{
		FastList<BuildingInfo.Prop> props = new FastList<BuildingInfo.Prop>();
		Vector3 position = data.m_position;
		Quaternion rotation = Quaternion.AngleAxis(data.m_angle * 57.29578f, Vector3.down);
		Matrix4x4 matrix4x = default(Matrix4x4);
		matrix4x.SetTRS(position, rotation, Vector3.one);
		// Inverting the same position-and-rotation matrix that LoadProps uses turns world
		// positions back into building-local ones. Example: frame at (0, 60, 0) with angle 0 maps
		// a prop at (10, 60, -5) to (10, 0, -5).
		matrix4x = matrix4x.inverse;
		PropManager instance = Singleton<PropManager>.instance;
		int num = 0;
		while (num < 65536)
		{
			// Only props whose flags, masked with 67, equal exactly 1 are saved.
			if ((instance.m_props.m_buffer[num].m_flags & 67) == 1)
			{
				BuildingInfo.Prop prop = new BuildingInfo.Prop();
				prop.m_prop = instance.m_props.m_buffer[num].Info;
				prop.m_finalProp = prop.m_prop;
				prop.m_position = matrix4x.MultiplyPoint(instance.m_props.m_buffer[num].Position);
				// The angle is stored relative to the building, first in radians and then in
				// degrees, matching the degree conversion LoadProps applies.
				prop.m_radAngle = instance.m_props.m_buffer[num].Angle - data.m_angle;
				prop.m_angle = 57.29578f * prop.m_radAngle;
				prop.m_fixedHeight = instance.m_props.m_buffer[num].FixedHeight;
				// Saved entries always get probability 100, whatever value the entry had before.
				prop.m_probability = 100;
				props.Add(prop);
			}
			num++;
		}
		TreeManager instance2 = Singleton<TreeManager>.instance;
		int num2 = 0;
		while (num2 < 262144)
		{
			// Trees are saved only when their flags masked with 3 equal 1 and their grow state is
			// nonzero; trees carry no angle.
			if ((instance2.m_trees.m_buffer[num2].m_flags & 3) == 1 && instance2.m_trees.m_buffer[num2].GrowState != 0)
			{
				BuildingInfo.Prop tree = new BuildingInfo.Prop();
				tree.m_tree = instance2.m_trees.m_buffer[num2].Info;
				tree.m_finalTree = tree.m_tree;
				tree.m_position = matrix4x.MultiplyPoint(instance2.m_trees.m_buffer[num2].Position);
				tree.m_fixedHeight = instance2.m_trees.m_buffer[num2].FixedHeight;
				tree.m_probability = 100;
				props.Add(tree);
			}
			num2++;
		}
		info.m_props = props.ToArray();
	}

	/// <summary>
	/// Looks through the nodes already placed in this load for one that lies at pos (squared
	/// distance under 0.001, about 0.03 units) and whose net class can connect to info2. On a match
	/// it fills point with that node's position and elevation, a zero direction and segment 0, and
	/// returns true.
	/// </summary>
	private static bool FindConnectNode(FastList<ushort> buffer, Vector3 pos, NetInfo info2, out NetTool.ControlPoint point)
	{
		point = default(NetTool.ControlPoint);
		NetManager instance = Singleton<NetManager>.instance;
		ItemClass.Service service = info2.m_class.m_service;
		ItemClass.SubService subService = info2.m_class.m_subService;
		ItemClass.Layer layer = info2.m_class.m_layer;
		ItemClass.Service service2 = ItemClass.Service.None;
		ItemClass.SubService subService2 = ItemClass.SubService.None;
		ItemClass.Layer layer2 = ItemClass.Layer.Default;
		// A net with no intersect class keeps service None, sub-service None and layer Default as
		// its second class, used by the third test below.
		if ((object)info2.m_intersectClass != null)
		{
			service2 = info2.m_intersectClass.m_service;
			subService2 = info2.m_intersectClass.m_subService;
			layer2 = info2.m_intersectClass.m_layer;
		}
		// Nets that can go underground also match nodes on the metro tunnel layer.
		if (info2.m_netAI.SupportUnderground() || info2.m_netAI.IsUnderground())
		{
			layer |= (ItemClass.Layer.Default | ItemClass.Layer.MetroTunnels);
			layer2 |= (ItemClass.Layer.Default | ItemClass.Layer.MetroTunnels);
		}
		for (int i = 0; i < buffer.m_size; i++)
		{
			ushort num = buffer.m_buffer[i];
			if (!(Vector3.SqrMagnitude(pos - instance.m_nodes.m_buffer[num].m_position) < 0.001f))
			{
				continue;
			}
			NetInfo info3 = instance.m_nodes.m_buffer[num].Info;
			ItemClass connectionClass = info3.GetConnectionClass();
			// A node matches if its connection class fits info2's class, or its own intersect
			// class fits info2's class, or its connection class fits info2's intersect class. A
			// None service or sub-service and a zero layer act as wildcards in the first two
			// tests; the third test needs an exact service match.
			if (((service == ItemClass.Service.None || connectionClass.m_service == service) && (subService == ItemClass.SubService.None || connectionClass.m_subService == subService) && (layer == 0 || (connectionClass.m_layer & layer) != 0))
				|| ((object)info3.m_intersectClass != null && (service == ItemClass.Service.None || info3.m_intersectClass.m_service == service) && (subService == ItemClass.SubService.None || info3.m_intersectClass.m_subService == subService) && (layer == 0 || (info3.m_intersectClass.m_layer & layer) != 0))
				|| (connectionClass.m_service == service2 && (subService2 == ItemClass.SubService.None || connectionClass.m_subService == subService2) && (layer2 == 0 || (connectionClass.m_layer & layer2) != 0)))
			{
				point.m_position = instance.m_nodes.m_buffer[num].m_position;
				point.m_direction = Vector3.zero;
				point.m_node = num;
				point.m_segment = 0;
				if (info3.m_netAI.IsUnderground())
				{
					// Underground nodes store elevation as a positive value, so it is negated to
					// give the control point a depth below ground.
					point.m_elevation = -instance.m_nodes.m_buffer[num].m_elevation;
				}
				else
				{
					point.m_elevation = instance.m_nodes.m_buffer[num].m_elevation;
				}
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Decides whether a path node at local position pos must keep its stored height instead of
	/// following the terrain. It is true when info2 itself uses fixed height, or when another path
	/// of the same building with a fixed-height net has a node at the same local position and a
	/// class that can connect to info2.
	/// </summary>
	private static bool RequireFixedHeight(BuildingInfo buildingInfo, NetInfo info2, Vector3 pos)
	{
		if (info2.m_useFixedHeight)
		{
			return true;
		}
		ItemClass.Service service = info2.m_class.m_service;
		ItemClass.SubService subService = info2.m_class.m_subService;
		ItemClass.Layer layer = info2.m_class.m_layer;
		ItemClass.Service service2 = ItemClass.Service.None;
		ItemClass.SubService subService2 = ItemClass.SubService.None;
		ItemClass.Layer layer2 = ItemClass.Layer.Default;
		if ((object)info2.m_intersectClass != null)
		{
			service2 = info2.m_intersectClass.m_service;
			subService2 = info2.m_intersectClass.m_subService;
			layer2 = info2.m_intersectClass.m_layer;
		}
		if (info2.m_netAI.SupportUnderground() || info2.m_netAI.IsUnderground())
		{
			layer |= (ItemClass.Layer.Default | ItemClass.Layer.MetroTunnels);
			layer2 |= (ItemClass.Layer.Default | ItemClass.Layer.MetroTunnels);
		}
		// Both pos and pathInfo.m_nodes are in building-local space, so nodes are matched before
		// any world transform.
		for (int i = 0; i < buildingInfo.m_paths.Length; i++)
		{
			BuildingInfo.PathInfo pathInfo = buildingInfo.m_paths[i];
			if ((object)pathInfo.m_finalNetInfo == null || !pathInfo.m_finalNetInfo.m_useFixedHeight || pathInfo.m_nodes == null || pathInfo.m_nodes.Length == 0)
			{
				continue;
			}
			for (int num = 0; num < pathInfo.m_nodes.Length; num++)
			{
				if (!(Vector3.SqrMagnitude(pos - pathInfo.m_nodes[num]) < 0.001f))
				{
					continue;
				}
				NetInfo finalNetInfo = pathInfo.m_finalNetInfo;
				ItemClass connectionClass = finalNetInfo.GetConnectionClass();
				// Same three class tests as FindConnectNode, except that the third one also needs
				// the stored net's AI to allow intersecting info2.
				if (((service == ItemClass.Service.None || connectionClass.m_service == service) && (subService == ItemClass.SubService.None || connectionClass.m_subService == subService) && (layer == 0 || (connectionClass.m_layer & layer) != 0))
					|| ((object)finalNetInfo.m_intersectClass != null && (service == ItemClass.Service.None || finalNetInfo.m_intersectClass.m_service == service) && (subService == ItemClass.SubService.None || finalNetInfo.m_intersectClass.m_subService == subService) && (layer == 0 || (finalNetInfo.m_intersectClass.m_layer & layer) != 0))
					|| (finalNetInfo.m_netAI.CanIntersect(info2) && connectionClass.m_service == service2 && (subService2 == ItemClass.SubService.None || connectionClass.m_subService == subService2) && (layer2 == 0 || (connectionClass.m_layer & layer2) != 0)))
				{
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Builds live nodes and segments for each stored path, chaining consecutive nodes into
	/// segments and reusing nodes already created by earlier paths. With a nonzero buildingID the
	/// result is locked and linked to the building; with 0 it stays editable.
	/// </summary>
	public static void LoadPaths(BuildingInfo info, ushort buildingID, ref Building data, float elevation)
	{
		if (info.m_paths != null)
		{
			NetManager instance = Singleton<NetManager>.instance;
			// The temp buffers belong to NetManager and are shared; clearing them here and again
			// at the end means FindConnectNode only sees nodes created during this call.
			instance.m_tempNodeBuffer.Clear();
			instance.m_tempSegmentBuffer.Clear();
			for (int i = 0; i < info.m_paths.Length; i++)
			{
				BuildingInfo.PathInfo pathInfo = info.m_paths[i];
				// Paths without a final net or without nodes are skipped entirely.
				if ((object)pathInfo.m_finalNetInfo == null || pathInfo.m_nodes == null || pathInfo.m_nodes.Length == 0)
				{
					continue;
				}
				NetTool.ControlPoint forced = default(NetTool.ControlPoint);
				Vector3 position = data.CalculatePosition(pathInfo.m_nodes[0]);
				bool flag = RequireFixedHeight(info, pathInfo.m_finalNetInfo, pathInfo.m_nodes[0]);
				// Unless the node must keep a fixed height, its y is replaced by the terrain
				// height that SampleTerrainHeight gives for the stored height plus elevation.
				if (!flag)
				{
					position.y = NetSegment.SampleTerrainHeight(pathInfo.m_finalNetInfo, position, false, pathInfo.m_nodes[0].y + elevation);
				}
				// The ray starts 8 units above the node and points down, and MakeControlPoint
				// below may snap within 16 units to existing untouchable-free geometry.
				Ray ray = new Ray(position + new Vector3(0f, 8f, 0f), Vector3.down);
				if (!FindConnectNode(instance.m_tempNodeBuffer, position, pathInfo.m_finalNetInfo, out forced))
				{
					// If no earlier node of this load matches, try to snap onto existing geometry,
					// passing the stored height plus elevation minus the net's build height.
					if (NetTool.MakeControlPoint(ray, 16f, pathInfo.m_finalNetInfo, true, NetNode.Flags.Untouchable, NetSegment.Flags.Untouchable, Building.Flags.All, pathInfo.m_nodes[0].y + elevation - pathInfo.m_finalNetInfo.m_buildHeight, true, out forced))
					{
						Vector3 vector = forced.m_position - position;
						if (!flag)
						{
							vector.y = 0f;
						}
						float sqrMagnitude = vector.sqrMagnitude;
						// A snap is kept only within m_maxSnapDistance, compared in squares and
						// ignoring height when the node is not fixed-height. Example: maxSnap 0.1
						// gives a limit of 0.01; a snap 0.2 away gives 0.04 and is thrown out,
						// returning to the computed position with no node or segment.
						if (sqrMagnitude > pathInfo.m_maxSnapDistance * pathInfo.m_maxSnapDistance)
						{
							forced.m_position = position;
							forced.m_elevation = 0f;
							forced.m_node = 0;
							forced.m_segment = 0;
						}
						else
						{
							// An accepted snap keeps its XZ and node or segment but takes the
							// computed height.
							forced.m_position.y = position.y;
						}
					}
					else
					{
						forced.m_position = position;
					}
				}
				// A nonzero node means an existing node is reused; it is still added to the temp
				// buffer so later steps treat it like a new one.
				if (forced.m_node != 0)
				{
					instance.m_tempNodeBuffer.Add(forced.m_node);
				}
				else
				{
					ushort node;
					ushort segment;
					int cost;
					int productionRate;
					// Passing the same control point as start, middle and end creates a single
					// unconnected node for the first point of the path.
					if (NetTool.CreateNode(pathInfo.m_finalNetInfo, forced, forced, forced, NetTool.m_nodePositionsSimulation, 0, false, false, false, false, pathInfo.m_invertSegments, false, 0, out node, out segment, out cost, out productionRate) == ToolBase.ToolErrors.None)
					{
						instance.m_tempNodeBuffer.Add(node);
						forced.m_node = node;
						// Per-node flags are read by node index: entry 0 of the lane and
						// traffic-light arrays belongs to the first node, entry j to node j.
						if (pathInfo.m_forbidLaneConnection != null && pathInfo.m_forbidLaneConnection.Length > 0 && pathInfo.m_forbidLaneConnection[0])
						{
							instance.m_nodes.m_buffer[node].m_flags |= NetNode.Flags.ForbidLaneConnection;
						}
						if (pathInfo.m_trafficLights != null && pathInfo.m_trafficLights.Length > 0)
						{
							TrafficLightsToFlags(pathInfo.m_trafficLights[0], ref instance.m_nodes.m_buffer[node].m_flags);
						}
					}
				}
				// Each further node forms a segment from the previous point (forced) to this one
				// (forced2), found with the same snap-and-reuse steps as the first node.
				for (int j = 1; j < pathInfo.m_nodes.Length; j++)
				{
					position = data.CalculatePosition(pathInfo.m_nodes[j]);
					bool flag2 = RequireFixedHeight(info, pathInfo.m_finalNetInfo, pathInfo.m_nodes[j]);
					if (!flag2)
					{
						position.y = NetSegment.SampleTerrainHeight(pathInfo.m_finalNetInfo, position, false, pathInfo.m_nodes[j].y + elevation);
					}
					ray = new Ray(position + new Vector3(0f, 8f, 0f), Vector3.down);
					NetTool.ControlPoint forced2;
					if (!FindConnectNode(instance.m_tempNodeBuffer, position, pathInfo.m_finalNetInfo, out forced2))
					{
						if (NetTool.MakeControlPoint(ray, 16f, pathInfo.m_finalNetInfo, true, NetNode.Flags.Untouchable, NetSegment.Flags.Untouchable, Building.Flags.All, pathInfo.m_nodes[j].y + elevation - pathInfo.m_finalNetInfo.m_buildHeight, true, out forced2))
						{
							Vector3 vector2 = forced2.m_position - position;
							if (!flag2)
							{
								vector2.y = 0f;
							}
							float sqrMagnitude2 = vector2.sqrMagnitude;
							if (sqrMagnitude2 > pathInfo.m_maxSnapDistance * pathInfo.m_maxSnapDistance)
							{
								forced2.m_position = position;
								forced2.m_elevation = 0f;
								forced2.m_node = 0;
								forced2.m_segment = 0;
							}
							else
							{
								forced2.m_position.y = position.y;
							}
						}
						else
						{
							forced2.m_position = position;
						}
					}
					NetTool.ControlPoint controlPoint = forced2;
					// Curve target j-1 shapes the segment ending at node j. Example: j = 1 needs
					// at least one curve target; with fewer, the control point is the midpoint of
					// the two ends.
					if (pathInfo.m_curveTargets != null && pathInfo.m_curveTargets.Length >= j)
					{
						controlPoint.m_position = data.CalculatePosition(pathInfo.m_curveTargets[j - 1]);
						// The curve point follows the terrain unless both ends are fixed-height.
						if (!flag || !flag2)
						{
							controlPoint.m_position.y = NetSegment.SampleTerrainHeight(pathInfo.m_finalNetInfo, controlPoint.m_position, false, pathInfo.m_curveTargets[j - 1].y + elevation);
						}
					}
					else
					{
						controlPoint.m_position = (forced.m_position + forced2.m_position) * 0.5f;
					}
					// Directions are flattened to XZ and normalized: the start points toward the
					// curve point and the end continues from it, which defines the segment's bend.
					controlPoint.m_direction = VectorUtils.NormalizeXZ(controlPoint.m_position - forced.m_position);
					forced2.m_direction = VectorUtils.NormalizeXZ(forced2.m_position - controlPoint.m_position);
					ushort node2;
					ushort node3;
					ushort segment3;
					int cost3;
					int productionRate2;
					if (NetTool.CreateNode(pathInfo.m_finalNetInfo, forced, controlPoint, forced2, NetTool.m_nodePositionsSimulation, 1, false, false, false, false, false, pathInfo.m_invertSegments, false, 0, out node2, out node3, out segment3, out cost3, out productionRate2) == ToolBase.ToolErrors.None)
					{
						// The new end node and the new segment are recorded so the passes below
						// can update and lock them.
						instance.m_tempNodeBuffer.Add(node3);
						instance.m_tempSegmentBuffer.Add(segment3);
						forced2.m_node = node3;
						if (pathInfo.m_forbidLaneConnection != null && pathInfo.m_forbidLaneConnection.Length > j && pathInfo.m_forbidLaneConnection[j])
						{
							instance.m_nodes.m_buffer[node3].m_flags |= NetNode.Flags.ForbidLaneConnection;
						}
						if (pathInfo.m_trafficLights != null && pathInfo.m_trafficLights.Length > j)
						{
							TrafficLightsToFlags(pathInfo.m_trafficLights[j], ref instance.m_nodes.m_buffer[node3].m_flags);
						}
						// Yield signs are stored two per segment: index 2j-2 for the start and
						// 2j-1 for the end. Example: j = 1 reads indices 0 and 1 and needs an
						// array length of at least 2.
						if (pathInfo.m_yieldSigns != null && pathInfo.m_yieldSigns.Length >= j * 2)
						{
							if (pathInfo.m_yieldSigns[j * 2 - 2])
							{
								instance.m_segments.m_buffer[segment3].m_flags |= NetSegment.Flags.YieldStart;
							}
							if (pathInfo.m_yieldSigns[j * 2 - 1])
							{
								instance.m_segments.m_buffer[segment3].m_flags |= NetSegment.Flags.YieldEnd;
							}
						}
					}
					// The end of this segment becomes the start of the next, along with its
					// fixed-height state.
					forced = forced2;
					flag = flag2;
				}
			}
			for (int k = 0; k < instance.m_tempNodeBuffer.m_size; k++)
			{
				ushort num = instance.m_tempNodeBuffer.m_buffer[k];
				// Nodes already untouchable are skipped, so a reused node listed twice is locked
				// and linked only once when buildingID is nonzero.
				if ((instance.m_nodes.m_buffer[num].m_flags & NetNode.Flags.Untouchable) != 0)
				{
					continue;
				}
				if (buildingID != 0)
				{
					// Nodes of an inactive building are disabled when their net allows it.
					if ((data.m_flags & Building.Flags.Active) == 0 && instance.m_nodes.m_buffer[num].Info.m_canDisable)
					{
						instance.m_nodes.m_buffer[num].m_flags |= NetNode.Flags.Disabled;
					}
					instance.m_nodes.m_buffer[num].m_flags |= NetNode.Flags.Untouchable;
					instance.UpdateNode(num);
					// Prepends the node to the building's singly linked node list, which
					// GetBuildingSegments later walks through m_nextBuildingNode.
					instance.m_nodes.m_buffer[num].m_nextBuildingNode = data.m_netNode;
					data.m_netNode = num;
				}
				else
				{
					instance.UpdateNode(num);
				}
			}
			for (int l = 0; l < instance.m_tempSegmentBuffer.m_size; l++)
			{
				ushort num2 = instance.m_tempSegmentBuffer.m_buffer[l];
				if ((instance.m_segments.m_buffer[num2].m_flags & NetSegment.Flags.Untouchable) != 0)
				{
					continue;
				}
				if (buildingID != 0)
				{
					instance.m_segments.m_buffer[num2].m_flags |= NetSegment.Flags.Untouchable;
					instance.UpdateSegment(num2);
					continue;
				}
				// Without a building, segments are still locked in asset-editor mode when their
				// net is not available in the asset editor.
				if ((Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != 0)
				{
					NetInfo info2 = instance.m_segments.m_buffer[num2].Info;
					if ((info2.m_availableIn & ItemClass.Availability.AssetEditor) == 0)
					{
						instance.m_segments.m_buffer[num2].m_flags |= NetSegment.Flags.Untouchable;
					}
				}
				instance.UpdateSegment(num2);
			}
			instance.m_tempNodeBuffer.Clear();
			instance.m_tempSegmentBuffer.Clear();
		}
	}

	/// <summary>
	/// Rebuilds info.m_paths from every live segment not owned by a building and every lone node
	/// not contained by a building. Positions are stored relative to data.m_position with z
	/// negated; LoadPaths turns them back through data.CalculatePosition.
	/// </summary>
	public static void SavePaths(BuildingInfo info, ushort buildingID, ref Building data)
	{
		FastList<BuildingInfo.PathInfo> paths = new FastList<BuildingInfo.PathInfo>();
		System.Collections.Generic.List<ushort> list = new System.Collections.Generic.List<ushort>();
		System.Collections.Generic.List<ushort> list2 = new System.Collections.Generic.List<ushort>();
		// Gathers the segments that belong to placed buildings and the IDs of those buildings, so
		// their own networks are left out of the saved paths.
		for (ushort num = 1; num < 49152; num = (ushort)(num + 1))
		{
			if (Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)num].m_flags != 0)
			{
				list.AddRange((System.Collections.Generic.IEnumerable<ushort>)GetBuildingSegments(ref Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)num]));
				list2.Add(num);
			}
		}
		NetManager instance = Singleton<NetManager>.instance;
		for (int i = 0; i < 36864; i++)
		{
			// Only segments that are created and not deleted are saved; the Contains lookup drops
			// building-owned ones.
			if ((instance.m_segments.m_buffer[i].m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted)) != NetSegment.Flags.Created || list.Contains((ushort)i))
			{
				continue;
			}
			NetInfo info2 = instance.m_segments.m_buffer[i].Info;
			ushort startNode = instance.m_segments.m_buffer[i].m_startNode;
			ushort endNode = instance.m_segments.m_buffer[i].m_endNode;
			Vector3 position = instance.m_nodes.m_buffer[startNode].m_position;
			Vector3 position2 = instance.m_nodes.m_buffer[endNode].m_position;
			Vector3 startDirection = instance.m_segments.m_buffer[i].m_startDirection;
			Vector3 endDirection = instance.m_segments.m_buffer[i].m_endDirection;
			Vector3 vector;
			// For a straight segment the curve target is the midpoint. Otherwise the start and end
			// tangent lines are intersected in XZ and each end is moved along its direction by the
			// returned amount, raised to at least the net's minimum node distance; the two points
			// are averaged.
			if (NetSegment.IsStraight(position, startDirection, position2, endDirection))
			{
				vector = (position + position2) * 0.5f;
			}
			else
			{
				float num2;
				float num3;
				if (Line2.Intersect(VectorUtils.XZ(position), VectorUtils.XZ(position + startDirection), VectorUtils.XZ(position2), VectorUtils.XZ(position2 + endDirection), out num2, out num3))
				{
					float minNodeDistance = info2.GetMinNodeDistance();
					num2 = Mathf.Max(minNodeDistance, num2);
					num3 = Mathf.Max(minNodeDistance, num3);
					vector = (position + startDirection * num2 + position2 + endDirection * num3) * 0.5f;
				}
				else
				{
					// If the tangent lines do not intersect, the midpoint is used as well.
					vector = (position + position2) * 0.5f;
				}
			}
			BuildingInfo.PathInfo path = new BuildingInfo.PathInfo();
			path.m_netInfo = info2;
			path.m_finalNetInfo = info2;
			path.m_nodes = new Vector3[2]
			{
				position - data.m_position,
				position2 - data.m_position
			};
			// z is negated on every stored position, nodes and curve target alike, so all share
			// the same local convention.
			path.m_nodes[0].z = 0f - path.m_nodes[0].z;
			path.m_nodes[1].z = 0f - path.m_nodes[1].z;
			path.m_curveTargets = new Vector3[1]
			{
				vector - data.m_position
			};
			path.m_curveTargets[0].z = 0f - path.m_curveTargets[0].z;
			path.m_forbidLaneConnection = new bool[2]
			{
				(instance.m_nodes.m_buffer[startNode].m_flags & NetNode.Flags.ForbidLaneConnection) != NetNode.Flags.None,
				(instance.m_nodes.m_buffer[endNode].m_flags & NetNode.Flags.ForbidLaneConnection) != NetNode.Flags.None
			};
			path.m_trafficLights = new BuildingInfo.TrafficLights[2]
			{
				FlagsToTrafficLights(instance.m_nodes.m_buffer[startNode].m_flags),
				FlagsToTrafficLights(instance.m_nodes.m_buffer[endNode].m_flags)
			};
			path.m_yieldSigns = new bool[2]
			{
				(instance.m_segments.m_buffer[i].m_flags & NetSegment.Flags.YieldStart) != NetSegment.Flags.None,
				(instance.m_segments.m_buffer[i].m_flags & NetSegment.Flags.YieldEnd) != NetSegment.Flags.None
			};
			// Roadside buildings get a wide snap distance of 7.5 when either end lies beyond
			// cellLength * 4 + 8 in world z, otherwise 0.1. Example: cellLength 4 gives a limit of
			// 24, so a node at z = 30 enables the wider snap.
			if (info.m_placementMode == BuildingInfo.PlacementMode.Roadside && (position.z > (float)info.m_cellLength * 4f + 8f || position2.z > (float)info.m_cellLength * 4f + 8f))
			{
				path.m_maxSnapDistance = 7.5f;
			}
			else
			{
				path.m_maxSnapDistance = 0.1f;
			}
			path.m_invertSegments = ((instance.m_segments.m_buffer[i].m_flags & NetSegment.Flags.Invert) != NetSegment.Flags.None);
			paths.Add(path);
		}
		for (int j = 0; j < 32768; j++)
		{
			// Second pass: nodes that are created, not deleted and have no segments become
			// single-node paths, unless some placed building contains them.
			if ((instance.m_nodes.m_buffer[j].m_flags & (NetNode.Flags.Created | NetNode.Flags.Deleted)) != NetNode.Flags.Created || instance.m_nodes.m_buffer[j].CountSegments() != 0)
			{
				continue;
			}
			bool flag = false;
			foreach (ushort item in list2)
			{
				if (Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)item].ContainsNode((ushort)j))
				{
					flag = true;
					break;
				}
			}
			if (!flag)
			{
				NetInfo info3 = instance.m_nodes.m_buffer[j].Info;
				Vector3 position3 = instance.m_nodes.m_buffer[j].m_position;
				BuildingInfo.PathInfo nodePath = new BuildingInfo.PathInfo();
				nodePath.m_netInfo = info3;
				nodePath.m_finalNetInfo = info3;
				nodePath.m_nodes = new Vector3[1]
				{
					position3 - data.m_position
				};
				nodePath.m_nodes[0].z = 0f - nodePath.m_nodes[0].z;
				// Single-node paths carry empty curve-target and yield-sign arrays, which
				// LoadPaths tolerates because its segment loop never runs for them.
				nodePath.m_curveTargets = new Vector3[0];
				nodePath.m_forbidLaneConnection = new bool[1]
				{
					(instance.m_nodes.m_buffer[j].m_flags & NetNode.Flags.ForbidLaneConnection) != NetNode.Flags.None
				};
				nodePath.m_trafficLights = new BuildingInfo.TrafficLights[1]
				{
					FlagsToTrafficLights(instance.m_nodes.m_buffer[j].m_flags)
				};
				nodePath.m_yieldSigns = new bool[0];
				nodePath.m_maxSnapDistance = 0.1f;
				nodePath.m_invertSegments = false;
				paths.Add(nodePath);
			}
		}
		info.m_paths = paths.ToArray();
	}

	/// <summary>
	/// Custom traffic lights off means Default; custom on decides between ForceOn and ForceOff by
	/// the TrafficLights flag. TrafficLightsToFlags performs the reverse mapping.
	/// </summary>
	private static BuildingInfo.TrafficLights FlagsToTrafficLights(NetNode.Flags flags)
	{
		if ((flags & NetNode.Flags.CustomTrafficLights) == 0)
		{
			return BuildingInfo.TrafficLights.Default;
		}
		if ((flags & NetNode.Flags.TrafficLights) == 0)
		{
			return BuildingInfo.TrafficLights.ForceOff;
		}
		return BuildingInfo.TrafficLights.ForceOn;
	}

	private static void TrafficLightsToFlags(BuildingInfo.TrafficLights trafficLights, ref NetNode.Flags flags)
	{
		switch (trafficLights)
		{
		case BuildingInfo.TrafficLights.Default:
			// Keeps only the listed flags, a list that omits CustomTrafficLights, so the node
			// falls back to automatic lights while TrafficLights itself stays as it was.
			flags &= (NetNode.Flags.Created | NetNode.Flags.Deleted | NetNode.Flags.Original | NetNode.Flags.Disabled | NetNode.Flags.End | NetNode.Flags.Middle | NetNode.Flags.Bend | NetNode.Flags.Junction | NetNode.Flags.Moveable | NetNode.Flags.Untouchable | NetNode.Flags.Outside | NetNode.Flags.Temporary | NetNode.Flags.Double | NetNode.Flags.Fixed | NetNode.Flags.OnGround | NetNode.Flags.Ambiguous | NetNode.Flags.Water | NetNode.Flags.Sewage | NetNode.Flags.ForbidLaneConnection | NetNode.Flags.Underground | NetNode.Flags.Transition | NetNode.Flags.LevelCrossing | NetNode.Flags.OneWayOut | NetNode.Flags.TrafficLights | NetNode.Flags.OneWayIn | NetNode.Flags.Heating | NetNode.Flags.Electricity | NetNode.Flags.Collapsed | NetNode.Flags.DisableOnlyMiddle | NetNode.Flags.AsymForward | NetNode.Flags.AsymBackward);
			break;
		case BuildingInfo.TrafficLights.ForceOn:
			flags |= (NetNode.Flags.TrafficLights | NetNode.Flags.CustomTrafficLights);
			break;
		case BuildingInfo.TrafficLights.ForceOff:
			// The kept list omits TrafficLights but includes CustomTrafficLights, and the custom
			// flag is then set, so the node reads back as ForceOff.
			flags = ((flags & (NetNode.Flags.Created | NetNode.Flags.Deleted | NetNode.Flags.Original | NetNode.Flags.Disabled | NetNode.Flags.End | NetNode.Flags.Middle | NetNode.Flags.Bend | NetNode.Flags.Junction | NetNode.Flags.Moveable | NetNode.Flags.Untouchable | NetNode.Flags.Outside | NetNode.Flags.Temporary | NetNode.Flags.Double | NetNode.Flags.Fixed | NetNode.Flags.OnGround | NetNode.Flags.Ambiguous | NetNode.Flags.Water | NetNode.Flags.Sewage | NetNode.Flags.ForbidLaneConnection | NetNode.Flags.Underground | NetNode.Flags.Transition | NetNode.Flags.LevelCrossing | NetNode.Flags.OneWayOut | NetNode.Flags.OneWayIn | NetNode.Flags.Heating | NetNode.Flags.Electricity | NetNode.Flags.Collapsed | NetNode.Flags.DisableOnlyMiddle | NetNode.Flags.AsymForward | NetNode.Flags.AsymBackward | NetNode.Flags.CustomTrafficLights)) | NetNode.Flags.CustomTrafficLights);
			break;
		}
	}

	/// <summary>
	/// Walks the building's node list from m_netNode through m_nextBuildingNode and collects, from
	/// the eight segment slots of each node, those segments marked untouchable. A segment joining
	/// two of the building's nodes appears twice.
	/// </summary>
	public static ushort[] GetBuildingSegments(ref Building data)
	{
		System.Collections.Generic.List<ushort> list = new System.Collections.Generic.List<ushort>();
		if (data.m_netNode != 0)
		{
			NetManager instance = Singleton<NetManager>.instance;
			ushort num = data.m_netNode;
			int num2 = 0;
			while (num != 0)
			{
				for (int i = 0; i < 8; i++)
				{
					ushort segment = instance.m_nodes.m_buffer[num].GetSegment(i);
					if (segment != 0 && (instance.m_segments.m_buffer[segment].m_flags & NetSegment.Flags.Untouchable) != 0)
					{
						list.Add(segment);
					}
				}
				num = instance.m_nodes.m_buffer[num].m_nextBuildingNode;
				// Guards against a looped list: after more than 32768 nodes it logs an error with
				// the stack trace and returns what it has.
				if (++num2 > 32768)
				{
					CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
					break;
				}
			}
		}
		return list.ToArray();
	}

	public static void RenderBuildingMesh(RenderManager.CameraInfo cameraInfo, BuildingInfo info)
	{
		BuildingManager instance = Singleton<BuildingManager>.instance;
		// Draws the prefab at the same fixed spot as the decoration frame, with no rotation and
		// unit scale.
		Vector3 position = new Vector3(0f, 60f, 0f);
		Vector3 position2 = position;
		Quaternion rotation = Quaternion.identity;
		Matrix4x4 matrix = default(Matrix4x4);
		matrix.SetTRS(position2, rotation, Vector3.one);
		// A single material property block carries building state, object colour index 0, and the
		// height and water maps when the prefab needs them; the same block is used for the main
		// mesh and every sub-mesh.
		Vector4 plot = new Vector4(0f, 1000f, 0f, 0f);
		Vector4 colorLocation = RenderManager.GetColorLocation(0u);
		instance.m_materialBlock.Clear();
		instance.m_materialBlock.SetVector(instance.ID_BuildingState, plot);
		instance.m_materialBlock.SetVector(instance.ID_ObjectIndex, colorLocation);
		if (info.m_requireHeightMap)
		{
			Texture heightMap;
			Vector4 heightMapping;
			Vector4 surfaceMapping;
			Singleton<TerrainManager>.instance.GetHeightMapping(position, out heightMap, out heightMapping, out surfaceMapping);
			instance.m_materialBlock.SetTexture(instance.ID_HeightMap, heightMap);
			instance.m_materialBlock.SetVector(instance.ID_HeightMapping, heightMapping);
			instance.m_materialBlock.SetVector(instance.ID_SurfaceMapping, surfaceMapping);
		}
		if (info.m_requireWaterMap)
		{
			Texture waterHeightMap;
			Vector4 waterHeightMapping;
			Vector4 waterSurfaceMapping;
			Singleton<TerrainManager>.instance.GetWaterMapping(position, out waterHeightMap, out waterHeightMapping, out waterSurfaceMapping);
			instance.m_materialBlock.SetTexture(instance.ID_WaterHeightMap, waterHeightMap);
			instance.m_materialBlock.SetVector(instance.ID_WaterHeightMapping, waterHeightMapping);
			instance.m_materialBlock.SetVector(instance.ID_WaterSurfaceMapping, waterSurfaceMapping);
		}
		float minLodDistance = info.m_minLodDistance;
		// Within the prefab's LOD distance the full mesh is drawn, otherwise the LOD mesh; each
		// draw adds one to the default draw-call counter.
		if (cameraInfo.CheckRenderDistance(position2, minLodDistance))
		{
			if (info.m_mesh != null)
			{
				instance.m_drawCallData.m_defaultCalls++;
				Graphics.DrawMesh(info.m_mesh, matrix, info.m_material, info.m_prefabDataLayer, null, 0, instance.m_materialBlock);
			}
		}
		else if (info.m_lodMesh != null)
		{
			instance.m_drawCallData.m_defaultCalls++;
			Graphics.DrawMesh(info.m_lodMesh, matrix, info.m_lodMaterial, info.m_prefabDataLayer, null, 0, instance.m_materialBlock);
		}
		if (info.m_subMeshes == null)
		{
			return;
		}
		for (int i = 0; i < info.m_subMeshes.Length; i++)
		{
			BuildingInfo.MeshInfo meshInfo = info.m_subMeshes[i];
			// Only sub-meshes found in the rendered set are drawn, so ResetSubMeshPreviews or the
			// toggle calls decide what appears.
			if (IsSubMeshRendered(meshInfo.m_subInfo))
			{
				BuildingInfoBase subInfo = meshInfo.m_subInfo;
				minLodDistance = subInfo.m_minLodDistance;
				// Each sub-mesh's own matrix is applied after the building matrix, but the LOD
				// check still uses the building position with the sub-mesh's LOD distance.
				Matrix4x4 matrix2 = matrix * meshInfo.m_matrix;
				if (cameraInfo.CheckRenderDistance(position2, minLodDistance))
				{
					if (subInfo.m_mesh != null)
					{
						instance.m_drawCallData.m_defaultCalls++;
						Graphics.DrawMesh(subInfo.m_mesh, matrix2, subInfo.m_material, info.m_prefabDataLayer, null, 0, instance.m_materialBlock);
					}
				}
				else if (subInfo.m_lodMesh != null)
				{
					instance.m_drawCallData.m_defaultCalls++;
					Graphics.DrawMesh(subInfo.m_lodMesh, matrix2, subInfo.m_lodMaterial, info.m_prefabDataLayer, null, 0, instance.m_materialBlock);
				}
			}
		}
	}

	/// <summary>
	/// Sizes info.m_cellSurfaces to the decoration area reported by the building AI. The array is
	/// reallocated only when its length differs, so existing surface data survives when the area is
	/// unchanged. Example: a 4 by 3 area needs 12 entries.
	/// </summary>
	public static void EnsureCellSurface(BuildingInfo info)
	{
		int cellWidth;
		int cellLength;
		float cellLodDistance;
		info.m_buildingAI.GetDecorationArea(out cellWidth, out cellLength, out cellLodDistance);
		int num = cellWidth * cellLength;
		int num2;
		if (info.m_cellSurfaces != null)
		{
			num2 = info.m_cellSurfaces.Length;
		}
		else
		{
			num2 = 0;
		}
		if (num2 != num)
		{
			info.m_cellSurfaces = new TerrainModify.Surface[num];
		}
		// A nonzero area turns off full pavement, full gravel and terrain clipping.
		if (num != 0)
		{
			info.m_fullPavement = false;
			info.m_fullGravel = false;
			info.m_clipTerrain = false;
		}
	}

	/// <summary>
	/// Shared by every method here: the sub-mesh prefabs that RenderBuildingMesh draws. HashSet
	/// makes adding a present item and removing an absent one no-ops.
	/// </summary>
	private static HashSet<PrefabInfo> m_RenderedSubMeshes = new HashSet<PrefabInfo>();
}
