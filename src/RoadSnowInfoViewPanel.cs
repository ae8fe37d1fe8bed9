/*
 * Binds a legend panel's tab strip to the info manager's sub-mode and colours it from entry 24 of
 * the mode properties. Start hooks the strip so that a chosen tab index becomes the new sub-mode
 * of the pending mode. On every call, UpdatePanel selects the tab matching NextSubMode. On its
 * first call after loading completes, it fills the coverage gradient with the coverage manager's
 * bad and good colours, and the condition gradient and two swatches with entry 24's colours.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;

public class RoadSnowInfoViewPanel : InfoViewPanel
{
    private bool m_initialized;

    protected override void Start()
    {
        base.Start();
        m_Tabstrip.eventSelectedIndexChanged += delegate (UIComponent sender, int id)
        {
            if (Singleton<InfoManager>.exists)
            {
                // A tab equal to the pending sub-mode does not set OverrideInfoMode, as when
                // UpdatePanel syncs the strip. Any other tab sets it before the mode change.
                if (id != (int)Singleton<InfoManager>.instance.NextSubMode)
                {
                    ToolBase.OverrideInfoMode = true;
                }
                Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
            }
        };
    }

    protected override void UpdatePanel()
    {
        if (!m_initialized)
        {
            if (Singleton<LoadingManager>.exists)
            {
                if (!Singleton<LoadingManager>.instance.m_loadingComplete)
                {
                    return;
                }

                UITextureSprite CoverageGradient = Find<UITextureSprite>("CoverageGradient");
                UITextureSprite ConditionGradient = Find<UITextureSprite>("ConditionGradient");

                if (Singleton<CoverageManager>.exists)
                {
                    CoverageGradient.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
                    CoverageGradient.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);

                    ConditionGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[24].m_negativeColor);
                    ConditionGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[24].m_targetColor);
                }

                var sprite = Find<UISprite>("ColorActive");
                var sprite2 = Find<UISprite>("ColorInactive");

                sprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[24].m_activeColor;
                sprite2.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[24].m_inactiveColor;
            }

            // Also reached when no LoadingManager exists, which marks the panel as set up with no
            // colours applied.
            m_initialized = true;
        }

        if (Singleton<InfoManager>.exists)
        {
            m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
        }
    }
}
