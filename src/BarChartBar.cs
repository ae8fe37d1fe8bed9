using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;

public class BarChartBar {

  private ItemClass.Service m_Service;
  private ItemClass.SubService[] m_SubService;
  private ItemClass.Level m_Level;

  private UIComponent m_root;
  private UIProgressBar m_progressBar;
  private UILabel m_valueLabel;

  private bool m_overlay;

  public BarChartBar(ItemClass.Service service, ItemClass.SubService subService, ItemClass.Level level, UIComponent container, UnityEngine.Color32 color, bool overlay = false) {
    m_Service = service;
    m_SubService = new ItemClass.SubService[] { subService };
    m_Level = level;

    UIComponent bar = UITemplateManager.Get<UIComponent>("BarChartBar");
    container.AttachUIComponent(bar.gameObject);

    m_progressBar = bar.Find<UIProgressBar>("ProgressBar");
    m_progressBar.progressColor = color;

    m_valueLabel = bar.Find<UILabel>("ValueLabel");

    if (overlay) {
      m_valueLabel.Hide();
    }
    m_overlay = overlay;
  }

  public BarChartBar(ItemClass.Service service, ItemClass.SubService[] subService, ItemClass.Level level, UIComponent container, UnityEngine.Color32 color, bool overlay = false) {
    m_Service = service;
    m_SubService = subService;
    m_Level = level;

    UIComponent bar = UITemplateManager.Get<UIComponent>("BarChartBar");
    container.AttachUIComponent(bar.gameObject);

    m_progressBar = bar.Find<UIProgressBar>("ProgressBar");
    m_progressBar.progressColor = color;

    m_valueLabel = bar.Find<UILabel>("ValueLabel");

    if (overlay) {
      m_valueLabel.Hide();
    }
    m_overlay = overlay;
  }

  /// <summary>
  /// Returns income in the same units as SetValue, which divides by 100 for display. Tourist public
  /// transport income comes from a separate economy panel path.
  /// </summary>
  public long PollIncome() {

    // NOTE: We can't just poll this data for graphs because payments may not be up-to-date until income/expense popup is opened (which in turn triggers data refresh events),
    // so this is based on the popup's RefreshData() function instead.
    if (m_Service == ItemClass.Service.PublicTransport && m_SubService[0] == ItemClass.SubService.CommercialTourist) {
      return EconomyPanel.PollPublicTransportTourismIncome();
    }

    long income = 0;

    if (EconomyManager.exists) {

      for (int i = 0; i < m_SubService.Length; i++) {
        long outIncome = 0;
        long outExpenses = 0;
        EconomyManager.instance.GetIncomeAndExpenses(m_Service, m_SubService[i], m_Level, out outIncome, out outExpenses);
        income += outIncome;
      }

      // Disaster income is stored separately, so has to be retrieved separately
      if (m_Service == ItemClass.Service.FireDepartment) {
        for (int i = 0; i < m_SubService.Length; i++) {
          long outIncome = 0, outExpenses = 0;
          EconomyManager.instance.GetIncomeAndExpenses(ItemClass.Service.Disaster, m_SubService[i], m_Level, out outIncome, out outExpenses);
          income += outIncome;
        }
      }
    }

    // Park income is scaled to the tourist share of visitors. With 30 tourists and 70 residents,
    // 1000 becomes 1000/100*30 = 300. The division comes first, so remainders are dropped.
    if (m_Service == ItemClass.Service.Beautification && (int)m_SubService[0] == 0 && DistrictManager.exists) {
      ushort finalTouristCount = DistrictManager.instance.m_parks.m_buffer[0].m_finalTouristCount;
      ushort finalResidentCount = DistrictManager.instance.m_parks.m_buffer[0].m_finalResidentCount;
      int num = (int)finalTouristCount + (int)finalResidentCount;
      // No visitors gives a divisor of 1, so income becomes 0 times the tourist count, which is 0.
      if (num == 0) {
        num = 1;
      }
      income /= num;
      income *= (int)finalTouristCount;
    }

    if (m_overlay && m_Service == ItemClass.Service.PublicTransport && m_SubService[0] == ItemClass.SubService.PublicTransportTours) {
      // Get tourist percentage and use that as our income percentage
      float touristPercentage = TouristPercentageInSightseeingBuses() * 100f;
      // The percentage is cut to a whole number before scaling. For example, 37.9% becomes 37, so
      // income*37/100.
      income *= (long)touristPercentage;
      income /= 100;
    }

    return income;
  }

  /// <summary>
  /// highestValueInGroup must be nonzero. BarChart.Update makes sure of this.
  /// </summary>
  public void SetValue(long value, long highestValueInGroup) {
    m_valueLabel.text = (value / 100.0).ToString(Settings.moneyFormat, LocaleManager.cultureInfo);
    float normalisedVal = ((float)value) / ((float)highestValueInGroup);

    // Normal bars are at least 1% long. Overlay bars can shrink to zero.
    if ((!m_overlay) && (normalisedVal < 0.01f)) {      // Always give *some* little bar to all bars with nonzero income
      normalisedVal = 0.01f;
    }

    m_progressBar.value = normalisedVal;
  }

  // DeficiencyOverview only has a single tourism bar, and should show sum of all tourist income types. This function gives the proportion of income that is from tourists.
  static private float TouristPercentageInSightseeingBuses() {
    float touristPercentage = 0f;
    uint sumTouristPassengers = 0;
    uint sumAllPassengers = 0;

    if (TransportManager.exists) {
      for (ushort lineIndex = 1; lineIndex < (ushort)TransportManager.MAX_LINE_COUNT; lineIndex++) {      // Go through all transport lines
        if ((TransportManager.instance.m_lines.m_buffer[lineIndex].m_flags & (TransportLine.Flags.Created | TransportLine.Flags.Temporary)) == TransportLine.Flags.Created) {
          if (TransportManager.instance.m_lines.m_buffer[lineIndex].Info.m_transportType == TransportInfo.TransportType.TouristBus) {       // If this is a sightseeing bus line, use it
            sumTouristPassengers += TransportManager.instance.m_lines.m_buffer[lineIndex].m_passengers.m_touristPassengers.m_averageCount;
            sumAllPassengers += TransportManager.instance.m_lines.m_buffer[lineIndex].m_passengers.m_residentPassengers.m_averageCount;
          }
        }
      }
      uint sumAllPassengers2 = sumAllPassengers + sumTouristPassengers;
      if (sumAllPassengers2 == 0) {
        sumAllPassengers2 = 1;
      }

      touristPercentage = ((float)sumTouristPassengers) / ((float)sumAllPassengers2);
    }
    return touristPercentage;
  }
}
