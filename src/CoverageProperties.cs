using System.Collections;
using ColossalFramework;
using UnityEngine;

// The colours of the service coverage overlay. The component also runs in the editor, so Awake and
// OnDestroy hand it to the CoverageManager only while the game is playing.
[ExecuteInEditMode]
public class CoverageProperties : MonoBehaviour
{
	public Color m_goodCoverage = new Color(0f, 1f, 0f, 1f);

	public Color m_badCoverage = new Color(1f, 0f, 0f, 1f);

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("CoverageProperties");
		Singleton<CoverageManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("CoverageProperties");
			Singleton<CoverageManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
