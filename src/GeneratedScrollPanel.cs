/*
 * Builds and runs a scrolling strip of asset buttons for one service panel, along with a row of
 * filter toggles and a set of option panels. Subclasses fill the strip through PopulateAssets. It
 * gathers loaded prefabs that pass the service, category and placement checks, sorts them and
 * turns each into a button through CreateButton, which reuses existing children by position after
 * RefreshPanel resets its counter. Awake builds the filter types and, when a filter panel exists,
 * one toggle per type; on the first visible show IntializeUIAssetFilters decides which toggles are
 * worth showing, and ApplyUIAssetFilter then fades items out and back in. The selection is kept as
 * a child index, saved and restored around bulldozer use and visibility changes, and Update
 * re-applies the focused state and the cost or already-built overlays every frame.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.DataBinding;

/// <summary>
/// Subclasses supply service and fill the strip through PopulateAssets; the visibility, click and
/// mouse-up handlers here are protected methods that expect to be wired to component events.
/// </summary>
public abstract class GeneratedScrollPanel : GeneratedPanel
{
    /// <summary>
    /// Template attached whenever CreateButton has no existing child at the current slot to reuse.
    /// </summary>
    private static readonly string kPlaceableItemTemplate = "PlaceableItemTemplate";

    /// <summary>
    /// Holds one button per asset; its child order is the index space used by selectedIndex,
    /// CreateButton and every filter pass.
    /// </summary>
    private UIScrollablePanel m_ScrollablePanel;
    /// <summary>
    /// Panel names on which the two building-size filters are blocked, so on these panels those
    /// filters never match any asset.
    /// </summary>
    private string[] kIndustryPanelNames = new string[]{"IndustryOilPanel", "IndustryForestryPanel", "IndustryOrePanel", "IndustryFarmingPanel"};

    /// <summary>
    /// Filter buttons in the same order as m_UIFilterTypes; the code reads both lists with the same
    /// index, so the two must stay parallel.
    /// </summary>
    private List<UIMultiStateButton> m_UIFilterButtons;
    private List<UIFilterType> m_UIFilterTypes;
    /// <summary>
    /// Assets that matched none of the usable filters when filters were set up; the "Other" filter
    /// matches exactly the objects in this list.
    /// </summary>
    private List<object> m_AssetsWithoutFilter;
    /// <summary>
    /// Set on the first visible show so the filter counting pass runs once per instance.
    /// </summary>
    private bool m_UIFilterInitialized;

    /// <summary>
    /// Named predicate over an asset object. Its group lets only one filter per group be active at
    /// a time, and its blocked-panel list switches it off on given panels.
    /// </summary>
    private class UIFilterType
    {
        public enum FilterGroup
        {
            None,
            Building,
            Tree,
            Workshop,
            Other
        }

        /// <summary>
        /// Receives a button's objectUserData; FilterApplies never passes null to it.
        /// </summary>
        public delegate bool FilterTypeMethod(object obj);

        private FilterTypeMethod m_FilterTypeMethod;

        public string m_Name;
        public FilterGroup m_filterGroup;
        /// <summary>
        /// Panel names for which FilterApplies always returns false; null means no panel is
        /// blocked.
        /// </summary>
        private string[] m_blockedPanels;

        public UIFilterType(string name, FilterTypeMethod filterTypeMethod, FilterGroup filterGroup, string[] blockedPanels = null)
        {
            m_filterGroup = filterGroup;
            m_Name = name;
            m_FilterTypeMethod = filterTypeMethod;
            m_blockedPanels = blockedPanels;
        }

        /// <summary>
        /// Returns false when panelName is in the blocked list or obj is null, and otherwise
        /// returns the predicate's result. For example, SmallBuildings asked about a 2x2 building
        /// on "IndustryOrePanel" returns false before its predicate runs.
        /// </summary>
        public bool FilterApplies(object obj, string panelName)
        {
            //First check if it filter applies to the panel that was passed.
            if(m_blockedPanels != null)
            {
                if(Array.IndexOf(m_blockedPanels, panelName) >= 0)
                {
                    return false;
                }
            }

            if(obj != null)
            {
                return m_FilterTypeMethod(obj);
            }

            return false;
        }
    }

    /// <summary>
    /// Container looked up by name in Awake; when it is absent, no filter buttons are created and
    /// filter setup is skipped.
    /// </summary>
    private UIPanel m_UIFilterPanel;

	/// <summary>
	/// Parent in which option panel templates are looked up and per-type clones are attached; when
	/// it is null, both option panel getters return null.
	/// </summary>
	public UIComponent m_OptionsBar;
	/// <summary>
	/// Atlas used for the tooltip sprite when a prefab has no tooltip atlas of its own.
	/// </summary>
	public UITextureAtlas m_DefaultInfoTooltipAtlas;
    /// <summary>
    /// Last known visibility, compared in the Start handler so that option panels are hidden only
    /// on a change from visible to hidden.
    /// </summary>
    private bool m_CachedIsVisible;

    #region OptionPanels

    private string m_Category;

	/// <summary>
	/// Index into childComponents of the focused button, or -1 for none.
	/// </summary>
	protected int m_SelectedIndex;
	/// <summary>
	/// Selection saved when the bulldozer button switches on or when a button is clicked, and
	/// restored later; -1 when nothing is saved.
	/// </summary>
	private int m_LastSelectedIndex;
	/// <summary>
	/// Next child slot that CreateButton fills; RefreshPanel resets it to 0, so a repopulation
	/// overwrites buttons from the start.
	/// </summary>
	private int m_ObjectIndex;

	/// <summary>
	/// The first eight option panels are cloned per concrete panel type by CreateOptionPanel, and
	/// the remaining six are fetched as shared instances by GetOptionPanel. Each stays null until
	/// its Show method first runs.
	/// </summary>
	private OptionPanelBase m_PathsOptionPanel;
	private OptionPanelBase m_RoadsOptionPanel;
	private OptionPanelBase m_TracksOptionPanel;
	private OptionPanelBase m_TunnelsOptionPanel;
	private OptionPanelBase m_CanalsOptionPanel;
	private OptionPanelBase m_FloodWallsOptionPanel;
	private OptionPanelBase m_QuaysOptionPanel;
	private OptionPanelBase m_PipesOptionPanel;
	private OptionPanelBase m_ZoningOptionPanel;
	private OptionPanelBase m_DistrictOptionPanel;
	private OptionPanelBase m_LandscapingOptionPanel;
	private OptionPanelBase m_DisastersOptionPanel;
	private OptionPanelBase m_CurvedPropsOptionPanel;
	private OptionPanelBase m_PowerLinesOptionPanel;

	/// <summary>
	/// Service that assets must belong to for IsServiceValid to accept them; it also prefixes the
	/// tutorial tags on cloned option panels.
	/// </summary>
	public abstract ItemClass.Service service { get; }
	/// <summary>
	/// A null or empty category makes IsCategoryValid accept every category.
	/// </summary>
	public string category {
		get { return m_Category; }
		set { m_Category = value; }
	}
    /// <summary>
    /// The scrollable panel's children in order, including any children that are not buttons;
    /// positions in this list are what selectedIndex refers to.
    /// </summary>
    public IList<UIComponent> childComponents
    {
        get
        {
            return m_ScrollablePanel.components;
        }
    }
    /// <summary>
    /// Vertical alignment that CreateButton applies last to each button, replacing the Middle value
    /// it set earlier; subclasses override this to change it.
    /// </summary>
    public virtual UIVerticalAlignment buttonsAlignment
    {
        get
        {
            return UIVerticalAlignment.Middle;
        }
    }

    /// <summary>
    /// Returns this panel type's own copy of a template from the options bar and creates it on
    /// first use. The clone is named after the template with the runtime type name in parentheses,
    /// e.g. "RoadsOptionPanel(RoadsPanel)", and later calls find it by that name instead of cloning
    /// again. Returns null when the options bar or the template is missing.
    /// </summary>
    private OptionPanelBase CreateOptionPanel(string templateName)
    {
        if (m_OptionsBar != null)
        {
            string panelTypeName = this.GetType().ToString();

            // Searching by the suffixed name gives two different subclasses separate clones, while
            // instances of the same subclass share one.
            var optionsPanel = m_OptionsBar.Find(templateName + "(" + panelTypeName + ")"); //Try to find an option panel that has already been created for this panel

            // Clone only when no copy exists for this type yet.
            if (optionsPanel == null)
            {
                var template = m_OptionsBar.Find(templateName);
                if (template != null)
                {
                    // Name and position are read from the template before cloning, so the clone
                    // can be renamed and placed where the template sits.
                    var name = template.name;
                    var location = template.relativePosition;
                    var optionPanel = (UIComponent)UnityEngine.Object.Instantiate(template);
                    optionsPanel = m_OptionsBar.AttachUIComponent(optionPanel.gameObject);
                    optionsPanel.cachedName = name + "(" + panelTypeName + ")";
                    optionsPanel.relativePosition = location;
                    // Points the clone's tutorial tag at this panel's component.
                    optionsPanel.GetComponent<TutorialUITag>().m_ParentOverride = component;

                    // Prefixing each tag with the service name keeps tutorial tags distinct
                    // between clones made for different services.
                    TutorialUITag[] allTags = optionPanel.GetComponentsInChildren<TutorialUITag>();
                    for (int i = 0; i < allTags.Length; i++)
                    {
                        allTags[i].tutorialTag = service.Name() + allTags[i].m_Tag;
                    }
                }
            }
            // Covers both the found clone and the newly created one; a missing template falls
            // through to null.
            if (optionsPanel != null)
            {
                return optionsPanel.GetComponent<OptionPanelBase>();
            }
        }
        return null;
    }

    /// <summary>
    /// Returns the shared option panel of this name without cloning, after pointing its tutorial
    /// tag at this panel's component. Whichever panel fetches it last becomes the tag's parent.
    /// </summary>
    private OptionPanelBase GetOptionPanel(string templateName)
    {
        if (m_OptionsBar != null)
        {
            UIComponent optionsPanel = m_OptionsBar.Find(templateName);
            optionsPanel.GetComponent<TutorialUITag>().m_ParentOverride = component;
            return optionsPanel.GetComponent<OptionPanelBase>();
        }
        return null;
    }

    /// <summary>
    /// The Hide methods skip any option panel that has not been created yet, since panels are
    /// created lazily.
    /// </summary>
    protected void HideAllOptionPanels()
    {
        // Called by the Start visibility handler when the panel goes from visible to hidden.
        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    /// <summary>
    /// Every Show method follows the same steps: fetch or create the panel once and cache it in its
    /// field, show it or log an error if it cannot be found, then hide the other option panels of
    /// this class. Adding a panel means adding a hide call to each Show method and to
    /// HideAllOptionPanels.
    /// </summary>
    protected void ShowPathsOptionPanel()
    {
        if (m_PathsOptionPanel == null)
        {
            // Created lazily; a null result is retried on the next call because the field stays
            // null.
            m_PathsOptionPanel = CreateOptionPanel("PathsOptionPanel");
        }
        if (m_PathsOptionPanel != null)
        {
            m_PathsOptionPanel.ShowPanel();
        }
        else
        {
            // Missing templates are only logged; the other panels are still hidden below.
            Debug.LogError("Path option panel was not found!");
        }

        // The hiding happens after the show, and each Hide method skips panels that have never
        // been created.
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    /// <summary>
    /// The null check lets this run before the panel has ever been shown.
    /// </summary>
    protected void HidePathsOptionPanel()
    {
        if (m_PathsOptionPanel != null) m_PathsOptionPanel.Hide();
    }

    protected void ShowRoadsOptionPanel()
    {
        if (m_RoadsOptionPanel == null)
        {
            m_RoadsOptionPanel = CreateOptionPanel("RoadsOptionPanel");
        }
        if (m_RoadsOptionPanel != null)
        {
            m_RoadsOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Roads option panel was not found!");
        }

        HidePathsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideRoadsOptionPanel()
    {
        if (m_RoadsOptionPanel != null) m_RoadsOptionPanel.Hide();
    }

    protected void ShowTracksOptionPanel()
    {
        if (m_TracksOptionPanel == null)
        {
            m_TracksOptionPanel = CreateOptionPanel("TracksOptionPanel");
        }
        if (m_TracksOptionPanel != null)
        {
            m_TracksOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Tracks option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideTracksOptionPanel()
    {
        if (m_TracksOptionPanel != null) m_TracksOptionPanel.Hide();
    }

    protected void ShowTunnelsOptionPanel()
    {
        if (m_TunnelsOptionPanel == null)
        {
            m_TunnelsOptionPanel = CreateOptionPanel("TunnelsOptionPanel");
        }
        if (m_TunnelsOptionPanel != null)
        {
            m_TunnelsOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Tunnels option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideTunnelsOptionPanel()
    {
        if (m_TunnelsOptionPanel != null) m_TunnelsOptionPanel.Hide();
    }

    protected void ShowCanalsOptionPanel()
    {
        if (m_CanalsOptionPanel == null)
        {
            m_CanalsOptionPanel = CreateOptionPanel("CanalsOptionPanel");
        }
        if (m_CanalsOptionPanel != null)
        {
            m_CanalsOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Canals option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideCanalsOptionPanel()
    {
        if (m_CanalsOptionPanel != null) m_CanalsOptionPanel.Hide();
    }

    protected void ShowFloodwallsOptionPanel()
    {
        if (m_FloodWallsOptionPanel == null)
        {
            m_FloodWallsOptionPanel = CreateOptionPanel("FloodWallsOptionPanel");
        }
        if (m_FloodWallsOptionPanel != null)
        {
            m_FloodWallsOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Floodwalls option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideFloodwallsOptionPanel()
    {
        if (m_FloodWallsOptionPanel != null) m_FloodWallsOptionPanel.Hide();
    }

    protected void ShowQuaysOptionPanel()
    {
        if (m_QuaysOptionPanel == null)
        {
            m_QuaysOptionPanel = CreateOptionPanel("QuaysOptionPanel");
        }
        if (m_QuaysOptionPanel != null)
        {
            m_QuaysOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Quays option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideQuaysOptionPanel()
    {
        if (m_QuaysOptionPanel != null) m_QuaysOptionPanel.Hide();
    }

    protected void ShowPipesOptionPanel()
    {
        if (m_PipesOptionPanel == null)
        {
            m_PipesOptionPanel = CreateOptionPanel("PipesOptionPanel");
        }
        if (m_PipesOptionPanel != null)
        {
            m_PipesOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Pipes option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HidePipesOptionPanel()
    {
        if (m_PipesOptionPanel != null) m_PipesOptionPanel.Hide();
    }

    /// <summary>
    /// Zoning and the panels after it come from GetOptionPanel, so every scroll panel uses the same
    /// instance rather than a per-type clone.
    /// </summary>
    protected void ShowZoningOptionPanel()
    {
        if (m_ZoningOptionPanel == null)
        {
            m_ZoningOptionPanel = GetOptionPanel("ZoningOptionPanel");
        }
        if (m_ZoningOptionPanel != null)
        {
            m_ZoningOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Zoning option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideZoningOptionPanel()
    {
        if (m_ZoningOptionPanel != null) m_ZoningOptionPanel.Hide();
    }

    protected void ShowDistrictOptionPanel()
    {
        if (m_DistrictOptionPanel == null)
        {
            m_DistrictOptionPanel = GetOptionPanel("DistrictOptionPanel");
        }
        if (m_DistrictOptionPanel != null)
        {
            m_DistrictOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("District option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideZoningOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideDistrictOptionPanel()
    {
        if (m_DistrictOptionPanel != null) m_DistrictOptionPanel.Hide();
    }

    protected void ShowLandscapingOptionPanel()
    {
        if (m_LandscapingOptionPanel == null)
        {
            m_LandscapingOptionPanel = GetOptionPanel("LandscapingOptionPanel");
        }
        if (m_LandscapingOptionPanel != null)
        {
            m_LandscapingOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Landscaping option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideDisastersOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideLandscapingOptionPanel()
    {
        if (m_LandscapingOptionPanel != null) m_LandscapingOptionPanel.Hide();
    }

    protected void ShowDisastersOptionPanel()
    {
        if (m_DisastersOptionPanel == null)
        {
            m_DisastersOptionPanel = GetOptionPanel("DisastersOptionPanel");
        }
        if (m_DisastersOptionPanel != null)
        {
            m_DisastersOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Disasters option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideLandscapingOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideCurvedPropsOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideDisastersOptionPanel()
    {
        if (m_DisastersOptionPanel != null) m_DisastersOptionPanel.Hide();
    }

    protected void ShowCurvedPropsOptionPanel()
    {
        if (m_CurvedPropsOptionPanel == null)
        {
            m_CurvedPropsOptionPanel = GetOptionPanel("CurvedPropsOptionPanel");
        }
        if (m_CurvedPropsOptionPanel != null)
        {
            m_CurvedPropsOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Curved Props option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HidePowerLinesOptionPanel();
    }

    protected void HideCurvedPropsOptionPanel()
    {
        if (m_CurvedPropsOptionPanel != null) m_CurvedPropsOptionPanel.Hide();
    }

    protected void ShowPowerLinesOptionPanel()
    {
        if (m_PowerLinesOptionPanel == null)
        {
            m_PowerLinesOptionPanel = GetOptionPanel("PowerLinesOptionPanel");
        }
        if (m_PowerLinesOptionPanel != null)
        {
            m_PowerLinesOptionPanel.ShowPanel();
        }
        else
        {
            Debug.LogError("Power Lines option panel was not found!");
        }

        HidePathsOptionPanel();
        HideRoadsOptionPanel();
        HideTracksOptionPanel();
        HideTunnelsOptionPanel();
        HideCanalsOptionPanel();
        HideFloodwallsOptionPanel();
        HideQuaysOptionPanel();
        HidePipesOptionPanel();
        HideLandscapingOptionPanel();
        HideDisastersOptionPanel();
        HideZoningOptionPanel();
        HideDistrictOptionPanel();
        HideLandscapingOptionPanel();
        HideCurvedPropsOptionPanel();
    }

    protected void HidePowerLinesOptionPanel()
    {
        if (m_PowerLinesOptionPanel != null) m_PowerLinesOptionPanel.Hide();
    }

    #endregion

	/// <summary>
	/// Setting the current value does nothing; any other value goes through SelectByIndex, which
	/// clamps it and refocuses the buttons.
	/// </summary>
	public int selectedIndex
	{
		get
		{
			return m_SelectedIndex;
		}
		set
		{
			if (value != m_SelectedIndex)
				SelectByIndex (value);
		}
	}

    /// <summary>
    /// Resets the reuse counter after cleaning, so the next PopulateAssets writes into child slot 0
    /// onward.
    /// </summary>
    public override void RefreshPanel()
    {
        CleanPanel();
        m_ObjectIndex = 0;
    }

	/// <summary>
	/// Hides the component, sets up scrolling, hooks the bulldozer button, builds the filter types
	/// and, when a filter panel exists, creates one button per type with separators between groups.
	/// </summary>
	protected override void Awake()
	{
		base.Awake();
		component.Hide();

		m_ScrollablePanel = GetComponentInChildren<UIScrollablePanel>();
        // The wheel step and the horizontal scrollbar increment use the same amount, so both move
        // the list by the same distance.
        m_ScrollablePanel.scrollWheelAmount = 109;

        if (m_ScrollablePanel.horizontalScrollbar != null)
        {
            m_ScrollablePanel.horizontalScrollbar.stepSize = 1f;
            m_ScrollablePanel.horizontalScrollbar.incrementAmount = 109f;
        }

        // When the bulldozer button's state index becomes 1, the current selection is saved and
        // cleared. When it goes back to 0, the saved selection is restored and the saved value is
        // reset to -1. Any other index is ignored.
        ToolsModifierControl.bulldozerButton.eventActiveStateIndexChanged += delegate(UIComponent c, int idx) {
			if (idx == 1) {
				m_LastSelectedIndex = selectedIndex;
				selectedIndex = -1;
			} else if (idx == 0) {
				selectedIndex = m_LastSelectedIndex;
				m_LastSelectedIndex = -1;
			}
		};

        m_UIFilterPanel = Find<UIPanel>("FilterPanel");
        m_UIFilterButtons = new List<UIMultiStateButton>();
        m_AssetsWithoutFilter = new List<object>();

        // The order here fixes the button order, which groups sit next to each other for
        // separators, and the index used in every mask. "Other" must stay last because
        // IntializeUIAssetFilters sets its visibility through the final array slot.
        m_UIFilterTypes = new List<UIFilterType>();
        m_UIFilterTypes.Add(new UIFilterType("SmallBuildings", (obj) =>
        {
            BuildingInfo bInfo = obj as BuildingInfo;
            if (bInfo == null)
            {
                return false;
            }
            // Footprint in cells. A 4x4 building gives 16 and counts as small, while a 4x5 gives
            // 20 and counts as big, so the two filters split buildings with no overlap.
            int spaceOfBuilding = (bInfo.m_cellWidth * bInfo.m_cellLength);
            return spaceOfBuilding <= 16;
        }, UIFilterType.FilterGroup.Building, kIndustryPanelNames));

        m_UIFilterTypes.Add(new UIFilterType("BigBuildings", (obj) =>
        {
            BuildingInfo bInfo = obj as BuildingInfo;
            if (bInfo == null)
            {
                return false;
            }
            int spaceOfBuilding = (bInfo.m_cellWidth * bInfo.m_cellLength);
            return spaceOfBuilding > 16;
        }, UIFilterType.FilterGroup.Building, kIndustryPanelNames));

        m_UIFilterTypes.Add(new UIFilterType("PezBuildings", (obj) =>
        {
            BuildingInfo bInfo = obj as BuildingInfo;
            if (bInfo == null)
            {
                return false;
            }
            // Matches buildings whose required-content mask includes the ParksDLC bit.
            return (bInfo.m_dlcRequired & SteamHelper.DLC_BitMask.ParksDLC) != 0;
        }, UIFilterType.FilterGroup.Building));

        m_UIFilterTypes.Add(new UIFilterType("IndustryMainAndAuxiliary", (obj) =>
        {
            BuildingInfo bInfo = obj as BuildingInfo;
            if (bInfo == null)
            {
                return false;
            }

            // Either a main industry AI or an auxiliary AI makes a building match.
            MainIndustryBuildingAI mAI = bInfo.m_buildingAI as MainIndustryBuildingAI;
            //This is an industry facility
            if (mAI != null)
            {
                return true;
            }

            AuxiliaryBuildingAI aAI = bInfo.m_buildingAI as AuxiliaryBuildingAI;
            //This is an industry facility that is a member in an industry complex
            if (aAI != null)
            {
                return true;
            }
            return false;
        }, UIFilterType.FilterGroup.Building));

        m_UIFilterTypes.Add(new UIFilterType("ExtractorBuildings", (obj) =>
        {
            BuildingInfo bInfo = obj as BuildingInfo;
            if (bInfo == null)
            {
                return false;
            }
            // Like the processing and storage filters, this matches on the runtime type of the
            // building's AI.
            ExtractingFacilityAI extractorAI = bInfo.m_buildingAI as ExtractingFacilityAI;
            return extractorAI != null;
        }, UIFilterType.FilterGroup.Building));

        m_UIFilterTypes.Add(new UIFilterType("ProcessingBuildings", (obj) =>
        {
            BuildingInfo bInfo = obj as BuildingInfo;
            if (bInfo == null)
            {
                return false;
            }
            ProcessingFacilityAI processorAI = bInfo.m_buildingAI as ProcessingFacilityAI;
            return processorAI != null;
        }, UIFilterType.FilterGroup.Building));

        m_UIFilterTypes.Add(new UIFilterType("StorageBuildings", (obj) =>
        {
            BuildingInfo bInfo = obj as BuildingInfo;
            if (bInfo == null)
            {
                return false;
            }
            WarehouseAI storageAI = bInfo.m_buildingAI as WarehouseAI;
            return storageAI != null;
        }, UIFilterType.FilterGroup.Building));

        m_UIFilterTypes.Add(new UIFilterType("NetPrefabs", (obj) =>
        {
            // Exact type comparison, so subclasses of NetInfo do not match; obj is not null here
            // because FilterApplies checks first.
            return obj.GetType()==typeof(NetInfo);
        }, UIFilterType.FilterGroup.Building));

        m_UIFilterTypes.Add(new UIFilterType("Props", (obj) =>
        {
            // Exact type comparison as well.
            return obj.GetType() == typeof(PropInfo);
        }, UIFilterType.FilterGroup.Building));

        m_UIFilterTypes.Add(new UIFilterType("TreesSmall", (obj) =>
        {
            TreeInfo tInfo = obj as TreeInfo;
            if (tInfo == null)
            {
                return false;
            }
            // Height times the sum of the minimum and maximum scale. A height of 8 with scales 0.8
            // and 1.2 gives 8 * 2.0 = 16, which falls in TreesSmall; a height of 12 with the same
            // scales gives 24, which is medium; anything above 30 is large.
            float tWidth = tInfo.m_generatedInfo.m_size.y * (tInfo.m_minScale + tInfo.m_maxScale);
            return tWidth <= 16;
        }, UIFilterType.FilterGroup.Tree));

        m_UIFilterTypes.Add(new UIFilterType("TreesMedium", (obj) =>
        {
            TreeInfo tInfo = obj as TreeInfo;
            if (tInfo == null)
            {
                return false;
            }
            float tWidth = tInfo.m_generatedInfo.m_size.y * (tInfo.m_minScale + tInfo.m_maxScale);
            return tWidth > 16 && tWidth <= 30;
        }, UIFilterType.FilterGroup.Tree));

        m_UIFilterTypes.Add(new UIFilterType("TreesLarge", (obj) =>
        {
            TreeInfo tInfo = obj as TreeInfo;
            if (tInfo == null)
            {
                return false;
            }
            float tWidth = tInfo.m_generatedInfo.m_size.y * (tInfo.m_minScale + tInfo.m_maxScale);
            return tWidth > 30;
        }, UIFilterType.FilterGroup.Tree));

        m_UIFilterTypes.Add(new UIFilterType("BuiltinItems", (obj) =>
        {
            PrefabInfo info = obj as PrefabInfo;
            if (info == null)
            {
                return false;
            }
            // Inverse of m_isCustomContent; objects that are not prefabs match neither this filter
            // nor WorkshopItems.
            return info.m_isCustomContent ? false : true;
        }, UIFilterType.FilterGroup.Workshop));

        m_UIFilterTypes.Add(new UIFilterType("WorkshopItems", (obj) =>
        {
            PrefabInfo info = obj as PrefabInfo;
            if (info == null)
            {
                return false;
            }
            return info.m_isCustomContent;
        }, UIFilterType.FilterGroup.Workshop));

        m_UIFilterTypes.Add(new UIFilterType("Other", (obj) =>
        {
            // Reads the list filled by IntializeUIAssetFilters, so it matches nothing before the
            // first show.
            return m_AssetsWithoutFilter.Contains(obj);
        }, UIFilterType.FilterGroup.Other));

        //Create filter buttons
        if (m_UIFilterPanel != null)
        {
            // With the fifteen types above, this creates fifteen buttons and three separators:
            // after Props, after TreesLarge and after WorkshopItems, where the group changes.
            for (int i = 0; i < m_UIFilterTypes.Count; i++)
            {
                UIMultiStateButton filterButton = m_UIFilterPanel.AttachUIComponent(UITemplateManager.GetAsGameObject("FilterButtonTemplate")) as UIMultiStateButton;
                m_UIFilterButtons.Add(filterButton);
                // The button carries its filter type, so OnUIFilterButtonStateChanged can recover
                // the group from the sender.
                filterButton.objectUserData = m_UIFilterTypes[i];
                filterButton.activeStateIndex = 0;
                filterButton.eventActiveStateIndexChanged += OnUIFilterButtonStateChanged;
                // OnLocaleChanged rebuilds this tooltip when the language changes.
                filterButton.tooltip = Locale.Get(LocaleID.UIFILTER, m_UIFilterTypes[i].m_Name);

                // Sprite names come from the filter name: state 0 uses the plain names, and state
                // 1 (active) uses the Focused variants.
                string sprite = "UIFilter" + m_UIFilterTypes[i].m_Name; ;
                filterButton.foregroundSprites[0].normal = sprite;
                filterButton.foregroundSprites[0].hovered = sprite + "Hovered";
                filterButton.foregroundSprites[0].pressed = sprite + "Pressed";

                filterButton.foregroundSprites[1].normal = sprite + "Focused";
                filterButton.foregroundSprites[1].hovered = sprite + "FocusedHovered";
                filterButton.foregroundSprites[1].pressed = sprite + "FocusedPressed";

                // Each button is named after its group; IntializeUIAssetFilters compares these
                // names to decide which separator belongs to which group.
                filterButton.name = m_UIFilterTypes[i].m_filterGroup.ToString();

                // A separator is added only between buttons, never after the last one, and only
                // when the group changes or the current group is None.
                if (i + 1 < m_UIFilterTypes.Count)
                {
                    if (m_UIFilterTypes[i].m_filterGroup == UIFilterType.FilterGroup.None || m_UIFilterTypes[i].m_filterGroup != m_UIFilterTypes[i + 1].m_filterGroup)
                    {
                        m_UIFilterPanel.AttachUIComponent(UITemplateManager.GetAsGameObject("FilterButtonSeparatorTemplate"));
                    }
                }
            }
            // Sizes the filter panel to the buttons and separators just attached.
            m_UIFilterPanel.FitChildrenHorizontally();
        }
    }

    protected override void OnEnable()
    {
        base.OnEnable();
        // The handler is added on enable and removed on disable, so tooltips are retranslated only
        // while the component is enabled.
        LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    protected override void OnDisable()
    {
        base.OnDisable();
        LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(OnLocaleChanged);
    }

    /// <summary>
    /// Walks all filter panel children but advances j only on filter buttons, so separators are
    /// skipped and j stays aligned with m_UIFilterTypes.
    /// </summary>
    private void OnLocaleChanged()
    {
        //Retranslate Filter buttons
        if (m_UIFilterPanel != null)
        {
            for (int i = 0, j = 0; i < m_UIFilterPanel.components.Count; i++)
            {
                UIMultiStateButton uiButton = m_UIFilterPanel.components[i] as UIMultiStateButton;
                if (uiButton != null)
                {
                    uiButton.tooltip = Locale.Get(LocaleID.UIFILTER, m_UIFilterTypes[j].m_Name);
                    j++;
                }
            }
        }
    }

    /// <summary>
    /// One entry per filter type, in m_UIFilterTypes order. The panel name passed is this
    /// component's name, which is what the blocked-panel lists are matched against.
    /// </summary>
    private bool[] GetFilterMask(object obj)
    {
        bool[] filterMask = new bool[m_UIFilterTypes.Count];
        for (int i = 0; i < m_UIFilterTypes.Count; i++)
        {
            filterMask[i] = m_UIFilterTypes[i].FilterApplies(obj, component.name);
        }
        return filterMask;
    }

    /// <summary>
    /// Keeps at most one active button per group and keeps "Other" exclusive of every other group,
    /// then reapplies the filter. For example, turning on TreesMedium while TreesSmall and
    /// WorkshopItems are on turns TreesSmall off, leaves WorkshopItems on, and turns Other off if
    /// it was on.
    /// </summary>
    private void OnUIFilterButtonStateChanged(UIComponent component, int value)
    {
        UIMultiStateButton comp = component as UIMultiStateButton;
        UIFilterType uiFilter = component.objectUserData as UIFilterType;

        //Deactivate everything in the group if the status of a button is changed.
        for (int i = 0; i < m_UIFilterButtons.Count; i++)
        {
            // The sender itself is skipped, so its new state is kept.
            if (m_UIFilterTypes[i].m_filterGroup == uiFilter.m_filterGroup)
            {
                if (m_UIFilterButtons[i] != comp)
                {
                    if(m_UIFilterButtons[i].activeStateIndex == 1)
                    {
                        // The handler is detached while the state is reset, so the programmatic
                        // change does not re-enter this method; it is attached again right after.
                        m_UIFilterButtons[i].eventActiveStateIndexChanged -= OnUIFilterButtonStateChanged;
                        m_UIFilterButtons[i].activeStateIndex = 0; //Set to default state.
                        m_UIFilterButtons[i].eventActiveStateIndexChanged += OnUIFilterButtonStateChanged;
                    }
                }
            }
        }

        //Activating 'Other' category so none of the other filters are active
        if (uiFilter.m_filterGroup == UIFilterType.FilterGroup.Other)
        {
            // Choosing Other resets every active button outside the Other group.
            for (int i = 0; i < m_UIFilterButtons.Count; i++)
            {
                if (m_UIFilterTypes[i].m_filterGroup != UIFilterType.FilterGroup.Other)
                {
                    if (m_UIFilterButtons[i].activeStateIndex == 1)
                    {
                        m_UIFilterButtons[i].eventActiveStateIndexChanged -= OnUIFilterButtonStateChanged;
                        m_UIFilterButtons[i].activeStateIndex = 0; //Set to default state.
                        m_UIFilterButtons[i].eventActiveStateIndexChanged += OnUIFilterButtonStateChanged;
                    }
                }
            }
        }
        else
        {
            // Choosing any other filter resets an active Other button.
            for (int i = 0; i < m_UIFilterButtons.Count; i++)
            {
                if (m_UIFilterTypes[i].m_filterGroup == UIFilterType.FilterGroup.Other)
                {
                    if (m_UIFilterButtons[i].activeStateIndex == 1)
                    {
                        m_UIFilterButtons[i].eventActiveStateIndexChanged -= OnUIFilterButtonStateChanged;
                        m_UIFilterButtons[i].activeStateIndex = 0; //Set to default state.
                        m_UIFilterButtons[i].eventActiveStateIndexChanged += OnUIFilterButtonStateChanged;
                    }
                }
            }
        }

        // Runs for both activation and deactivation, since the button that changed may have been
        // switched off.
        ApplyUIAssetFilter();
    }

    /// <summary>
    /// Decides which filter buttons are worth showing for the assets now in the strip, fills the
    /// Other list, hides separators after groups with no visible button, then applies the filter.
    /// It runs only on the first visible show, so assets added later are not recounted.
    /// </summary>
    private void IntializeUIAssetFilters()
    {
        //Determine which assets are available once the panel is shown for the first time.
        m_AssetsWithoutFilter.Clear();
        // Counts, for each filter type, how many asset buttons it matches.
        int[] categoryCounters = new int[m_UIFilterTypes.Count];

        foreach (var c in m_ScrollablePanel.components)
        {
            UIButton item = c as UIButton;
            if (item != null && item.objectUserData != null)
            {
                bool[] fm = GetFilterMask(item.objectUserData);
                for (int i = 0; i < categoryCounters.Length; i++)
                {
                    if(fm[i])
                        categoryCounters[i]++;
                }
            }
        }

        //Categories which are enabled (the number of filtered assets in these categories
        //must be greater than zero and lower than the total asset count minus one)
        int useableCategoryCount = 0;
        bool[] useableCategory = new bool[m_UIFilterTypes.Count];
        for (int i = 0; i < categoryCounters.Length; i++)
        {
            // A filter is usable only if it matches at least one item and fewer than the child
            // count minus one. With 10 children, a filter matching 8 is usable, while one matching
            // 9 or 10 is not.
            if(categoryCounters[i] > 0 && categoryCounters[i] < m_ScrollablePanel.components.Count -1)
            {
                useableCategory[i] = true;
                useableCategoryCount++;
            }
            else
            {
                useableCategory[i] = false;
            }
        }

        //Iterate over all components and see if any of the "Other" assets is in no category which 
        //is considered to be active anyway. Assets which pass this test will go into the "Other" category.
        foreach (var c in m_ScrollablePanel.components)
        {
            UIButton item = c as UIButton;
            if (item != null && item.objectUserData != null)
            {
                // An item goes to the Other list only when no usable filter matches it; unusable
                // filters do not count.
                bool filtered = false;
                for (int i = 0; i < categoryCounters.Length; i++)
                {
                    if (useableCategory[i] && m_UIFilterTypes[i].FilterApplies(item.objectUserData, component.name))
                    {
                        filtered = true;
                        break;
                    }
                }

                if (!filtered)
                {
                    m_AssetsWithoutFilter.Add(item.objectUserData);
                }
            }
        }

        //Activate "Other" filter category if there are items not assigned to any category
        useableCategory[useableCategory.Length - 1] = m_AssetsWithoutFilter.Count > 0;
        // Other counts as usable only when it has at least one item; the line above sets its slot
        // through the last index, which relies on Other being the last type.
        if(m_AssetsWithoutFilter.Count > 0)
        {
            useableCategoryCount++;
        }

        //Only one category -> disable filtering 
        if (useableCategoryCount < 2)
        {
            // With fewer than two usable categories, every filter button is hidden, since one
            // category alone would not split the list.
            for (int i = 0; i < categoryCounters.Length; i++)
            {
                useableCategory[i] = false;
            }
        }

        //Iterate over the filter buttons again and set visibility according to the categories enabled
        for (int i = 0, j = 0, k = 0; i < m_UIFilterPanel.components.Count; i++)
        {
            // i walks all filter panel children, and j counts buttons only, so useableCategory[j]
            // refers to this button's type.
            UIMultiStateButton uiButton = m_UIFilterPanel.components[i] as UIMultiStateButton;
            if (uiButton != null)
            {
                uiButton.isVisible = useableCategory[j];

                // When the child after this button is a separator panel, the separator stays
                // visible if any button of the same group, searching backwards from this one, is
                // visible.
                if (i < m_UIFilterPanel.components.Count - 1)
                {
                    UIPanel spacer = m_UIFilterPanel.components[i + 1] as UIPanel;
                    if (spacer != null)
                    {
                        bool isVisible = false;
                        string name = uiButton.name;

                        // Walks back until a button of another group is reached; because a group's
                        // buttons are adjacent, this covers the whole group ending here. If
                        // TreesLarge is hidden but TreesSmall is visible, the separator after
                        // TreesLarge stays shown.
                        for (k = i; k >= 0; k--)
                        {
                            UIMultiStateButton toCheck = m_UIFilterPanel.components[k] as UIMultiStateButton;
                            if (toCheck != null)
                            {
                                if (toCheck.name != name)
                                {
                                    break;
                                }
                                if (toCheck.name == name && toCheck.isVisible)
                                {
                                    isVisible = true;
                                    break;
                                }
                            }
                        }
                        spacer.isVisible = isVisible;
                    }
                }
                j++;
            }
        }

        // Applies any buttons that are already active, using the new button visibility.
        ApplyUIAssetFilter();
    }

    /// <summary>
    /// Hiding runs before showing so the two fades do not overlap.
    /// </summary>
    private void ApplyUIAssetFilter()
    {
        //The animation looks better if the asssets are shown after an delay
        bool elementsHidden = HideAssetsThatShouldBeHidden();
        // Invoke finds the method by its string name, so renaming ShowAssetsThatShouldBeShown
        // breaks this call. The 0.2 second delay matches the fade-out length, so new items fade in
        // only after removed ones finish; with nothing hidden they appear at once.
        Invoke("ShowAssetsThatShouldBeShown", elementsHidden ? 0.2f : 0f);
    }

    /// <summary>
    /// Starts a 0.2 second fade from opacity 1 to 0 for each visible item that no longer passes the
    /// filter, and reports whether any fade was started.
    /// </summary>
    private bool HideAssetsThatShouldBeHidden()
    {
        bool elementsHidden = false;
        foreach (var c in m_ScrollablePanel.components)
        {
            UIButton item = c as UIButton;
            if (item != null && item.objectUserData != null)
            {
                bool visible = ShouldAssetBeVisible(item.objectUserData);
                // Items that are already hidden, or that still pass, are left alone.
                if (!visible && item.isVisible)
                {
                    elementsHidden = true;
                    ValueAnimator.Animate((System.Action<float>)delegate(float val)
                    {
                        if (item != null)
                        {
                            item.opacity = val;
                        }
                    }, new AnimatedFloat(visible ? 0f : 1f, visible ? 1f : 0f, 0.2f), delegate
                    {
                        // The item stays visible while it fades and is hidden only when the
                        // animation finishes.
                        item.isVisible = visible;
                    });
                }
            }
        }
        return elementsHidden;
    }

    /// <summary>
    /// Makes each hidden item that now passes the filter visible at opacity 0 and fades it up to 1
    /// over 0.2 seconds.
    /// </summary>
    private void ShowAssetsThatShouldBeShown()
    {
        foreach (var c in m_ScrollablePanel.components)
        {
            UIButton item = c as UIButton;
            if (item != null && item.objectUserData != null)
            {
                bool visible = ShouldAssetBeVisible(item.objectUserData);
                if (visible && !item.isVisible)
                {
                    // Made visible before the fade starts so the opacity change can be seen.
                    item.isVisible = true;
                    ValueAnimator.Animate((System.Action<float>)delegate(float val)
                    {
                        if (item != null)
                        {
                            item.opacity = val;
                        }
                    }, new AnimatedFloat(visible ? 0f : 1f, visible ? 1f : 0f, 0.2f), delegate
                    {
                        item.isVisible = visible;
                    });
                }
            }
        }
    }

    /// <summary>
    /// An asset is hidden when any shown, active filter button does not match it. Since only one
    /// button per group can be active, active groups combine with AND, and hidden buttons are
    /// ignored even if their state index is 1. It reads m_UIFilterButtons by type index, so it
    /// depends on the buttons made in Awake.
    /// </summary>
    private bool ShouldAssetBeVisible(object obj)
    {
        bool[] fm = GetFilterMask(obj);
        for(int i = 0; i < m_UIFilterTypes.Count; i++)
        {
            if (m_UIFilterButtons[i].isVisible && m_UIFilterButtons[i].activeStateIndex == 1 && !fm[i])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Clears the prefab on the building and net tools; used when a restored selection points at a
    /// disabled button.
    /// </summary>
    private void ResetTools()
	{
		BuildingTool buildingTool;

		buildingTool = ToolsModifierControl.GetTool<BuildingTool>();
		if (buildingTool != null)
			buildingTool.m_prefab = null;

		NetTool netTool;

		netTool = ToolsModifierControl.GetTool<NetTool>();
		if (netTool != null)
			netTool.Prefab = null;
	}

	/// <summary>
	/// Clamps the index to the range -1 to Count-1 before storing it: with 5 children, 9 becomes 4
	/// and -7 becomes -1. When the clamped value equals the current index, nothing is refocused.
	/// Children that are not buttons are skipped but still take an index position.
	/// </summary>
	private void SelectByIndex(int value)
	{
		value = Mathf.Max(Mathf.Min(value, childComponents.Count - 1), -1);
		if (value == m_SelectedIndex)
			return;
		m_SelectedIndex = value;
        for (int i = 0; i < childComponents.Count; ++i)
        {
            UIButton component = childComponents[i] as UIButton;
            if (component == null)
				continue;
			if (i == value)
				component.state = UIButton.ButtonState.Focused;
			else
				component.state = UIButton.ButtonState.Normal;
		}
	}

	/// <summary>
	/// Puts built-in items before custom ones (false sorts before true), then orders by ascending
	/// m_UIPriority, then by localized title only when both are custom. Two built-in items with
	/// equal priority compare as equal.
	/// </summary>
	protected int ItemsGenericSort(PrefabInfo a, PrefabInfo b)
	{
		int bCustom = a.m_isCustomContent.CompareTo(b.m_isCustomContent);
		if (bCustom == 0)
		{
			bCustom = a.m_UIPriority.CompareTo(b.m_UIPriority);
			if (bCustom == 0 && a.m_isCustomContent && b.m_isCustomContent)
			{
				bCustom = a.GetLocalizedTitle().CompareTo(b.GetLocalizedTitle());
			}
		}
		return bCustom;
	}

	/// <summary>
	/// Like ItemsGenericSort, but with a type rank before priority: within the same custom flag,
	/// NetInfo comes first, then TransportInfo, then BuildingInfo. Pairs of the same type, or of
	/// types not listed, fall through to priority and title.
	/// </summary>
	protected int ItemsTypeSort(PrefabInfo a, PrefabInfo b)
	{
		int bCustom = a.m_isCustomContent.CompareTo(b.m_isCustomContent);
		if (bCustom == 0)
		{
			if (a is BuildingInfo && b is NetInfo)
			{
				return 1;
			}
			if (a is BuildingInfo && b is TransportInfo)
			{
				return 1;
			}
			if (a is TransportInfo && b is BuildingInfo)
			{
				return -1;
			}
			if (a is TransportInfo && b is NetInfo)
			{
				return 1;
			}
			if (a is NetInfo && b is TransportInfo)
			{
				return -1;
			}
			if (a is NetInfo && b is BuildingInfo)
			{
				return -1;
			}
			bCustom = a.m_UIPriority.CompareTo(b.m_UIPriority);
			if (bCustom == 0 && a.m_isCustomContent && b.m_isCustomContent)
            {
                bCustom = a.GetLocalizedTitle().CompareTo(b.GetLocalizedTitle());
            }
        }
        return bCustom;
    }

	/// <summary>
	/// Type rank within the same custom flag, as the return values give it: BuildingInfo before
	/// NetInfo and TransportInfo, and NetInfo before TransportInfo. Everything else falls through
	/// to priority and title.
	/// </summary>
	protected int ItemsTypeReverseSort(PrefabInfo a, PrefabInfo b)
	{
		int bCustom = a.m_isCustomContent.CompareTo(b.m_isCustomContent);
		if (bCustom == 0)
		{
			if (a is BuildingInfo && b is NetInfo)
			{
				return -1;
			}
			if (a is BuildingInfo && b is TransportInfo)
			{
				return -1;
			}
			if (a is TransportInfo && b is BuildingInfo)
			{
				return 1;
			}
			if (a is TransportInfo && b is NetInfo)
			{
				return 1;
			}
			if (a is NetInfo && b is TransportInfo)
			{
				return -1;
			}
			if (a is NetInfo && b is BuildingInfo)
			{
				return 1;
			}
			bCustom = a.m_UIPriority.CompareTo(b.m_UIPriority);
			if (bCustom == 0 && a.m_isCustomContent && b.m_isCustomContent)
			{
				bCustom = a.GetLocalizedTitle().CompareTo(b.GetLocalizedTitle());
			}
		}
		return bCustom;
	}

	/// <summary>
	/// On show it sets up the filters once, calls OnShow, restores the saved selection if the
	/// bulldozer is the current tool, clamps the index and clicks the selected button again. On
	/// hide it calls OnHide and switches to the default tool unless bulldozing.
	/// </summary>
	protected void OnVisibilityChanged(UIComponent comp, bool isVisible)
	{
        if (component.isVisibleSelf)
        {
            if (isVisible)
            {
                if (!m_UIFilterInitialized)
                {
                    if (m_UIFilterPanel != null)
                    {
                        IntializeUIAssetFilters();
                    }
                    // Marked as set up even without a filter panel, so the check is not repeated.
                    m_UIFilterInitialized = true;
                }

                OnShow();
                if (!m_IsRefreshing && ToolsModifierControl.toolController != null
                    && ToolsModifierControl.toolController.CurrentTool == ToolsModifierControl.GetTool<BulldozeTool>())
                {
                    // Restores the selection saved when the bulldozer button switched on.
                    selectedIndex = m_LastSelectedIndex;
                }

                // The child list may have shrunk since the index was stored.
                if (selectedIndex >= childComponents.Count)
                {
                    selectedIndex = childComponents.Count - 1;
                }

                if (selectedIndex >= 0 && childComponents.Count > 0)
                {
                    // A disabled selected button cannot be used, so the selection and the tool
                    // prefabs are cleared; otherwise the simulated click runs the normal click
                    // path for that button again.
                    if (!childComponents[selectedIndex].isEnabled)
                    {
                        selectedIndex = -1;
                        ResetTools();
                    }
                    else
                    {
                        childComponents[selectedIndex].SimulateClick();
                    }
                }
            }
            else
            {
                OnHide();
                // The bulldozer tool is left active and any other tool is replaced by the default
                // tool; this is skipped during a refresh so repopulating does not reset the tool.
                if (!m_IsRefreshing && ToolsModifierControl.toolController != null
                    && ToolsModifierControl.toolController.CurrentTool != ToolsModifierControl.GetTool<BulldozeTool>())
                {
                    ToolsModifierControl.SetTool<DefaultTool>();
                }
            }
        }
    }

	/// <summary>
	/// Removes focus from a clicked asset button; the focused look comes from the button state set
	/// by SelectByIndex and ShowSelectedIndex.
	/// </summary>
	protected void OnMouseUp(UIComponent comp, UIMouseEventParameter p)
	{
		if (childComponents.Contains (p.source))
			p.source.Unfocus ();
	}

	/// <summary>
	/// Hooks for subclasses: OnShow and OnHide run from OnVisibilityChanged, and OnButtonClicked
	/// runs from OnClick before the selection changes.
	/// </summary>
	protected virtual void OnShow() { }
	protected virtual void OnHide() { }
	protected virtual void OnButtonClicked(UIComponent comp) { }

	/// <summary>
	/// Handles clicks on direct children of the scrollable panel only and uses the button's zOrder
	/// as its index, so zOrder must match the child position.
	/// </summary>
	protected virtual void OnClick(UIComponent comp, UIMouseEventParameter p)
	{
		UIButton uIButton = p.source as UIButton;

		if (uIButton != null && uIButton.parent == m_ScrollablePanel)
		{
			int zOrder = uIButton.zOrder;
			// Saved so the selection can be restored after bulldozing or on the next show.
			m_LastSelectedIndex = zOrder;
			OnButtonClicked (uIButton);
			SelectByIndex (zOrder);
		}
	}

	/// <summary>
	/// Applies the Focused state to the selected button every frame, which undoes the Unfocus in
	/// OnMouseUp and any other state change.
	/// </summary>
	private void ShowSelectedIndex()
	{
		if (this.selectedIndex >= 0 && this.selectedIndex <= childComponents.Count -1)
		{
			UIButton uIButton = childComponents[this.selectedIndex] as UIButton;
			if (uIButton != null)
			{
				uIButton.state = UIButton.ButtonState.Focused;
			}
		}
	}

	/// <summary>
	/// Falls back to the scrollable panel's atlas, and to "ThumbnailBuildingDefault" when the
	/// thumbnail is empty or not in that atlas. Index -1 leaves the button's z-order as it is.
	/// </summary>
	protected virtual UIButton SpawnEntry(string name, string tooltip, string thumbnail, UITextureAtlas atlas, UIComponent tooltipBox, bool enabled)
	{
		if (atlas == null)
		{
			atlas = m_ScrollablePanel.atlas;
		}
		if (string.IsNullOrEmpty(thumbnail) || atlas[thumbnail] == null)
		{
			thumbnail = "ThumbnailBuildingDefault";
		}
		return CreateButton(name, tooltip, thumbnail, -1, atlas, tooltipBox, enabled);
	}

	/// <summary>
	/// These short overloads pass no atlas, so the button keeps whatever atlas the template or a
	/// previous use gave it.
	/// </summary>
	protected UIButton CreateButton(string name, string tooltip, string baseIconName, int index)
	{
		return CreateButton(name, tooltip, baseIconName, index, null, null, true);
	}

	protected UIButton CreateButton(string name, string tooltip, string baseIconName, int index, UIComponent tooltipBox)
	{
		return CreateButton(name, tooltip, baseIconName, index, null, tooltipBox, true);
	}

	/// <summary>
	/// Reuses the child at m_ObjectIndex when one exists and otherwise attaches a new template,
	/// then sets every visual and tooltip property again so leftovers from a previous population do
	/// not carry over. Each call advances m_ObjectIndex by one, so buttons are filled in call
	/// order.
	/// </summary>
	protected UIButton CreateButton(string name, string tooltip, string baseIconName, int index, UITextureAtlas atlas, UIComponent tooltipBox, bool enabled)
	{
		UIButton button;

		// Existing children are reused by position, so the cast assumes that slot holds a button.
		if (m_ScrollablePanel.childCount > m_ObjectIndex)
        {
			button = m_ScrollablePanel.components[m_ObjectIndex] as UIButton;
        }
		else
        {
            var template = UITemplateManager.GetAsGameObject(kPlaceableItemTemplate);
            button = m_ScrollablePanel.AttachUIComponent(template) as UIButton;
        }
        // The tutorial tag takes the asset name.
        button.gameObject.GetComponent<TutorialUITag>().tutorialTag = name;

        button.text = string.Empty;
		button.name = name;
		button.tooltipAnchor = UITooltipAnchor.Anchored;
		button.tabStrip = true;
		button.horizontalAlignment = UIHorizontalAlignment.Center;
		button.verticalAlignment = UIVerticalAlignment.Middle;
		button.pivot = UIPivotPoint.TopCenter;
		if (atlas != null)
        {
            button.atlas = atlas;
        }
        if (index != -1)
        {
            button.zOrder = index;
        }
		// Replaces the Middle alignment set above with the subclass's choice.
		button.verticalAlignment = buttonsAlignment;
		button.foregroundSpriteMode = UIForegroundSpriteMode.Fill;
		button.normalFgSprite = baseIconName;
		// Each state's sprite name is the base icon name plus a suffix: "Foo" gives "FooFocused",
		// "FooHovered", "FooPressed" and "FooDisabled".
		button.focusedFgSprite = baseIconName + "Focused";
		button.hoveredFgSprite = baseIconName + "Hovered";
		button.pressedFgSprite = baseIconName + "Pressed";
		button.disabledFgSprite = baseIconName + "Disabled";

		// The first child is the overlay sprite that UpdateNoMoneyOrAlreadyPlacedNotification
		// shows; it starts hidden.
		UIComponent firstChild = button.childCount > 0 ? button.components[0] : null;
		if (firstChild != null)
        {
            firstChild.isVisible = false;
        }
		// Disabled buttons keep their overlay hidden in the per-frame update.
		button.isEnabled = enabled;
		button.tooltip = tooltip;
		button.tooltipBox = tooltipBox;
		// Groups the buttons under this panel's component.
		button.group = component;
		m_ObjectIndex++;
		return button;
	}

	/// <summary>
	/// Runs every frame while the component is enabled.
	/// </summary>
	private void Update()
	{
		ShowSelectedIndex();
		UpdateNoMoneyOrAlreadyPlacedNotification();
	}

	/// <summary>
	/// For each child that carries a prefab or landscaping info and has an overlay sprite as its
	/// first child, shows "already built" when the prefab cannot be built, and otherwise shows a
	/// no-money sprite when peeking for the cost returns a different amount. Disabled buttons
	/// always hide the overlay.
	/// </summary>
	private void UpdateNoMoneyOrAlreadyPlacedNotification()
	{
		// Skipped while the economy manager is absent or the strip is hidden.
		if (!EconomyManager.exists || !m_ScrollablePanel.isVisible)
			return;
		
		var children = m_ScrollablePanel.components;
		for (int i = 0; i < m_ScrollablePanel.childCount; ++i)
		{
			var component = children[i];

			// Update buildings
			PrefabInfo info = component.objectUserData as PrefabInfo;
			if (info != null && component.childCount > 0)
			{
				UISprite sprite = component.components[0] as UISprite;
				if (sprite != null)
				{
					if (component.isEnabled)
					{
						// CanBeBuilt returning false takes priority over the cost check.
						bool buildingAlreadyBuilt = !info.CanBeBuilt();

						if (buildingAlreadyBuilt)
						{
							sprite.spriteName = "ThumbnailBuildingAlreadyBuilt";
							sprite.isVisible = true;
						}
						else
						{
							sprite.spriteName = "ThumbnailBuildingNoMoney";
							int constructionCost = info.GetConstructionCost();
							// The overlay shows when the peeked construction amount is not the
							// full cost.
							sprite.isVisible = ((EconomyManager.instance.PeekResource(EconomyManager.Resource.Construction, constructionCost)) != constructionCost);
						}
					}
					else
					{
						sprite.isVisible = false;
					}
				}
			}

			// Update Landscaping
			LandscapingPanel.LandscapingInfo landscapingInfo = component.objectUserData as LandscapingPanel.LandscapingInfo;
			if (landscapingInfo != null && component.childCount > 0)
			{
				UISprite sprite = component.components[0] as UISprite;
				if (sprite != null)
				{
					if (component.isEnabled)
					{
						sprite.spriteName = "ThumbnailBuildingNoMoney";
						int landscapingCost = landscapingInfo.m_DirtPrice;
						// Landscaping items check m_DirtPrice against the landscaping resource
						// instead.
						sprite.isVisible = ((EconomyManager.instance.PeekResource(EconomyManager.Resource.Landscaping, landscapingCost)) != landscapingCost);
					}
					else
					{
						sprite.isVisible = false;
					}
				}
			}
		}
    }

    /// <summary>
    /// Stores the current visibility as the baseline for the Start handler.
    /// </summary>
    protected void CacheVisibility()
    {
        m_CachedIsVisible = component.isVisible;
    }

    protected virtual void OnHideOptionBars()
    {
    }

    /// <summary>
    /// Takes the starting visibility first so the handler can detect a change from visible to
    /// hidden; on that change, subclasses hide their option bars and then all of this class's
    /// option panels are hidden.
    /// </summary>
    protected virtual void Start()
    {
        CacheVisibility();
        component.eventVisibilityChanged += delegate (UIComponent sender, bool visible)
        {
            if (m_CachedIsVisible && !visible)
            {
                OnHideOptionBars();
                HideAllOptionPanels();
            }
            m_CachedIsVisible = visible;
        };
    }

    /// <summary>
    /// Accepts only manually placed nets that are available in the current tool mode; the mode
    /// check is skipped when no ToolManager exists.
    /// </summary>
    protected virtual bool IsPlacementRelevant(NetInfo info)
    {
        bool relevant = true;

        if (ToolManager.exists)
        {
            // Each check is combined with &=, so one failing check makes the result false.
            relevant &= info.m_availableIn.IsFlagSet(ToolManager.instance.m_properties.m_mode);
        }

        relevant &= info.m_placementStyle == ItemClass.Placement.Manual;

        return relevant;
    }

    protected virtual bool IsPlacementRelevant(BuildingInfo info)
    {
        bool relevant = true;

        if (ToolManager.exists)
        {
            relevant &= info.m_availableIn.IsFlagSet(ToolManager.instance.m_properties.m_mode);
        }

        relevant &= info.m_placementStyle == ItemClass.Placement.Manual;

        return relevant;
    }

    /// <summary>
    /// Transport infos use m_pathVisibility as their mode flags instead of m_availableIn.
    /// </summary>
    protected virtual bool IsPlacementRelevant(TransportInfo info)
    {
        bool relevant = true;

        if (ToolManager.exists)
        {
            relevant &= info.m_pathVisibility.IsFlagSet(ToolManager.instance.m_properties.m_mode);
        }

        relevant &= info.m_placementStyle == ItemClass.Placement.Manual;

        return relevant;
    }

    protected virtual bool IsPlacementRelevant(TreeInfo info)
    {
        bool relevant = true;

        if (ToolManager.exists)
        {
            relevant &= info.m_availableIn.IsFlagSet(ToolManager.instance.m_properties.m_mode);
        }

        relevant &= info.m_placementStyle == ItemClass.Placement.Manual;

        return relevant;
    }

    protected virtual bool IsPlacementRelevant(PropInfo info)
    {
        bool relevant = true;

        if (ToolManager.exists)
        {
            relevant &= info.m_availableIn.IsFlagSet(ToolManager.instance.m_properties.m_mode);
        }

        relevant &= info.m_placementStyle == ItemClass.Placement.Manual;

        return relevant;
    }

    /// <summary>
    /// No mode check here: a disaster counts when its AI can self-trigger and it is placed
    /// manually.
    /// </summary>
    protected virtual bool IsPlacementRelevant(DisasterInfo info)
    {
        bool relevant = info.m_disasterAI.CanSelfTrigger();
        relevant &= info.m_placementStyle == ItemClass.Placement.Manual;
        return relevant;
    }

    /// <summary>
    /// When ignore is true the check is skipped; otherwise an empty m_Category accepts everything,
    /// and any other value must match the info's category exactly.
    /// </summary>
    protected virtual bool IsCategoryValid(PrefabInfo info, bool ignore)
    {
        if (ignore)
        {
            return true;
        }
        return string.IsNullOrEmpty(m_Category) || m_Category == info.category;
    }

    /// <summary>
    /// The typed overloads cast to PrefabInfo so the base check runs, which lets a subclass
    /// override one asset type without affecting the others.
    /// </summary>
    protected virtual bool IsCategoryValid(BuildingInfo info, bool ignore)
    {
        return IsCategoryValid(info as PrefabInfo, ignore);
    }

    protected virtual bool IsCategoryValid(NetInfo info, bool ignore)
    {
        return IsCategoryValid(info as PrefabInfo, ignore);
    }

    protected virtual bool IsCategoryValid(PropInfo info, bool ignore)
    {
        return IsCategoryValid(info as PrefabInfo, ignore);
    }

    protected virtual bool IsCategoryValid(TreeInfo info, bool ignore)
    {
        return IsCategoryValid(info as PrefabInfo, ignore);
    }

    protected virtual bool IsCategoryValid(TransportInfo info, bool ignore)
    {
        return IsCategoryValid(info as PrefabInfo, ignore);
    }

    protected virtual bool IsCategoryValid(DisasterInfo info, bool ignore)
    {
        return IsCategoryValid(info as PrefabInfo, ignore);
    }

    /// <summary>
    /// Exact match against this panel's service.
    /// </summary>
    protected virtual bool IsServiceValid(PrefabInfo info)
    {
        return info.GetService() == service;
    }

    /// <summary>
    /// Buildings also pass when their AI reports a wonder and their service is not None, so wonders
    /// appear on panels of other services.
    /// </summary>
    protected virtual bool IsServiceValid(BuildingInfo info)
    {
        var infoService = info.GetService();
        return IsServiceValid(info as PrefabInfo) || (info.m_buildingAI.IsWonder() && infoService != ItemClass.Service.None);
    }

    protected virtual bool IsServiceValid(NetInfo info)
    {
        return IsServiceValid(info as PrefabInfo);
    }

    protected virtual bool IsServiceValid(PropInfo info)
    {
        return IsServiceValid(info as PrefabInfo);
    }

    protected virtual bool IsServiceValid(TreeInfo info)
    {
        return IsServiceValid(info as PrefabInfo);
    }

    protected virtual bool IsServiceValid(TransportInfo info)
    {
        return IsServiceValid(info as PrefabInfo);
    }

    protected virtual bool IsServiceValid(DisasterInfo info)
    {
        return IsServiceValid(info as PrefabInfo);
    }

    #region RedirectionHandling
    /// <summary>
    /// Bit flags that CollectAssets tests one at a time; All is 127, the sum of the seven bits from
    /// 1 to 64.
    /// </summary>
    [Flags]
    public enum AssetFilter
    {
        Net = 1 << 0,
        Building = 1 << 1,
        Transport = 1 << 2,
        Tree = 1 << 3,
        Wonder = 1 << 4,
        Prop = 1 << 5,
        Disaster = 1 << 6,
        All = 127
    }

    /// <summary>
    /// With both Building and Wonder set, every building passes; with only Wonder, only wonders
    /// pass; with only Building, only non-wonders pass.
    /// </summary>
    private bool FilterWonders(AssetFilter filter, BuildingInfo info)
    {
        const AssetFilter flags = AssetFilter.Building | AssetFilter.Wonder;

        if (filter.IsFlagSet(flags))
        {
            return true;
        }

        if (filter.IsFlagSet(AssetFilter.Wonder))
        {
            return info.m_buildingAI.IsWonder();
        }

        if (filter.IsFlagSet(AssetFilter.Building))
        {
            return !info.m_buildingAI.IsWonder();
        }

        return false;
    }
    /// <summary>
    /// Gathers loaded prefabs of each kind whose flag is set and keeps those that pass the null,
    /// service, category and placement checks; buildings must also pass FilterWonders. The combined
    /// list is then sorted, and the pooled list goes to the caller, which disposes it.
    /// </summary>
    private PoolList<PrefabInfo> CollectAssets(AssetFilter filter, Comparison<PrefabInfo> comparison, bool ignoreCategories)
    {
        PoolList<PrefabInfo> poolList = PoolList<PrefabInfo>.Obtain();

        if (filter.IsFlagSet(AssetFilter.Net))
        {
            for (uint index = 0U; index < PrefabCollection<NetInfo>.LoadedCount(); ++index)
            {
                NetInfo loaded = PrefabCollection<NetInfo>.GetLoaded(index);
                if (loaded != null && IsServiceValid(loaded) && IsCategoryValid(loaded, ignoreCategories) && IsPlacementRelevant(loaded))
                {
                    poolList.Add(loaded);
                }
            }
        }
        // Either flag opens the building loop; FilterWonders then decides which buildings pass.
        if (filter.IsFlagSet(AssetFilter.Building) || filter.IsFlagSet(AssetFilter.Wonder))
        {
            for (uint index = 0U; index < PrefabCollection<BuildingInfo>.LoadedCount(); ++index)
            {
                BuildingInfo loaded = PrefabCollection<BuildingInfo>.GetLoaded(index);
                if (loaded != null && FilterWonders(filter, loaded) && IsServiceValid(loaded) && IsCategoryValid(loaded, ignoreCategories) && IsPlacementRelevant(loaded))
                {
                    poolList.Add(loaded);
                }
            }
        }
        if (filter.IsFlagSet(AssetFilter.Transport))
        {
            for (uint index = 0U; index < PrefabCollection<TransportInfo>.LoadedCount(); ++index)
            {
                TransportInfo loaded = PrefabCollection<TransportInfo>.GetLoaded(index);
                if (loaded != null && IsServiceValid(loaded) && IsCategoryValid(loaded, ignoreCategories) && IsPlacementRelevant(loaded))
                {
                    poolList.Add(loaded);
                }
            }
        }
        if (filter.IsFlagSet(AssetFilter.Tree))
        {
            for (uint index = 0U; index < PrefabCollection<TreeInfo>.LoadedCount(); ++index)
            {
                TreeInfo loaded = PrefabCollection<TreeInfo>.GetLoaded(index);
                if (loaded != null && IsServiceValid(loaded) && IsCategoryValid(loaded, ignoreCategories) && IsPlacementRelevant(loaded))
                {
                    poolList.Add(loaded);
                }
            }
        }
        if (filter.IsFlagSet(AssetFilter.Prop))
        {
            for (uint index = 0U; index < PrefabCollection<PropInfo>.LoadedCount(); ++index)
            {
                PropInfo loaded = PrefabCollection<PropInfo>.GetLoaded(index);
                if (loaded != null && IsServiceValid(loaded) && IsCategoryValid(loaded, ignoreCategories) && IsPlacementRelevant(loaded))
                {
                    poolList.Add(loaded);
                }
            }
        }
        if (filter.IsFlagSet(AssetFilter.Disaster))
        {
            for (uint index = 0U; index < PrefabCollection<DisasterInfo>.LoadedCount(); ++index)
            {
                DisasterInfo loaded = PrefabCollection<DisasterInfo>.GetLoaded(index);
                if (loaded != null && IsServiceValid(loaded) && IsCategoryValid(loaded, ignoreCategories) && IsPlacementRelevant(loaded))
                {
                    poolList.Add(loaded);
                }
            }
        }

        // One sort over all kinds together, so the comparison decides how kinds are mixed in the
        // strip.
        poolList.Sort(comparison);
        return poolList;
    }

    /// <summary>
    /// Picks the tooltip box by the hash of the localized tooltip and enables the button only when
    /// its unlock milestone is reached. The button carries the prefab in objectUserData for the
    /// filters, overlays, tooltips and GetInfo.
    /// </summary>
    private void CreateAssetItem(PrefabInfo info)
    {
        string localizedTooltip = info.GetLocalizedTooltip();
        int hashCode = TooltipHelper.GetHashCode(localizedTooltip);
        UIComponent tooltipBox = GetTooltipBox(hashCode);
        UIButton uiButton = SpawnEntry(info.name, localizedTooltip, info.m_Thumbnail, info.m_Atlas, tooltipBox, ToolsModifierControl.IsUnlocked(info.GetUnlockMilestone()));
        uiButton.objectUserData = info;
    }

    /// <summary>
    /// Default: every kind, grouped by type through ItemsTypeSort.
    /// </summary>
    public void PopulateAssets()
    {
        PopulateAssets(AssetFilter.All, ItemsTypeSort);
    }
    /// <summary>
    /// The filter-only overload sorts with ItemsGenericSort and respects categories.
    /// </summary>
    public void PopulateAssets(AssetFilter filter)
    {
        PopulateAssets(filter, ItemsGenericSort, false);
    }

    public void PopulateAssets(AssetFilter filter, Comparison<PrefabInfo> comparison)
    {
        PopulateAssets(filter, comparison, false);
    }
    /// <summary>
    /// The using block returns the pooled list once the buttons have been created.
    /// </summary>
    public void PopulateAssets(AssetFilter filter, Comparison<PrefabInfo> comparison, bool ignoreCategories)
    {
        using (PoolList<PrefabInfo> createdAssets = CollectAssets(filter, comparison, ignoreCategories))
        {
            for (int i = 0; i < createdAssets.Count; i++)
            {
                CreateAssetItem(createdAssets[i]);
            }
        }
    }

    /// <summary>
    /// Sets the tooltip box sprite to the prefab's tooltip atlas or the default atlas, and to its
    /// tooltip thumbnail when that thumbnail exists in the chosen atlas, else
    /// "ThumbnailBuildingDefault". Buttons without a prefab only get the default atlas.
    /// </summary>
    public virtual void OnTooltipEnter(UIComponent comp, UIMouseEventParameter p)
    {
        UIButton uiButton = p.source as UIButton;
        if (uiButton != null)
        {
            PrefabInfo prefabInfo = uiButton.objectUserData as PrefabInfo;
            if (prefabInfo != null)
            {
                UISprite uiSprite = uiButton.tooltipBox.Find<UISprite>("Sprite");
                if (prefabInfo.m_InfoTooltipAtlas != null)
                {
                    uiSprite.atlas = prefabInfo.m_InfoTooltipAtlas;
                }
                else
                {
                    uiSprite.atlas = m_DefaultInfoTooltipAtlas;
                }
                // The thumbnail is checked against the atlas chosen just above, not against the
                // prefab's atlas.
                if (!string.IsNullOrEmpty(prefabInfo.m_InfoTooltipThumbnail) && uiSprite.atlas[prefabInfo.m_InfoTooltipThumbnail] != null)
                {
                    uiSprite.spriteName = prefabInfo.m_InfoTooltipThumbnail;
                }
                else
                {
                    uiSprite.spriteName = "ThumbnailBuildingDefault";
                }
            }
            else
            {
                UISprite uiSprite = uiButton.tooltipBox.Find<UISprite>("Sprite");
                if (uiSprite != null)
                {
                    uiSprite.atlas = m_DefaultInfoTooltipAtlas;
                }
            }
        }
    }

    /// <summary>
    /// While the tooltip box is visible, replaces the unlock placeholders in the tooltip with
    /// current progress for the prefab's milestone and refreshes it, so the numbers stay current
    /// while hovering. The Locked and LockedInfo placeholders both receive lockedText.
    /// </summary>
    public virtual void OnTooltipHover(UIComponent comp, UIMouseEventParameter p)
    {
        UIButton uiButton = p.source as UIButton;
        if (uiButton != null)
        {
            PrefabInfo prefabInfo = uiButton.objectUserData as PrefabInfo;
            if (prefabInfo != null && uiButton.tooltipBox.isVisible)
            {
                string lockedMessage;
                string currentValue;
                string targetValue;
                string progressText;
                string lockedText;
                ToolsModifierControl.GetUnlockingInfo(prefabInfo.GetUnlockMilestone(), out lockedMessage, out currentValue, out targetValue, out progressText, out lockedText);
                // The array holds pairs: each placeholder followed by its replacement value.
                uiButton.tooltip = TooltipHelper.Replace(uiButton.tooltip, new string[]{
                        LocaleFormatter.Locked, lockedText,
                        LocaleFormatter.LockedInfo, lockedText,
                        LocaleFormatter.UnlockPopulationProgressText, progressText,
                        LocaleFormatter.UnlockPopulationCurrent, currentValue,
                        LocaleFormatter.UnlockPopulationTarget, targetValue,
                        LocaleFormatter.UnlockDesc, lockedMessage
                });
                uiButton.RefreshTooltip();
            }
        }
    }
    #endregion

    /// <summary>
    /// For each child that carries a prefab, shows its badge using the first icon returned for the
    /// prefab's required-content mask; when no icon is returned, the badge is left as it was.
    /// </summary>
    protected void RefreshDLCBadges()
    {
        foreach (var item in childComponents)
        {
            PrefabInfo info;
            if (GetInfo(item, out info))
            {
                var DLCBadgePanel = item.Find<UIPanel>("DLCBadge");
                var icons = DLCIconUtils.GetIcons(info.m_dlcRequired, 1);
                if (icons.Count > 0)
                {
                    DLCBadgePanel.backgroundSprite = icons[0];
                    DLCBadgePanel.Show();
                }
            }
        }
    }

    /// <summary>
    /// Returns true with the prefab when objectUserData is a PrefabInfo; otherwise sets info to
    /// null and returns false.
    /// </summary>
    protected bool GetInfo(UIComponent comp, out PrefabInfo info)
    {
        var userData = comp.objectUserData;
        
        var prefabInfo = userData as PrefabInfo;
        if (prefabInfo != null)
        {
            info = prefabInfo;
            return true;
        }

        info = null;
        return false;
    }
}
