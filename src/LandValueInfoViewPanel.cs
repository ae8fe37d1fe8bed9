/*
 * Shows the average land value. On the first UpdatePanel after loading completes, it configures
 * the legend gradient's material from the land value info mode colors. After that, each update
 * writes district 0's land value and the currency into a localized label.
 */
using ColossalFramework;
using ColossalFramework.UI;
using ColossalFramework.Globalization;
using UnityEngine;


public class LandValueInfoViewPanel : InfoViewPanel
{
	#region MEMBER VARIABLES
	
	private UILabel m_AvgLandValue;

    private bool m_initialized = false;
    #endregion
	
	#region UNITY RUNTIME METHODS
	
	protected override void Start()
    {
        base.Start();
        
        m_AvgLandValue = Find<UILabel>("AvgLandValue");
    }

    protected override void UpdatePanel()
    {
        // Until loading completes the method returns early and skips the label. If LoadingManager
        // or InfoManager does not exist, the panel is marked initialized without setting the
        // gradient.
        if (!m_initialized)
        {
            if (LoadingManager.exists)
            {
                if (LoadingManager.instance.m_loadingComplete)
                {
                    var gradient = Find<UITextureSprite>("Gradient");
                    if (InfoManager.exists)
                    {
                        gradient.renderMaterial.SetColor("_ColorA", InfoManager.instance.m_properties.m_neutralColor);
                        gradient.renderMaterial.SetColor("_ColorB", InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.LandValue].m_activeColorB);
                        gradient.renderMaterial.SetColor("_ColorC", InfoManager.instance.m_properties.m_modeProperties[(int)InfoManager.InfoMode.LandValue].m_activeColor);
                        gradient.renderMaterial.SetFloat("_Step", 0.22222222f);
                        gradient.renderMaterial.SetFloat("_Scalar", 1.1f);
                        gradient.renderMaterial.SetFloat("_Offset", 0f);
                    }
                }
                else { return; }
            }
            m_initialized = true;
        }
        
        // Stays 0 when DistrictManager does not exist, so the label still shows a value.
        float m_AvgLandValueUInt = 0;
        if (DistrictManager.exists)
        {
            // The value read is the land value of the entry at index 0 of the district buffer.
            m_AvgLandValueUInt = DistrictManager.instance.m_districts.m_buffer[0].GetLandValue();
        }

        m_AvgLandValue.text = StringUtils.SafeFormat(Locale.Get("INFO_LANDVALUE_AVERAGE"), new object[]
        {
            m_AvgLandValueUInt,
            Locale.Get("MONEY_CURRENCY")
        });
    }
	#endregion
}
