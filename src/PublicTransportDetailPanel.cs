/*
 * Keeps a tabbed list of public transport lines, with one row container per transport type, in
 * step with the transport manager and sorted by the column the player picks. When the level loads,
 * and in Update whenever the manager's line count changes, RefreshLines walks the line slots,
 * reuses or creates a row per line in its type's container, and destroys surplus rows. It then
 * sets m_LinesUpdated, so the next Update reapplies the last sort. Sorting uses
 * m_LastSortCriterion and the shared m_InvertList flag, and it acts only on the container of the
 * selected tab. The shared toggle-all checkbox keeps one remembered state per tab in
 * m_ToggleAllState, which OnTabChanged restores without firing its handler.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using System;
using System.Collections.Generic;
using UnityEngine;


/// <summary>
/// A panel component that finds its child controls by name in Awake and is driven by Unity's Awake,
/// OnEnable, OnDisable and Update callbacks plus events from the tab strip, header buttons, loading
/// manager and locale manager.
/// </summary>
public class PublicTransportDetailPanel: OverviewPanelBase
{
    /// <summary>
    /// The selected index of this strip decides which tab's "Container" every sort and the
    /// toggle-all checkbox act on, and which count the line count label shows.
    /// </summary>
    private UITabstrip m_Strip;
    /// <summary>
    /// Each container holds one row per line of its transport type. RefreshLines fills them in line
    /// slot order, so a row's position is only meaningful until the next sort or refresh.
    /// </summary>
    private UIComponent m_BusLinesContainer;
    private UIComponent m_TramLinesContainer;
    private UIComponent m_MetroLinesContainer;
    private UIComponent m_TrainLinesContainer;
    private UIComponent m_FerryLinesContainer;
    private UIComponent m_BlimpLinesContainer;
    private UIComponent m_MonorailLinesContainer;
    private UIComponent m_WalkingToursContainer;
    private UIComponent m_SightseeingBusLinesContainer;
    /// <summary>
    /// One checkbox is shared by all tabs, and its per-tab value lives in m_ToggleAllState.
    /// </summary>
    private UICheckBox m_ToggleAll;
    private UILabel m_LineCount;
    /// <summary>
    /// This is the header button that sorts by vehicles; OnTabChanged hides it on tab 8.
    /// </summary>
    private UIButton m_VehiclesLabel;
    /// <summary>
    /// The manager's line count when it was last seen. It starts at 0, so once m_Ready is set, the
    /// first Update that sees a nonzero count refreshes.
    /// </summary>
    private int m_LastLineCount;
    /// <summary>
    /// This is set only in OnLevelLoaded, which keeps Update from reading the transport manager's
    /// count before a level exists.
    /// </summary>
    private bool m_Ready;
    /// <summary>
    /// RefreshLines raises this flag and Update clears it. Any refresh therefore leads, one frame
    /// later, to a resort by the remembered criterion.
    /// </summary>
    private bool m_LinesUpdated;
    /// <summary>
    /// Holds one entry per tab of m_Strip and is indexed by tab index; it is sized in Awake from
    /// the strip's tab count.
    /// </summary>
    private bool[] m_ToggleAllState;
    /// <summary>
    /// One direction flag shared by all criteria. It flips only when the same header is clicked
    /// twice in a row, so switching to another column keeps the current direction.
    /// </summary>
    private bool m_InvertList;
    /// <summary>
    /// These hold the number of rows used in each container by the last RefreshLines. They are
    /// passed to RefreshLineCount in the fixed order bus, tram, metro, train, ferry, blimp,
    /// monorail, walking tours, sightseeing bus.
    /// </summary>
    private int m_BusCount;
    private int m_TramCount;
    private int m_MetroCount;
    private int m_TrainCount;
    private int m_FerryCount;
    private int m_BlimpCount;
    private int m_MonorailCount;
    private int m_WalkingToursCount;
    private int m_SightseeingBusCount;


    /// <summary>
    /// Update reapplies this sort after a refresh, and DEFAULT means no sort. A sort records its
    /// criterion only when the selected container is not empty.
    /// </summary>
    private LineSortCriterion m_LastSortCriterion;
    private enum LineSortCriterion
    {
        DEFAULT = 0,
        NAME = 1,
        STOP = 2,
        VEHICLE = 3,
        PASSENGER = 4,
        DAY = 5,
        NIGHT = 6,
        DAYANDNIGHT = 7,
        COLOR = 8
    }

    /// <summary>
    /// The template name given to UITemplateManager.Get whenever a container needs a new row.
    /// </summary>
    private static readonly string kLineTemplate = "LineTemplate";

    public PublicTransportDetailPanel()
    {

    }
    #region Unity Lifecycle
    /// <summary>
    /// Moves the panel's UI component relative to its parent.
    /// </summary>
    public void SetPosition(Vector3 position)
    {
        component.relativePosition = position;
    }

    /// <summary>
    /// Looks up every control by child name, so renaming a child in the panel layout breaks these
    /// lookups. It also wires the tab, checkbox and header events before the first tab is selected.
    /// </summary>
    private void Awake()
    {
        m_LineCount = Find<UILabel>("LabelLineCount");

        m_BusLinesContainer = Find("BusDetail").Find("Container");
        m_TramLinesContainer = Find("TramDetail").Find("Container");
        m_MetroLinesContainer = Find("MetroDetail").Find("Container");
        m_TrainLinesContainer = Find("TrainDetail").Find("Container");
        m_FerryLinesContainer = Find("FerryDetail").Find("Container");
        m_BlimpLinesContainer = Find("BlimpDetail").Find("Container");
        m_MonorailLinesContainer = Find("MonorailDetail").Find("Container");
        m_WalkingToursContainer = Find("WalkingToursDetail").Find("Container");
        m_SightseeingBusLinesContainer = Find("SightseeingBusDetail").Find("Container");

        m_Strip = Find<UITabstrip>("Tabstrip");
        // The array's length comes from the tab strip, so it matches whatever tab count the layout
        // defines.
        m_ToggleAllState = new bool[m_Strip.tabCount];
        m_VehiclesLabel = Find<UIButton>("VehiclesTitle");
        m_Strip.eventSelectedIndexChanged += OnTabChanged;

        m_ToggleAll = Find<UICheckBox>("ToggleAll");
        m_ToggleAll.eventCheckChanged += CheckChangedFunction;
        // Every tab starts with the checkbox's initial checked state as its remembered toggle-all
        // value.
        for (int i = 0; i < m_ToggleAllState.Length; i++)
        {
            m_ToggleAllState[i] = m_ToggleAll.isChecked;
        }

        // Each header button is bound to its On*Sort handler, and clicking a header again reverses
        // that column's order.
        Find<UIButton>("ColorTitle").eventClick += (c, r) => {
            OnColorSort();
        };

        Find<UIButton>("NameTitle").eventClick += (c,r) => {
            OnNameSort();
        };

        Find<UIButton>("StopsTitle").eventClick += (c, r) =>
        {
            OnStopSort();
        };

        // This is the same child as m_VehiclesLabel, looked up again by name.
        Find<UIButton>("VehiclesTitle").eventClick += (c, r) =>
        {
            OnVehicleSort();
        };

        Find<UIButton>("PassengersTitle").eventClick += (c, r) =>
        {
            OnPassengerSort();
        };

        Find<UIButton>("DayButton").eventClick += (c, r) =>
        {
            OnDaySort();
        };

        Find<UIButton>("NightButton").eventClick += (c, r) =>
        {
            OnNightSort();
        };

        Find<UIButton>("DayNightButton").eventClick += (c, r) =>
        {
            OnDayAndNightSort();
        };

        // The tab change handler is subscribed above, so any change event this selection raises
        // already reaches OnTabChanged.
        SetActiveTab(0);
        // With DEFAULT, Update does not resort until a header is clicked or OnLevelLoaded sorts by
        // name.
        m_LastSortCriterion = LineSortCriterion.DEFAULT;
    }

    /// <summary>
    /// Adapts the checkbox event signature to OnChangeVisibleAll and passes the new checked state
    /// through.
    /// </summary>
    private void CheckChangedFunction(UIComponent c, bool r)
    {
        OnChangeVisibleAll(r);
    }

    /// <summary>
    /// On the first click the list sorts in the current direction; a second click on the same
    /// header flips m_InvertList before sorting. The flip happens even if the selected container
    /// turns out to be empty.
    /// </summary>
    private void OnColorSort()
    {
        if (m_LastSortCriterion == LineSortCriterion.COLOR)
        {
            m_InvertList = !m_InvertList;
        }

        SortByColor();

    }

    /// <summary>
    /// Sorts the rows of the selected tab in place, then invalidates the container so it redraws in
    /// the new order. Other tabs keep their row order. An empty container leaves the recorded
    /// criterion unchanged.
    /// </summary>
    private void SortByColor()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, CompareColor, CompareColorInverse);
            m_LastSortCriterion = LineSortCriterion.COLOR;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// Follows the same toggle-then-sort pattern as OnColorSort, here for the day column.
    /// </summary>
    private void OnDaySort()
    {
        if (m_LastSortCriterion == LineSortCriterion.DAY)
        {
            m_InvertList = !m_InvertList;
        }

        SortByDay();

    }

    /// <summary>
    /// The day comparer groups rows by the day flag first and breaks ties by passenger count.
    /// </summary>
    private void SortByDay()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, CompareDay, CompareDayInverse);
            m_LastSortCriterion = LineSortCriterion.DAY;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// Follows the same toggle-then-sort pattern, here for the night column.
    /// </summary>
    private void OnNightSort()
    {
        if (m_LastSortCriterion == LineSortCriterion.NIGHT)
        {
            m_InvertList = !m_InvertList;
        }

        SortByNight();

    }

    /// <summary>
    /// The night comparer groups rows by the night flag first and breaks ties by passenger count.
    /// </summary>
    private void SortByNight()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, CompareNight, CompareNightInverse);
            m_LastSortCriterion = LineSortCriterion.NIGHT;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// Follows the same toggle-then-sort pattern, here for the day-and-night column.
    /// </summary>
    private void OnDayAndNightSort()
    {
        if (m_LastSortCriterion == LineSortCriterion.DAYANDNIGHT)
        {
            m_InvertList = !m_InvertList;
        }

        SortByDayAndNight();

    }

    /// <summary>
    /// Groups rows by the combined day-and-night flag and breaks ties by passenger count.
    /// </summary>
    private void SortByDayAndNight()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, CompareDayAndNight, CompareDayAndNightInverse);
            m_LastSortCriterion = LineSortCriterion.DAYANDNIGHT;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// A repeated click on the name header reverses alphabetical order. OnLevelLoaded also sorts by
    /// name without toggling.
    /// </summary>
    private void OnNameSort()
    {
        if (m_LastSortCriterion == LineSortCriterion.NAME)
        {
            m_InvertList = !m_InvertList;
        }
        
        SortByNames();
    }

    /// <summary>
    /// OnLevelLoaded calls this directly, so a loaded level starts name-sorted whenever the first
    /// tab has rows.
    /// </summary>
    private void SortByNames()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, CompareNames, CompareNamesInverse);
            m_LastSortCriterion = LineSortCriterion.NAME;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// A repeated click on the stops header flips the order.
    /// </summary>
    private void OnStopSort()
    {
        if (m_LastSortCriterion == LineSortCriterion.STOP)
        {
            m_InvertList = !m_InvertList;
        }

        SortByStops();
    }

    /// <summary>
    /// Stop counts are compared through their text with NaturalCompare rather than as integers.
    /// </summary>
    private void SortByStops()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, CompareStops, CompareStopsInverse);
            m_LastSortCriterion = LineSortCriterion.STOP;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// A repeated click on the vehicles header flips the order.
    /// </summary>
    private void OnVehicleSort()
    {
        if (m_LastSortCriterion == LineSortCriterion.VEHICLE)
        {
            m_InvertList = !m_InvertList;
        }

        SortByVehicles();
    }

    /// <summary>
    /// Vehicle counts are compared through their text with NaturalCompare.
    /// </summary>
    private void SortByVehicles()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, CompareVehicles, CompareVehiclesInverse);
            m_LastSortCriterion = LineSortCriterion.VEHICLE;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// A repeated click on the passengers header flips the order.
    /// </summary>
    private void OnPassengerSort()
    {
        if (m_LastSortCriterion == LineSortCriterion.PASSENGER)
        {
            m_InvertList = !m_InvertList;
        }

        SortByPassengers();
    }

    /// <summary>
    /// Unlike stops and vehicles, passengers sort by the integer count passengerCountsInt.
    /// </summary>
    private void SortByPassengers()
    {
        var listView = m_Strip.tabContainer.components[m_Strip.selectedIndex].Find("Container");
        if (listView.components.Count > 0)
        {
            QuicksortOrInverseQuicksort(listView.components, ComparePassengers, ComparePassengersInverse);
            m_LastSortCriterion = LineSortCriterion.PASSENGER;
            listView.Invalidate();
        }
    }

    /// <summary>
    /// Sets every row's "LineVisible" checkbox on the selected tab to the given value and remembers
    /// that value for the tab. It then refreshes all containers so the counts and rows reflect the
    /// change.
    /// </summary>
    private void OnChangeVisibleAll(bool visible)
    {
        var selectedTabIndex = m_Strip.selectedIndex;
        // The guard skips the work when no tab is selected (index -1) or the index lies outside
        // the tab pages.
        if (selectedTabIndex > -1 && selectedTabIndex < m_Strip.tabContainer.components.Count)
        {
            m_ToggleAllState[selectedTabIndex] = visible;
            var listContainer = m_Strip.tabContainer.components[selectedTabIndex].Find("Container");
            if (listContainer != null)
            {
                for (var childIndex = 0; childIndex < listContainer.components.Count; childIndex++)
                {
                    UIComponent child = listContainer.components[childIndex];
                    // Null entries are skipped. Each non-null row is expected to have a
                    // "LineVisible" child checkbox.
                    if (child != null)
                    {
                        var toggle = child.Find<UICheckBox>("LineVisible");
                        toggle.isChecked = visible;
                    }
                }
            }

            // This refresh raises m_LinesUpdated, so the current sort is reapplied on the next
            // Update.
            RefreshLines();
        }
    }

    /// <summary>
    /// Descending order comes from the swapped-argument comparer, not from reversing the list after
    /// an ascending sort.
    /// </summary>
    private void QuicksortOrInverseQuicksort(IList<UIComponent> elements, Comparison<UIComponent> comp, Comparison<UIComponent> compInverse)
    {
        if (m_InvertList)
        {
            Quicksort(elements, compInverse);
        }
        else
        {
            Quicksort(elements, comp);
        }
    }

    /// <summary>
    /// Subscribes to the level loaded and locale changed events while the panel is enabled.
    /// OnDisable removes exactly these two handlers, so enable and disable must stay paired.
    /// </summary>
    private void OnEnable()
    {
        ColossalFramework.Singleton<LoadingManager>.instance.m_levelLoaded += OnLevelLoaded;
        LocaleManager.eventLocaleChanged += OnLocaleChanged;
    }

    private void OnDisable()
    {
        ColossalFramework.Singleton<LoadingManager>.instance.m_levelLoaded -= OnLevelLoaded;
        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    }

    /// <summary>
    /// Enables Update's refresh, shows or hides tabs by fixed index, fills all containers, and
    /// sorts the selected tab by name. The indexes here must match the tab order in the layout.
    /// </summary>
    private void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        m_Ready = true;

        // Tab 1 is shown only when the tram transport type is loaded.
        m_Strip.tabs[1].isVisible = ColossalFramework.Singleton<TransportManager>.instance.TransportTypeLoaded(TransportInfo.TransportType.Tram);
        var isInMotionDLCInstalled = SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC);
        
        //NOTE: This code decides whether the ferry, blimp and monorail tabs are shown or hidden.
        m_Strip.tabs[4].isVisible = isInMotionDLCInstalled;
        // Tabs 4, 5 and 6 follow one ownership check, and the ferry, blimp and monorail containers
        // feed them.
        m_Strip.tabs[5].isVisible = isInMotionDLCInstalled;
        m_Strip.tabs[6].isVisible = isInMotionDLCInstalled;

        // Tabs 8 and 9 follow a second ownership check.
        var isParksDLCInstalled = SteamHelper.IsDLCOwned(SteamHelper.DLC.ParksDLC);

        //NOTE: This code decides whether should be shown or hidden walking tours typ.
        m_Strip.tabs[8].isVisible = isParksDLCInstalled;
        //NOTE: This code decides whether should be shown or hidden sightseeing bus.
        m_Strip.tabs[9].isVisible = isParksDLCInstalled;

        // The refresh fills every container before the sort, and SortByNames then records NAME so
        // Update keeps the name order after later refreshes.
        RefreshLines();
        SortByNames();
    }

    /// <summary>
    /// A refresh is triggered only by a change in the manager's line count, and only after a level
    /// has loaded. The new count is stored after the refresh, so the comparison is against the last
    /// count acted upon.
    /// </summary>
    private void Update()
    {
        if (ColossalFramework.Singleton<TransportManager>.exists && m_Ready && m_LastLineCount != ColossalFramework.Singleton<TransportManager>.instance.m_lineCount)
        {
            RefreshLines();
            m_LastLineCount = ColossalFramework.Singleton<TransportManager>.instance.m_lineCount;
        }
        // RefreshLines reassigns lines to rows in slot order and so undoes any sort. This block
        // restores the remembered order, in the current direction, one frame after the refresh.
        if (m_LinesUpdated)
        {
            m_LinesUpdated = false;

            // DEFAULT means no sort has run yet, and the slot order is left as it is.
            if (m_LastSortCriterion != LineSortCriterion.DEFAULT)
            {
                if (m_LastSortCriterion == LineSortCriterion.NAME)
                {
                    SortByNames();
                }
                else if (m_LastSortCriterion == LineSortCriterion.PASSENGER)
                {
                    SortByPassengers();
                }
                else if (m_LastSortCriterion == LineSortCriterion.STOP)
                {
                    SortByStops();
                }
                else if (m_LastSortCriterion == LineSortCriterion.VEHICLE)
                {
                    SortByVehicles();
                }
                else if (m_LastSortCriterion == LineSortCriterion.DAY)
                {
                    SortByDay();
                }
                else if (m_LastSortCriterion == LineSortCriterion.NIGHT)
                {
                    SortByNight();
                }
                else if (m_LastSortCriterion == LineSortCriterion.DAYANDNIGHT)
                {
                    SortByDayAndNight();
                }
                else if (m_LastSortCriterion == LineSortCriterion.COLOR)
                {
                    SortByColor();
                }
            }
        }
    }
    #endregion

    #region Sort Comparers
    /// <summary>
    /// Null rows compare as equal. Otherwise the line names are ordered with NaturalCompare from
    /// the base class.
    /// </summary>
    private static int CompareNames(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var lpt = left.GetComponent<PublicTransportLineInfo>();
        var rpt = right.GetComponent<PublicTransportLineInfo>();
        return NaturalCompare(lpt.lineName, rpt.lineName);
    }

    /// <summary>
    /// Swapping the arguments turns ascending into descending; the same pattern is used for every
    /// inverse comparer below.
    /// </summary>
    private static int CompareNamesInverse(UIComponent left, UIComponent right)
    {
        return CompareNames(right, left);
    }
    /// <summary>
    /// Compares the stop count text of both rows with NaturalCompare.
    /// </summary>
    private static int CompareStops(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var lpt = left.GetComponent<PublicTransportLineInfo>();
        var rpt = right.GetComponent<PublicTransportLineInfo>();
        return NaturalCompare(lpt.stopCounts, rpt.stopCounts);
    }

    private static int CompareStopsInverse(UIComponent left, UIComponent right)
    {
        return CompareStops(right, left);
    }

    /// <summary>
    /// Compares the vehicle count text of both rows with NaturalCompare.
    /// </summary>
    private static int CompareVehicles(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var lpt = left.GetComponent<PublicTransportLineInfo>();
        var rpt = right.GetComponent<PublicTransportLineInfo>();
        return NaturalCompare(lpt.vehicleCounts, rpt.vehicleCounts);
    }

    private static int CompareVehiclesInverse(UIComponent left, UIComponent right)
    {
        return CompareVehicles(right, left);
    }


    /// <summary>
    /// An integer comparison, used directly and as the tie-breaker in the day, night, day-and-night
    /// and colour comparers.
    /// </summary>
    private static int ComparePassengers(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var lpt = left.GetComponent<PublicTransportLineInfo>();
        var rpt = right.GetComponent<PublicTransportLineInfo>();
        return lpt.passengerCountsInt.CompareTo(rpt.passengerCountsInt);
    }

    private static int ComparePassengersInverse(UIComponent left, UIComponent right)
    {
        return ComparePassengers(right, left);
    }

    /// <summary>
    /// Rows whose day flag is set sort after those without it. For example, a day line on the left
    /// against a non-day line returns 1, placing it later. Two rows with the same flag are ordered
    /// by passenger count.
    /// </summary>
    private static int CompareDay(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var leftLine = left.GetComponent<PublicTransportLineInfo>();
        var rightLine = right.GetComponent<PublicTransportLineInfo>();
        var leftLineIsDay = leftLine.isDay;
        var rightLineIsDay = rightLine.isDay;
        if (leftLineIsDay && !rightLineIsDay)
        {
            return 1;
        }
        else if (!leftLineIsDay && rightLineIsDay)
        {
            return -1;
        }
        return ComparePassengers(left, right);
    }

    /// <summary>
    /// With the arguments swapped, day lines come first and ties go by passenger count from high to
    /// low.
    /// </summary>
    private static int CompareDayInverse(UIComponent left, UIComponent right)
    {
        return CompareDay(right, left);
    }

    /// <summary>
    /// Works like CompareDay but uses the night flag: night lines sort after non-night lines, and
    /// ties fall to passenger count.
    /// </summary>
    private static int CompareNight(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var leftLine = left.GetComponent<PublicTransportLineInfo>();
        var rightLine = right.GetComponent<PublicTransportLineInfo>();
        var leftLineIsNight = leftLine.isNight;
        var rightLineIsNight = rightLine.isNight;
        if (leftLineIsNight && !rightLineIsNight)
        {
            return 1;
        }
        else if (!leftLineIsNight && rightLineIsNight)
        {
            return -1;
        }
        return ComparePassengers(left, right);
    }

    private static int CompareNightInverse(UIComponent left, UIComponent right)
    {
        return CompareNight(right, left);
    }

    /// <summary>
    /// Works like CompareDay but uses the combined day-and-night flag, again breaking ties by
    /// passenger count.
    /// </summary>
    private static int CompareDayAndNight(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var leftLine = left.GetComponent<PublicTransportLineInfo>();
        var rightLine = right.GetComponent<PublicTransportLineInfo>();
        var leftLineIsDayAndNight = leftLine.isDayAndNight;
        var rightLineIsDayAndNight = rightLine.isDayAndNight;
        if (leftLineIsDayAndNight && !rightLineIsDayAndNight)
        {
            return 1;
        }
        else if (!leftLineIsDayAndNight && rightLineIsDayAndNight)
        {
            return -1;
        }
        return ComparePassengers(left, right);
    }

    private static int CompareDayAndNightInverse(UIComponent left, UIComponent right)
    {
        return CompareDayAndNight(right, left);
    }

    /// <summary>
    /// Orders by the line colour from the transport manager, comparing red, then green, then blue,
    /// and finally passenger count. For example, (0.2, 0.5, 0.1) against (0.2, 0.4, 0.9) has equal
    /// red, and green 0.5 &gt; 0.4 returns 1, so blue is never checked.
    /// </summary>
    private static int CompareColor(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }

        var lpt = left.GetComponent<PublicTransportLineInfo>();
        var rpt = right.GetComponent<PublicTransportLineInfo>();
        
        var leftLineColor = TransportManager.instance.GetLineColor(lpt.lineID);
        var rightLineColor = TransportManager.instance.GetLineColor(rpt.lineID);

        if (leftLineColor.r > rightLineColor.r)
        {
            return 1;
        }
        else if (leftLineColor.r < rightLineColor.r)
        {
            return -1;
        }
        else
        {
            if (leftLineColor.g > rightLineColor.g)
            {
                return 1;
            }
            else if (leftLineColor.g < rightLineColor.g)
            {
                return -1;
            }
            else
            {
                if (leftLineColor.b > rightLineColor.b)
                {
                    return 1;
                }
                else if (leftLineColor.b < rightLineColor.b)
                {
                    return -1;
                }
            }
        }
        // This is reached only when all three channels are equal.
        return ComparePassengers(left, right);
    }

    private static int CompareColorInverse(UIComponent left, UIComponent right)
    {
        return CompareColor(right, left);
    }
    #endregion

    /// <summary>
    /// Rebuilds every container from the transport manager's line buffer, reusing rows by position
    /// and creating or destroying rows as needed. It then updates the count label and flags Update
    /// to resort. It does nothing when no transport manager exists.
    /// </summary>
    public void RefreshLines()
    {
        if (TransportManager.exists)
        {
            // The counters double as the index of the next row to fill in each container, so they
            // must start at zero.
            m_BusCount = 0;
            m_TramCount = 0;
            m_MetroCount = 0;
            m_TrainCount = 0;
            m_FerryCount = 0;
            m_BlimpCount = 0;
            m_MonorailCount = 0;
            m_WalkingToursCount = 0;
            m_SightseeingBusCount = 0;
            // Scans slots 1 to 255, skipping slot 0. Only slots in this range can appear in the
            // panel.
            for (ushort i = (ushort)1; i < 256; ++i)
            {
                // A line qualifies when Created is set and Temporary is clear. For example,
                // Created|Temporary masks to both flags, which is not equal to Created, so that
                // line is skipped.
                if ((TransportManager.instance.m_lines.m_buffer[(int)i].m_flags & (TransportLine.Flags.Temporary | TransportLine.Flags.Created)) == TransportLine.Flags.Created)
                {
                    TransportInfo info = TransportManager.instance.m_lines.m_buffer[(int)i].Info;
                    // Each transport type is routed to one container. Types that match no branch
                    // are not listed anywhere.
                    if (info.m_transportType == TransportInfo.TransportType.Bus)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        // When the container already has a row at this position, that row is
                        // reused. Otherwise a new row comes from the template and is attached to
                        // the end.
                        if (m_BusCount >= m_BusLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_BusLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_BusLinesContainer.components[m_BusCount].GetComponent<PublicTransportLineInfo>();
                        }
                        // The row receives its line slot before RefreshData, because the refresh
                        // reads data for that line.
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_BusCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.Tram)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_TramCount >= m_TramLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_TramLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_TramLinesContainer.components[m_TramCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_TramCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.Metro)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_MetroCount >= m_MetroLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_MetroLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_MetroLinesContainer.components[m_MetroCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_MetroCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.Train)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_TrainCount >= m_TrainLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_TrainLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_TrainLinesContainer.components[m_TrainCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_TrainCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.Ship)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_FerryCount >= m_FerryLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_FerryLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_FerryLinesContainer.components[m_FerryCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_FerryCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.Airplane)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_BlimpCount >= m_BlimpLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_BlimpLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_BlimpLinesContainer.components[m_BlimpCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_BlimpCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.Monorail)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_MonorailCount >= m_MonorailLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_MonorailLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_MonorailLinesContainer.components[m_MonorailCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_MonorailCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.Pedestrian)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_WalkingToursCount >= m_WalkingToursContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_WalkingToursContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_WalkingToursContainer.components[m_WalkingToursCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_WalkingToursCount++;
                    }
                    else if (info.m_transportType == TransportInfo.TransportType.TouristBus)
                    {
                        PublicTransportLineInfo ptlineInfo;
                        if (m_SightseeingBusCount >= m_SightseeingBusLinesContainer.components.Count)
                        {
                            ptlineInfo = UITemplateManager.Get<PublicTransportLineInfo>(kLineTemplate);
                            m_SightseeingBusLinesContainer.AttachUIComponent(ptlineInfo.gameObject);
                        }
                        else
                        {
                            ptlineInfo = m_SightseeingBusLinesContainer.components[m_SightseeingBusCount].GetComponent<PublicTransportLineInfo>();
                        }
                        ptlineInfo.lineID = i;
                        ptlineInfo.RefreshData(true, false);
                        m_SightseeingBusCount++;
                    }
                }
            }
            // The label is updated for the selected tab with the fresh counts, before the surplus
            // rows are removed.
            RefreshLineCount(m_Strip.selectedIndex, m_BusCount,
                                                    m_TramCount,
                                                    m_MetroCount,
                                                    m_TrainCount,
                                                    m_FerryCount,
                                                    m_BlimpCount,
                                                    m_MonorailCount,
                                                    m_WalkingToursCount,
                                                    m_SightseeingBusCount);
            
            // Removing the row at index m_BusCount each time works because removal shifts the
            // later rows down. For example, with 5 rows and a count of 3, index 3 is removed
            // twice.
            while (m_BusLinesContainer.components.Count > m_BusCount)
            {
                UIComponent lastComponent = m_BusLinesContainer.components[m_BusCount];
                m_BusLinesContainer.RemoveUIComponent(lastComponent);
                // The row is detached from the container first and then its game object is
                // destroyed, so the container never holds a destroyed row.
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_TramLinesContainer.components.Count > m_TramCount)
            {
                var lastComponent = m_TramLinesContainer.components[m_TramCount];
                m_TramLinesContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_MetroLinesContainer.components.Count > m_MetroCount)
            {
                var lastComponent = m_MetroLinesContainer.components[m_MetroCount];
                m_MetroLinesContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_TrainLinesContainer.components.Count > m_TrainCount)
            {
                var lastComponent = m_TrainLinesContainer.components[m_TrainCount];
                m_TrainLinesContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_FerryLinesContainer.components.Count > m_FerryCount)
            {
                var lastComponent = m_FerryLinesContainer.components[m_FerryCount];
                m_FerryLinesContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_BlimpLinesContainer.components.Count > m_BlimpCount)
            {
                var lastComponent = m_BlimpLinesContainer.components[m_BlimpCount];
                m_BlimpLinesContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_MonorailLinesContainer.components.Count > m_MonorailCount)
            {
                var lastComponent = m_MonorailLinesContainer.components[m_MonorailCount];
                m_MonorailLinesContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_WalkingToursContainer.components.Count > m_WalkingToursCount)
            {
                var lastComponent = m_WalkingToursContainer.components[m_WalkingToursCount];
                m_WalkingToursContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }

            while (m_SightseeingBusLinesContainer.components.Count > m_SightseeingBusCount)
            {
                var lastComponent = m_SightseeingBusLinesContainer.components[m_SightseeingBusCount];
                m_SightseeingBusLinesContainer.RemoveUIComponent(lastComponent);
                GameObject.Destroy(lastComponent.gameObject);
            }
            // The next Update sees this flag and reapplies the remembered sort.
            m_LinesUpdated = true;
        }
    }

    /// <summary>
    /// Builds the "label: count" text for a tab, taking both the localized label and the count by
    /// index from the same position.
    /// </summary>
    private void RefreshLineCount(int tabIndex, params int[] lineCounts)
    {
        //NOTE: Tabs after index 7 map onto the preceding line count slot.
        if (tabIndex > 7)
        {
            // For example, tab 8 reads index 7 (the walking tours count) and tab 9 reads index 8
            // (the sightseeing bus count), matching the nine counts passed in.
            tabIndex -= 1;
        }

        // The tab's label is looked up under this locale key, using the shifted tab index as its
        // variant.
        var lineCountText = Locale.Get("PUBLICTRANSPORT_LINECOUNT", tabIndex);
        m_LineCount.text = lineCountText + ": " + lineCounts[tabIndex];
    }

    /// <summary>
    /// Rebuilds the count label in the new language with the counts from the last refresh, without
    /// rescanning the lines.
    /// </summary>
    private void OnLocaleChanged()
    {
        RefreshLineCount(m_Strip.selectedIndex, m_BusCount,
                                                m_TramCount,
                                                m_MetroCount,
                                                m_TrainCount,
                                                m_FerryCount,
                                                m_BlimpCount,
                                                m_MonorailCount,
                                                m_WalkingToursCount,
                                                m_SightseeingBusCount);
    }

    /// <summary>
    /// Restores the new tab's remembered toggle-all value and updates the header and count label
    /// for that tab.
    /// </summary>
    private void OnTabChanged(UIComponent c, int idx)
    {
        // The handler is detached while the stored value is restored. Otherwise OnChangeVisibleAll
        // would rewrite every row's checkbox on the new tab and trigger a full refresh.
        m_ToggleAll.eventCheckChanged -= CheckChangedFunction;
        m_ToggleAll.isChecked = m_ToggleAllState[idx];
        m_ToggleAll.eventCheckChanged += CheckChangedFunction;
        // The vehicles header is hidden only on tab 8, the tab OnLevelLoaded ties to the walking
        // tours ownership check.
        m_VehiclesLabel.isVisible = idx != 8;
        RefreshLineCount(idx, m_BusCount,
            m_TramCount,
            m_MetroCount,
            m_TrainCount,
            m_FerryCount,
            m_BlimpCount,
            m_MonorailCount,
            m_WalkingToursCount,
            m_SightseeingBusCount);
    }

    /// <summary>
    /// Selects a tab by index; any selection change event from the strip goes to OnTabChanged.
    /// </summary>
    public void SetActiveTab(int idx)
    {
        m_Strip.selectedIndex = idx;
    }

    /// <summary>
    /// Hides the panel through the UI library, using this class's type name as the panel name.
    /// </summary>
    public void OnClosed()
    {
        UIView.library.Hide(this.GetType().Name);
    }
}
