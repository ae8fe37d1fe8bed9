/*
 * Shows happiness for four zone types: residential, commercial, industrial and office. Start
 * resolves each group container and then the thumb, bar, label and icon sprite inside it.
 * OnLevelLoaded colors a shared gradient material and copies it onto every bar background. Public
 * properties read the final happiness and home-or-work count of district slot 0, with fallbacks
 * when no DistrictManager exists, and UpdatePanel pushes those values into the controls on each
 * call.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public class HappinessInfoViewPanel : InfoViewPanel
{
	protected override void Start()
	{
		base.Start();
		// The groups are looked up first because each child control below is searched inside its
		// group, not across the whole panel.
		this.m_ResidentialGroup = base.Find("ResidentialGroup");
		this.m_CommercialGroup = base.Find("CommercialGroup");
		this.m_IndustrialGroup = base.Find("IndustrialGroup");
		this.m_OfficeGroup = base.Find("OfficeGroup");
		this.m_ResidentialThumb = this.m_ResidentialGroup.Find<UISprite>("ResidentialThumb");
		this.m_CommercialThumb = this.m_CommercialGroup.Find<UISprite>("CommercialThumb");
		this.m_IndustrialThumb = this.m_IndustrialGroup.Find<UISprite>("IndustrialThumb");
		this.m_OfficeThumb = this.m_OfficeGroup.Find<UISprite>("OfficeThumb");
		this.m_ResidentialBar = this.m_ResidentialGroup.Find<UISlider>("ResidentialBar");
		this.m_CommercialBar = this.m_CommercialGroup.Find<UISlider>("CommercialBar");
		this.m_IndustrialBar = this.m_IndustrialGroup.Find<UISlider>("IndustrialBar");
		this.m_OfficeBar = this.m_OfficeGroup.Find<UISlider>("OfficeBar");
		this.m_ResidentialLabel = this.m_ResidentialGroup.Find<UILabel>("ResidentialLabel");
		this.m_CommercialLabel = this.m_CommercialGroup.Find<UILabel>("CommercialLabel");
		this.m_IndustrialLabel = this.m_IndustrialGroup.Find<UILabel>("IndustrialLabel");
		this.m_OfficeLabel = this.m_OfficeGroup.Find<UILabel>("OfficeLabel");
		this.m_ResidentialSprite = this.m_ResidentialGroup.Find<UISprite>("ResidentialSprite");
		this.m_CommercialSprite = this.m_CommercialGroup.Find<UISprite>("CommercialSprite");
		this.m_IndustrialSprite = this.m_IndustrialGroup.Find<UISprite>("IndustrialSprite");
		this.m_OfficeSprite = this.m_OfficeGroup.Find<UISprite>("OfficeSprite");
	}

	protected override void OnLevelLoaded(SimulationManager.UpdateMode updateMode)
	{
		// Colors come from the mode-properties entry at index 5. Without an InfoManager, the
		// gradient and the bar backgrounds keep their existing material settings.
		UITextureSprite gradient = base.Find<UITextureSprite>("Gradient");
		if (Singleton<InfoManager>.exists)
		{
			gradient.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[5].m_negativeColor);
			gradient.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[5].m_targetColor);
			gradient.renderMaterial.SetFloat("_Step", 0.2f);
			gradient.renderMaterial.SetFloat("_Scalar", 1.25f);
			gradient.renderMaterial.SetFloat("_Offset", 0f);
			// Copying comes after the color and float properties are set on the gradient, so each
			// bar background receives the finished values. Copying earlier would carry the old
			// ones.
			this.m_ResidentialBar.Find<UITextureSprite>("Background").renderMaterial.CopyPropertiesFromMaterial(gradient.renderMaterial);
			this.m_CommercialBar.Find<UITextureSprite>("Background").renderMaterial.CopyPropertiesFromMaterial(gradient.renderMaterial);
			this.m_IndustrialBar.Find<UITextureSprite>("Background").renderMaterial.CopyPropertiesFromMaterial(gradient.renderMaterial);
			this.m_OfficeBar.Find<UITextureSprite>("Background").renderMaterial.CopyPropertiesFromMaterial(gradient.renderMaterial);
		}
	}

	/// <summary>
	/// Maps the residential final happiness through Citizen.GetHappinessLevel to a sprite name, and
	/// falls back to the Bad level's sprite without a DistrictManager. The other three icon
	/// properties follow the same pattern for their own zone data.
	/// </summary>
	public string residentialHappinessIcon
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_residentialData.m_finalHappiness));
			}
			return ToolsModifierControl.GetHappinessString(Citizen.Happiness.Bad);
		}
	}

	/// <summary>
	/// Returns the raw final happiness as a float for the slider, or 0 without a DistrictManager.
	/// The commercial, industrial and office versions differ only in the zone data they read.
	/// </summary>
	public float residentialHappiness
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return (float)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_residentialData.m_finalHappiness;
			}
			return 0f;
		}
	}

	public string commercialHappinessIcon
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_commercialData.m_finalHappiness));
			}
			return ToolsModifierControl.GetHappinessString(Citizen.Happiness.Bad);
		}
	}

	public float commercialHappiness
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return (float)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_commercialData.m_finalHappiness;
			}
			return 0f;
		}
	}

	public string industrialHappinessIcon
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_industrialData.m_finalHappiness));
			}
			return ToolsModifierControl.GetHappinessString(Citizen.Happiness.Bad);
		}
	}

	public float industrialHappiness
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return (float)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_industrialData.m_finalHappiness;
			}
			return 0f;
		}
	}

	public string officeHappinessIcon
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return ToolsModifierControl.GetHappinessString(Citizen.GetHappinessLevel(Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_officeData.m_finalHappiness));
			}
			return ToolsModifierControl.GetHappinessString(Citizen.Happiness.Bad);
		}
	}

	public float officeHappiness
	{
		get
		{
			if (Singleton<DistrictManager>.exists)
			{
				return (float)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_officeData.m_finalHappiness;
			}
			return 0f;
		}
	}

	/// <summary>
	/// True only when a DistrictManager exists and the residential final home-or-work count is
	/// above zero. The &amp;&amp; short-circuit keeps the buffer from being read when the manager
	/// is absent.
	/// </summary>
	public bool residentialExists
	{
		get
		{
			return Singleton<DistrictManager>.exists && Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_residentialData.m_finalHomeOrWorkCount > 0U;
		}
	}

	public bool commercialExists
	{
		get
		{
			return Singleton<DistrictManager>.exists && Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_commercialData.m_finalHomeOrWorkCount > 0U;
		}
	}

	public bool industrialExists
	{
		get
		{
			return Singleton<DistrictManager>.exists && Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_industrialData.m_finalHomeOrWorkCount > 0U;
		}
	}

	public bool officeExists
	{
		get
		{
			return Singleton<DistrictManager>.exists && Singleton<DistrictManager>.instance.m_districts.m_buffer[0].m_officeData.m_finalHomeOrWorkCount > 0U;
		}
	}

	protected override void UpdatePanel()
	{
		// A zone with no homes or workplaces hides its happiness icon and bar thumb and switches
		// its zoning thumb to the Disabled sprite name. With a count of 3 the icon shows; with 0
		// it hides.
		this.m_ResidentialSprite.isVisible = this.residentialExists;
		this.m_CommercialSprite.isVisible = this.commercialExists;
		this.m_IndustrialSprite.isVisible = this.industrialExists;
		this.m_OfficeSprite.isVisible = this.officeExists;
		this.m_ResidentialThumb.spriteName = (this.residentialExists ? "ZoningResidentialLow" : "ZoningResidentialLowDisabled");
		this.m_CommercialThumb.spriteName = (this.commercialExists ? "ZoningCommercialLow" : "ZoningCommercialLowDisabled");
		this.m_IndustrialThumb.spriteName = (this.industrialExists ? "ZoningIndustrial" : "ZoningIndustrialDisabled");
		this.m_OfficeThumb.spriteName = (this.officeExists ? "ZoningOffice" : "ZoningOfficeDisabled");
		this.m_ResidentialBar.thumbObject.isVisible = this.residentialExists;
		this.m_CommercialBar.thumbObject.isVisible = this.commercialExists;
		this.m_IndustrialBar.thumbObject.isVisible = this.industrialExists;
		this.m_OfficeBar.thumbObject.isVisible = this.officeExists;
		// Bar values are assigned even for empty zones, so a hidden thumb still holds a value.
		// Icon names are likewise assigned while the sprite is hidden.
		this.m_ResidentialBar.value = this.residentialHappiness;
		this.m_CommercialBar.value = this.commercialHappiness;
		this.m_IndustrialBar.value = this.industrialHappiness;
		this.m_OfficeBar.value = this.officeHappiness;
		this.m_ResidentialSprite.spriteName = this.residentialHappinessIcon;
		this.m_CommercialSprite.spriteName = this.commercialHappinessIcon;
		this.m_IndustrialSprite.spriteName = this.industrialHappinessIcon;
		this.m_OfficeSprite.spriteName = this.officeHappinessIcon;
		// Each label reads its bar's value back rather than the property, so the text matches what
		// the slider holds.
		this.m_ResidentialLabel.text = Locale.Get("INFO_HAPPINESS_RESIDENTIAL") + " - " + this.m_ResidentialBar.value + "%";
		this.m_CommercialLabel.text = Locale.Get("INFO_HAPPINESS_COMMERCIAL") + " - " + this.m_CommercialBar.value + "%";
		this.m_IndustrialLabel.text = Locale.Get("INFO_HAPPINESS_INDUSTRIAL") + " - " + this.m_IndustrialBar.value + "%";
		this.m_OfficeLabel.text = Locale.Get("INFO_HAPPINESS_OFFICE") + " - " + this.m_OfficeBar.value + "%";
	}

	/// <summary>
	/// Group containers found in Start. They serve only as search roots for the child controls.
	/// </summary>
	private UIComponent m_ResidentialGroup;

	private UIComponent m_CommercialGroup;

	private UIComponent m_IndustrialGroup;

	private UIComponent m_OfficeGroup;

	/// <summary>
	/// Sliders whose value is the zone's happiness and whose thumb is hidden when the zone is
	/// empty. Their Background child gets the gradient material in OnLevelLoaded.
	/// </summary>
	private UISlider m_ResidentialBar;

	private UISlider m_CommercialBar;

	private UISlider m_IndustrialBar;

	private UISlider m_OfficeBar;

	private UISprite m_ResidentialThumb;

	private UISprite m_CommercialThumb;

	private UISprite m_IndustrialThumb;

	private UISprite m_OfficeThumb;

	/// <summary>
	/// Happiness icon sprites: visibility follows the matching exists property, and the sprite name
	/// follows the icon property.
	/// </summary>
	private UISprite m_ResidentialSprite;

	private UISprite m_CommercialSprite;

	private UISprite m_IndustrialSprite;

	private UISprite m_OfficeSprite;

	private UILabel m_ResidentialLabel;

	private UILabel m_CommercialLabel;

	private UILabel m_IndustrialLabel;

	private UILabel m_OfficeLabel;
}
