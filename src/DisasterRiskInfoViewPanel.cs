/*
 * Colors the disaster-risk panel once, after loading completes. Three legend swatches and a
 * two-color gradient take their colors and shader settings from InfoManager mode entry 29 and the
 * neutral color. UpdatePanel has no other work, so after that first pass each call only checks the
 * flag.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class DisasterRiskInfoViewPanel : InfoViewPanel
{
    private UITextureSprite m_Gradient;

    private bool m_initialized;

    protected override void Start()
    {
        base.Start();
        this.m_Gradient = base.Find<UITextureSprite>("Gradient");
    }

    protected override void UpdatePanel()
    {
        if (!this.m_initialized)
        {
            // With no LoadingManager, the flag is set without any coloring. An unfinished load
            // returns with the flag still false, so setup is tried again on the next update.
            if (LoadingManager.exists)
            {
                if (LoadingManager.instance.m_loadingComplete)
                {
                    UISprite active = base.Find<UISprite>("ColorActive");
                    UISprite inactive = base.Find<UISprite>("ColorInactive");
                    UISprite evacuated = base.Find<UISprite>("ColorEvacuated");
                    if (Singleton<InfoManager>.exists)
                    {
                        active.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[29].m_activeColor;
                        inactive.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[29].m_inactiveColor;
                        evacuated.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[29].m_negativeColor;
                        this.m_Gradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[29].m_targetColor);
                        this.m_Gradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                        // The step is 1/6, about 0.167, with scalar 1.2 and zero offset.
                        this.m_Gradient.renderMaterial.SetFloat("_Step", 1f / 6f);
                        this.m_Gradient.renderMaterial.SetFloat("_Scalar", 1.2f);
                        this.m_Gradient.renderMaterial.SetFloat("_Offset", 0f);
                    }
                }
                else
                {
                    return;
                }
            }
            this.m_initialized = true;
        }
    }
}
