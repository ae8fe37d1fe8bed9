/*
 * Manages the city's zoning blocks and its residential, commercial and workplace demand. Blocks
 * live in a fixed array where slot 0 is reserved. Each block is linked into one cell of a 150×150
 * spatial grid by its position, so nearby blocks can be found without scanning every block.
 * Creating, releasing or editing nearby terrain marks blocks in a bitmap. The next simulation step
 * then runs three calculation passes and an update over the marked blocks. The same step also
 * simulates a slice of blocks per frame, smooths demand toward computed targets every 256 frames
 * and triggers guide hints on fixed tick slots. The nested Data class saves and loads the blocks,
 * demand and guides, and rebuilds the grid links on load.
 */
using System;
using System.Threading;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Threading;

public class ZoneManager : SimulationManagerBase<ZoneManager, ZoneProperties>, ISimulationManager, ITerrainManager
{
	/// <summary>
	/// Equals the size of the block array; the literal 49152 also appears in the 768-word update
	/// bitmap (768 × 64 = 49152), the list-walk loop guards and the per-frame slice maths, so all
	/// of them must change together.
	/// </summary>
	public const int MAX_BLOCK_COUNT = 49152;
	/// <summary>
	/// Block limit in the map editor; CheckLimits uses the literal value rather than this constant.
	/// </summary>
	public const int MAX_MAP_BLOCKS = 16384;
	public const int MAX_ASSET_BLOCKS = 4096;
	/// <summary>
	/// With 150 cells of 64 units the grid spans 9600 units, and coordinates are shifted by 75
	/// cells, so world x = 0 falls in cell 75 and x = -4800 in cell 0.
	/// </summary>
	public const float ZONEGRID_CELL_SIZE = 64f;
	public const int ZONEGRID_RESOLUTION = 150;

	/// <summary>
	/// Number of live blocks, excluding reserved slot 0; it is recomputed as ItemCount() - 1 after
	/// every create, release and load rather than being incremented.
	/// </summary>
	public int m_blockCount;
	
	[NonSerialized]
	public Array16<ZoneBlock> m_blocks;
	[NonSerialized]
	public FastList<ZoneBlock> m_cachedBlocks;
	[NonSerialized]
	public ulong[] m_updatedBlocks;
	[NonSerialized]
	public bool m_blocksUpdated;
	[NonSerialized]
	public ushort[] m_zoneGrid;
	[NonSerialized]
	public int[] m_tmpXBuffer;
	[NonSerialized]
	public Material m_zoneMaterial;
	/// <summary>
	/// When set, every demand field is forced to 100 on each 256-frame demand update instead of
	/// being computed.
	/// </summary>
	public bool m_fullDemand = false;
	[NonSerialized]
	public int m_residentialDemand;
	[NonSerialized]
	public int m_commercialDemand;
	[NonSerialized]
	public int m_workplaceDemand;
	[NonSerialized]
	public int m_actualResidentialDemand;
	[NonSerialized]
	public int m_actualCommercialDemand;
	[NonSerialized]
	public int m_actualWorkplaceDemand;
	/// <summary>
	/// Per-zone counters: SimulationStepImpl moves each nonzero value one step down per simulation
	/// slice, stopping at 0 for positive values and at -1024 for negative ones.
	/// </summary>
	[NonSerialized]
	public short[] m_goodAreaFound;
	/// <summary>
	/// Snapshot of the simulation build index taken every 8 frames; block simulation runs only
	/// while the current build index still equals it.
	/// </summary>
	[NonSerialized]
	public uint m_lastBuildIndex;
	[NonSerialized]
	public ZoneTypeGuide[] m_zoneNotUsed;
	[NonSerialized]
	public ZoneTypeGuide m_zoneDemandResidential;
	[NonSerialized]
	public ZoneTypeGuide m_zoneDemandCommercial;
	[NonSerialized]
	public ZoneTypeGuide m_zoneDemandWorkplace;
	[NonSerialized]
	public GenericGuide m_optionsNotUsed;
	[NonSerialized]
	public GenericGuide m_zonesNotUsed;

	[NonSerialized]
	public DemandWrapper m_DemandWrapper;

	protected override void Awake()
	{
		base.Awake();
		// Sizes match the constants: 49152 blocks, 768 bitmap words, 150 × 150 grid cells and 8
		// entries per zone array.
		this.m_blocks = new Array16<ZoneBlock>(49152u);
		this.m_cachedBlocks = new FastList<ZoneBlock>();
		this.m_updatedBlocks = new ulong[768];
		this.m_zoneGrid = new ushort[150 * 150];
		this.m_tmpXBuffer = new int[13];
		this.m_zoneNotUsed = new ZoneTypeGuide[8];
		this.m_goodAreaFound = new short[8];
		// The demand wrapper is created when metadata is ready and released when the level
		// unloads, so it is rebuilt for each loaded level.
		ColossalFramework.Singleton<LoadingManager>.instance.m_metaDataReady += this.CreateRelay;
		ColossalFramework.Singleton<LoadingManager>.instance.m_levelUnloaded += this.ReleaseRelay;
		ushort reservedBlock;
		// Claims slot 0 so that no real block ever gets index 0, which lets 0 serve as the
		// end-of-list marker in the grid and as the failure value of CreateBlock.
		this.m_blocks.CreateItem(out reservedBlock);
	}

	private void OnDestroy()
	{
		// ReleaseRelay checks for null, so this is harmless after the level-unload event has
		// already released the wrapper.
		this.ReleaseRelay();
	}

	private void CreateRelay()
	{
		// The null check keeps repeated metadata-ready events from replacing an existing wrapper.
		if (this.m_DemandWrapper == null)
		{
			this.m_DemandWrapper = new DemandWrapper(this);
		}
	}

	private void ReleaseRelay()
	{
		if (this.m_DemandWrapper != null)
		{
			this.m_DemandWrapper.Release();
			this.m_DemandWrapper = null;
		}
	}

	// overriden to fill in useful material
	public override void InitializeProperties(ZoneProperties properties)
	{
		base.InitializeProperties(properties);
		// A material is built from the properties' zone shader; DestroyProperties frees it again.
		this.m_zoneMaterial = new Material(this.m_properties.m_zoneShader);
	}

	// overriden to delete material
	public override void DestroyProperties(ZoneProperties properties)
	{
		// The material is destroyed only when the properties being destroyed are the ones
		// currently in use, so destroying some other properties object leaves it alone.
		if (properties == this.m_properties && this.m_zoneMaterial != null)
		{
			UnityEngine.Object.Destroy(this.m_zoneMaterial);
			this.m_zoneMaterial = null;
		}
		base.DestroyProperties(properties);
	}

	/// <summary>
	/// Returns false when one more block would exceed the limit for the current mode: 16384 in the
	/// map editor, 4096 in the asset editor, 48640 otherwise. The map editor is tested first, so a
	/// mode with both editor flags uses 16384.
	/// </summary>
	public bool CheckLimits()
	{
		ItemClass.Availability mode = ColossalFramework.Singleton<ToolManager>.instance.m_properties.m_mode;
		if ((mode & ItemClass.Availability.MapEditor) != ItemClass.Availability.None)
		{
			if (this.m_blockCount >= 16384)
			{
				return false;
			}
		}
		else if ((mode & ItemClass.Availability.AssetEditor) != ItemClass.Availability.None)
		{
			if (this.m_blockCount >= 4096)
			{
				return false;
			}
		}
		else if (this.m_blockCount >= 48640)
		{
			return false;
		}
		return true;
	}

	public bool CreateBlock(out ushort block, ref Randomizer randomizer, Vector3 position, float angle, int rows, int distance, uint buildIndex)
	{
		// CreateItem fails when the array has no free slot; block is then set to 0 and false
		// returned.
		if (this.m_blocks.CreateItem(out block, ref randomizer))
		{
			// Row count is capped at 8, because a block's cell masks hold 8 bits per row and the
			// quad maths assumes at most 8 rows.
			rows = ((rows >= 8) ? 8 : rows);
			this.m_blocks.m_buffer[block].m_valid = 0uL;
			this.m_blocks.m_buffer[block].m_shared = 0uL;
			this.m_blocks.m_buffer[block].m_zone1 = 0uL;
			this.m_blocks.m_buffer[block].m_zone2 = 0uL;
			this.m_blocks.m_buffer[block].m_occupied1 = 0uL;
			this.m_blocks.m_buffer[block].m_occupied2 = 0uL;
			// Flag bit 1 marks a live block; ReleaseBlock later adds bit 2, and other code tests
			// (flags & 3) == 1 for "live and not being released".
			this.m_blocks.m_buffer[block].m_flags = 1u;
			this.m_blocks.m_buffer[block].RowCount = rows;
			this.m_blocks.m_buffer[block].Distance = distance;
			this.m_blocks.m_buffer[block].m_buildIndex = buildIndex;
			this.m_blocks.m_buffer[block].m_angle = angle;
			this.m_blocks.m_buffer[block].m_position = position;
			// Linking into the grid must happen after m_position is set, because the position
			// picks the grid cell.
			this.InitializeBlock(block, ref this.m_blocks.m_buffer[(int)block]);
			// Only this block is marked for recalculation here; neighbours are not touched.
			this.UpdateBlock(block);
			this.m_blockCount = (int)(this.m_blocks.ItemCount() - 1u);
			return true;
		}
		block = 0;
		return false;
	}

	private void InitializeBlock(ushort block, ref ZoneBlock data)
	{
		// The block centre picks the cell, clamped to 0..149; position (100, 0, -200) gives x =
		// (int)(1.5625 + 75) = 76 and z = (int)(-3.125 + 75) = 71, so index 71 * 150 + 76 = 10726.
		int gridX = Mathf.Clamp((int)(data.m_position.x / 64f + 75f), 0, 149);
		int gridZ = Mathf.Clamp((int)(data.m_position.z / 64f + 75f), 0, 149);
		int gridIndex = gridZ * 150 + gridX;
		// Spins until the grid lock is taken, since the grid is read and written by more than one
		// thread.
		while (!Monitor.TryEnter(this.m_zoneGrid, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		try
		{
			// Pushes the block onto the head of the cell's list, so the newest block in a cell is
			// found first.
			this.m_blocks.m_buffer[block].m_nextGridBlock = this.m_zoneGrid[gridIndex];
			this.m_zoneGrid[gridIndex] = block;
		}
		finally
		{
			Monitor.Exit(this.m_zoneGrid);
		}
	}

	public void ReleaseBlock(ushort block)
	{
		// Releasing an index whose flags are already 0 does nothing, so a double release is
		// ignored.
		this.ReleaseBlockImplementation(block, ref this.m_blocks.m_buffer[block]);
	}

	private void ReleaseBlockImplementation(ushort block, ref ZoneBlock data)
	{
		if (data.m_flags != 0u)
		{
			// Setting bit 2 before UpdateBlocks makes the (flags & 3) == 1 test reject this block,
			// so only its neighbours get marked.
			data.m_flags |= 2u;
			// The block's data is added to the cached list so that its UpdateBlock(0) can still
			// run on the next simulation step.
			this.m_cachedBlocks.Add(data);
			int rowCount = data.RowCount;
			float angle = data.m_angle;
			// The footprint quad spans 4 columns behind the centre and from row -4 to row rowCount
			// - 4, each step 8 units; with 8 rows the corners lie at most about 45.3 units from
			// the centre, which the 46-unit search margins cover.
			Vector2 columnDir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 8f;
			Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
			Vector2 center = VectorUtils.XZ(data.m_position);
			Quad2 quad = new Quad2
			{
				a = center - 4f * columnDir - 4f * rowDir,
				b = center + 0f * columnDir - 4f * rowDir,
				c = center + 0f * columnDir + (float)(rowCount - 4) * rowDir,
				d = center - 4f * columnDir + (float)(rowCount - 4) * rowDir
			};
			this.UpdateBlocks(quad);
			// Flags are cleared only after neighbours are marked, and before the slot is returned
			// to the array.
			data.m_flags = 0u;
			// The cell is recomputed from the current position, so m_position must not change
			// while the block is linked, or the unlink search below would look in the wrong cell.
			int gridX = Mathf.Clamp((int)(data.m_position.x / 64f + 75f), 0, 149);
			int gridZ = Mathf.Clamp((int)(data.m_position.z / 64f + 75f), 0, 149);
			int gridIndex = gridZ * 150 + gridX;
			while (!Monitor.TryEnter(this.m_zoneGrid, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				// Walks the cell's list keeping the previous index, so the block can be unlinked
				// from the head or from the middle of the chain.
				ushort previous = 0;
				ushort current = this.m_zoneGrid[gridIndex];
				int loopCount = 0;
				while (current != 0)
				{
					if (current == block)
					{
						if (previous == 0)
						{
							this.m_zoneGrid[gridIndex] = data.m_nextGridBlock;
						}
						else
						{
							this.m_blocks.m_buffer[previous].m_nextGridBlock = data.m_nextGridBlock;
						}
						break;
					}
					previous = current;
					current = this.m_blocks.m_buffer[current].m_nextGridBlock;
					// A chain longer than the array size can only be a loop, so the walk logs an
					// error and stops instead of hanging.
					if (++loopCount > 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
				// The unlinked block's own link is cleared so a stale chain is never carried into
				// a reused slot.
				data.m_nextGridBlock = 0;
			}
			finally
			{
				Monitor.Exit(this.m_zoneGrid);
			}
			this.m_blocks.ReleaseItem(block);
			// ItemCount() still includes reserved slot 0, hence the minus one.
			this.m_blockCount = (int)(this.m_blocks.ItemCount() - 1u);
		}
	}

	public void UpdateBlock(ushort block)
	{
		// The shift count on a ulong uses only its low 6 bits, so 1uL << block sets bit block &
		// 63; block 130 sets bit 2 of word 2.
		this.m_updatedBlocks[(int)(block >> 6)] |= 1uL << (int)block;
		this.m_blocksUpdated = true;
	}

	/// <summary>
	/// Marks every live, non-releasing block whose footprint quad intersects the given quad, for
	/// recalculation on the next simulation step.
	/// </summary>
	public void UpdateBlocks(Quad2 quad)
	{
		Vector2 min = quad.Min();
		Vector2 max = quad.Max();
		// The cell range is widened by 46 units, the furthest a block's footprint reaches from its
		// centre, so blocks centred in a neighbouring cell are still visited.
		int minX = Mathf.Max((int)((min.x - 46f) / 64f + 75f), 0);
		int minZ = Mathf.Max((int)((min.y - 46f) / 64f + 75f), 0);
		int maxX = Mathf.Min((int)((max.x + 46f) / 64f + 75f), 149);
		int maxZ = Mathf.Min((int)((max.y + 46f) / 64f + 75f), 149);
		for (int i = minZ; i <= maxZ; i++)
		{
			for (int j = minX; j <= maxX; j++)
			{
				ushort nextGridBlock = this.m_zoneGrid[i * 150 + j];
				int loopCount = 0;
				while (nextGridBlock != 0)
				{
					Vector3 position = this.m_blocks.m_buffer[(int)nextGridBlock].m_position;
					// Negative only when the block centre lies within 46 units of the quad's
					// bounding box on both axes; this is a cheap filter before the exact quad
					// test.
					float distance = Mathf.Max(Mathf.Max(min.x - 46f - position.x, min.y - 46f - position.z), Mathf.Max(position.x - max.x - 46f, position.z - max.y - 46f));
					if (distance < 0f && (this.m_blocks.m_buffer[(int)nextGridBlock].m_flags & 3u) == 1u)
					{
						int rowCount = this.m_blocks.m_buffer[(int)nextGridBlock].RowCount;
						float angle = this.m_blocks.m_buffer[(int)nextGridBlock].m_angle;
						Vector2 columnDir = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 8f;
						Vector2 rowDir = new Vector2(columnDir.y, -columnDir.x);
						Vector2 center = VectorUtils.XZ(position);
						Quad2 blockQuad = new Quad2
						{
							a = center - 4f * columnDir - 4f * rowDir,
							b = center + 0f * columnDir - 4f * rowDir,
							c = center + 0f * columnDir + (float)(rowCount - 4) * rowDir,
							d = center - 4f * columnDir + (float)(rowCount - 4) * rowDir
						};
						// The exact quad intersection decides; the bounding-box test alone would
						// also mark blocks that only come near a corner.
						if (quad.Intersect(blockQuad))
						{
							this.m_updatedBlocks[(int)nextGridBlock >> 6] |= 1uL << (int)nextGridBlock;
							this.m_blocksUpdated = true;
						}
					}
					nextGridBlock = this.m_blocks.m_buffer[(int)nextGridBlock].m_nextGridBlock;
					if (++loopCount >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Sets a bit in the four space masks for each building cell that matches a free cell of this
	/// block. Bits from earlier calls are kept, so several blocks can be combined.
	/// </summary>
	public void CheckSpace(ushort block, Vector3 position, float angle, int width, int length, ref ulong space1, ref ulong space2, ref ulong space3, ref ulong space4)
	{
		ZoneBlock zoneBlock = this.m_blocks.m_buffer[block];
		// The angle difference is scaled and only its fractional part kept; the block is skipped
		// unless that fraction is within 0.02 of a whole number, so a block exactly aligned with
		// the building (difference 0) always passes.
		float angleDiff = Mathf.Abs(zoneBlock.m_angle - angle) * 0.63661975f;
		angleDiff -= Mathf.Floor(angleDiff);
		if (angleDiff >= 0.02f && angleDiff <= 0.98f)
		{
			return;
		}
		// Search half-size grows with the footprint and is capped: width 2, length 3 gives 20 + 6
		// = 26 units, while width 10, length 10 gives 72 + 6 = 78.
		float range = Mathf.Min(72f, (float)(width + length) * 4f) + 6f;
		float minX = position.x - range;
		float minZ = position.z - range;
		float maxX = position.x + range;
		float maxZ = position.z + range;
		// Rejects the block when its centre is more than 46 units outside the search square on any
		// side.
		if (zoneBlock.m_position.x + 46f < minX || zoneBlock.m_position.x - 46f > maxX || zoneBlock.m_position.z + 46f < minZ || zoneBlock.m_position.z - 46f > maxZ)
		{
			return;
		}
		int rowCount = zoneBlock.RowCount;
		Vector3 columnDir = new Vector3(Mathf.Cos(zoneBlock.m_angle), 0f, Mathf.Sin(zoneBlock.m_angle)) * 8f;
		Vector3 rowDir = new Vector3(columnDir.z, 0f, -columnDir.x);
		Vector3 buildingColumnDir = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 8f;
		Vector3 buildingRowDir = new Vector3(buildingColumnDir.z, 0f, -buildingColumnDir.x);
		for (int i = 0; i < rowCount; i++)
		{
			Vector3 rowOffset = ((float)i - 3.5f) * rowDir;
			for (int j = 0; j < 4; j++)
			{
				// Block cells use 8 bits per row, bit i * 8 + j, and only the first 4 columns are
				// tested here; row 2, column 3 is bit 19.
				long cellMask = 1L << (i << 3 | j);
				// A cell can host the building only if it is valid, not shared and not occupied in
				// either occupancy mask.
				if (((long)(zoneBlock.m_valid & ~zoneBlock.m_shared & ~(zoneBlock.m_occupied1 | zoneBlock.m_occupied2)) & cellMask) != 0L)
				{
					Vector3 columnOffset = ((float)j - 3.5f) * columnDir;
					// Cell centres sit at (index - 3.5) × 8 units from the block position along
					// each axis.
					Vector3 cellPosition = zoneBlock.m_position + columnOffset + rowOffset;
					if (!(Mathf.Abs(position.x - cellPosition.x) >= range) && !(Mathf.Abs(position.z - cellPosition.z) >= range))
					{
						bool found = false;
						for (int k = 0; k < length && !found; k++)
						{
							// Building cells are centred on the position: for length 4, k = 0..3
							// gives offsets -1.5, -0.5, 0.5 and 1.5 times the 8-unit step.
							Vector3 lengthOffset = ((float)k - (float)length * 0.5f + 0.5f) * buildingRowDir;
							for (int l = 0; l < width && !found; l++)
							{
								Vector3 widthOffset = ((float)l - (float)width * 0.5f + 0.5f) * buildingColumnDir;
								Vector3 buildingCell = position + widthOffset + lengthOffset;
								// A building cell matches a zone cell when their centres agree
								// within 0.2 units on both axes; once a match is found, the loops
								// stop looking for this zone cell.
								if (!(Mathf.Abs(buildingCell.x - cellPosition.x) >= 0.2f) && !(Mathf.Abs(buildingCell.z - cellPosition.z) >= 0.2f))
								{
									found = true;
									// Each mask holds 4 length rows of 16 width bits, at bit (k %
									// 4) << 4 | l; so length and width can each be at most 16. For
									// example, k = 5, l = 3 sets bit 19 of space2.
									if (k < 4)
									{
										space1 |= 1uL << (k << 4 | l);
									}
									else if (k < 8)
									{
										space2 |= 1uL << (k - 4 << 4 | l);
									}
									else if (k < 12)
									{
										space3 |= 1uL << (k - 8 << 4 | l);
									}
									else
									{
										space4 |= 1uL << (k - 12 << 4 | l);
									}
								}
							}
						}
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns true only when every cell of a width × length footprint at this position and angle
	/// matches a free zone cell of some nearby block. With width or length 0 nothing is checked, so
	/// it returns true with offset 0.
	/// </summary>
	public bool CheckSpace(Vector3 position, float angle, int width, int length, out int offset)
	{
		float range = Mathf.Min(72f, (float)(width + length) * 4f) + 6f;
		float minX = position.x - range;
		float minZ = position.z - range;
		float maxX = position.x + range;
		float maxZ = position.z + range;
		ulong space1 = 0uL;
		ulong space2 = 0uL;
		ulong space3 = 0uL;
		ulong space4 = 0uL;
		// Grid range is the search square widened by the 46-unit block reach, clamped to 0..149.
		int gridMinX = Mathf.Max((int)((minX - 46f) / 64f + 75f), 0);
		int gridMinZ = Mathf.Max((int)((minZ - 46f) / 64f + 75f), 0);
		int gridMaxX = Mathf.Min((int)((maxX + 46f) / 64f + 75f), 149);
		int gridMaxZ = Mathf.Min((int)((maxZ + 46f) / 64f + 75f), 149);
		for (int i = gridMinZ; i <= gridMaxZ; i++)
		{
			for (int j = gridMinX; j <= gridMaxX; j++)
			{
				ushort nextGridBlock = this.m_zoneGrid[i * 150 + j];
				int loopCount = 0;
				while (nextGridBlock != 0)
				{
					Vector3 blockPosition = this.m_blocks.m_buffer[(int)nextGridBlock].m_position;
					// Same centre-within-46-units filter as UpdateBlocks; the per-block overload
					// then checks angle and the individual cells.
					float distance = Mathf.Max(Mathf.Max(minX - 46f - blockPosition.x, minZ - 46f - blockPosition.z), Mathf.Max(blockPosition.x - maxX - 46f, blockPosition.z - maxZ - 46f));
					if (distance < 0f)
					{
						this.CheckSpace(nextGridBlock, position, angle, width, length, ref space1, ref space2, ref space3, ref space4);
					}
					nextGridBlock = this.m_blocks.m_buffer[(int)nextGridBlock].m_nextGridBlock;
					if (++loopCount >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		// Each uncovered cell is assigned to a half: for width 3, column 0 counts as left, column
		// 2 as right and the middle column 1 as neither.
		bool result = true;
		bool leftMissing = false;
		bool rightMissing = false;
		for (int k = 0; k < length; k++)
		{
			for (int l = 0; l < width; l++)
			{
				bool covered;
				if (k < 4)
				{
					covered = (((long)space1 & 1L << (k << 4 | l)) != 0L);
				}
				else if (k < 8)
				{
					covered = (((long)space2 & 1L << (k - 4 << 4 | l)) != 0L);
				}
				else if (k < 12)
				{
					covered = (((long)space3 & 1L << (k - 8 << 4 | l)) != 0L);
				}
				else
				{
					covered = (((long)space4 & 1L << (k - 12 << 4 | l)) != 0L);
				}
				if (!covered)
				{
					result = false;
					if (l < width >> 1)
					{
						leftMissing = true;
					}
					if (l >= width + 1 >> 1)
					{
						rightMissing = true;
					}
				}
			}
		}
		// Offset is 1 when only the left half has gaps, -1 when only the right half has gaps, and
		// 0 when neither or both do.
		if (leftMissing == rightMissing)
		{
			offset = 0;
		}
		else if (leftMissing)
		{
			offset = 1;
		}
		else if (rightMissing)
		{
			offset = -1;
		}
		else
		{
			offset = 0;
		}
		return result;
	}

	/// <summary>
	/// Uses district 0's data and adds its residential offset without the clamp; it does not update
	/// any stored demand.
	/// </summary>
	public int GetIncomingResidentDemand()
	{
		DistrictManager instance = ColossalFramework.Singleton<DistrictManager>.instance;
		int demand = this.CalculateIncomingResidentDemand(ref instance.m_districts.m_buffer[0]);
		demand += instance.m_districts.m_buffer[0].CalculateResidentialDemandOffset();
		return demand;
	}

	private int CalculateIncomingResidentDemand(ref District districtData)
	{
		// Totals are summed over commercial, industrial, office and player buildings; unemployed
		// and homeless counts are summed over the four education levels.
		int workplaces = (int)(districtData.m_commercialData.m_finalHomeOrWorkCount + districtData.m_industrialData.m_finalHomeOrWorkCount + districtData.m_officeData.m_finalHomeOrWorkCount + districtData.m_playerData.m_finalHomeOrWorkCount);
		int emptyWorkplaces = (int)(districtData.m_commercialData.m_finalEmptyCount + districtData.m_industrialData.m_finalEmptyCount + districtData.m_officeData.m_finalEmptyCount + districtData.m_playerData.m_finalEmptyCount);
		int homes = (int)districtData.m_residentialData.m_finalHomeOrWorkCount;
		int emptyHomes = (int)districtData.m_residentialData.m_finalEmptyCount;
		int unemployed = (int)(districtData.m_educated0Data.m_finalUnemployed + districtData.m_educated1Data.m_finalUnemployed + districtData.m_educated2Data.m_finalUnemployed + districtData.m_educated3Data.m_finalUnemployed);
		int homeless = (int)(districtData.m_educated0Data.m_finalHomeless + districtData.m_educated1Data.m_finalHomeless + districtData.m_educated2Data.m_finalHomeless + districtData.m_educated3Data.m_finalHomeless);
		// Base is 100 minus homes, held in 50..100, so any city with 50 or more homes starts at
		// 50.
		int demand = Mathf.Clamp(100 - homes, 50, 100);
		// Each term is clamped to ±50, and its divisor is at least 100 so small cities do not
		// swing wildly; the integer division truncates toward zero.
		demand += Mathf.Clamp((emptyWorkplaces * 200 - unemployed * 200) / Mathf.Max(workplaces, 100), -50, 50);
		// Here empty homes raise demand and homeless lower it, which is the opposite of
		// CalculateResidentialDemand's housing term.
		demand += Mathf.Clamp((emptyHomes * 200 - homeless * 200) / Mathf.Max(homes, 100), -50, 50);
		// The wrapper may change the value before the final clamp to 0..100.
		this.m_DemandWrapper.OnCalculateResidentialDemand(ref demand);
		return Mathf.Clamp(demand, 0, 100);
	}

	private int CalculateResidentialDemand(ref District districtData)
	{
		int workplaces = (int)(districtData.m_commercialData.m_finalHomeOrWorkCount + districtData.m_industrialData.m_finalHomeOrWorkCount + districtData.m_officeData.m_finalHomeOrWorkCount + districtData.m_playerData.m_finalHomeOrWorkCount);
		int emptyWorkplaces = (int)(districtData.m_commercialData.m_finalEmptyCount + districtData.m_industrialData.m_finalEmptyCount + districtData.m_officeData.m_finalEmptyCount + districtData.m_playerData.m_finalEmptyCount);
		int homes = (int)districtData.m_residentialData.m_finalHomeOrWorkCount;
		int emptyHomes = (int)districtData.m_residentialData.m_finalEmptyCount;
		int unemployed = (int)(districtData.m_educated0Data.m_finalUnemployed + districtData.m_educated1Data.m_finalUnemployed + districtData.m_educated2Data.m_finalUnemployed + districtData.m_educated3Data.m_finalUnemployed);
		int homeless = (int)(districtData.m_educated0Data.m_finalHomeless + districtData.m_educated1Data.m_finalHomeless + districtData.m_educated2Data.m_finalHomeless + districtData.m_educated3Data.m_finalHomeless);
		// Example: 500 homes, 50 empty, 0 homeless, 400 workplaces, 40 empty, 20 unemployed gives
		// base 50, jobs (8000 - 4000) / 400 = +10, housing (0 - 10000) / 500 = -20, so 40.
		int demand = Mathf.Clamp(100 - homes, 50, 100);
		demand += Mathf.Clamp((emptyWorkplaces * 200 - unemployed * 200) / Mathf.Max(workplaces, 100), -50, 50);
		demand += Mathf.Clamp((homeless * 200 - emptyHomes * 200) / Mathf.Max(homes, 100), -50, 50);
		this.m_DemandWrapper.OnCalculateResidentialDemand(ref demand);
		return Mathf.Clamp(demand, 0, 100);
	}

	private int CalculateCommercialDemand(ref District districtData)
	{
		// Occupied commercial places and occupied homes, i.e. totals minus empty counts.
		int commercial = (int)(districtData.m_commercialData.m_finalHomeOrWorkCount - districtData.m_commercialData.m_finalEmptyCount);
		int residents = (int)(districtData.m_residentialData.m_finalHomeOrWorkCount - districtData.m_residentialData.m_finalEmptyCount);
		int visitors = (int)districtData.m_visitorData.m_finalHomeOrWorkCount;
		int emptyVisitorPlaces = (int)districtData.m_visitorData.m_finalEmptyCount;
		int demand = Mathf.Clamp(residents, 0, 50);
		// Both are rescaled before comparison: 100 commercial becomes 160 and 1000 residents
		// become 200, giving (40000 - 32000) / 160 = 50, which is then clamped to +50.
		commercial = commercial * 10 * 16 / 100;
		residents = residents * 20 / 100;
		demand += Mathf.Clamp((residents * 200 - commercial * 200) / Mathf.Max(commercial, 100), -50, 50);
		// Empty visitor places weigh three times as much as visitors, so 100 visitors and 50 empty
		// places give (10000 - 15000) / 100 = -50.
		demand += Mathf.Clamp((visitors * 100 - emptyVisitorPlaces * 300) / Mathf.Max(visitors, 100), -50, 50);
		this.m_DemandWrapper.OnCalculateCommercialDemand(ref demand);
		return Mathf.Clamp(demand, 0, 100);
	}

	private int CalculateWorkplaceDemand(ref District districtData)
	{
		int residents = (int)(districtData.m_residentialData.m_finalHomeOrWorkCount - districtData.m_residentialData.m_finalEmptyCount);
		int workplaces = (int)(districtData.m_commercialData.m_finalHomeOrWorkCount + districtData.m_industrialData.m_finalHomeOrWorkCount + districtData.m_officeData.m_finalHomeOrWorkCount + districtData.m_playerData.m_finalHomeOrWorkCount);
		int emptyWorkplaces = (int)(districtData.m_commercialData.m_finalEmptyCount + districtData.m_industrialData.m_finalEmptyCount + districtData.m_officeData.m_finalEmptyCount + districtData.m_playerData.m_finalEmptyCount);
		int unemployed = (int)(districtData.m_educated0Data.m_finalUnemployed + districtData.m_educated1Data.m_finalUnemployed + districtData.m_educated2Data.m_finalUnemployed + districtData.m_educated3Data.m_finalUnemployed);
		// Base follows occupied homes up to 50; unemployment above the number of empty workplaces
		// then raises demand, by up to 50.
		int demand = Mathf.Clamp(residents, 0, 50);
		demand += Mathf.Clamp((unemployed * 200 - emptyWorkplaces * 200) / Mathf.Max(workplaces, 100), -50, 50);
		this.m_DemandWrapper.OnCalculateWorkplaceDemand(ref demand);
		return Mathf.Clamp(demand, 0, 100);
	}

	/// <summary>
	/// Moves demand by at most 2 toward target per call; from 40 with target 70 it becomes 42, and
	/// from 41 with target 40 it becomes 40. The wrapper may override the new value before it is
	/// stored.
	/// </summary>
	private void UpdateDemand(ref int demand, int target)
	{
		int oldDemand = demand;
		int newDemand = demand;
		if (target > oldDemand)
		{
			newDemand = Mathf.Min(oldDemand + 2, target);
		}
		else if (target < demand)
		{
			newDemand = Mathf.Max(oldDemand - 2, target);
		}
		this.m_DemandWrapper.OnUpdateDemand(oldDemand, ref newDemand, target);
		demand = newDemand;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// The bitmap is scanned in full passes: every marked block finishes CalculateBlock1 before
		// any block starts CalculateBlock2, and the same holds for pass 3, so each pass sees the
		// previous pass's results for all neighbours.
		if (this.m_blocksUpdated)
		{
			int wordCount = this.m_updatedBlocks.Length;
			for (int i = 0; i < wordCount; i++)
			{
				ulong bits = this.m_updatedBlocks[i];
				if (bits != 0uL)
				{
					for (int j = 0; j < 64; j++)
					{
						if ((bits & 1uL << j) != 0uL)
						{
							ushort blockIndex = (ushort)(i << 6 | j);
							this.m_blocks.m_buffer[(int)blockIndex].CalculateBlock1(blockIndex);
						}
					}
				}
			}
			for (int k = 0; k < wordCount; k++)
			{
				ulong bits = this.m_updatedBlocks[k];
				if (bits != 0uL)
				{
					for (int l = 0; l < 64; l++)
					{
						if ((bits & 1uL << l) != 0uL)
						{
							ushort blockIndex = (ushort)(k << 6 | l);
							this.m_blocks.m_buffer[(int)blockIndex].CalculateBlock2(blockIndex);
						}
					}
				}
			}
			for (int m = 0; m < wordCount; m++)
			{
				ulong bits = this.m_updatedBlocks[m];
				if (bits != 0uL)
				{
					for (int n = 0; n < 64; n++)
					{
						if ((bits & 1uL << n) != 0uL)
						{
							ushort blockIndex = (ushort)(m << 6 | n);
							this.m_blocks.m_buffer[(int)blockIndex].CalculateBlock3(blockIndex);
						}
					}
				}
			}
			// The flag is cleared before the final pass and each word is zeroed as it is read. So
			// bits set during the UpdateBlock calls into words already read stay set for the next
			// step, but m_blocksUpdated may then be false.
			this.m_blocksUpdated = false;
			for (int word = 0; word < wordCount; word++)
			{
				ulong bits = this.m_updatedBlocks[word];
				if (bits != 0uL)
				{
					this.m_updatedBlocks[word] = 0uL;
					for (int bit = 0; bit < 64; bit++)
					{
						if ((bits & 1uL << bit) != 0uL)
						{
							ushort blockIndex = (ushort)(word << 6 | bit);
							this.m_blocks.m_buffer[(int)blockIndex].UpdateBlock(blockIndex);
						}
					}
				}
			}
			// Released blocks get their update with index 0, since their own slot has already been
			// freed.
			for (int cached = 0; cached < this.m_cachedBlocks.m_size; cached++)
			{
				this.m_cachedBlocks.m_buffer[cached].UpdateBlock(0);
			}
			this.m_cachedBlocks.Clear();
		}
		GuideController properties = ColossalFramework.Singleton<GuideManager>.instance.m_properties;
		if (subStep != 0)
		{
			SimulationManager instance = ColossalFramework.Singleton<SimulationManager>.instance;
			// Block simulation pauses while the build index differs from the 8-frame snapshot, and
			// resumes once the snapshot catches up.
			if (instance.m_currentBuildIndex == this.m_lastBuildIndex)
			{
				int frameSlice = (int)(instance.m_currentFrameIndex & 1023u);
				// One 1024th of the array per frame: slice 0 covers blocks 0..47, slice 1 covers
				// 48..95, so every block is visited once per 1024 frames.
				int startBlock = frameSlice * 49152 >> 10;
				int endBlock = (frameSlice + 1) * 49152 - 1 >> 10;
				for (int blockId = startBlock; blockId <= endBlock; blockId++)
				{
					// Only live blocks without flag bit 4 are simulated.
					if ((this.m_blocks.m_buffer[blockId].m_flags & 5u) == 1u)
					{
						this.m_blocks.m_buffer[blockId].SimulationStep((ushort)blockId);
						// Stops the slice early if simulating a block changed the build index.
						if (instance.m_currentBuildIndex != this.m_lastBuildIndex)
						{
							break;
						}
					}
				}
				// Each counter moves one step down here, so positive values count down to 0 and
				// negative values sink to -1024.
				for (int zone = 0; zone < 8; zone++)
				{
					int found = (int)this.m_goodAreaFound[zone];
					if (found != 0 && found > -1024)
					{
						this.m_goodAreaFound[zone] = (short)(found - 1);
					}
				}
			}
			if ((instance.m_currentFrameIndex & 7u) == 0u)
			{
				this.m_lastBuildIndex = instance.m_currentBuildIndex;
			}
			// Demand updates every 256 frames.
			if ((instance.m_currentFrameIndex & 255u) == 0u)
			{
				if (m_fullDemand)
				{
					this.m_actualResidentialDemand = 100;
					this.m_actualCommercialDemand = 100;
					this.m_actualWorkplaceDemand = 100;
					this.m_residentialDemand = 100;
					this.m_commercialDemand = 100;
					this.m_workplaceDemand = 100;
				}
				else
				{
					// Two-stage smoothing: the actual values step toward the raw targets, then the
					// displayed values step toward actual plus the district offset, each by at
					// most 2.
					DistrictManager instance2 = Singleton<DistrictManager>.instance;
					int target = this.CalculateResidentialDemand(ref instance2.m_districts.m_buffer[0]);
					int target2 = this.CalculateCommercialDemand(ref instance2.m_districts.m_buffer[0]);
					int target3 = this.CalculateWorkplaceDemand(ref instance2.m_districts.m_buffer[0]);
					this.UpdateDemand(ref this.m_actualResidentialDemand, target);
					this.UpdateDemand(ref this.m_actualCommercialDemand, target2);
					this.UpdateDemand(ref this.m_actualWorkplaceDemand, target3);
					target = this.m_actualResidentialDemand + instance2.m_districts.m_buffer[0].CalculateResidentialDemandOffset();
					target2 = this.m_actualCommercialDemand + instance2.m_districts.m_buffer[0].CalculateCommercialDemandOffset();
					target3 = this.m_actualWorkplaceDemand + instance2.m_districts.m_buffer[0].CalculateWorkplaceDemandOffset();
					this.UpdateDemand(ref this.m_residentialDemand, target);
					this.UpdateDemand(ref this.m_commercialDemand, target2);
					this.UpdateDemand(ref this.m_workplaceDemand, target3);
				}
			}
		}
		// Guide hints run on substeps 0 and 1 only when guide properties exist; each case fires at
		// one fixed tick within every 1024 ticks.
		if (subStep <= 1 && !ReferenceEquals(properties, null))
		{
			int currentTickIndex = (int)(ColossalFramework.Singleton<SimulationManager>.instance.m_currentTickIndex & 1023u);
			switch (currentTickIndex)
			{
			case 100:
			{
				if (ColossalFramework.Singleton<UnlockManager>.instance.Unlocked(ItemClass.Zone.ResidentialLow))
				{
					// Above 80 a hint is activated, one time in three as a general demand hint;
					// below 80 it is deactivated; at exactly 80 the current state is kept.
					if (this.m_residentialDemand > 80)
					{
						if (ColossalFramework.Singleton<SimulationManager>.instance.m_randomizer.Int32(3u) == 0)
						{
							this.m_zoneDemandResidential.Activate(properties.m_generalDemand, ItemClass.Zone.ResidentialLow);
						}
						else
						{
							this.m_zoneDemandResidential.Activate(properties.m_zoningDemand, ItemClass.Zone.ResidentialLow);
						}
					}
					else if (this.m_residentialDemand < 80)
					{
						this.m_zoneDemandResidential.Deactivate();
					}
				}
				break;
			}
			case 200:
			{
				if (ColossalFramework.Singleton<UnlockManager>.instance.Unlocked(ItemClass.Zone.CommercialLow))
				{
					if (this.m_commercialDemand > 80)
					{
						if (ColossalFramework.Singleton<SimulationManager>.instance.m_randomizer.Int32(3u) == 0)
						{
							this.m_zoneDemandCommercial.Activate(properties.m_generalDemand, ItemClass.Zone.ResidentialLow);
						}
						else
						{
							this.m_zoneDemandCommercial.Activate(properties.m_zoningDemand, ItemClass.Zone.CommercialLow);
						}
					}
					else if (this.m_commercialDemand < 80)
					{
						this.m_zoneDemandCommercial.Deactivate();
					}
				}
				break;
			}
			case 300:
			{
				if (ColossalFramework.Singleton<UnlockManager>.instance.Unlocked(ItemClass.Zone.Industrial))
				{
					if (this.m_workplaceDemand > 80)
					{
						if (ColossalFramework.Singleton<SimulationManager>.instance.m_randomizer.Int32(3u) == 0)
						{
							this.m_zoneDemandWorkplace.Activate(properties.m_generalDemand, ItemClass.Zone.ResidentialLow);
						}
						else
						{
							this.m_zoneDemandWorkplace.Activate(properties.m_zoningDemand, ItemClass.Zone.Industrial);
						}
					}
					else if (this.m_workplaceDemand < 80)
					{
						this.m_zoneDemandWorkplace.Deactivate();
					}
				}
				break;
			}
			case 400:
			{
				if (ColossalFramework.Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.Zoning))
				{
					this.m_zonesNotUsed.Activate(properties.m_zoningNotUsed1);
				}
				break;
			}
			}
		}
		if (subStep <= 1 && !ReferenceEquals(properties, null))
		{
			int tickSlice = (int)(ColossalFramework.Singleton<SimulationManager>.instance.m_currentTickIndex & 1023u);
			// One zone per 128 ticks: at tick 127 first = last = 0, while at tick 0 last is -1 and
			// the loop is skipped, so zones 0..7 are handled at ticks 127, 255, … 1023.
			int firstZone = tickSlice * 8 >> 10;
			int lastZone = ((tickSlice + 1) * 8 >> 10) - 1;
			for (int zoneIndex = firstZone; zoneIndex <= lastZone; zoneIndex++)
			{
				if (ColossalFramework.Singleton<UnlockManager>.instance.Unlocked((ItemClass.Zone)zoneIndex))
				{
					this.m_zoneNotUsed[zoneIndex].Activate(properties.m_zoningNotUsed2, (ItemClass.Zone)zoneIndex);
				}
			}
		}
	}

	/// <summary>
	/// Only the zone area is used; blocks whose centre lies within 46 units of it get ZonesUpdated
	/// with the area bounds.
	/// </summary>
	public override void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		float x = zoneArea.m_min.x;
		float z = zoneArea.m_min.z;
		float x2 = zoneArea.m_max.x;
		float z2 = zoneArea.m_max.z;
		int minX = Mathf.Max((int)((x - 46f) / 64f + 75f), 0);
		int minZ = Mathf.Max((int)((z - 46f) / 64f + 75f), 0);
		int maxX = Mathf.Min((int)((x2 + 46f) / 64f + 75f), 149);
		int maxZ = Mathf.Min((int)((z2 + 46f) / 64f + 75f), 149);
		for (int i = minZ; i <= maxZ; i++)
		{
			for (int j = minX; j <= maxX; j++)
			{
				ushort nextGridBlock = this.m_zoneGrid[i * 150 + j];
				int loopCount = 0;
				while (nextGridBlock != 0)
				{
					Vector3 position = this.m_blocks.m_buffer[(int)nextGridBlock].m_position;
					float distance = Mathf.Max(Mathf.Max(x - 46f - position.x, z - 46f - position.z), Mathf.Max(position.x - x2 - 46f, position.z - z2 - 46f));
					if (distance < 0f)
					{
						this.m_blocks.m_buffer[(int)nextGridBlock].ZonesUpdated(nextGridBlock, x, z, x2, z2);
					}
					nextGridBlock = this.m_blocks.m_buffer[(int)nextGridBlock].m_nextGridBlock;
					if (++loopCount >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		// Registers the nested Data container so this manager's state is saved and loaded with the
		// rest.
		data.Add(new Data());
	}

	public override void UpdateData(SimulationManager.UpdateMode mode)
	{
		ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginLoading("ZoneManager.UpdateData");
		base.UpdateData(mode);
		// When starting or updating from a map, demand is set straight to the calculated targets
		// with no smoothing, and the actual values are set equal to the displayed ones.
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewScenarioFromMap || mode == SimulationManager.UpdateMode.UpdateScenarioFromMap)
		{
			DistrictManager instance = ColossalFramework.Singleton<DistrictManager>.instance;
			this.m_residentialDemand = this.CalculateResidentialDemand(ref instance.m_districts.m_buffer[0]);
			this.m_commercialDemand = this.CalculateCommercialDemand(ref instance.m_districts.m_buffer[0]);
			this.m_workplaceDemand = this.CalculateWorkplaceDemand(ref instance.m_districts.m_buffer[0]);
			this.m_actualResidentialDemand = this.m_residentialDemand;
			this.m_actualCommercialDemand = this.m_commercialDemand;
			this.m_actualWorkplaceDemand = this.m_workplaceDemand;
		}
		for (int i = 0; i < 8; i++)
		{
			// Guides are recreated for a new game, and also when they are null, which Deserialize
			// leaves them as for saves older than the guide data.
			if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario || this.m_zoneNotUsed[i] == null)
			{
				this.m_zoneNotUsed[i] = new ZoneTypeGuide();
			}
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario || this.m_zoneDemandResidential == null)
		{
			this.m_zoneDemandResidential = new ZoneTypeGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario || this.m_zoneDemandCommercial == null)
		{
			this.m_zoneDemandCommercial = new ZoneTypeGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario || this.m_zoneDemandWorkplace == null)
		{
			this.m_zoneDemandWorkplace = new ZoneTypeGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario || this.m_optionsNotUsed == null)
		{
			this.m_optionsNotUsed = new GenericGuide();
		}
		if (mode == SimulationManager.UpdateMode.NewGameFromMap || mode == SimulationManager.UpdateMode.NewGameFromScenario || this.m_zonesNotUsed == null)
		{
			this.m_zonesNotUsed = new GenericGuide();
		}
		ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndLoading();
	}

	string ISimulationManager.GetName()
	{
		// The explicit interface members forward to the base implementations.
		return base.GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return base.GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		this.SimulationStep(subStep);
	}

	/// <summary>
	/// Save format: flags for slots 1..N as an encoded array, then fixed fields for each slot with
	/// nonzero flags, then demand, counters and guides. Deserialize must read them in this exact
	/// order.
	/// </summary>
	public class Data : IDataContainer
	{
		public Data()
		{
		}

		public void Serialize(DataSerializer s)
		{
			ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "ZoneManager");
			ZoneManager instance = ColossalFramework.Singleton<ZoneManager>.instance;
			ZoneBlock[] buffer = instance.m_blocks.m_buffer;
			int bufferLength = buffer.Length;
			// Slot 0 is skipped on both write and read because it is the reserved sentinel.
			EncodedArray.UInt flagsWriter = EncodedArray.UInt.BeginWrite(s);
			for (int i = 1; i < bufferLength; i++)
			{
				flagsWriter.Write(buffer[i].m_flags);
			}
			flagsWriter.EndWrite();
			for (int j = 1; j < bufferLength; j++)
			{
				if (buffer[j].m_flags != 0u)
				{
					// Only blocks with nonzero flags write their fields, and the reader uses the
					// flags it has already read to know which blocks follow.
					s.WriteUInt32(buffer[j].m_buildIndex);
					s.WriteVector3(buffer[j].m_position);
					s.WriteFloat(buffer[j].m_angle);
					s.WriteULong64(buffer[j].m_valid);
					s.WriteULong64(buffer[j].m_shared);
					s.WriteULong64(buffer[j].m_occupied1);
					s.WriteULong64(buffer[j].m_occupied2);
					s.WriteULong64(buffer[j].m_zone1);
					s.WriteULong64(buffer[j].m_zone2);
				}
			}
			// Demand values are written as 8-bit integers.
			s.WriteInt8(instance.m_residentialDemand);
			s.WriteInt8(instance.m_commercialDemand);
			s.WriteInt8(instance.m_workplaceDemand);
			s.WriteInt8(instance.m_actualResidentialDemand);
			s.WriteInt8(instance.m_actualCommercialDemand);
			s.WriteInt8(instance.m_actualWorkplaceDemand);
			for (int k = 0; k < 8; k++)
			{
				s.WriteInt16((int)instance.m_goodAreaFound[k]);
			}
			for (int l = 0; l < 8; l++)
			{
				s.WriteObject<ZoneTypeGuide>(instance.m_zoneNotUsed[l]);
			}
			s.WriteObject<ZoneTypeGuide>(instance.m_zoneDemandResidential);
			s.WriteObject<ZoneTypeGuide>(instance.m_zoneDemandCommercial);
			s.WriteObject<ZoneTypeGuide>(instance.m_zoneDemandWorkplace);
			s.WriteObject<GenericGuide>(instance.m_optionsNotUsed);
			s.WriteObject<GenericGuide>(instance.m_zonesNotUsed);
			ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "ZoneManager");
		}

		public void Deserialize(DataSerializer s)
		{
			ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "ZoneManager");
			ZoneManager instance = ColossalFramework.Singleton<ZoneManager>.instance;
			ZoneBlock[] buffer = instance.m_blocks.m_buffer;
			ushort[] zoneGrid = instance.m_zoneGrid;
			int bufferLength = buffer.Length;
			int gridLength = zoneGrid.Length;
			// The grid heads are wiped so every list is rebuilt from scratch by InitializeBlock as
			// blocks are read.
			instance.m_blocks.ClearUnused();
			for (int i = 0; i < gridLength; i++)
			{
				zoneGrid[i] = 0;
			}
			// The number of stored flags depends on the save version: the whole buffer from
			// version 222, 32768 slots from 205 and 16384 before that; any remaining slots are
			// cleared.
			if (s.version >= 222u)
			{
				EncodedArray.UInt flagsReader = EncodedArray.UInt.BeginRead(s);
				for (int j = 1; j < bufferLength; j++)
				{
					buffer[j].m_flags = flagsReader.Read();
				}
				flagsReader.EndRead();
			}
			else if (s.version >= 205u)
			{
				EncodedArray.UInt flagsReader = EncodedArray.UInt.BeginRead(s);
				for (int k = 1; k < 32768; k++)
				{
					buffer[k].m_flags = flagsReader.Read();
				}
				for (int l = 32768; l < bufferLength; l++)
				{
					buffer[l].m_flags = 0;
				}
				flagsReader.EndRead();
			}
			else
			{
				EncodedArray.UInt flagsReader = EncodedArray.UInt.BeginRead(s);
				for (int m = 1; m < 16384; m++)
				{
					buffer[m].m_flags = flagsReader.Read();
				}
				for (int n = 16384; n < bufferLength; n++)
				{
					buffer[n].m_flags = 0;
				}
				flagsReader.EndRead();
			}
			for (int blockIndex = 1; blockIndex < bufferLength; blockIndex++)
			{
				// The link is cleared first so InitializeBlock pushes the block onto a clean head
				// and no chain from the previous state survives.
				buffer[blockIndex].m_nextGridBlock = 0;
				if (buffer[blockIndex].m_flags != 0u)
				{
					buffer[blockIndex].m_buildIndex = s.ReadUInt32();
					buffer[blockIndex].m_position = s.ReadVector3();
					buffer[blockIndex].m_angle = s.ReadFloat();
					buffer[blockIndex].m_valid = s.ReadULong64();
					buffer[blockIndex].m_shared = s.ReadULong64();
					buffer[blockIndex].m_occupied1 = s.ReadULong64();
					if (s.version >= 138u)
					{
						buffer[blockIndex].m_occupied2 = s.ReadULong64();
					}
					else
					{
						buffer[blockIndex].m_occupied2 = 0uL;
					}
					if (s.version >= 4u)
					{
						buffer[blockIndex].m_zone1 = s.ReadULong64();
						buffer[blockIndex].m_zone2 = s.ReadULong64();
					}
					else
					{
						// Saves before version 4 stored two 32-bit values here; they are read to
						// keep the stream aligned and then discarded, leaving the zone masks
						// cleared.
						s.ReadUInt32();
						s.ReadUInt32();
						buffer[blockIndex].m_zone1 = 0uL;
						buffer[blockIndex].m_zone2 = 0uL;
					}
					instance.InitializeBlock((ushort)blockIndex, ref buffer[blockIndex]);
				}
				else
				{
					buffer[blockIndex].m_buildIndex = 0u;
					buffer[blockIndex].m_position = Vector3.zero;
					buffer[blockIndex].m_angle = 0f;
					buffer[blockIndex].m_valid = 0uL;
					buffer[blockIndex].m_shared = 0uL;
					buffer[blockIndex].m_occupied1 = 0uL;
					buffer[blockIndex].m_occupied2 = 0uL;
					buffer[blockIndex].m_zone1 = 0uL;
					buffer[blockIndex].m_zone2 = 0uL;
					// Empty slots are zeroed and handed back to the array's free list so
					// CreateBlock can reuse them.
					instance.m_blocks.ReleaseItem((ushort)blockIndex);
				}
			}
			if (s.version >= 74u)
			{
				instance.m_residentialDemand = (int)s.ReadInt8();
				instance.m_commercialDemand = (int)s.ReadInt8();
				instance.m_workplaceDemand = (int)s.ReadInt8();
			}
			else
			{
				// Saves before version 74 get 50 for each demand; before 168 the actual demand
				// copies the displayed one.
				instance.m_residentialDemand = 50;
				instance.m_commercialDemand = 50;
				instance.m_workplaceDemand = 50;
			}
			if (s.version >= 168u)
			{
				instance.m_actualResidentialDemand = (int)s.ReadInt8();
				instance.m_actualCommercialDemand = (int)s.ReadInt8();
				instance.m_actualWorkplaceDemand = (int)s.ReadInt8();
			}
			else
			{
				instance.m_actualResidentialDemand = instance.m_residentialDemand;
				instance.m_actualCommercialDemand = instance.m_commercialDemand;
				instance.m_actualWorkplaceDemand = instance.m_workplaceDemand;
			}
			if (s.version >= 194u)
			{
				for (int zone = 0; zone < 8; zone++)
				{
					instance.m_goodAreaFound[zone] = (short)s.ReadInt16();
				}
			}
			else
			{
				for (int zone = 0; zone < 8; zone++)
				{
					instance.m_goodAreaFound[zone] = 0;
				}
			}
			if (s.version >= 82u)
			{
				for (int zone = 0; zone < 8; zone++)
				{
					instance.m_zoneNotUsed[zone] = s.ReadObject<ZoneTypeGuide>();
				}
				instance.m_zoneDemandResidential = s.ReadObject<ZoneTypeGuide>();
				instance.m_zoneDemandCommercial = s.ReadObject<ZoneTypeGuide>();
				instance.m_zoneDemandWorkplace = s.ReadObject<ZoneTypeGuide>();
			}
			else
			{
				for (int zone = 0; zone < 8; zone++)
				{
					// Null guides here are replaced with new ones by UpdateData.
					instance.m_zoneNotUsed[zone] = null;
				}
				instance.m_zoneDemandResidential = null;
				instance.m_zoneDemandCommercial = null;
				instance.m_zoneDemandWorkplace = null;
			}
			if (s.version >= 134u)
			{
				instance.m_optionsNotUsed = s.ReadObject<GenericGuide>();
			}
			else
			{
				instance.m_optionsNotUsed = null;
			}
			if (s.version >= 160u)
			{
				instance.m_zonesNotUsed = s.ReadObject<GenericGuide>();
			}
			else
			{
				instance.m_zonesNotUsed = null;
			}
			ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "ZoneManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "ZoneManager");
			// Waits for the essential scenes before touching the live manager state.
			ColossalFramework.Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			ZoneManager instance = ColossalFramework.Singleton<ZoneManager>.instance;
			// Taking the current build index lets block simulation resume on the first step after
			// loading instead of waiting for the 8-frame snapshot.
			instance.m_lastBuildIndex = ColossalFramework.Singleton<SimulationManager>.instance.m_currentBuildIndex;
			instance.m_blockCount = (int)(instance.m_blocks.ItemCount() - 1u);
			ColossalFramework.Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "ZoneManager");
		}
	}
}
