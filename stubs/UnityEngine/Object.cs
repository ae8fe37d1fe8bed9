// Stand-in for the Unity engine: Object, the base of every engine object (names, ids, destroy, instantiate, find).
using System;

namespace UnityEngine
{
	[Flags]
	public enum HideFlags
	{
		None = 0,
		HideInHierarchy = 1,
		HideInInspector = 2,
		DontSaveInEditor = 4,
		NotEditable = 8,
		DontSaveInBuild = 16,
		DontUnloadUnusedAsset = 32,
		DontSave = 52,
		HideAndDontSave = 61
	}

	public class Object
	{
		private static int s_nextInstanceID;

		private int m_instanceID = System.Threading.Interlocked.Increment(ref s_nextInstanceID);
		private string m_name = string.Empty;
		// Set once the object is destroyed: from then on it compares equal to null.
		internal bool m_destroyed;
		// Set while a deferred Destroy is pending, so it is queued once.
		internal bool m_destroyQueued;

		public virtual string name
		{
			get { return m_name; }
			set { m_name = value; }
		}
		public HideFlags hideFlags { get; set; }

		public int GetInstanceID() { return m_instanceID; }

		public override int GetHashCode() { return m_instanceID; }
		public override bool Equals(object other)
		{
			Object o = other as Object;
			if (o is null && other != null)
				return false;
			return Same(this, o);
		}
		public override string ToString() { return m_destroyed ? "null" : name + " (" + GetType().FullName + ")"; }

		// A destroyed object counts as null.
		private static bool IsNull(Object o) { return o is null || o.m_destroyed; }
		private static bool Same(Object a, Object b)
		{
			bool an = IsNull(a), bn = IsNull(b);
			if (an || bn)
				return an && bn;
			return ReferenceEquals(a, b);
		}

		public static bool operator ==(Object x, Object y) { return Same(x, y); }
		public static bool operator !=(Object x, Object y) { return !Same(x, y); }
		public static implicit operator bool(Object exists) { return !IsNull(exists); }

		// Destroyed at the end of the frame (or after t seconds).
		public static void Destroy(Object obj) { Destroy(obj, 0f); }
		public static void Destroy(Object obj, float t)
		{
			if (IsNull(obj))
				return;
			Engine.QueueDestroy(obj, t);
		}
		public static void DestroyImmediate(Object obj) { DestroyImmediate(obj, false); }
		public static void DestroyImmediate(Object obj, bool allowDestroyingAssets)
		{
			if (IsNull(obj))
				return;
			Engine.DestroyNow(obj);
		}

		public static void DontDestroyOnLoad(Object target)
		{
			GameObject go = target as GameObject;
			if (go is null && target is Component c)
				go = c.gameObject;
			if (IsNull(go))
				return;
			go.transform.root.gameObject.m_scene = Engine.dontDestroyOnLoadScene;
		}

		public static Object Instantiate(Object original)
		{
			if (IsNull(original))
				throw new ArgumentException("The Object you want to instantiate is null.");
			return Engine.Instantiate(original);
		}
		public static T Instantiate<T>(T original) where T : Object
		{
			return (T)Instantiate((Object)original);
		}

		public static Object FindObjectOfType(Type type)
		{
			foreach (Object o in Engine.FindObjects(type, false))
				return o;
			return null;
		}
		public static T FindObjectOfType<T>() where T : Object
		{
			return (T)FindObjectOfType(typeof(T));
		}

		// A copy of this object for Instantiate; subclasses holding arrays copy them.
		internal virtual Object Clone()
		{
			Object copy = (Object)MemberwiseClone();
			copy.SetNewIdentity();
			return copy;
		}
		internal void SetNewIdentity()
		{
			m_instanceID = System.Threading.Interlocked.Increment(ref s_nextInstanceID);
			m_destroyed = false;
			m_destroyQueued = false;
		}
	}
}
