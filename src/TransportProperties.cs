using System.Collections;
using ColossalFramework;
using UnityEngine;

// The line colours of the transport types, indexed by TransportInfo.TransportType. The component
// also runs in the editor, so Awake and OnDestroy hand it to the TransportManager only while the
// game is playing.
[ExecuteInEditMode]
public class TransportProperties : MonoBehaviour
{
	public Color[] m_transportColors;

	// Colours for lines that are not in service.
	public Color[] m_inactiveColors;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("TransportProperties");
		Singleton<TransportManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("TransportProperties");
			Singleton<TransportManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
