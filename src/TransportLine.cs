using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// One line slot of TransportManager.m_lines. Its stops are net nodes (NetNode.m_transportLine), each
// joined to the next by a segment that starts at it; the first stop is m_stops. Its vehicles are
// linked through Vehicle.m_nextLineVehicle, starting at m_vehicles.
public struct TransportLine
{
	// Stored as a ushort in a save.
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1,
		Deleted = 2,
		Temporary = 4,
		Complete = 8,
		Hidden = 16,
		CustomName = 32,
		CustomColor = 64,
		DisabledDay = 128,
		DisabledNight = 256
	}

	// The path mesh of a line being built, filled piece by piece: 8 vertices and 30 triangle
	// indices a piece.
	public struct TempUpdateMeshData
	{
		public RenderGroup.MeshData m_meshData;

		public int m_pathSegmentCount;

		public int m_pathSegmentIndex;
	}

	private const int PIECE_VERTICES = 8;

	private const int PIECE_TRIANGLE_INDICES = 30;

	public TransportPassengerData m_passengers;
	public Color m_color;
	public float m_totalLength;
	public Flags m_flags;
	public ushort m_infoIndex;
	public ushort m_lineNumber;
	public ushort m_stops;
	public ushort m_vehicles;
	public ushort m_building;
	// Percent of the normal number of vehicles.
	public ushort m_budget;
	public ushort m_ticketPrice;

	public TransportInfo Info
	{
		get
		{
			return PrefabCollection<TransportInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	// The stop after a stop: the end of the segment that starts there, or 0.
	public static ushort GetNextStop(ushort stop)
	{
		NetManager instance = Singleton<NetManager>.instance;
		for (int i = 0; i < 8; i++)
		{
			ushort segment = instance.m_nodes.m_buffer[stop].GetSegment(i);
			if (segment != 0 && instance.m_segments.m_buffer[segment].m_startNode == stop)
			{
				return instance.m_segments.m_buffer[segment].m_endNode;
			}
		}
		return 0;
	}

	public int CountStops(ushort lineID)
	{
		int count = 0;
		ushort stop = m_stops;
		while (stop != 0)
		{
			count++;
			stop = GetNextStop(stop);
			if (stop == m_stops || count >= 32768)
			{
				break;
			}
		}
		return count;
	}

	public ushort GetStop(int index)
	{
		ushort stop = m_stops;
		for (int i = 0; i < index && stop != 0; i++)
		{
			stop = GetNextStop(stop);
			if (stop == m_stops)
			{
				return 0;
			}
		}
		return stop;
	}

	public int CountVehicles(ushort lineID)
	{
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		int count = 0;
		ushort vehicle = m_vehicles;
		while (vehicle != 0 && count < 16384)
		{
			count++;
			vehicle = vehicles[vehicle].m_nextLineVehicle;
		}
		return count;
	}

	public ushort GetVehicle(int index)
	{
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		ushort vehicle = m_vehicles;
		for (int i = 0; i < index && vehicle != 0; i++)
		{
			vehicle = vehicles[vehicle].m_nextLineVehicle;
		}
		return vehicle;
	}

	public void GetActive(out bool day, out bool night)
	{
		day = (m_flags & Flags.DisabledDay) == Flags.None;
		night = (m_flags & Flags.DisabledNight) == Flags.None;
	}

	public void SetActive(bool day, bool night)
	{
		m_flags = day ? (m_flags & ~Flags.DisabledDay) : (m_flags | Flags.DisabledDay);
		m_flags = night ? (m_flags & ~Flags.DisabledNight) : (m_flags | Flags.DisabledNight);
	}

	// One vehicle for every default vehicle distance of line length, scaled by the budget; a
	// line that runs has at least one.
	public int CalculateTargetVehicleCount()
	{
		TransportInfo info = Info;
		if ((object)info == null || m_totalLength <= 0f)
		{
			return 0;
		}
		float count = m_totalLength / Mathf.Max(1f, info.m_defaultVehicleDistance) * m_budget * 0.01f;
		return Mathf.Max(1, Mathf.CeilToInt(count));
	}

	// How strongly the line draws passengers, in percent: its weekly passengers against what the
	// line type needs per stop.
	public int GetPullValue(ushort lineID)
	{
		TransportInfo info = Info;
		int stops = CountStops(lineID);
		if ((object)info == null || stops == 0)
		{
			return 0;
		}
		uint passengers = m_passengers.m_residentPassengers.m_averageCount + m_passengers.m_touristPassengers.m_averageCount;
		return (int)(passengers * 100u / (uint)Mathf.Max(1, info.m_citizenPullRequirement * stops));
	}

	// The citizens waiting at a stop.
	public int CalculatePassengerCount(ushort stop)
	{
		CitizenInstance[] instances = Singleton<CitizenManager>.instance.m_instances.m_buffer;
		int count = 0;
		ushort instance = Singleton<NetManager>.instance.m_nodes.m_buffer[stop].m_targetCitizens;
		while (instance != 0 && count < 65536)
		{
			count++;
			instance = instances[instance].m_nextTargetInstance;
		}
		return count;
	}

	// Puts a new stop at the position in the place of stop number index, between the stop before
	// it and the one after; the line is complete when its stops form a ring. A stop put last on the
	// first stop (within the circle the transport tool draws) joins the last stop to it instead.
	public bool AddStop(ushort lineID, int index, Vector3 position, bool fixedPlatform)
	{
		TransportInfo info = Info;
		if ((object)info == null || (object)info.m_netInfo == null)
		{
			return false;
		}
		NetManager netManager = Singleton<NetManager>.instance;
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		int stops = CountStops(lineID);
		ushort last = GetStop(stops - 1);
		if (stops >= 2 && index >= stops && GetNextStop(last) == 0 && VectorUtils.LengthXZ(position - netManager.m_nodes.m_buffer[m_stops].m_position) < 8f)
		{
			ConnectStops(info, last, m_stops);
			m_flags |= Flags.Complete;
			m_totalLength += Vector3.Distance(netManager.m_nodes.m_buffer[last].m_position, netManager.m_nodes.m_buffer[m_stops].m_position);
			return true;
		}
		ushort node;
		if (!netManager.CreateNode(out node, ref simulation.m_randomizer, info.m_netInfo, position, simulation.m_currentBuildIndex))
		{
			return false;
		}
		netManager.m_nodes.m_buffer[node].m_transportLine = lineID;
		if (fixedPlatform)
		{
			netManager.m_nodes.m_buffer[node].m_flags |= NetNode.Flags.Fixed;
		}
		if (m_stops == 0)
		{
			m_stops = node;
			return true;
		}
		ushort previous = GetStop(Mathf.Clamp(index, 1, stops) - 1);
		ushort next = GetNextStop(previous);
		if (next != 0)
		{
			for (int i = 0; i < 8; i++)
			{
				ushort segment = netManager.m_nodes.m_buffer[previous].GetSegment(i);
				if (segment != 0 && netManager.m_segments.m_buffer[segment].m_startNode == previous)
				{
					netManager.ReleaseSegment(segment, true);
					break;
				}
			}
		}
		if (index <= 0)
		{
			m_stops = node;
		}
		ConnectStops(info, previous, node);
		if (next != 0)
		{
			ConnectStops(info, node, next);
		}
		if (GetStop(CountStops(lineID) - 1) != 0 && GetNextStop(GetStop(CountStops(lineID) - 1)) == m_stops)
		{
			m_flags |= Flags.Complete;
		}
		m_totalLength = 0f;
		ushort stop = m_stops;
		int steps = 0;
		while (stop != 0 && steps++ < 32768)
		{
			ushort nextStop = GetNextStop(stop);
			if (nextStop == 0)
			{
				break;
			}
			m_totalLength += Vector3.Distance(netManager.m_nodes.m_buffer[stop].m_position, netManager.m_nodes.m_buffer[nextStop].m_position);
			stop = nextStop;
			if (stop == m_stops)
			{
				break;
			}
		}
		return true;
	}

	// Every 256 frames: the passenger counts of the period are taken, and a complete line gets
	// vehicles of its type at its first stop up to its target count.
	public void SimulationStep(ushort lineID)
	{
		m_passengers.Update();
		TransportInfo info = Info;
		if ((m_flags & Flags.Complete) == Flags.None || (object)info == null)
		{
			return;
		}
		VehicleInfo vehicleInfo = null;
		int count = PrefabCollection<VehicleInfo>.LoadedCount();
		for (int i = 0; i < count && (object)vehicleInfo == null; i++)
		{
			VehicleInfo loaded = PrefabCollection<VehicleInfo>.GetLoaded((uint)i);
			if (loaded != null && loaded.m_class != null && loaded.m_class.m_service == info.m_class.m_service && loaded.m_class.m_subService == info.m_class.m_subService && loaded.m_vehicleType == info.m_vehicleType)
			{
				vehicleInfo = loaded;
			}
		}
		VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
		Vector3 position = Singleton<NetManager>.instance.m_nodes.m_buffer[m_stops].m_position;
		for (int i = CountVehicles(lineID); i < CalculateTargetVehicleCount() && (object)vehicleInfo != null; i++)
		{
			ushort vehicle;
			if (!vehicleManager.CreateVehicle(out vehicle, ref Singleton<SimulationManager>.instance.m_randomizer, vehicleInfo, position, info.m_vehicleReason, false, true))
			{
				break;
			}
			AddVehicle(vehicle, ref vehicleManager.m_vehicles.m_buffer[vehicle], lineID);
			vehicleManager.m_vehicles.m_buffer[vehicle].m_targetBuilding = m_stops;
			vehicleManager.m_vehicles.m_buffer[vehicle].m_flags |= Vehicle.Flags.Spawned;
			vehicleManager.AddToGrid(vehicle, ref vehicleManager.m_vehicles.m_buffer[vehicle]);
		}
	}

	// A citizen got on one of the line's vehicles: counted in the period's passengers.
	public void AddPassenger(ref Citizen citizen)
	{
		if ((citizen.m_flags & Citizen.Flags.Tourist) != Citizen.Flags.None)
		{
			m_passengers.m_touristPassengers.m_tempCount++;
		}
		else
		{
			m_passengers.m_residentPassengers.m_tempCount++;
		}
		switch (Citizen.GetAgeGroup(citizen.Age))
		{
		case Citizen.AgeGroup.Child:
			m_passengers.m_childPassengers.m_tempCount++;
			break;
		case Citizen.AgeGroup.Teen:
			m_passengers.m_teenPassengers.m_tempCount++;
			break;
		case Citizen.AgeGroup.Young:
			m_passengers.m_youngPassengers.m_tempCount++;
			break;
		case Citizen.AgeGroup.Adult:
			m_passengers.m_adultPassengers.m_tempCount++;
			break;
		default:
			m_passengers.m_seniorPassengers.m_tempCount++;
			break;
		}
	}

	public void AddVehicle(ushort vehicleID, ref Vehicle data, ushort lineID)
	{
		data.m_transportLine = lineID;
		data.m_nextLineVehicle = m_vehicles;
		m_vehicles = vehicleID;
	}

	public void RemoveVehicle(ushort vehicleID, ref Vehicle data)
	{
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		if (m_vehicles == vehicleID)
		{
			m_vehicles = data.m_nextLineVehicle;
		}
		else
		{
			ushort previous = m_vehicles;
			int count = 0;
			while (previous != 0 && vehicles[previous].m_nextLineVehicle != vehicleID && ++count < 16384)
			{
				previous = vehicles[previous].m_nextLineVehicle;
			}
			if (previous != 0)
			{
				vehicles[previous].m_nextLineVehicle = data.m_nextLineVehicle;
			}
		}
		data.m_nextLineVehicle = 0;
		data.m_transportLine = 0;
	}

	private static void ConnectStops(TransportInfo info, ushort from, ushort to)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		Vector3 a = netManager.m_nodes.m_buffer[from].m_position;
		Vector3 b = netManager.m_nodes.m_buffer[to].m_position;
		Vector3 direction = VectorUtils.NormalizeXZ(b - a);
		ushort segment;
		netManager.CreateSegment(out segment, ref simulation.m_randomizer, info.m_netInfo, from, to, direction, -direction, simulation.m_currentBuildIndex, simulation.m_currentBuildIndex, false);
	}

	// One piece of path: a box along the straight line between the curve's ends, halfWidth to the
	// sides and halfHeight up and down (or standing on the ground when ignoreY). The curve's
	// control points go into the tangents and uvs, so the shader can bend the piece along it;
	// uvs2 carry where the piece lies along the path. When curveData is given, the curve's ends and
	// their distances along the path are also kept there at curveIndex * 2 and curveIndex * 2 + 1.
	public static void FillPathSegment(Bezier3 bezier, RenderGroup.MeshData meshData, Vector4[] curveData, int segmentIndex, int curveIndex, float startOffset, float length, float halfWidth, float halfHeight, bool ignoreY)
	{
		if (curveData != null)
		{
			curveData[curveIndex * 2] = new Vector4(bezier.a.x, bezier.a.y, bezier.a.z, startOffset);
			curveData[curveIndex * 2 + 1] = new Vector4(bezier.d.x, bezier.d.y, bezier.d.z, startOffset + length);
		}
		Vector3 forward = bezier.d - bezier.a;
		Vector3 side = new Vector3(forward.z, 0f, -forward.x).normalized * halfWidth;
		FillPiece(meshData, segmentIndex, bezier.a, bezier.d, side, halfHeight, ignoreY, bezier.b, bezier.c, new Vector2(startOffset, startOffset + length));
	}

	// A box around a point of the path.
	public static void FillPathNode(Vector3 position, RenderGroup.MeshData meshData, int segmentIndex, float halfSize, float halfHeight, bool ignoreY)
	{
		Vector3 side = new Vector3(halfSize, 0f, 0f);
		Vector3 a = position - new Vector3(0f, 0f, halfSize);
		Vector3 d = position + new Vector3(0f, 0f, halfSize);
		FillPiece(meshData, segmentIndex, a, d, side, halfHeight, ignoreY, position, position, Vector2.zero);
	}

	private static void FillPiece(RenderGroup.MeshData data, int pieceIndex, Vector3 a, Vector3 d, Vector3 side, float halfHeight, bool ignoreY, Vector3 b, Vector3 c, Vector2 offsets)
	{
		int v = pieceIndex * PIECE_VERTICES;
		int t = pieceIndex * PIECE_TRIANGLE_INDICES;
		float bottom = ignoreY ? 0f : -halfHeight;
		Vector3 up = new Vector3(0f, halfHeight, 0f);
		Vector3 down = new Vector3(0f, bottom, 0f);
		Vector3[] corners = new Vector3[]
		{
			a - side + down, a - side + up, a + side + up, a + side + down,
			d - side + down, d - side + up, d + side + up, d + side + down
		};
		for (int i = 0; i < PIECE_VERTICES; i++)
		{
			data.m_vertices[v + i] = corners[i];
			if (data.m_normals != null)
			{
				data.m_normals[v + i] = (corners[i] - (a + d) * 0.5f).normalized;
			}
			if (data.m_tangents != null)
			{
				Vector3 control = (i < 4) ? b : c;
				data.m_tangents[v + i] = new Vector4(control.x, control.y, control.z, (i < 4) ? 0f : 1f);
			}
			if (data.m_uvs != null)
			{
				data.m_uvs[v + i] = new Vector2(((i & 3) < 2) ? 0f : 1f, (i < 4) ? 0f : 1f);
			}
			if (data.m_uvs2 != null)
			{
				data.m_uvs2[v + i] = offsets;
			}
			if (data.m_colors != null)
			{
				data.m_colors[v + i] = new Color32(255, 255, 255, 255);
			}
		}
		// Top, the two sides and the two ends, two triangles each.
		int[] faces = new int[]
		{
			1, 5, 6, 1, 6, 2,
			0, 4, 5, 0, 5, 1,
			3, 2, 6, 3, 6, 7,
			0, 1, 2, 0, 2, 3,
			4, 7, 6, 4, 6, 5
		};
		for (int i = 0; i < PIECE_TRIANGLE_INDICES; i++)
		{
			data.m_triangles[t + i] = v + faces[i];
		}
	}
}
