/*
 * Registers this object's tree prefabs with PrefabCollection<TreeInfo> through a one-step loading
 * action queued on Awake. OnDestroy removes them under the same object name. Both steps run inside
 * a loading-profiler section.
 */
using ColossalFramework;
using System.Collections;
using UnityEngine;

public class TreeCollection : MonoBehaviour
{
	public TreeInfo[] m_prefabs;

	public string[] m_replacedNames;

	private void Awake()
	{
		// The prefab arrays are captured when Awake runs, but the iterator body runs only when the
		// loading manager steps it.
		Singleton<LoadingManager>.instance.QueueLoadingAction(InitializePrefabs(base.gameObject.name, m_prefabs, m_replacedNames));
	}

	private void OnDestroy()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(base.gameObject.name);
		PrefabCollection<TreeInfo>.DestroyPrefabs(base.gameObject.name, m_prefabs, m_replacedNames);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
	}

	private static IEnumerator InitializePrefabs(string name, TreeInfo[] prefabs, string[] replaces)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(name);
		PrefabCollection<TreeInfo>.InitializePrefabs(name, prefabs, replaces);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		// Yielding once makes the whole registration a single loading step.
		yield return 0;
	}
}
