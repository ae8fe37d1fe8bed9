// Replacement for the framework library: VectorUtils, MathUtils and FixedMath.
using UnityEngine;

namespace ColossalFramework.Math
{
	public static class VectorUtils
	{
		public static Vector2 XZ(Vector3 v)
		{
			return new Vector2(v.x, v.z);
		}

		// The plane vector as a ground position: x, 0, y.
		public static Vector3 X_Y(Vector2 v)
		{
			return new Vector3(v.x, 0f, v.y);
		}

		public static float LengthXZ(Vector3 v)
		{
			return Mathf.Sqrt(v.x * v.x + v.z * v.z);
		}

		public static float LengthSqrXZ(Vector3 v)
		{
			return v.x * v.x + v.z * v.z;
		}

		public static float DotXZ(Vector3 a, Vector3 b)
		{
			return a.x * b.x + a.z * b.z;
		}

		// The vector with y dropped, made unit length over x and z (zero stays zero).
		public static Vector3 NormalizeXZ(Vector3 v)
		{
			return NormalizeXZ(v, out float length);
		}

		public static Vector3 NormalizeXZ(Vector3 v, out float length)
		{
			length = LengthXZ(v);
			if (length > 1e-9f)
			{
				return new Vector3(v.x / length, 0f, v.z / length);
			}
			return Vector3.zero;
		}
	}

	public static class MathUtils
	{
		// The determinant of the matrix with rows a, b and c.
		public static float Determinant3x3(Vector3 a, Vector3 b, Vector3 c)
		{
			return a.x * (b.y * c.z - b.z * c.y) - a.y * (b.x * c.z - b.z * c.x) + a.z * (b.x * c.y - b.y * c.x);
		}

		// The sphere is at least partly on the inner side of all six planes (normals point inwards).
		public static bool InsideFrustum(Vector3 point, float radius, Plane a, Plane b, Plane c, Plane d, Plane e, Plane f)
		{
			return a.GetDistanceToPoint(point) >= -radius && b.GetDistanceToPoint(point) >= -radius && c.GetDistanceToPoint(point) >= -radius
				&& d.GetDistanceToPoint(point) >= -radius && e.GetDistanceToPoint(point) >= -radius && f.GetDistanceToPoint(point) >= -radius;
		}

		// The box is at least partly on the inner side of all six planes.
		public static bool InsideFrustum(Vector3 min, Vector3 max, Plane a, Plane b, Plane c, Plane d, Plane e, Plane f)
		{
			return BoxInside(min, max, a) && BoxInside(min, max, b) && BoxInside(min, max, c) && BoxInside(min, max, d) && BoxInside(min, max, e) && BoxInside(min, max, f);
		}

		private static bool BoxInside(Vector3 min, Vector3 max, Plane plane)
		{
			Vector3 n = plane.normal;
			Vector3 farthest = new Vector3((n.x >= 0f) ? max.x : min.x, (n.y >= 0f) ? max.y : min.y, (n.z >= 0f) ? max.z : min.z);
			return plane.GetDistanceToPoint(farthest) >= 0f;
		}
	}

	public static class FixedMath
	{
		public static uint NumberOfSetBits(ulong value)
		{
			uint count = 0;
			while (value != 0)
			{
				value &= value - 1;
				count++;
			}
			return count;
		}

		// The integer square root: the largest r with r*r <= value (0 for value <= 0).
		public static int Sqrt(int value)
		{
			if (value <= 0)
			{
				return 0;
			}
			int r = (int)System.Math.Sqrt(value);
			while ((long)r * r > value)
			{
				r--;
			}
			while ((long)(r + 1) * (r + 1) <= value)
			{
				r++;
			}
			return r;
		}

		// The smallest power of two at least value (1 for value <= 1).
		public static int GEqualPowerOf2(int value)
		{
			int p = 1;
			while (p < value)
			{
				p <<= 1;
			}
			return p;
		}
	}
}
