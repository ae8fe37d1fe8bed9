/*
 * Registers this component with the electricity manager on Awake and unregisters it on destroy,
 * only while the application is playing, with each call bracketed by a main loading profiler
 * section.
 */
using ColossalFramework;
using UnityEngine;

public class ElectricityProperties : MonoBehaviour
{
	private void Awake()
	{
		if (Application.isPlaying)
		{
			// The Begin and End calls wrap the manager call so its time is recorded under this
			// name.
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("ElectricityProperties");
			Singleton<ElectricityManager>.instance.InitializeProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
	
	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("ElectricityProperties");
			Singleton<ElectricityManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
