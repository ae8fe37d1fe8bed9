/*
 * Info panel for a park district. Start looks up the child components, hooks renaming and the
 * ticket price slider, and builds one policy row per policy in the "Park" ordering. OnSetTarget
 * sets parts tied to the chosen park: name, icons, slider position and main-gate visibility.
 * UpdateBindings rewrites the figures on each refresh and recolours the policy buttons. Row i
 * always matches entry i of Utils.GetOrderedEnumData("Park"), which each method fetches again.
 * Policy toggles and renames are queued through SimulationManager.AddAction. While the panel is
 * enabled, a locale change rebuilds the rows and tooltips.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.DataBinding;
using Color = UnityEngine.Color;
using Mathf = UnityEngine.Mathf;
using ColossalFramework.Globalization;
using System.Collections;

public class ParkWorldInfoPanel : WorldInfoPanel
{
    /// <summary>
    /// Colours for policy buttons whose policy is set or not set on the current park.
    /// </summary>
    public Color m_policyActiveColor;
    public Color m_policyInactiveColor;
    /// <summary>
    /// Text colours for the level-up requirement lines: below the requirement and met.
    /// </summary>
    public Color m_requirementInProgressColor;
    public Color m_requirementCompletedColor;
    private UITextField m_ParkName;
    /// <summary>
    /// Drives the "LevelProgress" bar; UpdateBindings passes it the current park ID.
    /// </summary>
    private ParksOverviewListItem.ProgressBarUpdater m_progressBarUpdater;
    private UITemplateList<UIPanel> m_PoliciesList;
    private UILabel m_currentVisitors;
    private UILabel m_attractiveness;
    private UILabel m_type;
    private UILabel m_size;
    private UISprite m_icon;
    private UISlider m_maintenanceSlider;
    private UISlider m_ticketPriceSlider;
    private UILabel m_ticketPriceLabel;
    private UISprite m_tooltipImage;
    private UIPanel m_ticketPriceSection;
    private UIPanel m_levelPanel;
    private UILabel m_income;
    private UILabel m_expenses;
    private UILabel m_visitorProgress;
    private UILabel m_entertainmentProgress;
    private bool m_gradientColorSet;
    /// <summary>
    /// Cached tooltip box shared by all policy buttons, filled lazily by policiesTooltip.
    /// </summary>
    private UIComponent m_policiesTooltip;

    public ParkWorldInfoPanel()
    {
    }

    protected override void Start()
    {
        base.Start();
        m_ParkName = Find<UITextField>("ParkName");
        m_ParkName.eventTextSubmitted += OnRename;
        m_progressBarUpdater = new ParksOverviewListItem.ProgressBarUpdater(Find<UIPanel>("LevelProgress"));
        // Rows are created from the "ParkPolicyTemplate" template inside "PoliciesPanel";
        // InitPolicies sets how many there are.
        m_PoliciesList = new UITemplateList<UIPanel>(Find<UIPanel>("PoliciesPanel"), "ParkPolicyTemplate");
        m_currentVisitors = Find<UILabel>("LabelVisitors");
        m_attractiveness = Find<UILabel>("AttractivenessLabel");
        m_type = Find<UILabel>("TypeLabel");
        m_size = Find<UILabel>("SizeLabel");
        m_icon = Find<UISprite>("Icon");
        m_maintenanceSlider = Find<UISlider>("MaintenanceSlider");
        m_ticketPriceSlider = Find<UISlider>("SliderTicketPrice");
        m_ticketPriceSlider.eventValueChanged += OnTicketPriceChanged;
        m_ticketPriceLabel = Find<UILabel>("LabelTicketPrice");
        m_tooltipImage = Find<UISprite>("TooltipImage");
        m_ticketPriceSection = Find<UIPanel>("TicketPriceSection");
        m_levelPanel = Find<UIPanel>("LevelPanel");
        m_income = Find<UILabel>("IncomeLabel");
        m_expenses = Find<UILabel>("ExpensesLabel");
        m_visitorProgress = Find<UILabel>("VisitorCountTilNextLevel");
        m_entertainmentProgress = Find<UILabel>("EntertainmentTilNextLevel");
        // Must come after InitPolicies, because the tooltips are set on buttons inside the rows
        // that InitPolicies creates.
        InitPolicies();
        RefreshPolicyToolTips();
    }

    void OnEnable()
    {
        // Subscribes only when LocaleManager exists; OnDisable unsubscribes under the same check
        // so the handlers stay paired.
        if (SingletonLite<LocaleManager>.exists)
        {
            LocaleManager.eventLocaleChanged += OnLocaleChanged;
        }
    }

    void OnLocaleChanged()
    {
        // Re-localizes the policy names and sprites, then rebuilds the tooltip texts in the new
        // language.
        InitPolicies();
        RefreshPolicyToolTips();
    }

    void OnDisable()
    {
        if (SingletonLite<LocaleManager>.exists)
        {
            LocaleManager.eventLocaleChanged -= OnLocaleChanged;
        }
    }

    private void OnTicketPriceChanged(UIComponent component, float value)
    {
        // The raw slider value is stored directly as the park's ticket price, truncated to ushort.
        Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)m_InstanceID.Park].m_ticketPrice = (ushort)value;
        // The label shows GetTicketPrice divided by 100 in the no-cents money format. For example,
        // 1500 shows as 15.
        int ticketPriceCents = Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)m_InstanceID.Park].GetTicketPrice() / 100;
        m_ticketPriceLabel.text = ticketPriceCents.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo);
    }

    protected override void UpdateBindings()
    {
        base.UpdateBindings();
        byte park = m_InstanceID.Park;

        DistrictManager instance = Singleton<DistrictManager>.instance;

        // Repeated on every refresh so the label follows price changes made outside this slider.
        int ticketPrice = Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)m_InstanceID.Park].GetTicketPrice() / 100;
        m_ticketPriceLabel.text = ticketPrice.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo);

        // Per-level progress is shown only for a park below Level5 that has a main gate, and only
        // when the Parks DLC is owned. Otherwise plain totals are shown.
        if (instance.m_parks.m_buffer[park].m_parkLevel != DistrictPark.ParkLevel.Level5 && SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC) && instance.m_parks.m_buffer[park].m_mainGate != 0)
        {
            uint visitorCount = instance.m_parks.m_buffer[park].m_totalVisitorCount;
            // Level info is stored as six entries per park type, indexed as type * 6 + level. For
            // example, type value 2 at level 3 reads entry 15.
            int visitorLevelUp = instance.m_properties.m_parkProperties.m_parkLevelInfo[(byte)ParkType(park) * 6 + ParkLevel(park)].m_visitorLevelupRequirement;
            m_visitorProgress.text = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_VISITORSUNTILNEXTLEVEL"), new object[]
            {
                visitorCount,
                visitorLevelUp
            });
            // Casting to long compares the unsigned visitor count with the int requirement without
            // mixing signedness.
            m_visitorProgress.textColor = ((long)visitorCount >= visitorLevelUp) ? m_requirementCompletedColor : m_requirementInProgressColor;
            // The accumulated entertainment is shown divided by 3, and the else branch uses the
            // same scale. An accumulation of 90 shows as 30.
            int entertainment = instance.m_parks.m_buffer[park].m_finalEntertainmentAccumulation / 3;
            int entertainmentLevelUp = instance.m_properties.m_parkProperties.m_parkLevelInfo[(byte)ParkType(park) * 6 + ParkLevel(park)].m_entertainmentLevelupRequirement;
            m_entertainmentProgress.text = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_ENTERTAINMENTUNTILNEXTLEVEL"), new object[]
            {
                entertainment,
                entertainmentLevelUp
            });
            m_entertainmentProgress.textColor = (entertainment >= entertainmentLevelUp) ? m_requirementCompletedColor : m_requirementInProgressColor;
        }
        else
        {
            m_visitorProgress.text = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_TOTALVISITORS"), instance.m_parks.m_buffer[park].m_totalVisitorCount);
            m_entertainmentProgress.text = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_ENTERTAINMENT"), (instance.m_parks.m_buffer[park].m_finalEntertainmentAccumulation / 3).ToString());
            // Totals have no target to meet, so both lines use the in-progress colour.
            m_visitorProgress.textColor = m_requirementInProgressColor;
            m_entertainmentProgress.textColor = m_requirementInProgressColor;
        }
        // Uses the same DLC and main-gate conditions as the progress text, but stays visible at
        // Level5.
        m_levelPanel.isVisible = SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC) && instance.m_parks.m_buffer[(int)park].m_mainGate != 0;
        m_currentVisitors.text = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_CURRENTVISITORS"), instance.m_parks.m_buffer[(int)park].currentWeeklyVisitors);
        int upkeep = 0;
        int upkeepSecondary = 0;
        instance.m_parks.m_buffer[(int)park].CalculateUpkeep(out upkeep, out upkeepSecondary);
        m_type.text = Locale.Get("PARKSOVERVIEW_TOOLTIP", instance.m_parks.m_buffer[(int)park].m_parkType.ToString());
        m_size.text = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_SIZE"), Mathf.RoundToInt(instance.m_parks.m_buffer[(int)park].sizeInCells));
        m_attractiveness.text = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_ATTRACTIVENESS"), instance.m_parks.m_buffer[park].m_finalAttractivenessAccumulation.ToString());
        // Ticket income is divided by 100 before formatting without cents.
        uint ticketIncome = instance.m_parks.m_buffer[park].m_finalTicketIncome / 100U;
        m_income.text = ticketIncome.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo);
        // Park expenses are scaled by 0.0016 for display. For example, 10000 shows as 16.
        float expenses = instance.GetParkExpenses(park) * 0.0016f;
        m_expenses.text = expenses.ToString(Settings.moneyFormatNoCents, LocaleManager.cultureInfo);
        int value;
        int maxValue;
        instance.m_parks.m_buffer[park].GetMaintenanceLevel(out value, out maxValue);
        float val = 0f;
        // Guards the division: with a maxValue of 0 the slider shows 0. A value of 3 with a
        // maxValue of 4 gives 0.75.
        if (maxValue > 0)
        {
            val = (float)value / (float)maxValue;
        }
        m_maintenanceSlider.value = val;
        m_progressBarUpdater.Update(park);
        // Recoloured on each refresh, so a toggle queued on the simulation side shows once it has
        // been applied.
        RefreshPolicies();
    }

    protected override void OnSetTarget()
    {
        m_ParkName.text = GetName();
        // The icon and the tooltip image both depend only on the park type.
        m_icon.spriteName = ParksOverviewListItem.GetParkTypeSpriteName(Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)m_InstanceID.Park].m_parkType);
        m_tooltipImage.spriteName = GetParkTypeTooltipImage(Singleton<DistrictManager>.instance.m_parks.m_buffer[m_InstanceID.Park].m_parkType);
        // The slider is set from the raw stored price, the same unit that OnTicketPriceChanged
        // writes back.
        m_ticketPriceSlider.value = Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)m_InstanceID.Park].m_ticketPrice;
        // Ticket prices only appear for parks that have a main gate.
        m_ticketPriceSection.isVisible = Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)m_InstanceID.Park].m_mainGate != 0;
        // Requires InfoManager, which supplies the colours for both ends of the maintenance
        // gradient.
        if (!m_gradientColorSet && Singleton<InfoManager>.exists)
        {
            var maintenanceGradient = Find<UITextureSprite>("MaintenanceGradient");
            maintenanceGradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[33].m_negativeColor);
            maintenanceGradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[33].m_targetColor);
        }
        RefreshPolicies();
    }

    /// <summary>
    /// Maps the four listed park types to their tooltip sprites; any other type gets an empty
    /// sprite name.
    /// </summary>
    string GetParkTypeTooltipImage(DistrictPark.ParkType type)
    {
        switch (type)
        {
            case DistrictPark.ParkType.AmusementPark:
                return "AmusementParkLevel1";
            case DistrictPark.ParkType.NatureReserve:
                return "NatureReserveMainGate";
            case DistrictPark.ParkType.Zoo:
                return "ZooMainGate";
            case DistrictPark.ParkType.Generic:
                return "CityParkmainGate";
            default:
                return string.Empty;
        }
    }

    /// <summary>
    /// Sizes the list to the ordered "Park" policies and fills row i from orderedPolicies[i], so
    /// row order and policy order match.
    /// </summary>
    void InitPolicies()
    {
        PositionData<DistrictPolicies.Policies>[] orderedPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Park");
        m_PoliciesList.SetItemCount(orderedPolicies.Length);
        for (var i = 0; i < m_PoliciesList.items.Count; i++)
        {
            string policy = orderedPolicies[i].enumName;
            m_PoliciesList.items[i].Find<UILabel>("PolicyName").text = Locale.Get("POLICIES", policy);

            var policySpriteButton = m_PoliciesList.items[i].Find<UIButton>("PolicySpriteButton");
            // Sprite names are built from the policy's enum name, with "Hovered" and "Pressed"
            // suffixes for those states.
            policySpriteButton.normalFgSprite = "IconPolicy" + policy;
            policySpriteButton.hoveredFgSprite = "IconPolicy" + policy + "Hovered";
            policySpriteButton.pressedFgSprite = "IconPolicy" + policy + "Pressed";
            // The row index is stored as a string on both buttons of a row, so either button can
            // report which policy it belongs to.
            policySpriteButton.objectUserData = i.ToString();
            policySpriteButton.eventClick += OnPolicyClicked;

            var policyButton = m_PoliciesList.items[i].Find<UIButton>("PolicyButton");
            policyButton.objectUserData = i.ToString();
            policyButton.eventClick += OnPolicyClicked;
        }
    }

    void OnPolicyClicked(UIComponent comp, UIMouseEventParameter eventParam)
    {
        PositionData<DistrictPolicies.Policies>[] orderedPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Park");
        var index = -1;
        // Parses back the index string stored by InitPolicies and uses it to pick the policy from
        // the same ordering.
        int.TryParse(comp.objectUserData as string, out index);
        TogglePolicy(orderedPolicies[index].enumValue);
    }

    /// <summary>
    /// Checks the current state here, then queues the opposite change on the simulation side.
    /// RefreshPolicies shows the result once it has been applied.
    /// </summary>
    protected void TogglePolicy(DistrictPolicies.Policies policy)
    {
        if (Singleton<DistrictManager>.instance.IsParkPolicySet(policy, m_InstanceID.Park))
        {
            Singleton<SimulationManager>.instance.AddAction(() => Singleton<DistrictManager>.instance.UnsetParkPolicy(policy, m_InstanceID.Park));

        }
        else
        {
            Singleton<SimulationManager>.instance.AddAction(() => Singleton<DistrictManager>.instance.SetParkPolicy(policy, m_InstanceID.Park));
        }
    }

    protected UIComponent policiesTooltip
    {
        get
        {
            // Looks up the shared tooltip box by name until it is found, then keeps using the
            // cached component.
            if (m_policiesTooltip == null)
            {
                m_policiesTooltip = UIView.Find("FootballPoliciesTooltip");
            }
            return m_policiesTooltip;
        }
    }

    void RefreshPolicyToolTips()
    {
        PositionData<DistrictPolicies.Policies>[] orderedPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Park");
        for (var i = 0; i < m_PoliciesList.items.Count; i++)
        {
            var policyButton = m_PoliciesList.items[i].Find<UIButton>("PolicyButton");
            var policySpriteButton = m_PoliciesList.items[i].Find<UIButton>("PolicySpriteButton");

            // Both buttons of a row get the same tooltip box and the same text, built from the
            // localized policy title and its detail.
            policyButton.tooltipBox = policiesTooltip;
            policyButton.tooltip = TooltipHelper.Format("title", Locale.Get("POLICIES", orderedPolicies[i].enumName), "text", Locale.Get("POLICIES_DETAIL", orderedPolicies[i].enumName));

            policySpriteButton.tooltipBox = policiesTooltip;
            policySpriteButton.tooltip = TooltipHelper.Format("title", Locale.Get("POLICIES", orderedPolicies[i].enumName), "text", Locale.Get("POLICIES_DETAIL", orderedPolicies[i].enumName));
        }
    }

    /// <summary>
    /// Gives every visual state the same colour, so hovering, focus or pressing never hides whether
    /// the policy is set.
    /// </summary>
    protected void ColorButton(UIButton b, Color c)
    {
        b.color = c;
        b.focusedColor = c;
        b.hoveredColor = c;
        b.pressedColor = c;
    }

    void RefreshPolicies()
    {
        PositionData<DistrictPolicies.Policies>[] orderedPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Park");
        for (var i = 0; i < m_PoliciesList.items.Count; i++)
        {
            DistrictPolicies.Policies currentPolicy = orderedPolicies[i].enumValue;
            ColorButton(m_PoliciesList.items[i].Find<UIButton>("PolicyButton"), Singleton<DistrictManager>.instance.IsParkPolicySet(currentPolicy, m_InstanceID.Park) ? m_policyActiveColor : m_policyInactiveColor);
            ColorButton(m_PoliciesList.items[i].Find<UIButton>("PolicySpriteButton"), Singleton<DistrictManager>.instance.IsParkPolicySet(currentPolicy, m_InstanceID.Park) ? m_policyActiveColor : m_policyInactiveColor);
        }
    }

    private int ParkLevel(int parkID)
    {
        // Converts the enum to int so it can be used in the type * 6 + level index.
        return (int)Singleton<DistrictManager>.instance.m_parks.m_buffer[parkID].m_parkLevel;
    }

    private DistrictPark.ParkType ParkType(int parkID)
    {
        return Singleton<DistrictManager>.instance.m_parks.m_buffer[parkID].m_parkType;
    }

    private void OnRename(UIComponent comp, string text)
    {
        StartCoroutine(SetName(text));
    }

    private IEnumerator SetName(string newName)
    {
        if (Singleton<SimulationManager>.exists)
        {
            // Only a park target with a non-zero ID is renamed; the field is refreshed in every
            // case.
            if (m_InstanceID.Type == InstanceType.Park && m_InstanceID.Park != 0)
            {
                AsyncTask<bool> task = Singleton<SimulationManager>.instance.
                    AddAction(Singleton<DistrictManager>.instance.
                        SetParkName(m_InstanceID.Park, newName));
                yield return task.WaitTaskCompleted(this);
            }
            m_ParkName.text = GetName();
        }
    }

    private string GetName()
    {
        if (m_InstanceID.Type == InstanceType.Park && m_InstanceID.Park != 0)
        {
            return Singleton<DistrictManager>.instance.GetParkName(m_InstanceID.Park);
        }
        return string.Empty;
    }

    public void OpenParksOverviewPanel()
    {
        // Shows the parks overview panel through the UI library.
        UIView.library.Show<ParksOverviewPanel>("ParksOverviewPanel");
    }

}
