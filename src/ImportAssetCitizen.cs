/*
 * Imports citizen models that use skinned meshes. It redirects the mesh, shader and renderer
 * lookups to the first SkinnedMeshRenderer among the children, so the base import path works on
 * skinned models. An Animator is set up after the base data is generated, and transforms are
 * ignored.
 */
using System;
using ColossalFramework.Assets;
using UnityEngine;

public class ImportAssetCitizen : ImportAssetLodded
{
    public ImportAssetCitizen(GameObject template, PreviewCamera camera) : base(template, camera)
    {
    }

    protected override void InitializeObject()
    {
        // GenerateAssetData left the object inactive; it is shown again here.
        m_Object.SetActive(true);

        var info = m_Object.GetComponent<CitizenInfo>();

        info.InitializePrefab();
        info.CheckReferences();
        info.m_prefabInitialized = true;

        m_Object.layer = LayerMask.NameToLayer("Citizens");
    }

    /// <summary>
    /// An imported model gets a copy of the template's Animator. The controller and avatar are set
    /// separately, because CopyComponent copies only fields and these are properties. A template
    /// copy already carries the cloned Animator, so its transform hierarchy is deoptimized instead.
    /// AlwaysAnimate keeps the animation running when the object is offscreen.
    /// </summary>
    protected override void GenerateAssetData(GameObject instance)
    {
        base.GenerateAssetData(instance);

        if (m_IsImportedAsset)
        {
            var templateAnimator = m_TemplateObject.GetComponent<Animator>();
            var animator = ImportAsset.CopyComponent(templateAnimator, m_Object);
            animator.runtimeAnimatorController = templateAnimator.runtimeAnimatorController;
            animator.avatar = templateAnimator.avatar;
        }
        else
        {
            AnimatorUtility.DeoptimizeTransformHierarchy(m_Object);
        }

        m_Object.GetComponent<Animator>().cullingMode = AnimatorCullingMode.AlwaysAnimate;
    }

    protected override void CreateInfo()
    {
        var template = m_TemplateObject.GetComponent<CitizenInfo>();

        var info = ImportAsset.CopyComponent(template, m_Object);    

        info.m_lodObject = m_LODObject;
        info.m_skinRenderer = m_Object.GetComponentInChildren<SkinnedMeshRenderer>();

        // Availability is forced to Game, whatever the template allows.
        info.m_availableIn = ItemClass.Availability.Game;

        ImportAsset.CopyComponent(template.m_citizenAI, m_Object);
    }

    /// <summary>
    /// Scale, rotation and pivot changes are ignored for citizens.
    /// </summary>
    public override void ApplyTransform(Vector3 scale, Vector3 rotation, bool bottomPivot)
    {
        return;
    }

    protected override Mesh GetSharedMesh(GameObject go)
    {
        // Searches the root and its children, depth first, and returns the first skinned
        // renderer's mesh.
        var renderer = go.GetComponentInChildren<SkinnedMeshRenderer>();
        if (renderer != null)
        {
            return renderer.sharedMesh;
        }
        return null;
    }

    protected override void SetMesh(GameObject go, Mesh mesh, bool instantiate = false)
    {
        var targetMesh = mesh;
        if (instantiate)
        {
            targetMesh = UnityEngine.Object.Instantiate(mesh);
            targetMesh.name = mesh.name;
        }
        var renderer = go.GetComponentInChildren<SkinnedMeshRenderer>();
        if (renderer != null)
        {
            renderer.sharedMesh = targetMesh;
        }
    }

    protected override Shader GetShader(GameObject go)
    {
        SkinnedMeshRenderer mesh = go.GetComponentInChildren<SkinnedMeshRenderer>();

        if (mesh != null && mesh.sharedMaterial != null && mesh.sharedMaterial.shader != null)
            return mesh.sharedMaterial.shader;

        return null;
    }

    protected override Renderer GetRenderer(GameObject go)
    {
        return go.GetComponentInChildren<SkinnedMeshRenderer>();
    }

    protected override Renderer[] GetRenderers(GameObject go)
    {
        // Includes inactive children, as in the base version.
        return go.GetComponentsInChildren<SkinnedMeshRenderer>(true);
    }
}
