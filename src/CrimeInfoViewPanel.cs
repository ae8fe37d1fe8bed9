/*
 * Shows the crime panel. On the first update after loading completes, it colors the legend
 * swatches and three gradient bars from the shared InfoManager and CoverageManager properties. On
 * every update after that, it fills the jail meter, the prisoner and capacity labels and the
 * crime-rate meter from entry 0 of the district buffer. Start must run first, because UpdatePanel
 * writes to the controls Start looks up.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

// INFO PANEL for crime rate
public class CrimeInfoViewPanel : InfoViewPanel
{
    private UISlider m_SafetyMeter;

    private UILabel m_SafetyLabel;

    private UISlider m_JailMeter;

    private UILabel m_Prisoners;

    private UILabel m_JailCapacity;

    private bool m_initialized;

    /// <summary>
    /// Looks up the meters and labels by name once, and UpdatePanel relies on each of these lookups
    /// having found its control.
    /// </summary>
    protected override void Start()
    {
        base.Start();
        this.m_SafetyMeter = base.Find<UISlider>("SafetyMeter");
		this.m_SafetyLabel = base.Find<UILabel>("SafetyLabel");
		this.m_JailMeter = base.Find<UISlider>("JailMeter");
        this.m_Prisoners = base.Find<UILabel>("Prisoners");
		this.m_JailCapacity = base.Find<UILabel>("JailCapacity");
    }

    protected override void UpdatePanel()
    {
        if (!this.m_initialized)
        {
            // With no LoadingManager, setup is skipped and the flag is still set. While loading is
            // unfinished, the method returns before touching any data, and setup runs on a later
            // update.
            if (LoadingManager.exists)
            {
                if (LoadingManager.instance.m_loadingComplete)
                {
                    UISprite active = base.Find<UISprite>("ColorActive");
                    UISprite inactive = base.Find<UISprite>("ColorInactive");
                    UITextureSprite rateGradient = base.Find<UITextureSprite>("RateGradient");
                    UITextureSprite coverageGradient = base.Find<UITextureSprite>("CoverageGradient");
                    UITextureSprite metersGradient = base.Find<UITextureSprite>("SafetyGradient");
                    if (Singleton<InfoManager>.exists)
                    {
                        active.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[3].m_activeColor;
                        inactive.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[3].m_inactiveColor;
                        rateGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[3].m_targetColor);
                        rateGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[3].m_negativeColor);
                        // Copying only after the two SetColor calls gives the safety meter's
                        // gradient the same colors as the rate gradient.
                        metersGradient.renderMaterial.CopyPropertiesFromMaterial(rateGradient.renderMaterial);
                    }
                    if (Singleton<CoverageManager>.exists)
                    {
                        coverageGradient.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
                        coverageGradient.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);
                    }
                }
                else
                {
                    return;
                }
            }
            this.m_initialized = true;
        }
        int capacity = 0;
        int amount = 0;
        int sentient = 0;
        if (Singleton<DistrictManager>.exists)
        {
            capacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetCriminalCapacity();
            amount = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetCriminalAmount();
            sentient = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetExtraCriminals();
        }
        // The meter counts extra criminals along with held ones, while the Prisoners label shows
        // only the held amount. For example, capacity 100, amount 40 and extra 10 give
        // GetPercentage(100, 50).
        this.m_JailMeter.value = GetPercentage(capacity, amount + sentient);
        this.m_Prisoners.text = StringUtils.SafeFormat(Locale.Get("INFO_CRIME_PRISONERS"), amount);
        this.m_JailCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_CRIME_JAILCAPACITY"), capacity);
        int safety = 0;
        if (Singleton<DistrictManager>.exists)
        {
            safety = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_finalCrimeRate;
        }
        // The label reads the localized title, a dash and the rate, so a rate of 12 shows as
        // "title - 12%". The slider takes the same raw value.
        this.m_SafetyLabel.text = "" + Locale.Get("INFO_CRIMERATE_METER") + " - " + safety + "%";
        this.m_SafetyMeter.value = safety;
    }
}
