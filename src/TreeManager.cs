/*
 * Slot 0 of the tree buffer is taken at start-up, so index 0 means no tree in grid links and fire
 * entries, and a slot whose m_flags is 0 is free. CreateTree and ReleaseTree keep the buffer, the
 * per-cell linked lists threaded through m_nextGridTree, and m_treeCount in step. OverlapQuad,
 * SampleSmoothHeight and TerrainUpdated read the lists of the cells near a point. BurnTree queues
 * fires, and SimulationStepImpl damages them until they kill the tree. Data saves flags, prefab
 * indices, per-tree values and fires in a fixed order, and the grid is rebuilt only in
 * AfterDeserialize, once prefabs are bound.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the trees: their buffer, the 540 x 540 grid (32 units a cell) that finds them near a point,
// the count limits of each mode and the trees on fire, which burn down over time.
public class TreeManager : SimulationManagerBase<TreeManager, TreeProperties>, ISimulationManager, IRenderableManager, ITerrainManager
{
	/// <summary>
	/// 2^18 slots, counting the reserved slot 0; also the step limit after which a grid walk is
	/// taken as a corrupt, looping list.
	/// </summary>
	public const int MAX_TREE_COUNT = 262144;
	/// <summary>
	/// Placement limit in the map editor, checked by CheckLimits.
	/// </summary>
	public const int MAX_MAP_TREES = 250000;
	/// <summary>
	/// In the asset editor, trees and props share this limit.
	/// </summary>
	public const int MAX_ASSET_TREES = 64;
	/// <summary>
	/// 540 cells of 32 units span 17280 units centred on the origin, so the grid covers -8640 to
	/// 8640 on x and z.
	/// </summary>
	public const float TREEGRID_CELL_SIZE = 32f;
	public const int TREEGRID_RESOLUTION = 540;
	/// <summary>
	/// A slot is live only when Created is set and Deleted is clear; a free slot has m_flags 0.
	/// </summary>
	public const ushort FLAG_CREATED = 1;
	public const ushort FLAG_DELETED = 2;

	public struct BurningTree
	{
		/// <summary>
		/// Saved as 24 bits, which holds any index below MAX_TREE_COUNT.
		/// </summary>
		public uint m_treeIndex;
		/// <summary>
		/// 1 to 255; each damage tick adds intensity &gt;&gt; 4, but at least 1.
		/// </summary>
		public byte m_fireIntensity;
		/// <summary>
		/// Damage so far; the fire ends once a tick would take it to 255.
		/// </summary>
		public byte m_fireDamage;
	}

	[NonSerialized]
	public Array32<TreeInstance> m_trees;
	[NonSerialized]
	public uint[] m_treeGrid;
	[NonSerialized]
	public int m_treeCount;
	[NonSerialized]
	public FastList<BurningTree> m_burningTrees;

	protected override void Awake()
	{
		base.Awake();
		m_trees = new Array32<TreeInstance>(MAX_TREE_COUNT);
		m_treeGrid = new uint[TREEGRID_RESOLUTION * TREEGRID_RESOLUTION];
		m_burningTrees = new FastList<BurningTree>();
		uint reserved;
		// Takes slot 0 so that no tree ever gets index 0.
		m_trees.CreateItem(out reserved);
	}

	/// <summary>
	/// Maps a world coordinate to its cell, with the origin at cell 270; out-of-range values go to
	/// the border cells. For example, x = 100 gives 100 / 32 + 270 = 273.125, which is cell 273; x
	/// = -10000 gives -42.5, which is clamped to 0.
	/// </summary>
	private static int GridIndex(float coord)
	{
		return Mathf.Clamp((int)(coord / TREEGRID_CELL_SIZE + TREEGRID_RESOLUTION * 0.5f), 0, TREEGRID_RESOLUTION - 1);
	}

	/// <summary>
	/// Whether another tree may be placed. The map-editor bit is tested first, then the
	/// asset-editor bit; in any other mode 5 slots are left spare. For example, in the asset editor
	/// 40 trees and 24 props make 64, which is not below 64, so the result is false.
	/// </summary>
	public bool CheckLimits()
	{
		ItemClass.Availability mode = Singleton<ToolManager>.instance.m_properties.m_mode;
		if ((mode & ItemClass.Availability.MapEditor) != 0)
		{
			return m_treeCount < MAX_MAP_TREES;
		}
		if ((mode & ItemClass.Availability.AssetEditor) != 0)
		{
			return m_treeCount + Singleton<PropManager>.instance.m_propCount < MAX_ASSET_TREES;
		}
		return m_treeCount < MAX_TREE_COUNT - 5;
	}

	public bool CreateTree(out uint tree, ref Randomizer randomizer, TreeInfo info, Vector3 position, bool single)
	{
		// The randomizer chooses the free slot; on failure tree is set to 0.
		if (!m_trees.CreateItem(out tree, ref randomizer))
		{
			tree = 0u;
			return false;
		}
		// A fresh value replaces the whole slot, so nothing of an earlier tree remains and the
		// grid link starts at 0.
		TreeInstance data = default(TreeInstance);
		data.m_flags = FLAG_CREATED;
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.Position = position;
		data.Single = single;
		m_trees.m_buffer[tree] = data;
		// Must follow the Position write, because AddToGrid picks the cell from it.
		AddToGrid(tree);
		// Recounted from the buffer rather than incremented.
		m_treeCount = (int)(m_trees.ItemCount() - 1);
		return true;
	}

	public void ReleaseTree(uint tree)
	{
		// A free slot returns at once, so a second release of the same tree does nothing more.
		if (m_trees.m_buffer[tree].m_flags == 0)
		{
			return;
		}
		InstanceID id = default(InstanceID);
		id.Tree = tree;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		// Walked backwards so each RemoveAt leaves the entries still to visit in place.
		for (int i = m_burningTrees.m_size - 1; i >= 0; i--)
		{
			if (m_burningTrees.m_buffer[i].m_treeIndex == tree)
			{
				m_burningTrees.RemoveAt(i);
			}
		}
		// Runs before the flags are cleared; the cell is found from the position, which must still
		// be the one the tree was added with.
		RemoveFromGrid(tree);
		m_trees.m_buffer[tree].m_flags = 0;
		m_trees.ReleaseItem(tree);
		m_treeCount = (int)(m_trees.ItemCount() - 1);
	}

	private void AddToGrid(uint tree)
	{
		// Pushes the tree onto the head of its cell's list, so adding needs no walk.
		Vector3 position = m_trees.m_buffer[tree].Position;
		int index = GridIndex(position.z) * TREEGRID_RESOLUTION + GridIndex(position.x);
		m_trees.m_buffer[tree].m_nextGridTree = m_treeGrid[index];
		m_treeGrid[index] = tree;
	}

	/// <summary>
	/// Unlinks the tree from its cell's list, fixing either the head or the previous tree's link;
	/// when the tree isn't found, the list is left as it is. The tree's own link is cleared in
	/// every case.
	/// </summary>
	private void RemoveFromGrid(uint tree)
	{
		Vector3 position = m_trees.m_buffer[tree].Position;
		int index = GridIndex(position.z) * TREEGRID_RESOLUTION + GridIndex(position.x);
		uint previous = 0u;
		uint current = m_treeGrid[index];
		int count = 0;
		while (current != 0)
		{
			if (current == tree)
			{
				if (previous == 0)
				{
					m_treeGrid[index] = m_trees.m_buffer[tree].m_nextGridTree;
				}
				else
				{
					m_trees.m_buffer[previous].m_nextGridTree = m_trees.m_buffer[tree].m_nextGridTree;
				}
				break;
			}
			previous = current;
			current = m_trees.m_buffer[current].m_nextGridTree;
			// A list longer than the buffer can only be a loop, so the error is logged and the
			// walk stops.
			if (++count > MAX_TREE_COUNT)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		m_trees.m_buffer[tree].m_nextGridTree = 0u;
	}

	// Sets the tree alight; false when it does not exist, is not grown or already burns.
	public bool BurnTree(uint tree, InstanceManager.Group group, int fireIntensity)
	{
		// Slot 0 is never a tree; a tree with grow state 0 is not grown and can't burn.
		if (tree == 0 || (m_trees.m_buffer[tree].m_flags & (FLAG_CREATED | FLAG_DELETED)) != FLAG_CREATED || m_trees.m_buffer[tree].GrowState == 0)
		{
			return false;
		}
		// Linear scan that keeps at most one fire per tree.
		for (int i = 0; i < m_burningTrees.m_size; i++)
		{
			if (m_burningTrees.m_buffer[i].m_treeIndex == tree)
			{
				return false;
			}
		}
		BurningTree burning = default(BurningTree);
		burning.m_treeIndex = tree;
		// Out-of-range intensities are clamped, so 300 becomes 255 and 0 becomes 1; damage starts
		// at 0.
		burning.m_fireIntensity = (byte)Mathf.Clamp(fireIntensity, 1, 255);
		m_burningTrees.Add(burning);
		// The tree is tied to a group in the InstanceManager only when a group is given.
		if (group != null)
		{
			InstanceID id = default(InstanceID);
			id.Tree = tree;
			Singleton<InstanceManager>.instance.SetGroup(id, group);
		}
		return true;
	}

	// True when a grown tree of another id stands inside the quad within the height range.
	public bool OverlapQuad(Quad2 quad, float minY, float maxY, ItemClass.CollisionType collisionType, int layer, uint ignoreTree)
	{
		// The quad's bounding box, widened by one cell on each side and then clamped, gives the
		// cells to search.
		Vector2 min = quad.Min();
		Vector2 max = quad.Max();
		int minX = GridIndex(min.x - TREEGRID_CELL_SIZE);
		int minZ = GridIndex(min.y - TREEGRID_CELL_SIZE);
		int maxX = GridIndex(max.x + TREEGRID_CELL_SIZE);
		int maxZ = GridIndex(max.y + TREEGRID_CELL_SIZE);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				uint tree = m_treeGrid[z * TREEGRID_RESOLUTION + x];
				int count = 0;
				while (tree != 0)
				{
					// Free slots, deleted slots and the ignored tree are skipped; grow state is
					// not tested.
					if (tree != ignoreTree && (m_trees.m_buffer[tree].m_flags & (FLAG_CREATED | FLAG_DELETED)) == FLAG_CREATED)
					{
						Vector3 position = m_trees.m_buffer[tree].Position;
						TreeInfo info = m_trees.m_buffer[tree].Info;
						// Height comes from the generated info, or is 10 when the prefab or its
						// generated info is missing.
						float height = (info != null && info.m_generatedInfo != null) ? info.m_generatedInfo.m_size.y : 10f;
						// The tree spans position.y to position.y + height, and only its trunk
						// point, not its crown, is tested against the quad. For example, a tree at
						// y 50 of height 10 overlaps any range with minY at most 60 and maxY at
						// least 50.
						if (position.y <= maxY && position.y + height >= minY && quad.Intersect(VectorUtils.XZ(position)))
						{
							return true;
						}
					}
					tree = m_trees.m_buffer[tree].m_nextGridTree;
					if (++count > MAX_TREE_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return false;
	}

	// The top of the highest tree whose crown covers the point, or 0.
	public float SampleSmoothHeight(Vector3 worldPos)
	{
		float result = 0f;
		// Only the point's cell and its eight neighbours are searched, clamped at the grid edge.
		int gx = GridIndex(worldPos.x);
		int gz = GridIndex(worldPos.z);
		for (int z = Mathf.Max(gz - 1, 0); z <= Mathf.Min(gz + 1, TREEGRID_RESOLUTION - 1); z++)
		{
			for (int x = Mathf.Max(gx - 1, 0); x <= Mathf.Min(gx + 1, TREEGRID_RESOLUTION - 1); x++)
			{
				uint tree = m_treeGrid[z * TREEGRID_RESOLUTION + x];
				int count = 0;
				while (tree != 0)
				{
					TreeInfo info = m_trees.m_buffer[tree].Info;
					// Generated info is needed for the crown size; only the Deleted bit is tested,
					// because free slots are not in the grid lists.
					if (info != null && info.m_generatedInfo != null && (m_trees.m_buffer[tree].m_flags & FLAG_DELETED) == 0)
					{
						Vector3 position = m_trees.m_buffer[tree].Position;
						// Crown radius is half the larger of width and depth. For example, a tree
						// at (0, 20, 0) of size (8, 12, 6) has radius 4; a point 3 units off in x
						// is inside it (9 < 16) and gets 32.
						float radius = Mathf.Max(info.m_generatedInfo.m_size.x, info.m_generatedInfo.m_size.z) * 0.5f;
						float dx = position.x - worldPos.x;
						float dz = position.z - worldPos.z;
						if (dx * dx + dz * dz < radius * radius)
						{
							result = Mathf.Max(result, position.y + info.m_generatedInfo.m_size.y);
						}
					}
					tree = m_trees.m_buffer[tree].m_nextGridTree;
					if (++count > MAX_TREE_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return result;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// Substeps 0 and 1000 do no fire work.
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		// Every 16 frames each fire does damage by its intensity; a tree burnt through is dead
		// (grow state 0) and its fire goes out.
		if ((Singleton<SimulationManager>.instance.m_currentFrameIndex & 15) != 0)
		{
			return;
		}
		// Walked backwards so that removing a finished fire doesn't disturb the entries still to
		// visit.
		for (int i = m_burningTrees.m_size - 1; i >= 0; i--)
		{
			BurningTree burning = m_burningTrees.m_buffer[i];
			// For example, intensity 100 adds 6 per tick and reaches 255 after 43 ticks, which is
			// 688 frames; intensity 10 adds the minimum of 1 and takes 255 ticks.
			int damage = burning.m_fireDamage + Mathf.Max(1, burning.m_fireIntensity >> 4);
			if (damage >= 255)
			{
				// The tree stays in place; only its grow state is cleared.
				m_trees.m_buffer[burning.m_treeIndex].GrowState = 0;
				m_burningTrees.RemoveAt(i);
			}
			else
			{
				burning.m_fireDamage = (byte)damage;
				// BurningTree is a struct, so the changed copy must be written back.
				m_burningTrees.m_buffer[i] = burning;
			}
		}
	}

	public override void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		// Only the height area matters to trees.
		float minX = heightArea.m_min.x;
		float minZ = heightArea.m_min.z;
		float maxX = heightArea.m_max.x;
		float maxZ = heightArea.m_max.z;
		// A minimum above the maximum marks an empty area.
		if (minX > maxX)
		{
			return;
		}
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		for (int z = GridIndex(minZ); z <= GridIndex(maxZ); z++)
		{
			for (int x = GridIndex(minX); x <= GridIndex(maxX); x++)
			{
				uint tree = m_treeGrid[z * TREEGRID_RESOLUTION + x];
				int count = 0;
				while (tree != 0)
				{
					Vector3 position = m_trees.m_buffer[tree].Position;
					// Cells reach past the area, so each position is tested against the exact
					// bounds; trees with a fixed height keep their height.
					if (!m_trees.m_buffer[tree].FixedHeight && position.x >= minX && position.x <= maxX && position.z >= minZ && position.z <= maxZ)
					{
						// Trees stand on the ground: they follow the new height.
						position.y = terrain.SampleDetailHeight(position);
						// Only y changes, so the tree stays in the same grid cell.
						m_trees.m_buffer[tree].Position = position;
					}
					tree = m_trees.m_buffer[tree].m_nextGridTree;
					if (++count > MAX_TREE_COUNT)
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
		// Adds the container that saves and loads the trees.
		data.Add(new Data());
	}

	/// <summary>
	/// The explicit interface members forward to the base class.
	/// </summary>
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

	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "TreeManager");
			TreeManager instance = Singleton<TreeManager>.instance;
			TreeInstance[] trees = instance.m_trees.m_buffer;
			// Flags are written for every slot from 1 on, free ones included; the reader uses them
			// to tell which slots carry the later fields.
			EncodedArray.UShort flags = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < trees.Length; i++)
			{
				flags.Write(trees[i].m_flags);
			}
			flags.EndWrite();
			// The finally block makes EndSerialize run even if writing a prefab index throws.
			try
			{
				PrefabCollection<TreeInfo>.BeginSerialize(s);
				for (int i = 1; i < trees.Length; i++)
				{
					if (trees[i].m_flags != 0)
					{
						PrefabCollection<TreeInfo>.Serialize(trees[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<TreeInfo>.EndSerialize(s);
			}
			// Per-tree fields are written only for non-free slots, in slot order; Single is not
			// here because it lives in m_flags.
			for (int i = 1; i < trees.Length; i++)
			{
				if (trees[i].m_flags != 0)
				{
					s.WriteVector3(trees[i].Position);
					s.WriteBool(trees[i].FixedHeight);
					// Grow state fits in a byte, since its field has 4 bits (0 to 15).
					s.WriteUInt8((uint)trees[i].GrowState);
				}
			}
			// The fire count and tree indices are written as 24 bits; Deserialize must read in
			// this same order.
			s.WriteUInt24((uint)instance.m_burningTrees.m_size);
			for (int j = 0; j < instance.m_burningTrees.m_size; j++)
			{
				s.WriteUInt24(instance.m_burningTrees.m_buffer[j].m_treeIndex);
				s.WriteUInt8(instance.m_burningTrees.m_buffer[j].m_fireIntensity);
				s.WriteUInt8(instance.m_burningTrees.m_buffer[j].m_fireDamage);
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "TreeManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "TreeManager");
			TreeManager instance = Singleton<TreeManager>.instance;
			TreeInstance[] trees = instance.m_trees.m_buffer;
			instance.m_trees.ClearUnused();
			// The grid is emptied here and refilled in AfterDeserialize.
			Array.Clear(instance.m_treeGrid, 0, instance.m_treeGrid.Length);
			EncodedArray.UShort flags = EncodedArray.UShort.BeginRead(s);
			for (int i = 1; i < trees.Length; i++)
			{
				// Each slot starts from default, so no old link or position survives.
				trees[i] = default(TreeInstance);
				trees[i].m_flags = flags.Read();
			}
			flags.EndRead();
			PrefabCollection<TreeInfo>.BeginDeserialize(s);
			for (int i = 1; i < trees.Length; i++)
			{
				if (trees[i].m_flags != 0)
				{
					// Saved prefab index; AfterDeserialize replaces it with the bound prefab's
					// current index.
					trees[i].m_infoIndex = (ushort)PrefabCollection<TreeInfo>.Deserialize(true);
				}
			}
			PrefabCollection<TreeInfo>.EndDeserialize(s);
			for (int i = 1; i < trees.Length; i++)
			{
				if (trees[i].m_flags != 0)
				{
					trees[i].Position = s.ReadVector3();
					trees[i].FixedHeight = s.ReadBool();
					trees[i].GrowState = (int)s.ReadUInt8();
				}
				else
				{
					// Slots saved as free are released back to the buffer.
					instance.m_trees.ReleaseItem((uint)i);
				}
			}
			// The fires read here replace the current list.
			instance.m_burningTrees.Clear();
			uint burningCount = s.ReadUInt24();
			for (uint j = 0; j < burningCount; j++)
			{
				BurningTree burning = default(BurningTree);
				burning.m_treeIndex = s.ReadUInt24();
				burning.m_fireIntensity = (byte)s.ReadUInt8();
				burning.m_fireDamage = (byte)s.ReadUInt8();
				instance.m_burningTrees.Add(burning);
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "TreeManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "TreeManager");
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			// Saved prefab indices are bound to the loaded prefabs before any Info is read.
			PrefabCollection<TreeInfo>.BindPrefabs();
			TreeManager instance = Singleton<TreeManager>.instance;
			TreeInstance[] trees = instance.m_trees.m_buffer;
			for (int i = 1; i < trees.Length; i++)
			{
				if (trees[i].m_flags != 0)
				{
					TreeInfo info = trees[i].Info;
					// When the prefab is found, its current index is stored; otherwise the saved
					// index is kept.
					if (info != null)
					{
						trees[i].m_infoIndex = (ushort)info.m_prefabDataIndex;
					}
					// Every non-free slot goes into the grid, now using its loaded position.
					instance.AddToGrid((uint)i);
				}
			}
			// Recounted only after all slots are loaded.
			instance.m_treeCount = (int)(instance.m_trees.ItemCount() - 1);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "TreeManager");
		}
	}
}
