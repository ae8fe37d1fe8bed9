/*
 * Simulates water supply, sewage and heating over pipe networks and over a 256 by 256 grid of
 * ground cells, and answers callers asking whether a world position or pipe node can draw from or
 * push into those networks. Each 256-frame cycle runs in two halves. Frames 0 to 127 sweep the
 * nodes and the grid rows: they publish last cycle's results and turn the pressure gathered by the
 * TryDump/TryFetch methods into pulse groups and queued pulse units. Frames 128 to 255 drain those
 * ring-buffer queues, spreading group pressure into nearby cells and along connected segments, and
 * merge groups that meet. At frame 255 the merged groups hand leftover pressure back to their
 * nodes as extra pressure, which the node methods spend during the next cycle. UpdateGrid rebuilds
 * cell conductivity from pipe segments, UpdateTexture encodes the nearest segment of each cell
 * into a texture for the map views, and Data writes and reads all of this state.
 */
using System;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.IO;
using ICities;
using UnityEngine;
using Math = System.Math;

/// <summary>
/// All simulation state lives in this one instance, which Data reaches through
/// Singleton&lt;WaterManager&gt;.instance. Locking m_waterGrid with Monitor guards only the
/// m_modified* rectangle that AreaModified grows and UpdateTexture consumes. It does not guard the
/// grid cells themselves.
/// </summary>
public class WaterManager : SimulationManagerBase<WaterManager, WaterProperties>, ISimulationManager, IRenderableManager
{
	/// <summary>
	/// World units per grid cell. Grid coordinates come from world / 38.25 + 128, so world 0 falls
	/// in cell 128 and the 256 cells span 9792 units centred on the origin. For example, world x =
	/// -50 gives -1.307 + 128 = 126.69, which truncates to cell 126.
	/// </summary>
	public const float WATERGRID_CELL_SIZE = 38.25f;
	public const int WATERGRID_RESOLUTION = 256;
	/// <summary>
	/// Each pulse-group array has this many slots. The node sweep stops creating groups once a
	/// count reaches it, so nodes past the limit get no group for that cycle.
	/// </summary>
	public const int MAX_PULSE_GROUPS = 1024;
	/// <summary>
	/// Minimum conductivity a cell needs before ConductXToCell will queue it into a pulse group.
	/// The grid search in the fetch, dump and check methods only needs a non-zero value before it
	/// looks at neighbour cells. UpdateGrid maps distance to conductivity so that 96 is reached at
	/// roughly 90 world units from a pipe.
	/// </summary>
	public const int CONDUCTIVITY_LIMIT = 96;

	/// <summary>
	/// Per-node water state indexed by net node id, with 32768 slots. Unity does not serialize it;
	/// Data writes and reads each field explicitly.
	/// </summary>
	[NonSerialized]
	public WaterManager.Node[] m_nodeData;

	/// <summary>
	/// Flat 256 by 256 grid indexed as z * WATERGRID_RESOLUTION + x. It also serves as the lock
	/// object for the modified rectangle.
	/// </summary>
	private WaterManager.Cell[] m_waterGrid;
	/// <summary>
	/// Pulse groups for each network. A group holds the pressure pool that spreads from one source
	/// node. Each count field below says how many entries are live in the current cycle.
	/// </summary>
	private WaterManager.PulseGroup[] m_waterPulseGroups;
	private WaterManager.PulseGroup[] m_sewagePulseGroups;
	private WaterManager.PulseGroup[] m_heatingPulseGroups;
	/// <summary>
	/// Ring-buffer queues of pulse units waiting to spread. Start equal to End means the queue is
	/// empty, and both indices wrap to 0 on reaching the array length.
	/// </summary>
	private WaterManager.PulseUnit[] m_waterPulseUnits;
	private WaterManager.PulseUnit[] m_sewagePulseUnits;
	private WaterManager.PulseUnit[] m_heatingPulseUnits;
	private Texture2D m_waterTexture;
	private int m_waterPulseGroupCount;
	private int m_waterPulseUnitStart;
	private int m_waterPulseUnitEnd;
	private int m_sewagePulseGroupCount;
	private int m_sewagePulseUnitStart;
	private int m_sewagePulseUnitEnd;
	private int m_heatingPulseGroupCount;
	private int m_heatingPulseUnitStart;
	private int m_heatingPulseUnitEnd;
	/// <summary>
	/// Progress counter for the spreading half of the cycle. It is compared against a share of
	/// m_conductiveCells so the work spreads over frames 128 to 255.
	/// </summary>
	private int m_processedCells;
	/// <summary>
	/// Work estimate built during the sweep: 2 for each water-service pipe node and 2 for each cell
	/// at or above CONDUCTIVITY_LIMIT.
	/// </summary>
	private int m_conductiveCells;
	/// <summary>
	/// Set whenever a Conduct* call or the frame-0 reset queues something new. It tells the
	/// spreading loop that another pass may find work.
	/// </summary>
	private bool m_canContinue;
	/// <summary>
	/// Set by Deserialize when the data lacks closest-segment fields, so UpdateData rebuilds the
	/// whole grid.
	/// </summary>
	private bool m_refreshGrid;
	/// <summary>
	/// Dirty rectangle in cell coordinates awaiting a texture redraw. UpdateTexture resets it to
	/// 10000 / -10000 so that X2 &lt; X1 reads as empty and any AreaModified call replaces it.
	/// </summary>
	private int m_modifiedX1;
	private int m_modifiedZ1;
	private int m_modifiedX2;
	private int m_modifiedZ2;
	private bool m_waterMapVisible;
	private bool m_heatingMapVisible;
	/// <summary>
	/// Records which segment set the texture currently encodes. Switching between the water and
	/// heating maps makes every texel stale, so the setters then mark the full grid modified.
	/// </summary>
	private bool m_lastMapWasHeating;
	private Camera m_undergroundCamera;

	public BuildingTypeGuide m_drainPipeMissingGuide;
	public BuildingTypeGuide m_waterPumpMissingGuide;

	public bool WaterMapVisible
	{
		get
		{
			return this.m_waterMapVisible;
		}
		set
		{
			if (this.m_waterMapVisible != value)
			{
				// The texture still holds heating segments, so all 256 by 256 texels must be
				// redrawn before the water view is correct.
				if (value && this.m_lastMapWasHeating)
				{
					this.AreaModified(0, 0, 255, 255);
					this.m_lastMapWasHeating = false;
				}
				this.m_waterMapVisible = value;
				this.UpdateWaterMapping();
			}
		}
	}

	public bool HeatingMapVisible
	{
		get
		{
			return this.m_heatingMapVisible;
		}
		set
		{
			if (this.m_heatingMapVisible != value)
			{
				// Mirror of the water setter: coming from the water encoding requires a full
				// redraw.
				if (value && !this.m_lastMapWasHeating)
				{
					this.AreaModified(0, 0, 255, 255);
					this.m_lastMapWasHeating = true;
				}
				this.m_heatingMapVisible = value;
				this.UpdateWaterMapping();
			}
		}
	}

	protected override void Awake()
	{
		base.Awake();
		// 65536 cells is 256 × 256. The pulse-unit queues and m_nodeData use 32768 entries, one
		// per net node slot.
		this.m_waterGrid = new WaterManager.Cell[65536];
		this.m_waterPulseGroups = new WaterManager.PulseGroup[MAX_PULSE_GROUPS];
		this.m_sewagePulseGroups = new WaterManager.PulseGroup[MAX_PULSE_GROUPS];
		this.m_heatingPulseGroups = new WaterManager.PulseGroup[MAX_PULSE_GROUPS];
		this.m_waterPulseUnits = new WaterManager.PulseUnit[32768];
		this.m_sewagePulseUnits = new WaterManager.PulseUnit[32768];
		this.m_heatingPulseUnits = new WaterManager.PulseUnit[32768];
		this.m_nodeData = new WaterManager.Node[32768];
		// The last constructor argument requests linear colour space, and no mip chain is built.
		// Point filtering and clamping keep each texel a distinct cell with no blending into its
		// neighbours.
		this.m_waterTexture = new Texture2D(WATERGRID_RESOLUTION, WATERGRID_RESOLUTION, TextureFormat.RGBA32, false, true);
		this.m_waterTexture.filterMode = FilterMode.Point;
		this.m_waterTexture.wrapMode = TextureWrapMode.Clamp;
		// Published globally so any shader can sample it as _WaterTexture. The mapping vector is
		// set right after.
		Shader.SetGlobalTexture("_WaterTexture", this.m_waterTexture);
		this.UpdateWaterMapping();
		// Starts with the full grid marked dirty, so the first frame with a map visible fills the
		// whole texture.
		this.m_modifiedX1 = 0;
		this.m_modifiedZ1 = 0;
		this.m_modifiedX2 = 255;
		this.m_modifiedZ2 = 255;
	}

	private void OnDestroy()
	{
		if (this.m_waterTexture != null)
		{
			UnityEngine.Object.Destroy(this.m_waterTexture);
			this.m_waterTexture = null;
		}
	}

	public override void InitializeProperties(WaterProperties properties)
	{
		base.InitializeProperties(properties);
		// Without an object tagged UndergroundView the camera stays null, and UpdateWaterMapping
		// then only sets the shader vector.
		GameObject undergroundView = GameObject.FindGameObjectWithTag("UndergroundView");
		if (undergroundView != null)
		{
			this.m_undergroundCamera = undergroundView.GetComponent<Camera>();
		}
	}

	public override void DestroyProperties(WaterProperties properties)
	{
		// Another properties object may be in use by now; the camera is cleared only when this
		// manager's own properties are being destroyed.
		if (this.m_properties == properties)
		{
			this.m_undergroundCamera = null;
		}
		base.DestroyProperties(properties);
	}

	private void UpdateWaterMapping()
	{
		if (this.m_undergroundCamera != null)
		{
			if (this.m_waterMapVisible || this.m_heatingMapVisible)
			{
				// Either map shows the pipe layer in the underground camera; with both maps hidden
				// the layer bit is cleared again.
				this.m_undergroundCamera.cullingMask |= 1 << LayerMask.NameToLayer("WaterPipes");
			}
			else
			{
				this.m_undergroundCamera.cullingMask &= ~(1 << LayerMask.NameToLayer("WaterPipes"));
			}
		}
		Vector4 mapping;
		// z equals 1 / (256 × WATERGRID_CELL_SIZE) = 1 / 9792, and w equals 1 /
		// WATERGRID_RESOLUTION = 1 / 256. These tie the vector to the grid's world span and to one
		// texel.
		mapping.z = 0.000102124184f;
		mapping.x = 0.5f;
		mapping.y = 0.5f;
		mapping.w = 0.00390625f;
		Shader.SetGlobalVector("_WaterMapping", mapping);
	}

	protected override void EndRenderingImpl(RenderManager.CameraInfo cameraInfo)
	{
		// Texture updates happen only while a map is shown. Changes made meanwhile stay in the
		// rectangle, so they are drawn once a map appears.
		if (this.m_waterMapVisible || this.m_heatingMapVisible)
		{
			// The rectangle is empty after a reset (X1 = 10000, X2 = -10000), so nothing is
			// redrawn until AreaModified widens it.
			if (this.m_modifiedX2 >= this.m_modifiedX1 && this.m_modifiedZ2 >= this.m_modifiedZ1)
			{
				this.UpdateTexture();
			}
		}
	}

	private void UpdateTexture()
	{
		// Spins until the lock is taken, then copies and resets the rectangle inside try/finally.
		// Any AreaModified call made during the slow pixel loop below starts a fresh rectangle
		// instead of being lost.
		while (!Monitor.TryEnter(this.m_waterGrid, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		int minX;
		int minZ;
		int maxX;
		int maxZ;
		try
		{
			minX = this.m_modifiedX1;
			minZ = this.m_modifiedZ1;
			maxX = this.m_modifiedX2;
			maxZ = this.m_modifiedZ2;
			this.m_modifiedX1 = 10000;
			this.m_modifiedZ1 = 10000;
			this.m_modifiedX2 = -10000;
			this.m_modifiedZ2 = -10000;
		}
		finally
		{
			Monitor.Exit(this.m_waterGrid);
		}
		NetManager netManager = Singleton<NetManager>.instance;
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				WaterManager.Cell cell = this.m_waterGrid[z * WATERGRID_RESOLUTION + x];
				// The water view encodes the water/sewage segment and the heating view the
				// heating-only segment. Only one set fits in the texture at a time.
				ushort segment = this.m_waterMapVisible ? cell.m_closestPipeSegment : cell.m_closestPipeSegment2;
				Color color;
				// Cells without a segment, and the outermost row and column, get all-zero texels.
				if (segment != 0 && x != 0 && z != 0 && x != 255 && z != 255)
				{
					ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
					ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
					Vector3 startPos = netManager.m_nodes.m_buffer[startNode].m_position;
					Vector3 endPos = netManager.m_nodes.m_buffer[endNode].m_position;
					// 0.41830066 is 16 / 38.25, so node positions become sixteenths of a cell, and
					// +2048 (128 × 16) moves the origin to the grid corner. The cell centre in the
					// same units is x * 16 + 8.
					int startX = Mathf.RoundToInt(startPos.x * 0.41830066f) + 2048;
					int startZ = Mathf.RoundToInt(startPos.z * 0.41830066f) + 2048;
					int endX = Mathf.RoundToInt(endPos.x * 0.41830066f) + 2048;
					int endZ = Mathf.RoundToInt(endPos.z * 0.41830066f) + 2048;
					// Each channel holds the offset from the cell centre to an endpoint, biased by
					// 128 and divided by 255. For example, with cell x = 130 (centre 2088) and a
					// start node at world x = 38.25 (2048 + 16 = 2064), r = (2088 - 2064 + 128) /
					// 255 = 152 / 255. Offsets within about ±8 cells stay inside 0 to 1.
					color.r = (float)(x * 16 + 8 - startX + 128) * 0.003921569f;
					color.g = (float)(z * 16 + 8 - startZ + 128) * 0.003921569f;
					color.b = (float)(x * 16 + 8 - endX + 128) * 0.003921569f;
					color.a = (float)(z * 16 + 8 - endZ + 128) * 0.003921569f;
				}
				else
				{
					color.r = 0f;
					color.g = 0f;
					color.b = 0f;
					color.a = 0f;
				}
				this.m_waterTexture.SetPixel(x, z, color);
			}
		}
		// Apply uploads to the GPU once for the whole rectangle rather than once per SetPixel.
		this.m_waterTexture.Apply();
	}

	/// <summary>
	/// Adds water supply at a node and returns how much new production the caller should count.
	/// Pressure returned from last cycle (m_extraWaterPressure) fills the node first, so only the
	/// rest comes from the caller. For example, with rate 100, max 80, cur 0 and extra 30: the
	/// extra fills 30 and the rate drops to 70. Then min(70, 80, 100 - 30) = 70 is added, cur ends
	/// at 100 and 70 is returned. Node 0 is never a source and returns 0.
	/// </summary>
	public int TryDumpWater(ushort node, int rate, int max, byte waterPollution)
	{
		if (node == 0)
		{
			return 0;
		}
		// The node's stored pressure is a ushort. Capping the headroom at 32767 keeps the sums
		// below within range.
		int limit = Mathf.Min(rate, 32767);
		WaterManager.Node data = this.m_nodeData[node];
		if (data.m_extraWaterPressure != 0)
		{
			// Headroom is limit minus what the node already holds this cycle. A negative headroom
			// skips the refill entirely.
			int extra = Mathf.Min(limit - data.m_curWaterPressure, (int)data.m_extraWaterPressure);
			if (extra > 0)
			{
				data.m_curWaterPressure += (ushort)extra;
				data.m_extraWaterPressure -= (ushort)extra;
				rate -= extra;
			}
		}
		// The final amount is bounded by the remaining rate, the caller's max and the remaining
		// headroom, and it never goes below 0.
		rate = Mathf.Max(0, Mathf.Min(Mathf.Min(rate, max), limit - data.m_curWaterPressure));
		data.m_curWaterPressure += (ushort)rate;
		if (rate != 0)
		{
			// Pollution at the node is replaced by the caller's value only when something was
			// actually added. The node's pollution later colours every cell and node its group
			// reaches.
			data.m_pollution = waterPollution;
		}
		// Node is a struct, so the edited copy must be stored back.
		this.m_nodeData[node] = data;
		return rate;
	}

	/// <summary>
	/// Same refill-then-add rule as TryDumpWater, applied to heating pressure. Heating carries no
	/// pollution value.
	/// </summary>
	public int TryDumpHeating(ushort node, int rate, int max)
	{
		if (node == 0)
		{
			return 0;
		}
		int limit = Mathf.Min(rate, 32767);
		WaterManager.Node data = this.m_nodeData[node];
		if (data.m_extraHeatingPressure != 0)
		{
			int extra = Mathf.Min(limit - data.m_curHeatingPressure, (int)data.m_extraHeatingPressure);
			if (extra > 0)
			{
				data.m_curHeatingPressure += (ushort)extra;
				data.m_extraHeatingPressure -= (ushort)extra;
				rate -= extra;
			}
		}
		rate = Mathf.Max(0, Mathf.Min(Mathf.Min(rate, max), limit - data.m_curHeatingPressure));
		data.m_curHeatingPressure += (ushort)rate;
		this.m_nodeData[node] = data;
		return rate;
	}

	/// <summary>
	/// Accepts sewage at a world position into the nearest sewage-carrying pipe cell. It looks at
	/// the position's own cell first and then, at most, the row neighbour, the column neighbour and
	/// the diagonal neighbour on the side of the cell centre the position lies. That is 4 cells at
	/// most, tried in that order, and the first cell that accepts returns its amount.
	/// </summary>
	public int TryDumpSewage(Vector3 pos, int rate, int max)
	{
		// A zero max means nothing can be accepted, so the grid lookup is skipped.
		if (max == 0)
		{
			return 0;
		}
		int x = Mathf.Clamp((int)(pos.x / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(pos.z / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int result = 0;
		if (this.TryDumpSewageImpl(pos, x, z, rate, max, ref result))
		{
			return result;
		}
		// A cell with no conductivity lies beyond every pipe's reach, and so do its neighbours on
		// that side, so the search stops here.
		if (this.m_waterGrid[z * WATERGRID_RESOLUTION + x].m_conductivity == 0)
		{
			return 0;
		}
		// Cell centre in world units. Comparing the position against it picks which neighbours are
		// nearer.
		float centerX = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		float centerZ = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		// Only one of the two row neighbours is tried, the one on the position's side. A position
		// exactly on the centre line tries neither.
		if (pos.z > centerZ && z < 255)
		{
			if (this.TryDumpSewageImpl(pos, x, z + 1, rate, max, ref result))
			{
				return result;
			}
		}
		else if (pos.z < centerZ && z > 0 && this.TryDumpSewageImpl(pos, x, z - 1, rate, max, ref result))
		{
			return result;
		}
		if (pos.x > centerX && x < 255)
		{
			if (this.TryDumpSewageImpl(pos, x + 1, z, rate, max, ref result))
			{
				return result;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.TryDumpSewageImpl(pos, x + 1, z + 1, rate, max, ref result))
				{
					return result;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.TryDumpSewageImpl(pos, x + 1, z - 1, rate, max, ref result))
			{
				return result;
			}
		}
		else if (pos.x < centerX && x > 0)
		{
			if (this.TryDumpSewageImpl(pos, x - 1, z, rate, max, ref result))
			{
				return result;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.TryDumpSewageImpl(pos, x - 1, z + 1, rate, max, ref result))
				{
					return result;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.TryDumpSewageImpl(pos, x - 1, z - 1, rate, max, ref result))
			{
				return result;
			}
		}
		return 0;
	}

	/// <summary>
	/// Accepts into one cell when the cell had sewage service at the last sweep, both end nodes of
	/// its closest pipe carry the Sewage flag, and the position is within 95 units of that segment
	/// (9025 = 95²). Accepting lowers the cell's signed sewage pressure, and the spreading phase
	/// later refills negative pressure from group pressure.
	/// </summary>
	private bool TryDumpSewageImpl(Vector3 pos, int x, int z, int rate, int max, ref int result)
	{
		int index = z * WATERGRID_RESOLUTION + x;
		WaterManager.Cell cell = this.m_waterGrid[index];
		if (cell.m_hasSewage)
		{
			NetManager netManager = Singleton<NetManager>.instance;
			ushort segment = cell.m_closestPipeSegment;
			ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
			ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
			NetNode.Flags startFlags = netManager.m_nodes.m_buffer[startNode].m_flags;
			NetNode.Flags endFlags = netManager.m_nodes.m_buffer[endNode].m_flags;
			// The flags come from UpdateNodeWater. Requiring them on both end nodes means the
			// whole segment was reached by sewage pressure at the last sweep.
			if ((startFlags & endFlags & NetNode.Flags.Sewage) != NetNode.Flags.None)
			{
				Segment2 pipe;
				pipe.a = VectorUtils.XZ(netManager.m_nodes.m_buffer[startNode].m_position);
				pipe.b = VectorUtils.XZ(netManager.m_nodes.m_buffer[endNode].m_position);
				float t;
				if (pipe.DistanceSqr(VectorUtils.XZ(pos), out t) < 9025f)
				{
					// The cap 32768 + current keeps the short from going below -32768. For
					// example, current -32700 allows at most 68 more.
					rate = Mathf.Min(Mathf.Min(rate, max), 32768 + cell.m_currentSewagePressure);
					cell.m_currentSewagePressure -= (short)rate;
					this.m_waterGrid[index] = cell;
					result = rate;
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Sewage intake at a node. It returns only what last cycle delivered to this node
	/// (m_extraSewagePressure) and records the rest of the request as collect pressure for the next
	/// cycle. For example, with rate 50, max 50, extra 20 and collect 0: it returns 20, max drops
	/// to 30 and collect becomes min(50, 30, 50 - 0) = 30.
	/// </summary>
	public int TryDumpSewage(ushort node, int rate, int max)
	{
		if (node == 0)
		{
			return 0;
		}
		WaterManager.Node data = this.m_nodeData[node];
		int limit = Mathf.Min(rate, 32767);
		int extra = Mathf.Min(Mathf.Min(rate, max), (int)data.m_extraSewagePressure);
		max -= extra;
		// The recorded demand is bounded by the reduced max and by headroom up to 32767 over the
		// collect pressure already stored this cycle.
		rate = Mathf.Max(0, Mathf.Min(Mathf.Min(rate, max), limit - data.m_collectSewagePressure));
		data.m_collectSewagePressure += (ushort)rate;
		data.m_extraSewagePressure -= (ushort)extra;
		this.m_nodeData[node] = data;
		return extra;
	}

	/// <summary>
	/// Draws water at a world position from the nearest water-carrying pipe cell. It searches
	/// neighbours exactly as TryDumpSewage does and reports the supplying cell's pollution through
	/// waterPollution.
	/// </summary>
	public int TryFetchWater(Vector3 pos, int rate, int max, ref byte waterPollution)
	{
		if (max == 0)
		{
			return 0;
		}
		int x = Mathf.Clamp((int)(pos.x / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(pos.z / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int result = 0;
		if (this.TryFetchWaterImpl(pos, x, z, rate, max, ref result, ref waterPollution))
		{
			return result;
		}
		// The neighbour search is gated on the centre cell's conductivity, which UpdateGrid shares
		// between the water and sewage networks.
		if (this.m_waterGrid[z * WATERGRID_RESOLUTION + x].m_conductivity == 0)
		{
			return 0;
		}
		float centerX = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		float centerZ = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		if (pos.z > centerZ && z < 255)
		{
			if (this.TryFetchWaterImpl(pos, x, z + 1, rate, max, ref result, ref waterPollution))
			{
				return result;
			}
		}
		else if (pos.z < centerZ && z > 0 && this.TryFetchWaterImpl(pos, x, z - 1, rate, max, ref result, ref waterPollution))
		{
			return result;
		}
		if (pos.x > centerX && x < 255)
		{
			if (this.TryFetchWaterImpl(pos, x + 1, z, rate, max, ref result, ref waterPollution))
			{
				return result;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.TryFetchWaterImpl(pos, x + 1, z + 1, rate, max, ref result, ref waterPollution))
				{
					return result;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.TryFetchWaterImpl(pos, x + 1, z - 1, rate, max, ref result, ref waterPollution))
			{
				return result;
			}
		}
		else if (pos.x < centerX && x > 0)
		{
			if (this.TryFetchWaterImpl(pos, x - 1, z, rate, max, ref result, ref waterPollution))
			{
				return result;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.TryFetchWaterImpl(pos, x - 1, z + 1, rate, max, ref result, ref waterPollution))
				{
					return result;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.TryFetchWaterImpl(pos, x - 1, z - 1, rate, max, ref result, ref waterPollution))
			{
				return result;
			}
		}
		return 0;
	}

	/// <summary>
	/// Draws from one cell when it had water at the last sweep, both end nodes of the closest
	/// segment carry the Water flag, and the position lies within 95 units of the segment. The draw
	/// makes the cell's pressure more negative, down to -32768 at most.
	/// </summary>
	private bool TryFetchWaterImpl(Vector3 pos, int x, int z, int rate, int max, ref int result, ref byte waterPollution)
	{
		int index = z * WATERGRID_RESOLUTION + x;
		WaterManager.Cell cell = this.m_waterGrid[index];
		if (cell.m_hasWater)
		{
			NetManager netManager = Singleton<NetManager>.instance;
			ushort segment = cell.m_closestPipeSegment;
			ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
			ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
			NetNode.Flags startFlags = netManager.m_nodes.m_buffer[startNode].m_flags;
			NetNode.Flags endFlags = netManager.m_nodes.m_buffer[endNode].m_flags;
			if ((startFlags & endFlags & NetNode.Flags.Water) != NetNode.Flags.None)
			{
				Segment2 pipe;
				pipe.a = VectorUtils.XZ(netManager.m_nodes.m_buffer[startNode].m_position);
				pipe.b = VectorUtils.XZ(netManager.m_nodes.m_buffer[endNode].m_position);
				float t;
				if (pipe.DistanceSqr(VectorUtils.XZ(pos), out t) < 9025f)
				{
					rate = Mathf.Min(Mathf.Min(rate, max), 32768 + cell.m_currentWaterPressure);
					cell.m_currentWaterPressure -= (short)rate;
					// The pollution is copied from the cell, which took it from its group's source
					// node while spreading.
					waterPollution = cell.m_pollution;
					this.m_waterGrid[index] = cell;
					result = rate;
					return true;
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Water intake at a node. It returns what the network delivered here last cycle and records
	/// the unmet part as collect pressure, following the same arithmetic as the node overload of
	/// TryDumpSewage.
	/// </summary>
	public int TryFetchWater(ushort node, int rate, int max, ref byte waterPollution)
	{
		if (node == 0)
		{
			return 0;
		}
		WaterManager.Node data = this.m_nodeData[node];
		int limit = Mathf.Min(rate, 32767);
		int extra = Mathf.Min(Mathf.Min(rate, max), (int)data.m_extraWaterPressure);
		max -= extra;
		rate = Mathf.Max(0, Mathf.Min(Mathf.Min(rate, max), limit - data.m_collectWaterPressure));
		data.m_collectWaterPressure += (ushort)rate;
		data.m_extraWaterPressure -= (ushort)extra;
		// Pollution is reported only when water was actually handed out, otherwise the caller's
		// value is left alone.
		if (extra != 0)
		{
			waterPollution = data.m_pollution;
		}
		this.m_nodeData[node] = data;
		return extra;
	}

	/// <summary>
	/// Draws heating at a world position. connected is set true when the position lies near a
	/// suitable heating pipe, even if no heat is delivered. Later neighbour checks can only set it
	/// true, never back to false.
	/// </summary>
	public int TryFetchHeating(Vector3 pos, int rate, int max, out bool connected)
	{
		connected = false;
		if (max == 0)
		{
			return 0;
		}
		int x = Mathf.Clamp((int)(pos.x / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(pos.z / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int result = 0;
		if (this.TryFetchHeatingImpl(pos, x, z, rate, max, ref result, ref connected))
		{
			return result;
		}
		// Heating uses m_conductivity2, which only Level2 water-service segments raise, so this
		// gate is separate from the water and sewage one.
		if (this.m_waterGrid[z * WATERGRID_RESOLUTION + x].m_conductivity2 == 0)
		{
			return 0;
		}
		float centerX = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		float centerZ = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		if (pos.z > centerZ && z < 255)
		{
			if (this.TryFetchHeatingImpl(pos, x, z + 1, rate, max, ref result, ref connected))
			{
				return result;
			}
		}
		else if (pos.z < centerZ && z > 0 && this.TryFetchHeatingImpl(pos, x, z - 1, rate, max, ref result, ref connected))
		{
			return result;
		}
		if (pos.x > centerX && x < 255)
		{
			if (this.TryFetchHeatingImpl(pos, x + 1, z, rate, max, ref result, ref connected))
			{
				return result;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.TryFetchHeatingImpl(pos, x + 1, z + 1, rate, max, ref result, ref connected))
				{
					return result;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.TryFetchHeatingImpl(pos, x + 1, z - 1, rate, max, ref result, ref connected))
			{
				return result;
			}
		}
		else if (pos.x < centerX && x > 0)
		{
			if (this.TryFetchHeatingImpl(pos, x - 1, z, rate, max, ref result, ref connected))
			{
				return result;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.TryFetchHeatingImpl(pos, x - 1, z + 1, rate, max, ref result, ref connected))
				{
					return result;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.TryFetchHeatingImpl(pos, x - 1, z - 1, rate, max, ref result, ref connected))
			{
				return result;
			}
		}
		return 0;
	}

	/// <summary>
	/// First case: a heated cell whose segment ends both carry the Heating flag delivers heat if
	/// the position is within 95 units. Otherwise the method returns false at once when too far.
	/// Second case: a cell that is unheated or has unflagged ends still marks the position
	/// connected when it is conductive enough and near its heating segment, but it supplies
	/// nothing.
	/// </summary>
	private bool TryFetchHeatingImpl(Vector3 pos, int x, int z, int rate, int max, ref int result, ref bool connected)
	{
		int index = z * WATERGRID_RESOLUTION + x;
		WaterManager.Cell cell = this.m_waterGrid[index];
		if (cell.m_hasHeating)
		{
			NetManager netManager = Singleton<NetManager>.instance;
			ushort segment = cell.m_closestPipeSegment2;
			ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
			ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
			NetNode.Flags startFlags = netManager.m_nodes.m_buffer[startNode].m_flags;
			NetNode.Flags endFlags = netManager.m_nodes.m_buffer[endNode].m_flags;
			if ((startFlags & endFlags & NetNode.Flags.Heating) != NetNode.Flags.None)
			{
				Segment2 pipe;
				pipe.a = VectorUtils.XZ(netManager.m_nodes.m_buffer[startNode].m_position);
				pipe.b = VectorUtils.XZ(netManager.m_nodes.m_buffer[endNode].m_position);
				float t;
				if (pipe.DistanceSqr(VectorUtils.XZ(pos), out t) < 9025f)
				{
					// Same bounded subtraction as the water draw: at most rate, at most max, and
					// never below -32768.
					rate = Mathf.Min(Mathf.Min(rate, max), 32768 + cell.m_currentHeatingPressure);
					cell.m_currentHeatingPressure -= (short)rate;
					this.m_waterGrid[index] = cell;
					result = rate;
					connected = true;
					return true;
				}
				return false;
			}
		}
		if (cell.m_closestPipeSegment2 != 0 && cell.m_conductivity2 >= CONDUCTIVITY_LIMIT)
		{
			NetManager netManager = Singleton<NetManager>.instance;
			ushort segment = cell.m_closestPipeSegment2;
			ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
			ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
			Segment2 pipe;
			pipe.a = VectorUtils.XZ(netManager.m_nodes.m_buffer[startNode].m_position);
			pipe.b = VectorUtils.XZ(netManager.m_nodes.m_buffer[endNode].m_position);
			float t;
			if (pipe.DistanceSqr(VectorUtils.XZ(pos), out t) < 9025f)
			{
				connected = true;
			}
		}
		return false;
	}

	/// <summary>
	/// Sewage outlet capacity at a node, added as source pressure with the refill-then-add rule of
	/// TryDumpWater. The returned value excludes what last cycle's extra pressure already covered.
	/// </summary>
	public int TryFetchSewage(ushort node, int rate, int max)
	{
		if (node == 0)
		{
			return 0;
		}
		int limit = Mathf.Min(rate, 32767);
		WaterManager.Node data = this.m_nodeData[node];
		if (data.m_extraSewagePressure != 0)
		{
			int extra = Mathf.Min(limit - data.m_curSewagePressure, (int)data.m_extraSewagePressure);
			if (extra > 0)
			{
				data.m_curSewagePressure += (ushort)extra;
				data.m_extraSewagePressure -= (ushort)extra;
				rate -= extra;
			}
		}
		rate = Mathf.Max(0, Mathf.Min(Mathf.Min(rate, max), limit - data.m_curSewagePressure));
		data.m_curSewagePressure += (ushort)rate;
		this.m_nodeData[node] = data;
		return rate;
	}

	/// <summary>
	/// Reports water service, sewage service and water pollution at a position, using the same
	/// neighbour search as the fetch methods. Every CheckWaterImpl call assigns all three outputs,
	/// so an early return after a failed first check leaves false, false and 0.
	/// </summary>
	public void CheckWater(Vector3 pos, out bool water, out bool sewage, out byte waterPollution)
	{
		int x = Mathf.Clamp((int)(pos.x / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(pos.z / WATERGRID_CELL_SIZE + 128f), 0, 255);
		if (this.CheckWaterImpl(pos, x, z, out water, out sewage, out waterPollution))
		{
			return;
		}
		if (this.m_waterGrid[z * WATERGRID_RESOLUTION + x].m_conductivity == 0)
		{
			return;
		}
		float centerX = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		float centerZ = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		if (pos.z > centerZ && z < 255)
		{
			if (this.CheckWaterImpl(pos, x, z + 1, out water, out sewage, out waterPollution))
			{
				return;
			}
		}
		else if (pos.z < centerZ && z > 0 && this.CheckWaterImpl(pos, x, z - 1, out water, out sewage, out waterPollution))
		{
			return;
		}
		if (pos.x > centerX && x < 255)
		{
			if (this.CheckWaterImpl(pos, x + 1, z, out water, out sewage, out waterPollution))
			{
				return;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.CheckWaterImpl(pos, x + 1, z + 1, out water, out sewage, out waterPollution))
				{
					return;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.CheckWaterImpl(pos, x + 1, z - 1, out water, out sewage, out waterPollution))
			{
				return;
			}
		}
		else if (pos.x < centerX && x > 0)
		{
			if (this.CheckWaterImpl(pos, x - 1, z, out water, out sewage, out waterPollution))
			{
				return;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.CheckWaterImpl(pos, x - 1, z + 1, out water, out sewage, out waterPollution))
				{
					return;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.CheckWaterImpl(pos, x - 1, z - 1, out water, out sewage, out waterPollution))
			{
				return;
			}
		}
	}

	/// <summary>
	/// Succeeds when the closest segment's ends share the Water or Sewage flag and the position is
	/// within 95 units. Water and sewage are then judged separately, so a cell can report one
	/// without the other.
	/// </summary>
	private bool CheckWaterImpl(Vector3 pos, int x, int z, out bool water, out bool sewage, out byte waterPollution)
	{
		int index = z * WATERGRID_RESOLUTION + x;
		WaterManager.Cell cell = this.m_waterGrid[index];
		if (cell.m_hasWater || cell.m_hasSewage)
		{
			NetManager netManager = Singleton<NetManager>.instance;
			ushort segment = cell.m_closestPipeSegment;
			ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
			ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
			NetNode.Flags startFlags = netManager.m_nodes.m_buffer[startNode].m_flags;
			NetNode.Flags endFlags = netManager.m_nodes.m_buffer[endNode].m_flags;
			if ((startFlags & endFlags & (NetNode.Flags.Water | NetNode.Flags.Sewage)) != NetNode.Flags.None)
			{
				Segment2 pipe;
				pipe.a = VectorUtils.XZ(netManager.m_nodes.m_buffer[startNode].m_position);
				pipe.b = VectorUtils.XZ(netManager.m_nodes.m_buffer[endNode].m_position);
				float t;
				if (pipe.DistanceSqr(VectorUtils.XZ(pos), out t) < 9025f)
				{
					water = (cell.m_hasWater && (startFlags & endFlags & NetNode.Flags.Water) != NetNode.Flags.None);
					sewage = (cell.m_hasSewage && (startFlags & endFlags & NetNode.Flags.Sewage) != NetNode.Flags.None);
					if (water)
					{
						// Pollution is read from the grid cell and reported only alongside water.
						// Without water service it is 0.
						waterPollution = this.m_waterGrid[index].m_pollution;
					}
					else
					{
						waterPollution = 0;
					}
					return true;
				}
			}
		}
		water = false;
		sewage = false;
		waterPollution = 0;
		return false;
	}

	/// <summary>
	/// Heating counterpart of CheckWater, gated on m_conductivity2 and searching the same up to 4
	/// cells.
	/// </summary>
	public void CheckHeating(Vector3 pos, out bool heating)
	{
		int x = Mathf.Clamp((int)(pos.x / WATERGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(pos.z / WATERGRID_CELL_SIZE + 128f), 0, 255);
		if (this.CheckHeatingImpl(pos, x, z, out heating))
		{
			return;
		}
		if (this.m_waterGrid[z * WATERGRID_RESOLUTION + x].m_conductivity2 == 0)
		{
			return;
		}
		float centerX = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		float centerZ = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE;
		if (pos.z > centerZ && z < 255)
		{
			if (this.CheckHeatingImpl(pos, x, z + 1, out heating))
			{
				return;
			}
		}
		else if (pos.z < centerZ && z > 0 && this.CheckHeatingImpl(pos, x, z - 1, out heating))
		{
			return;
		}
		if (pos.x > centerX && x < 255)
		{
			if (this.CheckHeatingImpl(pos, x + 1, z, out heating))
			{
				return;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.CheckHeatingImpl(pos, x + 1, z + 1, out heating))
				{
					return;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.CheckHeatingImpl(pos, x + 1, z - 1, out heating))
			{
				return;
			}
		}
		else if (pos.x < centerX && x > 0)
		{
			if (this.CheckHeatingImpl(pos, x - 1, z, out heating))
			{
				return;
			}
			if (pos.z > centerZ && z < 255)
			{
				if (this.CheckHeatingImpl(pos, x - 1, z + 1, out heating))
				{
					return;
				}
			}
			else if (pos.z < centerZ && z > 0 && this.CheckHeatingImpl(pos, x - 1, z - 1, out heating))
			{
				return;
			}
		}
	}

	/// <summary>
	/// True only when a heated cell's heating segment has both ends flagged Heating and lies within
	/// 95 units. Unlike TryFetchHeatingImpl, nearness alone does not count.
	/// </summary>
	private bool CheckHeatingImpl(Vector3 pos, int x, int z, out bool heating)
	{
		int index = z * WATERGRID_RESOLUTION + x;
		WaterManager.Cell cell = this.m_waterGrid[index];
		if (cell.m_hasHeating)
		{
			NetManager netManager = Singleton<NetManager>.instance;
			ushort segment = cell.m_closestPipeSegment2;
			ushort startNode = netManager.m_segments.m_buffer[segment].m_startNode;
			ushort endNode = netManager.m_segments.m_buffer[segment].m_endNode;
			NetNode.Flags startFlags = netManager.m_nodes.m_buffer[startNode].m_flags;
			NetNode.Flags endFlags = netManager.m_nodes.m_buffer[endNode].m_flags;
			if ((startFlags & endFlags & NetNode.Flags.Heating) != NetNode.Flags.None)
			{
				Segment2 pipe;
				pipe.a = VectorUtils.XZ(netManager.m_nodes.m_buffer[startNode].m_position);
				pipe.b = VectorUtils.XZ(netManager.m_nodes.m_buffer[endNode].m_position);
				float t;
				if (pipe.DistanceSqr(VectorUtils.XZ(pos), out t) < 9025f)
				{
					heating = true;
					return true;
				}
			}
		}
		heating = false;
		return false;
	}

	/// <summary>
	/// Follows m_mergeIndex links until the sentinel 65535, which marks a root. The merge methods
	/// repoint children straight at the new root, so the chain is normally one step long.
	/// </summary>
	private ushort GetRootWaterGroup(ushort group)
	{
		ushort mergeIndex = this.m_waterPulseGroups[group].m_mergeIndex;
		while (mergeIndex != 65535)
		{
			group = mergeIndex;
			mergeIndex = this.m_waterPulseGroups[group].m_mergeIndex;
		}
		return group;
	}

	private ushort GetRootSewageGroup(ushort group)
	{
		ushort mergeIndex = this.m_sewagePulseGroups[group].m_mergeIndex;
		while (mergeIndex != 65535)
		{
			group = mergeIndex;
			mergeIndex = this.m_sewagePulseGroups[group].m_mergeIndex;
		}
		return group;
	}

	private ushort GetRootHeatingGroup(ushort group)
	{
		ushort mergeIndex = this.m_heatingPulseGroups[group].m_mergeIndex;
		while (mergeIndex != 65535)
		{
			group = mergeIndex;
			mergeIndex = this.m_heatingPulseGroups[group].m_mergeIndex;
		}
		return group;
	}

	/// <summary>
	/// Folds group merged into root. Root gains merged's totals, which already include merged's own
	/// children. Those children are then repointed to root and their amounts subtracted back out of
	/// merged, so every non-root group keeps only its own source and demand figures for the
	/// frame-255 sharing. All current pressure moves to root.
	/// </summary>
	private void MergeWaterGroups(ushort root, ushort merged)
	{
		WaterManager.PulseGroup rootGroup = this.m_waterPulseGroups[root];
		WaterManager.PulseGroup mergedGroup = this.m_waterPulseGroups[merged];
		rootGroup.m_origPressure += mergedGroup.m_origPressure;
		rootGroup.m_collectPressure += mergedGroup.m_collectPressure;
		// When merged brought source water, root's source pollution becomes the average of the two
		// rounded up, for example (10 + 21 + 1) >> 1 = 16. A merged group with only demand leaves
		// pollution unchanged.
		if (mergedGroup.m_origPressure != 0u)
		{
			this.m_nodeData[rootGroup.m_node].m_pollution = (byte)(this.m_nodeData[rootGroup.m_node].m_pollution + this.m_nodeData[mergedGroup.m_node].m_pollution + 1 >> 1);
		}
		// The scan of all groups runs only when merged already had children; a leaf merge skips
		// it.
		if (mergedGroup.m_mergeCount != 0)
		{
			for (int i = 0; i < this.m_waterPulseGroupCount; i++)
			{
				if (this.m_waterPulseGroups[i].m_mergeIndex == merged)
				{
					this.m_waterPulseGroups[i].m_mergeIndex = root;
					mergedGroup.m_origPressure -= this.m_waterPulseGroups[i].m_origPressure;
					mergedGroup.m_collectPressure -= this.m_waterPulseGroups[i].m_collectPressure;
				}
			}
			rootGroup.m_mergeCount += mergedGroup.m_mergeCount;
			mergedGroup.m_mergeCount = 0;
		}
		rootGroup.m_curPressure += mergedGroup.m_curPressure;
		mergedGroup.m_curPressure = 0u;
		// The count covers merged itself plus any children it brought along.
		rootGroup.m_mergeCount++;
		mergedGroup.m_mergeIndex = root;
		this.m_waterPulseGroups[root] = rootGroup;
		this.m_waterPulseGroups[merged] = mergedGroup;
	}

	/// <summary>
	/// Sewage version of MergeWaterGroups without the pollution step.
	/// </summary>
	private void MergeSewageGroups(ushort root, ushort merged)
	{
		WaterManager.PulseGroup rootGroup = this.m_sewagePulseGroups[root];
		WaterManager.PulseGroup mergedGroup = this.m_sewagePulseGroups[merged];
		rootGroup.m_origPressure += mergedGroup.m_origPressure;
		rootGroup.m_collectPressure += mergedGroup.m_collectPressure;
		if (mergedGroup.m_mergeCount != 0)
		{
			for (int i = 0; i < this.m_sewagePulseGroupCount; i++)
			{
				if (this.m_sewagePulseGroups[i].m_mergeIndex == merged)
				{
					this.m_sewagePulseGroups[i].m_mergeIndex = root;
					mergedGroup.m_origPressure -= this.m_sewagePulseGroups[i].m_origPressure;
					mergedGroup.m_collectPressure -= this.m_sewagePulseGroups[i].m_collectPressure;
				}
			}
			rootGroup.m_mergeCount += mergedGroup.m_mergeCount;
			mergedGroup.m_mergeCount = 0;
		}
		rootGroup.m_curPressure += mergedGroup.m_curPressure;
		mergedGroup.m_curPressure = 0u;
		rootGroup.m_mergeCount++;
		mergedGroup.m_mergeIndex = root;
		this.m_sewagePulseGroups[root] = rootGroup;
		this.m_sewagePulseGroups[merged] = mergedGroup;
	}

	/// <summary>
	/// Heating version. Heating groups carry no collect pressure, so only source pressure and
	/// current pressure move.
	/// </summary>
	private void MergeHeatingGroups(ushort root, ushort merged)
	{
		WaterManager.PulseGroup rootGroup = this.m_heatingPulseGroups[root];
		WaterManager.PulseGroup mergedGroup = this.m_heatingPulseGroups[merged];
		rootGroup.m_origPressure += mergedGroup.m_origPressure;
		if (mergedGroup.m_mergeCount != 0)
		{
			for (int i = 0; i < this.m_heatingPulseGroupCount; i++)
			{
				if (this.m_heatingPulseGroups[i].m_mergeIndex == merged)
				{
					this.m_heatingPulseGroups[i].m_mergeIndex = root;
					mergedGroup.m_origPressure -= this.m_heatingPulseGroups[i].m_origPressure;
				}
			}
			rootGroup.m_mergeCount += mergedGroup.m_mergeCount;
			mergedGroup.m_mergeCount = 0;
		}
		rootGroup.m_curPressure += mergedGroup.m_curPressure;
		mergedGroup.m_curPressure = 0u;
		rootGroup.m_mergeCount++;
		mergedGroup.m_mergeIndex = root;
		this.m_heatingPulseGroups[root] = rootGroup;
		this.m_heatingPulseGroups[merged] = mergedGroup;
	}

	/// <summary>
	/// Queues a cell unit for group if the cell conducts well enough and no group has claimed it
	/// this cycle. The first group to arrive owns the cell. Units with m_node = 0 are cell units
	/// addressed by m_x and m_z, which is why node 0 can never be a source.
	/// </summary>
	private void ConductWaterToCell(ref WaterManager.Cell cell, ushort group, int x, int z)
	{
		if (cell.m_conductivity >= CONDUCTIVITY_LIMIT && cell.m_waterPulseGroup == 65535)
		{
			WaterManager.PulseUnit unit;
			unit.m_group = group;
			unit.m_node = 0;
			unit.m_x = (byte)x;
			unit.m_z = (byte)z;
			this.m_waterPulseUnits[this.m_waterPulseUnitEnd] = unit;
			if (++this.m_waterPulseUnitEnd == this.m_waterPulseUnits.Length)
			{
				this.m_waterPulseUnitEnd = 0;
			}
			cell.m_waterPulseGroup = group;
			this.m_canContinue = true;
		}
	}

	private void ConductSewageToCell(ref WaterManager.Cell cell, ushort group, int x, int z)
	{
		if (cell.m_conductivity >= CONDUCTIVITY_LIMIT && cell.m_sewagePulseGroup == 65535)
		{
			WaterManager.PulseUnit unit;
			unit.m_group = group;
			unit.m_node = 0;
			unit.m_x = (byte)x;
			unit.m_z = (byte)z;
			this.m_sewagePulseUnits[this.m_sewagePulseUnitEnd] = unit;
			if (++this.m_sewagePulseUnitEnd == this.m_sewagePulseUnits.Length)
			{
				this.m_sewagePulseUnitEnd = 0;
			}
			cell.m_sewagePulseGroup = group;
			this.m_canContinue = true;
		}
	}

	private void ConductHeatingToCell(ref WaterManager.Cell cell, ushort group, int x, int z)
	{
		if (cell.m_conductivity2 >= CONDUCTIVITY_LIMIT && cell.m_heatingPulseGroup == 65535)
		{
			WaterManager.PulseUnit unit;
			unit.m_group = group;
			unit.m_node = 0;
			unit.m_x = (byte)x;
			unit.m_z = (byte)z;
			this.m_heatingPulseUnits[this.m_heatingPulseUnitEnd] = unit;
			if (++this.m_heatingPulseUnitEnd == this.m_heatingPulseUnits.Length)
			{
				this.m_heatingPulseUnitEnd = 0;
			}
			cell.m_heatingPulseGroup = group;
			this.m_canContinue = true;
		}
	}

	/// <summary>
	/// Offers every cell whose centre lies within radius plus half a cell (19.125) of the point to
	/// ConductWaterToCell. With radius 100 the squared limit is 119.125² ≈ 14191. The bounding box
	/// is clipped to 0..255 first.
	/// </summary>
	private void ConductWaterToCells(ushort group, float worldX, float worldZ, float radius)
	{
		int minX = Mathf.Max((int)((worldX - radius) / WATERGRID_CELL_SIZE + 128f), 0);
		int minZ = Mathf.Max((int)((worldZ - radius) / WATERGRID_CELL_SIZE + 128f), 0);
		int maxX = Mathf.Min((int)((worldX + radius) / WATERGRID_CELL_SIZE + 128f), 255);
		int maxZ = Mathf.Min((int)((worldZ + radius) / WATERGRID_CELL_SIZE + 128f), 255);
		float limit = radius + 19.125f;
		limit *= limit;
		for (int z = minZ; z <= maxZ; z++)
		{
			float dz = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE - worldZ;
			for (int x = minX; x <= maxX; x++)
			{
				float dx = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE - worldX;
				if (dx * dx + dz * dz < limit)
				{
					int index = z * WATERGRID_RESOLUTION + x;
					// The cell is passed by reference so ConductWaterToCell writes its group
					// straight into the grid.
					this.ConductWaterToCell(ref this.m_waterGrid[index], group, x, z);
				}
			}
		}
	}

	private void ConductSewageToCells(ushort group, float worldX, float worldZ, float radius)
	{
		int minX = Mathf.Max((int)((worldX - radius) / WATERGRID_CELL_SIZE + 128f), 0);
		int minZ = Mathf.Max((int)((worldZ - radius) / WATERGRID_CELL_SIZE + 128f), 0);
		int maxX = Mathf.Min((int)((worldX + radius) / WATERGRID_CELL_SIZE + 128f), 255);
		int maxZ = Mathf.Min((int)((worldZ + radius) / WATERGRID_CELL_SIZE + 128f), 255);
		float limit = radius + 19.125f;
		limit *= limit;
		for (int z = minZ; z <= maxZ; z++)
		{
			float dz = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE - worldZ;
			for (int x = minX; x <= maxX; x++)
			{
				float dx = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE - worldX;
				if (dx * dx + dz * dz < limit)
				{
					int index = z * WATERGRID_RESOLUTION + x;
					this.ConductSewageToCell(ref this.m_waterGrid[index], group, x, z);
				}
			}
		}
	}

	private void ConductHeatingToCells(ushort group, float worldX, float worldZ, float radius)
	{
		int minX = Mathf.Max((int)((worldX - radius) / WATERGRID_CELL_SIZE + 128f), 0);
		int minZ = Mathf.Max((int)((worldZ - radius) / WATERGRID_CELL_SIZE + 128f), 0);
		int maxX = Mathf.Min((int)((worldX + radius) / WATERGRID_CELL_SIZE + 128f), 255);
		int maxZ = Mathf.Min((int)((worldZ + radius) / WATERGRID_CELL_SIZE + 128f), 255);
		float limit = radius + 19.125f;
		limit *= limit;
		for (int z = minZ; z <= maxZ; z++)
		{
			float dz = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE - worldZ;
			for (int x = minX; x <= maxX; x++)
			{
				float dx = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE - worldX;
				if (dx * dx + dz * dz < limit)
				{
					int index = z * WATERGRID_RESOLUTION + x;
					this.ConductHeatingToCell(ref this.m_waterGrid[index], group, x, z);
				}
			}
		}
	}

	/// <summary>
	/// Spreads a water group to a neighbouring node on water-service pipes of Level2 or lower. An
	/// unclaimed node gets a queued unit and joins the group. A node already in another group
	/// merges that group into this one, because both now share one connected network.
	/// </summary>
	private void ConductWaterToNode(ushort nodeIndex, ref NetNode node, ushort group)
	{
		NetInfo info = node.Info;
		if (info.m_class.m_service == ItemClass.Service.Water && info.m_class.m_level <= ItemClass.Level.Level2)
		{
			if (this.m_nodeData[nodeIndex].m_waterPulseGroup == 65535)
			{
				WaterManager.PulseUnit unit;
				unit.m_group = group;
				unit.m_node = nodeIndex;
				unit.m_x = 0;
				unit.m_z = 0;
				this.m_waterPulseUnits[this.m_waterPulseUnitEnd] = unit;
				if (++this.m_waterPulseUnitEnd == this.m_waterPulseUnits.Length)
				{
					this.m_waterPulseUnitEnd = 0;
				}
				this.m_nodeData[nodeIndex].m_waterPulseGroup = group;
				this.m_canContinue = true;
			}
			else
			{
				// The claim is resolved to its root, because it may have been merged since it was
				// set.
				ushort rootGroup = this.GetRootWaterGroup(this.m_nodeData[nodeIndex].m_waterPulseGroup);
				if (rootGroup != group)
				{
					// The current group is the root it came from (the caller resolved it), so it
					// absorbs the other one.
					this.MergeWaterGroups(group, rootGroup);
					// A demand-only group (no own source pressure) never had a unit queued at
					// creation. This node is queued under the current group so spreading continues
					// past it.
					if (this.m_waterPulseGroups[rootGroup].m_origPressure == 0u)
					{
						WaterManager.PulseUnit unit;
						unit.m_group = group;
						unit.m_node = nodeIndex;
						unit.m_x = 0;
						unit.m_z = 0;
						this.m_waterPulseUnits[this.m_waterPulseUnitEnd] = unit;
						if (++this.m_waterPulseUnitEnd == this.m_waterPulseUnits.Length)
						{
							this.m_waterPulseUnitEnd = 0;
						}
					}
					this.m_nodeData[nodeIndex].m_waterPulseGroup = group;
					this.m_canContinue = true;
				}
			}
		}
	}

	private void ConductSewageToNode(ushort nodeIndex, ref NetNode node, ushort group)
	{
		NetInfo info = node.Info;
		if (info.m_class.m_service == ItemClass.Service.Water && info.m_class.m_level <= ItemClass.Level.Level2)
		{
			if (this.m_nodeData[nodeIndex].m_sewagePulseGroup == 65535)
			{
				WaterManager.PulseUnit unit;
				unit.m_group = group;
				unit.m_node = nodeIndex;
				unit.m_x = 0;
				unit.m_z = 0;
				this.m_sewagePulseUnits[this.m_sewagePulseUnitEnd] = unit;
				if (++this.m_sewagePulseUnitEnd == this.m_sewagePulseUnits.Length)
				{
					this.m_sewagePulseUnitEnd = 0;
				}
				this.m_nodeData[nodeIndex].m_sewagePulseGroup = group;
				this.m_canContinue = true;
			}
			else
			{
				ushort rootGroup = this.GetRootSewageGroup(this.m_nodeData[nodeIndex].m_sewagePulseGroup);
				if (rootGroup != group)
				{
					this.MergeSewageGroups(group, rootGroup);
					if (this.m_sewagePulseGroups[rootGroup].m_origPressure == 0u)
					{
						WaterManager.PulseUnit unit;
						unit.m_group = group;
						unit.m_node = nodeIndex;
						unit.m_x = 0;
						unit.m_z = 0;
						this.m_sewagePulseUnits[this.m_sewagePulseUnitEnd] = unit;
						if (++this.m_sewagePulseUnitEnd == this.m_sewagePulseUnits.Length)
						{
							this.m_sewagePulseUnitEnd = 0;
						}
					}
					this.m_nodeData[nodeIndex].m_sewagePulseGroup = group;
					this.m_canContinue = true;
				}
			}
		}
	}

	/// <summary>
	/// Heating spreads only through Level2 water-service nodes. Every heating group is created with
	/// source pressure and so has its own queued unit, which is why a merge here does not requeue
	/// the node.
	/// </summary>
	private void ConductHeatingToNode(ushort nodeIndex, ref NetNode node, ushort group)
	{
		NetInfo info = node.Info;
		if (info.m_class.m_service == ItemClass.Service.Water && info.m_class.m_level == ItemClass.Level.Level2)
		{
			if (this.m_nodeData[nodeIndex].m_heatingPulseGroup == 65535)
			{
				WaterManager.PulseUnit unit;
				unit.m_group = group;
				unit.m_node = nodeIndex;
				unit.m_x = 0;
				unit.m_z = 0;
				this.m_heatingPulseUnits[this.m_heatingPulseUnitEnd] = unit;
				if (++this.m_heatingPulseUnitEnd == this.m_heatingPulseUnits.Length)
				{
					this.m_heatingPulseUnitEnd = 0;
				}
				this.m_nodeData[nodeIndex].m_heatingPulseGroup = group;
				this.m_canContinue = true;
			}
			else
			{
				ushort rootGroup = this.GetRootHeatingGroup(this.m_nodeData[nodeIndex].m_heatingPulseGroup);
				if (rootGroup != group)
				{
					this.MergeHeatingGroups(group, rootGroup);
					this.m_nodeData[nodeIndex].m_heatingPulseGroup = group;
					this.m_canContinue = true;
				}
			}
		}
	}

	/// <summary>
	/// Publishes last cycle's reach for one node into the building buffers and the node flags that
	/// the Impl methods test. Colours are refreshed only while the Water or Heating info view is
	/// active.
	/// </summary>
	private void UpdateNodeWater(int nodeID, int water, int sewage, int heating)
	{
		InfoManager.InfoMode currentMode = Singleton<InfoManager>.instance.CurrentMode;
		NetManager netManager = Singleton<NetManager>.instance;
		bool updateColors = false;
		NetNode.Flags flags = netManager.m_nodes.m_buffer[nodeID].m_flags;
		// A node flagged Transition skips this publish once: the flag is cleared and the values
		// stay as they were.
		if ((flags & NetNode.Flags.Transition) != NetNode.Flags.None)
		{
			netManager.m_nodes.m_buffer[nodeID].m_flags &= ~NetNode.Flags.Transition;
			return;
		}
		ushort building = netManager.m_nodes.m_buffer[nodeID].m_building;
		if (building != 0)
		{
			BuildingManager buildingManager = Singleton<BuildingManager>.instance;
			if (buildingManager.m_buildings.m_buffer[building].m_waterBuffer != water)
			{
				buildingManager.m_buildings.m_buffer[building].m_waterBuffer = (ushort)water;
				updateColors = (currentMode == InfoManager.InfoMode.Water || currentMode == InfoManager.InfoMode.Heating);
			}
			if (buildingManager.m_buildings.m_buffer[building].m_sewageBuffer != sewage)
			{
				buildingManager.m_buildings.m_buffer[building].m_sewageBuffer = (ushort)sewage;
				updateColors = (currentMode == InfoManager.InfoMode.Water || currentMode == InfoManager.InfoMode.Heating);
			}
			if (buildingManager.m_buildings.m_buffer[building].m_heatingBuffer != heating)
			{
				buildingManager.m_buildings.m_buffer[building].m_heatingBuffer = (ushort)heating;
				updateColors = (currentMode == InfoManager.InfoMode.Water || currentMode == InfoManager.InfoMode.Heating);
			}
			if (updateColors)
			{
				buildingManager.UpdateBuildingColors(building);
			}
		}
		// The three service flags are rebuilt from scratch so a service that stopped reaching the
		// node loses its flag.
		NetNode.Flags newFlags = flags & ~(NetNode.Flags.Water | NetNode.Flags.Sewage | NetNode.Flags.Heating);
		if (water != 0)
		{
			newFlags |= NetNode.Flags.Water;
		}
		if (sewage != 0)
		{
			newFlags |= NetNode.Flags.Sewage;
		}
		if (heating != 0)
		{
			newFlags |= NetNode.Flags.Heating;
		}
		if (newFlags != flags)
		{
			netManager.m_nodes.m_buffer[nodeID].m_flags = newFlags;
			updateColors = (currentMode == InfoManager.InfoMode.Water || currentMode == InfoManager.InfoMode.Heating);
		}
		if (updateColors)
		{
			netManager.UpdateNodeColors((ushort)nodeID);
			// A node has up to 8 segment slots, and empty slots hold 0.
			for (int i = 0; i < 8; i++)
			{
				ushort segment = netManager.m_nodes.m_buffer[nodeID].GetSegment(i);
				if (segment != 0)
				{
					netManager.UpdateSegmentColors(segment);
				}
			}
		}
	}

	/// <summary>
	/// Drives the cycle from the low 8 bits of the frame index. Frames 0 to 127 sweep nodes and
	/// grid rows, turning gathered pressure into groups and publishing last cycle's results. Frames
	/// 128 to 255 run the spreading queues and end with frame 255's pressure return. Sub-steps 0
	/// and 1000 do nothing here.
	/// </summary>
	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep != 0 && subStep != 1000)
		{
			NetManager netManager = Singleton<NetManager>.instance;
			uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
			int frame = (int)(currentFrameIndex & 255u);
			if (frame < 128)
			{
				// Frame 0 empties every group list and queue, so group indices from last cycle are
				// meaningless from here on; each node and cell clears its own claim when its slice
				// is swept.
				if (frame == 0)
				{
					this.m_waterPulseGroupCount = 0;
					this.m_waterPulseUnitStart = 0;
					this.m_waterPulseUnitEnd = 0;
					this.m_sewagePulseGroupCount = 0;
					this.m_sewagePulseUnitStart = 0;
					this.m_sewagePulseUnitEnd = 0;
					this.m_heatingPulseGroupCount = 0;
					this.m_heatingPulseUnitStart = 0;
					this.m_heatingPulseUnitEnd = 0;
					this.m_processedCells = 0;
					this.m_conductiveCells = 0;
					this.m_canContinue = true;
				}
				// 32768 >> 7 is 256 nodes per frame. For example, frame 5 sweeps nodes 1280 to
				// 1535, and frame 127 ends at node 32767.
				int startNode = frame * 32768 >> 7;
				int endNode = ((frame + 1) * 32768 >> 7) - 1;
				for (int i = startNode; i <= endNode; i++)
				{
					WaterManager.Node data = this.m_nodeData[i];
					NetNode.Flags flags = netManager.m_nodes.m_buffer[i].m_flags;
					if (flags != NetNode.Flags.None)
					{
						NetInfo info = netManager.m_nodes.m_buffer[i].Info;
						if (info.m_class.m_service == ItemClass.Service.Water && info.m_class.m_level <= ItemClass.Level.Level2)
						{
							// A claim left over from the spreading half means the node was reached
							// last cycle. Source nodes count too, since they claimed their own
							// group when it was created.
							int hasWater = (data.m_waterPulseGroup != 65535) ? 1 : 0;
							int hasSewage = (data.m_sewagePulseGroup != 65535) ? 1 : 0;
							int hasHeating = (data.m_heatingPulseGroup != 65535) ? 1 : 0;
							this.UpdateNodeWater(i, hasWater, hasSewage, hasHeating);
							this.m_conductiveCells += 2;
							data.m_waterPulseGroup = 65535;
							data.m_sewagePulseGroup = 65535;
							data.m_heatingPulseGroup = 65535;
							// Nodes holding source pressure or demand become new groups. Only
							// groups with source pressure get a queued unit, while demand-only
							// groups wait to be reached and merged by ConductWaterToNode.
							if (data.m_curWaterPressure != 0 || data.m_collectWaterPressure != 0)
							{
								if (this.m_waterPulseGroupCount < MAX_PULSE_GROUPS)
								{
									WaterManager.PulseGroup group;
									group.m_origPressure = (uint)data.m_curWaterPressure;
									group.m_curPressure = (uint)data.m_curWaterPressure;
									group.m_collectPressure = (uint)data.m_collectWaterPressure;
									group.m_mergeCount = 0;
									group.m_mergeIndex = 65535;
									group.m_node = (ushort)i;
									// Group indices are sequential within the cycle and fit a
									// ushort, because the count never exceeds MAX_PULSE_GROUPS.
									data.m_waterPulseGroup = (ushort)this.m_waterPulseGroupCount;
									this.m_waterPulseGroups[this.m_waterPulseGroupCount++] = group;
									if (group.m_origPressure != 0u)
									{
										WaterManager.PulseUnit unit;
										unit.m_group = (ushort)(this.m_waterPulseGroupCount - 1);
										unit.m_node = (ushort)i;
										unit.m_x = 0;
										unit.m_z = 0;
										this.m_waterPulseUnits[this.m_waterPulseUnitEnd] = unit;
										if (++this.m_waterPulseUnitEnd == this.m_waterPulseUnits.Length)
										{
											this.m_waterPulseUnitEnd = 0;
										}
									}
								}
							}
							if (data.m_curSewagePressure != 0 || data.m_collectSewagePressure != 0)
							{
								if (this.m_sewagePulseGroupCount < MAX_PULSE_GROUPS)
								{
									WaterManager.PulseGroup group;
									group.m_origPressure = (uint)data.m_curSewagePressure;
									group.m_curPressure = (uint)data.m_curSewagePressure;
									group.m_collectPressure = (uint)data.m_collectSewagePressure;
									group.m_mergeCount = 0;
									group.m_mergeIndex = 65535;
									group.m_node = (ushort)i;
									data.m_sewagePulseGroup = (ushort)this.m_sewagePulseGroupCount;
									this.m_sewagePulseGroups[this.m_sewagePulseGroupCount++] = group;
									if (group.m_origPressure != 0u)
									{
										WaterManager.PulseUnit unit;
										unit.m_group = (ushort)(this.m_sewagePulseGroupCount - 1);
										unit.m_node = (ushort)i;
										unit.m_x = 0;
										unit.m_z = 0;
										this.m_sewagePulseUnits[this.m_sewagePulseUnitEnd] = unit;
										if (++this.m_sewagePulseUnitEnd == this.m_sewagePulseUnits.Length)
										{
											this.m_sewagePulseUnitEnd = 0;
										}
									}
								}
							}
							// Heating has no demand side, so only source pressure creates a group,
							// and it is always queued.
							if (data.m_curHeatingPressure != 0 && this.m_heatingPulseGroupCount < MAX_PULSE_GROUPS)
							{
								WaterManager.PulseGroup group;
								group.m_origPressure = (uint)data.m_curHeatingPressure;
								group.m_curPressure = (uint)data.m_curHeatingPressure;
								group.m_collectPressure = 0u;
								group.m_mergeCount = 0;
								group.m_mergeIndex = 65535;
								group.m_node = (ushort)i;
								WaterManager.PulseUnit unit;
								unit.m_group = (ushort)this.m_heatingPulseGroupCount;
								unit.m_node = (ushort)i;
								unit.m_x = 0;
								unit.m_z = 0;
								data.m_heatingPulseGroup = (ushort)this.m_heatingPulseGroupCount;
								this.m_heatingPulseGroups[this.m_heatingPulseGroupCount++] = group;
								this.m_heatingPulseUnits[this.m_heatingPulseUnitEnd] = unit;
								if (++this.m_heatingPulseUnitEnd == this.m_heatingPulseUnits.Length)
								{
									this.m_heatingPulseUnitEnd = 0;
								}
							}
						}
						else
						{
							// A node that is not a water pipe, or an unused slot, drops its claims
							// and any returned pressure so nothing carries over into a reused
							// slot.
							data.m_waterPulseGroup = 65535;
							data.m_sewagePulseGroup = 65535;
							data.m_heatingPulseGroup = 65535;
							data.m_extraWaterPressure = 0;
							data.m_extraSewagePressure = 0;
							data.m_extraHeatingPressure = 0;
						}
					}
					else
					{
						data.m_waterPulseGroup = 65535;
						data.m_sewagePulseGroup = 65535;
						data.m_heatingPulseGroup = 65535;
						data.m_extraWaterPressure = 0;
						data.m_extraSewagePressure = 0;
						data.m_extraHeatingPressure = 0;
					}
					// The current pressures have just been turned into groups, so they restart at
					// zero for the producers and consumers of the coming cycle. Extra pressure
					// survives until frame 255 adds more.
					data.m_curWaterPressure = 0;
					data.m_curSewagePressure = 0;
					data.m_curHeatingPressure = 0;
					data.m_collectWaterPressure = 0;
					data.m_collectSewagePressure = 0;
					this.m_nodeData[i] = data;
				}
				// 256 >> 7 is 2 rows per frame. For example, frame 5 sweeps rows 10 and 11, so
				// every cell is cleared before spreading starts at frame 128.
				int startRow = frame * WATERGRID_RESOLUTION >> 7;
				int endRow = ((frame + 1) * WATERGRID_RESOLUTION >> 7) - 1;
				for (int z = startRow; z <= endRow; z++)
				{
					int index = z * WATERGRID_RESOLUTION;
					for (int x = 0; x < WATERGRID_RESOLUTION; x++)
					{
						WaterManager.Cell cell = this.m_waterGrid[index];
						cell.m_waterPulseGroup = 65535;
						cell.m_sewagePulseGroup = 65535;
						cell.m_heatingPulseGroup = 65535;
						if (cell.m_conductivity >= CONDUCTIVITY_LIMIT)
						{
							this.m_conductiveCells += 2;
						}
						// The results built during spreading (tmp flags) become the visible
						// service flags. Then the tmp flags reset for the next spreading half.
						if (cell.m_tmpHasWater != cell.m_hasWater)
						{
							cell.m_hasWater = cell.m_tmpHasWater;
						}
						if (cell.m_tmpHasSewage != cell.m_hasSewage)
						{
							cell.m_hasSewage = cell.m_tmpHasSewage;
						}
						if (cell.m_tmpHasHeating != cell.m_hasHeating)
						{
							cell.m_hasHeating = cell.m_tmpHasHeating;
						}
						cell.m_tmpHasWater = false;
						cell.m_tmpHasSewage = false;
						cell.m_tmpHasHeating = false;
						this.m_waterGrid[index] = cell;
						index++;
					}
				}
			}
			else
			{
				// The work budget grows linearly over the spreading frames. For example, with
				// m_conductiveCells = 1000, frame 128 allows 7 processed units in total and frame
				// 191 allows 500. Frame 255 lifts the limit so the cycle always finishes.
				int cellLimit = (frame - 127) * this.m_conductiveCells >> 7;
				if (frame == 255)
				{
					cellLimit = 1000000000;
				}
				// Each pass snapshots the three queue ends, so units appended during a pass wait
				// for the next one, which gives breadth-first spreading outward from the sources.
				// The loop stops when a pass queues nothing new or the budget is reached.
				while (this.m_canContinue && this.m_processedCells < cellLimit)
				{
					this.m_canContinue = false;
					int waterUnitEnd = this.m_waterPulseUnitEnd;
					int sewageUnitEnd = this.m_sewagePulseUnitEnd;
					int heatingUnitEnd = this.m_heatingPulseUnitEnd;
					while (this.m_waterPulseUnitStart != waterUnitEnd)
					{
						WaterManager.PulseUnit unit = this.m_waterPulseUnits[this.m_waterPulseUnitStart];
						if (++this.m_waterPulseUnitStart == this.m_waterPulseUnits.Length)
						{
							this.m_waterPulseUnitStart = 0;
						}
						// Units keep the group they were queued with. Resolving to the root picks
						// up pressure gained through later merges.
						unit.m_group = this.GetRootWaterGroup(unit.m_group);
						uint pressure = this.m_waterPulseGroups[unit.m_group].m_curPressure;
						if (unit.m_node == 0)
						{
							int index = (int)unit.m_z * WATERGRID_RESOLUTION + (int)unit.m_x;
							WaterManager.Cell cell = this.m_waterGrid[index];
							// Fills a cell's negative pressure from the group pool. The cell
							// counts as served once it reaches zero or above. For example, with
							// cell pressure -40 and pool 25: amount = clamp(40, 0, 25) = 25, the
							// cell is left at -15 and unserved, and the pool is empty.
							if (cell.m_conductivity != 0 && !cell.m_tmpHasWater && pressure != 0u)
							{
								int amount = Mathf.Clamp(-cell.m_currentWaterPressure, 0, (int)pressure);
								pressure -= (uint)amount;
								cell.m_currentWaterPressure += (short)amount;
								if (cell.m_currentWaterPressure >= 0)
								{
									cell.m_tmpHasWater = true;
									// A served cell takes the pollution of its group's source
									// node, which later reaches TryFetchWater callers.
									cell.m_pollution = this.m_nodeData[this.m_waterPulseGroups[unit.m_group].m_node].m_pollution;
								}
								this.m_waterGrid[index] = cell;
								this.m_waterPulseGroups[unit.m_group].m_curPressure = pressure;
							}
							// While the pool still holds pressure the unit is finished and
							// counted. An empty pool requeues the unit so a later merge that
							// refills the root can still reach the cell. Requeueing does not set
							// m_canContinue and does not count as progress.
							if (pressure != 0u)
							{
								this.m_processedCells++;
							}
							else
							{
								this.m_waterPulseUnits[this.m_waterPulseUnitEnd] = unit;
								if (++this.m_waterPulseUnitEnd == this.m_waterPulseUnits.Length)
								{
									this.m_waterPulseUnitEnd = 0;
								}
							}
						}
						else if (pressure != 0u)
						{
							this.m_processedCells++;
							NetNode node = netManager.m_nodes.m_buffer[unit.m_node];
							// Masking with 4294967168u (~127u) clears the low 7 bits. Nodes whose
							// build index is not below that value are skipped and do not spread.
							if (node.m_flags != NetNode.Flags.None && node.m_buildIndex < (currentFrameIndex & 4294967168u))
							{
								// The reached node, and its building if any, take the source
								// node's pollution.
								byte pollution = this.m_nodeData[this.m_waterPulseGroups[unit.m_group].m_node].m_pollution;
								this.m_nodeData[unit.m_node].m_pollution = pollution;
								if (node.m_building != 0)
								{
									Singleton<BuildingManager>.instance.m_buildings.m_buffer[node.m_building].m_waterPollution = pollution;
								}
								// Spreads into the cells within 100 units of the node, then along
								// every attached segment to the node at its far end.
								this.ConductWaterToCells(unit.m_group, node.m_position.x, node.m_position.z, 100f);
								for (int i = 0; i < 8; i++)
								{
									ushort segment = node.GetSegment(i);
									if (segment != 0)
									{
										ushort segmentStart = netManager.m_segments.m_buffer[segment].m_startNode;
										ushort segmentEnd = netManager.m_segments.m_buffer[segment].m_endNode;
										ushort otherNode = (segmentStart == unit.m_node) ? segmentEnd : segmentStart;
										this.ConductWaterToNode(otherNode, ref netManager.m_nodes.m_buffer[otherNode], unit.m_group);
									}
								}
							}
						}
						else
						{
							// A node unit whose pool is empty is requeued, just like an empty cell
							// unit.
							this.m_waterPulseUnits[this.m_waterPulseUnitEnd] = unit;
							if (++this.m_waterPulseUnitEnd == this.m_waterPulseUnits.Length)
							{
								this.m_waterPulseUnitEnd = 0;
							}
						}
					}
					// Sewage spreading mirrors water, minus the pollution steps.
					while (this.m_sewagePulseUnitStart != sewageUnitEnd)
					{
						WaterManager.PulseUnit unit = this.m_sewagePulseUnits[this.m_sewagePulseUnitStart];
						if (++this.m_sewagePulseUnitStart == this.m_sewagePulseUnits.Length)
						{
							this.m_sewagePulseUnitStart = 0;
						}
						unit.m_group = this.GetRootSewageGroup(unit.m_group);
						uint pressure = this.m_sewagePulseGroups[unit.m_group].m_curPressure;
						if (unit.m_node == 0)
						{
							int index = (int)unit.m_z * WATERGRID_RESOLUTION + (int)unit.m_x;
							WaterManager.Cell cell = this.m_waterGrid[index];
							if (cell.m_conductivity != 0 && !cell.m_tmpHasSewage && pressure != 0u)
							{
								int amount = Mathf.Clamp(-cell.m_currentSewagePressure, 0, (int)pressure);
								pressure -= (uint)amount;
								cell.m_currentSewagePressure += (short)amount;
								if (cell.m_currentSewagePressure >= 0)
								{
									cell.m_tmpHasSewage = true;
								}
								this.m_waterGrid[index] = cell;
								this.m_sewagePulseGroups[unit.m_group].m_curPressure = pressure;
							}
							if (pressure != 0u)
							{
								this.m_processedCells++;
							}
							else
							{
								this.m_sewagePulseUnits[this.m_sewagePulseUnitEnd] = unit;
								if (++this.m_sewagePulseUnitEnd == this.m_sewagePulseUnits.Length)
								{
									this.m_sewagePulseUnitEnd = 0;
								}
							}
						}
						else if (pressure != 0u)
						{
							this.m_processedCells++;
							NetNode node = netManager.m_nodes.m_buffer[unit.m_node];
							if (node.m_flags != NetNode.Flags.None && node.m_buildIndex < (currentFrameIndex & 4294967168u))
							{
								this.ConductSewageToCells(unit.m_group, node.m_position.x, node.m_position.z, 100f);
								for (int i = 0; i < 8; i++)
								{
									ushort segment = node.GetSegment(i);
									if (segment != 0)
									{
										ushort segmentStart = netManager.m_segments.m_buffer[segment].m_startNode;
										ushort segmentEnd = netManager.m_segments.m_buffer[segment].m_endNode;
										ushort otherNode = (segmentStart == unit.m_node) ? segmentEnd : segmentStart;
										this.ConductSewageToNode(otherNode, ref netManager.m_nodes.m_buffer[otherNode], unit.m_group);
									}
								}
							}
						}
						else
						{
							this.m_sewagePulseUnits[this.m_sewagePulseUnitEnd] = unit;
							if (++this.m_sewagePulseUnitEnd == this.m_sewagePulseUnits.Length)
							{
								this.m_sewagePulseUnitEnd = 0;
							}
						}
					}
					// Heating spreading uses m_conductivity2. It follows only segments that are
					// Level2 water service, so heating travels on a subset of the pipes.
					while (this.m_heatingPulseUnitStart != heatingUnitEnd)
					{
						WaterManager.PulseUnit unit = this.m_heatingPulseUnits[this.m_heatingPulseUnitStart];
						if (++this.m_heatingPulseUnitStart == this.m_heatingPulseUnits.Length)
						{
							this.m_heatingPulseUnitStart = 0;
						}
						unit.m_group = this.GetRootHeatingGroup(unit.m_group);
						uint pressure = this.m_heatingPulseGroups[unit.m_group].m_curPressure;
						if (unit.m_node == 0)
						{
							int index = (int)unit.m_z * WATERGRID_RESOLUTION + (int)unit.m_x;
							WaterManager.Cell cell = this.m_waterGrid[index];
							if (cell.m_conductivity2 != 0 && !cell.m_tmpHasHeating && pressure != 0u)
							{
								int amount = Mathf.Clamp(-cell.m_currentHeatingPressure, 0, (int)pressure);
								pressure -= (uint)amount;
								cell.m_currentHeatingPressure += (short)amount;
								if (cell.m_currentHeatingPressure >= 0)
								{
									cell.m_tmpHasHeating = true;
								}
								this.m_waterGrid[index] = cell;
								this.m_heatingPulseGroups[unit.m_group].m_curPressure = pressure;
							}
							if (pressure != 0u)
							{
								this.m_processedCells++;
							}
							else
							{
								this.m_heatingPulseUnits[this.m_heatingPulseUnitEnd] = unit;
								if (++this.m_heatingPulseUnitEnd == this.m_heatingPulseUnits.Length)
								{
									this.m_heatingPulseUnitEnd = 0;
								}
							}
						}
						else if (pressure != 0u)
						{
							this.m_processedCells++;
							NetNode node = netManager.m_nodes.m_buffer[unit.m_node];
							if (node.m_flags != NetNode.Flags.None && node.m_buildIndex < (currentFrameIndex & 4294967168u))
							{
								this.ConductHeatingToCells(unit.m_group, node.m_position.x, node.m_position.z, 100f);
								for (int i = 0; i < 8; i++)
								{
									ushort segment = node.GetSegment(i);
									if (segment != 0)
									{
										NetInfo segmentInfo = netManager.m_segments.m_buffer[segment].Info;
										if (segmentInfo.m_class.m_service == ItemClass.Service.Water && segmentInfo.m_class.m_level == ItemClass.Level.Level2)
										{
											ushort segmentStart = netManager.m_segments.m_buffer[segment].m_startNode;
											ushort segmentEnd = netManager.m_segments.m_buffer[segment].m_endNode;
											ushort otherNode = (segmentStart == unit.m_node) ? segmentEnd : segmentStart;
											this.ConductHeatingToNode(otherNode, ref netManager.m_nodes.m_buffer[otherNode], unit.m_group);
										}
									}
								}
							}
						}
						else
						{
							this.m_heatingPulseUnits[this.m_heatingPulseUnitEnd] = unit;
							if (++this.m_heatingPulseUnitEnd == this.m_heatingPulseUnits.Length)
							{
								this.m_heatingPulseUnitEnd = 0;
							}
						}
					}
				}
				// Frame 255 splits each merged network's leftover pressure back among its member
				// groups, then stores it at their nodes as extra pressure. Each network is split
				// in three steps, and the order of the steps matters.
				if (frame == 255)
				{
					// Step 1: demand groups take a share of the root's remaining pool in
					// proportion to their demand, capped at that demand. For example, with root
					// pool 300 and root demand 400, a group wanting 100 gets 300 × 100 / 400 = 75.
					// The root then holds 225 for 300 of remaining demand, so later groups get the
					// same ratio. The 64-bit product avoids overflowing 32 bits.
					for (int i = 0; i < this.m_waterPulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_waterPulseGroups[i];
						if (group.m_mergeIndex != 65535 && group.m_collectPressure != 0u)
						{
							WaterManager.PulseGroup rootGroup = this.m_waterPulseGroups[group.m_mergeIndex];
							group.m_curPressure = (uint)((ulong)rootGroup.m_curPressure * (ulong)group.m_collectPressure / (ulong)rootGroup.m_collectPressure);
							if (group.m_collectPressure < group.m_curPressure)
							{
								group.m_curPressure = group.m_collectPressure;
							}
							rootGroup.m_curPressure -= group.m_curPressure;
							rootGroup.m_collectPressure -= group.m_collectPressure;
							this.m_waterPulseGroups[group.m_mergeIndex] = rootGroup;
							this.m_waterPulseGroups[i] = group;
						}
					}
					// Step 2: source groups without demand get back what is left above the root's
					// own remaining demand, in proportion to their source pressure. For example,
					// with pool 500 and root demand 100, 400 remains, and a group with 200 of the
					// root's 800 source pressure gets 100. If demand covers the pool, sources get
					// nothing.
					for (int i = 0; i < this.m_waterPulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_waterPulseGroups[i];
						if (group.m_mergeIndex != 65535 && group.m_collectPressure == 0u)
						{
							WaterManager.PulseGroup rootGroup = this.m_waterPulseGroups[group.m_mergeIndex];
							uint remaining = rootGroup.m_curPressure;
							if (rootGroup.m_collectPressure >= remaining)
							{
								remaining = 0u;
							}
							else
							{
								remaining -= rootGroup.m_collectPressure;
							}
							group.m_curPressure = (uint)((ulong)remaining * (ulong)group.m_origPressure / (ulong)rootGroup.m_origPressure);
							rootGroup.m_curPressure -= group.m_curPressure;
							rootGroup.m_origPressure -= group.m_origPressure;
							this.m_waterPulseGroups[group.m_mergeIndex] = rootGroup;
							this.m_waterPulseGroups[i] = group;
						}
					}
					// Step 3: every group still holding pressure, roots included, adds it to its
					// source node's extra pressure, with the total capped at 32767. The node
					// methods spend this during the next cycle.
					for (int i = 0; i < this.m_waterPulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_waterPulseGroups[i];
						if (group.m_curPressure != 0u)
						{
							WaterManager.Node data = this.m_nodeData[group.m_node];
							data.m_extraWaterPressure += (ushort)Mathf.Min((int)group.m_curPressure, 32767 - data.m_extraWaterPressure);
							this.m_nodeData[group.m_node] = data;
						}
					}
					// The same three steps for sewage.
					for (int i = 0; i < this.m_sewagePulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_sewagePulseGroups[i];
						if (group.m_mergeIndex != 65535 && group.m_collectPressure != 0u)
						{
							WaterManager.PulseGroup rootGroup = this.m_sewagePulseGroups[group.m_mergeIndex];
							group.m_curPressure = (uint)((ulong)rootGroup.m_curPressure * (ulong)group.m_collectPressure / (ulong)rootGroup.m_collectPressure);
							if (group.m_collectPressure < group.m_curPressure)
							{
								group.m_curPressure = group.m_collectPressure;
							}
							rootGroup.m_curPressure -= group.m_curPressure;
							rootGroup.m_collectPressure -= group.m_collectPressure;
							this.m_sewagePulseGroups[group.m_mergeIndex] = rootGroup;
							this.m_sewagePulseGroups[i] = group;
						}
					}
					for (int i = 0; i < this.m_sewagePulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_sewagePulseGroups[i];
						if (group.m_mergeIndex != 65535 && group.m_collectPressure == 0u)
						{
							WaterManager.PulseGroup rootGroup = this.m_sewagePulseGroups[group.m_mergeIndex];
							uint remaining = rootGroup.m_curPressure;
							if (rootGroup.m_collectPressure >= remaining)
							{
								remaining = 0u;
							}
							else
							{
								remaining -= rootGroup.m_collectPressure;
							}
							group.m_curPressure = (uint)((ulong)remaining * (ulong)group.m_origPressure / (ulong)rootGroup.m_origPressure);
							rootGroup.m_curPressure -= group.m_curPressure;
							rootGroup.m_origPressure -= group.m_origPressure;
							this.m_sewagePulseGroups[group.m_mergeIndex] = rootGroup;
							this.m_sewagePulseGroups[i] = group;
						}
					}
					for (int i = 0; i < this.m_sewagePulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_sewagePulseGroups[i];
						if (group.m_curPressure != 0u)
						{
							WaterManager.Node data = this.m_nodeData[group.m_node];
							data.m_extraSewagePressure += (ushort)Mathf.Min((int)group.m_curPressure, 32767 - data.m_extraSewagePressure);
							this.m_nodeData[group.m_node] = data;
						}
					}
					// Heating has no demand, so each merged group simply gets back the root's pool
					// in proportion to its source pressure.
					for (int i = 0; i < this.m_heatingPulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_heatingPulseGroups[i];
						if (group.m_mergeIndex != 65535)
						{
							WaterManager.PulseGroup rootGroup = this.m_heatingPulseGroups[group.m_mergeIndex];
							group.m_curPressure = (uint)((ulong)rootGroup.m_curPressure * (ulong)group.m_origPressure / (ulong)rootGroup.m_origPressure);
							rootGroup.m_curPressure -= group.m_curPressure;
							rootGroup.m_origPressure -= group.m_origPressure;
							this.m_heatingPulseGroups[group.m_mergeIndex] = rootGroup;
							this.m_heatingPulseGroups[i] = group;
						}
					}
					for (int i = 0; i < this.m_heatingPulseGroupCount; i++)
					{
						WaterManager.PulseGroup group = this.m_heatingPulseGroups[i];
						if (group.m_curPressure != 0u)
						{
							WaterManager.Node data = this.m_nodeData[group.m_node];
							data.m_extraHeatingPressure += (ushort)Mathf.Min((int)group.m_curPressure, 32767 - data.m_extraHeatingPressure);
							this.m_nodeData[group.m_node] = data;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Rebuilds conductivity and nearest pipe segments for every cell overlapping a world-space
	/// rectangle. Cells are cleared first, then each nearby water-service segment raises the cells
	/// within reach. Cells left without conductivity lose all pressure and service state. The
	/// changed cells are marked for a texture redraw.
	/// </summary>
	public void UpdateGrid(float minX, float minZ, float maxX, float maxZ)
	{
		int minCellX = Mathf.Max((int)(minX / WATERGRID_CELL_SIZE + 128f), 0);
		int minCellZ = Mathf.Max((int)(minZ / WATERGRID_CELL_SIZE + 128f), 0);
		int maxCellX = Mathf.Min((int)(maxX / WATERGRID_CELL_SIZE + 128f), 255);
		int maxCellZ = Mathf.Min((int)(maxZ / WATERGRID_CELL_SIZE + 128f), 255);
		for (int z = minCellZ; z <= maxCellZ; z++)
		{
			int index = z * WATERGRID_RESOLUTION + minCellX;
			for (int x = minCellX; x <= maxCellX; x++)
			{
				this.m_waterGrid[index].m_conductivity = 0;
				this.m_waterGrid[index].m_conductivity2 = 0;
				this.m_waterGrid[index].m_closestPipeSegment = 0;
				this.m_waterGrid[index].m_closestPipeSegment2 = 0;
				index++;
			}
		}
		// The search area is the cell range widened by the 100-unit pipe radius, so segments just
		// outside still count.
		float areaMinX = ((float)minCellX - 128f) * WATERGRID_CELL_SIZE - 100f;
		float areaMinZ = ((float)minCellZ - 128f) * WATERGRID_CELL_SIZE - 100f;
		float areaMaxX = ((float)maxCellX - 128f + 1f) * WATERGRID_CELL_SIZE + 100f;
		float areaMaxZ = ((float)maxCellZ - 128f + 1f) * WATERGRID_CELL_SIZE + 100f;
		// The net manager's segment grid is 270 by 270 buckets of 64 world units with a +135
		// offset, so indices are clamped to 0..269.
		int minGridX = Mathf.Max((int)(areaMinX / 64f + 135f), 0);
		int minGridZ = Mathf.Max((int)(areaMinZ / 64f + 135f), 0);
		int maxGridX = Mathf.Min((int)(areaMaxX / 64f + 135f), 269);
		int maxGridZ = Mathf.Min((int)(areaMaxZ / 64f + 135f), 269);
		float radius = 100f;
		Array16<NetNode> nodes = Singleton<NetManager>.instance.m_nodes;
		Array16<NetSegment> segments = Singleton<NetManager>.instance.m_segments;
		ushort[] segmentGrid = Singleton<NetManager>.instance.m_segmentGrid;
		for (int gridZ = minGridZ; gridZ <= maxGridZ; gridZ++)
		{
			for (int gridX = minGridX; gridX <= maxGridX; gridX++)
			{
				ushort segment = segmentGrid[gridZ * 270 + gridX];
				int count = 0;
				// Walks the bucket's linked list through m_nextGridSegment. The 32768-step counter
				// stops the walk with an error log if the list loops.
				while (segment != 0)
				{
					NetSegment.Flags flags = segments.m_buffer[segment].m_flags;
					// Only segments that are Created and not Deleted, and whose service is Water
					// at Level2 or lower, contribute.
					if ((flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted)) == NetSegment.Flags.Created)
					{
						NetInfo info = segments.m_buffer[segment].Info;
						if (info.m_class.m_service == ItemClass.Service.Water && info.m_class.m_level <= ItemClass.Level.Level2)
						{
							ushort startNode = segments.m_buffer[segment].m_startNode;
							ushort endNode = segments.m_buffer[segment].m_endNode;
							Vector2 startPos = VectorUtils.XZ(nodes.m_buffer[startNode].m_position);
							Vector2 endPos = VectorUtils.XZ(nodes.m_buffer[endNode].m_position);
							// Each value is the largest amount an endpoint lies outside the area
							// on any side. A negative value means the endpoint is inside, and the
							// segment is used if either endpoint is.
							float startOutside = Mathf.Max(Mathf.Max(areaMinX - startPos.x, areaMinZ - startPos.y), Mathf.Max(startPos.x - areaMaxX, startPos.y - areaMaxZ));
							float endOutside = Mathf.Max(Mathf.Max(areaMinX - endPos.x, areaMinZ - endPos.y), Mathf.Max(endPos.x - areaMaxX, endPos.y - areaMaxZ));
							if (startOutside < 0f || endOutside < 0f)
							{
								int segMinX = Mathf.Max((int)((Mathf.Min(startPos.x, endPos.x) - radius) / WATERGRID_CELL_SIZE + 128f), minCellX);
								int segMinZ = Mathf.Max((int)((Mathf.Min(startPos.y, endPos.y) - radius) / WATERGRID_CELL_SIZE + 128f), minCellZ);
								int segMaxX = Mathf.Min((int)((Mathf.Max(startPos.x, endPos.x) + radius) / WATERGRID_CELL_SIZE + 128f), maxCellX);
								int segMaxZ = Mathf.Min((int)((Mathf.Max(startPos.y, endPos.y) + radius) / WATERGRID_CELL_SIZE + 128f), maxCellZ);
								for (int z = segMinZ; z <= segMaxZ; z++)
								{
									int index = z * WATERGRID_RESOLUTION + segMinX;
									float cellZ = ((float)z + 0.5f - 128f) * WATERGRID_CELL_SIZE;
									for (int x = segMinX; x <= segMaxX; x++)
									{
										float cellX = ((float)x + 0.5f - 128f) * WATERGRID_CELL_SIZE;
										float t;
										float distance = Segment2.DistanceSqr(startPos, endPos, new Vector2(cellX, cellZ), out t);
										distance = Mathf.Sqrt(distance);
										if (distance < radius + 19.125f)
										{
											// 0.013071896 is 1 / 76.5, so conductivity falls from
											// 1.557 at distance 0 (capped to 255) to 0.25 at
											// distance 100. For example, distance 50 gives 0.904,
											// which is 230. Distance 100 gives 64, below
											// CONDUCTIVITY_LIMIT, and 96 is reached near distance
											// 90.
											float conductivity = (radius - distance) * 0.013071896f + 0.25f;
											int value = Mathf.Min(255, Mathf.RoundToInt(conductivity * 255f));
											// The strongest segment wins a cell, and its id
											// becomes the cell's closest segment for the check and
											// fetch methods.
											if (value > (int)this.m_waterGrid[index].m_conductivity)
											{
												this.m_waterGrid[index].m_conductivity = (byte)value;
												this.m_waterGrid[index].m_closestPipeSegment = segment;
											}
											// Level2 segments also feed the separate heating
											// conductivity and heating segment.
											if (info.m_class.m_level == ItemClass.Level.Level2 && value > (int)this.m_waterGrid[index].m_conductivity2)
											{
												this.m_waterGrid[index].m_conductivity2 = (byte)value;
												this.m_waterGrid[index].m_closestPipeSegment2 = segment;
											}
										}
										index++;
									}
								}
							}
						}
					}
					segment = segments.m_buffer[segment].m_nextGridSegment;
					if (++count >= 32768)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		for (int z = minCellZ; z <= maxCellZ; z++)
		{
			int index = z * WATERGRID_RESOLUTION + minCellX;
			for (int x = minCellX; x <= maxCellX; x++)
			{
				WaterManager.Cell cell = this.m_waterGrid[index];
				// A cell no pipe reaches drops all pressure, claims and service, so stale state
				// cannot reappear if a pipe returns. A cell with water reach but no heating reach
				// clears only its heating fields.
				if (cell.m_conductivity == 0)
				{
					cell.m_currentWaterPressure = 0;
					cell.m_currentSewagePressure = 0;
					cell.m_currentHeatingPressure = 0;
					cell.m_waterPulseGroup = 65535;
					cell.m_sewagePulseGroup = 65535;
					cell.m_heatingPulseGroup = 65535;
					cell.m_tmpHasWater = false;
					cell.m_tmpHasSewage = false;
					cell.m_tmpHasHeating = false;
					cell.m_hasWater = false;
					cell.m_hasSewage = false;
					cell.m_hasHeating = false;
					cell.m_pollution = 0;
					this.m_waterGrid[index] = cell;
				}
				else if (cell.m_conductivity2 == 0)
				{
					cell.m_currentHeatingPressure = 0;
					cell.m_heatingPulseGroup = 65535;
					cell.m_tmpHasHeating = false;
					cell.m_hasHeating = false;
					this.m_waterGrid[index] = cell;
				}
				index++;
			}
		}
		this.AreaModified(minCellX, minCellZ, maxCellX, maxCellZ);
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new WaterManager.Data());
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("WaterManager.UpdateData");
		base.UpdateData(mode);
		if (this.m_refreshGrid)
		{
			// The rectangle covers far more than the 9792-unit grid, so every cell is rebuilt.
			this.UpdateGrid(-100000f, -100000f, 100000f, 100000f);
		}
		// Starting a game or scenario from a map discards any loaded guides, and missing guides
		// are created fresh.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || this.m_waterPumpMissingGuide == null)
		{
			this.m_waterPumpMissingGuide = new BuildingTypeGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap || this.m_drainPipeMissingGuide == null)
		{
			this.m_drainPipeMissingGuide = new BuildingTypeGuide();
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	/// <summary>
	/// Grows the shared dirty rectangle to cover the given cells. UpdateTexture takes and resets it
	/// under the same lock.
	/// </summary>
	public void AreaModified(int minX, int minZ, int maxX, int maxZ)
	{
		while (!Monitor.TryEnter(this.m_waterGrid, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			this.m_modifiedX1 = Mathf.Min(this.m_modifiedX1, minX);
			this.m_modifiedZ1 = Mathf.Min(this.m_modifiedZ1, minZ);
			this.m_modifiedX2 = Mathf.Max(this.m_modifiedX2, maxX);
			this.m_modifiedZ2 = Mathf.Max(this.m_modifiedZ2, maxZ);
		}
		finally
		{
			Monitor.Exit(this.m_waterGrid);
		}
	}

	/// <summary>
	/// The explicit interface members forward to the base class implementations.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return base.GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return base.GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		base.SimulationStep(subStep);
	}

	string IRenderableManager.GetName()
	{
		return base.GetName();
	}

	DrawCallData IRenderableManager.GetDrawCallData()
	{
		return base.GetDrawCallData();
	}

	void IRenderableManager.BeginRendering(RenderManager.CameraInfo cameraInfo)
	{
		base.BeginRendering(cameraInfo);
	}

	void IRenderableManager.EndRendering(RenderManager.CameraInfo cameraInfo)
	{
		base.EndRendering(cameraInfo);
	}

	void IRenderableManager.BeginOverlay(RenderManager.CameraInfo cameraInfo)
	{
		base.BeginOverlay(cameraInfo);
	}

	void IRenderableManager.EndOverlay(RenderManager.CameraInfo cameraInfo)
	{
		base.EndOverlay(cameraInfo);
	}

	void IRenderableManager.UndergroundOverlay(RenderManager.CameraInfo cameraInfo)
	{
		base.UndergroundOverlay(cameraInfo);
	}

	/// <summary>
	/// Writes and reads the manager's state in a fixed order that Serialize and Deserialize must
	/// share. Per-cell fields other than conductivity are stored only for cells whose conductivity
	/// (or conductivity2 for heating fields) is non-zero. That is why both conductivity arrays come
	/// first: the reader needs them to know which cells have entries.
	/// </summary>
	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "WaterManager");
			WaterManager instance = Singleton<WaterManager>.instance;
			WaterManager.Cell[] grid = instance.m_waterGrid;
			int cellCount = grid.Length;
			EncodedArray.Byte conductivity = EncodedArray.Byte.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				conductivity.Write(grid[i].m_conductivity);
			}
			conductivity.EndWrite();
			EncodedArray.Byte conductivity2 = EncodedArray.Byte.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				conductivity2.Write(grid[i].m_conductivity2);
			}
			conductivity2.EndWrite();
			EncodedArray.Short waterPressure = EncodedArray.Short.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				// Zero-conductivity cells are skipped, and Deserialize restores their fields to
				// defaults.
				if (grid[i].m_conductivity != 0)
				{
					waterPressure.Write(grid[i].m_currentWaterPressure);
				}
			}
			waterPressure.EndWrite();
			EncodedArray.Short sewagePressure = EncodedArray.Short.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					sewagePressure.Write(grid[i].m_currentSewagePressure);
				}
			}
			sewagePressure.EndWrite();
			EncodedArray.Short heatingPressure = EncodedArray.Short.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity2 != 0)
				{
					heatingPressure.Write(grid[i].m_currentHeatingPressure);
				}
			}
			heatingPressure.EndWrite();
			EncodedArray.UShort waterGroup = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					waterGroup.Write(grid[i].m_waterPulseGroup);
				}
			}
			waterGroup.EndWrite();
			EncodedArray.UShort sewageGroup = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					sewageGroup.Write(grid[i].m_sewagePulseGroup);
				}
			}
			sewageGroup.EndWrite();
			EncodedArray.UShort heatingGroup = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity2 != 0)
				{
					heatingGroup.Write(grid[i].m_heatingPulseGroup);
				}
			}
			heatingGroup.EndWrite();
			EncodedArray.UShort closestSegment = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					closestSegment.Write(grid[i].m_closestPipeSegment);
				}
			}
			closestSegment.EndWrite();
			EncodedArray.UShort closestSegment2 = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity2 != 0)
				{
					closestSegment2.Write(grid[i].m_closestPipeSegment2);
				}
			}
			closestSegment2.EndWrite();
			EncodedArray.Bool hasWater = EncodedArray.Bool.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					hasWater.Write(grid[i].m_hasWater);
				}
			}
			hasWater.EndWrite();
			EncodedArray.Bool hasSewage = EncodedArray.Bool.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					hasSewage.Write(grid[i].m_hasSewage);
				}
			}
			hasSewage.EndWrite();
			EncodedArray.Bool hasHeating = EncodedArray.Bool.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity2 != 0)
				{
					hasHeating.Write(grid[i].m_hasHeating);
				}
			}
			hasHeating.EndWrite();
			EncodedArray.Bool tmpHasWater = EncodedArray.Bool.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					tmpHasWater.Write(grid[i].m_tmpHasWater);
				}
			}
			tmpHasWater.EndWrite();
			EncodedArray.Bool tmpHasSewage = EncodedArray.Bool.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					tmpHasSewage.Write(grid[i].m_tmpHasSewage);
				}
			}
			tmpHasSewage.EndWrite();
			EncodedArray.Bool tmpHasHeating = EncodedArray.Bool.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity2 != 0)
				{
					tmpHasHeating.Write(grid[i].m_tmpHasHeating);
				}
			}
			tmpHasHeating.EndWrite();
			EncodedArray.Byte pollution = EncodedArray.Byte.BeginWrite(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					pollution.Write(grid[i].m_pollution);
				}
			}
			pollution.EndWrite();
			// Group counts fit in UInt16 because they never exceed MAX_PULSE_GROUPS. Heating
			// groups omit collect pressure, which they never hold.
			s.WriteUInt16((uint)instance.m_waterPulseGroupCount);
			for (int i = 0; i < instance.m_waterPulseGroupCount; i++)
			{
				s.WriteUInt32(instance.m_waterPulseGroups[i].m_origPressure);
				s.WriteUInt32(instance.m_waterPulseGroups[i].m_curPressure);
				s.WriteUInt32(instance.m_waterPulseGroups[i].m_collectPressure);
				s.WriteUInt16((uint)instance.m_waterPulseGroups[i].m_mergeIndex);
				s.WriteUInt16((uint)instance.m_waterPulseGroups[i].m_mergeCount);
				s.WriteUInt16((uint)instance.m_waterPulseGroups[i].m_node);
			}
			s.WriteUInt16((uint)instance.m_sewagePulseGroupCount);
			for (int i = 0; i < instance.m_sewagePulseGroupCount; i++)
			{
				s.WriteUInt32(instance.m_sewagePulseGroups[i].m_origPressure);
				s.WriteUInt32(instance.m_sewagePulseGroups[i].m_curPressure);
				s.WriteUInt32(instance.m_sewagePulseGroups[i].m_collectPressure);
				s.WriteUInt16((uint)instance.m_sewagePulseGroups[i].m_mergeIndex);
				s.WriteUInt16((uint)instance.m_sewagePulseGroups[i].m_mergeCount);
				s.WriteUInt16((uint)instance.m_sewagePulseGroups[i].m_node);
			}
			s.WriteUInt16((uint)instance.m_heatingPulseGroupCount);
			for (int i = 0; i < instance.m_heatingPulseGroupCount; i++)
			{
				s.WriteUInt32(instance.m_heatingPulseGroups[i].m_origPressure);
				s.WriteUInt32(instance.m_heatingPulseGroups[i].m_curPressure);
				s.WriteUInt16((uint)instance.m_heatingPulseGroups[i].m_mergeIndex);
				s.WriteUInt16((uint)instance.m_heatingPulseGroups[i].m_mergeCount);
				s.WriteUInt16((uint)instance.m_heatingPulseGroups[i].m_node);
			}
			// Queue length from the ring indices, adding the array length when End has wrapped
			// below Start. The units are then written from Start to End in queue order.
			int waterUnitCount = instance.m_waterPulseUnitEnd - instance.m_waterPulseUnitStart;
			if (waterUnitCount < 0)
			{
				waterUnitCount += instance.m_waterPulseUnits.Length;
			}
			s.WriteUInt16((uint)waterUnitCount);
			int waterUnit = instance.m_waterPulseUnitStart;
			while (waterUnit != instance.m_waterPulseUnitEnd)
			{
				s.WriteUInt16((uint)instance.m_waterPulseUnits[waterUnit].m_group);
				s.WriteUInt16((uint)instance.m_waterPulseUnits[waterUnit].m_node);
				s.WriteUInt8((uint)instance.m_waterPulseUnits[waterUnit].m_x);
				s.WriteUInt8((uint)instance.m_waterPulseUnits[waterUnit].m_z);
				if (++waterUnit >= instance.m_waterPulseUnits.Length)
				{
					waterUnit = 0;
				}
			}
			int sewageUnitCount = instance.m_sewagePulseUnitEnd - instance.m_sewagePulseUnitStart;
			if (sewageUnitCount < 0)
			{
				sewageUnitCount += instance.m_sewagePulseUnits.Length;
			}
			s.WriteUInt16((uint)sewageUnitCount);
			int sewageUnit = instance.m_sewagePulseUnitStart;
			while (sewageUnit != instance.m_sewagePulseUnitEnd)
			{
				s.WriteUInt16((uint)instance.m_sewagePulseUnits[sewageUnit].m_group);
				s.WriteUInt16((uint)instance.m_sewagePulseUnits[sewageUnit].m_node);
				s.WriteUInt8((uint)instance.m_sewagePulseUnits[sewageUnit].m_x);
				s.WriteUInt8((uint)instance.m_sewagePulseUnits[sewageUnit].m_z);
				if (++sewageUnit >= instance.m_sewagePulseUnits.Length)
				{
					sewageUnit = 0;
				}
			}
			int heatingUnitCount = instance.m_heatingPulseUnitEnd - instance.m_heatingPulseUnitStart;
			if (heatingUnitCount < 0)
			{
				heatingUnitCount += instance.m_heatingPulseUnits.Length;
			}
			s.WriteUInt16((uint)heatingUnitCount);
			int heatingUnit = instance.m_heatingPulseUnitStart;
			while (heatingUnit != instance.m_heatingPulseUnitEnd)
			{
				s.WriteUInt16((uint)instance.m_heatingPulseUnits[heatingUnit].m_group);
				s.WriteUInt16((uint)instance.m_heatingPulseUnits[heatingUnit].m_node);
				s.WriteUInt8((uint)instance.m_heatingPulseUnits[heatingUnit].m_x);
				s.WriteUInt8((uint)instance.m_heatingPulseUnits[heatingUnit].m_z);
				if (++heatingUnit >= instance.m_heatingPulseUnits.Length)
				{
					heatingUnit = 0;
				}
			}
			// Every node slot is written for each field, 32768 entries per array.
			EncodedArray.UShort nodeWaterGroup = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeWaterGroup.Write(instance.m_nodeData[i].m_waterPulseGroup);
			}
			nodeWaterGroup.EndWrite();
			EncodedArray.UShort nodeCurWater = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeCurWater.Write(instance.m_nodeData[i].m_curWaterPressure);
			}
			nodeCurWater.EndWrite();
			EncodedArray.UShort nodeExtraWater = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeExtraWater.Write(instance.m_nodeData[i].m_extraWaterPressure);
			}
			nodeExtraWater.EndWrite();
			EncodedArray.UShort nodeSewageGroup = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeSewageGroup.Write(instance.m_nodeData[i].m_sewagePulseGroup);
			}
			nodeSewageGroup.EndWrite();
			EncodedArray.UShort nodeCurSewage = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeCurSewage.Write(instance.m_nodeData[i].m_curSewagePressure);
			}
			nodeCurSewage.EndWrite();
			EncodedArray.UShort nodeExtraSewage = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeExtraSewage.Write(instance.m_nodeData[i].m_extraSewagePressure);
			}
			nodeExtraSewage.EndWrite();
			EncodedArray.UShort nodeHeatingGroup = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeHeatingGroup.Write(instance.m_nodeData[i].m_heatingPulseGroup);
			}
			nodeHeatingGroup.EndWrite();
			EncodedArray.UShort nodeCurHeating = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeCurHeating.Write(instance.m_nodeData[i].m_curHeatingPressure);
			}
			nodeCurHeating.EndWrite();
			EncodedArray.UShort nodeExtraHeating = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeExtraHeating.Write(instance.m_nodeData[i].m_extraHeatingPressure);
			}
			nodeExtraHeating.EndWrite();
			EncodedArray.Byte nodePollution = EncodedArray.Byte.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodePollution.Write(instance.m_nodeData[i].m_pollution);
			}
			nodePollution.EndWrite();
			EncodedArray.UShort nodeCollectWater = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeCollectWater.Write(instance.m_nodeData[i].m_collectWaterPressure);
			}
			nodeCollectWater.EndWrite();
			EncodedArray.UShort nodeCollectSewage = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < 32768; i++)
			{
				nodeCollectSewage.Write(instance.m_nodeData[i].m_collectSewagePressure);
			}
			nodeCollectSewage.EndWrite();
			// The spreading progress is saved too, so a cycle interrupted by saving resumes where
			// it stopped.
			s.WriteInt32(instance.m_processedCells);
			s.WriteInt32(instance.m_conductiveCells);
			s.WriteBool(instance.m_canContinue);
			s.WriteObject<BuildingTypeGuide>(instance.m_waterPumpMissingGuide);
			s.WriteObject<BuildingTypeGuide>(instance.m_drainPipeMissingGuide);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "WaterManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "WaterManager");
			WaterManager instance = Singleton<WaterManager>.instance;
			WaterManager.Cell[] grid = instance.m_waterGrid;
			int cellCount = grid.Length;
			EncodedArray.Byte conductivity = EncodedArray.Byte.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				grid[i].m_conductivity = conductivity.Read();
			}
			conductivity.EndRead();
			// Data written before format version 227 has no heating fields, so those are zeroed or
			// set to the 65535 sentinel instead of read.
			if (s.version >= 227u)
			{
				EncodedArray.Byte conductivity2 = EncodedArray.Byte.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					grid[i].m_conductivity2 = conductivity2.Read();
				}
				conductivity2.EndRead();
			}
			else
			{
				for (int i = 0; i < cellCount; i++)
				{
					grid[i].m_conductivity2 = 0;
				}
			}
			EncodedArray.Short waterPressure = EncodedArray.Short.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_currentWaterPressure = waterPressure.Read();
				}
				else
				{
					grid[i].m_currentWaterPressure = 0;
				}
			}
			waterPressure.EndRead();
			EncodedArray.Short sewagePressure = EncodedArray.Short.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_currentSewagePressure = sewagePressure.Read();
				}
				else
				{
					grid[i].m_currentSewagePressure = 0;
				}
			}
			sewagePressure.EndRead();
			if (s.version >= 227u)
			{
				EncodedArray.Short heatingPressure = EncodedArray.Short.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					if (grid[i].m_conductivity2 != 0)
					{
						grid[i].m_currentHeatingPressure = heatingPressure.Read();
					}
					else
					{
						grid[i].m_currentHeatingPressure = 0;
					}
				}
				heatingPressure.EndRead();
			}
			else
			{
				for (int i = 0; i < cellCount; i++)
				{
					grid[i].m_currentHeatingPressure = 0;
				}
			}
			EncodedArray.UShort waterGroup = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_waterPulseGroup = waterGroup.Read();
				}
				else
				{
					grid[i].m_waterPulseGroup = 65535;
				}
			}
			waterGroup.EndRead();
			EncodedArray.UShort sewageGroup = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_sewagePulseGroup = sewageGroup.Read();
				}
				else
				{
					grid[i].m_sewagePulseGroup = 65535;
				}
			}
			sewageGroup.EndRead();
			if (s.version >= 227u)
			{
				EncodedArray.UShort heatingGroup = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					if (grid[i].m_conductivity2 != 0)
					{
						grid[i].m_heatingPulseGroup = heatingGroup.Read();
					}
					else
					{
						grid[i].m_heatingPulseGroup = 65535;
					}
				}
				heatingGroup.EndRead();
			}
			else
			{
				for (int i = 0; i < cellCount; i++)
				{
					grid[i].m_heatingPulseGroup = 65535;
				}
			}
			// Closest-segment data exists only from format version 73. Without it the grid is
			// flagged for a full UpdateGrid in UpdateData.
			if (s.version >= 73u)
			{
				EncodedArray.UShort closestSegment = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					if (grid[i].m_conductivity != 0)
					{
						grid[i].m_closestPipeSegment = closestSegment.Read();
					}
					else
					{
						grid[i].m_closestPipeSegment = 0;
					}
				}
				closestSegment.EndRead();
				instance.m_refreshGrid = false;
			}
			else
			{
				instance.m_refreshGrid = true;
			}
			if (s.version >= 227u)
			{
				EncodedArray.UShort closestSegment2 = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					if (grid[i].m_conductivity2 != 0)
					{
						grid[i].m_closestPipeSegment2 = closestSegment2.Read();
					}
					else
					{
						grid[i].m_closestPipeSegment2 = 0;
					}
				}
				closestSegment2.EndRead();
			}
			else
			{
				for (int i = 0; i < cellCount; i++)
				{
					grid[i].m_closestPipeSegment2 = 0;
				}
			}
			EncodedArray.Bool hasWater = EncodedArray.Bool.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_hasWater = hasWater.Read();
				}
				else
				{
					grid[i].m_hasWater = false;
				}
			}
			hasWater.EndRead();
			EncodedArray.Bool hasSewage = EncodedArray.Bool.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_hasSewage = hasSewage.Read();
				}
				else
				{
					grid[i].m_hasSewage = false;
				}
			}
			hasSewage.EndRead();
			if (s.version >= 227u)
			{
				EncodedArray.Bool hasHeating = EncodedArray.Bool.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					if (grid[i].m_conductivity2 != 0)
					{
						grid[i].m_hasHeating = hasHeating.Read();
					}
					else
					{
						grid[i].m_hasHeating = false;
					}
				}
				hasHeating.EndRead();
			}
			else
			{
				for (int i = 0; i < cellCount; i++)
				{
					grid[i].m_hasHeating = false;
				}
			}
			EncodedArray.Bool tmpHasWater = EncodedArray.Bool.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_tmpHasWater = tmpHasWater.Read();
				}
				else
				{
					grid[i].m_tmpHasWater = false;
				}
			}
			tmpHasWater.EndRead();
			EncodedArray.Bool tmpHasSewage = EncodedArray.Bool.BeginRead(s);
			for (int i = 0; i < cellCount; i++)
			{
				if (grid[i].m_conductivity != 0)
				{
					grid[i].m_tmpHasSewage = tmpHasSewage.Read();
				}
				else
				{
					grid[i].m_tmpHasSewage = false;
				}
			}
			tmpHasSewage.EndRead();
			if (s.version >= 227u)
			{
				EncodedArray.Bool tmpHasHeating = EncodedArray.Bool.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					if (grid[i].m_conductivity2 != 0)
					{
						grid[i].m_tmpHasHeating = tmpHasHeating.Read();
					}
					else
					{
						grid[i].m_tmpHasHeating = false;
					}
				}
				tmpHasHeating.EndRead();
			}
			else
			{
				for (int i = 0; i < cellCount; i++)
				{
					grid[i].m_tmpHasHeating = false;
				}
			}
			if (s.version >= 23u)
			{
				EncodedArray.Byte pollution = EncodedArray.Byte.BeginRead(s);
				for (int i = 0; i < cellCount; i++)
				{
					if (grid[i].m_conductivity != 0)
					{
						grid[i].m_pollution = pollution.Read();
					}
					else
					{
						grid[i].m_pollution = 0;
					}
				}
				pollution.EndRead();
			}
			// Collect pressure for water groups is read only from format version 270 onward
			// (sewage from 306), otherwise it is 0.
			instance.m_waterPulseGroupCount = (int)s.ReadUInt16();
			for (int i = 0; i < instance.m_waterPulseGroupCount; i++)
			{
				instance.m_waterPulseGroups[i].m_origPressure = s.ReadUInt32();
				instance.m_waterPulseGroups[i].m_curPressure = s.ReadUInt32();
				if (s.version >= 270u)
				{
					instance.m_waterPulseGroups[i].m_collectPressure = s.ReadUInt32();
				}
				else
				{
					instance.m_waterPulseGroups[i].m_collectPressure = 0u;
				}
				instance.m_waterPulseGroups[i].m_mergeIndex = (ushort)s.ReadUInt16();
				instance.m_waterPulseGroups[i].m_mergeCount = (ushort)s.ReadUInt16();
				instance.m_waterPulseGroups[i].m_node = (ushort)s.ReadUInt16();
			}
			instance.m_sewagePulseGroupCount = (int)s.ReadUInt16();
			for (int i = 0; i < instance.m_sewagePulseGroupCount; i++)
			{
				instance.m_sewagePulseGroups[i].m_origPressure = s.ReadUInt32();
				instance.m_sewagePulseGroups[i].m_curPressure = s.ReadUInt32();
				if (s.version >= 306u)
				{
					instance.m_sewagePulseGroups[i].m_collectPressure = s.ReadUInt32();
				}
				else
				{
					instance.m_sewagePulseGroups[i].m_collectPressure = 0u;
				}
				instance.m_sewagePulseGroups[i].m_mergeIndex = (ushort)s.ReadUInt16();
				instance.m_sewagePulseGroups[i].m_mergeCount = (ushort)s.ReadUInt16();
				instance.m_sewagePulseGroups[i].m_node = (ushort)s.ReadUInt16();
			}
			if (s.version >= 227u)
			{
				instance.m_heatingPulseGroupCount = (int)s.ReadUInt16();
				for (int i = 0; i < instance.m_heatingPulseGroupCount; i++)
				{
					instance.m_heatingPulseGroups[i].m_origPressure = s.ReadUInt32();
					instance.m_heatingPulseGroups[i].m_curPressure = s.ReadUInt32();
					instance.m_heatingPulseGroups[i].m_mergeIndex = (ushort)s.ReadUInt16();
					instance.m_heatingPulseGroups[i].m_mergeCount = (ushort)s.ReadUInt16();
					instance.m_heatingPulseGroups[i].m_node = (ushort)s.ReadUInt16();
				}
			}
			else
			{
				instance.m_heatingPulseGroupCount = 0;
			}
			// Queues are restored starting at index 0, so End equals the count, wrapped modulo the
			// array length.
			int waterUnitCount = (int)s.ReadUInt16();
			instance.m_waterPulseUnitStart = 0;
			instance.m_waterPulseUnitEnd = waterUnitCount % instance.m_waterPulseUnits.Length;
			for (int i = 0; i < waterUnitCount; i++)
			{
				instance.m_waterPulseUnits[i].m_group = (ushort)s.ReadUInt16();
				instance.m_waterPulseUnits[i].m_node = (ushort)s.ReadUInt16();
				instance.m_waterPulseUnits[i].m_x = (byte)s.ReadUInt8();
				instance.m_waterPulseUnits[i].m_z = (byte)s.ReadUInt8();
			}
			int sewageUnitCount = (int)s.ReadUInt16();
			instance.m_sewagePulseUnitStart = 0;
			instance.m_sewagePulseUnitEnd = sewageUnitCount % instance.m_sewagePulseUnits.Length;
			for (int i = 0; i < sewageUnitCount; i++)
			{
				instance.m_sewagePulseUnits[i].m_group = (ushort)s.ReadUInt16();
				instance.m_sewagePulseUnits[i].m_node = (ushort)s.ReadUInt16();
				instance.m_sewagePulseUnits[i].m_x = (byte)s.ReadUInt8();
				instance.m_sewagePulseUnits[i].m_z = (byte)s.ReadUInt8();
			}
			if (s.version >= 227u)
			{
				int heatingUnitCount = (int)s.ReadUInt16();
				instance.m_heatingPulseUnitStart = 0;
				instance.m_heatingPulseUnitEnd = heatingUnitCount % instance.m_heatingPulseUnits.Length;
				for (int i = 0; i < heatingUnitCount; i++)
				{
					instance.m_heatingPulseUnits[i].m_group = (ushort)s.ReadUInt16();
					instance.m_heatingPulseUnits[i].m_node = (ushort)s.ReadUInt16();
					instance.m_heatingPulseUnits[i].m_x = (byte)s.ReadUInt8();
					instance.m_heatingPulseUnits[i].m_z = (byte)s.ReadUInt8();
				}
			}
			else
			{
				instance.m_heatingPulseUnitStart = 0;
				instance.m_heatingPulseUnitEnd = 0;
			}
			int nodeCount;
			// Data before format version 202 stores 16384 nodes, and the upper half is reset to
			// default.
			if (s.version < 202u)
			{
				nodeCount = 16384;
				for (int i = nodeCount; i < 32768; i++)
				{
					instance.m_nodeData[i] = default(WaterManager.Node);
				}
			}
			else
			{
				nodeCount = 32768;
			}
			EncodedArray.UShort nodeWaterGroup = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < nodeCount; i++)
			{
				instance.m_nodeData[i].m_waterPulseGroup = nodeWaterGroup.Read();
			}
			nodeWaterGroup.EndRead();
			EncodedArray.UShort nodeCurWater = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < nodeCount; i++)
			{
				instance.m_nodeData[i].m_curWaterPressure = nodeCurWater.Read();
			}
			nodeCurWater.EndRead();
			EncodedArray.UShort nodeExtraWater = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < nodeCount; i++)
			{
				instance.m_nodeData[i].m_extraWaterPressure = nodeExtraWater.Read();
			}
			nodeExtraWater.EndRead();
			EncodedArray.UShort nodeSewageGroup = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < nodeCount; i++)
			{
				instance.m_nodeData[i].m_sewagePulseGroup = nodeSewageGroup.Read();
			}
			nodeSewageGroup.EndRead();
			EncodedArray.UShort nodeCurSewage = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < nodeCount; i++)
			{
				instance.m_nodeData[i].m_curSewagePressure = nodeCurSewage.Read();
			}
			nodeCurSewage.EndRead();
			EncodedArray.UShort nodeExtraSewage = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < nodeCount; i++)
			{
				instance.m_nodeData[i].m_extraSewagePressure = nodeExtraSewage.Read();
			}
			nodeExtraSewage.EndRead();
			if (s.version >= 227u)
			{
				EncodedArray.UShort nodeHeatingGroup = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_heatingPulseGroup = nodeHeatingGroup.Read();
				}
				nodeHeatingGroup.EndRead();
			}
			else
			{
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_heatingPulseGroup = 65535;
				}
			}
			if (s.version >= 227u)
			{
				EncodedArray.UShort nodeCurHeating = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_curHeatingPressure = nodeCurHeating.Read();
				}
				nodeCurHeating.EndRead();
			}
			else
			{
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_curHeatingPressure = 0;
				}
			}
			if (s.version >= 227u)
			{
				EncodedArray.UShort nodeExtraHeating = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_extraHeatingPressure = nodeExtraHeating.Read();
				}
				nodeExtraHeating.EndRead();
			}
			else
			{
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_extraHeatingPressure = 0;
				}
			}
			if (s.version >= 23u)
			{
				EncodedArray.Byte nodePollution = EncodedArray.Byte.BeginRead(s);
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_pollution = nodePollution.Read();
				}
				nodePollution.EndRead();
			}
			// Format version 271 stores water demand directly. Version 270 stores only a flag, in
			// which case demand is taken to equal the node's current water pressure.
			if (s.version >= 271u)
			{
				EncodedArray.UShort nodeCollectWater = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_collectWaterPressure = nodeCollectWater.Read();
				}
				nodeCollectWater.EndRead();
			}
			else if (s.version >= 270u)
			{
				EncodedArray.Bool nodeCollects = EncodedArray.Bool.BeginRead(s);
				for (int i = 0; i < nodeCount; i++)
				{
					if (nodeCollects.Read())
					{
						instance.m_nodeData[i].m_collectWaterPressure = instance.m_nodeData[i].m_curWaterPressure;
					}
					else
					{
						instance.m_nodeData[i].m_collectWaterPressure = 0;
					}
				}
				nodeCollects.EndRead();
			}
			else
			{
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_collectWaterPressure = 0;
				}
			}
			if (s.version >= 272u)
			{
				EncodedArray.UShort nodeCollectSewage = EncodedArray.UShort.BeginRead(s);
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_collectSewagePressure = nodeCollectSewage.Read();
				}
				nodeCollectSewage.EndRead();
			}
			else
			{
				for (int i = 0; i < nodeCount; i++)
				{
					instance.m_nodeData[i].m_collectSewagePressure = 0;
				}
			}
			instance.m_processedCells = s.ReadInt32();
			instance.m_conductiveCells = s.ReadInt32();
			instance.m_canContinue = s.ReadBool();
			// Guides are stored from format version 94, and otherwise left null so UpdateData
			// creates new ones.
			if (s.version >= 94u)
			{
				instance.m_waterPumpMissingGuide = s.ReadObject<BuildingTypeGuide>();
				instance.m_drainPipeMissingGuide = s.ReadObject<BuildingTypeGuide>();
			}
			else
			{
				instance.m_waterPumpMissingGuide = null;
				instance.m_drainPipeMissingGuide = null;
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "WaterManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "WaterManager");
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			WaterManager instance = Singleton<WaterManager>.instance;
			// Marks the full grid dirty so the texture is rebuilt from the loaded cells.
			instance.AreaModified(0, 0, 255, 255);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "WaterManager");
		}
	}

	/// <summary>
	/// One grid cell. The signed pressures go negative as TryFetch and TryDumpSewage draw on them,
	/// and spreading refills them toward zero. The tmp flags collect this cycle's results and
	/// become the has flags at the next row sweep.
	/// </summary>
	public struct Cell
	{
		public short m_currentWaterPressure;
		public short m_currentSewagePressure;
		public short m_currentHeatingPressure;
		public ushort m_waterPulseGroup;
		public ushort m_sewagePulseGroup;
		public ushort m_heatingPulseGroup;
		/// <summary>
		/// Segment used by water and sewage checks. The "2" variants serve heating and come only
		/// from Level2 segments.
		/// </summary>
		public ushort m_closestPipeSegment;
		public ushort m_closestPipeSegment2;
		public byte m_conductivity;
		public byte m_conductivity2;
		public byte m_pollution;
		public bool m_tmpHasWater;
		public bool m_tmpHasSewage;
		public bool m_tmpHasHeating;
		public bool m_hasWater;
		public bool m_hasSewage;
		public bool m_hasHeating;
	}

	/// <summary>
	/// Per-node pressures. cur is source pressure added this cycle, collect is demand recorded this
	/// cycle, and extra is pressure returned at frame 255 for spending next cycle.
	/// </summary>
	public struct Node
	{
		public ushort m_waterPulseGroup;
		public ushort m_sewagePulseGroup;
		public ushort m_heatingPulseGroup;
		public ushort m_curWaterPressure;
		public ushort m_curSewagePressure;
		public ushort m_curHeatingPressure;
		public ushort m_extraWaterPressure;
		public ushort m_extraSewagePressure;
		public ushort m_extraHeatingPressure;
		public ushort m_collectWaterPressure;
		public ushort m_collectSewagePressure;
		public byte m_pollution;
	}

	/// <summary>
	/// A pressure pool. m_mergeIndex is 65535 for a root, otherwise the group it was merged into. A
	/// root's orig and collect include its merged members. m_node is the source node that receives
	/// returned pressure and supplies pollution.
	/// </summary>
	public struct PulseGroup
	{
		public uint m_origPressure;
		public uint m_curPressure;
		public uint m_collectPressure;
		public ushort m_mergeIndex;
		public ushort m_mergeCount;
		public ushort m_node;
	}

	/// <summary>
	/// A queued spreading step. m_node 0 means a cell at (m_x, m_z), any other value a pipe node.
	/// </summary>
	public struct PulseUnit
	{
		public ushort m_group;
		public ushort m_node;
		public byte m_x;
		public byte m_z;
	}
}
