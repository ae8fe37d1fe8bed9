/*
 * Drives the education panel. Start wires the tab strip to InfoManager, so picking a tab switches
 * the sub-mode, and caches the controls for the three school rows. UpdatePanel colors the legend,
 * gradients and radial chart once after loading completes, then on every update syncs the selected
 * tab and reads entry 0 of the district buffer. From that entry it builds the four-slice education
 * chart, with rounded legend percentages that sum to 100, plus the graduation, eligibility and
 * capacity figures and a fill meter for each of the three school levels.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

// INFO PANEL for education
public class EducationInfoViewPanel : InfoViewPanel
{
    /// <summary>
    /// These four public colors are assigned outside this class and drive the slices and legend
    /// labels. Chart slices 0 to 3 follow the order in which they are declared.
    /// </summary>
    public Color32 m_UneducatedColor;

    public Color32 m_EducatedColor;

    public Color32 m_WellEducatedColor;

    public Color32 m_HighlyEducatedColor;

    private UIRadialChart m_EducationChart;

    private UILabel m_UneducatedLegend;

    private UILabel m_EducatedLegend;

    private UILabel m_WellEducatedLegend;

    private UILabel m_HighlyEducatedLegend;

    private UILabel m_ElementaryGraduated;

    private UILabel m_ElementaryEligible;

    private UILabel m_ElementaryCapacity;

    private UISlider m_ElementaryMeter;

    private UILabel m_HighGraduated;

    private UILabel m_HighEligible;

    private UILabel m_HighCapacity;

    private UISlider m_HighMeter;

    private UILabel m_UnivGraduated;

    private UILabel m_UnivEligible;

    private UILabel m_UnivCapacity;

    private UISlider m_UnivMeter;

    private bool m_initialized;

    protected override void Start()
    {
        base.Start();
        // Tab indexes are cast straight to InfoManager.SubInfoMode, so the tab order must match
        // that enum's order.
        this.m_Tabstrip.eventSelectedIndexChanged += delegate (UIComponent sender, int id)
        {
            if (Singleton<InfoManager>.exists)
            {
                // Only a tab choice that differs from the pending sub-mode sets
                // ToolBase.OverrideInfoMode. A change that already matches it, such as the sync
                // done in UpdatePanel, leaves the flag alone. The mode itself stays NextMode; only
                // the sub-mode changes.
                if (id != (int)Singleton<InfoManager>.instance.NextSubMode)
                {
                    ToolBase.OverrideInfoMode = true;
                }
                Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
            }
        };
        this.m_ElementaryGraduated = base.Find<UILabel>("ElementaryGraduated");
        this.m_ElementaryEligible = base.Find<UILabel>("ElementaryEligible");
        this.m_ElementaryCapacity = base.Find<UILabel>("ElementaryCapacity");
        this.m_ElementaryMeter = base.Find<UISlider>("ElementaryMeter");
        this.m_HighGraduated = base.Find<UILabel>("HighGraduated");
        this.m_HighEligible = base.Find<UILabel>("HighEligible");
        this.m_HighCapacity = base.Find<UILabel>("HighCapacity");
        this.m_HighMeter = base.Find<UISlider>("HighMeter");
        this.m_UnivGraduated = base.Find<UILabel>("UnivGraduated");
        this.m_UnivEligible = base.Find<UILabel>("UnivEligible");
        this.m_UnivCapacity = base.Find<UILabel>("UnivCapacity");
        this.m_UnivMeter = base.Find<UISlider>("UnivMeter");
    }

    /// <summary>
    /// Turns a count into a whole percentage of total, rounded and clamped to 0..100. For example,
    /// 2 of 3 gives 66.67, which rounds to 67.
    /// </summary>
    private static int GetValue(int value, int total)
    {
        float num = (float)value / (float)total;
        return Mathf.Clamp(Mathf.RoundToInt(num * 100f), 0, 100);
    }

    /// <summary>
    /// Returns the raw fraction in 0..1 for the chart slices. A zero total gives a non-finite
    /// result rather than an exception, because the division is done in float.
    /// </summary>
    private static float GetPercentageV(int value, int total)
    {
        float num = (float)value / (float)total;
        return num;
    }

    protected override void UpdatePanel()
    {
        if (!this.m_initialized)
        {
            // No LoadingManager means setup is skipped and marked done. An unfinished load returns
            // before the data block, so nothing is shown until loading completes.
            if (LoadingManager.exists)
            {
                if (LoadingManager.instance.m_loadingComplete)
                {
                    UISprite active = base.Find<UISprite>("ColorActive");
                    UISprite inactive = base.Find<UISprite>("ColorInactive");
                    UITextureSprite rateGradient = base.Find<UITextureSprite>("RateGradient");
                    UITextureSprite coverageGradient = base.Find<UITextureSprite>("CoverageGradient");
                    if (Singleton<InfoManager>.exists)
                    {
                        active.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[19].m_activeColor;
                        inactive.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[19].m_inactiveColor;
                        rateGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[19].m_negativeColor);
                        rateGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[19].m_targetColor);
                    }
                    if (Singleton<CoverageManager>.exists)
                    {
                        coverageGradient.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
                        coverageGradient.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);
                    }
                    // The chart and legend labels are looked up here rather than in Start, so the
                    // data block below relies on this branch having run.
                    this.m_EducationChart = base.Find<UIRadialChart>("EducationChart");
                    // Each slice gets the same inner and outer color, and each legend label below
                    // takes that color too, so slice i matches legend label i.
                    UIRadialChart.SliceSettings slice = this.m_EducationChart.GetSlice(0);
                    Color32 value = this.m_UneducatedColor;
                    this.m_EducationChart.GetSlice(0).outterColor = value;
                    slice.innerColor = value;
                    UIRadialChart.SliceSettings slice2 = this.m_EducationChart.GetSlice(1);
                    value = this.m_EducatedColor;
                    this.m_EducationChart.GetSlice(1).outterColor = value;
                    slice2.innerColor = value;
                    UIRadialChart.SliceSettings slice3 = this.m_EducationChart.GetSlice(2);
                    value = this.m_WellEducatedColor;
                    this.m_EducationChart.GetSlice(2).outterColor = value;
                    slice3.innerColor = value;
                    UIRadialChart.SliceSettings slice4 = this.m_EducationChart.GetSlice(3);
                    value = this.m_HighlyEducatedColor;
                    this.m_EducationChart.GetSlice(3).outterColor = value;
                    slice4.innerColor = value;
                    this.m_UneducatedLegend = base.Find<UILabel>("UneducatedAmount");
                    this.m_EducatedLegend = base.Find<UILabel>("EducatedAmount");
                    this.m_WellEducatedLegend = base.Find<UILabel>("WellEducatedAmount");
                    this.m_HighlyEducatedLegend = base.Find<UILabel>("HighlyEducatedAmount");
                    this.m_UneducatedLegend.color = this.m_UneducatedColor;
                    this.m_EducatedLegend.color = this.m_EducatedColor;
                    this.m_WellEducatedLegend.color = this.m_WellEducatedColor;
                    this.m_HighlyEducatedLegend.color = this.m_HighlyEducatedColor;
                }
                else
                {
                    return;
                }
            }
            this.m_initialized = true;
        }
        if (Singleton<InfoManager>.exists)
        {
            // Keeps the selected tab in step with the sub-mode InfoManager will use next.
            this.m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
            // Every figure starts at zero, so the row labels and meters still get values when no
            // DistrictManager exists. The chart and legend are refreshed only inside that branch.
            int num = 0;
            int num2 = 0;
            int num3 = 0;
            int num4 = 0;
            int num5 = 0;
            int num6 = 0;
            int num7 = 0;
            int num8 = 0;
            int num9 = 0;
            int num11 = 0;
            int num12 = 0;
            int num13 = 0;
            int num14 = 0;
            if (Singleton<DistrictManager>.exists)
            {

                num = (int)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_educated0Data.m_finalCount;
                num2 = (int)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_educated1Data.m_finalCount;
                num3 = (int)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_educated2Data.m_finalCount;
                num4 = (int)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_educated3Data.m_finalCount;
                // The population across the four education levels is the denominator for both the
                // legend percentages and the chart fractions.
                int total = num + num2 + num3 + num4;
                int value = EducationInfoViewPanel.GetValue(num, total);
                int value2 = EducationInfoViewPanel.GetValue(num2, total);
                int value3 = EducationInfoViewPanel.GetValue(num3, total);
                int value4 = EducationInfoViewPanel.GetValue(num4, total);
                int num10 = value + value2 + value3 + value4;
                // Rounding each share can leave the sum off 100, so the uneducated share absorbs
                // the difference. For example, counts 1, 1, 1, 0 give 33, 33, 33, 0 (sum 99), so
                // the first becomes 100 - 66 = 34. A sum of 0 is left as is.
                if (num10 != 0 && num10 != 100)
                {
                    value = 100 - (value2 + value3 + value4);
                }
                // The chart takes the unrounded fractions, so only the legend text carries the
                // rounding adjustment.
                this.m_EducationChart.SetValues(new float[]
                {
                    EducationInfoViewPanel.GetPercentageV(num, total),
                    EducationInfoViewPanel.GetPercentageV(num2, total),
                    EducationInfoViewPanel.GetPercentageV(num3, total),
                    EducationInfoViewPanel.GetPercentageV(num4, total)
                });
                this.m_UneducatedLegend.text = LocaleFormatter.FormatPercentage(value);
                this.m_EducatedLegend.text = LocaleFormatter.FormatPercentage(value2);
                this.m_WellEducatedLegend.text = LocaleFormatter.FormatPercentage(value3);
                this.m_HighlyEducatedLegend.text = LocaleFormatter.FormatPercentage(value4);
                // These are the rate, capacity and need for each of the three levels. The
                // Education1, 2 and 3 getters feed the elementary, high and university rows below.
                num5 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation1Rate();
                num6 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation1Capacity();
                num7 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation1Need();
                num8 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation2Rate();
                num9 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation2Capacity();
                num11 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation2Need();
                num12 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation3Rate();
                num13 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation3Capacity();
                num14 = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetEducation3Need();
            }

            // Each row shows the graduation rate, the eligible count taken from the need getter,
            // and the capacity. Its meter passes capacity and need to the base GetPercentage.
            this.m_ElementaryGraduated.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_GRADUATEPERCENT"), num5);
            this.m_ElementaryEligible.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_ELIGIBLE"), num7);
            this.m_ElementaryCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_CAPACITY"), num6);
            this.m_ElementaryMeter.value = (float)base.GetPercentage(num6, num7);
            this.m_HighGraduated.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_GRADUATEPERCENT"), num8);
            this.m_HighEligible.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_ELIGIBLE"), num11);
            this.m_HighCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_CAPACITY"), num9);
            this.m_HighMeter.value = (float)base.GetPercentage(num9, num11);
            this.m_UnivGraduated.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_GRADUATEPERCENT"), num12);
            this.m_UnivEligible.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_ELIGIBLE"), num14);
            this.m_UnivCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_EDUCATION_CAPACITY"), num13);
            this.m_UnivMeter.value = (float)base.GetPercentage(num13, num14);

        }
    }
}
