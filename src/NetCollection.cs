/*
 * Registers this object's net prefabs with their replacement names under the game object's name
 * through a queued loading step, and unregisters them on destroy, both wrapped in loading-profiler
 * timing.
 */
using System.Collections;
using ColossalFramework;
using UnityEngine;

public class NetCollection : MonoBehaviour
{
	public NetInfo[] m_prefabs;

	public string[] m_replacedNames;

	private void Awake()
	{
		// Registration waits for the loading queue, while OnDestroy removes the prefabs at once.
		Singleton<LoadingManager>.instance.QueueLoadingAction(InitializePrefabs(base.gameObject.name, m_prefabs, m_replacedNames));
	}

	private void OnDestroy()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(base.gameObject.name);
		PrefabCollection<NetInfo>.DestroyPrefabs(base.gameObject.name, m_prefabs, m_replacedNames);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
	}

	private static IEnumerator InitializePrefabs(string name, NetInfo[] prefabs, string[] replaces)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(name);
		PrefabCollection<NetInfo>.InitializePrefabs(name, prefabs, replaces);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}
}
