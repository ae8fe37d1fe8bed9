/*
 * Shows health, healthcare capacity and deathcare figures, plus a tab strip that switches the info
 * sub-mode. Start hooks the tab strip and finds the controls by name. The first UpdatePanel call
 * after loading completes applies colors and gradient settings once, and later calls read figures
 * from district slot 0 into meters and labels. All tab and figure updates sit inside an
 * InfoManager existence check, so without one nothing is refreshed.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class HealthInfoViewPanel : InfoViewPanel
{
	protected override void Start()
	{
		base.Start();
		// Picking a tab asks InfoManager to switch to NextMode with the tab index as the sub-mode.
		// The override flag is raised only when the index differs from NextSubMode. When
		// UpdatePanel syncs the tab to NextSubMode the two match, so that sync raises no override
		// even if it fires this event.
		this.m_Tabstrip.eventSelectedIndexChanged += delegate(UIComponent sender, int id)
		{
			if (Singleton<InfoManager>.exists)
			{
				if (id != (int)Singleton<InfoManager>.instance.NextSubMode)
				{
					ToolBase.OverrideInfoMode = true;
				}
				Singleton<InfoManager>.instance.SetCurrentMode(Singleton<InfoManager>.instance.NextMode, (InfoManager.SubInfoMode)id);
			}
		};
		this.m_AvgHealthBar = base.Find<UISlider>("AvgHealthBar");
		this.m_AvgHealth = base.Find<UILabel>("AvgHealth");
		this.m_HealthcareMeter = base.Find<UISlider>("HealthcareMeter");
		this.m_Sicks = base.Find<UILabel>("Sicks");
		this.m_HealCapacity = base.Find<UILabel>("HealCapacity");
		this.m_ActiveColor = base.Find<UISprite>("ColorActive");
		this.m_InactiveColor = base.Find<UISprite>("ColorInactive");
		this.m_Health = base.Find<UITextureSprite>("Coverage");
		this.m_CoverageGradient = base.Find<UITextureSprite>("CoverageGradient");
		this.m_DeathcareMeter = base.Find<UISlider>("DeathcareMeter");
		this.m_CrematoriumCapacity = base.Find<UILabel>("CrematoriumCapacity");
		this.m_Deceased = base.Find<UILabel>("Deceased");
		this.m_Deads = base.Find<UILabel>("Deads");
		this.m_CemetaryCapacity = base.Find<UILabel>("CemetaryCapacity");
		this.m_CemetaryMeter = base.Find<UISlider>("CemetaryMeter");
		this.m_CemetaryUsage = base.Find<UILabel>("CemetaryUsage");
	}

	protected override void UpdatePanel()
	{
		if (!this.m_initialized)
		{
			if (Singleton<LoadingManager>.exists)
			{
				if (!Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					return;
				}
				if (Singleton<InfoManager>.exists)
				{
					this.m_ActiveColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[4].m_activeColor;
					this.m_InactiveColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[4].m_inactiveColor;
					// The health material takes the negative color as _ColorA and the target color
					// as _ColorB. The cemetery background below uses the reverse order.
					this.m_Health.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[4].m_negativeColor);
					this.m_Health.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[4].m_targetColor);
					this.m_Health.renderMaterial.SetFloat("_Step", 0.16666667f);
					this.m_Health.renderMaterial.SetFloat("_Scalar", 1.2f);
					this.m_Health.renderMaterial.SetFloat("_Offset", 0f);
					// The average-health bar copies the material after all of its settings are
					// made, so it ends up matching.
					this.m_AvgHealthBar.Find<UITextureSprite>("Background").renderMaterial.CopyPropertiesFromMaterial(this.m_Health.renderMaterial);
				}
				if (Singleton<CoverageManager>.exists)
				{
					this.m_CoverageGradient.renderMaterial.SetColor("_ColorA", Singleton<CoverageManager>.instance.m_properties.m_badCoverage);
					this.m_CoverageGradient.renderMaterial.SetColor("_ColorB", Singleton<CoverageManager>.instance.m_properties.m_goodCoverage);
				}
				if (Singleton<InfoManager>.exists)
				{
					UITextureSprite cemetaryBackground = this.m_CemetaryMeter.Find<UITextureSprite>("Background");
					cemetaryBackground.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[4].m_targetColor);
					cemetaryBackground.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[4].m_negativeColor);
					cemetaryBackground.renderMaterial.SetFloat("_Step", 0.16666667f);
					cemetaryBackground.renderMaterial.SetFloat("_Scalar", 1.2f);
					cemetaryBackground.renderMaterial.SetFloat("_Offset", 0f);
				}
			}
			// The flag is set even when no LoadingManager exists, in which case no colors are ever
			// applied.
			this.m_initialized = true;
		}
		if (Singleton<InfoManager>.exists)
		{
			// Keeps the visible tab in step with InfoManager's pending sub-mode.
			this.m_Tabstrip.selectedIndex = (int)Singleton<InfoManager>.instance.NextSubMode;
			int healCapacity = 0;
			int sickCount = 0;
			if (Singleton<DistrictManager>.exists)
			{
				healCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetHealCapacity();
				sickCount = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetSickCount();
			}
			// The healthcare meter hands capacity and sick count to the base GetPercentage, while
			// the cemetery meter divides inline.
			this.m_HealthcareMeter.value = (float)base.GetPercentage(healCapacity, sickCount);
			this.m_Sicks.text = StringUtils.SafeFormat(Locale.Get("INFO_HEALTH_SICKS"), sickCount);
			this.m_HealCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_HEALTH_HEALCAPACITY"), healCapacity);
			if (Singleton<DistrictManager>.exists)
			{
				// Final health is cast to int, so the label shows a whole number such as 72%.
				// Without a DistrictManager, the bar and label keep their previous values.
				int averageHealth = (int)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_residentialData.m_finalHealth;
				this.m_AvgHealthBar.value = (float)averageHealth;
				this.m_AvgHealth.text = Locale.Get("INFO_HEALTH_AVERAGE") + " - " + averageHealth + "%";
			}
			int deadCapacity = 0;
			int deadAmount = 0;
			int cremateCapacity = 0;
			int deadCount = 0;
			if (Singleton<DistrictManager>.exists)
			{
				deadCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetDeadCapacity();
				deadAmount = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetDeadAmount();
				cremateCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetCremateCapacity();
				deadCount = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetDeadCount();
			}
			// Cemetery usage is stored amount over capacity as a percentage, so 50 of 200 gives
			// 25. Zero capacity sets 0, which avoids NaN or Infinity from the float division.
			if (deadCapacity > 0)
			{
				this.m_CemetaryMeter.value = (float)deadAmount / (float)deadCapacity * 100f;
			}
			else
			{
				this.m_CemetaryMeter.value = 0f;
			}
			this.m_DeathcareMeter.value = (float)base.GetPercentage(cremateCapacity, deadCount);
			this.m_Deads.text = StringUtils.SafeFormat(Locale.Get("INFO_HEALTH_DEADS"), deadAmount);
			this.m_CemetaryCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_HEALTH_CEMETARYCAPACITY"), deadCapacity);
			this.m_CrematoriumCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_HEALTH_CREMATORIUMCAPACITY"), cremateCapacity);
			this.m_Deceased.text = StringUtils.SafeFormat(Locale.Get("INFO_HEALTH_DECEASED"), deadCount);
			// Like the other usage labels, this text reuses the meter's value.
			this.m_CemetaryUsage.text = Locale.Get("INFO_HEALTH_CEMETARYUSAGE") + " - " + this.m_CemetaryMeter.value + "%";
		}
	}

	private UISprite m_ActiveColor;

	private UISprite m_InactiveColor;

	/// <summary>
	/// Texture sprite named Coverage in the layout. Its material is the template copied to the
	/// average-health bar.
	/// </summary>
	private UITextureSprite m_Health;

	private UITextureSprite m_CoverageGradient;

	private UISlider m_AvgHealthBar;

	private UILabel m_AvgHealth;

	private UISlider m_HealthcareMeter;

	private UILabel m_Sicks;

	private UILabel m_HealCapacity;

	private UISlider m_DeathcareMeter;

	private UISlider m_CemetaryMeter;

	private UILabel m_CemetaryUsage;

	private UILabel m_CemetaryCapacity;

	private UILabel m_Deads;

	private UILabel m_CrematoriumCapacity;

	private UILabel m_Deceased;

	private bool m_initialized;
}
