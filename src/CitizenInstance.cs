using System;
using ColossalFramework;
using UnityEngine;

// One instance slot of CitizenManager.m_instances: a citizen or animal walking in the world,
// heading from m_sourceBuilding to m_targetBuilding. Its last four simulation frames are kept for
// smooth movement.
public struct CitizenInstance
{
	[Flags]
	public enum Flags : uint
	{
		None = 0u,
		Created = 1u << 0,
		Deleted = 1u << 1,
		// The instance is in the world (spawned) and drawn.
		Character = 1u << 2,
		InsideBuilding = 1u << 3,
		HangAround = 1u << 4,
		Floating = 1u << 5,
		Blown = 1u << 6,
		OnTour = 1u << 7,
		CustomName = 1u << 8,
		CustomColor = 1u << 9,
		// m_targetBuilding holds a net node (a stop), not a building.
		TargetIsNode = 1u << 10,
		// Arrived at its stop, it waits there for a vehicle of the line.
		WaitingTransport = 1u << 11
	}

	public struct Frame
	{
		public Vector3 m_position;

		public Vector3 m_velocity;

		public Quaternion m_rotation;
	}

	public Frame m_frame0;
	public Frame m_frame1;
	public Frame m_frame2;
	public Frame m_frame3;

	public Vector4 m_targetPos;
	public Color m_color;
	public Flags m_flags;
	public uint m_citizen;
	public uint m_path;
	public ushort m_infoIndex;
	public ushort m_sourceBuilding;
	public ushort m_targetBuilding;
	public ushort m_nextSourceInstance;
	public ushort m_nextTargetInstance;
	public byte m_lastFrame;
	// Where on its path the instance is: the position in the path's first unit and the offset along its lane.
	public byte m_pathPositionIndex;
	public byte m_lastPathOffset;
	public byte m_waitCounter;
	public byte m_targetSeed;

	public CitizenInfo Info
	{
		get
		{
			return PrefabCollection<CitizenInfo>.GetPrefab(m_infoIndex);
		}
		set
		{
			m_infoIndex = (ushort)Mathf.Clamp(value.m_prefabDataIndex, 0, 65535);
		}
	}

	// The four frames form a ring: a simulation frame's slot is chosen by bits 4-5 of its index.
	public Frame GetLastFrameData()
	{
		switch (m_lastFrame & 3)
		{
		case 0:
			return m_frame0;
		case 1:
			return m_frame1;
		case 2:
			return m_frame2;
		default:
			return m_frame3;
		}
	}

	public void SetLastFrameData(Frame data)
	{
		SetFrame(m_lastFrame & 3, data);
	}

	public void SetFrameData(uint frameIndex, Frame data)
	{
		int index = (int)((frameIndex >> 4) & 3u);
		SetFrame(index, data);
		m_lastFrame = (byte)index;
	}

	private void SetFrame(int index, Frame data)
	{
		switch (index)
		{
		case 0:
			m_frame0 = data;
			break;
		case 1:
			m_frame1 = data;
			break;
		case 2:
			m_frame2 = data;
			break;
		default:
			m_frame3 = data;
			break;
		}
	}

	public void Spawn(ushort instanceID)
	{
		m_flags |= Flags.Character;
	}

	public void Unspawn(ushort instanceID)
	{
		m_flags &= ~Flags.Character;
	}
}
