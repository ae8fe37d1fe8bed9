/*
 * Sets up a legend panel once loading has finished and keeps its label in the current language.
 * Start looks up the two gradient sprites and the label by name. OnEnable and OnDisable add and
 * remove a locale-change handler. On its first call after loading completes, UpdatePanel tints two
 * swatches and both gradient materials from entry 26 of the info manager's mode properties, and
 * later calls do nothing.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class RadioInfoViewPanel : InfoViewPanel
{
    private UITextureSprite m_CoverageGradient;
    private UITextureSprite m_SignalGradient;
    private UILabel m_label;
    /// <summary>
    /// Stays false until the one-time setup in UpdatePanel has run, and later calls then skip that
    /// setup.
    /// </summary>
    private bool m_initialized;

    protected override void Start()
    {
        base.Start();

        m_CoverageGradient = Find<UITextureSprite>("CoverageGradient");
        m_SignalGradient = Find<UITextureSprite>("SignalGradient");
        m_label = Find<UILabel>("Label");
    }

    void OnEnable()
    {
        LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    void OnLocaleChanged()
    {
        // Looks up the "Radio" entry of the "INFOVIEWS" table on each call, so the label shows the
        // current language.
        m_label.text = Locale.Get("INFOVIEWS", "Radio");
    }

    protected override void UpdatePanel()
    {
        if (!m_initialized)
        {
            if (Singleton<LoadingManager>.exists)
            {
                // Returning before m_initialized is set makes the setup run again on each call
                // until loading completes.
                if (!Singleton<LoadingManager>.instance.m_loadingComplete)
                {
                    return;
                }

                var sprite = Find<UISprite>("ColorActive");
                var sprite2 = Find<UISprite>("ColorInactive");

                if (Singleton<InfoManager>.exists)
                {
                    sprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[26].m_activeColor;
                    sprite2.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[26].m_inactiveColor;

                    m_CoverageGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[26].m_negativeColor);
                    m_CoverageGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[26].m_targetColor);

                    // The signal gradient takes three colours, running from neutral through
                    // activeColorB to the target colour, plus the three shader floats passed
                    // below.
                    m_SignalGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
                    m_SignalGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[26].m_activeColorB);
                    m_SignalGradient.renderMaterial.SetColor("_ColorC", Singleton<InfoManager>.instance.m_properties.m_modeProperties[26].m_targetColor);
                    m_SignalGradient.renderMaterial.SetFloat("_Step", 0.22222222f);
                    m_SignalGradient.renderMaterial.SetFloat("_Scalar", 1.1f);
                    m_SignalGradient.renderMaterial.SetFloat("_Offset", 0f);
                }
            }

            // Runs even when no LoadingManager exists, so the label gets its text whenever the
            // setup pass finishes.
            OnLocaleChanged();

            m_initialized = true;
        }
    }
}
