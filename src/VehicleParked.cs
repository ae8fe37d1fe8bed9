using System;
using UnityEngine;

// One slot of VehicleManager.m_parkedVehicles: a citizen's car left parked.
public struct VehicleParked
{
	// Stored in the ushort m_flags.
	[Flags]
	public enum Flags
	{
		None = 0,
		Created = 1,
		Deleted = 2
	}

	public Vector3 m_position;
	public Quaternion m_rotation;
	public uint m_ownerCitizen;
	public ushort m_infoIndex;
	public ushort m_flags;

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
}
