/*
 * A scene component that hands itself to InstanceManager as its properties. On Awake it queues the
 * setup on the loading queue, and on OnDestroy it releases it, each timed by the main loading
 * profiler and only while the application is playing.
 */
using ColossalFramework;
using System.Collections;
using UnityEngine;

public class InstanceProperties : MonoBehaviour
{
	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	/// <summary>
	/// A loading coroutine: the setup runs on its first step, then it yields once.
	/// </summary>
	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("InstanceProperties");
		Singleton<InstanceManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("InstanceProperties");
			Singleton<InstanceManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
