using System;
using System.Collections.Generic;
using System.Threading;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Finds routes over the road network: a path is asked for between two lane positions, queued, and
// worked out on the simulation step as the shortest chain of segments whose lanes allow the lane
// and vehicle types asked for. A route is stored in a chain of path units of twelve positions.
public class PathManager : SimulationManagerBase<PathManager, PathProperties>, ISimulationManager
{
	public const int MAX_PATHUNIT_COUNT = 262144;
	public const int POSITIONS_PER_UNIT = 12;
	public const byte FLAG_CREATED = 1;
	public const byte FLAG_QUEUED = 2;
	public const byte FLAG_READY = 4;
	public const byte FLAG_FAILED = 8;

	private struct PathRequest
	{
		public uint m_unit;
		public PathUnit.Position m_startPosA;
		public PathUnit.Position m_startPosB;
		public PathUnit.Position m_endPosA;
		public PathUnit.Position m_endPosB;
		public NetInfo.LaneType m_laneTypes;
		public VehicleInfo.VehicleType m_vehicleTypes;
		public float m_maxLength;
	}

	[NonSerialized]
	public Array32<PathUnit> m_pathUnits;
	[NonSerialized]
	public int m_pathUnitCount;

	private Queue<PathRequest> m_queue;
	private object m_queueLock;
	private volatile int m_pendingCount;
	private float[] m_nodeDistance;
	private ushort[] m_nodeFrom;
	private ushort[] m_nodePrevious;

	protected override void Awake()
	{
		base.Awake();
		m_pathUnits = new Array32<PathUnit>(MAX_PATHUNIT_COUNT);
		m_queue = new Queue<PathRequest>();
		m_queueLock = new object();
		m_nodeDistance = new float[NetManager.MAX_NODE_COUNT];
		m_nodeFrom = new ushort[NetManager.MAX_NODE_COUNT];
		m_nodePrevious = new ushort[NetManager.MAX_NODE_COUNT];
		uint reserved;
		m_pathUnits.CreateItem(out reserved);
	}

	// The closest lane of the service to the position within maxDistance, and the second closest on
	// another segment; false when there is none.
	public static bool FindPathPosition(Vector3 position, ItemClass.Service service, NetInfo.LaneType laneType, VehicleInfo.VehicleType vehicleType, bool allowUnderground, bool requireConnect, float maxDistance, out PathUnit.Position pathPosA, out PathUnit.Position pathPosB, out float distanceSqrA, out float distanceSqrB)
	{
		pathPosA = default(PathUnit.Position);
		pathPosB = default(PathUnit.Position);
		distanceSqrA = 1E+10f;
		distanceSqrB = 1E+10f;
		NetManager nets = Singleton<NetManager>.instance;
		// Segments are filed under their middle's cell: the cells searched reach as far as the widest segment's middle can lie.
		float reach = Mathf.Max(maxDistance, nets.m_segmentGridReach);
		int minX = Mathf.Max((int)((position.x - reach) / NetManager.NODEGRID_CELL_SIZE + NetManager.NODEGRID_RESOLUTION * 0.5f), 0);
		int minZ = Mathf.Max((int)((position.z - reach) / NetManager.NODEGRID_CELL_SIZE + NetManager.NODEGRID_RESOLUTION * 0.5f), 0);
		int maxX = Mathf.Min((int)((position.x + reach) / NetManager.NODEGRID_CELL_SIZE + NetManager.NODEGRID_RESOLUTION * 0.5f), NetManager.NODEGRID_RESOLUTION - 1);
		int maxZ = Mathf.Min((int)((position.z + reach) / NetManager.NODEGRID_CELL_SIZE + NetManager.NODEGRID_RESOLUTION * 0.5f), NetManager.NODEGRID_RESOLUTION - 1);
		bool found = false;
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort segment = nets.m_segmentGrid[z * NetManager.NODEGRID_RESOLUTION + x];
				int count = 0;
				while (segment != 0)
				{
					NetInfo info = nets.m_segments.m_buffer[segment].Info;
					if (info != null && (info.m_class.m_service == service || service == ItemClass.Service.None) && (nets.m_segments.m_buffer[segment].m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted)) == NetSegment.Flags.Created && (allowUnderground || !info.m_netAI.IsUnderground()))
					{
						Vector3 positionA;
						int laneIndexA;
						float laneOffsetA;
						Vector3 positionB;
						int laneIndexB;
						float laneOffsetB;
						if (nets.m_segments.m_buffer[segment].GetClosestLanePosition(position, laneType, vehicleType, VehicleInfo.VehicleType.None, requireConnect, out positionA, out laneIndexA, out laneOffsetA, out positionB, out laneIndexB, out laneOffsetB))
						{
							float distance = Vector3.SqrMagnitude(position - positionA);
							if (distance < maxDistance * maxDistance)
							{
								PathUnit.Position pathPos = default(PathUnit.Position);
								pathPos.m_segment = segment;
								pathPos.m_lane = (byte)laneIndexA;
								pathPos.m_offset = (byte)Mathf.Clamp(Mathf.RoundToInt(laneOffsetA * 255f), 0, 255);
								if (distance < distanceSqrA)
								{
									pathPosB = pathPosA;
									distanceSqrB = distanceSqrA;
									pathPosA = pathPos;
									distanceSqrA = distance;
								}
								else if (distance < distanceSqrB)
								{
									pathPosB = pathPos;
									distanceSqrB = distance;
								}
								found = true;
							}
						}
					}
					segment = nets.m_segments.m_buffer[segment].m_nextGridSegment;
					if (++count > NetManager.MAX_SEGMENT_COUNT)
					{
						break;
					}
				}
			}
		}
		return found;
	}

	// The id of the position's lane: its segment's lane list walked to the lane index.
	public static uint GetLaneID(PathUnit.Position pathPos)
	{
		NetManager nets = Singleton<NetManager>.instance;
		uint lane = nets.m_segments.m_buffer[pathPos.m_segment].m_lanes;
		for (int i = 0; i < pathPos.m_lane && lane != 0; i++)
		{
			lane = nets.m_lanes.m_buffer[lane].m_nextLane;
		}
		return lane;
	}

	public bool CreatePath(out uint unit, ref Randomizer randomizer, uint buildIndex, PathUnit.Position startPosA, PathUnit.Position startPosB, PathUnit.Position endPosA, PathUnit.Position endPosB, NetInfo.LaneType laneTypes, VehicleInfo.VehicleType vehicleTypes, float maxLength)
	{
		if (!m_pathUnits.CreateItem(out unit, ref randomizer))
		{
			unit = 0u;
			return false;
		}
		PathUnit data = default(PathUnit);
		data.m_pathFindFlags = FLAG_CREATED | FLAG_QUEUED;
		data.m_buildIndex = buildIndex;
		data.m_referenceCount = 1;
		m_pathUnits.m_buffer[unit] = data;
		m_pathUnitCount = (int)(m_pathUnits.ItemCount() - 1);
		PathRequest request = default(PathRequest);
		request.m_unit = unit;
		request.m_startPosA = startPosA;
		request.m_startPosB = startPosB;
		request.m_endPosA = endPosA;
		request.m_endPosB = endPosB;
		request.m_laneTypes = laneTypes;
		request.m_vehicleTypes = vehicleTypes;
		request.m_maxLength = maxLength;
		lock (m_queueLock)
		{
			m_queue.Enqueue(request);
			m_pendingCount = m_queue.Count;
		}
		return true;
	}

	// Drops one reference; the units are freed up to one that another holder still uses.
	public void ReleasePath(uint unit)
	{
		if (unit == 0 || m_pathUnits.m_buffer[unit].m_pathFindFlags == 0)
		{
			return;
		}
		int count = 0;
		while (unit != 0)
		{
			if (m_pathUnits.m_buffer[unit].m_referenceCount > 1)
			{
				m_pathUnits.m_buffer[unit].m_referenceCount--;
				break;
			}
			uint next = m_pathUnits.m_buffer[unit].m_nextPathUnit;
			m_pathUnits.m_buffer[unit] = default(PathUnit);
			m_pathUnits.ReleaseItem(unit);
			unit = next;
			if (++count > MAX_PATHUNIT_COUNT)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		m_pathUnitCount = (int)(m_pathUnits.ItemCount() - 1);
	}

	// One more holder of the path (a vehicle taking a line segment's path); false when the count is full.
	public bool AddPathReference(uint unit)
	{
		if (m_pathUnits.m_buffer[unit].m_referenceCount == 255)
		{
			return false;
		}
		m_pathUnits.m_buffer[unit].m_referenceCount++;
		return true;
	}

	// The holder is done with the first unit of its path and goes on with the next one.
	public void ReleaseFirstUnit(ref uint unit)
	{
		uint next = m_pathUnits.m_buffer[unit].m_nextPathUnit;
		if (m_pathUnits.m_buffer[unit].m_referenceCount > 1)
		{
			m_pathUnits.m_buffer[unit].m_referenceCount--;
			if (next != 0)
			{
				m_pathUnits.m_buffer[next].m_referenceCount++;
			}
		}
		else
		{
			m_pathUnits.m_buffer[unit] = default(PathUnit);
			m_pathUnits.ReleaseItem(unit);
			m_pathUnitCount = (int)(m_pathUnits.ItemCount() - 1);
		}
		unit = next;
	}

	// Moves distance along a ready path from the lane offset lastOffset of the position positionIndex,
	// giving back the units passed; a lane is entered at its end nearest to where the last one was
	// left. Position is the point reached; false once the end of the path is reached. A ride on a line
	// is not walked: the walker stays where the ride begins.
	public bool MoveAlongPath(ref uint path, ref byte positionIndex, ref byte lastOffset, float distance, out Vector3 position)
	{
		NetManager nets = Singleton<NetManager>.instance;
		position = Vector3.zero;
		PathUnit.Position previous = default(PathUnit.Position);
		bool entering = false;
		while (path != 0)
		{
			PathUnit.Position pathPos;
			if (!m_pathUnits.m_buffer[path].GetPosition(positionIndex, out pathPos))
			{
				if (m_pathUnits.m_buffer[path].m_nextPathUnit == 0)
				{
					return false;
				}
				ReleaseFirstUnit(ref path);
				positionIndex = 0;
				continue;
			}
			// A ride's position: its segment is a line's, starting at a stop.
			if (nets.m_nodes.m_buffer[nets.m_segments.m_buffer[pathPos.m_segment].m_startNode].m_transportLine != 0)
			{
				return true;
			}
			uint lane = GetLaneID(pathPos);
			Bezier3 bezier = nets.m_lanes.m_buffer[lane].m_bezier;
			float length = Mathf.Max(0.1f, nets.m_lanes.m_buffer[lane].m_length);
			if (entering && (pathPos.m_segment != previous.m_segment || pathPos.m_lane != previous.m_lane))
			{
				lastOffset = (byte)((Vector3.SqrMagnitude(bezier.a - position) <= Vector3.SqrMagnitude(bezier.d - position)) ? 0 : 255);
			}
			int left = pathPos.m_offset - lastOffset;
			int step = Mathf.Max(0, Mathf.CeilToInt(distance * 255f / length));
			if (Mathf.Abs(left) > step)
			{
				lastOffset = (byte)(lastOffset + ((left > 0) ? step : -step));
				position = bezier.Position(lastOffset * (1f / 255f));
				return true;
			}
			distance -= Mathf.Abs(left) * length / 255f;
			lastOffset = pathPos.m_offset;
			position = bezier.Position(lastOffset * (1f / 255f));
			previous = pathPos;
			entering = true;
			positionIndex++;
		}
		return false;
	}

	// Blocks until every queued path is worked out, running them here when the simulation is idle.
	public void WaitForAllPaths()
	{
		while (m_pendingCount != 0 && !Singleton<SimulationManager>.instance.Terminated)
		{
			ProcessQueue(int.MaxValue);
		}
	}

	private void ProcessQueue(int maxCount)
	{
		for (int i = 0; i < maxCount; i++)
		{
			PathRequest request;
			lock (m_queueLock)
			{
				if (m_queue.Count == 0)
				{
					m_pendingCount = 0;
					return;
				}
				request = m_queue.Dequeue();
				m_pendingCount = m_queue.Count;
			}
			if ((m_pathUnits.m_buffer[request.m_unit].m_pathFindFlags & FLAG_QUEUED) != 0)
			{
				FindPath(request);
			}
		}
	}

	// The first lane of the net with the lane and vehicle types asked for that runs in the direction;
	// -1 when there is none.
	private static int FindLane(NetInfo info, NetInfo.LaneType laneTypes, VehicleInfo.VehicleType vehicleTypes, NetInfo.Direction direction)
	{
		if (info == null || info.m_lanes == null)
		{
			return -1;
		}
		for (int i = 0; i < info.m_lanes.Length; i++)
		{
			NetInfo.Lane lane = info.m_lanes[i];
			if ((lane.m_laneType & laneTypes) != 0 && (lane.m_vehicleType == VehicleInfo.VehicleType.None || (lane.m_vehicleType & vehicleTypes) != 0) && (lane.m_direction & direction) != 0)
			{
				return i;
			}
		}
		return -1;
	}

	// The way along a segment from one of its nodes: forward runs from its start node to its end node,
	// which an inverted segment turns round.
	private static NetInfo.Direction TravelDirection(ref NetSegment segment, bool fromStart)
	{
		bool forward = fromStart != ((segment.m_flags & NetSegment.Flags.Invert) != 0);
		return forward ? NetInfo.Direction.Forward : NetInfo.Direction.Backward;
	}

	// Shortest road distance from the start position over its segment's nodes to the end segment, on
	// lanes of the types asked for that run the way travelled; the route is written out from start to
	// end, each position where its lane is left. A way walked with transport lanes asked for may ride
	// the complete lines: their stops are reached along the road beside them, a ride to the next stop
	// counts half its length (its line segment stands in the route), and the way goes on along the
	// road beside the stop where the ride ends.
	private void FindPath(PathRequest request)
	{
		NetManager nets = Singleton<NetManager>.instance;
		ushort startSegment = request.m_startPosA.m_segment;
		ushort endSegment = request.m_endPosA.m_segment;
		List<PathUnit.Position> route = new List<PathUnit.Position>();
		bool found = false;
		if (startSegment != 0 && endSegment != 0)
		{
			NetInfo endInfo = nets.m_segments.m_buffer[endSegment].Info;
			PathUnit.Position start = request.m_startPosA;
			PathUnit.Position end = request.m_endPosA;
			int lane = FindLane(endInfo, request.m_laneTypes, request.m_vehicleTypes, TravelDirection(ref nets.m_segments.m_buffer[endSegment], end.m_offset >= start.m_offset));
			if (startSegment == endSegment && lane != -1)
			{
				start.m_lane = (byte)lane;
				end.m_lane = (byte)lane;
				route.Add(start);
				route.Add(end);
				found = true;
			}
			else
			{
				Dictionary<ushort, PathUnit.Position> stops = FindStops(request.m_laneTypes);
				for (int i = 0; i < m_nodeDistance.Length; i++)
				{
					m_nodeDistance[i] = float.MaxValue;
					m_nodeFrom[i] = 0;
					m_nodePrevious[i] = 0;
				}
				PriorityQueue<ushort, float> queue = new PriorityQueue<ushort, float>();
				NetInfo startInfo = nets.m_segments.m_buffer[startSegment].Info;
				float startLength = nets.m_segments.m_buffer[startSegment].m_averageLength;
				ushort[] startNodes = { nets.m_segments.m_buffer[startSegment].m_startNode, nets.m_segments.m_buffer[startSegment].m_endNode };
				for (int n = 0; n < 2; n++)
				{
					if (FindLane(startInfo, request.m_laneTypes, request.m_vehicleTypes, TravelDirection(ref nets.m_segments.m_buffer[startSegment], n == 1)) != -1)
					{
						Reach(queue, startNodes[n], ((n == 0) ? start.m_offset : (255 - start.m_offset)) * startLength / 255f, startSegment, 0, request.m_maxLength);
					}
				}
				foreach (KeyValuePair<ushort, PathUnit.Position> stop in stops)
				{
					if (stop.Value.m_segment == startSegment)
					{
						Reach(queue, stop.Key, Mathf.Abs(stop.Value.m_offset - start.m_offset) * startLength / 255f, startSegment, 0, request.m_maxLength);
					}
				}
				ushort endNodeA = nets.m_segments.m_buffer[endSegment].m_startNode;
				ushort endNodeB = nets.m_segments.m_buffer[endSegment].m_endNode;
				ushort reached = 0;
				PathUnit.Position stopPos;
				while (queue.Count != 0)
				{
					ushort node;
					float distance;
					queue.TryDequeue(out node, out distance);
					if (distance > m_nodeDistance[node])
					{
						continue;
					}
					if (stops.TryGetValue(node, out stopPos))
					{
						if (stopPos.m_segment == endSegment)
						{
							reached = node;
							break;
						}
						// On to the line's next stop, or off the line to the ends of the road beside the stop.
						for (int s = 0; s < 8; s++)
						{
							ushort segment = nets.m_nodes.m_buffer[node].GetSegment(s);
							if (segment != 0 && nets.m_segments.m_buffer[segment].m_startNode == node)
							{
								Reach(queue, nets.m_segments.m_buffer[segment].m_endNode, distance + nets.m_segments.m_buffer[segment].m_averageLength * 0.5f, segment, node, request.m_maxLength);
							}
						}
						float roadLength = nets.m_segments.m_buffer[stopPos.m_segment].m_averageLength;
						Reach(queue, nets.m_segments.m_buffer[stopPos.m_segment].m_startNode, distance + stopPos.m_offset * roadLength / 255f, stopPos.m_segment, node, request.m_maxLength);
						Reach(queue, nets.m_segments.m_buffer[stopPos.m_segment].m_endNode, distance + (255 - stopPos.m_offset) * roadLength / 255f, stopPos.m_segment, node, request.m_maxLength);
						continue;
					}
					if ((node == endNodeA || node == endNodeB) && FindLane(endInfo, request.m_laneTypes, request.m_vehicleTypes, TravelDirection(ref nets.m_segments.m_buffer[endSegment], node == endNodeA)) != -1)
					{
						reached = node;
						break;
					}
					for (int s = 0; s < 8; s++)
					{
						ushort segment = nets.m_nodes.m_buffer[node].GetSegment(s);
						if (segment == 0 || segment == startSegment || FindLane(nets.m_segments.m_buffer[segment].Info, request.m_laneTypes, request.m_vehicleTypes, TravelDirection(ref nets.m_segments.m_buffer[segment], nets.m_segments.m_buffer[segment].m_startNode == node)) == -1)
						{
							continue;
						}
						float length = nets.m_segments.m_buffer[segment].m_averageLength;
						Reach(queue, nets.m_segments.m_buffer[segment].GetOtherNode(node), distance + length, segment, node, request.m_maxLength);
						int offset = (nets.m_segments.m_buffer[segment].m_startNode == node) ? 0 : 255;
						foreach (KeyValuePair<ushort, PathUnit.Position> stop in stops)
						{
							if (stop.Value.m_segment == segment)
							{
								Reach(queue, stop.Key, distance + Mathf.Abs(stop.Value.m_offset - offset) * length / 255f, segment, node, request.m_maxLength);
							}
						}
					}
				}
				if (reached != 0)
				{
					found = true;
					bool fromStop = stops.TryGetValue(reached, out stopPos);
					end.m_lane = (byte)FindLane(endInfo, request.m_laneTypes, request.m_vehicleTypes, TravelDirection(ref nets.m_segments.m_buffer[endSegment], fromStop ? end.m_offset >= stopPos.m_offset : reached == endNodeA));
					route.Add(end);
					if (fromStop)
					{
						stopPos.m_lane = end.m_lane;
						route.Add(stopPos);
					}
					// Back from the end: each node or stop was reached over a segment from the one before it
					// (0: the start); a ride holds its line segment, a walk ends where the road is left.
					ushort node = reached;
					int guard = 0;
					while (guard++ < NetManager.MAX_NODE_COUNT)
					{
						ushort segment = m_nodeFrom[node];
						ushort previous = m_nodePrevious[node];
						PathUnit.Position position = default(PathUnit.Position);
						position.m_segment = segment;
						if (stops.ContainsKey(nets.m_segments.m_buffer[segment].m_startNode))
						{
							position.m_offset = 255;
							route.Add(position);
							node = previous;
							continue;
						}
						PathUnit.Position previousStop;
						int toOffset = stops.TryGetValue(node, out stopPos) ? stopPos.m_offset : ((nets.m_segments.m_buffer[segment].m_startNode == node) ? 0 : 255);
						int fromOffset = (previous == 0) ? start.m_offset : (stops.TryGetValue(previous, out previousStop) ? previousStop.m_offset : ((nets.m_segments.m_buffer[segment].m_startNode == previous) ? 0 : 255));
						position.m_lane = (byte)FindLane(nets.m_segments.m_buffer[segment].Info, request.m_laneTypes, request.m_vehicleTypes, TravelDirection(ref nets.m_segments.m_buffer[segment], toOffset > fromOffset));
						position.m_offset = (byte)toOffset;
						route.Add(position);
						if (previous == 0)
						{
							start.m_lane = position.m_lane;
							route.Add(start);
							break;
						}
						if (stops.ContainsKey(previous))
						{
							position.m_offset = (byte)fromOffset;
							route.Add(position);
						}
						node = previous;
					}
					route.Reverse();
				}
			}
		}
		WriteRoute(request.m_unit, route, found);
	}

	// The node (or stop) is reached over the segment from the previous one (0: the start) when the
	// distance is shorter than any found before and within the longest way allowed.
	private void Reach(PriorityQueue<ushort, float> queue, ushort node, float distance, ushort segment, ushort previous, float maxLength)
	{
		if (distance < m_nodeDistance[node] && (maxLength <= 0f || distance <= maxLength))
		{
			m_nodeDistance[node] = distance;
			m_nodeFrom[node] = segment;
			m_nodePrevious[node] = previous;
			queue.Enqueue(node, distance);
		}
	}

	// The stops of the complete lines, each with the place on the walkway beside it where riders get
	// on and off; none unless the way is walked with transport lanes.
	private static Dictionary<ushort, PathUnit.Position> FindStops(NetInfo.LaneType laneTypes)
	{
		Dictionary<ushort, PathUnit.Position> stops = new Dictionary<ushort, PathUnit.Position>();
		NetInfo.LaneType walkAndRide = NetInfo.LaneType.Pedestrian | NetInfo.LaneType.TransportVehicle;
		if ((laneTypes & walkAndRide) != walkAndRide)
		{
			return stops;
		}
		NetManager nets = Singleton<NetManager>.instance;
		TransportManager transportManager = Singleton<TransportManager>.instance;
		TransportLine.Flags complete = TransportLine.Flags.Created | TransportLine.Flags.Complete;
		for (int line = 1; line < transportManager.m_lines.m_size; line++)
		{
			ushort first = transportManager.m_lines.m_buffer[line].m_stops;
			ushort stop = ((transportManager.m_lines.m_buffer[line].m_flags & complete) == complete) ? first : (ushort)0;
			for (int count = 0; stop != 0 && count < 32768; count++)
			{
				PathUnit.Position positionA;
				PathUnit.Position positionB;
				float distanceA;
				float distanceB;
				if (FindPathPosition(nets.m_nodes.m_buffer[stop].m_position, ItemClass.Service.None, NetInfo.LaneType.Pedestrian, VehicleInfo.VehicleType.None, false, false, 32f, out positionA, out positionB, out distanceA, out distanceB))
				{
					stops[stop] = positionA;
				}
				stop = TransportLine.GetNextStop(stop);
				if (stop == first)
				{
					break;
				}
			}
		}
		return stops;
	}

	private void WriteRoute(uint firstUnit, List<PathUnit.Position> route, bool found)
	{
		if (!found)
		{
			m_pathUnits.m_buffer[firstUnit].m_pathFindFlags = FLAG_CREATED | FLAG_FAILED;
			return;
		}
		uint unit = firstUnit;
		int index = 0;
		for (int i = 0; i < route.Count; i++)
		{
			if (index == POSITIONS_PER_UNIT)
			{
				uint next;
				if (!m_pathUnits.CreateItem(out next))
				{
					m_pathUnits.m_buffer[firstUnit].m_pathFindFlags = FLAG_CREATED | FLAG_FAILED;
					return;
				}
				m_pathUnits.m_buffer[next] = default(PathUnit);
				m_pathUnits.m_buffer[next].m_pathFindFlags = FLAG_CREATED | FLAG_READY;
				m_pathUnits.m_buffer[next].m_referenceCount = 1;
				m_pathUnits.m_buffer[unit].m_nextPathUnit = next;
				unit = next;
				index = 0;
			}
			m_pathUnits.m_buffer[unit].SetPosition(index++, route[i]);
			m_pathUnits.m_buffer[unit].m_positionCount = (byte)index;
		}
		m_pathUnits.m_buffer[firstUnit].m_pathFindFlags = FLAG_CREATED | FLAG_READY;
		m_pathUnitCount = (int)(m_pathUnits.ItemCount() - 1);
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// A step works out at most 64 paths, so a burst of requests spreads over several frames.
		ProcessQueue(64);
	}

	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}
}
