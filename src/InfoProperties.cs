using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// The colours of the info views: one ModeProperties per info mode, indexed by the mode. The
// component also runs in the editor, so Awake and OnDestroy hand it to the InfoManager only while
// the game is playing.
[ExecuteInEditMode]
public class InfoProperties : MonoBehaviour
{
	// The colours of one info mode.
	[Serializable]
	public class ModeProperties
	{
		public Color m_activeColor;

		public Color m_activeColorB;

		public Color m_inactiveColor;

		public Color m_negativeColor;

		public Color m_targetColor;
	}

	public ModeProperties[] m_modeProperties;

	public Color m_neutralColor;

	public Color[] m_routeColors;

	public Color m_ambientColor;

	public Color m_lightColor;

	public float m_lightIntensity = 1f;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("InfoProperties");
		Singleton<InfoManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("InfoProperties");
			Singleton<InfoManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
