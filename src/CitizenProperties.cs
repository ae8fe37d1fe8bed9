using System.Collections;
using ColossalFramework;
using UnityEngine;

// The citizen settings of a level. The component also runs in the editor, so Awake and OnDestroy
// hand it to the CitizenManager only while the game is playing.
[ExecuteInEditMode]
public class CitizenProperties : MonoBehaviour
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
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("CitizenProperties");
		Singleton<CitizenManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("CitizenProperties");
			Singleton<CitizenManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
