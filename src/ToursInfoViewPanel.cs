/*
 * Shows average resident and tourist passenger counts for transport entries 10, 11 and 12, which
 * the labels call walking tour, sightseeing bus and balloon, plus totals for each group. Start
 * caches the eight labels. The first UpdatePanel after loading wires the two detail buttons,
 * colours the legends, backgrounds and gradient from the transport and info properties, and marks
 * the panel initialized. Every later call only rewrites the labels. Each detail button opens
 * PublicTransportDetailPanel on a given tab, placed beside this panel.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class ToursInfoViewPanel : InfoViewPanel
{
	protected override void Start()
	{
		base.Start();
		this.m_WalkingTourCitizens = base.Find<UILabel>("WalkingTourCitizens");
		this.m_WalkingTourTourists = base.Find<UILabel>("WalkingTourTourists");
		this.m_SightseeingBusCitizens = base.Find<UILabel>("SightseeingBusCitizens");
		this.m_SightseeingBusTourists = base.Find<UILabel>("SightseeingBusTourists");
		this.m_BalloonCitizens = base.Find<UILabel>("BalloonCitizens");
		this.m_BalloonTourists = base.Find<UILabel>("BalloonTourists");
		this.m_TotalCitizens = base.Find<UILabel>("TotalCitizens");
		this.m_TotalTourists = base.Find<UILabel>("TotalTourists");
	}
	private void OpenDetailPanel(int idx)
	{
		// Shows the shared detail panel and selects tab idx. Its position is this panel's absolute
		// position shifted right by this panel's width, so the two sit side by side.
		PublicTransportDetailPanel publicTransportDetailPanel = UIView.library.Show<PublicTransportDetailPanel>("PublicTransportDetailPanel", true, false);
		publicTransportDetailPanel.SetActiveTab(idx);
		publicTransportDetailPanel.SetPosition(base.component.absolutePosition + new Vector3(base.component.size.x, 0f, 0f));
	}
	/// <summary>
	/// Opens tab 8, the same tab the walking tour detail button opens.
	/// </summary>
	public void OpenDetailPanelDefaultTab()
	{
		this.OpenDetailPanel(8);
	}
	/// <summary>
	/// Keeps the panel's current opacity as alpha, so only the RGB of col replaces its colour.
	/// </summary>
	private void SetSpriteColor(UIPanel entry, Color col)
	{
		col.a = entry.opacity;
		entry.color = col;
	}
	protected override void UpdatePanel()
	{
		// If LoadingManager does not exist, m_initialized is still set with nothing wired, and
		// setup is not attempted again. If it exists but loading is unfinished, the method returns
		// before the labels are refreshed and retries on the next call.
		if (!this.m_initialized)
		{
			if (Singleton<LoadingManager>.exists)
			{
				if (!Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					return;
				}
				UIButton walkingTourDetail = base.Find<UIButton>("WalkingTourDetail");
				// Because of the m_initialized guard, each handler is subscribed only once. The
				// click is marked as used before the detail panel opens.
				walkingTourDetail.eventClick += delegate(UIComponent c, UIMouseEventParameter r)
				{
					r.Use();
					this.OpenDetailPanel(8);
				};
				UIButton sightseeingBusDetail = base.Find<UIButton>("SightseeingBusDetail");
				sightseeingBusDetail.eventClick += delegate(UIComponent c, UIMouseEventParameter r)
				{
					r.Use();
					this.OpenDetailPanel(9);
				};
				UIComponent walkingTourLegend = base.Find("WalkingTourLegend");
				UIComponent sightseeingBusLegend = base.Find("SightseeingBusLegend");
				UIComponent balloonLegend = base.Find("BalloonLegend");
				UIPanel walkingTourBackground = base.Find<UIPanel>("WalkingTourBackground");
				UIPanel sightseeingBusBackground = base.Find<UIPanel>("SightseeingBusBackground");
				UIPanel balloonBackground = base.Find<UIPanel>("BalloonBackground");
				if (Singleton<TransportManager>.exists)
				{
					// Legend swatches and backgrounds use the same indices 10–12 as the passenger
					// counts below, so colours and numbers stay matched per row.
					walkingTourLegend.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[10];
					sightseeingBusLegend.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[11];
					balloonLegend.Find<UISprite>("ColorActive").color = Singleton<TransportManager>.instance.m_properties.m_transportColors[12];
					walkingTourLegend.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[10];
					sightseeingBusLegend.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[11];
					balloonLegend.Find<UISprite>("ColorInactive").color = Singleton<TransportManager>.instance.m_properties.m_inactiveColors[12];
					// Backgrounds go through SetSpriteColor so their existing opacity is kept.
					this.SetSpriteColor(walkingTourBackground, Singleton<TransportManager>.instance.m_properties.m_transportColors[10]);
					this.SetSpriteColor(sightseeingBusBackground, Singleton<TransportManager>.instance.m_properties.m_transportColors[11]);
					this.SetSpriteColor(balloonBackground, Singleton<TransportManager>.instance.m_properties.m_transportColors[12]);
				}
				UITextureSprite sprite = base.Find<UITextureSprite>("Gradient");
				if (Singleton<InfoManager>.exists)
				{
					sprite.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
					sprite.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[32].m_activeColorB);
					sprite.renderMaterial.SetColor("_ColorC", Singleton<InfoManager>.instance.m_properties.m_modeProperties[32].m_activeColor);
					// The step here differs from the 0.02 used by the tourism gradients. Scalar
					// and offset are the same.
					sprite.renderMaterial.SetFloat("_Step", 0.22222222f);
					sprite.renderMaterial.SetFloat("_Scalar", 1.1f);
					sprite.renderMaterial.SetFloat("_Offset", 0f);
				}
			}
			this.m_initialized = true;
		}
		// Passenger entries are read by index for residents and tourists, with no existence check
		// on TransportManager.
		TransportManager instance = Singleton<TransportManager>.instance;
		uint averageCount = instance.m_passengers[10].m_residentPassengers.m_averageCount;
		uint averageCount2 = instance.m_passengers[10].m_touristPassengers.m_averageCount;
		uint averageCount3 = instance.m_passengers[11].m_residentPassengers.m_averageCount;
		uint averageCount4 = instance.m_passengers[11].m_touristPassengers.m_averageCount;
		uint averageCount5 = instance.m_passengers[12].m_residentPassengers.m_averageCount;
		uint averageCount6 = instance.m_passengers[12].m_touristPassengers.m_averageCount;
		this.m_WalkingTourCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount);
		this.m_WalkingTourTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount2);
		this.m_SightseeingBusCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount3);
		this.m_SightseeingBusTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount4);
		this.m_BalloonCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount5);
		this.m_BalloonTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount6);
		// Totals add the uint averages across the three entries. For example, residents 5, 3 and 2
		// give 10.
		this.m_TotalCitizens.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount3 + averageCount + averageCount5);
		this.m_TotalTourists.text = StringUtils.SafeFormat(Locale.Get("INFO_PUBLICTRANSPORT_COUNT"), averageCount4 + averageCount2 + averageCount6);
	}
	private UILabel m_WalkingTourCitizens;
	private UILabel m_WalkingTourTourists;
	private UILabel m_SightseeingBusCitizens;
	private UILabel m_SightseeingBusTourists;
	private UILabel m_BalloonCitizens;
	private UILabel m_BalloonTourists;
	private UILabel m_TotalCitizens;
	private UILabel m_TotalTourists;
	private bool m_initialized;
}
