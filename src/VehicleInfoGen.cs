using System;
using UnityEngine;

// Measured vehicle bounds and tyre places (xyz position, w radius), shared by every vehicle that
// uses the same mesh.
[Serializable]
public class VehicleInfoGen : ScriptableObject
{
	public Vector3 m_size;

	public Vector4[] m_tyres;

	// The owning vehicle is set at run time and is not saved.
	[NonSerialized]
	public VehicleInfoBase m_vehicleInfo;
}
