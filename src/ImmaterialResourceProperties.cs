/*
 * Registers this component with the immaterial resource manager through a queued loading action in
 * play mode, and unregisters it on destruction, each timed by the loading profiler.
 */
using UnityEngine;
using ColossalFramework;
using System.Collections;
[ExecuteInEditMode]
public class ImmaterialResourceProperties : MonoBehaviour
{

	public Color[] m_resourceColors;
	void Awake()
	{
		// ExecuteInEditMode also runs Awake in the editor, so registration is limited to play
		// mode.
		if (Application.isPlaying)
		{
			LoadingManager.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	IEnumerator InitializeProperties()
	{
		LoadingManager.instance.m_loadingProfilerMain.BeginLoading("ImmaterialResourceProperties");
		Singleton<ImmaterialResourceManager>.instance.InitializeProperties(this);
		LoadingManager.instance.m_loadingProfilerMain.EndLoading();
		// A single yield ends the coroutine after one registration step.
		yield return 0;
	}

	void OnDestroy()
    {
		if (Application.isPlaying)
		{
			LoadingManager.instance.m_loadingProfilerMain.BeginLoading("ImmaterialResourceProperties");
			Singleton<ImmaterialResourceManager>.instance.DestroyProperties(this);
			LoadingManager.instance.m_loadingProfilerMain.EndLoading();
		}
    }
}
