using System;
using ColossalFramework;
using UnityEngine;

// One vehicle slot of VehicleManager.m_vehicles. A train or trailer chain is linked through
// m_leadingVehicle / m_trailingVehicle. The last four simulation frames are kept for smooth
// movement; a frame's slot is chosen by bits 4-5 of its frame index.
public struct Vehicle
{
	[Flags]
	public enum Flags : uint
	{
		None = 0u,
		Created = 1u << 0,
		Deleted = 1u << 1,
		Spawned = 1u << 2,
		Importing = 1u << 3,
		Exporting = 1u << 4,
		TransferToSource = 1u << 5,
		TransferToTarget = 1u << 6,
		InsideBuilding = 1u << 7,
		OnGravel = 1u << 8,
		Flying = 1u << 9,
		TakingOff = 1u << 10,
		CustomName = 1u << 11
	}

	public struct Frame
	{
		public Vector3 m_position;

		public Vector3 m_velocity;

		public Quaternion m_rotation;

		public float m_angleVelocity;
	}

	public Frame m_frame0;
	public Frame m_frame1;
	public Frame m_frame2;
	public Frame m_frame3;

	public Vector4 m_targetPos0;
	public Vector4 m_targetPos1;
	public Vector4 m_targetPos2;
	public Vector4 m_targetPos3;

	public Flags m_flags;
	public uint m_path;
	public ushort m_infoIndex;
	public ushort m_sourceBuilding;
	public ushort m_targetBuilding;
	public ushort m_transportLine;
	public ushort m_leadingVehicle;
	public ushort m_trailingVehicle;
	public ushort m_nextGridVehicle;
	public ushort m_nextOwnVehicle;
	public ushort m_nextGuestVehicle;
	public ushort m_nextLineVehicle;
	public ushort m_transferSize;
	public byte m_transferType;
	public byte m_lastFrame;
	// Where on its path the vehicle is: the position in the path's first unit and the offset along its lane.
	public byte m_pathPositionIndex;
	public byte m_lastPathOffset;

	public VehicleInfo Info
	{
		get
		{
			return PrefabCollection<VehicleInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	public Frame GetFrameData(uint frameIndex)
	{
		switch ((frameIndex >> 4) & 3u)
		{
		case 0u:
			return m_frame0;
		case 1u:
			return m_frame1;
		case 2u:
			return m_frame2;
		default:
			return m_frame3;
		}
	}

	public Vector3 GetLastFramePosition()
	{
		switch (m_lastFrame & 3)
		{
		case 0:
			return m_frame0.m_position;
		case 1:
			return m_frame1.m_position;
		case 2:
			return m_frame2.m_position;
		default:
			return m_frame3.m_position;
		}
	}

	// The velocity between the two stored frames around the current render time; each vehicle is
	// offset by its id, as its frames are.
	public Vector3 GetSmoothVelocity(ushort vehicleID)
	{
		SimulationManager simulation = Singleton<SimulationManager>.instance;
		uint frame = simulation.m_referenceFrameIndex - (uint)(vehicleID << 4) / 16384u;
		Frame frameData = GetFrameData(frame - 32u);
		Frame frameData2 = GetFrameData(frame - 16u);
		float t = ((float)(frame & 15u) + simulation.m_referenceTimer) * 0.0625f;
		return Vector3.Lerp(frameData.m_velocity, frameData2.m_velocity, t);
	}

	public void SetTargetPos(int index, Vector4 pos)
	{
		switch (index)
		{
		case 0:
			m_targetPos0 = pos;
			break;
		case 1:
			m_targetPos1 = pos;
			break;
		case 2:
			m_targetPos2 = pos;
			break;
		case 3:
			m_targetPos3 = pos;
			break;
		}
	}

	// The first vehicle of the chain the vehicle is in.
	public ushort GetFirstVehicle(ushort vehicleID)
	{
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		ushort first = vehicleID;
		int count = 0;
		while (vehicles[first].m_leadingVehicle != 0)
		{
			first = vehicles[first].m_leadingVehicle;
			if (++count > 16384)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		return first;
	}

	public ushort GetLastVehicle(ushort vehicleID)
	{
		Vehicle[] vehicles = Singleton<VehicleManager>.instance.m_vehicles.m_buffer;
		ushort last = vehicleID;
		int count = 0;
		while (vehicles[last].m_trailingVehicle != 0)
		{
			last = vehicles[last].m_trailingVehicle;
			if (++count > 16384)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
		return last;
	}

	// Draws a vehicle prefab with the sub-meshes that its flags and variation allow; the render
	// distance is checked when a camera is given.
	public static void RenderInstance(RenderManager.CameraInfo cameraInfo, VehicleInfo info, Vector3 position, Quaternion rotation, Vector3 swayPosition, Vector4 lightState, Vector4 tyrePosition, Vector3 velocity, float acceleration, Color color, Flags flags, int variationMask, InstanceID id, bool underground, bool overground)
	{
		if (!overground || (cameraInfo != null && !cameraInfo.CheckRenderDistance(position, info.m_maxRenderDistance)))
		{
			return;
		}
		Matrix4x4 matrix = Matrix4x4.TRS(position + rotation * swayPosition, rotation, Vector3.one);
		if (info.m_mesh != null)
		{
			Graphics.DrawMesh(info.m_mesh, matrix, info.m_material, info.m_prefabDataLayer);
		}
		if (info.m_subMeshes == null)
		{
			return;
		}
		for (int i = 0; i < info.m_subMeshes.Length; i++)
		{
			VehicleInfo.MeshInfo meshInfo = info.m_subMeshes[i];
			VehicleInfoBase subInfo = meshInfo.m_subInfo;
			if ((object)subInfo == null || subInfo.m_mesh == null)
			{
				continue;
			}
			if (((meshInfo.m_vehicleFlagsRequired | meshInfo.m_vehicleFlagsForbidden) & flags) != meshInfo.m_vehicleFlagsRequired || (meshInfo.m_variationMask & variationMask) != 0)
			{
				continue;
			}
			Graphics.DrawMesh(subInfo.m_mesh, matrix, subInfo.m_material, info.m_prefabDataLayer);
		}
	}
}
