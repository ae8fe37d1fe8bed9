/*
 * Keeps the district and park map overlays, name labels and policy masks in step with the
 * simulation. Edits report a dirty grid rectangle through AreaModified or ParksAreaModified under
 * m_modifyLock, and UpdateDistrictTexture or UpdateParkTexture later takes that rectangle under
 * the same lock and repaints only those texels. Each texel packs the ids of up to four overlapping
 * districts or parks as bits spread over two textures. BeginOverlayImpl binds those textures and
 * colors to one area material and draws it over the whole grid, and EndOverlayImpl then draws the
 * label and icon meshes. RayCast, CheckOverlayAlpha and the name setters use the label positions
 * that NamesModified and ParkNamesModified compute.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.Threading;
using UnityEngine;

public partial class DistrictManager : SimulationManagerBase<DistrictManager, DistrictProperties>, ISimulationManager, IRenderableManager
{


    /// <summary>
    /// Limits alpha so a park's label fades as it grows on screen; park 0 means no park, so alpha
    /// is left unchanged.
    /// </summary>
    public void CheckParkOverlayAlpha(RenderManager.CameraInfo cameraInfo, byte park, ref float alpha)
    {
        if (park == 0)
        {
            return;
        }
        Vector3 position = this.m_parks.m_buffer[(int)park].m_nameLocation;
        Vector2 size = this.m_parks.m_buffer[(int)park].m_nameSize;
        CheckOverlayAlpha(cameraInfo, ref alpha, position, size);
    }

    /// <summary>
    /// The scale grows with camera distance. A distance of 1000 gives 0.45 + 0.1/2 = 0.5, and a 90
    /// by 30 label gives min(100, 40) * 0.5 * 0.5 = 10. The cap is then 2 / sqrt(10), about 0.63.
    /// The method only ever lowers alpha, and a labelSize of 4 or less gives a cap of at least 1.
    /// </summary>
    private static void CheckOverlayAlpha(RenderManager.CameraInfo cameraInfo, ref float alpha, Vector3 position, Vector2 size)
    {
        float distance = Vector3.Distance(position, cameraInfo.m_position);
        float scale = distance * 0.00045f + 0.1f / (1f + distance * 0.001f);
        float labelSize = Mathf.Min(size.x + 10f, size.y + 10f) * scale * 0.5f;
        alpha = Mathf.Min(alpha, 2f / Mathf.Max(1f, Mathf.Sqrt(labelSize)));
    }

    protected override void BeginOverlayImpl(RenderManager.CameraInfo cameraInfo)
    {
        // District mode runs when districts are visible, or when district info is visible and
        // parks are not. Otherwise park mode runs if parks or park info are visible. The two
        // branches differ only in which grid fills slot A and which fills slot B, and in whether
        // the policy keyword may be on.
        if (this.m_districtsVisible || (this.m_districtsInfoVisible && !this.m_parksVisible))
        {
            if (this.m_areaMaterial != null)
            {
                // Slot A holds the grid being shown and slot B the other grid. Both slots take two
                // textures because UpdateTexture splits each id's bits across texture1 and
                // texture2.
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsA1, this.m_districtTexture1);
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsA2, this.m_districtTexture2);
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsB1, this.m_parkTexture1);
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsB2, this.m_parkTexture2);
                bool infoMode = InfoManager.instance.CurrentMode != InfoManager.InfoMode.None;
                this.m_areaMaterial.SetColor(DistrictManager.ID_EdgeColorA, (!infoMode) ? this.m_properties.m_districtEdgeColor : this.m_properties.m_districtEdgeColorInfo);
                this.m_areaMaterial.SetColor(DistrictManager.ID_AreaColorA, (!infoMode) ? this.m_properties.m_districtAreaColor : this.m_properties.m_districtAreaColorInfo);
                this.m_areaMaterial.SetColor(DistrictManager.ID_EdgeColorB, (!infoMode) ? this.m_properties.m_parkEdgeColor : this.m_properties.m_parkEdgeColorInfo);
                this.m_areaMaterial.SetColor(DistrictManager.ID_AreaColorB, (!infoMode) ? this.m_properties.m_parkAreaColor : this.m_properties.m_parkAreaColorInfo);
                Vector4 vector;
                // x and y are 0.5 and z is one over the grid's world width, so a world coordinate
                // times z plus 0.5 falls within 0..1 across the grid. w is 1 only while a district
                // is highlighted.
                vector.x = (vector.y = 0.5f);
                vector.z = 1f / ((float)DistrictManager.DISTRICTGRID_RESOLUTION * DistrictManager.DISTRICTGRID_CELL_SIZE);
                vector.w = ((this.m_highlightDistrict <= 0) ? 0f : 1f);
                this.m_areaMaterial.SetVector(DistrictManager.ID_DistrictMapping, vector);
                // Both highlight colors start at MAX_DISTRICT_COUNT cast to byte, as the texels do
                // in UpdateTexture. The highlighted id is then packed with the same bit layout at
                // full alpha. A negative m_highlightDistrict is clamped to 0, which encodes id 0.
                Color32 highlight1 = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                Color32 highlight2 = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                this.AddDistrictColor1((byte)Mathf.Max(0, this.m_highlightDistrict), byte.MaxValue, ref highlight1);
                this.AddDistrictColor2((byte)Mathf.Max(0, this.m_highlightDistrict), DistrictPolicies.Policies.None, byte.MaxValue, true, ref highlight2);
                this.m_areaMaterial.SetColor(DistrictManager.ID_Highlight1, highlight1);
                this.m_areaMaterial.SetColor(DistrictManager.ID_Highlight2, highlight2);
                // The policy keyword follows m_highlightPolicy only in district mode. The park
                // branch always disables it, because park textures are built with no policy.
                if (this.m_highlightPolicy != DistrictPolicies.Policies.None)
                {
                    this.m_areaMaterial.EnableKeyword("POLICYTOOL_ON");
                }
                else
                {
                    this.m_areaMaterial.DisableKeyword("POLICYTOOL_ON");
                }
                // The draw bounds are centred at height 512 and are 1024 tall. They span the full
                // grid width, with one extra unit on each axis.
                Vector3 center = new Vector3(0f, 512f, 0f);
                Vector3 size = new Vector3(DistrictManager.DISTRICTGRID_RESOLUTION * DistrictManager.DISTRICTGRID_CELL_SIZE, 1024f, DistrictManager.DISTRICTGRID_RESOLUTION * DistrictManager.DISTRICTGRID_CELL_SIZE);
                Bounds bounds = new Bounds(center, size + Vector3.one);
                DistrictManager.instance.m_drawCallData.m_overlayCalls++;
                Singleton<RenderManager>.instance.OverlayEffect.DrawEffect(cameraInfo, this.m_areaMaterial, 0, bounds);
            }
        }
        else if (this.m_parksVisible || this.m_parksInfoVisible)
        {
            if (this.m_areaMaterial != null)
            {
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsA1, this.m_parkTexture1);
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsA2, this.m_parkTexture2);
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsB1, this.m_districtTexture1);
                this.m_areaMaterial.SetTexture(DistrictManager.ID_DistrictsB2, this.m_districtTexture2);
                bool infoMode = InfoManager.instance.CurrentMode != InfoManager.InfoMode.None;
                this.m_areaMaterial.SetColor(DistrictManager.ID_EdgeColorA, (!infoMode) ? this.m_properties.m_parkEdgeColor : this.m_properties.m_parkEdgeColorInfo);
                this.m_areaMaterial.SetColor(DistrictManager.ID_AreaColorA, (!infoMode) ? this.m_properties.m_parkAreaColor : this.m_properties.m_parkAreaColorInfo);
                this.m_areaMaterial.SetColor(DistrictManager.ID_EdgeColorB, (!infoMode) ? this.m_properties.m_districtEdgeColor : this.m_properties.m_districtEdgeColorInfo);
                this.m_areaMaterial.SetColor(DistrictManager.ID_AreaColorB, (!infoMode) ? this.m_properties.m_districtAreaColor : this.m_properties.m_districtAreaColorInfo);
                Vector4 vector2;
                vector2.x = (vector2.y = 0.5f);
                vector2.z = 1f / ((float)DistrictManager.DISTRICTGRID_RESOLUTION * DistrictManager.DISTRICTGRID_CELL_SIZE);
                // In park mode, the highlight flag and colors come from m_highlightPark in place
                // of m_highlightDistrict.
                vector2.w = ((this.m_highlightPark <= 0) ? 0f : 1f);
                this.m_areaMaterial.SetVector(DistrictManager.ID_DistrictMapping, vector2);
                Color32 highlight1 = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                Color32 highlight2 = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                this.AddDistrictColor1((byte)Mathf.Max(0, this.m_highlightPark), byte.MaxValue, ref highlight1);
                this.AddDistrictColor2((byte)Mathf.Max(0, this.m_highlightPark), DistrictPolicies.Policies.None, byte.MaxValue, true, ref highlight2);
                this.m_areaMaterial.SetColor(DistrictManager.ID_Highlight1, highlight1);
                this.m_areaMaterial.SetColor(DistrictManager.ID_Highlight2, highlight2);
                this.m_areaMaterial.DisableKeyword("POLICYTOOL_ON");
                Vector3 center2 = new Vector3(0f, 512f, 0f);
                Vector3 size2 = new Vector3(DistrictManager.DISTRICTGRID_RESOLUTION * DistrictManager.DISTRICTGRID_CELL_SIZE, 1024f, DistrictManager.DISTRICTGRID_RESOLUTION * DistrictManager.DISTRICTGRID_CELL_SIZE);
                Bounds bounds2 = new Bounds(center2, size2 + Vector3.one);
                DistrictManager.instance.m_drawCallData.m_overlayCalls++;
                Singleton<RenderManager>.instance.OverlayEffect.DrawEffect(cameraInfo, this.m_areaMaterial, 0, bounds2);
            }
        }
    }

    /// <summary>
    /// Labels and icons are drawn only while names are visible. The icon mesh is drawn even when
    /// the name mesh or its material is missing.
    /// </summary>
    protected override void EndOverlayImpl(RenderManager.CameraInfo cameraInfo)
    {
        if (this.m_namesVisible)
        {
            if (this.m_nameMesh != null && this.m_nameMaterial != null)
            {
                // Each channel of the name material takes its own color: R for industry, G for
                // parks, B for districts and A for the shadow. An info-mode set is used whenever
                // any info mode is active.
                if (InfoManager.instance.CurrentMode != InfoManager.InfoMode.None)
                {
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorR, this.m_properties.m_industryNameColorInfo);
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorG, this.m_properties.m_parkNameColorInfo);
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorB, this.m_properties.m_districtNameColorInfo);
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorA, this.m_properties.m_nameShadowColorInfo);
                }
                else
                {
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorR, this.m_properties.m_industryNameColor);
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorG, this.m_properties.m_parkNameColor);
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorB, this.m_properties.m_districtNameColor);
                    this.m_nameMaterial.SetColor(DistrictManager.ID_ColorA, this.m_properties.m_nameShadowColor);
                }
                // The draw counter goes up only when SetPass succeeds, so it counts only meshes
                // that were actually drawn.
                if (this.m_nameMaterial.SetPass(0))
                {
                    DistrictManager.instance.m_drawCallData.m_overlayCalls++;
                    Graphics.DrawMeshNow(this.m_nameMesh, Matrix4x4.identity);
                }
            }
            if (this.m_iconMesh != null && this.m_iconMaterial != null && this.m_iconMaterial.SetPass(0))
            {
                DistrictManager.instance.m_drawCallData.m_overlayCalls++;
                Graphics.DrawMeshNow(this.m_iconMesh, Matrix4x4.identity);
            }
        }
    }

    /// <summary>
    /// Spins on TryEnter until it holds m_modifyLock. It copies the pending dirty rectangle and
    /// full-update flag, then resets them so the next AreaModified call starts a fresh rectangle.
    /// The texture upload runs after the lock is released, so edits can keep reporting areas while
    /// it runs.
    /// </summary>
    private void UpdateDistrictTexture()
    {
        while (!Monitor.TryEnter(this.m_modifyLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        int districtsModifiedX;
        int districtsModifiedZ;
        int districtsModifiedX2;
        int districtsModifiedZ2;
        bool fullDistrictsUpdate;
        try
        {
            districtsModifiedX = this.m_districtsModifiedX1;
            districtsModifiedZ = this.m_districtsModifiedZ1;
            districtsModifiedX2 = this.m_districtsModifiedX2;
            districtsModifiedZ2 = this.m_districtsModifiedZ2;
            fullDistrictsUpdate = this.m_fullDistrictsUpdate;
            // These sentinels mark the rectangle as empty. Any real coordinate is below 10000 and
            // above -10000, so the Min and Max calls in AreaModified replace them on the first
            // report.
            this.m_districtsModifiedX1 = 10000;
            this.m_districtsModifiedZ1 = 10000;
            this.m_districtsModifiedX2 = -10000;
            this.m_districtsModifiedZ2 = -10000;
            this.m_fullDistrictsUpdate = false;
        }
        finally
        {
            Monitor.Exit(this.m_modifyLock);
        }
        // The district grid is drawn with the current highlighted policy, so that policy's mask
        // ends up in texture2's alpha.
        this.UpdateTexture(districtsModifiedX, districtsModifiedZ, districtsModifiedX2, districtsModifiedZ2, fullDistrictsUpdate, this.m_districtGrid, this.m_highlightPolicy, this.m_districtTexture1, this.m_districtTexture2);
    }

    /// <summary>
    /// Same snapshot-and-reset as UpdateDistrictTexture, but for the park rectangle written by
    /// ParksAreaModified.
    /// </summary>
    private void UpdateParkTexture()
    {
        while (!Monitor.TryEnter(this.m_modifyLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        int parksModifiedX;
        int parksModifiedZ;
        int parksModifiedX2;
        int parksModifiedZ2;
        bool fullParksUpdate;
        try
        {
            parksModifiedX = this.m_parksModifiedX1;
            parksModifiedZ = this.m_parksModifiedZ1;
            parksModifiedX2 = this.m_parksModifiedX2;
            parksModifiedZ2 = this.m_parksModifiedZ2;
            fullParksUpdate = this.m_fullParksUpdate;
            this.m_parksModifiedX1 = 10000;
            this.m_parksModifiedZ1 = 10000;
            this.m_parksModifiedX2 = -10000;
            this.m_parksModifiedZ2 = -10000;
            this.m_fullParksUpdate = false;
        }
        finally
        {
            Monitor.Exit(this.m_modifyLock);
        }
        // The park grid is passed with no policy, so texture2's alpha for parks always comes from
        // the non-policy branch of AddDistrictColor2.
        this.UpdateTexture(parksModifiedX, parksModifiedZ, parksModifiedX2, parksModifiedZ2, fullParksUpdate, this.m_parkGrid, DistrictPolicies.Policies.None, this.m_parkTexture1, this.m_parkTexture2);
    }

    /// <summary>
    /// Rebuilds texels in the rectangle from the four district or park slots of each cell. texture1
    /// holds id bits 0 to 3 and is rebuilt only when fullUpdate is set. texture2 holds bits 4 to 6
    /// plus the policy mask and is always rebuilt. Changes are uploaded only by the Apply calls at
    /// the end of each branch.
    /// </summary>
    private void UpdateTexture(int minX, int minZ, int maxX, int maxZ, bool fullUpdate, DistrictManager.Cell[] cells, DistrictPolicies.Policies highlightPolicy, Texture2D texture1, Texture2D texture2)
    {
        int[] areaGrid = GameAreaManager.instance.m_areaGrid;
        // The game-area grid is 5 by 5 tiles, each 100 district cells wide. offset centres the
        // district grid on it: at x = DISTRICTGRID_RESOLUTION/2, (x + offset)/100 = 250/100 = 2,
        // the middle tile.
        int cellSize = 100;
        int offset = (5 * cellSize >> 1) - DistrictManager.DISTRICTGRID_RESOLUTION / 2;
        // When the rectangle covers more than 65536 cells, the whole interior is rewritten through
        // one SetPixels32 upload instead of cell-by-cell SetPixel calls.
        if ((maxX - minX + 1) * (maxZ - minZ + 1) > 65536)
        {
            // Rows and columns 0 and RESOLUTION-1 are never written, in either branch.
            minX = 1;
            minZ = 1;
            maxX = DistrictManager.DISTRICTGRID_RESOLUTION - 2;
            maxZ = DistrictManager.DISTRICTGRID_RESOLUTION - 2;
            if (fullUpdate)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        int index = z * DistrictManager.DISTRICTGRID_RESOLUTION + x;
                        DistrictManager.Cell cell = cells[index];
                        Color32 white = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                        this.AddDistrictColor1(cell.m_district1, cell.m_alpha1, ref white);
                        this.AddDistrictColor1(cell.m_district2, cell.m_alpha2, ref white);
                        this.AddDistrictColor1(cell.m_district3, cell.m_alpha3, ref white);
                        this.AddDistrictColor1(cell.m_district4, cell.m_alpha4, ref white);
                        // m_colorBuffer is shared by both textures, and each texture is uploaded
                        // from it in turn. texture1 must get SetPixels32 before the next loop
                        // overwrites the buffer with texture2's data.
                        this.m_colorBuffer[index] = white;
                    }
                }
                texture1.SetPixels32(this.m_colorBuffer);
                texture1.Apply();
            }
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int index = z * DistrictManager.DISTRICTGRID_RESOLUTION + x;
                    DistrictManager.Cell cell2 = cells[index];
                    bool inArea = false;
                    int areaX = (x + offset) / cellSize;
                    int areaZ = (z + offset) / cellSize;
                    // inArea stays false for cells that map outside the 5 by 5 area grid. Such
                    // cells can show a policy mask only through a nonzero district id.
                    if (areaX >= 0 && areaX < 5 && areaZ >= 0 && areaZ < 5)
                    {
                        inArea = (areaGrid[areaZ * 5 + areaX] != 0);
                    }
                    Color32 white2 = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                    this.AddDistrictColor2(cell2.m_district1, highlightPolicy, cell2.m_alpha1, inArea, ref white2);
                    this.AddDistrictColor2(cell2.m_district2, highlightPolicy, cell2.m_alpha2, inArea, ref white2);
                    this.AddDistrictColor2(cell2.m_district3, highlightPolicy, cell2.m_alpha3, inArea, ref white2);
                    this.AddDistrictColor2(cell2.m_district4, highlightPolicy, cell2.m_alpha4, inArea, ref white2);
                    this.m_colorBuffer[index] = white2;
                }
            }
            texture2.SetPixels32(this.m_colorBuffer);
            texture2.Apply();
        }
        else
        {
            // A partial update is clamped to the same interior as the full path, so out-of-range
            // rectangles from callers are safe to index.
            minX = Mathf.Max(1, minX);
            minZ = Mathf.Max(1, minZ);
            maxX = Mathf.Min(DistrictManager.DISTRICTGRID_RESOLUTION - 2, maxX);
            maxZ = Mathf.Min(DistrictManager.DISTRICTGRID_RESOLUTION - 2, maxZ);
            for (int z = minZ; z <= maxZ; z++)
            {
                for (int x = minX; x <= maxX; x++)
                {
                    int index = z * DistrictManager.DISTRICTGRID_RESOLUTION + x;
                    DistrictManager.Cell cell3 = cells[index];
                    if (fullUpdate)
                    {
                        Color32 white3 = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                        this.AddDistrictColor1(cell3.m_district1, cell3.m_alpha1, ref white3);
                        this.AddDistrictColor1(cell3.m_district2, cell3.m_alpha2, ref white3);
                        this.AddDistrictColor1(cell3.m_district3, cell3.m_alpha3, ref white3);
                        this.AddDistrictColor1(cell3.m_district4, cell3.m_alpha4, ref white3);
                        texture1.SetPixel(x, z, white3);
                    }
                    bool inArea2 = false;
                    int areaX = (x + offset) / cellSize;
                    int areaZ = (z + offset) / cellSize;
                    if (areaX >= 0 && areaX < 5 && areaZ >= 0 && areaZ < 5)
                    {
                        inArea2 = (areaGrid[areaZ * 5 + areaX] != 0);
                    }
                    Color32 white4 = new Color32((byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT, (byte)DistrictManager.MAX_DISTRICT_COUNT);
                    this.AddDistrictColor2(cell3.m_district1, highlightPolicy, cell3.m_alpha1, inArea2, ref white4);
                    this.AddDistrictColor2(cell3.m_district2, highlightPolicy, cell3.m_alpha2, inArea2, ref white4);
                    this.AddDistrictColor2(cell3.m_district3, highlightPolicy, cell3.m_alpha3, inArea2, ref white4);
                    this.AddDistrictColor2(cell3.m_district4, highlightPolicy, cell3.m_alpha4, inArea2, ref white4);
                    texture2.SetPixel(x, z, white4);
                }
            }
            // texture1 is uploaded only if it was written. texture2 is uploaded every time.
            if (fullUpdate)
            {
                texture1.Apply();
            }
            texture2.Apply();
        }
    }

    /// <summary>
    /// Packs bits 0 to 3 of the id into R, G, B and A. A set bit raises its channel to at least
    /// alpha, and a clear bit lowers it to at most 255 - alpha. With four slots per cell, the
    /// strongest slot decides each channel. For id 5 (binary 0101) at alpha 255: R=255, G=0, B=255,
    /// A=0.
    /// </summary>
    private void AddDistrictColor1(byte district, byte alpha, ref Color32 color1)
    {
        if ((district & 1) != 0)
        {
            color1.r = (byte)Mathf.Max((int)color1.r, (int)alpha);
        }
        else
        {
            color1.r = (byte)Mathf.Min((int)color1.r, 255 - alpha);
        }
        if ((district & 2) != 0)
        {
            color1.g = (byte)Mathf.Max((int)color1.g, (int)alpha);
        }
        else
        {
            color1.g = (byte)Mathf.Min((int)color1.g, 255 - alpha);
        }
        if ((district & 4) != 0)
        {
            color1.b = (byte)Mathf.Max((int)color1.b, (int)alpha);
        }
        else
        {
            color1.b = (byte)Mathf.Min((int)color1.b, 255 - alpha);
        }
        if ((district & 8) != 0)
        {
            color1.a = (byte)Mathf.Max((int)color1.a, (int)alpha);
        }
        else
        {
            color1.a = (byte)Mathf.Min((int)color1.a, 255 - alpha);
        }
    }

    /// <summary>
    /// Packs bits 4 to 6 of the id into R, G and B in the same max/min way as AddDistrictColor1.
    /// </summary>
    private void AddDistrictColor2(byte district, DistrictPolicies.Policies policy, byte alpha, bool inArea, ref Color32 color2)
    {
        if ((district & 16) != 0)
        {
            color2.r = (byte)Mathf.Max((int)color2.r, (int)alpha);
        }
        else
        {
            color2.r = (byte)Mathf.Min((int)color2.r, 255 - alpha);
        }
        if ((district & 32) != 0)
        {
            color2.g = (byte)Mathf.Max((int)color2.g, (int)alpha);
        }
        else
        {
            color2.g = (byte)Mathf.Min((int)color2.g, 255 - alpha);
        }
        if ((district & 64) != 0)
        {
            color2.b = (byte)Mathf.Max((int)color2.b, (int)alpha);
        }
        else
        {
            color2.b = (byte)Mathf.Min((int)color2.b, 255 - alpha);
        }
        // The alpha channel marks the policy instead of an id bit. It is raised only when a policy
        // is given, the slot's district has it set, and the cell is either inside the game area or
        // belongs to a nonzero district. Id 0 is thus masked only inside the area.
        if (policy != DistrictPolicies.Policies.None && this.m_districts.m_buffer[(int)district].IsPolicySet(policy) && (inArea || district != 0))
        {
            color2.a = (byte)Mathf.Max((int)color2.a, (int)alpha);
        }
        else
        {
            color2.a = (byte)Mathf.Min((int)color2.a, 255 - alpha);
        }
    }

    /// <summary>
    /// The upper bits of the policy value (value &gt;&gt; 5) select the category. The low 5 bits
    /// give the bit within that category's mask. A value of 37 gives type value 1 and sets bit 5
    /// (mask 32) in whichever category that type maps to. Types with no case are ignored.
    /// </summary>
    public void LoadPolicy(DistrictPolicies.Policies policy)
    {
        switch ((DistrictPolicies.Types)((int)policy >> 5))
        {
            case DistrictPolicies.Types.Specialization:
                this.m_industryPoliciesLoaded |= (DistrictPolicies.Specialization)(1 << ((int)policy & 31));
                break;
            case DistrictPolicies.Types.Services:
                this.m_servicePoliciesLoaded |= (DistrictPolicies.Services)(1 << ((int)policy & 31));
                break;
            case DistrictPolicies.Types.Taxation:
                this.m_taxationPoliciesLoaded |= (DistrictPolicies.Taxation)(1 << ((int)policy & 31));
                break;
            case DistrictPolicies.Types.CityPlanning:
                this.m_cityPlanningPoliciesLoaded |= (DistrictPolicies.CityPlanning)(1 << ((int)policy & 31));
                break;
            case DistrictPolicies.Types.Special:
                this.m_specialPoliciesLoaded |= (DistrictPolicies.Special)(1 << ((int)policy & 31));
                break;
            case DistrictPolicies.Types.Event:
                this.m_eventPoliciesLoaded |= (DistrictPolicies.Event)(1 << ((int)policy & 31));
                break;
            case DistrictPolicies.Types.Park:
                this.m_parkPoliciesLoaded |= (DistrictPolicies.Park)(1 << ((int)policy & 31));
                break;
        }
    }

    /// <summary>
    /// Clears the same bit that LoadPolicy sets. Unloading a policy that is not loaded leaves the
    /// masks unchanged.
    /// </summary>
    public void UnloadPolicy(DistrictPolicies.Policies policy)
    {
        switch ((DistrictPolicies.Types)((int)policy >> 5))
        {
            case DistrictPolicies.Types.Specialization:
                this.m_industryPoliciesLoaded &= (DistrictPolicies.Specialization)(~(1 << ((int)policy & 31)));
                break;
            case DistrictPolicies.Types.Services:
                this.m_servicePoliciesLoaded &= (DistrictPolicies.Services)(~(1 << ((int)policy & 31)));
                break;
            case DistrictPolicies.Types.Taxation:
                this.m_taxationPoliciesLoaded &= (DistrictPolicies.Taxation)(~(1 << ((int)policy & 31)));
                break;
            case DistrictPolicies.Types.CityPlanning:
                this.m_cityPlanningPoliciesLoaded &= (DistrictPolicies.CityPlanning)(~(1 << ((int)policy & 31)));
                break;
            case DistrictPolicies.Types.Special:
                this.m_specialPoliciesLoaded &= (DistrictPolicies.Special)(~(1 << ((int)policy & 31)));
                break;
            case DistrictPolicies.Types.Event:
                this.m_eventPoliciesLoaded &= (DistrictPolicies.Event)(~(1 << ((int)policy & 31)));
                break;
            case DistrictPolicies.Types.Park:
                this.m_parkPoliciesLoaded &= (DistrictPolicies.Park)(~(1 << ((int)policy & 31)));
                break;
        }
    }

    /// <summary>
    /// Returns false once 127 districts exist, so callers can refuse to create another.
    /// </summary>
    public bool CheckLimits()
    {
        if (this.m_districtCount >= 127)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// Same limit of 127 as CheckLimits, applied to the park count.
    /// </summary>
    public bool CheckParkLimits()
    {
        if (this.m_parkCount >= 127)
        {
            return false;
        }
        return true;
    }

    /// <summary>
    /// An iterator that yields a single bool. Its body runs only when the enumerator is advanced,
    /// so a caller that never iterates changes nothing. It yields false for index 0 or an unused
    /// slot (flags None). For any live district it yields true, even when nothing needed to change.
    /// </summary>
    public IEnumerator<bool> SetDistrictName(int district, string name)
    {
        bool result = false;
        District.Flags flags = this.m_districts.m_buffer[district].m_flags;
        if (district != 0 && flags != District.Flags.None)
        {
            // A non-empty name that differs from the generated one becomes a custom name. An empty
            // name, or one equal to GenerateName, removes the custom name so the generated one
            // shows again.
            if (!string.IsNullOrEmpty(name) && name != GenerateName(district))
            {
                this.m_districts.m_buffer[district].m_flags = (flags | District.Flags.CustomName);
                InstanceID id = default(InstanceID);
                id.District = (byte)district;
                Singleton<InstanceManager>.instance.SetName(id, name);
                Singleton<GuideManager>.instance.m_renameNotUsed.Disable();
                // Label positions are recomputed and m_namesModified is set, so the label mesh
                // picks up the new text.
                this.NamesModified();
            }
            else if ((flags & District.Flags.CustomName) != 0)
            {
                this.m_districts.m_buffer[district].m_flags = (flags & ~District.Flags.CustomName);
                InstanceID id2 = default(InstanceID);
                id2.District = (byte)district;
                Singleton<InstanceManager>.instance.SetName(id2, null);
                this.NamesModified();
            }
            result = true;
        }
        yield return result;
        yield break;
    }

    /// <summary>
    /// Mirrors SetDistrictName for parks, using GenerateParkName and ParkNamesModified.
    /// </summary>
    public IEnumerator<bool> SetParkName(int park, string name)
    {
        bool result = false;
        DistrictPark.Flags flags = this.m_parks.m_buffer[park].m_flags;
        if (park != 0 && flags != DistrictPark.Flags.None)
        {
            if (!string.IsNullOrEmpty(name) && name != GenerateParkName(park))
            {
                this.m_parks.m_buffer[park].m_flags = (flags | DistrictPark.Flags.CustomName);
                InstanceID id = default(InstanceID);
                id.Park = (byte)park;
                Singleton<InstanceManager>.instance.SetName(id, name);
                Singleton<GuideManager>.instance.m_renameNotUsed.Disable();
                this.ParkNamesModified();
            }
            else if ((flags & DistrictPark.Flags.CustomName) != DistrictPark.Flags.None)
            {
                this.m_parks.m_buffer[park].m_flags = (flags & ~DistrictPark.Flags.CustomName);
                InstanceID id2 = default(InstanceID);
                id2.Park = (byte)park;
                Singleton<InstanceManager>.instance.SetName(id2, null);
                this.ParkNamesModified();
            }
            result = true;
        }
        yield return result;
        yield break;
    }

    /// <summary>
    /// Widens the pending district rectangle to include the given one, under m_modifyLock. A full
    /// update stays requested until UpdateDistrictTexture consumes it. For example, reports
    /// (2,2,5,5) and (8,1,9,3) leave (2,1,9,5).
    /// </summary>
    public void AreaModified(int minX, int minZ, int maxX, int maxZ, bool fullUpdate)
    {
        while (!Monitor.TryEnter(this.m_modifyLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            this.m_districtsModifiedX1 = Mathf.Min(this.m_districtsModifiedX1, minX);
            this.m_districtsModifiedZ1 = Mathf.Min(this.m_districtsModifiedZ1, minZ);
            this.m_districtsModifiedX2 = Mathf.Max(this.m_districtsModifiedX2, maxX);
            this.m_districtsModifiedZ2 = Mathf.Max(this.m_districtsModifiedZ2, maxZ);
            this.m_fullDistrictsUpdate |= fullUpdate;
        }
        finally
        {
            Monitor.Exit(this.m_modifyLock);
        }
    }


    /// <summary>
    /// Same merge as AreaModified, applied to the separate park rectangle and flag.
    /// </summary>
    public void ParksAreaModified(int minX, int minZ, int maxX, int maxZ, bool fullUpdate)
    {
        while (!Monitor.TryEnter(this.m_modifyLock, SimulationManager.SYNCHRONIZE_TIMEOUT))
        {
        }
        try
        {
            this.m_parksModifiedX1 = Mathf.Min(this.m_parksModifiedX1, minX);
            this.m_parksModifiedZ1 = Mathf.Min(this.m_parksModifiedZ1, minZ);
            this.m_parksModifiedX2 = Mathf.Max(this.m_parksModifiedX2, maxX);
            this.m_parksModifiedZ2 = Mathf.Max(this.m_parksModifiedZ2, maxZ);
            this.m_fullParksUpdate |= fullUpdate;
        }
        finally
        {
            Monitor.Exit(this.m_modifyLock);
        }
    }

    /// <summary>
    /// Finds the nearest district or park label hit by the ray. It returns that label's position,
    /// not the point the ray hit. At most one of district and park is nonzero on return.
    /// </summary>
    public bool RayCast(Segment3 ray, Vector3 rayRight, out Vector3 hit, out byte district, out byte park)
    {
        // The label frame lies on the ground plane. normalized is the camera's right axis with its
        // height removed, and forward is perpendicular to it, so labels are tested as rectangles
        // facing the screen.
        Vector3 normalized = new Vector3(rayRight.x, 0f, rayRight.z).normalized;
        Vector3 forward = new Vector3(-normalized.z, 0f, normalized.x);
        float rayLength = ray.Length();
        district = 0;
        park = 0;
        hit = Vector3.zero;
        // bestT starts at 1, so only hits within the segment count. Each later hit must be nearer
        // than the best so far.
        float bestT = 1f;
        for (int i = 1; i < DistrictManager.MAX_DISTRICT_COUNT; i++)
        {
            if (this.m_districts.m_buffer[i].m_flags != District.Flags.None)
            {
                Vector3 nameLocation = this.m_districts.m_buffer[i].m_nameLocation;
                float t;
                // The ray is cut with the horizontal plane at the label's height. t is the
                // fraction along the segment where it crosses.
                if (Segment1.Intersect(ray.a.y, ray.b.y, nameLocation.y, out t) && t < bestT)
                {
                    Vector3 delta = ray.Position(t) - nameLocation;
                    // Candidates more than 350 units from the label centre (squared distance
                    // 122500) are rejected before the size test.
                    if (delta.sqrMagnitude < 122500f)
                    {
                        Vector2 nameSize = this.m_districts.m_buffer[i].m_nameSize;
                        nameSize.x += 10f;
                        nameSize.y += 10f;
                        // The label is scaled with the same distance formula as CheckOverlayAlpha,
                        // using t times the segment length as the distance. The +10 padding also
                        // matches.
                        float distance = t * rayLength;
                        float scale = distance * 0.00045f + 0.1f / (1f + distance * 0.001f);
                        float sideDistance = Mathf.Abs(Vector3.Dot(normalized, delta));
                        float forwardDistance = Mathf.Abs(Vector3.Dot(forward, delta));
                        if (sideDistance < nameSize.x * scale * 0.5f && forwardDistance < nameSize.y * scale * 0.5f)
                        {
                            district = (byte)i;
                            park = 0;
                            hit = nameLocation;
                            bestT = t;
                        }
                    }
                }
            }
        }
        // Parks are tested after districts and share bestT, so a park wins only when it is
        // strictly nearer. A park hit clears any district found earlier.
        for (int j = 1; j < DistrictManager.MAX_DISTRICT_COUNT; j++)
        {
            if (this.m_parks.m_buffer[j].m_flags != DistrictPark.Flags.None)
            {
                Vector3 nameLocation2 = this.m_parks.m_buffer[j].m_nameLocation;
                float t;
                if (Segment1.Intersect(ray.a.y, ray.b.y, nameLocation2.y, out t) && t < bestT)
                {
                    Vector3 delta = ray.Position(t) - nameLocation2;
                    if (delta.sqrMagnitude < 122500f)
                    {
                        Vector2 nameSize2 = this.m_parks.m_buffer[j].m_nameSize;
                        nameSize2.x += 10f;
                        nameSize2.y += 10f;
                        float distance = t * rayLength;
                        float scale = distance * 0.00045f + 0.1f / (1f + distance * 0.001f);
                        float sideDistance = Mathf.Abs(Vector3.Dot(normalized, delta));
                        float forwardDistance = Mathf.Abs(Vector3.Dot(forward, delta));
                        if (sideDistance < nameSize2.x * scale * 0.5f && forwardDistance < nameSize2.y * scale * 0.5f)
                        {
                            district = 0;
                            park = (byte)j;
                            hit = nameLocation2;
                            bestT = t;
                        }
                    }
                }
            }
        }
        return district != 0 || park != 0;
    }

    /// <summary>
    /// The label location of each district slot is rebuilt from the m_bestLocation values in
    /// m_tempData that are left after NamesModified(grid) runs on the district grid.
    /// ParkNamesModified uses the same m_tempData, so the two must not run interleaved.
    /// </summary>
    public void NamesModified()
    {
        this.NamesModified(this.m_districtGrid);
        for (int i = 0; i < DistrictManager.MAX_DISTRICT_COUNT; i++)
        {
            // The low byte of bestLocation is the x index and the high byte the z index; 0x0305
            // gives x 5 and z 3. Each index is multiplied by twice the cell size and shifted by
            // the fixed offset. The height then comes from the smoothed terrain and water surface.
            ushort bestLocation = this.m_tempData[i].m_bestLocation;
            Vector3 location;
            location.x = DistrictManager.DISTRICTGRID_CELL_SIZE * (float)(bestLocation & 255) * 2f - 4915.2f;
            location.y = 0f;
            location.z = DistrictManager.DISTRICTGRID_CELL_SIZE * (float)(bestLocation >> 8) * 2f - 4915.2f;
            location.y = Singleton<TerrainManager>.instance.SampleRawHeightSmoothWithWater(location, false, 0f);
            this.m_districts.m_buffer[i].m_nameLocation = location;
        }
        // Setting this flag makes the label mesh rebuild with the new positions.
        this.m_namesModified = true;
    }

    /// <summary>
    /// Same placement as NamesModified, but run over the park grid and stored into the park label
    /// locations.
    /// </summary>
    public void ParkNamesModified()
    {
        this.NamesModified(this.m_parkGrid);
        for (int i = 0; i < DistrictManager.MAX_DISTRICT_COUNT; i++)
        {
            ushort bestLocation = this.m_tempData[i].m_bestLocation;
            Vector3 location;
            location.x = DistrictManager.DISTRICTGRID_CELL_SIZE * (float)(bestLocation & 255) * 2f - 4915.2f;
            location.y = 0f;
            location.z = DistrictManager.DISTRICTGRID_CELL_SIZE * (float)(bestLocation >> 8) * 2f - 4915.2f;
            location.y = Singleton<TerrainManager>.instance.SampleRawHeightSmoothWithWater(location, false, 0f);
            this.m_parks.m_buffer[i].m_nameLocation = location;
        }
        this.m_namesModified = true;
    }
}
