// Stand-in for the Unity engine: Instantiate, copying objects and their components' fields as the engine serializes them.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
	internal static partial class Engine
	{
		internal sealed class CloneMap : Dictionary<Object, Object>
		{
			internal CloneMap() : base(ReferenceEqualityComparer.Instance)
			{
			}
		}

		// ---- instantiate ----

		internal static Object Instantiate(Object original)
		{
			CheckMainThread("Internal_CloneSingle");
			// A null original falls to the default case and fails on Clone with a
			// NullReferenceException. Unity throws an ArgumentException for a null original.
			switch (original)
			{
			case GameObject go:
				return CloneGameObject(go, new CloneMap());
			case Component c:
				{
					CloneMap map = new CloneMap();
					CloneGameObject(c.m_gameObject, map);
					return map[c];
				}
			case ScriptableObject so:
				{
					ScriptableObject copy = (ScriptableObject)Activator.CreateInstance(so.GetType(), true);
					CopyFields(so, copy, new CloneMap(), false);
					copy.name = so.name + "(Clone)";
					Register(copy);
					return copy;
				}
			default:
				{
					Object copy = original.Clone();
					copy.name = original.name + "(Clone)";
					return copy;
				}
			}
		}

		private static GameObject CloneGameObject(GameObject original, CloneMap map)
		{
			GameObject root = CloneTree(original, null, map);
			root.name = original.name + "(Clone)";
			foreach (KeyValuePair<Object, Object> p in map)
			{
				if (p.Key is Component source)
				{
					Component copy = (Component)p.Value;
					copy.CopyFrom(source, map);
					if (source is Behaviour b)
						((Behaviour)copy).m_enabled = b.m_enabled;
				}
			}
			root.m_activeSelf = original.m_activeSelf;
			if (root.activeInHierarchy)
				ActivationChanged(root);
			return root;
		}

		// The copy's tree is built inactive at the root, so no Awake runs before all fields are copied.
		private static GameObject CloneTree(GameObject source, GameObject parent, CloneMap map)
		{
			GameObject go = new GameObject(source.name);
			go.m_activeSelf = parent != null && source.m_activeSelf;
			go.layer = source.layer;
			go.tag = source.tag;
			go.hideFlags = source.hideFlags;
			map[source] = go;
			map[source.m_transform] = go.m_transform;
			if (parent != null)
			{
				go.m_transform.m_parent = parent.m_transform;
				parent.m_transform.m_children.Add(go.m_transform);
			}
			foreach (Component c in source.m_components)
			{
				if (c is Transform || c.m_destroyed)
					continue;
				Component copy = (Component)Activator.CreateInstance(c.GetType(), true);
				copy.m_gameObject = go;
				go.m_components.Add(copy);
				if (copy is MonoBehaviour mb)
					Register(mb);
				map[c] = copy;
			}
			foreach (Transform child in source.m_transform.m_children)
				CloneTree(child.m_gameObject, go, map);
			return go;
		}

		// Copies the fields of source into target. Engine types copy all their fields; scripts copy what
		// the engine serializes (public or [SerializeField], not [NonSerialized], of a serializable type).
		// References to objects inside the copied tree point to their copies.
		internal static void CopyFields(object source, object target, CloneMap map, bool allFields)
		{
			for (Type t = source.GetType(); t != null && t != typeof(Object) && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
			{
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
				{
					if (f.IsInitOnly)
						continue;
					if (!allFields && (f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || !IsSerializable(f.FieldType, 0)))
						continue;
					f.SetValue(target, CloneValue(f.GetValue(source), map, allFields, 0));
				}
			}
		}

		private static bool IsSerializable(Type t, int depth)
		{
			if (depth > 1)
				return false;
			if (t.IsPrimitive || t.IsEnum || t == typeof(string) || typeof(Object).IsAssignableFrom(t))
				return true;
			if (t.IsArray)
				return t.GetArrayRank() == 1 && IsSerializable(t.GetElementType(), depth + 1);
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
				return IsSerializable(t.GetGenericArguments()[0], depth + 1);
			if (t.IsValueType && t.Namespace == "UnityEngine")
				return true;
			return !t.IsAbstract && !t.IsInterface && !typeof(Delegate).IsAssignableFrom(t) && t.IsDefined(typeof(SerializableAttribute), false);
		}

		private static object CloneValue(object value, CloneMap map, bool allFields, int depth)
		{
			switch (value)
			{
			case null:
				return null;
			case Object o:
				return map.TryGetValue(o, out Object mapped) ? mapped : o;
			case string _:
				return value;
			case Array a:
				{
					Array copy = (Array)a.Clone();
					Type et = a.GetType().GetElementType();
					if (!et.IsPrimitive && !et.IsEnum && a.Rank == 1)
					{
						for (int i = 0; i < copy.Length; i++)
							copy.SetValue(CloneValue(a.GetValue(i), map, allFields, depth + 1), i);
					}
					return copy;
				}
			case IList list when value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>):
				{
					IList copy = (IList)Activator.CreateInstance(value.GetType());
					foreach (object item in list)
						copy.Add(CloneValue(item, map, allFields, depth + 1));
					return copy;
				}
			}
			Type type = value.GetType();
			if (type.IsValueType || allFields || depth > 7 || !type.IsDefined(typeof(SerializableAttribute), false))
				return value;
			object clone = System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
			ConstructorInfo ctor = type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
			if (ctor != null)
				clone = ctor.Invoke(null);
			foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
			{
				if (f.IsInitOnly || f.IsNotSerialized || !(f.IsPublic || f.IsDefined(typeof(SerializeField), false)) || !IsSerializable(f.FieldType, 0))
					continue;
				f.SetValue(clone, CloneValue(f.GetValue(value), map, allFields, depth + 1));
			}
			return clone;
		}
	}
}
