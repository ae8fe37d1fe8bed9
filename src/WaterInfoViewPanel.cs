/*
 * Shows water supply, sewage and, with the Natural Disasters DLC, water tank figures in the water
 * info view. UpdatePanel first colours the legend and meter sprites once from InfoManager's mode
 * properties after loading finishes. Then each call reads totals from district slot 0, sets the
 * two meters and four labels, updates the tank panels and resizes the panel to its content. Start
 * must have run first, since UpdatePanel uses the labels and meters it looks up.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class WaterInfoViewPanel : InfoViewPanel
{
	private UILabel m_WaterProduction;

	private UILabel m_WaterConsumption;

	private UILabel m_SewageCapacity;

	private UILabel m_SewageAccumulation;

	private UIPanel m_PanelTankMeter;

	private UIPanel m_PanelTankValues;

	private UILabel m_WaterReserves;

	private UISlider m_WaterMeter;

	private UISlider m_SewageMeter;

	private UIProgressBar m_TankMeter;

	/// <summary>
	/// Set once the legend colours are applied, or when no LoadingManager exists; until then
	/// UpdatePanel keeps retrying.
	/// </summary>
	private bool m_initialized;

	protected override void Start()
	{
		base.Start();
		m_WaterProduction = Find<UILabel>("WaterProduction");
		m_WaterConsumption = Find<UILabel>("WaterConsumption");
		m_SewageCapacity = Find<UILabel>("SewageCapacity");
		m_SewageAccumulation = Find<UILabel>("SewageAccumulation");
		m_WaterMeter = Find<UISlider>("WaterMeter");
		m_SewageMeter = Find<UISlider>("SewageMeter");
		m_TankMeter = Find<UIProgressBar>("TankMeter");
		m_PanelTankMeter = Find<UIPanel>("PanelTankMeter");
		m_PanelTankValues = Find<UIPanel>("PanelTankValues");
		m_WaterReserves = Find<UILabel>("TankValues");
	}

	/// <summary>
	/// Keeps the sprite's own opacity as alpha, so recolouring never changes its transparency.
	/// </summary>
	private void SetSpriteColor(UISlicedSprite sprite, Color col)
	{
		col.a = sprite.opacity;
		sprite.color = col;
	}

	protected override void UpdatePanel()
	{
		// While loading is incomplete the whole update is skipped, not only the colouring; if
		// InfoManager is missing the panel is marked initialized with the sprite colours left
		// unchanged.
		if (!m_initialized)
		{
			if (Singleton<LoadingManager>.exists)
			{
				if (Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					UISprite activeSprite = Find<UISprite>("ColorActive");
					UISprite inactiveSprite = Find<UISprite>("ColorInactive");
					UISprite activeSpriteB = Find<UISprite>("ColorActiveB");
					UISprite inactiveSpriteB = Find<UISprite>("ColorInactiveB");
					UISprite waterAndSewageSprite = Find<UISprite>("ColorWaterAndSewage");
					UISprite waterOnlySprite = Find<UISprite>("ColorWaterOnly");
					UISprite noWaterAndSewageSprite = Find<UISprite>("ColorNoWaterAndSewage");
					UISlicedSprite sewageSprite = Find<UISlicedSprite>("SewageSprite");
					UISlicedSprite waterSprite = Find<UISlicedSprite>("WaterSprite");
					UISlicedSprite tankSprite = Find<UISlicedSprite>("TankSprite");
					if (Singleton<InfoManager>.exists)
					{
						activeSprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_activeColor;
						inactiveSprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_inactiveColor;
						activeSpriteB.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_activeColorB;
						inactiveSpriteB.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_inactiveColor;
						// Meter sprites copy the legend colours just set: sewage takes the B
						// active colour, water and tank the plain active colour.
						SetSpriteColor(sewageSprite, activeSpriteB.color);
						SetSpriteColor(waterSprite, activeSprite.color);
						SetSpriteColor(tankSprite, activeSprite.color);
						waterAndSewageSprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_targetColor;
						// Water-only cells use the midpoint between the negative and target
						// colours.
						waterOnlySprite.color = Color.Lerp(Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_negativeColor, Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_targetColor, 0.5f);
						noWaterAndSewageSprite.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[2].m_negativeColor;
					}
				}
				else
				{
					return;
				}
			}
			m_initialized = true;
		}
		// Totals stay 0 when DistrictManager is absent, so the labels then read 0.
		int waterCapacity = 0;
		int waterConsumption = 0;
		int sewageCapacity = 0;
		int sewageAccumulation = 0;
		if (Singleton<DistrictManager>.exists)
		{
			waterCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetWaterCapacity();
			waterConsumption = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetWaterConsumption();
			sewageCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetSewageCapacity();
			sewageAccumulation = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetSewageAccumulation();
		}
		m_WaterMeter.value = GetPercentage(waterCapacity, waterConsumption);
		m_SewageMeter.value = GetPercentage(sewageCapacity, sewageAccumulation);
		m_WaterProduction.text = StringUtils.SafeFormat(Locale.Get("INFO_WATER_PRODUCTION"), waterCapacity);
		m_WaterConsumption.text = StringUtils.SafeFormat(Locale.Get("INFO_WATER_CONSUMPTION"), waterConsumption);
		m_SewageCapacity.text = StringUtils.SafeFormat(Locale.Get("INFO_WATER_SEWAGECAPACITY"), sewageCapacity);
		m_SewageAccumulation.text = StringUtils.SafeFormat(Locale.Get("INFO_WATER_SEWAGEACCUMULATION"), sewageAccumulation);
		// Stays 0 when storage capacity is 0, which avoids dividing by zero; otherwise 300 stored
		// of 1200 gives round(25.0) = 25.
		int tankPercentage = 0;
		int storageAmount = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetWaterStorageAmount();
		int storageCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetWaterStorageCapacity();
		// Tank panels are shown only when SteamHelper reports the Natural Disasters DLC as owned,
		// and hidden otherwise.
		if (SteamHelper.IsDLCOwned(SteamHelper.DLC.NaturalDisastersDLC))
		{
			if (Singleton<DistrictManager>.exists)
			{
				m_PanelTankMeter.isVisible = true;
				m_PanelTankValues.isVisible = true;
				m_WaterReserves.text = StringUtils.SafeFormat(Locale.Get("WATERINFOPANEL_TANK"), new object[2] { storageAmount, storageCapacity });
				if (storageCapacity > 0)
				{
					tankPercentage = Mathf.RoundToInt((float)storageAmount / (float)storageCapacity * 100f);
				}
				m_TankMeter.value = tankPercentage;
			}
		}
		else
		{
			m_PanelTankMeter.isVisible = false;
			m_PanelTankValues.isVisible = false;
		}
		// Runs on every update so the panel height follows the tank panels appearing or hiding.
		RefreshHeight();
	}

	private void RefreshHeight()
	{
		// The cast requires the component to be a UIPanel; autoLayout is switched on with a
		// vertical direction and then off again before FitChildrenVertically fits the panel height
		// to its children.
		UIPanel panel = (UIPanel)base.component;
		panel.autoLayoutDirection = LayoutDirection.Vertical;
		panel.autoLayout = true;
		panel.autoLayout = false;
		panel.FitChildrenVertically();
	}
}
