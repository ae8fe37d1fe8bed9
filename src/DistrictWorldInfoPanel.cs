/*
 * Runs the district info panel. Start looks up and caches the named child controls once. The base
 * panel then calls UpdateBindings again and again; each call reads the selected district's record
 * from DistrictManager's buffer and writes counts, percentage charts, level bars, land value,
 * policy icons and specialization sprites into those controls. OnSetTarget runs when a district is
 * chosen: it fills the name box and the style dropdown, and renames and style picks are written
 * back to the district. Policy icons are built once from a template in a fixed filtered order, and
 * UpdatePolicies and OnLocaleChanged count through that same order to find each icon by child
 * index.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using ICities;
using UnityEngine;

/// <summary>
/// Uses the base panel's m_InstanceID as the selected district, its Find helpers to reach child
/// controls, and its OnSetTarget, OnVisibilityChanged and UpdateBindings hooks.
/// </summary>
public class DistrictWorldInfoPanel : WorldInfoPanel
{

    /// <summary>
    /// Bars for finished levels use the complete color; the single bar being filled uses the
    /// progress color.
    /// </summary>
    public Color m_LevelProgressColor = Color.blue;
    public Color m_LevelCompleteColor = Color.green;
    /// <summary>
    /// Start copies the five age colors onto the age chart slices and legend labels, so changing
    /// these fields after Start has no visible effect.
    /// </summary>
    public Color32 m_ChildColor;
    public Color32 m_TeenColor;
    public Color32 m_YoungColor;
    public Color32 m_AdultColor;
    public Color32 m_SeniorColor;

    private UIRadialChart m_AgeChart;
    private UILabel m_ChildLegend;
    private UILabel m_TeenLegend;
    private UILabel m_YoungLegend;
    private UILabel m_AdultLegend;
    private UILabel m_SeniorLegend;
    private UISprite m_SpecializationSprite;
    private UISprite m_CommercialSpecializationSprite;
    private UISprite m_ResidentialSpecializationSprite;
    private UISprite m_OfficeSpecializationSprite;
    private UITextField m_DistrictName;
    private UIRadialChart m_ZoneChart;
    private UISprite m_HappinessIcon;
    private UILabel m_PopulationAmount;
    private UILabel m_AverageLandValue;
    private UILabel m_HouseholdsAmount;
    private UILabel m_WorkersAmount;
    private UILabel m_TouristsAmount;
    private UILabel m_NoResidents;
    private UIPanel m_ResidentialLevelProgress;
    private UIPanel m_CommercialLevelProgress;
    private UIPanel m_IndustrialLevelProgress;
    private UIPanel m_OfficeLevelProgress;
    /// <summary>
    /// Each array holds five bars, found in Start as "Level1Bar" to "Level5Bar". UpdateLevel loops
    /// over m_ResidentialLevels.Length for every category, so all four arrays must keep the same
    /// length.
    /// </summary>
    private UIProgressBar[] m_ResidentialLevels = new UIProgressBar[5];
    private UIProgressBar[] m_CommercialLevels = new UIProgressBar[5];
    private UIProgressBar[] m_IndustrialLevels = new UIProgressBar[5];
    private UIProgressBar[] m_OfficeLevels = new UIProgressBar[5];
    private UISprite m_ResidentialNo;
    private UISprite m_CommercialNo;
    private UISprite m_IndustrialNo;
    private UISprite m_OfficeNo;
    private UIButton m_PoliciesButton;
    private UIPanel m_PoliciesList;
    private UIDropDown m_Style;

    /// <summary>
    /// UpdateBindings stores the panel position here on every call, and the position-changed
    /// handler in Start compares against it.
    /// </summary>
    private Vector3 m_PrevPos;

    /// <summary>
    /// Finds and caches every child control by name. The panel's UI must contain each named child,
    /// because almost all lookups are used with no null check.
    /// </summary>
    protected override void Start()
    {
        base.Start();

        this.m_DistrictName = base.Find<UITextField>("DistrictName");
        // A submitted name goes to OnRename, which writes it through the simulation and then reads
        // it back.
        this.m_DistrictName.eventTextSubmitted += OnRename;
        this.m_SpecializationSprite = base.Find<UISprite>("SpecializationSprite");
        this.m_CommercialSpecializationSprite = base.Find<UISprite>("CommercialSpecializationSprite");
        this.m_ResidentialSpecializationSprite = base.Find<UISprite>("ResidentialSpecializationSprite");
        this.m_OfficeSpecializationSprite = base.Find<UISprite>("OfficeSpecializationSprite");

        this.m_PoliciesList = base.Find<UIPanel>("PoliciesList");
        this.m_PoliciesButton = base.Find<UIButton>("PoliciesButton");
        this.m_Style = base.Find<UIDropDown>("StyleDropdown");

        if (m_Style != null)
        {
            this.m_Style.eventSelectedIndexChanged += OnStyleChanged;           
        }

        // the style popup has to close when the panel moves
        base.component.eventPositionChanged += (c, v) =>
        {
            // The popup closes only when the panel has moved more than 0.001 units from the
            // position stored by the last UpdateBindings. A smaller change leaves it open.
            if (Vector3.Magnitude(component.position - m_PrevPos) > 0.001f)
            {
                m_Style.ClosePopup(true);
            }
        };

        this.m_HappinessIcon = base.Find<UISprite>("Happiness");
        this.m_AverageLandValue = base.Find<UILabel>("AverageLandValue");
        this.m_ZoneChart = base.Find<UIRadialChart>("ZoneChart");
        this.m_AgeChart = base.Find<UIRadialChart>("AgeChart");
        // Slice indices 0 to 4 are child, teen, young, adult and senior. UpdateBindings passes its
        // percentages to SetValues in the same order, so both places must change together.
        this.m_AgeChart.GetSlice(0).innerColor = this.m_AgeChart.GetSlice(0).outterColor = this.m_ChildColor;
        this.m_AgeChart.GetSlice(1).innerColor = this.m_AgeChart.GetSlice(1).outterColor = this.m_TeenColor;
        this.m_AgeChart.GetSlice(2).innerColor = this.m_AgeChart.GetSlice(2).outterColor = this.m_YoungColor;
        this.m_AgeChart.GetSlice(3).innerColor = this.m_AgeChart.GetSlice(3).outterColor = this.m_AdultColor;
        this.m_AgeChart.GetSlice(4).innerColor = this.m_AgeChart.GetSlice(4).outterColor = this.m_SeniorColor;
        this.m_ChildLegend = base.Find<UILabel>("ChildAmount");
        this.m_TeenLegend = base.Find<UILabel>("TeenAmount");
        this.m_YoungLegend = base.Find<UILabel>("YoungAmount");
        this.m_AdultLegend = base.Find<UILabel>("AdultAmount");
        this.m_SeniorLegend = base.Find<UILabel>("SeniorAmount");
        this.m_PopulationAmount = base.Find<UILabel>("PopulationAmount");
        this.m_HouseholdsAmount = base.Find<UILabel>("HouseholdsAmount");
        this.m_WorkersAmount = base.Find<UILabel>("WorkersAmount");
        this.m_TouristsAmount = base.Find<UILabel>("TouristsAmount");
        this.m_NoResidents = base.Find<UILabel>("NoResidents");
        // Hidden at first. UpdateBindings shows it only while the district's residential
        // home-or-work count is zero.
        this.m_NoResidents.Hide();
        this.m_ChildLegend.color = this.m_ChildColor;
        this.m_TeenLegend.color = this.m_TeenColor;
        this.m_YoungLegend.color = this.m_YoungColor;
        this.m_AdultLegend.color = this.m_AdultColor;
        this.m_SeniorLegend.color = this.m_SeniorColor;

        this.m_ResidentialLevelProgress = base.Find<UIPanel>("ResidentialLevelProgress");
        // Index i maps to a one-based name, so i = 0 looks up "Level1Bar" and i = 4 looks up
        // "Level5Bar".
        for (int i = 0; i < m_ResidentialLevels.Length; i++)
        {
            m_ResidentialLevels[i] = m_ResidentialLevelProgress.Find<UIProgressBar>("Level" + (i + 1) + "Bar");
        }

        this.m_CommercialLevelProgress = base.Find<UIPanel>("CommercialLevelProgress");
        for (int i = 0; i < m_CommercialLevels.Length; i++)
        {
            m_CommercialLevels[i] = m_CommercialLevelProgress.Find<UIProgressBar>("Level" + (i + 1) + "Bar");
        }

        this.m_IndustrialLevelProgress = base.Find<UIPanel>("IndustrialLevelProgress");
        for (int i = 0; i < m_IndustrialLevels.Length; i++)
        {
            m_IndustrialLevels[i] = m_IndustrialLevelProgress.Find<UIProgressBar>("Level" + (i + 1) + "Bar");
        }

        this.m_OfficeLevelProgress = base.Find<UIPanel>("OfficeLevelProgress");
        for (int i = 0; i < m_OfficeLevels.Length; i++)
        {
            m_OfficeLevels[i] = m_OfficeLevelProgress.Find<UIProgressBar>("Level" + (i + 1) + "Bar");
        }

        // Must run after m_PoliciesList is assigned above, because the policy icons are attached
        // to that panel.
        this.CreatePoliciesTemplates();

        // Each zone thumbnail has a "NoNoNo" sprite. UpdateBindings shows it when that zone's
        // home-or-work count is zero.
        m_ResidentialNo = base.Find("ResidentialThumb").Find<UISprite>("NoNoNo");
        m_CommercialNo = base.Find("CommercialThumb").Find<UISprite>("NoNoNo");
        m_IndustrialNo = base.Find("IndustrialThumb").Find<UISprite>("NoNoNo");
        m_OfficeNo = base.Find("OfficeThumb").Find<UISprite>("NoNoNo");
    }

    /// <summary>
    /// LoadingManager may not exist yet. In that case only the locale handler is attached.
    /// OnDisable removes the same handlers, so enabling and disabling the panel repeatedly does not
    /// stack subscriptions.
    /// </summary>
    private void OnEnable()
    {
        if (LoadingManager.exists)
        {
            LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
        }
        LocaleManager.eventLocaleChanged += OnLocaleChanged;
    }

    private void OnDisable()
    {
        if (LoadingManager.exists)
        {
            LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
        }
        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    }

    /// <summary>
    /// Zone colors are read from ZoneManager once a level has loaded. Slices 0 to 3 then receive
    /// residential, commercial, industrial and office percentages in that order from
    /// UpdateBindings.
    /// </summary>
    private void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        this.m_ZoneChart.GetSlice(0).innerColor = this.m_ZoneChart.GetSlice(0).outterColor = ZoneManager.instance.m_properties.m_zoneColors[2];
        this.m_ZoneChart.GetSlice(1).innerColor = this.m_ZoneChart.GetSlice(1).outterColor = ZoneManager.instance.m_properties.m_zoneColors[4];
        this.m_ZoneChart.GetSlice(2).innerColor = this.m_ZoneChart.GetSlice(2).outterColor = ZoneManager.instance.m_properties.m_zoneColors[6];
        this.m_ZoneChart.GetSlice(3).innerColor = this.m_ZoneChart.GetSlice(3).outterColor = ZoneManager.instance.m_properties.m_zoneColors[7];
    }

    #region Actions

    /// <summary>
    /// Opens the policies panel for the shown district. When the district tool is not the current
    /// tool, it first sets keepThisWorldInfoPanel.
    /// </summary>
    public void OnPoliciesClick()
    {
        if (ToolsModifierControl.GetTool<DistrictTool>() != ToolsModifierControl.GetCurrentTool<DistrictTool>())
        {
            ToolsModifierControl.keepThisWorldInfoPanel = true;
        }
        ToolsModifierControl.mainToolbar.ShowPoliciesPanel(this.m_InstanceID.District);
    }

    #endregion

    #region Style

    /// <summary>
    /// Stores the dropdown index as the district's style without any offset. Index 0 is the default
    /// entry added in OnSetTarget, and index n names m_Styles[n - 1].
    /// </summary>
    private void OnStyleChanged(UIComponent comp, int value)
    {
        var district = this.m_InstanceID.District;

        if (DistrictManager.exists)
        {
            DistrictManager.instance.m_districts.m_buffer[district].m_Style = (ushort)value;
        }
    }

    #endregion

    #region Name

    /// <summary>
    /// The rename has to wait for a simulation task, so it runs as a coroutine instead of inline.
    /// </summary>
    private void OnRename(UIComponent comp, string text)
    {
        StartCoroutine(this.SetName(text));
    }

    /// <summary>
    /// Queues the rename as a simulation action and waits until it completes. It then reloads the
    /// text box from DistrictManager so it shows the stored name. If the target is not a district,
    /// or the district id is 0, no action is queued and the box is simply reset from GetName.
    /// Nothing happens if SimulationManager does not exist.
    /// </summary>
    private IEnumerator SetName(string newName)
    {
        if (SimulationManager.exists)
        {
            if (this.m_InstanceID.Type == InstanceType.District && this.m_InstanceID.District != 0)
            {
                AsyncTask<bool> task = SimulationManager.instance.AddAction<bool>(DistrictManager.instance.SetDistrictName(this.m_InstanceID.District, newName));
                yield return task.WaitTaskCompleted(this);
            }
            this.m_DistrictName.text = this.GetName();
        }
        yield break;
    }

    /// <summary>
    /// Returns an empty string unless the target is a district with a non-zero id.
    /// </summary>
    private string GetName()
    {
        if (this.m_InstanceID.Type == InstanceType.District && this.m_InstanceID.District != 0)
        {
            return DistrictManager.instance.GetDistrictName(this.m_InstanceID.District);
        }
        return string.Empty;
    }

    #endregion

    #region Callbacks

    /// <summary>
    /// When the panel is hidden, the policies panel is pointed at district 0 so it no longer
    /// follows the district that was shown.
    /// </summary>
    protected override void OnVisibilityChanged(UIComponent comp, bool isVisible)
    {
        base.OnVisibilityChanged(comp, isVisible);
        if (!isVisible && ToolsModifierControl.policiesPanel != null)
        {
            ToolsModifierControl.policiesPanel.Set(0);
        }
    }

    /// <summary>
    /// Runs when a new district is targeted. It points the policies panel at the district, shows
    /// its name and rebuilds the style list. With no styles the dropdown holds only the default
    /// entry and is disabled. Otherwise entry 0 is the default and style i goes to entry i + 1, so
    /// two styles give three entries.
    /// </summary>
    protected override void OnSetTarget()
    {
        ToolsModifierControl.policiesPanel.Set(m_InstanceID.District);

        this.m_DistrictName.text = GetName();
        bool isEurope = false;
        if (SimulationManager.exists && SimulationManager.instance.m_metaData != null)
        {
            // Only this environment check changes how the built-in European style is labelled
            // below.
            isEurope = SimulationManager.instance.m_metaData.m_environment == "Europe";
        }
        if (DistrictManager.exists && DistrictManager.instance.m_Styles != null)
        {
            if (DistrictManager.instance.m_Styles.Length == 0)
            {
                m_Style.items = new[] { Locale.Get("STYLES_DEFAULT") };
                m_Style.isEnabled = false;
                m_Style.tooltip = Locale.Get("STYLES_MISSING_TOOLTIP");
            }
            else
            {
                string[] items = new string[1 + DistrictManager.instance.m_Styles.Length];
                items[0] = Locale.Get("STYLES_DEFAULT");
                for (ushort i = 0; i < DistrictManager.instance.m_Styles.Length; i++)
                {
                    DistrictStyle style = DistrictManager.instance.m_Styles[i];
                    string itemName = style.Name;
                    if (style.BuiltIn)
                    {
                        if (style.Name.Equals(DistrictStyle.kEuropeanStyleName))
                        {
                            // On a map whose environment is "Europe", the built-in European style
                            // is shown under the normal-style label; on any other map it is shown
                            // under the European label.
                            itemName = Locale.Get(isEurope ? "STYLES_NORMAL" : "STYLES_EUROPEAN");
                        }
                        else if (style.Name.Equals(DistrictStyle.kEuropeanSuburbiaStyleName))
                        {
                            itemName = Locale.Get("STYLES_EUROPEANSUBURBIA");
                        }
                    }
                    items[1 + i] = itemName;
                }
                m_Style.items = items;
                // The stored style value is used directly as the index, matching the offset that
                // OnStyleChanged writes.
                m_Style.selectedIndex = DistrictManager.instance.m_districts.m_buffer[this.m_InstanceID.District].m_Style;
            }
        }
    }

    #endregion

    /// <summary>
    /// Converts a part of a total into a whole percent, rounded down and clamped to 0 to 100. For
    /// example, 1 of 3 gives floor(33.3) = 33, and 5 of 4 is clamped from 125 to 100.
    /// </summary>
    private static int GetValue(int value, int total)
    {
        float num = (float)value / (float)total;
        return Mathf.Clamp(Mathf.FloorToInt(num * 100f), 0, 100);
    }

    /// <summary>
    /// Splits the panel width evenly among maxLevels bars and hides the rest. The integer part of
    /// val picks the last full bar and the fraction fills the next one. For example, with maxLevels
    /// 5 and val 2.4, bars 0 to 2 are full, bar 3 shows 0.4 in the progress color and bar 4 is
    /// empty. When exists is false, every shown bar is set to zero.
    /// </summary>
    private void UpdateLevel(UIPanel panel, UIProgressBar[] bars, int maxLevels, float val, bool exists)
    {
        float width = panel.width;
        float collapsedWidth = width / maxLevels;
        // The loop bound comes from m_ResidentialLevels rather than bars, which relies on the four
        // arrays having equal length.
        for (int i = 0; i < m_ResidentialLevels.Length; i++)
        {
            if (i < maxLevels)
            {
                bars[i].width = collapsedWidth;
                bars[i].Show();
                if (exists)
                {
                    if (Mathf.FloorToInt(val) >= i)
                    {
                        bars[i].progressColor = m_LevelCompleteColor;
                        bars[i].value = 1f;
                    }
                    else if (Mathf.FloorToInt(val) + 1 == i)
                    {
                        bars[i].progressColor = m_LevelProgressColor;
                        bars[i].value = Mathf.Repeat(val, 1f);
                    }
                    else
                    {
                        bars[i].value = 0f;
                    }
                }
                else
                {
                    bars[i].value = 0f;
                }
            }
            else
            {
                bars[i].Hide();
            }
        }
    }

    #region Policies

    private static readonly string kPolicyEntryTemplate = "DistrictPolicyEntryTemplate";

    /// <summary>
    /// Computed once per class load. kPolicies holds every policy, and the four arrays below hold
    /// one category each.
    /// </summary>
    private static readonly PositionData<DistrictPolicies.Policies>[] kPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>();

    private static readonly PositionData<DistrictPolicies.Policies>[] kIndustryPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Industry");
    private static readonly PositionData<DistrictPolicies.Policies>[] kCommercialPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Commercial");
    private static readonly PositionData<DistrictPolicies.Policies>[] kResidentialPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Residential");
    private static readonly PositionData<DistrictPolicies.Policies>[] kOfficePolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>("Office");

    /// <summary>
    /// Clears earlier template instances, then adds one hidden label for each loaded policy whose
    /// enum value has a non-zero value after shifting right by 5. A value of 31 therefore gets no
    /// icon, while 32 does. Each label gets an icon sprite named "IconPolicy" plus the policy name
    /// and a localized tooltip. The creation order fixes the child indices used by UpdatePolicies
    /// and OnLocaleChanged.
    /// </summary>
    private void CreatePoliciesTemplates()
    {
        UITemplateManager.ClearInstances(DistrictWorldInfoPanel.kPolicyEntryTemplate);
        for (int i = 0; i < DistrictWorldInfoPanel.kPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kPolicies[i].enumValue))
                continue;

            if (((int)DistrictWorldInfoPanel.kPolicies[i].enumValue >> 5) != 0)
            {
                UILabel uILabel = this.m_PoliciesList.AttachUIComponent(UITemplateManager.GetAsGameObject(DistrictWorldInfoPanel.kPolicyEntryTemplate)) as UILabel;
                uILabel.Find<UISprite>("Sprite").spriteName = "IconPolicy" + DistrictWorldInfoPanel.kPolicies[i].enumName;
                uILabel.name = DistrictWorldInfoPanel.kPolicies[i].enumName;
                uILabel.tooltip = Locale.Get("POLICIES", DistrictWorldInfoPanel.kPolicies[i].enumName);
                uILabel.Hide();
            }
        }
    }

    /// <summary>
    /// Walks the same filtered sequence as CreatePoliciesTemplates, so num tracks the child index
    /// of each icon. Each icon is shown only when the policy is set on this district, and num2
    /// counts the visible ones. If either filter changes without the other, num points at the wrong
    /// child.
    /// </summary>
    private void UpdatePolicies()
    {
        int num = 0;
        int num2 = 0;
        for (int i = 0; i < DistrictWorldInfoPanel.kPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kPolicies[i].enumValue))
                continue;

            if (((int)DistrictWorldInfoPanel.kPolicies[i].enumValue >> 5) != 0)
            {
                this.m_PoliciesList.components[num].isVisible = DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kPolicies[i].enumValue, this.m_InstanceID.District);
                if (this.m_PoliciesList.components[num].isVisible)
                {
                    num2++;
                }
                num++;
            }
        }
        // With no visible policies the list is made transparent rather than hidden.
        this.m_PoliciesList.opacity = ((num2 <= 0) ? 0f : 1f);
        // The panel is refitted to its children on every update and then given 30 extra units of
        // height.
        base.component.FitChildrenVertically();
        base.component.height += 30f;
    }

    /// <summary>
    /// After a language change, refreshes each icon's tooltip. It uses the same filter and index
    /// counting as UpdatePolicies.
    /// </summary>
    private void OnLocaleChanged()
    {
        int num = 0;
        for (int i = 0; i < DistrictWorldInfoPanel.kPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kPolicies[i].enumValue))
                continue;

            if (((int)DistrictWorldInfoPanel.kPolicies[i].enumValue >> 5) != 0)
            {
                this.m_PoliciesList.components[num].tooltip = Locale.Get("POLICIES", DistrictWorldInfoPanel.kPolicies[i].enumName);
                num++;
            }
        }
    }

    #endregion

    #region Specialization

    /// <summary>
    /// Returns the localized name of the first industry policy that is loaded and set on this
    /// district, checked in kIndustryPolicies order, and outputs its icon sprite name. With none
    /// set, it returns the no-specialization text and an empty sprite name, which UpdateBindings
    /// uses to hide the sprite.
    /// </summary>
    private string GetIndustrySpecialization(out string spriteName)
    {
        spriteName = string.Empty;
        for (int i = 0; i < DistrictWorldInfoPanel.kIndustryPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kIndustryPolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kIndustryPolicies[i].enumValue, this.m_InstanceID.District))
            {
                spriteName = "IconPolicy" + DistrictWorldInfoPanel.kIndustryPolicies[i].enumName;
                return Locale.Get("POLICIES", DistrictWorldInfoPanel.kIndustryPolicies[i].enumName);
            }
        }
        return Locale.Get("NO_SPECIALIZATION");
    }

    /// <summary>
    /// Same scan as GetIndustrySpecialization, but only reports whether a match exists.
    /// UpdateBindings uses it to cap the industrial level bars at one.
    /// </summary>
    private bool HasIndustrySpecialization()
    {
        for (int i = 0; i < DistrictWorldInfoPanel.kIndustryPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kIndustryPolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kIndustryPolicies[i].enumValue, this.m_InstanceID.District))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Same first-match rule as GetIndustrySpecialization, applied to the commercial policies.
    /// </summary>
    private string GetCommercialSpecialization(out string spriteName)
    {
        spriteName = string.Empty;
        for (int i = 0; i < DistrictWorldInfoPanel.kCommercialPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kCommercialPolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kCommercialPolicies[i].enumValue, this.m_InstanceID.District))
            {
                spriteName = "IconPolicy" + DistrictWorldInfoPanel.kCommercialPolicies[i].enumName;
                return Locale.Get("POLICIES", DistrictWorldInfoPanel.kCommercialPolicies[i].enumName);
            }
        }
        return Locale.Get("NO_SPECIALIZATION");
    }

    /// <summary>
    /// True when any loaded commercial policy is set. UpdateBindings then limits the commercial
    /// level display to one bar.
    /// </summary>
    private bool HasCommercialSpecialization()
    {
        for (int i = 0; i < DistrictWorldInfoPanel.kCommercialPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kCommercialPolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kCommercialPolicies[i].enumValue, this.m_InstanceID.District))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// First loaded and set residential policy wins. With none set, the sprite name stays empty and
    /// the sprite is hidden.
    /// </summary>
    private string GetResidentialSpecialization(out string spriteName)
    {
        spriteName = string.Empty;
        for (int i = 0; i < DistrictWorldInfoPanel.kResidentialPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kResidentialPolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kResidentialPolicies[i].enumValue, this.m_InstanceID.District))
            {
                spriteName = "IconPolicy" + DistrictWorldInfoPanel.kResidentialPolicies[i].enumName;
                return Locale.Get("POLICIES", DistrictWorldInfoPanel.kResidentialPolicies[i].enumName);
            }
        }
        return Locale.Get("NO_SPECIALIZATION");
    }

    /// <summary>
    /// Reports whether any loaded residential policy is set. No code shown here calls it.
    /// </summary>
    private bool HasResidentialSpecialization()
    {
        for (int i = 0; i < DistrictWorldInfoPanel.kResidentialPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kResidentialPolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kResidentialPolicies[i].enumValue, this.m_InstanceID.District))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// First loaded and set office policy wins, following the same pattern as the other categories.
    /// </summary>
    private string GetOfficeSpecialization(out string spriteName)
    {
        spriteName = string.Empty;
        for (int i = 0; i < DistrictWorldInfoPanel.kOfficePolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kOfficePolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kOfficePolicies[i].enumValue, this.m_InstanceID.District))
            {
                spriteName = "IconPolicy" + DistrictWorldInfoPanel.kOfficePolicies[i].enumName;
                return Locale.Get("POLICIES", DistrictWorldInfoPanel.kOfficePolicies[i].enumName);
            }
        }
        return Locale.Get("NO_SPECIALIZATION");
    }

    /// <summary>
    /// True when any loaded office policy is set, which caps the office level bars at one.
    /// </summary>
    private bool HasOfficeSpecialization()
    {
        for (int i = 0; i < DistrictWorldInfoPanel.kOfficePolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kOfficePolicies[i].enumValue))
                continue;

            if (DistrictManager.instance.IsDistrictPolicySet(DistrictWorldInfoPanel.kOfficePolicies[i].enumValue, this.m_InstanceID.District))
            {
                return true;
            }
        }
        return false;
    }

    #endregion

    /// <summary>
    /// The position is recorded before anything else, so that a later position-changed event can
    /// tell a real move from no move.
    /// </summary>
    protected override void UpdateBindings()
    {
        m_PrevPos = component.position;

        base.UpdateBindings();
        if (DistrictManager.exists && this.m_InstanceID.Type == InstanceType.District)
        {
            var district = ((InstanceID)this.m_InstanceID).District;

            // The district's final happiness is turned into a level and then into the icon sprite
            // name.
            string result = ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel((int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_finalHappiness));
            this.m_HappinessIcon.spriteName = result;

            int value = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_childData.m_finalCount;
            int value2 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_teenData.m_finalCount;
            int value3 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_youngData.m_finalCount;
            int value4 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_adultData.m_finalCount;
            int value5 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_seniorData.m_finalCount;
            this.m_ChildLegend.text = value.ToString();
            this.m_TeenLegend.text = value2.ToString();
            this.m_YoungLegend.text = value3.ToString();
            this.m_AdultLegend.text = value4.ToString();
            this.m_SeniorLegend.text = value5.ToString();
            int value6 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_populationData.m_finalCount;
            int value7 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_residentialData.m_finalAliveCount;
            int value8 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_residentialData.m_finalHomeOrWorkCount;
            // Workers are counted over commercial, industrial, office and player data. Alive
            // counts are summed here and home-or-work counts on the next line, and both are shown
            // together through the count format.
            int value9 = (int)(DistrictManager.instance.m_districts.m_buffer[(int)district].m_commercialData.m_finalAliveCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_industrialData.m_finalAliveCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_officeData.m_finalAliveCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_playerData.m_finalAliveCount);
            int value10 = (int)(DistrictManager.instance.m_districts.m_buffer[(int)district].m_commercialData.m_finalHomeOrWorkCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_industrialData.m_finalHomeOrWorkCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_officeData.m_finalHomeOrWorkCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_playerData.m_finalHomeOrWorkCount);
            // Tourists are the sum of three average counts, not final counts.
            int value11 = (int)(DistrictManager.instance.m_districts.m_buffer[(int)district].m_tourist1Data.m_averageCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_tourist2Data.m_averageCount + DistrictManager.instance.m_districts.m_buffer[(int)district].m_tourist3Data.m_averageCount);
            this.m_PopulationAmount.text = value6.ToString();
            this.m_HouseholdsAmount.text = LocaleFormatter.FormatGeneric("DISTRICT_COUNTFORMAT", new object[] { value7, value8 });
            this.m_WorkersAmount.text = LocaleFormatter.FormatGeneric("DISTRICT_COUNTFORMAT", new object[] { value9, value10 });
            this.m_TouristsAmount.text = value11.ToString();
            // Each age group is taken as a percentage of the district's population total, not of
            // the sum of the five groups.
            int value12 = GetValue(value, value6);
            int value13 = GetValue(value2, value6);
            int value14 = GetValue(value3, value6);
            int value15 = GetValue(value4, value6);
            int value16 = GetValue(value5, value6);
            int num = value12 + value13 + value14 + value15 + value16;
            // Rounding down can leave the sum below 100. In that case the adult slice takes
            // whatever the other four leave. For example, 33, 33, 33, 0, 0 sums to 99, so the
            // adult value becomes 100 - 99 = 1.
            if (num != 0 && num != 100)
            {
                value15 = 100 - (value12 + value13 + value14 + value16);
            }
            this.m_AgeChart.SetValues(new int[]
				{
					value12,
					value13,
					value14,
					value15,
					value16
				});

            int value17 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_residentialData.m_finalHomeOrWorkCount;
            int value18 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_commercialData.m_finalHomeOrWorkCount;
            int value19 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_industrialData.m_finalHomeOrWorkCount;
            int value20 = (int)DistrictManager.instance.m_districts.m_buffer[(int)district].m_officeData.m_finalHomeOrWorkCount;
            // Zone percentages use the combined home-or-work count of the four zones as the total.
            int num2 = value17 + value18 + value19 + value20;
            int value21 = GetValue(value17, num2);
            int value22 = GetValue(value18, num2);
            int value23 = GetValue(value19, num2);
            int value24 = GetValue(value20, num2);
            int num3 = value21 + value22 + value23 + value24;
            // The shortfall goes to the slice that is strictly largest. With a tie for the largest
            // value nothing is changed: 33, 33, 33, 0 keeps its sum of 99.
            if (num3 != 0 && num3 != 100)
            {
                if (value21 > value22 && value21 > value23 && value21 > value24)
                {
                    value21 = 100 - (value22 + value23 + value24);
                }
                else if (value22 > value21 && value22 > value23 && value22 > value24)
                {
                    value22 = 100 - (value21 + value23 + value24);
                }
                else if (value23 > value22 && value23 > value21 && value23 > value24)
                {
                    value23 = 100 - (value22 + value21 + value24);
                }
                else if (value24 > value22 && value24 > value23 && value24 > value21)
                {
                    value24 = 100 - (value22 + value23 + value21);
                }
            }
            this.m_ZoneChart.SetValues(new int[]
				{
					value21,
					value22,
					value23,
					value24
				});

            // Whether the district has any residential home-or-work count controls the
            // no-residents label, the age chart and the residential bars together.
            bool flag = DistrictManager.instance.m_districts.m_buffer[(int)district].m_residentialData.m_finalHomeOrWorkCount != 0u;
            this.m_NoResidents.isVisible = !flag;
            this.m_AgeChart.isVisible = flag;

            m_ResidentialNo.isVisible = !flag;

            bool hasComm = DistrictManager.instance.m_districts.m_buffer[(int)district].m_commercialData.m_finalHomeOrWorkCount != 0u;
            m_CommercialNo.isVisible = !hasComm;

            bool hasIndustry = DistrictManager.instance.m_districts.m_buffer[(int)district].m_industrialData.m_finalHomeOrWorkCount != 0u;
            m_IndustrialNo.isVisible = !hasIndustry;

            bool hasOffice = DistrictManager.instance.m_districts.m_buffer[(int)district].m_officeData.m_finalHomeOrWorkCount != 0u;
            m_OfficeNo.isVisible = !hasOffice;

            // The district's level is divided by 50 to get the val used by UpdateLevel. A raw
            // level of 120 gives 2.4, which fills bars 0 to 2 and shows 0.4 on bar 3.
            var val = DistrictManager.instance.m_districts.m_buffer[district].m_residentialData.m_finalLevel / 50f;              
            UpdateLevel(m_ResidentialLevelProgress, m_ResidentialLevels, ZonedBuildingWorldInfoPanel.GetMaxLevel(ItemClass.Zone.ResidentialLow), val, flag);		

            val = DistrictManager.instance.m_districts.m_buffer[district].m_commercialData.m_finalLevel / 50f;
            // A set commercial specialization reduces the bar count to 1. Otherwise the maximum
            // level for low-density commercial is used. Industrial and office below follow the
            // same rule.
            UpdateLevel(m_CommercialLevelProgress, m_CommercialLevels, HasCommercialSpecialization() ? 1 : ZonedBuildingWorldInfoPanel.GetMaxLevel(ItemClass.Zone.CommercialLow), val, hasComm);

            val = DistrictManager.instance.m_districts.m_buffer[district].m_industrialData.m_finalLevel / 50f;
            UpdateLevel(m_IndustrialLevelProgress, m_IndustrialLevels, HasIndustrySpecialization() ? 1 : ZonedBuildingWorldInfoPanel.GetMaxLevel(ItemClass.Zone.Industrial), val, hasIndustry);

            val = DistrictManager.instance.m_districts.m_buffer[district].m_officeData.m_finalLevel / 50f;
            UpdateLevel(m_OfficeLevelProgress, m_OfficeLevels, HasOfficeSpecialization() ? 1 : ZonedBuildingWorldInfoPanel.GetMaxLevel(ItemClass.Zone.Office), val, hasOffice);

            this.m_AverageLandValue.text = StringUtils.SafeFormat(Locale.Get("DISTRICT_LANDVALUE_AVERAGE"), new object[]
				{
					DistrictManager.instance.m_districts.m_buffer[(int)district].GetLandValue(),
					Locale.Get("MONEY_CURRENCY")
				});

            // The policies button stays disabled until the Policies feature is unlocked.
            this.m_PoliciesButton.isEnabled = ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Policies);

            this.UpdatePolicies();

            // spId is reused for all four categories. An empty sprite name from a getter hides
            // that category's sprite, and its tooltip is the returned text.
            string spId;
            this.m_SpecializationSprite.tooltip = GetIndustrySpecialization(out spId);
            this.m_SpecializationSprite.spriteName = spId;
            this.m_SpecializationSprite.isVisible = !string.IsNullOrEmpty(spId);

            this.m_CommercialSpecializationSprite.tooltip = GetCommercialSpecialization(out spId);
            this.m_CommercialSpecializationSprite.spriteName = spId;
            this.m_CommercialSpecializationSprite.isVisible = !string.IsNullOrEmpty(spId);

            this.m_ResidentialSpecializationSprite.tooltip = GetResidentialSpecialization(out spId);
            this.m_ResidentialSpecializationSprite.spriteName = spId;
            this.m_ResidentialSpecializationSprite.isVisible = !string.IsNullOrEmpty(spId);

            this.m_OfficeSpecializationSprite.tooltip = GetOfficeSpecialization(out spId);
            this.m_OfficeSpecializationSprite.spriteName = spId;
            this.m_OfficeSpecializationSprite.isVisible = !string.IsNullOrEmpty(spId);
        }
    }
}
