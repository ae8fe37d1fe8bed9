/*
 * Scene component holding weather settings: temperature ranges, probabilities for rain, fog,
 * clouds, rainbows and northern lights, and the lightning material, sound and wind zone. In play
 * mode Awake queues InitializeProperties with the LoadingManager. That coroutine overwrites most
 * defaults from the current map theme, builds the lightning mesh, and then hands the component to
 * WeatherManager, yielding between steps. OnDestroy removes it from WeatherManager and destroys
 * the generated mesh.
 */
using System;
using System.Collections;
using ColossalFramework;
using UnityEngine;

public class WeatherProperties : MonoBehaviour
{
    public Material m_lightningMaterial;

    /// <summary>
    /// Built at load time by GenerateLightningMesh and not serialized with the component.
    /// </summary>
    [NonSerialized]
    public Mesh m_lightningMesh;

    public AudioInfo m_lightningSound;

    public Transform m_windZone;

    public bool m_rainIsSnow;

    public int m_northernLightsProbability;

    /// <summary>
    /// Each min/max temperature pair below can be replaced by the map theme.
    /// </summary>
    public float m_minTemperatureDay = 15f;

    public float m_maxTemperatureDay = 30f;

    public float m_minTemperatureNight = 1f;

    public float m_maxTemperatureNight = 16f;

    public float m_minTemperatureRain = 5f;

    public float m_maxTemperatureRain = 15f;

    public float m_minTemperatureFog = 5f;

    public float m_maxTemperatureFog = 15f;

    public int m_rainProbabilityDay = 15;

    public int m_rainProbabilityNight = 20;

    public int m_fogProbabilityDay = 15;

    public int m_fogProbabilityNight = 20;

    /// <summary>
    /// The cloud and rainbow probabilities are not touched by OverrideFromMapTheme.
    /// </summary>
    public int m_cloudProbabilityDay = 10;

    public int m_cloudProbabilityNight = 10;

    public int m_rainbowProbability = 100;

    private void Awake()
    {
        // Outside play mode no loading action is queued, so the map theme, mesh and WeatherManager
        // registration never happen.
        if (Application.isPlaying)
        {
            LoadingManager instance = Singleton<LoadingManager>.instance;
            instance.QueueLoadingAction(InitializeProperties());
        }
    }

    /// <summary>
    /// Copies values only when the simulation has map theme metadata. Cloud and rainbow
    /// probabilities and m_rainIsSnow keep their own values.
    /// </summary>
    private void OverrideFromMapTheme()
    {
        MapThemeMetaData mapThemeMetaData = Singleton<SimulationManager>.instance.m_metaData.m_MapThemeMetaData;
        if (mapThemeMetaData != null)
        {
            m_minTemperatureDay = mapThemeMetaData.minTemperatureDay;
            m_maxTemperatureDay = mapThemeMetaData.maxTemperatureDay;
            m_minTemperatureNight = mapThemeMetaData.minTemperatureNight;
            m_maxTemperatureNight = mapThemeMetaData.maxTemperatureNight;
            m_minTemperatureRain = mapThemeMetaData.minTemperatureRain;
            m_maxTemperatureRain = mapThemeMetaData.maxTemperatureRain;
            m_minTemperatureFog = mapThemeMetaData.minTemperatureFog;
            m_maxTemperatureFog = mapThemeMetaData.maxTemperatureFog;
            m_rainProbabilityDay = mapThemeMetaData.rainProbabilityDay;
            m_rainProbabilityNight = mapThemeMetaData.rainProbabilityNight;
            m_fogProbabilityDay = mapThemeMetaData.fogProbabilityDay;
            m_fogProbabilityNight = mapThemeMetaData.fogProbabilityNight;
            m_northernLightsProbability = mapThemeMetaData.northernLightsProbability;
        }
    }

    private IEnumerator InitializeProperties()
    {
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("WeatherProperties");
        // The theme override comes before WeatherManager.InitializeProperties, so the manager
        // receives the theme values.
        OverrideFromMapTheme();
        yield return 0;
        // The mesh is built only when a material exists and no mesh is present yet.
        if (m_lightningMesh == null && m_lightningMaterial != null)
        {
            m_lightningMesh = GenerateLightningMesh();
        }
        yield return 0;
        Singleton<WeatherManager>.instance.InitializeProperties(this);
        Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
        yield return 0;
    }

    /// <summary>
    /// Four levels; each level halves the segment count and the height and triples the branch
    /// count. Quads: 200·1 + 100·3 + 50·9 + 25·27 = 1625, giving 6500 vertices and 9750 triangle
    /// indices.
    /// </summary>
    private Mesh GenerateLightningMesh()
    {
        int baseSegments = 200;
        int levels = 4;
        float height = 5000f;
        int quadCount = 0;
        int segments = baseSegments;
        int branches = 1;
        for (int i = 0; i < levels; i++)
        {
            quadCount += segments * branches;
            segments /= 2;
            branches *= 3;
        }
        Vector3[] vertices = new Vector3[quadCount * 4];
        Vector2[] uvs = new Vector2[quadCount * 4];
        int[] triangles = new int[quadCount * 6];
        int vertexIndex = 0;
        int triangleIndex = 0;
        segments = baseSegments;
        branches = 1;
        float heightOffset = 0f;
        for (int j = 0; j < levels; j++)
        {
            for (int k = 0; k < branches; k++)
            {
                for (int l = 0; l < segments; l++)
                {
                    // Each level spans its height from heightOffset. Level 0 covers 0 to 5000,
                    // level 1 starts at 2500, level 2 at 3750 and level 3 at 4375, and every level
                    // ends at 5000.
                    float y = l / (float)segments;
                    y *= height;
                    y += heightOffset;
                    // The quad lies flat at height y, centred on (j, k) with corners at ±1. The
                    // UVs mark each corner as ±1.
                    vertices[vertexIndex] = new Vector3(j - 1f, y, k - 1f);
                    uvs[vertexIndex] = new Vector2(-1f, -1f);
                    vertexIndex++;
                    vertices[vertexIndex] = new Vector3(j - 1f, y, k + 1f);
                    uvs[vertexIndex] = new Vector2(-1f, 1f);
                    vertexIndex++;
                    vertices[vertexIndex] = new Vector3(j + 1f, y, k + 1f);
                    uvs[vertexIndex] = new Vector2(1f, 1f);
                    vertexIndex++;
                    vertices[vertexIndex] = new Vector3(j + 1f, y, k - 1f);
                    uvs[vertexIndex] = new Vector2(1f, -1f);
                    vertexIndex++;
                    // Two triangles per quad, from corners (0,1,3) and (3,1,2).
                    triangles[triangleIndex++] = vertexIndex - 4;
                    triangles[triangleIndex++] = vertexIndex - 3;
                    triangles[triangleIndex++] = vertexIndex - 1;
                    triangles[triangleIndex++] = vertexIndex - 1;
                    triangles[triangleIndex++] = vertexIndex - 3;
                    triangles[triangleIndex++] = vertexIndex - 2;
                }
            }
            segments /= 2;
            height /= 2f;
            branches *= 3;
            heightOffset += height;
        }
        return new Mesh
        {
            vertices = vertices,
            uv = uvs,
            triangles = triangles,
            bounds = new Bounds(new Vector3(0f, 2500f, 0f), new Vector3(2000f, 5000f, 2000f))
        };
    }

    private void OnDestroy()
    {
        // Registration with WeatherManager is undone only in play mode; the generated mesh is
        // destroyed in either case.
        if (Application.isPlaying)
        {
            Singleton<LoadingManager>.instance.m_loadingProfilerMain.BeginLoading("WeatherProperties");
            Singleton<WeatherManager>.instance.DestroyProperties(this);
            Singleton<LoadingManager>.instance.m_loadingProfilerMain.EndLoading();
        }
        if (m_lightningMesh != null)
        {
            Destroy(m_lightningMesh);
            m_lightningMesh = null;
        }
    }
}
