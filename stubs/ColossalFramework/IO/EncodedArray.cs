// Replacement for the framework library: EncodedArray, arrays of small values written compactly into a DataSerializer.
using System;
using System.Collections.Generic;
using System.IO;

namespace ColossalFramework.IO
{
	// Values are collected by a writer (BeginWrite, Write..., EndWrite) and stored as: count, then each byte plane
	// run-length coded (a byte h < 128: h+1 literal bytes follow; h >= 128: the next byte repeats h-125 times).
	// A reader (BeginRead) decodes them all and hands them out with Read.
	public abstract class EncodedArray
	{
		private readonly DataSerializer m_Serializer;

		private readonly int m_Width;

		private readonly List<ulong> m_Values;

		private int m_Position;

		protected EncodedArray(DataSerializer s, int width, bool reading)
		{
			m_Serializer = s;
			m_Width = width;
			m_Values = reading ? Decode(s.reader, width) : new List<ulong>();
		}

		protected void Put(ulong value)
		{
			m_Values.Add(value);
		}

		protected ulong Take()
		{
			if (m_Position >= m_Values.Count)
			{
				throw new InvalidDataException("Encoded array read past its " + m_Values.Count + " values");
			}
			return m_Values[m_Position++];
		}

		public void EndWrite()
		{
			Encode(m_Serializer.writer, m_Width, m_Values);
		}

		public void EndRead()
		{
		}

		private static void Encode(BinaryWriter w, int width, List<ulong> values)
		{
			w.Write(values.Count);
			if (width == 0)
			{
				byte[] bits = new byte[(values.Count + 7) / 8];
				for (int i = 0; i < values.Count; i++)
				{
					if (values[i] != 0)
					{
						bits[i >> 3] |= (byte)(1 << (i & 7));
					}
				}
				WriteRuns(w, bits);
				return;
			}
			byte[] plane = new byte[values.Count];
			for (int b = 0; b < width; b++)
			{
				for (int i = 0; i < values.Count; i++)
				{
					plane[i] = (byte)(values[i] >> (b * 8));
				}
				WriteRuns(w, plane);
			}
		}

		private static List<ulong> Decode(BinaryReader r, int width)
		{
			int count = r.ReadInt32();
			ulong[] values = new ulong[count];
			if (width == 0)
			{
				byte[] bits = ReadRuns(r, (count + 7) / 8);
				for (int i = 0; i < count; i++)
				{
					values[i] = (ulong)((bits[i >> 3] >> (i & 7)) & 1);
				}
				return new List<ulong>(values);
			}
			for (int b = 0; b < width; b++)
			{
				byte[] plane = ReadRuns(r, count);
				for (int i = 0; i < count; i++)
				{
					values[i] |= (ulong)plane[i] << (b * 8);
				}
			}
			return new List<ulong>(values);
		}

		private static void WriteRuns(BinaryWriter w, byte[] data)
		{
			int i = 0;
			while (i < data.Length)
			{
				int run = 1;
				while (i + run < data.Length && run < 130 && data[i + run] == data[i])
				{
					run++;
				}
				if (run >= 3)
				{
					w.Write((byte)(run + 125));
					w.Write(data[i]);
					i += run;
					continue;
				}
				int start = i;
				int length = 0;
				while (i < data.Length && length < 128)
				{
					if (i + 2 < data.Length && data[i] == data[i + 1] && data[i] == data[i + 2])
					{
						break;
					}
					i++;
					length++;
				}
				w.Write((byte)(length - 1));
				w.Write(data, start, length);
			}
		}

		private static byte[] ReadRuns(BinaryReader r, int length)
		{
			byte[] data = new byte[length];
			int i = 0;
			while (i < length)
			{
				int h = r.ReadByte();
				if (h < 128)
				{
					int n = h + 1;
					if (r.Read(data, i, n) != n)
					{
						throw new EndOfStreamException();
					}
					i += n;
				}
				else
				{
					byte value = r.ReadByte();
					int n = h - 125;
					for (int k = 0; k < n; k++)
					{
						data[i++] = value;
					}
				}
			}
			return data;
		}

		public class Bool : EncodedArray
		{
			private Bool(DataSerializer s, bool reading) : base(s, 0, reading)
			{
			}

			public static Bool BeginWrite(DataSerializer s)
			{
				return new Bool(s, false);
			}

			public static Bool BeginRead(DataSerializer s)
			{
				return new Bool(s, true);
			}

			public void Write(bool value)
			{
				Put(value ? 1UL : 0UL);
			}

			public bool Read()
			{
				return Take() != 0;
			}
		}

		public class Byte : EncodedArray
		{
			private Byte(DataSerializer s, bool reading) : base(s, 1, reading)
			{
			}

			public static Byte BeginWrite(DataSerializer s)
			{
				return new Byte(s, false);
			}

			public static Byte BeginRead(DataSerializer s)
			{
				return new Byte(s, true);
			}

			public void Write(byte value)
			{
				Put(value);
			}

			public byte Read()
			{
				return (byte)Take();
			}
		}

		public class Short : EncodedArray
		{
			private Short(DataSerializer s, bool reading) : base(s, 2, reading)
			{
			}

			public static Short BeginWrite(DataSerializer s)
			{
				return new Short(s, false);
			}

			public static Short BeginRead(DataSerializer s)
			{
				return new Short(s, true);
			}

			public void Write(short value)
			{
				Put((ushort)value);
			}

			public short Read()
			{
				return (short)(ushort)Take();
			}
		}

		public class UShort : EncodedArray
		{
			private UShort(DataSerializer s, bool reading) : base(s, 2, reading)
			{
			}

			public static UShort BeginWrite(DataSerializer s)
			{
				return new UShort(s, false);
			}

			public static UShort BeginRead(DataSerializer s)
			{
				return new UShort(s, true);
			}

			public void Write(ushort value)
			{
				Put(value);
			}

			public ushort Read()
			{
				return (ushort)Take();
			}
		}

		public class Int : EncodedArray
		{
			private Int(DataSerializer s, bool reading) : base(s, 4, reading)
			{
			}

			public static Int BeginWrite(DataSerializer s)
			{
				return new Int(s, false);
			}

			public static Int BeginRead(DataSerializer s)
			{
				return new Int(s, true);
			}

			public void Write(int value)
			{
				Put((uint)value);
			}

			public int Read()
			{
				return (int)(uint)Take();
			}

			public static void Write(DataSerializer s, int[] values)
			{
				Int array = BeginWrite(s);
				for (int i = 0; i < values.Length; i++)
				{
					array.Write(values[i]);
				}
				array.EndWrite();
			}

			// Fills values from the start with what was written.
			public static void Read(DataSerializer s, int[] values)
			{
				Int array = BeginRead(s);
				for (int i = 0; i < values.Length && i < array.m_Values.Count; i++)
				{
					values[i] = array.Read();
				}
				array.EndRead();
			}
		}

		public class UInt : EncodedArray
		{
			private UInt(DataSerializer s, bool reading) : base(s, 4, reading)
			{
			}

			public static UInt BeginWrite(DataSerializer s)
			{
				return new UInt(s, false);
			}

			public static UInt BeginRead(DataSerializer s)
			{
				return new UInt(s, true);
			}

			public void Write(uint value)
			{
				Put(value);
			}

			public uint Read()
			{
				return (uint)Take();
			}
		}

		public class Long : EncodedArray
		{
			private Long(DataSerializer s, bool reading) : base(s, 8, reading)
			{
			}

			public static Long BeginWrite(DataSerializer s)
			{
				return new Long(s, false);
			}

			public static Long BeginRead(DataSerializer s)
			{
				return new Long(s, true);
			}

			public void Write(long value)
			{
				Put((ulong)value);
			}

			public long Read()
			{
				return (long)Take();
			}

			public static void Write(DataSerializer s, long[] values)
			{
				Long array = BeginWrite(s);
				for (int i = 0; i < values.Length; i++)
				{
					array.Write(values[i]);
				}
				array.EndWrite();
			}

			public static void Read(DataSerializer s, long[] values)
			{
				Long array = BeginRead(s);
				for (int i = 0; i < values.Length && i < array.m_Values.Count; i++)
				{
					values[i] = array.Read();
				}
				array.EndRead();
			}
		}

		public class ULong : EncodedArray
		{
			private ULong(DataSerializer s, bool reading) : base(s, 8, reading)
			{
			}

			public static ULong BeginWrite(DataSerializer s)
			{
				return new ULong(s, false);
			}

			public static ULong BeginRead(DataSerializer s)
			{
				return new ULong(s, true);
			}

			public void Write(ulong value)
			{
				Put(value);
			}

			public ulong Read()
			{
				return Take();
			}
		}
	}
}
