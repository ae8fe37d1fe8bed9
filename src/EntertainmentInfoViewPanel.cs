/*
 * Drives a tabbed info-view panel. Start looks up child controls and hides one tab when a DLC
 * isn't owned. It also subscribes to tab changes, which push the chosen sub-mode to the
 * InfoManager and update a label and a legend container. Each UpdatePanel call first waits for
 * loading to finish so it can color the legend sprites and gradient once. It then enables or
 * disables two tabs by a milestone's progress and syncs the selected tab to the manager's next
 * sub-mode.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class EntertainmentInfoViewPanel : InfoViewPanel
{
	private bool m_initialized;

	private UIPanel m_parkAreasContainer;

	private UILabel m_buildingLabel;

	private UIButton m_parksPlazasTab;

	private UIButton m_parkAreasTab;

	protected override void Start()
	{
		base.Start();

		this.m_parkAreasContainer = base.Find<UIPanel>("LegendParks");
		this.m_buildingLabel = base.Find<UILabel>("BuildingLabel");
		this.m_parksPlazasTab = base.Find<UIButton>("ParkNPlazas");
		this.m_parkAreasTab = base.Find<UIButton>("Parks");

		// Without the DLC the "Parks" tab is hidden, and the two remaining tabs are widened to
		// fill its space.
		if (!SteamHelper.IsDLCOwned (SteamHelper.DLC.ParksDLC)) {
			base.Find<UIButton>("ParkNPlazas").width = 272f;
			base.Find<UIButton>("UniqueBuildings").width = 272f;
			base.Find<UIButton>("Parks").Hide();
		}

		m_Tabstrip.eventSelectedIndexChanged += delegate(UIComponent sender, int id) {
			if (Singleton<InfoManager>.exists)
			{
				// Only a selection that differs from the pending sub-mode sets the override flag.
				// Selecting the index UpdatePanel reads from NextSubMode leaves the flag
				// untouched.
				if (id != (int)Singleton<InfoManager>.instance.NextSubMode)
				{
					ToolBase.OverrideInfoMode = true;
				}
				Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
			}
			m_buildingLabel.text = Locale.Get("ENTERTAINMENTINFOVIEW_BUILDING", id);
			// The park-area legend is shown only for tab indices 2 and above, so tabs 0 and 1 hide
			// it.
			m_parkAreasContainer.isVisible = (id > 1);
		};
	}

	public void OnOpenParksOverviewPanel()
	{
		UIView.library.Show<ParksOverviewPanel>("ParksOverviewPanel");
	}

	protected override void UpdatePanel()
	{
		// While loading is incomplete the method returns before the milestone and tab code, so
		// nothing else updates until loading ends. Without a LoadingManager the color setup is
		// skipped but the flag is still set.
		if (!m_initialized)
		{
			if (Singleton<LoadingManager>.exists)
			{
				if (!Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					return;
				}
				if (Singleton<InfoManager>.exists)
				{
					UISprite uisprite = base.Find<UISprite>("ColorActive");
					UISprite uisprite2 = base.Find<UISprite>("ColorInactive");
					uisprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[20].m_activeColor;
					uisprite2.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[20].m_inactiveColor;
					UITextureSprite uitextureSprite = base.Find<UITextureSprite>("RateGradient");
					uitextureSprite.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[20].m_negativeColor);
					uitextureSprite.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[20].m_targetColor);
				}
			}
			m_initialized = true;
		}
		
		if( Singleton<UnlockManager>.exists ) { 
			// Both park tabs are gated by the same milestone. While it isn't passed they are
			// disabled and show its description as their tooltip.
			MilestoneInfo milestoneInfo = Singleton<UnlockManager>.instance.m_properties.m_progressionMilestones[2];
            MilestoneInfo.ProgressInfo localizedProgress = milestoneInfo.GetLocalizedProgress();
			
			m_parksPlazasTab.isEnabled = localizedProgress.m_passed;
			m_parkAreasTab.isEnabled = localizedProgress.m_passed;
            if (localizedProgress.m_passed) {
                m_parksPlazasTab.tooltip = string.Empty;
                m_parkAreasTab.tooltip = string.Empty;
            } else {
                m_parksPlazasTab.tooltip = localizedProgress.m_description;
                m_parkAreasTab.tooltip = localizedProgress.m_description;
			}
		}

		if( Singleton<InfoManager>.exists ) {
			// Runs on every update, so the tab strip keeps following the manager's next sub-mode.
			this.m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
		}
	}
}
