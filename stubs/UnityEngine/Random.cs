// Stand-in for the Unity engine: Random, a seeded xorshift128 generator.
using System;

namespace UnityEngine
{
	public static class Random
	{
		private static readonly object s_lock = new object();
		private static uint s_x, s_y, s_z, s_w;

		static Random()
		{
			InitState(Environment.TickCount);
		}

		public static void InitState(int seed)
		{
			lock (s_lock)
			{
				s_x = (uint)seed;
				s_y = s_x * 1812433253u + 1u;
				s_z = s_y * 1812433253u + 1u;
				s_w = s_z * 1812433253u + 1u;
			}
		}

		private static uint Next()
		{
			lock (s_lock)
			{
				uint t = s_x ^ (s_x << 11);
				s_x = s_y;
				s_y = s_z;
				s_z = s_w;
				s_w = s_w ^ (s_w >> 19) ^ t ^ (t >> 8);
				return s_w;
			}
		}

		// In [0, 1], both ends included.
		public static float value { get { return (Next() & 0x7FFFFFu) / 8388607f; } }

		// min and max included.
		public static float Range(float min, float max) { return min + (max - min) * value; }

		// min included, max excluded (when max > min); gives min when they are equal.
		public static int Range(int min, int max)
		{
			if (min < max)
				return min + (int)(Next() % (uint)(max - min));
			if (min > max)
				return min - (int)(Next() % (uint)(min - max));
			return min;
		}
	}
}
