/*
 * Shows a legend for an info view. Start finds a coverage gradient and a label. The enable/disable
 * pair keeps the label subscribed to locale changes only while the component is active. The first
 * UpdatePanel after loading completes colors three legend sprites and the gradient and sets the
 * label text; later calls do nothing.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class EscapeRoutesInfoViewPanel : InfoViewPanel
{
    private UITextureSprite m_CoverageGradient;
    private UILabel m_label;
    private bool m_initialized = false;

    protected override void Start()
    {
        base.Start();
        m_CoverageGradient = base.Find<UITextureSprite>("CoverageGradient");
        m_label = base.Find<UILabel>("Label");
    }

    private void OnEnable()
    {
        // Each enable adds one handler and each disable removes one. Removing with a fresh
        // delegate works because delegates over the same method and target compare equal.
        LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    private void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    private void OnLocaleChanged()
    {
        // Relies on m_label having been found in Start.
        m_label.text = Locale.Get("INFOVIEWS", "EscapeRoutes");
    }

    protected override void UpdatePanel()
    {
        if (!m_initialized)
        {
            if (Singleton<LoadingManager>.exists)
            {
                if (!Singleton<LoadingManager>.instance.m_loadingComplete)
                {
                    // Returning here leaves m_initialized false, so setup retries on the next
                    // update. Without a LoadingManager the colors are skipped but the label is
                    // still set.
                    return;
                }
                UISprite component = base.Find<UISprite>("ColorActive");
                UISprite component2 = base.Find<UISprite>("ColorInactive");
                UISprite component3 = base.Find<UISprite>("ColorEvacuated");
                if (Singleton<InfoManager>.exists)
                {
                    component.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[25].m_activeColor;
                    component2.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[25].m_inactiveColor;
                    component3.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[25].m_negativeColor;
                }
                if (Singleton<CoverageManager>.exists)
                {
                    // _ColorA gets the bad-coverage color and _ColorB the good one, so the
                    // gradient runs from poor to good coverage.
                    m_CoverageGradient.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
                    m_CoverageGradient.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);
                }
            }
            OnLocaleChanged();
            m_initialized = true;
        }
    }
}
