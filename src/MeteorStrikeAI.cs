/*
 * Runs a meteor strike as a vehicle flying in from afar. When self-triggered, StartDisaster spawns
 * the small or large meteor, picked by intensity below 50, 50 km out along a direction built from
 * m_angle and the seeded randomizer, links it into the disaster's instance group and aims it at
 * the target. While emerging, SimulationStep detects and then follows the disaster as the
 * estimated impact frame nears, and PlayInstance plays the meteor's flight sound. After impact,
 * camera shake and explosion sound fade over 256 frames, and CanAffectAt and IsStillClearing track
 * a ring expanding at 0.125 m per frame from the target. UpdateHazardMap repeats StartDisaster's
 * first random draw, so its footprint leans along the same approach direction.
 */
using ColossalFramework;
using UnityEngine;

public class MeteorStrikeAI : DisasterAI
{
	public override void RenderInstance(RenderManager.CameraInfo cameraInfo, ushort disasterID, ref DisasterData data, ref Vector3 shake)
	{
		if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None)
		{
			SimulationManager instance = Singleton<SimulationManager>.instance;
			// Effects begin 32 frames after activation and last until 256 frames past that.
			int frame = (int)(instance.m_referenceFrameIndex - data.m_activationFrame) - 32;
			if (frame <= 0)
			{
				return;
			}
			if (frame >= 256)
			{
				return;
			}
			Vector3 localPos = cameraInfo.m_camera.transform.InverseTransformPoint(data.m_targetPosition);
			// Depth in camera space counts for a quarter, so a strike straight ahead feels nearer
			// than its true distance.
			localPos.z *= 0.25f;
			// Strength halves by about 500 m, for example 0.2 / (1 + 500*0.002) = 0.1, then falls
			// linearly to zero at frame 256.
			float strength = 0.2f / (1f + localPos.magnitude * 0.002f);
			float time = (float)frame + instance.m_referenceTimer;
			strength *= 1f - time / 256f;
			Vector3 offset;
			// Summing sines of unrelated frequencies gives an irregular wobble; each axis stays
			// within -2..2.
			offset.x = Mathf.Sin(time * 0.53f) + Mathf.Sin(time * 0.17f);
			offset.y = Mathf.Sin(time * 0.31f) + Mathf.Sin(time * 0.73f);
			offset.z = Mathf.Sin(time * 0.19f) + Mathf.Sin(time * 0.49f);
			shake += offset * strength;
		}
	}

	public override void PlayInstance(AudioManager.ListenerInfo listenerInfo, ushort disasterID, ref DisasterData data)
	{
		if ((data.m_flags & DisasterData.Flags.Emerging) != DisasterData.Flags.None && m_meteorSound != null)
		{
			InstanceID disaster = InstanceID.Empty;
			disaster.Disaster = disasterID;
			// m_tempList is a shared static buffer, so it is cleared before each fill.
			DisasterAI.m_tempList.Clear();
			InstanceManager.GetAllGroupInstances(disaster, DisasterAI.m_tempList);
			if (DisasterAI.m_tempList.m_size > 1)
			{
				VehicleManager instance = Singleton<VehicleManager>.instance;
				for (int i = 0; i < DisasterAI.m_tempList.m_size; i++)
				{
					InstanceID id = DisasterAI.m_tempList.m_buffer[i];
					ushort vehicle = id.Vehicle;
					if (vehicle != 0)
					{
						VehicleInfo info = instance.m_vehicles.m_buffer[(int)vehicle].Info;
						if (info == m_meteorInfoSmall || info == m_meteorInfoLarge)
						{
							if ((instance.m_vehicles.m_buffer[(int)vehicle].m_flags & Vehicle.Flags.Spawned) != Vehicle.Flags.None)
							{
								// Shifts the sampled frame per vehicle ID, so different vehicles'
								// interpolation windows are staggered.
								uint frameOffset = (uint)(vehicle << 4) / 16384u;
								uint referenceFrameIndex = Singleton<SimulationManager>.instance.m_referenceFrameIndex;
								uint offset = frameOffset;
								uint frame = referenceFrameIndex - offset;
								Vehicle.Frame frameData = instance.m_vehicles.m_buffer[(int)vehicle].GetFrameData(frame - 32u);
								Vehicle.Frame frameData2 = instance.m_vehicles.m_buffer[(int)vehicle].GetFrameData(frame - 16u);
								// Interpolates between the frames 32 and 16 back by the sub-step
								// within the current 16-frame block, plus the render timer.
								float t = ((float)(frame & 15u) + Singleton<SimulationManager>.instance.m_referenceTimer) * 0.0625f;
								Vector3 position = Vector3.Lerp(frameData.m_position, frameData2.m_position, t);
								Vector3 velocity = Vector3.Lerp(frameData.m_velocity, frameData2.m_velocity, t) * 3.75f;
								// Intensity 50 gives volume 0.75 and pitch 0.84; pitch is capped
								// at 1 for low intensities.
								float volume = Mathf.Clamp01(0.5f + (float)data.m_intensity * 0.005f);
								float pitch = Mathf.Clamp(1.04f - (float)data.m_intensity * 0.004f, 0.5f, 1f);
								Singleton<AudioManager>.instance.EffectGroup.AddPlayer(listenerInfo, (int)id.RawData, m_meteorSound, position, velocity, 5000f, volume, pitch);
							}
							// Stops after the first meteor vehicle found, whether or not it has
							// spawned.
							return;
						}
					}
				}
			}
		}
		else if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None && m_explosionSound != null)
		{
			SimulationManager simulationManager = Singleton<SimulationManager>.instance;
			int frame2 = (int)(simulationManager.m_referenceFrameIndex - data.m_activationFrame) - 32;
			if (frame2 > 0)
			{
				if (frame2 < 256)
				{
					float time = (float)frame2 + simulationManager.m_referenceTimer;
					float fade = 1f - time / 256f;
					InstanceID instanceID = InstanceID.Empty;
					instanceID.Disaster = disasterID;
					Vector3 targetPosition = data.m_targetPosition;
					// Square root of the faded loudness; intensity 50 halfway through (fade 0.5)
					// gives sqrt(0.375), about 0.61.
					float volume2 = Mathf.Sqrt(Mathf.Clamp01(fade * (0.5f + (float)data.m_intensity * 0.005f)));
					Singleton<AudioManager>.instance.EffectGroup.AddPlayer(listenerInfo, (int)instanceID.RawData, m_explosionSound, targetPosition, Vector3.zero, 7500f, volume2, 1f);
				}
			}
		}
	}

	public override void UpdateHazardMap(ushort disasterID, ref DisasterData data, byte[] map)
	{
		if ((data.m_flags & DisasterData.Flags.Located) != DisasterData.Flags.None & (data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active)) != DisasterData.Flags.None)
		{
			// Must match the meteor StartDisaster spawns, since its crater, destruction and burn
			// radii size the footprint.
			VehicleInfo vehicleInfo = (data.m_intensity < 50) ? m_meteorInfoSmall : m_meteorInfoLarge;
			MeteorAI meteorAI = vehicleInfo.m_vehicleAI as MeteorAI;
			if (meteorAI == null)
			{
				return;
			}
			ColossalFramework.Math.Randomizer randomizer = new ColossalFramework.Math.Randomizer(data.m_randomSeed);
			Vector3 direction;
			direction.x = Mathf.Sin(data.m_angle);
			// This is the randomizer's first draw, as in StartDisaster, so both compute the same
			// direction.
			direction.y = (float)randomizer.Int32(500, 1000) * 0.001f;
			direction.z = -Mathf.Cos(data.m_angle);
			direction = direction.normalized;
			Vector3 targetPosition = data.m_targetPosition;
			float growingSizeUncertaintyMeters = 100f;
			Vector3 offset;
			offset.x = (float)randomizer.Int32(-1000, 1000) * 0.001f;
			offset.y = 0f;
			offset.z = (float)randomizer.Int32(-1000, 1000) * 0.001f;
			// The jitter is stretched by up to twice when the offset lies along the approach
			// direction.
			targetPosition += offset * (growingSizeUncertaintyMeters * (1f + Mathf.Abs(Vector3.Dot(offset, direction))));
			// Intensity 0 gives scale 0.2 and intensity 100 gives 1.6545.
			float scale = 0.2f + (float)data.m_intensity * 0.014545455f;
			float innerRadius = meteorAI.m_craterRadius * scale;
			float destructionRadius = meteorAI.m_destructionRadiusMax * scale;
			float burnRadius = meteorAI.m_burnRadiusMax * scale;
			float radius = innerRadius;
			float outerRadius = Mathf.Max(innerRadius, Mathf.Max(destructionRadius, burnRadius)) + growingSizeUncertaintyMeters * 2f;
			// Bounds widen by the direction's horizontal parts to fit the footprint, which is
			// elongated along the flight path.
			float minX = targetPosition.x - outerRadius * (1f + Mathf.Abs(direction.x));
			float minZ = targetPosition.z - outerRadius * (1f + Mathf.Abs(direction.z));
			float maxX = targetPosition.x + outerRadius * (1f + Mathf.Abs(direction.x));
			float maxZ = targetPosition.z + outerRadius * (1f + Mathf.Abs(direction.z));
			int minCellX = Mathf.Max((int)((minX / 38.4f) + 128f), 2);
			int minCellZ = Mathf.Max((int)((minZ / 38.4f) + 128f), 2);
			int maxCellX = Mathf.Min((int)((maxX / 38.4f) + 128f), 253);
			int maxCellZ = Mathf.Min((int)((maxZ / 38.4f) + 128f), 253);
			Vector3 delta;
			delta.y = 0f;
			for (int i = minCellZ; i <= maxCellZ; i++)
			{
				delta.z = (((float)i - 128f) + 0.5f) * 38.4f - targetPosition.z;
				for (int j = minCellX; j <= maxCellX; j++)
				{
					delta.x = (((float)j - 128f) + 0.5f) * 38.4f - targetPosition.x;
					float distance = delta.magnitude;
					float dot = Vector3.Dot(delta, direction);
					// Pulls the distance in along the flight axis: a cell straight along the
					// direction (dot equal to distance) counts half as far, while a perpendicular
					// one (dot 0) is unchanged, so danger stretches along the approach line on
					// both sides.
					distance = (delta - direction * ((distance - distance / (1f + Mathf.Abs(dot) / Mathf.Max(1f, distance))) * Mathf.Sign(dot))).magnitude;
					if (distance < outerRadius)
					{
						float amount = Mathf.Min(1f, 1f - (distance - radius) / (outerRadius - radius));
						int index = i * 256 + j;
						// Same saturating blend as other hazard painters, so overlaps never exceed
						// 255.
						map[index] = (byte)(255 - (255 - map[index]) * (255 - Mathf.RoundToInt(amount * 255f)) / 255);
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
			VehicleManager instance = Singleton<VehicleManager>.instance;
			ColossalFramework.Math.Randomizer randomizer = new ColossalFramework.Math.Randomizer(data.m_randomSeed);
			// Snaps the target to the terrain height, so the meteor aims at the ground.
			data.m_targetPosition.y = Singleton<TerrainManager>.instance.SampleDetailHeight(data.m_targetPosition);
			Vector3 direction;
			direction.x = Mathf.Sin(data.m_angle);
			direction.y = (float)randomizer.Int32(500, 1000) * 0.001f;
			direction.z = -Mathf.Cos(data.m_angle);
			// The meteor spawns 50000 m from the target, above it, since direction.y is at least
			// 0.5 before normalising.
			direction = direction.normalized * 50000f;
			Vector3 pos = data.m_targetPosition + direction;
			VehicleInfo vehicleInfo = (data.m_intensity < 50) ? m_meteorInfoSmall : m_meteorInfoLarge;
			ushort vehicleID;
			if (instance.CreateVehicle(out vehicleID, ref randomizer, vehicleInfo, pos, TransferManager.TransferReason.None, false, false))
			{
				InstanceID disaster = default(InstanceID);
				InstanceID vehicle = default(InstanceID);
				disaster.Disaster = disasterID;
				vehicle.Vehicle = vehicleID;
				// Sharing the disaster's group with the vehicle lets IsStillEmerging and
				// PlayInstance find the meteor through that group.
				Singleton<InstanceManager>.instance.CopyGroup(disaster, vehicle);
				instance.m_vehicles.m_buffer[(int)vehicleID].SetTargetPos(0, data.m_targetPosition);
				data.m_flags |= DisasterData.Flags.Significant;
				// Resetting the random disaster cooldown happens only when the vehicle was
				// created.
				Singleton<DisasterManager>.instance.m_randomDisasterCooldown = 0;
			}
		}
	}

	protected override void DeactivateDisaster(ushort disasterID, ref DisasterData data)
	{
		base.DeactivateDisaster(disasterID, ref data);
		Singleton<DisasterManager>.instance.UnDetectDisaster(disasterID);
	}

	public override void SimulationStep(ushort disasterID, ref DisasterData data)
	{
		base.SimulationStep(disasterID, ref data);
		if ((data.m_flags & DisasterData.Flags.Emerging) != DisasterData.Flags.None)
		{
			uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
			uint estimatedActivationFrame = GetEstimatedActivationFrame(disasterID, ref data);
			// Detection starts 1755 frames before the estimated impact and camera following 320
			// frames before; both repeat every step within those windows.
			if (currentFrameIndex + 1755u > estimatedActivationFrame)
			{
				Singleton<DisasterManager>.instance.DetectDisaster(disasterID, false);
			}
			if (currentFrameIndex + 320u > estimatedActivationFrame)
			{
				Singleton<DisasterManager>.instance.FollowDisaster(disasterID);
			}
		}
	}

	public uint GetEstimatedActivationFrame(ushort disasterID, ref DisasterData data)
	{
		VehicleInfo vehicleInfo = (data.m_intensity < 50) ? m_meteorInfoSmall : m_meteorInfoLarge;
		// Travel time is 800000 divided by the meteor's max speed, floored at 1; a speed of 100
		// gives 8000 frames after m_startFrame.
		uint travelFrames = (uint)Mathf.RoundToInt(800000f / Mathf.Max(1f, vehicleInfo.m_maxSpeed));
		return data.m_startFrame + travelFrames;
	}

	protected override bool IsStillEmerging(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillEmerging(disasterID, ref data))
		{
			return true;
		}
		InstanceID instanceID = default(InstanceID);
		instanceID.Disaster = disasterID;
		InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(instanceID);
		// Emerging continues while the group still has at least two references.
		return group != null && group.m_refCount >= 2;
	}

	protected override bool IsStillActive(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillActive(disasterID, ref data))
		{
			return true;
		}
		uint elapsed = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		// After base activity ends, the strike stays active for 1024 frames past activation.
		return elapsed < 1024u;
	}

	public override int GetFireSpreadProbability(ushort disasterID, ref DisasterData data)
	{
		uint elapsed = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		// Probability starts at 187 and falls with elapsed thousand-frame blocks, for example 1500
		// / 16 = 93 at 8192 frames.
		return 1500 / (8 + ((int)elapsed >> 10));
	}

	protected override bool IsStillClearing(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillClearing(disasterID, ref data))
		{
			return true;
		}
		uint elapsed = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		// The cleared radius trails the ring's front by 1000 m and grows 0.125 m per frame.
		float clearedRadius = (float)elapsed * 0.125f - 1000f;
		Vector2 extent;
		extent.x = Mathf.Abs(data.m_targetPosition.x) + 4800f;
		extent.y = Mathf.Abs(data.m_targetPosition.z) + 4800f;
		// The bound is the target's absolute coordinates plus 4800 m per axis; a target at the
		// origin gives about 6788 m, so clearing ends near 62300 frames.
		float maxRadius = extent.magnitude;
		return maxRadius > clearedRadius;
	}

	public override bool CanAffectAt(ushort disasterID, ref DisasterData data, Vector3 position, out float priority)
	{
		if (!base.CanAffectAt(disasterID, ref data, position, out priority))
		{
			return false;
		}
		if ((data.m_flags & DisasterData.Flags.Emerging) != DisasterData.Flags.None)
		{
			return false;
		}
		float distance = ColossalFramework.Math.VectorUtils.LengthXZ(position - data.m_targetPosition);
		uint elapsed = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		// Affected band: the ring's front leads by 100 m plus twice the crater radius, and its
		// back trails by 1000 m.
		float minRadius = (float)elapsed * 0.125f - 1000f;
		float maxRadius = (float)elapsed * 0.125f + 100f;
		VehicleInfo vehicleInfo = (data.m_intensity < 50) ? m_meteorInfoSmall : m_meteorInfoLarge;
		MeteorAI meteorAI = vehicleInfo.m_vehicleAI as MeteorAI;
		if (meteorAI != null)
		{
			maxRadius += meteorAI.m_craterRadius * 2f;
		}
		// Priority is full 50 m inside the front and 500 m past the back edge and ramps linearly
		// to zero at each; it is set even when the position lies outside the band.
		priority = Mathf.Clamp01(Mathf.Min((maxRadius - distance) * 0.02f, (distance - minRadius) * 0.002f));
		return distance >= minRadius && distance <= maxRadius;
	}

	protected override float GetMinimumEdgeDistance()
	{
		float distance = 0f;
		if (m_meteorInfoSmall != null)
		{
			MeteorAI meteorAI = m_meteorInfoSmall.m_vehicleAI as MeteorAI;
			if (meteorAI != null)
			{
				// 1.6545454 equals the hazard-map scale at intensity 100, so this is the largest
				// scaled crater radius; with neither meteor set the result is 150.
				distance = Mathf.Max(distance, meteorAI.m_craterRadius * 1.6545454f);
			}
		}
		if (m_meteorInfoLarge != null)
		{
			MeteorAI meteorAI2 = m_meteorInfoLarge.m_vehicleAI as MeteorAI;
			if (meteorAI2 != null)
			{
				distance = Mathf.Max(distance, meteorAI2.m_craterRadius * 1.6545454f);
			}
		}
		return distance + 150f;
	}

	public override bool CanSelfTrigger()
	{
		return true;
	}

	public override bool HasDirection()
	{
		return true;
	}

	public override string GenerateName(ushort disasterID, ref DisasterData data)
	{
		// Seeding from m_randomSeed gives a disaster the same name every time.
		ColossalFramework.Math.Randomizer r = new ColossalFramework.Math.Randomizer(data.m_randomSeed);
		uint count = ColossalFramework.Globalization.Locale.Count("METEOR_TITLE");
		return ColossalFramework.Globalization.Locale.Get("METEOR_TITLE", r.Int32(count));
	}

	public override bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
	{
		subMode = InfoManager.SubInfoMode.WindPower;
		return true;
	}

	/// <summary>
	/// Used when intensity is below 50; m_meteorInfoLarge covers all higher intensities.
	/// </summary>
	public VehicleInfo m_meteorInfoSmall;

	public VehicleInfo m_meteorInfoLarge;

	public AudioInfo m_meteorSound;

	public AudioInfo m_explosionSound;
}
