/*
 * Colors the post coverage key once, taking two swatch colors and the gradient's two end colors
 * from the Post mode properties of the info manager.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ColossalFramework.Globalization;

public class PostInfoViewPanel : InfoViewPanel {
    /// <summary>
    /// Stays false until loading is complete and an info manager exists, so each UpdatePanel call
    /// retries the setup until then.
    /// </summary>
    bool m_initialized;

    protected override void UpdatePanel() {
        if (!m_initialized) {
            if (LoadingManager.exists && LoadingManager.instance.m_loadingComplete) {
                if (InfoManager.exists) {
                    UISprite colorLow = Find<UISprite>("ColorActive");
                    UISprite colorHigh = Find<UISprite>("ColorInactive");
                    UITextureSprite coverageGradient = Find<UITextureSprite>("CoverageGradient");

                    // The sprite named ColorActive gets the active color and the one named
                    // ColorInactive gets the inactive color.
                    colorLow.color = InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Post].m_activeColor;
                    colorHigh.color = InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Post].m_inactiveColor;

                    // The target color goes to the material's _ColorB and the negative color to
                    // _ColorA.
                    coverageGradient.renderMaterial.SetColor("_ColorB", InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Post].m_targetColor);
                    coverageGradient.renderMaterial.SetColor("_ColorA", InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Post].m_negativeColor);

                    m_initialized = true;
                }
            }
        }
    }
}
