/*
 * Runs a forest fire disaster. When self-triggered, StartDisaster moves the target onto the
 * nearest qualifying tree, found by FindClosestTree's ring search over the tree grid, and burns
 * it, activating the disaster at once if the burn succeeds. While active, the fire holds target
 * rain at zero. It stays active while its instance group's reference count exceeds 1 and an
 * intensity-based duration has not run out, and its fire-spread probability falls as that same
 * duration elapses. UpdateHazardMap paints forest-weighted danger around a jittered target for
 * located fires that are emerging or active.
 */
using System;
using ColossalFramework;
using UnityEngine;

public class ForestFireAI : DisasterAI
{
	public override void UpdateHazardMap(ushort disasterID, ref DisasterData data, byte[] map)
	{
		// Paints into a 256x256 byte grid whose cells are 38.4 m wide, with cell 128 at world
		// origin.
		if ((data.m_flags & DisasterData.Flags.Located) != DisasterData.Flags.None & (data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active)) != DisasterData.Flags.None)
		{
			// Seeding from m_randomSeed yields the same offset on every call, so the hazard area
			// does not jitter between updates.
			ColossalFramework.Math.Randomizer randomizer = new ColossalFramework.Math.Randomizer(data.m_randomSeed);
			Vector3 targetPosition = data.m_targetPosition;
			float growingSizeUncertaintyMeters = 100f;
			Vector3 offset;
			offset.x = (float)randomizer.Int32(-1000, 1000) * 0.001f;
			offset.y = 0f;
			offset.z = (float)randomizer.Int32(-1000, 1000) * 0.001f;
			targetPosition += offset * growingSizeUncertaintyMeters;
			// Intensity 50 gives inner radius 450 m and outer radius 650 m; danger is full inside
			// the inner radius and fades linearly to zero at the outer one.
			float innerRadius = 300f + 300f * ((float)data.m_intensity * 0.01f);
			float radius = innerRadius;
			float outerRadius = innerRadius + growingSizeUncertaintyMeters * 2f;
			float minX = targetPosition.x - outerRadius;
			float minZ = targetPosition.z - outerRadius;
			float maxX = targetPosition.x + outerRadius;
			float maxZ = targetPosition.z + outerRadius;
			// Cell bounds are clamped to 2..253, so the two outermost rows and columns on each
			// side are never painted.
			int minCellX = Mathf.Max((int)((minX / 38.4f) + 128f), 2);
			int minCellZ = Mathf.Max((int)((minZ / 38.4f) + 128f), 2);
			int maxCellX = Mathf.Min((int)((maxX / 38.4f) + 128f), 253);
			int maxCellZ = Mathf.Min((int)((maxZ / 38.4f) + 128f), 253);
			NaturalResourceManager instance = Singleton<NaturalResourceManager>.instance;
			Vector3 delta;
			delta.y = 0f;
			for (int i = minCellZ; i <= maxCellZ; i++)
			{
				delta.z = (((float)i - 128f) + 0.5f) * 38.4f - targetPosition.z;
				for (int j = minCellX; j <= maxCellX; j++)
				{
					delta.x = (((float)j - 128f) + 0.5f) * 38.4f - targetPosition.x;
					float distance = delta.magnitude;
					if (distance < outerRadius)
					{
						// Example with radius 450 and outer 650: distance 550 gives 1 - 100/200 =
						// 0.5; any distance inside the radius exceeds 1 and is capped.
						float amount = Mathf.Min(1f, 1f - (distance - radius) / (outerRadius - radius));
						byte forest;
						instance.CheckForest(targetPosition + delta, out forest);
						// Forest density scales danger, so cells without forest stay untouched.
						amount *= Mathf.Clamp01((float)forest * 0.01f);
						if (amount > 0f)
						{
							int index = i * 256 + j;
							// Combines values like a screen blend, so overlapping hazards add up
							// without passing 255; existing 128 with amount 0.5 (rounds to 128)
							// gives 255 - 127*127/255 = 192.
							map[index] = (byte)(255 - (255 - map[index]) * (255 - Mathf.RoundToInt(amount * 255f)) / 255);
						}
					}
				}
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
			InstanceID instanceID = default(InstanceID);
			instanceID.Disaster = disasterID;
			InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(instanceID);
			// A result of 0 means no qualifying tree was found, and the fire does not start.
			uint treeID = FindClosestTree(data.m_targetPosition);
			if (treeID != 0)
			{
				TreeManager instance = Singleton<TreeManager>.instance;
				data.m_targetPosition = instance.m_trees.m_buffer[treeID].Position;
				// Maps intensity onto 128..255 burn strength; intensity 50 gives 128 + 63 = 191.
				int intensity = Mathf.Min(255, 128 + (data.m_intensity * 127) / 100);
				if (Singleton<TreeManager>.instance.BurnTree(treeID, group, intensity))
				{
					data.m_flags |= DisasterData.Flags.Significant;
					ActivateNow(disasterID, ref data);
				}
			}
		}
	}

	public override void SimulationStep(ushort disasterID, ref DisasterData data)
	{
		base.SimulationStep(disasterID, ref data);
		if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None)
		{
			Singleton<WeatherManager>.instance.m_targetRain = 0f;
		}
	}

	protected override void DeactivateDisaster(ushort disasterID, ref DisasterData data)
	{
		base.DeactivateDisaster(disasterID, ref data);
		Singleton<DisasterManager>.instance.UnDetectDisaster(disasterID);
	}

	protected override bool IsStillActive(ushort disasterID, ref DisasterData data)
	{
		// Base activity wins; otherwise the group must still exist with a reference count above 1
		// and the duration must not be over.
		if (base.IsStillActive(disasterID, ref data))
		{
			return true;
		}
		InstanceID instanceID = default(InstanceID);
		instanceID.Disaster = disasterID;
		InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(instanceID);
		if (group == null || group.m_refCount <= 1)
		{
			return false;
		}
		// Addition binds before the shift, so this is (intensity + 20) * 256; intensity 50 gives
		// 17920 frames.
		uint duration = data.m_intensity + 20u << 8;
		// Unsigned subtraction keeps the elapsed count correct across frame-counter wraparound.
		uint elapsed = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		return elapsed < duration;
	}

	public override int GetFireSpreadProbability(ushort disasterID, ref DisasterData data)
	{
		uint duration = data.m_intensity + 20u << 8;
		uint elapsed = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		// Probability drops with elapsed sixteenths of the duration; with duration 17920 (step
		// 1120), elapsed 0 gives 1600, 1120 gives 800, and 11200 gives 145.
		return 1600 / (1 + (int)elapsed / Mathf.Max(1, (int)duration >> 4));
	}

	/// <summary>
	/// Ring search outward from pos over a 540x540 tree grid of 32 m cells centred on cell 270;
	/// returns 0 when no tree qualifies.
	/// </summary>
	private static uint FindClosestTree(Vector3 pos)
	{
		TreeManager instance = Singleton<TreeManager>.instance;
		int minX = Mathf.Max((int)((pos.x / 32f) + 270f), 0);
		int minZ = Mathf.Max((int)((pos.z / 32f) + 270f), 0);
		int maxX = Mathf.Min((int)((pos.x / 32f) + 270f), 539);
		int maxZ = Mathf.Min((int)((pos.z / 32f) + 270f), 539);
		// Starting the previous rectangle inside out makes the first pass treat the single
		// starting cell as unvisited.
		int prevMinX = minX + 1;
		int prevMinZ = minZ + 1;
		int prevMaxX = maxX - 1;
		int prevMaxZ = maxZ - 1;
		uint result = 0;
		float minDistanceSqr = 1E+12f;
		float searchRadius = 0f;
		while (minX != prevMinX || minZ != prevMinZ || maxX != prevMaxX || maxZ != prevMaxZ)
		{
			for (int i = minZ; i <= maxZ; i++)
			{
				for (int j = minX; j <= maxX; j++)
				{
					// Only cells outside the previous rectangle are scanned, so each pass visits
					// just the new ring.
					if (j < prevMinX || i < prevMinZ || j > prevMaxX || i > prevMaxZ)
					{
						uint treeID = instance.m_treeGrid[i * 540 + j];
						int count = 0;
						while (treeID != 0)
						{
							// Candidates are trees whose flags masked with 67 equal 1 and whose
							// GrowState is nonzero.
							if ((instance.m_trees.m_buffer[treeID].m_flags & 67) == 1 && instance.m_trees.m_buffer[treeID].GrowState != 0)
							{
								Vector3 position = instance.m_trees.m_buffer[treeID].Position;
								float distanceSqr = Vector3.SqrMagnitude(position - pos);
								if (distanceSqr < minDistanceSqr)
								{
									result = treeID;
									minDistanceSqr = distanceSqr;
								}
							}
							treeID = instance.m_trees.m_buffer[treeID].m_nextGridTree;
							// Guards against a corrupted cyclic list by logging and abandoning
							// that cell after 262144 links.
							if (++count >= 262144)
							{
								ColossalFramework.CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
								break;
							}
						}
					}
				}
			}
			// The search radius grows 32 m, one cell, per ring, so the search stops once the best
			// tree lies within the distance already covered.
			if (result != 0 && minDistanceSqr <= searchRadius * searchRadius)
			{
				break;
			}
			searchRadius += 32f;
			prevMinX = minX;
			prevMinZ = minZ;
			prevMaxX = maxX;
			prevMaxZ = maxZ;
			// When every side is clamped to the grid edges, the rectangle stops changing and the
			// while condition ends the search.
			minX = Mathf.Max(minX - 1, 0);
			minZ = Mathf.Max(minZ - 1, 0);
			maxX = Mathf.Min(maxX + 1, 539);
			maxZ = Mathf.Min(maxZ + 1, 539);
		}
		return result;
	}

	public override bool CanSelfTrigger()
	{
		return true;
	}

	public override bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
	{
		subMode = InfoManager.SubInfoMode.ForestFireHazard;
		return true;
	}
}
