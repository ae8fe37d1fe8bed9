using System;
using UnityEngine;

// Measured prop bounds, shared by every prop that uses the same mesh.
[Serializable]
public class PropInfoGen : ScriptableObject
{
	public Vector3 m_center;

	public Vector3 m_size;

	// The owning prop is set at run time and is not saved.
	[NonSerialized]
	public PropInfo m_propInfo;
}
