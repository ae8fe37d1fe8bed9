/*
 * Runs a legend panel whose tab strip chooses the sub-mode of the info view. Choosing a tab asks
 * the info manager to switch to that sub-mode. Each UpdatePanel call moves the selected tab back
 * to the manager's NextSubMode. On the first call after loading completes, UpdatePanel also
 * colours the coverage gradient from the coverage manager's bad and good colours. It colours the
 * condition gradient and two swatches from entry 23 of the mode properties.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;

public class RoadMaintenanceInfoViewPanel : InfoViewPanel
{
    private bool m_initialized;

    protected override void Start()
    {
        base.Start();

        m_Tabstrip.eventSelectedIndexChanged += delegate (UIComponent sender, int id)
        {
            if (Singleton<InfoManager>.exists)
            {
                // Only a tab that differs from the pending sub-mode sets
                // ToolBase.OverrideInfoMode. Either way the mode stays NextMode and the sub-mode
                // becomes the tab index.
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
                    // Leaving m_initialized false here makes the setup run again on each call
                    // until loading is done.
                    return;
                }

                UITextureSprite CoverageGradient = Find<UITextureSprite>("CoverageGradient");
                UITextureSprite ConditionGradient = Find<UITextureSprite>("ConditionGradient");

                if (Singleton<CoverageManager>.exists)
                {
                    CoverageGradient.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
                    CoverageGradient.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);

                    ConditionGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[23].m_negativeColor);
                    ConditionGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[23].m_targetColor);
                }

                var sprite = Find<UISprite>("ColorActive");
                var sprite2 = Find<UISprite>("ColorInactive");

                sprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[23].m_activeColor;
                sprite2.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[23].m_inactiveColor;
            }

            m_initialized = true;
        }

        if (Singleton<InfoManager>.exists)
        {
            // Runs on every call, after setup, so the highlighted tab follows sub-mode changes
            // made elsewhere.
            m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
        }
    }
}
