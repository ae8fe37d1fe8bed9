/*
 * Pollution info view that shows the ground and water pollution of district slot 0 on two sliders
 * with percentage labels. Start caches the four controls. Once loading has finished, each
 * UpdatePanel call writes the current values to them. Before the first write, a one-time setup
 * styles the legend gradient and copies its material settings onto both slider backgrounds.
 */
using ColossalFramework;
using ColossalFramework.Globalization;
using ColossalFramework.UI;
using UnityEngine;

public class PollutionInfoViewPanel : InfoViewPanel
{
		private UISlider m_GroundPollutionBar;
		private UILabel m_GroundPollutionLabel;
		private UISlider m_WaterPollutionBar;
		private UILabel m_WaterPollutionLabel;
		private bool m_initialized;

		protected override void Start()
		{
				base.Start();
				this.m_GroundPollutionBar = base.Find<UISlider>("GroundPollutionBar");
				this.m_GroundPollutionLabel = base.Find<UILabel>("GroundPollutionLabel");
				this.m_WaterPollutionBar = base.Find<UISlider>("WaterPollutionBar");
				this.m_WaterPollutionLabel = base.Find<UILabel>("WaterPollutionLabel");
		}

		public float groundPollution
		{
				get
				{
						if (Singleton<DistrictManager>.exists) {
								// Returns 0 when no district manager exists; waterPollution below
								// follows the same rule.
								return (float)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetGroundPollution();
						}
						return 0f;
				}
		}

		public float waterPollution
		{
				get
				{
						if (Singleton<DistrictManager>.exists) {
								return (float)Singleton<DistrictManager>.instance.m_districts.m_buffer[0].GetWaterPollution();
						}
						return 0f;
				}
		}

		protected override void UpdatePanel()
		{
				if (!this.m_initialized) {
						if (Singleton<LoadingManager>.exists) {
								// Until loading completes, this returns before the bars are
								// touched, and the setup is retried on the next call. Without a
								// loading manager, the setup is marked done with no colours
								// applied.
								if (!Singleton<LoadingManager>.instance.m_loadingComplete) {
										return;
								}
								UITextureSprite uITextureSprite = base.Find<UITextureSprite>("Gradient");
								if (Singleton<InfoManager>.exists) {
										uITextureSprite.renderMaterial.SetColor("_ColorA", Singleton<InfoManager>.instance.m_properties.m_neutralColor);
										uITextureSprite.renderMaterial.SetColor("_ColorB", Singleton<InfoManager>.instance.m_properties.m_modeProperties[9].m_activeColor);
										uITextureSprite.renderMaterial.SetFloat("_Step", 0.16666667f);
										uITextureSprite.renderMaterial.SetFloat("_Scalar", 1.2f);
										uITextureSprite.renderMaterial.SetFloat("_Offset", 0f);
										// Copying the configured material makes both slider
										// backgrounds use the same gradient as the legend.
										this.m_GroundPollutionBar.Find<UITextureSprite>("Background").renderMaterial.CopyPropertiesFromMaterial(uITextureSprite.renderMaterial);
										this.m_WaterPollutionBar.Find<UITextureSprite>("Background").renderMaterial.CopyPropertiesFromMaterial(uITextureSprite.renderMaterial);
								}
						}
						this.m_initialized = true;
				}
				this.m_GroundPollutionBar.value = this.groundPollution;
				// The label uses the bar's value read back after assignment, not the raw pollution
				// figure.
				this.m_GroundPollutionLabel.text = Locale.Get("INFO_POLLUTION_GROUND") + " - " + this.m_GroundPollutionBar.value + "%";
				this.m_WaterPollutionBar.value = this.waterPollution;
				this.m_WaterPollutionLabel.text = Locale.Get("INFO_POLLUTION_WATER") + " - " + this.m_WaterPollutionBar.value + "%";
		}
}
