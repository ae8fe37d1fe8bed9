// Replacement for the framework library: Singleton<T>, SingletonLite<T> and SingletonResource<T>.
using UnityEngine;

namespace ColossalFramework
{
	// The one component of T in the scene: found if present, else created on its own object kept across scene loads.
	public class Singleton<T> : MonoBehaviour where T : MonoBehaviour
	{
		private static T sInstance;

		public static T instance
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = Object.FindObjectOfType<T>();
					if (sInstance == null)
					{
						GameObject gameObject = new GameObject(typeof(T).Name);
						Object.DontDestroyOnLoad(gameObject);
						sInstance = gameObject.AddComponent<T>();
					}
				}
				return sInstance;
			}
		}

		public static bool exists
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = Object.FindObjectOfType<T>();
				}
				return sInstance != null;
			}
		}

		public static void Ensure()
		{
			T t = instance;
		}
	}

	// A plain object made on first use.
	public class SingletonLite<T> where T : new()
	{
		private static T sInstance;

		private static readonly object sLock = new object();

		public static T instance
		{
			get
			{
				if (sInstance == null)
				{
					lock (sLock)
					{
						if (sInstance == null)
						{
							sInstance = new T();
						}
					}
				}
				return sInstance;
			}
		}

		public static bool exists => sInstance != null;

		public static void Ensure()
		{
			T t = instance;
		}
	}

	// A component whose object would come from the resources: found in the scene, else created like Singleton<T>.
	public class SingletonResource<T> : MonoBehaviour where T : MonoBehaviour
	{
		private static T sInstance;

		public static T instance
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = Object.FindObjectOfType<T>();
					if (sInstance == null)
					{
						GameObject gameObject = new GameObject(typeof(T).Name);
						Object.DontDestroyOnLoad(gameObject);
						sInstance = gameObject.AddComponent<T>();
					}
				}
				return sInstance;
			}
		}

		public static bool exists
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = Object.FindObjectOfType<T>();
				}
				return sInstance != null;
			}
		}

		public static void Ensure()
		{
			T t = instance;
		}
	}
}
