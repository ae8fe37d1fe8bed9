/*
 * Holds one decoration's mesh and its own render material. Initialize takes the mesh from the
 * MeshFilter and builds the material from the terrain decoration shader, copying in the
 * MeshRenderer material's properties. OnDestroy frees that material.
 */
using UnityEngine;
using ColossalFramework;

public class DecorationInfo : MonoBehaviour {
    [System.NonSerialized]
    public bool m_initialized;
    [System.NonSerialized]
    public Mesh m_mesh;
    [System.NonSerialized]
    public Material m_renderMaterial;

    public void Initialize(TerrainProperties properties) {
        // This is set before the component lookups, so an object with no MeshFilter, MeshRenderer
        // or material still counts as initialized and is not retried.
        m_initialized = true;
        var meshFilter = GetComponent<MeshFilter>();
        if (meshFilter != null) {
            m_mesh = meshFilter.sharedMesh;
        }
        var meshRenderer = GetComponent<MeshRenderer>();
        if (meshRenderer != null) {
            m_renderMaterial = new Material(properties.m_decoRenderShader);
            var material = meshRenderer.sharedMaterial;
            if (material == null) {
                CODebugBase<LogChannel>.Error(LogChannel.Core, gameObject.name + ": NULL material", gameObject);
            } else {
                m_renderMaterial.CopyPropertiesFromMaterial(material);
            }
        }
    }

    void OnDestroy() {
        if (m_renderMaterial != null) {
            Destroy(m_renderMaterial);
            m_renderMaterial = null;
        }
    }
}
