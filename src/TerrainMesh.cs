using ColossalFramework;
using ColossalFramework.UI;
using ICities;
using System;
using System.Linq;
using UnityEngine;


public static class TerrainMesh {

	[System.Flags]
	public enum Flags {
		/// <summary>
		/// These are single bits, so edge connections can be combined. `ConnectMask` selects all
		/// four.
		/// </summary>
		ConnectPosZ = 1,
		ConnectPosX = 2,
		ConnectNegZ = 4,
		ConnectNegX = 8,
		ConnectMask = ConnectPosZ | ConnectNegZ | ConnectPosX | ConnectNegX,
		SubDivide = 512,
		FullRes = 1024,
		HalfRes = 2048
	}

	private static Mesh m_mesh4;
	private static Mesh m_mesh4_Z0;
	private static Mesh m_mesh4_Z0X0;
	private static Mesh m_mesh4_Z0X0Z1;
	private static Mesh m_mesh4_Z0X0Z1X1;
	private static Mesh m_mesh8;


	public static void GenerateMeshes() {
		// A resolution of 30 gives the detailed meshes, and 15 gives `m_mesh8` at half the
		// density. The half resolution `resolution >> 1` must be an even pair count for the wide
		// edges, so these values stay even.
		m_mesh4 = GenerateMesh(30, false, false, false, false);
		m_mesh4_Z0 = GenerateMesh(30, true, false, false, false);
		m_mesh4_Z0X0 = GenerateMeshL(30);
		m_mesh4_Z0X0Z1 = GenerateMeshU(30);
		m_mesh4_Z0X0Z1X1 = GenerateMesh(30, true, true, true, true);
		m_mesh8 = GenerateMesh(15, false, false, false, false);
	}
	/// <summary>
	/// Each field is nulled after it is destroyed, so a second call or a call before
	/// `GenerateMeshes` does nothing.
	/// </summary>
	public static void DestroyMeshes() {
		if (m_mesh4 != null) {
			UnityEngine.Object.Destroy(m_mesh4);
			m_mesh4 = null;
		}
		if (m_mesh4_Z0 != null) {
			UnityEngine.Object.Destroy(m_mesh4_Z0);
			m_mesh4_Z0 = null;
		}
		if (m_mesh4_Z0X0 != null) {
			UnityEngine.Object.Destroy(m_mesh4_Z0X0);
			m_mesh4_Z0X0 = null;
		}
		if (m_mesh4_Z0X0Z1 != null) {
			UnityEngine.Object.Destroy(m_mesh4_Z0X0Z1);
			m_mesh4_Z0X0Z1 = null;
		}
		if (m_mesh4_Z0X0Z1X1 != null) {
			UnityEngine.Object.Destroy(m_mesh4_Z0X0Z1X1);
			m_mesh4_Z0X0Z1X1 = null;
		}
		if (m_mesh8 != null) {
			UnityEngine.Object.Destroy(m_mesh8);
			m_mesh8 = null;
		}
	}

	/// <summary>
	/// Sets vertices and indices in the first half of the mesh's triangles to a single vertex effectively
	/// causing triangle to become degenerated and invisible.
	/// </summary>
	private static void DegenerateHalfOfTriangles(Mesh mesh) {
		// Unity recalculates bounds when triangles are assigned, so the bounds are saved here and
		// restored below.
		var bounds = mesh.bounds;// save bounds which get overriden otherwise
		var indices = mesh.triangles;
		// for each quad(2 triangles) change 1st and 2nd indices of first triangle
		// and 1st index of second triangle
		for (int i = 0; i < indices.Length; i += 3 * 4) {
			indices[i + 1] = indices[i];
			indices[i + 2] = indices[i];
			// This guard keeps a trailing group shorter than 12 indices from writing past the end
			// of the array.
			if (i + 9 < indices.Length) {
				indices[i + 10] = indices[i + 9];
				indices[i + 11] = indices[i + 9];
			}
		}
		mesh.triangles = indices;
		mesh.bounds = bounds;
	}

	/// <summary>
	/// Generates a mesh with an L shaped hole.
	/// </summary>
	private static Mesh GenerateMeshL(int resolution) {
		// At 30, hr is 15. That gives 16 * 16 + 15 * 15 * 4 = 1156 vertices and (225 + 15 + 841 +
		// 29) * 6 = 6660 indices.
		int hr = resolution >> 1;
		int vertexCount = (hr + 1) * (hr + 1) + hr * hr * 4;
		int indexCount = (hr * hr + hr + (resolution - 1) * (resolution - 1) + (resolution - 1)) * 2 * 3;
		Vector3[] vertices = new Vector3[vertexCount];
		int[] indices = new int[indexCount];

		float count0 = 1f / resolution;
		float half0 = 0.5f / resolution;

		int vi = 0;
		int ii = 0;

		float z = -0.5f;
		for (int i = 0; i <= resolution; ++i) {
			float x = -0.5f;
			if (i > 0) {
				x += half0;
				// The centre vertices of cells inside the stitched triangle are skipped. Only the
				// centres past the diagonal j + i = resolution + 1 are emitted, which shifts every
				// offset computed below.
				x += count0 * (resolution - i + 1);
				for (int j = resolution - i + 2; j <= resolution; ++j) {
					vertices[vi++] = new Vector3(x, 0, z);
					x += count0;
				}
				x = -0.5f;
				z += half0;
			}
			for (int j = 0; j <= resolution; ++j) {
				// On and below the diagonal, corners where j + i is odd are dropped to halve the
				// density toward the -Z and -X edges. The index offsets below depend on which
				// vertices were dropped.
				if (((j + i) & 1) == 1 && j + i <= resolution) {
					x += count0;
					continue;
				}
				vertices[vi++] = new Vector3(x, 0, z);
				x += count0;
				if (j > 0 && i > 0) {
					if (((j & 1) == 0) && (i & 1) == 0) {
						// NPRINT4 - needs indices only to the nearest corner
						// so 2 cuts top-left (3 ver & tri) & bottom-right (3 ver & tri) which totals to
						// 2 * 4 * 3 == 24 indices
						if (j + i <= resolution) {
							// a, b, f, a, c, b, a, f, e, a, e, d
							// it's like 2 diagonal squares and 6 * 2 triangles (for 2 sets)
							int a = vi - hr - ((i >> 1) * 3) - 1;
							int b = vi - 1;
							int c = vi - resolution - i * 3 + 2;
							indices[ii++] = a;
							indices[ii++] = c - 1;
							indices[ii++] = b - 1;
							indices[ii++] = a;
							indices[ii++] = c;
							indices[ii++] = c - 1;
							indices[ii++] = a;
							indices[ii++] = b - 1;
							indices[ii++] = b;
							indices[ii++] = a;
							indices[ii++] = b;
							indices[ii++] = c;
						}
						// NPRINT2 - bottom-right only cut (first full cut triangle) - skip top-left
						// so 1 cut - bottom-right which totals to 3 * 4 * 3 == 36 indices
						else if (j + i == resolution + 2) {
							// same as NPRINT 4 triangles (first half-cut triangle) but 7th (the one which cuts
							// out half-edge) triangle is missing so we need to close the gap with spare triangle
							// a, b, f, a, c, b, a, f, e, a, e, d
							// it's like 2 diagonal squares and 6 * 2 triangles (for 2 sets)
							int a = vi - hr - ((i >> 1) * 3) - 2;
							int b = vi - 1;
							int c = vi - resolution - i * 3 + 1;
							indices[ii++] = a;
							indices[ii++] = c - 1;
							indices[ii++] = b - 2;
							indices[ii++] = a;
							indices[ii++] = c;
							indices[ii++] = c - 1;
							indices[ii++] = a;
							indices[ii++] = b - 2;
							indices[ii++] = b - 1;
							indices[ii++] = a;
							indices[ii++] = a + 1;
							indices[ii++] = c;
						}
					}
					// NPRINT > 6 - part on the bottom-right past edge - last row and column and top-left corner missing
					// so 0 cuts which totals to x * 4 * 3 == ... indices
					if (j + i >= resolution + 2) {
						// a, b, f, a, c, b, a, f, e, a, e, d
						// it's like 2 diagonal squares and 6 * 2 triangles (for 2 sets)
						int a = vi - hr - (i >> 1) - 2;
						int b = vi - 1;
						int c = vi - hr - (i >> 1) - i - 1;
						indices[ii++] = a;
						indices[ii++] = c - 1;
						indices[ii++] = b - 1;
						indices[ii++] = a;
						indices[ii++] = c;
						indices[ii++] = c - 1;
						indices[ii++] = a;
						indices[ii++] = b - 1;
						indices[ii++] = b;
						indices[ii++] = a;
						indices[ii++] = b;
						indices[ii++] = c;
					}
				}
			}
			z += half0;
		}
		return new Mesh { vertices = vertices, triangles = indices };
	}

	/// <summary>
	/// Generates a mesh with a U shaped hole (opening towards +X).
	/// </summary>
	private static Mesh GenerateMeshU(int resolution) {
		int hr = resolution >> 1;
		int hr_1 = (hr - 1) >> 1; // 1 lower than hr and floored
		int hr_2 = (hr - 2) >> 1; // 2 lower than hr and floored

		// At 30, this gives 256 + 555 = 811 vertices. `hr_1` is 7 and `hr_2` is 6, which gives 772
		// * 6 + 3 = 4635 indices. The final 3 are for the extra triangle written in the middle-row
		// branch.
		int vertexCount = (hr + 1) * (hr + 1) + (hr * hr * 5 - hr) / 2;
		// (full/2 ^ 2 + full/2 + (full/2 - 1) ^2 + (full/2 - 1)) / 2 * 2(every cut two)*3(end of indices)
		int indexCount = (hr * hr * 2 - hr_1 * hr_1 - hr_1 - hr_2 * hr_2 - hr_2 + (hr - 1) * (hr - 1) * 2 + (hr - 1) * 2) * 2 * 3 + 3;
		Vector3[] vertices = new Vector3[vertexCount];
		int[] indices = new int[indexCount];

		float count0 = 1f / resolution;
		float half0 = 0.5f / resolution;

		int vi = 0;
		int ii = 0;

		float z = -0.5f;
		for (int i = 0; i <= resolution; ++i) {
			float x = -0.5f;
			if (i > 0) {
				// `dist` is the distance to the nearer Z edge, so the stitched region is symmetric
				// about the middle row. Rows near +Z reuse the -Z offsets, mirrored.
				int dist = Mathf.Min(i, resolution - i + 1);
				x += half0;
				x += count0 * (resolution - dist + 1);
				for (int j = resolution - dist + 2; j <= resolution; ++j) {
					vertices[vi++] = new Vector3(x, 0, z);
					x += count0;
				}
				x = -0.5f;
				z += half0;
			}
			for (int j = 0; j <= resolution; ++j) {
				int dist = Mathf.Min(i, resolution - i + 1);
				if (((j + i) & 1) == 1 && j + dist <= resolution) {
					x += count0;
					continue;
				}
				vertices[vi++] = new Vector3(x, 0, z);
				x += count0;
				if (j > 0 && i > 0) {
					if (((j & 1) == 0) && (i & 1) == 0) {
						// full, first where header stops having edge(cut7)
						if (j + dist <= resolution) {
							var a = 0;
							var b = 0;
							var c = 0;
							// j + dist < full - 1, same relation as in NPRINT4
							if (i < hr) {
								a = vi - hr - ((i >> 1) * 3) - 1;
								b = vi - 1;
								c = vi - resolution - i * 3 + 2;
							}
							// j not on left edge(i > full/2) and one cell out of (j + dist == full - 1)
							// full/1, second not on left edge and not on one before then NPRINT4 cut(cut9)
							else if (i > hr + 1) {
								a = vi - hr - ((dist >> 1) * 3) - 3;
								b = vi - 1;
								c = vi - resolution - dist * 3 - 2;
							} else {
								a = vi - hr - ((dist >> 1) * 3) - 3;
								b = vi - 1;
								c = vi - resolution - dist * 3;
							}
							indices[ii++] = a;
							indices[ii++] = c - 1;
							indices[ii++] = b - 1;
							indices[ii++] = a;
							indices[ii++] = c;
							indices[ii++] = c - 1;
							indices[ii++] = a;
							indices[ii++] = b - 1;
							indices[ii++] = b;
							indices[ii++] = a;
							indices[ii++] = b;
							indices[ii++] = c;
						}
						// second (j one less than resolution / on the edge)
						else if (j + dist <= resolution + 2) {
							// a, b, e, a, d, b, b, d, c, b, c, f
							var a = 0;
							var b = 0;
							var c = 0;
							if (i < hr) {
								a = vi - hr - ((i >> 1) * 3) - 2;
								b = vi - 1;
								c = vi - resolution - i * 3 + 1;

								indices[ii++] = a;
								indices[ii++] = c - 1;
								indices[ii++] = b - 2;
								indices[ii++] = a;
								indices[ii++] = c;
								indices[ii++] = c - 1;
								indices[ii++] = a;
								indices[ii++] = b - 2;
								indices[ii++] = b - 1;
								indices[ii++] = a;
								indices[ii++] = a + 1;
								indices[ii++] = c;

							} else if (i > hr + 1) {
								a = vi - hr - ((dist >> 1) * 3) - 3;
								b = vi - 1;
								c = vi - resolution - dist * 3 - 1;

								indices[ii++] = a;
								indices[ii++] = c - 2;
								indices[ii++] = b - 1;
								indices[ii++] = a;
								indices[ii++] = c - 1;
								indices[ii++] = c - 2;
								indices[ii++] = a;
								indices[ii++] = b - 1;
								indices[ii++] = b;
								indices[ii++] = a;
								indices[ii++] = b;
								indices[ii++] = a + 1;

							} else {
								a = vi - hr - ((dist >> 1) * 3) - 3;
								b = vi - 1;
								c = vi - resolution - dist * 3;

								indices[ii++] = a;
								indices[ii++] = c - 1;
								indices[ii++] = b - 1;
								indices[ii++] = a;
								indices[ii++] = c;
								indices[ii++] = c - 1;
								indices[ii++] = a;
								indices[ii++] = b - 1;
								indices[ii++] = b;
								indices[ii++] = a;
								indices[ii++] = b;
								indices[ii++] = a + 1;
								indices[ii++] = a;
								indices[ii++] = a + 1;
								indices[ii++] = c;
							}
						}
					}
					// last (j is going out of edge)
					if (j + dist >= resolution + 2) {
						// a, b, c, a, d, b, b, d, c
						var a = 0;
						var b = 0;
						var c = 0;
						if (i < hr) {
							a = vi - hr - ((i >> 1)) - 2;
							b = vi - 1;
							c = vi - hr - (i >> 1) - i - 1;
						} else {
							a = vi - hr - ((dist - 1 >> 1)) - 2;
							b = vi - 1;
							c = vi - hr - (dist - 1 >> 1) - dist - 1;
						}
						indices[ii++] = a;
						indices[ii++] = c - 1;
						indices[ii++] = b - 1;
						indices[ii++] = a;
						indices[ii++] = c;
						indices[ii++] = c - 1;
						indices[ii++] = a;
						indices[ii++] = b - 1;
						indices[ii++] = b;
						indices[ii++] = a;
						indices[ii++] = b;
						indices[ii++] = c;
					}
				}
			}
			z += half0;
		}
		return new Mesh { vertices = vertices, triangles = indices };
	}

	/// <summary>
	/// Generates a basic mesh which optionally fits seamlessly to smaller or larger lower LOD meshes.
	/// </summary>
	/// <param name="resolution">First dimension size of the mesh.</param>
	/// <param name="wideZ0">Indicator whether connection with level lower LOD is on the -Z edge.</param>
	/// <param name="wideX0">Indicator whether connection with level lower LOD is on the -X edge.</param>
	/// <param name="wideZ1">Indicator whether connection with level lower LOD is on the +Z edge.</param>
	/// <param name="wideX1">Indicator whether connection with level lower LOD is on the +X edge.</param>
	private static Mesh GenerateMesh(int resolution, bool wideZ0, bool wideX0, bool wideZ1, bool wideX1) {
		// Each row after the first emits `resolution` cell-centre vertices at half steps, then
		// `resolution + 1` corner vertices. So one row spans 2 * resolution + 1 indices. At 30
		// that is 961 + 900 = 1861 vertices.
		int vertexCount = (resolution + 1) * (resolution + 1) + resolution * resolution;
		// Each cell is a fan of 4 triangles around its centre. At 30 that is 900 * 12 = 10800
		// indices.
		int indexCount = resolution * resolution * 4 * 3;
		if (wideZ0) {
			// Along a wide edge, each pair of cells draws 3 triangles instead of 8, which removes
			// 5 triangles per pair. At 30 that is 15 * 5 * 3 = 225 indices.
			indexCount -= (resolution >> 1) * 5 * 3;
		}
		if (wideX0) {
			indexCount -= (resolution >> 1) * 5 * 3;
		}
		if (wideZ1) {
			indexCount -= (resolution >> 1) * 5 * 3;
		}
		if (wideX1) {
			indexCount -= (resolution >> 1) * 5 * 3;
		}
		// Where two wide edges meet at a corner, both skip triangle logic touches the same cell.
		// This keeps the array size equal to what the loop writes. A mismatch leaves zero-filled
		// triangles or overflows `ii`.
		if (wideZ0 && wideX0) {
			indexCount += 6;
		}
		if (wideZ0 && wideX1) {
			indexCount += 6;
		}
		if (wideZ1 && wideX0) {
			indexCount += 6;
		}
		if (wideZ1 && wideX1) {
			indexCount += 6;
		}
		Vector3[] vertices = new Vector3[vertexCount];
		int[] indices = new int[indexCount];
		int vi = 0;
		int ii = 0;

		float count0 = 1f / resolution;
		float half0 = 0.5f / resolution;

		float z = -0.5f;
		for (int i = 0; i <= resolution; ++i) {
			float x = -0.5f;
			if (i > 0) {
				x += half0;
				for (int j = 1; j <= resolution; ++j) {
					vertices[vi++] = new Vector3(x, 0, z);
					x += count0;
				}
				x = -0.5f;
				z += half0;
			}
			for (int j = 0; j <= resolution; ++j) {
				vertices[vi++] = new Vector3(x, 0, z);
				x += count0;
				if (j > 0 && i > 0) {
					// `cur` is the corner just written and `prev` is the corner to its left.
					// `prevRow` is this cell's centre, one full row stride of corners back.
					// `prevPrevRow` is the matching corner one row down (-Z). `prevPrev` reaches
					// two rows down, for the pairs of cells on the -X edge.
					int cur = vi - 1;
					int prevRow = cur - resolution - 1;
					int prev = cur - 1;
					int prevPrevRow = cur - (resolution << 1) - 1;
					int prevPrev = cur - (resolution << 2) - 2;
					// The -Z edge is tested first, so cell (1,1) goes through this branch even
					// when `wideX0` is set. The `else if` chain gives each cell exactly one
					// branch.
					if (wideZ0 && i == 1) {
						//+--+
						//|  |   <-  ( > > )  [handling -Z wide row]
						//+--+
						// 
						if ((j & 1) == 0) {
							// At a shared corner this triangle is left out, because the adjacent
							// wide edge already covers that area. The array size accounts for
							// this.
							if (!wideX0 || j != 2) {
								indices[ii++] = prev;
								indices[ii++] = prevPrevRow - 2;
								indices[ii++] = cur - 2;
							}
							indices[ii++] = prev;
							indices[ii++] = prevPrevRow;
							indices[ii++] = prevPrevRow - 2;
							if (!wideX1 || j != resolution) {
								indices[ii++] = prev;
								indices[ii++] = cur;
								indices[ii++] = prevPrevRow;
							}
						}
					}
					//   +
					//   |
					//+--+   <-  ( /\ )  [handling -X wide row]
					//|  |
					//+--+
					else if (wideX0 && j == 1) {
						if ((i & 1) == 0) {
							if (!wideZ0 || i != 2) {
								indices[ii++] = prevPrevRow;
								indices[ii++] = prevPrev;
								indices[ii++] = prevPrev - 1;
							}
							indices[ii++] = prevPrevRow;
							indices[ii++] = prevPrev - 1;
							indices[ii++] = cur - 1;
							if (!wideZ1 || i != resolution) {
								indices[ii++] = prevPrevRow;
								indices[ii++] = cur - 1;
								indices[ii++] = cur;
							}
						}
					} else if (wideZ1 && i == resolution || wideX1 && j == resolution) {
						//4 cases:
						//wideZ1 && i == resolution/wideX1 && j == resolution/both
						//
						//   +
						//   |   <-  (f><)  [handling wide far +Z row]
						//+--+   <-  ( > <)  [handling both wide corner]
						//|  |
						//+--+
						//+--+
						//|  |
						//+--+  <-  ( >> )  [handling +Z wide row]
						//
						//+--+
						//|  |
						//+--+  <-  ( >f)  [handling both wide corner]
						//   |  <-  ( <f)  [handling wide far +X row]
						//   +
						if (wideZ1 && i == resolution && (j & 1) == 0) {
							if (!wideX0 || j != 2) {
								indices[ii++] = prevPrevRow - 1;
								indices[ii++] = prevPrevRow - 2;
								indices[ii++] = cur - 2;
							}
							indices[ii++] = prevPrevRow - 1;
							indices[ii++] = cur - 2;
							indices[ii++] = cur;
							if (!wideX1 || j != resolution) {
								indices[ii++] = prevPrevRow - 1;
								indices[ii++] = cur;
								indices[ii++] = prevPrevRow;
							}
						}
						// This is an `if`, not an `else if`, so a corner cell on both +Z and +X
						// wide edges gets triangles from both blocks.
						if (wideX1 && j == resolution && (i & 1) == 0) {
							if (!wideZ0 || i != 2) {
								indices[ii++] = prevPrevRow - 1;
								indices[ii++] = prevPrev;
								indices[ii++] = prevPrev - 1;
							}
							indices[ii++] = prevPrevRow - 1;
							indices[ii++] = cur;
							indices[ii++] = prevPrev;
							if (!wideZ1 || i != resolution) {
								indices[ii++] = prevPrevRow - 1;
								indices[ii++] = cur - 1;
								indices[ii++] = cur;
							}
						}
					} else {
						// These are the 4 triangles of an ordinary cell, fanned around its centre.
						indices[ii++] = prevRow;
						indices[ii++] = prevPrevRow - 1;
						indices[ii++] = prev;
						indices[ii++] = prevRow;
						indices[ii++] = prevPrevRow;
						indices[ii++] = prevPrevRow - 1;
						indices[ii++] = prevRow;
						indices[ii++] = prev;
						indices[ii++] = cur;
						indices[ii++] = prevRow;
						indices[ii++] = cur;
						indices[ii++] = prevPrevRow;
					}
				}
			}
			z += half0;
		}
		return new Mesh { vertices = vertices, triangles = indices };
	}
}
