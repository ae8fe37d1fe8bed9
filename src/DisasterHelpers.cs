/*
 * Applies a disaster's damage to what stands around a point, and shapes the ground after craters
 * and fires. Each pass maps a square around the point onto a manager's spatial grid, walks the
 * linked chain of items in each covered cell, and tests each item by its XZ distance. DestroyStuff
 * creates one seeded Randomizer and passes it by reference through the building, segment and tree
 * passes, so one draw sequence runs across all three. When the group's owner is a disaster, what
 * burns or breaks is added to that disaster's counters. MakeCrater edits the raw terrain heights
 * in place, and BurnGround sets trees alight using a seed taken from the position.
 */
using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// Damage done by disasters to what stands around a point.
public static class DisasterHelpers
{
	// Around position: citizens and vehicles within killRadius are lost; trees within clearRadius
	// and buildings and nets within removeRadius are removed; beyond that buildings and nets fall
	// with a chance falling from 1 at destructionRadiusMin to 0 at destructionRadiusMax, and
	// buildings and trees catch fire likewise between the burn radii. The seed makes the chances
	// the same each time.
	public static void DestroyStuff(int seed, InstanceManager.Group group, Vector3 position, float killRadius, float clearRadius, float removeRadius, float destructionRadiusMin, float destructionRadiusMax, float burnRadiusMin, float burnRadiusMax)
	{
		// The passes use this randomizer in a fixed order: buildings, then segments, then trees.
		// Changing that order, or the number of draws in a pass, changes which items a given seed
		// hits.
		Randomizer randomizer = new Randomizer(seed);
		// The widest radius bounds all the work. If every radius is zero or negative, nothing is
		// touched.
		float outer = Mathf.Max(Mathf.Max(killRadius, clearRadius), Mathf.Max(removeRadius, Mathf.Max(destructionRadiusMax, burnRadiusMax)));
		if (outer <= 0f)
		{
			return;
		}
		// Buildings get the widest radius as their cell range. Only the remove, destruction and
		// burn radii decide what happens to each building.
		DestroyBuildings(ref randomizer, group, position, outer, removeRadius, destructionRadiusMin, destructionRadiusMax, burnRadiusMin, burnRadiusMax);
		DestroySegments(ref randomizer, group, position, removeRadius, destructionRadiusMin, destructionRadiusMax);
		DestroyTrees(ref randomizer, group, position, clearRadius, burnRadiusMin, burnRadiusMax);
		// Vehicles come last and take no random draws, so they do not shift the sequence used
		// above.
		DestroyVehicles(position, killRadius);
	}

	// Chance (0..1) that something at the distance is hit, between the inner and outer radius.
	private static float Chance(float distance, float min, float max)
	{
		// At or inside the inner radius the chance is 1, unless both radii are zero or below,
		// which turns the effect off. Between the radii it falls linearly. For example, min 50,
		// max 150 and distance 100 give (150-100)/100 = 0.5. The 0.01 floor keeps the division
		// finite when the radii almost meet.
		if (distance <= min)
		{
			return (max > 0f || min > 0f) ? 1f : 0f;
		}
		if (distance >= max)
		{
			return 0f;
		}
		return (max - distance) / Mathf.Max(0.01f, max - min);
	}

	// The disaster the damage is counted on, 0 for none.
	private static ushort Disaster(InstanceManager.Group group)
	{
		// With no group this returns 0, and every counter update below is skipped when it is 0.
		return (group != null) ? group.m_ownerInstance.Disaster : (ushort)0;
	}

	private static void DestroyBuildings(ref Randomizer randomizer, InstanceManager.Group group, Vector3 position, float outer, float removeRadius, float destructionRadiusMin, float destructionRadiusMax, float burnRadiusMin, float burnRadiusMax)
	{
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		ushort disaster = Disaster(group);
		// The building grid has 270 by 270 cells of 64 units, with world 0 at cell 135. Truncation
		// plus the clamp to 0..269 keeps the range inside the grid. For example, x = 0 with a
		// reach of 100 covers cells 133 to 136.
		int minX = Mathf.Max((int)((position.x - outer) / 64f + 135f), 0);
		int minZ = Mathf.Max((int)((position.z - outer) / 64f + 135f), 0);
		int maxX = Mathf.Min((int)((position.x + outer) / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)((position.z + outer) / 64f + 135f), 269);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort building = buildingManager.m_buildingGrid[z * 270 + x];
				int guard = 0;
				while (building != 0)
				{
					// The next link is read before any collapse or burn call acts on this
					// building.
					ushort next = buildingManager.m_buildings.m_buffer[building].m_nextGridBuilding;
					Building.Flags flags = buildingManager.m_buildings.m_buffer[building].m_flags;
					// Only buildings that are Created and neither Deleted nor Untouchable are
					// considered.
					if ((flags & (Building.Flags.Created | Building.Flags.Deleted | Building.Flags.Untouchable)) == Building.Flags.Created)
					{
						float distance = VectorUtils.LengthXZ(buildingManager.m_buildings.m_buffer[building].m_position - position);
						BuildingInfo info = buildingManager.m_buildings.m_buffer[building].Info;
						// Inside removeRadius a building collapses with no random draw. Further
						// out it takes a collapse draw, and only if that fails a second, burn
						// draw, so a building collapsed by chance is never also set on fire here.
						// BurnBuilding runs only after a successful draw, and the fire is counted
						// only when it returns true.
						if (distance < removeRadius)
						{
							info.m_buildingAI.CollapseBuilding(building, ref buildingManager.m_buildings.m_buffer[building], group, false, true, 0);
						}
						else if (randomizer.Int32(1000u) < Chance(distance, destructionRadiusMin, destructionRadiusMax) * 1000f)
						{
							info.m_buildingAI.CollapseBuilding(building, ref buildingManager.m_buildings.m_buffer[building], group, false, false, 0);
						}
						else if (randomizer.Int32(1000u) < Chance(distance, burnRadiusMin, burnRadiusMax) * 1000f && info.m_buildingAI.BurnBuilding(building, ref buildingManager.m_buildings.m_buffer[building], group, false) && disaster != 0)
						{
							Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_buildingFireCount++;
						}
					}
					building = next;
					// Stops the walk after 49152 links and logs an error, so a chain that loops
					// cannot stall the simulation.
					if (++guard >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	private static void DestroySegments(ref Randomizer randomizer, InstanceManager.Group group, Vector3 position, float removeRadius, float destructionRadiusMin, float destructionRadiusMax)
	{
		// Segments can only be removed or collapsed, so their reach ignores the kill, clear and
		// burn radii.
		float outer = Mathf.Max(removeRadius, destructionRadiusMax);
		if (outer <= 0f)
		{
			return;
		}
		NetManager netManager = Singleton<NetManager>.instance;
		ushort disaster = Disaster(group);
		int minX = Mathf.Max((int)((position.x - outer) / 64f + 135f), 0);
		int minZ = Mathf.Max((int)((position.z - outer) / 64f + 135f), 0);
		int maxX = Mathf.Min((int)((position.x + outer) / 64f + 135f), 269);
		int maxZ = Mathf.Min((int)((position.z + outer) / 64f + 135f), 269);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort segment = netManager.m_segmentGrid[z * 270 + x];
				int guard = 0;
				while (segment != 0)
				{
					ushort next = netManager.m_segments.m_buffer[segment].m_nextGridSegment;
					NetSegment.Flags flags = netManager.m_segments.m_buffer[segment].m_flags;
					if ((flags & (NetSegment.Flags.Created | NetSegment.Flags.Deleted | NetSegment.Flags.Untouchable)) == NetSegment.Flags.Created)
					{
						// The distance is measured to the segment's middle position, so a long
						// segment is judged by its midpoint.
						float distance = VectorUtils.LengthXZ(netManager.m_segments.m_buffer[segment].m_middlePosition - position);
						NetInfo info = netManager.m_segments.m_buffer[segment].Info;
						// The length is read before CollapseSegment is given the segment by
						// reference.
						uint length = (uint)netManager.m_segments.m_buffer[segment].m_averageLength;
						bool destroyed = false;
						// As with buildings, removeRadius needs no draw and the ring beyond takes
						// one. The totals change only when CollapseSegment returns true.
						if (distance < removeRadius)
						{
							destroyed = info.m_netAI.CollapseSegment(segment, ref netManager.m_segments.m_buffer[segment], group, true);
						}
						else if (randomizer.Int32(1000u) < Chance(distance, destructionRadiusMin, destructionRadiusMax) * 1000f)
						{
							destroyed = info.m_netAI.CollapseSegment(segment, ref netManager.m_segments.m_buffer[segment], group, false);
						}
						if (destroyed && disaster != 0)
						{
							// The checks run in order (road service, then electricity, then the
							// train sub-service), so a segment adds to at most one total.
							if (info.m_class.m_service == ItemClass.Service.Road)
							{
								Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_destroyedRoadLength += length;
							}
							else if (info.m_class.m_service == ItemClass.Service.Electricity)
							{
								Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_destroyedPowerLength += length;
							}
							else if (info.m_class.m_subService == ItemClass.SubService.PublicTransportTrain)
							{
								Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_destroyedTrackLength += length;
							}
						}
					}
					segment = next;
					// Stops the walk after 36864 links and logs an error.
					if (++guard >= 36864)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	private static void DestroyTrees(ref Randomizer randomizer, InstanceManager.Group group, Vector3 position, float clearRadius, float burnRadiusMin, float burnRadiusMax)
	{
		// Trees are either cleared or burned, so only those two radii set their reach.
		float outer = Mathf.Max(clearRadius, burnRadiusMax);
		if (outer <= 0f)
		{
			return;
		}
		TreeManager treeManager = Singleton<TreeManager>.instance;
		ushort disaster = Disaster(group);
		// The tree grid has 540 by 540 cells of 32 units, with world 0 at cell 270. For example, x
		// = 0 with a reach of 100 covers cells 266 to 273.
		int minX = Mathf.Max((int)((position.x - outer) / 32f + 270f), 0);
		int minZ = Mathf.Max((int)((position.z - outer) / 32f + 270f), 0);
		int maxX = Mathf.Min((int)((position.x + outer) / 32f + 270f), 539);
		int maxZ = Mathf.Min((int)((position.z + outer) / 32f + 270f), 539);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				uint tree = treeManager.m_treeGrid[z * 540 + x];
				int guard = 0;
				while (tree != 0)
				{
					uint next = treeManager.m_trees.m_buffer[tree].m_nextGridTree;
					// A tree with no flags set is a free slot and is skipped.
					if (treeManager.m_trees.m_buffer[tree].m_flags != 0)
					{
						float distance = VectorUtils.LengthXZ(treeManager.m_trees.m_buffer[tree].Position - position);
						// Trees inside clearRadius are released with no draw. Beyond that, one
						// burn draw runs, and a fire is counted only when BurnTree returns true.
						if (distance < clearRadius)
						{
							treeManager.ReleaseTree(tree);
						}
						else if (randomizer.Int32(1000u) < Chance(distance, burnRadiusMin, burnRadiusMax) * 1000f && treeManager.BurnTree(tree, group, 255) && disaster != 0)
						{
							Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_treeFireCount++;
						}
					}
					tree = next;
					// Stops the walk after 262144 links and logs an error.
					if (++guard >= 262144)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	private static void DestroyVehicles(Vector3 position, float killRadius)
	{
		if (killRadius <= 0f)
		{
			return;
		}
		VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
		// Vehicles use the same 540-cell, 32-unit grid as trees. Each vehicle is judged by its
		// last frame position and released if it lies within killRadius, with no chance involved.
		int minX = Mathf.Max((int)((position.x - killRadius) / 32f + 270f), 0);
		int minZ = Mathf.Max((int)((position.z - killRadius) / 32f + 270f), 0);
		int maxX = Mathf.Min((int)((position.x + killRadius) / 32f + 270f), 539);
		int maxZ = Mathf.Min((int)((position.z + killRadius) / 32f + 270f), 539);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				ushort vehicle = vehicleManager.m_vehicleGrid[z * 540 + x];
				int guard = 0;
				while (vehicle != 0)
				{
					ushort next = vehicleManager.m_vehicles.m_buffer[vehicle].m_nextGridVehicle;
					if (VectorUtils.LengthXZ(vehicleManager.m_vehicles.m_buffer[vehicle].GetLastFramePosition() - position) < killRadius)
					{
						vehicleManager.ReleaseVehicle(vehicle);
					}
					vehicle = next;
					// Stops the walk after 16384 links and logs an error.
					if (++guard >= 16384)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}

	// Digs a bowl into the raw terrain: depth at the centre, none at the radius. With raiseRim the
	// dug-out soil piles up in a ring just outside.
	public static void MakeCrater(Vector2 position, float radius, float depth, bool raiseRim)
	{
		TerrainManager terrainManager = Singleton<TerrainManager>.instance;
		// The height array is changed in place; TerrainModify.UpdateArea at the end makes the
		// change take effect.
		ushort[] heights = terrainManager.RawHeights;
		float outer = raiseRim ? radius * 1.25f : radius;
		// The height grid is 1081 by 1081 points, 16 units apart, with world 0 at index 540;
		// position.y is the world z. The +1 on the upper bounds takes in one more point. For
		// example, x = 0 with a reach of 100 covers indices 533 to 547.
		int minX = Mathf.Max((int)((position.x - outer) / 16f + 540f), 0);
		int minZ = Mathf.Max((int)((position.y - outer) / 16f + 540f), 0);
		int maxX = Mathf.Min((int)((position.x + outer) / 16f + 540f) + 1, 1080);
		int maxZ = Mathf.Min((int)((position.y + outer) / 16f + 540f) + 1, 1080);
		// The crater is shaped from the ground around it (sampled two cells beyond its edge), so making it
		// again on the same spot, as a sinkhole does each step, keeps the same hole.
		float ground = 0f;
		for (int i = 0; i < 8; i++)
		{
			float angle = i * Mathf.PI * 0.25f;
			ground += terrainManager.SampleRawHeightSmooth(new Vector3(position.x + Mathf.Cos(angle) * (outer + 32f), 0f, position.y + Mathf.Sin(angle) * (outer + 32f)));
		}
		// The eight samples are 45 degrees apart, and multiplying by 0.125 averages them.
		ground *= 0.125f;
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				Vector2 cell = new Vector2((x - 540f) * 16f, (z - 540f) * 16f);
				float distance = Vector2.Distance(cell, position);
				int index = z * 1081 + x;
				// Heights are stored at 64 steps per unit.
				if (distance < radius)
				{
					float t = distance / radius;
					// The bowl is parabolic. With radius 100, depth 20 and ground at 50, a point
					// 50 away has t = 0.5 and target 50 - 20 * 0.75 = 35, stored as 2240. Min
					// keeps any ground that is already deeper, and the clamp keeps the value
					// inside a ushort.
					heights[index] = (ushort)Mathf.Clamp(Mathf.Min(heights[index], Mathf.RoundToInt((ground - depth * (1f - t * t)) * 64f)), 0, 65535);
				}
				else if (distance < outer)
				{
					float t = (distance - radius) / (outer - radius);
					// The rim rises to 0.2 of the depth at the crater's edge and falls to nothing
					// at the outer ring; depth 20 gives +4 at the edge. Max keeps any ground that
					// is already higher.
					heights[index] = (ushort)Mathf.Clamp(Mathf.Max(heights[index], Mathf.RoundToInt((ground + depth * 0.2f * (1f - t)) * 64f)), 0, 65535);
				}
			}
		}
		TerrainModify.UpdateArea(position.x - outer, position.y - outer, position.x + outer, position.y + outer, true, true, false);
	}

	// Scorches what grows on the ground: each tree within the radius catches fire with the given
	// probability (0..1).
	public static void BurnGround(Vector2 position, float radius, float probability)
	{
		// The seed comes from the position, so burning the same spot again with the same trees
		// makes the same choices.
		Randomizer randomizer = new Randomizer((int)(position.x * 31f + position.y));
		Vector3 center = new Vector3(position.x, 0f, position.y);
		TreeManager treeManager = Singleton<TreeManager>.instance;
		int minX = Mathf.Max((int)((position.x - radius) / 32f + 270f), 0);
		int minZ = Mathf.Max((int)((position.y - radius) / 32f + 270f), 0);
		int maxX = Mathf.Min((int)((position.x + radius) / 32f + 270f), 539);
		int maxZ = Mathf.Min((int)((position.y + radius) / 32f + 270f), 539);
		for (int z = minZ; z <= maxZ; z++)
		{
			for (int x = minX; x <= maxX; x++)
			{
				uint tree = treeManager.m_treeGrid[z * 540 + x];
				int guard = 0;
				while (tree != 0)
				{
					uint next = treeManager.m_trees.m_buffer[tree].m_nextGridTree;
					// The random draw is made only for live trees inside the radius, which keeps
					// the draw sequence tied to those trees.
					if (treeManager.m_trees.m_buffer[tree].m_flags != 0 && VectorUtils.LengthXZ(treeManager.m_trees.m_buffer[tree].Position - center) < radius && randomizer.Int32(1000u) < probability * 1000f)
					{
						// No group is passed, so these fires are not counted on any disaster.
						treeManager.BurnTree(tree, null, 128);
					}
					tree = next;
					if (++guard >= 262144)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
	}
}
