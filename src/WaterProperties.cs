using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// The water's settings. The component also runs in the editor, so Awake and OnDestroy hand it to
// the WaterManager only while the game is playing.
[ExecuteInEditMode]
public class WaterProperties : MonoBehaviour
{

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("WaterProperties");
		Singleton<WaterManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("WaterProperties");
			Singleton<WaterManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
