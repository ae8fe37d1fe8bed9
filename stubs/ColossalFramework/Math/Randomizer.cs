// Replacement for the framework library: Randomizer, the game's deterministic generator (a seed gives a fixed sequence).
namespace ColossalFramework.Math
{
	// A 64-bit linear congruential generator; each draw takes the high 32 bits of the next state.
	public struct Randomizer
	{
		private const ulong kMultiplier = 6364136223846793005UL;

		private const ulong kIncrement = 1442695040888963407UL;

		public ulong seed;

		public Randomizer(int seed)
		{
			this.seed = (ulong)(long)seed;
		}

		public Randomizer(uint seed)
		{
			this.seed = seed;
		}

		public Randomizer(long seed)
		{
			this.seed = (ulong)seed;
		}

		public Randomizer(ulong seed)
		{
			this.seed = seed;
		}

		public uint UInt32()
		{
			seed = seed * kMultiplier + kIncrement;
			return (uint)(seed >> 32);
		}

		public ulong ULong64()
		{
			ulong high = UInt32();
			return (high << 32) | UInt32();
		}

		// A value of the given number of random bits (1 .. 31).
		public int Bits32(int bits)
		{
			return (int)(UInt32() >> (32 - bits));
		}

		// 0 .. max-1 (0 when max is 0).
		public uint UInt32(uint max)
		{
			return (uint)(((ulong)UInt32() * max) >> 32);
		}

		// min .. max, both included.
		public uint UInt32(uint min, uint max)
		{
			if (max <= min)
			{
				return min;
			}
			ulong range = (ulong)max - min + 1;
			return (uint)(min + (((ulong)UInt32() * range) >> 32));
		}

		// 0 .. max-1 (0 when max is 0).
		public int Int32(uint max)
		{
			return (int)UInt32(max);
		}

		// min .. max, both included.
		public int Int32(int min, int max)
		{
			if (max <= min)
			{
				return min;
			}
			ulong range = (ulong)((long)max - min + 1);
			return (int)(min + (long)(((ulong)UInt32() * range) >> 32));
		}
	}
}
