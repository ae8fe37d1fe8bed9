/*
 * Park overview window that lists every park area as a sortable row. RefreshParks scans park slots
 * 1 to 127, sizes the template list to the number of valid parks and binds each row to a park
 * index in slot order, then updates the count label. While the panel is visible after a level
 * load, Update refreshes the rows every frame. On the first frame after the panel opens, Update
 * also re-applies the last chosen sort. Clicking a column title sorts the container's child
 * components in place, using comparers that read each row's ParksOverviewListItem properties.
 */
using System;
using System.Collections.Generic;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class ParksOverviewPanel : OverviewPanelBase
{
		private enum SortCriterion
		{
				/// <summary>
				/// DEFAULT means no column has been sorted yet, so reopening the panel leaves the
				/// rows in slot order.
				/// </summary>
				DEFAULT,
				TYPE,
				NAME,
				VISITORS,
				LEVEL
		}

		private UICheckBox m_ToggleAll;
		private UILabel m_ParkCountLabel;
		/// <summary>
		/// One direction flag is shared by all columns and is never reset, so a newly chosen column
		/// inherits it. Clicking Name, Name, then Visitors gives a descending visitor sort.
		/// </summary>
		private bool m_InvertList;
		private bool m_levelLoaded;
		private bool m_JustOpened;

		private UIScrollablePanel m_Container;
		private UITemplateList<UIPanel> m_ParksList;
		private ParksOverviewPanel.SortCriterion m_LastSortCriterion;

		public void SetPosition(Vector3 position)
		{
				this.component.relativePosition = position;
		}

		private void Awake()
		{
				this.m_Container = base.Find<UIScrollablePanel>("ParksContainer");
				this.m_ParkCountLabel = base.Find<UILabel>("LabelParkCount");
				base.Find<UIButton>("TypeTitle").eventClick += delegate(UIComponent c, UIMouseEventParameter r) {
						this.OnTypeSort();
				};
				base.Find<UIButton>("NameTitle").eventClick += delegate(UIComponent c, UIMouseEventParameter r) {
						this.OnNameSort();
				};
				base.Find<UIButton>("VisitorsTitle").eventClick += delegate(UIComponent c, UIMouseEventParameter r) {
						this.OnVisitorSort();
				};
				base.Find<UIButton>("LevelTitle").eventClick += delegate(UIComponent c, UIMouseEventParameter r) {
						this.OnLevelSort();
				};
				// Rows are instantiated from ParkListItemTemplate inside the scrollable container;
				// RefreshParks later sets how many there are.
				this.m_ParksList = new UITemplateList<UIPanel>(this.m_Container, "ParkListItemTemplate");
				this.m_LastSortCriterion = ParksOverviewPanel.SortCriterion.DEFAULT;
				this.component.eventVisibilityChanged += new PropertyChangedEventHandler<bool>(this.OnVisChanged);
		}

		private void OnVisChanged(UIComponent component, bool visible)
		{
				if (visible) {
						// Rows are rebuilt as soon as the panel becomes visible, and the re-sort
						// is deferred to the next Update through m_JustOpened.
						this.RefreshParks();
						this.m_JustOpened = true;
				}
		}

		private void OnTypeSort()
		{
				// Only a repeat click on the active column flips the direction before sorting.
				if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.TYPE) {
						this.m_InvertList = !this.m_InvertList;
				}
				this.SortByType();
		}

		private void SortByType()
		{
				// An empty container is skipped without recording the criterion. Otherwise the
				// children are reordered in place, and the container is invalidated so its layout
				// follows the new order.
				if (this.m_Container.components.Count > 0) {
						this.QuicksortOrInverseQuicksort(this.m_Container.components, new Comparison<UIComponent>(ParksOverviewPanel.CompareTypes),
								new Comparison<UIComponent>(ParksOverviewPanel.CompareTypesInverse));
						this.m_LastSortCriterion = ParksOverviewPanel.SortCriterion.TYPE;
						this.m_Container.Invalidate();
				}
		}

		private void OnNameSort()
		{
				if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.NAME) {
						this.m_InvertList = !this.m_InvertList;
				}
				this.SortByNames();
		}

		private void SortByNames()
		{
				if (this.m_Container.components.Count > 0) {
						this.QuicksortOrInverseQuicksort(this.m_Container.components, new Comparison<UIComponent>(ParksOverviewPanel.CompareNames),
								new Comparison<UIComponent>(ParksOverviewPanel.CompareNamesInverse));
						this.m_LastSortCriterion = ParksOverviewPanel.SortCriterion.NAME;
						this.m_Container.Invalidate();
				}
		}

		private void OnVisitorSort()
		{
				if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.VISITORS) {
						this.m_InvertList = !this.m_InvertList;
				}
				this.SortByVisitors();
		}

		private void SortByVisitors()
		{
				if (this.m_Container.components.Count > 0) {
						this.QuicksortOrInverseQuicksort(this.m_Container.components, new Comparison<UIComponent>(ParksOverviewPanel.CompareVisitors),
								new Comparison<UIComponent>(ParksOverviewPanel.CompareVisitorsInverse));
						this.m_LastSortCriterion = ParksOverviewPanel.SortCriterion.VISITORS;
						this.m_Container.Invalidate();
				}
		}

		private void OnLevelSort()
		{
				if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.LEVEL) {
						this.m_InvertList = !this.m_InvertList;
				}
				this.SortByLevels();
		}

		private void SortByLevels()
		{
				if (this.m_Container.components.Count > 0) {
						this.QuicksortOrInverseQuicksort(this.m_Container.components, new Comparison<UIComponent>(ParksOverviewPanel.CompareLevels),
								new Comparison<UIComponent>(ParksOverviewPanel.CompareLevelsInverse));
						this.m_LastSortCriterion = ParksOverviewPanel.SortCriterion.LEVEL;
						this.m_Container.Invalidate();
				}
		}

		private void QuicksortOrInverseQuicksort(IList<UIComponent> elements, Comparison<UIComponent> comp, Comparison<UIComponent> compInverse)
		{
				// Chooses the reversed comparer rather than reversing the list, so the tie-breaks
				// are reversed too.
				if (this.m_InvertList) {
						OverviewPanelBase.Quicksort(elements, compInverse);
				} else {
						OverviewPanelBase.Quicksort(elements, comp);
				}
		}

		private void OnEnable()
		{
				// Each subscription made here is removed in OnDisable, so there is one handler per
				// enable.
				Singleton<LoadingManager>.instance.m_levelLoaded += new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
				LocaleManager.eventLocaleChanged += new LocaleManager.LocaleChangedHandler(this.OnLocaleChanged);
		}

		private void OnDisable()
		{
				Singleton<LoadingManager>.instance.m_levelLoaded -= new LoadingManager.LevelLoadedHandler(this.OnLevelLoaded);
				LocaleManager.eventLocaleChanged -= new LocaleManager.LocaleChangedHandler(this.OnLocaleChanged);
		}

		private void OnLevelLoaded(SimulationManager.UpdateMode mode)
		{
				// This flag gates the per-frame refresh in Update and is not cleared afterwards.
				this.m_levelLoaded = true;
		}

		private void Update()
		{
				// Runs once after the panel opens, re-sorting the rows that RefreshParks just
				// bound in slot order by the last criterion used.
				if (this.m_JustOpened) {
						this.m_JustOpened = false;
						if (this.m_LastSortCriterion != ParksOverviewPanel.SortCriterion.DEFAULT) {
								if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.NAME) {
										this.SortByNames();
								} else if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.LEVEL) {
										this.SortByLevels();
								} else if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.TYPE) {
										this.SortByType();
								} else if (this.m_LastSortCriterion == ParksOverviewPanel.SortCriterion.VISITORS) {
										this.SortByVisitors();
								}
						}
				}
				// Refreshes every frame while the panel is visible, once the transport manager
				// exists and a level has loaded.
				if (this.component.isVisible && Singleton<TransportManager>.exists && this.m_levelLoaded) {
						this.RefreshParks();
				}
		}

		private static int CompareNames(UIComponent left, UIComponent right)
		{
				// A null on either side counts as equal.
				if (left == null || right == null) {
						return 0;
				}
				var component = left.GetComponent<ParksOverviewListItem>();
				var component2 = right.GetComponent<ParksOverviewListItem>();
				// Compares row names naturally; rows with no bound park compare as empty strings.
				return OverviewPanelBase.NaturalCompare(component.parkName, component2.parkName);
		}

		private static int CompareNamesInverse(UIComponent left, UIComponent right)
		{
				// Swapping the arguments reverses the order, including every tie-break.
				return (!(left == null) && !(right == null)) ? ParksOverviewPanel.CompareNames(right, left) : 0;
		}

		private static int CompareTypes(UIComponent left, UIComponent right)
		{
				if (left == null || right == null) {
						return 0;
				}
				var component = left.GetComponent<ParksOverviewListItem>();
				var component2 = right.GetComponent<ParksOverviewListItem>();
				// Types are compared by their enum names as text, not by numeric value, and ties
				// fall back to the park name.
				int num = OverviewPanelBase.NaturalCompare(component.parkType.ToString(), component2.parkType.ToString());
				if (num != 0) {
						return num;
				}
				return ParksOverviewPanel.CompareNames(left, right);
		}

		private static int CompareTypesInverse(UIComponent left, UIComponent right)
		{
				return (!(left == null) && !(right == null)) ? ParksOverviewPanel.CompareTypes(right, left) : 0;
		}

		private static int CompareVisitors(UIComponent left, UIComponent right)
		{
				if (left == null || right == null) {
						return 0;
				}
				var component = left.GetComponent<ParksOverviewListItem>();
				var component2 = right.GetComponent<ParksOverviewListItem>();
				uint visitors = component.visitors;
				uint visitors2 = component2.visitors;
				// Fewer visitors sort first; equal counts are broken by level, progress, gate and
				// name through CompareLevels.
				if (visitors > visitors2) {
						return 1;
				}
				if (visitors < visitors2) {
						return -1;
				}
				return ParksOverviewPanel.CompareLevels(left, right);
		}

		private static int CompareVisitorsInverse(UIComponent left, UIComponent right)
		{
				return (!(left == null) && !(right == null)) ? ParksOverviewPanel.CompareVisitors(right, left) : 0;
		}

		private static int CompareLevels(UIComponent left, UIComponent right)
		{
				if (left == null || right == null) {
						return 0;
				}
				var component = left.GetComponent<ParksOverviewListItem>();
				var component2 = right.GetComponent<ParksOverviewListItem>();
				int parkLevel = component.parkLevel;
				int parkLevel2 = component2.parkLevel;
				// The keys are compared in turn: level, then progress to the next level, then
				// having a main gate (gated parks come last in ascending order), then name. Two
				// level-1 parks with progress 0.4 and 0.7 sort with 0.4 first.
				if (parkLevel > parkLevel2) {
						return 1;
				}
				if (parkLevel < parkLevel2) {
						return -1;
				}
				float progressToNextLevel = component.progressToNextLevel;
				float progressToNextLevel2 = component2.progressToNextLevel;
				if (progressToNextLevel > progressToNextLevel2) {
						return 1;
				}
				if (progressToNextLevel < progressToNextLevel2) {
						return -1;
				}
				if (component.hasGate && !component2.hasGate) {
						return 1;
				}
				if (!component.hasGate && component2.hasGate) {
						return -1;
				}
				return ParksOverviewPanel.CompareNames(left, right);
		}

		private static int CompareLevelsInverse(UIComponent left, UIComponent right)
		{
				return (!(left == null) && !(right == null)) ? ParksOverviewPanel.CompareLevels(right, left) : 0;
		}

		public void RefreshParks()
		{
				if (Singleton<DistrictManager>.exists) {
						// The list is sized before binding so that values holds one row per valid
						// park; slot 0 is never scanned.
						UIPanel[] values = this.m_ParksList.SetItemCount(this.CountParkAreas());
						int num = 0;
						// This loop must use the same bounds and IsValidParkArea test as
						// CountParkAreas, or num would run past the rows that SetItemCount
						// created.
						for (int i = 1; i < 128; i++) {
								if (this.IsValidParkArea(i)) {
										ParksOverviewListItem component = values[num].GetComponent<ParksOverviewListItem>();
										component.Refresh(i);
										num++;
								}
						}
						this.RefreshParkAreaCount();
				}
		}

		private int CountParkAreas()
		{
				int num = 0;
				for (int i = 1; i < 128; i++) {
						if (this.IsValidParkArea(i)) {
								num++;
						}
				}
				return num;
		}

		private bool IsValidParkArea(int id)
		{
				// A slot counts when its flags are not None and its type is one of the four
				// listed; other park types are left out of the list.
				return Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)id].m_flags != DistrictPark.Flags.None
						&& (Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)id].m_parkType == DistrictPark.ParkType.Generic
						|| Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)id].m_parkType == DistrictPark.ParkType.AmusementPark
						|| Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)id].m_parkType == DistrictPark.ParkType.NatureReserve
						|| Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)id].m_parkType == DistrictPark.ParkType.Zoo);
		}

		private void RefreshParkAreaCount()
		{
				// Counts the slots again rather than using the row count. It is also called on
				// locale change, so the text follows the new language.
				this.m_ParkCountLabel.text = StringUtils.SafeFormat(Locale.Get("PARKSOVERVIEW_PARKSCOUNT"), this.CountParkAreas().ToString());
		}

		private void OnLocaleChanged()
		{
				this.RefreshParkAreaCount();
		}

		public void OnClosed()
		{
				// Hides this panel through the UI library, using its class name.
				UIView.library.Hide(base.GetType().Name, -1);
		}
}
