/*
 * Colours one height gradient once loading is done. It blends the info manager's neutral colour
 * into the inactive colour of mode-property entry 21 and passes fixed step, scalar and offset
 * values to the material.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class TerrainHeightInfoViewPanel : InfoViewPanel
{
    private UITextureSprite m_Gradient;
    private bool m_initialized;

    protected override void Start()
    {
        base.Start();

        m_Gradient = Find<UITextureSprite>("Gradient");
    }

    protected override void UpdatePanel()
    {
        if (!m_initialized)
        {
            if (Singleton<LoadingManager>.exists)
            {
                // Returning before m_initialized is set makes this setup run again on every call
                // until loading completes.
                if (!Singleton<LoadingManager>.instance.m_loadingComplete)
                {
                    return;
                }

                if (Singleton<InfoManager>.exists)
                {
                    m_Gradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                    m_Gradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[21].m_inactiveColor);
                    m_Gradient.renderMaterial.SetFloat("_Step", 0.16666667f);
                    m_Gradient.renderMaterial.SetFloat("_Scalar", 1.2f);
                    m_Gradient.renderMaterial.SetFloat("_Offset", 0f);
                }
            }

            // Set even when no LoadingManager or InfoManager exists, in which case the gradient
            // stays uncoloured and is not revisited.
            m_initialized = true;
        }
    }
}
