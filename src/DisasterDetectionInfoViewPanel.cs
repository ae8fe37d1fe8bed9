/*
 * Sets up the disaster-detection panel once loading completes. The legend swatches and a
 * three-color gradient get their colors from InfoManager mode entry 28 and the neutral color, the
 * label gets localized text, and the flag stops any further setup. Language changes refresh the
 * label through the handler registered while the panel is enabled. UpdatePanel shows no live data.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class DisasterDetectionInfoViewPanel : InfoViewPanel
{
    private UITextureSprite m_CoverageGradient;

    private UILabel m_label;

    private bool m_initialized;

    protected override void Start()
    {
        base.Start();
        this.m_CoverageGradient = base.Find<UITextureSprite>("Gradient");
		this.m_label = base.Find<UILabel>("Label");
    }

    private void OnEnable()
    {
        LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    /// <summary>
    /// Removing a freshly built delegate detaches the earlier one, because delegates compare by
    /// target and method.
    /// </summary>
    private void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    private void OnLocaleChanged()
    {
        this.m_label.text = Locale.Get("INFOVIEWS", "DisasterDetection");
    }

    protected override void UpdatePanel()
    {
        // An unfinished load returns before setup is marked done, so setup runs again on a later
        // update once loading has completed.
        if (!this.m_initialized && LoadingManager.exists)
        {
            if (LoadingManager.instance.m_loadingComplete)
            {
                UISprite active = base.Find<UISprite>("ColorActive");
                UISprite inactive = base.Find<UISprite>("ColorInactive");
                // Unlike the destruction panel, a missing InfoManager does not delay setup. The
                // colors are skipped, but the label is still filled and the flag set.
                if (Singleton<InfoManager>.exists)
                {
                    active.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[28].m_activeColor;
                    inactive.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[28].m_inactiveColor;
                    this.m_CoverageGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                    this.m_CoverageGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[28].m_activeColorB);
                    this.m_CoverageGradient.renderMaterial.SetColor("_ColorC", Singleton<InfoManager>.instance.m_properties.m_modeProperties[28].m_targetColor);
                    // The shader step is 1/4.5, about 0.222, with scalar 1.1 and zero offset.
                    this.m_CoverageGradient.renderMaterial.SetFloat("_Step", 1f / 4.5f);
                    this.m_CoverageGradient.renderMaterial.SetFloat("_Scalar", 1.1f);
                    this.m_CoverageGradient.renderMaterial.SetFloat("_Offset", 0f);
                }
            }
            else
            {
                return;
            }
            OnLocaleChanged();
            this.m_initialized = true;
        }
    }
}
