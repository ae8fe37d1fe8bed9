/*
 * Shows one service's share of total city income or expenses as a two-slice radial chart with a
 * percentage label. Update polls the total for all services (Service.None), then the chosen
 * service plus an optional second one, and divides the two. The result sets the boundary between
 * the slices. PollIncomeOrExpenses sums per-subservice figures, adds Disaster figures to
 * FireDepartment and public transport tourism income to Tourism.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class IncomePercentagePieChart
{
    UIRadialChart m_pieChart;
    UILabel m_label;
    string m_localeID;
    ItemClass.Service m_Service;
    ItemClass.Service m_SecondService;
    ItemClass.SubService[] m_SubService;
    bool m_isIncomePieChart;

    public IncomePercentagePieChart(UIRadialChart radialChart, ItemClass.Service service, string localeID, bool isIncomePieChart = true, ItemClass.Service secondService = ItemClass.Service.None)
    {
        m_pieChart = radialChart;
        m_label = radialChart.Find<UILabel>("PercentageLabel");
        m_localeID = localeID;
        m_Service = service;
        m_SecondService = secondService;
        // The single element holds the default SubService value, so each poll makes one
        // EconomyManager query per service.
        m_SubService = new ItemClass.SubService[1];
        m_isIncomePieChart = isIncomePieChart;
    }

    public void Update()
    {
        long totalIncome = PollIncomeOrExpenses(ItemClass.Service.None, m_isIncomePieChart);
        if (totalIncome == 0)
        {
            // With a zero total, the share becomes the raw service amount, so a zero service
            // amount gives 0%.
            totalIncome = 1; // To avoid divide by zero errors
        }
        long serviceIncome = PollIncomeOrExpenses(m_Service, m_isIncomePieChart);
        if (m_SecondService != ItemClass.Service.None)
        {
            serviceIncome += PollIncomeOrExpenses(m_SecondService, m_isIncomePieChart);
        }

        // For example, a service amount of 250 against a total of 1000 gives 0.25: slice 0 ends
        // there, slice 1 starts there, and the label shows it formatted as a percent.
        float percentage = (float)serviceIncome / (float)totalIncome;
        m_pieChart.GetSlice(0).endValue = percentage;
        m_pieChart.GetSlice(1).startValue = percentage;

        m_label.text = StringUtils.SafeFormat(Locale.Get(m_localeID), percentage.ToString("P"));
    }

    private long PollIncomeOrExpenses(ItemClass.Service service, bool returnIncome = true)
    {
        long income = 0;
        long expense = 0;

        if (Singleton<EconomyManager>.exists)
        {
            for (int i = 0; i < m_SubService.Length; i++)
            {
                long inc = 0;
                long exp = 0;

                Singleton<EconomyManager>.instance.GetIncomeAndExpenses(service, m_SubService[i], ItemClass.Level.None, out inc, out exp);
                income += inc;
                expense += exp;
            }

            // The Disaster figures are added only when FireDepartment itself is polled.
            if (service == ItemClass.Service.FireDepartment)
            {
                for (int i = 0; i < m_SubService.Length; i++)
                {
                    long inc = 0;
                    long exp = 0;

                    Singleton<EconomyManager>.instance.GetIncomeAndExpenses(ItemClass.Service.Disaster, m_SubService[i], ItemClass.Level.None, out inc, out exp);
                    income += inc;
                    expense += exp;
                }
            }

            if (service == ItemClass.Service.Tourism)
            {
                income += EconomyPanel.PollPublicTransportTourismIncome();
            }
        }

        // Income and expenses are both summed, and the flag picks which one to return. Both stay 0
        // when no EconomyManager exists.
        if (returnIncome)
        {
            return income;
        }
        return expense;
    }
}
