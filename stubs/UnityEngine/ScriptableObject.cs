// Stand-in for the Unity engine: ScriptableObject, a script data object outside any scene (Awake and OnEnable on creation).
using System;

namespace UnityEngine
{
	public class ScriptableObject : Object
	{
		internal bool m_awakeCalled;

		public ScriptableObject()
		{
		}

		public static ScriptableObject CreateInstance(Type type)
		{
			ScriptableObject so = (ScriptableObject)Activator.CreateInstance(type, true);
			Engine.Register(so);
			return so;
		}
		public static T CreateInstance<T>() where T : ScriptableObject
		{
			return (T)CreateInstance(typeof(T));
		}
	}
}
