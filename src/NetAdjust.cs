/*
 * Builds and draws a highlighted route along the network segments that continue the selected
 * segment, and lets the user drag either end of it to reroute before applying. SimulationStep and
 * SetHoverAdjustPoint call CalculatePath, which searches outward from both ends of the selected
 * segment, joins the two halves into one ordered route, and fills mesh data per terrain patch. The
 * results are handed over under a lock on this object, and RenderPath turns them into meshes
 * through UpdateMesh before drawing. ApplyModification writes the route back as segment names and
 * adjusted-segment bits, then recomputes it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Math;
using UnityEngine;

public class NetAdjust : MonoBehaviour
{
	/// <summary>
	/// One draggable end of the route: the position of the route's outer end node, plus the segment
	/// and node there. Both ids zero means no point, which CheckHoverSegment tests for.
	/// </summary>
	public struct AdjustmentPoint
	{
		public Vector3 m_position;

		public ushort m_segment;

		public ushort m_node;
	}

	/// <summary>
	/// Best known search entry for a segment: the accumulated cost and the segment it was reached
	/// from. A source of zero marks the starting segment and ends the trace back in CalculatePath.
	/// </summary>
	public struct SegmentData
	{
		public uint m_cost;

		public ushort m_source;
	}

	/// <summary>
	/// Selection the current route was computed for; SimulationStep recomputes whenever the
	/// selection differs from it.
	/// </summary>
	private InstanceID m_lastInstance;

	private bool m_pathVisible;

	/// <summary>
	/// Set by SegmentRemoved so the next SimulationStep rebuilds the route even if the selection is
	/// unchanged.
	/// </summary>
	private bool m_pathDirty;

	/// <summary>
	/// Head index of m_segmentQueue: entries before it have been taken, and entries from it on are
	/// pending in ascending cost.
	/// </summary>
	private int m_firstSegment;

	private Material m_material;

	private Material m_material2;

	/// <summary>
	/// Mesh data published by CalculatePath and not yet taken by UpdateMesh; null when nothing is
	/// pending, an empty array when the route is empty.
	/// </summary>
	private RenderGroup.MeshData[] m_meshData;

	private Mesh[] m_mesh;

	private AdjustmentPoint m_startAdjustmentPoint;

	private AdjustmentPoint m_endAdjustmentPoint;

	/// <summary>
	/// Copies of the adjustment points taken by UpdateMesh together with the mesh data, so overlays
	/// match the drawn route.
	/// </summary>
	private AdjustmentPoint m_cachedStartAdjustmentPoint;

	private AdjustmentPoint m_cachedEndAdjustmentPoint;

	/// <summary>
	/// Hover target and handle index (1 start, 2 end) from SetHoverAdjustPoint; the index also
	/// gates ApplyModification.
	/// </summary>
	private AdjustmentPoint m_tempAdjustmentPoint;

	private int m_tempAdjustmentIndex;

	/// <summary>
	/// Route segments as last computed with modifyIndex 0, the baseline ApplyModification compares
	/// against.
	/// </summary>
	private HashSet<ushort> m_originalSegments;

	/// <summary>
	/// Segments of the current route; searches skip them, so a rerouted end cannot run back over
	/// the other half.
	/// </summary>
	private HashSet<ushort> m_includedSegments;

	/// <summary>
	/// Search results from each end, ordered from the far end back to the selected segment, which
	/// is the last element.
	/// </summary>
	private FastList<ushort> m_startPath;

	private FastList<ushort> m_endPath;

	/// <summary>
	/// Whole route in order, from the far start end through the selected segment to the far end.
	/// </summary>
	private FastList<ushort> m_tempPath;

	/// <summary>
	/// Search queue kept sorted by cost from m_firstSegment on, with m_segmentData holding each
	/// visited segment's best cost and source.
	/// </summary>
	private FastList<ushort> m_segmentQueue;

	private Dictionary<ushort, SegmentData> m_segmentData;

	private bool m_isSurfacePath;

	private bool m_cachedIsSurfacePath;

	private void Awake()
	{
		m_originalSegments = new HashSet<ushort>();
		m_includedSegments = new HashSet<ushort>();
		m_startPath = new FastList<ushort>();
		m_endPath = new FastList<ushort>();
		m_tempPath = new FastList<ushort>();
		m_segmentQueue = new FastList<ushort>();
		m_segmentData = new Dictionary<ushort, SegmentData>();
	}

	private void OnDestroy()
	{
		DestroyPath();
	}

	/// <summary>
	/// Keeps private copies of the given materials, destroying earlier copies; a null argument
	/// keeps the current one. m_material draws normal routes and m_material2 surface routes.
	/// </summary>
	public void Initialize(Material material, Material material2)
	{
		if (material != null)
		{
			if (m_material != null)
			{
				UnityEngine.Object.Destroy(m_material);
			}
			m_material = new Material(material);
		}
		if (material2 != null)
		{
			if (m_material2 != null)
			{
				UnityEngine.Object.Destroy(m_material2);
			}
			m_material2 = new Material(material2);
		}
	}

	/// <summary>
	/// Releases meshes and material copies; RenderPath then draws nothing until Initialize supplies
	/// materials again.
	/// </summary>
	public void DestroyPath()
	{
		if (m_mesh != null)
		{
			for (int i = 0; i < m_mesh.Length; i++)
			{
				if (m_mesh[i] != null)
				{
					UnityEngine.Object.Destroy(m_mesh[i]);
				}
			}
			m_mesh = null;
		}
		if (m_material != null)
		{
			UnityEngine.Object.Destroy(m_material);
			m_material = null;
		}
		if (m_material2 != null)
		{
			UnityEngine.Object.Destroy(m_material2);
			m_material2 = null;
		}
	}

	public bool PathVisible
	{
		get
		{
			return m_pathVisible;
		}
		set
		{
			m_pathVisible = value;
		}
	}

	public void RenderPath(RenderManager.CameraInfo cameraInfo, int layerMask)
	{
		if (!m_pathVisible)
		{
			return;
		}
		// Pending data from CalculatePath becomes meshes here, before drawing.
		if (m_meshData != null)
		{
			UpdateMesh();
		}
		Material material = (!m_cachedIsSurfacePath) ? m_material : m_material2;
		if (m_mesh != null && material != null)
		{
			TransportManager instance = Singleton<TransportManager>.instance;
			TerrainManager instance2 = Singleton<TerrainManager>.instance;
			material.SetFloat(instance.ID_StartOffset, -1000f);
			for (int i = 0; i < m_mesh.Length; i++)
			{
				if (m_cachedIsSurfacePath)
				{
					// Surface routes take water properties at each mesh's bounds centre, which the
					// raised bounds from CalculatePath lift 512 units above the vertices'
					// midpoint.
					instance2.SetWaterMaterialProperties(m_mesh[i].bounds.center, material);
				}
				if (material.SetPass(0))
				{
					Singleton<NetManager>.instance.m_drawCallData.m_overlayCalls++;
					Graphics.DrawMeshNow(m_mesh[i], Matrix4x4.identity);
				}
			}
		}
	}

	/// <summary>
	/// Draws a 20-unit circle at the cached start (subIndex 1) or end (subIndex 2) point, the same
	/// radius CheckHoverSegment uses; subIndex -1 reports the route as handled without drawing, and
	/// any other value returns false.
	/// </summary>
	public bool RenderOverlay(RenderManager.CameraInfo cameraInfo, ushort segment, Color color, int subIndex)
	{
		if (!m_pathVisible)
		{
			return false;
		}
		if (subIndex == 1)
		{
			Vector3 position = m_cachedStartAdjustmentPoint.m_position;
			Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
			Singleton<RenderManager>.instance.OverlayEffect.DrawCircle(cameraInfo, color, position, 20f, position.y - 100f, position.y + 100f, false, true);
			return true;
		}
		if (subIndex == 2)
		{
			Vector3 position2 = m_cachedEndAdjustmentPoint.m_position;
			Singleton<ToolManager>.instance.m_drawCallData.m_overlayCalls++;
			Singleton<RenderManager>.instance.OverlayEffect.DrawCircle(cameraInfo, color, position2, 20f, position2.y - 100f, position2.y + 100f, false, true);
			return true;
		}
		if (subIndex == -1)
		{
			return true;
		}
		return false;
	}

	private void UpdateMesh()
	{
		// Spins on TryEnter with a timeout until the lock is held; the data and adjustment points
		// are taken together so they stay consistent.
		while (!Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
		{
		}
		RenderGroup.MeshData[] meshData;
		try
		{
			meshData = m_meshData;
			// Clearing the field marks the data as consumed so RenderPath does not rebuild the
			// meshes every frame.
			m_meshData = null;
			m_cachedStartAdjustmentPoint = m_startAdjustmentPoint;
			m_cachedEndAdjustmentPoint = m_endAdjustmentPoint;
			m_cachedIsSurfacePath = m_isSurfacePath;
		}
		finally
		{
			Monitor.Exit(this);
		}
		if (meshData != null)
		{
			Mesh[] array = m_mesh;
			int num = 0;
			if (array != null)
			{
				num = array.Length;
			}
			// Resizes the mesh array, reusing existing meshes: going from 3 meshes to 1 keeps
			// index 0 and destroys 1 and 2, while going from 1 to 3 keeps index 0 and creates two.
			if (num != meshData.Length)
			{
				Mesh[] array2 = new Mesh[meshData.Length];
				int keep = Mathf.Min(num, array2.Length);
				for (int k = 0; k < keep; k++)
				{
					array2[k] = array[k];
				}
				for (int n = keep; n < array2.Length; n++)
				{
					array2[n] = new Mesh();
				}
				for (int i = keep; i < num; i++)
				{
					UnityEngine.Object.Destroy(array[i]);
				}
				array = array2;
				m_mesh = array;
			}
			for (int j = 0; j < meshData.Length; j++)
			{
				// Clearing first lets a smaller vertex set be assigned without conflicting with
				// the old triangles.
				array[j].Clear();
				array[j].vertices = meshData[j].m_vertices;
				array[j].normals = meshData[j].m_normals;
				array[j].tangents = meshData[j].m_tangents;
				array[j].uv = meshData[j].m_uvs;
				array[j].uv2 = meshData[j].m_uvs2;
				array[j].colors32 = meshData[j].m_colors;
				array[j].triangles = meshData[j].m_triangles;
				array[j].bounds = meshData[j].m_bounds;
			}
		}
	}

	public void SimulationStep(int subStep)
	{
		if (!m_pathVisible)
		{
			return;
		}
		// A changed selection or a removed segment triggers a full recompute with modifyIndex 0,
		// which also resets the baseline.
		InstanceID selectedInstance = Singleton<InstanceManager>.instance.GetSelectedInstance();
		if (selectedInstance != m_lastInstance || m_pathDirty)
		{
			CalculatePath(selectedInstance.NetSegment, 0);
			m_lastInstance = selectedInstance;
			m_pathDirty = false;
		}
	}

	public void SetHoverAdjustPoint(int index, ushort segment, ushort node)
	{
		if (!m_pathVisible)
		{
			return;
		}
		// Recomputes only when the hover target or handle changes, since CalculatePath rebuilds
		// all mesh data; the search starts from the segment kept at the last full recompute.
		if (m_tempAdjustmentPoint.m_segment != segment || m_tempAdjustmentPoint.m_node != node || m_tempAdjustmentIndex != index)
		{
			m_tempAdjustmentPoint.m_segment = segment;
			m_tempAdjustmentPoint.m_node = node;
			m_tempAdjustmentIndex = index;
			CalculatePath(m_lastInstance.NetSegment, index);
		}
	}

	public void SegmentRemoved(ushort segment)
	{
		m_pathDirty = true;
	}

	public void ApplyModification(int index)
	{
		// Only the handle last passed to SetHoverAdjustPoint can be applied.
		if (!m_pathVisible || m_tempAdjustmentIndex != index)
		{
			return;
		}
		NetManager instance = Singleton<NetManager>.instance;
		// Equal counts with every original segment included means the route is unchanged, so
		// nothing is written.
		if (m_originalSegments.Count == m_includedSegments.Count)
		{
			bool flag = true;
			HashSet<ushort>.Enumerator enumerator = m_originalSegments.GetEnumerator();
			try
			{
				while (enumerator.MoveNext())
				{
					ushort current = enumerator.Current;
					if (!m_includedSegments.Contains(current))
					{
						flag = false;
						break;
					}
				}
			}
			finally
			{
				enumerator.Dispose();
			}
			if (flag)
			{
				return;
			}
		}
		// Added segments take the selected segment's name seed, and its custom name when it has
		// one; otherwise the name passed is null.
		string text = null;
		ushort nameSeed = instance.m_segments.m_buffer[m_lastInstance.NetSegment].m_nameSeed;
		if ((instance.m_segments.m_buffer[m_lastInstance.NetSegment].m_flags & NetSegment.Flags.CustomName) != NetSegment.Flags.None)
		{
			text = Singleton<InstanceManager>.instance.GetName(m_lastInstance);
		}
		HashSet<ushort>.Enumerator enumerator2 = m_includedSegments.GetEnumerator();
		try
		{
			while (enumerator2.MoveNext())
			{
				ushort current2 = enumerator2.Current;
				// m_adjustedSegments is a bitset of 64-bit words: segment 130 sets bit 2 of word
				// 2, since 130 >> 6 is 2 and a ulong shift uses only the low six bits of its
				// count.
				instance.m_adjustedSegments[(int)(current2 >> 6)] |= 1uL << current2;
				if (!m_originalSegments.Contains(current2))
				{
					instance.SetSegmentNameImpl(current2, text);
					instance.m_segments.m_buffer[current2].m_nameSeed = nameSeed;
				}
			}
		}
		finally
		{
			enumerator2.Dispose();
		}
		HashSet<ushort>.Enumerator enumerator3 = m_originalSegments.GetEnumerator();
		try
		{
			while (enumerator3.MoveNext())
			{
				ushort current3 = enumerator3.Current;
				// Segments dropped from the route lose their name, seed and adjusted bit.
				if (!m_includedSegments.Contains(current3))
				{
					instance.SetSegmentNameImpl(current3, null);
					instance.m_segments.m_buffer[current3].m_nameSeed = 0;
					instance.m_adjustedSegments[(int)(current3 >> 6)] &= ~(1uL << current3);
				}
			}
		}
		finally
		{
			enumerator3.Dispose();
		}
		HashSet<ushort>.Enumerator enumerator4 = m_includedSegments.GetEnumerator();
		try
		{
			while (enumerator4.MoveNext())
			{
				ushort current4 = enumerator4.Current;
				// Renderers are refreshed only for newly added segments, while every route segment
				// has its name visibility queued.
				if (!m_originalSegments.Contains(current4))
				{
					instance.UpdateSegmentRenderer(current4, update: false);
				}
				instance.m_updateNameVisibility.Add(current4);
			}
		}
		finally
		{
			enumerator4.Dispose();
		}
		HashSet<ushort>.Enumerator enumerator5 = m_originalSegments.GetEnumerator();
		try
		{
			while (enumerator5.MoveNext())
			{
				ushort current5 = enumerator5.Current;
				if (!m_includedSegments.Contains(current5))
				{
					// Dropped segments get a fresh name seed after the earlier reset to 0.
					instance.m_segments.m_buffer[current5].UpdateNameSeed(current5);
					instance.UpdateSegmentRenderer(current5, update: false);
					instance.m_updateNameVisibility.Add(current5);
				}
			}
		}
		finally
		{
			enumerator5.Dispose();
		}
		// Recomputing with modifyIndex 0 makes the applied route the new baseline.
		CalculatePath(m_lastInstance.NetSegment, 0);
	}

	private void CalculatePath(ushort segment, int modifyIndex)
	{
		NetManager instance = Singleton<NetManager>.instance;
		TerrainManager instance2 = Singleton<TerrainManager>.instance;
		NetInfo info = instance.m_segments.m_buffer[segment].Info;
		// Surface routes (beautification level 5, electricity, cable car and ship lines) are split
		// by terrain patch into 81 mesh buckets and drawn with the second material; others use one
		// bucket.
		bool flag = false;
		if (info != null)
		{
			switch (info.m_class.m_service)
			{
			case ItemClass.Service.Beautification:
				flag = (info.m_class.m_level == ItemClass.Level.Level5);
				break;
			case ItemClass.Service.Electricity:
				flag = true;
				break;
			case ItemClass.Service.PublicTransport:
				flag = (info.m_class.m_subService == ItemClass.SubService.PublicTransportCableCar || info.m_class.m_subService == ItemClass.SubService.PublicTransportShip);
				break;
			}
		}
		TransportLine.TempUpdateMeshData[] array;
		if (flag)
		{
			array = new TransportLine.TempUpdateMeshData[81];
		}
		else
		{
			array = new TransportLine.TempUpdateMeshData[1];
		}
		ushort startNode = instance.m_segments.m_buffer[segment].m_startNode;
		ushort endNode = instance.m_segments.m_buffer[segment].m_endNode;
		m_tempPath.Clear();
		m_includedSegments.Clear();
		// modifyIndex 0 rebuilds both halves and records them as the baseline; 1 or 2 reroutes
		// only that end and reuses the other half's last result.
		if (modifyIndex == 0)
		{
			m_originalSegments.Clear();
		}
		if (modifyIndex == 1)
		{
			// The end half is added first so the start search cannot take its segments; the loop
			// skips the last element, the selected segment itself.
			for (int num = m_endPath.m_size - 2; num >= 0; num--)
			{
				ushort item = m_endPath.m_buffer[num];
				m_includedSegments.Add(item);
			}
			CalculatePath(segment, startNode, m_tempAdjustmentPoint.m_segment, m_tempAdjustmentPoint.m_node, m_startPath);
			// When the hovered target cannot be reached, the start half falls back to following
			// same-named segments.
			if (m_startPath.m_size == 0)
			{
				CalculatePath(segment, startNode, 0, 0, m_startPath);
			}
		}
		else if (modifyIndex == 0)
		{
			CalculatePath(segment, startNode, 0, 0, m_startPath);
		}
		// Start path elements run from the far end inward; stopping before the last one keeps the
		// selected segment from being added twice.
		for (int i = 0; i < m_startPath.m_size - 1; i++)
		{
			ushort item2 = m_startPath.m_buffer[i];
			m_tempPath.Add(item2);
			m_includedSegments.Add(item2);
			if (modifyIndex == 0)
			{
				m_originalSegments.Add(item2);
			}
		}
		m_tempPath.Add(segment);
		m_includedSegments.Add(segment);
		if (modifyIndex == 0)
		{
			m_originalSegments.Add(segment);
		}
		if (modifyIndex == 2)
		{
			CalculatePath(segment, endNode, m_tempAdjustmentPoint.m_segment, m_tempAdjustmentPoint.m_node, m_endPath);
			if (m_endPath.m_size == 0)
			{
				CalculatePath(segment, endNode, 0, 0, m_endPath);
			}
		}
		else if (modifyIndex == 0)
		{
			CalculatePath(segment, endNode, 0, 0, m_endPath);
		}
		// The end half is walked backwards so the route continues outward from the selected
		// segment.
		for (int num2 = m_endPath.m_size - 2; num2 >= 0; num2--)
		{
			ushort item3 = m_endPath.m_buffer[num2];
			m_tempPath.Add(item3);
			m_includedSegments.Add(item3);
			if (modifyIndex == 0)
			{
				m_originalSegments.Add(item3);
			}
		}
		// First pass only counts pieces per bucket so arrays can be sized; it must use the same
		// order and conditions as the fill loop below, because each fill takes the next
		// pathSegmentIndex.
		for (int j = 0; j < m_tempPath.m_size; j++)
		{
			ushort num3 = m_tempPath.m_buffer[j];
			startNode = instance.m_segments.m_buffer[num3].m_startNode;
			endNode = instance.m_segments.m_buffer[num3].m_endNode;
			Vector3 position = instance.m_nodes.m_buffer[startNode].m_position;
			Vector3 position2 = instance.m_nodes.m_buffer[endNode].m_position;
			int num4 = 0;
			if (flag)
			{
				num4 = instance2.GetPatchIndex((position + position2) * 0.5f);
			}
			array[num4].m_pathSegmentCount++;
			ushort num5 = endNode;
			if (j < m_tempPath.m_size - 1)
			{
				ushort segment2 = m_tempPath.m_buffer[j + 1];
				// Joints sit at the node shared with the next segment, and a node flagged Middle
				// gets no joint piece.
				ushort sharedNode = instance.m_segments.m_buffer[num3].GetSharedNode(segment2);
				if (sharedNode != 0)
				{
					num5 = sharedNode;
				}
				Vector3 position3 = instance.m_nodes.m_buffer[num5].m_position;
				if ((instance.m_nodes.m_buffer[num5].m_flags & NetNode.Flags.Middle) == NetNode.Flags.None)
				{
					if (flag)
					{
						num4 = instance2.GetPatchIndex(position3);
					}
					array[num4].m_pathSegmentCount++;
				}
			}
			else
			{
				// For the last segment the far end is the node not shared with the previous one;
				// in a one-segment route it stays the end node.
				if (j != 0)
				{
					ushort segment3 = m_tempPath.m_buffer[j - 1];
					ushort sharedNode2 = instance.m_segments.m_buffer[num3].GetSharedNode(segment3);
					if (sharedNode2 != 0)
					{
						num5 = instance.m_segments.m_buffer[num3].GetOtherNode(sharedNode2);
					}
				}
				Vector3 position4 = instance.m_nodes.m_buffer[num5].m_position;
				if (flag)
				{
					num4 = instance2.GetPatchIndex(position4);
				}
				array[num4].m_pathSegmentCount++;
			}
			// The first segment also gets a piece at its outer node, the start end of the route.
			if (j == 0)
			{
				ushort otherNode = instance.m_segments.m_buffer[num3].GetOtherNode(num5);
				Vector3 position5 = instance.m_nodes.m_buffer[otherNode].m_position;
				if (flag)
				{
					num4 = instance2.GetPatchIndex(position5);
				}
				array[num4].m_pathSegmentCount++;
			}
			// The selected segment gets an extra piece at its midpoint.
			if (num3 == segment)
			{
				if (flag)
				{
					num4 = instance2.GetPatchIndex((position + position2) * 0.5f);
				}
				array[num4].m_pathSegmentCount++;
			}
		}
		int num6 = 0;
		for (int k = 0; k < array.Length; k++)
		{
			// Each piece takes 8 vertices and 30 triangle indices: a 3-segment route with 2
			// non-Middle joints counts 3 + 2 + 1 + 1 + 1 = 8 pieces, giving 64 vertices and 240
			// indices.
			int pathSegmentCount = array[k].m_pathSegmentCount;
			if (pathSegmentCount != 0)
			{
				array[k].m_meshData = new RenderGroup.MeshData
				{
					m_vertices = new Vector3[pathSegmentCount * 8],
					m_normals = new Vector3[pathSegmentCount * 8],
					m_tangents = new Vector4[pathSegmentCount * 8],
					m_uvs = new Vector2[pathSegmentCount * 8],
					m_uvs2 = new Vector2[pathSegmentCount * 8],
					m_colors = new Color32[pathSegmentCount * 8],
					m_triangles = new int[pathSegmentCount * 30]
				};
				num6++;
			}
		}
		if (num6 != 0)
		{
			AdjustmentPoint startAdjustmentPoint = new AdjustmentPoint();
			AdjustmentPoint endAdjustmentPoint = new AdjustmentPoint();
			for (int l = 0; l < m_tempPath.m_size; l++)
			{
				ushort num7 = m_tempPath.m_buffer[l];
				startNode = instance.m_segments.m_buffer[num7].m_startNode;
				endNode = instance.m_segments.m_buffer[num7].m_endNode;
				Vector3 position6 = instance.m_nodes.m_buffer[startNode].m_position;
				Vector3 position7 = instance.m_nodes.m_buffer[endNode].m_position;
				Vector3 startDirection = instance.m_segments.m_buffer[num7].m_startDirection;
				Vector3 endDirection = instance.m_segments.m_buffer[num7].m_endDirection;
				Bezier3 bezier = new Bezier3
				{
					a = position6,
					d = position7
				};
				NetSegment.CalculateMiddlePoints(bezier.a, startDirection, bezier.d, endDirection, smoothStart: true, smoothEnd: true, out bezier.b, out bezier.c);
				// Control polygon length, passed as the segment length when filling the piece.
				float num8 = Vector3.Distance(bezier.a, bezier.b) + Vector3.Distance(bezier.b, bezier.c) + Vector3.Distance(bezier.c, bezier.d);
				int num9 = 0;
				if (flag)
				{
					num9 = instance2.GetPatchIndex((position6 + position7) * 0.5f);
				}
				TransportLine.FillPathSegment(bezier, array[num9].m_meshData, null, array[num9].m_pathSegmentIndex++, 0, 0f, num8, 4f, (!flag) ? 5f : 20f, flag);
				ushort num10 = endNode;
				if (l < m_tempPath.m_size - 1)
				{
					ushort segment4 = m_tempPath.m_buffer[l + 1];
					ushort sharedNode3 = instance.m_segments.m_buffer[num7].GetSharedNode(segment4);
					if (sharedNode3 != 0)
					{
						num10 = sharedNode3;
					}
					Vector3 position8 = instance.m_nodes.m_buffer[num10].m_position;
					if ((instance.m_nodes.m_buffer[num10].m_flags & NetNode.Flags.Middle) == NetNode.Flags.None)
					{
						if (flag)
						{
							num9 = instance2.GetPatchIndex(position8);
						}
						TransportLine.FillPathNode(position8, array[num9].m_meshData, array[num9].m_pathSegmentIndex++, 4f, (!flag) ? 5f : 20f, flag);
					}
				}
				else
				{
					if (l != 0)
					{
						ushort segment5 = m_tempPath.m_buffer[l - 1];
						ushort sharedNode4 = instance.m_segments.m_buffer[num7].GetSharedNode(segment5);
						if (sharedNode4 != 0)
						{
							num10 = instance.m_segments.m_buffer[num7].GetOtherNode(sharedNode4);
						}
					}
					Vector3 position9 = instance.m_nodes.m_buffer[num10].m_position;
					if (flag)
					{
						num9 = instance2.GetPatchIndex(position9);
					}
					// The last segment's outer node becomes the end adjustment point.
					TransportLine.FillPathNode(position9, array[num9].m_meshData, array[num9].m_pathSegmentIndex++, 10f, (!flag) ? 5f : 20f, flag);
					endAdjustmentPoint = new AdjustmentPoint
					{
						m_position = position9,
						m_segment = num7,
						m_node = num10
					};
				}
				if (l == 0)
				{
					ushort otherNode2 = instance.m_segments.m_buffer[num7].GetOtherNode(num10);
					Vector3 position10 = instance.m_nodes.m_buffer[otherNode2].m_position;
					if (flag)
					{
						num9 = instance2.GetPatchIndex(position10);
					}
					TransportLine.FillPathNode(position10, array[num9].m_meshData, array[num9].m_pathSegmentIndex++, 10f, (!flag) ? 5f : 20f, flag);
					// The first segment's outer node becomes the start adjustment point.
					startAdjustmentPoint = new AdjustmentPoint
					{
						m_position = position10,
						m_segment = num7,
						m_node = otherNode2
					};
				}
				if (num7 == segment)
				{
					Vector3 position11 = bezier.Position(0.5f);
					if (flag)
					{
						num9 = instance2.GetPatchIndex((position6 + position7) * 0.5f);
					}
					TransportLine.FillPathNode(position11, array[num9].m_meshData, array[num9].m_pathSegmentIndex++, 7f, (!flag) ? 5f : 20f, flag);
				}
			}
			// Only non-empty buckets are published, in bucket order.
			RenderGroup.MeshData[] array2 = new RenderGroup.MeshData[num6];
			int num11 = 0;
			for (int m = 0; m < array.Length; m++)
			{
				if (array[m].m_meshData != null)
				{
					array[m].m_meshData.UpdateBounds();
					if (flag)
					{
						Vector3 min = array[m].m_meshData.m_bounds.min;
						Vector3 max = array[m].m_meshData.m_bounds.max;
						// Surface route bounds reach 1024 units above their highest vertex.
						max.y += 1024f;
						array[m].m_meshData.m_bounds.SetMinMax(min, max);
					}
					array2[num11++] = array[m].m_meshData;
				}
			}
			// New data and points are published together under the lock, and UpdateMesh takes them
			// on the next RenderPath.
			while (!Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				m_meshData = array2;
				m_startAdjustmentPoint = startAdjustmentPoint;
				m_endAdjustmentPoint = endAdjustmentPoint;
				m_isSurfacePath = flag;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
		else
		{
			while (!Monitor.TryEnter(this, SimulationManager.SYNCHRONIZE_TIMEOUT))
			{
			}
			try
			{
				// An empty route publishes zero meshes and clears both adjustment points, so
				// UpdateMesh destroys the old meshes and no handle can be hovered.
				m_meshData = new RenderGroup.MeshData[0];
				m_startAdjustmentPoint = default(AdjustmentPoint);
				m_endAdjustmentPoint = default(AdjustmentPoint);
				m_isSurfacePath = false;
			}
			finally
			{
				Monitor.Exit(this);
			}
		}
	}

	private void CalculatePath(ushort srcSegment, ushort srcNode, ushort dstSegment, ushort dstNode, FastList<ushort> result)
	{
		NetManager instance = Singleton<NetManager>.instance;
		// With a destination the search explores all matching neighbours by cost until it reaches
		// dstNode or dstSegment; without one it follows the single cheapest same-named
		// continuation until none exists or two tie.
		bool flag = dstSegment != 0 || dstNode != 0;
		ushort num = 0;
		m_firstSegment = 0;
		m_segmentQueue.Clear();
		m_segmentData.Clear();
		if (srcSegment != 0)
		{
			// The seed gets cost 1 and source 0; a zero srcSegment leaves the queue and the result
			// empty.
			AddSegment(srcSegment, 0, 1u);
		}
		while (m_firstSegment < m_segmentQueue.m_size)
		{
			// Entries are taken from the head in ascending cost, as AddSegment keeps them.
			ushort num2 = m_segmentQueue.m_buffer[m_firstSegment++];
			SegmentData segmentData = m_segmentData[num2];
			ushort num3;
			// The exit node is srcNode for the seed, and for any other segment the node not shared
			// with the segment it came from.
			if (num2 == srcSegment)
			{
				num3 = srcNode;
			}
			else
			{
				ushort sharedNode = instance.m_segments.m_buffer[num2].GetSharedNode(segmentData.m_source);
				num3 = instance.m_segments.m_buffer[num2].GetOtherNode(sharedNode);
			}
			if (flag && (num3 == dstNode || num2 == dstSegment))
			{
				num = num2;
				break;
			}
			NetInfo info = instance.m_segments.m_buffer[num2].Info;
			Vector3 direction = instance.m_segments.m_buffer[num2].GetDirection(num3);
			uint num4 = uint.MaxValue;
			ushort num5 = 0;
			for (int i = 0; i < 8; i++)
			{
				ushort segment = instance.m_nodes.m_buffer[num3].GetSegment(i);
				// Up to 8 segments per node are checked; the current segment, route segments and,
				// without a destination, differently named ones are skipped, as are neighbours of
				// another service or sub-service.
				if (segment == 0 || segment == num2 || m_includedSegments.Contains(segment) || (!flag && !instance.IsSameName(num2, segment)))
				{
					continue;
				}
				NetInfo info2 = instance.m_segments.m_buffer[segment].Info;
				if (info.m_class.m_service != info2.m_class.m_service || info.m_class.m_subService != info2.m_class.m_subService)
				{
					continue;
				}
				uint num6 = segmentData.m_cost + 1;
				// At junctions a turn costs 36864 more; avoiding it needs a horizontal dot product
				// of the two directions leaving the node of at most -0.93, about 22 degrees from
				// straight. A width change adds 1.
				if ((instance.m_nodes.m_buffer[num3].m_flags & NetNode.Flags.Junction) != NetNode.Flags.None)
				{
					Vector3 direction2 = instance.m_segments.m_buffer[segment].GetDirection(num3);
					if (direction.x * direction2.x + direction.z * direction2.z > -0.93f)
					{
						num6 += 36864u;
					}
					if (info.m_halfWidth != info2.m_halfWidth)
					{
						num6++;
					}
				}
				if (flag)
				{
					AddSegment(segment, num2, num6);
				}
				else if (num6 < num4)
				{
					num4 = num6;
					num5 = segment;
				}
				else if (num6 == num4)
				{
					// A tie at the best cost so far clears the choice, though a cheaper later
					// neighbour still wins.
					num5 = 0;
				}
			}
			if (num5 != 0)
			{
				AddSegment(num5, num2, num4);
			}
		}
		// Without a destination the last queued segment ends the walk; with one, an unreached
		// destination leaves num at 0 and the result empty.
		if (!flag && m_segmentQueue.m_size != 0)
		{
			num = m_segmentQueue.m_buffer[m_segmentQueue.m_size - 1];
		}
		result.Clear();
		int num7 = 0;
		// Tracing sources back yields the path from its far end to srcSegment, which comes last;
		// the count cap stops a cycle in the source links.
		while (num != 0)
		{
			result.Add(num);
			num = m_segmentData[num].m_source;
			if (++num7 > 36864)
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Invalid list detected!\n" + Environment.StackTrace);
				break;
			}
		}
	}

	private bool AddSegment(ushort segmentID, ushort source, uint cost)
	{
		SegmentData value;
		// A known segment is updated only when the new cost is lower; it then moves toward the
		// head as costlier entries shift back, and if it was already taken it is not queued again.
		if (m_segmentData.TryGetValue(segmentID, out value))
		{
			if (cost < value.m_cost)
			{
				m_segmentData[segmentID] = new SegmentData
				{
					m_cost = cost,
					m_source = source
				};
				int num = m_segmentQueue.m_size - 1;
				while (num >= m_firstSegment && m_segmentQueue.m_buffer[num] != segmentID)
				{
					num--;
				}
				while (num > m_firstSegment)
				{
					ushort key = m_segmentQueue.m_buffer[num - 1];
					if (m_segmentData[key].m_cost > cost)
					{
						m_segmentQueue.m_buffer[num--] = key;
						continue;
					}
					break;
				}
				if (num >= m_firstSegment)
				{
					m_segmentQueue.m_buffer[num] = segmentID;
				}
				return true;
			}
			return false;
		}
		m_segmentData.Add(segmentID, new SegmentData
		{
			m_cost = cost,
			m_source = source
		});
		// A new entry cheaper than the current head reuses the free slot just before it.
		if (m_firstSegment > 0 && m_firstSegment < m_segmentQueue.m_size)
		{
			ushort key2 = m_segmentQueue.m_buffer[m_firstSegment];
			if (m_segmentData[key2].m_cost > cost)
			{
				m_segmentQueue.m_buffer[--m_firstSegment] = segmentID;
				return true;
			}
		}
		// Otherwise it is appended and bubbled toward the head: with pending costs [3, 5, 9] and a
		// new cost 4, 9 and 5 shift back one slot and 4 lands after 3.
		int num2 = m_segmentQueue.m_size;
		m_segmentQueue.Add(segmentID);
		while (num2 > m_firstSegment)
		{
			ushort key3 = m_segmentQueue.m_buffer[num2 - 1];
			if (m_segmentData[key3].m_cost > cost)
			{
				m_segmentQueue.m_buffer[num2--] = key3;
				continue;
			}
			break;
		}
		// Writing is needed only if the entry moved, as Add already stored it at the tail.
		if (num2 < m_segmentQueue.m_size - 1)
		{
			m_segmentQueue.m_buffer[num2] = segmentID;
		}
		return true;
	}

	public int CheckHoverSegment(ref ushort segment, Vector3 hoverPosition)
	{
		if (!m_pathVisible)
		{
			return 0;
		}
		int result = 0;
		// Returns 1 or 2 when hoverPosition is within 20 units of the start or end point and sets
		// segment to that point's segment; when both are in range the nearer wins, and an exact
		// tie goes to the start.
		float num = 20f;
		if (m_startAdjustmentPoint.m_segment != 0 || m_startAdjustmentPoint.m_node != 0)
		{
			float num2 = Vector3.Distance(m_startAdjustmentPoint.m_position, hoverPosition);
			if (num2 < num)
			{
				result = 1;
				num = num2;
				segment = m_startAdjustmentPoint.m_segment;
			}
		}
		if (m_endAdjustmentPoint.m_segment != 0 || m_endAdjustmentPoint.m_node != 0)
		{
			float num3 = Vector3.Distance(m_endAdjustmentPoint.m_position, hoverPosition);
			if (num3 < num)
			{
				result = 2;
				segment = m_endAdjustmentPoint.m_segment;
			}
		}
		if (result != 0)
		{
			return result;
		}
		// Otherwise -1 if the given segment is on the route, else 0.
		if (m_includedSegments.Contains(segment))
		{
			return -1;
		}
		return 0;
	}

	/// <summary>
	/// Resetting the handle index makes ApplyModification ignore handles 1 and 2 until
	/// SetHoverAdjustPoint records one again.
	/// </summary>
	public void UpdateData()
	{
		m_tempAdjustmentIndex = 0;
	}
}
