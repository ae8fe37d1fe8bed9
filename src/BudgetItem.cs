/*
 * Drives one budget row of the economy panel. Init stores the service, sub-service and expense
 * poll index, loads the day and night budgets from the owning panel into two sliders, and only
 * then hooks the slider events. Each slider change updates its percentage label and writes the new
 * budget back through the owner. Once Init has run, Update keeps the total label showing the
 * expense string at the stored poll index.
 */
using UnityEngine;
using ColossalFramework.UI;
using ColossalFramework;

public class BudgetItem : UICustomControl {
  [SerializeField]
  private UISlider m_DaySlider;
  [SerializeField]
  private UISlider m_NightSlider;

  [SerializeField]
  private UILabel m_TotalLabel;
  [SerializeField]
  private UILabel m_DayPercentageLabel;
  [SerializeField]
  private UILabel m_NightPercentageLabel;

  [SerializeField]
  private EconomyPanel m_Owner;

  private ItemClass.Service m_Service;
  private ItemClass.SubService m_SubService;

  private int m_BudgetExpensePollIndex;

  private bool m_Initialized = false;

  public void Init(ItemClass.Service service, ItemClass.SubService subService, int budgetExpensePollIndex) {
    m_Service = service;
    m_SubService = subService;
    m_BudgetExpensePollIndex = budgetExpensePollIndex;

    // Unhooking first keeps the slider values set below from being echoed back into SetBudget, and
    // stops a repeated Init from adding the handlers twice.
    UnBindEvents();

    //  Load slider
    m_DaySlider.value = m_Owner.GetBudget(m_Service, m_SubService, false);
    m_NightSlider.value = m_Owner.GetBudget(m_Service, m_SubService, true);
    m_DayPercentageLabel.text = m_DaySlider.value.ToString();
    m_NightPercentageLabel.text = m_NightSlider.value.ToString();

    BindEvents();

    m_Initialized = true;
  }

  protected void Update() {
    // Until Init has stored the poll index, no expense string is read.
    if (m_Initialized) {
      m_TotalLabel.text = m_Owner.GetExpenseStringByIndex(m_BudgetExpensePollIndex);
    }
  }


  private void BindEvents() {
    m_DaySlider.eventValueChanged += OnDaySliderValueChange;
    m_NightSlider.eventValueChanged += OnNightSliderValueChange;
  }

  private void UnBindEvents() {
    m_DaySlider.eventValueChanged -= OnDaySliderValueChange;
    m_NightSlider.eventValueChanged -= OnNightSliderValueChange;
  }

  private void OnDaySliderValueChange(UIComponent comp, float value) {
    m_DayPercentageLabel.text = m_DaySlider.value.ToString();
    m_Owner.SetBudget(m_Service, m_SubService, value, false);
    if (m_Service == ItemClass.Service.FireDepartment) {
      // FireDepartment budget applies to fighting both fires and disasters at the same time
      m_Owner.SetBudget(ItemClass.Service.Disaster, m_SubService, value, false);
    }
  }

  private void OnNightSliderValueChange(UIComponent comp, float value) {
    m_NightPercentageLabel.text = m_NightSlider.value.ToString();
    m_Owner.SetBudget(m_Service, m_SubService, value, true);
    if (m_Service == ItemClass.Service.FireDepartment) {
      // FireDepartment budget applies to fighting both fires and disasters at the same time
      m_Owner.SetBudget(ItemClass.Service.Disaster, m_SubService, value, true);
    }
  }

}
