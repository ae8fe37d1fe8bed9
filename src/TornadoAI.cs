/*
 * Drives a tornado disaster through its emerging, active and deactivated phases. Self-triggered
 * tornadoes get an emerging period in which the weather is forced stormy. On activation a vortex
 * vehicle is spawned that travels through the target, and the disaster's instance group is copied
 * onto it. The disaster stays active while that group holds at least two references. A seeded
 * segment along the disaster angle paints the hazard map, audio follows the first vortex vehicle
 * found in the group, and deactivation zeroes the forced rain and cloud targets.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class TornadoAI : WeatherDisasterAI
{
	public override void PlayInstance(AudioManager.ListenerInfo listenerInfo, ushort disasterID, ref DisasterData data)
	{
		// Sound is produced only while the disaster is active and a vortex sound is assigned.
		if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None && this.m_vortexSound != null)
		{
			InstanceID id = InstanceID.Empty;
			id.Disaster = disasterID;
			// m_tempList is a static list shared through DisasterAI, so it is cleared before each
			// fill.
			DisasterAI.m_tempList.Clear();
			InstanceManager.GetAllGroupInstances(id, DisasterAI.m_tempList);
			if (DisasterAI.m_tempList.m_size > 1)
			{
				VehicleManager instance = Singleton<VehicleManager>.instance;
				for (int i = 0; i < DisasterAI.m_tempList.m_size; i++)
				{
					InstanceID instanceID = DisasterAI.m_tempList.m_buffer[i];
					ushort vehicle = instanceID.Vehicle;
					if (vehicle != 0)
					{
						VehicleInfo info = instance.m_vehicles.m_buffer[(int)vehicle].Info;
						if (info == this.m_vortexInfo)
						{
							if ((instance.m_vehicles.m_buffer[(int)vehicle].m_flags & Vehicle.Flags.Spawned) != Vehicle.Flags.None)
							{
								// The per-vehicle offset staggers which frame slot is read:
								// (vehicle << 4) / 16384, so vehicle 2048 gives 32768 / 16384 = 2
								// frames earlier.
								uint frameOffset = (uint)((int)vehicle << 4) / 16384u;
								uint frameIndex = Singleton<SimulationManager>.instance.m_referenceFrameIndex - frameOffset;
								// Interpolates between the samples 32 and 16 frames back; t is the
								// position within the 16-frame step plus the reference timer,
								// scaled by 1/16 (0.0625).
								Vehicle.Frame previousFrame = instance.m_vehicles.m_buffer[(int)vehicle].GetFrameData(frameIndex - 32u);
								Vehicle.Frame nextFrame = instance.m_vehicles.m_buffer[(int)vehicle].GetFrameData(frameIndex - 16u);
								float t = ((float)(frameIndex & 15u) + Singleton<SimulationManager>.instance.m_referenceTimer) * 0.0625f;
								Vector3 position = Vector3.Lerp(previousFrame.m_position, nextFrame.m_position, t);
								Vector3 velocity = Vector3.Lerp(previousFrame.m_velocity, nextFrame.m_velocity, t) * 3.75f;
								float volume = Mathf.Lerp(previousFrame.m_angleVelocity, nextFrame.m_angleVelocity, t);
								// Intensity scales the angular-velocity volume: at intensity 100
								// the factor is 0.5 + 0.5 = 1.0, at 0 it halves it, and the result
								// is clamped to 0..1.
								volume = Mathf.Clamp01(volume * (0.5f + (float)data.m_intensity * 0.005f));
								// Falls with intensity and stays within 0.5..1: intensity 10 gives
								// 1.04 - 0.04 = 1.0, intensity 100 gives 0.64.
								float attenuationTimeMultiplier = Mathf.Clamp(1.04f - (float)data.m_intensity * 0.004f, 0.5f, 1f);
								Singleton<AudioManager>.instance.EffectGroup.AddPlayer(listenerInfo, (int)instanceID.RawData, this.m_vortexSound, position, velocity, 5000f, volume, attenuationTimeMultiplier);
							}
							// Stops at the first vortex vehicle found in the group, whether or not
							// it is spawned.
							break;
						}
					}
				}
			}
		}
	}

	public override void UpdateHazardMap(ushort disasterID, ref DisasterData data, byte[] map)
	{
		// Painted once the disaster has a location and is emerging or active, so the map can show
		// the path before the vortex exists.
		if ((data.m_flags & DisasterData.Flags.Located) != DisasterData.Flags.None && (data.m_flags & (DisasterData.Flags.Emerging | DisasterData.Flags.Active)) != DisasterData.Flags.None)
		{
			// Without a VortexAI on the vortex prefab no hazard is drawn.
			VortexAI vortexAI = this.m_vortexInfo.m_vehicleAI as VortexAI;
			if (vortexAI == null)
			{
				return;
			}
			// Half the length, intensity*10+400, equals the offset ActivateDisaster uses for the
			// spawn and end points, and (-sin, cos) is the opposite of that method's direction, so
			// end a lies on the spawn side. Intensity 50 gives length 1800 and bulge 450.
			float length = ((float)data.m_intensity * 10f + 400f) * 2f;
			float bulge = length * 0.25f;
			// Seeded from the disaster's random seed, so the jitter is identical on every repaint.
			Randomizer randomizer = new Randomizer(data.m_randomSeed);
			Vector2 center = VectorUtils.XZ(data.m_targetPosition);
			Vector2 direction = default(Vector2);
			direction.x = -Mathf.Sin(data.m_angle);
			direction.y = Mathf.Cos(data.m_angle);
			Segment2 segment = default(Segment2);
			segment.a = center - direction * (length * 0.5f);
			segment.b = center + direction * (length * 0.5f);
			float offsetRange = 300f;
			// Each endpoint coordinate is jittered by up to about ±300 units (Int32(-1000,1000) *
			// 0.001 * 300).
			segment.a.x += (float)randomizer.Int32(-1000, 1000) * 0.001f * offsetRange;
			segment.a.y += (float)randomizer.Int32(-1000, 1000) * 0.001f * offsetRange;
			segment.b.x += (float)randomizer.Int32(-1000, 1000) * 0.001f * offsetRange;
			segment.b.y += (float)randomizer.Int32(-1000, 1000) * 0.001f * offsetRange;
			float minDistance = 0f;
			// Hazard reaches this far from the bulged segment; intensity 50 gives 1000 + 600 =
			// 1600 units.
			float maxDistance = (float)data.m_intensity * 20f + offsetRange * 2f;
			Vector2 min = segment.Min() - new Vector2(maxDistance + bulge, maxDistance + bulge);
			Vector2 max = segment.Max() + new Vector2(maxDistance + bulge, maxDistance + bulge);
			// World coordinates map onto a 256×256 grid of 38.4-unit cells centred on index 128;
			// the loops are kept to indices 2..253.
			int minX = Mathf.Max((int)(min.x / 38.4f + 128f), 2);
			int minZ = Mathf.Max((int)(min.y / 38.4f + 128f), 2);
			int maxX = Mathf.Min((int)(max.x / 38.4f + 128f), 253);
			int maxZ = Mathf.Min((int)(max.y / 38.4f + 128f), 253);
			WeatherManager instance = Singleton<WeatherManager>.instance;
			for (int i = minZ; i <= maxZ; i++)
			{
				// Samples at the cell centre (+0.5).
				float y = ((float)i - 128f + 0.5f) * 38.4f;
				for (int j = minX; j <= maxX; j++)
				{
					float x = ((float)j - 128f + 0.5f) * 38.4f;
					float segmentT;
					float distance = Mathf.Sqrt(segment.DistanceSqr(new Vector2(x, y), out segmentT));
					// centerOffset runs -1..1 along the segment; subtracting bulge*sqrt(1-c²)
					// widens the zone by the full bulge at the midpoint and not at all at the
					// ends.
					float centerOffset = 2f * segmentT - 1f;
					distance -= bulge * Mathf.Sqrt(Mathf.Max(0f, 1f - centerOffset * centerOffset));
					if (distance < maxDistance)
					{
						// Linear falloff from 1 on the bulged segment to 0 at maxDistance; with
						// maxDistance 1600 a cell 400 away gets 0.75, and negative distances after
						// the bulge are capped at 1.
						float hazard = Mathf.Min(1f, 1f - (distance - minDistance) / (maxDistance - minDistance));
						// The wind factor is 0.75 + 0.25 × wind speed, so wind speed 1 leaves the
						// value unchanged; the result is capped at 1.
						hazard = Mathf.Min(1f, hazard * (instance.GetWindSpeed(new Vector2(x, y)) * 0.25f + 0.75f));
						if (hazard > 0f)
						{
							// Squaring sharpens the falloff: 0.75 becomes 0.5625.
							hazard *= hazard;
							int index = i * 256 + j;
							// Screen-style blend, so overlapping hazards only raise a cell: old
							// 128 and new 128 give 255 - 127*127/255 = 192.
							map[index] = (byte)(255 - (255 - (int)map[index]) * (255 - Mathf.RoundToInt(hazard * 255f)) / 255);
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
			// Self-triggered tornadoes snap to terrain height and activate m_emergingDuration
			// frames after their start.
			data.m_targetPosition.y = Singleton<TerrainManager>.instance.SampleDetailHeight(data.m_targetPosition);
			data.m_activationFrame = data.m_startFrame + this.m_emergingDuration;
			data.m_flags |= DisasterData.Flags.Significant;
			Singleton<DisasterManager>.instance.m_randomDisasterCooldown = 0;
		}
	}

	protected override void ActivateDisaster(ushort disasterID, ref DisasterData data)
	{
		base.ActivateDisaster(disasterID, ref data);
		VehicleManager instance = Singleton<VehicleManager>.instance;
		Randomizer randomizer = new Randomizer(data.m_randomSeed);
		Vector3 vector;
		vector.x = Mathf.Sin(data.m_angle);
		vector.y = 0f;
		vector.z = -Mathf.Cos(data.m_angle);
		// The spawn point lies intensity*10+400 units from the target along (sin, 0, -cos), so
		// intensity 50 gives 900. pos2 mirrors it, so the two target positions lead through the
		// target and out the far side.
		vector = vector.normalized * ((float)data.m_intensity * 10f + 400f);
		Vector3 pos = data.m_targetPosition + vector;
		Vector3 pos2 = data.m_targetPosition - vector;
		ushort vehicleID;
		if (instance.CreateVehicle(out vehicleID, ref randomizer, this.m_vortexInfo, pos, TransferManager.TransferReason.None, false, false))
		{
			InstanceID src = InstanceID.Empty;
			InstanceID dst = InstanceID.Empty;
			src.Disaster = disasterID;
			dst.Vehicle = vehicleID;
			// Copying the disaster's group onto the vehicle links it to the group that
			// PlayInstance and IsStillActive read.
			Singleton<InstanceManager>.instance.CopyGroup(src, dst);
			instance.m_vehicles.m_buffer[(int)vehicleID].SetTargetPos(0, data.m_targetPosition);
			instance.m_vehicles.m_buffer[(int)vehicleID].SetTargetPos(1, pos2);
		}
		// Follows the disaster whether or not the vortex could be created.
		Singleton<DisasterManager>.instance.FollowDisaster(disasterID);
	}

	protected override void DeactivateDisaster(ushort disasterID, ref DisasterData data)
	{
		base.DeactivateDisaster(disasterID, ref data);
		Singleton<DisasterManager>.instance.UnDetectDisaster(disasterID);
		// SimulationStep stops re-forcing weather once the disaster is neither emerging nor
		// active, so these zeroed targets remain.
		Singleton<WeatherManager>.instance.m_targetRain = 0f;
		Singleton<WeatherManager>.instance.m_targetCloud = 0f;
	}

	public override void SimulationStep(ushort disasterID, ref DisasterData data)
	{
		base.SimulationStep(disasterID, ref data);
		if ((data.m_flags & DisasterData.Flags.Emerging) != DisasterData.Flags.None)
		{
			uint currentFrameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
			// Storm weather begins 1755 frames before activation; with the default 4096-frame
			// emergence that is 2341 frames after start.
			if (currentFrameIndex + 1755u > data.m_activationFrame)
			{
				Singleton<DisasterManager>.instance.DetectDisaster(disasterID, false);
				Singleton<WeatherManager>.instance.m_forceWeatherOn = 2f;
				Singleton<WeatherManager>.instance.m_targetFog = 0f;
				Singleton<WeatherManager>.instance.m_targetRain = this.m_targetRain;
				Singleton<WeatherManager>.instance.m_targetCloud = 1f;
			}
		}
		else if ((data.m_flags & DisasterData.Flags.Active) != DisasterData.Flags.None)
		{
			// Reapplied every step while active, with the same values set near the end of
			// emergence.
			Singleton<WeatherManager>.instance.m_forceWeatherOn = 2f;
			Singleton<WeatherManager>.instance.m_targetFog = 0f;
			Singleton<WeatherManager>.instance.m_targetRain = this.m_targetRain;
			Singleton<WeatherManager>.instance.m_targetCloud = 1f;
		}
	}

	protected override bool IsStillEmerging(ushort disasterID, ref DisasterData data)
	{
		// Stays emerging until the activation frame even when the base check would end it.
		return base.IsStillEmerging(disasterID, ref data) || Singleton<SimulationManager>.instance.m_currentFrameIndex < data.m_activationFrame;
	}

	protected override bool IsStillActive(ushort disasterID, ref DisasterData data)
	{
		if (base.IsStillActive(disasterID, ref data))
		{
			return true;
		}
		InstanceID id = InstanceID.Empty;
		id.Disaster = disasterID;
		InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
		// With no group the disaster ends; otherwise it needs at least two references.
		return group != null && group.m_refCount >= 2;
	}

	public override int GetFireSpreadProbability(ushort disasterID, ref DisasterData data)
	{
		// Chance is 100 / (1 + frames/64): 100 at activation, 50 after 64 frames, 33 after 128,
		// and 1 after 6336.
		uint frames = Singleton<SimulationManager>.instance.m_currentFrameIndex - data.m_activationFrame;
		return 100 / (1 + ((int)frames >> 6));
	}

	public override bool CanSelfTrigger()
	{
		return true;
	}

	public override bool HasDirection()
	{
		return true;
	}

	public override bool GetHazardSubMode(out InfoManager.SubInfoMode subMode)
	{
		// Hazard is shown under the weather-detection info sub-mode.
		subMode = InfoManager.SubInfoMode.WeatherDetection;
		return true;
	}

	public VehicleInfo m_vortexInfo;

	public AudioInfo m_vortexSound;

	/// <summary>
	/// Frames between start and activation for self-triggered tornadoes.
	/// </summary>
	public uint m_emergingDuration = 4096u;

	/// <summary>
	/// Rain target forced on the weather manager late in emergence and while active.
	/// </summary>
	public float m_targetRain = 1f;
}
