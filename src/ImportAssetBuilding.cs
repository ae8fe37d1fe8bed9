/*
 * Imports building models. CreateInfo copies the template's building info and AI onto the imported
 * object, generates its info, and sizes the lot in cells of 8 units. Depending on a constructor
 * flag, the template's decorations are either cleared or kept. InitializeObject gives the object
 * its own copies of the template's sub-meshes before initializing the prefab.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class ImportAssetBuilding : ImportAssetLodded
{
    /// <summary>
    /// When true, the template's paths, props and other decorations are kept, and the lot never
    /// shrinks below the template's.
    /// </summary>
    protected bool m_LoadExistingDecoration;

    public ImportAssetBuilding(GameObject template, PreviewCamera camera, bool loadExistingDecoration) : base(template, camera)
    {
        m_LodTriangleTarget = 150;
        m_LoadExistingDecoration = loadExistingDecoration;
    }

    protected override void InitializeObject()
    {
        var info = m_Object.GetComponent<BuildingInfo>();

        // Sub-meshes must be copied before InitializePrefab, so the new prefab does not share
        // entries with the template.
        info.m_subMeshes = InstantiateSubMeshes(info.m_subMeshes);
        info.InitializePrefab();
        info.CheckReferences();
        info.m_prefabInitialized = true;

        m_Object.layer = LayerMask.NameToLayer("Buildings");
    }

    protected override void CreateInfo()
    {
        var template = m_TemplateObject.GetComponent<BuildingInfo>();

        var info = ImportAsset.CopyComponent(template, m_Object);

        info.m_generatedInfo = ScriptableObject.CreateInstance<BuildingInfoGen>();
        info.m_generatedInfo.name = m_Object.name + " (GeneratedInfo)";
        info.m_InfoTooltipThumbnail = m_TemplateObject.name;
        info.m_lodObject = m_LODObject;

        info.CalculateGeneratedInfo();

        ImportAsset.CopyComponent(template.m_buildingAI, m_Object);

        info.TempInitializePrefab();

        int cellMinWidth, cellMaxWidth;
        info.GetWidthRange(out cellMinWidth, out cellMaxWidth);

        // The 0.1 tolerance stops exact multiples of 8 from rounding up. A width of 16 gives
        // ceil(15.9 / 8) = 2, while a width of 20 gives ceil(19.9 / 8) = 3.
        int sizeX = Mathf.CeilToInt((info.m_generatedInfo.m_size.x - 0.1f) / 8f);
        int sizeZ = Mathf.CeilToInt((info.m_generatedInfo.m_size.z - 0.1f) / 8f);

        // Fresh lots come from the model footprint, clamped to the allowed range. Kept decorations
        // use the larger of the template's cell count and the footprint, then clamp.
        if (!m_LoadExistingDecoration)
        {
            ClearDecorations(info);

            info.m_cellWidth = Mathf.Clamp(sizeX, cellMinWidth, cellMaxWidth);

            // The same two variables are reused for the length range, so width must be set first.
            info.GetLengthRange(out cellMinWidth, out cellMaxWidth);

            info.m_cellLength = Mathf.Clamp(sizeZ, cellMinWidth, cellMaxWidth);
        }
        else
        {
            info.m_cellWidth = Mathf.Clamp(Math.Max(template.m_cellWidth, sizeX), cellMinWidth, cellMaxWidth);

            info.GetLengthRange(out cellMinWidth, out cellMaxWidth);

            info.m_cellLength = Mathf.Clamp(Math.Max(template.m_cellLength, sizeZ), cellMinWidth, cellMaxWidth);
        }

    }

    /// <summary>
    /// Keeps only paths that have a net and at least one node, and either a single node or a net
    /// not available in the asset editor. Every other decoration list becomes an empty array, not
    /// null.
    /// </summary>
    protected void ClearDecorations(BuildingInfo instance)
    {
        var pathInfos = new List<BuildingInfo.PathInfo>();
        if (instance.m_paths != null)
        {
            for (int i = 0; i < instance.m_paths.Length; i++)
            {
                if (instance.m_paths[i].m_netInfo != null && instance.m_paths[i].m_nodes != null && instance.m_paths[i].m_nodes.Length != 0 && (instance.m_paths[i].m_nodes.Length == 1 || (instance.m_paths[i].m_netInfo.m_availableIn & ItemClass.Availability.AssetEditor) == ItemClass.Availability.None))
                {
                    pathInfos.Add(instance.m_paths[i]);
                }
            }
        }
        instance.m_paths = pathInfos.ToArray();
        instance.m_props = new BuildingInfo.Prop[0];
        instance.m_cellSurfaces = new TerrainModify.Surface[0];
        instance.m_pavementAreas = new Vector2[0];
        instance.m_subMeshes = new BuildingInfo.MeshInfo[0];
        instance.m_subBuildings = new BuildingInfo.SubInfo[0];
    }

    /// <summary>
    /// Returns an empty array for null or empty input. Each entry is rebuilt with the copy
    /// constructor, then has its editor properties instantiated.
    /// </summary>
    private BuildingInfo.MeshInfo[] InstantiateSubMeshes(BuildingInfo.MeshInfo[] template)
    {
        if (template == null || template.Length == 0)
        {
            return new BuildingInfo.MeshInfo[0];
        }

        int templatesCount = template.Length;

        var meshInfos = new BuildingInfo.MeshInfo[templatesCount];

        for (int i = 0; i < templatesCount; i++)
        {
            var instance = new BuildingInfo.MeshInfo(template[i]);
            instance.EditorInstantiateProperties();
            meshInfos[i] = instance;
        }

        return meshInfos;
    }
}
