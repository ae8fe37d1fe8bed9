/*
 * Shows imports and exports by resource as two radial charts with totals, and keeps the tab strip
 * in step with the info manager's sub-mode. Start hooks the tab strip and caches the labels,
 * charts and mail legend panels. The first UpdatePanel after loading colours both legends and
 * chart slices from the transfer colour table, and shows the mail legends only when the industry
 * DLC is owned. Every update then reads averages from entry 0 of the district buffer, rounds them
 * up to hundreds, and sets the totals and percentage slices.
 */
using UnityEngine;
using System.Timers;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;

public class OutsideConnectionsInfoViewPanel : InfoViewPanel
{
    private UIPanel m_resourceLegendMail2;

    private UIPanel m_resourceLegendMail;

    private UILabel m_TotalImport;
    private UIRadialChart m_ImportChart;

    private UILabel m_TotalExport;
    private UIRadialChart m_ExportChart;

    private bool m_initialized;

    public OutsideConnectionsInfoViewPanel() : base()
    {
    }

    protected override void Start()
    {
        base.Start();

        // Choosing a tab sets the current mode to the pending main mode, with the tab index as
        // sub-mode. OverrideInfoMode is raised only when the tab differs from the pending
        // sub-mode, so the sync done in UpdatePanel does not raise it.
        m_Tabstrip.eventSelectedIndexChanged += delegate (UIComponent sender, int id)
        {
            if (Singleton<InfoManager>.exists)
            {
                if (id != (int)Singleton<InfoManager>.instance.NextSubMode)
                    ToolBase.OverrideInfoMode = true;
                Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
            }
        };

        m_TotalImport = Find<UILabel>("ImportTotal");
        m_ImportChart = Find<UIRadialChart>("ImportChart");
        m_TotalExport = Find<UILabel>("ExportTotal");
        m_ExportChart = Find<UIRadialChart>("ExportChart");

        m_resourceLegendMail2 = Find<UIPanel>("ResourceLegendMail2");

        m_resourceLegendMail = Find<UIPanel>("ResourceLegendMail");
    }

    /// <summary>
    /// Colours the six legend icons, then chart slices 0 to 5 in the order oil, ore, forestry,
    /// goods, agriculture, mail. UpdatePanel passes values in that same order, so both lists must
    /// change together.
    /// </summary>
    private void SetupLegend(string legendUIName, UIRadialChart chart)
    {
        var panel = Find<UIPanel>(legendUIName);

        UISprite oilIcon = panel.Find<UISprite>("OilColor");
        UISprite oreIcon = panel.Find<UISprite>("OreColor");
        UISprite forestryIcon = panel.Find<UISprite>("ForestryColor");
        UISprite goodsIcon = panel.Find<UISprite>("GoodsColor");
        UISprite agriIcon = panel.Find<UISprite>("AgricultureColor");
        UISprite mailIcon = panel.Find<UISprite>("MailColor");

        if (Singleton<TransferManager>.exists)
        {
            oilIcon.color = Singleton<TransferManager>.instance.m_properties.m_resourceColors[(int)TransferManager.TransferReason.Oil];
            oreIcon.color = Singleton<TransferManager>.instance.m_properties.m_resourceColors[(int)TransferManager.TransferReason.Ore];
            forestryIcon.color = Singleton<TransferManager>.instance.m_properties.m_resourceColors[(int)TransferManager.TransferReason.Logs];
            goodsIcon.color = Singleton<TransferManager>.instance.m_properties.m_resourceColors[(int)TransferManager.TransferReason.Goods];
            agriIcon.color = Singleton<TransferManager>.instance.m_properties.m_resourceColors[(int)TransferManager.TransferReason.Grain];
            mailIcon.color = Singleton<TransferManager>.instance.m_properties.m_resourceColors[(int)TransferManager.TransferReason.Mail];

            var slice5 = chart.GetSlice(0);
            slice5.innerColor = slice5.outterColor = oilIcon.color;
            var slice0 = chart.GetSlice(1);
            slice0.innerColor = slice0.outterColor = oreIcon.color;
            var slice1 = chart.GetSlice(2);
            slice1.innerColor = slice1.outterColor = forestryIcon.color;
            var slice2 = chart.GetSlice(3);
            slice2.innerColor = slice2.outterColor = goodsIcon.color;
            var slice3 = chart.GetSlice(4);
            slice3.innerColor = slice3.outterColor = agriIcon.color;
            var slice4 = chart.GetSlice(5);
            slice4.innerColor = slice4.outterColor = mailIcon.color;
        }
    }
    
    /// <summary>
    /// Share of total as a percentage, rounded up; e.g. 1 of 3 gives 33.33 and then 34, so three
    /// equal parts add up to 102.
    /// </summary>
    static private int GetValue(int value, int total)
    {
        float fValue = (float)value / total;
        return Mathf.CeilToInt(fValue * 100f);
    }
    
    protected override void UpdatePanel()
    {
        if (!m_initialized)
        {
            if (Singleton<LoadingManager>.exists && !Singleton<LoadingManager>.instance.m_loadingComplete)
                return;

            if (Singleton<LoadingManager>.exists && Singleton<LoadingManager>.instance.m_loadingComplete)
            {
                SetupLegend("ImportLegend", m_ImportChart);
                SetupLegend("ExportLegend", m_ExportChart);
                // Both mail legends depend on the same DLC ownership check.
                m_resourceLegendMail.isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
                m_resourceLegendMail2.isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.IndustryDLC);
            }

            m_initialized = true;
        }

        if (Singleton<InfoManager>.exists)
        {
            // The tab strip follows the pending sub-mode on every update.
            m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
        }

        DistrictManager instance = Singleton<DistrictManager>.instance;

        // The cast applies to the sum before the integer division, so adding 99 rounds
        // non-negative averages up to whole hundreds; e.g. 150 gives 249 / 100 = 2, and 0 stays 0.
        int agricultural = (int)(instance.m_districts.m_buffer[0].m_importData.m_averageAgricultural + 99) / 100;
        int forestry = (int)(instance.m_districts.m_buffer[0].m_importData.m_averageForestry + 99) / 100;
        int goods = (int)(instance.m_districts.m_buffer[0].m_importData.m_averageGoods + 99) / 100;
        int oil = (int)(instance.m_districts.m_buffer[0].m_importData.m_averageOil + 99) / 100;
        int ore = (int)(instance.m_districts.m_buffer[0].m_importData.m_averageOre + 99) / 100;
        int mail = (int)(instance.m_districts.m_buffer[0].m_importData.m_averageMail + 99) / 100;

        // The sum of the rounded figures feeds both the total label and each slice's share.
        int sum = agricultural + forestry + goods + oil + ore + mail;

        m_TotalImport.text = StringUtils.SafeFormat(Locale.Get(m_TotalImport.localeID), sum);

        // Value order must match the slice colours set in SetupLegend.
        m_ImportChart.SetValues(new int[] { GetValue(oil, sum), GetValue(ore, sum), GetValue(forestry, sum), GetValue(goods, sum), GetValue(agricultural, sum), GetValue(mail, sum) });

        // Exports reuse the same variables and the same rounding.
        agricultural = (int)(instance.m_districts.m_buffer[0].m_exportData.m_averageAgricultural + 99) / 100;
        forestry = (int)(instance.m_districts.m_buffer[0].m_exportData.m_averageForestry + 99) / 100;
        goods = (int)(instance.m_districts.m_buffer[0].m_exportData.m_averageGoods + 99) / 100;
        oil = (int)(instance.m_districts.m_buffer[0].m_exportData.m_averageOil + 99) / 100;
        ore = (int)(instance.m_districts.m_buffer[0].m_exportData.m_averageOre + 99) / 100;
        mail = (int)(instance.m_districts.m_buffer[0].m_exportData.m_averageMail + 99) / 100;

        sum = agricultural + forestry + goods + oil + ore + mail;

        m_TotalExport.text = StringUtils.SafeFormat(Locale.Get(m_TotalExport.localeID), sum);

        m_ExportChart.SetValues(new int[] { GetValue(oil, sum), GetValue(ore, sum), GetValue(forestry, sum), GetValue(goods, sum), GetValue(agricultural, sum), GetValue(mail, sum) });
    }
}
