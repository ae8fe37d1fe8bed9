/*
 * Models one zoning block: a grid of up to 8 rows by 4 columns of 8-unit cells laid out from
 * m_position along m_angle. Per-cell state is packed into 64-bit masks where the cell at column x,
 * row z is bit z*8+x. CalculateBlock1 clears cells blocked by terrain steps, the map edge and net
 * segments. CalculateBlock2 then settles overlaps and zone sharing with nearby blocks, and
 * CalculateBlock3 marks cells under buildings. ZonesUpdated and UpdateBlock push the result to
 * terrain drawing and buildings, and SimulationStep reads the masks to pick a free lot and grow a
 * building on it.
 */
using ColossalFramework;
using ColossalFramework.Math;
using System;
using UnityEngine;

/// <summary>
/// Cell geometry shared by every method: columnDir is (cos m_angle, sin m_angle) scaled to 8 units
/// and rowDir is that vector turned a quarter turn. Column j spans j-4..j-3 columnDirs and row i
/// spans i-4..i-3 rowDirs from m_position, so the block covers -4..0 along columns and
/// -4..RowCount-4 along rows. For example, with RowCount 8 the rows span -4..4, so m_position sits
/// at the middle of column 3's outer edge.
/// </summary>
public struct ZoneBlock
{
	/// <summary>
	/// Bit 0 of m_flags. CalculateBlock1, CalculateBlock2, CalculateBlock3 and ZonesUpdated run
	/// only when (m_flags &amp; 3) equals 1, that is, created and not deleted.
	/// </summary>
	public const uint FLAG_CREATED = 1u;

	/// <summary>
	/// Bit 1. CalculateImplementation2 still uses a deleted neighbour: this block can take the
	/// neighbour's zones, but the neighbour neither competes for cells nor receives zones.
	/// </summary>
	public const uint FLAG_DELETED = 2u;

	public const uint FLAG_COLLAPSED = 4u;

	/// <summary>
	/// Bits 8-15 of m_flags, read and written through RowCount.
	/// </summary>
	public const uint FLAG_ROWS = 65280u;

	/// <summary>
	/// Bits 16-24 of m_flags, read and written through Distance.
	/// </summary>
	public const uint FLAG_DISTANCE = 33488896u;

	/// <summary>
	/// Matches the four columns every cell loop walks, although each row still takes a full byte of
	/// the masks.
	/// </summary>
	public const uint COLUMN_COUNT = 4u;

	/// <summary>
	/// Holds the flag bits above plus the packed RowCount and Distance fields.
	/// </summary>
	public uint m_flags;

	/// <summary>
	/// Ordering stamp compared in CalculateImplementation2. When overlapping cells of two blocks
	/// sit in the same column band, the block with the smaller value keeps its cell. For exactly
	/// coinciding cells in the same column, that block keeps the unshared copy.
	/// </summary>
	public uint m_buildIndex;

	/// <summary>
	/// Block origin. Only x and z feed the 2D cell quads, while SimulationStep keeps its y in the
	/// spawn position.
	/// </summary>
	public Vector3 m_position;

	/// <summary>
	/// Angle in radians of the column direction. Two blocks count as aligned when their angles
	/// differ by a whole number of quarter turns, within 0.01 of one.
	/// </summary>
	public float m_angle;

	/// <summary>
	/// Cells that may hold zoning, at bit z*8+x. Every calculation pass ends by keeping, in each
	/// row, only the run of valid cells that starts at column 0.
	/// </summary>
	public ulong m_valid;

	/// <summary>
	/// Valid cells that duplicate a coinciding cell of another block. ZonesUpdated does not draw
	/// them, CalculateImplementation2 ignores them as competitors, and PointDistanceSq adds 16 to
	/// their squared distance.
	/// </summary>
	public ulong m_shared;

	/// <summary>
	/// Cells covered by buildings whose AI does not clear zoning; CalculateBlock3 rebuilds this
	/// mask from zero.
	/// </summary>
	public ulong m_occupied1;

	/// <summary>
	/// Cells covered by buildings whose AI clears occupied zoning; the zone codes of these cells
	/// are also zeroed.
	/// </summary>
	public ulong m_occupied2;

	/// <summary>
	/// 4-bit zone codes for columns 0 and 1: row z uses byte z, with column 0 in the low nibble and
	/// column 1 in the high one.
	/// </summary>
	public ulong m_zone1;

	/// <summary>
	/// 4-bit zone codes for columns 2 and 3, laid out like m_zone1 with column 2 in the low nibble.
	/// </summary>
	public ulong m_zone2;

	/// <summary>
	/// Next block id in the same zone-grid cell list, where 0 ends the list. The list walkers give
	/// up after 49152 links, so a cyclic list cannot hang them.
	/// </summary>
	public ushort m_nextGridBlock;

	/// <summary>
	/// The setter clamps to 0..8, the number of one-byte rows a 64-bit mask can hold.
	/// </summary>
	public int RowCount
	{
		get
		{
			return (int)((this.m_flags & 65280u) >> 8);
		}
		set
		{
			this.m_flags = ((this.m_flags & 4294902015u) | (uint)(Mathf.Clamp(value, 0, 8) << 8));
		}
	}

	/// <summary>
	/// The setter clamps to 0..16 and leaves all other flag bits as they were.
	/// </summary>
	public int Distance
	{
		get
		{
			return (int)((this.m_flags & 33488896u) >> 16);
		}
		set
		{
			this.m_flags = ((this.m_flags & 4261478399u) | (uint)(Mathf.Clamp(value, 0, 16) << 16));
		}
	}

	/// <summary>
	/// Returns the cells, as a mask in the z*8+x layout, whose shrunk quads intersect quad. Each
	/// shrunk quad is 0.8 of a cell, leaving a 0.8-unit gap on each side. A cheap box test around
	/// each cell centre runs first. Its ±6 margin is larger than the shrunk cell's reach from its
	/// centre (3.2 units per axis, about 4.53 diagonally at any rotation), so the box test never
	/// drops a cell the exact test would accept.
	/// </summary>
	private ulong OverlapQuad(Quad2 quad)
	{
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		Vector2 quadMin = quad.Min();
		Vector2 quadMax = quad.Max();
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		ulong result = 0UL;
		for (int i = 0; i < rowCount; i++)
		{
			// Rows start and end 0.1 cell inside their edges, so a quad that only touches a cell
			// border does not mark that cell.
			Vector2 rowStart = ((float)i - 3.9f) * rowDir;
			Vector2 rowEnd = ((float)i - 3.1f) * rowDir;
			for (int j = 0; j < 4; j++)
			{
				Vector2 colStart = ((float)j - 3.9f) * columnDir;
				Vector2 colEnd = ((float)j - 3.1f) * columnDir;
				Vector2 cellCenter = blockPos + (colEnd + colStart + rowEnd + rowStart) * 0.5f;
				if (quadMin.x <= cellCenter.x + 6f && quadMin.y <= cellCenter.y + 6f && cellCenter.x - 6f <= quadMax.x && cellCenter.y - 6f <= quadMax.y)
				{
					if (quad.Intersect(new Quad2
					{
						a = blockPos + colStart + rowStart,
						b = blockPos + colEnd + rowStart,
						c = blockPos + colEnd + rowEnd,
						d = blockPos + colStart + rowEnd
					}))
					{
						// Example: row 2, column 3 sets bit 19.
						result |= 1UL << (i << 3 | j & 7);
					}
				}
			}
		}
		return result;
	}

	/// <summary>
	/// Clears in valid every cell of this block that one net segment's collision footprint
	/// overlaps. The footprint is eight quads along the segment's XZ bezier, each between two
	/// cross-sections of width 2*halfWidth, plus up to two cap quads at each end. Each quad must
	/// pass the caller's box (minX..maxZ) and meet the block quad; the cells OverlapQuad then
	/// reports are cleared.
	/// </summary>
	private void CalculateImplementation1(ushort blockID, ushort segmentID, ref NetSegment data, ref ulong valid, float minX, float minZ, float maxX, float maxZ)
	{
		// A segment never clips a block that it owns through any of its four block slots.
		if (data.m_blockStartLeft == blockID || data.m_blockStartRight == blockID)
		{
			return;
		}
		if (data.m_blockEndLeft == blockID || data.m_blockEndRight == blockID)
		{
			return;
		}
		NetInfo info = data.Info;
		// Nets that cannot collide leave the block unchanged.
		if (!info.m_canCollide)
		{
			return;
		}
		// halfWidth has a floor of 0.9, so thin nets still clear cells.
		float halfWidth = Mathf.Max(0.9f, info.m_netAI.GetCollisionHalfWidth());
		NetNode[] nodes = Singleton<NetManager>.instance.m_nodes.m_buffer;
		Bezier3 bezier = default(Bezier3);
		bezier.a = nodes[(int)data.m_startNode].m_position;
		bezier.d = nodes[(int)data.m_endNode].m_position;
		// The inner control points come from the node positions and end directions, so the curve
		// follows the segment's bend rather than the straight chord.
		NetSegment.CalculateMiddlePoints(bezier.a, data.m_startDirection, bezier.d, data.m_endDirection, true, true, out bezier.b, out bezier.c);
		Bezier2 bezierXZ = Bezier2.XZ(bezier);
		Vector2 bezierMin = bezierXZ.Min() + new Vector2(-halfWidth, -halfWidth);
		Vector2 bezierMax = bezierXZ.Max() + new Vector2(halfWidth, halfWidth);
		// Reject the segment when its curve box, grown by halfWidth, misses the block box given by
		// the caller.
		if (bezierMin.x > maxX || bezierMin.y > maxZ || minX > bezierMax.x || minZ > bezierMax.y)
		{
			return;
		}
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		Quad2 blockQuad;
		blockQuad = new Quad2();
		// This quad runs from -4 to +4 column units, reaching four cells past column 3's outer
		// edge. It serves only as an intersection filter before OverlapQuad.
		blockQuad.a = blockPos - 4f * columnDir - 4f * rowDir;
		blockQuad.b = blockPos + 4f * columnDir - 4f * rowDir;
		blockQuad.c = blockPos + 4f * columnDir + (float)(rowCount - 4) * rowDir;
		blockQuad.d = blockPos - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		int steps = 8;
		// The terrain-modify range is pulled halfway toward both ends. For example, (0.2, 0.8)
		// becomes (0.1, 0.9), while a full (0, 1) stays (0, 1), and the cap conditions below test
		// for exactly those end values.
		info.m_netAI.GetTerrainModifyRange(out var terrainMin, out var terrainMax);
		terrainMin *= 0.5f;
		terrainMax = 1f - (1f - terrainMax) * 0.5f;
		float curvePos = terrainMin;
		Vector2 curvePoint = bezierXZ.Position(curvePos);
		Vector2 curveNormal = bezierXZ.Tangent(curvePos);
		// The normal is the tangent turned a quarter turn and scaled to halfWidth, so a and d
		// become the two sides of the first cross-section.
		curveNormal = new Vector2(-curveNormal.y, curveNormal.x).normalized * halfWidth;
		Quad2 segmentQuad = default(ColossalFramework.Math.Quad2);
		segmentQuad.a = curvePoint + curveNormal;
		segmentQuad.d = curvePoint - curveNormal;
		float endRadius = info.m_netAI.GetEndRadius();
		// A start cap is added only when the range begins exactly at the start node (terrainMin 0)
		// and that node is an end, bend or junction.
		if (info.m_clipSegmentEnds && endRadius != 0f && terrainMin == 0f && (nodes[(int)data.m_startNode].m_flags & (NetNode.Flags.End | NetNode.Flags.Bend | NetNode.Flags.Junction)) != 0)
		{
			Vector2 outer1 = curvePoint;
			// The outer points lie 0.8 half-widths to each side and 0.6*endRadius behind the start
			// along the tangent. The inner points lie 0.3 half-widths to each side and a full
			// endRadius behind. Together, capQuad1 and capQuad2 form a stub that narrows away from
			// the segment.
			outer1.x += curveNormal.x * 0.8f - curveNormal.y * 0.6f * endRadius / halfWidth;
			outer1.y += curveNormal.y * 0.8f + curveNormal.x * 0.6f * endRadius / halfWidth;
			Vector2 outer2 = curvePoint;
			outer2.x -= curveNormal.x * 0.8f + curveNormal.y * 0.6f * endRadius / halfWidth;
			outer2.y -= curveNormal.y * 0.8f - curveNormal.x * 0.6f * endRadius / halfWidth;
			Vector2 inner1 = curvePoint;
			inner1.x += curveNormal.x * 0.3f - curveNormal.y * endRadius / halfWidth;
			inner1.y += curveNormal.y * 0.3f + curveNormal.x * endRadius / halfWidth;
			Vector2 inner2 = curvePoint;
			inner2.x -= curveNormal.x * 0.3f + curveNormal.y * endRadius / halfWidth;
			inner2.y -= curveNormal.y * 0.3f - curveNormal.x * endRadius / halfWidth;
			Quad2 capQuad1 = new Quad2(segmentQuad.a, segmentQuad.d, outer2, outer1);
			Quad2 capQuad2 = new Quad2(outer1, outer2, inner2, inner1);
			Vector2 capMin1 = capQuad1.Min();
			Vector2 capMax1 = capQuad1.Max();
			Vector2 capMin2 = capQuad2.Min();
			Vector2 capMax2 = capQuad2.Max();
			// Same box-then-exact filtering as for the body quads.
			if (capMin1.x <= maxX && capMin1.y <= maxZ && minX <= capMax1.x && minZ <= capMax1.y && blockQuad.Intersect(capQuad1))
			{
				valid &= ~this.OverlapQuad(capQuad1);
			}
			if (capMin2.x <= maxX && capMin2.y <= maxZ && minX <= capMax2.x && minZ <= capMax2.y && blockQuad.Intersect(capQuad2))
			{
				valid &= ~this.OverlapQuad(capQuad2);
			}
		}
		// Each step places b and c on the next cross-section. With 8 steps over (0, 1), the
		// samples fall at t = 0.125, 0.25, ... 1.
		for (int i = 1; i <= steps; i++)
		{
			curvePos = terrainMin + (terrainMax - terrainMin) * (float)i / (float)steps;
			curvePoint = bezierXZ.Position(curvePos);
			curveNormal = bezierXZ.Tangent(curvePos);
			curveNormal = new Vector2(-curveNormal.y, curveNormal.x).normalized * halfWidth;
			segmentQuad.b = curvePoint + curveNormal;
			segmentQuad.c = curvePoint - curveNormal;
			Vector2 segmentMin = segmentQuad.Min();
			Vector2 segmentMax = segmentQuad.Max();
			if (segmentMin.x <= maxX && segmentMin.y <= maxZ && minX <= segmentMax.x && minZ <= segmentMax.y && blockQuad.Intersect(segmentQuad))
			{
				valid &= ~this.OverlapQuad(segmentQuad);
			}
			// Copying b and c into a and d must follow the test, so that consecutive quads share
			// an edge. The end cap below also relies on curvePoint, curveNormal, a and d still
			// holding the last cross-section.
			segmentQuad.a = segmentQuad.b;
			segmentQuad.d = segmentQuad.c;
		}
		// The end cap mirrors the start cap and requires terrainMax to be exactly 1 and the end
		// node to be an end, bend or junction.
		if (info.m_clipSegmentEnds && endRadius != 0f && terrainMax == 1f && (nodes[(int)data.m_endNode].m_flags & (NetNode.Flags.End | NetNode.Flags.Bend | NetNode.Flags.Junction)) != 0)
		{
			Vector2 outer1 = curvePoint;
			// Here the tangent offsets point forward, so the cap extends past the end node.
			outer1.x += curveNormal.x * 0.8f + curveNormal.y * 0.6f * endRadius / halfWidth;
			outer1.y += curveNormal.y * 0.8f - curveNormal.x * 0.6f * endRadius / halfWidth;
			Vector2 outer2 = curvePoint;
			outer2.x -= curveNormal.x * 0.8f - curveNormal.y * 0.6f * endRadius / halfWidth;
			outer2.y -= curveNormal.y * 0.8f + curveNormal.x * 0.6f * endRadius / halfWidth;
			Vector2 inner1 = curvePoint;
			inner1.x += curveNormal.x * 0.3f + curveNormal.y * endRadius / halfWidth;
			inner1.y += curveNormal.y * 0.3f - curveNormal.x * endRadius / halfWidth;
			Vector2 inner2 = curvePoint;
			inner2.x -= curveNormal.x * 0.3f - curveNormal.y * endRadius / halfWidth;
			inner2.y -= curveNormal.y * 0.3f + curveNormal.x * endRadius / halfWidth;
			Quad2 capQuad1 = new Quad2(segmentQuad.a, outer1, outer2, segmentQuad.d);
			Quad2 capQuad2 = new Quad2(outer1, inner1, inner2, outer2);
			Vector2 capMin1 = capQuad1.Min();
			Vector2 capMax1 = capQuad1.Max();
			Vector2 capMin2 = capQuad2.Min();
			Vector2 capMax2 = capQuad2.Max();
			if (capMin1.x <= maxX && capMin1.y <= maxZ && minX <= capMax1.x && minZ <= capMax1.y && blockQuad.Intersect(capQuad1))
			{
				valid &= ~this.OverlapQuad(capQuad1);
			}
			if (capMin2.x <= maxX && capMin2.y <= maxZ && minX <= capMax2.x && minZ <= capMax2.y && blockQuad.Intersect(capQuad2))
			{
				valid &= ~this.OverlapQuad(capQuad2);
			}
		}
	}

	/// <summary>
	/// Rebuilds m_valid from terrain, map area and net segments, and resets m_shared to zero. Only
	/// CalculateBlock2, run for this block or a neighbour, sets shared bits again. A cell is
	/// cleared when its height differs from its row's reference point by more than 8 units, when it
	/// lies outside the game area, or when a nearby default-layer segment overlaps it. A final pass
	/// keeps only the runs that start at column 0.
	/// </summary>
	public void CalculateBlock1(ushort blockID)
	{
		// Anything other than created-and-not-deleted leaves the masks untouched.
		if ((this.m_flags & 3u) != 1u)
		{
			return;
		}
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		Quad2 blockQuad;
		blockQuad = new Quad2();
		blockQuad.a = blockPos - 4f * columnDir - 4f * rowDir;
		// Unlike the quad in CalculateImplementation1, this block quad ends at column 3's outer
		// edge (0 columns).
		blockQuad.b = blockPos + 0f * columnDir - 4f * rowDir;
		blockQuad.c = blockPos + 0f * columnDir + (float)(rowCount - 4) * rowDir;
		blockQuad.d = blockPos - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		Vector2 quadMin = blockQuad.Min();
		Vector2 quadMax = blockQuad.Max();
		NetManager netManager = Singleton<NetManager>.instance;
		// The net segment grid is 270x270 cells of 64 units, with index 135 at world 0. The range
		// is grown by one grid cell on each side and clamped to 0..269. For example, quadMin.x =
		// -100 gives (int)(-164/64 + 135) = (int)132.44 = 132.
		int gridMinX = Mathf.Max((int)((quadMin.x - 64f) / 64f + 135f), 0);
		int gridMinZ = Mathf.Max((int)((quadMin.y - 64f) / 64f + 135f), 0);
		int gridMaxX = Mathf.Min((int)((quadMax.x + 64f) / 64f + 135f), 269);
		int gridMaxZ = Mathf.Min((int)((quadMax.y + 64f) / 64f + 135f), 269);
		// All 64 bits start set; the cell tests below never touch bits outside four columns and
		// RowCount rows.
		ulong valid = ulong.MaxValue;
		// The whole-block area test runs once, so the per-cell area test runs only for blocks that
		// cross the area edge.
		bool outOfArea = Singleton<GameAreaManager>.instance.QuadOutOfArea(blockQuad);
		for (int i = 0; i < rowCount; i++)
		{
			Vector2 rowCenter = ((float)i - 3.5f) * rowDir;
			Vector2 rowStart = ((float)i - 3.9f) * rowDir;
			Vector2 rowEnd = ((float)i - 3.1f) * rowDir;
			// The reference point sits 5 columns behind m_position, one cell length past column
			// 0's outer edge, level with the middle of row i.
			Vector2 referencePos = blockPos + rowCenter - 5f * columnDir;
			float referenceHeight = Singleton<TerrainManager>.instance.SampleRawHeightSmooth(VectorUtils.X_Y(referencePos));
			for (int j = 0; j < 4; j++)
			{
				Vector2 colStart = ((float)j - 3.9f) * columnDir;
				Vector2 colEnd = ((float)j - 3.1f) * columnDir;
				// Height is sampled near the side of each cell away from column 0 (j-3.1 columns),
				// so the test compares that side with the row's reference point.
				Vector2 cellPos = blockPos + rowCenter + colEnd;
				float cellHeight = Singleton<TerrainManager>.instance.SampleRawHeightSmooth(VectorUtils.X_Y(cellPos));
				// A difference of more than 8 units in either direction clears just this cell. The
				// prefix pass at the end then also clears the higher columns of the row.
				if (Mathf.Abs(cellHeight - referenceHeight) > 8f)
				{
					valid &= ~(1UL << (i << 3 | j & 7));
				}
				else if (outOfArea)
				{
					Quad2 cellQuad;
					cellQuad = new Quad2();
					cellQuad.a = blockPos + colStart + rowStart;
					cellQuad.b = blockPos + colEnd + rowStart;
					cellQuad.c = blockPos + colEnd + rowEnd;
					cellQuad.d = blockPos + colStart + rowEnd;
					if (Singleton<GameAreaManager>.instance.QuadOutOfArea(cellQuad))
					{
						valid &= ~(1UL << (i << 3 | j & 7));
					}
				}
			}
		}
		for (int k = gridMinZ; k <= gridMaxZ; k++)
		{
			for (int l = gridMinX; l <= gridMaxX; l++)
			{
				// Each grid cell heads a singly linked list of segments chained by
				// m_nextGridSegment.
				ushort segmentID = netManager.m_segmentGrid[k * 270 + l];
				int counter = 0;
				while (segmentID != 0)
				{
					NetInfo info = netManager.m_segments.m_buffer[(int)segmentID].Info;
					// Only default-layer nets clear cells.
					if (info.m_class.m_layer == ItemClass.Layer.Default)
					{
						ushort startNode = netManager.m_segments.m_buffer[(int)segmentID].m_startNode;
						ushort endNode = netManager.m_segments.m_buffer[(int)segmentID].m_endNode;
						Vector3 startPos = netManager.m_nodes.m_buffer[(int)startNode].m_position;
						Vector3 endPos = netManager.m_nodes.m_buffer[(int)endNode].m_position;
						// startDistance is how far the start node lies outside the block box grown
						// by 64 units, taken as the largest of the four signed gaps; a negative
						// value means inside. A segment is tested when either of its nodes is
						// inside.
						float startDistance = Mathf.Max(Mathf.Max(quadMin.x - 64f - startPos.x, quadMin.y - 64f - startPos.z), Mathf.Max(startPos.x - quadMax.x - 64f, startPos.z - quadMax.y - 64f));
						float endDistance = Mathf.Max(Mathf.Max(quadMin.x - 64f - endPos.x, quadMin.y - 64f - endPos.z), Mathf.Max(endPos.x - quadMax.x - 64f, endPos.z - quadMax.y - 64f));
						if (startDistance < 0f || endDistance < 0f)
						{
							CalculateImplementation1(blockID, segmentID, ref netManager.m_segments.m_buffer[(int)segmentID], ref valid, quadMin.x, quadMin.y, quadMax.x, quadMax.y);
						}
					}
					segmentID = netManager.m_segments.m_buffer[(int)segmentID].m_nextGridSegment;
					// After 36864 links the walk logs an error and leaves this grid cell, so a
					// corrupted, cyclic list cannot hang the loop.
					if (++counter >= 36864)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		// Prefix pass: mask starts at bit 1 of every row byte. At step m, the bit for column m+1
		// survives only if column m is still set, and then mask moves up one column. Because the
		// steps go upward, a gap clears every later column: a row with columns 0, 1 and 3 valid
		// keeps only columns 0 and 1.
		ulong mask = 0x202020202020202UL;
		for (int m = 0; m < 7; m++)
		{
			valid = ((valid & ~mask) | (valid & (valid << 1) & mask));
			mask <<= 1;
		}
		// The fields are written only here, so the struct never holds a half-finished mask.
		this.m_valid = valid;
		this.m_shared = 0UL;
	}

	/// <summary>
	/// Settles how this block and one other block split the area where they overlap, changing both
	/// blocks. It clears cells in valid or in other.m_valid, sets bits in shared or other.m_shared,
	/// and copies zone codes between cells whose centres are less than 6 units apart. The caller's
	/// box (minX..maxZ) holds this block's bounds and is used for early rejection.
	/// </summary>
	private void CalculateImplementation2(ushort blockID, ref ZoneBlock other, ref ulong valid, ref ulong shared, float minX, float minZ, float maxX, float maxZ)
	{
		// A block that is not created is ignored; a deleted one is still used, with the limits
		// below.
		if ((other.m_flags & 1u) == 0u)
		{
			return;
		}
		// Each block reaches at most about 45.3 units from its origin (32 units along each axis to
		// the far corner). Origins 92 or more units apart on x or z therefore cannot overlap.
		if (Mathf.Abs(other.m_position.x - this.m_position.x) >= 92f || Mathf.Abs(other.m_position.z - this.m_position.z) >= 92f)
		{
			return;
		}
		bool otherDeleted = (other.m_flags & 2u) != 0u;
		int rowCount = this.RowCount;
		int otherRowCount = other.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		Vector2 otherColumnDir = new Vector2(Mathf.Cos(other.m_angle), Mathf.Sin(other.m_angle)) * 8f;
		Vector2 otherRowDir = new Vector2(otherColumnDir.y, -otherColumnDir.x);
		Vector2 otherPos = VectorUtils.XZ(other.m_position);
		Quad2 otherQuad;
		otherQuad = new Quad2();
		otherQuad.a = otherPos - 4f * otherColumnDir - 4f * otherRowDir;
		otherQuad.b = otherPos + 0f * otherColumnDir - 4f * otherRowDir;
		otherQuad.c = otherPos + 0f * otherColumnDir + (float)(otherRowCount - 4) * otherRowDir;
		otherQuad.d = otherPos - 4f * otherColumnDir + (float)(otherRowCount - 4) * otherRowDir;
		Vector2 otherMin = otherQuad.Min();
		Vector2 otherMax = otherQuad.Max();
		if (otherMin.x > maxX || otherMin.y > maxZ || minX > otherMax.x || minZ > otherMax.y)
		{
			return;
		}
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		Quad2 blockQuad;
		blockQuad = new Quad2();
		blockQuad.a = blockPos - 4f * columnDir - 4f * rowDir;
		blockQuad.b = blockPos + 0f * columnDir - 4f * rowDir;
		blockQuad.c = blockPos + 0f * columnDir + (float)(rowCount - 4) * rowDir;
		blockQuad.d = blockPos - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		if (!blockQuad.Intersect(otherQuad))
		{
			return;
		}
		// Each row is tested as a strip shrunk to 0.98 of a cell (i-3.99..i-3.01); rows that miss
		// the other block are skipped.
		for (int i = 0; i < rowCount; i++)
		{
			Vector2 rowStart = ((float)i - 3.99f) * rowDir;
			Vector2 rowEnd = ((float)i - 3.01f) * rowDir;
			blockQuad.a = blockPos - 4f * columnDir + rowStart;
			blockQuad.b = blockPos + 0f * columnDir + rowStart;
			blockQuad.c = blockPos + 0f * columnDir + rowEnd;
			blockQuad.d = blockPos - 4f * columnDir + rowEnd;
			if (!blockQuad.Intersect(otherQuad))
			{
				continue;
			}
			for (int j = 0; j < 4; j++)
			{
				// Stop at the first invalid column of the row. Later cells are not compared, and
				// the caller's prefix pass clears them.
				if (((long)valid & (1L << (i << 3 | j))) == 0)
				{
					break;
				}
				Vector2 colStart = ((float)j - 3.99f) * columnDir;
				Vector2 colEnd = ((float)j - 3.01f) * columnDir;
				Vector2 cellCenter = blockPos + (colEnd + colStart + rowEnd + rowStart) * 0.5f;
				// Other cell centres sit at least 4 units inside the other block's quad. A cell
				// centre outside that quad grown by one cell (8 units) per side is therefore over
				// 12 units from all of them and cannot interact.
				if (!Quad2.Intersect(otherQuad.a - otherColumnDir - otherRowDir, otherQuad.b + otherColumnDir - otherRowDir, otherQuad.c + otherColumnDir + otherRowDir, otherQuad.d - otherColumnDir + otherRowDir, cellCenter))
				{
					continue;
				}
				Quad2 cellQuad;
				cellQuad = new Quad2();
				cellQuad.a = blockPos + colStart + rowStart;
				cellQuad.b = blockPos + colEnd + rowStart;
				cellQuad.c = blockPos + colEnd + rowEnd;
				cellQuad.d = blockPos + colStart + rowEnd;
				bool cellValid = true;
				bool isShared = false;
				// Only other cells that are valid and not already shared take part, and both loops
				// stop as soon as this cell loses.
				for (int k = 0; k < otherRowCount && cellValid; k++)
				{
					Vector2 otherRowStart = ((float)k - 3.99f) * otherRowDir;
					Vector2 otherRowEnd = ((float)k - 3.01f) * otherRowDir;
					for (int l = 0; l < 4 && cellValid; l++)
					{
						if (((long)(other.m_valid & ~other.m_shared) & (1L << (k << 3 | l))) == 0)
						{
							continue;
						}
						Vector2 otherColStart = ((float)l - 3.99f) * otherColumnDir;
						Vector2 otherColEnd = ((float)l - 3.01f) * otherColumnDir;
						Vector2 otherCellCenter = otherPos + (otherColEnd + otherColStart + otherRowEnd + otherRowStart) * 0.5f;
						float distanceSq = Vector2.SqrMagnitude(otherCellCenter - cellCenter);
						// Cell centres 12 or more units apart (squared distance 144) neither
						// compete nor exchange zones.
						if (distanceSq >= 144f)
						{
							continue;
						}
						if (!otherDeleted)
						{
							// 0.63661975 is 2/pi, so angleDiff is the angle difference in quarter
							// turns. A fraction near 0 or 1 means the blocks are aligned.
							float angleDiff = Mathf.Abs(other.m_angle - this.m_angle) * 0.63661975f;
							angleDiff -= Mathf.Floor(angleDiff);
							// Aligned cells whose centres coincide (within 0.1 units) are
							// duplicates, and one copy is marked shared. The lower column index
							// keeps the unshared copy; on equal columns, the smaller m_buildIndex
							// does. Example: this cell at j 0 against the other's cell at l 2
							// marks the other's cell shared.
							if (distanceSq < 0.01f && (angleDiff < 0.01f || angleDiff > 0.99f))
							{
								if (j < l || (j == l && this.m_buildIndex < other.m_buildIndex))
								{
									other.m_shared |= 1uL << (k << 3 | l);
								}
								else
								{
									isShared = true;
								}
							}
							else if (cellQuad.Intersect(new Quad2
							{
								a = otherPos + otherColStart + otherRowStart,
								b = otherPos + otherColEnd + otherRowStart,
								c = otherPos + otherColEnd + otherRowEnd,
								d = otherPos + otherColStart + otherRowEnd
							}))
							{
								if ((l >= 4 && j >= 4) || (l < 4 && j < 4))
								{
									// For overlapping cells that are not duplicates: if both lie
									// in columns 0-1 or both in columns 2-3, the block with the
									// smaller m_buildIndex keeps its cell and the other cell loses
									// validity. Otherwise, the cell in column 0 or 1 beats the one
									// in column 2 or 3.
									if ((l >= 2 && j >= 2) || (l < 2 && j < 2))
									{
										if (this.m_buildIndex < other.m_buildIndex)
										{
											other.m_valid &= ~(1uL << (k << 3 | l));
										}
										else
										{
											cellValid = false;
										}
									}
									else if (l < 2)
									{
										cellValid = false;
									}
									else
									{
										other.m_valid &= ~(1uL << (k << 3 | l));
									}
								}
								else if (l < 4)
								{
									cellValid = false;
								}
								else
								{
									other.m_valid &= ~(1uL << (k << 3 | l));
								}
							}
						}
						// Zone exchange for near cells (centres less than 6 units apart, squared
						// distance 36) also runs for a pair whose validity was just settled, and
						// when other is deleted. An unzoned cell here takes the other cell's zone;
						// otherwise an unzoned cell of a non-deleted other block takes this cell's
						// zone.
						if (distanceSq < 36f && j < 4 && l < 4)
						{
							ItemClass.Zone zone = this.GetZone(j, i);
							ItemClass.Zone otherZone = other.GetZone(l, k);
							if (zone == ItemClass.Zone.Unzoned)
							{
								this.SetZone(j, i, otherZone);
							}
							else if (otherZone == ItemClass.Zone.Unzoned && !otherDeleted)
							{
								other.SetZone(l, k, zone);
							}
						}
					}
				}
				// A losing cell is cleared and the row is left, so later columns are not compared;
				// the caller's prefix pass clears them.
				if (!cellValid)
				{
					valid &= ~(1uL << (i << 3 | j));
					break;
				}
				// A shared cell stays valid; only its shared bit is set.
				if (isShared)
				{
					shared |= 1uL << (i << 3 | j);
				}
			}
		}
	}

	/// <summary>
	/// Refines m_valid against every nearby created block and rebuilds m_shared from zero. It
	/// starts from whatever m_valid currently holds, such as the mask CalculateBlock1 wrote. Each
	/// comparison can also change the neighbour's validity, shared bits and zones. Neighbours come
	/// first from m_cachedBlocks and then from the zone grid.
	/// </summary>
	public void CalculateBlock2(ushort blockID)
	{
		if ((this.m_flags & 3u) != 1u)
		{
			return;
		}
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		Vector2 corner1 = blockPos - 4f * columnDir - 4f * rowDir;
		Vector2 corner2 = blockPos + 0f * columnDir - 4f * rowDir;
		Vector2 corner3 = blockPos + 0f * columnDir + (float)(rowCount - 4) * rowDir;
		Vector2 corner4 = blockPos - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		float minX = Mathf.Min(Mathf.Min(corner1.x, corner2.x), Mathf.Min(corner3.x, corner4.x));
		float minZ = Mathf.Min(Mathf.Min(corner1.y, corner2.y), Mathf.Min(corner3.y, corner4.y));
		float maxX = Mathf.Max(Mathf.Max(corner1.x, corner2.x), Mathf.Max(corner3.x, corner4.x));
		float maxZ = Mathf.Max(Mathf.Max(corner1.y, corner2.y), Mathf.Max(corner3.y, corner4.y));
		ulong valid = this.m_valid;
		ulong shared = 0UL;
		ZoneManager zoneManager = Singleton<ZoneManager>.instance;
		// Cached blocks are compared without an id check; the distance and overlap tests in
		// CalculateImplementation2 do the filtering.
		for (int i = 0; i < zoneManager.m_cachedBlocks.m_size; i++)
		{
			this.CalculateImplementation2(blockID, ref zoneManager.m_cachedBlocks.m_buffer[i], ref valid, ref shared, minX, minZ, maxX, maxZ);
		}
		// The zone grid is 150x150 cells of 64 units, with index 75 at world 0. The 46-unit margin
		// is more than the roughly 45.3 units a block's cells reach from its origin.
		int gridMinX = Mathf.Max((int)((minX - 46f) / 64f + 75f), 0);
		int gridMinZ = Mathf.Max((int)((minZ - 46f) / 64f + 75f), 0);
		int gridMaxX = Mathf.Min((int)((maxX + 46f) / 64f + 75f), 149);
		int gridMaxZ = Mathf.Min((int)((maxZ + 46f) / 64f + 75f), 149);
		for (int j = gridMinZ; j <= gridMaxZ; j++)
		{
			for (int k = gridMinX; k <= gridMaxX; k++)
			{
				ushort otherBlockID = zoneManager.m_zoneGrid[j * 150 + k];
				int counter = 0;
				while (otherBlockID != 0)
				{
					Vector3 position = zoneManager.m_blocks.m_buffer[(int)otherBlockID].m_position;
					// Same signed-gap test as in CalculateBlock1, applied to the other block's
					// origin; this block itself is skipped by id.
					float distance = Mathf.Max(Mathf.Max(minX - 46f - position.x, minZ - 46f - position.z), Mathf.Max(position.x - maxX - 46f, position.z - maxZ - 46f));
					if (distance < 0f && otherBlockID != blockID)
					{
						this.CalculateImplementation2(blockID, ref zoneManager.m_blocks.m_buffer[(int)otherBlockID], ref valid, ref shared, minX, minZ, maxX, maxZ);
					}
					otherBlockID = zoneManager.m_blocks.m_buffer[(int)otherBlockID].m_nextGridBlock;
					if (++counter >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		// Same prefix pass as in CalculateBlock1, so a cell that lost to a neighbour also takes
		// every later column of its row with it.
		ulong mask = 0x202020202020202UL;
		for (int l = 0; l < 7; l++)
		{
			valid = ((valid & ~mask) | (valid & (valid << 1) & mask));
			mask <<= 1;
		}
		this.m_valid = valid;
		this.m_shared = shared;
	}

	/// <summary>
	/// Adds the cells one building covers to occupied1 or occupied2. The footprint is a rectangle
	/// of width*8 by length*8 units turned by the building's angle. It is inset 0.8 units per side
	/// for roadside or path-side placement and scaled to 0.7 for circular buildings. The footprint
	/// must pass the caller's box and meet the block quad before OverlapQuad is asked for the
	/// cells.
	/// </summary>
	private void CalculateImplementation3(ushort blockID, BuildingInfo info, ref Building building, ref ulong occupied1, ref ulong occupied2, ref ulong zone1, ref ulong zone2, float minX, float minZ, float maxX, float maxZ)
	{
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		int width = building.Width;
		int length = building.Length;
		// buildingX runs along the building's width and buildingZ along its length; both are
		// scaled to half-extents below.
		Vector2 buildingX = new Vector2(Mathf.Cos(building.m_angle), Mathf.Sin(building.m_angle));
		Vector2 buildingZ = new Vector2(buildingX.y, -buildingX.x);
		if (info.m_placementMode == BuildingInfo.PlacementMode.Roadside || info.m_placementMode == BuildingInfo.PlacementMode.PathsideOrGround)
		{
			buildingX *= (float)width * 4f - 0.8f;
			buildingZ *= (float)length * 4f - 0.8f;
		}
		else
		{
			buildingX *= (float)width * 4f;
			buildingZ *= (float)length * 4f;
		}
		if (info.m_circular)
		{
			buildingX *= 0.7f;
			buildingZ *= 0.7f;
		}
		Vector2 buildingPos = VectorUtils.XZ(building.m_position);
		Quad2 buildingQuad;
		buildingQuad = new Quad2();
		buildingQuad.a = buildingPos - buildingX - buildingZ;
		buildingQuad.b = buildingPos + buildingX - buildingZ;
		buildingQuad.c = buildingPos + buildingX + buildingZ;
		buildingQuad.d = buildingPos - buildingX + buildingZ;
		Vector2 buildingMin = buildingQuad.Min();
		Vector2 buildingMax = buildingQuad.Max();
		if (buildingMin.x <= maxX && buildingMin.y <= maxZ && minX <= buildingMax.x && minZ <= buildingMax.y)
		{
			Vector2 blockPos = VectorUtils.XZ(this.m_position);
			Quad2 blockQuad;
			blockQuad = new Quad2();
			blockQuad.a = blockPos - 4f * columnDir - 4f * rowDir;
			blockQuad.b = blockPos + 0f * columnDir - 4f * rowDir;
			blockQuad.c = blockPos + 0f * columnDir + (float)(rowCount - 4) * rowDir;
			blockQuad.d = blockPos - 4f * columnDir + (float)(rowCount - 4) * rowDir;
			if (!blockQuad.Intersect(buildingQuad))
			{
				return;
			}
			ulong overlap = this.OverlapQuad(buildingQuad);
			// Buildings whose AI clears zoning also erase the zone code of every covered cell.
			if (info.m_buildingAI.ClearOccupiedZoning())
			{
				occupied2 |= overlap;
				// Spreads each covered cell bit to its 4-bit zone nibble. Column 0 stays at bit 0
				// and column 1 moves to bit 4 of the row byte; the two ORs then fill the next
				// three bits. Example: row 2, column 1 is bit 17, which moves to bit 20 and
				// spreads to bits 20-23, the nibble SetZone uses for (1, 2).
				ulong zoneMask = (overlap & 0x101010101010101UL) | ((overlap & 0x202020202020202UL) << 3);
				zoneMask |= zoneMask << 1;
				zoneMask |= zoneMask << 2;
				zone1 &= ~zoneMask;
				// Same for m_zone2: column 2 moves down to bit 0 and column 3 up to bit 4 of each
				// row byte.
				zoneMask = ((overlap & 0x404040404040404UL) >> 2 | (overlap & 0x808080808080808UL) << 1);
				zoneMask |= zoneMask << 1;
				zoneMask |= zoneMask << 2;
				zone2 &= ~zoneMask;
			}
			else
			{
				// Other buildings only mark the cells as occupied and leave their zones as they
				// are.
				occupied1 |= overlap;
			}
		}
	}

	/// <summary>
	/// Rebuilds both occupancy masks from the buildings near this block and clears zones under
	/// buildings that clear zoning. Occupancy starts from zero, so buildings that are no longer
	/// there stop counting. Zones start from the current values and are only ever cleared here. The
	/// four fields are written after the whole search.
	/// </summary>
	public void CalculateBlock3(ushort blockID)
	{
		if ((this.m_flags & 3u) != 1u)
		{
			return;
		}
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		Vector2 corner1 = blockPos - 4f * columnDir - 4f * rowDir;
		Vector2 corner2 = blockPos + 0f * columnDir - 4f * rowDir;
		Vector2 corner3 = blockPos + 0f * columnDir + (float)(rowCount - 4) * rowDir;
		Vector2 corner4 = blockPos - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		float minX = Mathf.Min(Mathf.Min(corner1.x, corner2.x), Mathf.Min(corner3.x, corner4.x));
		float minZ = Mathf.Min(Mathf.Min(corner1.y, corner2.y), Mathf.Min(corner3.y, corner4.y));
		float maxX = Mathf.Max(Mathf.Max(corner1.x, corner2.x), Mathf.Max(corner3.x, corner4.x));
		float maxZ = Mathf.Max(Mathf.Max(corner1.y, corner2.y), Mathf.Max(corner3.y, corner4.y));
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		// The building grid is 270x270 cells of 64 units, with index 135 at world 0, searched here
		// with a 72-unit margin.
		int gridMinX = Mathf.Max((int)((minX - 72f) / 64f + 135f), 0);
		int gridMinZ = Mathf.Max((int)((minZ - 72f) / 64f + 135f), 0);
		int gridMaxX = Mathf.Min((int)((maxX + 72f) / 64f + 135f), 269);
		int gridMaxZ = Mathf.Min((int)((maxZ + 72f) / 64f + 135f), 269);
		ulong occupied1 = 0UL;
		ulong occupied2 = 0UL;
		ulong zone1 = this.m_zone1;
		ulong zone2 = this.m_zone2;
		for (int i = gridMinZ; i <= gridMaxZ; i++)
		{
			for (int j = gridMinX; j <= gridMaxX; j++)
			{
				ushort buildingID = buildingManager.m_buildingGrid[i * 270 + j];
				int counter = 0;
				while (buildingID != 0)
				{
					buildingManager.m_buildings.m_buffer[(int)buildingID].GetInfoWidthLength(out var prefab, out var width, out var length);
					if (prefab.m_class.m_layer == ItemClass.Layer.Default)
					{
						Vector3 position = buildingManager.m_buildings.m_buffer[(int)buildingID].m_position;
						// A building is tested when its position is within min(72,
						// (width+length)*4) units of the block box. A 2x3 building gets 20 units;
						// width plus length of 18 or more gets the full 72.
						float range = Mathf.Min(72f, (float)(width + length) * 4f);
						float distance = Mathf.Max(Mathf.Max(minX - range - position.x, minZ - range - position.z), Mathf.Max(position.x - maxX - range, position.z - maxZ - range));
						if (distance < 0f)
						{
							this.CalculateImplementation3(blockID, prefab, ref buildingManager.m_buildings.m_buffer[(int)buildingID], ref occupied1, ref occupied2, ref zone1, ref zone2, minX, minZ, maxX, maxZ);
						}
					}
					buildingID = buildingManager.m_buildings.m_buffer[(int)buildingID].m_nextGridBuilding;
					if (++counter >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		this.m_occupied1 = occupied1;
		this.m_occupied2 = occupied2;
		this.m_zone1 = zone1;
		this.m_zone2 = zone2;
	}

	/// <summary>
	/// Announces that zoning inside this block's XZ bounding box has changed, first to terrain
	/// drawing and then to BuildingManager.ZonesUpdated. It checks only the created flag, so,
	/// unlike the calculation methods, it also runs for a block flagged deleted.
	/// </summary>
	public void UpdateBlock(ushort blockID)
	{
		if ((this.m_flags & 1u) == 0u)
		{
			return;
		}
		int rowCount = this.RowCount;
		Vector3 columnDir = new Vector3(Mathf.Cos(this.m_angle), 0f, Mathf.Sin(this.m_angle)) * 8f;
		Vector3 rowDir = new Vector3(columnDir.z, 0f, -columnDir.x);
		Vector3 corner1 = this.m_position - 4f * columnDir - 4f * rowDir;
		Vector3 corner2 = this.m_position + 0f * columnDir - 4f * rowDir;
		Vector3 corner3 = this.m_position + 0f * columnDir + (float)(rowCount - 4) * rowDir;
		Vector3 corner4 = this.m_position - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		float minX = Mathf.Min(Mathf.Min(corner1.x, corner2.x), Mathf.Min(corner3.x, corner4.x));
		float minZ = Mathf.Min(Mathf.Min(corner1.z, corner2.z), Mathf.Min(corner3.z, corner4.z));
		float maxX = Mathf.Max(Mathf.Max(corner1.x, corner2.x), Mathf.Max(corner3.x, corner4.x));
		float maxZ = Mathf.Max(Mathf.Max(corner1.z, corner2.z), Mathf.Max(corner3.z, corner4.z));
		TerrainModify.UpdateArea(minX, minZ, maxX, maxZ, false, false, true);
		Singleton<BuildingManager>.instance.ZonesUpdated(minX, minZ, maxX, maxZ);
	}

	/// <summary>
	/// Recomputes occupancy and the zones under buildings, then announces the area, so the
	/// announcement follows the mask changes. Validity and sharing are not recomputed.
	/// </summary>
	public void RefreshZoning(ushort blockID)
	{
		this.CalculateBlock3(blockID);
		this.UpdateBlock(blockID);
	}

	/// <summary>
	/// Returns the smaller of minDistanceSq and the squared distance from point to the nearest
	/// valid cell centre. Passing one block's result in as minDistanceSq for the next finds the
	/// nearest cell over many blocks. The height difference is dropped: the y offset becomes 0, or
	/// 4 for shared cells, which adds 16. Example: a shared cell 3 units away in XZ scores 9 + 16 =
	/// 25.
	/// </summary>
	public float PointDistanceSq(Vector3 point, float minDistanceSq)
	{
		int rowCount = this.RowCount;
		Vector3 columnDir = new Vector3(Mathf.Cos(this.m_angle), 0f, Mathf.Sin(this.m_angle)) * 8f;
		Vector3 rowDir = new Vector3(columnDir.z, 0f, -columnDir.x);
		float minDistance = Mathf.Sqrt(minDistanceSq);
		Vector3 corner1 = this.m_position - 4f * columnDir - 4f * rowDir;
		Vector3 corner2 = this.m_position + 0f * columnDir - 4f * rowDir;
		Vector3 corner3 = this.m_position + 0f * columnDir + (float)(rowCount - 4) * rowDir;
		Vector3 corner4 = this.m_position - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		// The box is grown by the current best distance, so a block that cannot beat it is skipped
		// without visiting any cells.
		float minX = Mathf.Min(Mathf.Min(corner1.x, corner2.x), Mathf.Min(corner3.x, corner4.x)) - minDistance;
		float minZ = Mathf.Min(Mathf.Min(corner1.z, corner2.z), Mathf.Min(corner3.z, corner4.z)) - minDistance;
		float maxX = Mathf.Max(Mathf.Max(corner1.x, corner2.x), Mathf.Max(corner3.x, corner4.x)) + minDistance;
		float maxZ = Mathf.Max(Mathf.Max(corner1.z, corner2.z), Mathf.Max(corner3.z, corner4.z)) + minDistance;
		if (point.x <= maxX && point.z <= maxZ && minX <= point.x && minZ <= point.z)
		{
			for (int i = 0; i < rowCount; i++)
			{
				// The offset points from point toward the cell centre; the sign does not matter
				// for the squared length.
				Vector3 rowOffset = this.m_position - point + ((float)i - 3.5f) * rowDir;
				for (int j = 0; j < 4; j++)
				{
					ulong bit = 1UL << (i << 3 | j);
					if ((this.m_valid & bit) != 0)
					{
						Vector3 cellOffset = rowOffset + ((float)j - 3.5f) * columnDir;
						cellOffset.y = ((this.m_shared & bit) != 0) ? 4f : 0f;
						float distanceSq = Vector3.SqrMagnitude(cellOffset);
						if (distanceSq < minDistanceSq)
						{
							minDistanceSq = distanceSq;
						}
					}
				}
			}
		}
		return minDistanceSq;
	}

	/// <summary>
	/// Writes one cell's 4-bit zone code and returns true only if the stored value changed. Distant
	/// is stored as Unzoned. Columns 0-1 go to m_zone1 and columns 2-3 to m_zone2, while x of 4 or
	/// more writes nothing and returns false. Example: (3, 2) uses shift 2*8 + 1*4 = 20 in m_zone2.
	/// zone is shifted without masking, so it must fit in 4 bits.
	/// </summary>
	public bool SetZone(int x, int z, ItemClass.Zone zone)
	{
		if (zone == ItemClass.Zone.Distant)
		{
			zone = ItemClass.Zone.Unzoned;
		}
		int shift = z << 3 | (x & 1) << 2;
		ulong mask = ~(15UL << shift);
		if (x < 2)
		{
			ulong zone1 = (this.m_zone1 & mask) | ((ulong)zone << shift);
			if (zone1 != this.m_zone1)
			{
				this.m_zone1 = zone1;
				return true;
			}
		}
		else if (x < 4)
		{
			ulong zone2 = (this.m_zone2 & mask) | ((ulong)zone << shift);
			if (zone2 != this.m_zone2)
			{
				this.m_zone2 = zone2;
				return true;
			}
		}
		return false;
	}

	/// <summary>
	/// Reads the nibble SetZone writes. Any x of 4 or more reads as Distant, which is what
	/// CalculateImplementation2 and ZonesUpdated would see past the block's columns.
	/// </summary>
	public ItemClass.Zone GetZone(int x, int z)
	{
		if (x >= 4)
		{
			return ItemClass.Zone.Distant;
		}
		int shift = z << 3 | (x & 1) << 2;
		if (x < 2)
		{
			return (ItemClass.Zone)(this.m_zone1 >> shift & 15UL);
		}
		return (ItemClass.Zone)(this.m_zone2 >> shift & 15UL);
	}

	/// <summary>
	/// Reads bit z*8+x of m_occupied1; x and z are not checked, so callers keep them within four
	/// columns and RowCount rows.
	/// </summary>
	public bool IsOccupied1(int x, int z)
	{
		return ((this.m_occupied1 >> (z << 3 | x)) & 1UL) != 0;
	}

	/// <summary>
	/// Reads bit z*8+x of m_occupied2, with the same unchecked ranges as IsOccupied1.
	/// </summary>
	public bool IsOccupied2(int x, int z)
	{
		return ((this.m_occupied2 >> (z << 3 | x)) & 1UL) != 0;
	}

	/// <summary>
	/// Redraws this block's zoning into the terrain when its box meets the changed area. Valid,
	/// unshared cells are merged into rectangles, and each rectangle goes to
	/// TerrainModify.ApplyQuad with its zone and occupancy. Rows are grouped first: a row joins the
	/// group when every column matches the group's first row in validity, occupancy and zone. Runs
	/// of matching adjacent columns in that first row then become rectangles spanning the whole
	/// group.
	/// </summary>
	public void ZonesUpdated(ushort blockID, float minX, float minZ, float maxX, float maxZ)
	{
		if ((this.m_flags & 3u) != 1u)
		{
			return;
		}
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		Vector2 corner1 = blockPos - 4f * columnDir - 4f * rowDir;
		Vector2 corner2 = blockPos + 0f * columnDir - 4f * rowDir;
		Vector2 corner3 = blockPos + 0f * columnDir + (float)(rowCount - 4) * rowDir;
		Vector2 corner4 = blockPos - 4f * columnDir + (float)(rowCount - 4) * rowDir;
		float blockMinX = Mathf.Min(Mathf.Min(corner1.x, corner2.x), Mathf.Min(corner3.x, corner4.x));
		float blockMinZ = Mathf.Min(Mathf.Min(corner1.y, corner2.y), Mathf.Min(corner3.y, corner4.y));
		float blockMaxX = Mathf.Max(Mathf.Max(corner1.x, corner2.x), Mathf.Max(corner3.x, corner4.x));
		float blockMaxZ = Mathf.Max(Mathf.Max(corner1.y, corner2.y), Mathf.Max(corner3.y, corner4.y));
		if (blockMaxX < minX || blockMinX > maxX || blockMaxZ < minZ || blockMinZ > maxZ)
		{
			return;
		}
		// In the asset editor, zone codes are ignored for merging and every cell is drawn as
		// ResidentialLow.
		bool assetEditor = (ToolManager.instance.m_properties.m_mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None;
		Vector2 reference = blockPos + columnDir * 0.5f + rowDir * 0.5f;
		// Shared cells are left out, so each duplicate is drawn once, by the block that holds the
		// unshared copy.
		ulong validMask = this.m_valid & ~this.m_shared;
		ulong occupiedMask = this.m_occupied1 | this.m_occupied2;
		for (int i = 0; i < rowCount; i++)
		{
			int startRow = i;
			Vector2 rowStart = ((float)i - 4f) * rowDir;
			// This inner loop advances the outer i, so after drawing the group the outer i++
			// starts at the first row not merged. Example: if rows 0-2 match and row 3 differs,
			// the group is rows 0-2 and the next group starts at row 3.
			for (; i + 1 < rowCount; i++)
			{
				int column;
				for (column = 0; column < 4; column++)
				{
					ulong bit1 = 1UL << (startRow << 3 | column);
					ulong bit2 = 1UL << (i + 1 << 3 | column);
					if (((validMask & bit1) != 0) != ((validMask & bit2) != 0))
					{
						break;
					}
					if (((occupiedMask & bit1) != 0) != ((occupiedMask & bit2) != 0))
					{
						break;
					}
					if (!assetEditor && this.GetZone(column, i + 1) != this.GetZone(column, startRow))
					{
						break;
					}
				}
				if (column < 4)
				{
					break;
				}
			}
			// rowEnd is the outer edge of the last merged row, while rowStart is the near edge of
			// startRow.
			Vector2 rowEnd = ((float)i - 3f) * rowDir;
			for (int k = 0; k < 4; k++)
			{
				ulong bit = 1UL << (startRow << 3 | k);
				if ((validMask & bit) != 0)
				{
					bool isOccupied = (occupiedMask & bit) != 0;
					int startColumn = k;
					ItemClass.Zone zone = (!assetEditor) ? this.GetZone(k, startRow) : ItemClass.Zone.ResidentialLow;
					Vector2 colStart = ((float)k - 4f) * columnDir;
					// The run grows while the next column is valid and matches, never past column
					// 3. k stays on the run's last column, so the for loop's k++ resumes after it.
					while (k != 3 && k + 1 < 8)
					{
						bit = 1UL << (startRow << 3 | k + 1);
						if ((validMask & bit) == 0)
						{
							break;
						}
						if (((occupiedMask & bit) != 0) != isOccupied)
						{
							break;
						}
						if (!assetEditor && this.GetZone(k + 1, startRow) != zone)
						{
							break;
						}
						k++;
					}
					Vector2 colEnd = ((float)k - 3f) * columnDir;
					Vector2 cornerA = blockPos + colStart + rowStart;
					Vector2 cornerB = blockPos + colEnd + rowStart;
					Vector2 cornerC = blockPos + colEnd + rowEnd;
					Vector2 cornerD = blockPos + colStart + rowEnd;
					// The last four arguments count the run's and group's bounds down from 4. For
					// columns 1-3 and rows 0-2 they are 1, 3, 2 and 4.
					TerrainModify.ApplyQuad(cornerA, cornerB, cornerC, cornerD, zone, isOccupied, this.m_angle, reference, columnDir, rowDir, 4 - k, 4 - startColumn, 4 - i, 4 - startRow);
				}
			}
		}
	}

	/// <summary>
	/// Records for SimulationStep which cells of an aligned neighbour block are free and carry the
	/// given zone. Each cell centre is projected onto xDir and zDir from startPos; both directions
	/// are 8 units long, so dividing the dot product by 64 gives cell units. A cell counts only
	/// when both coordinates are within 0.0125 cells (0.1 units) of whole numbers, with x in 0..6
	/// and z in -6..6. It then sets bit x of xBuffer[z+6], plus bit 16+x when it is its own block's
	/// column 0.
	/// </summary>
	private void CheckBlock(ref ZoneBlock other, int[] xBuffer, ItemClass.Zone zone, Vector2 startPos, Vector2 xDir, Vector2 zDir, Quad2 quad)
	{
		float angleDiff = Mathf.Abs(other.m_angle - this.m_angle) * 0.63661975f;
		angleDiff -= Mathf.Floor(angleDiff);
		// Blocks not aligned to within 0.01 quarter turn contribute nothing.
		if (angleDiff >= 0.01f && angleDiff <= 0.99f)
		{
			return;
		}
		int rowCount = other.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(other.m_angle), Mathf.Sin(other.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		// Free means valid and not covered by any building; shared cells are included.
		ulong freeMask = other.m_valid & ~(other.m_occupied1 | other.m_occupied2);
		Vector2 otherPos = VectorUtils.XZ(other.m_position);
		if (!quad.Intersect(new Quad2
		{
			a = otherPos - 4f * columnDir - 4f * rowDir,
			b = otherPos - 4f * rowDir,
			c = otherPos + (float)(rowCount - 4) * rowDir,
			d = otherPos - 4f * columnDir + (float)(rowCount - 4) * rowDir
		}))
		{
			return;
		}
		for (int i = 0; i < rowCount; i++)
		{
			Vector2 rowOffset = ((float)i - 3.5f) * rowDir;
			for (int j = 0; j < 4; j++)
			{
				if (((long)freeMask & (1L << (i << 3 | j))) != 0 && other.GetZone(j, i) == zone)
				{
					Vector2 colOffset = ((float)j - 3.5f) * columnDir;
					Vector2 offset = otherPos + colOffset + rowOffset - startPos;
					float xPos = (offset.x * xDir.x + offset.y * xDir.y) * (1f / 64f);
					float zPos = (offset.x * zDir.x + offset.y * zDir.y) * (1f / 64f);
					int xIndex = Mathf.RoundToInt(xPos);
					int zIndex = Mathf.RoundToInt(zPos);
					if (xIndex < 0 || xIndex > 6 || zIndex < -6 || zIndex > 6)
					{
						continue;
					}
					// A cell at x 0 counts only when it is column 0 of its own block.
					if (!(Mathf.Abs(xPos - (float)xIndex) >= 0.0125f) && !(Mathf.Abs(zPos - (float)zIndex) >= 0.0125f) && (j == 0 || xIndex != 0))
					{
						xBuffer[zIndex + 6] |= 1 << xIndex;
						if (j == 0)
						{
							xBuffer[zIndex + 6] |= 65536 << xIndex;
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Reports whether position is near a created, undeleted building that has an electricity grid
	/// radius above 0.1 or belongs to the electricity service. The reach is max(8, radius) + 32
	/// units, which is 40 units for a radius of 0. The first such building found returns true.
	/// </summary>
	private bool IsGoodPlace(Vector2 position)
	{
		int gridMinX = Mathf.Max((int)((position.x - 104f) / 64f + 135f), 0);
		int gridMinZ = Mathf.Max((int)((position.y - 104f) / 64f + 135f), 0);
		int gridMaxX = Mathf.Min((int)((position.x + 104f) / 64f + 135f), 269);
		int gridMaxZ = Mathf.Min((int)((position.y + 104f) / 64f + 135f), 269);
		Array16<Building> buildings = Singleton<BuildingManager>.instance.m_buildings;
		ushort[] buildingGrid = Singleton<BuildingManager>.instance.m_buildingGrid;
		for (int i = gridMinZ; i <= gridMaxZ; i++)
		{
			for (int j = gridMinX; j <= gridMaxX; j++)
			{
				ushort buildingID = buildingGrid[i * 270 + j];
				int counter = 0;
				while (buildingID != 0)
				{
					// (Created | Deleted) == Created keeps only existing buildings.
					Building.Flags flags = buildings.m_buffer[(int)buildingID].m_flags;
					if ((flags & (Building.Flags.Created | Building.Flags.Deleted)) == Building.Flags.Created)
					{
						BuildingInfo info;
						int width;
						int length;
						buildings.m_buffer[(int)buildingID].GetInfoWidthLength(out info, out width, out length);
						if (info != null)
						{
							float radius = info.m_buildingAI.ElectricityGridRadius();
							if (radius > 0.1f || info.m_class.m_service == ItemClass.Service.Electricity)
							{
								Vector2 buildingPos = VectorUtils.XZ(buildings.m_buffer[(int)buildingID].m_position);
								radius = Mathf.Max(8f, radius) + 32f;
								if (Vector2.SqrMagnitude(position - buildingPos) < radius * radius)
								{
									return true;
								}
							}
						}
					}
					buildingID = buildings.m_buffer[(int)buildingID].m_nextGridBuilding;
					if (++counter >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return false;
	}

	/// <summary>
	/// Tries to grow one building on this block. It picks a random row whose column 0 is free and
	/// checks demand for that row's zone. Via CheckBlock, it maps free same-zone cells of nearby
	/// aligned blocks onto a lattice 13 rows wide and 7 cells deep around that row. From the
	/// lattice it chooses lots of up to four rows and tries up to six variants against the building
	/// catalogue. m_goodAreaFound per zone gates growth away from places near electricity.
	/// </summary>
	public void SimulationStep(ushort blockID)
	{
		ZoneManager zoneManager = Singleton<ZoneManager>.instance;
		int rowCount = this.RowCount;
		Vector2 columnDir = new Vector2(Mathf.Cos(this.m_angle), Mathf.Sin(this.m_angle)) * 8f;
		Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
		ulong freeMask = this.m_valid & ~(this.m_occupied1 | this.m_occupied2);
		int row = 0;
		ItemClass.Zone zone = ItemClass.Zone.Unzoned;
		// Up to four random rows are drawn. A row whose column 0 is not free leaves zone
		// unchanged, and any zone outside the six growable ones ends the step at the switch below.
		for (int i = 0; i < 4; i++)
		{
			if (zone != 0)
			{
				break;
			}
			row = Singleton<SimulationManager>.instance.m_randomizer.Int32((uint)rowCount);
			if ((freeMask & (1UL << (row << 3))) != 0)
			{
				zone = this.GetZone(0, row);
			}
		}
		DistrictManager districtManager = Singleton<DistrictManager>.instance;
		byte district = districtManager.GetDistrict(this.m_position);
		int demand;
		// Demand is the city-wide value for the zone's group plus the district's offset for that
		// exact zone.
		switch (zone)
		{
		case ItemClass.Zone.ResidentialLow:
			demand = zoneManager.m_actualResidentialDemand;
			demand += districtManager.m_districts.m_buffer[(int)district].CalculateResidentialLowDemandOffset();
			break;
		case ItemClass.Zone.ResidentialHigh:
			demand = zoneManager.m_actualResidentialDemand;
			demand += districtManager.m_districts.m_buffer[(int)district].CalculateResidentialHighDemandOffset();
			break;
		case ItemClass.Zone.CommercialLow:
			demand = zoneManager.m_actualCommercialDemand;
			demand += districtManager.m_districts.m_buffer[(int)district].CalculateCommercialLowDemandOffset();
			break;
		case ItemClass.Zone.CommercialHigh:
			demand = zoneManager.m_actualCommercialDemand;
			demand += districtManager.m_districts.m_buffer[(int)district].CalculateCommercialHighDemandOffset();
			break;
		case ItemClass.Zone.Industrial:
			demand = zoneManager.m_actualWorkplaceDemand;
			demand += districtManager.m_districts.m_buffer[(int)district].CalculateIndustrialDemandOffset();
			break;
		case ItemClass.Zone.Office:
			demand = zoneManager.m_actualWorkplaceDemand;
			demand += districtManager.m_districts.m_buffer[(int)district].CalculateOfficeDemandOffset();
			break;
		default:
			return;
		}
		Vector2 blockPos = VectorUtils.XZ(this.m_position);
		// pos is the centre of column 0 in the chosen row; CheckBlock measures lattice positions
		// from it.
		Vector2 pos = blockPos - 3.5f * columnDir + ((float)row - 3.5f) * rowDir;
		// The ZoneManager's m_tmpXBuffer holds 13 lattice rows, with index 6 as the chosen row. It
		// is cleared first because CheckBlock only ORs bits in.
		int[] tmpXBuffer = zoneManager.m_tmpXBuffer;
		for (int j = 0; j < 13; j++)
		{
			tmpXBuffer[j] = 0;
		}
		Quad2 searchQuad;
		searchQuad = new Quad2();
		// The search quad covers the seven lattice depths from column 0's outer edge (-4..3
		// columns) and the lateral rows around the chosen row.
		searchQuad.a = blockPos - 4f * columnDir + ((float)row - 10f) * rowDir;
		searchQuad.b = blockPos + 3f * columnDir + ((float)row - 10f) * rowDir;
		searchQuad.c = blockPos + 3f * columnDir + ((float)row + 2f) * rowDir;
		searchQuad.d = blockPos - 4f * columnDir + ((float)row + 2f) * rowDir;
		Vector2 searchMin = searchQuad.Min();
		Vector2 searchMax = searchQuad.Max();
		// Same zone-grid range and 46-unit margin as in CalculateBlock2.
		int gridMinX = Mathf.Max((int)((searchMin.x - 46f) / 64f + 75f), 0);
		int gridMinZ = Mathf.Max((int)((searchMin.y - 46f) / 64f + 75f), 0);
		int gridMaxX = Mathf.Min((int)((searchMax.x + 46f) / 64f + 75f), 149);
		int gridMaxZ = Mathf.Min((int)((searchMax.y + 46f) / 64f + 75f), 149);
		for (int k = gridMinZ; k <= gridMaxZ; k++)
		{
			for (int l = gridMinX; l <= gridMaxX; l++)
			{
				ushort otherBlockID = zoneManager.m_zoneGrid[k * 150 + l];
				int counter = 0;
				while (otherBlockID != 0)
				{
					Vector3 position = zoneManager.m_blocks.m_buffer[(int)otherBlockID].m_position;
					float distance = Mathf.Max(Mathf.Max(searchMin.x - 46f - position.x, searchMin.y - 46f - position.z), Mathf.Max(position.x - searchMax.x - 46f, position.z - searchMax.y - 46f));
					if (distance < 0f)
					{
						this.CheckBlock(ref zoneManager.m_blocks.m_buffer[(int)otherBlockID], tmpXBuffer, zone, pos, columnDir, rowDir, searchQuad);
					}
					otherBlockID = zoneManager.m_blocks.m_buffer[(int)otherBlockID].m_nextGridBlock;
					if (++counter >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		// Packs each lattice row into one entry. The low 16 bits hold its depth, the count of
		// consecutive free bits from x 0. Bit 16 marks a corner, where both x 0 and x 1 came from
		// a column 0. Bit 17 marks a depth of 5 or more that was cut down.
		for (int m = 0; m < 13; m++)
		{
			uint bits = (uint)tmpXBuffer[m];
			int count = 0;
			bool isCorner = (bits & 0x30000) == 196608;
			bool edge = false;
			// After the loop, edge is the column-0 flag of the last counted cell.
			while ((bits & 1) != 0)
			{
				count++;
				edge = ((bits & 0x10000) != 0);
				bits >>= 1;
			}
			// Depths of 5 or 6 are cut to 4, or, when the last counted cell is a column 0, reduced
			// by Int32(2u)+2. For a draw of 0 or 1, a depth of 6 becomes 4 or 3. A depth of 7
			// always becomes 4.
			if (count == 5 || count == 6)
			{
				if (edge)
				{
					count -= Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) + 2;
				}
				else
				{
					count = 4;
				}
				count |= 131072;
			}
			else if (count == 7)
			{
				count = 4;
				count |= 131072;
			}
			if (isCorner)
			{
				count |= 65536;
			}
			tmpXBuffer[m] = count;
		}
		// The chosen row's own depth becomes the target; 0 means nothing there is free.
		int targetDepth = tmpXBuffer[6] & 0xFFFF;
		if (targetDepth == 0)
		{
			return;
		}
		bool goodPlace = this.IsGoodPlace(pos);
		// Demand gate: a draw from Int32(100) at or above demand ends the step. A good place still
		// sets m_goodAreaFound for the zone to 1024.
		if (Singleton<SimulationManager>.instance.m_randomizer.Int32(100u) >= demand)
		{
			if (goodPlace)
			{
				zoneManager.m_goodAreaFound[(int)zone] = 1024;
			}
			return;
		}
		// Away from a good place, growth waits until m_goodAreaFound for the zone is -1024 or
		// lower. This method only writes 1024 or -1 there, and it writes -1 only over 0.
		if (!goodPlace && zoneManager.m_goodAreaFound[(int)zone] > -1024)
		{
			if (zoneManager.m_goodAreaFound[(int)zone] == 0)
			{
				zoneManager.m_goodAreaFound[(int)zone] = -1;
			}
			return;
		}
		// left and right widen from index 6 over rows at the target depth: exactly equal on the
		// first pass, at least as deep afterwards. outerLeft and outerRight then widen further
		// over rows of depth 2 or more. A side is narrow when exactly one such extra row lies
		// there before a shallower row, short of the array end. Each pass either trims the span on
		// narrow sides, lowers the target depth and retries, or breaks.
		int left = 6;
		int right = 6;
		bool firstPass = true;
		while (true)
		{
			if (firstPass)
			{
				for (; left != 0 && (tmpXBuffer[left - 1] & 0xFFFF) == targetDepth; left--)
				{
				}
				for (; right != 12 && (tmpXBuffer[right + 1] & 0xFFFF) == targetDepth; right++)
				{
				}
			}
			else
			{
				for (; left != 0 && (tmpXBuffer[left - 1] & 0xFFFF) >= targetDepth; left--)
				{
				}
				for (; right != 12 && (tmpXBuffer[right + 1] & 0xFFFF) >= targetDepth; right++)
				{
				}
			}
			int outerLeft = left;
			int outerRight = right;
			for (; outerLeft != 0 && (tmpXBuffer[outerLeft - 1] & 0xFFFF) >= 2; outerLeft--)
			{
			}
			for (; outerRight != 12 && (tmpXBuffer[outerRight + 1] & 0xFFFF) >= 2; outerRight++)
			{
			}
			// Example: depths 1, 2, 3, 3, 3, 1 at indices 3-8 give left 5 and right 7. Index 4 is
			// a lone depth-2 row, so the left side is narrow, left becomes 6 and the span is 6-7.
			bool leftNarrow = outerLeft != 0 && outerLeft == left - 1;
			bool rightNarrow = outerRight != 12 && outerRight == right + 1;
			// With both sides narrow, a span of at most 3 rows lowers the target depth, or, at
			// depth 2 or less, gets one more pass with >= matching. A wider span gives up one row
			// at each end.
			if (leftNarrow && rightNarrow)
			{
				if (right - left <= 2)
				{
					if (targetDepth <= 2)
					{
						if (!firstPass)
						{
							break;
						}
					}
					else
					{
						targetDepth--;
					}
				}
				else
				{
					left++;
					right--;
					break;
				}
			}
			else if (leftNarrow)
			{
				if (right - left <= 1)
				{
					if (targetDepth <= 2)
					{
						if (!firstPass)
						{
							break;
						}
					}
					else
					{
						targetDepth--;
					}
				}
				else
				{
					left++;
					break;
				}
			}
			else if (rightNarrow)
			{
				if (right - left <= 1)
				{
					if (targetDepth <= 2)
					{
						if (!firstPass)
						{
							break;
						}
					}
					else
					{
						targetDepth--;
					}
				}
				else
				{
					right--;
					break;
				}
			}
			else if (left == right)
			{
				if (targetDepth <= 2)
				{
					if (!firstPass)
					{
						break;
					}
				}
				else
				{
					targetDepth--;
				}
			}
			else
			{
				break;
			}
			// Every later pass uses >= matching, so rows deeper than the target can join the span.
			firstPass = false;
		}
		int left2;
		int right2;
		// At depth 1 with at least two rows, the primary lot becomes a random pair of adjacent
		// rows and the secondary lot one of those two rows.
		if (targetDepth == 1 && right - left >= 1)
		{
			left += Singleton<SimulationManager>.instance.m_randomizer.Int32((uint)(right - left));
			right = left + 1;
			left2 = left + Singleton<SimulationManager>.instance.m_randomizer.Int32(2u);
			right2 = left2;
		}
		else
		{
			// Otherwise both lots are cut to at most four rows, and left2/right2 restart from the
			// primary lot on every pass. With a random end kept, a 3-row or 4-row span gets a
			// 2-row secondary lot. A 5-row span becomes a 3-row primary with a 2-row secondary,
			// and a 6-row span a 3-row primary with a 4-row secondary.
			do
			{
				left2 = left;
				right2 = right;
				if (right - left == 2)
				{
					if (Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) == 0)
					{
						right2--;
					}
					else
					{
						left2++;
					}
				}
				else if (right - left == 3)
				{
					if (Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) == 0)
					{
						right2 -= 2;
					}
					else
					{
						left2 += 2;
					}
				}
				else if (right - left == 4)
				{
					if (Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) == 0)
					{
						right -= 2;
						right2 -= 3;
					}
					else
					{
						left += 2;
						left2 += 3;
					}
				}
				else if (right - left == 5)
				{
					if (Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) == 0)
					{
						right -= 3;
						right2 -= 2;
					}
					else
					{
						left += 3;
						left2 += 2;
					}
				}
				else if (right - left >= 6)
				{
					// Wider spans first pull ends at the array edge in to index 3 or 9, then take
					// four rows from a random end. Example: span 0-12 becomes 3-9, then on the
					// next pass 3-6 with secondary 3-5, or 6-9 with secondary 7-9.
					if (left == 0 || right == 12)
					{
						if (left == 0)
						{
							left = 3;
							left2 = 2;
						}
						if (right == 12)
						{
							right = 9;
							right2 = 10;
						}
					}
					else if (Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) == 0)
					{
						right = left + 3;
						right2 = left2 + 2;
					}
					else
					{
						left = right - 3;
						left2 = right2 - 2;
					}
				}
			}
			while (right - left > 3 || right2 - left2 > 3);
		}
		// depth1 is the shallowest depth over the primary lot, at most 4. fullDepth1 stays true
		// only when every row in the lot had a depth of 5 or more before cutting.
		int depth1 = 4;
		int width1 = right - left + 1;
		BuildingInfo.ZoningMode zoningMode = BuildingInfo.ZoningMode.Straight;
		bool fullDepth1 = true;
		for (int n = left; n <= right; n++)
		{
			depth1 = Mathf.Min(depth1, tmpXBuffer[n] & 0xFFFF);
			if ((tmpXBuffer[n] & 0x20000) == 0)
			{
				fullDepth1 = false;
			}
		}
		if (right > left)
		{
			// A corner flag at either end of a multi-row primary lot makes it a corner lot, and
			// the secondary lot slides to start at that end, keeping its width. When both ends are
			// flagged, a coin flip may switch the lot from left to right.
			if ((tmpXBuffer[left] & 0x10000) != 0)
			{
				zoningMode = BuildingInfo.ZoningMode.CornerLeft;
				right2 = left + right2 - left2;
				left2 = left;
			}
			if ((tmpXBuffer[right] & 0x10000) != 0 && (zoningMode != BuildingInfo.ZoningMode.CornerLeft || Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) == 0))
			{
				zoningMode = BuildingInfo.ZoningMode.CornerRight;
				left2 = right + left2 - right2;
				right2 = right;
			}
		}
		int depth2 = 4;
		int width2 = right2 - left2 + 1;
		BuildingInfo.ZoningMode zoningMode2 = BuildingInfo.ZoningMode.Straight;
		bool fullDepth2 = true;
		for (int index = left2; index <= right2; index++)
		{
			depth2 = Mathf.Min(depth2, tmpXBuffer[index] & 0xFFFF);
			if ((tmpXBuffer[index] & 0x20000) == 0)
			{
				fullDepth2 = false;
			}
		}
		// The secondary lot gets its own corner mode, without sliding.
		if (right2 > left2)
		{
			if ((tmpXBuffer[left2] & 0x10000) != 0)
			{
				zoningMode2 = BuildingInfo.ZoningMode.CornerLeft;
			}
			if ((tmpXBuffer[right2] & 0x10000) != 0 && (zoningMode2 != BuildingInfo.ZoningMode.CornerLeft || Singleton<SimulationManager>.instance.m_randomizer.Int32(2u) == 0))
			{
				zoningMode2 = BuildingInfo.ZoningMode.CornerRight;
			}
		}
		ItemClass.Service service = ItemClass.Service.None;
		ItemClass.SubService subService = ItemClass.SubService.None;
		ItemClass.Level level = ItemClass.Level.Level1;
		switch (zone)
		{
		case ItemClass.Zone.ResidentialLow:
			service = ItemClass.Service.Residential;
			subService = ItemClass.SubService.ResidentialLow;
			break;
		case ItemClass.Zone.ResidentialHigh:
			service = ItemClass.Service.Residential;
			subService = ItemClass.SubService.ResidentialHigh;
			break;
		case ItemClass.Zone.CommercialLow:
			service = ItemClass.Service.Commercial;
			subService = ItemClass.SubService.CommercialLow;
			break;
		case ItemClass.Zone.CommercialHigh:
			service = ItemClass.Service.Commercial;
			subService = ItemClass.SubService.CommercialHigh;
			break;
		case ItemClass.Zone.Industrial:
			service = ItemClass.Service.Industrial;
			break;
		case ItemClass.Zone.Office:
			service = ItemClass.Service.Office;
			break;
		default:
			return;
		}
		BuildingInfo buildingInfo = null;
		Vector3 spawnPos = Vector3.zero;
		int offset = 0;
		int length = 0;
		int width = 0;
		BuildingInfo.ZoningMode mode = BuildingInfo.ZoningMode.Straight;
		// Six attempts in order: corner primary, corner secondary, then the same two with length 3
		// (2 when not full depth) if their depth is 4, then straight primary and straight
		// secondary. Skipped attempts do not query the catalogue, and the first building found
		// ends the loop.
		for (int attempt = 0; attempt < 6; attempt++)
		{
			switch (attempt)
			{
			case 0:
				if (zoningMode == BuildingInfo.ZoningMode.Straight)
				{
					continue;
				}
				offset = left + right + 1;
				length = depth1;
				width = width1;
				mode = zoningMode;
				break;
			case 1:
				if (zoningMode2 == BuildingInfo.ZoningMode.Straight)
				{
					continue;
				}
				offset = left2 + right2 + 1;
				length = depth2;
				width = width2;
				mode = zoningMode2;
				break;
			case 2:
				if (zoningMode == BuildingInfo.ZoningMode.Straight || depth1 < 4)
				{
					continue;
				}
				offset = left + right + 1;
				length = ((!fullDepth1) ? 2 : 3);
				width = width1;
				mode = zoningMode;
				break;
			case 3:
				if (zoningMode2 == BuildingInfo.ZoningMode.Straight || depth2 < 4)
				{
					continue;
				}
				offset = left2 + right2 + 1;
				length = ((!fullDepth2) ? 2 : 3);
				width = width2;
				mode = zoningMode2;
				break;
			case 4:
				offset = left + right + 1;
				length = depth1;
				width = width1;
				mode = BuildingInfo.ZoningMode.Straight;
				break;
			case 5:
				offset = left2 + right2 + 1;
				length = depth2;
				width = width2;
				mode = BuildingInfo.ZoningMode.Straight;
				break;
			}
			// Lot centre: length*0.5-4 columns places the lot against column 0's outer edge, and
			// offset*0.5+row-10 rows is the middle of lattice rows left..right. Example: left 5,
			// right 7, row 2 and length 3 give -2.5 columns and -1.5 rows.
			spawnPos = this.m_position + VectorUtils.X_Y(((float)length * 0.5f - 4f) * columnDir + ((float)offset * 0.5f + (float)row - 10f) * rowDir);
			// Sub-service and level follow the specialisation of the district at the lot centre.
			if (zone == ItemClass.Zone.Industrial)
			{
				ZoneBlock.GetIndustryType(spawnPos, out subService, out level);
			}
			else if (zone == ItemClass.Zone.CommercialLow || zone == ItemClass.Zone.CommercialHigh)
			{
				ZoneBlock.GetCommercialType(spawnPos, zone, width, length, out subService, out level);
			}
			else if (zone == ItemClass.Zone.ResidentialLow || zone == ItemClass.Zone.ResidentialHigh)
			{
				ZoneBlock.GetResidentialType(spawnPos, zone, width, length, out subService, out level);
			}
			else if (zone == ItemClass.Zone.Office)
			{
				ZoneBlock.GetOfficeType(spawnPos, zone, width, length, out subService, out level);
			}
			byte spawnDistrict = districtManager.GetDistrict(spawnPos);
			ushort style = districtManager.m_districts.m_buffer[(int)spawnDistrict].m_Style;
			// A BuildingWrapper, when set, may change service, sub-service, level and style before
			// the catalogue lookup.
			if (Singleton<BuildingManager>.instance.m_BuildingWrapper != null)
			{
				Singleton<BuildingManager>.instance.m_BuildingWrapper.OnCalculateSpawn(spawnPos, ref service, ref subService, ref level, ref style);
			}
			buildingInfo = Singleton<BuildingManager>.instance.GetRandomBuildingInfo(ref Singleton<SimulationManager>.instance.m_randomizer, service, subService, level, width, length, mode, style);
			if (buildingInfo != null)
			{
				break;
			}
		}
		if (buildingInfo == null)
		{
			return;
		}
		// No building is placed when the water level at the lot centre is above it or the spot is
		// being evacuated.
		float waterLevel = Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(spawnPos));
		if (waterLevel > spawnPos.y)
		{
			return;
		}
		if (Singleton<DisasterManager>.instance.IsEvacuating(spawnPos))
		{
			return;
		}
		// Buildings are turned a quarter turn from the block's column direction. A corner lot
		// filled with a building of the opposite corner mode is turned one more quarter turn, and
		// its length becomes the lot width.
		float angle = this.m_angle + 1.57079637f;
		if (mode == BuildingInfo.ZoningMode.CornerLeft && buildingInfo.m_zoningMode == BuildingInfo.ZoningMode.CornerRight)
		{
			angle -= 1.57079637f;
			length = width;
		}
		else if (mode == BuildingInfo.ZoningMode.CornerRight && buildingInfo.m_zoningMode == BuildingInfo.ZoningMode.CornerLeft)
		{
			angle += 1.57079637f;
			length = width;
		}
		// On success the build index advances, demand for the building's service drops by 5 but
		// not below 0, and high-density zones flag the building as HighDensity.
		if (Singleton<BuildingManager>.instance.CreateBuilding(out var building, ref Singleton<SimulationManager>.instance.m_randomizer, buildingInfo, spawnPos, angle, length, Singleton<SimulationManager>.instance.m_currentBuildIndex))
		{
			Singleton<SimulationManager>.instance.m_currentBuildIndex++;
			switch (service)
			{
			case ItemClass.Service.Residential:
				zoneManager.m_actualResidentialDemand = Mathf.Max(0, zoneManager.m_actualResidentialDemand - 5);
				break;
			case ItemClass.Service.Commercial:
				zoneManager.m_actualCommercialDemand = Mathf.Max(0, zoneManager.m_actualCommercialDemand - 5);
				break;
			case ItemClass.Service.Industrial:
				zoneManager.m_actualWorkplaceDemand = Mathf.Max(0, zoneManager.m_actualWorkplaceDemand - 5);
				break;
			case ItemClass.Service.Office:
				zoneManager.m_actualWorkplaceDemand = Mathf.Max(0, zoneManager.m_actualWorkplaceDemand - 5);
				break;
			}
			switch (zone)
			{
			case ItemClass.Zone.ResidentialHigh:
			case ItemClass.Zone.CommercialHigh:
				Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)building].m_flags |= Building.Flags.HighDensity;
				break;
			}
		}
		// Reached after any catalogue hit, even when CreateBuilding fails.
		zoneManager.m_goodAreaFound[(int)zone] = 1024;
	}

	/// <summary>
	/// Picks the industry sub-service from the first matching specialisation of the district at
	/// position, in the order forest, farming, oil, ore, otherwise generic. A specialised industry
	/// gets Level2 when a draw from Int32(256u) is at or below the local resource count, so richer
	/// ground makes Level2 more likely. Generic industry is always Level1.
	/// </summary>
	public static void GetIndustryType(Vector3 position, out ItemClass.SubService subService, out ItemClass.Level level)
	{
		DistrictManager instance = Singleton<DistrictManager>.instance;
		DistrictPolicies.Specialization specialization = DistrictPolicies.Specialization.None;
		byte district = instance.GetDistrict(position);
		specialization = instance.m_districts.m_buffer[(int)district].m_specializationPolicies;
		if ((specialization & DistrictPolicies.Specialization.Forest) != 0)
		{
			subService = ItemClass.SubService.IndustrialForestry;
			int forest = Singleton<NaturalResourceManager>.instance.CountResource(NaturalResourceManager.Resource.Forest, position, 0f);
			if (Singleton<SimulationManager>.instance.m_randomizer.Int32(256u) <= forest)
			{
				level = ItemClass.Level.Level2;
			}
			else
			{
				level = ItemClass.Level.Level1;
			}
		}
		else if ((specialization & DistrictPolicies.Specialization.Farming) != 0)
		{
			subService = ItemClass.SubService.IndustrialFarming;
			int fertility = Singleton<NaturalResourceManager>.instance.CountResource(NaturalResourceManager.Resource.Fertility, position, 0f);
			if (Singleton<SimulationManager>.instance.m_randomizer.Int32(256u) <= fertility)
			{
				level = ItemClass.Level.Level2;
			}
			else
			{
				level = ItemClass.Level.Level1;
			}
		}
		else if ((specialization & DistrictPolicies.Specialization.Oil) != 0)
		{
			subService = ItemClass.SubService.IndustrialOil;
			int oil = Singleton<NaturalResourceManager>.instance.CountResource(NaturalResourceManager.Resource.Oil, position, 0f);
			if (Singleton<SimulationManager>.instance.m_randomizer.Int32(256u) <= oil)
			{
				level = ItemClass.Level.Level2;
			}
			else
			{
				level = ItemClass.Level.Level1;
			}
		}
		else if ((specialization & DistrictPolicies.Specialization.Ore) != 0)
		{
			subService = ItemClass.SubService.IndustrialOre;
			int ore = Singleton<NaturalResourceManager>.instance.CountResource(NaturalResourceManager.Resource.Ore, position, 0f);
			if (Singleton<SimulationManager>.instance.m_randomizer.Int32(256u) <= ore)
			{
				level = ItemClass.Level.Level2;
			}
			else
			{
				level = ItemClass.Level.Level1;
			}
		}
		else
		{
			subService = ItemClass.SubService.IndustrialGeneric;
			level = ItemClass.Level.Level1;
		}
	}

	/// <summary>
	/// Checks leisure, tourist and organic specialisation in that order, then falls back to plain
	/// high or low by zone. Tourist is Level2 when the average water in a square of side
	/// (width+len)*4+40 centred on position exceeds 0.001; a 2x3 lot samples a 60-unit square.
	/// Every other case is Level1.
	/// </summary>
	public static void GetCommercialType(Vector3 position, ItemClass.Zone zone, int width, int len, out ItemClass.SubService subService, out ItemClass.Level level)
	{
		DistrictManager instance = Singleton<DistrictManager>.instance;
		DistrictPolicies.Specialization specialization = DistrictPolicies.Specialization.None;
		byte district = instance.GetDistrict(position);
		specialization = instance.m_districts.m_buffer[(int)district].m_specializationPolicies;
		if ((specialization & DistrictPolicies.Specialization.Leisure) != 0)
		{
			subService = ItemClass.SubService.CommercialLeisure;
			level = ItemClass.Level.Level1;
		}
		else if ((specialization & DistrictPolicies.Specialization.Tourist) != 0)
		{
			subService = ItemClass.SubService.CommercialTourist;
			float size = (float)(width + len) * 4f + 40f;
			Rect area = new Rect(position.x - size * 0.5f, position.z - size * 0.5f, size, size);
			Singleton<NaturalResourceManager>.instance.AverageWater(area, out var water);
			if (water > 0.001f)
			{
				level = ItemClass.Level.Level2;
			}
			else
			{
				level = ItemClass.Level.Level1;
			}
		}
		else if ((specialization & DistrictPolicies.Specialization.Organic) != 0)
		{
			subService = ItemClass.SubService.CommercialEco;
			level = ItemClass.Level.Level1;
		}
		else if (zone == ItemClass.Zone.CommercialHigh)
		{
			subService = ItemClass.SubService.CommercialHigh;
			level = ItemClass.Level.Level1;
		}
		else
		{
			subService = ItemClass.SubService.CommercialLow;
			level = ItemClass.Level.Level1;
		}
	}

	/// <summary>
	/// A self-sufficient district gives the eco variant of the zone's density, otherwise the plain
	/// one; the level is always Level1.
	/// </summary>
	public static void GetResidentialType(Vector3 position, ItemClass.Zone zone, int width, int len, out ItemClass.SubService subService, out ItemClass.Level level)
	{
		DistrictManager instance = Singleton<DistrictManager>.instance;
		DistrictPolicies.Specialization specialization = DistrictPolicies.Specialization.None;
		byte district = instance.GetDistrict(position);
		specialization = instance.m_districts.m_buffer[(int)district].m_specializationPolicies;
		if ((specialization & DistrictPolicies.Specialization.Selfsufficient) != 0)
		{
			if (zone == ItemClass.Zone.ResidentialHigh)
			{
				subService = ItemClass.SubService.ResidentialHighEco;
			}
			else
			{
				subService = ItemClass.SubService.ResidentialLowEco;
			}
			level = ItemClass.Level.Level1;
		}
		else if (zone == ItemClass.Zone.ResidentialHigh)
		{
			subService = ItemClass.SubService.ResidentialHigh;
			level = ItemClass.Level.Level1;
		}
		else
		{
			subService = ItemClass.SubService.ResidentialLow;
			level = ItemClass.Level.Level1;
		}
	}

	/// <summary>
	/// A high-tech district gives OfficeHightech and any other gives OfficeGeneric; the level is
	/// always Level1.
	/// </summary>
	public static void GetOfficeType(Vector3 position, ItemClass.Zone zone, int width, int len, out ItemClass.SubService subService, out ItemClass.Level level)
	{
		DistrictManager instance = Singleton<DistrictManager>.instance;
		DistrictPolicies.Specialization specialization = DistrictPolicies.Specialization.None;
		byte district = instance.GetDistrict(position);
		specialization = instance.m_districts.m_buffer[(int)district].m_specializationPolicies;
		if ((specialization & DistrictPolicies.Specialization.Hightech) != 0)
		{
			subService = ItemClass.SubService.OfficeHightech;
			level = ItemClass.Level.Level1;
		}
		else
		{
			subService = ItemClass.SubService.OfficeGeneric;
			level = ItemClass.Level.Level1;
		}
	}
}
