/*
 * Creates, releases, finds and saves free-standing props. Every used slot of m_props is linked
 * into a singly linked list whose head sits in m_propGrid for the cell under its position, and
 * slot 0 is taken at Awake so id 0 can end those lists. CreateProp and ReleaseProp keep the
 * buffer, the grid and m_propCount in step, and the lookups and TerrainUpdated walk the cell
 * lists. Saving writes three blocks in a fixed order: the flags of every slot, then the prefab
 * indices, then the position, angle and fixed height of used slots. Loading reads the same order,
 * and AfterDeserialize rebuilds the grid.
 */
using System;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the free-standing props: their buffer, the 270 x 270 grid (64 units a cell) that finds them
// near a point, the count limits of each mode and whether marker props are shown.
public class PropManager : SimulationManagerBase<PropManager, PropProperties>, ISimulationManager, IRenderableManager, ITerrainManager
{
	/// <summary>
	/// 65536 slots are exactly the ids a ushort can hold.
	/// </summary>
	public const int MAX_PROP_COUNT = 65536;
	public const int MAX_MAP_PROPS = 50000;
	public const int MAX_ASSET_PROPS = 64;
	public const float PROPGRID_CELL_SIZE = 64f;
	public const int PROPGRID_RESOLUTION = 270;
	public const ushort FLAG_CREATED = 1;
	public const ushort FLAG_DELETED = 2;

	[NonSerialized]
	public Array16<PropInstance> m_props;
	[NonSerialized]
	public ushort[] m_propGrid;
	[NonSerialized]
	public int m_propCount;

	private bool m_markersVisible = true;

	public bool MarkersVisible
	{
		get { return m_markersVisible; }
		set { m_markersVisible = value; }
	}

	protected override void Awake()
	{
		base.Awake();
		m_props = new Array16<PropInstance>(MAX_PROP_COUNT);
		m_propGrid = new ushort[PROPGRID_RESOLUTION * PROPGRID_RESOLUTION];
		// This takes the first slot so that id 0 is never handed out; counts therefore subtract 1
		// from ItemCount.
		ushort reserved;
		m_props.CreateItem(out reserved);
	}

	private static int GridIndex(float coord)
	{
		// The world is centred on 0, so cell 135 starts at coordinate 0. For example, 100 gives
		// 136.56 and so cell 136, while -100 gives 133.44 and so cell 133. Coordinates beyond the
		// grid clamp to the edge cells.
		return Mathf.Clamp((int)(coord / PROPGRID_CELL_SIZE + PROPGRID_RESOLUTION * 0.5f), 0, PROPGRID_RESOLUTION - 1);
	}

	/// <summary>
	/// The map editor is checked first, so it wins when both editor bits are set. The asset editor
	/// counts props and trees together against 64. Elsewhere five slots below the buffer size are
	/// kept free.
	/// </summary>
	public bool CheckLimits()
	{
		ItemClass.Availability mode = Singleton<ToolManager>.instance.m_properties.m_mode;
		if ((mode & ItemClass.Availability.MapEditor) != 0)
		{
			return m_propCount < MAX_MAP_PROPS;
		}
		if ((mode & ItemClass.Availability.AssetEditor) != 0)
		{
			return m_propCount + Singleton<TreeManager>.instance.m_treeCount < MAX_ASSET_PROPS;
		}
		return m_propCount < MAX_PROP_COUNT - 5;
	}

	public bool CreateProp(out ushort prop, ref Randomizer randomizer, PropInfo info, Vector3 position, float angle, bool single)
	{
		if (!m_props.CreateItem(out prop, ref randomizer))
		{
			prop = 0;
			return false;
		}
		// Starting from a default struct clears whatever the slot held before. FixedHeight and
		// Blocked begin false, and the grid link begins at 0.
		PropInstance data = default(PropInstance);
		data.m_flags = FLAG_CREATED;
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.Position = position;
		data.Angle = angle;
		data.Single = single;
		// The struct must be in the buffer before AddToGrid, because AddToGrid reads the position
		// from there.
		m_props.m_buffer[prop] = data;
		AddToGrid(prop);
		m_propCount = (int)(m_props.ItemCount() - 1);
		return true;
	}

	public void ReleaseProp(ushort prop)
	{
		// Flags of 0 mark a free slot, so releasing the same id twice does nothing.
		if (m_props.m_buffer[prop].m_flags == 0)
		{
			return;
		}
		InstanceID id = default(InstanceID);
		id.Prop = prop;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		// The prop is unlinked while its position is still set, because the cell is found from the
		// position, and before the slot is freed for reuse.
		RemoveFromGrid(prop);
		m_props.m_buffer[prop].m_flags = 0;
		m_props.ReleaseItem(prop);
		m_propCount = (int)(m_props.ItemCount() - 1);
	}

	private void AddToGrid(ushort prop)
	{
		Vector3 position = m_props.m_buffer[prop].Position;
		int index = GridIndex(position.z) * PROPGRID_RESOLUTION + GridIndex(position.x);
		// This pushes the prop onto the head of its cell's list.
		m_props.m_buffer[prop].m_nextGridProp = m_propGrid[index];
		m_propGrid[index] = prop;
	}

	private void RemoveFromGrid(ushort prop)
	{
		Vector3 position = m_props.m_buffer[prop].Position;
		int index = GridIndex(position.z) * PROPGRID_RESOLUTION + GridIndex(position.x);
		// A previous of 0 means the match is the list head, so the grid entry is rewritten instead
		// of a link.
		ushort previous = 0;
		ushort current = m_propGrid[index];
		int count = 0;
		while (current != 0)
		{
			if (current == prop)
			{
				if (previous == 0)
				{
					m_propGrid[index] = m_props.m_buffer[prop].m_nextGridProp;
				}
				else
				{
					m_props.m_buffer[previous].m_nextGridProp = m_props.m_buffer[prop].m_nextGridProp;
				}
				break;
			}
			previous = current;
			current = m_props.m_buffer[current].m_nextGridProp;
			// More steps than there are slots means the list loops; the loop logs the error and
			// stops instead of spinning forever.
			if (++count > MAX_PROP_COUNT)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		// Clearing the link stops a reused slot from carrying a stale chain.
		m_props.m_buffer[prop].m_nextGridProp = 0;
	}

	// True when a prop of another id stands inside the quad within the height range.
	public bool OverlapQuad(Quad2 quad, float minY, float maxY, ItemClass.CollisionType collisionType, int layer, ushort ignoreProp)
	{
		Vector2 min = quad.Min();
		Vector2 max = quad.Max();
		// The scan covers the quad's cells widened by one cell on every side.
		for (int z = GridIndex(min.y - PROPGRID_CELL_SIZE); z <= GridIndex(max.y + PROPGRID_CELL_SIZE); z++)
		{
			for (int x = GridIndex(min.x - PROPGRID_CELL_SIZE); x <= GridIndex(max.x + PROPGRID_CELL_SIZE); x++)
			{
				ushort prop = m_propGrid[z * PROPGRID_RESOLUTION + x];
				int count = 0;
				while (prop != 0)
				{
					// Masking with Created|Deleted and comparing to Created accepts only live
					// props, that is, created and not marked deleted.
					if (prop != ignoreProp && (m_props.m_buffer[prop].m_flags & (FLAG_CREATED | FLAG_DELETED)) == FLAG_CREATED)
					{
						Vector3 position = m_props.m_buffer[prop].Position;
						// Each prop is treated as 8 units tall from its base. For example, a base
						// of 10 against 15..20 overlaps, since 18 >= 15 and 10 <= 20.
						if (position.y <= maxY && position.y + 8f >= minY && quad.Intersect(VectorUtils.XZ(position)))
						{
							return true;
						}
					}
					prop = m_props.m_buffer[prop].m_nextGridProp;
					if (++count > MAX_PROP_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return false;
	}

	// The highest prop base near the point, or 0.
	public float SampleSmoothHeight(Vector3 worldPos)
	{
		// Starting at 0 means a prop base below 0 is never returned.
		float result = 0f;
		int gx = GridIndex(worldPos.x);
		int gz = GridIndex(worldPos.z);
		// The 3 x 3 block of cells around the point is clamped at the grid edges.
		for (int z = Mathf.Max(gz - 1, 0); z <= Mathf.Min(gz + 1, PROPGRID_RESOLUTION - 1); z++)
		{
			for (int x = Mathf.Max(gx - 1, 0); x <= Mathf.Min(gx + 1, PROPGRID_RESOLUTION - 1); x++)
			{
				ushort prop = m_propGrid[z * PROPGRID_RESOLUTION + x];
				int count = 0;
				while (prop != 0)
				{
					if ((m_props.m_buffer[prop].m_flags & FLAG_DELETED) == 0)
					{
						Vector3 position = m_props.m_buffer[prop].Position;
						float dx = position.x - worldPos.x;
						float dz = position.z - worldPos.z;
						// 64 is 8 squared, so only props within 8 units horizontally count. For
						// example, dx 5 and dz 6 give 61, which is included.
						if (dx * dx + dz * dz < 64f)
						{
							result = Mathf.Max(result, position.y);
						}
					}
					prop = m_props.m_buffer[prop].m_nextGridProp;
					if (++count > MAX_PROP_COUNT)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return result;
	}

	public override void TerrainUpdated(TerrainArea heightArea, TerrainArea surfaceArea, TerrainArea zoneArea)
	{
		float minX = heightArea.m_min.x;
		float minZ = heightArea.m_min.z;
		float maxX = heightArea.m_max.x;
		float maxZ = heightArea.m_max.z;
		// An area whose min is greater than its max is treated as empty.
		if (minX > maxX)
		{
			return;
		}
		TerrainManager terrain = Singleton<TerrainManager>.instance;
		for (int z = GridIndex(minZ); z <= GridIndex(maxZ); z++)
		{
			for (int x = GridIndex(minX); x <= GridIndex(maxX); x++)
			{
				ushort prop = m_propGrid[z * PROPGRID_RESOLUTION + x];
				int count = 0;
				while (prop != 0)
				{
					Vector3 position = m_props.m_buffer[prop].Position;
					// Cells reach past the area, so each position is checked against the exact
					// bounds. Props with FixedHeight keep their y.
					if (!m_props.m_buffer[prop].FixedHeight && position.x >= minX && position.x <= maxX && position.z >= minZ && position.z <= maxZ)
					{
						position.y = terrain.SampleDetailHeight(position);
						m_props.m_buffer[prop].Position = position;
					}
					prop = m_props.m_buffer[prop].m_nextGridProp;
					if (++count > MAX_PROP_COUNT)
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
		data.Add(new Data());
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

	public class Data : IDataContainer
	{
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "PropManager");
			PropManager instance = Singleton<PropManager>.instance;
			PropInstance[] props = instance.m_props.m_buffer;
			// Slot 0 is skipped, but free slots are written too (as 0), so loading knows which
			// slots carry the later blocks.
			EncodedArray.UShort flags = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < props.Length; i++)
			{
				flags.Write(props[i].m_flags);
			}
			flags.EndWrite();
			// The finally ensures EndSerialize runs even if writing an index throws.
			try
			{
				PrefabCollection<PropInfo>.BeginSerialize(s);
				for (int i = 1; i < props.Length; i++)
				{
					if (props[i].m_flags != 0)
					{
						PrefabCollection<PropInfo>.Serialize(props[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<PropInfo>.EndSerialize(s);
			}
			// The angle is written as radians and quantized again by the setter on load. Single
			// and Blocked travel only inside the flags block.
			for (int i = 1; i < props.Length; i++)
			{
				if (props[i].m_flags != 0)
				{
					s.WriteVector3(props[i].Position);
					s.WriteFloat(props[i].Angle);
					s.WriteBool(props[i].FixedHeight);
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "PropManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "PropManager");
			PropManager instance = Singleton<PropManager>.instance;
			PropInstance[] props = instance.m_props.m_buffer;
			instance.m_props.ClearUnused();
			// The grid is emptied because its heads refer to the slots from before the load.
			// AfterDeserialize relinks every used slot.
			Array.Clear(instance.m_propGrid, 0, instance.m_propGrid.Length);
			EncodedArray.UShort flags = EncodedArray.UShort.BeginRead(s);
			for (int i = 1; i < props.Length; i++)
			{
				// The default struct drops the old position and grid link before the flags are
				// read.
				props[i] = default(PropInstance);
				props[i].m_flags = flags.Read();
			}
			flags.EndRead();
			PrefabCollection<PropInfo>.BeginDeserialize(s);
			for (int i = 1; i < props.Length; i++)
			{
				if (props[i].m_flags != 0)
				{
					props[i].m_infoIndex = (ushort)PrefabCollection<PropInfo>.Deserialize(true);
				}
			}
			PrefabCollection<PropInfo>.EndDeserialize(s);
			for (int i = 1; i < props.Length; i++)
			{
				if (props[i].m_flags != 0)
				{
					props[i].Position = s.ReadVector3();
					props[i].Angle = s.ReadFloat();
					// This sets bit 4 again on top of the flags that were already restored.
					props[i].FixedHeight = s.ReadBool();
				}
				else
				{
					// Free slots are handed back to the array so that CreateItem can reuse them.
					instance.m_props.ReleaseItem((ushort)i);
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "PropManager");
		}

		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "PropManager");
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			// Prefabs are bound before Info is read below.
			PrefabCollection<PropInfo>.BindPrefabs();
			PropManager instance = Singleton<PropManager>.instance;
			PropInstance[] props = instance.m_props.m_buffer;
			for (int i = 1; i < props.Length; i++)
			{
				if (props[i].m_flags != 0)
				{
					PropInfo info = props[i].Info;
					if (info != null)
					{
						// The stored index is replaced by the prefab's current index. When the
						// lookup gives null, the loaded index is kept.
						props[i].m_infoIndex = (ushort)info.m_prefabDataIndex;
					}
					// Every slot with nonzero flags is relinked, whatever its flag bits.
					instance.AddToGrid((ushort)i);
				}
			}
			instance.m_propCount = (int)(instance.m_props.ItemCount() - 1);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "PropManager");
		}
	}
}
