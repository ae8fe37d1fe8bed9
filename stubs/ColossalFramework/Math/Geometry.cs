// Replacement for the framework library: the geometry of ColossalFramework.Math (beziers, segments, lines, quads, triangles).
using UnityEngine;

namespace ColossalFramework.Math
{
	// A cubic bezier curve in the plane: a start, b and c control points, d end.
	public struct Bezier2
	{
		public Vector2 a;

		public Vector2 b;

		public Vector2 c;

		public Vector2 d;

		public Bezier2(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
		{
			this.a = a;
			this.b = b;
			this.c = c;
			this.d = d;
		}

		public static Bezier2 XZ(Bezier3 bezier)
		{
			return new Bezier2(VectorUtils.XZ(bezier.a), VectorUtils.XZ(bezier.b), VectorUtils.XZ(bezier.c), VectorUtils.XZ(bezier.d));
		}

		public Vector2 Position(float t)
		{
			float u = 1f - t;
			return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
		}

		public Vector2 Tangent(float t)
		{
			float u = 1f - t;
			return 3f * u * u * (b - a) + 6f * u * t * (c - b) + 3f * t * t * (d - c);
		}

		public Vector2 Min()
		{
			return Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d));
		}

		public Vector2 Max()
		{
			return Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
		}
	}

	// A cubic bezier curve in space: a start, b and c control points, d end.
	public struct Bezier3
	{
		public Vector3 a;

		public Vector3 b;

		public Vector3 c;

		public Vector3 d;

		public Bezier3(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			this.a = a;
			this.b = b;
			this.c = c;
			this.d = d;
		}

		public Vector3 Position(float t)
		{
			float u = 1f - t;
			return u * u * u * a + 3f * u * u * t * b + 3f * u * t * t * c + t * t * t * d;
		}

		public Vector3 Tangent(float t)
		{
			float u = 1f - t;
			return 3f * u * u * (b - a) + 6f * u * t * (c - b) + 3f * t * t * (d - c);
		}

		public Bezier3 Invert()
		{
			return new Bezier3(d, c, b, a);
		}

		public Vector3 Min()
		{
			return Vector3.Min(Vector3.Min(a, b), Vector3.Min(c, d));
		}

		public Vector3 Max()
		{
			return Vector3.Max(Vector3.Max(a, b), Vector3.Max(c, d));
		}

		// The curve's length from 0 to t, summed over the given number of chords.
		public float Length(float t, int steps)
		{
			float length = 0f;
			Vector3 previous = a;
			for (int i = 1; i <= steps; i++)
			{
				Vector3 next = Position(t * i / steps);
				length += Vector3.Distance(previous, next);
				previous = next;
			}
			return length;
		}

		// The parameter reached after going distance along the curve from start (backwards if negative),
		// clamped to 0..1.
		public float Travel(float start, float distance)
		{
			Bezier3 self = this;
			return BezierTravel.Travel(start, distance, t => self.Position(t));
		}
	}

	internal static class BezierTravel
	{
		// Walks the curve in small parameter steps, summing chord lengths, until the distance is covered.
		public static float Travel(float start, float distance, System.Func<float, Vector3> position)
		{
			const int kSteps = 256;
			float step = (distance >= 0f) ? (1f / kSteps) : (-1f / kSteps);
			float remaining = Mathf.Abs(distance);
			float t = Mathf.Clamp01(start);
			Vector3 p = position(t);
			while (remaining > 0f)
			{
				float nt = Mathf.Clamp01(t + step);
				if (nt == t)
				{
					return t;
				}
				Vector3 n = position(nt);
				float len = Vector3.Distance(p, n);
				if (len >= remaining)
				{
					return t + (nt - t) * (remaining / len);
				}
				remaining -= len;
				t = nt;
				p = n;
			}
			return t;
		}
	}

	public struct Segment1
	{
		public float a;

		public float b;

		public Segment1(float a, float b)
		{
			this.a = a;
			this.b = b;
		}

		// Where value lies between a and b, as t in 0..1; false if outside or a equals b.
		public static bool Intersect(float a, float b, float value, out float t)
		{
			if (a == b)
			{
				t = 0f;
				return false;
			}
			t = (value - a) / (b - a);
			return t >= 0f && t <= 1f;
		}
	}

	public struct Segment2
	{
		public Vector2 a;

		public Vector2 b;

		public Segment2(Vector2 a, Vector2 b)
		{
			this.a = a;
			this.b = b;
		}

		public Vector2 Min()
		{
			return Vector2.Min(a, b);
		}

		public Vector2 Max()
		{
			return Vector2.Max(a, b);
		}

		public float DistanceSqr(Vector2 point, out float u)
		{
			return DistanceSqr(a, b, point, out u);
		}

		// Squared distance from point to the segment a-b; u is the closest point's parameter, 0..1.
		public static float DistanceSqr(Vector2 a, Vector2 b, Vector2 point, out float u)
		{
			Vector2 ab = b - a;
			float lengthSqr = ab.sqrMagnitude;
			u = (lengthSqr > 0f) ? Mathf.Clamp01(Vector2.Dot(point - a, ab) / lengthSqr) : 0f;
			return (a + ab * u - point).sqrMagnitude;
		}
	}

	public struct Segment3
	{
		public Vector3 a;

		public Vector3 b;

		public Segment3(Vector3 a, Vector3 b)
		{
			this.a = a;
			this.b = b;
		}

		public Vector3 Position(float t)
		{
			return a + (b - a) * t;
		}

		public float Length()
		{
			return Vector3.Distance(a, b);
		}

		public static float DistanceSqr(Vector3 a, Vector3 b, Vector3 point)
		{
			Vector3 ab = b - a;
			float lengthSqr = ab.sqrMagnitude;
			float u = (lengthSqr > 0f) ? Mathf.Clamp01(Vector3.Dot(point - a, ab) / lengthSqr) : 0f;
			return (a + ab * u - point).sqrMagnitude;
		}

		// Cuts the segment to the part inside the box; false (and unchanged) if no part is inside.
		public bool Clip(Bounds bounds)
		{
			Vector3 min = bounds.min;
			Vector3 max = bounds.max;
			Vector3 dir = b - a;
			float t0 = 0f;
			float t1 = 1f;
			for (int i = 0; i < 3; i++)
			{
				float d = dir[i];
				float p = a[i];
				if (Mathf.Abs(d) < 1e-9f)
				{
					if (p < min[i] || p > max[i])
					{
						return false;
					}
					continue;
				}
				float ta = (min[i] - p) / d;
				float tb = (max[i] - p) / d;
				if (ta > tb)
				{
					float tmp = ta;
					ta = tb;
					tb = tmp;
				}
				t0 = Mathf.Max(t0, ta);
				t1 = Mathf.Min(t1, tb);
				if (t0 > t1)
				{
					return false;
				}
			}
			Vector3 start = a + dir * t0;
			Vector3 end = a + dir * t1;
			a = start;
			b = end;
			return true;
		}
	}

	public static class Line2
	{
		// Where the line through a1,a2 meets the line through b1,b2: a1+(a2-a1)*u = b1+(b2-b1)*v; false if parallel.
		public static bool Intersect(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2, out float u, out float v)
		{
			Vector2 da = a2 - a1;
			Vector2 db = b2 - b1;
			float det = da.x * db.y - da.y * db.x;
			if (Mathf.Abs(det) < 1e-9f)
			{
				u = 0f;
				v = 0f;
				return false;
			}
			Vector2 d = b1 - a1;
			u = (d.x * db.y - d.y * db.x) / det;
			v = (d.x * da.y - d.y * da.x) / det;
			return true;
		}

		// The part of point's offset from a that is across the line through a and b (point minus its projection).
		public static Vector2 Offset(Vector2 a, Vector2 b, Vector2 point)
		{
			Vector2 ab = b - a;
			float lengthSqr = ab.sqrMagnitude;
			Vector2 ap = point - a;
			if (lengthSqr <= 0f)
			{
				return ap;
			}
			return ap - ab * (Vector2.Dot(ap, ab) / lengthSqr);
		}
	}

	public static class Line3
	{
		// Squared distance from point to the infinite line through a and b.
		public static float DistanceSqr(Vector3 a, Vector3 b, Vector3 point)
		{
			Vector3 ab = b - a;
			float lengthSqr = ab.sqrMagnitude;
			if (lengthSqr <= 0f)
			{
				return (point - a).sqrMagnitude;
			}
			Vector3 ap = point - a;
			return (ap - ab * (Vector3.Dot(ap, ab) / lengthSqr)).sqrMagnitude;
		}
	}

	// A quadrilateral a-b-c-d (corners in order around it).
	public struct Quad2
	{
		public Vector2 a;

		public Vector2 b;

		public Vector2 c;

		public Vector2 d;

		public Quad2(Vector2 a, Vector2 b, Vector2 c, Vector2 d)
		{
			this.a = a;
			this.b = b;
			this.c = c;
			this.d = d;
		}

		public static Quad2 XZ(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			return new Quad2(VectorUtils.XZ(a), VectorUtils.XZ(b), VectorUtils.XZ(c), VectorUtils.XZ(d));
		}

		public static Quad2 XZ(Quad3 quad)
		{
			return XZ(quad.a, quad.b, quad.c, quad.d);
		}

		public Vector2 Min()
		{
			return Vector2.Min(Vector2.Min(a, b), Vector2.Min(c, d));
		}

		public Vector2 Max()
		{
			return Vector2.Max(Vector2.Max(a, b), Vector2.Max(c, d));
		}

		// True if the point is inside the (convex) quad a-b-c-d.
		public static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Vector2 point)
		{
			return Triangle2.Intersect(a, b, c, point) || Triangle2.Intersect(a, c, d, point);
		}

		public bool Intersect(Vector2 point)
		{
			return Intersect(a, b, c, d, point);
		}

		// True if the two quads overlap: an edge of one crosses the other, or one holds a corner of the other.
		public bool Intersect(Quad2 other)
		{
			Vector2[] p = { a, b, c, d };
			Vector2[] q = { other.a, other.b, other.c, other.d };
			for (int i = 0; i < 4; i++)
			{
				for (int j = 0; j < 4; j++)
				{
					if (SegmentsCross(p[i], p[(i + 1) & 3], q[j], q[(j + 1) & 3]))
					{
						return true;
					}
				}
			}
			return Intersect(other.a) || other.Intersect(a);
		}

		private static bool SegmentsCross(Vector2 a1, Vector2 a2, Vector2 b1, Vector2 b2)
		{
			return Line2.Intersect(a1, a2, b1, b2, out float u, out float v) && u >= 0f && u <= 1f && v >= 0f && v <= 1f;
		}
	}

	public struct Quad3
	{
		public Vector3 a;

		public Vector3 b;

		public Vector3 c;

		public Vector3 d;

		public Quad3(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
		{
			this.a = a;
			this.b = b;
			this.c = c;
			this.d = d;
		}
	}

	public static class Triangle2
	{
		public static float Area(Vector2 a, Vector2 b, Vector2 c)
		{
			return Mathf.Abs((b.x - a.x) * (c.y - a.y) - (c.x - a.x) * (b.y - a.y)) * 0.5f;
		}

		// True if the point is inside the triangle or on its edge, whichever way round it is wound.
		public static bool Intersect(Vector2 a, Vector2 b, Vector2 c, Vector2 point)
		{
			float d1 = Cross(a, b, point);
			float d2 = Cross(b, c, point);
			float d3 = Cross(c, a, point);
			bool negative = d1 < 0f || d2 < 0f || d3 < 0f;
			bool positive = d1 > 0f || d2 > 0f || d3 > 0f;
			return !(negative && positive);
		}

		private static float Cross(Vector2 a, Vector2 b, Vector2 p)
		{
			return (b.x - a.x) * (p.y - a.y) - (b.y - a.y) * (p.x - a.x);
		}
	}

	public static class Triangle3
	{
		public static float Area(Vector3 a, Vector3 b, Vector3 c)
		{
			return Vector3.Cross(b - a, c - a).magnitude * 0.5f;
		}

		// Where the segment from start to end crosses the triangle (either side): the hit is
		// a + (b-a)*u + (c-a)*v, at t along the segment (0..1).
		public static bool Intersect(Vector3 a, Vector3 b, Vector3 c, Vector3 start, Vector3 end, out float u, out float v, out float t)
		{
			Vector3 e1 = b - a;
			Vector3 e2 = c - a;
			Vector3 dir = end - start;
			Vector3 p = Vector3.Cross(dir, e2);
			float det = Vector3.Dot(e1, p);
			u = 0f;
			v = 0f;
			t = 0f;
			if (Mathf.Abs(det) < 1e-12f)
			{
				return false;
			}
			float inv = 1f / det;
			Vector3 s = start - a;
			u = Vector3.Dot(s, p) * inv;
			if (u < 0f || u > 1f)
			{
				return false;
			}
			Vector3 q = Vector3.Cross(s, e1);
			v = Vector3.Dot(dir, q) * inv;
			if (v < 0f || u + v > 1f)
			{
				return false;
			}
			t = Vector3.Dot(e2, q) * inv;
			return t >= 0f && t <= 1f;
		}
	}
}
