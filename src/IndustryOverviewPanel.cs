/*
 * Lists the city's industry-related park areas (Industry, Forestry, Farming, Ore and Oil types) as
 * rows in a scrollable template list, and sorts the rows when a column title is clicked. Awake
 * wires the four title buttons and builds the list over the container. Becoming visible refreshes
 * the rows and raises a flag so the next Update reapplies the last sort. Every sort handler shares
 * one direction flag and reorders the container's child components with a chain of comparisons
 * that fall back to lower-priority keys. Each Update, while the panel is visible, TransportManager
 * exists and a level has loaded, rebuilds the rows again.
 */
using System;
using System.Collections.Generic;

using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using ColossalFramework.Plugins;

using UnityEngine;

public class IndustryOverviewPanel : OverviewPanelBase
{
    #region MEMBER VARIABLES
	
    private UICheckBox m_ToggleAll;
	private UILabel m_ParkCountLabel;
	
	/// <summary>
	/// One direction flag is shared by all columns and is toggled only when the same column is
	/// clicked again, so switching columns keeps the current direction: TYPE, then TYPE (inverted),
	/// then NAME sorts names inverted.
	/// </summary>
	private bool m_InvertList = false;
	/// <summary>
	/// Set by OnLevelLoaded and never cleared here; Update refreshes rows only once it is true.
	/// </summary>
	private bool m_levelLoaded = false;
	/// <summary>
	/// Raised in OnVisChanged and consumed on the next Update, which reapplies m_LastSortCriterion.
	/// </summary>
	private bool m_JustOpened = false;
	private UIScrollablePanel m_Container;
	private UITemplateList<UIPanel> m_ParksList;
	/// <summary>
	/// DEFAULT means no sort has run yet; the Sort methods record a criterion only after sorting a
	/// non-empty container.
	/// </summary>
	private SortCriterion m_LastSortCriterion;
    private enum SortCriterion
    {
        DEFAULT,
        TYPE,
        NAME,
        WORKERS,
        LEVEL,
    }
    #endregion


    public void SetPosition(Vector3 position)
    {
        component.relativePosition = position;
    }
    void Awake()
	{
		m_Container = Find<UIScrollablePanel>("IndustriesContainer");		
		m_ParkCountLabel = Find<UILabel>("LabelIndustryCount");

		// The click arguments are ignored; each title just runs its sort handler.
		Find<UIButton>("TypeTitle").eventClick += (c, r) =>
		{
			OnTypeSort();
		};

		Find<UIButton>("NameTitle").eventClick += (c, r) =>
		{
			OnNameSort();
		};

		Find<UIButton>("WorkersTitle").eventClick += (c, r) =>
		{
			OnWorkerSort();
		};

		Find<UIButton>("LevelTitle").eventClick += (c, r) =>
		{
			OnLevelSort();
		};

		// Rows are created from the named template inside m_Container, and the sort methods
		// reorder m_Container.components directly.
		m_ParksList = new UITemplateList<UIPanel>(m_Container, "IndustryListItemTemplate");
		m_LastSortCriterion = (SortCriterion)SortCriterion.DEFAULT;

		this.component.eventVisibilityChanged += new PropertyChangedEventHandler<bool>(OnVisChanged);
	}

    /// <summary>
    /// Rows are rebuilt first, so the re-sort deferred to Update works on current data.
    /// </summary>
    void OnVisChanged(UIComponent component, bool visible)
    {
        if (visible)
        {
            RefreshParks();
            m_JustOpened = true;
        }
    }

	void OnTypeSort()
	{
		if (m_LastSortCriterion == SortCriterion.TYPE)
		{
			m_InvertList = !m_InvertList;
		}
		SortByType();
	}
	
	private void SortByType()
	{
		// With no rows nothing is sorted and the criterion is left unchanged, although the handler
		// may already have toggled m_InvertList.
		if (this.m_Container.components.Count > 0)
		{
			this.QuicksortOrInverseQuicksort(this.m_Container.components, CompareTypes, CompareTypesInverse);
			m_LastSortCriterion = SortCriterion.TYPE;
			// Invalidate makes the container lay out and redraw its children in the new order.
			this.m_Container.Invalidate();
		}
	}

    void OnNameSort()
	{
		if (m_LastSortCriterion == SortCriterion.NAME)
		{
			m_InvertList = !m_InvertList;
		}
		SortByNames();
	}
	
	private void SortByNames()
	{
		if (this.m_Container.components.Count > 0)
		{
			this.QuicksortOrInverseQuicksort(this.m_Container.components, CompareNames, CompareNamesInverse);
			m_LastSortCriterion = SortCriterion.NAME;
			this.m_Container.Invalidate();
		}
	}
	
	void OnWorkerSort()
	{
		if (m_LastSortCriterion == SortCriterion.WORKERS)
		{
			m_InvertList = !m_InvertList;
		}
		SortByWorkers();
	}
	
	private void SortByWorkers()
	{
		if (this.m_Container.components.Count > 0)
		{
			this.QuicksortOrInverseQuicksort(this.m_Container.components, CompareWorkers, CompareWorkersInverse);
			m_LastSortCriterion = SortCriterion.WORKERS;
			this.m_Container.Invalidate();
		}
	}

    void OnLevelSort()
	{
		if (m_LastSortCriterion == SortCriterion.LEVEL)
		{
			m_InvertList = !m_InvertList;
		}
		SortByLevels();
	}
	
	private void SortByLevels()
	{
		if (this.m_Container.components.Count > 0)
		{
			this.QuicksortOrInverseQuicksort(this.m_Container.components, CompareLevels, CompareLevelsInverse);
			m_LastSortCriterion = SortCriterion.LEVEL;
			this.m_Container.Invalidate();
		}
	}

	/// <summary>
	/// Each inverse comparison calls the forward one with its arguments swapped, so the whole
	/// tie-break chain reverses, not just the first key.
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
	#region UNITY RUNTIME METHODS

    void OnEnable()
    {
        // Subscribing here and unsubscribing in OnDisable keeps one handler per enable cycle.
        LoadingManager.instance.m_levelLoaded += OnLevelLoaded;
        LocaleManager.eventLocaleChanged += OnLocaleChanged;
    }
    void OnDisable()
    {
        LoadingManager.instance.m_levelLoaded -= OnLevelLoaded;
        LocaleManager.eventLocaleChanged -= OnLocaleChanged;
    }

    void OnLevelLoaded(SimulationManager.UpdateMode mode)
    {
        m_levelLoaded = true;
    }

	void Update()
	{
		if (m_JustOpened)
		{
            m_JustOpened = false;			
            // Replays the last clicked column with the current m_InvertList, so the order chosen
            // before closing is restored.
            if (m_LastSortCriterion != IndustryOverviewPanel.SortCriterion.DEFAULT)
			{
				if (m_LastSortCriterion == IndustryOverviewPanel.SortCriterion.NAME)
				{
					SortByNames();
				}
				else if (m_LastSortCriterion == IndustryOverviewPanel.SortCriterion.LEVEL)
				{
					SortByLevels();
				}
				else if (m_LastSortCriterion == IndustryOverviewPanel.SortCriterion.TYPE)
				{
					SortByType();
				}
				else if (m_LastSortCriterion == IndustryOverviewPanel.SortCriterion.WORKERS)
				{
					SortByWorkers();
				}
			}
		}

		if (component.isVisible && TransportManager.exists && m_levelLoaded)
		{
			RefreshParks();
		}
	}
	#endregion

	#region COMPARISON
	
	/// <summary>
	/// A null on either side counts as equal; otherwise park names are compared with
	/// NaturalCompare.
	/// </summary>
	static int CompareNames(UIComponent left, UIComponent right)
	{
		if (left == null || right == null)
		{
			return 0;
		}
		
		IndustryOverviewListItem itemL = left.GetComponent<IndustryOverviewListItem>();
		IndustryOverviewListItem itemR = right.GetComponent<IndustryOverviewListItem>();
		
		return NaturalCompare(itemL.parkName, itemR.parkName);
	}
	
	static int CompareNamesInverse(UIComponent left, UIComponent right)
	{
		return CompareNames(right, left);
	}

    /// <summary>
    /// Types are compared by their enum names as text, so the order is alphabetical by type name,
    /// not by numeric enum value; equal types fall back to names.
    /// </summary>
    static int CompareTypes(UIComponent left, UIComponent right)
    {
        if (left == null || right == null)
        {
            return 0;
        }
		
		IndustryOverviewListItem itemL = left.GetComponent<IndustryOverviewListItem>();
		IndustryOverviewListItem itemR = right.GetComponent<IndustryOverviewListItem>();

        int result = NaturalCompare(itemL.parkType.ToString(), itemR.parkType.ToString());
        if (result != 0)
        {
            return result;
        }

        return CompareNames(left, right);
    }

    static int CompareTypesInverse(UIComponent left, UIComponent right)
    {
        return CompareTypes(right, left);
    }

	/// <summary>
	/// Fewer workers sort first; equal counts fall through to CompareLevels and its progress, gate
	/// and name tie-breaks.
	/// </summary>
	static int CompareWorkers(UIComponent left, UIComponent right)
	{
		if (left == null || right == null)
		{
			return 0;
		}
		
		IndustryOverviewListItem itemL = left.GetComponent<IndustryOverviewListItem>();
		IndustryOverviewListItem itemR = right.GetComponent<IndustryOverviewListItem>();
		
		uint leftWorkers = itemL.workers;
		uint rightWorkers = itemR.workers;
		
		if (leftWorkers > rightWorkers)
		{
			return 1;
		}
		else if (leftWorkers < rightWorkers)
		{
			return -1;
		}
		else
		{
			return CompareLevels(left, right);
		}
	}
	
	static int CompareWorkersInverse(UIComponent left, UIComponent right)
	{
		return CompareWorkers(right, left);
	}

	/// <summary>
	/// Order is level, then progress to the next level, then gate (a park with a gate counts as
	/// greater), then name. Example: both at level 2 with progress 0.5 and 0.3 gives 1, so the left
	/// item sorts after the right.
	/// </summary>
	static int CompareLevels(UIComponent left, UIComponent right)
	{
		if (left == null || right == null)
		{
			return 0;
		}
		
		IndustryOverviewListItem itemL = left.GetComponent<IndustryOverviewListItem>();
		IndustryOverviewListItem itemR = right.GetComponent<IndustryOverviewListItem>();
		
		int leftLevel = itemL.parkLevel;
		int rightLevel = itemR.parkLevel;
		
		if (leftLevel > rightLevel)
		{
			return 1;
		}
		else if (leftLevel < rightLevel)
		{
			return -1;
		}
		else
		{
			float leftProgress = itemL.progressToNextLevel;
			float rightProgress = itemR.progressToNextLevel;
			
			if (leftProgress > rightProgress)
			{
				return 1;
			}
			else if (leftProgress < rightProgress)
			{
				return -1;
			}
			else
			{
				bool leftHasGate = itemL.hasGate;
				bool rightHasGate = itemR.hasGate;
				
				if (leftHasGate && !rightHasGate)
				{
					return 1;
				}
				else if (!leftHasGate && rightHasGate)
				{
					return -1;
				}
				else
				{
					return CompareNames(left, right);
				}
			}
		}
	}
	
	static int CompareLevelsInverse(UIComponent left, UIComponent right)
	{
		return CompareLevels(right, left);
	}
	#endregion
    /// <summary>
    /// The list is sized from CountIndustryAreas first, then filled in id order. Both use
    /// IsValidIndustryArea over ids 1 to 127, so used never exceeds the array length.
    /// </summary>
    public void RefreshParks()
    {
        if (DistrictManager.exists)
        {
			UIPanel[] parkItems = m_ParksList.SetItemCount(CountIndustryAreas());

			int used = 0;
			// first id is no park, so start at 1
			for (int i = 1; i < 128; ++i)
			{
				if (IsValidIndustryArea(i))
				{
                    IndustryOverviewListItem item = parkItems[used].GetComponent<IndustryOverviewListItem>();
					item.Refresh(i);
					used++;
				}
			}

			RefreshParkAreaCount();
		}
	}
	
	#region REFRESH METHODS
	
	private int CountIndustryAreas()
	{
		int count = 0;
		for (int i = 1; i < 128; ++i)
		{
			if (IsValidIndustryArea(i))
			{
				count++;
			}
		}
		return count;
	}
	
	/// <summary>
	/// Non-zero flags mark an occupied park slot; only the five industry-related park types are
	/// accepted.
	/// </summary>
	private bool IsValidIndustryArea(int id)
	{
		if (DistrictManager.instance.m_parks.m_buffer[id].m_flags != 0)
		{
			return ((DistrictManager.instance.m_parks.m_buffer[id].m_parkType == DistrictPark.ParkType.Industry) 
				|| (DistrictManager.instance.m_parks.m_buffer[id].m_parkType == DistrictPark.ParkType.Forestry)
				|| (DistrictManager.instance.m_parks.m_buffer[id].m_parkType == DistrictPark.ParkType.Farming)
				|| (DistrictManager.instance.m_parks.m_buffer[id].m_parkType == DistrictPark.ParkType.Ore)
				|| (DistrictManager.instance.m_parks.m_buffer[id].m_parkType == DistrictPark.ParkType.Oil));
		}
		
		return false;
	}
	
	/// <summary>
	/// The count is recomputed by a fresh scan and inserted into the localized format string.
	/// </summary>
	private void RefreshParkAreaCount()
	{
		m_ParkCountLabel.text = StringUtils.SafeFormat(Locale.Get("INDUSTRYOVERVIEW_INDUSTRYCOUNT"), 
					CountIndustryAreas().ToString());
	}

	/// <summary>
	/// Re-formats the count label with the new language's format string.
	/// </summary>
	void OnLocaleChanged()
	{
		RefreshParkAreaCount();
	}
    #endregion

    /// <summary>
    /// Hides this panel through the UI library, using its type name as the key.
    /// </summary>
    public void OnClosed()
    {
        UIView.library.Hide(this.GetType().Name, -1);
    }
}
