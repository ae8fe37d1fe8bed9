using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// The funnel of a tornado, moving over the map as a vehicle.
public class VortexAI : VehicleAI
{
	// How far the funnel reaches at intensity 100 and full spin; its core is half of it.
	public float m_damageRadius = 100f;

	public override void CreateVehicle(ushort vehicleID, ref Vehicle data)
	{
		base.CreateVehicle(vehicleID, ref data);
		data.m_flags |= Vehicle.Flags.Spawned;
		Singleton<VehicleManager>.instance.AddToGrid(vehicleID, ref data);
	}

	// The tornado gives the path as m_targetPos0 (its target) and m_targetPos1 (the end). Each step
	// the funnel moves m_maxSpeed along the ground towards m_targetPos0, taking up m_targetPos1 once
	// there, and is gone past the end. Its spin (m_angleVelocity, 0..1) winds up over the first
	// steps; what it passes is struck within its reach.
	public override void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
	{
		uint frameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		Vehicle.Frame frame = data.GetFrameData((uint)data.m_lastFrame << 4);
		VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
		if (VectorUtils.LengthXZ((Vector3)data.m_targetPos0 - frame.m_position) < 1f)
		{
			if (data.m_targetPos1 == data.m_targetPos0)
			{
				vehicleManager.ReleaseVehicle(vehicleID);
				return;
			}
			data.m_targetPos0 = data.m_targetPos1;
		}
		Vector3 delta = (Vector3)data.m_targetPos0 - frame.m_position;
		delta.y = 0f;
		frame.m_velocity = Vector3.ClampMagnitude(delta, m_info.m_maxSpeed);
		frame.m_position += frame.m_velocity;
		frame.m_position.y = Singleton<TerrainManager>.instance.SampleDetailHeight(frame.m_position);
		frame.m_angleVelocity = Mathf.Min(1f, frame.m_angleVelocity + 0.125f);
		InstanceID id = default(InstanceID);
		id.Vehicle = vehicleID;
		InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
		ushort disaster = (group != null) ? group.m_ownerInstance.Disaster : (ushort)0;
		int intensity = 50;
		int seed = vehicleID;
		if (disaster != 0)
		{
			intensity = Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_intensity;
			seed = (int)Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster].m_randomSeed;
		}
		float reach = m_damageRadius * (float)intensity * 0.01f * frame.m_angleVelocity;
		// Out of the grid while it strikes, so the funnel does not take itself with the vehicles
		// it passes.
		vehicleManager.RemoveFromGrid(vehicleID, ref data);
		DisasterHelpers.DestroyStuff(seed + (int)frameIndex, group, frame.m_position, reach * 0.5f, reach * 0.5f, 0f, reach * 0.5f, reach, 0f, 0f);
		SetFrame(ref data, frameIndex, frame);
		vehicleManager.AddToGrid(vehicleID, ref data);
	}
}
