/*
 * Runs the city-wide information panel. Awake looks up the child widgets by name and colors the
 * age chart, OnLevelLoaded colors the zone chart once zone colors exist, and Start builds one
 * hidden label per eligible policy. While the panel is visible, LateUpdate reads entry 0 of the
 * DistrictManager districts buffer each frame. It writes counts, percentages, level bars, land
 * value, policy visibility and an attractiveness score into those widgets. A rename goes from the
 * name field's submit event through a coroutine that queues the change on SimulationManager, waits
 * for it, reads the stored name back and then calls an optional callback.
 */
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using System.Collections;

public sealed class CityInfoPanel : ToolsModifierControl
{
	/// <summary>
	/// Set in Awake and never cleared here; if several panels wake, the last one wins, and it is
	/// null before any Awake runs.
	/// </summary>
	static CityInfoPanel sInstance;
    #region UI element references

    private UITextField m_CityName;

    /// <summary>
    /// Single optional callback run after a rename has been applied and read back;
    /// SetRenameCallback replaces any earlier one.
    /// </summary>
    private System.Action m_RenameAction;

    /// <summary>
    /// Age colors are read only in Awake, for the chart slices and legend labels, so changing them
    /// afterwards recolors neither.
    /// </summary>
    public Color32 m_ChildColor;
    public Color32 m_TeenColor;
    public Color32 m_YoungColor;
    public Color32 m_AdultColor;
    public Color32 m_SeniorColor;
    /// <summary>
    /// Used by UpdateLevel: the complete color fills bars for levels reached, and the progress
    /// color marks the partly filled next bar.
    /// </summary>
    public Color m_LevelProgressColor = Color.blue;
    public Color m_LevelCompleteColor = Color.green;

    private UIRadialChart m_AgeChart;
    private UILabel m_ChildLegend;
    private UILabel m_TeenLegend;
    private UILabel m_YoungLegend;
    private UILabel m_AdultLegend;
    private UILabel m_SeniorLegend;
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
    /// Five slots per zone, matching the Level1Bar to Level5Bar children found in Awake;
    /// UpdateLevel hides slots past a zone's maximum level.
    /// </summary>
    private UIProgressBar[] m_ResidentialLevels = new UIProgressBar[5];
    private UIProgressBar[] m_CommercialLevels = new UIProgressBar[5];
    private UIProgressBar[] m_IndustrialLevels = new UIProgressBar[5];
    private UIProgressBar[] m_OfficeLevels = new UIProgressBar[5];
    private UIButton m_PoliciesButton;
    private UIPanel m_PoliciesList;

    /// <summary>
    /// Overlay sprites named NoNoNo under each zone thumbnail, shown by LateUpdate when that zone
    /// has no capacity.
    /// </summary>
    private UISprite m_ResidentialNo;
    private UISprite m_CommercialNo;
    private UISprite m_IndustrialNo;
    private UISprite m_OfficeNo;

    private UISlider m_attractivitySlider;
    private UILabel m_attractivityLabel;

    #endregion

    #region Public API

	public static CityInfoPanel instance {
		get { return sInstance; }
	}

    public bool isVisible
    {
        get
        {
            return component.isVisible;
        }
    }

    #endregion

    #region Lifecycle

    /// <summary>
    /// Lookups happen once here, before Start and any LateUpdate, so later methods use the fields
    /// without searching again; the layout's child names must match these strings.
    /// </summary>
    private void Awake()
	{
		sInstance = this;
		
        m_CityName = this.Find<UITextField>("CityName");
        // Fires when the player submits the name field; the handler defers the actual change to a
        // coroutine.
        m_CityName.eventTextSubmitted += new PropertyChangedEventHandler<string>(OnRename);

        m_PoliciesButton = this.Find<UIButton>("PoliciesButton");
        m_PoliciesList = this.Find<UIPanel>("PoliciesList");

        m_HappinessIcon = this.Find<UISprite>("Happiness");
        m_AverageLandValue = this.Find<UILabel>("AverageLandValue");
        m_ZoneChart = this.Find<UIRadialChart>("ZoneChart");
        m_AgeChart = this.Find<UIRadialChart>("AgeChart");

        // Each age slice gets the same color on its outer edge and inner fill; slices 0 to 4 are
        // child, teen, young, adult and senior, the same order LateUpdate passes values to
        // SetValues.
        UIRadialChart.SliceSettings sliceSettings = m_AgeChart.GetSlice(0);
        Color32 color = m_ChildColor;
        m_AgeChart.GetSlice(0).outterColor = color;
        sliceSettings.innerColor = color;

        sliceSettings = m_AgeChart.GetSlice(1);
        color = m_TeenColor;
        m_AgeChart.GetSlice(1).outterColor = color;
        sliceSettings.innerColor = color;

        sliceSettings = m_AgeChart.GetSlice(2);
        color = m_YoungColor;
        m_AgeChart.GetSlice(2).outterColor = color;
        sliceSettings.innerColor = color;

        sliceSettings = m_AgeChart.GetSlice(3);
        color = m_AdultColor;
        m_AgeChart.GetSlice(3).outterColor = color;
        sliceSettings.innerColor = color;

        sliceSettings = m_AgeChart.GetSlice(4);
        color = m_SeniorColor;
        m_AgeChart.GetSlice(4).outterColor = color;
        sliceSettings.innerColor = color;

        m_ChildLegend = this.Find<UILabel>("ChildAmount");
        m_TeenLegend = this.Find<UILabel>("TeenAmount");
        m_YoungLegend = this.Find<UILabel>("YoungAmount");
        m_AdultLegend = this.Find<UILabel>("AdultAmount");
        m_SeniorLegend = this.Find<UILabel>("SeniorAmount");

        m_PopulationAmount = this.Find<UILabel>("PopulationAmount");
        m_HouseholdsAmount = this.Find<UILabel>("HouseholdsAmount");
        m_WorkersAmount = this.Find<UILabel>("WorkersAmount");
        m_TouristsAmount = this.Find<UILabel>("TouristsAmount");

        m_NoResidents = this.Find<UILabel>("NoResidents");
        // Starts hidden; LateUpdate shows it only when the city has no residential capacity.
        m_NoResidents.Hide();

        m_ChildLegend.color = m_ChildColor;
        m_TeenLegend.color = m_TeenColor;
        m_YoungLegend.color = m_YoungColor;
        m_AdultLegend.color = m_AdultColor;
        m_SeniorLegend.color = m_SeniorColor;

        m_ResidentialLevelProgress = this.Find<UIPanel>("ResidentialLevelProgress");
        // Index l holds the bar named for level l + 1, so Level1Bar lands in slot 0.
        for (int l = 0; l < 5; l++)
        {
            m_ResidentialLevels[l] = m_ResidentialLevelProgress.Find<UIProgressBar>("Level" + (l + 1).ToString() + "Bar");
        }

        m_CommercialLevelProgress = this.Find<UIPanel>("CommercialLevelProgress");
        for (int j = 0; j < 5; j++)
        {
            m_CommercialLevels[j] = m_CommercialLevelProgress.Find<UIProgressBar>("Level" + (j + 1).ToString() + "Bar");
        }

        m_IndustrialLevelProgress = this.Find<UIPanel>("IndustrialLevelProgress");
        for (int l = 0; l < 5; l++)
        {
            m_IndustrialLevels[l] = m_IndustrialLevelProgress.Find<UIProgressBar>("Level" + (l + 1).ToString() + "Bar");
        }

        m_OfficeLevelProgress = this.Find<UIPanel>("OfficeLevelProgress");
        for (int l = 0; l < 5; l++)
        {
            m_OfficeLevels[l] = m_OfficeLevelProgress.Find<UIProgressBar>("Level" + (l + 1).ToString() + "Bar");
        }

        // Each zone thumbnail has its own child named NoNoNo, so the lookup goes through the
        // thumbnail first.
        m_ResidentialNo = this.Find("ResidentialThumb").Find<UISprite>("NoNoNo");
        m_CommercialNo = this.Find("CommercialThumb").Find<UISprite>("NoNoNo");
        m_IndustrialNo = this.Find("IndustrialThumb").Find<UISprite>("NoNoNo");
        m_OfficeNo = this.Find("OfficeThumb").Find<UISprite>("NoNoNo");

        m_attractivitySlider = this.Find<UISlider>("AttractivenessMeter");
        m_attractivityLabel = this.Find<UILabel>("AttractivenessValue");
    }

    /// <summary>
    /// Runs after Awake, so m_PoliciesList is already found when the policy entries are attached to
    /// it.
    /// </summary>
    private void Start()
    {
        CreatePoliciesTemplates();
    }

    /// <summary>
    /// Paired with OnDisable so the handler is attached only while the panel is enabled; nothing is
    /// attached if LoadingManager does not exist yet.
    /// </summary>
    private void OnEnable()
    {
        if (LoadingManager.exists)
        {
            LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
        }
    }

    private void OnDisable()
    {
        if (LoadingManager.exists)
        {
            LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
        }
    }

    /// <summary>
    /// Zone slice colors come from ZoneManager properties, read here once a level has loaded rather
    /// than in Awake. The four slices take zone color entries 2, 4, 6 and 7 in the same order as
    /// the residential, commercial, industrial and office percentages LateUpdate passes to
    /// SetValues, so both orders must change together.
    /// </summary>
    private void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        UIRadialChart.SliceSettings sliceSettings = m_ZoneChart.GetSlice(0);
        Color32 color32 = ZoneManager.instance.m_properties.m_zoneColors[2];
        m_ZoneChart.GetSlice(0).outterColor = color32;
        sliceSettings.innerColor = color32;

        sliceSettings = m_ZoneChart.GetSlice(1);
        color32 = ZoneManager.instance.m_properties.m_zoneColors[4];
        m_ZoneChart.GetSlice(1).outterColor = color32;
        sliceSettings.innerColor = color32;

        sliceSettings = m_ZoneChart.GetSlice(2);
        color32 = ZoneManager.instance.m_properties.m_zoneColors[6];
        m_ZoneChart.GetSlice(2).outterColor = color32;
        sliceSettings.innerColor = color32;

        sliceSettings = m_ZoneChart.GetSlice(3);
        color32 = ZoneManager.instance.m_properties.m_zoneColors[7];
        m_ZoneChart.GetSlice(3).outterColor = color32;
        sliceSettings.innerColor = color32;
    }
    #endregion

	/// <summary>
	/// Pass null to stop notifications, since RenameCoroutine checks for null before calling.
	/// </summary>
	public void SetRenameCallback(System.Action renameAction)
	{
		m_RenameAction = renameAction;
	}

	/// <summary>
	/// The name is not written here but in a coroutine, so the panel can wait for the simulation to
	/// apply it.
	/// </summary>
	private void OnRename(UIComponent comp, string text)
	{
		StartCoroutine(RenameCoroutine(text));
	}

	/// <summary>
	/// Without a SimulationManager nothing changes and the field keeps the typed text. Otherwise
	/// SetCityName is queued as a simulation action and the coroutine waits for that task. It then
	/// reloads the field from the stored metadata, so the field shows what was actually saved, and
	/// only after that calls the rename callback.
	/// </summary>
	private IEnumerator RenameCoroutine(string newName)
	{
		if (SimulationManager.exists)
		{
			AsyncTask task = SimulationManager.instance.AddAction(SetCityName(newName));
			
			yield return task.WaitTaskCompleted(this);
			
			m_CityName.text = GetCityName();
			
			if (m_RenameAction != null)
			{
				m_RenameAction();
			}
		}
	}

    /// <summary>
    /// Falls back to the fixed title when there is no SimulationManager or the stored name is null;
    /// the metadata object itself is dereferenced directly, which is why OnVisibilityChanged checks
    /// it before calling.
    /// </summary>
    public string GetCityName()
    {
        return (SimulationManager.exists ? SimulationManager.instance.m_metaData.m_CityName : null) ?? "Cities: Skylines";
    }

	/// <summary>
	/// Written as an iterator so it can be queued with SimulationManager.AddAction; the assignment
	/// happens when the simulation first advances it, which then yields once and ends.
	/// </summary>
	public IEnumerator SetCityName(string name)
	{
        SimulationManager.instance.m_metaData.m_CityName = name;
        yield return 0;
	}

    #region UI functions
    /// <summary>
    /// Hides the panel through the UI library, using the class name as its key.
    /// </summary>
    public void OnCloseButton()
    {
        UIView.library.Hide(GetType().Name);
    }

    public void OnPoliciesClick()
    {
        // Sets keepThisWorldInfoPanel only when the current tool is not the district tool. The
        // policies panel then opens for index 0, the same district index LateUpdate reads.
        if (ToolsModifierControl.GetTool<DistrictTool>() != ToolsModifierControl.GetCurrentTool<DistrictTool>())
        {
            ToolsModifierControl.keepThisWorldInfoPanel = true;
        }

        ToolsModifierControl.mainToolbar.ShowPoliciesPanel(0);
    }

    /// <summary>
    /// On becoming visible, refreshes the name field from metadata when it exists and gives the
    /// panel focus; hiding does nothing here.
    /// </summary>
    private void OnVisibilityChanged(UIComponent comp, bool visible)
    {
        if (visible)
        {
            if (SimulationManager.exists && SimulationManager.instance.m_metaData != null)
            {
                m_CityName.text = GetCityName();
            }

            component.Focus();
        }
    }
    #endregion

    #region Per-frame updating

    /// <summary>
    /// Integer percentage of value in total, floored and clamped to 0..100. Example: 37 of 120
    /// gives 0.3083, then 30.83, floored to 30.
    /// </summary>
    private static int GetValue(int value, int total)
    {
        float input = (float)value / (float)total;
        return Mathf.Clamp(Mathf.FloorToInt(input * 100f), 0, 100);
    }

    /// <summary>
    /// Splits the panel width evenly among the zone's maximum level count and hides bars past it.
    /// With data present, bars up to index floor(val) are full, the next bar shows the fractional
    /// part, and later bars are empty; without data all shown bars are zero. Example: val 2.4 fills
    /// bars 0 to 2, sets bar 3 to 0.4 and leaves bar 4 at 0.
    /// </summary>
    private void UpdateLevel(UIPanel panel, UIProgressBar[] bars, ItemClass.Zone type, float val, bool exists)
    {
        float width = panel.width;
        int maxLevel = ZonedBuildingWorldInfoPanel.GetMaxLevel(type);
        float barWidth = width / (float)maxLevel;
        for (int i = 0; i < 5; i++)
        {
            if (i < maxLevel)
            {
                bars[i].width = barWidth;
                bars[i].Show();
                if (exists)
                {
                    // For any val of 0 or more, bar 0 is full, so a zone with capacity shows at
                    // least the first level complete.
                    if (Mathf.FloorToInt(val) >= i)
                    {
                        bars[i].progressColor = m_LevelCompleteColor;
                        bars[i].value = 1f;
                    }
                    else if (Mathf.FloorToInt(val) + 1 == i)
                    {
                        bars[i].progressColor = m_LevelProgressColor;
                        // Mathf.Repeat(val, 1) is the fractional part for non-negative val, so 2.4
                        // gives 0.4.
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

    static readonly string kPolicyEntryTemplate = "CityPolicyEntryTemplate";

    /// <summary>
    /// Policy enum values with their names, in the order list entries are created and later
    /// indexed.
    /// </summary>
    static readonly PositionData<DistrictPolicies.Policies>[] kPolicies = Utils.GetOrderedEnumData<DistrictPolicies.Policies>();

    /// <summary>
    /// Removes earlier instances of the template, then attaches entries only for policies that are
    /// loaded and whose enum value shifted right by 5 is nonzero. For example, 17 gives 0 and is
    /// skipped, while 40 gives 1 and is kept. Each entry starts hidden, and UpdatePolicies decides
    /// what to show.
    /// </summary>
    private void CreatePoliciesTemplates()
    {
        UITemplateManager.ClearInstances(kPolicyEntryTemplate);

        for (int i = 0; i < kPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kPolicies[i].enumValue))
            {
                continue;
            }

            if ((int)kPolicies[i].enumValue >> 5 == 0)
            {
                continue;
            }

            var entry = m_PoliciesList.AttachUIComponent(UITemplateManager.GetAsGameObject(kPolicyEntryTemplate)) as UILabel;
            // The icon sprite name is the IconPolicy prefix plus the enum name, and the tooltip is
            // looked up under that name in the POLICIES locale table.
            entry.Find<UISprite>("Sprite").spriteName = "IconPolicy" + kPolicies[i].enumName;
            entry.name = kPolicies[i].enumName;
            entry.tooltip = Locale.Get("POLICIES", kPolicies[i].enumName);
            entry.Hide();
        }
    }

    /// <summary>
    /// Walks kPolicies with the same two filters as CreatePoliciesTemplates, so the counter visible
    /// indexes the entry made for the same policy. The filters and the set of loaded policies must
    /// stay as they were at Start, or the entries misalign. Each entry is shown only when the city
    /// has that policy set.
    /// </summary>
    private void UpdatePolicies()
    {
        int visible = 0;
        int visibleNonFree = 0;

        for (int i = 0; i < kPolicies.Length; i++)
        {
            if (!DistrictManager.instance.IsPolicyLoaded(kPolicies[i].enumValue))
            {
                continue;
            }

            if ((int)kPolicies[i].enumValue >> 5 == 0)
            {
                continue;
            }

            m_PoliciesList.components[visible].isVisible = DistrictManager.instance.IsCityPolicySet(kPolicies[i].enumValue);

            if (m_PoliciesList.components[visible].isVisible)
            {
                ++visibleNonFree;
            }

            ++visible;
        }

        // With no policy set, the list is made fully transparent instead of hidden.
        m_PoliciesList.opacity = visibleNonFree > 0 ? 1f : 0f;

        // Height is refitted to the children on each call and then given 30 extra units below
        // them.
        component.FitChildrenVertically();
        component.height += 30;
    }

    /// <summary>
    /// Does nothing while the panel is hidden, which also delays the one-time gradient setup below
    /// to the first visible frame.
    /// </summary>
    private void LateUpdate()
    {
        if (!component.isVisible)
        {
            return;
        }

        if (DistrictManager.exists)
        {
            // All city figures below are read from this entry of the districts buffer.
            int district = 0;

            string happinessLevel = ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel(DistrictManager.instance.m_districts.m_buffer[district].m_finalHappiness));
            m_HappinessIcon.spriteName = happinessLevel;

            int childCount = (int)DistrictManager.instance.m_districts.m_buffer[district].m_childData.m_finalCount;
            int teenCount = (int)DistrictManager.instance.m_districts.m_buffer[district].m_teenData.m_finalCount;
            int youngCount = (int)DistrictManager.instance.m_districts.m_buffer[district].m_youngData.m_finalCount;
            int adultCount = (int)DistrictManager.instance.m_districts.m_buffer[district].m_adultData.m_finalCount;
            int seniorCount = (int)DistrictManager.instance.m_districts.m_buffer[district].m_seniorData.m_finalCount;

            m_ChildLegend.text = childCount.ToString();
            m_TeenLegend.text = teenCount.ToString();
            m_YoungLegend.text = youngCount.ToString();
            m_AdultLegend.text = adultCount.ToString();
            m_SeniorLegend.text = seniorCount.ToString();

            int population = (int)DistrictManager.instance.m_districts.m_buffer[district].m_populationData.m_finalCount;
            // Households and workers are shown as alive count against home or work capacity
            // through the DISTRICT_COUNTFORMAT pattern; both worker figures sum commercial,
            // industrial, office and player data.
            int households = (int)DistrictManager.instance.m_districts.m_buffer[district].m_residentialData.m_finalAliveCount;
            int totalHousing = (int)DistrictManager.instance.m_districts.m_buffer[district].m_residentialData.m_finalHomeOrWorkCount;
            int workers = (int)(DistrictManager.instance.m_districts.m_buffer[district].m_commercialData.m_finalAliveCount + DistrictManager.instance.m_districts.m_buffer[district].m_industrialData.m_finalAliveCount + DistrictManager.instance.m_districts.m_buffer[district].m_officeData.m_finalAliveCount + DistrictManager.instance.m_districts.m_buffer[district].m_playerData.m_finalAliveCount);
            int totalWork = (int)(DistrictManager.instance.m_districts.m_buffer[district].m_commercialData.m_finalHomeOrWorkCount + DistrictManager.instance.m_districts.m_buffer[district].m_industrialData.m_finalHomeOrWorkCount + DistrictManager.instance.m_districts.m_buffer[district].m_officeData.m_finalHomeOrWorkCount + DistrictManager.instance.m_districts.m_buffer[district].m_playerData.m_finalHomeOrWorkCount);
            // Tourists use the average counts of the three tourist data sets, not final counts.
            int tourists = (int)(DistrictManager.instance.m_districts.m_buffer[district].m_tourist1Data.m_averageCount + DistrictManager.instance.m_districts.m_buffer[district].m_tourist2Data.m_averageCount + DistrictManager.instance.m_districts.m_buffer[district].m_tourist3Data.m_averageCount);

            m_PopulationAmount.text = population.ToString();
            m_HouseholdsAmount.text = LocaleFormatter.FormatGeneric("DISTRICT_COUNTFORMAT", households, totalHousing);
            m_WorkersAmount.text = LocaleFormatter.FormatGeneric("DISTRICT_COUNTFORMAT", workers, totalWork);
            m_TouristsAmount.text = tourists.ToString();

            int child = GetValue(childCount, population);
            int teen = GetValue(teenCount, population);
            int young = GetValue(youngCount, population);
            int adult = GetValue(adultCount, population);
            int senior = GetValue(seniorCount, population);

            // Flooring can leave the shares short of 100, so the adult slice takes the remainder.
            // Example: population 7 split 1, 1, 2, 2, 1 gives 14, 14, 28, 28, 14, a total of 98,
            // so adult becomes 100 - 70 = 30. A total of 0 is left as is.
            int total = child + teen + young + adult + senior;
            if (total != 0 && total != 100)
            {
                adult = 100 - (child + teen + young + senior);
            }

            m_AgeChart.SetValues(new int[]
			{
				child,
				teen,
				young,
				adult,
				senior
			});

            int residential = (int)DistrictManager.instance.m_districts.m_buffer[district].m_residentialData.m_finalHomeOrWorkCount;
            int commercial = (int)DistrictManager.instance.m_districts.m_buffer[district].m_commercialData.m_finalHomeOrWorkCount;
            int industrial = (int)DistrictManager.instance.m_districts.m_buffer[district].m_industrialData.m_finalHomeOrWorkCount;
            int office = (int)DistrictManager.instance.m_districts.m_buffer[district].m_officeData.m_finalHomeOrWorkCount;

            // Zone shares use home or work capacity, not occupancy, measured against the sum of
            // the four zones.
            int totalzones = residential + commercial + industrial + office;
            int residentialPercent = GetValue(residential, totalzones);
            int commercialPercent = GetValue(commercial, totalzones);
            int industrialPercent = GetValue(industrial, totalzones);
            int officePercent = GetValue(office, totalzones);

            int allPercent = residentialPercent + commercialPercent + industrialPercent + officePercent;
            // The rounding remainder goes to the single zone that is strictly largest. Example:
            // capacities 5, 3, 1, 0 give 55, 33, 11, 0 (sum 99), so residential becomes 100 - 44 =
            // 56. If two zones tie for largest, no branch matches and the sum stays below 100.
            if (allPercent != 0 && allPercent != 100)
            {
                if (residentialPercent > commercialPercent && residentialPercent > industrialPercent && residentialPercent > officePercent)
                {
                    residentialPercent = 100 - (commercialPercent + industrialPercent + officePercent);
                }
                else if (commercialPercent > residentialPercent && commercialPercent > industrialPercent && commercialPercent > officePercent)
                {
                    commercialPercent = 100 - (residentialPercent + industrialPercent + officePercent);
                }
                else if (industrialPercent > commercialPercent && industrialPercent > residentialPercent && industrialPercent > officePercent)
                {
                    industrialPercent = 100 - (commercialPercent + residentialPercent + officePercent);
                }
                else if (officePercent > commercialPercent && officePercent > industrialPercent && officePercent > residentialPercent)
                {
                    officePercent = 100 - (commercialPercent + industrialPercent + residentialPercent);
                }
            }

            m_ZoneChart.SetValues(new int[]
			{
                residentialPercent,
                commercialPercent,
                industrialPercent,
                officePercent
            });

            {
                // Without residential capacity the age chart is hidden and the no-residents label
                // and residential overlay appear instead.
                bool hasNoResidents = DistrictManager.instance.m_districts.m_buffer[district].m_residentialData.m_finalHomeOrWorkCount == 0;
                m_NoResidents.isVisible = hasNoResidents;
                m_AgeChart.isVisible = !hasNoResidents;
                m_ResidentialNo.isVisible = hasNoResidents;
            }

            {
                var noCommercial = DistrictManager.instance.m_districts.m_buffer[district].m_commercialData.m_finalHomeOrWorkCount == 0;
                m_CommercialNo.isVisible = noCommercial;
            }

            {
                var noIndustrial = DistrictManager.instance.m_districts.m_buffer[district].m_industrialData.m_finalHomeOrWorkCount == 0;
                m_IndustrialNo.isVisible = noIndustrial;
            }

            {
                var noOffice = DistrictManager.instance.m_districts.m_buffer[district].m_officeData.m_finalHomeOrWorkCount == 0;
                m_OfficeNo.isVisible = noOffice;
            }

            {
                // The stored final level divided by 50 gives the bar value, so 120 becomes 2.4.
                // The exists flag is false when the zone has no capacity, which empties every
                // shown bar.
                float levels = (float)(DistrictManager.instance.m_districts.m_buffer[district].m_residentialData.m_finalLevel) / 50f;
                UpdateLevel(m_ResidentialLevelProgress, m_ResidentialLevels, ItemClass.Zone.ResidentialLow, levels, DistrictManager.instance.m_districts.m_buffer[district].m_residentialData.m_finalHomeOrWorkCount != 0);
            }

            {
                float levels = (float)DistrictManager.instance.m_districts.m_buffer[district].m_commercialData.m_finalLevel / 50f;
                UpdateLevel(m_CommercialLevelProgress, m_CommercialLevels, ItemClass.Zone.CommercialLow, levels, DistrictManager.instance.m_districts.m_buffer[district].m_commercialData.m_finalHomeOrWorkCount != 0);
            }

            {
                float levels = (float)DistrictManager.instance.m_districts.m_buffer[district].m_industrialData.m_finalLevel / 50f;
                UpdateLevel(m_IndustrialLevelProgress, m_IndustrialLevels, ItemClass.Zone.Industrial, levels, DistrictManager.instance.m_districts.m_buffer[district].m_industrialData.m_finalHomeOrWorkCount != 0);
            }

            {
                float levels = (float)DistrictManager.instance.m_districts.m_buffer[district].m_officeData.m_finalLevel / 50f;
                UpdateLevel(m_OfficeLevelProgress, m_OfficeLevels, ItemClass.Zone.Office, levels, DistrictManager.instance.m_districts.m_buffer[district].m_officeData.m_finalHomeOrWorkCount != 0);
            }

            // The average land value is put into the localized text together with the localized
            // currency symbol.
            m_AverageLandValue.text = StringUtils.SafeFormat(Locale.Get("DISTRICT_LANDVALUE_AVERAGE"), new object[]
			{
				DistrictManager.instance.m_districts.m_buffer[district].GetLandValue(),
				Locale.Get("MONEY_CURRENCY")
			});

            // Follows the policies unlock and is rechecked every frame.
            m_PoliciesButton.isEnabled = ToolsModifierControl.IsUnlocked(UnlockManager.Feature.Policies);

            UpdatePolicies();
        }

		// Independent of the district block: runs on every visible frame while the resource
		// manager exists.
		if (ImmaterialResourceManager.exists)
		{
			int attractivenessValue = -1;
			Singleton<ImmaterialResourceManager>.instance.CheckGlobalResource(ImmaterialResourceManager.Resource.Attractiveness, out attractivenessValue);

			int landValue;
			Singleton<ImmaterialResourceManager>.instance.CheckTotalResource(ImmaterialResourceManager.Resource.LandValue, out landValue);
			// The score is global attractiveness plus total land value.
			attractivenessValue += landValue;

			// Maps the score a to 100 * a / max(a + 200, 200), which stays below 100 for
			// non-negative scores. Example: 200 gives 20000 / 400 = 50, and 600 gives 75. A
			// negative score divides by 200, so -50 gives -25.
			attractivenessValue = 100 * attractivenessValue / Mathf.Max(attractivenessValue + 200, 200);
			m_attractivitySlider.value = attractivenessValue;
			m_attractivityLabel.text = LocaleFormatter.FormatPercentage(attractivenessValue);
		}

		// Sets the gradient material's two colors once, from the Transport info mode's negative
		// and target colors; this is reached only on a visible frame because of the early return.
		if (!m_initialized)
		{
			var image = this.Find<UITextureSprite>("AttractivenessGradient");
			image.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Transport].m_targetColor);
			image.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.Transport].m_negativeColor);
			m_initialized = true;
		}
    }
    #endregion
	
	/// <summary>
	/// Guards the one-time gradient color setup in LateUpdate.
	/// </summary>
	bool m_initialized = false;
}
