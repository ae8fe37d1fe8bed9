/*
 * Option panel that maps a brush-size tab strip and a multi-state strength button onto the terrain
 * tool's brush size and strength. Each terrain mode has its own BrushInfo table, picked from the
 * tool's current mode each time settings are applied. Awake wires the strip, the button and the
 * panel's visibility to UpdateTerrainToolSettings, and Refresh applies the same settings again.
 */
using System;
using ColossalFramework.UI;
using UnityEngine;

public class LandscapingOptionPanel : OptionPanelBase
{
    /// <summary>
    /// This holds one size for each of the three size tabs, each with a strength array indexed by
    /// the strength button's state. With the defaults, the small tab at state 1 gives size 50 and
    /// strength 0.01.
    /// </summary>
    [Serializable]
    public class BrushInfo
    {
        public float m_BrushSizeSmall = 50f;

        public float m_BrushSizeMedium = 100f;

        public float m_BrushSizeLarge = 200f;

        public float[] m_BrushStrengthSmall = new float[3] { 0.005f, 0.01f, 0.02f };

        public float[] m_BrushStrengthMedium = new float[3] { 0.005f, 0.01f, 0.02f };

        public float[] m_BrushStrengthLarge = new float[3] { 0.005f, 0.01f, 0.02f };
    }

    public BrushInfo m_ShiftBrushInfo;

    public BrushInfo m_LevelBrushInfo;

    public BrushInfo m_SoftenBrushInfo;

    public BrushInfo m_SlopeBrushInfo;

    private UIMultiStateButton m_BrushStrengthButton;

    private UITabstrip m_SizeTabStrip;

    /// <summary>
    /// Modes other than these four have no table, so the method returns null for them.
    /// </summary>
    private BrushInfo GetBrushInfo(TerrainTool terrainTool)
    {
        switch (terrainTool.m_mode)
        {
            case TerrainTool.Mode.Shift:
                return m_ShiftBrushInfo;
            case TerrainTool.Mode.Level:
                return m_LevelBrushInfo;
            case TerrainTool.Mode.Soften:
                return m_SoftenBrushInfo;
            case TerrainTool.Mode.Slope:
                return m_SlopeBrushInfo;
            default:
                return null;
        }
    }

    private void Awake()
    {
        Hide();
        TerrainTool tool = GetTool<TerrainTool>();
        if (tool != null)
        {
            m_SizeTabStrip = Find<UITabstrip>("BrushSizeStrip");
            m_BrushStrengthButton = Find<UIMultiStateButton>("BrushStrength");
            if (m_BrushStrengthButton != null)
            {
                // Both controls start at index 0, which is the small brush at the first strength.
                m_BrushStrengthButton.activeStateIndex = 0;
                m_BrushStrengthButton.eventActiveStateIndexChanged += delegate
                {
                    UpdateTerrainToolSettings(tool);
                };
            }
            if (m_SizeTabStrip != null)
            {
                m_SizeTabStrip.selectedIndex = 0;
                m_SizeTabStrip.eventSelectedIndexChanged += delegate
                {
                    UpdateTerrainToolSettings(tool);
                };
                // This handler is registered only when the size strip exists. Showing the panel
                // reapplies the settings so they follow the tool's mode at that moment.
                base.component.eventVisibilityChanged += delegate (UIComponent sender, bool visible)
                {
                    if (visible)
                    {
                        UpdateTerrainToolSettings(tool);
                    }
                };
            }
        }
    }

    /// <summary>
    /// The strength state directly indexes the arrays, so with the default three-element arrays it
    /// must stay within 0 to 2. A size index outside 0 to 2 changes nothing.
    /// </summary>
    private void UpdateTerrainToolSettings(TerrainTool terrainTool)
    {
        int activeStateIndex = m_BrushStrengthButton.activeStateIndex;
        switch (m_SizeTabStrip.selectedIndex)
        {
            case 0:
                ApplyTerrainToolSettingsSmall(terrainTool, activeStateIndex);
                break;
            case 1:
                ApplyTerrainToolSettingsMedium(terrainTool, activeStateIndex);
                break;
            case 2:
                ApplyTerrainToolSettingsLarge(terrainTool, activeStateIndex);
                break;
        }
    }

    protected override void Refresh()
    {
        base.Refresh();
        TerrainTool tool = GetTool<TerrainTool>();
        if (tool != null)
        {
            // This runs only when a TerrainTool is found. Otherwise base.Refresh alone runs.
            UpdateTerrainToolSettings(tool);
        }
    }

    private void ApplyTerrainToolSettingsSmall(TerrainTool terrainTool, int strengthIndex)
    {
        BrushInfo brushInfo = GetBrushInfo(terrainTool);
        terrainTool.m_brushSize = brushInfo.m_BrushSizeSmall;
        terrainTool.m_strength = brushInfo.m_BrushStrengthSmall[strengthIndex];
    }

    private void ApplyTerrainToolSettingsMedium(TerrainTool terrainTool, int strengthIndex)
    {
        BrushInfo brushInfo = GetBrushInfo(terrainTool);
        terrainTool.m_brushSize = brushInfo.m_BrushSizeMedium;
        terrainTool.m_strength = brushInfo.m_BrushStrengthMedium[strengthIndex];
    }

    private void ApplyTerrainToolSettingsLarge(TerrainTool terrainTool, int strengthIndex)
    {
        BrushInfo brushInfo = GetBrushInfo(terrainTool);
        terrainTool.m_brushSize = brushInfo.m_BrushSizeLarge;
        terrainTool.m_strength = brushInfo.m_BrushStrengthLarge[strengthIndex];
    }

    public void Show()
    {
        base.component.Show();
    }

    public void Hide()
    {
        base.component.Hide();
    }
}
