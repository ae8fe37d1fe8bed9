/*
 * Registers the prop prefabs assigned to this game object with PrefabCollection under the object's
 * name, and removes them again under the same name when the object is destroyed.
 */
using System.Collections;
using ColossalFramework;
using UnityEngine;

public class PropCollection : MonoBehaviour
{
	public PropInfo[] m_prefabs;

	public string[] m_replacedNames;

	void Awake()
	{
		// The coroutine is only queued here, so registration waits until the loading manager runs
		// its queued actions.
		Singleton<LoadingManager>.instance.QueueLoadingAction(InitializePrefabs(base.gameObject.name, m_prefabs, m_replacedNames));
	}

	void OnDestroy()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(base.gameObject.name);
		PrefabCollection<PropInfo>.DestroyPrefabs(base.gameObject.name, m_prefabs, m_replacedNames);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
	}

	private static IEnumerator InitializePrefabs(string name, PropInfo[] prefabs, string[] replaces)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(name);
		PrefabCollection<PropInfo>.InitializePrefabs(name, prefabs, replaces);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}
}
