using System.Collections;
using ColossalFramework;
using UnityEngine;

// The effect settings of a level. The component also runs in the editor, so Awake and OnDestroy
// hand it to the EffectManager only while the game is playing.
[ExecuteInEditMode]
public class EffectProperties : MonoBehaviour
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
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("EffectProperties");
		Singleton<EffectManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("EffectProperties");
			Singleton<EffectManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
