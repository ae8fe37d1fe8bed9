/*
 * Holds the terrain and water look settings as inspector fields and publishes them to shaders as
 * global values. In play mode, Awake queues a loading coroutine that first replaces textures,
 * tilings, colours and decoration switches with values from the current map theme, then pushes
 * everything to shaders, then passes this component to TerrainManager. Outside play mode, only the
 * shader globals are set, from the inspector values. In play mode, OnDestroy passes the component
 * back to TerrainManager inside a profiler section. The theme override must run before the shader
 * push, or shaders would receive the default values.
 */
using System.Collections;
using ColossalFramework;
using ColossalFramework.Packaging;
using UnityEngine;

/// <summary>
/// ExecuteInEditMode makes Awake and OnDestroy run in the editor too, which is why both branch on
/// Application.isPlaying.
/// </summary>
[ExecuteInEditMode]
public class TerrainProperties : MonoBehaviour
{
	public Shader m_terrainShader;
	public Shader m_topographyShader;
	public Shader m_decorationShader;
	public Shader m_decoRenderShader;
	public Shader m_waterShader;
	public Shader m_waterTransparentShader;
	public DecorationInfo[] m_grassDecorations;
	public DecorationInfo[] m_fertileDecorations;
	public DecorationInfo[] m_cliffDecorations;
	public Texture2D m_grassDiffuse;
	public Texture2D m_ruinedDiffuse;
	public Texture2D m_pavementDiffuse;
	public Texture2D m_gravelDiffuse;
	public Texture2D m_cliffDiffuse;
	public Texture2D m_oreDiffuse;
	public Texture2D m_oilDiffuse;
	public Texture2D m_sandDiffuse;
	public Texture2D m_cliffSandNormal;
	public Texture2D m_waterNormal;
	public Texture2D m_waterFoam;
	public Texture2D m_waterArrow;
	public bool m_useGrassDecorations = true;
	public bool m_useFertileDecorations = true;
	public bool m_useCliffDecorations = true;
	public Color m_waterColorClean = new Color(0.2f, 0.3f, 0.4f);
	public Color m_waterColorDirty = new Color(0.6f, 0.5f, 0.3f);
	public Color m_waterColorUnder = new Color(0.55f, 0.45f, 0.4f);
	/// <summary>
	/// Not sent as its own global; it becomes the alpha channel of _WaterColorClean.
	/// </summary>
	public float m_waterRainFoam = 0.5f;
	public Vector3 m_grassPollutionColorOffset = new Vector3(0.03f, 0.015f, 0.04f);
	public Vector3 m_grassFieldColorOffset = new Vector3(0.04f, 0f, 0f);
	public Vector3 m_grassFertilityColorOffset = new Vector3(0.02f, 0.02f, 0.01f);
	public Vector3 m_grassForestColorOffset = new Vector3(-0.015f, -0.025f, -0.007f);
	/// <summary>
	/// Tilings are packed four to a vector: pavement, ruined, sand and cliff go into
	/// _TerrainTextureTiling1, and grass, gravel, ore and oil go into _TerrainTextureTiling2.
	/// </summary>
	public float m_pavementTiling = 0.061f;
	public float m_ruinedTiling = 0.033f;
	public float m_sandTiling = 0.014f;
	public float m_cliffTiling = 0.005f;
	public float m_grassTiling = 0.029f;
	public float m_gravelTiling = 0.06f;
	public float m_oreTiling = 0.031f;
	public float m_oilTiling = 0.032f;
	public float m_cliffSandNormalTiling = 0.014f;
	public Color m_brushColor1 = new Color(1f, 1f, 0.25f, 0.25f);
	public Color m_brushColor2 = new Color(1f, 0f, 0f, 0.25f);
	public int m_dirtPrice = 10;

	/// <summary>
	/// Forces repeat wrapping, trilinear filtering and anisotropy level 4, so textures instantiated
	/// from a theme sample the same way whatever settings they came with. The texture must not be
	/// null.
	/// </summary>
	public static void EnsureTextureSettings(Texture2D texture)
	{
		texture.wrapMode = TextureWrapMode.Repeat;
		texture.filterMode = FilterMode.Trilinear;
		texture.anisoLevel = 4;
	}

	/// <summary>
	/// Does nothing when there is no theme metadata. Each texture is replaced only when the theme
	/// supplies that asset, so absent assets keep the inspector value. Tilings, colour offsets,
	/// water colours and decoration flags are copied unconditionally, so any theme overrides all of
	/// them.
	/// </summary>
	private void OverrideFromMapTheme()
	{
		MapThemeMetaData mapThemeMetaData = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData;
		if (mapThemeMetaData != null)
		{
			if (mapThemeMetaData.grassDiffuseAsset != null)
			{
				m_grassDiffuse = mapThemeMetaData.grassDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_grassDiffuse);
			}
			if (mapThemeMetaData.ruinedDiffuseAsset != null)
			{
				m_ruinedDiffuse = mapThemeMetaData.ruinedDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_ruinedDiffuse);
			}
			if (mapThemeMetaData.pavementDiffuseAsset != null)
			{
				m_pavementDiffuse = mapThemeMetaData.pavementDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_pavementDiffuse);
			}
			if (mapThemeMetaData.gravelDiffuseAsset != null)
			{
				m_gravelDiffuse = mapThemeMetaData.gravelDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_gravelDiffuse);
			}
			if (mapThemeMetaData.cliffDiffuseAsset != null)
			{
				m_cliffDiffuse = mapThemeMetaData.cliffDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_cliffDiffuse);
			}
			if (mapThemeMetaData.sandDiffuseAsset != null)
			{
				m_sandDiffuse = mapThemeMetaData.sandDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_sandDiffuse);
			}
			if (mapThemeMetaData.oilDiffuseAsset != null)
			{
				m_oilDiffuse = mapThemeMetaData.oilDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_oilDiffuse);
			}
			if (mapThemeMetaData.oreDiffuseAsset != null)
			{
				m_oreDiffuse = mapThemeMetaData.oreDiffuseAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_oreDiffuse);
			}
			if (mapThemeMetaData.cliffSandNormalAsset != null)
			{
				m_cliffSandNormal = mapThemeMetaData.cliffSandNormalAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_cliffSandNormal);
			}
			m_grassTiling = mapThemeMetaData.grassTiling;
			m_ruinedTiling = mapThemeMetaData.ruinedTiling;
			m_pavementTiling = mapThemeMetaData.pavementTiling;
			m_gravelTiling = mapThemeMetaData.gravelTiling;
			// The theme's cliff and sand tilings carry a Diffuse suffix, but they feed the plain
			// tiling fields.
			m_cliffTiling = mapThemeMetaData.cliffDiffuseTiling;
			m_sandTiling = mapThemeMetaData.sandDiffuseTiling;
			m_oilTiling = mapThemeMetaData.oilTiling;
			m_oreTiling = mapThemeMetaData.oreTiling;
			m_cliffSandNormalTiling = mapThemeMetaData.cliffSandNormalTiling;
			m_grassPollutionColorOffset = mapThemeMetaData.grassPollutionColorOffset;
			m_grassFieldColorOffset = mapThemeMetaData.grassFieldColorOffset;
			m_grassFertilityColorOffset = mapThemeMetaData.grassFertilityColorOffset;
			m_grassForestColorOffset = mapThemeMetaData.grassForestColorOffset;
			if (mapThemeMetaData.waterFoamAsset != null)
			{
				m_waterFoam = mapThemeMetaData.waterFoamAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_waterFoam);
			}
			if (mapThemeMetaData.waterNormalAsset != null)
			{
				m_waterNormal = mapThemeMetaData.waterNormalAsset.Instantiate<Texture2D>();
				EnsureTextureSettings(m_waterNormal);
			}
			m_waterColorClean = mapThemeMetaData.waterClean;
			m_waterColorDirty = mapThemeMetaData.waterDirty;
			m_waterColorUnder = mapThemeMetaData.waterUnder;
			m_useGrassDecorations = mapThemeMetaData.grassDetailEnabled;
			m_useFertileDecorations = mapThemeMetaData.fertileDetailEnabled;
			// The theme's rock detail switch controls the cliff decorations.
			m_useCliffDecorations = mapThemeMetaData.rocksDetailEnabled;
		}
	}

	/// <summary>
	/// LoadingManager steps this coroutine. All the work happens on the first step, then it yields
	/// once to hand control back to the loading queue. TerrainManager is called last so that it
	/// sees the theme-adjusted values.
	/// </summary>
	private IEnumerator InitializeProperties()
	{
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("TerrainProperties");
		OverrideFromMapTheme();
		InitializeShaderProperties();
		Singleton<TerrainManager>.instance.InitializeProperties(this);
		Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		yield return 0;
	}

	public void InitializeShaderProperties()
	{
		Shader.SetGlobalTexture("_TerrainGrassDiffuse", m_grassDiffuse);
		Shader.SetGlobalTexture("_TerrainRuinedDiffuse", m_ruinedDiffuse);
		Shader.SetGlobalTexture("_TerrainPavementDiffuse", m_pavementDiffuse);
		Shader.SetGlobalTexture("_TerrainGravelDiffuse", m_gravelDiffuse);
		Shader.SetGlobalTexture("_TerrainCliffDiffuse", m_cliffDiffuse);
		Shader.SetGlobalTexture("_TerrainOreDiffuse", m_oreDiffuse);
		Shader.SetGlobalTexture("_TerrainOilDiffuse", m_oilDiffuse);
		Shader.SetGlobalTexture("_TerrainSandDiffuse", m_sandDiffuse);
		Shader.SetGlobalTexture("_TerrainCliffSandNormal", m_cliffSandNormal);
		Shader.SetGlobalTexture("_WaterNormal", m_waterNormal);
		Shader.SetGlobalTexture("_WaterFoam", m_waterFoam);
		Shader.SetGlobalTexture("_WaterArrow", m_waterArrow);
		// With the defaults, the clean water colour becomes (0.2, 0.3, 0.4, 0.5): the rain foam
		// amount rides in alpha, and the colour's own alpha is dropped.
		Shader.SetGlobalColor("_WaterColorClean", new Color(m_waterColorClean.r, m_waterColorClean.g, m_waterColorClean.b, m_waterRainFoam));
		Shader.SetGlobalColor("_WaterColorDirty", m_waterColorDirty);
		Shader.SetGlobalColor("_WaterColorUnder", m_waterColorUnder);
		// The w component carries the cliff-sand normal tiling. With the defaults this gives
		// (0.03, 0.015, 0.04, 0.014).
		Shader.SetGlobalVector("_GrassPollutionColorOffset", new Vector4(m_grassPollutionColorOffset.x, m_grassPollutionColorOffset.y, m_grassPollutionColorOffset.z, m_cliffSandNormalTiling));
		// Passing a Vector3 converts it to a Vector4 with w set to 0.
		Shader.SetGlobalVector("_GrassFieldColorOffset", m_grassFieldColorOffset);
		Shader.SetGlobalVector("_GrassFertilityColorOffset", m_grassFertilityColorOffset);
		Shader.SetGlobalVector("_GrassForestColorOffset", m_grassForestColorOffset);
		// With the defaults this is (0.061, 0.033, 0.014, 0.005), and the next vector is (0.029,
		// 0.06, 0.031, 0.032).
		Shader.SetGlobalVector("_TerrainTextureTiling1", new Vector4(m_pavementTiling, m_ruinedTiling, m_sandTiling, m_cliffTiling));
		Shader.SetGlobalVector("_TerrainTextureTiling2", new Vector4(m_grassTiling, m_gravelTiling, m_oreTiling, m_oilTiling));
		Shader.SetGlobalColor("_TerrainBrushColor1", m_brushColor1);
		Shader.SetGlobalColor("_TerrainBrushColor2", m_brushColor2);
	}

	/// <summary>
	/// In play mode the setup waits on the loading queue, because it reads SimulationManager's map
	/// theme and registers with TerrainManager. In the editor, only the inspector values reach
	/// shaders, with no theme or manager involved.
	/// </summary>
	private void Awake()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.QueueLoadingAction(InitializeProperties());
		}
		else
		{
			InitializeShaderProperties();
		}
	}

	/// <summary>
	/// Mirrors the TerrainManager registration done in InitializeProperties. It is skipped in the
	/// editor, matching Awake, which never registers there.
	/// </summary>
	private void OnDestroy()
	{
		if (Application.isPlaying)
		{
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("TerrainProperties");
			Singleton<TerrainManager>.instance.DestroyProperties(this);
			Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
		}
	}
}
