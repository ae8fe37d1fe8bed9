/*
 * Fills a population info panel with figures read from entry 0 of the district manager's buffer:
 * head counts, worker and workplace totals, unemployment, births, deaths and an age breakdown.
 * Start finds the child controls by name and tints the five age chart slices and legend sprites
 * with the inspector colors. UpdatePanel relies on the labels and chart found in Start. On its
 * first usable call it colors a density key, and on each call after that it rewrites the labels
 * and the chart.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ColossalFramework.Globalization;

public class PopulationInfoViewPanel : InfoViewPanel {
    /// <summary>
    /// Inspector-set colors, one per age band; Start gives each one to the chart slice and the
    /// legend sprite of the same band.
    /// </summary>
    public Color32 m_ChildColor;
    public Color32 m_TeenColor;
    public Color32 m_YoungColor;
    public Color32 m_AdultColor;
    public Color32 m_SeniorColor;

    private UILabel m_BirthLabel;
    private UILabel m_DeathLabel;
    private UILabel m_ChildLegend;
    private UILabel m_TeenLegend;
    private UILabel m_YoungLegend;
    private UILabel m_AdultLegend;
    private UILabel m_SeniorLegend;
    private UILabel m_Population;
    private UILabel m_Workers;
    private UILabel m_Workplaces;
    private UILabel m_Unemployment;
    private UIRadialChart m_AgeChart;
    /// <summary>
    /// Set once the density key colors have been applied, or when there is no loading manager, so
    /// UpdatePanel does that setup only a single time.
    /// </summary>
    bool m_initialized;

    protected override void Start() {
        base.Start();
        
        m_Population = Find<UILabel>("Population");
        m_Workers = Find<UILabel>("Workers");
        m_Workplaces = Find<UILabel>("Workplaces");
        m_Unemployment = Find<UILabel>("Unemployment");
        
        m_AgeChart = Find<UIRadialChart>("AgeChart");
        // Slice indices 0 to 4 run child, teen, young, adult, senior. This is the same order as
        // the array passed to SetValues in UpdatePanel, and the two must stay aligned or bands get
        // the wrong color.
        m_AgeChart.GetSlice(0).outterColor = m_ChildColor;
        m_AgeChart.GetSlice(0).innerColor = m_ChildColor;
        m_AgeChart.GetSlice(1).outterColor = m_TeenColor;
        m_AgeChart.GetSlice(1).innerColor = m_TeenColor;
        m_AgeChart.GetSlice(2).outterColor = m_YoungColor;
        m_AgeChart.GetSlice(2).innerColor = m_YoungColor;
        m_AgeChart.GetSlice(3).outterColor = m_AdultColor;
        m_AgeChart.GetSlice(3).innerColor = m_AdultColor;
        m_AgeChart.GetSlice(4).outterColor = m_SeniorColor;
        m_AgeChart.GetSlice(4).innerColor = m_SeniorColor;

        Find<UISprite>("ChildLegend").color = m_ChildColor;
        Find<UISprite>("TeenLegend").color = m_TeenColor;
        Find<UISprite>("YoungLegend").color = m_YoungColor;
        Find<UISprite>("AdultLegend").color = m_AdultColor;
        Find<UISprite>("SeniorLegend").color = m_SeniorColor;

        m_ChildLegend = Find<UILabel>("ChildLabel");
        m_TeenLegend = Find<UILabel>("TeenLabel");
        m_YoungLegend = Find<UILabel>("YoungLabel");
        m_AdultLegend = Find<UILabel>("AdultLabel");
        m_SeniorLegend = Find<UILabel>("SeniorLabel");
        m_BirthLabel = Find<UILabel>("BirthLabel");
        m_DeathLabel = Find<UILabel>("DeathLabel");
    }

    public int population {
        get {
            // Each of these four properties reads entry 0 of the district buffer and returns 0
            // when no district manager exists, so the labels still get a number.
            return !DistrictManager.exists ? 0 : (int)DistrictManager.instance.m_districts.m_buffer[0].m_populationData.m_finalCount;
        }
    }

    public int workers {
        get {
            return !DistrictManager.exists ? 0 : DistrictManager.instance.m_districts.m_buffer[0].GetWorkerCount();
        }
    }

    public int workplaces {
        get {
            return !DistrictManager.exists ? 0 : DistrictManager.instance.m_districts.m_buffer[0].GetWorkplaceCount();
        }
    }

    public int unemployed {
        get {
            return !DistrictManager.exists ? 0 : DistrictManager.instance.m_districts.m_buffer[0].GetUnemployment();
        }
    }

    /// <summary>
    /// Turns value into a whole percentage of total, rounded down and clamped to 0..100; for
    /// example, 37 of 120 gives 0.308, then 30.8, then 30.
    /// </summary>
    private static int GetValue(int value, int total) {
        float num = value / (float)total;
        return Mathf.Clamp(Mathf.FloorToInt(num * 100f), 0, 100);
    }

    protected override void UpdatePanel() {
        // The key setup waits for loading to complete; while loading is still in progress the
        // method returns before touching any label.
        if (!m_initialized) {
            if (LoadingManager.exists) {
                if (LoadingManager.instance.m_loadingComplete) {
                    if (InfoManager.exists) {
                        UISprite colorFamilies = Find<UISprite>("FamiliesColor");
                        UISprite colorAdults = Find<UISprite>("AdultsColor");
                        UISprite colorSeniors = Find<UISprite>("SeniorsColor");

                        colorFamilies.color = InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Density].m_activeColor;
                        colorAdults.color = InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Density].m_activeColorB;
                        colorSeniors.color = InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Density].m_negativeColor;
                    }
                } else {
                    return;
                }
            }

            // Also reached when no loading manager exists, or when loading is done but no info
            // manager exists; in those cases the key colors are not set and are never retried.
            m_initialized = true;
        }

        // These labels are rewritten on every call past the setup, so the figures follow the
        // current district data.
        m_Population.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_POPULATION"), (object)this.population);
        m_Workers.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_WORKERS"), (object)this.workers);
        m_Workplaces.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_WORKPLACES"), (object)this.workplaces);
        m_Unemployment.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_UNEMPLOYMENT"), (object)this.unemployed);
        // The age breakdown, births and deaths are refreshed only when the district manager
        // exists; otherwise those labels keep their last text.
        if (DistrictManager.exists) {
            int child = GetValue((int)DistrictManager.instance.m_districts.m_buffer[0].m_childData.m_finalCount, this.population);
            int teen = GetValue((int)DistrictManager.instance.m_districts.m_buffer[0].m_teenData.m_finalCount, this.population);
            int young = GetValue((int)DistrictManager.instance.m_districts.m_buffer[0].m_youngData.m_finalCount, this.population);
            int adult = GetValue((int)DistrictManager.instance.m_districts.m_buffer[0].m_adultData.m_finalCount, this.population);
            int senior = GetValue((int)DistrictManager.instance.m_districts.m_buffer[0].m_seniorData.m_finalCount, this.population);
            int total = child + teen + young + adult + senior;
            // Flooring each band in GetValue can make the sum fall short of 100, and the adult
            // band absorbs the difference. For example, five bands of 19 sum to 95, so adult
            // becomes 100 - 76 = 24. A sum of 0 is left alone, so no band is pushed up from
            // nothing.
            if (total != 0 && total != 100) {
                adult = 100 - (child + teen + young + senior);
            }

            m_ChildLegend.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_CHILD"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), child));
            m_TeenLegend.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_TEEN"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), teen));
            m_YoungLegend.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_YOUNG"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), young));
            m_AdultLegend.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_ADULT"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), adult));
            m_SeniorLegend.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_SENIOR"), StringUtils.SafeFormat(Locale.Get("VALUE_PERCENTAGE"), senior));

            // Values go in the slice order set up in Start: child, teen, young, adult, senior.
            m_AgeChart.SetValues(new int[] { child, teen, young, adult, senior });

            m_BirthLabel.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_BIRTHS"), (object)DistrictManager.instance.m_districts.m_buffer[0].m_birthData.m_finalCount);
            m_DeathLabel.text = StringUtils.SafeFormat(Locale.Get("INFO_POPULATION_DEATHS"), (object)DistrictManager.instance.m_districts.m_buffer[0].m_deathData.m_finalCount);
        }
    }
}
