/*
 * One row of the parks overview list, bound to a park slot by Refresh and reading that slot live
 * from the district manager's park buffer. Awake looks up the child controls and hooks the events,
 * and must run before Refresh. Refresh fills in the name, type icon and visitor count, and shows
 * either the level bars or a no-progress label. The public properties return sentinel values while
 * no park is bound, and the overview panel's comparers sort on them. The view button shows the
 * park's world info panel and moves the camera to the park's name location.
 */
using System;
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class ParksOverviewListItem : ToolsModifierControl
{
		/// <summary>
		/// Drives the five bars named Level1Bar to Level5Bar inside the given panel. The array has
		/// exactly five slots, matching the loops in Update.
		/// </summary>
		public class ProgressBarUpdater
		{
				private UIProgressBar[] m_bars;
				private Color32 m_normalColor = Color.white;
				private Color32 m_inProgressColor = new Color32(154, 189, 221, 255);
				private Color32 m_allCompletedColor = Color.yellow;
				private UIComponent m_parentPanel;

				public ProgressBarUpdater(UIComponent panel)
				{
						this.m_parentPanel = panel;
						this.m_bars = new UIProgressBar[5];
						for (var i = 0; i < 5; i++) {
								this.m_bars[i] = panel.Find<UIProgressBar>("Level" + (i + 1) + "Bar");
						}
				}

				public void Update(int parkID)
				{
						// Bars below the current level are filled, the bar at the level shows
						// partial progress, and the rest are emptied. At level 2, bars 0 and 1 are
						// full and white, bar 2 shows progress in light blue, and bars 3 and 4 are
						// zero. At level 5 all five bars are full and yellow, with no partial bar.
						if (parkID > -1) {
								int num = this.ParkLevel(parkID);
								int num2 = 0;
								while (num2 < num) {
										this.m_bars[num2].value = 1f;
										if (num < 5) {
												this.m_bars[num2].progressColor = this.m_normalColor;
										} else {
												this.m_bars[num2].progressColor = this.m_allCompletedColor;
										}
										num2++;
								}
								if (num2 < 5) {
										this.m_bars[num2].value = this.ProgressToNextLevel(parkID);
										this.m_bars[num2].progressColor = this.m_inProgressColor;
										num2++;
								}
								while (num2 < 5) {
										this.m_bars[num2].value = 0f;
										num2++;
								}
								this.m_parentPanel.tooltip = StringUtils.SafeFormat(Locale.Get("PARKINFOPANEL_LEVEL"), num);
						}
				}

				private float ProgressToNextLevel(int parkID)
				{
						// The level table holds six entries per park type, indexed as type times
						// six plus level. The result is the smaller of the two ratios: 500 of 1000
						// visitors and 300 of 400 entertainment give min(0.5, 0.75) = 0.5, so both
						// requirements must be met for a full bar.
						float visitorLevelupRequirement = Singleton<DistrictManager>.instance.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.ParkType(parkID)
								* 6 + this.ParkLevel(parkID)].m_visitorLevelupRequirement;
						float entertainmentLevelupRequirement = Singleton<DistrictManager>.instance.m_properties.m_parkProperties.m_parkLevelInfo[(int)this.ParkType(parkID)
								* 6 + this.ParkLevel(parkID)].m_entertainmentLevelupRequirement;
						float num = (float)Singleton<DistrictManager>.instance.m_parks.m_buffer[parkID].m_totalVisitorCount / visitorLevelupRequirement;
						float num2 = Singleton<DistrictManager>.instance.m_parks.m_buffer[parkID].m_finalEntertainmentAccumulation / entertainmentLevelupRequirement;
						return Mathf.Min(num, num2);
				}

				private int ParkLevel(int parkID)
				{
						return (int)Singleton<DistrictManager>.instance.m_parks.m_buffer[parkID].m_parkLevel;
				}

				private DistrictPark.ParkType ParkType(int parkID)
				{
						return Singleton<DistrictManager>.instance.m_parks.m_buffer[parkID].m_parkType;
				}
		}

		private UISprite m_typeSprite;
		private UILabel m_name;
		private UILabel m_visitors;
		private UIButton m_open;

		private ParksOverviewListItem.ProgressBarUpdater m_progressBarUpdater;
		private UIPanel m_levelProgress;
		private UILabel m_noLevelProgress;
		private UIComponent m_Background;
		private Color32 m_BackgroundColor;

		private bool m_mouseIsOver;

		/// <summary>
		/// Holds -1 while no park is bound; the properties below check it and fall back to sentinel
		/// values.
		/// </summary>
		private int m_lastParkIndex = -1;

		public ParksOverviewListItem()
		{
		}

		private void Awake()
		{
				// Background striping depends on z-order, so it is recomputed whenever the row's
				// position in the list changes.
				this.component.eventZOrderChanged += delegate(UIComponent c, int r) {
						this.SetBackgroundColor();
				};
				this.m_typeSprite = base.Find<UISprite>("TypeSprite");
				this.m_name = base.Find<UILabel>("ParkName");
				this.m_visitors = base.Find<UILabel>("Visitors");
				this.m_open = base.Find<UIButton>("ViewPark");
				this.m_open.eventClick += new MouseEventHandler(this.OnOpenButton);
				this.m_levelProgress = base.Find<UIPanel>("LevelProgress");
				this.m_noLevelProgress = base.Find<UILabel>("NoLevelProgress");
				this.m_progressBarUpdater = new ParksOverviewListItem.ProgressBarUpdater(this.m_levelProgress);
				this.m_Background = base.Find("Background");
				// The original background colour is kept so each SetBackgroundColor call starts
				// from it instead of compounding earlier changes.
				this.m_BackgroundColor = this.m_Background.color;
				this.m_mouseIsOver = false;
				this.component.eventMouseEnter += new MouseEventHandler(this.OnMouseEnter);
				this.component.eventMouseLeave += new MouseEventHandler(this.OnMouseLeave);
		}

		private void OnOpenButton(UIComponent component, UIMouseEventParameter eventParam)
		{
				if (this.m_lastParkIndex != -1) {
						Vector3 nameLocation = Singleton<DistrictManager>.instance.m_parks.m_buffer[this.m_lastParkIndex].m_nameLocation;
						InstanceID empty = default(InstanceID);
						// The park index is narrowed to a byte to fit the instance id's park
						// field.
						empty.Park = (byte)this.m_lastParkIndex;
						WorldInfoPanel.Show<ParkWorldInfoPanel>(nameLocation, empty);
						ToolsModifierControl.cameraController.SetTarget(empty, nameLocation, true);
				}
		}

		public void Refresh(int parkIndex)
		{
				this.m_lastParkIndex = parkIndex;
				DistrictManager instance = Singleton<DistrictManager>.instance;
				this.m_name.text = this.parkName;
				this.m_typeSprite.spriteName = ParksOverviewListItem.GetParkTypeSpriteName(this.parkType);
				this.m_typeSprite.tooltip = Locale.Get("PARKSOVERVIEW_TOOLTIP", this.parkType.ToString());
				this.m_visitors.text = this.visitors.ToString();
				// Only parks with a main gate show the level bars; the others show the no-progress
				// label instead.
				if (Singleton<DistrictManager>.instance.m_parks.m_buffer[(int)parkIndex].m_mainGate != 0) {
						this.m_levelProgress.isVisible = true;
						this.m_noLevelProgress.isVisible = false;
						this.m_progressBarUpdater.Update(parkIndex);
				} else {
						this.m_levelProgress.isVisible = false;
						this.m_noLevelProgress.isVisible = true;
				}
		}

		public bool hasGate
		{
				get
				{
						// Requires an index above zero, so both the unbound -1 and slot 0 report
						// no gate.
						return this.m_lastParkIndex > 0
								&& Singleton<DistrictManager>.instance.m_parks.m_buffer[this.m_lastParkIndex].m_mainGate != 0;
				}
		}

		public string parkName
		{
				get
				{
						if (this.m_lastParkIndex > -1) {
								return Singleton<DistrictManager>.instance.GetParkName(this.m_lastParkIndex);
						}
						return string.Empty;
				}
		}

		public DistrictPark.ParkType parkType
		{
				get
				{
						if (this.m_lastParkIndex > -1) {
								return Singleton<DistrictManager>.instance.m_parks.m_buffer[this.m_lastParkIndex].m_parkType;
						}
						return DistrictPark.ParkType.None;
				}
		}

		public uint visitors
		{
				get
				{
						if (this.m_lastParkIndex > -1) {
								return Singleton<DistrictManager>.instance.m_parks.m_buffer[this.m_lastParkIndex].m_totalVisitorCount;
						}
						// Returns uint.MaxValue for an unbound row, so an ascending visitor sort
						// places it after every bound park.
						return uint.MaxValue;
				}
		}

		public int parkLevel
		{
				get
				{
						if (this.m_lastParkIndex > -1) {
								return (int)Singleton<DistrictManager>.instance.m_parks.m_buffer[this.m_lastParkIndex].m_parkLevel;
						}
						return -1;
				}
		}

		public float progressToNextLevel
		{
				get
				{
						// Uses the same formula as ProgressBarUpdater.ProgressToNextLevel, but
						// through this row's properties. Returns -1 when no park is bound.
						if (this.m_lastParkIndex > -1) {
								float visitorLevelupRequirement = Singleton<DistrictManager>.instance.m_properties.m_parkProperties
										.m_parkLevelInfo[(int)this.parkType * 6 + this.parkLevel].m_visitorLevelupRequirement;
								float entertainmentLevelupRequirement = Singleton<DistrictManager>.instance.m_properties.m_parkProperties
										.m_parkLevelInfo[(int)this.parkType * 6 + this.parkLevel].m_entertainmentLevelupRequirement;
								float num = (float)Singleton<DistrictManager>.instance.m_parks.m_buffer[this.m_lastParkIndex].m_totalVisitorCount
										/ visitorLevelupRequirement;
								float num2 = Singleton<DistrictManager>.instance.m_parks.m_buffer[this.m_lastParkIndex].m_finalEntertainmentAccumulation
										/ entertainmentLevelupRequirement;
								return Mathf.Min(num, num2);
						}
						return -1f;
				}
		}

		public static string GetParkTypeSpriteName(DistrictPark.ParkType type)
		{
				switch (type) {
						case DistrictPark.ParkType.Generic:
								return "SubBarBeautificationCityPark";
						case DistrictPark.ParkType.AmusementPark:
								return "SubBarBeautificationAmusementPark";
						case DistrictPark.ParkType.NatureReserve:
								return "SubBarBeautificationNatureReserve";
						case DistrictPark.ParkType.Zoo:
								return "SubBarBeautificationZoo";
				}
				// Park types other than the four listed get an empty sprite name.
				return string.Empty;
		}

		private void OnMouseEnter(UIComponent comp, UIMouseEventParameter param)
		{
		}

		private void OnMouseLeave(UIComponent comp, UIMouseEventParameter param)
		{
		}

		public void SetBackgroundColor()
		{
				var color = m_BackgroundColor;
				// Even z-orders are opaque and odd ones half transparent (127), which alternates
				// the rows. When hovered, each channel is scaled by 1.5 with a cap: 100 becomes
				// 150, while 200 gives 300 and is clamped to 255.
				color.a = (byte)((this.component.zOrder % 2 == 0) ? 255 : 127);
				if (m_mouseIsOver) {
						color.r = (byte)Math.Min(255, (color.r * 3) >> 1);
						color.g = (byte)Math.Min(255, (color.g * 3) >> 1);
						color.b = (byte)Math.Min(255, (color.b * 3) >> 1);
				}
				m_Background.color = color;
		}
}
