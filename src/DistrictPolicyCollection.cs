/*
 * Registers the listed district policies with the DistrictManager during loading and removes them
 * when the object is destroyed. Awake queues a coroutine on the LoadingManager that loads each
 * policy in array order. OnDestroy unloads each policy directly and wraps that work in the loading
 * profiler's begin and end calls under the object's name.
 */
using System;
using System.Collections;
using UnityEngine;

public class DistrictPolicyCollection : MonoBehaviour
{
	public DistrictPolicies.Policies[] m_policies;
	[NonSerialized]
	public BuildingInfoSub[] m_subInfos;

	private void Awake()
	{
		LoadingManager.instance.QueueLoadingAction(InitializePolicies(name, this));
	}

	private void OnDestroy()
	{
		LoadingManager.instance.m_loadingProfilerMain.BeginLoading(name);
		DistrictManager instance = DistrictManager.instance;
		for (int i = 0; i < m_policies.Length; i++)
		{
			instance.UnloadPolicy(m_policies[i]);
		}
		LoadingManager.instance.m_loadingProfilerMain.EndLoading();
	}

	private static IEnumerator InitializePolicies(string name, DistrictPolicyCollection collection)
	{
		DistrictManager districtManager = DistrictManager.instance;
		for (int i = 0; i < collection.m_policies.Length; i++)
		{
			districtManager.LoadPolicy(collection.m_policies[i]);
		}
		// Every policy has already loaded by this point, so the coroutine finishes after this one
		// step.
		yield return 0;
	}
}
