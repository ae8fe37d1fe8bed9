using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// The look of the rendered world: the sun, the fog and haze, the shaders of the render group layers
// and the colour correction. The component also runs in the editor, so Awake and OnDestroy hand it
// to the RenderManager only while the game is playing.
[ExecuteInEditMode]
public class RenderProperties : MonoBehaviour
{
	public Transform m_sun;

	public Shader[] m_groupLayerShaders;

	public Texture3DWrapper m_ColorCorrectionLUT;

	public float m_fogHeight;

	public float m_edgeFogDistance;

	public bool m_useVolumeFog;

	public Color m_volumeFogColor;

	public float m_volumeFogDensity;

	public float m_volumeFogStart;

	public float m_volumeFogDistance;

	public Color m_pollutionFogColor;

	public float m_pollutionFogIntensity;

	public float m_pollutionFogIntensityWater;

	public Color m_inscatteringColor;

	public float m_inscatteringExponent;

	public float m_inscatteringIntensity;

	public float m_inscatteringStartDistance;

	public float m_inscatteringTransitionSoftness = 1f;

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("RenderProperties");
		Singleton<RenderManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("RenderProperties");
			Singleton<RenderManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
