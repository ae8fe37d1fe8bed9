/*
 * Hands this component's vehicle prefab array and replaced-name list, keyed by the GameObject's
 * name, to PrefabCollection<VehicleInfo> on a queued loading action. On destroy it passes the same
 * arrays to DestroyPrefabs, wrapping each step in a loading-profiler section.
 */
using ColossalFramework;
using System.Collections;
using UnityEngine;

public class VehicleCollection : MonoBehaviour
{
    private void Awake()
    {
        LoadingManager.instance.QueueLoadingAction(InitializePrefabs(gameObject.name, m_prefabs, m_replacedNames));
    }

    private void OnDestroy()
    {
        LoadingManager.instance.m_loadingProfilerMain.BeginLoading(gameObject.name);
        PrefabCollection<VehicleInfo>.DestroyPrefabs(gameObject.name, m_prefabs, m_replacedNames);
        LoadingManager.instance.m_loadingProfilerMain.EndLoading();
    }

    private static IEnumerator InitializePrefabs(string name, VehicleInfo[] prefabs, string[] replaces)
    {
        LoadingManager.instance.m_loadingProfilerMain.BeginLoading(name);
        PrefabCollection<VehicleInfo>.InitializePrefabs(name, prefabs, replaces);
        LoadingManager.instance.m_loadingProfilerMain.EndLoading();
        // The yield makes this method an iterator that the loading manager can queue; the
        // initialization runs on the first MoveNext, not when Awake calls it.
        yield return 0;
    }

    public VehicleInfo[] m_prefabs;

    public string[] m_replacedNames;
}
