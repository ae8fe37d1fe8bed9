/*
 * Builds a prefab's run-time data from its serialized fields. InitializePrefab checks that the
 * prefab has a class and a NetAI component, links that AI back to the prefab, recomputes the lane
 * summary fields and builds a low-detail render key for each segment and node mesh. The AI's own
 * InitializePrefab runs last, once all of that is ready. DestroyPrefab undoes these steps in
 * reverse order. The remaining getters either read the item class, falling back to the base prefab
 * when it is missing, or pass the call on to the AI.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

// A net prefab (road, track, path, pipe, ...): its class and AI, its cross-section of lanes and the
// meshes drawn for its segments and nodes. InitializePrefab derives the lane summaries (lane and
// vehicle types, lanes per direction) from m_lanes.
public class NetInfo : PrefabInfo
{
	/// <summary>
	/// Bit flags, so one lane can have several types at once, and a mask of several types can be
	/// tested with a single AND.
	/// </summary>
	[Flags]
	public enum LaneType
	{
		None = 0,
		Vehicle = 1,
		Pedestrian = 2,
		Parking = 4,
		TransportVehicle = 8,
		CargoVehicle = 16
	}

	/// <summary>
	/// Both is 3, so a lane set to Both passes a test against Forward and also a test against
	/// Backward.
	/// </summary>
	[Flags]
	public enum Direction
	{
		None = 0,
		Forward = 1,
		Backward = 2,
		Both = Forward | Backward
	}

	// A lane across the net: m_position is its sideways offset from the middle.
	[Serializable]
	public class Lane
	{
		[CustomizableProperty("Position")]
		public float m_position;

		[CustomizableProperty("Width")]
		public float m_width = 3f;

		[CustomizableProperty("Vertical Offset")]
		public float m_verticalOffset;

		[BitMask]
		[CustomizableProperty("Lane Type")]
		public LaneType m_laneType;

		[BitMask]
		[CustomizableProperty("Vehicle Type")]
		public VehicleInfo.VehicleType m_vehicleType;

		[CustomizableProperty("Direction")]
		public Direction m_direction = Direction.Forward;

		public NetLaneProps m_laneProps;

		/// <summary>
		/// Both the lane-type mask and the vehicle-type mask must share at least one bit with the
		/// lane. For example, a Pedestrian lane whose vehicle type is None returns false for every
		/// vehicleTypes argument.
		/// </summary>
		public bool CheckType(LaneType laneTypes, VehicleInfo.VehicleType vehicleTypes)
		{
			return (m_laneType & laneTypes) != LaneType.None && (m_vehicleType & vehicleTypes) != VehicleInfo.VehicleType.None;
		}
	}

	// The mesh data of a low-detail mesh, for combining into render groups.
	public class LodMesh
	{
		public RenderGroup.MeshData m_data;
	}

	// What a far segment or node is drawn with in the render groups.
	public class LodKey
	{
		public LodMesh m_mesh;

		public Material m_material;
	}

	/// <summary>
	/// Built by CreateLod as a chain of value, key and mesh data. Each segment or node owns its own
	/// chain.
	/// </summary>
	public class LodValue
	{
		public LodKey m_key;
	}

	// A segment mesh, drawn while the segment's flags match.
	[Serializable]
	public class Segment
	{
		public Mesh m_mesh;

		public Material m_material;

		public Mesh m_lodMesh;

		public Material m_lodMaterial;

		public NetSegment.Flags m_forwardRequired;

		public NetSegment.Flags m_forwardForbidden;

		public NetSegment.Flags m_backwardRequired;

		public NetSegment.Flags m_backwardForbidden;

		/// <summary>
		/// Filled by InitializePrefab and cleared by DestroyPrefab. It is null when the segment has
		/// no LOD mesh, and it is not saved, so each load builds it again.
		/// </summary>
		[NonSerialized]
		public LodValue m_combinedLod;
	}

	// A node mesh, drawn while the node's flags match.
	[Serializable]
	public class Node
	{
		public Mesh m_mesh;

		public Material m_material;

		public Mesh m_lodMesh;

		public Material m_lodMaterial;

		[BitMask]
		[CustomizableProperty("Flags Required")]
		public NetNode.Flags m_flagsRequired;

		[BitMask]
		[CustomizableProperty("Flags Forbidden")]
		public NetNode.Flags m_flagsForbidden;

		[NonSerialized]
		public LodValue m_combinedLod;
	}

	public ItemClass m_class;

	// A second class that the net also connects to.
	public ItemClass m_intersectClass;

	public ItemClass.Placement m_placementStyle;

	public ItemClass.Availability m_availableIn = ItemClass.Availability.All;

	public MilestoneInfo m_UnlockMilestone;

	[CustomizableProperty("Half Width", "Properties")]
	public float m_halfWidth = 8f;

	public float m_segmentLength = 64f;

	public float m_minHeight;

	public float m_maxHeight = 5f;

	public float m_buildHeight;

	public bool m_useFixedHeight;

	public bool m_clipSegmentEnds = true;

	[CustomizableProperty("Create Pavement", "Properties")]
	public bool m_createPavement = true;

	public bool m_canCollide = true;

	// The net's nodes are switched off while their building is not active.
	public bool m_canDisable;

	public Color m_color = Color.gray;

	public Vehicle.Flags m_setVehicleFlags;

	[CustomizableProperty("Lanes")]
	public Lane[] m_lanes;

	[CustomizableProperty("Segments")]
	public Segment[] m_segments;

	[CustomizableProperty("Nodes")]
	public Node[] m_nodes;

	[NonSerialized]
	public NetAI m_netAI;

	/// <summary>
	/// Set only by InitializePrefab from m_lanes. They read as zero or false until that has run.
	/// </summary>
	[NonSerialized]
	public LaneType m_laneTypes;

	[NonSerialized]
	public VehicleInfo.VehicleType m_vehicleTypes;

	[NonSerialized]
	public bool m_hasPedestrianLanes;

	[NonSerialized]
	public bool m_hasForwardVehicleLanes;

	[NonSerialized]
	public bool m_hasBackwardVehicleLanes;

	[NonSerialized]
	public int m_forwardVehicleLaneCount;

	[NonSerialized]
	public int m_backwardVehicleLaneCount;

	/// <summary>
	/// Throws PrefabException when the class or the NetAI component is missing. In that case the
	/// AI's InitializePrefab never runs.
	/// </summary>
	public override void InitializePrefab()
	{
		base.InitializePrefab();
		if (m_class == null)
		{
			throw new PrefabException(this, "Class missing");
		}
		m_netAI = GetComponent<NetAI>();
		if (m_netAI == null)
		{
			throw new PrefabException(this, "NetAI missing");
		}
		m_netAI.m_info = this;
		// The summaries are reset before they are summed, so running InitializePrefab a second
		// time does not count any lane twice.
		m_laneTypes = LaneType.None;
		m_vehicleTypes = VehicleInfo.VehicleType.None;
		m_hasPedestrianLanes = false;
		m_forwardVehicleLaneCount = 0;
		m_backwardVehicleLaneCount = 0;
		if (m_lanes != null)
		{
			for (int i = 0; i < m_lanes.Length; i++)
			{
				Lane lane = m_lanes[i];
				// Every lane adds its types here, including pedestrian and parking lanes that the
				// counters below skip.
				m_laneTypes |= lane.m_laneType;
				m_vehicleTypes |= lane.m_vehicleType;
				if ((lane.m_laneType & LaneType.Pedestrian) != LaneType.None)
				{
					m_hasPedestrianLanes = true;
				}
				// A lane counts only if it is a Vehicle, TransportVehicle or CargoVehicle lane and
				// also has a vehicle type. For example, lanes set to Forward car, Backward car and
				// Both bus give two forward lanes and two backward lanes, because Both adds one to
				// each counter.
				if ((lane.m_laneType & (LaneType.Vehicle | LaneType.TransportVehicle | LaneType.CargoVehicle)) != LaneType.None && lane.m_vehicleType != VehicleInfo.VehicleType.None)
				{
					if ((lane.m_direction & Direction.Forward) != Direction.None)
					{
						m_forwardVehicleLaneCount++;
					}
					if ((lane.m_direction & Direction.Backward) != Direction.None)
					{
						m_backwardVehicleLaneCount++;
					}
				}
			}
		}
		m_hasForwardVehicleLanes = m_forwardVehicleLaneCount != 0;
		m_hasBackwardVehicleLanes = m_backwardVehicleLaneCount != 0;
		if (m_segments != null)
		{
			for (int i = 0; i < m_segments.Length; i++)
			{
				// A segment without an LOD mesh gets null here.
				m_segments[i].m_combinedLod = CreateLod(m_segments[i].m_lodMesh, m_segments[i].m_lodMaterial);
			}
		}
		if (m_nodes != null)
		{
			for (int i = 0; i < m_nodes.Length; i++)
			{
				m_nodes[i].m_combinedLod = CreateLod(m_nodes[i].m_lodMesh, m_nodes[i].m_lodMaterial);
			}
		}
		// Called last, so the AI already sees m_info and the lane counts.
		m_netAI.InitializePrefab();
	}

	/// <summary>
	/// Returns null when there is no LOD mesh. Otherwise it wraps the mesh's data and the LOD
	/// material in a new chain, which the caller does not share with any other mesh.
	/// </summary>
	private static LodValue CreateLod(Mesh lodMesh, Material lodMaterial)
	{
		if (lodMesh == null)
		{
			return null;
		}
		LodValue value = new LodValue();
		value.m_key = new LodKey();
		value.m_key.m_mesh = new LodMesh();
		value.m_key.m_mesh.m_data = new RenderGroup.MeshData(lodMesh);
		value.m_key.m_material = lodMaterial;
		return value;
	}

	/// <summary>
	/// Releases the AI first, then the LOD chains, then the base prefab: the reverse of the order
	/// InitializePrefab uses.
	/// </summary>
	public override void DestroyPrefab()
	{
		if (m_netAI != null)
		{
			m_netAI.DestroyPrefab();
			m_netAI = null;
		}
		if (m_segments != null)
		{
			for (int i = 0; i < m_segments.Length; i++)
			{
				m_segments[i].m_combinedLod = null;
			}
		}
		if (m_nodes != null)
		{
			for (int i = 0; i < m_nodes.Length; i++)
			{
				m_nodes[i].m_combinedLod = null;
			}
		}
		base.DestroyPrefab();
	}

	// The class nets connect by: the class of the net.
	public ItemClass GetConnectionClass()
	{
		return m_class;
	}

	// Two nodes of the net stay at least this far apart: the width of the net.
	public float GetMinNodeDistance()
	{
		return m_halfWidth * 2f;
	}

	public override PrefabAI GetAI()
	{
		return m_netAI;
	}

	/// <summary>
	/// Without a class, the base prefab's answer is used. The same holds for the two getters below.
	/// </summary>
	public override ItemClass.Service GetService()
	{
		return (m_class != null) ? m_class.m_service : base.GetService();
	}

	public override ItemClass.SubService GetSubService()
	{
		return (m_class != null) ? m_class.m_subService : base.GetSubService();
	}

	public override ItemClass.Level GetClassLevel()
	{
		return (m_class != null) ? m_class.m_level : base.GetClassLevel();
	}

	/// <summary>
	/// Reports 0 when no AI is bound, for example before InitializePrefab or after DestroyPrefab.
	/// </summary>
	public override int GetConstructionCost()
	{
		return (m_netAI != null) ? m_netAI.GetConstructionCost() : 0;
	}

	public override int GetMaintenanceCost()
	{
		return (m_netAI != null) ? m_netAI.GetMaintenanceCost() : 0;
	}

	public override MilestoneInfo GetUnlockMilestone()
	{
		return m_UnlockMilestone;
	}

	public override string GetLocalizedTitle()
	{
		return Locale.Get("NET_TITLE", base.gameObject.name);
	}

	public override GeneratedString GetGeneratedTitle()
	{
		return new GeneratedString.Locale("NET_TITLE", base.gameObject.name);
	}

	/// <summary>
	/// Does not fail when the locale entry is missing. It falls back to the object name split at
	/// its capitals.
	/// </summary>
	public override string GetUncheckedLocalizedTitle()
	{
		if (Locale.Exists("NET_TITLE", base.gameObject.name))
		{
			return Locale.Get("NET_TITLE", base.gameObject.name);
		}
		return base.gameObject.name.SplitUppercase();
	}

	public override string GetLocalizedDescription()
	{
		return Locale.Get("NET_DESC", base.gameObject.name);
	}

	/// <summary>
	/// The AI's tooltip is appended after the base tooltip.
	/// </summary>
	public override string GetLocalizedTooltip()
	{
		string tooltip = base.GetLocalizedTooltip();
		if (m_netAI != null)
		{
			tooltip = TooltipHelper.Append(tooltip, m_netAI.GetLocalizedTooltip());
		}
		return tooltip;
	}
}
