using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// The falling meteor of a meteor strike; the radii are those of the damage at intensity 55,
// scaled by the strike.
public class MeteorAI : VehicleAI
{
	public float m_craterRadius = 55f;

	public float m_destructionRadiusMax = 150f;

	public float m_burnRadiusMax = 250f;

	// The meteor is in the sky from the start; the strike gives its target as m_targetPos0.
	public override void CreateVehicle(ushort vehicleID, ref Vehicle data)
	{
		base.CreateVehicle(vehicleID, ref data);
		data.m_flags |= Vehicle.Flags.Spawned | Vehicle.Flags.Flying;
		Singleton<VehicleManager>.instance.AddToGrid(vehicleID, ref data);
	}

	// Each step the meteor flies m_maxSpeed straight at its target (the strike's estimate of the
	// impact frame rests on this); the step that reaches it is the impact.
	public override void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
	{
		uint frameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		Vehicle.Frame frame = data.GetFrameData((uint)data.m_lastFrame << 4);
		Vector3 target = data.m_targetPos0;
		Vector3 delta = target - frame.m_position;
		if (delta.magnitude <= m_info.m_maxSpeed)
		{
			Impact(vehicleID, target);
			return;
		}
		VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
		vehicleManager.RemoveFromGrid(vehicleID, ref data);
		frame.m_velocity = delta.normalized * m_info.m_maxSpeed;
		frame.m_position += frame.m_velocity;
		frame.m_rotation = Quaternion.LookRotation(frame.m_velocity);
		SetFrame(ref data, frameIndex, frame);
		vehicleManager.AddToGrid(vehicleID, ref data);
	}

	// The meteor leaves its disaster's group (which lets the strike activate) and digs its crater:
	// within it everything goes; buildings and nets fall out to the destruction radius, and fires
	// start out to the burn radius.
	private void Impact(ushort vehicleID, Vector3 position)
	{
		InstanceID id = default(InstanceID);
		id.Vehicle = vehicleID;
		InstanceManager.Group group = Singleton<InstanceManager>.instance.GetGroup(id);
		ushort disaster = (group != null) ? group.m_ownerInstance.Disaster : (ushort)0;
		int intensity = 55;
		int seed = vehicleID;
		if (disaster != 0)
		{
			DisasterData data = Singleton<DisasterManager>.instance.m_disasters.m_buffer[disaster];
			intensity = data.m_intensity;
			seed = (int)data.m_randomSeed;
		}
		Singleton<VehicleManager>.instance.ReleaseVehicle(vehicleID);
		// The same scale as the strike's hazard map: 1 at intensity 55.
		float scale = 0.2f + (float)intensity * 0.014545455f;
		float crater = m_craterRadius * scale;
		DisasterHelpers.DestroyStuff(seed, group, position, crater, crater, crater, crater, m_destructionRadiusMax * scale, crater, m_burnRadiusMax * scale);
		DisasterHelpers.MakeCrater(VectorUtils.XZ(position), crater, crater * 0.25f, true);
	}
}
