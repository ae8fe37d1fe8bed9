/*
 * Shows heating production against consumption. Start finds a meter and two labels, and
 * UpdatePanel reads capacity and consumption from district slot 0 on each call. Before that, once
 * loading completes, UpdatePanel runs a one-time color setup for four legend swatches.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using ColossalFramework.Plugins;
using ColossalFramework.UI;
using UnityEngine;

public class HeatingInfoViewPanel : InfoViewPanel
{
	protected override void Start()
	{
		base.Start();
		this.m_HeatingMeter = base.Find<UISlider>("HeatingMeter");
		this.m_Consumption = base.Find<UILabel>("Consumption");
		this.m_Production = base.Find<UILabel>("Production");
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
				UISprite activeColor = base.Find<UISprite>("ColorActive");
				UISprite inactiveColor = base.Find<UISprite>("ColorInactive");
				UISprite connectedColor = base.Find<UISprite>("ColorConnected");
				UISprite disconnectedColor = base.Find<UISprite>("ColorDisconnected");
				if (Singleton<InfoManager>.exists)
				{
					// The swatches take the active, inactive, target and negative colors from the
					// mode-properties entry at index 22.
					activeColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[22].m_activeColor;
					inactiveColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[22].m_inactiveColor;
					connectedColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[22].m_targetColor;
					disconnectedColor.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[22].m_negativeColor;
				}
			}
			this.m_initialized = true;
		}
		int heatingCapacity = 0;
		int heatingConsumption = 0;
		if (Singleton<DistrictManager>.exists)
		{
			heatingCapacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetHeatingCapacity();
			heatingConsumption = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetHeatingConsumption();
		}
		// The labels show thousands using integer division, so a consumption of 2500 displays as 2
		// and anything under 1000 as 0. The meter still uses the raw values.
		this.m_HeatingMeter.value = (float)base.GetPercentage(heatingCapacity, heatingConsumption);
		this.m_Consumption.text = StringUtils.SafeFormat(Locale.Get("INFO_HEATING_CONSUMPTION"), heatingConsumption / 1000);
		this.m_Production.text = StringUtils.SafeFormat(Locale.Get("INFO_HEATING_PRODUCTION"), heatingCapacity / 1000);
	}

	private UISlider m_HeatingMeter;

	private UILabel m_Consumption;

	private UILabel m_Production;

	/// <summary>
	/// Set by the first update that gets past loading, so the swatch colors are applied once.
	/// </summary>
	private bool m_initialized;
}
