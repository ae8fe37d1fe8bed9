/*
 * Keeps two 512 by 512 grids, one for districts and one for parks, in which each cell blends up to
 * four area ids with byte alpha weights, and keeps each area's m_totalAlpha equal to its summed
 * weight. ModifyCell and ModifyParkCell write a cell, move its strongest slot to the first
 * position, add the new alphas to the area totals and then subtract the old ones. An area is
 * released once its total runs out. A park edit also pulls cells near a park's main gate toward
 * that park, hands objects in the cell to a new dominant park, and flags a gate check. That check
 * runs inside SimulationStepImpl, which also steps a slice of districts and parks on each frame
 * and raises guide hints on fixed ticks.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using ICities;
using System;
using UnityEngine;

public partial class DistrictManager : SimulationManagerBase<DistrictManager, DistrictProperties>, ISimulationManager, IRenderableManager
{
	/// <summary>
	/// Each of the seven outputs follows one bit of the id, so b1 to b7 cover ids 0 to 127. A set
	/// bit raises its output to at least alpha minus MAX_DISTRICT_COUNT, and a clear bit caps it at
	/// MAX_DISTRICT_COUNT minus alpha. Example: district 5 (binary 101) takes the Max branch for b1
	/// and b3 and the Min branch for the other five.
	/// </summary>
	private static void SetBitAlphas(int district, int alpha, ref int b1, ref int b2, ref int b3, ref int b4, ref int b5, ref int b6, ref int b7)
	{
		if ((district & 1) != 0)
		{
			b1 = Mathf.Max(b1, alpha - DistrictManager.MAX_DISTRICT_COUNT);
		}
		else
		{
			b1 = Mathf.Min(b1, DistrictManager.MAX_DISTRICT_COUNT - alpha);
		}
		if ((district & 2) != 0)
		{
			b2 = Mathf.Max(b2, alpha - DistrictManager.MAX_DISTRICT_COUNT);
		}
		else
		{
			b2 = Mathf.Min(b2, DistrictManager.MAX_DISTRICT_COUNT - alpha);
		}
		if ((district & 4) != 0)
		{
			b3 = Mathf.Max(b3, alpha - DistrictManager.MAX_DISTRICT_COUNT);
		}
		else
		{
			b3 = Mathf.Min(b3, DistrictManager.MAX_DISTRICT_COUNT - alpha);
		}
		if ((district & 8) != 0)
		{
			b4 = Mathf.Max(b4, alpha - DistrictManager.MAX_DISTRICT_COUNT);
		}
		else
		{
			b4 = Mathf.Min(b4, DistrictManager.MAX_DISTRICT_COUNT - alpha);
		}
		if ((district & 16) != 0)
		{
			b5 = Mathf.Max(b5, alpha - DistrictManager.MAX_DISTRICT_COUNT);
		}
		else
		{
			b5 = Mathf.Min(b5, DistrictManager.MAX_DISTRICT_COUNT - alpha);
		}
		if ((district & 32) != 0)
		{
			b6 = Mathf.Max(b6, alpha - DistrictManager.MAX_DISTRICT_COUNT);
		}
		else
		{
			b6 = Mathf.Min(b6, DistrictManager.MAX_DISTRICT_COUNT - alpha);
		}
		if ((district & 64) != 0)
		{
			b7 = Mathf.Max(b7, alpha - DistrictManager.MAX_DISTRICT_COUNT);
		}
		else
		{
			b7 = Mathf.Min(b7, DistrictManager.MAX_DISTRICT_COUNT - alpha);
		}
	}

	public void ModifyCell(int x, int z, DistrictManager.Cell cell)
	{
		// These three compare-and-swaps move the largest alpha and its id into slot 1, but they do
		// not sort the other slots. Example: alphas (10, 200, 50, 0) become (200, 10, 50, 0).
		if (cell.m_alpha2 > cell.m_alpha1)
		{
			DistrictManager.Exchange(ref cell.m_alpha1, ref cell.m_alpha2, ref cell.m_district1, ref cell.m_district2);
		}
		if (cell.m_alpha3 > cell.m_alpha1)
		{
			DistrictManager.Exchange(ref cell.m_alpha1, ref cell.m_alpha3, ref cell.m_district1, ref cell.m_district3);
		}
		if (cell.m_alpha4 > cell.m_alpha1)
		{
			DistrictManager.Exchange(ref cell.m_alpha1, ref cell.m_alpha4, ref cell.m_district1, ref cell.m_district4);
		}
		// Rows are 512 cells wide, so x and z must each lie in 0..511.
		int cellIndex = z * 512 + x;
		DistrictManager.Cell oldCell = this.m_districtGrid[cellIndex];
		this.m_districtGrid[cellIndex] = cell;
		// New alphas are added before the old ones are erased. Example: the old cell gives
		// district 3 alpha 255 and its total is 255, and the new cell does the same. Adding first
		// makes the total 510, and the erase brings it back to 255. Erasing first would see 255 >=
		// 255 and release the district while it still covers the cell.
		this.m_districts.m_buffer[(int)cell.m_district1].m_totalAlpha += (uint)cell.m_alpha1;
		this.m_districts.m_buffer[(int)cell.m_district2].m_totalAlpha += (uint)cell.m_alpha2;
		this.m_districts.m_buffer[(int)cell.m_district3].m_totalAlpha += (uint)cell.m_alpha3;
		this.m_districts.m_buffer[(int)cell.m_district4].m_totalAlpha += (uint)cell.m_alpha4;
		this.EraseDistrict(oldCell.m_district1, ref this.m_districts.m_buffer[(int)oldCell.m_district1], (uint)oldCell.m_alpha1);
		this.EraseDistrict(oldCell.m_district2, ref this.m_districts.m_buffer[(int)oldCell.m_district2], (uint)oldCell.m_alpha2);
		this.EraseDistrict(oldCell.m_district3, ref this.m_districts.m_buffer[(int)oldCell.m_district3], (uint)oldCell.m_alpha3);
		this.EraseDistrict(oldCell.m_district4, ref this.m_districts.m_buffer[(int)oldCell.m_district4], (uint)oldCell.m_alpha4);
	}

	/// <summary>
	/// Works like ModifyCell, but any park of the old cell whose main gate stands near the cell
	/// keeps a share of it, whatever the incoming cell says.
	/// </summary>
	public void ModifyParkCell(int x, int z, DistrictManager.Cell cell)
	{
		int cellIndex = z * 512 + x;
		DistrictManager.Cell oldCell = this.m_parkGrid[cellIndex];
		// Gives the world position of the cell centre, with 19.2 units per cell and the grid
		// centred on cell 256. Example: x = 256 maps to 9.6.
		Vector2 cellPosition = new Vector2(((float)x - 256f + 0.5f) * 19.2f, ((float)z - 256f + 0.5f) * 19.2f);
		ushort gate1 = 0;
		ushort gate2 = 0;
		ushort gate3 = 0;
		ushort gate4 = 0;
		int weight1 = 0;
		int weight2 = 0;
		int weight3 = 0;
		int weight4 = 0;
		// The weight falls linearly with distance to the main gate and is clamped to 0..255.
		// Example: 9.6 units gives 256 and is clamped to 255, 19.2 gives 192, and 48 or more gives
		// 0. Slot id 0 and parks with no main gate get no weight.
		if (oldCell.m_district1 != 0)
		{
			gate1 = this.m_parks.m_buffer[(int)oldCell.m_district1].m_mainGate;
			weight1 = 0;
			if (gate1 != 0)
			{
				Vector2 gatePosition1 = VectorUtils.XZ(Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)gate1].m_position);
				float distance1 = Vector2.Distance(cellPosition, gatePosition1);
				weight1 = Mathf.Clamp((int)(256f * (1.25f - distance1 / 38.4f)), 0, 255);
			}
		}
		if (oldCell.m_district2 != 0)
		{
			gate2 = this.m_parks.m_buffer[(int)oldCell.m_district2].m_mainGate;
			weight2 = 0;
			if (gate2 != 0)
			{
				Vector2 gatePosition2 = VectorUtils.XZ(Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)gate2].m_position);
				float distance2 = Vector2.Distance(cellPosition, gatePosition2);
				weight2 = Mathf.Clamp((int)(256f * (1.25f - distance2 / 38.4f)), 0, 255);
			}
		}
		if (oldCell.m_district3 != 0)
		{
			gate3 = this.m_parks.m_buffer[(int)oldCell.m_district3].m_mainGate;
			weight3 = 0;
			if (gate3 != 0)
			{
				Vector2 gatePosition3 = VectorUtils.XZ(Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)gate3].m_position);
				float distance3 = Vector2.Distance(cellPosition, gatePosition3);
				weight3 = Mathf.Clamp((int)(256f * (1.25f - distance3 / 38.4f)), 0, 255);
			}
		}
		if (oldCell.m_district4 != 0)
		{
			gate4 = this.m_parks.m_buffer[(int)oldCell.m_district4].m_mainGate;
			weight4 = 0;
			if (gate4 != 0)
			{
				Vector2 gatePosition4 = VectorUtils.XZ(Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int)gate4].m_position);
				float distance4 = Vector2.Distance(cellPosition, gatePosition4);
				weight4 = Mathf.Clamp((int)(256f * (1.25f - distance4 / 38.4f)), 0, 255);
			}
		}
		int totalWeight = weight1 + weight2 + weight3 + weight4;
		if (totalWeight != 0)
		{
			// When the gate weights fill the cell, the incoming cell is discarded and the old ids
			// are kept with their weights scaled to 255. Example: weights 255 and 192 (total 447)
			// become 145 and 109, and truncation leaves the sum at 254.
			if (totalWeight >= 255)
			{
				cell = oldCell;
				cell.m_alpha1 = (byte)(weight1 * 255 / totalWeight);
				cell.m_alpha2 = (byte)(weight2 * 255 / totalWeight);
				cell.m_alpha3 = (byte)(weight3 * 255 / totalWeight);
				cell.m_alpha4 = (byte)(weight4 * 255 / totalWeight);
			}
			else
			{
				// The extras start as the incoming alphas. They later fill whatever the gate
				// weights leave free.
				int extra1 = (int)cell.m_alpha1;
				int extra2 = (int)cell.m_alpha2;
				int extra3 = (int)cell.m_alpha3;
				int extra4 = (int)cell.m_alpha4;
				int usedMask = 0;
				if (weight1 != 0)
				{
					// Each gate-weighted park claims the slot that already holds it, or else the
					// weakest slot. Bit 1 << slot (2, 4, 8 or 16) records which slots were
					// claimed.
					int slot1 = DistrictManager.FindIndex(ref cell, oldCell.m_district1);
					DistrictManager.AddAlpha(ref cell, slot1, oldCell.m_district1, weight1, ref extra1, ref extra2, ref extra3, ref extra4);
					usedMask |= 1 << slot1;
				}
				if (weight2 != 0)
				{
					int slot2 = DistrictManager.FindIndex(ref cell, oldCell.m_district2);
					DistrictManager.AddAlpha(ref cell, slot2, oldCell.m_district2, weight2, ref extra1, ref extra2, ref extra3, ref extra4);
					usedMask |= 1 << slot2;
				}
				if (weight3 != 0)
				{
					int slot3 = DistrictManager.FindIndex(ref cell, oldCell.m_district3);
					DistrictManager.AddAlpha(ref cell, slot3, oldCell.m_district3, weight3, ref extra1, ref extra2, ref extra3, ref extra4);
					usedMask |= 1 << slot3;
				}
				if (weight4 != 0)
				{
					int slot4 = DistrictManager.FindIndex(ref cell, oldCell.m_district4);
					DistrictManager.AddAlpha(ref cell, slot4, oldCell.m_district4, weight4, ref extra1, ref extra2, ref extra3, ref extra4);
					usedMask |= 1 << slot4;
				}
				// Slots no gate claimed drop to zero here, so their share comes back only through
				// their extra value below.
				if ((usedMask & 2) == 0)
				{
					cell.m_alpha1 = 0;
				}
				if ((usedMask & 4) == 0)
				{
					cell.m_alpha2 = 0;
				}
				if ((usedMask & 8) == 0)
				{
					cell.m_alpha3 = 0;
				}
				if ((usedMask & 16) == 0)
				{
					cell.m_alpha4 = 0;
				}
				// The 255 - totalWeight left over is shared out in proportion to the extras.
				// Example: park A has weight 192 and the incoming cell is A at 100 and B at 155.
				// Slot 1 becomes A at 192 with an extra of 0, slot 2 is zeroed with an extra of
				// 155, and 155 * 63 / 155 = 63 gives the final (192, 63).
				int remaining = 255 - totalWeight;
				int extraTotal = extra1 + extra2 + extra3 + extra4;
				if (extraTotal != remaining && extraTotal != 0)
				{
					extra1 = extra1 * remaining / extraTotal;
					extra2 = extra2 * remaining / extraTotal;
					extra3 = extra3 * remaining / extraTotal;
					extra4 = extra4 * remaining / extraTotal;
				}
				cell.m_alpha1 = (byte)((int)cell.m_alpha1 + extra1);
				cell.m_alpha2 = (byte)((int)cell.m_alpha2 + extra2);
				cell.m_alpha3 = (byte)((int)cell.m_alpha3 + extra3);
				cell.m_alpha4 = (byte)((int)cell.m_alpha4 + extra4);
			}
		}
		// Moves the strongest park into slot 1, which is the slot compared below to detect a
		// change of owner.
		if (cell.m_alpha2 > cell.m_alpha1)
		{
			DistrictManager.Exchange(ref cell.m_alpha1, ref cell.m_alpha2, ref cell.m_district1, ref cell.m_district2);
		}
		if (cell.m_alpha3 > cell.m_alpha1)
		{
			DistrictManager.Exchange(ref cell.m_alpha1, ref cell.m_alpha3, ref cell.m_district1, ref cell.m_district3);
		}
		if (cell.m_alpha4 > cell.m_alpha1)
		{
			DistrictManager.Exchange(ref cell.m_alpha1, ref cell.m_alpha4, ref cell.m_district1, ref cell.m_district4);
		}
		this.m_parkGrid[cellIndex] = cell;
		// Totals are added before the old alphas are erased, for the same reason as in ModifyCell.
		this.m_parks.m_buffer[(int)cell.m_district1].m_totalAlpha += (uint)cell.m_alpha1;
		this.m_parks.m_buffer[(int)cell.m_district2].m_totalAlpha += (uint)cell.m_alpha2;
		this.m_parks.m_buffer[(int)cell.m_district3].m_totalAlpha += (uint)cell.m_alpha3;
		this.m_parks.m_buffer[(int)cell.m_district4].m_totalAlpha += (uint)cell.m_alpha4;
		// Only a change of the dominant park moves buildings, segments, props and trees, and the
		// per-park prop and tree counts follow them.
		if (cell.m_district1 != oldCell.m_district1)
		{
			this.MoveParkBuildings(x, z, oldCell.m_district1, cell.m_district1);
			this.MoveParkSegments(x, z, oldCell.m_district1, cell.m_district1);
			this.MoveParkProps(x, z, oldCell.m_district1, cell.m_district1);
			this.MoveParkTrees(x, z, oldCell.m_district1, cell.m_district1);
		}
		this.ErasePark(oldCell.m_district1, ref this.m_parks.m_buffer[(int)oldCell.m_district1], (uint)oldCell.m_alpha1);
		this.ErasePark(oldCell.m_district2, ref this.m_parks.m_buffer[(int)oldCell.m_district2], (uint)oldCell.m_alpha2);
		this.ErasePark(oldCell.m_district3, ref this.m_parks.m_buffer[(int)oldCell.m_district3], (uint)oldCell.m_alpha3);
		this.ErasePark(oldCell.m_district4, ref this.m_parks.m_buffer[(int)oldCell.m_district4], (uint)oldCell.m_alpha4);
		// The next simulation step reruns CheckParkGates, because gates may now stand outside
		// their park.
		this.m_parkGateCheckNeeded = true;
	}

	/// <summary>
	/// Maps one area cell (19.2 units) onto the building grid (270 cells of 64 units, centred on
	/// 135). Example: cellX 256 gives min 135 and max 135.3, which truncates to 135, so a single
	/// grid cell is scanned. Only buildings whose own position falls in this area cell are told of
	/// the change.
	/// </summary>
	private void MoveParkBuildings(int cellX, int cellZ, byte src, byte dest)
	{
		int minX = Mathf.Max((int)(((float)cellX - 256f) * 19.2f / 64f + 135f), 0);
		int minZ = Mathf.Max((int)(((float)cellZ - 256f) * 19.2f / 64f + 135f), 0);
		int maxX = Mathf.Min((int)(((float)cellX - 256f + 1f) * 19.2f / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)(((float)cellZ - 256f + 1f) * 19.2f / 64f + 135f), 269);
		Array16<Building> buildings = Singleton<BuildingManager>.instance.m_buildings;
		ushort[] buildingGrid = Singleton<BuildingManager>.instance.m_buildingGrid;
		for (int i = minZ; i <= maxZ; i++)
		{
			for (int j = minX; j <= maxX; j++)
			{
				ushort buildingId = buildingGrid[i * 270 + j];
				int count = 0;
				while (buildingId != 0)
				{
					Vector3 position = buildings.m_buffer[(int)buildingId].m_position;
					int buildingCellX = Mathf.Clamp((int)(position.x / 19.2f + 256f), 0, 511);
					int buildingCellZ = Mathf.Clamp((int)(position.z / 19.2f + 256f), 0, 511);
					if (buildingCellX == cellX && buildingCellZ == cellZ)
					{
						BuildingInfo info = buildings.m_buffer[(int)buildingId].Info;
						info.m_buildingAI.ParkAreaChanged(buildingId, ref buildings.m_buffer[(int)buildingId], src, dest);
					}
					buildingId = buildings.m_buffer[(int)buildingId].m_nextGridBuilding;
					// Stops the walk and logs an error after 49152 steps, so a looping grid chain
					// cannot hang the scan.
					if (++count >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Uses the same building-sized grid mapping as MoveParkBuildings. A segment belongs to the
	/// area cell that holds the midpoint of its start and end nodes.
	/// </summary>
	private void MoveParkSegments(int cellX, int cellZ, byte src, byte dest)
	{
		int minX = Mathf.Max((int)(((float)cellX - 256f) * 19.2f / 64f + 135f), 0);
		int minZ = Mathf.Max((int)(((float)cellZ - 256f) * 19.2f / 64f + 135f), 0);
		int maxX = Mathf.Min((int)(((float)cellX - 256f + 1f) * 19.2f / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)(((float)cellZ - 256f + 1f) * 19.2f / 64f + 135f), 269);
		Array16<NetSegment> segments = Singleton<NetManager>.instance.m_segments;
		Array16<NetNode> nodes = Singleton<NetManager>.instance.m_nodes;
		ushort[] segmentGrid = Singleton<NetManager>.instance.m_segmentGrid;
		for (int i = minZ; i <= maxZ; i++)
		{
			for (int j = minX; j <= maxX; j++)
			{
				ushort segmentId = segmentGrid[i * 270 + j];
				int count = 0;
				while (segmentId != 0)
				{
					ushort startNode = segments.m_buffer[(int)segmentId].m_startNode;
					ushort endNode = segments.m_buffer[(int)segmentId].m_endNode;
					Vector3 position = nodes.m_buffer[(int)startNode].m_position;
					Vector3 position2 = nodes.m_buffer[(int)endNode].m_position;
					Vector3 middle = (position + position2) * 0.5f;
					int segmentCellX = Mathf.Clamp((int)(middle.x / 19.2f + 256f), 0, 511);
					int segmentCellZ = Mathf.Clamp((int)(middle.z / 19.2f + 256f), 0, 511);
					if (segmentCellX == cellX && segmentCellZ == cellZ)
					{
						NetInfo info = segments.m_buffer[(int)segmentId].Info;
						info.m_netAI.ParkAreaChanged(segmentId, ref segments.m_buffer[(int)segmentId], src, dest);
					}
					segmentId = segments.m_buffer[(int)segmentId].m_nextGridSegment;
					if (++count >= 36864)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Moves one prop from the src park count to the dest park count for each prop in the cell.
	/// Blocked props are not counted, which matches how the counts are kept.
	/// </summary>
	private void MoveParkProps(int cellX, int cellZ, byte src, byte dest)
	{
		int minX = Mathf.Max((int)(((float)cellX - 256f) * 19.2f / 64f + 135f), 0);
		int minZ = Mathf.Max((int)(((float)cellZ - 256f) * 19.2f / 64f + 135f), 0);
		int maxX = Mathf.Min((int)(((float)cellX - 256f + 1f) * 19.2f / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)(((float)cellZ - 256f + 1f) * 19.2f / 64f + 135f), 269);
		Array16<PropInstance> props = Singleton<PropManager>.instance.m_props;
		ushort[] propGrid = Singleton<PropManager>.instance.m_propGrid;
		for (int i = minZ; i <= maxZ; i++)
		{
			for (int j = minX; j <= maxX; j++)
			{
				ushort propId = propGrid[i * 270 + j];
				int count = 0;
				while (propId != 0)
				{
					if (!props.m_buffer[(int)propId].Blocked)
					{
						Vector3 position = props.m_buffer[(int)propId].Position;
						int propCellX = Mathf.Clamp((int)(position.x / 19.2f + 256f), 0, 511);
						int propCellZ = Mathf.Clamp((int)(position.z / 19.2f + 256f), 0, 511);
						if (propCellX == cellX && propCellZ == cellZ)
						{
							this.m_parks.m_buffer[(int)src].m_propCount--;
							this.m_parks.m_buffer[(int)dest].m_propCount++;
						}
					}
					propId = props.m_buffer[(int)propId].m_nextGridProp;
					if (++count >= 65536)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Trees use a finer grid of 540 cells of 32 units, centred on 270. Trees with a GrowState of 0
	/// are skipped, and each tree found in the cell moves one count from src to dest.
	/// </summary>
	private void MoveParkTrees(int cellX, int cellZ, byte src, byte dest)
	{
		int minX = Mathf.Max((int)(((float)cellX - 256f) * 19.2f / 32f + 270f), 0);
		int minZ = Mathf.Max((int)(((float)cellZ - 256f) * 19.2f / 32f + 270f), 0);
		int maxX = Mathf.Min((int)(((float)cellX - 256f + 1f) * 19.2f / 32f + 270f), 539);
		int maxZ = Mathf.Min((int)(((float)cellZ - 256f + 1f) * 19.2f / 32f + 270f), 539);
		Array32<TreeInstance> trees = Singleton<TreeManager>.instance.m_trees;
		uint[] treeGrid = Singleton<TreeManager>.instance.m_treeGrid;
		for (int i = minZ; i <= maxZ; i++)
		{
			for (int j = minX; j <= maxX; j++)
			{
				uint treeId = treeGrid[i * 540 + j];
				int count = 0;
				while (treeId != 0u)
				{
					if (trees.m_buffer[treeId].GrowState != 0)
					{
						Vector3 position = trees.m_buffer[treeId].Position;
						int treeCellX = Mathf.Clamp((int)(position.x / 19.2f + 256f), 0, 511);
						int treeCellZ = Mathf.Clamp((int)(position.z / 19.2f + 256f), 0, 511);
						if (treeCellX == cellX && treeCellZ == cellZ)
						{
							this.m_parks.m_buffer[(int)src].m_treeCount--;
							this.m_parks.m_buffer[(int)dest].m_treeCount++;
						}
					}
					treeId = trees.m_buffer[treeId].m_nextGridTree;
					if (++count >= 262144)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	/// <summary>
	/// Returns the 1-based slot that already holds the id. Otherwise it returns the slot with the
	/// smallest alpha, the first one on ties. Because minAlpha starts at 256 and alphas are at most
	/// 255, the result is always 1..4. Example: alphas (200, 0, 55, 0) give slot 2.
	/// </summary>
	private static int FindIndex(ref DistrictManager.Cell cell, byte district)
	{
		if ((int)cell.m_district1 == (int)district)
		{
			return 1;
		}
		if ((int)cell.m_district2 == (int)district)
		{
			return 2;
		}
		if ((int)cell.m_district3 == (int)district)
		{
			return 3;
		}
		if ((int)cell.m_district4 == (int)district)
		{
			return 4;
		}
		int minAlpha = 256;
		int result = 0;
		if ((int)cell.m_alpha1 < minAlpha)
		{
			minAlpha = (int)cell.m_alpha1;
			result = 1;
		}
		if ((int)cell.m_alpha2 < minAlpha)
		{
			minAlpha = (int)cell.m_alpha2;
			result = 2;
		}
		if ((int)cell.m_alpha3 < minAlpha)
		{
			minAlpha = (int)cell.m_alpha3;
			result = 3;
		}
		if ((int)cell.m_alpha4 < minAlpha)
		{
			minAlpha = (int)cell.m_alpha4;
			result = 4;
		}
		return result;
	}

	/// <summary>
	/// Routes to the slot's id, alpha and extra by index. An index outside 1..4 changes nothing.
	/// </summary>
	private static void AddAlpha(ref DistrictManager.Cell cell, int index, byte district, int alpha, ref int extra1, ref int extra2, ref int extra3, ref int extra4)
	{
		if (index != 1)
		{
			if (index != 2)
			{
				if (index != 3)
				{
					if (index == 4)
					{
						DistrictManager.AddAlpha(ref cell.m_district4, ref cell.m_alpha4, district, alpha, ref extra4);
					}
				}
				else
				{
					DistrictManager.AddAlpha(ref cell.m_district3, ref cell.m_alpha3, district, alpha, ref extra3);
				}
			}
			else
			{
				DistrictManager.AddAlpha(ref cell.m_district2, ref cell.m_alpha2, district, alpha, ref extra2);
			}
		}
		else
		{
			DistrictManager.AddAlpha(ref cell.m_district1, ref cell.m_alpha1, district, alpha, ref extra1);
		}
	}

	/// <summary>
	/// If the slot already holds this id, its extra is whatever incoming alpha exceeded the new
	/// weight. If not, the slot is taken over and the displaced id's alpha is dropped from the
	/// extras. The weight must be at most 255 to fit in a byte.
	/// </summary>
	private static void AddAlpha(ref byte cellDistrict, ref byte cellAlpha, byte district, int alpha, ref int extra)
	{
		if ((int)cellDistrict == (int)district)
		{
			extra = Mathf.Max(0, (int)cellAlpha - alpha);
		}
		else
		{
			cellDistrict = district;
			extra = 0;
		}
		cellAlpha = (byte)alpha;
	}

	/// <summary>
	/// Swaps one slot's alpha and id with another slot's.
	/// </summary>
	private static void Exchange(ref byte alpha1, ref byte alpha2, ref byte district1, ref byte district2)
	{
		byte tempAlpha = alpha2;
		byte tempDistrict = district2;
		alpha2 = alpha1;
		district2 = district1;
		alpha1 = tempAlpha;
		district1 = tempDistrict;
	}

	/// <summary>
	/// Subtracts one cell's share from the total. When the total would reach zero or below, the
	/// district is released. Id 0 is never released, and only its total is zeroed.
	/// </summary>
	private void EraseDistrict(byte district, ref District data, uint amount)
	{
		if (amount >= data.m_totalAlpha)
		{
			if ((int)district == 0)
			{
				data.m_totalAlpha = 0u;
			}
			else
			{
				this.ReleaseDistrictImplementation(district, ref this.m_districts.m_buffer[(int)district]);
			}
		}
		else
		{
			data.m_totalAlpha -= amount;
		}
	}

	/// <summary>
	/// Does the same for parks, with park 0 only zeroed.
	/// </summary>
	private void ErasePark(byte park, ref DistrictPark data, uint amount)
	{
		if (amount >= data.m_totalAlpha)
		{
			if ((int)park == 0)
			{
				data.m_totalAlpha = 0u;
			}
			else
			{
				this.ReleaseParkImplementation(park, ref this.m_parks.m_buffer[(int)park]);
			}
		}
		else
		{
			data.m_totalAlpha -= amount;
		}
	}

	/// <summary>
	/// Only runs while flags are set, so a second release of the same id does nothing. Instance
	/// references are dropped before the slot goes back to the pool.
	/// </summary>
	private void ReleaseDistrictImplementation(byte district, ref District data)
	{
		if (data.m_flags != District.Flags.None)
		{
			InstanceID id = default(InstanceID);
			id.District = district;
			Singleton<InstanceManager>.instance.ReleaseInstance(id);
			data.m_flags = District.Flags.None;
			data.m_totalAlpha = 0u;
			this.m_districts.ReleaseItem(district);
			this.m_districtCount = (int)this.m_districts.ItemCount() - 1;
		}
	}

	/// <summary>
	/// The park type and level are reset through SetParkTypeLevel before the flags are cleared.
	/// </summary>
	private void ReleaseParkImplementation(byte park, ref DistrictPark data)
	{
		if (data.m_flags != DistrictPark.Flags.None)
		{
			this.SetParkTypeLevel(park, DistrictPark.ParkType.None, DistrictPark.ParkLevel.None);
			InstanceID id = default(InstanceID);
			id.Park = park;
			Singleton<InstanceManager>.instance.ReleaseInstance(id);
			data.m_flags = DistrictPark.Flags.None;
			data.m_totalAlpha = 0u;
			this.m_parks.ReleaseItem(park);
			this.m_parkCount = (int)this.m_parks.ItemCount() - 1;
		}
	}

	protected override void SimulationStepImpl(int subStep)
	{
		if (subStep != 0)
		{
			// Uses the low 8 bits of the frame, so f * 128 >> 8 to (f + 1) * 128 >> 8 covers
			// exactly one index on odd frames and none on even ones. Example: frame 7 steps
			// district 3. Each of the 128 districts steps once every 256 frames.
			int frame = (int)(Singleton<SimulationManager>.instance.m_currentFrameIndex & 255u);
			int firstDistrict = frame * 128 >> 8;
			int endDistrict = (frame + 1) * 128 >> 8;
			for (int i = firstDistrict; i < endDistrict; i++)
			{
				if ((this.m_districts.m_buffer[i].m_flags & District.Flags.Created) != District.Flags.None)
				{
					this.m_districts.m_buffer[i].SimulationStep((byte)i);
				}
			}
		}
		if (subStep != 0)
		{
			int parkFrame = (int)(Singleton<SimulationManager>.instance.m_currentFrameIndex & 255u);
			int firstPark = parkFrame * 128 >> 8;
			int endPark = (parkFrame + 1) * 128 >> 8;
			for (int j = firstPark; j < endPark; j++)
			{
				if ((this.m_parks.m_buffer[j].m_flags & DistrictPark.Flags.Created) != DistrictPark.Flags.None)
				{
					this.m_parks.m_buffer[j].SimulationStep((byte)j);
				}
			}
		}
		// Runs once, after ModifyParkCell has set the flag, and is not repeated on each edit.
		if (this.m_parkGateCheckNeeded)
		{
			this.CheckParkGates();
		}
		GuideController properties = Singleton<GuideManager>.instance.m_properties;
		// Each hint kind is checked on its own tick of a 256-tick cycle, and only once its feature
		// is unlocked. Hints tied to the parks and industry areas also need the matching
		// expansion.
		if (subStep <= 1 && properties != null)
		{
			int tick = (int)(Singleton<SimulationManager>.instance.m_currentTickIndex & 255u);
			switch (tick)
			{
			case 75:
				if (Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.Districts))
				{
					this.m_districtsNotUsed.Activate(properties.m_districtsNotUsed);
				}
				break;
			case 141:
				if (Singleton<LoadingManager>.instance.SupportsExpansion(Expansion.Parks) && Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.ParkAreas))
				{
					this.m_parkAreasNotUsed.Activate(properties.m_parkAreasNotUsed);
				}
				break;
			case 193:
				if (Singleton<LoadingManager>.instance.SupportsExpansion(Expansion.Industry) && Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.IndustryAreas))
				{
					this.m_industryAreasNotUsed.Activate(properties.m_industryAreasNotUsed);
				}
				break;
			case 231:
				if (Singleton<UnlockManager>.instance.Unlocked(UnlockManager.Feature.Policies))
				{
					this.m_policiesNotUsed.Activate(properties.m_policiesNotUsed);
				}
				break;
			}
			// Uses the same slicing as above, so one park gets a guide update on each odd tick.
			// Any park with flags set qualifies, not only ones flagged Created.
			int firstGuidePark = tick * 128 >> 8;
			int lastGuidePark = ((tick + 1) * 128 >> 8) - 1;
			for (int k = firstGuidePark; k <= lastGuidePark; k++)
			{
				if (this.m_parks.m_buffer[k].m_flags != DistrictPark.Flags.None)
				{
					this.m_parks.m_buffer[k].UpdateGuide(properties);
				}
			}
		}
	}

	/// <summary>
	/// First clears stored gates that no longer qualify. It then passes main gates, then other
	/// gates and park buildings, then main industry buildings, then industry buildings to the
	/// per-building checks in that order. Finally it clears the pending flag and raises one names
	/// event if any gate changed.
	/// </summary>
	public void CheckParkGates()
	{
		BuildingManager instance = Singleton<BuildingManager>.instance;
		bool namesChanged = false;
		for (int i = 0; i < 128; i++)
		{
			if ((this.m_parks.m_buffer[i].m_flags & DistrictPark.Flags.Created) != DistrictPark.Flags.None)
			{
				ushort mainGate = this.m_parks.m_buffer[i].m_mainGate;
				if (mainGate != 0)
				{
					// A gate stays valid only if its building is Created and not Deleted.
					// Otherwise the main gate is cleared and the park falls back to Level1 of
					// Industry or Generic.
					if ((instance.m_buildings.m_buffer[(int)mainGate].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) != Building.Flags.Created)
					{
						this.m_parks.m_buffer[i].m_mainGate = 0;
						namesChanged = true;
						if (this.m_parks.m_buffer[i].IsIndustry)
						{
							this.SetParkTypeLevel((byte)i, DistrictPark.ParkType.Industry, DistrictPark.ParkLevel.Level1);
						}
						else
						{
							this.SetParkTypeLevel((byte)i, DistrictPark.ParkType.Generic, DistrictPark.ParkLevel.Level1);
						}
					}
					else
					{
						// A live main gate that now stands in another park, or in none, is dropped
						// in the same way.
						byte park = this.GetPark(instance.m_buildings.m_buffer[(int)mainGate].m_position);
						if ((int)park != i)
						{
							this.m_parks.m_buffer[i].m_mainGate = 0;
							namesChanged = true;
							if (this.m_parks.m_buffer[i].IsIndustry)
							{
								this.SetParkTypeLevel((byte)i, DistrictPark.ParkType.Industry, DistrictPark.ParkLevel.Level1);
							}
							else
							{
								this.SetParkTypeLevel((byte)i, DistrictPark.ParkType.Generic, DistrictPark.ParkLevel.Level1);
							}
						}
					}
				}
				// Random gates are checked the same way but are only cleared, with no level change
				// and no name update.
				ushort randomGate = this.m_parks.m_buffer[i].m_randomGate;
				if (randomGate != 0)
				{
					if ((instance.m_buildings.m_buffer[(int)randomGate].m_flags & (Building.Flags.Created | Building.Flags.Deleted)) != Building.Flags.Created)
					{
						this.m_parks.m_buffer[i].m_randomGate = 0;
					}
					else
					{
						byte park2 = this.GetPark(instance.m_buildings.m_buffer[(int)randomGate].m_position);
						if ((int)park2 != i)
						{
							this.m_parks.m_buffer[i].m_randomGate = 0;
						}
					}
				}
			}
		}
		// Main gates are passed to CheckParkGate in a separate, earlier loop, so each secondary
		// gate and park building is checked only after every main gate.
		FastList<ushort> serviceBuildings = instance.GetServiceBuildings(ItemClass.Service.Beautification);
		for (int j = 0; j < serviceBuildings.m_size; j++)
		{
			ushort buildingId = serviceBuildings.m_buffer[j];
			BuildingInfo info = instance.m_buildings.m_buffer[(int)buildingId].Info;
			if (info != null)
			{
				ParkGateAI parkGateAI = info.m_buildingAI as ParkGateAI;
				if (parkGateAI != null && parkGateAI.m_mainGate)
				{
					this.CheckParkGate(buildingId, ref instance.m_buildings.m_buffer[(int)buildingId], parkGateAI.m_parkType, parkGateAI.m_mainGate, ref namesChanged);
				}
			}
		}
		for (int k = 0; k < serviceBuildings.m_size; k++)
		{
			ushort buildingId2 = serviceBuildings.m_buffer[k];
			BuildingInfo info2 = instance.m_buildings.m_buffer[(int)buildingId2].Info;
			if (info2 != null)
			{
				ParkGateAI parkGateAI2 = info2.m_buildingAI as ParkGateAI;
				if (parkGateAI2 != null && !parkGateAI2.m_mainGate)
				{
					this.CheckParkGate(buildingId2, ref instance.m_buildings.m_buffer[(int)buildingId2], parkGateAI2.m_parkType, parkGateAI2.m_mainGate, ref namesChanged);
				}
				ParkBuildingAI parkBuildingAI = info2.m_buildingAI as ParkBuildingAI;
				if (parkBuildingAI != null)
				{
					this.CheckParkBuilding(buildingId2, ref instance.m_buildings.m_buffer[(int)buildingId2]);
				}
			}
		}
		// The main industry buildings are passed as gates (mainGate true) before the industry
		// buildings are checked, in the same two-pass order as the parks.
		FastList<ushort> serviceBuildings2 = instance.GetServiceBuildings(ItemClass.Service.PlayerIndustry);
		for (int l = 0; l < serviceBuildings2.m_size; l++)
		{
			ushort buildingId3 = serviceBuildings2.m_buffer[l];
			BuildingInfo info3 = instance.m_buildings.m_buffer[(int)buildingId3].Info;
			if (info3 != null)
			{
				MainIndustryBuildingAI mainIndustryBuildingAI = info3.m_buildingAI as MainIndustryBuildingAI;
				if (mainIndustryBuildingAI != null)
				{
					this.CheckParkGate(buildingId3, ref instance.m_buildings.m_buffer[(int)buildingId3], mainIndustryBuildingAI.m_industryType, true, ref namesChanged);
				}
			}
		}
		for (int m = 0; m < serviceBuildings2.m_size; m++)
		{
			ushort buildingId4 = serviceBuildings2.m_buffer[m];
			BuildingInfo info4 = instance.m_buildings.m_buffer[(int)buildingId4].Info;
			if (info4 != null)
			{
				IndustryBuildingAI industryBuildingAI = info4.m_buildingAI as IndustryBuildingAI;
				if (industryBuildingAI != null)
				{
					this.CheckIndustryBuilding(buildingId4, ref instance.m_buildings.m_buffer[(int)buildingId4], industryBuildingAI.m_industryType);
				}
			}
		}
		// Cleared only after every pass, so a call made during the passes cannot leave the flag
		// set.
		this.m_parkGateCheckNeeded = false;
		if (namesChanged)
		{
			this.ParkNamesModified();
		}
	}
}
