// Stand-in for the Unity engine: the frame loop, object registry, lifecycle messages, destroy and scene loading;
// EngineHost is the host program's way in (not an engine type).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
	public static class EngineHost
	{
		// Set by the host: creates the objects of the scene with that name; false for a scene it doesn't know.
		public static Func<string, bool> sceneLoader;

		// One frame: time advances, pending scene loads run, Start, FixedUpdate, Update, coroutines and
		// Invoke timers, LateUpdate, end-of-frame coroutines, deferred destroys, then a quit if requested.
		public static void RunFrame() { Engine.RunFrame(); }

		// Set once Application.Quit went through (not cancelled); every object has been destroyed then.
		public static bool quitRequested { get { return Engine.s_quitRequested; } }
	}

	internal static partial class Engine
	{
		internal sealed class Messages
		{
			internal MethodInfo Awake, OnEnable, Start, Update, LateUpdate, FixedUpdate, OnDisable, OnDestroy, OnApplicationQuit;
		}

		private sealed class SceneLoad
		{
			internal string name;
			internal LoadSceneMode mode;
			internal AsyncOperation op;
		}

		private static readonly List<GameObject> s_gameObjects = new List<GameObject>();
		private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
		private static readonly List<ScriptableObject> s_scriptables = new List<ScriptableObject>();
		private static readonly List<Object> s_destroyQueue = new List<Object>();
		private static readonly List<KeyValuePair<Object, float>> s_timedDestroys = new List<KeyValuePair<Object, float>>();
		private static readonly List<SceneLoad> s_sceneLoads = new List<SceneLoad>();
		private static readonly Dictionary<Type, Messages> s_messages = new Dictionary<Type, Messages>();
		private static bool s_registryDirty;
		private static bool s_endOfFramePhase;
		private static bool s_quitPending;
		internal static bool s_quitCancelled;
		internal static bool s_quitRequested;
		private static DateTime s_lastFrameEnd;
		// The thread that first made an object or ran a frame (the host's or the test's); objects are made and
		// destroyed on it only, as the engine refuses it elsewhere.
		private static System.Threading.Thread s_mainThread;

		internal static Scene activeScene = Scene.Create("");
		internal static readonly List<Scene> loadedScenes = new List<Scene>();
		internal static readonly Scene dontDestroyOnLoadScene = Scene.Create("DontDestroyOnLoad");
		private static Scene? s_loadingScene;
		internal static Scene sceneForNewObjects { get { return s_loadingScene ?? activeScene; } }

		// ---- the frame ----

		internal static void RunFrame()
		{
			CheckMainThread("RunFrame");
			Time.BeginFrame();
			RunSceneLoads();
			StartPending();
			for (int steps = Time.FixedSteps(); steps > 0; steps--)
			{
				Time.BeginFixedStep();
				try
				{
					CallAll(m => m.FixedUpdate);
				}
				finally
				{
					Time.EndFixedStep();
				}
			}
			CallAll(m => m.Update);
			RunCoroutines(false);
			RunInvokes();
			CallAll(m => m.LateUpdate);
			s_endOfFramePhase = true;
			try
			{
				RunCoroutines(true);
			}
			finally
			{
				s_endOfFramePhase = false;
			}
			RunDestroys();
			if (s_quitPending)
				RunQuit();
			Compact();
			Pace();
		}

		private static void StartPending()
		{
			// Objects created by a Start are started in the same pass.
			for (int i = 0; i < s_behaviours.Count; i++)
			{
				MonoBehaviour mb = s_behaviours[i];
				if (mb.m_isOn && !mb.m_started && !mb.m_destroyed)
				{
					mb.m_started = true;
					Send(mb, mb.m_messages.Start);
				}
			}
		}

		private static void CallAll(Func<Messages, MethodInfo> message)
		{
			int count = s_behaviours.Count;
			for (int i = 0; i < count; i++)
			{
				MonoBehaviour mb = s_behaviours[i];
				if (mb.m_isOn && mb.m_started && !mb.m_destroyed)
				{
					MethodInfo m = message(mb.m_messages);
					if (m != null)
						Send(mb, m);
				}
			}
		}

		// Waits out the rest of the frame when vSync or a target frame rate limits it, as the engine does.
		private static void Pace()
		{
			double interval = 0.0;
			// A vSync count is timed against a fixed 60 Hz here, so a count of 2 gives 1/30 s per
			// frame; Unity waits for the display's actual refresh instead.
			if (QualitySettings.vSyncCount > 0)
				interval = QualitySettings.vSyncCount / 60.0;
			else if (Application.targetFrameRate > 0)
				interval = 1.0 / Application.targetFrameRate;
			DateTime now = DateTime.UtcNow;
			if (interval > 0.0)
			{
				double wait = interval - (now - s_lastFrameEnd).TotalSeconds;
				if (wait > 0.0)
				{
					System.Threading.Thread.Sleep(TimeSpan.FromSeconds(wait));
					now = DateTime.UtcNow;
				}
			}
			s_lastFrameEnd = now;
		}

		// ---- registry ----

		internal static void CheckMainThread(string function)
		{
			System.Threading.Thread current = System.Threading.Thread.CurrentThread;
			if ((System.Threading.Interlocked.CompareExchange(ref s_mainThread, current, null) ?? current) != current)
				throw new UnityException(function + " can only be called from the main thread.\nConstructors and field initializers will be executed from the loading thread when loading a scene.\nDon't use this function in the constructor or field initializers, instead move initialization code to the Awake or Start function.");
		}

		internal static void Register(GameObject go)
		{
			CheckMainThread("Internal_CreateGameObject");
			s_gameObjects.Add(go);
		}

		internal static void Register(ScriptableObject so)
		{
			CheckMainThread("CreateScriptableObjectInstanceFromType");
			s_scriptables.Add(so);
			Messages m = GetMessages(so.GetType());
			so.m_awakeCalled = true;
			Send(so, m.Awake);
			if (!so.m_destroyed)
				Send(so, m.OnEnable);
		}

		internal static IEnumerable<GameObject> AllGameObjects()
		{
			for (int i = 0; i < s_gameObjects.Count; i++)
			{
				GameObject go = s_gameObjects[i];
				if (!go.m_destroyed)
					yield return go;
			}
		}

		internal static IEnumerable<Object> FindObjects(Type type, bool includeInactive)
		{
			bool goType = type.IsAssignableFrom(typeof(GameObject));
			for (int i = 0; i < s_gameObjects.Count; i++)
			{
				GameObject go = s_gameObjects[i];
				if (go.m_destroyed || (!includeInactive && !go.activeInHierarchy))
					continue;
				if (goType)
					yield return go;
				List<Component> components = go.m_components;
				for (int j = 0; j < components.Count; j++)
				{
					Component c = components[j];
					if (!c.m_destroyed && type.IsInstanceOfType(c))
						yield return c;
				}
			}
			if (type.IsAssignableFrom(typeof(ScriptableObject)) || typeof(ScriptableObject).IsAssignableFrom(type))
			{
				for (int i = 0; i < s_scriptables.Count; i++)
				{
					ScriptableObject so = s_scriptables[i];
					if (!so.m_destroyed && type.IsInstanceOfType(so))
						yield return so;
				}
			}
		}

		internal static bool MatchesPath(Transform t, string[] path)
		{
			for (int i = path.Length - 1; i >= 0; i--)
			{
				if (i == 0 && path[0].Length == 0 && path.Length > 1)
					return t is null;
				if (t is null || t.m_gameObject.name != path[i])
					return false;
				t = t.m_parent;
			}
			return true;
		}

		private static void Compact()
		{
			if (!s_registryDirty)
				return;
			s_registryDirty = false;
			s_gameObjects.RemoveAll(o => o.m_destroyed);
			s_behaviours.RemoveAll(o => o.m_destroyed);
			s_scriptables.RemoveAll(o => o.m_destroyed);
		}

		// ---- messages ----

		internal static Messages GetMessages(Type type)
		{
			lock (s_messages)
			{
				if (!s_messages.TryGetValue(type, out Messages m))
				{
					m = new Messages
					{
						Awake = FindMessage(type, "Awake"),
						OnEnable = FindMessage(type, "OnEnable"),
						Start = FindMessage(type, "Start"),
						Update = FindMessage(type, "Update"),
						LateUpdate = FindMessage(type, "LateUpdate"),
						FixedUpdate = FindMessage(type, "FixedUpdate"),
						OnDisable = FindMessage(type, "OnDisable"),
						OnDestroy = FindMessage(type, "OnDestroy"),
						OnApplicationQuit = FindMessage(type, "OnApplicationQuit")
					};
					s_messages[type] = m;
				}
				return m;
			}
		}

		// The engine finds a message by name on the script's class or its bases, whatever its access.
		private static MethodInfo FindMessage(Type type, string name)
		{
			for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(ScriptableObject); t = t.BaseType)
			{
				MethodInfo m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
				if (m != null && !m.IsAbstract)
					return m;
			}
			return null;
		}

		private static void Send(Object target, MethodInfo method)
		{
			if (method == null)
				return;
			object result;
			try
			{
				result = method.Invoke(target, null);
			}
			catch (TargetInvocationException e)
			{
				Debug.LogException(e.InnerException ?? e);
				return;
			}
			// Any message that returns an IEnumerator is started as a coroutine here, so its body
			// runs up to its first yield at once; Unity accepts a coroutine for Start but not for
			// Awake or Update.
			if (result is IEnumerator routine && target is MonoBehaviour mb && !mb.m_destroyed)
				StartCoroutine(mb, routine);
		}

		// ---- components and activation ----

		internal static Component AddComponent(GameObject go, Type type)
		{
			CheckMainThread("AddComponent");
			if (type == null || !typeof(Component).IsAssignableFrom(type) || type.IsAbstract)
			{
				Debug.LogError("AddComponent asking for invalid type " + type);
				return null;
			}
			if (type == typeof(Transform))
				return go.m_transform;
			foreach (RequireComponent req in type.GetCustomAttributes(typeof(RequireComponent), true))
			{
				foreach (Type r in new[] { req.m_Type0, req.m_Type1, req.m_Type2 })
				{
					if (r != null && go.GetComponent(r) is null)
						AddComponent(go, r);
				}
			}
			Component c = (Component)Activator.CreateInstance(type, true);
			c.m_gameObject = go;
			go.m_components.Add(c);
			if (c is MonoBehaviour mb)
			{
				Register(mb);
				if (go.activeInHierarchy)
				{
					Awake(mb);
					RefreshEnabled(mb);
				}
			}
			return c;
		}

		private static void Register(MonoBehaviour mb)
		{
			mb.m_messages = GetMessages(mb.GetType());
			s_behaviours.Add(mb);
		}

		private static void Awake(MonoBehaviour mb)
		{
			Send(mb, mb.m_messages.Awake);
			mb.m_awakeCalled = true;
		}

		// Calls OnEnable or OnDisable when the script's enabled-and-active state changes.
		internal static void RefreshEnabled(MonoBehaviour mb)
		{
			bool on = mb.m_awakeCalled && mb.m_enabled && !mb.m_destroyed && mb.m_gameObject.activeInHierarchy;
			if (on == mb.m_isOn)
				return;
			mb.m_isOn = on;
			Send(mb, on ? mb.m_messages.OnEnable : mb.m_messages.OnDisable);
		}

		internal static void ActivationChanged(GameObject go)
		{
			bool active = go.activeInHierarchy;
			foreach (Component c in go.m_components.ToArray())
			{
				if (c is MonoBehaviour mb && !mb.m_destroyed)
				{
					if (active && !mb.m_awakeCalled)
						Awake(mb);
					if (!mb.m_destroyed)
						RefreshEnabled(mb);
					if (!active)
						StopCoroutines(mb, null);
				}
			}
			foreach (Transform child in go.m_transform.m_children.ToArray())
			{
				if (child.m_gameObject.m_activeSelf && !child.m_destroyed)
					ActivationChanged(child.m_gameObject);
			}
		}

		// ---- destroy ----

		internal static void QueueDestroy(Object obj, float t)
		{
			CheckMainThread("Destroy");
			if (t > 0f)
			{
				s_timedDestroys.Add(new KeyValuePair<Object, float>(obj, Time.time + t));
				return;
			}
			if (obj.m_destroyQueued)
				return;
			obj.m_destroyQueued = true;
			s_destroyQueue.Add(obj);
		}

		private static void RunDestroys()
		{
			if (s_timedDestroys.Count > 0)
			{
				float now = Time.time;
				List<KeyValuePair<Object, float>> due = s_timedDestroys.FindAll(p => p.Value <= now);
				s_timedDestroys.RemoveAll(p => p.Value <= now);
				foreach (KeyValuePair<Object, float> p in due)
					QueueDestroy(p.Key, 0f);
			}
			// OnDestroy may destroy more; those go in the same pass.
			for (int i = 0; i < s_destroyQueue.Count; i++)
				DestroyNow(s_destroyQueue[i]);
			s_destroyQueue.Clear();
		}

		internal static void DestroyNow(Object obj)
		{
			CheckMainThread("DestroyImmediate");
			if (obj.m_destroyed)
				return;
			switch (obj)
			{
			case GameObject go:
				DestroyGameObject(go);
				break;
			case Transform t:
				Debug.LogError("Destroying the transform component is not permitted. Destroy the GameObject '" + t.name + "' instead.");
				break;
			case Component c:
				DestroyComponent(c);
				break;
			case ScriptableObject so:
				Messages m = GetMessages(so.GetType());
				if (so.m_awakeCalled)
				{
					Send(so, m.OnDisable);
					Send(so, m.OnDestroy);
				}
				so.m_destroyed = true;
				s_registryDirty = true;
				break;
			default:
				obj.m_destroyed = true;
				break;
			}
		}

		private static void DestroyComponent(Component c)
		{
			if (c is MonoBehaviour mb)
			{
				StopScript(mb);
				if (mb.m_awakeCalled)
					Send(mb, mb.m_messages.OnDestroy);
				s_registryDirty = true;
			}
			// The component is removed even when another component on the same object requires it;
			// Unity refuses that removal and logs an error.
			c.m_destroyed = true;
			c.m_gameObject.m_components.Remove(c);
		}

		private static void StopScript(MonoBehaviour mb)
		{
			if (mb.m_isOn)
			{
				mb.m_isOn = false;
				Send(mb, mb.m_messages.OnDisable);
			}
			StopCoroutines(mb, null);
			CancelInvoke(mb, null);
		}

		private static void DestroyGameObject(params GameObject[] roots)
		{
			List<GameObject> all = new List<GameObject>();
			foreach (GameObject root in roots)
				Collect(root, all);
			foreach (GameObject go in all)
				go.m_destroyQueued = true;
			foreach (GameObject go in all)
			{
				foreach (Component c in go.m_components.ToArray())
				{
					if (c is MonoBehaviour mb && !mb.m_destroyed)
						StopScript(mb);
				}
			}
			foreach (GameObject go in all)
			{
				foreach (Component c in go.m_components.ToArray())
				{
					if (c is MonoBehaviour mb && !mb.m_destroyed && mb.m_awakeCalled)
						Send(mb, mb.m_messages.OnDestroy);
				}
			}
			foreach (GameObject go in all)
			{
				foreach (Component c in go.m_components)
					c.m_destroyed = true;
				go.m_destroyed = true;
			}
			foreach (GameObject root in roots)
			{
				Transform parent = root.m_transform.m_parent;
				if (!(parent is null))
				{
					parent.m_children.Remove(root.m_transform);
					root.m_transform.m_parent = null;
				}
			}
			s_registryDirty = true;
		}

		private static void Collect(GameObject go, List<GameObject> all)
		{
			all.Add(go);
			foreach (Transform child in go.m_transform.m_children)
				Collect(child.m_gameObject, all);
		}

		// ---- scenes ----

		internal static void QueueSceneLoad(string name, LoadSceneMode mode, AsyncOperation op)
		{
			s_sceneLoads.Add(new SceneLoad { name = name, mode = mode, op = op });
		}

		// Loads run in order; a load whose activation is held back holds back those after it.
		private static void RunSceneLoads()
		{
			while (s_sceneLoads.Count > 0)
			{
				SceneLoad load = s_sceneLoads[0];
				if (load.op != null && !load.op.m_allowSceneActivation)
				{
					load.op.m_progress = 0.9f;
					return;
				}
				s_sceneLoads.RemoveAt(0);
				LoadScene(load.name, load.mode);
				if (load.op != null)
				{
					load.op.m_progress = 1f;
					load.op.m_isDone = true;
				}
			}
		}

		private static void LoadScene(string name, LoadSceneMode mode)
		{
			// Single mode destroys the old root objects before the host is asked for the scene, so
			// a name the host does not know still leaves them destroyed; Unity keeps the current
			// scene as it is when the name can't be loaded.
			if (mode == LoadSceneMode.Single)
			{
				foreach (GameObject go in s_gameObjects.ToArray())
				{
					if (!go.m_destroyed && go.m_transform.m_parent is null && go.m_scene != dontDestroyOnLoadScene)
						DestroyNow(go);
				}
			}
			Scene scene = Scene.Create(name);
			bool loaded = false;
			s_loadingScene = scene;
			try
			{
				loaded = EngineHost.sceneLoader != null && EngineHost.sceneLoader(name);
			}
			catch (Exception e)
			{
				Debug.LogException(e);
			}
			finally
			{
				s_loadingScene = null;
			}
			if (!loaded)
			{
				Debug.LogError("Scene '" + name + "' couldn't be loaded because it has not been added to the build settings or the AssetBundle has not been loaded.");
				return;
			}
			if (mode == LoadSceneMode.Single)
			{
				activeScene = scene;
				loadedScenes.Clear();
			}
			loadedScenes.Add(scene);
		}

		// ---- quit ----

		internal static void RequestQuit()
		{
			s_quitPending = true;
		}

		private static void RunQuit()
		{
			s_quitPending = false;
			s_quitCancelled = false;
			foreach (MonoBehaviour mb in s_behaviours.ToArray())
			{
				if (!mb.m_destroyed && mb.m_awakeCalled && mb.m_gameObject.activeInHierarchy)
					Send(mb, mb.m_messages.OnApplicationQuit);
			}
			foreach (ScriptableObject so in s_scriptables.ToArray())
			{
				if (!so.m_destroyed)
					Send(so, GetMessages(so.GetType()).OnApplicationQuit);
			}
			if (s_quitCancelled)
				return;
			s_quitRequested = true;
			// The engine destroys every object when it shuts down, all together: an OnDestroy still finds the others.
			DestroyGameObject(s_gameObjects.FindAll(go => !go.m_destroyed && go.m_transform.m_parent is null).ToArray());
			foreach (ScriptableObject so in s_scriptables.ToArray())
				DestroyNow(so);
		}
	}
}
