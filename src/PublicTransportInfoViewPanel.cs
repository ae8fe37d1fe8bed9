/*
 * Shows, for each public transport mode, the average number of resident and tourist passengers,
 * and lets the player open a detail panel on a chosen tab. Start caches the count labels and
 * places the detail panel against this panel's right edge. UpdatePanel first does a one-time setup
 * once loading has finished: it wires the detail buttons, shows or hides rows by DLC ownership or
 * loaded transport types, colours legends and backgrounds, and re-lays out the panel. After that,
 * every call reads the counts from the transport manager, writes them into the labels and sums the
 * totals.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class PublicTransportInfoViewPanel : InfoViewPanel
{
	/// <summary>
	/// Each mode has a Citizens/Tourists label pair, looked up by child name in Start and rewritten
	/// on every UpdatePanel call.
	/// </summary>
	private UILabel m_BusCitizens;

	private UILabel m_BusTourists;

	private UILabel m_MetroCitizens;

	private UILabel m_MetroTourists;

	private UILabel m_TrainCitizens;

	private UILabel m_TrainTourists;

	private UILabel m_ShipCitizens;

	private UILabel m_ShipTourists;

	private UILabel m_PlaneCitizens;

	private UILabel m_PlaneTourists;

	private UILabel m_TaxiCitizens;

	private UILabel m_TaxiTourists;

	private UILabel m_TramCitizens;

	private UILabel m_TramTourists;

	private UILabel m_MonorailCitizens;

	private UILabel m_MonorailTourists;

	private UILabel m_CableCarCitizens;

	private UILabel m_CableCarTourists;

	/// <summary>
	/// These totals are sums of the nine per-mode counts shown above, not values read separately
	/// from the transport manager.
	/// </summary>
	private UILabel m_TotalCitizens;

	private UILabel m_TotalTourists;

	/// <summary>
	/// Set after the first UpdatePanel pass that gets past the loading check, so button handlers
	/// are attached only once; without it every update would add another click handler and each
	/// click would open the detail panel repeatedly.
	/// </summary>
	private bool m_initialized;

	/// <summary>
	/// Base Start runs first so the panel's component and child lookups are ready before the labels
	/// are fetched.
	/// </summary>
	protected override void Start()
	{
		base.Start();
		this.m_BusCitizens = base.Find<UILabel>("BusCitizens");
		this.m_BusTourists = base.Find<UILabel>("BusTourists");
		this.m_MetroCitizens = base.Find<UILabel>("MetroCitizens");
		this.m_MetroTourists = base.Find<UILabel>("MetroTourists");
		this.m_TrainCitizens = base.Find<UILabel>("TrainCitizens");
		this.m_TrainTourists = base.Find<UILabel>("TrainTourists");
		this.m_ShipCitizens = base.Find<UILabel>("ShipCitizens");
		this.m_ShipTourists = base.Find<UILabel>("ShipTourists");
		this.m_PlaneCitizens = base.Find<UILabel>("PlaneCitizens");
		this.m_PlaneTourists = base.Find<UILabel>("PlaneTourists");
		this.m_TaxiCitizens = base.Find<UILabel>("TaxiCitizens");
		this.m_TaxiTourists = base.Find<UILabel>("TaxiTourists");
		this.m_TramCitizens = base.Find<UILabel>("TramCitizens");
		this.m_TramTourists = base.Find<UILabel>("TramTourists");
		this.m_MonorailCitizens = base.Find<UILabel>("MonorailCitizens");
		this.m_MonorailTourists = base.Find<UILabel>("MonorailTourists");
		this.m_CableCarCitizens = base.Find<UILabel>("CableCarCitizens");
		this.m_CableCarTourists = base.Find<UILabel>("CableCarTourists");
		this.m_TotalCitizens = base.Find<UILabel>("TotalCitizens");
		this.m_TotalTourists = base.Find<UILabel>("TotalTourists");
		// Get does not open the detail panel; the null check covers the case where none is
		// returned, and the position is only set when one exists.
		PublicTransportDetailPanel publicTransportDetailPanel = UIView.library.Get<PublicTransportDetailPanel>("PublicTransportDetailPanel");
		if (publicTransportDetailPanel != null)
		{
			// Places the detail panel flush against this panel's right edge, for example a panel
			// at x 100 that is 300 wide puts it at x 400.
			publicTransportDetailPanel.SetPosition(base.component.absolutePosition + new Vector3(base.component.size.x, 0f, 0f));
		}
	}

	/// <summary>
	/// idx is a tab index of the detail panel, assigned by the button handlers in UpdatePanel: bus
	/// 0, tram 1, metro 2, train 3, ship 4, plane 5, monorail 6.
	/// </summary>
	private void OpenDetailPanel(int idx)
	{
		PublicTransportDetailPanel publicTransportDetailPanel = UIView.library.Show<PublicTransportDetailPanel>("PublicTransportDetailPanel", true, false);
		// The tab is chosen before repositioning, and the position is recomputed on every open so
		// it follows this panel if it has moved since Start.
		publicTransportDetailPanel.SetActiveTab(idx);
		publicTransportDetailPanel.SetPosition(base.component.absolutePosition + new Vector3(base.component.size.x, 0f, 0f));
	}

	/// <summary>
	/// Same as OpenDetailPanel but never calls SetActiveTab, so the tab selection is left as it is.
	/// </summary>
	public void OpenDetailPanelDefaultTab()
	{
		PublicTransportDetailPanel publicTransportDetailPanel = UIView.library.Show<PublicTransportDetailPanel>("PublicTransportDetailPanel", true, false);
		publicTransportDetailPanel.SetPosition(base.component.absolutePosition + new Vector3(base.component.size.x, 0f, 0f));
	}

	/// <summary>
	/// Replaces the colour's alpha with the panel's current opacity; a palette colour with alpha 1
	/// on a panel at opacity 0.5 is applied with alpha 0.5.
	/// </summary>
	private void SetSpriteColor(UIPanel entry, Color col)
	{
		col.a = entry.opacity;
		entry.color = col;
	}

	protected override void UpdatePanel()
	{
		if (!this.m_initialized)
		{
			// If no LoadingManager exists, the whole setup block is skipped but m_initialized is
			// still set below, so it is never attempted again.
			if (Singleton<LoadingManager>.exists)
			{
				if (!Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					// Returning here leaves m_initialized false, so setup is retried on the next
					// update, and the labels are not refreshed until loading completes.
					return;
				}
				// DLC ownership decides the ship, plane and monorail buttons; the tram button
				// depends on whether the tram transport type is loaded.
				bool dlcOwned = SteamHelper.IsDLCOwned(SteamHelper.DLC.InMotionDLC);
				this.Find<UIButton>("BusDetail").eventClick += delegate(UIComponent c, UIMouseEventParameter r)
				{
					// Each handler consumes the click before opening the detail panel on its fixed
					// tab.
					r.Use();
					this.OpenDetailPanel(0);
				};
				UIButton uIButton = this.Find<UIButton>("TramDetail");
				if (Singleton<TransportManager>.instance.TransportTypeLoaded(TransportInfo.TransportType.Tram))
				{
					uIButton.Show();
					uIButton.eventClick += delegate(UIComponent c, UIMouseEventParameter r)
					{
						r.Use();
						this.OpenDetailPanel(1);
					};
				}
				else
				{
					uIButton.Hide();
				}
				this.Find<UIButton>("MetroDetail").eventClick += delegate(UIComponent c, UIMouseEventParameter r)
				{
					r.Use();
					this.OpenDetailPanel(2);
				};
				this.Find<UIButton>("TrainDetail").eventClick += delegate(UIComponent c, UIMouseEventParameter r)
				{
					r.Use();
					this.OpenDetailPanel(3);
				};
				UIButton uIButton2 = this.Find<UIButton>("ShipDetail");
				if (dlcOwned)
				{
					uIButton2.Show();
					uIButton2.eventClick += delegate(UIComponent c, UIMouseEventParameter r)
					{
						r.Use();
						this.OpenDetailPanel(4);
					};
				}
				else
				{
					uIButton2.Hide();
				}
				UIButton uIButton3 = this.Find<UIButton>("PlaneDetail");
				if (dlcOwned)
				{
					uIButton3.Show();
					uIButton3.eventClick += delegate(UIComponent c, UIMouseEventParameter r)
					{
						r.Use();
						this.OpenDetailPanel(5);
					};
				}
				else
				{
					uIButton3.Hide();
				}
				UIButton uIButton4 = this.Find<UIButton>("MonorailDetail");
				if (dlcOwned)
				{
					uIButton4.Show();
					uIButton4.eventClick += delegate(UIComponent c, UIMouseEventParameter r)
					{
						r.Use();
						this.OpenDetailPanel(6);
					};
				}
				else
				{
					uIButton4.Hide();
				}
				// Legends, backgrounds, passenger arrays and colour arrays share one index scheme
				// that differs from the tab indices: bus 0, metro 1, train 2, ship 3, plane 4,
				// taxi 5, tram 6, monorail 8, cable car 9, with index 7 never read here.
				UIComponent uIComponent = this.Find("BusLegend");
				UIComponent uIComponent2 = this.Find("MetroLegend");
				UIComponent uIComponent3 = this.Find("TrainLegend");
				UIComponent uIComponent4 = this.Find("ShipLegend");
				UIComponent uIComponent5 = this.Find("PlaneLegend");
				UIComponent uIComponent6 = this.Find("TaxiLegend");
				UIComponent uIComponent7 = this.Find("TramLegend");
				UIComponent uIComponent8 = this.Find("MonorailLegend");
				UIComponent uIComponent9 = this.Find("CableCarLegend");
				UIPanel background = this.Find<UIPanel>("BusBackground");
				UIPanel background2 = this.Find<UIPanel>("MetroBackground");
				UIPanel background3 = this.Find<UIPanel>("TrainBackground");
				UIPanel background4 = this.Find<UIPanel>("ShipBackground");
				UIPanel background5 = this.Find<UIPanel>("PlaneBackground");
				UIPanel background6 = this.Find<UIPanel>("TaxiBackground");
				UIPanel background7 = this.Find<UIPanel>("TramBackground");
				UIPanel background8 = this.Find<UIPanel>("MonorailBackground");
				UIPanel background9 = this.Find<UIPanel>("CableCarBackground");
				// Without a TransportManager the colours, row visibility and layout are left as
				// authored, yet the panel is still marked initialized.
				if (Singleton<TransportManager>.exists)
				{
					uIComponent.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[0];
					uIComponent2.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[1];
					uIComponent3.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[2];
					uIComponent4.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[3];
					uIComponent5.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[4];
					uIComponent6.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[5];
					uIComponent7.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[6];
					uIComponent8.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[8];
					uIComponent9.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[9];
					uIComponent.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[0];
					uIComponent2.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[1];
					uIComponent3.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[2];
					uIComponent4.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[3];
					uIComponent5.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[4];
					uIComponent6.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[5];
					uIComponent7.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[6];
					uIComponent8.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[8];
					uIComponent9.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[9];
					// Backgrounds are tinted with the active colours while keeping each background
					// panel's own opacity.
					this.SetSpriteColor(background, Singleton<TransportManager>.instance.m_properties.m_transportColors[0]);
					this.SetSpriteColor(background2, Singleton<TransportManager>.instance.m_properties.m_transportColors[1]);
					this.SetSpriteColor(background3, Singleton<TransportManager>.instance.m_properties.m_transportColors[2]);
					this.SetSpriteColor(background4, Singleton<TransportManager>.instance.m_properties.m_transportColors[3]);
					this.SetSpriteColor(background5, Singleton<TransportManager>.instance.m_properties.m_transportColors[4]);
					this.SetSpriteColor(background6, Singleton<TransportManager>.instance.m_properties.m_transportColors[5]);
					this.SetSpriteColor(background7, Singleton<TransportManager>.instance.m_properties.m_transportColors[6]);
					this.SetSpriteColor(background8, Singleton<TransportManager>.instance.m_properties.m_transportColors[8]);
					this.SetSpriteColor(background9, Singleton<TransportManager>.instance.m_properties.m_transportColors[9]);
					// Taxi, tram, monorail and cable car rows are shown only when their transport
					// type is loaded; the legend entry and the row panel are toggled together, and
					// a missing row panel is skipped.
					bool flag = Singleton<TransportManager>.instance.TransportTypeLoaded(TransportInfo.TransportType.Taxi);
					uIComponent6.isVisible = flag;
					UIComponent uIComponent10 = this.Find("TaxiPanel");
					if (uIComponent10 != null)
					{
						uIComponent10.isVisible = flag;
					}
					bool flag2 = Singleton<TransportManager>.instance.TransportTypeLoaded(TransportInfo.TransportType.Tram);
					uIComponent7.isVisible = flag2;
					uIComponent10 = this.Find("TramPanel");
					if (uIComponent10 != null)
					{
						uIComponent10.isVisible = flag2;
					}
					bool flag3 = Singleton<TransportManager>.instance.TransportTypeLoaded(TransportInfo.TransportType.Monorail);
					uIComponent8.isVisible = flag3;
					uIComponent10 = this.Find("MonorailPanel");
					if (uIComponent10 != null)
					{
						uIComponent10.isVisible = flag3;
					}
					bool flag4 = Singleton<TransportManager>.instance.TransportTypeLoaded(TransportInfo.TransportType.CableCar);
					uIComponent9.isVisible = flag4;
					uIComponent10 = this.Find("CableCarPanel");
					if (uIComponent10 != null)
					{
						uIComponent10.isVisible = flag4;
					}
					// Layout runs after the visibility changes so the fitted sizes take the
					// current set of visible rows into account.
					UIComponent transportContainer = this.Find("TransportContainer");
					transportContainer.FitChildrenVertically(5f);
					UIButton linesOverview = this.Find<UIButton>("LinesOverview");
					UIComponent legend = this.Find("Legend");
					// The legend's inner panel is fitted before the legend itself, so the legend's
					// height reflects the inner panel's new size.
					legend.Find("Panel").FitChildrenVertically();
					legend.FitChildrenVertically(5f);
					// Stacks the button 5 below the transport rows and the legend 5 below the
					// button, at the legend's x; a container at y 40 that is 200 high puts the
					// button at 245, and a 30-high button puts the legend at 280.
					linesOverview.relativePosition = new Vector3(legend.relativePosition.x, transportContainer.relativePosition.y + transportContainer.size.y + 5f);
					legend.relativePosition = new Vector3(legend.relativePosition.x, linesOverview.relativePosition.y + linesOverview.size.y + 5f);
					// Finally the whole panel is fitted around the rearranged children with a
					// padding of 10.
					base.component.FitChildrenVertically(10f);
				}
			}
			this.m_initialized = true;
		}
		// Counts are read on every call, including the first one after setup, using each mode's
		// average rather than an instantaneous value.
		TransportManager instance = Singleton<TransportManager>.instance;
		uint num = instance.m_passengers[0].m_residentPassengers.m_averageCount;
		uint num2 = instance.m_passengers[0].m_touristPassengers.m_averageCount;
		uint num3 = instance.m_passengers[1].m_residentPassengers.m_averageCount;
		uint num4 = instance.m_passengers[1].m_touristPassengers.m_averageCount;
		uint num5 = instance.m_passengers[2].m_residentPassengers.m_averageCount;
		uint num6 = instance.m_passengers[2].m_touristPassengers.m_averageCount;
		uint num7 = instance.m_passengers[3].m_residentPassengers.m_averageCount;
		uint num8 = instance.m_passengers[3].m_touristPassengers.m_averageCount;
		uint num9 = instance.m_passengers[4].m_residentPassengers.m_averageCount;
		uint num10 = instance.m_passengers[4].m_touristPassengers.m_averageCount;
		uint num11 = instance.m_passengers[5].m_residentPassengers.m_averageCount;
		uint num12 = instance.m_passengers[5].m_touristPassengers.m_averageCount;
		uint num13 = instance.m_passengers[6].m_residentPassengers.m_averageCount;
		uint num14 = instance.m_passengers[6].m_touristPassengers.m_averageCount;
		uint num15 = instance.m_passengers[8].m_residentPassengers.m_averageCount;
		uint num16 = instance.m_passengers[8].m_touristPassengers.m_averageCount;
		uint num17 = instance.m_passengers[9].m_residentPassengers.m_averageCount;
		uint num18 = instance.m_passengers[9].m_touristPassengers.m_averageCount;
		// Every label uses the same localized count format and differs only in the number it
		// receives.
		this.m_BusCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num);
		this.m_BusTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num2);
		this.m_MetroCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num3);
		this.m_MetroTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num4);
		this.m_TrainCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num5);
		this.m_TrainTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num6);
		this.m_ShipCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num7);
		this.m_ShipTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num8);
		this.m_PlaneCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num9);
		this.m_PlaneTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num10);
		this.m_TaxiCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num11);
		this.m_TaxiTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num12);
		this.m_TramCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num13);
		this.m_TramTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num14);
		this.m_MonorailCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num15);
		this.m_MonorailTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num16);
		this.m_CableCarCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num17);
		this.m_CableCarTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num18);
		// Totals add the nine resident counts and the nine tourist counts as uint, so bus 10 and
		// metro 5 with all other modes at 0 show 15; hidden modes still contribute their counts.
		this.m_TotalCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num9 + num7 + num5 + num3 + num + num11 + num13 + num15 + num17);
		this.m_TotalTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), num10 + num8 + num6 + num4 + num2 + num12 + num14 + num16 + num18);
	}
}
