/*
 * Sets up the destruction panel once loading is done. It colors the two legend swatches and the
 * coverage gradient from the InfoManager mode properties at index 27, and fills three labels with
 * localized text that it refreshes whenever the game language changes. The panel has no per-update
 * data, so once setup succeeds UpdatePanel does nothing.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

public class DestructionInfoViewPanel : InfoViewPanel
{
    private UITextureSprite m_CoverageGradient;

    private UILabel m_label;

    private UILabel m_label2;

    private UILabel m_labelBuilding;

    private bool m_initialized;

    protected override void Start()
    {
        base.Start();
        this.m_CoverageGradient = base.Find<UITextureSprite>("CoverageGradient");
        this.m_label = base.Find<UILabel>("Label");
        this.m_label2 = base.Find<UILabel>("DestructionLabel");
        this.m_labelBuilding = base.Find<UILabel>("Building");
    }

    /// <summary>
    /// Subscribing on enable and unsubscribing on disable keeps the language handler attached only
    /// while the panel is enabled.
    /// </summary>
    private void OnEnable()
    {
        LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    /// <summary>
    /// Removing a freshly built delegate detaches the one added in OnEnable, because delegates
    /// compare equal by target and method.
    /// </summary>
    private void OnDisable()
    {
        LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    private void OnLocaleChanged()
    {
        this.m_label.text = Locale.Get("INFOVIEWS", "Destruction");
        this.m_label2.text = Locale.Get("INFOVIEWS", "Destruction");
        this.m_labelBuilding.text = Locale.Get("BUILDING_TITLE", "Disaster Response Unit");
    }

    protected override void UpdatePanel()
    {
        // Setup waits for a LoadingManager and a completed load; an unfinished load returns and
        // setup runs again on a later update.
        if (!this.m_initialized && LoadingManager.exists)
        {
            if (LoadingManager.instance.m_loadingComplete)
            {
                UISprite active = base.Find<UISprite>("ColorActive");
                UISprite inactive = base.Find<UISprite>("ColorInactive");
                if (Singleton<InfoManager>.exists)
                {
                    active.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[27].m_activeColor;
                    inactive.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[27].m_inactiveColor;
                    this.m_CoverageGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[27].m_negativeColor);
                    this.m_CoverageGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[27].m_targetColor);
                }
                else
                {
                    // Without an InfoManager, setup is abandoned for this update and tried again
                    // later, since the flag stays false.
                    return;
                }
            }
            else
            {
                return;
            }
            // Calling the handler directly fills the labels at setup without waiting for a
            // language change.
            OnLocaleChanged();
            this.m_initialized = true;
        }
    }
}
