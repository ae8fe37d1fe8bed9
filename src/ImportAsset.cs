/*
 * Imports a model from a file, or copies the template, into an editable object that takes on the
 * template's prefab settings. Import starts an asynchronous scene import with GenerateAssetData as
 * the callback, and starts a texture load chained on the same model task. ImportDefault clones the
 * template and calls GenerateAssetData directly. GenerateAssetData keeps an untransformed mesh
 * copy, then calls CreateInfo and CopyMaterialProperties. FinalizeImport must run after that: it
 * compresses textures, publishes the task wrapper as the active progress task, calls
 * InitializeObject and sets thumbnails. DestroyAsset frees the meshes, the textures of imported
 * assets, and the object before each new import.
 */
using UnityEngine;
using System;
using System.IO;
using ColossalFramework;
using ColossalFramework.Importers;
using ColossalFramework.IO;
using System.Collections.Generic;
using System.Reflection;
using ColossalFramework.Threading;

public abstract class ImportAsset
{
    /// <summary>
    /// The object being edited. Import and ImportDefault tear it down through DestroyAsset before
    /// replacing it; GenerateAssetData or ImportDefault fill it again.
    /// </summary>
    protected GameObject m_Object;
    protected GameObject m_LODObject;

    protected string m_Path;
    protected string m_Filename;

    protected GameObject m_TemplateObject;
    /// <summary>
    /// Copy of the imported mesh taken before any transform. ApplyTransform always rebuilds the
    /// live mesh from this copy, so each call starts from the same source. It stays null for
    /// template copies, so ApplyTransform does nothing for them.
    /// </summary>
    protected Mesh m_OriginalMesh;

    /// <summary>
    /// True for file imports and false for template copies. It decides whether textures are
    /// destroyed, cleared and compressed, and whether a default scale is computed.
    /// </summary>
    protected bool m_IsImportedAsset;
    protected bool m_ReadyForEditing;
    protected bool m_IsLoadingTextures;
    protected bool m_IsLoadingModel;

    /// <summary>
    /// Parallel to m_TaskNames: index 0 holds the three compression slots and index 1 the two LOD
    /// slots. FinalizeImport wraps both lists for progress reporting.
    /// </summary>
    protected List<Task[]> m_Tasks;
    protected List<string> m_TaskNames;

    protected Task m_TextureTask;
    protected MultiAsyncTaskWrapper m_TaskWrapper;

    protected PreviewCamera m_Camera;

    protected SceneImporter m_Importer;

    /// <summary>
    /// Called by FinalizeImport after the task wrapper is published, on an object whose info
    /// component CreateInfo has already built.
    /// </summary>
    protected abstract void InitializeObject();

    /// <summary>
    /// Must put the template's info component onto m_Object. It runs from GenerateAssetData and
    /// again after every ApplyTransform, so the generated data follows the mesh.
    /// </summary>
    protected abstract void CreateInfo();

    public ImportAsset(GameObject template, PreviewCamera camera)
    {
        m_TemplateObject = template;

        m_Camera = camera;

        // Three compression slots, one for each CompressTextures call; two for LOD work.
        Task[] compressTask = new Task[3];
        Task[] lodTask = new Task[2];

        m_Tasks = new List<Task[]>();
        m_TaskNames = new List<string>();

        m_Tasks.Add(compressTask);
        m_TaskNames.Add("Compressing");

        m_Tasks.Add(lodTask);
        m_TaskNames.Add("LOD");
    }

    /// <summary>
    /// Texture kinds, in this order, that LoadTextures asks the loader to find beside the model
    /// file.
    /// </summary>
    protected virtual AssetImporterTextureLoader.ResultType[] textureTypes
    {
        get
        {
            return new AssetImporterTextureLoader.ResultType[]{
                    AssetImporterTextureLoader.ResultType.RGB,
                    AssetImporterTextureLoader.ResultType.XYS,
                    AssetImporterTextureLoader.ResultType.ACI};
        }
    }

    protected virtual int textureAnisoLevel
    {
        get
        {
            return 4;
        }
    }

    public bool ReadyForEditing
    {
        get
        {
            return m_ReadyForEditing;
        }
    }

    public bool IsLoadingTextures
    {
        get
        {
            // Both texture properties are false before any Import, because the task is still null.
            return (m_TextureTask != null) && (!m_TextureTask.hasEnded);
        }
    }

    public bool TextureLoadingFinished
    {
        get
        {
            return (m_TextureTask != null) && (m_TextureTask.hasEnded);
        }
    }

    public bool IsLoadingModel
    {
        get
        {
            return m_IsLoadingModel;
        }
    }

    public MultiAsyncTaskWrapper Tasks
    {
        get
        {
            return m_TaskWrapper;
        }
    }

    public GameObject Object
    {
        get
        {
            return m_Object;
        }
    }

    public GameObject TemplateObject
    {
        get
        {
            return m_TemplateObject;
        }
    }

    /// <summary>
    /// The base returns null; subclasses expose their own meshes and materials.
    /// </summary>
    public virtual Mesh mesh
    {
        get
        {
            return null;
        }
    }

    public virtual Material material
    {
        get
        {
            return null;
        }
        set
        {
        }
    }

    public virtual Mesh lodMesh
    {
        get
        {
            return null;
        }
    }

    public virtual Material lodMaterial
    {
        get
        {
            return null;
        }
    }

    /// <summary>
    /// Builds the LOD object before the import starts, so it already exists when the callback
    /// reaches CreateInfo, which stores m_LODObject in the info. The texture load gets the model
    /// task so that it can wait for the model.
    /// </summary>
    public virtual void Import(string path, string filename)
    {
        if (m_Object != null)
        {
            DestroyAsset();
            m_Object = null;
        }

        m_Path = path;
        m_Filename = filename;

        m_IsLoadingModel = true;

        m_IsImportedAsset = true;

        m_Importer = new SceneImporter();

        CreateLODObject();

        m_Importer.filePath = Path.Combine(path, filename);
        m_Importer.importSkinMesh = true;

        var modelLoad = m_Importer.ImportAsync(GenerateAssetData);

        LoadTextures(modelLoad);
    }

    /// <summary>
    /// Leaves m_Object null when the template has no PrefabInfo. When the clone has no MeshFilter
    /// mesh, it is kept as it is and marked ready, with no CreateInfo step.
    /// </summary>
    public virtual void ImportDefault()
    {
        if (m_Object != null)
        {
            DestroyAsset();
            m_Object = null;
        }

        m_IsImportedAsset = false;

        m_ReadyForEditing = false;

        if (m_TemplateObject != null)
        {
            var templateInfo = m_TemplateObject.GetComponent<PrefabInfo>();

            if (templateInfo == null)
                return;

            // Instantiating the component clones the template's whole GameObject.
            var instance = UnityEngine.Object.Instantiate(templateInfo);
            instance.name = templateInfo.name;
            m_Object = instance.gameObject;

            var mesh = GetSharedMesh(m_Object);

            if (mesh != null)
            {
                // Gives the clone its own mesh copy, because DestroyAsset later destroys the
                // object's shared mesh and would otherwise destroy the template's.
                SetMesh(m_Object, mesh, true);

                // Removes the cloned AI and info components; CreateInfo builds fresh ones from the
                // template.
                var ai = m_Object.GetComponent<PrefabAI>();
                if (ai != null)
                    UnityEngine.Object.Destroy(ai);

                UnityEngine.Object.Destroy(instance);

                CreateLODObject();

                // Runs the same path as the import callback, but synchronously.
                GenerateAssetData(m_Object);
            }
            else
                m_ReadyForEditing = true;
        }

    }

    /// <summary>
    /// Releases, in order, the untransformed copy, the live mesh, the textures of imported
    /// materials, and then the object itself.
    /// </summary>
    public virtual void DestroyAsset()
    {
        if (m_OriginalMesh != null)
        {
            UnityEngine.Object.DestroyImmediate(m_OriginalMesh);
            m_OriginalMesh = null;
        }

        if (m_Object != null)
        {
            Mesh mesh = GetSharedMesh(m_Object);
            if (mesh != null)
            {
                UnityEngine.Object.DestroyImmediate(mesh);
            }

            // Only imported assets own their textures; a template copy's materials can still point
            // at the template's textures, so those are left alone.
            if (m_IsImportedAsset)
            {
                var renderers = m_Object.GetComponentsInChildren<MeshRenderer>(true);

                for (int i = 0; i < renderers.Length; i++)
                {
                    for (int j = 0; j < renderers[i].sharedMaterials.Length; j++)
                    {
                        var material = renderers[i].sharedMaterials[j];

                        if (material.HasProperty("_MainTex"))
                        {
                            var texture = material.GetTexture("_MainTex");
                            if (texture != null)
                                UnityEngine.Object.DestroyImmediate(texture);
                        }

                        if (material.HasProperty("_XYSMap"))
                        {
                            var texture = material.GetTexture("_XYSMap");
                            if (texture != null)
                                UnityEngine.Object.DestroyImmediate(texture);
                        }

                        if (material.HasProperty("_ACIMap"))
                        {
                            var texture = material.GetTexture("_ACIMap");
                            if (texture != null)
                                UnityEngine.Object.DestroyImmediate(texture);
                        }

                        if (material.HasProperty("_XYCAMap"))
                        {
                            var texture = material.GetTexture("_XYCAMap");
                            if (texture != null)
                                UnityEngine.Object.DestroyImmediate(texture);
                        }
                    }
                }
            }

            UnityEngine.Object.DestroyImmediate(m_Object);
            m_Object = null;
            m_ReadyForEditing = false;
        }
    }

    /// <summary>
    /// Does nothing unless both the template and the object exist. Textures are compressed only
    /// when the root has a Renderer and the asset came from a file.
    /// </summary>
    public virtual void FinalizeImport()
    {
        if ((m_TemplateObject != null) && (m_Object != null))
        {
            FinalizeLOD();

            bool isRenderable = (m_Object.GetComponent<Renderer>() != null);
            if (isRenderable && m_IsImportedAsset)
            {
                CompressTextures();
            }

            m_TaskWrapper = new MultiAsyncTaskWrapper(m_TaskNames, m_Tasks);

            // Publishing the wrapper lets the load and save status track the compression and LOD
            // tasks.
            LoadSaveStatus.activeTask = m_TaskWrapper;

            InitializeObject();

            var info = m_Object.GetComponent<PrefabInfo>();
            var template = m_TemplateObject.GetComponent<PrefabInfo>();

            // With a template atlas, renderable objects (a root MeshFilter or a skinned child) get
            // generated thumbnails. The path is the model file's path without its extension for
            // imports and null for template copies. Objects that are not renderable reuse the
            // template's icons. Without an atlas, all icon fields are cleared.
            if ((template.m_Atlas != null) && (template.m_Atlas.material) != null)
            {
                bool isRenderable2 = (info.GetComponent<MeshFilter>() != null) || (info.GetComponentInChildren<SkinnedMeshRenderer>() != null);
                if (isRenderable2)
                {
                    string path2 = m_IsImportedAsset ? Path.Combine(m_Path, Path.GetFileNameWithoutExtension(m_Filename)) : null;

                    AssetImporterThumbnails.CreateThumbnails(m_Object, path2, m_Camera);
                }
                else
                {
                    info.m_Atlas = template.m_Atlas;
                    info.m_Thumbnail = template.m_Thumbnail;
                    info.m_InfoTooltipAtlas = template.m_InfoTooltipAtlas;
                    info.m_InfoTooltipThumbnail = m_TemplateObject.name;
                }
            }
            else
            {
                info.m_Atlas = null;
                info.m_Thumbnail = string.Empty;
                info.m_InfoTooltipAtlas = null;
                info.m_InfoTooltipThumbnail = string.Empty;
            }
        }
    }

    /// <summary>
    /// Needs both a MeshFilter and the original copy. After reshaping the mesh it regenerates the
    /// info and refits the preview camera.
    /// </summary>
    public virtual void ApplyTransform(Vector3 scale, Vector3 rotation, bool bottomPivot)
    {
        if (m_Object == null)
            return;

        var filter = m_Object.GetComponent<MeshFilter>();

        if (filter != null && m_OriginalMesh != null)
        {
            RuntimeMeshUtils.ProcessMeshTransform(m_OriginalMesh, filter.sharedMesh, scale, bottomPivot, rotation);

            CreateInfo();

            m_Camera.RecalculateBounds();
        }
    }

    /// <summary>
    /// Takes the smaller of the template-to-model size ratios on x and z, so the model fits the
    /// template footprint on both axes. For example, a template of 16 by 24 and a model of 32 by 12
    /// give 0.5 and 2, so the result is 0.5. It returns 1 for template copies or when either size
    /// is the zero vector.
    /// </summary>
    public virtual float CalculateDefaultScale()
    {
        if (m_IsImportedAsset == false)
            return 1;
        
        Vector3 referenceMeshSize = Vector3.zero;
        Vector3 modelMeshSize = Vector3.zero;

        var templateMeshFilter = m_TemplateObject.GetComponent<MeshFilter>();
        if (templateMeshFilter != null)
        {
            var templateMesh = templateMeshFilter.sharedMesh;
            if (templateMesh != null)
            {
                referenceMeshSize = templateMesh.bounds.size;
            }
        }

        if (m_OriginalMesh != null)
        {
            modelMeshSize = m_OriginalMesh.bounds.size;
        }

        if (referenceMeshSize == Vector3.zero || modelMeshSize == Vector3.zero)
            return 1;

        return Mathf.Min(referenceMeshSize.x / modelMeshSize.x, referenceMeshSize.z / modelMeshSize.z);
    }

    protected virtual void CompressTextures()
    {
        // Uses the root renderer's material and fills the three slots of the compression task
        // array.
        Material mat = m_Object.GetComponent<Renderer>().material;

        m_Tasks[0][0] = AssetImporterTextureLoader.CompressTexture(
                    mat, "_MainTex", false);
        m_Tasks[0][1] = AssetImporterTextureLoader.CompressTexture(
            mat, "_XYSMap", true);
        m_Tasks[0][2] = AssetImporterTextureLoader.CompressTexture(
            mat, "_ACIMap", true);
    }

    protected virtual void CreateLODObject()
    {

    }

    protected virtual void FinalizeLOD()
    {

    }

    protected virtual void LoadTextures(Task<GameObject> modelLoad)
    {
        m_TextureTask = AssetImporterTextureLoader.LoadTextures(modelLoad, null, textureTypes,
            m_Path, m_Filename, false, textureAnisoLevel, false, false);
    }

    /// <summary>
    /// Both failure paths clear the loading flag and mark the asset not ready, so callers stop
    /// waiting. The object is hidden and its scale reset before the mesh is copied. CreateInfo runs
    /// before CopyMaterialProperties.
    /// </summary>
    protected virtual void GenerateAssetData(GameObject instance)
    {
        if (instance == null)
        {
            m_IsLoadingModel = false;
            m_ReadyForEditing = false;
            return;
        }

        m_Object = instance;

        m_Object.SetActive(false);

        instance.transform.localScale = Vector3.one;

        var mesh = GetSharedMesh(m_Object);

        if (mesh == null)
        {
            m_IsLoadingModel = false;
            m_ReadyForEditing = false;
            return;
        }

        m_OriginalMesh = RuntimeMeshUtils.CopyMesh((mesh));

        CreateInfo();

        CopyMaterialProperties();

        m_IsLoadingModel = false;
        m_ReadyForEditing = true;
    }

    /// <summary>
    /// Every material slot gets the template's shader, or the default building shader. When the
    /// template has a renderer, its material's properties are copied over. For imported assets the
    /// texture slots are then emptied, so DestroyAsset never destroys template textures that came
    /// along with the copy.
    /// </summary>
    protected virtual void CopyMaterialProperties()
    {
        var baseRenderer = GetRenderer(m_TemplateObject);
        var shader = GetShader(m_TemplateObject);

        if (shader == null)
            shader = GetDefaultShader();

        var renderers = GetRenderers(m_Object);

        for (int i = 0; i < renderers.Length; i++)
        {
            for (int j = 0; j < renderers[i].sharedMaterials.Length; j++)
            {
                renderers[i].sharedMaterials[j] = renderers[i].materials[j];
                renderers[i].sharedMaterials[j].shader = shader;

                if (baseRenderer != null)
                {
                    var material = renderers[i].sharedMaterials[j];

                    material.CopyPropertiesFromMaterial(baseRenderer.sharedMaterial);

                    if (m_IsImportedAsset)
                    {
                        if (material.HasProperty("_MainTex"))
                            material.SetTexture("_MainTex", null);
                        if (material.HasProperty("_XYSMap"))
                            material.SetTexture("_XYSMap", null);
                        if (material.HasProperty("_ACIMap"))
                            material.SetTexture("_ACIMap", null);
                        if (material.HasProperty("_XYCAMap"))
                            material.SetTexture("_XYCAMap", null);
                        if (material.HasProperty("_APRMap"))
                            material.SetTexture("_APRMap", null);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Replaces any existing component of the same runtime type with a new one. Each instance field
    /// that is not marked NonSerialized is copied when it is public or its type is marked
    /// Serializable. Reference-type values are assigned as references, so arrays and objects end up
    /// shared with the source.
    /// </summary>
    public static T CopyComponent<T>(T component, GameObject target) where T : Component
    {
        System.Type type = component.GetType();
        T existingComponent = target.GetComponent(type) as T;

        if (existingComponent != null)
        {
            UnityEngine.Object.DestroyImmediate(existingComponent);
        }

        var newComponent = target.AddComponent(type) as T;

        FieldInfo[] fields = type.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.FlattenHierarchy);
        foreach (FieldInfo field in fields)
        {
            if (!field.IsNotSerialized)
            {
                if (field.IsPublic || field.FieldType.IsDefined(typeof(SerializableAttribute), false))
                {
                    object value = field.GetValue(component);
                    field.SetValue(newComponent, value);
                }
            }
        }

        return newComponent;
    }

    /// <summary>
    /// Looks only at a MeshFilter on the root; returns null without one.
    /// </summary>
    protected virtual Mesh GetSharedMesh(GameObject go)
    {
        var meshFilter = go.GetComponent<MeshFilter>();
        if (meshFilter != null)
        {
            return meshFilter.sharedMesh;
        }
        return null;
    }

    /// <summary>
    /// With instantiate set, a copy that keeps the source mesh's name is assigned. Nothing happens
    /// if the object has no MeshFilter.
    /// </summary>
    protected virtual void SetMesh(GameObject go, Mesh mesh, bool instantiate = false)
    {
        var targetMesh = mesh;
        if (instantiate)
        {
            targetMesh = UnityEngine.Object.Instantiate(mesh);
            targetMesh.name = mesh.name;
        }

        var meshFilter = go.GetComponent<MeshFilter>();
        if (meshFilter != null)
        {
            meshFilter.sharedMesh = targetMesh;
        }
    }

    protected virtual Shader GetShader(GameObject go)
    {
        Renderer mesh = go.GetComponent<Renderer>();

        if (mesh != null && mesh.sharedMaterial != null && mesh.sharedMaterial.shader != null)
            return mesh.sharedMaterial.shader;

        return null;
    }

    protected virtual Renderer GetRenderer(GameObject go)
    {
        return go.GetComponent<MeshRenderer>();
    }

    /// <summary>
    /// Fallback shader for CopyMaterialProperties when the template's renderer has no usable
    /// shader.
    /// </summary>
    protected Shader GetDefaultShader()
    {
        return Shader.Find("Custom/Buildings/Building/Default");
    }

    /// <summary>
    /// Includes inactive children, so hidden parts also get their materials set up.
    /// </summary>
    protected virtual Renderer[] GetRenderers(GameObject go)
    {
        return go.GetComponentsInChildren<MeshRenderer>(true);
    }

    protected static readonly string sLODModelSignature = "_lod";
    protected static readonly string sLODModelSignature2 = "_LOD";
}
