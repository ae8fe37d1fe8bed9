// Replacement for the framework library: IDataContainer and DataSerializer, a binary writer/reader of object graphs with a version.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using UnityEngine;

namespace ColossalFramework.IO
{
	public interface IDataContainer
	{
		void Serialize(DataSerializer s);

		void Deserialize(DataSerializer s);

		void AfterDeserialize(DataSerializer s);
	}

	// Stream layout: version (uint32, big-endian: the game reads it before deserializing), "CODS", mode byte, then
	// the root object or array. An object is a type reference (shared: the name the first time, its index after)
	// and what its Serialize wrote. After reading, AfterDeserialize runs on every object read, in reading order.
	public class DataSerializer
	{
		public enum Mode
		{
			Memory,
			File
		}

		public delegate Type LegacyResolverHandler(string typeName);

		private static readonly byte[] kMagic = Encoding.ASCII.GetBytes("CODS");

		private static LegacyResolverHandler sDefaultLegacyResolver;

		private readonly BinaryWriter m_Writer;

		private readonly BinaryReader m_Reader;

		private readonly LegacyResolverHandler m_Resolver;

		private readonly List<Type> m_Types = new List<Type>();

		private readonly Dictionary<Type, int> m_TypeIndex = new Dictionary<Type, int>();

		private readonly List<string> m_Strings = new List<string>();

		private readonly Dictionary<string, int> m_StringIndex = new Dictionary<string, int>();

		private readonly List<IDataContainer> m_Read = new List<IDataContainer>();

		public uint version { get; private set; }

		internal BinaryWriter writer => m_Writer;

		internal BinaryReader reader => m_Reader;

		public Mode mode { get; private set; }

		private DataSerializer(Stream stream, Mode mode, uint version)
		{
			m_Writer = new BinaryWriter(stream, Encoding.UTF8, true);
			this.mode = mode;
			this.version = version;
		}

		private DataSerializer(Stream stream, LegacyResolverHandler resolver)
		{
			m_Reader = new BinaryReader(stream, Encoding.UTF8, true);
			m_Resolver = resolver ?? sDefaultLegacyResolver;
		}

		public static void SetDefaultLegacyResolver(LegacyResolverHandler resolver)
		{
			sDefaultLegacyResolver = resolver;
		}

		public static void Serialize(Stream stream, Mode mode, uint version, IDataContainer data)
		{
			DataSerializer s = new DataSerializer(stream, mode, version);
			s.WriteHeader();
			s.WriteObject(data);
			s.m_Writer.Flush();
		}

		public static void SerializeArray<T>(Stream stream, Mode mode, uint version, T[] data) where T : class, IDataContainer
		{
			DataSerializer s = new DataSerializer(stream, mode, version);
			s.WriteHeader();
			s.WriteObjectArray(data);
			s.m_Writer.Flush();
		}

		public static T Deserialize<T>(Stream stream, Mode mode) where T : class, IDataContainer
		{
			return Deserialize<T>(stream, mode, null);
		}

		public static T Deserialize<T>(Stream stream, Mode mode, LegacyResolverHandler resolver) where T : class, IDataContainer
		{
			DataSerializer s = new DataSerializer(stream, resolver);
			s.ReadHeader(mode);
			T result = s.ReadObject<T>();
			s.AfterRead();
			return result;
		}

		public static T[] DeserializeArray<T>(Stream stream, Mode mode) where T : class, IDataContainer
		{
			DataSerializer s = new DataSerializer(stream, null);
			s.ReadHeader(mode);
			T[] result = s.ReadObjectArray<T>();
			s.AfterRead();
			return result;
		}

		private void WriteHeader()
		{
			m_Writer.Write(new byte[] { (byte)(version >> 24), (byte)(version >> 16), (byte)(version >> 8), (byte)version });
			m_Writer.Write(kMagic);
			m_Writer.Write((byte)mode);
		}

		private void ReadHeader(Mode expected)
		{
			byte[] v = m_Reader.ReadBytes(4);
			version = v.Length == 4 ? ((uint)v[0] << 24) | ((uint)v[1] << 16) | ((uint)v[2] << 8) | v[3] : 0u;
			byte[] magic = m_Reader.ReadBytes(kMagic.Length);
			if (!magic.SequenceEqual(kMagic))
			{
				throw new InvalidDataException("Not a serialized data stream");
			}
			mode = (Mode)m_Reader.ReadByte();
			if (mode != expected)
			{
				throw new InvalidDataException("Data was written in " + mode + " mode, read in " + expected + " mode");
			}
		}

		private void AfterRead()
		{
			for (int i = 0; i < m_Read.Count; i++)
			{
				m_Read[i].AfterDeserialize(this);
			}
		}

		public void WriteBool(bool value)
		{
			m_Writer.Write(value);
		}

		public bool ReadBool()
		{
			return m_Reader.ReadBoolean();
		}

		public void WriteUInt8(uint value)
		{
			m_Writer.Write((byte)value);
		}

		public uint ReadUInt8()
		{
			return m_Reader.ReadByte();
		}

		public void WriteInt8(int value)
		{
			m_Writer.Write((sbyte)value);
		}

		public int ReadInt8()
		{
			return m_Reader.ReadSByte();
		}

		public void WriteUInt16(uint value)
		{
			m_Writer.Write((ushort)value);
		}

		public uint ReadUInt16()
		{
			return m_Reader.ReadUInt16();
		}

		public void WriteInt16(int value)
		{
			m_Writer.Write((short)value);
		}

		public int ReadInt16()
		{
			return m_Reader.ReadInt16();
		}

		public void WriteUInt24(uint value)
		{
			m_Writer.Write((byte)value);
			m_Writer.Write((byte)(value >> 8));
			m_Writer.Write((byte)(value >> 16));
		}

		public uint ReadUInt24()
		{
			uint b0 = m_Reader.ReadByte();
			uint b1 = m_Reader.ReadByte();
			uint b2 = m_Reader.ReadByte();
			return b0 | (b1 << 8) | (b2 << 16);
		}

		public void WriteUInt32(uint value)
		{
			m_Writer.Write(value);
		}

		public uint ReadUInt32()
		{
			return m_Reader.ReadUInt32();
		}

		public void WriteInt32(int value)
		{
			m_Writer.Write(value);
		}

		public int ReadInt32()
		{
			return m_Reader.ReadInt32();
		}

		public void WriteLong64(long value)
		{
			m_Writer.Write(value);
		}

		public long ReadLong64()
		{
			return m_Reader.ReadInt64();
		}

		public void WriteULong64(ulong value)
		{
			m_Writer.Write(value);
		}

		public ulong ReadULong64()
		{
			return m_Reader.ReadUInt64();
		}

		public void WriteFloat(float value)
		{
			m_Writer.Write(value);
		}

		public float ReadFloat()
		{
			return m_Reader.ReadSingle();
		}

		public void WriteVector3(Vector3 value)
		{
			m_Writer.Write(value.x);
			m_Writer.Write(value.y);
			m_Writer.Write(value.z);
		}

		public Vector3 ReadVector3()
		{
			float x = m_Reader.ReadSingle();
			float y = m_Reader.ReadSingle();
			float z = m_Reader.ReadSingle();
			return new Vector3(x, y, z);
		}

		public void WriteByteArray(byte[] value)
		{
			if (value == null)
			{
				m_Writer.Write(-1);
				return;
			}
			m_Writer.Write(value.Length);
			m_Writer.Write(value);
		}

		public byte[] ReadByteArray()
		{
			int length = m_Reader.ReadInt32();
			if (length < 0)
			{
				return null;
			}
			return m_Reader.ReadBytes(length);
		}

		// A string written in place; null is kept.
		public void WriteUniqueString(string value)
		{
			if (value == null)
			{
				m_Writer.Write(false);
				return;
			}
			m_Writer.Write(true);
			m_Writer.Write(value);
		}

		public string ReadUniqueString()
		{
			if (!m_Reader.ReadBoolean())
			{
				return null;
			}
			return m_Reader.ReadString();
		}

		// A string written once per stream: later writes of it are an index.
		public void WriteSharedString(string value)
		{
			if (value == null)
			{
				m_Writer.Write(-1);
				return;
			}
			if (m_StringIndex.TryGetValue(value, out int index))
			{
				m_Writer.Write(index);
				return;
			}
			m_StringIndex.Add(value, m_Strings.Count);
			m_Writer.Write(m_Strings.Count);
			m_Strings.Add(value);
			m_Writer.Write(value);
		}

		public string ReadSharedString()
		{
			int index = m_Reader.ReadInt32();
			if (index < 0)
			{
				return null;
			}
			if (index < m_Strings.Count)
			{
				return m_Strings[index];
			}
			string value = m_Reader.ReadString();
			m_Strings.Add(value);
			return value;
		}

		public void WriteSharedType(Type type)
		{
			if (type == null)
			{
				m_Writer.Write(-1);
				return;
			}
			if (m_TypeIndex.TryGetValue(type, out int index))
			{
				m_Writer.Write(index);
				return;
			}
			m_TypeIndex.Add(type, m_Types.Count);
			m_Writer.Write(m_Types.Count);
			m_Types.Add(type);
			m_Writer.Write(type.FullName + ", " + type.Assembly.GetName().Name);
		}

		public Type ReadSharedType()
		{
			int index = m_Reader.ReadInt32();
			if (index < 0)
			{
				return null;
			}
			if (index < m_Types.Count)
			{
				return m_Types[index];
			}
			string name = m_Reader.ReadString();
			Type type = ResolveType(name);
			m_Types.Add(type);
			return type;
		}

		private Type ResolveType(string name)
		{
			int comma = name.LastIndexOf(", ", StringComparison.Ordinal);
			string fullName = (comma >= 0) ? name.Substring(0, comma) : name;
			Type type = Type.GetType(name, false);
			if (type == null)
			{
				foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = assembly.GetType(fullName, false);
					if (type != null)
					{
						break;
					}
				}
			}
			if (type == null && m_Resolver != null)
			{
				type = m_Resolver(name);
			}
			if (type == null)
			{
				throw new InvalidDataException("Unknown type in data: " + name);
			}
			return type;
		}

		public void WriteObject<T>(T obj) where T : class, IDataContainer
		{
			if (obj == null)
			{
				WriteSharedType(null);
				return;
			}
			WriteSharedType(obj.GetType());
			obj.Serialize(this);
		}

		public T ReadObject<T>() where T : class, IDataContainer
		{
			Type type = ReadSharedType();
			if (type == null)
			{
				return null;
			}
			IDataContainer obj = (IDataContainer)Activator.CreateInstance(type, true);
			obj.Deserialize(this);
			m_Read.Add(obj);
			return obj as T;
		}

		public void WriteObjectArray<T>(T[] array) where T : class, IDataContainer
		{
			if (array == null)
			{
				m_Writer.Write(-1);
				return;
			}
			m_Writer.Write(array.Length);
			for (int i = 0; i < array.Length; i++)
			{
				WriteObject(array[i]);
			}
		}

		public T[] ReadObjectArray<T>() where T : class, IDataContainer
		{
			int length = m_Reader.ReadInt32();
			if (length < 0)
			{
				return null;
			}
			T[] array = new T[length];
			for (int i = 0; i < length; i++)
			{
				array[i] = ReadObject<T>();
			}
			return array;
		}
	}
}
