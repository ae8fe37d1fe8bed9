using System;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

// People: they walk from their source building to their target building and end their trip
// there.
public class HumanAI : CitizenAI
{
	// Metres per simulation step at a normal walk.
	public float m_walkSpeed = 1.5f;

	public virtual void EnterParkArea(ushort instanceID, ref CitizenInstance citizenData, byte park, ushort gateID)
	{
	}

	public override void SetTarget(ushort instanceID, ref CitizenInstance data, ushort targetIndex, bool targetIsNode)
	{
		base.SetTarget(instanceID, ref data, targetIndex, targetIsNode);
		if (!StartPathFind(instanceID, ref data))
		{
			data.Unspawn(instanceID);
		}
	}

	// Sets where the walk goes: the way to the door of the target building, or to the target stop.
	// False when there is nowhere to go.
	protected virtual bool StartPathFind(ushort instanceID, ref CitizenInstance citizenData)
	{
		ushort target = citizenData.m_targetBuilding;
		if (target == 0)
		{
			return false;
		}
		if ((citizenData.m_flags & CitizenInstance.Flags.TargetIsNode) != CitizenInstance.Flags.None)
		{
			return StartPathFind(instanceID, ref citizenData, citizenData.GetLastFrameData().m_position, Singleton<NetManager>.instance.m_nodes.m_buffer[target].m_position, null, false, false);
		}
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		BuildingInfo info = buildingManager.m_buildings.m_buffer[target].Info;
		Randomizer randomizer = new Randomizer((int)instanceID << 8 | citizenData.m_targetSeed);
		Vector3 position;
		Vector3 door;
		Vector2 direction;
		CitizenInstance.Flags specialFlags;
		info.m_buildingAI.CalculateUnspawnPosition(target, ref buildingManager.m_buildings.m_buffer[target], ref randomizer, m_info, instanceID, out position, out door, out direction, out specialFlags);
		// The way there over the walkways, riding lines where they serve better; with no way found,
		// straight on.
		if (!StartPathFind(instanceID, ref citizenData, citizenData.GetLastFrameData().m_position, position, null, true, false))
		{
			citizenData.m_targetPos = new Vector4(position.x, position.y, position.z, 1f);
		}
		return true;
	}

	// Starts a path search from startPos to endPos on the pedestrian lanes (plus the vehicle's
	// lanes when a vehicle is given, and transport lanes when enableTransport is set); the
	// instance heads for endPos. Without ignoreCost a way longer than three times the straight
	// distance is refused. False when no lane is near both ends or no path unit is free.
	protected bool StartPathFind(ushort instanceID, ref CitizenInstance citizenData, Vector3 startPos, Vector3 endPos, VehicleInfo vehicleInfo, bool enableTransport, bool ignoreCost)
	{
		NetInfo.LaneType laneTypes = NetInfo.LaneType.Pedestrian;
		VehicleInfo.VehicleType vehicleTypes = VehicleInfo.VehicleType.None;
		if (vehicleInfo != null)
		{
			laneTypes |= NetInfo.LaneType.Vehicle;
			vehicleTypes |= vehicleInfo.m_vehicleType;
		}
		if (enableTransport)
		{
			laneTypes |= NetInfo.LaneType.TransportVehicle;
		}
		PathUnit.Position startPosA;
		PathUnit.Position startPosB;
		PathUnit.Position endPosA;
		PathUnit.Position endPosB;
		float startDistanceA;
		float startDistanceB;
		float endDistanceA;
		float endDistanceB;
		if (!PathManager.FindPathPosition(startPos, ItemClass.Service.None, NetInfo.LaneType.Pedestrian, VehicleInfo.VehicleType.None, false, false, 32f, out startPosA, out startPosB, out startDistanceA, out startDistanceB) || !PathManager.FindPathPosition(endPos, ItemClass.Service.None, NetInfo.LaneType.Pedestrian, VehicleInfo.VehicleType.None, false, false, 32f, out endPosA, out endPosB, out endDistanceA, out endDistanceB))
		{
			return false;
		}
		float maxLength = ignoreCost ? 0f : Vector3.Distance(startPos, endPos) * 3f;
		SimulationManager simulationManager = Singleton<SimulationManager>.instance;
		uint path;
		if (!Singleton<PathManager>.instance.CreatePath(out path, ref simulationManager.m_randomizer, simulationManager.m_currentBuildIndex, startPosA, startPosB, endPosA, endPosB, laneTypes, vehicleTypes, maxLength))
		{
			return false;
		}
		if (citizenData.m_path != 0)
		{
			Singleton<PathManager>.instance.ReleasePath(citizenData.m_path);
		}
		citizenData.m_path = path;
		citizenData.m_pathPositionIndex = 0;
		citizenData.m_lastPathOffset = startPosA.m_offset;
		citizenData.m_targetPos = new Vector4(endPos.x, endPos.y, endPos.z, 1f);
		return true;
	}

	// Called on reaching the target; true ends the trip and the instance goes inside. At a stop it
	// waits for the line's vehicle.
	protected virtual bool ArriveAtTarget(ushort instanceID, ref CitizenInstance citizenData)
	{
		if ((citizenData.m_flags & CitizenInstance.Flags.TargetIsNode) != CitizenInstance.Flags.None)
		{
			citizenData.m_flags |= CitizenInstance.Flags.WaitingTransport;
			return false;
		}
		return true;
	}

	// Picks a new spot at the target building when the instance hangs around there.
	protected virtual void SwitchBuildingTargetPos(ushort instanceID, ref CitizenInstance citizenData)
	{
	}

	// The way to the target changed (its building moved): it is worked out again.
	protected void InvalidPath(ushort instanceID, ref CitizenInstance citizenData)
	{
		if (citizenData.m_path != 0)
		{
			Singleton<PathManager>.instance.ReleasePath(citizenData.m_path);
			citizenData.m_path = 0u;
		}
		if (!StartPathFind(instanceID, ref citizenData))
		{
			citizenData.Unspawn(instanceID);
		}
	}

	// The stops where the ride at the place on the path gets on and off: the run of line segments
	// there. False when the place is not on a line.
	private static bool GetRide(uint path, int positionIndex, out ushort boardStop, out ushort exitStop)
	{
		PathManager pathManager = Singleton<PathManager>.instance;
		NetManager netManager = Singleton<NetManager>.instance;
		boardStop = 0;
		exitStop = 0;
		PathUnit.Position position;
		while (path != 0)
		{
			if (!pathManager.m_pathUnits.m_buffer[path].GetPosition(positionIndex, out position))
			{
				path = pathManager.m_pathUnits.m_buffer[path].m_nextPathUnit;
				positionIndex = 0;
				continue;
			}
			ushort stop = netManager.m_segments.m_buffer[position.m_segment].m_startNode;
			if (netManager.m_nodes.m_buffer[stop].m_transportLine == 0)
			{
				break;
			}
			if (boardStop == 0)
			{
				boardStop = stop;
			}
			exitStop = netManager.m_segments.m_buffer[position.m_segment].m_endNode;
			positionIndex++;
		}
		return boardStop != 0;
	}

	// Where its path rides a line the instance waits at the stop for a vehicle of the line that stands
	// there (arrived, its way on not taken yet) with room, and gets on: its citizen rides in it and is
	// counted as the line's passenger, and the instance leaves the street. False when the path does not
	// ride here.
	private bool WaitForRide(ushort instanceID, ref CitizenInstance citizenData)
	{
		ushort boardStop;
		ushort exitStop;
		if (!GetRide(citizenData.m_path, citizenData.m_pathPositionIndex, out boardStop, out exitStop))
		{
			return false;
		}
		citizenData.m_flags |= CitizenInstance.Flags.WaitingTransport;
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		ushort line = Singleton<NetManager>.instance.m_nodes.m_buffer[boardStop].m_transportLine;
		ref TransportLine lineData = ref Singleton<TransportManager>.instance.m_lines.m_buffer[line];
		int guard = 0;
		for (ushort vehicle = lineData.m_vehicles; vehicle != 0 && ++guard < VehicleManager.MAX_VEHICLE_COUNT; vehicle = vehicles[vehicle].m_nextLineVehicle)
		{
			int size;
			int max;
			vehicles[vehicle].Info.m_vehicleAI.GetSize(vehicle, ref vehicles[vehicle], out size, out max);
			if (vehicles[vehicle].m_path == 0 && vehicles[vehicle].m_targetBuilding == boardStop && size < max)
			{
				ref Citizen citizen = ref Singleton<CitizenManager>.instance.m_citizens.m_buffer[citizenData.m_citizen];
				citizen.m_vehicle = vehicle;
				vehicles[vehicle].m_transferSize++;
				lineData.AddPassenger(ref citizen);
				citizenData.m_flags &= ~CitizenInstance.Flags.WaitingTransport;
				citizenData.Unspawn(instanceID);
				break;
			}
		}
		return true;
	}

	// A rider gets off once its vehicle stands at the stop where its ride ends (or is gone): it comes
	// out where the vehicle is and walks on along its path from the walkway beside the stop.
	private void RideOn(ushort instanceID, ref CitizenInstance citizenData)
	{
		ref Citizen citizen = ref Singleton<CitizenManager>.instance.m_citizens.m_buffer[citizenData.m_citizen];
		ref Vehicle vehicle = ref Singleton<VehicleManager>.instance.m_vehicles.m_buffer[citizen.m_vehicle];
		ushort boardStop;
		ushort exitStop;
		GetRide(citizenData.m_path, citizenData.m_pathPositionIndex, out boardStop, out exitStop);
		bool running = (vehicle.m_flags & Vehicle.Flags.Created) != 0;
		if (running && (vehicle.m_path != 0 || vehicle.m_targetBuilding != exitStop))
		{
			return;
		}
		PathManager pathManager = Singleton<PathManager>.instance;
		while (GetRide(citizenData.m_path, citizenData.m_pathPositionIndex, out boardStop, out exitStop))
		{
			if (++citizenData.m_pathPositionIndex >= pathManager.m_pathUnits.m_buffer[citizenData.m_path].m_positionCount && pathManager.m_pathUnits.m_buffer[citizenData.m_path].m_nextPathUnit != 0)
			{
				pathManager.ReleaseFirstUnit(ref citizenData.m_path);
				citizenData.m_pathPositionIndex = 0;
			}
		}
		PathUnit.Position position;
		pathManager.m_pathUnits.m_buffer[citizenData.m_path].GetPosition(citizenData.m_pathPositionIndex, out position);
		citizenData.m_lastPathOffset = position.m_offset;
		citizen.m_vehicle = 0;
		if (running)
		{
			vehicle.m_transferSize--;
			CitizenInstance.Frame frame = citizenData.GetLastFrameData();
			frame.m_position = vehicle.GetLastFramePosition();
			citizenData.SetLastFrameData(frame);
		}
		citizenData.Spawn(instanceID);
	}

	public override void ReleaseInstance(ushort instanceID, ref CitizenInstance data)
	{
		if (data.m_path != 0)
		{
			Singleton<PathManager>.instance.ReleasePath(data.m_path);
			data.m_path = 0u;
		}
		base.ReleaseInstance(instanceID, ref data);
	}

	public override void SimulationStep(ushort instanceID, ref CitizenInstance data, Vector3 physicsLodRefPos)
	{
		if (Singleton<CitizenManager>.instance.m_citizens.m_buffer[data.m_citizen].m_vehicle != 0)
		{
			RideOn(instanceID, ref data);
			return;
		}
		if ((data.m_flags & CitizenInstance.Flags.Character) == CitizenInstance.Flags.None && data.m_targetBuilding != 0)
		{
			data.Spawn(instanceID);
		}
		base.SimulationStep(instanceID, ref data, physicsLodRefPos);
	}

	// Walks along its path once it is found (to its start first), then straight to the target
	// position; there the trip ends or the instance hangs around. A path that failed is dropped. Where
	// the path rides a line the instance waits at the stop.
	public override void SimulationStep(ushort instanceID, ref CitizenInstance citizenData, ref CitizenInstance.Frame frameData, bool lodPhysics)
	{
		Vector3 target = citizenData.m_targetPos;
		bool onPath = false;
		if (citizenData.m_path != 0)
		{
			PathManager pathManager = Singleton<PathManager>.instance;
			byte flags = pathManager.m_pathUnits.m_buffer[citizenData.m_path].m_pathFindFlags;
			if ((flags & (PathManager.FLAG_READY | PathManager.FLAG_FAILED)) == 0 || ((flags & PathManager.FLAG_READY) != 0 && WaitForRide(instanceID, ref citizenData)))
			{
				frameData.m_velocity = Vector3.zero;
				return;
			}
			Vector3 point = target;
			onPath = (flags & PathManager.FLAG_READY) != 0 && pathManager.MoveAlongPath(ref citizenData.m_path, ref citizenData.m_pathPositionIndex, ref citizenData.m_lastPathOffset, 0f, out point);
			if (onPath && VectorUtils.LengthXZ(point - frameData.m_position) <= m_walkSpeed)
			{
				onPath = pathManager.MoveAlongPath(ref citizenData.m_path, ref citizenData.m_pathPositionIndex, ref citizenData.m_lastPathOffset, m_walkSpeed, out point);
			}
			if (onPath)
			{
				target = point;
			}
			else
			{
				pathManager.ReleasePath(citizenData.m_path);
				citizenData.m_path = 0u;
			}
		}
		Vector3 delta = target - frameData.m_position;
		delta.y = 0f;
		float distance = delta.magnitude;
		if (distance <= m_walkSpeed)
		{
			frameData.m_position = new Vector3(target.x, frameData.m_position.y, target.z);
			frameData.m_velocity = Vector3.zero;
			if (onPath)
			{
				return;
			}
			if (ArriveAtTarget(instanceID, ref citizenData))
			{
				Singleton<CitizenManager>.instance.ReleaseCitizenInstance(instanceID);
			}
			else
			{
				SwitchBuildingTargetPos(instanceID, ref citizenData);
			}
			return;
		}
		Vector3 velocity = delta * (m_walkSpeed / distance);
		if (!lodPhysics)
		{
			Vector3 push = Vector3.zero;
			float divider = 0f;
			CheckCollisions(instanceID, ref citizenData, frameData.m_position, frameData.m_position + velocity, citizenData.m_targetBuilding, ref push, ref divider);
			if (divider > 0.01f)
			{
				velocity += Vector3.ClampMagnitude(push / divider, m_walkSpeed * 0.5f);
			}
		}
		frameData.m_velocity = velocity;
		frameData.m_position += velocity;
		frameData.m_position.y = Singleton<TerrainManager>.instance.SampleDetailHeight(frameData.m_position);
		if (velocity.sqrMagnitude > 0.01f)
		{
			frameData.m_rotation = Quaternion.LookRotation(velocity);
		}
	}
}
