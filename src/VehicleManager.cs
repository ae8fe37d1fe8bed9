/*
 * Slot 0 of both vehicle arrays is taken at start-up, so 0 can stand for "no vehicle" in returns,
 * links and grid lists, and every count subtracts that slot. Create and Release keep the slot
 * flags, the counts, the grid and the instance records in step. Spawned vehicles are chained per
 * map cell through m_nextGridVehicle, with each chain's head kept in m_vehicleGrid. Saving writes
 * the flags first, then prefab indices, then per-slot fields; loading reads them back in the same
 * order, and AfterDeserialize rebuilds the grid once prefabs are bound.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.IO;
using ColossalFramework.Math;
using UnityEngine;

// Owns the vehicles, moving and parked, and their names; steps every vehicle once every 16 frames
// and measures the city's traffic flow: the mean speed of the road vehicles against their top
// speed, taken over each period of 256 frames.
public class VehicleManager : SimulationManagerBase<VehicleManager, VehicleProperties>, ISimulationManager, IRenderableManager, IAudibleManager
{
	/// <summary>
	/// The simulation step walks 1/16 of this range per frame, 1024 slots at a time.
	/// </summary>
	public const int MAX_VEHICLE_COUNT = 16384;
	public const int MAX_PARKED_COUNT = 32768;
	/// <summary>
	/// With 540 cells of 32 units, the grid spans 17280 units centred on the origin.
	/// </summary>
	public const float VEHICLEGRID_CELL_SIZE = 32f;
	public const int VEHICLEGRID_RESOLUTION = 540;

	[NonSerialized]
	public Array16<Vehicle> m_vehicles;
	[NonSerialized]
	public Array16<VehicleParked> m_parkedVehicles;
	/// <summary>
	/// Head of each cell's chain; 0 marks an empty cell.
	/// </summary>
	[NonSerialized]
	public ushort[] m_vehicleGrid;
	[NonSerialized]
	public int m_vehicleCount;
	[NonSerialized]
	public int m_parkedCount;
	/// <summary>
	/// Percentage from 0 to 100; it starts at 100 and is stored in a single byte.
	/// </summary>
	[NonSerialized]
	public int m_lastTrafficFlow;
	[NonSerialized]
	public int ID_TyreLocation;

	/// <summary>
	/// Running totals for the current 256-frame period, reset when the period closes.
	/// </summary>
	private long m_trafficFlowSum;
	private int m_trafficFlowCount;

	protected override void Awake()
	{
		base.Awake();
		m_vehicles = new Array16<Vehicle>(MAX_VEHICLE_COUNT);
		m_parkedVehicles = new Array16<VehicleParked>(MAX_PARKED_COUNT);
		m_vehicleGrid = new ushort[VEHICLEGRID_RESOLUTION * VEHICLEGRID_RESOLUTION];
		ID_TyreLocation = Shader.PropertyToID("_TyreLocation");
		m_lastTrafficFlow = 100;
		// Claims slot 0 in both arrays so that later items get nonzero IDs.
		ushort reserved;
		m_vehicles.CreateItem(out reserved);
		m_parkedVehicles.CreateItem(out reserved);
	}

	/// <summary>
	/// Returns false with vehicle 0 when no slot is free; otherwise the slot is filled before the
	/// AI sees it.
	/// </summary>
	public bool CreateVehicle(out ushort vehicle, ref Randomizer randomizer, VehicleInfo info, Vector3 position, TransferManager.TransferReason type, bool transferToSource, bool transferToTarget)
	{
		if (!m_vehicles.CreateItem(out vehicle, ref randomizer))
		{
			vehicle = 0;
			return false;
		}
		Vehicle data = default(Vehicle);
		data.m_flags = Vehicle.Flags.Created;
		if (transferToSource)
		{
			data.m_flags |= Vehicle.Flags.TransferToSource;
		}
		if (transferToTarget)
		{
			data.m_flags |= Vehicle.Flags.TransferToTarget;
		}
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.m_transferType = (byte)type;
		// All four frames begin at the spawn point, so any frame read before the first step gives
		// that position.
		Vehicle.Frame frame = default(Vehicle.Frame);
		frame.m_position = position;
		frame.m_rotation = Quaternion.identity;
		data.m_frame0 = frame;
		data.m_frame1 = frame;
		data.m_frame2 = frame;
		data.m_frame3 = frame;
		// The four target points also start at the spawn point.
		data.m_targetPos0 = new Vector4(position.x, position.y, position.z, 2f);
		data.m_targetPos1 = data.m_targetPos0;
		data.m_targetPos2 = data.m_targetPos0;
		data.m_targetPos3 = data.m_targetPos0;
		m_vehicles.m_buffer[vehicle] = data;
		// The AI gets the already written slot by reference and can change it in place.
		info.m_vehicleAI.CreateVehicle(vehicle, ref m_vehicles.m_buffer[vehicle]);
		m_vehicleCount = (int)(m_vehicles.ItemCount() - 1);
		return true;
	}

	private static int GridIndex(Vector3 position)
	{
		// The position is shifted by half the grid and clamped to the edges. For example, x = -100
		// gives -3.125 + 270 = 266.875, so column 266; x = 20000 gives 895, clamped to 539.
		int x = Mathf.Clamp((int)(position.x / VEHICLEGRID_CELL_SIZE + VEHICLEGRID_RESOLUTION * 0.5f), 0, VEHICLEGRID_RESOLUTION - 1);
		int z = Mathf.Clamp((int)(position.z / VEHICLEGRID_CELL_SIZE + VEHICLEGRID_RESOLUTION * 0.5f), 0, VEHICLEGRID_RESOLUTION - 1);
		return z * VEHICLEGRID_RESOLUTION + x;
	}

	// A spawned vehicle is kept in the grid cell of its last position.
	public void AddToGrid(ushort vehicle, ref Vehicle data)
	{
		int index = GridIndex(data.GetLastFramePosition());
		// Pushes onto the front of the cell's chain.
		data.m_nextGridVehicle = m_vehicleGrid[index];
		m_vehicleGrid[index] = vehicle;
	}

	/// <summary>
	/// The cell is found again from the last frame position, so the vehicle must still be in the
	/// same cell as when it was added, or it will not be found. Its link is cleared either way.
	/// </summary>
	public void RemoveFromGrid(ushort vehicle, ref Vehicle data)
	{
		int index = GridIndex(data.GetLastFramePosition());
		ushort previous = 0;
		ushort current = m_vehicleGrid[index];
		int count = 0;
		while (current != 0)
		{
			if (current == vehicle)
			{
				if (previous == 0)
				{
					m_vehicleGrid[index] = data.m_nextGridVehicle;
				}
				else
				{
					m_vehicles.m_buffer[previous].m_nextGridVehicle = data.m_nextGridVehicle;
				}
				break;
			}
			previous = current;
			current = m_vehicles.m_buffer[current].m_nextGridVehicle;
			// More steps than there are slots means the chain loops on itself; the walk stops
			// after logging the error.
			if (++count > MAX_VEHICLE_COUNT)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		data.m_nextGridVehicle = 0;
	}

	/// <summary>
	/// ID 0 and free slots are ignored, so releasing the same vehicle twice does nothing.
	/// </summary>
	public void ReleaseVehicle(ushort vehicle)
	{
		if (vehicle == 0 || m_vehicles.m_buffer[vehicle].m_flags == Vehicle.Flags.None)
		{
			return;
		}
		VehicleInfo info = m_vehicles.m_buffer[vehicle].Info;
		if (info != null)
		{
			// The AI runs first, while the slot and its links are still intact.
			info.m_vehicleAI.ReleaseVehicle(vehicle, ref m_vehicles.m_buffer[vehicle]);
		}
		// Trailers go with the vehicle that pulls them.
		ushort trailing = m_vehicles.m_buffer[vehicle].m_trailingVehicle;
		// The trailer is saved before the link is cleared and released only after this slot is
		// freed, so a chain is removed front to back by recursion.
		m_vehicles.m_buffer[vehicle].m_trailingVehicle = 0;
		ushort leading = m_vehicles.m_buffer[vehicle].m_leadingVehicle;
		// The leader's link is cleared only while it still points to this vehicle.
		if (leading != 0 && m_vehicles.m_buffer[leading].m_trailingVehicle == vehicle)
		{
			m_vehicles.m_buffer[leading].m_trailingVehicle = 0;
		}
		// Only spawned vehicles are in the grid.
		if ((m_vehicles.m_buffer[vehicle].m_flags & Vehicle.Flags.Spawned) != 0)
		{
			RemoveFromGrid(vehicle, ref m_vehicles.m_buffer[vehicle]);
		}
		InstanceID id = default(InstanceID);
		id.Vehicle = vehicle;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		// Setting the flags to None makes the slot read as free for the checks above.
		m_vehicles.m_buffer[vehicle].m_flags = Vehicle.Flags.None;
		m_vehicles.ReleaseItem(vehicle);
		m_vehicleCount = (int)(m_vehicles.ItemCount() - 1);
		if (trailing != 0)
		{
			ReleaseVehicle(trailing);
		}
	}

	// The spawned vehicle nearest to the ray's start that the ray passes through, each taken as a
	// ball around the middle of its body as wide as its longest side.
	public bool RayCast(Segment3 ray, Vehicle.Flags ignoreFlags, out Vector3 hit, out ushort vehicleIndex)
	{
		hit = Vector3.zero;
		vehicleIndex = 0;
		float nearest = float.MaxValue;
		for (int i = 1; i < m_vehicles.m_size; i++)
		{
			Vehicle.Flags flags = m_vehicles.m_buffer[i].m_flags;
			if ((flags & (Vehicle.Flags.Created | Vehicle.Flags.Deleted | Vehicle.Flags.Spawned)) != (Vehicle.Flags.Created | Vehicle.Flags.Spawned) || (flags & ignoreFlags) != Vehicle.Flags.None)
			{
				continue;
			}
			VehicleInfo info = m_vehicles.m_buffer[i].Info;
			if (info == null)
			{
				continue;
			}
			Vector3 size = info.m_generatedInfo.m_size;
			Vector3 center = m_vehicles.m_buffer[i].GetLastFramePosition() + new Vector3(0f, size.y * 0.5f, 0f);
			// A 2 x 2 x 5 vehicle has its centre 1 above its position and a radius of 2.5.
			float radius = Mathf.Max(size.x, size.y, size.z) * 0.5f;
			// Candidates are compared by the squared distance from their centre to the ray's
			// start; with no hit, the method returns false with a zero position.
			if (Segment3.DistanceSqr(ray.a, ray.b, center) <= radius * radius && Vector3.SqrMagnitude(center - ray.a) < nearest)
			{
				nearest = Vector3.SqrMagnitude(center - ray.a);
				hit = center;
				vehicleIndex = (ushort)i;
			}
		}
		return vehicleIndex != 0;
	}

	/// <summary>
	/// Fails with parked 0 when every parked slot is taken; the AI is not involved here.
	/// </summary>
	public bool CreateParkedVehicle(out ushort parked, ref Randomizer randomizer, VehicleInfo info, Vector3 position, Quaternion rotation, uint ownerCitizen)
	{
		if (!m_parkedVehicles.CreateItem(out parked, ref randomizer))
		{
			parked = 0;
			return false;
		}
		VehicleParked data = default(VehicleParked);
		data.m_flags = (ushort)VehicleParked.Flags.Created;
		data.m_infoIndex = (ushort)info.m_prefabDataIndex;
		data.m_position = position;
		data.m_rotation = rotation;
		data.m_ownerCitizen = ownerCitizen;
		m_parkedVehicles.m_buffer[parked] = data;
		m_parkedCount = (int)(m_parkedVehicles.ItemCount() - 1);
		return true;
	}

	public void ReleaseParkedVehicle(ushort parked)
	{
		// A flags value of 0 marks a free parked slot, so repeated releases do nothing.
		if (parked == 0 || m_parkedVehicles.m_buffer[parked].m_flags == 0)
		{
			return;
		}
		InstanceID id = default(InstanceID);
		id.ParkedVehicle = parked;
		Singleton<InstanceManager>.instance.ReleaseInstance(id);
		m_parkedVehicles.m_buffer[parked].m_flags = 0;
		m_parkedVehicles.ReleaseItem(parked);
		m_parkedCount = (int)(m_parkedVehicles.ItemCount() - 1);
	}

	public string GetVehicleName(ushort vehicle)
	{
		// The stored name is looked up only when the flag is set; if the lookup gives null, the
		// default name is used.
		if ((m_vehicles.m_buffer[vehicle].m_flags & Vehicle.Flags.CustomName) != 0)
		{
			InstanceID id = default(InstanceID);
			id.Vehicle = vehicle;
			string name = Singleton<InstanceManager>.instance.GetName(id);
			if (name != null)
			{
				return name;
			}
		}
		return GetDefaultVehicleName(vehicle);
	}

	public string GetDefaultVehicleName(ushort vehicle)
	{
		VehicleInfo info = m_vehicles.m_buffer[vehicle].Info;
		return (info != null) ? info.GetLocalizedTitle() : null;
	}

	/// <summary>
	/// This is an iterator, so nothing is changed until it is enumerated; it yields a single
	/// result, which is false for ID 0 or a free slot.
	/// </summary>
	public IEnumerator<bool> SetVehicleName(ushort vehicle, string name)
	{
		bool result = false;
		if (vehicle != 0 && m_vehicles.m_buffer[vehicle].m_flags != Vehicle.Flags.None)
		{
			InstanceID id = default(InstanceID);
			id.Vehicle = vehicle;
			// A name that is empty or equal to the default clears the custom name, so the flag
			// stays set only for a real custom name.
			if (string.IsNullOrEmpty(name) || name == GetDefaultVehicleName(vehicle))
			{
				m_vehicles.m_buffer[vehicle].m_flags &= ~Vehicle.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, null);
			}
			else
			{
				m_vehicles.m_buffer[vehicle].m_flags |= Vehicle.Flags.CustomName;
				Singleton<InstanceManager>.instance.SetName(id, name);
			}
			result = true;
		}
		yield return result;
	}

	/// <summary>
	/// Parked vehicles have no custom-name flag, so the stored name is always looked up first.
	/// </summary>
	public string GetParkedVehicleName(ushort parked)
	{
		InstanceID id = default(InstanceID);
		id.ParkedVehicle = parked;
		string name = Singleton<InstanceManager>.instance.GetName(id);
		return name ?? GetDefaultParkedVehicleName(parked);
	}

	public string GetDefaultParkedVehicleName(ushort parked)
	{
		VehicleInfo info = m_parkedVehicles.m_buffer[parked].Info;
		return (info != null) ? info.GetLocalizedTitle() : null;
	}

	public IEnumerator<bool> SetParkedVehicleName(ushort parked, string name)
	{
		bool result = false;
		if (parked != 0 && m_parkedVehicles.m_buffer[parked].m_flags != 0)
		{
			InstanceID id = default(InstanceID);
			id.ParkedVehicle = parked;
			Singleton<InstanceManager>.instance.SetName(id, (string.IsNullOrEmpty(name) || name == GetDefaultParkedVehicleName(parked)) ? null : name);
			result = true;
		}
		yield return result;
	}

	protected override void SimulationStepImpl(int subStep)
	{
		// No vehicles are stepped on substeps 0 and 1000.
		if (subStep == 0 || subStep == 1000)
		{
			return;
		}
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		uint frame = simulation.m_currentFrameIndex;
		Vector3 physicsLodRefPos = simulation.m_simulationView.m_position;
		int step = MAX_VEHICLE_COUNT >> 4;
		// The low four bits of the frame pick the block: frame 35 gives 35 & 15 = 3, so slots 3072
		// to 4095.
		int start = (int)(frame & 15) * step;
		for (int i = start; i < start + step; i++)
		{
			if ((m_vehicles.m_buffer[i].m_flags & (Vehicle.Flags.Created | Vehicle.Flags.Deleted)) != Vehicle.Flags.Created)
			{
				continue;
			}
			VehicleInfo info = m_vehicles.m_buffer[i].Info;
			if (info == null)
			{
				continue;
			}
			// Trailers are stepped by the vehicle at the front.
			if (m_vehicles.m_buffer[i].m_leadingVehicle == 0)
			{
				info.m_vehicleAI.SimulationStep((ushort)i, ref m_vehicles.m_buffer[i], physicsLodRefPos);
			}
			// Only spawned cars with a top speed count; a nonzero top speed also keeps the
			// division below valid.
			if (info.m_vehicleType == VehicleInfo.VehicleType.Car && (m_vehicles.m_buffer[i].m_flags & Vehicle.Flags.Spawned) != 0 && info.m_maxSpeed > 0f)
			{
				float speed = m_vehicles.m_buffer[i].GetFrameData(frame).m_velocity.magnitude;
				// Each vehicle adds a capped percentage: speed 8 with a top speed of 10 adds 80,
				// and speed 12 adds 100 rather than 120.
				m_trafficFlowSum += Mathf.Min(100, Mathf.RoundToInt(speed * 100f / info.m_maxSpeed));
				m_trafficFlowCount++;
			}
		}
		if ((frame & 0xFF) == 0xFF)
		{
			// This closes the period on frames 255, 511 and so on; a total of 900 over 10 samples
			// gives 90. A period with no samples reports 100.
			m_lastTrafficFlow = (m_trafficFlowCount == 0) ? 100 : (int)(m_trafficFlowSum / m_trafficFlowCount);
			m_trafficFlowSum = 0;
			m_trafficFlowCount = 0;
		}
	}

	/// <summary>
	/// Adds this manager's container to the list of things that are saved and loaded.
	/// </summary>
	public override void GetData(FastList<IDataContainer> data)
	{
		base.GetData(data);
		data.Add(new Data());
	}

	/// <summary>
	/// The interface members forward to the base class.
	/// </summary>
	string ISimulationManager.GetName()
	{
		return GetName();
	}

	ThreadProfiler ISimulationManager.GetSimulationProfiler()
	{
		return GetSimulationProfiler();
	}

	void ISimulationManager.SimulationStep(int subStep)
	{
		SimulationStep(subStep);
	}

	public class Data : IDataContainer
	{
		/// <summary>
		/// The write order here must match the read order in Deserialize. Slot 0 is skipped
		/// throughout, and per-slot data is written only for slots whose flags are nonzero.
		/// </summary>
		public void Serialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginSerialize(s, "VehicleManager");
			VehicleManager instance = Singleton<VehicleManager>.instance;
			Vehicle[] vehicles = instance.m_vehicles.m_buffer;
			VehicleParked[] parked = instance.m_parkedVehicles.m_buffer;
			EncodedArray.UInt flags = EncodedArray.UInt.BeginWrite(s);
			for (int i = 1; i < vehicles.Length; i++)
			{
				flags.Write((uint)vehicles[i].m_flags);
			}
			flags.EndWrite();
			EncodedArray.UShort parkedFlags = EncodedArray.UShort.BeginWrite(s);
			for (int i = 1; i < parked.Length; i++)
			{
				parkedFlags.Write(parked[i].m_flags);
			}
			parkedFlags.EndWrite();
			// The finally block makes sure EndSerialize is called even if writing an index throws.
			try
			{
				PrefabCollection<VehicleInfo>.BeginSerialize(s);
				for (int i = 1; i < vehicles.Length; i++)
				{
					if (vehicles[i].m_flags != Vehicle.Flags.None)
					{
						PrefabCollection<VehicleInfo>.Serialize(vehicles[i].m_infoIndex);
					}
				}
				for (int i = 1; i < parked.Length; i++)
				{
					if (parked[i].m_flags != 0)
					{
						PrefabCollection<VehicleInfo>.Serialize(parked[i].m_infoIndex);
					}
				}
			}
			finally
			{
				PrefabCollection<VehicleInfo>.EndSerialize(s);
			}
			// Only the newest frame's position is kept; rotation and the other frames are rebuilt
			// on load.
			for (int i = 1; i < vehicles.Length; i++)
			{
				if (vehicles[i].m_flags != Vehicle.Flags.None)
				{
					s.WriteVector3(vehicles[i].m_frame0.m_position);
					s.WriteUInt8(vehicles[i].m_transferType);
					s.WriteUInt16(vehicles[i].m_sourceBuilding);
					s.WriteUInt16(vehicles[i].m_targetBuilding);
					s.WriteUInt16(vehicles[i].m_leadingVehicle);
					s.WriteUInt16(vehicles[i].m_trailingVehicle);
				}
			}
			for (int i = 1; i < parked.Length; i++)
			{
				if (parked[i].m_flags != 0)
				{
					s.WriteVector3(parked[i].m_position);
					// The owner is written as 24 bits.
					s.WriteUInt24(parked[i].m_ownerCitizen);
				}
			}
			// The traffic flow fits in one byte because it never exceeds 100.
			s.WriteUInt8((uint)instance.m_lastTrafficFlow);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndSerialize(s, "VehicleManager");
		}

		public void Deserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginDeserialize(s, "VehicleManager");
			VehicleManager instance = Singleton<VehicleManager>.instance;
			Vehicle[] vehicles = instance.m_vehicles.m_buffer;
			VehicleParked[] parked = instance.m_parkedVehicles.m_buffer;
			// The grid is emptied here and rebuilt in AfterDeserialize from the loaded positions.
			instance.m_vehicles.ClearUnused();
			instance.m_parkedVehicles.ClearUnused();
			Array.Clear(instance.m_vehicleGrid, 0, instance.m_vehicleGrid.Length);
			EncodedArray.UInt flags = EncodedArray.UInt.BeginRead(s);
			for (int i = 1; i < vehicles.Length; i++)
			{
				// Each slot is reset before its flags are read, so no stale fields remain.
				vehicles[i] = default(Vehicle);
				vehicles[i].m_flags = (Vehicle.Flags)flags.Read();
			}
			flags.EndRead();
			EncodedArray.UShort parkedFlags = EncodedArray.UShort.BeginRead(s);
			for (int i = 1; i < parked.Length; i++)
			{
				parked[i] = default(VehicleParked);
				parked[i].m_flags = parkedFlags.Read();
			}
			parkedFlags.EndRead();
			PrefabCollection<VehicleInfo>.BeginDeserialize(s);
			for (int i = 1; i < vehicles.Length; i++)
			{
				if (vehicles[i].m_flags != Vehicle.Flags.None)
				{
					vehicles[i].m_infoIndex = (ushort)PrefabCollection<VehicleInfo>.Deserialize(true);
				}
			}
			for (int i = 1; i < parked.Length; i++)
			{
				if (parked[i].m_flags != 0)
				{
					parked[i].m_infoIndex = (ushort)PrefabCollection<VehicleInfo>.Deserialize(true);
				}
			}
			PrefabCollection<VehicleInfo>.EndDeserialize(s);
			for (int i = 1; i < vehicles.Length; i++)
			{
				if (vehicles[i].m_flags != Vehicle.Flags.None)
				{
					// All four frames are set to the saved position with no rotation, as
					// CreateVehicle does.
					Vehicle.Frame frame = default(Vehicle.Frame);
					frame.m_position = s.ReadVector3();
					frame.m_rotation = Quaternion.identity;
					vehicles[i].m_frame0 = frame;
					vehicles[i].m_frame1 = frame;
					vehicles[i].m_frame2 = frame;
					vehicles[i].m_frame3 = frame;
					vehicles[i].m_transferType = (byte)s.ReadUInt8();
					vehicles[i].m_sourceBuilding = (ushort)s.ReadUInt16();
					vehicles[i].m_targetBuilding = (ushort)s.ReadUInt16();
					vehicles[i].m_leadingVehicle = (ushort)s.ReadUInt16();
					vehicles[i].m_trailingVehicle = (ushort)s.ReadUInt16();
				}
				else
				{
					// Empty slots are given back to the array, so they can be used by later
					// creates.
					instance.m_vehicles.ReleaseItem((ushort)i);
				}
			}
			for (int i = 1; i < parked.Length; i++)
			{
				if (parked[i].m_flags != 0)
				{
					parked[i].m_position = s.ReadVector3();
					parked[i].m_ownerCitizen = s.ReadUInt24();
				}
				else
				{
					instance.m_parkedVehicles.ReleaseItem((ushort)i);
				}
			}
			instance.m_lastTrafficFlow = (int)s.ReadUInt8();
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndDeserialize(s, "VehicleManager");
		}

		/// <summary>
		/// Runs after every container has loaded, once the essential scenes are ready and prefabs
		/// are bound.
		/// </summary>
		public void AfterDeserialize(DataSerializer s)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.BeginAfterDeserialize(s, "VehicleManager");
			Singleton<LoadingManager>.instance.WaitUntilEssentialScenesLoaded();
			PrefabCollection<VehicleInfo>.BindPrefabs();
			VehicleManager instance = Singleton<VehicleManager>.instance;
			Vehicle[] vehicles = instance.m_vehicles.m_buffer;
			for (int i = 1; i < vehicles.Length; i++)
			{
				VehicleInfo info = vehicles[i].Info;
				if (vehicles[i].m_flags != Vehicle.Flags.None && info != null)
				{
					// The index is reset to the bound prefab's own index, which the load step had
					// not yet settled.
					vehicles[i].m_infoIndex = (ushort)info.m_prefabDataIndex;
					if ((vehicles[i].m_flags & Vehicle.Flags.Spawned) != 0)
					{
						// The grid was cleared in Deserialize, so every spawned vehicle is
						// inserted again at its loaded position.
						instance.AddToGrid((ushort)i, ref vehicles[i]);
					}
					info.m_vehicleAI.LoadVehicle((ushort)i, ref vehicles[i]);
				}
			}
			// Counts are taken after every slot has been settled, minus the reserved slot.
			instance.m_vehicleCount = (int)(instance.m_vehicles.ItemCount() - 1);
			instance.m_parkedCount = (int)(instance.m_parkedVehicles.ItemCount() - 1);
			Singleton<LoadingManager>.instance.m_loadingProfilerSimulation.EndAfterDeserialize(s, "VehicleManager");
		}
	}
}
