/*
 * Derives a building prefab's rendering and layout data from its meshes and materials.
 * InitMeshInfo reads the "BuildingType" tag of m_material to set behaviour flags, computes LOD
 * distances through RefreshLevelOfDetail and resets the eight-slot LOD batch arrays. InitMeshData
 * turns m_lodMesh into combined meshes holding 1, 4 or 8 copies of itself plus a skirt along its
 * ground edges, and DestroyMeshInfo releases those objects again. CalculateGeneratedInfo scans the
 * child meshes for bounds, UV area, a ground outline, a 17 by 17 height grid and a per-unit walk
 * grid, all stored in m_generatedInfo. It then appends a skirt to the first mesh and assigns the
 * resulting bounds to every skinned renderer. EditorInstantiateProperties clones the referenced
 * assets and then rebuilds m_generatedInfo, because CalculateGeneratedInfo writes into that object
 * without creating it.
 */
using System;
using UnityEngine;
using ICities;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;

public class BuildingInfoBase : PrefabInfo
{
    /// <summary>
    /// CalculateGeneratedInfo fills this object with size, min/max, ground outline, height grid and
    /// walk grid; it must be non-null before that call. DestroyMeshInfo clears its m_buildingInfo
    /// back reference when that reference points at this instance.
    /// </summary>
    public BuildingInfoGen m_generatedInfo;
    public Mesh m_overrideMainMesh;
    public Renderer m_overrideMainRenderer;
    /// <summary>
    /// EditorInstantiateProperties replaces this reference with an inactive clone whose mesh
    /// filters and renderers have had their properties instantiated.
    /// </summary>
    public GameObject m_lodObject;
    public bool m_disableSnow;
    public bool m_lodHasDifferentShader;

    /// <summary>
    /// DestroyMeshInfo only clears this reference and does not destroy the mesh.
    /// </summary>
    [NonSerialized]
    public Mesh m_mesh;
    /// <summary>
    /// DestroyMeshInfo destroys this mesh, so it is treated as owned by this object rather than as
    /// a shared asset.
    /// </summary>
    [NonSerialized]
    public Mesh m_generatedMesh;
    /// <summary>
    /// A null LOD mesh makes RefreshLevelOfDetail set both distances to 100000, and it makes
    /// InitMeshData return without building anything.
    /// </summary>
    [NonSerialized]
    public Mesh m_lodMesh;
    /// <summary>
    /// InitMeshInfo reads the "BuildingType" shader tag from this material, so it must be assigned
    /// before InitMeshInfo runs.
    /// </summary>
    [NonSerialized]
    public Material m_material;
    [NonSerialized]
    public Material m_extraMaterial;
    /// <summary>
    /// InitMeshData requires this material; the first call clones it into m_lodMaterialCombined,
    /// and later calls do not copy it again.
    /// </summary>
    [NonSerialized]
    public Material m_lodMaterial;
    /// <summary>
    /// RefreshLevelOfDetail sets both distances; each is capped at 1000, or both are 100000 when
    /// there is no LOD mesh.
    /// </summary>
    [NonSerialized]
    public float m_minLodDistance;
    [NonSerialized]
    public float m_maxLodDistance;
    [NonSerialized]
    public RenderGroup.MeshData m_lodMeshData;
    [NonSerialized]
    public RenderGroup.MeshData m_lodMeshBase;
    [NonSerialized]
    public Mesh m_lodMeshCombined1;
    [NonSerialized]
    public Mesh m_lodMeshCombined4;
    [NonSerialized]
    public Mesh m_lodMeshCombined8;
    [NonSerialized]
    public Material m_lodMaterialCombined;
    [NonSerialized]
    public Matrix4x4[] m_lodLocations;
    [NonSerialized]
    public Vector4[] m_lodStates;
    [NonSerialized]
    public Vector4[] m_lodObjectIndices;
    [NonSerialized]
    public Vector4[] m_lodColors;
    [NonSerialized]
    public int m_lodCount;
    [NonSerialized]
    public Vector3 m_lodMin;
    [NonSerialized]
    public Vector3 m_lodMax;
    [NonSerialized]
    public Texture m_lodHeightMap;
    [NonSerialized]
    public Vector4 m_lodHeightMapping;
    [NonSerialized]
    public Vector4 m_lodSurfaceMapping;
    [NonSerialized]
    public Texture m_lodWaterHeightMap;
    [NonSerialized]
    public Vector4 m_lodWaterHeightMapping;
    [NonSerialized]
    public Vector4 m_lodWaterSurfaceMapping;
    [NonSerialized]
    public bool m_hasLodData;
    [NonSerialized]
    public bool m_noBase;
    [NonSerialized]
    public bool m_requireWaterMap;
    [NonSerialized]
    public bool m_requireHeightMap;
    [NonSerialized]
    public bool m_hasVertexAnimation;
    [NonSerialized]
    public bool m_isFloating;
    [NonSerialized]
    public bool m_generatedRequireHeightMap;
    [NonSerialized]
    public bool m_generatingSnow;
    [NonSerialized]
    public bool m_rendered;

    /// <summary>
    /// Replaces the LOD object, override mesh and override renderer with new instances, so later
    /// edits change the copies and not the referenced assets. It then discards m_generatedInfo and
    /// rebuilds it from this object's child meshes.
    /// </summary>
    public override void EditorInstantiateProperties()
    {
        base.EditorInstantiateProperties();
        if (this.m_lodObject != null)
        {
            // The clone's mesh filters and renderers are processed before the field is reassigned.
            // Deactivating the clone keeps it from rendering as a separate object.
            GameObject gameObject = UnityEngine.Object.Instantiate<GameObject>(this.m_lodObject);
            this.EditorInstantiateMeshFilterProperties(gameObject.GetComponents<MeshFilter>());
            this.EditorInstantiateRendererProperties(gameObject.GetComponents<Renderer>());
            this.m_lodObject = gameObject;
            this.m_lodObject.SetActive(false);
        }
        if (this.m_overrideMainMesh != null)
        {
            this.m_overrideMainMesh = UnityEngine.Object.Instantiate<Mesh>(this.m_overrideMainMesh);
        }
        if (this.m_overrideMainRenderer != null)
        {
            // The renderer clone receives the same property instantiation as the LOD object's
            // renderers; the array wraps it because that helper takes a list.
            this.m_overrideMainRenderer = UnityEngine.Object.Instantiate<Renderer>(this.m_overrideMainRenderer);
            this.EditorInstantiateRendererProperties(new Renderer[]
            {
                this.m_overrideMainRenderer
            });
        }
        // A fresh BuildingInfoGen is required because CalculateGeneratedInfo writes into
        // m_generatedInfo without checking for null.
        this.m_generatedInfo = new BuildingInfoGen();
        this.CalculateGeneratedInfo();
    }

    /// <summary>
    /// Reads the "BuildingType" tag of m_material and sets the flags from it. For example,
    /// "Floating" sets m_noBase, m_isFloating, m_requireWaterMap and m_requireHeightMap, "Fence"
    /// sets only m_requireHeightMap, and "WindTurbine" sets only m_hasVertexAnimation. Any other
    /// tag leaves all five flags false. It then resets the LOD batch state.
    /// </summary>
    protected void InitMeshInfo(Vector3 size)
    {
        string tag = this.m_material.GetTag("BuildingType", false);
        this.m_noBase = (tag == "NoBase" || tag == "WaterFlow" || tag == "Floating");
        this.m_hasVertexAnimation = (tag == "WindTurbine");
        this.m_isFloating = (tag == "Floating");
        this.m_requireWaterMap = this.m_isFloating;
        this.m_requireHeightMap = (this.m_requireWaterMap || tag == "Fence");
        this.m_generatedRequireHeightMap = false;
        this.m_generatingSnow = false;
        // RefreshLevelOfDetail checks m_lodMesh, so the LOD mesh should already be assigned;
        // otherwise both distances become 100000.
        this.RefreshLevelOfDetail(size);
        this.m_lodLocations = new Matrix4x4[8];
        this.m_lodStates = new Vector4[8];
        this.m_lodObjectIndices = new Vector4[8];
        this.m_lodColors = new Vector4[8];
        this.m_lodCount = 0;
        this.m_lodMin = new Vector3(100000f, 100000f, 100000f);
        this.m_lodMax = new Vector3(-100000f, -100000f, -100000f);
    }

    /// <summary>
    /// Destroys the Unity objects that InitMeshData creates (the three combined meshes and the
    /// combined material) and also m_generatedMesh. Every other mesh, material and texture
    /// reference is only set to null.
    /// </summary>
    protected void DestroyMeshInfo()
    {
        if (this.m_lodMeshCombined1 != null)
        {
            UnityEngine.Object.Destroy(this.m_lodMeshCombined1);
            this.m_lodMeshCombined1 = null;
        }
        if (this.m_lodMeshCombined4 != null)
        {
            UnityEngine.Object.Destroy(this.m_lodMeshCombined4);
            this.m_lodMeshCombined4 = null;
        }
        if (this.m_lodMeshCombined8 != null)
        {
            UnityEngine.Object.Destroy(this.m_lodMeshCombined8);
            this.m_lodMeshCombined8 = null;
        }
        if (this.m_lodMaterialCombined != null)
        {
            UnityEngine.Object.Destroy(this.m_lodMaterialCombined);
            this.m_lodMaterialCombined = null;
        }
        if (this.m_generatedMesh != null)
        {
            UnityEngine.Object.Destroy(this.m_generatedMesh);
            this.m_generatedMesh = null;
        }
        this.m_mesh = null;
        this.m_lodMesh = null;
        this.m_material = null;
        this.m_extraMaterial = null;
        this.m_lodMaterial = null;
        this.m_lodMeshData = null;
        this.m_hasLodData = false;
        this.m_lodHeightMap = null;
        this.m_lodWaterHeightMap = null;
        // The back reference is cleared only when it points at this instance, so a BuildingInfoGen
        // already linked to another info keeps its link.
        if (this.m_generatedInfo != null && this.m_generatedInfo.m_buildingInfo == this)
        {
            this.m_generatedInfo.m_buildingInfo = null;
        }
    }

    /// <summary>
    /// Each distance is sqrt(x*z + x*y + z*y) * LevelOfDetailFactor * 10 + 200, capped at 1000. The
    /// maximum adds 50 to the height, so it is never below the minimum for non-negative sizes. For
    /// example, size (10, 20, 10) with a factor of 1 gives sqrt(500) ≈ 22.4, so min ≈ 423.6, and
    /// sqrt(1500) ≈ 38.7, so max ≈ 587.3.
    /// </summary>
    public void RefreshLevelOfDetail(Vector3 size)
    {
        if (this.m_lodMesh != null)
        {
            float factor = RenderManager.LevelOfDetailFactor * 10f;
            float surface = size.x * size.z + size.x * size.y + size.z * size.y;
            this.m_minLodDistance = Mathf.Min(1000f, Mathf.Sqrt(surface) * factor + 200f);
            surface = size.x * size.z + size.x * (size.y + 50f) + size.z * (size.y + 50f);
            this.m_maxLodDistance = Mathf.Min(1000f, Mathf.Sqrt(surface) * factor + 200f);
        }
        else
        {
            // Without a LOD mesh, both distances sit far beyond the 1000 cap that applies when one
            // exists.
            this.m_minLodDistance = 100000f;
            this.m_maxLodDistance = 100000f;
        }
    }

    /// <summary>
    /// Builds the combined LOD meshes from m_lodMesh. It maps UVs into the atlas rectangle, adds a
    /// skirt 1 unit deep under every ground edge, checks the vertex budget, and then writes 1, 4
    /// and 8 copies into the three reused meshes. It throws PrefabException when a non-empty LOD
    /// has no tangents or when 8 copies would exceed 65000 vertices.
    /// </summary>
    public virtual void InitMeshData(Rect atlasRect, Texture2D rgbAtlas, Texture2D xysAtlas, Texture2D aciAtlas)
    {
        if (this.m_lodMesh == null || this.m_lodMaterial == null)
        {
            return;
        }
        // Existing meshes are reused across calls; PopulateMesh at the end overwrites their
        // contents.
        if (this.m_lodMeshCombined1 == null)
        {
            this.m_lodMeshCombined1 = new Mesh();
        }
        if (this.m_lodMeshCombined4 == null)
        {
            this.m_lodMeshCombined4 = new Mesh();
        }
        if (this.m_lodMeshCombined8 == null)
        {
            this.m_lodMeshCombined8 = new Mesh();
        }
        // The combined material is created only once. The texture bindings below run on every
        // call, so a new atlas is picked up.
        if (this.m_lodMaterialCombined == null)
        {
            string[] keywords;
            if (this.m_lodMaterial != null)
            {
                this.m_lodMaterialCombined = new Material(this.m_lodMaterial);
                keywords = this.m_lodMaterial.shaderKeywords;
            }
            else
            {
                this.m_lodMaterialCombined = new Material(this.m_material);
                keywords = this.m_material.shaderKeywords;
            }
            // Enables every keyword of the source material on the copy, then adds MULTI_INSTANCE,
            // which selects the shader variant for the multi-copy meshes.
            for (int i = 0; i < keywords.Length; i++)
            {
                this.m_lodMaterialCombined.EnableKeyword(keywords[i]);
            }
            this.m_lodMaterialCombined.EnableKeyword("MULTI_INSTANCE");
        }
        // A texture is bound only when the shader declares that property, so shaders without one
        // of the maps do not get unused assignments.
        if (this.m_lodMaterialCombined.HasProperty(Singleton<BuildingManager>.instance.ID_MainTex))
        {
            this.m_lodMaterialCombined.SetTexture(Singleton<BuildingManager>.instance.ID_MainTex, rgbAtlas);
        }
        if (this.m_lodMaterialCombined.HasProperty(Singleton<BuildingManager>.instance.ID_XYSMap))
        {
            this.m_lodMaterialCombined.SetTexture(Singleton<BuildingManager>.instance.ID_XYSMap, xysAtlas);
        }
        if (this.m_lodMaterialCombined.HasProperty(Singleton<BuildingManager>.instance.ID_ACIMap))
        {
            this.m_lodMaterialCombined.SetTexture(Singleton<BuildingManager>.instance.ID_ACIMap, aciAtlas);
        }
        RenderGroup.MeshData lodData = new RenderGroup.MeshData(this.m_lodMesh);
        int vertexCount = lodData.m_vertices.Length;
        int triangleCount = lodData.m_triangles.Length;
        // The tangent check applies only to a non-empty LOD; a mesh with zero vertices passes and
        // produces empty combined meshes.
        if (vertexCount != 0)
        {
            if (lodData.m_tangents == null || lodData.m_tangents.Length == 0)
            {
                throw new PrefabException(this, "LOD has no tangents");
            }
        }
        // Every LOD vertex carries the atlas origin in uvs3 and the atlas size in uvs4, the same
        // values for all vertices.
        lodData.m_uvs3 = new Vector2[vertexCount];
        lodData.m_uvs4 = new Vector2[vertexCount];
        Vector2 atlasPosition = new Vector2(atlasRect.x, atlasRect.y);
        Vector2 atlasSize = new Vector2(atlasRect.width, atlasRect.height);
        for (int j = 0; j < vertexCount; j++)
        {
            lodData.m_uvs3[j] = atlasPosition;
            lodData.m_uvs4[j] = atlasSize;
        }
        // When the colour count does not match the vertex count, for example in a mesh without
        // colours, opaque white is written so that the copy loop can index colours for every
        // vertex.
        if (lodData.m_colors.Length != vertexCount)
        {
            lodData.m_colors = new Color32[vertexCount];
            for (int k = 0; k < lodData.m_colors.Length; k++)
            {
                lodData.m_colors[k] = new Color32(255, 255, 255, 255);
            }
        }
        // Maps each UV from 0..1 into the atlas rectangle. For example, a rect at (0.5, 0.25) of
        // size 0.25 by 0.25 turns uv (0.5, 1) into (0.625, 0.5).
        for (int l = 0; l < vertexCount; l++)
        {
            Vector2 uv = lodData.m_uvs[l];
            uv.x = atlasRect.x + atlasRect.width * uv.x;
            uv.y = atlasRect.y + atlasRect.height * uv.y;
            lodData.m_uvs[l] = uv;
        }
        // First pass: sizes the skirt. A triangle with exactly two vertices in the ground band
        // (|y| < 0.04) has one ground edge and adds one quad of 4 vertices and 6 indices. Fully
        // flat triangles and those touching the ground at one point add nothing. Both counters,
        // like triangleCount, count indices, not triangles.
        int baseVertexCount = 0;
        int baseTriangleCount = 0;
        for (int m = 0; m < triangleCount; m += 3)
        {
            int index0 = lodData.m_triangles[m];
            int index1 = lodData.m_triangles[m + 1];
            int index2 = lodData.m_triangles[m + 2];
            bool ground0 = lodData.m_vertices[index0].y > -0.04f && lodData.m_vertices[index0].y < 0.04f;
            bool ground1 = lodData.m_vertices[index1].y > -0.04f && lodData.m_vertices[index1].y < 0.04f;
            bool ground2 = lodData.m_vertices[index2].y > -0.04f && lodData.m_vertices[index2].y < 0.04f;
            if (!ground0 || !ground1 || !ground2)
            {
                if (ground0 && ground1 || (ground1 && ground2) || (ground2 && ground0))
                {
                    baseVertexCount += 4;
                    baseTriangleCount += 6;
                }
            }
        }
        RenderGroup.MeshData baseData = null;
        if (baseTriangleCount != 0)
        {
            // The skirt uses the same vertex arrays as the LOD data plus Uvs3 and Uvs4, so its
            // vertices can be copied channel for channel into the combined meshes.
            RenderGroup.VertexArrays vertexArrays = lodData.VertexArrayMask() | RenderGroup.VertexArrays.Uvs3 | RenderGroup.VertexArrays.Uvs4;
            baseData = new RenderGroup.MeshData(vertexArrays, baseVertexCount, baseTriangleCount);
            int vertexIndex = 0;
            int triangleIndex = 0;
            Color32 white = new Color32(255, 255, 255, 255);
            // The skirt hangs 1 unit below ground. uvOffset runs along the outline at 0.125 per
            // unit of edge length, so an edge of length 4 spans 0.5 in u and the next edge
            // continues from there.
            float depth = 1f;
            float uvOffset = 0f;
            // Second pass: visits the triangles in the same order with the same test, so it writes
            // exactly the vertex and index counts found by the first pass.
            for (int n = 0; n < triangleCount; n += 3)
            {
                int index0 = lodData.m_triangles[n];
                int index1 = lodData.m_triangles[n + 1];
                int index2 = lodData.m_triangles[n + 2];
                bool ground0 = lodData.m_vertices[index0].y > -0.04f && lodData.m_vertices[index0].y < 0.04f;
                bool ground1 = lodData.m_vertices[index1].y > -0.04f && lodData.m_vertices[index1].y < 0.04f;
                bool ground2 = lodData.m_vertices[index2].y > -0.04f && lodData.m_vertices[index2].y < 0.04f;
                if (!ground0 || !ground1 || !ground2)
                {
                    if (ground0 && ground1 || (ground1 && ground2) || (ground2 && ground0))
                    {
                        Vector3 start;
                        Vector3 startNormal;
                        Vector3 end;
                        Vector3 endNormal;
                        // The edge is taken in the triangle's own winding order (0→1, 1→2 or 2→0),
                        // so its direction follows the triangle's facing.
                        if (ground0 && ground1)
                        {
                            start = new Vector3(lodData.m_vertices[index0].x, 0f, lodData.m_vertices[index0].z);
                            startNormal = new Vector3(lodData.m_normals[index0].x, 0f, lodData.m_normals[index0].z).normalized;
                            end = new Vector3(lodData.m_vertices[index1].x, 0f, lodData.m_vertices[index1].z);
                            endNormal = new Vector3(lodData.m_normals[index1].x, 0f, lodData.m_normals[index1].z).normalized;
                        }
                        else
                        {
                            if (ground1 && ground2)
                            {
                                start = new Vector3(lodData.m_vertices[index1].x, 0f, lodData.m_vertices[index1].z);
                                startNormal = new Vector3(lodData.m_normals[index1].x, 0f, lodData.m_normals[index1].z).normalized;
                                end = new Vector3(lodData.m_vertices[index2].x, 0f, lodData.m_vertices[index2].z);
                                endNormal = new Vector3(lodData.m_normals[index2].x, 0f, lodData.m_normals[index2].z).normalized;
                            }
                            else
                            {
                                if (ground2 && ground0)
                                {
                                    start = new Vector3(lodData.m_vertices[index2].x, 0f, lodData.m_vertices[index2].z);
                                    startNormal = new Vector3(lodData.m_normals[index2].x, 0f, lodData.m_normals[index2].z).normalized;
                                    end = new Vector3(lodData.m_vertices[index0].x, 0f, lodData.m_vertices[index0].z);
                                    endNormal = new Vector3(lodData.m_normals[index0].x, 0f, lodData.m_normals[index0].z).normalized;
                                }
                                else
                                {
                                    start = Vector3.zero;
                                    startNormal = Vector3.zero;
                                    end = Vector3.zero;
                                    endNormal = Vector3.zero;
                                }
                            }
                        }
                        // Normals are flattened onto the ground plane. A nearly vertical normal
                        // flattens to almost nothing, so the outward direction from the origin to
                        // the vertex is used instead.
                        if (startNormal.sqrMagnitude < 0.01f)
                        {
                            startNormal = start.normalized;
                        }
                        if (endNormal.sqrMagnitude < 0.01f)
                        {
                            endNormal = end.normalized;
                        }
                        float length = Vector3.Distance(start, end);
                        float nextUvOffset = uvOffset + length * 0.125f;
                        // Writes four vertices per edge in a fixed order: bottom start, top start,
                        // bottom end, top end. Tangents are the normal turned 90 degrees about Y,
                        // and v runs from -0.125 at the bottom to 0 at the top (1 unit of depth
                        // times 0.125).
                        baseData.m_vertices[vertexIndex] = start - new Vector3(0f, depth, 0f);
                        baseData.m_normals[vertexIndex] = startNormal;
                        baseData.m_tangents[vertexIndex] = new Vector4(startNormal.z, 0f, -startNormal.x, 1f);
                        baseData.m_colors[vertexIndex] = white;
                        baseData.m_uvs[vertexIndex] = new Vector2(uvOffset, -0.125f);
                        baseData.m_uvs3[vertexIndex] = atlasPosition;
                        baseData.m_uvs4[vertexIndex] = atlasSize;
                        vertexIndex++;
                        baseData.m_vertices[vertexIndex] = start;
                        baseData.m_normals[vertexIndex] = startNormal;
                        baseData.m_tangents[vertexIndex] = new Vector4(startNormal.z, 0f, -startNormal.x, 1f);
                        baseData.m_colors[vertexIndex] = white;
                        baseData.m_uvs[vertexIndex] = new Vector2(uvOffset, 0f);
                        baseData.m_uvs3[vertexIndex] = atlasPosition;
                        baseData.m_uvs4[vertexIndex] = atlasSize;
                        vertexIndex++;
                        baseData.m_vertices[vertexIndex] = end - new Vector3(0f, depth, 0f);
                        baseData.m_normals[vertexIndex] = endNormal;
                        baseData.m_tangents[vertexIndex] = new Vector4(endNormal.z, 0f, -endNormal.x, 1f);
                        baseData.m_colors[vertexIndex] = white;
                        baseData.m_uvs[vertexIndex] = new Vector2(nextUvOffset, -0.125f);
                        baseData.m_uvs3[vertexIndex] = atlasPosition;
                        baseData.m_uvs4[vertexIndex] = atlasSize;
                        vertexIndex++;
                        baseData.m_vertices[vertexIndex] = end;
                        baseData.m_normals[vertexIndex] = endNormal;
                        baseData.m_tangents[vertexIndex] = new Vector4(endNormal.z, 0f, -endNormal.x, 1f);
                        baseData.m_colors[vertexIndex] = white;
                        baseData.m_uvs[vertexIndex] = new Vector2(nextUvOffset, 0f);
                        baseData.m_uvs3[vertexIndex] = atlasPosition;
                        baseData.m_uvs4[vertexIndex] = atlasSize;
                        vertexIndex++;
                        // After the increments, vertexIndex-4 to vertexIndex-1 are bottom start,
                        // top start, bottom end and top end. The two triangles are (bottom end,
                        // top start, bottom start) and (top end, top start, bottom end).
                        baseData.m_triangles[triangleIndex++] = vertexIndex - 2;
                        baseData.m_triangles[triangleIndex++] = vertexIndex - 3;
                        baseData.m_triangles[triangleIndex++] = vertexIndex - 4;
                        baseData.m_triangles[triangleIndex++] = vertexIndex - 1;
                        baseData.m_triangles[triangleIndex++] = vertexIndex - 3;
                        baseData.m_triangles[triangleIndex++] = vertexIndex - 2;
                        uvOffset = nextUvOffset;
                    }
                }
            }
        }
        else
        {
            // A missing skirt only logs a warning, and only for tags not marked m_noBase; the
            // combined meshes are still built without one.
            if (!this.m_noBase)
            {
                CODebugBase<LogChannel>.Warn(LogChannel.Core, "LOD has no base: " + base.gameObject.name, base.gameObject);
            }
        }
        // The budget counts all eight copies including the skirt. For example, 7000 LOD + 1000
        // skirt vertices gives 64000, which passes, while 8200 total gives 65600 and throws.
        if ((vertexCount + baseVertexCount) * 8 > 65000)
        {
            throw new PrefabException(this, "LOD has too many vertices");
        }
        RenderGroup.MeshData combined1 = new RenderGroup.MeshData(RenderGroup.VertexArrays.Vertices | RenderGroup.VertexArrays.Normals | RenderGroup.VertexArrays.Tangents | RenderGroup.VertexArrays.Uvs | RenderGroup.VertexArrays.Colors | RenderGroup.VertexArrays.Uvs3 | RenderGroup.VertexArrays.Uvs4, vertexCount + baseVertexCount, triangleCount + baseTriangleCount);
        RenderGroup.MeshData combined4 = new RenderGroup.MeshData(RenderGroup.VertexArrays.Vertices | RenderGroup.VertexArrays.Normals | RenderGroup.VertexArrays.Tangents | RenderGroup.VertexArrays.Uvs | RenderGroup.VertexArrays.Colors | RenderGroup.VertexArrays.Uvs3 | RenderGroup.VertexArrays.Uvs4, (vertexCount + baseVertexCount) * 4, (triangleCount + baseTriangleCount) * 4);
        RenderGroup.MeshData combined8 = new RenderGroup.MeshData(RenderGroup.VertexArrays.Vertices | RenderGroup.VertexArrays.Normals | RenderGroup.VertexArrays.Tangents | RenderGroup.VertexArrays.Uvs | RenderGroup.VertexArrays.Colors | RenderGroup.VertexArrays.Uvs3 | RenderGroup.VertexArrays.Uvs4, (vertexCount + baseVertexCount) * 8, (triangleCount + baseTriangleCount) * 8);
        int vertexOffset = 0;
        int triangleOffset = 0;
        // One pass over eight copies fills all three buffers: copy 0 goes into all of them, copies
        // 1 to 3 into combined4 and combined8, and copies 4 to 7 only into combined8. Each copy is
        // laid out as LOD indices, LOD vertices, skirt indices, then skirt vertices.
        for (int copy = 0; copy < 8; copy++)
        {
            // Copies differ only in vertex alpha: 0, 32, 64 and so on up to 224 for copy 7. The
            // source colour's own alpha is overwritten.
            byte alpha = (byte)(copy * 32);
            for (int t = 0; t < triangleCount; t++)
            {
                if (copy < 1)
                {
                    // Indices are shifted by vertexOffset, the number of vertices written by all
                    // earlier copies. The offset is read before this copy's LOD vertices are
                    // added, so the indices point at those vertices.
                    combined1.m_triangles[triangleOffset] = lodData.m_triangles[t] + vertexOffset;
                }
                if (copy < 4)
                {
                    combined4.m_triangles[triangleOffset] = lodData.m_triangles[t] + vertexOffset;
                }
                if (copy < 8)
                {
                    combined8.m_triangles[triangleOffset] = lodData.m_triangles[t] + vertexOffset;
                }
                triangleOffset++;
            }
            for (int v = 0; v < vertexCount; v++)
            {
                Color32 vertexColor = lodData.m_colors[v];
                vertexColor.a = alpha;
                if (copy < 1)
                {
                    combined1.m_vertices[vertexOffset] = lodData.m_vertices[v];
                    combined1.m_normals[vertexOffset] = lodData.m_normals[v];
                    combined1.m_tangents[vertexOffset] = lodData.m_tangents[v];
                    combined1.m_uvs[vertexOffset] = lodData.m_uvs[v];
                    combined1.m_uvs3[vertexOffset] = lodData.m_uvs3[v];
                    combined1.m_uvs4[vertexOffset] = lodData.m_uvs4[v];
                    combined1.m_colors[vertexOffset] = vertexColor;
                }
                if (copy < 4)
                {
                    combined4.m_vertices[vertexOffset] = lodData.m_vertices[v];
                    combined4.m_normals[vertexOffset] = lodData.m_normals[v];
                    combined4.m_tangents[vertexOffset] = lodData.m_tangents[v];
                    combined4.m_uvs[vertexOffset] = lodData.m_uvs[v];
                    combined4.m_uvs3[vertexOffset] = lodData.m_uvs3[v];
                    combined4.m_uvs4[vertexOffset] = lodData.m_uvs4[v];
                    combined4.m_colors[vertexOffset] = vertexColor;
                }
                if (copy < 8)
                {
                    combined8.m_vertices[vertexOffset] = lodData.m_vertices[v];
                    combined8.m_normals[vertexOffset] = lodData.m_normals[v];
                    combined8.m_tangents[vertexOffset] = lodData.m_tangents[v];
                    combined8.m_uvs[vertexOffset] = lodData.m_uvs[v];
                    combined8.m_uvs3[vertexOffset] = lodData.m_uvs3[v];
                    combined8.m_uvs4[vertexOffset] = lodData.m_uvs4[v];
                    combined8.m_colors[vertexOffset] = vertexColor;
                }
                vertexOffset++;
            }
            // With no skirt both skirt counts are 0, so these loops do not run and baseData, which
            // is null then, is never read.
            for (int bt = 0; bt < baseTriangleCount; bt++)
            {
                if (copy < 1)
                {
                    // The skirt indices are offset after this copy's LOD vertices have been
                    // counted, so they point at the skirt vertices written next.
                    combined1.m_triangles[triangleOffset] = baseData.m_triangles[bt] + vertexOffset;
                }
                if (copy < 4)
                {
                    combined4.m_triangles[triangleOffset] = baseData.m_triangles[bt] + vertexOffset;
                }
                if (copy < 8)
                {
                    combined8.m_triangles[triangleOffset] = baseData.m_triangles[bt] + vertexOffset;
                }
                triangleOffset++;
            }
            for (int bv = 0; bv < baseVertexCount; bv++)
            {
                Color32 baseColor = baseData.m_colors[bv];
                baseColor.a = alpha;
                if (copy < 1)
                {
                    combined1.m_vertices[vertexOffset] = baseData.m_vertices[bv];
                    combined1.m_normals[vertexOffset] = baseData.m_normals[bv];
                    combined1.m_tangents[vertexOffset] = baseData.m_tangents[bv];
                    combined1.m_uvs[vertexOffset] = baseData.m_uvs[bv];
                    combined1.m_uvs3[vertexOffset] = baseData.m_uvs3[bv];
                    combined1.m_uvs4[vertexOffset] = baseData.m_uvs4[bv];
                    combined1.m_colors[vertexOffset] = baseColor;
                }
                if (copy < 4)
                {
                    combined4.m_vertices[vertexOffset] = baseData.m_vertices[bv];
                    combined4.m_normals[vertexOffset] = baseData.m_normals[bv];
                    combined4.m_tangents[vertexOffset] = baseData.m_tangents[bv];
                    combined4.m_uvs[vertexOffset] = baseData.m_uvs[bv];
                    combined4.m_uvs3[vertexOffset] = baseData.m_uvs3[bv];
                    combined4.m_uvs4[vertexOffset] = baseData.m_uvs4[bv];
                    combined4.m_colors[vertexOffset] = baseColor;
                }
                if (copy < 8)
                {
                    combined8.m_vertices[vertexOffset] = baseData.m_vertices[bv];
                    combined8.m_normals[vertexOffset] = baseData.m_normals[bv];
                    combined8.m_tangents[vertexOffset] = baseData.m_tangents[bv];
                    combined8.m_uvs[vertexOffset] = baseData.m_uvs[bv];
                    combined8.m_uvs3[vertexOffset] = baseData.m_uvs3[bv];
                    combined8.m_uvs4[vertexOffset] = baseData.m_uvs4[bv];
                    combined8.m_colors[vertexOffset] = baseColor;
                }
                vertexOffset++;
            }
        }
        // The intermediate data is kept on the instance, and PopulateMesh writes each buffer into
        // its reused Mesh.
        this.m_lodMeshData = lodData;
        this.m_lodMeshBase = baseData;
        combined1.PopulateMesh(this.m_lodMeshCombined1);
        combined4.PopulateMesh(this.m_lodMeshCombined4);
        combined8.PopulateMesh(this.m_lodMeshCombined8);
    }

    /// <summary>
    /// Collects every MeshFilter and SkinnedMeshRenderer under this object, including inactive
    /// ones. With none, each generated field is set to an empty array or zero instead of keeping
    /// values from an earlier run.
    /// </summary>
    public void CalculateGeneratedInfo()
    {
        MeshFilter[] meshFilters = base.GetComponentsInChildren<MeshFilter>(true);
        SkinnedMeshRenderer[] skinnedRenderers = base.GetComponentsInChildren<SkinnedMeshRenderer>(true);
        if (meshFilters.Length == 0 && skinnedRenderers.Length == 0)
        {
            this.m_generatedInfo.m_baseArea = new Vector2[0];
            this.m_generatedInfo.m_baseNormals = new Vector2[0];
            this.m_generatedInfo.m_size = default(Vector3);
            this.m_generatedInfo.m_min = default(Vector3);
            this.m_generatedInfo.m_max = default(Vector3);
            this.m_generatedInfo.m_walkWidth = 0;
            this.m_generatedInfo.m_walkLength = 0;
            this.m_generatedInfo.m_walkLevel = new float[0];
            this.m_generatedInfo.m_heights = new float[0];
            this.m_generatedInfo.m_triangleArea = 0f;
            this.m_generatedInfo.m_uvmapArea = 0f;
            return;
        }
        this.CalculateGeneratedInfo(meshFilters, skinnedRenderers);
    }

    /// <summary>
    /// Filter meshes are listed before skinned meshes, so mesh 0 is the first filter's mesh
    /// whenever one exists. Only mesh 0 supplies the ground outline and receives the skirt. Pass
    /// one gathers bounds, UV area and the outline count; pass two fills the height grid, the walk
    /// grid and the outline; pass three rewrites mesh 0.
    /// </summary>
    public void CalculateGeneratedInfo(MeshFilter[] filters, SkinnedMeshRenderer[] renderers2)
    {
        FastList<Mesh> meshes = new FastList<Mesh>();
        bool hasFilterMesh = false;
        bool hasSkinnedMesh = false;
        for (int i = 0; i < filters.Length; i++)
        {
            if (filters[i].sharedMesh != null)
            {
                meshes.Add(filters[i].sharedMesh);
                hasFilterMesh = true;
            }
        }
        for (int j = 0; j < renderers2.Length; j++)
        {
            if (renderers2[j].sharedMesh != null)
            {
                meshes.Add(renderers2[j].sharedMesh);
                hasSkinnedMesh = true;
            }
        }
        // The outline extents start at 0, so the derived footprint always contains the origin.
        // maxY also starts at 0, so the height is never negative.
        float minX = 0f;
        float maxX = 0f;
        float maxY = 0f;
        float minZ = 0f;
        float maxZ = 0f;
        this.m_generatedInfo.m_min = new Vector3(100000f, 100000f, 100000f);
        this.m_generatedInfo.m_max = new Vector3(-100000f, -100000f, -100000f);
        this.m_generatedInfo.m_triangleArea = 0f;
        this.m_generatedInfo.m_uvmapArea = 0f;
        // baseCount counts ground edges of mesh 0. suspiciousCount counts triangles whose UV box
        // lies entirely outside -0.1..1.1 on some axis, or whose area is NaN; those triangles add
        // no area.
        int baseCount = 0;
        int suspiciousCount = 0;
        for (int k = 0; k < meshes.m_size; k++)
        {
            Vector3[] vertices = meshes.m_buffer[k].vertices;
            Vector2[] uv = meshes.m_buffer[k].uv;
            for (int l = 0; l < vertices.Length; l++)
            {
                maxY = Mathf.Max(maxY, vertices[l].y);
                this.m_generatedInfo.m_min = Vector3.Min(this.m_generatedInfo.m_min, vertices[l]);
                this.m_generatedInfo.m_max = Vector3.Max(this.m_generatedInfo.m_max, vertices[l]);
            }
            int[] triangles = meshes.m_buffer[k].triangles;
            float triangleArea = 0f;
            float uvmapArea = 0f;
            for (int m = 0; m < triangles.Length; m += 3)
            {
                int index0 = triangles[m];
                int index1 = triangles[m + 1];
                int index2 = triangles[m + 2];
                Vector2 uv0 = uv[index0];
                Vector2 uv1 = uv[index1];
                Vector2 uv2 = uv[index2];
                Vector2 uvMin = Vector2.Min(Vector2.Min(uv0, uv1), uv2);
                Vector2 uvMax = Vector2.Max(Vector2.Max(uv0, uv1), uv2);
                // For example, a triangle with all u values at 2 has uvMin.x = 2 > 1.1 and is
                // counted as suspicious.
                if (uvMin.x > 1.1f || uvMin.y > 1.1f || uvMax.x < -0.1f || uvMax.y < -0.1f)
                {
                    suspiciousCount++;
                }
                else
                {
                    float area = ColossalFramework.Math.Triangle3.Area(vertices[index0], vertices[index1], vertices[index2]);
                    float uvArea = ColossalFramework.Math.Triangle2.Area(uv0, uv1, uv2);
                    if (float.IsNaN(area) || float.IsNaN(uvArea))
                    {
                        suspiciousCount++;
                    }
                    else
                    {
                        triangleArea += area;
                        uvmapArea += uvArea;
                    }
                }
                // Ground edges and the X/Z outline extents come only from mesh 0, using the same
                // two-vertices-in-band rule as InitMeshData.
                if (k == 0)
                {
                    bool ground0 = vertices[index0].y > -0.04f && vertices[index0].y < 0.04f;
                    bool ground1 = vertices[index1].y > -0.04f && vertices[index1].y < 0.04f;
                    bool ground2 = vertices[index2].y > -0.04f && vertices[index2].y < 0.04f;
                    if (!ground0 || !ground1 || !ground2)
                    {
                        if (ground0 && ground1 || (ground1 && ground2) || (ground2 && ground0))
                        {
                            baseCount++;
                            if (ground0)
                            {
                                minX = Mathf.Min(minX, vertices[index0].x);
                                maxX = Mathf.Max(maxX, vertices[index0].x);
                                minZ = Mathf.Min(minZ, vertices[index0].z);
                                maxZ = Mathf.Max(maxZ, vertices[index0].z);
                            }
                            if (ground1)
                            {
                                minX = Mathf.Min(minX, vertices[index1].x);
                                maxX = Mathf.Max(maxX, vertices[index1].x);
                                minZ = Mathf.Min(minZ, vertices[index1].z);
                                maxZ = Mathf.Max(maxZ, vertices[index1].z);
                            }
                            if (ground2)
                            {
                                minX = Mathf.Min(minX, vertices[index2].x);
                                maxX = Mathf.Max(maxX, vertices[index2].x);
                                minZ = Mathf.Min(minZ, vertices[index2].z);
                                maxZ = Mathf.Max(maxZ, vertices[index2].z);
                            }
                        }
                    }
                }
            }
            // The triangle and UV areas are kept as a pair, both taken from the single mesh with
            // the largest triangle area, not summed across meshes.
            if (triangleArea > this.m_generatedInfo.m_triangleArea)
            {
                this.m_generatedInfo.m_triangleArea = triangleArea;
                this.m_generatedInfo.m_uvmapArea = uvmapArea;
            }
        }
        if (suspiciousCount != 0)
        {
            Debug.LogWarning(string.Concat(new object[]
            {
                "Suspicious uv coordinates (",
                suspiciousCount,
                " polygons): ",
                base.gameObject.name
            }), base.gameObject);
        }
        // The footprint is centred on the origin, using twice the larger side of each axis. For
        // example, minX = -3 and maxX = 5 give width 10. Only ground-edge vertices of mesh 0 set X
        // and Z, while Y uses all meshes.
        this.m_generatedInfo.m_size = new Vector3(Mathf.Max(-minX, maxX) * 2f, maxY, Mathf.Max(-minZ, maxZ) * 2f);
        // The outline holds two points per ground edge, with a flattened normal for each point.
        this.m_generatedInfo.m_baseArea = new Vector2[baseCount * 2];
        this.m_generatedInfo.m_baseNormals = new Vector2[baseCount * 2];
        // A 17 by 17 grid (289 values) indexed gridZ*17 + gridX and spanning m_min to m_max in 16
        // steps per axis. It starts at 0, and the Max below never lowers a value, so heights below
        // 0 are not recorded.
        this.m_generatedInfo.m_heights = new float[289];
        // The walk grid has one cell per unit of the rounded footprint, for example 10 by 6 cells
        // for a size of (10, y, 6). -1E+06 marks a cell with no walkable surface.
        this.m_generatedInfo.m_walkWidth = Mathf.RoundToInt(this.m_generatedInfo.m_size.x);
        this.m_generatedInfo.m_walkLength = Mathf.RoundToInt(this.m_generatedInfo.m_size.z);
        this.m_generatedInfo.m_walkLevel = new float[this.m_generatedInfo.m_walkWidth * this.m_generatedInfo.m_walkLength];
        for (int n = 0; n < this.m_generatedInfo.m_walkLevel.Length; n++)
        {
            this.m_generatedInfo.m_walkLevel[n] = -1E+06f;
        }
        // walkLevel holds area-weighted sums of hit heights, and walkWeights holds the summed
        // areas; the division after the loop turns each sum into an average.
        float[] walkWeights = new float[this.m_generatedInfo.m_walkWidth * this.m_generatedInfo.m_walkLength];
        BoneWeight[] baseWeights = null;
        // Bone weights are carried over only when every mesh is skinned, that is, when no
        // MeshFilter contributed a mesh.
        if (hasSkinnedMesh && !hasFilterMesh)
        {
            baseWeights = new BoneWeight[baseCount * 2];
        }
        // baseCount is reused as the outline write index. This pass applies the same ground test
        // in the same order, so it writes exactly the entries counted in the first pass.
        baseCount = 0;
        for (int meshIndex = 0; meshIndex < meshes.m_size; meshIndex++)
        {
            Vector3[] meshVertices = meshes.m_buffer[meshIndex].vertices;
            Vector3[] meshNormals = meshes.m_buffer[meshIndex].normals;
            BoneWeight[] meshWeights = null;
            if (hasSkinnedMesh && !hasFilterMesh)
            {
                meshWeights = meshes.m_buffer[meshIndex].boneWeights;
            }
            int[] meshTriangles = meshes.m_buffer[meshIndex].triangles;
            for (int t = 0; t < meshTriangles.Length; t += 3)
            {
                int index0 = meshTriangles[t];
                int index1 = meshTriangles[t + 1];
                int index2 = meshTriangles[t + 2];
                // The height grid is sampled only when the bounds have width in X and Z; otherwise
                // the divisions below would be by zero.
                if (this.m_generatedInfo.m_max.x > this.m_generatedInfo.m_min.x && this.m_generatedInfo.m_max.z > this.m_generatedInfo.m_min.z)
                {
                    Vector3 triangleMin = Vector3.Min(Vector3.Min(meshVertices[index0], meshVertices[index1]), meshVertices[index2]);
                    Vector3 triangleMax = Vector3.Max(Vector3.Max(meshVertices[index0], meshVertices[index1]), meshVertices[index2]);
                    // Picks the grid points under the triangle's box. For example, with min.x = -4
                    // and a width of 8, a triangle from x = -1 to 1 covers columns floor(3*2) = 6
                    // through ceil(5*2) = 10.
                    int minGridX = Mathf.Clamp(Mathf.FloorToInt((triangleMin.x - this.m_generatedInfo.m_min.x) * 16f / (this.m_generatedInfo.m_max.x - this.m_generatedInfo.m_min.x)), 0, 16);
                    int maxGridX = Mathf.Clamp(Mathf.CeilToInt((triangleMax.x - this.m_generatedInfo.m_min.x) * 16f / (this.m_generatedInfo.m_max.x - this.m_generatedInfo.m_min.x)), 0, 16);
                    int minGridZ = Mathf.Clamp(Mathf.FloorToInt((triangleMin.z - this.m_generatedInfo.m_min.z) * 16f / (this.m_generatedInfo.m_max.z - this.m_generatedInfo.m_min.z)), 0, 16);
                    int maxGridZ = Mathf.Clamp(Mathf.CeilToInt((triangleMax.z - this.m_generatedInfo.m_min.z) * 16f / (this.m_generatedInfo.m_max.z - this.m_generatedInfo.m_min.z)), 0, 16);
                    for (int gridZ = minGridZ; gridZ <= maxGridZ; gridZ++)
                    {
                        for (int gridX = minGridX; gridX <= maxGridX; gridX++)
                        {
                            Vector3 rayStart;
                            rayStart.x = gridX * (this.m_generatedInfo.m_max.x - this.m_generatedInfo.m_min.x) * 0.0625f + this.m_generatedInfo.m_min.x;
                            // The ray runs from 10 units above the top to 10 units below the
                            // bottom, and hitT is the fraction along it, so start + (end -
                            // start)*hitT is the hit height.
                            rayStart.y = this.m_generatedInfo.m_max.y + 10f;
                            rayStart.z = gridZ * (this.m_generatedInfo.m_max.z - this.m_generatedInfo.m_min.z) * 0.0625f + this.m_generatedInfo.m_min.z;
                            Vector3 rayEnd = rayStart;
                            rayEnd.y = this.m_generatedInfo.m_min.y - 10f;
                            float hitU;
                            float hitV;
                            float hitT;
                            if (ColossalFramework.Math.Triangle3.Intersect(meshVertices[index0], meshVertices[index1], meshVertices[index2], rayStart, rayEnd, out hitU, out hitV, out hitT))
                            {
                                this.m_generatedInfo.m_heights[gridZ * 17 + gridX] = Mathf.Max(this.m_generatedInfo.m_heights[gridZ * 17 + gridX], rayStart.y + (rayEnd.y - rayStart.y) * hitT);
                            }
                        }
                    }
                }
                // Only triangles facing up with normal.y > 0.7 (within about 45.6 degrees of
                // vertical) and an area above 0.01 count as walkable. The normal follows the
                // triangle's winding.
                if (this.m_generatedInfo.m_walkWidth != 0 && this.m_generatedInfo.m_walkLength != 0)
                {
                    Vector3 normal = Vector3.Normalize(Vector3.Cross(meshVertices[index1] - meshVertices[index0], meshVertices[index2] - meshVertices[index0]));
                    float area = ColossalFramework.Math.Triangle3.Area(meshVertices[index0], meshVertices[index1], meshVertices[index2]);
                    if (normal.y > 0.7f && area > 0.01f)
                    {
                        Vector3 triangleMin = Vector3.Min(Vector3.Min(meshVertices[index0], meshVertices[index1]), meshVertices[index2]);
                        Vector3 triangleMax = Vector3.Max(Vector3.Max(meshVertices[index0], meshVertices[index1]), meshVertices[index2]);
                        // Cell c is centred at c + 0.5 - width/2. For example, with a width of 10,
                        // x = -5 rounds to cell 0, centred at -4.5.
                        int minCellX = Mathf.Clamp(Mathf.RoundToInt(triangleMin.x + this.m_generatedInfo.m_walkWidth * 0.5f), 0, this.m_generatedInfo.m_walkWidth - 1);
                        int maxCellX = Mathf.Clamp(Mathf.RoundToInt(triangleMax.x + this.m_generatedInfo.m_walkWidth * 0.5f), 0, this.m_generatedInfo.m_walkWidth - 1);
                        int minCellZ = Mathf.Clamp(Mathf.RoundToInt(triangleMin.z + this.m_generatedInfo.m_walkLength * 0.5f), 0, this.m_generatedInfo.m_walkLength - 1);
                        int maxCellZ = Mathf.Clamp(Mathf.RoundToInt(triangleMax.z + this.m_generatedInfo.m_walkLength * 0.5f), 0, this.m_generatedInfo.m_walkLength - 1);
                        for (int cellZ = minCellZ; cellZ <= maxCellZ; cellZ++)
                        {
                            for (int cellX = minCellX; cellX <= maxCellX; cellX++)
                            {
                                Vector3 rayStart;
                                rayStart.x = cellX + 0.5f - this.m_generatedInfo.m_walkWidth * 0.5f;
                                rayStart.y = this.m_generatedInfo.m_max.y + 10f;
                                rayStart.z = cellZ + 0.5f - this.m_generatedInfo.m_walkLength * 0.5f;
                                Vector3 rayEnd = rayStart;
                                rayEnd.y = this.m_generatedInfo.m_min.y - 10f;
                                float hitU;
                                float hitV;
                                float hitT;
                                if (ColossalFramework.Math.Triangle3.Intersect(meshVertices[index0], meshVertices[index1], meshVertices[index2], rayStart, rayEnd, out hitU, out hitV, out hitT))
                                {
                                    int cell = cellZ * this.m_generatedInfo.m_walkWidth + cellX;
                                    float level = rayStart.y + (rayEnd.y - rayStart.y) * hitT;
                                    // The stored value is a sum, so it is divided by its weight to
                                    // compare against the current average. An untouched cell stays
                                    // at the -1E+06 sentinel.
                                    float currentLevel = this.m_generatedInfo.m_walkLevel[cell];
                                    float weight = walkWeights[cell];
                                    if (weight != 0f)
                                    {
                                        currentLevel /= weight;
                                    }
                                    // A hit is used only if it is nearer to height 0 than the
                                    // current average, so the surface closest to ground level
                                    // wins. Within 2 units it is blended in by area; otherwise it
                                    // replaces the cell. For example, average 3.0 (weight 2) plus
                                    // a hit of 2.5 with area 1 gives 8.5/3 ≈ 2.83, while a hit of
                                    // 0.2 replaces it.
                                    if (Mathf.Abs(level) < Mathf.Abs(currentLevel))
                                    {
                                        if (Mathf.Abs(level - currentLevel) < 2f)
                                        {
                                            this.m_generatedInfo.m_walkLevel[cell] += level * area;
                                            walkWeights[cell] += area;
                                        }
                                        else
                                        {
                                            this.m_generatedInfo.m_walkLevel[cell] = level * area;
                                            walkWeights[cell] = area;
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                // Outline points come only from mesh 0, matching the count taken in the first
                // pass.
                if (meshIndex != 0)
                {
                    continue;
                }
                bool ground0 = meshVertices[index0].y > -0.04f && meshVertices[index0].y < 0.04f;
                bool ground1 = meshVertices[index1].y > -0.04f && meshVertices[index1].y < 0.04f;
                bool ground2 = meshVertices[index2].y > -0.04f && meshVertices[index2].y < 0.04f;
                if (ground0 && ground1 && ground2)
                {
                    continue;
                }
                // Edge points are stored in winding order, as in InitMeshData, so each consecutive
                // pair b, b+1 is one edge.
                if (ground0 && ground1)
                {
                    this.m_generatedInfo.m_baseArea[baseCount] = new Vector2(meshVertices[index0].x, meshVertices[index0].z);
                    this.m_generatedInfo.m_baseNormals[baseCount] = new Vector2(meshNormals[index0].x, meshNormals[index0].z).normalized;
                    // A normal that is nearly vertical flattens to almost nothing and is replaced
                    // by the direction from the origin to the point.
                    if (this.m_generatedInfo.m_baseNormals[baseCount].sqrMagnitude < 0.01f)
                    {
                        this.m_generatedInfo.m_baseNormals[baseCount] = this.m_generatedInfo.m_baseArea[baseCount].normalized;
                    }
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        baseWeights[baseCount] = meshWeights[index0];
                    }
                    baseCount++;
                    this.m_generatedInfo.m_baseArea[baseCount] = new Vector2(meshVertices[index1].x, meshVertices[index1].z);
                    this.m_generatedInfo.m_baseNormals[baseCount] = new Vector2(meshNormals[index1].x, meshNormals[index1].z).normalized;
                    if (this.m_generatedInfo.m_baseNormals[baseCount].sqrMagnitude < 0.01f)
                    {
                        this.m_generatedInfo.m_baseNormals[baseCount] = this.m_generatedInfo.m_baseArea[baseCount].normalized;
                    }
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        baseWeights[baseCount] = meshWeights[index1];
                    }
                    baseCount++;
                }
                else if (ground1 && ground2)
                {
                    this.m_generatedInfo.m_baseArea[baseCount] = new Vector2(meshVertices[index1].x, meshVertices[index1].z);
                    this.m_generatedInfo.m_baseNormals[baseCount] = new Vector2(meshNormals[index1].x, meshNormals[index1].z).normalized;
                    if (this.m_generatedInfo.m_baseNormals[baseCount].sqrMagnitude < 0.01f)
                    {
                        this.m_generatedInfo.m_baseNormals[baseCount] = this.m_generatedInfo.m_baseArea[baseCount].normalized;
                    }
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        baseWeights[baseCount] = meshWeights[index1];
                    }
                    baseCount++;
                    this.m_generatedInfo.m_baseArea[baseCount] = new Vector2(meshVertices[index2].x, meshVertices[index2].z);
                    this.m_generatedInfo.m_baseNormals[baseCount] = new Vector2(meshNormals[index2].x, meshNormals[index2].z).normalized;
                    if (this.m_generatedInfo.m_baseNormals[baseCount].sqrMagnitude < 0.01f)
                    {
                        this.m_generatedInfo.m_baseNormals[baseCount] = this.m_generatedInfo.m_baseArea[baseCount].normalized;
                    }
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        baseWeights[baseCount] = meshWeights[index2];
                    }
                    baseCount++;
                }
                else if (ground2 && ground0)
                {
                    this.m_generatedInfo.m_baseArea[baseCount] = new Vector2(meshVertices[index2].x, meshVertices[index2].z);
                    this.m_generatedInfo.m_baseNormals[baseCount] = new Vector2(meshNormals[index2].x, meshNormals[index2].z).normalized;
                    if (this.m_generatedInfo.m_baseNormals[baseCount].sqrMagnitude < 0.01f)
                    {
                        this.m_generatedInfo.m_baseNormals[baseCount] = this.m_generatedInfo.m_baseArea[baseCount].normalized;
                    }
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        baseWeights[baseCount] = meshWeights[index2];
                    }
                    baseCount++;
                    this.m_generatedInfo.m_baseArea[baseCount] = new Vector2(meshVertices[index0].x, meshVertices[index0].z);
                    this.m_generatedInfo.m_baseNormals[baseCount] = new Vector2(meshNormals[index0].x, meshNormals[index0].z).normalized;
                    if (this.m_generatedInfo.m_baseNormals[baseCount].sqrMagnitude < 0.01f)
                    {
                        this.m_generatedInfo.m_baseNormals[baseCount] = this.m_generatedInfo.m_baseArea[baseCount].normalized;
                    }
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        baseWeights[baseCount] = meshWeights[index0];
                    }
                    baseCount++;
                }
            }
        }
        // Divides each sum by its weight to get the average level. Cells that were never hit keep
        // -1E+06.
        for (int w = 0; w < this.m_generatedInfo.m_walkLevel.Length; w++)
        {
            float weight = walkWeights[w];
            if (weight != 0f)
            {
                this.m_generatedInfo.m_walkLevel[w] /= weight;
            }
        }
        // A default Bounds is a zero-size box at the origin, so the encapsulated result always
        // includes the origin. Without any ground edge the loop below is skipped, and the
        // renderers receive this zero-size box.
        Bounds totalBounds = new Bounds();
        if (baseCount != 0)
        {
            for (int meshIndex = 0; meshIndex < meshes.m_size; meshIndex++)
            {
                // Only mesh 0 is rebuilt with a skirt; the other meshes only add their existing
                // bounds.
                if (meshIndex == 0)
                {
                    Vector3[] vertices = meshes.m_buffer[meshIndex].vertices;
                    Vector3[] normals = meshes.m_buffer[meshIndex].normals;
                    Vector4[] tangents = meshes.m_buffer[meshIndex].tangents;
                    Color32[] colors = meshes.m_buffer[meshIndex].colors32;
                    Vector2[] uvs = meshes.m_buffer[meshIndex].uv;
                    BoneWeight[] boneWeights = null;
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        boneWeights = meshes.m_buffer[meshIndex].boneWeights;
                    }
                    int[] triangles = meshes.m_buffer[meshIndex].triangles;
                    // Each outline point adds 2 vertices and 3 indices, since each edge of two
                    // points adds a quad of 4 vertices and 6 indices.
                    Vector3[] newVertices = new Vector3[vertices.Length + baseCount * 2];
                    Vector3[] newNormals = new Vector3[vertices.Length + baseCount * 2];
                    Vector4[] newTangents = new Vector4[vertices.Length + baseCount * 2];
                    Color32[] newColors = new Color32[vertices.Length + baseCount * 2];
                    Vector2[] newUvs = new Vector2[vertices.Length + baseCount * 2];
                    BoneWeight[] newBoneWeights = null;
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        newBoneWeights = new BoneWeight[vertices.Length + baseCount * 2];
                    }
                    int[] newTriangles = new int[triangles.Length + baseCount * 3];
                    Array.Copy(vertices, newVertices, vertices.Length);
                    Array.Copy(normals, newNormals, normals.Length);
                    Array.Copy(tangents, newTangents, tangents.Length);
                    Array.Copy(uvs, newUvs, uvs.Length);
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        Array.Copy(boneWeights, newBoneWeights, boneWeights.Length);
                    }
                    Array.Copy(triangles, newTriangles, triangles.Length);
                    int vertexIndex = vertices.Length;
                    int triangleIndex = triangles.Length;
                    // Original vertices get alpha 0, white when the mesh has no colour for them,
                    // while skirt vertices get alpha 255, so alpha separates skirt from original
                    // geometry.
                    for (int v = 0; v < vertices.Length; v++)
                    {
                        Color32 color;
                        if (v < colors.Length)
                        {
                            color = colors[v];
                            color.a = 0;
                        }
                        else
                        {
                            color = new Color32(255, 255, 255, 0);
                        }
                        newColors[v] = color;
                    }
                    Color32 baseColor = new Color32(255, 255, 255, 255);
                    float depth = 1f;
                    float uvOffset = 0f;
                    // Builds the same four-vertex, two-triangle quad per edge as InitMeshData,
                    // with the skirt 1 unit deep and u advancing 0.125 per unit of edge length.
                    for (int b = 0; b < this.m_generatedInfo.m_baseArea.Length; b += 2)
                    {
                        Vector3 start = new Vector3(this.m_generatedInfo.m_baseArea[b].x, 0f, this.m_generatedInfo.m_baseArea[b].y);
                        Vector3 end = new Vector3(this.m_generatedInfo.m_baseArea[b + 1].x, 0f, this.m_generatedInfo.m_baseArea[b + 1].y);
                        Vector3 startNormal = new Vector3(this.m_generatedInfo.m_baseNormals[b].x, 0f, this.m_generatedInfo.m_baseNormals[b].y);
                        Vector3 endNormal = new Vector3(this.m_generatedInfo.m_baseNormals[b + 1].x, 0f, this.m_generatedInfo.m_baseNormals[b + 1].y);
                        float length = Vector3.Distance(start, end);
                        float nextUvOffset = uvOffset + length * 0.125f;
                        newVertices[vertexIndex] = start - new Vector3(0f, depth, 0f);
                        newNormals[vertexIndex] = startNormal;
                        newTangents[vertexIndex] = new Vector4(startNormal.z, 0f, -startNormal.x, 1f);
                        newColors[vertexIndex] = baseColor;
                        newUvs[vertexIndex] = new Vector2(uvOffset, -0.125f);
                        if (hasSkinnedMesh && !hasFilterMesh)
                        {
                            newBoneWeights[vertexIndex] = baseWeights[b];
                        }
                        vertexIndex++;
                        newVertices[vertexIndex] = start;
                        newNormals[vertexIndex] = startNormal;
                        newTangents[vertexIndex] = new Vector4(startNormal.z, 0f, -startNormal.x, 1f);
                        newColors[vertexIndex] = baseColor;
                        newUvs[vertexIndex] = new Vector2(uvOffset, 0f);
                        if (hasSkinnedMesh && !hasFilterMesh)
                        {
                            newBoneWeights[vertexIndex] = baseWeights[b];
                        }
                        vertexIndex++;
                        newVertices[vertexIndex] = end - new Vector3(0f, depth, 0f);
                        newNormals[vertexIndex] = endNormal;
                        newTangents[vertexIndex] = new Vector4(endNormal.z, 0f, -endNormal.x, 1f);
                        newColors[vertexIndex] = baseColor;
                        newUvs[vertexIndex] = new Vector2(nextUvOffset, -0.125f);
                        if (hasSkinnedMesh && !hasFilterMesh)
                        {
                            newBoneWeights[vertexIndex] = baseWeights[b + 1];
                        }
                        vertexIndex++;
                        newVertices[vertexIndex] = end;
                        newNormals[vertexIndex] = endNormal;
                        newTangents[vertexIndex] = new Vector4(endNormal.z, 0f, -endNormal.x, 1f);
                        newColors[vertexIndex] = baseColor;
                        newUvs[vertexIndex] = new Vector2(nextUvOffset, 0f);
                        if (hasSkinnedMesh && !hasFilterMesh)
                        {
                            newBoneWeights[vertexIndex] = baseWeights[b + 1];
                        }
                        vertexIndex++;
                        newTriangles[triangleIndex++] = vertexIndex - 2;
                        newTriangles[triangleIndex++] = vertexIndex - 3;
                        newTriangles[triangleIndex++] = vertexIndex - 4;
                        newTriangles[triangleIndex++] = vertexIndex - 1;
                        newTriangles[triangleIndex++] = vertexIndex - 3;
                        newTriangles[triangleIndex++] = vertexIndex - 2;
                        uvOffset = nextUvOffset;
                    }
                    // The sharedMesh object itself is rewritten, so any later pass over it sees
                    // the skirt as part of its geometry. Triangles are assigned after all vertex
                    // arrays, so every index refers to a vertex that already exists.
                    meshes.m_buffer[meshIndex].Clear(false);
                    meshes.m_buffer[meshIndex].vertices = newVertices;
                    meshes.m_buffer[meshIndex].normals = newNormals;
                    meshes.m_buffer[meshIndex].tangents = newTangents;
                    meshes.m_buffer[meshIndex].colors32 = newColors;
                    meshes.m_buffer[meshIndex].uv = newUvs;
                    if (hasSkinnedMesh && !hasFilterMesh)
                    {
                        meshes.m_buffer[meshIndex].boneWeights = newBoneWeights;
                        // For skinned-only meshes, each vertex position is also stored in uv2 as
                        // (x, y) and in uv3 as (z, 1).
                        Vector2[] uvs2 = new Vector2[newVertices.Length];
                        Vector2[] uvs3 = new Vector2[newVertices.Length];
                        for (int p = 0; p < newVertices.Length; p++)
                        {
                            Vector3 position = newVertices[p];
                            uvs2[p] = new Vector2(position.x, position.y);
                            uvs3[p] = new Vector2(position.z, 1f);
                        }
                        meshes.m_buffer[meshIndex].uv2 = uvs2;
                        meshes.m_buffer[meshIndex].uv3 = uvs3;
                    }
                    meshes.m_buffer[meshIndex].triangles = newTriangles;
                    // Passing false keeps the mesh data readable on the CPU after upload.
                    meshes.m_buffer[meshIndex].UploadMeshData(false);
                    Bounds bounds = meshes.m_buffer[meshIndex].bounds;
                    Vector3 min = bounds.min;
                    // The bounds are extended down to at least y = -16, which covers the 1-unit
                    // skirt below ground.
                    min.y = Mathf.Min(min.y, -16f);
                    bounds.min = min;
                    meshes.m_buffer[meshIndex].bounds = bounds;
                    totalBounds.Encapsulate(bounds);
                }
                else
                {
                    Bounds meshBounds = meshes.m_buffer[meshIndex].bounds;
                    totalBounds.Encapsulate(meshBounds);
                }
            }
        }
        // Every skinned renderer receives the same combined bounds, whichever mesh it draws.
        for (int r = 0; r < renderers2.Length; r++)
        {
            renderers2[r].localBounds = totalBounds;
        }
    }
}
