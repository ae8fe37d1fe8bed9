/*
 * Holds the shared building textures, effects, sounds, highlight material and city name groups for
 * the building system. ExecuteInEditMode makes Awake run in the editor as well as in play mode. In
 * play mode, Awake queues InitializeProperties on the loading manager. That coroutine first
 * replaces textures with any the map theme supplies, then publishes the textures as global shader
 * textures, and then registers this object with BuildingManager. In the editor only the shader
 * globals are set. In play mode, OnDestroy unregisters the object through DestroyProperties.
 */
using System.Runtime.CompilerServices;
using ColossalFramework;
using ColossalFramework.Packaging;
using ColossalFramework.Plugins;
using UnityEngine;

[ExecuteInEditMode]
public class BuildingProperties : MonoBehaviour
{
    protected virtual void Awake()
    {
        // In play mode the setup is deferred to the loading queue, while in the editor the shader
        // globals are set at once so the textures show without loading.
        if (Application.isPlaying)
        {
            Singleton<LoadingManager>.instance.QueueLoadingAction(this.InitializeProperties());
            return;
        }
        this.InitializeShaderProperties();
    }

    /// <summary>
    /// Clamp with point filtering keeps palette lookups from blending neighbouring entries or
    /// wrapping past the texture edges.
    /// </summary>
    public static void EnsurePaletteSettings(Texture texture)
    {
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.filterMode = FilterMode.Point;
    }

    /// <summary>
    /// Used for tiling surface textures: repeat wrapping, trilinear filtering and anisotropy level
    /// 4.
    /// </summary>
    public static void EnsureTextureSettings(Texture texture)
    {
        texture.wrapMode = TextureWrapMode.Repeat;
        texture.filterMode = FilterMode.Trilinear;
        texture.anisoLevel = 4;
    }

    /// <summary>
    /// Each themed texture is handled on its own. A texture the theme lacks keeps the value set on
    /// this component.
    /// </summary>
    private void OverrideFromMapTheme()
    {
        MapThemeMetaData mapThemeMetaData = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData;
        if (mapThemeMetaData != null)
        {
            if (mapThemeMetaData.buildingFloorDiffuse != null)
            {
                this.m_floorDiffuse = 
                    (Texture2D) mapThemeMetaData.buildingFloorDiffuse.Instantiate<Texture2D>();
                BuildingProperties.EnsureTextureSettings(this.m_floorDiffuse);
            }
            if (mapThemeMetaData.buildingBaseDiffuse != null)
            {
                this.m_baseDiffuse = 
                    (Texture2D) mapThemeMetaData.buildingBaseDiffuse.Instantiate<Texture2D>();
                BuildingProperties.EnsureTextureSettings(this.m_baseDiffuse);
            }
            if (mapThemeMetaData.buildingBaseNormal != null)
            {
                this.m_baseNormal = 
                    (Texture2D) mapThemeMetaData.buildingBaseNormal.Instantiate<Texture2D>();
                BuildingProperties.EnsureTextureSettings(this.m_baseNormal);
            }
            if (mapThemeMetaData.buildingBurntDiffuse != null)
            {
                this.m_burnedDiffuse = 
                    (Texture2D) mapThemeMetaData.buildingBurntDiffuse.Instantiate<Texture2D>();
                BuildingProperties.EnsureTextureSettings(this.m_burnedDiffuse);
            }
            if (mapThemeMetaData.buildingAbandonedDiffuse != null)
            {
                this.m_abandonedDiffuse = 
                    (Texture2D) mapThemeMetaData.buildingAbandonedDiffuse.Instantiate<Texture2D>();
                BuildingProperties.EnsureTextureSettings(this.m_abandonedDiffuse);
            }
            if (mapThemeMetaData.lightColorPalette != null)
            {
                // The palette gets palette settings, not surface-texture settings, so its entries
                // stay distinct.
                this.m_lightColorPalette = 
                    (Texture2D) mapThemeMetaData.lightColorPalette.Instantiate<Texture2D>();
                BuildingProperties.EnsurePaletteSettings(this.m_lightColorPalette);
            }
        }
    }

    private System.Collections.IEnumerator InitializeProperties()
    {
        LoadingManager.instance.m_loadingProfilerMain.BeginLoading("BuildingProperties");
        // Order matters here. The theme override must run before the shader globals are set so
        // they pick up themed textures, and both must run before BuildingManager receives this
        // object.
        this.OverrideFromMapTheme();
        this.InitializeShaderProperties();
        Singleton<BuildingManager>.instance.InitializeProperties(this);
        LoadingManager.instance.m_loadingProfilerMain.EndLoading();
        // Yields once after all the work is done, and the coroutine ends on its next step.
        yield return 0;
        yield break;
    }

    public void InitializeShaderProperties()
    {
        Shader.SetGlobalTexture("_BuildingBaseDiffuse", this.m_baseDiffuse);
        Shader.SetGlobalTexture("_BuildingBaseNormal", this.m_baseNormal);
        Shader.SetGlobalTexture("_BuildingFloorDiffuse", this.m_floorDiffuse);
        Shader.SetGlobalTexture("_BuildingBurnedDiffuse", this.m_burnedDiffuse);
        Shader.SetGlobalTexture("_BuildingAbandonedDiffuse", this.m_abandonedDiffuse);
        Shader.SetGlobalTexture("_BuildingLightColorPalette", this.m_lightColorPalette);
        // Snow is switched off globally every time the textures are published.
        Shader.DisableKeyword("SNOW_ON");
    }

    protected virtual void OnDestroy()
    {
        if (Application.isPlaying)
        {
            LoadingManager.instance.m_loadingProfilerMain.BeginLoading("BuildingProperties");
            Singleton<BuildingManager>.instance.DestroyProperties(this);
            LoadingManager.instance.m_loadingProfilerMain.EndLoading();
        }
    }

    public Texture m_baseDiffuse;

    public Texture m_baseNormal;

    public Texture m_floorDiffuse;

    public Texture m_burnedDiffuse;

    public Texture m_abandonedDiffuse;

    public Texture m_lightColorPalette;

    /// <summary>
    /// Default colour for burned buildings, a dark grey-brown at RGB (0.39, 0.37, 0.35).
    /// </summary>
    public Color m_burnedColor = new Color(0.39f, 0.37f, 0.35f);

    public EffectInfo m_placementEffect;

    public EffectInfo m_bulldozeEffect;

    public EffectInfo m_levelupEffect;

    public EffectInfo m_fireEffect;

    public EffectInfo m_collapseEffect;

    public EffectInfo m_collapseFloodedEffect;

    public Material m_highlightMaterial;

    public AudioInfo[] m_serviceSounds;

    public AudioInfo[] m_subServiceSounds;

    public AudioInfo m_fireSound;

    public CityNameGroups m_cityNameGroups;
}
