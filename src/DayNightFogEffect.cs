/*
 * Image effect that draws a fog shader over the opaque image of the camera it sits on. OnEnable
 * resolves the shader property IDs, checks platform support, requests a depth texture and creates
 * the material. Each OnRenderImage first writes world-space rays to the four far-plane corners and
 * the camera position into the material. It then draws a full-screen quad whose vertex z values
 * select the matching ray row. OnDisable destroys the material.
 */
using UnityEngine;

[ExecuteInEditMode]
public class DayNightFogEffect : MonoBehaviour
{
    private static int ID_FrustumCornersWS;
    private static int ID_CameraWS;

    private Material m_FogMaterial;
    private Camera m_Camera;
    private Transform m_CameraTransform;

    public Material material
    {
        get
        {
            return m_FogMaterial;
        }
    }

    private void OnEnable()
    {
        ID_FrustumCornersWS = Shader.PropertyToID("_FrustumCornersWS");
        ID_CameraWS = Shader.PropertyToID("_CameraWS");

        // When support is missing, CheckSupport has already disabled the component and the
        // material is never created.
        if (!CheckSupport())
        {
            return;
        }

        m_Camera = GetComponent<Camera>();
        m_CameraTransform = m_Camera.transform;
        // OR-ing keeps any depth texture modes that were already set on the camera.
        m_Camera.depthTextureMode |= DepthTextureMode.Depth;

        m_FogMaterial = new Material(Shader.Find("Hidden/DayNight/Fog"))
        {
            hideFlags = HideFlags.DontSave
        };
    }

    private void OnDisable()
    {
        if (m_FogMaterial)
        {
            DestroyImmediate(m_FogMaterial);
            m_FogMaterial = null;
        }
    }

    /// <summary>
    /// Disables the component and returns false when image effects or the Depth render texture
    /// format are unsupported.
    /// </summary>
    protected bool CheckSupport()
    {
        if (!SystemInfo.supportsImageEffects)
        {
            enabled = false;
            return false;
        }

        if (!SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.Depth))
        {
            enabled = false;
            return false;
        }

        return true;
    }

    /// <summary>
    /// Builds near-plane corner vectors from the field of view and aspect. camScale scales the
    /// near-corner length by far/near, which gives the distance to the far-plane corner. Example:
    /// near 1, far 1000, fov 60, aspect 1 gives tan 30° ≈ 0.577, topLeft ≈ (−0.577, 0.577, 1) in
    /// camera axes, length ≈ 1.291, so camScale ≈ 1291.
    /// </summary>
    private void SetupFrustumPlanes()
    {
        float camNear = m_Camera.nearClipPlane;
        float camFar = m_Camera.farClipPlane;
        float fieldOfView = m_Camera.fieldOfView;
        float aspect = m_Camera.aspect;

        Matrix4x4 frustumCorners = Matrix4x4.identity;

        float halfFov = fieldOfView * 0.5f;
        Vector3 toRight = m_CameraTransform.right * camNear * Mathf.Tan(halfFov * Mathf.Deg2Rad) * aspect;
        Vector3 toTop = m_CameraTransform.up * camNear * Mathf.Tan(halfFov * Mathf.Deg2Rad);

        Vector3 topLeft = m_CameraTransform.forward * camNear - toRight + toTop;
        float camScale = topLeft.magnitude * camFar / camNear;

        // Each corner is normalized and then scaled by camScale. All four share one length, since
        // they are symmetric about the forward axis.
        topLeft.Normalize();
        topLeft *= camScale;

        Vector3 topRight = m_CameraTransform.forward * camNear + toRight + toTop;
        topRight.Normalize();
        topRight *= camScale;

        Vector3 bottomRight = m_CameraTransform.forward * camNear + toRight - toTop;
        bottomRight.Normalize();
        bottomRight *= camScale;

        Vector3 bottomLeft = m_CameraTransform.forward * camNear - toRight - toTop;
        bottomLeft.Normalize();
        bottomLeft *= camScale;

        // The row order topLeft, topRight, bottomRight, bottomLeft matches the z values 0 to 3
        // given to the quad corners in GraphicsBlitInterpolatedIndex.
        frustumCorners.SetRow(0, topLeft);
        frustumCorners.SetRow(1, topRight);
        frustumCorners.SetRow(2, bottomRight);
        frustumCorners.SetRow(3, bottomLeft);

        m_FogMaterial.SetMatrix(ID_FrustumCornersWS, frustumCorners);
        m_FogMaterial.SetVector(ID_CameraWS, m_CameraTransform.position);
    }

    [ImageEffectOpaque]
    private void OnRenderImage(RenderTexture source, RenderTexture destination)
    {
        SetupFrustumPlanes();
        GraphicsBlitInterpolatedIndex(source, destination, m_FogMaterial, 0);
    }

    /// <summary>
    /// Draws a unit quad in orthographic space with source bound as _MainTex, instead of calling
    /// Graphics.Blit, so each corner can carry a row index in z. Example: screen corner (0,0), the
    /// bottom left, gets z 3, which is the bottomLeft row.
    /// </summary>
    private static void GraphicsBlitInterpolatedIndex(RenderTexture source, RenderTexture dest, Material mat, int pass)
    {
        RenderTexture.active = dest;
        mat.SetTexture("_MainTex", source);

        // Push and Pop keep the orthographic matrix from leaking into later GL drawing.
        GL.PushMatrix();
        GL.LoadOrtho();
        // The pass is set after the projection is loaded and before GL.Begin, so the quad is drawn
        // with it.
        mat.SetPass(pass);

        GL.Begin(GL.QUADS);

        GL.MultiTexCoord2(0, 0.0f, 0.0f);
        GL.Vertex3(0.0f, 0.0f, 3.0f);
        GL.MultiTexCoord2(0, 1.0f, 0.0f);
        GL.Vertex3(1.0f, 0.0f, 2.0f);
        GL.MultiTexCoord2(0, 1.0f, 1.0f);
        GL.Vertex3(1.0f, 1.0f, 1.0f);
        GL.MultiTexCoord2(0, 0.0f, 1.0f);
        GL.Vertex3(0.0f, 1.0f, 0.0f);

        GL.End();

        GL.PopMatrix();
    }
}
