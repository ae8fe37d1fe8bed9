/*
 * Maintains a 256 by 256 grid that holds 26 service and environment values per cell, plus
 * city-wide global and total values for the same 26 kinds. Callers deposit amounts into a
 * temporary grid through the AddResource family: a disc falloff, a flood fill from a park, or a
 * terrain-shadowed spread. SimulationStepImpl consumes one grid row per frame.
 * CalculateLocalResources combines that row's deposits with globals and natural data into the
 * final grid, and the deposits are then zeroed. After all 256 rows, totals and globals are
 * finalized and changed rows are redrawn into an overlay texture under a lock on the final array.
 */
using System;
using System.Threading;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using UnityEngine;

/// <summary>
/// A world coordinate maps to a grid index as coordinate / RESOURCEGRID_CELL_SIZE + 128, so cell
/// 128 starts at world 0. Every grid buffer stores resource r of cell (x, z) at (z * 256 + x) * 26
/// + r.
/// </summary>
public class ImmaterialResourceManager : SimulationManagerBase<ImmaterialResourceManager, ImmaterialResourceProperties>, ISimulationManager {
	/// <summary>
	/// Spreads rate into each scanned cell whose center lies within outerRadius. A cell gets full
	/// strength inside innerRadius and a linear falloff to zero at outerRadius, and the method
	/// returns rate (0 for rate 0). Example: radius 100 gives inner 19.2 and outer 119.2, so a cell
	/// center 69.2 away gets factor 50 / 100 = 0.5, and rate 200 adds 100.
	/// </summary>
	public int AddResource(ImmaterialResourceManager.Resource resource, int rate, Vector3 position, float radius) {
		if (rate == 0) {
			return 0;
		}
		// The inner radius is capped at half a cell, so a large radius fades over most of its
		// length. The outer radius is at least one cell, so radius 0 still reaches the cell
		// holding the position.
		float innerRadius = Mathf.Max(0f, Mathf.Min(radius, RESOURCEGRID_CELL_SIZE * 0.5f));
		float outerRadius = Mathf.Max(RESOURCEGRID_CELL_SIZE, radius + RESOURCEGRID_CELL_SIZE * 0.5f);
		int resourceIndex = (int)resource;
		// Only cells whose index falls within position ± radius are scanned, and only columns and
		// rows 2 to 253, so the two outermost cells on each side never receive local amounts.
		int minX = Mathf.Max((int)((position.x - radius) / RESOURCEGRID_CELL_SIZE + 128f), 2);
		int minZ = Mathf.Max((int)((position.z - radius) / RESOURCEGRID_CELL_SIZE + 128f), 2);
		int maxX = Mathf.Min((int)((position.x + radius) / RESOURCEGRID_CELL_SIZE + 128f), 253);
		int maxZ = Mathf.Min((int)((position.z + radius) / RESOURCEGRID_CELL_SIZE + 128f), 253);
		for (int z = minZ; z <= maxZ; z++) {
			float deltaZ = ((float)z - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE - position.z;
			for (int x = minX; x <= maxX; x++) {
				float deltaX = ((float)x - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE - position.x;
				float sqrDistance = deltaZ * deltaZ + deltaX * deltaX;
				if (sqrDistance < outerRadius * outerRadius) {
					int amount = rate;
					if (sqrDistance > innerRadius * innerRadius) {
						float factor = Mathf.Clamp01((outerRadius - Mathf.Sqrt(sqrDistance)) / (outerRadius - innerRadius));
						amount = Mathf.RoundToInt((float)amount * factor);
					}
					// Deposits go to the temporary grid and reach the final grid only when
					// SimulationStepImpl processes this row.
					int index = (z * RESOURCEGRID_RESOLUTION + x) * RESOURCE_COUNT + resourceIndex;
					this.AddResource(ref this.m_localTempResources[index], amount);
				}
			}
		}
		return rate;
	}

	/// <summary>
	/// Spreads rate outward from the cells of a park rather than from one point. A best-first
	/// search starts at the park's name location and treats each cell found inside the park as a
	/// new zero-cost source. Every other cell costs the squared cell distance to the source it was
	/// reached from. The same inner/outer falloff as AddResource is applied to that distance.
	/// Returns the sum of the amounts actually added, not rate.
	/// </summary>
	public int AddParkResource(ImmaterialResourceManager.Resource resource, int rate, byte park, float radius) {
		if (rate == 0) {
			return 0;
		}
		// The heap and the cost map are instance scratch state shared by every call, so they are
		// reset first and calls must not overlap.
		this.m_tempAreaCost.Clear();
		this.m_tempAreaQueue.Clear();
		float innerRadius = Mathf.Max(0f, Mathf.Min(radius, RESOURCEGRID_CELL_SIZE * 0.5f));
		float outerRadius = Mathf.Max(RESOURCEGRID_CELL_SIZE, radius + RESOURCEGRID_CELL_SIZE * 0.5f);
		int resourceIndex = (int)resource;
		// Cells whose squared cell distance exceeds maxCost are never queued, which bounds the
		// search. Example: radius 100 gives outer 119.2 and maxCost = floor(14208.64 / 1474.56) =
		// 9, so cells up to three cells straight out from a reached park cell are covered.
		int maxCost = Mathf.FloorToInt(outerRadius * outerRadius / (RESOURCEGRID_CELL_SIZE * RESOURCEGRID_CELL_SIZE));
		DistrictManager districtManager = Singleton<DistrictManager>.instance;
		Vector3 position = districtManager.m_parks.m_buffer[(int)park].m_nameLocation;
		ImmaterialResourceManager.CellLocation startCell = default(ImmaterialResourceManager.CellLocation);
		// The start cell is seeded with cost 0 and itself as source, whether or not GetPark would
		// place it in the park.
		startCell.m_x = (byte)Mathf.Clamp((int)(position.x / RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		startCell.m_z = (byte)Mathf.Clamp((int)(position.z / RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		ImmaterialResourceManager.AreaQueueItem startItem = default(ImmaterialResourceManager.AreaQueueItem);
		startItem.m_cost = 0;
		startItem.m_location = startCell;
		startItem.m_source = startCell;
		this.m_tempAreaCost[startCell] = 0;
		this.m_tempAreaQueue.Insert(startItem);
		int total = 0;
		while (this.m_tempAreaQueue.Size != 0) {
			ImmaterialResourceManager.AreaQueueItem item = this.m_tempAreaQueue.Extract();
			int cost;
			// A cell can be queued again when a cheaper cost is found, so entries costing more
			// than the recorded cost for their cell are stale and skipped.
			if (this.m_tempAreaCost.TryGetValue(item.m_location, out cost) && cost < item.m_cost) {
				continue;
			}
			// Cost is a squared distance in cells, so multiplying by the squared cell size gives a
			// squared world distance for the falloff. For example, cost 4 is 76.8 units out.
			float sqrDistance = (float)item.m_cost * RESOURCEGRID_CELL_SIZE * RESOURCEGRID_CELL_SIZE;
			int amount = rate;
			if (sqrDistance > innerRadius * innerRadius) {
				float factor = Mathf.Clamp01((outerRadius - Mathf.Sqrt(sqrDistance)) / (outerRadius - innerRadius));
				amount = Mathf.RoundToInt((float)amount * factor);
			}
			int index = ((int)item.m_location.m_z * RESOURCEGRID_RESOLUTION + (int)item.m_location.m_x) * RESOURCE_COUNT + resourceIndex;
			this.AddResource(ref this.m_localTempResources[index], amount);
			total += amount;
			// A direction is expanded only when it does not step back past the item's source; here
			// x must not exceed the source's x. This makes the search fan outward from each
			// source.
			if (item.m_location.m_x > 0 && item.m_location.m_x <= item.m_source.m_x) {
				ImmaterialResourceManager.AreaQueueItem neighbor;
				neighbor.m_location.m_x = (byte)(item.m_location.m_x - 1);
				neighbor.m_location.m_z = item.m_location.m_z;
				// An unseen neighbor counts as maxCost + 1, so it is queued only if its new cost
				// is at most maxCost.
				if (!this.m_tempAreaCost.TryGetValue(neighbor.m_location, out cost)) {
					cost = maxCost + 1;
				}
				// A recorded cost of 0 marks a cell already found inside the park, and such a cell
				// is never re-costed.
				if (cost != 0) {
					// This is the world position of the neighbor's center, used only to ask which
					// park covers it; the position variable is reused for it.
					position.x = (float)((int)neighbor.m_location.m_x - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					position.z = (float)((int)neighbor.m_location.m_z - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					// A neighbor inside the same park restarts the cost at 0 and becomes its own
					// source, so the falloff is measured from the nearest reached park cell.
					if (districtManager.GetPark(position) == park) {
						neighbor.m_cost = 0;
						neighbor.m_source = neighbor.m_location;
					} else {
						// Otherwise the cost is dx² + dz² from the inherited source. For example,
						// a neighbor two columns and one row from its source costs 4 + 1 = 5.
						neighbor.m_cost = (int)((neighbor.m_location.m_x - item.m_source.m_x) * (neighbor.m_location.m_x - item.m_source.m_x)) + (int)((neighbor.m_location.m_z - item.m_source.m_z) * (neighbor.m_location.m_z - item.m_source.m_z));
						neighbor.m_source = item.m_source;
					}
					// The neighbor is queued only when this improves its recorded cost.
					if (neighbor.m_cost < cost) {
						this.m_tempAreaCost[neighbor.m_location] = neighbor.m_cost;
						this.m_tempAreaQueue.Insert(neighbor);
					}
				}
			}
			// This is the same step toward lower z. The next two blocks repeat it for higher x and
			// higher z, each with the matching away-from-source test.
			if (item.m_location.m_z > 0 && item.m_location.m_z <= item.m_source.m_z) {
				ImmaterialResourceManager.AreaQueueItem neighbor;
				neighbor.m_location.m_x = item.m_location.m_x;
				neighbor.m_location.m_z = (byte)(item.m_location.m_z - 1);
				if (!this.m_tempAreaCost.TryGetValue(neighbor.m_location, out cost)) {
					cost = maxCost + 1;
				}
				if (cost != 0) {
					position.x = (float)((int)neighbor.m_location.m_x - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					position.z = (float)((int)neighbor.m_location.m_z - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					if (districtManager.GetPark(position) == park) {
						neighbor.m_cost = 0;
						neighbor.m_source = neighbor.m_location;
					} else {
						neighbor.m_cost = (int)((neighbor.m_location.m_x - item.m_source.m_x) * (neighbor.m_location.m_x - item.m_source.m_x)) + (int)((neighbor.m_location.m_z - item.m_source.m_z) * (neighbor.m_location.m_z - item.m_source.m_z));
						neighbor.m_source = item.m_source;
					}
					if (neighbor.m_cost < cost) {
						this.m_tempAreaCost[neighbor.m_location] = neighbor.m_cost;
						this.m_tempAreaQueue.Insert(neighbor);
					}
				}
			}
			if (item.m_location.m_x < 255 && item.m_location.m_x >= item.m_source.m_x) {
				ImmaterialResourceManager.AreaQueueItem neighbor;
				neighbor.m_location.m_x = (byte)(item.m_location.m_x + 1);
				neighbor.m_location.m_z = item.m_location.m_z;
				if (!this.m_tempAreaCost.TryGetValue(neighbor.m_location, out cost)) {
					cost = maxCost + 1;
				}
				if (cost != 0) {
					position.x = (float)((int)neighbor.m_location.m_x - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					position.z = (float)((int)neighbor.m_location.m_z - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					if (districtManager.GetPark(position) == park) {
						neighbor.m_cost = 0;
						neighbor.m_source = neighbor.m_location;
					} else {
						neighbor.m_cost = (int)((neighbor.m_location.m_x - item.m_source.m_x) * (neighbor.m_location.m_x - item.m_source.m_x)) + (int)((neighbor.m_location.m_z - item.m_source.m_z) * (neighbor.m_location.m_z - item.m_source.m_z));
						neighbor.m_source = item.m_source;
					}
					if (neighbor.m_cost < cost) {
						this.m_tempAreaCost[neighbor.m_location] = neighbor.m_cost;
						this.m_tempAreaQueue.Insert(neighbor);
					}
				}
			}
			if (item.m_location.m_z < 255 && item.m_location.m_z >= item.m_source.m_z) {
				ImmaterialResourceManager.AreaQueueItem neighbor;
				neighbor.m_location.m_x = item.m_location.m_x;
				neighbor.m_location.m_z = (byte)(item.m_location.m_z + 1);
				if (!this.m_tempAreaCost.TryGetValue(neighbor.m_location, out cost)) {
					cost = maxCost + 1;
				}
				if (cost != 0) {
					position.x = (float)((int)neighbor.m_location.m_x - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					position.z = (float)((int)neighbor.m_location.m_z - 128 + 1) * RESOURCEGRID_CELL_SIZE - RESOURCEGRID_CELL_SIZE * 0.5f;
					if (districtManager.GetPark(position) == park) {
						neighbor.m_cost = 0;
						neighbor.m_source = neighbor.m_location;
					} else {
						neighbor.m_cost = (int)((neighbor.m_location.m_x - item.m_source.m_x) * (neighbor.m_location.m_x - item.m_source.m_x)) + (int)((neighbor.m_location.m_z - item.m_source.m_z) * (neighbor.m_location.m_z - item.m_source.m_z));
						neighbor.m_source = item.m_source;
					}
					if (neighbor.m_cost < cost) {
						this.m_tempAreaCost[neighbor.m_location] = neighbor.m_cost;
						this.m_tempAreaQueue.Insert(neighbor);
					}
				}
			}
		}
		return total;
	}

	/// <summary>
	/// Spreads rate like a disc but dims cells that terrain hides from position. Cells are visited
	/// in rings of growing radius, nearest first. A horizon per angular sector keeps the steepest
	/// slope from position.y seen so far. A cell lying below the horizon of its sectors loses part
	/// or all of its amount. Returns rate, and does nothing for rate 0.
	/// </summary>
	public int AddObstructedResource(ImmaterialResourceManager.Resource resource, int rate, Vector3 position, float radius) {
		if (rate == 0) {
			return 0;
		}
		ushort[] finalHeights = Singleton<TerrainManager>.instance.FinalHeights;
		// The horizon is reset on every call. A slope of -100 means no terrain has been seen in
		// that sector yet, so the first cells in each direction count as fully visible.
		for (int i = 0; i < RESOURCEGRID_RESOLUTION; i++) {
			this.m_tempSectorSlopes[i] = -100f;
			this.m_tempSectorDistances[i] = 0f;
		}
		// Unlike the other spreads, full strength reaches only half the radius before the falloff
		// begins.
		float innerRadius = radius * 0.5f;
		float outerRadius = Mathf.Max(RESOURCEGRID_CELL_SIZE, radius + RESOURCEGRID_CELL_SIZE * 0.5f);
		int resourceIndex = (int)resource;
		// The start box is the cell holding position, clamped to 2..253. It widens by one cell
		// toward any side where position lies more than a quarter cell (9.6 units) from the cell
		// center, so it is one or two cells wide on each axis.
		int minX = Mathf.Clamp((int)(position.x / RESOURCEGRID_CELL_SIZE + 128f), 2, 253);
		int maxX = minX;
		int minZ = Mathf.Clamp((int)(position.z / RESOURCEGRID_CELL_SIZE + 128f), 2, 253);
		int maxZ = minZ;
		float offsetX = position.x - ((float)minX - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE;
		float offsetZ = position.z - ((float)minZ - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE;
		if (offsetX > RESOURCEGRID_CELL_SIZE * 0.25f) {
			maxX = Mathf.Min(maxX + 1, 253);
		} else if (offsetX < -RESOURCEGRID_CELL_SIZE * 0.25f) {
			minX = Mathf.Max(minX - 1, 2);
		}
		if (offsetZ > RESOURCEGRID_CELL_SIZE * 0.25f) {
			maxZ = Mathf.Min(maxZ + 1, 253);
		} else if (offsetZ < -RESOURCEGRID_CELL_SIZE * 0.25f) {
			minZ = Mathf.Max(minZ - 1, 2);
		}
		int rowMin = minZ;
		int rowMax = maxZ;
		// An empty previous-row range (min above max) keeps the first ring from reusing
		// m_tempCircleMinX/MaxX left behind by an earlier call.
		int prevRowMin = rowMin + 1;
		int prevRowMax = rowMax - 1;
		int ring = 0;
		bool changed;
		// Each pass handles one ring and adds one row above and one below. The loop ends after the
		// first ring in which no visited cell lies within outerRadius.
		do {
			changed = false;
			// Ring k reaches (0.75 + k) cells from position, compared squared: ring 0 reaches 28.8
			// units and ring 1 reaches 67.2.
			float ringSqrRadius = RESOURCEGRID_CELL_SIZE * (0.75f + (float)ring++);
			ringSqrRadius *= ringSqrRadius;
			for (int j = rowMin; j <= rowMax; j++) {
				// Rows at or below minZ are remapped so they run from minZ downward, while rows
				// above run upward. Every row is therefore taken near to far, and nearer terrain
				// raises the horizon first.
				int cellRow = (j > minZ) ? j : (minZ - j + rowMin);
				float cellZ = ((float)cellRow - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE;
				float deltaZ = cellZ - position.z;
				// The terrain height grid is indexed at coordinate / 16 + 540, clamped to 0..1080,
				// in rows 1081 entries wide.
				int heightZ = Mathf.Clamp(Mathf.RoundToInt(cellZ / 16f + 540f), 0, 1080);
				int leftX = minX;
				int rightX = maxX;
				// Rows handled in the previous ring resume one column beyond the outermost columns
				// already visited, so a column is normally visited only once across all rings.
				if (cellRow >= prevRowMin && cellRow <= prevRowMax) {
					leftX = Mathf.Min(leftX, this.m_tempCircleMinX[cellRow] - 1);
					rightX = Mathf.Max(rightX, this.m_tempCircleMaxX[cellRow] + 1);
				}
				// The left walk always tries its starting column, and tries further columns only
				// while they lie inside the current ring. leftX ends at the outermost visited
				// column, which is recorded for the next ring.
				for (int leftColumn = leftX; leftColumn >= 2; leftColumn--) {
					float cellX = ((float)leftColumn - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE;
					float deltaX = cellX - position.x;
					int heightX = Mathf.Clamp(Mathf.RoundToInt(cellX / 16f + 540f), 0, 1080);
					float sqrDistance = deltaZ * deltaZ + deltaX * deltaX;
					if (leftX == leftColumn || sqrDistance < ringSqrRadius) {
						if (sqrDistance < outerRadius * outerRadius) {
							float distance = Mathf.Sqrt(sqrDistance);
							float amount = (float)rate;
							ushort rawHeight = finalHeights[heightZ * 1081 + heightX];
							float height = 0.015625f * (float)rawHeight;
							// This is the slope of the terrain here as seen from position: height
							// difference over distance. Distance is held at least 1 so the center
							// cell does not divide by zero.
							float slope = (height - position.y) / Mathf.Max(1f, distance);
							// The direction is turned into a sector index taken modulo 256. The
							// cell covers a span of sectors that narrows with distance and is at
							// most 64 sectors on either side; the span wraps through & 255.
							float angle = Mathf.Atan2(deltaZ, deltaX) * 40.743664f;
							float angleRange = Mathf.Min(RESOURCEGRID_CELL_SIZE / Mathf.Max(1f, distance) * 20.371832f, 64f);
							int firstSector = Mathf.RoundToInt(angle - angleRange) & 255;
							int lastSector = Mathf.RoundToInt(angle + angleRange) & 255;
							float obstruction = 0f;
							float weightSum = 0f;
							for (int sector = firstSector; sector != (lastSector + 1 & 255); sector = (sector + 1 & 255)) {
								float sectorSlope = this.m_tempSectorSlopes[sector];
								float sectorDistance = this.m_tempSectorDistances[sector];
								// Obstruction is the weighted mean of how far each sector's
								// horizon slope exceeds this cell's slope. A horizon set farther
								// in front of this cell weighs more, up to one cell size. The
								// horizon is raised in every sector where this cell is steeper.
								float weight = Mathf.Clamp(distance - sectorDistance, 1f, RESOURCEGRID_CELL_SIZE);
								obstruction += (sectorSlope - slope) * weight;
								weightSum += weight;
								if (slope > sectorSlope) {
									this.m_tempSectorSlopes[sector] = slope;
									this.m_tempSectorDistances[sector] = distance;
								}
							}
							obstruction /= Mathf.Max(1f, weightSum);
							// The visibility factor is 1.5 / max(1, 20 × obstruction + 2.625) −
							// 0.5. At obstruction −0.08125 or below the factor is 1. At 0 it is
							// about 0.071. Above 0.01875 it is negative and nothing is added.
							amount *= 1.5f / Mathf.Max(1f, obstruction * 20f + 2.625f) - 0.5f;
							if (amount > 0f) {
								if (distance > innerRadius) {
									amount *= Mathf.Clamp01((outerRadius - distance) / (outerRadius - innerRadius));
								}
								int index = ((int)cellRow * RESOURCEGRID_RESOLUTION + leftColumn) * RESOURCE_COUNT + resourceIndex;
								this.AddResource(ref this.m_localTempResources[index], Mathf.RoundToInt(amount));
							}
							// changed counts every cell within outerRadius, including fully hidden
							// ones, so shadowed ground does not stop the rings from growing.
							changed = true;
						}
					}
					if (sqrDistance >= ringSqrRadius) {
						break;
					}
					leftX = leftColumn;
				}
				int rightColumn = rightX;
				while (rightColumn <= 253) {
					float cellX = ((float)rightColumn - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE;
					float deltaX = cellX - position.x;
					int heightX = Mathf.Clamp(Mathf.RoundToInt(cellX / 16f + 540f), 0, 1080);
					float sqrDistance = deltaZ * deltaZ + deltaX * deltaX;
					if (rightX == rightColumn || sqrDistance < ringSqrRadius) {
						// The right walk skips minX so the center column, already taken by the
						// left walk, is not added twice when the start box is one column wide.
						if (rightColumn != minX && sqrDistance < outerRadius * outerRadius) {
							float distance = Mathf.Sqrt(sqrDistance);
							float amount = (float)rate;
							ushort rawHeight = finalHeights[heightZ * 1081 + heightX];
							float height = 0.015625f * (float)rawHeight;
							float slope = (height - position.y) / Mathf.Max(1f, distance);
							float angle = Mathf.Atan2(deltaZ, deltaX) * 40.743664f;
							float angleRange = Mathf.Min(RESOURCEGRID_CELL_SIZE / Mathf.Max(1f, distance) * 20.371832f, 64f);
							int firstSector = Mathf.RoundToInt(angle - angleRange) & 255;
							int lastSector = Mathf.RoundToInt(angle + angleRange) & 255;
							float obstruction = 0f;
							float weightSum = 0f;
							for (int sector = firstSector; sector != (lastSector + 1 & 255); sector = (sector + 1 & 255)) {
								float sectorSlope = this.m_tempSectorSlopes[sector];
								float sectorDistance = this.m_tempSectorDistances[sector];
								float weight = Mathf.Clamp(distance - sectorDistance, 1f, RESOURCEGRID_CELL_SIZE);
								obstruction += (sectorSlope - slope) * weight;
								weightSum += weight;
								if (slope > sectorSlope) {
									this.m_tempSectorSlopes[sector] = slope;
									this.m_tempSectorDistances[sector] = distance;
								}
							}
							obstruction /= Mathf.Max(1f, weightSum);
							amount *= 1.5f / Mathf.Max(1f, obstruction * 20f + 2.625f) - 0.5f;
							if (amount > 0f) {
								if (distance > innerRadius) {
									amount *= Mathf.Clamp01((outerRadius - distance) / (outerRadius - innerRadius));
								}
								int index = ((int)cellRow * RESOURCEGRID_RESOLUTION + rightColumn) * RESOURCE_COUNT + resourceIndex;
								this.AddResource(ref this.m_localTempResources[index], Mathf.RoundToInt(amount));
							}
							changed = true;
						}
					}
					if (sqrDistance >= ringSqrRadius) {
						break;
					}
					rightX = rightColumn;
					rightColumn++;
				}
				// The outermost visited columns are stored so the next ring continues just beyond
				// them.
				this.m_tempCircleMinX[cellRow] = leftX;
				this.m_tempCircleMaxX[cellRow] = rightX;
			}
			prevRowMin = rowMin;
			prevRowMax = rowMax;
			// Rows grow by one per ring but stay within 2..253.
			if (rowMin > 2) {
				rowMin--;
			}
			if (rowMax < 253) {
				rowMax++;
			}
		}
		while (changed);
		return rate;
	}

	/// <summary>
	/// Adds a city-wide amount with no position, into m_globalTempResources. At the end of a full
	/// grid pass it becomes the final global, which CalculateLocalResources adds to every cell
	/// during the next pass. Returns rate.
	/// </summary>
	public int AddResource(ImmaterialResourceManager.Resource resource, int rate) {
		if (rate == 0) {
			return 0;
		}
		this.AddResource(ref this.m_globalTempResources[(int)resource], rate);
		return rate;
	}

	/// <summary>
	/// Selects which resource the overlay texture shows; None hides it. Only a different value
	/// rebuilds the shader mapping and, when a resource is shown, redraws the whole texture at
	/// once.
	/// </summary>
	public ImmaterialResourceManager.Resource ResourceMapVisible {
		get {
			return this.m_resourceMapVisible;
		}
		set {
			if (this.m_resourceMapVisible != value) {
				this.m_resourceMapVisible = value;
				this.UpdateResourceMapping();
			}
		}
	}

	/// <summary>
	/// Piecewise-linear map from rate to effect. Rates ≤ 0 give 0, rates up to middleRate rise
	/// linearly to middleEffect, rates up to maxRate move linearly to maxEffect, and anything
	/// beyond gives maxEffect. Integer division truncates. Example with (100, 500, 50, 100): rate
	/// 50 → 25, rate 300 → 50 + 50 × 200 / 400 = 75, rate 800 → 100. maxRate must exceed
	/// middleRate.
	/// </summary>
	public static int CalculateResourceEffect(int resourceRate, int middleRate, int maxRate, int middleEffect, int maxEffect) {
		if (resourceRate <= 0) {
			return 0;
		}
		if (resourceRate < middleRate) {
			return middleEffect * resourceRate / middleRate;
		}
		if (resourceRate < maxRate) {
			return middleEffect + (maxEffect - middleEffect) * (resourceRate - middleRate) / (maxRate - middleRate);
		}
		return maxEffect;
	}

	/// <summary>
	/// Turns one cell's temporary deposits into its final values. It adds the last pass's global
	/// amounts to every slot except Attractiveness and FirewatchCoverage, and derives land value
	/// and attractiveness from the others plus natural pollution, water and trees. It clamps all 26
	/// slots and reports ground data to the district. It writes target only where a value changed
	/// and returns whether any did.
	/// </summary>
	private static bool CalculateLocalResources(int x, int z, ushort[] buffer, int[] global, ushort[] target, int index) {
		int healthCare = (int)buffer[index] + global[0];
		int fireDepartment = (int)buffer[index + 1] + global[1];
		int policeDepartment = (int)buffer[index + 2] + global[2];
		int educationElementary = (int)buffer[index + 3] + global[3];
		int educationHighSchool = (int)buffer[index + 4] + global[4];
		int educationUniversity = (int)buffer[index + 5] + global[5];
		int deathCare = (int)buffer[index + 6] + global[6];
		int publicTransport = (int)buffer[index + 7] + global[7];
		int noisePollution = (int)buffer[index + 8] + global[8];
		int crimeRate = (int)buffer[index + 9] + global[9];
		int health = (int)buffer[index + 10] + global[10];
		int wellbeing = (int)buffer[index + 11] + global[11];
		int density = (int)buffer[index + 12] + global[12];
		int entertainment = (int)buffer[index + 13] + global[13];
		int landValue = (int)buffer[index + 14] + global[14];
		int attractiveness = (int)buffer[index + 15];
		int coverage = (int)buffer[index + 16] + global[16];
		int fireHazard = (int)buffer[index + 17] + global[17];
		int abandonment = (int)buffer[index + 18] + global[18];
		int cargoTransport = (int)buffer[index + 19] + global[19];
		int radioCoverage = (int)buffer[index + 20] + global[20];
		int firewatchCoverage = (int)buffer[index + 21];
		int earthquakeCoverage = (int)buffer[index + 22] + global[22];
		int disasterCoverage = (int)buffer[index + 23] + global[23];
		int tourCoverage = (int)buffer[index + 24] + global[24];
		int postService = (int)buffer[index + 25] + global[25];
		// A square four cells wide, centered on this cell's center, is sampled for pollution,
		// water and trees. Each result is multiplied by 100 and truncated.
		Rect area = new Rect(((float)x - 128f - 1.5f) * RESOURCEGRID_CELL_SIZE, ((float)z - 128f - 1.5f) * RESOURCEGRID_CELL_SIZE, RESOURCEGRID_CELL_SIZE * 4f, RESOURCEGRID_CELL_SIZE * 4f);
		float pollution;
		float water;
		float trees;
		Singleton<NaturalResourceManager>.instance.AveragePollutionAndWaterAndTrees(area, out pollution, out water, out trees);
		int groundPollution = (int)(pollution * 100f);
		int waterProximity = (int)(water * 100f);
		int treeDensity = (int)(trees * 100f);
		// For water readings from 34 to 98, water is re-sampled over a half-cell square at the
		// center and the smaller reading is kept, but not below 33. Example: coarse 60 and fine 20
		// give 33; coarse 60 and fine 80 keep 60.
		if (waterProximity > 33 && waterProximity < 99) {
			area = new Rect(((float)x - 128f + 0.25f) * RESOURCEGRID_CELL_SIZE, ((float)z - 128f + 0.25f) * RESOURCEGRID_CELL_SIZE, RESOURCEGRID_CELL_SIZE * 0.5f, RESOURCEGRID_CELL_SIZE * 0.5f);
			Singleton<NaturalResourceManager>.instance.AverageWater(area, out water);
			waterProximity = Mathf.Max(Mathf.Min(waterProximity, (int)(water * 100f)), 33);
		}
		// Fire service scales hazard down: hazard 100 with fire department 150 becomes 200 / 200 =
		// 1.
		fireHazard = fireHazard * 2 / (fireDepartment + 50);
		// Trees reduce noise in proportion, rounded: noise 80 with tree density 25 becomes (6000 +
		// 50) / 100 = 60.
		noisePollution = (noisePollution * (100 - treeDensity) + 50) / 100;
		// Crime, health and wellbeing arrive as sums weighted by density and are averaged here.
		// With no density they get neutral values. Density also adds coverage of 10 per unit, up
		// to 100.
		if (density == 0) {
			crimeRate = 0;
			health = 50;
			wellbeing = 50;
		} else {
			crimeRate /= density;
			health /= density;
			wellbeing /= density;
			coverage += Mathf.Min(density, 10) * 10;
		}
		// Cells outside the playable area, or within two cells of the grid edge, get no land value
		// and no attractiveness.
		bool outOfArea = Singleton<GameAreaManager>.instance.PointOutOfArea(VectorUtils.X_Y(area.center));
		outOfArea |= (x <= 1 || x >= 254 || z <= 1 || z >= 254);
		if (outOfArea) {
			landValue = 0;
			attractiveness = 0;
		} else {
			// Water's land-value effect peaks at 300 at proximity 33 and falls to 0 at 67. Ground
			// pollution then scales it by (32 − pollution) / 32. Example: water 50 gives 150,
			// pollution 16 makes it 150 × 16 >> 5 = 75, and pollution 32 or more gives 0.
			int waterEffect = CalculateResourceEffect(waterProximity, 33, 67, 300, 0) * Mathf.Max(0, 32 - groundPollution) >> 5;
			int treeEffect = CalculateResourceEffect(treeDensity, 10, 100, 0, 30);
			landValue += CalculateResourceEffect(healthCare, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(policeDepartment, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(fireDepartment, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(educationElementary, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(educationHighSchool, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(educationUniversity, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(deathCare, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(publicTransport, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(cargoTransport, 100, 500, 50, 100);
			landValue += CalculateResourceEffect(entertainment, 100, 500, 100, 200);
			landValue += CalculateResourceEffect(wellbeing, 60, 100, 0, 50);
			landValue += CalculateResourceEffect(health, 60, 100, 0, 50);
			landValue += CalculateResourceEffect(radioCoverage, 50, 100, 20, 25);
			landValue += CalculateResourceEffect(disasterCoverage, 50, 100, 20, 25);
			landValue += CalculateResourceEffect(firewatchCoverage, 100, 1000, 0, 25);
			landValue += CalculateResourceEffect(postService, 100, 200, 20, 30);
			landValue -= CalculateResourceEffect(100 - wellbeing, 60, 100, 0, 50);
			landValue -= CalculateResourceEffect(100 - health, 60, 100, 0, 50);
			landValue -= CalculateResourceEffect(groundPollution, 50, 255, 50, 100);
			landValue -= CalculateResourceEffect(noisePollution, 10, 100, 0, 100);
			landValue -= CalculateResourceEffect(crimeRate, 10, 100, 0, 100);
			landValue -= CalculateResourceEffect(fireHazard, 50, 100, 10, 50);
			landValue -= CalculateResourceEffect(abandonment, 15, 50, 100, 200);
			landValue += waterEffect;
			// The cell's own land value deposit and all effects are divided by 10 together, and a
			// negative result clamps to 0 below.
			landValue /= 10;
			// Attractiveness gains up to 25 from water (a water effect of 300 gives 25) and up to
			// 30 from trees.
			attractiveness += waterEffect * 25 / 300;
			attractiveness += treeEffect;
		}
		// Clamping makes every value fit a ushort slot, and negative results become 0.
		healthCare = Mathf.Clamp(healthCare, 0, 65535);
		fireDepartment = Mathf.Clamp(fireDepartment, 0, 65535);
		policeDepartment = Mathf.Clamp(policeDepartment, 0, 65535);
		educationElementary = Mathf.Clamp(educationElementary, 0, 65535);
		educationHighSchool = Mathf.Clamp(educationHighSchool, 0, 65535);
		educationUniversity = Mathf.Clamp(educationUniversity, 0, 65535);
		deathCare = Mathf.Clamp(deathCare, 0, 65535);
		publicTransport = Mathf.Clamp(publicTransport, 0, 65535);
		noisePollution = Mathf.Clamp(noisePollution, 0, 65535);
		crimeRate = Mathf.Clamp(crimeRate, 0, 65535);
		health = Mathf.Clamp(health, 0, 65535);
		wellbeing = Mathf.Clamp(wellbeing, 0, 65535);
		density = Mathf.Clamp(density, 0, 65535);
		entertainment = Mathf.Clamp(entertainment, 0, 65535);
		landValue = Mathf.Clamp(landValue, 0, 65535);
		attractiveness = Mathf.Clamp(attractiveness, 0, 65535);
		coverage = Mathf.Clamp(coverage, 0, 65535);
		fireHazard = Mathf.Clamp(fireHazard, 0, 65535);
		abandonment = Mathf.Clamp(abandonment, 0, 65535);
		cargoTransport = Mathf.Clamp(cargoTransport, 0, 65535);
		radioCoverage = Mathf.Clamp(radioCoverage, 0, 65535);
		firewatchCoverage = Mathf.Clamp(firewatchCoverage, 0, 65535);
		earthquakeCoverage = Mathf.Clamp(earthquakeCoverage, 0, 65535);
		disasterCoverage = Mathf.Clamp(disasterCoverage, 0, 65535);
		tourCoverage = Mathf.Clamp(tourCoverage, 0, 65535);
		postService = Mathf.Clamp(postService, 0, 65535);
		DistrictManager districtManager = Singleton<DistrictManager>.instance;
		// The district is looked up at doubled grid coordinates. It receives this cell's land
		// value, pollution and coverage on every evaluation, whether or not anything changed.
		byte district = districtManager.GetDistrict(x * 2, z * 2);
		districtManager.m_districts.m_buffer[(int)district].AddGroundData(landValue, groundPollution, coverage);
		// Each slot is written only when its value differs, so the return value reports real
		// change; the order of the writes does not matter.
		bool modified = false;
		if (healthCare != (int)target[index]) {
			target[index] = (ushort)healthCare;
			modified = true;
		}
		if (fireDepartment != (int)target[index + 1]) {
			target[index + 1] = (ushort)fireDepartment;
			modified = true;
		}
		if (policeDepartment != (int)target[index + 2]) {
			target[index + 2] = (ushort)policeDepartment;
			modified = true;
		}
		if (educationElementary != (int)target[index + 3]) {
			target[index + 3] = (ushort)educationElementary;
			modified = true;
		}
		if (educationHighSchool != (int)target[index + 4]) {
			target[index + 4] = (ushort)educationHighSchool;
			modified = true;
		}
		if (educationUniversity != (int)target[index + 5]) {
			target[index + 5] = (ushort)educationUniversity;
			modified = true;
		}
		if (deathCare != (int)target[index + 6]) {
			target[index + 6] = (ushort)deathCare;
			modified = true;
		}
		if (postService != (int)target[index + 25]) {
			target[index + 25] = (ushort)postService;
			modified = true;
		}
		if (publicTransport != (int)target[index + 7]) {
			target[index + 7] = (ushort)publicTransport;
			modified = true;
		}
		if (noisePollution != (int)target[index + 8]) {
			target[index + 8] = (ushort)noisePollution;
			modified = true;
		}
		if (crimeRate != (int)target[index + 9]) {
			target[index + 9] = (ushort)crimeRate;
			modified = true;
		}
		if (health != (int)target[index + 10]) {
			target[index + 10] = (ushort)health;
			modified = true;
		}
		if (wellbeing != (int)target[index + 11]) {
			target[index + 11] = (ushort)wellbeing;
			modified = true;
		}
		if (density != (int)target[index + 12]) {
			target[index + 12] = (ushort)density;
			modified = true;
		}
		if (entertainment != (int)target[index + 13]) {
			target[index + 13] = (ushort)entertainment;
			modified = true;
		}
		if (landValue != (int)target[index + 14]) {
			target[index + 14] = (ushort)landValue;
			modified = true;
		}
		if (attractiveness != (int)target[index + 15]) {
			target[index + 15] = (ushort)attractiveness;
			modified = true;
		}
		if (coverage != (int)target[index + 16]) {
			target[index + 16] = (ushort)coverage;
			modified = true;
		}
		if (fireHazard != (int)target[index + 17]) {
			target[index + 17] = (ushort)fireHazard;
			modified = true;
		}
		if (abandonment != (int)target[index + 18]) {
			target[index + 18] = (ushort)abandonment;
			modified = true;
		}
		if (cargoTransport != (int)target[index + 19]) {
			target[index + 19] = (ushort)cargoTransport;
			modified = true;
		}
		if (radioCoverage != (int)target[index + 20]) {
			target[index + 20] = (ushort)radioCoverage;
			modified = true;
		}
		if (firewatchCoverage != (int)target[index + 21]) {
			target[index + 21] = (ushort)firewatchCoverage;
			modified = true;
		}
		if (earthquakeCoverage != (int)target[index + 22]) {
			target[index + 22] = (ushort)earthquakeCoverage;
			modified = true;
		}
		if (disasterCoverage != (int)target[index + 23]) {
			target[index + 23] = (ushort)disasterCoverage;
			modified = true;
		}
		if (tourCoverage != (int)target[index + 24]) {
			target[index + 24] = (ushort)tourCoverage;
			modified = true;
		}
		return modified;
	}

	/// <summary>
	/// Finalizes the city totals after a full pass. Coverage, FirewatchCoverage and
	/// EarthquakeCoverage keep their plain sums. Every other resource becomes a coverage-weighted
	/// average, sum(value × coverage) / sum(coverage). With zero total coverage, Health and
	/// Wellbeing become 50, Attractiveness keeps its plain sum and the rest become 0. Example:
	/// cells with coverage 10 and 30 holding 100 and 20 give (1000 + 600) / 40 = 40.
	/// </summary>
	private static void CalculateTotalResources(int[] buffer, long[] bufferMul, int[] target) {
		int coverage = buffer[(int)ImmaterialResourceManager.Resource.Coverage];
		for (int i = 0; i < RESOURCE_COUNT; i++) {
			int value = buffer[i];
			if (i != (int)ImmaterialResourceManager.Resource.Coverage && i != (int)ImmaterialResourceManager.Resource.FirewatchCoverage && i != (int)ImmaterialResourceManager.Resource.EarthquakeCoverage) {
				if (coverage != 0) {
					value = (int)(bufferMul[i] / (long)coverage);
				} else if (i == (int)ImmaterialResourceManager.Resource.Health || i == (int)ImmaterialResourceManager.Resource.Wellbeing) {
					value = 50;
				} else if (i != (int)ImmaterialResourceManager.Resource.Attractiveness) {
					value = 0;
				}
			}
			// Negative results clamp to 0.
			target[i] = Mathf.Clamp(value, 0, int.MaxValue);
		}
	}

	/// <summary>
	/// Reads the final value of the cell holding position and the city total. Off-grid positions
	/// clamp to the edge cells 0..255, unlike the 2..253 range used when adding. The literals 256
	/// and 26 equal the grid resolution and the resource count.
	/// </summary>
	public void CheckResource(ImmaterialResourceManager.Resource resource, Vector3 position, out int local, out int total) {
		int x = Mathf.Clamp((int)(position.x / ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(position.z / ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		int index = (z * 256 + x) * 26 + (int)resource;
		local = (int)this.m_localFinalResources[index];
		total = this.m_totalFinalResources[(int)resource];
	}

	/// <summary>
	/// Uses the same cell lookup as CheckResource, without the total.
	/// </summary>
	public void CheckLocalResource(ImmaterialResourceManager.Resource resource, Vector3 position, out int local) {
		int x = Mathf.Clamp((int)(position.x / ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(position.z / ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		int index = (z * 256 + x) * 26 + (int)resource;
		local = (int)this.m_localFinalResources[index];
	}

	/// <summary>
	/// Averages final values over the same disc shape used by AddResource. Cells in the falloff add
	/// value * f to the sum and f to the weight. If no cell is in range, the result is 0.
	/// </summary>
	public void CheckLocalResource(ImmaterialResourceManager.Resource resource, Vector3 position, float radius, out int local) {
		float innerRadius = Mathf.Max(0f, Mathf.Min(radius, RESOURCEGRID_CELL_SIZE * 0.5f));
		float outerRadius = Mathf.Max(RESOURCEGRID_CELL_SIZE, radius + RESOURCEGRID_CELL_SIZE * 0.5f);
		int resourceIndex = (int)resource;
		// Scans the same cell box and disc as AddResource, so a query with a given radius sees the
		// cells that a source of that radius deposits into.
		int minX = Mathf.Max((int)((position.x - radius) / RESOURCEGRID_CELL_SIZE + 128f), 2);
		int minZ = Mathf.Max((int)((position.z - radius) / RESOURCEGRID_CELL_SIZE + 128f), 2);
		int maxX = Mathf.Min((int)((position.x + radius) / RESOURCEGRID_CELL_SIZE + 128f), 253);
		int maxZ = Mathf.Min((int)((position.z + radius) / RESOURCEGRID_CELL_SIZE + 128f), 253);
		float total = 0f;
		float weight = 0f;
		for (int z = minZ; z <= maxZ; z++) {
			float deltaZ = ((float)z - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE - position.z;
			for (int x = minX; x <= maxX; x++) {
				float deltaX = ((float)x - 128f + 0.5f) * RESOURCEGRID_CELL_SIZE - position.x;
				float sqrDistance = deltaZ * deltaZ + deltaX * deltaX;
				if (sqrDistance < outerRadius * outerRadius) {
					int index = (z * RESOURCEGRID_RESOLUTION + x) * RESOURCE_COUNT + resourceIndex;
					int value = (int)this.m_localFinalResources[index];
					if (sqrDistance > innerRadius * innerRadius) {
						float factor = Mathf.Clamp01((outerRadius - Mathf.Sqrt(sqrDistance)) / (outerRadius - innerRadius));
						total += (float)value * factor;
						weight += factor;
					} else {
						total += (float)value;
						weight += 1f;
					}
				}
			}
		}
		if (weight != 0f) {
			total /= weight;
		}
		local = Mathf.RoundToInt(total);
	}

	/// <summary>
	/// Returns the live final array itself plus the base index of the cell; the caller reads index
	/// + (int)resource. The values change as rows are reprocessed.
	/// </summary>
	public void CheckLocalResources(Vector3 position, out ushort[] resources, out int index) {
		int x = Mathf.Clamp((int)(position.x / ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		int z = Mathf.Clamp((int)(position.z / ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE + 128f), 0, 255);
		index = (z * 256 + x) * 26;
		resources = this.m_localFinalResources;
	}

	/// <summary>
	/// These are the global amounts from the last completed pass, the same ones added to every
	/// cell.
	/// </summary>
	public void CheckGlobalResource(ImmaterialResourceManager.Resource resource, out int global) {
		global = this.m_globalFinalResources[(int)resource];
	}

	public void CheckTotalResource(ImmaterialResourceManager.Resource resource, out int total) {
		total = this.m_totalFinalResources[(int)resource];
	}

	/// <summary>
	/// Redraws the overlay at most once per frame. It runs only after loading completes, only while
	/// a resource is shown and only when some row is dirty. The flag is cleared before redrawing,
	/// so a row marked during the redraw sets it again for the next frame.
	/// </summary>
	private void LateUpdate() {
		if (!Singleton<LoadingManager>.instance.m_loadingComplete) {
			return;
		}
		if (this.m_resourceMapVisible != ImmaterialResourceManager.Resource.None && this.m_modified) {
			this.m_modified = false;
			this.UpdateTexture();
		}
	}

	/// <summary>
	/// For each dirty row, the column span is taken and reset under the lock, and those texels are
	/// redrawn without it. Each texel is a 3 × 3 weighted sum of the shown resource, with weights
	/// 5/7/5, 7/14/7, 5/7/5 totalling 62. The sum is turned into an intensity with a square root
	/// and clamped to 0..1. Apply uploads all changes at the end.
	/// </summary>
	private void UpdateTexture() {
		for (int i = 0; i < RESOURCEGRID_RESOLUTION; i++) {
			if (this.m_modifiedX2[i] >= this.m_modifiedX1[i]) {
				// Spins until the lock on the final array is taken, retrying after each timeout;
				// the same lock guards the spans in AreaModified.
				while (!Monitor.TryEnter(this.m_localFinalResources, SimulationManager.SYNCHRONIZE_TIMEOUT)) {
				}
				int maxX;
				int minX;
				try {
					minX = this.m_modifiedX1[i];
					maxX = this.m_modifiedX2[i];
					// 10000 / −10000 is the empty span, so the next Min/Max in AreaModified
					// replaces it with the real range.
					this.m_modifiedX1[i] = 10000;
					this.m_modifiedX2[i] = -10000;
				} finally {
					Monitor.Exit(this.m_localFinalResources);
				}
				for (int j = minX; j <= maxX; j++) {
					int amount = 0;
					this.AddLocalResource(j - 1, i - 1, 5, ref amount);
					this.AddLocalResource(j, i - 1, 7, ref amount);
					this.AddLocalResource(j + 1, i - 1, 5, ref amount);
					this.AddLocalResource(j - 1, i, 7, ref amount);
					this.AddLocalResource(j, i, 14, ref amount);
					this.AddLocalResource(j + 1, i, 7, ref amount);
					this.AddLocalResource(j - 1, i + 1, 5, ref amount);
					this.AddLocalResource(j, i + 1, 7, ref amount);
					this.AddLocalResource(j + 1, i + 1, 5, ref amount);
					float intensity = Mathf.Clamp01(Mathf.Sqrt((float)amount * 0.00016129033f));
					Color color;
					color.r = intensity;
					color.g = intensity;
					color.b = intensity;
					color.a = intensity;
					this.m_resourceTexture.SetPixel(j, i, color);
				}
			}
		}
		this.m_resourceTexture.Apply();
	}

	/// <summary>
	/// Neighbor coordinates are clamped, so texels on the grid edge reuse the edge cell in place of
	/// missing neighbors.
	/// </summary>
	private void AddLocalResource(int x, int z, int multiplier, ref int amount) {
		x = Mathf.Clamp(x, 0, 255);
		z = Mathf.Clamp(z, 0, 255);
		int index = (z * 256 + x) * 26 + (int)this.m_resourceMapVisible;
		amount += (int)this.m_localFinalResources[index] * multiplier;
	}

	/// <summary>
	/// Marks cells for a texture redraw. The rectangle grows by one cell on every side because each
	/// texel also reads its eight neighbors. The spans are merged per row under the lock.
	/// </summary>
	public void AreaModified(int minX, int minZ, int maxX, int maxZ) {
		minX = Mathf.Max(0, minX - 1);
		minZ = Mathf.Max(0, minZ - 1);
		maxX = Mathf.Min(255, maxX + 1);
		maxZ = Mathf.Min(255, maxZ + 1);
		while (!Monitor.TryEnter(this.m_localFinalResources, SimulationManager.SYNCHRONIZE_TIMEOUT)) {
		}
		try {
			for (int i = minZ; i <= maxZ; i++) {
				this.m_modifiedX1[i] = Mathf.Min(this.m_modifiedX1[i], minX);
				this.m_modifiedX2[i] = Mathf.Max(this.m_modifiedX2[i], maxX);
			}
			this.m_modified = true;
		} finally {
			Monitor.Exit(this.m_localFinalResources);
		}
	}

	/// <summary>
	/// For positive rates the sum saturates at 65535, the largest value a slot holds.
	/// </summary>
	private void AddResource(ref ushort buffer, int rate) {
		buffer = (ushort)Mathf.Min((int)buffer + rate, 65535);
	}

	private void AddResource(ref int buffer, int rate) {
		buffer = Mathf.Min(buffer + rate, int.MaxValue);
	}

	/// <summary>
	/// Allocates 65536 cells × 26 slots for the temporary and final grids, plus the 26-entry city
	/// arrays and the 256-entry scratch arrays. It also creates the heap and map used by
	/// AddParkResource, and a 256 × 256 single-channel linear texture bound globally for shaders.
	/// </summary>
	protected override void Awake() {
		base.Awake();
		this.m_localFinalResources = new ushort[65536 * ImmaterialResourceManager.RESOURCE_COUNT];
		this.m_localTempResources = new ushort[65536 * ImmaterialResourceManager.RESOURCE_COUNT];
		this.m_globalFinalResources = new int[ImmaterialResourceManager.RESOURCE_COUNT];
		this.m_globalTempResources = new int[ImmaterialResourceManager.RESOURCE_COUNT];
		this.m_totalFinalResources = new int[ImmaterialResourceManager.RESOURCE_COUNT];
		this.m_totalTempResources = new int[ImmaterialResourceManager.RESOURCE_COUNT];
		this.m_totalTempResourcesMul = new long[ImmaterialResourceManager.RESOURCE_COUNT];
		this.m_tempCircleMinX = new int[ImmaterialResourceManager.RESOURCEGRID_RESOLUTION];
		this.m_tempCircleMaxX = new int[ImmaterialResourceManager.RESOURCEGRID_RESOLUTION];
		this.m_tempSectorSlopes = new float[ImmaterialResourceManager.RESOURCEGRID_RESOLUTION];
		this.m_tempSectorDistances = new float[ImmaterialResourceManager.RESOURCEGRID_RESOLUTION];
		this.m_tempAreaQueue = new MinHeap<ImmaterialResourceManager.AreaQueueItem>(new ImmaterialResourceManager.AreaQueueItemComparer());
		this.m_tempAreaCost = new Dictionary<ImmaterialResourceManager.CellLocation, int>();
		this.m_resourceMapVisible = ImmaterialResourceManager.Resource.None;
		this.m_resourceTexture = new Texture2D(ImmaterialResourceManager.RESOURCEGRID_RESOLUTION, ImmaterialResourceManager.RESOURCEGRID_RESOLUTION, TextureFormat.Alpha8, false, true);
		this.m_resourceTexture.wrapMode = TextureWrapMode.Clamp;
		Shader.SetGlobalTexture("_ImmaterialResources", this.m_resourceTexture);
		// This call runs before the span arrays exist. It reaches AreaModified only when a
		// resource is shown, and m_resourceMapVisible is None at this point.
		this.UpdateResourceMapping();
		this.m_modifiedX1 = new int[ImmaterialResourceManager.RESOURCEGRID_RESOLUTION];
		this.m_modifiedX2 = new int[ImmaterialResourceManager.RESOURCEGRID_RESOLUTION];
		// Every row starts fully dirty, so the first redraw covers the whole texture.
		for (int i = 0; i < ImmaterialResourceManager.RESOURCEGRID_RESOLUTION; i++) {
			this.m_modifiedX1[i] = 0;
			this.m_modifiedX2[i] = 255;
		}
		this.m_modified = true;
	}

	private void OnDestroy() {
		if (this.m_resourceTexture != null) {
			UnityEngine.Object.Destroy(this.m_resourceTexture);
			this.m_resourceTexture = null;
		}
	}

	/// <summary>
	/// The mapping's z component is 1 / (256 × 38.4), the reciprocal of the grid's world width.
	/// Showing a resource marks and redraws the whole grid, enables the overlay keyword and sets
	/// the color from m_properties by resource index; None disables the keyword.
	/// </summary>
	private void UpdateResourceMapping() {
		Vector4 mapping;
		mapping.x = 0.5f;
		mapping.y = 0.5f;
		mapping.z = 1f / ((float)ImmaterialResourceManager.RESOURCEGRID_RESOLUTION * ImmaterialResourceManager.RESOURCEGRID_CELL_SIZE);
		mapping.w = 0.25f;
		Shader.SetGlobalVector("_ImmaterialResourceMapping", mapping);
		if (this.m_resourceMapVisible != ImmaterialResourceManager.Resource.None) {
			this.AreaModified(0, 0, 255, 255);
			this.UpdateTexture();
			Shader.EnableKeyword("RESOURCE_OVERLAY_IMMATERIAL");
			Shader.SetGlobalColor("_ImmaterialResourceColor", this.m_properties.m_resourceColors[(int)this.m_resourceMapVisible].linear);
		} else {
			Shader.DisableKeyword("RESOURCE_OVERLAY_IMMATERIAL");
		}
	}

	/// <summary>
	/// Processes one grid row per simulation frame. The low 8 bits of the frame index pick the row,
	/// and firstX/lastX work out to 0 and 255. Example: frame 1034 is step 10, which handles all of
	/// row 10, and 256 frames cover the grid. Substeps 0 and 1000 do nothing.
	/// </summary>
	protected override void SimulationStepImpl(int subStep) {
		if (subStep == 0 || subStep == 1000) {
			return;
		}
		uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		int step = (int)currentFrameIndex & 255;
		int row = step * ImmaterialResourceManager.RESOURCEGRID_RESOLUTION >> 8;
		int firstX = (step * ImmaterialResourceManager.RESOURCEGRID_RESOLUTION * ImmaterialResourceManager.RESOURCEGRID_RESOLUTION >> 8) & 255;
		int lastX = (((step + 1) * ImmaterialResourceManager.RESOURCEGRID_RESOLUTION * ImmaterialResourceManager.RESOURCEGRID_RESOLUTION >> 8) - 1) & 255;
		int minModifiedX = -1;
		int maxModifiedX = -1;
		for (int i = firstX; i <= lastX; i++) {
			int index = (row * ImmaterialResourceManager.RESOURCEGRID_RESOLUTION + i) * ImmaterialResourceManager.RESOURCE_COUNT;
			if (ImmaterialResourceManager.CalculateLocalResources(i, row, this.m_localTempResources, this.m_globalFinalResources, this.m_localFinalResources, index)) {
				if (minModifiedX == -1) {
					minModifiedX = i;
				}
				maxModifiedX = i;
			}
			// Coverage (slot 16) weights every resource for the coverage-weighted totals.
			int coverage = (int)this.m_localFinalResources[index + 16];
			for (int j = 0; j < ImmaterialResourceManager.RESOURCE_COUNT; j++) {
				int value = (int)this.m_localFinalResources[index + j];
				this.m_totalTempResources[j] += value;
				this.m_totalTempResourcesMul[j] += (long)(value * coverage);
				// Deposits are consumed here: each temporary slot is zeroed, so sources must add
				// again every pass or their effect is gone the next time the row is processed.
				this.m_localTempResources[index + j] = 0;
			}
		}
		// After the last row, totals are finalized and this pass's globals become the finals used
		// by the next pass. The accumulators restart, and each total is written to the
		// ImmaterialResource statistic.
		if (step == 255) {
			ImmaterialResourceManager.CalculateTotalResources(this.m_totalTempResources, this.m_totalTempResourcesMul, this.m_totalFinalResources);
			StatisticsManager statisticsManager = Singleton<StatisticsManager>.instance;
			StatisticBase statisticBase = statisticsManager.Acquire<StatisticArray>(StatisticType.ImmaterialResource);
			for (int k = 0; k < ImmaterialResourceManager.RESOURCE_COUNT; k++) {
				this.m_globalFinalResources[k] = this.m_globalTempResources[k];
				this.m_globalTempResources[k] = 0;
				this.m_totalTempResources[k] = 0;
				this.m_totalTempResourcesMul[k] = 0L;
				statisticBase.Acquire<StatisticInt32>(k, ImmaterialResourceManager.RESOURCE_COUNT).Set(this.m_totalFinalResources[k]);
			}
		}
		// Only the span of changed columns in this row is marked for redraw.
		if (minModifiedX != -1) {
			this.AreaModified(minModifiedX, row, maxModifiedX, row);
		}
	}

	/// <summary>
	/// Registers Data so the arrays are saved and loaded with the simulation.
	/// </summary>
	public override void GetData(FastList<IDataContainer> data) {
		base.GetData(data);
		data.Add(new ImmaterialResourceManager.Data());
	}

	string ISimulationManager.GetName() {
		return this.GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler() {
		return this.GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep) {
		this.SimulationStep(subStep);
	}

	/// <summary>
	/// These are world units per cell; with 256 cells the grid spans 9830.4 units, and cell 128
	/// starts at world 0.
	/// </summary>
	public const float RESOURCEGRID_CELL_SIZE = 38.4f;

	public const int RESOURCEGRID_RESOLUTION = 256;

	/// <summary>
	/// This is the number of slots per cell; it must match Resource values 0..25 and the per-slot
	/// code in CalculateLocalResources.
	/// </summary>
	public const int RESOURCE_COUNT = 26;

	/// <summary>
	/// Holds the values published per cell, read by the Check methods and the overlay; it is also
	/// the lock object for the dirty spans.
	/// </summary>
	private ushort[] m_localFinalResources;

	/// <summary>
	/// Holds per-cell deposits from the Add methods, consumed and zeroed row by row.
	/// </summary>
	private ushort[] m_localTempResources;

	private Texture2D m_resourceTexture;

	/// <summary>
	/// Holds the global amounts from the last full pass, added to every cell.
	/// </summary>
	private int[] m_globalFinalResources;

	/// <summary>
	/// Holds the global amounts collected during the current pass.
	/// </summary>
	private int[] m_globalTempResources;

	/// <summary>
	/// Holds the city totals from the last full pass.
	/// </summary>
	private int[] m_totalFinalResources;

	/// <summary>
	/// Holds the running sums of the final values for the current pass.
	/// </summary>
	private int[] m_totalTempResources;

	/// <summary>
	/// Holds the running sums of value × coverage for the current pass; CalculateTotalResources
	/// divides these by total coverage.
	/// </summary>
	private long[] m_totalTempResourcesMul;

	/// <summary>
	/// Holds the dirty column span per row for the overlay; a row is clean when X2 &lt; X1.
	/// </summary>
	private int[] m_modifiedX1;

	private int[] m_modifiedX2;

	/// <summary>
	/// Set whenever a row is marked dirty; LateUpdate clears it.
	/// </summary>
	private bool m_modified;

	/// <summary>
	/// Holds, per row, the outermost columns visited by the previous ring in AddObstructedResource.
	/// </summary>
	private int[] m_tempCircleMinX;

	private int[] m_tempCircleMaxX;

	/// <summary>
	/// Holds the horizon for AddObstructedResource: the steepest slope seen in each of 256 sectors.
	/// </summary>
	private float[] m_tempSectorSlopes;

	/// <summary>
	/// Holds the distance at which each sector's steepest slope was seen.
	/// </summary>
	private float[] m_tempSectorDistances;

	/// <summary>
	/// Serves as the best-first queue for AddParkResource.
	/// </summary>
	private MinHeap<ImmaterialResourceManager.AreaQueueItem> m_tempAreaQueue;

	/// <summary>
	/// Holds the best known cost per cell for AddParkResource.
	/// </summary>
	private Dictionary<ImmaterialResourceManager.CellLocation, int> m_tempAreaCost;

	private ImmaterialResourceManager.Resource m_resourceMapVisible = ImmaterialResourceManager.Resource.None;

	/// <summary>
	/// Serves as the grid cell key; a byte holds either coordinate because the grid is 256 wide.
	/// </summary>
	private struct CellLocation {
		public byte m_x;

		public byte m_z;
	}

	/// <summary>
	/// m_source is the cell that the cost is measured from: the start cell or the last park cell
	/// reached.
	/// </summary>
	private struct AreaQueueItem {
		public int m_cost;

		public ImmaterialResourceManager.CellLocation m_location;

		public ImmaterialResourceManager.CellLocation m_source;
	}

	/// <summary>
	/// Orders items by ascending cost so the min-heap yields the cheapest first; equal costs
	/// compare equal.
	/// </summary>
	private class AreaQueueItemComparer : Comparer<ImmaterialResourceManager.AreaQueueItem> {
		public override int Compare(ImmaterialResourceManager.AreaQueueItem x, ImmaterialResourceManager.AreaQueueItem y) {
			if (x.m_cost < y.m_cost) {
				return -1;
			}
			if (x.m_cost > y.m_cost) {
				return 1;
			}
			return 0;
		}
	}

	/// <summary>
	/// Serves as the save container. Serialize writes the final and temporary grids with all 26
	/// slots per cell, then five interleaved values per resource. Deserialize must read in the same
	/// order.
	/// </summary>
	public class Data : IDataContainer {
		public void Serialize(DataSerializer s) {
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "ImmaterialResourceManager");
			ImmaterialResourceManager instance = Singleton<ImmaterialResourceManager>.instance;
			ushort[] localFinalResources = instance.m_localFinalResources;
			int finalLength = localFinalResources.Length;
			EncodedArray.UShort finalArray = EncodedArray.UShort.BeginWrite(s);
			for (int i = 0; i < finalLength; i++) {
				finalArray.Write(localFinalResources[i]);
			}
			finalArray.EndWrite();
			ushort[] localTempResources = instance.m_localTempResources;
			int tempLength = localTempResources.Length;
			EncodedArray.UShort tempArray = EncodedArray.UShort.BeginWrite(s);
			for (int j = 0; j < tempLength; j++) {
				tempArray.Write(localTempResources[j]);
			}
			tempArray.EndWrite();
			int[] totalFinalResources = instance.m_totalFinalResources;
			int[] totalTempResources = instance.m_totalTempResources;
			long[] totalTempResourcesMul = instance.m_totalTempResourcesMul;
			int[] globalFinalResources = instance.m_globalFinalResources;
			int[] globalTempResources = instance.m_globalTempResources;
			int count = totalFinalResources.Length;
			// Per resource it writes the total, the temporary total, the weighted sum as 64 bits,
			// the final global and the temporary global.
			for (int k = 0; k < count; k++) {
				s.WriteInt32(totalFinalResources[k]);
				s.WriteInt32(totalTempResources[k]);
				s.WriteLong64(totalTempResourcesMul[k]);
				s.WriteInt32(globalFinalResources[k]);
				s.WriteInt32(globalTempResources[k]);
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "ImmaterialResourceManager");
		}

		public void Deserialize(DataSerializer s) {
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "ImmaterialResourceManager");
			ImmaterialResourceManager instance = Singleton<ImmaterialResourceManager>.instance;
			// count is how many slots per cell and per city array the stream holds. Streams below
			// each listed version threshold hold fewer, and the missing slots are zeroed.
			int count = RESOURCE_COUNT;
			if (s.version < 112u) {
				count = 17;
			} else if (s.version < 133u) {
				count = 18;
			} else if (s.version < 136u) {
				count = 19;
			} else if (s.version < 267u) {
				count = 20;
			} else if (s.version < 268u) {
				count = 21;
			} else if (s.version < 285u) {
				count = 22;
			} else if (s.version < 305u) {
				count = 23;
			} else if (s.version < 110004u) {
				count = 24;
			} else if (s.version < 111013u) {
				count = 25;
			}
			int cellCount = RESOURCEGRID_RESOLUTION * RESOURCEGRID_RESOLUTION;
			ushort[] localFinalResources = instance.m_localFinalResources;
			EncodedArray.UShort finalArray = EncodedArray.UShort.BeginRead(s);
			// Stored values are packed count per cell, so each cell's stored slots are read and
			// the rest of its 26 slots are set to 0.
			for (int i = 0; i < cellCount; i++) {
				int offset = i * RESOURCE_COUNT;
				for (int j = 0; j < count; j++) {
					localFinalResources[offset + j] = finalArray.Read();
				}
				for (int k = count; k < RESOURCE_COUNT; k++) {
					localFinalResources[offset + k] = 0;
				}
			}
			finalArray.EndRead();
			ushort[] localTempResources = instance.m_localTempResources;
			EncodedArray.UShort tempArray = EncodedArray.UShort.BeginRead(s);
			for (int i = 0; i < cellCount; i++) {
				int offset = i * RESOURCE_COUNT;
				for (int j = 0; j < count; j++) {
					localTempResources[offset + j] = tempArray.Read();
				}
				for (int k = count; k < RESOURCE_COUNT; k++) {
					localTempResources[offset + k] = 0;
				}
			}
			tempArray.EndRead();
			int[] totalFinalResources = instance.m_totalFinalResources;
			int[] totalTempResources = instance.m_totalTempResources;
			long[] totalTempResourcesMul = instance.m_totalTempResourcesMul;
			int[] globalFinalResources = instance.m_globalFinalResources;
			int[] globalTempResources = instance.m_globalTempResources;
			// The city arrays come in three layouts: a 64-bit weighted sum from version 242, a
			// 32-bit weighted sum with globals from 147, or no globals at all, in which case
			// globals are zeroed.
			if (s.version >= 242u) {
				for (int i = 0; i < count; i++) {
					totalFinalResources[i] = s.ReadInt32();
					totalTempResources[i] = s.ReadInt32();
					totalTempResourcesMul[i] = s.ReadLong64();
					globalFinalResources[i] = s.ReadInt32();
					globalTempResources[i] = s.ReadInt32();
				}
			} else if (s.version >= 147u) {
				for (int i = 0; i < count; i++) {
					totalFinalResources[i] = s.ReadInt32();
					totalTempResources[i] = s.ReadInt32();
					totalTempResourcesMul[i] = s.ReadInt32();
					globalFinalResources[i] = s.ReadInt32();
					globalTempResources[i] = s.ReadInt32();
				}
			} else {
				for (int i = 0; i < count; i++) {
					totalFinalResources[i] = s.ReadInt32();
					totalTempResources[i] = s.ReadInt32();
					totalTempResourcesMul[i] = s.ReadInt32();
					globalFinalResources[i] = 0;
					globalTempResources[i] = 0;
				}
			}
			for (int i = count; i < RESOURCE_COUNT; i++) {
				totalFinalResources[i] = 0;
				totalTempResources[i] = 0;
				totalTempResourcesMul[i] = 0L;
				globalFinalResources[i] = 0;
				globalTempResources[i] = 0;
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "ImmaterialResourceManager");
		}

		public void AfterDeserialize(DataSerializer s) {
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "ImmaterialResourceManager");
			ImmaterialResourceManager instance = Singleton<ImmaterialResourceManager>.instance;
			// Marks the whole loaded grid dirty so the overlay is fully redrawn.
			instance.AreaModified(0, 0, 255, 255);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "ImmaterialResourceManager");
		}
	}

	/// <summary>
	/// Values 0..25 are the per-cell slot offsets and the stored order, so inserting or reordering
	/// values would shift saved data and the offsets in CalculateLocalResources. None (255) means
	/// no overlay and is not a slot.
	/// </summary>
	public enum Resource {
		HealthCare,
		FireDepartment,
		PoliceDepartment,
		EducationElementary,
		EducationHighSchool,
		EducationUniversity,
		DeathCare,
		PublicTransport,
		NoisePollution,
		CrimeRate,
		Health,
		Wellbeing,
		Density,
		Entertainment,
		LandValue,
		Attractiveness,
		Coverage,
		FireHazard,
		Abandonment,
		CargoTransport,
		RadioCoverage,
		FirewatchCoverage,
		EarthquakeCoverage,
		DisasterCoverage,
		TourCoverage,
		PostService,
		None = 255
	}
}
