// Stand-in for the Unity engine: GameObject, a named, taggable holder of components with an active flag.
using System;
using System.Collections.Generic;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public sealed class GameObject : Object
	{
		internal readonly List<Component> m_components = new List<Component>();
		internal Transform m_transform;
		internal bool m_activeSelf = true;
		// The scene of a root object; children follow their root.
		internal Scene m_scene;
		private string m_tag = "Untagged";

		public GameObject() : this("New Game Object")
		{
		}
		public GameObject(string name)
		{
			base.name = name;
			m_scene = Engine.sceneForNewObjects;
			m_transform = new Transform();
			m_transform.m_gameObject = this;
			m_components.Add(m_transform);
			Engine.Register(this);
		}
		public GameObject(string name, params Type[] components) : this(name)
		{
			foreach (Type t in components)
				AddComponent(t);
		}

		public GameObject gameObject { get { return this; } }
		public Transform transform { get { return m_transform; } }
		public int layer { get; set; }
		public string tag
		{
			get { return m_tag; }
			// Any string is kept here, whereas Unity throws a UnityException when the tag is not
			// defined in the project's tag list.
			set { m_tag = value; }
		}
		public bool activeSelf { get { return m_activeSelf; } }
		public bool activeInHierarchy
		{
			get
			{
				for (Transform t = m_transform; !(t is null); t = t.m_parent)
				{
					if (!t.m_gameObject.m_activeSelf)
						return false;
				}
				return !m_destroyed;
			}
		}
		public Scene scene { get { return m_transform.root.gameObject.m_scene; } }

		public void SetActive(bool value)
		{
			if (m_activeSelf == value)
				return;
			bool was = activeInHierarchy;
			m_activeSelf = value;
			if (activeInHierarchy != was)
				Engine.ActivationChanged(this);
		}

		public Component AddComponent(Type componentType)
		{
			return Engine.AddComponent(this, componentType);
		}
		public T AddComponent<T>() where T : Component
		{
			return (T)Engine.AddComponent(this, typeof(T));
		}

		public Component GetComponent(Type type)
		{
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && type.IsInstanceOfType(c))
					return c;
			}
			return null;
		}
		public T GetComponent<T>()
		{
			return (T)(object)GetComponent(typeof(T));
		}
		public Component GetComponent(string type)
		{
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && c.GetType().Name == type)
					return c;
			}
			return null;
		}
		public Component[] GetComponents(Type type)
		{
			List<Component> list = new List<Component>();
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && type.IsInstanceOfType(c))
					list.Add(c);
			}
			return list.ToArray();
		}
		public T[] GetComponents<T>()
		{
			List<T> list = new List<T>();
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && c is T t)
					list.Add(t);
			}
			return list.ToArray();
		}

		public Component GetComponentInChildren(Type type) { return GetComponentInChildren(type, false); }
		// The object's own component answers even while it is inactive; a child's only while the child is active
		// (or includeInactive).
		public Component GetComponentInChildren(Type type, bool includeInactive)
		{
			Component c = GetComponent(type);
			if (!(c is null))
				return c;
			foreach (Transform child in m_transform.m_children)
			{
				if (!includeInactive && !child.m_gameObject.activeInHierarchy)
					continue;
				c = child.m_gameObject.GetComponentInChildren(type, includeInactive);
				if (!(c is null))
					return c;
			}
			return null;
		}
		public T GetComponentInChildren<T>() { return (T)(object)GetComponentInChildren(typeof(T), false); }
		public T GetComponentInChildren<T>(bool includeInactive) { return (T)(object)GetComponentInChildren(typeof(T), includeInactive); }

		public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }
		public T[] GetComponentsInChildren<T>(bool includeInactive)
		{
			List<T> list = new List<T>();
			CollectInChildren(typeof(T), includeInactive, list);
			return list.ToArray();
		}
		public Component[] GetComponentsInChildren(Type type) { return GetComponentsInChildren(type, false); }
		public Component[] GetComponentsInChildren(Type type, bool includeInactive)
		{
			List<Component> list = new List<Component>();
			CollectInChildren(type, includeInactive, list);
			return list.ToArray();
		}
		private void CollectInChildren<T>(Type type, bool includeInactive, List<T> list)
		{
			if (!includeInactive && !activeInHierarchy)
				return;
			foreach (Component c in m_components)
			{
				if (!c.m_destroyed && type.IsInstanceOfType(c))
					list.Add((T)(object)c);
			}
			foreach (Transform child in m_transform.m_children)
				child.m_gameObject.CollectInChildren(type, includeInactive, list);
		}

		public Component GetComponentInParent(Type type)
		{
			for (Transform t = m_transform; !(t is null); t = t.m_parent)
			{
				if (!t.m_gameObject.activeInHierarchy)
					continue;
				Component c = t.m_gameObject.GetComponent(type);
				if (!(c is null))
					return c;
			}
			return null;
		}
		public T GetComponentInParent<T>() { return (T)(object)GetComponentInParent(typeof(T)); }

		// An active object by name, or by a path of names separated by '/'.
		public static GameObject Find(string name)
		{
			if (name == null)
				return null;
			string[] path = name.Split('/');
			foreach (GameObject go in Engine.AllGameObjects())
			{
				if (go.activeInHierarchy && Engine.MatchesPath(go.transform, path))
					return go;
			}
			return null;
		}
		public static GameObject FindWithTag(string tag) { return FindGameObjectWithTag(tag); }
		/// <summary>
		/// A tag that is not defined finds nothing and gives null here, whereas Unity throws a
		/// UnityException for it.
		/// </summary>
		public static GameObject FindGameObjectWithTag(string tag)
		{
			foreach (GameObject go in Engine.AllGameObjects())
			{
				if (go.m_tag == tag && go.activeInHierarchy)
					return go;
			}
			return null;
		}
	}
}
