/*
 * Image effect that draws fog over the opaque image: edge fog, optional volume fog noise, a
 * pollution tint and sun inscattering. When the RenderManager singleton exists, its
 * RenderProperties supply most values. Otherwise the component's own public fields are used. Each
 * OnRenderImage packs these values into shader vectors and computes world-space rays to the
 * far-plane corners. It advances a wind-driven noise offset that persists between frames, then
 * blits with the material created in OnEnable. OnDisable destroys that material.
 */
using ColossalFramework;
using UnityEngine;

[ExecuteInEditMode]
public class FogEffect : MonoBehaviour
{
    /// <summary>
    /// OnEnable builds a fresh material from this shader, so it must be assigned before the
    /// component is enabled.
    /// </summary>
    public Shader m_fogShader;

    public bool m_edgeFog = true;

    /// <summary>
    /// Used as the far-plane value, sent in w of the speed vector, only when there is no
    /// RenderManager.
    /// </summary>
    [Range(0, 3800)]
    public float m_edgeFogDistance = 0;

    public bool m_UseVolumeFog = false;

    public Texture3D m_3DNoiseTexture;

    public float m_FogHeight = 5000;

    public float m_NoiseContrast;

    public float m_NoiseGain = 1;

    public Color m_3DFogColor = Color.white;
    public float m_3DFogAmount = 1;

    public float m_3DFogStart;

    public float m_3DFogDistance = 10;

    public float m_3DNoiseStepSize = 4;

    /// <summary>
    /// Packed with gain, contrast and step size into one vector sent as
    /// _NoiseGainConstrastStepScale.
    /// </summary>
    public float m_3DNoiseScale = 0.01f;

    /// <summary>
    /// Scales the whole speed vector, so 0 keeps the noise offset from moving.
    /// </summary>
    public float m_WindSpeed;

    public Color m_PollutionColor = Color.white;

    public float m_PollutionIntensityWater = 2;

    public float m_PollutionIntensity = 1;

    /// <summary>
    /// Becomes speed.y before the wind scaling, so the pattern also changes along y.
    /// </summary>
    public float m_FogPatternChangeSpeed = 0.5f;

    public Color m_InscatteringColor = Color.white;

    public float m_InscateringExponent = 15;

    public float m_InscatteringIntensity = 2;

    public float m_InscatteringStartDistance = 400;

    /// <summary>
    /// Sent as its reciprocal, for example 1 gives 1 and 4 gives 0.25.
    /// </summary>
    public float m_InscatteringTransitionSoftness = 1;

    public Transform m_Sun;


    private Material m_fogMaterial;

    int ID_FrustumCornersWS;
    int ID_CameraWS;
    int ID_FogParams;
    int ID_3DNoiseTex;
    int ID_3DFogColor;
    int ID_Speed;
    int ID_NoiseGainConstrastStepScale;
    int ID_InscatteringColor;
    int ID_InscatteringParams;
    int ID_SunDirection;
    int ID_PollutionColor;
    int ID_PollutionParams;
    /// <summary>
    /// Accumulated across frames. Its xyz grow with the wind, and w is overwritten each frame with
    /// the far-plane value.
    /// </summary>
    Vector4 m_SpeedOffset;

    private void OnEnable()
    {
        m_fogMaterial = new Material(m_fogShader)
        {
            hideFlags = HideFlags.DontSave
        };

        ID_FrustumCornersWS = Shader.PropertyToID("_FrustumCornersWS");
        ID_CameraWS = Shader.PropertyToID("_CameraWS");
        ID_FogParams = Shader.PropertyToID("_FogParams");
        ID_3DNoiseTex = Shader.PropertyToID("_3DNoiseTex");
        ID_3DFogColor = Shader.PropertyToID("_3DFogColor");
        ID_Speed = Shader.PropertyToID("_Speed");
        ID_NoiseGainConstrastStepScale = Shader.PropertyToID("_NoiseGainConstrastStepScale");
        ID_PollutionColor = Shader.PropertyToID("_PollutionColor");
        ID_PollutionParams = Shader.PropertyToID("_PollutionParams");
        ID_InscatteringColor = Shader.PropertyToID("_InscatteringColor");
        ID_InscatteringParams = Shader.PropertyToID("_InscatteringParams");
        ID_SunDirection = Shader.PropertyToID("_SunDirection");
    }

    private void OnDisable()
    {
        if (m_fogMaterial)
        {
            DestroyImmediate(m_fogMaterial);
            m_fogMaterial = null;
        }
    }

    /// <summary>
    /// Switches the shader variant through the USE_VOLUME_FOG keyword.
    /// </summary>
    private void ToggleVolumeFogPermutation(bool enable)
    {
        if (enable)
        {
            m_fogMaterial.EnableKeyword("USE_VOLUME_FOG");
        }
        else
        {
            m_fogMaterial.DisableKeyword("USE_VOLUME_FOG");
        }
    }

    [ImageEffectOpaque]
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        Camera camera = GetComponent<Camera>();
        Transform cameraTR = transform;

        Matrix4x4 frustumCorners = Matrix4x4.identity;

        Transform dirLightTR;

        Vector4 inscatteringParams;
        Vector4 fogParams;
        Vector4 pollutionParams;
        Vector4 cameraPosition;
        Color brightFogColor;
        Color inscatteringColor;
        Color pollutionColor;
        float farPlane;

        if (Singleton<RenderManager>.exists)
        {
            RenderProperties renderProperties = Singleton<RenderManager>.instance.m_properties;

            // Returns before any material setup or blit when the render manager has no properties.
            if (renderProperties == null)
            {
                return;
            }


            ToggleVolumeFogPermutation(renderProperties.m_useVolumeFog);

            brightFogColor = renderProperties.m_volumeFogColor;

            inscatteringColor = renderProperties.m_inscatteringColor;
            inscatteringParams.x = renderProperties.m_inscatteringExponent;
            inscatteringParams.y = renderProperties.m_inscatteringIntensity;
            inscatteringParams.z = renderProperties.m_inscatteringStartDistance;
            inscatteringParams.w = 1f / renderProperties.m_inscatteringTransitionSoftness;

            dirLightTR = renderProperties.m_sun;

            fogParams.x = m_edgeFog ? 1 : 0;
            // With edge fog on, density comes from the render properties; with it off, the
            // component's m_3DFogAmount is used even in this branch.
            fogParams.y = m_edgeFog ? renderProperties.m_volumeFogDensity : m_3DFogAmount;
            // The fog start is sent as its reciprocal, as in the fallback branch.
            fogParams.z = 1f / renderProperties.m_volumeFogStart;
            fogParams.w = renderProperties.m_volumeFogDistance;

            pollutionColor = renderProperties.m_pollutionFogColor;
            pollutionParams.x = renderProperties.m_pollutionFogIntensityWater;
            pollutionParams.y = renderProperties.m_pollutionFogIntensity;
            pollutionParams.z = 0;
            pollutionParams.w = 0;

            cameraPosition = cameraTR.position;
            // Fog height travels in the w component of the camera position vector.
            cameraPosition.w = renderProperties.m_fogHeight;

            farPlane = renderProperties.m_edgeFogDistance;
        }
        else
        {
            ToggleVolumeFogPermutation(m_UseVolumeFog);

            brightFogColor = m_3DFogColor;

            inscatteringColor = m_InscatteringColor;
            inscatteringParams.x = m_InscateringExponent;
            inscatteringParams.y = m_InscatteringIntensity;
            inscatteringParams.z = m_InscatteringStartDistance;
            inscatteringParams.w = 1f / m_InscatteringTransitionSoftness;

            fogParams.x = m_edgeFog ? 1 : 0;
            fogParams.y = m_3DFogAmount;
            fogParams.z = 1f / m_3DFogStart;
            fogParams.w = m_3DFogDistance;

            dirLightTR = m_Sun;

            pollutionColor = m_PollutionColor;
            pollutionParams.x = m_PollutionIntensityWater;
            pollutionParams.y = m_PollutionIntensity;
            pollutionParams.z = 0;
            pollutionParams.w = 0;

            cameraPosition = cameraTR.position;
            cameraPosition.w = m_FogHeight;

            farPlane = m_edgeFogDistance;
        }


        // The exponent is clamped to at least 0.01 whichever branch supplied it.
        inscatteringParams.x = Mathf.Max(0.01f, inscatteringParams.x);

        float camNear = camera.nearClipPlane;
        float camFar = camera.farClipPlane;
        float fieldOfView = camera.fieldOfView;
        float aspect = camera.aspect;

        float halfFov = fieldOfView * 0.5f;
        Vector3 toRight = cameraTR.right * camNear * Mathf.Tan(halfFov * Mathf.Deg2Rad) * aspect;
        Vector3 toTop = cameraTR.up * camNear * Mathf.Tan(halfFov * Mathf.Deg2Rad);

        Vector3 topLeft = cameraTR.forward * camNear - toRight + toTop;
        // camScale is the far-plane corner distance. Example: near 1, far 1000, fov 60, aspect 1
        // gives a near-corner length ≈ 1.291, so each corner ray ends ≈ 1291 away.
        float camScale = topLeft.magnitude * camFar / camNear;

        topLeft.Normalize();
        topLeft *= camScale;

        Vector3 topRight = cameraTR.forward * camNear + toRight + toTop;
        topRight.Normalize();
        topRight *= camScale;

        Vector3 bottomRight = cameraTR.forward * camNear + toRight - toTop;
        bottomRight.Normalize();
        bottomRight *= camScale;

        Vector3 bottomLeft = cameraTR.forward * camNear - toRight - toTop;
        bottomLeft.Normalize();
        bottomLeft *= camScale;

        // Rows are stored top left, top right, bottom right, bottom left.
        frustumCorners.SetRow(0, topLeft);
        frustumCorners.SetRow(1, topRight);
        frustumCorners.SetRow(2, bottomRight);
        frustumCorners.SetRow(3, bottomLeft);

        m_fogMaterial.SetMatrix(ID_FrustumCornersWS, frustumCorners);
        m_fogMaterial.SetVector(ID_CameraWS, cameraPosition);

        m_fogMaterial.SetVector(ID_FogParams, fogParams);
        m_fogMaterial.SetColor(ID_3DFogColor, brightFogColor);

        m_fogMaterial.SetColor(ID_PollutionColor, pollutionColor);
        m_fogMaterial.SetVector(ID_PollutionParams, pollutionParams);

        m_fogMaterial.SetColor(ID_InscatteringColor, inscatteringColor);
        m_fogMaterial.SetVector(ID_InscatteringParams, inscatteringParams);
        // The sun direction is the negated forward axis of the light; Vector3.forward is sent when
        // there is no light transform.
        m_fogMaterial.SetVector(ID_SunDirection, dirLightTR != null ? -dirLightTR.forward : Vector3.forward);
        m_fogMaterial.SetTexture(ID_3DNoiseTex, m_3DNoiseTexture);

        Vector4 speed = Vector4.zero;

        // The offset advances only when both the weather and simulation managers exist. With a
        // time delta of 1/60, timeScale is 1.
        if (Singleton<WeatherManager>.exists && Singleton<SimulationManager>.exists)
        {
            float timeScale = Singleton<SimulationManager>.instance.m_simulationTimeDelta * 60f;
            // Example: wind direction 90° gives sin 1 and cos 0. With change speed 0.5 and wind
            // speed 2, speed becomes (2, 1, 0, 0) per unit of timeScale.
            float angle = Singleton<WeatherManager>.instance.m_windDirection * Mathf.Deg2Rad;
            speed.x = Mathf.Sin(angle);
            speed.y = m_FogPatternChangeSpeed;
            speed.z = Mathf.Cos(angle);
            speed.w = 0;
            speed *= m_WindSpeed;
            m_SpeedOffset += speed * timeScale;
        }

        // w is written after accumulation, so the far-plane value never builds up over frames.
        m_SpeedOffset.w = farPlane;

        m_fogMaterial.SetVector(ID_Speed, m_SpeedOffset);
        m_fogMaterial.SetVector(ID_NoiseGainConstrastStepScale, new Vector4(m_NoiseGain, m_NoiseContrast, m_3DNoiseStepSize, m_3DNoiseScale));

        Graphics.Blit(source, destination, m_fogMaterial);
    }
}
