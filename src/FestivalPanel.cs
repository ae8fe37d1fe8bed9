/*
 * Drives the info panel for a festival venue building: it shows the current and upcoming concerts,
 * the two latest non-cancelled past concerts, visitor counts, upgrade buttons, two city policies
 * with their upkeep, a per-band ticket price list, the building colour and a security budget
 * slider. Start looks up every child control and hooks the handlers. OnSetTarget resets the on/off
 * box, builds the band list once and flags a one-time pull of event data. UpdateBindings then runs
 * repeatedly, reading the building and its current event from the BuildingManager and EventManager
 * buffers. Writes to simulation data (colour, ticket price, upgrades) are queued through
 * SimulationManager.AddAction rather than applied here.
 */
using System;
using ColossalFramework;
using ColossalFramework.DataBinding;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;
using Object = UnityEngine.Object;

public class FestivalPanel : EventBuildingWorldInfoPanel
{
  private static string kProblemIconTemplate = "ProblemIconTemplateFestival";
  private UIPanel m_bandAdvertisement;
  private UIPanel m_premiumStudio;
  private UIPanel m_futureConcert1;
  private UIPanel m_futureConcert2;
  private UILabel m_totalExpenses;
  private UILabel m_nowPlaying;
  private UILabel m_nowPlayingBand;
  private UILabel m_visitorCount;
  private UIPanel m_pastConcertsTitle;
  private UIPanel m_pastConcertsContainer;
  private UIPanel m_concertSection;
  public UITextureAtlas m_atlas;
  private UIColorField m_colorField;
  private UIButton m_colorFieldButton;
  [UISprite("m_atlas")]
  public string m_upgradeCompletedTexture;
  [UISprite("m_atlas")]
  public string m_beforeUpgradeTexture;
  [UISprite("m_atlas")]
  public string m_upgradeCompletedStar;
  [UISprite("m_atlas")]
  public string m_beforeUpgradeStar;
  private UIButton m_upgrade1;
  private UIButton m_upgrade2;
  private UITemplateList<UIPanel> m_bands;
  private UIPanel m_pastConcert1;
  private UIPanel m_pastConcert2;
  private bool m_hasToRefresh;
  private UISlider m_securityBudgetSlider;
  private UILabel m_securityBudgetLabel;
  private UICheckBox m_OnOff;
  /// <summary>
  /// Scratch buffer filled by EventManager.GetFutureEvents on every UpdateBindings call; Start
  /// sizes it to FUTURE_EVENT_COUNT.
  /// </summary>
  private EventManager.FutureEvent[] m_futureEvents;
  /// <summary>
  /// Kept in slider units, 100 times the value that the securityBudget property reports.
  /// </summary>
  private float m_securityBudget;
  /// <summary>
  /// Both the size of m_futureEvents and the exact count that UpdateBindings needs back from
  /// GetFutureEvents.
  /// </summary>
  private readonly int FUTURE_EVENT_COUNT = 2;

  protected override string problemIconTemplate
  {
    get
    {
      return FestivalPanel.kProblemIconTemplate;
    }
  }

  /// <summary>
  /// Example: setting 500 stores 50000 in m_securityBudget, the getter returns 500 again, and the
  /// label shows 500 in the money format with a per-week tooltip.
  /// </summary>
  public float securityBudget
  {
    get
    {
      return this.m_securityBudget / 100f;
    }
    set
    {
      this.m_securityBudget = value * 100f;
      // The label is only found in Start, so a set before then only updates the stored number.
      if (!((Object) this.m_securityBudgetLabel != (Object) null))
        return;
      this.m_securityBudgetLabel.text = StringUtils.SafeFormat(value.ToString(Settings.moneyFormatNoCents, (IFormatProvider) LocaleManager.cultureInfo));
      this.m_securityBudgetLabel.tooltip = StringUtils.SafeFormat(value.ToString(Settings.moneyFormatNoCents, (IFormatProvider) LocaleManager.cultureInfo)) + " / " + Locale.Get("DATETIME_WEEKLOWERCASE");
    }
  }

  protected override void Start()
  {
    // Every Find must run before RefreshPolicyToolTips below, which reads m_bandAdvertisement and
    // m_premiumStudio.
    this.m_futureEvents = new EventManager.FutureEvent[this.FUTURE_EVENT_COUNT];
    this.m_bandAdvertisement = this.Find<UIPanel>("BandAdvertisement");
    this.m_premiumStudio = this.Find<UIPanel>("PremiumStudio");
    this.m_totalExpenses = this.Find<UILabel>("ExpensesNumber");
    this.m_futureConcert1 = this.Find<UIPanel>("FutureConcert1");
    this.m_futureConcert2 = this.Find<UIPanel>("FutureConcert2");
    this.m_nowPlaying = this.Find<UILabel>("LabelNowPlaying");
    this.m_nowPlayingBand = this.Find<UILabel>("LabelNowPlayingBandname");
    this.m_visitorCount = this.Find<UILabel>("LabelVisitors");
    this.m_upgrade1 = this.Find<UIButton>("UpgradeButton1");
    this.m_upgrade2 = this.Find<UIButton>("UpgradeButton2");
    this.m_pastConcert1 = this.Find<UIPanel>("PastConcert1");
    this.m_pastConcert2 = this.Find<UIPanel>("PastConcert2");
    this.m_pastConcertsTitle = this.Find<UIPanel>("PastConcertsTitle");
    this.m_pastConcertsContainer = this.Find<UIPanel>("PanelPastConcerts");
    this.m_concertSection = this.Find<UIPanel>("ConcertSection");
    this.m_colorFieldButton = this.Find<UIButton>("ColorFieldButton");
    this.m_colorField = this.Find<UIColorField>("BuildingColor");
    // While the picker popup is open the colour button stops taking input (see OnColorPickerOpen
    // and OnColorPickerClose).
    this.m_colorField.eventColorPickerOpen += new UIColorField.PopupEventHandler(this.OnColorPickerOpen);
    this.m_colorField.eventColorPickerClose += new UIColorField.PopupEventHandler(this.OnColorPickerClose);
    this.m_securityBudgetSlider = this.Find<UISlider>("SliderSecurityBudget");
    this.m_securityBudgetLabel = this.Find<UILabel>("LabelSecurityBudget");
    this.m_securityBudgetSlider.eventValueChanged += new PropertyChangedEventHandler<float>(this.OnSecuritySliderValueChanged);
    this.m_OnOff = this.Find<UICheckBox>("On/Off");
    this.m_OnOff.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnOnOffCheckChanged);
    this.RefreshPolicyToolTips();
    base.Start();
  }

  private void OnOnOffCheckChanged(UIComponent comp, bool value)
  {
    this.isCityServiceEnabled = value;
  }

  /// <summary>
  /// The slider value goes unchanged to ConcertAI.SetSecurityBudget for the building's current
  /// event. It is then divided by 100 for the property, whose setter multiplies it back. Example:
  /// 50000 is written to the event, securityBudget becomes 500 and m_securityBudget becomes 50000.
  /// The cast to ConcertAI assumes the current event is a concert.
  /// </summary>
  private void OnSecuritySliderValueChanged(UIComponent component, float value)
  {
    ushort eventIndex = Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int) this.m_InstanceID.Building].m_eventIndex;
    EventInfo eventInfo = Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex].Info;
    ConcertAI eventAi = eventInfo.m_eventAI as ConcertAI;
    eventAi.SetSecurityBudget(eventIndex, ref Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex], (int) value);
    this.securityBudget = value / 100f;
  }

  /// <summary>
  /// Builds one row per loaded EventInfo prefab that this building's AI reports as supported,
  /// storing the prefab index (a uint) in each row's objectUserData. RefreshBands,
  /// RefreshTicketPrices and OnTicketPriceChanged later read that index back as the row's key.
  /// </summary>
  private void PopulateBands()
  {
    ushort building = this.m_InstanceID.Building;
    BuildingManager instance = Singleton<BuildingManager>.instance;
    BuildingInfo info = instance.m_buildings.m_buffer[(int) building].Info;
    BuildingAI buildingAi = info.m_buildingAI;
    // The list is created once; OnSetTarget only calls this while m_bands is null, so the rows
    // come from the building shown at that time.
    this.m_bands = new UITemplateList<UIPanel>(this.Find<UIPanel>("FestivalBandsContainer"), "FestivalBand");
    int num = PrefabCollection<EventInfo>.LoadedCount();
    for (uint index = 0; (long) index < num; ++index)
    {
      EventInfo loaded = PrefabCollection<EventInfo>.GetLoaded(index);
      if (buildingAi.SupportEvents(loaded.m_type, loaded.m_group))
      {
        UIPanel uiPanel = this.m_bands.AddItem();
        uiPanel.objectUserData = (object) index;
        ConcertAI concertAi = loaded.GetAI() as ConcertAI;
        // Rows whose AI is not a ConcertAI are still added, with no text filled in and no price
        // handler attached.
        if ((Object) concertAi != (Object) null)
        {
          uiPanel.Find<UILabel>("Name").text = ((Object) loaded).name;
          uiPanel.Find<UILabel>("Popularity").text = ConcertAI.GetPopularity(loaded).ToString();
          UIPanel component = uiPanel.Find<UIPanel>("NumberFieldTicketPrice");
          // The price field gets the same prefab index so that OnTicketPriceChanged can find its
          // band from the sender alone.
          component.objectUserData = (object) index;
          NumberField component1 = ((Component) component).GetComponent<NumberField>();
          component1.eventValueChangedWithComponent += new NumberField.ValueChangedHandlerWithComponent(this.OnTicketPriceChanged);
        }
      }
    }
  }

  /// <summary>
  /// The whole-unit field value is multiplied by 100 before the call, so 25 becomes 2500;
  /// RefreshTicketPrices divides by 100 for display. The call is queued to the simulation thread
  /// and passes event index 0 with a freshly created EventData.
  /// </summary>
  private void OnTicketPriceChanged(UIComponent comp, int value)
  {
    uint index = (uint) comp.objectUserData;
    EventInfo loaded = PrefabCollection<EventInfo>.GetLoaded(index);
    ConcertAI concertAi = loaded.GetAI() as ConcertAI;
    EventData data = new EventData();
    Singleton<SimulationManager>.instance.AddAction((System.Action) (() => concertAi.SetTicketPrice(0, ref data, value * 100)));
  }

  protected override void OnSetTarget()
  {
    base.OnSetTarget();
    // The handler is removed around the assignment so that loading the checkbox from
    // isCityServiceEnabled does not fire OnOnOffCheckChanged and write the same value back.
    this.m_OnOff.eventCheckChanged -= new PropertyChangedEventHandler<bool>(this.OnOnOffCheckChanged);
    this.m_OnOff.isChecked = this.isCityServiceEnabled;
    this.m_OnOff.eventCheckChanged += new PropertyChangedEventHandler<bool>(this.OnOnOffCheckChanged);
    // Makes the next UpdateBindings pull the colour and security budget from the event once,
    // instead of pushing the colour field back.
    this.m_hasToRefresh = true;
    if (this.m_bands == null)
      this.PopulateBands();
    this.RefreshBands();
    this.RefreshTicketPrices();
  }

  private void RefreshTicketPrices()
  {
    foreach (UIComponent uiComponent in this.m_bands.items)
    {
      // objectUserData holds a boxed uint from PopulateBands, so it must be unboxed as uint and
      // not as int.
      uint index = (uint) uiComponent.objectUserData;
      EventInfo loaded = PrefabCollection<EventInfo>.GetLoaded(index);
      ConcertAI concertAi = loaded.GetAI() as ConcertAI;
      if ((Object) concertAi != (Object) null)
      {
        EventData data = new EventData();
        // Uses the same event index 0 and blank EventData as OnTicketPriceChanged; the integer
        // division by 100 drops any cents, so 2550 shows as 25.
        uiComponent.Find<UIPanel>("NumberFieldTicketPrice").GetComponent<NumberField>().value = (concertAi.GetTicketPrice(0, ref data) / 100);
      }
    }
  }

  private void RefreshBands()
  {
    foreach (UIComponent uiComponent in this.m_bands.items)
    {
      uint index = (uint) uiComponent.objectUserData;
      EventInfo loaded = PrefabCollection<EventInfo>.GetLoaded(index);
      ConcertAI concertAi = loaded.GetAI() as ConcertAI;
      if ((Object) concertAi != (Object) null)
        uiComponent.Find<UILabel>("Popularity").text = ConcertAI.GetPopularity(loaded).ToString();
    }
  }

  private void RefreshEventData()
  {
    ushort eventIndex = Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int) this.m_InstanceID.Building].m_eventIndex;
    // Reads the event AI's colour for the building's current event into the colour field; used
    // only on the one-time refresh after a new target.
    this.m_colorField.selectedColor = (Color) Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex].Info.m_eventAI.GetBuildingColor(eventIndex, ref Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex]);
  }

  private void SetEventData()
  {
    // The work is queued on the simulation thread, and the colour is read from the field when the
    // action runs, not when it is queued.
    Singleton<SimulationManager>.instance.AddAction((System.Action) (() =>
    {
      ushort eventIndex = Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int) this.m_InstanceID.Building].m_eventIndex;
      Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex].Info.m_eventAI.SetColor(eventIndex, ref Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex], (Color32) this.m_colorField.selectedColor);
    }));
  }

  protected override void UpdateBindings()
  {
    base.UpdateBindings();
    // Stops unless the building manager exists and the target is a non-zero building. The event
    // index that follows is not checked against zero.
    if (!Singleton<BuildingManager>.exists || this.m_InstanceID.Type != InstanceType.Building || (int) this.m_InstanceID.Building == 0)
      return;
    BuildingManager instance = Singleton<BuildingManager>.instance;
    ushort building = this.m_InstanceID.Building;
    BuildingInfo info = instance.m_buildings.m_buffer[(int) building].Info;
    ushort eventIndex = Singleton<BuildingManager>.instance.m_buildings.m_buffer[(int) this.m_InstanceID.Building].m_eventIndex;
    EventData buffer = Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex];
    EventInfo info1 = Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex].Info;
    ConcertAI eventAi = info1.m_eventAI as ConcertAI;
    // If fewer than two future events come back, the error is logged and both concert slots keep
    // whatever they showed before.
    if (Singleton<EventManager>.instance.GetFutureEvents(building, this.m_futureEvents, this.FUTURE_EVENT_COUNT) != this.FUTURE_EVENT_COUNT)
      Debug.LogError((object) "Could not get enough future events.");
    else if ((buffer.m_flags & (EventData.Flags.Active | EventData.Flags.Expired | EventData.Flags.Completed | EventData.Flags.Disorganizing | EventData.Flags.Cancelled)) != EventData.Flags.None)
    {
      this.RefreshFutureConcert(this.m_futureConcert1, this.m_futureEvents[0]);
      this.RefreshFutureConcert(this.m_futureConcert2, this.m_futureEvents[1]);
    }
    else
    {
      this.RefreshCurrentConcert(this.m_futureConcert1, buffer);
      this.RefreshFutureConcert(this.m_futureConcert2, this.m_futureEvents[0]);
    }
    // Directly after a retarget this pulls event data into the controls. On every later call it
    // queues SetEventData, so the field's colour is pushed back to the event each update.
    if (this.m_hasToRefresh)
    {
      this.RefreshEventData();
      // The slider range runs from its minimum to twice the AI's default budget, so a default of
      // 1000 allows up to 2000.
      this.m_securityBudgetSlider.maxValue = (float) eventAi.m_securityBudget * 2f;
      this.m_securityBudgetSlider.value = (float) eventAi.GetSecurityBudget(eventIndex, ref Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex]);
      this.m_hasToRefresh = false;
    }
    else
      this.SetEventData();
    // Only an Active current event gives a "now playing" band name; any other state hides the
    // label and clears the name.
    if ((buffer.m_flags & EventData.Flags.Active) != EventData.Flags.None)
    {
      this.m_nowPlaying.isVisible = true;
      this.m_nowPlayingBand.text = ((Object) buffer.Info).name;
    }
    else
    {
      this.m_nowPlaying.isVisible = false;
      this.m_nowPlayingBand.text = string.Empty;
    }
    // Shows the count against the target count, for example 120 / 500; the middle visitorCount
    // output is not shown.
    if ((Object) eventAi != (Object) null)
    {
      int count;
      int visitorCount;
      int targetVisitorCount;
      eventAi.CountVisitors(eventIndex, ref Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex], out count, out visitorCount, out targetVisitorCount);
      this.m_visitorCount.text = Locale.Get("SPORT_VISITORS") + " " + (object) count + " / " + (object) targetVisitorCount;
    }
    bool flag1 = false;
    bool flag2 = false;
    // The second past concert is looked up from the first, so it can appear only when the first is
    // shown; the container and title follow the first.
    ushort index = this.GetNextBuildingEvent(eventIndex);
    if ((int) index != 0)
    {
      buffer = Singleton<EventManager>.instance.m_events.m_buffer[(int) index];
      flag1 = true;
      // buffer is reused here, so from this point it holds a past event rather than the current
      // one.
      this.RefreshPastConcert(this.m_pastConcert1, buffer);
      ushort nextBuildingEvent = this.GetNextBuildingEvent(index);
      if ((int) nextBuildingEvent != 0 && flag1)
      {
        buffer = Singleton<EventManager>.instance.m_events.m_buffer[(int) nextBuildingEvent];
        flag2 = true;
        this.RefreshPastConcert(this.m_pastConcert2, buffer);
      }
    }
    this.m_pastConcert1.isVisible = flag1;
    this.m_pastConcert2.isVisible = flag2;
    this.m_pastConcertsContainer.isVisible = flag1;
    this.m_pastConcertsTitle.isVisible = flag1;
    // Refits the concert section and then the whole panel after the visibility changes above alter
    // their contents.
    this.m_concertSection.FitChildrenVertically();
    this.component.FitChildrenVertically();
    BuildingAI buildingAi = info.m_buildingAI;
    // Upgrade info for the building's current level; each case below reads it differently.
    BuildingInfo upgradeInfo = buildingAi.GetUpgradeInfo(building, ref instance.m_buildings.m_buffer[(int) building]);
    // Level 1 allows only the first upgrade, when its milestone is passed and the last cash amount
    // covers its construction cost. The second button's tooltip uses the info one level further
    // on. Level 2 marks the first upgrade done and applies the same test to the second; level 3
    // marks both done. Other levels change nothing.
    switch (info.m_class.m_level)
    {
      case ItemClass.Level.Level1:
        this.m_upgrade1.isEnabled = upgradeInfo.m_UnlockMilestone.IsPassed() && (double) Singleton<EconomyManager>.instance.LastCashAmount >= (double) upgradeInfo.GetConstructionCost();
        this.m_upgrade1.disabledBgSprite = this.m_beforeUpgradeTexture;
        this.m_upgrade1.Find<UISprite>("Star1").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade1.Find<UISprite>("Star2").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade1.tooltip = this.SummarizeConditions(upgradeInfo);
        this.m_upgrade2.isEnabled = false;
        this.m_upgrade2.disabledBgSprite = this.m_beforeUpgradeTexture;
        this.m_upgrade2.Find<UISprite>("Star1").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade2.Find<UISprite>("Star2").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade2.Find<UISprite>("Star3").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade2.tooltip = this.SummarizeConditions(upgradeInfo.m_buildingAI.GetUpgradeInfo(building, ref instance.m_buildings.m_buffer[(int) building]));
        break;
      case ItemClass.Level.Level2:
        this.m_upgrade1.isEnabled = false;
        this.m_upgrade1.disabledBgSprite = this.m_upgradeCompletedTexture;
        this.m_upgrade1.Find<UISprite>("Star1").spriteName = this.m_upgradeCompletedStar;
        this.m_upgrade1.Find<UISprite>("Star2").spriteName = this.m_upgradeCompletedStar;
        this.m_upgrade1.tooltip = string.Empty;
        this.m_upgrade2.isEnabled = upgradeInfo.m_UnlockMilestone.IsPassed() && (double) Singleton<EconomyManager>.instance.LastCashAmount >= (double) upgradeInfo.GetConstructionCost();
        this.m_upgrade2.disabledBgSprite = this.m_beforeUpgradeTexture;
        this.m_upgrade2.Find<UISprite>("Star1").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade2.Find<UISprite>("Star2").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade2.Find<UISprite>("Star3").spriteName = this.m_beforeUpgradeStar;
        this.m_upgrade2.tooltip = this.SummarizeConditions(upgradeInfo);
        break;
      case ItemClass.Level.Level3:
        this.m_upgrade1.isEnabled = false;
        this.m_upgrade1.disabledBgSprite = this.m_upgradeCompletedTexture;
        this.m_upgrade1.Find<UISprite>("Star1").spriteName = this.m_upgradeCompletedStar;
        this.m_upgrade1.Find<UISprite>("Star2").spriteName = this.m_upgradeCompletedStar;
        this.m_upgrade1.tooltip = string.Empty;
        this.m_upgrade2.isEnabled = false;
        this.m_upgrade2.disabledBgSprite = this.m_upgradeCompletedTexture;
        this.m_upgrade2.Find<UISprite>("Star1").spriteName = this.m_upgradeCompletedStar;
        this.m_upgrade2.Find<UISprite>("Star2").spriteName = this.m_upgradeCompletedStar;
        this.m_upgrade2.Find<UISprite>("Star3").spriteName = this.m_upgradeCompletedStar;
        this.m_upgrade2.tooltip = string.Empty;
        break;
    }
    if (this.m_bands != null)
      this.RefreshBands();
    // Totals the weekly upkeep of the two policies shown. Example: with both set, 300000 + 900000
    // = 1200000 is passed to FormatMoney; with neither set the total is 0 and each row shows " -
    // ".
    int num1 = 0;
    int num2 = 0;
    int num3 = 0;
    if (Singleton<DistrictManager>.instance.IsCityPolicySet(DistrictPolicies.Policies.PremiumStudio))
    {
      num2 = 300000;
      this.m_premiumStudio.Find<UILabel>("WeeklyUpkeepTotal").text = this.FormatMoney(num2) + "/" + Locale.Get("DATETIME_WEEKLOWERCASE");
      this.ColorButton(this.m_premiumStudio.Find<UIButton>("PolicyStats"), this.m_policyActiveColor);
      this.ColorButton(this.m_premiumStudio.Find<UIButton>("PolicyButton"), this.m_policyActiveColor);
    }
    else
    {
      this.m_premiumStudio.Find<UILabel>("WeeklyUpkeepTotal").text = " - ";
      this.ColorButton(this.m_premiumStudio.Find<UIButton>("PolicyStats"), this.m_policyInactiveColor);
      // An inactive policy button gets plain white while its stats button gets the inactive
      // colour.
      this.ColorButton(this.m_premiumStudio.Find<UIButton>("PolicyButton"), Color.white);
    }
    if (Singleton<DistrictManager>.instance.IsCityPolicySet(DistrictPolicies.Policies.BandAdvertisement))
    {
      num3 = 900000;
      this.m_bandAdvertisement.Find<UILabel>("WeeklyUpkeepTotal").text = this.FormatMoney(num3) + "/" + Locale.Get("DATETIME_WEEKLOWERCASE");
      this.ColorButton(this.m_bandAdvertisement.Find<UIButton>("PolicyStats"), this.m_policyActiveColor);
      this.ColorButton(this.m_bandAdvertisement.Find<UIButton>("PolicyButton"), this.m_policyActiveColor);
    }
    else
    {
      this.m_bandAdvertisement.Find<UILabel>("WeeklyUpkeepTotal").text = " - ";
      this.ColorButton(this.m_bandAdvertisement.Find<UIButton>("PolicyStats"), this.m_policyInactiveColor);
      this.ColorButton(this.m_bandAdvertisement.Find<UIButton>("PolicyButton"), Color.white);
    }
    num1 = num2 + num3;
    this.m_totalExpenses.text = this.FormatMoney(num1);
  }

  /// <summary>
  /// Walks the building's event chain through m_nextBuildingEvent, skipping cancelled entries. It
  /// always moves at least one step, so the given index is never returned, and it returns 0 at the
  /// end of the chain.
  /// </summary>
  private ushort GetNextBuildingEvent(ushort eventIndex)
  {
    do
    {
      eventIndex = Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex].m_nextBuildingEvent;
    }
    while ((Singleton<EventManager>.instance.m_events.m_buffer[(int) eventIndex].m_flags & EventData.Flags.Cancelled) != EventData.Flags.None && (int) eventIndex != 0);
    return eventIndex;
  }

  /// <summary>
  /// Builds the upgrade tooltip: the construction cost divided by 100 with cents dropped, then one
  /// line per required milestone when the unlock milestone is a CombinedMilestone. For any other
  /// milestone type only the cost and the conditions heading appear.
  /// </summary>
  private string SummarizeConditions(BuildingInfo buildingInfo)
  {
    MilestoneInfo unlockMilestone = buildingInfo.m_UnlockMilestone;
    string text = StringUtils.SafeFormat(Locale.Get("FESTIVALPANEL_UPGRADECOST"), (object) ((long) buildingInfo.GetConstructionCost() / 100).ToString(Settings.moneyFormatNoCents, (IFormatProvider) LocaleManager.cultureInfo));
    string summary = text + "\n\n" + Locale.Get("FESTIVALPANEL_CONDITIONS") + "\n";
    CombinedMilestone combinedMilestone = unlockMilestone as CombinedMilestone;
    if ((Object) combinedMilestone != (Object) null)
    {
      bool flag = true;
      foreach (MilestoneInfo milestoneInfo in combinedMilestone.m_requirePassed)
      {
        // The flag puts a newline between entries but not before the first one.
        if (!flag)
          summary += "\n";
        MilestoneInfo.ProgressInfo localizedProgress = milestoneInfo.GetLocalizedProgress();
        // Only the milestone with this exact name shows the passed text in place of its progress
        // once it is passed; every other milestone always shows its progress.
        if (milestoneInfo.m_name != "Festival Area3 Requirement 3")
        {
          summary = summary + localizedProgress.m_description + " (" + localizedProgress.m_progress + ")";
        }
        else
        {
          bool flag1 = milestoneInfo.IsPassed();
          if (!flag1)
          {
            summary = summary + localizedProgress.m_description + " (" + localizedProgress.m_progress + ")";
          }
          else
          {
            summary = summary + localizedProgress.m_description + " (" + Locale.Get("FESTIVALPANEL_MILESTONEPASSED") + ")";
          }
        }
        flag = false;
      }
    }
    return summary;
  }

  private void RefreshCurrentConcert(UIPanel panel, EventData concert)
  {
    panel.Find<UILabel>("Name").text = ((Object) concert.Info).name;
    // The date is formatted as day, month and four-digit year, the same as RefreshFutureConcert.
    panel.Find<UILabel>("Date").text = concert.StartTime.ToString("dd/MM/yyyy");
  }

  private void RefreshFutureConcert(UIPanel panel, EventManager.FutureEvent concert)
  {
    panel.Find<UILabel>("Name").text = ((Object) concert.m_info).name;
    panel.Find<UILabel>("Date").text = concert.m_startTime.ToString("dd/MM/yyyy");
  }

  private void RefreshPastConcert(UIPanel panel, EventData pastConcert)
  {
    panel.Find<UILabel>("Name").text = ((Object) pastConcert.Info).name;
    string str = pastConcert.m_popularityDelta.ToString();
    // Positive changes get an explicit plus sign; negative values already carry a minus and zero
    // shows as 0.
    if (pastConcert.m_popularityDelta > (short) 0)
      str = "+" + str;
    panel.Find<UILabel>("PopChange").text = str;
    // Ticket money is divided by 100 with integer division, so 12345 shows as 123 in the money
    // format.
    panel.Find<UILabel>("TicketIncome").text = ((long) pastConcert.m_ticketMoney / 100L).ToString(Settings.moneyFormatNoCents, (IFormatProvider) LocaleManager.cultureInfo);
  }

  /// <summary>
  /// Hides the moving panel, shows this panel for the instance, then fades its opacity from 0 to 1
  /// over 0.33.
  /// </summary>
  public override void TempShow(Vector3 worldPosition, InstanceID instanceID)
  {
    this.movingPanel.Hide();
    WorldInfoPanel.Show<FestivalPanel>(worldPosition, instanceID);
    ValueAnimator.Animate("Relocating", (System.Action<float>) (val => this.component.opacity = val), new AnimatedFloat(0.0f, 1f, 0.33f));
  }

  public void TogglePremiumStudio()
  {
    this.TogglePolicy(DistrictPolicies.Policies.PremiumStudio);
  }

  public void ToggleBandAdvertisement()
  {
    this.TogglePolicy(DistrictPolicies.Policies.BandAdvertisement);
  }

  public void UpgradeToLevel2()
  {
    // The upgrade is queued to the simulation thread. UpgradeToLevel3 queues the same call and
    // differs only in which tooltip it hides; the building's current level decides the result.
    Singleton<SimulationManager>.instance.AddAction((System.Action) (() => Singleton<BuildingManager>.instance.UpgradeBuilding(this.m_InstanceID.Building)));
    this.m_upgrade1.tooltipBox.Hide();
  }

  public void UpgradeToLevel3()
  {
    Singleton<SimulationManager>.instance.AddAction((System.Action) (() => Singleton<BuildingManager>.instance.UpgradeBuilding(this.m_InstanceID.Building)));
    this.m_upgrade2.tooltipBox.Hide();
  }

  /// <summary>
  /// Policy tooltips hold localised text, so they are rebuilt when the language changes.
  /// </summary>
  private void OnLocaleChanged()
  {
    this.RefreshPolicyToolTips();
  }

  private void OnEnable()
  {
    // Paired with OnDisable so that a hidden or destroyed panel drops its locale handler.
    LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(this.OnLocaleChanged);
  }

  private void OnDisable()
  {
    LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(this.OnLocaleChanged);
  }

  private void RefreshPolicyToolTips()
  {
    this.RefreshPolicyTooltip(this.m_bandAdvertisement);
    this.RefreshPolicyTooltip(this.m_premiumStudio);
  }

  /// <summary>
  /// The panel's object name is used as the key suffix for both the policy title and the detail
  /// text, so each policy panel's name must match its localisation entry. Both buttons get the same
  /// tooltip.
  /// </summary>
  private void RefreshPolicyTooltip(UIPanel policyPanel)
  {
    UIButton uiButton1 = policyPanel.Find<UIButton>("PolicyButton");
    UIButton uiButton2 = policyPanel.Find<UIButton>("PolicyStats");
    uiButton1.tooltipBox = this.policiesTooltip;
    uiButton1.tooltip = TooltipHelper.Format("title", Locale.Get("POLICIES", ((Object) policyPanel).name), "text", Locale.Get("POLICIES_DETAIL", ((Object) policyPanel).name));
    uiButton2.tooltipBox = this.policiesTooltip;
    uiButton2.tooltip = TooltipHelper.Format("title", Locale.Get("POLICIES", ((Object) policyPanel).name), "text", Locale.Get("POLICIES_DETAIL", ((Object) policyPanel).name));
  }

  /// <summary>
  /// Keeps the colour button from taking input while the picker popup is open; OnColorPickerClose
  /// turns it back on.
  /// </summary>
  private void OnColorPickerOpen(UIColorField dropdown, UIColorPicker popup, ref bool overridden)
  {
    this.m_colorFieldButton.isInteractive = false;
  }

  private void OnColorPickerClose(UIColorField dropdown, UIColorPicker popup, ref bool overridden)
  {
    this.m_colorFieldButton.isInteractive = true;
  }
}
