/*
 * Registers its inspector-assigned disaster prefabs with the shared prefab collection during
 * loading and removes them when destroyed, labelled by the object's name.
 */
using System.Collections;
using ColossalFramework;
using UnityEngine;

public class DisasterCollection : MonoBehaviour
{
	private void Awake()
	{
		Singleton<LoadingManager>.instance.QueueLoadingAction(DisasterCollection.InitializePrefabs(base.gameObject.name, this.m_prefabs, this.m_replacedNames));
	}

	private void OnDestroy()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(base.gameObject.name);
		PrefabCollection<DisasterInfo>.DestroyPrefabs(base.gameObject.name, this.m_prefabs, this.m_replacedNames);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
	}

	/// <summary>
	/// Queued as a loading action from Awake; all prefab work happens before the single yield,
	/// wrapped in a profiler section.
	/// </summary>
	private static IEnumerator InitializePrefabs(string name, DisasterInfo[] prefabs, string[] replaces)
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading(name);
		PrefabCollection<DisasterInfo>.InitializePrefabs(name, prefabs, replaces);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
		yield break;
	}

	public DisasterInfo[] m_prefabs;

	public string[] m_replacedNames;
}
