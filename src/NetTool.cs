/*
 * Mouse input and simulation work are split across threads. OnToolLateUpdate stores the mouse ray
 * on the main thread, and SimulationStep turns that ray into a hover point and test-runs
 * CreateNode on the piece the next click would build, keeping the errors and cost. Clicks in
 * OnToolGUI only queue AddPoint or RemovePoint on the simulation thread. AddPoint builds only when
 * that last test reported no errors. CreateNode works out the curve, checks it, fills the node
 * buffer, then makes nodes and segments; when the piece crosses another segment, it cuts that
 * segment and calls itself once for each half.
 */
using System;
using System.Collections;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Lays nets (roads, pipes, tracks...): the player clicks a start point, a middle point that sets
// the curve (only in curved and freeform mode) and an end point; the piece between is built and
// the end becomes the next start. The static CreateNode also builds the nets that buildings
// carry.
public class NetTool : ToolBase
{
	/// <summary>
	/// Curved and Freeform are treated alike here: both take the second click as the middle point.
	/// Straight and Upgrade build on the second click, and Upgrade also selects m_upgradeCursor in
	/// OnEnable.
	/// </summary>
	public enum Mode
	{
		Straight,
		Curved,
		Freeform,
		Upgrade
	}

	/// <summary>
	/// All is the union of the four flags: 1 | 2 | 4 | 8 = 15.
	/// </summary>
	[Flags]
	public enum Snapping
	{
		None = 0,
		Angle = 1,
		Length = 2,
		Grid = 4,
		HelperLine = 8,
		All = 15
	}

	// A point of the piece being built: where it is, the direction of the net there, and the
	// node or segment it lies on (0 for open ground).
	public struct ControlPoint
	{
		public Vector3 m_position;

		public Vector3 m_direction;

		public ushort m_node;

		public ushort m_segment;

		public float m_elevation;
	}

	// A node position along a piece, as worked out by CreateNode for previews and checks.
	public struct NodePosition
	{
		public Vector3 m_position;

		public Vector3 m_direction;

		public NetInfo m_nodeInfo;

		public float m_elevation;
	}

	// Node positions of the last CreateNode run on the simulation thread.
	public static FastList<NodePosition> m_nodePositionsSimulation = new FastList<NodePosition>();

	public NetInfo m_prefab;

	public Mode m_mode;

	public Snapping m_snap = Snapping.All;

	// Elevation steps per click: 12 units divided by this.
	public int m_elevationDivider = 1;

	public CursorInfo m_placementCursor;

	public CursorInfo m_upgradeCursor;

	/// <summary>
	/// Only the first m_controlPointCount entries count. Entry 0 is the start of the next piece,
	/// and in curved modes entry 1 is its middle.
	/// </summary>
	private ControlPoint[] m_controlPoints = new ControlPoint[3];

	/// <summary>
	/// Ranges from 0 to 2. It is reset to 0 by the Prefab setter, OnEnable and OnDisable.
	/// </summary>
	private int m_controlPointCount;

	/// <summary>
	/// Refreshed by each SimulationStep whose raycast hits; AddPoint copies it as the clicked
	/// point.
	/// </summary>
	private ControlPoint m_hoverPoint;

	private bool m_hoverValid;

	/// <summary>
	/// Result of the last SimulationStep test run, which AddPoint requires to be None before
	/// building. It is Pending after OnEnable until the first step.
	/// </summary>
	private ToolErrors m_buildErrors;

	private int m_constructionCost;

	/// <summary>
	/// Added to the ground hit height for points on open ground, and passed to the net's placement
	/// info mode.
	/// </summary>
	private float m_elevation;

	/// <summary>
	/// The ray is captured on the main thread by OnToolLateUpdate, so SimulationStep can read the
	/// cursor without touching Camera or Input itself.
	/// </summary>
	private Ray m_mouseRay;

	private float m_mouseRayLength;

	private bool m_mouseRayValid;

	public NetInfo Prefab
	{
		get { return m_prefab; }
		// Setting a net drops any placed points, so the next click starts a new piece with that
		// net.
		set
		{
			m_prefab = value;
			m_controlPointCount = 0;
		}
	}

	protected override void OnEnable()
	{
		base.OnEnable();
		m_controlPointCount = 0;
		m_buildErrors = ToolErrors.Pending;
		ToolCursor = (m_mode == Mode.Upgrade) ? m_upgradeCursor : m_placementCursor;
	}

	protected override void OnDisable()
	{
		ToolCursor = null;
		m_controlPointCount = 0;
		base.OnDisable();
	}

	/// <summary>
	/// A left click queues AddPoint and a right click queues RemovePoint on the simulation thread.
	/// Other buttons, clicks over the UI, and clicks with no net set do nothing.
	/// </summary>
	protected override void OnToolGUI(Event e)
	{
		if (m_toolController.IsInsideUI || e.type != EventType.MouseDown || (object)m_prefab == null)
		{
			return;
		}
		if (e.button == 0)
		{
			Singleton<SimulationManager>.instance.AddAction(AddPoint());
		}
		else if (e.button == 1)
		{
			Singleton<SimulationManager>.instance.AddAction(RemovePoint());
		}
	}

	protected override void OnToolUpdate()
	{
		if ((object)m_prefab == null)
		{
			return;
		}
		ShowToolInfo(!m_toolController.IsInsideUI && m_hoverValid, null, m_hoverPoint.m_position);
	}

	protected override void OnToolLateUpdate()
	{
		if ((object)m_prefab == null)
		{
			return;
		}
		// Without a main camera, the previous ray is kept; the ray is only marked invalid when the
		// cursor is over the UI or hidden.
		Camera camera = Camera.main;
		if ((object)camera != null)
		{
			m_mouseRay = camera.ScreenPointToRay(Input.mousePosition);
			m_mouseRayLength = camera.farClipPlane;
		}
		m_mouseRayValid = !m_toolController.IsInsideUI && Cursor.visible;
		InfoManager.InfoMode mode;
		InfoManager.SubInfoMode subMode;
		m_prefab.m_netAI.GetPlacementInfoMode(out mode, out subMode, m_elevation);
		ForceInfoMode(mode, subMode);
	}

	/// <summary>
	/// Runs on the simulation thread. It refreshes the hover point, and once a start exists it
	/// measures the piece to the hover point without building it.
	/// </summary>
	public override void SimulationStep()
	{
		NetInfo prefab = m_prefab;
		if ((object)prefab == null || !m_mouseRayValid)
		{
			m_hoverValid = false;
			return;
		}
		ControlPoint point;
		m_hoverValid = MakeControlPoint(m_mouseRay, m_mouseRayLength, prefab, false, NetNode.Flags.None, NetSegment.Flags.None, Building.Flags.All, m_elevation, true, out point);
		if (!m_hoverValid)
		{
			m_buildErrors = ToolErrors.RaycastFailed;
			return;
		}
		m_hoverPoint = point;
		// With no start placed there is no piece to check, so a valid hover point alone counts as
		// buildable.
		if (m_controlPointCount == 0)
		{
			m_buildErrors = ToolErrors.None;
			return;
		}
		// A test run of the piece the next click would build.
		ControlPoint start = m_controlPoints[0];
		ControlPoint middle;
		ControlPoint end;
		GetPiece(point, out middle, out end);
		ushort node;
		ushort segment;
		int cost;
		int productionRate;
		// With test true, CreateNode returns before making anything but still fills
		// m_nodePositionsSimulation. needMoney true lets a lack of funds show up here as
		// NotEnoughMoney.
		m_buildErrors = CreateNode(prefab, start, middle, end, m_nodePositionsSimulation, 1000, true, false, true, true, false, false, 0, out node, out segment, out cost, out productionRate);
		m_constructionCost = cost;
	}

	public override ToolErrors GetErrors()
	{
		return m_buildErrors;
	}

	// The middle and end of the piece from the placed points to the given end point.
	private void GetPiece(ControlPoint endPoint, out ControlPoint middle, out ControlPoint end)
	{
		ControlPoint start = m_controlPoints[0];
		bool curved = (m_mode == Mode.Curved || m_mode == Mode.Freeform) && m_controlPointCount >= 2;
		middle = curved ? m_controlPoints[1] : endPoint;
		if (!curved)
		{
			middle.m_position = (start.m_position + endPoint.m_position) * 0.5f;
		}
		middle.m_direction = VectorUtils.NormalizeXZ(middle.m_position - start.m_position);
		end = endPoint;
		end.m_direction = VectorUtils.NormalizeXZ(end.m_position - middle.m_position);
	}

	private IEnumerator AddPoint()
	{
		if (m_hoverValid && (object)m_prefab != null)
		{
			bool curved = m_mode == Mode.Curved || m_mode == Mode.Freeform;
			// The first click sets the start, and in curved modes the second sets the middle.
			// Later clicks build the piece.
			if (m_controlPointCount == 0 || (curved && m_controlPointCount == 1))
			{
				m_controlPoints[m_controlPointCount++] = m_hoverPoint;
			}
			else if (m_buildErrors == ToolErrors.None)
			{
				ControlPoint middle;
				ControlPoint end;
				GetPiece(m_hoverPoint, out middle, out end);
				ushort node;
				ushort segment;
				int cost;
				int productionRate;
				if (CreateNode(m_prefab, m_controlPoints[0], middle, end, m_nodePositionsSimulation, 1000, false, false, true, true, false, false, 0, out node, out segment, out cost, out productionRate) == ToolErrors.None)
				{
					// The end of the built piece starts the next one.
					end.m_node = node;
					// The end now sits on a node. Clearing the segment makes the next piece reuse
					// that node instead of splitting a segment again.
					end.m_segment = 0;
					m_controlPoints[0] = end;
					m_controlPointCount = 1;
				}
			}
		}
		yield return 0;
	}

	/// <summary>
	/// Steps back one point: from two points only the middle is dropped. With none placed, nothing
	/// changes.
	/// </summary>
	private IEnumerator RemovePoint()
	{
		if (m_controlPointCount > 0)
		{
			m_controlPointCount--;
		}
		yield return 0;
	}

	public override void RenderOverlay(RenderManager.CameraInfo cameraInfo)
	{
		if ((object)m_prefab == null || !m_hoverValid)
		{
			base.RenderOverlay(cameraInfo);
			return;
		}
		// The colour switches to the error colour only for errors in ToolErrors.VisibleErrors.
		Color color = GetToolColor(false, (m_buildErrors & ToolErrors.VisibleErrors) != ToolErrors.None);
		OverlayEffect overlay = Singleton<RenderManager>.instance.OverlayEffect;
		for (int i = 0; i < m_controlPointCount; i++)
		{
			Vector3 position = m_controlPoints[i].m_position;
			overlay.DrawCircle(cameraInfo, color, position, m_prefab.m_halfWidth * 2f, position.y - 100f, position.y + 100f, false, true);
		}
		Vector3 hover = m_hoverPoint.m_position;
		overlay.DrawCircle(cameraInfo, color, hover, m_prefab.m_halfWidth * 2f, hover.y - 100f, hover.y + 100f, false, true);
		if (m_controlPointCount != 0)
		{
			// The preview strip runs straight from the start to the hover point, even in curved
			// modes.
			DrawStrip(cameraInfo, color, m_controlPoints[0].m_position, hover, m_prefab.m_halfWidth);
		}
		base.RenderOverlay(cameraInfo);
	}

	private static void DrawStrip(RenderManager.CameraInfo cameraInfo, Color color, Vector3 a, Vector3 b, float halfWidth)
	{
		// The cross product with up gives a horizontal sideways vector. Example: a (0,0,0), b
		// (10,0,0) and half width 4 give side (0,0,4), so the corners are (0,0,-4), (0,0,4),
		// (10,0,4) and (10,0,-4). When a equals b, the side is zero and the quad collapses to a
		// line.
		Vector3 side = Vector3.Cross(b - a, Vector3.up).normalized * halfWidth;
		Quad3 quad = new Quad3(a - side, a + side, b + side, b - side);
		Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
		Singleton<RenderManager>.instance.OverlayEffect.DrawQuad(cameraInfo, color, quad, Mathf.Min(a.y, b.y) - 100f, Mathf.Max(a.y, b.y) + 100f, false, true);
	}

	// Outlines an existing segment: important ones (those the current action changes) in the
	// first colour.
	public static void RenderOverlay(RenderManager.CameraInfo cameraInfo, ref NetSegment segment, Color importantColor, Color nonImportantColor)
	{
		NetInfo info = segment.Info;
		if ((object)info == null)
		{
			return;
		}
		NetManager netManager = Singleton<NetManager>.instance;
		Vector3 a = netManager.m_nodes.m_buffer[segment.m_startNode].m_position;
		Vector3 b = netManager.m_nodes.m_buffer[segment.m_endNode].m_position;
		// Untouchable segments get the non-important colour. The strip joins the two node
		// positions straight and does not follow the curve.
		Color color = ((segment.m_flags & NetSegment.Flags.Untouchable) == NetSegment.Flags.None) ? importantColor : nonImportantColor;
		DrawStrip(cameraInfo, color, a, b, info.m_halfWidth);
	}

	// Marks a segment that the current action would remove.
	public static void RenderBulldozeNotification(RenderManager.CameraInfo cameraInfo, ref NetSegment segment)
	{
		NetInfo info = segment.Info;
		// Returns without drawing when the net is missing or no ToolManager exists, since the
		// error colour comes from the ToolManager's properties.
		if ((object)info == null || !Singleton<ToolManager>.exists)
		{
			return;
		}
		Vector3 position = segment.m_middlePosition;
		Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
		Singleton<RenderManager>.instance.OverlayEffect.DrawCircle(cameraInfo, Singleton<ToolManager>.instance.m_properties.m_errorColor, position, info.m_halfWidth * 2f, position.y - 100f, position.y + 100f, false, true);
	}

	// A control point under the ray: a node or segment of the same kind of net when one is hit,
	// else open ground at the given elevation.
	public static bool MakeControlPoint(Ray ray, float rayLength, NetInfo info, bool ownerRequired, NetNode.Flags ignoreNodeFlags, NetSegment.Flags ignoreSegmentFlags, Building.Flags ignoreBuildingFlags, float elevation, bool tunnels, out ControlPoint p)
	{
		p = default(ControlPoint);
		RaycastInput input = new RaycastInput(ray, rayLength);
		// The raycast only hits nets of the same service, sub-service and layer as the net being
		// placed.
		input.m_netService = new RaycastService(info.m_class.m_service, info.m_class.m_subService, info.m_class.m_layer);
		input.m_ignoreNodeFlags = ignoreNodeFlags;
		input.m_ignoreSegmentFlags = ignoreSegmentFlags;
		RaycastOutput output;
		if (!RayCast(input, out output))
		{
			return false;
		}
		NetManager netManager = Singleton<NetManager>.instance;
		p.m_elevation = elevation;
		// A hit node wins over a hit segment. On a segment, the point is moved onto the segment's
		// curve. Only on open ground is the elevation added to the height.
		if (output.m_netNode != 0)
		{
			p.m_node = output.m_netNode;
			p.m_position = netManager.m_nodes.m_buffer[output.m_netNode].m_position;
		}
		else if (output.m_netSegment != 0)
		{
			p.m_segment = output.m_netSegment;
			p.m_position = netManager.m_segments.m_buffer[output.m_netSegment].GetClosestPosition(output.m_hitPos);
		}
		else
		{
			p.m_position = output.m_hitPos;
			p.m_position.y += elevation;
		}
		return true;
	}

	public static ToolErrors CreateNode(NetInfo info, ControlPoint startPoint, ControlPoint middlePoint, ControlPoint endPoint, FastList<NodePosition> nodeBuffer, int maxSegments, bool test, bool visualize, bool autoFix, bool needMoney, bool invert, bool switchDir, ushort relocateBuildingID, out ushort node, out ushort segment, out int cost, out int productionRate)
	{
		ushort firstNode;
		// Tests without the separate end check, and drops the first node.
		return CreateNode(info, startPoint, middlePoint, endPoint, nodeBuffer, maxSegments, test, false, visualize, autoFix, needMoney, invert, switchDir, relocateBuildingID, out firstNode, out node, out segment, out cost, out productionRate);
	}

	// Builds (or with test only checks) the piece from start over middle to end. With maxSegments
	// 0 only the start node is made. Existing nodes at the ends are reused. The node positions
	// along the piece go to nodeBuffer.
	public static ToolErrors CreateNode(NetInfo info, ControlPoint startPoint, ControlPoint middlePoint, ControlPoint endPoint, FastList<NodePosition> nodeBuffer, int maxSegments, bool test, bool testEnds, bool visualize, bool autoFix, bool needMoney, bool invert, bool switchDir, ushort relocateBuildingID, out ushort firstNode, out ushort lastNode, out ushort segment, out int cost, out int productionRate)
	{
		firstNode = 0;
		lastNode = 0;
		segment = 0;
		cost = 0;
		productionRate = 0;
		NetManager netManager = Singleton<NetManager>.instance;
		// The buffer is cleared on each call, so after a split it holds the positions of the last
		// half built.
		nodeBuffer.Clear();
		ToolErrors errors = ToolErrors.None;
		Bezier3 bezier = default(Bezier3);
		float length = 0f;
		// Single means only one node. Example: ends at (0,0,0) and (0.5,0,0.5) are 0.5 apart
		// squared in XZ, below 1, so only the start node is placed and the cost stays 0.
		bool single = maxSegments == 0 || (startPoint.m_node != 0 && startPoint.m_node == endPoint.m_node) || VectorUtils.LengthSqrXZ(endPoint.m_position - startPoint.m_position) < 1f;
		if (!single)
		{
			BuildingInfo ownerBuilding;
			Vector3 ownerPosition;
			Vector3 ownerDirection;
			// The net's AI may adjust the three control points through ref before the curve is
			// taken from them.
			errors |= info.m_netAI.CheckBuildPosition(test, visualize, false, autoFix, ref startPoint, ref middlePoint, ref endPoint, out ownerBuilding, out ownerPosition, out ownerDirection, out productionRate);
			ToolErrors infoErrors = ToolErrors.None;
			// The piece's curve, as the segment built from it takes it.
			bezier.a = startPoint.m_position;
			bezier.d = endPoint.m_position;
			// The end direction is negated because CalculateMiddlePoints expects each node's
			// direction to point into the segment.
			NetSegment.CalculateMiddlePoints(bezier.a, middlePoint.m_direction, bezier.d, -endPoint.m_direction, true, true, out bezier.b, out bezier.c);
			length = bezier.Length(1f, 8);
			// The last flag before infoErrors is true when the piece bends (dot below 0.999). A
			// non-null result replaces info for the cost, the nodes and the segments.
			NetInfo finalInfo = info.m_netAI.GetInfo(Mathf.Min(startPoint.m_elevation, endPoint.m_elevation), Mathf.Max(startPoint.m_elevation, endPoint.m_elevation), length, false, false, Vector3.Dot(middlePoint.m_direction, endPoint.m_direction) < 0.999f, false, ref infoErrors);
			errors |= infoErrors;
			if ((object)finalInfo != null)
			{
				info = finalInfo;
			}
			// Charged for the curve's length, laid out straight from the start.
			cost = info.m_netAI.GetConstructionCost(bezier.a, bezier.a + VectorUtils.NormalizeXZ(bezier.d - bezier.a) * length, startPoint.m_elevation, endPoint.m_elevation);
		}
		if (!netManager.CheckLimits())
		{
			errors |= ToolErrors.TooManyObjects;
		}
		// In game mode this only checks that the construction cost can be paid; FetchResource
		// below does the charging.
		if (needMoney && cost != 0 && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None && Singleton<EconomyManager>.instance.PeekResource(EconomyManager.Resource.Construction, cost) != cost)
		{
			errors |= ToolErrors.NotEnoughMoney;
		}
		NodePosition startPosition = default(NodePosition);
		startPosition.m_position = startPoint.m_position;
		startPosition.m_direction = middlePoint.m_direction;
		startPosition.m_nodeInfo = info;
		startPosition.m_elevation = startPoint.m_elevation;
		nodeBuffer.Add(startPosition);
		if (!single)
		{
			// A piece longer than two zone blocks cover (128 units) is laid as the fewest equal
			// pieces along its curve that are no longer, each ending in its own node.
			int pieces = Mathf.Min(Mathf.CeilToInt(length / 128f), maxSegments);
			// Example: a length of 300 gives ceil(300/128) = 3 pieces. Nodes are placed at curve
			// distances of 100 and 200 with elevations lerped by 1/3 and 2/3. With maxSegments 1,
			// no inner nodes are added.
			float travel = 0f;
			for (int i = 1; i < pieces; i++)
			{
				travel = bezier.Travel(travel, length / pieces);
				NodePosition position = default(NodePosition);
				position.m_position = bezier.Position(travel);
				position.m_direction = VectorUtils.NormalizeXZ(bezier.Tangent(travel));
				position.m_nodeInfo = info;
				position.m_elevation = Mathf.Lerp(startPoint.m_elevation, endPoint.m_elevation, (float)i / pieces);
				// Inner nodes sit at terrain height plus their elevation, while the two ends keep
				// their given positions.
				position.m_position.y = NetSegment.SampleTerrainHeight(info, position.m_position, false, position.m_elevation);
				nodeBuffer.Add(position);
			}
			NodePosition endPosition = default(NodePosition);
			endPosition.m_position = endPoint.m_position;
			endPosition.m_direction = endPoint.m_direction;
			endPosition.m_nodeInfo = info;
			endPosition.m_elevation = endPoint.m_elevation;
			nodeBuffer.Add(endPosition);
		}
		// Test runs and failed checks stop here, before anything is charged or built, but with
		// nodeBuffer already filled for previews.
		if (test || errors != ToolErrors.None)
		{
			return errors;
		}
		if (needMoney && cost != 0 && (Singleton<ToolManager>.instance.m_properties.m_mode & ItemClass.Availability.Game) != ItemClass.Availability.None && Singleton<EconomyManager>.instance.FetchResource(EconomyManager.Resource.Construction, cost, info.m_class) != cost)
		{
			return ToolErrors.NotEnoughMoney;
		}
		// A piece drawn across a segment of its layer is joined to it: the segment is cut at the
		// crossing and the piece is built in two through the node made there.
		float t = 1f;
		// The recursive calls pass maxSegments minus 1 and needMoney false: the whole piece is
		// already paid for, and each level of crossings uses up one step of the limit.
		ushort crossed = (single || maxSegments < 2) ? (ushort)0 : FindCrossing(info, bezier, startPoint, endPoint, out t);
		if (crossed != 0)
		{
			ControlPoint crossing = default(ControlPoint);
			crossing.m_node = SplitSegment(crossed, bezier.Position(t));
			crossing.m_position = netManager.m_nodes.m_buffer[crossing.m_node].m_position;
			crossing.m_direction = VectorUtils.NormalizeXZ(bezier.Tangent(t));
			// t is the curve parameter, not the fraction of the length, so the elevation is lerped
			// by the parameter.
			crossing.m_elevation = Mathf.Lerp(startPoint.m_elevation, endPoint.m_elevation, t);
			ControlPoint middle = middlePoint;
			ushort node;
			int pieceCost;
			// The first half ends at the crossing node and sets firstNode.
			ToolErrors pieceErrors = CreateNode(info, startPoint, middle, crossing, nodeBuffer, maxSegments - 1, false, false, visualize, autoFix, false, invert, switchDir, relocateBuildingID, out firstNode, out node, out segment, out pieceCost, out productionRate);
			if (pieceErrors != ToolErrors.None)
			{
				return pieceErrors;
			}
			middle.m_direction = crossing.m_direction;
			// The second half starts at the crossing node. FindCrossing skips segments at that
			// node, so the split halves are not found again. lastNode and segment come from this
			// half.
			return CreateNode(info, crossing, middle, endPoint, nodeBuffer, maxSegments - 1, false, false, visualize, autoFix, false, invert, switchDir, relocateBuildingID, out node, out lastNode, out segment, out pieceCost, out productionRate);
		}
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		firstNode = startPoint.m_node;
		// A start lying on a segment splits it. If the split gives 0 (the segment is gone or
		// untouchable), a free node is made instead.
		if (firstNode == 0 && startPoint.m_segment != 0)
		{
			firstNode = SplitSegment(startPoint.m_segment, startPoint.m_position);
		}
		if (firstNode == 0 && !netManager.CreateNode(out firstNode, ref simulationManager.m_randomizer, info, startPoint.m_position, simulationManager.m_currentBuildIndex))
		{
			return ToolErrors.TooManyObjects;
		}
		if (single)
		{
			lastNode = firstNode;
			// A single node still uses up a build index.
			simulationManager.m_currentBuildIndex++;
			return ToolErrors.None;
		}
		lastNode = endPoint.m_node;
		if (lastNode == 0 && endPoint.m_segment != 0)
		{
			lastNode = SplitSegment(endPoint.m_segment, endPoint.m_position);
		}
		if (lastNode == 0 && !netManager.CreateNode(out lastNode, ref simulationManager.m_randomizer, info, endPoint.m_position, simulationManager.m_currentBuildIndex))
		{
			return ToolErrors.TooManyObjects;
		}
		// The piece's nodes in nodeBuffer's order, those between its ends made here.
		ushort[] nodes = new ushort[nodeBuffer.m_size];
		nodes[0] = firstNode;
		nodes[nodes.Length - 1] = lastNode;
		for (int i = 1; i < nodes.Length - 1; i++)
		{
			if (!netManager.CreateNode(out nodes[i], ref simulationManager.m_randomizer, info, nodeBuffer.m_buffer[i].m_position, simulationManager.m_currentBuildIndex))
			{
				return ToolErrors.TooManyObjects;
			}
		}
		// Each consecutive node pair gets a segment. The end direction is negated so that both
		// directions point into the segment; segment ends as the last one made.
		for (int i = 1; i < nodes.Length; i++)
		{
			ushort pieceStart = nodes[i - 1];
			ushort pieceEnd = nodes[i];
			Vector3 startDirection = nodeBuffer.m_buffer[i - 1].m_direction;
			Vector3 endDirection = -nodeBuffer.m_buffer[i].m_direction;
			// switchDir builds each segment from the later node back to the earlier one. The
			// returned first and last nodes are swapped below to match.
			if (switchDir)
			{
				ushort swap = pieceStart;
				pieceStart = pieceEnd;
				pieceEnd = swap;
				Vector3 swapDirection = startDirection;
				startDirection = endDirection;
				endDirection = swapDirection;
			}
			if (!netManager.CreateSegment(out segment, ref simulationManager.m_randomizer, info, pieceStart, pieceEnd, startDirection, endDirection, simulationManager.m_currentBuildIndex, simulationManager.m_currentBuildIndex, invert))
			{
				return ToolErrors.TooManyObjects;
			}
		}
		if (switchDir)
		{
			firstNode = nodes[nodes.Length - 1];
			lastNode = nodes[0];
		}
		// Every node and segment of the piece shares one build index.
		simulationManager.m_currentBuildIndex++;
		return ToolErrors.None;
	}

	// The segment of the piece's layer whose curve the piece's curve crosses first, and where along
	// the piece (t); segments at the piece's ends, those of buildings and those the net may cross
	// aside.
	private static ushort FindCrossing(NetInfo info, Bezier3 bezier, ControlPoint startPoint, ControlPoint endPoint, out float t)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		ushort crossed = 0;
		t = 1f;
		// Slot 0 is not a segment id, so the scan starts at 1.
		for (int i = 1; i < netManager.m_segments.m_size; i++)
		{
			NetSegment data = netManager.m_segments.m_buffer[i];
			NetInfo other = data.Info;
			if ((data.m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted | NetSegment.Flags.Untouchable)) != NetSegment.Flags.Created || (object)other == null || (other.m_class.m_layer & info.m_class.m_layer) == ItemClass.Layer.None || info.m_netAI.CanIntersect(other) || i == startPoint.m_segment || i == endPoint.m_segment || data.m_startNode == startPoint.m_node || data.m_startNode == endPoint.m_node || data.m_endNode == startPoint.m_node || data.m_endNode == endPoint.m_node)
			{
				continue;
			}
			Bezier3 curve = default(Bezier3);
			curve.a = netManager.m_nodes.m_buffer[data.m_startNode].m_position;
			curve.d = netManager.m_nodes.m_buffer[data.m_endNode].m_position;
			NetSegment.CalculateMiddlePoints(curve.a, data.m_startDirection, curve.d, data.m_endDirection, true, true, out curve.b, out curve.c);
			// Each curve is approximated by 8 straight pieces in XZ, so each segment takes 64 line
			// tests.
			for (int j = 0; j < 8; j++)
			{
				for (int k = 0; k < 8; k++)
				{
					float u;
					float v;
					// u is the fraction along the piece's j-th line, so (j + u) / 8 is the curve
					// parameter. Example: j = 2 and u = 0.5 give t = 0.3125. Only hits within both
					// lines and before the best t so far are kept, so the crossing nearest the
					// start wins.
					if (Line2.Intersect(VectorUtils.XZ(bezier.Position(j / 8f)), VectorUtils.XZ(bezier.Position((j + 1) / 8f)), VectorUtils.XZ(curve.Position(k / 8f)), VectorUtils.XZ(curve.Position((k + 1) / 8f)), out u, out v) && u >= 0f && u <= 1f && v >= 0f && v <= 1f && (j + u) / 8f < t)
					{
						t = (j + u) / 8f;
						crossed = (ushort)i;
					}
				}
			}
		}
		return crossed;
	}

	// A piece that starts or ends on a segment joins it there: the segment is cut in two at a new
	// node, which is returned (0 when the segment is gone, belongs to a building, or no node can
	// be made).
	private static ushort SplitSegment(ushort segment, Vector3 position)
	{
		NetManager netManager = Singleton<NetManager>.instance;
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		NetSegment data = netManager.m_segments.m_buffer[segment];
		NetInfo info = data.Info;
		ushort node;
		// Only a created segment that is not untouchable can be cut.
		if ((data.m_flags & (NetSegment.Flags.Created | NetSegment.Flags.Untouchable)) != NetSegment.Flags.Created || (object)info == null)
		{
			return 0;
		}
		Vector3 closest;
		Vector3 direction;
		data.GetClosestPositionAndDirection(position, out closest, out direction);
		if (!netManager.CreateNode(out node, ref simulationManager.m_randomizer, info, closest, simulationManager.m_currentBuildIndex))
		{
			return 0;
		}
		bool invert = (data.m_flags & NetSegment.Flags.Invert) != NetSegment.Flags.None;
		// The custom name is fetched while the segment still exists, so both halves can take it.
		string name = ((data.m_flags & NetSegment.Flags.CustomName) != NetSegment.Flags.None) ? netManager.GetSegmentName(segment) : null;
		netManager.ReleaseSegment(segment, true);
		ushort[] halves = new ushort[2];
		// The first half ends at the new node with the tangent reversed, so it points back into
		// that half. The halves keep the old build index and the invert flag, and get the current
		// build index as their modified index.
		netManager.CreateSegment(out halves[0], ref simulationManager.m_randomizer, info, data.m_startNode, node, data.m_startDirection, -direction, data.m_buildIndex, simulationManager.m_currentBuildIndex, invert);
		netManager.CreateSegment(out halves[1], ref simulationManager.m_randomizer, info, node, data.m_endNode, direction, data.m_endDirection, data.m_buildIndex, simulationManager.m_currentBuildIndex, invert);
		// Both halves keep the road's name.
		for (int i = 0; i < halves.Length; i++)
		{
			netManager.m_segments.m_buffer[halves[i]].m_nameSeed = data.m_nameSeed;
			if (name != null)
			{
				netManager.SetSegmentNameImpl(halves[i], name);
			}
		}
		return node;
	}
}
