/*
 * Draws decoration meshes into two 128 by 128 render textures with a private, disabled camera,
 * then hands both textures to the terrain decoration material. BeginRendering decides which
 * texture needs redrawing, sets m_cameraInfo and m_diffusePass, and calls Render on the camera.
 * Unity then calls OnPostRender on this object, which lays the grass, fertile and cliff
 * decorations out in rows of a 4 by 4 tile grid. RenderDecorations draws each decoration with the
 * shader passes that m_diffusePass selects. m_cameraInfo is only set while BeginRendering runs.
 */
using UnityEngine;
using ColossalFramework;

public class DecorationRenderer : MonoBehaviour {
    public RenderTexture m_renderDiffuseTexture;
    public RenderTexture m_renderXycaTexture;

    Camera m_renderCamera;
    RenderManager.CameraInfo m_cameraInfo;
    Quaternion m_lastCameraRotation;

    bool m_lastGrassDecorations;
    bool m_lastFertileDecorations;
    bool m_lastCliffDecorations;

    bool m_diffusePass;

    int ID_TileRect;

    void Awake() {
        ID_TileRect = Shader.PropertyToID("_TileRect");
        m_renderCamera = gameObject.AddComponent<Camera>();
        // The camera is disabled and has a culling mask of 0, so it draws nothing from the scene
        // and renders only when Render is called. All of its content comes from the DrawMeshNow
        // calls in OnPostRender.
        m_renderCamera.eventMask = 0;
        m_renderCamera.enabled = false;
        m_renderCamera.targetTexture = null;
        m_renderCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
        m_renderCamera.clearFlags = CameraClearFlags.Color;
        m_renderCamera.ResetAspect();
        m_renderCamera.fieldOfView = 10f;
        m_renderCamera.nearClipPlane = 1f;
        m_renderCamera.farClipPlane = 100f;
        m_renderCamera.cullingMask = 0;
        m_renderCamera.renderingPath = RenderingPath.VertexLit;
        m_renderCamera.useOcclusionCulling = false;
        // Both textures use mipmaps and trilinear filtering, so the terrain material can sample
        // them smoothly at any scale.
        m_renderDiffuseTexture = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        m_renderDiffuseTexture.filterMode = FilterMode.Trilinear;
        m_renderDiffuseTexture.autoGenerateMips = true;
        m_renderXycaTexture = new RenderTexture(128, 128, 24, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
        m_renderXycaTexture.filterMode = FilterMode.Trilinear;
        m_renderXycaTexture.autoGenerateMips = true;
    }

    void OnDestroy() {
        if (m_renderDiffuseTexture != null) {
            Destroy(m_renderDiffuseTexture);
            m_renderDiffuseTexture = null;
        }
        if (m_renderXycaTexture != null) {
            Destroy(m_renderXycaTexture);
            m_renderXycaTexture = null;
        }
    }

    void OnPostRender() {
        // The return guards against renders that do not come from BeginRendering, which is the
        // only place m_cameraInfo is set.
        if (m_cameraInfo == null) {
            return;
        }
        TerrainManager terrainManager = Singleton<TerrainManager>.instance;
        TerrainProperties properties = terrainManager.m_properties;

        int columnCount = 4;
        Quaternion cameraInverse = Quaternion.Inverse(m_cameraInfo.m_rotation);
        float tanFov = Mathf.Tan(m_renderCamera.fieldOfView * Mathf.Deg2Rad * 0.5f);

        float offset = 1 / (float)columnCount;
        Vector3 scale = Vector3.one / columnCount;

        // A depth of 0.5/tan(half FOV) puts the mesh where the visible height is exactly 1, from
        // -0.5 to 0.5. With a 10 degree FOV that depth is about 5.7, inside the 1..100 clip range.
        // x and y are -0.375, the centre of the first 0.25 tile.
        Vector3 position = new Vector3(0.5f / columnCount - 0.5f, 0.5f / columnCount - 0.5f, 0.5f / tanFov);
        // This subtracts half a tile height, rotated by the inverse camera rotation, which is the
        // same rotation each mesh is drawn with.
        Vector3 anchor = position - cameraInverse * new Vector3(0f, 0.5f / columnCount, 0f);

        // _TileRect holds the first tile's bounds, (-0.5, -0.5, -0.25, -0.25) in view units, as
        // xmin, ymin, xmax, ymax.
        Vector4 tileRect = new Vector4(position.x - 0.5f / columnCount, position.y - 0.5f / columnCount,
                                       position.x + 0.5f / columnCount, position.y + 0.5f / columnCount);

        if (properties.m_useGrassDecorations) {
            RenderDecorations(properties, properties.m_grassDecorations, cameraInverse,
                              scale, anchor, tileRect, offset, tanFov);
        }

        // The row moves up even when grass is off, so grass always uses row 0, fertile row 1 and
        // cliff row 2.
        anchor.y += offset;
        tileRect.y += offset;
        tileRect.w += offset;

        if (properties.m_useFertileDecorations) {
            RenderDecorations(properties, properties.m_fertileDecorations, cameraInverse,
                              scale, anchor, tileRect, offset, tanFov);
        }

        anchor.y += offset;
        tileRect.y += offset;
        tileRect.w += offset;

        if (properties.m_useCliffDecorations) {
            RenderDecorations(properties, properties.m_cliffDecorations, cameraInverse,
                              scale, anchor, tileRect, offset, tanFov);
        }
    }

    void RenderDecorations(TerrainProperties properties, DecorationInfo[] decorations, Quaternion rotation, Vector3 scale, Vector3 position, Vector4 tileRect, float offset, float tan) {
        // Each decoration takes the next column. Columns past the fourth lie outside the camera's
        // unit-wide view.
        int count = decorations.Length;
        for (var i = 0; i < count; i++) {
            DecorationInfo decoration = decorations[i];
            if (!decoration.m_initialized) {
                decoration.Initialize(properties);
            }

            Matrix4x4 matrix;
            matrix = new Matrix4x4();
            // A scale of 0.25 shrinks the mesh to the size of one tile.
            matrix.SetTRS(position, rotation, scale);

            decoration.m_renderMaterial.SetVector(ID_TileRect, tileRect);

            // The diffuse texture uses shader pass 2 only. The other texture draws passes 0 and 1
            // one after the other. Each draw call is counted only when SetPass succeeds.
            if (m_diffusePass) {
                if (decoration.m_renderMaterial.SetPass(2)) {
                    Singleton<TerrainManager>.instance.m_drawCallData.m_defaultCalls++;
                    Graphics.DrawMeshNow(decoration.m_mesh, matrix);
                }
            } else {
                if (decoration.m_renderMaterial.SetPass(0)) {
                    Singleton<TerrainManager>.instance.m_drawCallData.m_defaultCalls++;
                    Graphics.DrawMeshNow(decoration.m_mesh, matrix);
                }
                if (decoration.m_renderMaterial.SetPass(1)) {
                    Singleton<TerrainManager>.instance.m_drawCallData.m_defaultCalls++;
                    Graphics.DrawMeshNow(decoration.m_mesh, matrix);
                }
            }

            // position and tileRect are value copies, so moving along a row here does not change
            // the caller, which moves them between rows.
            position.x += offset;
            tileRect.x += offset;
            tileRect.z += offset;
        }
    }

    public void BeginRendering(RenderManager.CameraInfo cameraInfo) {
        TerrainManager terrainManager = Singleton<TerrainManager>.instance;
        TerrainProperties properties = terrainManager.m_properties;
        // When properties is null or every decoration kind is off, nothing is rendered, the
        // textures keep their old content and m_cameraInfo stays null.
        if (properties == null || !properties.m_useGrassDecorations && !properties.m_useFertileDecorations && !properties.m_useCliffDecorations) {
            return;
        }
        m_cameraInfo = cameraInfo;
        try {
            // A texture is redrawn when the camera has turned more than 0.1 degrees since the last
            // render, or when the texture has lost its contents. A change to any of the three
            // toggles forces both textures to redraw.
            bool diffuse = Quaternion.Angle(m_lastCameraRotation, m_cameraInfo.m_rotation) > 0.1f || !m_renderDiffuseTexture.IsCreated();
            bool xyca = Quaternion.Angle(m_lastCameraRotation, m_cameraInfo.m_rotation) > 0.1f || !m_renderXycaTexture.IsCreated();
            if (properties.m_useGrassDecorations != m_lastGrassDecorations || properties.m_useFertileDecorations != m_lastFertileDecorations || properties.m_useCliffDecorations != m_lastCliffDecorations) {
                diffuse = true;
                xyca = true;
            }
            if (diffuse) {
                m_diffusePass = true;
                // Each texture is cleared to its own background colour, converted to gamma space,
                // with alpha 0 wherever no decoration is drawn.
                m_renderCamera.backgroundColor = new Color(0.5f, 0.5f, 0.5f, 0f).gamma;
                m_renderCamera.targetTexture = m_renderDiffuseTexture;
                m_renderCamera.Render();
                // The rotation and toggles are saved after each render, so an unchanged frame
                // later skips both passes.
                m_lastCameraRotation = m_cameraInfo.m_rotation;
                m_lastGrassDecorations = properties.m_useGrassDecorations;
                m_lastFertileDecorations = properties.m_useFertileDecorations;
                m_lastCliffDecorations = properties.m_useCliffDecorations;
            }
            if (xyca) {
                m_diffusePass = false;
                m_renderCamera.backgroundColor = new Color(0.5f, 0.5f, 1f, 0f).gamma;
                m_renderCamera.targetTexture = m_renderXycaTexture;
                m_renderCamera.Render();
                m_lastCameraRotation = m_cameraInfo.m_rotation;
                m_lastGrassDecorations = properties.m_useGrassDecorations;
                m_lastFertileDecorations = properties.m_useFertileDecorations;
                m_lastCliffDecorations = properties.m_useCliffDecorations;
            }
            m_renderCamera.targetTexture = null;
            terrainManager.m_decorationMaterial.SetTexture(terrainManager.ID_DecorationDiffuse, m_renderDiffuseTexture);
            terrainManager.m_decorationMaterial.SetTexture(terrainManager.ID_DecorationXYCA, m_renderXycaTexture);
        } finally {
            // Clearing m_cameraInfo in finally means any later Render call that does not come from
            // here returns early, even if rendering threw.
            m_cameraInfo = null;
        }
    }
}
