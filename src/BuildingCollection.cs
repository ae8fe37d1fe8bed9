/*
 * Registers a set of building prefabs under this object's name: Awake queues a loading coroutine
 * that initializes them inside profiler timing, and OnDestroy destroys the same prefabs under that
 * name.
 */
using System.Collections;
using ColossalFramework;
using UnityEngine;

public class BuildingCollection : MonoBehaviour
{
    public BuildingInfo[] m_prefabs;

    public string[] m_replacedNames;

    private void Awake()
    {
        // The iterator's body does not run until the coroutine is enumerated, so initialization
        // happens when the loading manager steps this queued action, not during Awake.
        Singleton<LoadingManager>.instance.QueueLoadingAction(InitializePrefabs(base.gameObject.name, m_prefabs, m_replacedNames));
    }

    private void OnDestroy()
    {
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(base.gameObject.name);
        PrefabCollection<BuildingInfo>.DestroyPrefabs(base.gameObject.name, m_prefabs, m_replacedNames);
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
    }

    private static IEnumerator InitializePrefabs(string name, BuildingInfo[] prefabs, string[] replaces)
    {
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(name);
        PrefabCollection<BuildingInfo>.InitializePrefabs(name, prefabs, replaces);
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
        yield return 0;
    }
}
