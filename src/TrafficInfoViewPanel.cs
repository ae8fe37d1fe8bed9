/*
 * Shows the vehicle manager's last traffic flow on a slider and a label, after a one-time gradient
 * setup from mode properties entry 14 that waits until loading has completed.
 */
using ColossalFramework;
using ColossalFramework.UI;
using UnityEngine;

public class TrafficInfoViewPanel : InfoViewPanel
{
	protected override void Start()
	{
		base.Start();
		this.m_avgTrafficFlow = base.Find<UISlider>("TrafficFlowMeter");
		this.m_avgTrafficFlowLabel = base.Find<UILabel>("TrafficFlow");
	}
	protected override void UpdatePanel()
	{
		// If LoadingManager does not exist, the gradient is never set, but the flag is still
		// raised. An incomplete load returns before the meter is refreshed.
		if (!this.m_initialized)
		{
			if (Singleton<LoadingManager>.exists)
			{
				if (!Singleton<LoadingManager>.instance.m_loadingComplete)
				{
					return;
				}
				UITextureSprite sprite = base.Find<UITextureSprite>("Gradient");
				if (Singleton<InfoManager>.exists)
				{
					sprite.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_modeProperties[14].m_targetColor);
					sprite.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[14].m_negativeColor);
				}
			}
			this.m_initialized = true;
		}
		if (Singleton<VehicleManager>.exists)
		{
			this.m_avgTrafficFlow.value = (float)Singleton<VehicleManager>.instance.m_lastTrafficFlow;
			// The label is built from the slider's value, not from the manager field directly, so
			// it always shows what the slider holds, rounded to an integer.
			this.m_avgTrafficFlowLabel.text = LocaleFormatter.FormatGeneric("INFO_TRAFFIC_AVGTRAFFICFLOW", new object[]
			{
				Mathf.RoundToInt(this.m_avgTrafficFlow.value)
			});
		}
	}
	private bool m_initialized;
	private UISlider m_avgTrafficFlow;
	private UILabel m_avgTrafficFlowLabel;
}
