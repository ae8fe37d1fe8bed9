/*
 * Serializable asset data for one building mesh: base outline and normals, size and bounds, a walk
 * grid with per-cell levels, heights, and triangle and UV-map areas.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.IO;
using ColossalFramework.Math;
using ColossalFramework.Packaging;
using UnityEngine;

[Serializable]
public class BuildingInfoGen : ScriptableObject
{
	public Vector2[] m_baseArea;

	public Vector2[] m_baseNormals;

	public Vector3 m_size;

	public Vector3 m_min;

	public Vector3 m_max;

	public int m_walkWidth;

	public int m_walkLength;

	public float[] m_walkLevel;

	public float[] m_heights;

	public float m_triangleArea;

	public float m_uvmapArea;

	/// <summary>
	/// Runtime-only link to the info that claimed this data; it is not saved with the asset.
	/// </summary>
	[NonSerialized]
	public BuildingInfoBase m_buildingInfo;
}
