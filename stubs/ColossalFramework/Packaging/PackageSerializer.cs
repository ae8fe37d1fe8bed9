// Replacement for the framework library: PackageSerializer/PackageDeserializer (object graphs of package assets), PackageWriter/PackageReader.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using ColossalFramework.Globalization;
using UnityEngine;

namespace ColossalFramework.Packaging
{
	public class PackageWriter : BinaryWriter
	{
		public PackageWriter(Stream stream) : base(stream, Encoding.UTF8, true)
		{
		}
	}

	public class PackageReader : BinaryReader
	{
		public PackageReader(Stream stream) : base(stream, Encoding.UTF8, true)
		{
		}
	}

	// Every value is written with a tag byte saying what follows, so a reader can rebuild it or skip it.
	// Objects (classes, engine objects) get an id the first time and are referred to by it afterwards, so
	// shared references and cycles survive. Fields written are the public instance fields and those marked
	// SerializeField, not NonSerialized ones nor delegates. A game handler may take over any object first.
	internal static class PackageFormat
	{
		public const byte Null = 0;
		public const byte Ref = 1;
		public const byte Bool = 2;
		public const byte Byte = 3;
		public const byte SByte = 4;
		public const byte Int16 = 5;
		public const byte UInt16 = 6;
		public const byte Int32 = 7;
		public const byte UInt32 = 8;
		public const byte Int64 = 9;
		public const byte UInt64 = 10;
		public const byte Single = 11;
		public const byte Double = 12;
		public const byte Char = 13;
		public const byte String = 14;
		public const byte DateTime = 15;
		public const byte Enum = 16;
		public const byte Array = 17;
		public const byte List = 18;
		public const byte Object = 19;
		public const byte Struct = 20;
		public const byte AssetRef = 21;
		public const byte Locale = 22;
		public const byte GameObject = 23;
		public const byte Component = 24;
		public const byte Transform = 25;
		public const byte Texture = 26;
		public const byte Mesh = 27;
		public const byte Material = 28;
		public const byte ScriptableObject = 29;
		public const byte Custom = 30;
		public const byte PrimitiveArray = 31;
		public const byte Dictionary = 32;
		public const byte Decimal = 33;

		public static string TypeName(Type type)
		{
			return type.FullName + ", " + type.Assembly.GetName().Name;
		}

		public static IEnumerable<FieldInfo> SerializedFields(Type type)
		{
			List<FieldInfo> fields = new List<FieldInfo>();
			for (Type t = type; t != null && t != typeof(object) && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(UnityEngine.Component) && t != typeof(UnityEngine.Object) && t != typeof(UnityEngine.ScriptableObject); t = t.BaseType)
			{
				foreach (FieldInfo field in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (field.IsNotSerialized || field.IsInitOnly || field.IsLiteral || typeof(Delegate).IsAssignableFrom(field.FieldType))
					{
						continue;
					}
					if (field.IsPublic || field.IsDefined(typeof(SerializeField), true))
					{
						fields.Add(field);
					}
				}
			}
			return fields;
		}

		public static bool IsPrimitiveStruct(Type type)
		{
			if (!type.IsValueType || type.IsPrimitive || type.IsEnum)
			{
				return false;
			}
			FieldInfo[] fields = type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (fields.Length == 0)
			{
				return false;
			}
			foreach (FieldInfo field in fields)
			{
				if (!field.FieldType.IsPrimitive)
				{
					return false;
				}
			}
			return true;
		}
	}

	public static class PackageSerializer
	{
		public delegate bool CustomSerializeHandler(Package package, object obj, PackageWriter writer);

		private static CustomSerializeHandler sCustomSerializer;

		public static void SetCustomSerializer(CustomSerializeHandler handler)
		{
			sCustomSerializer = handler;
		}

		public static byte[] Serialize(Package package, object obj)
		{
			using (MemoryStream stream = new MemoryStream())
			{
				using (PackageWriter writer = new PackageWriter(stream))
				{
					new Writer(package, writer).WriteValue(obj);
				}
				return stream.ToArray();
			}
		}

		private class Writer
		{
			private readonly Package m_Package;

			private readonly PackageWriter w;

			private readonly Dictionary<object, int> m_Ids = new Dictionary<object, int>(ReferenceComparer.instance);

			private readonly Dictionary<GameObject, List<UnityEngine.Component>> m_Components = new Dictionary<GameObject, List<UnityEngine.Component>>();

			public Writer(Package package, PackageWriter writer)
			{
				m_Package = package;
				w = writer;
			}

			private bool WriteRef(object obj)
			{
				if (m_Ids.TryGetValue(obj, out int id))
				{
					w.Write(PackageFormat.Ref);
					w.Write(id);
					return true;
				}
				return false;
			}

			private void NewId(object obj)
			{
				m_Ids.Add(obj, m_Ids.Count);
			}

			public void WriteValue(object value)
			{
				if (value == null || (value is UnityEngine.Object uo && uo == null))
				{
					w.Write(PackageFormat.Null);
					return;
				}
				Type type = value.GetType();
				switch (value)
				{
				case bool v:
					w.Write(PackageFormat.Bool);
					w.Write(v);
					return;
				case byte v:
					w.Write(PackageFormat.Byte);
					w.Write(v);
					return;
				case sbyte v:
					w.Write(PackageFormat.SByte);
					w.Write(v);
					return;
				case short v:
					w.Write(PackageFormat.Int16);
					w.Write(v);
					return;
				case ushort v:
					w.Write(PackageFormat.UInt16);
					w.Write(v);
					return;
				case int v:
					w.Write(PackageFormat.Int32);
					w.Write(v);
					return;
				case uint v:
					w.Write(PackageFormat.UInt32);
					w.Write(v);
					return;
				case long v:
					w.Write(PackageFormat.Int64);
					w.Write(v);
					return;
				case ulong v:
					w.Write(PackageFormat.UInt64);
					w.Write(v);
					return;
				case float v:
					w.Write(PackageFormat.Single);
					w.Write(v);
					return;
				case double v:
					w.Write(PackageFormat.Double);
					w.Write(v);
					return;
				case decimal v:
					w.Write(PackageFormat.Decimal);
					w.Write(v);
					return;
				case char v:
					w.Write(PackageFormat.Char);
					w.Write(v);
					return;
				case string v:
					w.Write(PackageFormat.String);
					w.Write(v);
					return;
				case DateTime v:
					w.Write(PackageFormat.DateTime);
					w.Write(v.ToBinary());
					return;
				}
				if (type.IsEnum)
				{
					w.Write(PackageFormat.Enum);
					w.Write(PackageFormat.TypeName(type));
					w.Write(Convert.ToInt64(value));
					return;
				}
				if (value is Package.Asset asset)
				{
					w.Write(PackageFormat.AssetRef);
					bool local = asset.package == m_Package;
					w.Write(local);
					w.Write(local ? asset.name : asset.fullName);
					return;
				}
				if (!type.IsValueType && WriteRef(value))
				{
					return;
				}
				if (sCustomSerializer != null && !type.IsArray && !(value is Locale))
				{
					using (MemoryStream stream = new MemoryStream())
					{
						bool handled;
						using (PackageWriter custom = new PackageWriter(stream))
						{
							handled = sCustomSerializer(m_Package, value, custom);
						}
						if (handled)
						{
							w.Write(PackageFormat.Custom);
							w.Write(PackageFormat.TypeName(type));
							if (!type.IsValueType)
							{
								NewId(value);
							}
							byte[] bytes = stream.ToArray();
							w.Write(bytes.Length);
							w.Write(bytes);
							return;
						}
					}
				}
				if (type.IsArray)
				{
					WriteArray((Array)value, type.GetElementType());
					return;
				}
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
				{
					NewId(value);
					IList list = (IList)value;
					w.Write(PackageFormat.List);
					w.Write(PackageFormat.TypeName(type));
					w.Write(list.Count);
					foreach (object item in list)
					{
						WriteValue(item);
					}
					return;
				}
				if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
				{
					NewId(value);
					IDictionary dictionary = (IDictionary)value;
					w.Write(PackageFormat.Dictionary);
					w.Write(PackageFormat.TypeName(type));
					w.Write(dictionary.Count);
					foreach (DictionaryEntry entry in dictionary)
					{
						WriteValue(entry.Key);
						WriteValue(entry.Value);
					}
					return;
				}
				switch (value)
				{
				case Locale locale:
					WriteLocale(locale);
					return;
				case GameObject gameObject:
					WriteGameObject(gameObject);
					return;
				case UnityEngine.Transform transform:
					w.Write(PackageFormat.Transform);
					WriteValue(transform.gameObject);
					return;
				case UnityEngine.Component component:
				{
					w.Write(PackageFormat.Component);
					WriteValue(component.gameObject);
					w.Write(ComponentsOf(component.gameObject).IndexOf(component));
					return;
				}
				case Texture2D texture:
					WriteTexture(texture);
					return;
				case Mesh mesh:
					WriteMesh(mesh);
					return;
				case Material material:
					NewId(material);
					w.Write(PackageFormat.Material);
					w.Write(material.name ?? string.Empty);
					w.Write((material.shader != null) ? material.shader.name : string.Empty);
					Dictionary<string, object> properties = material.GetProperties();
					w.Write(properties.Count);
					foreach (KeyValuePair<string, object> property in properties)
					{
						w.Write(property.Key);
						WriteValue(property.Value);
					}
					return;
				case UnityEngine.ScriptableObject scriptable:
					NewId(scriptable);
					w.Write(PackageFormat.ScriptableObject);
					w.Write(PackageFormat.TypeName(type));
					w.Write(scriptable.name ?? string.Empty);
					WriteFields(scriptable, type);
					return;
				case UnityEngine.Object other:
					CODebugBase<InternalLogChannel>.Warn(InternalLogChannel.Packaging, "An engine object of type " + type.Name + " can't be kept in a package: " + other.name);
					w.Write(PackageFormat.Null);
					return;
				}
				if (type.IsValueType)
				{
					w.Write(PackageFormat.Struct);
				}
				else
				{
					NewId(value);
					w.Write(PackageFormat.Object);
				}
				w.Write(PackageFormat.TypeName(type));
				WriteFields(value, type);
			}

			private void WriteFields(object value, Type type)
			{
				List<FieldInfo> fields = PackageFormat.SerializedFields(type).ToList();
				w.Write(fields.Count);
				foreach (FieldInfo field in fields)
				{
					w.Write(field.Name);
					WriteValue(field.GetValue(value));
				}
			}

			private void WriteArray(Array array, Type elementType)
			{
				NewId(array);
				if (elementType.IsPrimitive || PackageFormat.IsPrimitiveStruct(elementType))
				{
					w.Write(PackageFormat.PrimitiveArray);
					w.Write(PackageFormat.TypeName(elementType));
					w.Write(array.Length);
					FieldInfo[] fields = elementType.IsPrimitive ? null : elementType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
					foreach (object item in array)
					{
						if (fields == null)
						{
							WritePrimitive(item);
						}
						else
						{
							foreach (FieldInfo field in fields)
							{
								WritePrimitive(field.GetValue(item));
							}
						}
					}
					return;
				}
				w.Write(PackageFormat.Array);
				w.Write(PackageFormat.TypeName(elementType));
				w.Write(array.Length);
				foreach (object item in array)
				{
					WriteValue(item);
				}
			}

			private void WritePrimitive(object v)
			{
				switch (v)
				{
				case bool b: w.Write(b); break;
				case byte b: w.Write(b); break;
				case sbyte b: w.Write(b); break;
				case short b: w.Write(b); break;
				case ushort b: w.Write(b); break;
				case int b: w.Write(b); break;
				case uint b: w.Write(b); break;
				case long b: w.Write(b); break;
				case ulong b: w.Write(b); break;
				case float b: w.Write(b); break;
				case double b: w.Write(b); break;
				case char b: w.Write(b); break;
				default: throw new NotSupportedException("Not a primitive: " + v.GetType());
				}
			}

			private void WriteLocale(Locale locale)
			{
				NewId(locale);
				w.Write(PackageFormat.Locale);
				w.Write(locale.appendOverride);
				List<Locale.Key> keys = locale.keys.ToList();
				w.Write(keys.Count);
				foreach (Locale.Key key in keys)
				{
					w.Write(key.m_Identifier ?? string.Empty);
					w.Write(key.m_Key != null);
					w.Write(key.m_Key ?? string.Empty);
					string[] values = locale.GetLocalizedStrings(key.m_Identifier, key.m_Key);
					w.Write(values.Length);
					foreach (string text in values)
					{
						w.Write(text ?? string.Empty);
					}
				}
			}

			private List<UnityEngine.Component> ComponentsOf(GameObject gameObject)
			{
				if (!m_Components.TryGetValue(gameObject, out List<UnityEngine.Component> list))
				{
					list = gameObject.GetComponents<UnityEngine.Component>().Where(c => !(c is UnityEngine.Transform)).ToList();
					m_Components.Add(gameObject, list);
				}
				return list;
			}

			private void WriteGameObject(GameObject gameObject)
			{
				NewId(gameObject);
				w.Write(PackageFormat.GameObject);
				w.Write(gameObject.name ?? string.Empty);
				w.Write(gameObject.activeSelf);
				w.Write(gameObject.layer);
				UnityEngine.Transform transform = gameObject.transform;
				WriteValue(transform.localPosition);
				WriteValue(transform.localRotation);
				WriteValue(transform.localScale);
				List<UnityEngine.Component> components = ComponentsOf(gameObject);
				w.Write(components.Count);
				foreach (UnityEngine.Component component in components)
				{
					w.Write(PackageFormat.TypeName(component.GetType()));
				}
				foreach (UnityEngine.Component component in components)
				{
					WriteFields(component, component.GetType());
				}
				w.Write(transform.childCount);
				for (int i = 0; i < transform.childCount; i++)
				{
					WriteValue(transform.GetChild(i).gameObject);
				}
			}

			private void WriteTexture(Texture2D texture)
			{
				NewId(texture);
				w.Write(PackageFormat.Texture);
				w.Write(texture.name ?? string.Empty);
				w.Write(texture.width);
				w.Write(texture.height);
				WriteValue(texture.GetPixels32());
			}

			private void WriteMesh(Mesh mesh)
			{
				NewId(mesh);
				w.Write(PackageFormat.Mesh);
				w.Write(mesh.name ?? string.Empty);
				WriteValue(mesh.vertices);
				WriteValue(mesh.normals);
				WriteValue(mesh.tangents);
				WriteValue(mesh.uv);
				WriteValue(mesh.colors32);
				w.Write(mesh.subMeshCount);
				for (int i = 0; i < mesh.subMeshCount; i++)
				{
					WriteValue(mesh.GetTriangles(i));
				}
			}
		}
	}

	public static class PackageDeserializer
	{
		public delegate object CustomDeserializeHandler(Package package, Type type, PackageReader reader);

		public delegate string UnknownTypeHandler(string typeName);

		public delegate string ResolveLegacyTypeHandler(string typeName);

		public delegate string ResolveLegacyMemberHandler(Type type, string memberName);

		private static CustomDeserializeHandler sCustomDeserializer;

		private static UnknownTypeHandler sUnknownTypeHandler;

		private static ResolveLegacyTypeHandler sResolveLegacyType;

		private static ResolveLegacyMemberHandler sResolveLegacyMember;

		public static void SetCustomDeserializer(CustomDeserializeHandler handler)
		{
			sCustomDeserializer = handler;
		}

		public static void SetUnknownTypeHandler(UnknownTypeHandler handler)
		{
			sUnknownTypeHandler = handler;
		}

		public static void SetResolveLegacyTypeHandler(ResolveLegacyTypeHandler handler)
		{
			sResolveLegacyType = handler;
		}

		public static void SetResolveLegacyMemberHandler(ResolveLegacyMemberHandler handler)
		{
			sResolveLegacyMember = handler;
		}

		public static object Deserialize(Package package, Stream stream)
		{
			using (PackageReader reader = new PackageReader(stream))
			{
				return new Reader(package, reader).ReadValue();
			}
		}

		// The type of a written name: by name, through the legacy and unknown-type handlers, or null.
		internal static Type ResolveType(string name)
		{
			Type type = FindType(name);
			if (type == null && sResolveLegacyType != null)
			{
				type = FindType(sResolveLegacyType(name));
			}
			if (type == null && sUnknownTypeHandler != null)
			{
				type = FindType(sUnknownTypeHandler(name));
			}
			return type;
		}

		private static Type FindType(string name)
		{
			if (string.IsNullOrEmpty(name))
			{
				return null;
			}
			Type type = Type.GetType(name, false);
			if (type != null)
			{
				return type;
			}
			int comma = name.IndexOf(", ", StringComparison.Ordinal);
			string fullName = (comma >= 0) ? name.Substring(0, comma) : name;
			foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
			{
				type = assembly.GetType(fullName, false);
				if (type != null)
				{
					return type;
				}
			}
			return null;
		}

		private class Reader
		{
			private readonly Package m_Package;

			private readonly PackageReader r;

			private readonly List<object> m_Objects = new List<object>();

			private readonly Dictionary<GameObject, List<UnityEngine.Component>> m_Components = new Dictionary<GameObject, List<UnityEngine.Component>>();

			public Reader(Package package, PackageReader reader)
			{
				m_Package = package;
				r = reader;
			}

			public object ReadValue()
			{
				byte tag = r.ReadByte();
				switch (tag)
				{
				case PackageFormat.Null:
					return null;
				case PackageFormat.Ref:
					return m_Objects[r.ReadInt32()];
				case PackageFormat.Bool:
					return r.ReadBoolean();
				case PackageFormat.Byte:
					return r.ReadByte();
				case PackageFormat.SByte:
					return r.ReadSByte();
				case PackageFormat.Int16:
					return r.ReadInt16();
				case PackageFormat.UInt16:
					return r.ReadUInt16();
				case PackageFormat.Int32:
					return r.ReadInt32();
				case PackageFormat.UInt32:
					return r.ReadUInt32();
				case PackageFormat.Int64:
					return r.ReadInt64();
				case PackageFormat.UInt64:
					return r.ReadUInt64();
				case PackageFormat.Single:
					return r.ReadSingle();
				case PackageFormat.Double:
					return r.ReadDouble();
				case PackageFormat.Decimal:
					return r.ReadDecimal();
				case PackageFormat.Char:
					return r.ReadChar();
				case PackageFormat.String:
					return r.ReadString();
				case PackageFormat.DateTime:
					return DateTime.FromBinary(r.ReadInt64());
				case PackageFormat.Enum:
				{
					Type type = ResolveType(r.ReadString());
					long value = r.ReadInt64();
					return (type != null && type.IsEnum) ? Enum.ToObject(type, value) : (object)value;
				}
				case PackageFormat.AssetRef:
				{
					bool local = r.ReadBoolean();
					string name = r.ReadString();
					return local ? m_Package?.Find(name) : PackageManager.FindAssetByName(name);
				}
				case PackageFormat.Custom:
					return ReadCustom();
				case PackageFormat.Array:
					return ReadArray();
				case PackageFormat.PrimitiveArray:
					return ReadPrimitiveArray();
				case PackageFormat.List:
					return ReadList();
				case PackageFormat.Dictionary:
					return ReadDictionary();
				case PackageFormat.Locale:
					return ReadLocale();
				case PackageFormat.GameObject:
					return ReadGameObject();
				case PackageFormat.Transform:
					return (ReadValue() as GameObject)?.transform;
				case PackageFormat.Component:
				{
					GameObject gameObject = ReadValue() as GameObject;
					int index = r.ReadInt32();
					if (gameObject != null && m_Components.TryGetValue(gameObject, out List<UnityEngine.Component> list) && index >= 0 && index < list.Count)
					{
						return list[index];
					}
					return null;
				}
				case PackageFormat.Texture:
					return ReadTexture();
				case PackageFormat.Mesh:
					return ReadMesh();
				case PackageFormat.Material:
					return ReadMaterial();
				case PackageFormat.ScriptableObject:
					return ReadScriptableObject();
				case PackageFormat.Object:
				case PackageFormat.Struct:
					return ReadObject(tag == PackageFormat.Struct);
				default:
					throw new InvalidDataException("Unknown value tag " + tag + " in package data");
				}
			}

			private int Reserve()
			{
				m_Objects.Add(null);
				return m_Objects.Count - 1;
			}

			private object ReadCustom()
			{
				string typeName = r.ReadString();
				Type type = ResolveType(typeName);
				bool isClass = type == null || !type.IsValueType;
				int id = isClass ? Reserve() : -1;
				byte[] bytes = r.ReadBytes(r.ReadInt32());
				object result = null;
				if (type != null && sCustomDeserializer != null)
				{
					using (MemoryStream stream = new MemoryStream(bytes))
					using (PackageReader custom = new PackageReader(stream))
					{
						result = sCustomDeserializer(m_Package, type, custom);
					}
				}
				if (id >= 0)
				{
					m_Objects[id] = result;
				}
				return result;
			}

			private object ReadObject(bool isStruct)
			{
				Type type = ResolveType(r.ReadString());
				int id = isStruct ? -1 : Reserve();
				object obj = null;
				if (type != null)
				{
					try
					{
						obj = Activator.CreateInstance(type, true);
					}
					catch (Exception ex)
					{
						CODebugBase<InternalLogChannel>.Warn(InternalLogChannel.Packaging, "Can't make a " + type + ": " + ex.Message);
					}
				}
				if (id >= 0)
				{
					m_Objects[id] = obj;
				}
				ReadFields(ref obj, type);
				return obj;
			}

			private void ReadFields(ref object obj, Type type)
			{
				int count = r.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					string name = r.ReadString();
					object value = ReadValue();
					if (obj == null || type == null)
					{
						continue;
					}
					FieldInfo field = FindField(type, name);
					if (field == null && sResolveLegacyMember != null)
					{
						string renamed = sResolveLegacyMember(type, name);
						if (renamed != null)
						{
							field = FindField(type, renamed);
						}
					}
					if (field != null)
					{
						SetField(field, obj, value);
					}
				}
			}

			private static FieldInfo FindField(Type type, string name)
			{
				for (Type t = type; t != null; t = t.BaseType)
				{
					FieldInfo field = t.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
					if (field != null)
					{
						return field;
					}
				}
				return null;
			}

			private static void SetField(FieldInfo field, object obj, object value)
			{
				try
				{
					field.SetValue(obj, Convert(value, field.FieldType));
				}
				catch (Exception ex)
				{
					CODebugBase<InternalLogChannel>.Warn(InternalLogChannel.Packaging, "Field " + field.DeclaringType.Name + "." + field.Name + " not set: " + ex.Message);
				}
			}

			// Fits a read value to the type it goes into (numbers and enums that changed type, arrays and lists).
			private static object Convert(object value, Type target)
			{
				if (value == null || target.IsInstanceOfType(value))
				{
					return value;
				}
				if (target.IsEnum)
				{
					return Enum.ToObject(target, System.Convert.ToInt64(value));
				}
				if (target.IsPrimitive && value is IConvertible)
				{
					return System.Convert.ChangeType(value, target);
				}
				if (target.IsArray && value is IList source)
				{
					Type element = target.GetElementType();
					Array array = Array.CreateInstance(element, source.Count);
					for (int i = 0; i < source.Count; i++)
					{
						array.SetValue(Convert(source[i], element), i);
					}
					return array;
				}
				return value;
			}

			private object ReadArray()
			{
				Type element = ResolveType(r.ReadString()) ?? typeof(object);
				int length = r.ReadInt32();
				Array array = Array.CreateInstance(element, length);
				m_Objects.Add(array);
				for (int i = 0; i < length; i++)
				{
					object item = ReadValue();
					try
					{
						array.SetValue(Convert(item, element), i);
					}
					catch (Exception)
					{
					}
				}
				return array;
			}

			private object ReadPrimitiveArray()
			{
				string typeName = r.ReadString();
				Type element = ResolveType(typeName);
				int length = r.ReadInt32();
				if (element == null)
				{
					throw new InvalidDataException("Unknown element type " + typeName + " in package data");
				}
				Array array = Array.CreateInstance(element, length);
				m_Objects.Add(array);
				FieldInfo[] fields = element.IsPrimitive ? null : element.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
				for (int i = 0; i < length; i++)
				{
					if (fields == null)
					{
						array.SetValue(ReadPrimitive(element), i);
					}
					else
					{
						object item = Activator.CreateInstance(element);
						foreach (FieldInfo field in fields)
						{
							field.SetValue(item, ReadPrimitive(field.FieldType));
						}
						array.SetValue(item, i);
					}
				}
				return array;
			}

			private object ReadPrimitive(Type type)
			{
				switch (Type.GetTypeCode(type))
				{
				case TypeCode.Boolean: return r.ReadBoolean();
				case TypeCode.Byte: return r.ReadByte();
				case TypeCode.SByte: return r.ReadSByte();
				case TypeCode.Int16: return r.ReadInt16();
				case TypeCode.UInt16: return r.ReadUInt16();
				case TypeCode.Int32: return r.ReadInt32();
				case TypeCode.UInt32: return r.ReadUInt32();
				case TypeCode.Int64: return r.ReadInt64();
				case TypeCode.UInt64: return r.ReadUInt64();
				case TypeCode.Single: return r.ReadSingle();
				case TypeCode.Double: return r.ReadDouble();
				case TypeCode.Char: return r.ReadChar();
				default: throw new InvalidDataException("Not a primitive: " + type);
				}
			}

			private object ReadList()
			{
				Type type = ResolveType(r.ReadString());
				int count = r.ReadInt32();
				IList list = (type != null) ? (IList)Activator.CreateInstance(type) : new List<object>();
				m_Objects.Add(list);
				Type element = (type != null) ? type.GetGenericArguments()[0] : typeof(object);
				for (int i = 0; i < count; i++)
				{
					list.Add(Convert(ReadValue(), element));
				}
				return list;
			}

			private object ReadDictionary()
			{
				Type type = ResolveType(r.ReadString());
				int count = r.ReadInt32();
				IDictionary dictionary = (type != null) ? (IDictionary)Activator.CreateInstance(type) : new Dictionary<object, object>();
				m_Objects.Add(dictionary);
				Type[] args = (type != null) ? type.GetGenericArguments() : new Type[] { typeof(object), typeof(object) };
				for (int i = 0; i < count; i++)
				{
					object key = Convert(ReadValue(), args[0]);
					object value = Convert(ReadValue(), args[1]);
					if (key != null)
					{
						dictionary[key] = value;
					}
				}
				return dictionary;
			}

			private object ReadLocale()
			{
				Locale locale = new Locale();
				m_Objects.Add(locale);
				locale.appendOverride = r.ReadBoolean();
				int count = r.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					string id = r.ReadString();
					bool hasKey = r.ReadBoolean();
					string key = r.ReadString();
					int n = r.ReadInt32();
					string[] values = new string[n];
					for (int k = 0; k < n; k++)
					{
						values[k] = r.ReadString();
					}
					locale.SetLocalizedStrings(id, hasKey ? key : null, values);
				}
				return locale;
			}

			// Built inactive so no component wakes before its fields are set; the saved active state comes last.
			private object ReadGameObject()
			{
				GameObject gameObject = new GameObject(r.ReadString());
				gameObject.SetActive(false);
				m_Objects.Add(gameObject);
				bool active = r.ReadBoolean();
				gameObject.layer = r.ReadInt32();
				UnityEngine.Transform transform = gameObject.transform;
				transform.localPosition = (Vector3)ReadValue();
				transform.localRotation = (Quaternion)ReadValue();
				transform.localScale = (Vector3)ReadValue();
				int count = r.ReadInt32();
				List<UnityEngine.Component> components = new List<UnityEngine.Component>();
				for (int i = 0; i < count; i++)
				{
					string typeName = r.ReadString();
					Type type = ResolveType(typeName);
					UnityEngine.Component component = null;
					if (type != null && typeof(UnityEngine.Component).IsAssignableFrom(type))
					{
						component = gameObject.AddComponent(type);
					}
					else
					{
						CODebugBase<InternalLogChannel>.Warn(InternalLogChannel.Packaging, "Unknown component type " + typeName + " on " + gameObject.name);
					}
					components.Add(component);
				}
				m_Components[gameObject] = components;
				for (int i = 0; i < count; i++)
				{
					object target = components[i];
					ReadFields(ref target, components[i]?.GetType());
				}
				int children = r.ReadInt32();
				for (int i = 0; i < children; i++)
				{
					GameObject child = ReadValue() as GameObject;
					if (child != null)
					{
						child.transform.SetParent(transform, false);
					}
				}
				gameObject.SetActive(active);
				return gameObject;
			}

			private object ReadTexture()
			{
				int id = Reserve();
				string name = r.ReadString();
				int width = r.ReadInt32();
				int height = r.ReadInt32();
				Color32[] pixels = ReadValue() as Color32[];
				Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
				texture.name = name;
				if (pixels != null && pixels.Length == width * height)
				{
					texture.SetPixels32(pixels);
					texture.Apply();
				}
				m_Objects[id] = texture;
				return texture;
			}

			private object ReadMesh()
			{
				Mesh mesh = new Mesh();
				m_Objects.Add(mesh);
				mesh.name = r.ReadString();
				mesh.vertices = ReadValue() as Vector3[];
				mesh.normals = ReadValue() as Vector3[];
				mesh.tangents = ReadValue() as Vector4[];
				mesh.uv = ReadValue() as Vector2[];
				mesh.colors32 = ReadValue() as Color32[];
				int subMeshes = r.ReadInt32();
				mesh.subMeshCount = subMeshes;
				for (int i = 0; i < subMeshes; i++)
				{
					mesh.SetTriangles(ReadValue() as int[], i);
				}
				mesh.RecalculateBounds();
				return mesh;
			}

			private object ReadMaterial()
			{
				int id = Reserve();
				string name = r.ReadString();
				string shaderName = r.ReadString();
				Material material = new Material(Shader.Find(shaderName));
				material.name = name;
				m_Objects[id] = material;
				int count = r.ReadInt32();
				for (int i = 0; i < count; i++)
				{
					material.SetProperty(r.ReadString(), ReadValue());
				}
				return material;
			}

			private object ReadScriptableObject()
			{
				Type type = ResolveType(r.ReadString());
				int id = Reserve();
				string name = r.ReadString();
				object obj = null;
				if (type != null && typeof(UnityEngine.ScriptableObject).IsAssignableFrom(type))
				{
					UnityEngine.ScriptableObject scriptable = UnityEngine.ScriptableObject.CreateInstance(type);
					scriptable.name = name;
					obj = scriptable;
				}
				m_Objects[id] = obj;
				ReadFields(ref obj, type);
				return obj;
			}
		}
	}

	internal sealed class ReferenceComparer : IEqualityComparer<object>
	{
		public static readonly ReferenceComparer instance = new ReferenceComparer();

		public new bool Equals(object a, object b)
		{
			return ReferenceEquals(a, b);
		}

		public int GetHashCode(object obj)
		{
			return System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
		}
	}
}
