/*
 * Drives a tsunami disaster. Self-triggered tsunamis search the map border for a stretch of sea
 * near the target and create a water wave there that moves inland. The disaster's position and
 * angle are then moved to the wave's origin. The wave front is treated as a line advancing 0.125
 * units per frame from that origin along the angle, with its back 3000 units behind; the emerging,
 * active and clearing checks compare these against fixed corner points, and CanAffectAt uses the
 * band between front and back. The hazard map is built by flooding outward from the target over
 * terrain heights in two static buffers, then averaging onto the 256×256 map.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class TsunamiAI : FloodBaseAI
{
	public override void UpdateHazardMap(ushort disasterID, ref DisasterData data, byte[] map)
	{
		if ((data.m_flags & DisasterData.Flags.Located) != DisasterData.Flags.None && (data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active | DisasterData.Flags.Clearing)) != DisasterData.Flags.None)
		{
			// Works on the 1081×1081 terrain height grid (resolution + 1 vertices per side),
			// vertices 16 units apart.
			int resolution = 1080;
			int cellCount = (resolution + 1) * (resolution + 1);
			// Both buffers are static and reused across calls and instances, so they are cleared
			// rather than reallocated.
			if (TsunamiAI.m_tempHazardLevel == null)
			{
				TsunamiAI.m_tempHazardLevel = new byte[cellCount];
			}
			else
			{
				for (int i = 0; i < cellCount; i++)
				{
					TsunamiAI.m_tempHazardLevel[i] = 0;
				}
			}
			if (TsunamiAI.m_tempCellPositions == null)
			{
				// One bucket per hazard level 0..255 forms a priority queue for the flood fill.
				TsunamiAI.m_tempCellPositions = new FastList<TsunamiAI.CellPos>[256];
			}
			else
			{
				for (int j = 0; j < 256; j++)
				{
					if (TsunamiAI.m_tempCellPositions[j] != null)
					{
						TsunamiAI.m_tempCellPositions[j].Clear();
					}
				}
			}
			// Target vertex is world position / 16 plus 540 (half the resolution), clamped to the
			// grid.
			int startX = Mathf.Clamp(Mathf.FloorToInt(data.m_targetPosition.x / 16f + (float)(resolution >> 1)), 0, resolution);
			int startZ = Mathf.Clamp(Mathf.FloorToInt(data.m_targetPosition.z / 16f + (float)(resolution >> 1)), 0, resolution);
			// Heights use 1/64-unit steps (65536/1024), the units the code compares with
			// BlockHeights. With m_height 64 and intensity 55 the wave top is 64 units above the
			// target, 4096 steps above baseHeight.
			int baseHeight = (int)((ushort)Mathf.Clamp(Mathf.RoundToInt(data.m_targetPosition.y * 65536f / 1024f), 0, 65535));
			int waveHeight = (int)((ushort)Mathf.Clamp(Mathf.RoundToInt((data.m_targetPosition.y + this.m_height * (float)data.m_intensity / 55f) * 65536f / 1024f), 0, 65535));
			// Kept at least 1 so the level divisions never divide by zero.
			int heightRange = Mathf.Max(1, waveHeight - baseHeight);
			ushort[] blockHeights = Singleton<TerrainManager>.instance.BlockHeights;
			int startIndex = startZ * (resolution + 1) + startX;
			int depth = waveHeight - (int)blockHeights[startIndex];
			// Level is how far the wave top lies above the ground relative to the wave height:
			// 2048 of depth over a 4096 range gives 127, capped at 255. A target above the wave
			// top gives a negative level, nothing is seeded, and the map stays unchanged.
			int level = Mathf.Min(255, depth * 255 / heightRange);
			if (level > (int)TsunamiAI.m_tempHazardLevel[startIndex])
			{
				TsunamiAI.m_tempHazardLevel[startIndex] = (byte)level;
				if (TsunamiAI.m_tempCellPositions[level] == null)
				{
					TsunamiAI.m_tempCellPositions[level] = new FastList<TsunamiAI.CellPos>();
				}
				TsunamiAI.m_tempCellPositions[level].Add(new TsunamiAI.CellPos
				{
					m_x = (ushort)startX,
					m_z = (ushort)startZ
				});
			}
			// Buckets are drained highest level first, so each vertex settles at the highest level
			// any path from the target gives it.
			for (int k = 255; k > 0; k--)
			{
				FastList<TsunamiAI.CellPos> fastList = TsunamiAI.m_tempCellPositions[k];
				if (fastList != null)
				{
					// Neighbours can reach at most k - 1, so hazard drops at least one step per
					// vertex of distance. Level-255 vertices pass 255 on, refilling the bucket
					// being drained, which the while loop keeps emptying.
					int maxLevel = ((k != 255) ? (k - 1) : 255);
					while (fastList.m_size != 0)
					{
						TsunamiAI.CellPos cellPos = fastList.m_buffer[--fastList.m_size];
						int cellIndex = cellPos.m_z * (resolution + 1) + cellPos.m_x;
						// Stale entries are skipped: a vertex raised after being queued is handled
						// from its higher bucket.
						if ((int)TsunamiAI.m_tempHazardLevel[cellIndex] == k)
						{
							// Each neighbour gets min(cap, its own depth level) and is queued only
							// if that beats its current level, so ground above the wave (negative
							// level) stops the flood.
							if (cellPos.m_x > 0)
							{
								int neighborIndex = cellIndex - 1;
								depth = waveHeight - (int)blockHeights[neighborIndex];
								int neighborLevel = Mathf.Min(maxLevel, depth * 255 / heightRange);
								if (neighborLevel > (int)TsunamiAI.m_tempHazardLevel[neighborIndex])
								{
									TsunamiAI.m_tempHazardLevel[neighborIndex] = (byte)neighborLevel;
									if (TsunamiAI.m_tempCellPositions[neighborLevel] == null)
									{
										TsunamiAI.m_tempCellPositions[neighborLevel] = new FastList<TsunamiAI.CellPos>();
									}
									TsunamiAI.m_tempCellPositions[neighborLevel].Add(new TsunamiAI.CellPos
									{
										m_x = (ushort)(cellPos.m_x - 1),
										m_z = cellPos.m_z
									});
								}
							}
							if (cellPos.m_z > 0)
							{
								// One grid row is resolution + 1 entries, so this is the vertex
								// one row back.
								int neighborIndex = cellIndex - resolution - 1;
								depth = waveHeight - (int)blockHeights[neighborIndex];
								int neighborLevel = Mathf.Min(maxLevel, depth * 255 / heightRange);
								if (neighborLevel > (int)TsunamiAI.m_tempHazardLevel[neighborIndex])
								{
									TsunamiAI.m_tempHazardLevel[neighborIndex] = (byte)neighborLevel;
									if (TsunamiAI.m_tempCellPositions[neighborLevel] == null)
									{
										TsunamiAI.m_tempCellPositions[neighborLevel] = new FastList<TsunamiAI.CellPos>();
									}
									TsunamiAI.m_tempCellPositions[neighborLevel].Add(new TsunamiAI.CellPos
									{
										m_x = cellPos.m_x,
										m_z = (ushort)(cellPos.m_z - 1)
									});
								}
							}
							if (cellPos.m_x < resolution)
							{
								int neighborIndex = cellIndex + 1;
								depth = waveHeight - (int)blockHeights[neighborIndex];
								int neighborLevel = Mathf.Min(maxLevel, depth * 255 / heightRange);
								if (neighborLevel > (int)TsunamiAI.m_tempHazardLevel[neighborIndex])
								{
									TsunamiAI.m_tempHazardLevel[neighborIndex] = (byte)neighborLevel;
									if (TsunamiAI.m_tempCellPositions[neighborLevel] == null)
									{
										TsunamiAI.m_tempCellPositions[neighborLevel] = new FastList<TsunamiAI.CellPos>();
									}
									TsunamiAI.m_tempCellPositions[neighborLevel].Add(new TsunamiAI.CellPos
									{
										m_x = (ushort)(cellPos.m_x + 1),
										m_z = cellPos.m_z
									});
								}
							}
							if (cellPos.m_z < resolution)
							{
								int neighborIndex = cellIndex + resolution + 1;
								depth = waveHeight - (int)blockHeights[neighborIndex];
								int neighborLevel = Mathf.Min(maxLevel, depth * 255 / heightRange);
								if (neighborLevel > (int)TsunamiAI.m_tempHazardLevel[neighborIndex])
								{
									TsunamiAI.m_tempHazardLevel[neighborIndex] = (byte)neighborLevel;
									if (TsunamiAI.m_tempCellPositions[neighborLevel] == null)
									{
										TsunamiAI.m_tempCellPositions[neighborLevel] = new FastList<TsunamiAI.CellPos>();
									}
									TsunamiAI.m_tempCellPositions[neighborLevel].Add(new TsunamiAI.CellPos
									{
										m_x = cellPos.m_x,
										m_z = (ushort)(cellPos.m_z + 1)
									});
								}
							}
						}
					}
				}
			}
			// Each hazard cell covers 38.4 / 16 = 2.4 terrain vertices per side. The range for a
			// row or column runs from one past the previous range's end up to floor((index - 127)
			// * 2.4 + 540).
			int minZ = Mathf.Max(Mathf.CeilToInt(232.79999f), 0);
			for (int row = 2; row <= 253; row++)
			{
				int maxZ = Mathf.Min(Mathf.FloorToInt(((float)row - 128f + 1f) * 2.4f + (float)(resolution >> 1)), resolution);
				int minX = Mathf.Max(Mathf.CeilToInt(232.79999f), 0);
				for (int column = 2; column <= 253; column++)
				{
					int maxX = Mathf.Min(Mathf.FloorToInt(((float)column - 128f + 1f) * 2.4f + (float)(resolution >> 1)), resolution);
					int sum = 0;
					int count = 0;
					for (int cellZ = minZ; cellZ <= maxZ; cellZ++)
					{
						for (int cellX = minX; cellX <= maxX; cellX++)
						{
							int index = cellZ * (resolution + 1) + cellX;
							sum += (int)TsunamiAI.m_tempHazardLevel[index];
							count++;
						}
					}
					// Cells with no hazard are left alone, which also avoids dividing by a zero
					// count.
					if (sum != 0)
					{
						sum /= count;
						int mapIndex = row * 256 + column;
						// Same screen blend as elsewhere: old 100 and new 200 give 255 -
						// 155*55/255 = 222.
						map[mapIndex] = (byte)(255 - (255 - (int)map[mapIndex]) * (255 - sum) / 255);
					}
					minX = maxX + 1;
				}
				minZ = maxZ + 1;
			}
		}
	}

	public override void CreateDisaster(ushort disasterID, ref DisasterData data)
	{
		base.CreateDisaster(disasterID, ref data);
	}

	protected override void StartDisaster(ushort disasterID, ref DisasterData data)
	{
		base.StartDisaster(disasterID, ref data);
		if ((data.m_flags & DisasterData.Flags.SelfTrigger) != DisasterData.Flags.None)
		{
			// Any wave from an earlier start is released first, so restarting does not leave it in
			// the water simulation.
			if (data.m_waveIndex != 0)
			{
				Singleton<TerrainManager>.instance.WaterSimulation.ReleaseWaterWave(data.m_waveIndex);
				data.m_waveIndex = 0;
			}
			WaterWave waveData;
			// If no suitable sea is found, no wave is created and the disaster is not marked
			// significant.
			if (this.FindSea(disasterID, ref data, out waveData))
			{
				data.m_flags |= DisasterData.Flags.Significant;
				Singleton<TerrainManager>.instance.WaterSimulation.CreateWaterWave(out data.m_waveIndex, waveData);
			}
		}
	}

	protected override void EndDisaster(ushort disasterID, ref DisasterData data)
	{
		base.EndDisaster(disasterID, ref data);
		Singleton<DisasterManager>.instance.UnDetectDisaster(disasterID);
	}

	private bool FindSea(ushort disasterID, ref DisasterData data, out WaterWave waveData)
	{
		waveData = default(WaterWave);
		// Target in vertex units, (world + 8640) / 16 rounded; 8640 / 16 = 540 is half the grid.
		int targetX = (int)((ushort)Mathf.Clamp((int)((data.m_targetPosition.x + 8640f) / 16f + 0.5f), 0, 1080));
		int targetZ = (int)((ushort)Mathf.Clamp((int)((data.m_targetPosition.z + 8640f) / 16f + 0.5f), 0, 1080));
		int resolution = 1080;
		// 8 × 1080 = 8640 border steps, twice the 4320-vertex perimeter, so a sea stretch wrapping
		// past index 0 is still seen as one run.
		int edgeCount = resolution << 3;
		int bestStart = 0;
		int bestLength = 0;
		int bestDistance = 1000000000;
		int bestCell = 0;
		// Sea level in the same 1/64-unit steps the code compares with BlockHeights.
		int seaLevel = (int)(Singleton<TerrainManager>.instance.WaterSimulation.m_currentSeaLevel * 64f);
		ushort[] blockHeights = Singleton<TerrainManager>.instance.BlockHeights;
		int rangeStart = 0;
		int rangeDistance = 1000000000;
		int rangeCell = 0;
		for (int cell = 0; cell < edgeCount; cell++)
		{
			int x;
			int z;
			this.GetSeaSideLocation(cell, out x, out z);
			int depth = seaLevel - (int)blockHeights[z * (resolution + 1) + x];
			// Border vertices with less than 8 steps of water end the current run. A run qualifies
			// with at least 10 vertices, and it wins if its nearest vertex is closer to the target
			// than the best so far, or equally close and the run is longer.
			if (depth < 8)
			{
				if (cell - rangeStart >= 10 && (rangeDistance < bestDistance || (rangeDistance == bestDistance && cell - rangeStart > bestLength)))
				{
					bestStart = rangeStart;
					bestLength = cell - rangeStart;
					bestDistance = rangeDistance;
					bestCell = rangeCell;
				}
				rangeStart = cell + 1;
				rangeDistance = 1000000000;
			}
			else
			{
				int dx = x - targetX;
				int dz = z - targetZ;
				int distanceSqr = dx * dx + dz * dz;
				// Tracks the run's vertex nearest the target by squared grid distance.
				if (distanceSqr < rangeDistance)
				{
					rangeDistance = distanceSqr;
					rangeCell = cell;
				}
			}
		}
		// The run still open at the end of the walk is checked the same way.
		if (edgeCount - rangeStart >= 10 && (rangeDistance < bestDistance || (rangeDistance == bestDistance && edgeCount - rangeStart > bestLength)))
		{
			bestStart = rangeStart;
			bestLength = edgeCount - rangeStart;
			bestDistance = rangeDistance;
			bestCell = rangeCell;
		}
		if (bestLength < 10)
		{
			return false;
		}
		int center;
		int first;
		int last;
		// A run covering all 8640 steps means the whole border is sea. The centre is the nearest
		// vertex, moved one lap (4320) forward if it lies on the first side, so center - 1079
		// stays non-negative.
		if (bestLength == edgeCount)
		{
			center = bestCell;
			if (bestCell < resolution)
			{
				center += resolution << 2;
			}
			first = center - resolution + 1;
			last = center + resolution - 1;
		}
		else
		{
			// The centre is pulled into the middle half of the run and the front spans up to 1079
			// vertices each side, cut to the run. A run 100..299 (length 200) with nearest vertex
			// 110 gives centre 150, first 100 and last 299.
			center = Mathf.Clamp(bestCell, bestStart + (bestLength >> 2), bestStart + bestLength - (bestLength >> 2));
			first = Mathf.Max(center - resolution + 1, bestStart);
			last = Mathf.Min(center + resolution - 1, bestStart + bestLength - 1);
		}
		int originX;
		int originZ;
		this.GetSeaSideLocation(center, out originX, out originZ);
		int firstX;
		int firstZ;
		this.GetSeaSideLocation(first, out firstX, out firstZ);
		int lastX;
		int lastZ;
		this.GetSeaSideLocation(last, out lastX, out lastZ);
		// The first→last chord rotated 90°; with the border's walking order this points into the
		// map (along z = 0 with x rising, a +x chord gives +z). It is then normalised to 15-bit
		// fixed point, where 32768 = 1, and clamped to a short.
		int dirX = firstZ - lastZ;
		int dirZ = lastX - firstX;
		int length = Mathf.Max(1, FixedMath.Sqrt(dirX * dirX + dirZ * dirZ));
		dirX = Mathf.Clamp((dirX << 15) / length, -32767, 32767);
		dirZ = Mathf.Clamp((dirZ << 15) / length, -32767, 32767);
		waveData.m_minX = (ushort)Mathf.Min(Mathf.Min(originX, firstX), lastX);
		waveData.m_minZ = (ushort)Mathf.Min(Mathf.Min(originZ, firstZ), lastZ);
		waveData.m_maxX = (ushort)Mathf.Max(Mathf.Max(originX, firstX), lastX);
		waveData.m_maxZ = (ushort)Mathf.Max(Mathf.Max(originZ, firstZ), lastZ);
		// On an x edge the origin moves to the span's z end lying furthest back along dirZ; on a z
		// edge it moves likewise along dirX.
		if (originX == 0 || originX == resolution)
		{
			if (dirZ > 0)
			{
				originZ = (int)waveData.m_minZ;
			}
			if (dirZ < 0)
			{
				originZ = (int)waveData.m_maxZ;
			}
		}
		else if (originZ == 0 || originZ == resolution)
		{
			if (dirX > 0)
			{
				originX = (int)waveData.m_minX;
			}
			if (dirX < 0)
			{
				originX = (int)waveData.m_maxX;
			}
		}
		waveData.m_dirX = (short)dirX;
		waveData.m_dirZ = (short)dirZ;
		waveData.m_origX = (ushort)originX;
		waveData.m_origZ = (ushort)originZ;
		waveData.m_type = 1;
		// Wave height in 1/64-unit steps scaled by intensity/55: m_height 64 at intensity 55 gives
		// 4096. The duration is m_duration × 64, so the default 256 gives 16384, capped at 65472.
		waveData.m_delta = (short)Mathf.Clamp(Mathf.RoundToInt(this.m_height * 65536f / 1024f * (float)data.m_intensity / 55f), -32767, 32767);
		waveData.m_duration = (ushort)Mathf.Clamp(this.m_duration << 6, 0, 65472);
		waveData.m_currentTime = 0;
		// The disaster moves to the wave origin at sea level, converted back to world units (×16 −
		// 8640).
		data.m_targetPosition.x = (float)waveData.m_origX * 16f - 8640f;
		data.m_targetPosition.y = Singleton<TerrainManager>.instance.WaterSimulation.m_currentSeaLevel;
		data.m_targetPosition.z = (float)waveData.m_origZ * 16f - 8640f;
		// The angle is chosen so that (-sin, cos) of it equals the wave direction, which the
		// wave-front checks below rely on.
		data.m_angle = Mathf.Atan2((float)(-(float)dirX), (float)dirZ);
		return true;
	}

	private void GetSeaSideLocation(int cellIndex, out int x, out int z)
	{
		int resolution = 1080;
		// The index is taken modulo the 4320-vertex perimeter and walked along z = 0 with x
		// rising, x = 1080 with z rising, z = 1080 with x falling, then x = 0 with z falling; 1500
		// gives (1080, 420).
		cellIndex %= resolution << 2;
		if (cellIndex < resolution)
		{
			x = cellIndex;
			z = 0;
		}
		else
		{
			cellIndex -= resolution;
			if (cellIndex < resolution)
			{
				x = resolution;
				z = cellIndex;
			}
			else
			{
				cellIndex -= resolution;
				if (cellIndex < resolution)
				{
					x = resolution - cellIndex;
					z = resolution;
				}
				else
				{
					cellIndex -= resolution;
					x = 0;
					z = resolution - cellIndex;
				}
			}
		}
	}

	protected override bool IsStillEmerging(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillEmerging(disasterID, ref data))
		{
			return true;
		}
		uint frames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_startFrame;
		// The front advances 0.125 units per frame from the origin, so after 8000 frames it is
		// 1000 units out.
		float waveFront = (float)frames * 0.125f;
		Vector3 direction;
		direction.x = -Mathf.Sin(data.m_angle);
		direction.y = 0f;
		direction.z = Mathf.Cos(data.m_angle);
		float halfSize = 4800f;
		Vector3 corner;
		// Picks the ±4800 corner lying furthest against the direction (smallest projection); the
		// tsunami keeps emerging until the front passes it.
		corner.x = ((direction.x <= 0f) ? halfSize : (-halfSize));
		corner.y = data.m_targetPosition.y;
		corner.z = ((direction.z <= 0f) ? halfSize : (-halfSize));
		float distance = Vector3.Dot(corner - data.m_targetPosition, direction);
		return distance > waveFront;
	}

	protected override bool IsStillActive(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillActive(disasterID, ref data))
		{
			return true;
		}
		uint frames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_startFrame;
		// The back trails the front by 3000 units, and the disaster stays active until the back
		// passes the same rear corner.
		float waveBack = (float)frames * 0.125f - 3000f;
		Vector3 direction;
		direction.x = -Mathf.Sin(data.m_angle);
		direction.y = 0f;
		direction.z = Mathf.Cos(data.m_angle);
		float halfSize = 4800f;
		Vector3 corner;
		corner.x = ((direction.x <= 0f) ? halfSize : (-halfSize));
		corner.y = data.m_targetPosition.y;
		corner.z = ((direction.z <= 0f) ? halfSize : (-halfSize));
		float distance = Vector3.Dot(corner - data.m_targetPosition, direction);
		return distance > waveBack;
	}

	protected override bool IsStillClearing(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillClearing(disasterID, ref data))
		{
			return true;
		}
		uint frames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_startFrame;
		float waveFront = (float)frames * 0.125f;
		Vector3 direction;
		direction.x = -Mathf.Sin(data.m_angle);
		direction.y = 0f;
		direction.z = Mathf.Cos(data.m_angle);
		float halfSize = 4800f;
		Vector3 corner;
		// Uses the opposite corner, the one furthest ahead; clearing lasts until the front reaches
		// it.
		corner.x = ((direction.x <= 0f) ? (-halfSize) : halfSize);
		corner.y = data.m_targetPosition.y;
		corner.z = ((direction.z <= 0f) ? (-halfSize) : halfSize);
		float distance = Vector3.Dot(corner - data.m_targetPosition, direction);
		return distance > waveFront;
	}

	public override bool CanAffectAt(ushort disasterID, ref DisasterData data, Vector3 position, out float priority)
	{
		if (!base.CanAffectAt(disasterID, ref data, position, out priority))
		{
			return false;
		}
		Vector3 direction;
		direction.x = -Mathf.Sin(data.m_angle);
		direction.y = 0f;
		direction.z = Mathf.Cos(data.m_angle);
		float distance = Vector3.Dot(position - data.m_targetPosition, direction);
		uint frames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_startFrame;
		float waveBack = (float)frames * 0.125f - 3000f;
		float waveFront = (float)frames * 0.125f;
		// Priority ramps from 0 at the front to 1 within 100 units behind it, and from 0 at the
		// back to 1 over 2000 units; a point 50 units behind the front gives 0.5.
		priority = Mathf.Clamp01(Mathf.Min((waveFront - distance) * 0.01f, (distance - waveBack) * 0.0005f));
		return distance >= waveBack && distance <= waveFront;
	}

	public override bool CanSelfTrigger()
	{
		return true;
	}

	/// <summary>
	/// Wave height in world units at intensity 55, scaled linearly with intensity.
	/// </summary>
	public float m_height = 64f;

	/// <summary>
	/// Shifted left by 6 into the wave duration.
	/// </summary>
	public int m_duration = 256;

	/// <summary>
	/// Per-vertex hazard levels shared by all calls; meaningful only during UpdateHazardMap.
	/// </summary>
	private static byte[] m_tempHazardLevel;

	/// <summary>
	/// Bucket queue of vertices indexed by hazard level.
	/// </summary>
	private static FastList<TsunamiAI.CellPos>[] m_tempCellPositions;

	private struct CellPos
	{
		public ushort m_x;

		public ushort m_z;
	}
}
