/*
 * Drives a wild animal's citizen instance: its status text, its link to a target building,
 * spawning at a source building, being blown by wind, and per-frame movement. Each frame either
 * flies ballistically while the Blown flag is set, or wanders toward m_targetPos and sometimes
 * picks a new point at the target building. GetTargetY and IsFreePosition are shared by spawning
 * and movement, and m_swimming switches both between terrain rules and underwater rules. The Blown
 * flag and m_waitCounter link AddWind, the frame step and the release rule in the instance step.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using System;
using UnityEngine;

public class WildlifeAI : AnimalAI
{
	public bool m_swimming;

	public EffectInfo m_randomEffect;

	public int m_effectInterval = 40;

	public override void InitializeAI()
	{
		base.InitializeAI();
		if ((UnityEngine.Object)m_randomEffect != (UnityEngine.Object)null)
		{
			m_randomEffect.InitializeEffect();
		}
	}

	public override void ReleaseAI()
	{
		if ((UnityEngine.Object)m_randomEffect != (UnityEngine.Object)null)
		{
			m_randomEffect.ReleaseEffect();
		}
		base.ReleaseAI();
	}

	public override Color GetColor(ushort instanceID, ref CitizenInstance data, InfoManager.InfoMode infoMode)
	{
		return base.GetColor(instanceID, ref data, infoMode);
	}

	public override string GetLocalizedStatus(ushort instanceID, ref CitizenInstance data, out InstanceID target)
	{
		// The checks run in order: blown, then floating, then stationary. A speed under 0.1, which
		// is a squared speed under 0.01, is reported as eating.
		bool isBlown = (data.m_flags & CitizenInstance.Flags.Blown) != 0;
		bool isFloating = (data.m_flags & CitizenInstance.Flags.Floating) != 0;
		if (isBlown)
		{
			target = InstanceID.Empty;
			return Locale.Get("ANIMAL_STATUS_FLYING");
		}
		if (isFloating)
		{
			target = InstanceID.Empty;
			return Locale.Get("CITIZEN_STATUS_CONFUSED");
		}
		CitizenInstance.Frame lastFrameData = data.GetLastFrameData();
		if (lastFrameData.m_velocity.sqrMagnitude < 0.01f)
		{
			target = InstanceID.Empty;
			return Locale.Get("ANIMAL_STATUS_EATING");
		}
		target = InstanceID.Empty;
		return Locale.Get("ANIMAL_STATUS_WANDERING");
	}

	public override void CreateInstance(ushort instanceID, ref CitizenInstance data)
	{
		base.CreateInstance(instanceID, ref data);
	}

	public override void LoadInstance(ushort instanceID, ref CitizenInstance data)
	{
		base.LoadInstance(instanceID, ref data);
		// Re-registers the loaded instance with its target building, matching the AddTargetCitizen
		// that SetTarget does.
		if (data.m_targetBuilding != 0)
		{
			BuildingManager instance = Singleton<BuildingManager>.instance;
			instance.m_buildings.m_buffer[(int)data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
		}
	}

	public override void SimulationStep(ushort instanceID, ref CitizenInstance data, Vector3 physicsLodRefPos)
	{
		base.SimulationStep(instanceID, ref data, physicsLodRefPos);
		// An instance that holds a citizen has that citizen released. Otherwise the instance
		// itself is released when it lacks the Character flag, or when it has no target building
		// and is not blown. A blown animal without a target therefore lasts until it lands and the
		// Blown flag is cleared.
		uint citizen = data.m_citizen;
		if (citizen != 0)
		{
			Singleton<CitizenManager>.instance.ReleaseCitizen(citizen);
		}
		else if ((data.m_targetBuilding == 0 && (data.m_flags & CitizenInstance.Flags.Blown) == 0) || (data.m_flags & CitizenInstance.Flags.Character) == 0)
		{
			Singleton<CitizenManager>.instance.ReleaseCitizenInstance(instanceID);
		}
	}

	public override void SetSource(ushort instanceID, ref CitizenInstance data, ushort sourceBuilding)
	{
		if (sourceBuilding != 0)
		{
			BuildingManager instance = Singleton<BuildingManager>.instance;
			BuildingInfo info = instance.m_buildings.m_buffer[(int)sourceBuilding].Info;
			// The instance is unspawned before it is moved, and it is spawned again below only if
			// the spawn point passes IsFreePosition.
			data.Unspawn(instanceID);
			Vector3 spawnPos;
			Vector3 targetPos;
			info.m_buildingAI.CalculateSpawnPosition(sourceBuilding, ref instance.m_buildings.m_buffer[(int)sourceBuilding], ref Singleton<SimulationManager>.instance.m_randomizer, m_info, out spawnPos, out targetPos);
			Quaternion rotation = Quaternion.identity;
			Vector3 direction = targetPos - spawnPos;
			// The animal only turns to face the target when the target is more than 0.1 away, so a
			// zero-length direction never reaches LookRotation.
			if (direction.sqrMagnitude > 0.01f)
			{
				rotation = Quaternion.LookRotation(direction);
			}
			spawnPos.y = GetTargetY(spawnPos);
			data.m_frame0.m_velocity = Vector3.zero;
			data.m_frame0.m_position = spawnPos;
			data.m_frame0.m_rotation = rotation;
			// All four frames are copied from the first, so the animal starts at rest at the spawn
			// point with nothing to interpolate from.
			data.m_frame1 = data.m_frame0;
			data.m_frame2 = data.m_frame0;
			data.m_frame3 = data.m_frame0;
			data.m_targetPos = targetPos;
			if (IsFreePosition(spawnPos))
			{
				data.Spawn(instanceID);
			}
		}
	}

	public override void SetTarget(ushort instanceID, ref CitizenInstance data, ushort targetIndex, bool targetIsNode)
	{
		if (targetIsNode)
		{
			// A node target counts as no target, since only buildings are tracked.
			targetIndex = 0;
		}
		// The building lists change only when the target really changes. The old building drops
		// the instance before the new one adds it, so each building's list stays consistent.
		if (targetIndex != data.m_targetBuilding)
		{
			if (data.m_targetBuilding != 0)
			{
				BuildingManager instance = Singleton<BuildingManager>.instance;
				instance.m_buildings.m_buffer[(int)data.m_targetBuilding].RemoveTargetCitizen(instanceID, ref data);
			}
			data.m_targetBuilding = targetIndex;
			if (data.m_targetBuilding != 0)
			{
				BuildingManager instance = Singleton<BuildingManager>.instance;
				instance.m_buildings.m_buffer[(int)data.m_targetBuilding].AddTargetCitizen(instanceID, ref data);
			}
		}
	}

	public override bool AddWind(ushort instanceID, ref CitizenInstance citizenData, Vector3 wind, InstanceManager.Group group)
	{
		// Only Character instances react. Wind starts the effect only when its upward part exceeds
		// 19.62, but keeps acting once the instance is already blown.
		if ((citizenData.m_flags & CitizenInstance.Flags.Character) != 0 && ((citizenData.m_flags & CitizenInstance.Flags.Blown) != 0 || wind.y > 19.62f))
		{
			CitizenInstance.Frame lastFrameData = citizenData.GetLastFrameData();
			// The velocity moves one eighth of the way toward the wind. For example, velocity 0
			// and wind (0,20,0) give (0,2.5,0).
			lastFrameData.m_velocity = lastFrameData.m_velocity * 0.875f + wind * 0.125f;
			wind.y = 0f;
			if (wind.sqrMagnitude > 0.01f)
			{
				lastFrameData.m_rotation = Quaternion.Lerp(lastFrameData.m_rotation, Quaternion.LookRotation(wind), 0.1f);
			}
			citizenData.SetLastFrameData(lastFrameData);
			if ((citizenData.m_flags & CitizenInstance.Flags.Blown) == 0)
			{
				// When a blow starts, the building target is dropped and the landing counter
				// restarts.
				SetTarget(instanceID, ref citizenData, 0);
				citizenData.m_flags = (citizenData.m_flags | CitizenInstance.Flags.Blown);
				citizenData.m_waitCounter = 0;
			}
			InstanceID empty = InstanceID.Empty;
			empty.CitizenInstance = instanceID;
			Singleton<InstanceManager>.instance.SetGroup(empty, group);
			return true;
		}
		return false;
	}

	public override void SimulationStep(ushort instanceID, ref CitizenInstance citizenData, ref CitizenInstance.Frame frameData, bool lodPhysics)
	{
		if ((citizenData.m_flags & CitizenInstance.Flags.Blown) != 0)
		{
			// The position advances in two half steps around the gravity and drag update. Starting
			// from velocity (0,2.5,0), the first half step adds 1.25 to y and vy becomes
			// (2.5-2.4525)*0.99 = 0.047.
			frameData.m_position += frameData.m_velocity * 0.5f;
			frameData.m_velocity.y = frameData.m_velocity.y - 2.4525f;
			frameData.m_velocity *= 0.99f;
			frameData.m_position += frameData.m_velocity * 0.5f;
			float targetY = GetTargetY(frameData.m_position);
			// Being at or below ground snaps the animal to the surface and stops it. After 100
			// grounded steps in a row the Blown flag is cleared and the step returns early,
			// skipping the effect roll.
			if (targetY > frameData.m_position.y)
			{
				frameData.m_velocity = Vector3.zero;
				frameData.m_position.y = targetY;
				citizenData.m_waitCounter = (byte)Mathf.Min((int)citizenData.m_waitCounter + 1, 255);
				if (citizenData.m_waitCounter >= 100)
				{
					citizenData.m_flags &= ~CitizenInstance.Flags.Blown;
					citizenData.m_waitCounter = 0;
					return;
				}
			}
			else
			{
				citizenData.m_waitCounter = 0;
			}
		}
		else
		{
			float sqrMagnitude = frameData.m_velocity.sqrMagnitude;
			if (sqrMagnitude > 0.01f)
			{
				frameData.m_position += frameData.m_velocity * 0.5f;
			}
			Vector3 delta = (Vector3)citizenData.m_targetPos - frameData.m_position;
			float distanceSqr = delta.sqrMagnitude;
			// The arrival radius grows with speed. With a squared speed of 1 it is sqrt(6), about
			// 2.45. Inside it there is a 1-in-20 chance each step to pick a new point at the
			// target building.
			float minDistanceSqr = Mathf.Max(sqrMagnitude * 3f, 6f);
			if (distanceSqr < minDistanceSqr && Singleton<SimulationManager>.instance.m_randomizer.Int32(20u) == 0 && citizenData.m_targetBuilding != 0)
			{
				BuildingManager instance = Singleton<BuildingManager>.instance;
				BuildingInfo info = instance.m_buildings.m_buffer[(int)citizenData.m_targetBuilding].Info;
				info.m_buildingAI.CalculateUnspawnPosition(citizenData.m_targetBuilding, ref instance.m_buildings.m_buffer[(int)citizenData.m_targetBuilding], ref Singleton<SimulationManager>.instance.m_randomizer, m_info, instanceID, out Vector3 randomTargetPos, out Vector3 endPos, out Vector2 _, out CitizenInstance.Flags _);
				randomTargetPos.y = GetTargetY(randomTargetPos);
				citizenData.m_targetPos = randomTargetPos;
				delta = (Vector3)citizenData.m_targetPos - frameData.m_position;
				distanceSqr = delta.sqrMagnitude;
			}
			float speed = m_info.m_walkSpeed;
			float acceleration = 2f;
			// Within 2 units of the target the desired velocity is zero.
			if (distanceSqr < 4f)
			{
				delta = Vector3.zero;
			}
			else
			{
				float distance = Mathf.Sqrt(distanceSqr);
				// Speed is capped by sqrt(2*distance) so the animal slows as it nears the target.
				// At distance 2 the cap is 2.
				speed = Mathf.Min(speed, Mathf.Sqrt(distance * acceleration));
				float nearDistance = Mathf.Max(1f, 0.5f * sqrMagnitude / acceleration);
				float farDistance = Mathf.Max(8f, 0.5f * sqrMagnitude / acceleration + speed);
				Vector3 nearPos = frameData.m_position + delta * (nearDistance / distance);
				Vector3 farPos = frameData.m_position + delta * (farDistance / distance);
				if (IsFreePosition(farPos))
				{
					Quaternion inverseRotation = Quaternion.Inverse(frameData.m_rotation);
					delta = inverseRotation * delta;
					// A target that is not well ahead, where local z is less than 1.7|x|, is
					// replaced by a turning vector. For example, local (3,0,1) becomes (3,0,5.1),
					// and the speed drops to min(1.5, 0.1*distance).
					if (delta.z < Mathf.Abs(delta.x) * 1.7f)
					{
						if (delta.x >= 0f)
						{
							delta.x = Mathf.Max(1f, delta.x);
						}
						else
						{
							delta.x = Mathf.Min(-1f, delta.x);
						}
						delta.z = Mathf.Abs(delta.x) * 1.7f;
						speed = Mathf.Min(1.5f, distance * 0.1f);
					}
					delta = Vector3.ClampMagnitude(frameData.m_rotation * delta, speed);
				}
				else if (IsFreePosition(nearPos))
				{
					citizenData.m_targetPos = nearPos;
					delta = Vector3.zero;
				}
				else if (IsFreePosition(frameData.m_position))
				{
					citizenData.m_targetPos = frameData.m_position;
					delta = Vector3.zero;
				}
				else
				{
					citizenData.Unspawn(instanceID);
					return;
				}
			}
			Vector3 velocityChange = delta - frameData.m_velocity;
			float changeLength = velocityChange.magnitude;
			// The velocity change per step is limited to a length of 2. For example, a change of
			// length 5 is scaled by 2/5.
			velocityChange *= acceleration / Mathf.Max(changeLength, acceleration);
			frameData.m_velocity += velocityChange;
			citizenData.m_targetPos.y = GetTargetY(frameData.m_position + frameData.m_velocity);
			// Vertical velocity is set to exactly the height difference to the next point, so the
			// animal follows the terrain or the swimming depth instead of accelerating vertically.
			frameData.m_velocity.y = citizenData.m_targetPos.y - frameData.m_position.y;
			float newSpeedSqr = frameData.m_velocity.sqrMagnitude;
			if (newSpeedSqr > 0.01f)
			{
				Vector3 direction = frameData.m_velocity;
				if (!lodPhysics)
				{
					Vector3 velocityDiff = Vector3.zero;
					float obstacleFactor = 0f;
					CheckCollisions(instanceID, ref citizenData, frameData.m_position, frameData.m_position + frameData.m_velocity, 0, ref velocityDiff, ref obstacleFactor);
					// Avoidance is skipped under LOD physics. When applied, it is averaged by
					// obstacleFactor, clamped to half the current speed, and only a quarter of it
					// turns the heading.
					if (obstacleFactor > 0.01f)
					{
						velocityDiff *= 1f / obstacleFactor;
						velocityDiff = Vector3.ClampMagnitude(velocityDiff, Mathf.Sqrt(newSpeedSqr) * 0.5f);
						frameData.m_velocity += velocityDiff;
						direction += velocityDiff * 0.25f;
					}
				}
				frameData.m_position += frameData.m_velocity * 0.5f;
				if (m_swimming)
				{
					// Swimmers pitch at most 0.1 times their horizontal speed up or down.
					float maxPitch = VectorUtils.LengthXZ(direction) * 0.1f;
					direction.y = Mathf.Clamp(direction.y, 0f - maxPitch, maxPitch);
				}
				if (direction.sqrMagnitude > 0.01f)
				{
					frameData.m_rotation = Quaternion.LookRotation(direction);
				}
			}
		}
		if ((object)m_randomEffect != null)
		{
			// An interval of 0 falls back to 40. Each step then has a 1-in-interval chance to
			// dispatch the effect.
			uint interval = (uint)((m_effectInterval != 0) ? m_effectInterval : 40);
			if (Singleton<SimulationManager>.instance.m_randomizer.Int32(interval) == 0)
			{
				InstanceID id = default(InstanceID);
				id.CitizenInstance = instanceID;
				EffectInfo.SpawnArea area = new EffectInfo.SpawnArea(frameData.m_position, Vector3.up, 0f);
				float velocity = 3.75f;
				Singleton<EffectManager>.instance.DispatchEffect(m_randomEffect, id, area, frameData.m_velocity * velocity, 0f, 1f, Singleton<CitizenManager>.instance.m_audioGroup);
			}
		}
	}

	private float GetTargetY(Vector3 position)
	{
		if (m_swimming)
		{
			// Swimmers stay one unit below the point where their full height would be underwater.
			// IsFreePosition requires matching water depth.
			return Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(position)) - m_info.m_height - 1f;
		}
		return Singleton<TerrainManager>.instance.SampleDetailHeight(position);
	}

	private bool IsFreePosition(Vector3 position)
	{
		TerrainManager.SurfaceCell surfaceCell = Singleton<TerrainManager>.instance.SampleDetailSurface(position);
		// Clipped, field, gravel and pavement cells are never free.
		if (surfaceCell.m_clipped != 0 || surfaceCell.m_field != 0 || surfaceCell.m_gravel != 0 || surfaceCell.m_pavementA != 0 || surfaceCell.m_pavementB != 0)
		{
			return false;
		}
		if (m_swimming)
		{
			float waterLevel = Singleton<TerrainManager>.instance.WaterLevel(VectorUtils.XZ(position));
			float terrainHeight = Singleton<TerrainManager>.instance.SampleDetailHeight(position);
			if (waterLevel < terrainHeight + m_info.m_height + 1f)
			{
				return false;
			}
		}
		else if (Singleton<TerrainManager>.instance.HasWater(VectorUtils.XZ(position)))
		{
			return false;
		}
		float minX = position.x - m_info.m_radius;
		float minZ = position.z - m_info.m_radius;
		float maxX = position.x + m_info.m_radius;
		float maxZ = position.z + m_info.m_radius;
		BuildingManager instance = Singleton<BuildingManager>.instance;
		// The building grid is 270 by 270 cells of 64 units, with the world origin at cell 135,
		// and the range is widened by 72 to catch buildings from neighbouring cells. For x = 0 and
		// radius 1, the cells run from 133 to 136.
		int minGridX = Mathf.Max((int)((minX - 72f) / 64f + 135f), 0);
		int minGridZ = Mathf.Max((int)((minZ - 72f) / 64f + 135f), 0);
		int maxGridX = Mathf.Min((int)((maxX + 72f) / 64f + 135f), 269);
		int maxGridZ = Mathf.Min((int)((maxZ + 72f) / 64f + 135f), 269);
		for (int i = minGridZ; i <= maxGridZ; i++)
		{
			for (int j = minGridX; j <= maxGridX; j++)
			{
				ushort buildingID = instance.m_buildingGrid[i * 270 + j];
				int count = 0;
				while (buildingID != 0)
				{
					instance.m_buildings.m_buffer[buildingID].GetInfoWidthLength(out BuildingInfo info, out int width, out int length);
					if (info.m_class.m_layer == ItemClass.Layer.Default)
					{
						Vector3 buildingPos = instance.m_buildings.m_buffer[buildingID].m_position;
						// A rough box test using the building's width and length comes first. The
						// exact rotated footprint, enlarged by the animal's radius, is checked
						// only when the boxes overlap.
						float margin = Mathf.Min(72f, (float)((width + length) * 4));
						float distance = Mathf.Max(Mathf.Max(minX - margin - buildingPos.x, minZ - margin - buildingPos.z), Mathf.Max(buildingPos.x - maxX - margin, buildingPos.z - maxZ - margin));
						if (distance < 0f)
						{
							instance.m_buildings.m_buffer[buildingID].CalculateMeshPosition(out Vector3 worldPos, out Quaternion rotation);
							Vector3 zAxis = rotation * new Vector3(0f, 0f, info.m_size.z * 0.5f + m_info.m_radius);
							Vector3 xAxis = rotation * new Vector3(info.m_size.x * 0.5f + m_info.m_radius, 0f, 0f);
							Quad2 quad = default(Quad2);
							quad.a = VectorUtils.XZ(worldPos - zAxis - xAxis);
							quad.b = VectorUtils.XZ(worldPos - zAxis + xAxis);
							quad.c = VectorUtils.XZ(worldPos + zAxis + xAxis);
							quad.d = VectorUtils.XZ(worldPos + zAxis - xAxis);
							if (quad.Intersect(VectorUtils.XZ(position)))
							{
								return false;
							}
						}
					}
					buildingID = instance.m_buildings.m_buffer[buildingID].m_nextGridBuilding;
					// More than 49152 links in one cell's list is treated as a broken chain. It is
					// logged and scanning of that cell stops.
					if (++count >= 49152)
					{
						CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
						break;
					}
				}
			}
		}
		return true;
	}

	public override bool IsSwimming()
	{
		return m_swimming;
	}
}
