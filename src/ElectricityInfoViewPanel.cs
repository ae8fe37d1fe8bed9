/*
 * Shows the electricity panel. After loading completes, it colors four legend swatches once from
 * the InfoManager mode properties at index 1. On every update it reads capacity and consumption
 * from entry 0 of the district buffer into a meter and two labels. Start must run before
 * UpdatePanel, which uses the controls Start finds.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using ColossalFramework.Math;
using UnityEngine;

// INFO PANEL for electricity
public class ElectricityInfoViewPanel : InfoViewPanel
{
    private UISlider m_ElectricityMeter;
    private UILabel m_Consumption;
    private UILabel m_Production;

    private bool m_initialized;

    protected override void Start()
    {
        base.Start();
        this.m_ElectricityMeter = base.Find<UISlider>("ElectricityMeter");
        this.m_Consumption = base.Find<UILabel>("Consumption");
        this.m_Production = base.Find<UILabel>("Production");
    }

    protected override void UpdatePanel()
    {
        if (!this.m_initialized)
        {
            // Without a LoadingManager, setup is skipped and the flag is set. An unfinished load
            // returns before the readings, so the meter and labels stay unset until loading
            // completes.
            if (LoadingManager.exists)
            {
                if (LoadingManager.instance.m_loadingComplete)
                {
                    UISprite active = base.Find<UISprite>("ColorActive");
                    UISprite inactive = base.Find<UISprite>("ColorInactive");
                    UISprite connected = base.Find<UISprite>("ColorConnected");
                    UISprite disconnected = base.Find<UISprite>("ColorDisconnected");
                    if (Singleton<InfoManager>.exists)
                    {
                        active.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[1].m_activeColor;
                        inactive.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[1].m_inactiveColor;
                        connected.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[1].m_targetColor;
                        disconnected.color = Singleton<InfoManager>.instance.m_properties.m_modeProperties[1].m_negativeColor;
                    }                  
                } else
                {
                    return;
                }
            }
            this.m_initialized = true;
        }
        int capacity = 0;
        int consumption = 0;
        if (Singleton<DistrictManager>.exists)
        {
            capacity = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetElectricityCapacity();
            consumption = Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetElectricityConsumption();
        }
        // The meter gets capacity first and usage second, the same order the crime and education
        // panels pass to GetPercentage.
        this.m_ElectricityMeter.value = GetPercentage(capacity, consumption);
        // Integer division by 1000 drops the remainder before formatting, so 12,345 becomes 12.
        this.m_Consumption.text = StringUtils.SafeFormat(Locale.Get("INFO_ELECTRICITY_CONSUMPTION"), (int)(consumption / 1000));
        this.m_Production.text = StringUtils.SafeFormat(Locale.Get("INFO_ELECTRICITY_PRODUCTION"), (int)(capacity / 1000));
    }
}
