/// <summary>
/// Polls every bar's income and keeps the largest, then passes each value with that maximum to its
/// bar for scaling; a maximum of zero becomes 1, so scaling never divides by zero.
/// </summary>
public class BarChart {

  public BarChart(BarChartBar[] bars) {
    m_bars = bars;
    m_values = new long[bars.Length];
  }

  public void Update() {
    // Poll income
    long max = long.MinValue;
    for (int i = 0; i < m_bars.Length; i++) {
      m_values[i] = m_bars[i].PollIncome();
      if (m_values[i] > max) {
        max = m_values[i];
      }
    }
    if (max == 0) {
      max = 1;
    }
    // Update display
    for (int i = 0; i < m_bars.Length; i++) {
      m_bars[i].SetValue(m_values[i], max);
    }
  }

  private BarChartBar[] m_bars;
  private long[] m_values;
}
