// Stand-in for the Unity engine: scenes, loaded by name through the host's EngineHost.sceneLoader.
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
	public enum LoadSceneMode
	{
		Single,
		Additive
	}

	public struct Scene
	{
		private static readonly List<string> s_names = new List<string> { null };

		private int m_Handle;

		internal static Scene Create(string name)
		{
			lock (s_names)
			{
				s_names.Add(name);
				return new Scene { m_Handle = s_names.Count - 1 };
			}
		}

		public int handle { get { return m_Handle; } }
		public string name { get { lock (s_names) return s_names[m_Handle]; } }
		public bool IsValid() { return m_Handle != 0; }
		public bool isLoaded { get { return Engine.loadedScenes.Contains(this); } }

		public static bool operator ==(Scene a, Scene b) { return a.m_Handle == b.m_Handle; }
		public static bool operator !=(Scene a, Scene b) { return a.m_Handle != b.m_Handle; }
		public override bool Equals(object other) { return other is Scene s && s.m_Handle == m_Handle; }
		public override int GetHashCode() { return m_Handle; }
	}

	public static class SceneManager
	{
		public static Scene GetActiveScene() { return Engine.activeScene; }

		public static Scene GetSceneByName(string name) { return Engine.loadedScenes.Find(s => s.name == name); }

		// The load runs at the start of the next frame, as in the engine.
		public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
		public static void LoadScene(string sceneName, LoadSceneMode mode) { Engine.QueueSceneLoad(sceneName, mode, null); }

		public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
		public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
		{
			AsyncOperation op = new AsyncOperation();
			Engine.QueueSceneLoad(sceneName, mode, op);
			return op;
		}
	}
}
