using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// The colours of the natural resources, indexed by resource. The component also runs in the editor,
// so Awake and OnDestroy hand it to the NaturalResourceManager only while the game is playing.
[ExecuteInEditMode]
public class NaturalResourceProperties : MonoBehaviour
{
	public Color[] m_resourceColors;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("NaturalResourceProperties");
		Singleton<NaturalResourceManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("NaturalResourceProperties");
			Singleton<NaturalResourceManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
