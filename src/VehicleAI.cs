using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using UnityEngine;

// Base behaviour of every vehicle: where it comes from and goes to, what it carries, and what
// the info panels show about it.
public class VehicleAI : PrefabAI
{
	[NonSerialized]
	public VehicleInfo m_info;

	// How far above the ground the asset editor shows the model.
	public virtual float GetEditorVerticalOffset()
	{
		return 0f;
	}

	// Where the vehicle heads: its target building, else back to the building it belongs to; with
	// neither it is lost.
	public virtual string GetLocalizedStatus(ushort vehicleID, ref Vehicle data, out InstanceID target)
	{
		target = InstanceID.Empty;
		if (data.m_targetBuilding != 0)
		{
			target.Building = data.m_targetBuilding;
			return Locale.Get("VEHICLE_STATUS_GOINGTO");
		}
		if (data.m_sourceBuilding != 0)
		{
			target.Building = data.m_sourceBuilding;
			return Locale.Get("VEHICLE_STATUS_GOINGBACK");
		}
		return Locale.Get("VEHICLE_STATUS_CONFUSED");
	}

	public virtual string GetLocalizedStatus(ushort parkedVehicleID, ref VehicleParked data, out InstanceID target)
	{
		target = InstanceID.Empty;
		return Locale.Get("VEHICLE_STATUS_PARKED");
	}

	// The owner shown for the vehicle: the building it belongs to.
	public virtual InstanceID GetOwnerID(ushort vehicleID, ref Vehicle data)
	{
		InstanceID id = InstanceID.Empty;
		id.Building = data.m_sourceBuilding;
		return id;
	}

	// What the vehicle carries, as a locale key, an amount and a capacity.
	public virtual void GetBufferStatus(ushort vehicleID, ref Vehicle data, out string localeKey, out int current, out int max)
	{
		localeKey = "Default";
		GetSize(vehicleID, ref data, out current, out max);
	}

	// How far along its route the vehicle is; false for vehicles without a route.
	public virtual bool GetProgressStatus(ushort vehicleID, ref Vehicle data, out float current, out float max)
	{
		current = 0f;
		max = 0f;
		return false;
	}

	public virtual void GetSize(ushort vehicleID, ref Vehicle data, out int size, out int max)
	{
		size = data.m_transferSize;
		max = 0;
	}

	// The vehicle belongs to the source building: it is kept in the building's list of own
	// vehicles (Building.m_ownVehicles, linked through Vehicle.m_nextOwnVehicle).
	public virtual void SetSource(ushort vehicleID, ref Vehicle data, ushort sourceBuilding)
	{
		RemoveSource(vehicleID, ref data);
		data.m_sourceBuilding = sourceBuilding;
		AddSource(vehicleID, ref data);
	}

	// The vehicle heads for the target building: it is kept in the building's list of guest
	// vehicles (Building.m_guestVehicles, linked through Vehicle.m_nextGuestVehicle).
	public virtual void SetTarget(ushort vehicleID, ref Vehicle data, ushort targetBuilding)
	{
		RemoveTarget(vehicleID, ref data);
		data.m_targetBuilding = targetBuilding;
		AddTarget(vehicleID, ref data);
	}

	// A new vehicle slot was filled by VehicleManager.CreateVehicle. The base has nothing to
	// set up; source and target are given by the caller through SetSource / SetTarget.
	public virtual void CreateVehicle(ushort vehicleID, ref Vehicle data)
	{
	}

	// The vehicle is being released by VehicleManager.ReleaseVehicle: it leaves the lists of its
	// buildings and gives its path back.
	public virtual void ReleaseVehicle(ushort vehicleID, ref Vehicle data)
	{
		if (data.m_transportLine != 0)
		{
			// A line's vehicle leaves the line; it heads for a stop, not a building.
			Singleton<TransportManager>.instance.m_lines.m_buffer[data.m_transportLine].RemoveVehicle(vehicleID, ref data);
			data.m_targetBuilding = 0;
		}
		RemoveSource(vehicleID, ref data);
		RemoveTarget(vehicleID, ref data);
		data.m_sourceBuilding = 0;
		data.m_targetBuilding = 0;
		if (data.m_path != 0)
		{
			Singleton<PathManager>.instance.ReleasePath(data.m_path);
			data.m_path = 0;
		}
	}

	// The vehicle was read from a save. The building lists are not stored (the building loader
	// clears them), so the vehicle joins them again.
	public virtual void LoadVehicle(ushort vehicleID, ref Vehicle data)
	{
		data.m_nextOwnVehicle = 0;
		data.m_nextGuestVehicle = 0;
		AddSource(vehicleID, ref data);
		AddTarget(vehicleID, ref data);
	}

	// One simulation step of the vehicle at the front of a chain (every 16 frames). A vehicle whose
	// path is found drives along it at its top speed and arrives at its target at its end; one whose
	// path failed is given up. Otherwise it does not move: each vehicle of the chain keeps its last
	// position, at rest, in the frame slot of the current step.
	public virtual void SimulationStep(ushort vehicleID, ref Vehicle data, Vector3 physicsLodRefPos)
	{
		uint frameIndex = Singleton<SimulationManager>.instance.m_currentFrameIndex;
		VehicleManager vehicleManager = Singleton<VehicleManager>.instance;
		Vehicle[] vehicles = vehicleManager.m_vehicles.m_buffer;
		PathManager pathManager = Singleton<PathManager>.instance;
		byte pathFlags = (data.m_path != 0) ? pathManager.m_pathUnits.m_buffer[data.m_path].m_pathFindFlags : (byte)0;
		if ((pathFlags & PathManager.FLAG_FAILED) != 0)
		{
			vehicleManager.ReleaseVehicle(vehicleID);
			return;
		}
		if ((pathFlags & PathManager.FLAG_READY) != 0)
		{
			Vehicle.Frame frame = data.GetFrameData((uint)data.m_lastFrame << 4);
			Vector3 position;
			bool driving = pathManager.MoveAlongPath(ref data.m_path, ref data.m_pathPositionIndex, ref data.m_lastPathOffset, m_info.m_maxSpeed, out position);
			frame.m_velocity = position - frame.m_position;
			if (frame.m_velocity.sqrMagnitude > 0.01f)
			{
				frame.m_rotation = Quaternion.LookRotation(frame.m_velocity);
			}
			frame.m_position = position;
			bool spawned = (data.m_flags & Vehicle.Flags.Spawned) != 0;
			if (spawned)
			{
				vehicleManager.RemoveFromGrid(vehicleID, ref data);
			}
			SetFrame(ref data, frameIndex, frame);
			if (spawned)
			{
				vehicleManager.AddToGrid(vehicleID, ref data);
			}
			if (!driving)
			{
				pathManager.ReleasePath(data.m_path);
				data.m_path = 0u;
				if (ArriveAtTarget(vehicleID, ref data))
				{
					vehicleManager.ReleaseVehicle(vehicleID);
					return;
				}
			}
		}
		else
		{
			HoldPosition(ref data, frameIndex);
		}
		ushort trailer = data.m_trailingVehicle;
		int count = 0;
		while (trailer != 0)
		{
			HoldPosition(ref vehicles[trailer], frameIndex);
			trailer = vehicles[trailer].m_trailingVehicle;
			if (++count > 16384)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	// Called at the end of the vehicle's path; true ends its trip and the vehicle goes.
	protected virtual bool ArriveAtTarget(ushort vehicleID, ref Vehicle data)
	{
		return true;
	}

	private static void HoldPosition(ref Vehicle data, uint frameIndex)
	{
		Vehicle.Frame frame = data.GetFrameData((uint)data.m_lastFrame << 4);
		frame.m_velocity = Vector3.zero;
		SetFrame(ref data, frameIndex, frame);
	}

	// Stores the frame of the step in its slot (bits 4-5 of the frame index) as the last one.
	protected static void SetFrame(ref Vehicle data, uint frameIndex, Vehicle.Frame frame)
	{
		int slot = (int)((frameIndex >> 4) & 3u);
		switch (slot)
		{
		case 0:
			data.m_frame0 = frame;
			break;
		case 1:
			data.m_frame1 = frame;
			break;
		case 2:
			data.m_frame2 = frame;
			break;
		default:
			data.m_frame3 = frame;
			break;
		}
		data.m_lastFrame = (byte)slot;
	}

	private static void AddSource(ushort vehicleID, ref Vehicle data)
	{
		if (data.m_sourceBuilding == 0)
		{
			return;
		}
		Building[] buildings = Singleton<BuildingManager>.instance.m_buildings.m_buffer;
		data.m_nextOwnVehicle = buildings[data.m_sourceBuilding].m_ownVehicles;
		buildings[data.m_sourceBuilding].m_ownVehicles = vehicleID;
	}

	private static void AddTarget(ushort vehicleID, ref Vehicle data)
	{
		if (data.m_targetBuilding == 0)
		{
			return;
		}
		Building[] buildings = Singleton<BuildingManager>.instance.m_buildings.m_buffer;
		data.m_nextGuestVehicle = buildings[data.m_targetBuilding].m_guestVehicles;
		buildings[data.m_targetBuilding].m_guestVehicles = vehicleID;
	}

	private static void RemoveSource(ushort vehicleID, ref Vehicle data)
	{
		if (data.m_sourceBuilding == 0)
		{
			return;
		}
		Building[] buildings = Singleton<BuildingManager>.instance.m_buildings.m_buffer;
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		ushort previous = 0;
		ushort current = buildings[data.m_sourceBuilding].m_ownVehicles;
		int count = 0;
		while (current != 0)
		{
			if (current == vehicleID)
			{
				if (previous == 0)
				{
					buildings[data.m_sourceBuilding].m_ownVehicles = data.m_nextOwnVehicle;
				}
				else
				{
					vehicles[previous].m_nextOwnVehicle = data.m_nextOwnVehicle;
				}
				break;
			}
			previous = current;
			current = vehicles[current].m_nextOwnVehicle;
			if (++count > 16384)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		data.m_nextOwnVehicle = 0;
	}

	private static void RemoveTarget(ushort vehicleID, ref Vehicle data)
	{
		if (data.m_targetBuilding == 0)
		{
			return;
		}
		Building[] buildings = Singleton<BuildingManager>.instance.m_buildings.m_buffer;
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		ushort previous = 0;
		ushort current = buildings[data.m_targetBuilding].m_guestVehicles;
		int count = 0;
		while (current != 0)
		{
			if (current == vehicleID)
			{
				if (previous == 0)
				{
					buildings[data.m_targetBuilding].m_guestVehicles = data.m_nextGuestVehicle;
				}
				else
				{
					vehicles[previous].m_nextGuestVehicle = data.m_nextGuestVehicle;
				}
				break;
			}
			previous = current;
			current = vehicles[current].m_nextGuestVehicle;
			if (++count > 16384)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		data.m_nextGuestVehicle = 0;
	}

	// A transfer matched this vehicle with an offer: it takes the material and heads for the
	// offer's building.
	public virtual void StartTransfer(ushort vehicleID, ref Vehicle data, TransferManager.TransferReason material, TransferManager.TransferOffer offer)
	{
		data.m_transferType = (byte)material;
		SetTarget(vehicleID, ref data, offer.Building);
	}

	// The vehicle passes a toll booth: the toll is paid to the city and the booth counts it.
	public virtual void EnterTollRoad(ushort vehicleID, ref Vehicle data, ushort buildingID, ushort segmentID, int basePrice)
	{
		BuildingManager buildingManager = Singleton<BuildingManager>.instance;
		buildingManager.m_buildings.m_buffer[buildingID].m_customBuffer1 = (ushort)Mathf.Min(65535, buildingManager.m_buildings.m_buffer[buildingID].m_customBuffer1 + 1);
		if (basePrice != 0)
		{
			BuildingInfo info = buildingManager.m_buildings.m_buffer[buildingID].Info;
			Singleton<EconomyManager>.instance.AddResource(EconomyManager.Resource.PublicIncome, basePrice, info.m_class);
		}
	}
}
