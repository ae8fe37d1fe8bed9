using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// The zone colours (indexed by ItemClass.Zone) and the shader the zone grid is drawn with. The
// component also runs in the editor, so Awake and OnDestroy hand it to the ZoneManager only while
// the game is playing.
[ExecuteInEditMode]
public class ZoneProperties : MonoBehaviour
{
	public Color[] m_zoneColors;

	public Shader m_zoneShader;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("ZoneProperties");
		Singleton<ZoneManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("ZoneProperties");
			Singleton<ZoneManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
