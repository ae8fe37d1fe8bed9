/*
 * Holds the state of one building slot and the math that turns its lot, angle and centre into
 * world positions, meshes, terrain work and ray hits. Most methods first check that the slot is
 * Created and not Deleted (and often not Hidden), so a freed or hidden slot does nothing. The
 * building's nodes, its parent chain and its citizen instances are singly linked lists whose heads
 * live here. Each walk of them stops after a fixed count and logs an error, so a looped list
 * cannot hang the game. SetFrameData and GetLastFrameData share m_lastFrame to pick one of four
 * frame slots.
 */
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// One building slot of BuildingManager.m_buildings. The lot is m_width x m_length cells of 8 m
// around m_position, turned by m_angle (radians, clockwise seen from above); its front (the road
// side) is at local z = +length * 4.
public struct Building
{
	/// <summary>
	/// Bits combine freely. The test (m_flags &amp; (Created | Deleted)) != Created, used
	/// throughout, is true for a slot that is unused or being deleted. Bit 31 is taken, so the enum
	/// needs uint.
	/// </summary>
	[Flags]
	public enum Flags : uint
	{
		None = 0u,
		Created = 1u << 0,
		Deleted = 1u << 1,
		Original = 1u << 2,
		CustomName = 1u << 3,
		Untouchable = 1u << 4,
		FixedHeight = 1u << 5,
		Incoming = 1u << 6,
		Outgoing = 1u << 7,
		CapacityStep1 = 1u << 8,
		CapacityStep2 = 1u << 9,
		RateReduced = 1u << 10,
		HighDensity = 1u << 11,
		LevelUpEducation = 1u << 12,
		LevelUpLandValue = 1u << 13,
		RoadAccessFailed = 1u << 14,
		Evacuating = 1u << 15,
		Completed = 1u << 16,
		Active = 1u << 17,
		Abandoned = 1u << 18,
		Demolishing = 1u << 19,
		ZonesUpdated = 1u << 20,
		Downgrading = 1u << 21,
		Collapsed = 1u << 22,
		Upgrading = 1u << 23,
		Loading1 = 1u << 24,
		Loading2 = 1u << 25,
		SecondaryLoading = 1u << 26,
		Hidden = 1u << 27,
		EventActive = 1u << 28,
		Flooded = 1u << 29,
		Filling = 1u << 30,
		Historical = 1u << 31,
		/// <summary>
		/// Both directions together, for code that tests either one.
		/// </summary>
		IncomingOutgoing = Incoming | Outgoing,
		All = uint.MaxValue
	}

	// The state of a building at one of the last four simulation steps, for smooth rendering.
	public struct Frame
	{
		public byte m_constructState;

		public byte m_fireDamage;

		public byte m_productionState;
	}

	/// <summary>
	/// Ring slots written by SetFrameData: each slot covers 256 simulation frames, and the ring
	/// repeats every 1024.
	/// </summary>
	public Frame m_frame0;
	public Frame m_frame1;
	public Frame m_frame2;
	public Frame m_frame3;

	/// <summary>
	/// The lot centre in world space. TerrainUpdated resets y to the ground height unless
	/// FixedHeight is set.
	/// </summary>
	public Vector3 m_position;
	public float m_angle;
	public Flags m_flags;
	public Notification.Problem m_problems;
	public uint m_buildIndex;
	public uint m_citizenUnits;

	/// <summary>
	/// Index into PrefabCollection&lt;BuildingInfo&gt;, read and written through Info.
	/// </summary>
	public ushort m_infoIndex;
	public ushort m_nextGridBuilding;
	public ushort m_nextGridBuilding2;
	/// <summary>
	/// 0 when the building has no parent; FindParentBuilding follows this field upward.
	/// </summary>
	public ushort m_parentBuilding;
	public ushort m_subBuilding;
	/// <summary>
	/// Head of the building's node list, walked by ContainsNode and FindSegment.
	/// </summary>
	public ushort m_netNode;
	public ushort m_waterSource;
	public ushort m_eventIndex;
	public ushort m_ownVehicles;
	public ushort m_guestVehicles;
	/// <summary>
	/// Heads of the citizen instance lists kept by the Add and Remove methods below; 0 means empty.
	/// </summary>
	public ushort m_sourceCitizens;
	public ushort m_targetCitizens;
	public ushort m_electricityBuffer;
	public ushort m_waterBuffer;
	public ushort m_sewageBuffer;
	public ushort m_heatingBuffer;
	public ushort m_garbageBuffer;
	public ushort m_crimeBuffer;
	public ushort m_mailBuffer;
	public ushort m_customBuffer1;
	public ushort m_customBuffer2;
	public ushort m_buildWaterHeight;

	/// <summary>
	/// Slot number 0 to 3 of the frame SetFrameData wrote last.
	/// </summary>
	public byte m_lastFrame;
	/// <summary>
	/// Lot size in 8 m cells. The Width and Length setters cast to byte, so only the low eight bits
	/// are kept.
	/// </summary>
	public byte m_width;
	public byte m_length;
	/// <summary>
	/// Written by CalculateBuilding: the terrain height spread under the lot corners, rounded up
	/// and clamped to 0-255.
	/// </summary>
	public byte m_baseHeight;
	public byte m_level;
	public byte m_productionRate;
	public byte m_waterPollution;
	public byte m_fireIntensity;
	public byte m_fireHazard;
	public byte m_health;
	public byte m_happiness;
	public byte m_citizenCount;
	public byte m_levelUpProgress;
	public byte m_education1;
	public byte m_education2;
	public byte m_education3;
	public byte m_teens;
	public byte m_youngs;
	public byte m_adults;
	public byte m_seniors;
	public byte m_tempImport;
	public byte m_tempExport;
	public byte m_finalImport;
	public byte m_finalExport;
	public byte m_electricityProblemTimer;
	public byte m_heatingProblemTimer;
	public byte m_waterProblemTimer;
	public byte m_workerProblemTimer;
	public byte m_incomingProblemTimer;
	public byte m_outgoingProblemTimer;
	public byte m_healthProblemTimer;
	public byte m_deathProblemTimer;
	public byte m_serviceProblemTimer;
	public byte m_taxProblemTimer;
	public byte m_majorProblemTimer;

	public BuildingInfo Info
	{
		get
		{
			return PrefabCollection<BuildingInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			// The clamp makes the prefab index fit the ushort, so a negative index is stored as 0.
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	public int Width
	{
		get
		{
			return m_width;
		}
		set
		{
			m_width = (byte)value;
		}
	}

	public int Length
	{
		get
		{
			return m_length;
		}
		set
		{
			m_length = (byte)value;
		}
	}

	public void GetInfoWidthLength(out BuildingInfo info, out int width, out int length)
	{
		info = Info;
		width = m_width;
		length = m_length;
	}

	// The four frames form a ring: the frame of a simulation step is chosen by bits 8-9 of its
	// frame index, and m_lastFrame remembers the one written last.
	public Frame GetLastFrameData()
	{
		return GetFrame(m_lastFrame);
	}

	public void SetFrameData(uint frameIndex, Frame data)
	{
		// Example: frame index 4660 (0x1234) >> 8 is 18, and 18 & 3 is 2, so m_frame2 is written.
		int index = (int)((frameIndex >> 8) & 3u);
		switch (index)
		{
		case 0:
			m_frame0 = data;
			break;
		case 1:
			m_frame1 = data;
			break;
		case 2:
			m_frame2 = data;
			break;
		default:
			m_frame3 = data;
			break;
		}
		// Recorded so GetLastFrameData reads back this same slot.
		m_lastFrame = (byte)index;
	}

	private Frame GetFrame(int index)
	{
		// Masking keeps any stored index inside the four slots.
		switch (index & 3)
		{
		case 0:
			return m_frame0;
		case 1:
			return m_frame1;
		case 2:
			return m_frame2;
		default:
			return m_frame3;
		}
	}

	private Quaternion Rotation
	{
		get
		{
			// 57.29578 is degrees per radian, since AngleAxis takes degrees.
			return Quaternion.AngleAxis(m_angle * 57.29578f, Vector3.down);
		}
	}

	// A point given in the building's local space (metres from its centre) in world space.
	public Vector3 CalculatePosition(Vector3 offset)
	{
		return m_position + Rotation * offset;
	}

	// A point on the sidewalk in front of the lot: x along the front, z metres out from it.
	public Vector3 CalculateSidewalkPosition(float x, float z)
	{
		// length * 4 is half the lot length in metres, so z = 0 is the lot's front edge. A lot 4
		// cells long has its front 16 m from the centre.
		return CalculatePosition(new Vector3(x, 0f, (float)m_length * 4f + z));
	}

	public static Vector3 CalculateSidewalkPosition(Vector3 position, float angle, int length, float x, float z)
	{
		return position + Quaternion.AngleAxis(angle * 57.29578f, Vector3.down) * new Vector3(x, 0f, (float)length * 4f + z);
	}

	// How far along z the model sits from the lot centre: a model shorter than its lot stands at
	// the front, or at the back when it expands its front yard.
	public static float CalculateLocalMeshOffset(BuildingInfo info, int length)
	{
		// Example: a lot 4 cells long holding a model 2 cells long gives (4 - 2) * 4 = 8 m toward
		// the front. With m_expandFrontYard it is -8 m, toward the back.
		float offset = (float)(length - info.m_cellLength) * 4f;
		return info.m_expandFrontYard ? -offset : offset;
	}

	public void CalculateMeshPosition(out Vector3 meshPosition, out Quaternion meshRotation)
	{
		BuildingInfo info = Info;
		meshRotation = Rotation;
		// Without a prefab the mesh sits at the lot centre.
		float offset = (info != null) ? CalculateLocalMeshOffset(info, m_length) : 0f;
		meshPosition = m_position + meshRotation * new Vector3(0f, 0f, offset);
	}

	// The top building of a chain of sub-buildings, or 0 when the building has no parent.
	public static ushort FindParentBuilding(ushort buildingID)
	{
		Building[] buffer = Singleton<BuildingManager>.instance.m_buildings.m_buffer;
		ushort parent = buffer[buildingID].m_parentBuilding;
		int count = 0;
		// The loop stops at a building whose own parent is 0, which is the top of the chain. A
		// direct child returns its parent without looping.
		while (parent != 0 && buffer[parent].m_parentBuilding != 0)
		{
			parent = buffer[parent].m_parentBuilding;
			// Guard against a looped chain: after 49152 steps it logs and returns the building it
			// has reached.
			if (++count > 49152)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		return parent;
	}

	// Walks the building's own nodes, linked through NetNode.m_nextBuildingNode.
	public bool ContainsNode(ushort nodeID)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		ushort node = m_netNode;
		int count = 0;
		while (node != 0)
		{
			if (node == nodeID)
			{
				return true;
			}
			node = netManager.m_nodes.m_buffer[node].m_nextBuildingNode;
			if (++count > 32768)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		return false;
	}

	// The first segment at one of the building's own nodes whose net has the service, sub-service
	// (None matches any) and one of the layers; 0 when there is none.
	public ushort FindSegment(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Layer layers)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		ushort node = m_netNode;
		int count = 0;
		while (node != 0)
		{
			// Each node has eight segment slots; an empty slot reads 0.
			for (int i = 0; i < 8; i++)
			{
				ushort segment = netManager.m_nodes.m_buffer[node].GetSegment(i);
				if (segment == 0)
				{
					continue;
				}
				NetInfo info = netManager.m_segments.m_buffer[segment].Info;
				// The layer test needs only one shared bit between the net's layer and the asked
				// layers.
				if ((object)info != null && info.m_class.m_service == service && (subService == ItemClass.SubService.None || info.m_class.m_subService == subService) && (info.m_class.m_layer & layers) != ItemClass.Layer.None)
				{
					return segment;
				}
			}
			node = netManager.m_nodes.m_buffer[node].m_nextBuildingNode;
			if (++count > 32768)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		return 0;
	}

	// Intersects the ray with the model's box (clamped to the lot); t is the hit's fraction along
	// the ray.
	public bool RayCast(ushort buildingID, Segment3 ray, out float t)
	{
		// A t outside 0-1 marks a miss for callers that read t without checking the result.
		t = 2f;
		BuildingInfo info = Info;
		if ((object)info == null || (m_flags & (Flags.Created | Flags.Deleted | Flags.Hidden)) != Flags.Created)
		{
			return false;
		}
		Vector3 meshPosition;
		Quaternion meshRotation;
		CalculateMeshPosition(out meshPosition, out meshRotation);
		// The box in the mesh's local space: the lot's half width and half length on x and z, and
		// ground to model height (at least 1) on y.
		Vector3 min = new Vector3((float)m_width * -4f, 0f, (float)m_length * -4f);
		Vector3 max = new Vector3((float)m_width * 4f, Mathf.Max(info.m_size.y, 1f), (float)m_length * 4f);
		if (info.m_generatedInfo != null)
		{
			// The generated model bounds can only shrink the box on x and z, never grow it past
			// the lot.
			min = Vector3.Max(min, new Vector3(info.m_generatedInfo.m_min.x, min.y, info.m_generatedInfo.m_min.z));
			max = Vector3.Min(max, new Vector3(info.m_generatedInfo.m_max.x, max.y, info.m_generatedInfo.m_max.z));
		}
		// Turning the ray into local space makes the box axis aligned, so each axis is tested as a
		// slab.
		Quaternion inverse = Quaternion.Inverse(meshRotation);
		Vector3 a = inverse * (ray.a - meshPosition);
		Vector3 b = inverse * (ray.b - meshPosition);
		Vector3 delta = b - a;
		float enter = 0f;
		float exit = 1f;
		for (int axis = 0; axis < 3; axis++)
		{
			// A ray nearly parallel to this axis cannot enter or leave its slab. It misses unless
			// its start lies between the faces.
			if (Mathf.Abs(delta[axis]) < 0.0001f)
			{
				if (a[axis] < min[axis] || a[axis] > max[axis])
				{
					return false;
				}
				continue;
			}
			float t1 = (min[axis] - a[axis]) / delta[axis];
			float t2 = (max[axis] - a[axis]) / delta[axis];
			// enter and exit start at 0 and 1, so only hits on the segment itself count. Example:
			// slab entries 0.3 and 0.5 with exits 0.9 and 0.7 give enter 0.5 and exit 0.7, a hit
			// at t = 0.5.
			enter = Mathf.Max(enter, Mathf.Min(t1, t2));
			exit = Mathf.Min(exit, Mathf.Max(t1, t2));
			if (enter > exit)
			{
				return false;
			}
		}
		// A ray that starts inside the box reports t = 0.
		t = enter;
		return true;
	}

	// Lifts the building onto the terrain unless it keeps its own height, and keeps the base
	// height (the drop from the highest to the lowest lot corner) for its foundation.
	public void TerrainUpdated(ushort buildingID, float minX, float minZ, float maxX, float maxZ)
	{
		if ((m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created)
		{
			return;
		}
		if ((m_flags & Flags.FixedHeight) == Flags.None)
		{
			m_position.y = Singleton<TerrainManager>.instance.SampleDetailHeight(m_position);
		}
		// Called after y may have moved, so the base height reflects the new ground.
		CalculateBuilding(buildingID);
	}

	public void AfterTerrainUpdated(ushort buildingID, float minX, float minZ, float maxX, float maxZ)
	{
		if ((m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created)
		{
			return;
		}
		Singleton<BuildingManager>.instance.UpdateBuildingRenderer(buildingID, true);
	}

	public void CalculateBuilding(ushort buildingID)
	{
		if ((m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created)
		{
			return;
		}
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		float halfWidth = (float)m_width * 4f;
		float halfLength = (float)m_length * 4f;
		float low = float.MaxValue;
		float high = float.MinValue;
		for (int i = 0; i < 4; i++)
		{
			// Bit 0 of i picks the x side and bit 1 the z side, so i = 0..3 visits all four
			// corners. For example, i = 3 is (+halfWidth, +halfLength).
			Vector3 corner = CalculatePosition(new Vector3(((i & 1) == 0) ? -halfWidth : halfWidth, 0f, ((i & 2) == 0) ? -halfLength : halfLength));
			float height = terrain.SampleDetailHeight(corner);
			low = Mathf.Min(low, height);
			high = Mathf.Max(high, height);
		}
		// Example: corner heights 10.2 and 13.5 differ by 3.3, which rounds up to 4.
		m_baseHeight = (byte)Mathf.Clamp(Mathf.CeilToInt(high - low), 0, 255);
	}

	// Rebuilds the terrain (and its surfaces and zones) under the lot after the building changed.
	public void UpdateBuilding(ushort buildingID)
	{
		BuildingInfo info = Info;
		if ((object)info == null || (m_flags & (Flags.Created | Flags.Deleted)) != Flags.Created)
		{
			return;
		}
		bool updateHeights = info.m_generatedInfo != null && info.m_generatedInfo.m_heights != null && info.m_generatedInfo.m_heights.Length != 0;
		UpdateTerrain(updateHeights, info.m_clipTerrain);
	}

	// Rebuilds the terrain under the lot, and has the zone blocks there count again the cells that
	// buildings take.
	public void UpdateTerrain(bool updateHeights, bool clipTerrain)
	{
		// Half the lot diagonal, so the square covers the lot at any angle. A 3 x 4 lot gives
		// sqrt(25) * 4 = 20 m.
		float radius = Mathf.Sqrt((float)(m_width * m_width + m_length * m_length)) * 4f;
		TerrainModify.UpdateArea(m_position.x - radius, m_position.z - radius, m_position.x + radius, m_position.z + radius, updateHeights, true, clipTerrain);
		float halfWidth = (float)m_width * 4f;
		float halfLength = (float)m_length * 4f;
		// The corners run a, b, c, d around the lot, so the quad is not self-crossing.
		Quad2 lot = default(Quad2);
		lot.a = VectorUtils.XZ(CalculatePosition(new Vector3(-halfWidth, 0f, -halfLength)));
		lot.b = VectorUtils.XZ(CalculatePosition(new Vector3(halfWidth, 0f, -halfLength)));
		lot.c = VectorUtils.XZ(CalculatePosition(new Vector3(halfWidth, 0f, halfLength)));
		lot.d = VectorUtils.XZ(CalculatePosition(new Vector3(-halfWidth, 0f, halfLength)));
		Singleton<ZoneManager>.instance.UpdateBlocks(lot);
	}

	public void RenderInstance(RenderManager.CameraInfo cameraInfo, ushort buildingID, int layerMask)
	{
		if ((m_flags & (Flags.Created | Flags.Deleted | Flags.Hidden)) != Flags.Created)
		{
			return;
		}
		BuildingInfo info = Info;
		// Draws only when the layer mask has the bit of the prefab's layer.
		if ((object)info == null || (layerMask & (1 << info.m_prefabDataLayer)) == 0)
		{
			return;
		}
		Vector3 meshPosition;
		Quaternion meshRotation;
		CalculateMeshPosition(out meshPosition, out meshRotation);
		// Culling radius: the full lot extent (cells times 8) or the model height, whichever is
		// larger.
		float radius = Mathf.Max(Mathf.Max(m_width, m_length) * 8f, info.m_size.y);
		if (!cameraInfo.Intersect(meshPosition, radius))
		{
			return;
		}
		RenderManager renderManager = Singleton<RenderManager>.instance;
		uint instanceIndex;
		// Meshes and props are drawn only when the render manager grants this building an instance
		// slot.
		if (renderManager.RequireInstance(buildingID, 1u, out instanceIndex))
		{
			renderManager.m_instances[instanceIndex].m_position = meshPosition;
			renderManager.m_instances[instanceIndex].m_rotation = meshRotation;
			info.m_buildingAI.RenderMeshes(cameraInfo, buildingID, ref this, layerMask, ref renderManager.m_instances[instanceIndex]);
			info.m_buildingAI.RenderProps(cameraInfo, buildingID, ref this, layerMask, ref renderManager.m_instances[instanceIndex], true, true);
		}
	}

	// Draws the far instances of a prefab collected during the frame in one call, then empties
	// the collection.
	public static void RenderLod(RenderManager.CameraInfo cameraInfo, BuildingInfoBase info)
	{
		if (info.m_lodCount == 0)
		{
			return;
		}
		BuildingManager instance = Singleton<BuildingManager>.instance;
		Mesh mesh = (info.m_lodCount <= 1) ? info.m_lodMeshCombined1 : ((info.m_lodCount <= 4) ? info.m_lodMeshCombined4 : info.m_lodMeshCombined8);
		if (mesh != null && info.m_lodMaterialCombined != null)
		{
			instance.m_materialBlock.Clear();
			instance.m_materialBlock.SetMatrixArray(instance.ID_BuildingLocations, info.m_lodLocations);
			instance.m_materialBlock.SetVectorArray(instance.ID_BuildingStates, info.m_lodStates);
			instance.m_materialBlock.SetVectorArray(instance.ID_ObjectIndices, info.m_lodObjectIndices);
			instance.m_materialBlock.SetVectorArray(instance.ID_BuildingColors, info.m_lodColors);
			Bounds bounds = default(Bounds);
			// The bounds are padded by 100 on each side so the combined draw is not culled at the
			// edges of the collected positions.
			bounds.SetMinMax(info.m_lodMin - new Vector3(100f, 100f, 100f), info.m_lodMax + new Vector3(100f, 100f, 100f));
			mesh.bounds = bounds;
			instance.m_drawCallData.m_lodCalls++;
			// A batch of n instances counts as one LOD call plus n - 1 calls saved.
			instance.m_drawCallData.m_batchedCalls += info.m_lodCount - 1;
			Graphics.DrawMesh(mesh, Matrix4x4.identity, info.m_lodMaterialCombined, info.m_prefabDataLayer, null, 0, instance.m_materialBlock);
		}
		// The collection is reset even when no mesh or material was there to draw. The reversed
		// min and max let the next collected instance set both.
		info.m_lodCount = 0;
		info.m_lodMin = new Vector3(100000f, 100000f, 100000f);
		info.m_lodMax = new Vector3(-100000f, -100000f, -100000f);
		info.m_rendered = false;
	}

	// Citizens leaving from and heading to the building are kept in lists linked through the
	// instances; a new one goes to the front.
	public void AddSourceCitizen(ushort instanceID, ref CitizenInstance data)
	{
		// Pushing to the front needs no walk, but the instance must not already be in the list.
		data.m_nextSourceInstance = m_sourceCitizens;
		m_sourceCitizens = instanceID;
	}

	public void AddTargetCitizen(ushort instanceID, ref CitizenInstance data)
	{
		data.m_nextTargetInstance = m_targetCitizens;
		m_targetCitizens = instanceID;
	}

	public void RemoveSourceCitizen(ushort instanceID, ref CitizenInstance data)
	{
		CitizenInstance[] instances = Singleton<CitizenManager>.instance.m_instances.m_buffer;
		// The walk finds the predecessor so it can be relinked. When the instance is not found,
		// the list is unchanged, but its link is still cleared below.
		ushort previous = 0;
		ushort current = m_sourceCitizens;
		int count = 0;
		while (current != 0)
		{
			if (current == instanceID)
			{
				if (previous != 0)
				{
					instances[previous].m_nextSourceInstance = data.m_nextSourceInstance;
				}
				else
				{
					m_sourceCitizens = data.m_nextSourceInstance;
				}
				break;
			}
			previous = current;
			current = instances[current].m_nextSourceInstance;
			// Guard against a looped list: after 65536 steps it logs and stops.
			if (++count > 65536)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		// Clearing the link keeps a removed instance from still pointing into this list.
		data.m_nextSourceInstance = 0;
	}

	public void RemoveTargetCitizen(ushort instanceID, ref CitizenInstance data)
	{
		CitizenInstance[] instances = Singleton<CitizenManager>.instance.m_instances.m_buffer;
		ushort previous = 0;
		ushort current = m_targetCitizens;
		int count = 0;
		while (current != 0)
		{
			if (current == instanceID)
			{
				if (previous != 0)
				{
					instances[previous].m_nextTargetInstance = data.m_nextTargetInstance;
				}
				else
				{
					m_targetCitizens = data.m_nextTargetInstance;
				}
				break;
			}
			previous = current;
			current = instances[current].m_nextTargetInstance;
			if (++count > 65536)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		data.m_nextTargetInstance = 0;
	}

	public void PlayAudio(AudioManager.ListenerInfo listenerInfo, ushort buildingID)
	{
		BuildingInfo info = Info;
		// Only a live, visible building with a prefab passes the sound request on to its AI.
		if ((object)info != null && (m_flags & (Flags.Created | Flags.Deleted | Flags.Hidden)) == Flags.Created)
		{
			info.m_buildingAI.PlayAudio(listenerInfo, buildingID, ref this);
		}
	}
}
