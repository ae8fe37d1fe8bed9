/*
 * Builds an extra mesh for building prefabs during loading. The mesh is made from the
 * upward-facing triangles of each prefab and a flat strip around its base outline. Awake queues
 * the loading action GenerateSnow and subscribes to the simulation-data-ready event. GenerateSnow
 * dispatches one background task per eligible BuildingInfo or sub-mesh info and collects the tasks
 * in m_tasks. SimulationDataReadyImpl later waits for every collected task and clears the list.
 * Worker tasks touch Unity mesh objects only inside blocks dispatched to the main thread. They
 * store the result in info.m_generatedMesh, with m_snowMaterial as the info's extra material.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Threading;
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

[ExecuteInEditMode]
public class BuildingPropertiesWinter : BuildingProperties
{
	/// <summary>
	/// One welded vertex of the generated graph. m_position is the source position and m_position2
	/// is its raised and offset copy. Output vertex ids encode the choice as index*2 for the lower
	/// copy and index*2+1 for the upper copy.
	/// </summary>
	private struct SnowPoint
	{
		/// <summary>
		/// Set on points created from the base outline. It drives the red and green vertex colours
		/// and the flipped fallback normal in CreateTriangle.
		/// </summary>
		public bool m_isBase;

		/// <summary>
		/// Set on the outer skirt points. Their y is not raised, and any triangle that needs their
		/// lower copy is skipped.
		/// </summary>
		public bool m_keepHeight;

		public Vector3 m_position;

		public Vector3 m_position2;

		public BoneWeight m_weight;

		/// <summary>
		/// Indices of neighbours, with one entry per triangle side that touches this point, so a
		/// side shared by two triangles appears twice. CountEdges relies on this count to find open
		/// border sides.
		/// </summary>
		public FastList<int> m_edges;
	}

	/// <summary>
	/// Assigned to m_snowMaterial at load and then handed to every processed info as
	/// m_extraMaterial.
	/// </summary>
	public Shader m_snowShader;

	[NonSerialized]
	private Material m_snowMaterial;

	/// <summary>
	/// Created by GenerateSnow and set back to null by SimulationDataReadyImpl once all tasks have
	/// ended. While it is null, the wait step does nothing.
	/// </summary>
	[NonSerialized]
	private FastList<ColossalFramework.Threading.Task> m_tasks;

	protected override void Awake()
	{
		base.Awake();
		// Under ExecuteInEditMode, Awake also runs in the editor. The loading hooks are only
		// installed during play.
		if (Application.isPlaying)
		{
			LoadingManager instance = Singleton<LoadingManager>.instance;
			instance.m_simulationDataReady += new LoadingManager.SimulationDataReadyHandler(SimulationDataReady);
			Singleton<LoadingManager>.instance.QueueLoadingAction(this.GenerateSnow());
		}
	}

	protected override void OnDestroy()
	{
		if (Application.isPlaying)
		{
			LoadingManager instance = Singleton<LoadingManager>.instance;
			// Removing a newly constructed delegate works because delegates with the same target
			// and method compare equal.
			instance.m_simulationDataReady -= new LoadingManager.SimulationDataReadyHandler(SimulationDataReady);
			if (this.m_snowMaterial != null)
			{
				UnityEngine.Object.Destroy(this.m_snowMaterial);
				this.m_snowMaterial = null;
			}
		}
		base.OnDestroy();
	}

	private void SimulationDataReady()
	{
		// Waiting is queued as a loading action rather than done inside the event handler, so it
		// can yield across frames.
		Singleton<LoadingManager>.instance.QueueLoadingAction(this.SimulationDataReadyImpl());
	}

	/// <summary>
	/// Runs entirely in one loading step, then yields once. Only prefabs in the Default layer are
	/// visited, together with the sub-mesh infos listed on them.
	/// </summary>
	private IEnumerator GenerateSnow()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("GenerateSnow");
		// Global shader keyword, turned on before any extra material is created.
		Shader.EnableKeyword("SNOW_ON");
		this.m_snowMaterial = new Material(this.m_snowShader);
		this.m_tasks = new FastList<ColossalFramework.Threading.Task>();
		int buildingCount = PrefabCollection<BuildingInfo>.LoadedCount();
		for (int i = 0; i < buildingCount; i++)
		{
			BuildingInfo loaded = PrefabCollection<BuildingInfo>.GetLoaded((uint)i);
			if (loaded != null && loaded.m_class.m_layer == ItemClass.Layer.Default)
			{
				// Returns null when the info is not eligible or is already being processed, so
				// only real tasks are collected.
				ColossalFramework.Threading.Task task = this.GenerateSnow(loaded);
				if (task != null)
				{
					this.m_tasks.Add(task);
				}
				if (loaded.m_subMeshes != null)
				{
					for (int j = 0; j < loaded.m_subMeshes.Length; j++)
					{
						BuildingInfoBase subInfo = loaded.m_subMeshes[j].m_subInfo;
						task = this.GenerateSnow(subInfo);
						if (task != null)
						{
							this.m_tasks.Add(task);
						}
					}
				}
			}
		}
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	/// <summary>
	/// Polls each task in list order and yields one frame per poll until it reports hasEnded.
	/// Because every task must end anyway, the order does not change the total wait.
	/// </summary>
	private IEnumerator SimulationDataReadyImpl()
	{
		if (this.m_tasks != null)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("GenerateSnow");
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.PauseLoading();
			for (int i = 0; i < this.m_tasks.m_size; i++)
			{
				while (!this.m_tasks.m_buffer[i].hasEnded)
				{
					yield return 0;
				}
			}
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.ContinueLoading();
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
			this.m_tasks = null;
		}
	}

	/// <summary>
	/// An info qualifies only if it has a mesh, has a base, has no vertex animation, is not opted
	/// out, and has no generated mesh yet. m_generatingSnow is set before dispatch, so an info
	/// reached twice, for example a sub-mesh shared by several buildings, is only queued once.
	/// </summary>
	private ColossalFramework.Threading.Task GenerateSnow(BuildingInfoBase info)
	{
		if (info.m_mesh != null && !info.m_noBase && !info.m_hasVertexAnimation && !info.m_disableSnow && !info.m_generatingSnow && info.m_generatedMesh == null)
		{
			info.m_generatedRequireHeightMap = true;
			info.m_extraMaterial = this.m_snowMaterial;
			info.m_generatingSnow = true;
			ColossalFramework.Threading.Task task = ThreadHelper.taskDistributor.Dispatch(delegate
			{
				GenerateSnowImpl(info);
			});
			return task;
		}
		return null;
	}

	/// <summary>
	/// Runs on a worker thread. It reads the source mesh on the main thread, builds a welded point
	/// graph from the qualifying triangles and base edges, and computes raised positions. It then
	/// emits a closed shell of top faces plus side walls on border sides, and finally assigns the
	/// arrays to a Mesh on the main thread.
	/// </summary>
	private static void GenerateSnowImpl(BuildingInfoBase info)
	{
		Vector3[] origVertices = null;
		UnityEngine.Color32[] origColors = null;
		int[] origTriangles = null;
		BoneWeight[] origBoneWeights = null;
		string buildingType = null;
		// Mesh and material reads must happen on the main thread. Wait blocks this worker until
		// the copies are available.
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			origVertices = info.m_mesh.vertices;
			origColors = info.m_mesh.colors32;
			origTriangles = info.m_mesh.triangles;
			origBoneWeights = info.m_mesh.boneWeights;
			buildingType = info.m_material.GetTag("BuildingType", false);
		}).Wait();
		// A mesh counts as animated when it has bone weights. In that case every generated vertex
		// carries a BoneWeight, and the output mesh is instantiated from the source.
		bool isAnimated = true;
		if (origBoneWeights == null || origBoneWeights.Length == 0)
		{
			isAnimated = false;
		}
		BoneWeight baseWeight = default(BoneWeight);
		// Full weight on bone 0, given to points created from the base outline.
		baseWeight.weight0 = 1f;
		FastList<SnowPoint> snowPoints = new FastList<SnowPoint>();
		Dictionary<Vector3, int> pointMap = new Dictionary<Vector3, int>();
		FastList<int> snowTriangles = new FastList<int>();
		if (origVertices != null && origVertices.Length != 0 && (origColors == null || origColors.Length == 0))
		{
			ThreadHelper.dispatcher.Dispatch(delegate
			{
				CODebugBase<LogChannel>.Error(LogChannel.Core, "Vertex colors missing: " + info.gameObject.name, info.gameObject);
			});
		}
		// For meshes tagged AnimUV, the green channel is ignored in the exclusion test below.
		bool isAnimUV = buildingType == "AnimUV";
		for (int i = 0; i < origTriangles.Length; i += 3)
		{
			int indexA = origTriangles[i];
			int indexB = origTriangles[i + 1];
			int indexC = origTriangles[i + 2];
			if (origColors != null && origColors.Length != 0)
			{
				UnityEngine.Color32 colorA = origColors[indexA];
				UnityEngine.Color32 colorB = origColors[indexB];
				UnityEngine.Color32 colorC = origColors[indexC];
				// A triangle is dropped when all three corners have red 255, blue at most 150, and
				// green 255 unless the mesh is AnimUV. A single corner failing the test keeps the
				// triangle.
				if (colorA.r == 255 && (isAnimUV || colorA.g == 255) && colorA.b <= 150 && colorB.r == 255 && (isAnimUV || colorB.g == 255) && colorB.b <= 150 && colorC.r == 255 && (isAnimUV || colorC.g == 255) && colorC.b <= 150)
				{
					continue;
				}
			}
			Vector3 posA = origVertices[indexA];
			Vector3 posB = origVertices[indexB];
			Vector3 posC = origVertices[indexC];
			// Triangles with area under 0.04 are skipped.
			if (!(ColossalFramework.Math.Triangle3.Area(posA, posB, posC) < 0.04f))
			{
				Vector3 normal = Vector3.Cross(posB - posA, posC - posA).normalized;
				// Keeps only faces whose unit normal, taken in this winding order, has y above
				// 0.7. That means faces tilted less than about 45.6 degrees from straight up.
				if (!(normal.y <= 0.7f))
				{
					Vector3 keyA = RoundPos(posA);
					Vector3 keyB = RoundPos(posB);
					Vector3 keyC = RoundPos(posC);
					// Corners closer than the 0.01 rounding grid merge into one key. A triangle
					// that collapses this way is skipped rather than added with a repeated point.
					if (!(keyA == keyB) && !(keyB == keyC) && !(keyC == keyA))
					{
						// Welds by rounded position. The first source vertex seen at a key
						// supplies the stored position and bone weight, and later vertices at the
						// same key reuse that point.
						if (!pointMap.TryGetValue(keyA, out int pointA))
						{
							pointA = snowPoints.m_size;
							pointMap.Add(keyA, pointA);
							SnowPoint newPoint = default(SnowPoint);
							newPoint.m_position = posA;
							newPoint.m_edges = new FastList<int>();
							if (isAnimated)
							{
								newPoint.m_weight = origBoneWeights[indexA];
							}
							snowPoints.Add(newPoint);
						}
						if (!pointMap.TryGetValue(keyB, out int pointB))
						{
							pointB = snowPoints.m_size;
							pointMap.Add(keyB, pointB);
							SnowPoint newPoint = default(SnowPoint);
							newPoint.m_position = posB;
							newPoint.m_edges = new FastList<int>();
							if (isAnimated)
							{
								newPoint.m_weight = origBoneWeights[indexB];
							}
							snowPoints.Add(newPoint);
						}
						if (!pointMap.TryGetValue(keyC, out int pointC))
						{
							pointC = snowPoints.m_size;
							pointMap.Add(keyC, pointC);
							SnowPoint newPoint = default(SnowPoint);
							newPoint.m_position = posC;
							newPoint.m_edges = new FastList<int>();
							if (isAnimated)
							{
								newPoint.m_weight = origBoneWeights[indexC];
							}
							snowPoints.Add(newPoint);
						}
						// Each corner records both other corners. A side shared by two kept
						// triangles therefore appears twice in each end's list.
						snowPoints.m_buffer[pointA].m_edges.Add(pointB);
						snowPoints.m_buffer[pointA].m_edges.Add(pointC);
						snowPoints.m_buffer[pointB].m_edges.Add(pointC);
						snowPoints.m_buffer[pointB].m_edges.Add(pointA);
						snowPoints.m_buffer[pointC].m_edges.Add(pointA);
						snowPoints.m_buffer[pointC].m_edges.Add(pointB);
						snowTriangles.Add(pointA);
						snowTriangles.Add(pointB);
						snowTriangles.Add(pointC);
					}
				}
			}
		}
		// Skirt pass. m_baseArea is read as consecutive pairs of 2D points, each pair one outline
		// edge, with m_baseNormals holding one normal per endpoint. The 2D y becomes world z at
		// height 0.
		if (info.m_generatedInfo != null && info.m_generatedInfo.m_baseArea != null)
		{
			Vector2[] baseArea = info.m_generatedInfo.m_baseArea;
			Vector2[] baseNormals = info.m_generatedInfo.m_baseNormals;
			Dictionary<Vector3, Vector3> baseNormalMap = new Dictionary<Vector3, Vector3>();
			for (int j = 0; j < baseArea.Length; j += 2)
			{
				Vector3 edgeEnd = new Vector3(baseArea[j + 1].x, 0f, baseArea[j + 1].y);
				Vector3 edgeStart = new Vector3(baseArea[j].x, 0f, baseArea[j].y);
				// Edges shorter than 0.2 are ignored. Longer ones scale their normals by their
				// length capped at 1, so a 0.5 edge pushes out half as far as a 3.0 edge.
				float edgeLength = Mathf.Min(1f, Vector3.Distance(edgeEnd, edgeStart));
				if (!(edgeLength < 0.2f))
				{
					Vector3 endNormal = new Vector3(baseNormals[j + 1].x, 0f, baseNormals[j + 1].y);
					Vector3 startNormal = new Vector3(baseNormals[j].x, 0f, baseNormals[j].y);
					endNormal *= edgeLength;
					startNormal *= edgeLength;
					edgeEnd = RoundPos(edgeEnd);
					edgeStart = RoundPos(edgeStart);
					// Where two edges meet at the same rounded corner, normals pointing the same
					// way are shrunk before summing. Two equal unit normals have dot 1, each is
					// scaled by 1-0.5, and the sum stays unit length instead of doubling.
					// Perpendicular unit normals have dot 0 and sum to a diagonal of length about
					// 1.41.
					if (baseNormalMap.TryGetValue(edgeEnd, out Vector3 existingNormal))
					{
						float overlap = Vector3.Dot(endNormal, existingNormal);
						if (overlap > 0.001f)
						{
							endNormal *= Mathf.Max(0f, 1f - overlap * (0.5f / endNormal.sqrMagnitude));
							existingNormal *= Mathf.Max(0f, 1f - overlap * (0.5f / existingNormal.sqrMagnitude));
						}
						endNormal += existingNormal;
					}
					baseNormalMap[edgeEnd] = endNormal;
					if (baseNormalMap.TryGetValue(edgeStart, out existingNormal))
					{
						float overlap2 = Vector3.Dot(startNormal, existingNormal);
						if (overlap2 > 0.001f)
						{
							startNormal *= Mathf.Max(0f, 1f - overlap2 * (0.5f / startNormal.sqrMagnitude));
							existingNormal *= Mathf.Max(0f, 1f - overlap2 * (0.5f / existingNormal.sqrMagnitude));
						}
						startNormal += existingNormal;
					}
					baseNormalMap[edgeStart] = startNormal;
				}
			}
			// Second pass over the same edges. It uses the merged corner normals to place outer
			// points and builds one quad of two triangles per edge.
			for (int k = 0; k < baseArea.Length; k += 2)
			{
				Vector3 edgeEnd = new Vector3(baseArea[k + 1].x, 0f, baseArea[k + 1].y);
				Vector3 edgeStart = new Vector3(baseArea[k].x, 0f, baseArea[k].y);
				float edgeLength = Mathf.Min(1f, Vector3.Distance(edgeEnd, edgeStart));
				if (!(edgeLength < 0.2f))
				{
					Vector3 endKey = RoundPos(edgeEnd);
					Vector3 startKey = RoundPos(edgeStart);
					Vector3 endNormal;
					if (!baseNormalMap.TryGetValue(endKey, out endNormal))
					{
						endNormal = new Vector3(baseNormals[k + 1].x, 0f, baseNormals[k + 1].y);
					}
					Vector3 startNormal;
					if (!baseNormalMap.TryGetValue(startKey, out startNormal))
					{
						startNormal = new Vector3(baseNormals[k].x, 0f, baseNormals[k].y);
					}
					Vector3 startOuter = edgeStart + startNormal;
					Vector3 endOuter = edgeEnd + endNormal;
					Vector3 startOuterKey = RoundPos(startOuter);
					Vector3 endOuterKey = RoundPos(endOuter);
					// The quad is skipped if an outer point rounds onto its own inner point or the
					// two outer points coincide.
					if (!(startOuterKey == startKey) && !(endOuterKey == endKey) && !(startOuterKey == endOuterKey))
					{
						// Inner points are flagged base. If the rounded key already belongs to a
						// mesh vertex, that existing point is reused with its own flags and
						// weight.
						if (!pointMap.TryGetValue(endKey, out int endPoint))
						{
							endPoint = snowPoints.m_size;
							pointMap.Add(endKey, endPoint);
							SnowPoint newPoint = default(SnowPoint);
							newPoint.m_isBase = true;
							newPoint.m_position = edgeEnd;
							newPoint.m_edges = new FastList<int>();
							if (isAnimated)
							{
								newPoint.m_weight = baseWeight;
							}
							snowPoints.Add(newPoint);
						}
						if (!pointMap.TryGetValue(startKey, out int startPoint))
						{
							startPoint = snowPoints.m_size;
							pointMap.Add(startKey, startPoint);
							SnowPoint newPoint = default(SnowPoint);
							newPoint.m_isBase = true;
							newPoint.m_position = edgeStart;
							newPoint.m_edges = new FastList<int>();
							if (isAnimated)
							{
								newPoint.m_weight = baseWeight;
							}
							snowPoints.Add(newPoint);
						}
						// Outer points also get m_keepHeight, so they stay at height 0 and never
						// get wall triangles that need their lower copy.
						if (!pointMap.TryGetValue(startOuterKey, out int startOuterPoint))
						{
							startOuterPoint = snowPoints.m_size;
							pointMap.Add(startOuterKey, startOuterPoint);
							SnowPoint newPoint = default(SnowPoint);
							newPoint.m_isBase = true;
							newPoint.m_keepHeight = true;
							newPoint.m_position = startOuter;
							newPoint.m_edges = new FastList<int>();
							if (isAnimated)
							{
								newPoint.m_weight = baseWeight;
							}
							snowPoints.Add(newPoint);
						}
						if (!pointMap.TryGetValue(endOuterKey, out int endOuterPoint))
						{
							endOuterPoint = snowPoints.m_size;
							pointMap.Add(endOuterKey, endOuterPoint);
							SnowPoint newPoint = default(SnowPoint);
							newPoint.m_isBase = true;
							newPoint.m_keepHeight = true;
							newPoint.m_position = endOuter;
							newPoint.m_edges = new FastList<int>();
							if (isAnimated)
							{
								newPoint.m_weight = baseWeight;
							}
							snowPoints.Add(newPoint);
						}
						// Adjacency for the skirt quad. It feeds the offset computation and the
						// border test in CountEdges.
						snowPoints.m_buffer[endPoint].m_edges.Add(startPoint);
						snowPoints.m_buffer[endPoint].m_edges.Add(startOuterPoint);
						snowPoints.m_buffer[startPoint].m_edges.Add(startOuterPoint);
						snowPoints.m_buffer[startPoint].m_edges.Add(endPoint);
						snowPoints.m_buffer[startOuterPoint].m_edges.Add(endPoint);
						snowPoints.m_buffer[startOuterPoint].m_edges.Add(startPoint);
						snowPoints.m_buffer[startOuterPoint].m_edges.Add(endPoint);
						snowPoints.m_buffer[endOuterPoint].m_edges.Add(endPoint);
						snowPoints.m_buffer[endPoint].m_edges.Add(startOuterPoint);
						snowPoints.m_buffer[endPoint].m_edges.Add(endOuterPoint);
						// Two triangles per skirt quad: (end, start, startOuter) and (end,
						// startOuter, endOuter).
						snowTriangles.Add(endPoint);
						snowTriangles.Add(startPoint);
						snowTriangles.Add(startOuterPoint);
						snowTriangles.Add(endPoint);
						snowTriangles.Add(startOuterPoint);
						snowTriangles.Add(endOuterPoint);
					}
				}
			}
		}
		// For each point, offset points along the mean direction to its neighbours. Its length is
		// half of snowDepth, which averages the shortest edge (capped at 1) and the longest edge
		// (capped at 1). With neighbours at 0.5 and 2, snowDepth is (0.5+1)/2 = 0.75, the offset
		// is 0.375 long, and the upward raise is 0.75*0.75*0.5, about 0.281.
		for (int pointIndex = 0; pointIndex < snowPoints.m_size; pointIndex++)
		{
			SnowPoint snowPoint = snowPoints.m_buffer[pointIndex];
			Vector3 offset = Vector3.zero;
			float minLength = 1f;
			float maxLength = 0f;
			for (int edge = 0; edge < snowPoint.m_edges.m_size; edge++)
			{
				Vector3 toNeighbor = snowPoints.m_buffer[snowPoint.m_edges.m_buffer[edge]].m_position - snowPoint.m_position;
				float length = toNeighbor.magnitude;
				if (length > 0.001f)
				{
					minLength = Mathf.Min(minLength, length);
					maxLength = Mathf.Max(maxLength, length);
					offset += toNeighbor / length;
				}
			}
			// A point with no neighbour farther than 0.001 keeps minLength 1 and maxLength 0. That
			// gives snowDepth 0.5 and a zero offset, because a zero vector normalizes to zero.
			float snowDepth = (minLength + Mathf.Min(1f, maxLength)) * 0.5f;
			offset = offset.normalized * (snowDepth * 0.5f);
			// A downward offset is flattened. The horizontal part shrinks by half the drop, so y =
			// -0.2 scales x and z by 0.9.
			if (offset.y < 0f)
			{
				offset.x *= 1f + offset.y * 0.5f;
				offset.z *= 1f + offset.y * 0.5f;
				offset.y = 0f;
			}
			// Limits how far the offset may run along any edge to 0.3 of that edge's length. With
			// a unit edge along x and an offset of (0.5,0,0), the projection is 0.5, so 0.2 is
			// subtracted, leaving 0.3. Later edges can move the offset again.
			for (int edge = 0; edge < snowPoint.m_edges.m_size; edge++)
			{
				Vector3 toNeighbor = snowPoints.m_buffer[snowPoint.m_edges.m_buffer[edge]].m_position - snowPoint.m_position;
				float lengthSqr = toNeighbor.sqrMagnitude;
				if (!(lengthSqr <= 1.0000001E-06f))
				{
					float projection = Vector3.Dot(offset, toNeighbor) / lengthSqr;
					if (projection > 0.3f)
					{
						offset += toNeighbor * (0.3f - projection);
					}
				}
			}
			snowPoint.m_position2 = snowPoint.m_position + offset;
			if (!snowPoint.m_keepHeight)
			{
				// Skirt outer points skip the raise and keep their y.
				snowPoint.m_position2.y += snowDepth * snowDepth * 0.5f;
			}
			snowPoints.m_buffer[pointIndex] = snowPoint;
		}
		// Maps a directed pair of output vertex ids to the normal of the triangle that walked it
		// in that direction. CreateTriangle reads this to get neighbour normals.
		Dictionary<int, Vector3> edgeNormals = new Dictionary<int, Vector3>();
		for (int t = 0; t < snowTriangles.m_size; t += 3)
		{
			int triA = snowTriangles[t];
			int triB = snowTriangles[t + 1];
			int triC = snowTriangles[t + 2];
			// The top face always uses the upper copies. A side used by only one triangle is an
			// open border, and it gets two wall triangles joining the lower and upper copies of
			// its two points.
			AddEdgeNormal(snowPoints, edgeNormals, triA, triB, triC, aUpper: true, bUpper: true, cUpper: true);
			if (CountEdges(snowPoints, triA, triB) == 1)
			{
				AddEdgeNormal(snowPoints, edgeNormals, triA, triB, triA, aUpper: false, bUpper: false, cUpper: true);
				AddEdgeNormal(snowPoints, edgeNormals, triA, triB, triB, aUpper: true, bUpper: false, cUpper: true);
			}
			if (CountEdges(snowPoints, triB, triC) == 1)
			{
				AddEdgeNormal(snowPoints, edgeNormals, triB, triC, triB, aUpper: false, bUpper: true, cUpper: true);
				AddEdgeNormal(snowPoints, edgeNormals, triB, triC, triC, aUpper: false, bUpper: false, cUpper: true);
			}
			if (CountEdges(snowPoints, triC, triA) == 1)
			{
				AddEdgeNormal(snowPoints, edgeNormals, triC, triA, triC, aUpper: false, bUpper: false, cUpper: true);
				AddEdgeNormal(snowPoints, edgeNormals, triC, triA, triA, aUpper: true, bUpper: false, cUpper: true);
			}
		}
		FastList<Vector3> newVertices = new FastList<Vector3>();
		FastList<Vector3> newNormals = new FastList<Vector3>();
		FastList<Vector4> newTangents = new FastList<Vector4>();
		FastList<Vector2> newUvs = new FastList<Vector2>();
		FastList<UnityEngine.Color32> newColors = new FastList<UnityEngine.Color32>();
		FastList<BoneWeight> newBoneWeights = null;
		if (isAnimated)
		{
			newBoneWeights = new FastList<BoneWeight>();
		}
		FastList<int> newTriangles = new FastList<int>();
		// Same triangle sequence as the normal pass, so every face emitted here had its edge
		// normals recorded above.
		for (int t = 0; t < snowTriangles.m_size; t += 3)
		{
			// Checked before each source triangle. Once the count passes 64979, the remaining
			// triangles are dropped and a warning is logged on the main thread.
			if (newVertices.m_size > 64979)
			{
				ThreadHelper.dispatcher.Dispatch(delegate
				{
					CODebugBase<LogChannel>.Warn(LogChannel.Core, info.gameObject.name + ": Snow mesh has too many vertices!", info.gameObject);
				});
				break;
			}
			int triA = snowTriangles[t];
			int triB = snowTriangles[t + 1];
			int triC = snowTriangles[t + 2];
			CreateTriangle(snowPoints, edgeNormals, triA, triB, triC, aUpper: true, bUpper: true, cUpper: true, newVertices, newNormals, newTangents, newUvs, newColors, newTriangles, newBoneWeights, info.m_requireHeightMap);
			if (CountEdges(snowPoints, triA, triB) == 1)
			{
				CreateTriangle(snowPoints, edgeNormals, triA, triB, triA, aUpper: false, bUpper: false, cUpper: true, newVertices, newNormals, newTangents, newUvs, newColors, newTriangles, newBoneWeights, info.m_requireHeightMap);
				CreateTriangle(snowPoints, edgeNormals, triA, triB, triB, aUpper: true, bUpper: false, cUpper: true, newVertices, newNormals, newTangents, newUvs, newColors, newTriangles, newBoneWeights, info.m_requireHeightMap);
			}
			if (CountEdges(snowPoints, triB, triC) == 1)
			{
				CreateTriangle(snowPoints, edgeNormals, triB, triC, triB, aUpper: false, bUpper: true, cUpper: true, newVertices, newNormals, newTangents, newUvs, newColors, newTriangles, newBoneWeights, info.m_requireHeightMap);
				CreateTriangle(snowPoints, edgeNormals, triB, triC, triC, aUpper: false, bUpper: false, cUpper: true, newVertices, newNormals, newTangents, newUvs, newColors, newTriangles, newBoneWeights, info.m_requireHeightMap);
			}
			if (CountEdges(snowPoints, triC, triA) == 1)
			{
				CreateTriangle(snowPoints, edgeNormals, triC, triA, triC, aUpper: false, bUpper: false, cUpper: true, newVertices, newNormals, newTangents, newUvs, newColors, newTriangles, newBoneWeights, info.m_requireHeightMap);
				CreateTriangle(snowPoints, edgeNormals, triC, triA, triA, aUpper: true, bUpper: false, cUpper: true, newVertices, newNormals, newTangents, newUvs, newColors, newTriangles, newBoneWeights, info.m_requireHeightMap);
			}
		}
		// Mesh creation must run on the main thread. Vertex arrays are assigned before triangles
		// because Unity checks triangle indices against the current vertex count.
		ThreadHelper.dispatcher.Dispatch(delegate
		{
			if (isAnimated)
			{
				// Animated output starts from an instantiated copy of the source mesh, cleared
				// before new data is assigned, and receives the collected bone weights.
				Mesh mesh = UnityEngine.Object.Instantiate(info.m_mesh);
				mesh.Clear();

				mesh.vertices = newVertices.ToArray();
				mesh.normals = newNormals.ToArray();
				mesh.tangents = newTangents.ToArray();
				mesh.uv = newUvs.ToArray();
				mesh.colors32 = newColors.ToArray();
				if (isAnimated)
				{
					mesh.boneWeights = newBoneWeights.ToArray();
				}
				mesh.triangles = newTriangles.ToArray();
				info.m_generatedMesh = mesh;
			}
			else
			{
				Mesh mesh2 = new Mesh();
				mesh2.Clear();

				mesh2.vertices = newVertices.ToArray();
				mesh2.normals = newNormals.ToArray();
				mesh2.tangents = newTangents.ToArray();
				mesh2.uv = newUvs.ToArray();
				mesh2.colors32 = newColors.ToArray();
				mesh2.triangles = newTriangles.ToArray();
				info.m_generatedMesh = mesh2;
			}
		}).Wait();
	}

	/// <summary>
	/// Snaps each axis to the nearest 0.01 for use as a weld key. For example, (1.234, 2.0, -2.346)
	/// becomes (1.23, 2.0, -2.35).
	/// </summary>
	private static Vector3 RoundPos(Vector3 pos)
	{
		Vector3 result = default(Vector3);
		result.x = Mathf.RoundToInt(pos.x * 100f) * 0.01f;
		result.y = Mathf.RoundToInt(pos.y * 100f) * 0.01f;
		result.z = Mathf.RoundToInt(pos.z * 100f) * 0.01f;
		return result;
	}

	/// <summary>
	/// Counts how often bIndex appears in aIndex's neighbour list. A result of 1 means only one
	/// kept triangle uses that side.
	/// </summary>
	private static int CountEdges(FastList<SnowPoint> snowPoints, int aIndex, int bIndex)
	{
		int count = 0;
		SnowPoint snowPoint = snowPoints.m_buffer[aIndex];
		for (int i = 0; i < snowPoint.m_edges.m_size; i++)
		{
			if (snowPoint.m_edges.m_buffer[i] == bIndex)
			{
				count++;
			}
		}
		return count;
	}

	/// <summary>
	/// Picks the upper or lower copy of each corner and turns the point index into the doubled
	/// output id. It stores the face normal for the three directed sides under keys of the form
	/// from | to&lt;&lt;16. It returns without storing anything if a lower copy of a keepHeight
	/// point is requested.
	/// </summary>
	private static void AddEdgeNormal(FastList<SnowPoint> snowPoints, Dictionary<int, Vector3> edgeNormals, int aIndex, int bIndex, int cIndex, bool aUpper, bool bUpper, bool cUpper)
	{
		Vector3 posA;
		if (aUpper)
		{
			posA = snowPoints.m_buffer[aIndex].m_position2;
			aIndex = (aIndex << 1) + 1;
		}
		else
		{
			if (snowPoints.m_buffer[aIndex].m_keepHeight)
			{
				return;
			}
			posA = snowPoints.m_buffer[aIndex].m_position;
			aIndex <<= 1;
		}
		Vector3 posB;
		if (bUpper)
		{
			posB = snowPoints.m_buffer[bIndex].m_position2;
			bIndex = (bIndex << 1) + 1;
		}
		else
		{
			if (snowPoints.m_buffer[bIndex].m_keepHeight)
			{
				return;
			}
			posB = snowPoints.m_buffer[bIndex].m_position;
			bIndex <<= 1;
		}
		Vector3 posC;
		if (cUpper)
		{
			posC = snowPoints.m_buffer[cIndex].m_position2;
			cIndex = (cIndex << 1) + 1;
		}
		else
		{
			if (snowPoints.m_buffer[cIndex].m_keepHeight)
			{
				return;
			}
			posC = snowPoints.m_buffer[cIndex].m_position;
			cIndex <<= 1;
		}
		Vector3 normal = Vector3.Cross(posB - posA, posC - posA).normalized;
		// Keys pack two output ids into one int, the first id in the low 16 bits.
		edgeNormals[aIndex | bIndex << 16] = normal;
		edgeNormals[bIndex | cIndex << 16] = normal;
		edgeNormals[cIndex | aIndex << 16] = normal;
	}

	/// <summary>
	/// Appends one unshared triangle, choosing upper or lower copies like AddEdgeNormal. Instead of
	/// lighting normals, each vertex carries extra data in the normal, tangent and uv channels. All
	/// three vertices share the xz parts of the three side normals.
	/// </summary>
	private static void CreateTriangle(FastList<SnowPoint> snowPoints, Dictionary<int, Vector3> edgeNormals, int aIndex, int bIndex, int cIndex, bool aUpper, bool bUpper, bool cUpper, FastList<Vector3> vertices, FastList<Vector3> normals, FastList<Vector4> tangents, FastList<Vector2> uvs, FastList<UnityEngine.Color32> colors, FastList<int> triangles, FastList<BoneWeight> boneWeights, bool useTerrainHeight)
	{
		Vector3 posA;
		Vector3 posB;
		Vector3 posC;
		bool isBaseA = snowPoints.m_buffer[aIndex].m_isBase;
		bool isBaseB = snowPoints.m_buffer[bIndex].m_isBase;
		bool isBaseC = snowPoints.m_buffer[cIndex].m_isBase;
		BoneWeight weightA = snowPoints.m_buffer[aIndex].m_weight;
		BoneWeight weightB = snowPoints.m_buffer[bIndex].m_weight;
		BoneWeight weightC = snowPoints.m_buffer[cIndex].m_weight;
		if (aUpper)
		{
			posA = snowPoints.m_buffer[aIndex].m_position2;
			aIndex = (aIndex << 1) + 1;
		}
		else
		{
			if (snowPoints.m_buffer[aIndex].m_keepHeight)
			{
				return;
			}
			posA = snowPoints.m_buffer[aIndex].m_position;
			aIndex <<= 1;
		}
		if (bUpper)
		{
			posB = snowPoints.m_buffer[bIndex].m_position2;
			bIndex = (bIndex << 1) + 1;
		}
		else
		{
			if (snowPoints.m_buffer[bIndex].m_keepHeight)
			{
				return;
			}
			posB = snowPoints.m_buffer[bIndex].m_position;
			bIndex <<= 1;
		}
		if (cUpper)
		{
			posC = snowPoints.m_buffer[cIndex].m_position2;
			cIndex = (cIndex << 1) + 1;
		}
		else
		{
			if (snowPoints.m_buffer[cIndex].m_keepHeight)
			{
				return;
			}
			posC = snowPoints.m_buffer[cIndex].m_position;
			cIndex <<= 1;
		}
		UnityEngine.Color32 colorA;

		// Red is 255 for base points or when the info requires the height map. Green is 255 only
		// for base points lying at height 0.
		colorA = new UnityEngine.Color32((byte)((isBaseA || useTerrainHeight) ? 255 : 0), (byte)((isBaseA && posA.y == 0f) ? 255 : 0), 0, byte.MaxValue);
		UnityEngine.Color32 colorB = new UnityEngine.Color32((byte)((isBaseB || useTerrainHeight) ? 255 : 0), (byte)((isBaseB && posB.y == 0f) ? 255 : 0), 0, byte.MaxValue);
		UnityEngine.Color32 colorC = new UnityEngine.Color32((byte)((isBaseC || useTerrainHeight) ? 255 : 0), (byte)((isBaseC && posC.y == 0f) ? 255 : 0), 0, byte.MaxValue);
		// The lookup key is the reverse of AddEdgeNormal's key for the same side, so it finds the
		// normal written by the triangle that walks this side the other way. When none exists, the
		// face normal is used, flipped for sides between two base points at height 0.
		if (!edgeNormals.TryGetValue(aIndex << 16 | bIndex, out Vector3 normalAB))
		{
			if (isBaseA && isBaseB && posA.y == 0f && posB.y == 0f)
			{
				normalAB = Vector3.Cross(posC - posA, posB - posA).normalized;
			}
			else
			{
				normalAB = Vector3.Cross(posB - posA, posC - posA).normalized;
			}
		}
		if (!edgeNormals.TryGetValue(bIndex << 16 | cIndex, out Vector3 normalBC))
		{
			if (isBaseB && isBaseC && posB.y == 0f && posC.y == 0f)
			{
				normalBC = Vector3.Cross(posC - posA, posB - posA).normalized;
			}
			else
			{
				normalBC = Vector3.Cross(posB - posA, posC - posA).normalized;
			}
		}
		if (!edgeNormals.TryGetValue(cIndex << 16 | aIndex, out Vector3 normalCA))
		{
			if (isBaseC && isBaseA && posC.y == 0f && posA.y == 0f)
			{
				normalCA = Vector3.Cross(posC - posA, posB - posA).normalized;
			}
			else
			{
				normalCA = Vector3.Cross(posB - posA, posC - posA).normalized;
			}
		}
		// Each corner gets one of these values in its own normal component. A's normal holds distB
		// in y, B's holds distC in z, and C's holds distA in x, with the other components zero.
		float distA = Mathf.Sqrt(ColossalFramework.Math.Line3.DistanceSqr(posA, posB, posC));
		float distB = Mathf.Sqrt(ColossalFramework.Math.Line3.DistanceSqr(posB, posC, posA));
		float distC = Mathf.Sqrt(ColossalFramework.Math.Line3.DistanceSqr(posC, posA, posB));
		triangles.Add(vertices.m_size);
		vertices.Add(posA);
		normals.Add(new Vector3(0f, distB, 0f));
		// Tangent xy holds side AB's normal xz and zw holds side BC's normal xz. The uv holds side
		// CA's normal xz.
		tangents.Add(new Vector4(normalAB.x, normalAB.z, normalBC.x, normalBC.z));
		uvs.Add(new Vector2(normalCA.x, normalCA.z));
		if (boneWeights != null)
		{
			boneWeights.Add(weightA);
		}
		colors.Add(colorA);
		triangles.Add(vertices.m_size);
		vertices.Add(posB);
		normals.Add(new Vector3(0f, 0f, distC));
		tangents.Add(new Vector4(normalAB.x, normalAB.z, normalBC.x, normalBC.z));
		uvs.Add(new Vector2(normalCA.x, normalCA.z));
		if (boneWeights != null)
		{
			boneWeights.Add(weightB);
		}
		colors.Add(colorB);
		triangles.Add(vertices.m_size);
		vertices.Add(posC);
		normals.Add(new Vector3(distA, 0f, 0f));
		tangents.Add(new Vector4(normalAB.x, normalAB.z, normalBC.x, normalBC.z));
		uvs.Add(new Vector2(normalCA.x, normalCA.z));
		if (boneWeights != null)
		{
			boneWeights.Add(weightC);
		}
		colors.Add(colorC);
	}
}
