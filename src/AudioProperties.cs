using System.Collections;
using ColossalFramework;
using UnityEngine;

// The audio settings of a level. The component also runs in the editor, so Awake and OnDestroy hand
// it to the AudioManager only while the game is playing.
[ExecuteInEditMode]
public class AudioProperties : MonoBehaviour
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
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("AudioProperties");
		Singleton<AudioManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("AudioProperties");
			Singleton<AudioManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
