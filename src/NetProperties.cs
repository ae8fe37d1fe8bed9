using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

// The nets' settings: the road textures, which a map theme can replace. The component also runs in
// the editor, so Awake and OnDestroy hand it to the NetManager only while the game is playing.
[ExecuteInEditMode]
public class NetProperties : MonoBehaviour
{
	public Texture m_upwardDiffuse;

	public Texture m_downwardDiffuse;

	// A map theme's road textures replace the defaults; copies are made so the theme asset keeps
	// its own sampler settings.
	private void OverrideFromMapTheme()
	{
		MapThemeMetaData mapThemeMetaData = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData;
		if (mapThemeMetaData != null)
		{
			if (mapThemeMetaData.upwardRoadDiffuse != null)
			{
				m_upwardDiffuse = mapThemeMetaData.upwardRoadDiffuse.Instantiate<Texture2D>();
				EnsureTextureSettings(m_upwardDiffuse);
			}
			if (mapThemeMetaData.downwardRoadDiffuse != null)
			{
				m_downwardDiffuse = mapThemeMetaData.downwardRoadDiffuse.Instantiate<Texture2D>();
				EnsureTextureSettings(m_downwardDiffuse);
			}
		}
	}

	public static void EnsureTextureSettings(Texture texture)
	{
		texture.wrapMode = TextureWrapMode.Repeat;
		texture.filterMode = FilterMode.Trilinear;
		texture.anisoLevel = 4;
	}

	public void InitializeShaderProperties()
	{
		Shader.SetGlobalTexture("_RoadUpwardDiffuse", m_upwardDiffuse);
		Shader.SetGlobalTexture("_RoadDownwardDiffuse", m_downwardDiffuse);
	}

	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
	}

	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("NetProperties");
		OverrideFromMapTheme();
		InitializeShaderProperties();
		Singleton<NetManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("NetProperties");
			Singleton<NetManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
